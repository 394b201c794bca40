/*
 * Checks the optional stock modules, each test on its own TestData database. The modules covered
 * are replenishment recommendations and orders, warehouse transfers, category promotions, loyalty
 * balances and product insights. NewProduct, PostPurchase and AutomatedTestContext come from
 * DashboardTests through the static using, and stock is always brought in by PostPurchase inside
 * AutomatedTestContext. StockAt reads a warehouse balance through the transfer repository's
 * product search, treating a missing row as zero.
 */
using System;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;
using static NorvaFen.Tests.DashboardTests;

namespace NorvaFen.Tests
{
    public class ModulesTests
    {
        [Fact]
        public void ReplenishmentRecommendsShortfallAndCreatesOrder()
        {
            using var data = new TestData();
            long productId = NewProduct("10002", 10m, 20m);
            using (AutomatedTestContext())
                PostPurchase(productId, 3m, 10m);
            long supplierId = new SupplierRepository().Save(new Supplier { Name = "Постачальник" }, 1);
            var replenishment = new ReplenishmentRepository();
            replenishment.SaveRule(new ReplenishmentRule { ProductId = productId, SupplierId = supplierId, MinimumQuantity = 5m, MaximumQuantity = 12m }, 1);

            var row = replenishment.GetRecommendations(1, 30).Single(x => x.ProductId == productId);
            // With 3 in stock and a rule of minimum 5 and maximum 12, the suggestion fills up to
            // the maximum: 12 − 3 = 9.
            Assert.Equal(9m, row.SuggestedQuantity);
            Assert.True(row.IsSelected);

            // CreateOrders returns the ids of the orders it made, and one selected row yields
            // exactly one draft order holding the suggested 9.
            long orderId = replenishment.CreateOrders(new[] { row }, 1, 1).Single();
            var order = replenishment.GetOrder(orderId);
            Assert.Equal("Draft", order.Status);
            Assert.Equal(9m, Assert.Single(order.Items).OrderedQuantity);
        }

        [Fact]
        public void TransferMovesStockAndCancelledDraftMovesNothing()
        {
            using var data = new TestData();
            long productId = NewProduct("10003", 10m, 20m);
            using (AutomatedTestContext())
                PostPurchase(productId, 10m, 10m);
            var transfers = new StockTransferRepository();
            long second = transfers.CreateWarehouse("Другий склад", 1);
            // The draft moves 4 of the 10 units held in warehouse 1.
            var items = new[] { new StockTransferItem { ProductId = productId, SentQuantity = 4m, UnitCost = 10m } };

            long cancelled = transfers.CreateDraft(1, second, items, string.Empty, 1);
            // Cancelling a draft leaves the source at 10 and makes any later Dispatch of it throw.
            transfers.CancelDraft(cancelled, 1);
            Assert.Equal(10m, StockAt(transfers, 1, productId));
            Assert.Throws<InvalidOperationException>(() => transfers.Dispatch(cancelled, 1));

            long transferId = transfers.CreateDraft(1, second, items, string.Empty, 1);
            // Dispatch takes the units out of the source (10 − 4 = 6), while the destination still
            // shows 0 until they are received.
            transfers.Dispatch(transferId, 1);
            Assert.Equal(6m, StockAt(transfers, 1, productId));
            Assert.Equal(0m, StockAt(transfers, second, productId));
            // ReceiveRemaining books all 4 outstanding units into the destination and marks the
            // transfer Received.
            transfers.ReceiveRemaining(transferId, 1);
            Assert.Equal(4m, StockAt(transfers, second, productId));
            Assert.Equal("Received", transfers.GetTransfer(transferId).Status);
        }

