/*
 * Flat row for a cash movement report, with the movement type and document reference already
 * reduced to text.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class CashMovementReportRow
    {
        public long Id { get; set; }
        public DateTime Date { get; set; }
        public string Type { get; set; }
        public decimal Amount { get; set; }
        public string SupplierName { get; set; }
        public string Comment { get; set; }
        public string UserName { get; set; }
        public string Reference { get; set; }
    }
}
