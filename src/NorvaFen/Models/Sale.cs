/*
 * A sale document with its lines, payments and stock warnings. It carries the fiscal state of two
 * separate channels: the Checkbox-style fields (status, code, request ID, attempts, last error)
 * and the MINI-T400 fields (status, receipt number, last error). Both status codes go through one
 * shared mapping that gives localized display text, so both grid columns use the same wording.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Infrastructure;

namespace NorvaFen.Models
{
    public sealed class Sale
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public long WarehouseId { get; set; }
        public long CashRegisterId { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string Status { get; set; }
        public decimal Subtotal { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedByName { get; set; }
        public DateTime? DebtDueDate { get; set; }
        public string PaymentSummary { get; set; }
        public decimal ReturnedAmount { get; set; }
        public string ReturnStatus { get; set; }
        public string FiscalStatus { get; set; }
        public string FiscalCode { get; set; }
        public string FiscalRequestId { get; set; }
        public int FiscalAttemptCount { get; set; }
        public string FiscalLastError { get; set; }
        public string MiniT400Status { get; set; }
        public long? MiniT400ReceiptNumber { get; set; }
        public string MiniT400LastError { get; set; }
        public List<SaleItem> Items { get; set; } = new List<SaleItem>();
        public List<Payment> Payments { get; set; } = new List<Payment>();
        /// <summary>
        /// Messages collected when a line would take stock below zero; they do not stop the sale by
        /// themselves.
        /// </summary>
        public List<string> NegativeStockWarnings { get; set; } = new List<string>();
        public string FiscalStatusDisplay => StatusDisplay(FiscalStatus);
        public string MiniT400StatusDisplay => StatusDisplay(MiniT400Status);

        /// <summary>
        /// Matches the trimmed code exactly, with case sensitivity. For example, " Done " shows as
        /// the localized "Фіскалізовано". An unknown code such as "Queued" is returned exactly as
        /// stored, and a null or blank code shows as "—".
        /// </summary>
        private static string StatusDisplay(string status)
        {
            switch ((status ?? string.Empty).Trim())
            {
                case "Pending": return LocalizationService.T("Очікує");
                case "Sending": return LocalizationService.T("Відправлення");
                case "Created": return LocalizationService.T("Обробляється");
                case "Retry": return LocalizationService.T("У черзі");
                case "Done": return LocalizationService.T("Фіскалізовано");
                case "Error": return LocalizationService.T("Помилка");
                case "NeedsReview": return LocalizationService.T("Потрібна увага");
                default: return string.IsNullOrWhiteSpace(status) ? "—" : status;
            }
        }
    }
}
