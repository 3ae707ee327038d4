/*
 * Builds replenishment plans for one warehouse and turns them into supplier orders, then drives
 * those orders through sending, cancelling, editing and receiving. LoadPlan reads stock, sales,
 * returns and open order quantities in one SQL pass and hands each product row to
 * ReplenishmentCalculator. CreateDraftPlan reloads that plan inside a write transaction and groups
 * the chosen rows into one Draft order per supplier. Order edits and receipts are guarded by a
 * revision hash from ReadOrderSnapshot, and receipts are keyed by an operation id so a retry
 * returns the first result. Every change writes audit_log rows in the same transaction as the data
 * it describes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Data
{
    /// <summary>
    /// Has no fields; each public method opens its own connection through Database, so instances
    /// keep no state between calls.
    /// </summary>
    public sealed class ReplenishmentRepository
    {
        /// <summary>
        /// Public read entry point: works on a validated copy of the options so the caller's object
        /// is never changed, and reads in a deferred transaction so all the aggregates in the
        /// single query see one consistent database state.
        /// </summary>
        public ReplenishmentPlan LoadPlan(ReplenishmentOptions options, CancellationToken token = default(CancellationToken))
        {
            ReplenishmentOptions safe = options.Copy();
            safe.Validate();
            token.ThrowIfCancellationRequested();
            using (var connection = Database.OpenConnection())
            using (var transaction = connection.BeginTransaction(true))
            {
                // The clock is read once and passed down, so the sales window, the calculator and
                // CalculatedLocal all use the same instant.
                ReplenishmentPlan plan = LoadPlan(connection, transaction, safe, DateTime.Now, token);
                transaction.Commit();
                return plan;
            }
        }

        /// <summary>
        /// Shared by the public LoadPlan and by CreateDraftPlan, which calls it inside its write
        /// transaction to re-check the user's rows against current data. Rows come back ordered by
        /// product name without case, one per active Goods product.
        /// </summary>
        private static ReplenishmentPlan LoadPlan(SqliteConnection c, SqliteTransaction tx, ReplenishmentOptions options, DateTime now, CancellationToken token)
        {
            // The plan keeps its own copy of the options; CreateDraftPlan later validates and
            // reuses plan.Options.
            var plan = new ReplenishmentPlan { Options = options.Copy(), CalculatedLocal = now };
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // Stock sums every movement for the warehouse. Sold takes the earliest posted sale
                // ever made before now, but counts quantity only from @from onward. Returned
                // counts posted returns inside the same window. Pending splits each open order
                // line's remainder, max(0, ordered - received - rejected), into Draft quantity and
                // Ordered or PartiallyReceived quantity. Barcodes are joined with spaces. Without
                // a rule, pack size 1, lead 1 day, MinMax, 14 target days and enabled are used,
                // and all four thresholds fall back to the product's minimum_stock.
                cmd.CommandText = @"
WITH stock AS (SELECT product_id,SUM(CAST(quantity AS REAL)) qty FROM stock_movements WHERE warehouse_id=@warehouse GROUP BY product_id),
sold AS (SELECT si.product_id,MIN(s.created_at) first_sale,
 SUM(CASE WHEN s.created_at>=@from THEN CAST(si.quantity AS REAL) ELSE 0 END) qty
 FROM sale_items si JOIN sales s ON s.id=si.sale_id WHERE s.status='Posted' AND s.warehouse_id=@warehouse AND s.created_at<@now GROUP BY si.product_id),
returned AS (SELECT ri.product_id,SUM(CAST(ri.quantity AS REAL)) qty FROM sale_return_items ri JOIN sale_returns sr ON sr.id=ri.return_id
 WHERE sr.status='Posted' AND sr.warehouse_id=@warehouse AND sr.created_at>=@from AND sr.created_at<@now GROUP BY ri.product_id),
pending AS (SELECT soi.product_id,
 SUM(CASE WHEN so.status='Draft' THEN MAX(0,CAST(soi.ordered_quantity AS REAL)-CAST(soi.received_quantity AS REAL)-CAST(soi.rejected_quantity AS REAL)) ELSE 0 END) drafts,
 SUM(CASE WHEN so.status!='Draft' THEN MAX(0,CAST(soi.ordered_quantity AS REAL)-CAST(soi.received_quantity AS REAL)-CAST(soi.rejected_quantity AS REAL)) ELSE 0 END) incoming
 FROM supplier_order_items soi JOIN supplier_orders so ON so.id=soi.supplier_order_id
 WHERE so.warehouse_id=@warehouse AND so.status IN ('Draft','Ordered','PartiallyReceived') GROUP BY soi.product_id),
codes AS (SELECT product_id,GROUP_CONCAT(barcode,' ') value FROM product_barcodes GROUP BY product_id)
SELECT p.id,COALESCE(p.internal_code,''),p.name,p.unit_name,p.purchase_price,p.minimum_stock,
 COALESCE(stock.qty,0),COALESCE(sold.qty,0),COALESCE(pending.incoming,0),
 rr.supplier_id,COALESCE(s.name,''),COALESCE(rr.supplier_code,''),COALESCE(rr.pack_size,'1'),COALESCE(rr.lead_days,1),COALESCE(rr.method,'MinMax'),
 COALESCE(rr.minimum_quantity,p.minimum_stock),COALESCE(rr.maximum_quantity,p.minimum_stock),COALESCE(rr.reorder_point,p.minimum_stock),COALESCE(rr.reorder_quantity,p.minimum_stock),
 COALESCE(rr.target_days,14),COALESCE(rr.is_enabled,1),COALESCE(pending.drafts,0),COALESCE(returned.qty,0),
 p.created_at,sold.first_sale,COALESCE(p.sku,''),p.category_id,COALESCE(pc.name,'Без категорії'),COALESCE(codes.value,''),COALESCE(s.is_active,0)
FROM products p LEFT JOIN stock ON stock.product_id=p.id LEFT JOIN sold ON sold.product_id=p.id LEFT JOIN returned ON returned.product_id=p.id
LEFT JOIN pending ON pending.product_id=p.id LEFT JOIN replenishment_rules rr ON rr.product_id=p.id LEFT JOIN suppliers s ON s.id=rr.supplier_id
LEFT JOIN product_categories pc ON pc.id=p.category_id LEFT JOIN codes ON codes.product_id=p.id
WHERE p.item_kind='Goods' AND p.is_active=1 ORDER BY p.name COLLATE NOCASE;";
                cmd.Parameters.AddWithValue("@warehouse", options.WarehouseId);
                // The window start is now minus SalesDays in UTC round-trip text, for example 30
                // days before now. The SQL compares it as text against created_at, so both sides
                // use the same string format.
                cmd.Parameters.AddWithValue("@from", now.AddDays(-options.SalesDays).ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@now", now.ToUniversalTime().ToString("o"));
                // The reader's column ordinals must stay in step with the SELECT list above;
                // ordinal 5 is selected but not read here.
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // Checked once per row, so cancelling a large catalogue stops without
                        // finishing the whole read; the surrounding transaction is then disposed
                        // without commit.
                        token.ThrowIfCancellationRequested();
                        var row = new ReplenishmentPlanRow
                        {
                            ProductId = r.GetInt64(0),
                            InternalCode = r.GetString(1),
                            ProductName = r.GetString(2),
                            UnitName = r.GetString(3),
                            UnitCost = Dec(r.GetValue(4)),
                            Stock = Dec(r.GetValue(6)),
                            Sold = Dec(r.GetValue(7)),
                            Incoming = Dec(r.GetValue(8)),
                            SupplierName = r.GetString(10),
                            Rule = new ReplenishmentRule
                            {
                                ProductId = r.GetInt64(0),
                                SupplierId = r.IsDBNull(9) ? (long?)null : r.GetInt64(9),
                                SupplierCode = r.GetString(11),
                                PackSize = Dec(r.GetValue(12)),
                                LeadDays = r.GetInt32(13),
                                Method = r.GetString(14),
                                MinimumQuantity = Dec(r.GetValue(15)),
                                MaximumQuantity = Dec(r.GetValue(16)),
                                ReorderPoint = Dec(r.GetValue(17)),
                                ReorderQuantity = Dec(r.GetValue(18)),
                                TargetDays = r.GetInt32(19),
                                IsEnabled = r.GetInt32(20) != 0
                            },
                            Drafts = Dec(r.GetValue(21)),
                            Returned = Dec(r.GetValue(22)),
                            CreatedLocal = DateTime.Parse(r.GetString(23), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime(),
                            FirstSaleLocal = r.IsDBNull(24) ? (DateTime?)null : DateTime.Parse(r.GetString(24), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime(),
                            Sku = r.GetString(25),
                            CategoryId = r.IsDBNull(26) ? (long?)null : r.GetInt64(26),
                            CategoryName = r.GetString(27),
                            Barcodes = r.GetString(28),
                            SupplierActive = r.GetInt32(29) != 0
                        };
                        // Only InvalidOperationException from the calculator is treated as a bad
                        // rule: the row stays in the plan, unselected, with a warning and
                        // explanation that start with the "fix the rule" prefix. Any other
                        // exception aborts the whole load.
                        try { ReplenishmentCalculator.Calculate(row, options, now); }
                        catch (InvalidOperationException ex) { row.IsSelected = false; row.Warning = "Виправте правило: " + ex.Message; row.Explanation = row.Warning; }
                        plan.Rows.Add(row);
                    }
            }
            return plan;
        }

        // Atomically creates supplier-specific Draft orders only. Supplier delivery,
        // stock, cash, and inventory are never changed before normal receiving.
        public List<long> CreateDraftPlan(ReplenishmentPlan plan, IEnumerable<ReplenishmentPlanRow> selected, Guid operationId, long userId)
        {
            // An empty operation id is refused because it is the key that makes a retried call
            // idempotent.
            if (plan == null || operationId == Guid.Empty) throw new InvalidOperationException("Спочатку розрахуйте план поповнення.");
            ReplenishmentOptions safe = plan.Options.Copy();
            safe.Validate();
            List<ReplenishmentPlanRow> list = selected.ToList();
            // Selection and budget are checked before any connection is opened; the license demand
            // follows, so invalid input fails without touching the database.
            ReplenishmentCalculator.ValidateSelection(list, safe.Budget);
            new LicenseService().DemandPurchaseWrite();
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // Idempotent retry: return the original batch without creating duplicates.
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The batch audit row stores 32 hex characters of the operation id, a pipe,
                    // then the created order ids. substr over 33 characters matches that prefix
                    // exactly, and it is also limited to the same warehouse and user.
                    cmd.CommandText = "SELECT details FROM audit_log WHERE action='REPLENISHMENT_DRAFT_BATCH' AND entity_type='Warehouse' AND entity_id=@warehouse AND user_id=@user AND substr(details,1,33)=@key LIMIT 1;";
                    cmd.Parameters.AddWithValue("@warehouse", safe.WarehouseId); cmd.Parameters.AddWithValue("@user", userId);
                    cmd.Parameters.AddWithValue("@key", operationId.ToString("N") + "|");
                    // For example details "3f2a…c1|41,42" gives the list [41, 42]: after the
                    // 33-character prefix the text is split on commas.
                    if (cmd.ExecuteScalar() is string details) return details.Substring(33).Split(',').Select(long.Parse).ToList();
                    cmd.Parameters.Clear();
                    cmd.CommandText = "SELECT COUNT(*) FROM warehouses WHERE id=@id;";
                    // The warehouse is re-checked inside the write transaction because the plan
                    // could have been computed before it was removed.
                    cmd.Parameters.AddWithValue("@id", safe.WarehouseId); if (Convert.ToInt32(cmd.ExecuteScalar()) != 1) throw new InvalidOperationException("Склад більше не існує.");
                }

                DateTime now = DateTime.Now;
                // Fresh rows come from the same transaction that will insert the orders, so
                // nothing can change between this check and the writes. ToDictionary relies on
                // product ids being unique in the plan, which the query gives by selecting from
                // products once per id.
                var fresh = LoadPlan(connection, tx, safe, now, CancellationToken.None).Rows.ToDictionary(x => x.ProductId);
                foreach (var row in list)
                {
                    ReplenishmentPlanRow current;
                    // A row is accepted only if its product is still in the plan, can still be
                    // ordered, and has a SnapshotKey equal to the freshly computed one. A missing
                    // or empty key counts as stale, so rows never calculated by LoadPlan are
                    // refused.
                    if (!fresh.TryGetValue(row.ProductId, out current) || !current.CanOrder || string.IsNullOrEmpty(row.SnapshotKey) || current.SnapshotKey != row.SnapshotKey)
                        throw new InvalidOperationException("Дані змінилися після розрахунку: " + row.ProductName + ". Оновіть план і перевірте кількості та бюджет.");
                }
                var created = new List<long>();
                // One Draft order per supplier. SupplierId.Value throws InvalidOperationException
                // for a row without a supplier, and the transaction is then rolled back.
                foreach (var group in list.GroupBy(x => x.Rule.SupplierId.Value))
                {
                    // The insert uses a random temporary number so it can succeed before the row
                    // id is known; the real number is written right after.
                    long id; using (var cmd = connection.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = @"INSERT INTO supplier_orders(number,supplier_id,warehouse_id,status,order_date,expected_date,comment,created_by,created_at)
VALUES(@temporary,@supplier,@warehouse,'Draft',@date,@expected,'План поповнення: перевірте перед надсиланням',@user,@now);SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("@temporary", "DRAFT-" + Guid.NewGuid().ToString("N")); cmd.Parameters.AddWithValue("@supplier", group.Key); cmd.Parameters.AddWithValue("@warehouse", safe.WarehouseId);
                        // The expected date uses the longest lead time in the group; lead times of
                        // 3 and 7 days give now plus 7 days.
                        cmd.Parameters.AddWithValue("@date", now.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("@expected", now.AddDays(group.Max(x => x.Rule.LeadDays)).ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("@user", userId); cmd.Parameters.AddWithValue("@now", now.ToUniversalTime().ToString("o")); id = Convert.ToInt64(cmd.ExecuteScalar());
                        // The final number pads the row id to six digits: id 42 becomes SO-000042.
                        cmd.Parameters.Clear(); cmd.CommandText = "UPDATE supplier_orders SET number=@number WHERE id=@id;"; cmd.Parameters.AddWithValue("@number", "SO-" + id.ToString("D6")); cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery(); }
                    foreach (var row in group)
                    {
                        // received_quantity and rejected_quantity start as text '0', matching the
                        // invariant decimal strings D writes for other quantities.
                        using (var cmd = connection.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = @"INSERT INTO supplier_order_items(supplier_order_id,product_id,ordered_quantity,received_quantity,rejected_quantity,unit_cost,supplier_code)VALUES(@order,@product,@qty,'0','0',@cost,@code);";
                            cmd.Parameters.AddWithValue("@order", id); cmd.Parameters.AddWithValue("@product", row.ProductId); cmd.Parameters.AddWithValue("@qty", D(row.OrderQuantity)); cmd.Parameters.AddWithValue("@cost", D(row.UnitCost)); cmd.Parameters.AddWithValue("@code", Db(row.Rule.SupplierCode)); cmd.ExecuteNonQuery(); }
                    }
                    // Each order gets its own audit row with its number and line count, separate
                    // from the batch row that marks the operation as done.
                    Audit(connection, tx, userId, "SUPPLIER_ORDER_CREATED", "SupplierOrder", id, "SO-" + id.ToString("D6") + "; " + group.Count() + " позицій", now.ToUniversalTime().ToString("o"));
                    created.Add(id);
                }
                // This row is what the retry lookup above finds; it is written in the same
                // transaction as the orders, so a rollback removes both together.
                Audit(connection, tx, userId, "REPLENISHMENT_DRAFT_BATCH", "Warehouse", safe.WarehouseId, operationId.ToString("N") + "|" + string.Join(",", created), now.ToUniversalTime().ToString("o"));
                tx.Commit(); return created;
            }
        }

        /// <summary>
        /// Maps the plan to the flatter ReplenishmentRow shape. Sold30Days receives the sales total
        /// over salesDays, whatever that count is, and a missing days-of-cover value is shown as 0.
        /// </summary>
        public List<ReplenishmentRow> GetRecommendations(long warehouseId, int salesDays = 30)
        {
            var plan = LoadPlan(new ReplenishmentOptions { WarehouseId = warehouseId, SalesDays = salesDays }).Rows;
            return plan.Select(x => new ReplenishmentRow
            {
                ProductId = x.ProductId, InternalCode = x.InternalCode, ProductName = x.ProductName, UnitName = x.UnitName,
                SupplierId = x.Rule.SupplierId, SupplierName = x.SupplierName, SupplierCode = x.Rule.SupplierCode,
                CurrentStock = x.Stock, IncomingQuantity = x.Incoming, Sold30Days = x.Sold, AverageDailySales = x.DailySales,
                DaysCover = x.DaysCover ?? 0, PackSize = x.Rule.PackSize, UnitCost = x.UnitCost, SuggestedQuantity = x.SuggestedQuantity,
                IsSelected = x.IsSelected, MethodDisplay = x.MethodDisplay, Warning = x.Warning
            }).ToList();
        }

        public ReplenishmentRule GetRule(long productId)
        {
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                // COALESCE only on supplier_code; the reader in ReadRule expects the other columns
                // to be non-null, except supplier_id.
                cmd.CommandText = @"SELECT product_id,supplier_id,COALESCE(supplier_code,''),pack_size,lead_days,method,minimum_quantity,maximum_quantity,reorder_point,reorder_quantity,target_days,is_enabled FROM replenishment_rules WHERE product_id=@id;";
                cmd.Parameters.AddWithValue("@id", productId);
                // A product without a rule gets a new rule that has only ProductId set; every
                // other value comes from the ReplenishmentRule defaults.
                using (var r = cmd.ExecuteReader()) return r.Read() ? ReadRule(r) : new ReplenishmentRule { ProductId = productId };
            }
        }

        /// <summary>
        /// Validates, normalises and upserts the one rule per product, then audits it in the same
        /// transaction.
        /// </summary>
        public void SaveRule(ReplenishmentRule rule, long userId)
        {
            ReplenishmentCalculator.ValidateRule(rule);
            if (rule == null || rule.ProductId <= 0) throw new InvalidOperationException("Не вибрано товар.");
            // The supplier is checked once here on its own connection and again inside the write
            // transaction below, so a supplier turned inactive in between is still refused.
            if (rule.SupplierId.HasValue)
                using (var c = Database.OpenConnection())
                using (var cmd = c.CreateCommand()) {
                    cmd.CommandText = "SELECT COUNT(*) FROM suppliers WHERE id=@id AND is_active=1;";
                    cmd.Parameters.AddWithValue("@id", rule.SupplierId.Value);
                    if (Convert.ToInt32(cmd.ExecuteScalar()) != 1) throw new InvalidOperationException("Оберіть активного постачальника.");
                }
            if (rule.Method != "MinMax" && rule.Method != "ReorderPoint" && rule.Method != "DaysCover") throw new InvalidOperationException("Невідомий метод поповнення.");
            // Values are clamped rather than rejected: pack size at least 0.001, lead days at
            // least 0, target days at least 1, so a target of 0 is stored as 1.
            rule.PackSize = Math.Max(0.001m, rule.PackSize); rule.LeadDays = Math.Max(0, rule.LeadDays); rule.TargetDays = Math.Max(1, rule.TargetDays);
            using (var c = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                using (var check = c.CreateCommand())
                {
                    check.Transaction = tx; check.CommandText = "SELECT COUNT(*) FROM products WHERE id=@product;"; check.Parameters.AddWithValue("@product", rule.ProductId);
                    // The product must still exist, though unlike plan rows it need not be active.
                    if (Convert.ToInt32(check.ExecuteScalar()) != 1) throw new InvalidOperationException("Товар більше не існує.");
                    if (rule.SupplierId.HasValue) {
                        check.Parameters.Clear(); check.CommandText = "SELECT COUNT(*) FROM suppliers WHERE id=@supplier AND is_active=1;";
                        check.Parameters.AddWithValue("@supplier", rule.SupplierId.Value);
                        if (Convert.ToInt32(check.ExecuteScalar()) != 1) throw new InvalidOperationException("Постачальник більше не активний.");
                    }
                }
                string now = DateTime.UtcNow.ToString("o");
                // ON CONFLICT on product_id turns a second save for the same product into an
                // update of every column, keeping one rule row per product.
                using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = @"
INSERT INTO replenishment_rules(product_id,supplier_id,supplier_code,pack_size,lead_days,method,minimum_quantity,maximum_quantity,reorder_point,reorder_quantity,target_days,is_enabled,updated_at)
VALUES(@product,@supplier,@code,@pack,@lead,@method,@min,@max,@point,@qty,@days,@enabled,@now)
ON CONFLICT(product_id) DO UPDATE SET supplier_id=excluded.supplier_id,supplier_code=excluded.supplier_code,pack_size=excluded.pack_size,
lead_days=excluded.lead_days,method=excluded.method,minimum_quantity=excluded.minimum_quantity,maximum_quantity=excluded.maximum_quantity,
reorder_point=excluded.reorder_point,reorder_quantity=excluded.reorder_quantity,target_days=excluded.target_days,is_enabled=excluded.is_enabled,updated_at=excluded.updated_at;";
                    cmd.Parameters.AddWithValue("@product", rule.ProductId); cmd.Parameters.AddWithValue("@supplier", rule.SupplierId.HasValue ? (object)rule.SupplierId.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@code", Db(rule.SupplierCode)); cmd.Parameters.AddWithValue("@pack", D(rule.PackSize)); cmd.Parameters.AddWithValue("@lead", rule.LeadDays);
                    // Quantities below zero are stored as 0, and all decimals are written as
                    // invariant text through D.
                    cmd.Parameters.AddWithValue("@method", rule.Method); cmd.Parameters.AddWithValue("@min", D(Math.Max(0, rule.MinimumQuantity))); cmd.Parameters.AddWithValue("@max", D(Math.Max(0, rule.MaximumQuantity)));
                    cmd.Parameters.AddWithValue("@point", D(Math.Max(0, rule.ReorderPoint))); cmd.Parameters.AddWithValue("@qty", D(Math.Max(0, rule.ReorderQuantity))); cmd.Parameters.AddWithValue("@days", rule.TargetDays);
                    // Any value other than false is stored as enabled (1).
                    cmd.Parameters.AddWithValue("@enabled", rule.IsEnabled != false ? 1 : 0); cmd.Parameters.AddWithValue("@now", now); cmd.ExecuteNonQuery(); }
                // The audit detail holds only the method name; it is written before commit so the
                // rule and its audit row succeed or fail together.
                Audit(c, tx, userId, "REPLENISHMENT_RULE_SAVED", "Product", rule.ProductId, rule.Method, now); tx.Commit();
            }
        }

        /// <summary>
        /// Recomputes a plan for the warehouse with otherwise default options and checks each
        /// chosen row against it before handing off to CreateDraftPlan.
        /// </summary>
        public List<long> CreateOrders(IEnumerable<ReplenishmentRow> selected, long warehouseId, long userId)
        {
            var plan = LoadPlan(new ReplenishmentOptions { WarehouseId = warehouseId });
            // Only selected rows with a positive suggestion are ordered; a null sequence means
            // nothing is chosen.
            var choices = (selected ?? Enumerable.Empty<ReplenishmentRow>()).Where(x => x.IsSelected && x.SuggestedQuantity > 0).ToList();
            if (choices.GroupBy(x => x.ProductId).Any(g => g.Count() > 1)) throw new InvalidOperationException("Товар повторюється у плані.");
            var rows = new List<ReplenishmentPlanRow>();
            foreach (var choice in choices)
            {
                var row = plan.Rows.FirstOrDefault(x => x.ProductId == choice.ProductId);
                // A choice is stale if its supplier, unit cost, stock or incoming quantity
                // changed, or if the fresh suggestion dropped below what the user saw. A higher
                // fresh suggestion is allowed, and the user's smaller quantity is kept.
                if (row == null || row.Rule.SupplierId != choice.SupplierId || row.UnitCost != choice.UnitCost || row.Stock != choice.CurrentStock || row.Incoming != choice.IncomingQuantity || row.SuggestedQuantity < choice.SuggestedQuantity)
                    throw new InvalidOperationException("Оновіть рекомендації: дані товару змінилися.");
                row.OrderQuantity = choice.SuggestedQuantity; rows.Add(row);
            }
            // A new operation id per call means this path has no retry protection across calls;
            // each call creates new orders.
            return CreateDraftPlan(plan, rows, Guid.NewGuid(), userId);
        }
        public long CreateOrder(long supplierId, long warehouseId, IList<ReplenishmentRow> rows, long userId)
        { if (rows == null || rows.Count == 0 || rows.Any(x => x.SupplierId != supplierId)) throw new InvalidOperationException("Перевірте постачальника товарів."); foreach (var r in rows) r.IsSelected = true; return CreateOrders(rows, warehouseId, userId).Single(); }

        /// <summary>
        /// A limit of zero or less means no limit.
        /// </summary>
        public List<SupplierOrder> GetOrders(int limit = -1) { return GetOrdersQuery(limit, null); }
        private List<SupplierOrder> GetOrdersQuery(int limit, long? id)
        {
            var list = new List<SupplierOrder>();
            using (var c = Database.OpenConnection())
            using (var cmd = c.CreateCommand())
            {
                // Header fields are joined with supplier, warehouse and creator; line totals are
                // rounded to 2 decimals before summing, so 3 × 0.333 adds 1.00 rather than 0.999.
                // An order without lines still appears with zero counts.
                cmd.CommandText = @"
SELECT so.id,so.number,so.supplier_id,s.name,so.warehouse_id,w.name,so.status,so.order_date,so.expected_date,COALESCE(so.comment,''),u.display_name,so.created_at,
       COUNT(soi.id),COALESCE(SUM(CAST(soi.ordered_quantity AS REAL)),0),COALESCE(SUM(CAST(soi.received_quantity AS REAL)),0),COALESCE(SUM(ROUND(CAST(soi.ordered_quantity AS REAL)*CAST(soi.unit_cost AS REAL),2)),0)
FROM supplier_orders so JOIN suppliers s ON s.id=so.supplier_id JOIN warehouses w ON w.id=so.warehouse_id JOIN users u ON u.id=so.created_by
LEFT JOIN supplier_order_items soi ON soi.supplier_order_id=so.id
WHERE @id IS NULL OR so.id=@id
GROUP BY so.id ORDER BY so.id DESC LIMIT @limit;";
                // SQLite treats LIMIT -1 as unlimited, and a NULL @id makes the WHERE clause match
                // every order.
                cmd.Parameters.AddWithValue("@limit", limit > 0 ? limit : -1); cmd.Parameters.AddWithValue("@id", id.HasValue ? (object)id.Value : DBNull.Value);
                using (var r = cmd.ExecuteReader()) while (r.Read()) list.Add(ReadOrder(r));
            }
            return list;
        }
        /// <summary>
        /// A deferred transaction makes the header, lines and audit id read by the snapshot
        /// consistent with each other, so the Revision it returns matches one database state.
        /// </summary>
        public SupplierOrder GetOrder(long id) { using (var c = Database.OpenConnection())
            using (var tx = c.BeginTransaction(true)) { var order = ReadOrderSnapshot(c, tx, id); tx.Commit(); return order; } }
        /// <summary>
        /// Only a Draft can be sent; the new expected date replaces the stored one, and null clears
        /// it.
        /// </summary>
        public void MarkOrdered(long id, DateTime? expectedDate, long userId) { ChangeOrderState(id, "Draft", "Ordered", expectedDate, userId, "SUPPLIER_ORDER_SENT"); }

        public void CancelOrder(long id, long userId)
        { using (var c = Database.OpenConnection()) using (var tx = Database.BeginWriteTransaction(c)) { string now = DateTime.UtcNow.ToString("o"); using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "UPDATE supplier_orders SET status='Cancelled',closed_at=@now WHERE id=@id AND status IN ('Draft','Ordered');"; cmd.Parameters.AddWithValue("@now", now); cmd.Parameters.AddWithValue("@id", id); if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Скасувати можна лише чернетку або ще не прийняте замовлення."); }
                Audit(c, tx, userId, "SUPPLIER_ORDER_CANCELLED", "SupplierOrder", id, "", now); tx.Commit(); } }

        public long ReceiveRemaining(long orderId, long userId)
        {
            // The order is read first to get its current Revision; ReceiveOrder re-reads it under
            // its own transaction and refuses it if anything changed in between.
            var order = GetOrder(orderId); if (order == null) throw new InvalidOperationException("Замовлення не знайдено."); if (order.Status != "Ordered" && order.Status != "PartiallyReceived") throw new InvalidOperationException("Приймати можна лише надіслане замовлення.");
            var rows = order.Items.Where(x => x.RemainingQuantity > 0).ToList();
            if (rows.Count == 0) throw new InvalidOperationException("У замовленні немає неприйнятих товарів.");
            var user = new UserRepository().GetById(userId) ?? throw new InvalidOperationException("Користувача не знайдено.");
            // Every line with a remainder is received in full at its stored unit cost, with
            // nothing rejected, under a fresh operation id. Only the new purchase session id is
            // returned.
            return ReceiveOrder(new SupplierOrderReceiptRequest{OrderId=orderId,Revision=order.Revision,OperationId=Guid.NewGuid(),Lines=rows.Select(x=>new SupplierOrderReceiptLine{ItemId=x.Id,ProductId=x.ProductId,ReceiveNow=x.RemainingQuantity,UnitCost=x.UnitCost}).ToList()},user).SessionId;
        }
        private void ChangeOrderState(long id, string from, string to, DateTime? expected, long userId, string action)
        { using (var c = Database.OpenConnection()) using (var tx = Database.BeginWriteTransaction(c)) { string now = DateTime.UtcNow.ToString("o"); using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "UPDATE supplier_orders SET status=@to,expected_date=@expected,ordered_at=@now WHERE id=@id AND status=@from;"; cmd.Parameters.AddWithValue("@to", to); cmd.Parameters.AddWithValue("@expected", expected.HasValue ? (object)expected.Value.ToString("yyyy-MM-dd") : DBNull.Value); cmd.Parameters.AddWithValue("@now", now); cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@from", from); if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Стан замовлення вже змінився. Оновіть список."); }
                Audit(c, tx, userId, action, "SupplierOrder", id, "", now); tx.Commit(); } }

        private static SupplierOrder ReadOrder(SqliteDataReader r)
        {
            // Column order matches both order queries. Order and expected dates are plain day
            // strings parsed as is, while created_at is a UTC timestamp converted to local time.
            return new SupplierOrder { Id=r.GetInt64(0), Number=r.GetString(1), SupplierId=r.GetInt64(2), SupplierName=r.GetString(3), WarehouseId=r.GetInt64(4), WarehouseName=r.GetString(5), Status=r.GetString(6), OrderDate=DateTime.Parse(r.GetString(7)), ExpectedDate=r.IsDBNull(8)?(DateTime?)null:DateTime.Parse(r.GetString(8)), Comment=r.GetString(9), CreatedByName=r.GetString(10), CreatedAt=DateTime.Parse(r.GetString(11)).ToLocalTime(), ItemCount=r.GetInt32(12), OrderedQuantity=Dec(r.GetValue(13)), ReceivedQuantity=Dec(r.GetValue(14)), TotalCost=Dec(r.GetValue(15))};
        }
        private static ReplenishmentRule ReadRule(SqliteDataReader r)
        {
            return new ReplenishmentRule { ProductId=r.GetInt64(0), SupplierId=r.IsDBNull(1)?(long?)null:r.GetInt64(1), SupplierCode=r.GetString(2), PackSize=Dec(r.GetValue(3)), LeadDays=r.GetInt32(4), Method=r.GetString(5), MinimumQuantity=Dec(r.GetValue(6)), MaximumQuantity=Dec(r.GetValue(7)), ReorderPoint=Dec(r.GetValue(8)), ReorderQuantity=Dec(r.GetValue(9)), TargetDays=r.GetInt32(10), IsEnabled=r.GetInt32(11)!=0 };
        }
        /// <summary>
        /// All quantity and money columns are converted through the invariant culture, so a value
        /// stored as text "1.5" reads as 1.5 on any system locale.
        /// </summary>
        internal static decimal Dec(object value) { return Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Writes decimals as invariant text, for example 2.125m becomes "2.125", matching what Dec
        /// reads back.
        /// </summary>
        internal static string D(decimal value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Blank or whitespace-only text is stored as NULL; anything else is trimmed.
        /// </summary>
        internal static object Db(string value) { return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim(); }
        /// <summary>
        /// Joins the caller's transaction, so an audit row is kept only if the change it describes
        /// commits. A null details value is stored as an empty string.
        /// </summary>
        internal static void Audit(SqliteConnection c, SqliteTransaction tx, long userId, string action, string entity, long id, string details, string now)
        { using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,@a,@e,@id,@d,@now);"; cmd.Parameters.AddWithValue("@u", userId); cmd.Parameters.AddWithValue("@a", action); cmd.Parameters.AddWithValue("@e", entity); cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@d", details ?? ""); cmd.Parameters.AddWithValue("@now", now); cmd.ExecuteNonQuery(); } }
        /// <summary>
        /// Returns null when the order header does not exist; otherwise the header plus its lines
        /// in id order.
        /// </summary>
        private static SupplierOrder ReadOrderSnapshot(SqliteConnection c,SqliteTransaction tx,long id)
        { SupplierOrder order;
            using (var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText=@"SELECT so.id,so.number,so.supplier_id,s.name,so.warehouse_id,w.name,so.status,so.order_date,so.expected_date,COALESCE(so.comment,''),u.display_name,so.created_at,
COUNT(soi.id),COALESCE(SUM(CAST(soi.ordered_quantity AS REAL)),0),COALESCE(SUM(CAST(soi.received_quantity AS REAL)),0),COALESCE(SUM(ROUND(CAST(soi.ordered_quantity AS REAL)*CAST(soi.unit_cost AS REAL),2)),0)
FROM supplier_orders so JOIN suppliers s ON s.id=so.supplier_id JOIN warehouses w ON w.id=so.warehouse_id JOIN users u ON u.id=so.created_by
LEFT JOIN supplier_order_items soi ON soi.supplier_order_id=so.id WHERE so.id=@id GROUP BY so.id;";cmd.Parameters.AddWithValue("@id",id);
                using(var r=cmd.ExecuteReader()){if(!r.Read())return null;order=ReadOrder(r);}}
            using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText=@"SELECT soi.id,soi.product_id,COALESCE(p.internal_code,''),p.name,p.unit_name,soi.ordered_quantity,soi.received_quantity,soi.rejected_quantity,soi.unit_cost,COALESCE(soi.supplier_code,'')
FROM supplier_order_items soi JOIN products p ON p.id=soi.product_id WHERE soi.supplier_order_id=@id ORDER BY soi.id;";cmd.Parameters.AddWithValue("@id",id);
                using(var r=cmd.ExecuteReader())while(r.Read())order.Items.Add(new SupplierOrderItem{Id=r.GetInt64(0),SupplierOrderId=id,ProductId=r.GetInt64(1),InternalCode=r.GetString(2),ProductName=r.GetString(3),UnitName=r.GetString(4),OrderedQuantity=Dec(r.GetValue(5)),ReceivedQuantity=Dec(r.GetValue(6)),RejectedQuantity=Dec(r.GetValue(7)),UnitCost=Dec(r.GetValue(8)),SupplierCode=r.GetString(9)});}
            // The newest audit id for the order goes into the revision, so any audited action on
            // it (send, cancel, edit, receipt) makes older revisions stale even when the header
            // and line values end up the same.
            long audit;using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COALESCE(MAX(id),0) FROM audit_log WHERE entity_type='SupplierOrder' AND entity_id=@id;";cmd.Parameters.AddWithValue("@id",id);audit=Convert.ToInt64(cmd.ExecuteScalar());}
            // The revision is a hash of header fields, that audit id and every line field. A
            // caller who read the order earlier must present exactly this string to write.
            order.RejectedQuantity=order.Items.Sum(x=>x.RejectedQuantity);order.Revision=Hash(new{order.Id,order.SupplierId,order.WarehouseId,order.Status,order.OrderDate,order.ExpectedDate,order.Comment,audit,items=order.Items.Select(x=>new{x.Id,x.ProductId,x.InternalCode,x.ProductName,x.UnitName,x.OrderedQuantity,x.ReceivedQuantity,x.RejectedQuantity,x.UnitCost,x.SupplierCode}).ToArray()});return order;}
        /// <summary>
        /// SHA-256 over the JSON text of the object, Base64-encoded to 44 characters, which never
        /// contain the pipe used as a separator in receipt audit details. MaxJsonLength is raised
        /// so large orders can still be serialised.
        /// </summary>
        private static string Hash(object data){using(var sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=16777216}.Serialize(data))));}
        /// <summary>
        /// An empty revision is refused just like a mismatched one, so every write must start from
        /// a snapshot.
        /// </summary>
        private static void RequireRevision(SupplierOrder order,string revision){if(order==null)throw new InvalidOperationException("Замовлення не знайдено.");if(string.IsNullOrEmpty(revision)||order.Revision!=revision)throw new InvalidOperationException("Замовлення змінилося. Закрийте вікно й відкрийте актуальні позиції; старі дані не записано.");}
        /// <summary>
        /// The allowed range is 0 or 0.001 up to 1,000,000 with at most three decimals; 1.2345
        /// fails because rounding to three places changes it.
        /// </summary>
        private static void Quantity(decimal value,bool zero,string field){if(value<(zero?0:0.001m)||value>1000000||decimal.Round(value,3)!=value)throw new InvalidOperationException(field+": "+(zero?"0":"більше 0")+" – 1 млн, до 3 десяткових знаків.");}
        /// <summary>
        /// Unit cost may be 0 only when the zero flag is set, up to one billion with at most four
        /// decimals.
        /// </summary>
        private static void Cost(decimal value,bool zero){if(value<(zero?0:0.0001m)||value>1000000000m||decimal.Round(value,4)!=value)throw new InvalidOperationException("Закупівельна ціна: "+(zero?"0":"більше 0")+" – 1 млрд, до 4 десяткових знаків.");}
        /// <summary>
        /// Null text counts as empty and always passes.
        /// </summary>
        private static void TextLimit(string value,int limit,string field){if((value??"").Length>limit)throw new InvalidOperationException(field+": не більше "+limit+" символів.");}
        /// <summary>
        /// The supplier and warehouse rows are cross-joined, so the count is 1 only when both exist
        /// and both are active.
        /// </summary>
        private static void ActiveHeader(SqliteConnection c,SqliteTransaction tx,SupplierOrder order){using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COUNT(*) FROM suppliers s,warehouses w WHERE s.id=@s AND w.id=@w AND s.is_active=1 AND w.is_active=1;";cmd.Parameters.AddWithValue("@s",order.SupplierId);cmd.Parameters.AddWithValue("@w",order.WarehouseId);if(Convert.ToInt32(cmd.ExecuteScalar())!=1)throw new InvalidOperationException("Постачальник або склад неактивний. Перевірте налаштування.");}}
        /// <summary>
        /// All input checks run before opening the database: 1 to 10,000 non-null lines with
        /// distinct positive product ids, each quantity above 0, cost 0 or more, code and comment
        /// length limits. A null expected date is allowed because the lifted comparison with today
        /// is false; otherwise the date cannot be before today.
        /// </summary>
        public void SaveOrderDraft(long id,string revision,IEnumerable<SupplierOrderEditLine> items,DateTime? expectedDate,string comment,User user)
        { PermissionService.Demand(user,"purchases.edit","редагувати чернетку замовлення");new LicenseService().DemandPurchaseWrite();var list=(items??Enumerable.Empty<SupplierOrderEditLine>()).ToList();if(list.Count==0||list.Count>10000)throw new InvalidOperationException("Чернетка повинна містити від 1 до 10 000 товарів.");if(list.Any(x=>x==null||x.ProductId<=0)||list.GroupBy(x=>x.ProductId).Any(x=>x.Count()>1))throw new InvalidOperationException("Перевірте товари: порожніх чи повторюваних позицій не повинно бути.");foreach(var x in list){Quantity(x.Quantity,false,"Кількість");Cost(x.UnitCost,true);TextLimit(x.SupplierCode,200,"Код постачальника");}TextLimit(comment,2000,"Коментар");var day=expectedDate==null?null:(DateTime?)expectedDate.Value.Date;if(day<DateTime.Today)throw new InvalidOperationException("Очікувана доставка не може бути в минулому.");
            // Edits are allowed only on a Draft whose revision still matches and which has nothing
            // received or rejected. The old lines are all deleted and replaced, so the list sent
            // in is the complete new content of the order.
            using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){var order=ReadOrderSnapshot(c,tx,id);RequireRevision(order,revision);if(order.Status!="Draft"||order.Items.Any(x=>x.ReceivedQuantity!=0||x.RejectedQuantity!=0))throw new InvalidOperationException("Редагувати можна лише чернетку без приймань.");ActiveHeader(c,tx,order);foreach(var x in list)using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT COUNT(*) FROM products WHERE id=@id AND is_active=1;";cmd.Parameters.AddWithValue("@id",x.ProductId);if(Convert.ToInt32(cmd.ExecuteScalar())!=1)throw new InvalidOperationException("Товар неактивний або більше не існує: "+x.InternalCode);}string now=DateTime.UtcNow.ToString("o");using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="DELETE FROM supplier_order_items WHERE supplier_order_id=@id;";cmd.Parameters.AddWithValue("@id",id);cmd.ExecuteNonQuery();}
            // Received and rejected columns are left to their column defaults here.
            foreach(var x in list)using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="INSERT INTO supplier_order_items(supplier_order_id,product_id,ordered_quantity,unit_cost,supplier_code)VALUES(@id,@p,@qty,@cost,@code);";cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@p",x.ProductId);cmd.Parameters.AddWithValue("@qty",D(x.Quantity));cmd.Parameters.AddWithValue("@cost",D(x.UnitCost));cmd.Parameters.AddWithValue("@code",Db(x.SupplierCode));cmd.ExecuteNonQuery();}
            // The header update re-checks Draft status; the audit row it writes changes the
            // order's revision, so the editor must reload before editing again.
            using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE supplier_orders SET expected_date=@date,comment=@comment WHERE id=@id AND status='Draft';";cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@date",expectedDate==null?DBNull.Value:(object)expectedDate.Value.Date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@comment",Db(comment));if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Стан замовлення змінився.");}Audit(c,tx,user.Id,"SUPPLIER_ORDER_DRAFT_EDITED","SupplierOrder",id,order.Number+"; позицій="+list.Count+"; сума="+D(list.Sum(x=>x.Total)),now);tx.Commit();}}
        /// <summary>
        /// Posts goods from a sent order through the purchase-session flow, or records rejections
        /// only. The document date must fall between the year 2000 and today.
        /// </summary>
        public SupplierOrderReceiptResult ReceiveOrder(SupplierOrderReceiptRequest input,User user)
        { PermissionService.Demand(user,"purchases.post","приймати замовлення постачальнику");if(input==null||input.OrderId<=0||input.OperationId==Guid.Empty)throw new InvalidOperationException("Немає ідентифікатора приймання.");TextLimit(input.DocumentNumber,100,"Номер накладної");TextLimit(input.Comment,2000,"Коментар");if(input.DocumentDate.Date>DateTime.Today||input.DocumentDate.Year<2000)throw new InvalidOperationException("Перевірте дату накладної: 2000 рік – сьогодні.");
            // Lines are copied so later changes to the caller's objects cannot alter what is
            // hashed and written. Duplicate item ids are refused, and a cost of 0 is allowed only
            // when nothing is received on that line.
            var rows=(input.Lines??new List<SupplierOrderReceiptLine>()).Select(x=>x==null?null:new SupplierOrderReceiptLine{ItemId=x.ItemId,ProductId=x.ProductId,ReceiveNow=x.ReceiveNow,RejectNow=x.RejectNow,UnitCost=x.UnitCost}).ToList();if(rows.Count==0||rows.Count>10000||rows.Any(x=>x==null)||rows.GroupBy(x=>x.ItemId).Any(g=>g.Count()>1))throw new InvalidOperationException("Перевірте позиції приймання.");foreach(var row in rows){Quantity(row.ReceiveNow,true,"Прийняти");Quantity(row.RejectNow,true,"Відхилити");Cost(row.UnitCost,row.ReceiveNow==0);}
            // Lines with nothing to receive or reject are dropped and the rest are sorted by item
            // id, so the same receipt gives the same hash whatever order the lines came in. Any
            // rejection needs a comment as the reason.
            rows=rows.Where(x=>x.ReceiveNow>0||x.RejectNow>0).OrderBy(x=>x.ItemId).ToList();if(rows.Count==0)throw new InvalidOperationException("Вкажіть хоча б одну кількість для приймання або відхилення.");if(rows.Any(x=>x.RejectNow>0)&&string.IsNullOrWhiteSpace(input.Comment))throw new InvalidOperationException("Укажіть у коментарі причину відхилення кількості.");
            // The hash covers the order, the revision seen by the user, the document date, number,
            // comment and normalised lines; it decides whether a reused operation id is a genuine
            // retry.
            long orderId=input.OrderId;string revision=input.Revision;DateTime date=input.DocumentDate.Date;string document=(input.DocumentNumber??"").Trim();string comment=(input.Comment??"").Trim();string operation=input.OperationId.ToString("N");string hash=Hash(new{orderId,revision,date,document,comment,lines=rows.Select(x=>new{x.ItemId,x.ProductId,x.ReceiveNow,x.RejectNow,x.UnitCost}).ToArray()});
            var result=new SupplierOrderReceiptResult();
            // The callback runs with the connection and transaction PostPreparedSession supplies
            // and returns the session id; result is filled as a side effect. A previous receipt
            // with the same operation id must have the same hash, and its stored session id and
            // status are returned with Repeated set. A stored session id of 0 means a reject-only
            // receipt and skips the session status check.
            new PurchaseRepository().PostPreparedSession(user.Id,(c,tx)=>{using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT details FROM audit_log WHERE action='SUPPLIER_ORDER_RECEIPT' AND entity_type='SupplierOrder' AND entity_id=@id AND details LIKE @prefix ORDER BY id LIMIT 1;";cmd.Parameters.AddWithValue("@id",orderId);cmd.Parameters.AddWithValue("@prefix",operation+"|%");var old=cmd.ExecuteScalar() as string;if(old!=null){var oldParts=old.Split('|');if(oldParts.Length!=4||oldParts[1]!=hash)throw new InvalidOperationException("Цей ідентифікатор приймання вже використаний з іншими даними.");result.SessionId=long.Parse(oldParts[2],CultureInfo.InvariantCulture);result.OrderStatus=oldParts[3];result.Repeated=true;if(result.SessionId>0){cmd.Parameters.Clear();cmd.CommandText="SELECT status FROM purchase_sessions WHERE id=@id;";cmd.Parameters.AddWithValue("@id",result.SessionId);if(cmd.ExecuteScalar() as string!="Posted")throw new InvalidOperationException("Записане приймання має неузгоджену закупівельну сесію. Повтор заблоковано.");}return result.SessionId;}}
            // Revision, active supplier and warehouse, and a receivable status are checked after
            // the retry lookup, so a genuine retry still succeeds once the order is already
            // Closed.
            var order=ReadOrderSnapshot(c,tx,orderId);RequireRevision(order,revision);ActiveHeader(c,tx,order);if(order.Status!="Ordered"&&order.Status!="PartiallyReceived")throw new InvalidOperationException("Приймати можна лише замовлену або частково отриману поставку.");
            // Legacy purchases directly affect stock/cash and cannot be linked safely.
            using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT 1 FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id WHERE ps.status='Posted' AND p.comment=@marker LIMIT 1;";cmd.Parameters.AddWithValue("@marker","Замовлення постачальнику "+order.Number);if(cmd.ExecuteScalar()!=null)throw new InvalidOperationException("Є проведене приймання старої версії без завершеного зв’язку із замовленням. Потрібна перевірка історії; повторна закупівля заблокована.");}
            // Each line must name an item of this order with the same product, and receive plus
            // reject cannot exceed that item's RemainingQuantity.
            foreach(var row in rows){var item=order.Items.SingleOrDefault(x=>x.Id==row.ItemId&&x.ProductId==row.ProductId);if(item==null||row.ReceiveNow+row.RejectNow>item.RemainingQuantity)throw new InvalidOperationException("Прийняти + відхилити не може перевищувати неприйнятий залишок позиції. Оновіть дані.");}
            string now=DateTime.UtcNow.ToString("o");
            var receive=rows.Where(x=>x.ReceiveNow>0).ToList();
            // A purchase draft is created only for lines that receive goods; a receipt that only
            // rejects leaves the session id at 0.
            result.SessionId=receive.Count>0?CreateReceiptDraft(c,tx,order,receive,date,document,comment,operation,user.Id,now):0;
            // Received and rejected totals are cumulative: a line with 4 already received that
            // receives 3 now is stored as 7. Each update must hit exactly one line of this order.
            foreach(var row in rows){using(var cmd=c.CreateCommand()){var item=order.Items.Single(x=>x.Id==row.ItemId);cmd.Transaction=tx;cmd.CommandText="UPDATE supplier_order_items SET received_quantity=@receive,rejected_quantity=@reject WHERE id=@id AND supplier_order_id=@order;";cmd.Parameters.AddWithValue("@receive",D(item.ReceivedQuantity+row.ReceiveNow));cmd.Parameters.AddWithValue("@reject",D(item.RejectedQuantity+row.RejectNow));cmd.Parameters.AddWithValue("@id",row.ItemId);cmd.Parameters.AddWithValue("@order",orderId);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Позиція замовлення змінилася.");}}
            // Status is decided from a fresh snapshot: Closed once every line has no remainder,
            // otherwise PartiallyReceived. closed_at is set only when Closed and cleared
            // otherwise.
            var final=ReadOrderSnapshot(c,tx,orderId);result.OrderStatus=final.Items.All(x=>x.RemainingQuantity==0)?"Closed":"PartiallyReceived";using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE supplier_orders SET status=@state,closed_at=@closed WHERE id=@id;";cmd.Parameters.AddWithValue("@state",result.OrderStatus);cmd.Parameters.AddWithValue("@closed",result.OrderStatus=="Closed"?(object)now:DBNull.Value);cmd.Parameters.AddWithValue("@id",orderId);cmd.ExecuteNonQuery();}
            // The first audit row holds operation|hash|session|status, the exact four-part format
            // the retry lookup splits. The second is a readable summary, and the third links a
            // created purchase session back to the order.
            Audit(c,tx,user.Id,"SUPPLIER_ORDER_RECEIPT","SupplierOrder",orderId,operation+"|"+hash+"|"+result.SessionId+"|"+result.OrderStatus,now);Audit(c,tx,user.Id,"SUPPLIER_ORDER_RECEIVED","SupplierOrder",orderId,order.Number+"; прийнято="+D(rows.Sum(x=>x.ReceiveNow))+"; відхилено="+D(rows.Sum(x=>x.RejectNow))+"; причина="+comment+"; purchase_session="+result.SessionId,now);if(result.SessionId>0)Audit(c,tx,user.Id,"SUPPLIER_ORDER_PURCHASE_LINK","PurchaseSession",result.SessionId,"order="+orderId+"; operation="+operation,now);
            return result.SessionId;});
            return result;
        }
        /// <summary>
        /// Creates a Draft purchase and a Draft purchase session with zero totals, then one draft
        /// item per received line copied from the product row, plus that product's barcodes.
        /// Returns the session id.
        /// </summary>
        private static long CreateReceiptDraft(SqliteConnection c,SqliteTransaction tx,SupplierOrder order,List<SupplierOrderReceiptLine> rows,DateTime date,string document,string comment,string operation,long user,string now)
        { string sessionComment="Замовлення "+order.Number+"; приймання "+operation+". "+comment;long purchaseId,sessionId;using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText=@"INSERT INTO purchases(number,supplier_id,supplier_name,warehouse_id,document_number,document_date,status,total_cost,total_retail,comment,created_by,created_at)
VALUES(@number,@supplier,@name,@warehouse,@document,@date,'Draft',0,0,@comment,@user,@at);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@number","PENDING-"+operation);cmd.Parameters.AddWithValue("@supplier",order.SupplierId);cmd.Parameters.AddWithValue("@name",order.SupplierName);cmd.Parameters.AddWithValue("@warehouse",order.WarehouseId);cmd.Parameters.AddWithValue("@document",Db(document));cmd.Parameters.AddWithValue("@date",date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@comment",sessionComment);cmd.Parameters.AddWithValue("@user",user);cmd.Parameters.AddWithValue("@at",now);purchaseId=Convert.ToInt64(cmd.ExecuteScalar());cmd.Parameters.Clear();cmd.CommandText="UPDATE purchases SET number=@number WHERE id=@id;";cmd.Parameters.AddWithValue("@number","PUR-"+purchaseId.ToString("D6"));cmd.Parameters.AddWithValue("@id",purchaseId);cmd.ExecuteNonQuery();cmd.Parameters.Clear();
                // The session follows the same pattern, PENDING then SES plus the six-digit id,
                // and shares the purchase's comment and document date.
                cmd.CommandText=@"INSERT INTO purchase_sessions(purchase_id,number,session_date,status,total_cost,total_retail,default_markup_percent,comment,created_by,created_at)VALUES(@purchase,@number,@date,'Draft',0,0,0,@comment,@user,@at);SELECT last_insert_rowid();";cmd.Parameters.AddWithValue("@purchase",purchaseId);cmd.Parameters.AddWithValue("@number","PENDING-"+operation);cmd.Parameters.AddWithValue("@date",date.ToString("yyyy-MM-dd"));cmd.Parameters.AddWithValue("@comment",sessionComment);cmd.Parameters.AddWithValue("@user",user);cmd.Parameters.AddWithValue("@at",now);sessionId=Convert.ToInt64(cmd.ExecuteScalar());cmd.Parameters.Clear();cmd.CommandText="UPDATE purchase_sessions SET number=@number WHERE id=@id;";cmd.Parameters.AddWithValue("@number","SES-"+sessionId.ToString("D6"));cmd.Parameters.AddWithValue("@id",sessionId);cmd.ExecuteNonQuery();}
            // The insert-select copies name, codes, category, unit, tax number and current retail
            // price from the product, with markup 0 and retail price unchanged. It inserts nothing
            // for a missing or inactive product, which is turned into an error that rolls back the
            // whole receipt. last_insert_rowid then gives the draft item id for its barcode copy.
            foreach(var row in rows)using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText=@"INSERT INTO purchase_session_draft_items(session_id,product_id,internal_code,sku,product_name,category_id,unit_name,quantity,unit_cost,current_retail_price,markup_percent,retail_price,mini_t400_tax_number,created_at,updated_at)
SELECT @session,id,internal_code,sku,name,category_id,unit_name,@quantity,@cost,retail_price,0,retail_price,mini_t400_tax_number,@at,@at FROM products WHERE id=@product AND is_active=1;";cmd.Parameters.AddWithValue("@session",sessionId);cmd.Parameters.AddWithValue("@product",row.ProductId);cmd.Parameters.AddWithValue("@quantity",D(row.ReceiveNow));cmd.Parameters.AddWithValue("@cost",D(row.UnitCost));cmd.Parameters.AddWithValue("@at",now);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Приймання неактивного чи відсутнього товару заблоковано: "+row.ProductId);cmd.Parameters.Clear();cmd.CommandText="SELECT last_insert_rowid();";long draft=Convert.ToInt64(cmd.ExecuteScalar());cmd.Parameters.Clear();cmd.CommandText="INSERT INTO purchase_session_draft_barcodes(draft_item_id,barcode) SELECT @draft,barcode FROM product_barcodes WHERE product_id=@product;";cmd.Parameters.AddWithValue("@draft",draft);cmd.Parameters.AddWithValue("@product",row.ProductId);cmd.ExecuteNonQuery();}
            // Both new documents are audited in the receipt's transaction before the session id is
            // returned to ReceiveOrder.
            Audit(c,tx,user,"PURCHASE_CREATED","Purchase",purchaseId,"PUR-"+purchaseId.ToString("D6")+"; "+order.SupplierName,now);Audit(c,tx,user,"PURCHASE_SESSION_CREATED","PurchaseSession",sessionId,"SES-"+sessionId.ToString("D6")+"; приймання "+order.Number,now);return sessionId;
        }
    }
}
