/*
 * Purchase line on a supplier card: the purchase and session numbers, date, document number,
 * amount and the amount paid against it.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class SupplierPurchaseRow
    {
        public long PurchaseId { get; set; }
        public string PurchaseNumber { get; set; }
        public long SessionId { get; set; }
        public string SessionNumber { get; set; }
        public DateTime Date { get; set; }
        public string DocumentNumber { get; set; }
        public decimal Amount { get; set; }
        public decimal Paid { get; set; }
    }
}
