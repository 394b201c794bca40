/*
 * Models the outcome of a release-candidate gate. Each ReleaseGateCheck carries a severity, and
 * ReleaseCandidateReport counts checks per severity, is ready only when no check failed, and
 * renders a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorvaFen.Infrastructure
{
    public enum ReleaseGateSeverity
    {
        Pass,
        /// <summary>
        /// Passed is an alias with the same value as Pass, so checks set to either are counted as
        /// passed.
        /// </summary>
        Passed = Pass,
        Warning,
        Failure
    }

    public sealed class ReleaseGateCheck
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public ReleaseGateSeverity Severity { get; set; }
        public string Summary { get; set; }
        public string Details { get; set; }

        public string SeverityText
        {
            get
            {
                switch (Severity)
                {
                    case ReleaseGateSeverity.Failure: return "FAIL";
                    case ReleaseGateSeverity.Warning: return "WARN";
                    // Pass and any value outside the enum both show as PASS.
                    default: return "PASS";
                }
            }
        }
    }

    public sealed class ReleaseCandidateReport
    {
        public DateTime StartedAt { get; set; }
        public DateTime FinishedAt { get; set; }
        public string ApplicationVersion { get; set; }
        public string ReportPath { get; set; }
        /// <summary>
        /// Counts are recomputed from Checks on every read.
        /// </summary>
        public int FailureCount => Checks.Count(x => x.Severity == ReleaseGateSeverity.Failure);
        public int WarningCount => Checks.Count(x => x.Severity == ReleaseGateSeverity.Warning);
        public int PassedCount => Checks.Count(x => x.Severity == ReleaseGateSeverity.Pass);
        public bool Ready => FailureCount == 0;
        public List<ReleaseGateCheck> Checks { get; } = new List<ReleaseGateCheck>();

        public string ToDisplayText()
        {
            // Failures take precedence over warnings; for a run lasting 12.34 seconds, the tail
            // reads "12.3 с".
            var state = Ready ? (WarningCount > 0 ? "READY WITH WARNINGS" : "READY") : "NOT READY";
            return "RC gate: " + state + " · PASS " + PassedCount + " · WARN " + WarningCount +
                " · FAIL " + FailureCount + " · " + (FinishedAt - StartedAt).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " с";
        }
    }
}
