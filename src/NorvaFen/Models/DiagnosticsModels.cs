/*
 * Models for a run of diagnostic checks. Each result carries a severity, and the report adds up
 * its Checks list; the counts, overall severity and health flag are worked out again on every
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    public sealed class DiagnosticCheckResult
    {
        public string Code { get; set; }
        public string Area { get; set; }
        public DiagnosticSeverity Severity { get; set; }
        public string Summary { get; set; }
        public string Details { get; set; }

        /// <summary>
        /// Any severity other than Failure or Warning shows as "PASS".
        /// </summary>
        public string SeverityText =>
            Severity == DiagnosticSeverity.Failure ? "FAIL" :
            Severity == DiagnosticSeverity.Warning ? "WARN" : "PASS";
    }

    public sealed class SystemDiagnosticsReport
    {
        public DateTime StartedAt { get; set; }
        public DateTime FinishedAt { get; set; }
        public string ApplicationVersion { get; set; }
        public string SchemaVersion { get; set; }
        public string ReportPath { get; set; }
        public List<DiagnosticCheckResult> Checks { get; } = new List<DiagnosticCheckResult>();
        public int FailureCount => Checks.Count(x => x.Severity == DiagnosticSeverity.Failure);
        public int WarningCount => Checks.Count(x => x.Severity == DiagnosticSeverity.Warning);
        public int PassedCount => Checks.Count(x => x.Severity == DiagnosticSeverity.Pass);
        /// <summary>
        /// Failure outranks Warning, and an empty Checks list gives Pass.
        /// </summary>
        public DiagnosticSeverity OverallSeverity => FailureCount > 0 ? DiagnosticSeverity.Failure :
            (WarningCount > 0 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Pass);
        /// <summary>
        /// Warnings alone do not make the report unhealthy; only a failure does.
        /// </summary>
        public bool IsHealthy => FailureCount == 0;
        /// <summary>
        /// A one-line summary of the overall status, the three counts and the elapsed seconds to
        /// one decimal place, e.g. a 2.04-second run shows "2.0".
        /// </summary>
        public string ToDisplayText() => $"Стан системи: {(OverallSeverity == DiagnosticSeverity.Failure ? "FAIL" : OverallSeverity == DiagnosticSeverity.Warning ? "WARN" : "PASS")} · PASS {PassedCount} · WARN {WarningCount} · FAIL {FailureCount} · {(FinishedAt - StartedAt).TotalSeconds:0.0} с";
    }
}
