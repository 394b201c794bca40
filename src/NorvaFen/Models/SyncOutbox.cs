/*
 * Records for an outbound sync queue. Each event carries identity (event, device, store, entity),
 * a revision and a contract name and version. The JSON payload comes with its SHA-256 and a dedupe
 * key, and the event has a delivery status with an attempt count. The stats hold the number of
 * events in each delivery state for monitoring.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class SyncOutboxEvent
    {
        public long Id { get; set; }
        public string EventId { get; set; }
        public string DeviceId { get; set; }
        public string StoreGlobalId { get; set; }
        public string EventType { get; set; }
        public string EntityType { get; set; }
        public string EntityGlobalId { get; set; }
        public string Operation { get; set; }
        public long Revision { get; set; }
        public string ContractName { get; set; }
        public int ContractVersion { get; set; }
        public string PayloadJson { get; set; }
        /// <summary>
        /// Stored next to the payload so the content can be checked against the recorded hash.
        /// </summary>
        public string PayloadSha256 { get; set; }
        public string DedupeKey { get; set; }
        public DateTime OccurredAtUtc { get; set; }
        public string Status { get; set; }
        public int AttemptCount { get; set; }
    }

    public sealed class SyncOutboxStats
    {
        public int Total { get; set; }
        public int Pending { get; set; }
        public int Sending { get; set; }
        public int Retry { get; set; }
        public int Sent { get; set; }
        /// <summary>
        /// Total is stored separately, not summed from the other counters.
        /// </summary>
        public int Failed { get; set; }
    }
}
