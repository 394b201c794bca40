/*
 * Catalog product with prices, stock threshold, unit and barcodes. The barcode and fractional-unit
 * helpers are derived on each read, and the first barcode in the list counts as primary.
 */
using System.Collections.Generic;

namespace NorvaFen.Models
{
    public sealed class Product
    {
        public long Id { get; set; }

        public string InternalCode { get; set; }

        public string Sku { get; set; }

        public string Name { get; set; }

        public long? CategoryId { get; set; }

        public string CategoryName { get; set; }

        public decimal PurchasePrice { get; set; }

        public decimal RetailPrice { get; set; }

        public decimal MinimumPrice { get; set; }

        public decimal MinimumStock { get; set; }

        public bool IsWeighted { get; set; }

        public string UnitName { get; set; } = "шт";

        public bool IsActive { get; set; } = true;

        public decimal StockQuantity { get; set; }

        public List<string> Barcodes { get; set; } = new List<string>();

        public string BarcodeDisplay
        {
            // Joins all barcodes with a comma and a space; an empty list gives an empty string.
            get { return string.Join(", ", Barcodes); }
        }

        public string PrimaryBarcode
        {
            // Returns the first entry, or an empty string when the list is null or empty.
            get { return Barcodes == null || Barcodes.Count == 0 ? string.Empty : Barcodes[0]; }
        }

        public bool AllowsFractional
        {
            // Delegates to UnitRules with UnitName, so fractional quantities follow the unit name,
            // not IsWeighted.
            get { return UnitRules.AllowsFractional(UnitName); }
        }
    }
}
