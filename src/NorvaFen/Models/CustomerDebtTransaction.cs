/*
 * One entry in a customer's debt ledger: a type code, a signed amount, an optional sale link, the
 * payment type, a due date and a running balance, with display helpers for the type, the amount
 * and the due date.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class CustomerDebtTransaction
    {
        public long Id { get; set; }
        public long CustomerId { get; set; }
        public string TransactionType { get; set; }
        public decimal Amount { get; set; }
        public long? SaleId { get; set; }
        public string SaleNumber { get; set; }
        public string PaymentType { get; set; }
        public DateTime? DueDate { get; set; }
        public string Comment { get; set; }
        public string UserName { get; set; }
        public DateTime CreatedAt { get; set; }
        public decimal RunningBalance { get; set; }

        public string TypeDisplay
        {
            get
            {
                // Known codes map to fixed Ukrainian labels. Any other code is shown as stored,
                // and that includes null.
                switch (TransactionType)
                {
                    case "CreditSale": return "Продаж у борг";
                    case "DebtPayment": return "Погашення";
                    case "DebtWriteOff": return "Списання боргу";
                    case "DebtCorrection": return "Коригування";
                    case "SaleReturn": return "Повернення товару";
                    default: return TransactionType;
                }
            }
        }

        /// <summary>
        /// Zero and positive amounts get an explicit plus, while negative ones keep the minus from
        /// formatting: 150 shows as +150.00 грн and -40 as -40.00 грн.
        /// </summary>
        public string AmountDisplay => (Amount >= 0 ? "+" : string.Empty) + Amount.ToString("N2") + " грн";
        /// <summary>
        /// Empty when there is no due date.
        /// </summary>
        public string DueDateDisplay => DueDate.HasValue ? DueDate.Value.ToString("dd.MM.yyyy") : string.Empty;
    }
}
