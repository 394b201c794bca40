/*
 * Runs a fixed sequence of health checks: the working database, an optional business-logic audit
 * and the fiscal queues. Each outcome goes into a SystemDiagnosticsReport with a severity, summary
 * and details. Every check goes through Check, which turns an exception into a Failure entry so
 * later checks still run, then stamps the check's code and area. Run can also write the full
 * report, details included, to a timestamped text file in the export directory. BuildSanitizedText
 * runs the same checks without saving and returns only counts plus each check's severity, code and
 * area.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Комплексна діагностика: SQLite, міграції, WAL, ролі (бізнес-аудит) і фіскальні зобов'язання.
    /// Текст для підтримки містить лише підсумки PASS/WARN/FAIL без шляхів, рядків даних і секретів.
    /// </summary>
    public sealed class SystemDiagnosticsService
    {
        /// <summary>
        /// The report's Checks list follows the call order: DATABASE first, then BUSINESS only when
        /// includeBusinessAudit is true, then FISCAL.
        /// </summary>
        public SystemDiagnosticsReport Run(bool fullIntegrityCheck, bool includeBusinessAudit, bool saveReport)
        {
            var report = new SystemDiagnosticsReport
            {
                StartedAt = DateTime.Now,
                ApplicationVersion = ApplicationVersion()
            };

            Check(report, "DATABASE", "База даних", () =>
            {
                DatabaseHealthReport health = new DatabaseHealthService().CheckWorkingDatabase(fullIntegrityCheck);
                // SchemaVersion is filled only from inside this check, so if the health service
                // throws it stays at whatever value the new report started with.
                report.SchemaVersion = health.SchemaVersion;
                return Result(health.IsHealthy ? DiagnosticSeverity.Pass : DiagnosticSeverity.Failure, health.ToDisplayText(), health.VerificationStatus);
            });
            if (includeBusinessAudit)
            {
                Check(report, "BUSINESS", "Бізнес-логіка", () =>
                {
                    BusinessLogicAuditReport audit = new BusinessLogicAuditService().CheckWorkingDatabase(false);
                    // Any critical issue makes the check a Failure; otherwise a clean audit passes
                    // and anything else is a Warning. For example, zero critical issues but one
                    // non-critical issue gives Warning.
                    DiagnosticSeverity severity = audit.CriticalCount > 0 ? DiagnosticSeverity.Failure :
                        audit.IsClean ? DiagnosticSeverity.Pass : DiagnosticSeverity.Warning;
                    return Result(severity, audit.ToDisplayText(), string.Join(Environment.NewLine, audit.Issues.Select(x => x.ToString())));
                });
            }
            Check(report, "FISCAL", "Фіскальні зобов'язання", () =>
            {
                ReleaseGateCheck fiscal = ReleaseCandidateService.CheckFiscalQueuesReadOnly();
                // The fiscal check never yields Failure: every gate severity other than Passed is
                // reported as a Warning.
                return Result(fiscal.Severity == ReleaseGateSeverity.Passed ? DiagnosticSeverity.Pass : DiagnosticSeverity.Warning, fiscal.Summary, fiscal.Details);
            });

            // FinishedAt is set before saving so the written file carries the end time.
            report.FinishedAt = DateTime.Now;
            if (saveReport)
            {
                report.ReportPath = SaveReport(report);
            }

            return report;
        }

        public string BuildSanitizedText(bool includeBusinessAudit, bool fullIntegrityCheck)
        {
            // The flags are passed in Run's own order, integrity check first, and saving is forced
            // off so no file is written.
            SystemDiagnosticsReport report = Run(fullIntegrityCheck, includeBusinessAudit, false);
            var text = new StringBuilder();
            text.AppendLine("NorvaFen system health (aggregate only)");
            // The finish time, in round-trip "O" format, serves as the generation time.
            text.AppendLine("GeneratedAt=" + report.FinishedAt.ToString("O"));
            text.AppendLine("ApplicationVersion=" + report.ApplicationVersion);
            text.AppendLine("SchemaVersion=" + (report.SchemaVersion ?? string.Empty));
            text.AppendLine("Passed=" + report.PassedCount + "; Warnings=" + report.WarningCount + "; Failures=" + report.FailureCount);
            // Only severity, code and area go out for each check; Summary and Details are left out
            // of this text.
            foreach (DiagnosticCheckResult check in report.Checks)
            {
                text.AppendLine("[" + check.SeverityText + "] " + check.Code + " · " + check.Area);
            }

            return text.ToString();
        }

        private static void Check(SystemDiagnosticsReport report, string code, string area, Func<DiagnosticCheckResult> check)
        {
            DiagnosticCheckResult result;
            try
            {
                result = check();
            }
            catch (Exception ex)
            {
                // A thrown exception becomes a Failure whose summary carries the exception message
                // and whose details carry the exception type name, so the remaining checks in Run
                // still execute.
                result = Result(DiagnosticSeverity.Failure, "Перевірку не виконано: " + ex.Message, ex.GetType().Name);
            }

            // Code and Area are assigned here after the check has run, so the check lambdas never
            // need to set them.
            result.Code = code;
            result.Area = area;
            report.Checks.Add(result);
        }

        private static DiagnosticCheckResult Result(DiagnosticSeverity severity, string summary, string details)
        {
            return new DiagnosticCheckResult { Severity = severity, Summary = summary, Details = details };
        }

        private static string SaveReport(SystemDiagnosticsReport report)
        {
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            // The name has one-second resolution; a second save within the same second targets the
            // same file, which File.WriteAllText replaces.
            string path = Path.Combine(AppPaths.ExportDirectory, "system-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            var text = new StringBuilder();
            text.AppendLine("NorvaFen — комплексна діагностика");
            text.AppendLine(report.ToDisplayText());
            text.AppendLine("ApplicationVersion=" + report.ApplicationVersion + "; SchemaVersion=" + report.SchemaVersion);
            foreach (DiagnosticCheckResult check in report.Checks)
            {
                text.AppendLine("[" + check.SeverityText + "] " + check.Code + " · " + check.Area + " · " + check.Summary);
                if (!string.IsNullOrWhiteSpace(check.Details))
                {
                    // Multi-line details are indented by two spaces on every line, e.g. "a" +
                    // NewLine + "b" becomes "  a" + NewLine + "  b".
                    text.AppendLine("  " + check.Details.Replace(Environment.NewLine, Environment.NewLine + "  "));
                }
            }

            File.WriteAllText(path, text.ToString(), Encoding.UTF8);
            return path;
        }

        private static string ApplicationVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            // The informational version is preferred; a missing or blank one falls back to the
            // assembly's numeric version.
            return info == null || string.IsNullOrWhiteSpace(info.InformationalVersion) ? assembly.GetName().Version.ToString() : info.InformationalVersion;
        }
    }
}
