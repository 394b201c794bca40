/*
 * Reads and writes products, their barcodes, categories, price history and purchase history in a
 * SQLite database, opening a fresh connection from Database for most public calls. The product
 * readers share one projection whose stock figure is the summed quantity of stock_movements rows
 * with warehouse_id 1, and they map columns into Product by position. Writes that touch several
 * tables run inside one transaction. SaveInTransaction reserves a five-digit internal code through
 * the app_meta counter when needed, rewrites barcodes, and appends price history and an audit row.
 * The public *InTransaction methods fold these steps into a transaction the caller already holds,
 * while Save and ReserveNextInternalCode wrap them in their own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Data;

/// <summary>
/// Declares no fields. Each call works either on its own connection or on the connection and
/// transaction passed in.
/// </summary>
public sealed class ProductRepository
{
    /// <summary>
    /// Forwards the text as AnyText with activeOnly false, so inactive products are included. A
    /// null or blank query becomes an empty AnyText after Clean, which matches every product up to
    /// limit.
    /// </summary>
    public List<Product> Search(string? query,int limit=500)
    {
        // Quick header search uses the same fuzzy matching path as
        // advanced search, including barcodes, internal codes and product names.
        return SearchAdvanced(new ProductSearchCriteria{AnyText=query},limit,false);
    }

    /// <summary>
    /// Every criterion is trimmed, and an empty one switches its SQL filter off, so a default
    /// criteria object returns the first limit products by name. Relevance orders the rows. With
    /// Name set it is the fuzzy name score. Otherwise, with AnyText set, it is the highest of the
    /// fuzzy name score, 100 for an internal-code hit, 98 for a barcode hit, 96 for a SKU hit and
    /// the fuzzy category score. For example, AnyText that matches only one barcode scores 98 and
    /// ranks above a SKU-only hit at 96.
    /// </summary>
    public List<Product> SearchAdvanced(ProductSearchCriteria? criteria,int limit=500,bool activeOnly=false)
    {
        // A null criteria behaves as an empty one, so no filter applies.
        criteria ??= new ProductSearchCriteria();
        var result=new List<Product>();
        // The connection and command are disposed at method exit, after the reader loop has
        // finished.
        using var conn=Database.OpenConnection();
        // Text filters accept plain normalized containment or a fuzzy score of at least 55 for
        // names and 70 for categories. Price bounds are compared after CAST to REAL, so values
        // stored as text compare numerically. limited_text cuts the window to @limit only when no
        // stock bound is set. With a stock bound, LIMIT -1 keeps every text match, because cutting
        // first could leave the first @limit rows all outside the stock range and hide later rows
        // that satisfy it. The final LIMIT then trims the stock-filtered rows.
        using var cmd=conn.CreateCommand();

        // Low-power optimization: match the product projection first,
        // evaluate SQLite numeric filters with CAST(... AS REAL), then
        // materialize stock and barcode details only for the result page.
        cmd.CommandText=@"
WITH base_products AS (
    SELECT p.id,
           COALESCE(p.internal_code, '') AS internal_code,
           COALESCE(p.sku, '') AS sku,
           p.name,
           p.category_id,
           COALESCE(c.name, '') AS category_name,
           p.unit_name,
           p.purchase_price,
           p.retail_price,
           p.minimum_price,
           p.minimum_stock,
           p.is_active,
           p.is_weighted
    FROM products p
    LEFT JOIN product_categories c ON c.id=p.category_id
    WHERE (@activeOnly = 0 OR p.is_active = 1)
),
matched_text AS (
    SELECT bp.*,
           CASE
             WHEN @name <> '' THEN fuzzy_score_ci(name,@name)
             WHEN @any <> '' THEN MAX(
                 fuzzy_score_ci(name,@any),
                 CASE WHEN normalized_contains_ci(internal_code,@any)=1 THEN 100 ELSE 0 END,
                 CASE WHEN normalized_contains_ci(sku,@any)=1 THEN 96 ELSE 0 END,
                 CASE WHEN EXISTS (
                     SELECT 1 FROM product_barcodes pb_any
                     WHERE pb_any.product_id=bp.id
                       AND normalized_contains_ci(pb_any.barcode,@any)=1
                 ) THEN 98 ELSE 0 END,
                 fuzzy_score_ci(category_name,@any))
             ELSE 0
           END AS relevance
    FROM base_products bp
    WHERE
        (@any = '' OR normalized_contains_ci(name,@any)=1 OR fuzzy_score_ci(name,@any)>=55 OR
                     normalized_contains_ci(internal_code,@any)=1 OR normalized_contains_ci(sku,@any)=1 OR
                     EXISTS (SELECT 1 FROM product_barcodes pb_any
                             WHERE pb_any.product_id=bp.id AND normalized_contains_ci(pb_any.barcode,@any)=1) OR
                     normalized_contains_ci(category_name,@any)=1 OR fuzzy_score_ci(category_name,@any)>=70)
    AND (@code = '' OR normalized_contains_ci(internal_code,@code)=1)
    AND (@name = '' OR normalized_contains_ci(name,@name)=1 OR fuzzy_score_ci(name,@name)>=55)
    AND (@sku = '' OR normalized_contains_ci(sku,@sku)=1)
    AND (@barcode = '' OR EXISTS (
        SELECT 1 FROM product_barcodes pb_filter
        WHERE pb_filter.product_id=bp.id
          AND normalized_contains_ci(pb_filter.barcode,@barcode)=1
    ))
    AND (@category = '' OR normalized_contains_ci(category_name,@category)=1 OR fuzzy_score_ci(category_name,@category)>=70)
    AND (@priceFrom IS NULL OR CAST(retail_price AS REAL) >= CAST(@priceFrom AS REAL))
    AND (@priceTo IS NULL OR CAST(retail_price AS REAL) <= CAST(@priceTo AS REAL))
),
limited_text AS (
    -- v0.18 low-power optimization: barcode lists and stock totals are materialized
    -- only after the text result window is known. With no stock filter an ordinary
    -- name/code search therefore touches at most @limit product histories.
    SELECT *
    FROM matched_text
    ORDER BY relevance DESC, name COLLATE NOCASE
    LIMIT CASE WHEN @hasStockFilter = 0 THEN @limit ELSE -1 END
),
product_data AS (
    SELECT mt.*,
           COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
                     FROM stock_movements sm
                     WHERE sm.product_id=mt.id AND sm.warehouse_id=1), 0) AS stock_quantity,
           COALESCE((SELECT GROUP_CONCAT(pb.barcode, ', ')
                     FROM product_barcodes pb WHERE pb.product_id=mt.id), '') AS barcode_list
    FROM limited_text mt
)
SELECT id, internal_code, sku, name, category_id, category_name, unit_name,
       purchase_price, retail_price, minimum_price, minimum_stock, is_active,
       is_weighted, stock_quantity, barcode_list
FROM product_data
WHERE (@stockFrom IS NULL OR CAST(stock_quantity AS REAL) >= CAST(@stockFrom AS REAL))
  AND (@stockTo IS NULL OR CAST(stock_quantity AS REAL) <= CAST(@stockTo AS REAL))
ORDER BY relevance DESC, name COLLATE NOCASE
LIMIT @limit;";

        // The flags are passed as 1 or 0 because the SQL compares @activeOnly and @hasStockFilter
        // with integers.
        cmd.Parameters.AddWithValue("@activeOnly",activeOnly?1:0);
        // Text parameters are never null: Clean turns null into an empty string, and the SQL tests
        // for that empty string to skip a filter.
        cmd.Parameters.AddWithValue("@any",Clean(criteria.AnyText));
        cmd.Parameters.AddWithValue("@code",Clean(criteria.InternalCode));
        cmd.Parameters.AddWithValue("@name",Clean(criteria.Name));
        cmd.Parameters.AddWithValue("@sku",Clean(criteria.Sku));
        cmd.Parameters.AddWithValue("@barcode",Clean(criteria.Barcode));
        cmd.Parameters.AddWithValue("@category",Clean(criteria.Category));
        // Numeric bounds are passed as invariant-culture strings. When a bound is unset, DBNull is
        // passed so the IS NULL test skips it; the SQL casts both sides to REAL.
        cmd.Parameters.AddWithValue("@priceFrom",criteria.PriceFrom.HasValue?ToDb(criteria.PriceFrom.Value):DBNull.Value);
        cmd.Parameters.AddWithValue("@priceTo",criteria.PriceTo.HasValue?ToDb(criteria.PriceTo.Value):DBNull.Value);
        cmd.Parameters.AddWithValue("@stockFrom",criteria.StockFrom.HasValue?ToDb(criteria.StockFrom.Value):DBNull.Value);
        cmd.Parameters.AddWithValue("@stockTo",criteria.StockTo.HasValue?ToDb(criteria.StockTo.Value):DBNull.Value);
        // Set when either stock bound exists. It decides whether limited_text applies the limit
        // before stock totals are computed.
        cmd.Parameters.AddWithValue("@hasStockFilter",criteria.StockFrom.HasValue||criteria.StockTo.HasValue?1:0);
        // A zero or negative limit is raised to 1, so the query asks for at least one row.
        cmd.Parameters.AddWithValue("@limit",limit<1?1:limit);

        using var r=cmd.ExecuteReader();
        // Columns are read by position, so their order must match the final SELECT list, from 0
        // for id through 13 for stock_quantity and 14 for barcode_list.
        while(r.Read()){
            // ToDecimal accepts whatever storage class SQLite returns for the price and stock
            // columns and yields 0 for NULL or unparsable values. is_active and is_weighted count
            // as true only when they equal exactly 1.
            var p=new Product{Id=r.GetInt64(0),InternalCode=r.GetString(1),Sku=r.GetString(2),Name=r.GetString(3),
                CategoryId=r.IsDBNull(4)?null:r.GetInt64(4),CategoryName=r.GetString(5),UnitName=r.GetString(6),
                PurchasePrice=ToDecimal(r.GetValue(7)),RetailPrice=ToDecimal(r.GetValue(8)),MinimumPrice=ToDecimal(r.GetValue(9)),MinimumStock=ToDecimal(r.GetValue(10)),
                IsActive=r.GetInt64(11)==1L,IsWeighted=r.GetInt64(12)==1L,StockQuantity=ToDecimal(r.GetValue(13))};

            // barcode_list is never NULL, because the SQL wraps it in COALESCE with an empty
            // string.
            string barcodes=r.GetString(14);
            // GROUP_CONCAT joined the barcodes with ", ", so splitting on that separator rebuilds
            // the list; empty pieces are dropped.
            if(!string.IsNullOrWhiteSpace(barcodes))p.Barcodes.AddRange(barcodes.Split(new[]{", "},StringSplitOptions.RemoveEmptyEntries));
            result.Add(p);
        }
        return result;
    }


    /// <summary>
    /// Loads every product, active or not, ordered by name ignoring case and then by id. Barcodes
    /// are filled by a second query over the whole barcode table instead of one subquery per row.
    /// </summary>
    public List<Product> GetAllForExcelExport()
    {
        var result=new List<Product>();
        // Maps each product id to the same Product object held in result, so the barcode pass can
        // attach barcodes to the objects being returned.
        var byId=new Dictionary<long,Product>();

        using(var conn=Database.OpenConnection())
        {
            // Stock comes from one grouped pass over stock_movements for warehouse_id 1, joined to
            // products; products with no movements get 0 through COALESCE.
            using(var cmd=conn.CreateCommand())
            {
                cmd.CommandText=@"
WITH stock AS (
    SELECT product_id, SUM(CAST(quantity AS REAL)) AS stock_quantity
    FROM stock_movements
    WHERE warehouse_id=1
    GROUP BY product_id
)
SELECT p.id, COALESCE(p.internal_code,''), COALESCE(p.sku,''), p.name,
       p.category_id, COALESCE(c.name,''), p.unit_name, p.purchase_price,
       p.retail_price, p.minimum_price, p.minimum_stock, p.is_active, p.is_weighted,
       COALESCE(stock.stock_quantity,0)
FROM products p
LEFT JOIN product_categories c ON c.id=p.category_id
LEFT JOIN stock ON stock.product_id=p.id
ORDER BY p.name COLLATE NOCASE, p.id;";

                using var r=cmd.ExecuteReader();
                while(r.Read())
                {
                    // Uses the same positional mapping as SearchAdvanced, without the barcode
                    // column, which this query does not return.
                    var p=new Product{Id=r.GetInt64(0),InternalCode=r.GetString(1),Sku=r.GetString(2),Name=r.GetString(3),
                        CategoryId=r.IsDBNull(4)?null:r.GetInt64(4),CategoryName=r.GetString(5),UnitName=r.GetString(6),
                        PurchasePrice=ToDecimal(r.GetValue(7)),RetailPrice=ToDecimal(r.GetValue(8)),MinimumPrice=ToDecimal(r.GetValue(9)),MinimumStock=ToDecimal(r.GetValue(10)),
                        IsActive=r.GetInt64(11)==1L,IsWeighted=r.GetInt64(12)==1L,StockQuantity=ToDecimal(r.GetValue(13))};

                    result.Add(p);
                    byId[p.Id]=p;
                }
            }

            // The first reader is disposed when its block closes, before this second command runs
            // on the same connection.
            using(var cmd=conn.CreateCommand())
            {
                // Ordering by product_id and then id keeps each product's barcodes in id order.
                cmd.CommandText="SELECT product_id, barcode FROM product_barcodes ORDER BY product_id, id;";
                using var r=cmd.ExecuteReader();
                while(r.Read())
                {
                    // Rows whose product_id is not among the loaded products are skipped.
                    if(byId.TryGetValue(r.GetInt64(0),out var p))
                        p.Barcodes.Add(r.GetString(1));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns null when no product has the id. Otherwise it loads the product row with its
    /// warehouse_id 1 stock, then its barcodes ordered by id, both on one connection.
    /// </summary>
    public Product? GetById(long id)
    {
        Product? p=null;
        using var conn=Database.OpenConnection();
        // The early return inside this block disposes the reader, command and connection before
        // leaving.
        using(var cmd=conn.CreateCommand()){cmd.CommandText=@"
SELECT p.id, COALESCE(p.internal_code, ''), COALESCE(p.sku, ''), p.name,
       p.category_id, COALESCE(c.name, ''), p.unit_name, p.purchase_price,
       p.retail_price, p.minimum_price, p.minimum_stock, p.is_active, p.is_weighted,
       COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
                 FROM stock_movements sm
                 WHERE sm.product_id=p.id AND sm.warehouse_id=1), 0)
FROM products p
LEFT JOIN product_categories c ON c.id = p.category_id
WHERE p.id = @id;";cmd.Parameters.AddWithValue("@id",id);using var r=cmd.ExecuteReader(); if(!r.Read())return null;
            p=new Product{Id=r.GetInt64(0),InternalCode=r.GetString(1),Sku=r.GetString(2),Name=r.GetString(3),
                CategoryId=r.IsDBNull(4)?null:r.GetInt64(4),CategoryName=r.GetString(5),UnitName=r.GetString(6),
                PurchasePrice=ToDecimal(r.GetValue(7)),RetailPrice=ToDecimal(r.GetValue(8)),MinimumPrice=ToDecimal(r.GetValue(9)),MinimumStock=ToDecimal(r.GetValue(10)),
                IsActive=r.GetInt64(11)==1L,IsWeighted=r.GetInt64(12)==1L,StockQuantity=ToDecimal(r.GetValue(13))};}
        // By this point p is set, because the first block returns when no row was read.
        using(var cmd=conn.CreateCommand()){cmd.CommandText="SELECT barcode FROM product_barcodes WHERE product_id=@id ORDER BY id;";cmd.Parameters.AddWithValue("@id",id);using var r=cmd.ExecuteReader();while(r.Read())p.Barcodes.Add(r.GetString(0));}
        return p;
    }

    /// <summary>
    /// Compares the trimmed input with stored barcodes for exact equality. A null or blank input
    /// returns an empty list without touching the database. Every product that carries the barcode
    /// is returned, in id order.
    /// </summary>
    public List<Product> GetProductsByBarcodeExact(string? barcode)
    {
        string clean=Clean(barcode);
        return clean.Length==0
            ?new List<Product>()
            :LoadExactProducts("EXISTS (SELECT 1 FROM product_barcodes pb_match WHERE pb_match.product_id=p.id AND pb_match.barcode=@value)",clean);
    }

    /// <summary>
    /// Returns the match with the lowest id, or null when there is none.
    /// </summary>
    public Product? GetByBarcodeExact(string? barcode)
    {
        var matches=GetProductsByBarcodeExact(barcode);
        return matches.Count>0?matches[0]:null;
    }

    /// <summary>
    /// Same shape as the barcode lookup, but tests products.internal_code for equality with the
    /// trimmed input.
    /// </summary>
    public List<Product> GetProductsByInternalCodeExact(string? internalCode)
    {
        string clean=Clean(internalCode);
        return clean.Length==0
            ?new List<Product>()
            :LoadExactProducts("p.internal_code=@value",clean);
    }

    /// <summary>
    /// Returns the lowest-id product with that internal code, or null.
    /// </summary>
    public Product? GetByInternalCodeExact(string? internalCode)
    {
        var matches=GetProductsByInternalCodeExact(internalCode);
        return matches.Count>0?matches[0]:null;
    }

    private static List<Product> LoadExactProducts(string predicate,string value)
    {
        var products=new List<Product>();
        using var conn=Database.OpenConnection();
        using var cmd=conn.CreateCommand();
        cmd.CommandText=@"
SELECT p.id, COALESCE(p.internal_code,''), COALESCE(p.sku,''), p.name,
       p.category_id, COALESCE(c.name,''), p.unit_name, p.purchase_price,
       p.retail_price, p.minimum_price, p.minimum_stock, p.is_active, p.is_weighted,
       COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
                 FROM stock_movements sm
                 WHERE sm.product_id=p.id AND sm.warehouse_id=1),0) AS stock_quantity,
       COALESCE((SELECT GROUP_CONCAT(pb.barcode, ', ')
                 FROM product_barcodes pb WHERE pb.product_id=p.id),'') AS barcode_list
FROM products p
LEFT JOIN product_categories c ON c.id=p.category_id
WHERE "+predicate+@"
ORDER BY p.id;";
        cmd.Parameters.AddWithValue("@value",value);
        using var r=cmd.ExecuteReader();
        while(r.Read())
        {
            var p=new Product{Id=r.GetInt64(0),InternalCode=r.GetString(1),Sku=r.GetString(2),Name=r.GetString(3),
                CategoryId=r.IsDBNull(4)?null:r.GetInt64(4),CategoryName=r.GetString(5),UnitName=r.GetString(6),
                PurchasePrice=ToDecimal(r.GetValue(7)),RetailPrice=ToDecimal(r.GetValue(8)),MinimumPrice=ToDecimal(r.GetValue(9)),MinimumStock=ToDecimal(r.GetValue(10)),
                IsActive=r.GetInt64(11)==1L,IsWeighted=r.GetInt64(12)==1L,StockQuantity=ToDecimal(r.GetValue(13))};
            // Unpacks barcode_list the same way SearchAdvanced does.
            string barcodeText=r.GetString(14);
            if(!string.IsNullOrWhiteSpace(barcodeText))
                p.Barcodes.AddRange(barcodeText.Split(new[]{", "},StringSplitOptions.RemoveEmptyEntries));
            products.Add(p);
        }
        return products;
    }

    /// <summary>
    /// Resolves a scanned or typed value to one product, and returns null for blank input. For
    /// example, "12345" is five digits, so internal code 12345 is tried first and the barcode
    /// "12345" is consulted only when no product has that code. "123456" or "1234A" go straight to
    /// the barcode lookup.
    /// </summary>
    public Product? GetByBarcodeOrCodeExact(string? value)
    {
        string text=Clean(value);
        if(text.Length==0)return null;

        // A 5-digit value is tried as the internal code first; otherwise the
        // exact barcode match is used.
        if(text.Length==5 && text.All(char.IsDigit))
        {
            var byCode=GetByInternalCodeExact(text);
            if(byCode!=null)return byCode;
        }
        return GetByBarcodeExact(text);
    }

    /// <summary>
    /// Turns null into an empty string and removes surrounding whitespace; every lookup and filter
    /// treats the empty result as no value.
    /// </summary>
    private static string Clean(string? value) => (value??string.Empty).Trim();

    /// <summary>
    /// Reserves a code in its own write transaction and commits it, so the counter advances whether
    /// or not the caller later uses the code. On failure a rollback is attempted, any error from
    /// the rollback is swallowed, and the original exception is rethrown.
    /// </summary>
    public string ReserveNextInternalCode()
    {
        // Standalone reservation in its own write transaction; it reads and
        // increments the same app_meta row as ReserveNextInternalCodeInTransaction.
        using var conn=Database.OpenConnection();
        using var tx=Database.BeginWriteTransaction(conn);
        try
        {
            string code=ReserveNextInternalCode(conn,tx,null);
            tx.Commit();
            return code;
        }
        catch
        {
            try{tx.Rollback();}catch{}
            throw;
        }
    }

    /// <summary>
    /// Starts from the app_meta counter next_product_code, or from 10000 when the counter is
    /// missing, unparsable or below 10000. It walks upward to the first five-digit value that is
    /// not in additionalForbiddenCodes and that no product, draft item or barcode table holds as a
    /// code or barcode. The counter is then stored as that value plus one. For example, with the
    /// counter at 10042, 10042 already used as a barcode and 10043 free, it returns "10043" and
    /// stores 10044. The search never goes below the counter.
    /// </summary>
    private static string ReserveNextInternalCode(SqliteConnection connection,SqliteTransaction tx,ISet<string>? additionalForbiddenCodes)
    {
        if(connection==null)throw new ArgumentNullException(nameof(connection));
        if(tx==null)throw new ArgumentNullException(nameof(tx));

        int next=10000;
        using(var read=connection.CreateCommand())
        {
            read.Transaction=tx;
            read.CommandText="SELECT value FROM app_meta WHERE key='next_product_code';";
            // Convert.ToString turns a missing row into an empty string, which fails TryParse and
            // keeps the 10000 default.
            string raw=Convert.ToString(read.ExecuteScalar());
            if(int.TryParse(raw,out int parsed)&&parsed>=10000)
                next=parsed;
        }

        while(next<=99999)
        {
            using(var exists=connection.CreateCommand())
            {
                exists.Transaction=tx;
                exists.CommandText=@"
SELECT
    (SELECT COUNT(*) FROM products WHERE internal_code=@code) +
    (SELECT COUNT(*) FROM purchase_session_draft_items WHERE internal_code=@code) +
    (SELECT COUNT(*) FROM product_barcodes WHERE barcode=@code) +
    (SELECT COUNT(*) FROM purchase_session_draft_items WHERE barcode=@code) +
    (SELECT COUNT(*) FROM purchase_session_draft_barcodes WHERE barcode=@code);";
                // next is between 10000 and 99999 here, so D5 yields exactly five digits with no
                // padding.
                string code=next.ToString("D5");
                exists.Parameters.AddWithValue("@code",code);
                // The five counts are summed, so a single occurrence in any of the tables rejects
                // the candidate and the loop moves to next plus one.
                int count=Convert.ToInt32(exists.ExecuteScalar());
                if(count==0 && (additionalForbiddenCodes==null || !additionalForbiddenCodes.Contains(code)))
                    break;
            }
            next++;
        }

        // Reached when the stored counter already exceeds 99999 or every remaining candidate is
        // taken.
        if(next>99999)
            throw new InvalidOperationException("Вичерпано діапазон 5-значних кодів товарів.");

        using(var update=connection.CreateCommand())
        {
            // The counter is written inside the caller's transaction, so a rollback also undoes
            // the reservation.
            update.Transaction=tx;
            update.CommandText="INSERT OR REPLACE INTO app_meta(key,value) VALUES('next_product_code', @next);";
            update.Parameters.AddWithValue("@next",(next+1).ToString(CultureInfo.InvariantCulture));
            update.ExecuteNonQuery();
        }

        return next.ToString("D5");
    }

    /// <summary>
    /// Entry point for callers that already hold a transaction; additionalForbiddenCodes excludes
    /// codes they have chosen but not yet written.
    /// </summary>
    public string ReserveNextInternalCodeInTransaction(SqliteConnection connection,SqliteTransaction tx,ISet<string>? additionalForbiddenCodes)=>
        ReserveNextInternalCode(connection,tx,additionalForbiddenCodes);

    /// <summary>
    /// Returns all categories sorted by name, ignoring case.
    /// </summary>
    public List<ProductCategory> GetCategories()
    {
        var result=new List<ProductCategory>();
        using var conn=Database.OpenConnection();
        using var cmd=conn.CreateCommand();
        cmd.CommandText="SELECT id, name FROM product_categories ORDER BY name COLLATE NOCASE;";
        using var r=cmd.ExecuteReader();
        while(r.Read())result.Add(new ProductCategory{Id=r.GetInt64(0),Name=r.GetString(1)});
        return result;
    }

    /// <summary>
    /// Wraps SaveInTransaction in a write transaction, committing on success and rolling back
    /// before rethrowing on any exception. Returns the product id, whether new or existing.
    /// </summary>
    public long Save(Product product,long? userId,string? sourceType=null)
    {
        using var conn=Database.OpenConnection();
        using var tx=Database.BeginWriteTransaction(conn);
        try
        {
            long result=SaveInTransaction(product,userId,conn,tx,sourceType);
            tx.Commit();
            return result;
        }
        catch
        {
            try{tx.Rollback();}catch{}
            throw;
        }
    }

    /// <summary>
    /// Inserts when Id is 0 and updates otherwise, and changes the passed product along the way.
    /// InternalCode may be filled and is trimmed, UnitName is normalized, IsWeighted is derived
    /// from the unit, RetailPrice goes through PricingRules.ToRetailTenth, and Id is set after an
    /// insert. Every statement uses the given transaction, so the code reservation, product row,
    /// barcodes, price history and audit row commit or roll back together with the caller's work.
    /// </summary>
    public long SaveInTransaction(Product product,long? userId,SqliteConnection connection,SqliteTransaction tx,string? sourceType=null)
    {
        if(product==null)throw new ArgumentNullException(nameof(product));
        if(connection==null)throw new ArgumentNullException(nameof(connection));
        if(tx==null)throw new ArgumentNullException(nameof(tx));

        // A blank code is replaced by a freshly reserved one before validation, so a new product
        // does not need to supply a code.
        if(string.IsNullOrWhiteSpace(product.InternalCode))
            product.InternalCode=ReserveNextInternalCode(connection,tx,null);

        product.InternalCode=(product.InternalCode??string.Empty).Trim();
        // The code must be exactly five characters that parse to a value from 10000 to 99999. For
        // example, "01234" parses to 1234 and is rejected, as is "+1234".
        if(product.InternalCode.Length!=5 || !int.TryParse(product.InternalCode,out int primaryProductCode) || primaryProductCode<10000 || primaryProductCode>99999)
            throw new InvalidOperationException("Внутрішній код товару повинен містити рівно 5 цифр (10000–99999).");
        product.UnitName=UnitRules.Normalize(product.UnitName);
        product.IsWeighted=UnitRules.IsMeasuredUnit(product.UnitName);
        // RetailPrice is normalized before the old/new comparison below, so the value compared is
        // the same value that is stored.
        product.RetailPrice=PricingRules.ToRetailTenth(product.RetailPrice);
        // This round-trip UTC timestamp is shared by the product row's timestamps and its
        // price-history entry.
        string now=DateTime.UtcNow.ToString("o");

        bool isNew=product.Id==0;
        decimal oldPurchase=0,oldRetail=0;
        // For an update, the stored prices are read first to decide whether a price-history entry
        // is needed; a missing row aborts the save.
        if(!isNew)
        {
            using var read=connection.CreateCommand();
            read.Transaction=tx;
            read.CommandText="SELECT purchase_price, retail_price FROM products WHERE id=@id;";
            read.Parameters.AddWithValue("@id",product.Id);
            using var r=read.ExecuteReader();
            if(!r.Read())throw new InvalidOperationException("Товар для оновлення більше не існує.");
            oldPurchase=ToDecimal(r.GetValue(0));
            oldRetail=ToDecimal(r.GetValue(1));
        }

        if(isNew)
        {
            using var cmd=connection.CreateCommand();
            cmd.Transaction=tx;
            cmd.CommandText=@"
INSERT INTO products(internal_code, sku, name, category_id, unit_name, purchase_price, retail_price,
                     minimum_price, minimum_stock, is_active, is_weighted, created_at, updated_at)
VALUES(@internalCode, @sku, @name, @categoryId, @unit, @purchase, @retail,
       @minimum, @minStock, @active, @weighted, @now, @now);
SELECT last_insert_rowid();";
            AddProductParameters(cmd,product,now);
            // The batch returns last_insert_rowid(), which becomes the product's Id.
            product.Id=Convert.ToInt64(cmd.ExecuteScalar());
        }
        else
        {
            using var cmd=connection.CreateCommand();
            cmd.Transaction=tx;
            cmd.CommandText=@"
UPDATE products
SET internal_code=@internalCode, sku=@sku, name=@name, category_id=@categoryId, unit_name=@unit,
    purchase_price=@purchase, retail_price=@retail, minimum_price=@minimum,
    minimum_stock=@minStock, is_active=@active, is_weighted=@weighted, updated_at=@now
WHERE id=@id;";
            AddProductParameters(cmd,product,now);
            cmd.Parameters.AddWithValue("@id",product.Id);
            // Any result other than exactly one updated row aborts the save.
            if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Не вдалося однозначно оновити товар.");

            // Existing barcodes are deleted and the current list is reinserted below, so the
            // stored set follows product.Barcodes instead of merging with older entries.
            using var del=connection.CreateCommand();
            del.Transaction=tx;
            del.CommandText="DELETE FROM product_barcodes WHERE product_id=@id;";
            del.Parameters.AddWithValue("@id",product.Id);
            del.ExecuteNonQuery();
        }

        // A null list counts as empty. Duplicates are removed ignoring case, then each entry is
        // trimmed and blank entries are skipped.
        foreach(var raw in (product.Barcodes??new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var barcode=(raw??string.Empty).Trim();
            if(barcode.Length==0)continue;
            using var add=connection.CreateCommand();
            add.Transaction=tx;
            add.CommandText="INSERT INTO product_barcodes(product_id, barcode) VALUES(@productId, @barcode);";
            add.Parameters.AddWithValue("@productId",product.Id);
            add.Parameters.AddWithValue("@barcode",barcode);
            add.ExecuteNonQuery();
        }

        // A history row is added for every new product and for any edit that changes either price.
        // A non-blank sourceType replaces the default ProductCreated or ProductEdited label.
        if(isNew || oldPurchase!=product.PurchasePrice || oldRetail!=product.RetailPrice)
            AddPriceHistory(connection,tx,product.Id,product.PurchasePrice,product.RetailPrice,
                string.IsNullOrWhiteSpace(sourceType)?(isNew?"ProductCreated":"ProductEdited"):sourceType!,null,userId,now);

        // A source type of ExcelImport, matched ignoring case, gets its own audit action names;
        // any other source type uses the plain created or saved actions.
        string auditAction=string.Equals(sourceType,"ExcelImport",StringComparison.OrdinalIgnoreCase)
            ?(isNew?"PRODUCT_EXCEL_IMPORT_CREATED":"PRODUCT_EXCEL_IMPORT_SAVED")
            :(isNew?"PRODUCT_CREATED":"PRODUCT_SAVED");
        WriteAudit(connection,tx,userId,auditAction,"Product",product.Id,product.InternalCode+"; "+product.Name);
        return product.Id;
    }

    /// <summary>
    /// Reads the name first so the audit row still describes the product after its row is gone. A
    /// missing id deletes nothing but is still audited with an empty name.
    /// </summary>
    public void Delete(long productId,long? userId)
    {
        using var conn=Database.OpenConnection();
        using var tx=conn.BeginTransaction();
        string name="";
        using(var read=conn.CreateCommand()){read.Transaction=tx;read.CommandText="SELECT name FROM products WHERE id=@id;";read.Parameters.AddWithValue("@id",productId);name=Convert.ToString(read.ExecuteScalar());}
        using(var cmd=conn.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="DELETE FROM products WHERE id=@id;";cmd.Parameters.AddWithValue("@id",productId);cmd.ExecuteNonQuery();}
        WriteAudit(conn,tx,userId,"PRODUCT_DELETED","Product",productId,name);
        tx.Commit();
    }

    /// <summary>
    /// Trims the name and inserts it without a transaction, returning the new row id. Unlike
    /// AddCategoryInTransaction, it makes no empty-name check.
    /// </summary>
    public long AddCategory(string name)
    {
        using var conn=Database.OpenConnection();
        using var cmd=conn.CreateCommand();
        cmd.CommandText="INSERT INTO product_categories(name) VALUES(@name); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@name",name.Trim());
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Trims the name, rejects a blank one, and inserts it inside the caller's transaction,
    /// returning the new row id.
    /// </summary>
    public long AddCategoryInTransaction(string name,SqliteConnection connection,SqliteTransaction tx)
    {
        if(connection==null)throw new ArgumentNullException(nameof(connection));
        if(tx==null)throw new ArgumentNullException(nameof(tx));
        string cleanName=(name??string.Empty).Trim();
        if(cleanName.Length==0)throw new InvalidOperationException("Назва категорії не може бути порожньою.");
        using var cmd=connection.CreateCommand();
        cmd.Transaction=tx;
        cmd.CommandText="INSERT INTO product_categories(name) VALUES(@name); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@name",cleanName);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Renames the category by id; an unknown id updates nothing and raises no error.
    /// </summary>
    public void RenameCategory(long id,string name)
    {
        using var conn=Database.OpenConnection();
        using var cmd=conn.CreateCommand();
        cmd.CommandText="UPDATE product_categories SET name=@name WHERE id=@id;";
        cmd.Parameters.AddWithValue("@name",name.Trim());cmd.Parameters.AddWithValue("@id",id);cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes the category row by id; an unknown id changes nothing.
    /// </summary>
    public void DeleteCategory(long id)
    {
        using var conn=Database.OpenConnection();
        using var cmd=conn.CreateCommand();
        cmd.CommandText="DELETE FROM product_categories WHERE id=@id;";
        cmd.Parameters.AddWithValue("@id",id);cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Lists a product's price changes newest first by id. A changed_by with no matching user gives
    /// an empty UserName through the LEFT JOIN and COALESCE, and ChangedAt is read through
    /// ParseDate.
    /// </summary>
    public List<ProductPriceHistoryEntry> GetPriceHistory(long productId)
    {
        var result=new List<ProductPriceHistoryEntry>();
        using var conn=Database.OpenConnection();
        using var cmd=conn.CreateCommand();
        cmd.CommandText=@"
SELECT h.id, h.purchase_price, h.retail_price, h.source_type, h.reference_id,
       COALESCE(u.display_name, ''), h.changed_at
FROM product_price_history h
LEFT JOIN users u ON u.id=h.changed_by
WHERE h.product_id=@productId
ORDER BY h.id DESC;";
        cmd.Parameters.AddWithValue("@productId",productId);
        using var r=cmd.ExecuteReader();
        while(r.Read())
        {
            result.Add(new ProductPriceHistoryEntry
            {
                Id=r.GetInt64(0),
                PurchasePrice=ToDecimal(r.GetValue(1)),
                RetailPrice=ToDecimal(r.GetValue(2)),
                SourceType=r.GetString(3),
                ReferenceId=r.IsDBNull(4)?null:r.GetInt64(4),
                UserName=r.GetString(5),
                ChangedAt=ParseDate(r.GetString(6))
            });
        }
        return result;
    }

    /// <summary>
    /// Lists a product's purchase lines, newest first by purchase item id. When a line has no
    /// session, the session number becomes empty and the date falls back to the purchase's
    /// document_date. The supplier name comes from the suppliers row, then the purchase's own
    /// supplier_name, then empty. The unit is the product's current unit_name, and a missing markup
    /// reads as 0.
    /// </summary>
    public List<ProductPurchaseHistoryEntry> GetPurchaseHistory(long productId)
    {
        var result=new List<ProductPurchaseHistoryEntry>();
        using var conn=Database.OpenConnection();
        using var cmd=conn.CreateCommand();
        cmd.CommandText=@"
SELECT pi.id, p.number, COALESCE(ps.number, ''), COALESCE(ps.session_date, p.document_date),
       COALESCE(s.name, p.supplier_name, ''), pi.quantity, pr.unit_name, pi.unit_cost,
       COALESCE(pi.markup_percent, 0), pi.retail_price
FROM purchase_items pi
JOIN purchases p ON p.id=pi.purchase_id
LEFT JOIN suppliers s ON s.id=p.supplier_id
LEFT JOIN purchase_sessions ps ON ps.id=pi.session_id
JOIN products pr ON pr.id=pi.product_id
WHERE pi.product_id=@productId
ORDER BY pi.id DESC;";
        cmd.Parameters.AddWithValue("@productId",productId);
        using var r=cmd.ExecuteReader();
        while(r.Read())
        {
            result.Add(new ProductPurchaseHistoryEntry
            {
                PurchaseItemId=r.GetInt64(0),
                PurchaseNumber=r.GetString(1),
                SessionNumber=r.GetString(2),
                SessionDate=ParseDate(r.GetString(3)),
                SupplierName=r.GetString(4),
                Quantity=ToDecimal(r.GetValue(5)),
                UnitName=r.GetString(6),
                UnitCost=ToDecimal(r.GetValue(7)),
                MarkupPercent=ToDecimal(r.GetValue(8)),
                RetailPrice=ToDecimal(r.GetValue(9))
            });
        }
        return result;
    }

    /// <summary>
    /// Normalizes the incoming retail price, then compares it with the stored one. When they differ
    /// by at least 0.0001, it updates the product, records price history under MiniT400Sync with
    /// the unchanged purchase price, and audits both prices formatted with N2 in the current
    /// culture. For example, a stored 25.5 and an incoming 25.5 commit with no writes, while an
    /// incoming 26 replaces the price and is logged.
    /// </summary>
    public void UpdateRetailPriceFromMiniT400(long productId,decimal newRetailPrice,long userId)
    {
        newRetailPrice=PricingRules.ToRetailTenth(newRetailPrice);

        using var conn=Database.OpenConnection();
        using var tx=conn.BeginTransaction();
        try
        {
            decimal oldPurchase,oldRetail;
            string name;
            using(var read=conn.CreateCommand())
            {
                read.Transaction=tx;
                read.CommandText="SELECT purchase_price, retail_price, name FROM products WHERE id=@id;";
                read.Parameters.AddWithValue("@id",productId);
                using var r=read.ExecuteReader();
                // An unknown product id throws here, and the catch turns that into a rollback.
                if(!r.Read())throw new InvalidOperationException("Товар для синхронізації MINI-T400ME не знайдений.");
                oldPurchase=ToDecimal(r.GetValue(0));
                oldRetail=ToDecimal(r.GetValue(1));
                name=r.GetString(2);
            }

            // Equal prices end here: the read-only transaction is committed and nothing is written
            // or audited.
            if(Math.Abs(oldRetail-newRetailPrice)<0.0001m)
            {
                tx.Commit();
                return;
            }

            using(var update=conn.CreateCommand())
            {
                update.Transaction=tx;
                update.CommandText="UPDATE products SET retail_price=@price, updated_at=@now WHERE id=@id;";
                // The price is stored as an invariant-culture string, matching
                // AddProductParameters.
                update.Parameters.AddWithValue("@price",newRetailPrice.ToString(CultureInfo.InvariantCulture));
                update.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
                update.Parameters.AddWithValue("@id",productId);
                update.ExecuteNonQuery();
            }

            string now=DateTime.UtcNow.ToString("o");
            // The history row keeps the purchase price read at the start, since only the retail
            // price changes here.
            AddPriceHistory(conn,tx,productId,oldPurchase,newRetailPrice,"MiniT400Sync",null,userId,now);
            WriteAudit(conn,tx,userId,"MINI_T400_PRICE_PULL","Product",productId,name+"; "+oldRetail.ToString("N2")+" → "+newRetailPrice.ToString("N2")+" грн");
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Each count opens its own connection and returns a single COUNT(*); ActiveProductCount counts
    /// only rows where is_active equals 1.
    /// </summary>
    public int ProductCount(){using var c=Database.OpenConnection();using var cmd=c.CreateCommand();cmd.CommandText="SELECT COUNT(*) FROM products;";return Convert.ToInt32(cmd.ExecuteScalar());}
    public int ActiveProductCount(){using var c=Database.OpenConnection();using var cmd=c.CreateCommand();cmd.CommandText="SELECT COUNT(*) FROM products WHERE is_active=1;";return Convert.ToInt32(cmd.ExecuteScalar());}
    public int CategoryCount(){using var c=Database.OpenConnection();using var cmd=c.CreateCommand();cmd.CommandText="SELECT COUNT(*) FROM product_categories;";return Convert.ToInt32(cmd.ExecuteScalar());}

    /// <summary>
    /// Binds every column shared by the insert and the update. A blank SKU becomes NULL, the name
    /// is trimmed, and prices and the stock threshold become invariant-culture strings. The unit,
    /// retail price and weighted flag are recomputed through UnitRules and PricingRules, so they
    /// agree with what SaveInTransaction stored on the object.
    /// </summary>
    private static void AddProductParameters(SqliteCommand command,Product product,string now)
    {
        command.Parameters.AddWithValue("@internalCode",product.InternalCode);
        command.Parameters.AddWithValue("@sku",string.IsNullOrWhiteSpace(product.Sku)?DBNull.Value:product.Sku.Trim());
        command.Parameters.AddWithValue("@name",product.Name.Trim());
        command.Parameters.AddWithValue("@categoryId",product.CategoryId==null?DBNull.Value:product.CategoryId.Value);
        command.Parameters.AddWithValue("@unit",UnitRules.Normalize(product.UnitName));
        command.Parameters.AddWithValue("@purchase",product.PurchasePrice.ToString(CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@retail",PricingRules.ToRetailTenth(product.RetailPrice).ToString(CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@minimum",product.MinimumPrice.ToString(CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@minStock",product.MinimumStock.ToString(CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@active",product.IsActive?1:0);
        command.Parameters.AddWithValue("@weighted",UnitRules.IsMeasuredUnit(product.UnitName)?1:0);
        command.Parameters.AddWithValue("@now",now);
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the machine's locale, so 12.5
    /// becomes "12.5" rather than "12,5".
    /// </summary>
    private static string ToDb(decimal v)=>v.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// NULL and DBNull read as 0. Any other value is formatted invariantly and parsed with
    /// NumberStyles.Any, so a REAL 12.5 becomes 12.5m and unparsable text becomes 0 instead of
    /// throwing.
    /// </summary>
    private static decimal ToDecimal(object? v){if(v==null||v==DBNull.Value)return 0;return decimal.TryParse(Convert.ToString(v,CultureInfo.InvariantCulture),NumberStyles.Any,CultureInfo.InvariantCulture,out decimal d)?d:0;}

    /// <summary>
    /// Public and static, and always runs on the caller's connection and transaction. A null
    /// sourceType is stored as Unknown, null ids as NULL, and a null changedAt as the current UTC
    /// time in round-trip form.
    /// </summary>
    public static void AddPriceHistory(SqliteConnection connection,SqliteTransaction tx,long productId,decimal purchasePrice,decimal retailPrice,string sourceType,long? referenceId,long? userId,string? changedAt)
    {
        using var cmd=connection.CreateCommand();
        cmd.Transaction=tx;
        cmd.CommandText=@"
INSERT INTO product_price_history(product_id, purchase_price, retail_price, source_type,
                                  reference_id, changed_by, changed_at)
VALUES(@productId, @purchase, @retail, @source, @referenceId, @userId, @changedAt);";
        cmd.Parameters.AddWithValue("@productId",productId);
        cmd.Parameters.AddWithValue("@purchase",purchasePrice.ToString(CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@retail",retailPrice.ToString(CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@source",sourceType??"Unknown");
        cmd.Parameters.AddWithValue("@referenceId",referenceId==null?DBNull.Value:referenceId.Value);
        cmd.Parameters.AddWithValue("@userId",userId==null?DBNull.Value:userId.Value);
        cmd.Parameters.AddWithValue("@changedAt",changedAt??DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Round-trip parsing keeps the Kind carried by the text. A value written by ToString("o") from
    /// UtcNow ends in Z, so it parses as Utc and is converted to local time, while text without a
    /// zone stays as parsed. Text the invariant parse rejects is retried with the current culture,
    /// and MinValue means both attempts failed.
    /// </summary>
    private static DateTime ParseDate(string? value)
    {
        if(DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out var result))
            return result.Kind!=DateTimeKind.Unspecified?result.ToLocalTime():result;
        return DateTime.TryParse(value,out result)?result:DateTime.MinValue;
    }

    /// <summary>
    /// Appends one audit_log row inside the given transaction, stamped with its own UTC time. A
    /// null user becomes NULL and null details become an empty string.
    /// </summary>
    private static void WriteAudit(SqliteConnection connection,SqliteTransaction tx,long? userId,string action,string entityType,long entityId,string details)
    {
        using var cmd=connection.CreateCommand();
        cmd.Transaction=tx;
        cmd.CommandText=@"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@userId, @action, @entityType, @entityId, @details, @now);";
        cmd.Parameters.AddWithValue("@userId",userId==null?DBNull.Value:userId.Value);
        cmd.Parameters.AddWithValue("@action",action);
        cmd.Parameters.AddWithValue("@entityType",entityType);
        cmd.Parameters.AddWithValue("@entityId",entityId);
        cmd.Parameters.AddWithValue("@details",details??string.Empty);
        cmd.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }
}
