/*
 * Reads and writes customer records and a signed debt ledger in SQLite. In that ledger, positive
 * customer_debt_transactions rows add debt and negative rows (payments, write-offs) reduce it, so
 * a balance is the SUM of a customer's rows. Every query opens its own connection through
 * Database.OpenConnection. Writes run in a write transaction and insert an audit_log row inside
 * it, so the change and its audit commit or roll back together. Overdue debt is not stored:
 * BuildOverdueMap and GetOverdueDebt replay the ledger in time order, close the oldest credit-sale
 * lots first, and test what is left against each lot's due date.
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
    /// <summary>Customer credit/debt repository.</summary>
    public sealed class CustomerRepository
    {
        /// <summary>
        /// Returns non-deleted customers matching the text, ordered by debt descending then name.
        /// Each row carries its balance, posted purchase total and last posted purchase time;
        /// OverdueDebt is then filled for just those rows. With debtOnly, a customer is kept only
        /// if the balance exceeds 0.004 and at least one positive ledger row falls inside the
        /// optional period.
        /// </summary>
        public List<Customer> Search(string query = null, bool debtOnly = false, int limit = 500, DateTime? debtFrom = null, DateTime? debtTo = null)
        {
            var result = new List<Customer>();
            // Filled only after the using block ends, so BuildOverdueMap opens its connection
            // after this one has been released.
            Dictionary<long, decimal> overdueDebts;
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Null becomes empty, and the SQL treats @q='' as no text filter, so an empty or
                // whitespace query lists every non-deleted customer up to the limit.
                var q = (query ?? string.Empty).Trim();
                // The From day's midnight is converted to UTC (taken as local unless the value is
                // already UTC) and written in round-trip ISO form. That lets it compare as text
                // with created_at values, which this class writes as UTC round-trip strings.
                string debtFromUtc = debtFrom.HasValue
                    ? debtFrom.Value.Date.ToUniversalTime().ToString("o")
                    : null;
                // The To bound is exclusive: midnight at the start of the following day. With
                // created_at<@toUtc, every moment of the To day itself is still included.
                string debtToUtc = debtTo.HasValue
                    ? debtTo.Value.Date.AddDays(1).ToUniversalTime().ToString("o")
                    : null;

                // Low-power optimization: debt is aggregated only for customers matching the search text.
                // Debt balances always cover the whole ledger; the period filter only selects debtors
                // that had a debt increase between debtFromUtc and debtToUtc.
                // This avoids making SQLite aggregate the whole historical ledger for every tiny letter typed.
                command.CommandText = @"
WITH eligible AS (
    SELECT c.id, c.name, COALESCE(c.phone,'') AS phone, COALESCE(c.email,'') AS email,
           COALESCE(c.comment,'') AS comment, c.discount_percent, c.credit_allowed,
           c.credit_limit, c.is_active, c.created_at
    FROM customers c
    WHERE COALESCE(c.is_deleted,0)=0
      AND (@q='' OR contains_ci(c.name,@q)=1 OR COALESCE(c.phone,'') LIKE @like OR COALESCE(c.email,'') LIKE @like)
),
debt_totals AS (
    -- v0.18 low-power optimization: aggregate debt only for customers that can
    -- actually appear in the current filtered list.
    SELECT d.customer_id, SUM(CAST(d.amount AS REAL)) AS debt
    FROM customer_debt_transactions d
    INNER JOIN eligible e ON e.id=d.customer_id
    GROUP BY d.customer_id
),
matched AS (
    SELECT e.*, COALESCE(dt.debt,0) AS debt
    FROM eligible e
    LEFT JOIN debt_totals dt ON dt.customer_id=e.id
    WHERE @debtOnly=0
       OR (
           COALESCE(dt.debt,0) > 0.004
           AND EXISTS (
               SELECT 1
               FROM customer_debt_transactions df
               WHERE df.customer_id=e.id
                 AND CAST(df.amount AS REAL) > 0.004
                 AND (@fromUtc IS NULL OR df.created_at>=@fromUtc)
                 AND (@toUtc IS NULL OR df.created_at<@toUtc)
           )
       )
),
limited AS (
    SELECT * FROM matched
    ORDER BY debt DESC, name COLLATE NOCASE
    LIMIT @limit
)
SELECT l.id, l.name, l.phone, l.email, l.comment,
       l.discount_percent, l.credit_allowed, l.credit_limit, l.is_active, l.created_at,
       l.debt,
       COALESCE((SELECT SUM(CAST(s.total_amount AS REAL))
                 FROM sales s WHERE s.customer_id=l.id AND s.status='Posted'),0) AS purchases,
       (SELECT MAX(s.created_at) FROM sales s WHERE s.customer_id=l.id AND s.status='Posted') AS last_purchase
FROM limited l
ORDER BY l.debt DESC, l.name COLLATE NOCASE;";
                // An empty q makes @q='' true, so the other match conditions are not needed for an
                // unfiltered list.
                command.Parameters.AddWithValue("@q", q);
                // Wrapping the text in % gives a substring match on phone and email.
                command.Parameters.AddWithValue("@like", "%" + q + "%");
                // The flag travels as 1 or 0 because the SQL compares it with @debtOnly=0.
                command.Parameters.AddWithValue("@debtOnly", debtOnly ? 1 : 0);
                // A missing bound is sent as NULL, which '@fromUtc IS NULL OR ...' turns into no
                // lower limit; @toUtc below works the same way for the upper limit.
                command.Parameters.AddWithValue("@fromUtc", string.IsNullOrWhiteSpace(debtFromUtc) ? (object)DBNull.Value : debtFromUtc);
                command.Parameters.AddWithValue("@toUtc", string.IsNullOrWhiteSpace(debtToUtc) ? (object)DBNull.Value : debtToUtc);
                // Passed straight to LIMIT, so SQLite's own rules apply: a negative value means no
                // limit and 0 returns no rows.
                command.Parameters.AddWithValue("@limit", limit);
                // Column order follows the final SELECT: 0–9 are customer fields, 10 debt, 11
                // purchases, 12 last_purchase. credit_limit and last_purchase may be NULL and map
                // to null; created_at is read as a non-null string.
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new Customer
                        {
                            Id = reader.GetInt64(0), Name = reader.GetString(1), Phone = reader.GetString(2),
                            Email = reader.GetString(3), Comment = reader.GetString(4),
                            DiscountPercent = ToDecimal(reader.GetValue(5)), CreditAllowed = reader.GetInt64(6) != 0,
                            CreditLimit = reader.IsDBNull(7) ? (decimal?)null : ToDecimal(reader.GetValue(7)),
                            IsActive = reader.GetInt64(8) != 0, CreatedAt = ParseDate(reader.GetString(9)),
                            CurrentDebt = ToDecimal(reader.GetValue(10)),
                            TotalPurchases = ToDecimal(reader.GetValue(11)),
                            LastPurchaseAt = reader.IsDBNull(12) ? (DateTime?)null : ParseDate(reader.GetString(12))
                        });
            }
            // Overdue debt uses the debt lots/payment allocation history. Calculate it only for customers
            // returned by the current limited list and merge it into the optional field. This keeps daily
            // cashier phone-book searches low-power while preserving the red-warning feature.
            overdueDebts = BuildOverdueMap(result.Select(x => x.Id));
            // Customers with no ledger rows have no entry in the map and get 0.
            foreach (var x in result)
                x.OverdueDebt = overdueDebts.TryGetValue(x.Id, out var overdue) ? overdue : 0m;
            return result;
        }

        /// <summary>
        /// Cashier debt-payment lookup. Returns only active, non-deleted customers;
        /// with debtOnly set, only those with a POSITIVE current debt. Phone/name/email
        /// search is delegated to SQLite.
        /// </summary>
        public List<Customer> SearchForPicker(string query = null, bool debtOnly = true, bool creditOnly = true, int limit = 1000)
        {
            var result = new List<Customer>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Same trimming rule as Search: empty text lists every eligible customer.
                var q = (query ?? string.Empty).Trim();

                // With debtOnly, HAVING drops balances of 0.004 or less and the inner join removes
                // customers without such a balance. Zero and negative (overpaid) balances are
                // therefore excluded, and rows are ordered by name only.
                if (debtOnly)
                {
                    command.CommandText = @"
WITH eligible AS (
    SELECT c.id, c.name, COALESCE(c.phone,'') AS phone, COALESCE(c.email,'') AS email,
           COALESCE(c.comment,'') AS comment, c.discount_percent, c.credit_allowed,
           c.credit_limit, c.is_active, c.created_at
    FROM customers c
    WHERE COALESCE(c.is_deleted,0)=0
      AND c.is_active=1
      AND (@creditOnly=0 OR c.credit_allowed=1)
      AND (@q='' OR contains_ci(c.name,@q)=1 OR COALESCE(c.phone,'') LIKE @like OR COALESCE(c.email,'') LIKE @like)
), debt_totals AS (
    SELECT d.customer_id, SUM(CAST(d.amount AS REAL)) AS debt
    FROM customer_debt_transactions d
    INNER JOIN eligible e ON e.id=d.customer_id
    GROUP BY d.customer_id
    HAVING SUM(CAST(d.amount AS REAL)) > 0.004
)
SELECT e.id, e.name, e.phone, e.email, e.comment, e.discount_percent,
       e.credit_allowed, e.credit_limit, e.is_active, e.created_at, dt.debt
FROM eligible e
INNER JOIN debt_totals dt ON dt.customer_id=e.id
ORDER BY e.name COLLATE NOCASE
LIMIT CASE WHEN @limit<=0 THEN -1 ELSE @limit END;";
                }
                else
                {
                    // Without debtOnly, the balance is a correlated sum per customer and may be
                    // zero or negative; COALESCE turns a customer with no ledger rows into 0.
                    command.CommandText = @"
SELECT c.id, c.name, COALESCE(c.phone,''), COALESCE(c.email,''), COALESCE(c.comment,''),
       c.discount_percent, c.credit_allowed, c.credit_limit, c.is_active, c.created_at,
       COALESCE((SELECT SUM(CAST(d.amount AS REAL))
                 FROM customer_debt_transactions d
                 WHERE d.customer_id=c.id),0) AS debt
FROM customers c
WHERE COALESCE(c.is_deleted,0)=0
  AND c.is_active=1
  AND (@creditOnly=0 OR c.credit_allowed=1)
  AND (@q='' OR contains_ci(c.name,@q)=1 OR COALESCE(c.phone,'') LIKE @like OR COALESCE(c.email,'') LIKE @like)
ORDER BY c.name COLLATE NOCASE
LIMIT CASE WHEN @limit<=0 THEN -1 ELSE @limit END;";
                }

                command.Parameters.AddWithValue("@q", q);
                command.Parameters.AddWithValue("@like", "%" + q + "%");
                // With creditOnly set, only customers whose credit_allowed is 1 pass the filter in
                // either query.
                command.Parameters.AddWithValue("@creditOnly", creditOnly ? 1 : 0);
                // Both queries map a limit of 0 or below to LIMIT -1, SQLite's "no limit", so for
                // example limit 0 returns every match.
                command.Parameters.AddWithValue("@limit", limit);
                // Unlike Search, purchases, last purchase and OverdueDebt are not loaded here, and
                // CurrentDebt is rounded to cents.
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new Customer
                        {
                            Id = reader.GetInt64(0),
                            Name = reader.GetString(1),
                            Phone = reader.GetString(2),
                            Email = reader.GetString(3),
                            Comment = reader.GetString(4),
                            DiscountPercent = ToDecimal(reader.GetValue(5)),
                            CreditAllowed = reader.GetInt64(6) != 0,
                            CreditLimit = reader.IsDBNull(7) ? (decimal?)null : ToDecimal(reader.GetValue(7)),
                            IsActive = reader.GetInt64(8) != 0,
                            CreatedAt = ParseDate(reader.GetString(9)),
                            CurrentDebt = decimal.Round(ToDecimal(reader.GetValue(10)), 2)
                        });
            }
            return result;
        }

        /// <summary>
        /// Loads one non-deleted customer with the same balance and purchase columns as Search.
        /// Returns null when the id does not exist or the customer is soft-deleted.
        /// </summary>
        public Customer GetById(long id)
        {
            Customer result = null;
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT c.id, c.name, COALESCE(c.phone,''), COALESCE(c.email,''), COALESCE(c.comment,''),
       c.discount_percent, c.credit_allowed, c.credit_limit, c.is_active, c.created_at,
       COALESCE((SELECT SUM(CAST(d.amount AS REAL)) FROM customer_debt_transactions d WHERE d.customer_id=c.id),0),
       COALESCE((SELECT SUM(CAST(s.total_amount AS REAL)) FROM sales s WHERE s.customer_id=c.id AND s.status='Posted'),0),
       (SELECT MAX(s.created_at) FROM sales s WHERE s.customer_id=c.id AND s.status='Posted')
FROM customers c WHERE c.id=@id AND COALESCE(c.is_deleted,0)=0;";
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                    if (reader.Read())
                        result = new Customer
                        {
                            Id=reader.GetInt64(0), Name=reader.GetString(1), Phone=reader.GetString(2), Email=reader.GetString(3),
                            Comment=reader.GetString(4), DiscountPercent=ToDecimal(reader.GetValue(5)), CreditAllowed=reader.GetInt64(6)!=0,
                            CreditLimit=reader.IsDBNull(7)?(decimal?)null:ToDecimal(reader.GetValue(7)), IsActive=reader.GetInt64(8)!=0,
                            CreatedAt=ParseDate(reader.GetString(9)), CurrentDebt=ToDecimal(reader.GetValue(10)),
                            TotalPurchases=ToDecimal(reader.GetValue(11)), LastPurchaseAt=reader.IsDBNull(12)?(DateTime?)null:ParseDate(reader.GetString(12))
                        };
            }
            // Overdue debt is computed afterwards on a separate connection through GetOverdueDebt,
            // and only when a row was found.
            if (result != null) result.OverdueDebt = GetOverdueDebt(result.Id);
            return result;
        }

        /// <summary>
        /// Inserts when Id is 0, otherwise updates, and returns the id. The passed object is
        /// changed in place: text fields are trimmed, null text becomes empty, and a new customer's
        /// Id is assigned.
        /// </summary>
        public long Save(Customer customer, long userId)
        {
            if (customer == null) throw new ArgumentNullException(nameof(customer));
            customer.Name = (customer.Name ?? string.Empty).Trim();
            customer.Phone = (customer.Phone ?? string.Empty).Trim();
            customer.Email = (customer.Email ?? string.Empty).Trim();
            customer.Comment = (customer.Comment ?? string.Empty).Trim();
            // Validation runs before any connection is opened, so invalid input writes nothing.
            // The discount must lie in 0..100 inclusive; a null CreditLimit passes and is stored
            // as NULL.
            if (customer.Name.Length == 0) throw new InvalidOperationException("Вкажіть ім'я або назву клієнта.");
            if (customer.DiscountPercent < 0 || customer.DiscountPercent > 100) throw new InvalidOperationException("Знижка має бути від 0 до 100%.");
            if (customer.CreditLimit.HasValue && customer.CreditLimit.Value < 0) throw new InvalidOperationException("Ліміт боргу не може бути від'ємним.");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // One timestamp serves created_at, updated_at and the audit row, so all three
                // match exactly.
                var now = DateTime.UtcNow.ToString("o");
                try
                {
                    if (customer.Id == 0)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
INSERT INTO customers(name, phone, email, comment, discount_percent, credit_allowed, credit_limit, is_active, created_at, updated_at)
VALUES(@name,@phone,@email,@comment,@discount,@creditAllowed,@creditLimit,@active,@now,@now);
SELECT last_insert_rowid();";
                            AddCustomerParameters(command, customer, now);
                            // last_insert_rowid() runs on the same connection right after the
                            // INSERT, which makes it return the new row's id.
                            customer.Id = Convert.ToInt64(command.ExecuteScalar());
                        }
                        // The audit row uses the id just assigned, so the insert must run first.
                        Audit(connection, tx, userId, "CUSTOMER_CREATED", customer.Id, customer.Name, now);
                    }
                    else
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
UPDATE customers SET name=@name, phone=@phone, email=@email, comment=@comment,
 discount_percent=@discount, credit_allowed=@creditAllowed, credit_limit=@creditLimit,
 is_active=@active, updated_at=@now WHERE id=@id;";
                            AddCustomerParameters(command, customer, now);
                            command.Parameters.AddWithValue("@id", customer.Id);
                            // Zero affected rows means no customer has that id. The throw leads to
                            // rollback, so no audit row is kept.
                            if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Клієнта не знайдено.");
                        }
                        Audit(connection, tx, userId, "CUSTOMER_UPDATED", customer.Id, customer.Name, now);
                    }
                    // Commit comes after the audit insert, so the record change and its audit
                    // entry persist together.
                    tx.Commit();
                    return customer.Id;
                }
                catch { tx.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Soft-deletes selected customers. Sales and debt history remain intact.
        /// If a customer has debt, a reversing debt operation is written first so balances
        /// stay correct for reporting and customer selection.
        /// </summary>
        public decimal DeleteCustomers(IEnumerable<long> customerIds, bool writeOffDebt, long userId)
        {
            if (customerIds == null) throw new ArgumentNullException(nameof(customerIds));
            // Non-positive ids are dropped and duplicates removed, so an id listed twice is
            // processed once. If nothing remains, the call throws before touching the database.
            var ids = customerIds.Where(x => x > 0).Distinct().ToList();
            if (ids.Count == 0) throw new InvalidOperationException("Не вибрано жодного клієнта.");
            // The whole batch shares one write transaction. If any customer still has debt while
            // writeOffDebt is false, the throw rolls back the write-offs and deletions already
            // done for earlier ids.
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                var now = DateTime.UtcNow.ToString("o");
                decimal totalWrittenOff = 0m;
                try
                {
                    foreach (var customerId in ids)
                    {
                        string customerName;
                        decimal debt;
                        using (var select = connection.CreateCommand())
                        {
                            select.Transaction = tx;
                            select.CommandText = @"
SELECT c.name,
       COALESCE((SELECT SUM(CAST(d.amount AS REAL)) FROM customer_debt_transactions d WHERE d.customer_id=c.id),0)
FROM customers c
WHERE c.id=@id AND COALESCE(c.is_deleted,0)=0;";
                            select.Parameters.AddWithValue("@id", customerId);
                            using (var reader = select.ExecuteReader())
                            {
                                // An id that does not exist or is already deleted is skipped
                                // without error and adds nothing to the total.
                                if (!reader.Read()) continue;
                                customerName = reader.GetString(0);
                                // The balance is rounded to cents before the comparison. For
                                // example, a ledger sum of 0.003 rounds to 0.00, and the customer
                                // is deleted with no write-off row.
                                debt = decimal.Round(ToDecimal(reader.GetValue(1)), 2);
                            }
                        }

                        // Only a positive balance is written off. A negative (overpaid) balance
                        // stays in the ledger and the customer is still deleted.
                        if (debt > 0.004m)
                        {
                            if (!writeOffDebt)
                                throw new InvalidOperationException($"У клієнта «{customerName}» є борг {debt:N2} грн. Спочатку підтвердьте його списання.");
                            using (var write = connection.CreateCommand())
                            {
                                write.Transaction = tx;
                                write.CommandText = @"
INSERT INTO customer_debt_transactions(customer_id, transaction_type, amount, sale_id, payment_type, due_date, comment, user_id, created_at)
VALUES(@customerId,'DebtWriteOff',@amount,NULL,NULL,NULL,@comment,@userId,@now);";
                                write.Parameters.AddWithValue("@customerId", customerId);
                                // Negating the rounded balance brings it back to zero within
                                // cents; for example, a balance of 125.40 receives a -125.40
                                // DebtWriteOff row.
                                write.Parameters.AddWithValue("@amount", ToDb(-debt));
                                write.Parameters.AddWithValue("@comment", "Борг списано при видаленні клієнта.");
                                write.Parameters.AddWithValue("@userId", userId);
                                write.Parameters.AddWithValue("@now", now);
                                write.ExecuteNonQuery();
                            }
                            Audit(connection, tx, userId, "DEBT_WRITEOFF", customerId, debt.ToString("N2") + " грн; списано при видаленні клієнта", now);
                            totalWrittenOff += debt;
                        }

                        using (var delete = connection.CreateCommand())
                        {
                            delete.Transaction = tx;
                            // The soft delete also clears is_active and credit_allowed, and the
                            // is_deleted guard makes a repeat a no-op. Ledger and sales rows are
                            // left in place.
                            delete.CommandText = @"
UPDATE customers
SET is_deleted=1, is_active=0, credit_allowed=0, updated_at=@now
WHERE id=@id AND COALESCE(is_deleted,0)=0;";
                            delete.Parameters.AddWithValue("@now", now);
                            delete.Parameters.AddWithValue("@id", customerId);
                            delete.ExecuteNonQuery();
                        }
                        Audit(connection, tx, userId, "CUSTOMER_DELETED", customerId, customerName + (debt > 0.004m ? "; списано борг " + debt.ToString("N2") + " грн" : string.Empty), now);
                    }
                    tx.Commit();
                    // This is the sum of balances written off across the batch, and 0 when no
                    // customer had debt.
                    return decimal.Round(totalWrittenOff, 2);
                }
                catch { tx.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Returns a customer's ledger rows newest first, each with the balance as it stood after
        /// that row. Sale number, payment type, comment and user display name come back as empty
        /// strings when absent.
        /// </summary>
        public List<CustomerDebtTransaction> GetDebtHistory(long customerId)
        {
            var result = new List<CustomerDebtTransaction>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // id breaks ties between rows stamped with the same created_at, keeping insertion
                // order for the running balance.
                command.CommandText = @"
SELECT d.id, d.customer_id, d.transaction_type, d.amount, d.sale_id,
       COALESCE(s.number,''), COALESCE(d.payment_type,''), d.due_date,
       COALESCE(d.comment,''), COALESCE(u.display_name,''), d.created_at
FROM customer_debt_transactions d
LEFT JOIN sales s ON s.id=d.sale_id
LEFT JOIN users u ON u.id=d.user_id
WHERE d.customer_id=@customerId
ORDER BY d.created_at, d.id;";
                command.Parameters.AddWithValue("@customerId", customerId);
                using (var reader = command.ExecuteReader())
                {
                    // Ledger rows are read oldest-first, so the balance after each operation
                    // is accumulated in a single pass.
                    decimal runningBalance = 0m;
                    while (reader.Read())
                    {
                        decimal amount = ToDecimal(reader.GetValue(3));
                        // Summed unrounded; only the stored value is rounded to cents. For
                        // example, rows +100, -30, +15 produce balances 100, 70, 85.
                        runningBalance += amount;
                        result.Add(new CustomerDebtTransaction
                        {
                            Id = reader.GetInt64(0), CustomerId = reader.GetInt64(1), TransactionType = reader.GetString(2), Amount = amount,
                            SaleId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4), SaleNumber = reader.GetString(5), PaymentType = reader.GetString(6),
                            DueDate = reader.IsDBNull(7) ? (DateTime?)null : ParseDate(reader.GetString(7)), Comment = reader.GetString(8), UserName = reader.GetString(9),
                            CreatedAt = ParseDate(reader.GetString(10)), RunningBalance = decimal.Round(runningBalance, 2)
                        });
                    }
                }
            }

            // Newest operations first.
            result.Reverse();
            // After the reverse, that example lists 85, 70, 100: each row keeps the balance
            // computed in time order.
            return result;
        }

        /// <summary>
        /// The current balance is the sum of all the customer's ledger rows, rounded to cents, and
        /// 0 when there are none. The customer's deleted flag is not checked.
        /// </summary>
        public decimal GetDebt(long customerId)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE customer_id=@id;";
                command.Parameters.AddWithValue("@id", customerId);
                return decimal.Round(ToDecimal(command.ExecuteScalar()), 2);
            }
        }

        /// <summary>
        /// Validates against the current balance, then passes a negative, cents-rounded amount to
        /// InsertReduction, which checks the balance again inside its write transaction. The 0.004
        /// tolerance lets a typed amount a fraction over the debt pass: with debt 50.00, a payment
        /// of 50.004 is accepted and stored as -50.00, while 50.01 is rejected.
        /// </summary>
        public void RecordDebtPayment(long customerId, decimal amount, string paymentType, string comment, long userId)
        {
            if (amount <= 0) throw new InvalidOperationException("Сума погашення повинна бути більшою за нуль.");
            var debt = GetDebt(customerId);
            if (debt <= 0) throw new InvalidOperationException("У клієнта немає боргу.");
            if (amount > debt + 0.004m) throw new InvalidOperationException("Сума погашення перевищує поточний борг.");
            InsertReduction(customerId, -decimal.Round(amount, 2), "DebtPayment", paymentType, comment, userId, "DEBT_PAYMENT");
        }

        /// <summary>
        /// Same checks as RecordDebtPayment plus a required non-blank reason. The trimmed comment
        /// is stored and no payment type is set, so a write-off never creates a cash movement.
        /// </summary>
        public void WriteOffDebt(long customerId, decimal amount, string comment, long userId)
        {
            comment = (comment ?? string.Empty).Trim();
            if (amount <= 0) throw new InvalidOperationException("Сума списання повинна бути більшою за нуль.");
            if (comment.Length == 0) throw new InvalidOperationException("Для списання боргу обов'язково вкажіть причину.");
            var debt = GetDebt(customerId);
            if (debt <= 0) throw new InvalidOperationException("У клієнта немає боргу.");
            if (amount > debt + 0.004m) throw new InvalidOperationException("Сума списання перевищує поточний борг.");
            InsertReduction(customerId, -decimal.Round(amount, 2), "DebtWriteOff", null, comment, userId, "DEBT_WRITEOFF");
        }

        /// <summary>
        /// Sums only per-customer balances above 0.004 for non-deleted customers, so an overpaid
        /// customer's negative balance does not offset other customers' debt. For example, balances
        /// 100, -20 and 0.003 total 100.
        /// </summary>
        public decimal TotalDebt()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"SELECT COALESCE(SUM(debt),0) FROM (
SELECT d.customer_id, SUM(CAST(d.amount AS REAL)) debt
FROM customer_debt_transactions d
JOIN customers c ON c.id=d.customer_id AND COALESCE(c.is_deleted,0)=0
GROUP BY d.customer_id HAVING debt > 0.004);";
                return decimal.Round(ToDecimal(command.ExecuteScalar()), 2);
            }
        }

        /// <summary>
        /// Counts exactly the customers whose balances TotalDebt sums, using the same subquery.
        /// </summary>
        public int DebtorCount()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"SELECT COUNT(*) FROM (
SELECT d.customer_id, SUM(CAST(d.amount AS REAL)) debt
FROM customer_debt_transactions d
JOIN customers c ON c.id=d.customer_id AND COALESCE(c.is_deleted,0)=0
GROUP BY d.customer_id HAVING debt > 0.004);";
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Calls BuildOverdueMap with no ids, which replays the ledger of every non-deleted
        /// customer. Each entry is already rounded, and the total is rounded again.
        /// </summary>
        public decimal TotalOverdueDebt()
        {
            decimal total = 0m;
            foreach (var value in BuildOverdueMap().Values)
                total += value;
            return decimal.Round(total, 2);
        }

        /// <summary>
        /// Replays ledger rows per customer in time order. For each customer with at least one row,
        /// it returns the remaining amount of credit-sale lots whose due date is before today. Null
        /// ids means every non-deleted customer; an empty list returns an empty map without
        /// querying.
        /// </summary>
        private Dictionary<long, decimal> BuildOverdueMap(IEnumerable<long> customerIds = null)
        {
            var ids = customerIds == null ? null : customerIds.Distinct().ToList();
            if (ids != null && ids.Count == 0) return new Dictionary<long, decimal>();

            var lotsByCustomer = new Dictionary<long, List<DebtLot>>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Default scope used when no ids are given: every non-deleted customer's rows.
                string where = "WHERE customer_id IN (SELECT id FROM customers WHERE COALESCE(is_deleted,0)=0)";
                // Each given id is bound as its own numbered parameter (@customer0, @customer1,
                // ...), and only these names enter the SQL text. This branch replaces the default
                // where clause, including its deleted-customer filter.
                if (ids != null)
                {
                    var parameters = new List<string>();
                    for (int i = 0; i < ids.Count; i++)
                    {
                        var name = "@customer" + i;
                        parameters.Add(name);
                        command.Parameters.AddWithValue(name, ids[i]);
                    }
                    where = "WHERE customer_id IN (" + string.Join(",", parameters) + ")";
                }

                // Ordering by customer, then created_at and id, keeps each customer's rows
                // contiguous and chronological, which the oldest-first lot closing depends on.
                command.CommandText = @"
SELECT customer_id, transaction_type, amount, due_date
FROM customer_debt_transactions
" + where + @"
ORDER BY customer_id, created_at, id;";

                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        long customerId = reader.GetInt64(0);
                        // A customer gets a lot list on first sight, so a customer whose rows are
                        // all reductions still appears in the result with 0.
                        if (!lotsByCustomer.TryGetValue(customerId, out var lots))
                        {
                            lots = new List<DebtLot>();
                            lotsByCustomer[customerId] = lots;
                        }

                        string type = reader.GetString(1);
                        decimal amount = ToDecimal(reader.GetValue(2));
                        // Only positive CreditSale rows open lots. Other positive rows raise the
                        // balance but create no lot, so they never count as overdue.
                        if (type == "CreditSale" && amount > 0m)
                        {
                            // Every credit sale becomes a separate debt lot with its own due date.
                            lots.Add(new DebtLot
                            {
                                Remaining = amount,
                                DueDate = reader.IsDBNull(3) ? (DateTime?)null : ParseDate(reader.GetString(3))
                            });
                        }
                        else if (amount < 0m)
                        {
                            // Any payment/write-off closes the oldest open debt lots first.
                            decimal toClose = -amount;
                            // Lots close in the order they were opened. For example, credit sales
                            // of 100 then 50 followed by a payment of 120 leave the first lot at 0
                            // and the second at 30. Any part of a reduction larger than all open
                            // lots is dropped.
                            foreach (var lot in lots)
                            {
                                if (toClose <= 0m) break;
                                if (lot.Remaining <= 0m) continue;
                                decimal close = Math.Min(lot.Remaining, toClose);
                                lot.Remaining -= close;
                                toClose -= close;
                            }
                        }
                    }
            }

            var result = new Dictionary<long, decimal>();
            // Compared by local calendar date, so a lot due today is not yet overdue and a lot
            // without a due date never is.
            var today = DateTime.Today;
            foreach (var pair in lotsByCustomer)
            {
                decimal overdue = 0m;
                foreach (var lot in pair.Value)
                    if (lot.Remaining > 0m && lot.DueDate.HasValue && lot.DueDate.Value.Date < today)
                        overdue += lot.Remaining;
                // Rounded per customer, so TotalOverdueDebt adds already-rounded figures.
                result[pair.Key] = decimal.Round(overdue, 2);
            }
            return result;
        }

        /// <summary>
        /// Single-customer form of the BuildOverdueMap replay, with the same lot opening,
        /// oldest-first closing and due-date test but no deleted-customer filter. Returns 0 for a
        /// customer with no rows or no lots past due.
        /// </summary>
        public decimal GetOverdueDebt(long customerId)
        {
            var lots = new List<DebtLot>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT transaction_type, amount, due_date
FROM customer_debt_transactions
WHERE customer_id=@id
ORDER BY created_at, id;";
                command.Parameters.AddWithValue("@id", customerId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string type = reader.GetString(0);
                        decimal amount = ToDecimal(reader.GetValue(1));
                        if (type == "CreditSale" && amount > 0m)
                        {
                            lots.Add(new DebtLot
                            {
                                Remaining = amount,
                                DueDate = reader.IsDBNull(2) ? (DateTime?)null : ParseDate(reader.GetString(2))
                            });
                        }
                        else if (amount < 0m)
                        {
                            decimal toClose = -amount;
                            foreach (var lot in lots)
                            {
                                if (toClose <= 0m) break;
                                if (lot.Remaining <= 0m) continue;
                                decimal close = Math.Min(lot.Remaining, toClose);
                                lot.Remaining -= close;
                                toClose -= close;
                            }
                        }
                    }
                }
            }

            // Same test as in BuildOverdueMap: remaining above 0, a due date present, and that
            // date strictly before today.
            decimal overdue = 0m;
            var today = DateTime.Today;
            foreach (var lot in lots)
                if (lot.Remaining > 0m && lot.DueDate.HasValue && lot.DueDate.Value.Date < today)
                    overdue += lot.Remaining;
            return decimal.Round(overdue, 2);
        }

        /// <summary>
        /// Writes one reduction row in its own write transaction after reading the balance again
        /// inside it, so the limit is checked against the balance the row is applied to. Callers
        /// pass a negative signedAmount; its absolute value is what the cash movement and audit
        /// text record.
        /// </summary>
        private void InsertReduction(long customerId, decimal signedAmount, string type, string paymentType, string comment, long userId, string auditAction)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                var now = DateTime.UtcNow.ToString("o");
                try
                {
                    decimal debtBefore;
                    using (var balance = connection.CreateCommand())
                    {
                        balance.Transaction = tx;
                        balance.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE customer_id=@id;";
                        balance.Parameters.AddWithValue("@id", customerId);
                        // Unrounded here, unlike GetDebt; the 0.004 tolerances below absorb the
                        // difference.
                        debtBefore = ToDecimal(balance.ExecuteScalar());
                    }
                    // A balance of 0.004 or less counts as no debt.
                    if (debtBefore <= 0.004m) throw new InvalidOperationException("У клієнта немає боргу.");
                    // For example, a balance of 80.00 allows a reduction of up to 80.004.
                    if (-signedAmount > debtBefore + 0.004m) throw new InvalidOperationException("Сума операції перевищує поточний борг.");

                    // A cash debt payment is a real cash receipt and must sit in the open
                    // shift’s cash drawer ledger. Do not silently post it off-shift: an accounting
                    // module must fail if its physical balance cannot be proven.
                    long? paymentShiftId = null;
                    // The payment type match ignores case, so "cash" counts too. RequireOpenShift
                    // runs inside this transaction; if it throws, nothing below is written.
                    if (type == "DebtPayment" && string.Equals(paymentType, "Cash", StringComparison.OrdinalIgnoreCase))
                        paymentShiftId = CashRepository.RequireOpenShift(connection, tx, 1);

                    long transactionId;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"
INSERT INTO customer_debt_transactions(customer_id, transaction_type, amount, sale_id, payment_type, due_date, comment, user_id, created_at)
VALUES(@customerId,@type,@amount,NULL,@paymentType,NULL,@comment,@userId,@now);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@customerId", customerId);
                        command.Parameters.AddWithValue("@type", type);
                        command.Parameters.AddWithValue("@amount", ToDb(signedAmount));
                        command.Parameters.AddWithValue("@paymentType", string.IsNullOrWhiteSpace(paymentType) ? (object)DBNull.Value : paymentType);
                        command.Parameters.AddWithValue("@comment", string.IsNullOrWhiteSpace(comment) ? (object)DBNull.Value : comment.Trim());
                        command.Parameters.AddWithValue("@userId", userId);
                        command.Parameters.AddWithValue("@now", now);
                        // The new ledger row id links the cash movement and the integrity check to
                        // this exact row.
                        transactionId = Convert.ToInt64(command.ExecuteScalar());
                    }

                    // The drawer movement carries the positive amount. Without a comment, it gets
                    // a default text naming the customer id.
                    if (paymentShiftId.HasValue)
                        CashRepository.InsertMovement(connection, tx, paymentShiftId.Value, 1, "DebtPayment", Math.Abs(signedAmount), "CustomerDebtTransaction", transactionId, string.IsNullOrWhiteSpace(comment) ? "Погашення боргу клієнта #" + customerId.ToString() : comment.Trim(), userId, now);

                    Audit(connection, tx, userId, auditAction, customerId, Math.Abs(signedAmount).ToString("N2") + " грн" + (string.IsNullOrWhiteSpace(comment) ? string.Empty : "; " + comment.Trim()), now);

                    // Same case-insensitive test as the shift lookup, so cashRecorded is nonzero
                    // exactly when a cash movement was inserted.
                    decimal cashRecorded = type == "DebtPayment" && string.Equals(paymentType, "Cash", StringComparison.OrdinalIgnoreCase)
                        ? Math.Abs(signedAmount) : 0m;
                    // Receives the expected balance after this row, for example 80.00 + (-30.00) =
                    // 50.00, along with the cash amount. It runs before commit, so any exception
                    // it raises rolls back the ledger row, the cash movement and the audit entry.
                    TransactionIntegrity.EnsureDebtReduction(connection, tx, customerId, transactionId, signedAmount,
                        decimal.Round(debtBefore + signedAmount, 2), cashRecorded);
                    // Commit only after the ledger row, cash movement, audit and integrity check
                    // have all succeeded.
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
        }

        private static void AddCustomerParameters(SqliteCommand command, Customer customer, string now)
        {
            command.Parameters.AddWithValue("@name", customer.Name);
            command.Parameters.AddWithValue("@phone", string.IsNullOrWhiteSpace(customer.Phone) ? (object)DBNull.Value : customer.Phone);
            command.Parameters.AddWithValue("@email", string.IsNullOrWhiteSpace(customer.Email) ? (object)DBNull.Value : customer.Email);
            command.Parameters.AddWithValue("@comment", string.IsNullOrWhiteSpace(customer.Comment) ? (object)DBNull.Value : customer.Comment);
            command.Parameters.AddWithValue("@discount", ToDb(customer.DiscountPercent));
            command.Parameters.AddWithValue("@creditAllowed", customer.CreditAllowed ? 1 : 0);
            command.Parameters.AddWithValue("@creditLimit", customer.CreditLimit.HasValue ? (object)ToDb(customer.CreditLimit.Value) : DBNull.Value);
            command.Parameters.AddWithValue("@active", customer.IsActive ? 1 : 0);
            command.Parameters.AddWithValue("@now", now);
        }

        /// <summary>
        /// Runs on the caller's connection and transaction, so the audit row commits or rolls back
        /// with the change it describes. entity_type is always 'Customer', and null details become
        /// an empty string.
        /// </summary>
        private static void Audit(SqliteConnection connection, SqliteTransaction tx, long userId, string action, long customerId, string details, string now)
        {
            using (var audit = connection.CreateCommand())
            {
                audit.Transaction = tx;
                audit.CommandText = @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@userId,@action,'Customer',@id,@details,@now);";
                audit.Parameters.AddWithValue("@userId", userId);
                audit.Parameters.AddWithValue("@action", action);
                audit.Parameters.AddWithValue("@id", customerId);
                audit.Parameters.AddWithValue("@details", details ?? string.Empty);
                audit.Parameters.AddWithValue("@now", now);
                audit.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the separator whatever the machine culture; for example,
        /// 12.5m is bound as "12.5".
        /// </summary>
        private static string ToDb(decimal value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Converts any reader value (double, long or text) through its invariant string.
        /// NumberStyles.Any also accepts the exponent form a double can print as, such as 1E-05.
        /// Null, DBNull and anything unparseable yield 0 instead of throwing.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            decimal result;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0m;
        }
        /// <summary>
        /// Round-trip timestamps keep their UTC kind and are converted to local time, so due dates
        /// and created_at compare with DateTime.Today in local terms. An unparseable string yields
        /// DateTime.MinValue without conversion.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            DateTime result;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result) ? result.ToLocalTime() : DateTime.MinValue;
        }

        /// <summary>
        /// Must be a class, because the closing loops lower Remaining through the foreach variable,
        /// which only works on a reference.
        /// </summary>
        private sealed class DebtLot
        {
            /// <summary>
            /// Starts at the credit-sale amount and only decreases, never below 0, since each close
            /// is capped by Math.Min.
            /// </summary>
            public decimal Remaining { get; set; }
            public DateTime? DueDate { get; set; }
        }
    }
}
