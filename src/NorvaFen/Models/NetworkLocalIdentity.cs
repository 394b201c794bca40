/*
 * Property bags for local network sync state. The snapshot holds company, store and device
 * identity, sync settings, and outbox and inbox counters; a device identity record and the outcome
 * of one sync run sit alongside it. No member has behaviour, so agreement between OutboxTotalCount
 * and its per-state counts rests entirely on the code that fills them.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class NetworkIdentitySnapshot
    {
        public string CompanyName { get; set; }
        public long CompanyLocalId { get; set; }
        public string CompanyGlobalId { get; set; }
        public string StoreName { get; set; }
        public long StoreLocalId { get; set; }
        public string StoreGlobalId { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public bool SyncEnabled { get; set; }
        public string SyncMode { get; set; }
        public string SchemaVersion { get; set; }
        public int ProtocolVersion { get; set; }
        public string PayloadContract { get; set; }
        public bool OutboxCaptureEnabled { get; set; }
        public int IdentityCount { get; set; }
        public int OutboxTotalCount { get; set; }
        public int PendingOutboxCount { get; set; }
        public int RetryOutboxCount { get; set; }
        public int SentOutboxCount { get; set; }
        public int FailedOutboxCount { get; set; }
        public int InboxCount { get; set; }
        /// <summary>
        /// Null leaves the last push or pull time unset; the Utc suffix names the expected kind,
        /// which the DateTime type itself does not enforce.
        /// </summary>
        public DateTime? LastPushAtUtc { get; set; }
        public DateTime? LastPullAtUtc { get; set; }
        public string LastError { get; set; }
    }

    public sealed class DeviceIdentity
    {
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }

    public sealed class SyncRunResult
    {
        /// <summary>
        /// Plain result fields with no derived values; Pushed and Pulled are independent counts,
        /// and nothing ties them to Performed.
        /// </summary>
        public bool Performed { get; set; }
        public int Pushed { get; set; }
        public int Pulled { get; set; }
        public string Message { get; set; }
    }
}
