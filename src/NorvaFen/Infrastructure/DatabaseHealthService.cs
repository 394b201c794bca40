/*
 * Builds a DatabaseHealthReport for a SQLite file by opening it read-only, without pooling and
 * with a private cache. CheckWorkingDatabase only supplies the working database path to CheckFile.
 * CheckFile first records the sizes of the database and its -wal and -shm companions, then runs a
 * full integrity_check or a quick_check, a foreign key scan and several single-value queries.
 * ReadText and ReadLong swallow errors and fall back to defaults, while errors from opening,
 * ReadCheck or ReadForeignKeys propagate to the caller.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Reads integrity diagnostics from a SQLite file without changing its
    /// journal mode, creating migration rows or holding a writer transaction.
    /// </summary>
    public sealed class DatabaseHealthService
    {
        public DatabaseHealthReport CheckWorkingDatabase(bool fullIntegrityCheck)
        {
            return CheckFile(AppPaths.DatabasePath, fullIntegrityCheck);
        }

        public DatabaseHealthReport CheckFile(string path, bool fullIntegrityCheck)
        {
            // These defaults stand when the file is missing: the report comes back with Exists
            // false and IntegrityStatus still "ok", so callers need to test Exists first.
            var report = new DatabaseHealthReport
            {
                DatabasePath = path,
                CheckedAt = DateTime.Now,
                Exists = !string.IsNullOrWhiteSpace(path) && File.Exists(path),
                IntegrityStatus = "ok",
                SchemaVersion = "unknown",
                JournalMode = "unknown"
            };
            if (!report.Exists) return report;

            report.DatabaseBytes = SafeLength(path);
            report.WalBytes = SafeLength(path + "-wal");
            report.ShmBytes = SafeLength(path + "-shm");

            // Mode=ReadOnly keeps the checks from writing, and Pooling=False lets disposal release
            // the file instead of keeping a pooled handle.
            using (var connection = new SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Pooling=False;Cache=Private"))
            {
                connection.Open();
                report.IntegrityStatus = ReadCheck(connection, fullIntegrityCheck ? "PRAGMA integrity_check;" : "PRAGMA quick_check;");
                ReadForeignKeys(connection, report);
                report.SchemaVersion = ReadText(connection, "SELECT value FROM app_meta WHERE key='schema_version' LIMIT 1;", "unknown");
                report.JournalMode = ReadText(connection, "PRAGMA journal_mode;", "unknown");
                report.PageCount = ReadLong(connection, "PRAGMA page_count;");
                report.FreePageCount = ReadLong(connection, "PRAGMA freelist_count;");
                report.PageSize = ReadLong(connection, "PRAGMA page_size;");
            }
            return report;
        }

        /// <summary>
        /// Collects up to 20 non-empty trimmed rows. A single "ok" row gives "ok" and no rows give
        /// "no result"; anything else is joined, so two problem rows give "row A | row B".
        /// </summary>
        private static string ReadCheck(SqliteConnection connection, string sql)
        {
            var rows = new List<string>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var value = Convert.ToString(reader.GetValue(0));
                    if (!string.IsNullOrWhiteSpace(value)) rows.Add(value.Trim());
                    if (rows.Count >= 20) break;
                }
            }
            if (rows.Count == 0) return "no result";
            if (rows.Count == 1 && string.Equals(rows[0], "ok", StringComparison.OrdinalIgnoreCase)) return "ok";
            return string.Join(" | ", rows);
        }

        /// <summary>
        /// Counts every row returned by foreign_key_check but formats only the first five, as
        /// table[rowid]→parent; a column missing from the row is shown as ?.
        /// </summary>
        private static void ReadForeignKeys(SqliteConnection connection, DatabaseHealthReport report)
        {
            int count = 0;
            var sample = new List<string>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA foreign_key_check;";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    count++;
                    if (sample.Count < 5)
                    {
                        var table = reader.FieldCount > 0 ? Convert.ToString(reader.GetValue(0)) : "?";
                        var rowId = reader.FieldCount > 1 ? Convert.ToString(reader.GetValue(1)) : "?";
                        var parent = reader.FieldCount > 2 ? Convert.ToString(reader.GetValue(2)) : "?";
                        sample.Add(table + "[" + rowId + "]→" + parent);
                    }
                }
            }
            report.ForeignKeyViolationCount = count;
            report.ForeignKeySample = string.Join(", ", sample);
        }

        /// <summary>
        /// A file without app_meta raises an error here, which yields the fallback, as do null,
        /// DBNull and blank results.
        /// </summary>
        private static string ReadText(SqliteConnection connection, string sql, string fallback)
        {
            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                var value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value) return fallback;
                var text = Convert.ToString(value);
                return string.IsNullOrWhiteSpace(text) ? fallback : text;
            }
            catch { return fallback; }
        }

        private static long ReadLong(SqliteConnection connection, string sql)
        {
            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                var value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt64(value);
            }
            catch { return 0; }
        }

        /// <summary>
        /// A missing or unreadable file gives 0, so an absent -wal or -shm file shows as 0 bytes.
        /// </summary>
        private static long SafeLength(string path)
        {
            try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
            catch { return 0; }
        }
    }
}
