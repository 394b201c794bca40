/*
 * Input for paying a supplier: the amount, method, comment and the cash register used.
 */
namespace NorvaFen.Models
{
    public sealed class SupplierSettlement
    {
        public long SupplierId { get; set; }
        public decimal Amount { get; set; }
        public string PaymentMethod { get; set; }
        public string Comment { get; set; }
        public int CashRegisterId { get; set; }
    }
}
