/*
 * Stores the state of an external hardware device integration in SQLite: product-to-device code
 * mappings, a receipt queue for sales, a receipt queue for returns, and a price sync log. Receipt
 * rows move through Pending, Sending, Done and NeedsReview. Begin moves a row to Sending, the Mark
 * methods record the outcome, and the two reset paths send a row back to Pending. Each public
 * instance method opens its own connection through Database.OpenConnection. EnqueueSale and
 * EnqueueReturn instead write on the caller's connection and transaction, so the queue row commits
 * or rolls back together with the caller's work. RecoverAfterProcessRestart turns rows left in
 * Sending into NeedsReview, because their device outcome is unknown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// One row of mini_t400_receipts as read by GetForSale. Error is an empty string rather than
    /// null when no error is stored, because the query uses COALESCE.
    /// </summary>
    public sealed class MiniT400ReceiptRecord
    {
        public long Id { get; set; }
        public long SaleId { get; set; }
        /// <summary>
        /// Values written by this repository are Pending, Sending, Done and NeedsReview.
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// Set by Begin only while the column is still null, and cleared only when the row is sent
        /// back to Pending.
        /// </summary>
        public long? ReceiptBefore { get; set; }
        public long? ReceiptAfter { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Converted to local time by Parse, or DateTime.MinValue if the stored text does not
        /// parse.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// One row of mini_t400_return_receipts, keyed by ReturnId. It follows the same status rules
    /// and null/empty conventions as the sale record.
    /// </summary>
    public sealed class MiniT400ReturnReceiptRecord
    {
        public long Id { get; set; }
        public long ReturnId { get; set; }
        public long SaleId { get; set; }
        public string Status { get; set; }
        public long? ReceiptBefore { get; set; }
        public long? ReceiptAfter { get; set; }
        public string Error { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class MiniT400Repository
    {
        /// <summary>
        /// Loads every mapping into memory. The checked cast throws OverflowException if a stored
        /// rro_code is negative or above uint.MaxValue. A repeated product_id would keep the last
        /// row read.
        /// </summary>
        public Dictionary<long, uint> GetProductMap()
        {
            var result=new Dictionary<long,uint>();
            using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand())
            {
                cmd.CommandText="SELECT product_id,rro_code FROM mini_t400_product_map;";
                using(var r=cmd.ExecuteReader()) while(r.Read()) result[r.GetInt64(0)]=checked((uint)r.GetInt64(1));
            }
            return result;
        }
        /// <summary>
        /// A stored mapping always wins. Otherwise the internal code itself must parse as a uint
        /// from 1 to 999999. For example, "000123" gives 123, while "0", "1000000" and "A12" throw.
        /// A stored value is not range-checked here, only cast with overflow checking.
        /// </summary>
        public uint ResolveRroCode(long productId,string internalCode)
        {
            using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand())
            {
                cmd.CommandText="SELECT rro_code FROM mini_t400_product_map WHERE product_id=@id LIMIT 1;";
                cmd.Parameters.AddWithValue("@id",productId);
                var value=cmd.ExecuteScalar();
                if(value!=null && value!=DBNull.Value) return checked((uint)Convert.ToInt64(value));
            }
            uint parsed;
            if(!uint.TryParse(internalCode,out parsed) || parsed<1 || parsed>999999)
                throw new InvalidOperationException("Внутрішній код товару не підтримується MINI-T400ME і для нього немає збереженого зіставлення: "+internalCode+".");
            return parsed;
        }
        /// <summary>
        /// The code's rule is that a device code may belong to at most one product. This is checked
        /// before the write, inside one transaction. The check ignores the product itself, so
        /// saving the same code again for the same product passes. A code outside 1..999999 is
        /// rejected before any connection is opened.
        /// </summary>
        public void UpsertProductMap(long productId,uint rroCode,string source)
        {
            if(rroCode<1 || rroCode>999999) throw new ArgumentOutOfRangeException(nameof(rroCode));
            using(var c=Database.OpenConnection()) using(var tx=c.BeginTransaction())
            {
                using(var find=c.CreateCommand())
                {
                    find.Transaction=tx;
                    find.CommandText="SELECT product_id FROM mini_t400_product_map WHERE rro_code=@code AND product_id<>@product LIMIT 1;";
                    find.Parameters.AddWithValue("@code",(long)rroCode);find.Parameters.AddWithValue("@product",productId);
                    // Any row found means another product already owns this code, and the write is
                    // abandoned.
                    object owner=find.ExecuteScalar();
                    if(owner!=null && owner!=DBNull.Value) throw new InvalidOperationException("Код MINI-T400ME "+rroCode+" вже прив’язаний до іншого товару NorvaFen.");
                }
                using(var cmd=c.CreateCommand())
                {
                    cmd.Transaction=tx;
                    // ON CONFLICT(product_id) needs a unique constraint on product_id. With it, an
                    // existing mapping for the product is replaced in place instead of adding a
                    // second row.
                    cmd.CommandText="INSERT INTO mini_t400_product_map(product_id,rro_code,match_source,updated_at)\nVALUES(@product,@code,@source,@now)\nON CONFLICT(product_id) DO UPDATE SET rro_code=excluded.rro_code, match_source=excluded.match_source, updated_at=excluded.updated_at;";
                    // A null source is stored as "Manual". Timestamps use the round-trip "o"
                    // format in UTC, which Parse reads back.
                    cmd.Parameters.AddWithValue("@product",productId);cmd.Parameters.AddWithValue("@code",(long)rroCode);cmd.Parameters.AddWithValue("@source",source??"Manual");cmd.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                }
                // If an exception skips Commit, disposing the transaction rolls back both the
                // check and the write.
                tx.Commit();
            }
        }

        /// <summary>
        /// Writes inside the caller's transaction, so the caller controls commit. INSERT OR IGNORE
        /// means that when a conflicting row already exists for the sale, it is left as is,
        /// including its status and receipt numbers. The row is not reset to Pending.
        /// </summary>
        public static void EnqueueSale(SqliteConnection connection,SqliteTransaction tx,long saleId,string now)
        {
            using(var cmd=connection.CreateCommand())
            {
                cmd.Transaction=tx;
                cmd.CommandText="INSERT OR IGNORE INTO mini_t400_receipts(sale_id,status,receipt_before,receipt_after,last_error,created_at,updated_at)\nVALUES(@saleId,'Pending',NULL,NULL,NULL,@now,@now);";
                cmd.Parameters.AddWithValue("@saleId",saleId);
                cmd.Parameters.AddWithValue("@now",now);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Return counterpart of EnqueueSale. It stores both the return id and the original sale
        /// id, with the same ignore-on-conflict behaviour.
        /// </summary>
        public static void EnqueueReturn(SqliteConnection connection,SqliteTransaction tx,long returnId,long saleId,string now)
        {
            using(var cmd=connection.CreateCommand())
            {
                cmd.Transaction=tx;
                cmd.CommandText="INSERT OR IGNORE INTO mini_t400_return_receipts(return_id,sale_id,status,receipt_before,receipt_after,last_error,created_at,updated_at)\nVALUES(@returnId,@saleId,'Pending',NULL,NULL,NULL,@now,@now);";
                cmd.Parameters.AddWithValue("@returnId",returnId);
                cmd.Parameters.AddWithValue("@saleId",saleId);
                cmd.Parameters.AddWithValue("@now",now);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Standalone wrapper around EnqueueSale. It only creates a missing Pending row; an
        /// existing row in any state is left unchanged.
        /// </summary>
        public void EnsureSalePending(long saleId)
        {
            var now=DateTime.UtcNow.ToString("o");
            using(var c=Database.OpenConnection()) using(var tx=c.BeginTransaction())
            {
                EnqueueSale(c,tx,saleId,now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Returns null when the sale has no queue row. Column order here must match the indexes
        /// used by ReadSaleRecord.
        /// </summary>
        public MiniT400ReceiptRecord GetForSale(long saleId)
        {
            using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand())
            {
                cmd.CommandText="SELECT id,sale_id,status,receipt_before,receipt_after,COALESCE(last_error,''),created_at,updated_at\nFROM mini_t400_receipts WHERE sale_id=@saleId LIMIT 1;";
                cmd.Parameters.AddWithValue("@saleId",saleId);
                using(var r=cmd.ExecuteReader())
                {
                    if(!r.Read()) return null;
                    return ReadSaleRecord(r);
                }
            }
        }
        public MiniT400ReturnReceiptRecord GetForReturn(long returnId)
        {
            using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand())
            {
                // Same shape as the sale query, with return_id inserted as column 1, so every
                // later index is shifted by one.
                cmd.CommandText="SELECT id,return_id,sale_id,status,receipt_before,receipt_after,COALESCE(last_error,''),created_at,updated_at\nFROM mini_t400_return_receipts WHERE return_id=@returnId LIMIT 1;";
                cmd.Parameters.AddWithValue("@returnId",returnId);
                using(var r=cmd.ExecuteReader())
                {
                    if(!r.Read()) return null;
                    return new MiniT400ReturnReceiptRecord {
                        Id=r.GetInt64(0),ReturnId=r.GetInt64(1),SaleId=r.GetInt64(2),Status=r.GetString(3),
                        ReceiptBefore=r.IsDBNull(4)?(long?)null:r.GetInt64(4),ReceiptAfter=r.IsDBNull(5)?(long?)null:r.GetInt64(5),
                        Error=r.GetString(6),CreatedAt=Parse(r.GetString(7)),UpdatedAt=Parse(r.GetString(8))
                    };
                }
            }
        }
        /// <summary>
        /// Both wrappers pass fixed table and key names, which Begin splices into the SQL text.
        /// </summary>
        public void BeginSale(long saleId,uint? receiptBefore){ Begin("mini_t400_receipts","sale_id",saleId,receiptBefore); }
        public void BeginReturn(long returnId,uint? receiptBefore){ Begin("mini_t400_return_receipts","return_id",returnId,receiptBefore); }
        /// <summary>
        /// Moves a row to Sending from any status except Done and NeedsReview, which includes a row
        /// already in Sending. COALESCE keeps the first receipt_before ever recorded. For example,
        /// a first call with 41 stores 41, and a retry with 42 still leaves 41. A null argument
        /// never erases a stored value. The previous error is cleared.
        /// </summary>
        private static void Begin(string table,string keyName,long keyValue,uint? receiptBefore)
        {
            string now=DateTime.UtcNow.ToString("o"); 
            using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand())
            {
                cmd.CommandText="UPDATE "+table+" SET status='Sending', receipt_before=COALESCE(receipt_before,@before), last_error=NULL, updated_at=@now WHERE "+keyName+"=@id AND status<>'Done' AND status<>'NeedsReview';";
                cmd.Parameters.AddWithValue("@before",receiptBefore.HasValue?(object)(long)receiptBefore.Value:DBNull.Value);cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@id",keyValue);
                // Zero affected rows means the row is missing or is in Done or NeedsReview, and
                // the operation is refused with an exception.
                if(cmd.ExecuteNonQuery()==0) throw new InvalidOperationException("Запис MINI-T400ME не перебуває у безпечному стані для запуску операції.");
            }
        }
        /// <summary>
        /// These four wrappers set the final status without checking the current one, so they
        /// overwrite whatever status the row has.
        /// </summary>
        public void MarkDone(long saleId,uint? receiptAfter){ Update("mini_t400_receipts","sale_id",saleId,"Done",receiptAfter,null); }
        public void MarkNeedsReview(long saleId,string error,uint? receiptAfter=null){ Update("mini_t400_receipts","sale_id",saleId,"NeedsReview",receiptAfter,error); }
        public void MarkReturnDone(long returnId,uint? receiptAfter){ Update("mini_t400_return_receipts","return_id",returnId,"Done",receiptAfter,null); }
        public void MarkReturnNeedsReview(long returnId,string error,uint? receiptAfter=null){ Update("mini_t400_return_receipts","return_id",returnId,"NeedsReview",receiptAfter,error); }

        /// <summary>
        /// Only a row in NeedsReview can be sent back this way; any other state throws.
        /// </summary>
        public void ResetSaleToPending(long saleId,string reason) => ResetNeedsReview("mini_t400_receipts","sale_id",saleId,reason);
        public void ResetReturnToPending(long returnId,string reason) => ResetNeedsReview("mini_t400_return_receipts","return_id",returnId,reason);

        /// <summary>
        /// Only a row in Sending is sent back; in any other state the call silently does nothing.
        /// </summary>
        public void ReturnSaleToPendingAfterSafeFailure(long saleId,string reason) => ReturnSendingToPending("mini_t400_receipts","sale_id",saleId,reason);
        public void ReturnReturnToPendingAfterSafeFailure(long returnId,string reason) => ReturnSendingToPending("mini_t400_return_receipts","return_id",returnId,reason);
        private static void ReturnSendingToPending(string table,string keyName,long keyValue,string reason)
        {
            using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand())
            {
                // Both receipt numbers are cleared so that the next Begin records a fresh
                // receipt_before instead of keeping the old one through COALESCE. The reason is
                // kept as last_error.
                cmd.CommandText="UPDATE "+table+" SET status='Pending', receipt_before=NULL, receipt_after=NULL, last_error=@reason, updated_at=@now WHERE "+keyName+"=@id AND status='Sending';";
                // A blank or whitespace reason is stored as NULL, which the readers turn into an
                // empty string.
                cmd.Parameters.AddWithValue("@reason",string.IsNullOrWhiteSpace(reason)?(object)DBNull.Value:reason);
                cmd.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));cmd.Parameters.AddWithValue("@id",keyValue);
                cmd.ExecuteNonQuery();
            }
        }
        private static void ResetNeedsReview(string table,string keyName,long keyValue,string reason)
        {
            using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand())
            {
                // Same reset as ReturnSendingToPending, but guarded on NeedsReview instead of
                // Sending.
                cmd.CommandText="UPDATE "+table+" SET status='Pending', receipt_before=NULL, receipt_after=NULL, last_error=@reason, updated_at=@now WHERE "+keyName+"=@id AND status='NeedsReview';";
                cmd.Parameters.AddWithValue("@reason",string.IsNullOrWhiteSpace(reason)?(object)DBNull.Value:reason);
                cmd.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));cmd.Parameters.AddWithValue("@id",keyValue);
                if(cmd.ExecuteNonQuery()==0) throw new InvalidOperationException("Документ MINI-T400ME більше не перебуває у стані NeedsReview.");
            }
        }
        /// <summary>
        /// Unconditional update by key, and zero affected rows is not reported. COALESCE keeps the
        /// stored receipt_after when null is passed. last_error is always overwritten, so Done with
        /// a null error clears any earlier message.
        /// </summary>
        private static void Update(string table,string keyName,long keyValue,string status,uint? receiptAfter,string error)
        {
            using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand())
            {
                cmd.CommandText="UPDATE "+table+" SET status=@status, receipt_after=COALESCE(@after,receipt_after), last_error=@error, updated_at=@now WHERE "+keyName+"=@id;";
                cmd.Parameters.AddWithValue("@status",status);cmd.Parameters.AddWithValue("@after",receiptAfter.HasValue?(object)(long)receiptAfter.Value:DBNull.Value);cmd.Parameters.AddWithValue("@error",string.IsNullOrWhiteSpace(error)?(object)DBNull.Value:error);cmd.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));cmd.Parameters.AddWithValue("@id",keyValue);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Meant to run after a restart. Every Sending row becomes NeedsReview, and receipt numbers
        /// are kept for manual checking. The counts run in the same transaction, so they already
        /// include the update. For example, 2 Sending and 3 Pending sales give InterruptedSales=2,
        /// PendingSales=3, and NeedsReviewSales counts the 2 newly flagged rows as well.
        /// </summary>
        public MiniT400RecoverySummary RecoverAfterProcessRestart()
        {
            var summary = new MiniT400RecoverySummary();
            using(var c=Database.OpenConnection()) using(var tx=c.BeginTransaction())
            {
                string now=DateTime.UtcNow.ToString("o");
                summary.InterruptedSales=MarkInterrupted(c,tx,"mini_t400_receipts",now,
                    "NorvaFen був перезапущений під час передачі чека в MINI-T400ME. Результат апаратного РРО невідомий; автоматичний повтор заборонено, щоб не створити дубль.");
                summary.InterruptedReturns=MarkInterrupted(c,tx,"mini_t400_return_receipts",now,
                    "NorvaFen був перезапущений під час чека повернення MINI-T400ME. Результат невідомий; автоматичний повтор заборонено, щоб не створити дубль повернення.");
                summary.PendingSales=Count(c,tx,"mini_t400_receipts","Pending");
                summary.PendingReturns=Count(c,tx,"mini_t400_return_receipts","Pending");
                summary.NeedsReviewSales=Count(c,tx,"mini_t400_receipts","NeedsReview");
                summary.NeedsReviewReturns=Count(c,tx,"mini_t400_return_receipts","NeedsReview");
                tx.Commit();
            }
            return summary;
        }

        public List<long> GetPendingSaleIds(int limit=20)
        {
            return GetPendingIds("mini_t400_receipts","sale_id",limit);
        }
        public List<long> GetPendingReturnIds(int limit=20)
        {
            return GetPendingIds("mini_t400_return_receipts","return_id",limit);
        }
        /// <summary>
        /// Returns the oldest Pending rows first by row id. The limit is clamped to 1..100, so 0
        /// becomes 1 and 500 becomes 100.
        /// </summary>
        private static List<long> GetPendingIds(string table,string idColumn,int limit)
        {
            var result=new List<long>();
            using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand())
            {
                cmd.CommandText="SELECT "+idColumn+" FROM "+table+" WHERE status='Pending' ORDER BY id LIMIT @limit;";
                cmd.Parameters.AddWithValue("@limit",Math.Max(1,Math.Min(100,limit)));
                using(var r=cmd.ExecuteReader()) while(r.Read()) result.Add(r.GetInt64(0));
            }
            return result;
        }

        /// <summary>
        /// Read-only counts without a transaction. The Interrupted fields are left at their default
        /// values.
        /// </summary>
        public MiniT400RecoverySummary GetRecoverySummary()
        {
            var summary=new MiniT400RecoverySummary();
            using(var c=Database.OpenConnection())
            {
                summary.PendingSales=Count(c,null,"mini_t400_receipts","Pending");
                summary.PendingReturns=Count(c,null,"mini_t400_return_receipts","Pending");
                summary.NeedsReviewSales=Count(c,null,"mini_t400_receipts","NeedsReview");
                summary.NeedsReviewReturns=Count(c,null,"mini_t400_return_receipts","NeedsReview");
            }
            return summary;
        }
        /// <summary>
        /// Returns the number of rows changed, which RecoverAfterProcessRestart reports as
        /// interrupted documents.
        /// </summary>
        private static int MarkInterrupted(SqliteConnection connection,SqliteTransaction tx,string table,string now,string message)
        {
            using(var cmd=connection.CreateCommand())
            {
                cmd.Transaction=tx;
                cmd.CommandText="UPDATE "+table+" SET status='NeedsReview', last_error=@error, updated_at=@now WHERE status='Sending';";
                cmd.Parameters.AddWithValue("@error",message);cmd.Parameters.AddWithValue("@now",now);
                return cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// tx may be null when the caller has no open transaction, as in GetRecoverySummary.
        /// </summary>
        private static int Count(SqliteConnection connection,SqliteTransaction tx,string table,string status)
        {
            using(var cmd=connection.CreateCommand())
            {
                cmd.Transaction=tx;
                cmd.CommandText="SELECT COUNT(*) FROM "+table+" WHERE status=@status;";
                cmd.Parameters.AddWithValue("@status",status);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Merges both queues into one newest-first list. The LEFT JOINs keep queue rows whose sale
        /// or return no longer exists, and give them an empty number. Sorting compares created_at
        /// as text. This follows creation time for values written by this repository, which all use
        /// the UTC "o" format. Ties are broken by local id.
        /// </summary>
        public List<MiniT400DocumentHistoryRow> GetRecentDocuments(int limit=300)
        {
            var result=new List<MiniT400DocumentHistoryRow>();
            using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand())
            {
                cmd.CommandText=@"
SELECT document_type, local_id, local_number, status, receipt_before, receipt_after,
       COALESCE(last_error,''), created_at, updated_at
FROM (
    SELECT 'SALE' AS document_type, mr.sale_id AS local_id, COALESCE(s.number,'') AS local_number,
           mr.status, mr.receipt_before, mr.receipt_after, mr.last_error, mr.created_at, mr.updated_at
    FROM mini_t400_receipts mr
    LEFT JOIN sales s ON s.id=mr.sale_id
    UNION ALL
    SELECT 'RETURN' AS document_type, rr.return_id AS local_id, COALESCE(r.number,'') AS local_number,
           rr.status, rr.receipt_before, rr.receipt_after, rr.last_error, rr.created_at, rr.updated_at
    FROM mini_t400_return_receipts rr
    LEFT JOIN sale_returns r ON r.id=rr.return_id
)
ORDER BY created_at DESC, local_id DESC
LIMIT @limit;";
                // The limit is clamped to 1..2000.
                cmd.Parameters.AddWithValue("@limit",Math.Max(1,Math.Min(2000,limit)));
                using(var r=cmd.ExecuteReader())
                {
                    while(r.Read())
                    {
                        result.Add(new MiniT400DocumentHistoryRow {
                            DocumentType=r.GetString(0),LocalId=r.GetInt64(1),LocalNumber=r.GetString(2),Status=r.GetString(3),
                            ReceiptBefore=r.IsDBNull(4)?(long?)null:r.GetInt64(4),ReceiptAfter=r.IsDBNull(5)?(long?)null:r.GetInt64(5),
                            LastError=r.GetString(6),CreatedAt=Parse(r.GetString(7)),UpdatedAt=Parse(r.GetString(8))
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Appends one audit row. Prices are stored as invariant-culture text, so 12.50m becomes
        /// "12.50" whatever the machine culture. Null strings are stored as empty strings, while
        /// null ids and prices are stored as NULL.
        /// </summary>
        public void LogSync(long? productId,string rroCode,string direction,decimal? oldPrice,decimal? newPrice,string status,string details,long? userId)
        {
            using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand())
            {
                cmd.CommandText="INSERT INTO mini_t400_sync_log(product_id,rro_code,direction,old_price,new_price,status,details,user_id,created_at)\nVALUES(@productId,@code,@direction,@oldPrice,@newPrice,@status,@details,@userId,@now);";
                cmd.Parameters.AddWithValue("@productId",productId.HasValue?(object)productId.Value:DBNull.Value);
                cmd.Parameters.AddWithValue("@code",rroCode??string.Empty);
                cmd.Parameters.AddWithValue("@direction",direction??string.Empty);
                cmd.Parameters.AddWithValue("@oldPrice",oldPrice.HasValue?(object)oldPrice.Value.ToString(CultureInfo.InvariantCulture):DBNull.Value);
                cmd.Parameters.AddWithValue("@newPrice",newPrice.HasValue?(object)newPrice.Value.ToString(CultureInfo.InvariantCulture):DBNull.Value);
                cmd.Parameters.AddWithValue("@status",status??string.Empty);
                cmd.Parameters.AddWithValue("@details",details??string.Empty);
                cmd.Parameters.AddWithValue("@userId",userId.HasValue?(object)userId.Value:DBNull.Value);
                cmd.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Indexes follow the column order of the GetForSale query; reordering that SELECT would
        /// break this mapping.
        /// </summary>
        private static MiniT400ReceiptRecord ReadSaleRecord(SqliteDataReader r)
        {
            return new MiniT400ReceiptRecord {
                Id=r.GetInt64(0),SaleId=r.GetInt64(1),Status=r.GetString(2),
                ReceiptBefore=r.IsDBNull(3)?(long?)null:r.GetInt64(3),ReceiptAfter=r.IsDBNull(4)?(long?)null:r.GetInt64(4),
                Error=r.GetString(5),CreatedAt=Parse(r.GetString(6)),UpdatedAt=Parse(r.GetString(7))
            };
        }
        /// <summary>
        /// RoundtripKind keeps the UTC kind carried by "o" strings, and ToLocalTime then converts
        /// to machine local time. Text that does not parse returns DateTime.MinValue unconverted.
        /// </summary>
        private static DateTime Parse(string value)
        {
            DateTime dt;
            if(!DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out dt)) return DateTime.MinValue;
            return dt.ToLocalTime();
        }
    }
}
