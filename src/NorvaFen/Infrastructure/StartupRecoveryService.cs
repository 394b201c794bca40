/*
 * Detects a run that did not finish cleanly and checks the working database before the app uses
 * it. BeginSession writes a marker file. EndSession rewrites the marker with a CleanExit line and
 * then deletes it, so a marker that survives without CleanExit means the last run ended
 * abnormally. InspectPreviousSession first rebuilds a missing database from files left by an
 * interrupted swap, then checkpoints the WAL and verifies integrity. A healthy database after an
 * unclean exit gets a recovery backup. An unhealthy one is only reported, and the caller can act
 * on it through FindLatestHealthyBackup and Restore. Logging and crash files are best-effort and
 * never throw.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// InspectPreviousSession fills the first four flags and Message, and Restore fills the restore
    /// fields. Message stays null when the previous session was clean and the check passed, or when
    /// no database file exists.
    /// </summary>
    public sealed class StartupRecoveryResult
    {
        public bool PreviousSessionWasUnclean { get; set; }
        public bool DatabaseWasHealthy { get; set; }
        public bool DatabaseWasRestored { get; set; }
        public Models.BackupInfo RecoveryBackup { get; set; }
        public Models.BackupInfo RestoredFrom { get; set; }
        public string Message { get; set; }
    }

    public sealed class StartupRecoveryService
    {
        private readonly BackupService _backupService = new BackupService();

        /// <summary>
        /// Reading this property has a side effect. A marker containing CleanExit= is deleted and
        /// reported as clean, so a second read also returns false. A missing marker counts as
        /// clean, and a marker that cannot be read counts as unclean.
        /// </summary>
        public bool PreviousSessionWasUnclean
        {
            get
            {
                if (!File.Exists(AppPaths.SessionMarkerPath)) return false;
                try
                {
                    var text = File.ReadAllText(AppPaths.SessionMarkerPath);
                    // The marker still holds CleanExit only when EndSession's write succeeded but
                    // all of its delete attempts failed.
                    if (text.IndexOf("CleanExit=", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        try { File.Delete(AppPaths.SessionMarkerPath); }
                        catch { }
                        return false;
                    }
                }
                catch { }
                return true;
            }
        }

        public StartupRecoveryResult InspectPreviousSession()
        {
            // This has to run before the existence check below. Otherwise a database that an
            // interrupted swap left only under a restore-* name would look absent, and
            // verification would be skipped.
            RecoverInterruptedDatabaseSwap();
            var result = new StartupRecoveryResult
            {
                PreviousSessionWasUnclean = PreviousSessionWasUnclean,
                DatabaseWasHealthy = true
            };
            // With no database file the result says healthy, unclean status aside, and carries no
            // message.
            if (!File.Exists(AppPaths.DatabasePath)) return result;
            try
            {
                try
                {
                    // A busy or failed checkpoint is only logged, and the integrity check still
                    // runs.
                    var checkpoint = Database.CheckpointWal();
                    if (checkpoint.Busy != 0) Log("Startup WAL checkpoint remained busy: " + checkpoint, null);
                }
                catch (Exception ex) { Log("Startup WAL checkpoint failed", ex); }
                // The flag passed is true only when the previous session was clean. Only the exact
                // text "ok" (in any case) counts as healthy, and any other text is appended to the
                // failure message.
                var integrity = _backupService.VerifyWorkingDatabase(!result.PreviousSessionWasUnclean);
                result.DatabaseWasHealthy = string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase);
                // Old restore-* files are cleared only after the current database has passed, so a
                // failing database keeps its swap files for recovery.
                if (result.DatabaseWasHealthy) CleanupRestoreArtifacts();
                if (!result.DatabaseWasHealthy)
                {
                    result.Message = (result.PreviousSessionWasUnclean
                        ? "Після аварійного завершення база не пройшла перевірку цілісності: "
                        : "Під час стартової перевірки база не пройшла перевірку цілісності: ") + integrity;
                    return result;
                }
                if (result.PreviousSessionWasUnclean)
                {
                    // Only the unclean-but-healthy case makes a recovery backup. If that backup
                    // throws, the catch below marks the database unhealthy even though the check
                    // passed.
                    result.RecoveryBackup = _backupService.CreateRecoveryBackup();
                    result.Message = "Попередній запуск NorvaFen завершився некоректно. База пройшла повну перевірку цілісності; створено страховочну копію.";
                }
            }
            catch (Exception ex)
            {
                result.DatabaseWasHealthy = false;
                result.Message = "Не вдалося підтвердити цілісність робочої бази: " + ex.Message;
                Log("Startup integrity check failed", ex);
            }
            return result;
        }

        /// <summary>
        /// A local healthy backup is preferred. A cloud download is attempted only when none is
        /// found, backups to Google Drive are enabled, and both credentials and a token exist. The
        /// call blocks on the async download. The result is null when nothing is found or the
        /// download fails.
        /// </summary>
        public Models.BackupInfo FindLatestHealthyBackup()
        {
            var local = _backupService.FindLatestHealthyBackup();
            if (local != null) return local;
            try
            {
                var settings = new BackupSettingsService().Load();
                var drive = new GoogleDriveBackupService();
                if (settings.GoogleDriveEnabled && drive.HasCredentials && drive.HasToken)
                    return _backupService.DownloadLatestGoogleDriveBackupAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex) { Log("Google Drive disaster-recovery download failed", ex); }
            return null;
        }

        /// <summary>
        /// Exceptions from BackupService.Restore propagate, so the result fields change only after
        /// a successful restore.
        /// </summary>
        public void Restore(StartupRecoveryResult result, Models.BackupInfo backup)
        {
            if (result == null) throw new ArgumentNullException("result");
            if (backup == null) throw new ArgumentNullException("backup");
            _backupService.Restore(backup.FilePath);
            result.DatabaseWasRestored = true;
            result.RestoredFrom = backup;
            result.DatabaseWasHealthy = true;
            Log("Database restored automatically from " + backup.FilePath, null);
        }

        /// <summary>
        /// Acts only when the database file is missing. It prefers the newest restore-incoming file
        /// that passes a full health check. Otherwise it moves the newest restore-previous file
        /// into place without checking it. Any error is logged and left for the later integrity
        /// check to catch.
        /// </summary>
        private static void RecoverInterruptedDatabaseSwap()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DatabaseDirectory);
                if (File.Exists(AppPaths.DatabasePath)) return;
                var incoming = new DirectoryInfo(AppPaths.DatabaseDirectory)
                    .GetFiles("retailpos.db.restore-incoming-*")
                    .OrderByDescending(x => x.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (incoming != null)
                {
                    try
                    {
                        var health = new DatabaseHealthService().CheckFile(incoming.FullName, true);
                        if (health.IntegrityOk)
                        {
                            File.Move(incoming.FullName, AppPaths.DatabasePath);
                            Log("Recovered interrupted restore from validated incoming database: " + incoming.FullName, null);
                            return;
                        }
                    }
                    catch (Exception ex) { Log("Interrupted restore incoming database could not be recovered", ex); }
                }
                // Reached when there is no incoming file, when the incoming file failed its check,
                // or when checking or moving it threw.
                var previous = new DirectoryInfo(AppPaths.DatabaseDirectory)
                    .GetFiles("retailpos.db.restore-previous-*")
                    .OrderByDescending(x => x.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (previous != null)
                {
                    File.Move(previous.FullName, AppPaths.DatabasePath);
                    Log("Recovered interrupted restore from previous database file: " + previous.FullName, null);
                }
            }
            catch (Exception ex) { Log("Interrupted database swap recovery failed", ex); }
        }

        /// <summary>
        /// Deletes restore-* files last written more than an hour ago, so a file written 30 minutes
        /// earlier is kept. Failures on individual files are ignored.
        /// </summary>
        private static void CleanupRestoreArtifacts()
        {
            try
            {
                if (!Directory.Exists(AppPaths.DatabaseDirectory)) return;
                foreach (var file in new DirectoryInfo(AppPaths.DatabaseDirectory)
                    .GetFiles("retailpos.db.restore-*")
                    .Where(x => DateTime.UtcNow - x.LastWriteTimeUtc > TimeSpan.FromHours(1)))
                {
                    try { file.Delete(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Overwrites any existing marker. Unlike EndSession, its exceptions reach the caller.
        /// </summary>
        public void BeginSession()
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            File.WriteAllText(AppPaths.SessionMarkerPath,
                "NorvaFen running" + Environment.NewLine +
                "StartedAt=" + DateTime.Now.ToString("O") + Environment.NewLine +
                "Machine=" + Environment.MachineName + Environment.NewLine +
                "PID=" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
        }

        public void EndSession()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.WriteAllText(AppPaths.SessionMarkerPath,
                    "NorvaFen clean exit" + Environment.NewLine +
                    "CleanExit=" + DateTime.Now.ToString("O") + Environment.NewLine +
                    "Machine=" + Environment.MachineName + Environment.NewLine +
                    "PID=" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
                // Tries the delete up to five times with 60 ms pauses, about 300 ms in all. If the
                // file still exists, the CleanExit text makes the next startup treat the session
                // as clean and remove the marker.
                for (var i = 0; i < 5; i++)
                {
                    try { if (File.Exists(AppPaths.SessionMarkerPath)) File.Delete(AppPaths.SessionMarkerPath); }
                    catch { }
                    if (!File.Exists(AppPaths.SessionMarkerPath)) break;
                    System.Threading.Thread.Sleep(60);
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs the exception, writes a crash file named to the second with environment details,
        /// and then prunes older crash files. Every step swallows its own errors.
        /// </summary>
        public void LogFatal(Exception ex)
        {
            Log("Fatal application exception", ex);
            try
            {
                File.WriteAllText(
                    Path.Combine(AppPaths.LogDirectory, "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log"),
                    "NorvaFen fatal exception" + Environment.NewLine +
                    "Time=" + DateTime.Now.ToString("O") + Environment.NewLine +
                    "Process=" + (Environment.Is64BitProcess ? "x64" : "x86") + Environment.NewLine +
                    "OS=" + Environment.OSVersion + Environment.NewLine +
                    "BaseDirectory=" + AppDomain.CurrentDomain.BaseDirectory + Environment.NewLine +
                    "DataDirectory=" + AppPaths.DataDirectory + Environment.NewLine + Environment.NewLine +
                    (ex == null ? "Unknown exception" : ex.ToString()));

                // Keeps the ten newest crash files by creation time. With 13 files, the three
                // oldest are deleted.
                foreach (var old in new DirectoryInfo(AppPaths.LogDirectory)
                    .GetFiles("crash-*.log")
                    .OrderByDescending(x => x.CreationTimeUtc)
                    .Skip(10)
                    .ToList())
                {
                    try { old.Delete(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Appends a timestamped entry, with the exception text when present, followed by a blank
        /// separator line. Write failures are ignored, so callers in catch blocks are never thrown
        /// from.
        /// </summary>
        private static void Log(string message, Exception ex)
        {
            try
            {
                File.AppendAllText(
                    AppPaths.RecoveryLogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + message + Environment.NewLine +
                    (ex == null ? string.Empty : ex + Environment.NewLine) + Environment.NewLine);
            }
            catch { }
        }
    }
}
