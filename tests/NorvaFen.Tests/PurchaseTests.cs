/*
 * Checks purchases and licensing. Demo mode refuses purchase writes. A posted, partly paid
 * purchase session moves stock, prices, cash and supplier debt, and unposting reverses all of
 * them. Supplier payments are capped by the debt, and forged licence tokens are refused.
 * LicenceFolder points the licence directory into the test's own folder for the licence-state
 * tests, while the posting tests run under UseAutomatedTestDatabaseForCurrentContext and post the
 * draft that DraftSession seeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    public class PurchaseTests
    {
        // Keeps the licence file of the test inside its temporary data folder.
        private sealed class LicenceFolder : IDisposable
        {
            /// <summary>
            /// The licence directory is an empty folder inside the test data, so there is no
            /// licence file and the status is Demo. Dispose sets the variable back to null.
            /// </summary>
            public LicenceFolder(TestData data) => Environment.SetEnvironmentVariable("NORVAFEN_LICENSE_DIRECTORY", Path.Combine(data.Directory, "License"));
            public void Dispose() => Environment.SetEnvironmentVariable("NORVAFEN_LICENSE_DIRECTORY", null);
        }

        // A supplier, a product (cost 10, retail 20) and a draft session of 5 × 12.00 грн with retail price 25.0.
        private static (long SupplierId, long ProductId, long SessionId) DraftSession(long userId)
        {
            long productId = new ProductRepository().Save(new Product
            {
                InternalCode = "20001", Name = "Кава мелена", UnitName = "шт", PurchasePrice = 10m, RetailPrice = 20m, MinimumPrice = 10m, IsActive = true,
                Barcodes = new List<string> { "4820000000103" }
            }, userId);
            long supplierId = new SupplierRepository().Save(new Supplier { Name = "ТОВ Зерно" }, userId);
            var purchases = new PurchaseRepository();
            long purchaseId = purchases.CreatePurchase(new Purchase { SupplierId = supplierId, SupplierName = "ТОВ Зерно", WarehouseId = 1, DocumentNumber = "ПН-1", DocumentDate = DateTime.Today }, userId);
            // The session is reloaded after creation, and its items are set on that loaded object
            // before SaveDraftSession stores them.
            long sessionId = purchases.CreateDraftSession(purchaseId, userId);
            var session = purchases.GetSessionById(sessionId);
            session.Items = new List<PurchaseItem>
            {
                new PurchaseItem
                {
                    // Five units at 12 give a session total of 60, and the line sets a new retail
                    // price of 25.
                    ProductId = productId, InternalCode = "20001", ProductName = "Кава мелена", UnitName = "шт", Quantity = 5m, UnitCost = 12m,
                    CurrentRetailPrice = 20m, MarkupPercent = 108m, RetailPrice = 25m, Barcodes = new List<string> { "4820000000103" }
                }
            };
            purchases.SaveDraftSession(session, userId);
            return (supplierId, productId, sessionId);
        }

        /// <summary>
        /// A cash payment drawn from register 1.
        /// </summary>
        private static SupplierSettlement CashPayment(long supplierId, decimal amount) =>
            new SupplierSettlement { SupplierId = supplierId, Amount = amount, PaymentMethod = "Cash", Comment = "Оплата з каси", CashRegisterId = 1 };

        [Fact]
        public void DemoModeRefusesCreatingAPurchase()
        {
            using var data = new TestData();
            using var licence = new LicenceFolder(data);
            Assert.Equal(NorvafenLicenseState.Demo, new LicenseService().GetStatus().State);

            var purchases = new PurchaseRepository();
            // Without a licence, CreatePurchase throws the demo message and records nothing.
            var error = Assert.Throws<InvalidOperationException>(() => purchases.CreatePurchase(new Purchase { SupplierName = "ТОВ Зерно", WarehouseId = 1, DocumentNumber = "ПН-1" }, PosTestData.Admin()));
            Assert.StartsWith("Запис закупівель недоступний у демонстраційному режимі.", error.Message);
            Assert.Empty(purchases.GetRecent());
        }

        [Fact]
        public void PostedSessionPartlyPaidRaisesStockPricesCashAndLeavesSupplierDebtAndUnpostingReversesThem()
        {
            using var data = new TestData();
            using var automatedTest = Database.UseAutomatedTestDatabaseForCurrentContext(AppPaths.DatabasePath);
            long admin = PosTestData.Admin();
            var cash = new CashRepository();
            // The shift opens with 100 in cash.
            cash.OpenShift(1, 100m, admin);
            var draft = DraftSession(admin);
            var purchases = new PurchaseRepository();

            // Posts the session and pays 40 of its 60 total in cash.
            purchases.PostSession(draft.SessionId, admin, CashPayment(draft.SupplierId, 40m));

            var product = new ProductRepository().GetById(draft.ProductId);
            // Posting books 5 units into stock and copies the line's cost of 12 and retail of 25
            // onto the product.
            Assert.Equal(5m, new StockRepository().GetBalance(draft.ProductId));
            Assert.Equal(12m, product.PurchasePrice);
            Assert.Equal(25m, product.RetailPrice);
            var suppliers = new SupplierRepository();
            var payment = Assert.Single(suppliers.GetPayments(draft.SupplierId));
            Assert.Equal(40m, payment.Amount);
            Assert.Equal(draft.SessionId, payment.PurchaseSessionId);
            // The payment is tied both to the session and to a cash movement. Cash falls to 100 −
            // 40 = 60, and the supplier debt is 60 − 40 = 20.
            Assert.NotNull(payment.CashMovementId);
            Assert.Equal(60m, cash.GetExpectedBalance(1));
            Assert.Equal(20m, suppliers.GetById(draft.SupplierId).Debt);

            // Unposting returns the session to Draft, stock to 0, removes the payment, and
            // restores the expected cash to 100.
            purchases.UnpostSession(draft.SessionId, admin);

            Assert.Equal("Draft", purchases.GetSessionById(draft.SessionId).Status);
            Assert.Equal(0m, new StockRepository().GetBalance(draft.ProductId));
            Assert.Empty(new SupplierRepository().GetPayments(draft.SupplierId));
            Assert.Equal(100m, cash.GetExpectedBalance(1));
        }

        [Fact]
        public void SupplierPaymentAboveTheDebtIsRefused()
        {
            using var data = new TestData();
            using var automatedTest = Database.UseAutomatedTestDatabaseForCurrentContext(AppPaths.DatabasePath);
            long admin = PosTestData.Admin();
            new CashRepository().OpenShift(1, 100m, admin);
            var draft = DraftSession(admin);
            new PurchaseRepository().PostSession(draft.SessionId, admin, CashPayment(draft.SupplierId, 40m));
            var suppliers = new SupplierRepository();

            // With a debt of 20, a payment of 20.05 is refused. The unknown method "Barter" is
            // also refused, while lowercase "card" is accepted, stored as "Card", and brings the
            // debt to 0.
            var error = Assert.Throws<InvalidOperationException>(() => suppliers.AddPayment(draft.SupplierId, 20.05m, "Card", "Переплата", admin));
            Assert.Contains("перевищує поточний борг", error.Message);
            Assert.Throws<InvalidOperationException>(() => suppliers.AddPayment(draft.SupplierId, 5m, "Barter", null, admin));
            suppliers.AddPayment(draft.SupplierId, 20m, "card", "Решта", admin, 1, draft.SessionId);
            Assert.Equal(0m, suppliers.GetById(draft.SupplierId).Debt);
            Assert.Equal("Card", suppliers.GetPayments(draft.SupplierId)[0].PaymentMethod);
        }

        [Fact]
        public void ForgedLicenceTokensAreRefusedAndTheProgramStaysInDemo()
        {
            using var data = new TestData();
            using var licence = new LicenceFolder(data);
            var service = new LicenseService();
            string computerId = service.GetStatus().ComputerId;
            // The payload is made for this computer's id as a perpetual Full edition with no
            // modules.
            string payload = LicenseTokenCodec.BuildCanonicalPayload(new NorvafenLicensePayload
            {
                KeyId = LicenseTokenCodec.CurrentKeyId, LicenseId = "NF-1", ComputerId = computerId, CustomerName = "Магазин", Edition = "Full",
                IssuedOn = DateTime.Today, Perpetual = true, Modules = string.Empty
            });
            // The body is the base64url payload, a dot, and a filler signature of one repeated
            // byte rather than one made over the payload.
            string body = LicenseTokenCodec.Base64UrlEncode(Encoding.UTF8.GetBytes(payload)) + "." + LicenseTokenCodec.Base64UrlEncode(Enumerable.Repeat((byte)0x5A, 384).ToArray());

            // An unknown prefix fails the format check with its own message, and the correct
            // TokenPrefix passes that check but is still refused.
            var wrongPrefix = Assert.Throws<InvalidOperationException>(() => service.Activate("NORVAFEN-LIC9." + body));
            Assert.Equal("Невідомий формат ключа ліцензії.", wrongPrefix.Message);
            Assert.Throws<InvalidOperationException>(() => service.Activate(LicenseTokenCodec.TokenPrefix + "." + body));

            // After both refusals no licence file exists. The status stays Demo with purchase
            // writing off, and the computer id is non-empty and unchanged.
            Assert.False(File.Exists(AppPaths.LicenseFilePath));
            var status = service.GetStatus();
            Assert.Equal(NorvafenLicenseState.Demo, status.State);
            Assert.False(status.CanWritePurchases);
            Assert.False(string.IsNullOrWhiteSpace(computerId));
            Assert.Equal(computerId, status.ComputerId);
        }
    }
}
