/*
 * Plans and applies bulk edits to products: a request is checked, then turned into one preview row
 * per product that holds the old and new catalog fields and stock. Preview builds these rows from
 * candidates loaded through the repositories. Apply reloads each product inside one write
 * transaction and rejects the whole batch if the stored state or the recalculated result differs
 * from the accepted preview. It then saves catalog changes and records stock changes as a single
 * posted inventory with one correction movement per product. A backup is requested before the
 * transaction opens, and one audit entry describes the batch.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Holds no per-call state apart from the three repository and service instances, so Preview
    /// and Apply depend only on their arguments and the database.
    /// </summary>
    public sealed class ProductBulkEditService
    {
        /// <summary>
        /// Upper bound on the number of products in one request, and on how many candidate rows are
        /// loaded.
        /// </summary>
        public const int MaximumProductsPerBatch = 10000;
        private readonly ProductRepository _products = new ProductRepository();
        private readonly StockRepository _stock = new StockRepository();
        private readonly BackupService _backups = new BackupService();

        /// <summary>
        /// Clamps the limit into 1..MaximumProductsPerBatch, so 0 or a negative value becomes 1 and
        /// 50000 becomes 10000. It then searches with empty criteria.
        /// </summary>
        public List<Product> LoadCandidates(long warehouseId, int limit = MaximumProductsPerBatch)
        {
            var safeLimit = Math.Min(Math.Max(limit, 1), MaximumProductsPerBatch);
            var rows = _products.SearchAdvanced(new ProductSearchCriteria(), safeLimit, false);
            // For any warehouse id other than 1, the StockQuantity returned by the search is
            // replaced with the balance from the stock repository for that warehouse. For id 1 the
            // search values are kept as they are.
            if (warehouseId != 1)
                foreach (var row in rows)
                    row.StockQuantity = _stock.GetBalance(row.Id, warehouseId);
            return rows;
        }

        /// <summary>
        /// Builds preview rows without writing anything. The same request and rows are meant to be
        /// passed back to Apply.
        /// </summary>
        public List<ProductBulkPreviewRow> Preview(ProductBulkEditRequest request)
        {
            // ValidateRequest also rewrites request.ProductIds to positive, distinct ids, so the
            // set below has the same count as the list.
            ValidateRequest(request);
            var wanted = new HashSet<long>(request.ProductIds);
            // Only loaded candidates whose id was requested are kept, keyed by id. The keys are
            // unique because the ids come from product rows.
            var products = LoadCandidates(request.WarehouseId).Where(x => wanted.Contains(x.Id)).ToDictionary(x => x.Id);
            // Any requested id that does not appear among the loaded candidates makes the counts
            // differ, so the whole preview fails rather than returning a partial list.
            if (products.Count != wanted.Count)
                throw new InvalidOperationException("Частину вибраних товарів не знайдено. Оновіть список і повторіть вибір.");
            // Rows come back in the order the ids were requested, one per distinct id.
            return request.ProductIds.Distinct().Select(id => BuildPreview(products[id], request)).ToList();
        }

        /// <summary>
        /// Applies a previously built preview. Every product is checked again and recalculated
        /// inside the transaction, so nothing is written unless all rows still match the accepted
        /// preview exactly.
        /// </summary>
        public ProductBulkEditResult Apply(ProductBulkEditRequest request, IReadOnlyList<ProductBulkPreviewRow> acceptedPreview, User user)
        {
            // Editing products always needs products.edit. Stock operations additionally need
            // inventory.count, checked after validation.
            PermissionService.Demand(user, "products.edit", "масового редагування товарів");
            ValidateRequest(request);
            if (request.StockOperation != BulkStockOperation.None)
                PermissionService.Demand(user, "inventory.count", "масової зміни складських залишків");
            // A null preview, or one whose row count differs from the number of requested ids, is
            // treated as stale.
            if (acceptedPreview == null || acceptedPreview.Count != request.ProductIds.Distinct().Count())
                throw new InvalidOperationException("Попередній перегляд застарів. Сформуйте його ще раз.");
            // Rejects a batch in which every row is unchanged, before any backup or transaction is
            // started.
            if (!acceptedPreview.Any(x => x.CatalogChanged || x.StockChanged))
                throw new InvalidOperationException("Обрані налаштування не створюють жодної фактичної зміни.");

            // The backup is taken before the connection opens and is not undone if the transaction
            // later fails. The result may be null, which is why its FilePath is read with ?.
            // below.
            var backup = _backups.CreatePreBulkProductBackup();
            // One id ties together the audit entries and the inventory comment for this batch.
            var batchId = Guid.NewGuid().ToString("N");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // Validates the warehouse inside the same transaction that later writes its
                    // stock movements.
                    EnsureWarehouse(connection, tx, request.WarehouseId);

                    var currentRows = new List<ProductBulkPreviewRow>();
                    foreach (var accepted in acceptedPreview)
                    {
                        // Reads the product through the transaction's connection, with stock
                        // summed from movements for the requested warehouse.
                        var current = LoadProduct(connection, tx, accepted.Original.Id, request.WarehouseId);
                        // Compares catalog fields, stock and barcodes with the preview's original.
                        // The first product that differs aborts the whole batch.
                        if (!SameState(current, accepted.Original, accepted.OldStock))
                            throw new InvalidOperationException("Товар «" + accepted.Original.Name + "» змінився після попереднього перегляду. Операцію не застосовано; оновіть список.");

                        // Recomputes the row from current data. A changed request, or different
                        // rounding on this data, would make the result differ from what the user
                        // accepted.
                        var recalculated = BuildPreview(current, request);
                        if (!SameResult(recalculated, accepted))
                            throw new InvalidOperationException("Розрахунок для товару «" + accepted.Original.Name + "» змінився. Сформуйте попередній перегляд ще раз.");
                        // The recalculated rows, not the caller's rows, are the ones that get
                        // written.
                        currentRows.Add(recalculated);
                    }

                    // Only rows with catalog differences are saved; stock-only rows skip this
                    // step.
                    foreach (var row in currentRows.Where(x => x.CatalogChanged))
                        _products.SaveInTransaction(row.Updated, user.Id, connection, tx, "BulkEdit");

                    var stockRows = currentRows.Where(x => x.StockChanged).ToList();
                    long? inventoryId = null;
                    string inventoryNumber = null;
                    if (stockRows.Count > 0)
                    {
                        // All stock changes for the batch go into one inventory document, and its
                        // generated number is returned through the out parameter.
                        inventoryId = CreatePostedInventory(connection, tx, request, stockRows, user.Id, batchId, out inventoryNumber);
                        // Called with the inventory id and the number of rows that should have
                        // been written to it.
                        TransactionIntegrity.EnsureInventory(connection, tx, inventoryId.Value, stockRows.Count);
                    }

                    // Batch audit uses entity id 0. The comment is cleaned so it stays on one line
                    // inside the details string, and "none" is written when no inventory was
                    // created.
                    AddAudit(connection, tx, user.Id, "PRODUCT_BULK_EDIT", "ProductBulkBatch", 0,
                        "batch=" + batchId + "; selected=" + currentRows.Count + "; catalog=" + currentRows.Count(x => x.CatalogChanged) +
                        "; stock=" + stockRows.Count + "; inventory=" + (inventoryNumber ?? "none") + "; " + CleanComment(request.Comment));
                    // Commit happens only after all saves, the inventory and the audit have
                    // succeeded. Any exception before this point reaches the rollback below.
                    tx.Commit();
                    return new ProductBulkEditResult
                    {
                        SelectedCount = currentRows.Count,
                        CatalogChangedCount = currentRows.Count(x => x.CatalogChanged),
                        StockChangedCount = stockRows.Count,
                        InventoryId = inventoryId,
                        InventoryNumber = inventoryNumber,
                        BackupFilePath = backup?.FilePath,
                        BatchId = batchId
                    };
                }
                catch
                {
                    // A failing rollback is swallowed so that the bare throw rethrows the original
                    // exception rather than the rollback error.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Computes the new product from a clone of the source, so the source and the returned
        /// Original stay untouched. It throws if any field ends up empty, too long or negative.
        /// </summary>
        private static ProductBulkPreviewRow BuildPreview(Product source, ProductBulkEditRequest request)
        {
            var updated = Clone(source);
            if (request.ChangeCategory)
            {
                updated.CategoryId = request.CategoryId;
                // Category id and name are copied as given, and a null name is stored as an empty
                // string.
                updated.CategoryName = request.CategoryName ?? string.Empty;
            }
            if (request.ChangeUnit)
                updated.UnitName = UnitRules.Normalize(request.UnitName);
            if (request.ChangeActive)
                updated.IsActive = request.IsActive;

            // Name editing always starts from the source name.
            updated.Name = ApplyName(source.Name, request);
            // Purchase price is computed first, from source values only. ValidateRequest forbids
            // the two formulas that would read purchase or retail price for this field.
            updated.PurchasePrice = ApplyNumeric(source.PurchasePrice, request.PurchasePriceOperation, request.PurchasePriceValue, source.PurchasePrice, source.RetailPrice, source.Name, "собівартість", 4);
            // Retail price receives the already updated purchase price, so a markup uses the new
            // cost. For example, cost set to 80 with a 25 percent markup gives 80 * 1.25 = 100.
            updated.RetailPrice = ApplyNumeric(source.RetailPrice, request.RetailPriceOperation, request.RetailPriceValue, updated.PurchasePrice, source.RetailPrice, source.Name, "роздрібна ціна", 4);
            // Rounding is applied only when the retail price was actually operated on, so
            // unchanged prices are never re-rounded.
            if (request.RetailPriceOperation != BulkNumericOperation.None)
                updated.RetailPrice = RoundRetail(updated.RetailPrice, request.RetailRounding);
            // Minimum price and minimum stock see both updated prices. For example,
            // PercentOfRetail 90 on a new retail price of 100 gives 90.
            updated.MinimumPrice = ApplyNumeric(source.MinimumPrice, request.MinimumPriceOperation, request.MinimumPriceValue, updated.PurchasePrice, updated.RetailPrice, source.Name, "мінімальна ціна", 4);
            updated.MinimumStock = ApplyNumeric(source.MinimumStock, request.MinimumStockOperation, request.MinimumStockValue, updated.PurchasePrice, updated.RetailPrice, source.Name, "мінімальний залишок", 3);

            // The trim inside ApplyName can empty a name, for example when Replace removes the
            // whole text.
            if (updated.Name.Length == 0)
                throw new InvalidOperationException("Після зміни назва товару «" + source.Name + "» стала порожньою.");
            if (updated.Name.Length > 300)
                throw new InvalidOperationException("Назва товару «" + source.Name + "» після зміни перевищує 300 символів.");
            if (updated.PurchasePrice < 0 || updated.RetailPrice < 0 || updated.MinimumPrice < 0 || updated.MinimumStock < 0)
                throw new InvalidOperationException("Для товару «" + source.Name + "» розраховано від’ємне значення. Змініть параметри операції.");

            // Stock is calculated separately from the catalog fields and may be negative within
            // the range that ApplyStock allows.
            var newStock = ApplyStock(source.StockQuantity, request.StockOperation, request.StockValue, source.Name);
            var catalogChanged = !SameCatalog(source, updated);
            // Differences below 0.000001 count as no change, the same tolerance used by SameState
            // and SameResult.
            var stockChanged = Math.Abs(newStock - source.StockQuantity) >= 0.000001m;
            return new ProductBulkPreviewRow
            {
                Original = Clone(source),
                Updated = updated,
                OldStock = source.StockQuantity,
                NewStock = newStock,
                CatalogChanged = catalogChanged,
                StockChanged = stockChanged,
                Changes = DescribeChanges(source, updated, source.StockQuantity, newStock)
            };
        }

        /// <summary>
        /// Applies one numeric operation and rounds half away from zero to the given number of
        /// decimals. For example, IncreasePercent 10 on 19.99 gives 21.989, and with 3 decimals
        /// 9.99955 would round to 10.000. Negative results throw before rounding.
        /// </summary>
        private static decimal ApplyNumeric(decimal current, BulkNumericOperation operation, decimal value, decimal purchasePrice, decimal retailPrice, string productName, string fieldName, int decimals)
        {
            decimal result;
            switch (operation)
            {
                // None returns the current value without rounding, so stored precision is kept
                // when the field is left alone.
                case BulkNumericOperation.None: return current;
                case BulkNumericOperation.Set: result = value; break;
                case BulkNumericOperation.IncreasePercent: result = current * (1 + value / 100m); break;
                // A percentage above 100 goes negative, for example 150 percent off 10 gives -5,
                // and the check below then rejects it.
                case BulkNumericOperation.DecreasePercent: result = current * (1 - value / 100m); break;
                case BulkNumericOperation.Add: result = current + value; break;
                case BulkNumericOperation.Subtract: result = current - value; break;
                case BulkNumericOperation.MarkupFromPurchase: result = purchasePrice * (1 + value / 100m); break;
                // PercentOfRetail 40 on a retail price of 250 gives 100.
                case BulkNumericOperation.PercentOfRetail: result = retailPrice * value / 100m; break;
                default: throw new InvalidOperationException("Невідома числова операція.");
            }
            if (result < 0)
                throw new InvalidOperationException("Операція «" + fieldName + "» дає від’ємне значення для товару «" + productName + "».");
            return decimal.Round(result, decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Computes the new stock, rounded to 3 decimals and bounded to plus or minus 100,000,000.
        /// Negative balances inside that range are allowed, for example 5 minus 7.5 gives -2.5.
        /// </summary>
        private static decimal ApplyStock(decimal current, BulkStockOperation operation, decimal value, string productName)
        {
            decimal result;
            switch (operation)
            {
                case BulkStockOperation.None: return current;
                // SetZero returns before rounding and the range check, so any StockValue is
                // ignored.
                case BulkStockOperation.SetZero: return 0m;
                case BulkStockOperation.SetExact: result = value; break;
                case BulkStockOperation.Add: result = current + value; break;
                case BulkStockOperation.Subtract: result = current - value; break;
                default: throw new InvalidOperationException("Невідома операція із залишком.");
            }
            result = decimal.Round(result, 3, MidpointRounding.AwayFromZero);
            if (result < -100000000m || result > 100000000m)
                throw new InvalidOperationException("Новий залишок товару «" + productName + "» виходить за допустимий діапазон.");
            return result;
        }

        /// <summary>
        /// Rounds a retail price by the chosen mode. Zero or negative input always becomes 0,
        /// whatever the mode.
        /// </summary>
        private static decimal RoundRetail(decimal value, BulkRoundingMode mode)
        {
            if (value <= 0m)
                return 0m;
            switch (mode)
            {
                case BulkRoundingMode.NearestTenth:
                    // 12.34 becomes 12.3, and 12.35 becomes 12.4.
                    return decimal.Round(value, 1, MidpointRounding.AwayFromZero);
                case BulkRoundingMode.UpTenth:
                    // Always rounds up to the next tenth, so 12.31 becomes 12.4 while 12.30 stays
                    // 12.3.
                    return Math.Ceiling(value * 10m) / 10m;
                case BulkRoundingMode.NearestHalf:
                    // Doubles, rounds and halves. For example, 12.25 gives 24.5, which rounds away
                    // from zero to 25, giving 12.5; and 12.2 gives 24.4, then 24, giving 12.0.
                    return decimal.Round(value * 2m, 0, MidpointRounding.AwayFromZero) / 2m;
                case BulkRoundingMode.UpHalf:
                    // 12.01 becomes 12.5, and 12.5 stays 12.5.
                    return Math.Ceiling(value * 2m) / 2m;
                case BulkRoundingMode.UpWhole:
                    return Math.Ceiling(value);
                case BulkRoundingMode.NextEnding90:
                    var wholePart = Math.Floor(value);
                    // Prices up to and including the .90 of their whole part end at .90, and
                    // anything above moves to the next .90. For example, 12.40 and 12.90 become
                    // 12.90, and 12.95 becomes 13.90.
                    var offset = value <= wholePart + 0.9m ? 0.9m : 1.9m;
                    return wholePart + offset;
                default:
                    // Any mode not listed above falls through to the shared pricing rule.
                    return PricingRules.ToRetailTenth(value);
            }
        }

        /// <summary>
        /// Prefix, Suffix and Replace trim the result. Any other operation returns the name
        /// unchanged and untrimmed, with null turned into an empty string.
        /// </summary>
        private static string ApplyName(string current, ProductBulkEditRequest request)
        {
            current = current ?? string.Empty;
            var value = request.NameValue ?? string.Empty;
            switch (request.NameOperation)
            {
                // The value is joined with no separator, so any space must be included in
                // NameValue itself.
                case BulkNameOperation.Prefix: return (value + current).Trim();
                case BulkNameOperation.Suffix: return (current + value).Trim();
                // The replacement may be empty, which deletes every match.
                case BulkNameOperation.Replace: return ReplaceIgnoreCase(current, request.NameFind ?? string.Empty, value).Trim();
                default: return current;
            }
        }

        /// <summary>
        /// Replaces every non-overlapping match from left to right, ignoring case under the current
        /// culture. For example, "Cable USB cable" with find "cable" and replacement "Wire" gives
        /// "Wire USB Wire".
        /// </summary>
        private static string ReplaceIgnoreCase(string source, string find, string replacement)
        {
            // An empty search string returns the source as is, which avoids an endless loop at
            // index 0.
            if (find.Length == 0) return source;
            var result = new StringBuilder();
            var index = 0;
            while (true)
            {
                var found = source.IndexOf(find, index, StringComparison.CurrentCultureIgnoreCase);
                if (found < 0)
                {
                    result.Append(source, index, source.Length - index);
                    return result.ToString();
                }
                result.Append(source, index, found - index);
                result.Append(replacement);
                // Searching resumes after the match in the source, so text from the replacement is
                // never searched again.
                index = found + find.Length;
            }
        }

        /// <summary>
        /// Builds the human-readable list of changes shown in the preview, with entries joined by
        /// "; ". A fixed no-changes text is returned when nothing differs.
        /// </summary>
        private static string DescribeChanges(Product before, Product after, decimal stockBefore, decimal stockAfter)
        {
            var items = new List<string>();
            if (!string.Equals(before.Name, after.Name, StringComparison.Ordinal)) items.Add("назва: «" + before.Name + "» → «" + after.Name + "»");
            // Categories are compared by id but shown by name, with a dash for an empty name.
            if (before.CategoryId != after.CategoryId) items.Add("група: " + Display(before.CategoryName) + " → " + Display(after.CategoryName));
            // Unit names that differ only in letter case are not reported.
            if (!string.Equals(before.UnitName, after.UnitName, StringComparison.OrdinalIgnoreCase)) items.Add("од.: " + before.UnitName + " → " + after.UnitName);
            if (before.PurchasePrice != after.PurchasePrice) items.Add("собівартість: " + before.PurchasePrice.ToString("N2") + " → " + after.PurchasePrice.ToString("N2"));
            if (before.RetailPrice != after.RetailPrice) items.Add("роздріб: " + before.RetailPrice.ToString("N2") + " → " + after.RetailPrice.ToString("N2"));
            if (before.MinimumPrice != after.MinimumPrice) items.Add("мін. ціна: " + before.MinimumPrice.ToString("N2") + " → " + after.MinimumPrice.ToString("N2"));
            if (before.MinimumStock != after.MinimumStock) items.Add("мін. залишок: " + before.MinimumStock.ToString("0.###") + " → " + after.MinimumStock.ToString("0.###"));
            if (before.IsActive != after.IsActive) items.Add("стан: " + (before.IsActive ? "активний" : "неактивний") + " → " + (after.IsActive ? "активний" : "неактивний"));
            // Stock uses the same 0.000001 tolerance as StockChanged, so the text and the flag
            // agree.
            if (Math.Abs(stockBefore - stockAfter) >= 0.000001m) items.Add("залишок: " + stockBefore.ToString("0.###") + " → " + stockAfter.ToString("0.###"));
            return items.Count == 0 ? "Без фактичних змін" : string.Join("; ", items);
        }

        /// <summary>
        /// Writes a posted inventory with one item and one correction movement per stock row, plus
        /// an audit entry. All use the caller's transaction and one shared UTC timestamp.
        /// </summary>
        private static long CreatePostedInventory(SqliteConnection connection, SqliteTransaction tx, ProductBulkEditRequest request, List<ProductBulkPreviewRow> rows, long userId, string batchId, out string number)
        {
            var now = DateTime.UtcNow.ToString("o");
            long inventoryId;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // The row is inserted with a placeholder number because the real number is derived
                // from the id, which only exists after the insert. last_insert_rowid returns that
                // id in the same command.
                command.CommandText = @"INSERT INTO inventories(number,warehouse_id,status,snapshot_at,comment,created_by,created_at,posted_at)
VALUES('PENDING',@warehouse,'Posted',@now,@comment,@user,@now,@now); SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@warehouse", request.WarehouseId);
                command.Parameters.AddWithValue("@now", now);
                command.Parameters.AddWithValue("@comment", "Пакетна зміна товарів " + batchId + (string.IsNullOrWhiteSpace(request.Comment) ? string.Empty : "; " + request.Comment.Trim()));
                command.Parameters.AddWithValue("@user", userId);
                inventoryId = Convert.ToInt64(command.ExecuteScalar());
            }
            // The id is zero-padded to six digits, so id 42 becomes INV-000042. Larger ids simply
            // get more digits.
            number = "INV-" + inventoryId.ToString("D6");
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "UPDATE inventories SET number=@n WHERE id=@id;";
                command.Parameters.AddWithValue("@n", number);
                command.Parameters.AddWithValue("@id", inventoryId);
                command.ExecuteNonQuery();
            }
            foreach (var row in rows)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"INSERT INTO inventory_items(inventory_id,product_id,expected_quantity,actual_quantity,counted_at,unit_cost)
VALUES(@inventory,@product,@expected,@actual,@now,@cost);";
                    command.Parameters.AddWithValue("@inventory", inventoryId);
                    command.Parameters.AddWithValue("@product", row.Original.Id);
                    // Decimals are stored as invariant-culture strings through Db, so the decimal
                    // separator does not depend on the machine locale.
                    command.Parameters.AddWithValue("@expected", Db(row.OldStock));
                    command.Parameters.AddWithValue("@actual", Db(row.NewStock));
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@cost", Db(row.Updated.PurchasePrice));
                    command.ExecuteNonQuery();
                }
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@product,@warehouse,'InventoryCorrection',@quantity,@cost,'Inventory',@inventory,@user,@now);";
                    command.Parameters.AddWithValue("@product", row.Original.Id);
                    command.Parameters.AddWithValue("@warehouse", request.WarehouseId);
                    // The movement holds the difference, for example 3 minus 5 gives -2, so
                    // summing movements gives the new balance.
                    command.Parameters.AddWithValue("@quantity", Db(row.NewStock - row.OldStock));
                    command.Parameters.AddWithValue("@cost", Db(row.Updated.PurchasePrice));
                    command.Parameters.AddWithValue("@inventory", inventoryId);
                    command.Parameters.AddWithValue("@user", userId);
                    command.Parameters.AddWithValue("@now", now);
                    command.ExecuteNonQuery();
                }
            }
            AddAudit(connection, tx, userId, "INVENTORY_BULK_POSTED", "Inventory", inventoryId, number + "; batch=" + batchId + "; corrections=" + rows.Count);
            return inventoryId;
        }

        /// <summary>
        /// Reads a product and its stock through the open transaction. Stock is the sum of every
        /// movement for this product in the given warehouse, or 0 when there are none. A missing
        /// product throws.
        /// </summary>
        private static Product LoadProduct(SqliteConnection connection, SqliteTransaction tx, long id, long warehouseId)
        {
            Product product;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Null internal code, sku and category name are read as empty strings, and a null
                // category id becomes a null CategoryId.
                command.CommandText = @"SELECT p.id,COALESCE(p.internal_code,''),COALESCE(p.sku,''),p.name,p.category_id,COALESCE(c.name,''),p.unit_name,
p.purchase_price,p.retail_price,p.minimum_price,p.minimum_stock,p.is_active,p.is_weighted,
COALESCE((SELECT SUM(CAST(sm.quantity AS REAL)) FROM stock_movements sm WHERE sm.product_id=p.id AND sm.warehouse_id=@warehouse),0)
FROM products p LEFT JOIN product_categories c ON c.id=p.category_id WHERE p.id=@id;";
                command.Parameters.AddWithValue("@warehouse", warehouseId);
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException("Товар більше не існує: ID " + id + ".");
                    product = new Product
                    {
                        Id = reader.GetInt64(0),
                        InternalCode = reader.GetString(1),
                        Sku = reader.GetString(2),
                        Name = reader.GetString(3),
                        CategoryId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                        CategoryName = reader.GetString(5),
                        UnitName = reader.GetString(6),
                        PurchasePrice = Dec(reader.GetValue(7)),
                        RetailPrice = Dec(reader.GetValue(8)),
                        MinimumPrice = Dec(reader.GetValue(9)),
                        MinimumStock = Dec(reader.GetValue(10)),
                        IsActive = reader.GetInt32(11) != 0,
                        IsWeighted = reader.GetInt32(12) != 0,
                        StockQuantity = Dec(reader.GetValue(13))
                    };
                }
            }
            // Barcodes are loaded in id order. SameBarcodes ignores order anyway.
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT barcode FROM product_barcodes WHERE product_id=@id ORDER BY id;";
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        product.Barcodes.Add(reader.GetString(0));
            }
            return product;
        }

        /// <summary>
        /// Checks the request and normalises it in place. ProductIds becomes a list of distinct
        /// positive ids, and a null list ends up empty and is rejected.
        /// </summary>
        private static void ValidateRequest(ProductBulkEditRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            request.ProductIds = (request.ProductIds ?? new List<long>()).Where(x => x > 0).Distinct().ToList();
            if (request.ProductIds.Count == 0)
                throw new InvalidOperationException("Не вибрано жодного товару.");
            if (request.ProductIds.Count > MaximumProductsPerBatch)
                throw new InvalidOperationException("За один пакет можна змінити не більше " + MaximumProductsPerBatch + " товарів.");
            if (request.WarehouseId <= 0)
                throw new InvalidOperationException("Не вибрано склад.");
            if (request.ChangeUnit && string.IsNullOrWhiteSpace(request.UnitName))
                throw new InvalidOperationException("Вкажіть нову одиницю виміру.");
            // Replace needs a non-empty search text, while an empty replacement value is accepted.
            if (request.NameOperation == BulkNameOperation.Replace && string.IsNullOrEmpty(request.NameFind))
                throw new InvalidOperationException("Для заміни в назвах укажіть текст, який потрібно знайти.");
            if ((request.NameOperation == BulkNameOperation.Prefix || request.NameOperation == BulkNameOperation.Suffix) && string.IsNullOrEmpty(request.NameValue))
                throw new InvalidOperationException("Вкажіть текст для зміни назв.");
            foreach (var operation in new[]
            {
                Tuple.Create(request.PurchasePriceOperation, request.PurchasePriceValue, "собівартості"),
                Tuple.Create(request.RetailPriceOperation, request.RetailPriceValue, "роздрібної ціни"),
                Tuple.Create(request.MinimumPriceOperation, request.MinimumPriceValue, "мінімальної ціни"),
                Tuple.Create(request.MinimumStockOperation, request.MinimumStockValue, "мінімального залишку")
            })
            {
                // Negative values are rejected for every operation, so decreases are expressed
                // with DecreasePercent or Subtract and a positive value.
                if (operation.Item1 != BulkNumericOperation.None && operation.Item2 < 0)
                    throw new InvalidOperationException("Значення для " + operation.Item3 + " не може бути від’ємним.");
            }
            // SetZero ignores StockValue, so a negative value is allowed only there.
            if (request.StockOperation != BulkStockOperation.None && request.StockOperation != BulkStockOperation.SetZero && request.StockValue < 0)
                throw new InvalidOperationException("Величина зміни залишку не може бути від’ємною.");
            // These two formulas read purchase or retail price, which makes no sense as the base
            // for cost itself.
            if (request.PurchasePriceOperation == BulkNumericOperation.MarkupFromPurchase || request.PurchasePriceOperation == BulkNumericOperation.PercentOfRetail)
                throw new InvalidOperationException("Для собівартості вибрано непідтримувану формулу.");
            if (request.MinimumStockOperation == BulkNumericOperation.MarkupFromPurchase || request.MinimumStockOperation == BulkNumericOperation.PercentOfRetail)
                throw new InvalidOperationException("Для мінімального залишку вибрано непідтримувану формулу.");
            // Each flag or non-None operation counts as an action, even one that may end up
            // changing nothing. That case is caught later in Apply.
            var hasAction = request.ChangeCategory || request.ChangeUnit || request.ChangeActive || request.NameOperation != BulkNameOperation.None ||
                request.PurchasePriceOperation != BulkNumericOperation.None || request.RetailPriceOperation != BulkNumericOperation.None ||
                request.MinimumPriceOperation != BulkNumericOperation.None || request.MinimumStockOperation != BulkNumericOperation.None ||
                request.StockOperation != BulkStockOperation.None;
            if (!hasAction)
                throw new InvalidOperationException("Не вибрано жодної пакетної зміни.");
        }

        /// <summary>
        /// Throws unless exactly one warehouse row has the given id.
        /// </summary>
        private static void EnsureWarehouse(SqliteConnection connection, SqliteTransaction tx, long id)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COUNT(*) FROM warehouses WHERE id=@id;";
                command.Parameters.AddWithValue("@id", id);
                if (Convert.ToInt32(command.ExecuteScalar()) != 1)
                    throw new InvalidOperationException("Склад не знайдено.");
            }
        }

        /// <summary>
        /// Stored data matches the preview when the catalog fields are equal, stock is within
        /// 0.000001, and both barcode sets are equal.
        /// </summary>
        private static bool SameState(Product current, Product expected, decimal expectedStock)
        {
            return SameCatalog(current, expected) && Math.Abs(current.StockQuantity - expectedStock) < 0.000001m && SameBarcodes(current.Barcodes, expected.Barcodes);
        }

        /// <summary>
        /// Only the new catalog fields and new stock are compared; the change text and the flags
        /// are not.
        /// </summary>
        private static bool SameResult(ProductBulkPreviewRow current, ProductBulkPreviewRow accepted)
        {
            return SameCatalog(current.Updated, accepted.Updated) && Math.Abs(current.NewStock - accepted.NewStock) < 0.000001m;
        }

        /// <summary>
        /// Compares the editable and identifying fields. CategoryName, IsWeighted, stock and
        /// barcodes are not part of this comparison. A null Sku equals an empty one, and units are
        /// compared after normalisation.
        /// </summary>
        private static bool SameCatalog(Product a, Product b)
        {
            return a.Id == b.Id && string.Equals(a.InternalCode, b.InternalCode, StringComparison.Ordinal) &&
                string.Equals(a.Sku ?? "", b.Sku ?? "", StringComparison.Ordinal) &&
                string.Equals(a.Name, b.Name, StringComparison.Ordinal) && a.CategoryId == b.CategoryId &&
                string.Equals(UnitRules.Normalize(a.UnitName), UnitRules.Normalize(b.UnitName), StringComparison.Ordinal) &&
                a.PurchasePrice == b.PurchasePrice && a.RetailPrice == b.RetailPrice && a.MinimumPrice == b.MinimumPrice &&
                a.MinimumStock == b.MinimumStock && a.IsActive == b.IsActive;
        }

        private static bool SameBarcodes(IEnumerable<string> a, IEnumerable<string> b)
        {
            // Barcodes are compared as case-insensitive sets, so order and duplicates are ignored.
            // Null on either side counts as empty.
            return new HashSet<string>(a ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase)
                .SetEquals(b ?? Enumerable.Empty<string>());
        }

        /// <summary>
        /// Copies every field, and the barcode list into a new list, so edits to the clone never
        /// touch the source. A null list becomes empty.
        /// </summary>
        private static Product Clone(Product p)
        {
            return new Product
            {
                Id = p.Id, InternalCode = p.InternalCode, Sku = p.Sku, Name = p.Name, CategoryId = p.CategoryId,
                CategoryName = p.CategoryName, UnitName = p.UnitName, PurchasePrice = p.PurchasePrice,
                RetailPrice = p.RetailPrice, MinimumPrice = p.MinimumPrice, MinimumStock = p.MinimumStock,
                IsActive = p.IsActive, IsWeighted = p.IsWeighted, StockQuantity = p.StockQuantity,
                Barcodes = new List<string>(p.Barcodes ?? new List<string>())
            };
        }

        private static string Display(string value) { return string.IsNullOrWhiteSpace(value) ? "—" : value; }
        /// <summary>
        /// Line breaks become spaces so the comment cannot break up the single-line audit details.
        /// </summary>
        private static string CleanComment(string value) { return (value ?? string.Empty).Trim().Replace("\r", " ").Replace("\n", " "); }
        private static object Db(decimal value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null, DBNull and unparsable values all become 0. Any number style is accepted, so an
        /// exponent form such as 1.5E-05, which a REAL value can produce, still parses.
        /// </summary>
        private static decimal Dec(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            decimal d;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0;
        }
        /// <summary>
        /// Writes one audit row with its own UTC timestamp inside the given transaction, and stores
        /// a null details value as an empty string.
        /// </summary>
        private static void AddAudit(SqliteConnection c, SqliteTransaction tx, long userId, string action, string type, long id, string details)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,@a,@t,@id,@d,@now);";
                cmd.Parameters.AddWithValue("@u", userId); cmd.Parameters.AddWithValue("@a", action); cmd.Parameters.AddWithValue("@t", type);
                cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@d", details ?? string.Empty); cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o")); cmd.ExecuteNonQuery();
            }
        }
    }
}
