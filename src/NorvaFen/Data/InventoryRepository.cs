/*
 * Records stock write-offs and physical inventory counts in a SQLite database where stock is never
 * stored as a balance but summed from signed rows in stock_movements. Posting or editing a
 * write-off writes one negative movement per line. An inventory takes a snapshot of expected
 * quantities when created, accepts counted quantities while in Draft, and on posting inserts a
 * correction movement for each counted difference. Expected-at-count is the snapshot plus
 * movements after snapshot_at up to counted_at, and that formula is repeated in several queries
 * below, which must change together. Every write runs in its own connection and transaction,
 * rolled back and rethrown on any exception.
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
    /// Holds no fields, so every method opens its own connection through Database.OpenConnection;
    /// two calls never share a transaction, and a caller cannot combine, for example, SaveInventory
    /// and PostInventory into one atomic step.
    /// </summary>
    public sealed class InventoryRepository
    {
        /// <summary>
        /// Lists only warehouses with is_active=1, in id order, so a warehouse still referenced by
        /// an older document can be missing from this list.
        /// </summary>
        public List<Warehouse> GetWarehouses()
        {
            List<Warehouse> warehouses = new List<Warehouse>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id, name FROM warehouses WHERE is_active=1 ORDER BY id;";
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    warehouses.Add(new Warehouse { Id = reader.GetInt64(0), Name = reader.GetString(1) });
                }
            }
            return warehouses;
        }

        /// <summary>
        /// Returns the newest write-offs first by id, up to limit rows, each with its line count
        /// from a correlated subquery; the lines themselves are not loaded here.
        /// </summary>
        public List<WriteOffDocument> GetRecentWriteOffs(int limit = 300)
        {
            List<WriteOffDocument> result = new List<WriteOffDocument>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // COALESCE turns a missing comment or creator name into an empty string so
                // GetString never meets NULL, and the LEFT JOIN keeps documents whose created_by
                // has no matching user row; posted_at is the only column read with an IsDBNull
                // check.
                command.CommandText = @"
SELECT wo.id, wo.number, wo.warehouse_id, w.name, wo.reason, COALESCE(wo.comment,''), wo.status,
       wo.total_cost, COALESCE(u.display_name,''), wo.created_at, wo.posted_at,
       (SELECT COUNT(*) FROM write_off_items wi WHERE wi.write_off_id=wo.id)
FROM write_offs wo
JOIN warehouses w ON w.id=wo.warehouse_id
LEFT JOIN users u ON u.id=wo.created_by
ORDER BY wo.id DESC LIMIT @limit;";
                // The limit goes in as a parameter; SQLite treats a negative LIMIT as no limit, so
                // passing -1 returns every write-off.
                command.Parameters.AddWithValue("@limit", limit);
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    // total_cost goes through ToDecimal because this class writes money as
                    // invariant-culture text, and ToDecimal accepts either text or numeric
                    // storage.
                    result.Add(new WriteOffDocument
                    {
                        Id = reader.GetInt64(0),
                        Number = reader.GetString(1),
                        WarehouseId = reader.GetInt64(2),
                        WarehouseName = reader.GetString(3),
                        Reason = reader.GetString(4),
                        Comment = reader.GetString(5),
                        Status = reader.GetString(6),
                        TotalCost = ToDecimal(reader.GetValue(7)),
                        CreatedByName = reader.GetString(8),
                        CreatedAt = ParseDate(reader.GetString(9)),
                        PostedAt = reader.IsDBNull(10) ? (DateTime?)null : ParseDate(reader.GetString(10)),
                        ItemCount = Convert.ToInt32(reader.GetValue(11))
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the header and then the lines on the same connection with two commands; returns
        /// null when no write-off has this id, without running the line query.
        /// </summary>
        public WriteOffDocument GetWriteOff(long id)
        {
            WriteOffDocument document = null;
            using (SqliteConnection connection = Database.OpenConnection())
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"
SELECT wo.id, wo.number, wo.warehouse_id, w.name, wo.reason, COALESCE(wo.comment,''), wo.status,
       wo.total_cost, COALESCE(u.display_name,''), wo.created_at, wo.posted_at
FROM write_offs wo JOIN warehouses w ON w.id=wo.warehouse_id
LEFT JOIN users u ON u.id=wo.created_by WHERE wo.id=@id;";
                    command.Parameters.AddWithValue("@id", id);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            document = new WriteOffDocument
                            {
                                Id = reader.GetInt64(0),
                                Number = reader.GetString(1),
                                WarehouseId = reader.GetInt64(2),
                                WarehouseName = reader.GetString(3),
                                Reason = reader.GetString(4),
                                Comment = reader.GetString(5),
                                Status = reader.GetString(6),
                                TotalCost = ToDecimal(reader.GetValue(7)),
                                CreatedByName = reader.GetString(8),
                                CreatedAt = ParseDate(reader.GetString(9)),
                                PostedAt = reader.IsDBNull(10) ? (DateTime?)null : ParseDate(reader.GetString(10))
                            };
                        }
                    }
                    // The early return keeps the line loop below from adding to the Items of a
                    // null document.
                    if (document == null)
                    {
                        return null;
                    }
                }
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Each line takes the product's first barcode by lowest product_barcodes id,
                    // or an empty string when the product has none; lines come back in insertion
                    // order by item id.
                    command.CommandText = @"
SELECT wi.id, wi.product_id, COALESCE(p.internal_code,''), p.name, p.unit_name, wi.quantity, wi.unit_cost, wi.line_total,
       COALESCE((SELECT pb.barcode FROM product_barcodes pb WHERE pb.product_id=p.id ORDER BY pb.id LIMIT 1),'')
FROM write_off_items wi JOIN products p ON p.id=wi.product_id
WHERE wi.write_off_id=@id ORDER BY wi.id;";
                    command.Parameters.AddWithValue("@id", id);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Items is added to, not assigned, so the document's Items list must
                            // already exist when the object initializer above finishes.
                            document.Items.Add(new WriteOffItem
                            {
                                Id = reader.GetInt64(0),
                                ProductId = reader.GetInt64(1),
                                InternalCode = reader.GetString(2),
                                ProductName = reader.GetString(3),
                                UnitName = reader.GetString(4),
                                Quantity = ToDecimal(reader.GetValue(5)),
                                UnitCost = ToDecimal(reader.GetValue(6)),
                                Barcode = reader.GetString(8),
                            });
                        }
                    }
                }
            }
            return document;
        }

        /// <summary>
        /// Posts a new write-off in one transaction and returns its id. It checks the header before
        /// opening a connection, then within the transaction validates lines, inserts the header
        /// with a placeholder number, replaces the number with one built from the new row id,
        /// writes each line with its negative stock movement, adds an audit row and calls
        /// TransactionIntegrity.EnsureWriteOff before committing. The document is written straight
        /// as Posted; there is no draft stage for write-offs.
        /// </summary>
        public long PostWriteOff(WriteOffDocument document, long userId)
        {
            // Header checks throw before any connection opens, so a document with no warehouse, a
            // blank reason or no lines leaves the database untouched.
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }
            if (document.WarehouseId <= 0)
            {
                throw new InvalidOperationException("Не вибрано склад.");
            }
            if (string.IsNullOrWhiteSpace(document.Reason))
            {
                throw new InvalidOperationException("Вкажіть причину списання.");
            }
            if (document.Items == null || document.Items.Count == 0)
            {
                throw new InvalidOperationException("Додайте хоча б один товар.");
            }
            using (SqliteConnection connection = Database.OpenConnection())
            {
                using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
                {
                    try
                    {
                        // One UTC timestamp in round-trip "o" format serves as created_at,
                        // posted_at, every movement's created_at and the audit time, so all rows
                        // of one posting carry the same instant.
                        string now = DateTime.UtcNow.ToString("o");
                        // The total is the exact sum of quantity times unit cost with no rounding;
                        // only product id and quantity are validated, and unit cost is taken as
                        // given.
                        decimal total = 0m;
                        foreach (WriteOffItem item in document.Items)
                        {
                            // Line checks run inside the transaction but before the first insert,
                            // so an invalid line throws into the catch and nothing is written.
                            if (item.ProductId <= 0)
                            {
                                throw new InvalidOperationException("Некоректний товар у списанні.");
                            }
                            if (item.Quantity <= 0m)
                            {
                                throw new InvalidOperationException("Кількість списання має бути більшою за 0.");
                            }
                            total += (item.Quantity * item.UnitCost);
                        }

                        long id;
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // The number is not known until the row id exists, so the row is
                            // inserted with 'PENDING' and last_insert_rowid in the same command
                            // text returns the id assigned on this connection.
                            command.CommandText = @"
INSERT INTO write_offs(number, warehouse_id, reason, comment, status, total_cost, created_by, created_at, posted_at)
VALUES('PENDING', @warehouse, @reason, @comment, 'Posted', @total, @user, @now, @now);
SELECT last_insert_rowid();";
                            command.Parameters.AddWithValue("@warehouse", document.WarehouseId);
                            command.Parameters.AddWithValue("@reason", document.Reason.Trim());
                            command.Parameters.AddWithValue("@comment", DbNullable(document.Comment));
                            // ToDb writes decimals as invariant-culture strings, so the separator
                            // is always '.' whatever the user's culture.
                            command.Parameters.AddWithValue("@total", ToDb(total));
                            command.Parameters.AddWithValue("@user", userId);
                            command.Parameters.AddWithValue("@now", now);
                            id = Convert.ToInt64(command.ExecuteScalar());
                        }
                        // D6 pads the id to six digits: id 42 becomes WO-000042, while id 1234567
                        // becomes WO-1234567 with no truncation.
                        string number = "WO-" + id.ToString("D6");
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = "UPDATE write_offs SET number=@number WHERE id=@id;";
                            command.Parameters.AddWithValue("@number", number);
                            command.Parameters.AddWithValue("@id", id);
                            command.ExecuteNonQuery();
                        }
                        // Each line produces two rows, the item row and a stock movement row, both
                        // inside the same transaction as the header.
                        foreach (WriteOffItem item in document.Items)
                        {
                            using (SqliteCommand command = connection.CreateCommand())
                            {
                                command.Transaction = tx;
                                command.CommandText = @"
INSERT INTO write_off_items(write_off_id, product_id, quantity, unit_cost, line_total)
VALUES(@document, @product, @quantity, @cost, @total);";
                                command.Parameters.AddWithValue("@document", id);
                                command.Parameters.AddWithValue("@product", item.ProductId);
                                command.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                                command.Parameters.AddWithValue("@cost", ToDb(item.UnitCost));
                                command.Parameters.AddWithValue("@total", ToDb(item.Quantity * item.UnitCost));
                                command.ExecuteNonQuery();
                            }
                            using (SqliteCommand command = connection.CreateCommand())
                            {
                                command.Transaction = tx;
                                command.CommandText = @"
INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost,
                            reference_type, reference_id, user_id, created_at)
VALUES(@product, @warehouse, 'WriteOff', @quantity, @cost, 'WriteOff', @reference, @user, @now);";
                                command.Parameters.AddWithValue("@product", item.ProductId);
                                command.Parameters.AddWithValue("@warehouse", document.WarehouseId);
                                // The movement quantity is negated: writing off 3 units inserts
                                // -3, which lowers every stock sum taken over stock_movements for
                                // this product and warehouse.
                                command.Parameters.AddWithValue("@quantity", ToDb(-item.Quantity));
                                command.Parameters.AddWithValue("@cost", ToDb(item.UnitCost));
                                // reference_type 'WriteOff' with reference_id set to the document
                                // id ties the movement to this write-off; UpdateWriteOff deletes
                                // movements by exactly this pair.
                                command.Parameters.AddWithValue("@reference", id);
                                command.Parameters.AddWithValue("@user", userId);
                                command.Parameters.AddWithValue("@now", now);
                                command.ExecuteNonQuery();
                            }
                        }
                        // The audit text joins number, reason, line count and total; N2 formats
                        // the total with the current culture, so separators in the stored text
                        // depend on the running machine.
                        AddAudit(connection, tx, userId, "WRITE_OFF_POSTED", "WriteOff", id,
                            number + "; " + document.Reason + "; " + document.Items.Count + " поз.; " + total.ToString("N2") + " грн", now);
                        // EnsureWriteOff runs after all inserts and before Commit, with the line
                        // count and the total rounded to two places; any exception it throws
                        // reaches the catch and rolls back the whole posting.
                        TransactionIntegrity.EnsureWriteOff(connection, tx, id, document.Items.Count, decimal.Round(total, 2));
                        tx.Commit();
                        return id;
                    }
                    catch
                    {
                        // Rolling back and then using a bare throw rethrows the original exception
                        // with its stack trace intact.
                        tx.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites a write-off that is already Posted: the same warehouse is required, every line
        /// and every linked movement is deleted and written again from the document, and reason,
        /// comment and total are updated. Number, status, warehouse and the stored timestamps stay
        /// as they were.
        /// </summary>
        public void UpdateWriteOff(WriteOffDocument document, long userId)
        {
            // A document id of zero or less means nothing was picked for editing; the same message
            // covers a null document.
            if (document == null || document.Id <= 0)
            {
                throw new InvalidOperationException("Не вибрано списання для редагування.");
            }
            if (document.WarehouseId <= 0)
            {
                throw new InvalidOperationException("Не вибрано склад.");
            }
            if (string.IsNullOrWhiteSpace(document.Reason))
            {
                throw new InvalidOperationException("Вкажіть причину списання.");
            }
            if (document.Items == null || document.Items.Count == 0)
            {
                throw new InvalidOperationException("Додайте хоча б один товар.");
            }
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    string number;
                    long warehouseId;
                    string postedAt;
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Only rows with status Posted are found, so any other status reports
                        // not-found; COALESCE(posted_at, created_at) yields the time reused for
                        // the re-created movements.
                        command.CommandText = "SELECT number,warehouse_id,COALESCE(posted_at,created_at) FROM write_offs WHERE id=@id AND status='Posted';";
                        command.Parameters.AddWithValue("@id", document.Id);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.Read())
                            {
                                throw new InvalidOperationException("Проведене списання не знайдено.");
                            }
                            number = reader.GetString(0);
                            warehouseId = reader.GetInt64(1);
                            postedAt = reader.GetString(2);
                        }
                    }
                    // The warehouse read from the database must match the document; the old
                    // movements belong to that warehouse and are replaced there, never moved to
                    // another one.
                    if (warehouseId != document.WarehouseId)
                    {
                        throw new InvalidOperationException("Склад проведеного списання змінювати не можна.");
                    }
                    decimal total = 0m;
                    // Lines are checked inside the transaction but before the deletes below, so a
                    // bad line throws and the rollback keeps the old lines and movements.
                    foreach (WriteOffItem item in document.Items)
                    {
                        if (item.ProductId <= 0 || item.Quantity <= 0m)
                        {
                            throw new InvalidOperationException("Перевірте товари та кількість у списанні.");
                        }
                        total += item.Quantity * item.UnitCost;
                    }
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Movements go first and item rows second, both before any insert, so a
                        // line dropped in the edit loses its movement as well as its item row.
                        command.CommandText = "DELETE FROM stock_movements WHERE reference_type='WriteOff' AND reference_id=@id;";
                        command.Parameters.AddWithValue("@id", document.Id);
                        command.ExecuteNonQuery();
                    }
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "DELETE FROM write_off_items WHERE write_off_id=@id;";
                        command.Parameters.AddWithValue("@id", document.Id);
                        command.ExecuteNonQuery();
                    }
                    // This timestamp is used only for the audit row; the re-created movements
                    // carry postedAt instead.
                    string now = DateTime.UtcNow.ToString("o");
                    foreach (WriteOffItem item in document.Items)
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
INSERT INTO write_off_items(write_off_id,product_id,quantity,unit_cost,line_total)
VALUES(@id,@product,@quantity,@cost,@total);";
                            command.Parameters.AddWithValue("@id", document.Id);
                            command.Parameters.AddWithValue("@product", item.ProductId);
                            command.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@cost", ToDb(item.UnitCost));
                            command.Parameters.AddWithValue("@total", ToDb(item.Quantity * item.UnitCost));
                            command.ExecuteNonQuery();
                        }
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@product,@warehouse,'WriteOff',@quantity,@cost,'WriteOff',@id,@user,@now);";
                            command.Parameters.AddWithValue("@product", item.ProductId);
                            command.Parameters.AddWithValue("@warehouse", document.WarehouseId);
                            command.Parameters.AddWithValue("@quantity", ToDb(-item.Quantity));
                            command.Parameters.AddWithValue("@cost", ToDb(item.UnitCost));
                            command.Parameters.AddWithValue("@id", document.Id);
                            command.Parameters.AddWithValue("@user", userId);
                            // Re-created movements keep the original posting time rather than the
                            // edit time, so snapshot_at and counted_at windows in the inventory
                            // queries place them exactly where the old movements were.
                            command.Parameters.AddWithValue("@now", postedAt);
                            command.ExecuteNonQuery();
                        }
                    }
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Only reason, comment and total are changed; number, status, warehouse,
                        // created_at and posted_at are not touched.
                        command.CommandText = "UPDATE write_offs SET reason=@reason,comment=@comment,total_cost=@total WHERE id=@id;";
                        command.Parameters.AddWithValue("@reason", document.Reason.Trim());
                        command.Parameters.AddWithValue("@comment", DbNullable(document.Comment));
                        command.Parameters.AddWithValue("@total", ToDb(total));
                        command.Parameters.AddWithValue("@id", document.Id);
                        command.ExecuteNonQuery();
                    }
                    AddAudit(connection, tx, userId, "WRITE_OFF_EDITED", "WriteOff", document.Id,
                        number + "; виправлено проведене списання; " + document.Items.Count + " поз.; " + total.ToString("N2") + " грн", now);
                    // The integrity check receives the edited line count and total rounded to two
                    // places, the same way PostWriteOff calls it.
                    TransactionIntegrity.EnsureWriteOff(connection, tx, document.Id, document.Items.Count, decimal.Round(total, 2));
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Lists inventories newest first with three counts each: all lines, counted lines
        /// (actual_quantity not NULL) and counted lines that differ from the expected quantity at
        /// their count time. The LEFT JOIN keeps inventories with no lines; for them COUNT gives 0
        /// while the SUMs give NULL, which the reader maps to 0.
        /// </summary>
        public List<InventoryDocument> GetInventories(int limit = 300)
        {
            List<InventoryDocument> result = new List<InventoryDocument>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // A counted line is a difference when |actual − (expected_quantity + movements
                // after snapshot_at up to counted_at)| > 0.000001. Example: snapshot 10, a sale of
                // −3 after the snapshot and before the count, counted 7: 7 − (10 − 3) = 0, no
                // difference; counted 6 gives −1, a difference.
                command.CommandText = @"
SELECT i.id, i.number, i.warehouse_id, w.name, i.status, i.snapshot_at, COALESCE(i.comment,''),
       COALESCE(u.display_name,''), i.created_at, i.posted_at,
       COUNT(ii.id), SUM(CASE WHEN ii.actual_quantity IS NOT NULL THEN 1 ELSE 0 END),
       SUM(CASE WHEN ii.actual_quantity IS NOT NULL AND ABS(
           CAST(ii.actual_quantity AS REAL) - (
               CAST(ii.expected_quantity AS REAL) + COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
                   FROM stock_movements sm
                   WHERE sm.product_id=ii.product_id AND sm.warehouse_id=i.warehouse_id
                     AND sm.created_at>i.snapshot_at AND sm.created_at<=ii.counted_at),0)
           ))>0.000001 THEN 1 ELSE 0 END)
FROM inventories i
JOIN warehouses w ON w.id=i.warehouse_id
LEFT JOIN users u ON u.id=i.created_by
LEFT JOIN inventory_items ii ON ii.inventory_id=i.id
GROUP BY i.id ORDER BY i.id DESC LIMIT @limit;";
                command.Parameters.AddWithValue("@limit", limit);
                using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    result.Add(new InventoryDocument
                    {
                        Id = reader.GetInt64(0),
                        Number = reader.GetString(1),
                        WarehouseId = reader.GetInt64(2),
                        WarehouseName = reader.GetString(3),
                        Status = reader.GetString(4),
                        SnapshotAt = ParseDate(reader.GetString(5)),
                        Comment = reader.GetString(6),
                        CreatedByName = reader.GetString(7),
                        CreatedAt = ParseDate(reader.GetString(8)),
                        PostedAt = reader.IsDBNull(9) ? (DateTime?)null : ParseDate(reader.GetString(9)),
                        TotalItems = reader.IsDBNull(10) ? 0 : Convert.ToInt32(reader.GetValue(10)),
                        CountedCount = reader.IsDBNull(11) ? 0 : Convert.ToInt32(reader.GetValue(11)),
                        DifferenceCount = reader.IsDBNull(12) ? 0 : Convert.ToInt32(reader.GetValue(12))
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Creates a Draft inventory for a warehouse, with one line per active product whose
        /// expected quantity is its stock at the moment of creation. Actual quantity and counted_at
        /// start as NULL and unit cost is copied from the product's purchase price. Returns the new
        /// inventory id.
        /// </summary>
        public long CreateInventory(long warehouseId, string comment, long userId)
        {
            if (warehouseId <= 0)
            {
                throw new InvalidOperationException("Не вибрано склад.");
            }
            using (SqliteConnection connection = Database.OpenConnection())
            {
                using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
                {
                    try
                    {
                        string now = DateTime.UtcNow.ToString("o");
                        long id;
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // snapshot_at and created_at are the same instant. The snapshot sums
                            // movements with created_at <= now and later windows start at
                            // created_at > snapshot_at, so a movement at exactly that instant is
                            // counted once, in the snapshot.
                            command.CommandText = @"
INSERT INTO inventories(number, warehouse_id, status, snapshot_at, comment, created_by, created_at, posted_at)
VALUES('PENDING', @warehouse, 'Draft', @now, @comment, @user, @now, NULL);
SELECT last_insert_rowid();";
                            command.Parameters.AddWithValue("@warehouse", warehouseId);
                            command.Parameters.AddWithValue("@now", now);
                            command.Parameters.AddWithValue("@comment", DbNullable(comment));
                            command.Parameters.AddWithValue("@user", userId);
                            id = Convert.ToInt64(command.ExecuteScalar());
                        }
                        // Same numbering as write-offs: id 7 becomes INV-000007.
                        string number = "INV-" + id.ToString("D6");
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = "UPDATE inventories SET number=@number WHERE id=@id;";
                            command.Parameters.AddWithValue("@number", number);
                            command.Parameters.AddWithValue("@id", id);
                            command.ExecuteNonQuery();
                        }
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // One row is inserted per active product even with zero stock. CAST AS
                            // REAL makes the sum numeric although quantities are stored as text,
                            // and REAL arithmetic can leave tiny binary remainders, which is why
                            // comparisons elsewhere use 0.000001 tolerances.
                            command.CommandText = @"
INSERT INTO inventory_items(inventory_id, product_id, expected_quantity, actual_quantity, counted_at, unit_cost)
SELECT @inventory, p.id,
       COALESCE((SELECT SUM(CAST(sm.quantity AS REAL)) FROM stock_movements sm
                 WHERE sm.product_id=p.id AND sm.warehouse_id=@warehouse AND sm.created_at<=@now), 0),
       NULL, NULL, p.purchase_price
FROM products p WHERE p.is_active=1 ORDER BY p.id;";
                            command.Parameters.AddWithValue("@inventory", id);
                            command.Parameters.AddWithValue("@warehouse", warehouseId);
                            command.Parameters.AddWithValue("@now", now);
                            command.ExecuteNonQuery();
                        }
                        // The audit row records the number and the snapshot time in the same
                        // transaction as the inventory.
                        AddAudit(connection, tx, userId, "INVENTORY_CREATED", "Inventory", id, number + "; snapshot " + now, now);
                        tx.Commit();
                        return id;
                    }
                    catch
                    {
                        tx.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Creates blank audit sheets for every warehouse where a product is negative.
        /// Physical counts are intentionally left empty: zero actual quantity must never be inferred.
        /// </summary>
        public List<InventoryDraftInfo> CreateNegativeStockAuditInventories(IDictionary<long, List<long>> productsByWarehouse, long userId)
        {
            if (productsByWarehouse == null || productsByWarehouse.Count == 0)
            {
                throw new InvalidOperationException("Не вибрано позицій для контрольної інвентаризації.");
            }
            if (userId <= 0)
            {
                throw new InvalidOperationException("Не визначено користувача для журналу аудиту.");
            }

            List<InventoryDraftInfo> result = new List<InventoryDraftInfo>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    string now = DateTime.UtcNow.ToString("o");
                    // Warehouses are handled in ascending id order, so inventory ids and numbers
                    // are assigned in that order within the single transaction.
                    foreach (KeyValuePair<long, List<long>> pair in productsByWarehouse.OrderBy(x => x.Key))
                    {
                        // A null list counts as empty, non-positive ids are dropped and duplicates
                        // removed; a warehouse left with nothing is skipped without a lookup.
                        List<long> selectedIds = (pair.Value ?? new List<long>())
                            .Where(x => x > 0).Distinct().ToList();
                        if (selectedIds.Count == 0)
                        {
                            continue;
                        }

                        string warehouseName;
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = "SELECT name FROM warehouses WHERE id=@id;";
                            command.Parameters.AddWithValue("@id", pair.Key);
                            // When no warehouse has this id ExecuteScalar returns null,
                            // Convert.ToString turns that into an empty string, and the throw
                            // below rolls back the inventories already created for other
                            // warehouses in this call. The lookup does not filter on is_active.
                            warehouseName = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                        }
                        if (string.IsNullOrWhiteSpace(warehouseName))
                        {
                            throw new InvalidOperationException("Склад #" + pair.Key + " не знайдено.");
                        }

                        long inventoryId;
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
INSERT INTO inventories(number,warehouse_id,status,snapshot_at,comment,created_by,created_at,posted_at)
VALUES('PENDING',@warehouse,'Draft',@now,@comment,@user,@now,NULL);
SELECT last_insert_rowid();";
                            command.Parameters.AddWithValue("@warehouse", pair.Key);
                            command.Parameters.AddWithValue("@now", now);
                            command.Parameters.AddWithValue("@comment",
                                "[АУДИТ ВІД’ЄМНИХ ЗАЛИШКІВ] Фізично перерахуйте кожну позицію. Нуль автоматично не підставляється.");
                            command.Parameters.AddWithValue("@user", userId);
                            inventoryId = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                        }

                        string number = "INV-" + inventoryId.ToString("D6");
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = "UPDATE inventories SET number=@number WHERE id=@id;";
                            command.Parameters.AddWithValue("@number", number);
                            command.Parameters.AddWithValue("@id", inventoryId);
                            command.ExecuteNonQuery();
                        }

                        int itemCount = 0;
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // A product gets a line only if its stock at now is below −0.000001. A
                            // product that is no longer negative inserts zero rows, so
                            // ExecuteNonQuery adds 0: stock −2 is included, 0 or −0.0000005 is
                            // not. Unlike CreateInventory, p.is_active is not required.
                            command.CommandText = @"
INSERT INTO inventory_items(inventory_id,product_id,expected_quantity,actual_quantity,counted_at,unit_cost)
SELECT @inventory,p.id,
       COALESCE((SELECT SUM(CAST(sm.quantity AS REAL)) FROM stock_movements sm
                 WHERE sm.product_id=p.id AND sm.warehouse_id=@warehouse AND sm.created_at<=@now),0),
       NULL,NULL,p.purchase_price
FROM products p
WHERE p.id=@product
  AND COALESCE((SELECT SUM(CAST(sm.quantity AS REAL)) FROM stock_movements sm
                WHERE sm.product_id=p.id AND sm.warehouse_id=@warehouse AND sm.created_at<=@now),0) < -0.000001;";
                            // Parameters are declared once with their SQLite types and only their
                            // values are set per product, so one command is reused for the whole
                            // list.
                            command.Parameters.Add("@inventory", SqliteType.Integer);
                            command.Parameters.Add("@product", SqliteType.Integer);
                            command.Parameters.Add("@warehouse", SqliteType.Integer);
                            command.Parameters.Add("@now", SqliteType.Text);
                            foreach (long productId in selectedIds)
                            {
                                command.Parameters["@inventory"].Value = inventoryId;
                                command.Parameters["@product"].Value = productId;
                                command.Parameters["@warehouse"].Value = pair.Key;
                                command.Parameters["@now"].Value = now;
                                // Each execution affects zero or one row, so itemCount ends as the
                                // number of products actually included.
                                itemCount += command.ExecuteNonQuery();
                            }
                        }

                        // A warehouse whose selected products are all no longer negative has its
                        // header deleted in the same transaction, gets no audit row and is left
                        // out of the result.
                        if (itemCount == 0)
                        {
                            using (SqliteCommand command = connection.CreateCommand())
                            {
                                command.Transaction = tx;
                                command.CommandText = "DELETE FROM inventories WHERE id=@id;";
                                command.Parameters.AddWithValue("@id", inventoryId);
                                command.ExecuteNonQuery();
                            }
                            continue;
                        }
                        AddAudit(connection, tx, userId, "NEGATIVE_STOCK_AUDIT_INVENTORY_CREATED", "Inventory", inventoryId,
                            number + "; warehouse=" + warehouseName + "; selected=" + selectedIds.Count +
                            "; included_negative=" + itemCount + "; actual quantities intentionally blank", now);
                        result.Add(new InventoryDraftInfo
                        {
                            InventoryId = inventoryId,
                            InventoryNumber = number,
                            WarehouseId = pair.Key,
                            WarehouseName = warehouseName,
                            IncludedProducts = itemCount
                        });
                    }
                    // If no warehouse produced a line, the throw rolls back everything, so the
                    // call either returns at least one inventory or creates none.
                    if (result.Count == 0)
                    {
                        throw new InvalidOperationException("Вибрані позиції вже не мають від’ємного залишку. Оновіть аудит.");
                    }
                    tx.Commit();
                    return result;
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Loads an inventory header and its lines, optionally filtered by text, then fills the
        /// three counts; returns null when the id is not found, before the line query runs.
        /// </summary>
        public InventoryDocument GetInventory(long id, string filter = null)
        {
            InventoryDocument document = null;
            using (SqliteConnection connection = Database.OpenConnection())
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"
SELECT i.id, i.number, i.warehouse_id, w.name, i.status, i.snapshot_at, COALESCE(i.comment,''),
       COALESCE(u.display_name,''), i.created_at, i.posted_at
FROM inventories i JOIN warehouses w ON w.id=i.warehouse_id
LEFT JOIN users u ON u.id=i.created_by WHERE i.id=@id;";
                    command.Parameters.AddWithValue("@id", id);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            return null;
                        }
                        document = new InventoryDocument
                        {
                            Id = reader.GetInt64(0),
                            Number = reader.GetString(1),
                            WarehouseId = reader.GetInt64(2),
                            WarehouseName = reader.GetString(3),
                            Status = reader.GetString(4),
                            SnapshotAt = ParseDate(reader.GetString(5)),
                            Comment = reader.GetString(6),
                            CreatedByName = reader.GetString(7),
                            CreatedAt = ParseDate(reader.GetString(8)),
                            PostedAt = reader.IsDBNull(9) ? (DateTime?)null : ParseDate(reader.GetString(9))
                        };
                    }
                }
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // A null or blank filter becomes '', and @q='' in the WHERE clause then
                    // matches every line.
                    string q = (filter ?? string.Empty).Trim();
                    // For uncounted lines counted_at is NULL, so the window ends at @now, giving
                    // the expected quantity if the count happened now. Text matches name, internal
                    // code or any barcode through contains_ci. Uncounted lines sort first, then by
                    // name ignoring case.
                    command.CommandText = @"
SELECT ii.id, ii.inventory_id, ii.product_id, COALESCE(p.internal_code,''),
       COALESCE((SELECT pb.barcode FROM product_barcodes pb WHERE pb.product_id=p.id ORDER BY pb.id LIMIT 1),''),
       p.name, p.unit_name, ii.expected_quantity, ii.actual_quantity, ii.counted_at, ii.unit_cost,
       CAST(ii.expected_quantity AS REAL) + COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
           FROM stock_movements sm
           WHERE sm.product_id=ii.product_id AND sm.warehouse_id=i.warehouse_id
             AND sm.created_at>i.snapshot_at
             AND sm.created_at<=COALESCE(ii.counted_at, @now)),0) AS expected_at_count
FROM inventory_items ii
JOIN inventories i ON i.id=ii.inventory_id
JOIN products p ON p.id=ii.product_id
WHERE ii.inventory_id=@id
  AND (@q='' OR contains_ci(p.name,@q)=1 OR contains_ci(COALESCE(p.internal_code,''),@q)=1
       OR EXISTS(SELECT 1 FROM product_barcodes pb2 WHERE pb2.product_id=p.id AND contains_ci(pb2.barcode,@q)=1))
ORDER BY CASE WHEN ii.actual_quantity IS NULL THEN 0 ELSE 1 END, p.name COLLATE NOCASE;";
                    command.Parameters.AddWithValue("@id", id);
                    command.Parameters.AddWithValue("@q", q);
                    command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            document.Items.Add(new InventoryItem
                            {
                                Id = reader.GetInt64(0),
                                InventoryId = reader.GetInt64(1),
                                ProductId = reader.GetInt64(2),
                                InternalCode = reader.GetString(3),
                                Barcode = reader.GetString(4),
                                ProductName = reader.GetString(5),
                                UnitName = reader.GetString(6),
                                SnapshotQuantity = ToDecimal(reader.GetValue(7)),
                                ActualQuantity = reader.IsDBNull(8) ? (decimal?)null : ToDecimal(reader.GetValue(8)),
                                CountedAt = reader.IsDBNull(9) ? (DateTime?)null : ParseDate(reader.GetString(9)),
                                UnitCost = ToDecimal(reader.GetValue(10)),
                                ExpectedAtCount = ToDecimal(reader.GetValue(11))
                            });
                        }
                    }
                }
            }
            // The counts come from separate queries on new connections and ignore the filter, so
            // TotalItems can be larger than Items.Count when a filter is applied.
            document.TotalItems = CountInventoryItems(id);
            document.CountedCount = CountCountedInventoryItems(id);
            document.DifferenceCount = CountInventoryDifferences(id);
            return document;
        }

        /// <summary>
        /// Adds a warehouse product that appeared after the blank/saved audit snapshot.
        /// The snapshot quantity is computed as of the snapshot time and the actual
        /// quantity remains empty, so zero is never inferred automatically.
        /// </summary>
        public void EnsureInventoryProduct(long inventoryId, long productId)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // CROSS JOIN with both ids fixed yields at most one row, and none when the
                        // inventory is missing or not Draft or the product id does not exist, so
                        // such calls change nothing and raise nothing. Whether repeating a product
                        // is refused depends on a uniqueness constraint in the schema; OR IGNORE
                        // only turns such a conflict into a no-op. is_active is not checked here.
                        command.CommandText = @"
INSERT OR IGNORE INTO inventory_items(inventory_id, product_id, expected_quantity, actual_quantity, counted_at, unit_cost)
SELECT i.id, p.id,
       COALESCE((SELECT SUM(CAST(sm.quantity AS REAL)) FROM stock_movements sm
                 WHERE sm.product_id=p.id AND sm.warehouse_id=i.warehouse_id AND sm.created_at<=i.snapshot_at),0),
       NULL, NULL, p.purchase_price
FROM inventories i CROSS JOIN products p
WHERE i.id=@inventory AND p.id=@product AND i.status='Draft';";
                        command.Parameters.AddWithValue("@inventory", inventoryId);
                        command.Parameters.AddWithValue("@product", productId);
                        command.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Loads the whole unfiltered inventory through GetInventory and scans it for the first
        /// line with this product; returns null when the inventory or the line is absent.
        /// </summary>
        public InventoryItem GetInventoryItemByProduct(long inventoryId, long productId)
        {
            InventoryDocument document = GetInventory(inventoryId, null);
            if (document == null)
            {
                return null;
            }
            foreach (InventoryItem item in document.Items)
            {
                if (item.ProductId == productId)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the snapshot quantity plus movements after snapshot_at up to the given moment,
        /// the same formula used when posting.
        /// </summary>
        public decimal GetExpectedAt(long inventoryId, long productId, DateTime countLocalTime)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT CAST(ii.expected_quantity AS REAL) + COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
FROM stock_movements sm
WHERE sm.product_id=ii.product_id AND sm.warehouse_id=i.warehouse_id
  AND sm.created_at>i.snapshot_at AND sm.created_at<=@at),0)
FROM inventory_items ii JOIN inventories i ON i.id=ii.inventory_id
WHERE ii.inventory_id=@inventory AND ii.product_id=@product;";
                command.Parameters.AddWithValue("@inventory", inventoryId);
                command.Parameters.AddWithValue("@product", productId);
                // The local time is converted to UTC "o" text so it compares with stored
                // timestamps as strings; a DateTime of Unspecified kind is treated as local by
                // ToUniversalTime.
                command.Parameters.AddWithValue("@at", countLocalTime.ToUniversalTime().ToString("o"));
                // With no matching line ExecuteScalar returns null and ToDecimal gives 0, so a
                // missing line and an expected quantity of zero look the same.
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Saves one counted line without a transaction and returns quietly for a null item. The
        /// update affects no row when the line id does not belong to this inventory or the
        /// inventory is no longer Draft, and that outcome is not reported.
        /// </summary>
        public void SaveInventoryItem(long inventoryId, InventoryItem item)
        {
            if (item == null)
            {
                return;
            }
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
UPDATE inventory_items
SET actual_quantity=@actual, counted_at=@counted
WHERE id=@id AND inventory_id=@inventory
  AND EXISTS(SELECT 1 FROM inventories i WHERE i.id=@inventory AND i.status='Draft');";
                // Clearing the actual quantity (null) also clears counted_at, which returns the
                // line to uncounted and removes it from difference and correction queries.
                command.Parameters.AddWithValue("@actual", item.ActualQuantity.HasValue ? ToDb(item.ActualQuantity.Value) : (object)DBNull.Value);
                // Without CountedAt the current local time is used, and either value is stored as
                // UTC "o" text so it falls into the created_at windows correctly.
                command.Parameters.AddWithValue("@counted", item.ActualQuantity.HasValue ? (item.CountedAt ?? DateTime.Now).ToUniversalTime().ToString("o") : (object)DBNull.Value);
                command.Parameters.AddWithValue("@id", item.Id);
                command.Parameters.AddWithValue("@inventory", inventoryId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Saves a Draft inventory and its complete counting sheet atomically.
        /// </summary>
        public void SaveInventory(InventoryDocument inventory, long userId)
        {
            if (inventory == null)
            {
                throw new ArgumentNullException("inventory");
            }
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // A missing inventory returns null, which becomes an empty string, fails
                        // the Draft test and throws the same not-editable message as a posted one.
                        command.CommandText = "SELECT status FROM inventories WHERE id=@id;";
                        command.Parameters.AddWithValue("@id", inventory.Id);
                        if (!string.Equals(Convert.ToString(command.ExecuteScalar()), "Draft", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("Проведену інвентаризацію не можна редагувати.");
                        }
                    }
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "UPDATE inventories SET comment=@comment WHERE id=@id;";
                        command.Parameters.AddWithValue("@comment", DbNullable(inventory.Comment));
                        command.Parameters.AddWithValue("@id", inventory.Id);
                        command.ExecuteNonQuery();
                    }
                    // Only lines present in the list are updated and each is matched by id and
                    // inventory id, so lines left out keep their stored values and a null list
                    // saves only the comment.
                    foreach (InventoryItem item in inventory.Items ?? new List<InventoryItem>())
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
UPDATE inventory_items
SET actual_quantity=@actual, counted_at=@counted
WHERE id=@id AND inventory_id=@inventory;";
                            command.Parameters.AddWithValue("@actual", item.ActualQuantity.HasValue ? ToDb(item.ActualQuantity.Value) : (object)DBNull.Value);
                            command.Parameters.AddWithValue("@counted", item.ActualQuantity.HasValue ? (item.CountedAt ?? DateTime.Now).ToUniversalTime().ToString("o") : (object)DBNull.Value);
                            command.Parameters.AddWithValue("@id", item.Id);
                            command.Parameters.AddWithValue("@inventory", inventory.Id);
                            command.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Posts a Draft inventory. It reads the header and status, requires at least one counted
        /// line, computes each counted line's difference from expected-at-count, inserts a
        /// correction movement for each non-negligible difference at the current time, flips the
        /// status with a guard against concurrent posting, audits, checks integrity and commits.
        /// Uncounted lines get no correction, so their stock stays as the movements already say.
        /// </summary>
        public InventoryPostResult PostInventory(long inventoryId, long userId)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    long warehouseId;
                    string number, status;
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "SELECT warehouse_id, number, status FROM inventories WHERE id=@id;";
                        command.Parameters.AddWithValue("@id", inventoryId);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.Read())
                            {
                                throw new InvalidOperationException("Інвентаризацію не знайдено.");
                            }
                            warehouseId = reader.GetInt64(0);
                            number = reader.GetString(1);
                            status = reader.GetString(2);
                        }
                    }
                    if (!string.Equals(status, "Draft", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Інвентаризацію вже проведено.");
                    }
                    InventoryPostResult result = new InventoryPostResult();
                    int total;
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"
SELECT COUNT(*), SUM(CASE WHEN actual_quantity IS NOT NULL THEN 1 ELSE 0 END)
FROM inventory_items WHERE inventory_id=@id;";
                        command.Parameters.AddWithValue("@id", inventoryId);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            // An aggregate query without GROUP BY always returns one row, so Read
                            // is not checked; with no lines SUM is NULL and the counted count
                            // becomes 0.
                            reader.Read();
                            total = Convert.ToInt32(reader.GetValue(0));
                            result.CountedItems = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
                            result.UncountedItems = total - result.CountedItems;
                        }
                    }
                    // Posting is refused until at least one line has an actual quantity.
                    if (result.CountedItems == 0)
                    {
                        throw new InvalidOperationException("Не пораховано жодного товару.");
                    }

                    List<Tuple<long, decimal, decimal>> corrections = new List<Tuple<long, decimal, decimal>>();
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Only counted lines are read. Example: snapshot 10, −3 moved after the
                        // snapshot and before counted_at, counted 8: diff = 8 − (10 − 3) = +1.
                        // Movements after counted_at are not in the diff, so they stay in effect
                        // on top of the correction.
                        command.CommandText = @"
SELECT ii.product_id,
       CAST(ii.actual_quantity AS REAL) - (CAST(ii.expected_quantity AS REAL) + COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
          FROM stock_movements sm
          WHERE sm.product_id=ii.product_id AND sm.warehouse_id=i.warehouse_id
            AND sm.created_at>i.snapshot_at AND sm.created_at<=ii.counted_at),0)) AS diff,
       ii.unit_cost
FROM inventory_items ii
JOIN inventories i ON i.id=ii.inventory_id
WHERE ii.inventory_id=@id AND ii.actual_quantity IS NOT NULL;";
                        command.Parameters.AddWithValue("@id", inventoryId);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The REAL difference reaches ToDecimal as a double and is parsed
                                // from invariant text; NumberStyles.Any also accepts exponent
                                // forms.
                                corrections.Add(Tuple.Create(reader.GetInt64(0), ToDecimal(reader.GetValue(1)), ToDecimal(reader.GetValue(2))));
                            }
                        }
                    }
                    string now = DateTime.UtcNow.ToString("o");
                    foreach (Tuple<long, decimal, decimal> item in corrections)
                    {
                        decimal diff = item.Item2;
                        // Differences under 0.000001 in size are treated as REAL rounding noise
                        // and skipped, the same tolerance the difference-count queries use.
                        if (Math.Abs(diff) < 0.000001m)
                        {
                            continue;
                        }
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // Corrections carry the signed difference (+1 adds stock, −2 removes
                            // it), reference_type 'Inventory' and the line's unit cost copied when
                            // the line was created.
                            command.CommandText = @"
INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost,
                            reference_type, reference_id, user_id, created_at)
VALUES(@product, @warehouse, 'InventoryCorrection', @quantity, @cost, 'Inventory', @reference, @user, @now);";
                            command.Parameters.AddWithValue("@product", item.Item1);
                            command.Parameters.AddWithValue("@warehouse", warehouseId);
                            command.Parameters.AddWithValue("@quantity", ToDb(diff));
                            command.Parameters.AddWithValue("@cost", ToDb(item.Item3));
                            command.Parameters.AddWithValue("@reference", inventoryId);
                            command.Parameters.AddWithValue("@user", userId);
                            command.Parameters.AddWithValue("@now", now);
                            command.ExecuteNonQuery();
                        }
                        result.CorrectedItems++;
                        result.NetQuantityCorrection += diff;
                    }
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // The status='Draft' condition makes the update affect no row if another
                        // operation posted the inventory after the first read; the throw then
                        // rolls back the corrections inserted above.
                        command.CommandText = "UPDATE inventories SET status='Posted', posted_at=@now WHERE id=@id AND status='Draft';";
                        command.Parameters.AddWithValue("@now", now);
                        command.Parameters.AddWithValue("@id", inventoryId);
                        if (command.ExecuteNonQuery() != 1)
                        {
                            throw new InvalidOperationException("Інвентаризацію вже було проведено або змінено іншою операцією.");
                        }
                    }
                    AddAudit(connection, tx, userId, "INVENTORY_POSTED", "Inventory", inventoryId,
                        number + "; counted=" + result.CountedItems + "; corrections=" + result.CorrectedItems + "; uncounted=" + result.UncountedItems, now);
                    // EnsureInventory receives the number of corrections written and runs before
                    // Commit, so its failure rolls back the posting.
                    TransactionIntegrity.EnsureInventory(connection, tx, inventoryId, result.CorrectedItems);
                    tx.Commit();
                    return result;
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Counts every line of the inventory on its own connection.
        /// </summary>
        private int CountInventoryItems(long id)
        {
            return ScalarCount("SELECT COUNT(*) FROM inventory_items WHERE inventory_id=@id;", id);
        }

        /// <summary>
        /// Counts lines that have an actual quantity, whatever it is, zero included.
        /// </summary>
        private int CountCountedInventoryItems(long id)
        {
            return ScalarCount("SELECT COUNT(*) FROM inventory_items WHERE inventory_id=@id AND actual_quantity IS NOT NULL;", id);
        }

        /// <summary>
        /// Uses the same difference rule and 0.000001 tolerance as GetInventories, so the detail
        /// view and the list report the same number.
        /// </summary>
        private int CountInventoryDifferences(long id)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT COUNT(*) FROM inventory_items ii JOIN inventories i ON i.id=ii.inventory_id
WHERE ii.inventory_id=@id AND ii.actual_quantity IS NOT NULL
AND ABS(CAST(ii.actual_quantity AS REAL) - (CAST(ii.expected_quantity AS REAL) + COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
FROM stock_movements sm WHERE sm.product_id=ii.product_id AND sm.warehouse_id=i.warehouse_id
AND sm.created_at>i.snapshot_at AND sm.created_at<=ii.counted_at),0)))>0.000001;";
                command.Parameters.AddWithValue("@id", id);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        private int ScalarCount(string sql, long id)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("@id", id);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Writes on the caller's connection and transaction, so the audit row commits or rolls
        /// back together with the operation it describes; null details are stored as an empty
        /// string.
        /// </summary>
        private static void AddAudit(SqliteConnection connection, SqliteTransaction tx, long userId, string action, string entityType, long entityId, string details, string now)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@user, @action, @entityType, @entityId, @details, @now);";
                command.Parameters.AddWithValue("@user", userId);
                command.Parameters.AddWithValue("@action", action);
                command.Parameters.AddWithValue("@entityType", entityType);
                command.Parameters.AddWithValue("@entityId", entityId);
                command.Parameters.AddWithValue("@details", details ?? string.Empty);
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Blank or whitespace-only text becomes NULL, anything else is trimmed: "  note " is
        /// stored as "note".
        /// </summary>
        private static object DbNullable(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Invariant formatting keeps the decimal's own scale: 2.50m is stored as "2.50", 1234.5m
        /// as "1234.5", never with a comma.
        /// </summary>
        private static string ToDb(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NULL, DBNull and anything that does not parse all become 0, so a bad value reads as zero
        /// instead of throwing. A numeric value is first turned into invariant text and then
        /// parsed: an integer 5 becomes 5m.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0m;
            }
            decimal result;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0m;
        }

        /// <summary>
        /// RoundtripKind keeps a trailing Z as UTC, and ToLocalTime then converts for display; text
        /// without an offset parses as Unspecified, which ToLocalTime treats as UTC. Unparseable
        /// text returns DateTime.MinValue unconverted.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            DateTime result;
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result))
            {
                return DateTime.MinValue;
            }
            return result.ToLocalTime();
        }
    }
}
