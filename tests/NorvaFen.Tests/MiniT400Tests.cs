/*
 * Runs the register integration end to end. Each test starts the scripted register on a
 * pseudo-terminal and saves settings that point at it. It then seeds products, posts sales or
 * returns and drives MiniT400Service, checking the status and receipt counter that
 * MiniT400Repository stores for each document. Every test opens TestData before starting the
 * register, and PrepareRegister pushes the catalogue to the register before any sale is posted.
 * Script arguments inject faults, such as dropped commands or a different cashier password, so
 * that the Pending, NeedsReview and reconcile paths are reached.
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
    // MINI-T400ME jobs against the device stand-in (stubs/minit400/minit400.py on a pty).
    // Mono 6.8 opens a pty as a serial port only with stubs/minit400/ptyshim.so preloaded (run-tests.sh does that).
    public class MiniT400Tests
    {
        /// <summary>
        /// Passed as the acting user to every save, push and post call in these tests.
        /// </summary>
        private const long UserId = 1;

        /// <summary>
        /// Stops with a message naming the shim when it is absent from LD_PRELOAD. Otherwise it
        /// launches the script with the given fault arguments and saves enabled register settings
        /// that use the script's port address.
        /// </summary>
        private static StubProcess StartRegister(string arguments = "")
        {
            string preload = Environment.GetEnvironmentVariable("LD_PRELOAD") ?? string.Empty;
            // Contains is a plain substring test, so any preload value that mentions ptyshim.so
            // passes, whatever its directory.
            if (!preload.Contains("ptyshim.so"))
                throw new InvalidOperationException("Run the tests with stubs/minit400/ptyshim.so built and in LD_PRELOAD, as run-tests.sh does.");
            var register = new StubProcess("stubs/minit400/minit400.py", arguments);
            // The 500 ms read and write timeouts bound how long each dropped command in the fault
            // tests is waited for.
            new MiniT400SettingsService().Save(new MiniT400Settings
            {
                Enabled = true,
                PortName = register.Address,
                ReadTimeoutMs = 500,
                WriteTimeoutMs = 500,
                VerifyProductWrites = true
            });
            // The caller holds the returned process in a using declaration for the whole test.
            return register;
        }

        private static Product AddProduct(string code, string name, decimal price)
        {
            // The barcode is the fixed prefix followed by the code, so code 10001 gives
            // 4820000010001.
            var product = new Product { InternalCode = code, Name = name, RetailPrice = price, Barcodes = new List<string> { "48200000" + code } };
            new ProductRepository().Save(product, UserId);
            return product;
        }

        private static Sale PostSale(Product product, decimal quantity, params decimal[] cardPayments)
        {
            // One line is priced at the product's retail price, with one card payment per amount.
            // For example, 2 × 25.5 = 51 matches either a single 51 payment or the split 30 + 21
            // used in the fault tests.
            var sale = new Sale
            {
                WarehouseId = 1,
                CashRegisterId = 1,
                Items = { new SaleItem { ProductId = product.Id, InternalCode = product.InternalCode, ProductName = product.Name, UnitName = "шт", Quantity = quantity, UnitPrice = product.RetailPrice } },
                Payments = cardPayments.Select(x => new Payment { PaymentType = "Card", Amount = x }).ToList()
            };
            // enqueueMiniT400Receipt: true queues the sale for the register, and that queued
            // document is what FiscalizeSale, ProcessPendingDocuments and the Z-report block later
            // act on.
            new SaleRepository().PostSale(sale, UserId, enqueueMiniT400Receipt: true);
            return sale;
        }

        private static MiniT400Service PrepareRegister(out Product bread)
        {
            // Two products are added but only the bread is handed back. Feeding
            // BuildProductComparison straight into PushProducts loads both onto the register
            // before any sale refers to them.
            bread = AddProduct("10001", "Хліб житній", 25.5m);
            AddProduct("10002", "Молоко 2,5%", 38.9m);
            var service = new MiniT400Service();
            service.PushProducts(service.BuildProductComparison(), UserId);
            return service;
        }

        [Fact]
        public void ProductsPushedToTheRegisterReadBackEqual()
        {
            using var data = new TestData();
            using var register = StartRegister();
            AddProduct("10001", "Хліб житній", 25.5m);
            AddProduct("10002", "Молоко 2,5%", 38.9m);
            var service = new MiniT400Service();

            var before = service.BuildProductComparison();
            // Before any push, every catalogue product compares as absent from the register.
            Assert.All(before, row => Assert.Equal("MissingInRro", row.Status));
            // PushProducts returns how many rows it wrote, here both of them.
            Assert.Equal(2, service.PushProducts(before, UserId));

            var after = service.BuildProductComparison();
            // After the push both rows compare as Match, and the prices read back from the
            // register equal the catalogue prices of 25.5 and 38.9.
            Assert.Equal(new[] { "Match", "Match" }, after.Select(x => x.Status));
            Assert.Equal(new[] { 25.5m, 38.9m }, after.Select(x => x.RroPrice.Value));
        }

        [Fact]
        public void PostedSaleAndItsReturnAreFiscalizedWithTheirReceiptNumbers()
        {
            using var data = new TestData();
            using var register = StartRegister();
            var service = PrepareRegister(out var bread);
            var repository = new MiniT400Repository();

            var sale = PostSale(bread, 2m, 51m);
            var saleResult = service.FiscalizeSale(sale.Id, force: true);
            Assert.True(saleResult.Success, saleResult.Message);
            Assert.Equal("Done", repository.GetForSale(sale.Id).Status);
            // The first fiscal receipt leaves the counter at 1, and the return below leaves it at
            // 2, so each document advances the counter by one.
            Assert.Equal(1L, repository.GetForSale(sale.Id).ReceiptAfter);

            var items = new ReturnRepository().GetReturnableItems(sale.Id);
            // Returns 1 of the 2 loaves sold, with 25.5 paid back by card to match the single
            // unit.
            items[0].Quantity = 1m;
            var saleReturn = new SaleReturn { SaleId = sale.Id, Items = items, Payments = { new ReturnPayment { PaymentType = "Card", Amount = 25.5m } } };
            new ReturnRepository().PostReturn(saleReturn, UserId, false, true);
            var returnResult = service.FiscalizeReturn(saleReturn.Id);
            Assert.True(returnResult.Success, returnResult.Message);
            Assert.Equal("Done", repository.GetForReturn(saleReturn.Id).Status);
            Assert.Equal(2L, repository.GetForReturn(saleReturn.Id).ReceiptAfter);
        }

        [Fact]
        public void LinkLostOnTheFinalPaymentButBackForTheCancelLeavesTheSalePendingAndReconcilePrintsIt()
        {
            using var data = new TestData();
            // The second O2 (final payment) never reaches the register; the cancel and the status check do.
            using var register = StartRegister("--drop O2:2:1");
            var service = PrepareRegister(out var bread);
            var repository = new MiniT400Repository();
            // Two card payments, 30 and 21, make the receipt send the payment command twice, so
            // the drop rule can hit only the final one.
            var sale = PostSale(bread, 2m, 30m, 21m);

            var result = service.FiscalizeSale(sale.Id, force: true);
            // A failure the register answered for is reported as Blocked, and the sale stays
            // Pending rather than NeedsReview.
            Assert.True(result.Blocked, result.Message);
            Assert.Equal("Pending", repository.GetForSale(sale.Id).Status);

            // Once the link is back, the pending sale prints, and the counter still reads 1, so
            // the failed attempt used no receipt number.
            var processed = service.ProcessPendingDocuments();
            Assert.True(processed.Single().Success, processed.Single().Message);
            Assert.Equal("Done", repository.GetForSale(sale.Id).Status);
            Assert.Equal(1L, repository.GetForSale(sale.Id).ReceiptAfter);
        }

        [Fact]
        public void RegisterRefusingTheCashierPasswordLeavesTheSalePending()
        {
            using var data = new TestData();
            // The script expects password 4321, so the cashier login the service sends is refused.
            // The register's NAC1 reply is carried into the message, and the sale stays Pending.
            using var register = StartRegister("--cashier-password 4321");
            var service = PrepareRegister(out var bread);
            var sale = PostSale(bread, 1m, 25.5m);

            var result = service.FiscalizeSale(sale.Id, force: true);
            Assert.True(result.Blocked, result.Message);
            Assert.Contains("NAC1", result.Message);
            Assert.Equal("Pending", new MiniT400Repository().GetForSale(sale.Id).Status);
        }

        [Fact]
        public void LinkLostForTheRestOfTheSaleLeavesItNeedsReviewAndReconcileRetriesItOnlyOnceTheCounterIsKnownUnchanged()
        {
            using var data = new TestData();
            // The final O2, the cancel and the status check are all lost: the result is unknown.
            using var register = StartRegister("--drop O2:2:3");
            var service = PrepareRegister(out var bread);
            var repository = new MiniT400Repository();
            var sale = PostSale(bread, 2m, 30m, 21m);

            var result = service.FiscalizeSale(sale.Id, force: true);
            // With the cancel and the status check both lost, the outcome cannot be known, so the
            // sale is marked NeedsReview. A second forced FiscalizeSale keeps returning
            // NeedsReview instead of printing again.
            Assert.True(result.NeedsReview, result.Message);
            Assert.Equal("NeedsReview", repository.GetForSale(sale.Id).Status);
            Assert.True(service.FiscalizeSale(sale.Id, force: true).NeedsReview);

            // Inspection asks the register directly: the receipt is still open there, so a retry
            // is reported as not safe.
            var open = service.InspectNeedsReview("SALE", sale.Id);
            Assert.True(open.ReceiptOpen);
            Assert.False(open.SafeToRetry);

            // The operator cancels the open receipt on the register.
            using (var client = new MiniT400ProtocolClient(new MiniT400SettingsService().Load())) client.CancelReceipt();
            // After the cancel, inspection reports a retry as safe. ResetNeedsReviewToPending must
            // run first so that ProcessPendingDocuments picks the sale up, and a counter of 1
            // shows that only one receipt was ever completed.
            var reconcile = service.InspectNeedsReview("SALE", sale.Id);
            Assert.True(reconcile.SafeToRetry, reconcile.Message);
            service.ResetNeedsReviewToPending("SALE", sale.Id);
            Assert.True(service.ProcessPendingDocuments().Single().Success);
            Assert.Equal(1L, repository.GetForSale(sale.Id).ReceiptAfter);
        }

        [Fact]
        public void ZReportIsRefusedWhileADocumentIsPendingAndClosesTheShiftOtherwise()
        {
            using var data = new TestData();
            using var register = StartRegister();
            var service = PrepareRegister(out var bread);
            PostSale(bread, 1m, 25.5m);

            // With one sale still queued, PrintReport(true) throws the Z-report block message
            // instead of closing the shift.
            var refused = Assert.Throws<InvalidOperationException>(() => service.PrintReport(true));
            Assert.Contains("Z-звіт заблоковано", refused.Message);

            // Once the queue is processed, the shift is open. The Z-report then closes it, as the
            // second connection test shows.
            Assert.True(service.ProcessPendingDocuments().Single().Success);
            Assert.True(service.TestConnection().ShiftOpen);
            service.PrintReport(true);
            Assert.False(service.TestConnection().ShiftOpen);
        }
    }
}
