/*
 * Collects the results of a SQLite database check: whether the file exists, the integrity_check
 * status, the count of foreign key violations with a sample, the schema version, the journal mode,
 * the sizes of the database, WAL and shared-memory files, and page statistics. Derived flags
 * combine these into one healthy verdict. VerificationStatus gives a short English reason, and
 * ToDisplayText gives a Ukrainian one-line summary.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class DatabaseHealthReport
    {
        public string DatabasePath { get; set; }
        public DateTime CheckedAt { get; set; }
        public bool Exists { get; set; }
        public string IntegrityStatus { get; set; }
        public int ForeignKeyViolationCount { get; set; }
        public string ForeignKeySample { get; set; }
        public string SchemaVersion { get; set; }
        public string JournalMode { get; set; }
        public long DatabaseBytes { get; set; }
        public long WalBytes { get; set; }
        public long ShmBytes { get; set; }
        public long PageCount { get; set; }
        public long FreePageCount { get; set; }
        public long PageSize { get; set; }
        /// <summary>
        /// Only the exact text "ok", in any letter case, passes. Null or any other message counts
        /// as a failure.
        /// </summary>
        public bool IntegrityOk => string.Equals(IntegrityStatus, "ok", StringComparison.OrdinalIgnoreCase);
        public bool ForeignKeysOk => ForeignKeyViolationCount == 0;
        public bool IsHealthy => Exists && IntegrityOk && ForeignKeysOk;
        /// <summary>
        /// Reports the first failing test in a fixed order: existence, then integrity, then foreign
        /// keys. A missing file therefore hides every other result.
        /// </summary>
        public string VerificationStatus
        {
            get
            {
                if (!Exists) return "database file not found";
                if (!IntegrityOk) return "integrity_check: " + (IntegrityStatus ?? "unknown");
                if (!ForeignKeysOk) return "foreign_key_check: " + ForeignKeyViolationCount + " violation(s)";
                return "ok";
            }
        }
        public string ToDisplayText()
        {
            if (!Exists) return "Файл бази не знайдено.";
            // Sizes are shown in units of 1024 × 1024 bytes.
            var databaseMb = DatabaseBytes / 1024.0 / 1024.0;
            var walMb = WalBytes / 1024.0 / 1024.0;
            // The share of free pages, guarded against a zero page count: 50 free pages out of
            // 1000 gives 5.0%.
            var freePercent = PageCount <= 0 ? 0 : FreePageCount * 100.0 / PageCount;
            return (IsHealthy ? "База справна" : "Потрібна увага") +
                " · integrity_check: " + (IntegrityStatus ?? "unknown") +
                " · foreign_key_check: " + (ForeignKeysOk ? "ok" : ForeignKeyViolationCount + " порушень") +
                " · schema: " + (string.IsNullOrWhiteSpace(SchemaVersion) ? "unknown" : SchemaVersion) +
                " · journal: " + (string.IsNullOrWhiteSpace(JournalMode) ? "unknown" : JournalMode) +
                " · DB: " + databaseMb.ToString("0.0") + " МБ · WAL: " + walMb.ToString("0.0") + " МБ · вільні сторінки: " + freePercent.ToString("0.0") + "%";
        }
    }
}
