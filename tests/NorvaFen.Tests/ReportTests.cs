/*
 * Builds one day of shop activity through the real repositories and checks that ReportRepository's
 * figures match the documents posted. OpenShop posts a purchase, opens a cash shift, posts three
 * sales, a partial return, a write-off and two cash movements, then moves the cocoa sale's
 * timestamp back 40 days. Each test starts a fresh TestData and calls OpenShop before querying
 * reports. The summary test sees only today's coffee activity, the dormant test relies on the old
 * cocoa sale, and the supplier test adds one payment on top of the posted purchase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Builds a one-line sale on warehouse 1 and register 1, priced at the product's retail
        /// price; each call here passes payments equal to quantity × price, e.g. 2 × 20 = 40 for
        /// the cash coffee sale.
        /// </summary>
        private static Sale NewSale(Product product, decimal quantity, params Payment[] payments) => new Sale
        {
            WarehouseId = 1,
            CashRegisterId = 1,
            Items = new List<SaleItem>
            {
                new SaleItem { ProductId = product.Id, InternalCode = product.InternalCode, ProductName = product.Name, UnitName = "шт", Quantity = quantity, UnitPrice = product.RetailPrice }
            },
            Payments = payments.ToList()
        };

        /// <summary>
        /// Carries what the tests need back from OpenShop: the admin who posts everything, the
        /// supplier and purchase session ids, both products and the id of the sale that is later
        /// backdated.
        /// </summary>
        private sealed class Shop
        {
            public User Admin;
            public long SupplierId;
            public long SessionId;
            public Product Sold;
            public Product Dormant;
            public long OldSaleId;
        }

        // Purchase 10 × 10 + 5 × 4 from one supplier (30 paid at posting), then the sales of the day.
        private static Shop OpenShop()
        {
            var shop = new Shop { Admin = new AuthRepository().Authenticate("Адмін", "0000") };
            var products = new ProductRepository();
            // Coffee is the product sold today; cocoa is sold once and then backdated, so it
            // becomes the dormant one.
            shop.Sold = products.GetById(products.Save(new Product { InternalCode = "10001", Name = "Кава", UnitName = "шт", PurchasePrice = 10m, RetailPrice = 20m, IsActive = true }, shop.Admin.Id));
            shop.Dormant = products.GetById(products.Save(new Product { InternalCode = "10002", Name = "Какао", UnitName = "шт", PurchasePrice = 4m, RetailPrice = 8m, IsActive = true }, shop.Admin.Id));
            shop.SupplierId = new SupplierRepository().Save(new Supplier { Name = "Постачальник" }, shop.Admin.Id);

            var purchases = new PurchaseRepository();
            long purchaseId = purchases.CreatePurchase(new Purchase { SupplierId = shop.SupplierId, SupplierName = "Постачальник", WarehouseId = 1, DocumentNumber = "П-1", DocumentDate = DateTime.Today }, shop.Admin.Id);
            // Items go into a draft session, which is saved and then posted; posting with a 30
            // card settlement records that payment against the 120 purchase.
            shop.SessionId = purchases.CreateDraftSession(purchaseId, shop.Admin.Id);
            var session = purchases.GetSessionById(shop.SessionId);
            session.Items = new List<PurchaseItem>
            {
                new PurchaseItem { ProductId = shop.Sold.Id, InternalCode = "10001", ProductName = "Кава", UnitName = "шт", Quantity = 10m, UnitCost = 10m, CurrentRetailPrice = 20m, MarkupPercent = 100m, RetailPrice = 20m },
                new PurchaseItem { ProductId = shop.Dormant.Id, InternalCode = "10002", ProductName = "Какао", UnitName = "шт", Quantity = 5m, UnitCost = 4m, CurrentRetailPrice = 8m, MarkupPercent = 100m, RetailPrice = 8m }
            };
            purchases.SaveDraftSession(session, shop.Admin.Id);
            purchases.PostSession(shop.SessionId, shop.Admin.Id, new SupplierSettlement { SupplierId = shop.SupplierId, Amount = 30m, PaymentMethod = "Card" });

            var cash = new CashRepository();
            cash.OpenShift(1, 100m, shop.Admin.Id);
            var sales = new SaleRepository();
            // After this sale cocoa stock is 5 − 1 = 4, the figure the dormant test expects.
            shop.OldSaleId = sales.PostSale(NewSale(shop.Dormant, 1m, new Payment { PaymentType = "Card", Amount = 8m }), shop.Admin.Id, false, false);
            long cashSaleId = sales.PostSale(NewSale(shop.Sold, 2m, new Payment { PaymentType = "Cash", Amount = 40m }), shop.Admin.Id, false, false);
            sales.PostSale(NewSale(shop.Sold, 1m, new Payment { PaymentType = "Card", Amount = 20m }), shop.Admin.Id, false, false);

            var returns = new ReturnRepository();
            // The cash sale has a single line of 2 coffees; setting Quantity to 1 returns half of
            // it, refunded as 20 in cash.
            var item = returns.GetReturnableItems(cashSaleId).Single();
            item.Quantity = 1m;
            returns.PostReturn(new SaleReturn { SaleId = cashSaleId, Items = new List<SaleReturnItem> { item }, Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = "Cash", Amount = 20m } } }, shop.Admin.Id, false, false);

            // One coffee written off at unit cost 10, the 10 expected from GetWriteOffs.
            new InventoryRepository().PostWriteOff(new WriteOffDocument { WarehouseId = 1, Reason = "Бій", Items = new List<WriteOffItem> { new WriteOffItem { ProductId = shop.Sold.Id, Quantity = 1m, UnitCost = 10m } } }, shop.Admin.Id);
            cash.AddCashIn(1, 50m, "Розмін", shop.Admin.Id);
            // The reports later show this cash-out as −30 and the cash-in as +50.
            cash.AddCashOut(1, 30m, "Інкасація", shop.Admin.Id);

            // The cocoa sale happened 40 days ago.
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Runs after every posting, so the sale is recorded normally first; the timestamp
                // is written as a round-trip UTC string and takes the sale out of today's report
                // window.
                command.CommandText = "UPDATE sales SET created_at=@at WHERE id=@id;";
                command.Parameters.AddWithValue("@at", DateTime.UtcNow.AddDays(-40).ToString("o"));
                command.Parameters.AddWithValue("@id", shop.OldSaleId);
                command.ExecuteNonQuery();
            }
            return shop;
        }

        [Fact]
        public void DaySummaryEqualsTheSumsOfTheDocuments()
        {
            using var data = new TestData();
            using var automated = DashboardTests.AutomatedTestContext();
            var shop = OpenShop();
            var reports = new ReportRepository();
            // The window runs from local midnight today to the next midnight, so the 40-day-old
            // cocoa sale falls outside it.
            DateTime from = DateTime.Today, to = from.AddDays(1);

            var summary = reports.GetSummary(from, to);
            Assert.Equal(2, summary.ReceiptCount);
            Assert.Equal(1, summary.ReturnCount);
            // Gross 40 + 20 = 60, less the 20 return gives 40 net; net cost is (3 − 1) coffees ×
            // 10 = 20, leaving 20 profit.
            Assert.Equal(60m, summary.GrossSales);
            Assert.Equal(20m, summary.Returns);
            Assert.Equal(40m, summary.NetRevenue);
            Assert.Equal(20m, summary.NetCost);
            Assert.Equal(20m, summary.GrossProfit);
            // Cash 20 equals the 40 cash receipt less the 20 cash refund; card 20 is the one card
            // coffee sale.
            Assert.Equal(new[] { 20m, 20m, 0m }, new[] { summary.CashSales, summary.CardSales, summary.DebtSales });

            var product = reports.GetProductSales(from, to).Single();
            Assert.Equal(new[] { 3m, 1m, 60m, 20m, 20m }, new[] { product.SoldQuantity, product.ReturnedQuantity, product.SalesAmount, product.ReturnAmount, product.NetCost });
            Assert.Equal(10m, reports.GetWriteOffs(from, to).Single().TotalCost);
            var purchase = reports.GetPurchases(from, to).Single();
            Assert.Equal(new[] { 120m, 30m }, new[] { purchase.TotalCost, purchase.PaidAmount });
            var cash = reports.GetCashMovements(from, to);
            Assert.Equal(50m, cash.Single(x => x.Comment == "Розмін").Amount);
            Assert.Equal(-30m, cash.Single(x => x.Comment == "Інкасація").Amount);
        }

        [Fact]
        public void DormantListsProductsUnsoldLongerThanTheChosenDays()
        {
            using var data = new TestData();
            using var automated = DashboardTests.AutomatedTestContext();
            var shop = OpenShop();
            var reports = new ReportRepository();
            var asOf = DateTime.Today.AddDays(1);

            // With 30 days cocoa's last sale is too old and coffee's is recent, so only cocoa is
            // listed; with 60 days the 40-day-old sale counts as recent and the list is empty.
            var dormant = reports.GetDormantProducts(asOf, 30);
            Assert.Equal(new[] { shop.Dormant.Id }, dormant.Select(x => x.ProductId));
            Assert.Equal(4m, dormant[0].StockQuantity);
            Assert.Empty(reports.GetDormantProducts(asOf, 60));
        }

        [Fact]
        public void SupplierDebtIsPurchasesLessPayments()
        {
            using var data = new TestData();
            using var automated = DashboardTests.AutomatedTestContext();
            var shop = OpenShop();
            // Pays 20 more against the posted purchase session, so paid becomes 30 + 20 = 50 and
            // debt 120 − 50 = 70.
            new SupplierRepository().AddPayment(shop.SupplierId, 20m, "Card", "Частина боргу", shop.Admin.Id, 1, shop.SessionId);

            var row = new ReportRepository().GetSupplierDebts().Single(x => x.SupplierId == shop.SupplierId);
            Assert.Equal(new[] { 120m, 50m, 70m }, new[] { row.Purchases, row.Paid, row.Debt });
        }
    }
}
