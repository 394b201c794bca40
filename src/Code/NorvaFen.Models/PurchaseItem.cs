using System.Collections.Generic;

namespace NorvaFen.Models
{
    public sealed class PurchaseItem
    {
        public long Id { get; set; }

        public long PurchaseId { get; set; }

        public long? SessionId { get; set; }

        public string SessionNumber { get; set; }

        public long ProductId { get; set; }

        public string InternalCode { get; set; }

        public string Sku { get; set; }

        public string ProductName { get; set; }

        public string Barcode { get; set; }

        public List<string> Barcodes { get; set; } = new List<string>();

        public long? CategoryId { get; set; }

        public string CategoryName { get; set; }

        public string UnitName { get; set; }

        public decimal Quantity { get; set; }

        public decimal UnitCost { get; set; }

        public decimal CurrentRetailPrice { get; set; }

        public decimal MarkupPercent { get; set; }

        public decimal RetailPrice { get; set; }

        public decimal? BookStockQuantity { get; set; }

        public decimal? ActualStockQuantity { get; set; }

        public decimal LineTotal { get { return Quantity * UnitCost; } }

        public decimal RetailLineTotal { get { return Quantity * RetailPrice; } }

        public decimal StockReconciliationDifference
        {
            get
            {
                return BookStockQuantity.HasValue && ActualStockQuantity.HasValue
                    ? ActualStockQuantity.Value - BookStockQuantity.Value
                    : 0m;
            }
        }
    }
}
