/*
 * Reads stock figures from a SQLite database without writing anything. Each method opens its own
 * connection through Database.OpenConnection, runs one parameterized query and disposes the
 * command and connection before returning. No balance is stored; every balance is derived by
 * summing quantities in stock_movements for one warehouse, which defaults to id 1. Database values
 * are read through ToDecimal and ParseDate, which turn nulls or unparseable values into 0 or
 * DateTime.MinValue. The class keeps no fields, so its methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    public sealed class StockRepository
    {
        /// <summary>
        /// Returns active products that match the query, each with its on-hand quantity in the
        /// given warehouse. A product matches if contains_ci reports the query in its name or SKU,
        /// or if one of its barcodes contains the query as a substring.
        /// </summary>
        public List<StockBalance> SearchBalances(string query, long warehouseId = 1, int limit = 1000)
        {
            var list = new List<StockBalance>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // LIMIT sits inside the candidates CTE, so movements are summed only for the
                // products kept. Sorting by name and then id makes the cut-off repeatable. The
                // LEFT JOIN to balances yields 0 for products with no movements in this warehouse.
                command.CommandText = @"
WITH candidates AS (
    SELECT p.id,
           COALESCE(p.sku, '') AS sku,
           p.name,
           COALESCE(c.name, '') AS category_name,
           p.unit_name,
           p.purchase_price,
           p.retail_price,
           p.minimum_stock
    FROM products p
    LEFT JOIN product_categories c ON c.id=p.category_id
    WHERE p.is_active=1
      AND (@q='' OR contains_ci(p.name,@q)=1
           OR contains_ci(COALESCE(p.sku, ''),@q)=1
           OR EXISTS(SELECT 1 FROM product_barcodes pb WHERE pb.product_id=p.id AND pb.barcode LIKE @like))
    ORDER BY p.name COLLATE NOCASE, p.id
    LIMIT @limit
), balances AS (
    SELECT sm.product_id, SUM(CAST(sm.quantity AS REAL)) AS quantity
    FROM stock_movements sm
    INNER JOIN candidates c ON c.id=sm.product_id
    WHERE sm.warehouse_id=@warehouseId
    GROUP BY sm.product_id
)
SELECT c.id, c.sku, c.name, c.category_name, c.unit_name,
       COALESCE(b.quantity,0), c.purchase_price, c.retail_price, c.minimum_stock
FROM candidates c
LEFT JOIN balances b ON b.product_id=c.id
ORDER BY c.name COLLATE NOCASE, c.id;";
                // A null or whitespace-only query becomes empty, and @q='' then matches every
                // active product.
                var text = query == null ? string.Empty : query.Trim();
                command.Parameters.AddWithValue("@warehouseId", warehouseId);
                command.Parameters.AddWithValue("@q", text);
                command.Parameters.AddWithValue("@like", "%" + text + "%");
                // Clamps the limit to the range 1 to 50000, so 0 becomes 1 and 80000 becomes
                // 50000.
                command.Parameters.AddWithValue("@limit", limit < 1 ? 1 : (limit > 50000 ? 50000 : limit));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // AverageCost is filled from the product's purchase_price column, not from
                        // movement costs.
                        list.Add(new StockBalance
                        {
                            ProductId = reader.GetInt64(0),
                            Sku = reader.GetString(1),
                            ProductName = reader.GetString(2),
                            CategoryName = reader.GetString(3),
                            UnitName = reader.GetString(4),
                            Quantity = ToDecimal(reader.GetValue(5)),
                            AverageCost = ToDecimal(reader.GetValue(6)),
                            RetailPrice = ToDecimal(reader.GetValue(7)),
                            MinimumStock = ToDecimal(reader.GetValue(8))
                        });
                    }
                }
            }
            return list;
        }

        public List<LowStockProduct> GetSoonEndingProducts(long warehouseId = 1)
        {
            var list = new List<LowStockProduct>();

            // Остаток <= 20% от объёма последней поставки.
            var salesCutoff = DateTime.Today.AddMonths(-6);
            // The cutoff is six months before local midnight today, written as a UTC round-trip
            // string. SQL compares it with created_at as text, so the filter only works if stored
            // timestamps use the same format.
            var cutoffValue = salesCutoff.ToUniversalTime().ToString("o");

            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // A product is listed when its balance is at most 20% of its latest posted
                // purchase session. The latest session is picked by posted_at, falling back to
                // created_at, with ties broken by session id. For example, a last session of 50
                // units gives a threshold of 10, so a balance of 8 qualifies and 12 does not.
                // Products with no posted session are dropped by the inner join, as are balances
                // of -10 or lower. The product also needs a posted sale since the cutoff, or else
                // it must be created since the cutoff with no posted sale ever.
                command.CommandText = @"
WITH balances AS (
    SELECT p.id AS product_id,
           COALESCE(SUM(CASE WHEN sm.warehouse_id=@warehouseId THEN CAST(sm.quantity AS REAL) ELSE 0 END), 0) AS balance
    FROM products p
    LEFT JOIN stock_movements sm ON sm.product_id=p.id
    GROUP BY p.id
), recent_sales AS (
    SELECT si.product_id, MAX(s.created_at) AS last_sale_at
    FROM sale_items si
    JOIN sales s ON s.id=si.sale_id
    WHERE s.status='Posted' AND s.created_at>=@cutoff
    GROUP BY si.product_id
), session_totals AS (
    SELECT pi.product_id, ps.id AS session_id,
           SUM(CAST(pi.quantity AS REAL)) AS session_quantity,
           COALESCE(ps.posted_at, ps.created_at) AS sort_date
    FROM purchase_items pi
    JOIN purchase_sessions ps ON ps.id=pi.session_id
    WHERE ps.status='Posted'
    GROUP BY pi.product_id, ps.id
), last_session AS (
    SELECT product_id, session_quantity
    FROM (
        SELECT st.*, ROW_NUMBER() OVER (PARTITION BY product_id ORDER BY sort_date DESC, session_id DESC) AS rn
        FROM session_totals st
    )
    WHERE rn=1
)
SELECT p.id, COALESCE(p.internal_code,''), p.name, p.unit_name,
       b.balance, p.retail_price, rs.last_sale_at, p.created_at,
       ls.session_quantity, ls.session_quantity * 0.20
FROM products p
JOIN balances b ON b.product_id=p.id
JOIN last_session ls ON ls.product_id=p.id
LEFT JOIN recent_sales rs ON rs.product_id=p.id
WHERE p.is_active=1
  AND b.balance > -10
  AND ls.session_quantity > 0
  AND b.balance <= ls.session_quantity * 0.20
  AND (
      rs.product_id IS NOT NULL
      OR (
          p.created_at>=@cutoff
          AND NOT EXISTS (
              SELECT 1
              FROM sale_items si_old
              JOIN sales s_old ON s_old.id=si_old.sale_id
              WHERE si_old.product_id=p.id AND s_old.status='Posted'
              LIMIT 1
          )
      )
  )
ORDER BY
  CASE WHEN b.balance<=0 THEN 0 WHEN b.balance<2 THEN 1 ELSE 2 END,
  (CASE WHEN ls.session_quantity > 0 THEN b.balance / ls.session_quantity ELSE 999 END) ASC,
  p.name COLLATE NOCASE;";
                command.Parameters.AddWithValue("@warehouseId", warehouseId);
                command.Parameters.AddWithValue("@cutoff", cutoffValue);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new LowStockProduct
                        {
                            ProductId = reader.GetInt64(0),
                            InternalCode = reader.GetString(1),
                            ProductName = reader.GetString(2),
                            UnitName = reader.GetString(3),
                            Quantity = ToDecimal(reader.GetValue(4)),
                            RetailPrice = ToDecimal(reader.GetValue(5)),
                            LastSaleAt = reader.IsDBNull(6) ? (DateTime?)null : ParseDate(reader.GetString(6)),
                            CreatedAt = ParseDate(reader.GetString(7)),
                            LastSessionQuantity = ToDecimal(reader.GetValue(8)),
                            LowStockThreshold = ToDecimal(reader.GetValue(9))
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Lists movements for the warehouse, newest first by id. A null productId returns
        /// movements for all products.
        /// </summary>
        public List<StockMovement> GetMovements(long? productId = null, long warehouseId = 1, int limit = 1000)
        {
            var list = new List<StockMovement>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT sm.id, sm.product_id, p.name, w.name, sm.movement_type, sm.quantity,
       sm.unit_cost, COALESCE(sm.reference_type, ''), sm.reference_id,
       COALESCE(u.display_name, ''), sm.created_at
FROM stock_movements sm
JOIN products p ON p.id=sm.product_id
JOIN warehouses w ON w.id=sm.warehouse_id
LEFT JOIN users u ON u.id=sm.user_id
WHERE sm.warehouse_id=@warehouseId
  AND (@productId IS NULL OR sm.product_id=@productId)
ORDER BY sm.id DESC
LIMIT @limit;";
                command.Parameters.AddWithValue("@warehouseId", warehouseId);
                // DBNull is needed so that the SQL check @productId IS NULL is true when no
                // product is given.
                command.Parameters.AddWithValue("@productId", productId.HasValue ? (object)productId.Value : DBNull.Value);
                // The limit is passed unchanged; in SQLite a negative LIMIT returns all rows.
                command.Parameters.AddWithValue("@limit", limit);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) list.Add(new StockMovement
                    {
                        Id = reader.GetInt64(0),
                        ProductId = reader.GetInt64(1),
                        ProductName = reader.GetString(2),
                        WarehouseName = reader.GetString(3),
                        MovementType = reader.GetString(4),
                        Quantity = ToDecimal(reader.GetValue(5)),
                        UnitCost = ToDecimal(reader.GetValue(6)),
                        ReferenceType = reader.GetString(7),
                        ReferenceId = reader.IsDBNull(8) ? (long?)null : reader.GetInt64(8),
                        UserName = reader.GetString(9),
                        CreatedAt = ParseDate(reader.GetString(10))
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// COALESCE gives 0 for a product with no movements in the warehouse.
        /// </summary>
        public decimal GetBalance(long productId, long warehouseId = 1)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=@product AND warehouse_id=@warehouse;";
                command.Parameters.AddWithValue("@product", productId);
                command.Parameters.AddWithValue("@warehouse", warehouseId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Each product's balance in the warehouse is multiplied by its current purchase_price, and
        /// the results are summed. Inactive products count, and negative balances lower the total.
        /// For example, 5 units at 12 plus -2 units at 10 gives 60 - 20 = 40.
        /// </summary>
        public decimal TotalInventoryValue(long warehouseId = 1)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Storno/adjustment movements may have zero unit cost. Value must be based on
                // the product's purchase price, not historical zero-cost movements.
                command.CommandText = @"
SELECT COALESCE(SUM(balance * purchase_price), 0)
FROM (
    SELECT p.id, CAST(p.purchase_price AS REAL) AS purchase_price,
           COALESCE(SUM(CASE WHEN sm.warehouse_id=@warehouseId THEN CAST(sm.quantity AS REAL) ELSE 0 END), 0) AS balance
    FROM products p
    LEFT JOIN stock_movements sm ON sm.product_id=p.id
    GROUP BY p.id
);";
                command.Parameters.AddWithValue("@warehouseId", warehouseId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Counts active products whose balance is negative, or whose minimum_stock is positive and
        /// at least the balance. With minimum 5 and balance 5 the product is counted; with minimum
        /// 0 and balance 0 it is not. This rule is separate from the 20% rule in
        /// GetSoonEndingProducts.
        /// </summary>
        public int LowStockCount(long warehouseId = 1)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT COUNT(*)
FROM (
    SELECT p.id, CAST(p.minimum_stock AS REAL) AS minimum_stock,
           COALESCE(SUM(CASE WHEN sm.warehouse_id=@warehouseId THEN CAST(sm.quantity AS REAL) ELSE 0 END), 0) AS balance
    FROM products p
    LEFT JOIN stock_movements sm ON sm.product_id=p.id
    WHERE p.is_active=1
    GROUP BY p.id
)
WHERE balance < 0 OR (minimum_stock > 0 AND balance <= minimum_stock);";
                command.Parameters.AddWithValue("@warehouseId", warehouseId);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Sums raw quantities across every product in the warehouse, inactive ones included,
        /// whatever their units.
        /// </summary>
        public decimal TotalQuantity(long warehouseId = 1)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE warehouse_id=@warehouseId;";
                command.Parameters.AddWithValue("@warehouseId", warehouseId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Converts through an invariant-culture string, so a REAL of 12.5 becomes "12.5" and then
        /// 12.5m. NumberStyles.Any also accepts exponent forms such as "1E-05". Null, DBNull or
        /// text that cannot be parsed yields 0.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            decimal result;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0m;
        }

        private static DateTime ParseDate(string value)
        {
            DateTime result;
            // RoundtripKind keeps a trailing Z or offset, and ToLocalTime then converts to local
            // time. A string with no offset is treated as UTC by ToLocalTime. Text that cannot be
            // parsed yields DateTime.MinValue.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result) ? result.ToLocalTime() : DateTime.MinValue;
        }
    }
}
