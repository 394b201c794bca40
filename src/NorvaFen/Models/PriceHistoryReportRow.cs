/*
 * Flat report row giving a product's purchase and retail prices at a date, with the source and
 * user as text; it has no behaviour.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class PriceHistoryReportRow
    {
        public long ProductId { get; set; }

        public DateTime Date { get; set; }

        public string InternalCode { get; set; }

        public string ProductName { get; set; }

        public decimal PurchasePrice { get; set; }

        public decimal RetailPrice { get; set; }

        public string Source { get; set; }

        public string UserName { get; set; }
    }
}
