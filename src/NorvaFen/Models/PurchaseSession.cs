/*
 * Holds one purchase session as plain data with no behaviour of its own: links to its purchase,
 * numbers, supplier and warehouse names, cost and retail totals, default markup, paid amount,
 * audit fields and its item list.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Models
{
    public sealed class PurchaseSession
    {
        public long Id { get; set; }

        public long PurchaseId { get; set; }

        public string Number { get; set; }

        public string PurchaseNumber { get; set; }

        public DateTime SessionDate { get; set; } = DateTime.Today;

        /// <summary>
        /// A new instance starts as Draft, dated today, with an empty item list rather than null.
        /// </summary>
        public string Status { get; set; } = "Draft";

        public string SupplierName { get; set; }

        public string WarehouseName { get; set; }

        public decimal TotalCost { get; set; }

        public decimal TotalRetail { get; set; }

        public decimal DefaultMarkupPercent { get; set; }

        public decimal PaidAmount { get; set; }

        public string Comment { get; set; }

        public string CreatedByName { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime? PostedAt { get; set; }

        public List<PurchaseItem> Items { get; set; } = new List<PurchaseItem>();
    }
}
