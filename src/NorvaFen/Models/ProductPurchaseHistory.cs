/*
 * One purchase line in a product's history, with purchase and session numbers, session date,
 * supplier, quantity, unit cost, markup and retail price. Nothing here derives one price from
 * another.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class ProductPurchaseHistoryEntry
    {
        public long PurchaseItemId { get; set; }

        public string PurchaseNumber { get; set; }

        public string SessionNumber { get; set; }

        public DateTime SessionDate { get; set; }

        public string SupplierName { get; set; }

        public decimal Quantity { get; set; }

        public string UnitName { get; set; }

        public decimal UnitCost { get; set; }

        public decimal MarkupPercent { get; set; }

        public decimal RetailPrice { get; set; }
    }
}
