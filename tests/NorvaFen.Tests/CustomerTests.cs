/*
 * Checks customer debt handling on a fresh test database: credit sales raise a customer's debt,
 * and repayments, write-offs and deletion lower it. NewCustomer creates an active customer allowed
 * credit up to 1000. SellOnCredit posts a one-item sale paid entirely with the Debt payment type.
 * Each test then reads the debt, the debt history, the debtor count or filtered searches back
 * through CustomerRepository and compares them with the amounts it posted.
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
    public class CustomerTests
    {
        /// <summary>
        /// A limit of 1000 covers every credit sale these tests post, the largest of which is 50.
        /// </summary>
        private static long NewCustomer(string name, long userId) =>
            new CustomerRepository().Save(new Customer { Name = name, CreditAllowed = true, CreditLimit = 1000m, IsActive = true }, userId);

        // A credit sale of one item at the given price, as SalesView posts it for a customer in debt mode.
        private static void SellOnCredit(long customerId, decimal price, long userId)
        {
            var products = new ProductRepository();
            // The product is looked up by exact code first, so a second credit sale in the same
            // test reuses it instead of saving the code twice. The price only sets the retail
            // price when the product is first created, while the sale line always uses the price
            // passed in.
            long productId = products.GetByInternalCodeExact("30001")?.Id
                ?? products.Save(new Product { InternalCode = "30001", Name = "Борошно", UnitName = "шт", PurchasePrice = 10m, RetailPrice = price, MinimumPrice = 1m, IsActive = true }, userId);
            new SaleRepository().PostSale(new Sale
            {
                WarehouseId = 1, CashRegisterId = 1, CustomerId = customerId,
                Items = new List<SaleItem> { new SaleItem { ProductId = productId, InternalCode = "30001", ProductName = "Борошно", UnitName = "шт", Quantity = 1, UnitPrice = price } },
                Payments = new List<Payment> { new Payment { PaymentType = "Debt", Amount = price } }
            }, userId, false, false);
        }

        /// <summary>
        /// Cash repayments need an open shift and cannot exceed the debt, and the cash they bring
        /// in is added to the till.
        /// </summary>
        [Fact]
        public void CashRepaymentLowersTheDebtAndGoesIntoTheTill()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long customer = NewCustomer("Іван Петренко", admin);
            SellOnCredit(customer, 50m, admin);
            var customers = new CustomerRepository();

            // With no shift open, a cash repayment is refused.
            Assert.Throws<InvalidOperationException>(() => customers.RecordDebtPayment(customer, 20m, "Cash", null, admin));
            var cash = new CashRepository();
            cash.OpenShift(1, 100m, admin);
            // 50.01 is one cent over the debt of 50, so it is refused even though a shift is now
            // open.
            Assert.Throws<InvalidOperationException>(() => customers.RecordDebtPayment(customer, 50.01m, "Cash", null, admin));
            customers.RecordDebtPayment(customer, 20m, "Cash", "Частина боргу", admin);

            Assert.Equal(30m, customers.GetDebt(customer));
            // An opening float of 100 plus the 20 repaid in cash gives an expected balance of 120.
            Assert.Equal(120m, cash.GetExpectedBalance(1));
            // The first history row is the repayment, stored as -20, with a running balance of 50
            // - 20 = 30.
            var last = customers.GetDebtHistory(customer).First();
            Assert.Equal("DebtPayment", last.TransactionType);
            Assert.Equal(-20m, last.Amount);
            Assert.Equal(30m, last.RunningBalance);
        }

        [Fact]
        public void WriteOffNeedsAReasonAndThenClearsTheDebt()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long customer = NewCustomer("Іван Петренко", admin);
            SellOnCredit(customer, 50m, admin);
            var customers = new CustomerRepository();

            // A reason made only of spaces counts as missing: the write-off is refused with this
            // exact message and the debt stays at 50.
            var error = Assert.Throws<InvalidOperationException>(() => customers.WriteOffDebt(customer, 50m, "  ", admin));
            Assert.Equal("Для списання боргу обов'язково вкажіть причину.", error.Message);
            Assert.Equal(50m, customers.GetDebt(customer));

            customers.WriteOffDebt(customer, 50m, "Клієнт виїхав", admin);
            Assert.Equal(0m, customers.GetDebt(customer));
            // Writing off the whole 50 also removes the customer from the debtor count.
            Assert.Equal(0, customers.DebtorCount());
        }

        /// <summary>
        /// Uses three customers: one still owing 50, one who repaid all 30, and one who never
        /// bought.
        /// </summary>
        [Fact]
        public void DebtOnlyAndDebtDateFiltersSelectTheDebtors()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long debtor = NewCustomer("Боржник", admin);
            long paidUp = NewCustomer("Розрахувався", admin);
            NewCustomer("Без боргу", admin);
            SellOnCredit(debtor, 50m, admin);
            SellOnCredit(paidUp, 30m, admin);
            var customers = new CustomerRepository();
            // A card repayment goes through with no shift open, unlike the cash repayment in the
            // first test.
            customers.RecordDebtPayment(paidUp, 30m, "Card", null, admin);

            // With no filters all three customers are listed, and the name search finds the debtor
            // from a lower-case query.
            Assert.Equal(3, customers.Search().Count);
            Assert.Equal(new[] { debtor }, customers.Search("боржник").Select(x => x.Id));
            Assert.Equal(new[] { debtor }, customers.Search(debtOnly: true).Select(x => x.Id));
            Assert.Equal(50m, customers.Search(debtOnly: true).Single().CurrentDebt);
            // The debt date filters work on whole days: today's credit sale falls inside a range
            // from today to today, but not in a range that starts tomorrow or ends yesterday.
            Assert.Equal(new[] { debtor }, customers.Search(debtOnly: true, debtFrom: DateTime.Today, debtTo: DateTime.Today).Select(x => x.Id));
            Assert.Empty(customers.Search(debtOnly: true, debtFrom: DateTime.Today.AddDays(1)));
            Assert.Empty(customers.Search(debtOnly: true, debtTo: DateTime.Today.AddDays(-1)));
        }

        [Fact]
        public void DeletingADebtorNeedsTheWriteOffAndLeavesNoOpenDebt()
        {
            using var data = new TestData();
            long admin = PosTestData.Admin();
            long debtor = NewCustomer("Боржник", admin);
            SellOnCredit(debtor, 50m, admin);
            var customers = new CustomerRepository();

            // With false the debtor cannot be deleted; with true the 50 owed is written off and
            // returned.
            Assert.Throws<InvalidOperationException>(() => customers.DeleteCustomers(new[] { debtor }, false, admin));
            Assert.Equal(50m, customers.DeleteCustomers(new[] { debtor }, true, admin));

            Assert.Equal(0m, customers.GetDebt(debtor));
            Assert.Equal(0m, customers.TotalDebt());
            Assert.Empty(customers.Search());
        }
    }
}
