/*
 * Report row for sales by category; net figures, profit and margin are derived from the stored
 * amounts.
 */
namespace NorvaFen.Models
{
    public sealed class CategorySalesReportRow
    {
        public string CategoryName { get; set; }
        public decimal SoldQuantity { get; set; }
        public decimal ReturnedQuantity { get; set; }
        public decimal NetQuantity => SoldQuantity - ReturnedQuantity;
        public decimal SalesAmount { get; set; }
        public decimal ReturnAmount { get; set; }
        public decimal NetRevenue => SalesAmount - ReturnAmount;
        public decimal NetCost { get; set; }
        public decimal GrossProfit => NetRevenue - NetCost;
        /// <summary>
        /// Example: sales 1000, returns 200 and cost 600 give revenue 800, profit 200 and a margin
        /// of 25. Zero revenue yields 0 rather than a division by zero.
        /// </summary>
        public decimal MarginPercent => NetRevenue == 0 ? 0 : GrossProfit / NetRevenue * 100m;
    }
}
