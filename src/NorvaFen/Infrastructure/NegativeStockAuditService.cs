/*
 * Finds product and warehouse pairs whose summed stock movements are below zero. For each pair it
 * replays the movement history to find when the balance first went negative and which kind of
 * movement caused it, then attaches a cause and a recommended action. Analyze opens one connection
 * and runs two queries on it: the first builds one report row per negative pair, and the second
 * streams those pairs' movements in time order into per-key running state. The resulting rows can
 * be passed to CreateInventoryDrafts, which groups product ids by warehouse for the inventory
 * repository, or to ExportReport, which writes a tab-separated text file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Holds the audit result; every count below is recomputed from Rows on each access, so
    /// changing Rows changes the totals.
    /// </summary>
    public sealed class NegativeStockAuditReport
    {
        public DateTime GeneratedAt { get; set; }
        public List<NegativeStockAuditRow> Rows { get; set; } = new List<NegativeStockAuditRow>();

        public int ProductCount => Rows.Select(x => x.ProductId).Distinct().Count();
        public int WarehouseCount => Rows.Select(x => x.WarehouseId).Distinct().Count();
        /// <summary>
        /// Compares against the exact codes returned by CauseCode, so only rows classified as
        /// "Import" or "Sale" are counted here.
        /// </summary>
        public int ImportedCount => Rows.Count(x => x.CauseCode == "Import");
        public int SaleCount => Rows.Count(x => x.CauseCode == "Sale");
        /// <summary>
        /// Everything that is neither import nor sale, including WriteOff, Inventory, Transfer,
        /// Purchase and Other rows.
        /// </summary>
        public int OtherCount => Rows.Count - ImportedCount - SaleCount;
        public int InactiveCount => Rows.Count(x => !x.IsProductActive);
        /// <summary>
        /// Strictly below -999: a balance of -999 is not counted, -999.5 is.
        /// </summary>
        public int ExtremeCount => Rows.Count(x => x.CurrentBalance < -999m);
        public decimal TotalDeficit => Rows.Sum(x => x.DeficitToZero);
        public bool HasNegativeStock => Rows.Count > 0;

        /// <summary>
        /// The "N0" and "N3" formats use the current culture's digit grouping and decimal
        /// separator.
        /// </summary>
        public string ToShortText()
        {
            if (!HasNegativeStock)
                return "Від’ємних залишків не знайдено.";

            return
                "Позицій: " + Rows.Count.ToString("N0") +
                " · товарів: " + ProductCount.ToString("N0") +
                " · складів: " + WarehouseCount.ToString("N0") +
                " · сумарний дефіцит: " + TotalDeficit.ToString("N3") +
                " · імпорт: " + ImportedCount.ToString("N0") +
                " · продажі: " + SaleCount.ToString("N0") +
                " · інші: " + OtherCount.ToString("N0");
        }
    }

    public sealed class NegativeStockAuditService
    {
        public const string InventoryCommentPrefix = "[АУДИТ ВІД’ЄМНИХ ЗАЛИШКІВ]";
        /// <summary>
        /// Same threshold as the SQL HAVING clauses, so the replay and the queries agree on what
        /// counts as negative.
        /// </summary>
        private static readonly decimal Epsilon = 0.000001m;

        public NegativeStockAuditReport Analyze()
        {
            NegativeStockAuditReport report = new NegativeStockAuditReport();
            report.GeneratedAt = DateTime.Now;

            // Maps each "product:warehouse" key to the same row object stored in report.Rows, so
            // the second pass updates the report rows in place.
            Dictionary<string, NegativeStockAuditRow> rows = new Dictionary<string, NegativeStockAuditRow>(StringComparer.Ordinal);
            using (SqliteConnection connection = Database.OpenConnection())
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Sums quantities as REAL per pair and keeps only negative sums; a missing
                    // warehouse falls back to "Склад #id". The inner join to products drops pairs
                    // whose product row is gone. Results are ordered most negative first, then by
                    // product name ignoring case.
                    command.CommandText =
                        @"
SELECT p.id,sm.warehouse_id,COALESCE(p.internal_code,''),p.name,COALESCE(p.unit_name,''),
       COALESCE(w.name,'Склад #' || sm.warehouse_id),p.is_active,
       SUM(CAST(sm.quantity AS REAL)) AS balance
FROM stock_movements sm
JOIN products p ON p.id=sm.product_id
LEFT JOIN warehouses w ON w.id=sm.warehouse_id
GROUP BY p.id,sm.warehouse_id
HAVING SUM(CAST(sm.quantity AS REAL)) < -0.000001
ORDER BY balance,p.name COLLATE NOCASE;";

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            NegativeStockAuditRow row = new NegativeStockAuditRow();
                            row.ProductId = reader.GetInt64(0);
                            row.WarehouseId = reader.GetInt64(1);
                            row.InternalCode = reader.GetString(2);
                            row.ProductName = reader.GetString(3);
                            row.UnitName = reader.GetString(4);
                            row.WarehouseName = reader.GetString(5);
                            // is_active may come back as a 64-bit integer, so it is converted
                            // before the zero test.
                            row.IsProductActive = Convert.ToInt32(reader.GetValue(6), CultureInfo.InvariantCulture) != 0;
                            row.CurrentBalance = ToDecimal(reader.GetValue(7));
                            report.Rows.Add(row);
                            // Add throws on a duplicate key; the GROUP BY yields one row per pair,
                            // so each key appears once.
                            rows.Add(Key(row.ProductId, row.WarehouseId), row);
                        }
                    }
                }

                // With nothing negative, the movement replay is skipped; the using block still
                // disposes the connection.
                if (report.Rows.Count == 0)
                    return report;

                // One state per key, starting from a running balance of zero with no lowest
                // balance recorded yet.
                Dictionary<string, MovementState> states = rows.Keys.ToDictionary(x => x, x => new MovementState());

                using (SqliteCommand command = connection.CreateCommand())
                {
                    // The CTE picks negative pairs without joining products, so it can return
                    // pairs that have no report row; the TryGetValue check below skips those.
                    // Ordering by created_at and then id gives the chronological order the replay
                    // depends on.
                    command.CommandText =
                        @"
WITH negative AS (
    SELECT product_id,warehouse_id
    FROM stock_movements
    GROUP BY product_id,warehouse_id
    HAVING SUM(CAST(quantity AS REAL)) < -0.000001
)
SELECT sm.product_id,sm.warehouse_id,CAST(sm.quantity AS REAL),
       COALESCE(sm.movement_type,''),COALESCE(sm.reference_type,''),sm.created_at,sm.id
FROM stock_movements sm
JOIN negative n ON n.product_id=sm.product_id AND n.warehouse_id=sm.warehouse_id
ORDER BY sm.product_id,sm.warehouse_id,sm.created_at,sm.id;";

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string key = Key(reader.GetInt64(0), reader.GetInt64(1));
                            NegativeStockAuditRow row;
                            MovementState state;
                            if (!rows.TryGetValue(key, out row) || !states.TryGetValue(key, out state))
                                continue;

                            decimal quantity = ToDecimal(reader.GetValue(2));
                            string movementType = reader.GetString(3);
                            string referenceType = reader.GetString(4);
                            DateTime createdAt = ParseDate(reader.GetString(5));
                            // Captured before adding the quantity so the crossing test can compare
                            // the balance before and after this movement.
                            decimal previousBalance = state.RunningBalance;

                            state.RunningBalance += quantity;
                            row.MovementCount++;
                            if (quantity > 0.0m) row.TotalIncoming += quantity;
                            if (quantity < 0.0m) row.TotalOutgoing += Math.Abs(quantity);
                            // The flag makes the first movement's balance seed the minimum instead
                            // of comparing it with the row's initial value.
                            if (!state.HasLowestBalance || state.RunningBalance < row.LowestHistoricalBalance)
                            {
                                row.LowestHistoricalBalance = state.RunningBalance;
                                state.HasLowestBalance = true;
                            }

                            // Records only the first crossing from non-negative to negative.
                            // Example: balances 5 then -2 after a -7 sale marks that sale; a later
                            // recovery and second dip is ignored. A first movement of -3 also
                            // triggers, because the previous balance starts at 0.
                            if (!row.FirstNegativeAt.HasValue &&
                                previousBalance >= -Epsilon &&
                                state.RunningBalance < -Epsilon)
                            {
                                row.FirstNegativeAt = createdAt;
                                row.TriggerMovementType = movementType;
                                row.CauseCode = CauseCode(movementType, referenceType);
                            }

                            // Overwritten on every movement, so after the loop it holds the latest
                            // movement in replay order.
                            row.LastMovementAt = createdAt;
                            row.LastMovementType = movementType;
                        }
                    }
                }
            }

            foreach (NegativeStockAuditRow row in report.Rows)
            {
                // Rows with no recorded crossing are classified by their last movement type.
                // TriggerMovementType is then unset, so the default cause text shows "невідомо".
                if (String.IsNullOrWhiteSpace(row.CauseCode))
                    row.CauseCode = CauseCode(row.LastMovementType, null);
                row.Cause = CauseText(row.CauseCode, row.TriggerMovementType);
                row.RecommendedAction = Recommendation(row.CauseCode);
            }

            return report;
        }

        /// <summary>
        /// Keeps the first row for each warehouse and product pair; a null sequence or null items
        /// are ignored. The empty-selection check runs before the user-id check, and both throw
        /// InvalidOperationException.
        /// </summary>
        public List<InventoryDraftInfo> CreateInventoryDrafts(IEnumerable<NegativeStockAuditRow> selectedRows, long userId)
        {
            List<NegativeStockAuditRow> rows = (selectedRows ?? Enumerable.Empty<NegativeStockAuditRow>())
                .Where(x => x != null)
                .GroupBy(x => new { x.WarehouseId, x.ProductId })
                .Select(x => x.First())
                .ToList();
            if (rows.Count == 0)
                throw new InvalidOperationException("Не вибрано жодної позиції.");
            if (userId <= 0)
                throw new InvalidOperationException("Не визначено користувача для журналу аудиту.");

            // Example: rows (warehouse 1, product 7), (1, 9) and (2, 7) become {1: [7, 9], 2:
            // [7]}.
            Dictionary<long, List<long>> productsByWarehouse = rows
                .GroupBy(x => x.WarehouseId)
                .ToDictionary(x => x.Key, x => x.Select(r => r.ProductId).Distinct().ToList());
            Data.InventoryRepository repository = new Data.InventoryRepository();
            return repository.CreateNegativeStockAuditInventories(productsByWarehouse, userId);
        }

        public string ExportReport(NegativeStockAuditReport report)
        {
            if (report == null) throw new ArgumentNullException("report");
            // When the database path is overridden, the file is written next to the database file,
            // or to the temp folder if that path has no directory part.
            string directory = Database.IsDatabasePathOverridden
                ? (Path.GetDirectoryName(Database.EffectiveDatabasePath) ?? Path.GetTempPath())
                : AppPaths.ExportDirectory;
            Directory.CreateDirectory(directory);
            // The timestamp has one-second resolution, so two exports in the same second share a
            // path and the second overwrites the first.
            string path = Path.Combine(directory, "NorvaFen-Negative-Stock-Audit-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("NorvaFen — аудит від’ємних залишків");
            builder.AppendLine("Створено: " + report.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine(report.ToShortText());
            builder.AppendLine("Це read-only звіт. Історичні документи та складські рухи під час аналізу не змінювалися.");
            builder.AppendLine();
            // The header columns follow the same order as the fields written for each row below.
            builder.AppendLine("Код\tТовар\tСклад\tПоточний залишок\tМінімум в історії\tПерша нестача\tПричина\tРекомендована дія");
            foreach (NegativeStockAuditRow row in report.Rows)
                builder.AppendLine(Clean(row.InternalCode) + "\t" +
                                   Clean(row.ProductName) + "\t" +
                                   Clean(row.WarehouseName) + "\t" +
                                   row.CurrentBalance.ToString("0.###", CultureInfo.InvariantCulture) + "\t" +
                                   row.LowestHistoricalBalance.ToString("0.###", CultureInfo.InvariantCulture) + "\t" +
                                   (row.FirstNegativeAt.HasValue ? row.FirstNegativeAt.Value.ToString("yyyy-MM-dd HH:mm:ss") : String.Empty) + "\t" +
                                   Clean(row.Cause) + "\t" +
                                   Clean(row.RecommendedAction));
            // UTF-8 without a byte-order mark.
            File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// The order of checks decides the code. A ClientShopSync type or a ClientShopImport
        /// reference wins first. Sale, WriteOff and InventoryCorrection must match exactly,
        /// ignoring case and surrounding spaces. Transfer and Purchase match as substrings, so
        /// "TransferOut" gives "Transfer", and a type containing both words also gives "Transfer".
        /// </summary>
        private static string CauseCode(string movementType, string referenceType)
        {
            string value = (movementType ?? String.Empty).Trim();
            if (value.Equals("ClientShopSync", StringComparison.OrdinalIgnoreCase) ||
                String.Equals(referenceType, "ClientShopImport", StringComparison.OrdinalIgnoreCase))
                return "Import";
            if (value.Equals("Sale", StringComparison.OrdinalIgnoreCase)) return "Sale";
            if (value.Equals("WriteOff", StringComparison.OrdinalIgnoreCase)) return "WriteOff";
            if (value.Equals("InventoryCorrection", StringComparison.OrdinalIgnoreCase)) return "Inventory";
            if (value.IndexOf("Transfer", StringComparison.OrdinalIgnoreCase) >= 0) return "Transfer";
            if (value.IndexOf("Purchase", StringComparison.OrdinalIgnoreCase) >= 0) return "Purchase";
            return "Other";
        }

        /// <summary>
        /// Unknown codes fall to the default text, which quotes the triggering movement type or
        /// "невідомо" when it is blank.
        /// </summary>
        private static string CauseText(string code, string movementType)
        {
            switch (code)
            {
                case "Import": return "Імпортовано від’ємний залишок із Client-Shop";
                case "Sale": return "Продаж перевищив обліковий залишок";
                case "WriteOff": return "Списання перевищило обліковий залишок";
                case "Inventory": return "Попередня інвентаризація зменшила залишок нижче нуля";
                case "Transfer": return "Відправлення/переміщення перевищило залишок складу";
                case "Purchase": return "Коригування закупівлі зменшило залишок нижче нуля";
                default: return "Нестача виникла після руху «" + (String.IsNullOrWhiteSpace(movementType) ? "невідомо" : movementType) + "»";
            }
        }

        /// <summary>
        /// Uses the same code set as CauseText; any other code gets the generic recount advice.
        /// </summary>
        private static string Recommendation(string code)
        {
            switch (code)
            {
                case "Import": return "Фізично перерахувати; Client-Shop передав знімок без повної історії приходу.";
                case "Sale": return "Перевірити пропущену закупівлю/початковий залишок і фізично перерахувати.";
                case "WriteOff": return "Звірити документ списання та фізичний залишок.";
                case "Inventory": return "Відкрити попередню інвентаризацію, звірити підрахунок і перерахувати.";
                case "Transfer": return "Звірити склад-відправник, склад-одержувач і незавершені переміщення.";
                case "Purchase": return "Звірити розпроведену/скориговану закупівлю та фактичну кількість.";
                default: return "Переглянути рухи товару та виконати фізичний перерахунок.";
            }
        }

        /// <summary>
        /// Product 42 in warehouse 3 gives "42:3"; the colon keeps pairs such as (1, 23) and (12,
        /// 3) distinct.
        /// </summary>
        private static string Key(long productId, long warehouseId)
        {
            return productId.ToString(CultureInfo.InvariantCulture) + ":" + warehouseId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// RoundtripKind keeps a "Z" or offset suffix as UTC or local time. ToLocalTime treats
        /// values with no zone as UTC. Text that cannot be parsed becomes DateTime.MinValue.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            DateTime result;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result)
                ? result.ToLocalTime()
                : DateTime.MinValue;
        }

        /// <summary>
        /// SQL NULL maps to zero. Converting a REAL (double) value can throw OverflowException if
        /// it is outside the decimal range.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            return value == null || value == DBNull.Value ? 0.0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Replaces tabs and line breaks with spaces so each exported row stays on one line with
        /// its columns aligned.
        /// </summary>
        private static string Clean(string value)
        {
            return (value ?? String.Empty).Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Per-key replay state that lives only for the duration of one Analyze call.
        /// </summary>
        private sealed class MovementState
        {
            public decimal RunningBalance { get; set; }
            public bool HasLowestBalance { get; set; }
        }
    }
}
