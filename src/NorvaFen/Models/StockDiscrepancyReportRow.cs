/*
 * Row of the stock discrepancy report: the product, its signed quantity difference and unit, and
 * the session it came from.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class StockDiscrepancyReportRow
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public decimal Difference { get; set; }
        public string UnitName { get; set; }
        public DateTime CreatedAt { get; set; }
        public string SessionNumber { get; set; }
    }
}
