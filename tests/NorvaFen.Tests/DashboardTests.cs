/*
 * Checks the dashboard figures after a purchase, a sale and a cash-out, per-user menu visibility,
 * module switches after a reload, and help topic search. It also holds helpers that other test
 * classes import. NewProduct saves an active product as user 1. PostPurchase takes a purchase
 * through document, draft session, saved items and posting. AutomatedTestContext switches the
 * current context to the automated test database. ModuleRuntime holds static state, so the module
 * test resets it before each read and again in finally, and later tests start from a fresh
 * runtime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    public class DashboardTests
    {
        [Fact]
        public void DashboardFiguresFollowPurchaseSaleAndCashOut()
        {
            using var data = new TestData();
            long productId = NewProduct("10001", 10m, 20m);
            // The purchase is posted inside the automated test context, which is disposed right
            // after that single statement.
            using (AutomatedTestContext())
                PostPurchase(productId, 10m, 10m, new SupplierRepository().Save(new Supplier { Name = "Постачальник" }, 1));

            var cash = new CashRepository();
            cash.OpenShift(1, 100m, 1);
            new SaleRepository().PostSale(new Sale
            {
                WarehouseId = 1,
                CashRegisterId = 1,
                Items = new List<SaleItem> { new SaleItem { ProductId = productId, InternalCode = "10001", ProductName = "Товар", UnitName = "шт", Quantity = 8, UnitPrice = 20m } },
                Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = 160m } }
            }, 1, false, false);
            // A cash-out of 30 is taken from the open shift after the sale.
            cash.AddCashOut(1, 30m, "Інкасація", 1);

            // The same queries DashboardView.BuildSnapshot runs.
            var sales = new SaleRepository();
            var stock = new StockRepository();
            // Revenue and the cash total both come from the single receipt of 8 × 20 = 160.
            Assert.Equal(160m, sales.TodayRevenue());
            Assert.Equal(1, sales.TodayReceiptCount());
            Assert.Equal(160m, sales.TodayPaymentTotal("Cash"));
            Assert.Equal(0m, sales.TodayPaymentTotal("Card"));
            Assert.Equal(0m, new ReturnRepository().TodayReturns());
            // The till holds the opening 100, plus the 160 cash sale, minus the 30 cash-out, which
            // gives 230.
            Assert.Equal(230m, cash.GetCurrentCashBalance(1));
            // Ten were bought at cost 10 and eight sold, so 2 remain × 10 = 20.
            Assert.Equal(20m, stock.TotalInventoryValue(1));
            var soonEnding = Assert.Single(stock.GetSoonEndingProducts(1));
            Assert.Equal(2m, soonEnding.Quantity);
            // The purchase of 10 × 10 was never paid, so the supplier shows a debt of 100. The
            // 0.004 threshold treats anything under half a cent as settled.
            var debtor = Assert.Single(new SupplierRepository().GetAll(false).Where(x => x.Debt > 0.004m));
            Assert.Equal(100m, debtor.Debt);

            // With the shift closed the dashboard shows the cash counted at closing.
            cash.CloseShift(1, 225m, 1);
            Assert.Null(cash.GetOpenShift(1));
            // The 225 counted is 5 short of the expected 230, yet the balance shown is the counted
            // figure.
            Assert.Equal(225m, cash.GetCurrentCashBalance(1));
        }

        /// <summary>
        /// Visibility is saved per user id: hiding Reports for user 7 leaves Sales visible for that
        /// user and Reports visible for user 8, who has no saved settings.
        /// </summary>
        [Fact]
        public void HiddenMenuSectionIsHiddenOnlyForItsUser()
        {
            using var data = new TestData();
            var service = new MainMenuSettingsService();
            var settings = new MainMenuSettings();
            settings.SetVisible("Reports", false);
            service.Save(7, settings);

            Assert.False(service.Load(7).IsVisible("Reports"));
            Assert.True(service.Load(7).IsVisible("Sales"));
            Assert.True(service.Load(8).IsVisible("Reports"));
        }

        [Fact]
        public void ModulesSwitchedOffAreOffAfterReload()
        {
            using var data = new TestData();
            var service = new ModuleSettingsService();
            var settings = new ModuleSettings();
            settings.SetEnabled(ModuleKeys.PromotionsLoyalty, true);
            settings.SetEnabled(ModuleKeys.LabelsPrinting, true);
            service.Save(settings);
            // The reset makes ModuleRuntime report from the settings just saved, not from earlier
            // state.
            ResetModuleRuntime();
            Assert.True(ModuleRuntime.IsEnabled(ModuleKeys.PromotionsLoyalty));

            settings.SetEnabled(ModuleKeys.PromotionsLoyalty, false);
            settings.AutoReplenishment = true; // needs purchase-orders, which is off
            service.Save(settings);
            ResetModuleRuntime();
            try
            {
                Assert.False(ModuleRuntime.IsEnabled(ModuleKeys.PromotionsLoyalty));
                // Automatic replenishment was switched on but must read as off while the module it
                // depends on is off.
                Assert.False(ModuleRuntime.IsEnabled(ModuleKeys.AutoReplenishment));
                Assert.True(ModuleRuntime.IsEnabled(ModuleKeys.LabelsPrinting));
                // AnyEnabled stays true because label printing is still on.
                Assert.True(ModuleRuntime.AnyEnabled);
            }
            finally
            {
                ResetModuleRuntime();
            }
        }

        [Fact]
        public void HelpSearchFindsTopicByWordOfItsText()
        {
            var topics = new HelpContentService().GetTopics();

            // A single word is enough to find the sales topic.
            Assert.Contains("sales", Search(topics, "здачу"));
            // The query the MINI-T400 '?' button opens the help with.
            Assert.Equal(new[] { "minit400" }, Search(topics, "оновлення цін товарів mini t400"));
            // A word found in no topic's text gives an empty result.
            Assert.Empty(Search(topics, "немаєтакогослова"));
        }

        // HelpWindow.ApplyFilter: every term of the query is in the topic's search text.
        private static List<string> Search(List<HelpTopic> topics, string query)
        {
            // Splitting on spaces with empty entries removed tolerates repeated spaces, and
            // lower-casing both sides with the current culture makes the match ignore case,
            // Cyrillic included.
            var terms = query.Trim().ToLower(CultureInfo.CurrentCulture).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Every term must appear in the same topic, in any order and possibly inside longer
            // words; a blank query has no terms and so matches every topic.
            return topics.Where(t => terms.All(term => t.SearchText.ToLower(CultureInfo.CurrentCulture).Contains(term))).Select(t => t.Id).ToList();
        }

        /// <summary>
        /// Meant for a using statement: disposing the returned object ends the context.
        /// </summary>
        internal static IDisposable AutomatedTestContext()
        {
            return Database.UseAutomatedTestDatabaseForCurrentContext(AppPaths.DatabasePath);
        }

        private static void ResetModuleRuntime()
        {
            ModuleRuntime.ResetForTests();
        }

        /// <summary>
        /// Returns the new product's id; the name is built from the code, and the category stays
        /// null unless one is given.
        /// </summary>
        internal static long NewProduct(string code, decimal purchasePrice, decimal retailPrice, long? categoryId = null)
        {
            return new ProductRepository().Save(new Product
            {
                InternalCode = code,
                Name = "Товар " + code,
                UnitName = "шт",
                CategoryId = categoryId,
                PurchasePrice = purchasePrice,
                RetailPrice = retailPrice,
                IsActive = true
            }, 1, "Test");
        }

        // As SelfTestService case 04: a purchase with one posted session.
        internal static void PostPurchase(long productId, decimal quantity, decimal unitCost, long? supplierId = null)
        {
            var purchases = new PurchaseRepository();
            // The document number is built from the product id, for example T-12 for product 12,
            // so purchases for different products get different numbers.
            long documentId = purchases.CreatePurchase(new Purchase
            {
                SupplierId = supplierId,
                SupplierName = "Постачальник",
                WarehouseId = 1,
                DocumentNumber = "T-" + productId,
                DocumentDate = DateTime.Today
            }, 1);
            long sessionId = purchases.CreateDraftSession(documentId, 1);
            var session = purchases.GetSessionById(sessionId);
            // The session read back gets a single line whose retail price is twice the cost, which
            // matches the 100 percent markup.
            session.Items = new List<PurchaseItem>
            {
                new PurchaseItem { ProductId = productId, InternalCode = new ProductRepository().GetById(productId).InternalCode, ProductName = "Товар", UnitName = "шт", Quantity = quantity, UnitCost = unitCost, RetailPrice = unitCost * 2, CurrentRetailPrice = unitCost * 2, MarkupPercent = 100m }
            };
            purchases.SaveDraftSession(session, 1);
            // The items are saved to the draft first and the session is posted after that; the
            // dashboard test counts on the posted quantity being in stock.
            purchases.PostSession(sessionId, 1);
        }
    }
}
