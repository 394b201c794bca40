/*
 * Runs a fixed sequence of release-readiness checks and writes their outcome to a text file in the
 * export directory. Run builds a ReleaseCandidateReport and passes each check, wrapped in
 * RunCheck, so that every check adds exactly one ReleaseGateCheck even when it throws. Checks
 * cover version metadata, the Windows x86 runtime, the separation of install and data folders, the
 * hashed release payload, the self-test and system diagnostics services, and the fiscal queues,
 * which are only read. SearchTextMatcher is a separate helper that scores how closely a search
 * term matches text, using exact, token-wise and edit-distance matching. SelfTestReport aggregates
 * per-case results, which the SELFTEST check turns into one gate entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Holds no instance state; every check is a static method, so Run can be called repeatedly and
    /// each call produces a new report and report file.
    /// </summary>
    public sealed class ReleaseCandidateService
    {
        /// <summary>
        /// CheckVersion uses this constant as the prefix for all three runtime version strings; the
        /// payload and report texts repeat the same number as literals.
        /// </summary>
        public const string ExpectedVersion = "0.23.1";

        /// <summary>
        /// Checks run in the listed order and all of them run, because a failure is recorded rather
        /// than stopping the sequence; the file is saved only after FinishedAt is set, so its
        /// duration covers every check.
        /// </summary>
        public ReleaseCandidateReport Run()
        {
            ReleaseCandidateReport report = new ReleaseCandidateReport
            {
                StartedAt = DateTime.Now,
                ApplicationVersion = GetApplicationVersion()
            };

            // The lambda passes the version already read into the report, so the report header and
            // the VERSION check use the same informational value.
            RunCheck(report, "VERSION", "Версія збірки", () => CheckVersion(report.ApplicationVersion));
            RunCheck(report, "RUNTIME", "Windows / x86 runtime", CheckRuntime);
            RunCheck(report, "LAYOUT", "Програма / робочі дані", CheckDataLayout);
            RunCheck(report, "PAYLOAD", "Release payload", CheckReleasePayload);
            RunCheck(report, "SELFTEST", "Automated Self-Test", RunSelfTestNow);
            RunCheck(report, "HEALTH", "Комплексна діагностика", RunSystemDiagnosticsNow);
            RunCheck(report, "FISCAL", "Незавершені фіскальні операції", CheckFiscalQueuesReadOnly);

            report.FinishedAt = DateTime.Now;
            // SaveReport can throw, for example when the export directory cannot be created, and
            // that exception leaves Run because it is not inside RunCheck.
            report.ReportPath = SaveReport(report);
            return report;
        }

        /// <summary>
        /// Passes only when the informational, assembly and file versions all match ExpectedVersion
        /// under VersionStartsWith; one mismatch fails the whole check.
        /// </summary>
        private static ReleaseGateCheck CheckVersion(string informationalVersion)
        {
            Assembly executing = Assembly.GetExecutingAssembly();
            // A null assembly version becomes "unknown", which never matches the expected prefix.
            string assemblyVersion = executing.GetName().Version == null ? "unknown" : executing.GetName().Version.ToString();
            // When the assembly has no file on disk, the file version stays empty and the check
            // fails.
            string fileVersion = File.Exists(executing.Location)
                ? FileVersionInfo.GetVersionInfo(executing.Location).FileVersion
                : string.Empty;

            bool informational = VersionStartsWith(informationalVersion, ExpectedVersion);
            bool assembly = VersionStartsWith(assemblyVersion, ExpectedVersion);
            bool file = VersionStartsWith(fileVersion, ExpectedVersion);
            bool ok = informational && assembly && file;

            return Result(
                "VERSION",
                "Версія збірки",
                ok ? ReleaseGateSeverity.Passed : ReleaseGateSeverity.Failure,
                "Informational=" + OneLine(informationalVersion) + "; Assembly=" + OneLine(assemblyVersion) + "; File=" + OneLine(fileVersion) + ".",
                "RC очікує єдину версію 0.23.1 у всіх runtime metadata.");
        }

        /// <summary>
        /// All four conditions must hold: a Windows NT platform, a 32-bit process, a config file
        /// beside the executable, and a native SQLite library whose PE header reports the x86
        /// machine type.
        /// </summary>
        private static ReleaseGateCheck CheckRuntime()
        {
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            bool x86 = !Environment.Is64BitProcess;
            string configPath = Path.Combine(ApplicationDirectory(), "NorvaFen.exe.config");
            string nativePath = Path.Combine(ApplicationDirectory(), "e_sqlite3.dll");
            // A missing or unreadable DLL gives machine 0, so sqliteX86 is false and the details
            // print "missing" or 0x0000.
            ushort machine = File.Exists(nativePath) ? ReadPeMachine(nativePath) : (ushort)0;
            // The PE Machine field is compared with the value the code treats as x86; any other
            // architecture fails the check.
            bool sqliteX86 = machine == 0x014C;
            bool ok = windows && x86 && File.Exists(configPath) && sqliteX86;

            return Result(
                "RUNTIME",
                "Windows / x86 runtime",
                ok ? ReleaseGateSeverity.Passed : ReleaseGateSeverity.Failure,
                "Windows=" + windows + "; process=" + (x86 ? "x86" : "x64") + "; config=" + File.Exists(configPath) +
                "; e_sqlite3=" + (File.Exists(nativePath) ? "0x" + machine.ToString("X4") : "missing") + ".",
                "NorvaFen RC підтримує Windows 10+ / net48 та один x86 runtime payload.");
        }

        /// <summary>
        /// Passes only if the install and data directories do not contain each other, the database
        /// in use is the standard path, and a real file can be written to the data directory.
        /// </summary>
        private static ReleaseGateCheck CheckDataLayout()
        {
            string appDir = NormalizeDirectory(ApplicationDirectory());
            string dataDir = NormalizeDirectory(AppPaths.DataDirectory);
            // Both directions are tested because the data folder nested under the install folder
            // and the reverse are both rejected; the trailing separator from NormalizeDirectory
            // keeps "C:\App\" from matching "C:\AppData\".
            bool separated = !IsSameOrNested(appDir, dataDir) && !IsSameOrNested(dataDir, appDir);
            // Comparing full paths case-insensitively reports an overridden database location even
            // when the paths differ only in their relative or absolute form.
            bool standardDb = string.Equals(Path.GetFullPath(Database.EffectiveDatabasePath), Path.GetFullPath(AppPaths.DatabasePath), StringComparison.OrdinalIgnoreCase);
            bool writable = false;
            string writeError = null;
            // The GUID in the name keeps the probe from colliding with an existing file or with
            // another run.
            string probe = Path.Combine(AppPaths.DataDirectory, ".norvafen-rc-write-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(probe, "NorvaFen RC write probe", new UTF8Encoding(false));
                // Reopening with exclusive access and calling Flush(true) requires the file to be
                // openable and flushed to disk, not just created.
                using (FileStream stream = new FileStream(probe, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    stream.Flush(true);
                }
                writable = true;
            }
            catch (Exception ex)
            {
                writeError = OneLine(ex.Message);
            }
            finally
            {
                // Delete errors are swallowed so that cleanup cannot replace the write result
                // already recorded.
                try { if (File.Exists(probe)) File.Delete(probe); } catch { }
            }

            bool ok = separated && standardDb && writable;
            return Result(
                "LAYOUT",
                "Програма / робочі дані",
                ok ? ReleaseGateSeverity.Passed : ReleaseGateSeverity.Failure,
                "Install/Data separated=" + separated + "; working DB path=" + (standardDb ? "standard" : "overridden") + "; data writable=" + writable + ".",
                "App=" + appDir + "; Data=" + dataDir + (string.IsNullOrWhiteSpace(writeError) ? string.Empty : "; writeError=" + writeError));
        }

        /// <summary>
        /// Verifies every non-empty manifest line against the files beside the executable and
        /// returns on the first bad line, so later lines are not examined once one fails.
        /// </summary>
        private static ReleaseGateCheck CheckReleasePayload()
        {
            string appDir = ApplicationDirectory();
            string manifestPath = Path.Combine(appDir, "release-manifest.sha256");
            string infoPath = Path.Combine(appDir, "release-info.txt");
            // A missing manifest or info file is a Warning, not a Failure, so a run from a
            // development build can still be reported as ready with warnings.
            if (!File.Exists(manifestPath) || !File.Exists(infoPath))
            {
                return Result(
                    "PAYLOAD", "Release payload", ReleaseGateSeverity.Warning,
                    "Release manifest/info не знайдені поруч із NorvaFen.exe.",
                    "Це нормально для запуску з Visual Studio, але встановлений RC потрібно тестувати саме з verified installer payload.");
            }

            string info = File.ReadAllText(infoPath);
            // release-info.txt must contain all three markers as case-insensitive substrings
            // anywhere in the text; one missing marker fails the payload check.
            if (info.IndexOf("Version=0.23.1", StringComparison.OrdinalIgnoreCase) < 0 ||
                info.IndexOf("Platform=x86", StringComparison.OrdinalIgnoreCase) < 0 ||
                info.IndexOf("EmbeddedShellScripts=0", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return Result("PAYLOAD", "Release payload", ReleaseGateSeverity.Failure, "release-info.txt не відповідає RC policy.", string.Empty);
            }

            // Counts the lines verified; an empty manifest leaves it at 0, and the final result
            // then fails.
            int verified = 0;
            foreach (string rawLine in File.ReadAllLines(manifestPath))
            {
                if (string.IsNullOrWhiteSpace(rawLine)) continue;
                // Each line must be exactly hash, length and relative path separated by tabs, so a
                // path that itself contains a tab makes the line invalid.
                string[] parts = rawLine.Split(new[] { '\t' });
                if (parts.Length != 3)
                {
                    return Result("PAYLOAD", "Release payload", ReleaseGateSeverity.Failure, "Некоректний рядок release-manifest.sha256.", OneLine(rawLine));
                }

                // The hash is uppercased so it can be compared with the uppercase hex that Sha256
                // returns; it must be 64 hex characters, the length of a SHA-256 digest.
                string expectedHash = parts[0].Trim().ToUpperInvariant();
                if (expectedHash.Length != 64 || expectedHash.Any(c => !Uri.IsHexDigit(c)))
                {
                    return Result("PAYLOAD", "Release payload", ReleaseGateSeverity.Failure, "Некоректний SHA-256 у release manifest.", OneLine(parts[0]));
                }

                long expectedLength;
                // Rejects negative sizes and sizes that do not parse; the invariant culture keeps
                // the parse independent of the system locale.
                if (!long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out expectedLength) || expectedLength < 0)
                {
                    return Result("PAYLOAD", "Release payload", ReleaseGateSeverity.Failure, "Некоректний розмір у release manifest.", OneLine(parts[1]));
                }

                // Both slash kinds are turned into the platform separator, so the manifest may use
                // either form.
                string relative = parts[2].Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                if (Path.IsPathRooted(relative) || relative.Contains(".." + Path.DirectorySeparatorChar) || relative.IndexOf(':') >= 0)
                {
                    return Result("PAYLOAD", "Release payload", ReleaseGateSeverity.Failure, "Небезпечний шлях у release manifest.", OneLine(parts[2]));
                }

                // After resolving, the path must still lie under the normalized install directory,
                // a second guard beyond the text checks above.
                string absolute = Path.GetFullPath(Path.Combine(appDir, relative));
                if (!absolute.StartsWith(NormalizeDirectory(appDir), StringComparison.OrdinalIgnoreCase) || !File.Exists(absolute))
                {
                    return Result("PAYLOAD", "Release payload", ReleaseGateSeverity.Failure, "Файл із release manifest відсутній.", OneLine(parts[2]));
                }

                FileInfo fileInfo = new FileInfo(absolute);
                // The length is compared before hashing, so a file of the wrong size fails without
                // being read.
                if (fileInfo.Length != expectedLength)
                {
                    return Result("PAYLOAD", "Release payload", ReleaseGateSeverity.Failure, "Розмір release-файлу не збігається з manifest.", OneLine(parts[2]));
                }

                // Hash comparison happens last because it reads the whole file.
                if (!string.Equals(Sha256(absolute), expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    return Result("PAYLOAD", "Release payload", ReleaseGateSeverity.Failure, "SHA-256 release-файлу не збігається з manifest.", OneLine(parts[2]));
                }
                verified++;
            }

            // A Passed result needs at least one verified file; files not listed in the manifest
            // are not examined.
            return Result(
                "PAYLOAD", "Release payload", verified > 0 ? ReleaseGateSeverity.Passed : ReleaseGateSeverity.Failure,
                "SHA-256 manifest перевірено: " + verified + " install-файлів.",
                "Installer-generated unins*.exe/dat можуть існувати поруч і навмисно не входять у build manifest.");
        }

        /// <summary>
        /// Runs the self-test synchronously; the self-test report's Passed flag becomes the gate
        /// severity and its display text becomes the summary.
        /// </summary>
        private static ReleaseGateCheck RunSelfTestNow()
        {
            SelfTestReport report = new SelfTestService().Run();
            return Result(
                "SELFTEST", "Automated Self-Test",
                report.Passed ? ReleaseGateSeverity.Passed : ReleaseGateSeverity.Failure,
                report.ToDisplayText(),
                "Synthetic DB only; report=" + OneLine(report.ReportPath));
        }

        /// <summary>
        /// Severity is taken from the worst category in the diagnostics report: any failure gives
        /// Failure, otherwise any warning gives Warning.
        /// </summary>
        private static ReleaseGateCheck RunSystemDiagnosticsNow()
        {
            SystemDiagnosticsReport report = new SystemDiagnosticsService().Run(true, true, true);
            ReleaseGateSeverity severity = report.FailureCount > 0
                ? ReleaseGateSeverity.Failure
                : report.WarningCount > 0 ? ReleaseGateSeverity.Warning : ReleaseGateSeverity.Passed;

            return Result(
                "HEALTH", "Комплексна діагностика", severity,
                report.ToDisplayText(),
                "System diagnostics report=" + OneLine(report.ReportPath));
        }

        /// <summary>
        /// Only reads queue counters from the two repositories; unfinished operations lower the
        /// result to Warning and never to Failure, so they do not block readiness on their own.
        /// </summary>
        internal static ReleaseGateCheck CheckFiscalQueuesReadOnly()
        {
            FiscalQueueStats checkBox = new FiscalRepository().GetQueueStats();
            MiniT400RecoverySummary mini = new MiniT400Repository().GetRecoverySummary();

            // Errors and items needing review from both sources are added together; for example 1
            // error plus 2 MINI reviews gives attention 3.
            int attention = checkBox.Errors + checkBox.NeedsReview + mini.NeedsReviewTotal;
            int pending = checkBox.Pending + mini.PendingTotal;
            // Any pending or attention count gives Warning; the check passes only when all five
            // counters are zero.
            ReleaseGateSeverity severity = attention > 0 || pending > 0 ? ReleaseGateSeverity.Warning : ReleaseGateSeverity.Passed;

            return Result(
                "FISCAL", "Незавершені фіскальні операції", severity,
                "CheckBox pending=" + checkBox.Pending + ", error=" + checkBox.Errors + ", needsReview=" + checkBox.NeedsReview +
                "; MINI pending=" + mini.PendingTotal + ", needsReview=" + mini.NeedsReviewTotal + ".",
                pending > 0 || attention > 0
                    ? "Це read-only перевірка черг. Фізична валідація MINI-T400ME відкладена; RC gate не викликає РРО і не повторює чеки."
                    : "Черги не містять операцій, що потребують уваги.");
        }

        /// <summary>
        /// Keeps one entry per check: an exception becomes a Failure under the caller's code and
        /// name, with the exception message flattened to one line.
        /// </summary>
        private static void RunCheck(ReleaseCandidateReport report, string code, string name, Func<ReleaseGateCheck> action)
        {
            try
            {
                report.Checks.Add(action());
            }
            catch (Exception ex)
            {
                report.Checks.Add(Result(
                    code, name, ReleaseGateSeverity.Failure,
                    "Перевірку не вдалося завершити.",
                    OneLine(ex.Message)));
            }
        }

        /// <summary>
        /// Null texts become empty strings, so report writing can use Summary and Details without
        /// null checks.
        /// </summary>
        private static ReleaseGateCheck Result(string code, string name, ReleaseGateSeverity severity, string summary, string details)
        {
            return new ReleaseGateCheck
            {
                Code = code,
                Name = name,
                Severity = severity,
                Summary = summary ?? string.Empty,
                Details = details ?? string.Empty
            };
        }

        /// <summary>
        /// The file name carries a second-resolution timestamp taken at save time, so two runs
        /// within one second would target the same name and the later one overwrites the earlier.
        /// </summary>
        private static string SaveReport(ReleaseCandidateReport report)
        {
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            string path = Path.Combine(AppPaths.ExportDirectory, "release-candidate-readiness-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            StringBuilder text = new StringBuilder();
            text.AppendLine("NorvaFen v0.23.1 — Release Candidate Readiness Gate");
            text.AppendLine("Started=" + report.StartedAt.ToString("O"));
            text.AppendLine("Finished=" + report.FinishedAt.ToString("O"));
            text.AppendLine("ApplicationVersion=" + OneLine(report.ApplicationVersion));
            // A report that is not Ready is NOT READY whatever its warnings; a ready report with
            // warnings prints READY WITH WARNINGS.
            text.AppendLine("Result=" + (!report.Ready ? "NOT READY" : report.WarningCount > 0 ? "READY WITH WARNINGS" : "READY"));
            text.AppendLine("Passed=" + report.PassedCount + "; Warnings=" + report.WarningCount + "; Failures=" + report.FailureCount);
            text.AppendLine("Hardware=MINI-T400ME physical validation deferred; no hardware command is executed by this gate");
            text.AppendLine();

            foreach (ReleaseGateCheck check in report.Checks)
            {
                text.AppendLine("[" + check.SeverityText + "] " + check.Code + " · " + check.Name);
                text.AppendLine("  " + OneLine(check.Summary));
                // Details are flattened to one line and left out when blank, so each check takes
                // two or three lines in the file.
                if (!string.IsNullOrWhiteSpace(check.Details)) text.AppendLine("  " + OneLine(check.Details));
            }

            // UTF-8 without a byte order mark keeps the Cyrillic check names readable without a
            // BOM at the start of the file.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// Prefers the non-blank informational version, which may carry a "+" suffix, then the
        /// assembly version, then the literal "unknown".
        /// </summary>
        private static string GetApplicationVersion()
        {
            Assembly executing = Assembly.GetExecutingAssembly();
            AssemblyInformationalVersionAttribute informational = executing.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (informational != null && !string.IsNullOrWhiteSpace(informational.InformationalVersion))
            {
                return informational.InformationalVersion;
            }

            return executing.GetName().Version?.ToString() ?? "unknown";
        }

        /// <summary>
        /// The location can be empty, and in that case the application domain's base directory is
        /// used instead.
        /// </summary>
        private static string ApplicationDirectory()
        {
            string path = Assembly.GetExecutingAssembly().Location;
            string directory = string.IsNullOrWhiteSpace(path) ? null : Path.GetDirectoryName(path);
            return string.IsNullOrWhiteSpace(directory) ? AppDomain.CurrentDomain.BaseDirectory : directory;
        }

        /// <summary>
        /// Accepts an exact match or the expected version followed by "." or "+", and treats blank
        /// values as no match.
        /// </summary>
        private static bool VersionStartsWith(string value, string expected)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            return string.Equals(value, expected, StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith(expected + ".", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith(expected + "+", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Produces an absolute path ending in exactly one separator, so "C:\App" and "C:\App\\"
        /// both become "C:\App\", and prefix tests then match only whole folder names.
        /// </summary>
        private static string NormalizeDirectory(string value)
        {
            return Path.GetFullPath(value ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Expects both arguments to have passed through NormalizeDirectory; plain case-insensitive
        /// prefix matching is correct only with the trailing separator.
        /// </summary>
        private static bool IsSameOrNested(string candidate, string root)
        {
            return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the COFF Machine field of a PE file and returns 0 for any non-PE file, bad offset
        /// or read error.
        /// </summary>
        private static ushort ReadPeMachine(string path)
        {
            try
            {
                using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // The first two bytes must be the DOS header signature, and the offset at 0x3C
                    // then points to the PE header.
                    if (reader.ReadUInt16() != 0x5A4D) return 0;
                    stream.Position = 0x3C;
                    int peOffset = reader.ReadInt32();
                    // Bounds the offset so that the 4-byte PE signature and the 2-byte machine
                    // field that follow fit inside the file.
                    if (peOffset < 0 || peOffset > stream.Length - 6) return 0;
                    stream.Position = peOffset;
                    if (reader.ReadUInt32() != 0x00004550) return 0;
                    // The Machine field follows the PE signature directly.
                    return reader.ReadUInt16();
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads with FileShare.Read so that files the process itself is using can still be hashed.
        /// </summary>
        private static string Sha256(string path)
        {
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter gives uppercase hex pairs joined by dashes; removing the dashes
                // leaves the 64-character form that the manifest check compares.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Line breaks become spaces and the ends are trimmed, so multi-line exception messages
        /// stay on one line of the report file.
        /// </summary>
        private static string OneLine(string value)
        {
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }

    /// <summary>
    /// Matches lowercased letters and digits only, so punctuation, spaces and case never affect a
    /// match.
    /// </summary>
    public static class SearchTextMatcher
    {
        /// <summary>
        /// An empty or punctuation-only term matches everything; "Coca-Cola" contains the term
        /// "cocacola" because both compact to the same text.
        /// </summary>
        public static bool NormalizedContains(string source, string term)
        {
            string normalizedTerm = Compact(term);
            if (normalizedTerm.Length == 0) return true;
            return Compact(source).Contains(normalizedTerm);
        }

        /// <summary>
        /// Returns 100 for a containment match, at most 96 for a token match and 55 to 86 for a
        /// fuzzy substring match; 0 means no match.
        /// </summary>
        public static long FuzzyScore(string source, string term)
        {
            if (string.IsNullOrWhiteSpace(term)) return 100;
            if (string.IsNullOrWhiteSpace(source)) return 0;

            string normalizedSource = Compact(source);
            string normalizedTerm = Compact(term);
            if (normalizedTerm.Length == 0) return 100;
            // Containment is tested on compacted text, so the term "coca cola" matches the source
            // "Coca-Cola 0,5" with full score.
            if (normalizedSource.Contains(normalizedTerm)) return 100;

            // Each term token takes its best score against any source token; if one term token
            // scores below 50, the whole token pass is abandoned.
            List<string> sourceTokens = Tokens(source);
            List<string> termTokens = Tokens(term);
            if (termTokens.Count > 0 && sourceTokens.Count > 0)
            {
                List<int> bestPerToken = new List<int>();
                foreach (string query in termTokens)
                {
                    int best = 0;
                    foreach (string token in sourceTokens)
                    {
                        int score = TokenScore(token, query);
                        if (score > best) best = score;
                        if (best == 100) break;
                    }

                    // Clearing the list makes the count test below fail, which sends control to
                    // the substring fallback.
                    if (best < 50)
                    {
                        bestPerToken.Clear();
                        break;
                    }

                    bestPerToken.Add(best);
                }

                if (bestPerToken.Count == termTokens.Count)
                {
                    int average = (int)Math.Round(bestPerToken.Average());
                    // A token average under 55 also falls through; results at or above it are
                    // capped at 96 so they rank below a direct containment match.
                    if (average >= 55) return Math.Min(96, average);
                }
            }

            // Terms shorter than three compacted characters get no fuzzy fallback, because one
            // edit would change too much of them.
            if (normalizedTerm.Length < 3) return 0;

            int maximumDistance = AllowedDistance(normalizedTerm.Length);
            int distance = BestSubstringDistance(normalizedSource, normalizedTerm, maximumDistance);
            if (distance <= maximumDistance)
            {
                // Each edit costs 12 points with a floor of 55: distance 1 gives 74, 2 gives 62,
                // and 3 gives 50, which is raised to 55.
                int score = 86 - distance * 12;
                return Math.Max(55, score);
            }

            return 0;
        }

        /// <summary>
        /// Scores one source token against one query token: equality gives 100, containment gives
        /// 92, and otherwise an edit distance within the allowed limit is scaled into the range 50
        /// to 100.
        /// </summary>
        private static int TokenScore(string source, string query)
        {
            if (source == query) return 100;
            // The reverse containment needs a query of at least four characters, so a short source
            // token is not counted inside a long query by chance.
            if (source.Contains(query) || (query.Length >= 4 && query.Contains(source))) return 92;
            if (query.Length < 3) return 0;

            // The allowed distance follows the longer token; "cofee" against "coffee" uses length
            // 6, so the limit is 2.
            int maximumDistance = AllowedDistance(Math.Max(source.Length, query.Length));
            int distance = Levenshtein(source, query, maximumDistance);
            if (distance > maximumDistance) return 0;

            int denominator = Math.Max(source.Length, query.Length);
            // Distance is scaled by the longer length: "coffee" against "cofee" is 1 edit over 6,
            // giving 100 - 17 = 83.
            return Math.Max(50, 100 - (int)Math.Round(distance * 100.0 / Math.Max(1, denominator)));
        }

        /// <summary>
        /// Allows more edits for longer strings: 1 up to four characters, 2 up to eight, 3 up to
        /// fourteen, then 22% rounded up, kept between 3 and 5.
        /// </summary>
        private static int AllowedDistance(int length)
        {
            if (length <= 4) return 1;
            if (length <= 8) return 2;
            if (length <= 14) return 3;
            // Length 15 gives ceil(3.3) = 4, and length 30 gives ceil(6.6) = 7, which is capped at
            // 5.
            return Math.Min(5, Math.Max(3, (int)Math.Ceiling(length * 0.22)));
        }

        /// <summary>
        /// Finds the smallest edit distance between the term and any substring of the source whose
        /// length is within maxDistance of the term's length; a result above maxDistance means no
        /// match.
        /// </summary>
        private static int BestSubstringDistance(string source, string term, int maxDistance)
        {
            if (source.Length == 0) return term.Length;

            // When the whole source is barely longer than the term, one full comparison stands in
            // for the window search.
            if (source.Length <= term.Length + maxDistance)
            {
                return Levenshtein(source, term, maxDistance);
            }

            // Windows range from term length minus maxDistance to term length plus maxDistance,
            // because a window outside that range cannot be within the limit.
            int minimumWindow = Math.Max(1, term.Length - maxDistance);
            int maximumWindow = Math.Min(source.Length, term.Length + maxDistance);
            int best = maxDistance + 1;

            for (int windowLength = minimumWindow; windowLength <= maximumWindow; windowLength++)
            {
                for (int start = 0; start + windowLength <= source.Length; start++)
                {
                    // The cutoff shrinks to best minus 1, so later windows stop early once they
                    // cannot beat the best distance found so far.
                    int distance = Levenshtein(source.Substring(start, windowLength), term, Math.Min(maxDistance, best - 1));
                    if (distance < best) best = distance;
                    if (best == 0) return 0;
                }
            }

            return best;
        }

        /// <summary>
        /// Two-row Levenshtein distance that returns cutoff + 1 as soon as the result must exceed
        /// cutoff; callers treat any value above their limit as no match.
        /// </summary>
        private static int Levenshtein(string a, string b, int cutoff)
        {
            // A length gap larger than cutoff already needs more than cutoff insertions or
            // deletions, so no table is built.
            if (Math.Abs(a.Length - b.Length) > cutoff) return cutoff + 1;
            if (a.Length == 0) return b.Length;
            if (b.Length == 0) return a.Length;

            int[] previous = new int[b.Length + 1];
            int[] current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) previous[j] = j;

            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                int rowBest = current[0];
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                    if (current[j] < rowBest) rowBest = current[j];
                }

                // Distances never fall from one row to the next, so when a whole row exceeds
                // cutoff the final distance must too.
                if (rowBest > cutoff) return cutoff + 1;
                // The rows are swapped instead of reallocated, and after the last pass the
                // finished row is held in previous.
                int[] swap = previous;
                previous = current;
                current = swap;
            }

            return previous[b.Length];
        }

        /// <summary>
        /// Lowercases with the invariant culture and keeps letters and digits only, so "Coca-Cola
        /// 0,5" becomes "cocacola05".
        /// </summary>
        private static string Compact(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            StringBuilder sb = new StringBuilder(value.Length);
            string text = value.ToLowerInvariant();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Splits on any run of characters that are not letters or digits; "Coca-Cola 0,5" gives
        /// coca, cola, 0 and 5, and no empty tokens.
        /// </summary>
        private static List<string> Tokens(string value)
        {
            List<string> tokens = new List<string>();
            if (string.IsNullOrWhiteSpace(value)) return tokens;

            StringBuilder sb = new StringBuilder();
            string text = value.ToLowerInvariant();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(ch);
                }
                else if (sb.Length > 0)
                {
                    tokens.Add(sb.ToString());
                    sb.Clear();
                }
            }

            // Adds a token still being built when the text ends in a letter or digit.
            if (sb.Length > 0) tokens.Add(sb.ToString());
            return tokens;
        }
    }

    /// <summary>
    /// Outcome of one self-test case; its Passed value drives the counts in SelfTestReport.
    /// </summary>
    public sealed class SelfTestCaseResult
    {
        public string Name { get; set; }
        public bool Passed { get; set; }
        public long DurationMs { get; set; }
        public string Details { get; set; }
    }

    /// <summary>
    /// Summary of one self-test run; the counts and the overall result are recomputed from Cases on
    /// every read.
    /// </summary>
    public sealed class SelfTestReport
    {
        public DateTime StartedAt { get; set; }
        public DateTime FinishedAt { get; set; }
        public string ApplicationVersion { get; set; }
        public string SchemaVersion { get; set; }
        public string ReportPath { get; set; }
        public List<SelfTestCaseResult> Cases { get; } = new List<SelfTestCaseResult>();
        /// <summary>
        /// These counters scan Cases on each access, so they reflect cases added after the report
        /// was built.
        /// </summary>
        public int PassedCount { get { return Cases.Count(x => x.Passed); } }
        public int FailedCount { get { return Cases.Count(x => !x.Passed); } }
        /// <summary>
        /// A report with no cases counts as passed, because it has no failures.
        /// </summary>
        public bool Passed { get { return FailedCount == 0; } }

        /// <summary>
        /// Example: 3 of 4 cases passing over 2.34 seconds gives "Self-test: FAIL · 3/4 перевірок ·
        /// 2.3 с"; the invariant culture keeps a dot as the decimal separator.
        /// </summary>
        public string ToDisplayText()
        {
            return (Passed ? "Self-test: PASS" : "Self-test: FAIL") +
                   " · " + PassedCount + "/" + Cases.Count + " перевірок · " +
                   (FinishedAt - StartedAt).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " с";
        }
    }
}
