/*
 * Posts point-of-sale receipts into SQLite and reads them back for lists, detail views and daily
 * totals. PostSale first recomputes line totals and checks the payments on the in-memory Sale. It
 * then opens one write transaction in which the credit, cash shift, negative stock and minimum
 * price checks run before the sale, its items, stock movements, promotions, payments, cash and
 * debt rows, optional receipt queue entries and audit rows are written, and any exception inside
 * it rolls all of them back. ChangeSinglePaymentType swaps a lone Cash or Card payment and keeps
 * the cash movements and closed-shift balances in step. Money goes to the database as
 * invariant-culture text through ToDb and comes back through ToDecimal, and timestamps are UTC
 * round-trip strings compared as text.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorvaFen.Data
{
    /// <summary>
    /// Holds no state of its own: every public method opens its own connection through
    /// Database.OpenConnection, and the private static helpers take the caller's connection and
    /// transaction so that their reads see uncommitted rows of the same write.
    /// </summary>
    public sealed class SaleRepository
    {
        /// <summary>
        /// Returns the new sale id and also fills Id, Number, CreatedAt, NegativeStockWarnings and,
        /// when queued, FiscalRequestId and FiscalStatus on the passed Sale. The checks before the
        /// transaction mutate the caller's objects (line totals, sums, normalized payment types),
        /// so a rejected sale still leaves those fields recomputed. The optional authorization is
        /// read only when the evaluation reports restricted rows, and again when the audit text is
        /// built.
        /// </summary>
        public long PostSale(Sale sale, long userId, bool enqueueFiscalReceipt = false, bool enqueueMiniT400Receipt = false, NegativeStockAuthorization negativeStockAuthorization = null)
        {
            // These guards run before any database access, so a rejected receipt costs no
            // connection and leaves nothing to roll back.
            if (sale == null) throw new ArgumentNullException(nameof(sale));
            // An empty item list is rejected here because every later step (totals, stock
            // evaluation, inserts, the integrity check with sale.Items.Count) assumes at least one
            // line.
            if (sale.Items == null || sale.Items.Count == 0) throw new InvalidOperationException("У чеку немає товарів.");
            if (sale.WarehouseId <= 0) throw new InvalidOperationException("Не вибрано склад.");
            if (sale.CashRegisterId <= 0) throw new InvalidOperationException("Не вибрано касу.");

            // Header totals are rebuilt from the lines every time, so any values the caller put in
            // Subtotal, DiscountAmount or TotalAmount are discarded.
            sale.Subtotal = 0;
            sale.DiscountAmount = 0;
            sale.TotalAmount = 0;

            // Each line is validated and priced in list order; the first bad line throws, and the
            // lines before it have already had LineTotal overwritten.
            foreach (var item in sale.Items)
            {
                if (item.ProductId <= 0) throw new InvalidOperationException("Одна з позицій не має товару.");
                if (!UnitRules.IsValidQuantity(item.UnitName, item.Quantity)) throw new InvalidOperationException("Кількість повинна бути більшою за нуль: " + item.ProductName + ".");
                if (item.UnitPrice < 0) throw new InvalidOperationException("Ціна не може бути від'ємною.");

                // Gross is rounded half away from zero to cents before the discount is applied,
                // e.g. 3 × 12.345 = 37.035 becomes 37.04.
                var gross = decimal.Round(item.Quantity * item.UnitPrice, 2, MidpointRounding.AwayFromZero);
                // The 0.0001 tolerance lets a discount equal to the full rounded gross pass; with
                // gross 37.04 a discount of 37.04 is accepted, while 37.05 is rejected, as is any
                // negative discount.
                if (item.DiscountAmount < 0 || item.DiscountAmount > gross + 0.0001m) throw new InvalidOperationException("Знижка позиції перевищує її вартість.");
                // The stored line total is whatever PricingRules.ToSaleTotalTenthUp returns for
                // gross minus discount; the minimum-price check, the payment match and the stock
                // and promotion steps all use this value, not the raw difference.
                item.LineTotal = PricingRules.ToSaleTotalTenthUp(gross - item.DiscountAmount);

                // The header discount is the plain sum of the line discounts, with no separate
                // discount at receipt level.
                sale.DiscountAmount += item.DiscountAmount;
                // Subtotal is rebuilt as line total plus discount rather than from gross, so for
                // each line Subtotal − DiscountAmount equals that line's contribution to
                // TotalAmount.
                sale.Subtotal += item.LineTotal + item.DiscountAmount;
                sale.TotalAmount += item.LineTotal;
            }

            // These three roundings use decimal.Round's default banker's rounding, unlike the
            // away-from-zero rounding applied per line above.
            sale.Subtotal = decimal.Round(sale.Subtotal, 2);
            sale.DiscountAmount = decimal.Round(sale.DiscountAmount, 2);
            sale.TotalAmount = decimal.Round(sale.TotalAmount, 2);
            // A receipt whose total rounds to zero or below is refused, e.g. one line fully
            // discounted to 0.00.
            if (sale.TotalAmount <= 0.004m) throw new InvalidOperationException("Сума продажу повинна бути більшою за нуль.");

            // A null payment list is treated as empty and so rejected on the next line; the same
            // list object is written back to sale.Payments after the loop.
            var payments = sale.Payments ?? new List<Payment>();
            if (payments.Count == 0) throw new InvalidOperationException("Для продажу не вказано спосіб оплати.");

            decimal paymentSum = 0;
            foreach (var payment in payments)
            {
                if (payment == null) throw new InvalidOperationException("Порожній запис оплати в чеку.");

                // NormalizeSalePaymentType maps any casing of Cash, Card or Debt to the canonical
                // spelling and throws on anything else, so only these three exact strings reach
                // the payments table and the later comparisons.
                payment.PaymentType = NormalizeSalePaymentType(payment.PaymentType);
                payment.Amount = decimal.Round(payment.Amount, 2);
                if (payment.Amount <= 0.004m) throw new InvalidOperationException("Кожна оплата в чеку повинна бути більшою за нуль.");
                paymentSum += payment.Amount;
            }

            // From here on sale.Payments is guaranteed non-null, non-empty and normalized, which
            // the insert loop further down relies on.
            sale.Payments = payments;
            // Payments must match the total to the cent after rounding, e.g. total 150.40 paid as
            // Cash 100.00 + Card 50.40 passes, while Cash 100.00 + Card 50.39 throws; there is no
            // change or overpayment handling here.
            if (decimal.Round(paymentSum, 2) != decimal.Round(sale.TotalAmount, 2))
                throw new InvalidOperationException("Сума оплат не збігається із сумою чека.");

            // Debt and cash are summed separately because each drives its own side effect: a debt
            // transaction with a credit check, or a cash-shift movement with an open-shift
            // requirement. Card payments only get a payments row.
            decimal debtAmount = 0;
            foreach (var payment in sale.Payments ?? new List<Payment>())
                if (string.Equals(payment.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase)) debtAmount += payment.Amount;
            debtAmount = decimal.Round(debtAmount, 2);
            // A customer is required only when some amount goes on debt; a sale paid only by Cash
            // or Card may keep CustomerId null.
            if (debtAmount > 0 && (sale.CustomerId == null || sale.CustomerId.Value <= 0))
                throw new InvalidOperationException("Для продажу в борг обов'язково виберіть клієнта.");

            // All Cash payments collapse into one cashAmount, which later becomes a single cash
            // movement for the whole sale.
            decimal cashAmount = 0;
            foreach (var payment in sale.Payments ?? new List<Payment>())
                if (string.Equals(payment.PaymentType, "Cash", StringComparison.OrdinalIgnoreCase)) cashAmount += payment.Amount;
            cashAmount = decimal.Round(cashAmount, 2);

            // Everything from here on happens in one write transaction; each command below sets
            // command.Transaction = tx so its reads and writes stay inside it and vanish on
            // rollback.
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The credit check runs inside the transaction so the debt sum it reads is the
                    // same state this sale's debt row is added to.
                    if (debtAmount > 0) ValidateCustomerCredit(connection, tx, sale.CustomerId.Value, debtAmount);
                    long? shiftId = null;
                    // An open shift is demanded only when cash is taken; its id is kept for the
                    // cash movement written after the payments.
                    if (cashAmount > 0) shiftId = CashRepository.RequireOpenShift(connection, tx, sale.CashRegisterId);

                    // Мінусові залишки перевіряються тут, у тій самій SQLite-транзакції списання товару.
                    var negativeControl = new NegativeStockControlRepository();
                    // The evaluation gets the same connection and transaction, so it sees stock as
                    // of this write and before this sale's own movements are inserted.
                    NegativeStockEvaluation negativeEvaluation = negativeControl.Evaluate(connection, tx, sale.Items, sale.WarehouseId);
                    var negativeRows = negativeEvaluation.NegativeRows;
                    // Only restricted rows trigger the policy checks; negative rows that are not
                    // restricted (for example those marked as exceptions) still go through to the
                    // warning list and the audit entry without any confirmation.
                    if (negativeEvaluation.RestrictedRows.Count > 0)
                    {
                        var policy = negativeEvaluation.Settings.Policy;
                        // Under Warn the sale goes through only when the caller passes an
                        // authorization with SellerConfirmedWarning set; a missing authorization
                        // counts as not confirmed.
                        if (policy == NegativeStockPolicy.Warn &&
                            (negativeStockAuthorization == null || !negativeStockAuthorization.SellerConfirmedWarning))
                            throw new InvalidOperationException("Продаж створить від’ємний залишок. Потрібне явне підтвердження продавця.");

                        // Block refuses unconditionally; no authorization object can lift it.
                        if (policy == NegativeStockPolicy.Block)
                            throw new InvalidOperationException("Продаж заблоковано налаштуванням контролю залишків. Зменште кількість або оформіть виняток для товару/групи.");

                        // AdminOverride needs an approver id that IsAuthorizedApprover accepts
                        // within this transaction; a missing or rejected approver raises
                        // UnauthorizedAccessException instead of InvalidOperationException, so
                        // callers can tell the two apart. Any other policy value passes with no
                        // check here.
                        if (policy == NegativeStockPolicy.AdminOverride &&
                            (negativeStockAuthorization == null ||
                             !negativeStockAuthorization.ApprovedByUserId.HasValue ||
                             !NegativeStockControlRepository.IsAuthorizedApprover(connection, tx, negativeStockAuthorization.ApprovedByUserId.Value)))
                            throw new UnauthorizedAccessException("Продаж понад залишок потребує PIN-підтвердження активного користувача з відповідним правом.");
                    }
                    // Builds one text per negative row, e.g. "Flour (5 → -2)" with " [source]"
                    // appended for exception rows; quantities use the format "0.###" in the
                    // current culture. The same list feeds both audit entries and the warnings
                    // returned on the Sale.
                    var negativeWarnings = negativeRows.Select(x => x.ProductName + " (" + x.CurrentStock.ToString("0.###") + " → " + x.ProjectedStock.ToString("0.###") + ")" + (x.IsException ? " [" + x.ExceptionSource + "]" : string.Empty)).ToList();
                    // Minimum prices are checked only after the stock checks and before any
                    // insert, so a price failure still leaves nothing written.
                    foreach (var item in sale.Items)
                    {
                        // GetProductMinimumPrice also acts as the existence and active check for
                        // each product, since it throws when no active row is found.
                        var minimumPrice = GetProductMinimumPrice(connection, tx, item.ProductId);
                        // The effective price is the discounted line total per unit, e.g.
                        // LineTotal 90.00 for 3 units gives 30.00; with a minimum of 31.00 the
                        // line is refused. A minimum of zero or below disables the check.
                        var effectivePrice = item.Quantity == 0 ? 0 : item.LineTotal / item.Quantity;
                        if (minimumPrice > 0 && effectivePrice + 0.0001m < minimumPrice)
                            throw new InvalidOperationException("Ціна товару нижча за мінімально дозволену: " + item.ProductName + ".");
                    }

                    // One timestamp is taken for the whole sale, so the sale, stock movements,
                    // payments, cash movement, debt row and audit entries all carry the same
                    // created_at text.
                    var now = DateTime.UtcNow;
                    var nowText = now.ToString("o");

                    // The sale row is inserted with a placeholder number because the readable
                    // number is derived from the row id, which SQLite only assigns on insert.
                    long saleId;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Status is written as Posted at once; the read methods and the daily
                        // totals filter on this value, and ChangeSinglePaymentType only works on
                        // Posted sales.
                        command.CommandText = @"
INSERT INTO sales(number, warehouse_id, cash_register_id, customer_id, status, subtotal,
                  discount_amount, total_amount, created_by, created_at, posted_at)
VALUES('PENDING', @warehouseId, @cashRegisterId, @customerId, 'Posted', @subtotal,
       @discount, @total, @userId, @now, @now);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@warehouseId", sale.WarehouseId);
                        command.Parameters.AddWithValue("@cashRegisterId", sale.CashRegisterId);
                        command.Parameters.AddWithValue("@customerId", (object)sale.CustomerId ?? DBNull.Value);
                        command.Parameters.AddWithValue("@subtotal", ToDb(sale.Subtotal));
                        command.Parameters.AddWithValue("@discount", ToDb(sale.DiscountAmount));
                        command.Parameters.AddWithValue("@total", ToDb(sale.TotalAmount));
                        command.Parameters.AddWithValue("@userId", userId);
                        command.Parameters.AddWithValue("@now", nowText);
                        // last_insert_rowid() in the same batch returns the id of the row just
                        // inserted on this connection.
                        saleId = Convert.ToInt64(command.ExecuteScalar());
                    }

                    // "D6" pads the id to at least six digits, e.g. id 42 gives SALE-000042; ids
                    // past 999999 simply get longer.
                    var number = "SALE-" + saleId.ToString("D6");
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "UPDATE sales SET number=@number WHERE id=@id;";
                        command.Parameters.AddWithValue("@number", number);
                        command.Parameters.AddWithValue("@id", saleId);
                        command.ExecuteNonQuery();
                    }

                    // The audit entry is keyed on negativeRows, not restrictedRows, so it is
                    // written even when no policy check ran.
                    if (negativeRows.Count > 0)
                    {
                        // Аудит негативного списання записується навіть при підтвердженні продавцем.
                        using (var audit = connection.CreateCommand())
                        {
                            audit.Transaction = tx;
                            audit.CommandText = @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@userId, 'SALE_NEGATIVE_STOCK_ALLOWED', 'Sale', @saleId, @details, @now);";
                            audit.Parameters.AddWithValue("@userId", userId);
                            audit.Parameters.AddWithValue("@saleId", saleId);
                            // The details record the policy name, whether the seller confirmed,
                            // the approver id if one was given, and every warning text, so the log
                            // shows who allowed the stock to go negative and by how much.
                            audit.Parameters.AddWithValue("@details", "Режим=" + negativeEvaluation.Settings.Policy + (negativeStockAuthorization != null && negativeStockAuthorization.SellerConfirmedWarning ? "; продавець підтвердив" : string.Empty) + (negativeStockAuthorization != null && negativeStockAuthorization.ApprovedByUserId.HasValue ? "; підтвердив користувач #" + negativeStockAuthorization.ApprovedByUserId.Value : string.Empty) + "; позиції: " + string.Join(", ", negativeWarnings));
                            audit.Parameters.AddWithValue("@now", nowText);
                            audit.ExecuteNonQuery();
                        }
                    }

                    // Each item gets its sale_items row and a matching stock movement in the same
                    // pass, so item and movement counts stay equal for the integrity check.
                    foreach (var item in sale.Items)
                    {
                        // The unit cost is the product's purchase_price at the moment of sale (0
                        // if the row or value is missing) and is copied both onto the item and
                        // into the stock movement, freezing cost for later margin figures.
                        decimal unitCost = GetProductAverageCost(connection, tx, item.ProductId);
                        item.UnitCost = unitCost;

                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
INSERT INTO sale_items(sale_id, product_id, product_code, barcode, product_name, sku, unit_name,
                       quantity, unit_price, discount_amount, line_total, unit_cost)
VALUES(@saleId, @productId, @productCode, @barcode, @productName, @sku, @unitName,
       @quantity, @unitPrice, @discount, @lineTotal, @unitCost);";
                            command.Parameters.AddWithValue("@saleId", saleId);
                            command.Parameters.AddWithValue("@productId", item.ProductId);
                            command.Parameters.AddWithValue("@productCode", string.IsNullOrWhiteSpace(item.InternalCode) ? (object)DBNull.Value : item.InternalCode);
                            command.Parameters.AddWithValue("@barcode", string.IsNullOrWhiteSpace(item.Barcode) ? (object)DBNull.Value : item.Barcode);
                            command.Parameters.AddWithValue("@productName", item.ProductName ?? string.Empty);
                            command.Parameters.AddWithValue("@sku", string.IsNullOrWhiteSpace(item.Sku) ? (object)DBNull.Value : item.Sku);
                            command.Parameters.AddWithValue("@unitName", string.IsNullOrWhiteSpace(item.UnitName) ? "шт" : item.UnitName);
                            command.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@unitPrice", ToDb(item.UnitPrice));
                            command.Parameters.AddWithValue("@discount", ToDb(item.DiscountAmount));
                            command.Parameters.AddWithValue("@lineTotal", ToDb(item.LineTotal));
                            command.Parameters.AddWithValue("@unitCost", ToDb(unitCost));
                            command.ExecuteNonQuery();
                        }

                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost,
                            reference_type, reference_id, user_id, created_at)
VALUES(@productId, @warehouseId, 'Sale', @quantity, @unitCost,
       'Sale', @saleId, @userId, @now);";
                            command.Parameters.AddWithValue("@productId", item.ProductId);
                            command.Parameters.AddWithValue("@warehouseId", sale.WarehouseId);
                            // Sales are stored as negative quantities, since warehouse stock is
                            // the signed sum of stock_movements (see GetWarehouseStock).
                            command.Parameters.AddWithValue("@quantity", ToDb(-item.Quantity));
                            command.Parameters.AddWithValue("@unitCost", ToDb(unitCost));
                            command.Parameters.AddWithValue("@saleId", saleId);
                            command.Parameters.AddWithValue("@userId", userId);
                            command.Parameters.AddWithValue("@now", nowText);
                            command.ExecuteNonQuery();
                        }
                    }

                    // Чек може містити кілька товарів, які брали участь в одній акції. Для них потрібен
                    // окремий рядок sale_promotions, щоб акційний звіт рахував скільки саме чеків використало промо.
                    foreach (var group in sale.Items.Where(x => x.PromotionId.HasValue && x.PromotionDiscountAmount > 0m && Math.Abs(x.DiscountAmount - x.PromotionDiscountAmount) < 0.011m).GroupBy(x => x.PromotionId.Value))
                    {
                        // Only lines whose total discount is within 0.011 of their promotion
                        // discount count as promotion use; lines whose discount was changed away
                        // from the promotion value are left out. Lines are grouped by promotion
                        // id, so one sale yields one sale_promotions row per promotion with the
                        // summed promotion discounts.
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
INSERT INTO sale_promotions(sale_id,promotion_id,discount_amount)
VALUES(@sale,@promotion,@discount);";
                            command.Parameters.AddWithValue("@sale", saleId);
                            command.Parameters.AddWithValue("@promotion", group.Key);
                            command.Parameters.AddWithValue("@discount", ToDb(group.Sum(x => x.PromotionDiscountAmount)));
                            command.ExecuteNonQuery();
                        }
                    }

                    // Payment rows are written with the already normalized type strings, so
                    // readers can compare them case-sensitively against 'Cash', 'Card' and 'Debt'.
                    foreach (var payment in sale.Payments)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
INSERT INTO payments(sale_id, payment_type, amount, created_at)
VALUES(@saleId, @type, @amount, @now);";
                            command.Parameters.AddWithValue("@saleId", saleId);
                            command.Parameters.AddWithValue("@type", payment.PaymentType);
                            command.Parameters.AddWithValue("@amount", ToDb(payment.Amount));
                            command.Parameters.AddWithValue("@now", nowText);
                            command.ExecuteNonQuery();
                        }
                    }

                    // shiftId is set whenever cashAmount > 0, since RequireOpenShift ran above, so
                    // this writes exactly one cash movement carrying the full cash amount and the
                    // sale number.
                    if (cashAmount > 0 && shiftId.HasValue)
                        CashRepository.InsertMovement(connection, tx, shiftId.Value, sale.CashRegisterId, "Sale", cashAmount, "Sale", saleId, number, userId, nowText);

                    // The debt row records the positive debt amount; ValidateCustomerCredit sums
                    // these amounts to get the customer's current debt.
                    if (debtAmount > 0)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
INSERT INTO customer_debt_transactions(customer_id, transaction_type, amount, sale_id, payment_type, due_date, comment, user_id, created_at)
VALUES(@customerId, 'CreditSale', @amount, @saleId, 'Debt', @dueDate, NULL, @userId, @now);";
                            command.Parameters.AddWithValue("@customerId", sale.CustomerId.Value);
                            command.Parameters.AddWithValue("@amount", ToDb(debtAmount));
                            command.Parameters.AddWithValue("@saleId", saleId);
                            // Only the date part of the due date is kept, written as a round-trip
                            // string; with no due date the column is NULL.
                            command.Parameters.AddWithValue("@dueDate", sale.DebtDueDate.HasValue ? (object)sale.DebtDueDate.Value.Date.ToString("o") : DBNull.Value);
                            command.Parameters.AddWithValue("@userId", userId);
                            command.Parameters.AddWithValue("@now", nowText);
                            command.ExecuteNonQuery();
                        }
                    }

                    // The fiscal queue entry is created inside the transaction, so a rolled-back
                    // sale never leaves a queued receipt; its returned request id is stored on the
                    // Sale.
                    if (enqueueFiscalReceipt) sale.FiscalRequestId = FiscalRepository.EnqueueSale(connection, tx, saleId, null, nowText);
                    // The MiniT400Repository queue entry is likewise written only if the whole
                    // sale commits.
                    if (enqueueMiniT400Receipt) MiniT400Repository.EnqueueSale(connection, tx, saleId, nowText);
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@userId, 'SALE_POSTED', 'Sale', @saleId, @details, @now);";
                        command.Parameters.AddWithValue("@userId", userId);
                        command.Parameters.AddWithValue("@saleId", saleId);
                        // The summary audit text holds the number, line count, total, any debt
                        // with the customer id, and the negative stock warnings; amounts use "N2"
                        // in the current culture.
                        command.Parameters.AddWithValue("@details", number + "; " + sale.Items.Count + " позицій; " + sale.TotalAmount.ToString("N2") + " грн" +
                            (debtAmount > 0 ? "; у борг " + debtAmount.ToString("N2") + " грн; клієнт #" + sale.CustomerId.Value : string.Empty) +
                            (negativeWarnings.Count > 0 ? "; мінусовий залишок: " + string.Join(", ", negativeWarnings) : string.Empty));
                        command.Parameters.AddWithValue("@now", nowText);
                        command.ExecuteNonQuery();
                    }

                    // Останній бар'єр: якщо хоч один документ, рух або оплата не дописалися коректно,
                    // транзакція скасовується і продаж не лишається наполовину проведеним.
                    TransactionIntegrity.EnsureSale(connection, tx, saleId, sale.Items.Count, sale.TotalAmount, cashAmount, debtAmount);

                    // The warnings are copied into a new list before the commit, so the Sale does
                    // not share the list built above.
                    sale.NegativeStockWarnings = new List<string>(negativeWarnings);
                    // The in-memory Id, Number and CreatedAt are set only after a successful
                    // commit, so a failed post never leaves a Sale that looks saved.
                    tx.Commit();
                    sale.Id = saleId;
                    sale.Number = number;
                    // CreatedAt here is local time taken after the commit, while the database
                    // holds the UTC value captured earlier in nowText.
                    sale.CreatedAt = DateTime.Now;
                    if (enqueueFiscalReceipt) sale.FiscalStatus = "Pending";
                    return saleId;
                }
                catch
                {
                    // Any exception inside the transaction, including the validation throws above,
                    // rolls back every row written so far and is rethrown unchanged to the caller.
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Lists sales created between two local calendar days, both inclusive, newest first, with
        /// payment, return and receipt status summaries; at most limit rows, and never fewer than
        /// one is requested.
        /// </summary>
        public List<Sale> GetSalesByPeriod(DateTime fromLocalDate, DateTime toLocalDate, int limit = 5000)
        {
            var result = new List<Sale>();

            // The local day bounds are turned into UTC round-trip strings matching how created_at
            // is stored, so text comparison orders them like times; a Date of unspecified kind is
            // treated as local by ToUniversalTime.
            string fromUtc = fromLocalDate.Date.ToUniversalTime().ToString("o");
            // The end bound is midnight after the last day and is used exclusively, so every sale
            // on the last local day is included.
            string toUtc = toLocalDate.Date.AddDays(1).ToUniversalTime().ToString("o");

            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The selected_sales CTE applies the period and LIMIT first, so payment and return
                // aggregates are computed only for the chosen sales. Return status is 'fully
                // returned' when posted returns reach the total within 0.004, 'partial' when they
                // exceed 0.004, and empty otherwise. Receipt columns come from LEFT JOINs, so
                // sales without fiscal or MiniT400 rows get empty strings and zero.
                command.CommandText = @"
WITH selected_sales AS (
    SELECT s.id, s.number, s.status, s.subtotal, s.discount_amount, s.total_amount,
           s.created_at, s.created_by, s.customer_id
    FROM sales s
    WHERE s.created_at >= @fromUtc AND s.created_at < @toUtc
    ORDER BY s.created_at DESC, s.id DESC
    LIMIT @limit
), payment_summary AS (
    SELECT p.sale_id,
           GROUP_CONCAT(CASE p.payment_type
               WHEN 'Cash' THEN 'Готівка'
               WHEN 'Card' THEN 'Картка'
               WHEN 'Debt' THEN 'В борг'
               ELSE p.payment_type END || ': ' || printf('%.2f', CAST(p.amount AS REAL)), ', ') AS summary
    FROM payments p
    INNER JOIN selected_sales ss ON ss.id=p.sale_id
    GROUP BY p.sale_id
), return_summary AS (
    SELECT r.sale_id, SUM(CAST(r.total_amount AS REAL)) AS returned_amount
    FROM sale_returns r
    INNER JOIN selected_sales ss ON ss.id=r.sale_id
    WHERE r.status='Posted'
    GROUP BY r.sale_id
)
SELECT ss.id, ss.number, ss.status, ss.subtotal, ss.discount_amount, ss.total_amount,
       ss.created_at, COALESCE(u.display_name, ''), COALESCE(c.name, ''),
       COALESCE(pay.summary, ''), COALESCE(ret.returned_amount,0),
       CASE
         WHEN COALESCE(ret.returned_amount,0) >= CAST(ss.total_amount AS REAL)-0.004 THEN 'Повернено'
         WHEN COALESCE(ret.returned_amount,0) > 0.004 THEN 'Часткове повернення'
         ELSE ''
       END,
       COALESCE(fr.status,''), COALESCE(fr.fiscal_code,''), COALESCE(fr.request_id,''),
       COALESCE(fr.attempt_count,0), COALESCE(fr.last_error,''),
       COALESCE(mr.status,''), mr.receipt_after, COALESCE(mr.last_error,'')
FROM selected_sales ss
LEFT JOIN users u ON u.id=ss.created_by
LEFT JOIN customers c ON c.id=ss.customer_id
LEFT JOIN payment_summary pay ON pay.sale_id=ss.id
LEFT JOIN return_summary ret ON ret.sale_id=ss.id
LEFT JOIN fiscal_receipts fr ON fr.provider='Checkbox' AND fr.sale_id=ss.id
LEFT JOIN mini_t400_receipts mr ON mr.sale_id=ss.id
ORDER BY ss.created_at DESC, ss.id DESC;";
                command.Parameters.AddWithValue("@fromUtc", fromUtc);
                command.Parameters.AddWithValue("@toUtc", toUtc);
                // A limit below 1 is raised to 1, so this query always asks for at least one row.
                command.Parameters.AddWithValue("@limit", limit < 1 ? 1 : limit);

                // Column 18 (receipt_after) is the only nullable output and maps to a null
                // MiniT400ReceiptNumber; every other text column is COALESCEd in the SQL, so
                // GetString never sees NULL.
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new Sale
                        {
                            Id = reader.GetInt64(0),
                            Number = reader.GetString(1),
                            Status = reader.GetString(2),
                            Subtotal = ToDecimal(reader.GetValue(3)),
                            DiscountAmount = ToDecimal(reader.GetValue(4)),
                            TotalAmount = ToDecimal(reader.GetValue(5)),
                            CreatedAt = ParseDate(reader.GetString(6)),
                            CreatedByName = reader.GetString(7),
                            CustomerName = reader.GetString(8),
                            PaymentSummary = reader.GetString(9),
                            ReturnedAmount = ToDecimal(reader.GetValue(10)),
                            ReturnStatus = reader.GetString(11),
                            FiscalStatus = reader.GetString(12),
                            FiscalCode = reader.GetString(13),
                            FiscalRequestId = reader.GetString(14),
                            FiscalAttemptCount = Convert.ToInt32(reader.GetValue(15)),
                            FiscalLastError = reader.GetString(16),
                            MiniT400Status = reader.GetString(17),
                            MiniT400ReceiptNumber = reader.IsDBNull(18) ? (long?)null : reader.GetInt64(18),
                            MiniT400LastError = reader.GetString(19)
                        });
            }

            return result;
        }

        /// <summary>
        /// Same projection as GetSalesByPeriod, but with no date filter: the latest sales by id,
        /// with the limit passed to SQLite as given.
        /// </summary>
        public List<Sale> GetRecentSales(int limit = 300)
        {
            var result = new List<Sale>();

            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Ordering is by id rather than created_at, so insertion order decides which sales
                // count as recent.
                command.CommandText = @"
WITH selected_sales AS (
    SELECT s.id, s.number, s.status, s.subtotal, s.discount_amount, s.total_amount,
           s.created_at, s.created_by, s.customer_id
    FROM sales s
    
    ORDER BY s.id DESC
    LIMIT @limit
), payment_summary AS (
    SELECT p.sale_id,
           GROUP_CONCAT(CASE p.payment_type
               WHEN 'Cash' THEN 'Готівка'
               WHEN 'Card' THEN 'Картка'
               WHEN 'Debt' THEN 'В борг'
               ELSE p.payment_type END || ': ' || printf('%.2f', CAST(p.amount AS REAL)), ', ') AS summary
    FROM payments p
    INNER JOIN selected_sales ss ON ss.id=p.sale_id
    GROUP BY p.sale_id
), return_summary AS (
    SELECT r.sale_id, SUM(CAST(r.total_amount AS REAL)) AS returned_amount
    FROM sale_returns r
    INNER JOIN selected_sales ss ON ss.id=r.sale_id
    WHERE r.status='Posted'
    GROUP BY r.sale_id
)
SELECT ss.id, ss.number, ss.status, ss.subtotal, ss.discount_amount, ss.total_amount,
       ss.created_at, COALESCE(u.display_name, ''), COALESCE(c.name, ''),
       COALESCE(pay.summary, ''), COALESCE(ret.returned_amount,0),
       CASE
         WHEN COALESCE(ret.returned_amount,0) >= CAST(ss.total_amount AS REAL)-0.004 THEN 'Повернено'
         WHEN COALESCE(ret.returned_amount,0) > 0.004 THEN 'Часткове повернення'
         ELSE ''
       END,
       COALESCE(fr.status,''), COALESCE(fr.fiscal_code,''), COALESCE(fr.request_id,''),
       COALESCE(fr.attempt_count,0), COALESCE(fr.last_error,''),
       COALESCE(mr.status,''), mr.receipt_after, COALESCE(mr.last_error,'')
FROM selected_sales ss
LEFT JOIN users u ON u.id=ss.created_by
LEFT JOIN customers c ON c.id=ss.customer_id
LEFT JOIN payment_summary pay ON pay.sale_id=ss.id
LEFT JOIN return_summary ret ON ret.sale_id=ss.id
LEFT JOIN fiscal_receipts fr ON fr.provider='Checkbox' AND fr.sale_id=ss.id
LEFT JOIN mini_t400_receipts mr ON mr.sale_id=ss.id
ORDER BY ss.id DESC;";
                // Unlike GetSalesByPeriod, the limit is passed through without clamping.
                command.Parameters.AddWithValue("@limit", limit);

                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new Sale
                        {
                            Id = reader.GetInt64(0),
                            Number = reader.GetString(1),
                            Status = reader.GetString(2),
                            Subtotal = ToDecimal(reader.GetValue(3)),
                            DiscountAmount = ToDecimal(reader.GetValue(4)),
                            TotalAmount = ToDecimal(reader.GetValue(5)),
                            CreatedAt = ParseDate(reader.GetString(6)),
                            CreatedByName = reader.GetString(7),
                            CustomerName = reader.GetString(8),
                            PaymentSummary = reader.GetString(9),
                            ReturnedAmount = ToDecimal(reader.GetValue(10)),
                            ReturnStatus = reader.GetString(11),
                            FiscalStatus = reader.GetString(12),
                            FiscalCode = reader.GetString(13),
                            FiscalRequestId = reader.GetString(14),
                            FiscalAttemptCount = Convert.ToInt32(reader.GetValue(15)),
                            FiscalLastError = reader.GetString(16),
                            MiniT400Status = reader.GetString(17),
                            MiniT400ReceiptNumber = reader.IsDBNull(18) ? (long?)null : reader.GetInt64(18),
                            MiniT400LastError = reader.GetString(19)
                        });
            }

            return result;
        }

        /// <summary>
        /// Loads one sale with its items and payments over a single connection; returns null when
        /// no sale has that id, whatever its status.
        /// </summary>
        public Sale GetById(long saleId)
        {
            Sale result = null;

            using (var connection = Database.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    // Each return and receipt field comes from its own correlated subquery; LIMIT
                    // 1 keeps each one to a single value even if several receipt rows exist for
                    // the sale.
                    command.CommandText = @"
SELECT s.id, s.number, s.warehouse_id, s.cash_register_id, s.status,
       s.subtotal, s.discount_amount, s.total_amount, s.created_at,
       COALESCE(u.display_name, ''), s.customer_id, COALESCE(c.name, ''),
       COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0),
       CASE
         WHEN COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0) >= CAST(s.total_amount AS REAL)-0.004 THEN 'Повернено'
         WHEN COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0) > 0.004 THEN 'Часткове повернення'
         ELSE ''
       END,
       COALESCE((SELECT fr.status FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.fiscal_code FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.request_id FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.attempt_count FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),0),
       COALESCE((SELECT fr.last_error FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT mr.status FROM mini_t400_receipts mr WHERE mr.sale_id=s.id LIMIT 1),''),
       (SELECT mr.receipt_after FROM mini_t400_receipts mr WHERE mr.sale_id=s.id LIMIT 1),
       COALESCE((SELECT mr.last_error FROM mini_t400_receipts mr WHERE mr.sale_id=s.id LIMIT 1),'')
FROM sales s
LEFT JOIN users u ON u.id=s.created_by
LEFT JOIN customers c ON c.id=s.customer_id
WHERE s.id=@id;";
                    command.Parameters.AddWithValue("@id", saleId);
                    using (var reader = command.ExecuteReader())
                        if (reader.Read())
                        {
                            result = new Sale
                            {
                                Id = reader.GetInt64(0),
                                Number = reader.GetString(1),
                                WarehouseId = reader.GetInt64(2),
                                CashRegisterId = reader.GetInt64(3),
                                Status = reader.GetString(4),
                                Subtotal = ToDecimal(reader.GetValue(5)),
                                DiscountAmount = ToDecimal(reader.GetValue(6)),
                                TotalAmount = ToDecimal(reader.GetValue(7)),
                                CreatedAt = ParseDate(reader.GetString(8)),
                                CreatedByName = reader.GetString(9),
                                CustomerId = reader.IsDBNull(10)?null:(long?)reader.GetInt64(10),
                                CustomerName=reader.GetString(11),
                                ReturnedAmount=ToDecimal(reader.GetValue(12)),
                                ReturnStatus=reader.GetString(13),
                                FiscalStatus=reader.GetString(14),
                                FiscalCode=reader.GetString(15),
                                FiscalRequestId=reader.GetString(16),
                                FiscalAttemptCount=Convert.ToInt32(reader.GetValue(17)),
                                FiscalLastError=reader.GetString(18),
                                MiniT400Status=reader.GetString(19),
                                MiniT400ReceiptNumber=reader.IsDBNull(20)?(long?)null:reader.GetInt64(20),
                                MiniT400LastError=reader.GetString(21)
                            };
                        }
                }

                // Stops before the item and payment queries when the header is missing, so callers
                // get null rather than an empty Sale.
                if (result == null) return null;

                using (var command = connection.CreateCommand())
                {
                    // AlreadyReturnedQuantity sums quantities from posted returns that point at
                    // this sale item, which lets a return screen cap what can still be returned
                    // per line; items come back in insertion order.
                    command.CommandText = @"
SELECT si.id, si.product_id, COALESCE(si.product_code, ''), COALESCE(si.barcode, ''), si.product_name, COALESCE(si.sku, ''), si.unit_name,
       si.quantity, si.unit_price, si.discount_amount, si.line_total, si.unit_cost,
       COALESCE((SELECT SUM(CAST(sri.quantity AS REAL))
                 FROM sale_return_items sri
                 JOIN sale_returns sr ON sr.id=sri.return_id
                 WHERE sri.sale_item_id=si.id AND sr.status='Posted'),0)
FROM sale_items si
WHERE si.sale_id=@id
ORDER BY si.id;";
                    command.Parameters.AddWithValue("@id", saleId);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            // Optional code, barcode and SKU columns are COALESCEd to empty
                            // strings, so on read they are never null even though PostSale stores
                            // blanks as NULL.
                            result.Items.Add(new SaleItem
                            {
                                Id = reader.GetInt64(0),
                                ProductId = reader.GetInt64(1),
                                 InternalCode=reader.GetString(2),
                                 Barcode=reader.GetString(3),
                                ProductName = reader.GetString(4),
                                 Sku=reader.GetString(5),
                                UnitName=reader.GetString(6),
                                Quantity = ToDecimal(reader.GetValue(7)),
                                UnitPrice = ToDecimal(reader.GetValue(8)),
                                DiscountAmount = ToDecimal(reader.GetValue(9)),
                                LineTotal = ToDecimal(reader.GetValue(10)),
                                UnitCost = ToDecimal(reader.GetValue(11)),
                                AlreadyReturnedQuantity=ToDecimal(reader.GetValue(12))
                            });
                        }
                }

                using (var command = connection.CreateCommand())
                {
                    // Payments are returned in id order, which is the order PostSale inserted
                    // them.
                    command.CommandText = "SELECT id, payment_type, amount FROM payments WHERE sale_id=@id ORDER BY id;";
                    command.Parameters.AddWithValue("@id", saleId);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            result.Payments.Add(new Payment { Id = reader.GetInt64(0), PaymentType = reader.GetString(1), Amount = ToDecimal(reader.GetValue(2)) });
                }
            }

            return result;
        }

        /// <summary>
        /// Switches the single payment of a posted sale between Cash and Card and moves its
        /// cash-shift movement to match. It is refused once any fiscal or MiniT400Repository record
        /// exists, once posted returns exist, or when the sale has more than one payment or a Debt
        /// payment.
        /// </summary>
        public void ChangeSinglePaymentType(long saleId, string newType, long userId)
        {
            // Only the exact strings "Cash" and "Card" are accepted as targets; the comparison is
            // case-sensitive, unlike NormalizeSalePaymentType.
            if (newType != "Cash" && newType != "Card")
                throw new InvalidOperationException("Можна змінювати лише Готівка ↔ Картка.");

            // These repository checks run before the transaction and give specific messages; the
            // EXISTS query inside the transaction repeats the test across all fiscal rows, not
            // only one provider, against the state the edit will commit on.
            var fiscal = new FiscalRepository().GetForSale(saleId);
            if (fiscal != null)
                throw new InvalidOperationException("Тип оплати вже не можна змінити: для продажу створено фіскальний запис ПРРО. Це захищає локальний і фіскальний чек від розбіжності.");

            var mini = new MiniT400Repository().GetForSale(saleId);
            if (mini != null)
                throw new InvalidOperationException("Тип оплати вже не можна змінити: продаж передавався в MINI-T400ME. Зміна Готівка ↔ Картка створила б розбіжність із апаратним РРО.");

            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // Any row in either receipt table for this sale, whatever its status,
                        // blocks the change.
                        cmd.CommandText = @"SELECT CASE WHEN
EXISTS(SELECT 1 FROM fiscal_receipts WHERE sale_id=@id) OR
EXISTS(SELECT 1 FROM mini_t400_receipts WHERE sale_id=@id)
THEN 1 ELSE 0 END;";
                        cmd.Parameters.AddWithValue("@id", saleId);
                        if (Convert.ToInt32(cmd.ExecuteScalar()) != 0)
                            throw new InvalidOperationException("Тип оплати вже не можна змінити: для продажу існує фіскальний запис.");
                    }

                    long cashRegisterId;
                    string oldNumber, soldAt;
                    decimal returned;
                    using (var read = connection.CreateCommand())
                    {
                        read.Transaction = tx;
                        // Filtering on status 'Posted' makes sales with any other status report as
                        // not found.
                        read.CommandText = @"
SELECT s.cash_register_id,s.number,s.created_at,
       COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0)
FROM sales s WHERE s.id=@id AND s.status='Posted';";
                        read.Parameters.AddWithValue("@id", saleId);
                        using (var r = read.ExecuteReader())
                        {
                            if (!r.Read()) throw new InvalidOperationException("Продаж не знайдено.");
                            cashRegisterId = r.GetInt64(0);
                            oldNumber = r.GetString(1);
                            soldAt = r.GetString(2);
                            returned = ToDecimal(r.GetValue(3));
                        }
                    }
                    // Returns already recorded against the sale would have been settled under the
                    // old payment type, so any posted return above 0.004 blocks the change.
                    if (returned > 0.004m) throw new InvalidOperationException("Тип оплати не можна змінити після оформлення повернення по цьому чеку.");

                    long paymentId;
                    string oldType;
                    decimal amount;
                    using (var payCmd = connection.CreateCommand())
                    {
                        payCmd.Transaction = tx;
                        payCmd.CommandText = "SELECT id,payment_type,amount FROM payments WHERE sale_id=@id ORDER BY id;";
                        payCmd.Parameters.AddWithValue("@id", saleId);
                        using (var r = payCmd.ExecuteReader())
                        {
                            var payments = new List<Payment>();
                            while (r.Read())
                                payments.Add(new Payment { Id = r.GetInt64(0), PaymentType = r.GetString(1), Amount = ToDecimal(r.GetValue(2)) });
                            // Exactly one payment row is required, and it must be Cash or Card; a
                            // split payment or a Debt payment is refused.
                            if (payments.Count != 1 || (payments[0].PaymentType != "Cash" && payments[0].PaymentType != "Card"))
                                throw new InvalidOperationException("Змінити тип оплати можна лише для чека, який повністю оплачений одним способом: готівкою або карткою.");
                            paymentId = payments[0].Id;
                            oldType = payments[0].PaymentType;
                            amount = payments[0].Amount;
                        }
                    }

                    // Asking for the type the sale already has commits the empty transaction and
                    // returns without writing an audit entry.
                    if (oldType == newType)
                    {
                        tx.Commit();
                        return;
                    }

                    // shiftId names the shift whose cash movements change, and effectiveDate is
                    // the timestamp for a new cash movement; it starts as the original sale time.
                    long? shiftId = null;
                    string effectiveDate = soldAt;
                    // Cash to Card: the shift is taken from the existing sale movement before that
                    // movement is deleted, so the shift can be recalculated afterwards; with no
                    // movement found, shiftId stays null and no recalculation follows.
                    if (oldType == "Cash")
                    {
                        using (var find = connection.CreateCommand())
                        {
                            find.Transaction = tx;
                            // The lookup matches the movement_type, reference_type and
                            // reference_id values that PostSale passes to
                            // CashRepository.InsertMovement.
                            find.CommandText = "SELECT cash_shift_id FROM cash_movements WHERE movement_type='Sale' AND reference_type='Sale' AND reference_id=@sale LIMIT 1;";
                            find.Parameters.AddWithValue("@sale", saleId);
                            object v = find.ExecuteScalar();
                            if (v != null && v != DBNull.Value) shiftId = Convert.ToInt64(v);
                        }
                        using (var del = connection.CreateCommand())
                        {
                            del.Transaction = tx;
                            // Every matching sale movement for this sale is deleted, not only the
                            // first one found above.
                            del.CommandText = "DELETE FROM cash_movements WHERE movement_type='Sale' AND reference_type='Sale' AND reference_id=@sale;";
                            del.Parameters.AddWithValue("@sale", saleId);
                            del.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        using (var find = connection.CreateCommand())
                        {
                            find.Transaction = tx;
                            // Card to Cash: the movement goes into the shift of this register that
                            // covered the original sale time (opened before it and not yet closed
                            // or closed after it), taking the newest such shift.
                            find.CommandText = @"
SELECT id FROM cash_shifts
WHERE cash_register_id=@register AND opened_at<=@saleTime
  AND (closed_at IS NULL OR closed_at>=@saleTime)
ORDER BY id DESC LIMIT 1;";
                            find.Parameters.AddWithValue("@register", cashRegisterId);
                            find.Parameters.AddWithValue("@saleTime", soldAt);
                            object v = find.ExecuteScalar();
                            if (v != null && v != DBNull.Value) shiftId = Convert.ToInt64(v);
                        }
                        // When no shift covered the sale time, the register's currently open shift
                        // takes the cash instead, and the movement is dated now rather than at the
                        // sale time.
                        if (!shiftId.HasValue)
                        {
                            using (var open = connection.CreateCommand())
                            {
                                open.Transaction = tx;
                                open.CommandText = "SELECT id FROM cash_shifts WHERE cash_register_id=@register AND status='Open' ORDER BY id DESC LIMIT 1;";
                                open.Parameters.AddWithValue("@register", cashRegisterId);
                                object v = open.ExecuteScalar();
                                if (v != null && v != DBNull.Value)
                                {
                                    shiftId = Convert.ToInt64(v);
                                    effectiveDate = DateTime.UtcNow.ToString("o");
                                }
                            }
                        }
                        // With neither a covering shift nor an open shift the edit is refused, and
                        // the rollback undoes nothing written so far.
                        if (!shiftId.HasValue)
                            throw new InvalidOperationException("Щоб змінити оплату на готівку, спочатку відкрийте касову зміну.");
                        // The movement note is the original number plus a marker, so the cash
                        // journal shows this movement came from a payment-type correction.
                        CashRepository.InsertMovement(connection, tx, shiftId.Value, cashRegisterId, "Sale",
                            amount, "Sale", saleId, oldNumber + " · тип оплати виправлено", userId, effectiveDate);
                    }

                    using (var upd = connection.CreateCommand())
                    {
                        upd.Transaction = tx;
                        upd.CommandText = "UPDATE payments SET payment_type=@type WHERE id=@id;";
                        upd.Parameters.AddWithValue("@type", newType);
                        upd.Parameters.AddWithValue("@id", paymentId);
                        // The update must hit exactly one row; any other count throws, and the
                        // catch below rolls back the movement changes.
                        if (upd.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException("Оплату продажу було змінено іншою операцією. Виправлення скасовано.");
                    }

                    // Only the shift whose movements changed is recalculated, and
                    // RecalculateShiftAfterPaymentEdit itself skips shifts that are not closed.
                    if (shiftId.HasValue) RecalculateShiftAfterPaymentEdit(connection, tx, shiftId.Value);

                    string now = DateTime.UtcNow.ToString("o");
                    using (var audit = connection.CreateCommand())
                    {
                        audit.Transaction = tx;
                        audit.CommandText = @"
INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'SALE_PAYMENT_TYPE_CHANGED','Sale',@sale,@details,@now);";
                        audit.Parameters.AddWithValue("@user", userId);
                        audit.Parameters.AddWithValue("@sale", saleId);
                        audit.Parameters.AddWithValue("@details", oldNumber + ": " + oldType + " → " + newType + "; " + amount.ToString("N2") + " грн");
                        audit.Parameters.AddWithValue("@now", now);
                        audit.ExecuteNonQuery();
                    }

                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Rebuilds the stored expected closing balance and difference of a closed shift after its
        /// movements change; open shifts and unknown ids are left alone.
        /// </summary>
        private static void RecalculateShiftAfterPaymentEdit(SqliteConnection connection, SqliteTransaction tx, long shiftId)
        {
            decimal opening, movementSum;
            string status;
            decimal? actualClosing = null;

            using (var read = connection.CreateCommand())
            {
                read.Transaction = tx;
                read.CommandText = "SELECT opening_balance,status,actual_closing_balance FROM cash_shifts WHERE id=@id;";
                read.Parameters.AddWithValue("@id", shiftId);
                using (var r = read.ExecuteReader())
                {
                    // A missing shift row returns quietly rather than throwing, so the payment
                    // edit can still commit.
                    if (!r.Read()) return;
                    opening = ToDecimal(r.GetValue(0));
                    status = r.GetString(1);
                    if (!r.IsDBNull(2)) actualClosing = ToDecimal(r.GetValue(2));
                }
            }
            // Only shifts with status "Closed" store an expected balance and a difference here, so
            // every other status returns before any sum is taken.
            if (status != "Closed") return;

            using (var sum = connection.CreateCommand())
            {
                sum.Transaction = tx;
                // The expected balance is the opening balance plus the signed sum of all movements
                // in the shift; SUM over no rows falls back to 0.
                sum.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM cash_movements WHERE cash_shift_id=@id;";
                sum.Parameters.AddWithValue("@id", shiftId);
                movementSum = ToDecimal(sum.ExecuteScalar());
            }
            // e.g. opening 100.00 with movements totaling 250.50 gives expected 350.50; a counted
            // actual closing of 340.00 then gives difference −10.50.
            decimal expected = decimal.Round(opening + movementSum, 2);

            using (var upd = connection.CreateCommand())
            {
                upd.Transaction = tx;
                upd.CommandText = "UPDATE cash_shifts SET expected_closing_balance=@e,difference=@d WHERE id=@id;";
                upd.Parameters.AddWithValue("@e", ToDb(expected));
                // Difference is actual minus expected, rounded to cents, and is written as NULL
                // when no actual closing balance was recorded.
                upd.Parameters.AddWithValue("@d", actualClosing.HasValue ? (object)ToDb(decimal.Round(actualClosing.Value - expected, 2)) : DBNull.Value);
                upd.Parameters.AddWithValue("@id", shiftId);
                upd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Counts posted sales created on the machine's current local day, using the same UTC text
        /// bounds as GetSalesByPeriod.
        /// </summary>
        public int TodayReceiptCount()
        {
            using (var connection = Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                // The bounds are local midnight today and tomorrow converted to UTC, so a day that
                // crosses UTC midnight is still counted as one local day.
                string start = DateTime.Today.ToUniversalTime().ToString("o");
                string end = DateTime.Today.AddDays(1).ToUniversalTime().ToString("o");
                cmd.CommandText = "SELECT COUNT(*) FROM sales WHERE status='Posted' AND created_at>=@start AND created_at<@end;";
                cmd.Parameters.AddWithValue("@start", start);
                cmd.Parameters.AddWithValue("@end", end);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns today's net revenue: totals of posted sales minus totals of posted returns, each
        /// filtered by its own created_at, so a return today for an earlier sale lowers today's
        /// figure.
        /// </summary>
        public decimal TodayRevenue()
        {
            using (var connection = Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                string start = DateTime.Today.ToUniversalTime().ToString("o");
                string end = DateTime.Today.AddDays(1).ToUniversalTime().ToString("o");
                // Both sums fall back to 0 when there are no rows, so with no sales and no returns
                // the result is 0, and it can go below zero when returns outweigh sales.
                cmd.CommandText = @"SELECT
COALESCE((SELECT SUM(CAST(total_amount AS REAL)) FROM sales WHERE status='Posted' AND created_at>=@start AND created_at<@end),0)
-
COALESCE((SELECT SUM(CAST(total_amount AS REAL)) FROM sale_returns WHERE status='Posted' AND created_at>=@start AND created_at<@end),0);";
                cmd.Parameters.AddWithValue("@start", start);
                cmd.Parameters.AddWithValue("@end", end);
                return ToDecimal(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Sums today's payments of one type on posted sales, taking the day from the sale's
        /// created_at; returns are not subtracted.
        /// </summary>
        public decimal TodayPaymentTotal(string paymentType)
        {
            // A null or blank type returns 0 without opening a connection; the trimmed value is
            // then compared exactly in SQL, so it must match the canonical casing stored by
            // PostSale.
            paymentType = (paymentType ?? string.Empty).Trim();
            if (paymentType.Length == 0) return 0m;

            using (var connection = Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                string start = DateTime.Today.ToUniversalTime().ToString("o");
                string end = DateTime.Today.AddDays(1).ToUniversalTime().ToString("o");
                // The join to sales supplies the posted status and the date window, since payment
                // rows are filtered by their sale's timestamp rather than their own.
                cmd.CommandText = @"
SELECT COALESCE(SUM(CAST(p.amount AS REAL)),0)
FROM payments p
JOIN sales s ON s.id=p.sale_id
WHERE s.status='Posted'
  AND s.created_at>=@start AND s.created_at<@end
  AND p.payment_type=@type;";
                cmd.Parameters.AddWithValue("@start", start);
                cmd.Parameters.AddWithValue("@end", end);
                cmd.Parameters.AddWithValue("@type", paymentType);
                return ToDecimal(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Throws unless the customer is active, allowed credit, and stays within any credit limit
        /// once newDebt is added; it reads inside the caller's transaction and writes nothing.
        /// </summary>
        private static void ValidateCustomerCredit(SqliteConnection connection, SqliteTransaction tx, long customerId, decimal newDebt)
        {
            bool creditAllowed;
            decimal? creditLimit;
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction=tx;
                // An inactive customer is treated exactly like an unknown id, so debt cannot be
                // put on a deactivated customer.
                cmd.CommandText="SELECT credit_allowed, credit_limit FROM customers WHERE id=@id AND is_active=1;";
                cmd.Parameters.AddWithValue("@id", customerId);
                using (var r=cmd.ExecuteReader())
                {
                    if(!r.Read()) throw new InvalidOperationException("Клієнта не знайдено або він неактивний.");
                    // credit_allowed is read as an integer flag; any non-zero value allows credit.
                    creditAllowed=r.GetInt64(0)!=0;
                    creditLimit=r.IsDBNull(1)?(decimal?)null:ToDecimal(r.GetValue(1));
                }
            }
            if(!creditAllowed) throw new InvalidOperationException("Для цього клієнта продаж у борг заборонено.");

            decimal currentDebt;
            using(var debt=connection.CreateCommand())
            {
                debt.Transaction=tx;
                // Current debt is the signed sum of every debt transaction for the customer, with
                // no date or type filter.
                debt.CommandText="SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE customer_id=@id;";
                debt.Parameters.AddWithValue("@id", customerId);
                currentDebt=ToDecimal(debt.ExecuteScalar());
            }
            // A NULL limit means no cap. e.g. current debt 800.00 plus a new 250.00 against a
            // limit of 1000.00 gives 1050.00 > 1000.004, so the sale is refused; exactly 1000.00
            // passes.
            if(creditLimit.HasValue&&currentDebt+newDebt>creditLimit.Value+0.004m)
                throw new InvalidOperationException("Ліміт боргу клієнта буде перевищено. Поточний борг: "+currentDebt.ToString("N2")+" грн; ліміт: "+creditLimit.Value.ToString("N2")+" грн.");
        }

        /// <summary>
        /// Stock of one product in one warehouse is the signed sum of all its stock movements, 0
        /// when there are none, read within the caller's transaction.
        /// </summary>
        private static decimal GetWarehouseStock(SqliteConnection connection, SqliteTransaction tx, long productId, long warehouseId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT COALESCE(SUM(CAST(quantity AS REAL)), 0)
FROM stock_movements
WHERE product_id=@productId AND warehouse_id=@warehouseId;";
                command.Parameters.AddWithValue("@productId", productId);
                command.Parameters.AddWithValue("@warehouseId", warehouseId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns the minimum price of an active product; a missing row, an inactive product and a
        /// NULL minimum_price all end in the same "not found or inactive" exception.
        /// </summary>
        private static decimal GetProductMinimumPrice(SqliteConnection connection, SqliteTransaction tx, long productId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT minimum_price FROM products WHERE id=@id AND is_active=1;";
                command.Parameters.AddWithValue("@id", productId);
                object value = command.ExecuteScalar();
                // ExecuteScalar gives null for no row and DBNull for a NULL column, and both are
                // handled the same way here.
                if (value == null || value == DBNull.Value) throw new InvalidOperationException("Товар не знайдено або він неактивний.");
                return ToDecimal(value);
            }
        }

        /// <summary>
        /// Reads purchase_price with no is_active filter; a missing row or NULL price comes back as
        /// 0 through ToDecimal.
        /// </summary>
        private static decimal GetProductAverageCost(SqliteConnection connection, SqliteTransaction tx, long productId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT purchase_price FROM products WHERE id=@id;";
                command.Parameters.AddWithValue("@id", productId);
                return ToDecimal(command.ExecuteScalar());
            }
        }


        /// <summary>
        /// Case-insensitive match onto the three canonical payment type strings; null or any other
        /// value throws, because string.Equals with null returns false for all three.
        /// </summary>
        private static string NormalizeSalePaymentType(string value)
        {
            if (string.Equals(value, "Cash", StringComparison.OrdinalIgnoreCase)) return "Cash";
            if (string.Equals(value, "Card", StringComparison.OrdinalIgnoreCase)) return "Card";
            if (string.Equals(value, "Debt", StringComparison.OrdinalIgnoreCase)) return "Debt";
            throw new InvalidOperationException("Непідтримуваний спосіб оплати продажу. Дозволено: готівка, картка або борг.");
        }

        /// <summary>
        /// Money and quantities are stored as invariant-culture text, so a decimal separator from a
        /// comma-using culture never reaches the database, e.g. 1234.5 is always written as
        /// "1234.5".
        /// </summary>
        private static string ToDb(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads any scalar (text, integer or the REAL results of SUM/CAST) back as decimal; null,
        /// DBNull and unparseable values all become 0 instead of throwing.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            decimal result;
            // NumberStyles.Any with the invariant culture also accepts the exponent form that a
            // REAL can format to, e.g. "1E-05".
            if (decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return result;
            return 0;
        }

        /// <summary>
        /// Parses the stored round-trip UTC text and converts it to local time for display; text
        /// that cannot be parsed yields DateTime.MinValue instead of an exception.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            DateTime result;
            // RoundtripKind keeps the trailing Z as UTC kind, so ToLocalTime shifts the value by
            // the local offset exactly once.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result))
                return result.ToLocalTime();
            return DateTime.MinValue;
        }
    }
}
