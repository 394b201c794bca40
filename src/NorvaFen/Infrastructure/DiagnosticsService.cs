/*
 * Produces a timestamped support ZIP in the export directory, and also writes the application's
 * operational log. CreateSupportBundle fills the archive in a fixed order: a diagnostics text
 * built from environment, database health and network snapshot; the aggregate system health or its
 * error; the newest self-test report; a README; selected settings files; and the tail of each
 * top-level .log file. Each optional part catches its own errors and adds an .error.txt entry in
 * its place, so one unreadable source does not abort the bundle. Once the archive is closed,
 * VerifySupportBundle reopens it and throws if a required entry is missing or a forbidden name
 * appears.
 */
using NorvaFen.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;

namespace NorvaFen.Infrastructure
{
    /// <summary>Creates a support ZIP. It never includes the database, sessions or secrets.</summary>
    public sealed class DiagnosticsService
    {
        /// <summary>
        /// Each log contributes at most its last 524,288 bytes.
        /// </summary>
        private const int MaxLogBytes = 512 * 1024;

        public string CreateSupportBundle()
        {
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            // The name has one-second resolution, and FileMode.CreateNew throws IOException when
            // that file already exists, so a second bundle requested within the same second fails.
            var created = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            var path = Path.Combine(AppPaths.ExportDirectory, "NorvaFen-Diagnostics-" + created + ".zip");

            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                AddText(zip, "diagnostics.txt", BuildDiagnosticsText());

                try { AddText(zip, "system-health.txt", new SystemDiagnosticsService().BuildSanitizedText(false, true)); }
                catch (Exception healthEx) { AddText(zip, "system-health.error.txt", "Could not build aggregate system health: " + OneLine(healthEx.Message)); }

                AddLatestSelfTest(zip);
                AddText(zip, "README.txt",
                    "NorvaFen diagnostic bundle\r\n" +
                    "=========================\r\n\r\n" +
                    "This archive is intended for troubleshooting.\r\n" +
                    "It DOES NOT copy retailpos.db, login-settings.txt or any file from Secrets.\r\n" +
                    "system-health.txt contains aggregate PASS/WARN/FAIL state only and deliberately excludes business-row details.\r\n" +
                    "The newest self-test report may be included; Self-Test uses synthetic temporary data only.\r\n" +
                    "Technical logs may contain login names, document numbers, product names/codes or other text that appeared in an error message; review the ZIP before sharing it.\r\n" +
                    "Log files are truncated to their newest 512 KB to keep the bundle small.\r\n");

                AddOptionalTextFile(zip, AppPaths.AppearanceSettingsPath, @"settings/appearance-settings.ini");
                AddOptionalTextFile(zip, AppPaths.BackupSettingsPath, @"settings/backup-settings.ini");
                AddOptionalTextFile(zip, AppPaths.CheckBoxSettingsPath, @"settings/checkbox-settings.ini");
                AddOptionalTextFile(zip, AppPaths.MiniT400SettingsPath, @"settings/mini-t400-settings.ini");

                if (Directory.Exists(AppPaths.LogDirectory))
                {
                    // Only the top level of the log directory is read, sorted by file name
                    // ignoring case so entries come in a stable order.
                    foreach (var logPath in Directory.GetFiles(AppPaths.LogDirectory, "*.log", SearchOption.TopDirectoryOnly).OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase))
                        AddLogTail(zip, logPath, "logs/" + Path.GetFileName(logPath));
                }
            }

