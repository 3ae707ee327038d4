/*
 * Builds the product analytics report. The first query loads one row per catalogue item that
 * passes the category and active filters, with its stock summed from stock movements. Grouped
 * queries then add to those rows by product id: period sales and returns, optional previous-period
 * revenue, demand-window quantities, and first and last sale times. Every read uses one connection
 * and one transaction, so all queries see the same data. The finished rows go to
 * AnalyticsCalculator, which builds the result. Choices fills the filter lookup lists on its own
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using static OutPOSt.Data.BatchExpiryRepository;

namespace OutPOSt.Data
{
    /// <summary>
    /// Loads one row per catalogue item with its period sales, returns, costs, stock and sale
    /// dates for AnalyticsCalculator, and the lookup lists of the analytics filters. Sales count by
    /// sale time, returns by return time, both posted only. Stock is summed over every warehouse
    /// unless the query names one.
    /// </summary>
    public sealed class AnalyticsRepository
    {
        public AnalyticsResult Load(AnalyticsQuery query, CancellationToken token = default(CancellationToken))
        {
            // A null query throws before the token is checked, so a cancelled call with no query
            // still reports the missing argument.
            if (query == null) throw new ArgumentNullException(nameof(query));
            token.ThrowIfCancellationRequested();
            // Validation and every later read use q, the value returned by query.Copy(), and never
            // the caller's object.
            var q = query.Copy();
            q.Validate();
            // Only products loaded by the first query can receive aggregates. Aggregate skips ids
            // missing from this dictionary, so the later SQL does not need to repeat the category
            // and active filters.
            var rows = new Dictionary<long, AnalyticsProductRow>();
            using (var connection = Database.OpenConnection())
            using (var tx = connection.BeginTransaction(true))
            {
                // @category NULL means every category. @active 0 means all items, 1 active only
                // and 2 inactive only. TOTAL yields 0.0 for a product with no movements, so column
                // 13 is never NULL. With @w set, only that warehouse's movements count.
                using (var command = Command(connection, tx, @"
SELECT p.id, COALESCE(p.internal_code,''), COALESCE(p.sku,''), p.name,
       COALESCE((SELECT GROUP_CONCAT(pb.barcode,' ') FROM product_barcodes pb WHERE pb.product_id=p.id),''),
       p.category_id, COALESCE(c.name,''), p.unit_name, p.is_active, p.item_kind, p.minimum_stock, p.purchase_price, p.created_at,
       COALESCE((SELECT TOTAL(CAST(sm.quantity AS REAL)) FROM stock_movements sm WHERE sm.product_id=p.id AND (@w IS NULL OR sm.warehouse_id=@w)),0)
FROM products p LEFT JOIN product_categories c ON c.id=p.category_id
WHERE (@category IS NULL OR p.category_id=@category)
  AND (@active=0 OR (@active=1 AND p.is_active=1) OR (@active=2 AND p.is_active=0))
ORDER BY p.id;", q))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        token.ThrowIfCancellationRequested();
                        // Round turns the double into a decimal and rounds half away from zero, so
                        // 2.0005 becomes 2.001.
                        var stock = Round(reader.GetDouble(13), 3);
                        var row = new AnalyticsProductRow
                        {
                            ProductId = reader.GetInt64(0),
                            InternalCode = reader.GetString(1),
                            Sku = reader.GetString(2),
                            ProductName = reader.GetString(3),
                            Barcodes = reader.GetString(4),
                            CategoryId = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5),
                            CategoryName = reader.GetString(6),
                            UnitName = reader.GetString(7),
                            IsActive = reader.GetInt64(8) == 1,
                            IsService = reader.GetString(9) == CatalogItemKinds.Service,
                            MinimumStock = Dec(reader.GetValue(10)),
                            CreatedLocal = Local(reader.GetString(12))
                        };
                        // Services carry no stock, so their stock and inventory cost stay 0
                        // whatever movements exist.
                        row.Stock = row.IsService ? 0m : stock;
                        // Dec (from BatchExpiryRepository) reads the purchase price, giving 0 for
                        // NULL or unparsable text. Negative stock counts as zero. For example,
                        // stock 3.5 × price 12.345 = 43.2075, which rounds to 43.21, while stock
                        // −2 gives 0.
                        row.InventoryCost = row.IsService ? 0m : Math.Round(Math.Max(0m, row.Stock) * Dec(reader.GetValue(11)), 2, MidpointRounding.AwayFromZero);
                        rows[row.ProductId] = row;
                    }

                // Period sales.
                Aggregate(connection, tx, q, token, @"
SELECT si.product_id, TOTAL(CAST(si.quantity AS REAL)), TOTAL(CAST(si.line_total AS REAL)), TOTAL(CAST(si.quantity AS REAL)*CAST(si.unit_cost AS REAL)),
       TOTAL(CAST(si.discount_amount AS REAL)), MAX(CASE WHEN COALESCE(si.service_cost_known,1)=0 THEN 1 ELSE 0 END)
FROM sale_items si JOIN sales s ON s.id=si.sale_id
WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to AND (@w IS NULL OR s.warehouse_id=@w)
GROUP BY si.product_id;", q.FromLocal, q.EffectiveTo, (row, r) =>
                {
                    // Each product appears once per grouped query and the row fields start at
                    // zero, so += simply sets the value. Quantities are rounded to 3 decimals and
                    // money to 2.
                    row.SoldQuantity += Round(r.GetDouble(1), 3);
                    row.SalesAmount += Round(r.GetDouble(2), 2);
                    row.NetCost += Round(r.GetDouble(3), 2);
                    row.NetDiscount += Round(r.GetDouble(4), 2);
                    // Column 5 is 1 when any sale line of the product has service_cost_known = 0.
                    // A NULL flag counts as known.
                    if (r.GetInt64(5) == 1) row.HasUnrecordedServiceCosts = true;
                }, rows);
                // Period returns, by return date.
                Aggregate(connection, tx, q, token, @"
SELECT ri.product_id, TOTAL(CAST(ri.quantity AS REAL)), TOTAL(CAST(ri.line_total AS REAL)), TOTAL(CAST(ri.quantity AS REAL)*CAST(ri.unit_cost AS REAL)),
       TOTAL(CAST(ri.discount_amount AS REAL)), 0
FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id
WHERE r.status='Posted' AND r.created_at>=@from AND r.created_at<@to AND (@w IS NULL OR r.warehouse_id=@w)
GROUP BY ri.product_id;", q.FromLocal, q.EffectiveTo, (row, r) =>
                {
                    // Returns are filtered by the return's own time, so a return inside the period
                    // reduces it even when the sale fell before the period.
                    row.ReturnedQuantity += Round(r.GetDouble(1), 3);
                    row.ReturnAmount += Round(r.GetDouble(2), 2);
                    // NetCost and NetDiscount end up as sales minus returns for the period.
                    row.NetCost -= Round(r.GetDouble(3), 2);
                    row.NetDiscount -= Round(r.GetDouble(4), 2);
                }, rows);
                // Previous revenue is posted sale line totals minus posted return line totals
                // between PreviousFrom and PreviousTo. It stays zero when ComparePrevious is off.
                if (q.ComparePrevious)
                {
                    // The zero columns keep the six-column layout of the other aggregates; only
                    // column 2 is read.
                    Aggregate(connection, tx, q, token, @"
SELECT si.product_id, 0, TOTAL(CAST(si.line_total AS REAL)), 0, 0, 0
FROM sale_items si JOIN sales s ON s.id=si.sale_id
WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to AND (@w IS NULL OR s.warehouse_id=@w)
GROUP BY si.product_id;", q.PreviousFrom, q.PreviousTo, (row, r) => row.PreviousRevenue += Round(r.GetDouble(2), 2), rows);
                    Aggregate(connection, tx, q, token, @"
SELECT ri.product_id, 0, TOTAL(CAST(ri.line_total AS REAL)), 0, 0, 0
FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id
WHERE r.status='Posted' AND r.created_at>=@from AND r.created_at<@to AND (@w IS NULL OR r.warehouse_id=@w)
GROUP BY ri.product_id;", q.PreviousFrom, q.PreviousTo, (row, r) => row.PreviousRevenue -= Round(r.GetDouble(2), 2), rows);
                }
                // Demand: net quantity over the demand window before the report moment.
                Aggregate(connection, tx, q, token, @"
SELECT si.product_id, TOTAL(CAST(si.quantity AS REAL)), 0, 0, 0, 0
FROM sale_items si JOIN sales s ON s.id=si.sale_id
WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to AND (@w IS NULL OR s.warehouse_id=@w)
GROUP BY si.product_id;", q.AsOfLocal.AddDays(-q.DemandDays), q.AsOfLocal, (row, r) => row.DemandQuantity += Round(r.GetDouble(1), 3), rows);
                // The demand window is [AsOf − DemandDays, AsOf). With DemandDays 30 it covers the
                // 30 days before the report moment, whatever the report period is.
                Aggregate(connection, tx, q, token, @"
SELECT ri.product_id, TOTAL(CAST(ri.quantity AS REAL)), 0, 0, 0, 0
FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id
WHERE r.status='Posted' AND r.created_at>=@from AND r.created_at<@to AND (@w IS NULL OR r.warehouse_id=@w)
GROUP BY ri.product_id;", q.AsOfLocal.AddDays(-q.DemandDays), q.AsOfLocal, (row, r) => row.DemandQuantity -= Round(r.GetDouble(1), 3), rows);
                // First and last sale over the whole history up to the report moment.
                using (var command = Command(connection, tx, @"
SELECT si.product_id, MIN(s.created_at), MAX(s.created_at)
FROM sale_items si JOIN sales s ON s.id=si.sale_id
WHERE s.status='Posted' AND s.created_at<@asOf AND (@w IS NULL OR s.warehouse_id=@w)
GROUP BY si.product_id;", q))
                {
                    // Command binds only @w, @category and @active, so @asOf is added here. There
                    // is no lower bound, so sales from before the period count too.
                    command.Parameters.AddWithValue("@asOf", Utc(q.AsOfLocal));
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            token.ThrowIfCancellationRequested();
                            AnalyticsProductRow row;
                            // Ids absent from rows belong to products filtered out by the first
                            // query.
                            if (!rows.TryGetValue(reader.GetInt64(0), out row)) continue;
                            row.FirstSaleLocal = Local(reader.GetString(1));
                            row.LastSaleLocal = Local(reader.GetString(2));
                        }
                }
                // Committing ends the read transaction; nothing was written.
                tx.Commit();
            }
            // Returns inside the window can exceed sales. For example, 2 sold and 5 returned gives
            // −3, which is clamped to 0.
            foreach (var row in rows.Values) if (row.DemandQuantity < 0) row.DemandQuantity = 0;
            // The calculator receives the validated copy and the filled rows. Dictionary order is
            // not relied on for sorting here.
            return AnalyticsCalculator.Calculate(q, rows.Values);
        }

        /// <summary>
        /// Lookup list for a filter, starting with the "all" entry (Id null). Categories also offer
        /// "without category" (Id 0). Kinds: Category, Warehouse, Supplier, Cash, User.
        /// </summary>
        public List<AnalyticsChoice> Choices(string kind)
        {
            string sql;
            string all;
            // The match is exact and case-sensitive, and any other kind throws ArgumentException.
            switch (kind)
            {
                case "Category": sql = "SELECT id, name FROM product_categories ORDER BY name COLLATE NOCASE;"; all = "Усі категорії"; break;
                case "Warehouse": sql = "SELECT id, name FROM warehouses ORDER BY is_active DESC, name COLLATE NOCASE;"; all = "Усі склади"; break;
                case "Supplier": sql = "SELECT id, name FROM suppliers ORDER BY name COLLATE NOCASE;"; all = "Усі постачальники"; break;
                case "Cash": sql = "SELECT id, name FROM cash_registers ORDER BY name COLLATE NOCASE;"; all = "Усі каси"; break;
                case "User": sql = "SELECT id, display_name FROM users ORDER BY display_name COLLATE NOCASE;"; all = "Усі користувачі"; break;
                default: throw new ArgumentException("Невідомий довідник аналітики.", nameof(kind));
            }
            // The "all" entry has no Id (null) and the key "kind:all", and its name goes through
            // LocalizationService.T.
            var result = new List<AnalyticsChoice> { new AnalyticsChoice { Key = kind + ":all", Name = LocalizationService.T(all) } };
            // "Without category" uses Id 0, which no real category row is given here, and it comes
            // before the database rows.
            if (kind == "Category") result.Add(new AnalyticsChoice { Key = "Category:0", Id = 0, Name = LocalizationService.T("Без категорії") });
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // Database rows follow in SQL order, with keys such as "Warehouse:7" formatted in
                // invariant culture.
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new AnalyticsChoice
                        {
                            Key = kind + ":" + reader.GetInt64(0).ToString(CultureInfo.InvariantCulture),
                            Id = reader.GetInt64(0),
                            Name = reader.GetString(1)
                        });
            }
            return result;
        }

        private static void Aggregate(SqliteConnection connection, SqliteTransaction tx, AnalyticsQuery q, CancellationToken token, string sql,
            DateTime from, DateTime to, Action<AnalyticsProductRow, SqliteDataReader> apply, Dictionary<long, AnalyticsProductRow> rows)
        {
            token.ThrowIfCancellationRequested();
            using (var command = Command(connection, tx, sql, q))
            {
                command.Parameters.AddWithValue("@from", Utc(from));
                command.Parameters.AddWithValue("@to", Utc(to));
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        AnalyticsProductRow row;
                        if (rows.TryGetValue(reader.GetInt64(0), out row)) apply(row, reader);
                    }
            }
        }

        private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction tx, string sql, AnalyticsQuery q)
        {
            var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            command.Parameters.AddWithValue("@w", q.WarehouseId.HasValue ? (object)q.WarehouseId.Value : DBNull.Value);
            if (sql.Contains("@category")) command.Parameters.AddWithValue("@category", q.CategoryId.HasValue ? (object)q.CategoryId.Value : DBNull.Value);
            if (sql.Contains("@active")) command.Parameters.AddWithValue("@active", q.ActiveFilter);
            return command;
        }

        /// <summary>
        /// A Local or Unspecified value is converted with ToUniversalTime, which treats Unspecified
        /// as local time. The result is an ISO 8601 "o" string compared as text with the stored
        /// created_at values.
        /// </summary>
        private static string Utc(DateTime local)
        {
            return (local.Kind == DateTimeKind.Utc ? local : local.ToUniversalTime()).ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unparsable text gives null. Text without zone information stays Unspecified and is
        /// returned as is. UTC or offset values are converted to local time.
        /// </summary>
        private static DateTime? Local(string value)
        {
            DateTime parsed;
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) return null;
            return parsed.Kind == DateTimeKind.Unspecified ? parsed : parsed.ToLocalTime();
        }

        /// <summary>
        /// Convert.ToDecimal keeps about 15 significant digits before rounding half away from zero,
        /// so 1.2345 with 3 digits gives 1.235.
        /// </summary>
        private static decimal Round(double value, int digits)
        {
            return Math.Round(Convert.ToDecimal(value), digits, MidpointRounding.AwayFromZero);
        }
    }
}
