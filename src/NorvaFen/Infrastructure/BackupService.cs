using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Apart from its two helper services the class holds no state, and coordination goes through
    /// the static SyncRoot, so separate instances in one process still serialize backup and restore
    /// work. Backup file names carry the kind and a timestamp. The retention, reuse and mirroring
    /// rules below are driven by those name prefixes and by file last-write times, not by any
    /// index.
    /// </summary>
    public sealed class BackupService
    {
        /// <summary>
        /// Number of newest NorvaFen_AUTO_ archives that CleanupByPrefix keeps after a daily
        /// backup; with 16 such files the two oldest by last-write time are deleted.
        /// </summary>
        private const int AutomaticBackupRetention = 14;
        /// <summary>
        /// Newest NorvaFen_ROLLING_ archives kept; at one archive per two-hour RollingInterval this
        /// spans 72 hours of continuous running.
        /// </summary>
        private const int RollingBackupRetention = 36;
        /// <summary>
        /// Newest NorvaFen_EOD_ archives kept, counted across all business dates together rather
        /// than per date.
        /// </summary>
        private const int EndOfDayBackupRetention = 60;
        /// <summary>
        /// Shared limit for the one-off kinds (RECOVERY, the PRE_ kinds, PRE_RESTORE and
        /// QUARANTINE); each prefix is pruned on its own, so every kind keeps up to ten files of
        /// its own.
        /// </summary>
        private const int EmergencyBackupRetention = 10;
        /// <summary>
        /// Count of newest archives CleanupNetwork leaves in the network folder, taken across both
        /// file-name prefixes and all kinds together.
        /// </summary>
        private const int NetworkBackupRetention = 90;
        /// <summary>
        /// EnsureRollingBackup reuses a verified rolling archive whose last write is younger than
        /// this instead of creating a new one.
        /// </summary>
        private static readonly TimeSpan RollingInterval = TimeSpan.FromHours(2);
        /// <summary>
        /// Static, so the lock spans every BackupService instance in the process; it does not reach
        /// other processes, which are covered only by the 24-hour wait in
        /// CleanupStaleBuildArtifacts.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Settings are reloaded by each method that needs them, so a change to the network or
        /// Google Drive options applies on the next call without recreating this service.
        /// </summary>
        private readonly BackupSettingsService _settingsService = new BackupSettingsService();
        /// <summary>
        /// Performs the Google Drive transfers; this class chooses which local archives to send and
        /// verifies what comes back.
        /// </summary>
        private readonly GoogleDriveBackupService _googleDrive = new GoogleDriveBackupService();

        /// <summary>
        /// Lists local backups in .zip and .db form under either file-name prefix, newest first by
        /// last-write time. Nothing is opened or checked, so every entry carries the not-checked
        /// status, and quarantine archives appear too because they share the NorvaFen_ prefix. The
        /// folder is created first, so a missing folder yields an empty list instead of an
        /// exception.
        /// </summary>
        public IReadOnlyList<BackupInfo> GetBackups()
        {
            Directory.CreateDirectory(AppPaths.BackupDirectory);

            return Directory.GetFiles(AppPaths.BackupDirectory, "NorvaFen_*.zip", SearchOption.TopDirectoryOnly)
                .Concat(Directory.GetFiles(AppPaths.BackupDirectory, "NorvaFen_*.db", SearchOption.TopDirectoryOnly))
                .Concat(Directory.GetFiles(AppPaths.BackupDirectory, "RetailPOS_*.zip", SearchOption.TopDirectoryOnly))
                .Concat(Directory.GetFiles(AppPaths.BackupDirectory, "RetailPOS_*.db", SearchOption.TopDirectoryOnly))
                .Select(path => ToInfo(path, "Не перевірено"))
                .OrderByDescending(x => x.CreatedAt)
                .ToList();
        }

        /// <summary>
        /// Creates a MANUAL archive with a timestamped name; no CleanupByPrefix call in this class
        /// uses the MANUAL prefix, so these archives are not trimmed by retention.
        /// </summary>
        public BackupInfo CreateManualBackup()
        {
            lock (SyncRoot)
            {
                return CreateArchiveBackup("MANUAL");
            }
        }

        /// <summary>
        /// Creates a RECOVERY archive and then trims that prefix to EmergencyBackupRetention; the
        /// new archive has the latest write time, so it is among those kept.
        /// </summary>
        public BackupInfo CreateRecoveryBackup()
        {
            lock (SyncRoot)
            {
                var backup = CreateArchiveBackup("RECOVERY");
                CleanupByPrefix("NorvaFen_RECOVERY_", EmergencyBackupRetention);
                return backup;
            }
        }

        /// <summary>
        /// When Database reports an overridden database path, the archive goes beside that database
        /// under a selftest- name with a GUID, and no pruning runs, so the shared backup folder and
        /// its retention are left untouched. Otherwise a PRE_IMPORT archive is created in the
        /// backup folder and that prefix is trimmed to ten.
        /// </summary>
        public BackupInfo CreatePreImportBackup()
        {
            lock (SyncRoot)
            {
                if (Database.IsDatabasePathOverridden)
                {
                    // GetDirectoryName returns null for a root path, so the system temp folder
                    // serves as the fallback location.
                    var directory = Path.GetDirectoryName(Database.EffectiveDatabasePath) ?? Path.GetTempPath();
                    var selfTestPath = Path.Combine(directory, "selftest-pre-import-" + Guid.NewGuid().ToString("N") + ".zip");
                    CreateArchiveBackupAt(selfTestPath, "PRE_IMPORT");
                    return ToInfo(selfTestPath, "Справна");
                }

                var backup = CreateArchiveBackup("PRE_IMPORT");
                CleanupByPrefix("NorvaFen_PRE_IMPORT_", EmergencyBackupRetention);
                return backup;
            }
        }

        /// <summary>
        /// Creates a PRE_RESET archive; unlike the other PRE_ kinds it has no selftest branch, so
        /// it goes to the backup folder even with an overridden database path.
        /// </summary>
        public BackupInfo CreatePreResetBackup()
        {
            lock (SyncRoot)
            {
                var backup = CreateArchiveBackup("PRE_RESET");
                CleanupByPrefix("NorvaFen_PRE_RESET_", EmergencyBackupRetention);
                return backup;
            }
        }

        /// <summary>
        /// Same shape as CreatePreImportBackup: an overridden database path gives an untrimmed
        /// selftest- archive beside the database, otherwise a PRE_REPAIR archive trimmed to ten.
        /// </summary>
        public BackupInfo CreatePreRepairBackup()
        {
            lock (SyncRoot)
            {
                if (Database.IsDatabasePathOverridden)
                {
                    var directory = Path.GetDirectoryName(Database.EffectiveDatabasePath) ?? Path.GetTempPath();
                    var selfTestPath = Path.Combine(directory, "selftest-pre-repair-" + Guid.NewGuid().ToString("N") + ".zip");
                    CreateArchiveBackupAt(selfTestPath, "PRE_REPAIR");
                    return ToInfo(selfTestPath, "Справна");
                }

                var backup = CreateArchiveBackup("PRE_REPAIR");
                CleanupByPrefix("NorvaFen_PRE_REPAIR_", EmergencyBackupRetention);
                return backup;
            }
        }

        /// <summary>
        /// Same two branches as the other PRE_ methods, for the PRE_NEGATIVE_STOCK_AUDIT kind.
        /// </summary>
        public BackupInfo CreatePreNegativeStockAuditBackup()
        {
            lock (SyncRoot)
            {
                if (Database.IsDatabasePathOverridden)
                {
                    var directory = Path.GetDirectoryName(Database.EffectiveDatabasePath) ?? Path.GetTempPath();
                    var selfTestPath = Path.Combine(directory, "selftest-pre-negative-stock-audit-" + Guid.NewGuid().ToString("N") + ".zip");
                    CreateArchiveBackupAt(selfTestPath, "PRE_NEGATIVE_STOCK_AUDIT");
                    return ToInfo(selfTestPath, "Справна");
                }

                var backup = CreateArchiveBackup("PRE_NEGATIVE_STOCK_AUDIT");
                CleanupByPrefix("NorvaFen_PRE_NEGATIVE_STOCK_AUDIT_", EmergencyBackupRetention);
                return backup;
            }
        }

        /// <summary>
        /// Same two branches as the other PRE_ methods, for the PRE_UNPOST kind.
        /// </summary>
        public BackupInfo CreatePreUnpostBackup()
        {
            lock (SyncRoot)
            {
                if (Database.IsDatabasePathOverridden)
                {
                    var directory = Path.GetDirectoryName(Database.EffectiveDatabasePath) ?? Path.GetTempPath();
                    var selfTestPath = Path.Combine(directory, "selftest-pre-unpost-" + Guid.NewGuid().ToString("N") + ".zip");
                    CreateArchiveBackupAt(selfTestPath, "PRE_UNPOST");
                    return ToInfo(selfTestPath, "Справна");
                }

                var backup = CreateArchiveBackup("PRE_UNPOST");
                CleanupByPrefix("NorvaFen_PRE_UNPOST_", EmergencyBackupRetention);
                return backup;
            }
        }

        /// <summary>
        /// Same two branches as the other PRE_ methods, for the PRE_BULK_PRODUCTS kind.
        /// </summary>
        public BackupInfo CreatePreBulkProductBackup()
        {
            lock (SyncRoot)
            {
                if (Database.IsDatabasePathOverridden)
                {
                    var directory = Path.GetDirectoryName(Database.EffectiveDatabasePath) ?? Path.GetTempPath();
                    var selfTestPath = Path.Combine(directory, "selftest-pre-bulk-products-" + Guid.NewGuid().ToString("N") + ".zip");
                    CreateArchiveBackupAt(selfTestPath, "PRE_BULK_PRODUCTS");
                    return ToInfo(selfTestPath, "Справна");
                }

                var backup = CreateArchiveBackup("PRE_BULK_PRODUCTS");
                CleanupByPrefix("NorvaFen_PRE_BULK_PRODUCTS_", EmergencyBackupRetention);
                return backup;
            }
        }

        /// <summary>
        /// Writes a backup to a caller-chosen path. A .db extension in any case produces a bare
        /// SQLite copy, and any other path becomes a MANUAL zip archive. Neither result is pruned,
        /// and both are written under the shared lock.
        /// </summary>
        public BackupInfo CreateBackupAt(string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                throw new ArgumentException("Не вказано шлях для резервної копії.", nameof(destinationPath));
            }

            lock (SyncRoot)
            {
                var fullPath = Path.GetFullPath(destinationPath);
                var directory = Path.GetDirectoryName(fullPath);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    throw new InvalidOperationException("Не вдалося визначити папку резервної копії.");
                }

                Directory.CreateDirectory(directory);

                // CreateDatabaseBackup rejects the working database path itself and runs its own
                // full integrity check on the copy.
                if (string.Equals(Path.GetExtension(fullPath), ".db", StringComparison.OrdinalIgnoreCase))
                {
                    CreateDatabaseBackup(fullPath);
                }
                else
                {
                    // Another extension is kept and .zip appended, so "copy" becomes "copy.zip"
                    // and "copy.txt" becomes "copy.txt.zip"; MaterializeDatabase accepts only .db
                    // and .zip, so the result stays restorable.
                    if (!string.Equals(Path.GetExtension(fullPath), ".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        fullPath += ".zip";
                    }

                    CreateArchiveBackupAt(fullPath, "MANUAL");
                }

                // ToInfo receives the final path including any appended .zip, so the returned info
                // names the file actually written.
                return ToInfo(fullPath, "Справна");
            }
        }

        /// <summary>
        /// Guarantees one verified AUTO archive for the current local date: it reuses the newest of
        /// today's archives that still verifies, otherwise it creates one and trims AUTO to
        /// fourteen. Repeated calls on one day cost a full verification of the existing archive but
        /// add no file.
        /// </summary>
        public BackupInfo EnsureDailyBackup()
        {
            lock (SyncRoot)
            {
                // Removes building temporaries older than 24 hours before deciding whether a new
                // archive is needed.
                CleanupStaleBuildArtifacts();

                var existing = FindHealthyToday("NorvaFen_AUTO_");
                if (existing != null)
                {
                    return ToInfo(existing, "Справна");
                }

                var backup = CreateArchiveBackup("AUTO");
                CleanupByPrefix("NorvaFen_AUTO_", AutomaticBackupRetention);
                return backup;
            }
        }

        /// <summary>
        /// Reuses the newest rolling archive, under either prefix, that was written less than
        /// RollingInterval ago and still verifies; a corrupted recent file therefore leads to a
        /// fresh archive rather than being reused. Example: archives written 30 and 90 minutes ago
        /// where the first fails verification means the 90-minute one is returned.
        /// </summary>
        public BackupInfo EnsureRollingBackup()
        {
            lock (SyncRoot)
            {
                // CleanupStaleBuildArtifacts also creates the backup folder that the
                // Directory.GetFiles calls below need; if that creation fails inside its swallowed
                // catch, GetFiles throws to the caller.
                CleanupStaleBuildArtifacts();

                var candidates = Directory.GetFiles(AppPaths.BackupDirectory, "NorvaFen_ROLLING_*.zip")
                    .Concat(Directory.GetFiles(AppPaths.BackupDirectory, "RetailPOS_ROLLING_*.zip"))
                    .Select(path => new FileInfo(path))
                    .Where(file => DateTime.Now - file.LastWriteTime < RollingInterval)
                    .OrderByDescending(file => file.LastWriteTime)
                    .ToList();

                // TryVerifyExisting never throws; any failure becomes a non-ok message and the
                // loop moves on to the next older candidate.
                foreach (var candidate in candidates)
                {
                    if (string.Equals(TryVerifyExisting(candidate.FullName), "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        return ToInfo(candidate.FullName, "Справна");
                    }
                }

                // Only NorvaFen_ROLLING_ names are pruned, so rolling files with the other prefix
                // are not counted against the 36.
                var backup = CreateArchiveBackup("ROLLING");
                CleanupByPrefix("NorvaFen_ROLLING_", RollingBackupRetention);
                return backup;
            }
        }

        /// <summary>
        /// Returns a verified EOD archive for the given business date and creates one only when
        /// none of that date's archives verify. The name combines the business date with the
        /// current time of day, so closing an earlier date still produces a file under that date's
        /// prefix.
        /// </summary>
        public BackupInfo EnsureEndOfDayBackup(DateTime businessDate)
        {
            lock (SyncRoot)
            {
                CleanupStaleBuildArtifacts();

                // Matches only this date's NorvaFen_ files, while the retention below counts EOD
                // archives of every date together.
                var prefix = "NorvaFen_EOD_" + businessDate.ToString("yyyy-MM-dd") + "_";
                var existing = Directory.GetFiles(AppPaths.BackupDirectory, prefix + "*.zip")
                    .OrderByDescending(File.GetLastWriteTime);

                foreach (var path in existing)
                {
                    if (string.Equals(TryVerifyExisting(path), "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        return ToInfo(path, "Справна");
                    }
                }

                var backupPath = Path.Combine(
                    AppPaths.BackupDirectory,
                    "NorvaFen_EOD_" + businessDate.ToString("yyyy-MM-dd") + "_" + DateTime.Now.ToString("HH-mm-ss-fff") + ".zip");
                CreateArchiveBackupAt(backupPath, "EOD");
                var backup = ToInfo(backupPath, "Справна");
                CleanupByPrefix("NorvaFen_EOD_", EndOfDayBackupRetention);
                return backup;
            }
        }

        /// <summary>
        /// Returns "ok" or a description of the failure. A missing or blank path throws
        /// FileNotFoundException, and zip or extraction errors propagate, so callers that must not
        /// fail wrap this call.
        /// </summary>
        public string VerifyBackup(string path)
        {
            return VerifyBackupFile(path);
        }

        public string VerifyWorkingDatabase(bool quick)
        {
            if (!File.Exists(AppPaths.DatabasePath))
            {
                return "ok";
            }

            return IntegrityCheck(AppPaths.DatabasePath, quick);
        }

        /// <summary>
        /// Gathers candidates from the local backup folder, from AppPaths.LegacyBackupDirectory and
        /// from the configured network target. It then verifies them newest first and returns the
        /// first that passes, or null when none does. Quarantine archives are skipped because they
        /// may hold a damaged database. Every attempt extracts and fully checks a database, so the
        /// cost grows with each failing newer file.
        /// </summary>
        public BackupInfo FindLatestHealthyBackup()
        {
            var candidates = new List<BackupInfo>();
            candidates.AddRange(GetBackups());

            try
            {
                if (Directory.Exists(AppPaths.LegacyBackupDirectory))
                {
                    // Every .zip and .db in that folder is a candidate regardless of its name; a
                    // .db is checked in place and read-only, because MaterializeDatabase returns
                    // its own path.
                    candidates.AddRange(Directory.GetFiles(AppPaths.LegacyBackupDirectory, "*.zip", SearchOption.TopDirectoryOnly).Select(path => ToInfo(path, "Не перевірено")));
                    candidates.AddRange(Directory.GetFiles(AppPaths.LegacyBackupDirectory, "*.db", SearchOption.TopDirectoryOnly).Select(path => ToInfo(path, "Не перевірено")));
                }
            }
            catch
            {
                // Legacy restore points are optional and never required for startup repair.
            }

            try
            {
                var settings = _settingsService.Load();
                if (settings.NetworkEnabled && !string.IsNullOrWhiteSpace(settings.NetworkPath))
                {
                    // GetNetworkTarget appends the RetailPOS_Backups subfolder, the same place
                    // SyncPendingNetworkCopies writes to.
                    var networkTarget = GetNetworkTarget(settings.NetworkPath);
                    if (Directory.Exists(networkTarget))
                    {
                        candidates.AddRange(Directory.GetFiles(networkTarget, "NorvaFen_*.zip", SearchOption.TopDirectoryOnly)
                            .Concat(Directory.GetFiles(networkTarget, "RetailPOS_*.zip", SearchOption.TopDirectoryOnly))
                            .Select(path => ToInfo(path, "Не перевірено")));
                    }
                }
            }
            catch
            {
                // Network availability must not block local recovery.
            }

            // Ordering by last-write time mixes local, legacy and network files, so a network copy
            // newer than every local file is tried first.
            foreach (var backup in candidates
                .Where(x => !x.FileName.StartsWith("NorvaFen_QUARANTINE_", StringComparison.OrdinalIgnoreCase)
                         && !x.FileName.StartsWith("RetailPOS_QUARANTINE_", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.CreatedAt))
            {
                try
                {
                    if (string.Equals(VerifyBackup(backup.FilePath), "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        return backup;
                    }
                }
                catch
                {
                    // Try the next newer candidate.
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces the working database with the one in backupPath and returns the info of the
        /// safety archive made just before, not of the restored backup. Order: verify the source,
        /// checkpoint, save the current state, extract and recheck the source, swap files,
        /// reinitialize, recheck the live file. Any failure after the safety copy rolls back to it
        /// and rethrows the original exception.
        /// </summary>
        public BackupInfo Restore(string backupPath)
        {
            if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
            {
                throw new FileNotFoundException("Файл резервної копії не знайдено.", backupPath);
            }

            lock (SyncRoot)
            {
                // Checked before anything is touched, so a damaged source leaves the working
                // database and the backup folder unchanged.
                var backupVerification = VerifyBackup(backupPath);
                if (!string.Equals(backupVerification, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Резервна копія пошкоджена: " + backupVerification);
                }

                try
                {
                    Database.CheckpointWal();
                }
                catch
                {
                    // The pre-restore backup and atomic replacement below remain the hard safety boundary.
                }

                // If SQLite cannot read the working database this falls back to a raw quarantine
                // archive. Either way preRestoreBackup names a file the rollback can extract,
                // since MaterializeDatabase also accepts the quarantine entry name.
                var preRestoreBackup = CreatePreRestoreSafetyCopy();
                // Pruning runs after the new safety archive exists, so that archive counts among
                // the ten kept.
                CleanupByPrefix("NorvaFen_PRE_RESTORE_", EmergencyBackupRetention);
                CleanupByPrefix("NorvaFen_QUARANTINE_", EmergencyBackupRetention);

                // For a .db source this is backupPath itself; for a zip it is a temporary
                // extraction that the finally block deletes.
                var incomingPath = MaterializeDatabase(backupPath);
                try
                {
                    // Checked again on the extracted copy that will actually be installed, instead
                    // of relying on the earlier verification of the archive.
                    var incomingVerification = IntegrityCheck(incomingPath, quick: false);
                    if (!string.Equals(incomingVerification, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Копія не пройшла повторну перевірку перед відновленням: " + incomingVerification);
                    }

                    // Database.Initialize runs on the new file before the final check, so the
                    // check also covers anything that initialization wrote.
                    ReplaceWorkingDatabase(incomingPath);
                    Database.Initialize();
                    var finalVerification = IntegrityCheck(AppPaths.DatabasePath, quick: false);
                    if (!string.Equals(finalVerification, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Відновлена база не пройшла перевірку: " + finalVerification);
                    }

                    return preRestoreBackup;
                }
                catch
                {
                    // Rollback installs the safety archive through the same replace routine, using
                    // only its main database entry. ReplaceWorkingDatabase runs its own integrity
                    // check, so a quarantine copy that fails the check is not installed, and the
                    // inner catch keeps the original exception.
                    try
                    {
                        var rollbackDatabase = MaterializeDatabase(preRestoreBackup.FilePath);
                        try
                        {
                            ReplaceWorkingDatabase(rollbackDatabase);
                        }
                        finally
                        {
                            // Deletes the temporary extraction but never the safety archive
                            // itself, which stays available for manual recovery.
                            if (!PathsEqual(rollbackDatabase, preRestoreBackup.FilePath))
                            {
                                SafeDelete(rollbackDatabase);
                            }
                        }

                        Database.Initialize();
                    }
                    catch
                    {
                        // Preserve the original exception. The pre-restore archive remains available
                        // for manual recovery.
                    }

                    // Rethrows the failure from the restore path, not any error raised during
                    // rollback.
                    throw;
                }
                finally
                {
                    // A .db source was used in place, so only a temporary extraction is removed.
                    if (!PathsEqual(incomingPath, backupPath))
                    {
                        SafeDelete(incomingPath);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the network sync and then the Google Drive sync, each only when enabled, and
        /// returns their status messages joined with " · ". Neither failure escapes: network errors
        /// already come back as a message, and Google Drive exceptions are logged and turned into
        /// one.
        /// </summary>
        public async Task<string> SyncPendingRemoteCopiesAsync()
        {
            var messages = new List<string>();
            var settings = _settingsService.Load();

            if (settings.NetworkEnabled)
            {
                // The network sync is synchronous and takes SyncRoot, so it runs on a pool thread
                // and leaves the awaiting caller free.
                messages.Add(await Task.Run(() => SyncPendingNetworkCopies()).ConfigureAwait(false));
            }

            if (settings.GoogleDriveEnabled)
            {
                try
                {
                    var transferred = await SyncPendingGoogleDriveCopiesAsync().ConfigureAwait(false);
                    // Zero transfers reports the drive as up to date, otherwise the count is
                    // shown.
                    messages.Add(transferred == 0 ? "Google Drive актуальний" : "Google Drive: передано " + transferred);
                }
                catch (Exception ex)
                {
                    LogBackupError("Google Drive sync", ex);
                    messages.Add("Google Drive недоступний — локальні копії збережені");
                }
            }

            return messages.Count == 0
                ? "Віддалене дублювання вимкнено"
                : string.Join(" · ", messages);
        }

        /// <summary>
        /// Sends mirrorable local .zip archives to Google Drive, oldest first, and returns the
        /// count reported by the Drive service. When disabled it returns 0 without contacting
        /// anything. When enabled without a stored token it throws, and
        /// SyncPendingRemoteCopiesAsync turns that into its unavailable message. ShouldMirror
        /// excludes rolling and quarantine archives, and .db backups are never listed.
        /// </summary>
        public async Task<int> SyncPendingGoogleDriveCopiesAsync()
        {
            var settings = _settingsService.Load();
            if (!settings.GoogleDriveEnabled)
            {
                return 0;
            }

            if (!_googleDrive.HasToken)
            {
                throw new InvalidOperationException("Google Drive увімкнено, але обліковий запис ще не підключено.");
            }

            var candidates = Directory.GetFiles(AppPaths.BackupDirectory, "NorvaFen_*.zip", SearchOption.TopDirectoryOnly)
                .Concat(Directory.GetFiles(AppPaths.BackupDirectory, "RetailPOS_*.zip", SearchOption.TopDirectoryOnly))
                .Where(ShouldMirror)
                .OrderBy(path => File.GetLastWriteTime(path))
                .ToList();

            return await _googleDrive.SyncBackupsAsync(candidates).ConfigureAwait(false);
        }

        /// <summary>
        /// Downloads the newest Drive backup into the local backup folder and verifies it, with one
        /// further download if the first copy returns a non-ok result. A copy whose verification
        /// returns a non-ok message is deleted each time, and a second failure throws. Exceptions
        /// from downloading or from verification itself propagate to the caller.
        /// </summary>
        public async Task<BackupInfo> DownloadLatestGoogleDriveBackupAsync()
        {
            var downloaded = await _googleDrive.DownloadLatestBackupAsync(AppPaths.BackupDirectory).ConfigureAwait(false);
            var verification = VerifyBackup(downloaded);
            if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
            {
                SafeDelete(downloaded);
                downloaded = await _googleDrive.DownloadLatestBackupAsync(AppPaths.BackupDirectory).ConfigureAwait(false);
                verification = VerifyBackup(downloaded);
            }

            if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
            {
                SafeDelete(downloaded);
                throw new InvalidOperationException("Завантажена копія Google Drive не пройшла перевірку: " + verification);
            }

            return ToInfo(downloaded, "Справна");
        }

        /// <summary>
        /// Unlike EnsureEndOfDayBackup, this always builds a fresh EOD archive for the date and
        /// then deletes every other archive of that date, so normally only the new one remains for
        /// it. The overall trim to sixty runs after that.
        /// </summary>
        public BackupInfo RefreshEndOfDayBackup(DateTime businessDate)
        {
            lock (SyncRoot)
            {
                var result = CreateArchiveBackupForBusinessDate("EOD", businessDate);
                var prefix = "NorvaFen_EOD_" + businessDate.ToString("yyyy-MM-dd") + "_";
                // The new file is excluded by full-path comparison; it is the only archive of that
                // date verified in this call.
                foreach (var stale in Directory.GetFiles(AppPaths.BackupDirectory, prefix + "*.zip")
                    .Where(path => !PathsEqual(path, result.FilePath)))
                {
                    SafeDelete(stale);
                }

                CleanupByPrefix("NorvaFen_EOD_", EndOfDayBackupRetention);
                return result;
            }
        }

        /// <summary>
        /// Copies mirrorable local .zip archives to the network target, oldest first, and skips
        /// those already present with the same byte length; each copy is verified where it lands.
        /// The settings checks return messages before the lock is taken. Inside the lock any
        /// exception, including a failed verification, is logged and reported as the unavailable
        /// message, and remaining files wait for the next call.
        /// </summary>
        public string SyncPendingNetworkCopies()
        {
            var settings = _settingsService.Load();
            if (!settings.NetworkEnabled)
            {
                return "Мережеве дублювання вимкнено";
            }

            if (string.IsNullOrWhiteSpace(settings.NetworkPath))
            {
                return "Не вказано мережеву папку";
            }

            lock (SyncRoot)
            {
                try
                {
                    var target = GetNetworkTarget(settings.NetworkPath);
                    Directory.CreateDirectory(target);

                    var backups = Directory.GetFiles(AppPaths.BackupDirectory, "NorvaFen_*.zip")
                        .Concat(Directory.GetFiles(AppPaths.BackupDirectory, "RetailPOS_*.zip"))
                        .Where(ShouldMirror)
                        .OrderBy(path => File.GetLastWriteTime(path))
                        .ToList();

                    int transferred = 0;
                    foreach (var backup in backups)
                    {
                        var destination = Path.Combine(target, Path.GetFileName(backup));
                        // Equality is judged only by name and byte length, so a destination of
                        // equal size is neither recopied nor reverified. Example: a 5 MB local
                        // file and a 3 MB remote file with the same name are recopied; two 5 MB
                        // files are left alone.
                        if (!File.Exists(destination) ||
                            new FileInfo(destination).Length != new FileInfo(backup).Length)
                        {
                            // Overwriting is needed for the size-mismatch case, where the
                            // destination already exists.
                            File.Copy(backup, destination, true);
                            // Reads the file back from the target, extracting and checking it, so
                            // a transfer that changed the bytes is detected.
                            var verification = VerifyBackupFile(destination);
                            if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
                            {
                                SafeDelete(destination);
                                // Throwing ends the loop; copies already made stay in place, and
                                // the returned message no longer reports their count.
                                throw new InvalidDataException("Мережева копія не пройшла перевірку після копіювання: " + verification);
                            }

                            transferred++;
                        }
                    }

                    // Pruning runs only after a full pass without errors.
                    CleanupNetwork(target);
                    return transferred == 0
                        ? "Мережева копія актуальна"
                        : "Передано в мережу: " + transferred;
                }
                catch (Exception ex)
                {
                    LogBackupError("Network sync", ex);
                    return "Мережа недоступна — локальні копії збережені";
                }
            }
        }

        /// <summary>
        /// Resolves the configured path to its RetailPOS_Backups subfolder, creates it and proves
        /// it writable by writing and deleting a small probe file, then returns the resolved
        /// folder. Unlike the sync methods, failures here reach the caller as exceptions.
        /// </summary>
        public string TestNetworkPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException("Вкажіть шлях до мережевої або синхронізованої папки.");
            }

            var target = GetNetworkTarget(path);
            Directory.CreateDirectory(target);

            // The GUID keeps parallel probes from colliding, and the .tmp suffix keeps the probe
            // out of the *.zip patterns used by sync and cleanup.
            var probePath = Path.Combine(target, ".retailpos-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(probePath, DateTime.Now.ToString("O"));
                return target;
            }
            finally
            {
                SafeDelete(probePath);
            }
        }

        /// <summary>
        /// Its result is both Restore's return value and the source for Restore's rollback.
        /// </summary>
        private BackupInfo CreatePreRestoreSafetyCopy()
        {
            try
            {
                return CreateArchiveBackup("PRE_RESTORE");
            }
            catch (Exception ex)
            {
                // A restore can be needed exactly because the working database is damaged. In that
                // case the normal consistent SQLite backup may refuse to read it. Preserve the raw
                // bytes into an explicit quarantine archive, then allow the separately verified
                // restore flow to replace the working database.
                LogBackupError("PRE_RESTORE SQLite backup failed; creating quarantine", ex);
                return CreateRawQuarantineArchive();
            }
        }

        /// <summary>
        /// Copies the working database and any -wal and -shm files byte for byte into a QUARANTINE
        /// zip without opening them through SQLite, so it can run even when SQLite cannot read the
        /// database. The archive is neither verified nor hashed. It is excluded from mirroring and
        /// from FindLatestHealthyBackup, and Restore trims its prefix to ten.
        /// </summary>
        private BackupInfo CreateRawQuarantineArchive()
        {
            var archivePath = BuildArchivePath("QUARANTINE");
            // Removes any file already at the millisecond-stamped name, because FileMode.CreateNew
            // below fails on an existing file.
            SafeDelete(archivePath);

            using (var archiveStream = new FileStream(archivePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create))
            {
                // MaterializeDatabase falls back to the retailpos-corrupted.db entry name when
                // retailpos.db is absent, so this archive can still be extracted for rollback.
                AddRawFileToZip(archive, AppPaths.DatabasePath, "retailpos-corrupted.db");
                AddRawFileToZip(archive, AppPaths.DatabasePath + "-wal", "retailpos-corrupted.db-wal");
                AddRawFileToZip(archive, AppPaths.DatabasePath + "-shm", "retailpos-corrupted.db-shm");

                var infoEntry = archive.CreateEntry("quarantine-info.txt", CompressionLevel.Fastest);
                using (var writer = new StreamWriter(infoEntry.Open()))
                {
                    writer.WriteLine("NorvaFen quarantine before restore");
                    writer.WriteLine("Version=0.23.1");
                    writer.WriteLine("CreatedAt=" + DateTime.Now.ToString("O"));
                    writer.WriteLine("Important=This archive may contain a damaged database and is NOT an automatic restore point.");
                }
            }

            return ToInfo(archivePath, "Карантин");
        }

        /// <summary>
        /// A missing source file is skipped, so an archive holds up to three database entries plus
        /// its info text.
        /// </summary>
        private static void AddRawFileToZip(ZipArchive zip, string sourcePath, string entryName)
        {
            if (!File.Exists(sourcePath))
            {
                return;
            }

            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            // Sharing ReadWrite and Delete lets the copy open the file while SQLite or another
            // process still holds it open for writing.
            using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var destination = entry.Open())
            {
                source.CopyTo(destination);
            }
        }

        /// <summary>
        /// Builds NorvaFen_&lt;kind&gt;_&lt;business date&gt;_&lt;current time&gt;.zip, which
        /// matches the per-date prefix searched by EnsureEndOfDayBackup and RefreshEndOfDayBackup.
        /// </summary>
        private BackupInfo CreateArchiveBackupForBusinessDate(string kind, DateTime businessDate)
        {
            var archivePath = Path.Combine(
                AppPaths.BackupDirectory,
                "NorvaFen_" + kind + "_" + businessDate.ToString("yyyy-MM-dd") + "_" + DateTime.Now.ToString("HH-mm-ss-fff") + ".zip");

            CreateArchiveBackupAt(archivePath, kind);
            return ToInfo(archivePath, "Справна");
        }

        /// <summary>
        /// CreateArchiveBackupAt has already run VerifyBackupFile on the archive, which is why the
        /// info is labelled healthy without another check.
        /// </summary>
        private BackupInfo CreateArchiveBackup(string kind)
        {
            var archivePath = BuildArchivePath(kind);
            CreateArchiveBackupAt(archivePath, kind);
            return ToInfo(archivePath, "Справна");
        }

        /// <summary>
        /// Builds a verified zip at archivePath from a consistent SQLite copy of the working
        /// database. The zip is assembled under a temporary name in the target folder and moved
        /// onto archivePath only after it passes full verification, so this method never leaves an
        /// unchecked archive under the final name. On failure the temporary archive is deleted and
        /// the exception rethrown, and the temporary database is deleted in every case.
        /// </summary>
        private static void CreateArchiveBackupAt(string archivePath, string kind)
        {
            var directory = Path.GetDirectoryName(archivePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Built in the destination folder so the final File.Move is a rename on one volume.
            // The .retailpos-building- prefix is what CleanupStaleBuildArtifacts sweeps if the
            // process stops before the catch runs, and without a directory the current working
            // directory is used.
            var temporaryArchive = Path.Combine(
                string.IsNullOrWhiteSpace(directory) ? Directory.GetCurrentDirectory() : directory,
                ".retailpos-building-" + Guid.NewGuid().ToString("N") + ".zip");
            var temporaryDatabase = Path.Combine(Path.GetTempPath(), "NorvaFen-backup-" + Guid.NewGuid().ToString("N") + ".db");

            SafeDelete(temporaryArchive);

            try
            {
                CreateDatabaseBackup(temporaryDatabase);
                // Hash of the exact bytes placed in the archive, recorded so that later
                // verification can tell whether the extracted payload changed.
                var databaseHash = ComputeSha256(temporaryDatabase);

                // The archive is disposed at the end of this block, which writes the zip central
                // directory and releases the FileShare.None handle; verification below needs both.
                using (var archiveStream = new FileStream(temporaryArchive, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create))
                {
                    var dbEntry = archive.CreateEntry("retailpos.db", CompressionLevel.Optimal);
                    using (var destination = dbEntry.Open())
                    using (var source = new FileStream(temporaryDatabase, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        source.CopyTo(destination);
                    }

                    var infoEntry = archive.CreateEntry("backup-info.txt", CompressionLevel.Fastest);
                    using (var writer = new StreamWriter(infoEntry.Open()))
                    {
                        writer.WriteLine("NorvaFen backup");
                        writer.WriteLine("Version=0.23.1");
                        writer.WriteLine("Kind=" + kind);
                        writer.WriteLine("CreatedAt=" + DateTime.Now.ToString("O"));
                        writer.WriteLine("Machine=" + Environment.MachineName);
                        writer.WriteLine("DatabaseSha256=" + databaseHash);
                    }
                }

                // Re-extracts the database from the finished zip, compares it with the
                // DatabaseSha256 line and runs integrity_check, which proves that the zip itself
                // is readable.
                var verification = VerifyBackupFile(temporaryArchive);
                if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Створена резервна копія не пройшла перевірку: " + verification);
                }

                // File.Move does not overwrite, so an earlier file with the same name is deleted
                // first.
                SafeDelete(archivePath);
                File.Move(temporaryArchive, archivePath);
            }
            catch
            {
                SafeDelete(temporaryArchive);
                throw;
            }
            finally
            {
                SafeDelete(temporaryDatabase);
            }
        }

        /// <summary>
        /// Copies the working database to destinationPath through SQLite's online backup, which
        /// produces a consistent snapshot even while the database is in use. It then runs a full
        /// integrity check and deletes the copy if that fails. Writing onto the working database
        /// path is rejected before anything else happens.
        /// </summary>
        private static void CreateDatabaseBackup(string destinationPath)
        {
            if (PathsEqual(destinationPath, AppPaths.DatabasePath))
            {
                throw new InvalidOperationException("Резервну копію не можна зберігати поверх робочої бази NorvaFen.");
            }

            var directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Starts from no file, so the backup writes into a fresh database instead of one left
            // behind by an earlier run.
            SafeDelete(destinationPath);

            using (var source = Database.OpenConnection())
            using (var destination = new SqliteConnection("Data Source=" + destinationPath + ";Pooling=False"))
            {
                destination.Open();
                source.BackupDatabase(destination);
            }

            var verification = IntegrityCheck(destinationPath, quick: false);
            if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
            {
                SafeDelete(destinationPath);
                throw new InvalidOperationException("Створена резервна копія не пройшла перевірку цілісності: " + verification);
            }
        }

        private static string VerifyBackupFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("Файл резервної копії не знайдено.", path);
            }

            string databasePath = null;
            try
            {
                databasePath = MaterializeDatabase(path);
                var hashVerification = VerifyOptionalArchiveHash(path, databasePath);
                if (!string.Equals(hashVerification, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    return hashVerification;
                }

                return IntegrityCheck(databasePath, quick: false);
            }
            finally
            {
                // A .db backup was checked in place and must not be deleted; a failed extraction
                // leaves databasePath null, which PathsEqual and SafeDelete both ignore.
                if (!PathsEqual(databasePath, path))
                {
                    SafeDelete(databasePath);
                }
            }
        }

        /// <summary>
        /// Returns ok unless a zip carries a DatabaseSha256 line whose value differs from the
        /// extracted database's hash. Plain .db files, archives without backup-info.txt (quarantine
        /// archives among them) and info files without the line all pass, which leaves
        /// integrity_check as their only test.
        /// </summary>
        private static string VerifyOptionalArchiveHash(string backupPath, string materializedDatabase)
        {
            if (!string.Equals(Path.GetExtension(backupPath), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                return "ok";
            }

            using (var archive = ZipFile.OpenRead(backupPath))
            {
                var infoEntry = archive.GetEntry("backup-info.txt");
                if (infoEntry == null)
                {
                    return "ok";
                }

                string expectedHash = null;
                using (var reader = new StreamReader(infoEntry.Open()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("DatabaseSha256=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only the first matching line counts, and the comparison below
                            // ignores case, so the uppercase hex from ComputeSha256 matches either
                            // casing.
                            expectedHash = line.Substring("DatabaseSha256=".Length).Trim();
                            break;
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(expectedHash))
                {
                    return "ok";
                }

                var actualHash = ComputeSha256(materializedDatabase);
                return string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase)
                    ? "ok"
                    : "SHA-256 mismatch: backup database payload was changed or corrupted";
            }
        }

        /// <summary>
        /// Returns the SHA-256 as 64 uppercase hex characters: BitConverter produces pairs such as
        /// "3F-A0", and removing the dashes gives "3FA0".
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Returns a path to a plain SQLite file for a backup. A .db path comes back unchanged, so
        /// callers compare paths before deleting. A .zip is extracted into a new temp file that the
        /// caller owns and must delete. Any other extension throws, and a failed extraction deletes
        /// its partial temp file before rethrowing.
        /// </summary>
        private static string MaterializeDatabase(string backupPath)
        {
            if (string.Equals(Path.GetExtension(backupPath), ".db", StringComparison.OrdinalIgnoreCase))
            {
                return backupPath;
            }

            if (!string.Equals(Path.GetExtension(backupPath), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Непідтримуваний формат резервної копії: " + Path.GetExtension(backupPath));
            }

            var temporaryDatabase = Path.Combine(Path.GetTempPath(), "NorvaFen-restore-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                using (var archive = ZipFile.OpenRead(backupPath))
                {
                    // Normal archives hold retailpos.db and quarantine archives hold only
                    // retailpos-corrupted.db, which is used when the first is absent.
                    var entry = archive.GetEntry("retailpos.db") ?? archive.GetEntry("retailpos-corrupted.db");
                    if (entry == null)
                    {
                        throw new InvalidOperationException("У ZIP-копії відсутній файл бази NorvaFen.");
                    }

                    using (var source = entry.Open())
                    using (var destination = new FileStream(temporaryDatabase, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        source.CopyTo(destination);
                    }
                }

                return temporaryDatabase;
            }
            catch
            {
                SafeDelete(temporaryDatabase);
                throw;
            }
        }

        private static string IntegrityCheck(string path, bool quick)
        {
            // Read-only mode keeps the check from creating or changing the file, and Pooling=False
            // releases the file when the connection is disposed; callers delete or replace the
            // file right after the check.
            using (var connection = new SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Pooling=False;Cache=Private"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = quick ? "PRAGMA quick_check;" : "PRAGMA integrity_check;";
                    var results = new List<string>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var value = Convert.ToString(reader.GetValue(0));
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                results.Add(value.Trim());
                            }

                            if (results.Count >= 20)
                            {
                                break;
                            }
                        }
                    }

                    if (results.Count == 0)
                    {
                        return "Невідомий результат";
                    }

                    if (results.Count == 1 && string.Equals(results[0], "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        return "ok";
                    }

                    return string.Join(" | ", results);
                }
            }
        }

        /// <summary>
        /// Installs incomingPath as the working database. The file is copied to a staged name
        /// beside the working database, flushed and checked, then swapped in with File.Replace,
        /// which keeps the old file under a rollback name. If something fails and the working file
        /// is gone, the rollback file is moved back. Staged and rollback files are deleted at the
        /// end either way.
        /// </summary>
        private static void ReplaceWorkingDatabase(string incomingPath)
        {
            // Drops pooled connections, which could otherwise keep the working file open and block
            // the replace.
            SqliteConnection.ClearAllPools();
            Directory.CreateDirectory(AppPaths.DatabaseDirectory);

            // Staged beside the working database so that File.Replace and File.Move stay on one
            // volume; the GUIDs keep leftovers from an earlier failed run from clashing.
            var stagedPath = AppPaths.DatabasePath + ".restore-incoming-" + Guid.NewGuid().ToString("N");
            var rollbackPath = AppPaths.DatabasePath + ".restore-previous-" + Guid.NewGuid().ToString("N");
            SafeDelete(stagedPath);
            SafeDelete(rollbackPath);

            try
            {
                File.Copy(incomingPath, stagedPath, true);
                using (var stream = new FileStream(stagedPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    // Flush(true) asks the operating system to write the staged bytes to the
                    // device before the old database is given up.
                    stream.Flush(true);
                }

                var verification = IntegrityCheck(stagedPath, quick: false);
                if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Підготовлена база для відновлення пошкоджена: " + verification);
                }

                // Old -wal and -shm files belong to the previous database; if left in place,
                // SQLite could apply them to the new file.
                SafeDelete(AppPaths.DatabasePath + "-wal");
                SafeDelete(AppPaths.DatabasePath + "-shm");

                // File.Replace needs an existing destination, so a first install uses a plain move
                // instead.
                if (File.Exists(AppPaths.DatabasePath))
                {
                    try
                    {
                        File.Replace(stagedPath, AppPaths.DatabasePath, rollbackPath, true);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // A platform or I/O failure of File.Replace falls back to a
                        // copy-delete-move sequence that has its own rollback.
                        FallbackReplace(stagedPath, rollbackPath);
                    }
                    catch (IOException)
                    {
                        FallbackReplace(stagedPath, rollbackPath);
                    }
                }
                else
                {
                    File.Move(stagedPath, AppPaths.DatabasePath);
                }

                // Deleted again after the swap, so that no -wal or -shm file is left next to the
                // new database.
                SafeDelete(AppPaths.DatabasePath + "-wal");
                SafeDelete(AppPaths.DatabasePath + "-shm");
                // The replaced database is discarded once the swap has succeeded; Restore's safety
                // archive remains as the way back.
                SafeDelete(rollbackPath);
            }
            catch
            {
                try
                {
                    // Restores only when no working file exists, so a completed swap is never
                    // reverted here.
                    if (!File.Exists(AppPaths.DatabasePath) && File.Exists(rollbackPath))
                    {
                        File.Move(rollbackPath, AppPaths.DatabasePath);
                    }
                }
                catch
                {
                    // Keep the original exception.
                }

                throw;
            }
            finally
            {
                SafeDelete(stagedPath);
                SafeDelete(rollbackPath);
            }
        }

        /// <summary>
        /// Copy-based replacement: the current database is saved to the rollback path, then
        /// deleted, and the staged file is moved in. If the move fails, the saved copy is copied
        /// back before the original exception is rethrown.
        /// </summary>
        private static void FallbackReplace(string staged, string rollback)
        {
            File.Copy(AppPaths.DatabasePath, rollback, true);
            SafeDelete(AppPaths.DatabasePath);
            try
            {
                File.Move(staged, AppPaths.DatabasePath);
            }
            catch
            {
                try
                {
                    File.Copy(rollback, AppPaths.DatabasePath, true);
                }
                catch
                {
                    // Keep the original exception.
                }

                throw;
            }
        }

        /// <summary>
        /// Copies one local archive to the network target, verifies it there and prunes the target.
        /// When allowRetrySync is set it then runs a full SyncPendingNetworkCopies to send anything
        /// still missing. Failures are logged rather than thrown, so network problems do not affect
        /// the caller's local backup.
        /// </summary>
        private void TryMirrorToNetwork(string localPath, bool allowRetrySync)
        {
            var settings = _settingsService.Load();
            if (!settings.NetworkEnabled || string.IsNullOrWhiteSpace(settings.NetworkPath))
            {
                return;
            }

            // Rolling and quarantine archives are never mirrored.
            if (!ShouldMirror(localPath))
            {
                return;
            }

            try
            {
                var target = GetNetworkTarget(settings.NetworkPath);
                Directory.CreateDirectory(target);
                var destination = Path.Combine(target, Path.GetFileName(localPath));
                File.Copy(localPath, destination, true);

                var verification = VerifyBackupFile(destination);
                if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    SafeDelete(destination);
                    throw new InvalidDataException("Мережева копія не пройшла перевірку після копіювання: " + verification);
                }

                CleanupNetwork(target);

                if (allowRetrySync)
                {
                    SyncPendingNetworkCopies();
                }
            }
            catch (Exception ex)
            {
                LogBackupError("Mirror " + localPath, ex);
            }
        }

        /// <summary>
        /// Names starting with ROLLING or QUARANTINE under either prefix stay local; every other
        /// name is mirrored, including an empty one from a null path.
        /// </summary>
        private static bool ShouldMirror(string path)
        {
            var fileName = Path.GetFileName(path) ?? string.Empty;
            return !fileName.StartsWith("NorvaFen_ROLLING_", StringComparison.OrdinalIgnoreCase)
                && !fileName.StartsWith("NorvaFen_QUARANTINE_", StringComparison.OrdinalIgnoreCase)
                && !fileName.StartsWith("RetailPOS_ROLLING_", StringComparison.OrdinalIgnoreCase)
                && !fileName.StartsWith("RetailPOS_QUARANTINE_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the configured path, expands environment variables and appends RetailPOS_Backups,
        /// so the copies always land in their own subfolder. Example: "%USERPROFILE%\Share" becomes
        /// the expanded profile path followed by \Share\RetailPOS_Backups. A blank result throws.
        /// </summary>
        private static string GetNetworkTarget(string configuredPath)
        {
            var normalized = (configuredPath ?? string.Empty).Trim();
            normalized = Environment.ExpandEnvironmentVariables(normalized);
            if (normalized.Length == 0)
            {
                throw new InvalidOperationException("Не вказано шлях мережевого дублювання.");
            }

            return Path.Combine(normalized, "RetailPOS_Backups");
        }

        /// <summary>
        /// Candidates are the files whose names carry today's local date in yyyy-MM-dd form; the
        /// newest by last-write time that verifies is returned, or null if none does.
        /// </summary>
        private static string FindHealthyToday(string prefix)
        {
            Directory.CreateDirectory(AppPaths.BackupDirectory);
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var pattern = prefix + today + "_*.zip";

            foreach (var path in Directory.GetFiles(AppPaths.BackupDirectory, pattern)
                                          .OrderByDescending(File.GetLastWriteTime))
            {
                if (string.Equals(TryVerifyExisting(path), "ok", StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Never throws: it returns the verification result, or the exception message when
        /// verification itself failed, and logs both kinds of rejection. Callers treat anything
        /// other than ok as unusable.
        /// </summary>
        private static string TryVerifyExisting(string path)
        {
            try
            {
                var verification = VerifyBackupFile(path);
                if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    LogBackupError("Existing backup rejected: " + path, new InvalidDataException(verification));
                }

                return verification;
            }
            catch (Exception ex)
            {
                LogBackupError("Existing backup verification failed: " + path, ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Sweeps only the local backup folder; temporaries left in a custom or selftest
        /// destination by CreateArchiveBackupAt are not touched.
        /// </summary>
        private static void CleanupStaleBuildArtifacts()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.BackupDirectory);
                foreach (var artifact in Directory.GetFiles(AppPaths.BackupDirectory, ".retailpos-building-*.zip"))
                {
                    try
                    {
                        // A fresh artifact may belong to another process/instance. Keep it long enough
                        // for that process to finish or fail and remove it itself.
                        if (DateTime.Now - File.GetLastWriteTime(artifact) > TimeSpan.FromHours(24))
                        {
                            SafeDelete(artifact);
                        }
                    }
                    catch
                    {
                        // Cleanup of interrupted temporary archives must never block normal work.
                    }
                }
            }
            catch
            {
                // Startup/backup flow must not fail because the optional cleanup sweep could not run.
            }
        }

        /// <summary>
        /// Uses the name format NorvaFen_&lt;kind&gt;_yyyy-MM-dd_HH-mm-ss-fff.zip in local time.
        /// FindHealthyToday matches on the date part, and the milliseconds separate archives made
        /// in quick succession.
        /// </summary>
        private static string BuildArchivePath(string kind)
        {
            Directory.CreateDirectory(AppPaths.BackupDirectory);
            return Path.Combine(
                AppPaths.BackupDirectory,
                "NorvaFen_" + kind + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".zip");
        }

        /// <summary>
        /// Builds display info from the file system. The RetailPOS_ prefix is rewritten to
        /// NorvaFen_ only for choosing the kind label, so both prefixes get the same label while
        /// FileName keeps the real name. Names matching no prefix, such as selftest- archives, get
        /// the generic label. A missing file yields DateTime.MinValue and size 0, which sorts it
        /// last in newest-first lists.
        /// </summary>
        private static BackupInfo ToInfo(string path, string integrityStatus = "Не перевірено")
        {
            var file = new FileInfo(path);
            var normalizedName = file.Name;
            if (normalizedName.StartsWith("RetailPOS_", StringComparison.OrdinalIgnoreCase))
            {
                normalizedName = "NorvaFen_" + normalizedName.Substring("RetailPOS_".Length);
            }

            string kind;
            if (normalizedName.StartsWith("NorvaFen_AUTO_", StringComparison.OrdinalIgnoreCase))
            {
                kind = "Автоматична";
            }
            else if (normalizedName.StartsWith("NorvaFen_ROLLING_", StringComparison.OrdinalIgnoreCase))
            {
                kind = "Проміжна";
            }
            else if (normalizedName.StartsWith("NorvaFen_EOD_", StringComparison.OrdinalIgnoreCase))
            {
                kind = "Кінець дня";
            }
            else if (normalizedName.StartsWith("NorvaFen_MANUAL_", StringComparison.OrdinalIgnoreCase))
            {
                kind = "Ручна";
            }
            else if (normalizedName.StartsWith("NorvaFen_RECOVERY_", StringComparison.OrdinalIgnoreCase))
            {
                kind = "Після аварії";
            }
            else if (normalizedName.StartsWith("NorvaFen_PRE_IMPORT_", StringComparison.OrdinalIgnoreCase))
            {
                kind = "Перед імпортом";
            }
            else if (normalizedName.StartsWith("NorvaFen_PRE_RESET_", StringComparison.OrdinalIgnoreCase))
            {
                kind = "Перед очисткою";
            }
            else if (normalizedName.StartsWith("NorvaFen_PRE_REPAIR_", StringComparison.OrdinalIgnoreCase))
            {
                kind = "Перед виправленням даних";
            }
            else if (normalizedName.StartsWith("NorvaFen_PRE_NEGATIVE_STOCK_AUDIT_", StringComparison.OrdinalIgnoreCase))
            {
                kind = "Перед інвентаризацією від’ємних залишків";
            }
            else if (normalizedName.StartsWith("NorvaFen_PRE_UNPOST_", StringComparison.OrdinalIgnoreCase))
            {
                kind = "Перед розпроведенням закупівлі";
            }
            else if (normalizedName.StartsWith("NorvaFen_PRE_BULK_PRODUCTS_", StringComparison.OrdinalIgnoreCase))
            {
                kind = "Перед масовою зміною товарів";
            }
            else if (normalizedName.StartsWith("NorvaFen_PRE_RESTORE_", StringComparison.OrdinalIgnoreCase))
            {
                kind = "Перед відновленням";
            }
            else if (normalizedName.StartsWith("NorvaFen_QUARANTINE_", StringComparison.OrdinalIgnoreCase))
            {
                kind = "Карантин пошкодженої БД";
            }
            else
            {
                kind = "Інша";
            }

            return new BackupInfo
            {
                FilePath = file.FullName,
                FileName = file.Name,
                CreatedAt = file.Exists ? file.LastWriteTime : DateTime.MinValue,
                SizeBytes = file.Exists ? file.Length : 0,
                Kind = kind,
                IntegrityStatus = integrityStatus
            };
        }

        /// <summary>
        /// Keeps the keepCount newest files for the prefix by last-write time and deletes the rest
        /// as far as it can. Example: keepCount 10 with 12 matches deletes the two oldest. Only
        /// names starting with the exact prefix count, so a NorvaFen_ prefix never matches
        /// RetailPOS_ files.
        /// </summary>
        private static void CleanupByPrefix(string prefix, int keepCount)
        {
            var files = Directory.GetFiles(AppPaths.BackupDirectory, prefix + "*.zip")
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTime)
                .ToList();

            foreach (var file in files.Skip(keepCount))
            {
                try
                {
                    file.Delete();
                }
                catch
                {
                    // Old restore points are opportunistic and must not break current work.
                }
            }
        }

        /// <summary>
        /// The same newest-first trim for the network folder, applied across every kind and both
        /// prefixes together.
        /// </summary>
        private static void CleanupNetwork(string target)
        {
            var files = Directory.GetFiles(target, "NorvaFen_*.zip")
                .Concat(Directory.GetFiles(target, "RetailPOS_*.zip"))
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTime)
                .ToList();

            foreach (var file in files.Skip(NetworkBackupRetention))
            {
                try
                {
                    file.Delete();
                }
                catch
                {
                    // Network cleanup is best-effort and never blocks local operation.
                }
            }
        }

        /// <summary>
        /// Compares full paths ignoring case and trailing separators, so "C:\Data\a.db" and
        /// "c:\data\A.DB" are equal. A null or blank side is never equal, which callers rely on
        /// when a path was never set.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            return string.Equals(
                Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes a file if present and swallows any error, so callers can use it in catch and
        /// finally blocks without replacing their own exception.
        /// </summary>
        private static void SafeDelete(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Deletion is best-effort.
            }
        }

        /// <summary>
        /// Appends an entry with a timestamp, the action and the full exception text, stack trace
        /// included, to the backup error log.
        /// </summary>
        private static void LogBackupError(string action, Exception ex)
        {
            try
            {
                File.AppendAllText(
                    AppPaths.BackupErrorLogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + action + Environment.NewLine + ex + Environment.NewLine + Environment.NewLine);
            }
            catch
            {
                // Never log again from the logger.
            }
        }
    }
}
