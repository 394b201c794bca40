/*
 * One payment to a supplier. It can optionally be linked to a purchase session and to a cash
 * movement; both links are null when the payment is not tied to one.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class SupplierPayment
    {
        public long Id { get; set; }
        public long SupplierId { get; set; }
        public string SupplierName { get; set; }
        public long? PurchaseSessionId { get; set; }
        public string SessionNumber { get; set; }
        public decimal Amount { get; set; }
        public string PaymentMethod { get; set; }
        public long? CashMovementId { get; set; }
        public string Comment { get; set; }
        public string UserName { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
