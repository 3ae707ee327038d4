/*
 * Builds read-only reports (sales summary, sales by product, category and user, purchases, dormant
 * stock, write-offs, reconciliation shortages, cash movements, supplier debts and price history)
 * from the SQLite database. Each period report passes its local bounds through Query, which turns
 * them into UTC round-trip text and binds @from, @to and a floored @limit. Plain text comparison
 * on stored timestamps then selects the half-open period. The summary, product and user reports
 * run several queries on one connection inside one transaction, add rows up in memory by key,
 * round cost sums, then sort and cut to the limit. Local turns stored times back into local
 * DateTime values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using static OutPOSt.Data.BatchExpiryRepository;

namespace OutPOSt.Models
{
    /// <summary>
    /// Sales totals of a period: receipts are counted at their posting time, returns at theirs.
    /// </summary>
    public sealed class ReportSummary
    {
        /// <summary>
        /// Filled by GetSummary: each posted sale in the period adds one receipt, and each posted
        /// return adds one return.
        /// </summary>
        public int ReceiptCount { get; set; }
        public int ReturnCount { get; set; }
        public decimal GrossSales { get; set; }
        public decimal Returns { get; set; }
        /// <summary>
        /// Worked example: GrossSales 1000 and Returns 150 give NetRevenue 850.
        /// </summary>
        public decimal NetRevenue => GrossSales - Returns;
        /// <summary>
        /// Cost of goods sold less the cost of the goods returned.
        /// </summary>
        public decimal NetCost { get; set; }
        /// <summary>
        /// Continuing the example, a NetCost of 600 gives a GrossProfit of 250 and a margin of 250
        /// / 850 * 100, about 29.41.
        /// </summary>
        public decimal GrossProfit => NetRevenue - NetCost;
        /// <summary>
        /// Profit in percent of net revenue; 0 without revenue.
        /// </summary>
        public decimal MarginPercent => NetRevenue == 0 ? 0m : GrossProfit / NetRevenue * 100m;
        /// <summary>
        /// Divides gross sales, not net revenue, by the receipt count, so returns do not lower it:
        /// 1000 over 4 receipts is 250.
        /// </summary>
        public decimal AverageReceipt => ReceiptCount == 0 ? 0m : GrossSales / ReceiptCount;
        /// <summary>
        /// These three are summed from the payments of posted sales by payment type. Any other type
        /// is skipped, so their total need not equal GrossSales.
        /// </summary>
        public decimal CashSales { get; set; }
        public decimal CardSales { get; set; }
        public decimal DebtSales { get; set; }
    }

    /// <summary>
    /// One posted purchase session, as produced by GetPurchases.
    /// </summary>
    public sealed class PurchaseReportRow
    {
        /// <summary>
        /// SessionId and Number belong to the purchase session; PurchaseNumber and DocumentNumber
        /// come from the purchase it belongs to.
        /// </summary>
        public long SessionId { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// The session's posted_at, or created_at when it was never stamped, converted to local
        /// time.
        /// </summary>
        public DateTime Date { get; set; }
        public string SupplierName { get; set; }
        public string PurchaseNumber { get; set; }
        public string DocumentNumber { get; set; }
        /// <summary>
        /// Number of purchase_items rows in the session, not the quantity of goods received.
        /// </summary>
        public int ItemCount { get; set; }
        public decimal TotalCost { get; set; }
        public decimal TotalRetail { get; set; }
        public string UserName { get; set; }
    }

    /// <summary>
    /// One price change, as produced by GetPriceHistory.
    /// </summary>
    public sealed class PriceHistoryReportRow
    {
        public DateTime Date { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal RetailPrice { get; set; }
        /// <summary>
        /// The display text that ProductPriceHistoryEntry.SourceDisplay gives for the stored
        /// source_type, not the raw value.
        /// </summary>
        public string Source { get; set; }
        public string UserName { get; set; }
    }
}

namespace OutPOSt.Data
{
    /// <summary>
    /// Read-only reports over posted documents. A period is [from, to) in local time; stored times
    /// are UTC round-trip text, so the bounds are converted the same way.
    /// </summary>
    public sealed class ReportRepository
    {
        /// <summary>
        /// Reads posted sale totals, posted return totals, payments of posted sales and both cost
        /// sums. All five queries run on one connection and transaction, and each selects by its
        /// own document's created_at.
        /// </summary>
        public ReportSummary GetSummary(DateTime from, DateTime to)
        {
            var summary = new ReportSummary();
            using (var connection = Database.OpenConnection())
            using (var tx = connection.BeginTransaction(true))
            {
                // Each row is one posted sale, so the loop both counts receipts and adds up their
                // totals.
                using (var command = Query(connection, tx, "SELECT total_amount FROM sales WHERE status='Posted' AND created_at>=@from AND created_at<@to;", from, to))
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) { summary.ReceiptCount++; summary.GrossSales += Dec(reader.GetValue(0)); }
                using (var command = Query(connection, tx, "SELECT total_amount FROM sale_returns WHERE status='Posted' AND created_at>=@from AND created_at<@to;", from, to))
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) { summary.ReturnCount++; summary.Returns += Dec(reader.GetValue(0)); }
                // Payments have no time filter of their own. They are selected by their sale's
                // status and time, so a payment counts in the period of its sale.
                using (var command = Query(connection, tx, @"
SELECT p.payment_type, p.amount FROM payments p JOIN sales s ON s.id=p.sale_id
WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to;", from, to))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var amount = Dec(reader.GetValue(1));
                        // Payment types are matched case-sensitively against the three exact
                        // strings.
                        switch (reader.GetString(0))
                        {
                            case "Cash": summary.CashSales += amount; break;
                            case "Card": summary.CardSales += amount; break;
                            case "Debt": summary.DebtSales += amount; break;
                        }
                    }
                // Each helper rounds its own total before the subtraction. For example, 600.004
                // becomes 600.00 and 100.005 becomes 100.01, giving a NetCost of 499.99.
                summary.NetCost = CostOfSales(connection, tx, from, to) - CostOfReturns(connection, tx, from, to);
                // Commits the read transaction once all queries are read; nothing is written.
                tx.Commit();
            }
            return summary;
        }

        /// <summary>
        /// Merges sale lines and return lines per product into one row each, keyed by product_id,
        /// then sorts by net revenue and keeps the first limit rows.
        /// </summary>
        public List<ProductSalesReportRow> GetProductSales(DateTime from, DateTime to, int limit)
        {
            var rows = new Dictionary<long, ProductSalesReportRow>();
            using (var connection = Database.OpenConnection())
            using (var tx = connection.BeginTransaction(true))
            {
                // Current product data wins over the SKU and name copied onto the line. The copy
                // is used when no product row matches, and the SKU becomes empty when both are
                // null. Line cost is quantity times unit_cost, worked out in SQL.
                using (var command = Query(connection, tx, @"
SELECT si.product_id, COALESCE(p.sku, si.sku, ''), COALESCE(p.name, si.product_name), si.quantity, si.line_total, si.quantity*si.unit_cost
FROM sale_items si JOIN sales s ON s.id=si.sale_id LEFT JOIN products p ON p.id=si.product_id
WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to;", from, to))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // The first line read for a product fixes its SKU and name; later lines
                        // only add to the amounts.
                        var row = ProductRow(rows, reader);
                        row.SoldQuantity += Dec(reader.GetValue(3));
                        row.SalesAmount += Dec(reader.GetValue(4));
                        row.NetCost += Dec(reader.GetValue(5));
                    }
                // Returns are selected by their own posting time. A return in the period therefore
                // counts even when its sale falls outside it.
                using (var command = Query(connection, tx, @"
SELECT ri.product_id, COALESCE(p.sku, ri.sku, ''), COALESCE(p.name, ri.product_name), ri.quantity, ri.line_total, ri.quantity*ri.unit_cost
FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id LEFT JOIN products p ON p.id=ri.product_id
WHERE r.status='Posted' AND r.created_at>=@from AND r.created_at<@to;", from, to))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = ProductRow(rows, reader);
                        row.ReturnedQuantity += Dec(reader.GetValue(3));
                        row.ReturnAmount += Dec(reader.GetValue(4));
                        // The cost of returned goods is taken back out of the product's cost.
                        row.NetCost -= Dec(reader.GetValue(5));
                    }
                tx.Commit();
            }
            // Rounds each product's cost only after all its lines are added. The sum of these
            // rounded values can differ by kopecks from the summary's NetCost, which is rounded as
            // two totals.
            foreach (var row in rows.Values) row.NetCost = Math.Round(row.NetCost, 2, MidpointRounding.AwayFromZero);
            // Ties in net revenue are ordered by name using the current culture and ignoring case.
            // A limit below 1 still returns one row.
            return rows.Values.OrderByDescending(x => x.NetRevenue).ThenBy(x => x.ProductName, StringComparer.CurrentCultureIgnoreCase).Take(Limit(limit)).ToList();
        }

        /// <summary>
        /// Groups the full product sales list by category name, sums every amount per group, sorts
        /// by net revenue and keeps the first limit groups.
        /// </summary>
        public List<CategorySalesReportRow> GetCategorySales(DateTime from, DateTime to, int limit)
        {
            // Maps every product id to its category name, with no filter on active state. Products
            // without a category map to an empty string.
            var names = new Dictionary<long, string>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Runs on its own connection and outside any transaction; GetProductSales later
                // opens a separate one.
                command.CommandText = "SELECT p.id, COALESCE(c.name,'') FROM products p LEFT JOIN product_categories c ON c.id=p.category_id;";
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) names[reader.GetInt64(0)] = reader.GetString(1);
            }
            // Products with an empty category name, or with an id missing from the map, share this
            // one localized group.
            var noCategory = LocalizationService.T("Без категорії");
            // Asks for all products so that the limit cuts categories, not products.
            return GetProductSales(from, to, int.MaxValue)
                .GroupBy(x => { string n; return names.TryGetValue(x.ProductId, out n) && n.Length > 0 ? n : noCategory; })
                .Select(g => new CategorySalesReportRow
                {
                    CategoryName = g.Key,
                    SoldQuantity = g.Sum(x => x.SoldQuantity),
                    ReturnedQuantity = g.Sum(x => x.ReturnedQuantity),
                    SalesAmount = g.Sum(x => x.SalesAmount),
                    ReturnAmount = g.Sum(x => x.ReturnAmount),
                    NetCost = g.Sum(x => x.NetCost)
                })
                .OrderByDescending(x => x.NetRevenue).Take(Limit(limit)).ToList();
        }

        /// <summary>
        /// Adds up sales and returns per creating user, then rounds cost, sorts by net revenue and
        /// keeps the first limit users.
        /// </summary>
        public List<UserSalesReportRow> GetUserSales(DateTime from, DateTime to, int limit)
        {
            var rows = new Dictionary<long, UserSalesReportRow>();
            // Finds or creates a user's row. A null created_by is stored under key 0 with a null
            // UserId, and the display name is taken from the first row read.
            Func<SqliteDataReader, UserSalesReportRow> row = reader =>
            {
                long id = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
                UserSalesReportRow r;
                if (!rows.TryGetValue(id, out r))
                    rows[id] = r = new UserSalesReportRow { UserId = reader.IsDBNull(0) ? (long?)null : id, UserName = reader.GetString(1) };
                return r;
            };
            using (var connection = Database.OpenConnection())
            using (var tx = connection.BeginTransaction(true))
            {
                // The correlated subquery gives each sale's total line cost, or 0 when the sale
                // has no lines.
                using (var command = Query(connection, tx, @"
SELECT s.created_by, COALESCE(u.display_name,''), s.total_amount,
       COALESCE((SELECT SUM(si.quantity*si.unit_cost) FROM sale_items si WHERE si.sale_id=s.id),0)
FROM sales s LEFT JOIN users u ON u.id=s.created_by
WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to;", from, to))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var r = row(reader);
                        r.ReceiptCount++;
                        r.GrossSales += Dec(reader.GetValue(2));
                        r.NetCost += Dec(reader.GetValue(3));
                    }
                // Returns are credited to the user who created the return, whoever made the sale.
                using (var command = Query(connection, tx, @"
SELECT r.created_by, COALESCE(u.display_name,''), r.total_amount,
       COALESCE((SELECT SUM(ri.quantity*ri.unit_cost) FROM sale_return_items ri WHERE ri.return_id=r.id),0)
FROM sale_returns r LEFT JOIN users u ON u.id=r.created_by
WHERE r.status='Posted' AND r.created_at>=@from AND r.created_at<@to;", from, to))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // Return rows add to Returns and take their cost back out, but never count
                        // as receipts.
                        var r = row(reader);
                        r.Returns += Dec(reader.GetValue(2));
                        r.NetCost -= Dec(reader.GetValue(3));
                    }
                tx.Commit();
            }
            // Costs are rounded once per user, after all their sales and returns are added.
            foreach (var r in rows.Values) r.NetCost = Math.Round(r.NetCost, 2, MidpointRounding.AwayFromZero);
            return rows.Values.OrderByDescending(x => x.NetRevenue).Take(Limit(limit)).ToList();
        }

        /// <summary>
        /// Lists posted purchase sessions dated by posted_at, falling back to created_at. Newest
        /// come first, ties are broken by id, and SQL applies the limit.
        /// </summary>
        public List<PurchaseReportRow> GetPurchases(DateTime from, DateTime to, int limit)
        {
            var result = new List<PurchaseReportRow>();
            using (var connection = Database.OpenConnection())
            using (var command = Query(connection, null, @"
SELECT ps.id, ps.number, COALESCE(ps.posted_at, ps.created_at), COALESCE(s.name, p.supplier_name, ''), p.number, COALESCE(p.document_number,''),
       (SELECT COUNT(*) FROM purchase_items pi WHERE pi.session_id=ps.id), ps.total_cost, ps.total_retail, COALESCE(u.display_name,'')
FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id
LEFT JOIN suppliers s ON s.id=p.supplier_id LEFT JOIN users u ON u.id=ps.created_by
WHERE ps.status='Posted' AND COALESCE(ps.posted_at, ps.created_at)>=@from AND COALESCE(ps.posted_at, ps.created_at)<@to
ORDER BY COALESCE(ps.posted_at, ps.created_at) DESC, ps.id DESC LIMIT @limit;", from, to, limit))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new PurchaseReportRow
                    {
                        SessionId = reader.GetInt64(0),
                        Number = reader.GetString(1),
                        Date = Local(reader.GetString(2)),
                        SupplierName = reader.GetString(3),
                        PurchaseNumber = reader.GetString(4),
                        DocumentNumber = reader.GetString(5),
                        ItemCount = reader.GetInt32(6),
                        TotalCost = Dec(reader.GetValue(7)),
                        TotalRetail = Dec(reader.GetValue(8)),
                        UserName = reader.GetString(9)
                    });
            return result;
        }

        /// <summary>
        /// Active goods with stock whose last posted sale (or, never sold, their creation) is at
        /// least `days` before asOf; the longest idle first.
        /// </summary>
        public List<DormantProductReportRow> GetDormantProducts(DateTime asOf, int days, int limit)
        {
            // Anything below 1 becomes 1, so goods sold on the asOf date itself are never listed.
            if (days < 1) days = 1;
            var result = new List<DormantProductReportRow>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Stock is the sum of all movements in warehouse 1, taken as REAL. The last sale
                // is the greatest created_at among posted sales holding the product. Only active
                // goods with positive stock pass.
                command.CommandText = @"
WITH stock AS (SELECT product_id, TOTAL(CAST(quantity AS REAL)) qty FROM stock_movements WHERE warehouse_id=1 GROUP BY product_id),
last_sale AS (SELECT si.product_id, MAX(s.created_at) sold_at FROM sale_items si JOIN sales s ON s.id=si.sale_id AND s.status='Posted' GROUP BY si.product_id)
SELECT p.id, COALESCE(p.internal_code,''), p.name, COALESCE(c.name,''), stock.qty, p.retail_price, ls.sold_at, p.created_at
FROM products p JOIN stock ON stock.product_id=p.id
LEFT JOIN last_sale ls ON ls.product_id=p.id
LEFT JOIN product_categories c ON c.id=p.category_id
WHERE p.item_kind='Goods' AND p.is_active=1 AND stock.qty>0;";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // Stays null when the product has never been sold; the row then falls back
                        // to the product's creation time.
                        DateTime? lastSale = reader.IsDBNull(6) ? (DateTime?)null : Local(reader.GetString(6));
                        var since = lastSale ?? Local(reader.GetString(7));
                        // Counts calendar days between local dates, not elapsed hours: a sale at
                        // 23:00 on the 1st seen on the 10th at 09:00 counts as 9 days. A date
                        // later than asOf counts as 0.
                        var idle = Math.Max(0, (asOf.Date - since.Date).Days);
                        if (idle < days) continue;
                        result.Add(new DormantProductReportRow
                        {
                            ProductId = reader.GetInt64(0),
                            InternalCode = reader.GetString(1),
                            ProductName = reader.GetString(2),
                            CategoryName = reader.GetString(3),
                            StockQuantity = Math.Round(Convert.ToDecimal(reader.GetDouble(4)), 3, MidpointRounding.AwayFromZero),
                            RetailPrice = Dec(reader.GetValue(5)),
                            LastSaleAt = lastSale,
                            DaysWithoutSales = idle
                        });
                    }
            }
            // The longest idle come first, with ties ordered by name. The limit is applied only
            // after all matching products are read.
            return result.OrderByDescending(x => x.DaysWithoutSales).ThenBy(x => x.ProductName, StringComparer.CurrentCultureIgnoreCase).Take(Limit(limit)).ToList();
        }

        /// <summary>
        /// Lists posted write-offs dated by posted_at, falling back to created_at. Newest come
        /// first, and SQL applies the limit.
        /// </summary>
        public List<WriteOffReportRow> GetWriteOffs(DateTime from, DateTime to, int limit)
        {
            var result = new List<WriteOffReportRow>();
            using (var connection = Database.OpenConnection())
            using (var command = Query(connection, null, @"
SELECT w.id, COALESCE(w.posted_at, w.created_at), w.number, w.reason, COALESCE(w.comment,''), w.total_cost, COALESCE(u.display_name,'')
FROM write_offs w LEFT JOIN users u ON u.id=w.created_by
WHERE w.status='Posted' AND COALESCE(w.posted_at, w.created_at)>=@from AND COALESCE(w.posted_at, w.created_at)<@to
ORDER BY COALESCE(w.posted_at, w.created_at) DESC, w.id DESC LIMIT @limit;", from, to, limit))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new WriteOffReportRow
                    {
                        Id = reader.GetInt64(0),
                        Date = Local(reader.GetString(1)),
                        Number = reader.GetString(2),
                        Reason = reader.GetString(3),
                        Comment = reader.GetString(4),
                        TotalCost = Dec(reader.GetValue(5)),
                        UserName = reader.GetString(6)
                    });
            return result;
        }

        /// <summary>
        /// Stock corrections made while posting purchase sessions: a book stock that turned out
        /// larger than the counted one (a shortage) comes out as a negative difference.
        /// </summary>
        public List<StockDiscrepancyReportRow> GetPurchaseReconciliationShortages(DateTime from, DateTime to, int limit)
        {
            // Only PurchaseReconciliation movements with a negative quantity are read. The session
            // number is empty when the movement does not refer to a purchase session.
            var result = new List<StockDiscrepancyReportRow>();
            using (var connection = Database.OpenConnection())
            using (var command = Query(connection, null, @"
SELECT sm.product_id, COALESCE(p.internal_code,''), p.name, sm.quantity, p.unit_name, sm.created_at, COALESCE(ps.number,'')
FROM stock_movements sm JOIN products p ON p.id=sm.product_id
LEFT JOIN purchase_sessions ps ON sm.reference_type='PurchaseSession' AND ps.id=sm.reference_id
WHERE sm.movement_type='PurchaseReconciliation' AND CAST(sm.quantity AS REAL)<0 AND sm.created_at>=@from AND sm.created_at<@to
ORDER BY sm.created_at DESC, sm.id DESC LIMIT @limit;", from, to, limit))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new StockDiscrepancyReportRow
                    {
                        ProductId = reader.GetInt64(0),
                        InternalCode = reader.GetString(1),
                        ProductName = reader.GetString(2),
                        Difference = Dec(reader.GetValue(3)),
                        UnitName = reader.GetString(4),
                        CreatedAt = Local(reader.GetString(5)),
                        SessionNumber = reader.GetString(6)
                    });
            return result;
        }

        /// <summary>
        /// Lists every cash movement created in the period, newest first, with no status filter.
        /// Reference joins the type and " #id", so a null type with id 12 becomes "#12" after Trim.
        /// </summary>
        public List<CashMovementReportRow> GetCashMovements(DateTime from, DateTime to, int limit)
        {
            var result = new List<CashMovementReportRow>();
            using (var connection = Database.OpenConnection())
            using (var command = Query(connection, null, @"
SELECT cm.id, cm.created_at, cm.movement_type, cm.amount, COALESCE(s.name,''), COALESCE(cm.comment,''), COALESCE(u.display_name,''),
       COALESCE(cm.reference_type,'') || CASE WHEN cm.reference_id IS NULL THEN '' ELSE ' #' || cm.reference_id END
FROM cash_movements cm LEFT JOIN users u ON u.id=cm.user_id LEFT JOIN suppliers s ON s.id=cm.supplier_id
WHERE cm.created_at>=@from AND cm.created_at<@to
ORDER BY cm.created_at DESC, cm.id DESC LIMIT @limit;", from, to, limit))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new CashMovementReportRow
                    {
                        Id = reader.GetInt64(0),
                        Date = Local(reader.GetString(1)),
                        Type = reader.GetString(2),
                        Amount = Dec(reader.GetValue(3)),
                        SupplierName = reader.GetString(4),
                        Comment = reader.GetString(5),
                        UserName = reader.GetString(6),
                        Reference = reader.GetString(7).Trim()
                    });
            return result;
        }

        /// <summary>
        /// Per supplier: posted purchase sessions less payments, each amount rounded to the kopeck
        /// before summing, so the debt equals the sum of the amounts as shown.
        /// </summary>
        public List<SupplierDebtReportRow> GetSupplierDebts(int limit)
        {
            // Works out what each supplier was charged through posted purchase sessions and what
            // it has paid, and lists suppliers with the largest Debt first.
            var result = new List<SupplierDebtReportRow>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Each amount is rounded to two places in SQL before summing. Two sessions of
                // 100.004 and 50.004 add up to 150.00, where summing first and then rounding would
                // give 150.01.
                command.CommandText = @"
SELECT s.id, s.name,
       COALESCE((SELECT SUM(ROUND(CAST(ps.total_cost AS REAL),2)) FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id
                 WHERE ps.status='Posted' AND p.supplier_id=s.id),0),
       COALESCE((SELECT SUM(ROUND(CAST(sp.amount AS REAL),2)) FROM supplier_payments sp WHERE sp.supplier_id=s.id),0)
FROM suppliers s ORDER BY s.name COLLATE NOCASE;";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new SupplierDebtReportRow
                        {
                            SupplierId = reader.GetInt64(0),
                            SupplierName = reader.GetString(1),
                            Purchases = Math.Round(Convert.ToDecimal(reader.GetDouble(2)), 2, MidpointRounding.AwayFromZero),
                            Paid = Math.Round(Convert.ToDecimal(reader.GetDouble(3)), 2, MidpointRounding.AwayFromZero)
                        };
                        // Drops only suppliers with no purchases and no payments; a supplier with
                        // equal non-zero amounts is still listed.
                        if (row.Purchases != 0 || row.Paid != 0) result.Add(row);
                    }
            }
            // The limit is applied after sorting in memory, since the SQL reads all suppliers.
            return result.OrderByDescending(x => x.Debt).ThenBy(x => x.SupplierName, StringComparer.CurrentCultureIgnoreCase).Take(Limit(limit)).ToList();
        }

        /// <summary>
        /// Lists price changes in the period, newest first, with ties broken by id.
        /// </summary>
        public List<PriceHistoryReportRow> GetPriceHistory(DateTime from, DateTime to, int limit)
        {
            var result = new List<PriceHistoryReportRow>();
            using (var connection = Database.OpenConnection())
            using (var command = Query(connection, null, @"
SELECT h.changed_at, COALESCE(p.internal_code,''), p.name, h.purchase_price, h.retail_price, h.source_type, COALESCE(u.display_name,'')
FROM product_price_history h JOIN products p ON p.id=h.product_id LEFT JOIN users u ON u.id=h.changed_by
WHERE h.changed_at>=@from AND h.changed_at<@to
ORDER BY h.changed_at DESC, h.id DESC LIMIT @limit;", from, to, limit))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(new PriceHistoryReportRow
                    {
                        Date = Local(reader.GetString(0)),
                        InternalCode = reader.GetString(1),
                        ProductName = reader.GetString(2),
                        PurchasePrice = Dec(reader.GetValue(3)),
                        RetailPrice = Dec(reader.GetValue(4)),
                        Source = new ProductPriceHistoryEntry { SourceType = reader.GetString(5) }.SourceDisplay,
                        UserName = reader.GetString(6)
                    });
            return result;
        }

        // ── helpers ───────────────────────────────────────────────────────

        private static decimal CostOfSales(SqliteConnection connection, SqliteTransaction tx, DateTime from, DateTime to)
        {
            // Multiplies quantity by cost per line in decimal and rounds only the period total.
            decimal total = 0m;
            using (var command = Query(connection, tx, @"
SELECT si.quantity, si.unit_cost FROM sale_items si JOIN sales s ON s.id=si.sale_id
WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to;", from, to))
            using (var reader = command.ExecuteReader())
                while (reader.Read()) total += Dec(reader.GetValue(0)) * Dec(reader.GetValue(1));
            return Math.Round(total, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Mirrors CostOfSales for posted returns in the period, rounded the same way, so
        /// GetSummary can subtract one from the other.
        /// </summary>
        private static decimal CostOfReturns(SqliteConnection connection, SqliteTransaction tx, DateTime from, DateTime to)
        {
            decimal total = 0m;
            using (var command = Query(connection, tx, @"
SELECT ri.quantity, ri.unit_cost FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id
WHERE r.status='Posted' AND r.created_at>=@from AND r.created_at<@to;", from, to))
            using (var reader = command.ExecuteReader())
                while (reader.Read()) total += Dec(reader.GetValue(0)) * Dec(reader.GetValue(1));
            return Math.Round(total, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returns the product's row from the dictionary, creating it from columns 0 to 2 the first
        /// time the id appears. Both product queries must keep id, SKU and name in those positions.
        /// </summary>
        private static ProductSalesReportRow ProductRow(Dictionary<long, ProductSalesReportRow> rows, SqliteDataReader reader)
        {
            var id = reader.GetInt64(0);
            ProductSalesReportRow row;
            if (!rows.TryGetValue(id, out row))
                rows[id] = row = new ProductSalesReportRow { ProductId = id, Sku = reader.GetString(1), ProductName = reader.GetString(2) };
            return row;
        }

        private static SqliteCommand Query(SqliteConnection connection, SqliteTransaction tx, string sql, DateTime from, DateTime to, int limit = int.MaxValue)
        {
            var command = connection.CreateCommand();
            // A null tx is passed by the single-query reports, which run outside any transaction.
            command.Transaction = tx;
            command.CommandText = sql;
            command.Parameters.AddWithValue("@from", ToUtc(from));
            command.Parameters.AddWithValue("@to", ToUtc(to));
            command.Parameters.AddWithValue("@limit", Limit(limit));
            return command;
        }

        /// <summary>
        /// Times of Local or Unspecified kind are treated as local and converted to UTC, then
        /// written in the round-trip "o" form ending in Z. This matches the stored text form, so
        /// string comparison follows time order.
        /// </summary>
        private static string ToUtc(DateTime value)
        {
            return (value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime()).ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Zero or a negative limit gives one row, not an unlimited list.
        /// </summary>
        private static int Limit(int limit) { return limit < 1 ? 1 : limit; }

        /// <summary>
        /// Round-trip text with a Z or an offset comes back as local time, while text without zone
        /// information is returned as it is. Text that cannot be parsed gives DateTime.MinValue
        /// instead of throwing.
        /// </summary>
        private static DateTime Local(string value)
        {
            DateTime parsed;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
                return parsed.Kind == DateTimeKind.Unspecified ? parsed : parsed.ToLocalTime();
            return DateTime.MinValue;
        }
    }
}
