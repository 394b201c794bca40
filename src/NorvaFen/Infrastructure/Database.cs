using Microsoft.Data.Sqlite;
using NorvaFen.Models;
using System;
using System.Data;
using System.IO;
using System.Threading;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Єдиний малий шар підключення та ініціалізації SQLite.
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// Per-flow override of the database file. An AsyncLocal value flows into awaited
        /// continuations and child tasks, but a value set inside a child flow does not reach its
        /// parent, so one flow's override does not redirect connections opened by unrelated flows.
        /// Null or whitespace means no override.
        /// </summary>
        private static readonly AsyncLocal<string?> ContextDatabasePath = new AsyncLocal<string?>();
        /// <summary>
        /// A nesting counter rather than a flag: each suppression scope adds one and takes one away
        /// on dispose, so capture resumes only after the outermost scope ends. It is read each time
        /// the capture SQL function is evaluated, not when a connection is opened.
        /// </summary>
        private static readonly AsyncLocal<int> SyncOutboxSuppressionDepth = new AsyncLocal<int>();
        /// <summary>
        /// Counts nested automated-test scopes in this flow. Each test scope saves the exact depth
        /// it found and puts it back on dispose instead of decrementing.
        /// </summary>
        private static readonly AsyncLocal<int> AutomatedTestDepth = new AsyncLocal<int>();

        /// <summary>
        /// True while at least one suppression scope is open in this flow. Example: two nested
        /// scopes give depth 2; disposing the inner one leaves 1, so capture stays off until the
        /// outer one is disposed too.
        /// </summary>
        internal static bool IsSyncOutboxCaptureSuppressed => SyncOutboxSuppressionDepth.Value > 0;

        /// <summary>
        /// The caller must dispose the returned scope, normally with using. A scope that is never
        /// disposed leaves outbox capture off for the rest of this flow and for any flow started
        /// from it afterwards.
        /// </summary>
        public static IDisposable SuppressSyncOutboxForCurrentContext()
        {
            SyncOutboxSuppressionDepth.Value = SyncOutboxSuppressionDepth.Value + 1;
            return new SyncOutboxSuppressionScope();
        }

        /// <summary>
        /// Whitespace counts as no override. This matters when a scope restores a previous value of
        /// null.
        /// </summary>
        internal static bool IsDatabasePathOverridden => !string.IsNullOrWhiteSpace(ContextDatabasePath.Value);
        /// <summary>
        /// Set only by UseAutomatedTestDatabaseForCurrentContext; a plain path override from
        /// UseDatabasePathForCurrentContext leaves it false.
        /// </summary>
        internal static bool IsAutomatedTestContext => AutomatedTestDepth.Value > 0;

        /// <summary>
        /// Every connection and every file-existence check in this class reads this property, so an
        /// open override redirects all of them, checkpoints included. An override is already an
        /// absolute path.
        /// </summary>
        public static string EffectiveDatabasePath => IsDatabasePathOverridden ? ContextDatabasePath.Value! : AppPaths.DatabasePath;

        public static IDisposable UseDatabasePathForCurrentContext(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath)) throw new ArgumentException("Не вказано шлях до ізольованої БД.", nameof(databasePath));
            // The value found here is what the scope restores, not null, so nested overrides
            // unwind one level at a time when disposed in reverse order.
            var previous = ContextDatabasePath.Value;
            // Resolved to an absolute path against the working directory at call time, so a
            // relative argument keeps naming the same file even if the working directory changes
            // while the scope is open.
            ContextDatabasePath.Value = Path.GetFullPath(databasePath);
            return new DatabasePathScope(previous);
        }

        internal static IDisposable UseAutomatedTestDatabaseForCurrentContext(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath)) throw new ArgumentException("Не вказано шлях до тестової БД.", nameof(databasePath));
            var fullPath = Path.GetFullPath(databasePath);
            var tempRoot = Path.GetFullPath(Path.GetTempPath());
            // A trailing separator is ensured so the prefix test matches whole directory names.
            // With a temp root of /tmp, the path /tmpdata/x.db would pass a bare StartsWith
            // against /tmp but fails against /tmp/.
            var tempPrefix = tempRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? tempRoot
                : tempRoot + Path.DirectorySeparatorChar;
            // The check ignores case. A path equal to the temp directory itself fails because it
            // lacks the trailing separator, and anything outside the temp tree is refused before
            // any state changes.
            if (!fullPath.StartsWith(tempPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Автоматизовані тести дозволені лише у системному тимчасовому каталозі.");

            // Both the path and the depth are saved before either is changed, and the scope
            // restores both together, so disposing returns the flow to exactly its earlier path
            // and test depth.
            var previousPath = ContextDatabasePath.Value;
            var previousDepth = AutomatedTestDepth.Value;
            ContextDatabasePath.Value = fullPath;
            // Depth is raised by one from the saved value; IsAutomatedTestContext reports true
            // while it is above zero.
            AutomatedTestDepth.Value = previousDepth + 1;
            return new AutomatedTestDatabaseScope(previousPath, previousDepth);
        }

        /// <summary>
        /// Undoes one suppression step. The _disposed flag makes a second Dispose do nothing, so a
        /// scope disposed twice cannot lower the counter twice.
        /// </summary>
        private sealed class SyncOutboxSuppressionScope : IDisposable
        {
            private bool _disposed;
            public void Dispose()
            {
                if (_disposed) return;
                // Math.Max keeps the counter at zero or above. The decrement changes the copy of
                // the counter seen by the flow that calls Dispose.
                SyncOutboxSuppressionDepth.Value = Math.Max(0, SyncOutboxSuppressionDepth.Value - 1);
                _disposed = true;
            }
        }

        /// <summary>
        /// Restores the override that was current when the scope was created rather than clearing
        /// it, so an inner scope disposed first brings back the outer scope's path.
        /// </summary>
        private sealed class DatabasePathScope : IDisposable
        {
            private readonly string? _previous;
            private bool _disposed;
            public DatabasePathScope(string? previous) => _previous = previous;

            public void Dispose()
            {
                if (_disposed) return;
                // Writing back the saved value, which may be null, ends the override when this was
                // the outermost scope.
                ContextDatabasePath.Value = _previous;
                _disposed = true;
            }
        }

        /// <summary>
        /// Scope for test databases that remembers both the previous path and the previous test
        /// depth.
        /// </summary>
        private sealed class AutomatedTestDatabaseScope : IDisposable
        {
            private readonly string? _previousPath;
            private readonly int _previousDepth;
            private bool _disposed;

            public AutomatedTestDatabaseScope(string? previousPath, int previousDepth)
            {
                _previousPath = previousPath;
                _previousDepth = previousDepth;
            }

            public void Dispose()
            {
                if (_disposed) return;
                // Path and depth are restored together; disposing twice does nothing the second
                // time because of the _disposed flag.
                ContextDatabasePath.Value = _previousPath;
                AutomatedTestDepth.Value = _previousDepth;
                _disposed = true;
            }
        }

        /// <summary>
        /// Відкриває з'єднання з поточною БД і реєструє власні SQL-функції.
        /// Відкрите з'єднання потрібно явно закривати.
        /// </summary>
        public static SqliteConnection OpenConnection()
        {
            // Cache=Shared opens the file in SQLite's shared-cache mode, so connections in this
            // process to the same file share one page cache. The path comes from
            // EffectiveDatabasePath, so an open override in this flow decides which file is
            // opened.
            var cnn = new SqliteConnection("Data Source=" + EffectiveDatabasePath + ";Cache=Shared");
            cnn.Open();

            // Функції пошуку в текстових колонках без урахування регістру.
            cnn.CreateFunction("contains_ci", (string? source, string? term) =>
            {
                // An empty or null term matches every row, including rows whose source is null, so
                // a blank search filter returns everything. Results are 1 or 0 as SQLite integers,
                // which SQL treats as true or false.
                if (string.IsNullOrEmpty(term)) return 1L;
                if (string.IsNullOrEmpty(source)) return 0L;
                // Case folding follows the current .NET culture, not SQLite's LIKE, which folds
                // only ASCII letters by default. Example: source 'Молоко' with term 'мол' gives 1.
                return source.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0 ? 1L : 0L;
            });
            // normalized_contains_ci maps SearchTextMatcher's bool to 1 or 0, while fuzzy_score_ci
            // hands its score back to SQL unchanged.
            cnn.CreateFunction("normalized_contains_ci", (string? source, string? term) => SearchTextMatcher.NormalizedContains(source, term) ? 1L : 0L);
            cnn.CreateFunction("fuzzy_score_ci", (string? source, string? term) => SearchTextMatcher.FuzzyScore(source, term));
            // The device id is resolved once per connection and captured by the device-id SQL
            // function, so every outbox row written through this connection carries the same id.
            string? syncDeviceId = null;
            if (IsDatabasePathOverridden)
            {
                // With any path override, such as tests or isolated databases, a fixed constant is
                // used and NetworkIdentityService is not called.
                syncDeviceId = "00000000-0000-0000-0000-000000000001";
            }
            else
            {
                // Any exception from the identity lookup is swallowed and leaves the id null.
                // Outbox rows then store a null device_id, and the payload JSON gets an empty
                // deviceId because the trigger SQL wraps the call in COALESCE.
                try { syncDeviceId = new NetworkIdentityService().EnsureDeviceIdentity()?.DeviceId; }
                catch { syncDeviceId = null; }
            }
            // Takes one integer argument and ignores it, which is why the SQL calls it with 0.
            // Each evaluation yields a new GUID in hyphenated D form, so each outbox row gets a
            // distinct event_id.
            cnn.CreateFunction("norvafen_event_id", (long _) => Guid.NewGuid().ToString("D"));
            cnn.CreateFunction("norvafen_device_id", (long _) => syncDeviceId);
            // Evaluated on each call, so it reflects the suppression depth of the flow executing
            // the statement at that moment; triggers fired by a statement run inside a suppression
            // scope see 0 and queue nothing.
            cnn.CreateFunction("norvafen_sync_capture_enabled", (long _) => IsSyncOutboxCaptureSuppressed ? 0L : 1L);
            // Exposes SyncProtocol.SafeSha256Hex to SQL. The outbox backfill update and the
            // trigger inserts call it, so those statements only work on connections opened here.
            cnn.CreateFunction("norvafen_sha256", (string? text) => SyncProtocol.SafeSha256Hex(text));

            // Ці прагми діють лише в межах з'єднання, тому задаються для кожного з'єднання.
            using (var pragma = cnn.CreateCommand())
            {
                // foreign_keys makes SQLite enforce the REFERENCES clauses of the schema;
                // busy_timeout lets a locked database be retried for up to 5000 ms before
                // SQLITE_BUSY is returned; synchronous FULL syncs to disk at each commit;
                // wal_autocheckpoint starts a checkpoint once the WAL reaches 1000 pages.
                pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000; PRAGMA synchronous = FULL; PRAGMA wal_autocheckpoint = 1000;";
                pragma.ExecuteNonQuery();
            }
            return cnn;
        }

        /// <summary>
        /// Транзакція запису: BEGIN IMMEDIATE бере блокування запису одразу на старті,
        /// тоді як DEFERRED може отримати <c>SQLITE_BUSY</c> уже під час першого запису.
        /// </summary>
        public static SqliteTransaction BeginWriteTransaction(SqliteConnection connection)
        {
            // With a connection from OpenConnection, busy_timeout lets BEGIN IMMEDIATE wait up to
            // 5000 ms for another writer before it fails.
            if (connection is null) throw new ArgumentNullException(nameof(connection));
            // deferred: false відповідає BEGIN IMMEDIATE.
            return connection.BeginTransaction(deferred: false);
        }

        /// <summary>
        /// Checkpoint WAL у режимі <c>FULL</c>.
        /// </summary>
        public static WalCheckpointResult CheckpointWal() => ExecuteWalCheckpoint("FULL");

        /// <summary>
        /// Checkpoint WAL у режимі <c>TRUNCATE</c> з трьома спробами; якщо WAL лишається зайнятим, кидає виняток.
        /// </summary>
        public static WalCheckpointResult CheckpointWalAndTruncate()
        {
            // Holds the latest result so the exception message can report the final busy flag and
            // frame counts.
            WalCheckpointResult? last = null;
            // Up to three TRUNCATE attempts with a 120 ms pause after each busy result, about 360
            // ms of waiting at most. The first result with Busy equal to 0 is returned at once.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                last = ExecuteWalCheckpoint("TRUNCATE");
                if (last.Busy == 0) return last;
                System.Threading.Thread.Sleep(120);
            }
            // Reached only when all three attempts reported busy; the message appends the last
            // result's ToString.
            throw new InvalidOperationException("SQLite WAL не вдалося повністю checkpoint/truncate перед завершенням роботи. " + (last?.ToString() ?? string.Empty));
        }

        private static WalCheckpointResult ExecuteWalCheckpoint(string mode)
        {
            var result = new WalCheckpointResult { Mode = mode ?? "FULL" };
            // Checked before connecting because opening a connection to a missing file creates an
            // empty database, which a checkpoint call should not do.
            if (!File.Exists(EffectiveDatabasePath))
                return result; // бази ще немає, тож checkpoint не потрібен

            // A separate connection is opened through OpenConnection, so the flow's path override
            // applies and the device identity lookup runs as for any other connection.
            using (var cnn = OpenConnection())
            using (var cmd = cnn.CreateCommand())
            {
                // wal_checkpoint повертає busy, кількість кадрів журналу та кількість перенесених кадрів.
                cmd.CommandText = "PRAGMA wal_checkpoint(" + result.Mode + ");";
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        result.Busy = Convert.ToInt32(r.GetValue(0));
                        result.LogFrames = Convert.ToInt32(r.GetValue(1));
                        result.CheckpointedFrames = Convert.ToInt32(r.GetValue(2));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Takes the same path on a new file and on an old one: tables use IF NOT EXISTS, columns
        /// are added only when missing, and the backfills either touch rows still lacking data or
        /// are guarded by a flag in app_meta, so a repeat call mostly recomputes derived values.
        /// </summary>
        public static void Initialize()
        {
            // Suppression covers the whole run, so trigger fires caused by backfills and seeding
            // on a file that already has the sync triggers queue no outbox rows. Identity rows
            // still get their revision raised, because only the outbox insert checks the capture
            // flag.
            using (SuppressSyncOutboxForCurrentContext())
            using (var cnn = OpenConnection())
            {
                using (var cmd = cnn.CreateCommand())
                {
                    // journal_mode=WAL зберігається у файлі БД, тому задається під час ініціалізації схеми.
                    cmd.CommandText = @"
PRAGMA journal_mode = WAL;

CREATE TABLE IF NOT EXISTS app_meta (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS companies (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS stores (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    company_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(company_id) REFERENCES companies(id)
);

CREATE TABLE IF NOT EXISTS warehouses (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id)
);

CREATE TABLE IF NOT EXISTS cash_registers (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    store_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    FOREIGN KEY(store_id) REFERENCES stores(id)
);

CREATE TABLE IF NOT EXISTS roles (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS users (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    login TEXT NOT NULL UNIQUE COLLATE NOCASE,
    password_hash TEXT NOT NULL,
    display_name TEXT NOT NULL,
    role_id INTEGER NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    last_login_at TEXT NULL,
    FOREIGN KEY(role_id) REFERENCES roles(id)
);

CREATE TABLE IF NOT EXISTS user_permissions (
    user_id INTEGER NOT NULL,
    permission_key TEXT NOT NULL,
    is_allowed INTEGER NOT NULL DEFAULT 1,
    PRIMARY KEY(user_id, permission_key),
    FOREIGN KEY(user_id) REFERENCES users(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS legacy_entity_map (
    source_system TEXT NOT NULL,
    entity_type TEXT NOT NULL,
    source_id TEXT NOT NULL,
    target_id INTEGER NOT NULL,
    source_hash TEXT NULL,
    last_seen_at TEXT NOT NULL,
    last_imported_at TEXT NOT NULL,
    PRIMARY KEY(source_system, entity_type, source_id)
);

CREATE TABLE IF NOT EXISTS legacy_import_runs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    source_system TEXT NOT NULL,
    source_file TEXT NOT NULL,
    source_fingerprint TEXT NULL,
    source_latest_at TEXT NULL,
    options_json TEXT NULL,
    status TEXT NOT NULL,
    summary TEXT NULL,
    backup_path TEXT NULL,
    started_by INTEGER NULL,
    started_at TEXT NOT NULL,
    completed_at TEXT NULL,
    FOREIGN KEY(started_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS product_categories (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE COLLATE NOCASE,
    parent_id INTEGER NULL,
    FOREIGN KEY(parent_id) REFERENCES product_categories(id) ON DELETE SET NULL
);

CREATE TABLE IF NOT EXISTS products (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    internal_code TEXT NULL,
    sku TEXT NULL,
    name TEXT NOT NULL,
    category_id INTEGER NULL,
    unit_name TEXT NOT NULL DEFAULT 'шт',
    purchase_price NUMERIC NOT NULL DEFAULT 0,
    retail_price NUMERIC NOT NULL DEFAULT 0,
    minimum_price NUMERIC NOT NULL DEFAULT 0,
    minimum_stock NUMERIC NOT NULL DEFAULT 0,
    is_active INTEGER NOT NULL DEFAULT 1,
    is_weighted INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(category_id) REFERENCES product_categories(id) ON DELETE SET NULL
);

CREATE TABLE IF NOT EXISTS product_barcodes (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NOT NULL,
    barcode TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id) ON DELETE CASCADE,
    UNIQUE(product_id, barcode)
);

CREATE TABLE IF NOT EXISTS negative_stock_settings (
    id INTEGER PRIMARY KEY CHECK(id=1),
    policy TEXT NOT NULL DEFAULT 'Monitor',
    show_cart_forecast INTEGER NOT NULL DEFAULT 1,
    updated_by INTEGER NULL,
    updated_at TEXT NULL,
    FOREIGN KEY(updated_by) REFERENCES users(id),
    CHECK(policy IN ('Monitor','Warn','Block','AdminOverride'))
);

CREATE TABLE IF NOT EXISTS negative_stock_exceptions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    scope_type TEXT NOT NULL,
    product_id INTEGER NULL,
    category_id INTEGER NULL,
    reason TEXT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    updated_by INTEGER NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id) ON DELETE CASCADE,
    FOREIGN KEY(category_id) REFERENCES product_categories(id) ON DELETE CASCADE,
    FOREIGN KEY(created_by) REFERENCES users(id),
    FOREIGN KEY(updated_by) REFERENCES users(id),
    CHECK(scope_type IN ('Product','Category')),
    CHECK((scope_type='Product' AND product_id IS NOT NULL AND category_id IS NULL) OR
          (scope_type='Category' AND category_id IS NOT NULL AND product_id IS NULL))
);

CREATE TABLE IF NOT EXISTS stock_movements (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NOT NULL,
    warehouse_id INTEGER NOT NULL,
    movement_type TEXT NOT NULL,
    quantity NUMERIC NOT NULL,
    unit_cost NUMERIC NOT NULL DEFAULT 0,
    reference_type TEXT NULL,
    reference_id INTEGER NULL,
    user_id INTEGER NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id),
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS suppliers (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE COLLATE NOCASE,
    phone TEXT NULL,
    email TEXT NULL,
    address TEXT NULL,
    tax_id TEXT NULL,
    comment TEXT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS supplier_payments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    supplier_id INTEGER NOT NULL,
    purchase_session_id INTEGER NULL,
    amount NUMERIC NOT NULL,
    payment_method TEXT NOT NULL,
    cash_movement_id INTEGER NULL,
    comment TEXT NULL,
    user_id INTEGER NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(supplier_id) REFERENCES suppliers(id),
    FOREIGN KEY(purchase_session_id) REFERENCES purchase_sessions(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS purchases (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    supplier_name TEXT NULL,
    warehouse_id INTEGER NOT NULL,
    document_number TEXT NULL,
    document_date TEXT NOT NULL,
    status TEXT NOT NULL,
    total_cost NUMERIC NOT NULL DEFAULT 0,
    total_retail NUMERIC NOT NULL DEFAULT 0,
    comment TEXT NULL,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    posted_at TEXT NULL,
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS purchase_sessions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    purchase_id INTEGER NOT NULL,
    number TEXT NOT NULL UNIQUE,
    session_date TEXT NOT NULL,
    status TEXT NOT NULL,
    total_cost NUMERIC NOT NULL DEFAULT 0,
    total_retail NUMERIC NOT NULL DEFAULT 0,
    default_markup_percent NUMERIC NOT NULL DEFAULT 30,
    comment TEXT NULL,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    posted_at TEXT NULL,
    FOREIGN KEY(purchase_id) REFERENCES purchases(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS purchase_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    purchase_id INTEGER NOT NULL,
    session_id INTEGER NULL,
    product_id INTEGER NOT NULL,
    quantity NUMERIC NOT NULL,
    unit_cost NUMERIC NOT NULL,
    markup_percent NUMERIC NOT NULL DEFAULT 30,
    retail_price NUMERIC NOT NULL DEFAULT 0,
    line_total NUMERIC NOT NULL,
    FOREIGN KEY(purchase_id) REFERENCES purchases(id),
    FOREIGN KEY(session_id) REFERENCES purchase_sessions(id),
    FOREIGN KEY(product_id) REFERENCES products(id)
);

CREATE TABLE IF NOT EXISTS purchase_session_draft_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    session_id INTEGER NOT NULL,
    product_id INTEGER NULL,
    internal_code TEXT NULL,
    sku TEXT NULL,
    product_name TEXT NOT NULL,
    barcode TEXT NULL,
    category_id INTEGER NULL,
    unit_name TEXT NOT NULL DEFAULT 'шт',
    quantity NUMERIC NOT NULL,
    unit_cost NUMERIC NOT NULL,
    current_retail_price NUMERIC NOT NULL DEFAULT 0,
    markup_percent NUMERIC NOT NULL DEFAULT 30,
    retail_price NUMERIC NOT NULL DEFAULT 0,
    book_stock_quantity NUMERIC NULL,
    actual_stock_quantity NUMERIC NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(session_id) REFERENCES purchase_sessions(id) ON DELETE CASCADE,
    FOREIGN KEY(product_id) REFERENCES products(id),
    FOREIGN KEY(category_id) REFERENCES product_categories(id) ON DELETE SET NULL
);

CREATE TABLE IF NOT EXISTS purchase_session_draft_barcodes (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    draft_item_id INTEGER NOT NULL,
    barcode TEXT NOT NULL,
    FOREIGN KEY(draft_item_id) REFERENCES purchase_session_draft_items(id) ON DELETE CASCADE,
    UNIQUE(draft_item_id, barcode)
);

CREATE TABLE IF NOT EXISTS product_price_history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NOT NULL,
    purchase_price NUMERIC NOT NULL DEFAULT 0,
    retail_price NUMERIC NOT NULL DEFAULT 0,
    source_type TEXT NOT NULL,
    reference_id INTEGER NULL,
    changed_by INTEGER NULL,
    changed_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id) ON DELETE CASCADE,
    FOREIGN KEY(changed_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS customers (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    phone TEXT NULL,
    email TEXT NULL,
    comment TEXT NULL,
    discount_percent NUMERIC NOT NULL DEFAULT 0,
    credit_allowed INTEGER NOT NULL DEFAULT 1,
    credit_limit NUMERIC NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS sales (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    warehouse_id INTEGER NOT NULL,
    cash_register_id INTEGER NOT NULL,
    customer_id INTEGER NULL,
    status TEXT NOT NULL,
    subtotal NUMERIC NOT NULL DEFAULT 0,
    discount_amount NUMERIC NOT NULL DEFAULT 0,
    total_amount NUMERIC NOT NULL DEFAULT 0,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    posted_at TEXT NULL,
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(cash_register_id) REFERENCES cash_registers(id),
    FOREIGN KEY(customer_id) REFERENCES customers(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS sale_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    product_code TEXT NULL,
    barcode TEXT NULL,
    product_name TEXT NOT NULL DEFAULT '',
    sku TEXT NULL,
    unit_name TEXT NOT NULL DEFAULT 'шт',
    quantity NUMERIC NOT NULL,
    unit_price NUMERIC NOT NULL,
    discount_amount NUMERIC NOT NULL DEFAULT 0,
    line_total NUMERIC NOT NULL,
    unit_cost NUMERIC NOT NULL DEFAULT 0,
    FOREIGN KEY(sale_id) REFERENCES sales(id),
    FOREIGN KEY(product_id) REFERENCES products(id)
);

CREATE TABLE IF NOT EXISTS payments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id INTEGER NOT NULL,
    payment_type TEXT NOT NULL,
    amount NUMERIC NOT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(sale_id) REFERENCES sales(id)
);

CREATE TABLE IF NOT EXISTS sale_returns (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    sale_id INTEGER NOT NULL,
    warehouse_id INTEGER NOT NULL,
    cash_register_id INTEGER NOT NULL,
    customer_id INTEGER NULL,
    status TEXT NOT NULL,
    total_amount NUMERIC NOT NULL DEFAULT 0,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    posted_at TEXT NULL,
    FOREIGN KEY(sale_id) REFERENCES sales(id),
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(cash_register_id) REFERENCES cash_registers(id),
    FOREIGN KEY(customer_id) REFERENCES customers(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS sale_return_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    return_id INTEGER NOT NULL,
    sale_item_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    product_name TEXT NOT NULL DEFAULT '',
    sku TEXT NULL,
    unit_name TEXT NOT NULL DEFAULT 'шт',
    quantity NUMERIC NOT NULL,
    unit_price NUMERIC NOT NULL,
    discount_amount NUMERIC NOT NULL DEFAULT 0,
    line_total NUMERIC NOT NULL,
    unit_cost NUMERIC NOT NULL DEFAULT 0,
    FOREIGN KEY(return_id) REFERENCES sale_returns(id),
    FOREIGN KEY(sale_item_id) REFERENCES sale_items(id),
    FOREIGN KEY(product_id) REFERENCES products(id)
);

CREATE TABLE IF NOT EXISTS sale_return_payments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    return_id INTEGER NOT NULL,
    payment_type TEXT NOT NULL,
    amount NUMERIC NOT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(return_id) REFERENCES sale_returns(id)
);

CREATE TABLE IF NOT EXISTS customer_debt_transactions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    customer_id INTEGER NOT NULL,
    transaction_type TEXT NOT NULL,
    amount NUMERIC NOT NULL,
    sale_id INTEGER NULL,
    payment_type TEXT NULL,
    due_date TEXT NULL,
    comment TEXT NULL,
    user_id INTEGER NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id),
    FOREIGN KEY(sale_id) REFERENCES sales(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS cash_shifts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    cash_register_id INTEGER NOT NULL,
    status TEXT NOT NULL,
    opening_balance NUMERIC NOT NULL DEFAULT 0,
    opened_by INTEGER NOT NULL,
    opened_at TEXT NOT NULL,
    expected_closing_balance NUMERIC NULL,
    actual_closing_balance NUMERIC NULL,
    difference NUMERIC NULL,
    closed_by INTEGER NULL,
    closed_at TEXT NULL,
    FOREIGN KEY(cash_register_id) REFERENCES cash_registers(id),
    FOREIGN KEY(opened_by) REFERENCES users(id),
    FOREIGN KEY(closed_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS cash_movements (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    cash_shift_id INTEGER NOT NULL,
    cash_register_id INTEGER NOT NULL,
    movement_type TEXT NOT NULL,
    amount NUMERIC NOT NULL,
    reference_type TEXT NULL,
    reference_id INTEGER NULL,
    comment TEXT NULL,
    user_id INTEGER NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(cash_shift_id) REFERENCES cash_shifts(id),
    FOREIGN KEY(cash_register_id) REFERENCES cash_registers(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS fiscal_shifts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    provider TEXT NOT NULL DEFAULT 'Checkbox',
    local_cash_shift_id INTEGER NULL,
    provider_shift_id TEXT NOT NULL,
    status TEXT NOT NULL,
    serial INTEGER NULL,
    cash_register_fiscal_number TEXT NULL,
    opened_at TEXT NULL,
    closed_at TEXT NULL,
    response_json TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(local_cash_shift_id) REFERENCES cash_shifts(id),
    UNIQUE(provider, provider_shift_id)
);

CREATE TABLE IF NOT EXISTS fiscal_receipts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    provider TEXT NOT NULL DEFAULT 'Checkbox',
    document_type TEXT NOT NULL,
    sale_id INTEGER NULL,
    return_id INTEGER NULL,
    local_cash_shift_id INTEGER NULL,
    provider_shift_id TEXT NULL,
    provider_receipt_id TEXT NULL,
    fiscal_code TEXT NULL,
    fiscal_date TEXT NULL,
    request_id TEXT NOT NULL,
    status TEXT NOT NULL DEFAULT 'Pending',
    request_json TEXT NULL,
    response_json TEXT NULL,
    attempt_count INTEGER NOT NULL DEFAULT 0,
    last_error TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    next_attempt_at TEXT NULL,
    fiscalized_at TEXT NULL,
    FOREIGN KEY(sale_id) REFERENCES sales(id),
    FOREIGN KEY(return_id) REFERENCES sale_returns(id),
    FOREIGN KEY(local_cash_shift_id) REFERENCES cash_shifts(id),
    CHECK ((sale_id IS NOT NULL AND return_id IS NULL) OR (sale_id IS NULL AND return_id IS NOT NULL))
);

CREATE TABLE IF NOT EXISTS mini_t400_receipts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id INTEGER NOT NULL UNIQUE,
    status TEXT NOT NULL DEFAULT 'Pending',
    receipt_before INTEGER NULL,
    receipt_after INTEGER NULL,
    last_error TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(sale_id) REFERENCES sales(id)
);

CREATE TABLE IF NOT EXISTS mini_t400_return_receipts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    return_id INTEGER NOT NULL UNIQUE,
    sale_id INTEGER NOT NULL,
    status TEXT NOT NULL DEFAULT 'Pending',
    receipt_before INTEGER NULL,
    receipt_after INTEGER NULL,
    last_error TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(return_id) REFERENCES sale_returns(id),
    FOREIGN KEY(sale_id) REFERENCES sales(id)
);

CREATE TABLE IF NOT EXISTS mini_t400_product_map (
    product_id INTEGER PRIMARY KEY,
    rro_code INTEGER NOT NULL UNIQUE,
    match_source TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id)
);

CREATE TABLE IF NOT EXISTS mini_t400_sync_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NULL,
    rro_code TEXT NOT NULL,
    direction TEXT NOT NULL,
    old_price NUMERIC NULL,
    new_price NUMERIC NULL,
    status TEXT NOT NULL,
    details TEXT NULL,
    user_id INTEGER NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS audit_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER NULL,
    action TEXT NOT NULL,
    entity_type TEXT NULL,
    entity_id INTEGER NULL,
    details TEXT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS write_offs (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    warehouse_id INTEGER NOT NULL,
    reason TEXT NOT NULL,
    comment TEXT NULL,
    status TEXT NOT NULL,
    total_cost NUMERIC NOT NULL DEFAULT 0,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    posted_at TEXT NULL,
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS write_off_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    write_off_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    quantity NUMERIC NOT NULL,
    unit_cost NUMERIC NOT NULL DEFAULT 0,
    line_total NUMERIC NOT NULL DEFAULT 0,
    FOREIGN KEY(write_off_id) REFERENCES write_offs(id) ON DELETE CASCADE,
    FOREIGN KEY(product_id) REFERENCES products(id)
);

CREATE TABLE IF NOT EXISTS inventories (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    warehouse_id INTEGER NOT NULL,
    status TEXT NOT NULL,
    snapshot_at TEXT NOT NULL,
    comment TEXT NULL,
    created_by INTEGER NULL,
    created_at TEXT NOT NULL,
    posted_at TEXT NULL,
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS inventory_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    inventory_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    expected_quantity NUMERIC NOT NULL DEFAULT 0,
    actual_quantity NUMERIC NULL,
    counted_at TEXT NULL,
    unit_cost NUMERIC NOT NULL DEFAULT 0,
    FOREIGN KEY(inventory_id) REFERENCES inventories(id) ON DELETE CASCADE,
    FOREIGN KEY(product_id) REFERENCES products(id),
    UNIQUE(inventory_id, product_id)
);

CREATE INDEX IF NOT EXISTS ix_products_name ON products(name);
CREATE INDEX IF NOT EXISTS ix_products_sku ON products(sku);
CREATE INDEX IF NOT EXISTS ix_product_barcodes_barcode ON product_barcodes(barcode);
CREATE UNIQUE INDEX IF NOT EXISTS ux_negative_stock_exception_product ON negative_stock_exceptions(product_id) WHERE product_id IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ux_negative_stock_exception_category ON negative_stock_exceptions(category_id) WHERE category_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_negative_stock_exceptions_active ON negative_stock_exceptions(is_active,scope_type);
CREATE INDEX IF NOT EXISTS ix_stock_movements_product_date ON stock_movements(product_id, created_at);
CREATE INDEX IF NOT EXISTS ix_stock_movements_warehouse_product ON stock_movements(warehouse_id, product_id);
CREATE INDEX IF NOT EXISTS ix_stock_movements_type_date ON stock_movements(movement_type, created_at);
CREATE INDEX IF NOT EXISTS ix_purchases_document_date ON purchases(document_date);
CREATE INDEX IF NOT EXISTS ix_purchase_sessions_purchase ON purchase_sessions(purchase_id);
CREATE INDEX IF NOT EXISTS ix_purchase_sessions_date ON purchase_sessions(session_date);
CREATE INDEX IF NOT EXISTS ix_purchase_items_purchase ON purchase_items(purchase_id);
CREATE INDEX IF NOT EXISTS ix_purchase_items_product ON purchase_items(product_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_session ON purchase_session_draft_items(session_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_product ON purchase_session_draft_items(product_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_barcode ON purchase_session_draft_items(barcode);
CREATE INDEX IF NOT EXISTS ix_customers_name ON customers(name);
CREATE INDEX IF NOT EXISTS ix_customers_phone ON customers(phone);
CREATE INDEX IF NOT EXISTS ix_sales_created_at ON sales(created_at);
CREATE INDEX IF NOT EXISTS ix_sale_items_sale ON sale_items(sale_id);
CREATE INDEX IF NOT EXISTS ix_sale_items_product ON sale_items(product_id);
CREATE INDEX IF NOT EXISTS ix_payments_sale ON payments(sale_id);
CREATE INDEX IF NOT EXISTS ix_sale_returns_sale ON sale_returns(sale_id);
CREATE INDEX IF NOT EXISTS ix_sale_returns_created_at ON sale_returns(created_at);
CREATE INDEX IF NOT EXISTS ix_sale_return_items_return ON sale_return_items(return_id);
CREATE INDEX IF NOT EXISTS ix_sale_return_items_sale_item ON sale_return_items(sale_item_id);
CREATE INDEX IF NOT EXISTS ix_sale_return_payments_return ON sale_return_payments(return_id);
CREATE INDEX IF NOT EXISTS ix_customer_debt_customer_date ON customer_debt_transactions(customer_id, created_at);
CREATE INDEX IF NOT EXISTS ix_customer_debt_due_date ON customer_debt_transactions(due_date);
CREATE INDEX IF NOT EXISTS ix_cash_shifts_register_date ON cash_shifts(cash_register_id, opened_at);
CREATE UNIQUE INDEX IF NOT EXISTS ux_cash_shifts_open_register ON cash_shifts(cash_register_id) WHERE status='Open';
CREATE INDEX IF NOT EXISTS ix_cash_movements_shift_date ON cash_movements(cash_shift_id, created_at);
CREATE INDEX IF NOT EXISTS ix_cash_movements_reference ON cash_movements(reference_type, reference_id);
CREATE INDEX IF NOT EXISTS ix_fiscal_shifts_local_cash_shift ON fiscal_shifts(local_cash_shift_id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_shifts_local_cash_shift ON fiscal_shifts(provider,local_cash_shift_id) WHERE local_cash_shift_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_fiscal_shifts_status ON fiscal_shifts(status, updated_at);
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_receipts_request_id ON fiscal_receipts(request_id);
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_receipts_sale ON fiscal_receipts(provider, sale_id) WHERE sale_id IS NOT NULL;
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_receipts_return ON fiscal_receipts(provider, return_id) WHERE return_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_fiscal_receipts_status ON fiscal_receipts(status, updated_at);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_barcodes_item ON purchase_session_draft_barcodes(draft_item_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_barcodes_code ON purchase_session_draft_barcodes(barcode);
CREATE INDEX IF NOT EXISTS ix_product_price_history_product_date ON product_price_history(product_id, changed_at);
CREATE INDEX IF NOT EXISTS ix_write_offs_created_at ON write_offs(created_at);
CREATE INDEX IF NOT EXISTS ix_write_off_items_document ON write_off_items(write_off_id);
CREATE INDEX IF NOT EXISTS ix_write_off_items_product ON write_off_items(product_id);
CREATE INDEX IF NOT EXISTS ix_inventories_created_at ON inventories(created_at);
CREATE INDEX IF NOT EXISTS ix_inventory_items_document ON inventory_items(inventory_id);
CREATE INDEX IF NOT EXISTS ix_inventory_items_product ON inventory_items(product_id);
CREATE INDEX IF NOT EXISTS ix_audit_log_date ON audit_log(created_at);
CREATE INDEX IF NOT EXISTS ix_audit_log_action_date ON audit_log(action,created_at);
CREATE INDEX IF NOT EXISTS ix_mini_t400_receipts_status ON mini_t400_receipts(status, updated_at);
CREATE INDEX IF NOT EXISTS ix_mini_t400_return_receipts_status ON mini_t400_return_receipts(status, updated_at);
CREATE INDEX IF NOT EXISTS ix_mini_t400_return_receipts_sale ON mini_t400_return_receipts(sale_id, created_at);
CREATE UNIQUE INDEX IF NOT EXISTS ux_mini_t400_product_map_code ON mini_t400_product_map(rro_code);
CREATE INDEX IF NOT EXISTS ix_mini_t400_sync_log_date ON mini_t400_sync_log(created_at);
CREATE INDEX IF NOT EXISTS ix_mini_t400_sync_log_product ON mini_t400_sync_log(product_id, created_at);
";
                    // Runs as one command. CREATE TABLE IF NOT EXISTS leaves an existing table as
                    // it is, so columns added to a definition here reach older files only through
                    // the EnsureColumn calls below. SQLite accepts supplier_payments referencing
                    // purchase_sessions before that table exists, because foreign keys are
                    // resolved when rows are written.
                    cmd.ExecuteNonQuery();
                }

                // Runs before any later script touches product_barcodes. Rebuilding the table
                // drops its indexes, and the index script further down recreates
                // ix_product_barcodes_barcode.
                MigrateBarcodeUniqueness(cnn);
                // Each EnsureColumn commits on its own outside any transaction. The
                // fiscal_receipts columns are added before the index and the backfill that read
                // local_cash_shift_id.
                EnsureColumn(cnn, "roles", "code", "TEXT NULL");
                EnsureColumn(cnn, "users", "is_super_admin", "INTEGER NOT NULL DEFAULT 0");
                EnsureColumn(cnn, "fiscal_receipts", "fiscal_date", "TEXT NULL");
                EnsureColumn(cnn, "fiscal_receipts", "next_attempt_at", "TEXT NULL");
                EnsureColumn(cnn, "fiscal_receipts", "local_cash_shift_id", "INTEGER NULL");
                // Creates these tables and their indexes only when absent; on a file where the
                // main script already made the tables, only the indexes can be new.
                using (var optionalCmd = cnn.CreateCommand()) { optionalCmd.CommandText = @"
CREATE TABLE IF NOT EXISTS user_permissions (
    user_id INTEGER NOT NULL,
    permission_key TEXT NOT NULL,
    is_allowed INTEGER NOT NULL DEFAULT 1,
    PRIMARY KEY(user_id, permission_key),
    FOREIGN KEY(user_id) REFERENCES users(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ix_user_permissions_user ON user_permissions(user_id);
CREATE TABLE IF NOT EXISTS legacy_entity_map (
    source_system TEXT NOT NULL, entity_type TEXT NOT NULL, source_id TEXT NOT NULL, target_id INTEGER NOT NULL,
    source_hash TEXT NULL, last_seen_at TEXT NOT NULL, last_imported_at TEXT NOT NULL,
    PRIMARY KEY(source_system, entity_type, source_id)
);
CREATE TABLE IF NOT EXISTS legacy_import_runs (
    id INTEGER PRIMARY KEY AUTOINCREMENT, source_system TEXT NOT NULL, source_file TEXT NOT NULL,
    source_fingerprint TEXT NULL, source_latest_at TEXT NULL, options_json TEXT NULL, status TEXT NOT NULL,
    summary TEXT NULL, backup_path TEXT NULL, started_by INTEGER NULL, started_at TEXT NOT NULL, completed_at TEXT NULL,
    FOREIGN KEY(started_by) REFERENCES users(id)
);
CREATE INDEX IF NOT EXISTS ix_legacy_entity_target ON legacy_entity_map(source_system, entity_type, target_id);
CREATE INDEX IF NOT EXISTS ix_legacy_import_runs_date ON legacy_import_runs(started_at);"; optionalCmd.ExecuteNonQuery(); }

                // Колонки, яких може бракувати в базах попередніх версій.
                EnsureColumn(cnn, "customers", "is_deleted", "INTEGER NOT NULL DEFAULT 0");
                // With foreign keys enforced, SQLite refuses ADD COLUMN with a REFERENCES clause
                // unless the default is NULL, and these declarations keep that default. Columns
                // declared NOT NULL carry a DEFAULT, which ADD COLUMN also requires.
                EnsureColumn(cnn, "sales", "customer_id", "INTEGER NULL REFERENCES customers(id)");
                EnsureColumn(cnn, "customer_debt_transactions", "return_id", "INTEGER NULL REFERENCES sale_returns(id)");
                EnsureColumn(cnn, "purchases", "total_retail", "NUMERIC NOT NULL DEFAULT 0");
                EnsureColumn(cnn, "purchases", "supplier_id", "INTEGER NULL REFERENCES suppliers(id)");
                EnsureColumn(cnn, "cash_movements", "supplier_id", "INTEGER NULL REFERENCES suppliers(id)");
                EnsureColumn(cnn, "purchase_items", "session_id", "INTEGER NULL REFERENCES purchase_sessions(id)");
                EnsureColumn(cnn, "purchase_items", "markup_percent", "NUMERIC NOT NULL DEFAULT 30");
                // Must exist before BackfillProductCodes fills it and before the unique index on
                // products.internal_code is built.
                EnsureColumn(cnn, "products", "internal_code", "TEXT NULL");
                EnsureColumn(cnn, "purchase_session_draft_items", "internal_code", "TEXT NULL");
                EnsureColumn(cnn, "purchase_session_draft_items", "book_stock_quantity", "NUMERIC NULL");
                EnsureColumn(cnn, "purchase_session_draft_items", "actual_stock_quantity", "NUMERIC NULL");
                // Only added here; nothing in Initialize fills product_code or barcode for
                // existing sale lines, so old rows keep NULL.
                EnsureColumn(cnn, "sale_items", "product_code", "TEXT NULL");
                EnsureColumn(cnn, "sale_items", "barcode", "TEXT NULL");
                // Runs before the unique index ux_products_internal_code is created below. New
                // codes avoid every code already in use, so the backfill itself adds no duplicate
                // for that index to reject.
                BackfillProductCodes(cnn);
                using (var cmd = cnn.CreateCommand())
                {
                    // Kept in a later command because several indexes cover columns that
                    // EnsureColumn adds above, such as is_deleted, customer_id, return_id,
                    // session_id and internal_code; in the main script they would fail on older
                    // files. Names already created by the main script are skipped, and the partial
                    // unique index ignores NULL and empty codes.
                    cmd.CommandText = @"CREATE INDEX IF NOT EXISTS ix_customers_deleted ON customers(is_deleted);
CREATE INDEX IF NOT EXISTS ix_customers_picker ON customers(is_deleted, is_active, credit_allowed, name);
CREATE INDEX IF NOT EXISTS ix_sales_customer ON sales(customer_id);
CREATE INDEX IF NOT EXISTS ix_customer_debt_return ON customer_debt_transactions(return_id);
CREATE INDEX IF NOT EXISTS ix_purchase_sessions_purchase ON purchase_sessions(purchase_id);
CREATE INDEX IF NOT EXISTS ix_purchase_sessions_date ON purchase_sessions(session_date);
CREATE INDEX IF NOT EXISTS ix_purchase_items_session ON purchase_items(session_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_session ON purchase_session_draft_items(session_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_product ON purchase_session_draft_items(product_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_barcode ON purchase_session_draft_items(barcode);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_items_code ON purchase_session_draft_items(internal_code);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_barcodes_item ON purchase_session_draft_barcodes(draft_item_id);
CREATE INDEX IF NOT EXISTS ix_purchase_draft_barcodes_code ON purchase_session_draft_barcodes(barcode);
CREATE INDEX IF NOT EXISTS ix_product_price_history_product_date ON product_price_history(product_id, changed_at);
CREATE INDEX IF NOT EXISTS ix_stock_movements_type_date ON stock_movements(movement_type, created_at);
CREATE INDEX IF NOT EXISTS ix_product_barcodes_barcode ON product_barcodes(barcode);
CREATE UNIQUE INDEX IF NOT EXISTS ux_products_internal_code ON products(internal_code) WHERE internal_code IS NOT NULL AND internal_code <> '';";
                    cmd.ExecuteNonQuery();
                }
                // Індекси для постачальників, касових рухів і журналів проведених документів.
                using (var customerHistoryCmd = cnn.CreateCommand()) { customerHistoryCmd.CommandText = @"
CREATE INDEX IF NOT EXISTS ix_supplier_payments_supplier_date ON supplier_payments(supplier_id, created_at);
CREATE INDEX IF NOT EXISTS ix_supplier_payments_session ON supplier_payments(purchase_session_id);
CREATE INDEX IF NOT EXISTS ix_purchases_supplier ON purchases(supplier_id);
CREATE INDEX IF NOT EXISTS ix_cash_movements_supplier ON cash_movements(supplier_id);
CREATE INDEX IF NOT EXISTS ix_cash_movements_created_at ON cash_movements(created_at);
CREATE INDEX IF NOT EXISTS ix_sales_status_created_at ON sales(status, created_at);
CREATE INDEX IF NOT EXISTS ix_sale_returns_status_created_at ON sale_returns(status, created_at);
CREATE INDEX IF NOT EXISTS ix_purchase_sessions_status_posted ON purchase_sessions(status, posted_at);
CREATE INDEX IF NOT EXISTS ix_write_offs_status_posted ON write_offs(status, posted_at);
CREATE INDEX IF NOT EXISTS ix_product_price_history_changed_at ON product_price_history(changed_at);";
                    // These indexes cover supplier_id columns that older files get only from the
                    // EnsureColumn calls above, so they follow those calls.
                    customerHistoryCmd.ExecuteNonQuery();
                }
                // Індекси для вибірки каталогу та карток клієнтів.
                using (var supportCmd = cnn.CreateCommand())
                {
                    // Composite indexes whose leading columns match filters such as active
                    // products by name or a customer's sales by status and date.
                    supportCmd.CommandText = @"
CREATE INDEX IF NOT EXISTS ix_products_active_name ON products(is_active, name);
CREATE INDEX IF NOT EXISTS ix_sales_customer_status_created ON sales(customer_id, status, created_at);
CREATE INDEX IF NOT EXISTS ix_payments_type_sale ON payments(payment_type, sale_id);
CREATE INDEX IF NOT EXISTS ix_cash_shifts_register_status_id ON cash_shifts(cash_register_id, status, id DESC);
CREATE INDEX IF NOT EXISTS ix_customer_debt_customer_date_amount ON customer_debt_transactions(customer_id, created_at, amount);";
                    supportCmd.ExecuteNonQuery();
                }
                using (var integrationCmd = cnn.CreateCommand())
                {
                    // The fiscal receipt index reads local_cash_shift_id, which older files have
                    // only after EnsureColumn added it.
                    integrationCmd.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS ux_fiscal_shifts_local_cash_shift ON fiscal_shifts(provider,local_cash_shift_id) WHERE local_cash_shift_id IS NOT NULL;
CREATE INDEX IF NOT EXISTS ix_fiscal_receipts_local_shift_status ON fiscal_receipts(local_cash_shift_id,status,updated_at);";
                    integrationCmd.ExecuteNonQuery();
                }
                // Needs local_cash_shift_id from EnsureColumn and leaves receipts unassigned when
                // no single shift matches.
                BackfillFiscalReceiptCashShifts(cnn);
                // Runs before the price history backfill so that, on its one run, history rows
                // from older purchases carry the session ids and posted dates created here.
                BackfillPurchaseSessions(cnn);
                BackfillProductPriceHistory(cnn);
                // Needs purchases.supplier_id, added by EnsureColumn above.
                BackfillSuppliers(cnn);
                // Seeding precedes the sync schema, so on a first start the default store exists
                // when identities are assigned and other entities take its global id as their
                // origin.
                Seed(cnn);
                // Identities are assigned here for every row existing so far; later inserts get
                // theirs from the triggers this step recreates.
                EnsureNetworkReadinessSchema(cnn);
                // Its tables reference products, suppliers, warehouses, users and customers, all
                // created by the main script.
                EnsureOptionalModulesSchema(cnn);
                using (var cmd = cnn.CreateCommand())
                {
                    // negative_stock_settings accepts only id 1. OR IGNORE creates the default
                    // Monitor row once and keeps a policy already chosen.
                    cmd.CommandText = @"
INSERT OR IGNORE INTO negative_stock_settings(id,policy,show_cart_forecast,updated_by,updated_at)
VALUES(1,'Monitor',1,NULL,NULL);";
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = cnn.CreateCommand())
                {
                    // Overwritten on each run, so the stored version names the schema this code
                    // last applied to the file.
                    cmd.CommandText = "INSERT OR REPLACE INTO app_meta(key, value) VALUES('schema_version', '0.21.3');";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static void EnsureOptionalModulesSchema(SqliteConnection connection)
        {
            // Quantities, prices and balances in these tables are TEXT columns with text defaults
            // such as '0' and '1', unlike the NUMERIC columns of the core tables, so reading code
            // has to parse them. CHECK constraints pin the allowed method, status, scope and
            // discount values; customer_group_members keyed by customer_id puts a customer in one
            // group at most, and a stock transfer must name two different warehouses.
            using var cmd = connection.CreateCommand(); cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS replenishment_rules (
    product_id INTEGER PRIMARY KEY,
    supplier_id INTEGER NULL,
    supplier_code TEXT NULL,
    pack_size TEXT NOT NULL DEFAULT '1',
    lead_days INTEGER NOT NULL DEFAULT 1,
    method TEXT NOT NULL DEFAULT 'MinMax',
    minimum_quantity TEXT NOT NULL DEFAULT '0',
    maximum_quantity TEXT NOT NULL DEFAULT '0',
    reorder_point TEXT NOT NULL DEFAULT '0',
    reorder_quantity TEXT NOT NULL DEFAULT '0',
    target_days INTEGER NOT NULL DEFAULT 14,
    is_enabled INTEGER NOT NULL DEFAULT 1,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id),
    FOREIGN KEY(supplier_id) REFERENCES suppliers(id),
    CHECK(method IN ('MinMax','ReorderPoint','DaysCover'))
);

CREATE TABLE IF NOT EXISTS supplier_orders (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    supplier_id INTEGER NOT NULL,
    warehouse_id INTEGER NOT NULL,
    status TEXT NOT NULL DEFAULT 'Draft',
    order_date TEXT NOT NULL,
    expected_date TEXT NULL,
    comment TEXT NULL,
    created_by INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    ordered_at TEXT NULL,
    closed_at TEXT NULL,
    FOREIGN KEY(supplier_id) REFERENCES suppliers(id),
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(created_by) REFERENCES users(id),
    CHECK(status IN ('Draft','Ordered','PartiallyReceived','Closed','Cancelled'))
);

CREATE TABLE IF NOT EXISTS supplier_order_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    supplier_order_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    ordered_quantity TEXT NOT NULL,
    received_quantity TEXT NOT NULL DEFAULT '0',
    rejected_quantity TEXT NOT NULL DEFAULT '0',
    unit_cost TEXT NOT NULL,
    supplier_code TEXT NULL,
    FOREIGN KEY(supplier_order_id) REFERENCES supplier_orders(id) ON DELETE CASCADE,
    FOREIGN KEY(product_id) REFERENCES products(id),
    UNIQUE(supplier_order_id, product_id)
);

CREATE TABLE IF NOT EXISTS stock_transfers (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    number TEXT NOT NULL UNIQUE,
    source_warehouse_id INTEGER NOT NULL,
    destination_warehouse_id INTEGER NOT NULL,
    status TEXT NOT NULL DEFAULT 'Draft',
    comment TEXT NULL,
    created_by INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    dispatched_at TEXT NULL,
    received_at TEXT NULL,
    FOREIGN KEY(source_warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(destination_warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(created_by) REFERENCES users(id),
    CHECK(source_warehouse_id<>destination_warehouse_id),
    CHECK(status IN ('Draft','InTransit','PartiallyReceived','Received','Cancelled'))
);

CREATE TABLE IF NOT EXISTS stock_transfer_items (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    stock_transfer_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    sent_quantity TEXT NOT NULL,
    received_quantity TEXT NOT NULL DEFAULT '0',
    unit_cost TEXT NOT NULL,
    FOREIGN KEY(stock_transfer_id) REFERENCES stock_transfers(id) ON DELETE CASCADE,
    FOREIGN KEY(product_id) REFERENCES products(id),
    UNIQUE(stock_transfer_id, product_id)
);

CREATE TABLE IF NOT EXISTS customer_groups (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS customer_group_members (
    customer_id INTEGER PRIMARY KEY,
    customer_group_id INTEGER NOT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id) ON DELETE CASCADE,
    FOREIGN KEY(customer_group_id) REFERENCES customer_groups(id)
);

CREATE TABLE IF NOT EXISTS promotions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    is_active INTEGER NOT NULL DEFAULT 1,
    scope_type TEXT NOT NULL DEFAULT 'All',
    scope_id INTEGER NULL,
    discount_type TEXT NOT NULL DEFAULT 'Percent',
    discount_value TEXT NOT NULL,
    minimum_quantity TEXT NOT NULL DEFAULT '1',
    customer_group_id INTEGER NULL,
    promo_code TEXT NULL,
    starts_at TEXT NOT NULL,
    ends_at TEXT NULL,
    created_by INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(customer_group_id) REFERENCES customer_groups(id),
    FOREIGN KEY(created_by) REFERENCES users(id),
    CHECK(scope_type IN ('All','Category','Product')),
    CHECK(discount_type IN ('Percent','Amount','FixedPrice'))
);

CREATE TABLE IF NOT EXISTS sale_promotions (
    sale_id INTEGER NOT NULL,
    promotion_id INTEGER NOT NULL,
    discount_amount TEXT NOT NULL,
    PRIMARY KEY(sale_id,promotion_id),
    FOREIGN KEY(sale_id) REFERENCES sales(id) ON DELETE CASCADE,
    FOREIGN KEY(promotion_id) REFERENCES promotions(id)
);

CREATE TABLE IF NOT EXISTS loyalty_accounts (
    customer_id INTEGER PRIMARY KEY,
    balance TEXT NOT NULL DEFAULT '0',
    updated_at TEXT NOT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS loyalty_transactions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    customer_id INTEGER NOT NULL,
    transaction_type TEXT NOT NULL,
    amount TEXT NOT NULL,
    sale_id INTEGER NULL,
    comment TEXT NULL,
    user_id INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY(customer_id) REFERENCES customers(id),
    FOREIGN KEY(sale_id) REFERENCES sales(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS inventory_batches (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NOT NULL,
    warehouse_id INTEGER NOT NULL,
    batch_number TEXT NULL,
    expiry_date TEXT NOT NULL,
    quantity TEXT NOT NULL,
    unit_cost TEXT NOT NULL DEFAULT '0',
    supplier_id INTEGER NULL,
    purchase_session_id INTEGER NULL,
    comment TEXT NULL,
    created_by INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id),
    FOREIGN KEY(warehouse_id) REFERENCES warehouses(id),
    FOREIGN KEY(supplier_id) REFERENCES suppliers(id),
    FOREIGN KEY(purchase_session_id) REFERENCES purchase_sessions(id),
    FOREIGN KEY(created_by) REFERENCES users(id)
);

CREATE TABLE IF NOT EXISTS label_print_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NOT NULL,
    copies INTEGER NOT NULL,
    retail_price TEXT NOT NULL,
    template_code TEXT NOT NULL,
    user_id INTEGER NOT NULL,
    printed_at TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id),
    FOREIGN KEY(user_id) REFERENCES users(id)
);

CREATE INDEX IF NOT EXISTS ix_replenishment_supplier ON replenishment_rules(supplier_id,is_enabled);
CREATE INDEX IF NOT EXISTS ix_supplier_orders_status_date ON supplier_orders(status,order_date);
CREATE INDEX IF NOT EXISTS ix_supplier_order_items_order ON supplier_order_items(supplier_order_id);
CREATE INDEX IF NOT EXISTS ix_stock_transfers_status_date ON stock_transfers(status,created_at);
CREATE INDEX IF NOT EXISTS ix_promotions_active_period ON promotions(is_active,starts_at,ends_at);
CREATE UNIQUE INDEX IF NOT EXISTS ux_promotions_code ON promotions(promo_code) WHERE promo_code IS NOT NULL AND promo_code<>'';
CREATE INDEX IF NOT EXISTS ix_loyalty_transactions_customer_date ON loyalty_transactions(customer_id,created_at);
CREATE INDEX IF NOT EXISTS ix_inventory_batches_expiry ON inventory_batches(expiry_date,warehouse_id,product_id);
CREATE INDEX IF NOT EXISTS ix_label_print_product_date ON label_print_log(product_id,printed_at);"; cmd.ExecuteNonQuery(); }


        // Схема мережевої синхронізації: глобальні ідентифікатори сутностей, outbox/inbox, стан і журнал,
        // а також тригери, що фіксують зміни сутностей у sync_outbox.
        private static void EnsureNetworkReadinessSchema(SqliteConnection connection)
        {
            using (var cmd = connection.CreateCommand())
            {
                // sync_entity_identity maps each local row to a global id and revision, keyed by
                // entity type and local id and unique by entity type and global id. Outbox and
                // inbox statuses are limited to the listed values.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS sync_entity_identity (
    entity_type TEXT NOT NULL,
    local_id INTEGER NOT NULL,
    global_id TEXT NOT NULL,
    revision INTEGER NOT NULL DEFAULT 1,
    origin_store_global_id TEXT NULL,
    updated_at TEXT NOT NULL,
    deleted_at TEXT NULL,
    PRIMARY KEY(entity_type, local_id),
    UNIQUE(entity_type, global_id)
);

CREATE TABLE IF NOT EXISTS sync_outbox (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    event_id TEXT NOT NULL UNIQUE,
    device_id TEXT NULL,
    entity_type TEXT NOT NULL,
    entity_global_id TEXT NOT NULL,
    operation TEXT NOT NULL,
    revision INTEGER NOT NULL,
    payload_json TEXT NOT NULL,
    occurred_at TEXT NOT NULL,
    status TEXT NOT NULL DEFAULT 'Pending',
    attempt_count INTEGER NOT NULL DEFAULT 0,
    last_attempt_at TEXT NULL,
    next_attempt_at TEXT NULL,
    last_error TEXT NULL,
    sent_at TEXT NULL,
    CHECK(status IN ('Pending','Sending','Retry','Sent','Failed'))
);

CREATE TABLE IF NOT EXISTS sync_inbox (
    event_id TEXT PRIMARY KEY,
    source_device_id TEXT NULL,
    source_store_global_id TEXT NULL,
    payload_sha256 TEXT NULL,
    received_at TEXT NOT NULL,
    applied_at TEXT NULL,
    status TEXT NOT NULL DEFAULT 'Received',
    last_error TEXT NULL,
    CHECK(status IN ('Received','Applying','Applied','NeedsReview','Rejected'))
);

CREATE TABLE IF NOT EXISTS sync_state (
    scope_key TEXT PRIMARY KEY,
    server_cursor TEXT NULL,
    last_push_at TEXT NULL,
    last_pull_at TEXT NULL,
    last_success_at TEXT NULL,
    last_error TEXT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS sync_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    direction TEXT NOT NULL,
    event_id TEXT NULL,
    entity_type TEXT NULL,
    entity_global_id TEXT NULL,
    level TEXT NOT NULL,
    message TEXT NOT NULL,
    created_at TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS ix_sync_identity_global ON sync_entity_identity(global_id);
CREATE INDEX IF NOT EXISTS ix_sync_identity_type_revision ON sync_entity_identity(entity_type, revision);
CREATE INDEX IF NOT EXISTS ix_sync_outbox_status_due ON sync_outbox(status, next_attempt_at, id);
CREATE INDEX IF NOT EXISTS ix_sync_outbox_entity ON sync_outbox(entity_type, entity_global_id, revision);
CREATE INDEX IF NOT EXISTS ix_sync_inbox_status_date ON sync_inbox(status, received_at);
CREATE INDEX IF NOT EXISTS ix_sync_log_date ON sync_log(created_at);

INSERT OR IGNORE INTO app_meta(key,value) VALUES('network_sync_enabled','0');
INSERT OR IGNORE INTO app_meta(key,value) VALUES('network_sync_mode','Disabled');
INSERT OR IGNORE INTO sync_state(scope_key,updated_at) VALUES('default',strftime('%Y-%m-%dT%H:%M:%fZ','now'));
";
                // INSERT OR IGNORE on the app_meta flags keeps a sync mode already set; the
                // default sync_state row is created once with a UTC timestamp.
                cmd.ExecuteNonQuery();
            }

            // Outbox columns added after the table's first definition; they must exist before the
            // dedupe index and the backfill update below.
            EnsureColumn(connection, "sync_outbox", "event_type", "TEXT NULL");
            EnsureColumn(connection, "sync_outbox", "contract_name", "TEXT NOT NULL DEFAULT 'norvafen.entity-change'");
            EnsureColumn(connection, "sync_outbox", "contract_version", "INTEGER NOT NULL DEFAULT 1");
            EnsureColumn(connection, "sync_outbox", "store_global_id", "TEXT NULL");
            EnsureColumn(connection, "sync_outbox", "payload_sha256", "TEXT NULL");
            EnsureColumn(connection, "sync_outbox", "dedupe_key", "TEXT NULL");
            using (var cmd = connection.CreateCommand())
            {
                // The protocol and contract names are replaced on each run, while the capture
                // switch is only created if absent. The UPDATE fills only missing values: an old
                // row with entity_type 'Product' and operation 'Updated' gets event_type
                // 'ProductUpdated', and its hash comes from the registered SHA-256 function.
                cmd.CommandText = @"
CREATE UNIQUE INDEX IF NOT EXISTS ux_sync_outbox_dedupe ON sync_outbox(dedupe_key) WHERE dedupe_key IS NOT NULL AND dedupe_key<>'';
CREATE INDEX IF NOT EXISTS ix_sync_outbox_event_status ON sync_outbox(event_type,status,id);
INSERT OR REPLACE INTO app_meta(key,value) VALUES('sync_protocol_version','1');
INSERT OR REPLACE INTO app_meta(key,value) VALUES('sync_payload_contract','norvafen.entity-change');
INSERT OR IGNORE INTO app_meta(key,value) VALUES('sync_outbox_capture','1');
UPDATE sync_outbox
SET contract_name=COALESCE(NULLIF(contract_name,''),'norvafen.entity-change'),
    contract_version=CASE WHEN contract_version IS NULL OR contract_version<1 THEN 1 ELSE contract_version END,
    event_type=COALESCE(NULLIF(event_type,''), entity_type || operation),
    payload_sha256=CASE WHEN payload_sha256 IS NULL OR payload_sha256='' THEN norvafen_sha256(payload_json) ELSE payload_sha256 END
WHERE 1=1;";
                cmd.ExecuteNonQuery();
            }

            // Twenty type and table pairs. Company and Store come first, so when later types look
            // up the first Store's global id, store identities already exist.
            var entityTables = new[]
            {
                new[]{"Company","companies"}, new[]{"Store","stores"}, new[]{"Warehouse","warehouses"}, new[]{"CashRegister","cash_registers"}, new[]{"User","users"},
                new[]{"ProductCategory","product_categories"}, new[]{"Product","products"}, new[]{"Supplier","suppliers"}, new[]{"Customer","customers"},
                new[]{"Sale","sales"}, new[]{"SaleReturn","sale_returns"}, new[]{"Purchase","purchases"}, new[]{"PurchaseSession","purchase_sessions"},
                new[]{"StockMovement","stock_movements"}, new[]{"CashShift","cash_shifts"}, new[]{"CashMovement","cash_movements"},
                new[]{"SupplierPayment","supplier_payments"}, new[]{"DebtTransaction","customer_debt_transactions"}, new[]{"WriteOff","write_offs"}, new[]{"Inventory","inventories"}
            };
            // One round-trip timestamp for every identity row created in this pass.
            var now = DateTime.UtcNow.ToString("O");
            foreach (var entity in entityTables)
                using (var identityCmd = connection.CreateCommand())
                {
                    // Gives each existing row without an identity a random global id of 8-4-4-4-12
                    // lowercase hex groups and revision 1; INSERT OR IGNORE skips rows that
                    // already have one. Companies and stores get a null origin here, and other
                    // types take the global id of the store with the lowest local id.
                    identityCmd.CommandText = "INSERT OR IGNORE INTO sync_entity_identity(entity_type,local_id,global_id,revision,origin_store_global_id,updated_at) SELECT @type,id,lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(6))),1," + (entity[0] == "Company" || entity[0] == "Store" ? "NULL" : "(SELECT global_id FROM sync_entity_identity WHERE entity_type='Store' ORDER BY local_id LIMIT 1)") + ",@now FROM " + entity[1] + ";";
                    identityCmd.Parameters.AddWithValue("@type", entity[0]);
                    identityCmd.Parameters.AddWithValue("@now", now);
                    identityCmd.ExecuteNonQuery();
                }
            using (var originCmd = connection.CreateCommand())
            {
                // Fills the origin of every non-company identity still lacking one, store rows
                // included, with the lowest store's global id. Store rows inserted later by their
                // trigger keep a null origin until the next Initialize.
                originCmd.CommandText = @"
UPDATE sync_entity_identity
SET origin_store_global_id=(SELECT global_id FROM sync_entity_identity WHERE entity_type='Store' ORDER BY local_id LIMIT 1)
WHERE origin_store_global_id IS NULL AND entity_type<>'Company';";
                originCmd.ExecuteNonQuery();
            }
            foreach (var entity in entityTables)
            {
                // Trigger names derive from the table name; for products this gives
                // sync_identity_products_ai, _au and _ad.
                var triggerSuffix = entity[1].Replace("-", "_");
                // Triggers are dropped and recreated on each run, so changes to the outbox SQL or
                // to the authority policy reach existing files. Inside each trigger the identity
                // row is written before the outbox insert, so the event reads the new revision:
                // updating a product at revision 2 raises it to 3 and queues an Updated event with
                // revision 3.
                using var triggerCmd = connection.CreateCommand(); triggerCmd.CommandText =
"DROP TRIGGER IF EXISTS sync_identity_" + triggerSuffix + "_ai; DROP TRIGGER IF EXISTS sync_identity_" + triggerSuffix + "_au; DROP TRIGGER IF EXISTS sync_identity_" + triggerSuffix + "_ad; CREATE TRIGGER sync_identity_" + triggerSuffix + "_ai AFTER INSERT ON " + entity[1] + " BEGIN INSERT OR IGNORE INTO sync_entity_identity(entity_type,local_id,global_id,revision,origin_store_global_id,updated_at) VALUES('" + entity[0] + "',NEW.id,lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(6))),1," + (entity[0] == "Company" || entity[0] == "Store" ? "NULL" : "(SELECT global_id FROM sync_entity_identity WHERE entity_type='Store' ORDER BY local_id LIMIT 1)") + ",strftime('%Y-%m-%dT%H:%M:%fZ','now')); " + BuildSyncOutboxInsertSql(entity[0], "NEW.id", "Created") + " END; CREATE TRIGGER sync_identity_" + triggerSuffix + "_au AFTER UPDATE ON " + entity[1] + " BEGIN UPDATE sync_entity_identity SET revision=revision+1,updated_at=strftime('%Y-%m-%dT%H:%M:%fZ','now'),deleted_at=NULL WHERE entity_type='" + entity[0] + "' AND local_id=NEW.id; " + BuildSyncOutboxInsertSql(entity[0], "NEW.id", "Updated") + " END; CREATE TRIGGER sync_identity_" + triggerSuffix + "_ad AFTER DELETE ON " + entity[1] + " BEGIN UPDATE sync_entity_identity SET revision=revision+1,updated_at=strftime('%Y-%m-%dT%H:%M:%fZ','now'),deleted_at=strftime('%Y-%m-%dT%H:%M:%fZ','now') WHERE entity_type='" + entity[0] + "' AND local_id=OLD.id; " + BuildSyncOutboxInsertSql(entity[0], "OLD.id", "Deleted") + " END;";
                // After a delete the identity row remains with deleted_at set and a raised
                // revision; a later update of a row with the same local id clears deleted_at
                // again.
                triggerCmd.ExecuteNonQuery();
            }
        }

        private static string BuildSyncOutboxInsertSql(string entityType, string localIdExpression, string operation)
        {
            // Entity 'Product' with operation 'Deleted' gives event type 'ProductDeleted'.
            var eventType = entityType + operation;
            // The authority value is fixed into the SQL text when the trigger is built, so a
            // policy change takes effect only after the triggers are recreated.
            var authority = SyncProtocol.AuthorityPolicy(entityType);
            // Falls back to the first store when the identity has no origin, as with a store row
            // just inserted by its trigger.
            var storeExpression = "COALESCE(i.origin_store_global_id,(SELECT global_id FROM sync_entity_identity WHERE entity_type='Store' ORDER BY local_id LIMIT 1))";
            // Builds the payload JSON in SQL by concatenation; revision goes in as a bare number,
            // and a null store or device id becomes an empty string.
            var payloadExpression = "'{\"contract\":\"norvafen.entity-change\",\"version\":1,\"eventType\":\"" + eventType + "\",\"entityType\":\"" + entityType + "\",\"entityGlobalId\":\"' || i.global_id || '\",\"operation\":\"" + operation + "\",\"revision\":' || i.revision || ',\"storeGlobalId\":\"' || COALESCE(" + storeExpression + ", '') || '\",\"deviceId\":\"' || COALESCE(norvafen_device_id(0), '') || '\",\"authority\":\"" + authority + "\",\"snapshotMode\":\"DeferredAggregate\"}'";
            // Example: 'Product:<lowercase global id>:Updated:3'. With the unique partial index on
            // dedupe_key, INSERT OR IGNORE drops a second event for the same entity, operation and
            // revision.
            var dedupeExpression = "'" + entityType + ":' || lower(i.global_id) || ':" + operation + ":' || i.revision";
            // The payload expression appears twice, as payload_json and inside the hash, and
            // yields the same text for the same row, so payload_sha256 matches the stored payload.
            // No row is queued when the identity row is missing, when the flow suppresses capture,
            // or when app_meta sets sync_outbox_capture to anything but '1'; a missing key counts
            // as '1'.
            return "INSERT OR IGNORE INTO sync_outbox(event_id,device_id,entity_type,entity_global_id,operation,revision,payload_json,occurred_at,status,attempt_count,event_type,contract_name,contract_version,store_global_id,payload_sha256,dedupe_key) SELECT norvafen_event_id(0),norvafen_device_id(0),'" + entityType + "',i.global_id,'" + operation + "',i.revision," + payloadExpression + ",strftime('%Y-%m-%dT%H:%M:%fZ','now'),'Pending',0,'" + eventType + "','norvafen.entity-change',1," + storeExpression + ",norvafen_sha256(" + payloadExpression + ")," + dedupeExpression + " FROM sync_entity_identity i WHERE i.entity_type='" + entityType + "' AND i.local_id=" + localIdExpression + " AND norvafen_sync_capture_enabled(0)=1 AND COALESCE((SELECT value FROM app_meta WHERE key='sync_outbox_capture'),'1')='1';";
        }

        // Прив'язує фіскальні чеки без касової зміни до локальної зміни, якщо її можна визначити однозначно.
        private static void BackfillFiscalReceiptCashShifts(SqliteConnection connection)
        {
            using (var cmd = connection.CreateCommand())
            {
                // For each unassigned receipt, counts the shifts of the sale's or return's
                // register whose open period contains the receipt time; one match gives that shift
                // via MAX, none or several leave NULL. Example: a receipt at 10:05 with one shift
                // 09:00 to 12:00 and another opened 10:00 and still open matches two and stays
                // unassigned. Times compare as strings, which orders correctly only when both use
                // the same ISO-8601 form.
                cmd.CommandText = @"
UPDATE fiscal_receipts
SET local_cash_shift_id=(
    SELECT CASE WHEN COUNT(*)=1 THEN MAX(cs.id) ELSE NULL END
    FROM sales s
    JOIN cash_shifts cs ON cs.cash_register_id=s.cash_register_id
    WHERE s.id=fiscal_receipts.sale_id
      AND fiscal_receipts.created_at>=cs.opened_at
      AND (cs.closed_at IS NULL OR fiscal_receipts.created_at<=cs.closed_at)
)
WHERE local_cash_shift_id IS NULL AND sale_id IS NOT NULL;

UPDATE fiscal_receipts
SET local_cash_shift_id=(
    SELECT CASE WHEN COUNT(*)=1 THEN MAX(cs.id) ELSE NULL END
    FROM sale_returns r
    JOIN cash_shifts cs ON cs.cash_register_id=r.cash_register_id
    WHERE r.id=fiscal_receipts.return_id
      AND fiscal_receipts.created_at>=cs.opened_at
      AND (cs.closed_at IS NULL OR fiscal_receipts.created_at<=cs.closed_at)
)
WHERE local_cash_shift_id IS NULL AND return_id IS NOT NULL;";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Знімає глобальну унікальність штрихкоду: унікальною лишається лише пара товар + штрихкод.
        /// </summary>
        private static void MigrateBarcodeUniqueness(SqliteConnection connection)
        {
            string schema;
            using (var cmd = connection.CreateCommand())
            {
                // Reads the stored CREATE TABLE text; Convert.ToString turns a missing row into an
                // empty string, which then fails the check below.
                cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name='product_barcodes';";
                schema = Convert.ToString(cmd.ExecuteScalar()) ?? string.Empty;
            }
            // Only a table that still declares the barcode column as globally UNIQUE is rebuilt;
            // new files and files already migrated return here.
            if (schema.IndexOf("barcode TEXT NOT NULL UNIQUE", StringComparison.OrdinalIgnoreCase) < 0)
                return;

            // SQLite cannot drop a column constraint in place, so the table is copied, dropped and
            // renamed inside one transaction; if any step fails, the transaction is not committed
            // and the old table stays.
            using var tx = connection.BeginTransaction();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Row ids are copied unchanged, so code holding barcode ids still finds them. OR
                // IGNORE skips any row that would break the new product and barcode uniqueness.
                cmd.CommandText = @"
CREATE TABLE product_barcodes_v067 (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    product_id INTEGER NOT NULL,
    barcode TEXT NOT NULL,
    FOREIGN KEY(product_id) REFERENCES products(id) ON DELETE CASCADE,
    UNIQUE(product_id, barcode)
);
INSERT OR IGNORE INTO product_barcodes_v067(id, product_id, barcode)
SELECT id, product_id, barcode FROM product_barcodes ORDER BY id;
DROP TABLE product_barcodes;
ALTER TABLE product_barcodes_v067 RENAME TO product_barcodes;";
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        private static void BackfillSuppliers(SqliteConnection connection)
        {
            using var tx = connection.BeginTransaction();
            var now = DateTime.UtcNow.ToString("o");
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Runs on each start. DISTINCT works on trimmed names and OR IGNORE meets the
                // case-insensitive unique name, so purchase names 'Alpha ' and 'alpha' produce one
                // supplier, and names already present add nothing.
                cmd.CommandText = @"
INSERT OR IGNORE INTO suppliers(name, phone, email, address, tax_id, comment, is_active, created_at, updated_at)
SELECT DISTINCT TRIM(supplier_name), NULL, NULL, NULL, NULL, NULL, 1, @now, @now
FROM purchases WHERE supplier_name IS NOT NULL AND TRIM(supplier_name) <> '';";
                cmd.Parameters.AddWithValue("@now", now);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Links only purchases still lacking supplier_id, comparing lower-cased trimmed
                // names; LIMIT 1 takes one row if several match.
                cmd.CommandText = "UPDATE purchases SET supplier_id=(SELECT s.id FROM suppliers s WHERE lower(s.name)=lower(TRIM(purchases.supplier_name)) LIMIT 1) WHERE supplier_id IS NULL AND supplier_name IS NOT NULL AND TRIM(supplier_name) <> '';";
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Одноразово заповнює історію цін із позицій закупівель і поточних цін товарів.
        /// Ознака виконання зберігається в app_meta, тож повторні запуски нічого не додають.
        /// </summary>
        private static void BackfillProductPriceHistory(SqliteConnection connection)
        {
            using (var check = connection.CreateCommand())
            {
                check.CommandText = "SELECT value FROM app_meta WHERE key='price_history_backfilled_066';";
                // Only the exact value '1' counts as done; a missing key makes Convert.ToString
                // return an empty string and the backfill runs.
                if (string.Equals(Convert.ToString(check.ExecuteScalar()), "1", StringComparison.Ordinal))
                    return;
            }
            using var tx = connection.BeginTransaction();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // One history row per purchase line, dated by the session's posted date, else its
                // creation date, else the purchase's creation date; lines without a session keep a
                // NULL reference_id.
                cmd.CommandText = @"
INSERT INTO product_price_history(product_id, purchase_price, retail_price, source_type, reference_id, changed_by, changed_at)
SELECT pi.product_id, pi.unit_cost, pi.retail_price, 'PurchaseSession', pi.session_id, NULL,
       COALESCE(ps.posted_at, ps.created_at, p.created_at)
FROM purchase_items pi
JOIN purchases p ON p.id=pi.purchase_id
LEFT JOIN purchase_sessions ps ON ps.id=pi.session_id
ORDER BY pi.id;";
                cmd.ExecuteNonQuery();
            }
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Then one 'Initial' row per product with its current prices, dated by the
                // product's updated_at.
                cmd.CommandText = @"
INSERT INTO product_price_history(product_id, purchase_price, retail_price, source_type, reference_id, changed_by, changed_at)
SELECT p.id, p.purchase_price, p.retail_price, 'Initial', NULL, NULL, p.updated_at
FROM products p;";
                cmd.ExecuteNonQuery();
            }
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // The flag is written in the same transaction as the rows, so a failure rolls back
                // both and the next Initialize starts over instead of adding duplicates.
                cmd.CommandText = "INSERT OR REPLACE INTO app_meta(key,value) VALUES('price_history_backfilled_066','1');";
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Призначає 5-значні внутрішні коди товарам і чернеткам без коду так, щоб вони не збігалися
        /// з наявними кодами та штрихкодами, і зберігає наступний вільний код в app_meta.
        /// </summary>
        private static void BackfillProductCodes(SqliteConnection connection)
        {
            // One transaction for the whole pass; if the code range runs out, the exception
            // disposes it uncommitted and every code assigned in this pass is rolled back.
            using var tx = connection.BeginTransaction();
            // Усі зайняті коди: внутрішні коди товарів і чернеток та всі штрихкоди.
            var codes = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // UNION removes duplicates across the five sources, and the set ignores case, so
                // 'AB123' and 'ab123' count as one occupied code.
                cmd.CommandText = @"SELECT internal_code FROM products WHERE internal_code IS NOT NULL AND internal_code <> ''
UNION
SELECT internal_code FROM purchase_session_draft_items WHERE internal_code IS NOT NULL AND internal_code <> ''
UNION
SELECT barcode FROM product_barcodes WHERE barcode IS NOT NULL AND barcode <> ''
UNION
SELECT barcode FROM purchase_session_draft_items WHERE barcode IS NOT NULL AND barcode <> ''
UNION
SELECT barcode FROM purchase_session_draft_barcodes WHERE barcode IS NOT NULL AND barcode <> '';";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) codes.Add(reader.GetString(0));
            }

            // Коди видаються послідовно, починаючи з 10000.
            var productIds = new System.Collections.Generic.List<long>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Products are coded in id order; only those with a NULL or empty code are picked,
                // so on a file where all products have codes this loop does nothing.
                cmd.CommandText = "SELECT id FROM products WHERE internal_code IS NULL OR internal_code='' ORDER BY id;";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) productIds.Add(reader.GetInt64(0));
            }
            // Example: with 10000 and 10001 occupied and two products to code, they receive 10002
            // and 10003.
            var nextNumber = 10000;
            foreach (var productId in productIds)
            {
                // Skips occupied numbers formatted to five digits; the bound stops the scan after
                // 99999.
                while (nextNumber <= 99999 && codes.Contains(nextNumber.ToString("D5")))
                    nextNumber++;
                // Reached only when every five-digit number from the current position up is taken.
                if (nextNumber > 99999) throw new InvalidOperationException("Вичерпано діапазон 5-значних кодів товарів.");
                var code = nextNumber.ToString("D5");
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE products SET internal_code=@code WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@code", code);
                    cmd.Parameters.AddWithValue("@id", productId);
                    cmd.ExecuteNonQuery();
                }
                // Adding the new code to the set keeps the draft pass below from reusing it.
                codes.Add(code);
                nextNumber++;
            }

            // Чернетки, прив'язані до товару, отримують код цього товару.
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Drafts linked to a product take that product's code, which every product has
                // after the loop above, so a draft and its product share one code.
                cmd.CommandText = @"UPDATE purchase_session_draft_items
SET internal_code=(SELECT p.internal_code FROM products p WHERE p.id=purchase_session_draft_items.product_id)
WHERE product_id IS NOT NULL AND (internal_code IS NULL OR internal_code='');";
                cmd.ExecuteNonQuery();
            }

            var draftIds = new System.Collections.Generic.List<long>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT id FROM purchase_session_draft_items WHERE product_id IS NULL AND (internal_code IS NULL OR internal_code='') ORDER BY id;";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) draftIds.Add(reader.GetInt64(0));
            }
            // Unlinked drafts continue the same sequence, so their codes differ from the new
            // product codes and from each code collected at the start.
            foreach (var draftId in draftIds)
            {
                while (nextNumber <= 99999 && codes.Contains(nextNumber.ToString("D5")))
                    nextNumber++;
                if (nextNumber > 99999) throw new InvalidOperationException("Вичерпано діапазон 5-значних кодів товарів.");
                var code = nextNumber.ToString("D5");
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE purchase_session_draft_items SET internal_code=@code WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@code", code);
                    cmd.Parameters.AddWithValue("@id", draftId);
                    cmd.ExecuteNonQuery();
                }
                codes.Add(code);
                nextNumber++;
            }

            // The next code is one past the largest five-digit numeric value among all occupied
            // codes, barcodes included. Example: codes 10003 and a barcode '54321' give 54322.
            // Longer values such as 13-digit barcodes are ignored.
            var maxNumber = 9999;
            foreach (var existing in codes)
                if (existing.Length == 5 && int.TryParse(existing, out var n) && n > maxNumber) maxNumber = n;
            // Never below 10000; with no five-digit numbers at all, maxNumber stays 9999 and the
            // result is 10000.
            var nextProductCode = Math.Max(10000, maxNumber + 1);
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Overwritten on each run with the recomputed value.
                cmd.CommandText = "INSERT OR REPLACE INTO app_meta(key,value) VALUES('next_product_code', @next);";
                cmd.Parameters.AddWithValue("@next", nextProductCode.ToString());
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        private static void BackfillPurchaseSessions(SqliteConnection connection)
        {
            using var tx = connection.BeginTransaction();
            // Для закупівель попередніх версій, позиції яких ще не мають сесії, створюється одна проведена сесія.
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Picks purchases that have lines without a session and no session at all; a
                // purchase that already has any session is skipped even if some of its lines lack
                // one.
                cmd.CommandText = @"
SELECT p.id, p.document_date, COALESCE(p.total_cost, 0), COALESCE(p.total_retail, 0),
       p.created_by, p.created_at, p.posted_at
FROM purchases p
WHERE EXISTS (SELECT 1 FROM purchase_items pi WHERE pi.purchase_id=p.id AND pi.session_id IS NULL)
  AND NOT EXISTS (SELECT 1 FROM purchase_sessions ps WHERE ps.purchase_id=p.id);";
                // Rows are collected first so the reader is closed before the inserts and updates
                // below run on the same connection.
                var rows = new System.Collections.Generic.List<object[]>();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        rows.Add(new object[]
                        {
                            reader.GetInt64(0), reader.GetString(1), reader.GetValue(2), reader.GetValue(3),
                            reader.IsDBNull(4) ? (object?)null : reader.GetInt64(4), reader.GetString(5),
                            reader.IsDBNull(6) ? (object?)null : reader.GetString(6)
                        });
                foreach (var row in rows)
                {
                    long sessionId;
                    using (var insert = connection.CreateCommand())
                    {
                        insert.Transaction = tx;
                        // The placeholder number is replaced right after the insert in the same
                        // iteration, so the UNIQUE number column is free again before the next
                        // purchase is handled.
                        insert.CommandText = @"
INSERT INTO purchase_sessions(purchase_id, number, session_date, status, total_cost, total_retail,
                              default_markup_percent, comment, created_by, created_at, posted_at)
VALUES(@purchaseId, 'PENDING-LEGACY', @date, 'Posted', @cost, @retail,
       30, 'Автоматично створено під час оновлення з попередньої версії', @userId, @createdAt, @postedAt);
SELECT last_insert_rowid();";
                        insert.Parameters.AddWithValue("@purchaseId", row[0]);
                        insert.Parameters.AddWithValue("@date", row[1]);
                        insert.Parameters.AddWithValue("@cost", row[2]);
                        insert.Parameters.AddWithValue("@retail", row[3]);
                        insert.Parameters.AddWithValue("@userId", (object?)row[4] ?? DBNull.Value);
                        insert.Parameters.AddWithValue("@createdAt", row[5]);
                        // A purchase never posted takes its creation time as posted_at, matching
                        // the 'Posted' status given to the session.
                        insert.Parameters.AddWithValue("@postedAt", (object?)row[6] ?? row[5]);
                        sessionId = Convert.ToInt64(insert.ExecuteScalar());
                    }
                    using (var number = connection.CreateCommand())
                    {
                        number.Transaction = tx;
                        number.CommandText = "UPDATE purchase_sessions SET number=@number WHERE id=@id;";
                        // Session id 42 gives number 'SES-000042'.
                        number.Parameters.AddWithValue("@number", "SES-" + sessionId.ToString("D6"));
                        number.Parameters.AddWithValue("@id", sessionId);
                        number.ExecuteNonQuery();
                    }
                    using (var attach = connection.CreateCommand())
                    {
                        attach.Transaction = tx;
                        // Markup is derived from stored prices: cost 80 and retail 100 give
                        // ((100/80)−1)×100 = 25.00. Retail below cost is clamped to 0, and a zero
                        // cost yields 0 instead of a division.
                        attach.CommandText = @"
UPDATE purchase_items
SET session_id=@sessionId,
    markup_percent=CASE WHEN CAST(unit_cost AS REAL) > 0
        THEN ROUND(MAX(0, ((CAST(retail_price AS REAL) / CAST(unit_cost AS REAL)) - 1) * 100), 2)
        ELSE 0 END
WHERE purchase_id=@purchaseId AND session_id IS NULL;";
                        attach.Parameters.AddWithValue("@sessionId", sessionId);
                        attach.Parameters.AddWithValue("@purchaseId", row[0]);
                        attach.ExecuteNonQuery();
                    }
                }
            }
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Підсумки проведених сесій перераховуються з їхніх позицій, а підсумки закупівель — із проведених сесій.
                cmd.CommandText = @"
UPDATE purchase_sessions
SET total_cost=COALESCE((SELECT SUM(CAST(pi.quantity AS REAL) * CAST(pi.unit_cost AS REAL))
                         FROM purchase_items pi WHERE pi.session_id=purchase_sessions.id), 0),
    total_retail=COALESCE((SELECT SUM(CAST(pi.quantity AS REAL) * CAST(pi.retail_price AS REAL))
                           FROM purchase_items pi WHERE pi.session_id=purchase_sessions.id), 0)
WHERE status='Posted';

UPDATE purchases
SET total_cost=COALESCE((SELECT SUM(CAST(ps.total_cost AS REAL)) FROM purchase_sessions ps WHERE ps.purchase_id=purchases.id AND ps.status='Posted'), 0),
    total_retail=COALESCE((SELECT SUM(CAST(ps.total_retail AS REAL)) FROM purchase_sessions ps WHERE ps.purchase_id=purchases.id AND ps.status='Posted'), 0);";
                // Recomputes totals for every posted session and every purchase on each run, not
                // only for sessions created here. Example: a single line of 2 units at cost 10 and
                // retail 13 gives totals 20 and 26. A purchase whose sessions are all unposted
                // gets totals of 0.
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        private static void Seed(SqliteConnection connection)
        {
            // All seed steps share one transaction and are committed together at the end.
            using var tx = connection.BeginTransaction();
            // Roles 1 to 3 are created if missing and then forced back to these names and codes on
            // each run, so after Initialize those ids carry exactly these values.
            Execute(connection, tx, "INSERT OR IGNORE INTO roles(id, name, code) VALUES (1, 'Адмін', 'Admin');");
            Execute(connection, tx, "INSERT OR IGNORE INTO roles(id, name, code) VALUES (2, 'Гість', 'Guest');");
            Execute(connection, tx, "INSERT OR IGNORE INTO roles(id, name, code) VALUES (3, 'Кастом', 'Custom');");
            Execute(connection, tx, "UPDATE roles SET name='Адмін', code='Admin' WHERE id=1;");
            Execute(connection, tx, "UPDATE roles SET name='Гість', code='Guest' WHERE id=2;");
            Execute(connection, tx, "UPDATE roles SET name='Кастом', code='Custom' WHERE id=3;");

            // The default company, store, warehouse and register are created only when no company
            // exists, and link to each other through id 1, the id a fresh table gives its first
            // row.
            if (ScalarLong(connection, tx, "SELECT COUNT(*) FROM companies;") == 0)
            {
                Execute(connection, tx, "INSERT INTO companies(name, created_at) VALUES ('Моя компанія', @now);", ("@now", DateTime.UtcNow.ToString("o")));
                Execute(connection, tx, "INSERT INTO stores(company_id, name, created_at) VALUES (1, 'Основний магазин', @now);", ("@now", DateTime.UtcNow.ToString("o")));
                Execute(connection, tx, "INSERT INTO warehouses(store_id, name, created_at) VALUES (1, 'Основний склад', @now);", ("@now", DateTime.UtcNow.ToString("o")));
                Execute(connection, tx, "INSERT INTO cash_registers(store_id, name, created_at) VALUES (1, 'Каса 1', @now);", ("@now", DateTime.UtcNow.ToString("o")));
            }

            // The hash is computed by PasswordHasher from a fixed initial password; role 1 and
            // is_super_admin mark the account as the super admin.
            if (ScalarLong(connection, tx, "SELECT COUNT(*) FROM users;") == 0)
            {
                // Перший запуск: єдиний адміністратор із фіксованим логіном "Адмін", з яким можна зайти і відразу змінити пароль.
                Execute(connection, tx,
                    "INSERT INTO users(login, password_hash, display_name, role_id, is_active, is_super_admin, created_at)\n                          VALUES ('Адмін', @hash, 'Адміністратор', 1, 1, 1, @now);",
                    ("@hash", NorvaFen.Security.PasswordHasher.Hash("0000")), ("@now", DateTime.UtcNow.ToString("o")));
            }

            // Єдиний стандартний 'admin' зі старих версій переводиться на новий логін; перейменованого адміністратора не чіпаємо.
            if (ScalarLong(connection, tx, "SELECT COUNT(*) FROM users;") == 1 &&
                ScalarLong(connection, tx, "SELECT COUNT(*) FROM users WHERE login='admin' AND display_name='Адміністратор';") == 1)
            {
                // Applies only when exactly one user exists and it is the old default account. On
                // a fresh file the account just created already has the new login, so this branch
                // is skipped and the super admin check finds one.
                Execute(connection, tx,
                    "UPDATE users SET login='Адмін', role_id=1, is_super_admin=1 WHERE login='admin';");
            }
            else if (ScalarLong(connection, tx, "SELECT COUNT(*) FROM users WHERE is_super_admin=1;") == 0)
            {
                // Якщо суперадміна немає, ним стає найстаріший користувач із роллю адміністратора.
                Execute(connection, tx, "UPDATE users SET is_super_admin=1, role_id=1 WHERE id=(SELECT id FROM users WHERE role_id=1 ORDER BY id LIMIT 1);");
            }
            // If no super admin exists and no user has role 1, the promotion subquery yields NULL,
            // no row is updated and the file stays without a super admin.
            tx.Commit();
        }

        private static void EnsureColumn(SqliteConnection connection, string tableName, string columnName, string declaration)
        {
            using (var cmd = connection.CreateCommand())
            {
                // table_info returns one row per column with its name in column 1; the match
                // ignores case, as SQLite column names do.
                cmd.CommandText = "PRAGMA table_info(" + tableName + ");";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase)) return;
            }
            // The reader is disposed before ALTER TABLE runs. The statement runs in autocommit
            // mode, outside any caller transaction.
            using var alter = connection.CreateCommand();
            alter.CommandText = "ALTER TABLE " + tableName + " ADD COLUMN " + columnName + " " + declaration + ";";
            alter.ExecuteNonQuery();
        }

        private static long ScalarLong(SqliteConnection connection, SqliteTransaction tx, string sql)
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            // Convert.ToInt64 turns a null scalar into 0, so a query that returns no row counts as
            // 0.
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        private static void Execute(SqliteConnection connection, SqliteTransaction tx, string sql, params (string Name, object? Value)[] values)
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            foreach (var value in values)
                cmd.Parameters.AddWithValue(value.Name, value.Value ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }
}
