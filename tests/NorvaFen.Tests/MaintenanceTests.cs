/*
 * Checks the maintenance tools on fresh test databases: the self-test and total QA suites, repair
 * of anomalous costs and extreme stock balances, system diagnostics, the support bundle and the
 * release gate. Exec and Scalar each open their own connection through Database.OpenConnection.
 * This lets tests plant bad rows with plain SQL and read values back without the repositories.
 * Both repair tests also check that a backup file is written, and the cost test opens the
 * backed-up database read-only to show it still holds the value from before the repair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;
using static NorvaFen.Tests.DashboardTests;

namespace NorvaFen.Tests
{
    public class MaintenanceTests
    {
        /// <summary>
        /// Runs SQL that returns no rows; Microsoft.Data.Sqlite runs every statement in the text,
        /// so one call can carry several statements separated by semicolons.
        /// </summary>
        private static void Exec(string sql)
        {
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the first column of the first row as a decimal, whether SQLite hands it back as
        /// text, integer or real.
        /// </summary>
        private static decimal Scalar(string sql)
        {
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return Convert.ToDecimal(command.ExecuteScalar());
        }

        /// <summary>
        /// The assertion message lists each failing case with its details, and the count holds the
        /// suite at 17 cases.
        /// </summary>
        [Fact]
        public void SelfTestPassesEveryCase()
        {
            using var data = new TestData();
            SelfTestReport report = new SelfTestService().Run(Path.Combine(data.Directory, "reports"));
            string failed = string.Join(Environment.NewLine, report.Cases.Where(x => !x.Passed).Select(x => x.Name + " · " + x.Details));
            Assert.True(report.Passed, failed);
            Assert.Equal(17, report.Cases.Count);
        }

        [Fact]
        public void AnomalousCostIsFoundPreviewedAndRepairedAfterBackup()
        {
            using var data = new TestData();
            // The automated test context stays active for the whole test and is disposed when the
            // test ends.
            using var automated = Database.UseAutomatedTestDatabaseForCurrentContext(AppPaths.DatabasePath);
            long broken = NewProduct("50001", 10m, 20m);
            PostPurchase(broken, 5m, 10m);
            long atFloor = NewProduct("50002", 10m, 20m);
            PostPurchase(atFloor, 5m, 10m);
            // The rule: above 1000 and more than ten times the retail price. 1000 itself is not anomalous.
            Exec("UPDATE products SET purchase_price='25000' WHERE id=" + broken + "; UPDATE products SET purchase_price='1000' WHERE id=" + atFloor + ";");

            var service = new CostIntegrityRepairService();
            CostRepairAnalysis analysis = service.Analyze();
            Assert.Equal(1, analysis.ProductsToRepair);
            CostRepairPreviewRow row = analysis.PreviewRows.Single();
            Assert.Equal(broken, row.ProductId);
            Assert.Equal(25000m, row.CurrentCost);
            // The suggested cost of 10 matches the unit cost of the posted purchase.
            Assert.Equal(10m, row.SuggestedCost);

            CostRepairResult result = service.Repair(1);
            Assert.True(result.SalesHistoryVerified);
            Assert.Equal(10m, Scalar("SELECT purchase_price FROM products WHERE id=" + broken));
            // The value exactly at the threshold is left untouched by the repair.
            Assert.Equal(1000m, Scalar("SELECT purchase_price FROM products WHERE id=" + atFloor));
            Assert.False(service.Analyze().HasRepairableValues);

            // The backup was taken before the change: it still holds the anomalous cost.
            string copy = Path.Combine(data.Directory, "from-backup.db");
            // The backup is a zip holding retailpos.db; the file is extracted to its own path so
            // that reading it does not touch the live database.
            using (ZipArchive zip = ZipFile.OpenRead(result.Backup.FilePath)) zip.GetEntry("retailpos.db").ExtractToFile(copy);
            // The file is opened read-only with pooling off, so no pooled connection keeps holding
            // it after disposal.
            using (var connection = new SqliteConnection("Data Source=" + copy + ";Mode=ReadOnly;Pooling=False"))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT purchase_price FROM products WHERE id=" + broken;
                Assert.Equal(25000m, Convert.ToDecimal(command.ExecuteScalar()));
            }
        }

        [Fact]
        public void ExtremeStockBalancesAreCappedAfterBackup()
        {
            using var data = new TestData();
            long huge = NewProduct("60001", 10m, 20m);
            long negative = NewProduct("60002", 10m, 20m);
            long normal = NewProduct("60003", 10m, 20m);
            // Three adjustments are written straight into stock_movements: a very large positive
            // quantity, -50000, and 999.
            Exec("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at) VALUES"
                + "(" + huge + ",1,'Adjustment','3255649054955790','10','Test',NULL,1,'2025-01-01T00:00:00Z'),"
                + "(" + negative + ",1,'Adjustment','-50000','10','Test',NULL,1,'2025-01-01T00:00:00Z'),"
                + "(" + normal + ",1,'Adjustment','999','10','Test',NULL,1,'2025-01-01T00:00:00Z');");

            var repair = new DataRepairService();
            // Only the first two count as extreme; 999 is within range.
            Assert.Equal(2, repair.CountExtremeStockBalances());
            StockRepairResult result = repair.CapExtremeStockBalances(1);
            Assert.Equal(2, result.CorrectedProducts);
            Assert.True(File.Exists(result.Backup.FilePath));
            // After capping, the summed movements give 999 for the huge balance and -999 for
            // -50000, while the product already at 999 is unchanged.
            Assert.Equal(999m, Scalar("SELECT SUM(CAST(quantity AS REAL)) FROM stock_movements WHERE product_id=" + huge));
            Assert.Equal(-999m, Scalar("SELECT SUM(CAST(quantity AS REAL)) FROM stock_movements WHERE product_id=" + negative));
            Assert.Equal(999m, Scalar("SELECT SUM(CAST(quantity AS REAL)) FROM stock_movements WHERE product_id=" + normal));
            Assert.Equal(0, repair.CountExtremeStockBalances());
        }

        [Fact]
        public void SystemDiagnosticsPassOnAHealthyDatabaseAndFailOnABrokenReference()
        {
            using var data = new TestData();
            var service = new SystemDiagnosticsService();
            // With all three flags on, a healthy database must give no failures and a report file.
            SystemDiagnosticsReport healthy = service.Run(true, true, true);
            Assert.Equal(0, healthy.FailureCount);
            Assert.True(File.Exists(healthy.ReportPath));

            // foreign_keys is a setting of this connection only, so turning it off here lets a
            // barcode row point at a product id that does not exist.
            Exec("PRAGMA foreign_keys=OFF; INSERT INTO product_barcodes(product_id,barcode) VALUES(999999,'2000000000015');");
            // The dangling barcode must show as FAIL under the DATABASE check; this run has the
            // second and third flags off.
            SystemDiagnosticsReport broken = service.Run(true, false, false);
            Assert.Equal("FAIL", broken.Checks.Single(x => x.Code == "DATABASE").SeverityText);
            Assert.False(broken.IsHealthy);
        }

        [Fact]
        public void SupportBundleOpensAndHoldsNoSecretFromSettings()
        {
            using var data = new TestData();
            var checkBox = new CheckBoxSettingsService();
            // The cashier login is an ordinary setting and is expected in the bundle, while the
            // four values saved through SaveSecrets must appear in no entry.
            checkBox.Save(new CheckBoxSettings { Enabled = true, CashierLogin = "kasyr-7" });
            var secrets = new CheckBoxSecrets { CashierPassword = "Parol-Kasyra-913", CashierPinCode = "5829461", LicenseKey = "LIC-7f3a9c2e", AccessKey = "ACC-91b4d6" };
            checkBox.SaveSecrets(secrets);

            string path = new DiagnosticsService().CreateSupportBundle();
            using ZipArchive zip = ZipFile.OpenRead(path);
            var names = zip.Entries.Select(x => x.FullName).ToList();
            Assert.Contains("diagnostics.txt", names);
            Assert.Contains("system-health.txt", names);
            Assert.Contains("settings/checkbox-settings.ini", names);
            // Every entry is read as text and joined, so one search covers the whole bundle.
            string text = string.Concat(zip.Entries.Select(x => { using var reader = new StreamReader(x.Open()); return reader.ReadToEnd(); }));
            Assert.Contains("kasyr-7", text);
            foreach (string secret in new[] { secrets.CashierPassword, secrets.CashierPinCode, secrets.LicenseKey, secrets.AccessKey })
                Assert.DoesNotContain(secret, text);
        }

        [Fact]
        public void ReleaseGatePassesItsChecksAndSavesTheReport()
        {
            using var data = new TestData();
            ReleaseCandidateReport report = new ReleaseCandidateService().Run();
            // Seven checks run; only the four named here are required to pass, and the others are
            // not asserted.
            Assert.Equal(7, report.Checks.Count);
            foreach (string code in new[] { "VERSION", "LAYOUT", "SELFTEST", "FISCAL" })
                Assert.Equal("PASS", report.Checks.Single(x => x.Code == code).SeverityText);
            Assert.True(File.Exists(report.ReportPath));
        }

        [Fact]
        public void TotalQaPassesEveryCase()
        {
            using var data = new TestData();
            TotalQaReport report = new TotalQaService().Run(Path.Combine(data.Directory, "reports"));
            // The assertion message lists each failing case with its details, as in the self-test.
            Assert.True(report.Passed, string.Join(Environment.NewLine, report.Cases.Where(x => !x.Passed).Select(x => x.Name + " · " + x.Details)));
        }
    }
}
