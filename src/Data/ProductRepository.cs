/*
 * Reads and writes the product catalog in SQLite. It covers ranked, filtered search, exact lookups
 * by barcode or internal code, an export listing, dormant-stock detection, categories, price and
 * purchase history, and saving, activating and deleting products. Every read opens its own
 * connection through Database.OpenConnection. Write paths either start their own write transaction
 * or accept a caller's connection and transaction, so product rows, internal-code reservation,
 * barcodes, price history and audit rows commit or roll back together. In every query here, stock
 * is the sum of stock_movements quantities with warehouse_id 1. Internal codes are five-digit
 * strings from 10000 to 99999, drawn from an app_meta counter and checked against products,
 * barcodes and purchase-session drafts.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    /// <summary>
    /// The repository has no fields, so one instance can be shared freely. Each method works only
    /// through the connection it opens or the connection and transaction it is handed.
    /// </summary>
    public sealed class ProductRepository
    {
        /// <summary>
        /// Free-text search capped at `limit` rows, 500 by default. It routes through
        /// SearchAdvanced with activeOnly left false, so inactive products are returned too; the
        /// goods and services switches come from ProductSearchCriteria's own defaults.
        /// </summary>
        public List<Product> Search(string query, int limit = 500)
        {
            return SearchAdvanced(new ProductSearchCriteria { AnyText = query }, limit);
        }

        /// <summary>
        /// Passing int.MaxValue makes the final SQL LIMIT larger than any realistic row count, so
        /// every match is returned. The same value also reaches the early cut in limited_text, so
        /// that cut has no effect here.
        /// </summary>
        public List<Product> SearchAll(string query)
        {
            return SearchAdvanced(new ProductSearchCriteria { AnyText = query }, int.MaxValue);
        }

        /// <summary>
        /// Returns ids of active products with positive stock whose last posted sale, or their
        /// creation time if they never sold, lies more than `minimumDays` days in the past. Unlike
        /// GetDormantProductIdsForProducts, this query does not restrict item_kind.
        /// </summary>
        public HashSet<long> GetDormantProductIds(int minimumDays = 90)
        {
            // Zero or negative ages are raised to one day, so the cutoff is always at least one
            // day before now.
            if (minimumDays < 1) minimumDays = 1;
            var result = new HashSet<long>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // last_sale keeps the latest created_at among sales with status 'Posted' for each
                // product. stock then left-joins movements and last_sale, so a product with no
                // movements gets qty 0 and drops out through qty>0. Each product has one last_sale
                // row, so grouping by p.id does not multiply the movement sum.
                command.CommandText = @"
WITH last_sale AS (
    SELECT si.product_id, MAX(s.created_at) AS last_sold_at
    FROM sale_items si
    JOIN sales s ON s.id=si.sale_id AND s.status='Posted'
    GROUP BY si.product_id
), stock AS (
    SELECT p.id, p.is_active, p.created_at, ls.last_sold_at,
           COALESCE(SUM(CASE WHEN sm.warehouse_id=1 THEN CAST(sm.quantity AS REAL) ELSE 0 END),0) AS qty
    FROM products p
    LEFT JOIN stock_movements sm ON sm.product_id=p.id
    LEFT JOIN last_sale ls ON ls.product_id=p.id
    GROUP BY p.id
)
SELECT id
FROM stock
WHERE is_active=1 AND qty>0
  AND julianday(COALESCE(last_sold_at,created_at)) < julianday('now', @age);";
                // Builds the julianday modifier from the clamped day count, for example 90 becomes
                // "-90 days". Invariant culture keeps the digits plain whatever the UI locale is.
                command.Parameters.AddWithValue("@age", "-" + minimumDays.ToString(CultureInfo.InvariantCulture) + " days");
                // The reader is disposed before the connection, and HashSet.Add ignores repeats,
                // although grouping already yields one row per id.
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) result.Add(reader.GetInt64(0));
            }
            return result;
        }


        /// <summary>
        /// Applies the dormant test only to the given ids and only to active products whose
        /// item_kind is 'Goods'. A null sequence throws ArgumentNullException, and an empty one
        /// returns an empty set without touching the database.
        /// </summary>
        public HashSet<long> GetDormantProductIdsForProducts(IEnumerable<long> productIds, int minimumDays = 90)
        {
            if (productIds == null) throw new ArgumentNullException("productIds");
            if (minimumDays < 1) minimumDays = 1;
            // Duplicates are removed first, so both the 512-id threshold and the JSON list count
            // each product once.
            var ids = productIds.Distinct().ToArray();
            if (ids.Length == 0) return new HashSet<long>();
            // SQLite has a practical parameter/query size limit; very large
            // user imports still fall back to the complete dormant-product query.
            if (ids.Length > 512)
            {
                // For more than 512 ids, the full dormant query runs and is narrowed to the
                // requested ids. Rows therefore follow the item_kind and active rules of
                // GetDormantProductIds, not those of the query below.
                var fallback = GetDormantProductIds(minimumDays);
                // IntersectWith keeps only ids that are both dormant and requested. For example,
                // dormant {3,7,9} and requested {7,8} give {7}.
                fallback.IntersectWith(ids);
                return fallback;
            }

            var result = new HashSet<long>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The id list arrives as one JSON array parameter, which json_each expands inside
                // IN. The command therefore uses two parameters however many ids there are. The
                // last posted sale is a correlated subquery, so it runs only for rows that survive
                // the stock CTE.
                command.CommandText = @"
WITH stock AS (
    SELECT p.id, p.created_at,
           COALESCE(SUM(CASE WHEN sm.warehouse_id=1 THEN CAST(sm.quantity AS REAL) ELSE 0 END),0) AS qty
    FROM products p
    LEFT JOIN stock_movements sm ON sm.product_id=p.id
    WHERE p.item_kind='Goods' AND p.is_active=1
      AND p.id IN (SELECT CAST(value AS INTEGER) FROM json_each(@ids))
    GROUP BY p.id
)
SELECT id
FROM stock
WHERE qty>0
  AND julianday(COALESCE((
      SELECT MAX(s.created_at)
      FROM sale_items si
      JOIN sales s ON s.id=si.sale_id AND s.status='Posted'
      WHERE si.product_id=stock.id
  ),created_at)) < julianday('now', @age);";
                // Builds the JSON array text, for example ids 5 and 12 become "[5,12]". Invariant
                // formatting prevents locale digit or group characters that json_each could not
                // parse.
                command.Parameters.AddWithValue("@ids", "[" + string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + "]");
                command.Parameters.AddWithValue("@age", "-" + minimumDays.ToString(CultureInfo.InvariantCulture) + " days");
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) result.Add(reader.GetInt64(0));
            }
            return result;
        }

        /// <summary>
        /// A null `criteria` is treated as an empty one. The query is a pipeline: base_products
        /// applies the active and goods/services switches, and matched_text applies the text and
        /// price filters and computes relevance. limited_text cuts to the result window when no
        /// stock range is given, product_data adds stock and barcode lists, and the final SELECT
        /// applies the stock range and `limit`.
        /// </summary>
        public List<Product> SearchAdvanced(ProductSearchCriteria criteria, int limit = 500, bool activeOnly = false)
        {
            criteria = criteria ?? new ProductSearchCriteria();
            var result = new List<Product>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Relevance uses the name criterion's fuzzy score when Name is set. Otherwise it
                // takes the largest of the fuzzy name score, 100 for an internal-code hit, 98 for
                // a barcode hit, 96 for a SKU hit and the fuzzy category score; otherwise it is 0.
                // For example, AnyText "123" inside code "12345" scores at least 100 and ranks
                // above a SKU-only hit unless a fuzzy score is higher. LIMIT -1 means no limit in
                // SQLite, so with a stock range every text match survives to the stock filter.
                // Otherwise a window cut by relevance could contain only rows that the range would
                // reject. Service rows pass the final WHERE regardless of the stock range.
                command.CommandText = @"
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
           p.is_weighted,
           p.mini_t400_tax_number, p.item_kind, p.service_price_on_sale, p.service_estimated_cost, p.service_description
    FROM products p
    LEFT JOIN product_categories c ON c.id=p.category_id
    WHERE (@activeOnly = 0 OR p.is_active = 1)
      AND ((p.item_kind='Goods' AND @goods=1) OR (p.item_kind='Service' AND @services=1))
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
       is_weighted, stock_quantity, barcode_list, mini_t400_tax_number, item_kind, service_price_on_sale, service_estimated_cost, service_description
FROM product_data
WHERE item_kind='Service' OR ((@stockFrom IS NULL OR CAST(stock_quantity AS REAL) >= CAST(@stockFrom AS REAL))
  AND (@stockTo IS NULL OR CAST(stock_quantity AS REAL) <= CAST(@stockTo AS REAL)))
ORDER BY relevance DESC, name COLLATE NOCASE
LIMIT @limit;";
                // The goods/services pair, activeOnly and hasStockFilter are bound as 0/1 integers
                // because the SQL compares them with literal numbers.
                command.Parameters.AddWithValue("@activeOnly", activeOnly ? 1 : 0);
                command.Parameters.AddWithValue("@goods", criteria.IncludeGoods ? 1 : 0);
                command.Parameters.AddWithValue("@services", criteria.IncludeServices ? 1 : 0);
                // Clean turns null into an empty string and trims, so a missing or whitespace-only
                // criterion hits the `= ''` branch and filters nothing.
                command.Parameters.AddWithValue("@any", Clean(criteria.AnyText));
                command.Parameters.AddWithValue("@code", Clean(criteria.InternalCode));
                command.Parameters.AddWithValue("@name", Clean(criteria.Name));
                command.Parameters.AddWithValue("@sku", Clean(criteria.Sku));
                command.Parameters.AddWithValue("@barcode", Clean(criteria.Barcode));
                command.Parameters.AddWithValue("@category", Clean(criteria.Category));
                // Prices and stock bounds are bound as invariant decimal strings and CAST to REAL
                // in SQL. An absent bound is bound as DBNull, which satisfies the `IS NULL` guard.
                command.Parameters.AddWithValue("@priceFrom", criteria.PriceFrom.HasValue ? (object)ToDb(criteria.PriceFrom.Value) : DBNull.Value);
                command.Parameters.AddWithValue("@priceTo", criteria.PriceTo.HasValue ? (object)ToDb(criteria.PriceTo.Value) : DBNull.Value);
                command.Parameters.AddWithValue("@stockFrom", criteria.StockFrom.HasValue ? (object)ToDb(criteria.StockFrom.Value) : DBNull.Value);
                command.Parameters.AddWithValue("@stockTo", criteria.StockTo.HasValue ? (object)ToDb(criteria.StockTo.Value) : DBNull.Value);
                // Setting only one stock bound already disables the early LIMIT in limited_text.
                command.Parameters.AddWithValue("@hasStockFilter", criteria.StockFrom.HasValue || criteria.StockTo.HasValue ? 1 : 0);
                // A limit of zero or below is raised to 1, so such a call returns at most one row
                // rather than none.
                command.Parameters.AddWithValue("@limit", limit < 1 ? 1 : limit);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Ordinals follow the SELECT list. Here barcode_list sits at 14 and the
                        // tax number at 15, unlike GetById and the export query, where the tax
                        // number is at 14.
                        var product = new Product
                        {
                            Id = reader.GetInt64(0),
                            InternalCode = reader.GetString(1),
                            Sku = reader.GetString(2),
                            Name = reader.GetString(3),
                            CategoryId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                            CategoryName = reader.GetString(5),
                            UnitName = reader.GetString(6),
                            PurchasePrice = ToDecimal(reader.GetValue(7)),
                            RetailPrice = ToDecimal(reader.GetValue(8)),
                            MinimumPrice = ToDecimal(reader.GetValue(9)),
                            MinimumStock = ToDecimal(reader.GetValue(10)),
                            IsActive = reader.GetInt64(11) == 1,
                            IsWeighted = reader.GetInt64(12) == 1,
                            StockQuantity = ToDecimal(reader.GetValue(13)),
                            MiniT400TaxNumber = reader.GetInt32(15)
                        };

                        // barcode_list was joined with ", " by GROUP_CONCAT, so splitting on the
                        // same separator rebuilds the list. The COALESCE to '' for products
                        // without barcodes leaves Barcodes untouched.
                        var barcodes = reader.GetString(14);
                        if (!string.IsNullOrWhiteSpace(barcodes))
                            product.Barcodes.AddRange(barcodes.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries));
                        // Service columns are read by name, so their position in the SELECT list
                        // does not matter.
                        ReadServiceFields(product, reader);

                        result.Add(product);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lists every goods row, active or not, ordered by name case-insensitively and then by id.
        /// Two queries share one connection: products first, then all barcodes, which are attached
        /// through an id index instead of a correlated GROUP_CONCAT.
        /// </summary>
        public List<Product> GetAllForExcelExport()
        {
            var result = new List<Product>();
            // Lets the barcode pass find each product in constant time. It is filled in the same
            // loop that builds `result`.
            var index = new Dictionary<long, Product>();

            using (var connection = Database.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    // Stock is aggregated once per product in a CTE and left-joined. Products with
                    // no movements show 0, and the per-row subquery used elsewhere is avoided for
                    // a full-catalog read.
                    command.CommandText = @"
WITH stock AS (
    SELECT product_id, SUM(CAST(quantity AS REAL)) AS stock_quantity
    FROM stock_movements
    WHERE warehouse_id=1
    GROUP BY product_id
)
SELECT p.id, COALESCE(p.internal_code,''), COALESCE(p.sku,''), p.name,
       p.category_id, COALESCE(c.name,''), p.unit_name, p.purchase_price,
       p.retail_price, p.minimum_price, p.minimum_stock, p.is_active, p.is_weighted,
       COALESCE(stock.stock_quantity,0), p.mini_t400_tax_number, p.item_kind, p.service_price_on_sale, p.service_estimated_cost, p.service_description
FROM products p
LEFT JOIN product_categories c ON c.id=p.category_id
LEFT JOIN stock ON stock.product_id=p.id
WHERE p.item_kind='Goods'
ORDER BY p.name COLLATE NOCASE, p.id;";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var product = new Product
                            {
                                Id = reader.GetInt64(0),
                                InternalCode = reader.GetString(1),
                                Sku = reader.GetString(2),
                                Name = reader.GetString(3),
                                CategoryId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                                CategoryName = reader.GetString(5),
                                UnitName = reader.GetString(6),
                                PurchasePrice = ToDecimal(reader.GetValue(7)),
                                RetailPrice = ToDecimal(reader.GetValue(8)),
                                MinimumPrice = ToDecimal(reader.GetValue(9)),
                                MinimumStock = ToDecimal(reader.GetValue(10)),
                                IsActive = reader.GetInt64(11) == 1,
                                IsWeighted = reader.GetInt64(12) == 1,
                                StockQuantity = ToDecimal(reader.GetValue(13)),
                                MiniT400TaxNumber = reader.GetInt32(14)
                            };
                            ReadServiceFields(product, reader);
                            result.Add(product);
                            // The same Product instance sits in both the list and the index, so
                            // barcodes added through the index show up in `result`.
                            index[product.Id] = product;
                        }
                    }
                }

                using (var command = connection.CreateCommand())
                {
                    // Ordering by product_id and barcode id keeps each product's barcodes in
                    // insertion order. Rows whose product is not in the index, such as services,
                    // are skipped by TryGetValue.
                    command.CommandText = "SELECT product_id, barcode FROM product_barcodes ORDER BY product_id, id;";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Product product;
                            if (index.TryGetValue(reader.GetInt64(0), out product))
                                product.Barcodes.Add(reader.GetString(1));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null when no row has this id. Inactive products and services are returned as
        /// well. Barcodes come from a second query on the same connection, ordered by barcode id.
        /// </summary>
        public Product GetById(long id)
        {
            Product product = null;
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT p.id, COALESCE(p.internal_code, ''), COALESCE(p.sku, ''), p.name,
       p.category_id, COALESCE(c.name, ''), p.unit_name, p.purchase_price,
       p.retail_price, p.minimum_price, p.minimum_stock, p.is_active, p.is_weighted,
       COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
                 FROM stock_movements sm
                 WHERE sm.product_id=p.id AND sm.warehouse_id=1), 0),
       p.mini_t400_tax_number, p.item_kind, p.service_price_on_sale, p.service_estimated_cost, p.service_description
FROM products p
LEFT JOIN product_categories c ON c.id = p.category_id
WHERE p.id = @id;";
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    // Returning here disposes the reader, command and connection through the using
                    // blocks, and the barcode query is never run.
                    if (!reader.Read()) return null;
                    product = new Product
                    {
                        Id = reader.GetInt64(0),
                        InternalCode = reader.GetString(1),
                        Sku = reader.GetString(2),
                        Name = reader.GetString(3),
                        CategoryId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                        CategoryName = reader.GetString(5),
                        UnitName = reader.GetString(6),
                        PurchasePrice = ToDecimal(reader.GetValue(7)),
                        RetailPrice = ToDecimal(reader.GetValue(8)),
                        MinimumPrice = ToDecimal(reader.GetValue(9)),
                        MinimumStock = ToDecimal(reader.GetValue(10)),
                        IsActive = reader.GetInt64(11) == 1,
                        IsWeighted = reader.GetInt64(12) == 1,
                        StockQuantity = ToDecimal(reader.GetValue(13)),
                        MiniT400TaxNumber = reader.GetInt32(14)
                    };
                    ReadServiceFields(product, reader);
                }

                // The second command can run because the product reader above has already been
                // disposed.
                using (var barcodeCommand = connection.CreateCommand())
                {
                    barcodeCommand.CommandText = "SELECT barcode FROM product_barcodes WHERE product_id=@id ORDER BY id;";
                    barcodeCommand.Parameters.AddWithValue("@id", id);
                    using (var reader = barcodeCommand.ExecuteReader())
                        while (reader.Read()) product.Barcodes.Add(reader.GetString(0));
                }
            }
            return product;
        }

        /// <summary>
        /// Exact barcode equality on the trimmed input; an empty or null input returns an empty
        /// list without a query. A list is returned because several products may carry the same
        /// barcode.
        /// </summary>
        public List<Product> GetProductsByBarcodeExact(string barcode)
        {
            var code = Clean(barcode);
            if (code.Length == 0) return new List<Product>();
            // The predicate is a constant string spliced into the SQL, while the scanned text
            // itself travels only as the @value parameter.
            return LoadExactProducts("EXISTS (SELECT 1 FROM product_barcodes pb_match WHERE pb_match.product_id=p.id AND pb_match.barcode=@value)", code);
        }
        /// <summary>
        /// Returns the lowest-id match, because LoadExactProducts orders by p.id, or null when
        /// nothing matches.
        /// </summary>
        public Product GetByBarcodeExact(string barcode) { var items = GetProductsByBarcodeExact(barcode); return items.Count > 0 ? items[0] : null; }
        public List<Product> GetProductsByInternalCodeExact(string internalCode)
        {
            var code = Clean(internalCode);
            if (code.Length == 0) return new List<Product>();
            // Exact equality against the stored code, so "12345" does not match a code stored with
            // surrounding spaces.
            return LoadExactProducts("p.internal_code=@value", code);
        }
        public Product GetByInternalCodeExact(string internalCode) { var items = GetProductsByInternalCodeExact(internalCode); return items.Count > 0 ? items[0] : null; }
        private static List<Product> LoadExactProducts(string predicate, string value)
        {
            var result = new List<Product>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT p.id, COALESCE(p.internal_code,''), COALESCE(p.sku,''), p.name,
       p.category_id, COALESCE(c.name,''), p.unit_name, p.purchase_price,
       p.retail_price, p.minimum_price, p.minimum_stock, p.is_active, p.is_weighted,
       COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
                 FROM stock_movements sm
                 WHERE sm.product_id=p.id AND sm.warehouse_id=1),0) AS stock_quantity,
       COALESCE((SELECT GROUP_CONCAT(pb.barcode, ', ')
                 FROM product_barcodes pb WHERE pb.product_id=p.id),'') AS barcode_list,
       p.mini_t400_tax_number, p.item_kind, p.service_price_on_sale, p.service_estimated_cost, p.service_description
FROM products p
LEFT JOIN product_categories c ON c.id=p.category_id
WHERE " + predicate + @"
ORDER BY p.id;";
                command.Parameters.AddWithValue("@value", value);
                using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var product = new Product
                    {
                        Id = reader.GetInt64(0), InternalCode = reader.GetString(1), Sku = reader.GetString(2), Name = reader.GetString(3),
                        CategoryId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4), CategoryName = reader.GetString(5), UnitName = reader.GetString(6),
                        PurchasePrice = ToDecimal(reader.GetValue(7)), RetailPrice = ToDecimal(reader.GetValue(8)), MinimumPrice = ToDecimal(reader.GetValue(9)),
                        MinimumStock = ToDecimal(reader.GetValue(10)), IsActive = reader.GetInt64(11) == 1, IsWeighted = reader.GetInt64(12) == 1,
                        StockQuantity = ToDecimal(reader.GetValue(13)), MiniT400TaxNumber = reader.GetInt32(15)
                    };
                    // Same layout as SearchAdvanced: barcode list at 14 and tax number at 15,
                    // split on the GROUP_CONCAT separator.
                    var list = reader.GetString(14);
                    if (!string.IsNullOrWhiteSpace(list)) product.Barcodes.AddRange(list.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries));
                    ReadServiceFields(product, reader);
                    result.Add(product);
                }
            }
            return result;
        }

        /// <summary>
        /// A value of exactly five digits is tried first as an internal code, then falls back to
        /// barcode lookup. For example, "12345" returns the product with that code if one exists,
        /// while any longer digit string goes straight to the barcode search.
        /// </summary>
        public Product GetByBarcodeOrCodeExact(string value)
        {
            var code = Clean(value);
            if (code.Length == 0) return null;
            // This ordering depends on internal codes never colliding with barcodes, which the
            // reservation query enforces by also checking barcode tables.
            if (code.Length == 5 && code.All(char.IsDigit))
            {
                var product = GetByInternalCodeExact(code);
                if (product != null) return product;
            }
            return GetByBarcodeExact(code);
        }

        /// <summary>
        /// Normalizes optional text so every caller can treat null and whitespace-only input as the
        /// empty string.
        /// </summary>
        private static string Clean(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Reserves a code in its own write transaction and commits the advanced counter. Any
        /// failure triggers a rollback, whose own errors are swallowed so the original exception is
        /// rethrown unchanged.
        /// </summary>
        public string ReserveNextInternalCode()
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    var code = ReserveNextInternalCode(connection, tx, null);
                    tx.Commit();
                    return code;
                }
                catch
                {
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the code that a reservation would likely produce, using the same starting point
        /// and the same five collision checks. Because nothing is recorded, two callers can both
        /// see the same preview, and the saved code may differ.
        /// </summary>
        public string PeekNextInternalCode()
        {
            using (var connection = Database.OpenConnection())
            {
                // Draft generation is deliberately non-writing: it does not
                // move app_meta.next_product_code and therefore never creates a
                // reservation that leaks if the dialog is cancelled or the app
                // stops between the preview and the actual save.
                var candidate = 10000;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT value FROM app_meta WHERE key='next_product_code';";
                    int configured;
                    // A missing key makes ExecuteScalar return null, and Convert.ToString turns
                    // that into an empty string. TryParse then fails and the scan starts at 10000,
                    // as it does for stored values below 10000.
                    if (int.TryParse(Convert.ToString(command.ExecuteScalar()), out configured) && configured >= 10000)
                        candidate = configured;
                }

                // Steps one code at a time until a candidate appears in none of the five sources.
                // It throws once 99999 has been passed.
                while (candidate <= 99999)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = @"
SELECT
    (SELECT COUNT(*) FROM products WHERE internal_code=@code) +
    (SELECT COUNT(*) FROM purchase_session_draft_items WHERE internal_code=@code) +
    (SELECT COUNT(*) FROM product_barcodes WHERE barcode=@code) +
    (SELECT COUNT(*) FROM purchase_session_draft_items WHERE barcode=@code) +
    (SELECT COUNT(*) FROM purchase_session_draft_barcodes WHERE barcode=@code);";
                        // "D5" pads to five digits; within 10000..99999 this is the plain number,
                        // so it matches how codes are stored.
                        command.Parameters.AddWithValue("@code", candidate.ToString("D5"));
                        if (Convert.ToInt32(command.ExecuteScalar()) == 0)
                            return candidate.ToString("D5");
                    }
                    candidate++;
                }

                // Reached only when every code from the starting candidate to 99999 is in use.
                throw new InvalidOperationException("Вичерпано діапазон 5-значних кодів товарів.");
            }
        }

        /// <summary>
        /// Сквозная 5-значная последовательность: 10000, 10001, ... 99999.
        /// Один и тот же внутренний код нельзя выдать двум разным товарам.
        /// </summary>
        private static string ReserveNextInternalCode(SqliteConnection connection, SqliteTransaction tx, ISet<string> additionalForbiddenCodes)
        {
            // Both arguments are required because the counter read, the collision scan and the
            // counter update must all happen inside the caller's transaction.
            if (connection == null) throw new ArgumentNullException("connection");
            if (tx == null) throw new ArgumentNullException("tx");

            // Starting point used when app_meta has no usable next_product_code value.
            var next = 10000;
            using (var command = connection.CreateCommand())
            {
                // Microsoft.Data.Sqlite rejects commands on a connection with a pending
                // transaction unless Transaction is set, so every command here assigns tx.
                command.Transaction = tx;
                command.CommandText = "SELECT value FROM app_meta WHERE key='next_product_code';";
                var configured = Convert.ToString(command.ExecuteScalar());
                int parsed;
                if (int.TryParse(configured, out parsed) && parsed >= 10000)
                    next = parsed;
            }

            // A candidate is skipped if it appears as a product code, a draft item code, a product
            // barcode, a draft item barcode, a draft barcode, or in additionalForbiddenCodes. The
            // last set covers codes the caller has already handed out in this transaction but not
            // yet written.
            while (next <= 99999)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
SELECT
    (SELECT COUNT(*) FROM products WHERE internal_code=@code) +
    (SELECT COUNT(*) FROM purchase_session_draft_items WHERE internal_code=@code) +
    (SELECT COUNT(*) FROM product_barcodes WHERE barcode=@code) +
    (SELECT COUNT(*) FROM purchase_session_draft_items WHERE barcode=@code) +
    (SELECT COUNT(*) FROM purchase_session_draft_barcodes WHERE barcode=@code);";
                    var candidate = next.ToString("D5");
                    command.Parameters.AddWithValue("@code", candidate);
                    var exists = Convert.ToInt32(command.ExecuteScalar()) > 0;
                    if (!exists && (additionalForbiddenCodes == null || !additionalForbiddenCodes.Contains(candidate)))
                        break;
                }
                next++;
            }

            // `next` exceeds 99999 only when the loop ran out without a break, meaning no free
            // code was found.
            if (next > 99999)
                throw new InvalidOperationException("Вичерпано діапазон 5-значних кодів товарів.");

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Stores the following number so the next reservation starts past this one. For
                // example, a counter of 10005 with 10005 taken returns "10006" and stores "10007".
                // INSERT OR REPLACE creates the key on first use, and a rollback of the caller's
                // transaction restores the old counter.
                command.CommandText = @"INSERT OR REPLACE INTO app_meta(key,value) VALUES('next_product_code', @next);";
                command.Parameters.AddWithValue("@next", (next + 1).ToString(CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            }

            return next.ToString("D5");
        }

        /// <summary>
        /// Резервирует следующий свободный 5-значный код в уже начатой транзакции.
        /// Используется черновиком ПСТ и финализатором, чтобы предварительный код
        /// не мог быть выдан второму товару только потому, что оригинал еще не сохранен.
        /// </summary>
        public string ReserveNextInternalCodeInTransaction(SqliteConnection connection, SqliteTransaction tx, ISet<string> additionalForbiddenCodes)
        {
            // Public entry for callers that already hold a transaction and need the extra
            // forbidden-code set.
            return ReserveNextInternalCode(connection, tx, additionalForbiddenCodes);
        }

        /// <summary>
        /// Ordered by name with NOCASE, which in SQLite folds only ASCII letters, so Cyrillic names
        /// sort case-sensitively. A NULL tax number maps to null.
        /// </summary>
        public List<ProductCategory> GetCategories()
        {
            var result = new List<ProductCategory>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id, name, mini_t400_tax_number FROM product_categories ORDER BY name COLLATE NOCASE;";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new ProductCategory
                        {
                            Id = reader.GetInt64(0),
                            Name = reader.GetString(1),
                            MiniT400TaxNumber = reader.IsDBNull(2) ? (int?)null : reader.GetInt32(2)
                        });
            }
            return result;
        }

        /// <summary>
        /// Runs SaveInTransaction in its own write transaction. Code reservation, product row,
        /// barcodes, price history and audit all commit together or are rolled back together.
        /// </summary>
        public long Save(Product product, long? userId, string sourceType = null)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    var id = SaveInTransaction(product, userId, connection, tx, sourceType);
                    tx.Commit();
                    return id;
                }
                catch
                {
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Версия для финализации помесячки.
        ///
        /// Она использует уже открытое подключение и уже начатую транзакцию,
        /// поэтому создание товара из продажи полностью входит в ту же атомарную
        /// операцию, что и оформление продажи. Если продажа будет отменена,
        /// созданный таким образом товар исчезнет вместе с выполненной транзакцией.
        /// </summary>
        public long SaveInTransaction(Product product, long? userId, SqliteConnection connection, SqliteTransaction tx, string sourceType = null)
        {
            if (product == null) throw new ArgumentNullException("product");
            if (connection == null) throw new ArgumentNullException("connection");
            if (tx == null) throw new ArgumentNullException("tx");

            // A blank code reserves a fresh one inside the same transaction, so if the save fails
            // the counter advance is rolled back as well.
            if (string.IsNullOrWhiteSpace(product.InternalCode))
                product.InternalCode = ReserveNextInternalCode(connection, tx, null);
            product.InternalCode = (product.InternalCode ?? string.Empty).Trim();
            int internalCode;
            // Accepts only a five-character string that parses to 10000..99999, so "01234" and
            // "123456" are rejected.
            if (product.InternalCode.Length != 5 || !int.TryParse(product.InternalCode, out internalCode) || internalCode < 10000 || internalCode > 99999)
                throw new InvalidOperationException("Внутрішній код товару повинен містити рівно 5 цифр (10000–99999).");
            // Runs before unit normalization because, for services, it fills in a default unit and
            // overwrites PurchasePrice and MinimumStock. It also blocks changing the item kind of
            // an existing row.
            ValidateServiceFields(product,connection,tx);
            product.UnitName = UnitRules.Normalize(product.UnitName);
            product.IsWeighted = UnitRules.IsMeasuredUnit(product.UnitName);
            // Writes normalized values back onto the caller's object. Services are rounded to two
            // decimals with midpoint away from zero, for example 12.345 becomes 12.35, while goods
            // go through PricingRules. The price-history comparison below therefore sees the
            // stored value.
            product.RetailPrice = product.IsService ? Math.Round(product.RetailPrice,2,MidpointRounding.AwayFromZero) : PricingRules.ToConfiguredRetailPrice(product.RetailPrice);
            if (!MiniT400TaxGroups.IsValidTaxNumber(product.MiniT400TaxNumber))
                throw new InvalidOperationException("Податкова група повинна бути в межах 1–5.");
            // One UTC round-trip timestamp is shared by created_at, updated_at and the
            // price-history row of this save.
            var now = DateTime.UtcNow.ToString("o");
            // Id 0 means insert; any other id updates that row.
            var isNew = product.Id == 0;
            decimal oldPurchase = 0;
            decimal oldRetail = 0;
            // The old prices are read inside the transaction so that the change test below
            // compares against the row being overwritten. A vanished row aborts the save.
            if (!isNew)
            {
                using (var previous = connection.CreateCommand())
                {
                    previous.Transaction = tx;
                    previous.CommandText = "SELECT purchase_price, retail_price FROM products WHERE id=@id;";
                    previous.Parameters.AddWithValue("@id", product.Id);
                    using (var reader = previous.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("Товар для оновлення більше не існує.");
                        oldPurchase = ToDecimal(reader.GetValue(0));
                        oldRetail = ToDecimal(reader.GetValue(1));
                    }
                }
            }

            if (isNew)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // The trailing SELECT returns the new rowid from the same command, so
                    // ExecuteScalar yields the id without a second round trip.
                    command.CommandText = @"
INSERT INTO products(internal_code, sku, name, category_id, unit_name, purchase_price, retail_price,
                     minimum_price, minimum_stock, is_active, is_weighted, mini_t400_tax_number, item_kind, service_price_on_sale, service_estimated_cost, service_description, created_at, updated_at)
VALUES(@internalCode, @sku, @name, @categoryId, @unit, @purchase, @retail,
       @minimum, @minStock, @active, @weighted, @miniT400TaxNumber, @itemKind, @servicePrice, @serviceCost, @serviceDescription, @now, @now);
SELECT last_insert_rowid();";
                    AddProductParameters(command, product, now);
                    // The id is written back so that the barcode inserts, price history and audit
                    // below, and the caller, all refer to the new row.
                    product.Id = Convert.ToInt64(command.ExecuteScalar());
                }
            }
            else
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
UPDATE products
SET internal_code=@internalCode, sku=@sku, name=@name, category_id=@categoryId, unit_name=@unit,
    purchase_price=@purchase, retail_price=@retail, minimum_price=@minimum,
    minimum_stock=@minStock, is_active=@active, is_weighted=@weighted,
    mini_t400_tax_number=@miniT400TaxNumber, item_kind=@itemKind, service_price_on_sale=@servicePrice, service_estimated_cost=@serviceCost, service_description=@serviceDescription, updated_at=@now
WHERE id=@id;";
                    AddProductParameters(command, product, now);
                    command.Parameters.AddWithValue("@id", product.Id);
                    // Any affected-row count other than one aborts the save, which lets the catch
                    // in Save roll back.
                    if (command.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Не вдалося однозначно оновити товар.");
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Barcodes are replaced wholesale: Product.Barcodes is taken as the complete
                    // desired list. New products skip this step because they have no barcodes yet.
                    command.CommandText = "DELETE FROM product_barcodes WHERE product_id=@id;";
                    command.Parameters.AddWithValue("@id", product.Id);
                    command.ExecuteNonQuery();
                }
            }

            // Entries differing only in letter case are inserted once, blank entries are skipped,
            // and a null list inserts nothing.
            foreach (var barcode in (product.Barcodes ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var clean = (barcode ?? string.Empty).Trim();
                if (clean.Length == 0) continue;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = "INSERT INTO product_barcodes(product_id, barcode) VALUES(@productId, @barcode);";
                    command.Parameters.AddWithValue("@productId", product.Id);
                    command.Parameters.AddWithValue("@barcode", clean);
                    command.ExecuteNonQuery();
                }
            }

            // A history row is added for every new product and for edits where either price
            // changed. A name-only edit adds none. Without a sourceType, the source is
            // ProductCreated or ProductEdited.
            if (isNew || oldPurchase != product.PurchasePrice || oldRetail != product.RetailPrice)
                AddPriceHistory(connection, tx, product.Id, product.PurchasePrice, product.RetailPrice,
                    string.IsNullOrWhiteSpace(sourceType) ? (isNew ? "ProductCreated" : "ProductEdited") : sourceType, null, userId, now);

            // Excel imports get their own audit action names. Every other sourceType uses the
            // plain created/saved names.
            var actionName = string.Equals(sourceType, "ExcelImport", StringComparison.OrdinalIgnoreCase)
                ? (isNew ? "PRODUCT_EXCEL_IMPORT_CREATED" : "PRODUCT_EXCEL_IMPORT_SAVED")
                : (isNew ? "PRODUCT_CREATED" : "PRODUCT_SAVED");
            WriteAudit(connection, tx, userId, actionName,
                "Product", product.Id, product.InternalCode + "; " + product.Name);
            return product.Id;
        }

        /// <summary>
        /// The name is read before the delete because the row is gone afterwards; an unknown id
        /// yields an empty name in the audit. If any step throws, Commit is never reached and
        /// disposing the transaction rolls it back.
        /// </summary>
        public void Delete(long productId, long? userId)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = connection.BeginTransaction())
            {
                string productName;
                using (var nameCommand = connection.CreateCommand())
                {
                    nameCommand.Transaction = tx;
                    nameCommand.CommandText = "SELECT name FROM products WHERE id=@id;";
                    nameCommand.Parameters.AddWithValue("@id", productId);
                    productName = Convert.ToString(nameCommand.ExecuteScalar());
                }
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = "DELETE FROM products WHERE id=@id;";
                    command.Parameters.AddWithValue("@id", productId);
                    command.ExecuteNonQuery();
                }

                WriteAudit(connection, tx, userId, "PRODUCT_DELETED", "Product", productId, productName);
                tx.Commit();
            }
        }


        /// <summary>
        /// Toggles only is_active and updated_at, without the validation, price or barcode handling
        /// of Save. When the stored flag already matches, nothing is written or audited, but the
        /// transaction still commits.
        /// </summary>
        public void SetActive(long productId, bool isActive, long? userId)
        {
            if (productId <= 0) throw new ArgumentOutOfRangeException("productId");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    string productName;
                    bool currentActive;
                    using (var check = connection.CreateCommand())
                    {
                        check.Transaction = tx;
                        check.CommandText = "SELECT name,is_active FROM products WHERE id=@id;";
                        check.Parameters.AddWithValue("@id", productId);
                        using (var reader = check.ExecuteReader())
                        {
                            // Reading inside the write transaction ensures the comparison and the
                            // update see the same row.
                            if (!reader.Read()) throw new InvalidOperationException("Товар більше не існує. Оновіть список.");
                            productName = reader.GetString(0);
                            currentActive = reader.GetInt64(1) != 0;
                        }
                    }
                    if (currentActive != isActive)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = "UPDATE products SET is_active=@active,updated_at=@now WHERE id=@id;";
                            command.Parameters.AddWithValue("@active", isActive ? 1 : 0);
                            command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                            command.Parameters.AddWithValue("@id", productId);
                            if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Не вдалося однозначно змінити стан товару.");
                        }
                        WriteAudit(connection, tx, userId, isActive ? "PRODUCT_ACTIVATED" : "PRODUCT_DEACTIVATED",
                            "Product", productId, productName + "; швидке перемикання у таблиці товарів");
                    }
                    tx.Commit();
                }
                catch
                {
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// The tax number is validated only when supplied, and null is stored as NULL. A null name
        /// throws at Trim before any database work.
        /// </summary>
        public long AddCategory(string name, int? miniT400TaxNumber = null)
        {
            if (miniT400TaxNumber.HasValue && !MiniT400TaxGroups.IsValidTaxNumber(miniT400TaxNumber.Value))
                throw new InvalidOperationException("Податкова група категорії повинна бути в межах 1–5.");
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO product_categories(name,mini_t400_tax_number) VALUES(@name,@tax); SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@name", name.Trim());
                command.Parameters.AddWithValue("@tax", miniT400TaxNumber.HasValue ? (object)miniT400TaxNumber.Value : DBNull.Value);
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Category creation inside an already open transaction.
        /// The returned row becomes a transaction-local candidate.
        /// </summary>
        public long AddCategoryInTransaction(string name, SqliteConnection connection, SqliteTransaction tx)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (tx == null) throw new ArgumentNullException("tx");
            // Unlike AddCategory, a blank name is rejected here. The tax column is not set, so it
            // takes its column default.
            var clean = (name ?? string.Empty).Trim();
            if (clean.Length == 0) throw new InvalidOperationException("Назва категорії не може бути порожньою.");
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "INSERT INTO product_categories(name) VALUES(@name); SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@name", clean);
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Renames without touching the category's tax number.
        /// </summary>
        public void RenameCategory(long id, string name)
        {
            UpdateCategory(id, name, null, false);
        }

        /// <summary>
        /// Sets both the name and the tax number; passing null clears the stored tax number.
        /// </summary>
        public void UpdateCategory(long id, string name, int? miniT400TaxNumber)
        {
            UpdateCategory(id, name, miniT400TaxNumber, true);
        }

        /// <summary>
        /// `updateTax` selects between the two UPDATE statements, so a rename leaves
        /// mini_t400_tax_number unchanged. An unknown id updates nothing and raises no error.
        /// </summary>
        private void UpdateCategory(long id, string name, int? miniT400TaxNumber, bool updateTax)
        {
            if (updateTax && miniT400TaxNumber.HasValue && !MiniT400TaxGroups.IsValidTaxNumber(miniT400TaxNumber.Value))
                throw new InvalidOperationException("Податкова група категорії повинна бути в межах 1–5.");
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = updateTax
                    ? "UPDATE product_categories SET name=@name,mini_t400_tax_number=@tax WHERE id=@id;"
                    : "UPDATE product_categories SET name=@name WHERE id=@id;";
                command.Parameters.AddWithValue("@name", name.Trim());
                if (updateTax)
                    command.Parameters.AddWithValue("@tax", miniT400TaxNumber.HasValue ? (object)miniT400TaxNumber.Value : DBNull.Value);
                command.Parameters.AddWithValue("@id", id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A single delete with no check of how many rows were removed.
        /// </summary>
        public void DeleteCategory(long id)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM product_categories WHERE id=@id;";
                command.Parameters.AddWithValue("@id", id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Newest entries come first by id. UserName is empty when changed_by is NULL or points to
        /// no user, and ChangedAt is parsed with ParseDate.
        /// </summary>
        public List<ProductPriceHistoryEntry> GetPriceHistory(long productId)
        {
            var result = new List<ProductPriceHistoryEntry>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The LEFT JOIN keeps history rows whose user was removed or never recorded.
                command.CommandText = @"
SELECT h.id, h.purchase_price, h.retail_price, h.source_type, h.reference_id,
       COALESCE(u.display_name, ''), h.changed_at
FROM product_price_history h
LEFT JOIN users u ON u.id=h.changed_by
WHERE h.product_id=@productId
ORDER BY h.id DESC;";
                command.Parameters.AddWithValue("@productId", productId);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new ProductPriceHistoryEntry
                        {
                            Id = reader.GetInt64(0),
                            PurchasePrice = ToDecimal(reader.GetValue(1)),
                            RetailPrice = ToDecimal(reader.GetValue(2)),
                            SourceType = reader.GetString(3),
                            ReferenceId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                            UserName = reader.GetString(5),
                            ChangedAt = ParseDate(reader.GetString(6))
                        });
            }
            return result;
        }

        /// <summary>
        /// Newest purchase lines come first. SessionDate falls back to the purchase document date
        /// when the line has no session. SupplierName falls back from the supplier record to the
        /// stored supplier_name, then to an empty string. UnitName is the product's current unit.
        /// </summary>
        public List<ProductPurchaseHistoryEntry> GetPurchaseHistory(long productId)
        {
            var result = new List<ProductPurchaseHistoryEntry>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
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
                command.Parameters.AddWithValue("@productId", productId);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new ProductPurchaseHistoryEntry
                        {
                            PurchaseItemId = reader.GetInt64(0),
                            PurchaseNumber = reader.GetString(1),
                            SessionNumber = reader.GetString(2),
                            SessionDate = ParseDate(reader.GetString(3)),
                            SupplierName = reader.GetString(4),
                            Quantity = ToDecimal(reader.GetValue(5)),
                            UnitName = reader.GetString(6),
                            UnitCost = ToDecimal(reader.GetValue(7)),
                            MarkupPercent = ToDecimal(reader.GetValue(8)),
                            RetailPrice = ToDecimal(reader.GetValue(9))
                        });
            }
            return result;
        }

        /// <summary>
        /// The incoming price is normalized with PricingRules first, so the no-change test compares
        /// stored-form prices. Differences below 0.0001 commit with no write, history or audit.
        /// </summary>
        public void UpdateRetailPriceFromMiniT400(long productId, decimal newRetailPrice, long userId)
        {
            newRetailPrice = PricingRules.ToConfiguredRetailPrice(newRetailPrice);
            using (var connection = Database.OpenConnection())
            using (var tx = connection.BeginTransaction())
            {
                try
                {
                    decimal oldPurchase;
                    decimal oldRetail;
                    string name;
                    using (var read = connection.CreateCommand())
                    {
                        read.Transaction = tx;
                        read.CommandText = "SELECT purchase_price, retail_price, name FROM products WHERE id=@id;";
                        read.Parameters.AddWithValue("@id", productId);
                        using (var reader = read.ExecuteReader())
                        {
                            if (!reader.Read()) throw new InvalidOperationException("Товар для синхронізації MINI-T400ME не знайдений.");
                            oldPurchase = ToDecimal(reader.GetValue(0));
                            oldRetail = ToDecimal(reader.GetValue(1));
                            name = reader.GetString(2);
                        }
                    }
                    // Committing on the no-change path closes the transaction normally instead of
                    // leaving disposal to roll it back.
                    if (Math.Abs(oldRetail - newRetailPrice) < 0.0001m)
                    {
                        tx.Commit();
                        return;
                    }
                    using (var update = connection.CreateCommand())
                    {
                        update.Transaction = tx;
                        update.CommandText = "UPDATE products SET retail_price=@price, updated_at=@now WHERE id=@id;";
                        update.Parameters.AddWithValue("@price", newRetailPrice.ToString(CultureInfo.InvariantCulture));
                        update.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                        update.Parameters.AddWithValue("@id", productId);
                        update.ExecuteNonQuery();
                    }
                    var now = DateTime.UtcNow.ToString("o");
                    // The history row repeats the unchanged purchase price, so each entry records
                    // the full pair as it stood after the change.
                    AddPriceHistory(connection, tx, productId, oldPurchase, newRetailPrice, "MiniT400Sync", null, userId, now);
                    WriteAudit(connection, tx, userId, "MINI_T400_PRICE_PULL", "Product", productId,
                        name + "; " + oldRetail.ToString("N2") + " → " + newRetailPrice.ToString("N2") + AccountingCurrency.Text(" грн"));
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs inside the caller's transaction and never commits. An inactive or missing product
        /// throws. After normalization, an exactly equal price returns without writing anything.
        /// </summary>
        internal static void SetDirectorRetailPrice(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction tx, long id, decimal value, long user, string operation)
        {
            value = PricingRules.ToConfiguredRetailPrice(value);
            decimal oldPurchase, oldRetail; string name;
            using (var c = connection.CreateCommand()) { c.Transaction = tx; c.CommandText = "SELECT purchase_price,retail_price,name FROM products WHERE id=@id AND is_active=1"; c.Parameters.AddWithValue("@id", id); using (var r = c.ExecuteReader()) { if (!r.Read()) throw new InvalidOperationException("Товар не знайдено."); oldPurchase = ToDecimal(r.GetValue(0)); oldRetail = ToDecimal(r.GetValue(1)); name = r.GetString(2); } }
            if (oldRetail == value) return; string now = DateTime.UtcNow.ToString("o");
            // A row count other than one means the product changed between the read and the
            // update.
            using (var c = connection.CreateCommand()) { c.Transaction = tx; c.CommandText = "UPDATE products SET retail_price=@price,updated_at=@at WHERE id=@id"; c.Parameters.AddWithValue("@price", value.ToString(CultureInfo.InvariantCulture)); c.Parameters.AddWithValue("@at", now); c.Parameters.AddWithValue("@id", id); if (c.ExecuteNonQuery() != 1) throw new InvalidOperationException("Товар змінився."); }
            // Unlike the MINI-T400 path, the old and new prices are written in invariant format,
            // and the caller's operation text is appended to the audit details.
            AddPriceHistory(connection, tx, id, oldPurchase, value, "DirectorRemote", null, user, now); WriteAudit(connection, tx, user, "DIRECTOR_RETAIL_PRICE", "Product", id, name + "; " + oldRetail.ToString(CultureInfo.InvariantCulture) + " -> " + value.ToString(CultureInfo.InvariantCulture) + "; command=" + operation);
        }
        /// <summary>
        /// Counts every row in products, including inactive ones and services.
        /// </summary>
        public int ProductCount()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM products;";
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Counts active rows of both item kinds.
        /// </summary>
        public int ActiveProductCount()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM products WHERE is_active=1;";
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public int CategoryCount()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM product_categories;";
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Shared by INSERT and UPDATE, so both statements must use exactly these parameter names.
        /// Goods always get service_price_on_sale 0, a NULL estimated cost and an empty
        /// description. A blank SKU is stored as NULL, and the name is trimmed.
        /// </summary>
        private static void AddProductParameters(SqliteCommand command, Product product, string now)
        {
            command.Parameters.AddWithValue("@itemKind", product.ItemKind);
            command.Parameters.AddWithValue("@servicePrice", product.IsService && product.ServicePriceOnSale ? 1 : 0);
            command.Parameters.AddWithValue("@serviceCost", product.IsService && product.ServiceEstimatedCost.HasValue ? (object)ToDb(product.ServiceEstimatedCost.Value) : DBNull.Value);
            command.Parameters.AddWithValue("@serviceDescription", product.IsService ? product.ServiceDescription ?? string.Empty : string.Empty);
            command.Parameters.AddWithValue("@internalCode", product.InternalCode);
            command.Parameters.AddWithValue("@sku", string.IsNullOrWhiteSpace(product.Sku) ? (object)DBNull.Value : product.Sku.Trim());
            command.Parameters.AddWithValue("@name", product.Name.Trim());
            command.Parameters.AddWithValue("@categoryId", product.CategoryId.HasValue ? (object)product.CategoryId.Value : DBNull.Value);
            command.Parameters.AddWithValue("@unit", UnitRules.Normalize(product.UnitName));
            command.Parameters.AddWithValue("@purchase", product.PurchasePrice.ToString(CultureInfo.InvariantCulture));
            // Applies the same retail rule as SaveInTransaction to product.RetailPrice, and stores
            // it as an invariant string like the other prices.
            command.Parameters.AddWithValue("@retail", (product.IsService ? Math.Round(product.RetailPrice,2,MidpointRounding.AwayFromZero) : PricingRules.ToConfiguredRetailPrice(product.RetailPrice)).ToString(CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@minimum", product.MinimumPrice.ToString(CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@minStock", product.MinimumStock.ToString(CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@active", product.IsActive ? 1 : 0);
            // is_weighted is derived from the unit again rather than taken from
            // product.IsWeighted.
            command.Parameters.AddWithValue("@weighted", UnitRules.IsMeasuredUnit(product.UnitName) ? 1 : 0);
            command.Parameters.AddWithValue("@miniT400TaxNumber", product.MiniT400TaxNumber);
            command.Parameters.AddWithValue("@now", now);
        }

        /// <summary>
        /// Formats decimals with the invariant culture for binding as text parameters that SQL
        /// later CASTs to REAL.
        /// </summary>
        private static string ToDb(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NULL and DBNull become 0, and text or REAL values are parsed from their invariant string
        /// form. NumberStyles.Any accepts exponents, so a REAL read back as "1E-05" becomes
        /// 0.00001. Anything unparsable yields 0 instead of throwing.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            decimal result;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0m;
        }

        /// <summary>
        /// Public and static so other code can append history rows in its own transaction. A null
        /// sourceType is stored as "Unknown", and a null changedAt is replaced by the current UTC
        /// time.
        /// </summary>
        public static void AddPriceHistory(SqliteConnection connection, SqliteTransaction tx, long productId,
            decimal purchasePrice, decimal retailPrice, string sourceType, long? referenceId, long? userId, string changedAt)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
INSERT INTO product_price_history(product_id, purchase_price, retail_price, source_type,
                                  reference_id, changed_by, changed_at)
VALUES(@productId, @purchase, @retail, @source, @referenceId, @userId, @changedAt);";
                command.Parameters.AddWithValue("@productId", productId);
                command.Parameters.AddWithValue("@purchase", purchasePrice.ToString(CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@retail", retailPrice.ToString(CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@source", sourceType ?? "Unknown");
                command.Parameters.AddWithValue("@referenceId", referenceId.HasValue ? (object)referenceId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@userId", userId.HasValue ? (object)userId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@changedAt", changedAt ?? DateTime.UtcNow.ToString("o"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Round-trip parsing keeps the kind. A value ending in "Z" or carrying an offset is
        /// converted to local time, while one without a zone is returned as stored. If that fails,
        /// the current culture is tried, and unparsable text gives DateTime.MinValue.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            DateTime result;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result))
                return result.Kind != DateTimeKind.Unspecified ? result.ToLocalTime() : result;
            if (DateTime.TryParse(value, out result)) return result;
            return DateTime.MinValue;
        }

        /// <summary>
        /// Takes its own UTC timestamp rather than the caller's, and null details are stored as an
        /// empty string. Passing tx keeps the audit row inside the caller's transaction.
        /// </summary>
        private static void WriteAudit(SqliteConnection connection, SqliteTransaction tx, long? userId,
            string action, string entityType, long entityId, string details)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@userId, @action, @entityType, @entityId, @details, @now);";
                command.Parameters.AddWithValue("@userId", userId.HasValue ? (object)userId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@action", action);
                command.Parameters.AddWithValue("@entityType", entityType);
                command.Parameters.AddWithValue("@entityId", entityId);
                command.Parameters.AddWithValue("@details", details ?? string.Empty);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.ExecuteNonQuery();
            }
        }

        // ── Услуги: общий каталог Goods/Service ─────────────────


        private static void ReadServiceFields(Product product, SqliteDataReader reader)
        {
            // Columns are located with GetOrdinal, so every query feeding this method must expose
            // item_kind, service_price_on_sale, service_estimated_cost and service_description
            // under exactly these names.
            product.ItemKind = CatalogItemKinds.Normalize(reader.GetString(reader.GetOrdinal("item_kind")));
            product.ServicePriceOnSale = reader.GetInt64(reader.GetOrdinal("service_price_on_sale")) == 1;
            product.ServiceEstimatedCost = reader.IsDBNull(reader.GetOrdinal("service_estimated_cost")) ? (decimal?)null : ToDecimal(reader.GetValue(reader.GetOrdinal("service_estimated_cost")));
            product.ServiceDescription = reader.GetString(reader.GetOrdinal("service_description"));
        }

        /// <summary>
        /// Normalizes ItemKind and refuses to change it for an existing row. If the row is not
        /// found, the kind check is skipped and SaveInTransaction fails on its own read. For
        /// services it validates the fields and then rewrites the unit, IsWeighted, MinimumStock
        /// and PurchasePrice on the product.
        /// </summary>
        private static void ValidateServiceFields(Product product, SqliteConnection db, SqliteTransaction tx)
        {
            product.ItemKind = CatalogItemKinds.Normalize(product.ItemKind);
            if (product.Id > 0)
            {
                using (var command = db.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = "SELECT item_kind FROM products WHERE id=@id";
                    command.Parameters.AddWithValue("@id", product.Id);
                    var current = command.ExecuteScalar() as string;
                    if (current != null && current != product.ItemKind)
                        throw new InvalidOperationException("Тип наявної позиції змінювати не можна. Створіть окрему послугу або товар.");
                }
            }
            if (!product.IsService) return;
            if (string.IsNullOrWhiteSpace(product.Name) || product.Name.Trim().Length > 300)
                throw new InvalidOperationException("Укажіть назву послуги до 300 символів.");
            // Services need a price within 0..1000000000, and a positive one unless the price is
            // entered at sale. For example, RetailPrice 0 is rejected when ServicePriceOnSale is
            // false and accepted when it is true.
            if (product.RetailPrice < 0 || product.RetailPrice > 1000000000 || (!product.ServicePriceOnSale && product.RetailPrice <= 0))
                throw new InvalidOperationException("Укажіть додатну ціну послуги або виберіть введення ціни при продажу.");
            // The minimum price may exceed the retail price only when the price is entered at
            // sale.
            if (product.MinimumPrice < 0 || product.MinimumPrice > 1000000000 || (!product.ServicePriceOnSale && product.MinimumPrice > product.RetailPrice))
                throw new InvalidOperationException("Перевірте мінімальну ціну послуги.");
            if (product.ServiceEstimatedCost.HasValue && (product.ServiceEstimatedCost.Value < 0 || product.ServiceEstimatedCost.Value > 1000000000))
                throw new InvalidOperationException("Перевірте розрахункову собівартість послуги.");
            if ((product.ServiceDescription ?? string.Empty).Length > 2000)
                throw new InvalidOperationException("Опис послуги має містити до 2000 символів.");
            // A blank unit gets the service default; otherwise the unit is normalized and limited
            // to 30 characters.
            product.UnitName = string.IsNullOrWhiteSpace(product.UnitName) ? "посл." : UnitRules.Normalize(product.UnitName);
            if (product.UnitName.Length > 30) throw new InvalidOperationException("Перевірте одиницю послуги: до 30 символів.");
            product.IsWeighted = UnitRules.IsMeasuredUnit(product.UnitName);
            product.MinimumStock = 0;
            // Services keep no stock minimum, and their purchase price mirrors the estimated cost,
            // or 0 when none is set. Price history and reports therefore see that cost.
            product.PurchasePrice = product.ServiceEstimatedCost ?? 0;
        }

        /// <summary>
        /// PermissionService.Demand is called with products.edit before anything is read. The item
        /// is reloaded and passed through the full Save, so it is validated, audited as
        /// PRODUCT_SAVED and checked for price changes, unlike the lighter SetActive. Goods ids and
        /// missing ids are rejected as not found.
        /// </summary>
        public void SetServiceActive(long id, bool active, OutPOSt.Models.User user)
        {
            OutPOSt.Security.PermissionService.Demand(user, "products.edit", "редагування послуг");
            var item = GetById(id);
            if (item == null || !item.IsService) throw new InvalidOperationException("Послугу не знайдено.");
            item.IsActive = active;
            Save(item, user.Id);
        }
    }
}
