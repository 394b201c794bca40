/*
 * Checks, inside an open SQLite transaction, that a just-written business operation left
 * consistent rows behind, and throws InvalidOperationException on the first mismatch. The public
 * Ensure methods each cover one operation type: sales, returns, purchase sessions posted or
 * returned to draft, write-offs, inventories, cash movements, customer debt reductions and
 * supplier payments. They chain the private helpers, which run one query each with the id bound as
 * @id and compare the result to the caller's expected status, row count or money amount. Money
 * comparisons all go through MoneyEquals, so a one-cent difference is accepted. No state is kept
 * between calls.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure
{
    public static class TransactionIntegrity
    {
        /// <summary>
        /// Both sides are rounded to two decimals before comparing, so the difference is a multiple
        /// of 0.01. Below 0.011 only 0 and 0.01 pass: 10.00 against 10.01 passes, while 10.00
        /// against 10.02 gives 0.02 and fails.
        /// </summary>
        private const decimal MoneyTolerance = 0.011m;

        /// <summary>
        /// The header must be Posted and carry expectedTotal. Items and Sale stock movements must
        /// both number expectedItemCount, one movement per line. Line totals and all payments must
        /// each sum to expectedTotal. The cash and credit-sale parts are checked separately against
        /// expectedCash and expectedDebt, and a part with no rows sums to 0 through COALESCE.
        /// </summary>
        public static void EnsureSale(SqliteConnection connection, SqliteTransaction tx, long saleId, int expectedItemCount, decimal expectedTotal, decimal expectedCash, decimal expectedDebt)
        {
            EnsureDocumentHeader(connection, tx, "sales", saleId, expectedTotal, "total_amount", "Продаж");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM sale_items WHERE sale_id=@id;",
                saleId, expectedItemCount, "Кількість позицій продажу не збігається з кошиком.");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM stock_movements WHERE reference_type='Sale' AND reference_id=@id AND movement_type='Sale';",
                saleId, expectedItemCount, "Не всі складські рухи продажу були записані.");
            EnsureMoney(connection, tx, "SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM sale_items WHERE sale_id=@id;",
                saleId, expectedTotal, "Сума позицій продажу не збігається з підсумком.");
            EnsureMoney(connection, tx, "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments WHERE sale_id=@id;",
                saleId, expectedTotal, "Сума оплат продажу не збігається з підсумком.");
            EnsureMoney(connection, tx, "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM cash_movements WHERE reference_type='Sale' AND reference_id=@id AND movement_type='Sale';",
                saleId, expectedCash, "Рух готівки продажу не збігається з оплатою готівкою.");
            EnsureMoney(connection, tx, "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE sale_id=@id AND transaction_type='CreditSale';",
                saleId, expectedDebt, "Борг продажу не збігається з оплатою в борг.");
        }

        /// <summary>
        /// Works like EnsureSale but on the return tables. Cash and debt rows are compared with
        /// negated expectations, so the caller passes positive amounts. For example, expectedCash
        /// 40 requires the Return cash movements to sum to -40, since money leaves the register.
        /// </summary>
        public static void EnsureReturn(SqliteConnection connection, SqliteTransaction tx, long returnId, int expectedItemCount, decimal expectedTotal, decimal expectedCash, decimal expectedDebt)
        {
            EnsureDocumentHeader(connection, tx, "sale_returns", returnId, expectedTotal, "total_amount", "Повернення");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM sale_return_items WHERE return_id=@id;",
                returnId, expectedItemCount, "Кількість позицій повернення не збігається з документом.");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM stock_movements WHERE reference_type='SaleReturn' AND reference_id=@id AND movement_type='SaleReturn';",
                returnId, expectedItemCount, "Не всі складські рухи повернення були записані.");
            EnsureMoney(connection, tx, "SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM sale_return_items WHERE return_id=@id;",
                returnId, expectedTotal, "Сума позицій повернення не збігається з підсумком.");
            EnsureMoney(connection, tx, "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM sale_return_payments WHERE return_id=@id;",
                returnId, expectedTotal, "Сума способів повернення коштів не збігається з підсумком.");
            EnsureMoney(connection, tx, "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM cash_movements WHERE reference_type='SaleReturn' AND reference_id=@id AND movement_type='Return';",
                returnId, -expectedCash, "Рух готівки повернення не збігається із сумою виплати готівкою.");
            EnsureMoney(connection, tx, "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE return_id=@id AND transaction_type='SaleReturn';",
                returnId, -expectedDebt, "Зменшення боргу при поверненні не збігається з документом.");
        }

        /// <summary>
        /// The session must be Posted with expectedItemCount posted items and Purchase stock
        /// movements. Its draft items must be gone. Item line totals must sum to expectedTotalCost,
        /// and supplier payments tied to the session must sum to expectedSettlement, which is 0
        /// when nothing was paid.
        /// </summary>
        public static void EnsurePurchaseSession(SqliteConnection connection, SqliteTransaction tx, long sessionId, int expectedItemCount, decimal expectedTotalCost, decimal expectedSettlement)
        {
            EnsureStatus(connection, tx, "purchase_sessions", sessionId, "Posted", "Сесію закупівлі не переведено у стан Posted.");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM purchase_items WHERE session_id=@id;",
                sessionId, expectedItemCount, "Не всі позиції закупівлі були перенесені з чернетки.");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM stock_movements WHERE reference_type='PurchaseSession' AND reference_id=@id AND movement_type='Purchase';",
                sessionId, expectedItemCount, "Не всі складські рухи закупівлі були записані.");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM purchase_session_draft_items WHERE session_id=@id;",
                sessionId, 0, "Після проведення сесії залишилися чернеткові позиції.");
            EnsureMoney(connection, tx, "SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM purchase_items WHERE session_id=@id;",
                sessionId, expectedTotalCost, "Собівартість проведеної сесії не збігається із сумою позицій.");
            EnsureMoney(connection, tx, "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM supplier_payments WHERE purchase_session_id=@id;",
                sessionId, expectedSettlement, "Розрахунок із постачальником не збігається з вибраною сумою оплати.");
        }

        /// <summary>
        /// Reverse of EnsurePurchaseSession. The drafts must hold expectedDraftItemCount rows, and
        /// no posted items, supplier payments or stock movements may remain. The stock query has no
        /// movement_type filter, so movements of any type for this session count against the zero.
        /// </summary>
        public static void EnsurePurchaseSessionReturnedToDraft(SqliteConnection connection, SqliteTransaction tx,
            long sessionId, int expectedDraftItemCount)
        {
            EnsureStatus(connection, tx, "purchase_sessions", sessionId, "Draft", "Сесію закупівлі не повернуто у стан Draft.");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM purchase_session_draft_items WHERE session_id=@id;",
                sessionId, expectedDraftItemCount, "Не всі позиції проведеної закупівлі повернулися в редаговану чернетку.");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM purchase_items WHERE session_id=@id;",
                sessionId, 0, "Після розпроведення залишилися проведені позиції закупівлі.");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM stock_movements WHERE reference_type='PurchaseSession' AND reference_id=@id;",
                sessionId, 0, "Після розпроведення залишилися складські рухи цієї сесії.");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM supplier_payments WHERE purchase_session_id=@id;",
                sessionId, 0, "Після розпроведення залишилися платежі постачальнику цієї сесії.");
        }

        /// <summary>
        /// Same header, count and sum pattern as EnsureSale, but against the total_cost column. A
        /// write-off has no payments, so no cash or debt checks are made.
        /// </summary>
        public static void EnsureWriteOff(SqliteConnection connection, SqliteTransaction tx, long documentId,
            int expectedItemCount, decimal expectedTotalCost)
        {
            EnsureDocumentHeader(connection, tx, "write_offs", documentId, expectedTotalCost, "total_cost", "Списання");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM write_off_items WHERE write_off_id=@id;",
                documentId, expectedItemCount, "Кількість позицій списання не збігається з документом.");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM stock_movements WHERE reference_type='WriteOff' AND reference_id=@id AND movement_type='WriteOff';",
                documentId, expectedItemCount, "Не всі складські рухи списання були записані.");
            EnsureMoney(connection, tx, "SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM write_off_items WHERE write_off_id=@id;",
                documentId, expectedTotalCost, "Собівартість списання не збігається із сумою позицій.");
        }

        /// <summary>
        /// Only the Posted status and the number of InventoryCorrection movements are checked. No
        /// money total is compared for an inventory.
        /// </summary>
        public static void EnsureInventory(SqliteConnection connection, SqliteTransaction tx, long inventoryId, int expectedCorrectionCount)
        {
            EnsureStatus(connection, tx, "inventories", inventoryId, "Posted", "Інвентаризацію не переведено у стан Posted.");
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM stock_movements WHERE reference_type='Inventory' AND reference_id=@id AND movement_type='InventoryCorrection';",
                inventoryId, expectedCorrectionCount, "Кількість складських коригувань інвентаризації не збігається з розрахунком.");
        }

        /// <summary>
        /// Checks the movement row itself, then its link to supplier payments in both directions. A
        /// supplier payment is expected only for a CashOut with a supplier. The reference columns
        /// are kept from the first read for the cross-check made after the reader is closed.
        /// </summary>
        public static void EnsureCashMovement(SqliteConnection connection, SqliteTransaction tx, long movementId,
            long shiftId, long registerId, string movementType, decimal expectedAmount, long? expectedSupplierId)
        {
            string actualReferenceType = null;
            long? actualReferenceId = null;
            using (var command = connection.CreateCommand())
            {
                // Microsoft.Data.Sqlite rejects a command that lacks the connection's pending
                // transaction. Setting it also lets the query see rows this transaction has not
                // committed yet.
                command.Transaction = tx;
                command.CommandText = @"SELECT cash_shift_id,cash_register_id,movement_type,amount,supplier_id,reference_type,reference_id
FROM cash_movements WHERE id=@id;";
                command.Parameters.AddWithValue("@id", movementId);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Касовий рух не був записаний. Операцію скасовано.");
                    // The movement type is compared ignoring case. Amounts compare with their
                    // sign, so a withdrawal must be passed as the negative value stored in the
                    // row.
                    if (reader.GetInt64(0) != shiftId || reader.GetInt64(1) != registerId ||
                        !string.Equals(reader.GetString(2), movementType, StringComparison.OrdinalIgnoreCase) ||
                        !MoneyEquals(ToDecimal(reader.GetValue(3)), expectedAmount))
                        throw new InvalidOperationException("Касовий рух не збігається з операцією. Операцію скасовано.");
                    // Comparing nullable longs is true when both are null, so a movement without a
                    // supplier passes only if expectedSupplierId is also null.
                    long? movementSupplierId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4);
                    if (movementSupplierId != expectedSupplierId)
                        throw new InvalidOperationException("Постачальник касового руху не збігається з вибраним. Операцію скасовано.");
                    actualReferenceType = reader.IsDBNull(5) ? null : reader.GetString(5);
                    actualReferenceId = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6);
                }
            }

            // This test matches "CashOut" exactly, case included, unlike the case-insensitive row
            // check above. Any other type or a missing supplier expects zero linked payments.
            int expectedPayments = movementType == "CashOut" && expectedSupplierId.HasValue ? 1 : 0;
            EnsureCount(connection, tx, "SELECT COUNT(*) FROM supplier_payments WHERE cash_movement_id=@id;",
                movementId, expectedPayments, "Зв'язок касового вилучення з оплатою постачальнику некоректний.");
            // With one linked payment, both links must agree: the payment names the movement, and
            // the movement's reference must point back to that payment id.
            if (expectedPayments == 1)
            {
                long paymentId, supplierId;
                decimal paymentAmount;
                string paymentMethod;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"SELECT id,supplier_id,amount,payment_method
FROM supplier_payments WHERE cash_movement_id=@id LIMIT 1;";
                    command.Parameters.AddWithValue("@id", movementId);
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            throw new InvalidOperationException("Оплату постачальнику для касового вилучення не знайдено.");
                        paymentId = reader.GetInt64(0);
                        supplierId = reader.GetInt64(1);
                        paymentAmount = ToDecimal(reader.GetValue(2));
                        paymentMethod = reader.GetString(3);
                    }
                }

                // The payment stores a positive amount while the movement may be signed. A
                // movement of -250 must match a payment of 250, which must be paid by Cash.
                if (supplierId != expectedSupplierId.Value ||
                    !MoneyEquals(paymentAmount, Math.Abs(expectedAmount)) ||
                    !string.Equals(paymentMethod, "Cash", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(actualReferenceType, "SupplierPayment", StringComparison.OrdinalIgnoreCase) ||
                    actualReferenceId != paymentId)
                {
                    throw new InvalidOperationException("Касове вилучення та оплата постачальнику не узгоджені. Операцію скасовано.");
                }
            }
            else if (string.Equals(actualReferenceType, "SupplierPayment", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Касова операція має зайве посилання на оплату постачальнику. Операцію скасовано.");
            }
        }

        /// <summary>
        /// Runs three checks in order: the single debt row, then the customer's whole balance, then
        /// the cash linked to this debt row. expectedSignedAmount keeps the stored sign, so a
        /// reduction is passed as it appears in the table.
        /// </summary>
        public static void EnsureDebtReduction(SqliteConnection connection, SqliteTransaction tx, long customerId,
            long debtTransactionId, decimal expectedSignedAmount, decimal expectedBalance, decimal expectedCashMovement)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT customer_id,amount FROM customer_debt_transactions WHERE id=@id;";
                command.Parameters.AddWithValue("@id", debtTransactionId);
                using (var reader = command.ExecuteReader())
                {
                    // A missing row, a row for another customer or a different amount all give the
                    // same error.
                    if (!reader.Read() || reader.GetInt64(0) != customerId || !MoneyEquals(ToDecimal(reader.GetValue(1)), expectedSignedAmount))
                        throw new InvalidOperationException("Операція з боргом не була записана повністю. Операцію скасовано.");
                }
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // The balance is the sum of every debt transaction of the customer, not only this
                // one. Any concurrent or earlier row in the same transaction affects it.
                command.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE customer_id=@id;";
                command.Parameters.AddWithValue("@id", customerId);
                if (!MoneyEquals(ToDecimal(command.ExecuteScalar()), expectedBalance))
                    throw new InvalidOperationException("Баланс боргу після операції не збігається з очікуваним. Операцію скасовано.");
            }

            // A debt reduction with no cash part passes expectedCashMovement 0, which the COALESCE
            // result of 0 satisfies.
            EnsureMoney(connection, tx, "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM cash_movements WHERE reference_type='CustomerDebtTransaction' AND reference_id=@id AND movement_type='DebtPayment';",
                debtTransactionId, expectedCashMovement, "Рух готівки погашення боргу не збігається з операцією.");
        }

        /// <summary>
        /// Verifies the payment row, and when cashMovementId is given, also the movement row it
        /// points to. A null cashMovementId requires the stored link to be NULL as well.
        /// </summary>
        public static void EnsureSupplierPayment(SqliteConnection connection, SqliteTransaction tx, long paymentId,
            long supplierId, decimal expectedAmount, string expectedMethod, long? cashMovementId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT supplier_id,amount,payment_method,cash_movement_id FROM supplier_payments WHERE id=@id;";
                command.Parameters.AddWithValue("@id", paymentId);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read() || reader.GetInt64(0) != supplierId ||
                        !MoneyEquals(ToDecimal(reader.GetValue(1)), expectedAmount) ||
                        !string.Equals(reader.GetString(2), expectedMethod, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Оплата постачальнику не була записана повністю. Операцію скасовано.");
                    long? recordedCashMovementId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3);
                    if (recordedCashMovementId != cashMovementId)
                        throw new InvalidOperationException("Зв'язок оплати постачальнику з касою некоректний. Операцію скасовано.");
                }
            }

            // The movement must name the same supplier and reference this payment. It must also
            // carry the opposite sign: a payment of 250 needs a movement of -250.
            if (cashMovementId.HasValue)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"SELECT supplier_id,amount,reference_type,reference_id
FROM cash_movements WHERE id=@id;";
                    command.Parameters.AddWithValue("@id", cashMovementId.Value);
                    using (var reader = command.ExecuteReader())
                    {
                        // A NULL supplier or reference id fails the check here instead of being
                        // read as a number.
                        if (!reader.Read() || reader.IsDBNull(0) || reader.GetInt64(0) != supplierId ||
                            !MoneyEquals(ToDecimal(reader.GetValue(1)), -expectedAmount) ||
                            !string.Equals(reader.GetString(2), "SupplierPayment", StringComparison.OrdinalIgnoreCase) ||
                            reader.IsDBNull(3) || reader.GetInt64(3) != paymentId)
                        {
                            throw new InvalidOperationException("Касове вилучення для оплати постачальнику некоректне. Операцію скасовано.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used by the sale, return and write-off checks. table and amountColumn are spliced into
        /// the SQL text, and they come only from the literal names passed by the public methods
        /// above. caption starts each error message, and the row must exist, be Posted ignoring
        /// case and hold expectedAmount.
        /// </summary>
        private static void EnsureDocumentHeader(SqliteConnection connection, SqliteTransaction tx,
            string table, long id, decimal expectedAmount, string amountColumn, string caption)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT status," + amountColumn + " FROM " + table + " WHERE id=@id;";
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException(caption + " зник під час транзакції. Операцію скасовано.");
                    if (!string.Equals(reader.GetString(0), "Posted", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(caption + " не має стану Posted. Операцію скасовано.");
                    if (!MoneyEquals(ToDecimal(reader.GetValue(1)), expectedAmount))
                        throw new InvalidOperationException(caption + ": сума заголовка не збігається з розрахунком. Операцію скасовано.");
                }
            }
        }

        /// <summary>
        /// A missing row and a NULL status both fail, as does any status other than expectedStatus
        /// ignoring case. error is followed by the common cancellation suffix.
        /// </summary>
        private static void EnsureStatus(SqliteConnection connection, SqliteTransaction tx,
            string table, long id, string expectedStatus, string error)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT status FROM " + table + " WHERE id=@id;";
                command.Parameters.AddWithValue("@id", id);
                object value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value || !string.Equals(
                    Convert.ToString(value, CultureInfo.InvariantCulture), expectedStatus, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(error + " Операцію скасовано.");
            }
        }

        private static void EnsureCount(SqliteConnection connection, SqliteTransaction tx,
            string sql, long id, int expected, string error)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@id", id);
                // A query that matches no rows still returns 0 from COUNT(*), so an expected count
                // of 0 checks that rows are absent.
                int actual = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                if (actual != expected)
                    throw new InvalidOperationException(error + " Очікується: " + expected + ", записано: " + actual + ". Операцію скасовано.");
            }
        }

        /// <summary>
        /// The queries cast amounts to REAL and wrap the sum in COALESCE. The scalar may therefore
        /// be a double or 0, and ToDecimal turns either into a decimal before the tolerant
        /// comparison.
        /// </summary>
        private static void EnsureMoney(SqliteConnection connection, SqliteTransaction tx,
            string sql, long id, decimal expected, string error)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@id", id);
                decimal actual = ToDecimal(command.ExecuteScalar());
                if (!MoneyEquals(actual, expected))
                    throw new InvalidOperationException(error + " Очікується: " + expected.ToString("0.00", CultureInfo.CurrentCulture) +
                        ", записано: " + actual.ToString("0.00", CultureInfo.CurrentCulture) + ". Операцію скасовано.");
            }
        }

        /// <summary>
        /// Rounding first matters. 10.004 and 10.014 round to 10.00 and 10.01, a difference of 0.01
        /// that passes. 10.004 and 10.016 round to 10.00 and 10.02 and fail.
        /// </summary>
        private static bool MoneyEquals(decimal left, decimal right)
        {
            return Math.Abs(decimal.Round(left, 2) - decimal.Round(right, 2)) < MoneyTolerance;
        }

        /// <summary>
        /// Null and DBNull become 0, matching the COALESCE default used by the sum queries.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            decimal parsed;
            // The value goes through its invariant string form. NumberStyles.Any accepts the
            // exponent form a small double can produce, such as 1E-05. Text that still fails to
            // parse is treated as 0 instead of throwing.
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? parsed : 0m;
        }
    }
}
