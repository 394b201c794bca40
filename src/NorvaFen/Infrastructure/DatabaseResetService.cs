/*
 * Replaces the working database with a freshly initialized one, and only a super-admin actor may
 * do this. After a pre-reset backup, it flushes the WAL, drops pooled connections, deletes the
 * -wal and -shm files and moves the old database to a uniquely named safety file. It then calls
 * Database.Initialize and verifies the new file, deleting the safety file only once that check
 * returns ok. On failure, the catch block moves the safety file back if it had been moved and
 * rethrows with the backup path; each outcome is appended to the reset log.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Models;
using System;
using System.IO;

namespace NorvaFen.Infrastructure
{
    public sealed class DatabaseResetService
    {
        private readonly BackupService _backupService = new();

        public BackupInfo ResetToCleanDatabase(User actor)
        {
            if (actor == null || !actor.IsSuperAdmin) throw new UnauthorizedAccessException("Повну очистку бази може виконати лише Головний Адмін.");
            var backup = _backupService.CreatePreResetBackup();
            var databasePath = AppPaths.DatabasePath;
            // A new GUID per call keeps the safety file from colliding with any file left by an
            // earlier run.
            var safetyPath = databasePath + ".reset-safety-" + Guid.NewGuid().ToString("N") + ".db";
            var oldDatabaseMoved = false;
            try
            {
                // Clearing the pools releases open handles on the file so the deletes and the move
                // that follow can succeed.
                Database.CheckpointWal(); SqliteConnection.ClearAllPools();
                DeleteIfExists(databasePath + "-wal"); DeleteIfExists(databasePath + "-shm");
                // oldDatabaseMoved tells the catch block whether there is anything to move back;
                // when no database file existed, no restore is attempted.
                if (File.Exists(databasePath)) { File.Move(databasePath, safetyPath); oldDatabaseMoved = true; }
                Database.Initialize();
                var check = _backupService.VerifyWorkingDatabase(false);
                if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Нова чиста база не пройшла перевірку цілісності: " + check);
                DeleteIfExists(safetyPath);
                Log(actor, backup.FilePath, "OK");
                return backup;
            }
            catch (Exception ex)
            {
                try
                {
                    SqliteConnection.ClearAllPools();
                    if (oldDatabaseMoved)
                    {
                        // The new file and its companions are removed first because File.Move
                        // throws when the target already exists.
                        DeleteIfExists(databasePath + "-wal"); DeleteIfExists(databasePath + "-shm"); DeleteIfExists(databasePath);
                        if (!File.Exists(safetyPath)) throw new InvalidOperationException("Не знайдено тимчасову копію попередньої робочої БД.");
                        File.Move(safetyPath, databasePath); Database.Initialize();
                    }
                    Log(actor, backup.FilePath, "FAILED_AND_ROLLED_BACK: " + ex.Message);
                }
                catch (Exception rollbackEx)
                {
                    Log(actor, backup.FilePath, "FAILED_ROLLBACK_ERROR: " + rollbackEx.Message);
                    throw new InvalidOperationException("Не вдалося очистити базу, а автоматичне повернення робочого файлу теж завершилося помилкою. Не запускайте роботу магазину до відновлення PRE_RESET backup:\n" + backup.FilePath + "\n\nПомилка очистки: " + ex.Message + "\nПомилка повернення: " + rollbackEx.Message, rollbackEx);
                }
                throw new InvalidOperationException("Очистку скасовано через помилку. Попередню робочу базу повернуто. PRE_RESET backup збережено:\n" + backup.FilePath + "\n\n" + ex.Message, ex);
            }
        }
        private static void DeleteIfExists(string path) { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path); }
        /// <summary>
        /// Logging errors are swallowed so a failed append never replaces the reset result; actor
        /// is non-null here because the guard rejects null.
        /// </summary>
        private static void Log(User actor, string backupPath, string result)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.LogDirectory);
                File.AppendAllText(AppPaths.DatabaseResetLogPath, DateTime.Now.ToString("O") + " | user_id=" + actor.Id + " | login=" + (actor.Login ?? string.Empty) + " | backup=" + (backupPath ?? string.Empty) + " | " + result + Environment.NewLine);
            }
            catch { }
        }
    }
}
