/*
 * Builds reporting data from the SQLite store: sales summaries, per-product, per-category and
 * per-user sales, purchases, write-offs, cash movements, dormant stock, price history, supplier
 * debts and reconciliation shortages. Each public method opens its own connection through
 * Database.OpenConnection, runs one SQL statement, and maps rows into model objects. Local date
 * bounds become UTC round-trip strings through ToUtc and form a half-open range, from inclusive
 * and to exclusive. Row limits go through ClampLimit. Numbers pass through ToDecimal and stored
 * timestamps through ParseDate. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data {
    /// <summary>
    /// Holds no fields. Every query works on a fresh connection that is disposed before the method
    /// returns, so instances can be shared freely.
    /// </summary>
    public sealed class ReportRepository
    {
        /// <summary>
        /// Returns one summary row for posted sales and posted returns created inside the range.
        /// Cost and payment totals count only documents in that same range.
        /// </summary>
        public ReportSummary GetSummary(DateTime fromLocal, DateTime toLocalExclusive) {
            // Both bounds are converted once and bound as text. The filters compare them with
            // stored created_at values, so time order depends on stored timestamps using the same
            // UTC round-trip format.
            string from = ToUtc(fromLocal), to = ToUtc(toLocalExclusive);
            using(SqliteConnection c=Database.OpenConnection()){
                using(SqliteCommand cmd=c.CreateCommand()){
                    // Each aggregate CTE yields exactly one row, and the final CROSS JOIN combines
                    // them into a single row. The payment columns are net figures: for example,
                    // Cash sale payments of 500 and Cash return payments of 120 give 380. A
                    // payment type with no rows falls back to 0 through COALESCE.
                    cmd.CommandText=@"
WITH sale_base AS (
    SELECT id,total_amount
    FROM sales
    WHERE status='Posted' AND created_at>=@from AND created_at<@to
), return_base AS (
    SELECT id,total_amount
    FROM sale_returns
    WHERE status='Posted' AND created_at>=@from AND created_at<@to
), sale_agg AS (
    SELECT COUNT(*) AS receipt_count, COALESCE(SUM(CAST(total_amount AS REAL)),0) AS gross_sales
    FROM sale_base
), return_agg AS (
    SELECT COUNT(*) AS return_count, COALESCE(SUM(CAST(total_amount AS REAL)),0) AS returns
    FROM return_base
), sale_cost AS (
    SELECT COALESCE(SUM(CAST(si.unit_cost AS REAL)*CAST(si.quantity AS REAL)),0) AS amount
    FROM sale_items si INNER JOIN sale_base s ON s.id=si.sale_id
), return_cost AS (
    SELECT COALESCE(SUM(CAST(ri.unit_cost AS REAL)*CAST(ri.quantity AS REAL)),0) AS amount
    FROM sale_return_items ri INNER JOIN return_base r ON r.id=ri.return_id
), sale_pay AS (
    SELECT p.payment_type, SUM(CAST(p.amount AS REAL)) AS amount
    FROM payments p INNER JOIN sale_base s ON s.id=p.sale_id
    GROUP BY p.payment_type
), return_pay AS (
    SELECT p.payment_type, SUM(CAST(p.amount AS REAL)) AS amount
    FROM sale_return_payments p INNER JOIN return_base r ON r.id=p.return_id
    GROUP BY p.payment_type
)
SELECT sa.receipt_count,ra.return_count,sa.gross_sales,ra.returns,sc.amount,rc.amount,
       COALESCE((SELECT amount FROM sale_pay WHERE payment_type='Cash'),0)-COALESCE((SELECT amount FROM return_pay WHERE payment_type='Cash'),0),
       COALESCE((SELECT amount FROM sale_pay WHERE payment_type='Card'),0)-COALESCE((SELECT amount FROM return_pay WHERE payment_type='Card'),0),
       COALESCE((SELECT amount FROM sale_pay WHERE payment_type='Debt'),0)-COALESCE((SELECT amount FROM return_pay WHERE payment_type='Debt'),0)
FROM sale_agg sa CROSS JOIN return_agg ra CROSS JOIN sale_cost sc CROSS JOIN return_cost rc;";
                    cmd.Parameters.AddWithValue("@from",from);cmd.Parameters.AddWithValue("@to",to);
                    using(SqliteDataReader r=cmd.ExecuteReader()){
                        // Because the cross join of one-row aggregates always yields a row, this
                        // empty-summary branch only guards against an unexpected empty result.
                        if(!r.Read())return new ReportSummary();
                        // Column positions must match the SELECT order above: counts at 0–1, gross
                        // and returns at 2–3, costs at 4–5, and Cash, Card and Debt nets at 6–8.
                        return new ReportSummary{ReceiptCount=Convert.ToInt32(r.GetValue(0)),ReturnCount=Convert.ToInt32(r.GetValue(1)),GrossSales=ToDecimal(r.GetValue(2)),Returns=ToDecimal(r.GetValue(3)),CostOfGoods=ToDecimal(r.GetValue(4)),ReturnedCost=ToDecimal(r.GetValue(5)),CashSales=ToDecimal(r.GetValue(6)),CardSales=ToDecimal(r.GetValue(7)),DebtSales=ToDecimal(r.GetValue(8))};
                    }
                }
            }
        }
        /// <summary>
        /// Lists products with their sold and returned quantities, amounts and net cost for the
        /// range, ordered by net amount from highest to lowest.
        /// </summary>
        public List<ProductSalesReportRow> GetProductSales(DateTime fromLocal,DateTime toLocalExclusive,int limit=5000){
            var list=new List<ProductSalesReportRow>();using(SqliteConnection c=Database.OpenConnection()){using(SqliteCommand cmd=c.CreateCommand()){
// The keys CTE unions product ids from both sides, so a product that was only returned in the
// range still gets a row. MAX picks one sku and name per product when line snapshots differ. The
// name falls back from the sold snapshot to the returned snapshot and then to the current product
// name.
cmd.CommandText=@"
WITH sold AS (
 SELECT si.product_id, MAX(COALESCE(si.sku,'')) sku, MAX(si.product_name) name,
        SUM(CAST(si.quantity AS REAL)) qty, SUM(CAST(si.line_total AS REAL)) amount,
        SUM(CAST(si.unit_cost AS REAL)*CAST(si.quantity AS REAL)) cost
 FROM sale_items si JOIN sales s ON s.id=si.sale_id
 WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to GROUP BY si.product_id
), returned AS (
 SELECT ri.product_id, MAX(COALESCE(ri.sku,'')) sku, MAX(ri.product_name) name,
        SUM(CAST(ri.quantity AS REAL)) qty, SUM(CAST(ri.line_total AS REAL)) amount,
        SUM(CAST(ri.unit_cost AS REAL)*CAST(ri.quantity AS REAL)) cost
 FROM sale_return_items ri JOIN sale_returns sr ON sr.id=ri.return_id
 WHERE sr.status='Posted' AND sr.created_at>=@from AND sr.created_at<@to GROUP BY ri.product_id
), keys AS (SELECT product_id FROM sold UNION SELECT product_id FROM returned)
SELECT keys.product_id,COALESCE(sold.sku,returned.sku,''),COALESCE(sold.name,returned.name,p.name,''),
       COALESCE(sold.qty,0),COALESCE(returned.qty,0),COALESCE(sold.amount,0),COALESCE(returned.amount,0),
       COALESCE(sold.cost,0)-COALESCE(returned.cost,0)
FROM keys LEFT JOIN sold ON sold.product_id=keys.product_id LEFT JOIN returned ON returned.product_id=keys.product_id
LEFT JOIN products p ON p.id=keys.product_id
ORDER BY (COALESCE(sold.amount,0)-COALESCE(returned.amount,0)) DESC LIMIT @limit;";
// Column 7 is the net cost, sold cost minus returned cost, and it can be negative when returns
// outweigh sales.
DateParams(cmd,fromLocal,toLocalExclusive);cmd.Parameters.AddWithValue("@limit",ClampLimit(limit));using(SqliteDataReader r=cmd.ExecuteReader()){while(r.Read())list.Add(new ProductSalesReportRow{ProductId=r.GetInt64(0),Sku=r.GetString(1),ProductName=r.GetString(2),SoldQuantity=ToDecimal(r.GetValue(3)),ReturnedQuantity=ToDecimal(r.GetValue(4)),SalesAmount=ToDecimal(r.GetValue(5)),ReturnAmount=ToDecimal(r.GetValue(6)),NetCost=ToDecimal(r.GetValue(7))});}}}return list;
        }
        /// <summary>
        /// Same shape as the product report, but the grouping key is the category name instead of
        /// an id.
        /// </summary>
        public List<CategorySalesReportRow> GetCategorySales(DateTime fromLocal,DateTime toLocalExclusive,int limit=1000){
            var list=new List<CategorySalesReportRow>();using(SqliteConnection c=Database.OpenConnection()){using(SqliteCommand cmd=c.CreateCommand()){
// Grouping is by name, so two categories that share a name are merged. Lines whose product or
// category no longer resolves are collected under the fixed fallback label. Sold and returned rows
// are matched on that same text key.
cmd.CommandText=@"
WITH sold AS (
 SELECT COALESCE(pc.name,'Без категорії') category,
        SUM(CAST(si.quantity AS REAL)) qty,
        SUM(CAST(si.line_total AS REAL)) amount,
        SUM(CAST(si.unit_cost AS REAL)*CAST(si.quantity AS REAL)) cost
 FROM sale_items si JOIN sales s ON s.id=si.sale_id
 LEFT JOIN products p ON p.id=si.product_id LEFT JOIN product_categories pc ON pc.id=p.category_id
 WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to
 GROUP BY COALESCE(pc.name,'Без категорії')
), returned AS (
 SELECT COALESCE(pc.name,'Без категорії') category,
        SUM(CAST(ri.quantity AS REAL)) qty,
        SUM(CAST(ri.line_total AS REAL)) amount,
        SUM(CAST(ri.unit_cost AS REAL)*CAST(ri.quantity AS REAL)) cost
 FROM sale_return_items ri JOIN sale_returns sr ON sr.id=ri.return_id
 LEFT JOIN products p ON p.id=ri.product_id LEFT JOIN product_categories pc ON pc.id=p.category_id
 WHERE sr.status='Posted' AND sr.created_at>=@from AND sr.created_at<@to
 GROUP BY COALESCE(pc.name,'Без категорії')
), keys AS (SELECT category FROM sold UNION SELECT category FROM returned)
SELECT keys.category,COALESCE(sold.qty,0),COALESCE(returned.qty,0),COALESCE(sold.amount,0),COALESCE(returned.amount,0),
       COALESCE(sold.cost,0)-COALESCE(returned.cost,0)
FROM keys LEFT JOIN sold ON sold.category=keys.category LEFT JOIN returned ON returned.category=keys.category
ORDER BY (COALESCE(sold.amount,0)-COALESCE(returned.amount,0)) DESC LIMIT @limit;";
// Category name comes from column 0. The remaining columns follow the same order as the product
// report, without id, sku and name.
DateParams(cmd,fromLocal,toLocalExclusive);cmd.Parameters.AddWithValue("@limit",ClampLimit(limit));using(SqliteDataReader r=cmd.ExecuteReader()){while(r.Read())list.Add(new CategorySalesReportRow{CategoryName=r.GetString(0),SoldQuantity=ToDecimal(r.GetValue(1)),ReturnedQuantity=ToDecimal(r.GetValue(2)),SalesAmount=ToDecimal(r.GetValue(3)),ReturnAmount=ToDecimal(r.GetValue(4)),NetCost=ToDecimal(r.GetValue(5))});}}}return list;
        }
        /// <summary>
        /// Builds per-user totals. A return is credited to the user who created the original sale,
        /// not to whoever posted the return.
        /// </summary>
        public List<UserSalesReportRow> GetUserSales(DateTime fromLocal,DateTime toLocalExclusive,int limit=1000){
            var list=new List<UserSalesReportRow>();using(SqliteConnection c=Database.OpenConnection()){using(SqliteCommand cmd=c.CreateCommand()){
// A null creator is replaced with -1 so it can be grouped, unioned and joined like a real id; the
// final CASE turns it back into NULL. Cost is summed per sale in sale_cost before joining, so
// COUNT(*) counts receipts rather than item lines, and total_amount is added once per sale. For
// example, a 3-line receipt counts as 1 and its total is added once.
cmd.CommandText=@"
WITH sale_base AS (
 SELECT s.id,COALESCE(s.created_by,-1) user_key,s.total_amount
 FROM sales s
 WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to
), sale_cost AS (
 SELECT si.sale_id,SUM(CAST(si.unit_cost AS REAL)*CAST(si.quantity AS REAL)) cost
 FROM sale_items si INNER JOIN sale_base sb ON sb.id=si.sale_id
 GROUP BY si.sale_id
), sold AS (
 SELECT sb.user_key,COUNT(*) receipts,SUM(CAST(sb.total_amount AS REAL)) gross_sales,
        SUM(COALESCE(sc.cost,0)) cost
 FROM sale_base sb LEFT JOIN sale_cost sc ON sc.sale_id=sb.id
 GROUP BY sb.user_key
), return_base AS (
 SELECT sr.id,COALESCE(s.created_by,-1) user_key,sr.total_amount
 FROM sale_returns sr JOIN sales s ON s.id=sr.sale_id
 WHERE sr.status='Posted' AND sr.created_at>=@from AND sr.created_at<@to
), return_cost AS (
 SELECT ri.return_id,SUM(CAST(ri.unit_cost AS REAL)*CAST(ri.quantity AS REAL)) cost
 FROM sale_return_items ri INNER JOIN return_base rb ON rb.id=ri.return_id
 GROUP BY ri.return_id
), returned AS (
 SELECT rb.user_key,SUM(CAST(rb.total_amount AS REAL)) returns,SUM(COALESCE(rc.cost,0)) returned_cost
 FROM return_base rb LEFT JOIN return_cost rc ON rc.return_id=rb.id
 GROUP BY rb.user_key
), keys AS (SELECT user_key FROM sold UNION SELECT user_key FROM returned)
SELECT CASE WHEN keys.user_key=-1 THEN NULL ELSE keys.user_key END,COALESCE(u.display_name,'Невідомий'),
       COALESCE(sold.receipts,0),COALESCE(sold.gross_sales,0),COALESCE(returned.returns,0),
       COALESCE(sold.cost,0)-COALESCE(returned.returned_cost,0)
FROM keys LEFT JOIN sold ON sold.user_key=keys.user_key LEFT JOIN returned ON returned.user_key=keys.user_key
LEFT JOIN users u ON u.id=keys.user_key
ORDER BY (COALESCE(sold.gross_sales,0)-COALESCE(returned.returns,0)) DESC LIMIT @limit;";
// A NULL id, from the -1 key, becomes a null UserId. The display name for that row comes from the
// SQL fallback.
DateParams(cmd,fromLocal,toLocalExclusive);cmd.Parameters.AddWithValue("@limit",ClampLimit(limit));using(SqliteDataReader r=cmd.ExecuteReader()){while(r.Read())list.Add(new UserSalesReportRow{UserId=r.IsDBNull(0)?(long?)null:r.GetInt64(0),UserName=r.GetString(1),ReceiptCount=Convert.ToInt32(r.GetValue(2)),GrossSales=ToDecimal(r.GetValue(3)),Returns=ToDecimal(r.GetValue(4)),NetCost=ToDecimal(r.GetValue(5))});}}}return list;
        }
        /// <summary>
        /// Lists posted purchase sessions whose activity time falls in the range, newest first,
        /// with the amount paid against each session.
        /// </summary>
        public List<PurchaseReportRow> GetPurchases(DateTime fromLocal,DateTime toLocalExclusive,int limit=5000){
            var list=new List<PurchaseReportRow>();using(SqliteConnection c=Database.OpenConnection()){using(SqliteCommand cmd=c.CreateCommand()){
// The activity time is posted_at, or created_at when posted_at is missing. LIMIT is applied inside
// selected_sessions, so payments are summed only for the sessions kept. The outer ORDER BY is
// repeated because the CTE's ordering does not carry through the joins. The inner join to
// purchases drops any session without a matching purchase. The supplier name falls back from the
// supplier record to the name stored on the purchase.
cmd.CommandText=@"
WITH selected_sessions AS (
 SELECT ps.id,ps.purchase_id,ps.number,COALESCE(ps.posted_at,ps.created_at) activity_at,
        ps.total_cost,ps.created_by
 FROM purchase_sessions ps
 WHERE ps.status='Posted' AND COALESCE(ps.posted_at,ps.created_at)>=@from AND COALESCE(ps.posted_at,ps.created_at)<@to
 ORDER BY activity_at DESC,ps.id DESC
 LIMIT @limit
), paid AS (
 SELECT sp.purchase_session_id,SUM(CAST(sp.amount AS REAL)) amount
 FROM supplier_payments sp INNER JOIN selected_sessions ss ON ss.id=sp.purchase_session_id
 GROUP BY sp.purchase_session_id
)
SELECT ss.id,ss.activity_at,ss.number,p.number,COALESCE(s.name,p.supplier_name,'Без постачальника'),
       ss.total_cost,COALESCE(paid.amount,0),COALESCE(u.display_name,'')
FROM selected_sessions ss JOIN purchases p ON p.id=ss.purchase_id
LEFT JOIN suppliers s ON s.id=p.supplier_id LEFT JOIN users u ON u.id=ss.created_by
LEFT JOIN paid ON paid.purchase_session_id=ss.id
ORDER BY ss.activity_at DESC,ss.id DESC;";
// ParseDate turns the stored activity text into local time. Column 3 is the purchase number, which
// is distinct from the session number in column 2.
DateParams(cmd,fromLocal,toLocalExclusive);cmd.Parameters.AddWithValue("@limit",ClampLimit(limit));using(SqliteDataReader r=cmd.ExecuteReader()){while(r.Read())list.Add(new PurchaseReportRow{SessionId=r.GetInt64(0),Date=ParseDate(r.GetString(1)),SessionNumber=r.GetString(2),PurchaseNumber=r.GetString(3),SupplierName=r.GetString(4),TotalCost=ToDecimal(r.GetValue(5)),PaidAmount=ToDecimal(r.GetValue(6)),UserName=r.GetString(7)});}}}return list;
        }
        /// <summary>
        /// Lists posted write-offs in the range, newest first. The date is posted_at, or created_at
        /// when posted_at is missing.
        /// </summary>
        public List<WriteOffReportRow> GetWriteOffs(DateTime fromLocal,DateTime toLocalExclusive,int limit=5000){
            var list=new List<WriteOffReportRow>();using(SqliteConnection c=Database.OpenConnection()){using(SqliteCommand cmd=c.CreateCommand()){
cmd.CommandText=@"
SELECT wo.id,COALESCE(wo.posted_at,wo.created_at),wo.number,wo.reason,COALESCE(wo.comment,''),wo.total_cost,COALESCE(u.display_name,'')
FROM write_offs wo LEFT JOIN users u ON u.id=wo.created_by
WHERE wo.status='Posted' AND COALESCE(wo.posted_at,wo.created_at)>=@from AND COALESCE(wo.posted_at,wo.created_at)<@to
ORDER BY COALESCE(wo.posted_at,wo.created_at) DESC,wo.id DESC LIMIT @limit;";
DateParams(cmd,fromLocal,toLocalExclusive);cmd.Parameters.AddWithValue("@limit",ClampLimit(limit));using(SqliteDataReader r=cmd.ExecuteReader()){while(r.Read())list.Add(new WriteOffReportRow{Id=r.GetInt64(0),Date=ParseDate(r.GetString(1)),Number=r.GetString(2),Reason=r.GetString(3),Comment=r.GetString(4),TotalCost=ToDecimal(r.GetValue(5)),UserName=r.GetString(6)});}}}return list;
        }
        /// <summary>
        /// Lists cash movements of every type in the range, newest first; unlike the document
        /// reports, there is no status filter.
        /// </summary>
        public List<CashMovementReportRow> GetCashMovements(DateTime fromLocal,DateTime toLocalExclusive,int limit=10000){
            var list=new List<CashMovementReportRow>();using(SqliteConnection c=Database.OpenConnection()){using(SqliteCommand cmd=c.CreateCommand()){
// The last column joins reference_type and reference_id into text. For example, a reference type
// of Sale with id 42 yields "Sale #42". With no id it yields only the type, and with neither it
// yields an empty string.
cmd.CommandText=@"
SELECT m.id,m.created_at,m.movement_type,m.amount,COALESCE(s.name,''),COALESCE(m.comment,''),COALESCE(u.display_name,''),
       COALESCE(m.reference_type,'') || CASE WHEN m.reference_id IS NULL THEN '' ELSE ' #' || CAST(m.reference_id AS TEXT) END
FROM cash_movements m LEFT JOIN users u ON u.id=m.user_id LEFT JOIN suppliers s ON s.id=m.supplier_id
WHERE m.created_at>=@from AND m.created_at<@to
ORDER BY m.created_at DESC,m.id DESC LIMIT @limit;";
// The raw movement_type is passed through CashTypeDisplay, so unknown codes show up unchanged.
DateParams(cmd,fromLocal,toLocalExclusive);cmd.Parameters.AddWithValue("@limit",ClampLimit(limit));using(SqliteDataReader r=cmd.ExecuteReader()){while(r.Read())list.Add(new CashMovementReportRow{Id=r.GetInt64(0),Date=ParseDate(r.GetString(1)),Type=CashTypeDisplay(r.GetString(2)),Amount=ToDecimal(r.GetValue(3)),SupplierName=r.GetString(4),Comment=r.GetString(5),UserName=r.GetString(6),Reference=r.GetString(7)});}}}return list;
        }
        /// <summary>
        /// Finds active products with a non-zero stock balance that have no posted sale, or none
        /// since a cutoff of asOfLocal's date minus minimumDays.
        /// </summary>
        public List<DormantProductReportRow> GetDormantProducts(DateTime asOfLocal,int minimumDays=30,int limit=5000){
            // A minimumDays value below 1 is raised to 1, so the cutoff is always at least one day
            // before the as-of date.
            if(minimumDays<1)minimumDays=1;var list=new List<DormantProductReportRow>();using(SqliteConnection c=Database.OpenConnection()){using(SqliteCommand cmd=c.CreateCommand()){
// The balance is the sum of all stock movements ever recorded, not a balance as of the given date.
// A negative balance also counts as non-zero. The ordering puts never-sold products first, then
// the oldest last sale, then the name case-insensitively.
cmd.CommandText=@"
WITH balance AS (
 SELECT p.id,COALESCE(SUM(CAST(sm.quantity AS REAL)),0) qty
 FROM products p LEFT JOIN stock_movements sm ON sm.product_id=p.id GROUP BY p.id
), last_sale AS (
 SELECT si.product_id,MAX(s.created_at) last_at FROM sale_items si JOIN sales s ON s.id=si.sale_id WHERE s.status='Posted' GROUP BY si.product_id
)
SELECT p.id,COALESCE(p.internal_code,''),p.name,COALESCE(pc.name,'Без категорії'),COALESCE(balance.qty,0),p.retail_price,last_sale.last_at
FROM products p LEFT JOIN product_categories pc ON pc.id=p.category_id
LEFT JOIN balance ON balance.id=p.id LEFT JOIN last_sale ON last_sale.product_id=p.id
WHERE p.is_active=1 AND COALESCE(balance.qty,0)<>0
  AND (last_sale.last_at IS NULL OR last_sale.last_at<@cutoff)
ORDER BY CASE WHEN last_sale.last_at IS NULL THEN 0 ELSE 1 END,last_sale.last_at ASC,p.name COLLATE NOCASE LIMIT @limit;";
// The cutoff is local midnight of the as-of date minus minimumDays, sent as UTC text. Days are
// counted between local calendar dates: a last sale nine days before the as-of date gives 9, and a
// later date is floored to 0. A product never sold gets 99999 so it reads as the longest idle.
DateTime cutoff=asOfLocal.Date.AddDays(-minimumDays);cmd.Parameters.AddWithValue("@cutoff",ToUtc(cutoff));cmd.Parameters.AddWithValue("@limit",ClampLimit(limit));using(SqliteDataReader r=cmd.ExecuteReader()){while(r.Read()){DateTime?lastSale=r.IsDBNull(6)?null:(DateTime?)ParseDate(r.GetString(6));list.Add(new DormantProductReportRow{ProductId=r.GetInt64(0),InternalCode=r.GetString(1),ProductName=r.GetString(2),CategoryName=r.GetString(3),StockQuantity=ToDecimal(r.GetValue(4)),RetailPrice=ToDecimal(r.GetValue(5)),LastSaleAt=lastSale,DaysWithoutSales=lastSale.HasValue?Math.Max(0,(int)(asOfLocal.Date-lastSale.Value.Date).TotalDays):99999});}}}}return list;
        }
        /// <summary>
        /// Lists price changes in the range, newest first. The inner join to products drops history
        /// rows whose product no longer exists.
        /// </summary>
        public List<PriceHistoryReportRow> GetPriceHistory(DateTime fromLocal,DateTime toLocalExclusive,int limit=10000){
            var list=new List<PriceHistoryReportRow>();using(SqliteConnection c=Database.OpenConnection()){using(SqliteCommand cmd=c.CreateCommand()){
cmd.CommandText=@"
SELECT h.product_id,h.changed_at,COALESCE(p.internal_code,''),p.name,h.purchase_price,h.retail_price,h.source_type,COALESCE(u.display_name,'')
FROM product_price_history h JOIN products p ON p.id=h.product_id LEFT JOIN users u ON u.id=h.changed_by
WHERE h.changed_at>=@from AND h.changed_at<@to
ORDER BY h.changed_at DESC,h.id DESC LIMIT @limit;";
// The source code is passed through SourceDisplay. Both purchase and retail price are read with
// ToDecimal, so a NULL price becomes 0.
DateParams(cmd,fromLocal,toLocalExclusive);cmd.Parameters.AddWithValue("@limit",ClampLimit(limit));using(SqliteDataReader r=cmd.ExecuteReader()){while(r.Read())list.Add(new PriceHistoryReportRow{ProductId=r.GetInt64(0),Date=ParseDate(r.GetString(1)),InternalCode=r.GetString(2),ProductName=r.GetString(3),PurchasePrice=ToDecimal(r.GetValue(4)),RetailPrice=ToDecimal(r.GetValue(5)),Source=SourceDisplay(r.GetString(6)),UserName=r.GetString(7)});}}}return list;
        }
        /// <summary>
        /// Computes debt for each active supplier across all time, with no date range. Suppliers
        /// are sorted by purchases minus payments, largest first, then by name.
        /// </summary>
        public List<SupplierDebtReportRow> GetSupplierDebts(int limit=5000){
            var list=new List<SupplierDebtReportRow>();using(SqliteConnection c=Database.OpenConnection()){using(SqliteCommand cmd=c.CreateCommand()){
// Purchases count only posted sessions that belong to a supplier. Payments count every
// supplier_payments row for that supplier, whatever session it targets. Suppliers with neither
// purchases nor payments still appear, with 0 and 0.
cmd.CommandText=@"
WITH posted AS (
 SELECT p.supplier_id,SUM(CAST(ps.total_cost AS REAL)) purchases
 FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id
 WHERE ps.status='Posted' AND p.supplier_id IS NOT NULL
 GROUP BY p.supplier_id
), paid AS (
 SELECT sp.supplier_id,SUM(CAST(sp.amount AS REAL)) amount
 FROM supplier_payments sp
 GROUP BY sp.supplier_id
)
SELECT s.id,s.name,COALESCE(posted.purchases,0),COALESCE(paid.amount,0)
FROM suppliers s
LEFT JOIN posted ON posted.supplier_id=s.id
LEFT JOIN paid ON paid.supplier_id=s.id
WHERE s.is_active=1
ORDER BY COALESCE(posted.purchases,0)-COALESCE(paid.amount,0) DESC,s.name COLLATE NOCASE
LIMIT @limit;";
// The model receives purchases and payments separately; any outstanding figure is derived from the
// two.
cmd.Parameters.AddWithValue("@limit",ClampLimit(limit));using(SqliteDataReader r=cmd.ExecuteReader()){while(r.Read())list.Add(new SupplierDebtReportRow{SupplierId=r.GetInt64(0),SupplierName=r.GetString(1),Purchases=ToDecimal(r.GetValue(2)),Paid=ToDecimal(r.GetValue(3))});}}}return list;
        }
        /// <summary>
        /// Lists stock shortages recorded during purchase reconciliation, meaning movements of that
        /// type with a negative quantity, newest first.
        /// </summary>
        public List<StockDiscrepancyReportRow> GetPurchaseReconciliationShortages(DateTime fromLocal,DateTime toLocalExclusive,int limit=5000){
            var list=new List<StockDiscrepancyReportRow>();using(SqliteConnection c=Database.OpenConnection()){using(SqliteCommand cmd=c.CreateCommand()){
// The session number is filled only when the movement's reference_type marks a purchase session;
// otherwise the LEFT JOIN finds nothing and it becomes empty. The unit falls back to a fixed
// default label.
cmd.CommandText=@"
SELECT sm.product_id, COALESCE(p.internal_code,''), p.name, sm.quantity, COALESCE(p.unit_name,'шт'),
       sm.created_at, COALESCE(ps.number,'')
FROM stock_movements sm JOIN products p ON p.id=sm.product_id
LEFT JOIN purchase_sessions ps ON ps.id=sm.reference_id AND sm.reference_type='PurchaseSession'
WHERE sm.movement_type='PurchaseReconciliation' AND CAST(sm.quantity AS REAL)<0
  AND sm.created_at>=@from AND sm.created_at<@to
ORDER BY sm.created_at DESC,sm.id DESC LIMIT @limit;";
// Difference keeps the negative sign of the stored quantity.
DateParams(cmd,fromLocal,toLocalExclusive);cmd.Parameters.AddWithValue("@limit",ClampLimit(limit));using(SqliteDataReader r=cmd.ExecuteReader()){while(r.Read())list.Add(new StockDiscrepancyReportRow{ProductId=r.GetInt64(0),InternalCode=r.GetString(1),ProductName=r.GetString(2),Difference=ToDecimal(r.GetValue(3)),UnitName=r.GetString(4),CreatedAt=ParseDate(r.GetString(5)),SessionNumber=r.GetString(6)});}}}return list;
        }
        /// <summary>
        /// Returns the net amount for one payment type: posted sale payments minus posted return
        /// payments in the range. This matches one payment column of GetSummary. The bounds must
        /// already be ToUtc strings.
        /// </summary>
        static decimal PaymentTotal(SqliteConnection c,string type,string from,string to){using(SqliteCommand cmd=c.CreateCommand()){cmd.CommandText=@"SELECT
COALESCE((SELECT SUM(CAST(p.amount AS REAL)) FROM payments p JOIN sales s ON s.id=p.sale_id WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to AND p.payment_type=@type),0)
-
COALESCE((SELECT SUM(CAST(rp.amount AS REAL)) FROM sale_return_payments rp JOIN sale_returns sr ON sr.id=rp.return_id WHERE sr.status='Posted' AND sr.created_at>=@from AND sr.created_at<@to AND rp.payment_type=@type),0);";cmd.Parameters.AddWithValue("@from",from);cmd.Parameters.AddWithValue("@to",to);cmd.Parameters.AddWithValue("@type",type);return ToDecimal(cmd.ExecuteScalar());}}

        /// <summary>
        /// Maps known cash movement codes to display labels. Unknown codes are returned unchanged,
        /// and null becomes an empty string.
        /// </summary>
        static string CashTypeDisplay(string value){
            switch(value){
                case "Sale": return "Продаж";
                case "DebtPayment": return "Повернення боргу";
                case "CashIn": return "Внесення";
                case "CashOut": return "Вилучення";
                case "Return": return "Повернення продажу";
                case "Correction": return "Коригування";
                default: return value??string.Empty;
            }
        }
        /// <summary>
        /// Maps price-history source codes to display labels, falling back the same way as
        /// CashTypeDisplay.
        /// </summary>
        static string SourceDisplay(string value){
            switch(value){
                case "PurchaseSession": return "Закупівля";
                case "ProductEdited": return "Редагування товару";
                default: return value??string.Empty;
            }
        }
        static void DateParams(SqliteCommand cmd,DateTime fromLocal,DateTime toLocalExclusive){cmd.Parameters.AddWithValue("@from",ToUtc(fromLocal));cmd.Parameters.AddWithValue("@to",ToUtc(toLocalExclusive));}
        /// <summary>
        /// ToUniversalTime treats an Unspecified kind as local. The "o" format gives ISO-8601 text
        /// with seven fractional digits and a trailing Z, so these strings sort in time order.
        /// </summary>
        static string ToUtc(DateTime dt){return dt.ToUniversalTime().ToString("o");}
        /// <summary>
        /// Keeps limits between 1 and 50000: for example, 0 becomes 1, 60000 becomes 50000, and 250
        /// stays 250.
        /// </summary>
        static int ClampLimit(int limit){if(limit<1)return 1;return limit>50000?50000:limit;}
        /// <summary>
        /// Runs a scalar query with the given bounds. Convert.ToInt32 fails on a NULL result, so
        /// the SQL must always return a value.
        /// </summary>
        static int ScalarInt(SqliteConnection c,string sql,string from,string to){using(SqliteCommand cmd=c.CreateCommand()){cmd.CommandText=sql;cmd.Parameters.AddWithValue("@from",from);cmd.Parameters.AddWithValue("@to",to);return Convert.ToInt32(cmd.ExecuteScalar());}}
        static decimal ScalarDecimal(SqliteConnection c,string sql,string from,string to){using(SqliteCommand cmd=c.CreateCommand()){cmd.CommandText=sql;cmd.Parameters.AddWithValue("@from",from);cmd.Parameters.AddWithValue("@to",to);return ToDecimal(cmd.ExecuteScalar());}}
        /// <summary>
        /// Converts any value through invariant text; a NULL or unparseable value becomes 0. For
        /// example, a REAL of 12.5 becomes "12.5" and then 12.5m. NumberStyles.Any also accepts
        /// exponent forms, so "1E+20" parses too.
        /// </summary>
        static decimal ToDecimal(object v){if(v==null||v==DBNull.Value)return 0m;decimal x;return decimal.TryParse(Convert.ToString(v,CultureInfo.InvariantCulture),NumberStyles.Any,CultureInfo.InvariantCulture,out x)?x:0m;}

        /// <summary>
        /// Unparseable text yields DateTime.MinValue instead of throwing. With RoundtripKind, a
        /// trailing Z parses as UTC and is converted to local time; text without a zone keeps the
        /// kind it parsed with.
        /// </summary>
        static DateTime ParseDate(string value){DateTime dt;if(!DateTime.TryParse(value,null,DateTimeStyles.RoundtripKind,out dt))return DateTime.MinValue;return dt.Kind==DateTimeKind.Utc?dt.ToLocalTime():dt;}
    }
}
