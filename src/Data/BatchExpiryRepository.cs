/*
 * Tracks expiry-dated batches for each product and warehouse group beside the stock ledger. Read
 * builds the snapshot: it finds the pairs, takes stock and a stock revision from stock_movements,
 * and attaches every batch with its control data, consumed quantity and transfer source. It then
 * hashes each group into a revision string. Save, Reconcile and Archive each open a write
 * transaction and re-read their one group through Read. They reject a revision that differs from
 * the caller's, validate, and update batch and control rows. Each then appends a history snapshot
 * and an audit entry before commit. The internal helpers are shared with other repositories and
 * with AnalyticsRepository.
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
    /// Batches (lots) with expiry dates, kept beside the stock ledger. A group is one product in one
    /// warehouse: its stock comes from stock_movements, its batches from inventory_batches. A group
    /// is reconciled when every active batch was physically verified against the current stock
    /// revision, every batch with quantity still has a valid source, and the batches do not hold
    /// more than the stock. Edits are guarded by the group revision the editor saw.
    /// </summary>
    public sealed class BatchExpiryRepository
    {
        /// <summary>
        /// Can run repeatedly. Tables and indexes use IF NOT EXISTS, and the final INSERT adds a
        /// control row only for batches that lack one, flagged legacy = 1 with no verification. The
        /// UNIQUE operation_id lets a retried Save be detected, and SQLite allows many NULL ids for
        /// history rows that carry none.
        /// </summary>
        internal static void EnsureSchema(SqliteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS inventory_batch_control (
    batch_id INTEGER PRIMARY KEY REFERENCES inventory_batches(id) ON DELETE CASCADE,
    legacy INTEGER NOT NULL DEFAULT 0,
    archived INTEGER NOT NULL DEFAULT 0,
    revision INTEGER NOT NULL DEFAULT 1,
    verified_revision TEXT NULL,
    verified_at TEXT NULL,
    purchase_item_id INTEGER NULL REFERENCES purchase_items(id)
);
CREATE TABLE IF NOT EXISTS inventory_batch_history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    batch_id INTEGER NOT NULL REFERENCES inventory_batches(id) ON DELETE CASCADE,
    action TEXT NOT NULL,
    reason TEXT NOT NULL,
    snapshot_json TEXT NOT NULL,
    user_id INTEGER NULL REFERENCES users(id),
    created_at TEXT NOT NULL,
    operation_id TEXT NULL UNIQUE
);
CREATE INDEX IF NOT EXISTS ix_inventory_batches_group ON inventory_batches(product_id, warehouse_id);
CREATE INDEX IF NOT EXISTS ix_inventory_batches_session ON inventory_batches(purchase_session_id);
CREATE INDEX IF NOT EXISTS ix_inventory_batch_history_batch ON inventory_batch_history(batch_id, id);
CREATE INDEX IF NOT EXISTS ix_stock_movements_product_warehouse ON stock_movements(product_id, warehouse_id);
-- Batches written before the control table existed are kept as legacy, unverified records.
INSERT INTO inventory_batch_control(batch_id, legacy)
SELECT b.id, 1 FROM inventory_batches b WHERE NOT EXISTS (SELECT 1 FROM inventory_batch_control c WHERE c.batch_id=b.id);";
                command.ExecuteNonQuery();
            }
        }

        // ── public operations ─────────────────────────────────────────────

        public BatchSnapshot Load(User user, CancellationToken token = default(CancellationToken))
        {
            // The permission check comes before any connection opens. The transaction only reads,
            // so all of Read's queries see one state.
            PermissionService.Demand(user, "inventory.view", "переглядати партії та терміни");
            using (var connection = Database.OpenConnection())
            using (var tx = connection.BeginTransaction(true))
            {
                var snapshot = Read(connection, tx, token, null);
                tx.Commit();
                return snapshot;
            }
        }

        /// <summary>
        /// Product and warehouse keys ("ProductId:WarehouseId") of the goods received by one
        /// purchase session.
        /// </summary>
        public List<string> SessionGroups(long sessionId, User user)
        {
            // The first part takes the warehouse from the purchase header of each session line,
            // and the second takes batches tagged with the session. UNION removes pairs found by
            // both.
            PermissionService.Demand(user, "purchases.view", "переглядати партії закупівлі");
            var result = new List<string>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT DISTINCT pi.product_id, p.warehouse_id
FROM purchase_items pi JOIN purchases p ON p.id=pi.purchase_id
WHERE pi.session_id=@s
UNION
SELECT DISTINCT b.product_id, b.warehouse_id FROM inventory_batches b WHERE b.purchase_session_id=@s;";
                command.Parameters.AddWithValue("@s", sessionId);
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) result.Add(Key(reader.GetInt64(0), reader.GetInt64(1)));
            }
            return result;
        }

        /// <summary>
        /// Creates a batch (Id 0) or edits one. A new batch, or a changed quantity, needs a new
        /// reconciliation of the group; number, expiry and comment edits keep it. A retried request
        /// (same OperationId) returns the batch it already wrote.
        /// </summary>
        public long Save(BatchSaveRequest request, User user)
        {
            // Permission and every input check run before the database opens, so invalid requests
            // touch nothing.
            PermissionService.Demand(user, "inventory.count", "редагувати партії");
            if (request == null) throw new ArgumentNullException(nameof(request));
            var reason = Reason(request.Reason);
            CheckQuantity(request.Quantity, true);
            // Unit cost must be 0 to 1 000 000 000 with at most 4 decimals. For example, 1.23456
            // rounds to 1.2346 and is refused.
            if (request.UnitCost < 0 || request.UnitCost > 1000000000m || decimal.Round(request.UnitCost, 4) != request.UnitCost)
                throw new InvalidOperationException("Перевірте собівартість партії.");
            // Null becomes an empty string, and the 100-character limit applies after trimming.
            var number = (request.BatchNumber ?? string.Empty).Trim();
            if (number.Length > 100) throw new InvalidOperationException("Номер партії — до 100 символів.");
            var comment = (request.Comment ?? string.Empty).Trim();
            if (comment.Length > 1000) throw new InvalidOperationException("Коментар партії — до 1000 символів.");
            // This text is stored in inventory_batch_history.operation_id and used to spot a
            // repeated request.
            var operation = request.OperationId.ToString("D");

            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // The check runs inside the write transaction. When the operation was already
                // recorded, the earlier batch id is returned with no further writes.
                using (var retry = Command(connection, tx, "SELECT batch_id FROM inventory_batch_history WHERE operation_id=@o", "@o", operation))
                {
                    var done = retry.ExecuteScalar();
                    if (done != null && done != DBNull.Value) { tx.Commit(); return Convert.ToInt64(done); }
                }
                // Read joins only item_kind 'Goods', so a service, a missing product or a missing
                // warehouse yields no group.
                var scope = new BatchReadScope(request.WarehouseId, new[] { request.ProductId });
                var group = Read(connection, tx, CancellationToken.None, scope).Groups.SingleOrDefault();
                if (group == null) throw new InvalidOperationException("Товар або склад не знайдено. Партії ведуться лише для товарів.");
                // A null or empty revision is refused outright. Any other editor's change, a new
                // stock movement, or a rule or active-flag change alters the hash and refuses the
                // save.
                if (string.IsNullOrEmpty(request.GroupRevision) || request.GroupRevision != group.Revision)
                    throw new InvalidOperationException("Партії товару змінилися. Оновіть реєстр і повторіть.");
                // A supplier id is optional, but when given it must exist.
                if (request.SupplierId.HasValue && Scalar(connection, tx, "SELECT COUNT(*) FROM suppliers WHERE id=@id", "@id", request.SupplierId.Value) != 1)
                    throw new InvalidOperationException("Постачальника не знайдено.");
                var now = DateTime.UtcNow.ToString("o");
                // Expiry is stored as yyyy-MM-dd, or as an empty string when absent. ParseExpiry
                // reads the empty string back as null.
                var expiry = request.ExpiryDate.HasValue ? request.ExpiryDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;
                long id;
                string action;
                if (request.Id == 0)
                {
                    // A new batch tied to a purchase session needs that session to be posted and
                    // to contain this product for this warehouse.
                    if (request.PurchaseSessionId.HasValue &&
                        Scalar(connection, tx, "SELECT COUNT(*) FROM purchase_items pi JOIN purchase_sessions ps ON ps.id=pi.session_id JOIN purchases p ON p.id=pi.purchase_id WHERE ps.id=@s AND ps.status='Posted' AND pi.product_id=@p AND p.warehouse_id=@w",
                            "@s", request.PurchaseSessionId.Value, "@p", request.ProductId, "@w", request.WarehouseId) == 0)
                        throw new InvalidOperationException("Проведена закупівля не містить цього товару на цьому складі.");
                    // last_insert_rowid() in the same command returns the new id. Null supplier or
                    // session values become DBNull in Command.
                    using (var insert = Command(connection, tx, @"
INSERT INTO inventory_batches(product_id,warehouse_id,batch_number,expiry_date,quantity,unit_cost,supplier_id,purchase_session_id,comment,created_by,created_at,updated_at)
VALUES(@p,@w,@n,@e,@q,@c,@s,@ps,@comment,@u,@now,@now); SELECT last_insert_rowid();",
                        "@p", request.ProductId, "@w", request.WarehouseId, "@n", number, "@e", expiry, "@q", D(request.Quantity),
                        "@c", D(request.UnitCost), "@s", request.SupplierId, "@ps", request.PurchaseSessionId, "@comment", comment, "@u", user.Id, "@now", now))
                        id = Convert.ToInt64(insert.ExecuteScalar());
                    // New batches are not legacy. The control row starts at revision 1 and
                    // unverified.
                    Exec(connection, tx, "INSERT INTO inventory_batch_control(batch_id,legacy) VALUES(@b,0)", "@b", id);
                    action = "Створено";
                }
                else
                {
                    // The id must belong to this product and warehouse, so an id from another
                    // group is refused.
                    var entry = group.Entries.SingleOrDefault(x => x.Id == request.Id);
                    if (entry == null) throw new InvalidOperationException("Партію не знайдено в цій групі товару.");
                    if (entry.IsArchived) throw new InvalidOperationException("Архівну партію не редагують.");
                    id = entry.Id;
                    // Decimal equality ignores scale, so 5 and 5.000 count as unchanged.
                    var quantityChanged = entry.Quantity != request.Quantity;
                    Exec(connection, tx, @"UPDATE inventory_batches SET batch_number=@n,expiry_date=@e,quantity=@q,unit_cost=@c,supplier_id=@s,comment=@comment,updated_at=@now WHERE id=@id",
                        "@n", number, "@e", expiry, "@q", D(request.Quantity), "@c", D(request.UnitCost), "@s", request.SupplierId, "@comment", comment, "@now", now, "@id", id);
                    // The revision always rises, so any edit changes the group revision. Only a
                    // quantity change clears the verification and forces a new reconciliation.
                    Exec(connection, tx, "UPDATE inventory_batch_control SET revision=revision+1" + (quantityChanged ? ",verified_revision=NULL,verified_at=NULL" : "") + " WHERE batch_id=@id", "@id", id);
                    action = quantityChanged ? "Змінено кількість" : "Змінено реквізити";
                }
                // History reads the batch after the update, so the snapshot shows the new state.
                // The operation id recorded here is what the retry check finds.
                History(connection, tx, id, action, reason, user.Id, now, operation);
                // The audit detail joins the internal code, product name, action and reason with
                // "; ".
                Audit(connection, tx, user.Id, "BATCH_SAVED", "InventoryBatch", id, group.InternalCode + "; " + group.ProductName + "; " + action + "; " + reason, now);
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// Confirms the physical count of all batches of one product in one warehouse against the
        /// current stock. Refused when batches hold more than the stock, the stock is negative, or a
        /// batch with quantity lost its source.
        /// </summary>
        public void Reconcile(long productId, long warehouseId, string groupRevision, string reason, User user)
        {
            // The reason is checked before the database opens. An empty reason or one over 500
            // characters throws.
            PermissionService.Demand(user, "inventory.count", "звіряти партії");
            var text = Reason(reason);
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // The scope names one warehouse and one product, so at most one group comes back.
                var group = Read(connection, tx, CancellationToken.None, new BatchReadScope(warehouseId, new[] { productId })).Groups.SingleOrDefault();
                if (group == null) throw new InvalidOperationException("Товар або склад не знайдено.");
                // This must equal the revision the editor saw. Any change since then refuses the
                // reconciliation.
                if (group.Revision != groupRevision) throw new InvalidOperationException("Партії товару змінилися. Оновіть реєстр і повторіть звірку.");
                // A negative ledger stock cannot be confirmed and must be corrected first.
                if (group.Stock < 0) throw new InvalidOperationException("Складський залишок від'ємний. Спочатку виправте залишок інвентаризацією.");
                // Batches holding more than the stock are refused: 12 in batches against 10 in
                // stock fails, while 10 or fewer passes.
                if (group.Registered > group.Stock)
                    throw new InvalidOperationException("У партіях " + group.Registered.ToString("0.###") + ", а на складі " + group.Stock.ToString("0.###") + ". Зменште кількість партій до фактичної.");
                // Only batches that still hold quantity need a valid source. Emptied batches with
                // a lost source do not block reconciliation.
                if (group.Active.Any(x => x.Quantity > 0 && !x.SourceValid))
                    throw new InvalidOperationException("Джерело однієї з партій змінено (закупівлю повернуто в чернетку). Перевірте її кількість або обнуліть.");
                var now = DateTime.UtcNow.ToString("o");
                // Each active batch records the current StockRevision. Any later movement changes
                // the count, last id or total, so the stored value no longer equals the group's
                // StockRevision.
                foreach (var entry in group.Active)
                {
                    Exec(connection, tx, "UPDATE inventory_batch_control SET verified_revision=@r,verified_at=@now,revision=revision+1 WHERE batch_id=@id",
                        "@r", group.StockRevision, "@now", now, "@id", entry.Id);
                    // Reconciliation writes no operation id, so repeating it adds new history
                    // rows.
                    History(connection, tx, entry.Id, "Звірено", text, user.Id, now, null);
                }
                Audit(connection, tx, user.Id, "BATCH_RECONCILED", "Product", productId, group.InternalCode + "; " + group.ProductName + "; склад " + warehouseId + "; " + text, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Moves an empty batch to the archive; it stays in history but leaves every total.
        /// </summary>
        public void Archive(long batchId, string groupRevision, string reason, User user)
        {
            // The permission check comes first, then the reason check, as in Reconcile.
            PermissionService.Demand(user, "inventory.count", "архівувати партії");
            var text = Reason(reason);
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                long productId, warehouseId;
                // The product and warehouse come from the batch itself, so the caller passes only
                // the batch id.
                using (var command = Command(connection, tx, "SELECT product_id, warehouse_id FROM inventory_batches WHERE id=@id", "@id", batchId))
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Партію не знайдено.");
                    productId = reader.GetInt64(0);
                    warehouseId = reader.GetInt64(1);
                }
                // Single throws when no group exists, for example when the product is no longer
                // goods.
                var group = Read(connection, tx, CancellationToken.None, new BatchReadScope(warehouseId, new[] { productId })).Groups.Single();
                if (group.Revision != groupRevision) throw new InvalidOperationException("Партії товару змінилися. Оновіть реєстр.");
                var entry = group.Entries.Single(x => x.Id == batchId);
                if (entry.IsArchived) throw new InvalidOperationException("Партія вже в архіві.");
                // Only empty batches can be archived, so archiving never hides remaining quantity.
                if (entry.Quantity != 0) throw new InvalidOperationException("В архів переносять лише партію з нульовою кількістю.");
                var now = DateTime.UtcNow.ToString("o");
                // The revision rise changes the group revision. The batch row stays, with its
                // history.
                Exec(connection, tx, "UPDATE inventory_batch_control SET archived=1,revision=revision+1 WHERE batch_id=@id", "@id", batchId);
                History(connection, tx, batchId, "Архівовано", text, user.Id, now, null);
                Audit(connection, tx, user.Id, "BATCH_ARCHIVED", "InventoryBatch", batchId, group.InternalCode + "; " + entry.BatchNumber + "; " + text, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Newest entries come first, since the history id orders rows.
        /// </summary>
        public List<BatchHistoryRow> History(long batchId, User user)
        {
            PermissionService.Demand(user, "inventory.view", "переглядати історію партії");
            var result = new List<BatchHistoryRow>();
            using (var connection = Database.OpenConnection())
            using (var command = Command(connection, null, @"
SELECT h.id, h.created_at, h.action, COALESCE(u.display_name,''), h.reason, h.snapshot_json
FROM inventory_batch_history h LEFT JOIN users u ON u.id=h.user_id
WHERE h.batch_id=@b ORDER BY h.id DESC", "@b", batchId))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    DateTime at;
                    // Stored times are read as UTC. Unparsable text leaves DateTime.MinValue,
                    // which is then marked UTC.
                    DateTime.TryParse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at);
                    result.Add(new BatchHistoryRow
                    {
                        Id = reader.GetInt64(0),
                        At = DateTime.SpecifyKind(at, DateTimeKind.Utc),
                        Action = reader.GetString(2),
                        Author = reader.GetString(3),
                        Reason = reader.GetString(4),
                        Snapshot = reader.GetString(5)
                    });
                }
            return result;
        }

        // ── reading ───────────────────────────────────────────────────────

        /// <summary>
        /// Reads groups inside the caller's transaction. A null scope reads every product and
        /// warehouse pair that has stock movements, batches or a batch rule; a scope reads exactly
        /// its warehouse and goods (an empty list reads nothing). Both give identical groups.
        /// </summary>
        public static BatchSnapshot Read(SqliteConnection connection, SqliteTransaction tx, CancellationToken token, BatchReadScope scope)
        {
            token.ThrowIfCancellationRequested();
            // LoadedLocal records when this snapshot was built, in local time.
            var snapshot = new BatchSnapshot { LoadedLocal = DateTime.Now, AutomationEnabled = BatchFlowRepository.AutomationSetting(connection, tx) };
            // An empty product list returns an empty snapshot without querying.
            if (scope != null && scope.ProductIds.Count == 0) return snapshot;

            var groups = new Dictionary<string, BatchGroup>();
            // With no scope, UNION removes duplicate pairs across the three tables. With a scope,
            // each listed product is paired with the scope's warehouse. Both numbers are written
            // into the SQL in invariant culture, and ids with no products row drop out.
            var pairs = scope == null
                ? @"SELECT product_id, warehouse_id FROM stock_movements
                   UNION SELECT product_id, warehouse_id FROM inventory_batches
                   UNION SELECT product_id, warehouse_id FROM batch_flow_rules"
                : "SELECT p.id AS product_id, " + scope.WarehouseId.ToString(CultureInfo.InvariantCulture) + " AS warehouse_id FROM products p" +
                  " WHERE p.id IN (" + string.Join(",", scope.ProductIds.Select(x => x.ToString(CultureInfo.InvariantCulture))) + ")";
            // The movements CTE gives each pair a count, last id and total. Pairs without
            // movements get 0 for all three, and without a rule they are neither flow-controlled
            // nor unknown-allowed. Products must be 'Goods' and the warehouse must exist.
            using (var command = Command(connection, tx, @"
WITH pairs AS (" + pairs + @"),
movements AS (
    SELECT sm.product_id, sm.warehouse_id, COUNT(*) AS n, MAX(sm.id) AS last_id, TOTAL(CAST(sm.quantity AS REAL)) AS qty
    FROM stock_movements sm JOIN pairs x ON x.product_id=sm.product_id AND x.warehouse_id=sm.warehouse_id
    GROUP BY sm.product_id, sm.warehouse_id
)
SELECT x.product_id, x.warehouse_id, p.name, COALESCE(p.internal_code,''), COALESCE(p.sku,''),
       COALESCE((SELECT GROUP_CONCAT(pb.barcode, ', ') FROM product_barcodes pb WHERE pb.product_id=p.id),''),
       p.unit_name, p.category_id, COALESCE(c.name,''), p.mini_t400_tax_number, p.is_active,
       w.is_active, w.name, COALESCE(m.n,0), COALESCE(m.last_id,0), COALESCE(m.qty,0),
       COALESCE(r.flow_controlled,0), COALESCE(r.allow_unknown,0)
FROM pairs x
JOIN products p ON p.id=x.product_id AND p.item_kind='Goods'
JOIN warehouses w ON w.id=x.warehouse_id
LEFT JOIN product_categories c ON c.id=p.category_id
LEFT JOIN movements m ON m.product_id=x.product_id AND m.warehouse_id=x.warehouse_id
LEFT JOIN batch_flow_rules r ON r.product_id=x.product_id AND r.warehouse_id=x.warehouse_id
ORDER BY p.name COLLATE NOCASE, x.product_id, x.warehouse_id"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    token.ThrowIfCancellationRequested();
                    // Stock is rounded to 3 decimals half away from zero, matching the batch
                    // quantity limit.
                    var stock = Math.Round(Convert.ToDecimal(reader.GetDouble(15)), 3, MidpointRounding.AwayFromZero);
                    var group = new BatchGroup
                    {
                        ProductId = reader.GetInt64(0),
                        WarehouseId = reader.GetInt64(1),
                        ProductName = reader.GetString(2),
                        InternalCode = reader.GetString(3),
                        Sku = reader.GetString(4),
                        Barcodes = reader.GetString(5),
                        UnitName = reader.GetString(6),
                        CategoryId = reader.IsDBNull(7) ? (long?)null : reader.GetInt64(7),
                        CategoryName = reader.GetString(8),
                        TaxGroup = reader.GetInt32(9),
                        ProductActive = reader.GetInt64(10) == 1,
                        WarehouseActive = reader.GetInt64(11) == 1,
                        WarehouseName = reader.GetString(12),
                        Stock = stock,
                        StockRevision = StockRevision(reader.GetInt64(13), reader.GetInt64(14), stock),
                        FlowControlled = reader.GetInt64(16) == 1,
                        AllowUnknown = reader.GetInt64(17) == 1
                    };
                    // The group key is "productId:warehouseId" and matches how batch rows are
                    // attached below.
                    groups[Key(group.ProductId, group.WarehouseId)] = group;
                }

            // Both maps are keyed by batch id and loaded before the batch rows, so each entry can
            // be filled in one pass.
            var consumed = Consumed(connection, tx, scope);
            var transferSources = TransferSources(connection, tx, scope);
            // The last column is 1 when no purchase item is linked. Otherwise it counts purchase
            // items that match the link, the batch's session and its product. A missing control
            // row reads as legacy with revision 1. In a scoped read, the scope's filter on b.
            // columns is appended.
            using (var command = Command(connection, tx, @"
SELECT b.id, b.product_id, b.warehouse_id, COALESCE(b.batch_number,''), b.expiry_date, b.quantity, b.unit_cost,
       b.supplier_id, COALESCE(s.name,''), b.purchase_session_id, ctl.purchase_item_id, COALESCE(ps.number,''),
       COALESCE(b.comment,''), COALESCE(ctl.revision,1), ctl.verified_revision, ctl.verified_at, COALESCE(ctl.archived,0),
       COALESCE(ctl.legacy,1), ps.status, COALESCE(ps.posted_at,''),
       CASE WHEN ctl.purchase_item_id IS NULL THEN 1 ELSE
            (SELECT COUNT(*) FROM purchase_items pi WHERE pi.id=ctl.purchase_item_id AND pi.session_id=b.purchase_session_id AND pi.product_id=b.product_id) END
FROM inventory_batches b
LEFT JOIN inventory_batch_control ctl ON ctl.batch_id=b.id
LEFT JOIN suppliers s ON s.id=b.supplier_id
LEFT JOIN purchase_sessions ps ON ps.id=b.purchase_session_id" + (scope == null ? string.Empty : scope.Where("b.")) + @"
ORDER BY b.id"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    token.ThrowIfCancellationRequested();
                    BatchGroup group;
                    // Batches of a pair that yields no group, such as a product that is no longer
                    // goods, are skipped.
                    if (!groups.TryGetValue(Key(reader.GetInt64(1), reader.GetInt64(2)), out group)) continue;
                    var id = reader.GetInt64(0);
                    var sessionId = reader.IsDBNull(9) ? (long?)null : reader.GetInt64(9);
                    var sessionStatus = reader.IsDBNull(18) ? null : reader.GetString(18);
                    decimal used;
                    string transfer;
                    transferSources.TryGetValue(id, out transfer);
                    // SourceRevision is "status|posted_at", using "Missing" for a vanished
                    // session, and is empty when there is no session. SourceValid needs a posted
                    // session and a matching purchase item. For example, a session moved back from
                    // 'Posted' invalidates the source and changes the group revision.
                    var entry = new BatchEntry
                    {
                        Id = id,
                        Group = group,
                        BatchNumber = reader.GetString(3),
                        ExpiryDate = ParseExpiry(reader.GetString(4)),
                        Quantity = Dec(reader.GetValue(5)),
                        UnitCost = Dec(reader.GetValue(6)),
                        SupplierId = reader.IsDBNull(7) ? (long?)null : reader.GetInt64(7),
                        SupplierName = reader.GetString(8),
                        PurchaseSessionId = sessionId,
                        PurchaseItemId = reader.IsDBNull(10) ? (long?)null : reader.GetInt64(10),
                        SessionNumber = reader.GetString(11),
                        Comment = reader.GetString(12),
                        Revision = reader.GetInt64(13),
                        VerifiedRevision = reader.IsDBNull(14) ? null : reader.GetString(14),
                        VerifiedAt = reader.IsDBNull(15) ? (DateTime?)null : ParseUtc(reader.GetString(15)),
                        IsArchived = reader.GetInt64(16) == 1,
                        IsLegacy = reader.GetInt64(17) == 1,
                        TransferSource = transfer,
                        ConsumedQuantity = consumed.TryGetValue(id, out used) ? used : 0m,
                        SourceRevision = sessionId.HasValue ? (sessionStatus ?? "Missing") + "|" + reader.GetString(19) : string.Empty,
                        SourceValid = !sessionId.HasValue || (sessionStatus == "Posted" && reader.GetInt64(20) > 0)
                    };
                    group.Entries.Add(entry);
                }

            foreach (var group in groups.Values)
            {
                // The revision is computed only after every entry of the group has been added.
                group.Revision = GroupRevision(group);
                snapshot.Groups.Add(group);
            }
            return snapshot;
        }

        /// <summary>
        /// Net quantity that left each batch through sales (less returns), posted write-offs,
        /// dispatched transfers and network transfers.
        /// </summary>
        private static Dictionary<long, decimal> Consumed(SqliteConnection connection, SqliteTransaction tx, BatchReadScope scope)
        {
            // The sold-by-batch map is the base that the three calls below add to in turn, giving
            // one net figure per batch id.
            var result = BatchFlowRepository.SoldByBatch(connection, tx, scope);
            InventoryRepository.AddWrittenOff(connection, tx, result, scope);
            BatchTransferRepository.AddDispatched(connection, tx, result, scope);
            NetworkTransferRepository.AddConsumed(connection, tx, result, scope);
            return result;
        }

        /// <summary>
        /// Where a batch received by a transfer came from ("Переміщення ST-000012 · ...").
        /// </summary>
        private static Dictionary<long, string> TransferSources(SqliteConnection connection, SqliteTransaction tx, BatchReadScope scope)
        {
            // Maps each incoming batch id to the source text shown for it.
            return BatchTransferRepository.Incoming(connection, tx, scope).ToDictionary(x => x.Key, x => x.Value.SourceDisplay);
        }

        // ── shared helpers (also used by BatchFlowRepository) ─────────────

        internal static string Key(long productId, long warehouseId)
        {
            // For example, product 42 in warehouse 3 gives "42:3".
            return productId.ToString(CultureInfo.InvariantCulture) + ":" + warehouseId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any new movement of the product in the warehouse changes it: the count, the last id and
        /// the total are all part of it.
        /// </summary>
        internal static string StockRevision(long count, long lastId, decimal total)
        {
            // For example, 5 movements, last id 120 and total 7.5 give "5:120:7.5". The "0.###"
            // format drops trailing zeros.
            return count.ToString(CultureInfo.InvariantCulture) + ":" + lastId.ToString(CultureInfo.InvariantCulture) + ":" + total.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Archived entries are included, sorted by id. Batch number, cost and comment are left
        /// out, but every edit raises Revision. The SHA-256 digest is written as uppercase hex and
        /// cut to 24 characters.
        /// </summary>
        internal static string GroupRevision(BatchGroup group)
        {
            var text = new StringBuilder();
            text.Append(group.StockRevision).Append('|').Append(group.FlowControlled ? 1 : 0).Append(group.AllowUnknown ? 1 : 0)
                .Append('|').Append(group.ProductActive ? 1 : 0).Append(group.WarehouseActive ? 1 : 0);
            foreach (var e in group.Entries.OrderBy(x => x.Id))
                text.Append('|').Append(e.Id).Append(',').Append(e.Quantity.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(e.Revision).Append(',').Append(e.IsArchived ? 1 : 0).Append(',').Append(e.VerifiedRevision).Append(',')
                    .Append(e.SourceRevision).Append(',').Append(e.ExpiryDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", string.Empty).Substring(0, 24);
        }

        /// <summary>
        /// The snapshot is read back from the database after the caller's writes, and a missing
        /// batch throws. Quantity and cost keep the stored value's invariant text. "verified" is
        /// true whenever verified_revision is not NULL, even if it is stale.
        /// </summary>
        internal static void History(SqliteConnection connection, SqliteTransaction tx, long batchId, string action, string reason, long? userId, string now, string operationId)
        {
            string snapshot;
            using (var command = Command(connection, tx, @"SELECT b.product_id,b.warehouse_id,COALESCE(b.batch_number,''),b.expiry_date,b.quantity,b.unit_cost,b.supplier_id,b.purchase_session_id,COALESCE(b.comment,''),
COALESCE(c.archived,0),c.verified_revision FROM inventory_batches b LEFT JOIN inventory_batch_control c ON c.batch_id=b.id WHERE b.id=@id", "@id", batchId))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) throw new InvalidOperationException("Партію не знайдено.");
                snapshot = new JavaScriptSerializer().Serialize(new
                {
                    productId = reader.GetInt64(0),
                    warehouseId = reader.GetInt64(1),
                    batchNumber = reader.GetString(2),
                    expiry = reader.GetString(3),
                    quantity = Convert.ToString(reader.GetValue(4), CultureInfo.InvariantCulture),
                    unitCost = Convert.ToString(reader.GetValue(5), CultureInfo.InvariantCulture),
                    supplierId = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6),
                    purchaseSessionId = reader.IsDBNull(7) ? (long?)null : reader.GetInt64(7),
                    comment = reader.GetString(8),
                    archived = reader.GetInt64(9) == 1,
                    verified = !reader.IsDBNull(10)
                });
            }
            Exec(connection, tx, "INSERT INTO inventory_batch_history(batch_id,action,reason,snapshot_json,user_id,created_at,operation_id) VALUES(@b,@a,@r,@s,@u,@now,@o)",
                "@b", batchId, "@a", action, "@r", reason ?? string.Empty, "@s", snapshot, "@u", userId, "@now", now, "@o", operationId);
        }

        /// <summary>
        /// A null user id is stored as NULL, and null details as an empty string.
        /// </summary>
        internal static void Audit(SqliteConnection connection, SqliteTransaction tx, long? userId, string action, string entityType, long entityId, string details, string now)
        {
            Exec(connection, tx, "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,@a,@t,@id,@d,@now)",
                "@u", userId, "@a", action, "@t", entityType, "@id", entityId, "@d", details ?? string.Empty, "@now", now);
        }

        /// <summary>
        /// Args alternate parameter name and value. Null values are bound as DBNull.
        /// </summary>
        internal static SqliteCommand Command(SqliteConnection connection, SqliteTransaction tx, string sql, params object[] args)
        {
            var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            for (int i = 0; i < args.Length; i += 2) command.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
            return command;
        }

        /// <summary>
        /// Returns the number of affected rows reported by SQLite.
        /// </summary>
        internal static int Exec(SqliteConnection connection, SqliteTransaction tx, string sql, params object[] args)
        {
            using (var command = Command(connection, tx, sql, args)) return command.ExecuteNonQuery();
        }

        /// <summary>
        /// NULL or no row gives 0, so the COUNT(*) checks above treat failures as "not found".
        /// </summary>
        internal static long Scalar(SqliteConnection connection, SqliteTransaction tx, string sql, params object[] args)
        {
            using (var command = Command(connection, tx, sql, args))
            {
                var value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? 0L : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Checks sqlite_master by exact table name.
        /// </summary>
        internal static bool TableExists(SqliteConnection connection, SqliteTransaction tx, string table)
        {
            return Scalar(connection, tx, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@n", "@n", table) > 0;
        }

        /// <summary>
        /// Invariant culture keeps "." as the decimal separator in stored text.
        /// </summary>
        internal static string D(decimal value) { return value.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Parses through invariant text with NumberStyles.Float, so exponent forms such as
        /// "1.5E-05" are accepted. NULL, DBNull and unparsable values give 0.
        /// </summary>
        internal static decimal Dec(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            decimal result;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0m;
        }

        /// <summary>
        /// Batch quantities: 0 (when allowed) up to 1 000 000, at most three decimals.
        /// </summary>
        internal static void CheckQuantity(decimal value, bool allowZero)
        {
            // For example, 1.2345 is refused for having 4 decimals, 1 000 000.001 for being over
            // the limit, and 0 whenever allowZero is false.
            if (value < 0 || (!allowZero && value == 0) || value > 1000000m || decimal.Round(value, 3) != value)
                throw new InvalidOperationException("Кількість партії: до 1 млн, максимум три знаки після коми.");
        }

        internal static string Reason(string reason)
        {
            // Leading and trailing spaces are removed before the limits of 1 to 500 characters are
            // checked.
            var text = (reason ?? string.Empty).Trim();
            if (text.Length == 0) throw new InvalidOperationException("Укажіть причину зміни.");
            if (text.Length > 500) throw new InvalidOperationException("Причина — до 500 символів.");
            return text;
        }

        private static DateTime? ParseExpiry(string value)
        {
            DateTime parsed;
            // Only exact yyyy-MM-dd text parses, with Unspecified kind. An empty string or any
            // other form gives null.
            return DateTime.TryParseExact(value ?? string.Empty, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed : (DateTime?)null;
        }

        private static DateTime ParseUtc(string value)
        {
            DateTime parsed;
            // With RoundtripKind a trailing "Z" keeps UTC kind. Unparsable text gives
            // DateTime.MinValue instead of throwing.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) ? parsed : DateTime.MinValue;
        }
    }
}
