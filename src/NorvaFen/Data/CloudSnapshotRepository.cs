/*
 * Builds a point-in-time summary for one store and device from the local SQLite accounting tables.
 * Build checks the identity, turns the local calendar day into a UTC range and stamps a unique
 * batch id. It then runs three reads over a single connection: today's totals, current stock and
 * debt figures, and a capped list of stock alerts. ReadDaily and ReadCurrent both write into the
 * same daily metric object but fill separate fields. Small helpers round, clamp and trim raw
 * column values so each field stays within fixed bounds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Собирает сводную витрину магазина: итоги дня, текущие остатки и предупреждения по товарам.
    /// Итоговые поля читаются прямо из таблиц учетной SQLite-базы.
    /// </summary>
    public sealed class CloudSnapshotRepository
    {
        /// <summary>
        /// Throws if the identity is null or either of its store or device ids is blank, so no
        /// database work starts without both.
        /// </summary>
        public CloudSnapshot Build(NetworkIdentitySnapshot identity)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            if (string.IsNullOrWhiteSpace(identity.StoreGlobalId) || string.IsNullOrWhiteSpace(identity.DeviceId))
                throw new InvalidOperationException("Локальна ідентичність магазину або пристрою ще не створена.");

            var now = DateTime.UtcNow;
            // Local midnight today and local midnight tomorrow are converted to UTC round-trip
            // strings, giving a half-open range; in a UTC+2 zone, local 00:00 becomes 22:00Z on
            // the previous day.
            var localToday = DateTime.Today;
            string fromUtc = localToday.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            string toUtc = localToday.AddDays(1).ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            // The batch id joins a timestamp to the second with a 32-hex-digit Guid, so two builds
            // within the same second still get different ids.
            var snapshot = new CloudSnapshot
            {
                BatchId = "snapshot-" + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-"
                    + Guid.NewGuid().ToString("N"),
                CapturedAtUtc = now,
                Identity = identity,
                Daily = new CloudDailyMetric { Date = localToday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
            };

            // All three reads share this connection, which is disposed once the alerts are loaded.
            using (var connection = Database.OpenConnection())
            {
                ReadDaily(connection, snapshot.Daily, fromUtc, toUtc);
                ReadCurrent(connection, snapshot.Daily);
                snapshot.Alerts = ReadAlerts(connection, 200);
            }
            return snapshot;
        }

        private static void ReadDaily(Microsoft.Data.Sqlite.SqliteConnection connection, CloudDailyMetric daily,
            string fromUtc, string toUtc)
        {
            using (var command = connection.CreateCommand())
            {
                // Only rows with status Posted and created_at inside the range count, compared as
                // text against the range strings. Gross profit is line_total minus unit_cost times
                // quantity, with the same amount for return lines subtracted. Each payment column
                // nets sale payments against refunds of that type: 500 in cash sales and 120 in
                // cash refunds gives a CashTotal of 380. The sales total is not reduced by
                // returns, which have their own column. COALESCE turns an empty day into zeros.
                command.CommandText = @"
WITH sale_base AS (
    SELECT id,total_amount FROM sales WHERE status='Posted' AND created_at>=@from AND created_at<@to
), return_base AS (
    SELECT id,total_amount FROM sale_returns WHERE status='Posted' AND created_at>=@from AND created_at<@to
), sale_profit AS (
    SELECT COALESCE(SUM(CAST(si.line_total AS REAL)-CAST(si.unit_cost AS REAL)*CAST(si.quantity AS REAL)),0) amount
    FROM sale_items si JOIN sale_base s ON s.id=si.sale_id
), return_profit AS (
    SELECT COALESCE(SUM(CAST(ri.line_total AS REAL)-CAST(ri.unit_cost AS REAL)*CAST(ri.quantity AS REAL)),0) amount
    FROM sale_return_items ri JOIN return_base r ON r.id=ri.return_id
), sale_pay AS (
    SELECT payment_type,SUM(CAST(amount AS REAL)) amount FROM payments p JOIN sale_base s ON s.id=p.sale_id GROUP BY payment_type
), return_pay AS (
    SELECT payment_type,SUM(CAST(amount AS REAL)) amount FROM sale_return_payments p JOIN return_base r ON r.id=p.return_id GROUP BY payment_type
)
SELECT
  (SELECT COALESCE(SUM(CAST(total_amount AS REAL)),0) FROM sale_base),
  (SELECT amount FROM sale_profit)-(SELECT amount FROM return_profit),
  COALESCE((SELECT amount FROM sale_pay WHERE payment_type='Cash'),0)-COALESCE((SELECT amount FROM return_pay WHERE payment_type='Cash'),0),
  COALESCE((SELECT amount FROM sale_pay WHERE payment_type='Card'),0)-COALESCE((SELECT amount FROM return_pay WHERE payment_type='Card'),0),
  COALESCE((SELECT amount FROM sale_pay WHERE payment_type='Debt'),0)-COALESCE((SELECT amount FROM return_pay WHERE payment_type='Debt'),0),
  (SELECT COALESCE(SUM(CAST(total_amount AS REAL)),0) FROM return_base),
  (SELECT COUNT(*) FROM sale_base),
  COALESCE((SELECT SUM(CAST(total_cost AS REAL)) FROM purchase_sessions WHERE status='Posted' AND created_at>=@from AND created_at<@to),0);";
                command.Parameters.AddWithValue("@from", fromUtc);
                command.Parameters.AddWithValue("@to", toUtc);
                using (var reader = command.ExecuteReader())
                {
                    // An aggregate SELECT yields one row, so this guard only keeps the default
                    // values if no row comes back.
                    if (!reader.Read()) return;
                    daily.SalesTotal = Money(reader.GetValue(0));
                    daily.GrossProfit = Money(reader.GetValue(1));
                    daily.CashTotal = Money(reader.GetValue(2));
                    daily.CardTotal = Money(reader.GetValue(3));
                    daily.DebtTotal = Money(reader.GetValue(4));
                    daily.ReturnTotal = Money(reader.GetValue(5));
                    daily.ReceiptCount = SafeCount(reader.GetValue(6));
                    daily.PurchaseTotal = Money(reader.GetValue(7));
                }
            }
        }

        private static void ReadCurrent(Microsoft.Data.Sqlite.SqliteConnection connection, CloudDailyMetric daily)
        {
            using (var command = connection.CreateCommand())
            {
                // For each active product, stock is the sum of all its movements, or 0 when it has
                // none. Inventory cost counts only positive stock. Customer and supplier debt are
                // running totals over all dates, not just today. A product with a minimum of 5
                // counts as low at 3 units and as out of stock at 0, never as both.
                command.CommandText = @"
WITH stock AS (
  SELECT p.id,p.minimum_stock,p.purchase_price,COALESCE(SUM(CAST(sm.quantity AS REAL)),0) qty
  FROM products p LEFT JOIN stock_movements sm ON sm.product_id=p.id
  WHERE p.is_active=1 GROUP BY p.id
)
SELECT
  COALESCE(SUM(CASE WHEN qty>0 THEN qty*CAST(purchase_price AS REAL) ELSE 0 END),0),
  (SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions),
  (SELECT COALESCE((SELECT SUM(CAST(total_cost AS REAL)) FROM purchase_sessions WHERE status='Posted'),0)-COALESCE((SELECT SUM(CAST(amount AS REAL)) FROM supplier_payments),0)),
  COALESCE(SUM(CASE WHEN qty<0 THEN 1 ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN qty>0 AND CAST(minimum_stock AS REAL)>0 AND qty<=CAST(minimum_stock AS REAL) THEN 1 ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN qty=0 THEN 1 ELSE 0 END),0)
FROM stock;";
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return;
                    daily.InventoryCost = Money(reader.GetValue(0));
                    daily.CustomerDebt = Money(reader.GetValue(1));
                    daily.SupplierDebt = Money(reader.GetValue(2));
                    daily.NegativeStockCount = SafeCount(reader.GetValue(3));
                    daily.LowStockCount = SafeCount(reader.GetValue(4));
                    daily.OutOfStockCount = SafeCount(reader.GetValue(5));
                }
            }
        }

        private static List<CloudStockAlert> ReadAlerts(Microsoft.Data.Sqlite.SqliteConnection connection, int limit)
        {
            var alerts = new List<CloudStockAlert>();
            using (var command = connection.CreateCommand())
            {
                // Uses the same per-product stock as ReadCurrent and labels each row negative, out
                // or low. Rows are ordered by that risk, then by name without regard to case. The
                // product id is the synced global id when one exists, otherwise 'product-'
                // followed by the local id.
                command.CommandText = @"
WITH stock AS (
  SELECT p.id,COALESCE(p.internal_code,'' ) code,p.name,p.unit_name,CAST(p.minimum_stock AS REAL) minimum_stock,
         COALESCE(SUM(CAST(sm.quantity AS REAL)),0) qty
  FROM products p LEFT JOIN stock_movements sm ON sm.product_id=p.id
  WHERE p.is_active=1 GROUP BY p.id
)
SELECT COALESCE(i.global_id,'product-' || stock.id),stock.code,stock.name,stock.qty,stock.minimum_stock,stock.unit_name,
       CASE WHEN stock.qty<0 THEN 'negative' WHEN stock.qty=0 THEN 'out' ELSE 'low' END risk
FROM stock LEFT JOIN sync_entity_identity i ON i.entity_type='Product' AND i.local_id=stock.id
WHERE stock.qty<=0 OR (stock.minimum_stock>0 AND stock.qty<=stock.minimum_stock)
ORDER BY CASE WHEN stock.qty<0 THEN 0 WHEN stock.qty=0 THEN 1 ELSE 2 END,stock.name COLLATE NOCASE
LIMIT @limit;";
                // The limit is forced into the range 1 to 200, so 0 becomes 1 and 500 becomes 200.
                command.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(200, limit)));
                using (var reader = command.ExecuteReader())
                {
                    // Text values are trimmed, replaced by a fallback when blank and cut to a
                    // column-specific length. Quantities keep three decimal places.
                    while (reader.Read()) alerts.Add(new CloudStockAlert
                    {
                        ProductId = Text(reader, 0, 96, "product-unknown"),
                        Code = Text(reader, 1, 80, "—"),
                        Name = Text(reader, 2, 240, "Без назви"),
                        Quantity = Amount(reader.GetValue(3)),
                        MinQuantity = Amount(reader.GetValue(4)),
                        Unit = Text(reader, 5, 24, "шт"),
                        Risk = Text(reader, 6, 16, "low")
                    });
                }
            }
            return alerts;
        }

        /// <summary>
        /// Rounds half away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
        /// </summary>
        private static decimal Money(object value) { return decimal.Round(Bounded(value), 2, MidpointRounding.AwayFromZero); }
        private static decimal Amount(object value) { return decimal.Round(Bounded(value), 3, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Null and DBNull read as 0, and other values are clamped to plus or minus one trillion. A
        /// value outside decimal's range makes Convert.ToDecimal throw before the clamp is reached.
        /// </summary>
        private static decimal Bounded(object value)
        {
            decimal parsed = value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            return Math.Max(-1000000000000m, Math.Min(1000000000000m, parsed));
        }
        /// <summary>
        /// Counts are clamped to the range 0 to 100,000,000 before the cast to int, so the cast
        /// cannot overflow.
        /// </summary>
        private static int SafeCount(object value)
        {
            long parsed = value == null || value == DBNull.Value ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            return (int)Math.Max(0, Math.Min(100000000, parsed));
        }
        /// <summary>
        /// The limit counts UTF-16 characters, and Substring keeps the first limit of them.
        /// </summary>
        private static string Text(Microsoft.Data.Sqlite.SqliteDataReader reader, int index, int limit, string fallback)
        {
            string value = reader.IsDBNull(index) ? string.Empty : reader.GetString(index).Trim();
            if (value.Length == 0) value = fallback;
            return value.Length <= limit ? value : value.Substring(0, limit);
        }
    }
}
