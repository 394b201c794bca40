namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Counts are kept separately for sales and returns. The totals are computed, so they always
    /// equal the sum of their two parts.
    /// </summary>
    public sealed class MiniT400RecoverySummary
    {
        public int InterruptedSales { get; set; }
        public int InterruptedReturns { get; set; }
        public int PendingSales { get; set; }
        public int PendingReturns { get; set; }
        public int NeedsReviewSales { get; set; }
        public int NeedsReviewReturns { get; set; }
        public int PendingTotal => PendingSales + PendingReturns;
        public int NeedsReviewTotal => NeedsReviewSales + NeedsReviewReturns;
    }
}
