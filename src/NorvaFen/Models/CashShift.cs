/*
 * Describes one cash shift on a register: its opening balance, the expected and optional actual
 * closing balance with their difference, and the open and close times and users. IsOpen derives
 * the state from the Status text.
 */
using System;
using NorvaFen.Infrastructure;

namespace NorvaFen.Models
{
    public sealed class CashShift
    {
        public long Id { get; set; }
        public long CashRegisterId { get; set; }
        public string RegisterName { get; set; }
        public string Status { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal ExpectedClosingBalance { get; set; }
        public decimal? ActualClosingBalance { get; set; }
        public decimal? Difference { get; set; }
        public DateTime OpenedAt { get; set; }
        public DateTime? ClosedAt { get; set; }
        public string OpenedByName { get; set; }
        public string ClosedByName { get; set; }
        /// <summary>
        /// Compared without regard to case, so "open" counts as open. Any other status, including
        /// null, is shown as closed.
        /// </summary>
        public bool IsOpen => string.Equals(Status, "Open", StringComparison.OrdinalIgnoreCase);
        public string StatusDisplay => IsOpen ? LocalizationService.T("Відкрита") : LocalizationService.T("Закрита");
    }
}
