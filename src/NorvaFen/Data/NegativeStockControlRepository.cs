/*
 * Stores and reads the settings and exceptions that govern selling more than is in stock, and
 * projects warehouse stock for a basket of sale items. Writes follow one pattern: open a
 * connection and a write transaction, check the actor's permission, change rows, add an audit row
 * with the same timestamp, then commit. Evaluate reads the single settings row, then for each
 * distinct product loads the product, sums its stock movements and looks up an active exception.
 * Read-only queries also report incidents, which are audit rows with the action
 * SALE_NEGATIVE_STOCK_ALLOWED.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    public sealed class NegativeStockControlRepository
    {
        /// <summary>
        /// Opens its own connection for callers with no transaction; the connection is disposed
        /// when the method returns.
        /// </summary>
        public NegativeStockSettings GetSettings()
        {
            using var connection = Infrastructure.Database.OpenConnection();
            return GetSettings(connection, null);
        }

        /// <summary>
        /// Settings live in a single row with id 1. The join supplies the editor's display name, or
        /// an empty string when no user matches.
        /// </summary>
        internal NegativeStockSettings GetSettings(SqliteConnection connection, SqliteTransaction tx)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = @"
SELECT s.policy,s.show_cart_forecast,s.updated_at,COALESCE(u.display_name,'')
FROM negative_stock_settings s
LEFT JOIN users u ON u.id=s.updated_by
WHERE s.id=1;";
            using var reader = command.ExecuteReader();
            // With no settings row yet, the caller gets a freshly constructed settings object
            // instead of an error.
            if (!reader.Read()) return new NegativeStockSettings();
            return new NegativeStockSettings
            {
                Policy = ParsePolicy(reader.GetString(0)),
                ShowCartForecast = reader.GetInt64(1) != 0,
                UpdatedAt = ParseDate(reader.IsDBNull(2) ? null : reader.GetString(2)),
                UpdatedByName = reader.GetString(3)
            };
        }

        /// <summary>
        /// The permission check, the settings write and the audit row share one transaction. Any
        /// throw before Commit leaves nothing committed.
        /// </summary>
        public void SaveSettings(NegativeStockSettings settings, long actorUserId)
        {
            if (settings is null) throw new ArgumentNullException(nameof(settings));
            using var connection = Infrastructure.Database.OpenConnection();
            using var tx = Infrastructure.Database.BeginWriteTransaction(connection);
            RequireUserPermission(connection, tx, actorUserId, "sales.negative_stock_configure", "налаштування контролю продажу понад залишок");
            // Round-trip ISO text, shared by the settings row and its audit row so both carry the
            // same instant.
            string now = DateTime.UtcNow.ToString("o");
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // INSERT OR REPLACE on the fixed id 1 keeps the table at one row. Saving again
                // overwrites it.
                command.CommandText = @"
INSERT OR REPLACE INTO negative_stock_settings(id,policy,show_cart_forecast,updated_by,updated_at)
VALUES(1,@policy,@forecast,@user,@now);";
                // The enum name is stored as text, which ParsePolicy reads back
                // case-insensitively.
                command.Parameters.AddWithValue("@policy", settings.Policy.ToString());
                command.Parameters.AddWithValue("@forecast", settings.ShowCartForecast ? 1 : 0);
                command.Parameters.AddWithValue("@user", actorUserId);
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
            }
            AddAudit(connection, tx, actorUserId, "NEGATIVE_STOCK_SETTINGS_CHANGED", "Settings", 1,
                "Режим=" + settings.Policy + "; прогноз у чеку=" + settings.ShowCartForecast, now);
            tx.Commit();
        }

        /// <summary>
        /// Convenience entry that evaluates outside any transaction on a new connection.
        /// </summary>
        public NegativeStockEvaluation Evaluate(IEnumerable<SaleItem> items, long warehouseId)
        {
            using var connection = Infrastructure.Database.OpenConnection();
            return Evaluate(connection, null, items, warehouseId);
        }

        /// <summary>
        /// Returns the current settings and one row per product. It applies no policy; the caller
        /// uses Settings and each row's ProjectedStock and IsException to decide. Passing a
        /// transaction lets the reads see that transaction's uncommitted stock movements.
        /// </summary>
        internal NegativeStockEvaluation Evaluate(SqliteConnection connection, SqliteTransaction tx,
            IEnumerable<SaleItem> items, long warehouseId)
        {
            var result = new NegativeStockEvaluation { Settings = GetSettings(connection, tx) };
            // A null item list counts as empty and null items are skipped. Lines are grouped by
            // product, so repeated lines for one product become one row. Rows follow the order in
            // which each product first appears.
            foreach (var group in (items ?? Enumerable.Empty<SaleItem>()).Where(item => item is not null).GroupBy(item => item.ProductId))
            {
                // The first line only supplies a fallback name for the error message and a
                // fallback unit name.
                var line = group.First();
                // Example: two lines of the same product with quantities 2 and 3 give sale 5. With
                // stock 4, ProjectedStock becomes 4 - 5 = -1.
                decimal sale = group.Sum(item => item.Quantity);
                long? categoryId; string code, name, unit;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
SELECT category_id,COALESCE(internal_code,''),name,unit_name
FROM products WHERE id=@id AND is_active=1 LIMIT 1;";
                    command.Parameters.AddWithValue("@id", line.ProductId);
                    using var reader = command.ExecuteReader();
                    // A missing or inactive product aborts the whole evaluation, not just its row.
                    if (!reader.Read()) throw new InvalidOperationException("Товар не знайдено або він неактивний: " + (line.ProductName ?? line.ProductId.ToString()) + ".");
                    categoryId = reader.IsDBNull(0) ? null : reader.GetInt64(0);
                    code = reader.GetString(1); name = reader.GetString(2); unit = reader.GetString(3);
                }
                // Stock is per warehouse, so the same product can project differently in another
                // warehouse.
                decimal stock = GetWarehouseStock(connection, tx, line.ProductId, warehouseId);
                // A non-empty label marks the row as an exception. Null or blank means no active
                // exception applies.
                string exception = GetExceptionSource(connection, tx, line.ProductId, categoryId);
                result.Rows.Add(new NegativeStockEvaluationRow
                {
                    ProductId = line.ProductId,
                    CategoryId = categoryId,
                    InternalCode = code,
                    ProductName = name,
                    UnitName = string.IsNullOrWhiteSpace(unit) ? line.UnitName : unit,
                    CurrentStock = stock,
                    SaleQuantity = sale,
                    ProjectedStock = stock - sale,
                    IsException = !string.IsNullOrWhiteSpace(exception),
                    ExceptionSource = exception
                });
            }
            return result;
        }

        /// <summary>
        /// By default only active exceptions are listed. includeInactive adds the disabled ones.
        /// </summary>
        public List<NegativeStockException> GetExceptions(bool includeInactive = false)
        {
            var result = new List<NegativeStockException>();
            using var connection = Infrastructure.Database.OpenConnection();
            using var command = connection.CreateCommand();
            // Deleted targets get placeholder names. Sorting puts active rows first, then Category
            // before Product by text order, then target name (column 5) without case.
            command.CommandText = @"
SELECT e.id,e.scope_type,e.product_id,e.category_id,
       CASE WHEN e.scope_type='Product' THEN COALESCE(p.name,'Видалений товар') ELSE COALESCE(c.name,'Видалена група') END,
       COALESCE(e.reason,''),e.is_active,COALESCE(u.display_name,''),e.created_at
FROM negative_stock_exceptions e
LEFT JOIN products p ON p.id=e.product_id
LEFT JOIN product_categories c ON c.id=e.category_id
LEFT JOIN users u ON u.id=e.created_by
WHERE @all=1 OR e.is_active=1
ORDER BY e.is_active DESC,e.scope_type,5 COLLATE NOCASE;";
            command.Parameters.AddWithValue("@all", includeInactive ? 1 : 0);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                result.Add(new NegativeStockException
                {
                    Id = reader.GetInt64(0), ScopeType = reader.GetString(1),
                    ProductId = reader.IsDBNull(2) ? null : reader.GetInt64(2),
                    CategoryId = reader.IsDBNull(3) ? null : reader.GetInt64(3),
                    TargetName = reader.GetString(4), Reason = reader.GetString(5),
                    IsActive = reader.GetInt64(6) != 0, CreatedByName = reader.GetString(7),
                    CreatedAt = (ParseDate(reader.GetString(8)) ?? DateTime.MinValue).ToLocalTime()
                });
            return result;
        }

        /// <summary>
        /// Upserts one exception per product or category and returns its id. An existing row for
        /// the target is reactivated with a new reason and updater, and keeps its creation fields.
        /// </summary>
        public long SaveException(string scopeType, long targetId, string reason, long actorUserId)
        {
            // Any scope other than "Category" in any case, null included, is treated as "Product".
            string scope = string.Equals(scopeType, "Category", StringComparison.OrdinalIgnoreCase) ? "Category" : "Product";
            // Checked before any database work, so an invalid id never opens a connection.
            if (targetId <= 0) throw new InvalidOperationException("Не вибрано товар або групу.");
            using var connection = Infrastructure.Database.OpenConnection();
            using var tx = Infrastructure.Database.BeginWriteTransaction(connection);
            RequireUserPermission(connection, tx, actorUserId, "sales.negative_stock_configure", "керування винятками продажу понад залишок");
            // EnsureTargetExists checks only that the product exists, not that it is active,
            // unlike the product lookup in Evaluate.
            EnsureTargetExists(connection, tx, scope, targetId);
            string now = DateTime.UtcNow.ToString("o");
            long id;
            using (var find = connection.CreateCommand())
            {
                find.Transaction = tx;
                // Lookup is by target column alone, so a disabled exception is found and reused
                // rather than duplicated.
                find.CommandText = scope == "Product"
                    ? "SELECT id FROM negative_stock_exceptions WHERE product_id=@id LIMIT 1;"
                    : "SELECT id FROM negative_stock_exceptions WHERE category_id=@id LIMIT 1;";
                find.Parameters.AddWithValue("@id", targetId);
                object? raw = find.ExecuteScalar();
                // An id of 0 means no row was found and selects the insert branch below.
                id = raw is null || raw == DBNull.Value ? 0 : Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            }
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                if (id == 0)
                {
                    // The INSERT and SELECT last_insert_rowid() run as one command, so
                    // ExecuteScalar returns the new row's id.
                    command.CommandText = @"
INSERT INTO negative_stock_exceptions(scope_type,product_id,category_id,reason,is_active,created_by,created_at,updated_by,updated_at)
VALUES(@scope,@product,@category,@reason,1,@user,@now,@user,@now);
SELECT last_insert_rowid();";
                    command.Parameters.AddWithValue("@scope", scope);
                    // Exactly one of product_id and category_id is set; the other is NULL to match
                    // the scope.
                    command.Parameters.AddWithValue("@product", scope == "Product" ? targetId : DBNull.Value);
                    command.Parameters.AddWithValue("@category", scope == "Category" ? targetId : DBNull.Value);
                    command.Parameters.AddWithValue("@reason", (reason ?? "").Trim());
                    command.Parameters.AddWithValue("@user", actorUserId);
                    command.Parameters.AddWithValue("@now", now);
                    id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                else
                {
                    command.CommandText = @"
UPDATE negative_stock_exceptions SET reason=@reason,is_active=1,updated_by=@user,updated_at=@now WHERE id=@id;";
                    command.Parameters.AddWithValue("@reason", (reason ?? "").Trim());
                    command.Parameters.AddWithValue("@user", actorUserId);
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@id", id);
                    command.ExecuteNonQuery();
                }
            }
            // Audit details combine scope, target id and trimmed reason, for example "Product #42;
            // причина=...".
            AddAudit(connection, tx, actorUserId, "NEGATIVE_STOCK_EXCEPTION_SAVED", "NegativeStockException", id,
                scope + " #" + targetId + "; причина=" + (reason ?? "").Trim(), now);
            tx.Commit();
            return id;
        }

        /// <summary>
        /// Turns an exception on or off and audits the change. The permission check comes first, so
        /// an unauthorized caller is refused even for a nonexistent id.
        /// </summary>
        public void SetExceptionActive(long exceptionId, bool active, long actorUserId)
        {
            using var connection = Infrastructure.Database.OpenConnection();
            using var tx = Infrastructure.Database.BeginWriteTransaction(connection);
            RequireUserPermission(connection, tx, actorUserId, "sales.negative_stock_configure", "керування винятками продажу понад залишок");
            string now = DateTime.UtcNow.ToString("o");
            int changed;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "UPDATE negative_stock_exceptions SET is_active=@active,updated_by=@user,updated_at=@now WHERE id=@id;";
                command.Parameters.AddWithValue("@active", active ? 1 : 0);
                command.Parameters.AddWithValue("@user", actorUserId);
                command.Parameters.AddWithValue("@now", now);
                command.Parameters.AddWithValue("@id", exceptionId);
                changed = command.ExecuteNonQuery();
            }
            // An unknown id throws before the audit insert and before Commit, so nothing is saved.
            if (changed != 1) throw new InvalidOperationException("Виняток не знайдено.");
            AddAudit(connection, tx, actorUserId,
                active ? "NEGATIVE_STOCK_EXCEPTION_ENABLED" : "NEGATIVE_STOCK_EXCEPTION_DISABLED",
                "NegativeStockException", exceptionId, active ? "Виняток увімкнено" : "Виняток вимкнено", now);
            tx.Commit();
        }

        /// <summary>
        /// Counts incidents in the last days days. Values below 1 are raised to 1, so 0 still means
        /// the last 24 hours.
        /// </summary>
        public int GetRecentIncidentCount(int days = 7)
        {
            using var connection = Infrastructure.Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM audit_log WHERE action='SALE_NEGATIVE_STOCK_ALLOWED' AND created_at>=@from;";
            // created_at is compared as text. This works for rows whose timestamps use the same
            // round-trip "o" format that AddAudit writes.
            command.Parameters.AddWithValue("@from", DateTime.UtcNow.AddDays(-Math.Max(1, days)).ToString("o"));
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lists recent incidents, newest audit id first.
        /// </summary>
        public List<NegativeStockIncident> GetRecentIncidents(int days = 30, int limit = 500)
        {
            var result = new List<NegativeStockIncident>();
            using var connection = Infrastructure.Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT a.id,a.entity_id,COALESCE(s.number,''),COALESCE(u.display_name,''),COALESCE(a.details,''),a.created_at
FROM audit_log a
LEFT JOIN sales s ON s.id=a.entity_id AND a.entity_type='Sale'
LEFT JOIN users u ON u.id=a.user_id
WHERE a.action='SALE_NEGATIVE_STOCK_ALLOWED' AND a.created_at>=@from
ORDER BY a.id DESC LIMIT @limit;";
            command.Parameters.AddWithValue("@from", DateTime.UtcNow.AddDays(-Math.Max(1, days)).ToString("o"));
            // The limit is clamped to 1 to 5000. For example, 0 becomes 1 and 10000 becomes 5000.
            command.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(5000, limit)));
            using var reader = command.ExecuteReader();
            while (reader.Read())
                result.Add(new NegativeStockIncident
                {
                    Id = reader.GetInt64(0),
                    SaleId = reader.IsDBNull(1) ? null : reader.GetInt64(1),
                    SaleNumber = reader.GetString(2),
                    UserName = reader.GetString(3),
                    Details = reader.GetString(4),
                    CreatedAt = (ParseDate(reader.GetString(5)) ?? DateTime.MinValue).ToLocalTime()
                });
            return result;
        }

        /// <summary>
        /// Returns true only for an active user who is a super admin, has role code Admin in any
        /// case, or has an allowing grant for sales.negative_stock_override. An unknown or inactive
        /// user returns false. The transaction may be null.
        /// </summary>
        internal static bool IsAuthorizedApprover(SqliteConnection connection, SqliteTransaction? tx, long userId)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = @"
SELECT COALESCE(u.is_super_admin,0),COALESCE(r.code,''),
       COALESCE((SELECT MAX(up.is_allowed) FROM user_permissions up WHERE up.user_id=u.id AND up.permission_key=@permission),0)
FROM users u JOIN roles r ON r.id=u.role_id
WHERE u.id=@id AND u.is_active=1 LIMIT 1;";
            command.Parameters.AddWithValue("@permission", "sales.negative_stock_override");
            command.Parameters.AddWithValue("@id", userId);
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return false;
            return reader.GetInt64(0) != 0 || string.Equals(reader.GetString(1), "Admin", StringComparison.OrdinalIgnoreCase) || reader.GetInt64(2) != 0;
        }

        /// <summary>
        /// Uses the same three-way test as IsAuthorizedApprover for any permission key, but throws
        /// instead of returning false.
        /// </summary>
        private static void RequireUserPermission(SqliteConnection connection, SqliteTransaction tx, long userId, string permission, string action)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT COALESCE(u.is_super_admin,0),COALESCE(r.code,''),
       COALESCE((SELECT MAX(up.is_allowed) FROM user_permissions up WHERE up.user_id=u.id AND up.permission_key=@permission),0)
FROM users u JOIN roles r ON r.id=u.role_id
WHERE u.id=@id AND u.is_active=1 LIMIT 1;";
                command.Parameters.AddWithValue("@permission", permission);
                command.Parameters.AddWithValue("@id", userId);
                using var reader = command.ExecuteReader();
                if (reader.Read() && (reader.GetInt64(0) != 0 ||
                                      string.Equals(reader.GetString(1), "Admin", StringComparison.OrdinalIgnoreCase) ||
                                      reader.GetInt64(2) != 0)) return;
            }
            // Reached when no active user row matched or none of the three tests passed. The
            // reader was already disposed by the block above. The message carries the Ukrainian
            // action text.
            throw new UnauthorizedAccessException("Недостатньо прав: " + action + ".");
        }

        /// <summary>
        /// Stock is the sum of signed movement quantities, so movements of +10 and -3 give 7. No
        /// movements gives 0.
        /// </summary>
        private static decimal GetWarehouseStock(SqliteConnection connection, SqliteTransaction tx, long productId, long warehouseId)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            // The sum is computed as REAL, a floating-point value, and converted to decimal
            // afterwards.
            command.CommandText = "SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=@product AND warehouse_id=@warehouse;";
            command.Parameters.AddWithValue("@product", productId);
            command.Parameters.AddWithValue("@warehouse", warehouseId);
            return Convert.ToDecimal(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Finds an active exception for the product or, when the product has a category, for that
        /// category. A product-scope match wins over a category match.
        /// </summary>
        private static string? GetExceptionSource(SqliteConnection connection, SqliteTransaction tx, long productId, long? categoryId)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = @"
SELECT scope_type FROM negative_stock_exceptions
WHERE is_active=1 AND (product_id=@product OR (@category IS NOT NULL AND category_id=@category))
ORDER BY CASE scope_type WHEN 'Product' THEN 0 ELSE 1 END LIMIT 1;";
            command.Parameters.AddWithValue("@product", productId);
            // With no category, @category is NULL and the IS NOT NULL guard restricts the match to
            // product_id.
            command.Parameters.AddWithValue("@category", categoryId.HasValue ? categoryId.Value : DBNull.Value);
            object? value = command.ExecuteScalar();
            // Returns "виняток групи" for a category match, "виняток товару" for anything else, or
            // null when nothing matched.
            return value is null || value == DBNull.Value ? null : string.Equals(Convert.ToString(value), "Category", StringComparison.OrdinalIgnoreCase) ? "виняток групи" : "виняток товару";
        }

        /// <summary>
        /// Requires exactly one matching product or category row, otherwise throws with a
        /// scope-specific message.
        /// </summary>
        private static void EnsureTargetExists(SqliteConnection connection, SqliteTransaction tx, string scope, long targetId)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = scope == "Product" ? "SELECT COUNT(*) FROM products WHERE id=@id;" : "SELECT COUNT(*) FROM product_categories WHERE id=@id;";
            command.Parameters.AddWithValue("@id", targetId);
            if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 1)
                throw new InvalidOperationException(scope == "Product" ? "Товар не знайдено." : "Групу не знайдено.");
        }

        /// <summary>
        /// Writes the audit row inside the caller's transaction, so it is committed or discarded
        /// together with the change it records. Null details are stored as an empty string.
        /// </summary>
        private static void AddAudit(SqliteConnection connection, SqliteTransaction tx, long userId,
            string action, string entityType, long entityId, string details, string now)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@user,@action,@type,@id,@details,@now);";
            command.Parameters.AddWithValue("@user", userId);
            command.Parameters.AddWithValue("@action", action);
            command.Parameters.AddWithValue("@type", entityType);
            command.Parameters.AddWithValue("@id", entityId);
            command.Parameters.AddWithValue("@details", details ?? "");
            command.Parameters.AddWithValue("@now", now);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Parsing ignores case, so "block" gives Block. Null, empty or unknown text falls back to
        /// Monitor.
        /// </summary>
        public static NegativeStockPolicy ParsePolicy(string? value)
        {
            return Enum.TryParse(value, true, out NegativeStockPolicy parsed) ? parsed : NegativeStockPolicy.Monitor;
        }

        /// <summary>
        /// Display titles for each policy. Monitor and any value not listed get the observe-only
        /// title.
        /// </summary>
        public static string PolicyTitle(NegativeStockPolicy policy) => policy switch
        {
            NegativeStockPolicy.Warn => "Попереджати продавця",
            NegativeStockPolicy.Block => "Забороняти продаж",
            NegativeStockPolicy.AdminOverride => "Забороняти, але дозволяти за PIN адміністратора",
            _ => "Спостерігати (не блокувати)"
        };

        /// <summary>
        /// RoundtripKind keeps the UTC kind of stored "o" timestamps, so later ToLocalTime calls
        /// shift them correctly. Null or unparseable text gives null.
        /// </summary>
        private static DateTime? ParseDate(string? value)
        {
            return DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out DateTime parsed) ? parsed : null;
        }
    }
}
