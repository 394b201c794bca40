/*
 * Records supplier purchases, their receiving sessions and session lines in SQLite, and moves
 * sessions between draft and posted states. A purchase is a header. Each session is edited as rows
 * in draft tables, and PostSession turns those rows into purchase_items, stock movements, new
 * product costs and prices, price history and an optional supplier payment, all in one
 * transaction. UnpostSession rebuilds draft rows from a posted session, but only after
 * EnsureCanUnpostSession finds nothing newer that depends on it. Each write method first demands
 * the purchase-write license, then works in a write transaction that is rolled back and rethrown
 * on any exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Has no fields. Each public method opens and disposes its own connection. Most private static
    /// helpers take the caller's connection and transaction, so a write operation commits or rolls
    /// back as a whole.
    /// </summary>
    public sealed class PurchaseRepository
    {
        /// <summary>
        /// Returns the newest purchases first, at most limit rows. Each carries its supplier,
        /// warehouse and author names, its session count and its paid amount. By default, purchases
        /// whose supplier row exists but is inactive are left out. Purchases with no supplier, or
        /// whose supplier row is gone, are always kept.
        /// </summary>
        public List<Purchase> GetRecent(int limit = 300, bool includeInactiveSuppliers = false)
        {
            List<Purchase> result = new List<Purchase>();
            using (SqliteConnection connection = Database.OpenConnection()) using (SqliteCommand command = connection.CreateCommand())
            {
                // The selected CTE applies the supplier filter and the LIMIT first, so
                // session_stats and paid only aggregate the rows that will be returned. Payments
                // are summed per purchase through purchase_sessions, with amounts cast to REAL
                // before SUM. The supplier name prefers the live suppliers row over the stored
                // supplier_name. The outer column order is the one ReadPurchase reads by index, so
                // any change must be made in both places.
                command.CommandText = @"
WITH selected AS (
    SELECT p.id,p.number,p.supplier_id,p.supplier_name,p.warehouse_id,p.document_number,
           p.document_date,p.status,p.total_cost,p.total_retail,p.comment,p.created_by,p.created_at
    FROM purchases p
    LEFT JOIN suppliers supplier_filter ON supplier_filter.id=p.supplier_id
    WHERE @includeInactiveSuppliers=1 OR supplier_filter.id IS NULL OR supplier_filter.is_active=1
    ORDER BY p.id DESC
    LIMIT @limit
), session_stats AS (
    SELECT ps.purchase_id,COUNT(*) session_count
    FROM purchase_sessions ps INNER JOIN selected p ON p.id=ps.purchase_id
    GROUP BY ps.purchase_id
), paid AS (
    SELECT ps.purchase_id,SUM(CAST(sp.amount AS REAL)) amount
    FROM supplier_payments sp
    INNER JOIN purchase_sessions ps ON ps.id=sp.purchase_session_id
    INNER JOIN selected p ON p.id=ps.purchase_id
    GROUP BY ps.purchase_id
)
SELECT p.id,p.number,p.supplier_id,COALESCE(s.name,p.supplier_name,''),p.warehouse_id,
       COALESCE(w.name,''),COALESCE(p.document_number,''),p.document_date,
       p.status,p.total_cost,COALESCE(p.total_retail,0),COALESCE(p.comment,''),
       COALESCE(u.display_name,''),p.created_at,COALESCE(ss.session_count,0),COALESCE(paid.amount,0)
FROM selected p
LEFT JOIN suppliers s ON s.id=p.supplier_id
LEFT JOIN warehouses w ON w.id=p.warehouse_id
LEFT JOIN users u ON u.id=p.created_by
LEFT JOIN session_stats ss ON ss.purchase_id=p.id
LEFT JOIN paid ON paid.purchase_id=p.id
ORDER BY p.id DESC;";
                // SQLite treats a negative LIMIT as no upper bound, so a negative limit returns
                // every matching purchase, while zero returns none.
                command.Parameters.AddWithValue("@limit", limit);
                // The flag is bound as 1 or 0 because the SQL compares it with the integer literal
                // 1.
                command.Parameters.AddWithValue("@includeInactiveSuppliers",includeInactiveSuppliers ? 1 : 0);
                using (SqliteDataReader reader = command.ExecuteReader()) while (reader.Read()) result.Add(ReadPurchase(reader));
            }
            return result;
        }

        /// <summary>
        /// Loads one purchase with its sessions and its posted lines, or returns null when the id
        /// is unknown.
        /// </summary>
        public Purchase GetById(long id)
        {
            Purchase purchase = null;
            using (SqliteConnection connection = Database.OpenConnection())
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"
SELECT p.id, p.number, p.supplier_id, COALESCE(s.name, p.supplier_name, ''), p.warehouse_id,
       COALESCE(w.name, ''), COALESCE(p.document_number, ''), p.document_date,
       p.status, p.total_cost, COALESCE(p.total_retail, 0), COALESCE(p.comment, ''),
       COALESCE(u.display_name, ''), p.created_at,
       (SELECT COUNT(*) FROM purchase_sessions ps WHERE ps.purchase_id=p.id),
       COALESCE((SELECT SUM(CAST(sp.amount AS REAL)) FROM supplier_payments sp JOIN purchase_sessions ps2 ON ps2.id=sp.purchase_session_id WHERE ps2.purchase_id=p.id),0)
FROM purchases p
LEFT JOIN suppliers s ON s.id=p.supplier_id
LEFT JOIN warehouses w ON w.id=p.warehouse_id
LEFT JOIN users u ON u.id=p.created_by
WHERE p.id=@id;";
                    command.Parameters.AddWithValue("@id", id);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        // An unknown id returns null before any session or item query runs. The
                        // reader is closed at the end of this block, before the follow-up queries
                        // reuse the connection.
                        if (!reader.Read()) return null;
                        purchase = ReadPurchase(reader);
                    }
                }

                // Sessions and posted lines are loaded on the same open connection without a
                // transaction. Draft lines are not included, because GetItemsForPurchase reads
                // only purchase_items.
                purchase.Sessions = GetSessions(connection, id);
                purchase.Items = GetItemsForPurchase(connection, id);
            }

            return purchase;
        }


        /// <summary>
        /// Opens a connection for the private GetSessions overload, which returns sessions newest
        /// id first with their paid totals.
        /// </summary>
        public List<PurchaseSession> GetSessions(long purchaseId)
        {
            using (SqliteConnection connection = Database.OpenConnection()) return GetSessions(connection, purchaseId);
        }

        /// <summary>
        /// Loads one session with its purchase number, supplier and warehouse names and paid total,
        /// then its lines. A Draft session gets its lines from the draft tables; any other status
        /// gets its purchase_items rows. Returns null when no row matches. The inner joins on
        /// purchases and warehouses mean the session must have both rows to be found.
        /// </summary>
        public PurchaseSession GetSessionById(long sessionId)
        {
            PurchaseSession session = null;
            using (SqliteConnection connection = Database.OpenConnection())
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"
SELECT ps.id, ps.purchase_id, ps.number, ps.session_date, ps.status,
       ps.total_cost, ps.total_retail, ps.default_markup_percent,
       COALESCE(ps.comment, ''), COALESCE(u.display_name, ''), ps.created_at, ps.posted_at,
       p.number, COALESCE(s.name, p.supplier_name, ''), COALESCE(w.name, ''),
       COALESCE((SELECT SUM(CAST(sp.amount AS REAL)) FROM supplier_payments sp WHERE sp.purchase_session_id=ps.id),0)
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
LEFT JOIN suppliers s ON s.id=p.supplier_id
JOIN warehouses w ON w.id=p.warehouse_id
LEFT JOIN users u ON u.id=ps.created_by
WHERE ps.id=@id;";
                    command.Parameters.AddWithValue("@id", sessionId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read()) return null;
                        session = ReadSession(reader);
                    }
                }

                // The status comparison ignores case, and any status other than Draft takes the
                // posted branch. Draft lines are read without a transaction, since GetDraftItems
                // accepts a null one.
                if (string.Equals(session.Status, "Draft", StringComparison.OrdinalIgnoreCase))
                    session.Items = GetDraftItems(connection, null, sessionId);
                else
                {
                    using (SqliteCommand command = connection.CreateCommand())
                {
                    // Posted lines take code, SKU, name and unit from the current product row, not
                    // from what the draft held at posting time. A null markup reads as 30. The
                    // column order matches ReadItem, which takes the session number as a separate
                    // argument.
                    command.CommandText = @"
SELECT pi.id, pi.purchase_id, pi.session_id, pi.product_id,
       COALESCE(pr.internal_code, ''), COALESCE(pr.sku, ''), pr.name, COALESCE(pr.unit_name, 'шт'),
       pi.quantity, pi.unit_cost, COALESCE(pi.markup_percent, 30), pi.retail_price
FROM purchase_items pi
JOIN products pr ON pr.id=pi.product_id
WHERE pi.session_id=@sessionId
ORDER BY pi.id;";
                    command.Parameters.AddWithValue("@sessionId", sessionId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                        while (reader.Read()) session.Items.Add(ReadItem(reader, session.Number));
                }
                }
            }

            return session;
        }


        /// <summary>
        /// Counts posted sessions across all purchases, not purchase headers; draft sessions are
        /// not counted.
        /// </summary>
        public int PurchaseCount()
        {
            using (SqliteConnection connection = Database.OpenConnection()) using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM purchase_sessions WHERE status='Posted';";
                return Convert.ToInt32(command.ExecuteScalar());
            }


        }

        /// <summary>
        /// Lists only active warehouses, ordered by id, as id and name pairs.
        /// </summary>
        public List<Warehouse> GetWarehouses()
        {
            List<Warehouse> result = new List<Warehouse>();
            using (SqliteConnection connection = Database.OpenConnection()) using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id, name FROM warehouses WHERE is_active=1 ORDER BY id;";
                using (SqliteDataReader reader = command.ExecuteReader()) while (reader.Read()) result.Add(new Warehouse { Id = reader.GetInt64(0), Name = reader.GetString(1) });
            }
            return result;
        }

        /// <summary>
        /// Inserts a Draft purchase header with zero totals and returns its new id. The PUR number
        /// is set only after the insert, because it is derived from the row id. The insert, the
        /// number and the audit row share one transaction. The passed purchase object gets Id and
        /// Number before the commit, so after a failure it can hold the values of a rolled-back
        /// row.
        /// </summary>
        public long CreatePurchase(Purchase purchase, long userId)
        {
            // The license demand runs before the argument checks, so an unlicensed caller fails
            // even with a null purchase.
            new LicenseService().DemandPurchaseWrite();
            if (purchase == null) throw new ArgumentNullException("purchase");
            // Only the warehouse is required. Supplier, document number and comment may all be
            // empty; they are stored as NULL through DbNullable or the SupplierId check.
            if (purchase.WarehouseId <= 0) throw new InvalidOperationException("Не вибрано склад.");
            using (SqliteConnection connection = Database.OpenConnection()) using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // One UTC round-trip timestamp serves both created_at and the audit row, so
                    // the two match exactly.
                    string now = DateTime.UtcNow.ToString("o");
                    long id;
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // 'PENDING' is a placeholder number, replaced below in the same
                        // transaction. last_insert_rowid() in the same batch returns the id of
                        // this insert.
                        command.CommandText = @"
INSERT INTO purchases(number, supplier_id, supplier_name, warehouse_id, document_number, document_date,
                      status, total_cost, total_retail, comment, created_by, created_at, posted_at)
VALUES('PENDING', @supplierId, @supplier, @warehouse, @documentNumber, @documentDate,
       'Draft', 0, 0, @comment, @userId, @now, NULL);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@supplierId", purchase.SupplierId.HasValue ? (object)purchase.SupplierId.Value : DBNull.Value);
                        command.Parameters.AddWithValue("@supplier", DbNullable(purchase.SupplierName));
                        command.Parameters.AddWithValue("@warehouse", purchase.WarehouseId);
                        command.Parameters.AddWithValue("@documentNumber", DbNullable(purchase.DocumentNumber));
                        // The document date is stored without a time, as year-month-day text,
                        // which ParseDate reads back as an exact date.
                        command.Parameters.AddWithValue("@documentDate", purchase.DocumentDate.Date.ToString("yyyy-MM-dd"));
                        command.Parameters.AddWithValue("@comment", DbNullable(purchase.Comment));
                        command.Parameters.AddWithValue("@userId", userId);
                        command.Parameters.AddWithValue("@now", now);
                        id = Convert.ToInt64(command.ExecuteScalar());
                    }
                    // D6 pads to at least six digits: id 42 becomes PUR-000042, and id 1234567
                    // becomes PUR-1234567 with no truncation.
                    purchase.Id=id; purchase.Number="PUR-"+id.ToString("D6");
                    using (SqliteCommand command = connection.CreateCommand()) { command.Transaction=transaction; command.CommandText="UPDATE purchases SET number=@number WHERE id=@id;"; command.Parameters.AddWithValue("@number",purchase.Number); command.Parameters.AddWithValue("@id",id); command.ExecuteNonQuery(); }
                    // The audit details hold the new number and the supplier name, or an empty
                    // name when none was given.
                    AddAudit(connection, transaction, userId, "PURCHASE_CREATED", "Purchase", id, purchase.Number + "; " + (purchase.SupplierName ?? string.Empty), now);
                    transaction.Commit();
                    return id;
                }
                catch
                {
                    // Any failure after the transaction began undoes the insert, the number update
                    // and the audit row together, then rethrows the original exception.
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates an empty Draft session under an existing purchase and returns its id. The
        /// purchase check, the insert, the numbering and the audit row run in one transaction. The
        /// session is numbered from its id in the same way as purchases.
        /// </summary>
        public long CreateDraftSession(long purchaseId, long userId)
        {
            new LicenseService().DemandPurchaseWrite();
            using (SqliteConnection connection = Database.OpenConnection()) using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    string now = DateTime.UtcNow.ToString("o");
                    using (SqliteCommand exists = connection.CreateCommand())
                    {
                        exists.Transaction = transaction;
                        exists.CommandText = "SELECT COUNT(*) FROM purchases WHERE id=@id;";
                        exists.Parameters.AddWithValue("@id", purchaseId);
                        // An unknown purchase id throws before anything is inserted.
                        if (Convert.ToInt32(exists.ExecuteScalar()) == 0) throw new InvalidOperationException("Закупівлю не знайдено.");
                    }
                    long sessionId;
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = @"
INSERT INTO purchase_sessions(purchase_id, number, session_date, status, total_cost, total_retail,
                              default_markup_percent, comment, created_by, created_at, posted_at)
VALUES(@purchaseId, 'PENDING', @date, 'Draft', 0, 0,
       0, NULL, @userId, @now, NULL);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@purchaseId", purchaseId);
                        // The session date uses the local calendar date, while created_at is a UTC
                        // timestamp, so near midnight the two can fall on different days.
                        command.Parameters.AddWithValue("@date", DateTime.Today.ToString("yyyy-MM-dd"));
                        command.Parameters.AddWithValue("@userId", userId);
                        command.Parameters.AddWithValue("@now", now);
                        sessionId = Convert.ToInt64(command.ExecuteScalar());
                    }

                    // The same padding rule as purchases applies: session id 7 gives SES-000007.
                    string number = "SES-" + sessionId.ToString("D6");
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = "UPDATE purchase_sessions SET number=@number WHERE id=@id;";
                        command.Parameters.AddWithValue("@number", number);
                        command.Parameters.AddWithValue("@id", sessionId);
                        command.ExecuteNonQuery();
                    }

                    AddAudit(connection, transaction, userId, "PURCHASE_SESSION_CREATED", "PurchaseSession", sessionId, number + "; чернетка", now);
                    transaction.Commit();
                    return sessionId;
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }


        /// <summary>
        /// Deletes a session only while it is Draft and has no purchase_items rows and no
        /// supplier_payments rows. The session number and purchase id are read first, so the audit
        /// row can still name them after the delete.
        /// </summary>
        public void DeleteDraftSession(long sessionId, long userId)
        {
            new LicenseService().DemandPurchaseWrite();
            using (SqliteConnection connection = Database.OpenConnection()) using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    string number;
                    string status;
                    long purchaseId;
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = "SELECT number, status, purchase_id FROM purchase_sessions WHERE id=@id;";
                        command.Parameters.AddWithValue("@id", sessionId);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.Read()) throw new InvalidOperationException("Сесію не знайдено.");
                            number=reader.GetString(0); status=reader.GetString(1); purchaseId=reader.GetInt64(2);
                        }
                    }
                    // A posted session must be returned to Draft with UnpostSession before it can
                    // be deleted here. That call also removes its lines and payments.
                    if (!string.Equals(status, "Draft", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Видаляти можна тільки чернетки сесій.");

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // Both counts are added into one scalar, so a single linked line or
                        // payment blocks the delete.
                        command.CommandText = @"
SELECT
  (SELECT COUNT(*) FROM purchase_items WHERE session_id=@id) +
  (SELECT COUNT(*) FROM supplier_payments WHERE purchase_session_id=@id);";
                        command.Parameters.AddWithValue("@id", sessionId);
                        if (Convert.ToInt32(command.ExecuteScalar()) != 0)
                            throw new InvalidOperationException("Чернетка вже має проведені пов’язані операції і не може бути видалена безпечно.");
                    }

                    string now=DateTime.UtcNow.ToString("o");
                    using (SqliteCommand command=connection.CreateCommand())
                    {
                        command.Transaction=transaction;
                        // The DELETE repeats the status condition and requires exactly one
                        // affected row. A session that changed state or disappeared after the read
                        // above therefore fails the whole operation and rolls it back.
                        command.CommandText="DELETE FROM purchase_sessions WHERE id=@id AND status='Draft';";
                        command.Parameters.AddWithValue("@id", sessionId);
                        if (command.ExecuteNonQuery()!=1) throw new InvalidOperationException("Чернетку не вдалося видалити. Оновіть список і повторіть спробу.");
                    }
                    // The audit row is written after the delete and keeps the purchase id in its
                    // details, since the session row no longer exists.
                    AddAudit(connection, transaction, userId, "PURCHASE_SESSION_DRAFT_DELETED", "PurchaseSession", sessionId, number + "; purchase_id=" + purchaseId, now);
                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Replaces a draft session's header and all its draft lines with the in-memory session.
        /// Every item is validated and the totals are computed before any connection opens, so an
        /// invalid item throws without touching the database. Lines are deleted and reinserted
        /// rather than updated, so draft line ids change on each save. No audit row is written for
        /// saves.
        /// </summary>
        public void SaveDraftSession(PurchaseSession session, long userId)
        {
            new LicenseService().DemandPurchaseWrite();
            if (session == null) throw new ArgumentNullException("session");
            if (session.Id <= 0) throw new InvalidOperationException("Сесію ще не створено.");
            // Totals are recomputed from the items, not taken from the caller. With no items or a
            // null list, both totals end as zero.
            session.TotalCost = 0m;
            session.TotalRetail = 0m;
            foreach (PurchaseItem item in session.Items ?? new List<PurchaseItem>())
            {
                ValidateDraftItem(item);
                // RetailPrice is overwritten on the caller's item by PricingRules.ToRetailTenth
                // before it enters the retail total. The stored line, the session total and the
                // caller's object therefore all use the adjusted price.
                item.RetailPrice = PricingRules.ToRetailTenth(item.RetailPrice);
                session.TotalCost += item.LineTotal;
                session.TotalRetail += item.RetailLineTotal;
            }

            using (SqliteConnection connection = Database.OpenConnection()) using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    string now = DateTime.UtcNow.ToString("o");
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = "SELECT status FROM purchase_sessions WHERE id=@id;";
                        command.Parameters.AddWithValue("@id", session.Id);
                        // Convert.ToString turns a missing row (null) or DBNull into an empty
                        // string, which is treated as a missing session.
                        string status = Convert.ToString(command.ExecuteScalar());
                        if (string.IsNullOrWhiteSpace(status)) throw new InvalidOperationException("Сесію не знайдено.");
                        // This read is the check that stops edits to posted sessions. It runs in
                        // the same write transaction as the updates that follow.
                        if (!string.Equals(status, "Draft", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Проведену сесію не можна редагувати.");
                    }

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // default_markup_percent is reset to 0 on every save, whatever the
                        // caller's DefaultMarkupPercent holds.
                        command.CommandText = @"
UPDATE purchase_sessions
SET session_date=@date, total_cost=@cost, total_retail=@retail,
    default_markup_percent=0, comment=@comment
WHERE id=@id AND status='Draft';";
                        command.Parameters.AddWithValue("@date", session.SessionDate.Date.ToString("yyyy-MM-dd"));
                        command.Parameters.AddWithValue("@cost", ToDb(session.TotalCost));
                        command.Parameters.AddWithValue("@retail", ToDb(session.TotalRetail));
                        command.Parameters.AddWithValue("@comment", DbNullable(session.Comment));
                        command.Parameters.AddWithValue("@id", session.Id);
                        command.ExecuteNonQuery();
                    }

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // All previous draft lines of the session are removed before the current
                        // list is reinserted, which makes the save a full replacement.
                        command.CommandText = "DELETE FROM purchase_session_draft_items WHERE session_id=@sessionId;";
                        command.Parameters.AddWithValue("@sessionId", session.Id);
                        command.ExecuteNonQuery();
                    }

                    foreach (PurchaseItem item in session.Items ?? new List<PurchaseItem>())
                    {
                        long draftItemId;
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = @"
INSERT INTO purchase_session_draft_items(
    session_id, product_id, internal_code, sku, product_name, barcode, category_id, unit_name,
    quantity, unit_cost, current_retail_price, markup_percent, retail_price,
    book_stock_quantity, actual_stock_quantity, created_at, updated_at)
VALUES(@sessionId, @productId, @internalCode, @sku, @name, @barcode, @categoryId, @unit,
       @quantity, @unitCost, @currentRetail, @markup, @retail,
       @bookStock, @actualStock, @now, @now);
SELECT last_insert_rowid();";
                            command.Parameters.AddWithValue("@sessionId", session.Id);
                            // A ProductId of zero or less is stored as NULL. That marks a line
                            // whose product PostSession will create.
                            command.Parameters.AddWithValue("@productId", item.ProductId > 0 ? (object)item.ProductId : DBNull.Value);
                            command.Parameters.AddWithValue("@internalCode", DbNullable(item.InternalCode));
                            command.Parameters.AddWithValue("@sku", DbNullable(item.Sku));
                            // ValidateDraftItem has already rejected blank names, so Trim always
                            // has text to work on.
                            command.Parameters.AddWithValue("@name", item.ProductName.Trim());
                            command.Parameters.AddWithValue("@barcode", DbNullable(item.Barcode));
                            command.Parameters.AddWithValue("@categoryId", item.CategoryId.HasValue ? (object)item.CategoryId.Value : DBNull.Value);
                            // A blank unit name falls back to the default unit; otherwise the
                            // trimmed name is kept. The unit is not passed through
                            // UnitRules.Normalize here, unlike in CreateProductFromDraft and
                            // UnpostSession.
                            command.Parameters.AddWithValue("@unit", string.IsNullOrWhiteSpace(item.UnitName) ? "шт" : item.UnitName.Trim());
                            command.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@unitCost", ToDb(item.UnitCost));
                            command.Parameters.AddWithValue("@currentRetail", ToDb(item.CurrentRetailPrice));
                            command.Parameters.AddWithValue("@markup", ToDb(item.MarkupPercent));
                            command.Parameters.AddWithValue("@retail", ToDb(item.RetailPrice));
                            // Stock quantities stay NULL unless the caller set them, and are
                            // stored as given for GetDraftItems to read back.
                            command.Parameters.AddWithValue("@bookStock", item.BookStockQuantity.HasValue ? (object)ToDb(item.BookStockQuantity.Value) : DBNull.Value);
                            command.Parameters.AddWithValue("@actualStock", item.ActualStockQuantity.HasValue ? (object)ToDb(item.ActualStockQuantity.Value) : DBNull.Value);
                            command.Parameters.AddWithValue("@now", now);
                            draftItemId=Convert.ToInt64(command.ExecuteScalar());
                        }
                        // Each distinct trimmed barcode gets its own row, keyed by the new draft
                        // line id, which exists only after the line insert above.
                        foreach (string barcode in GetNormalizedBarcodes(item))
                        {
                            using (SqliteCommand command=connection.CreateCommand()) { command.Transaction=transaction; command.CommandText="INSERT INTO purchase_session_draft_barcodes(draft_item_id, barcode) VALUES(@itemId, @barcode);"; command.Parameters.AddWithValue("@itemId",draftItemId); command.Parameters.AddWithValue("@barcode",barcode); command.ExecuteNonQuery(); }
                        }
                    }

                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }


        /// <summary>
        /// Posts a Draft session. It validates the draft lines, creates missing products, and
        /// writes reconciliation and purchase stock movements. It recalculates each product's
        /// weighted average cost, sets retail prices and records price history. It then marks the
        /// session and purchase Posted and can record a supplier payment. All of this happens in
        /// one write transaction, so any exception, including a failed integrity check at the end,
        /// rolls back every change. Returns the session id.
        /// </summary>
        public long PostSession(long sessionId, long userId, SupplierSettlement settlement = null)
        {
            new LicenseService().DemandPurchaseWrite();
            using (SqliteConnection connection = Database.OpenConnection()) using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    long purchaseId;
                    long warehouseId;
                    long? purchaseSupplierId;
                    string purchaseNumber;
                    string sessionNumber;
                    string status;
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // Reads the header together with its purchase to get the warehouse,
                        // supplier and purchase number. These feed the stock movements, the
                        // payment check and the audit text.
                        command.CommandText = @"
SELECT ps.purchase_id, p.warehouse_id, p.supplier_id, p.number, ps.number, ps.status
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
WHERE ps.id=@id;";
                        command.Parameters.AddWithValue("@id", sessionId);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.Read()) throw new InvalidOperationException("Сесію не знайдено.");
                            purchaseId = reader.GetInt64(0); warehouseId = reader.GetInt64(1); purchaseSupplierId=reader.IsDBNull(2)?(long?)null:reader.GetInt64(2); purchaseNumber=reader.GetString(3); sessionNumber=reader.GetString(4); status=reader.GetString(5);
                            // A non-Draft status stops here. The final status update checks again
                            // under the same write transaction.
                            if (!string.Equals(status, "Draft", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Сесію вже проведено.");
                        }
                    }

                    List<PurchaseItem> items = GetDraftItems(connection, transaction, sessionId);
                    // A session with no draft lines cannot be posted.
                    if (items.Count == 0) throw new InvalidOperationException("У сесії немає товарів.");

                    decimal totalCost = 0m;
                    decimal totalRetail = 0m;
                    // The whole list is validated and totalled before any write, so one bad line
                    // fails the posting before any product is created or stock moves. RetailPrice
                    // goes through PricingRules.ToRetailTenth again before it is totalled.
                    foreach (PurchaseItem item in items)
                    {
                        ValidateDraftItem(item);
                        item.RetailPrice = PricingRules.ToRetailTenth(item.RetailPrice);
                        totalCost += item.LineTotal;
                        totalRetail += item.RetailLineTotal;
                    }

                    string now = DateTime.UtcNow.ToString("o");
                    // Tracks products whose reconciliation has already been written. When the same
                    // product appears on several lines, only one correction is applied for it.
                    HashSet<long> reconciledProducts=new HashSet<long>();

                    foreach (PurchaseItem item in items)
                    {
                        // A line without a product creates one now, and the new id is written back
                        // onto the item, so every later step, including purchase_items, uses a
                        // real product id. A line with an existing product only adds any new
                        // barcodes to it.
                        if (item.ProductId <= 0)
                        {
                            item.ProductId = CreateProductFromDraft(connection, transaction, item, userId, now);
                        }
                        else
                        {
                            EnsureProductBarcodes(connection, transaction, item.ProductId, GetNormalizedBarcodes(item));
                        }

                        // Book stock is summed over movements in every warehouse and read before
                        // this line's own movements. If a product is on two lines, the second line
                        // therefore sees the first line's quantity and its updated average cost.
                        decimal bookStock = GetTotalStockQuantity(connection, transaction, item.ProductId);
                        // The current purchase_price serves as the running average. For a product
                        // just created it is the line's unit cost. A zero or negative value falls
                        // back to this line's unit cost.
                        decimal averageBefore = GetProductAverageCost(connection, transaction, item.ProductId);
                        if (averageBefore<=0m) averageBefore=item.UnitCost;

                        decimal reconciliationDifference=item.StockReconciliationDifference;
                        // The reconciliation quantity is nonzero only for the first line of a
                        // product that has a nonzero StockReconciliationDifference. HashSet.Add
                        // returns false for later lines of that product. Because of the &&
                        // short-circuit, a product whose first line has zero difference is not
                        // added to the set, so a later line with a difference still applies.
                        decimal reconciliationQuantity=reconciliationDifference!=0m && reconciledProducts.Add(item.ProductId) ? reconciliationDifference : 0m;
                        if (reconciliationQuantity != 0m)
                        {
                            // The correction is valued at the average cost before this posting,
                            // falling back to the line's unit cost.
                            decimal reconciliationCost=averageBefore>0m ? averageBefore : item.UnitCost;
                            using (SqliteCommand command=connection.CreateCommand())
                            {
                                command.Transaction=transaction;
                                command.CommandText=@"
INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost,
                            reference_type, reference_id, user_id, created_at)
VALUES(@productId, @warehouseId, 'PurchaseReconciliation', @quantity, @unitCost,
       'PurchaseSession', @sessionId, @userId, @now);";
                                command.Parameters.AddWithValue("@productId", item.ProductId);
                                command.Parameters.AddWithValue("@warehouseId", warehouseId);
                                command.Parameters.AddWithValue("@quantity", ToDb(reconciliationQuantity));
                                command.Parameters.AddWithValue("@unitCost", ToDb(reconciliationCost));
                                command.Parameters.AddWithValue("@sessionId", sessionId);
                                command.Parameters.AddWithValue("@userId", userId);
                                command.Parameters.AddWithValue("@now", now);
                                command.ExecuteNonQuery();
                            }
                            // Each reconciliation gets its own audit row on the product. The
                            // quantity is signed and formatted in the current culture, so 2 shows
                            // as +2 and -1.5 as -1.5.
                            AddAudit(connection, transaction, userId, "PURCHASE_STOCK_RECONCILED", "Product", item.ProductId, item.ProductName + "; " + reconciliationQuantity.ToString("+0.###;-0.###;0", System.Globalization.CultureInfo.CurrentCulture) + " " + item.UnitName + "; " + sessionNumber, now);
                        }

                        // Worked example: book stock 10 at average 20, correction -2, purchase of
                        // 5 at 26. Stock after correction is 8 and the new quantity is 13. The
                        // average becomes (8*20 + 5*26)/13 = 290/13, stored rounded to four places
                        // as 22.3077.
                        decimal stockAfterCorrection=bookStock + reconciliationQuantity;
                        decimal newQuantity=stockAfterCorrection + item.Quantity;
                        // When stock after correction is zero or negative, or the new total is not
                        // positive, the old average is discarded and the line's unit cost becomes
                        // the new average. Negative stock therefore never weights the result.
                        decimal averageAfter = stockAfterCorrection <= 0m || newQuantity <= 0m
                            ? item.UnitCost
                            : ((stockAfterCorrection * averageBefore) + (item.Quantity * item.UnitCost)) / newQuantity;

                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // purchase_items keeps the posted line with its line_total.
                            // GetItemsForPurchase, GetSessionById and UnpostSession read these
                            // rows back.
                            command.CommandText = @"
INSERT INTO purchase_items(purchase_id, session_id, product_id, quantity, unit_cost,
                           markup_percent, retail_price, line_total)
VALUES(@purchaseId, @sessionId, @productId, @quantity, @unitCost,
       @markup, @retailPrice, @lineTotal);";
                            command.Parameters.AddWithValue("@purchaseId", purchaseId);
                            command.Parameters.AddWithValue("@sessionId", sessionId);
                            command.Parameters.AddWithValue("@productId", item.ProductId);
                            command.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@unitCost", ToDb(item.UnitCost));
                            command.Parameters.AddWithValue("@markup", ToDb(item.MarkupPercent));
                            command.Parameters.AddWithValue("@retailPrice", ToDb(item.RetailPrice));
                            command.Parameters.AddWithValue("@lineTotal", ToDb(item.LineTotal));
                            command.ExecuteNonQuery();
                        }

                        // The Purchase movement adds the line quantity to the purchase's warehouse
                        // at the line's unit cost. It points back to this session through
                        // reference_type and reference_id, which UnpostSession uses to find and
                        // delete it.
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = @"
INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost,
                            reference_type, reference_id, user_id, created_at)
VALUES(@productId, @warehouseId, 'Purchase', @quantity, @unitCost,
       'PurchaseSession', @sessionId, @userId, @now);";
                            command.Parameters.AddWithValue("@productId", item.ProductId);
                            command.Parameters.AddWithValue("@warehouseId", warehouseId);
                            command.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@unitCost", ToDb(item.UnitCost));
                            command.Parameters.AddWithValue("@sessionId", sessionId);
                            command.Parameters.AddWithValue("@userId", userId);
                            command.Parameters.AddWithValue("@now", now);
                            command.ExecuteNonQuery();
                        }

                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // purchase_price always takes the new average. retail_price changes
                            // only when the line's retail price is above zero, so a zero retail
                            // price keeps the product's current price.
                            command.CommandText = @"
UPDATE products
SET purchase_price=@averageCost,
    retail_price=CASE WHEN @retailPrice > 0 THEN @retailPrice ELSE retail_price END,
    updated_at=@now
WHERE id=@id;";
                            // The average is rounded to four decimals with decimal.Round, which
                            // uses banker's rounding for exact midpoints. The same rounded value
                            // goes into price history.
                            command.Parameters.AddWithValue("@averageCost", ToDb(decimal.Round(averageAfter, 4)));
                            command.Parameters.AddWithValue("@retailPrice", ToDb(item.RetailPrice));
                            command.Parameters.AddWithValue("@now", now);
                            command.Parameters.AddWithValue("@id", item.ProductId);
                            command.ExecuteNonQuery();
                        }

                        // Each line adds a price-history row tagged PurchaseSession with this
                        // session id. EnsureCanUnpostSession later checks that these are still the
                        // newest rows for each product.
                        ProductRepository.AddPriceHistory(connection,transaction,item.ProductId,decimal.Round(averageAfter,4),item.RetailPrice,"PurchaseSession",sessionId,userId,now);
                    }

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // The status='Draft' condition and the exactly-one-row check make a
                        // concurrent posting or change of the same session fail this call, which
                        // rolls back everything above.
                        command.CommandText = @"
UPDATE purchase_sessions
SET status='Posted', posted_at=@now, total_cost=@cost, total_retail=@retail,
    default_markup_percent=0
WHERE id=@sessionId AND status='Draft';";
                        command.Parameters.AddWithValue("@now", now);
                        command.Parameters.AddWithValue("@cost", ToDb(totalCost));
                        command.Parameters.AddWithValue("@retail", ToDb(totalRetail));
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Сесію закупівлі вже було проведено або змінено іншою операцією.");
                    }

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // Draft lines are removed once the posted rows exist; UnpostSession
                        // recreates them from purchase_items.
                        command.CommandText = "DELETE FROM purchase_session_draft_items WHERE session_id=@sessionId;";
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        command.ExecuteNonQuery();
                    }

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // Purchase totals are recomputed from all posted sessions, not
                        // incremented. posted_at keeps the first posting time once it is set.
                        command.CommandText = @"
UPDATE purchases
SET status='Posted', posted_at=COALESCE(posted_at, @now),
    total_cost=COALESCE((SELECT SUM(CAST(total_cost AS REAL)) FROM purchase_sessions WHERE purchase_id=@purchaseId AND status='Posted'), 0),
    total_retail=COALESCE((SELECT SUM(CAST(total_retail AS REAL)) FROM purchase_sessions WHERE purchase_id=@purchaseId AND status='Posted'), 0)
WHERE id=@purchaseId;";
                        command.Parameters.AddWithValue("@now", now);
                        command.Parameters.AddWithValue("@purchaseId", purchaseId);
                        command.ExecuteNonQuery();
                    }

                    // A settlement is optional and is ignored unless its amount is positive.
                    if (settlement != null && settlement.Amount > 0m)
                    {
                        if (!purchaseSupplierId.HasValue) throw new InvalidOperationException("Для оплати сесії оберіть постачальника в закупівлі.");
                        // A SupplierId of zero or less means no explicit supplier and is accepted.
                        // Any other value must equal the purchase's supplier.
                        if (settlement.SupplierId>0 && settlement.SupplierId!=purchaseSupplierId.Value) throw new InvalidOperationException("Постачальник платежу не відповідає постачальнику закупівлі.");
                        // The overpayment tolerance is under half a cent: for a session total of
                        // 100, an amount of 100.004 passes and 100.005 fails.
                        if (settlement.Amount-totalCost>0.004m) throw new InvalidOperationException("Сума оплати не може бути більшою за суму сесії.");
                        // The payment is written after the session is marked Posted, in the same
                        // transaction. A payment failure, such as no open cash shift, therefore
                        // undoes the posting too.
                        AddSupplierPayment(connection,transaction,purchaseSupplierId.Value,sessionId,settlement.Amount,settlement.PaymentMethod,settlement.Comment,userId,settlement.CashRegisterId,now);
                    }

                    AddAudit(connection, transaction, userId, "PURCHASE_SESSION_POSTED", "PurchaseSession", sessionId, sessionNumber + "; " + purchaseNumber + "; " + items.Count + " позицій; " + totalCost.ToString("N2") + " грн собівартість; " + totalRetail.ToString("N1") + " грн роздріб", now);
                    // supplierPaid applies the same two-decimal rounding as AddSupplierPayment, so
                    // the integrity check compares matching values.
                    decimal supplierPaid = settlement != null && settlement.Amount > 0m ? decimal.Round(settlement.Amount, 2) : 0m;
                    // The integrity check runs last before Commit, with the line count, the
                    // rounded cost and the paid amount. If it throws, the catch block rolls back
                    // the whole posting.
                    TransactionIntegrity.EnsurePurchaseSession(connection,transaction,sessionId,items.Count,decimal.Round(totalCost,2),supplierPaid);
                    transaction.Commit();
                    return sessionId;
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }


        /// <summary>
        /// Returns a posted session to Draft. It removes the session's payments and their cash
        /// movements, its stock movements, its posted lines and its price history. It restores
        /// product prices from the previous history entry and rebuilds the draft lines. A
        /// pre-unpost backup is taken first and returned on success. Products created during
        /// posting, and barcodes added to products, are left in place.
        /// </summary>
        public BackupInfo UnpostSession(long sessionId, long userId)
        {
            new LicenseService().DemandPurchaseWrite();
            // The first check runs on its own connection before the backup, so a session that
            // cannot be unposted fails without creating a backup.
            EnsureCanUnpostSession(sessionId);
            // The backup is created outside the write transaction, and nothing here removes it if
            // the transaction later fails.
            BackupInfo backup=new BackupService().CreatePreUnpostBackup();
            using (SqliteConnection connection=Database.OpenConnection()) using (SqliteTransaction tx=Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The same checks run again inside the write transaction, since the session or
                    // its products may have changed after the first check.
                    EnsureCanUnpostSession(connection,tx,sessionId);
                    long purchaseId; long warehouseId; string sessionNumber; string status;
                    using (SqliteCommand command=connection.CreateCommand())
                    {
                        command.Transaction=tx;
                        command.CommandText=@"
SELECT ps.purchase_id, p.warehouse_id, ps.number, ps.status
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
WHERE ps.id=@id;";
                        command.Parameters.AddWithValue("@id",sessionId);
                        using (SqliteDataReader reader=command.ExecuteReader())
                        {
                            if (!reader.Read()) throw new InvalidOperationException("Сесію не знайдено.");
                            purchaseId=reader.GetInt64(0); warehouseId=reader.GetInt64(1); sessionNumber=reader.GetString(2); status=reader.GetString(3);
                        }
                    }
                    if (!string.Equals(status,"Posted",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Сесія вже не проведена.");

                    List<PurchaseItem> items=new List<PurchaseItem>();
                    using (SqliteCommand command=connection.CreateCommand())
                    {
                        command.Transaction=tx;
                        // Lines are rebuilt from purchase_items joined with the current product,
                        // so the draft's code, SKU, name, category and unit come from the product
                        // row. A null markup reads as 30.
                        command.CommandText=@"
SELECT pi.product_id, COALESCE(p.internal_code,''), COALESCE(p.sku,''), p.name,
       p.category_id, COALESCE(p.unit_name,'шт'), pi.quantity, pi.unit_cost,
       COALESCE(pi.markup_percent,30), pi.retail_price
FROM purchase_items pi
JOIN products p ON p.id=pi.product_id
WHERE pi.session_id=@sessionId
ORDER BY pi.id;";
                        command.Parameters.AddWithValue("@sessionId",sessionId);
                        using (SqliteDataReader reader=command.ExecuteReader())
                        {
                            while (reader.Read())
                                items.Add(new PurchaseItem{ProductId=reader.GetInt64(0),InternalCode=reader.GetString(1),Sku=reader.GetString(2),ProductName=reader.GetString(3),
                                    CategoryId=reader.IsDBNull(4)?(long?)null:reader.GetInt64(4),UnitName=reader.GetString(5),Quantity=ToDecimal(reader.GetValue(6)),
                                    UnitCost=ToDecimal(reader.GetValue(7)),MarkupPercent=ToDecimal(reader.GetValue(8)),RetailPrice=ToDecimal(reader.GetValue(9))});
                        }
                    }
                    if (items.Count == 0) throw new InvalidOperationException("У проведеній сесії немає позицій для повернення в чернетку.");
                    Dictionary<long,decimal> reconciliations=new Dictionary<long,decimal>();
                    using (SqliteCommand command=connection.CreateCommand())
                    {
                        command.Transaction=tx;
                        // Reconciliation corrections are summed per product, so the rebuilt draft
                        // can restore the stock difference that was posted.
                        command.CommandText=@"
SELECT product_id, SUM(CAST(quantity AS REAL))
FROM stock_movements
WHERE reference_type='PurchaseSession' AND reference_id=@sessionId AND movement_type='PurchaseReconciliation'
GROUP BY product_id;";
                        command.Parameters.AddWithValue("@sessionId",sessionId);
                        using (SqliteDataReader reader=command.ExecuteReader()) while (reader.Read()) reconciliations[reader.GetInt64(0)]=ToDecimal(reader.GetValue(1));
                    }

                    // Fallback prices are read before this session's price history is deleted. For
                    // each product, the entry is the newest history row from any other source,
                    // stored as [purchase price, retail price]. A product with no such row gets no
                    // entry.
                    Dictionary<long,decimal[]> fallbackPrices=new Dictionary<long,decimal[]>();
                    foreach (long productId in items.Select(x=>x.ProductId).Distinct())
                    {
                        using (SqliteCommand history=connection.CreateCommand())
                        {
                            history.Transaction=tx;
                            history.CommandText=@"
SELECT purchase_price, retail_price
FROM product_price_history
WHERE product_id=@productId
  AND NOT (source_type='PurchaseSession' AND reference_id=@sessionId)
ORDER BY changed_at DESC, id DESC
LIMIT 1;";
                            history.Parameters.AddWithValue("@productId",productId);
                            history.Parameters.AddWithValue("@sessionId",sessionId);
                            using (SqliteDataReader reader=history.ExecuteReader())
                                if (reader.Read()) fallbackPrices[productId]=new[]{ToDecimal(reader.GetValue(0)),ToDecimal(reader.GetValue(1))};
                        }
                    }

                    // Cash movements are deleted first because they are found through
                    // supplier_payments. If the payments were deleted first, this subquery would
                    // find nothing to delete.
                    using (SqliteCommand command=connection.CreateCommand())
                    {
                        command.Transaction=tx;
                        command.CommandText=@"
DELETE FROM cash_movements
WHERE id IN (
    SELECT cash_movement_id FROM supplier_payments
    WHERE purchase_session_id=@sessionId AND cash_movement_id IS NOT NULL
);";
                        command.Parameters.AddWithValue("@sessionId",sessionId);
                        command.ExecuteNonQuery();
                    }
                    using (SqliteCommand command=connection.CreateCommand()) { command.Transaction=tx; command.CommandText="DELETE FROM supplier_payments WHERE purchase_session_id=@sessionId;"; command.Parameters.AddWithValue("@sessionId",sessionId); command.ExecuteNonQuery(); }
                    // Only Purchase and PurchaseReconciliation movements tagged with this session
                    // are removed. EnsureCanUnpostSession has already refused sessions that have
                    // later movements of the same products.
                    using (SqliteCommand command=connection.CreateCommand())
                    {
                        command.Transaction=tx;
                        command.CommandText=@"
DELETE FROM stock_movements
WHERE reference_type='PurchaseSession' AND reference_id=@sessionId
  AND movement_type IN ('Purchase','PurchaseReconciliation');";
                        command.Parameters.AddWithValue("@sessionId",sessionId);
                        command.ExecuteNonQuery();
                    }
                    using (SqliteCommand command=connection.CreateCommand()) { command.Transaction=tx; command.CommandText="DELETE FROM purchase_items WHERE session_id=@sessionId;"; command.Parameters.AddWithValue("@sessionId",sessionId); command.ExecuteNonQuery(); }
                    using (SqliteCommand command=connection.CreateCommand()) { command.Transaction=tx; command.CommandText="DELETE FROM product_price_history WHERE source_type='PurchaseSession' AND reference_id=@sessionId;"; command.Parameters.AddWithValue("@sessionId",sessionId); command.ExecuteNonQuery(); }
                    foreach (long productId in items.Select(x=>x.ProductId).Distinct())
                    {
                        using (SqliteCommand command=connection.CreateCommand())
                        {
                            command.Transaction=tx;
                            // With a fallback entry, both prices return to it. Without one,
                            // purchase_price becomes 0 and retail_price stays as the posting left
                            // it.
                            if (fallbackPrices.TryGetValue(productId,out decimal[] fallback))
                            {
                                command.CommandText="UPDATE products SET purchase_price=@purchase, retail_price=@retail, updated_at=@now WHERE id=@id;";
                                command.Parameters.AddWithValue("@purchase",ToDb(fallback[0]));
                                command.Parameters.AddWithValue("@retail",ToDb(fallback[1]));
                            }
                            else
                            {
                                command.CommandText="UPDATE products SET purchase_price=0, updated_at=@now WHERE id=@id;";
                            }
                            // Each product update takes its own fresh UTC timestamp, separate from
                            // the now used for the draft lines below.
                            command.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
                            command.Parameters.AddWithValue("@id",productId);
                            command.ExecuteNonQuery();
                        }
                    }

                    string now=DateTime.UtcNow.ToString("o");
                    HashSet<long> restoredCorrections=new HashSet<long>();
                    foreach (PurchaseItem item in items)
                    {
                        decimal productPrice;
                        // The product's retail price is read after the restoration, so the rebuilt
                        // draft's current_retail_price shows the restored price.
                        using (SqliteCommand price=connection.CreateCommand()) { price.Transaction=tx; price.CommandText="SELECT retail_price FROM products WHERE id=@id;"; price.Parameters.AddWithValue("@id",item.ProductId); productPrice=ToDecimal(price.ExecuteScalar()); }
                        decimal? bookStock=null;
                        decimal? actualStock=null;
                        // Only the first line of each product with a nonzero correction gets stock
                        // values, the same once-per-product rule as in PostSession. Book stock is
                        // read after this session's movements were deleted, and only for the
                        // purchase's warehouse. Actual stock is book plus correction: book 10 and
                        // correction -2 give actual 8.
                        if (reconciliations.TryGetValue(item.ProductId,out decimal correction) && correction!=0m && restoredCorrections.Add(item.ProductId))
                        {
                            using (SqliteCommand stock=connection.CreateCommand())
                            {
                                stock.Transaction=tx;
                                stock.CommandText="SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=@p AND warehouse_id=@w;";
                                stock.Parameters.AddWithValue("@p",item.ProductId);
                                stock.Parameters.AddWithValue("@w",warehouseId);
                                bookStock=ToDecimal(stock.ExecuteScalar());
                                actualStock=bookStock.Value+correction;
                            }
                        }
                        long draftItemId;
                        using (SqliteCommand command=connection.CreateCommand())
                        {
                            command.Transaction=tx;
                            // The draft's own barcode column is set to NULL. The product's
                            // barcodes are copied into the draft barcode table below, and
                            // GetDraftItems reads them from there.
                            command.CommandText=@"
INSERT INTO purchase_session_draft_items(
    session_id, product_id, internal_code, sku, product_name, barcode, category_id, unit_name,
    quantity, unit_cost, current_retail_price, markup_percent, retail_price,
    book_stock_quantity, actual_stock_quantity, created_at, updated_at)
VALUES(@session,@product,@code,@sku,@name,NULL,@category,@unit,
       @quantity,@cost,@currentRetail,@markup,@retail,@book,@actual,@now,@now);
SELECT last_insert_rowid();";
                            command.Parameters.AddWithValue("@session",sessionId);
                            command.Parameters.AddWithValue("@product",item.ProductId);
                            command.Parameters.AddWithValue("@code",DbNullable(item.InternalCode));
                            command.Parameters.AddWithValue("@sku",DbNullable(item.Sku));
                            command.Parameters.AddWithValue("@name",item.ProductName);
                            command.Parameters.AddWithValue("@category",item.CategoryId.HasValue?(object)item.CategoryId.Value:DBNull.Value);
                            command.Parameters.AddWithValue("@unit",UnitRules.Normalize(item.UnitName));
                            command.Parameters.AddWithValue("@quantity",ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@cost",ToDb(item.UnitCost));
                            command.Parameters.AddWithValue("@currentRetail",ToDb(productPrice));
                            command.Parameters.AddWithValue("@markup",ToDb(item.MarkupPercent));
                            command.Parameters.AddWithValue("@retail",ToDb(item.RetailPrice));
                            command.Parameters.AddWithValue("@book",bookStock.HasValue?(object)ToDb(bookStock.Value):DBNull.Value);
                            command.Parameters.AddWithValue("@actual",actualStock.HasValue?(object)ToDb(actualStock.Value):DBNull.Value);
                            command.Parameters.AddWithValue("@now",now);
                            draftItemId=Convert.ToInt64(command.ExecuteScalar());
                        }
                        using (SqliteCommand command=connection.CreateCommand())
                        {
                            command.Transaction=tx;
                            // Copies every current barcode of the product into the new draft line.
                            // INSERT OR IGNORE skips rows that break a uniqueness constraint
                            // instead of failing.
                            command.CommandText="INSERT OR IGNORE INTO purchase_session_draft_barcodes(draft_item_id, barcode) SELECT @draftItemId, barcode FROM product_barcodes WHERE product_id=@productId;";
                            command.Parameters.AddWithValue("@draftItemId",draftItemId);
                            command.Parameters.AddWithValue("@productId",item.ProductId);
                            command.ExecuteNonQuery();
                        }
                    }

                    using (SqliteCommand command=connection.CreateCommand())
                    {
                        command.Transaction=tx;
                        // Totals are zeroed and the default markup is set to 30, the same value
                        // used when a posted line has no markup. The status='Posted' guard and the
                        // one-row check fail the operation if the session changed in the meantime.
                        command.CommandText="UPDATE purchase_sessions SET status='Draft', posted_at=NULL, total_cost=0, total_retail=0, default_markup_percent=@markup WHERE id=@sessionId AND status='Posted';";
                        command.Parameters.AddWithValue("@markup",ToDb(30m));
                        command.Parameters.AddWithValue("@sessionId",sessionId);
                        if (command.ExecuteNonQuery()!=1) throw new InvalidOperationException("Стан сесії змінився під час розпроведення. Операцію скасовано.");
                    }
                    using (SqliteCommand command=connection.CreateCommand())
                    {
                        command.Transaction=tx;
                        // The purchase stays Posted, with its posted_at, while any other session
                        // is still posted. Otherwise it returns to Draft and posted_at is cleared.
                        // Totals are recomputed from the remaining posted sessions, and are zero
                        // if none remain.
                        command.CommandText=@"
UPDATE purchases SET
status=CASE WHEN EXISTS(SELECT 1 FROM purchase_sessions ps WHERE ps.purchase_id=@purchaseId AND ps.status='Posted') THEN 'Posted' ELSE 'Draft' END,
posted_at=CASE WHEN EXISTS(SELECT 1 FROM purchase_sessions ps WHERE ps.purchase_id=@purchaseId AND ps.status='Posted') THEN posted_at ELSE NULL END,
total_cost=COALESCE((SELECT SUM(CAST(total_cost AS REAL)) FROM purchase_sessions WHERE purchase_id=@purchaseId AND status='Posted'),0),
total_retail=COALESCE((SELECT SUM(CAST(total_retail AS REAL)) FROM purchase_sessions WHERE purchase_id=@purchaseId AND status='Posted'),0)
WHERE id=@purchaseId;";
                        command.Parameters.AddWithValue("@purchaseId",purchaseId);
                        command.ExecuteNonQuery();
                    }

                    // The integrity check runs before the audit row and the commit. A failure
                    // rolls back the whole unposting, but the backup made earlier remains.
                    TransactionIntegrity.EnsurePurchaseSessionReturnedToDraft(connection,tx,sessionId,items.Count);
                    AddAudit(connection,tx,userId,"PURCHASE_SESSION_UNPOSTED","PurchaseSession",sessionId,sessionNumber+"; повернуто в чернетку; позицій: "+items.Count,now);
                    tx.Commit();
                    return backup;
                }
                catch { tx.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Runs the unpost checks on a fresh connection with no transaction, before the backup is
        /// made.
        /// </summary>
        private static void EnsureCanUnpostSession(long sessionId)
        {
            using (SqliteConnection connection=Database.OpenConnection()) EnsureCanUnpostSession(connection,null,sessionId);
        }

        /// <summary>
        /// Throws InvalidOperationException at the first failed condition, and returns normally
        /// only when the session may be unposted. The conditions, in order: the session exists and
        /// is Posted; it has no import mapping; it has posted lines and stock movements; no newer
        /// stock movement of its products exists; its price history is still the newest for each
        /// product; and no payment belongs to a cash shift that is not Open.
        /// </summary>
        private static void EnsureCanUnpostSession(SqliteConnection connection,SqliteTransaction tx,long sessionId)
        {
            if(connection==null) throw new ArgumentNullException("connection");
            string status;
            using(SqliteCommand command=connection.CreateCommand())
            {
                command.Transaction=tx;
                command.CommandText="SELECT status FROM purchase_sessions WHERE id=@id;";
                command.Parameters.AddWithValue("@id",sessionId);
                object raw=command.ExecuteScalar();
                // A missing row and a NULL status both count as not found.
                if(raw==null || raw==DBNull.Value) throw new InvalidOperationException("Сесію не знайдено.");
                status=Convert.ToString(raw);
            }
            if(!string.Equals(status,"Posted",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Розпровести можна лише проведену сесію.");
            using(SqliteCommand command=connection.CreateCommand())
            {
                command.Transaction=tx;
                // Any legacy_entity_map row that marks this session as imported blocks unposting;
                // the message points to a corrective purchase instead.
                command.CommandText=@"
SELECT 1 FROM legacy_entity_map
WHERE source_system='ClientShop' AND entity_type='PurchaseSession' AND target_id=@id
LIMIT 1;";
                command.Parameters.AddWithValue("@id",sessionId);
                if(command.ExecuteScalar()!=null) throw new InvalidOperationException("Історичну сесію, імпортовану з Client-Shop, не можна розпроводити. Створіть коригувальну закупівлю в NorvaFen.");
            }
            var productIds=new List<long>();
            using(SqliteCommand command=connection.CreateCommand())
            {
                command.Transaction=tx;
                command.CommandText="SELECT DISTINCT product_id FROM purchase_items WHERE session_id=@id;";
                command.Parameters.AddWithValue("@id",sessionId);
                using(SqliteDataReader r=command.ExecuteReader()) while(r.Read()) productIds.Add(r.GetInt64(0));
            }
            if(productIds.Count==0) throw new InvalidOperationException("У сесії немає проведених позицій.");
            long lastMovementId;
            using(SqliteCommand command=connection.CreateCommand())
            {
                command.Transaction=tx;
                // The highest stock movement id of this session marks the end of its postings.
                // Zero means no movements were found, and unposting is then blocked.
                command.CommandText=@"SELECT COALESCE(MAX(id),0)
FROM stock_movements
WHERE reference_type='PurchaseSession' AND reference_id=@id;";
                command.Parameters.AddWithValue("@id",sessionId);
                lastMovementId=Convert.ToInt64(command.ExecuteScalar());
            }
            if(lastMovementId<=0) throw new InvalidOperationException("Не знайдено складських рухів цієї проведеної сесії. Розпроведення заблоковано.");
            using(SqliteCommand command=connection.CreateCommand())
            {
                command.Transaction=tx;
                // Looks for a movement with a larger id, on one of the session's products, that
                // belongs to something else. Example: this session's last movement has id 500, and
                // another document later added movement 501 for the same product, so unposting is
                // refused. Movement ids, not timestamps, decide what counts as newer.
                command.CommandText=@"
SELECT COALESCE(p.name,''), COALESCE(sm.movement_type,''), sm.created_at
FROM stock_movements sm
JOIN products p ON p.id=sm.product_id
WHERE sm.id>@afterId
  AND sm.product_id IN (SELECT DISTINCT product_id FROM purchase_items WHERE session_id=@session)
  AND NOT (sm.reference_type='PurchaseSession' AND sm.reference_id=@session)
ORDER BY sm.id
LIMIT 1;";
                command.Parameters.AddWithValue("@afterId",lastMovementId);
                command.Parameters.AddWithValue("@session",sessionId);
                using(SqliteDataReader r=command.ExecuteReader())
                    if(r.Read())
                    {
                        string product=r.GetString(0), type=r.GetString(1);
                        throw new InvalidOperationException("Після цієї закупівлі вже був новіший складський рух товару «"+product+"» ("+type+"). Розпроведення може змінити історичну собівартість уже проведених операцій. Створіть коригувальну закупівлю замість розпроведення.");
                    }
            }
            foreach(long productId in productIds)
            {
                using(SqliteCommand command=connection.CreateCommand())
                {
                    command.Transaction=tx;
                    // Takes only the newest price-history row per product, ordered by change time
                    // and then id. A product passes if that row came from this session or if it
                    // has no history at all; any other newest row blocks.
                    command.CommandText=@"
SELECT source_type, reference_id
FROM product_price_history
WHERE product_id=@product
ORDER BY changed_at DESC, id DESC
LIMIT 1;";
                    command.Parameters.AddWithValue("@product",productId);
                    using(SqliteDataReader r=command.ExecuteReader())
                    {
                        if(!r.Read()) continue;
                        string source=r.GetString(0); long? reference=r.IsDBNull(1)?(long?)null:r.GetInt64(1);
                        // source_type is compared ignoring case, and the reference must equal the
                        // session id; a NULL reference never matches.
                        if(string.Equals(source,"PurchaseSession",StringComparison.OrdinalIgnoreCase) && reference==sessionId) continue;
                        throw new InvalidOperationException("Після цієї сесії ціни одного з її товарів уже змінювалися або товар був у новішій закупівлі. Щоб не пошкодити актуальні ціни, спочатку виправте новіші операції.");
                    }
                }
            }
            using(SqliteCommand command=connection.CreateCommand())
            {
                command.Transaction=tx;
                // A payment whose cash movement sits in a shift that is not Open blocks unposting,
                // because deleting that movement would change the closed shift's history. Payments
                // without a cash movement drop out of this join and are not counted.
                command.CommandText=@"
SELECT COUNT(*)
FROM supplier_payments sp
JOIN cash_movements cm ON cm.id=sp.cash_movement_id
JOIN cash_shifts cs ON cs.id=cm.cash_shift_id
WHERE sp.purchase_session_id=@id AND cs.status<>'Open';";
                command.Parameters.AddWithValue("@id",sessionId);
                if(Convert.ToInt32(command.ExecuteScalar())>0) throw new InvalidOperationException("Цю сесію оплачували готівкою в уже закритій касовій зміні. Розпроведення заблоковано, щоб не змінити історію закритої каси.");
            }
        }

        /// <summary>
        /// Records one supplier payment for a session inside the caller's transaction. A cash
        /// payment first creates a CashOut movement in the register's newest open shift, then
        /// inserts the payment row, then links the movement back to the payment. Other methods only
        /// insert the payment row.
        /// </summary>
        private static void AddSupplierPayment(SqliteConnection connection,SqliteTransaction tx,long supplierId,long sessionId,decimal amount,string method,string comment,long userId,long cashRegisterId,string now)
        {
            // The amount is made positive and rounded to two decimals with banker's rounding, so
            // -12.345 becomes 12.34. An amount that rounds to zero returns without writing
            // anything.
            amount=Math.Round(Math.Abs(amount),2); if(amount<=0) return;
            // A blank method defaults to Other before normalization. The Cash branch below needs
            // the normalized value to be exactly "Cash".
            method=SupplierPaymentRules.NormalizeMethod(string.IsNullOrWhiteSpace(method)?"Other":method);
            SupplierPaymentRules.ValidatePayment(connection,tx,supplierId,amount,method,sessionId,null);
            long? movementId=null;
            if(method=="Cash")
            {
                long shiftId;
                using(SqliteCommand shift=connection.CreateCommand())
                {
                    shift.Transaction=tx;
                    // Takes the newest open shift of the register; with no open shift, cash cannot
                    // be paid.
                    shift.CommandText="SELECT id FROM cash_shifts WHERE cash_register_id=@r AND status='Open' ORDER BY id DESC LIMIT 1;";
                    shift.Parameters.AddWithValue("@r",cashRegisterId);
                    object raw=shift.ExecuteScalar();
                    if(raw==null || raw==DBNull.Value) throw new InvalidOperationException("Для оплати постачальнику готівкою спочатку відкрийте касову зміну.");
                    shiftId=Convert.ToInt64(raw);
                }
                decimal balance;
                using(SqliteCommand balanceCommand=connection.CreateCommand())
                {
                    balanceCommand.Transaction=tx;
                    // Cash on hand is the shift's opening balance plus the sum of its movements.
                    // CashOut entries are stored as negative amounts, so they reduce it.
                    balanceCommand.CommandText="SELECT opening_balance + COALESCE((SELECT SUM(CAST(amount AS REAL)) FROM cash_movements WHERE cash_shift_id=@s),0) FROM cash_shifts WHERE id=@s;";
                    balanceCommand.Parameters.AddWithValue("@s",shiftId);
                    balance=ToDecimal(balanceCommand.ExecuteScalar());
                }
                // A shortfall of up to 0.004 is tolerated: a balance of 49.996 covers 50.00, but
                // 49.995 does not.
                if(balance+0.004m<amount) throw new InvalidOperationException("У касі недостатньо готівки для оплати постачальнику.");
                using(SqliteCommand c=connection.CreateCommand())
                {
                    c.Transaction=tx;
                    // The movement is inserted with a negative amount and a NULL reference_id,
                    // because the payment it refers to does not exist until the payment row is
                    // inserted below.
                    c.CommandText="INSERT INTO cash_movements(cash_shift_id,cash_register_id,movement_type,amount,reference_type,reference_id,comment,user_id,created_at,supplier_id) VALUES(@s,@r,'CashOut',@a,'SupplierPayment',NULL,@c,@u,@now,@supplier); SELECT last_insert_rowid();";
                    c.Parameters.AddWithValue("@s",shiftId); c.Parameters.AddWithValue("@r",cashRegisterId); c.Parameters.AddWithValue("@a",ToDb(-amount)); c.Parameters.AddWithValue("@c",DbNullable(comment)); c.Parameters.AddWithValue("@u",userId); c.Parameters.AddWithValue("@now",now); c.Parameters.AddWithValue("@supplier",supplierId);
                    movementId=Convert.ToInt64(c.ExecuteScalar());
                }
            }
            long paymentId;
            using(SqliteCommand c=connection.CreateCommand())
            {
                c.Transaction=tx;
                // cash_movement_id links the payment to its cash movement, or is NULL for non-cash
                // methods. UnpostSession follows this link to delete the cash row.
                c.CommandText="INSERT INTO supplier_payments(supplier_id,purchase_session_id,amount,payment_method,cash_movement_id,comment,user_id,created_at) VALUES(@supplier,@session,@a,@m,@cm,@c,@u,@now); SELECT last_insert_rowid();";
                c.Parameters.AddWithValue("@supplier",supplierId); c.Parameters.AddWithValue("@session",sessionId); c.Parameters.AddWithValue("@a",ToDb(amount)); c.Parameters.AddWithValue("@m",method); c.Parameters.AddWithValue("@cm",movementId.HasValue?(object)movementId.Value:DBNull.Value); c.Parameters.AddWithValue("@c",DbNullable(comment)); c.Parameters.AddWithValue("@u",userId); c.Parameters.AddWithValue("@now",now);
                paymentId=Convert.ToInt64(c.ExecuteScalar());
            }
            // Completes the two-way link, so the cash movement now references the payment it paid.
            if(movementId.HasValue) using(SqliteCommand c=connection.CreateCommand()) { c.Transaction=tx; c.CommandText="UPDATE cash_movements SET reference_id=@p WHERE id=@id;"; c.Parameters.AddWithValue("@p",paymentId); c.Parameters.AddWithValue("@id",movementId.Value); c.ExecuteNonQuery(); }
            // If the integrity check throws, the exception reaches the caller's catch, which rolls
            // back the payment together with the posting.
            TransactionIntegrity.EnsureSupplierPayment(connection,tx,paymentId,supplierId,amount,method,movementId);
            AddAudit(connection,tx,userId,"SUPPLIER_PAYMENT","Supplier",supplierId,amount.ToString("N2")+" грн; "+method+"; "+(comment??string.Empty),now);
        }

        /// <summary>
        /// Reads a session's draft lines in id order, with category names, and attaches barcodes
        /// from the draft barcode table. tx may be null for reads outside a transaction. A NULL
        /// product_id becomes ProductId 0, which marks a product not yet created. NULL stock
        /// quantities stay null.
        /// </summary>
        private static List<PurchaseItem> GetDraftItems(SqliteConnection connection, SqliteTransaction tx, long sessionId)
        {
            var items = new List<PurchaseItem>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT di.id, di.product_id, COALESCE(di.internal_code, ''), COALESCE(di.sku, ''), di.product_name,
       COALESCE(di.barcode, ''), di.category_id, COALESCE(c.name, ''),
       COALESCE(di.unit_name, 'шт'), di.quantity, di.unit_cost,
       di.current_retail_price, di.markup_percent, di.retail_price,
       di.book_stock_quantity, di.actual_stock_quantity
FROM purchase_session_draft_items di
LEFT JOIN product_categories c ON c.id=di.category_id
WHERE di.session_id=@sessionId
ORDER BY di.id;";
                command.Parameters.AddWithValue("@sessionId", sessionId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        items.Add(new PurchaseItem
                        {
                            Id=reader.GetInt64(0),
                            SessionId=sessionId,
                            ProductId=reader.IsDBNull(1)?0L:reader.GetInt64(1),
                            InternalCode=reader.GetString(2),
                            Sku=reader.GetString(3),
                            ProductName=reader.GetString(4),
                            Barcode=reader.GetString(5),
                            CategoryId=reader.IsDBNull(6)?(long?)null:reader.GetInt64(6),
                            CategoryName=reader.GetString(7),
                            UnitName=reader.GetString(8),
                            Quantity=ToDecimal(reader.GetValue(9)),
                            UnitCost=ToDecimal(reader.GetValue(10)),
                            CurrentRetailPrice=ToDecimal(reader.GetValue(11)),
                            MarkupPercent=ToDecimal(reader.GetValue(12)),
                            RetailPrice=ToDecimal(reader.GetValue(13)),
                            BookStockQuantity=reader.IsDBNull(14)?(decimal?)null:ToDecimal(reader.GetValue(14)),
                            ActualStockQuantity=reader.IsDBNull(15)?(decimal?)null:ToDecimal(reader.GetValue(15))
                        });
                }
            }

            // Barcodes are loaded with one query per line, after the main reader has been closed.
            foreach (PurchaseItem item in items)
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = "SELECT barcode FROM purchase_session_draft_barcodes WHERE draft_item_id=@id ORDER BY id;";
                    command.Parameters.AddWithValue("@id", item.Id);
                    using (SqliteDataReader reader = command.ExecuteReader()) while (reader.Read()) item.Barcodes.Add(reader.GetString(0));
                }
                // When a line has no rows in the barcode table, its own barcode column, if set,
                // becomes the list.
                if (item.Barcodes.Count == 0 && !string.IsNullOrWhiteSpace(item.Barcode)) item.Barcodes.Add(item.Barcode.Trim());
                // Barcode is then reset to the first list entry, or to empty, so it always agrees
                // with the list.
                item.Barcode = item.Barcodes.Count>0 ? item.Barcodes[0] : string.Empty;
            }

            return items;
        }

        /// <summary>
        /// Creates an active product from a draft line, with minimum price and minimum stock of 0.
        /// Purchase price is set to the line's unit cost and retail price to its retail price. The
        /// line's barcodes are then attached and an audit row is written. Returns the new product
        /// id.
        /// </summary>
        private static long CreateProductFromDraft(SqliteConnection connection, SqliteTransaction tx, PurchaseItem item, long userId, string now)
        {
            long productId;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
INSERT INTO products(internal_code, sku, name, category_id, unit_name, purchase_price, retail_price,
                     minimum_price, minimum_stock, is_active, is_weighted, created_at, updated_at)
VALUES(@internalCode, @sku, @name, @categoryId, @unit, @purchase, @retail,
       0, 0, 1, @weighted, @now, @now);
SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@internalCode", DbNullable(item.InternalCode));
                command.Parameters.AddWithValue("@sku", DbNullable(item.Sku));
                command.Parameters.AddWithValue("@name", item.ProductName.Trim());
                command.Parameters.AddWithValue("@categoryId", item.CategoryId.HasValue ? (object)item.CategoryId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@unit", UnitRules.Normalize(item.UnitName));
                // The weighted flag follows UnitRules.IsMeasuredUnit on the raw unit name, while
                // the stored unit goes through UnitRules.Normalize.
                command.Parameters.AddWithValue("@weighted", UnitRules.IsMeasuredUnit(item.UnitName) ? 1 : 0);
                command.Parameters.AddWithValue("@purchase", ToDb(item.UnitCost));
                command.Parameters.AddWithValue("@retail", ToDb(item.RetailPrice));
                command.Parameters.AddWithValue("@now", now);
                productId = Convert.ToInt64(command.ExecuteScalar());
            }

            EnsureProductBarcodes(connection, tx, productId, GetNormalizedBarcodes(item));

            AddAudit(connection, tx, userId, "PRODUCT_CREATED_FROM_PURCHASE", "Product", productId, item.ProductName + (GetNormalizedBarcodes(item).Count == 0 ? string.Empty : "; " + string.Join(", ", GetNormalizedBarcodes(item))), now);
            return productId;
        }

        /// <summary>
        /// Lists a purchase's sessions newest first, each with its supplier paid total; the column
        /// order matches ReadSession. The inner joins on purchases and warehouses drop sessions
        /// whose purchase or warehouse row is missing.
        /// </summary>
        private static List<PurchaseSession> GetSessions(SqliteConnection connection, long purchaseId)
        {
            var result = new List<PurchaseSession>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The paid CTE is limited to this purchase's sessions, so payments of other
                // purchases are never summed.
                command.CommandText = @"
WITH paid AS (
    SELECT sp.purchase_session_id,SUM(CAST(sp.amount AS REAL)) amount
    FROM supplier_payments sp
    INNER JOIN purchase_sessions ps_filter ON ps_filter.id=sp.purchase_session_id
    WHERE ps_filter.purchase_id=@purchaseId
    GROUP BY sp.purchase_session_id
)
SELECT ps.id, ps.purchase_id, ps.number, ps.session_date, ps.status,
       ps.total_cost, ps.total_retail, ps.default_markup_percent,
       COALESCE(ps.comment, ''), COALESCE(u.display_name, ''), ps.created_at, ps.posted_at,
       p.number, COALESCE(s.name, p.supplier_name, ''), COALESCE(w.name, ''),
       COALESCE(paid.amount,0)
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
LEFT JOIN suppliers s ON s.id=p.supplier_id
JOIN warehouses w ON w.id=p.warehouse_id
LEFT JOIN users u ON u.id=ps.created_by
LEFT JOIN paid ON paid.purchase_session_id=ps.id
WHERE ps.purchase_id=@purchaseId
ORDER BY ps.id DESC;";
                command.Parameters.AddWithValue("@purchaseId", purchaseId);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) result.Add(ReadSession(reader));
            }
            return result;
        }

        /// <summary>
        /// Returns all posted lines of a purchase across its sessions, ordered by session id and
        /// then line id. A NULL session id sorts as 0, before every session. Each line carries its
        /// session number, which is empty when the session row is missing.
        /// </summary>
        private static List<PurchaseItem> GetItemsForPurchase(SqliteConnection connection, long purchaseId)
        {
            var items = new List<PurchaseItem>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT pi.id, pi.purchase_id, pi.session_id, pi.product_id,
       COALESCE(pr.internal_code, ''), COALESCE(pr.sku, ''), pr.name, COALESCE(pr.unit_name, 'шт'),
       pi.quantity, pi.unit_cost, COALESCE(pi.markup_percent, 30), pi.retail_price, COALESCE(ps.number, '')
FROM purchase_items pi
JOIN products pr ON pr.id=pi.product_id
LEFT JOIN purchase_sessions ps ON ps.id=pi.session_id
WHERE pi.purchase_id=@id
ORDER BY COALESCE(pi.session_id, 0), pi.id;";
                command.Parameters.AddWithValue("@id", purchaseId);
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) items.Add(ReadItem(reader, reader.GetString(12)));
            }
            return items;
        }

        /// <summary>
        /// Maps the 16-column row produced by GetRecent and GetById by position, so both queries
        /// must keep this exact order. Date text goes through ParseDate and money through
        /// ToDecimal, so unparsable text becomes DateTime.MinValue or 0.
        /// </summary>
        private static Purchase ReadPurchase(SqliteDataReader reader)
        {
            return new Purchase
            {
                Id = reader.GetInt64(0),
                Number = reader.GetString(1),
                SupplierId = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2),
                SupplierName = reader.GetString(3),
                WarehouseId = reader.GetInt64(4),
                WarehouseName = reader.GetString(5),
                DocumentNumber = reader.GetString(6),
                DocumentDate = ParseDate(reader.GetString(7)),
                Status = reader.GetString(8),
                TotalCost = ToDecimal(reader.GetValue(9)),
                TotalRetail = ToDecimal(reader.GetValue(10)),
                Comment = reader.GetString(11),
                CreatedByName = reader.GetString(12),
                CreatedAt = ParseDate(reader.GetString(13)),
                SessionCount = Convert.ToInt32(reader.GetValue(14)),
                PaidAmount=ToDecimal(reader.GetValue(15))
            };
        }

        /// <summary>
        /// Maps a session row by position. PaidAmount reads the sixteenth column only when the row
        /// has one; a fifteen-column row gives 0. GetSessionById and GetSessions both supply that
        /// column.
        /// </summary>
        private static PurchaseSession ReadSession(SqliteDataReader reader)
        {
            return new PurchaseSession
            {
                Id = reader.GetInt64(0),
                PurchaseId = reader.GetInt64(1),
                Number = reader.GetString(2),
                SessionDate = ParseDate(reader.GetString(3)),
                Status = reader.GetString(4),
                TotalCost = ToDecimal(reader.GetValue(5)),
                TotalRetail = ToDecimal(reader.GetValue(6)),
                DefaultMarkupPercent = ToDecimal(reader.GetValue(7)),
                Comment = reader.GetString(8),
                CreatedByName = reader.GetString(9),
                CreatedAt = ParseDate(reader.GetString(10)),
                PostedAt = reader.IsDBNull(11) ? (DateTime?)null : ParseDate(reader.GetString(11)),
                PurchaseNumber = reader.GetString(12),
                SupplierName = reader.GetString(13),
                WarehouseName = reader.GetString(14),
                PaidAmount=reader.FieldCount>15?ToDecimal(reader.GetValue(15)):0m
            };
        }

        /// <summary>
        /// Maps a posted purchase_items row. Markup is column 10 and retail price is column 11, as
        /// in the SELECT lists of GetSessionById and GetItemsForPurchase. The session number comes
        /// from the caller, because only one of those queries selects it.
        /// </summary>
        private static PurchaseItem ReadItem(SqliteDataReader reader, string sessionNumber)
        {
            return new PurchaseItem
            {
                Id = reader.GetInt64(0),
                PurchaseId = reader.GetInt64(1),
                SessionId = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2),
                ProductId = reader.GetInt64(3),
                InternalCode = reader.GetString(4),
                Sku = reader.GetString(5),
                ProductName = reader.GetString(6),
                UnitName = reader.GetString(7),
                Quantity = ToDecimal(reader.GetValue(8)),
                UnitCost = ToDecimal(reader.GetValue(9)),
                RetailPrice = ToDecimal(reader.GetValue(11)),
                MarkupPercent = ToDecimal(reader.GetValue(10)),
                SessionNumber = sessionNumber
            };
        }

        /// <summary>
        /// Merges a line's barcode list with its single Barcode field, drops blanks, trims the rest
        /// and collapses values that differ only in letter case. A list of "abc " and "ABC" with
        /// Barcode "abc" gives one entry. A null item returns an empty list.
        /// </summary>
        private static List<string> GetNormalizedBarcodes(PurchaseItem item)
        {
            var values = new List<string>();
            if (item != null && item.Barcodes != null) values.AddRange(item.Barcodes);
            if (item != null && !string.IsNullOrWhiteSpace(item.Barcode)) values.Add(item.Barcode);
            return values
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Adds each distinct, trimmed barcode to the product. With INSERT OR IGNORE, a barcode the
        /// product already has, or any row that hits a uniqueness constraint, is skipped without
        /// failing the posting.
        /// </summary>
        private static void EnsureProductBarcodes(SqliteConnection connection,SqliteTransaction tx,long productId,IEnumerable<string> barcodes)
        {
            foreach (string barcode in (barcodes ?? Enumerable.Empty<string>()).Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
                using (SqliteCommand command=connection.CreateCommand()) { command.Transaction=tx; command.CommandText="INSERT OR IGNORE INTO product_barcodes(product_id, barcode) VALUES(@productId, @barcode);"; command.Parameters.AddWithValue("@productId",productId); command.Parameters.AddWithValue("@barcode",barcode); command.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Checks a line before saving or posting. It must be non-null, have a name and a
        /// five-digit internal code, and have a quantity that UnitRules.IsValidQuantity accepts for
        /// its unit. Cost, markup and retail price must not be negative. A product id is not
        /// required, since new products are created at posting.
        /// </summary>
        private static void ValidateDraftItem(PurchaseItem item)
        {
            if (item == null) throw new InvalidOperationException("Порожня позиція у сесії.");
            if (string.IsNullOrWhiteSpace(item.ProductName)) throw new InvalidOperationException("В одній із позицій не вказано назву товару.");
            int codeValue;
            // The trimmed code must be five characters that parse to a value from 10000 to 99999.
            // "01234" parses to 1234 and fails, "+1234" also fails, and "12345" passes.
            if(string.IsNullOrWhiteSpace(item.InternalCode) || item.InternalCode.Trim().Length!=5 || !int.TryParse(item.InternalCode.Trim(),out codeValue) || codeValue<10000 || codeValue>99999) throw new InvalidOperationException("Одна з позицій не має коректного 5-значного коду товару.");
            if (!UnitRules.IsValidQuantity(item.UnitName,item.Quantity)) throw new InvalidOperationException("Кількість повинна бути більшою за нуль.");
            if (item.UnitCost < 0m) throw new InvalidOperationException("Собівартість не може бути від'ємною.");
            if (item.MarkupPercent < 0m) throw new InvalidOperationException("Націнка не може бути від'ємною.");
            if (item.RetailPrice < 0m) throw new InvalidOperationException("Роздрібна ціна не може бути від'ємною.");
        }

        /// <summary>
        /// Checks a line that must already reference a product. Unlike ValidateDraftItem, it
        /// requires a ProductId above zero but does not check the name or the internal code.
        /// </summary>
        private static void ValidateItem(PurchaseItem item)
        {
            if (item.ProductId <= 0) throw new InvalidOperationException("Одна з позицій не має товару.");
            if (!UnitRules.IsValidQuantity(item.UnitName,item.Quantity)) throw new InvalidOperationException("Кількість повинна бути більшою за нуль.");
            if (item.UnitCost < 0m) throw new InvalidOperationException("Собівартість не може бути від'ємною.");
            if (item.MarkupPercent < 0m) throw new InvalidOperationException("Націнка не може бути від'ємною.");
            if (item.RetailPrice < 0m) throw new InvalidOperationException("Роздрібна ціна не може бути від'ємною.");
        }

        /// <summary>
        /// Sums the product's movements in every warehouse, not just one; a product with no
        /// movements gives 0.
        /// </summary>
        private static decimal GetTotalStockQuantity(SqliteConnection connection,SqliteTransaction tx,long productId)
        {
            using (SqliteCommand command=connection.CreateCommand()) { command.Transaction=tx; command.CommandText="SELECT COALESCE(SUM(CAST(quantity AS REAL)), 0) FROM stock_movements WHERE product_id=@productId;"; command.Parameters.AddWithValue("@productId",productId); return ToDecimal(command.ExecuteScalar()); }
        }

        /// <summary>
        /// Returns the product's stored purchase_price, which PostSession uses as its moving
        /// average cost. A missing product or a NULL price reads as 0.
        /// </summary>
        private static decimal GetProductAverageCost(SqliteConnection connection,SqliteTransaction tx,long productId)
        {
            using (SqliteCommand command=connection.CreateCommand()) { command.Transaction=tx; command.CommandText="SELECT purchase_price FROM products WHERE id=@id;"; command.Parameters.AddWithValue("@id",productId); return ToDecimal(command.ExecuteScalar()); }
        }

        /// <summary>
        /// Appends one audit_log row on the caller's connection and transaction, so it commits or
        /// rolls back with the operation it describes. Null details become an empty string.
        /// </summary>
        private static void AddAudit(SqliteConnection connection, SqliteTransaction tx, long userId, string action, string entityType, long entityId, string details, string now)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@userId, @action, @entityType, @entityId, @details, @now);";
                command.Parameters.AddWithValue("@userId", userId);
                command.Parameters.AddWithValue("@action", action);
                command.Parameters.AddWithValue("@entityType", entityType);
                command.Parameters.AddWithValue("@entityId", entityId);
                command.Parameters.AddWithValue("@details", details ?? string.Empty);
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Null, empty or whitespace-only text becomes DBNull; any other text is stored trimmed.
        /// </summary>
        private static object DbNullable(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Decimals are bound as invariant-culture text, so the separator is always a period and
        /// the scale is kept: 12.50m becomes "12.50". Queries that sum these columns cast them to
        /// REAL first.
        /// </summary>
        private static string ToDb(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts any scalar to decimal through invariant text, with null and DBNull giving 0.
        /// NumberStyles.Any also accepts exponent notation, which a REAL value turned into text can
        /// produce. Text that still fails to parse gives 0 rather than an error.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            decimal result;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0m;
        }

        /// <summary>
        /// Reads a stored date. Plain year-month-day text is returned unchanged, with an
        /// unspecified kind. Anything else is parsed as a round-trip timestamp and converted to
        /// local time, so UTC values written with ToString("o") come back as local time. Unparsable
        /// text gives DateTime.MinValue.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            DateTime result;
            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result))
                return result.ToLocalTime();
            return DateTime.MinValue;
        }
    }
}
