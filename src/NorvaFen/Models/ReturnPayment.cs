/*
 * Holds one refund payment of a sale return: its type and amount.
 */
namespace NorvaFen.Models
{
    public sealed class ReturnPayment
    {
        public long Id { get; set; }

        public string PaymentType { get; set; }

        public decimal Amount { get; set; }
    }
}
