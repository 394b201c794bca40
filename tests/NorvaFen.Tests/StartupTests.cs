/*
 * Tests for the application's startup behaviour: the seeded administrator's login, lockout after
 * failed PINs and their audit rows, renaming of a legacy admin login, upgrading an older receipts
 * table, and recovery after an unclean session. Each test starts from a TestData scope that is
 * disposed when the test ends. The recovery tests use StartupRecoveryService in this order:
 * BeginSession, then either EndSession or damage, and finally InspectPreviousSession.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
using Xunit;

namespace NorvaFen.Tests
{
    public class StartupTests
    {
        [Fact]
        public void SeededAdminLogsInAndWrongPinIsRefusedAndCounted()
        {
            using var data = new TestData();
            var auth = new AuthRepository();

            // The seeded administrator logs in with the all-lowercase name, so the test expects
            // the login lookup to ignore letter case for this name.
            User admin = auth.Authenticate("адмін", "0000");
            Assert.NotNull(admin);
            Assert.True(admin.IsSuperAdmin);

            Assert.Null(auth.Authenticate("Адмін", "1234"));
            LoginFailureState failure = null;
            // Five recorded failures are enough to reach the lock. CanAttempt then refuses the
            // name until Reset clears its state.
            for (int i = 0; i < 5; i++)
            {
                failure = LoginAttemptGuard.RecordFailure("Адмін");
            }
            Assert.Equal(5, failure.Failures);
            Assert.True(failure.IsLocked);
            Assert.False(LoginAttemptGuard.CanAttempt("Адмін", out _));
            LoginAttemptGuard.Reset("Адмін");
            Assert.True(LoginAttemptGuard.CanAttempt("Адмін", out _));

            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM audit_log WHERE action='LoginFailure';";
            // The expected count equals the five RecordFailure calls, so the refused Authenticate
            // call adds no LoginFailure row of its own.
            Assert.Equal(5L, (long)command.ExecuteScalar());
        }

        [Fact]
        public void LegacyAdminMovesToTheNewLoginWithHisOwnPin()
        {
            using var data = new TestData();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Every user row is set to the old login 'admin' with PIN 4321. The second
                // Initialize must then rename it and keep that hash, which is why the default 0000
                // is refused afterwards.
                command.CommandText = "UPDATE users SET login='admin', password_hash=@hash;";
                command.Parameters.AddWithValue("@hash", PasswordHasher.Hash("4321"));
                command.ExecuteNonQuery();
            }

            Database.Initialize();

            var auth = new AuthRepository();
            Assert.NotNull(auth.Authenticate("Адмін", "4321"));
            Assert.Null(auth.Authenticate("Адмін", "0000"));
        }

        [Fact]
        public void DatabaseWhoseReceiptsPredateTheCashShiftColumnIsUpgraded()
        {
            // The schema is not created here, so Initialize meets the hand-made receipts table
            // below as an existing older table.
            using var data = new TestData(initialize: false);
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // This table has no local shift column. Initialize must add that column before the
                // index on it can be built.
                command.CommandText = "CREATE TABLE fiscal_receipts (id INTEGER PRIMARY KEY AUTOINCREMENT, provider TEXT NOT NULL DEFAULT 'Checkbox', document_type TEXT NOT NULL, sale_id INTEGER NULL, return_id INTEGER NULL, request_id TEXT NOT NULL, status TEXT NOT NULL DEFAULT 'Pending', created_at TEXT NOT NULL, updated_at TEXT NOT NULL);";
                command.ExecuteNonQuery();
            }

            Database.Initialize();

            // The schema script's statements after the receipts' indexes run too, the last one among them.
            using var upgraded = Database.OpenConnection();
            using var check = upgraded.CreateCommand();
            check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='index' AND name IN ('ix_fiscal_receipts_local_shift_status','ix_mini_t400_sync_log_product');";
            Assert.Equal(2L, (long)check.ExecuteScalar());
        }

        [Fact]
        public void UncleanSessionWithDamagedDatabaseIsRestoredFromNewestHealthyBackup()
        {
            using var data = new TestData();
            var recovery = new StartupRecoveryService();
            // Without a matching EndSession, this session stays marked as open, and that is what
            // InspectPreviousSession later reports as unclean.
            recovery.BeginSession();
            new CustomerRepository().Save(new Customer { Name = "До аварії", IsActive = true }, 1);
            new BackupService().CreateManualBackup();
            // Pools are cleared and the WAL is checkpointed first so that all committed data sits
            // in the main file and no pooled handle keeps it open while it is overwritten.
            SqliteConnection.ClearAllPools();
            Database.CheckpointWalAndTruncate();
            SqliteConnection.ClearAllPools();
            using (var file = new FileStream(AppPaths.DatabasePath, FileMode.Open, FileAccess.Write))
            {
                // Overwriting the first 100 bytes with zeros wipes the SQLite file header, so the
                // health check must fail.
                file.Write(new byte[4096], 0, 100);
            }

            StartupRecoveryResult startup = recovery.InspectPreviousSession();
            Assert.True(startup.PreviousSessionWasUnclean);
            Assert.False(startup.DatabaseWasHealthy);

            BackupInfo latest = recovery.FindLatestHealthyBackup();
            Assert.NotNull(latest);
            recovery.Restore(startup, latest);

            Assert.True(startup.DatabaseWasRestored);
            // The customer was saved before the backup, so finding it again proves the restore
            // used that backup.
            Assert.Contains(new CustomerRepository().Search("До аварії"), x => x.Name == "До аварії");
        }

        [Fact]
        public void CleanShutdownStepsLeaveCleanPreviousSession()
        {
            using var data = new TestData();
            var recovery = new StartupRecoveryService();
            recovery.BeginSession();
            // The test expects a fresh data scope to count as unclean right after BeginSession.
            Assert.True(recovery.PreviousSessionWasUnclean);

            // Checkpoint, pool clearing and EndSession run in this order, as at shutdown, and the
            // next inspection then sees a clean, healthy database.
            Database.CheckpointWalAndTruncate();
            SqliteConnection.ClearAllPools();
            recovery.EndSession();

            StartupRecoveryResult next = recovery.InspectPreviousSession();
            Assert.False(next.PreviousSessionWasUnclean);
            Assert.True(next.DatabaseWasHealthy);
        }
    }
}
