/*
 * Reads and writes the SQLite tables for promotions, customer groups, loyalty balances, inventory
 * batches, analytics figures and label-print logs, and each public method opens its own connection
 * through Database.OpenConnection. Save and adjust methods first validate input and then write
 * inside Database.BeginWriteTransaction. They record a ReplenishmentRepository.Audit entry on the
 * same connection and transaction, and they commit only after that entry. Decimals go to the
 * database as invariant-culture text through D and come back through Dec, dates are stored as
 * yyyy-MM-dd text, and the SQL casts quantities to REAL before doing arithmetic. FindBestPromotion
 * is the pricing path: SQL narrows the promotions to those that apply, and C# then picks the
 * largest per-unit discount. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data
{
    public sealed class OptionalModulesRepository
    {
        public List<Promotion> GetPromotions()
        {
            var list = new List<Promotion>();
            using (var cn = Database.OpenConnection())
            using (var cmd = cn.CreateCommand())
            {
                // Each LEFT JOIN also tests scope_type, so a scope_id is looked up only in the
                // table its scope names. The CASE yields an empty name for 'All' or for a missing
                // row. Active promotions sort first, then the latest start date, then the name
                // ignoring case.
                cmd.CommandText = @"
SELECT pr.id,pr.name,pr.is_active,pr.scope_type,pr.scope_id,
CASE WHEN pr.scope_type='Product' THEN COALESCE(p.name,'') WHEN pr.scope_type='Category' THEN COALESCE(pc.name,'') ELSE '' END,
pr.discount_type,pr.discount_value,pr.minimum_quantity,pr.customer_group_id,COALESCE(cg.name,''),COALESCE(pr.promo_code,''),pr.starts_at,pr.ends_at
FROM promotions pr LEFT JOIN products p ON pr.scope_type='Product' AND p.id=pr.scope_id LEFT JOIN product_categories pc ON pr.scope_type='Category' AND pc.id=pr.scope_id LEFT JOIN customer_groups cg ON cg.id=pr.customer_group_id
ORDER BY pr.is_active DESC,pr.starts_at DESC,pr.name COLLATE NOCASE;";
                // Columns 5, 10 and 11 are COALESCEd in SQL, so GetString reads them directly,
                // while the nullable ids and ends_at are checked with IsDBNull first.
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) list.Add(new Promotion
                    {
                        Id = r.GetInt64(0), Name = r.GetString(1), IsActive = r.GetInt32(2) != 0, ScopeType = r.GetString(3),
                        ScopeId = r.IsDBNull(4)?(long?)null:r.GetInt64(4), ScopeName = r.GetString(5), DiscountType = r.GetString(6),
                        DiscountValue = Dec(r.GetValue(7)), MinimumQuantity = Dec(r.GetValue(8)), CustomerGroupId = r.IsDBNull(9)?(long?)null:r.GetInt64(9),
                        CustomerGroupName = r.GetString(10), PromoCode = r.GetString(11), StartsAt = DateTime.Parse(r.GetString(12)),
                        EndsAt = r.IsDBNull(13)?(DateTime?)null:DateTime.Parse(r.GetString(13))
                    });
            }
            return list;
        }

        /// <summary>
        /// Inserts when p.Id is zero or negative and updates otherwise. It returns the row id and
        /// writes it back to p.Id.
        /// </summary>
        public long SavePromotion(Promotion p, long userId)
        {
            if (p == null) throw new ArgumentNullException("p");
            // The trimmed name is written back onto the caller's object before validation, so it
            // is changed even if a later check throws.
            p.Name = (p.Name ?? string.Empty).Trim();
            if (p.Name.Length == 0) throw new InvalidOperationException("Вкажіть назву акції.");
            if (p.ScopeType != "All" && p.ScopeType != "Category" && p.ScopeType != "Product") throw new InvalidOperationException("Невідома область акції.");
            if (p.ScopeType != "All" && !p.ScopeId.HasValue) throw new InvalidOperationException("Оберіть товар або групу.");
            if (p.DiscountType != "Percent" && p.DiscountType != "Amount" && p.DiscountType != "FixedPrice") throw new InvalidOperationException("Невідомий тип знижки.");
            // Only Percent has an upper bound of 100; Amount and FixedPrice need only a value of
            // zero or more.
            if (p.DiscountValue < 0m || (p.DiscountType == "Percent" && p.DiscountValue > 100m)) throw new InvalidOperationException("Перевірте розмір знижки.");
            // Only the date parts are compared, so a promotion may start and end on the same day.
            if (p.EndsAt.HasValue && p.EndsAt.Value.Date < p.StartsAt.Date) throw new InvalidOperationException("Дата завершення не може бути раніше початку.");
            using (var cn = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(cn))
            {
                // One UTC timestamp serves as created_at and as the audit time, so both records
                // carry the same instant.
                var now = DateTime.UtcNow.ToString("o");
                long id;
                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction=tx;
                    // Both statements end with a SELECT, either last_insert_rowid() or @id, so
                    // ExecuteScalar returns the row id in either branch. The update leaves
                    // created_by and created_at untouched.
                    if (p.Id<=0) cmd.CommandText="INSERT INTO promotions(name,is_active,scope_type,scope_id,discount_type,discount_value,minimum_quantity,customer_group_id,promo_code,starts_at,ends_at,created_by,created_at) VALUES(@name,@active,@scope,@scopeId,@type,@value,@min,@group,@code,@start,@end,@user,@now); SELECT last_insert_rowid();";
                    else { cmd.CommandText="UPDATE promotions SET name=@name,is_active=@active,scope_type=@scope,scope_id=@scopeId,discount_type=@type,discount_value=@value,minimum_quantity=@min,customer_group_id=@group,promo_code=@code,starts_at=@start,ends_at=@end WHERE id=@id; SELECT @id;"; cmd.Parameters.AddWithValue("@id",p.Id); }
                    // Minimum quantity is raised to at least 0.001, so 0 is stored as 0.001. A
                    // blank promo code becomes NULL via Db. Dates are cut to yyyy-MM-dd to match
                    // the text comparisons in FindBestPromotion.
                    cmd.Parameters.AddWithValue("@name",p.Name);cmd.Parameters.AddWithValue("@active",p.IsActive?1:0);cmd.Parameters.AddWithValue("@scope",p.ScopeType);cmd.Parameters.AddWithValue("@scopeId",p.ScopeId.HasValue?(object)p.ScopeId.Value:DBNull.Value);cmd.Parameters.AddWithValue("@type",p.DiscountType);cmd.Parameters.AddWithValue("@value",D(p.DiscountValue));cmd.Parameters.AddWithValue("@min",D(Math.Max(0.001m,p.MinimumQuantity)));cmd.Parameters.AddWithValue("@group",p.CustomerGroupId.HasValue?(object)p.CustomerGroupId.Value:DBNull.Value);cmd.Parameters.AddWithValue("@code",Db(p.PromoCode));cmd.Parameters.AddWithValue("@start",p.StartsAt.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@end",p.EndsAt.HasValue?(object)p.EndsAt.Value.Date.ToString("yyyy-MM-dd"):DBNull.Value);cmd.Parameters.AddWithValue("@user",userId);cmd.Parameters.AddWithValue("@now",now);
                    id=Convert.ToInt64(cmd.ExecuteScalar());
                }
                ReplenishmentRepository.Audit(cn,tx,userId,p.Id<=0?"PROMOTION_CREATED":"PROMOTION_UPDATED","Promotion",id,p.Name,now);
                // p.Id is assigned only after Commit, so a failed save leaves the caller's object
                // with its old id.
                tx.Commit();p.Id=id;return id;
            }
        }

        /// <summary>
        /// Returns null when no matching promotion gives a positive discount; otherwise it returns
        /// the single best one, since promotions are never stacked.
        /// </summary>
        public PromotionResult FindBestPromotion(long productId, long? categoryId, decimal quantity, decimal unitPrice, long? customerId, string promoCode=null)
        {
            var candidates=new List<Promotion>();
            // Local date in fixed-width yyyy-MM-dd form, so the text comparisons against starts_at
            // and ends_at order the same way the dates do.
            string today=DateTime.Today.ToString("yyyy-MM-dd");
            using (var cn=Database.OpenConnection())
            using (var cmd=cn.CreateCommand())
            {
                // A null @customer makes the EXISTS false, so group-limited promotions never reach
                // anonymous sales. A null @category never equals scope_id, so category promotions
                // are then skipped. Promotions without a code always qualify, and coded ones need
                // a case-insensitive match.
                cmd.CommandText=@"
SELECT pr.id,pr.name,pr.discount_type,pr.discount_value
FROM promotions pr
WHERE pr.is_active=1 AND pr.starts_at<=@today AND (pr.ends_at IS NULL OR pr.ends_at>=@today) AND CAST(pr.minimum_quantity AS REAL)<=@quantity
AND ((pr.scope_type='All') OR (pr.scope_type='Product' AND pr.scope_id=@product) OR (pr.scope_type='Category' AND pr.scope_id=@category))
AND (pr.customer_group_id IS NULL OR EXISTS(SELECT 1 FROM customer_group_members gm WHERE gm.customer_group_id=pr.customer_group_id AND gm.customer_id=@customer))
AND (COALESCE(pr.promo_code,'')='' OR lower(pr.promo_code)=lower(@code));";
                cmd.Parameters.AddWithValue("@today",today);cmd.Parameters.AddWithValue("@quantity",D(quantity));cmd.Parameters.AddWithValue("@product",productId);cmd.Parameters.AddWithValue("@category",categoryId.HasValue?(object)categoryId.Value:DBNull.Value);cmd.Parameters.AddWithValue("@customer",customerId.HasValue?(object)customerId.Value:DBNull.Value);cmd.Parameters.AddWithValue("@code",(promoCode??string.Empty).Trim());
                using (var r=cmd.ExecuteReader()) while(r.Read()) candidates.Add(new Promotion{Id=r.GetInt64(0),Name=r.GetString(1),DiscountType=r.GetString(2),DiscountValue=Dec(r.GetValue(3))});
            }
            Promotion best=null; decimal bestDiscount=0m;
            // Per-unit discount for a price of 200: Percent 10 gives 20, Amount 30 gives 30, and
            // FixedPrice 150 gives 50. FixedPrice 250 gives -50, which is clamped to 0. The clamp
            // keeps the discount between 0 and unitPrice. The strict > keeps the first of equal
            // discounts and never selects a zero discount; the query has no ORDER BY.
            foreach(var p in candidates){decimal d=p.DiscountType=="Percent"?unitPrice*p.DiscountValue/100m:p.DiscountType=="Amount"?p.DiscountValue:unitPrice-p.DiscountValue;d=Math.Max(0,Math.Min(unitPrice,d));if(d>bestDiscount){best=p;bestDiscount=d;}}
            if(best==null)return null;
            // The totals are rounded only at the end with Math.Round's default to-even rounding.
            // For example, a 50 discount on quantity 3 gives DiscountAmount 150 and FinalUnitPrice
            // 150.
            return new PromotionResult{PromotionId=best.Id,PromotionName=best.Name,DiscountAmount=Math.Round(bestDiscount*quantity,2),FinalUnitPrice=Math.Round(unitPrice-bestDiscount,2)};
        }

        public List<CustomerGroup> GetCustomerGroups()
        {
            var list=new List<CustomerGroup>();
            // Loads all groups, inactive ones included, sorted by name ignoring case.
            using(var cn=Database.OpenConnection())using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT id,name,is_active FROM customer_groups ORDER BY name COLLATE NOCASE;";using(var r=cmd.ExecuteReader())while(r.Read())list.Add(new CustomerGroup{Id=r.GetInt64(0),Name=r.GetString(1),IsActive=r.GetInt32(2)!=0});}return list;
        }
        public long SaveCustomerGroup(CustomerGroup group, long userId)
        {
            // A null group and a blank name are rejected with the same message.
            if(group==null||string.IsNullOrWhiteSpace(group.Name))throw new InvalidOperationException("Вкажіть назву групи клієнтів.");
            // Uses the same insert-or-update and SELECT-id pattern as SavePromotion, but it logs
            // one action for both branches and does not write the id back to group.Id.
            using(var cn=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(cn)){var now=DateTime.UtcNow.ToString("o");long id;using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;if(group.Id<=0)cmd.CommandText="INSERT INTO customer_groups(name,is_active,created_at) VALUES(@name,@active,@now); SELECT last_insert_rowid();";else{cmd.CommandText="UPDATE customer_groups SET name=@name,is_active=@active WHERE id=@id; SELECT @id;";cmd.Parameters.AddWithValue("@id",group.Id);}cmd.Parameters.AddWithValue("@name",group.Name.Trim());cmd.Parameters.AddWithValue("@active",group.IsActive?1:0);cmd.Parameters.AddWithValue("@now",now);id=Convert.ToInt64(cmd.ExecuteScalar());}ReplenishmentRepository.Audit(cn,tx,userId,"CUSTOMER_GROUP_SAVED","CustomerGroup",id,group.Name,now);tx.Commit();return id;}
        }
        /// <summary>
        /// A null groupId removes the membership row. Otherwise ON CONFLICT(customer_id) needs a
        /// unique key on customer_id, so a customer holds at most one group and reassigning
        /// replaces it.
        /// </summary>
        public void AssignCustomerGroup(long customerId, long? groupId, long userId)
        {
            if(customerId<=0)throw new InvalidOperationException("Оберіть клієнта.");
            using(var cn=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(cn)){var now=DateTime.UtcNow.ToString("o");using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;if(groupId.HasValue){cmd.CommandText="INSERT INTO customer_group_members(customer_id,customer_group_id) VALUES(@customer,@group) ON CONFLICT(customer_id) DO UPDATE SET customer_group_id=excluded.customer_group_id;";cmd.Parameters.AddWithValue("@group",groupId.Value);}else cmd.CommandText="DELETE FROM customer_group_members WHERE customer_id=@customer;";cmd.Parameters.AddWithValue("@customer",customerId);cmd.ExecuteNonQuery();}ReplenishmentRepository.Audit(cn,tx,userId,"CUSTOMER_GROUP_ASSIGNED","Customer",customerId,groupId.HasValue?groupId.Value.ToString():"none",now);tx.Commit();}
        }
        public long? GetCustomerGroupId(long customerId)
        {
            // Returns null when the customer has no membership row.
            using(var cn=Database.OpenConnection())using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT customer_group_id FROM customer_group_members WHERE customer_id=@id;";cmd.Parameters.AddWithValue("@id",customerId);var o=cmd.ExecuteScalar();return o==null||o==DBNull.Value?(long?)null:Convert.ToInt64(o);}
        }
        public decimal GetLoyaltyBalance(long customerId)
        {
            // A customer without a loyalty_accounts row reads as a balance of 0.
            using(var cn=Database.OpenConnection())using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT COALESCE(CAST(balance AS REAL),0) FROM loyalty_accounts WHERE customer_id=@id;";cmd.Parameters.AddWithValue("@id",customerId);var o=cmd.ExecuteScalar();return o==null||o==DBNull.Value?0m:Dec(o);}
        }
        /// <summary>
        /// A positive amount accrues points and a negative amount spends them; zero and
        /// non-positive customer ids are rejected.
        /// </summary>
        public void AdjustLoyalty(long customerId, decimal amount, string comment, long userId)
        {
            if(customerId<=0||amount==0m)throw new InvalidOperationException("Оберіть клієнта та введіть ненульову суму бонусів.");
            // The balance is read inside the write transaction before the new value is computed.
            // With balance 40, an amount of -50 would give -10 and throws, while -30 leaves 10.
            using(var cn=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(cn)){var now=DateTime.UtcNow.ToString("o");decimal current;using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(CAST(balance AS REAL),0) FROM loyalty_accounts WHERE customer_id=@id;";cmd.Parameters.AddWithValue("@id",customerId);var o=cmd.ExecuteScalar();current=o==null||o==DBNull.Value?0m:Dec(o);}if(current+amount<0m)throw new InvalidOperationException("Недостатньо бонусів на рахунку.");
                // The upsert stores the computed absolute balance rather than adding to the old
                // one, and it records the ledger row with a NULL sale_id. The transaction type
                // follows the sign of the amount. The audit text formats the amount with N2 in the
                // current culture.
                using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO loyalty_accounts(customer_id,balance,updated_at) VALUES(@customer,@balance,@now) ON CONFLICT(customer_id) DO UPDATE SET balance=excluded.balance,updated_at=excluded.updated_at; INSERT INTO loyalty_transactions(customer_id,transaction_type,amount,sale_id,comment,user_id,created_at) VALUES(@customer,@type,@amount,NULL,@comment,@user,@now);";cmd.Parameters.AddWithValue("@customer",customerId);cmd.Parameters.AddWithValue("@balance",D(current+amount));cmd.Parameters.AddWithValue("@type",amount>0?"ManualAccrual":"ManualSpend");cmd.Parameters.AddWithValue("@amount",D(amount));cmd.Parameters.AddWithValue("@comment",Db(comment));cmd.Parameters.AddWithValue("@user",userId);cmd.Parameters.AddWithValue("@now",now);cmd.ExecuteNonQuery();}ReplenishmentRepository.Audit(cn,tx,userId,"LOYALTY_ADJUSTED","Customer",customerId,amount.ToString("N2")+"; "+comment,now);tx.Commit();}
        }

        /// <summary>
        /// Only an upper expiry bound applies, so batches that have already expired are included. A
        /// negative expiryWithinDays is treated as 0, and unless includeEmpty is set, batches with
        /// quantity of 0 or less are left out. Results are sorted by soonest expiry.
        /// </summary>
        public List<InventoryBatch> GetBatches(int expiryWithinDays=3650, bool includeEmpty=false)
        {
            var list=new List<InventoryBatch>();
            using(var cn=Database.OpenConnection())using(var cmd=cn.CreateCommand()){cmd.CommandText=@"
SELECT b.id,b.product_id,COALESCE(p.internal_code,''),p.name,b.warehouse_id,w.name,COALESCE(b.batch_number,''),b.expiry_date,b.quantity,b.unit_cost,b.supplier_id,COALESCE(s.name,''),COALESCE(b.comment,'')
FROM inventory_batches b JOIN products p ON p.id=b.product_id JOIN warehouses w ON w.id=b.warehouse_id LEFT JOIN suppliers s ON s.id=b.supplier_id
WHERE (@empty=1 OR CAST(b.quantity AS REAL)>0) AND b.expiry_date<=@until ORDER BY b.expiry_date,p.name COLLATE NOCASE;";cmd.Parameters.AddWithValue("@empty",includeEmpty?1:0);cmd.Parameters.AddWithValue("@until",DateTime.Today.AddDays(Math.Max(0,expiryWithinDays)).ToString("yyyy-MM-dd"));using(var r=cmd.ExecuteReader())while(r.Read())list.Add(new InventoryBatch{Id=r.GetInt64(0),ProductId=r.GetInt64(1),InternalCode=r.GetString(2),ProductName=r.GetString(3),WarehouseId=r.GetInt64(4),WarehouseName=r.GetString(5),BatchNumber=r.GetString(6),ExpiryDate=DateTime.Parse(r.GetString(7)),Quantity=Dec(r.GetValue(8)),UnitCost=Dec(r.GetValue(9)),SupplierId=r.IsDBNull(10)?(long?)null:r.GetInt64(10),SupplierName=r.GetString(11),Comment=r.GetString(12)});}return list;
        }
        public long SaveBatch(InventoryBatch b, long userId)
        {
            // Product and warehouse ids must be positive, and the quantity must not be negative,
            // before anything is written.
            if(b==null||b.ProductId<=0||b.WarehouseId<=0)throw new InvalidOperationException("Оберіть товар і склад.");
            if(b.Quantity<0)throw new InvalidOperationException("Кількість партії не може бути від’ємною.");
            // New batches get a NULL purchase_session_id, and updates do not change it or
            // created_by/created_at. The audit records the raw BatchNumber.
            using(var cn=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(cn)){var now=DateTime.UtcNow.ToString("o");long id;using(var cmd=cn.CreateCommand()){cmd.Transaction=tx;if(b.Id<=0)cmd.CommandText="INSERT INTO inventory_batches(product_id,warehouse_id,batch_number,expiry_date,quantity,unit_cost,supplier_id,purchase_session_id,comment,created_by,created_at,updated_at) VALUES(@product,@warehouse,@batch,@expiry,@qty,@cost,@supplier,NULL,@comment,@user,@now,@now); SELECT last_insert_rowid();";else{cmd.CommandText="UPDATE inventory_batches SET product_id=@product,warehouse_id=@warehouse,batch_number=@batch,expiry_date=@expiry,quantity=@qty,unit_cost=@cost,supplier_id=@supplier,comment=@comment,updated_at=@now WHERE id=@id; SELECT @id;";cmd.Parameters.AddWithValue("@id",b.Id);}cmd.Parameters.AddWithValue("@product",b.ProductId);cmd.Parameters.AddWithValue("@warehouse",b.WarehouseId);cmd.Parameters.AddWithValue("@batch",Db(b.BatchNumber));cmd.Parameters.AddWithValue("@expiry",b.ExpiryDate.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@qty",D(b.Quantity));cmd.Parameters.AddWithValue("@cost",D(b.UnitCost));cmd.Parameters.AddWithValue("@supplier",b.SupplierId.HasValue?(object)b.SupplierId.Value:DBNull.Value);cmd.Parameters.AddWithValue("@comment",Db(b.Comment));cmd.Parameters.AddWithValue("@user",userId);cmd.Parameters.AddWithValue("@now",now);id=Convert.ToInt64(cmd.ExecuteScalar());}ReplenishmentRepository.Audit(cn,tx,userId,"INVENTORY_BATCH_SAVED","InventoryBatch",id,b.BatchNumber,now);tx.Commit();return id;}
        }

        /// <summary>
        /// All queries share one connection without a transaction, so each figure is read
        /// separately.
        /// </summary>
        public AdvancedAnalyticsSummary GetAnalyticsSummary()
        {
            var r=new AdvancedAnalyticsSummary();
            using(var cn=Database.OpenConnection()){
                r.ActiveProducts=Int(cn,"SELECT COUNT(*) FROM products WHERE is_active=1;");
                // Stock is the sum of stock_movements quantities. A product with no movements
                // counts as 0 and so as out of stock.
                r.OutOfStockProducts=Int(cn,"SELECT COUNT(*) FROM products p WHERE p.is_active=1 AND COALESCE((SELECT SUM(CAST(quantity AS REAL)) FROM stock_movements sm WHERE sm.product_id=p.id),0)<=0;");
                // Counts only products whose minimum_stock is above zero. Because the test is <=,
                // out-of-stock products are counted here too: with minimum 5 and stock 0, the
                // product appears in both counts.
                r.LowStockProducts=Int(cn,"SELECT COUNT(*) FROM products p WHERE p.is_active=1 AND CAST(p.minimum_stock AS REAL)>0 AND COALESCE((SELECT SUM(CAST(quantity AS REAL)) FROM stock_movements sm WHERE sm.product_id=p.id),0)<=CAST(p.minimum_stock AS REAL);");
                // posted_at is compared as ISO "o" text against UTC now minus 60 days. The Int
                // helper binds this value as @from.
                r.NoSales60Days=Int(cn,"SELECT COUNT(*) FROM products p WHERE p.is_active=1 AND NOT EXISTS(SELECT 1 FROM sale_items si JOIN sales s ON s.id=si.sale_id WHERE si.product_id=p.id AND s.status='Posted' AND s.posted_at>=@from);",DateTime.UtcNow.AddDays(-60).ToString("o"));
                // Values stock at the product's current purchase and retail prices. Negative stock
                // adds nothing to either total.
                using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT COALESCE(SUM(CASE WHEN stock>0 THEN stock*cost ELSE 0 END),0),COALESCE(SUM(CASE WHEN stock>0 THEN stock*retail ELSE 0 END),0) FROM (SELECT p.id,CAST(p.purchase_price AS REAL) cost,CAST(p.retail_price AS REAL) retail,COALESCE(SUM(CAST(sm.quantity AS REAL)),0) stock FROM products p LEFT JOIN stock_movements sm ON sm.product_id=p.id WHERE p.is_active=1 GROUP BY p.id);";using(var x=cmd.ExecuteReader())if(x.Read()){r.InventoryCost=Dec(x.GetValue(0));r.InventoryRetail=Dec(x.GetValue(1));}}
                // Gross profit is line_total minus unit_cost times quantity, summed over posted
                // sales from the last 30 days.
                using(var cmd=cn.CreateCommand()){cmd.CommandText="SELECT COALESCE(SUM(CAST(si.line_total AS REAL)),0),COALESCE(SUM(CAST(si.line_total AS REAL)-CAST(si.unit_cost AS REAL)*CAST(si.quantity AS REAL)),0) FROM sale_items si JOIN sales s ON s.id=si.sale_id WHERE s.status='Posted' AND s.posted_at>=@from;";cmd.Parameters.AddWithValue("@from",DateTime.UtcNow.AddDays(-30).ToString("o"));using(var x=cmd.ExecuteReader())if(x.Read()){r.Sales30Days=Dec(x.GetValue(0));r.GrossProfit30Days=Dec(x.GetValue(1));}}
                r.CustomerDebt=Scalar(cn,"SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions;");
                // Supplier debt is the total of posted purchase sessions minus all supplier
                // payments.
                r.SupplierDebt=Scalar(cn,"SELECT COALESCE((SELECT SUM(CAST(ps.total_cost AS REAL)) FROM purchase_sessions ps WHERE ps.status='Posted'),0)-COALESCE((SELECT SUM(CAST(sp.amount AS REAL)) FROM supplier_payments sp),0);");
            }
            return r;
        }

        /// <summary>
        /// limit is raised to at least 1.
        /// </summary>
        public List<ProductInsightRow> GetProductInsights(int limit=1000)
        {
            var list=new List<ProductInsightRow>();
            // Quantity, revenue and profit count only sales from the last 30 days, but last_sale
            // spans all posted sales. A product never sold gets 9999 days since its last sale.
            // DaysCover divides stock by average daily sales: stock 20 with 60 units sold gives 2
            // per day and 10 days. No sales gives 999, and negative stock gives 0.
            using(var cn=Database.OpenConnection())using(var cmd=cn.CreateCommand()){cmd.CommandText=@"
SELECT p.id,COALESCE(p.internal_code,''),p.name,COALESCE(pc.name,''),COALESCE(st.qty,0),CASE WHEN COALESCE(st.qty,0)>0 THEN st.qty*CAST(p.purchase_price AS REAL) ELSE 0 END,COALESCE(sa.qty,0),COALESCE(sa.revenue,0),COALESCE(sa.profit,0),sa.last_sale
FROM products p LEFT JOIN product_categories pc ON pc.id=p.category_id
LEFT JOIN (SELECT product_id,SUM(CAST(quantity AS REAL)) qty FROM stock_movements GROUP BY product_id) st ON st.product_id=p.id
LEFT JOIN (SELECT si.product_id,SUM(CASE WHEN s.posted_at>=@from THEN CAST(si.quantity AS REAL) ELSE 0 END) qty,SUM(CASE WHEN s.posted_at>=@from THEN CAST(si.line_total AS REAL) ELSE 0 END) revenue,SUM(CASE WHEN s.posted_at>=@from THEN CAST(si.line_total AS REAL)-CAST(si.quantity AS REAL)*CAST(si.unit_cost AS REAL) ELSE 0 END) profit,MAX(s.posted_at) last_sale FROM sale_items si JOIN sales s ON s.id=si.sale_id WHERE s.status='Posted' GROUP BY si.product_id) sa ON sa.product_id=p.id
WHERE p.is_active=1 ORDER BY COALESCE(sa.revenue,0) DESC,p.name COLLATE NOCASE LIMIT @limit;";cmd.Parameters.AddWithValue("@from",DateTime.UtcNow.AddDays(-30).ToString("o"));cmd.Parameters.AddWithValue("@limit",Math.Max(1,limit));using(var r=cmd.ExecuteReader())while(r.Read()){var units=Dec(r.GetValue(6));var stock=Dec(r.GetValue(4));DateTime? last=r.IsDBNull(9)?(DateTime?)null:DateTime.Parse(r.GetString(9));list.Add(new ProductInsightRow{ProductId=r.GetInt64(0),InternalCode=r.GetString(1),ProductName=r.GetString(2),CategoryName=r.GetString(3),Stock=stock,InventoryCost=Dec(r.GetValue(5)),Sold30Days=units,Revenue30Days=Dec(r.GetValue(7)),GrossProfit30Days=Dec(r.GetValue(8)),DaysSinceLastSale=last.HasValue?(DateTime.Today-last.Value.ToLocalTime().Date).Days:9999,DaysCover=units>0?Math.Max(0,stock/(units/30m)):999m});}}
            // The revenue total covers only the rows returned, so the classes depend on limit.
            decimal total=list.Sum(x=>x.Revenue30Days),run=0;
            // Rows are already sorted by revenue descending. For revenues 50, 30, 15 and 5, the
            // running shares 0.5 and 0.8 give A, 0.95 gives B and 1.0 gives C; zero total revenue
            // makes every row C. The state label is checked in this order: no stock, then 60 or
            // more days without a sale, then cover under 7 days, then normal.
            foreach(var x in list){run+=x.Revenue30Days;var ratio=total<=0?1m:run/total;x.AbcClass=ratio<=0.80m?"A":(ratio<=0.95m?"B":"C");x.State=x.Stock<=0?"Немає в наявності":(x.DaysSinceLastSale>=60?"Без продажів":(x.DaysCover<7?"Ризик дефіциту":"Норма"));}
            return list;
        }

        public void LogLabelPrint(long productId, int copies, decimal retailPrice, string template, long userId)
        {
            // Writes one row without a transaction or audit entry, with copies raised to at least
            // 1 and a null template stored as "Standard".
            using(var cn=Database.OpenConnection())using(var cmd=cn.CreateCommand()){cmd.CommandText="INSERT INTO label_print_log(product_id,copies,retail_price,template_code,user_id,printed_at) VALUES(@product,@copies,@price,@template,@user,@now);";cmd.Parameters.AddWithValue("@product",productId);cmd.Parameters.AddWithValue("@copies",Math.Max(1,copies));cmd.Parameters.AddWithValue("@price",D(retailPrice));cmd.Parameters.AddWithValue("@template",template??"Standard");cmd.Parameters.AddWithValue("@user",userId);cmd.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));cmd.ExecuteNonQuery();}
        }
        private static int Int(SqliteConnection c,string sql,string parameter=null){using(var cmd=c.CreateCommand()){cmd.CommandText=sql;if(parameter!=null)cmd.Parameters.AddWithValue("@from",parameter);return Convert.ToInt32(cmd.ExecuteScalar());}}
        private static decimal Scalar(SqliteConnection c,string sql){using(var cmd=c.CreateCommand()){cmd.CommandText=sql;return Dec(cmd.ExecuteScalar());}}
        /// <summary>
        /// Parses with the invariant culture, so text such as "12.5" written by D reads back the
        /// same under any locale.
        /// </summary>
        private static decimal Dec(object v){return Convert.ToDecimal(v,System.Globalization.CultureInfo.InvariantCulture);}
        /// <summary>
        /// Always uses '.' as the decimal separator, so 12.5 is stored as "12.5" whatever the
        /// current culture is.
        /// </summary>
        private static string D(decimal v){return v.ToString(System.Globalization.CultureInfo.InvariantCulture);}
        /// <summary>
        /// Blank or whitespace-only text is stored as NULL, and any other text is trimmed.
        /// </summary>
        private static object Db(string v){return string.IsNullOrWhiteSpace(v)?(object)DBNull.Value:v.Trim();}
    }
}
