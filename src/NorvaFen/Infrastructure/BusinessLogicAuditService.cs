/*
 * Runs a fixed sequence of read-only SQL checks over a SQLite database and collects each anomaly
 * row into one BusinessLogicAuditReport. Each query returns an entity label in column 0 and a
 * details text in column 1. AddIssues turns every row into an issue until MaxIssues is reached,
 * after which the remaining queries are skipped. CheckWorkingDatabase targets
 * Database.EffectiveDatabasePath and by default writes a UTF-8 text report to the export
 * directory, storing its path on the report.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Операційна ревізія бізнес-логіки: строгий read-only перегляд SQLite.
    /// Перевіряються лише ті агрегати, стан яких можна однозначно прочитати з програмних колонок.
    /// </summary>
    public sealed class BusinessLogicAuditService
    {
        /// <summary>
        /// The cap is shared across all checks, not applied per check. Once the report holds 500
        /// issues, later queries in the sequence are not executed, so checks near the end can be
        /// absent from a saturated report.
        /// </summary>
        private const int MaxIssues = 500;

        public BusinessLogicAuditReport CheckWorkingDatabase(bool saveTextReport = true)
        {
            return CheckDatabase(Database.EffectiveDatabasePath, saveTextReport);
        }

        public BusinessLogicAuditReport CheckDatabase(string databasePath, bool saveTextReport = false)
        {
            if (string.IsNullOrWhiteSpace(databasePath)) throw new ArgumentException("Не вказано шлях до БД.", "databasePath");

            var report = new BusinessLogicAuditReport { CheckedAt = DateTime.Now };
            // Mode=ReadOnly makes the connection refuse writes. Pooling=False means no pooled
            // connection keeps the file open after the using block ends.
            using (var connection = new SqliteConnection("Data Source=" + databasePath + ";Mode=ReadOnly;Pooling=False;Cache=Private"))
            {
                connection.Open();
                // Money comparisons throughout use a 0.011 tolerance, so differences below a cent
                // are ignored. For example, a header of 100.00 against items of 99.995 differs by
                // 0.005 and is not reported, while 99.98 differs by 0.02 and is. The LEFT JOIN
                // counts a posted sale with no item rows as 0.
                AddIssues(connection, report, "SALE_TOTAL", "Продажі", true, @"
SELECT 'Sale #' || s.id || ' ' || s.number,
       'header=' || printf('%.2f',CAST(s.total_amount AS REAL)) || ', items=' || printf('%.2f',COALESCE(x.items_total,0))
FROM sales s
LEFT JOIN (SELECT sale_id,SUM(CAST(line_total AS REAL)) items_total FROM sale_items GROUP BY sale_id) x ON x.sale_id=s.id
WHERE s.status='Posted' AND ABS(CAST(s.total_amount AS REAL)-COALESCE(x.items_total,0))>0.011;");

                // Payment rows of any type, Debt included, must add up to the sale total. A total
                // of 250.00 with 150.00 Cash and 100.00 Debt passes.
                AddIssues(connection, report, "SALE_PAYMENT", "Продажі", true, @"
SELECT 'Sale #' || s.id || ' ' || s.number,
       'total=' || printf('%.2f',CAST(s.total_amount AS REAL)) || ', payments=' || printf('%.2f',COALESCE(x.paid,0))
FROM sales s
LEFT JOIN (SELECT sale_id,SUM(CAST(amount AS REAL)) paid FROM payments GROUP BY sale_id) x ON x.sale_id=s.id
WHERE s.status='Posted' AND ABS(CAST(s.total_amount AS REAL)-COALESCE(x.paid,0))>0.011;");

                // Payments on posted sales must have one of the three listed types and a positive
                // amount. The 0.004 threshold means amounts such as 0.00 or -5.00 are listed.
                // COALESCE keeps the details text from becoming NULL, since || with NULL yields
                // NULL in SQLite.
                AddIssues(connection, report, "SALE_PAYMENT_TYPE", "Продажі", true, @"
SELECT 'Payment #' || p.id || ' / Sale #' || p.sale_id,
       'type=' || COALESCE(p.payment_type,'NULL') || ', amount=' || printf('%.2f',CAST(p.amount AS REAL))
FROM payments p
JOIN sales s ON s.id=p.sale_id
WHERE s.status='Posted' AND (p.payment_type NOT IN ('Cash','Card','Debt') OR CAST(p.amount AS REAL)<=0.004);");

                // Only Cash-type payments are compared with the Sale cash movements that reference
                // the sale. A Card sale that has a cash movement of 40.00 gives 0 against 40.00
                // and is listed.
                AddIssues(connection, report, "SALE_CASH_LINK", "Каса ↔ продажі", true, @"
SELECT 'Sale #' || s.id || ' ' || s.number,
       'cash payments=' || printf('%.2f',COALESCE(p.cash_paid,0)) || ', cash movements=' || printf('%.2f',COALESCE(cm.cash_move,0))
FROM sales s
LEFT JOIN (SELECT sale_id,SUM(CASE WHEN payment_type='Cash' THEN CAST(amount AS REAL) ELSE 0 END) cash_paid FROM payments GROUP BY sale_id) p ON p.sale_id=s.id
LEFT JOIN (SELECT reference_id,SUM(CAST(amount AS REAL)) cash_move FROM cash_movements WHERE reference_type='Sale' AND movement_type='Sale' GROUP BY reference_id) cm ON cm.reference_id=s.id
WHERE s.status='Posted' AND ABS(COALESCE(p.cash_paid,0)-COALESCE(cm.cash_move,0))>0.011;");

                // Debt-type payments must equal the sum of the sale's CreditSale rows in
                // customer_debt_transactions, compared with the same sign.
                AddIssues(connection, report, "SALE_DEBT_LINK", "Борги ↔ продажі", true, @"
SELECT 'Sale #' || s.id || ' ' || s.number,
       'debt payments=' || printf('%.2f',COALESCE(p.debt_paid,0)) || ', debt rows=' || printf('%.2f',COALESCE(d.debt_amount,0))
FROM sales s
LEFT JOIN (SELECT sale_id,SUM(CASE WHEN payment_type='Debt' THEN CAST(amount AS REAL) ELSE 0 END) debt_paid FROM payments GROUP BY sale_id) p ON p.sale_id=s.id
LEFT JOIN (SELECT sale_id,SUM(CAST(amount AS REAL)) debt_amount FROM customer_debt_transactions WHERE transaction_type='CreditSale' GROUP BY sale_id) d ON d.sale_id=s.id
WHERE s.status='Posted' AND ABS(COALESCE(p.debt_paid,0)-COALESCE(d.debt_amount,0))>0.011;");

                // The header-versus-items rule from SALE_TOTAL, applied to posted returns.
                AddIssues(connection, report, "RETURN_TOTAL", "Повернення", true, @"
SELECT 'Return #' || r.id || ' ' || r.number,
       'header=' || printf('%.2f',CAST(r.total_amount AS REAL)) || ', items=' || printf('%.2f',COALESCE(x.items_total,0))
FROM sale_returns r
LEFT JOIN (SELECT return_id,SUM(CAST(line_total AS REAL)) items_total FROM sale_return_items GROUP BY return_id) x ON x.return_id=r.id
WHERE r.status='Posted' AND ABS(CAST(r.total_amount AS REAL)-COALESCE(x.items_total,0))>0.011;");

                // Refund payment rows must add up to the return total.
                AddIssues(connection, report, "RETURN_PAYMENT", "Повернення", true, @"
SELECT 'Return #' || r.id || ' ' || r.number,
       'total=' || printf('%.2f',CAST(r.total_amount AS REAL)) || ', payments=' || printf('%.2f',COALESCE(x.paid,0))
FROM sale_returns r
LEFT JOIN (SELECT return_id,SUM(CAST(amount AS REAL)) paid FROM sale_return_payments GROUP BY return_id) x ON x.return_id=r.id
WHERE r.status='Posted' AND ABS(CAST(r.total_amount AS REAL)-COALESCE(x.paid,0))>0.011;");

                // The type and positive-amount rule from SALE_PAYMENT_TYPE, applied to refund
                // payments.
                AddIssues(connection, report, "RETURN_PAYMENT_TYPE", "Повернення", true, @"
SELECT 'Return payment #' || p.id || ' / Return #' || p.return_id,
       'type=' || COALESCE(p.payment_type,'NULL') || ', amount=' || printf('%.2f',CAST(p.amount AS REAL))
FROM sale_return_payments p
JOIN sale_returns r ON r.id=p.return_id
WHERE r.status='Posted' AND (p.payment_type NOT IN ('Cash','Card','Debt') OR CAST(p.amount AS REAL)<=0.004);");

                // Quantities are checked per sale line with a 0.0001 tolerance, and only posted
                // returns count. Selling 2.000 and returning 1.500 twice (3.000) is listed, while
                // a return that is not posted is ignored.
                AddIssues(connection, report, "OVER_RETURN", "Повернення", true, @"
SELECT 'Sale item #' || si.id || ' / ' || si.product_name,
       'sold=' || printf('%.3f',CAST(si.quantity AS REAL)) || ', returned=' || printf('%.3f',COALESCE(x.returned,0))
FROM sale_items si
JOIN sales s ON s.id=si.sale_id AND s.status='Posted'
LEFT JOIN (
    SELECT sri.sale_item_id,SUM(CAST(sri.quantity AS REAL)) returned
    FROM sale_return_items sri JOIN sale_returns sr ON sr.id=sri.return_id
    WHERE sr.status='Posted' GROUP BY sri.sale_item_id
) x ON x.sale_item_id=si.id
WHERE COALESCE(x.returned,0)>CAST(si.quantity AS REAL)+0.0001;");

                // The sum uses + rather than -, so a cash refund must be matched by a Return cash
                // movement of opposite sign. A refund of 50.00 with a movement of -50.00 gives 0
                // and passes; a movement of +50.00 gives 100.00 and is listed.
                AddIssues(connection, report, "RETURN_CASH_LINK", "Каса ↔ повернення", true, @"
SELECT 'Return #' || r.id || ' ' || r.number,
       'cash refund=' || printf('%.2f',COALESCE(p.cash_paid,0)) || ', cash movement=' || printf('%.2f',COALESCE(cm.cash_move,0))
FROM sale_returns r
LEFT JOIN (SELECT return_id,SUM(CASE WHEN payment_type='Cash' THEN CAST(amount AS REAL) ELSE 0 END) cash_paid FROM sale_return_payments GROUP BY return_id) p ON p.return_id=r.id
LEFT JOIN (SELECT reference_id,SUM(CAST(amount AS REAL)) cash_move FROM cash_movements WHERE reference_type='SaleReturn' AND movement_type='Return' GROUP BY reference_id) cm ON cm.reference_id=r.id
WHERE r.status='Posted' AND ABS(COALESCE(p.cash_paid,0)+COALESCE(cm.cash_move,0))>0.011;");

                // The same opposite-sign rule applies against SaleReturn debt rows: a debt refund
                // of 30.00 passes only when those rows total -30.00.
                AddIssues(connection, report, "RETURN_DEBT_LINK", "Борги ↔ повернення", true, @"
SELECT 'Return #' || r.id || ' ' || r.number,
       'debt refund=' || printf('%.2f',COALESCE(p.debt_paid,0)) || ', debt rows=' || printf('%.2f',COALESCE(d.debt_amount,0))
FROM sale_returns r
LEFT JOIN (SELECT return_id,SUM(CASE WHEN payment_type='Debt' THEN CAST(amount AS REAL) ELSE 0 END) debt_paid FROM sale_return_payments GROUP BY return_id) p ON p.return_id=r.id
LEFT JOIN (SELECT return_id,SUM(CAST(amount AS REAL)) debt_amount FROM customer_debt_transactions WHERE transaction_type='SaleReturn' GROUP BY return_id) d ON d.return_id=r.id
WHERE r.status='Posted' AND ABS(COALESCE(p.debt_paid,0)+COALESCE(d.debt_amount,0))>0.011;");

                // Purchase sessions are compared on total_cost against the line_total of their
                // items, with the same money tolerance.
                AddIssues(connection, report, "PURCHASE_TOTAL", "Закупівлі", true, @"
SELECT 'Purchase session #' || ps.id || ' ' || ps.number,
       'header=' || printf('%.2f',CAST(ps.total_cost AS REAL)) || ', items=' || printf('%.2f',COALESCE(x.items_total,0))
FROM purchase_sessions ps
LEFT JOIN (SELECT session_id,SUM(CAST(line_total AS REAL)) items_total FROM purchase_items GROUP BY session_id) x ON x.session_id=ps.id
WHERE ps.status='Posted' AND ABS(CAST(ps.total_cost AS REAL)-COALESCE(x.items_total,0))>0.011;");

                // This check compares quantities, not money. All stock movements that reference a
                // posted session must add up to its item quantity within 0.0001, so 10 units
                // purchased with movements of 6 and 4 passes.
                AddIssues(connection, report, "PURCHASE_STOCK", "Закупівлі ↔ склад", true, @"
SELECT 'Purchase session #' || ps.id || ' ' || ps.number,
       'items qty=' || printf('%.3f',COALESCE(i.qty,0)) || ', stock qty=' || printf('%.3f',COALESCE(sm.qty,0))
FROM purchase_sessions ps
LEFT JOIN (SELECT session_id,SUM(CAST(quantity AS REAL)) qty FROM purchase_items GROUP BY session_id) i ON i.session_id=ps.id
LEFT JOIN (SELECT reference_id,SUM(CAST(quantity AS REAL)) qty FROM stock_movements WHERE reference_type='PurchaseSession' GROUP BY reference_id) sm ON sm.reference_id=ps.id
WHERE ps.status='Posted' AND ABS(COALESCE(i.qty,0)-COALESCE(sm.qty,0))>0.0001;");

                // Not limited to posted sessions: every supplier payment row is checked for a
                // listed method and a positive amount.
                AddIssues(connection, report, "SUPPLIER_PAYMENT_TYPE", "Постачальники", true, @"
SELECT 'Supplier payment #' || sp.id,
       'method=' || COALESCE(sp.payment_method,'NULL') || ', amount=' || printf('%.2f',CAST(sp.amount AS REAL))
FROM supplier_payments sp
WHERE sp.payment_method NOT IN ('Cash','Card','BankTransfer','Other','External') OR CAST(sp.amount AS REAL)<=0.004;");

                // The inner joins mean only payments whose session and purchase rows exist are
                // examined. Such a payment is listed when its session is not posted, or when the
                // purchase has no supplier (shown as -1) or a different supplier.
                AddIssues(connection, report, "SUPPLIER_SESSION_LINK", "Постачальники", true, @"
SELECT 'Supplier payment #' || sp.id,
       'payment supplier=' || sp.supplier_id || ', session supplier=' || COALESCE(p.supplier_id,-1)
FROM supplier_payments sp
JOIN purchase_sessions ps ON ps.id=sp.purchase_session_id
JOIN purchases p ON p.id=ps.purchase_id
WHERE sp.purchase_session_id IS NOT NULL AND (ps.status<>'Posted' OR p.supplier_id IS NULL OR p.supplier_id<>sp.supplier_id);");

                // Underpayment is allowed; only paying more than the session total by over 0.011
                // is listed.
                AddIssues(connection, report, "SUPPLIER_SESSION_OVERPAY", "Постачальники", true, @"
SELECT 'Purchase session #' || ps.id || ' ' || ps.number,
       'total=' || printf('%.2f',CAST(ps.total_cost AS REAL)) || ', paid=' || printf('%.2f',COALESCE(x.paid,0))
FROM purchase_sessions ps
LEFT JOIN (SELECT purchase_session_id,SUM(CAST(amount AS REAL)) paid FROM supplier_payments WHERE purchase_session_id IS NOT NULL GROUP BY purchase_session_id) x ON x.purchase_session_id=ps.id
WHERE ps.status='Posted' AND COALESCE(x.paid,0)>CAST(ps.total_cost AS REAL)+0.011;");

                // For each supplier, all payments, including those not tied to a session, are
                // compared with the cost of posted sessions only. For example, 1000.00 purchased
                // against 1000.02 paid is listed.
                AddIssues(connection, report, "SUPPLIER_OVERPAY", "Постачальники", true, @"
SELECT 'Supplier #' || s.id || ' ' || s.name,
       'purchases=' || printf('%.2f',COALESCE(p.total,0)) || ', paid=' || printf('%.2f',COALESCE(sp.paid,0))
FROM suppliers s
LEFT JOIN (SELECT p.supplier_id,SUM(CAST(ps.total_cost AS REAL)) total FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id WHERE ps.status='Posted' GROUP BY p.supplier_id) p ON p.supplier_id=s.id
LEFT JOIN (SELECT supplier_id,SUM(CAST(amount AS REAL)) paid FROM supplier_payments GROUP BY supplier_id) sp ON sp.supplier_id=s.id
WHERE COALESCE(sp.paid,0)>COALESCE(p.total,0)+0.011;");

                // A Cash payment must point to an existing CashOut movement for the same supplier,
                // with the negated amount, that references this payment back; a payment of 200.00
                // needs a movement of -200.00. Non-cash payments must have no movement at all.
                AddIssues(connection, report, "SUPPLIER_CASH_LINK", "Каса ↔ постачальники", true, @"
SELECT 'Supplier payment #' || sp.id,
       'method=' || sp.payment_method || ', movement=' || COALESCE(CAST(sp.cash_movement_id AS TEXT),'NULL')
FROM supplier_payments sp
LEFT JOIN cash_movements cm ON cm.id=sp.cash_movement_id
WHERE (sp.payment_method='Cash' AND (sp.cash_movement_id IS NULL OR cm.id IS NULL OR cm.movement_type<>'CashOut' OR cm.supplier_id<>sp.supplier_id OR ABS(CAST(cm.amount AS REAL)+CAST(sp.amount AS REAL))>0.011 OR cm.reference_type<>'SupplierPayment' OR cm.reference_id<>sp.id))
   OR (sp.payment_method<>'Cash' AND sp.cash_movement_id IS NOT NULL);");

                // The inner join skips customers with no debt rows. A summed balance below -0.011,
                // such as -0.02, is listed.
                AddIssues(connection, report, "NEGATIVE_CUSTOMER_DEBT", "Борги клієнтів", true, @"
SELECT 'Customer #' || c.id || ' ' || c.name,
       'balance=' || printf('%.2f',COALESCE(x.balance,0))
FROM customers c
JOIN (SELECT customer_id,SUM(CAST(amount AS REAL)) balance FROM customer_debt_transactions GROUP BY customer_id) x ON x.customer_id=c.id
WHERE x.balance < -0.011;");

                // At most one shift per cash register may be Open; the details give the actual
                // count.
                AddIssues(connection, report, "MULTIPLE_OPEN_SHIFTS", "Каса", true, @"
SELECT 'Cash register #' || cash_register_id,
       'open shifts=' || COUNT(*)
FROM cash_shifts WHERE status='Open'
GROUP BY cash_register_id HAVING COUNT(*)>1;");
            }

            // The file is written only after the connection is closed. CheckDatabase defaults
            // saveTextReport to false, while CheckWorkingDatabase defaults it to true.
            if (saveTextReport) report.ReportPath = SaveReport(report);
            return report;
        }

        /// <summary>
        /// Every call passes critical as true, so CriticalCount equals the issue count. When the
        /// cap is already reached the query is not run, and reading stops mid-result once the cap
        /// fills.
        /// </summary>
        private static void AddIssues(SqliteConnection connection, BusinessLogicAuditReport report, string code, string area, bool critical, string sql)
        {
            if (report.Issues.Count >= MaxIssues) return;
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    // A NULL label, for example one built from a NULL number, becomes a dash.
                    // Values are converted with the invariant culture, so numbers do not take the
                    // machine's decimal separator.
                    while (reader.Read() && report.Issues.Count < MaxIssues)
                        report.Issues.Add(new BusinessLogicAuditIssue
                        {
                            Code = code,
                            Area = area,
                            Entity = reader.IsDBNull(0) ? "—" : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture),
                            Details = reader.FieldCount < 2 || reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture),
                            IsCritical = critical
                        });
                }
            }
        }

        /// <summary>
        /// The file name takes its own DateTime.Now, separate from CheckedAt and only to the
        /// second. Two saves within the same second write to the same path, and the later one
        /// overwrites the earlier.
        /// </summary>
        private static string SaveReport(BusinessLogicAuditReport report)
        {
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            string path = Path.Combine(AppPaths.ExportDirectory, "business-logic-audit-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            var sb = new StringBuilder();
            sb.AppendLine("NorvaFen Business Logic Audit");
            sb.AppendLine("Checked: " + report.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(report.ToDisplayText());
            sb.AppendLine();
            foreach (var issue in report.Issues) sb.AppendLine(issue.ToString());
            // Reaching the cap means the issue list was cut short, so a warning line is appended.
            if (report.Issues.Count >= MaxIssues) sb.AppendLine("[WARN] Ліміт відображення досягнуто; у базі можуть бути додаткові аномалії.");
            // UTF8Encoding(false) writes the Cyrillic text as UTF-8 with no byte-order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            return path;
        }
    }

    /// <summary>
    /// Holds one anomaly row; Entity and Details carry the query's two columns as text.
    /// </summary>
    public sealed class BusinessLogicAuditIssue
    {
        public string Code { get; set; }
        public string Area { get; set; }
        public string Entity { get; set; }
        public string Details { get; set; }
        public bool IsCritical { get; set; }
        /// <summary>
        /// Produces text such as [CRITICAL] SALE_TOTAL · Продажі · Sale #5 S-5 · header=10.00,
        /// items=9.00.
        /// </summary>
        public override string ToString() { return (IsCritical ? "[CRITICAL] " : "[WARN] ") + Code + " · " + Area + " · " + Entity + " · " + Details; }
    }

    /// <summary>
    /// Issues is created in the constructor and only its contents change afterward, so IsClean and
    /// CriticalCount read it without null checks. CriticalCount is recounted on every access.
    /// </summary>
    public sealed class BusinessLogicAuditReport
    {
        public DateTime CheckedAt { get; set; }
        public List<BusinessLogicAuditIssue> Issues { get; private set; }
        public int CriticalCount { get { int n = 0; foreach (var i in Issues) if (i.IsCritical) n++; return n; } }
        public bool IsClean { get { return Issues.Count == 0; } }
        public string ReportPath { get; set; }
        public BusinessLogicAuditReport() { Issues = new List<BusinessLogicAuditIssue>(); }
        public string ToDisplayText() { return IsClean ? "Бізнес-логіка: аномалій не знайдено." : "Знайдено аномалій: " + Issues.Count + ", критичних: " + CriticalCount + "."; }
    }
}
