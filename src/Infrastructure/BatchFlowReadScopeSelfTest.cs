/*
 * Runs end-to-end checks of scoped batch reads on real repositories, and refuses to start outside
 * an automated test context. Run seeds products, a second warehouse, stock movements, batches and
 * a posted purchase, then reconciles two products and compares scoped reads with full reads. It
 * then posts a mixed sale and a partial return, and shows that rejected operations leave the
 * ledgers unchanged by comparing Fingerprint strings. Every assertion goes through Check, which
 * counts it and throws on failure, so the first failed check ends the run. The finally block
 * restores the module flag, the automation setting and warehouse 1's active state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    // Ізольовані e2e-перевірки області читання партій у тимчасовій базі
    // з реальними репозиторіями.
    internal static class BatchFlowReadScopeSelfTest
    {
        /// <summary>
        /// Reset to 0 at the start of Run. After a failure it holds the checks done so far,
        /// including the one that failed.
        /// </summary>
        public static int Checks { get; private set; }

        public static void Run()
        {
            // Run inserts rows and flips global settings, so it is allowed only when Database
            // reports an automated test context.
            if (!Database.IsAutomatedTestContext)
                throw new InvalidOperationException("Only isolated batch scope QA.");
            Checks = 0;
            var root = new UserRepository().GetById(1);
            var batches = new BatchExpiryRepository();
            // The original module flag and automation setting are captured so the finally block
            // can put them back.
            bool originalGlobal = ModuleRuntime.Current.BatchExpiry;
            bool originalAutomationEnabled = batches.Load(root).AutomationEnabled;
            ModuleRuntime.Current.BatchExpiry = true;
            try
            {
                // Same call shape the finally block uses to restore automation: automation on,
                // with no product rule passed.
                BatchFlowRepository.Configure(root, true, null, false, false, "Ізольований QA читання партій");
                long manual = Product("98953");
                long supplied = Product("98954");
                long ordinary = Product("98955");
                // A second warehouse exists only to prove that a sale from warehouse 1 leaves its
                // batch of the manual product alone.
                long secondWarehouse = Insert(
                    "INSERT INTO warehouses(store_id,name,is_active,created_at) " +
                    "VALUES(1,'QA scope',1,'2026-01-01'); SELECT last_insert_rowid();");
                // The manual product gets 4 units in warehouse 1 and 3 in the second warehouse,
                // and the ordinary product gets 5. The supplied product gets no direct movement;
                // its stock comes from the purchase.
                Stock(manual, 1, 4m); Stock(manual, secondWarehouse, 3m); Stock(ordinary, 1, 5m);
                AddBatch(batches, root, manual, 1, 4m);
                AddBatch(batches, root, manual, secondWarehouse, 3m);
                var purchases = new PurchaseRepository();
                long purchaseId = purchases.CreatePurchase(
                    new Purchase
                    {
                        WarehouseId = 1,
                        SupplierName = "Scope QA",
                        DocumentDate = DateTime.Today
                    }, root.Id);
                long sessionId = purchases.CreateDraftSession(purchaseId, root.Id);
                var session = purchases.GetSessionById(sessionId);
                // Two lines of 2 units at different costs give the supplied product 4 units. The
                // sale of 1 later leaves the 3 that the stock check expects.
                foreach (decimal cost in new[] { 8.25m, 10.125m })
                    session.Items.Add(new PurchaseItem
                    {
                        ProductId = supplied,
                        InternalCode = "98954",
                        ProductName = "Scope QA",
                        UnitName = "шт",
                        Quantity = 2,
                        UnitCost = cost,
                        RetailPrice = 100m,
                        CurrentRetailPrice = 100m,
                        MarkupPercent = 30m,
                        MiniT400TaxNumber = 2
                    });
                purchases.SaveDraftSession(session, root.Id);
                purchases.PostSession(sessionId, root.Id, null, null);

                // GroupRevision is re-read for each request instead of being reused from the loop
                // header, so each save carries the group's revision after the previous save.
                foreach (var entry in Group(batches, root, supplied).Entries)
                    batches.Save(new BatchSaveRequest
                    {
                        Id = entry.Id,
                        ProductId = supplied,
                        WarehouseId = 1,
                        GroupRevision = Group(batches, root, supplied).Revision,
                        PurchaseSessionId = sessionId,
                        BatchNumber = entry.BatchNumber,
                        Quantity = entry.Quantity,
                        ExpiryDate = DateTime.Today.AddDays(5),
                        Reason = "Перевірений фізичний термін QA"
                    }, root);
                // Each product is fully reconciled in warehouse 1. The reconciled group is then
                // passed to Configure so the product becomes flow-controlled, which the later FEFO
                // and FlowControlled checks depend on.
                foreach (long product in new[] { manual, supplied })
                {
                    var now = Group(batches, root, product);
                    batches.Reconcile(product, 1, now.Revision, "Повна звірка QA", root);
                    BatchFlowRepository.Configure(root, true, Group(batches, root, product), true, false, "Контроль QA");
                }

                // The scope lists manual twice and out of order. CompareReads still expects
                // exactly two groups, so duplicates must not produce extra groups.
                var scope = new BatchReadScope(1, new long[] { supplied, manual, manual });
                CompareReads(scope, manual, supplied);
                using (var conn = Database.OpenConnection())
                using (var tx = conn.BeginTransaction(true))
                {
                    var items = new[] { Item(manual, 1), Item(supplied, 1), Item(ordinary, 1) };
                    // Three items go in, but only the two controlled products may appear in the
                    // plan's groups and lines.
                    var plan = BatchFlowRepository.PlanSale(conn, tx, items, 1);
                    Check(plan.Before.Groups.Count == 2 && plan.Before.Groups.All(x => x.ProductId != ordinary),
                        "FEFO plan excludes ordinary goods and other warehouses");
                    Check(plan.Lines.Count == 2, "Both controlled products are planned, normal sale stays outside FEFO");
                    // An empty product list must return no groups rather than being treated like
                    // the null scope, which reads everything.
                    Check(BatchExpiryRepository.Read(conn, tx, CancellationToken.None, new BatchReadScope(1, new long[0])).Groups.Count == 0,
                        "Empty scope cannot fall back to entire catalog");
                    bool cancelled = false;
                    // A token that is already cancelled must make the scoped read throw
                    // OperationCanceledException.
                    try { BatchExpiryRepository.Read(conn, tx, new CancellationToken(true), scope); }
                    catch (OperationCanceledException) { cancelled = true; }
                    Check(cancelled, "Scoped read honours cancellation");
                    tx.Commit();
                }

                var sales = new SaleRepository();
                // One unit of each product; the payment is 3 × 100 = 300.
                var sale = Sale(manual, supplied, ordinary);
                sales.PostSale(sale, root.Id, false, false, null, false);
                // Each stock drops by exactly one: manual 4→3, supplied 4→3, ordinary 5→4.
                Check(Group(batches, root, manual).Stock == 3m && Group(batches, root, supplied).Stock == 3m &&
                    Group(batches, root, ordinary).Stock == 4m, "Mixed receipt posts stock only once");
                Check(Group(batches, root, manual).IsReconciled && Group(batches, root, supplied).IsReconciled,
                    "Scoped finalization preserves full verification");
                // Items[2] is the ordinary product's line because Sale builds items in argument
                // order. Its Id is read after PostSale.
                Check(Number("SELECT COUNT(*) FROM batch_sale_allocations WHERE sale_item_id=" +
                    sale.Items[2].Id) == 0, "Ordinary sale has no invented allocation");
                Check(batches.Load(root).Groups.Single(x => x.ProductId == manual && x.WarehouseId == secondWarehouse).Stock == 3m,
                    "Other warehouse untouched");

                var returns = new ReturnRepository();
                // Half a unit of the supplied product goes back, refunded 0.5 × 100 = 50 by card.
                // Registered goes from 3 to 3.5.
                var line = returns.GetReturnableItems(sale.Id).Single(x => x.ProductId == supplied);
                line.Quantity = 0.5m;
                returns.PostReturn(new SaleReturn
                {
                    SaleId = sale.Id,
                    WarehouseId = 1,
                    CashRegisterId = 1,
                    Items = new List<SaleReturnItem> { line },
                    Payments = new List<ReturnPayment> { new ReturnPayment { PaymentType = "Card", Amount = 50m } }
                }, root.Id, false, false);
                CompareReads(scope, manual, supplied);
                Check(Group(batches, root, supplied).IsReconciled &&
                    Group(batches, root, supplied).Registered == 3.5m, "Historical return remains valid after scoped sale");

                // Неактивна сфера не читається, отже звіряти її неможливо.
                // Блокування має спрацювати ще до запису core/stock/allocation.
                Execute("UPDATE products SET is_active=0 WHERE id=" + manual);
                string beforeInactive = Fingerprint();
                // Only InvalidOperationException counts as a rejection. The fingerprint comparison
                // then shows nothing was written before the block.
                Reject(() => sales.PostSale(Sale(manual), root.Id, false, false, null, false),
                    "Inactive controlled product blocked even from stale cart");
                Check(beforeInactive == Fingerprint(), "Inactive product rejection leaves ledgers unchanged");
                // Each active flag is restored right after its check so later steps run on active
                // rows.
                Execute("UPDATE products SET is_active=1 WHERE id=" + manual);
                Execute("UPDATE warehouses SET is_active=0 WHERE id=1");
                string beforeWarehouse = Fingerprint();
                Reject(() => sales.PostSale(Sale(manual), root.Id, false, false, null, false),
                    "Inactive controlled warehouse blocked");
                Check(beforeWarehouse == Fingerprint(), "Inactive warehouse rejection leaves ledgers unchanged");
                Execute("UPDATE warehouses SET is_active=1 WHERE id=1");

                // Прямий рух складу після повної звірки повинний знову вимагати
                // фактичну перевірку.
                var stale = Group(batches, root, manual);
                // A direct movement of 1 unit bypasses the batch flow, so the manual group must
                // lose its reconciled state.
                Stock(manual, 1, 1m);
                Check(!Group(batches, root, manual).IsReconciled, "Unsupported movement invalidates physical verification");
                // Passing the group's own FlowControlled and AllowUnknown values yields null,
                // meaning there is no product rule change.
                var delta = BatchFlowRepository.RuleChanges(stale, stale.FlowControlled, stale.AllowUnknown);
                Check(delta == null, "Global-only toggle does not re-save stale product rule");
                // Turning automation off with a null rule has to succeed even though the group is
                // unreconciled.
                BatchFlowRepository.ConfigureSnapshot(
                    root, false, delta, true, false, "OFF без зміни товару", true);
                Check(!batches.Load(root).AutomationEnabled && Group(batches, root, manual).FlowControlled,
                    "OFF succeeds without reconciliation and preserves product preference");
                string beforeStaleToggle = Fingerprint();
                // Re-enabling from an outdated global snapshot must throw and write nothing, not
                // even an audit entry.
                Reject(() => BatchFlowRepository.ConfigureSnapshot(
                    root, true, null, false, false, "Застарілий загальний перемикач", true),
                    "Stale global snapshot cannot silently re-enable automation");
                Check(!batches.Load(root).AutomationEnabled && beforeStaleToggle == Fingerprint(),
                    "Concurrent global change leaves policy and audit unchanged");
                Check(Number("SELECT COUNT(*) FROM audit_log WHERE action='BATCH_FLOW_SETTINGS' " +
                    "AND details LIKE '%правила товарів не змінено%'") > 0,
                    "Global-only audit does not claim a product rule was changed");
                // Passing rule values returns the stale group itself, so its old revision is still
                // checked on save.
                Check(BatchFlowRepository.RuleChanges(stale, false, false) == stale &&
                    BatchFlowRepository.RuleChanges(stale, true, true) == stale,
                    "Explicit product changes still use the revision guard");
                string beforeStaleProduct = Fingerprint();
                // The stale group's revision no longer matches after the extra movement, so this
                // edit must be refused and must not switch automation back on.
                Reject(() => BatchFlowRepository.Configure(
                    root, true, BatchFlowRepository.RuleChanges(stale, true, true), true, true, "Застаріле правило"),
                    "Stale product edit cannot re-enable global policy");
                Check(!batches.Load(root).AutomationEnabled && beforeStaleProduct == Fingerprint(),
                    "Rejected settings change is atomic");
                Check(Number("SELECT COUNT(*) FROM pragma_foreign_key_check") == 0, "Foreign keys valid");
            }
            finally
            {
                // Reactivating warehouse 1 again covers a failure that happened while it was
                // switched off.
                Execute("UPDATE warehouses SET is_active=1 WHERE id=1");
                BatchFlowRepository.Configure(root, originalAutomationEnabled, null, false, false,
                    "Завершення ізольованого scope QA");
                ModuleRuntime.Current.BatchExpiry = originalGlobal;
            }
        }

        /// <summary>
        /// Reads with a null scope and with the given scope in one transaction, so both see the
        /// same state. Every scoped value must match its full-read counterpart.
        /// </summary>
        private static void CompareReads(BatchReadScope scope, params long[] products)
        {
            using (var conn = Database.OpenConnection())
            using (var tx = conn.BeginTransaction(true))
            {
                var fullRead = BatchExpiryRepository.Read(conn, tx, CancellationToken.None, null);
                var scoped = BatchExpiryRepository.Read(conn, tx, CancellationToken.None, scope);
                // One group per distinct product in warehouse 1; for the manual and supplied
                // products that is 2.
                Check(scoped.Groups.Count == products.Length && scoped.Groups.All(x =>
                    x.WarehouseId == 1 && products.Contains(x.ProductId)), "Scoped snapshot contains exactly intended groups");
                foreach (var group in scoped.Groups)
                {
                    var full = fullRead.Groups.Single(x => x.ProductId == group.ProductId && x.WarehouseId == group.WarehouseId);
                    Check(group.Revision == full.Revision && group.StockRevision == full.StockRevision &&
                        group.Stock == full.Stock && group.Registered == full.Registered &&
                        group.IsReconciled == full.IsReconciled, "Full/scoped stock and optimistic proofs identical");
                    // Each scoped entry must have a full-read entry with the same id, source
                    // revision, validity, consumed quantity and unit cost.
                    Check(group.Entries.All(b => full.Entries.Any(f => f.Id == b.Id &&
                        f.SourceRevision == b.SourceRevision && f.SourceValid == b.SourceValid &&
                        f.ConsumedQuantity == b.ConsumedQuantity && f.UnitCost == b.UnitCost)), "Source-row costs and net consumed amounts identical");
                }
                // Ids of every batch inside the scope, used to filter the full-read dictionaries.
                var ids = new HashSet<long>(scoped.Groups.SelectMany(x => x.Entries).Select(x => x.Id));
                var sold = BatchFlowRepository.SoldByBatch(conn, tx, scope);
                var fullSold = BatchFlowRepository.SoldByBatch(conn, tx, null);
                // The scoped keys must be inside the scope, the full result restricted to those
                // ids must have the same count, and every quantity must match.
                Check(sold.Keys.All(ids.Contains) &&
                    fullSold.Where(x => ids.Contains(x.Key)).Count() == sold.Count &&
                    sold.All(x => fullSold[x.Key] == x.Value), "Scoped sale/return quantities neither omit nor include unrelated batches");
                // Origins is built from each read's own sold map, so scoped and full origins are
                // compared per batch on Sold and Cost.
                var origins = BatchFlowRepository.Origins(conn, tx, sold, scope);
                var fullOrigins = BatchFlowRepository.Origins(conn, tx, fullSold, null);
                Check(origins.Keys.All(ids.Contains) &&
                    fullOrigins.Where(x => ids.Contains(x.Key)).Count() == origins.Count &&
                    origins.All(x => fullOrigins[x.Key].Sold == x.Value.Sold && fullOrigins[x.Key].Cost == x.Value.Cost),
                    "Scoped origins identical to complete origin history");
                tx.Commit();
            }
        }
        /// <summary>
        /// Single throws unless the product has exactly one group in warehouse 1.
        /// </summary>
        private static BatchGroup Group(BatchExpiryRepository repo, User root, long product)
        {
            return repo.Load(root).Groups.Single(x => x.ProductId == product && x.WarehouseId == 1);
        }
        private static long Product(string code)
        {
            // The trailing SELECT last_insert_rowid() in the same command returns the new product
            // id.
            return Insert("INSERT INTO products(internal_code,name,unit_name,purchase_price,retail_price,is_active,created_at,updated_at) " +
                "VALUES('" + code + "','Scope QA','шт',10,100,1,'2026-01-01','2026-01-01'); SELECT last_insert_rowid();");
        }
        private static void Stock(long p, long w, decimal quantity)
        {
            // Invariant culture writes the quantity with a '.' decimal point, e.g. 0.5 and not
            // "0,5".
            Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) " +
                "VALUES(" + p + "," + w + ",'QA'," + quantity.ToString(CultureInfo.InvariantCulture) + ",10,1,'2026-01-01');");
        }
        private static void AddBatch(BatchExpiryRepository repo, User root, long p, long w, decimal quantity)
        {
            // The group's current revision is read first because Save takes it as GroupRevision.
            var group = repo.Load(root).Groups.Single(x => x.ProductId == p && x.WarehouseId == w);
            repo.Save(new BatchSaveRequest
            {
                ProductId = p,
                WarehouseId = w,
                GroupRevision = group.Revision,
                Quantity = quantity,
                UnitCost = 10m,
                BatchNumber = "Scope QA",
                ExpiryDate = DateTime.Today.AddDays(3),
                Reason = "Фізичний підрахунок QA"
            }, root);
        }
        private static SaleItem Item(long product, decimal quantity)
        {
            // LineTotal is quantity × 100, matching UnitPrice.
            return new SaleItem
            {
                ProductId = product,
                ProductName = "Scope QA",
                UnitName = "шт",
                Quantity = quantity,
                UnitPrice = 100m,
                LineTotal = quantity * 100m
            };
        }
        private static Sale Sale(params long[] products)
        {
            // One unit per product at 100, so the card payment equals products.Length × 100.
            return new Sale
            {
                WarehouseId = 1,
                CashRegisterId = 1,
                Items = products.Select(x => Item(x, 1)).ToList(),
                Payments = new List<Payment> { new Payment { PaymentType = "Card", Amount = products.Length * 100m } }
            };
        }
        private static string Fingerprint()
        {
            // Joins the row counts of eight ledger tables and the total batch quantity with "|".
            // TOTAL gives 0.0 on an empty table. Any rejected operation that inserted a row or
            // changed a batch quantity would alter the string.
            return string.Join("|", new[] { "sales", "sale_items", "payments", "stock_movements", "inventory_batch_history", "batch_sale_allocations", "audit_log", "sync_outbox" }
                .Select(t => Number("SELECT COUNT(*) FROM " + t))) + "|" + Number("SELECT TOTAL(CAST(quantity AS REAL)) FROM inventory_batches");
        }
        private static decimal Number(string sql)
        {
            // Opens a new connection for each query and converts the scalar with invariant
            // culture.
            using (var conn = Database.OpenConnection())
            using (var cmd = conn.CreateCommand()) { cmd.CommandText = sql; return Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); }
        }
        private static long Insert(string sql)
        {
            // The SQL must end by selecting the new row id, which is then cast to long.
            return (long)Number(sql);
        }
        private static void Execute(string sql)
        {
            using (var conn = Database.OpenConnection())
            using (var cmd = conn.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
        }
        private static void Check(bool yes, string label)
        {
            // The count goes up before the test, so a failing check is counted too.
            Checks++;
            if (!yes) throw new InvalidOperationException("Batch scope QA: " + label);
        }
        private static void Reject(Action action, string label)
        {
            bool thrown = false;
            // Any other exception type propagates and ends Run instead of counting as a rejection.
            try { action(); } catch (InvalidOperationException) { thrown = true; }
            Check(thrown, label);
        }
    }
}
