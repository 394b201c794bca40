/*
 * Row of the purchase report: the session and purchase numbers, the supplier, the total cost
 * against the amount paid, and the user.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class PurchaseReportRow
    {
        public long SessionId { get; set; }
        public DateTime Date { get; set; }
        public string SessionNumber { get; set; }
        public string PurchaseNumber { get; set; }
        public string SupplierName { get; set; }
        public decimal TotalCost { get; set; }
        public decimal PaidAmount { get; set; }
        public string UserName { get; set; }
    }
}