        [Fact]
        public void CategoryPromotionIsActiveForItsProductUntilItsEndDate()
        {
            using var data = new TestData();
            var products = new ProductRepository();
            long categoryId = products.AddCategory("Напої");
            long productId = NewProduct("10004", 10m, 20m, categoryId);
            var optional = new OptionalModulesRepository();
            // The current promotion has no end date, while the past one ran from ten days ago
            // until yesterday.
            optional.SavePromotion(new Promotion { Name = "Поточна", ScopeType = "Category", ScopeId = categoryId, DiscountType = "Percent", DiscountValue = 10m, MinimumQuantity = 1m, StartsAt = DateTime.Today, IsActive = true }, 1);
            optional.SavePromotion(new Promotion { Name = "Минула", ScopeType = "Category", ScopeId = categoryId, DiscountType = "Percent", DiscountValue = 20m, MinimumQuantity = 1m, StartsAt = DateTime.Today.AddDays(-10), EndsAt = DateTime.Today.AddDays(-1), IsActive = true }, 1);

            // SalesView reads the active promotions so, then matches a line by its category.
            var today = DateTime.Today;
            var product = products.GetById(productId);
            // A missing end date counts as open-ended. Dates are compared by day, so a promotion
            // ending today still counts, and promotions that need a promo code are left out.
            var active = optional.GetPromotions()
                .Where(x => x.IsActive && x.StartsAt.Date <= today && (!x.EndsAt.HasValue || x.EndsAt.Value.Date >= today) && string.IsNullOrWhiteSpace(x.PromoCode))
                .Where(x => x.ScopeType == "Category" && x.ScopeId == product.CategoryId)
                .Select(x => x.Name);
            Assert.Equal(new[] { "Поточна" }, active);
        }

        [Fact]
        public void LoyaltyAdjustmentsAddUpAndCannotGoNegative()
        {
            using var data = new TestData();
            long customerId = new CustomerRepository().Save(new Customer { Name = "Клієнт", IsActive = true }, 1);
            var optional = new OptionalModulesRepository();

            // 10 − 3 leaves 7. A further −8 would take the balance to −1, so it is refused and the
            // balance stays 7.
            optional.AdjustLoyalty(customerId, 10m, "Нарахування", 1);
            optional.AdjustLoyalty(customerId, -3m, "Списання", 1);
            Assert.Equal(7m, optional.GetLoyaltyBalance(customerId));
            Assert.Throws<InvalidOperationException>(() => optional.AdjustLoyalty(customerId, -8m, "Забагато", 1));
            Assert.Equal(7m, optional.GetLoyaltyBalance(customerId));
        }

        [Fact]
        public void ProductLastSoldFortyFiveDaysAgoIsNotMarkedWithoutSales()
        {
            using var data = new TestData();
            long productId = NewProduct("10005", 10m, 20m);
            using (AutomatedTestContext())
                PostPurchase(productId, 10m, 10m);
            var sale = PosTestData.Sale(productId, 1m, 20m, new Payment { PaymentType = "Card", Amount = 20m });
            new SaleRepository().PostSale(sale, 1, false, false);
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Moves the sale's posted_at 45 days back, written as round-trip UTC text, so the
                // sale falls outside the 30-day window.
                command.CommandText = "UPDATE sales SET posted_at=@at WHERE id=@id;";
                command.Parameters.AddWithValue("@at", DateTime.UtcNow.AddDays(-45).ToString("o"));
                command.Parameters.AddWithValue("@id", sale.Id);
                command.ExecuteNonQuery();
            }

            var row = new OptionalModulesRepository().GetProductInsights().Single(x => x.ProductId == productId);
            // The 44 to 46 range absorbs how whole days are counted around the time of day.
            Assert.InRange(row.DaysSinceLastSale, 44, 46);
            Assert.Equal(0m, row.Sold30Days);
            // A product sold 45 days ago with no sales in the last 30 days is still in the "Норма"
            // state.
            Assert.Equal("Норма", row.State);
        }

        private static decimal StockAt(StockTransferRepository transfers, long warehouseId, long productId)
        {
            // A product missing from the warehouse search yields 0 rather than null.
            return transfers.SearchSourceProducts(warehouseId, string.Empty).FirstOrDefault(x => x.Id == productId)?.StockQuantity ?? 0m;
        }
    }
}
