/*
 * Holds data about fiscal shifts: the link between a local cash shift and the provider's shift,
 * and counters of documents that block shift work, with a ready-made display line.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class FiscalShiftLinkRecord
    {
        public long Id { get; set; }
        /// <summary>
        /// Nullable, so a provider shift can be recorded before it is tied to a local cash shift.
        /// </summary>
        public long? LocalCashShiftId { get; set; }
        public string ProviderShiftId { get; set; }
        public string Status { get; set; }
        public string CashRegisterFiscalNumber { get; set; }
        public DateTime? OpenedAt { get; set; }
        public DateTime? ClosedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class FiscalShiftBlockingSummary
    {
        public int Total { get; set; }
        public int Pending { get; set; }
        public int Errors { get; set; }
        public int NeedsReview { get; set; }
        /// <summary>
        /// Total is stored, not computed, so it is printed as given. For example, Total 3, Pending
        /// 1, Errors 2, NeedsReview 0 appear as those four numbers.
        /// </summary>
        public string Display => "нефіскалізованих документів: " + Total + " (очікують: " + Pending + ", помилки: " + Errors + ", потребують перевірки: " + NeedsReview + ")";
    }
}
