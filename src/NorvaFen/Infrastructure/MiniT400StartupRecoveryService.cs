/*
 * Runs the repository's post-restart recovery and returns its summary. Only when the summary
 * reports interrupted, pending or review-needed sales or returns does it first append a one-line
 * count summary to the MINI-T400 log.
 */
using System; using System.IO; using NorvaFen.Data; using NorvaFen.Models;
namespace NorvaFen.Infrastructure
{
    public sealed class MiniT400StartupRecoveryService
    {
        private readonly MiniT400Repository _repository = new MiniT400Repository();
        public MiniT400RecoverySummary Run()
        {
            var summary = _repository.RecoverAfterProcessRestart();
            if (summary.InterruptedSales > 0 || summary.InterruptedReturns > 0 || summary.PendingTotal > 0 || summary.NeedsReviewTotal > 0)
                Log("startup-recovery", "interrupted-sales=" + summary.InterruptedSales + "; interrupted-returns=" + summary.InterruptedReturns + "; pending-sales=" + summary.PendingSales + "; pending-returns=" + summary.PendingReturns + "; review-sales=" + summary.NeedsReviewSales + "; review-returns=" + summary.NeedsReviewReturns);
            return summary;
        }
        private static void Log(string eventName, string message)
        {
            // Timestamps use the round-trip "O" format, and any write failure is swallowed so
            // logging never stops Run from returning.
            try { File.AppendAllText(AppPaths.MiniT400LogPath, DateTime.Now.ToString("O") + " [" + eventName + "] " + message + Environment.NewLine); } catch { }
        }
    }
}
