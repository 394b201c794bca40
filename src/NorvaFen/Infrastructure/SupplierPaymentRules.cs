/*
 * Validates a supplier payment before it is inserted or updated. Every query runs on the caller's
 * connection and transaction, so the checks see the same uncommitted rows as the write.
 * ValidatePayment checks the amount and method and confirms the supplier exists. When a purchase
 * session is given, it caps the amount by that posted session's unpaid remainder. It always caps
 * the amount by the supplier's balance: total posted sessions minus every payment. SumPayments
 * provides both payment totals, and ToDecimal turns SQLite scalars into decimals. Each rule
 * failure is an InvalidOperationException carrying a user-facing message.
 */
using System;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// P0-001 — ядро проверки, без WPF. Проверка выполняется в переданной транзакции,
    /// что и INSERT/UPDATE supplier_payments, до commit.
    /// </summary>
    public static class SupplierPaymentRules
    {
        /// <summary>
        /// Lets an amount exceed a limit by up to 0.011, so REAL summation noise does not reject an
        /// exact payoff. With a limit of 100.00, a payment of 100.01 passes and 100.02 fails.
        /// </summary>
        private const decimal MoneyTolerance = 0.011m;

        /// <summary>
        /// Maps a case-insensitive match to one of five canonical spellings, so "cash" becomes
        /// "Cash". Null or any other value throws.
        /// </summary>
        public static string NormalizeMethod(string method)
        {
            if (string.Equals(method, "Cash", StringComparison.OrdinalIgnoreCase)) return "Cash";
            if (string.Equals(method, "Card", StringComparison.OrdinalIgnoreCase)) return "Card";
            if (string.Equals(method, "BankTransfer", StringComparison.OrdinalIgnoreCase)) return "BankTransfer";
            if (string.Equals(method, "Other", StringComparison.OrdinalIgnoreCase)) return "Other";
            if (string.Equals(method, "External", StringComparison.OrdinalIgnoreCase)) return "External";
            throw new InvalidOperationException("Непідтримуваний спосіб оплати постачальнику.");
        }

        /// <summary>
        /// Лимит любого платежа = текущий баланс поставщика: сумма проведённых сессий закупки минус
        ///     ВСЕ платежи поставщику, не только ссылающиеся на FK.
        /// purchaseSessionId задан — дополнительно лимит = неоплаченный остаток total_cost этой сессии,
        ///     её supplier_id должен совпадать с supplierId.
        /// </summary>
        public static void ValidatePayment(SqliteConnection connection, SqliteTransaction tx,
            long supplierId, decimal amount, string method,
            long? purchaseSessionId = null, long? excludePaymentId = null)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (supplierId <= 0) throw new InvalidOperationException("Не вибрано постачальника.");
            // Rounds to two decimals before any comparison. An input of 0.004 becomes 0.00 and is
            // rejected, while 0.006 becomes 0.01 and passes.
            amount = decimal.Round(amount, 2);
            if (amount <= 0.004m)
                throw new InvalidOperationException("Сума оплати постачальнику повинна бути більшою за нуль.");
            // The return value is discarded; the call is there only so that an unsupported method
            // throws.
            NormalizeMethod(method);

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COUNT(*) FROM suppliers WHERE id=@id;";
                cmd.Parameters.AddWithValue("@id", supplierId);
                var exists = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                if (exists != 1) throw new InvalidOperationException("Постачальника не знайдено.");
            }

            if (purchaseSessionId.HasValue)
            {
                decimal sessionTotal;
                long? sessionSupplierId;
                string sessionStatus;
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText =
                        @"
SELECT ps.total_cost, ps.status, p.supplier_id
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
WHERE ps.id=@id;";
                    cmd.Parameters.AddWithValue("@id", purchaseSessionId.Value);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (!r.Read()) throw new InvalidOperationException("Сесію закупівлі для оплати не знайдено.");
                        sessionTotal = ToDecimal(r.GetValue(0));
                        sessionStatus = r.GetString(1);
                        sessionSupplierId = r.IsDBNull(2) ? (long?)null : r.GetInt64(2);
                    }
                }
                // Only Posted sessions qualify. A purchase with a null supplier_id always fails
                // the supplier match.
                if (!string.Equals(sessionStatus, "Posted", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Оплату можна прив'язати лише до проведеної сесії закупівлі.");
                if (!sessionSupplierId.HasValue || sessionSupplierId.Value != supplierId)
                    throw new InvalidOperationException("Постачальник платежу не відповідає постачальнику сесії закупівлі.");

                // excludePaymentId leaves out the payment being edited so its old amount does not
                // count against it. For example, a total of 1000 with 600 paid, 200 of it from the
                // edited payment, gives a remainder of 600.
                decimal paidForSession = SumPayments(connection, tx,
                    "purchase_session_id=@scopeId", purchaseSessionId.Value, excludePaymentId);
                decimal leftoverInSession = decimal.Round(sessionTotal - paidForSession, 2);
                if (amount > leftoverInSession + MoneyTolerance)
                    throw new InvalidOperationException("Сума оплати перевищує неоплачений залишок цієї сесії (" + Math.Max(0, leftoverInSession).ToString("N2") + " грн).");
            }

            // Sums total_cost over all of the supplier's Posted sessions. REAL values are
            // converted back to decimal through ToDecimal.
            decimal posted;
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    @"
SELECT COALESCE(SUM(CAST(ps.total_cost AS REAL)),0)
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
WHERE p.supplier_id=@supplier AND ps.status='Posted';";
                cmd.Parameters.AddWithValue("@supplier", supplierId);
                posted = ToDecimal(cmd.ExecuteScalar());
            }
            // Counts every payment to the supplier, whether or not it is linked to a session. With
            // 5000 posted and 4800 paid, the balance is 200 and a payment of 250 is rejected. An
            // overpaid balance is shown as 0.
            decimal paid = SumPayments(connection, tx, "supplier_id=@scopeId", supplierId, excludePaymentId);
            decimal balance = decimal.Round(posted - paid, 2);
            if (amount > balance + MoneyTolerance)
                throw new InvalidOperationException("Сума оплати перевищує поточний борг перед постачальником (" + Math.Max(0, balance).ToString("N2") + " грн). Авансові платежі в цій версії NorvaFen не обліковуються.");
        }

        private static decimal SumPayments(SqliteConnection connection, SqliteTransaction tx,
            string scopeSql, long scopeId, long? excludePaymentId)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM supplier_payments WHERE " +
                    scopeSql + " AND (@excludeId IS NULL OR id<>@excludeId);";
                cmd.Parameters.AddWithValue("@scopeId", scopeId);
                cmd.Parameters.AddWithValue("@excludeId", excludePaymentId.HasValue ? (object)excludePaymentId.Value : DBNull.Value);
                return ToDecimal(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns 0 for null, DBNull or text that cannot be parsed. Converting through an
        /// invariant string lets a REAL such as 1234.5 become 1234.5m, and NumberStyles.Any also
        /// accepts exponent forms.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            decimal parsed;
            if (!decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)) return 0m;
            return parsed;
        }
    }
}
