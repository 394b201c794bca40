/*
 * Turns stored sales and returns into fiscal receipt requests, sends them through
 * CheckBoxApiService and records each outcome in FiscalRepository's queue. Public entry points
 * take one static semaphore, so only one fiscalization runs at a time across all instances. The
 * Core methods assume the caller already holds that gate. A document is queued, checked, turned
 * into a payload of whole hundredths and thousandths, stored, then sent. The remote status or
 * exception becomes Done, Created, Retry, Error or NeedsReview in a FiscalizationResult. A static
 * shutdown flag lets the host stop new work and wait for running work to finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class FiscalReceiptProcessor
    {
        /// <summary>
        /// Static, so every processor instance shares one gate. The count of 1 allows a single
        /// holder, and the semaphore is not reentrant: code that already holds it must call the
        /// Core methods, not the public wrappers, or it waits on itself.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set to 1 while shutdown quiescing is active and 0 otherwise. It is read and written only
        /// through Interlocked, so threads that are not holding the gate still see the current
        /// value.
        /// </summary>
        private static int _shutdownQuiescing;
        private readonly FiscalRepository _fiscalRepository = new FiscalRepository();
        private readonly SaleRepository _saleRepository = new SaleRepository();
        private readonly ReturnRepository _returnRepository = new ReturnRepository();
        private readonly CheckBoxSettingsService _settingsService = new CheckBoxSettingsService();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        /// <summary>
        /// Raises the flag first, so new callers get a Retry result at once instead of queuing on
        /// the gate. It then waits up to the timeout for the gate. Getting the gate means no
        /// fiscalization is running.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> BeginShutdownQuiesceAsync(TimeSpan timeout)
        {
            Interlocked.Exchange(ref _shutdownQuiescing, 1);
            // On timeout the flag is cleared again, so a shutdown that did not complete does not
            // leave the processor refusing work.
            if (!await Gate.WaitAsync(timeout).ConfigureAwait(false))
            {
                Interlocked.Exchange(ref _shutdownQuiescing, 0);
                return false;
            }
            // The gate is released at once. It was taken only to prove that the running work has
            // drained, and the still-raised flag keeps later callers out.
            Gate.Release();
            return true;
        }
        public static void CancelShutdownQuiesce()
        {
            Interlocked.Exchange(ref _shutdownQuiescing, 0);
        }
        /// <summary>
        /// A CompareExchange of 0 with 0 never changes the value; it is an atomic, fenced read of
        /// the flag.
        /// </summary>
        private static bool IsShutdownQuiescing { get { return Interlocked.CompareExchange(ref _shutdownQuiescing, 0, 0) != 0; } }
        /// <summary>
        /// Builds the result returned while shutdown quiescing is active. Only the id field that
        /// matches the document type is filled (SELL sets SaleId, RETURN sets ReturnId). It is
        /// marked pending Retry, so callers treat the document as queued rather than failed.
        /// </summary>
        private static FiscalizationResult QuiescingResult(string documentType, long id)
        {
            return new FiscalizationResult
            {
                SaleId = string.Equals(documentType, "SELL", StringComparison.OrdinalIgnoreCase) ? id : 0,
                ReturnId = string.Equals(documentType, "RETURN", StringComparison.OrdinalIgnoreCase) ? id : 0,
                DocumentType = documentType,
                Status = "Retry",
                IsPending = true,
                Message = "NorvaFen завершує роботу. Фіскальний документ лишився у безпечній локальній черзі й буде дозвірений після наступного запуску."
            };
        }

        /// <summary>
        /// The flag is checked twice. The first check skips waiting on the gate. The second check
        /// catches a shutdown that started while this call was waiting.
        /// </summary>
        public async System.Threading.Tasks.Task<FiscalizationResult> TryFiscalizeSaleAsync(long saleId, bool force = false)
        {
            if (IsShutdownQuiescing) return QuiescingResult("SELL", saleId);
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (IsShutdownQuiescing) return QuiescingResult("SELL", saleId);
                return await TryFiscalizeSaleCoreAsync(saleId, force).ConfigureAwait(false);
            }
            finally { Gate.Release(); }
        }

        public async System.Threading.Tasks.Task<FiscalizationResult> TryFiscalizeReturnAsync(long returnId, bool force = false)
        {
            if (IsShutdownQuiescing) return QuiescingResult("RETURN", returnId);
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (IsShutdownQuiescing) return QuiescingResult("RETURN", returnId);
                return await TryFiscalizeReturnCoreAsync(returnId, force).ConfigureAwait(false);
            }
            finally { Gate.Release(); }
        }

        /// <summary>
        /// Works through up to maxItems queued records under one hold of the gate and returns how
        /// many it attempted, failures included. Zero is returned when quiescing, when
        /// fiscalization is disabled, or when the settings turn off background processing and force
        /// is false.
        /// </summary>
        public async System.Threading.Tasks.Task<int> ProcessPendingReceiptsAsync(int maxItems = 5, bool force = false)
        {
            if (IsShutdownQuiescing) return 0;
            CheckBoxSettings settings = _settingsService.Load();
            if (!settings.Enabled) return 0;
            // This evaluates as (both AutoFiscalizeSales and LinkCashAndFiscalShifts off) OR
            // RetryPendingSales off. Either case skips the run unless force is true.
            if (!force && (!settings.AutoFiscalizeSales && !settings.LinkCashAndFiscalShifts || !settings.RetryPendingSales)) return 0;

            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (IsShutdownQuiescing) return 0;
                // The gate is held from here to the end. The Core methods are called directly
                // below because calling the public wrappers would wait on the same gate forever.
                List<FiscalReceiptRecord> records = _fiscalRepository.GetProcessableReceipts(maxItems);
                int processed = 0;
                foreach (FiscalReceiptRecord record in records)
                {
                    FiscalizationResult result = null;
                    try
                    {
                        // A record counts as a return only when both the type and ReturnId agree.
                        // Otherwise any record with a SaleId is handled as a sale, and a record
                        // with neither id is flagged for review.
                        if (string.Equals(record.DocumentType, "RETURN", StringComparison.OrdinalIgnoreCase) && record.ReturnId.HasValue)
                            result = await TryFiscalizeReturnCoreAsync(record.ReturnId.Value, true).ConfigureAwait(false);
                        else if (record.SaleId.HasValue)
                            result = await TryFiscalizeSaleCoreAsync(record.SaleId.Value, true).ConfigureAwait(false);
                        else
                        {
                            _fiscalRepository.MarkNeedsReview(record.Id, "Фіскальний запис не прив'язаний до локального документа.");
                            result = new FiscalizationResult { Status = "NeedsReview", NeedsReview = true };
                        }
                    }
                    catch (Exception ex)
                    {
                        // Marking the record can itself fail, for example if the repository is
                        // unavailable. That failure is swallowed so one bad record does not end
                        // the loop or leave the gate unreleased.
                        try { _fiscalRepository.MarkNeedsReview(record.Id, "Неочікувана локальна помилка обробника черги: " + Friendly(ex)); } catch { }
                        result = new FiscalizationResult { Status = "NeedsReview", NeedsReview = true, Message = Friendly(ex) };
                    }
                    processed++;
                    // A pending Retry means the last send failed with a transient error. The batch
                    // stops there so the remaining records are not sent into the same failure, and
                    // they stay queued for the next run.
                    if (result != null && result.IsPending && string.Equals(result.Status, "Retry", StringComparison.OrdinalIgnoreCase)) break;
                }
                return processed;
            }
            finally { Gate.Release(); }
        }

        /// <summary>
        /// Kept as an alias that forwards straight to ProcessPendingReceiptsAsync, which handles
        /// both sales and returns.
        /// </summary>
        public System.Threading.Tasks.Task<int> ProcessPendingSalesAsync(int maxItems = 5, bool force = false)
        {
            return ProcessPendingReceiptsAsync(maxItems, force);
        }

        /// <summary>
        /// Re-sends one queued record through the gated public methods with force set. The type and
        /// id checks match the background loop. An unlinked record gets a NeedsReview result here,
        /// but unlike the loop, the record itself is not updated.
        /// </summary>
        public async System.Threading.Tasks.Task<FiscalizationResult> VerifyOrRetryAsync(FiscalReceiptRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            if (string.Equals(record.DocumentType, "RETURN", StringComparison.OrdinalIgnoreCase) && record.ReturnId.HasValue)
                return await TryFiscalizeReturnAsync(record.ReturnId.Value, true).ConfigureAwait(false);
            if (record.SaleId.HasValue)
                return await TryFiscalizeSaleAsync(record.SaleId.Value, true).ConfigureAwait(false);
            return new FiscalizationResult { DocumentType = record.DocumentType, Status = "NeedsReview", NeedsReview = true, Message = "Фіскальний запис не прив'язаний до локального документа." };
        }

        private async System.Threading.Tasks.Task<FiscalizationResult> TryFiscalizeSaleCoreAsync(long saleId, bool force)
        {
            // Settings are reloaded on every call, so a change to the settings takes effect on the
            // next document without restarting.
            CheckBoxSettings settings = _settingsService.Load();
            if (!settings.Enabled) return SaleResult(saleId, null, "Disabled", false, false, false, "Інтеграція ПРРО вимкнена.");
            if (!force && !settings.AutoFiscalizeSales && !settings.LinkCashAndFiscalShifts) return SaleResult(saleId, null, "Disabled", false, false, false, "Автоматичну фіскалізацію продажів вимкнено.");

            // The existing queue record is reused when there is one. This means repeated calls for
            // the same sale keep one record and one RequestId rather than creating a new request.
            FiscalReceiptRecord record = _fiscalRepository.GetForSale(saleId) ?? _fiscalRepository.EnsureSaleQueued(saleId);
            if (record == null) return SaleResult(saleId, null, "Error", false, false, true, "Не вдалося створити локальну чергу ПРРО.");
            // A record already Done returns success with its stored fiscal code and sends nothing,
            // so calling this again for a fiscalized sale is harmless.
            if (string.Equals(record.Status, "Done", StringComparison.OrdinalIgnoreCase)) return SaleResult(saleId, record.RequestId, record.Status, true, false, false, CodeMessage("Чек уже фіскалізовано", record.FiscalCode), record.FiscalCode);

            Sale sale = _saleRepository.GetById(saleId);
            if (sale == null)
            {
                _fiscalRepository.MarkNeedsReview(record.Id, "Локальний продаж #" + saleId + " не знайдено.");
                return SaleResult(saleId, record.RequestId, "NeedsReview", false, false, true, "Локальний продаж не знайдено.");
            }
            // Debt payments are rejected here, before the payload is built. BuildPayments only
            // maps Cash and Card, and this check turns the case into a clear review message
            // instead of a generic unsupported-type error.
            if (sale.Payments.Any(p => string.Equals(p.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase)))
            {
                string message = "Продаж містить оплату «В борг». NorvaFen не підміняє її готівкою або карткою; потрібна ручна перевірка ПРРО.";
                _fiscalRepository.MarkNeedsReview(record.Id, message);
                return SaleResult(saleId, record.RequestId, "NeedsReview", false, false, true, message);
            }

            Dictionary<string, object> payload;
            // Validation errors in the payload builders surface as exceptions. Any exception is
            // stored as the review reason and returned as NeedsReview, with no network call made.
            try { payload = BuildSellPayload(sale, record.RequestId); }
            catch (Exception ex)
            {
                _fiscalRepository.MarkNeedsReview(record.Id, ex.Message);
                return SaleResult(saleId, record.RequestId, "NeedsReview", false, false, true, ex.Message);
            }
            // Sales pass their id as saleId and 0 as returnId. SendAsync uses isReturn to decide
            // which id goes into the result.
            return await SendAsync(record, payload, false, saleId, 0).ConfigureAwait(false);
        }

        private async System.Threading.Tasks.Task<FiscalizationResult> TryFiscalizeReturnCoreAsync(long returnId, bool force)
        {
            CheckBoxSettings settings = _settingsService.Load();
            if (!settings.Enabled) return ReturnResult(returnId, null, "Disabled", false, false, false, "Інтеграція ПРРО вимкнена.");
            if (!force && !settings.AutoFiscalizeSales && !settings.LinkCashAndFiscalShifts) return ReturnResult(returnId, null, "Disabled", false, false, false, "Автоматичну фіскалізацію вимкнено.");

            FiscalReceiptRecord record = _fiscalRepository.GetForReturn(returnId) ?? _fiscalRepository.EnsureReturnQueued(returnId);
            if (record == null) return ReturnResult(returnId, null, "Error", false, false, true, "Не вдалося створити локальну чергу фіскального повернення.");
            if (string.Equals(record.Status, "Done", StringComparison.OrdinalIgnoreCase)) return ReturnResult(returnId, record.RequestId, record.Status, true, false, false, CodeMessage("Повернення вже фіскалізовано", record.FiscalCode), record.FiscalCode);

            SaleReturn saleReturn = _returnRepository.GetById(returnId);
            if (saleReturn == null)
            {
                _fiscalRepository.MarkNeedsReview(record.Id, "Локальне повернення #" + returnId + " не знайдено.");
                return ReturnResult(returnId, record.RequestId, "NeedsReview", false, false, true, "Локальне повернення не знайдено.");
            }
            // A return is only sent after the original sale has a Done fiscal record. The payload
            // links to that receipt, so an original that is missing or not yet fiscalized sends
            // the return to review instead.
            Sale original = _saleRepository.GetById(saleReturn.SaleId);
            FiscalReceiptRecord originalFiscal = _fiscalRepository.GetForSale(saleReturn.SaleId);
            if (original == null || originalFiscal == null || !string.Equals(originalFiscal.Status, "Done", StringComparison.OrdinalIgnoreCase))
            {
                string message = "Початковий продаж ще не має підтвердженого фіскального чека. Спочатку відновіть/фіскалізуйте продаж, потім повторіть повернення.";
                _fiscalRepository.MarkNeedsReview(record.Id, message);
                return ReturnResult(returnId, record.RequestId, "NeedsReview", false, false, true, message);
            }
            if (saleReturn.Payments.Any(p => string.Equals(p.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase)))
            {
                string message = "Фіскальне повернення з операцією «Зменшення боргу» не підтримується як CASH/CASHLESS і потребує ручної перевірки.";
                _fiscalRepository.MarkNeedsReview(record.Id, message);
                return ReturnResult(returnId, record.RequestId, "NeedsReview", false, false, true, message);
            }
            Dictionary<string, object> payload;
            try { payload = BuildReturnPayload(saleReturn, original, originalFiscal, record.RequestId); }
            catch (Exception ex)
            {
                _fiscalRepository.MarkNeedsReview(record.Id, ex.Message);
                return ReturnResult(returnId, record.RequestId, "NeedsReview", false, false, true, ex.Message);
            }
            return await SendAsync(record, payload, true, 0, returnId).ConfigureAwait(false);
        }

        private async System.Threading.Tasks.Task<FiscalizationResult> SendAsync(FiscalReceiptRecord record, Dictionary<string, object> payload, bool isReturn, long saleId, long returnId)
        {
            // The serialized payload is saved before the attempt is counted and before any network
            // call. The stored request therefore matches exactly what is sent.
            _fiscalRepository.SaveRequest(record.Id, _json.Serialize(payload));
            // The attempt number returned here is passed to MarkRetry if this attempt fails
            // transiently.
            int attempt = _fiscalRepository.BeginAttempt(record.Id);
            try
            {
                // The API client is built per send from freshly loaded settings and secrets, so
                // changed credentials apply to the next attempt.
                var api = new CheckBoxApiService(_settingsService.Load(), _settingsService.LoadSecrets());
                // The record's RequestId is both the call argument and the payload "id", so every
                // retry of a document sends the same identifier.
                CheckBoxReceiptStatus created = isReturn
                    ? await api.FiscalizeReturnAsync(record.RequestId, payload).ConfigureAwait(false)
                    : await api.FiscalizeSellAsync(record.RequestId, payload).ConfigureAwait(false);
                if (created == null) throw new InvalidOperationException("Checkbox не повернув стан створеного чека.");
                // The remote state is stored before the status is examined. Done, Error and
                // in-progress responses are therefore all recorded in the queue.
                _fiscalRepository.MarkRemoteState(record.Id, created);
                // A null status becomes empty and is compared in trimmed upper case. Anything
                // other than DONE or ERROR, empty included, is treated as accepted and still
                // processing.
                string status = (created.Status ?? string.Empty).Trim().ToUpperInvariant();
                if (status == "DONE")
                {
                    string message = CodeMessage(isReturn ? "Фіскальне повернення успішно створено" : "Фіскальний чек успішно створено", created.FiscalCode);
                    return isReturn ? ReturnResult(returnId, record.RequestId, "Done", true, false, false, message, created.FiscalCode) : SaleResult(saleId, record.RequestId, "Done", true, false, false, message, created.FiscalCode);
                }
                if (status == "ERROR")
                {
                    string message = string.IsNullOrWhiteSpace(created.ErrorMessage) ? "Checkbox повернув статус ERROR." : "Checkbox: " + created.ErrorMessage;
                    return isReturn ? ReturnResult(returnId, record.RequestId, "Error", false, false, true, message, created.FiscalCode) : SaleResult(saleId, record.RequestId, "Error", false, false, true, message, created.FiscalCode);
                }
                string pending = "Checkbox прийняв документ; фіскалізація ще обробляється.";
                return isReturn ? ReturnResult(returnId, record.RequestId, "Created", false, true, false, pending, created.FiscalCode) : SaleResult(saleId, record.RequestId, "Created", false, true, false, pending, created.FiscalCode);
            }
            catch (Exception ex)
            {
                // Timeouts, connection failures, HTTP 408, 429 and 5xx responses are scheduled for
                // retry and come back as pending. Every other exception, including the
                // null-response error thrown above, marks the record as Error.
                if (IsTransient(ex))
                {
                    _fiscalRepository.MarkRetry(record.Id, ex.Message, attempt);
                    string pending = "Документ поставлено в чергу повторної спроби: " + Friendly(ex);
                    return isReturn ? ReturnResult(returnId, record.RequestId, "Retry", false, true, false, pending) : SaleResult(saleId, record.RequestId, "Retry", false, true, false, pending);
                }
                _fiscalRepository.MarkError(record.Id, ex.Message);
                string message = "ПРРО відхилив документ: " + Friendly(ex);
                return isReturn ? ReturnResult(returnId, record.RequestId, "Error", false, false, true, message) : SaleResult(saleId, record.RequestId, "Error", false, false, true, message);
            }
        }

        /// <summary>
        /// Builds the sell payload and checks that line totals and payments each add up to the sale
        /// total in whole hundredths. Any mismatch throws, so the remote side never receives a
        /// receipt whose parts disagree.
        /// </summary>
        private static Dictionary<string, object> BuildSellPayload(Sale sale, string requestId)
        {
            if (sale.Items == null || sale.Items.Count == 0) throw new InvalidOperationException("У продажі немає товарів для фіскального чека.");
            if (sale.Payments == null || sale.Payments.Count == 0) throw new InvalidOperationException("У продажі немає оплат для фіскального чека.");
            var goods = new List<object>();
            long goodsTotal = 0;
            foreach (SaleItem item in sale.Items)
            {
                goods.Add(BuildGoodRow(item.ProductId, item.InternalCode, item.Barcode, item.ProductName, item.Quantity, item.UnitPrice, item.LineTotal, false));
                goodsTotal += ToKopiykas(item.LineTotal);
            }
            List<object> payments = BuildPayments(sale.Payments.Select(p => new PaymentValue { Type = p.PaymentType, Amount = p.Amount }));
            // Payments are summed separately from BuildPayments. BuildPayments rejects negative
            // amounts and unknown types, but the sum is checked against the total here.
            long paymentTotal = sale.Payments.Sum(p => ToKopiykas(p.Amount));
            long saleTotal = ToKopiykas(sale.TotalAmount);
            // Each line is rounded to hundredths before it is summed. A total is accepted only if
            // these rounded lines add up exactly to the rounded sale total.
            if (goodsTotal != saleTotal) throw new InvalidOperationException("Локальна сума позицій не збігається із сумою продажу після перерахунку в копійки.");
            if (paymentTotal != saleTotal) throw new InvalidOperationException("Сума оплат не збігається із сумою продажу після перерахунку в копійки.");
            return new Dictionary<string, object>
            {
                { "id", requestId }, { "cashier_name", string.IsNullOrWhiteSpace(sale.CreatedByName) ? "NorvaFen" : sale.CreatedByName }, { "goods", goods }, { "payments", payments },
                { "context", new Dictionary<string, object> { { "norvafen_sale_id", sale.Id.ToString() }, { "norvafen_sale_number", sale.Number ?? string.Empty }, { "norvafen_request_id", requestId } } }
            };
        }

        /// <summary>
        /// Mirrors BuildSellPayload for a return. It also links the original fiscal receipt through
        /// related_receipt_id and marks every goods row with is_return.
        /// </summary>
        private static Dictionary<string, object> BuildReturnPayload(SaleReturn saleReturn, Sale original, FiscalReceiptRecord originalFiscal, string requestId)
        {
            if (saleReturn.Items == null || saleReturn.Items.Count == 0) throw new InvalidOperationException("У поверненні немає товарів.");
            if (saleReturn.Payments == null || saleReturn.Payments.Count == 0) throw new InvalidOperationException("У поверненні немає способу повернення коштів.");
            // Duplicate item ids in the original sale make ToDictionary throw. The caller catches
            // that exception and sends the return to review.
            Dictionary<long, SaleItem> originalItems = original.Items.ToDictionary(x => x.Id);
            var goods = new List<object>();
            long goodsTotal = 0;
            foreach (SaleReturnItem item in saleReturn.Items)
            {
                // A return line whose source item is no longer in the original sale falls back to
                // the return's own Sku as its code and is sent without a barcode.
                SaleItem source; originalItems.TryGetValue(item.SaleItemId, out source);
                string code = source == null ? item.Sku : source.InternalCode;
                string barcode = source == null ? null : source.Barcode;
                goods.Add(BuildGoodRow(item.ProductId, code, barcode, item.ProductName, item.Quantity, item.UnitPrice, item.LineTotal, true));
                goodsTotal += ToKopiykas(item.LineTotal);
            }
            List<object> payments = BuildPayments(saleReturn.Payments.Select(p => new PaymentValue { Type = p.PaymentType, Amount = p.Amount }));
            long paymentTotal = saleReturn.Payments.Sum(p => ToKopiykas(p.Amount));
            long returnTotal = ToKopiykas(saleReturn.TotalAmount);
            if (goodsTotal != returnTotal) throw new InvalidOperationException("Сума позицій повернення не збігається із локальною сумою після перерахунку в копійки.");
            if (paymentTotal != returnTotal) throw new InvalidOperationException("Checkbox вимагає, щоб сума виплат дорівнювала сумі чека повернення.");
            // The provider's receipt id is preferred. The original record's RequestId is used only
            // when no provider id was stored.
            string originalUuid = string.IsNullOrWhiteSpace(originalFiscal.ProviderReceiptId) ? originalFiscal.RequestId : originalFiscal.ProviderReceiptId;
            if (string.IsNullOrWhiteSpace(originalUuid)) throw new InvalidOperationException("Не знайдено UUID початкового фіскального чека для related_receipt_id.");
            return new Dictionary<string, object>
            {
                { "id", requestId }, { "cashier_name", string.IsNullOrWhiteSpace(saleReturn.CreatedByName) ? "NorvaFen" : saleReturn.CreatedByName },
                { "goods", goods }, { "payments", payments }, { "related_receipt_id", originalUuid }, { "technical_return", false },
                { "context", new Dictionary<string, object> { { "norvafen_return_id", saleReturn.Id.ToString() }, { "norvafen_return_number", saleReturn.Number ?? string.Empty }, { "norvafen_sale_id", saleReturn.SaleId.ToString() }, { "norvafen_original_fiscal_receipt_id", originalUuid }, { "norvafen_request_id", requestId } } }
            };
        }

        /// <summary>
        /// Builds one goods row: quantity in thousandths, price and total in hundredths. When the
        /// line total differs from the rounded price times quantity, the gap is added as a discount
        /// or extra charge, so the row adds up to the local line total.
        /// </summary>
        private static Dictionary<string, object> BuildGoodRow(long productId, string internalCode, string barcode, string name, decimal quantity, decimal unitPrice, decimal lineTotal, bool isReturn)
        {
            long qty = ToThousandths(quantity);
            if (qty <= 0) throw new InvalidOperationException("Некоректна кількість у позиції «" + name + "».");
            long unit = ToKopiykas(unitPrice);
            long total = ToKopiykas(lineTotal);
            // Example: quantity 1.5 gives qty 1500 and price 10.99 gives unit 1099. 1099 * 1500 /
            // 1000 = 1648.5, which rounds away from zero to 1649.
            long calculated = RoundDiv(unit * qty, 1000);
            // Continuing the example: a line total of 16.00 is 1600, so the adjustment is 1600 -
            // 1649 = -49. That becomes a DISCOUNT row with value 49. A positive gap becomes an
            // EXTRA_CHARGE.
            long adjustment = total - calculated;
            var good = new Dictionary<string, object>
            {
                { "code", string.IsNullOrWhiteSpace(internalCode) ? "NORVAFEN-" + productId : internalCode.Trim() },
                { "name", string.IsNullOrWhiteSpace(name) ? "Товар " + productId : name.Trim() }, { "price", unit }
            };
            if (!string.IsNullOrWhiteSpace(barcode)) good["barcode"] = barcode.Trim();
            var row = new Dictionary<string, object> { { "good", good }, { "quantity", qty }, { "is_return", isReturn } };
            if (adjustment != 0)
            {
                row["discounts"] = new List<object> { new Dictionary<string, object>
                {
                    { "type", adjustment < 0 ? "DISCOUNT" : "EXTRA_CHARGE" }, { "mode", "VALUE" }, { "value", Math.Abs(adjustment) },
                    { "name", adjustment < 0 ? "Знижка / коригування NorvaFen" : "Округлення NorvaFen" }
                } };
            }
            return row;
        }
        private sealed class PaymentValue { public string Type; public decimal Amount; }
        /// <summary>
        /// Maps each payment to a row with its amount in whole hundredths. Only Cash (to CASH) and
        /// Card (to CASHLESS) are accepted, compared without regard to case. Any other type, null
        /// included, throws.
        /// </summary>
        private static List<object> BuildPayments(IEnumerable<PaymentValue> source)
        {
            var payments = new List<object>();
            foreach (PaymentValue payment in source)
            {
                long amount = ToKopiykas(payment.Amount);
                if (amount < 0) throw new InvalidOperationException("Сума оплати не може бути від'ємною.");
                string type; string label;
                if (string.Equals(payment.Type, "Cash", StringComparison.OrdinalIgnoreCase)) { type = "CASH"; label = "Готівка"; }
                else if (string.Equals(payment.Type, "Card", StringComparison.OrdinalIgnoreCase)) { type = "CASHLESS"; label = "Картка"; }
                else throw new InvalidOperationException("Тип оплати «" + (payment.Type ?? string.Empty) + "» не підтримується фіскальним чеком.");
                payments.Add(new Dictionary<string, object> { { "type", type }, { "value", amount }, { "label", label } });
            }
            return payments;
        }

        /// <summary>
        /// Converts to whole hundredths, rounding halves away from zero. For example, 12.345
        /// becomes 1235 and -0.005 becomes -1.
        /// </summary>
        private static long ToKopiykas(decimal value) { return (long)decimal.Round(value * 100m, 0, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Converts a quantity to whole thousandths and refuses extra precision instead of rounding
        /// it away. For example, 1.234 gives 1234, while 1.2345 scales to 1234.5; that differs from
        /// 1235 by 0.5 and throws.
        /// </summary>
        private static long ToThousandths(decimal value)
        {
            decimal scaled = value * 1000m;
            decimal rounded = decimal.Round(scaled, 0, MidpointRounding.AwayFromZero);
            if (Math.Abs(scaled - rounded) > 0.0001m) throw new InvalidOperationException("Checkbox приймає кількість із точністю до 0,001. Значення " + value.ToString("0.####") + " має більшу точність.");
            return (long)rounded;
        }
        /// <summary>
        /// Divides in decimal so the half can be rounded away from zero. Plain long division would
        /// truncate, turning 1648.5 into 1648.
        /// </summary>
        private static long RoundDiv(long numerator, long denominator) { return (long)decimal.Round((decimal)numerator / denominator, 0, MidpointRounding.AwayFromZero); }
        private static bool IsTransient(Exception ex)
        {
            if (ex is System.Threading.Tasks.TaskCanceledException || ex is System.Net.Http.HttpRequestException) return true;
            var api = ex as CheckBoxApiException;
            if (api == null) return false;
            int code = (int)api.StatusCode;
            // 408 and 429 are checked by value, and every status of 500 or above counts as
            // transient. All other 4xx statuses are final.
            return api.StatusCode == System.Net.HttpStatusCode.RequestTimeout || api.StatusCode == (System.Net.HttpStatusCode)429 || code >= 500;
        }
        /// <summary>
        /// Flattens line breaks into spaces and trims. Messages longer than 500 characters are cut
        /// to 500 and end with an ellipsis, which keeps stored review reasons and UI text on one
        /// bounded line.
        /// </summary>
        private static string Friendly(Exception ex) { string message = ex == null ? string.Empty : ex.Message ?? string.Empty; message = message.Replace("\r", " ").Replace("\n", " ").Trim(); return message.Length <= 500 ? message : message.Substring(0, 500) + "…"; }
        private static string CodeMessage(string prefix, string code) { return string.IsNullOrWhiteSpace(code) ? prefix + "." : prefix + ": " + code + "."; }
        /// <summary>
        /// The three flags are done, pending and review, in that order. Each call in this class
        /// sets at most one of them to true.
        /// </summary>
        private static FiscalizationResult SaleResult(long id, string request, string status, bool done, bool pending, bool review, string message, string code = null) { return new FiscalizationResult { SaleId = id, DocumentType = "SELL", RequestId = request, Status = status, FiscalCode = code, IsFiscalized = done, IsPending = pending, NeedsReview = review, Message = message }; }
        private static FiscalizationResult ReturnResult(long id, string request, string status, bool done, bool pending, bool review, string message, string code = null) { return new FiscalizationResult { ReturnId = id, DocumentType = "RETURN", RequestId = request, Status = status, FiscalCode = code, IsFiscalized = done, IsPending = pending, NeedsReview = review, Message = message }; }
    }
}
