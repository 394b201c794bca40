/*
 * Finds purchase costs that look implausible, meaning negative or far above the matching selling
 * price, in products, sale lines, return lines and price history. It replaces each one with a cost
 * taken from posted purchase receipts. BuildPlan scans the database and picks a replacement for
 * every anomalous value through LoadEvidence and FindEvidence, and ToAnalysis turns that plan into
 * counts, value totals and a preview. Analyze only reads, while Repair backs up the database,
 * rebuilds the plan inside a write transaction, applies it, writes audit rows, and checks sales
 * totals, foreign keys and the repaired values before committing. Values with no usable purchase
 * evidence are counted as unresolved and left as they are.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class CostIntegrityRepairService
    {
        /// <summary>
        /// When there is no positive price to compare with, a cost is anomalous only above this
        /// amount. It also caps purchase evidence, so only receipts with a cost above zero and at
        /// most 1,000,000 are used.
        /// </summary>
        private static readonly decimal AbsoluteAnomalyFloor = 1000000M;
        /// <summary>
        /// A cost at or below this is never anomalous unless it is negative. The scan queries use
        /// it as a prefilter, so rows costing 0 to 1,000 never reach IsAnomalous.
        /// </summary>
        private static readonly decimal RelativeAnomalyFloor = 1000M;
        /// <summary>
        /// With a positive comparison price, a cost over 1,000 is anomalous once it exceeds ten
        /// times that price; for example, 5,000 against 300 gives a ratio of about 16.7.
        /// </summary>
        private static readonly decimal RelativeAnomalyFactor = 10M;

        private readonly BackupService _backupService = new BackupService();

        public CostRepairAnalysis Analyze()
        {
            // The plan is built without a transaction and nothing is written; Repair calls this
            // first to decide whether any work is needed.
            using (SqliteConnection connection = Database.OpenConnection())
            {
                return ToAnalysis(BuildPlan(connection, null));
            }
        }

        public CostRepairResult Repair(long userId)
        {
            // The id is written into every audit row and new price-history row, so a non-positive
            // id stops the repair before anything is touched.
            if (userId <= 0) throw new InvalidOperationException("Не визначено користувача для журналу виправлення.");
            CostRepairAnalysis before = Analyze();
            // When nothing is repairable, no backup, transaction or report is made, and the sales
            // history counts as verified because it was never modified.
            if (!before.HasRepairableValues) return new CostRepairResult { Before = before, SalesHistoryVerified = true };

            // The backup is taken before the write transaction opens, and the file stays even when
            // the transaction is later rolled back.
            BackupInfo backup = _backupService.CreatePreRepairBackup();
            RepairPlan appliedPlan;
            SalesInvariant salesBefore;
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The plan is rebuilt inside the transaction instead of reusing Analyze, which
                    // ran on another connection. This way the rows changed are exactly the ones
                    // this transaction reads.
                    appliedPlan = BuildPlan(connection, transaction);
                    // This snapshot of sales counts and money totals is compared after all writes
                    // to show that only cost columns changed.
                    salesBefore = ReadSalesInvariant(connection, transaction);
                    // One UTC round-trip timestamp is shared by every row written, so all updates
                    // and audit entries of one repair carry the same time.
                    string now = DateTime.UtcNow.ToString("o");
                    foreach (ProductChange product in appliedPlan.Products)
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "UPDATE products SET purchase_price=@cost,updated_at=@now WHERE id=@id;";
                            command.Parameters.AddWithValue("@cost", Db(product.NewCost));
                            command.Parameters.AddWithValue("@now", now);
                            command.Parameters.AddWithValue("@id", product.ProductId);
                            // The product must still exist; a row count other than one throws, and
                            // the catch below rolls back the whole repair.
                            if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Товар для виправлення більше не існує: ID " + product.ProductId + ".");
                        }

                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // This records the corrected cost as a new price-history row with the
                            // product's current retail price. The row is added after the plan was
                            // built, so it is not among the history rows fixed below.
                            command.CommandText = @"
INSERT INTO product_price_history(product_id,purchase_price,retail_price,source_type,reference_id,changed_by,changed_at)
SELECT id,@cost,retail_price,'CostIntegrityRepair',NULL,@user,@now FROM products WHERE id=@id;";
                            command.Parameters.AddWithValue("@cost", Db(product.NewCost));
                            command.Parameters.AddWithValue("@user", userId);
                            command.Parameters.AddWithValue("@now", now);
                            command.Parameters.AddWithValue("@id", product.ProductId);
                            command.ExecuteNonQuery();
                        }
                    }

                    // Row-level fixes run after the product updates, one call per table, because
                    // ApplyValueChanges prepares a single statement for a single table.
                    ApplyValueChanges(connection, transaction, appliedPlan.Values.Where(x => x.Table == "sale_items"), "sale_items");
                    ApplyValueChanges(connection, transaction, appliedPlan.Values.Where(x => x.Table == "sale_return_items"), "sale_return_items");
                    ApplyValueChanges(connection, transaction, appliedPlan.Values.Where(x => x.Table == "product_price_history"), "product_price_history");

                    foreach (ProductChange product in appliedPlan.Products)
                    {
                        // These counts give one product's audit entry its row-fix totals. Row
                        // fixes for products whose current cost was not anomalous appear only in
                        // the summary entry.
                        int saleChanges = appliedPlan.Values.Count(x => x.ProductId == product.ProductId && x.Table == "sale_items");
                        int returnChanges = appliedPlan.Values.Count(x => x.ProductId == product.ProductId && x.Table == "sale_return_items");
                        int historyChanges = appliedPlan.Values.Count(x => x.ProductId == product.ProductId && x.Table == "product_price_history");
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = @"
INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'COST_ANOMALY_REPAIRED','Product',@product,@details,@now);";
                            command.Parameters.AddWithValue("@user", userId);
                            command.Parameters.AddWithValue("@product", product.ProductId);
                            // Costs use invariant culture with up to four decimals, so a detail
                            // reads like "X1 Cable; 5000 -> 45; sale_items=3; returns=0;
                            // price_history=1".
                            command.Parameters.AddWithValue("@details", product.InternalCode + " " + product.ProductName + "; " + product.OldCost.ToString("0.####", CultureInfo.InvariantCulture) + " -> " + product.NewCost.ToString("0.####", CultureInfo.InvariantCulture) + "; sale_items=" + saleChanges + "; returns=" + returnChanges + "; price_history=" + historyChanges);
                            command.Parameters.AddWithValue("@now", now);
                            command.ExecuteNonQuery();
                        }
                    }

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = @"
INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'COST_ANOMALY_REPAIR','Database',NULL,@details,@now);";
                        command.Parameters.AddWithValue("@user", userId);
                        // A single summary entry per repair totals products, rows per table and
                        // the values left unresolved.
                        command.Parameters.AddWithValue("@details", "Товарів=" + appliedPlan.Products.Count + "; sale_items=" + appliedPlan.Values.Count(x => x.Table == "sale_items") + "; returns=" + appliedPlan.Values.Count(x => x.Table == "sale_return_items") + "; price_history=" + appliedPlan.Values.Count(x => x.Table == "product_price_history") + "; unresolved=" + appliedPlan.UnresolvedValues);
                        command.Parameters.AddWithValue("@now", now);
                        command.ExecuteNonQuery();
                    }

                    // Only unit_cost and purchase_price were updated, so counts, totals, line
                    // totals and quantities of sales, returns and payments must match exactly; any
                    // difference throws and rolls back.
                    SalesInvariant salesAfter = ReadSalesInvariant(connection, transaction);
                    EnsureSameSalesHistory(salesBefore, salesAfter);
                    EnsureForeignKeys(connection, transaction);

                    // A third plan is built on the repaired data to check the result.
                    RepairPlan remaining = BuildPlan(connection, transaction);
                    HashSet<string> originalKeys = new HashSet<string>(appliedPlan.Values.Select(ChangeKey));
                    // If any product or row that was fixed still shows as anomalous, the repair is
                    // rolled back. Unresolved anomalies, or ones outside the applied plan, do not
                    // block the commit.
                    if (remaining.Products.Any(x => appliedPlan.Products.Any(p => p.ProductId == x.ProductId)) || remaining.Values.Any(x => originalKeys.Contains(ChangeKey(x))))
                        throw new InvalidOperationException("Контрольна перевірка знайшла невиправлені значення. Транзакцію скасовано.");

                    transaction.Commit();
                }
                catch
                {
                    // Any failure, including the control checks above, undoes every write and is
                    // rethrown to the caller; the backup file remains.
                    transaction.Rollback();
                    throw;
                }
            }

            // Before describes the plan actually applied inside the transaction, not the earlier
            // Analyze result.
            CostRepairResult result = new CostRepairResult { Before = ToAnalysis(appliedPlan), Backup = backup, SalesHistoryVerified = true };
            // The report is written only after the commit; a failure here is logged and leaves
            // ReportPath unset instead of failing a repair that is already committed.
            try { result.ReportPath = SaveReport(result); }
            catch (Exception ex) { DiagnosticsService.WriteOperationalLog("cost-integrity-repair-report", ex); }
            return result;
        }

        private static void ApplyValueChanges(SqliteConnection connection, SqliteTransaction tx, IEnumerable<CostChange> changes, string table)
        {
            // The table name is concatenated into the SQL, so it must be one of the three known
            // tables.
            if (table != "sale_items" && table != "sale_return_items" && table != "product_price_history") throw new InvalidOperationException("Непідтримувана таблиця виправлення.");
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "UPDATE " + table + " SET purchase_price=@cost WHERE id=@id;";
                // Price history keeps the cost in purchase_price, while the two sale tables keep
                // it in unit_cost.
                if (table != "product_price_history") command.CommandText = "UPDATE " + table + " SET unit_cost=@cost WHERE id=@id;";
                // One command is prepared and only its parameter values change per row; each
                // update must touch exactly one row or the caller's transaction is rolled back.
                SqliteParameter cost = command.Parameters.Add("@cost", SqliteType.Text);
                SqliteParameter id = command.Parameters.Add("@id", SqliteType.Integer);
                foreach (CostChange change in changes)
                {
                    cost.Value = Db(change.NewCost);
                    id.Value = change.Id;
                    if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Рядок для виправлення більше не існує: " + table + " #" + change.Id + ".");
                }
            }
        }

        private static RepairPlan BuildPlan(SqliteConnection connection, SqliteTransaction tx)
        {
            RepairPlan plan = new RepairPlan();
            // Evidence is loaded once and shared by the product pass and all three row passes.
            Dictionary<long, List<PurchaseEvidence>> evidence = LoadEvidence(connection, tx);

            using (SqliteCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
SELECT p.id,COALESCE(p.internal_code,''),p.name,p.purchase_price,p.retail_price,
       COALESCE(SUM(CAST(sm.quantity AS REAL)),0)
FROM products p LEFT JOIN stock_movements sm ON sm.product_id=p.id
GROUP BY p.id;";
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long productId = reader.GetInt64(0);
                        decimal current = Dec(reader.GetValue(3));
                        decimal retail = Dec(reader.GetValue(4));
                        // A product's current cost is judged against its own retail price. It then
                        // takes the latest evidence, because a current cost carries no date.
                        if (!IsAnomalous(current, retail)) continue;
                        PurchaseEvidence evidenceValue = FindEvidence(evidence, productId, null);
                        if (evidenceValue == null) { plan.UnresolvedValues++; continue; }
                        // Stock is the sum of all stock movements, clamped to zero so a negative
                        // balance cannot change the inventory estimate in ToAnalysis.
                        ProductChange change = new ProductChange
                        {
                            ProductId = productId,
                            InternalCode = reader.GetString(1),
                            ProductName = reader.GetString(2),
                            OldCost = current,
                            NewCost = decimal.Round(evidenceValue.Cost, 4),
                            Stock = Math.Max(0M, Dec(reader.GetValue(5)))
                        };
                        plan.Products.Add(change);
                    }
                }
            }

            // Sale lines compare unit_cost with unit_price. The last column flags posted sales in
            // the last 30 days, the same window GrossProfit30Before uses; returns and price
            // history pass 0 there.
            LoadValueChanges(connection, tx, evidence, plan, "sale_items", @"
SELECT si.id,si.product_id,si.unit_cost,si.unit_price,si.quantity,
       COALESCE(s.posted_at,s.created_at),CASE WHEN s.status='Posted' AND COALESCE(s.posted_at,s.created_at)>=@from THEN 1 ELSE 0 END
FROM sale_items si JOIN sales s ON s.id=si.sale_id
WHERE CAST(si.unit_cost AS REAL)<0 OR ABS(CAST(si.unit_cost AS REAL))>CAST(@scanFloor AS REAL);", true);
            LoadValueChanges(connection, tx, evidence, plan, "sale_return_items", @"
SELECT sri.id,sri.product_id,sri.unit_cost,sri.unit_price,sri.quantity,
       COALESCE(sr.posted_at,sr.created_at),0
FROM sale_return_items sri JOIN sale_returns sr ON sr.id=sri.return_id
WHERE CAST(sri.unit_cost AS REAL)<0 OR ABS(CAST(sri.unit_cost AS REAL))>CAST(@scanFloor AS REAL);", false);
            // Price-history rows compare purchase_price with their own retail_price and have no
            // quantity, so 0 is selected in its place.
            LoadValueChanges(connection, tx, evidence, plan, "product_price_history", @"
SELECT ph.id,ph.product_id,ph.purchase_price,ph.retail_price,0,ph.changed_at,0
FROM product_price_history ph
WHERE CAST(ph.purchase_price AS REAL)<0 OR ABS(CAST(ph.purchase_price AS REAL))>CAST(@scanFloor AS REAL);", false);

            // Inventory value counts only active products with positive stock, multiplying the
            // stored purchase price by the summed movements.
            plan.InventoryBefore = Scalar(connection, tx, @"
SELECT COALESCE(SUM(CASE WHEN stock>0 THEN stock*cost ELSE 0 END),0) FROM (
 SELECT CAST(p.purchase_price AS REAL) cost,COALESCE(SUM(CAST(sm.quantity AS REAL)),0) stock
 FROM products p LEFT JOIN stock_movements sm ON sm.product_id=p.id WHERE p.is_active=1 GROUP BY p.id);", null);
            // Gross profit for posted sales in the last 30 days is line total minus unit cost
            // times quantity; ToAnalysis adjusts it by the planned cost changes.
            plan.GrossProfit30Before = Scalar(connection, tx, @"
SELECT COALESCE(SUM(CAST(si.line_total AS REAL)-CAST(si.unit_cost AS REAL)*CAST(si.quantity AS REAL)),0)
FROM sale_items si JOIN sales s ON s.id=si.sale_id
WHERE s.status='Posted' AND COALESCE(s.posted_at,s.created_at)>=@from;", DateTime.UtcNow.AddDays(-30).ToString("o"));
            return plan;
        }

        private static Dictionary<long, List<PurchaseEvidence>> LoadEvidence(SqliteConnection connection, SqliteTransaction tx)
        {
            Dictionary<long, List<PurchaseEvidence>> result = new Dictionary<long, List<PurchaseEvidence>>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Only posted purchase lines with a cost above 0 and at most 1,000,000 are read.
                // Ordering by product, then date, then id gives each product's list ascending
                // dates, which FindEvidence's backward search relies on.
                command.CommandText = @"
SELECT pi.product_id,pi.id,pi.unit_cost,pi.retail_price,COALESCE(ps.posted_at,ps.session_date)
FROM purchase_items pi JOIN purchase_sessions ps ON ps.id=pi.session_id
WHERE ps.status='Posted' AND CAST(pi.unit_cost AS REAL)>0 AND CAST(pi.unit_cost AS REAL)<=CAST(@floor AS REAL)
ORDER BY pi.product_id,COALESCE(ps.posted_at,ps.session_date),pi.id;";
                command.Parameters.AddWithValue("@floor", Db(AbsoluteAnomalyFloor));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        decimal cost = Dec(reader.GetValue(2));
                        decimal retail = Dec(reader.GetValue(3));
                        // A receipt line that is itself anomalous against its own retail price is
                        // never used as evidence.
                        if (IsAnomalous(cost, retail)) continue;
                        long productId = reader.GetInt64(0);
                        List<PurchaseEvidence> values;
                        if (!result.TryGetValue(productId, out values)) result[productId] = values = new List<PurchaseEvidence>();
                        // An unparsable date becomes DateTime.MinValue, so that entry counts as
                        // earlier than any sale date in FindEvidence.
                        values.Add(new PurchaseEvidence { ProductId = productId, ItemId = reader.GetInt64(1), Cost = cost, At = ParseDate(reader.GetString(4)) });
                    }
                }
            }
            return result;
        }

        private static void LoadValueChanges(SqliteConnection connection, SqliteTransaction tx, Dictionary<long, List<PurchaseEvidence>> evidence, RepairPlan plan, string table, string sql, bool tracksLast30Days)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Each query must return its columns in this order: row id, product id, cost,
                // comparison price, quantity, date and 30-day flag.
                command.CommandText = sql;
                command.Parameters.AddWithValue("@scanFloor", Db(RelativeAnomalyFloor));
                if (tracksLast30Days) command.Parameters.AddWithValue("@from", DateTime.UtcNow.AddDays(-30).ToString("o"));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        decimal oldCost = Dec(reader.GetValue(2));
                        decimal comparison = Dec(reader.GetValue(3));
                        if (!IsAnomalous(oldCost, comparison)) continue;
                        long productId = reader.GetInt64(1);
                        // A missing or unparsable date falls back to the product's latest
                        // evidence, the same choice made for current product costs.
                        DateTime at = reader.IsDBNull(5) ? DateTime.MinValue : ParseDate(reader.GetString(5));
                        PurchaseEvidence value = FindEvidence(evidence, productId, at == DateTime.MinValue ? (DateTime?)null : at);
                        if (value == null) { plan.UnresolvedValues++; continue; }
                        // The 30-day flag is read only for sale lines, so returns and price
                        // history never affect the gross-profit estimate.
                        plan.Values.Add(new CostChange { Table = table, Id = reader.GetInt64(0), ProductId = productId, OldCost = oldCost, NewCost = decimal.Round(value.Cost, 4), Quantity = Dec(reader.GetValue(4)), At = at, IsPostedInLast30Days = tracksLast30Days && reader.GetInt32(6) != 0 });
                    }
                }
            }
        }

        private static PurchaseEvidence FindEvidence(Dictionary<long, List<PurchaseEvidence>> evidence, long productId, DateTime? at)
        {
            List<PurchaseEvidence> values;
            // A product with no evidence yields null, and the caller counts the value as
            // unresolved.
            if (!evidence.TryGetValue(productId, out values) || values.Count == 0) return null;
            if (!at.HasValue) return values[values.Count - 1];
            // This returns the newest purchase on or before the date. For receipts at 40 on 5 Jan
            // and 45 on 1 Mar, a sale on 10 Feb gets 40 and an undated value gets 45.
            for (int i = values.Count - 1; i >= 0; i--)
                if (values[i].At <= at.Value) return values[i];
            // When every purchase is later than the date, the earliest one is used, so a sale on 1
            // Jan in the example above also gets 40.
            return values[0];
        }

        private static CostRepairAnalysis ToAnalysis(RepairPlan plan)
        {
            List<CostChange> saleChanges = plan.Values.Where(x => x.Table == "sale_items").ToList();
            List<CostChange> returnChanges = plan.Values.Where(x => x.Table == "sale_return_items").ToList();
            List<CostChange> historyChanges = plan.Values.Where(x => x.Table == "product_price_history").ToList();
            // The inventory estimate shifts by stock times the cost change; for example, 10 units
            // moving from 5,000 to 45 lowers it by 49,550.
            decimal inventoryAfter = plan.InventoryBefore + plan.Products.Sum(x => x.Stock * (x.NewCost - x.OldCost));
            // Lowering the unit cost of recent posted sale lines raises profit: 2 units moving
            // from 5,000 to 45 add 9,910.
            decimal gross30After = plan.GrossProfit30Before - saleChanges.Where(x => x.IsPostedInLast30Days).Sum(x => x.Quantity * (x.NewCost - x.OldCost));
            // The preview lists at most 25 products, largest current cost first, each with how
            // many of its rows in each table are planned for repair.
            List<CostRepairPreviewRow> preview = plan.Products.OrderByDescending(x => Math.Abs(x.OldCost)).Take(25).Select(x => new CostRepairPreviewRow
            {
                ProductId = x.ProductId,
                InternalCode = x.InternalCode,
                ProductName = x.ProductName,
                CurrentCost = x.OldCost,
                SuggestedCost = x.NewCost,
                SaleItems = saleChanges.Count(c => c.ProductId == x.ProductId),
                ReturnItems = returnChanges.Count(c => c.ProductId == x.ProductId),
                PriceHistoryRows = historyChanges.Count(c => c.ProductId == x.ProductId)
            }).ToList();
            return new CostRepairAnalysis { ProductsToRepair = plan.Products.Count, SaleItemsToRepair = saleChanges.Count, ReturnItemsToRepair = returnChanges.Count, PriceHistoryRowsToRepair = historyChanges.Count, UnresolvedValues = plan.UnresolvedValues, InventoryCostBefore = plan.InventoryBefore, InventoryCostAfter = inventoryAfter, GrossProfit30DaysBefore = plan.GrossProfit30Before, GrossProfit30DaysAfter = gross30After, PreviewRows = preview };
        }

        private static SalesInvariant ReadSalesInvariant(SqliteConnection connection, SqliteTransaction tx)
        {
            SalesInvariant result = new SalesInvariant();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Each sum is taken as REAL. Converted through Dec, identical data before and
                // after gives identical decimals, so exact comparison is meaningful.
                command.CommandText = @"
SELECT (SELECT COUNT(*) FROM sales),(SELECT COUNT(*) FROM sale_items),(SELECT COUNT(*) FROM payments),
       (SELECT COUNT(*) FROM sale_returns),(SELECT COUNT(*) FROM sale_return_items),
       (SELECT COALESCE(SUM(CAST(total_amount AS REAL)),0) FROM sales),
       (SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM sale_items),
       (SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM sale_items),
       (SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments),
       (SELECT COALESCE(SUM(CAST(total_amount AS REAL)),0) FROM sale_returns),
       (SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM sale_return_items),
       (SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM sale_return_items);";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // The statement has no FROM clause and yields a single row, so missing data
                    // here means the query itself misbehaved.
                    if (!reader.Read()) throw new InvalidOperationException("Не вдалося зняти контрольні суми продажів.");
                    result.Sales = reader.GetInt64(0); result.SaleItems = reader.GetInt64(1); result.Payments = reader.GetInt64(2); result.Returns = reader.GetInt64(3); result.ReturnItems = reader.GetInt64(4);
                    result.SaleTotals = Dec(reader.GetValue(5)); result.SaleLineTotals = Dec(reader.GetValue(6)); result.SaleQuantities = Dec(reader.GetValue(7)); result.PaymentTotals = Dec(reader.GetValue(8));
                    result.ReturnTotals = Dec(reader.GetValue(9)); result.ReturnLineTotals = Dec(reader.GetValue(10)); result.ReturnQuantities = Dec(reader.GetValue(11));
                }
            }
            return result;
        }

        private static void EnsureSameSalesHistory(SalesInvariant before, SalesInvariant after)
        {
            // Every count and total must match exactly; no tolerance is applied.
            if (before.Sales != after.Sales || before.SaleItems != after.SaleItems || before.Payments != after.Payments || before.Returns != after.Returns || before.ReturnItems != after.ReturnItems || before.SaleTotals != after.SaleTotals || before.SaleLineTotals != after.SaleLineTotals || before.SaleQuantities != after.SaleQuantities || before.PaymentTotals != after.PaymentTotals || before.ReturnTotals != after.ReturnTotals || before.ReturnLineTotals != after.ReturnLineTotals || before.ReturnQuantities != after.ReturnQuantities)
                throw new InvalidOperationException("Контрольні суми історії продажів змінилися. Виправлення повністю скасовано.");
        }

        private static void EnsureForeignKeys(SqliteConnection connection, SqliteTransaction tx)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COUNT(*) FROM pragma_foreign_key_check;";
                if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0) throw new InvalidOperationException("foreign_key_check знайшов порушення. Виправлення повністю скасовано.");
            }
        }

        private static string SaveReport(CostRepairResult result)
        {
            // When the database path is overridden, the report goes next to that database, or to
            // the temp folder if no directory can be taken from the path; otherwise it goes to the
            // export folder.
            string directory = Database.IsDatabasePathOverridden ? (System.IO.Path.GetDirectoryName(Database.EffectiveDatabasePath) ?? System.IO.Path.GetTempPath()) : AppPaths.ExportDirectory;
            System.IO.Directory.CreateDirectory(directory);
            // The file name carries local time to the second, so two reports within one second
            // share a name and the later one overwrites the earlier.
            string path = System.IO.Path.Combine(directory, "NorvaFen-Cost-Repair-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            CostRepairAnalysis b = result.Before;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("NorvaFen — виправлення аномальної собівартості");
            sb.AppendLine("Створено: " + DateTime.Now.ToString("O"));
            sb.AppendLine("Резервна копія: " + (result.Backup?.FilePath ?? "не створювалася"));
            sb.AppendLine("Контроль історії продажів: " + (result.SalesHistoryVerified ? "PASS" : "FAIL"));
            sb.AppendLine(b.ToShortText());
            sb.AppendLine("Запаси за собівартістю: " + b.InventoryCostBefore.ToString("N2") + " -> " + b.InventoryCostAfter.ToString("N2") + " грн");
            sb.AppendLine("Валовий прибуток за 30 днів: " + b.GrossProfit30DaysBefore.ToString("N2") + " -> " + b.GrossProfit30DaysAfter.ToString("N2") + " грн");
            sb.AppendLine();
            sb.AppendLine("Змінені поточні собівартості (попередній перегляд):");
            foreach (CostRepairPreviewRow row in b.PreviewRows)
                sb.AppendLine(row.InternalCode + " | " + row.ProductName + " | " + row.CurrentCost.ToString("0.####") + " -> " + row.SuggestedCost.ToString("0.####") + " | sale_items=" + row.SaleItems + " | returns=" + row.ReturnItems + " | price_history=" + row.PriceHistoryRows);
            // UTF-8 is written with a byte-order mark so the Ukrainian text opens correctly in
            // editors that rely on it.
            System.IO.File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return path;
        }

        private static bool IsAnomalous(decimal cost, decimal comparisonPrice)
        {
            // Examples: -1 is anomalous; 900 never is; 5,000 with price 0 is not, because it is
            // under 1,000,000; 5,000 with price 300 is.
            if (cost < 0) return true;
            if (cost <= RelativeAnomalyFloor) return false;
            if (comparisonPrice <= 0M) return cost > AbsoluteAnomalyFloor;
            return cost / comparisonPrice > RelativeAnomalyFactor;
        }

        private static decimal Scalar(SqliteConnection connection, SqliteTransaction tx, string sql, string from)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx; command.CommandText = sql;
                if (from != null) command.Parameters.AddWithValue("@from", from);
                return Dec(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Prefixing the table keeps equal ids from different tables apart, for example
        /// "sale_items:7" and "sale_return_items:7".
        /// </summary>
        private static string ChangeKey(CostChange change) { return change.Table + ":" + change.Id.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Decimals are stored as invariant-culture text, so 45.5 becomes "45.5", which the queries
        /// read back with CAST(... AS REAL).
        /// </summary>
        private static object Db(decimal value) { return value.ToString(CultureInfo.InvariantCulture); }

        private static decimal Dec(object value)
        {
            // A null or database null reads as zero, which is never anomalous, so empty costs are
            // left alone.
            if (value == null || value == DBNull.Value) return 0M;
            if (value is decimal) return (decimal)value;
            if (value is double)
            {
                double number = (double)value;
                // NaN or infinity becomes decimal.MaxValue, which IsAnomalous treats as far too
                // high; out-of-range doubles are clamped the same way.
                if (double.IsNaN(number) || double.IsInfinity(number)) return decimal.MaxValue;
                if (number >= (double)decimal.MaxValue) return decimal.MaxValue;
                if (number <= (double)decimal.MinValue) return decimal.MinValue;
                return Convert.ToDecimal(number);
            }
            decimal parsed;
            // Other values, including text, are parsed with invariant culture; anything unparsable
            // reads as zero.
            if (!decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)) return 0M;
            return parsed;
        }
        /// <summary>
        /// Dates are parsed keeping their stated kind and converted to UTC; a failure gives
        /// DateTime.MinValue, which callers treat as having no date.
        /// </summary>
        private static DateTime ParseDate(string value) { DateTime d; return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d) ? d.ToUniversalTime() : DateTime.MinValue; }

        /// <summary>
        /// A usable purchase cost for a product, dated so FindEvidence can pick the newest purchase
        /// before a given moment.
        /// </summary>
        private sealed class PurchaseEvidence { public long ProductId { get; set; } public long ItemId { get; set; } public DateTime At { get; set; } public decimal Cost { get; set; } }
        /// <summary>
        /// One planned fix of a single row in sale_items, sale_return_items or
        /// product_price_history, with the quantity used for the profit estimate.
        /// </summary>
        private sealed class CostChange { public string Table { get; set; } public long Id { get; set; } public long ProductId { get; set; } public decimal OldCost { get; set; } public decimal NewCost { get; set; } public decimal Quantity { get; set; } public DateTime At { get; set; } public bool IsPostedInLast30Days { get; set; } }
        /// <summary>
        /// One planned fix of a product's current purchase price, with its clamped stock for the
        /// inventory estimate.
        /// </summary>
        private sealed class ProductChange { public long ProductId { get; set; } public string InternalCode { get; set; } public string ProductName { get; set; } public decimal OldCost { get; set; } public decimal NewCost { get; set; } public decimal Stock { get; set; } }
        /// <summary>
        /// The output of one scan: fixes to apply, the count of anomalies without evidence, and the
        /// inventory and profit totals taken at scan time.
        /// </summary>
        private sealed class RepairPlan
        {
            public List<ProductChange> Products { get; } = new List<ProductChange>();
            public List<CostChange> Values { get; } = new List<CostChange>();
            public int UnresolvedValues { get; set; }
            public decimal InventoryBefore { get; set; }
            public decimal GrossProfit30Before { get; set; }
        }
        /// <summary>
        /// Counts and sums of sales, returns and payments, taken before and after the writes to
        /// prove that only costs changed.
        /// </summary>
        private sealed class SalesInvariant { public long Sales, SaleItems, Payments, Returns, ReturnItems; public decimal SaleTotals, SaleLineTotals, SaleQuantities, PaymentTotals, ReturnTotals, ReturnLineTotals, ReturnQuantities; }
    }
}
