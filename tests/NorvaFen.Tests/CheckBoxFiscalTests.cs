/*
 * Each fiscal test sets up its own data, starts the stub with StartCheckBox, opens a shift through
 * the coordinator and posts a cash sale with PostCashSale. Results are then checked through the
 * repositories and, where needed, a direct API client. Opening a linked shift also opens a fiscal
 * shift, and sales and returns get fiscal codes. A failed receipt stays queued until retried, a
 * rejected one becomes an error, and closing waits for pending receipts. Fiscal codes end in a
 * running number, so the first receipt in a test is 000001 and the next 000002.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using Xunit;

namespace NorvaFen.Tests
{
    // Cash shifts and CheckBox fiscalization (ПРРО) against stubs/checkbox/checkbox_api.py.
    public class CheckBoxFiscalTests
    {
        /// <summary>
        /// Starts the stub on a free port with one register and one cashier, and points the API URL
        /// at it. Saved settings and secrets use the license key and PIN from the stub arguments.
        /// Extra arguments, such as a receipt failure count, are appended, and the caller disposes
        /// the returned stub.
        /// </summary>
        private static StubProcess StartCheckBox(string extra = "")
        {
            var stub = new StubProcess("stubs/checkbox/checkbox_api.py",
                "--port 0 --register lic-1=4000000001 --cashier 1234:kasa1:secret:Оксана --shift-delay 0.2 --receipt-delay 0.1 " + extra);
            Environment.SetEnvironmentVariable("NORVAFEN_CHECKBOX_API_URL", "http://127.0.0.1:" + stub.Address + "/api/v1/");
            var settings = new CheckBoxSettingsService();
            // Enabled with auto fiscalization and linked shifts, so opening and closing a cash
            // shift also drive the fiscal shift.
            settings.Save(new CheckBoxSettings { Enabled = true, AutoFiscalizeSales = true, LinkCashAndFiscalShifts = true, TimeoutSeconds = 10 });
            settings.SaveSecrets(new CheckBoxSecrets { LicenseKey = "lic-1", CashierPinCode = "1234" });
            return stub;
        }

        /// <summary>
        /// Creates a product and posts a cash sale of the given quantity at 25.5, paid in full: the
        /// default 2 units give 51, the amount later used as closing cash. The sale is queued for
        /// fiscalization and its id is returned.
        /// </summary>
        private static long PostCashSale(decimal quantity = 2m)
        {
            long productId = new ProductRepository().Save(new Product
            {
                InternalCode = "70001", Sku = "CB-1", Name = "Хліб", UnitName = "шт",
                PurchasePrice = 10m, RetailPrice = 25.5m, IsActive = true, Barcodes = new List<string>()
            }, 1, "Test");
            var sale = new Sale
            {
                WarehouseId = 1,
                CashRegisterId = 1,
                Items = new List<SaleItem> { new SaleItem { ProductId = productId, InternalCode = "70001", ProductName = "Хліб", UnitName = "шт", Quantity = quantity, UnitPrice = 25.5m } },
                Payments = new List<Payment> { new Payment { PaymentType = "Cash", Amount = quantity * 25.5m } }
            };
            return new SaleRepository().PostSale(sale, 1, enqueueFiscalReceipt: true);
        }

        /// <summary>
        /// Builds an API client from the settings saved by StartCheckBox, to read the stub's state
        /// directly.
        /// </summary>
        private static CheckBoxApiService Api()
        {
            var settings = new CheckBoxSettingsService();
            return new CheckBoxApiService(settings.Load(), settings.LoadSecrets());
        }

        [Fact]
        public async Task OpeningLinkedCashShiftOpensAndLinksTheFiscalShift()
        {
            using var data = new TestData();
            using var stub = StartCheckBox();

            // Opens with 100 of opening cash.
            ShiftCoordinationResult result = await new CashFiscalShiftCoordinator().OpenAsync(1, 100m, 1);

            Assert.True(result.LinkedMode);
            Assert.Equal("OPENED", result.FiscalStatus.ShiftStatus);
            // The fiscal number is the one the stub maps the license key to.
            Assert.Equal("4000000001", result.FiscalStatus.CashRegisterFiscalNumber);
            // The local cash shift is linked to the provider shift id, and the stub reports the
            // same open shift.
            Assert.Equal(result.FiscalStatus.ShiftId, new FiscalRepository().GetShiftForLocalCashShift(result.LocalShift.Id).ProviderShiftId);
            Assert.Equal(result.FiscalStatus.ShiftId, (await Api().GetStatusAsync()).ShiftId);
        }

        [Fact]
        public async Task SaleIsFiscalizedWithAFiscalCode()
        {
            using var data = new TestData();
            using var stub = StartCheckBox();
            // A fiscal shift must be open before the sale can be fiscalized.
            await new CashFiscalShiftCoordinator().OpenAsync(1, 0m, 1);
            long saleId = PostCashSale();

            FiscalizationResult result = await new FiscalReceiptProcessor().TryFiscalizeSaleAsync(saleId);

            Assert.True(result.IsFiscalized, result.Message);
            // The first receipt of the test gets the first running number.
            Assert.Equal("TEST-4000000001-000001", result.FiscalCode);
            FiscalReceiptRecord record = new FiscalRepository().GetForSale(saleId);
            Assert.Equal("Done", record.Status);
            // The provider receipt id equals the request id the record was sent with, and the code
            // is also stored on the sale.
            Assert.Equal(record.RequestId, record.ProviderReceiptId);
            Assert.Equal("TEST-4000000001-000001", new SaleRepository().GetById(saleId).FiscalCode);
        }

        [Fact]
        public async Task ReturnIsFiscalizedAgainstTheOriginalReceipt()
        {
            using var data = new TestData();
            using var stub = StartCheckBox();
            await new CashFiscalShiftCoordinator().OpenAsync(1, 0m, 1);
            long saleId = PostCashSale();
            var processor = new FiscalReceiptProcessor();
            // Fiscalizing the sale first gives it a provider receipt id that the return can refer
            // to.
            await processor.TryFiscalizeSaleAsync(saleId);
            var returns = new ReturnRepository();
            SaleReturnItem item = returns.GetReturnableItems(saleId).Single();
            // Returns 1 of the 2 sold units, refunding 25.5 in cash.
            item.Quantity = 1m;
            long returnId = returns.PostReturn(new SaleReturn
            {
                SaleId = saleId,
                Items = new List<SaleReturnItem> { item },
                Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = "Cash", Amount = 25.5m } }
            }, 1, enqueueFiscalReturn: true);

            FiscalizationResult result = await processor.TryFiscalizeReturnAsync(returnId);

            Assert.True(result.IsFiscalized, result.Message);
            // The return is the second receipt, so it gets number 000002.
            Assert.Equal("TEST-4000000001-000002", result.FiscalCode);
            string saleReceiptId = new FiscalRepository().GetForSale(saleId).ProviderReceiptId;
            // The stored response must carry the sale's receipt id as the related receipt.
            Assert.Contains("\"related_receipt_id\":\"" + saleReceiptId + "\"", new FiscalRepository().GetForReturn(returnId).ResponseJson);
        }

        [Fact]
        public async Task ReceiptTheServiceFailsStaysQueuedAndTheRetrySendsIt()
        {
            using var data = new TestData();
            // With one failing receipt, the first send must end in Retry.
            using var stub = StartCheckBox("--fail-receipts 1");
            await new CashFiscalShiftCoordinator().OpenAsync(1, 0m, 1);
            long saleId = PostCashSale();
            var processor = new FiscalReceiptProcessor();
            var fiscal = new FiscalRepository();

            FiscalizationResult first = await processor.TryFiscalizeSaleAsync(saleId);

            Assert.Equal("Retry", first.Status);
            Assert.Equal("Retry", fiscal.GetForSale(saleId).Status);
            // The record stays in the pending queue rather than being dropped.
            Assert.Equal(1, fiscal.GetQueueStats().Pending);

            // Recovery Center: reset the record, then verify or resend it by the same request id.
            fiscal.ResetForRetry(saleId);
            // Resent by the same request id, the receipt succeeds and moves from pending to done.
            FiscalizationResult retried = await processor.VerifyOrRetryAsync(fiscal.GetForSale(saleId));

            Assert.True(retried.IsFiscalized, retried.Message);
            Assert.Equal(0, fiscal.GetQueueStats().Pending);
            Assert.Equal(1, fiscal.GetQueueStats().Done);
        }

        [Fact]
        public async Task ReceiptTheServiceRejectsIsAnErrorAndNotRetried()
        {
            using var data = new TestData();
            using var stub = StartCheckBox();
            new CashRepository().OpenShift(1, 0m, 1); // local shift only: CheckBox has no open shift
            long saleId = PostCashSale();

            // Without a fiscal shift the receipt is rejected: the result is Error, not pending,
            // and no processable receipt is left among up to 50, so it won't be retried.
            FiscalizationResult result = await new FiscalReceiptProcessor().TryFiscalizeSaleAsync(saleId);

            Assert.Equal("Error", result.Status);
            Assert.False(result.IsPending);
            Assert.Empty(new FiscalRepository().GetProcessableReceipts(50));
        }

        [Fact]
        public async Task ClosingLinkedShiftIsRefusedWhileReceiptsArePendingThenClosesBoth()
        {
            using var data = new TestData();
            using var stub = StartCheckBox("--fail-receipts 1");
            var coordinator = new CashFiscalShiftCoordinator();
            ShiftCoordinationResult opened = await coordinator.OpenAsync(1, 0m, 1);
            long saleId = PostCashSale();
            // The failed send leaves one receipt pending.
            await new FiscalReceiptProcessor().TryFiscalizeSaleAsync(saleId);

            // Closing with 51, the 0 opening cash plus the 51 sale, is refused while a receipt is
            // pending, and the local shift stays open.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.CloseAsync(1, 51m, 1));
            Assert.Contains("Зміну не закрито", refused.Message);
            Assert.NotNull(new CashRepository().GetOpenShift(1));

            new FiscalRepository().ResetForRetry(saleId);
            // After the reset, closing sends the pending receipt and closes both shifts: the
            // receipt ends Done, the fiscal shift record is CLOSED and the stub reports no open
            // shift.
            ShiftCoordinationResult closed = await coordinator.CloseAsync(1, 51m, 1);

            Assert.Equal("CLOSED", closed.FiscalStatus.ShiftStatus);
            Assert.Equal("Closed", closed.LocalShift.Status);
            Assert.Null(new CashRepository().GetOpenShift(1));
            Assert.Equal("Done", new FiscalRepository().GetForSale(saleId).Status);
            Assert.Equal("CLOSED", new FiscalRepository().GetShiftByProviderId(opened.FiscalStatus.ShiftId).Status);
            Assert.True(string.IsNullOrEmpty((await Api().GetStatusAsync()).ShiftId));
        }

        [Fact]
        public async Task CashInOutAndACorrectedMovementChangeTheExpectedBalance()
        {
            using var data = new TestData();
            var cash = new CashRepository();
            await new CashFiscalShiftCoordinator().OpenAsync(1, 100m, 1); // CheckBox disabled: local shift only

            cash.AddCashIn(1, 50m, "Розмінна монета", 1);
            cash.AddCashOut(1, 30m, "Інкасація", 1);
            // Expected balance is 100 + 50 − 30 = 120.
            Assert.Equal(120m, cash.GetExpectedBalance(1));

            CashMovement cashOut = cash.GetCashOutsForDate(DateTime.Today, 1).Single();
            // Correcting the cash-out from 30 to 20 gives 100 + 50 − 20 = 130; cash-outs are
            // stored as negative amounts.
            cash.UpdateManualMovement(cashOut.Id, 20m, "Інкасація, виправлена сума", 1);

            Assert.Equal(130m, cash.GetExpectedBalance(1));
            Assert.Equal(-20m, cash.GetCashOutsForDate(DateTime.Today, 1).Single().Amount);
        }
    }
}
