/*
 * Checks the product catalogue: search by name, code and barcode, protection against deleting used
 * products, bulk price edits, and Excel export and import. NewProduct builds an unsaved product
 * with purchase 10, retail 20, minimum 10 and the given barcodes. Admin signs in the seeded
 * administrator for tests that need a real user id. Each test runs against its own TestData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    public class ProductTests
    {
        private static Product NewProduct(string code, string name, params string[] barcodes) => new Product
        {
            InternalCode = code, Name = name, UnitName = "шт", PurchasePrice = 10m, RetailPrice = 20m, MinimumPrice = 10m,
            IsActive = true, Barcodes = barcodes.ToList()
        };

        /// <summary>
        /// Signs in with the seeded administrator credentials and returns the User whose Id is
        /// passed as the acting user.
        /// </summary>
        private static User Admin() => new AuthRepository().Authenticate("Адмін", "0000");

        [Fact]
        public void ProductWithTwoBarcodesIsFoundByNameCodeAndEachBarcode()
        {
            using var data = new TestData();
            var products = new ProductRepository();
            long id = products.Save(NewProduct("10001", "Вода Моршинська", "4820000000011", "4820000000028"), 1);
            products.Save(NewProduct("10002", "Хліб житній", "4820000000035"), 1);

            Assert.Equal(new[] { id }, products.Search("моршинська").Select(x => x.Id));
            // The spelling without the soft sign still finds the product, and a lowercase query
            // matches the capitalised name.
            Assert.Equal(new[] { id }, products.Search("моршинска").Select(x => x.Id));
            // Stock balance search matches by name as well.
            Assert.Equal(new[] { id }, new StockRepository().SearchBalances("вода").Select(x => x.ProductId));
            Assert.Equal(new[] { id }, products.Search("10001").Select(x => x.Id));
            foreach (var barcode in new[] { "4820000000011", "4820000000028" })
            {
                Assert.Equal(new[] { id }, products.Search(barcode).Select(x => x.Id));
                // Each barcode on its own resolves to the same product, both through Search and
                // through the exact lookup.
                Assert.Equal(id, products.GetByBarcodeOrCodeExact(barcode).Id);
            }
            Assert.Equal(id, products.GetByBarcodeOrCodeExact("10001").Id);
        }

        [Fact]
        public void ProductWithStockMovementsCannotBeDeleted()
        {
            using var data = new TestData();
            var admin = Admin();
            var products = new ProductRepository();
            long used = products.Save(NewProduct("10001", "Цукор"), admin.Id);
            var inventory = new InventoryRepository();
            // Posting an inventory that counted 3 units creates exactly one stock movement, and
            // that movement is what later blocks deletion.
            long inventoryId = inventory.CreateInventory(1, "Тест", admin.Id);
            var row = inventory.GetInventoryItemByProduct(inventoryId, used);
            row.ActualQuantity = 3m;
            row.CountedAt = DateTime.Now;
            inventory.SaveInventoryItem(inventoryId, row);
            inventory.PostInventory(inventoryId, admin.Id);
            Assert.Single(new StockRepository().GetMovements(used));
            long unused = products.Save(NewProduct("10002", "Сіль"), admin.Id);

            // The refusal comes from the database as a SqliteException and the product remains,
            // while the product with no movements is deleted.
            Assert.Throws<SqliteException>(() => products.Delete(used, admin.Id));
            Assert.NotNull(products.GetById(used));
            products.Delete(unused, admin.Id);
            Assert.Null(products.GetById(unused));
        }

        [Fact]
        public void BulkPriceChangePreviewsThenAppliesWithBackup()
        {
            using var data = new TestData();
            var admin = Admin();
            var products = new ProductRepository();
            long first = products.Save(NewProduct("10001", "Кава"), admin.Id);
            long second = products.Save(NewProduct("10002", "Чай"), admin.Id);
            var service = new ProductBulkEditService();
            var request = new ProductBulkEditRequest
            {
                ProductIds = new List<long> { first, second },
                RetailPriceOperation = BulkNumericOperation.IncreasePercent,
                RetailPriceValue = 10m
            };

            var preview = service.Preview(request);
            // IncreasePercent of 10 on a retail price of 20 gives 22 for both products, and the
            // preview leaves the stored price at 20.
            Assert.Equal(2, preview.Count(x => x.CatalogChanged && x.RetailAfter == 22m));
            Assert.Equal(20m, products.GetById(first).RetailPrice);

            // Apply takes the request together with its preview, writes a backup file, and stores
            // the new prices.
            var result = service.Apply(request, preview, admin);
            Assert.Equal(2, result.CatalogChangedCount);
            Assert.True(File.Exists(result.BackupFilePath));
            Assert.Equal(22m, products.GetById(first).RetailPrice);
            Assert.Equal(22m, products.GetById(second).RetailPrice);
        }

        [Fact]
        public void ExcelRoundTripIsUnchangedAndEditedRowsArePreviewedBeforeImport()
        {
            using var data = new TestData();
            var admin = Admin();
            var products = new ProductRepository();
            long categoryId = products.AddCategory("Напої");
            var water = NewProduct("10001", "Вода", "4820000000011", "4820000000028");
            water.CategoryId = categoryId;
            water.UnitName = "л";
            water.MinimumStock = 2m;
            long waterId = products.Save(water, admin.Id);
            // The bread reuses the water's first barcode, 4820000000011.
            products.Save(NewProduct("10002", "Хліб", "4820000000011"), admin.Id);
            var excel = new ProductExcelService();
            string path = Path.Combine(data.Directory, "products.xlsx");
            Assert.Equal(2, excel.Export(path).ProductCount);

            // Re-importing the untouched export changes nothing (0 created, 0 updated, 2
            // unchanged), yet a backup file is still written.
            var unchanged = excel.Import(path, admin.Id);
            Assert.Equal(new[] { 0, 0, 2 }, new[] { unchanged.Created, unchanged.Updated, unchanged.Unchanged });
            Assert.True(File.Exists(unchanged.BackupFilePath));

            using (var workbook = new XLWorkbook(path))
            {
                var sheet = workbook.Worksheet(1);
                // Row 2 renames the first product and puts 99 in column 8, while row 3 gets a word
                // in column 8 where a number is expected.
                sheet.Cell(2, 3).Value = "Вода мінеральна";
                sheet.Cell(2, 8).Value = 99;
                sheet.Cell(3, 8).Value = "двадцять";
                workbook.Save();
            }
            // The preview reports the bad number as a single error prefixed with its row and
            // counts one update. Import refuses the whole file while that error stands, so the
            // name stays unchanged.
            var preview = excel.PreviewImport(path);
            Assert.Equal(1, preview.ErrorCount);
            Assert.StartsWith("Рядок 3:", preview.Errors.Single());
            Assert.Equal(1, preview.Updated);
            Assert.Throws<InvalidOperationException>(() => excel.Import(path, admin.Id));
            Assert.Equal("Вода", products.GetById(waterId).Name);

            using (var workbook = new XLWorkbook(path))
            {
                // Putting a number back in row 3 clears the error, and import then updates only
                // the renamed row: 0 created, 1 updated, 1 unchanged.
                workbook.Worksheet(1).Cell(3, 8).Value = 20;
                workbook.Save();
            }
            var imported = excel.Import(path, admin.Id);
            Assert.Equal(new[] { 0, 1, 1 }, new[] { imported.Created, imported.Updated, imported.Unchanged });
            var saved = products.GetById(waterId);
            Assert.Equal("Вода мінеральна", saved.Name);
            Assert.Equal(20m, saved.RetailPrice);
        }
    }
}
