/*
 * Records one money movement in a cash register: the shift and register it belongs to, its type
 * code, amount, optional link to a source document and a supplier, and who made it and when.
 * MovementTypeDisplay turns the stored type code into a Ukrainian label for display.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class CashMovement
    {
        public long Id { get; set; }
        public long CashShiftId { get; set; }
        public long CashRegisterId { get; set; }
        public string MovementType { get; set; }
        public decimal Amount { get; set; }
        public string ReferenceType { get; set; }
        public long? ReferenceId { get; set; }
        public string Comment { get; set; }
        public long? SupplierId { get; set; }
        public string SupplierName { get; set; }
        public string UserName { get; set; }
        public DateTime CreatedAt { get; set; }

        public string MovementTypeDisplay
        {
            get
            {
                // Known codes get fixed labels that are not passed through LocalizationService. An
                // unknown code is shown as stored, and null becomes an empty string.
                switch (MovementType)
                {
                    case "Sale": return "Продаж";
                    case "DebtPayment": return "Погашення боргу";
                    case "CashIn": return "Внесення";
                    case "CashOut": return "Вилучення";
                    case "Return": return "Повернення";
                    case "Correction": return "Коригування";
                    default: return MovementType ?? string.Empty;
                }
            }
        }
    }
}
