/*
 * Runs the repository's recovery of fiscal records after a process restart and returns its
 * summary. A timestamped line is written to the CheckBox log only when something changed or shift
 * mismatches were found.
 */
using System;
using System.IO;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class FiscalStartupRecoveryService
    {
        private readonly FiscalRepository _repository = new FiscalRepository();

        public FiscalStartupRecoverySummary Run()
        {
            FiscalStartupRecoverySummary summary = _repository.RecoverAfterProcessRestart();
            try
            {
                // A failure to write the log is swallowed, so logging can never hide or replace
                // the recovery summary.
                if (summary.TotalChanges > 0 || summary.ShiftMismatchesDetected > 0)
                    File.AppendAllText(AppPaths.CheckBoxLogPath, DateTime.Now.ToString("O") + " [startup-recovery] " + summary.Display + Environment.NewLine);
            }
            catch { }
            return summary;
        }
    }
}
