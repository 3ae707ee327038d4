/*
 * Finds cost values that IsAnomalous flags in products, sale lines, return lines and price
 * history, and pairs each with a replacement taken from posted purchase costs. Analyze only
 * reports the effect, while Repair writes it. Both use BuildPlan: it reads purchase costs once,
 * Collect scans each table, and SourceCost picks a replacement or leaves it null. Repair analyzes,
 * backs up, rebuilds the plan inside a write transaction, updates only cost columns and audits
 * each product. It commits only if the sales checksum is unchanged and no foreign key violation is
 * found, and writes a text report afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// One product's before and after cost for the preview list; both values come from the first
    /// repairable candidate found for that product.
    /// </summary>
    public sealed class CostRepairPreviewRow
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public decimal CurrentCost { get; set; }
        public decimal SuggestedCost { get; set; }
    }

    /// <summary>
    /// What the cost repair would change: counts per table, the forecast of inventory cost and
    /// 30-day gross profit before and after, and sample products.
    /// </summary>
    public sealed class CostRepairAnalysis
    {
        public DateTime AnalyzedAt { get; set; }
        /// <summary>
        /// These counts include only values that have a suggested replacement; values without one
        /// go to UnresolvedValues.
        /// </summary>
        public int ProductsToRepair { get; set; }
        public int SaleItemsToRepair { get; set; }
        public int ReturnItemsToRepair { get; set; }
        public int PriceHistoryRowsToRepair { get; set; }
        /// <summary>Anomalous values without a posted purchase of the same product to take a cost from.</summary>
        public int UnresolvedValues { get; set; }
        public decimal InventoryCostBefore { get; set; }
        public decimal InventoryCostAfter { get; set; }
        public decimal GrossProfit30DaysBefore { get; set; }
        public decimal GrossProfit30DaysAfter { get; set; }
        public List<CostRepairPreviewRow> PreviewRows { get; set; } = new List<CostRepairPreviewRow>();

        /// <summary>
        /// Unresolved values do not count here, so with nothing but unresolved values Repair
        /// returns without a backup or any write.
        /// </summary>
        public bool HasRepairableValues => ProductsToRepair + SaleItemsToRepair + ReturnItemsToRepair + PriceHistoryRowsToRepair > 0;

        /// <summary>
        /// Each label goes through LocalizationService.T, and the numbers are appended as they are.
        /// </summary>
        public string ToShortText()
        {
            return LocalizationService.T("Товарів: ") + ProductsToRepair +
                LocalizationService.T(" · рядків продажів: ") + SaleItemsToRepair +
                LocalizationService.T(" · рядків повернень: ") + ReturnItemsToRepair +
                LocalizationService.T(" · записів історії собівартості: ") + PriceHistoryRowsToRepair +
                LocalizationService.T(" · без джерела: ") + UnresolvedValues;
        }
    }

    public sealed class CostRepairResult
    {
        public CostRepairAnalysis Before { get; set; }
        /// <summary>
        /// Backup stays null and SalesHistoryVerified stays false when Analyze found nothing
        /// repairable.
        /// </summary>
        public BackupInfo Backup { get; set; }
        public string ReportPath { get; set; }
        /// <summary>
        /// Set only after the transaction commits; if verification fails, Repair throws instead of
        /// returning a result.
        /// </summary>
        public bool SalesHistoryVerified { get; set; }
    }

    /// <summary>
    /// Finds anomalous cost values (negative, or absurdly large: above 100 million per unit or
    /// above a thousand times the selling price) in the product card, the cost snapshots of
    /// sale and return lines and the cost history, and replaces each with the unit cost of a
    /// posted purchase of the same product: the latest one on or before the document date,
    /// otherwise the earliest one after it. Values without such a purchase are only counted.
    /// Prices, quantities, totals, payments, debts, stock movements and fiscal documents are
    /// never written. The repair runs after a verified PRE_REPAIR backup in one transaction, which
    /// is committed only when the sales-history checksums and foreign keys are unchanged.
    /// </summary>
    public sealed class CostIntegrityRepairService
    {
        /// <summary>
        /// A cost above this per unit is anomalous regardless of the selling price.
        /// </summary>
        private const decimal AbsoluteLimit = 100000000m;
        private const decimal RetailFactorLimit = 1000m;
        private readonly BackupService _backups = new BackupService();

        private sealed class Candidate
        {
            /// <summary>
            /// Table name as used in the SQL. It labels the report and audit lines, and the value
            /// "products" marks product-card candidates in the preview.
            /// </summary>
            public string Table;
            /// <summary>
            /// Id of the row in Table; for products it equals ProductId because the query selects
            /// p.id twice.
            /// </summary>
            public long RowId;
            public long ProductId;
            public string Code;
            public string Name;
            public decimal Current;
            /// <summary>
            /// Null means no posted purchase of the product exists to take a cost from; such a
            /// candidate is counted as unresolved and never written.
            /// </summary>
            public decimal? Suggested;
        }

        private sealed class Plan
        {
            public readonly List<Candidate> Products = new List<Candidate>();
            public readonly List<Candidate> SaleItems = new List<Candidate>();
            public readonly List<Candidate> ReturnItems = new List<Candidate>();
            public readonly List<Candidate> PriceHistory = new List<Candidate>();
            /// <summary>
            /// Products come first, then sale lines, return lines and price history; the report
            /// lists candidates in this order.
            /// </summary>
            public IEnumerable<Candidate> All => Products.Concat(SaleItems).Concat(ReturnItems).Concat(PriceHistory);
        }

        private sealed class PurchaseCost
        {
            /// <summary>
            /// DateTime.MinValue when the purchase date could not be parsed, which places it on or
            /// before every document date.
            /// </summary>
            public DateTime At;
            public decimal Cost;
        }

        public CostRepairAnalysis Analyze()
        {
            // Without a transaction, this reads the committed state on a fresh connection.
            using (SqliteConnection connection = Database.OpenConnection())
                return Analyze(connection, null, BuildPlan(connection, null));
        }

        public CostRepairResult Repair(long userId)
        {
            // This analysis runs outside the transaction, so its counts can differ from the plan
            // actually applied if data changes before the write lock. The report shows these
            // counts next to the rows of the later plan.
            CostRepairAnalysis before = Analyze();
            var result = new CostRepairResult { Before = before };
            if (!before.HasRepairableValues) return result;

            // The backup exists before the transaction, so it stays even if the repair rolls back.
            result.Backup = _backups.CreatePreRepairBackup();
            Plan plan;
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction transaction = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The plan is rebuilt under the write transaction, so the updates match the
                    // rows as they are now.
                    plan = BuildPlan(connection, transaction);
                    // The checksum leaves out the cost columns being updated, so it must come out
                    // identical afterwards; any difference means something other than costs
                    // changed.
                    string checksumBefore = SalesHistoryChecksum(connection, transaction);
                    string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                    // Only the products statement uses @now, stamping updated_at.
                    Apply(connection, transaction, plan.Products, "UPDATE products SET purchase_price=@cost, updated_at=@now WHERE id=@id;", now);
                    Apply(connection, transaction, plan.SaleItems, "UPDATE sale_items SET unit_cost=@cost WHERE id=@id;", now);
                    Apply(connection, transaction, plan.ReturnItems, "UPDATE sale_return_items SET unit_cost=@cost WHERE id=@id;", now);
                    Apply(connection, transaction, plan.PriceHistory, "UPDATE product_price_history SET purchase_price=@cost WHERE id=@id;", now);

                    // Writes one audit row per product, grouped over all four tables. Details read
                    // like "sale_items: 3; products: 1; → 12.5", where the arrow shows the first
                    // candidate's suggested cost even if other candidates of the product got
                    // different ones.
                    foreach (var product in plan.All.Where(x => x.Suggested.HasValue).GroupBy(x => x.ProductId))
                    {
                        using (SqliteCommand audit = connection.CreateCommand())
                        {
                            audit.Transaction = transaction;
                            audit.CommandText = @"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'COST_ANOMALY_REPAIRED','Product',@product,@details,@now);";
                            audit.Parameters.AddWithValue("@user", userId);
                            audit.Parameters.AddWithValue("@product", product.Key);
                            audit.Parameters.AddWithValue("@details", string.Join("; ", product.GroupBy(x => x.Table)
                                .Select(x => x.Key + ": " + x.Count())) + "; → " + Text(product.First().Suggested.Value));
                            audit.Parameters.AddWithValue("@now", now);
                            audit.ExecuteNonQuery();
                        }
                    }

                    string checksumAfter = SalesHistoryChecksum(connection, transaction);
                    if (!string.Equals(checksumBefore, checksumAfter, StringComparison.Ordinal))
                        throw new InvalidOperationException("Контрольна сума історії продажів змінилася. Виправлення скасовано.");
                    // foreign_key_check scans the whole database, so any violation present rolls
                    // the repair back, not only one caused by these updates.
                    int foreignKeyViolations = ForeignKeyViolations(connection, transaction);
                    if (foreignKeyViolations > 0)
                        throw new InvalidOperationException("foreign_key_check знайшов порушення: " + foreignKeyViolations + ". Виправлення скасовано.");
                    transaction.Commit();
                    result.SalesHistoryVerified = true;
                }
                catch
                {
                    // Rolling back leaves the database as it was, while the PRE_REPAIR backup made
                    // above stays on disk; the exception reaches the caller.
                    transaction.Rollback();
                    throw;
                }
            }

            // Runs after the commit, so a failure to write the report is only logged and
            // ReportPath stays null; the repair itself stands.
            try { result.ReportPath = SaveReport(before, plan, result); }
            catch (Exception ex) { DiagnosticsService.WriteOperationalLog("cost-integrity-report", ex); }
            return result;
        }

        private static void Apply(SqliteConnection connection, SqliteTransaction transaction, IEnumerable<Candidate> rows, string sql, string now)
        {
            // Unresolved candidates are skipped. The cost is written as invariant text with up to
            // four decimals, for example 12.5 rather than 12.5000.
            foreach (Candidate row in rows.Where(x => x.Suggested.HasValue))
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = sql;
                    command.Parameters.AddWithValue("@cost", Text(row.Suggested.Value));
                    command.Parameters.AddWithValue("@id", row.RowId);
                    command.Parameters.AddWithValue("@now", now);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// All four scans share one purchase-cost table read up front. Each query must return its
        /// columns in the order Collect expects: row id, product id, code, name, cost, retail
        /// price, then document date (NULL for products).
        /// </summary>
        private static Plan BuildPlan(SqliteConnection connection, SqliteTransaction transaction)
        {
            Dictionary<long, List<PurchaseCost>> purchases = ReadPostedPurchaseCosts(connection, transaction);
            var plan = new Plan();
            Collect(connection, transaction, purchases, plan.Products, "products", @"
SELECT p.id, p.id, COALESCE(p.internal_code,''), p.name, p.purchase_price, p.retail_price, NULL FROM products p;");
            Collect(connection, transaction, purchases, plan.SaleItems, "sale_items", @"
SELECT si.id, si.product_id, COALESCE(p.internal_code,''), COALESCE(p.name, si.product_name), si.unit_cost, si.unit_price, s.created_at
FROM sale_items si JOIN sales s ON s.id=si.sale_id LEFT JOIN products p ON p.id=si.product_id;");
            Collect(connection, transaction, purchases, plan.ReturnItems, "sale_return_items", @"
SELECT ri.id, ri.product_id, COALESCE(p.internal_code,''), COALESCE(p.name, ri.product_name), ri.unit_cost, ri.unit_price, r.created_at
FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id LEFT JOIN products p ON p.id=ri.product_id;");
            Collect(connection, transaction, purchases, plan.PriceHistory, "product_price_history", @"
SELECT h.id, h.product_id, COALESCE(p.internal_code,''), COALESCE(p.name,''), h.purchase_price, h.retail_price, h.changed_at
FROM product_price_history h LEFT JOIN products p ON p.id=h.product_id;");
            return plan;
        }

        private static void Collect(SqliteConnection connection, SqliteTransaction transaction, Dictionary<long, List<PurchaseCost>> purchases,
            List<Candidate> target, string table, string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        decimal? cost = ToDecimal(reader.GetValue(4));
                        decimal? retail = ToDecimal(reader.GetValue(5));
                        // Rows that IsAnomalous does not flag are not planned at all; only
                        // anomalous ones become candidates, resolved or not.
                        if (!IsAnomalous(cost, retail)) continue;
                        long productId = reader.GetInt64(1);
                        // A missing or unparseable date makes SourceCost use the latest purchase,
                        // as for product cards.
                        DateTime? at = reader.IsDBNull(6) ? (DateTime?)null : ToDate(reader.GetValue(6));
                        // Current shows 0 when the stored cost was unreadable; Suggested is null
                        // when no purchase source exists.
                        target.Add(new Candidate
                        {
                            Table = table,
                            RowId = reader.GetInt64(0),
                            ProductId = productId,
                            Code = reader.GetString(2),
                            Name = reader.GetString(3),
                            Current = cost ?? 0m,
                            Suggested = SourceCost(purchases, productId, at)
                        });
                    }
                }
            }
        }

        /// <summary>
        /// A cost that is not a number, negative, above the absolute limit, or above a thousand
        /// times a positive selling price.
        /// </summary>
        internal static bool IsAnomalous(decimal? cost, decimal? retail)
        {
            // A NULL or unparseable cost counts as anomalous. Examples: cost 1500 with retail 1
            // exceeds 1000 × 1 and is anomalous, while cost 900 with retail 1 is not. With retail
            // 0 or unknown, only the sign and the absolute limit are checked.
            if (!cost.HasValue) return true;
            if (cost.Value < 0m || cost.Value > AbsoluteLimit) return true;
            return retail.HasValue && retail.Value > 0m && cost.Value > retail.Value * RetailFactorLimit;
        }

        private static decimal? SourceCost(Dictionary<long, List<PurchaseCost>> purchases, long productId, DateTime? at)
        {
            List<PurchaseCost> costs;
            // Relies on the list being oldest first, as ReadPostedPurchaseCosts orders it. Example
            // with purchases on day 5 at 10.00 and day 20 at 12.00: a sale on day 15 gets 10.00. A
            // sale on day 1 has no purchase before it and gets the earliest, 10.00. A product card
            // with no date gets the latest, 12.00.
            if (!purchases.TryGetValue(productId, out costs) || costs.Count == 0) return null;
            if (!at.HasValue) return costs[costs.Count - 1].Cost;
            PurchaseCost before = costs.LastOrDefault(x => x.At <= at.Value);
            return (before ?? costs[0]).Cost;
        }

        /// <summary>
        /// Unit costs of posted purchase lines per product, oldest first; anomalous or zero costs
        /// are not a reliable source and are skipped.
        /// </summary>
        private static Dictionary<long, List<PurchaseCost>> ReadPostedPurchaseCosts(SqliteConnection connection, SqliteTransaction transaction)
        {
            var result = new Dictionary<long, List<PurchaseCost>>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"
SELECT pi.product_id, pi.unit_cost, COALESCE(ps.posted_at, ps.session_date, ps.created_at), pr.retail_price
FROM purchase_items pi
JOIN purchase_sessions ps ON ps.id=pi.session_id
JOIN products pr ON pr.id=pi.product_id
WHERE ps.status='Posted'
ORDER BY COALESCE(ps.posted_at, ps.session_date, ps.created_at), pi.id;";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        decimal? cost = ToDecimal(reader.GetValue(1));
                        // Zero costs are skipped as well as anomalous ones, so a product whose
                        // only purchases were at zero cost has no source and its anomalies stay
                        // unresolved.
                        if (!cost.HasValue || cost.Value <= 0m || IsAnomalous(cost, ToDecimal(reader.GetValue(3)))) continue;
                        List<PurchaseCost> list;
                        long productId = reader.GetInt64(0);
                        if (!result.TryGetValue(productId, out list)) result[productId] = list = new List<PurchaseCost>();
                        // Items are appended in SQL order, by purchase date and then line id,
                        // which is the order SourceCost depends on.
                        list.Add(new PurchaseCost { At = ToDate(reader.GetValue(2)) ?? DateTime.MinValue, Cost = cost.Value });
                    }
                }
            }
            return result;
        }

        private static CostRepairAnalysis Analyze(SqliteConnection connection, SqliteTransaction transaction, Plan plan)
        {
            var analysis = new CostRepairAnalysis
            {
                AnalyzedAt = DateTime.Now,
                ProductsToRepair = plan.Products.Count(x => x.Suggested.HasValue),
                SaleItemsToRepair = plan.SaleItems.Count(x => x.Suggested.HasValue),
                ReturnItemsToRepair = plan.ReturnItems.Count(x => x.Suggested.HasValue),
                PriceHistoryRowsToRepair = plan.PriceHistory.Count(x => x.Suggested.HasValue),
                UnresolvedValues = plan.All.Count(x => !x.Suggested.HasValue)
            };

            // Keyed by RowId, which for product candidates is the product id, so it can be matched
            // against p.id below.
            Dictionary<long, decimal> productFix = plan.Products.Where(x => x.Suggested.HasValue).ToDictionary(x => x.RowId, x => x.Suggested.Value);
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"
SELECT p.id, p.purchase_price, COALESCE((SELECT SUM(CAST(sm.quantity AS REAL)) FROM stock_movements sm WHERE sm.product_id=p.id),0)
FROM products p;";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Stock is the sum of all movement quantities. The before value uses the
                        // stored cost, and the after value substitutes the suggested cost where
                        // one exists. Example: stock 4, stored cost -10, suggested 25: before adds
                        // -40 and after adds 100.
                        decimal stock = ToDecimal(reader.GetValue(2)) ?? 0m;
                        decimal cost = ToDecimal(reader.GetValue(1)) ?? 0m;
                        decimal fixedCost;
                        analysis.InventoryCostBefore += stock * cost;
                        analysis.InventoryCostAfter += stock * (productFix.TryGetValue(reader.GetInt64(0), out fixedCost) ? fixedCost : cost);
                    }
                }
            }

            // Local midnight 29 days ago, which covers today and the 29 days before it. It is
            // converted to UTC ISO text and compared as text with created_at.
            string since = DateTime.Now.Date.AddDays(-29).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            Dictionary<long, decimal> saleFix = plan.SaleItems.Where(x => x.Suggested.HasValue).ToDictionary(x => x.RowId, x => x.Suggested.Value);
            Dictionary<long, decimal> returnFix = plan.ReturnItems.Where(x => x.Suggested.HasValue).ToDictionary(x => x.RowId, x => x.Suggested.Value);
            // Sales add and returns subtract, each line contributing total minus quantity × cost.
            // Example: quantity 2, total 100 and stored cost 30 give 40 before, and with a
            // suggested cost of 45 they give 10 after.
            AddGrossProfit(connection, transaction, analysis, saleFix, 1m, since, @"
SELECT si.id, si.quantity, si.line_total, si.unit_cost FROM sale_items si JOIN sales s ON s.id=si.sale_id
WHERE s.status='Posted' AND s.created_at>=@since;");
            AddGrossProfit(connection, transaction, analysis, returnFix, -1m, since, @"
SELECT ri.id, ri.quantity, ri.line_total, ri.unit_cost FROM sale_return_items ri JOIN sale_returns r ON r.id=ri.return_id
WHERE r.status='Posted' AND r.created_at>=@since;");

            analysis.InventoryCostBefore = Math.Round(analysis.InventoryCostBefore, 2);
            analysis.InventoryCostAfter = Math.Round(analysis.InventoryCostAfter, 2);
            analysis.GrossProfit30DaysBefore = Math.Round(analysis.GrossProfit30DaysBefore, 2);
            analysis.GrossProfit30DaysAfter = Math.Round(analysis.GrossProfit30DaysAfter, 2);
            // Products with a card fix come first. After them comes one row per other product
            // whose fixes come only from sale, return or history rows, showing that product's
            // first such candidate.
            analysis.PreviewRows = plan.Products.Where(x => x.Suggested.HasValue)
                .Select(x => new CostRepairPreviewRow { ProductId = x.ProductId, InternalCode = x.Code, ProductName = x.Name, CurrentCost = x.Current, SuggestedCost = x.Suggested.Value })
                .Concat(plan.All.Where(x => x.Suggested.HasValue && x.Table != "products" && !plan.Products.Any(p => p.ProductId == x.ProductId && p.Suggested.HasValue))
                    .GroupBy(x => x.ProductId)
                    .Select(g => new CostRepairPreviewRow { ProductId = g.Key, InternalCode = g.First().Code, ProductName = g.First().Name, CurrentCost = g.First().Current, SuggestedCost = g.First().Suggested.Value }))
                .ToList();
            return analysis;
        }

        private static void AddGrossProfit(SqliteConnection connection, SqliteTransaction transaction, CostRepairAnalysis analysis,
            Dictionary<long, decimal> fixes, decimal sign, string since, string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@since", since);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        decimal quantity = ToDecimal(reader.GetValue(1)) ?? 0m;
                        decimal total = ToDecimal(reader.GetValue(2)) ?? 0m;
                        decimal cost = ToDecimal(reader.GetValue(3)) ?? 0m;
                        decimal fixedCost;
                        analysis.GrossProfit30DaysBefore += sign * (total - quantity * cost);
                        analysis.GrossProfit30DaysAfter += sign * (total - quantity * (fixes.TryGetValue(reader.GetInt64(0), out fixedCost) ? fixedCost : cost));
                    }
                }
            }
        }

        /// <summary>
        /// Everything of the sales history except the cost snapshots: document totals and states,
        /// line quantities, prices and totals, payments and return lines.
        /// </summary>
        private static string SalesHistoryChecksum(SqliteConnection connection, SqliteTransaction transaction)
        {
            // Sums and counts joined as text with '|'. Cost columns such as unit_cost and
            // purchase_price are left out so that repairs do not alter the result. Retail prices,
            // quantities, totals, statuses, payment types and stock movements are included.
            var parts = new List<string>();
            foreach (string sql in new[]
            {
                "SELECT COUNT(*), COALESCE(SUM(CAST(total_amount AS REAL)),0), COALESCE(SUM(CAST(subtotal AS REAL)),0), group_concat(status,'') FROM sales;",
                "SELECT COUNT(*), COALESCE(SUM(CAST(quantity AS REAL)),0), COALESCE(SUM(CAST(unit_price AS REAL)),0), COALESCE(SUM(CAST(line_total AS REAL)),0), COALESCE(SUM(product_id),0) FROM sale_items;",
                "SELECT COUNT(*), COALESCE(SUM(CAST(amount AS REAL)),0), group_concat(payment_type,'') FROM payments;",
                "SELECT COUNT(*), COALESCE(SUM(CAST(total_amount AS REAL)),0) FROM sale_returns;",
                "SELECT COUNT(*), COALESCE(SUM(CAST(quantity AS REAL)),0), COALESCE(SUM(CAST(line_total AS REAL)),0) FROM sale_return_items;",
                "SELECT COUNT(*), COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements;",
                "SELECT COALESCE(SUM(CAST(retail_price AS REAL)),0), COUNT(*) FROM products;"
            })
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = sql;
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        // Every query is an aggregate without GROUP BY, so it returns exactly one
                        // row even on empty tables.
                        reader.Read();
                        for (int i = 0; i < reader.FieldCount; i++)
                            parts.Add(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                    }
                }
            }
            return string.Join("|", parts);
        }

        private static int ForeignKeyViolations(SqliteConnection connection, SqliteTransaction transaction)
        {
            int count = 0;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Each row returned is one violation; only the count is kept.
                command.CommandText = "PRAGMA foreign_key_check;";
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) count++;
            }
            return count;
        }

        private static string SaveReport(CostRepairAnalysis before, Plan plan, CostRepairResult result)
        {
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            // The name has seconds precision, so two reports within the same second write to the
            // same path.
            string path = Path.Combine(AppPaths.ExportDirectory, "cost-repair-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
            var text = new StringBuilder();
            text.AppendLine("OutPOSt · виправлення аномальної собівартості");
            text.AppendLine("Час: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            text.AppendLine(before.ToShortText());
            text.AppendLine("Запаси за собівартістю: " + Text(before.InventoryCostBefore) + " → " + Text(before.InventoryCostAfter));
            text.AppendLine("Валовий прибуток за 30 днів: " + Text(before.GrossProfit30DaysBefore) + " → " + Text(before.GrossProfit30DaysAfter));
            text.AppendLine("Страховочна копія: " + (result.Backup == null ? "—" : result.Backup.FilePath));
            // SaveReport is reached only after a commit, so from Repair this line shows PASS.
            text.AppendLine("Історію продажів звірено: " + (result.SalesHistoryVerified ? "PASS" : "FAIL"));
            text.AppendLine();
            foreach (Candidate row in plan.All)
                text.AppendLine(row.Table + " #" + row.RowId + " · " + row.Code + " · " + row.Name + ": " + Text(row.Current) + " → " +
                    (row.Suggested.HasValue ? Text(row.Suggested.Value) : "без джерела, потребує ручної перевірки"));
            // UTF-8 without a byte order mark.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// Up to four decimals with trailing zeros dropped: 12.5000 gives 12.5 and 3 gives 3.
        /// </summary>
        private static string Text(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);

        private static decimal? ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            if (value is decimal d) return d;
            if (value is long l) return l;
            if (value is double f)
            {
                // Doubles that are NaN, infinite or of magnitude above 7.9e27 are treated as
                // unreadable rather than converted.
                if (double.IsNaN(f) || double.IsInfinity(f) || Math.Abs(f) > 7.9e27) return null;
                return Convert.ToDecimal(f);
            }
            decimal parsed;
            // Any other type, such as TEXT, is parsed as invariant text allowing exponents.
            // Unparseable text yields null, which IsAnomalous treats as anomalous.
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : (decimal?)null;
        }

        private static DateTime? ToDate(object value)
        {
            DateTime parsed;
            // RoundtripKind keeps a trailing Z or offset as UTC or local kind; unparseable values
            // yield null.
            return DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out parsed) ? parsed : (DateTime?)null;
        }
    }
}
