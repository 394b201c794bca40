/*
 * Tests the backup service end to end. A manual backup verifies and can be restored after the
 * service takes a safety copy of the current database. A damaged archive fails verification and
 * leaves live data alone. Backups are mirrored once to a network folder, and a Google Drive sync
 * against a local stub uploads pending backups once and downloads the newest. Category names
 * inserted by AddCategory mark which data state each database holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    public class BackupTests
    {
        /// <summary>
        /// Inserts one category row, used as a marker of the database state at that moment.
        /// </summary>
        private static void AddCategory(string name)
        {
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO product_categories(name) VALUES(@name);";
            command.Parameters.AddWithValue("@name", name);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads all category names in name order from the current database.
        /// </summary>
        private static List<string> Categories()
        {
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT name FROM product_categories ORDER BY name;";
            var names = new List<string>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) names.Add(reader.GetString(0));
            return names;
        }

        [Fact]
        public void ManualBackupVerifiesAndRestoreBringsBackOldDataAfterSafetyCopy()
        {
            using var data = new TestData();
            var service = new BackupService();
            AddCategory("Before backup");
            BackupInfo backup = service.CreateManualBackup();
            Assert.Equal("ok", service.VerifyBackup(backup.FilePath));
            // The new file is listed among the backups with the manual kind.
            Assert.Contains(service.GetBackups(), x => x.FilePath == backup.FilePath && x.Kind == "Ручна");

            AddCategory("After backup");
            // The category added after the backup must vanish on restore, while the returned
            // safety copy still holds it.
            BackupInfo safety = service.Restore(backup.FilePath);

            Assert.Contains("Before backup", Categories());
            Assert.DoesNotContain("After backup", Categories());
            Assert.StartsWith("NorvaFen_PRE_RESTORE_", safety.FileName);
            // Points the database at a copy extracted from the safety archive for this context
            // only, proving the copy was taken before the restore replaced the data.
            using (Database.UseDatabasePathForCurrentContext(ExtractDatabase(safety.FilePath)))
                Assert.Contains("After backup", Categories());
        }

        [Fact]
        public void DamagedBackupFailsVerificationAndIsNotRestored()
        {
            using var data = new TestData();
            var service = new BackupService();
            AddCategory("Kept");
            BackupInfo backup = service.CreateManualBackup();
            // Opens the archive in update mode to swap the database entry for a corrupted copy.
            using (ZipArchive zip = ZipFile.Open(backup.FilePath, ZipArchiveMode.Update))
            {
                ZipArchiveEntry entry = zip.GetEntry("retailpos.db");
                byte[] bytes;
                using (var stream = entry.Open())
                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    bytes = copy.ToArray();
                }
                // XOR with a nonzero mask always changes the byte, so the stored content no longer
                // matches the original.
                bytes[bytes.Length / 2] ^= 0x5A;
                // The old entry is removed and a new entry of the same name takes the altered
                // bytes.
                entry.Delete();
                using var replaced = zip.CreateEntry("retailpos.db").Open();
                replaced.Write(bytes, 0, bytes.Length);
            }
            AddCategory("Current");

            // Verification must report something other than ok and restore must throw; the
            // category added after the backup is still there, so the live database was left
            // untouched.
            Assert.NotEqual("ok", service.VerifyBackup(backup.FilePath));
            Assert.Throws<InvalidOperationException>(() => service.Restore(backup.FilePath));
            Assert.Contains("Current", Categories());
        }

        [Fact]
        public void BackupsMirrorToNetworkFolderOnceAndRollingOnesStayLocal()
        {
            using var data = new TestData();
            // The network target is a folder under the test data directory.
            string nas = Path.Combine(AppPaths.DataDirectory, "NAS");
            new BackupSettingsService().Save(new BackupSettings { NetworkEnabled = true, NetworkPath = nas });
            var service = new BackupService();
            BackupInfo manual = service.CreateManualBackup();
            // A rolling backup is made next to the manual one; the sync count of 1 shows that only
            // the manual one is mirrored.
            service.EnsureRollingBackup();

            Assert.Equal("Передано в мережу: 1", service.SyncPendingNetworkCopies());
            // A second sync finds nothing new, so each backup is sent once.
            Assert.Equal("Мережева копія актуальна", service.SyncPendingNetworkCopies());
            // The mirror subfolder must hold exactly the manual backup's file, and that copy must
            // verify.
            string[] mirrored = Directory.GetFiles(Path.Combine(nas, "RetailPOS_Backups")).Select(Path.GetFileName).ToArray();
            Assert.Equal(new[] { manual.FileName }, mirrored);
            Assert.Equal("ok", service.VerifyBackup(Path.Combine(nas, "RetailPOS_Backups", manual.FileName)));
        }

        [Fact]
        public async System.Threading.Tasks.Task GoogleDriveUploadsPendingBackupsOnceAndDownloadsTheNewest()
        {
            using var data = new TestData();
            // Port 0 lets the stub pick a free port, read back from Address; its client id and
            // refresh token match the credentials and the stored token written below.
            using var stub = new StubProcess("stubs/google-drive/google_drive.py", "--port 0 --client norvafen-test --refresh-token stored-refresh");
            // The service base URL is redirected to the stub; the finally block clears it so later
            // tests use the default.
            Environment.SetEnvironmentVariable("NORVAFEN_GOOGLE_BASE_URL", "http://127.0.0.1:" + stub.Address);
            try
            {
                string credentials = Path.Combine(AppPaths.DataDirectory, "credentials.json");
                File.WriteAllText(credentials, "{\"installed\":{\"client_id\":\"norvafen-test\"}}");
                var drive = new GoogleDriveBackupService();
                // Imports a credentials file whose client id matches the one the stub was started
                // with.
                drive.ImportCredentials(credentials);
                // Saves a token carrying the stub's refresh token so the service counts as signed
                // in.
                WriteStoredToken("stored-refresh");
                new BackupSettingsService().Save(new BackupSettings { GoogleDriveEnabled = true });

                var service = new BackupService();
                service.CreateManualBackup();
                AddCategory("Newest");
                BackupInfo newest = service.CreateManualBackup();
                service.EnsureRollingBackup();

                // The two manual backups are uploaded and the rolling one is not; a second sync
                // uploads nothing.
                Assert.Equal(2, await service.SyncPendingGoogleDriveCopiesAsync());
                Assert.Equal(0, await service.SyncPendingGoogleDriveCopiesAsync());
                // The remote side reports a connection and the same two files.
                GoogleDriveBackupStatus status = await drive.GetStatusAsync();
                Assert.True(status.Connected, status.Message);
                Assert.Equal(2, status.RemoteBackupCount);

                // Deleting the local newest copy makes the download fetch it from the remote side;
                // it must match by file name and verify.
                File.Delete(newest.FilePath);
                BackupInfo downloaded = await service.DownloadLatestGoogleDriveBackupAsync();
                Assert.Equal(newest.FileName, downloaded.FileName);
                Assert.Equal("ok", service.VerifyBackup(downloaded.FilePath));
            }
            finally
            {
                Environment.SetEnvironmentVariable("NORVAFEN_GOOGLE_BASE_URL", null);
            }
        }

        // The token file as GoogleDriveBackupService keeps it after a browser sign-in (DPAPI over JSON).
        private static void WriteStoredToken(string refreshToken)
        {
            // The access token is empty and was obtained a day ago with zero lifetime, so the
            // service has to use the refresh token.
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                ["access_token"] = string.Empty,
                ["refresh_token"] = refreshToken,
                ["scope"] = "openid email https://www.googleapis.com/auth/drive.file",
                ["email"] = "owner@example.test",
                ["expires_in"] = 0,
                ["obtained_at_utc"] = DateTime.UtcNow.AddDays(-1).ToString("O")
            });
            // The entropy bytes and the current-user scope must match those the service decrypts
            // with.
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Encoding.UTF8.GetBytes("RetailPOS.GoogleDrive.v0.11"), DataProtectionScope.CurrentUser);
            File.WriteAllBytes(AppPaths.GoogleDriveTokenPath, encrypted);
        }

        private static string ExtractDatabase(string archivePath)
        {
            // A fresh GUID name keeps extracted files from colliding, since ExtractToFile throws
            // if the target already exists.
            string path = Path.Combine(AppPaths.DataDirectory, Guid.NewGuid().ToString("N") + ".db");
            using ZipArchive zip = ZipFile.OpenRead(archivePath);
            zip.GetEntry("retailpos.db").ExtractToFile(path);
            return path;
        }
    }
}
