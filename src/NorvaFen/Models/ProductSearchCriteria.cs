/*
 * Product search filter with free text, per-field text and nullable price and stock bounds. Either
 * bound may be unset, and nothing here checks that From does not exceed To.
 */
namespace NorvaFen.Models
{
    public sealed class ProductSearchCriteria
    {
        public string AnyText { get; set; }

        public string InternalCode { get; set; }

        public string Name { get; set; }

        public string Sku { get; set; }

        public string Barcode { get; set; }

        public string Category { get; set; }

        public decimal? PriceFrom { get; set; }

        public decimal? PriceTo { get; set; }

        public decimal? StockFrom { get; set; }

        public decimal? StockTo { get; set; }
    }
}
