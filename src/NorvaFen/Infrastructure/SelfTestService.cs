/*
 * Runs an ordered regression suite of seventeen named cases against a fresh temporary SQLite
 * database and returns a report of pass/fail results with timings. Run switches the database
 * context to a file under a random temp folder, and each case runs through RunCase, which turns
 * any exception into a failed result so the remaining cases still run. The cases are not
 * independent: ids held in shared locals, and the stock, cash and settings each case leaves
 * behind, feed later cases, so reordering or removing a case changes what later ones see. The
 * helpers query the current database with one connection per call, and the finally block writes a
 * text report and removes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Automated regression suite for the destructive and cross-module business paths.
    /// Important isolation rule: this suite swaps the process database path in memory to a temporary SQLite file.
    /// Production retailpos.db is never opened.  Fiscal hardware is not used; no live connection methods are invoked.
    /// </summary>
    public sealed class SelfTestService
    {
        /// <summary>
        /// Passing null makes SaveReport fall back to the application's export directory.
        /// </summary>
        public SelfTestReport Run() => Run(null);

        /// <summary>
        /// Exceptions inside a case are recorded by RunCase. Only exceptions raised outside any
        /// case, such as while entering the database context, reach the catch below, where they are
        /// logged as a single FATAL entry. A failing case is reported through Cases, not thrown.
        /// </summary>
        public SelfTestReport Run(string reportDirectory)
        {
            // StartedAt and FinishedAt both use local time. The version falls back to "unknown"
            // when the assembly reports none.
            var report = new SelfTestReport
            {
                StartedAt = DateTime.Now,
                ApplicationVersion = typeof(SelfTestService).Assembly.GetName().Version?.ToString() ?? "unknown"
            };

            // A new GUID in "N" format (32 hex digits, no dashes) gives each run its own folder,
            // so separate or leftover runs never share a database file.
            string root = Path.Combine(Path.GetTempPath(), "NorvaFen-SelfTest-" + Guid.NewGuid().ToString("N"));
            string databasePath = Path.Combine(root, "selftest.db");
            Directory.CreateDirectory(root);

            try
            {
                // Every Database.OpenConnection call made inside this block, including those in
                // repositories and in the helpers below, targets databasePath until the returned
                // scope is disposed at the end of the block.
                using (Database.UseAutomatedTestDatabaseForCurrentContext(databasePath))
                {
                    RunCase(report, "01 · Чиста ініціалізація та повторна міграція", () =>
                    {
                        // On an empty file, the first Initialize creates and seeds the schema. The
                        // second must change nothing, which the exact counts below check: one
                        // company and no outbox events.
                        Database.Initialize();
                        Database.Initialize(); // idempotency / second migration run
                        report.SchemaVersion = ScalarText("SELECT value FROM app_meta WHERE key='schema_version';");
                        // The expected version is an exact string, so a migration that changes the
                        // stored schema_version makes this case fail until the literal matches.
                        Require(report.SchemaVersion == "0.21.3", "Очікувалася schema_version 0.21.3, отримано " + report.SchemaVersion + ".");
                        Require(ScalarLong("SELECT COUNT(*) FROM companies;") == 1, "Seed компанії не створено рівно один раз.");
                        Require(ScalarLong("SELECT COUNT(*) FROM users WHERE is_super_admin=1;") >= 1, "Немає Головного Адміна після seed.");
                        Require(ScalarText("SELECT value FROM app_meta WHERE key='sync_protocol_version';") == "1", "Sync protocol version не 1.");
                        // Seeding must not enqueue sync events, so the outbox starts empty before
                        // any business case runs.
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox;") == 0, "Міграція/seed не повинні створювати Cloud Outbox events.");
                    });

                    RunCase(report, "02 · SQLite integrity / FK / WAL", () =>
                    {
                        // integrity_check yields the single row "ok" when it finds no problems;
                        // otherwise its first problem description is what gets compared.
                        Require(ScalarText("PRAGMA integrity_check;") == "ok", "integrity_check повернув не ok.");
                        Require(ScalarLong("SELECT COUNT(*) FROM pragma_foreign_key_check;") == 0, "foreign_key_check знайшов порушення.");
                        // The mode is compared case-insensitively. The WAL and SHM files this mode
                        // creates are why TryDeleteDirectory clears connection pools before
                        // deleting.
                        string mode = ScalarText("PRAGMA journal_mode;");
                        Require(string.Equals(mode, "wal", StringComparison.OrdinalIgnoreCase), "journal_mode не WAL: " + mode);
                    });

                    // TestPermissions works on in-memory User objects only and does not touch the
                    // database.
                    RunCase(report, "03 · Політика прав Admin / Guest / Custom", TestPermissions);

                    // Earlier cases write these ids and later cases read them. If the case that
                    // sets one fails, it stays 0 and the dependent cases fail with their own
                    // messages instead of being skipped.
                    long productId = 0;
                    long purchaseSessionId = 0;
                    long cashSaleId = 0;
                    long customerId = 0;

                    // Stock trace for product 90001 in warehouse 1: posting the purchase of 10
                    // gives 10, unposting gives 0, and reposting gives 10 again. Case 05 continues
                    // from this balance.
                    RunCase(report, "04 · Товар + закупівля + проведення", () =>
                    {
                        var products = new ProductRepository();
                        var product = new Product
                        {
                            InternalCode = "90001",
                            Sku = "SELFTEST",
                            Name = "Self-test товар",
                            UnitName = "шт",
                            PurchasePrice = 10m,
                            RetailPrice = 20m,
                            MinimumPrice = 10m,
                            MinimumStock = 1m,
                            IsActive = true,
                            Barcodes = new List<string> { "2900000000011" }
                        };
                        productId = products.Save(product, 1, "SelfTest");
                        Require(productId > 0, "Товар не створено.");
                        // The exact barcode lookup must resolve the barcode saved with the product
                        // to the same id.
                        var byBarcode = products.GetByBarcodeExact("2900000000011");
                        Require(byBarcode != null && byBarcode.Id == productId, "Exact barcode lookup не повернув створений товар.");

                        var purchases = new PurchaseRepository();
                        long documentId = purchases.CreatePurchase(new Purchase
                        {
                            SupplierName = "Self-test supplier",
                            WarehouseId = 1,
                            DocumentNumber = "SELFTEST-1",
                            DocumentDate = DateTime.Today,
                            Comment = "Automated self-test"
                        }, 1);
                        // A purchase document has to exist before a draft session can be attached
                        // to it. The session is reloaded so its Items can be replaced on the
                        // stored object before saving.
                        purchaseSessionId = purchases.CreateDraftSession(documentId, 1);
                        var session = purchases.GetSessionById(purchaseSessionId);
                        session.Items = new List<PurchaseItem>
                        {
                            new PurchaseItem
                            {
                                ProductId = productId,
                                InternalCode = product.InternalCode,
                                ProductName = product.Name,
                                Sku = product.Sku,
                                UnitName = "шт",
                                Quantity = 10m,
                                UnitCost = 10m,
                                CurrentRetailPrice = 20m,
                                MarkupPercent = 100m,
                                RetailPrice = 20m,
                                Barcodes = new List<string> { "2900000000011" }
                            }
                        };
                        purchases.SaveDraftSession(session, 1);
                        // Posting moves the draft's 10 units at cost 10 into warehouse 1, which
                        // GetStock then reads as 10.
                        purchases.PostSession(purchaseSessionId, 1);
                        var posted = purchases.GetSessionById(purchaseSessionId);
                        Require(posted.Status == "Posted", "Сесія не стала Posted.");
                        Require(Math.Abs(GetStock(productId) - 10m) < 0.0001m, "Після закупівлі очікувався залишок 10.");
                        // Saving a posted session must throw InvalidOperationException or
                        // UnauthorizedAccessException. Any other exception type escapes
                        // ExpectFailure and fails the case with that exception's message.
                        ExpectFailure(() => purchases.SaveDraftSession(posted, 1), "Проведену сесію вдалося редагувати без розпроведення.");
                        // UnpostSession returns a backup descriptor, and its FilePath must point
                        // to a file that exists.
                        var unpostBackup = purchases.UnpostSession(purchaseSessionId, 1);
                        Require(unpostBackup != null && File.Exists(unpostBackup.FilePath), "PRE_UNPOST safety backup не створено в self-test sandbox.");
                        var unposted = purchases.GetSessionById(purchaseSessionId);
                        Require(unposted.Status == "Draft", "Після safe unpost сесія не повернулась у Draft.");
                        // Unposting reverses the 10 units, so the balance must be back to 0 within
                        // the 0.0001 tolerance, and the single draft item must be restored.
                        Require(Math.Abs(GetStock(productId)) < 0.0001m, "Safe unpost не відкотив склад 10 → 0.");
                        Require(unposted.Items.Count == 1, "Unpost не відновив draft item.");

                        // Round-trip the same session through the normal edit/repost path.
                        unposted.Comment = "Self-test після розпроведення";
                        // Saving the reverted draft and posting it again must bring stock back to
                        // 10. This shows that unposting leaves the session in a state the normal
                        // edit path accepts.
                        purchases.SaveDraftSession(unposted, 1);
                        purchases.PostSession(purchaseSessionId, 1);
                        Require(purchases.GetSessionById(purchaseSessionId).Status == "Posted", "Повторне проведення після редагування не спрацювало.");
                        Require(Math.Abs(GetStock(productId) - 10m) < 0.0001m, "Repost не відновив склад до 10.");
                    });

                    // Cash and stock trace: the shift opens with 100, and a cash sale of 2 × 20 =
                    // 40 makes the expected drawer balance 140 while stock falls from 10 to 8.
                    RunCase(report, "05 · Каса + продаж кількох одиниць", () =>
                    {
                        var cash = new CashRepository();
                        // The 100 passed here is the opening figure that the 140 and 120 balance
                        // checks build on.
                        Require(cash.OpenShift(1, 100m, 1) > 0, "Касову зміну не відкрито.");
                        var sale = new Sale
                        {
                            WarehouseId = 1,
                            CashRegisterId = 1,
                            Items = new List<SaleItem>
                            {
                                new SaleItem
                                {
                                    ProductId = productId,
                                    InternalCode = "90001",
                                    Barcode = "2900000000011",
                                    ProductName = "Self-test товар",
                                    UnitName = "шт",
                                    Quantity = 2,
                                    UnitPrice = 20m
                                }
                            },
                            Payments = new List<Payment>
                            {
                                new Payment { PaymentType = "Cash", Amount = 40m }
                            }
                        };
                        // The sale id is kept for case 06, which returns part of this sale. Every
                        // PostSale call in this suite passes the same two false flags.
                        cashSaleId = new SaleRepository().PostSale(sale, 1, false, false);
                        Require(cashSaleId > 0, "Продаж не проведено.");
                        // 10 − 2 = 8 units must remain in warehouse 1.
                        Require(Math.Abs(GetStock(productId) - 8m) < 0.0001m, "Продаж не зменшив склад 10 → 8.");
                        Require(Math.Abs(cash.GetExpectedBalance(1) - 140m) < 0.01m, "Очікувана готівка після продажу не 140 грн.");
                    });

                    // Trace: 1 of the 2 units is returned for 20 in cash, so stock goes from 8 to
                    // 9, expected cash goes from 140 to 120, and one unit stays returnable.
                    RunCase(report, "06 · Часткове повернення продажу", () =>
                    {
                        var returns = new ReturnRepository();
                        // Single() throws unless the sale has exactly one returnable line, which
                        // holds because case 05 sold one line. The returned item is reused with
                        // its Quantity cut to 1.
                        var item = returns.GetReturnableItems(cashSaleId).Single();
                        item.Quantity = 1m;
                        var saleReturn = new SaleReturn
                        {
                            SaleId = cashSaleId,
                            Items = new List<SaleReturnItem> { item },
                            Payments = new List<ReturnPayment>
                            {
                                new ReturnPayment { PaymentType = "Cash", Amount = 20m }
                            }
                        };
                        Require(returns.PostReturn(saleReturn, 1, false, false) > 0, "Повернення не проведено.");
                        Require(Math.Abs(GetStock(productId) - 9m) < 0.0001m, "Повернення не відновило склад 8 → 9.");
                        Require(Math.Abs(new CashRepository().GetExpectedBalance(1) - 120m) < 0.01m, "Очікувана готівка після повернення не 120 грн.");
                        var after = returns.GetReturnableItems(cashSaleId).Single();
                        // AvailableToReturn must equal 2 sold − 1 returned = 1, so the return
                        // bookkeeping is checked as well as stock and cash.
                        Require(Math.Abs(after.AvailableToReturn - 1m) < 0.0001m, "Невірна доступна кількість для повторного повернення.");
                    });

                    // A Debt payment puts the full 20 on the customer's account, and a 5 card
                    // payment then leaves 20 − 5 = 15. This sale also takes product stock from 9
                    // to 8.
                    RunCase(report, "07 · Продаж у борг + часткове погашення", () =>
                    {
                        var customers = new CustomerRepository();
                        customerId = customers.Save(new Customer
                        {
                            Name = "Self-test клієнт",
                            CreditAllowed = true,
                            CreditLimit = 1000m,
                            IsActive = true
                        }, 1);
                        var sale = new Sale
                        {
                            WarehouseId = 1,
                            CashRegisterId = 1,
                            CustomerId = customerId,
                            Items = new List<SaleItem>
                            {
                                new SaleItem
                                {
                                    ProductId = productId,
                                    InternalCode = "90001",
                                    ProductName = "Self-test товар",
                                    UnitName = "шт",
                                    Quantity = 1,
                                    UnitPrice = 20m
                                }
                            },
                            Payments = new List<Payment> { new Payment { PaymentType = "Debt", Amount = 20m } }
                        };
                        // The sale id is not kept, but case 11 counts this sale among the posted
                        // ones, and case 12 among the sale lines to repair.
                        new SaleRepository().PostSale(sale, 1, false, false);
                        Require(Math.Abs(customers.GetDebt(customerId) - 20m) < 0.01m, "Борг після credit sale не 20 грн.");
                        customers.RecordDebtPayment(customerId, 5m, "Card", "Self-test", 1);
                        Require(Math.Abs(customers.GetDebt(customerId) - 15m) < 0.01m, "Борг після погашення не 15 грн.");
                    });

                    // A category row is inserted in a write transaction and then rolled back. Both
                    // that row and any outbox row it would have produced must be gone, which holds
                    // only if outbox capture runs inside the same transaction.
                    RunCase(report, "08 · Transaction rollback", () =>
                    {
                        long before = ScalarLong("SELECT COUNT(*) FROM sync_outbox;");
                        using (var connection = Database.OpenConnection())
                        using (var transaction = Database.BeginWriteTransaction(connection))
                        using (var command = connection.CreateCommand())
                        {
                            // The command must be bound to the transaction before it executes, as
                            // in every raw write in this suite.
                            command.Transaction = transaction;
                            command.CommandText = "INSERT INTO product_categories(name) VALUES('SELFTEST_ROLLBACK');";
                            command.ExecuteNonQuery();
                            transaction.Rollback();
                        }
                        Require(ScalarLong("SELECT COUNT(*) FROM product_categories WHERE name='SELFTEST_ROLLBACK';") == 0,
                            "Rollback залишив запис у БД.");
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox;") == before,
                            "Rollback залишив Cloud Outbox event.");
                    });

                    // The workbook is written inside the temporary root, so the finally block
                    // removes it together with the database.
                    RunCase(report, "09 · Excel export + безпечний preview", () =>
                    {
                        string xlsx = Path.Combine(root, "products-selftest.xlsx");
                        var exporter = new ProductExcelService();
                        var exported = exporter.Export(xlsx);
                        // The file must exist and be non-empty, and the export must report at
                        // least the one product created in case 04.
                        Require(File.Exists(xlsx) && new FileInfo(xlsx).Length > 0, "XLSX не створено.");
                        Require(exported.ProductCount >= 1, "Excel export не містить тестового товару.");
                        // The preview re-reads the workbook just written, with false as the second
                        // argument. Errors may be null, which the message handles with an empty
                        // list so string.Join never receives null.
                        var preview = exporter.PreviewImport(xlsx, false);
                        Require(preview.Errors == null || preview.Errors.Count == 0,
                            "Preview власного export повернув помилки: " + string.Join("; ", preview.Errors ?? new List<string>()));
                        Require(preview.DataRowCount >= 1, "Preview не прочитав жодного товару.");
                    });

                    // Checks sync metadata. A product update must raise its revision and enqueue
                    // exactly one ProductUpdated event at that revision, and a hard DELETE of a
                    // customer must leave a tombstone and a CustomerDeleted event.
                    RunCase(report, "10 · Cloud identity / revision / tombstone / Outbox", () =>
                    {
                        // ScalarLong returns 0 when the query yields no row, so a missing identity
                        // row shows up as a failed revision comparison rather than an exception.
                        long firstRevision = ScalarLong("SELECT revision FROM sync_entity_identity WHERE entity_type='Product' AND local_id=" + productId + ";");
                        var products = new ProductRepository();
                        var product = products.GetById(productId);
                        // productId is still 0 here if case 04 failed, which is why the message
                        // points back to it.
                        Require(product != null, "Тестовий товар не знайдено. Спочатку перевірте результат case 04 · Товар + закупівля + проведення.");
                        product.Name = "Self-test товар updated";
                        products.Save(product, 1, "SelfTest");
                        long secondRevision = ScalarLong("SELECT revision FROM sync_entity_identity WHERE entity_type='Product' AND local_id=" + productId + ";");
                        Require(secondRevision > firstRevision, "Revision товару не збільшилась після UPDATE.");
                        // The global id is read as text and must parse as a GUID. It is then
                        // placed inside quotes in the outbox query below.
                        string globalId = ScalarText("SELECT global_id FROM sync_entity_identity WHERE entity_type='Product' AND local_id=" + productId + ";");
                        Guid parsed;
                        Require(Guid.TryParse(globalId, out parsed), "GlobalId товару не GUID.");

                        // The customer is inserted and deleted with raw SQL instead of a
                        // repository, so the tombstone and event checks pass only if identity and
                        // outbox rows are produced for direct table writes too.
                        long tombstoneCustomerId;
                        using (var connection = Database.OpenConnection())
                        using (var transaction = Database.BeginWriteTransaction(connection))
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // last_insert_rowid() in the same command text returns the new
                            // customer's id on this connection, and ExecuteScalar reads it from
                            // the SELECT's result.
                            command.CommandText = "INSERT INTO customers(name,phone,email,comment,discount_percent,credit_allowed,credit_limit,is_active,is_deleted,created_at,updated_at) VALUES('Tombstone','','','',0,1,NULL,1,0,@now,@now); SELECT last_insert_rowid();";
                            // Timestamps are stored as round-trip ("o") UTC strings, the same
                            // format used for every @now in this suite.
                            command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                            tombstoneCustomerId = Convert.ToInt64(command.ExecuteScalar());
                            transaction.Commit();
                        }
                        // The delete runs in its own committed transaction after the insert, so
                        // the tombstone check sees a row that was created and later deleted.
                        using (var connection = Database.OpenConnection())
                        using (var transaction = Database.BeginWriteTransaction(connection))
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "DELETE FROM customers WHERE id=@id;";
                            command.Parameters.AddWithValue("@id", tombstoneCustomerId);
                            command.ExecuteNonQuery();
                            transaction.Commit();
                        }
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_entity_identity WHERE entity_type='Customer' AND local_id=" + tombstoneCustomerId + " AND deleted_at IS NOT NULL;") == 1,
                            "DELETE не залишив tombstone.");
                        // Exactly one ProductUpdated row with the new revision is required. A
                        // duplicate event, or one carrying the earlier revision, fails this count.
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE event_type='ProductUpdated' AND entity_global_id='" + globalId + "' AND revision=" + secondRevision + ";") == 1,
                            "ProductUpdated не потрапив у atomic SyncOutbox.");
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE event_type='CustomerDeleted' AND entity_type='Customer';") >= 1,
                            "CustomerDeleted не потрапив у atomic SyncOutbox.");
                        // Every outbox row must carry contract version 1 and this contract name; a
                        // single row with any other value fails the case.
                        Require(ScalarLong("SELECT COUNT(*) FROM sync_outbox WHERE contract_version<>1 OR contract_name<>'norvafen.entity-change';") == 0,
                            "Outbox містить event з невідомою версією контракту.");
                        // Any exception thrown by ValidateLocalQueue fails the case through
                        // RunCase.
                        new SyncRepository().ValidateLocalQueue();
                    });

                    // The test database is copied with SQLite's online backup API, and the copy is
                    // reopened read-only. It must pass integrity_check and still hold at least the
                    // 2 posted sales from cases 05 and 07.
                    RunCase(report, "11 · SQLite backup round-trip", () =>
                    {
                        string copyPath = Path.Combine(root, "roundtrip.db");
                        using (var source = Database.OpenConnection())
                        using (var destination = new SqliteConnection("Data Source=" + copyPath + ";Cache=Private"))
                        {
                            destination.Open();
                            // BackupDatabase copies the source database into the destination
                            // connection while the source stays open.
                            source.BackupDatabase(destination);
                        }
                        // Mode=ReadOnly means the checks below cannot write to the copy.
                        using (var copy = new SqliteConnection("Data Source=" + copyPath + ";Mode=ReadOnly;Cache=Private"))
                        {
                            copy.Open();
                            using (var command = copy.CreateCommand())
                            {
                                command.CommandText = "PRAGMA integrity_check;";
                                Require(Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) == "ok", "Backup copy integrity_check не ok.");
                            }
                            using (var command = copy.CreateCommand())
                            {
                                command.CommandText = "SELECT COUNT(*) FROM sales WHERE status='Posted';";
                                Require(Convert.ToInt64(command.ExecuteScalar()) >= 2, "Backup copy втратила тестові продажі.");
                            }
                        }
                    });

                    // After the costs are corrupted, Analyze must flag the one product card, at
                    // least 2 sale lines (cases 05 and 07), at least 1 return line (case 06) and
                    // at least 1 price-history row. Repair must then restore cost 10 from the
                    // posted purchase while money totals and stock stay unchanged.
                    RunCase(report, "12 · Безпечне виправлення аномальної собівартості", () =>
                    {
                        // Financial records are intentionally snapshotted before synthetic corruption so
                        // that the test proves the repair leaves sale/return/payment totals untouched.
                        decimal salesBefore = ScalarDecimal("SELECT COALESCE(SUM(CAST(total_amount AS REAL)),0) FROM sales;");
                        decimal salesItemsBefore = ScalarDecimal("SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM sale_items;");
                        decimal paymentsBefore = ScalarDecimal("SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments;");
                        decimal stockBefore = GetStock(productId);

                        using (var connection = Database.OpenConnection())
                        using (var transaction = Database.BeginWriteTransaction(connection))
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            // Only cost columns and a new price-history row are written, with
                            // these literal values. Quantities, line totals and payments are left
                            // alone, which is what the before/after sums compare.
                            command.CommandText = @"
UPDATE products SET purchase_price='3255649054955790' WHERE id=@product;
UPDATE sale_items SET unit_cost='3255649054955790' WHERE product_id=@product;
UPDATE sale_return_items SET unit_cost='-72988071056.926' WHERE product_id=@product;
INSERT INTO product_price_history(product_id,purchase_price,retail_price,source_type,reference_id,changed_by,changed_at)
SELECT id,'-32746560874.738',retail_price,'SelfTestCorruption',NULL,1,@now FROM products WHERE id=@product;";
                            command.Parameters.AddWithValue("@product", productId);
                            command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                            command.ExecuteNonQuery();
                            transaction.Commit();
                        }

                        var repairService = new CostIntegrityRepairService();
                        var analysis = repairService.Analyze();
                        Require(analysis.ProductsToRepair == 1, "Preview не знайшов пошкоджену картку товару.");
                        // Two sale lines carry this product (cases 05 and 07) and one return line
                        // (case 06), hence the minimums of 2 and 1.
                        Require(analysis.SaleItemsToRepair >= 2, "Preview не знайшов пошкоджені знімки продажів.");
                        Require(analysis.ReturnItemsToRepair >= 1, "Preview не знайшов пошкоджений знімок повернення.");
                        Require(analysis.PriceHistoryRowsToRepair >= 1, "Preview не знайшов пошкоджену історію собівартості.");
                        // UnresolvedValues of 0 means every flagged value has a source to repair
                        // from; here that source is the purchase posted in case 04 at unit cost
                        // 10.
                        Require(analysis.UnresolvedValues == 0, "Для тестового товару не знайдено проведеної закупівлі-джерела.");

                        var repairResult = repairService.Repair(1);
                        // Repair(1) must return a backup whose file exists and must report that
                        // its own sales-history check passed.
                        Require(repairResult.Backup != null && File.Exists(repairResult.Backup.FilePath), "PRE_REPAIR backup не створено в self-test sandbox.");
                        Require(repairResult.SalesHistoryVerified, "Внутрішня звірка історії продажів не пройдена.");

                        // 10 is the unit cost posted in case 04. The product card, and every sale
                        // and return line for the product, must now carry that cost within 0.0001.
                        Require(Math.Abs(ScalarDecimal("SELECT purchase_price FROM products WHERE id=" + productId + ";") - 10m) < 0.0001m,
                            "Поточну собівартість не відновлено з закупівлі.");
                        Require(ScalarLong("SELECT COUNT(*) FROM sale_items WHERE product_id=" + productId + " AND ABS(CAST(unit_cost AS REAL)-10)>0.0001;") == 0,
                            "У продажах залишилася пошкоджена собівартість.");
                        Require(ScalarLong("SELECT COUNT(*) FROM sale_return_items WHERE product_id=" + productId + " AND ABS(CAST(unit_cost AS REAL)-10)>0.0001;") == 0,
                            "У поверненнях залишилася пошкоджена собівартість.");

                        // A second Analyze after Repair must find nothing left to repair.
                        var secondRun = repairService.Analyze();
                        Require(!secondRun.HasRepairableValues, "Повторний preview знову пропонує ті самі виправлення.");
                        Require(ScalarDecimal("SELECT COALESCE(SUM(CAST(total_amount AS REAL)),0) FROM sales;") == salesBefore,
                            "Виправлення змінило суми чеків.");
                        Require(ScalarDecimal("SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM sale_items;") == salesItemsBefore,
                            "Виправлення змінило суми рядків продажів.");
                        Require(ScalarDecimal("SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments;") == paymentsBefore,
                            "Виправлення змінило оплати.");
                        // Stock is compared exactly with the snapshot taken before the corruption,
                        // which is 8 at this point.
                        Require(GetStock(productId) == stockBefore, "Виправлення змінило залишок товару.");
                    });

                    // Trace: product 90002 gets a −5 import movement and 90003 a −2 sale movement.
                    // One draft inventory, counted as 2 and 0, must then bring stock to 2 and 0
                    // through new correction movements while both original movements remain.
                    RunCase(report, "13 · Аудит від’ємних залишків і контрольна інвентаризація", () =>
                    {
                        var products = new ProductRepository();
                        long importedProductId = products.Save(new Product
                        {
                            InternalCode = "90002",
                            Sku = "SELFTEST-NEG-IMPORT",
                            Name = "Self-test мінус з імпорту",
                            UnitName = "шт",
                            PurchasePrice = 5m,
                            RetailPrice = 9m,
                            MinimumPrice = 5m,
                            MinimumStock = 0m,
                            IsActive = true,
                            Barcodes = new List<string>()
                        }, 1, "SelfTest");
                        long saleProductId = products.Save(new Product
                        {
                            InternalCode = "90003",
                            Sku = "SELFTEST-NEG-SALE",
                            Name = "Self-test мінус від продажу",
                            UnitName = "шт",
                            PurchasePrice = 7m,
                            RetailPrice = 12m,
                            MinimumPrice = 7m,
                            MinimumStock = 0m,
                            IsActive = true,
                            Barcodes = new List<string>()
                        }, 1, "SelfTest");

                        // The movements are inserted directly so that the balances go negative
                        // without passing through the sale path or the negative-stock checks.
                        using (var connection = Database.OpenConnection())
                        using (var transaction = Database.BeginWriteTransaction(connection))
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = @"
INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@imported,1,'ClientShopSync','-5','5','ClientShopImport',NULL,1,@now);
INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@sale,1,'Sale','-2','7','SelfTest',NULL,1,@now);";
                            command.Parameters.AddWithValue("@imported", importedProductId);
                            command.Parameters.AddWithValue("@sale", saleProductId);
                            command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                            command.ExecuteNonQuery();
                            transaction.Commit();
                        }

                        var audit = new NegativeStockAuditService();
                        var auditReport = audit.Analyze();
                        // SingleOrDefault throws if the audit yields two rows for the same product
                        // and warehouse, so a duplicate row fails the case as well as a missing
                        // one.
                        var importedRow = auditReport.Rows.SingleOrDefault(x => x.ProductId == importedProductId && x.WarehouseId == 1);
                        var saleRow = auditReport.Rows.SingleOrDefault(x => x.ProductId == saleProductId && x.WarehouseId == 1);
                        // The cause must follow the movement that drove the balance negative:
                        // ClientShopSync maps to Import, and Sale maps to Sale.
                        Require(importedRow != null && importedRow.CauseCode == "Import" && importedRow.CurrentBalance == -5m,
                            "Аудит не класифікував від’ємний імпортований залишок.");
                        Require(saleRow != null && saleRow.CauseCode == "Sale" && saleRow.CurrentBalance == -2m,
                            "Аудит не класифікував продаж понад залишок.");
                        // ExportReport returns the path of the written file, and that file must
                        // exist.
                        Require(File.Exists(audit.ExportReport(auditReport)), "Read-only звіт від’ємних залишків не створено в self-test sandbox.");

                        // Both rows are in warehouse 1, so one draft holding 2 products is
                        // expected. Creating it must leave both balances at −5 and −2.
                        var drafts = audit.CreateInventoryDrafts(new[] { importedRow, saleRow }, 1);
                        Require(drafts.Count == 1 && drafts[0].IncludedProducts == 2, "Не створено одну цільову чернетку для двох позицій складу.");
                        Require(GetStock(importedProductId) == -5m && GetStock(saleProductId) == -2m, "Створення чернетки саме змінило залишок.");

                        var inventories = new InventoryRepository();
                        var inventory = inventories.GetInventory(drafts[0].InventoryId, null);
                        Require(inventory != null && inventory.Status == "Draft" && inventory.Items.Count == 2,
                            "Цільова інвентаризація має неправильний стан або склад позицій.");
                        // Draft items start with no actual quantity, so posting depends on the
                        // counts entered below.
                        Require(inventory.Items.All(x => !x.ActualQuantity.HasValue),
                            "Чернетка автоматично підставила фактичну кількість замість фізичного підрахунку.");
                        // Each item gets its count time, the expected quantity at that moment from
                        // GetExpectedAt, and the physical count: 2 for the imported product and 0
                        // for the other.
                        foreach (var item in inventory.Items)
                        {
                            DateTime countedAt = DateTime.Now;
                            item.CountedAt = countedAt;
                            item.ExpectedAtCount = inventories.GetExpectedAt(inventory.Id, item.ProductId, countedAt);
                            item.ActualQuantity = item.ProductId == importedProductId ? 2m : 0m;
                            inventories.SaveInventoryItem(inventory.Id, item);
                        }

                        // The backup is created before PostInventory is called, and its file must
                        // exist.
                        var backup = new BackupService().CreatePreNegativeStockAuditBackup();
                        Require(backup != null && File.Exists(backup.FilePath), "PRE_NEGATIVE_STOCK_AUDIT backup не створено в self-test sandbox.");
                        // Stock must move from −5 to 2 and from −2 to 0, while exactly one
                        // original ClientShopSync movement and one Sale movement remain. This
                        // shows the correction is added rather than rewriting history.
                        Require(inventories.PostInventory(inventory.Id, 1).CorrectedItems == 2, "Контрольна інвентаризація не створила два коригування.");
                        Require(GetStock(importedProductId) == 2m && GetStock(saleProductId) == 0m,
                            "Контрольна інвентаризація не встановила фізично пораховані залишки.");
                        Require(ScalarLong("SELECT COUNT(*) FROM stock_movements WHERE product_id=" + importedProductId + " AND movement_type='ClientShopSync';") == 1,
                            "Історичний імпортований рух було переписано.");
                        Require(ScalarLong("SELECT COUNT(*) FROM stock_movements WHERE product_id=" + saleProductId + " AND movement_type='Sale';") == 1,
                            "Історичний рух продажу було переписано.");
                        // After the correction, neither product may still appear in the audit
                        // rows.
                        Require(!audit.Analyze().Rows.Any(x => x.ProductId == importedProductId || x.ProductId == saleProductId),
                            "Після контрольної інвентаризації виправлені позиції залишилися в аудиті.");
                    });

                    // Trace for the controlled product, starting at 0: a Monitor sale takes it to
                    // −1, a confirmed Warn sale to −2, Block refuses and it stays at −2, an
                    // approved AdminOverride sale takes it to −3, and Block with a product
                    // exception to −4. The category product reaches −1 through the category
                    // exception. Five sales go below zero, matching the minimum of 5 in the
                    // incident and audit-log checks.
                    RunCase(report, "14 · Контроль продажу понад залишок", () =>
                    {
                        var products = new ProductRepository();
                        long categoryId = products.AddCategory("SELFTEST NEGATIVE CONTROL");
                        long controlledProductId = products.Save(new Product
                        {
                            InternalCode = "90004",
                            Sku = "SELFTEST-NEG-CONTROL",
                            Name = "Self-test контроль мінуса",
                            CategoryId = categoryId,
                            UnitName = "шт",
                            PurchasePrice = 1m,
                            RetailPrice = 3m,
                            MinimumPrice = 0m,
                            MinimumStock = 0m,
                            IsActive = true,
                            Barcodes = new List<string>()
                        }, 1, "SelfTest");
                        long categoryProductId = products.Save(new Product
                        {
                            InternalCode = "90005",
                            Sku = "SELFTEST-NEG-CATEGORY",
                            Name = "Self-test виняток групи",
                            CategoryId = categoryId,
                            UnitName = "шт",
                            PurchasePrice = 1m,
                            RetailPrice = 3m,
                            MinimumPrice = 0m,
                            MinimumStock = 0m,
                            IsActive = true,
                            Barcodes = new List<string>()
                        }, 1, "SelfTest");
                        long weightedProductId = products.Save(new Product
                        {
                            InternalCode = "90006",
                            Sku = "SELFTEST-NEG-DUP",
                            Name = "Self-test сумарна кількість",
                            CategoryId = null,
                            UnitName = "кг",
                            PurchasePrice = 1m,
                            RetailPrice = 3m,
                            MinimumPrice = 0m,
                            MinimumStock = 0m,
                            IsActive = true,
                            IsWeighted = true,
                            Barcodes = new List<string>()
                        }, 1, "SelfTest");

                        var control = new NegativeStockControlRepository();
                        var sales = new SaleRepository();
                        // Each call builds a fresh one-unit sale at 3, paid in cash, so the
                        // product id is the only thing that varies.
                        Func<long, Sale> makeSale = id => new Sale
                        {
                            WarehouseId = 1,
                            CashRegisterId = 1,
                            Items = new List<SaleItem>
                            {
                                new SaleItem
                                {
                                    ProductId = id,
                                    ProductName = "Self-test мінус",
                                    UnitName = "шт",
                                    Quantity = 1m,
                                    UnitPrice = 3m
                                }
                            },
                            Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = 3m } }
                        };

                        // Settings are saved to the database and stay in force for later calls and
                        // later cases. This case ends with the policy at Block and a category
                        // exception active.
                        control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Monitor, ShowCartForecast = true }, 1);
                        var monitoredSale = makeSale(controlledProductId);
                        sales.PostSale(monitoredSale, 1, false, false);
                        Require(GetStock(controlledProductId) == -1m, "Monitor не дозволив контрольований продаж.");
                        // Under Monitor the sale still posts, but its NegativeStockWarnings must
                        // hold exactly one entry for the single line.
                        Require(monitoredSale.NegativeStockWarnings.Count == 1, "Monitor не повернув попередження про мінус.");

                        control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Warn, ShowCartForecast = true }, 1);
                        // Warn must refuse an unconfirmed sale with an exception type
                        // ExpectFailure accepts. The same sale with SellerConfirmedWarning set
                        // then posts.
                        ExpectFailure(() => sales.PostSale(makeSale(controlledProductId), 1, false, false), "Warn дозволив продаж без підтвердження.");
                        sales.PostSale(makeSale(controlledProductId), 1, false, false, new NegativeStockAuthorization { SellerConfirmedWarning = true });
                        Require(GetStock(controlledProductId) == -2m, "Warn з підтвердженням не провів продаж.");

                        control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Block, ShowCartForecast = false }, 1);
                        ExpectFailure(() => sales.PostSale(makeSale(controlledProductId), 1, false, false), "Block пропустив продаж понад залишок.");
                        // Block must refuse before any movement is written, so the balance stays
                        // at −2.
                        Require(GetStock(controlledProductId) == -2m, "Заблокований продаж змінив склад.");

                        // One kilogram is added to the weighted product so that its stock starts
                        // at 1.
                        using (var connection = Database.OpenConnection())
                        using (var transaction = Database.BeginWriteTransaction(connection))
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = @"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@product,1,'SelfTest','1','1','SelfTest',NULL,1,@now);";
                            command.Parameters.AddWithValue("@product", weightedProductId);
                            command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                            command.ExecuteNonQuery();
                            transaction.Commit();
                        }

                        // Each 0.6 line alone fits within the stock of 1, but together they need
                        // 1.2. Block refuses only if quantities are summed per product across
                        // lines.
                        var duplicateLineSale = new Sale
                        {
                            WarehouseId = 1,
                            CashRegisterId = 1,
                            Items = new List<SaleItem>
                            {
                                new SaleItem
                                {
                                    ProductId = weightedProductId,
                                    ProductName = "Self-test сумарна кількість",
                                    UnitName = "кг",
                                    Quantity = 0.6m,
                                    UnitPrice = 3m
                                },
                                new SaleItem
                                {
                                    ProductId = weightedProductId,
                                    ProductName = "Self-test сумарна кількість",
                                    UnitName = "кг",
                                    Quantity = 0.6m,
                                    UnitPrice = 3m
                                }
                            },
                            Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = 3.6m } }
                        };
                        ExpectFailure(() => sales.PostSale(duplicateLineSale, 1, false, false), "Block не підсумував дубльовані рядки одного товару.");
                        // The refused sale must leave the added kilogram untouched.
                        Require(GetStock(weightedProductId) == 1m, "Заблокований дубльований чек змінив склад.");

                        control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.AdminOverride, ShowCartForecast = true }, 1);
                        // AdminOverride must refuse a sale without approval; passing
                        // ApprovedByUserId = 1 lets the same sale post.
                        ExpectFailure(() => sales.PostSale(makeSale(controlledProductId), 1, false, false), "AdminOverride пропустив продаж без адміністратора.");
                        sales.PostSale(makeSale(controlledProductId), 1, false, false, new NegativeStockAuthorization { ApprovedByUserId = 1 });
                        Require(GetStock(controlledProductId) == -3m, "PIN-підтвердження адміністратора не провело продаж.");

                        control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Block, ShowCartForecast = true }, 1);
                        // SaveException returns the exception's id, which is needed to deactivate
                        // it below. While it is active, the product sells under Block.
                        long productExceptionId = control.SaveException("Product", controlledProductId, "Self-test product exception", 1);
                        sales.PostSale(makeSale(controlledProductId), 1, false, false);
                        Require(GetStock(controlledProductId) == -4m, "Виняток товару не дозволив продаж у режимі Block.");
                        control.SetExceptionActive(productExceptionId, false, 1);
                        // Once the exception is deactivated, the same sale must be refused again.
                        ExpectFailure(() => sales.PostSale(makeSale(controlledProductId), 1, false, false), "Вимкнений виняток товару продовжив діяти.");

                        // The category exception covers categoryProductId through its CategoryId.
                        // That product never gets a product exception of its own.
                        control.SaveException("Category", categoryId, "Self-test category exception", 1);
                        sales.PostSale(makeSale(categoryProductId), 1, false, false);
                        Require(GetStock(categoryProductId) == -1m, "Виняток групи не дозволив продаж у режимі Block.");
                        // GetRecentIncidentCount is called with 7, and the count must include the
                        // five sales that went below zero in this case.
                        Require(control.GetRecentIncidentCount(7) >= 5, "Журнал не містить усі дозволені продажі понад залишок.");
                        Require(ScalarLong("SELECT COUNT(*) FROM audit_log WHERE action='SALE_NEGATIVE_STOCK_ALLOWED';") >= 5,
                            "Атомарний аудит дозволених мінусових продажів не створено.");
                    });

                    RunCase(report, "15 · Cross-module business audit", () =>
                    {
                        // The audit reads the temporary database file by path, with false passed
                        // as the second argument. Any reported issue fails the case, and the first
                        // three appear in the message.
                        var audit = new BusinessLogicAuditService().CheckDatabase(databasePath, false);
                        Require(audit.IsClean, "Business audit знайшов " + audit.Issues.Count + " аномалій: "
                            + string.Join(" | ", audit.Issues.Take(3).Select(x => x.ToString())));
                    });

                    // The device protocol helpers are checked against fixed vectors. The CRC of
                    // ASCII "abcde" must be 0xD6D2, the same value must come back from the wire
                    // bytes D2 D6, and building a packet must give exactly the expected byte
                    // array.
                    RunCase(report, "16 · MINI-T400 CRC wire-order regression", () =>
                    {
                        ushort crc = MiniT400ProtocolClient.ComputeCrc16(Encoding.ASCII.GetBytes("abcde"), 0, 5);
                        Require(crc == 0xD6D2, "CRC routine no longer matches the vendor Appendix 6 reference routine.");
                        // Low byte first: 0xD2 | (0xD6 << 8) = 0xD6D2, the value computed above.
                        Require(MiniT400ProtocolClient.DecodeWireCrc(0xD2, 0xD6) == crc, "MINI-T400 wire CRC must be decoded low-byte first (D2 D6 for abcde).");
                        byte[] packet = MiniT400ProtocolClient.BuildPacket(0x1B, Encoding.ASCII.GetBytes("V0"));
                        byte[] expected = { 0x1B, 0x02, 0x00, 0x56, 0x30, 0x7E, 0x7C };
                        // On a mismatch, the actual bytes are shown as dash-separated hex through
                        // BitConverter.ToString.
                        Require(packet.SequenceEqual(expected), "V0 packet does not match the byte sequence verified on MINI-T400ME 4101-9: " + BitConverter.ToString(packet));
                    });

                    // The static classification helpers run against fixed strings. Two hardware
                    // IDs must be recognized and a third rejected, a port name must be extracted
                    // from a friendly name, and one driver combination must be accepted while
                    // another, differing in INF name and last flag, must be rejected.
                    RunCase(report, "17 · MINI-T400 Windows driver discovery policy", () =>
                    {
                        Require(MiniT400WindowsDeviceService.IsSupportedHardwareId("USB\\VID_FFFF&PID_0033\\UniSystem"), "MINI-T400ME 4101-9 USB hardware ID is not recognized.");
                        Require(MiniT400WindowsDeviceService.IsSupportedHardwareId("USB\\VID_FFFF&PID_0005\\Legacy"), "Legacy MINI-TXX USB hardware ID is not recognized.");
                        Require(!MiniT400WindowsDeviceService.IsSupportedHardwareId("USB\\VID_1A86&PID_7523\\Other"), "Unrelated USB serial adapters must not be classified as MINI-T400ME.");
                        // "USB Serial Device (COM6)" must yield exactly "COM6", without the
                        // parentheses.
                        Require(MiniT400WindowsDeviceService.ExtractComPort("USB Serial Device (COM6)") == "COM6", "COM port parser did not extract COM6 from the Windows friendly name.");
                        Require(MiniT400WindowsDeviceService.IsTrustedInboxDriver("usbser", "usbser.inf", true, true), "Signed Microsoft usbser.inf must be accepted.");
                        Require(!MiniT400WindowsDeviceService.IsTrustedInboxDriver("usbser", "unsusb.inf", true, false), "Unsigned legacy INF must never be accepted by the connection wizard.");
                    });
                }
            }
            catch (Exception ex)
            {
                // This runs only when something outside RunCase throws. The full exception text,
                // including the stack trace, is kept here, whereas ordinary case failures keep
                // only the message.
                report.Cases.Add(new SelfTestCaseResult
                {
                    Name = "FATAL · Self-test runner",
                    Passed = false,
                    Details = ex.ToString()
                });
            }
            finally
            {
                // FinishedAt is set before saving, so the report file records an end time even
                // after a fatal error.
                report.FinishedAt = DateTime.Now;
                // If writing the report fails, ReportPath stays unset, but the returned report
                // still carries every case result.
                try { report.ReportPath = SaveReport(report, reportDirectory); }
                catch { /* report writing must not hide the test result */ }
                // Deletion runs after the database context block has been left.
                TryDeleteDirectory(root);
            }

            return report;
        }

        /// <summary>
        /// Admin has no permission set yet must hold the restore right, so Has grants Admin by
        /// role. Custom holds only "sales.discount" yet must also get "sales.view", so an action
        /// right has to imply view access to its module.
        /// </summary>
        private static void TestPermissions()
        {
            var admin = new User { Id = 1, RoleCode = "Admin", IsActive = true };
            var guest = new User { Id = 2, RoleCode = "Guest", IsActive = true, Permissions = PermissionKeys.GuestPermissions() };
            var custom = new User { Id = 3, RoleCode = "Custom", IsActive = true };
            custom.Permissions = new HashSet<string> { "sales.discount" };

            Require(PermissionService.Has(admin, "data.transfer_restore"), "Admin не має небезпечного права.");
            Require(!PermissionService.Has(guest, "sales.discount"), "Guest отримав право ручної знижки.");
            Require(!PermissionService.Has(guest, "data.transfer_restore"), "Guest отримав право restore.");
            Require(PermissionService.Has(custom, "sales.discount"), "Custom не отримав явно видане право.");
            Require(PermissionService.Has(custom, "sales.view"), "Action permission не відкрив module view.");
        }

        /// <summary>
        /// The balance is the sum of all movement quantities for the product in warehouse 1 only,
        /// and 0 when there are none. For example, +10 for a purchase, −2 for a sale and +1 for a
        /// return give 9.
        /// </summary>
        private static decimal GetStock(long productId)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Quantities are summed as REAL and returned as decimal, which is why many checks
                // compare within 0.0001.
                command.CommandText = "SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=@id AND warehouse_id=1;";
                command.Parameters.AddWithValue("@id", productId);
                return Convert.ToDecimal(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Each helper opens its own connection through Database.OpenConnection, so it sees what
        /// has been committed in the current test database. A query that returns no row converts to
        /// 0, while a SQL NULL value throws.
        /// </summary>
        private static long ScalarLong(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A missing row and a SQL NULL both come back as an empty string, so a missing value fails
        /// the comparison instead of throwing.
        /// </summary>
        private static string ScalarText(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        /// <summary>
        /// A missing row converts to 0 but a SQL NULL throws, which is why the sum queries are
        /// wrapped in COALESCE.
        /// </summary>
        private static decimal ScalarDecimal(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToDecimal(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// One case is timed and exactly one result is appended for it. A failure keeps only
        /// ex.Message, so the Require text becomes the Details shown in the report.
        /// </summary>
        private static void RunCase(SelfTestReport report, string name, Action action)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                action();
                watch.Stop();
                report.Cases.Add(new SelfTestCaseResult { Name = name, Passed = true, DurationMs = watch.ElapsedMilliseconds, Details = "OK" });
            }
            catch (Exception ex)
            {
                watch.Stop();
                report.Cases.Add(new SelfTestCaseResult { Name = name, Passed = false, DurationMs = watch.ElapsedMilliseconds, Details = ex.Message });
            }
        }

        /// <summary>
        /// Only InvalidOperationException and UnauthorizedAccessException count as the expected
        /// refusal. Other exception types pass through unchanged, and a call that returns normally
        /// throws with the supplied message.
        /// </summary>
        private static void ExpectFailure(Action action, string messageIfSucceeded)
        {
            try
            {
                action();
            }
            catch (InvalidOperationException)
            {
                return; // expected path
            }
            catch (UnauthorizedAccessException)
            {
                return; // expected path
            }
            throw new InvalidOperationException(messageIfSucceeded);
        }

        /// <summary>
        /// Every check throws InvalidOperationException, which RunCase catches and records as a
        /// failure.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// The report is written as UTF-8 plain text without a byte-order mark, named by local time
        /// to the second. It goes in the given directory, or in the export directory when none is
        /// given.
        /// </summary>
        private static string SaveReport(SelfTestReport report, string reportDirectory)
        {
            string directory = string.IsNullOrWhiteSpace(reportDirectory) ? AppPaths.ExportDirectory : Path.GetFullPath(reportDirectory);
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "self-test-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            var builder = new StringBuilder();
            builder.AppendLine("NorvaFen Automated Self-Test / Regression Suite");
            builder.AppendLine("Started: " + report.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine("Finished: " + report.FinishedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine("Application: " + report.ApplicationVersion);
            builder.AppendLine("Schema: " + (report.SchemaVersion ?? "unknown"));
            builder.AppendLine(report.ToDisplayText());
            builder.AppendLine("Isolation: temporary SQLite only; working retailpos.db and fiscal hardware were not used.");
            builder.AppendLine();
            foreach (var item in report.Cases)
            {
                builder.AppendLine((item.Passed ? "[PASS] " : "[FAIL] ") + item.Name + " · " + item.DurationMs + " ms");
                // Details of "OK" are omitted. Other details have their newlines replaced so that
                // multi-line text, such as a fatal stack trace, stays on one indented line.
                if (!string.IsNullOrWhiteSpace(item.Details) && item.Details != "OK")
                    builder.AppendLine("       " + item.Details.Replace(Environment.NewLine, " "));
            }
            File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// ClearAllPools clears every pooled SQLite connection in the process, not only those for
        /// this temp database. Any error from clearing or deleting is swallowed, in which case the
        /// folder may stay on disk.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                // Ensure no pooled SQLite handles keep the WAL/SHM files locked.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // The recursive delete removes the database, its WAL and SHM files, and any
                // exported or backup files created under root.
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
            catch
            {
                // Windows may briefly keep a SQLite handle alive. The temporary path is randomized and outside production AppData.
            }
        }
    }
}
