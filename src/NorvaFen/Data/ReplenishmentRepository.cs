/*
 * Works out restocking suggestions for one warehouse from stock movements, recent posted sales and
 * open supplier orders, stores a replenishment rule per product, and moves supplier orders from
 * Draft to Ordered and then to Closed or Cancelled. Rows the user selects from GetRecommendations
 * go to CreateOrders, which splits them by supplier into one order each. ReceiveRemaining later
 * turns an order's outstanding quantities into a posted purchase through PurchaseRepository and
 * then closes the order. Each method opens its own connection, and each write runs in a write
 * transaction together with its audit_log row.
 */
using NorvaFen.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorvaFen.Infrastructure;
using System.Data;

namespace NorvaFen.Data
{
    /// <summary>
    /// Has no fields, so instances share nothing and can be created wherever one is needed.
    /// </summary>
    public sealed class ReplenishmentRepository
    {
        /// <summary>
        /// Returns one row per active product, ordered by name, with a suggested quantity rounded
        /// up to the supplier pack size; salesDays sets both the sales window and the divisor for
        /// the daily average.
        /// </summary>
        public List<ReplenishmentRow> GetRecommendations(long warehouseId, int salesDays = 30)
        {
            if (warehouseId <= 0) throw new InvalidOperationException("Не вибрано склад.");
            // Falling back to 30 keeps the daily average from dividing by zero or by a negative
            // window.
            if (salesDays < 1) salesDays = 30;
            var list = new List<ReplenishmentRow>();
            using (var c = Database.OpenConnection()) using (var cmd = c.CreateCommand())
            {
                // The three CTEs sum warehouse stock movements, posted sales since @from, and
                // still-open ordered quantity (ordered minus received minus rejected). The LEFT
                // JOINs keep products that have none of these. A product with no rule gets method
                // MinMax, enabled, with minimum, maximum, reorder point and reorder quantity all
                // taken from products.minimum_stock. The supplier name is blank when the rule's
                // supplier is inactive, but the supplier id is still returned.
                cmd.CommandText = @"
WITH stock AS (
    SELECT product_id,SUM(CAST(quantity AS REAL)) qty
    FROM stock_movements WHERE warehouse_id=@warehouse GROUP BY product_id
), sold AS (
    SELECT si.product_id,SUM(CAST(si.quantity AS REAL)) qty
    FROM sale_items si JOIN sales s ON s.id=si.sale_id
    WHERE s.warehouse_id=@warehouse AND s.status='Posted' AND s.posted_at>=@from
    GROUP BY si.product_id
), incoming AS (
    SELECT soi.product_id,SUM(CAST(soi.ordered_quantity AS REAL)-CAST(soi.received_quantity AS REAL)-CAST(soi.rejected_quantity AS REAL)) qty
    FROM supplier_order_items soi JOIN supplier_orders so ON so.id=soi.supplier_order_id
    WHERE so.warehouse_id=@warehouse AND so.status IN ('Ordered','PartiallyReceived')
    GROUP BY soi.product_id
)
SELECT p.id,COALESCE(p.internal_code,''),p.name,p.unit_name,CAST(p.purchase_price AS REAL),CAST(p.minimum_stock AS REAL),
       COALESCE(stock.qty,0),COALESCE(sold.qty,0),COALESCE(incoming.qty,0),
       rr.supplier_id,COALESCE(s.name,''),COALESCE(rr.supplier_code,''),
       COALESCE(CAST(rr.pack_size AS REAL),1),COALESCE(rr.lead_days,1),COALESCE(rr.method,'MinMax'),
       COALESCE(CAST(rr.minimum_quantity AS REAL),CAST(p.minimum_stock AS REAL)),
       COALESCE(CAST(rr.maximum_quantity AS REAL),CAST(p.minimum_stock AS REAL)),
       COALESCE(CAST(rr.reorder_point AS REAL),CAST(p.minimum_stock AS REAL)),
       COALESCE(CAST(rr.reorder_quantity AS REAL),CAST(p.minimum_stock AS REAL)),
       COALESCE(rr.target_days,14),COALESCE(rr.is_enabled,1)
FROM products p
LEFT JOIN stock ON stock.product_id=p.id
LEFT JOIN sold ON sold.product_id=p.id
LEFT JOIN incoming ON incoming.product_id=p.id
LEFT JOIN replenishment_rules rr ON rr.product_id=p.id
LEFT JOIN suppliers s ON s.id=rr.supplier_id AND s.is_active=1
WHERE p.is_active=1
ORDER BY p.name COLLATE NOCASE;";
                cmd.Parameters.AddWithValue("@warehouse", warehouseId);
                // SQLite compares these as text, so the window is chronological only while
                // posted_at is stored in the same ISO 8601 round-trip form.
                cmd.Parameters.AddWithValue("@from", DateTime.UtcNow.AddDays(-salesDays).ToString("o"));
                using (var r = cmd.ExecuteReader()) while (r.Read())
                {
                    // Stock is left unclamped and may be negative. Negative sold or incoming sums
                    // become zero so they cannot inflate the available quantity or the daily
                    // average.
                    decimal stock=Dec(r.GetValue(6)),sold=Math.Max(0,Dec(r.GetValue(7))),incoming=Math.Max(0,Dec(r.GetValue(8)));
                    // The pack size has a floor of 0.001 so the division below never hits zero.
                    // max is raised to min, so MinMax never orders a negative amount.
                    decimal pack=Math.Max(.001m,Dec(r.GetValue(12))), min=Math.Max(0,Dec(r.GetValue(15))), max=Math.Max(min,Dec(r.GetValue(16)));
                    // Column 18 is the rule's reorder quantity, so ReorderPoint orders this fixed
                    // amount.
                    decimal reorder=Math.Max(0,Dec(r.GetValue(17))), target=Math.Max(0,Dec(r.GetValue(18)));
                    // days comes from target_days, not lead_days, and has a floor of 1. The method
                    // string must match exactly; any other value yields no suggestion.
                    string method=r.GetString(14); int days=Math.Max(1,r.GetInt32(19)); bool enabled=r.GetInt32(20)!=0;
                    // Open supplier orders count as available, so goods already on order are not
                    // suggested again.
                    decimal available=stock+incoming;
                    decimal daily=sold/salesDays;
                    decimal requiredBase=0;
                    // Example for MinMax with min 10, max 50, stock 4 and incoming 2: available is
                    // 6, which is at most 10, so the base is 44. Example for DaysCover: 90 sold
                    // over 30 days gives a daily rate of 3; with 20 available and days 14, cover
                    // is about 6.7, so the base is 3×14−20=22. A disabled rule always gives 0.
                    if(enabled && method=="ReorderPoint" && available<=reorder) requiredBase=target;
                    else if(enabled && method=="DaysCover" && daily>0 && available/daily<days) requiredBase=daily*days-available;
                    else if(enabled && method=="MinMax" && available<=min) requiredBase=max-available;
                    // Rounds up to whole packs. A base of 44 with pack 12 gives ceil(3.67)=4
                    // packs, so 48 are suggested; a base of 22 with pack 5 gives 25.
                    decimal suggested=requiredBase<=0?0:Math.Ceiling(requiredBase/pack)*pack;
                    long? supId=r.IsDBNull(9)?(long?)null:r.GetInt64(9);
                    // A row is preselected only if it can become an order line. DaysCover here
                    // uses stock alone, without incoming, and shows 999 when there were no sales.
                    // The warning about a missing supplier takes priority over the one about a
                    // disabled rule.
                    list.Add(new ReplenishmentRow{IsSelected=suggested>0 && supId.HasValue,ProductId=r.GetInt64(0),InternalCode=r.GetString(1),ProductName=r.GetString(2),UnitName=r.GetString(3),
                        UnitCost=Dec(r.GetValue(4)),CurrentStock=stock,Sold30Days=sold,IncomingQuantity=incoming,AverageDailySales=daily,
                        DaysCover=daily>0?Math.Max(0,stock/daily):999,SupplierId=supId,SupplierName=r.GetString(10),SupplierCode=r.GetString(11),PackSize=pack,
                        SuggestedQuantity=suggested,MethodDisplay=method=="DaysCover" ? "Запас у днях" : method=="ReorderPoint" ? "Точка замовлення" : "Мінімум / максимум",
                        Warning=suggested>0 && !supId.HasValue?"Призначте постачальника":!enabled?"Правило вимкнено":string.Empty});
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the stored rule. If there is none, it returns a fresh rule carrying only the
        /// product id, so the caller can edit and save it as new.
        /// </summary>
        public ReplenishmentRule GetRule(long productId)
        {
            using (var c=Database.OpenConnection()) using(var cmd=c.CreateCommand())
            {
                cmd.CommandText="SELECT product_id,supplier_id,COALESCE(supplier_code,''),pack_size,lead_days,method,minimum_quantity,maximum_quantity,reorder_point,reorder_quantity,target_days,is_enabled FROM replenishment_rules WHERE product_id=@id;";
                cmd.Parameters.AddWithValue("@id",productId);
                using(var r=cmd.ExecuteReader()) return r.Read()?ReadRule(r):new ReplenishmentRule{ProductId=productId};
            }
        }
        /// <summary>
        /// Validates the rule, normalizes it, then inserts or replaces the single rule for the
        /// product and writes an audit entry in the same transaction.
        /// </summary>
        public void SaveRule(ReplenishmentRule rule, long userId)
        {
            if(rule==null || rule.ProductId<=0) throw new InvalidOperationException("Не вибрано товар.");
            // The supplier check runs on its own connection before the write transaction. It
            // requires exactly one active supplier with that id.
            if(rule.SupplierId.HasValue) using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand())
                { cmd.CommandText="SELECT COUNT(*) FROM suppliers WHERE id=@id AND is_active=1;"; cmd.Parameters.AddWithValue("@id",rule.SupplierId.Value); if(Convert.ToInt32(cmd.ExecuteScalar())!=1) throw new InvalidOperationException("Оберіть активного постачальника."); }
            if(rule.Method!="MinMax" && rule.Method!="ReorderPoint" && rule.Method!="DaysCover") throw new InvalidOperationException("Невідомий метод поповнення.");
            // These floors are written back onto the caller's object, so after saving the caller
            // sees the adjusted values.
            rule.PackSize=Math.Max(.001m,rule.PackSize); rule.LeadDays=Math.Max(0,rule.LeadDays); rule.TargetDays=Math.Max(1,rule.TargetDays);
            using(var c=Database.OpenConnection()) using(var tx=Database.BeginWriteTransaction(c))
            {
                string now=DateTime.UtcNow.ToString("o");
                using(var cmd=c.CreateCommand()) {
                    // The upsert keys on product_id, so each product keeps one rule. updated_at is
                    // refreshed on both insert and update.
                    cmd.Transaction=tx; cmd.CommandText=@"
INSERT INTO replenishment_rules(product_id,supplier_id,supplier_code,pack_size,lead_days,method,minimum_quantity,maximum_quantity,reorder_point,reorder_quantity,target_days,is_enabled,updated_at)
VALUES(@product,@supplier,@code,@pack,@lead,@method,@min,@max,@point,@qty,@days,@enabled,@now)
ON CONFLICT(product_id) DO UPDATE SET supplier_id=excluded.supplier_id,supplier_code=excluded.supplier_code,pack_size=excluded.pack_size,
lead_days=excluded.lead_days,method=excluded.method,minimum_quantity=excluded.minimum_quantity,maximum_quantity=excluded.maximum_quantity,
reorder_point=excluded.reorder_point,reorder_quantity=excluded.reorder_quantity,target_days=excluded.target_days,is_enabled=excluded.is_enabled,updated_at=excluded.updated_at;";
                    cmd.Parameters.AddWithValue("@product",rule.ProductId); cmd.Parameters.AddWithValue("@supplier",rule.SupplierId.HasValue?(object)rule.SupplierId.Value:DBNull.Value);
                    cmd.Parameters.AddWithValue("@code",Db(rule.SupplierCode)); cmd.Parameters.AddWithValue("@pack",D(rule.PackSize)); cmd.Parameters.AddWithValue("@lead",rule.LeadDays);
                    // Minimum and maximum are each floored at zero when stored, but neither is
                    // adjusted against the other. GetRecommendations raises max to min when it
                    // reads them.
                    cmd.Parameters.AddWithValue("@method",rule.Method); cmd.Parameters.AddWithValue("@min",D(Math.Max(0,rule.MinimumQuantity))); cmd.Parameters.AddWithValue("@max",D(Math.Max(0,rule.MaximumQuantity)));
                    cmd.Parameters.AddWithValue("@point",D(Math.Max(0,rule.ReorderPoint))); cmd.Parameters.AddWithValue("@qty",D(Math.Max(0,rule.ReorderQuantity))); cmd.Parameters.AddWithValue("@days",rule.TargetDays);
                    cmd.Parameters.AddWithValue("@enabled",rule.IsEnabled?1:0); cmd.Parameters.AddWithValue("@now",now); cmd.ExecuteNonQuery();
                }
                // Writing the audit entry inside the transaction means the rule change and its log
                // row commit or roll back together.
                Audit(c,tx,userId,"REPLENISHMENT_RULE_SAVED","Product",rule.ProductId,rule.Method,now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Keeps only rows that are selected and have a positive quantity, and creates one order
        /// per supplier. It returns the new order ids in the order the suppliers are first met.
        /// </summary>
        public List<long> CreateOrders(IEnumerable<ReplenishmentRow> selected, long warehouseId, long userId)
        {
            var rows=(selected??Enumerable.Empty<ReplenishmentRow>()).Where(x=>x.IsSelected && x.SuggestedQuantity>0).ToList();
            if(rows.Count==0) throw new InvalidOperationException("Оберіть хоча б один товар із кількістю більшою за нуль.");
            if(rows.Any(x=>!x.SupplierId.HasValue)) throw new InvalidOperationException("Для всіх обраних товарів потрібно призначити постачальника.");
            // Each CreateOrder call commits on its own. If a later supplier's order fails, the
            // orders already created stay in place.
            var ids=new List<long>(); foreach(var g in rows.GroupBy(x=>x.SupplierId.Value)) ids.Add(CreateOrder(g.Key,warehouseId,g.ToList(),userId));
            return ids;
        }
        /// <summary>
        /// Creates one Draft order with its lines in a single transaction and returns the new order
        /// id.
        /// </summary>
        public long CreateOrder(long supplierId,long warehouseId,IList<ReplenishmentRow> rows,long userId)
        {
            if(supplierId<=0 || warehouseId<=0 || rows==null || rows.Count==0) throw new InvalidOperationException("Недостатньо даних для замовлення.");
            using(var c=Database.OpenConnection()) using(var tx=Database.BeginWriteTransaction(c))
            {
                string now=DateTime.UtcNow.ToString("o"); long id; string number;
                // The order is inserted with a placeholder number, because the final number is
                // built from the row id, which exists only after the insert.
                using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO supplier_orders(number,supplier_id,warehouse_id,status,order_date,expected_date,comment,created_by,created_at) VALUES('PENDING',@supplier,@warehouse,'Draft',@date,NULL,'Створено з рекомендацій поповнення',@user,@now); SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@supplier",supplierId);cmd.Parameters.AddWithValue("@warehouse",warehouseId);cmd.Parameters.AddWithValue("@date",DateTime.Today.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@user",userId);cmd.Parameters.AddWithValue("@now",now);id=Convert.ToInt64(cmd.ExecuteScalar());}
                // Example: row id 42 becomes SO-000042.
                number="SO-"+id.ToString("D6");
                using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE supplier_orders SET number=@n WHERE id=@id;";cmd.Parameters.AddWithValue("@n",number);cmd.Parameters.AddWithValue("@id",id);cmd.ExecuteNonQuery();}
                // If a product appears more than once, only its first row becomes a line. Received
                // and rejected quantities start at zero.
                foreach(var row in rows.GroupBy(x=>x.ProductId).Select(x=>x.First())) using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO supplier_order_items(supplier_order_id,product_id,ordered_quantity,received_quantity,rejected_quantity,unit_cost,supplier_code) VALUES(@order,@product,@qty,'0','0',@cost,@code);";cmd.Parameters.AddWithValue("@order",id);cmd.Parameters.AddWithValue("@product",row.ProductId);cmd.Parameters.AddWithValue("@qty",D(row.SuggestedQuantity));cmd.Parameters.AddWithValue("@cost",D(row.UnitCost));cmd.Parameters.AddWithValue("@code",Db(row.SupplierCode));cmd.ExecuteNonQuery();}
                Audit(c,tx,userId,"SUPPLIER_ORDER_CREATED","SupplierOrder",id,number+"; "+rows.Count+" позицій",now); tx.Commit(); return id;
            }
        }
        /// <summary>
        /// Returns the newest orders first, each with its line count, quantity totals and ordered
        /// cost. The inner joins leave out any order whose supplier, warehouse or creating user has
        /// no row, and limit has a floor of 1.
        /// </summary>
        public List<SupplierOrder> GetOrders(int limit=300)
        {
            var list=new List<SupplierOrder>(); using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand()){cmd.CommandText=@"
SELECT so.id,so.number,so.supplier_id,s.name,so.warehouse_id,w.name,so.status,so.order_date,so.expected_date,COALESCE(so.comment,''),u.display_name,so.created_at,
       COUNT(soi.id),COALESCE(SUM(CAST(soi.ordered_quantity AS REAL)),0),COALESCE(SUM(CAST(soi.received_quantity AS REAL)),0),COALESCE(SUM(CAST(soi.ordered_quantity AS REAL)*CAST(soi.unit_cost AS REAL)),0)
FROM supplier_orders so JOIN suppliers s ON s.id=so.supplier_id JOIN warehouses w ON w.id=so.warehouse_id JOIN users u ON u.id=so.created_by
LEFT JOIN supplier_order_items soi ON soi.supplier_order_id=so.id
GROUP BY so.id ORDER BY so.id DESC LIMIT @limit;";cmd.Parameters.AddWithValue("@limit",Math.Max(1,limit)); using(var r=cmd.ExecuteReader()) while(r.Read()) list.Add(ReadOrder(r));}
            return list;
        }
        /// <summary>
        /// Finds the header among the newest 10000 orders, so an older id returns null. It then
        /// loads the lines sorted by product name.
        /// </summary>
        public SupplierOrder GetOrder(long id){var x=GetOrders(10000).FirstOrDefault(o=>o.Id==id); if(x==null)return null; using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT soi.id,soi.product_id,COALESCE(p.internal_code,''),p.name,p.unit_name,soi.ordered_quantity,soi.received_quantity,soi.rejected_quantity,soi.unit_cost,COALESCE(soi.supplier_code,'') FROM supplier_order_items soi JOIN products p ON p.id=soi.product_id WHERE soi.supplier_order_id=@id ORDER BY p.name COLLATE NOCASE;";cmd.Parameters.AddWithValue("@id",id); using(var r=cmd.ExecuteReader()) while(r.Read()) x.Items.Add(new SupplierOrderItem{Id=r.GetInt64(0),SupplierOrderId=id,ProductId=r.GetInt64(1),InternalCode=r.GetString(2),ProductName=r.GetString(3),UnitName=r.GetString(4),OrderedQuantity=Dec(r.GetValue(5)),ReceivedQuantity=Dec(r.GetValue(6)),RejectedQuantity=Dec(r.GetValue(7)),UnitCost=Dec(r.GetValue(8)),SupplierCode=r.GetString(9)});} return x; }
        /// <summary>
        /// The transition succeeds only from Draft, and it records the expected date and the time
        /// the order was sent.
        /// </summary>
        public void MarkOrdered(long id, DateTime? expectedDate, long userId){ChangeOrderState(id,"Draft","Ordered",expectedDate,userId,"SUPPLIER_ORDER_SENT");}
        /// <summary>
        /// Only Draft or Ordered orders can be cancelled; a PartiallyReceived or Closed order makes
        /// the update touch no row and throws.
        /// </summary>
        public void CancelOrder(long id,long userId){ using(var c=Database.OpenConnection()) using(var tx=Database.BeginWriteTransaction(c)){ string now=DateTime.UtcNow.ToString("o"); using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE supplier_orders SET status='Cancelled',closed_at=@now WHERE id=@id AND status IN ('Draft','Ordered');";cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@id",id);if(cmd.ExecuteNonQuery()!=1) throw new InvalidOperationException("Скасувати можна лише чернетку або ще не прийняте замовлення.");} Audit(c,tx,userId,"SUPPLIER_ORDER_CANCELLED","SupplierOrder",id,string.Empty,now); tx.Commit(); } }

        /// <summary>
        /// Receives the quantities still missing from a supplier order through a posted purchase session.
        /// The order becomes Closed only after the purchase is posted,
        /// so a failed posting leaves the order receivable.
        /// </summary>
        public long ReceiveRemaining(long orderId, long userId)
        {
            // The order is read outside any transaction. The guarded status update at the end
            // detects a change made in the meantime.
            var order=GetOrder(orderId); if(order==null) throw new InvalidOperationException("Замовлення не знайдено.");
            if(order.Status!="Ordered" && order.Status!="PartiallyReceived") throw new InvalidOperationException("Приймати можна лише надіслане замовлення.");
            var remaining=order.Items.Where(x=>x.RemainingQuantity>0).ToList();
            if(remaining.Count==0) throw new InvalidOperationException("У замовленні немає неприйнятих товарів.");
            // This comment text is what ties the purchase to the order. FindPostedReceipt searches
            // by it to avoid posting the same receipt twice.
            string marker="Замовлення постачальнику "+order.Number;
            // If an earlier call posted the purchase but failed before closing the order, the
            // existing session is reused and only the order update is repeated.
            long existing=FindPostedReceipt(marker);
            long sessionId;
            if(existing>0) sessionId=existing;
            else
            {
                var pr=new PurchaseRepository();
                var purchase=new Purchase{SupplierId=order.SupplierId,SupplierName=order.SupplierName,WarehouseId=order.WarehouseId,DocumentNumber=order.Number,DocumentDate=DateTime.Today,Comment=marker};
                // The steps must run in this order: create the purchase, open a draft session on
                // it, fill and save the session, then post it.
                long purchaseId=pr.CreatePurchase(purchase,userId);
                sessionId=pr.CreateDraftSession(purchaseId,userId);
                var session=pr.GetSessionById(sessionId); session.Comment=marker;
                foreach(var x in remaining)
                {
                    // Each line takes product details and current retail price from the product as
                    // it is now, while cost and quantity come from the order line.
                    var product=new ProductRepository().GetById(x.ProductId); if(product==null) throw new InvalidOperationException("Товар із замовлення більше не існує: "+x.ProductName);
                    session.Items.Add(new PurchaseItem{ProductId=product.Id,InternalCode=product.InternalCode,Sku=product.Sku,ProductName=product.Name,UnitName=product.UnitName,Barcodes=product.Barcodes,Quantity=x.RemainingQuantity,UnitCost=x.UnitCost,CurrentRetailPrice=product.RetailPrice,RetailPrice=product.RetailPrice,MarkupPercent=PricingRules.MarkupFromPrice(x.UnitCost,product.RetailPrice)});
                }
                // If posting throws, the draft purchase and session remain but are not Posted, so
                // a retry does not find them and creates new ones.
                pr.SaveDraftSession(session,userId); pr.PostSession(sessionId,userId,null);
            }
            using(var c=Database.OpenConnection()) using(var tx=Database.BeginWriteTransaction(c)){ string now=DateTime.UtcNow.ToString("o");
                // Marks each outstanding line as fully received, leaving its rejected quantity
                // unchanged.
                foreach(var x in remaining) using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE supplier_order_items SET received_quantity=ordered_quantity-rejected_quantity WHERE id=@id;";cmd.Parameters.AddWithValue("@id",x.Id);cmd.ExecuteNonQuery();}
                // The status guard makes a concurrent close or cancel roll back this transaction
                // instead of closing the order twice.
                using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE supplier_orders SET status='Closed',closed_at=@now WHERE id=@id AND status IN ('Ordered','PartiallyReceived');";cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@id",orderId);if(cmd.ExecuteNonQuery()!=1) throw new InvalidOperationException("Стан замовлення вже змінився. Оновіть список.");}
                Audit(c,tx,userId,"SUPPLIER_ORDER_RECEIVED","SupplierOrder",orderId,order.Number+"; purchase_session="+sessionId,now); tx.Commit();
            }
            return sessionId;
        }
        /// <summary>
        /// Returns the newest posted session whose purchase comment equals the marker, or 0 when
        /// there is none.
        /// </summary>
        private long FindPostedReceipt(string marker){using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT ps.id FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id WHERE ps.status='Posted' AND p.comment=@marker ORDER BY ps.id DESC LIMIT 1;";cmd.Parameters.AddWithValue("@marker",marker); var v=cmd.ExecuteScalar(); return v==null||v==DBNull.Value?0:Convert.ToInt64(v);}}

        /// <summary>
        /// Changes the status only when the current status equals from. It overwrites
        /// expected_date, which becomes NULL when no date is given, and sets ordered_at. If no row
        /// matched, it throws before auditing.
        /// </summary>
        private void ChangeOrderState(long id,string from,string to,DateTime? expected,long userId,string action){using(var c=Database.OpenConnection()) using(var tx=Database.BeginWriteTransaction(c)){string now=DateTime.UtcNow.ToString("o");using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE supplier_orders SET status=@to,expected_date=@expected,ordered_at=@now WHERE id=@id AND status=@from;";cmd.Parameters.AddWithValue("@to",to);cmd.Parameters.AddWithValue("@expected",expected.HasValue?(object)expected.Value.ToString("yyyy-MM-dd"):DBNull.Value);cmd.Parameters.AddWithValue("@now",now);cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@from",from);if(cmd.ExecuteNonQuery()!=1) throw new InvalidOperationException("Стан замовлення вже змінився. Оновіть список.");}Audit(c,tx,userId,action,"SupplierOrder",id,string.Empty,now);tx.Commit();}}
        /// <summary>
        /// Expects the column order of the GetOrders query. Only CreatedAt is converted from stored
        /// UTC to local time.
        /// </summary>
        private static SupplierOrder ReadOrder(SqliteDataReader r)=>new SupplierOrder{Id=r.GetInt64(0),Number=r.GetString(1),SupplierId=r.GetInt64(2),SupplierName=r.GetString(3),WarehouseId=r.GetInt64(4),WarehouseName=r.GetString(5),Status=r.GetString(6),OrderDate=DateTime.Parse(r.GetString(7)),ExpectedDate=r.IsDBNull(8)?(DateTime?)null:DateTime.Parse(r.GetString(8)),Comment=r.GetString(9),CreatedByName=r.GetString(10),CreatedAt=DateTime.Parse(r.GetString(11)).ToLocalTime(),ItemCount=r.GetInt32(12),OrderedQuantity=Dec(r.GetValue(13)),ReceivedQuantity=Dec(r.GetValue(14)),TotalCost=Dec(r.GetValue(15))};
        /// <summary>
        /// Expects the column order of the GetRule query.
        /// </summary>
        private static ReplenishmentRule ReadRule(SqliteDataReader r)=>new ReplenishmentRule{ProductId=r.GetInt64(0),SupplierId=r.IsDBNull(1)?(long?)null:r.GetInt64(1),SupplierCode=r.GetString(2),PackSize=Dec(r.GetValue(3)),LeadDays=r.GetInt32(4),Method=r.GetString(5),MinimumQuantity=Dec(r.GetValue(6)),MaximumQuantity=Dec(r.GetValue(7)),ReorderPoint=Dec(r.GetValue(8)),ReorderQuantity=Dec(r.GetValue(9)),TargetDays=r.GetInt32(10),IsEnabled=r.GetInt32(11)!=0};
        /// <summary>
        /// Converts REAL values and invariant-culture text alike, so values stored through D read
        /// back the same whatever the UI culture.
        /// </summary>
        internal static decimal Dec(object value)=>Convert.ToDecimal(value,CultureInfo.InvariantCulture);
        /// <summary>
        /// Stores decimals as invariant text, such as 12.5, which the SQL queries cast to REAL when
        /// summing.
        /// </summary>
        internal static string D(decimal value)=>value.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// A blank or whitespace-only code is stored as NULL; any other code is trimmed.
        /// </summary>
        internal static object Db(string value)=>string.IsNullOrWhiteSpace(value)?(object)DBNull.Value:value.Trim();
        /// <summary>
        /// Runs on the caller's connection and transaction, so the log row is committed or rolled
        /// back together with the change it records. Null details are stored as an empty string.
        /// </summary>
        internal static void Audit(SqliteConnection c,SqliteTransaction tx,long userId,string action,string entity,long id,string details,string now){using(var a=c.CreateCommand()){a.Transaction=tx;a.CommandText="INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,@a,@e,@id,@d,@now);";a.Parameters.AddWithValue("@u",userId);a.Parameters.AddWithValue("@a",action);a.Parameters.AddWithValue("@e",entity);a.Parameters.AddWithValue("@id",id);a.Parameters.AddWithValue("@d",details??string.Empty);a.Parameters.AddWithValue("@now",now);a.ExecuteNonQuery();}}
    }
}
