/*
 * Sales totals for a report period, with the derived net, profit, margin and average-receipt
 * figures computed from the stored amounts.
 */
namespace NorvaFen.Models
{
    public sealed class ReportSummary
    {
        public int ReceiptCount { get; set; }
        public int ReturnCount { get; set; }
        public decimal GrossSales { get; set; }
        public decimal Returns { get; set; }
        public decimal CostOfGoods { get; set; }
        public decimal ReturnedCost { get; set; }
        public decimal CashSales { get; set; }
        public decimal CardSales { get; set; }
        public decimal DebtSales { get; set; }
        /// <summary>
        /// Example: GrossSales 1000, Returns 100, CostOfGoods 600, ReturnedCost 60 give NetRevenue
        /// 900, NetCost 540, GrossProfit 360 and MarginPercent 40.
        /// </summary>
        public decimal NetRevenue => GrossSales - Returns;
        public decimal NetCost => CostOfGoods - ReturnedCost;
        public decimal GrossProfit => NetRevenue - NetCost;
        /// <summary>
        /// Returns 0 instead of dividing by zero when net revenue is zero.
        /// </summary>
        public decimal MarginPercent => NetRevenue == 0 ? 0 : GrossProfit / NetRevenue * 100m;
        /// <summary>
        /// Uses gross sales, before returns, divided by the receipt count; with no receipts it
        /// returns 0.
        /// </summary>
        public decimal AverageReceipt => ReceiptCount == 0 ? 0 : GrossSales / ReceiptCount;
    }
}
