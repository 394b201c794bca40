using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Комплексна діагностика: середовище виконання, тека даних і вільне місце, стан бази, журнали, бізнес-аудит.
    /// Текст для підтримки містить лише підсумки PASS/WARN/FAIL без шляхів, рядків даних і секретів.
    /// </summary>
    public sealed class SystemDiagnosticsService
    {
        private const long MinimumFreeBytes = 500L * 1024L * 1024L;
        private const long LargeLogBytes = 50L * 1024L * 1024L;

        public SystemDiagnosticsReport Run(bool fullIntegrityCheck, bool includeBusinessAudit, bool saveReport)
        {
            var report = new SystemDiagnosticsReport
            {
                StartedAt = DateTime.Now,
                ApplicationVersion = ApplicationVersion()
            };

            Check(report, "RUNTIME", "Середовище", () => CheckRuntime());
            Check(report, "DATA", "Тека даних", () => CheckDataDirectory());
            Check(report, "DISK", "Вільне місце", () => CheckFreeSpace());
            Check(report, "DATABASE", "База даних", () =>
            {
                DatabaseHealthReport health = new DatabaseHealthService().CheckWorkingDatabase(fullIntegrityCheck);
                report.SchemaVersion = health.SchemaVersion;
                return Result(health.IsHealthy ? DiagnosticSeverity.Pass : DiagnosticSeverity.Failure, health.ToDisplayText(), health.VerificationStatus);
            });
            if (includeBusinessAudit)
            {
                Check(report, "BUSINESS", "Бізнес-логіка", () =>
                {
                    BusinessLogicAuditReport audit = new BusinessLogicAuditService().CheckWorkingDatabase(false);
                    DiagnosticSeverity severity = audit.CriticalCount > 0 ? DiagnosticSeverity.Failure :
                        audit.IsClean ? DiagnosticSeverity.Pass : DiagnosticSeverity.Warning;
                    return Result(severity, audit.ToDisplayText(), string.Join(Environment.NewLine, audit.Issues.Select(x => x.ToString())));
                });
            }
            Check(report, "LOGS", "Журнали", () => CheckLogs());

            report.FinishedAt = DateTime.Now;
            if (saveReport)
            {
                report.ReportPath = SaveReport(report);
            }

            return report;
        }

        public string BuildSanitizedText(bool includeBusinessAudit, bool fullIntegrityCheck)
        {
            SystemDiagnosticsReport report = Run(fullIntegrityCheck, includeBusinessAudit, false);
            var text = new StringBuilder();
            text.AppendLine("NorvaFen system health (aggregate only)");
            text.AppendLine("GeneratedAt=" + report.FinishedAt.ToString("O"));
            text.AppendLine("ApplicationVersion=" + report.ApplicationVersion);
            text.AppendLine("SchemaVersion=" + (report.SchemaVersion ?? string.Empty));
            text.AppendLine("Passed=" + report.PassedCount + "; Warnings=" + report.WarningCount + "; Failures=" + report.FailureCount);
            foreach (DiagnosticCheckResult check in report.Checks)
            {
                text.AppendLine("[" + check.SeverityText + "] " + check.Code + " · " + check.Area);
            }

            return text.ToString();
        }

        private static DiagnosticCheckResult CheckRuntime()
        {
            string details = "CLR=" + Environment.Version + "; OS=" + Environment.OSVersion + "; x64=" + Environment.Is64BitProcess +
                             "; ProcessorCount=" + Environment.ProcessorCount;
            return Result(DiagnosticSeverity.Pass, "Середовище виконання доступне.", details);
        }

        private static DiagnosticCheckResult CheckDataDirectory()
        {
            string directory = AppPaths.DataDirectory;
            if (!Directory.Exists(directory))
            {
                return Result(DiagnosticSeverity.Failure, "Теку даних не знайдено.", directory);
            }

            string probe = Path.Combine(directory, ".write-probe-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return Result(DiagnosticSeverity.Pass, "Тека даних доступна для запису.", directory);
            }
            catch (Exception ex)
            {
                return Result(DiagnosticSeverity.Failure, "Тека даних недоступна для запису.", ex.Message);
            }
        }

        private static DiagnosticCheckResult CheckFreeSpace()
        {
            string root = Path.GetPathRoot(Path.GetFullPath(AppPaths.DataDirectory));
            var drive = new DriveInfo(root);
            long free = drive.AvailableFreeSpace;
            string summary = "Вільно " + (free / 1024 / 1024) + " МБ.";
            return Result(free < MinimumFreeBytes ? DiagnosticSeverity.Warning : DiagnosticSeverity.Pass, summary, root);
        }

        private static DiagnosticCheckResult CheckLogs()
        {
            if (!Directory.Exists(AppPaths.LogDirectory))
            {
                return Result(DiagnosticSeverity.Pass, "Журналів ще немає.", AppPaths.LogDirectory);
            }

            List<FileInfo> logs = new DirectoryInfo(AppPaths.LogDirectory).GetFiles("*.log").ToList();
            long total = logs.Sum(x => x.Length);
            bool startupErrors = File.Exists(AppPaths.StartupErrorLogPath) && new FileInfo(AppPaths.StartupErrorLogPath).Length > 0;
            DiagnosticSeverity severity = total > LargeLogBytes || startupErrors ? DiagnosticSeverity.Warning : DiagnosticSeverity.Pass;
            string summary = "Журналів: " + logs.Count + ", " + (total / 1024) + " КБ" + (startupErrors ? "; є помилки запуску." : ".");
            return Result(severity, summary, string.Join(", ", logs.Select(x => x.Name)));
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
                result = Result(DiagnosticSeverity.Failure, "Перевірку не виконано: " + ex.Message, ex.GetType().Name);
            }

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
            return info == null || string.IsNullOrWhiteSpace(info.InformationalVersion) ? assembly.GetName().Version.ToString() : info.InformationalVersion;
        }
    }
}
