/*
 * Exercises SaleRepository and ReturnRepository end to end: sales with mixed, debt and card
 * payments, the negative-stock policies, changing a payment's type and partial returns.
 * PosTestData supplies the admin id, products with an optional opening stock, one-line sales and
 * payments; every test opens a fresh TestData and then builds its data through these helpers.
 * Results are read back through stock balances, the register's expected cash balance, customer
 * debt or the reloaded sale, and after each refused operation the test checks that those figures
 * did not move.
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
    // Products and stock set up the way SelfTestService does it.
    internal static class PosTestData
    {
        /// <summary>
        /// Id of the seeded admin, logged in with its default PIN.
        /// </summary>
        public static long Admin() => new AuthRepository().Authenticate("Адмін", "0000").Id;

        /// <summary>
        /// Saves an active product as user 1 and, when stock is nonzero, gives it that opening
        /// balance on warehouse 1 through one raw stock movement; a zero stock leaves no movement
        /// at all.
        /// </summary>
        public static long Product(string code, decimal stock, decimal purchasePrice = 10m, decimal retailPrice = 20m)
        {
            long id = new ProductRepository().Save(new Product
            {
                InternalCode = code,
                Name = "Товар " + code,
                UnitName = "шт",
                PurchasePrice = purchasePrice,
                RetailPrice = retailPrice,
                IsActive = true
            }, 1);
            if (stock != 0m)
            {
                using (var connection = Database.OpenConnection())
                using (var transaction = Database.BeginWriteTransaction(connection))
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // The row has type 'Test' and a NULL reference_id, so it is tied to no
                    // purchase, supplier or cash document.
                    command.CommandText = @"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@product,1,'Test',@quantity,@cost,'Test',NULL,1,@now);";
                    command.Parameters.AddWithValue("@product", id);
                    // Decimals are written with the invariant culture so the stored text uses a
                    // dot whatever the machine's culture; the timestamp is five seconds in the
                    // past, earlier than anything the test posts afterwards.
                    command.Parameters.AddWithValue("@quantity", stock.ToString(CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@cost", purchasePrice.ToString(CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@now", DateTime.UtcNow.AddSeconds(-5).ToString("o"));
                    command.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
            return id;
        }

        public static decimal Stock(long productId) => new StockRepository().GetBalance(productId, 1);

        /// <summary>
        /// One-line sale on warehouse 1 and register 1 with no internal code; payments are passed
        /// through unchanged.
        /// </summary>
        public static Sale Sale(long productId, decimal quantity, decimal price, params Payment[] payments)
        {
            return new Sale
            {
                WarehouseId = 1,
                CashRegisterId = 1,
                Items = new List<SaleItem>
                {
                    new SaleItem { ProductId = productId, ProductName = "Товар", UnitName = "шт", Quantity = quantity, UnitPrice = price }
                },
                Payments = payments.ToList()
            };
        }

        public static Payment Pay(string type, decimal amount) => new Payment { PaymentType = type, Amount = amount };
    }

    public class SalesTests
    {
        [Fact]
        public void MixedPaymentSaleNeedsAnOpenShiftThenPostsItemsPaymentsStockAndCash()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long product = PosTestData.Product("70001", 10m);
            // No shift is open yet, so this cash sale is refused, and the stock check after it
            // shows nothing was deducted.
            Assert.ThrowsAny<Exception>(() => new SaleRepository().PostSale(
                PosTestData.Sale(product, 1m, 20m, PosTestData.Pay("Cash", 20m)), admin, false, false, null));
            Assert.Equal(10m, PosTestData.Stock(product));
            var cash = new CashRepository();
            cash.OpenShift(1, 100m, admin);

            // 3 × 20 = 60, split as 25 cash and 35 card.
            long saleId = new SaleRepository().PostSale(
                PosTestData.Sale(product, 3m, 20m, PosTestData.Pay("Cash", 25m), PosTestData.Pay("Card", 35m)), admin, false, false, null);

            var sale = new SaleRepository().GetById(saleId);
            Assert.Equal(60m, sale.TotalAmount);
            Assert.Single(sale.Items);
            Assert.Equal(new[] { "Card", "Cash" }, sale.Payments.Select(x => x.PaymentType).OrderBy(x => x));
            Assert.Equal(7m, PosTestData.Stock(product));
            // Only the cash share reaches the drawer: 100 opening + 25 = 125; stock is 10 − 3 = 7.
            Assert.Equal(125m, cash.GetExpectedBalance(1));
        }

        [Fact]
        public void CreditSaleOverLimitIsRefusedAndWithinLimitRaisesDebt()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long product = PosTestData.Product("70003", 10m);
            var customers = new CustomerRepository();
            long customerId = customers.Save(new Customer { Name = "Клієнт у борг", CreditAllowed = true, CreditLimit = 50m, IsActive = true }, admin);
            var sales = new SaleRepository();

            // 3 × 20 = 60 on debt exceeds the 50 limit, so posting throws and neither debt nor
            // stock changes.
            var over = PosTestData.Sale(product, 3m, 20m, PosTestData.Pay("Debt", 60m));
            over.CustomerId = customerId;
            Assert.Throws<InvalidOperationException>(() => sales.PostSale(over, admin, false, false, null));
            Assert.Equal(0m, customers.GetDebt(customerId));
            Assert.Equal(10m, PosTestData.Stock(product));

            // 2 × 20 = 40 fits within 50 and becomes the customer's debt; no shift is opened in
            // this test, yet the debt-paid sale posts.
            var within = PosTestData.Sale(product, 2m, 20m, PosTestData.Pay("Debt", 40m));
            within.CustomerId = customerId;
            sales.PostSale(within, admin, false, false, null);
            Assert.Equal(40m, customers.GetDebt(customerId));
        }

        [Fact]
        public void NegativeStockMonitorWarnAndBlockPolicies()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long product = PosTestData.Product("70004", 1m);
            var control = new NegativeStockControlRepository();
            var sales = new SaleRepository();
            // Each call builds a new two-unit card sale, so warnings recorded on one posted Sale
            // do not carry into the next.
            Func<Sale> twoUnits = () => PosTestData.Sale(product, 2m, 20m, PosTestData.Pay("Card", 40m));

            // Monitor lets the sale through and records one warning on the posted Sale object;
            // stock goes 1 − 2 = −1.
            control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Monitor }, admin);
            var monitored = twoUnits();
            sales.PostSale(monitored, admin, false, false, null);
            Assert.Single(monitored.NegativeStockWarnings);
            Assert.Equal(-1m, PosTestData.Stock(product));

            // Warn refuses until the seller confirms the warning; the confirmed sale takes stock
            // from −1 to −3.
            control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Warn }, admin);
            Assert.Throws<InvalidOperationException>(() => sales.PostSale(twoUnits(), admin, false, false, null));
            sales.PostSale(twoUnits(), admin, false, false, new NegativeStockAuthorization { SellerConfirmedWarning = true });
            Assert.Equal(-3m, PosTestData.Stock(product));

            // Block refuses even a confirmed sale, so stock stays at −3.
            control.SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.Block }, admin);
            Assert.Throws<InvalidOperationException>(() => sales.PostSale(twoUnits(), admin, false, false, new NegativeStockAuthorization { SellerConfirmedWarning = true }));
            Assert.Equal(-3m, PosTestData.Stock(product));
        }

        [Fact]
        public void NegativeStockAdminOverrideNeedsApproverVerifiedByPin()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long product = PosTestData.Product("70005", 0m);
            var users = new UserRepository();
            // The manager holds the override permission with PIN 1234; the cashier can only create
            // sales.
            users.Save(new User { Login = "Менеджер", DisplayName = "Менеджер", RoleCode = "Custom", IsActive = true }, "1234", new[] { "sales.negative_stock_override" }, admin);
            long cashierId = users.Save(new User { Login = "Касир", DisplayName = "Касир", RoleCode = "Custom", IsActive = true }, "2222", new[] { "sales.create" }, admin);
            new NegativeStockControlRepository().SaveSettings(new NegativeStockSettings { Policy = NegativeStockPolicy.AdminOverride }, admin);
            var sales = new SaleRepository();
            Func<Sale> oneUnit = () => PosTestData.Sale(product, 1m, 20m, PosTestData.Pay("Card", 20m));

            // With zero stock any sale goes negative; posting fails both without an authorization
            // and with the cashier named as their own approver.
            Assert.ThrowsAny<Exception>(() => sales.PostSale(oneUnit(), cashierId, false, false, null));
            Assert.ThrowsAny<Exception>(() => sales.PostSale(oneUnit(), cashierId, false, false, new NegativeStockAuthorization { ApprovedByUserId = cashierId }));
            // A wrong PIN yields null, so no approver can be taken from it.
            Assert.Null(new AuthRepository().VerifyPin("Менеджер", "9999"));

            var manager = new AuthRepository().VerifyPin("Менеджер", "1234");
            // The approver id comes from a successful PIN check of the manager, while the sale is
            // still posted by the cashier; stock becomes −1.
            sales.PostSale(oneUnit(), cashierId, false, false, new NegativeStockAuthorization { ApprovedByUserId = manager.Id });
            Assert.Equal(-1m, PosTestData.Stock(product));
        }

        [Fact]
        public void ChangingPaymentTypeMovesTheCash()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long product = PosTestData.Product("70006", 10m);
            var cash = new CashRepository();
            cash.OpenShift(1, 100m, admin);
            var sales = new SaleRepository();
            long saleId = sales.PostSale(PosTestData.Sale(product, 2m, 20m, PosTestData.Pay("Cash", 40m)), admin, false, false, null);
            // 100 opening + 40 cash = 140.
            Assert.Equal(140m, cash.GetExpectedBalance(1));

            // Switching the sale's only payment to card takes the 40 out of the expected drawer
            // balance; switching back to cash puts it in again.
            sales.ChangeSinglePaymentType(saleId, "Card", admin);
            Assert.Equal(100m, cash.GetExpectedBalance(1));
            Assert.Equal("Card", sales.GetById(saleId).Payments.Single().PaymentType);

            sales.ChangeSinglePaymentType(saleId, "Cash", admin);
            Assert.Equal(140m, cash.GetExpectedBalance(1));
        }

        [Fact]
        public void PartialReturnRestoresStockAndRefundsAndCannotExceedWhatIsLeft()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long product = PosTestData.Product("70007", 10m);
            var cash = new CashRepository();
            cash.OpenShift(1, 100m, admin);
            // Sells 3 for 60 cash: stock 7, drawer 160.
            long saleId = new SaleRepository().PostSale(PosTestData.Sale(product, 3m, 20m, PosTestData.Pay("Cash", 60m)), admin, false, false, null);
            var returns = new ReturnRepository();

            var item = returns.GetReturnableItems(saleId).Single();
            item.Quantity = 2m;
            // Returns 2 of the 3 with a 40 cash refund: stock 7 + 2 = 9, drawer 160 − 40 = 120.
            returns.PostReturn(new SaleReturn { SaleId = saleId, Items = new List<SaleReturnItem> { item }, Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = "Cash", Amount = 40m } } }, admin, false, false);
            Assert.Equal(9m, PosTestData.Stock(product));
            Assert.Equal(120m, cash.GetExpectedBalance(1));

            var left = returns.GetReturnableItems(saleId).Single();
            // Only 3 − 2 = 1 remains returnable; asking for 2 throws, and stock and cash stay
            // where the first return left them.
            Assert.Equal(1m, left.AvailableToReturn);
            left.Quantity = 2m;
            Assert.ThrowsAny<Exception>(() => returns.PostReturn(new SaleReturn { SaleId = saleId, Items = new List<SaleReturnItem> { left }, Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = "Cash", Amount = 40m } } }, admin, false, false));
            Assert.Equal(9m, PosTestData.Stock(product));
            Assert.Equal(120m, cash.GetExpectedBalance(1));
        }
    }
}
