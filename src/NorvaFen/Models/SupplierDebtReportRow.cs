/*
 * Per-supplier report row; the debt is purchases minus paid, and is negative on overpayment.
 */
namespace NorvaFen.Models
{
    public sealed class SupplierDebtReportRow
    {
        public long SupplierId { get; set; }
        public string SupplierName { get; set; }
        public decimal Purchases { get; set; }
        public decimal Paid { get; set; }
        public decimal Debt => Purchases - Paid;
    }
}
