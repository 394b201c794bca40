/*
 * Reads and writes suppliers, their posted purchase sessions and their payments in a SQLite
 * database. Each public method opens its own connection through Database, and each write runs
 * inside a write transaction. Save, AddPayment and any SetActive call that changes state add an
 * audit_log row through AddAudit on that same transaction. Commit comes last, so an exception
 * thrown earlier leaves no partial rows. Money is written as invariant-culture text and read back
 * through Dec, which accepts text or numeric cells. A cash payment links three rows: a cash
 * movement, the supplier payment, and a back-reference from the movement to the payment.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorvaFen.Data
{
    public sealed class SupplierRepository
    {
        /// <summary>
        /// Each row carries three values computed per supplier. The first is the total cost of its
        /// Posted sessions. The second is the sum of all its payments, whether or not they are tied
        /// to a session. The third is the latest posted_at, or created_at when that is NULL; it is
        /// NULL when the supplier has no Posted session.
        /// </summary>
        public List<Supplier> GetAll(bool activeOnly = true)
        {
            var result = new List<Supplier>();
            using var c = Database.OpenConnection();
            using var cmd = c.CreateCommand();
            cmd.CommandText = @"
SELECT s.id,s.name,COALESCE(s.phone,''),COALESCE(s.email,''),COALESCE(s.address,''),COALESCE(s.tax_id,''),COALESCE(s.comment,''),s.is_active,s.created_at,s.updated_at,
       COALESCE((SELECT SUM(CAST(ps.total_cost AS REAL)) FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id WHERE p.supplier_id=s.id AND ps.status='Posted'),0),
       COALESCE((SELECT SUM(CAST(sp.amount AS REAL)) FROM supplier_payments sp WHERE sp.supplier_id=s.id),0),
       (SELECT MAX(COALESCE(ps.posted_at,ps.created_at)) FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id WHERE p.supplier_id=s.id AND ps.status='Posted')
FROM suppliers s
WHERE (@activeOnly=0 OR s.is_active=1)
ORDER BY s.name COLLATE NOCASE;";
            // With activeOnly false the parameter is 0, so the WHERE clause passes every row,
            // hidden suppliers included.
            cmd.Parameters.AddWithValue("@activeOnly", activeOnly ? 1 : 0);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(ReadSupplier(r));
            return result;
        }

        public Supplier GetById(long id)
        {
            // Loads every supplier, inactive ones included, with all aggregates, then scans the
            // list for the id. It returns null when nothing matches.
            foreach (var s in GetAll(false)) if (s.Id == id) return s;
            return null;
        }

        public long Save(Supplier supplier, long userId)
        {
            if (supplier == null) throw new ArgumentNullException(nameof(supplier));
            // The trimmed name is written back to the caller's object before the length check, so
            // a name made only of spaces is rejected.
            supplier.Name = (supplier.Name ?? string.Empty).Trim();
            if (supplier.Name.Length == 0) throw new InvalidOperationException("Вкажіть назву постачальника.");
            using var c = Database.OpenConnection();
            using var tx = Database.BeginWriteTransaction(c);
            // The round-trip "o" UTC string is reused for created_at, updated_at and the audit
            // row, so all three match exactly.
            var now = DateTime.UtcNow.ToString("o");
            var id = supplier.Id;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // An id of zero or less means a new row. Both statements end with a SELECT, so
                // ExecuteScalar returns a row id in either case; the UPDATE branch echoes the id
                // passed in.
                if (id <= 0)
                {
                    cmd.CommandText = "INSERT INTO suppliers(name,phone,email,address,tax_id,comment,is_active,created_at,updated_at) VALUES(@n,@p,@e,@a,@t,@c,@active,@now,@now); SELECT last_insert_rowid();";
                }
                else
                {
                    cmd.CommandText = "UPDATE suppliers SET name=@n,phone=@p,email=@e,address=@a,tax_id=@t,comment=@c,is_active=@active,updated_at=@now WHERE id=@id; SELECT @id;";
                    cmd.Parameters.AddWithValue("@id", id);
                }
                cmd.Parameters.AddWithValue("@active", supplier.IsActive ? 1 : 0);
                cmd.Parameters.AddWithValue("@n", supplier.Name);
                // Db turns blank optional fields into NULL; GetAll turns them back into empty
                // strings with COALESCE.
                cmd.Parameters.AddWithValue("@p", Db(supplier.Phone));
                cmd.Parameters.AddWithValue("@e", Db(supplier.Email));
                cmd.Parameters.AddWithValue("@a", Db(supplier.Address));
                cmd.Parameters.AddWithValue("@t", Db(supplier.TaxId));
                cmd.Parameters.AddWithValue("@c", Db(supplier.Comment));
                cmd.Parameters.AddWithValue("@now", now);
                id = Convert.ToInt64(cmd.ExecuteScalar());
            }
            // supplier.Id still holds the value passed in, because it is only assigned below, so
            // it still tells a create from an update.
            AddAudit(c, tx, userId, supplier.Id <= 0 ? "SUPPLIER_CREATED" : "SUPPLIER_UPDATED", "Supplier", id, supplier.Name, now);
            tx.Commit();
            supplier.Id = id; return id;
        }

        public void SetActive(long supplierId, bool active, long userId)
        {
            using var c=Database.OpenConnection(); using var tx=Database.BeginWriteTransaction(c);
            string name; bool current;
            // Reads the name for the audit text and the current flag. An unknown id throws before
            // any write, and the uncommitted transaction is discarded.
            using(var q=c.CreateCommand()){ q.Transaction=tx; q.CommandText="\nSELECT s.name,s.is_active FROM suppliers s WHERE s.id=@id;"; q.Parameters.AddWithValue("@id",supplierId); using var r=q.ExecuteReader(); if(!r.Read()) throw new InvalidOperationException("Постачальника не знайдено."); name=r.GetString(0); current=r.GetInt32(1)!=0; }
            // When the flag already matches, nothing is written and no audit row is added.
            if(current==active){tx.Commit(); return;}
            var now=DateTime.UtcNow.ToString("o");
            // Exactly one row must change; any other count throws before the audit row is written.
            using(var u=c.CreateCommand()){u.Transaction=tx;u.CommandText="UPDATE suppliers SET is_active=@active,updated_at=@now WHERE id=@id;";u.Parameters.AddWithValue("@active",active?1:0);u.Parameters.AddWithValue("@now",now);u.Parameters.AddWithValue("@id",supplierId);if(u.ExecuteNonQuery()!=1) throw new InvalidOperationException("Не вдалося змінити стан постачальника.");}
            AddAudit(c,tx,userId,active?"SUPPLIER_RESTORED":"SUPPLIER_HIDDEN","Supplier",supplierId,name,now);
            tx.Commit();
        }

        /// <summary>
        /// Newest payments come first by id, capped at limit. The LEFT JOINs keep payments with no
        /// session or no user, and those fields come back as empty strings. CreatedAt is converted
        /// to local time.
        /// </summary>
        public List<SupplierPayment> GetPayments(long supplierId, int limit = 500)
        {
            var result = new List<SupplierPayment>();
            using var c = Database.OpenConnection();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT sp.id,sp.supplier_id,s.name,sp.purchase_session_id,COALESCE(ps.number,''),sp.amount,sp.payment_method,sp.cash_movement_id,COALESCE(sp.comment,''),COALESCE(u.display_name,''),sp.created_at FROM supplier_payments sp JOIN suppliers s ON s.id=sp.supplier_id LEFT JOIN purchase_sessions ps ON ps.id=sp.purchase_session_id LEFT JOIN users u ON u.id=sp.user_id WHERE sp.supplier_id=@id ORDER BY sp.id DESC LIMIT @limit;";
            cmd.Parameters.AddWithValue("@id", supplierId);
            cmd.Parameters.AddWithValue("@limit", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(new SupplierPayment { Id = r.GetInt64(0), SupplierId = r.GetInt64(1), SupplierName = r.GetString(2), PurchaseSessionId = r.IsDBNull(3) ? (long?)null : r.GetInt64(3), SessionNumber = r.GetString(4), Amount = Dec(r.GetValue(5)), PaymentMethod = r.GetString(6), CashMovementId = r.IsDBNull(7) ? (long?)null : r.GetInt64(7), Comment = r.GetString(8), UserName = r.GetString(9), CreatedAt = DateTime.Parse(r.GetString(10)).ToLocalTime() });
            return result;
        }

        /// <summary>
        /// Lists only Posted sessions, newest first. Paid counts only payments tied to that
        /// session, so payments made without a session are missing here but included in GetAll's
        /// PaidAmount. Date is parsed as stored, with no conversion to local time.
        /// </summary>
        public List<SupplierPurchaseRow> GetPurchases(long supplierId, int limit = 500)
        {
            var result = new List<SupplierPurchaseRow>();
            using var c = Database.OpenConnection();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT p.id,p.number,ps.id,ps.number,ps.session_date,ps.total_cost,COALESCE((SELECT SUM(CAST(sp.amount AS REAL)) FROM supplier_payments sp WHERE sp.purchase_session_id=ps.id),0),COALESCE(p.document_number,'') FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id WHERE p.supplier_id=@id AND ps.status='Posted' ORDER BY ps.id DESC LIMIT @limit;";
            cmd.Parameters.AddWithValue("@id", supplierId);
            cmd.Parameters.AddWithValue("@limit", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(new SupplierPurchaseRow { PurchaseId = r.GetInt64(0), PurchaseNumber = r.GetString(1), SessionId = r.GetInt64(2), SessionNumber = r.GetString(3), Date = DateTime.Parse(r.GetString(4)), Amount = Dec(r.GetValue(5)), Paid = Dec(r.GetValue(6)), DocumentNumber = r.GetString(7) });
            return result;
        }

        public long AddPayment(long supplierId, decimal amount, string method, string comment, long userId, long cashRegisterId = 1, long? purchaseSessionId = null)
        {
            // The sign is dropped before rounding to cents with banker's rounding. For example,
            // -12.345 becomes 12.34, and 0.004 becomes 0.00, which the next line rejects.
            amount=Math.Round(Math.Abs(amount),2);
            if(amount<=0m) throw new InvalidOperationException("Сума платежу повинна бути більшою за нуль.");
            // A blank method becomes "Other" before it is normalized.
            method=string.IsNullOrWhiteSpace(method)?"Other":method;
            using var c=Database.OpenConnection(); using var tx=Database.BeginWriteTransaction(c);
            method=SupplierPaymentRules.NormalizeMethod(method);
            // Validation runs on the open write transaction, before any insert.
            SupplierPaymentRules.ValidatePayment(c,tx,supplierId,amount,method,purchaseSessionId,null);
            var now=DateTime.UtcNow.ToString("o"); long? cash=null;
            // Only the exact normalized value "Cash" touches the cash register; every other method
            // writes just the payment row.
            if(method=="Cash"){
            // Uses the newest open shift of the given register. With no open shift the payment is
            // refused.
            long shift;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT id FROM cash_shifts WHERE cash_register_id=@r AND status='Open' ORDER BY id DESC LIMIT 1;";q.Parameters.AddWithValue("@r",cashRegisterId);var v=q.ExecuteScalar();if(v==null||v==DBNull.Value)throw new InvalidOperationException("Для оплати постачальнику готівкою спочатку відкрийте касову зміну.");shift=Convert.ToInt64(v);}
            // Available cash is the opening balance plus the signed sum of the shift's movements.
            // Cash outflows are stored as negative amounts, as below, so they lower this figure.
            decimal cashAvailable;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT opening_balance + COALESCE((SELECT SUM(CAST(amount AS REAL)) FROM cash_movements WHERE cash_shift_id=@s),0) FROM cash_shifts WHERE id=@s;";q.Parameters.AddWithValue("@s",shift);cashAvailable=Dec(q.ExecuteScalar());}
            // The 0.004 tolerance absorbs REAL-sum drift. With 99.997 available, a payment of
            // 100.00 passes (100.001 is not below 100.00), but with 99.99 it fails.
            if(cashAvailable+0.004m<amount)throw new InvalidOperationException("У касі недостатньо готівки для такого платежу постачальнику.");
            // The amount is stored as negative invariant text, such as "-150.00". reference_id
            // stays NULL because the payment id does not exist yet.
            using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO cash_movements(cash_shift_id,cash_register_id,movement_type,amount,reference_type,reference_id,comment,user_id,created_at,supplier_id) VALUES(@s,@r,'CashOut',@a,'SupplierPayment',NULL,@c,@u,@now,@supplier); SELECT last_insert_rowid();";q.Parameters.AddWithValue("@s",shift);q.Parameters.AddWithValue("@r",cashRegisterId);q.Parameters.AddWithValue("@a",(-amount).ToString(CultureInfo.InvariantCulture));q.Parameters.AddWithValue("@c",Db(comment));q.Parameters.AddWithValue("@u",userId);q.Parameters.AddWithValue("@now",now);q.Parameters.AddWithValue("@supplier",supplierId);cash=Convert.ToInt64(q.ExecuteScalar());}
            }
            long paymentId;
            // A missing session or cash movement is stored as NULL.
            using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="INSERT INTO supplier_payments(supplier_id,purchase_session_id,amount,payment_method,cash_movement_id,comment,user_id,created_at) VALUES(@s,@ps,@a,@m,@cm,@c,@u,@now); SELECT last_insert_rowid();";q.Parameters.AddWithValue("@s",supplierId);q.Parameters.AddWithValue("@ps",purchaseSessionId.HasValue?purchaseSessionId.Value:(object)DBNull.Value);q.Parameters.AddWithValue("@a",amount.ToString(CultureInfo.InvariantCulture));q.Parameters.AddWithValue("@m",method);q.Parameters.AddWithValue("@cm",cash.HasValue?cash.Value:(object)DBNull.Value);q.Parameters.AddWithValue("@c",Db(comment));q.Parameters.AddWithValue("@u",userId);q.Parameters.AddWithValue("@now",now);paymentId=Convert.ToInt64(q.ExecuteScalar());}
            // Completes the link in the other direction, so the cash movement points back to the
            // payment that caused it.
            if(cash.HasValue){using var q=c.CreateCommand();q.Transaction=tx;q.CommandText="UPDATE cash_movements SET reference_id=@p WHERE id=@id;";q.Parameters.AddWithValue("@p",paymentId);q.Parameters.AddWithValue("@id",cash.Value);q.ExecuteNonQuery();}
            // N2 formats with the current culture, so separators in the audit text depend on the
            // machine.
            AddAudit(c,tx,userId,"SUPPLIER_PAYMENT","Supplier",supplierId,amount.ToString("N2")+" грн; "+method+(string.IsNullOrWhiteSpace(comment)?string.Empty:"; "+comment),now);
            // Runs last, before commit. If it throws, every row written above is left uncommitted.
            TransactionIntegrity.EnsureSupplierPayment(c, tx, paymentId, supplierId, amount, method, cash);
            tx.Commit(); return paymentId;
        }

        /// <summary>
        /// Column indexes must follow the SELECT in GetAll; indexes 10 to 12 are the computed
        /// totals. CreatedAt and UpdatedAt stay as parsed, while LastPurchaseAt is converted to
        /// local time.
        /// </summary>
        private static Supplier ReadSupplier(SqliteDataReader r) => new Supplier
        {
            Id = r.GetInt64(0), Name = r.GetString(1), Phone = r.GetString(2), Email = r.GetString(3), Address = r.GetString(4), TaxId = r.GetString(5), Comment = r.GetString(6),
            IsActive = r.GetInt32(7) != 0,
            CreatedAt = DateTime.Parse(r.GetString(8)), UpdatedAt = DateTime.Parse(r.GetString(9)),
            TotalPurchases = Dec(r.GetValue(10)), PaidAmount = Dec(r.GetValue(11)),
            LastPurchaseAt = r.IsDBNull(12) ? (DateTime?)null : DateTime.Parse(r.GetString(12)).ToLocalTime()
        };
        /// <summary>
        /// Blank or whitespace-only text becomes DBNull; anything else is stored trimmed.
        /// </summary>
        private static object Db(string s) => string.IsNullOrWhiteSpace(s) ? (object)DBNull.Value : s.Trim();
        /// <summary>
        /// Null or DBNull gives 0. Otherwise the value is rendered as invariant text and parsed, so
        /// both "150.00" and a REAL such as 12.5 work; Convert.ToDecimal is used only when that
        /// parse fails.
        /// </summary>
        private static decimal Dec(object v) { if (v == null || v == DBNull.Value) return 0m; if (!decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) return Convert.ToDecimal(v, CultureInfo.InvariantCulture); return d; }
        /// <summary>
        /// Uses the caller's connection and transaction, so the audit row commits or rolls back
        /// together with the change it records. Blank details are stored as NULL.
        /// </summary>
        private static void AddAudit(SqliteConnection c, SqliteTransaction tx, long userId, string action, string type, long id, string details, string now)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,@a,@t,@id,@d,@now);";
            cmd.Parameters.AddWithValue("@u", userId);
            cmd.Parameters.AddWithValue("@a", action);
            cmd.Parameters.AddWithValue("@t", type);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@d", Db(details));
            cmd.Parameters.AddWithValue("@now", now);
            cmd.ExecuteNonQuery();
        }
    }
}
