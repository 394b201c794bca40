/*
 * A per-user sales summary row with derived revenue, profit and average receipt.
 */
namespace NorvaFen.Models
{
    public sealed class UserSalesReportRow
    {
        public long? UserId { get; set; }
        public string UserName { get; set; }
        public int ReceiptCount { get; set; }
        public decimal GrossSales { get; set; }
        public decimal Returns { get; set; }
        public decimal NetRevenue => GrossSales - Returns;
        public decimal NetCost { get; set; }
        public decimal GrossProfit => NetRevenue - NetCost;
        /// <summary>
        /// Zero receipts give 0 instead of dividing by zero. The average uses GrossSales, not
        /// NetRevenue: 1000 over 4 receipts gives 250.
        /// </summary>
        public decimal AverageReceipt => ReceiptCount == 0 ? 0 : GrossSales / ReceiptCount;
    }
}
