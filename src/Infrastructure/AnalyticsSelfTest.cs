/*
 * Runs assertions over the analytics calculator, period handling, the CSV exporter and the
 * analytics repository. The first failing check throws InvalidOperationException with an
 * "Analytics: " prefix. The first half feeds in-memory rows built by Row to AnalyticsCalculator.
 * The second half commits 1007 fixture products with their movements, sales, a return and a
 * barcode in one write transaction, then reloads them through AnalyticsRepository. The single
 * query object is changed in place, so each later check depends on the Search, CategoryId,
 * WarehouseId and ActiveFilter values set before it.
 */
using System;
using System.Linq;
using System.Threading;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>In-process storage/import checks; never runs inside the production shell.</summary>
    internal static class AnalyticsSelfTest
    {
        internal static void Run()
        {
            // Boundaries, ties, zero/negative, custom range and dormancy are checked without a database.
            int spanDays = 30;
            // The guard runs before every check, including those that need no database, because
            // the method later commits fixture rows and deletes none of them.
            if (!Database.IsAutomatedTestContext)
            {
                throw new InvalidOperationException("Analytics fixtures require an isolated automated-test database.");
            }
            // Noon of yesterday gives AsOfLocal a non-zero time of day, which the PreviousTo check
            // needs. It also keeps offsets such as one or two hours earlier on the same date.
            var now = DateTime.Today.AddDays(-1).AddHours(12);
            // With spanDays 30 and now on day D, the range runs from midnight of D-29 to midnight
            // of D+1, which is 30 whole calendar days ending with the as-of day.
            var query = new AnalyticsQuery
            {
                FromLocal = now.Date.AddDays(1 - spanDays),
                ToLocalExclusive = now.Date.AddDays(1),
                AsOfLocal = now,
                ComparePrevious = true
            };
            // Shares of 96, 3 and 1 out of 100 mean the first product alone passes the A boundary,
            // and it must still be classed A.
            Check(AnalyticsCalculator.Calculate(
                query,
                new[] { Row(1, 96m, now), Row(2, 3m, now), Row(3, 1m, now) }).Rows.First().AbcClass == "A",
                "Dominant 96% product must be A.");
            // Shares of 80, 15 and 5 reach cumulative 80% and 95% exactly, so the expected row
            // order is A, B, C. This result is reused later by the search check.
            var boundaries = AnalyticsCalculator.Calculate(
                query, new[] { Row(1, 80m, now), Row(2, 15m, now), Row(3, 5m, now) });
            Check(string.Join("", boundaries.Rows.Select(x => x.AbcClass)) == "ABC", "Exact ABC boundaries.");
            // Two products at 50% each reach the boundary together and must both be A rather than
            // splitting.
            Check(AnalyticsCalculator.Calculate(
                query, new[] { Row(1, 50m, now), Row(2, 50m, now) }).Rows.All(x => x.AbcClass == "A"),
                "Tied contributions must share the class.");
            // The dash is the class expected for rows whose contribution is zero or negative.
            Check(AnalyticsCalculator.Calculate(
                query, new[] { Row(1, 0m, now), Row(2, -5m, now) }).Rows.All(x => x.AbcClass == "—"),
                "Zero/negative contributions are unclassified.");
            // One row object is mutated through the following dormancy and cover checks, so each
            // assignment builds on the state left by the previous one.
            var old = Row(1, 0m, now);
            old.LastSaleLocal = now.AddDays(-45);
            old.Stock = 3m;
            // The 45- and 75-day offsets sit on either side of the 60-day dormancy threshold named
            // in the messages.
            Check(!AnalyticsCalculator.Calculate(query, new[] { old }).Rows[0].IsDormant,
                "Sale 45 days ago is not dormant60.");
            old.LastSaleLocal = now.AddDays(-75);
            Check(AnalyticsCalculator.Calculate(query, new[] { old }).Rows[0].IsDormant, "Sale75 is dormant60.");
            // With no last sale and a creation date five days back, the product is too new to
            // count as dormant.
            old.LastSaleLocal = null;
            old.CreatedLocal = now.AddDays(-5);
            Check(!AnalyticsCalculator.Calculate(query, new[] { old }).Rows[0].IsDormant,
                "New product without sales is not dormant.");
            // DaysCover is read from the row itself here, not from a Calculate result, once the
            // row has no sales.
            decimal? coverage = old.DaysCover;
            Check(!coverage.HasValue, "No sales must not fabricate days cover.");
            // First sale 100 days back but card created one day back. Demand of 30 over the 30-day
            // window is 1 per day, so stock 30 must give 30 days of cover. If the one day since
            // creation were used, the rate would be 30 per day and the cover 1 day.
            old.FirstSaleLocal = now.AddDays(-100);
            old.CreatedLocal = now.AddDays(-1);
            old.DemandQuantity = 30m;
            old.Stock = 30m;
            coverage = AnalyticsCalculator.Calculate(query, new[] { old }).Rows[0].DaysCover;
            Check(coverage == spanDays, "Imported sales older than card creation must retain the demand window.");
            // Both rows come from Row, so they share a category name while their ids differ.
            var sameNames = new[] { Row(1, 10m, now), Row(2, 20m, now) };
            sameNames[0].CategoryId = 1; sameNames[1].CategoryId = 2;
            Check(AnalyticsCalculator.Calculate(query, sameNames).Categories.Count == 2,
                "Different categories with equal names must not merge.");
            // The lower-case Cyrillic search matches only product 2's upper-case name. That single
            // row must keep the B it got within the full set and not become A as the only
            // remaining row.
            query.Search = "товар 2";
            Check(AnalyticsCalculator.Calculate(query, boundaries.Rows).Rows.Single().AbcClass == "B",
                "Unicode search must not reclassify ABC.");
            query.Search = "";
            // The period checks work on copies, so query keeps its own period for the repository
            // checks below.
            var customPeriod = query.Copy();
            customPeriod.Period = "Custom";
            // The custom end date is ten days before now, noon included, and ApplyPeriod must
            // leave it as it was.
            customPeriod.ToLocalExclusive = now.AddDays(-10);
            AnalyticsCalculator.ApplyPeriod(customPeriod, now.Date);
            Check(customPeriod.ToLocalExclusive == now.AddDays(-10), "Custom date endpoint survives preset application.");
            // Because AsOfLocal falls at noon inside the range, the previous period must end at
            // noon as well, so both periods hold equally partial last days.
            Check(query.PreviousTo.TimeOfDay == now.TimeOfDay, "Partial current day uses equal previous-day cutoff.");
            var futureEnd = query.Copy();
            // An end date 100 days ahead must give the same CalendarDays as the original query.
            futureEnd.ToLocalExclusive = now.Date.AddDays(100);
            Check(futureEnd.CalendarDays == query.CalendarDays,
                "Future end dates must not expand the previous comparison period.");
            var monthWeek = query.Copy();
            monthWeek.Period = "Week";
            // The given date lies in a Monday-start week that begins in the previous month, so
            // FromLocal must be that earlier Monday.
            AnalyticsCalculator.ApplyPeriod(monthWeek, new DateTime(2026, 10, 4));
            Check(monthWeek.FromLocal == new DateTime(2026, 9, 28), "Monday-start week across month.");
            // A cell starting with "=" must come back quoted with an apostrophe prefix. A negative
            // number, though it starts with a minus sign, must not get the apostrophe.
            Check(AnalyticsCsvExporter.Cell("=HYPERLINK(1)").StartsWith("\"'="), "CSV formula injection blocked.");
            Check(AnalyticsCsvExporter.Cell(-1m) .Contains("'") == false, "Negative numeric values remain numeric.");
            // Database fixture beyond the old1,000-row ceiling, including revenue/profit/returns.
            long fixtureCategory = new ProductRepository().AddCategory("Analytics isolated fixture");
            // Scoping every later load to a new category keeps rows that already exist in the
            // database out of the counts.
            query.CategoryId = fixtureCategory;
            long fixtureWarehouse = new StockTransferRepository().CreateWarehouse(
                "Analytics isolated second warehouse", 1);
            var ids = new System.Collections.Generic.List<long>();
            using (var c = Database.OpenConnection()) using (var tx = Database.BeginWriteTransaction(c))
            {
                // 1007 products is more than 1000, so a result capped at 1000 rows fails the
                // count, search and CSV checks. Index 2 is inserted inactive, index 4 is created
                // two days back, and every other product 200 days back.
                for (int i = 0; i < 1007; i++)
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx; cmd.CommandText =
                            "INSERT INTO products(internal_code,sku,name,category_id,unit_name,purchase_price,retail_price,minimum_stock,is_active,created_at,updated_at)" +
                            "VALUES(@code,@sku,@name,@category,'\u0448\u0442',10,20,2,@active,@created,@created);SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("@code", (990000 + i).ToString());
                        cmd.Parameters.AddWithValue("@sku", "\u0407\u0416\u0410\u041a-" + i);
                        cmd.Parameters.AddWithValue("@name", "\u0410\u041d\u0410\u041b\u0406\u0422\u0418\u041a\u0410 \u0442\u043e\u0432\u0430\u0440 " + i);
                        cmd.Parameters.AddWithValue("@category", fixtureCategory);
                        cmd.Parameters.AddWithValue("@active", i == 2 ? 0 : 1);
                        cmd.Parameters.AddWithValue("@created", Utc(now.AddDays(i == 4 ? -2 : -200)));
                        ids.Add(Convert.ToInt64(cmd.ExecuteScalar()));
                    }
                    using (var m = c.CreateCommand()) { m.Transaction = tx;
                        // Each product receives a purchase of 10 units into warehouse 1, 100 days
                        // back.
                        m.CommandText = "INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(@p,1,'Purchase',10,10,1,@at);";
                        m.Parameters.AddWithValue("@p", ids[i]); m.Parameters.AddWithValue("@at", Utc(now.AddDays(-100))); m.ExecuteNonQuery(); }
                }
                using (var s = c.CreateCommand()) { s.Transaction = tx;
                    // Product 0 also gets 4 units in the fixture warehouse plus a barcode. That
                    // gives 14 units across warehouses and 10 in warehouse 1.
                    s.CommandText = "INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(@p,@w,'Purchase',4,10,1,@at);" +
                        "INSERT INTO product_barcodes(product_id,barcode)VALUES(@p,'4820990990000');";
                    s.Parameters.AddWithValue("@p", ids[0]); s.Parameters.AddWithValue("@w", fixtureWarehouse);
                    s.Parameters.AddWithValue("@at", Utc(now.AddDays(-100))); s.ExecuteNonQuery(); }
                // Product 0 sells within the current window. Product 1 at 45 days back falls
                // before the 30-day window but inside the previous one. Product 3 sells 75 days
                // back. The inactive product 2 sells two hours back.
                Sale(c, tx, "ANALYTICS-current", ids[0], now.AddHours(-1), 2m, 40m, 20m);
                var oldSale = Sale(c, tx, "ANALYTICS-old", ids[1], now.AddDays(-45), 1m, 20m, 10m);
                Sale(c, tx, "ANALYTICS-75", ids[3], now.AddDays(-75), 1m, 20m, 10m);
                Sale(c, tx, "ANALYTICS-inactive", ids[2], now.AddHours(-2), 1m, 20m, 10m);
                // A posted return of 20, dated one hour ago, refers to the 45-day-old sale of
                // product 1. The last_insert_rowid() in the item statement picks up the return row
                // inserted just before it.
                using (var r = c.CreateCommand()) { r.Transaction = tx;
                    r.CommandText = "INSERT INTO sale_returns(number,sale_id,warehouse_id,cash_register_id,status,total_amount,created_by,created_at,posted_at)" +
                        "VALUES('ANALYTICS-return',@sale,1,1,'Posted',20,1,@at,@at);\n" +
                        "INSERT INTO sale_return_items(return_id,sale_item_id,product_id,product_name,unit_name,quantity,unit_price,line_total,unit_cost)" +
                        "VALUES(last_insert_rowid(),@item,@p,'АНАЛІТИКА товар 1','шт',1,20,20,10);";
                    r.Parameters.AddWithValue("@sale", oldSale.Item1); r.Parameters.AddWithValue("@item", oldSale.Item2);
                    r.Parameters.AddWithValue("@p", ids[1]); r.Parameters.AddWithValue("@at", Utc(now.AddHours(-1))); r.ExecuteNonQuery(); }
                tx.Commit();
            }
            var repository = new AnalyticsRepository();
            var result = repository.Load(query, CancellationToken.None);
            Check(result.Rows.Count == 1007 && result.BaseCount == 1007, "Full catalog beyond1000.");
            // Net revenue 40 is 40 from product 0 plus 20 from product 2 minus the 20 returned.
            // Gross profit 20 is (40-20) plus (20-10) minus the returned margin (20-10).
            Check(result.NetRevenue == 40m && result.GrossProfit == 20m && result.Returns == 20m,
                "Net sales/profit with current return of prior-period sale.");
            // The previous period counts the 20 from product 1's original sale, even though its
            // return falls in the current period.
            Check(result.Rows.Single(x => x.ProductId == ids[1]).PreviousRevenue == 20m,
                "Previous period independently includes original sale.");
            Check(!result.Rows.Single(x => x.ProductId == ids[1]).IsDormant, "Full last-sale history outside30 days.");
            Check(result.Rows.Single(x => x.ProductId == ids[3]).IsDormant, "Actual75-day history.");
            Check(result.Rows.Any(x => x.ProductId == ids[2] && !x.IsActive), "Inactive product history preserved.");
            Check(result.Rows.Single(x => x.ProductId == ids[0]).Stock == 14m, "All warehouses aggregate once.");
            // Limiting to warehouse 1 drops the 4 fixture-warehouse units, leaving product 0 at
            // 10.
            query.WarehouseId = 1;
            Check(repository.Load(query, CancellationToken.None).Rows.Single(x => x.ProductId == ids[0]).Stock == 10m,
                "Warehouse stock filter.");
            // The expected match is the last fixture product, index 1006, found by SKU beyond the
            // first 1000 rows.
            query.Search = "їжак-1006";
            Check(repository.Load(query, CancellationToken.None).Rows.Single().ProductId == ids[1006],
                "Unicode SKU search beyond1000.");
            query.Search = "4820990990000";
            Check(repository.Load(query, CancellationToken.None).Rows.Single().ProductId == ids[0], "Barcode search.");
            // ActiveFilter 1 with the search cleared excludes only the inactive product 2, giving
            // 1006.
            query.Search = ""; query.ActiveFilter = 1;
            Check(repository.Load(query, CancellationToken.None).Rows.Count == 1006, "Activity filter.");
            // A token cancelled before the call must make Load throw OperationCanceledException.
            var cancelled = new CancellationTokenSource(); cancelled.Cancel();
            bool canceled = false;
            try { repository.Load(query, cancelled.Token); } catch (OperationCanceledException) { canceled = true; }
            Check(canceled, "Cancellation before database work.");
            Check(repository.Choices("Cash").Count > 1 && repository.Choices("User").Count > 1, "Lookup schema valid.");
            // A GUID makes the temp file name unique. The finally block deletes the file even when
            // the check throws.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "outpost-analytics-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                // More than 1007 lines in the exported file means every fixture row was written,
                // not just the first 1000.
                AnalyticsCsvExporter.Export(path, result, false, new[] { "InternalCode", "NetRevenue", "GrossProfit" }, null);
                Check(System.IO.File.ReadAllLines(path).Length > 1007, "Full CSV beyond1000.");
            }
            finally { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
        }

        /// <summary>
        /// Builds an in-memory row where revenue becomes SalesAmount, stock is 10 and the product
        /// is active. It is created 200 days back, well before the test window.
        /// </summary>
        private static AnalyticsProductRow Row(long id, decimal revenue, DateTime now) => new AnalyticsProductRow
        {
            ProductId = id, ProductName = "ТОВАР " + id, CategoryName = "Тест", SalesAmount = revenue,
            Stock = 10, IsActive = true, CreatedLocal = now.AddDays(-200)
        };

        /// <summary>
        /// Converts local time to UTC and writes it in the round-trip "o" format.
        /// </summary>
        private static string Utc(DateTime dt) { return dt.ToUniversalTime().ToString("o"); }

        /// <summary>
        /// Inserts one posted sale and one item in the caller's transaction and returns (sale id,
        /// item id). The unit cost is cost divided by qty, for example 20 / 2 = 10, so qty must be
        /// non-zero.
        /// </summary>
        private static Tuple<long, long> Sale(Microsoft.Data.Sqlite.SqliteConnection c,
            Microsoft.Data.Sqlite.SqliteTransaction tx, string number, long product, DateTime at, decimal qty,
            decimal total, decimal cost)
        {
            long sale;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx; cmd.CommandText =
                    "INSERT INTO sales(number,warehouse_id,cash_register_id,status,total_amount,created_by,created_at,posted_at)VALUES(@number,1,1,'Posted',@total,1,@at,@at);SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@number", number); cmd.Parameters.AddWithValue("@total", total);
                cmd.Parameters.AddWithValue("@at", Utc(at)); sale = Convert.ToInt64(cmd.ExecuteScalar());
            }
            long item;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx; cmd.CommandText =
                    "INSERT INTO sale_items(sale_id,product_id,product_name,unit_name,quantity,unit_price,line_total,unit_cost)VALUES(@sale,@product,'АНАЛІТИКА','шт',@qty,20,@total,@cost);SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@sale", sale); cmd.Parameters.AddWithValue("@product", product);
                cmd.Parameters.AddWithValue("@qty", qty); cmd.Parameters.AddWithValue("@total", total);
                cmd.Parameters.AddWithValue("@cost", cost / qty); item = Convert.ToInt64(cmd.ExecuteScalar());
            }
            return Tuple.Create(sale, item);
        }
        private static void Check(bool condition, string detail)
        { if (!condition) throw new InvalidOperationException("Analytics: " + detail); }
    }
}
