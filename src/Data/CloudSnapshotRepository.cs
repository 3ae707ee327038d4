/*
 * Assembles one store snapshot object from the local SQLite database: daily sales, profit and
 * payment totals for a business day, and optionally hourly, product, category, dead-stock and
 * stock-alert breakdowns. Build targets today and also adds whole-database state such as stock
 * value, debts, open shifts, receipt queues and the latest backup. BuildForDate marks the snapshot
 * historical and keeps only what can be derived from the day's posted documents. Every query
 * shares one connection opened in BuildCore, takes its day bounds from GetUtcRange, and passes
 * each value through Money, Amount, SafeCount or Text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    /// <summary>
    /// Holds no state: each build opens and disposes its own connection, and every helper is static
    /// and writes only into the snapshot it is given.
    /// </summary>
    public sealed class CloudSnapshotRepository
    {
        /// <summary>
        /// Uses the local clock's date and historical = false, so current stock, debts, operations
        /// and external health are read in addition to the day totals.
        /// </summary>
        public CloudSnapshot Build(NetworkIdentitySnapshot identity, bool includeDetails)
        {
            return BuildCore(identity, DateTime.Today, includeDetails, false);
        }

        /// <summary>
        /// Passing historical = true makes BuildCore skip ReadCurrent, ReadOperations and
        /// ReadExternalHealth, leave dead stock and alerts as empty lists, and use the category
        /// query without stock columns; includeDetails defaults to true here but not in Build.
        /// </summary>
        public CloudSnapshot BuildForDate(NetworkIdentitySnapshot identity, DateTime businessDate, bool includeDetails = true)
        {
            return BuildCore(identity, businessDate.Date, includeDetails, true);
        }

        /// <summary>
        /// Validates the identity, derives the day's UTC bounds, creates the snapshot shell, then
        /// fills it in a fixed order: currency, day totals, current state, operations, details, and
        /// last the reads that do not use this connection.
        /// </summary>
        private static CloudSnapshot BuildCore(
            NetworkIdentitySnapshot identity,
            DateTime businessDate,
            bool includeDetails,
            bool historical)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            // A whitespace-only store or device id counts as missing, and the exception is raised
            // before any database work, so no partial snapshot is ever returned.
            if (string.IsNullOrWhiteSpace(identity.StoreGlobalId)
                || string.IsNullOrWhiteSpace(identity.DeviceId))
            {
                throw new InvalidOperationException(
                    "Локальна ідентичність магазину або пристрою ще не створена.");
            }

            // Read once so the time part of BatchId and CapturedAtUtc describe the same instant.
            DateTime capturedAtUtc = DateTime.UtcNow;
            DateTime day = businessDate.Date;
            Tuple<DateTime, DateTime> utcRange = GetUtcRange(day);
            // The queries compare created_at with these strings as text, so the bounds select
            // correctly when stored timestamps use the same ISO-8601 layout.
            string fromUtc = utcRange.Item1.ToString("O", CultureInfo.InvariantCulture);
            string toUtc = utcRange.Item2.ToString("O", CultureInfo.InvariantCulture);
            // BatchId is the history- or snapshot- prefix, the business day as yyyyMMdd, the UTC
            // capture time as HHmmss and a 32-hex GUID, so two snapshots built in the same second
            // still get distinct ids; Daily.Date is set here so it is present even when ReadDaily
            // finds no row.
            var snapshot = new CloudSnapshot
            {
                BatchId = (historical ? "history-" : "snapshot-")
                          + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                          + "-"
                          + capturedAtUtc.ToString("HHmmss", CultureInfo.InvariantCulture)
                          + "-"
                          + Guid.NewGuid().ToString("N"),
                CapturedAtUtc = capturedAtUtc,
                Identity = identity,
                Daily = new CloudDailyMetric
                {
                    Date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                },
                Historical = historical
            };

            // The connection is disposed before ReadExternalHealth runs, since that step goes
            // through other repositories and services.
            using (var connection = Database.OpenConnection())
            {
                snapshot.CurrencyCode = AccountingCurrency.ReadCode(connection);
                // Runs for both live and historical snapshots; if no row comes back, the Daily
                // fields stay at their defaults.
                ReadDaily(connection, snapshot.Daily, fromUtc, toUtc);
                // These readers ignore the date range and describe the database as it is now,
                // which only fits a live snapshot.
                if (!historical)
                {
                    ReadCurrent(connection, snapshot.Daily);
                    ReadOperations(connection, snapshot.Operations);
                }

                if (includeDetails)
                {
                    // Each reader receives a requested limit: 20 for products, categories and dead
                    // stock, clamped inside to 1..30, and 100 for alerts, clamped to 1..200.
                    snapshot.Details = new CloudSnapshotDetails
                    {
                        Hourly = ReadHourly(
                            connection,
                            fromUtc,
                            toUtc),
                        TopProducts = ReadTopProducts(connection, fromUtc, toUtc, 20),
                        Categories = historical
                            ? ReadHistoricalCategories(connection, fromUtc, toUtc, 20)
                            : ReadCategories(connection, fromUtc, toUtc, 20),
                        DeadStock = historical
                            ? new List<CloudDeadStockItem>()
                            : ReadDeadStock(connection, 20),
                        Alerts = historical
                            ? new List<CloudStockAlert>()
                            : ReadAlerts(connection, 100)
                    };
                }
            }

            // Runs after the using block, so it works with the connection already closed.
            if (!historical)
            {
                ReadExternalHealth(snapshot);
            }

            return snapshot;
        }

        /// <summary>
        /// Converts local midnight of the day and local midnight of the next day into UTC. In a
        /// zone at UTC+2 the range runs from 22:00 UTC on the previous day to 22:00 UTC on the day
        /// itself; on a daylight-saving change day it spans 23 or 25 hours.
        /// </summary>
        internal static Tuple<DateTime, DateTime> GetUtcRange(DateTime businessDate)
        {
            DateTime day = businessDate.Date;
            TimeZoneInfo timeZone = TimeZoneInfo.Local;
            // SpecifyKind(Unspecified) makes ConvertTimeToUtc read the value as wall-clock time in
            // the given zone whatever Kind the caller's date carried, instead of rejecting a
            // Utc-kind date.
            DateTime from = TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(day, DateTimeKind.Unspecified),
                timeZone);
            DateTime to = TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(day.AddDays(1), DateTimeKind.Unspecified),
                timeZone);
            return Tuple.Create(from, to);
        }
        /// <summary>
        /// Fills the day totals from one single-row query whose CTEs restrict sales and returns to
        /// Posted status inside the [from, to) range.
        /// </summary>
        private static void ReadDaily(
            SqliteConnection connection,
            CloudDailyMetric daily,
            string fromUtc,
            string toUtc)
        {
            // Profit is line_total minus unit_cost times quantity per item, with return items
            // subtracted: sales profit 300 and returned profit 40 give 260. Each payment type is
            // sale payments minus return payments of that type, so 500 cash taken and 120 cash
            // refunded give CashTotal 380; only Cash, Card and Debt are read. SalesTotal is not
            // reduced by returns, which are reported separately as ReturnTotal. Purchases fall
            // back to created_at when posted_at is null, and each session cost is rounded to 2
            // decimals before summing. Debt created counts positive CreditSale amounts; debt paid
            // negates negative DebtPayment amounts.
            const string sql = @"
WITH sale_base AS (
    SELECT id,total_amount FROM sales WHERE status='Posted' AND created_at>=@from AND created_at<@to
), return_base AS (
    SELECT id,total_amount FROM sale_returns WHERE status='Posted' AND created_at>=@from AND created_at<@to
), sale_profit AS (
    SELECT COALESCE(SUM(CAST(si.line_total AS REAL)-CAST(si.unit_cost AS REAL)*CAST(si.quantity AS REAL)),0) amount
    FROM sale_items si JOIN sale_base s ON s.id=si.sale_id
), return_profit AS (
    SELECT COALESCE(SUM(CAST(ri.line_total AS REAL)-CAST(ri.unit_cost AS REAL)*CAST(ri.quantity AS REAL)),0) amount
    FROM sale_return_items ri JOIN return_base r ON r.id=ri.return_id
), sale_pay AS (
    SELECT payment_type,SUM(CAST(amount AS REAL)) amount FROM payments p JOIN sale_base s ON s.id=p.sale_id GROUP BY payment_type
), return_pay AS (
    SELECT payment_type,SUM(CAST(amount AS REAL)) amount FROM sale_return_payments p JOIN return_base r ON r.id=p.return_id GROUP BY payment_type
)
SELECT
  (SELECT COALESCE(SUM(CAST(total_amount AS REAL)),0) FROM sale_base),
  (SELECT amount FROM sale_profit)-(SELECT amount FROM return_profit),
  COALESCE((SELECT amount FROM sale_pay WHERE payment_type='Cash'),0)-COALESCE((SELECT amount FROM return_pay WHERE payment_type='Cash'),0),
  COALESCE((SELECT amount FROM sale_pay WHERE payment_type='Card'),0)-COALESCE((SELECT amount FROM return_pay WHERE payment_type='Card'),0),
  COALESCE((SELECT amount FROM sale_pay WHERE payment_type='Debt'),0)-COALESCE((SELECT amount FROM return_pay WHERE payment_type='Debt'),0),
  (SELECT COALESCE(SUM(CAST(total_amount AS REAL)),0) FROM return_base),
  (SELECT COUNT(*) FROM sale_base),
  COALESCE((SELECT SUM(ROUND(CAST(total_cost AS REAL),2)) FROM purchase_sessions WHERE status='Posted' AND COALESCE(posted_at,created_at)>=@from AND COALESCE(posted_at,created_at)<@to),0),
  COALESCE((SELECT SUM(CASE WHEN transaction_type='CreditSale' AND CAST(amount AS REAL)>0 THEN CAST(amount AS REAL) ELSE 0 END)
            FROM customer_debt_transactions WHERE created_at>=@from AND created_at<@to),0),
  COALESCE((SELECT SUM(CASE WHEN transaction_type='DebtPayment' AND CAST(amount AS REAL)<0 THEN -CAST(amount AS REAL) ELSE 0 END)
            FROM customer_debt_transactions WHERE created_at>=@from AND created_at<@to),0);";
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("@from", fromUtc);
                command.Parameters.AddWithValue("@to", toUtc);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // The outer SELECT has no FROM clause, so SQLite yields one row; the check
                    // only keeps the defaults if none arrives.
                    if (!reader.Read()) return;
                    // Reader columns map by position to the SELECT list above, so reordering
                    // either side requires changing both.
                    daily.SalesTotal = Money(reader.GetValue(0));
                    daily.GrossProfit = Money(reader.GetValue(1));
                    daily.CashTotal = Money(reader.GetValue(2));
                    daily.CardTotal = Money(reader.GetValue(3));
                    daily.DebtTotal = Money(reader.GetValue(4));
                    daily.ReturnTotal = Money(reader.GetValue(5));
                    daily.ReceiptCount = SafeCount(reader.GetValue(6));
                    daily.PurchaseTotal = Money(reader.GetValue(7));
                    daily.DebtCreatedTotal = Money(reader.GetValue(8));
                    daily.DebtPaidTotal = Money(reader.GetValue(9));
                }
            }
        }

        /// <summary>
        /// Reads current totals over every active Goods product, whose stock is the sum of all its
        /// stock_movements quantities, or 0 when it has none.
        /// </summary>
        private static void ReadCurrent(SqliteConnection connection, CloudDailyMetric daily)
        {
            // Cost, retail value and margin count only positive stock. Customer debt is the signed
            // sum of every debt transaction; supplier debt is posted purchase totals minus
            // supplier payments, each rounded to 2 decimals. A product is dead stock when it has
            // stock and its last posted sale, or its creation if never sold, is more than 90 days
            // old. With minimum_stock 5, quantity 5 counts as low and quantity 0 counts as out of
            // stock but not low; a minimum of 0 never marks anything low.
            const string sql = @"
WITH last_sale AS (
  SELECT si.product_id,MAX(s.created_at) last_sold_at
  FROM sale_items si JOIN sales s ON s.id=si.sale_id AND s.status='Posted'
  GROUP BY si.product_id
), stock AS (
  SELECT p.id,p.minimum_stock,p.purchase_price,p.retail_price,p.created_at,ls.last_sold_at,
         COALESCE(SUM(CAST(sm.quantity AS REAL)),0) qty
  FROM products p LEFT JOIN stock_movements sm ON sm.product_id=p.id
  LEFT JOIN last_sale ls ON ls.product_id=p.id
  WHERE p.is_active=1 AND p.item_kind='Goods' GROUP BY p.id
)
SELECT
  COALESCE(SUM(CASE WHEN qty>0 THEN qty*CAST(purchase_price AS REAL) ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN qty>0 THEN qty*CAST(retail_price AS REAL) ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN qty>0 THEN qty*(CAST(retail_price AS REAL)-CAST(purchase_price AS REAL)) ELSE 0 END),0),
  (SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions),
  (SELECT COALESCE((SELECT SUM(ROUND(CAST(total_cost AS REAL),2)) FROM purchase_sessions WHERE status='Posted'),0)-COALESCE((SELECT SUM(ROUND(CAST(amount AS REAL),2)) FROM supplier_payments),0)),
  COUNT(*),
  COALESCE(SUM(CASE WHEN qty>0 AND ((last_sold_at IS NOT NULL AND last_sold_at<datetime('now','-90 days')) OR
                         (last_sold_at IS NULL AND created_at<datetime('now','-90 days'))) THEN 1 ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN qty>0 AND ((last_sold_at IS NOT NULL AND last_sold_at<datetime('now','-90 days')) OR
                         (last_sold_at IS NULL AND created_at<datetime('now','-90 days'))) THEN qty*CAST(purchase_price AS REAL) ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN qty<0 THEN 1 ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN qty>0 AND CAST(minimum_stock AS REAL)>0 AND qty<=CAST(minimum_stock AS REAL) THEN 1 ELSE 0 END),0),
  COALESCE(SUM(CASE WHEN qty=0 THEN 1 ELSE 0 END),0)
FROM stock;";
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // The outer query aggregates without GROUP BY, so it returns one row even when
                    // there are no products, with COUNT giving 0.
                    if (!reader.Read()) return;
                    daily.InventoryCost = Money(reader.GetValue(0));
                    daily.RetailInventoryValue = Money(reader.GetValue(1));
                    daily.PotentialMargin = Money(reader.GetValue(2));
                    daily.CustomerDebt = Money(reader.GetValue(3));
                    daily.SupplierDebt = Money(reader.GetValue(4));
                    daily.ActiveProductCount = SafeCount(reader.GetValue(5));
                    daily.DeadStockCount = SafeCount(reader.GetValue(6));
                    daily.DeadStockCost = Money(reader.GetValue(7));
                    daily.NegativeStockCount = SafeCount(reader.GetValue(8));
                    daily.LowStockCount = SafeCount(reader.GetValue(9));
                    daily.OutOfStockCount = SafeCount(reader.GetValue(10));
                }
            }
        }

        /// <summary>
        /// Counts open cash shifts and computes expected cash as their opening balances plus every
        /// cash movement recorded in those shifts.
        /// </summary>
        private static void ReadOperations(SqliteConnection connection, CloudOperationsMetric value)
        {
            // Fiscal receipts in Pending, Sending, Retry or Created count as pending; the two
            // mini_t400 tables are added together, and for them only Pending and Sending count as
            // pending.
            const string sql = @"
SELECT
  (SELECT COUNT(*) FROM cash_shifts WHERE status='Open'),
  COALESCE((SELECT SUM(CAST(opening_balance AS REAL)) FROM cash_shifts WHERE status='Open'),0)+
    COALESCE((SELECT SUM(CAST(cm.amount AS REAL)) FROM cash_movements cm JOIN cash_shifts cs ON cs.id=cm.cash_shift_id WHERE cs.status='Open'),0),
  (SELECT COUNT(*) FROM fiscal_receipts WHERE status IN ('Pending','Sending','Retry','Created')),
  (SELECT COUNT(*) FROM fiscal_receipts WHERE status='NeedsReview'),
  (SELECT COUNT(*) FROM mini_t400_receipts WHERE status IN ('Pending','Sending'))+
    (SELECT COUNT(*) FROM mini_t400_return_receipts WHERE status IN ('Pending','Sending')),
  (SELECT COUNT(*) FROM mini_t400_receipts WHERE status='NeedsReview')+
    (SELECT COUNT(*) FROM mini_t400_return_receipts WHERE status='NeedsReview');";
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return;
                    value.OpenShiftCount = SafeCount(reader.GetValue(0));
                    value.ExpectedCashBalance = Money(reader.GetValue(1));
                    value.FiscalPendingCount = SafeCount(reader.GetValue(2));
                    value.FiscalNeedsReviewCount = SafeCount(reader.GetValue(3));
                    value.MiniPendingCount = SafeCount(reader.GetValue(4));
                    value.MiniNeedsReviewCount = SafeCount(reader.GetValue(5));
                }
            }
        }

        /// <summary>
        /// Always yields 24 rows, one per local hour, because the recursive CTE generates hours 0
        /// through 23 and left-joins the sales and returns onto them; hours with no activity report
        /// zeros.
        /// </summary>
        private static List<CloudHourlyMetric> ReadHourly(
            SqliteConnection connection,
            string fromUtc,
            string toUtc)
        {
            var result = new List<CloudHourlyMetric>();
            // Hours are taken from created_at converted with SQLite's localtime. Sales totals come
            // from item line totals rather than the total_amount read in ReadDaily. Receipts use
            // COUNT(DISTINCT s.id) because joining items repeats each sale once per line.
            const string sql = @"
WITH RECURSIVE hours(hour) AS (SELECT 0 UNION ALL SELECT hour+1 FROM hours WHERE hour<23),
sale_hour AS (
  SELECT CAST(strftime('%H',datetime(s.created_at,'localtime')) AS INTEGER) hour,
         SUM(CAST(si.line_total AS REAL)) sales_total,COUNT(DISTINCT s.id) receipts,
         SUM(CAST(si.line_total AS REAL)-CAST(si.unit_cost AS REAL)*CAST(si.quantity AS REAL)) profit
  FROM sales s JOIN sale_items si ON si.sale_id=s.id
  WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to GROUP BY hour
), return_hour AS (
  SELECT CAST(strftime('%H',datetime(r.created_at,'localtime')) AS INTEGER) hour,
         SUM(CAST(ri.line_total AS REAL)) return_total,
         SUM(CAST(ri.line_total AS REAL)-CAST(ri.unit_cost AS REAL)*CAST(ri.quantity AS REAL)) profit
  FROM sale_returns r JOIN sale_return_items ri ON ri.return_id=r.id
  WHERE r.status='Posted' AND r.created_at>=@from AND r.created_at<@to GROUP BY hour
)
SELECT h.hour,COALESCE(s.sales_total,0),COALESCE(s.profit,0)-COALESCE(r.profit,0),
       COALESCE(r.return_total,0),COALESCE(s.receipts,0)
FROM hours h LEFT JOIN sale_hour s ON s.hour=h.hour LEFT JOIN return_hour r ON r.hour=h.hour ORDER BY h.hour;";
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("@from", fromUtc);
                command.Parameters.AddWithValue("@to", toUtc);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new CloudHourlyMetric
                        {
                            Hour = Math.Max(0, Math.Min(23, SafeCount(reader.GetValue(0)))),
                            SalesTotal = Money(reader.GetValue(1)),
                            GrossProfit = Money(reader.GetValue(2)),
                            ReturnTotal = Money(reader.GetValue(3)),
                            ReceiptCount = SafeCount(reader.GetValue(4))
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Ranks products that had posted sales in the range by sales total, then by name ignoring
        /// case; a product that was only returned that day does not appear because rows start from
        /// the sold set.
        /// </summary>
        private static List<CloudProductMetric> ReadTopProducts(
            SqliteConnection connection,
            string fromUtc,
            string toUtc,
            int limit)
        {
            var result = new List<CloudProductMetric>();
            // Returns reduce profit and are reported as ReturnQuantity, but do not reduce Quantity
            // or SalesTotal. The product id is the synced global id when one exists, otherwise
            // product- followed by the local id.
            const string sql = @"
WITH sold AS (
 SELECT si.product_id,SUM(CAST(si.quantity AS REAL)) qty,SUM(CAST(si.line_total AS REAL)) sales,
        SUM(CAST(si.line_total AS REAL)-CAST(si.unit_cost AS REAL)*CAST(si.quantity AS REAL)) profit
 FROM sale_items si JOIN sales s ON s.id=si.sale_id
 WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to GROUP BY si.product_id
), returned AS (
 SELECT ri.product_id,SUM(CAST(ri.quantity AS REAL)) qty,
        SUM(CAST(ri.line_total AS REAL)-CAST(ri.unit_cost AS REAL)*CAST(ri.quantity AS REAL)) profit
 FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id
 WHERE r.status='Posted' AND r.created_at>=@from AND r.created_at<@to GROUP BY ri.product_id
)
SELECT COALESCE(i.global_id,'product-'||p.id),COALESCE(p.internal_code,''),p.name,p.unit_name,
       sold.qty,sold.sales,sold.profit-COALESCE(returned.profit,0),COALESCE(returned.qty,0)
FROM sold JOIN products p ON p.id=sold.product_id
LEFT JOIN returned ON returned.product_id=p.id
LEFT JOIN sync_entity_identity i ON i.entity_type='Product' AND i.local_id=p.id
ORDER BY sold.sales DESC,p.name COLLATE NOCASE LIMIT @limit;";
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("@from", fromUtc);
                command.Parameters.AddWithValue("@to", toUtc);
                command.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(30, limit)));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new CloudProductMetric
                        {
                            ProductId = Text(reader, 0, 96, "product-unknown"),
                            Code = Text(reader, 1, 80, "—"),
                            Name = Text(reader, 2, 240, "Без назви"),
                            Unit = Text(reader, 3, 24, "шт"),
                            Quantity = Amount(reader.GetValue(4)),
                            SalesTotal = Money(reader.GetValue(5)),
                            GrossProfit = Money(reader.GetValue(6)),
                            ReturnQuantity = Amount(reader.GetValue(7))
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lists every category that has at least one active product, whatever its item kind, and
        /// attaches the day's sales; ProductCount counts only Goods items.
        /// </summary>
        private static List<CloudCategoryMetric> ReadCategories(
            SqliteConnection connection,
            string fromUtc,
            string toUtc,
            int limit)
        {
            var result = new List<CloudCategoryMetric>();
            // Joining with IS instead of = lets the null category of products without one match
            // its own sales and returns rows, which are labelled uncategorized. Categories without
            // sales sort after those with sales, since SQLite orders NULL lowest under DESC, and
            // then by inventory cost; a category that only had sales of inactive products is left
            // out because rows start from the stock set.
            const string sql = @"
WITH stock AS (
 SELECT p.category_id,SUM(CASE WHEN p.item_kind='Goods' THEN 1 ELSE 0 END) products,
        SUM(CASE WHEN x.qty>0 THEN x.qty*CAST(p.purchase_price AS REAL) ELSE 0 END) inventory_cost,
        SUM(CASE WHEN x.qty>0 THEN x.qty*CAST(p.retail_price AS REAL) ELSE 0 END) retail_value
 FROM products p LEFT JOIN (SELECT product_id,SUM(CAST(quantity AS REAL)) qty FROM stock_movements GROUP BY product_id) x ON x.product_id=p.id
 WHERE p.is_active=1 GROUP BY p.category_id
), sold AS (
 SELECT p.category_id,SUM(CAST(si.quantity AS REAL)) qty,SUM(CAST(si.line_total AS REAL)) sales,
        SUM(CAST(si.line_total AS REAL)-CAST(si.unit_cost AS REAL)*CAST(si.quantity AS REAL)) profit
 FROM sale_items si JOIN sales s ON s.id=si.sale_id JOIN products p ON p.id=si.product_id
 WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to GROUP BY p.category_id
), returned AS (
 SELECT p.category_id,SUM(CAST(ri.line_total AS REAL)-CAST(ri.unit_cost AS REAL)*CAST(ri.quantity AS REAL)) profit
 FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id JOIN products p ON p.id=ri.product_id
 WHERE r.status='Posted' AND r.created_at>=@from AND r.created_at<@to GROUP BY p.category_id
)
SELECT CASE WHEN stock.category_id IS NULL THEN 'uncategorized' ELSE 'category-'||stock.category_id END,
       COALESCE(pc.name,'Без категорії'),COALESCE(sold.qty,0),COALESCE(sold.sales,0),
       COALESCE(sold.profit,0)-COALESCE(returned.profit,0),COALESCE(stock.inventory_cost,0),
       COALESCE(stock.retail_value,0),COALESCE(stock.products,0)
FROM stock LEFT JOIN product_categories pc ON pc.id=stock.category_id
LEFT JOIN sold ON sold.category_id IS stock.category_id LEFT JOIN returned ON returned.category_id IS stock.category_id
ORDER BY sold.sales DESC,stock.inventory_cost DESC LIMIT @limit;";
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("@from", fromUtc);
                command.Parameters.AddWithValue("@to", toUtc);
                command.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(30, limit)));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new CloudCategoryMetric
                        {
                            CategoryId = Text(reader, 0, 96, "uncategorized"),
                            Name = Text(reader, 1, 160, "Без категорії"),
                            Quantity = Amount(reader.GetValue(2)),
                            SalesTotal = Money(reader.GetValue(3)),
                            GrossProfit = Money(reader.GetValue(4)),
                            InventoryCost = Money(reader.GetValue(5)),
                            RetailValue = Money(reader.GetValue(6)),
                            ProductCount = SafeCount(reader.GetValue(7))
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lists only categories with posted sales in the range and leaves InventoryCost,
        /// RetailValue and ProductCount at their defaults, since no current stock is read for a
        /// past day.
        /// </summary>
        private static List<CloudCategoryMetric> ReadHistoricalCategories(
            SqliteConnection connection,
            string fromUtc,
            string toUtc,
            int limit)
        {
            var result = new List<CloudCategoryMetric>();
            const string sql = @"
WITH sold AS (
 SELECT p.category_id,SUM(CAST(si.quantity AS REAL)) qty,SUM(CAST(si.line_total AS REAL)) sales,
        SUM(CAST(si.line_total AS REAL)-CAST(si.unit_cost AS REAL)*CAST(si.quantity AS REAL)) profit
 FROM sale_items si JOIN sales s ON s.id=si.sale_id JOIN products p ON p.id=si.product_id
 WHERE s.status='Posted' AND s.created_at>=@from AND s.created_at<@to GROUP BY p.category_id
), returned AS (
 SELECT p.category_id,SUM(CAST(ri.line_total AS REAL)-CAST(ri.unit_cost AS REAL)*CAST(ri.quantity AS REAL)) profit
 FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id JOIN products p ON p.id=ri.product_id
 WHERE r.status='Posted' AND r.created_at>=@from AND r.created_at<@to GROUP BY p.category_id
)
SELECT CASE WHEN sold.category_id IS NULL THEN 'uncategorized' ELSE 'category-'||sold.category_id END,
       COALESCE(pc.name,'Без категорії'),sold.qty,sold.sales,sold.profit-COALESCE(returned.profit,0)
FROM sold LEFT JOIN product_categories pc ON pc.id=sold.category_id
LEFT JOIN returned ON returned.category_id IS sold.category_id
ORDER BY sold.sales DESC LIMIT @limit;";
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("@from", fromUtc);
                command.Parameters.AddWithValue("@to", toUtc);
                command.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(30, limit)));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new CloudCategoryMetric
                        {
                            CategoryId = Text(reader, 0, 96, "uncategorized"),
                            Name = Text(reader, 1, 160, "Без категорії"),
                            Quantity = Amount(reader.GetValue(2)),
                            SalesTotal = Money(reader.GetValue(3)),
                            GrossProfit = Money(reader.GetValue(4))
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns in full the items that ReadCurrent counts as dead stock, using the same 90-day
        /// rule on last posted sale or creation date.
        /// </summary>
        private static List<CloudDeadStockItem> ReadDeadStock(SqliteConnection connection, int limit)
        {
            var result = new List<CloudDeadStockItem>();
            // ORDER BY 9 DESC, 6 DESC refers to result column positions: the longest-unsold items
            // come first, and ties go to the higher stock cost. Days without sales is the
            // julianday difference truncated to whole days; the last-sold value keeps only its
            // first 10 characters, the date part.
            const string sql = @"
WITH last_sale AS (
 SELECT si.product_id,MAX(s.created_at) last_sold_at FROM sale_items si JOIN sales s ON s.id=si.sale_id AND s.status='Posted' GROUP BY si.product_id
), stock AS (
 SELECT p.id,p.internal_code,p.name,p.unit_name,p.purchase_price,p.retail_price,p.created_at,ls.last_sold_at,
        COALESCE(SUM(CAST(sm.quantity AS REAL)),0) qty
 FROM products p LEFT JOIN stock_movements sm ON sm.product_id=p.id LEFT JOIN last_sale ls ON ls.product_id=p.id
 WHERE p.is_active=1 AND p.item_kind='Goods' GROUP BY p.id
)
SELECT COALESCE(i.global_id,'product-'||stock.id),COALESCE(stock.internal_code,''),stock.name,stock.unit_name,stock.qty,
       stock.qty*CAST(stock.purchase_price AS REAL),stock.qty*CAST(stock.retail_price AS REAL),
       COALESCE(substr(stock.last_sold_at,1,10),''),
       CAST(julianday('now')-julianday(COALESCE(stock.last_sold_at,stock.created_at)) AS INTEGER)
FROM stock LEFT JOIN sync_entity_identity i ON i.entity_type='Product' AND i.local_id=stock.id
WHERE stock.qty>0 AND ((stock.last_sold_at IS NOT NULL AND stock.last_sold_at<datetime('now','-90 days')) OR
      (stock.last_sold_at IS NULL AND stock.created_at<datetime('now','-90 days')))
ORDER BY 9 DESC,6 DESC LIMIT @limit;";
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(30, limit)));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new CloudDeadStockItem
                        {
                            ProductId = Text(reader, 0, 96, "product-unknown"),
                            Code = Text(reader, 1, 80, "—"),
                            Name = Text(reader, 2, 240, "Без назви"),
                            Unit = Text(reader, 3, 24, "шт"),
                            Quantity = Amount(reader.GetValue(4)),
                            StockCost = Money(reader.GetValue(5)),
                            RetailValue = Money(reader.GetValue(6)),
                            LastSoldDate = reader.IsDBNull(7) ? string.Empty : Convert.ToString(reader.GetValue(7), CultureInfo.InvariantCulture),
                            DaysWithoutSales = SafeCount(reader.GetValue(8))
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Each read sits in its own try block, so a failure in one leaves only its own field at
        /// its default and affects neither the other read nor the snapshot.
        /// </summary>
        private static void ReadExternalHealth(CloudSnapshot snapshot)
        {
            try
            {
                var customers = new CustomerRepository();
                snapshot.Daily.OverdueCustomerDebt = customers.TotalOverdueDebt();
            }
            catch
            {
            }

            try
            {
                // Picks the backup with the latest CreatedAt; when there are no backups
                // LastBackupAtUtc stays unset.
                BackupInfo latest = new BackupService().GetBackups()
                    .OrderByDescending(item => item.CreatedAt)
                    .FirstOrDefault();
                if (latest != null)
                {
                    snapshot.Operations.LastBackupAtUtc = latest.CreatedAt.ToUniversalTime();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists active Goods products with negative or zero stock, or stock at or below a positive
        /// minimum, labelling them negative, out or low and sorting them in that order and then by
        /// name.
        /// </summary>
        private static List<CloudStockAlert> ReadAlerts(SqliteConnection connection, int limit)
        {
            var result = new List<CloudStockAlert>();
            // With minimum 3, quantity 2 is low; with minimum 0, quantity 2 is not listed, while
            // quantity 0 is always listed as out.
            const string sql = @"
WITH stock AS (
  SELECT p.id,COALESCE(p.internal_code,'' ) code,p.name,p.unit_name,CAST(p.minimum_stock AS REAL) minimum_stock,
         COALESCE(SUM(CAST(sm.quantity AS REAL)),0) qty
  FROM products p LEFT JOIN stock_movements sm ON sm.product_id=p.id
  WHERE p.is_active=1 AND p.item_kind='Goods' GROUP BY p.id
)
SELECT COALESCE(i.global_id,'product-' || stock.id),stock.code,stock.name,stock.qty,stock.minimum_stock,stock.unit_name,
       CASE WHEN stock.qty<0 THEN 'negative' WHEN stock.qty=0 THEN 'out' ELSE 'low' END risk
FROM stock LEFT JOIN sync_entity_identity i ON i.entity_type='Product' AND i.local_id=stock.id
WHERE stock.qty<=0 OR (stock.minimum_stock>0 AND stock.qty<=stock.minimum_stock)
ORDER BY CASE WHEN stock.qty<0 THEN 0 WHEN stock.qty=0 THEN 1 ELSE 2 END,stock.name COLLATE NOCASE
LIMIT @limit;";
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // Alerts allow up to 200 rows, a higher cap than the 30 used by the other lists.
                command.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(200, limit)));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new CloudStockAlert
                        {
                            ProductId = Text(reader, 0, 96, "product-unknown"),
                            Code = Text(reader, 1, 80, "—"),
                            Name = Text(reader, 2, 240, "Без назви"),
                            Quantity = Amount(reader.GetValue(3)),
                            MinQuantity = Amount(reader.GetValue(4)),
                            Unit = Text(reader, 5, 24, "шт"),
                            Risk = Text(reader, 6, 16, "low")
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Rounds to 2 decimals with midpoints away from zero, so 10.125 becomes 10.13 and -10.125
        /// becomes -10.13.
        /// </summary>
        private static decimal Money(object value)
        {
            return Math.Round(Bounded(value), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Same clamp as Money but keeps 3 decimals, used for quantities that may be fractional.
        /// </summary>
        private static decimal Amount(object value)
        {
            return Math.Round(Bounded(value), 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Treats null and DBNull as 0 and clamps results to plus or minus one trillion before
        /// rounding.
        /// </summary>
        private static decimal Bounded(object value)
        {
            decimal number = value == null || value == DBNull.Value
                ? 0m
                : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            return Math.Max(-1000000000000m, Math.Min(1000000000000m, number));
        }

        /// <summary>
        /// Null becomes 0 and the value is clamped to 0..100,000,000, so negative counts read as 0
        /// and the cast to int cannot overflow.
        /// </summary>
        private static int SafeCount(object value)
        {
            long number = value == null || value == DBNull.Value
                ? 0
                : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            return (int)Math.Max(0, Math.Min(100000000, number));
        }

        /// <summary>
        /// Trims the column, replaces empty, whitespace-only or null text with the fallback, then
        /// truncates to limit characters; a 300-character name with limit 240 keeps its first 240
        /// characters.
        /// </summary>
        private static string Text(SqliteDataReader reader, int index, int limit, string fallback)
        {
            string value = reader.IsDBNull(index) ? string.Empty : reader.GetString(index).Trim();
            if (value.Length == 0) value = fallback;
            return value.Length <= limit ? value : value.Substring(0, limit);
        }
    }
}
