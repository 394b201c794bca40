/*
 * Per-product sales report row; net quantity, net revenue and gross profit derive on read from
 * stored sales, returns and cost.
 */
namespace NorvaFen.Models
{
    public sealed class ProductSalesReportRow
    {
        public long ProductId { get; set; }
        public string Sku { get; set; }
        public string ProductName { get; set; }
        public decimal SoldQuantity { get; set; }
        public decimal ReturnedQuantity { get; set; }
        public decimal NetQuantity { get { return SoldQuantity - ReturnedQuantity; } }
        public decimal SalesAmount { get; set; }
        public decimal ReturnAmount { get; set; }
        public decimal NetRevenue { get { return SalesAmount - ReturnAmount; } }
        public decimal NetCost { get; set; }
        /// <summary>
        /// Sales 500, returns 50 and net cost 300 give net revenue 450 and gross profit 150.
        /// </summary>
        public decimal GrossProfit { get { return NetRevenue - NetCost; } }
    }
}
