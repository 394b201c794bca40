/*
 * Keeps a local SQLite outbox of entity-change events and the push status around it. Enqueue
 * writes each change once, keyed by a dedupe key, and fills in the envelope fields: event type,
 * contract name and version, store id and payload hash. GetPendingBatch and GetRecent read rows
 * back through the shared ReadEvent mapper. GetPendingHighWatermark and MarkSnapshotDelivered are
 * meant to be called as a pair, so that rows queued after the watermark was read stay pending.
 * RecordPushAttempt writes the outcome to sync_state and sync_log, and ValidateLocalQueue rejects
 * a queue that holds any malformed envelope.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data;

public sealed class SyncRepository
{
    /// <summary>
    /// Validates its arguments and builds the envelope before it opens a connection, so bad input
    /// fails without touching the database. It returns the outbox row id, and a repeated call for
    /// the same entity, operation and revision returns the id of the row already stored.
    /// </summary>
    public long Enqueue(string entityType, string entityGlobalId, string operation, long revision, string payloadJson, string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(entityType)) throw new ArgumentException("Entity type is required.", nameof(entityType));
        if (!Guid.TryParse(entityGlobalId, out _)) throw new ArgumentException("Entity GlobalId must be a GUID.", nameof(entityGlobalId));
        // The normalized operation is used for the event type, the generated payload, the dedupe
        // key and the stored column, so all four agree even when callers spell the operation
        // differently.
        var insertOperation = SyncProtocol.NormalizeOperation(operation);
        if (revision < 1) throw new ArgumentOutOfRangeException(nameof(revision));
        // This is an empty string when no live Store identity exists, and in that case
        // store_global_id is stored as NULL.
        var storeGlobalId = GetDefaultStoreGlobalId();
        var eventType = SyncProtocol.EventType(entityType, insertOperation);
        // A caller-supplied payload is stored unchanged, and the hash is computed over exactly the
        // text stored so that ValidateLocalQueue can recompute it.
        var envelopePayload = string.IsNullOrWhiteSpace(payloadJson)
            ? SyncProtocol.BuildPayloadJson(entityType, entityGlobalId, insertOperation, revision, storeGlobalId, deviceId)
            : payloadJson;
        var dedupe = SyncProtocol.BuildDedupeKey(entityType, entityGlobalId, insertOperation, revision);
        using var c = Database.OpenConnection();
        using var tx = Database.BeginWriteTransaction(c);
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // INSERT OR IGNORE skips the row on a constraint conflict, and the SELECT then reads the
        // id by dedupe key either way. A retried enqueue therefore gets back the original row
        // instead of an error or a second event.
        cmd.CommandText = @"
INSERT OR IGNORE INTO sync_outbox(
    event_id,device_id,entity_type,entity_global_id,operation,revision,payload_json,occurred_at,status,attempt_count,
    event_type,contract_name,contract_version,store_global_id,payload_sha256,dedupe_key)
VALUES(@event,@device,@type,@global,@operation,@revision,@payload,@at,'Pending',0,
       @eventType,@contract,@contractVersion,@store,@hash,@dedupe);
SELECT id FROM sync_outbox WHERE dedupe_key=@dedupe LIMIT 1;";
        // Each new row gets a fresh event id. When the insert is ignored this id is discarded and
        // the stored row keeps its first one.
        cmd.Parameters.AddWithValue("@event", Guid.NewGuid().ToString("D"));
        cmd.Parameters.AddWithValue("@device", string.IsNullOrWhiteSpace(deviceId) ? DBNull.Value : deviceId.Trim());
        cmd.Parameters.AddWithValue("@type", entityType.Trim());
        cmd.Parameters.AddWithValue("@global", entityGlobalId.Trim());
        cmd.Parameters.AddWithValue("@operation", insertOperation);
        cmd.Parameters.AddWithValue("@revision", revision);
        cmd.Parameters.AddWithValue("@payload", envelopePayload);
        // Timestamps are stored as round-trip "O" UTC strings, which have a fixed width, so the
        // SQL comparisons with next_attempt_at order them correctly as text.
        cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("@eventType", eventType);
        // The contract name and version must match the values ValidateLocalQueue checks for, or
        // every row written here will fail validation.
        cmd.Parameters.AddWithValue("@contract", "norvafen.entity-change");
        cmd.Parameters.AddWithValue("@contractVersion", 1);
        cmd.Parameters.AddWithValue("@store", string.IsNullOrWhiteSpace(storeGlobalId) ? DBNull.Value : storeGlobalId);
        cmd.Parameters.AddWithValue("@hash", SyncProtocol.Sha256Hex(envelopePayload));
        cmd.Parameters.AddWithValue("@dedupe", dedupe);
        var result = Convert.ToInt64(cmd.ExecuteScalar());
        tx.Commit();
        return result;
    }

    /// <summary>
    /// SUM over an empty table yields NULL rather than 0. SafeInt turns those NULLs into zeros, so
    /// an empty outbox gives Total 0 with every status count 0.
    /// </summary>
    public SyncOutboxStats GetStats()
    {
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"
SELECT COUNT(*),
       SUM(CASE WHEN status='Pending' THEN 1 ELSE 0 END),
       SUM(CASE WHEN status='Sending' THEN 1 ELSE 0 END),
       SUM(CASE WHEN status='Retry' THEN 1 ELSE 0 END),
       SUM(CASE WHEN status='Sent' THEN 1 ELSE 0 END),
       SUM(CASE WHEN status='Failed' THEN 1 ELSE 0 END)
FROM sync_outbox;";
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return new SyncOutboxStats();
        return new SyncOutboxStats { Total = SafeInt(r,0), Pending = SafeInt(r,1), Sending = SafeInt(r,2), Retry = SafeInt(r,3), Sent = SafeInt(r,4), Failed = SafeInt(r,5) };
    }

    /// <summary>
    /// Returns the oldest sendable rows first: Pending or Retry rows whose retry time is unset or
    /// already due.
    /// </summary>
    public List<SyncOutboxEvent> GetPendingBatch(int limit = 100)
    {
        // The limit is clamped to 1..1000, so 0 becomes 1 and 5000 becomes 1000.
        if (limit < 1) limit = 1; if (limit > 1000) limit = 1000;
        using var c = Database.OpenConnection(); using var cmd = c.CreateCommand();
        cmd.CommandText = @"
SELECT id,event_id,device_id,store_global_id,event_type,entity_type,entity_global_id,operation,revision,
       contract_name,contract_version,payload_json,payload_sha256,dedupe_key,occurred_at,status,attempt_count
FROM sync_outbox
WHERE status IN ('Pending','Retry')
  AND (next_attempt_at IS NULL OR next_attempt_at<=@now)
ORDER BY id
LIMIT @limit;";
        cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("@limit", limit);
        var list = new List<SyncOutboxEvent>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadEvent(r));
        return list;
    }

    public List<SyncOutboxEvent> GetRecent(int limit = 20)
    {
        // The recent-history view is clamped to 1..200 rows and lists the newest first.
        if (limit < 1) limit = 1; if (limit > 200) limit = 200;
        using var c = Database.OpenConnection(); using var cmd = c.CreateCommand();
        cmd.CommandText = @"
SELECT id,event_id,device_id,store_global_id,event_type,entity_type,entity_global_id,operation,revision,
       contract_name,contract_version,payload_json,payload_sha256,dedupe_key,occurred_at,status,attempt_count
FROM sync_outbox ORDER BY id DESC LIMIT @limit;";
        cmd.Parameters.AddWithValue("@limit", limit);
        var list = new List<SyncOutboxEvent>(); using var r = cmd.ExecuteReader(); while (r.Read()) list.Add(ReadEvent(r)); return list;
    }


    /// <summary>
    /// Returns 0 when nothing is pending, and MarkSnapshotDelivered treats 0 as a no-op.
    /// </summary>
    public long GetPendingHighWatermark()
    {
        using var c = Database.OpenConnection(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(MAX(id),0) FROM sync_outbox WHERE status IN ('Pending','Retry');";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Marks as Sent only the Pending or Retry rows with id at or below the watermark. Example:
    /// with a watermark of 40, a row 41 enqueued during the push stays Pending for the next run.
    /// Each marked row's attempt count goes up by one.
    /// </summary>
    public int MarkSnapshotDelivered(long highWatermark)
    {
        if (highWatermark <= 0) return 0;
        using var c = Database.OpenConnection(); using var tx = Database.BeginWriteTransaction(c); using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
UPDATE sync_outbox
SET status='Sent', sent_at=@now, next_attempt_at=NULL, last_error=NULL, attempt_count=attempt_count+1
WHERE id<=@high AND status IN ('Pending','Retry');";
        cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("@high", highWatermark);
        var n = cmd.ExecuteNonQuery();
        tx.Commit();
        return n;
    }

    public void RecordPushAttempt(bool success, string message)
    {
        var now = DateTime.UtcNow.ToString("O");
        using var c = Database.OpenConnection(); using var tx = Database.BeginWriteTransaction(c); using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Both statements run in one command and one transaction, so the state row and the log
        // line are written together. The UPDATE touches only the 'default' scope row and changes
        // nothing if that row is absent, while the log insert still happens.
        cmd.CommandText = success
            ? @"UPDATE sync_state SET last_push_at=@now, last_success_at=@now, last_error=NULL, updated_at=@now WHERE scope_key='default';
INSERT INTO sync_log(direction,level,message,created_at) VALUES('Push','Info',@message,@now);"
            : @"UPDATE sync_state SET last_error=@message, updated_at=@now WHERE scope_key='default';
INSERT INTO sync_log(direction,level,message,created_at) VALUES('Push','Error',@message,@now);";
        cmd.Parameters.AddWithValue("@now", now);
        cmd.Parameters.AddWithValue("@message", message ?? string.Empty);
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Throws when any row has a missing id, event type or hash, a revision below 1, a contract
    /// other than the one Enqueue writes, or a hash that no longer matches its payload.
    /// </summary>
    public void ValidateLocalQueue()
    {
        using var c = Database.OpenConnection(); using var cmd = c.CreateCommand();
        // The query depends on a norvafen_sha256 SQL function being available on the opened
        // connection. The hashes are compared lowercased, so hex case does not matter.
        cmd.CommandText = @"
SELECT COUNT(*)
FROM sync_outbox
WHERE event_id IS NULL OR event_id=''
   OR entity_global_id IS NULL OR entity_global_id=''
   OR revision<1
   OR contract_name<>@contract
   OR contract_version<>@version
   OR event_type IS NULL OR event_type=''
   OR payload_sha256 IS NULL OR payload_sha256=''
   OR lower(payload_sha256)<>lower(norvafen_sha256(payload_json));";
        cmd.Parameters.AddWithValue("@contract", "norvafen.entity-change");
        cmd.Parameters.AddWithValue("@version", 1);
        var invalid = Convert.ToInt64(cmd.ExecuteScalar());
        if (invalid != 0)
            throw new InvalidOperationException("SyncOutbox має " + invalid + " невалідних event envelope записів.");
    }

    /// <summary>
    /// Picks the lowest local_id among the non-deleted Store identities. Convert.ToString turns a
    /// missing row into an empty string.
    /// </summary>
    private string GetDefaultStoreGlobalId()
    {
        using var c = Database.OpenConnection(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT global_id FROM sync_entity_identity WHERE entity_type='Store' AND deleted_at IS NULL ORDER BY local_id LIMIT 1;";
        return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// The column ordinals here must match the SELECT lists in GetPendingBatch and GetRecent. An
    /// occurred_at value that is missing or cannot be parsed becomes DateTime.MinValue.
    /// </summary>
    private static SyncOutboxEvent ReadEvent(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0), EventId = Text(reader,1), DeviceId = Text(reader,2), StoreGlobalId = Text(reader,3),
        EventType = Text(reader,4), EntityType = Text(reader,5), EntityGlobalId = Text(reader,6), Operation = Text(reader,7),
        Revision = reader.GetInt64(8), ContractName = Text(reader,9), ContractVersion = reader.GetInt32(10),
        PayloadJson = Text(reader,11), PayloadSha256 = Text(reader,12), DedupeKey = Text(reader,13),
        OccurredAtUtc = DateTime.TryParse(reader.IsDBNull(14)?string.Empty:reader.GetString(14), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)?t:DateTime.MinValue,
        Status = Text(reader,15), AttemptCount = reader.GetInt32(16)
    };

    private static string Text(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? string.Empty : reader.GetString(index);
    /// <summary>
    /// Convert.ToInt32 accepts the Int64 that SQLite returns for COUNT and SUM.
    /// </summary>
    private static int SafeInt(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? 0 : Convert.ToInt32(reader.GetValue(index));
}
