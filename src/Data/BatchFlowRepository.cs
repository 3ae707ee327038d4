/*
 * Links stock documents to batch quantities inside the caller's SQLite transaction; only
 * ConfigureCore opens and commits its own. A sale is planned first (PlanSale reads a snapshot and
 * allocates quantities), then applied once its sale items have ids (ApplySale). A return is
 * prepared with BeforeReturn and applied with ApplyReturn. A purchase uses Capture before posting
 * and CreatePurchase after. Each write path changes batch quantities through Change and ends in
 * Finish, which compares the snapshot taken before the writes with a fresh read to decide whether
 * verification survives and to write batch history.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Data
{
    /// <summary>
    /// Automatic batch accounting tied to the documents that move stock. Off by default. When the
    /// batch module and the automation are on, posted purchases create batches from their lines, and
    /// sales of products under FEFO control take their quantity from the nearest known, unexpired
    /// batches (unknown expiry last and only where allowed; expired never). A shortage blocks the
    /// whole receipt. Returns put quantities back into the batches they were sold from. Every
    /// operation ends with Finish, which keeps a verified group verified when the stock change is
    /// fully explained by batch changes.
    /// </summary>
    public static class BatchFlowRepository
    {
        /// <summary>
        /// One batch's share of a sale line. UnitCost is copied from the batch when the sale is
        /// planned and stored with the allocation, so later price changes on the batch do not alter
        /// what Origins reports for this sale.
        /// </summary>
        public sealed class Allocation
        {
            public long BatchId { get; set; }
            public decimal Quantity { get; set; }
            public decimal UnitCost { get; set; }
        }

        /// <summary>
        /// Pairs a sale item with the batches chosen for it. Item.Id must already be set to the
        /// saved sale item row when ApplySale runs.
        /// </summary>
        public sealed class SaleLine
        {
            public SaleItem Item { get; set; }
            public List<Allocation> Allocations { get; set; } = new List<Allocation>();
        }

        /// <summary>
        /// Result of PlanSale. When no sold product is under control, Scope stays null and Lines
        /// stays empty, and ApplySale then returns without writing anything.
        /// </summary>
        public sealed class SalePlan
        {
            public BatchSnapshot Before { get; set; } = new BatchSnapshot();
            public BatchReadScope Scope { get; set; }
            public List<SaleLine> Lines { get; set; } = new List<SaleLine>();
        }

        /// <summary>
        /// Result of BeforeReturn. Scope stays null when none of the returned sale items has batch
        /// allocations, and ApplyReturn then does nothing.
        /// </summary>
        public sealed class ReturnPlan
        {
            public BatchSnapshot Before { get; set; } = new BatchSnapshot();
            public BatchReadScope Scope { get; set; }
        }

        /// <summary>
        /// Sold is taken as given from the caller's net quantity. Cost is a signed sum in which
        /// sale rows add and return rows subtract.
        /// </summary>
        public sealed class Origin
        {
            public decimal Sold { get; set; }
            public decimal Cost { get; set; }
        }

        /// <summary>
        /// Safe to run on every start: each statement is IF NOT EXISTS or INSERT OR IGNORE. The
        /// settings table can hold only the row with id 1, which is seeded with automation off.
        /// Allocation quantities and costs are kept as TEXT and go through the shared D and Dec
        /// helpers. UNIQUE(sale_item_id, batch_id) allows only one allocation row per batch for
        /// each sale line.
        /// </summary>
        internal static void EnsureSchema(SqliteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS batch_flow_settings (
    id INTEGER PRIMARY KEY CHECK(id=1),
    automation_enabled INTEGER NOT NULL DEFAULT 0,
    updated_by INTEGER NULL REFERENCES users(id),
    updated_at TEXT NULL
);
INSERT OR IGNORE INTO batch_flow_settings(id, automation_enabled) VALUES(1, 0);
CREATE TABLE IF NOT EXISTS batch_flow_rules (
    product_id INTEGER NOT NULL REFERENCES products(id) ON DELETE CASCADE,
    warehouse_id INTEGER NOT NULL REFERENCES warehouses(id),
    flow_controlled INTEGER NOT NULL DEFAULT 0,
    allow_unknown INTEGER NOT NULL DEFAULT 0,
    updated_by INTEGER NULL REFERENCES users(id),
    updated_at TEXT NOT NULL,
    PRIMARY KEY(product_id, warehouse_id)
);
CREATE TABLE IF NOT EXISTS batch_sale_allocations (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_item_id INTEGER NOT NULL REFERENCES sale_items(id),
    batch_id INTEGER NOT NULL REFERENCES inventory_batches(id),
    quantity TEXT NOT NULL,
    unit_cost TEXT NOT NULL,
    created_at TEXT NOT NULL,
    UNIQUE(sale_item_id, batch_id)
);
CREATE TABLE IF NOT EXISTS batch_return_allocations (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    return_item_id INTEGER NOT NULL REFERENCES sale_return_items(id),
    sale_allocation_id INTEGER NOT NULL REFERENCES batch_sale_allocations(id),
    batch_id INTEGER NOT NULL REFERENCES inventory_batches(id),
    quantity TEXT NOT NULL,
    created_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_batch_sale_allocations_batch ON batch_sale_allocations(batch_id);
CREATE INDEX IF NOT EXISTS ix_batch_sale_allocations_item ON batch_sale_allocations(sale_item_id);
CREATE INDEX IF NOT EXISTS ix_batch_return_allocations_batch ON batch_return_allocations(batch_id);
CREATE INDEX IF NOT EXISTS ix_batch_return_allocations_sale ON batch_return_allocations(sale_allocation_id);";
                command.ExecuteNonQuery();
            }
        }

        // ── settings ──────────────────────────────────────────────────────

        /// <summary>
        /// The stored automation switch, whatever the module state.
        /// </summary>
        internal static bool AutomationSetting(SqliteConnection connection, SqliteTransaction tx)
        {
            // A database without the settings table counts as switched off. COALESCE over MAX
            // gives 0 when the row is absent, so the comparison with 1 never fails on a missing
            // row.
            if (!BatchExpiryRepository.TableExists(connection, tx, "batch_flow_settings")) return false;
            return BatchExpiryRepository.Scalar(connection, tx, "SELECT COALESCE(MAX(automation_enabled),0) FROM batch_flow_settings WHERE id=1") == 1;
        }

        /// <summary>
        /// Automation acts only while both the batch module and the switch are on.
        /// </summary>
        internal static bool IsActive(SqliteConnection connection, SqliteTransaction tx)
        {
            // The module check comes first, so the database is not queried at all while the batch
            // module is off.
            return ModuleRuntime.IsEnabled("batch-expiry") && AutomationSetting(connection, tx);
        }

        /// <summary>
        /// Null when the ticked rule equals the group's stored rule (nothing to change for the
        /// product); otherwise the group itself, whose revision then guards the change.
        /// </summary>
        public static BatchGroup RuleChanges(BatchGroup group, bool control, bool allowUnknown)
        {
            if (group == null) return null;
            // Example: a group stored with control on and unknown expiry off, given (true, false),
            // returns null. Given (true, true), it returns the group.
            return group.FlowControlled == control && group.AllowUnknown == allowUnknown ? null : group;
        }

        /// <summary>
        /// Skips the check on the global switch. When a group is passed, its revision is still
        /// compared with the stored one.
        /// </summary>
        public static void Configure(User actor, bool automationEnabled, BatchGroup group, bool control, bool allowUnknown, string reason)
        {
            ConfigureCore(actor, automationEnabled, group, control, allowUnknown, reason, null);
        }

        /// <summary>
        /// As Configure, and refused when the switch changed since the snapshot the caller saw.
        /// </summary>
        public static void ConfigureSnapshot(User actor, bool automationEnabled, BatchGroup group, bool control, bool allowUnknown, string reason, bool snapshotAutomationEnabled)
        {
            ConfigureCore(actor, automationEnabled, group, control, allowUnknown, reason, snapshotAutomationEnabled);
        }

        /// <summary>
        /// A null expectedAutomation turns off the switch comparison. Every check and write shares
        /// one write transaction, so an exception before Commit leaves the switch, the rule and the
        /// audit all unwritten.
        /// </summary>
        private static void ConfigureCore(User actor, bool automationEnabled, BatchGroup group, bool control, bool allowUnknown, string reason, bool? expectedAutomation)
        {
            // Permission is demanded before any connection is opened.
            PermissionService.Demand(actor, "inventory.count", "налаштовувати автооблік партій");
            var text = BatchExpiryRepository.Reason(reason);
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                var current = AutomationSetting(connection, tx);
                if (expectedAutomation.HasValue && expectedAutomation.Value != current)
                    throw new InvalidOperationException("Загальний перемикач автообліку вже змінено. Оновіть реєстр і повторіть.");
                var now = DateTime.UtcNow.ToString("o");
                string productText = "правила товарів не змінено";
                if (group != null)
                {
                    // Re-reads only this product in this warehouse. A missing group or a different
                    // revision means something changed since the caller loaded the group, and the
                    // save is refused.
                    var fresh = BatchExpiryRepository.Read(connection, tx, CancellationToken.None, new BatchReadScope(group.WarehouseId, new[] { group.ProductId })).Groups.SingleOrDefault();
                    if (fresh == null || fresh.Revision != group.Revision)
                        throw new InvalidOperationException("Партії товару змінилися. Оновіть реєстр і повторіть.");
                    // This check applies only when control goes from off to on. The group must be
                    // reconciled and its batches must cover the whole stock, so that FEFO never
                    // meets units that belong to no batch. Turning control off, or keeping it on,
                    // skips the check.
                    if (control && !fresh.FlowControlled && (!fresh.IsReconciled || fresh.Registered != fresh.Stock))
                        throw new InvalidOperationException("Перед увімкненням контролю потрібна актуальна звірка та повний розподіл залишку за партіями.");
                    // Upsert keyed on the (product_id, warehouse_id) primary key, so each product
                    // has one rule per warehouse.
                    BatchExpiryRepository.Exec(connection, tx, @"
INSERT INTO batch_flow_rules(product_id,warehouse_id,flow_controlled,allow_unknown,updated_by,updated_at) VALUES(@p,@w,@c,@u,@by,@now)
ON CONFLICT(product_id,warehouse_id) DO UPDATE SET flow_controlled=excluded.flow_controlled,allow_unknown=excluded.allow_unknown,updated_by=excluded.updated_by,updated_at=excluded.updated_at",
                        "@p", group.ProductId, "@w", group.WarehouseId, "@c", control ? 1 : 0, "@u", allowUnknown ? 1 : 0, "@by", actor.Id, "@now", now);
                    // Built from the fresh read rather than the caller's group, so the audit names
                    // the values as they are now stored.
                    productText = fresh.InternalCode + " " + fresh.ProductName + " · " + fresh.WarehouseName + ": FEFO " + (control ? "ON" : "OFF") + ", невідомий термін " + (allowUnknown ? "дозволено" : "заборонено");
                }
                // The switch row is written on every save, even when unchanged, which stamps
                // updated_by and updated_at each time.
                BatchExpiryRepository.Exec(connection, tx, "UPDATE batch_flow_settings SET automation_enabled=@e,updated_by=@by,updated_at=@now WHERE id=1",
                    "@e", automationEnabled ? 1 : 0, "@by", actor.Id, "@now", now);
                // With no group, the audit entity id is 0.
                BatchExpiryRepository.Audit(connection, tx, actor.Id, "BATCH_FLOW_SETTINGS", "BatchFlow", group?.ProductId ?? 0,
                    "автооблік " + (automationEnabled ? "ON" : "OFF") + "; " + productText + "; " + text, now);
                tx.Commit();
            }
        }

        // ── sales ─────────────────────────────────────────────────────────

        /// <summary>
        /// Plans the batches for the controlled goods of a sale before anything is written. Throws
        /// when a controlled product or its warehouse is inactive, its batches are not reconciled,
        /// or the usable quantity is short. Goods without control are left out.
        /// </summary>
        public static SalePlan PlanSale(SqliteConnection connection, SqliteTransaction tx, IEnumerable<SaleItem> items, long warehouseId)
        {
            var plan = new SalePlan();
            // Null lines, services and lines with zero or negative quantity are dropped before any
            // lookup.
            var goods = (items ?? Enumerable.Empty<SaleItem>()).Where(x => x != null && !x.IsService && x.Quantity > 0).ToList();
            // An empty plan has a null Scope, which ApplySale treats as nothing to do.
            if (goods.Count == 0 || !IsActive(connection, tx)) return plan;
            var controlled = new HashSet<long>();
            // One COUNT query for each distinct product. Only an explicit rule with
            // flow_controlled=1 in this warehouse puts a product under control.
            foreach (var productId in goods.Select(x => x.ProductId).Distinct())
                if (BatchExpiryRepository.Scalar(connection, tx, "SELECT COUNT(*) FROM batch_flow_rules WHERE product_id=@p AND warehouse_id=@w AND flow_controlled=1", "@p", productId, "@w", warehouseId) > 0)
                    controlled.Add(productId);
            if (controlled.Count == 0) return plan;

            // Scope limits the snapshot to this warehouse and its controlled products. Finish
            // later reads again with the same scope.
            plan.Scope = new BatchReadScope(warehouseId, controlled);
            plan.Before = BatchExpiryRepository.Read(connection, tx, CancellationToken.None, plan.Scope);
            // Shared across all lines of the receipt. Example: one batch holds 5, line A asks for
            // 3 and line B for 4. A takes 3 and leaves 2, so B takes those 2 and needs 2 more from
            // the next batch.
            var left = new Dictionary<long, decimal>();
            // Local date. A batch whose expiry equals today still counts as usable, because the
            // comparison in Allocate is >=.
            var today = DateTime.Today;
            foreach (var item in goods.Where(x => controlled.Contains(x.ProductId)))
            {
                // SingleOrDefault throws if the snapshot holds more than one group for the same
                // product and warehouse.
                var group = plan.Before.Groups.SingleOrDefault(x => x.ProductId == item.ProductId && x.WarehouseId == warehouseId);
                if (group == null) throw new InvalidOperationException("Товар під контролем партій не знайдено.");
                if (!group.ProductActive) throw new InvalidOperationException(group.ProductName + ": товар неактивний. Оновіть чек.");
                if (!group.WarehouseActive) throw new InvalidOperationException(group.WarehouseName + ": склад неактивний.");
                // A controlled product can be sold only while its batches are reconciled, whatever
                // its stock.
                if (!group.IsReconciled) throw new InvalidOperationException(group.ProductName + ": партії не звірено зі складом. Продаж заблоковано до звірки.");
                var line = new SaleLine { Item = item };
                // Allocate throws on a shortage, so one short line aborts the whole plan before
                // anything is written.
                line.Allocations.AddRange(Allocate(group, item.Quantity, today, left));
                plan.Lines.Add(line);
            }
            return plan;
        }

        /// <summary>
        /// FEFO: unexpired batches with a known expiry, earliest first (ties by id), then batches of
        /// unknown expiry when the group allows them. Expired batches and batches without a valid
        /// source are never used. `left` carries what earlier lines of the same receipt took.
        /// </summary>
        internal static List<Allocation> Allocate(BatchGroup group, decimal quantity, DateTime today, Dictionary<long, decimal> left)
        {
            // Batches with a known expiry come first, ordered by expiry date. Batch id breaks
            // ties, so the same data always yields the same order.
            var usable = group.Active.Where(x => x.Quantity > 0 && x.SourceValid && x.ExpiryDate.HasValue && x.ExpiryDate.Value.Date >= today.Date)
                .OrderBy(x => x.ExpiryDate.Value).ThenBy(x => x.Id).ToList();
            // Unknown-expiry batches are added after all dated ones, so they are used only once
            // the dated batches run out. Expired batches are never added.
            if (group.AllowUnknown) usable.AddRange(group.Active.Where(x => x.Quantity > 0 && x.SourceValid && !x.ExpiryDate.HasValue).OrderBy(x => x.Id));
            var result = new List<Allocation>();
            var need = quantity;
            foreach (var entry in usable)
            {
                // Stops as soon as the line is covered, so later batches get no allocation of
                // zero.
                if (need <= 0) break;
                decimal available;
                // The first time a batch is met in this receipt, its stored quantity is used.
                // After that, the remainder recorded in left is used.
                if (!left.TryGetValue(entry.Id, out available)) available = entry.Quantity;
                if (available <= 0) continue;
                var take = Math.Min(available, need);
                // Records what this batch still has for later lines of the same receipt, even when
                // that is zero.
                left[entry.Id] = available - take;
                need -= take;
                result.Add(new Allocation { BatchId = entry.Id, Quantity = take, UnitCost = entry.UnitCost });
            }
            // Example: 10 are needed and the usable batches hold 4 and 3. Both are allocated, 3
            // remain needed, and the message reports 10 needed and 7 available.
            if (need > 0)
                throw new InvalidOperationException(group.ProductName + ": недостатньо придатних партій. Потрібно " + quantity.ToString("0.###") +
                    ", доступно " + (quantity - need).ToString("0.###") + ". Чек не проведено.");
            return result;
        }

        /// <summary>
        /// Must run after the sale items are inserted, because allocations reference their ids.
        /// Each allocation row is written before its batch is decremented. Change refuses a
        /// negative result, so a batch drained after planning aborts the transaction.
        /// </summary>
        public static void ApplySale(SqliteConnection connection, SqliteTransaction tx, SalePlan plan, long saleId, long userId, string now)
        {
            if (plan == null || plan.Lines.Count == 0) return;
            var changed = new HashSet<long>();
            foreach (var line in plan.Lines)
            {
                // An item without an id has not been saved yet, and its allocation rows could not
                // point to it.
                if (line.Item.Id <= 0) throw new InvalidOperationException("Рядок продажу ще не записано.");
                foreach (var a in line.Allocations)
                {
                    BatchExpiryRepository.Exec(connection, tx, "INSERT INTO batch_sale_allocations(sale_item_id,batch_id,quantity,unit_cost,created_at) VALUES(@i,@b,@q,@c,@now)",
                        "@i", line.Item.Id, "@b", a.BatchId, "@q", BatchExpiryRepository.D(a.Quantity), "@c", BatchExpiryRepository.D(a.UnitCost), "@now", now);
                    Change(connection, tx, a.BatchId, -a.Quantity, now);
                    changed.Add(a.BatchId);
                }
            }
            // The receipt number becomes the history reason. plan.Before is the snapshot from
            // planning, so Finish can compare the stock change against it.
            Finish(connection, tx, plan.Before, changed, "Продаж", "Продаж #" + saleId.ToString(CultureInfo.InvariantCulture), userId, now, plan.Scope);
        }

        /// <summary>
        /// Net quantity sold from each batch (sales less returns); a scope limits it to its batches.
        /// </summary>
        public static Dictionary<long, decimal> SoldByBatch(SqliteConnection connection, SqliteTransaction tx, BatchReadScope scope)
        {
            var result = new Dictionary<long, decimal>();
            // The same scope filter is appended to both halves of the UNION. With no scope it is
            // empty and every batch is counted.
            var where = scope == null ? string.Empty : scope.Where("b.");
            using (var command = BatchExpiryRepository.Command(connection, tx, @"
SELECT a.batch_id, a.quantity, 1 FROM batch_sale_allocations a JOIN inventory_batches b ON b.id=a.batch_id" + where + @"
UNION ALL
SELECT r.batch_id, r.quantity, -1 FROM batch_return_allocations r JOIN inventory_batches b ON b.id=r.batch_id" + where))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var id = reader.GetInt64(0);
                    decimal old;
                    // The third column is +1 for sales and -1 for returns. Example: 5 sold and 2
                    // returned from a batch gives 3.
                    result[id] = (result.TryGetValue(id, out old) ? old : 0m) + reader.GetInt64(2) * BatchExpiryRepository.Dec(reader.GetValue(1));
                }
            return result;
        }

        /// <summary>
        /// For each batch in `sold`: the net quantity and its cost at the batch prices recorded when
        /// it was sold (returns credited at the price of the sale they reverse).
        /// </summary>
        public static Dictionary<long, Origin> Origins(SqliteConnection connection, SqliteTransaction tx, Dictionary<long, decimal> sold, BatchReadScope scope)
        {
            var result = new Dictionary<long, Origin>();
            if (sold == null || sold.Count == 0) return result;
            // With no scope the filter is a condition that is always true, so every batch is read.
            var where = scope == null ? " WHERE 1=1" : scope.Where("b.");
            using (var command = BatchExpiryRepository.Command(connection, tx, @"
SELECT a.batch_id, a.quantity, a.unit_cost, 1 FROM batch_sale_allocations a JOIN inventory_batches b ON b.id=a.batch_id" + where + @"
UNION ALL
SELECT r.batch_id, r.quantity, a.unit_cost, -1 FROM batch_return_allocations r JOIN batch_sale_allocations a ON a.id=r.sale_allocation_id
JOIN inventory_batches b ON b.id=r.batch_id" + where))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var id = reader.GetInt64(0);
                    // Batches absent from sold are skipped, so the result has at most the keys of
                    // sold.
                    if (!sold.ContainsKey(id)) continue;
                    Origin origin;
                    // Sold is copied from the caller's dictionary on the first row for the batch,
                    // not recomputed from the rows read here.
                    if (!result.TryGetValue(id, out origin)) result[id] = origin = new Origin { Sold = sold[id] };
                    // Each row's cost is rounded to 2 places, away from zero, before it is summed.
                    // Returns use the unit cost of the sale allocation they reverse, through the
                    // join. Example: 3 sold at 12.345 gives 37.035, which rounds to 37.04. One
                    // returned gives −12.35. Net cost 24.69.
                    origin.Cost += reader.GetInt64(3) * Math.Round(BatchExpiryRepository.Dec(reader.GetValue(1)) * BatchExpiryRepository.Dec(reader.GetValue(2)), 2, MidpointRounding.AwayFromZero);
                }
            return result;
        }

        // ── returns ───────────────────────────────────────────────────────

        public static ReturnPlan BeforeReturn(SqliteConnection connection, SqliteTransaction tx, IEnumerable<SaleReturnItem> items)
        {
            var plan = new ReturnPlan();
            // Lines without a linked sale item are ignored. Duplicates are removed before the id
            // list is built.
            var saleItemIds = (items ?? Enumerable.Empty<SaleReturnItem>()).Where(x => x != null && x.SaleItemId > 0).Select(x => x.SaleItemId).Distinct().ToList();
            if (saleItemIds.Count == 0) return plan;
            long? warehouse = null;
            var products = new HashSet<long>();
            // The ids travel as a single JSON array parameter that json_each expands, so the
            // statement text does not depend on how many ids there are.
            using (var command = BatchExpiryRepository.Command(connection, tx,
                "SELECT DISTINCT b.warehouse_id, b.product_id FROM batch_sale_allocations a JOIN inventory_batches b ON b.id=a.batch_id WHERE a.sale_item_id IN (SELECT CAST(value AS INTEGER) FROM json_each(@ids))",
                "@ids", "[" + string.Join(",", saleItemIds) + "]"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    // All allocations behind one return must lie in one warehouse, because the
                    // plan can carry only a single scope.
                    if (warehouse.HasValue && warehouse.Value != reader.GetInt64(0)) throw new InvalidOperationException("Партії продажу належать різним складам.");
                    warehouse = reader.GetInt64(0);
                    products.Add(reader.GetInt64(1));
                }
            // No allocation found means the sold goods were not batch-tracked, and the plan stays
            // empty.
            if (!warehouse.HasValue) return plan;
            plan.Scope = new BatchReadScope(warehouse.Value, products);
            plan.Before = BatchExpiryRepository.Read(connection, tx, CancellationToken.None, plan.Scope);
            return plan;
        }

        /// <summary>
        /// Puts returned quantities back into the batches the sale line took them from, newest
        /// allocation first, never more than was sold from a batch and not yet returned.
        /// </summary>
        public static void ApplyReturn(SqliteConnection connection, SqliteTransaction tx, ReturnPlan plan, IEnumerable<SaleReturnItem> items, long returnId, long userId, string now)
        {
            // Needs the scope from BeforeReturn. Without one, no batch is touched and no history
            // is written.
            if (plan == null || plan.Scope == null) return;
            var changed = new HashSet<long>();
            foreach (var item in (items ?? Enumerable.Empty<SaleReturnItem>()).Where(x => x != null && x.SaleItemId > 0 && x.Quantity > 0))
            {
                if (item.Id <= 0) throw new InvalidOperationException("Рядок повернення ще не записано.");
                // Holds the allocation id, the batch id, and the quantity still open for return.
                var open = new List<Tuple<long, long, decimal>>();
                // The subquery sums what each allocation has already taken back. ORDER BY id DESC
                // puts the newest allocation first.
                using (var command = BatchExpiryRepository.Command(connection, tx, @"
SELECT a.id, a.batch_id, a.quantity, COALESCE((SELECT TOTAL(CAST(r.quantity AS REAL)) FROM batch_return_allocations r WHERE r.sale_allocation_id=a.id),0)
FROM batch_sale_allocations a WHERE a.sale_item_id=@i ORDER BY a.id DESC", "@i", item.SaleItemId))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // TOTAL returns a floating value. Rounding to 3 places removes
                        // floating-point noise before it is subtracted from the decimal sold
                        // quantity.
                        var returned = Math.Round(Convert.ToDecimal(reader.GetDouble(3)), 3, MidpointRounding.AwayFromZero);
                        var rest = BatchExpiryRepository.Dec(reader.GetValue(2)) - returned;
                        // Allocations already fully returned are dropped.
                        if (rest > 0) open.Add(Tuple.Create(reader.GetInt64(0), reader.GetInt64(1), rest));
                    }
                // Example: a line took 2 from batch A (allocation 10), then 3 from batch B
                // (allocation 11). Returning 4 gives 3 back to B first, then 1 to A. Any quantity
                // beyond what remains open is not placed in any batch, and no error is raised.
                var need = item.Quantity;
                foreach (var a in open)
                {
                    if (need <= 0) break;
                    var back = Math.Min(need, a.Item3);
                    BatchExpiryRepository.Exec(connection, tx, "INSERT INTO batch_return_allocations(return_item_id,sale_allocation_id,batch_id,quantity,created_at) VALUES(@r,@a,@b,@q,@now)",
                        "@r", item.Id, "@a", a.Item1, "@b", a.Item2, "@q", BatchExpiryRepository.D(back), "@now", now);
                    // A positive delta, so the non-negative check in Change cannot trip here.
                    Change(connection, tx, a.Item2, back, now);
                    // Clears the archived flag on the batch's control row, since the batch holds
                    // stock again.
                    BatchExpiryRepository.Exec(connection, tx, "UPDATE inventory_batch_control SET archived=0 WHERE batch_id=@b", "@b", a.Item2);
                    changed.Add(a.Item2);
                    need -= back;
                }
            }
            // Finish runs only when at least one batch received quantity back.
            if (changed.Count > 0)
                Finish(connection, tx, plan.Before, changed, "Повернення", "Повернення #" + returnId.ToString(CultureInfo.InvariantCulture), userId, now, plan.Scope);
        }

        // ── purchases ─────────────────────────────────────────────────────

        /// <summary>
        /// The state before a purchase is posted. Empty (automation off) when the automation does
        /// not act, so CreatePurchase then does nothing.
        /// </summary>
        public static BatchSnapshot Capture(SqliteConnection connection, SqliteTransaction tx)
        {
            // The empty snapshot carries AutomationEnabled=false, which CreatePurchase checks
            // first.
            if (!IsActive(connection, tx)) return new BatchSnapshot { AutomationEnabled = false, LoadedLocal = DateTime.Now };
            // Reads every group (null scope), because the purchase's warehouses and products are
            // not known at this point.
            return BatchExpiryRepository.Read(connection, tx, CancellationToken.None, null);
        }

        /// <summary>
        /// One batch per posted goods line of the session: the session number as batch number,
        /// expiry unknown until checked, the line's cost and the purchase's supplier.
        /// </summary>
        public static void CreatePurchase(SqliteConnection connection, SqliteTransaction tx, BatchSnapshot before, long sessionId, long userId, string now)
        {
            // Both checks must pass. The snapshot flag reflects the moment of Capture, and
            // IsActive the moment of posting, so automation switched off in between stops
            // creation.
            if (before == null || !before.AutomationEnabled || !IsActive(connection, tx)) return;
            // Holds the purchase item id, product, quantity, unit cost, supplier (may be null),
            // session number and warehouse.
            var lines = new List<Tuple<long, long, decimal, decimal, long?, string, long>>();
            // The inner join on products with item_kind 'Goods' leaves out services. ORDER BY
            // pi.id gives batches ids in line order.
            using (var command = BatchExpiryRepository.Command(connection, tx, @"
SELECT pi.id, pi.product_id, pi.quantity, pi.unit_cost, pu.supplier_id, ps.number, pu.warehouse_id
FROM purchase_items pi
JOIN purchase_sessions ps ON ps.id=pi.session_id
JOIN purchases pu ON pu.id=pi.purchase_id
JOIN products p ON p.id=pi.product_id AND p.item_kind='Goods'
WHERE pi.session_id=@s ORDER BY pi.id", "@s", sessionId))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var quantity = BatchExpiryRepository.Dec(reader.GetValue(2));
                    // Lines with zero or negative quantity create no batch.
                    if (quantity <= 0) continue;
                    lines.Add(Tuple.Create(reader.GetInt64(0), reader.GetInt64(1), quantity, BatchExpiryRepository.Dec(reader.GetValue(3)),
                        reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4), reader.GetString(5), reader.GetInt64(6)));
                }
            if (lines.Count == 0) return;
            var created = new HashSet<long>();
            foreach (var line in lines)
            {
                long id;
                // The empty expiry_date marks the expiry as unknown. last_insert_rowid, in the
                // same command, returns the new batch id.
                using (var insert = BatchExpiryRepository.Command(connection, tx, @"
INSERT INTO inventory_batches(product_id,warehouse_id,batch_number,expiry_date,quantity,unit_cost,supplier_id,purchase_session_id,comment,created_by,created_at,updated_at)
VALUES(@p,@w,@n,'',@q,@c,@s,@ps,'',@u,@now,@now); SELECT last_insert_rowid();",
                    "@p", line.Item2, "@w", line.Item7, "@n", line.Item6, "@q", BatchExpiryRepository.D(line.Item3), "@c", BatchExpiryRepository.D(line.Item4),
                    "@s", line.Item5, "@ps", sessionId, "@u", userId, "@now", now))
                    id = Convert.ToInt64(insert.ExecuteScalar());
                // legacy=0 and the purchase item id tie the control row to the line that created
                // the batch.
                BatchExpiryRepository.Exec(connection, tx, "INSERT INTO inventory_batch_control(batch_id,legacy,purchase_item_id) VALUES(@b,0,@i)", "@b", id, "@i", line.Item1);
                created.Add(id);
            }
            // Finish runs once for each warehouse, with a scope of that warehouse and its
            // purchased products. The session number of the warehouse's first line serves as the
            // reason.
            foreach (var warehouse in lines.GroupBy(x => x.Item7))
                Finish(connection, tx, before, created, "Створено з приходу", warehouse.First().Item6, userId, now,
                    new BatchReadScope(warehouse.Key, warehouse.Select(x => x.Item2)));
        }

        /// <summary>
        /// Unposting a purchase is refused once any batch it created has been sold, written off or
        /// moved: those documents rest on the batch's origin.
        /// </summary>
        public static void DemandUnpostSafe(SqliteConnection connection, SqliteTransaction tx, long sessionId)
        {
            // Without the sale allocations table there is no batch usage to check, and unposting
            // proceeds.
            if (!BatchExpiryRepository.TableExists(connection, tx, "batch_sale_allocations")) return;
            // Counts batches from this session that appear in sale, write-off or transfer
            // allocations. Any count above zero blocks unposting.
            var used = BatchExpiryRepository.Scalar(connection, tx, @"
SELECT COUNT(*) FROM inventory_batches b WHERE b.purchase_session_id=@s AND (
    EXISTS (SELECT 1 FROM batch_sale_allocations a WHERE a.batch_id=b.id)
    OR EXISTS (SELECT 1 FROM batch_writeoff_allocations w WHERE w.batch_id=b.id)
    OR EXISTS (SELECT 1 FROM batch_transfer_allocations t WHERE t.source_batch_id=b.id))", "@s", sessionId);
            // Network transfers are checked only when nothing else was found and their table
            // exists.
            if (used == 0 && BatchExpiryRepository.TableExists(connection, tx, "network_transfer_batches"))
                used = BatchExpiryRepository.Scalar(connection, tx, "SELECT COUNT(*) FROM network_transfer_batches n JOIN inventory_batches b ON b.id=n.source_batch_id WHERE b.purchase_session_id=@s", "@s", sessionId);
            if (used > 0)
                throw new InvalidOperationException("Партії цієї закупівлі вже продано, списано або переміщено. Повернення в чернетку заблоковано.");
        }

        // ── primitives ────────────────────────────────────────────────────

        /// <summary>
        /// Adds delta to a batch's quantity; the result may not be negative.
        /// </summary>
        public static void Change(SqliteConnection connection, SqliteTransaction tx, long batchId, decimal delta, string now)
        {
            // Reads the current quantity inside the same transaction, so the check and the update
            // see the same value.
            decimal current;
            using (var command = BatchExpiryRepository.Command(connection, tx, "SELECT quantity FROM inventory_batches WHERE id=@id", "@id", batchId))
            {
                var value = command.ExecuteScalar();
                // ExecuteScalar returns null when no row matches the id.
                if (value == null) throw new InvalidOperationException("Партію не знайдено.");
                current = BatchExpiryRepository.Dec(value);
            }
            var next = current + delta;
            // Example: 2 in the batch with delta −3 gives −1 and throws, which rolls back the
            // caller's transaction.
            if (next < 0) throw new InvalidOperationException("У партії залишилось " + current.ToString("0.###") + ". Кількість не може стати від'ємною.");
            BatchExpiryRepository.Exec(connection, tx, "UPDATE inventory_batches SET quantity=@q,updated_at=@now WHERE id=@id", "@q", BatchExpiryRepository.D(next), "@now", now, "@id", batchId);
            // Each quantity change increases the control row's revision counter.
            BatchExpiryRepository.Exec(connection, tx, "UPDATE inventory_batch_control SET revision=revision+1 WHERE batch_id=@id", "@id", batchId);
        }

        /// <summary>
        /// Passes straight through to BatchExpiryRepository.Exec with the same connection and
        /// transaction.
        /// </summary>
        public static int Exec(SqliteConnection connection, SqliteTransaction tx, string sql, params object[] args)
        {
            return BatchExpiryRepository.Exec(connection, tx, sql, args);
        }

        /// <summary>
        /// Ends a batch operation: records history for every changed batch, and keeps each group that
        /// was verified before verified against its new stock revision when the stock moved exactly
        /// as much as its batches (the unassigned remainder is unchanged) and it is still consistent.
        /// Any other stock movement leaves the group needing a new physical check.
        /// </summary>
        public static void Finish(SqliteConnection connection, SqliteTransaction tx, BatchSnapshot before, IEnumerable<long> changed, string action, string reason, long user, string now, BatchReadScope scope)
        {
            // Uses the same scope as the before snapshot, so each group can be compared like with
            // like.
            var after = BatchExpiryRepository.Read(connection, tx, CancellationToken.None, scope);
            // Keyed by product and warehouse. ToDictionary throws if the snapshot holds a key
            // twice.
            var previous = (before ?? new BatchSnapshot()).Groups.ToDictionary(x => BatchExpiryRepository.Key(x.ProductId, x.WarehouseId));
            foreach (var group in after.Groups)
            {
                BatchGroup old;
                // Groups that did not exist before, such as a product's first purchase, stay
                // unverified.
                if (!previous.TryGetValue(BatchExpiryRepository.Key(group.ProductId, group.WarehouseId), out old)) continue;
                if (!KeepsVerification(old, group)) continue;
                foreach (var entry in group.Active)
                    BatchExpiryRepository.Exec(connection, tx, "UPDATE inventory_batch_control SET verified_revision=@r WHERE batch_id=@id", "@r", group.StockRevision, "@id", entry.Id);
            }
            // History is written for each changed batch once per call, whether or not verification
            // was kept.
            foreach (var id in (changed ?? Enumerable.Empty<long>()).Distinct())
                BatchExpiryRepository.History(connection, tx, id, action, reason, user, now, null);
        }

        /// <summary>
        /// True when the group was reconciled before, is consistent now and its unassigned remainder
        /// (stock minus batches) did not change: 10 in stock with 10 in batches, selling 3 from a
        /// batch gives 7 and 7.
        /// </summary>
        public static bool KeepsVerification(BatchGroup before, BatchGroup after)
        {
            // A group that was not reconciled before cannot become verified here.
            if (before == null || after == null || !before.IsReconciled) return false;
            // Negative stock, or batches holding more than the stock, ends verification.
            if (after.Stock < 0 || after.Registered > after.Stock) return false;
            // One positive batch with an invalid source is enough to end verification.
            if (after.Active.Any(x => x.Quantity > 0 && !x.SourceValid)) return false;
            // Purchase example: stock 10 and batches 10, then a new batch of 5 makes both 15. The
            // unassigned remainder stays 0, so verification is kept.
            return after.Stock - after.Registered == before.Stock - before.Registered;
        }
    }
}
