/*
 * Keeps a per-machine device identity in a key=value text file and builds a read-only snapshot of
 * the local sync database, which can also be written out as a text readiness report.
 * EnsureDeviceIdentity serialises access through a static lock and a process-wide cache: it reuses
 * a cached or stored identity and creates and saves a new one only when neither holds a parseable
 * GUID. GetSnapshot merges that identity with the first store's company and store identities,
 * app_meta flags, outbox and inbox counts and the default sync_state row, all read over one SQLite
 * connection. WriteFoundationReport formats the snapshot, adds cloud transport and outbox checks,
 * and returns the path of the file it wrote.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using NorvaFen.Data;
using NorvaFen.Models;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure
{
    /// <summary>Local identity, outbox readiness, and protected transport readiness.</summary>
    public sealed class NetworkIdentityService
    {
        /// <summary>
        /// Static, so every instance of the service shares one lock and one cached identity for the
        /// whole process.
        /// </summary>
        private static readonly object DeviceIdentityLock = new object();
        private static DeviceIdentity _cachedDeviceIdentity;

        public DeviceIdentity EnsureDeviceIdentity()
        {
            lock (DeviceIdentityLock)
            {
                // A cached value counts only if its DeviceId still parses as a GUID; otherwise the
                // code falls through and reloads from disk.
                if (_cachedDeviceIdentity != null &&
                    Guid.TryParse(_cachedDeviceIdentity.DeviceId, out _))
                {
                    return _cachedDeviceIdentity;
                }

                // LoadDeviceIdentity returns null when the file is missing, and rethrows read
                // errors, so an I/O failure here propagates to the caller instead of creating a
                // new identity.
                DeviceIdentity loaded = LoadDeviceIdentity();
                // A file that exists but holds no parseable DeviceId is treated like a missing
                // one, and the block below overwrites it with a fresh identity.
                if (loaded != null &&
                    Guid.TryParse(loaded.DeviceId, out _))
                {
                    _cachedDeviceIdentity = loaded;
                    return loaded;
                }

                DeviceIdentity created = new DeviceIdentity
                {
                    DeviceId = Guid.NewGuid().ToString("D"),
                    DeviceName = Environment.MachineName,
                    CreatedAtUtc = DateTime.UtcNow
                };

                // The file is saved before the cache is set, so if the save throws, nothing is
                // cached and the next call tries again.
                SaveDeviceIdentity(created);
                _cachedDeviceIdentity = created;

                AppendLog(
                    "device-created",
                    "DeviceId=" + created.DeviceId + "; Name=" + created.DeviceName);

                return created;
            }
        }

        public NetworkIdentitySnapshot GetSnapshot()
        {
            return GetSnapshot(true);
        }

        /// <summary>
        /// With ensureDeviceIdentity false no identity is created, so device may be null (no file),
        /// or may carry a DeviceId that is not a GUID, which is copied as it stands.
        /// </summary>
        public NetworkIdentitySnapshot GetSnapshot(bool ensureDeviceIdentity)
        {
            DeviceIdentity device = ensureDeviceIdentity
                ? EnsureDeviceIdentity()
                : LoadDeviceIdentity();

            // SyncEnabled and SyncMode start as defaults but are always overwritten below; with no
            // app_meta row, ScalarText makes SyncMode an empty string, not "Disabled".
            NetworkIdentitySnapshot snapshot = new NetworkIdentitySnapshot
            {
                DeviceId = device == null
                    ? string.Empty
                    : device.DeviceId,
                DeviceName = device == null
                    ? Environment.MachineName
                    : device.DeviceName,
                SyncEnabled = false,
                SyncMode = "Disabled"
            };

            using (SqliteConnection connection = Database.OpenConnection())
            {
                using (SqliteCommand navigation = connection.CreateCommand())
                {
                    // Picks the store with the lowest id and its company; the LEFT JOINs keep the
                    // row when either has no sync_entity_identity entry, which leaves that global
                    // id empty.
                    navigation.CommandText = @"
SELECT c.id, c.name, ci.global_id,
       s.id, s.name, si.global_id
FROM companies c
JOIN stores s ON s.company_id=c.id
LEFT JOIN sync_entity_identity ci ON ci.entity_type='Company' AND ci.local_id=c.id
LEFT JOIN sync_entity_identity si ON si.entity_type='Store' AND si.local_id=s.id
ORDER BY s.id
LIMIT 1;";
                    using (SqliteDataReader reader = navigation.ExecuteReader())
                    {
                        // With no store row, the company and store fields keep their defaults; a
                        // NULL name would throw in GetString, because only the global id columns
                        // are null-checked.
                        if (reader.Read())
                        {
                            snapshot.CompanyLocalId = reader.GetInt64(0);
                            snapshot.CompanyName = reader.GetString(1);
                            snapshot.CompanyGlobalId = reader.IsDBNull(2)
                                ? string.Empty
                                : reader.GetString(2);
                            snapshot.StoreLocalId = reader.GetInt64(3);
                            snapshot.StoreName = reader.GetString(4);
                            snapshot.StoreGlobalId = reader.IsDBNull(5)
                                ? string.Empty
                                : reader.GetString(5);
                        }
                    }
                }

                snapshot.SchemaVersion = ScalarText(
                    connection,
                    "SELECT value FROM app_meta WHERE key='schema_version' LIMIT 1;");
                // COALESCE turns a missing key into the text '0', so ScalarInt yields 0 rather
                // than failing to convert a null; a stored value that is not an integer makes
                // Convert.ToInt32 throw.
                snapshot.ProtocolVersion = ScalarInt(
                    connection,
                    "SELECT COALESCE((SELECT value FROM app_meta WHERE key='sync_protocol_version' LIMIT 1),'0');");
                snapshot.PayloadContract = ScalarText(
                    connection,
                    "SELECT value FROM app_meta WHERE key='sync_payload_contract' LIMIT 1;");
                // Only the exact string "1" enables capture; "true", " 1" or a missing row all
                // read as disabled.
                snapshot.OutboxCaptureEnabled =
                    string.Equals(
                        ScalarText(connection,
                            "SELECT value FROM app_meta WHERE key='sync_outbox_capture' LIMIT 1;"),
                        "1",
                        StringComparison.Ordinal);
                snapshot.SyncMode = ScalarText(
                    connection,
                    "SELECT value FROM app_meta WHERE key='network_sync_mode' LIMIT 1;");
                snapshot.SyncEnabled =
                    string.Equals(
                        ScalarText(connection,
                            "SELECT value FROM app_meta WHERE key='network_sync_enabled' LIMIT 1;"),
                        "1",
                        StringComparison.Ordinal);
                // Rows with deleted_at set are excluded, so soft-deleted identities do not count.
                snapshot.IdentityCount = ScalarInt(
                    connection,
                    "SELECT COUNT(*) FROM sync_entity_identity WHERE deleted_at IS NULL;");
                // The total counts every status, so it can exceed the sum of the four status
                // counts below whenever other status values exist.
                snapshot.OutboxTotalCount = ScalarInt(
                    connection,
                    "SELECT COUNT(*) FROM sync_outbox;");
                snapshot.PendingOutboxCount = ScalarInt(
                    connection,
                    "SELECT COUNT(*) FROM sync_outbox WHERE status='Pending';");
                snapshot.RetryOutboxCount = ScalarInt(
                    connection,
                    "SELECT COUNT(*) FROM sync_outbox WHERE status='Retry';");
                snapshot.SentOutboxCount = ScalarInt(
                    connection,
                    "SELECT COUNT(*) FROM sync_outbox WHERE status='Sent';");
                snapshot.FailedOutboxCount = ScalarInt(
                    connection,
                    "SELECT COUNT(*) FROM sync_outbox WHERE status='Failed';");
                snapshot.InboxCount = ScalarInt(
                    connection,
                    "SELECT COUNT(*) FROM sync_inbox;");

                using (SqliteCommand state = connection.CreateCommand())
                {
                    state.CommandText =
                        "SELECT last_push_at,last_pull_at,last_error FROM sync_state WHERE scope_key='default' LIMIT 1;";
                    using (SqliteDataReader reader = state.ExecuteReader())
                    {
                        // With no 'default' row, both timestamps stay null and LastError keeps its
                        // default.
                        if (reader.Read())
                        {
                            snapshot.LastPushAtUtc = ParseUtc(
                                reader.IsDBNull(0) ? null : reader.GetString(0));
                            snapshot.LastPullAtUtc = ParseUtc(
                                reader.IsDBNull(1) ? null : reader.GetString(1));
                            snapshot.LastError = reader.IsDBNull(2)
                                ? string.Empty
                                : reader.GetString(2);
                        }
                    }
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Calls GetSnapshot(), so running the report creates and saves a device identity when none
        /// exists yet.
        /// </summary>
        public string WriteFoundationReport()
        {
            NetworkIdentitySnapshot snapshot = GetSnapshot();

            // The file name uses local time to the second, so two reports in the same second share
            // a path and the later one overwrites the earlier.
            string path = Path.Combine(
                AppPaths.LogDirectory,
                "network-readiness-" +
                DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("NorvaFen v0.23.1 — Secure Director Cloud synchronization");
            sb.AppendLine(
                "GeneratedLocal=" +
                DateTime.Now.ToString("O"));

            // The string SyncMode is never null here (ScalarText returns empty for a missing row),
            // so the "Disabled" fallback does not replace an empty mode.
            sb.AppendLine("SyncEnabled=" + (snapshot.SyncEnabled ? "yes" : "no"));
            sb.AppendLine("SyncMode=" + (snapshot.SyncMode ?? "Disabled"));
            sb.AppendLine("Company=" + snapshot.CompanyName);
            sb.AppendLine("CompanyGlobalId=" + snapshot.CompanyGlobalId);
            sb.AppendLine("Store=" + snapshot.StoreName);
            sb.AppendLine("StoreGlobalId=" + snapshot.StoreGlobalId);
            sb.AppendLine("DeviceName=" + snapshot.DeviceName);
            sb.AppendLine("DeviceId=" + snapshot.DeviceId);
            sb.AppendLine("SchemaVersion=" + snapshot.SchemaVersion);
            sb.AppendLine(
                "ProtocolVersion=" +
                snapshot.ProtocolVersion.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("PayloadContract=" + snapshot.PayloadContract);
            sb.AppendLine(
                "OutboxCapture=" +
                (snapshot.OutboxCaptureEnabled ? "enabled" : "disabled"));
            sb.AppendLine(
                "EntityIdentities=" +
                snapshot.IdentityCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine(
                "OutboxTotal=" +
                snapshot.OutboxTotalCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine(
                "OutboxPending=" +
                snapshot.PendingOutboxCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine(
                "OutboxRetry=" +
                snapshot.RetryOutboxCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine(
                "OutboxSent=" +
                snapshot.SentOutboxCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine(
                "OutboxFailed=" +
                snapshot.FailedOutboxCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine(
                "InboxRows=" +
                snapshot.InboxCount.ToString(CultureInfo.InvariantCulture));


            CloudSyncSettingsService cloudSettingsService = new CloudSyncSettingsService();
            // Transport shows ENABLED only when the settings are enabled and the device is also
            // enrolled; either one alone gives DISABLED.
            bool cloudConfigured = cloudSettingsService.Load().Enabled && cloudSettingsService.IsEnrolled();
            sb.AppendLine("Transport=" + (cloudConfigured ? "ENABLED" : "DISABLED"));
            sb.AppendLine("Service=" + cloudSettingsService.Load().ServiceUrl);

            // The integrity check runs in its own try, so a failure becomes a FAIL line with the
            // exception message and the report is still written.
            try
            {
                SyncRepository repo = new SyncRepository();
                repo.ValidateLocalQueue();
                sb.AppendLine("OutboxIntegrity=PASS");
            }
            catch (Exception ex)
            {
                sb.AppendLine("OutboxIntegrity=FAIL: " + ex.Message);
            }

            sb.AppendLine();
            sb.AppendLine("RecentOutboxEvents:");
            // Listing recent events is also guarded separately, so a query error adds one ERROR
            // line instead of aborting the report.
            try
            {
                SyncRepository repo = new SyncRepository();
                // Asks the repository for 20 recent events; each line shows the id, type,
                // revision, status, entity global id and payload hash.
                foreach (SyncOutboxEvent evt in repo.GetRecent(20))
                {
                    sb.AppendLine(
                        "  #" + evt.Id.ToString() +
                        " " + evt.EventType +
                        " rev=" + evt.Revision.ToString() +
                        " status=" + evt.Status +
                        " entity=" + evt.EntityGlobalId +
                        " sha256=" + evt.PayloadSha256);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("  ERROR: " + ex.Message);
            }

            // Written as UTF-8 without a byte-order mark, replacing any file at the same path.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            return path;
        }

        private DeviceIdentity LoadDeviceIdentity()
        {
            // A missing file gives null, which callers treat as "no identity yet".
            if (!File.Exists(AppPaths.NetworkDeviceIdentityPath))
                return null;

            try
            {
                DeviceIdentity value = new DeviceIdentity();

                // Each line is trimmed; blank lines and lines starting with '#' are skipped, which
                // skips the header comment that SaveDeviceIdentity writes.
                foreach (string raw in File.ReadAllLines(
                    AppPaths.NetworkDeviceIdentityPath,
                    Encoding.UTF8))
                {
                    string line = raw == null ? string.Empty : raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;

                    // index <= 0 skips lines with no '=' and lines that start with '=', which have
                    // an empty key.
                    int index = line.IndexOf('=');
                    if (index <= 0)
                        continue;

                    string key = line.Substring(0, index).Trim();
                    // Splits at the first '=', so a value may itself contain '='; for
                    // "DeviceName=a=b" the name is "a=b".
                    string mapped = line.Substring(index + 1).Trim();

                    // Keys match without regard to case, unknown keys are ignored, and a repeated
                    // key overwrites the earlier value.
                    if (key.Equals(
                        "DeviceId",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        value.DeviceId = mapped;
                    }
                    else if (key.Equals(
                        "DeviceName",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        value.DeviceName = mapped;
                    }
                    else if (key.Equals(
                        "CreatedAtUtc",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        DateTime parsed;
                        // An unparseable date is skipped, leaving CreatedAtUtc at its default;
                        // RoundtripKind keeps the UTC kind from the "O" text that
                        // SaveDeviceIdentity writes.
                        if (DateTime.TryParse(
                            mapped,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind,
                            out parsed))
                        {
                            value.CreatedAtUtc = parsed;
                        }
                    }
                }

                return value;
            }
            catch (Exception ex)
            {
                AppendLog("device-read-error", ex.Message);
                // Logs the error and then rethrows it, so the caller still sees the original
                // exception.
                throw;
            }
        }

        private void SaveDeviceIdentity(DeviceIdentity identity)
        {
            // The text is written to a sibling temp file first, so the real file is only swapped
            // in after it has been written in full.
            string temporaryPath =
                AppPaths.NetworkDeviceIdentityPath + ".tmp";

            // CR and LF in the name become spaces so the name stays on one line and cannot add a
            // key; "Till\nA" is stored as "Till A".
            string text =
                "# Machine-local NorvaFen identity. Do not copy between POS devices.\r\n" +
                "DeviceId=" + identity.DeviceId + "\r\n" +
                "DeviceName=" +
                (identity.DeviceName ?? string.Empty)
                    .Replace("\r", " ")
                    .Replace("\n", " ") +
                "\r\n" +
                "CreatedAtUtc=" +
                identity.CreatedAtUtc.ToString(
                    "O",
                    CultureInfo.InvariantCulture) +
                "\r\n";

            File.WriteAllText(
                temporaryPath,
                text,
                new UTF8Encoding(false));

            // File.Replace requires an existing destination, so a first save takes the plain Move
            // branch instead.
            if (File.Exists(AppPaths.NetworkDeviceIdentityPath))
            {
                try
                {
                    // A null backup path means no copy of the previous identity is kept.
                    File.Replace(
                        temporaryPath,
                        AppPaths.NetworkDeviceIdentityPath,
                        null);
                }
                catch
                {
                    // If Replace throws, the old file is deleted and the temp file is moved in,
                    // which briefly leaves no identity file; an exception from this fallback is
                    // not caught here.
                    File.Delete(AppPaths.NetworkDeviceIdentityPath);
                    File.Move(
                        temporaryPath,
                        AppPaths.NetworkDeviceIdentityPath);
                }
            }
            else
            {
                File.Move(
                    temporaryPath,
                    AppPaths.NetworkDeviceIdentityPath);
            }
        }

        /// <summary>
        /// Convert.ToString turns both a null result (no row) and DBNull into an empty string, so
        /// callers never get null.
        /// </summary>
        private static string ScalarText(
            SqliteConnection connection,
            string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                object scalar = command.ExecuteScalar();
                return Convert.ToString(scalar) ?? string.Empty;
            }
        }

        /// <summary>
        /// Converts whatever single value the query returns; a missing row gives null, which
        /// Convert.ToInt32 turns into 0.
        /// </summary>
        private static int ScalarInt(
            SqliteConnection connection,
            string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Null, empty and unparseable text all give null; offsets and a trailing Z are kept
        /// according to the stored kind.
        /// </summary>
        private static DateTime? ParseUtc(string value)
        {
            DateTime parsed;
            return DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out parsed)
                ? (DateTime?)parsed
                : null;
        }

        /// <summary>
        /// Each entry is one line: a local timestamp with offset, the kind in brackets, then the
        /// message.
        /// </summary>
        private static void AppendLog(string kind, string message)
        {
            try
            {
                File.AppendAllText(
                    AppPaths.NetworkSyncLogPath,
                    DateTime.Now.ToString("O") +
                    " [" + kind + "] " +
                    (message ?? string.Empty) +
                    Environment.NewLine,
                    Encoding.UTF8);
            }
            catch
            {
            }
        }
    }
}
