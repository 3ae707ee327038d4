/*
 * Reads stock from the stock_movements ledger of one warehouse and never writes to it; each
 * instance method opens and disposes its own connection. Quantities and costs come back as text or
 * numbers and go through ToDecimal, then the static helpers SumQuantities, AverageCost and
 * SoonEndingThreshold do the arithmetic in C# decimals rather than in SQL. SearchBalances reads
 * matching products first and then their movements in a second query, and TotalInventoryValue
 * builds on it. GetSoonEndingProducts gets each product's last posted purchase quantity, stock and
 * last sale in one query, then filters and sorts in memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using static OutPOSt.Data.RepositoryDb;

namespace OutPOSt.Data
{
    /// <summary>
    /// Stock read from the stock_movements ledger: a balance is the sum of the signed movement
    /// quantities of one product in one warehouse. Services have no stock and are never listed.
    /// </summary>
    public sealed class StockRepository
    {
        /// <summary>
        /// The stock of one product in one warehouse; a product without movements has 0.
        /// </summary>
        public decimal GetBalance(long productId, long warehouseId)
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Rows are fetched one by one instead of using SQL SUM, so the total is built from
                // decimals; a stored value ToDecimal cannot parse counts as 0.
                command.CommandText = "SELECT quantity FROM stock_movements WHERE product_id=@p AND warehouse_id=@w;";
                command.Parameters.AddWithValue("@p", productId);
                command.Parameters.AddWithValue("@w", warehouseId);
                var values = new List<decimal>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) values.Add(ToDecimal(reader.GetValue(0)));
                // With no rows the list is empty and the sum stays 0, which is the balance of a
                // product never moved.
                return SumQuantities(values);
            }
        }

        /// <summary>
        /// Quantities are summed as decimals, so 0.1 + 0.2 is exactly 0.3 (a REAL sum in SQL
        /// would drift).
        /// </summary>
        public static decimal SumQuantities(IEnumerable<decimal> quantities)
        {
            // An empty sequence returns 0.
            decimal total = 0m;
            foreach (var q in quantities) total += q;
            return total;
        }

        /// <summary>
        /// Weighted average cost of the incoming movements: 10 at 5.00 and 30 at 7.00 give 6.50.
        /// With no incoming movement with a cost the fallback (the product's purchase price) is used.
        /// </summary>
        public static decimal AverageCost(IEnumerable<KeyValuePair<decimal, decimal>> incoming, decimal fallback)
        {
            decimal quantity = 0m, value = 0m;
            foreach (var m in incoming)
            {
                // Outgoing movements (negative quantity) and receipts with no cost or a zero cost
                // add nothing to either total, so they neither dilute nor raise the average.
                if (m.Key <= 0 || m.Value <= 0) continue;
                quantity += m.Key;
                value += m.Key * m.Value;
            }
            // Rounded to 4 places: 1 at 1.00 and 2 at 2.00 give 5 / 3 = 1.66666…, returned as
            // 1.6667. When every movement was skipped, quantity is 0 and the fallback is returned
            // as is, with no rounding.
            return quantity > 0 ? Math.Round(value / quantity, 4, MidpointRounding.AwayFromZero) : fallback;
        }

        /// <summary>
        /// Newest first, at most limit rows (at least 1); a null product lists the movements of
        /// every product in the warehouse.
        /// </summary>
        public List<StockMovement> GetMovements(long? productId, long warehouseId, int limit = 1000)
        {
            var result = new List<StockMovement>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The inner JOIN on products drops movements whose product row is missing, while a
                // missing warehouse or user only blanks that name. id DESC orders movements that
                // share a created_at.
                command.CommandText = @"
SELECT sm.id, sm.product_id, p.name, COALESCE(w.name,''), sm.movement_type, sm.quantity, sm.unit_cost,
       sm.reference_type, sm.reference_id, COALESCE(u.display_name,''), sm.created_at
FROM stock_movements sm
JOIN products p ON p.id=sm.product_id
LEFT JOIN warehouses w ON w.id=sm.warehouse_id
LEFT JOIN users u ON u.id=sm.user_id
WHERE (@p IS NULL OR sm.product_id=@p) AND sm.warehouse_id=@w
ORDER BY sm.created_at DESC, sm.id DESC
LIMIT @limit;";
                // A null product binds DBNull, which makes @p IS NULL true and removes the product
                // filter.
                command.Parameters.AddWithValue("@p", productId.HasValue ? (object)productId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@w", warehouseId);
                // A limit of 0 or below becomes 1, so the query always asks for at least one row.
                command.Parameters.AddWithValue("@limit", limit < 1 ? 1 : limit);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new StockMovement
                        {
                            Id = reader.GetInt64(0),
                            ProductId = reader.GetInt64(1),
                            ProductName = reader.GetString(2),
                            WarehouseName = reader.GetString(3),
                            MovementType = reader.GetString(4),
                            Quantity = ToDecimal(reader.GetValue(5)),
                            UnitCost = ToDecimal(reader.GetValue(6)),
                            ReferenceType = reader.IsDBNull(7) ? null : reader.GetString(7),
                            ReferenceId = reader.IsDBNull(8) ? (long?)null : reader.GetInt64(8),
                            UserName = reader.GetString(9),
                            CreatedAt = ParseDate(reader.GetString(10))
                        });
            }
            return result;
        }

        /// <summary>
        /// Active goods of a warehouse matching the text (name, code, SKU, barcode or category), with
        /// their stock, average cost and value, sorted by name. An empty query lists everything up
        /// to the limit.
        /// </summary>
        public List<StockBalance> SearchBalances(string query, long warehouseId = 1, int limit = 500)
        {
            // A null query is treated as empty; after trimming, an all-blank query matches every
            // product because of the @q='' branch.
            var text = (query ?? string.Empty).Trim();
            // Four maps keyed by product id: the rows themselves, the positive movements with
            // their unit cost, all signed quantities, and the purchase price used as the cost
            // fallback.
            var index = new Dictionary<long, StockBalance>();
            var incoming = new Dictionary<long, List<KeyValuePair<decimal, decimal>>>();
            var quantities = new Dictionary<long, List<decimal>>();
            var fallback = new Dictionary<long, decimal>();
            var result = new List<StockBalance>();
            using (var connection = Database.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    // Only active goods are read here, and the limit applies to products, not to
                    // movements; the movements of the selected products are read in the second
                    // query.
                    command.CommandText = @"
SELECT p.id, COALESCE(p.sku,''), p.name, COALESCE(c.name,''), p.unit_name, p.purchase_price, p.retail_price, p.minimum_stock
FROM products p
LEFT JOIN product_categories c ON c.id=p.category_id
WHERE p.item_kind='Goods' AND p.is_active=1
  AND (@q='' OR normalized_contains_ci(p.name,@q)=1 OR normalized_contains_ci(COALESCE(p.internal_code,''),@q)=1
       OR normalized_contains_ci(COALESCE(p.sku,''),@q)=1 OR normalized_contains_ci(COALESCE(c.name,''),@q)=1
       OR EXISTS(SELECT 1 FROM product_barcodes pb WHERE pb.product_id=p.id AND normalized_contains_ci(pb.barcode,@q)=1))
ORDER BY p.name COLLATE NOCASE, p.id
LIMIT @limit;";
                    command.Parameters.AddWithValue("@q", text);
                    command.Parameters.AddWithValue("@limit", limit < 1 ? 1 : limit);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            var row = new StockBalance
                            {
                                ProductId = reader.GetInt64(0),
                                Sku = reader.GetString(1),
                                ProductName = reader.GetString(2),
                                CategoryName = reader.GetString(3),
                                UnitName = reader.GetString(4),
                                RetailPrice = ToDecimal(reader.GetValue(6)),
                                MinimumStock = ToDecimal(reader.GetValue(7))
                            };
                            // The purchase price is not kept on the row; it is only the fallback
                            // for AverageCost when the product has no costed receipt.
                            fallback[row.ProductId] = ToDecimal(reader.GetValue(5));
                            index[row.ProductId] = row;
                            result.Add(row);
                        }
                }
                // Returning early skips the movement query, which would otherwise get an empty id
                // list.
                if (result.Count == 0) return result;
                using (var command = connection.CreateCommand())
                {
                    // The product ids arrive as one JSON array parameter expanded by json_each, so
                    // the statement uses a single parameter however many products were found.
                    command.CommandText = @"
SELECT product_id, quantity, unit_cost FROM stock_movements
WHERE warehouse_id=@w AND product_id IN (SELECT CAST(value AS INTEGER) FROM json_each(@ids));";
                    command.Parameters.AddWithValue("@w", warehouseId);
                    // For products 4, 9 and 12 the parameter is the text [4,9,12]; the ids are
                    // longs, so the joined text holds only digits and commas.
                    command.Parameters.AddWithValue("@ids", "[" + string.Join(",", index.Keys) + "]");
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            var id = reader.GetInt64(0);
                            var quantity = ToDecimal(reader.GetValue(1));
                            // Both lists are created together, so a product present in quantities
                            // always has an incoming list as well.
                            if (!quantities.ContainsKey(id)) { quantities[id] = new List<decimal>(); incoming[id] = new List<KeyValuePair<decimal, decimal>>(); }
                            quantities[id].Add(quantity);
                            // Only positive quantities count as receipts for the average cost;
                            // every movement, in or out, still goes into the balance.
                            if (quantity > 0) incoming[id].Add(new KeyValuePair<decimal, decimal>(quantity, ToDecimal(reader.GetValue(2))));
                        }
                }
            }
            foreach (var row in result)
            {
                List<decimal> list;
                // A product with no movements in this warehouse gets a stock of 0.
                row.Quantity = quantities.TryGetValue(row.ProductId, out list) ? SumQuantities(list) : 0m;
                List<KeyValuePair<decimal, decimal>> inc;
                // Without receipts an empty list is passed, so AverageCost falls back to the
                // purchase price saved in the first query.
                row.AverageCost = AverageCost(incoming.TryGetValue(row.ProductId, out inc) ? inc : new List<KeyValuePair<decimal, decimal>>(), fallback[row.ProductId]);
            }
            return result;
        }

        /// <summary>
        /// Value of the positive stock of all active goods at average cost, rounded to the kopeck.
        /// Negative balances add nothing.
        /// </summary>
        public decimal TotalInventoryValue(long warehouseId = 1)
        {
            decimal total = 0m;
            // The empty query and int.MaxValue limit make SearchBalances return every active
            // product in the warehouse.
            foreach (var row in SearchBalances(string.Empty, warehouseId, int.MaxValue))
                if (row.Quantity > 0) total += row.InventoryValue;
            // Rows are added unrounded and only the final total is rounded to 2 places, so per-row
            // fractions do not add up to an error.
            return Math.Round(total, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Active goods that run out: stock at or below the threshold. The threshold is the product's
        /// minimum stock when it is set; otherwise a fifth of the quantity of its last posted
        /// purchase (at least 1), and products never bought and without a minimum are skipped.
        /// Sorted by stock, then name.
        /// </summary>
        public List<LowStockProduct> GetSoonEndingProducts(long warehouseId = 1)
        {
            var result = new List<LowStockProduct>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // last_purchase ranks the posted purchase items of this warehouse per product,
                // newest first by posting time (session date when unposted time is missing) and
                // then by item id; rn=1 keeps the latest. last_sale keeps the newest posted sale
                // time. The movement quantities come back as one ;-joined string, NULL when there
                // are none.
                command.CommandText = @"
WITH last_purchase AS (
    SELECT pi.product_id, pi.quantity,
           ROW_NUMBER() OVER (PARTITION BY pi.product_id ORDER BY COALESCE(ps.posted_at, ps.session_date) DESC, pi.id DESC) AS rn
    FROM purchase_items pi
    JOIN purchase_sessions ps ON ps.id=pi.session_id AND ps.status='Posted'
    JOIN purchases pu ON pu.id=pi.purchase_id AND pu.warehouse_id=@w
), last_sale AS (
    SELECT si.product_id, MAX(s.created_at) AS sold_at
    FROM sale_items si JOIN sales s ON s.id=si.sale_id AND s.status='Posted' AND s.warehouse_id=@w
    GROUP BY si.product_id
)
SELECT p.id, COALESCE(p.internal_code,''), p.name, p.unit_name, p.retail_price, p.minimum_stock,
       COALESCE(lp.quantity,0),
       (SELECT GROUP_CONCAT(sm.quantity, ';') FROM stock_movements sm WHERE sm.product_id=p.id AND sm.warehouse_id=@w),
       ls.sold_at, p.created_at
FROM products p
LEFT JOIN last_purchase lp ON lp.product_id=p.id AND lp.rn=1
LEFT JOIN last_sale ls ON ls.product_id=p.id
WHERE p.item_kind='Goods' AND p.is_active=1;";
                command.Parameters.AddWithValue("@w", warehouseId);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var minimum = ToDecimal(reader.GetValue(5));
                        var lastSession = ToDecimal(reader.GetValue(6));
                        var quantities = new List<decimal>();
                        // A NULL string means no movements and leaves the list empty, so the stock
                        // is 0; empty parts between separators are skipped.
                        if (!reader.IsDBNull(7))
                            foreach (var part in reader.GetString(7).Split(';'))
                                if (part.Length > 0) quantities.Add(ToDecimal(part));
                        var quantity = SumQuantities(quantities);
                        var threshold = SoonEndingThreshold(minimum, lastSession);
                        // A product stays in the list when its stock equals the threshold; a
                        // product with no threshold is dropped whatever its stock.
                        if (!threshold.HasValue || quantity > threshold.Value) continue;
                        result.Add(new LowStockProduct
                        {
                            ProductId = reader.GetInt64(0),
                            InternalCode = reader.GetString(1),
                            ProductName = reader.GetString(2),
                            UnitName = reader.GetString(3),
                            RetailPrice = ToDecimal(reader.GetValue(4)),
                            Quantity = quantity,
                            LastSessionQuantity = lastSession,
                            LowStockThreshold = threshold.Value,
                            LastSaleAt = reader.IsDBNull(8) ? (DateTime?)null : ParseDate(reader.GetString(8)),
                            CreatedAt = ParseDate(reader.GetString(9))
                        });
                    }
            }
            // Lowest stock first, including negative balances; ties are broken by name, ignoring
            // case in the current culture.
            result.Sort((a, b) =>
            {
                var c = a.Quantity.CompareTo(b.Quantity);
                return c != 0 ? c : string.Compare(a.ProductName, b.ProductName, StringComparison.CurrentCultureIgnoreCase);
            });
            return result;
        }

        /// <summary>
        /// Minimum stock 5 gives 5; no minimum and a last purchase of 40 gives 8; of 3 gives 1; no
        /// minimum and no purchase gives null (the product is not watched).
        /// </summary>
        public static decimal? SoonEndingThreshold(decimal minimumStock, decimal lastSessionQuantity)
        {
            // A set minimum wins even when a purchase exists; zero or a negative minimum counts as
            // not set.
            if (minimumStock > 0) return minimumStock;
            // Without a posted purchase there is nothing to derive a threshold from, so the
            // product is not watched.
            if (lastSessionQuantity <= 0) return null;
            // A fifth of the last purchase, rounded to 3 places and never below 1: a purchase of
            // 12 gives 2.4, of 7 gives 1.4, of 4 gives 0.8, raised to 1.
            return Math.Max(1m, Math.Round(lastSessionQuantity / 5m, 3, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// This class's own ParseDate, which takes precedence over the RepositoryDb one imported
        /// statically; it differs in how a time without a kind is treated.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            DateTime result;
            // A UTC or offset time is converted to local time; a value without zone, such as a
            // bare date, is returned as written rather than being shifted as if it were UTC.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result))
                return result.Kind != DateTimeKind.Unspecified ? result.ToLocalTime() : result;
            return DateTime.MinValue;
        }
    }
}
