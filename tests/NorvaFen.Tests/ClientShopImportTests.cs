/*
 * Tests the ClientShopImportService on a real Firebird backup. The test links a system Firebird
 * into the folder layout the service expects and builds a small source database with known goods,
 * barcodes, contacts, sales, payments and stock. It backs that database up with gbak and deletes
 * the source, so only the backup remains. The import is checked for its preview counts, the
 * records it creates, barcodes, units, stock and debt. A second run must add nothing, and a text
 * file named as a backup must be refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    // Client-Shop import through the real Firebird 3 of Debian (firebird3.0-utils, firebird3.0-server-core).
    // The data folder's Tools/Firebird25 is laid out as the service expects its own Firebird:
    // gbak.exe and fbclient.dll point at the system gbak and libfbclient, so the restore and the open run embedded.
    public class ClientShopImportTests
    {
        /// <summary>
        /// Finds the first /usr/lib subfolder holding firebird/3.0 with its engine plugin; the test
        /// fails with an install hint when that folder or /usr/bin/gbak is missing.
        /// </summary>
        private static string FirebirdRoot()
        {
            string root = Directory.GetDirectories("/usr/lib")
                .Select(x => Path.Combine(x, "firebird", "3.0"))
                .FirstOrDefault(x => File.Exists(Path.Combine(x, "plugins", "libEngine12.so")));
            Assert.True(root != null && File.Exists("/usr/bin/gbak"), "Firebird 3 не встановлено (firebird3.0-utils, firebird3.0-server-core).");
            return root;
        }

        /// <summary>
        /// Makes or replaces a symbolic link with ln -sf and waits for it to finish.
        /// </summary>
        private static void Link(string target, string path)
        {
            using var p = Process.Start(new ProcessStartInfo("ln", "-sf \"" + target + "\" \"" + path + "\"") { UseShellExecute = false });
            p.WaitForExit();
        }

        /// <summary>
        /// Creates the plugins and intl subfolders, then links the config, message and plugin files
        /// from the system Firebird into the folder the service uses.
        /// </summary>
        private static void LayOutFirebird()
        {
            string root = FirebirdRoot();
            string tools = AppPaths.ClientShopFirebirdDirectory;
            Directory.CreateDirectory(Path.Combine(tools, "plugins"));
            Directory.CreateDirectory(Path.Combine(tools, "intl"));
            Link("/usr/bin/gbak", Path.Combine(tools, "gbak.exe"));
            Link(Path.Combine(root, "lib", "libfbclient.so.2"), Path.Combine(tools, "fbclient.dll"));
            foreach (string name in new[] { "firebird.conf", "plugins.conf", "firebird.msg" }) Link(Path.Combine(root, name), Path.Combine(tools, name));
            foreach (string file in Directory.GetFiles(Path.Combine(root, "plugins"))) Link(file, Path.Combine(tools, "plugins", Path.GetFileName(file)));
            // intl is copied: gbak run with FIREBIRD=<tools> does not find WIN1251 through symlinked intl files.
            foreach (string file in Directory.GetFiles(Path.Combine(root, "intl"))) File.Copy(file, Path.Combine(tools, "intl", Path.GetFileName(file)), true);
        }

        private static void Exec(FbConnection fb, string sql, params object[] values)
        {
            using var cmd = new FbCommand(sql, fb);
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
            cmd.ExecuteNonQuery();
        }

        // A small Client-Shop database with the tables and columns the service reads, backed up with gbak.
        private static string MakeClientShopBackup(string folder)
        {
            string fdb = Path.Combine(folder, "source.fdb");
            string fbk = Path.Combine(folder, "clientshop.fbk");
            // Embedded server with the laid-out client library, the WIN1251 charset and pooling
            // off, so disposing the connection does not leave the file held by a pool.
            var cs = new FbConnectionStringBuilder
            {
                Database = fdb, UserID = "SYSDBA", Password = "masterkey", Charset = "WIN1251", Dialect = 3, Pooling = false,
                ServerType = FbServerType.Embedded, ClientLibrary = Path.Combine(AppPaths.ClientShopFirebirdDirectory, "fbclient.dll")
            }.ToString();
            // Page size 8192 with forced writes and overwrite on, so a leftover file is replaced.
            FbConnection.CreateDatabase(cs, 8192, true, true);
            using (var fb = new FbConnection(cs))
            {
                fb.Open();
                foreach (string ddl in new[]
                {
                    "CREATE TABLE DIR_UNITS(CODE INTEGER, NAME VARCHAR(40))",
                    "CREATE TABLE DIR_GOODS(CODE INTEGER, PARENT INTEGER, DELETED SMALLINT, NAME VARCHAR(200), ART VARCHAR(50), SCAN_ VARCHAR(50), PRICE_ NUMERIC(15,2), FIRSTPRICE NUMERIC(15,4), DATE0 TIMESTAMP, DATE1 TIMESTAMP, UNIT INTEGER, ISPATH SMALLINT)",
                    "CREATE TABLE DIR_GOODS_SCAN(CODE INTEGER, VALUE0 VARCHAR(50))",
                    "CREATE TABLE DIR_GOODS_PRICE(CODE INTEGER, DOC_ID INTEGER, DOC_CODE INTEGER, DATE0 TIMESTAMP, VALUE0 NUMERIC(15,2))",
                    "CREATE TABLE DIR_CONTRAGENTS(CODE INTEGER, DELETED SMALLINT, NAME VARCHAR(200), MANFIO VARCHAR(200), ADDRESS VARCHAR(200), PHONES VARCHAR(100), NOTE VARCHAR(200), EMAIL VARCHAR(100), INN VARCHAR(20), TIP SMALLINT, DATE0 TIMESTAMP, DATE1 TIMESTAMP, ISPATH SMALLINT)",
                    "CREATE TABLE DIR_PURCHASES(CODE INTEGER, CONTRAGENT INTEGER, DOCNUM VARCHAR(50), NOTE VARCHAR(200), DATE0 TIMESTAMP, DELETED SMALLINT, ISPATH SMALLINT)",
                    "CREATE TABLE DOC_SESSION(CODE INTEGER, PURCHASE INTEGER, DOC_DATE TIMESTAMP, COMMONFSUMMA NUMERIC(15,2), COMMONSUMMA NUMERIC(15,2), NOTE VARCHAR(200), DATE1 TIMESTAMP, DELETED SMALLINT, OPENED SMALLINT)",
                    "CREATE TABLE DOC_SESSION_TABLE(CODE INTEGER, LINE INTEGER, GOOD INTEGER, QUANTITY NUMERIC(15,3), FIRSTSUMMA NUMERIC(15,2), PRICE NUMERIC(15,2), SUMMA NUMERIC(15,2))",
                    "CREATE TABLE DOC_SALE(CODE INTEGER, DOC_DATE TIMESTAMP, COMMONSUMMA1 NUMERIC(15,2), COMMONSUMMA2 NUMERIC(15,2), COMMONDISCOUNT NUMERIC(15,2), MONEY NUMERIC(15,2), NONCASH NUMERIC(15,2), DEPOSITECONTRAGENT INTEGER, NOTE VARCHAR(200), DATE1 TIMESTAMP, DELETED SMALLINT, OPENED SMALLINT)",
                    "CREATE TABLE DOC_SALE_TABLE(CODE INTEGER, LINE INTEGER, GOOD INTEGER, QUANTITY NUMERIC(15,3), PRICE1 NUMERIC(15,2), PRICE2 NUMERIC(15,2), SUMMA1 NUMERIC(15,2), SUMMA2 NUMERIC(15,2), FIRSTSUMMA NUMERIC(15,2))",
                    "CREATE TABLE DOC_PAYS(DEPOSITECONTRAGENT INTEGER, SUMMA NUMERIC(15,2), DELETED SMALLINT, OPENED SMALLINT)",
                    "CREATE TABLE EXIST0(ACCOUNT INTEGER, SUBCONTO INTEGER, QUANTITY NUMERIC(15,3))"
                }) Exec(fb, ddl);
                var day = new DateTime(2025, 3, 10, 12, 0, 0);
                Exec(fb, "INSERT INTO DIR_UNITS VALUES(1,'штук')");
                Exec(fb, "INSERT INTO DIR_UNITS VALUES(2,'килограмм')");
                // Code 1 is a group row with ISPATH 1 that both goods use as parent; the preview
                // counts it as the single category.
                Exec(fb, "INSERT INTO DIR_GOODS VALUES(1,0,0,'Напої',NULL,NULL,0,0,@p0,@p0,0,1)", day);
                // Water carries one barcode in its own column and another in the scan table; both
                // must lead to it after import.
                Exec(fb, "INSERT INTO DIR_GOODS VALUES(10001,1,0,'Вода мінеральна','W-1','4820000000011',20,12,@p0,@p0,1,0)", day);
                // Sugar has an empty own barcode and unit 2, whose source name must become the
                // short kilogram unit.
                Exec(fb, "INSERT INTO DIR_GOODS VALUES(10002,1,0,'Цукор','S-2','',40,30,@p0,@p0,2,0)", day);
                Exec(fb, "INSERT INTO DIR_GOODS_SCAN VALUES(10001,'4820000000035')");
                Exec(fb, "INSERT INTO DIR_GOODS_SCAN VALUES(10002,'4820000000028')");
                // Contact 501 has type 1 and is expected as the supplier; 601 has type 2 and is
                // expected as the customer.
                Exec(fb, "INSERT INTO DIR_CONTRAGENTS VALUES(501,0,'ТОВ Джерело','Олег','Київ','0501112233','','','12345678',1,@p0,@p0,0)", day);
                Exec(fb, "INSERT INTO DIR_CONTRAGENTS VALUES(601,0,'Петренко','Іван Петренко','','0671112233','','','',2,@p0,@p0,0)", day);
                // Customer 601 took goods for 100 with 30 in cash and later paid 20: 50 stays owed.
                Exec(fb, "INSERT INTO DOC_SALE VALUES(1,@p0,100,100,0,30,0,601,'',@p0,0,1)", day);
                // The second sale is fully paid in cash with no customer, so it adds no debt.
                Exec(fb, "INSERT INTO DOC_SALE VALUES(2,@p0,40,40,0,40,0,0,'',@p0,0,1)", day.AddDays(1));
                Exec(fb, "INSERT INTO DOC_SALE_TABLE VALUES(1,1,10001,5,20,20,100,100,60)");
                Exec(fb, "INSERT INTO DOC_SALE_TABLE VALUES(2,1,10002,1,40,40,40,40,30)");
                Exec(fb, "INSERT INTO DOC_PAYS VALUES(601,20,0,1)");
                // Stock for 10001 comes in two rows, 5 + 3 = 8, and 10002 has 2.5; the import must
                // sum them.
                Exec(fb, "INSERT INTO EXIST0 VALUES(10,10001,5)");
                Exec(fb, "INSERT INTO EXIST0 VALUES(10,10001,3)");
                Exec(fb, "INSERT INTO EXIST0 VALUES(10,10002,2.5)");
            }
            // Clearing pools releases any embedded attachment before gbak reads the file.
            FbConnection.ClearAllPools();
            // gbak -b writes the backup; stderr is read to the end before waiting so a full pipe
            // can't block the process, and a nonzero exit fails the test with that text.
            using (var p = Process.Start(new ProcessStartInfo("/usr/bin/gbak", "-b -user SYSDBA -password masterkey \"" + fdb + "\" \"" + fbk + "\"") { UseShellExecute = false, RedirectStandardError = true }))
            {
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, error);
            }
            // Only the backup remains, so the import has to restore it itself.
            File.Delete(fdb);
            return fbk;
        }

        /// <summary>
        /// Convert.ToDecimal turns whatever numeric type the query returns into a decimal for exact
        /// comparison.
        /// </summary>
        private static decimal Scalar(string sql)
        {
            using var c = Database.OpenConnection();
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            return Convert.ToDecimal(cmd.ExecuteScalar());
        }

        [Fact]
        public void BackupIsAnalysedAndImportedOnceAndAgainWithoutChanges()
        {
            using var data = new TestData();
            LayOutFirebird();
            string backup = MakeClientShopBackup(data.Directory);
            var service = new ClientShopImportService();

            // Preview counts are two goods without the group row, one group, two barcodes, one
            // supplier, one customer, both sales and both stocked goods, plus 100 − 30 − 20 = 50
            // of customer debt.
            ClientShopImportPreview preview = service.Analyze(backup, null, "SYSDBA", "masterkey");
            Assert.Equal(2, preview.ProductCount);
            Assert.Equal(1, preview.CategoryCount);
            Assert.Equal(2, preview.BarcodeCount);
            Assert.Equal(1, preview.SupplierCount);
            Assert.Equal(1, preview.CustomerCount);
            Assert.Equal(2, preview.SaleCount);
            Assert.Equal(2, preview.ProductWithStockCount);
            Assert.Equal(50m, preview.TotalPositiveCustomerDebt);

            // Purchase history needs a licence (DemandPurchaseWrite); the rest is imported.
            var options = new ClientShopImportOptions { ImportPurchaseHistory = false };
            // Import returns a backup path that must exist on disk and creates two products, one
            // supplier and one customer.
            ClientShopImportResult first = service.Import(preview, options, 1, "SYSDBA", "masterkey");
            Assert.True(File.Exists(first.BackupPath));
            Assert.Equal(2, first.ProductsCreated);
            Assert.Equal(1, first.SuppliersCreated);
            Assert.Equal(1, first.CustomersCreated);

            var products = new ProductRepository();
            Product water = products.GetByBarcodeExact("4820000000035");
            Assert.Equal("Вода мінеральна", water.Name);
            // The own-column barcode leads to the same product as the scan-table one.
            Assert.Equal(water.Id, products.GetByBarcodeExact("4820000000011").Id);
            Product sugar = products.GetByBarcodeExact("4820000000028");
            Assert.Equal("кг", sugar.UnitName);
            // Stock movements sum to the source stock: 8 for water and 2.5 for sugar.
            Assert.Equal(8m, Scalar("SELECT SUM(CAST(quantity AS REAL)) FROM stock_movements WHERE product_id=" + water.Id));
            Assert.Equal(2.5m, Scalar("SELECT SUM(CAST(quantity AS REAL)) FROM stock_movements WHERE product_id=" + sugar.Id));
            Assert.Contains(new SupplierRepository().GetAll(), x => x.Name == "ТОВ Джерело");
            Customer customer = new CustomerRepository().Search("Іван Петренко").Single();
            // The customer is found by the contact's full name and owes the 50 from the source.
            Assert.Equal(50m, new CustomerRepository().GetDebt(customer.Id));

            // Row total over every table the import writes, including legacy_entity_map, taken as
            // a baseline before the second run.
            const string countRows = "SELECT (SELECT COUNT(*) FROM products)+(SELECT COUNT(*) FROM product_barcodes)+(SELECT COUNT(*) FROM suppliers)+(SELECT COUNT(*) FROM customers)+(SELECT COUNT(*) FROM stock_movements)+(SELECT COUNT(*) FROM customer_debt_transactions)+(SELECT COUNT(*) FROM legacy_entity_map)";
            decimal rows = Scalar(countRows);
            // A fresh preview and import of the same backup must create nothing and leave the row
            // total and the debt unchanged, so a repeated import duplicates neither data nor debt.
            ClientShopImportPreview again = service.Analyze(backup, null, "SYSDBA", "masterkey");
            ClientShopImportResult second = service.Import(again, options, 1, "SYSDBA", "masterkey");
            Assert.Equal(0, second.ProductsCreated + second.SuppliersCreated + second.CustomersCreated + second.BarcodesAdded + second.StockAdjusted + second.PriceHistoryImported);
            Assert.Equal(rows, Scalar(countRows));
            Assert.Equal(50m, new CustomerRepository().GetDebt(customer.Id));
        }

        [Fact]
        public void BackupThatIsNotFirebirdIsRefused()
        {
            using var data = new TestData();
            LayOutFirebird();
            string path = Path.Combine(data.Directory, "broken.fbk");
            // Plain text with a backup extension, so the restore by gbak fails.
            File.WriteAllText(path, "це не резервна копія Firebird");
            var ex = Assert.Throws<InvalidOperationException>(() => new ClientShopImportService().Analyze(path, null, "SYSDBA", "masterkey"));
            // The error message must start with the service's restore-failure text.
            Assert.StartsWith("Firebird не зміг відновити резервну копію Client-Shop.", ex.Message);
        }
    }
}
