/*
 * Purchase document header with supplier, warehouse, payment, totals, session count, and lists of
 * sessions and items.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Models
{
    public sealed class Purchase
    {
        public long Id { get; set; }

        public string Number { get; set; }

        /// <summary>
        /// Defaults at construction: today's local date, WarehouseId 1 and Status "Draft".
        /// </summary>
        public DateTime DocumentDate { get; set; } = DateTime.Today;

        public long? SupplierId { get; set; }

        public string SupplierName { get; set; }

        public long WarehouseId { get; set; } = 1;

        public string WarehouseName { get; set; }

        public decimal PaidAmount { get; set; }

        /// <summary>
        /// Computed on each read: total 1200 with 800 paid gives 400, and an overpayment gives a
        /// negative value.
        /// </summary>
        public decimal DebtAmount { get { return TotalCost - PaidAmount; } }

        public string Status { get; set; } = "Draft";

        public string DocumentNumber { get; set; }

        public decimal TotalCost { get; set; }

        public decimal TotalRetail { get; set; }

        public int SessionCount { get; set; }

        public string Comment { get; set; }

        public string CreatedByName { get; set; }

        public DateTime CreatedAt { get; set; }

        public List<PurchaseSession> Sessions { get; set; } = new List<PurchaseSession>();

        public List<PurchaseItem> Items { get; set; } = new List<PurchaseItem>();
    }
}