            // Verification runs after the using blocks end, because the ZIP central directory is
            // written only when the archive is disposed.
            VerifySupportBundle(path);
            return path;
        }

        /// <summary>
        /// Appends the full exception text under an [area] tag and then trims the file; any failure
        /// is swallowed so logging cannot raise a second error from an error path.
        /// </summary>
        public static void WriteOperationalLog(string area, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.LogDirectory);
                var line = DateTime.Now.ToString("O") + " [" + (area ?? "app") + "] " + (ex == null ? "unknown error" : ex.ToString()) + Environment.NewLine;
                File.AppendAllText(AppPaths.ApplicationLogPath, line, Encoding.UTF8);
                // Above 4 MiB (4,194,304 bytes) the log is cut to its last 2 MiB, so a
                // 4,500,000-byte file keeps its final 2,097,152 bytes.
                TrimTextLog(AppPaths.ApplicationLogPath, 4L * 1024L * 1024L);
            }
            catch { }
        }

        private static string BuildDiagnosticsText()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            // The informational version is used when present and non-blank; otherwise the assembly
            // version is used.
            var versionText = info == null || string.IsNullOrWhiteSpace(info.InformationalVersion) ? assembly.GetName().Version.ToString() : info.InformationalVersion;
            var lines = new List<string>
            {
                "GeneratedAt=" + DateTime.Now.ToString("O"),
                "NorvaFenVersion=" + versionText,
                "ProcessArchitecture=" + (Environment.Is64BitProcess ? "x64" : "x86"),
                "OperatingSystem=" + Environment.OSVersion?.ToString(),
                "OS64Bit=" + Environment.Is64BitOperatingSystem,
                "MachineName=" + Environment.MachineName,
                "BaseDirectory=" + AppDomain.CurrentDomain.BaseDirectory,
                "DataDirectory=" + AppPaths.DataDirectory,
                "DatabaseExists=" + File.Exists(AppPaths.DatabasePath),
                "SessionMarkerPresent=" + File.Exists(AppPaths.SessionMarkerPath)
            };
            // The drive, database and network sections each catch their own errors and add an
            // error key, so a failure in one leaves the others intact.
            try
            {
                var root = Path.GetPathRoot(AppPaths.DataDirectory);
                if (!string.IsNullOrWhiteSpace(root))
                {
                    var drive = new DriveInfo(root);
                    lines.Add("DataDriveFreeBytes=" + drive.AvailableFreeSpace);
                    lines.Add("DataDriveTotalBytes=" + drive.TotalSize);
                }
            }
            catch (Exception driveEx) { lines.Add("DriveInfoError=" + OneLine(driveEx.Message)); }

            if (File.Exists(AppPaths.DatabasePath))
            {
                try
                {
                    // Passing false runs the quick check rather than the full integrity check.
                    var health = new DatabaseHealthService().CheckWorkingDatabase(false);
                    lines.Add("DatabaseBytes=" + health.DatabaseBytes);
                    lines.Add("WalBytes=" + health.WalBytes);
                    lines.Add("ShmBytes=" + health.ShmBytes);
                    lines.Add("SQLiteQuickCheck=" + OneLine(health.IntegrityStatus));
                    lines.Add("SQLiteForeignKeyViolations=" + health.ForeignKeyViolationCount);
                    lines.Add("SchemaVersion=" + OneLine(health.SchemaVersion));
                    lines.Add("JournalMode=" + OneLine(health.JournalMode));
                    lines.Add("PageCount=" + health.PageCount);
                    lines.Add("FreePageCount=" + health.FreePageCount);
                    lines.Add("PageSize=" + health.PageSize);
                }
                catch (Exception healthEx) { lines.Add("SQLiteHealthError=" + OneLine(healthEx.Message)); }
            }
            try
            {
                var network = new NetworkIdentityService().GetSnapshot(false);
                lines.Add("NetworkSyncEnabled=" + network.SyncEnabled);
                lines.Add("NetworkSyncMode=" + OneLine(network.SyncMode));
                lines.Add("CompanyGlobalId=" + OneLine(network.CompanyGlobalId));
                lines.Add("StoreGlobalId=" + OneLine(network.StoreGlobalId));
                lines.Add("DeviceId=" + OneLine(network.DeviceId));
                lines.Add("SyncIdentityCount=" + network.IdentityCount);
                lines.Add("SyncOutboxPending=" + network.PendingOutboxCount);
                lines.Add("SyncOutboxFailed=" + network.FailedOutboxCount);
                lines.Add("SyncInboxCount=" + network.InboxCount);
            }
            catch (Exception networkEx) { lines.Add("NetworkFoundationError=" + OneLine(networkEx.Message)); }
            lines.Add("SecretsIncluded=false");
            lines.Add("DatabaseIncluded=false");
            return string.Join(Environment.NewLine, lines) + Environment.NewLine;
        }

        private static void VerifySupportBundle(string path)
        {
            using (var archive = ZipFile.OpenRead(path))
            {
                // Backslashes become slashes so the path tests below match either separator.
                var entries = archive.Entries.Select(x => x.FullName.Replace('\\', '/')).ToList();
                // Health counts as present in either form, since the error file takes its place
                // when the health text could not be built.
                var hasSystemHealth = entries.Contains("system-health.txt") || entries.Contains("system-health.error.txt");
                if (!entries.Contains("README.txt") || !entries.Contains("diagnostics.txt") || !hasSystemHealth)
                    throw new InvalidDataException("Пакет діагностики не містить обов'язкових службових файлів.");
                foreach (var entry in entries)
                {
                    var lower = entry.ToLowerInvariant();
                    // Matching is on lower-cased names, so entries such as logs/app.db or
                    // settings/credentials.ini would be rejected.
                    if (lower.EndsWith(".db") || lower.EndsWith(".db-wal") || lower.EndsWith(".db-shm") || lower.Contains("/secrets/") || lower.StartsWith("secrets/") || lower.EndsWith("login-settings.txt") || lower.Contains("token.dat") || lower.Contains("credentials"))
                        throw new InvalidDataException("Заборонений файл у diagnostics ZIP: " + entry);
                }
            }
        }

        private static void AddLatestSelfTest(ZipArchive zip)
        {
            try
            {
                if (!Directory.Exists(AppPaths.ExportDirectory)) return;
                // Picks the self-test-*.txt with the latest UTC write time; when there is none,
                // nothing is added.
                var report = new DirectoryInfo(AppPaths.ExportDirectory).GetFiles("self-test-*.txt")
                    .OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault();
                if (report != null) AddOptionalTextFile(zip, report.FullName, "self-test/" + report.Name);
            }
            catch (Exception ex) { AddText(zip, "self-test/error.txt", "Could not include latest self-test report: " + OneLine(ex.Message)); }
        }

        /// <summary>
        /// A missing source is skipped silently, and a read failure adds an entryName.error.txt
        /// entry with the exception message.
        /// </summary>
        private static void AddOptionalTextFile(ZipArchive zip, string source, string entryName)
        {
            if (!File.Exists(source)) return;
            try { AddText(zip, entryName, File.ReadAllText(source)); }
            catch (Exception ex) { AddText(zip, entryName + ".error.txt", "Could not read source file: " + ex.Message); }
        }

        private static void AddLogTail(ZipArchive zip, string source, string entryName)
        {
            try
            {
                byte[] bytes;
                // FileShare.ReadWrite and Delete let the tail be read while another writer still
                // has the log open.
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // For a 2,000,000-byte log, take is 524,288 and the seek lands that many bytes
                    // before the end; a shorter log is read in full.
                    var take = (int)Math.Min(input.Length, MaxLogBytes);
                    bytes = new byte[take];
                    if (take > 0)
                    {
                        input.Seek(-take, SeekOrigin.End);
                        int offset = 0;
                        // Read may return fewer bytes than requested, so the loop continues until
                        // take bytes are read or the stream ends.
                        while (offset < take)
                        {
                            var read = input.Read(bytes, offset, take - offset);
                            if (read <= 0) break;
                            offset += read;
                        }
                    }
                }
                var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
                using (var output = entry.Open()) output.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex) { AddText(zip, entryName + ".error.txt", "Could not read log: " + ex.Message); }
        }

        private static void AddText(ZipArchive zip, string entryName, string text)
        {
            // Text is written as UTF-8 without a byte order mark, and null becomes an empty entry.
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using (var stream = entry.Open())
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(text ?? string.Empty);
        }

        /// <summary>
        /// Keeps each key=value pair on one line by replacing CR and LF with spaces.
        /// </summary>
        private static string OneLine(string value) => (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();

        private static void TrimTextLog(string path, long maxBytes)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists || info.Length <= maxBytes) return;
                // Half of maxBytes is kept, capped at int.MaxValue so it fits a byte array.
                var keep = (int)Math.Min(maxBytes / 2, int.MaxValue);
                var bytes = new byte[keep];
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    input.Seek(-keep, SeekOrigin.End);
                    int offset = 0;
                    while (offset < keep)
                    {
                        var read = input.Read(bytes, offset, keep - offset);
                        if (read <= 0) break;
                        offset += read;
                    }
                }
                // The file is rewritten with only the kept tail; errors here are swallowed.
                File.WriteAllBytes(path, bytes);
            }
            catch { }
        }
    }
}
