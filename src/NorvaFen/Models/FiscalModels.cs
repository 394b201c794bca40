/*
 * Data for fiscal receipts sent through a provider. It holds a stored record for each sale or
 * return document, with its request and response JSON, attempt count, last error and next retry
 * time, plus localized labels. It also holds queue counters, the outcome of one fiscalization
 * attempt, a receipt status read back from CheckBox, and the counts from a startup recovery pass.
 * The record ties a local sale or return and a local cash shift to the provider's shift and
 * receipt ids.
 */
using System;
using NorvaFen.Infrastructure;

namespace NorvaFen.Models
{
    public sealed class FiscalReceiptRecord
    {
        public long Id { get; set; }
        public string Provider { get; set; }
        public string DocumentType { get; set; }
        public long? SaleId { get; set; }
        public long? ReturnId { get; set; }
        public long? LocalCashShiftId { get; set; }
        public string ProviderShiftId { get; set; }
        public string ProviderReceiptId { get; set; }
        public string FiscalCode { get; set; }
        public DateTime? FiscalDate { get; set; }
        public string RequestId { get; set; }
        public string Status { get; set; }
        public string RequestJson { get; set; }
        public string ResponseJson { get; set; }
        public int AttemptCount { get; set; }
        public string LastError { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? NextAttemptAt { get; set; }
        public DateTime? FiscalizedAt { get; set; }
        /// <summary>
        /// Only RETURN, in any letter case, gives the return label. Any other type, including null,
        /// is shown as a sale.
        /// </summary>
        public string DocumentTypeDisplay => LocalizationService.T(string.Equals(DocumentType, "RETURN", StringComparison.OrdinalIgnoreCase) ? "Повернення" : "Продаж");
        /// <summary>
        /// ReturnId wins when both ids are set, so a return that is linked to its sale shows as RET
        /// #id. When neither id is set, a dash is shown.
        /// </summary>
        public string LocalNumberDisplay => ReturnId.HasValue ? "RET #" + ReturnId.Value : SaleId.HasValue ? "SALE #" + SaleId.Value : "—";
        public string StatusDisplay
        {
            get
            {
                // The status is trimmed before matching, but the match is case-sensitive. An
                // unknown status is shown as stored and untrimmed, and a blank one as a dash.
                switch ((Status ?? string.Empty).Trim())
                {
                    case "Pending": return LocalizationService.T("Очікує");
                    case "Sending": return LocalizationService.T("Відправлення");
                    case "Created": return LocalizationService.T("Обробляється");
                    case "Retry": return LocalizationService.T("У черзі");
                    case "Done": return LocalizationService.T("Фіскалізовано");
                    case "Error": return LocalizationService.T("Помилка");
                    case "NeedsReview": return LocalizationService.T("Потрібна увага");
                    default: return string.IsNullOrWhiteSpace(Status) ? "—" : Status;
                }
            }
        }
    }

    public sealed class FiscalQueueStats
    {
        public int Pending { get; set; }
        public int Done { get; set; }
        public int Errors { get; set; }
        public int NeedsReview { get; set; }
    }

    public sealed class FiscalizationResult
    {
        /// <summary>
        /// Both ids are non-nullable here, so an absent id reads as 0.
        /// </summary>
        public long SaleId { get; set; }
        public long ReturnId { get; set; }
        public string DocumentType { get; set; }
        public string RequestId { get; set; }
        public string Status { get; set; }
        public string FiscalCode { get; set; }
        public bool IsFiscalized { get; set; }
        public bool IsPending { get; set; }
        public bool NeedsReview { get; set; }
        public string Message { get; set; }
    }

    public sealed class CheckBoxReceiptStatus
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public string FiscalCode { get; set; }
        public DateTime? FiscalDate { get; set; }
        public string ShiftId { get; set; }
        public string TransactionStatus { get; set; }
        public string ErrorMessage { get; set; }
        public string ResponseJson { get; set; }
    }

    public sealed class FiscalStartupRecoverySummary
    {
        public int InterruptedSendingReset { get; set; }
        public int CreatedWakeups { get; set; }
        public int OrphansMarkedForReview { get; set; }
        public int InvalidRequestIdsMarkedForReview { get; set; }
        public int ShiftMismatchesDetected { get; set; }
        /// <summary>
        /// Adds up only the four repair counters. Detected shift mismatches appear in Display but
        /// are left out of the total, so 1 reset, 2 wakeups and 3 mismatches give a total of 3.
        /// </summary>
        public int TotalChanges => InterruptedSendingReset + CreatedWakeups + OrphansMarkedForReview + InvalidRequestIdsMarkedForReview;
        public string Display => "перервані=" + InterruptedSendingReset + ", очікування=" + CreatedWakeups + ", сироти=" + OrphansMarkedForReview + ", UUID=" + InvalidRequestIdsMarkedForReview + ", зміни=" + ShiftMismatchesDetected;
    }
}
