/*
 * Customer record with a discount, credit terms, an activity flag and running debt and purchase
 * totals, plus two localized display strings.
 */
using System;
using NorvaFen.Infrastructure;

namespace NorvaFen.Models
{
    public sealed class Customer
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Comment { get; set; }
        public decimal DiscountPercent { get; set; }
        /// <summary>
        /// New customers are active and allowed credit by default. A null CreditLimit means no
        /// limit and is shown as "Без обмежень".
        /// </summary>
        public bool CreditAllowed { get; set; } = true;
        public decimal? CreditLimit { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }
        public decimal CurrentDebt { get; set; }
        public decimal OverdueDebt { get; set; }
        public decimal TotalPurchases { get; set; }
        public DateTime? LastPurchaseAt { get; set; }
        /// <summary>
        /// The formatted amount, with two decimals, culture grouping and the currency suffix, is
        /// passed whole to LocalizationService.T.
        /// </summary>
        public string CreditLimitDisplay => LocalizationService.T(CreditLimit.HasValue ? CreditLimit.Value.ToString("N2") + " грн" : "Без обмежень");
        public string StatusDisplay => LocalizationService.T(IsActive ? "Активний" : "Неактивний");
    }
}
