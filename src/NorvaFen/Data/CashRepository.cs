/*
 * Keeps a per-register cash ledger in SQLite. A shift is opened with a starting balance, gathers
 * signed cash movements, and is closed by comparing a counted amount with the expected balance.
 * The expected balance is the shift's opening_balance plus the sum of its cash_movements amounts,
 * so inflows are stored positive and outflows negative. The instance methods that write open their
 * own connection and write transaction, check their preconditions inside it, add an audit_log row
 * on success and roll back on any exception. Manual cash-outs can be tied to a supplier payment,
 * and the two rows reference each other. Amounts are stored as invariant-culture text and times as
 * round-trip UTC strings, which are read back as local time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    /// <summary>
    /// Stateless repository. Each public method opens its own connection through Database, so
    /// instances hold no data and can be created freely. The static helpers take a caller's
    /// connection and transaction so that other code can add movements inside its own unit of work.
    /// </summary>
    public sealed class CashRepository
    {
        /// <summary>
        /// Returns the newest open shift for the register, with the register and user names joined
        /// in, or null when none is open. The LEFT JOINs with COALESCE mean a missing register or
        /// user yields an empty name rather than dropping the row.
        /// </summary>
        public CashShift? GetOpenShift(long cashRegisterId = 1)
        {
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT s.id, s.cash_register_id, COALESCE(r.name,''), s.status, s.opening_balance,
       s.opened_at, COALESCE(u.display_name,''), s.expected_closing_balance,
       s.actual_closing_balance, s.difference, s.closed_at, COALESCE(cu.display_name,'')
FROM cash_shifts s
LEFT JOIN cash_registers r ON r.id=s.cash_register_id
LEFT JOIN users u ON u.id=s.opened_by
LEFT JOIN users cu ON cu.id=s.closed_by
WHERE s.cash_register_id=@registerId AND s.status='Open'
ORDER BY s.id DESC LIMIT 1;";
            command.Parameters.AddWithValue("@registerId", cashRegisterId);
            using var reader = command.ExecuteReader();
            // The column order of the SELECT above must match the ordinals that ReadShift reads.
            return reader.Read() ? ReadShift(reader) : null;
        }

        /// <summary>
        /// Opens a shift and returns its new id. Validation runs before the connection is opened,
        /// so bad input never starts a transaction.
        /// </summary>
        public long OpenShift(long cashRegisterId, decimal openingBalance, long userId)
        {
            if (cashRegisterId <= 0) throw new InvalidOperationException("Не вибрано касу.");
            if (openingBalance < 0) throw new InvalidOperationException("Початковий залишок не може бути від'ємним.");
            // Rounding happens after the sign check, so -0.001 is rejected even though it would
            // round to 0.00. A value such as 100.005 is stored as the rounded two-decimal amount.
            openingBalance = decimal.Round(openingBalance, 2);

            using var connection = Database.OpenConnection();
            // The register check and the "already open" check run inside this write transaction.
            // Because of that, two concurrent openings cannot both see no open shift and both
            // insert one.
            using var tx = Database.BeginWriteTransaction(connection);
            var now = DateTime.UtcNow.ToString("o");
            try
            {
                // Throws unless exactly one active register row has this id, so inactive registers
                // cannot be opened.
                EnsureRegisterExists(connection, tx, cashRegisterId);
                if (GetOpenShiftId(connection, tx, cashRegisterId).HasValue)
                    throw new InvalidOperationException("На цій касі вже є відкрита зміна.");

                long id;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
INSERT INTO cash_shifts(cash_register_id,status,opening_balance,opened_by,opened_at)
VALUES(@registerId,'Open',@opening,@userId,@now);
SELECT last_insert_rowid();";
                    command.Parameters.AddWithValue("@registerId", cashRegisterId);
                    command.Parameters.AddWithValue("@opening", ToDb(openingBalance));
                    command.Parameters.AddWithValue("@userId", userId);
                    command.Parameters.AddWithValue("@now", now);
                    id = Convert.ToInt64(command.ExecuteScalar());
                }

                // The audit row reuses the same timestamp as opened_at, so the shift and its audit
                // entry line up exactly.
                Audit(connection, tx, userId, "CASH_SHIFT_OPENED", "CashShift", id,
                    "Початковий залишок: " + openingBalance.ToString("N2") + " грн", now);
                tx.Commit();
                return id;
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Rounds the amount to two decimals and records it as a positive movement. An amount that
        /// rounds to zero is rejected inside AddManualMovement, and so is an empty reason.
        /// </summary>
        public void AddCashIn(long cashRegisterId, decimal amount, string? comment, long userId)
        {
            AddManualMovement(cashRegisterId, decimal.Round(amount, 2), "CashIn", comment, userId, "CASH_IN");
        }

        /// <summary>
        /// Records a withdrawal as a negative movement. When supplierId is given, AddManualMovement
        /// also creates a linked cash supplier payment.
        /// </summary>
        public void AddCashOut(long cashRegisterId, decimal amount,
            string? comment, long userId, long? supplierId = null)
        {
            // Rounding comes before the positivity check, so 0.004 becomes 0.00 and is rejected
            // here.
            amount = decimal.Round(amount, 2);
            if (amount <= 0) throw new InvalidOperationException("Сума вилучення повинна бути більшою за нуль.");
            AddManualMovement(cashRegisterId, -amount, "CashOut", comment, userId,
                "CASH_OUT", supplierId);
        }

        /// <summary>
        /// Closes the open shift and returns a summary built in memory rather than re-read from the
        /// database. Because of that, names and the opening balance are left at their defaults in
        /// the returned object.
        /// </summary>
        public CashShift CloseShift(long cashRegisterId, decimal actualClosingBalance, long userId)
        {
            if (actualClosingBalance < 0) throw new InvalidOperationException("Фактичний залишок не може бути від'ємним.");
            actualClosingBalance = decimal.Round(actualClosingBalance, 2);

            using var connection = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(connection);
            var now = DateTime.UtcNow.ToString("o");
            try
            {
                // The open-shift lookup and the balance calculation run in the same transaction as
                // the update, so no movement can land between computing expected and storing it.
                var shiftId = GetOpenShiftId(connection, tx, cashRegisterId)
                    ?? throw new InvalidOperationException("На цій касі немає відкритої зміни.");
                var expected = CalculateExpectedBalance(connection, tx, shiftId);
                // Positive means surplus, negative means shortage. For example, expected 1250.00
                // with 1230.50 counted gives a difference of -19.50.
                var difference = decimal.Round(actualClosingBalance - expected, 2);

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
UPDATE cash_shifts
SET status='Closed', expected_closing_balance=@expected, actual_closing_balance=@actual,
    difference=@difference, closed_by=@userId, closed_at=@now
WHERE id=@id AND status='Open';";
                    command.Parameters.AddWithValue("@expected", ToDb(expected));
                    command.Parameters.AddWithValue("@actual", ToDb(actualClosingBalance));
                    command.Parameters.AddWithValue("@difference", ToDb(difference));
                    command.Parameters.AddWithValue("@userId", userId);
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@id", shiftId);
                    if (command.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Зміну вже було закрито або змінено.");
                }

                Audit(connection, tx, userId, "CASH_SHIFT_CLOSED", "CashShift", shiftId,
                    "Очікується: " + expected.ToString("N2") + "; фактично: " + actualClosingBalance.ToString("N2") + "; різниця: " + difference.ToString("N2") + " грн", now);
                tx.Commit();
                // ClosedAt here is local "now", whereas the stored closed_at is the UTC string
                // captured before the update, so the two can differ by the time the transaction
                // took.
                return new CashShift { Id = shiftId, CashRegisterId = cashRegisterId, Status = "Closed", ExpectedClosingBalance = expected, ActualClosingBalance = actualClosingBalance, Difference = difference, ClosedAt = DateTime.Now };
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Gives the live expected balance of the register's open shift, or 0 when no shift is
        /// open. Both reads share one transaction so they see the same data.
        /// </summary>
        public decimal GetExpectedBalance(long cashRegisterId = 1)
        {
            using var connection = Database.OpenConnection();
            using var tx = connection.BeginTransaction();
            var shiftId = GetOpenShiftId(connection, tx, cashRegisterId);
            var result = shiftId.HasValue ? CalculateExpectedBalance(connection, tx, shiftId.Value) : 0m;
            tx.Commit();
            return result;
        }

        /// <summary>
        /// Uses two separate connections: one to find the open shift and one to load its movements.
        /// An empty list means either no open shift or a shift with no movements.
        /// </summary>
        public List<CashMovement> GetOpenShiftMovements(long cashRegisterId = 1, int limit = 500)
        {
            var shift = GetOpenShift(cashRegisterId);
            return shift == null ? new() : GetMovements(shift.Id, limit);
        }

        /// <summary>
        /// Returns a shift's movements newest first, up to limit rows. Nullable text columns come
        /// back as empty strings through COALESCE. SQLite treats a negative LIMIT as no limit, and
        /// this method passes limit through unchanged.
        /// </summary>
        public List<CashMovement> GetMovements(long shiftId, int limit = 500)
        {
            var result = new List<CashMovement>();
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT m.id,m.cash_shift_id,m.cash_register_id,m.movement_type,m.amount,
       COALESCE(m.reference_type,''),m.reference_id,COALESCE(m.comment,''),
       COALESCE(u.display_name,''),m.created_at,m.supplier_id,COALESCE(s.name,'')
FROM cash_movements m
LEFT JOIN users u ON u.id=m.user_id
LEFT JOIN suppliers s ON s.id=m.supplier_id
WHERE m.cash_shift_id=@shiftId
ORDER BY m.id DESC LIMIT @limit;";
            command.Parameters.AddWithValue("@shiftId", shiftId);
            command.Parameters.AddWithValue("@limit", limit);
            using var reader = command.ExecuteReader();
            while (reader.Read()) result.Add(new CashMovement
            {
                Id = reader.GetInt64(0), CashShiftId = reader.GetInt64(1),
                CashRegisterId = reader.GetInt64(2), MovementType = reader.GetString(3),
                Amount = ToDecimal(reader.GetValue(4)), ReferenceType = reader.GetString(5),
                ReferenceId = reader.IsDBNull(6) ? null : reader.GetInt64(6),
                Comment = reader.GetString(7), UserName = reader.GetString(8),
                CreatedAt = ParseDate(reader.GetString(9)),
                SupplierId = reader.IsDBNull(10) ? null : reader.GetInt64(10),
                SupplierName = reader.GetString(11)
            });
            return result;
        }

        /// <summary>
        /// Reports the cash on hand. While a shift is open, this is the computed expected balance.
        /// Otherwise it is the last closed shift's counted amount, falling back to its expected
        /// amount, then to 0 when no shift was ever closed.
        /// </summary>
        public decimal GetCurrentCashBalance(long cashRegisterId = 1)
        {
            if (GetOpenShift(cashRegisterId) != null)
                return GetExpectedBalance(cashRegisterId);

            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT COALESCE(actual_closing_balance, expected_closing_balance, 0)
FROM cash_shifts
WHERE cash_register_id=@registerId AND status='Closed'
ORDER BY id DESC LIMIT 1;";
            command.Parameters.AddWithValue("@registerId", cashRegisterId);
            var value = command.ExecuteScalar();
            return value == null || value == DBNull.Value ? 0m : ToDecimal(value);
        }

        /// <summary>
        /// Proposes the next opening balance from the most recent closed shift, ignoring any open
        /// shift. The result is rounded to two decimals; for example, a stored 812.3 gives 812.30
        /// in value.
        /// </summary>
        public decimal GetSuggestedOpeningBalance(long cashRegisterId = 1)
        {
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT COALESCE(actual_closing_balance, expected_closing_balance, 0)
FROM cash_shifts
WHERE cash_register_id=@registerId AND status='Closed'
ORDER BY id DESC LIMIT 1;";
            command.Parameters.AddWithValue("@registerId", cashRegisterId);
            var value = command.ExecuteScalar();
            return value == null || value == DBNull.Value ? 0m : decimal.Round(ToDecimal(value), 2);
        }

        /// <summary>
        /// Lists one local calendar day's cash-outs in chronological order.
        /// </summary>
        public List<CashMovement> GetCashOutsForDate(DateTime localDate, long cashRegisterId = 1, int limit = 1000)
        {
            var result = new List<CashMovement>();
            // The local midnight bounds are converted to UTC and formatted with the same "o"
            // pattern used when writing created_at. Strings of that fixed format sort in time
            // order, so the text comparison below selects the day. On a day with a clock change,
            // the window is 23 or 25 hours long.
            var start = localDate.Date.ToUniversalTime().ToString("o");
            var end = localDate.Date.AddDays(1).ToUniversalTime().ToString("o");
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT m.id,m.cash_shift_id,m.cash_register_id,m.movement_type,m.amount,
       COALESCE(m.reference_type,''),m.reference_id,COALESCE(m.comment,''),
       COALESCE(u.display_name,''),m.created_at,m.supplier_id,COALESCE(s.name,'')
FROM cash_movements m
LEFT JOIN users u ON u.id=m.user_id
LEFT JOIN suppliers s ON s.id=m.supplier_id
WHERE m.cash_register_id=@registerId
  AND m.movement_type='CashOut'
  AND m.created_at>=@start AND m.created_at<@end
ORDER BY m.created_at ASC, m.id ASC
LIMIT @limit;";
            command.Parameters.AddWithValue("@registerId", cashRegisterId);
            command.Parameters.AddWithValue("@start", start);
            command.Parameters.AddWithValue("@end", end);
            // The limit is clamped to at least 1, so zero or negative values still return one row
            // at most, not an unlimited list.
            command.Parameters.AddWithValue("@limit", limit < 1 ? 1 : limit);
            using var reader = command.ExecuteReader();
            while (reader.Read()) result.Add(new CashMovement
            {
                Id = reader.GetInt64(0), CashShiftId = reader.GetInt64(1),
                CashRegisterId = reader.GetInt64(2), MovementType = reader.GetString(3),
                Amount = ToDecimal(reader.GetValue(4)), ReferenceType = reader.GetString(5),
                ReferenceId = reader.IsDBNull(6) ? null : reader.GetInt64(6),
                Comment = reader.GetString(7), UserName = reader.GetString(8),
                CreatedAt = ParseDate(reader.GetString(9)),
                SupplierId = reader.IsDBNull(10) ? null : reader.GetInt64(10),
                SupplierName = reader.GetString(11)
            });
            return result;
        }
        /// <summary>
        /// Returns up to limit shifts for the register, open and closed together, newest id first.
        /// </summary>
        public List<CashShift> GetRecentShifts(long cashRegisterId = 1, int limit = 100)
        {
            var result = new List<CashShift>();
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT s.id, s.cash_register_id, COALESCE(r.name,''), s.status, s.opening_balance,
       s.opened_at, COALESCE(u.display_name,''), s.expected_closing_balance,
       s.actual_closing_balance, s.difference, s.closed_at, COALESCE(cu.display_name,'')
FROM cash_shifts s
LEFT JOIN cash_registers r ON r.id=s.cash_register_id
LEFT JOIN users u ON u.id=s.opened_by
LEFT JOIN users cu ON cu.id=s.closed_by
WHERE s.cash_register_id=@registerId
ORDER BY s.id DESC LIMIT @limit;";
            command.Parameters.AddWithValue("@registerId", cashRegisterId);
            command.Parameters.AddWithValue("@limit", limit);
            using var reader = command.ExecuteReader();
            while (reader.Read()) result.Add(ReadShift(reader));
            return result;
        }

        /// <summary>
        /// Sums the open shift's movements per type. The six known types are pre-seeded with 0 so
        /// callers can index them without checking. When no shift is open, all six stay at 0.
        /// </summary>
        public Dictionary<string, decimal> GetOpenShiftBreakdown(long cashRegisterId = 1)
        {
            // The keys ignore case, so a stored type spelled in different case overwrites the
            // seeded entry instead of adding a second key. Types not in the seed list are added as
            // new keys.
            var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
            {
                ["Sale"] = 0m, ["DebtPayment"] = 0m, ["CashIn"] = 0m,
                ["CashOut"] = 0m, ["Return"] = 0m, ["Correction"] = 0m
            };
            var shift = GetOpenShift(cashRegisterId);
            if (shift == null) return result;
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            // The sums are signed, so the CashOut total comes back negative; for example, two
            // withdrawals of 50 give -100.
            command.CommandText = @"
SELECT movement_type, COALESCE(SUM(CAST(amount AS REAL)),0)
FROM cash_movements WHERE cash_shift_id=@id GROUP BY movement_type;";
            command.Parameters.AddWithValue("@id", shift.Id);
            using var reader = command.ExecuteReader();
            while (reader.Read()) result[reader.GetString(0)] = ToDecimal(reader.GetValue(1));
            return result;
        }

        /// <summary>
        /// Shared path for manual cash-in and cash-out. signedAmount already carries the direction,
        /// and type and auditAction name the movement and audit entries.
        /// </summary>
        private void AddManualMovement(long cashRegisterId, decimal signedAmount,
            string type, string? comment, long userId, string auditAction,
            long? supplierId = null)
        {
            if (signedAmount == 0) throw new InvalidOperationException("Сума повинна бути більшою за нуль.");
            // A null comment is treated as empty, and surrounding whitespace does not count as a
            // reason.
            comment = (comment ?? string.Empty).Trim();
            if (comment.Length == 0)
                throw new InvalidOperationException("Для внесення/вилучення обов'язково вкажіть причину.");

            using var connection = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(connection);
            var now = DateTime.UtcNow.ToString("o");
            try
            {
                var shiftId = GetOpenShiftId(connection, tx, cashRegisterId);
                if (!shiftId.HasValue) throw new InvalidOperationException("Спочатку відкрийте касову зміну.");
                // Only outflows are checked against the drawer. The -0.004 tolerance absorbs
                // rounding from the REAL sum. With 100.00 expected, a withdrawal of 100.00 leaves
                // 0 and is allowed, while 100.01 leaves -0.01 and is refused.
                if (signedAmount < 0 && CalculateExpectedBalance(connection, tx, shiftId.Value) + signedAmount < -0.004m)
                    throw new InvalidOperationException("У касі недостатньо готівки для такого вилучення.");
                // The supplier rules are checked before anything is written, with the positive
                // payment amount and the cash method.
                if (type == "CashOut" && supplierId.HasValue)
                {
                    SupplierPaymentRules.ValidatePayment(
                        connection, tx, supplierId.Value, Math.Abs(signedAmount), "Cash");
                }

                // The movement is inserted first with no reference, because its id is needed for
                // the supplier payment's cash_movement_id.
                InsertMovement(connection, tx, shiftId.Value, cashRegisterId, type, signedAmount,
                    null, null, comment, userId, now);
                long movementId;
                using (var idCommand = connection.CreateCommand())
                {
                    idCommand.Transaction = tx;
                    // This query runs on the same connection immediately after the insert, so it
                    // reads the new movement's row id; InsertMovement itself returns nothing.
                    idCommand.CommandText = "SELECT last_insert_rowid();";
                    movementId = Convert.ToInt64(idCommand.ExecuteScalar());
                }
                if (type == "CashOut" && supplierId.HasValue)
                {
                    long paymentId;
                    using (var paymentCommand = connection.CreateCommand())
                    {
                        paymentCommand.Transaction = tx;
                        // The payment is written without a purchase session, which marks it as a
                        // free-standing cash payment. UpdateManualMovement later relies on that to
                        // allow edits.
                        paymentCommand.CommandText = @"INSERT INTO supplier_payments
(supplier_id,purchase_session_id,amount,payment_method,cash_movement_id,comment,user_id,created_at)
VALUES(@supplier,NULL,@amount,'Cash',@movement,@comment,@user,@now);
SELECT last_insert_rowid();";
                        paymentCommand.Parameters.AddWithValue("@supplier", supplierId.Value);
                        paymentCommand.Parameters.AddWithValue("@amount", ToDb(Math.Abs(signedAmount)));
                        paymentCommand.Parameters.AddWithValue("@movement", movementId);
                        paymentCommand.Parameters.AddWithValue("@comment", comment);
                        paymentCommand.Parameters.AddWithValue("@user", userId);
                        paymentCommand.Parameters.AddWithValue("@now", now);
                        paymentId = Convert.ToInt64(paymentCommand.ExecuteScalar());
                    }
                    using (var updateCommand = connection.CreateCommand())
                    {
                        updateCommand.Transaction = tx;
                        // Back-links the movement to the payment so that the two rows reference
                        // each other. If no row was updated, the exception rolls back both
                        // inserts.
                        updateCommand.CommandText = @"UPDATE cash_movements
SET supplier_id=@supplier, reference_type='SupplierPayment', reference_id=@payment
WHERE id=@id;";
                        updateCommand.Parameters.AddWithValue("@supplier", supplierId.Value);
                        updateCommand.Parameters.AddWithValue("@payment", paymentId);
                        updateCommand.Parameters.AddWithValue("@id", movementId);
                        if (updateCommand.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException("Не вдалося зв'язати касове вилучення з оплатою постачальнику.");
                    }
                }
                // Runs after all writes and linking are finished, so the check sees the final
                // state of the movement row.
                TransactionIntegrity.EnsureCashMovement(
                    connection, tx, movementId, shiftId.Value, cashRegisterId,
                    type, signedAmount, type == "CashOut" ? supplierId : (long?)null);

                // The audit entry is recorded against the shift, not the movement, and shows the
                // unsigned amount, the supplier number when present, and the reason.
                Audit(connection, tx, userId, auditAction, "CashShift", shiftId.Value,
                    Math.Abs(signedAmount).ToString("N2") + " грн" + (supplierId.HasValue ? "; постачальник #" + supplierId.Value : string.Empty) + (comment.Length == 0 ? string.Empty : "; " + comment), now);
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Edits a manual cash-in or cash-out in an open or closed shift. amount is taken as a
        /// magnitude, and the stored movement type decides its sign, so an edit cannot turn a
        /// cash-in into a cash-out.
        /// </summary>
        public void UpdateManualMovement(long movementId, decimal amount,
            string comment, long userId, long? supplierId = null)
        {
            if (movementId <= 0)
                throw new InvalidOperationException("Не вибрано касову операцію.");

            // The sign of the input is dropped before rounding, so passing -25 or 25 both mean
            // 25.00.
            amount = decimal.Round(Math.Abs(amount), 2);
            if (amount <= 0)
                throw new InvalidOperationException("Сума повинна бути більшою за нуль.");

            comment = (comment ?? string.Empty).Trim();
            if (comment.Length == 0)
                throw new InvalidOperationException("Вкажіть коментар або причину операції.");

            using var connection = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(connection);

            try
            {
                long shiftId;
                long registerId;
                string movementType;
                decimal oldAmount;
                string oldComment;
                long? oldSupplierId;

                // The current values are read inside the write transaction. They drive the type
                // check and balance check, and the before/after text in the audit entry.
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
SELECT cash_shift_id,cash_register_id,movement_type,amount,COALESCE(comment,''),supplier_id
FROM cash_movements WHERE id=@id;";
                    command.Parameters.AddWithValue("@id", movementId);

                    using var reader = command.ExecuteReader();
                    if (!reader.Read())
                        throw new InvalidOperationException("Касову операцію не знайдено.");

                    shiftId = reader.GetInt64(0);
                    registerId = reader.GetInt64(1);
                    movementType = reader.GetString(2);
                    oldAmount = ToDecimal(reader.GetValue(3));
                    oldComment = reader.GetString(4);
                    oldSupplierId = reader.IsDBNull(5) ? null : reader.GetInt64(5);
                }

                // Sales, returns, debt payments and other system-created movements are refused
                // here.
                if (movementType != "CashIn" && movementType != "CashOut")
                    throw new InvalidOperationException("Редагувати можна лише ручне внесення або вилучення коштів.");

                long? linkedPaymentId = null, purchaseSessionId = null;
                using (var paymentCommand = connection.CreateCommand())
                {
                    paymentCommand.Transaction = tx;
                    // Looks for a supplier payment that points at this movement. A payment tied to
                    // a purchase session belongs to that purchase and blocks the edit entirely.
                    paymentCommand.CommandText = "SELECT id,purchase_session_id FROM supplier_payments WHERE cash_movement_id=@id LIMIT 1;";
                    paymentCommand.Parameters.AddWithValue("@id", movementId);
                    using var paymentReader = paymentCommand.ExecuteReader();
                    if (paymentReader.Read())
                    {
                        linkedPaymentId = paymentReader.GetInt64(0);
                        purchaseSessionId = paymentReader.IsDBNull(1) ? null : paymentReader.GetInt64(1);
                    }
                }
                if (purchaseSessionId.HasValue)
                    throw new InvalidOperationException("Це вилучення прив'язане до конкретної проведеної сесії закупівлі. Його не можна редагувати як ручну касову операцію. Виправте закупівлю або її розрахунок із постачальником.");

                // For example, editing a CashOut to 40 stores -40.00, and editing a CashIn to 40
                // stores 40.00.
                var signedAmount = movementType == "CashOut" ? -amount : amount;
                if (movementType == "CashOut")
                {
                    decimal opening;
                    using (var openCommand = connection.CreateCommand())
                    {
                        openCommand.Transaction = tx;
                        openCommand.CommandText = "SELECT opening_balance FROM cash_shifts WHERE id=@id;";
                        openCommand.Parameters.AddWithValue("@id", shiftId);
                        opening = ToDecimal(openCommand.ExecuteScalar());
                    }

                    decimal othersTotal;
                    using (var totalCommand = connection.CreateCommand())
                    {
                        totalCommand.Transaction = tx;
                        totalCommand.CommandText = @"
SELECT COALESCE(SUM(CAST(amount AS REAL)),0)
FROM cash_movements
WHERE cash_shift_id=@shift AND id<>@id;";
                        totalCommand.Parameters.AddWithValue("@shift", shiftId);
                        totalCommand.Parameters.AddWithValue("@id", movementId);
                        othersTotal = ToDecimal(totalCommand.ExecuteScalar());
                    }

                    // Same tolerance as when adding. With opening 200, other movements +50 and the
                    // edited cash-out set to 260, the result is -10 and the edit is refused. The
                    // check also applies to closed shifts.
                    if (opening + othersTotal + signedAmount < -0.004m)
                        throw new InvalidOperationException("Після такого виправлення розрахунковий залишок каси стане від'ємним.");
                    if (supplierId.HasValue)
                    {
                        // The already linked payment id is passed along with the new amount and
                        // supplier.
                        SupplierPaymentRules.ValidatePayment(
                            connection, tx, supplierId.Value, amount, "Cash",
                            null, linkedPaymentId);
                    }
                }
                else
                {
                    // A cash-in never carries a supplier, whatever the caller passed.
                    supplierId = null;
                }

                // affectedPaymentId ends up as the payment the movement should reference after the
                // edit: the existing one, a newly inserted one, or null after a delete.
                var affectedPaymentId = linkedPaymentId;
                if (movementType == "CashOut")
                {
                    if (supplierId.HasValue)
                    {
                        // Three cases for cash-outs: a supplier with an existing payment updates
                        // that payment, a supplier without one inserts a new linked payment, and
                        // no supplier with an existing payment deletes it.
                        if (linkedPaymentId.HasValue)
                        {
                            using var paymentUpdate = connection.CreateCommand();
                            paymentUpdate.Transaction = tx;
                            paymentUpdate.CommandText = @"UPDATE supplier_payments
SET supplier_id=@s,amount=@a,payment_method='Cash',comment=@c,user_id=@u
WHERE id=@id;";
                            paymentUpdate.Parameters.AddWithValue("@s", supplierId.Value);
                            paymentUpdate.Parameters.AddWithValue("@a", ToDb(amount));
                            paymentUpdate.Parameters.AddWithValue("@c", comment);
                            paymentUpdate.Parameters.AddWithValue("@u", userId);
                            paymentUpdate.Parameters.AddWithValue("@id", linkedPaymentId.Value);
                            if (paymentUpdate.ExecuteNonQuery() != 1)
                                throw new InvalidOperationException("Не вдалося оновити оплату постачальнику.");
                        }
                        else
                        {
                            using var paymentInsert = connection.CreateCommand();
                            paymentInsert.Transaction = tx;
                            paymentInsert.CommandText = @"INSERT INTO supplier_payments
(supplier_id,purchase_session_id,amount,payment_method,cash_movement_id,comment,user_id,created_at)
VALUES(@s,NULL,@a,'Cash',@m,@c,@u,@now);
SELECT last_insert_rowid();";
                            paymentInsert.Parameters.AddWithValue("@s", supplierId.Value);
                            paymentInsert.Parameters.AddWithValue("@a", ToDb(amount));
                            paymentInsert.Parameters.AddWithValue("@m", movementId);
                            paymentInsert.Parameters.AddWithValue("@c", comment);
                            paymentInsert.Parameters.AddWithValue("@u", userId);
                            // The new payment gets a fresh timestamp, not the movement's original
                            // created_at.
                            paymentInsert.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                            affectedPaymentId = Convert.ToInt64(paymentInsert.ExecuteScalar());
                        }
                    }
                    else if (linkedPaymentId.HasValue)
                    {
                        using var delete = connection.CreateCommand();
                        delete.Transaction = tx;
                        delete.CommandText = "DELETE FROM supplier_payments WHERE id=@id;";
                        delete.Parameters.AddWithValue("@id", linkedPaymentId.Value);
                        if (delete.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException("Не вдалося відв'язати оплату постачальнику.");
                        affectedPaymentId = null;
                    }
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Rewrites the movement's amount, comment, user and supplier. Its reference is
                    // set from affectedPaymentId, or cleared to NULL when there is none.
                    command.CommandText = @"UPDATE cash_movements
SET amount=@amount, comment=@comment, user_id=@user, supplier_id=@supplier,
    reference_type=@referenceType, reference_id=@referenceId
WHERE id=@id;";
                    command.Parameters.AddWithValue("@amount", ToDb(signedAmount));
                    command.Parameters.AddWithValue("@comment", comment);
                    command.Parameters.AddWithValue("@user", userId);
                    command.Parameters.AddWithValue("@supplier", supplierId.HasValue ? supplierId.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@referenceType",
                        affectedPaymentId.HasValue ? "SupplierPayment" : DBNull.Value);
                    command.Parameters.AddWithValue("@referenceId",
                        affectedPaymentId.HasValue ? affectedPaymentId.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@id", movementId);

                    if (command.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Касову операцію не вдалося оновити.");
                }

                // Needed when the edited shift is already closed. Its stored expected balance and
                // difference are refreshed to include the new amount. Open shifts are left alone.
                RecalculateClosedShiftTotals(connection, tx, shiftId);
                TransactionIntegrity.EnsureCashMovement(
                    connection, tx, movementId, shiftId, registerId,
                    movementType, signedAmount,
                    movementType == "CashOut" ? supplierId : (long?)null);
                // This timestamp is taken only for the audit entry, after all the writes.
                var now = DateTime.UtcNow.ToString("o");
                Audit(connection, tx, userId, "CASH_MOVEMENT_EDITED", "CashMovement", movementId,
                    movementType + ": " + oldAmount.ToString("N2") + " → " + signedAmount.ToString("N2") +
                    "; постачальник: " + (oldSupplierId.HasValue ? "#" + oldSupplierId : "—") + " → " + (supplierId.HasValue ? "#" + supplierId : "—") +
                    "; коментар: " + oldComment + " → " + comment, now);

                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Closes a register's open shift once its 23:00 cutoff has passed, taking the expected
        /// balance as the counted one. Returns true only when a shift was actually closed. If the
        /// Checkbox settings fail to load, the exception is swallowed and the check proceeds as if
        /// linking were off.
        /// </summary>
        public bool AutoCloseExpiredShift(long cashRegisterId = 1)
        {
            // Якщо увімкнено спільний Checkbox-режим, фіктивний денний відлік
            // не повинен закривати реальну готівкову зміну без звітів каси.
            try
            {
                var fsettings = new CheckBoxSettingsService().Load();
                if (fsettings.Enabled && fsettings.LinkCashAndFiscalShifts)
                    return false;
            }
            catch { }

            using var connection = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(connection);
            try
            {
                long shiftId, userId;
                DateTime openedAt;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"SELECT id,opened_by,opened_at FROM cash_shifts WHERE cash_register_id=@id AND status='Open' ORDER BY id DESC LIMIT 1;";
                    command.Parameters.AddWithValue("@id", cashRegisterId);
                    using var reader = command.ExecuteReader();
                    // Each early exit commits the read-only transaction before returning false, so
                    // no open transaction is left behind.
                    if (!reader.Read()) { tx.Commit(); return false; }
                    shiftId = reader.GetInt64(0); userId = reader.GetInt64(1); openedAt = ParseDate(reader.GetString(2));
                }
                // Якщо основна зміна з'єднана з Checkbox, вона не закривається автоматично.
                // Це запобігає ситуації, коли щоденна готівкова зміна зникне після відкриття фіскальної зміни.
                using (var linked = connection.CreateCommand())
                {
                    linked.Transaction = tx;
                    linked.CommandText = @"SELECT CASE WHEN EXISTS(
                            SELECT 1 FROM fiscal_shifts
                            WHERE provider='Checkbox' AND local_cash_shift_id=@shift AND UPPER(status)<>'CLOSED'
                        ) THEN 1 ELSE 0 END;";
                    linked.Parameters.AddWithValue("@shift", shiftId);
                    // Any Checkbox fiscal shift that points at this cash shift and is not in a
                    // closed status, in any letter case, keeps it open.
                    if (Convert.ToInt32(linked.ExecuteScalar()) != 0) { tx.Commit(); return false; }
                }
                // Автозакриття працює лише о 23:00. Зміни, відкриті раніше,
                // повинні дочекатися 23:00 того календарного дня.
                var dueAt = openedAt.Date.AddHours(23);
                // openedAt is local time from ParseDate. A shift opened at 22:30 is due at 23:00
                // the same day. One opened at 23:15 is past that day's cutoff, so it is due at
                // 23:00 the next day.
                if (openedAt >= dueAt)
                    dueAt = openedAt.Date.AddDays(1).AddHours(23);
                // Compared against local time, so the cutoff follows the machine's clock.
                if (DateTime.Now < dueAt) { tx.Commit(); return false; }
                var expected = CalculateExpectedBalance(connection, tx, shiftId);
                // closed_at records the scheduled cutoff converted to UTC, not the moment this
                // code ran. This keeps the close time stable no matter when the check happens.
                var closedAt = dueAt.ToUniversalTime().ToString("o");
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
UPDATE cash_shifts
SET status='Closed', expected_closing_balance=@expected, actual_closing_balance=@expected,
    difference=0, closed_by=@user, closed_at=@closed
WHERE id=@id AND status='Open';";
                    command.Parameters.AddWithValue("@expected", ToDb(expected));
                    command.Parameters.AddWithValue("@user", userId);
                    command.Parameters.AddWithValue("@closed", closedAt);
                    command.Parameters.AddWithValue("@id", shiftId);
                    // If another close beat this one, no row changes and the method reports false
                    // without writing an audit entry.
                    if (command.ExecuteNonQuery() != 1) { tx.Commit(); return false; }
                }
                Audit(connection, tx, userId, "CASH_SHIFT_AUTO_CLOSED", "CashShift", shiftId,
                    "Автоматичне закриття о 23:00. Очікуваний залишок прийнято як фактичний: " + expected.ToString("N2") + " грн", closedAt);
                tx.Commit();
                return true;
            }
            catch { tx.Rollback(); throw; }
        }


        /// <summary>
        /// Recomputes expected_closing_balance and difference for a shift that is already Closed.
        /// It does nothing when the shift is missing or still open. The counted actual balance is
        /// never changed.
        /// </summary>
        private static void RecalculateClosedShiftTotals(SqliteConnection connection, SqliteTransaction tx, long shiftId)
        {
            string status;
            decimal? actual = null;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT status,actual_closing_balance FROM cash_shifts WHERE id=@id;";
                command.Parameters.AddWithValue("@id", shiftId);
                using var reader = command.ExecuteReader();
                if (!reader.Read()) return;
                status = reader.GetString(0);
                if (!reader.IsDBNull(1)) actual = ToDecimal(reader.GetValue(1));
            }
            if (status != "Closed") return;

            var expected = CalculateExpectedBalance(connection, tx, shiftId);
            using var update = connection.CreateCommand();
            update.Transaction = tx;
            update.CommandText = "UPDATE cash_shifts SET expected_closing_balance=@expected, difference=@difference WHERE id=@id;";
            update.Parameters.AddWithValue("@expected", ToDb(expected));
            // For example, with 1000.00 counted and a new expected balance of 1010.00, the
            // difference becomes -10.00. With no counted amount, the difference is stored as NULL.
            update.Parameters.AddWithValue("@difference", actual.HasValue ? ToDb(decimal.Round(actual.Value - expected, 2)) : DBNull.Value);
            update.Parameters.AddWithValue("@id", shiftId);
            update.ExecuteNonQuery();
        }

        /// <summary>
        /// Lets code that already holds a transaction require an open shift on that same
        /// transaction and get its id. It throws with a user-facing message when none is open.
        /// </summary>
        public static long RequireOpenShift(SqliteConnection connection, SqliteTransaction tx, long cashRegisterId)
        {
            var id = GetOpenShiftId(connection, tx, cashRegisterId);
            if (!id.HasValue)
                throw new InvalidOperationException("Для готівкової операції спочатку відкрийте касову зміну у розділі «Фінанси».");
            return id.Value;
        }

        /// <summary>
        /// Inserts one movement on the caller's transaction. It does not return the new id, so
        /// callers read last_insert_rowid() on the same connection afterwards. The amount must
        /// already carry its sign.
        /// </summary>
        public static void InsertMovement(SqliteConnection connection, SqliteTransaction tx,
            long shiftId, long cashRegisterId, string movementType, decimal amount,
            string? referenceType, long? referenceId, string? comment, long userId, string now)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = @"
INSERT INTO cash_movements(cash_shift_id,cash_register_id,movement_type,amount,reference_type,reference_id,comment,user_id,created_at)
VALUES(@shiftId,@registerId,@type,@amount,@referenceType,@referenceId,@comment,@userId,@now);";
            command.Parameters.AddWithValue("@shiftId", shiftId);
            command.Parameters.AddWithValue("@registerId", cashRegisterId);
            command.Parameters.AddWithValue("@type", movementType);
            command.Parameters.AddWithValue("@amount", ToDb(amount));
            // Blank or whitespace-only reference types and comments are stored as NULL. Comments
            // are trimmed otherwise.
            command.Parameters.AddWithValue("@referenceType", string.IsNullOrWhiteSpace(referenceType) ? DBNull.Value : referenceType!);
            command.Parameters.AddWithValue("@referenceId", referenceId.HasValue ? referenceId.Value : DBNull.Value);
            command.Parameters.AddWithValue("@comment", string.IsNullOrWhiteSpace(comment) ? DBNull.Value : comment!.Trim());
            command.Parameters.AddWithValue("@userId", userId);
            command.Parameters.AddWithValue("@now", now);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Loads a single shift by id with the same column layout as the other shift queries, or
        /// returns null when the id does not exist.
        /// </summary>
        private CashShift? GetShiftById(long id)
        {
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT s.id, s.cash_register_id, COALESCE(r.name,''), s.status, s.opening_balance,
       s.opened_at, COALESCE(u.display_name,''), s.expected_closing_balance,
       s.actual_closing_balance, s.difference, s.closed_at, COALESCE(cu.display_name,'')
FROM cash_shifts s
LEFT JOIN cash_registers r ON r.id=s.cash_register_id
LEFT JOIN users u ON u.id=s.opened_by
LEFT JOIN users cu ON cu.id=s.closed_by
WHERE s.id=@id;";
            command.Parameters.AddWithValue("@id", id);
            using var reader = command.ExecuteReader();
            return reader.Read() ? ReadShift(reader) : null;
        }

        /// <summary>
        /// Maps the twelve-column shift projection by ordinal. A NULL expected balance becomes 0,
        /// while actual, difference and closed time stay null for a shift that is still open.
        /// </summary>
        private static CashShift ReadShift(SqliteDataReader reader) => new()
        {
            Id = reader.GetInt64(0), CashRegisterId = reader.GetInt64(1),
            RegisterName = reader.GetString(2), Status = reader.GetString(3),
            OpeningBalance = ToDecimal(reader.GetValue(4)), OpenedAt = ParseDate(reader.GetString(5)),
            OpenedByName = reader.GetString(6),
            ExpectedClosingBalance = reader.IsDBNull(7) ? 0 : ToDecimal(reader.GetValue(7)),
            ActualClosingBalance = reader.IsDBNull(8) ? null : ToDecimal(reader.GetValue(8)),
            Difference = reader.IsDBNull(9) ? null : ToDecimal(reader.GetValue(9)),
            ClosedAt = reader.IsDBNull(10) ? null : ParseDate(reader.GetString(10)),
            ClosedByName = reader.GetString(11)
        };

        /// <summary>
        /// COUNT must be exactly 1, so an absent or inactive register id fails the same way.
        /// </summary>
        private static void EnsureRegisterExists(SqliteConnection connection, SqliteTransaction tx, long cashRegisterId)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = "SELECT COUNT(*) FROM cash_registers WHERE id=@id AND is_active=1;";
            command.Parameters.AddWithValue("@id", cashRegisterId);
            if (Convert.ToInt64(command.ExecuteScalar()) != 1)
                throw new InvalidOperationException("Касу не знайдено або вона неактивна.");
        }

        /// <summary>
        /// Returns the newest open shift id when more than one Open row exists for the register, or
        /// null when there is none.
        /// </summary>
        private static long? GetOpenShiftId(SqliteConnection connection, SqliteTransaction tx, long cashRegisterId)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = "SELECT id FROM cash_shifts WHERE cash_register_id=@id AND status='Open' ORDER BY id DESC LIMIT 1;";
            command.Parameters.AddWithValue("@id", cashRegisterId);
            var value = command.ExecuteScalar();
            return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value);
        }

        /// <summary>
        /// Computes opening_balance plus the signed sum of the shift's movements, rounded to two
        /// decimals. For example, opening 500.00 with +120.50 and -70.00 gives 550.50. It throws
        /// when the shift row does not exist.
        /// </summary>
        private static decimal CalculateExpectedBalance(SqliteConnection connection, SqliteTransaction tx, long shiftId)
        {
            decimal opening;
            decimal total;
            using (var openCommand = connection.CreateCommand())
            {
                openCommand.Transaction = tx;
                openCommand.CommandText = "SELECT opening_balance FROM cash_shifts WHERE id=@id;";
                openCommand.Parameters.AddWithValue("@id", shiftId);
                var value = openCommand.ExecuteScalar();
                if (value == null || value == DBNull.Value) throw new InvalidOperationException("Касову зміну не знайдено.");
                opening = ToDecimal(value);
            }
            using (var totalCommand = connection.CreateCommand())
            {
                totalCommand.Transaction = tx;
                // The text amounts are cast to REAL for summing, which is why the result is
                // rounded afterwards. COALESCE turns a shift with no movements into 0.
                totalCommand.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM cash_movements WHERE cash_shift_id=@id;";
                totalCommand.Parameters.AddWithValue("@id", shiftId);
                total = ToDecimal(totalCommand.ExecuteScalar());
            }
            return decimal.Round(opening + total, 2);
        }

        private static void Audit(SqliteConnection connection, SqliteTransaction tx, long userId,
            string action, string entityType, long entityId, string details, string now)
        {
            using var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = @"
INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@userId,@action,@entityType,@entityId,@details,@now);";
            command.Parameters.AddWithValue("@userId", userId);
            command.Parameters.AddWithValue("@action", action);
            command.Parameters.AddWithValue("@entityType", entityType);
            command.Parameters.AddWithValue("@entityId", entityId);
            // A null details string is stored as empty text.
            command.Parameters.AddWithValue("@details", details ?? string.Empty);
            command.Parameters.AddWithValue("@now", now);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Uses the invariant culture so the decimal separator is always '.', regardless of the
        /// user's culture. ToDecimal reads values back the same way.
        /// </summary>
        private static string ToDb(decimal value) => value.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Returns 0 for null, DBNull or any value it cannot parse, so a malformed stored amount
        /// counts as zero instead of throwing.
        /// </summary>
        private static decimal ToDecimal(object? value)
        {
            if (value == null || value == DBNull.Value) return 0;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : 0;
        }
        /// <summary>
        /// Reads the round-trip UTC strings written by this class and converts them to local time.
        /// Unparseable text gives DateTime.MinValue.
        /// </summary>
        private static DateTime ParseDate(string value) =>
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var result)
                ? result.ToLocalTime() : DateTime.MinValue;
    }
}
