/*
 * Keeps a SQLite-backed queue of fiscal receipts for sales and returns, plus a table linking
 * provider fiscal shifts to local cash shifts. A document is queued inside the caller's own
 * transaction with a request id that stays fixed for every later retry. A sender loop reads
 * eligible rows from GetProcessableReceipts and flips a row to 'Sending' with BeginAttempt. It
 * then settles the row through MarkRemoteState, MarkRetry, MarkError or MarkNeedsReview.
 * RecoverAfterProcessRestart repairs rows left mid-send and flags rows it cannot process. Apart
 * from the static enqueue helpers, which use the caller's connection and transaction, each method
 * opens its own connection through Database.OpenConnection.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Receipt status moves through 'Pending', 'Sending', 'Retry', 'Created', 'Done', 'Error' and
    /// 'NeedsReview'; every query filters on the single provider value written by the inserts.
    /// </summary>
    public sealed class FiscalRepository
    {
        /// <summary>
        /// Column order here is the ordinal contract for ReadReceipt (0 = id … 19 =
        /// local_cash_shift_id), so adding or reordering a column means updating both. Callers
        /// append their own WHERE, ORDER BY and LIMIT clauses.
        /// </summary>
        private const string ReceiptSelect = @"
SELECT id,provider,document_type,sale_id,return_id,provider_shift_id,provider_receipt_id,
       fiscal_code,fiscal_date,request_id,status,request_json,response_json,attempt_count,last_error,
       created_at,updated_at,next_attempt_at,fiscalized_at,local_cash_shift_id
FROM fiscal_receipts";

        /// <summary>
        /// Creates or refreshes the shift row for status.ShiftId. When a local cash shift id is
        /// given, it also links receipts of that provider shift that have no local shift yet. Both
        /// writes share one transaction.
        /// </summary>
        public void UpsertShift(CheckBoxConnectionStatus status, long? localCashShiftId = null)
        {
            // A null status or a blank shift id makes this a silent no-op, so callers get no
            // signal that nothing was stored.
            if (status == null || string.IsNullOrWhiteSpace(status.ShiftId)) return;
            if (localCashShiftId.HasValue)
            {
                // Example: provider shift "S1" already linked to local shift 7. A call with local
                // id 9 throws; a call with 7, or against an unlinked row, continues. Without a
                // local id this check is skipped entirely.
                var existingByProvider = GetShiftByProviderId(status.ShiftId);
                if (existingByProvider != null && existingByProvider.LocalCashShiftId.HasValue
                    && existingByProvider.LocalCashShiftId.Value != localCashShiftId.Value)
                    throw new InvalidOperationException("Фіскальна зміна " + status.ShiftId
                        + " уже прив'язана до локальної зміни #"
                        + existingByProvider.LocalCashShiftId.Value + ".");
            }
            // All timestamps are stored as UTC round-trip ("o") strings, so SQL comparisons such
            // as created_at>=@opened and next_attempt_at<=@now work as plain text ordering.
            string now = DateTime.UtcNow.ToString("o");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = c.BeginTransaction())
            {
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // ON CONFLICT on (provider, provider_shift_id) requires a unique constraint on
                    // those columns. On update, an existing local link is never replaced, and an
                    // empty fiscal number keeps the stored one. opened_at and closed_at are
                    // stamped only the first time the status (case-insensitive) becomes OPENED or
                    // CLOSED. Example: an existing row with opened_at set receives 'opened' again,
                    // and opened_at stays unchanged.
                    cmd.CommandText = @"
INSERT INTO fiscal_shifts(provider, local_cash_shift_id, provider_shift_id, status, serial,
                          cash_register_fiscal_number, opened_at, closed_at, response_json, created_at, updated_at)
VALUES('Checkbox', @local, @id, @status, NULL, @fiscal,
       CASE WHEN UPPER(@status)='OPENED' THEN @now ELSE NULL END,
       CASE WHEN UPPER(@status)='CLOSED' THEN @now ELSE NULL END,
       NULL, @now, @now)
ON CONFLICT(provider, provider_shift_id) DO UPDATE SET
    local_cash_shift_id=COALESCE(fiscal_shifts.local_cash_shift_id, excluded.local_cash_shift_id),
    status=excluded.status,
    cash_register_fiscal_number=COALESCE(NULLIF(excluded.cash_register_fiscal_number,''), fiscal_shifts.cash_register_fiscal_number),
    opened_at=CASE WHEN UPPER(excluded.status)='OPENED' THEN COALESCE(fiscal_shifts.opened_at, excluded.updated_at) ELSE fiscal_shifts.opened_at END,
    closed_at=CASE WHEN UPPER(excluded.status)='CLOSED' THEN COALESCE(fiscal_shifts.closed_at, excluded.updated_at) ELSE fiscal_shifts.closed_at END,
    updated_at=excluded.updated_at;";
                    cmd.Parameters.AddWithValue("@local", localCashShiftId ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", status.ShiftId.Trim());
                    // A blank status is stored as 'UNKNOWN'. That matches neither CASE branch, so
                    // neither timestamp is set.
                    cmd.Parameters.AddWithValue("@status", string.IsNullOrWhiteSpace(status.ShiftStatus) ? "UNKNOWN" : status.ShiftStatus.Trim());
                    // On insert an empty string is stored as-is. On update, NULLIF turns '' into
                    // NULL so COALESCE falls back to the stored number.
                    cmd.Parameters.AddWithValue("@fiscal", status.CashRegisterFiscalNumber ?? string.Empty);
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.ExecuteNonQuery();
                }
                if (localCashShiftId.HasValue)
                {
                    using (SqliteCommand cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // Only receipts with no local shift get the link, so receipts already tied
                        // to another local shift are left alone.
                        cmd.CommandText = @"UPDATE fiscal_receipts
SET local_cash_shift_id=COALESCE(local_cash_shift_id,@local),updated_at=@now
WHERE provider='Checkbox' AND provider_shift_id=@provider AND local_cash_shift_id IS NULL;";
                        cmd.Parameters.AddWithValue("@local", localCashShiftId.Value);
                        cmd.Parameters.AddWithValue("@provider", status.ShiftId.Trim());
                        cmd.Parameters.AddWithValue("@now", now);
                        cmd.ExecuteNonQuery();
                    }
                }
                // If either statement throws, the transaction is disposed without Commit. The
                // shift upsert and the receipt backfill are then rolled back together.
                tx.Commit();
            }
        }

        /// <summary>
        /// Non-positive ids return null without touching the database. If several shift rows point
        /// at the same local shift, the one with the highest id wins.
        /// </summary>
        public FiscalShiftLinkRecord GetShiftForLocalCashShift(long localCashShiftId)
        {
            if (localCashShiftId <= 0) return null;
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // COALESCE turns a NULL fiscal number into '', because ReadShift reads ordinal 4
                // with GetString and no null check.
                cmd.CommandText = @"SELECT id,local_cash_shift_id,provider_shift_id,status,COALESCE(cash_register_fiscal_number,''),opened_at,closed_at,updated_at
FROM fiscal_shifts WHERE provider='Checkbox' AND local_cash_shift_id=@local ORDER BY id DESC LIMIT 1;";
                cmd.Parameters.AddWithValue("@local", localCashShiftId);
                using (SqliteDataReader r = cmd.ExecuteReader()) return r.Read() ? ReadShift(r) : null;
            }
        }

        /// <summary>
        /// The id is trimmed to match how UpsertShift stores it. With LIMIT 1, at most one row is
        /// read.
        /// </summary>
        public FiscalShiftLinkRecord GetShiftByProviderId(string providerShiftId)
        {
            if (string.IsNullOrWhiteSpace(providerShiftId)) return null;
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = @"SELECT id,local_cash_shift_id,provider_shift_id,status,COALESCE(cash_register_fiscal_number,''),opened_at,closed_at,updated_at
FROM fiscal_shifts WHERE provider='Checkbox' AND provider_shift_id=@provider LIMIT 1;";
                cmd.Parameters.AddWithValue("@provider", providerShiftId.Trim());
                using (SqliteDataReader r = cmd.ExecuteReader()) return r.Read() ? ReadShift(r) : null;
            }
        }

        /// <summary>
        /// Counts unfinished receipts that belong to a local shift: either linked to it directly,
        /// or unlinked but created at or after openedAt for a sale or return on the same cash
        /// register. Total covers every non-'Done' row. Pending groups 'Pending', 'Sending',
        /// 'Retry' and 'Created'. Example: two Retry rows and one Error row give Total 3, Pending
        /// 2, Errors 1, NeedsReview 0.
        /// </summary>
        public FiscalShiftBlockingSummary GetBlockingSummaryForLocalShift(long localCashShiftId, long cashRegisterId, DateTime openedAt)
        {
            var result = new FiscalShiftBlockingSummary();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = @"SELECT
  COUNT(*),
  SUM(CASE WHEN fr.status IN ('Pending','Sending','Retry','Created') THEN 1 ELSE 0 END),
  SUM(CASE WHEN fr.status='Error' THEN 1 ELSE 0 END),
  SUM(CASE WHEN fr.status='NeedsReview' THEN 1 ELSE 0 END)
FROM fiscal_receipts fr
LEFT JOIN sales s ON s.id=fr.sale_id
LEFT JOIN sale_returns r ON r.id=fr.return_id
WHERE fr.provider='Checkbox' AND fr.status<>'Done' AND (
    fr.local_cash_shift_id=@local OR
    (fr.local_cash_shift_id IS NULL AND fr.created_at>=@opened AND COALESCE(s.cash_register_id,r.cash_register_id)=@register)
);";
                cmd.Parameters.AddWithValue("@local", localCashShiftId);
                // openedAt is converted to UTC "o" text so it compares correctly with the stored
                // created_at strings.
                cmd.Parameters.AddWithValue("@opened", openedAt.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@register", cashRegisterId);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // With no matching rows, COUNT gives 0 but each SUM gives NULL. The
                        // IsDBNull checks map those NULLs to 0.
                        result.Total = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                        result.Pending = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
                        result.Errors = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));
                        result.NeedsReview = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Буферизує фіскалізацію в тій самій транзакції, що й фінальний запис POS. Тому локальні документи й
        /// фіскальна черга не можуть розсинхронізуватись, якщо процес завершиться між продажем і відповіддю Checkbox.
        /// requestId стабільний для всіх майбутніх повторів, щоб сервер і локальна база могли перевірити дублікат.
        /// </summary>
        public static string EnqueueSale(SqliteConnection connection, SqliteTransaction tx, long saleId, string requestId = null, string now = null)
        {
            // A sale is queued as document type 'SELL' with no return id. Enqueue decides whether
            // this is a first insert or a repeat.
            return Enqueue(connection, tx, "SELL", saleId, null, requestId, now);
        }

        /// <summary>
        /// Mirror of EnqueueSale: the row is typed 'RETURN' and keyed by return id, and the
        /// returned request id follows the same reuse rule.
        /// </summary>
        public static string EnqueueReturn(SqliteConnection connection, SqliteTransaction tx, long returnId, string requestId = null, string now = null)
        {
            return Enqueue(connection, tx, "RETURN", null, returnId, requestId, now);
        }

        /// <summary>
        /// Inserts a 'Pending' row and then reads back the stored request_id. Because of INSERT OR
        /// IGNORE, a conflicting insert is skipped and the SELECT returns the id saved the first
        /// time. Example: the first call stores G1; a later call that passes G2 is ignored and
        /// still returns G1.
        /// </summary>
        private static string Enqueue(SqliteConnection connection, SqliteTransaction tx, string documentType, long? saleId, long? returnId, string requestId, string now)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (tx == null) throw new ArgumentNullException(nameof(tx));
            // GetValueOrDefault turns a null id into 0. The call therefore fails only when neither
            // id is a positive number.
            if (saleId.GetValueOrDefault() <= 0 && returnId.GetValueOrDefault() <= 0)
                throw new ArgumentOutOfRangeException(saleId.HasValue ? nameof(saleId) : nameof(returnId));
            // A missing request id gets a new GUID in "D" format, which is the format
            // RecoverAfterProcessRestart later checks with Guid.TryParse.
            requestId = string.IsNullOrWhiteSpace(requestId) ? Guid.NewGuid().ToString("D") : requestId.Trim();
            now = string.IsNullOrWhiteSpace(now) ? DateTime.UtcNow.ToString("o") : now;
            // The local shift link is resolved at enqueue time from the document's cash register.
            // It stays NULL if no shift is open, and UpsertShift or MarkRemoteState can fill it
            // later.
            long? localShiftId = ResolveOpenLocalShift(connection, tx, saleId, returnId);
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // next_attempt_at is set to the creation time, so the row is eligible for
                // GetProcessableReceipts straight after commit.
                cmd.CommandText = @"
INSERT OR IGNORE INTO fiscal_receipts(provider,document_type,sale_id,return_id,local_cash_shift_id,request_id,status,attempt_count,created_at,updated_at,next_attempt_at)
VALUES('Checkbox',@type,@sale,@ret,@local,@request,'Pending',0,@now,@now,@now);";
                cmd.Parameters.AddWithValue("@type", documentType);
                cmd.Parameters.AddWithValue("@sale", saleId.HasValue ? (object)saleId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@ret", returnId.HasValue ? (object)returnId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@local", localShiftId.HasValue ? (object)localShiftId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@request", requestId);
                cmd.Parameters.AddWithValue("@now", now);
                cmd.ExecuteNonQuery();
            }
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = saleId.HasValue
                    ? "SELECT request_id FROM fiscal_receipts WHERE provider='Checkbox' AND sale_id=@id LIMIT 1;"
                    : "SELECT request_id FROM fiscal_receipts WHERE provider='Checkbox' AND return_id=@id LIMIT 1;";
                cmd.Parameters.AddWithValue("@id", saleId ?? returnId ?? 0);
                // ExecuteScalar returns null when no row matches, and Convert.ToString(null) gives
                // "". That triggers the fallback to the request id just used.
                string existing = Convert.ToString(cmd.ExecuteScalar());
                return string.IsNullOrWhiteSpace(existing) ? requestId : existing;
            }
        }

        /// <summary>
        /// Each method runs its own short transaction, commits, then reads the row back on a
        /// separate connection. Repeated calls reuse the existing queued row.
        /// </summary>
        public FiscalReceiptRecord EnsureSaleQueued(long saleId) { using (var c=Database.OpenConnection()) using (var tx=c.BeginTransaction()) { EnqueueSale(c,tx,saleId,null,null); tx.Commit(); } return GetForSale(saleId); }
        public FiscalReceiptRecord EnsureReturnQueued(long returnId) { using (var c=Database.OpenConnection()) using (var tx=c.BeginTransaction()) { EnqueueReturn(c,tx,returnId,null,null); tx.Commit(); } return GetForReturn(returnId); }
        public FiscalReceiptRecord GetForSale(long saleId) { return GetOne("sale_id", saleId); }
        public FiscalReceiptRecord GetForReturn(long returnId) { return GetOne("return_id", returnId); }
        /// <summary>
        /// column is concatenated into the SQL text. It is only ever given the literals "sale_id"
        /// or "return_id" by GetForSale and GetForReturn.
        /// </summary>
        private FiscalReceiptRecord GetOne(string column, long id)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = ReceiptSelect + " WHERE provider='Checkbox' AND " + column + "=@id LIMIT 1;";
                cmd.Parameters.AddWithValue("@id", id);
                using (SqliteDataReader reader = cmd.ExecuteReader()) return reader.Read() ? ReadReceipt(reader) : null;
            }
        }


        /// <summary>
        /// Four fixes run in one transaction: interrupted 'Sending' rows become 'Retry'; 'Created'
        /// rows are made due now; rows without a usable local document become 'NeedsReview'; shift
        /// status mismatches are counted. Order matters: an orphan that was 'Sending' first becomes
        /// 'Retry' and then 'NeedsReview', and the third update replaces its last_error. Request
        /// ids are checked after commit.
        /// </summary>
        public FiscalStartupRecoverySummary RecoverAfterProcessRestart()
        {
            var result=new FiscalStartupRecoverySummary();
            string now=DateTime.UtcNow.ToString("o");
            using(SqliteConnection c=Database.OpenConnection())
            using(SqliteTransaction tx=c.BeginTransaction())
            {
                using(SqliteCommand cmd=c.CreateCommand())
                {
                    cmd.Transaction=tx;
                    // Existing error text is kept and the restart note is appended with a ' | '
                    // separator. next_attempt_at=@now makes these rows immediately due again.
                    cmd.CommandText=@"UPDATE fiscal_receipts
SET status='Retry',
    last_error=CASE
      WHEN last_error IS NULL OR TRIM(last_error)='' THEN 'NorvaFen було перезапущено під час фіскальної операції. Перед повторною відправкою документ буде перевірено в Checkbox за тим самим request_id.'
      ELSE last_error || ' | NorvaFen перезапущено під час відправлення; виконується безпечна дозвірка за тим самим request_id.' END,
    next_attempt_at=@now, updated_at=@now
WHERE provider='Checkbox' AND status='Sending';";
                    // ExecuteNonQuery returns the number of rows changed, and that count is what
                    // each summary field records.
                    cmd.Parameters.AddWithValue("@now",now); result.InterruptedSendingReset=cmd.ExecuteNonQuery();
                }
                using(SqliteCommand cmd=c.CreateCommand())
                {
                    cmd.Transaction=tx;
                    cmd.CommandText=@"UPDATE fiscal_receipts
SET next_attempt_at=@now, updated_at=@now
WHERE provider='Checkbox' AND status='Created' AND (next_attempt_at IS NULL OR next_attempt_at>@now);";
                    cmd.Parameters.AddWithValue("@now",now); result.CreatedWakeups=cmd.ExecuteNonQuery();
                }
                using(SqliteCommand cmd=c.CreateCommand())
                {
                    cmd.Transaction=tx;
                    // Unknown document types are caught here too. next_attempt_at is cleared, and
                    // these rows fall outside GetProcessableReceipts' status filter.
                    cmd.CommandText=@"UPDATE fiscal_receipts
SET status='NeedsReview', next_attempt_at=NULL, updated_at=@now,
    last_error='Локальний документ для цього фіскального запису не знайдено. Автоматична відправка заблокована.'
WHERE provider='Checkbox' AND status<>'Done' AND (
    (document_type='SELL' AND (sale_id IS NULL OR NOT EXISTS(SELECT 1 FROM sales s WHERE s.id=fiscal_receipts.sale_id))) OR
    (document_type='RETURN' AND (return_id IS NULL OR NOT EXISTS(SELECT 1 FROM sale_returns r WHERE r.id=fiscal_receipts.return_id))) OR
    document_type NOT IN ('SELL','RETURN')
);";
                    cmd.Parameters.AddWithValue("@now",now); result.OrphansMarkedForReview=cmd.ExecuteNonQuery();
                }
                using(SqliteCommand cmd=c.CreateCommand())
                {
                    cmd.Transaction=tx;
                    // Mismatches are only counted: a local shift that is Open against a provider
                    // CLOSED, or a local shift that is Closed against an open-like provider state.
                    // No row is changed. Provider shifts with no local link drop out of the inner
                    // JOIN.
                    cmd.CommandText=@"SELECT COUNT(*)
FROM fiscal_shifts fs
JOIN cash_shifts cs ON cs.id=fs.local_cash_shift_id
WHERE fs.provider='Checkbox' AND (
   (cs.status='Open' AND UPPER(fs.status)='CLOSED') OR
   (cs.status='Closed' AND UPPER(fs.status) IN ('OPENED','OPENING','CREATED','CLOSING'))
);";
                    result.ShiftMismatchesDetected=Convert.ToInt32(cmd.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture);
                }
                tx.Commit();
            }
            // Only the first 2000 non-'Done' rows, in GetRecoveryItems order (NeedsReview first),
            // are checked in one run.
            foreach(var item in GetRecoveryItems(2000))
            {
                Guid requestId;
                if(!Guid.TryParse(item.RequestId,out requestId))
                {
                    // Each bad id triggers a separate update on its own connection, outside the
                    // transaction above.
                    MarkNeedsReview(item.Id,"Некоректний request_id фіскального документа. Автоматичне повторення заблоковане, щоб не створити дублікат.");
                    result.InvalidRequestIdsMarkedForReview++;
                }
            }
            return result;
        }

        /// <summary>
        /// Picks due work, oldest first. That means Pending, Retry and Created rows whose
        /// next_attempt_at is NULL or past, plus 'Sending' rows whose last update is at least two
        /// minutes old. Rows missing the document id for their type are excluded. The limit is
        /// clamped to 1–50: 0 becomes 1 and 100 becomes 50.
        /// </summary>
        public List<FiscalReceiptRecord> GetProcessableReceipts(int limit = 5)
        {
            var result = new List<FiscalReceiptRecord>();
            // A row that has sat in 'Sending' past this cutoff is picked again. This depends on
            // BeginAttempt refreshing updated_at when the send starts.
            string now=DateTime.UtcNow.ToString("o"), stale=DateTime.UtcNow.AddMinutes(-2).ToString("o");
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = ReceiptSelect + @"
WHERE provider='Checkbox'
  AND document_type IN ('SELL','RETURN')
  AND ((document_type='SELL' AND sale_id IS NOT NULL) OR (document_type='RETURN' AND return_id IS NOT NULL))
  AND (status IN ('Pending','Retry','Created') OR (status='Sending' AND updated_at<=@stale))
  AND (next_attempt_at IS NULL OR next_attempt_at<=@now)
ORDER BY created_at,id LIMIT @limit;";
                cmd.Parameters.AddWithValue("@now",now); cmd.Parameters.AddWithValue("@stale",stale); cmd.Parameters.AddWithValue("@limit",Math.Max(1,Math.Min(50,limit)));
                using(var reader=cmd.ExecuteReader()) while(reader.Read()) result.Add(ReadReceipt(reader));
            }
            return result;
        }

        /// <summary>
        /// Unfinished rows are listed for attention, NeedsReview first, then Error, then Retry,
        /// then everything else. The newest updates come first within each group. The limit is
        /// clamped to 1–2000.
        /// </summary>
        public List<FiscalReceiptRecord> GetRecoveryItems(int limit = 300)
        {
            var result=new List<FiscalReceiptRecord>();
            using(SqliteConnection c=Database.OpenConnection())
            using(SqliteCommand cmd=c.CreateCommand())
            {
                cmd.CommandText=ReceiptSelect+@"
WHERE provider='Checkbox' AND status<>'Done'
ORDER BY CASE status WHEN 'NeedsReview' THEN 0 WHEN 'Error' THEN 1 WHEN 'Retry' THEN 2 ELSE 3 END, updated_at DESC
LIMIT @limit;";
                cmd.Parameters.AddWithValue("@limit",Math.Max(1,Math.Min(2000,limit)));
                using(var reader=cmd.ExecuteReader()) while(reader.Read()) result.Add(ReadReceipt(reader));
            }
            return result;
        }

        /// <summary>
        /// Lists receipts in every status, newest created first, with ties broken by higher id. The
        /// limit is clamped to 1–500.
        /// </summary>
        public List<FiscalReceiptRecord> GetRecentReceipts(int limit = 25)
        {
            var result=new List<FiscalReceiptRecord>();
            using(SqliteConnection c=Database.OpenConnection())
            using(SqliteCommand cmd=c.CreateCommand())
            {
                cmd.CommandText=ReceiptSelect+@"
WHERE provider='Checkbox'
ORDER BY created_at DESC,id DESC
LIMIT @limit;";
                cmd.Parameters.AddWithValue("@limit",Math.Max(1,Math.Min(500,limit)));
                using(var reader=cmd.ExecuteReader()) while(reader.Read()) result.Add(ReadReceipt(reader));
            }
            return result;
        }

        public void SaveRequest(long fiscalReceiptId, string requestJson)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "UPDATE fiscal_receipts SET request_json=@json,updated_at=@now WHERE id=@id;";
                // Blank JSON is stored as NULL. HasRemoteAttempt counts a non-NULL request_json as
                // evidence of a send.
                cmd.Parameters.AddWithValue("@json", string.IsNullOrWhiteSpace(requestJson) ? (object)DBNull.Value : requestJson);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@id", fiscalReceiptId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marks the row 'Sending', bumps attempt_count, and clears the error and due time. It then
        /// reads the new count within the same transaction, so the value returned reflects this
        /// increment; MarkRetry's delay is based on such a count. For an unknown id nothing is
        /// updated, ExecuteScalar returns null, and Convert.ToInt32 yields 0.
        /// </summary>
        public int BeginAttempt(long fiscalReceiptId)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteTransaction tx = c.BeginTransaction())
            {
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"UPDATE fiscal_receipts SET status='Sending',attempt_count=attempt_count+1,last_error=NULL,next_attempt_at=NULL,updated_at=@now WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@id", fiscalReceiptId);
                    cmd.ExecuteNonQuery();
                }
                int attempt;
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT attempt_count FROM fiscal_receipts WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@id", fiscalReceiptId);
                    attempt = Convert.ToInt32(cmd.ExecuteScalar());
                }
                tx.Commit();
                return attempt;
            }
        }

        public void MarkRemoteState(long fiscalReceiptId, CheckBoxReceiptStatus remote)
        {
            if (remote == null) throw new ArgumentNullException(nameof(remote));
            string normalized = (remote.Status ?? string.Empty).Trim().ToUpperInvariant();
            // Only DONE and ERROR map directly, ignoring case and surrounding spaces. Anything
            // else, including an empty status, becomes 'Created' and is polled again. Example: "
            // done " → 'Done'; "PENDING" → 'Created'.
            string localStatus = normalized == "DONE" ? "Done" : normalized == "ERROR" ? "Error" : "Created";
            DateTime now = DateTime.UtcNow;
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // Shift id, receipt id and fiscal code overwrite stored values only when
                // non-empty, and fiscal_date only when present. response_json is always replaced,
                // even by NULL. A missing local shift is looked up through fiscal_shifts.
                // last_error survives only for 'Error', with a fixed fallback message.
                // fiscalized_at is stamped once.
                cmd.CommandText = @"
UPDATE fiscal_receipts SET status=@status,
 provider_shift_id=COALESCE(NULLIF(@shift,''),provider_shift_id),
 local_cash_shift_id=COALESCE(local_cash_shift_id,(SELECT fs.local_cash_shift_id FROM fiscal_shifts fs WHERE fs.provider='Checkbox' AND fs.provider_shift_id=NULLIF(@shift,'') LIMIT 1)),
 provider_receipt_id=COALESCE(NULLIF(@receipt,''),provider_receipt_id),
 fiscal_code=COALESCE(NULLIF(@code,''),fiscal_code), fiscal_date=COALESCE(@fiscalDate,fiscal_date),
 response_json=@response,
 last_error=CASE WHEN @status='Error' THEN COALESCE(NULLIF(@remoteError,''),last_error,'Checkbox повернув статус ERROR') ELSE NULL END,
 next_attempt_at=CASE WHEN @status='Created' THEN @next ELSE NULL END,
 fiscalized_at=CASE WHEN @status='Done' THEN COALESCE(fiscalized_at,@now) ELSE fiscalized_at END,
 updated_at=@now WHERE id=@id;";
                cmd.Parameters.AddWithValue("@status", localStatus);
                cmd.Parameters.AddWithValue("@shift", remote.ShiftId ?? string.Empty);
                cmd.Parameters.AddWithValue("@receipt", remote.Id ?? string.Empty);
                cmd.Parameters.AddWithValue("@code", remote.FiscalCode ?? string.Empty);
                cmd.Parameters.AddWithValue("@fiscalDate", remote.FiscalDate.HasValue ? (object)remote.FiscalDate.Value.ToUniversalTime().ToString("o") : DBNull.Value);
                cmd.Parameters.AddWithValue("@response", string.IsNullOrWhiteSpace(remote.ResponseJson) ? (object)DBNull.Value : remote.ResponseJson);
                cmd.Parameters.AddWithValue("@remoteError", remote.ErrorMessage ?? string.Empty);
                // A 'Created' result makes the row due again five seconds later.
                cmd.Parameters.AddWithValue("@next", now.AddSeconds(5).ToString("o"));
                cmd.Parameters.AddWithValue("@now", now.ToString("o"));
                cmd.Parameters.AddWithValue("@id", fiscalReceiptId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets the row to 'Retry' with a due time that grows with attemptCount. Example:
        /// attemptCount 3 waits 120 s. The error text is flattened to one line and capped at 1800
        /// characters.
        /// </summary>
        public void MarkRetry(long fiscalReceiptId, string error, int attemptCount)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = @"UPDATE fiscal_receipts SET status='Retry',last_error=@error,next_attempt_at=@next,updated_at=@now WHERE id=@id;";
                cmd.Parameters.AddWithValue("@error", Truncate(error, 1800));
                cmd.Parameters.AddWithValue("@next", DateTime.UtcNow.AddSeconds(RetryDelaySeconds(attemptCount)).ToString("o"));
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@id", fiscalReceiptId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Both are end states with next_attempt_at cleared. GetProcessableReceipts never selects
        /// them, so they stay put until ResetForRetry or ResetReturnForRetry.
        /// </summary>
        public void MarkError(long id, string error) { UpdateTerminal(id, "Error", error); }
        public void MarkNeedsReview(long id, string error) { UpdateTerminal(id, "NeedsReview", error); }

        public void ResetForRetry(long saleId) { ResetForRetryCore("sale_id", saleId); }
        public void ResetReturnForRetry(long returnId) { ResetForRetryCore("return_id", returnId); }
        /// <summary>
        /// 'Done' rows are never reset. A row with no provider_receipt_id goes back to 'Pending'.
        /// One that already has a provider receipt id becomes 'Created', so it is polled rather
        /// than resent. Both are due immediately. The column is one of two literals from the
        /// wrappers above.
        /// </summary>
        private void ResetForRetryCore(string column, long id)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = @"UPDATE fiscal_receipts
SET status=CASE WHEN provider_receipt_id IS NULL THEN 'Pending' ELSE 'Created' END,
    last_error=NULL,next_attempt_at=@now,updated_at=@now
WHERE provider='Checkbox' AND " + column + "=@id AND status<>'Done';";
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        public FiscalQueueStats GetQueueStats()
        {
            var result = new FiscalQueueStats();
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // Pending here covers four statuses ('Pending', 'Sending', 'Retry', 'Created'). An
                // empty table makes every SUM NULL, and each is read as 0.
                cmd.CommandText = @"SELECT
 SUM(CASE WHEN status IN ('Pending','Sending','Retry','Created') THEN 1 ELSE 0 END),
 SUM(CASE WHEN status='Done' THEN 1 ELSE 0 END),
 SUM(CASE WHEN status='Error' THEN 1 ELSE 0 END),
 SUM(CASE WHEN status='NeedsReview' THEN 1 ELSE 0 END)
FROM fiscal_receipts WHERE provider='Checkbox';";
                using (SqliteDataReader reader = cmd.ExecuteReader()) if (reader.Read()) {
                    result.Pending = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                    result.Done = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
                    result.Errors = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));
                    result.NeedsReview = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3));
                }
            }
            return result;
        }

        public bool HasRemoteAttempt(long saleId)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // True once any trace of a send exists: an attempt count above zero, a provider
                // receipt id, or stored request JSON. It checks sale rows only.
                cmd.CommandText = "SELECT CASE WHEN EXISTS(SELECT 1 FROM fiscal_receipts WHERE provider='Checkbox' AND sale_id=@sale AND (attempt_count>0 OR provider_receipt_id IS NOT NULL OR request_json IS NOT NULL)) THEN 1 ELSE 0 END;";
                cmd.Parameters.AddWithValue("@sale", saleId);
                return Convert.ToInt32(cmd.ExecuteScalar()) != 0;
            }
        }

        /// <summary>
        /// Writes an audit_log entry under entity type 'FiscalShift'. Shift id and status are
        /// appended only when present. Example: details "Opened", shift "S1", status "OPENED" gives
        /// "Opened; shift=S1; status=OPENED".
        /// </summary>
        public void Audit(long? userId, string action, CheckBoxConnectionStatus status, string details)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@user,@action,'FiscalShift',NULL,@details,@now);";
                cmd.Parameters.AddWithValue("@user", (object)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@action", action ?? string.Empty);
                string shiftInfo = status == null || string.IsNullOrWhiteSpace(status.ShiftId) ? string.Empty : "; shift=" + status.ShiftId;
                string shiftStatus = status == null || string.IsNullOrWhiteSpace(status.ShiftStatus) ? string.Empty : "; status=" + status.ShiftStatus;
                cmd.Parameters.AddWithValue("@details", (details ?? string.Empty) + shiftInfo + shiftStatus);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Shared by MarkError and MarkNeedsReview. The status is set directly, with no check of
        /// the previous status, so even a 'Done' row would be overwritten.
        /// </summary>
        private void UpdateTerminal(long id, string status, string error)
        {
            using (SqliteConnection c = Database.OpenConnection())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "UPDATE fiscal_receipts SET status=@status,last_error=@error,next_attempt_at=NULL,updated_at=@now WHERE id=@id;";
                cmd.Parameters.AddWithValue("@status", status);
                cmd.Parameters.AddWithValue("@error", Truncate(error, 1800));
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Ordinals follow ReceiptSelect. Provider, DocumentType, RequestId and Status are read
        /// with no null check, and timestamps pass through Parse, which turns them into local time.
        /// </summary>
        private static FiscalReceiptRecord ReadReceipt(SqliteDataReader reader)
        {
            return new FiscalReceiptRecord
            {
                Id = reader.GetInt64(0),
                Provider = reader.GetString(1),
                DocumentType = reader.GetString(2),
                SaleId = reader.IsDBNull(3) ? null : (long?)reader.GetInt64(3),
                ReturnId = reader.IsDBNull(4) ? null : (long?)reader.GetInt64(4),
                ProviderShiftId = reader.IsDBNull(5) ? null : reader.GetString(5),
                ProviderReceiptId = reader.IsDBNull(6) ? null : reader.GetString(6),
                FiscalCode = reader.IsDBNull(7) ? null : reader.GetString(7),
                FiscalDate = ParseNullable(reader, 8),
                RequestId = reader.GetString(9),
                Status = reader.GetString(10),
                RequestJson = reader.IsDBNull(11) ? null : reader.GetString(11),
                ResponseJson = reader.IsDBNull(12) ? null : reader.GetString(12),
                AttemptCount = Convert.ToInt32(reader.GetValue(13)),
                LastError = reader.IsDBNull(14) ? null : reader.GetString(14),
                CreatedAt = Parse(reader.GetString(15)),
                UpdatedAt = Parse(reader.GetString(16)),
                NextAttemptAt = ParseNullable(reader, 17),
                FiscalizedAt = ParseNullable(reader, 18),
                LocalCashShiftId = reader.IsDBNull(19) ? null : (long?)reader.GetInt64(19)
            };
        }

        /// <summary>
        /// Ordinals follow the SELECT in both shift lookups. Ordinal 4 is already COALESCEd to ''
        /// there.
        /// </summary>
        private static FiscalShiftLinkRecord ReadShift(SqliteDataReader reader)
        {
            return new FiscalShiftLinkRecord
            {
                Id = reader.GetInt64(0),
                LocalCashShiftId = reader.IsDBNull(1) ? null : (long?)reader.GetInt64(1),
                ProviderShiftId = reader.GetString(2),
                Status = reader.GetString(3),
                CashRegisterFiscalNumber = reader.GetString(4),
                OpenedAt = ParseNullable(reader, 5),
                ClosedAt = ParseNullable(reader, 6),
                UpdatedAt = Parse(reader.GetString(7))
            };
        }

        /// <summary>
        /// Returns the open cash shift with the highest id on the document's cash register, or null
        /// when none is open or the document row is missing.
        /// </summary>
        private static long? ResolveOpenLocalShift(SqliteConnection connection, SqliteTransaction tx, long? saleId, long? returnId)
        {
            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = saleId.HasValue
                    ? @"SELECT cs.id FROM cash_shifts cs JOIN sales s ON s.cash_register_id=cs.cash_register_id
                       WHERE s.id=@id AND cs.status='Open' ORDER BY cs.id DESC LIMIT 1;"
                    : @"SELECT cs.id FROM cash_shifts cs JOIN sale_returns r ON r.cash_register_id=cs.cash_register_id
                       WHERE r.id=@id AND cs.status='Open' ORDER BY cs.id DESC LIMIT 1;";
                cmd.Parameters.AddWithValue("@id", saleId ?? returnId ?? 0L);
                object value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value);
            }
        }

        private static DateTime? ParseNullable(SqliteDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? (DateTime?)null : Parse(reader.GetString(ordinal));
        }

        private static DateTime Parse(string value)
        {
            DateTime parsed;
            // RoundtripKind keeps the UTC kind of the stored "o" strings, so ToLocalTime converts
            // them correctly. Unparsable text returns DateTime.MinValue unchanged.
            if (!DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out parsed)) return DateTime.MinValue;
            return parsed.ToLocalTime();
        }

        /// <summary>
        /// Backoff table: attempts ≤1 → 30 s, 2 → 60 s, 3 → 120 s, 4 → 300 s, 5 or more → 600 s.
        /// Zero and negative counts also get 30 s.
        /// </summary>
        private static int RetryDelaySeconds(int attempts)
        {
            if (attempts <= 1) return 30;
            if (attempts == 2) return 60;
            if (attempts == 3) return 120;
            if (attempts == 4) return 300;
            return 600;
        }

        private static string Truncate(string value, int max)
        {
            // Null becomes "", and each CR and LF becomes a space, so "a\r\nb" turns into "a  b"
            // before the length cut.
            value = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return value.Length <= max ? value : value.Substring(0, max);
        }
    }
}
