/*
 * Finds product/warehouse stock balances whose summed movement quantity exceeds a limit in
 * absolute value, and brings each one back to exactly that limit by appending a correcting
 * movement rather than editing existing rows. CountExtremeStockBalances is a read-only pre-check.
 * CapExtremeStockBalances uses it to return early without a backup; otherwise it creates a
 * pre-repair backup and then, inside one transaction, reads the offending groups and inserts a
 * DataRepairCap movement and an audit row for each group, closing with a summary audit row. Both
 * methods clamp the limit through NormalizeMaximum first, so the count and the repair test the
 * same threshold.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace NorvaFen.Infrastructure
{
    /// <summary>Safe repair for impossible stock balances.</summary>
    public sealed class StockRepairResult { public int CorrectedProducts { get; set; } public decimal MaximumAbsoluteQuantity { get; set; } public BackupInfo Backup { get; set; } }

    public sealed class DataRepairService
    {
        private readonly BackupService _backupService = new();
        public int CountExtremeStockBalances(decimal maximumAbsoluteQuantity = 999m)
        {
            maximumAbsoluteQuantity = NormalizeMaximum(maximumAbsoluteQuantity);
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            // Sums are cast to REAL so quantities add numerically whatever their stored type, and
            // the limit arrives as an invariant-culture string that is also cast to REAL.
            command.CommandText = @"
SELECT COUNT(*) FROM (
    SELECT product_id, warehouse_id, SUM(CAST(quantity AS REAL)) AS balance
    FROM stock_movements
    GROUP BY product_id, warehouse_id
    HAVING ABS(SUM(CAST(quantity AS REAL))) > CAST(@maximum AS REAL)
);";
            command.Parameters.AddWithValue("@maximum", ToDb(maximumAbsoluteQuantity));
            return Convert.ToInt32(command.ExecuteScalar());
        }

        public StockRepairResult CapExtremeStockBalances(long userId, decimal maximumAbsoluteQuantity = 999m)
        {
            maximumAbsoluteQuantity = NormalizeMaximum(maximumAbsoluteQuantity);
            // Nothing exceeds the limit, so no backup is taken and Backup stays null in the
            // result.
            if (CountExtremeStockBalances(maximumAbsoluteQuantity) == 0) return new StockRepairResult { CorrectedProducts = 0, MaximumAbsoluteQuantity = maximumAbsoluteQuantity };
            // The backup is taken before the transaction opens, so it holds the data as it was
            // before any correction is inserted.
            var backup = _backupService.CreatePreRepairBackup();
            using var connection = Database.OpenConnection();
            using var transaction = connection.BeginTransaction();
            try
            {
                // One timestamp is shared by every movement and audit row written in this run.
                var now = DateTime.UtcNow.ToString("o"); int corrected = 0;
                var anomalies = new List<StockAnomaly>();
                using (var select = connection.CreateCommand())
                {
                    select.Transaction = transaction;
                    // Unlike the count query, this one joins products to fetch cost and name, so
                    // only groups with a matching product row are read; the largest deviations
                    // come first.
                    select.CommandText = @"
SELECT sm.product_id, sm.warehouse_id,
       SUM(CAST(sm.quantity AS REAL)) AS balance,
       COALESCE(p.purchase_price,0), p.name
FROM stock_movements sm
JOIN products p ON p.id=sm.product_id
GROUP BY sm.product_id, sm.warehouse_id
HAVING ABS(SUM(CAST(sm.quantity AS REAL))) > CAST(@maximum AS REAL)
ORDER BY ABS(balance) DESC;";
                    select.Parameters.AddWithValue("@maximum", ToDb(maximumAbsoluteQuantity));
                    using var reader = select.ExecuteReader();
                    while (reader.Read()) anomalies.Add(new StockAnomaly { ProductId = reader.GetInt64(0), WarehouseId = reader.GetInt64(1), Balance = ToDecimal(reader.GetValue(2)), UnitCost = ToDecimal(reader.GetValue(3)), ProductName = reader.GetString(4) });
                }
                // Anomalies were fully buffered and the reader disposed before this loop, so the
                // inserts run on the same connection without an open reader.
                foreach (var anomaly in anomalies)
                {
                    // The sign of the balance picks the edge: with limit 999, a balance of 1500
                    // targets 999 and gives a delta of -501, while -2000 targets -999 and gives a
                    // delta of +1001.
                    var target = anomaly.Balance > 0 ? maximumAbsoluteQuantity : -maximumAbsoluteQuantity;
                    // Near-zero deltas are skipped and not counted, since the REAL sum can differ
                    // from the target by rounding noise alone.
                    var delta = target - anomaly.Balance; if (Math.Abs(delta) < 0.000001m) continue;
                    using (var insert = connection.CreateCommand())
                    {
                        insert.Transaction = transaction;
                        insert.CommandText = @"
INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost,
                            reference_type, reference_id, user_id, created_at)
VALUES(@product,@warehouse,'DataRepairCap',@quantity,@cost,'DataRepair',NULL,@user,@now);";
                        // Appending the delta makes the group's SUM equal the target while earlier
                        // movements stay untouched; the unit cost is the purchase price, or 0 when
                        // it is null.
                        insert.Parameters.AddWithValue("@product", anomaly.ProductId); insert.Parameters.AddWithValue("@warehouse", anomaly.WarehouseId); insert.Parameters.AddWithValue("@quantity", ToDb(delta)); insert.Parameters.AddWithValue("@cost", ToDb(anomaly.UnitCost)); insert.Parameters.AddWithValue("@user", userId); insert.Parameters.AddWithValue("@now", now);
                        insert.ExecuteNonQuery();
                    }
                    using (var audit = connection.CreateCommand())
                    {
                        audit.Transaction = transaction;
                        // The details text records "name; old -> new" with up to three decimals,
                        // e.g. "…; 1500 -> 999".
                        audit.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@user,'STOCK_EXTREME_VALUE_REPAIRED','Product',@product,@details,@now);";
                        audit.Parameters.AddWithValue("@user", userId); audit.Parameters.AddWithValue("@product", anomaly.ProductId); audit.Parameters.AddWithValue("@details", anomaly.ProductName + "; " + anomaly.Balance.ToString("0.###", CultureInfo.InvariantCulture) + " -> " + target.ToString("0.###", CultureInfo.InvariantCulture)); audit.Parameters.AddWithValue("@now", now); audit.ExecuteNonQuery();
                    }
                    corrected++;
                }
                // The summary row is written even when every anomaly was skipped, and it then
                // reports 0 corrected.
                using (var audit = connection.CreateCommand()) { audit.Transaction = transaction; audit.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@user,'STOCK_EXTREME_VALUES_REPAIR','Database',NULL,@details,@now);"; audit.Parameters.AddWithValue("@user", userId); audit.Parameters.AddWithValue("@details", "Виправлено залишків: " + corrected + "; межа ±" + maximumAbsoluteQuantity.ToString("0.###", CultureInfo.InvariantCulture)); audit.Parameters.AddWithValue("@now", now); audit.ExecuteNonQuery(); }
                transaction.Commit();
                return new StockRepairResult { CorrectedProducts = corrected, MaximumAbsoluteQuantity = maximumAbsoluteQuantity, Backup = backup };
            }
            catch { transaction.Rollback(); throw; }
        }
        /// <summary>
        /// Values at or below zero or above 999 become 999, and the others lose their fraction: 0
        /// gives 999, 1500 gives 999, and 12.7 gives 12.
        /// </summary>
        private static decimal NormalizeMaximum(decimal value) => value <= 0 || value > 999m ? 999m : decimal.Truncate(value);
        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator whatever the machine locale.
        /// </summary>
        private static string ToDb(decimal value) => value.ToString(CultureInfo.InvariantCulture);
        private static decimal ToDecimal(object value)
        {
            // SQLite returns REAL sums as double; null or DBNull becomes 0, and any other type is
            // parsed from its invariant string form.
            if (value == null || value == DBNull.Value) return 0m; if (value is decimal d) return d; if (value is double db) return Convert.ToDecimal(db); if (value is float f) return Convert.ToDecimal(f);
            return decimal.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
        private sealed class StockAnomaly { public long ProductId { get; set; } public long WarehouseId { get; set; } public decimal Balance { get; set; } public decimal UnitCost { get; set; } public string ProductName { get; set; } }
    }
}
