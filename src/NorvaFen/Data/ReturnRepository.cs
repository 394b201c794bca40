/*
 * Records customer returns against posted sales in a SQLite database and reads them back.
 * GetReturnableItems and GetDebtReturnLimit supply the figures a return form starts from.
 * PostReturn then checks the request again inside one write transaction: it re-reads each sale
 * line through ValidateReturnQuantity and prices it with CalculateReturnLine. Only then does it
 * write the return header, lines, stock movements, payouts, cash movement, debt reduction, fiscal
 * queue entries and an audit entry. Money and quantities are stored as invariant-culture text
 * through ToDb and read back through ToDecimal, and the SQL sums cast them to REAL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Чеки повернення формуються лише від реального продажу, щоб залишки,
    /// собівартість, каса та клієнтський борг не були введені довільно з дизайну.
    /// </summary>
    public sealed class ReturnRepository
    {
        /// <summary>
        /// Builds one row per line of the given sale, in sale-line id order, showing what was sold
        /// and what Posted returns have already taken back in quantity and money. An unknown sale
        /// gives an empty list. Fully returned lines are still included, and Quantity starts at 0
        /// for the caller to set.
        /// </summary>
        public List<SaleReturnItem> GetReturnableItems(long saleId)
        {
            var result = new List<SaleReturnItem>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Both correlated subqueries sum earlier return lines for the same sale line and
                // count only returns whose status is 'Posted'. COALESCE turns "no returns yet"
                // into 0 instead of NULL, so the reader never sees NULL in columns 10 and 11.
                command.CommandText = @"
SELECT si.id, si.product_id, si.product_name, COALESCE(si.sku,''), si.unit_name,
       si.quantity, si.unit_price, si.discount_amount, si.line_total, si.unit_cost,
       COALESCE((SELECT SUM(CAST(sri.quantity AS REAL))
                 FROM sale_return_items sri
                 JOIN sale_returns sr ON sr.id=sri.return_id
                 WHERE sri.sale_item_id=si.id AND sr.status='Posted'),0),
       COALESCE((SELECT SUM(CAST(sri.line_total AS REAL))
                 FROM sale_return_items sri
                 JOIN sale_returns sr ON sr.id=sri.return_id
                 WHERE sri.sale_item_id=si.id AND sr.status='Posted'),0)
FROM sale_items si
WHERE si.sale_id=@saleId
ORDER BY si.id;";
                command.Parameters.AddWithValue("@saleId", saleId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // ToDecimal maps NULL or unparsable column values to 0 instead of
                        // throwing, so a malformed stored number shows up as zero quantity.
                        decimal soldQuantity = ToDecimal(reader.GetValue(5));
                        decimal returnedQuantity = ToDecimal(reader.GetValue(10));
                        result.Add(new SaleReturnItem
                        {
                            SaleItemId = reader.GetInt64(0),
                            ProductId = reader.GetInt64(1),
                            ProductName = reader.GetString(2),
                            Sku = reader.GetString(3),
                            UnitName = reader.GetString(4),
                            SoldQuantity = soldQuantity,
                            AlreadyReturnedQuantity = returnedQuantity,
                            Quantity = 0,
                            UnitPrice = ToDecimal(reader.GetValue(6)),
                            OriginalDiscountAmount = ToDecimal(reader.GetValue(7)),
                            OriginalLineTotal = ToDecimal(reader.GetValue(8)),
                            UnitCost = ToDecimal(reader.GetValue(9)),
                            AlreadyReturnedAmount = ToDecimal(reader.GetValue(11))
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Computes how much of this sale may still be refunded as a reduction of customer debt. It
        /// takes the sale's 'Debt' payments, subtracts the Debt parts of earlier Posted returns,
        /// caps the result at the customer's current total debt, keeps it at zero or above and
        /// rounds it to cents. Example: 500.00 sold on debt, 200.00 already reduced, customer owes
        /// 250.00 overall, so min(300.00, 250.00) = 250.00. These reads happen outside any
        /// transaction, so PostReturn applies the same limit again inside its own.
        /// </summary>
        public decimal GetDebtReturnLimit(long saleId)
        {
            using (var connection = Database.OpenConnection())
            {
                long? customerId;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT customer_id FROM sales WHERE id=@id;";
                    command.Parameters.AddWithValue("@id", saleId);
                    object value = command.ExecuteScalar();
                    customerId = (value == null || value == DBNull.Value) ? (long?)null : Convert.ToInt64(value);
                }
                // A sale without a customer, or a sale id that does not exist (ExecuteScalar
                // yields null), gives a limit of 0 without further queries.
                if (customerId == null) return 0m;

                decimal originalDebt;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments WHERE sale_id=@id AND payment_type='Debt';";
                    command.Parameters.AddWithValue("@id", saleId);
                    originalDebt = ToDecimal(command.ExecuteScalar());
                }
                decimal priorDebtReturns;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT COALESCE(SUM(CAST(rp.amount AS REAL)),0) FROM sale_return_payments rp JOIN sale_returns sr ON sr.id=rp.return_id WHERE sr.sale_id=@id AND sr.status='Posted' AND rp.payment_type='Debt';";
                    command.Parameters.AddWithValue("@id", saleId);
                    priorDebtReturns = ToDecimal(command.ExecuteScalar());
                }
                // Math.Max keeps the per-sale part at 0 when earlier debt reductions already reach
                // or exceed the debt originally recorded for the sale.
                decimal saleDebtLimit = Math.Max(0m, originalDebt - priorDebtReturns);
                decimal customerDebt = GetCustomerDebtNoTransaction(connection, customerId.Value);
                return decimal.Round(Math.Min(saleDebtLimit, Math.Max(0m, customerDebt)), 2);
            }
        }

        /// <summary>
        /// Validates the request, then rechecks it against the database and writes every record of
        /// the return in a single write transaction. It returns the new sale_returns id and fills
        /// Id, Number, SaleNumber and CreatedAt on saleReturn. Any exception rolls the transaction
        /// back and is rethrown, so the database gets all rows of the return or none. Item fields,
        /// Payments and TotalAmount on the passed object are changed along the way and may already
        /// be changed when it throws.
        /// </summary>
        public long PostReturn(SaleReturn saleReturn, long userId, bool enqueueFiscalReturn = false, bool enqueueMiniT400Return = false)
        {
            if (saleReturn == null) throw new ArgumentNullException(nameof(saleReturn));
            if (saleReturn.SaleId <= 0) throw new InvalidOperationException("Не вибрано початковий продаж.");
            if (saleReturn.Items == null || saleReturn.Items.Count == 0) throw new InvalidOperationException("Не вибрано товари для повернення.");
            // A sale that has a record from MiniT400Repository.GetForSale may only be returned
            // with enqueueMiniT400Return set. That flag in turn requires the original record's
            // status to be Done, compared ignoring case. The lookup happens before, and outside,
            // the write transaction.
            var miniOriginal = new NorvaFen.Data.MiniT400Repository().GetForSale(saleReturn.SaleId);
            if (miniOriginal != null && !enqueueMiniT400Return)
            {
                throw new InvalidOperationException("Цей продаж фіскалізувався через MINI-T400ME. Повернення повинно бути проведене як апаратний фіскальний чек повернення, а не лише локально.");
            }
            if (enqueueMiniT400Return)
            {
                if (miniOriginal == null || !string.Equals(miniOriginal.Status, "Done", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Початковий чек MINI-T400ME не має підтвердженого стану Done. Спочатку перевірте початковий продаж у РРО.");
                }
            }

            // This first pricing pass uses whatever sold, returned and price figures the caller
            // put on each item, and rejects bad requests before a transaction is opened. The same
            // items are re-read from the database and priced again inside the transaction below.
            decimal total = 0m;
            foreach (var item in saleReturn.Items)
            {
                // An item whose quantity UnitRules.IsValidQuantity rejects for its unit stops the
                // whole return, and the message names the product.
                if (!UnitRules.IsValidQuantity(item.UnitName, item.Quantity))
                    throw new InvalidOperationException("Кількість повернення повинна бути більшою за нуль: " + item.ProductName + ".");
                CalculateReturnLine(item);
                total += item.LineTotal;
            }
            // The total is rounded to cents, and a zero total (for example, every line priced at
            // 0) is refused.
            saleReturn.TotalAmount = decimal.Round(total, 2);
            if (saleReturn.TotalAmount <= 0m) throw new InvalidOperationException("Сума повернення повинна бути більшою за нуль.");

            // A null Payments list is treated as empty and refused. Otherwise each part is
            // normalized in place and the list is assigned back to saleReturn.
            var payments = saleReturn.Payments ?? new List<ReturnPayment>();
            if (payments.Count == 0) throw new InvalidOperationException("Для повернення не вказано спосіб виплати або зменшення боргу.");
            decimal paymentsTotal = 0m, cashAmount = 0m, debtAmount = 0m;
            foreach (var payment in payments)
            {
                if (payment == null) throw new InvalidOperationException("Порожній запис способу повернення коштів.");
                payment.PaymentType = NormalizeReturnPaymentType(payment.PaymentType);
                // decimal.Round uses banker's rounding here, so 0.005 becomes 0.00 and is rejected
                // by the next check, while 0.015 becomes 0.02. The 0.004 threshold is below one
                // cent, so only rounded amounts of at least 0.01 pass.
                payment.Amount = decimal.Round(payment.Amount, 2);
                if (payment.Amount <= 0.004m) throw new InvalidOperationException("Кожна частина повернення повинна бути більшою за нуль.");
                paymentsTotal += payment.Amount;
                // Card parts only add to paymentsTotal. They get a sale_return_payments row below,
                // but no cash movement and no debt entry.
                if (payment.PaymentType == "Cash") cashAmount += payment.Amount;
                if (payment.PaymentType == "Debt") debtAmount += payment.Amount;
            }
            saleReturn.Payments = payments;
            // The payout parts must add up to the goods total exactly, to the cent; for example,
            // goods of 150.00 can be paid as Cash 100.00 plus Debt 50.00.
            if (decimal.Round(paymentsTotal, 2) != saleReturn.TotalAmount)
            {
                throw new InvalidOperationException("Сума повернення коштів не збігається із сумою товарів.");
            }

            using (var connection = Database.OpenConnection())
            using (var transaction = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The header is read inside the transaction, so the return takes its
                    // warehouse, register and customer from the sale rather than from the caller,
                    // and only a sale with status 'Posted' passes.
                    SaleHeader sale = LoadSaleHeader(connection, transaction, saleReturn.SaleId);
                    saleReturn.WarehouseId = sale.WarehouseId;
                    saleReturn.CashRegisterId = sale.CashRegisterId;
                    saleReturn.CustomerId = sale.CustomerId;

                    // Each item is reloaded from its sale line and then priced again from the
                    // loaded figures. The reload also rejects lines belonging to another sale and
                    // quantities above what is left. If the recomputed total differs from the
                    // payouts, the caller's figures were out of date and the whole return is
                    // refused.
                    foreach (var item in saleReturn.Items) ValidateReturnQuantity(connection, transaction, saleReturn.SaleId, item);
                    decimal confirmedTotal = 0m;
                    foreach (var item in saleReturn.Items) { CalculateReturnLine(item); confirmedTotal += item.LineTotal; }
                    saleReturn.TotalAmount = decimal.Round(confirmedTotal, 2);
                    if (decimal.Round(paymentsTotal, 2) != saleReturn.TotalAmount)
                    {
                        throw new InvalidOperationException("Сума повернення змінилася після перевірки початкового чека. Відкрийте повернення ще раз.");
                    }

                    // A cash payout needs an open shift on the sale's register.
                    // CashRepository.RequireOpenShift supplies its id, and the cash movement
                    // written later reuses it.
                    long? shiftId = null;
                    if (cashAmount > 0m)
                    {
                        shiftId = CashRepository.RequireOpenShift(connection, transaction, sale.CashRegisterId);
                        decimal expected = GetExpectedCash(connection, transaction, shiftId.Value);
                        // The 0.004 margin absorbs sub-cent differences from REAL sums: with
                        // 100.00 expected in the drawer, a cash payout of 100.00 passes and 100.01
                        // fails.
                        if (expected + 0.004m < cashAmount) throw new InvalidOperationException("У касі недостатньо готівки для повернення. Очікується: " + expected.ToString("N2") + " грн.");
                    }
                    // A debt reduction needs a customer on the sale and is checked against two
                    // bounds, each with the same sub-cent margin: the per-sale limit from
                    // GetSaleDebtReturnLimit and the customer's current total debt.
                    if (debtAmount > 0m)
                    {
                        if (sale.CustomerId == null) throw new InvalidOperationException("Зменшити борг можна лише для продажу, прив'язаного до клієнта.");
                        decimal currentDebt = GetCustomerDebt(connection, transaction, sale.CustomerId.Value);
                        decimal saleDebtLimit = GetSaleDebtReturnLimit(connection, transaction, saleReturn.SaleId, sale.CustomerId.Value);
                        if (debtAmount > saleDebtLimit + 0.004m) throw new InvalidOperationException("Для цього чека можна зменшити борг максимум на " + saleDebtLimit.ToString("N2") + " грн.");
                        if (currentDebt + 0.004m < debtAmount) throw new InvalidOperationException("Сума зменшення боргу перевищує поточний борг клієнта (" + currentDebt.ToString("N2") + " грн).");
                    }

                    // One UTC round-trip timestamp is shared by every row this return writes.
                    // TodayReturns compares it as text against UTC bounds in the same format.
                    string now = DateTime.UtcNow.ToString("o");
                    long id;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // The number column starts as 'PENDING' because the final number is
                        // derived from the row id, which exists only after the insert.
                        // last_insert_rowid() in the same command returns that id.
                        command.CommandText = @"
INSERT INTO sale_returns(number,sale_id,warehouse_id,cash_register_id,customer_id,status,total_amount,created_by,created_at,posted_at)
VALUES('PENDING',@saleId,@warehouseId,@registerId,@customerId,'Posted',@total,@userId,@now,@now);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@saleId", saleReturn.SaleId);
                        command.Parameters.AddWithValue("@warehouseId", sale.WarehouseId);
                        command.Parameters.AddWithValue("@registerId", sale.CashRegisterId);
                        command.Parameters.AddWithValue("@customerId", sale.CustomerId == null ? (object)DBNull.Value : sale.CustomerId.Value);
                        command.Parameters.AddWithValue("@total", ToDb(saleReturn.TotalAmount));
                        command.Parameters.AddWithValue("@userId", userId);
                        command.Parameters.AddWithValue("@now", now);
                        id = Convert.ToInt64(command.ExecuteScalar());
                    }

                    // D6 pads the id to at least six digits: id 42 gives RET-000042, and ids above
                    // 999999 simply get more digits.
                    string number = "RET-" + id.ToString("D6");
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = "UPDATE sale_returns SET number=@number WHERE id=@id;";
                        command.Parameters.AddWithValue("@number", number);
                        command.Parameters.AddWithValue("@id", id);
                        command.ExecuteNonQuery();
                    }

                    // Each returned line gets a return-item row and a positive 'SaleReturn' stock
                    // movement into the sale's warehouse. The movement uses the sale line's unit
                    // cost, and both rows point at the new return id.
                    foreach (var item in saleReturn.Items)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = @"
INSERT INTO sale_return_items(return_id,sale_item_id,product_id,product_name,sku,unit_name,quantity,unit_price,discount_amount,line_total,unit_cost)
VALUES(@returnId,@saleItemId,@productId,@name,@sku,@unit,@quantity,@unitPrice,@discount,@lineTotal,@unitCost);";
                            command.Parameters.AddWithValue("@returnId", id);
                            command.Parameters.AddWithValue("@saleItemId", item.SaleItemId);
                            command.Parameters.AddWithValue("@productId", item.ProductId);
                            command.Parameters.AddWithValue("@name", item.ProductName ?? string.Empty);
                            command.Parameters.AddWithValue("@sku", string.IsNullOrWhiteSpace(item.Sku) ? (object)DBNull.Value : item.Sku);
                            // A blank SKU is stored as NULL and a blank unit falls back to "шт".
                            // After ValidateReturnQuantity, both values come from the original
                            // sale line.
                            command.Parameters.AddWithValue("@unit", string.IsNullOrWhiteSpace(item.UnitName) ? "шт" : item.UnitName);
                            command.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@unitPrice", ToDb(item.UnitPrice));
                            command.Parameters.AddWithValue("@discount", ToDb(item.DiscountAmount));
                            command.Parameters.AddWithValue("@lineTotal", ToDb(item.LineTotal));
                            command.Parameters.AddWithValue("@unitCost", ToDb(item.UnitCost));
                            command.ExecuteNonQuery();
                        }
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = @"
INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@productId,@warehouseId,'SaleReturn',@quantity,@unitCost,'SaleReturn',@returnId,@userId,@now);";
                            command.Parameters.AddWithValue("@productId", item.ProductId);
                            command.Parameters.AddWithValue("@warehouseId", sale.WarehouseId);
                            command.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@unitCost", ToDb(item.UnitCost));
                            command.Parameters.AddWithValue("@returnId", id);
                            command.Parameters.AddWithValue("@userId", userId);
                            command.Parameters.AddWithValue("@now", now);
                            command.ExecuteNonQuery();
                        }
                    }

                    // Payment rows carry the canonical type names set by
                    // NormalizeReturnPaymentType, which the exact 'Debt' filters in the debt-limit
                    // queries depend on.
                    foreach (var payment in saleReturn.Payments)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = "INSERT INTO sale_return_payments(return_id,payment_type,amount,created_at) VALUES(@returnId,@type,@amount,@now);";
                            command.Parameters.AddWithValue("@returnId", id);
                            command.Parameters.AddWithValue("@type", payment.PaymentType);
                            command.Parameters.AddWithValue("@amount", ToDb(payment.Amount));
                            command.Parameters.AddWithValue("@now", now);
                            command.ExecuteNonQuery();
                        }
                    }
                    // The drawer payout is passed as a negative amount on the open shift, with the
                    // return id and number as its reference.
                    if (cashAmount > 0m && shiftId != null)
                    {
                        CashRepository.InsertMovement(connection, transaction, shiftId.Value, sale.CashRegisterId, "Return", -decimal.Round(cashAmount, 2), "SaleReturn", id, number, userId, now);
                    }
                    // The debt reduction is stored as a negative amount, so the SUM in
                    // GetCustomerDebt falls by it; a debt of 250.00 and a Debt part of 50.00 leave
                    // 200.00.
                    if (debtAmount > 0m && sale.CustomerId != null)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = transaction;
                            command.CommandText = @"
INSERT INTO customer_debt_transactions(customer_id,transaction_type,amount,sale_id,return_id,payment_type,due_date,comment,user_id,created_at)
VALUES(@customerId,'SaleReturn',@amount,@saleId,@returnId,'Debt',NULL,@comment,@userId,@now);";
                            command.Parameters.AddWithValue("@customerId", sale.CustomerId.Value);
                            command.Parameters.AddWithValue("@amount", ToDb(-decimal.Round(debtAmount, 2)));
                            command.Parameters.AddWithValue("@saleId", saleReturn.SaleId);
                            command.Parameters.AddWithValue("@returnId", id);
                            command.Parameters.AddWithValue("@comment", number + " — повернення товару");
                            command.Parameters.AddWithValue("@userId", userId);
                            command.Parameters.AddWithValue("@now", now);
                            command.ExecuteNonQuery();
                        }
                    }
                    // Both queue calls get the same connection and transaction as the rest of the
                    // return. The hardware queue entry also receives the original sale id.
                    if (enqueueFiscalReturn) FiscalRepository.EnqueueReturn(connection, transaction, id, null, now);
                    if (enqueueMiniT400Return) MiniT400Repository.EnqueueReturn(connection, transaction, id, saleReturn.SaleId, now);

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = @"
INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@userId,'SALE_RETURN_POSTED','SaleReturn',@id,@details,@now);";
                        command.Parameters.AddWithValue("@userId", userId);
                        command.Parameters.AddWithValue("@id", id);
                        // The details text combines the return number, the original sale number,
                        // the total formatted with N2 in the current culture, and the number of
                        // lines.
                        command.Parameters.AddWithValue("@details", number + "; чек " + sale.Number + "; " + saleReturn.TotalAmount.ToString("N2") + " грн; " + saleReturn.Items.Count.ToString() + " позицій");
                        command.Parameters.AddWithValue("@now", now);
                        command.ExecuteNonQuery();
                    }

                    // EnsureReturn gets the line count, total, cash part and debt part before
                    // Commit. An exception from it lands in the catch and rolls every row back.
                    TransactionIntegrity.EnsureReturn(connection, transaction, id, saleReturn.Items.Count, saleReturn.TotalAmount, cashAmount, debtAmount);
                    transaction.Commit();
                    saleReturn.Id = id;
                    saleReturn.Number = number;
                    saleReturn.SaleNumber = sale.Number;
                    // CreatedAt is set in local time, matching ParseDate, which converts the
                    // stored UTC text to local time when returns are read back.
                    saleReturn.CreatedAt = DateTime.Now;
                    return id;
                }
                catch
                {
                    // The bare throw passes the original exception and stack trace to the caller
                    // after the rollback.
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Lists the newest returns by descending id, at most limit rows. Each row carries the sale
        /// number, author, customer, a readable payout summary and the state of both fiscal queues.
        /// </summary>
        public List<SaleReturn> GetRecentReturns(int limit = 300)
        {
            var result = new List<SaleReturn>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // selected_returns picks the newest rows first, so payment_summary only aggregates
                // payouts of returns that will be shown. Each payout becomes a Ukrainian label
                // plus its amount with two decimals, joined with ", ", and unknown types keep
                // their raw name. The inner JOIN to sales drops returns whose sale row is missing.
                // COALESCE turns absent related data into empty strings or 0, so only
                // receipt_after can come back NULL.
                command.CommandText = @"
WITH selected_returns AS (
    SELECT r.id,r.number,r.sale_id,r.status,r.total_amount,r.created_at,r.created_by,r.customer_id
    FROM sale_returns r
    ORDER BY r.id DESC
    LIMIT @limit
), payment_summary AS (
    SELECT rp.return_id,
           GROUP_CONCAT(CASE rp.payment_type
               WHEN 'Cash' THEN 'Готівка'
               WHEN 'Card' THEN 'Картка'
               WHEN 'Debt' THEN 'Зменшення боргу'
               ELSE rp.payment_type END || ': ' || printf('%.2f',CAST(rp.amount AS REAL)), ', ') AS summary
    FROM sale_return_payments rp
    INNER JOIN selected_returns sr ON sr.id=rp.return_id
    GROUP BY rp.return_id
)
SELECT r.id,r.number,r.sale_id,COALESCE(s.number,''),r.status,r.total_amount,r.created_at,
       COALESCE(u.display_name,''),COALESCE(c.name,''),COALESCE(pay.summary,''),
       COALESCE(fr.status,''),COALESCE(fr.fiscal_code,''),COALESCE(fr.request_id,''),
       COALESCE(fr.attempt_count,0),COALESCE(fr.last_error,''),
       COALESCE(mr.status,''),mr.receipt_after,COALESCE(mr.last_error,'')
FROM selected_returns r
JOIN sales s ON s.id=r.sale_id
LEFT JOIN users u ON u.id=r.created_by
LEFT JOIN customers c ON c.id=r.customer_id
LEFT JOIN payment_summary pay ON pay.return_id=r.id
LEFT JOIN fiscal_receipts fr ON fr.provider='Checkbox' AND fr.return_id=r.id
LEFT JOIN mini_t400_return_receipts mr ON mr.return_id=r.id
ORDER BY r.id DESC;";
                // The value goes straight into SQLite's LIMIT, where a negative number means no
                // upper bound.
                command.Parameters.AddWithValue("@limit", limit);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Column 16 is the only nullable one read here; it maps to a null receipt
                        // number when there is no hardware return row or it has no receipt_after
                        // yet.
                        result.Add(new SaleReturn
                        {
                            Id = reader.GetInt64(0),
                            Number = reader.GetString(1),
                            SaleId = reader.GetInt64(2),
                            SaleNumber = reader.GetString(3),
                            Status = reader.GetString(4),
                            TotalAmount = ToDecimal(reader.GetValue(5)),
                            CreatedAt = ParseDate(reader.GetString(6)),
                            CreatedByName = reader.GetString(7),
                            CustomerName = reader.GetString(8),
                            PaymentSummary = reader.GetString(9),
                            FiscalStatus = reader.GetString(10),
                            FiscalCode = reader.GetString(11),
                            FiscalRequestId = reader.GetString(12),
                            FiscalAttemptCount = Convert.ToInt32(reader.GetValue(13)),
                            FiscalLastError = reader.GetString(14),
                            MiniT400Status = reader.GetString(15),
                            MiniT400ReceiptNumber = reader.IsDBNull(16) ? (long?)null : reader.GetInt64(16),
                            MiniT400LastError = reader.GetString(17)
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Loads one return with its lines and payouts, or returns null when the id is unknown or
        /// its sale row is missing (because of the inner JOIN). Every fiscal field comes from its
        /// own correlated subquery with LIMIT 1. Lines and payouts are appended in id order to the
        /// collections of the new object.
        /// </summary>
        public SaleReturn GetById(long id)
        {
            SaleReturn result = null;
            using (var connection = Database.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"
SELECT r.id,r.number,r.sale_id,COALESCE(s.number,''),r.warehouse_id,r.cash_register_id,r.customer_id,
       COALESCE(c.name,''),r.status,r.total_amount,r.created_at,COALESCE(u.display_name,''),
       COALESCE((SELECT fr.status FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.return_id=r.id LIMIT 1),''),
       COALESCE((SELECT fr.fiscal_code FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.return_id=r.id LIMIT 1),''),
       COALESCE((SELECT fr.request_id FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.return_id=r.id LIMIT 1),''),
       COALESCE((SELECT fr.attempt_count FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.return_id=r.id LIMIT 1),0),
       COALESCE((SELECT fr.last_error FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.return_id=r.id LIMIT 1),'')
FROM sale_returns r JOIN sales s ON s.id=r.sale_id
LEFT JOIN customers c ON c.id=r.customer_id LEFT JOIN users u ON u.id=r.created_by WHERE r.id=@id;";
                    command.Parameters.AddWithValue("@id", id);
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            result = new SaleReturn
                            {
                                Id = reader.GetInt64(0), Number = reader.GetString(1), SaleId = reader.GetInt64(2), SaleNumber = reader.GetString(3),
                                WarehouseId = reader.GetInt64(4), CashRegisterId = reader.GetInt64(5), CustomerId = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6),
                                CustomerName = reader.GetString(7), Status = reader.GetString(8), TotalAmount = ToDecimal(reader.GetValue(9)),
                                CreatedAt = ParseDate(reader.GetString(10)), CreatedByName = reader.GetString(11),
                                FiscalStatus = reader.GetString(12), FiscalCode = reader.GetString(13), FiscalRequestId = reader.GetString(14),
                                FiscalAttemptCount = Convert.ToInt32(reader.GetValue(15)), FiscalLastError = reader.GetString(16)
                            };
                        }
                    }
                }
                // When the header is not found, this returns before the line and payout queries
                // run.
                if (result == null) return null;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id,sale_item_id,product_id,product_name,COALESCE(sku,''),unit_name,quantity,unit_price,discount_amount,line_total,unit_cost FROM sale_return_items WHERE return_id=@id ORDER BY id;";
                    command.Parameters.AddWithValue("@id", id);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read()) result.Items.Add(new SaleReturnItem
                        {
                            Id = reader.GetInt64(0), SaleItemId = reader.GetInt64(1), ProductId = reader.GetInt64(2), ProductName = reader.GetString(3), Sku = reader.GetString(4),
                            UnitName = reader.GetString(5), Quantity = ToDecimal(reader.GetValue(6)), UnitPrice = ToDecimal(reader.GetValue(7)), DiscountAmount = ToDecimal(reader.GetValue(8)), LineTotal = ToDecimal(reader.GetValue(9)), UnitCost = ToDecimal(reader.GetValue(10))
                        });
                    }
                }
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id,payment_type,amount FROM sale_return_payments WHERE return_id=@id ORDER BY id;";
                    command.Parameters.AddWithValue("@id", id);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read()) result.Payments.Add(new ReturnPayment { Id = reader.GetInt64(0), PaymentType = reader.GetString(1), Amount = ToDecimal(reader.GetValue(2)) });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sums the totals of Posted returns created during the current local day. Local midnight
        /// today and tomorrow are converted to UTC round-trip strings, which compare correctly as
        /// text against created_at because PostReturn writes it in the same UTC "o" format. For
        /// example, at UTC+2 the day starts at 22:00 UTC on the previous date.
        /// </summary>
        public decimal TodayReturns()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                string start = DateTime.Today.ToUniversalTime().ToString("o");
                string end = DateTime.Today.AddDays(1).ToUniversalTime().ToString("o");
                command.CommandText = "SELECT COALESCE(SUM(CAST(total_amount AS REAL)),0) FROM sale_returns WHERE status='Posted' AND created_at>=@start AND created_at<@end;";
                command.Parameters.AddWithValue("@start", start);
                command.Parameters.AddWithValue("@end", end);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Holds the fields of the original sale that PostReturn copies onto the return and its
        /// related rows; CustomerId is null for a sale without a customer.
        /// </summary>
        private sealed class SaleHeader { public string Number; public long WarehouseId; public long CashRegisterId; public long? CustomerId; }

        /// <summary>
        /// Re-reads one sale line inside the transaction and rejects it when it does not belong to
        /// saleId or when Quantity exceeds what is left. It then overwrites the item's product,
        /// name, unit, price, discount, cost and totals with the stored values, so
        /// CalculateReturnLine works on database figures. Example: 5 sold and 3 already returned by
        /// Posted returns leaves at most 2.
        /// </summary>
        private static void ValidateReturnQuantity(SqliteConnection connection, SqliteTransaction tx, long saleId, SaleReturnItem item)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT si.product_id,si.product_name,COALESCE(si.sku,''),si.unit_name,si.quantity,si.unit_price,si.discount_amount,si.unit_cost,si.line_total,
       COALESCE((SELECT SUM(CAST(sri.quantity AS REAL)) FROM sale_return_items sri JOIN sale_returns sr ON sr.id=sri.return_id WHERE sri.sale_item_id=si.id AND sr.status='Posted'),0),
       COALESCE((SELECT SUM(CAST(sri.line_total AS REAL)) FROM sale_return_items sri JOIN sale_returns sr ON sr.id=sri.return_id WHERE sri.sale_item_id=si.id AND sr.status='Posted'),0)
FROM sale_items si WHERE si.id=@saleItemId AND si.sale_id=@saleId;";
                command.Parameters.AddWithValue("@saleItemId", item.SaleItemId);
                command.Parameters.AddWithValue("@saleId", saleId);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Позицію початкового чека не знайдено.");
                    decimal soldQty = ToDecimal(reader.GetValue(4));
                    decimal returnedQty = ToDecimal(reader.GetValue(9));
                    // The 0.0001 margin lets a request equal to the remainder pass even when the
                    // REAL sum of earlier returns is off in its last digits.
                    if (item.Quantity > soldQty - returnedQty + 0.0001m)
                        throw new InvalidOperationException("Неможливо повернути більше, ніж залишилося у чеку: " + reader.GetString(1) + ".");
                    item.ProductId = reader.GetInt64(0); item.ProductName = reader.GetString(1); item.Sku = reader.GetString(2); item.UnitName = reader.GetString(3);
                    item.SoldQuantity = soldQty; item.AlreadyReturnedQuantity = returnedQty; item.UnitPrice = ToDecimal(reader.GetValue(5));
                    item.OriginalDiscountAmount = ToDecimal(reader.GetValue(6)); item.UnitCost = ToDecimal(reader.GetValue(7)); item.OriginalLineTotal = ToDecimal(reader.GetValue(8)); item.AlreadyReturnedAmount = ToDecimal(reader.GetValue(10));
                }
            }
        }

        /// <summary>
        /// Reads the original sale inside the transaction. A missing sale, or any status other than
        /// exactly 'Posted', stops the return.
        /// </summary>
        private static SaleHeader LoadSaleHeader(SqliteConnection connection, SqliteTransaction tx, long saleId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT number,warehouse_id,cash_register_id,customer_id,status FROM sales WHERE id=@id;";
                command.Parameters.AddWithValue("@id", saleId);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Початковий чек не знайдено.");
                    if (reader.GetString(4) != "Posted") throw new InvalidOperationException("Повернення можна створити лише для проведеного продажу.");
                    return new SaleHeader { Number = reader.GetString(0), WarehouseId = reader.GetInt64(1), CashRegisterId = reader.GetInt64(2), CustomerId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3) };
                }
            }
        }

        /// <summary>
        /// Перший частковий возврат відрізняється від дуже маленької наступної порції: якщо відкатується увесь залишок,
        /// використовуємо його строкову суму, а не середню вагу. Це уникає втрати або переплати через округлення.
        /// </summary>
        private static void CalculateReturnLine(SaleReturnItem item)
        {
            // The gross line is the undiscounted price of the returned quantity; its difference
            // from the refunded total is stored as DiscountAmount.
            decimal grossLine = decimal.Round(item.Quantity * item.UnitPrice, 2);
            decimal remaining = item.SoldQuantity - item.AlreadyReturnedQuantity;
            decimal total;
            // There are three cases. With no sold quantity, the list price is refunded. When the
            // request equals the remaining quantity within 0.0001, the unrefunded rest of the
            // original line total is paid, floored at 0. Otherwise the original line total is
            // spread per unit. Example: 3 units sold for 10.00 at unit price 4.00; returning 1
            // gives 3.33 with discount 0.67, a second unit gives 3.33 again, and the last gives
            // 10.00 - 6.66 = 3.34, so the refunds add up to exactly 10.00.
            if (item.SoldQuantity <= 0m) total = grossLine;
            else if (Math.Abs(item.Quantity - remaining) < 0.0001m) total = decimal.Round(Math.Max(0m, item.OriginalLineTotal - item.AlreadyReturnedAmount), 2);
            else total = decimal.Round(item.OriginalLineTotal / item.SoldQuantity * item.Quantity, 2);
            item.LineTotal = total;
            item.DiscountAmount = decimal.Round(grossLine - total, 2);
        }

        /// <summary>
        /// Expected drawer cash is the shift's opening balance plus the signed sum of all its
        /// cash_movements amounts; a missing shift row yields 0 through ToDecimal.
        /// </summary>
        private static decimal GetExpectedCash(SqliteConnection connection, SqliteTransaction tx, long shiftId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT CAST(s.opening_balance AS REAL)+COALESCE((SELECT SUM(CAST(cm.amount AS REAL)) FROM cash_movements cm WHERE cm.cash_shift_id=s.id),0) FROM cash_shifts s WHERE s.id=@id;";
                command.Parameters.AddWithValue("@id", shiftId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Applies the same per-sale debt limit as GetDebtReturnLimit, but with every read enlisted
        /// in the write transaction. The check therefore sees the same data that PostReturn then
        /// writes against.
        /// </summary>
        private static decimal GetSaleDebtReturnLimit(SqliteConnection connection, SqliteTransaction tx, long saleId, long customerId)
        {
            decimal originalDebt;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments WHERE sale_id=@id AND payment_type='Debt';";
                command.Parameters.AddWithValue("@id", saleId);
                originalDebt = ToDecimal(command.ExecuteScalar());
            }
            decimal debtReturned;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COALESCE(SUM(CAST(rp.amount AS REAL)),0) FROM sale_return_payments rp JOIN sale_returns sr ON sr.id=rp.return_id WHERE sr.sale_id=@id AND sr.status='Posted' AND rp.payment_type='Debt';";
                command.Parameters.AddWithValue("@id", saleId);
                debtReturned = ToDecimal(command.ExecuteScalar());
            }
            decimal customerDebt = GetCustomerDebt(connection, tx, customerId);
            return decimal.Round(Math.Min(Math.Max(0m, originalDebt - debtReturned), Math.Max(0m, customerDebt)), 2);
        }

        /// <summary>
        /// A customer's current debt is the signed sum of all their debt transactions. This variant
        /// runs without a transaction; GetCustomerDebt below runs the same query inside one.
        /// </summary>
        private static decimal GetCustomerDebtNoTransaction(SqliteConnection connection, long customerId)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE customer_id=@id;";
                command.Parameters.AddWithValue("@id", customerId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        private static decimal GetCustomerDebt(SqliteConnection connection, SqliteTransaction tx, long customerId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE customer_id=@id;";
                command.Parameters.AddWithValue("@id", customerId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Maps any casing of Cash, Card or Debt to its canonical spelling, because later code and
        /// SQL filters compare these names exactly. Null, empty or any other value throws.
        /// </summary>
        private static string NormalizeReturnPaymentType(string value)
        {
            if (string.Equals(value, "Cash", StringComparison.OrdinalIgnoreCase)) return "Cash";
            if (string.Equals(value, "Card", StringComparison.OrdinalIgnoreCase)) return "Card";
            if (string.Equals(value, "Debt", StringComparison.OrdinalIgnoreCase)) return "Debt";
            throw new InvalidOperationException("Непідтримуваний спосіб повернення. Дозволено: готівка, картка або зменшення боргу.");
        }
        /// <summary>
        /// Invariant culture makes stored text always use '.' as the decimal separator, whatever
        /// the machine's culture; the CAST(... AS REAL) sums depend on that.
        /// </summary>
        private static string ToDb(decimal value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Converts a scalar or column value through its invariant text form. NumberStyles.Any also
        /// accepts exponent notation such as 1E-05, which a REAL sum may produce. null, DBNull and
        /// text that does not parse all yield 0 instead of an exception.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            decimal result;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0m;
        }
        /// <summary>
        /// Parses stored round-trip timestamps, keeping their UTC kind, and converts them to local
        /// time; unparsable text gives DateTime.MinValue.
        /// </summary>
        private static DateTime ParseDate(string value) { DateTime result; return DateTime.TryParse(value, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out result) ? result.ToLocalTime() : DateTime.MinValue; }
    }
}
