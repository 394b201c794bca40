/*
 * Builds and imports transfer packages by delegating to BackupService, with a gate on import. The
 * package must pass backup verification first. Neither the working database nor the database
 * inside the package may hold open fiscal work for CheckBox or MINI-T400ME. The same counting
 * routine judges both databases: for the package, it runs against a temporary extracted copy of
 * the database file. Only when every check passes is the working database replaced by Restore.
 */
using System;
using System.IO;
using System.IO.Compression;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Пакет перенесення між касою і складом: один ZIP з базою (узгоджена копія BackupService) та її описом.
    /// Імпорт замінює робочу базу лише після перевірки пакета і лише тоді, коли ні робоча база, ні пакет
    /// не мають непідтвердженої фіскальної операції (чек у черзі CheckBox або MINI-T400ME).
    /// </summary>
    public sealed class TransferPackageService
    {
        /// <summary>
        /// Each instance has one BackupService, which both creates and restores packages, so a
        /// package is built in the exact format that import checks.
        /// </summary>
        private readonly BackupService _backupService = new BackupService();

        public BackupInfo CreatePackage(string packagePath)
        {
            return _backupService.CreateBackupAt(packagePath);
        }

        /// <summary>
        /// Order matters: integrity is checked before the archive is opened, and both fiscal checks
        /// finish before Restore overwrites anything. Any failed check throws, and the working
        /// database is left untouched.
        /// </summary>
        public BackupInfo ImportPackage(string packagePath)
        {
            string verification = _backupService.VerifyBackup(packagePath);
            // Any verification text other than "ok", in any letter case, is treated as a failure
            // message and shown to the user.
            if (!string.Equals(verification, "ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Пакет пошкоджений: " + verification);
            }

            string localObligations = DescribeUnconfirmedFiscalObligations();
            if (localObligations != null)
            {
                throw new InvalidOperationException("Імпорт заблоковано: у робочій базі є непідтверджені фіскальні операції (" + localObligations + "). Завершіть їх перед заміною бази.");
            }

            string packageObligations = DescribePackageObligations(packagePath);
            if (packageObligations != null)
            {
                throw new InvalidOperationException("Імпорт заблоковано: у пакеті є непідтверджені фіскальні операції (" + packageObligations + "). Завершіть їх на касі та створіть пакет знову.");
            }

            return _backupService.Restore(packagePath);
        }

        /// <summary>
        /// Returns null when the package database has no open fiscal work; otherwise it returns the
        /// same summary text as the local check. Throws if the archive has no retailpos.db entry.
        /// </summary>
        private static string DescribePackageObligations(string packagePath)
        {
            // A new GUID in the file name keeps parallel or repeated imports from colliding,
            // because ExtractToFile throws if the target file already exists.
            string temporaryDatabase = Path.Combine(Path.GetTempPath(), "NorvaFen-transfer-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(packagePath))
                {
                    ZipArchiveEntry entry = archive.GetEntry("retailpos.db");
                    if (entry == null)
                    {
                        throw new InvalidOperationException("У пакеті відсутній файл бази NorvaFen.");
                    }

                    entry.ExtractToFile(temporaryDatabase);
                }

                // While this scope is held, the repository queries in the shared counting method
                // read from the extracted copy.
                using (Database.UseDatabasePathForCurrentContext(temporaryDatabase))
                {
                    return DescribeUnconfirmedFiscalObligations();
                }
            }
            finally
            {
                // Pooled SQLite connections can keep the temporary file open, so the pools are
                // cleared before deletion. A delete that still fails is ignored, so cleanup never
                // hides the real result or exception.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                try { File.Delete(temporaryDatabase); } catch { }
            }
        }

        /// <summary>
        /// Adds up queue counters into one open count per device. For example, CheckBox Pending 1,
        /// Errors 1, NeedsReview 0 and MINI PendingTotal 0, NeedsReviewTotal 2 give "CheckBox: 2,
        /// MINI-T400ME: 2". Null means nothing is open.
        /// </summary>
        private static string DescribeUnconfirmedFiscalObligations()
        {
            FiscalQueueStats checkBox = new FiscalRepository().GetQueueStats();
            MiniT400RecoverySummary mini = new MiniT400Repository().GetRecoverySummary();
            int checkBoxOpen = checkBox.Pending + checkBox.Errors + checkBox.NeedsReview;
            int miniOpen = mini.PendingTotal + mini.NeedsReviewTotal;
            if (checkBoxOpen == 0 && miniOpen == 0)
            {
                return null;
            }

            return "CheckBox: " + checkBoxOpen + ", MINI-T400ME: " + miniOpen;
        }
    }
}
