/*
 * Moves a transfer package between two separate temporary data folders. A package made after one
 * ordinary sale carries its product and revenue into an empty folder. A package made after a
 * second sale, posted with PostSale's third flag set, is refused with a message containing
 * "фіскальні" and adds nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    public class TransferPackageTests
    {
        [Fact]
        public void PackageCarriesSalesAndProductsAndQueuedReceiptBlocksImport()
        {
            // The package folder sits outside both TestData folders, so the zip files survive when
            // the first folder is disposed.
            string packages = Path.Combine(Path.GetTempPath(), "norvafen-tests", "packages-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(packages);
            string clean = Path.Combine(packages, "clean.zip");
            string queued = Path.Combine(packages, "queued.zip");
            long productId;
            using (new TestData())
            {
                new CashRepository().OpenShift(1, 0m, 1);
                productId = new ProductRepository().Save(new Product { InternalCode = "70001", Name = "Пакетний товар", UnitName = "шт", PurchasePrice = 5m, RetailPrice = 9m, IsActive = true }, 1, "Test");
                new SaleRepository().PostSale(NewSale(productId), 1, false, false);
                new TransferPackageService().CreatePackage(clean);
                new SaleRepository().PostSale(NewSale(productId), 1, true, false);
                // queued.zip is built after the second sale, so it holds both sales, while
                // clean.zip holds only the first.
                new TransferPackageService().CreatePackage(queued);
            }

            // A second, empty folder acts as the receiver, and it is checked by the productId from
            // the sender.
            using (new TestData())
            {
                var error = Assert.Throws<InvalidOperationException>(() => new TransferPackageService().ImportPackage(queued));
                Assert.Contains("фіскальні", error.Message);
                // The refused import left no product behind.
                Assert.Null(new ProductRepository().GetById(productId));

                new TransferPackageService().ImportPackage(clean);
                Assert.Equal("Пакетний товар", new ProductRepository().GetById(productId).Name);
                // 9 is the single sale in clean.zip, quantity 1 × unit price 9.
                Assert.Equal(9m, new SaleRepository().TodayRevenue());
            }
            Directory.Delete(packages, true);
        }

        /// <summary>
        /// Builds a one-line sale of quantity 1 at 9, paid fully with 9 in cash, for warehouse 1
        /// and register 1.
        /// </summary>
        private static Sale NewSale(long productId)
        {
            return new Sale
            {
                WarehouseId = 1,
                CashRegisterId = 1,
                Items = new List<SaleItem> { new SaleItem { ProductId = productId, InternalCode = "70001", ProductName = "Пакетний товар", UnitName = "шт", Quantity = 1, UnitPrice = 9m } },
                Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = 9m } }
            };
        }
    }
}
