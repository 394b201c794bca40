/*
 * Supplier card with purchase and payment totals. The debt is derived as purchases minus payments,
 * so it is negative when the supplier has been overpaid.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class Supplier
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Address { get; set; }
        public string TaxId { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// New suppliers are active by default.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public decimal TotalPurchases { get; set; }
        public decimal PaidAmount { get; set; }
        public DateTime? LastPurchaseAt { get; set; }
        public decimal Debt => TotalPurchases - PaidAmount;
    }
}
