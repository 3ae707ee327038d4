/*
 * Keeps stocktake (inventory) and write-off documents in a SQLite database and turns them into
 * stock_movements rows, the ledger from which every stock figure here is summed. An inventory is
 * created as a draft holding per-product snapshot quantities, gets counts saved against it, and is
 * posted into InventoryCorrection movements whose id range is kept in inventory_posting_history so
 * that a later cancel reverses exactly that run; a cancelled inventory can be reopened as a draft.
 * Write-offs go from an optional draft to a posted document with WriteOff movements and optional
 * batch allocations, and can be cancelled with reversal movements. Posting and cancelling
 * write-offs is made repeatable through an operation id and payload hash in writeoff_history, and
 * stale edits are refused by comparing a revision hash computed on every read. Most mutating
 * methods do their reads, checks and writes inside one write transaction, so a thrown check leaves
 * the database unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Data
{
    /// <summary>
    /// Has no instance fields. Every public method opens and disposes its own connection, while the
    /// static helpers that take a connection and transaction do their work inside the caller's
    /// transaction, so it commits or rolls back together with the caller's changes.
    /// </summary>
    public sealed class InventoryRepository
    {
        /// <summary>
        /// Hook invoked inside PostWriteOffSafe and CancelWriteOff after all writes and checks but
        /// before Commit. It is null by default, and then the ?.Invoke does nothing. When it is set
        /// and throws, the transaction is never committed, and disposing it discards every write of
        /// that call.
        /// </summary>
        internal static Action TestWriteOffBeforeCommit;
        /// <summary>
        /// Reverses the active posting run of an inventory and marks the inventory Cancelled,
        /// returning how many correction rows were reversed. Refused when a product's correction
        /// appears twice in the run, when a later Draft or Posted inventory of the same warehouse
        /// already counted that product at or after the correction time, or when undoing a
        /// correction would create or deepen negative stock.
        /// </summary>
        public int CancelPostedInventory(long id, User user, string reason)
        {
            PermissionService.Demand(user, "inventory.cancel", "скасовувати проведену інвентаризацію");
            // A null reason becomes empty and then fails the length check, so callers get the
            // reason message rather than a null reference.
            reason = (reason ?? "").Trim();
            if (reason.Length < 3 || reason.Length > 1000) throw new InvalidOperationException("Укажіть причину скасування (3–1000 символів).");
            // Every check, reversal and status change below runs in this one write transaction.
            // When a check throws, the transaction is disposed without Commit, which discards any
            // reversals already inserted.
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                long warehouse; string number;
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT warehouse_id,number,status FROM inventories WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("Інвентаризацію не знайдено.");
                        warehouse = reader.GetInt64(0); number = reader.GetString(1);
                        // Draft and already Cancelled inventories are refused here, which also
                        // blocks a second cancel of the same document.
                        if (reader.GetString(2) != "Posted") throw new InvalidOperationException("Скасувати можна лише проведену інвентаризацію. Повторне скасування неможливе.");
                    }
                }
                // When the inventory has no history row, EnsureActiveInventoryRun first records
                // one built from the stored correction movements, so a run id is always available
                // for the range query below.
                long runId = EnsureActiveInventoryRun(connection, tx, id);
                var corrections = new List<Tuple<long, decimal, decimal, string>>();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Only the correction movements of this inventory and warehouse whose id lies
                    // in the run's half-open range (movement_start_id, movement_end_id] are taken.
                    // Example: with start 120 and end 123, the rows with ids 121, 122 and 123 are
                    // reversed. A run that produced no corrections has start equal to end and
                    // yields nothing.
                    cmd.CommandText = @"SELECT sm.product_id,sm.quantity,sm.unit_cost,sm.created_at FROM stock_movements sm JOIN inventory_posting_history h ON h.id=@run
WHERE sm.reference_type='Inventory' AND sm.reference_id=@id AND sm.warehouse_id=@warehouse AND sm.movement_type='InventoryCorrection' AND sm.id>h.movement_start_id AND sm.id<=h.movement_end_id;";
                    cmd.Parameters.AddWithValue("@run", runId); cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@warehouse", warehouse);
                    // Tuple fields are: Item1 the product id, Item2 the signed correction
                    // quantity, Item3 the unit cost, and Item4 the correction's created_at text,
                    // which is later compared with counted_at values.
                    using (var reader = cmd.ExecuteReader()) while (reader.Read()) corrections.Add(Tuple.Create(reader.GetInt64(0), ToDecimal(reader.GetValue(1)), ToDecimal(reader.GetValue(2)), reader.GetString(3)));
                }
                // One timestamp string is used for every reversal movement, for the run's
                // cancelled_at and for the audit entry, so all three can be matched to each other
                // exactly.
                DateTime cancelInstant = DateTime.UtcNow;
                string now = cancelInstant.ToString("o");
                // A product that appears twice among the run's corrections stops the cancel before
                // anything is written, because the checks below look at one correction per product
                // at a time.
                if (corrections.GroupBy(x => x.Item1).Any(g => g.Count() > 1)) throw new InvalidOperationException("У документі дублюються складські коригування товару. Потрібна перевірка історії.");
                // All checks for all products finish before the first reversal is inserted, so the
                // stock sums read in this loop are not affected by this call's own reversals.
                foreach (var correction in corrections)
                {
                    using (var stockCmd = connection.CreateCommand())
                    {
                        stockCmd.Transaction = tx;
                        // Looks for another Draft or Posted inventory of the same warehouse that
                        // holds a count of this product taken at or after the correction time.
                        // Both sides are round-trip UTC strings, so the text comparison follows
                        // time order. The error tells the user to cancel or clear that dependent
                        // count first.
                        stockCmd.CommandText = @"SELECT i.number FROM inventories i JOIN inventory_items ii ON ii.inventory_id=i.id
WHERE i.id!=@id AND i.warehouse_id=@warehouse AND i.status IN ('Draft','Posted') AND ii.product_id=@product
AND ii.actual_quantity IS NOT NULL AND ii.counted_at>=@corrected LIMIT 1;";
                        stockCmd.Parameters.AddWithValue("@id", id); stockCmd.Parameters.AddWithValue("@warehouse", warehouse); stockCmd.Parameters.AddWithValue("@product", correction.Item1); stockCmd.Parameters.AddWithValue("@corrected", correction.Item4);
                        // ExecuteScalar yields null when no row matches, and the as-cast also
                        // gives null for a non-string value, so only a found document number
                        // blocks the cancel.
                        string later = stockCmd.ExecuteScalar() as string;
                        if (later != null) throw new InvalidOperationException("Пізніша інвентаризація " + later + " уже містить підрахунок цього товару. Спочатку перевірте та скасуйте залежну проведену інвентаризацію; у її чернетці очистіть підрахунок і перерахуйте товар після скасування.");
                        stockCmd.Parameters.Clear();
                        // Clearing the parameters lets the same command run a second query: the
                        // current on-hand quantity of this product in this warehouse, summed over
                        // every movement. Quantities are stored as text, hence the CAST to REAL.
                        stockCmd.CommandText = "SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=@product AND warehouse_id=@warehouse;";
                        stockCmd.Parameters.AddWithValue("@product", correction.Item1); stockCmd.Parameters.AddWithValue("@warehouse", warehouse);
                        // after is the stock once this correction is undone. Example: current
                        // stock 8 with a correction of +5 gives after = 3.
                        decimal current = ToDecimal(stockCmd.ExecuteScalar()); decimal after = current - correction.Item2;
                        // Refuses only when the result is negative and also lower than the present
                        // stock. Example: current 2 with a correction of +5 gives after -3, which
                        // is below zero and below 2, so it is refused. Current -4 with a
                        // correction of -1 gives after -3, still negative but higher than -4, so
                        // it is allowed because the reversal shrinks the shortfall. The 0.000001
                        // margin absorbs REAL rounding in the sum.
                        if (after < -0.000001M && after < current - 0.000001M) throw new InvalidOperationException("Скасування створить або збільшить від’ємний залишок товару " + correction.Item1 + ". Перевірте подальші продажі та рухи; вони не скасовуються разом з інвентаризацією.");
                    }
                }
                // Each reversal mirrors its correction with the opposite sign and the same unit
                // cost, tagged InventoryReversal and referencing the inventory, so the per-product
                // sum over the inventory's movements returns to zero.
                foreach (var correction in corrections)
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)VALUES(@p,@w,'InventoryReversal',@qty,@cost,'Inventory',@id,@user,@at);";
                        cmd.Parameters.AddWithValue("@p", correction.Item1); cmd.Parameters.AddWithValue("@w", warehouse); cmd.Parameters.AddWithValue("@qty", ToDb(-correction.Item2)); cmd.Parameters.AddWithValue("@cost", ToDb(correction.Item3)); cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@user", user.Id); cmd.Parameters.AddWithValue("@at", now); cmd.ExecuteNonQuery();
                    }
                }
                using (var run = connection.CreateCommand())
                {
                    run.Transaction = tx;
                    // The cancelled_at IS NULL condition makes the update touch exactly one row
                    // only while the run is still active. Zero rows means another call already
                    // cancelled it, and the throw discards the reversals inserted above.
                    run.CommandText = "UPDATE inventory_posting_history SET cancelled_at=@at,cancelled_by=@user,cancel_reason=@reason WHERE id=@run AND cancelled_at IS NULL;";
                    run.Parameters.AddWithValue("@at", now); run.Parameters.AddWithValue("@user", user.Id); run.Parameters.AddWithValue("@reason", reason); run.Parameters.AddWithValue("@run", runId);
                    if (run.ExecuteNonQuery() != 1) throw new InvalidOperationException("Проведення вже скасовано.");
                    run.Parameters.Clear(); run.Transaction = tx;
                    // The same guard is applied to the document: its status moves from Posted to
                    // Cancelled only if it is still Posted inside this transaction.
                    run.CommandText = "UPDATE inventories SET status='Cancelled' WHERE id=@id AND status='Posted';";
                    run.Parameters.AddWithValue("@id", id);
                    if (run.ExecuteNonQuery() != 1) throw new InvalidOperationException("Стан інвентаризації змінився.");
                    run.Parameters.Clear();
                    // Final balance check over all Inventory movements of this document, across
                    // every posting run. It counts product/warehouse pairs whose movements do not
                    // net to zero within 0.000001. Any such pair aborts the whole cancel, so a
                    // committed cancel leaves this inventory's movements balanced.
                    run.CommandText = @"SELECT COUNT(*) FROM (SELECT product_id,warehouse_id FROM stock_movements WHERE reference_type='Inventory' AND reference_id=@id GROUP BY product_id,warehouse_id HAVING ABS(SUM(CAST(quantity AS REAL)))>0.000001);";
                    run.Parameters.AddWithValue("@id", id);
                    if (Convert.ToInt32(run.ExecuteScalar()) != 0) throw new InvalidOperationException("Скасування не збалансує записані складські коригування. Потрібна перевірка документа.");
                }
                // The audit details hold the document number, the reason and the reversed row
                // count, which is also the value returned.
                AddAudit(connection, tx, user.Id, "INVENTORY_CANCELLED", "Inventory", id, number + "; причина: " + reason + "; сторновано позицій: " + corrections.Count, now);
                // Commit is reached only after every check above has passed.
                tx.Commit(); return corrections.Count;
            }
        }

        /// <summary>
        /// Serializer for the snapshot_json column. It has a 64×1024×1024-character limit because a
        /// run stores every item row of an inventory, and a fresh instance is made on each call.
        /// </summary>
        static JavaScriptSerializer HistorySerializer() { return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }; }
        /// <summary>
        /// Returns the highest stock_movements id visible to this transaction, or 0 for an empty
        /// table. PostInventory reads it before and after inserting corrections to bound its run.
        /// </summary>
        static long LastStockId(SqliteConnection c, SqliteTransaction tx)
        {
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT COALESCE(MAX(id),0) FROM stock_movements;"; return Convert.ToInt64(cmd.ExecuteScalar()); }
        }
        /// <summary>
        /// Writes one inventory_posting_history row and returns its id. snapshot_json holds, for
        /// every item of the inventory in item order, the product details, the snapshot and actual
        /// quantities, the count time, the unit cost and the expected quantity at count time, so
        /// history still shows what was posted after the counts change. A userId of 0 is stored as
        /// NULL. The legacy, cancelledAt and reason arguments are passed only by
        /// ImportLegacyInventoryRun.
        /// </summary>
        static long RecordInventoryRun(SqliteConnection c, SqliteTransaction tx, long id, long userId, string postedAt, long start, long end, bool legacy = false, string cancelledAt = null, string reason = null)
        {
            var rows = new List<InventoryPostingRow>();
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // Expected-at-count is the snapshot quantity plus all movements for the product
                // and warehouse after snapshot_at and up to counted_at. Example: snapshot 10 and a
                // sale of -3 in that window give 7. For an uncounted item counted_at is NULL, the
                // comparison never holds, the sum falls back to 0, and the result is the snapshot
                // quantity.
                cmd.CommandText = @"SELECT ii.product_id,p.internal_code,p.name,p.unit_name,ii.expected_quantity,ii.actual_quantity,ii.counted_at,ii.unit_cost,
CAST(ii.expected_quantity AS REAL)+COALESCE((SELECT SUM(CAST(sm.quantity AS REAL)) FROM stock_movements sm
WHERE sm.product_id=ii.product_id AND sm.warehouse_id=i.warehouse_id AND sm.created_at>i.snapshot_at AND sm.created_at<=ii.counted_at),0)
FROM inventory_items ii JOIN inventories i ON i.id=ii.inventory_id JOIN products p ON p.id=ii.product_id WHERE i.id=@id ORDER BY ii.id;";
                cmd.Parameters.AddWithValue("@id", id);
                using (var reader = cmd.ExecuteReader()) while (reader.Read()) rows.Add(new InventoryPostingRow { ProductId = reader.GetInt64(0), InternalCode = reader.GetString(1), ProductName = reader.GetString(2), UnitName = reader.GetString(3), SnapshotQuantity = ToDecimal(reader.GetValue(4)), ActualQuantity = reader.IsDBNull(5) ? (decimal?)null : ToDecimal(reader.GetValue(5)), CountedAt = reader.IsDBNull(6) ? (DateTime?)null : ParseDate(reader.GetString(6)), UnitCost = ToDecimal(reader.GetValue(7)), ExpectedAtCount = ToDecimal(reader.GetValue(8)) });
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // last_insert_rowid() in the same command text returns the id of the row just
                // inserted on this connection.
                cmd.CommandText = "INSERT INTO inventory_posting_history(inventory_id,posted_at,posted_by,movement_start_id,movement_end_id,snapshot_json,is_legacy,cancelled_at,cancel_reason)\nVALUES(@id,@at,@user,@start,@end,@json,@legacy,@cancel,@reason);SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@at", postedAt); cmd.Parameters.AddWithValue("@user", userId == 0 ? DBNull.Value : (object)userId); cmd.Parameters.AddWithValue("@start", start); cmd.Parameters.AddWithValue("@end", end); cmd.Parameters.AddWithValue("@json", HistorySerializer().Serialize(rows)); cmd.Parameters.AddWithValue("@legacy", legacy ? 1 : 0); cmd.Parameters.AddWithValue("@cancel", cancelledAt ?? (object)DBNull.Value); cmd.Parameters.AddWithValue("@reason", reason ?? (object)DBNull.Value);
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }
        /// <summary>
        /// Returns the id of the inventory's history row that has no cancelled_at. When there is
        /// none, it records a legacy row from the existing movements. If several active rows exist,
        /// ExecuteScalar takes the first one returned.
        /// </summary>
        static long EnsureActiveInventoryRun(SqliteConnection c, SqliteTransaction tx, long id)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT id FROM inventory_posting_history WHERE inventory_id=@id AND cancelled_at IS NULL;";
                cmd.Parameters.AddWithValue("@id", id);
                object run = cmd.ExecuteScalar();
                if (run != null) return Convert.ToInt64(run);
            }
            return ImportLegacyInventoryRun(c, tx, id, false);
        }
        /// <summary>
        /// Builds a history row for an inventory that has none, using only data already in the
        /// database, and returns its id. With cancelled set to true, the row is stored already
        /// cancelled. ReopenCancelledInventory uses this so that the earlier posting still appears
        /// in GetPostingHistory.
        /// </summary>
        static long ImportLegacyInventoryRun(SqliteConnection c, SqliteTransaction tx, long id, bool cancelled)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // The columns are: the posting time (posted_at, else created_at); the posting user
                // (the latest INVENTORY_POSTED audit entry, else created_by, else 0); and the
                // range bounds taken from the inventory's InventoryCorrection ids. Start is the
                // smallest id minus one, so the exclusive lower bound still includes that id:
                // corrections 57 and 58 give start 56 and end 58. With no corrections, both bounds
                // are 0 and the range is empty.
                cmd.CommandText = @"SELECT COALESCE(posted_at,created_at),COALESCE((SELECT user_id FROM audit_log WHERE entity_type='Inventory' AND entity_id=i.id AND action='INVENTORY_POSTED' ORDER BY id DESC LIMIT 1),created_by,0),
COALESCE((SELECT MIN(id)-1 FROM stock_movements WHERE reference_type='Inventory' AND reference_id=i.id AND movement_type='InventoryCorrection'),0),
COALESCE((SELECT MAX(id) FROM stock_movements WHERE reference_type='Inventory' AND reference_id=i.id AND movement_type='InventoryCorrection'),0)
FROM inventories i WHERE i.id=@id;"; cmd.Parameters.AddWithValue("@id", id);
                string date; long user; long start; long end;
                // A user of 0 reaches RecordInventoryRun and is stored as a NULL posted_by.
                using (var r = cmd.ExecuteReader()) { if (!r.Read()) throw new InvalidOperationException("Інвентаризацію не знайдено."); date = r.GetString(0); user = r.GetInt64(1); start = r.GetInt64(2); end = r.GetInt64(3); }
                string cancelledAt = null;
                // Reuses the command with its @id parameter. The cancel time comes from the latest
                // INVENTORY_CANCELLED audit entry, or from the current UTC time when no such entry
                // exists.
                if (cancelled) { cmd.CommandText = "SELECT created_at FROM audit_log WHERE entity_type='Inventory' AND entity_id=@id AND action='INVENTORY_CANCELLED' ORDER BY id DESC LIMIT 1;"; cancelledAt = cmd.ExecuteScalar() as string ?? DateTime.UtcNow.ToString("o"); }
                return RecordInventoryRun(c, tx, id, user, date, start, end, true, cancelledAt, cancelled ? "Скасовано до появи історії проведень; збережено наявні підрахунки." : null);
            }
        }
        /// <summary>
        /// Lists every posting run of an inventory, newest first, including cancelled and legacy
        /// runs. Names of missing users come back as empty strings, a NULL reason comes back empty,
        /// and each run's item snapshot is deserialized from its JSON.
        /// </summary>
        public List<InventoryPostingRun> GetPostingHistory(long inventoryId)
        {
            var result = new List<InventoryPostingRun>(); using (var connection = OutPOSt.Infrastructure.Database.OpenConnection()) using (var cmd = connection.CreateCommand()) {
                cmd.CommandText = @"SELECT h.id,h.posted_at,COALESCE(u.display_name,''),h.cancelled_at,COALESCE(c.display_name,''),h.cancel_reason,h.is_legacy,h.snapshot_json
FROM inventory_posting_history h LEFT JOIN users u ON u.id=h.posted_by LEFT JOIN users c ON c.id=h.cancelled_by WHERE h.inventory_id=@id ORDER BY h.id DESC;"; cmd.Parameters.AddWithValue("@id", inventoryId);
                // A stored is_legacy value of 1 marks a run built by ImportLegacyInventoryRun.
                using (var r = cmd.ExecuteReader()) while (r.Read()) result.Add(new InventoryPostingRun{Id=r.GetInt64(0),PostedAt=ParseDate(r.GetString(1)),PostedBy=r.GetString(2),CancelledAt=r.IsDBNull(3)?(DateTime?)null:ParseDate(r.GetString(3)),CancelledBy=r.GetString(4),CancelReason=r.IsDBNull(5)?"":r.GetString(5),IsLegacy=r.GetInt64(6)==1,Items=HistorySerializer().Deserialize<List<InventoryPostingRow>>(r.GetString(7))});
            } return result;
        }

        /// <summary>
        /// Turns a Cancelled inventory back into a Draft without touching stock, keeping its counts
        /// and count times. It requires the inventory.count permission, movements of the inventory
        /// that net to zero per product and warehouse, and no active posting run.
        /// </summary>
        public void ReopenCancelledInventory(long id, User user)
        {
            PermissionService.Demand(user, "inventory.count", "повертати скасовану інвентаризацію в чернетку");
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            using (var tx = OutPOSt.Infrastructure.Database.BeginWriteTransaction(connection))
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT number FROM inventories WHERE id=@id AND status='Cancelled';"; cmd.Parameters.AddWithValue("@id", id);
                string number = cmd.ExecuteScalar() as string;
                if (number == null) throw new InvalidOperationException("Повернути в чернетку можна лише скасовану інвентаризацію. Оновіть список.");
                // This is the same balance query used at the end of CancelPostedInventory; the @id
                // parameter is kept from the first query.
                cmd.CommandText = @"SELECT COUNT(*) FROM (SELECT product_id,warehouse_id FROM stock_movements WHERE reference_type='Inventory' AND reference_id=@id GROUP BY product_id,warehouse_id HAVING ABS(SUM(CAST(quantity AS REAL)))>0.000001);";
                if (Convert.ToInt32(cmd.ExecuteScalar()) != 0) throw new InvalidOperationException("Складські коригування скасованої інвентаризації не збалансовані. Потрібна перевірка історії.");
                cmd.CommandText = "SELECT COUNT(*) FROM inventory_posting_history WHERE inventory_id=@id AND cancelled_at IS NULL;";
                // A run without cancelled_at means the history still shows a posting as in effect,
                // which contradicts the Cancelled status, so the reopen stops.
                if (Convert.ToInt32(cmd.ExecuteScalar()) != 0) throw new InvalidOperationException("У документі залишилося активне проведення. Потрібна перевірка історії.");
                cmd.CommandText = "SELECT COUNT(*) FROM inventory_posting_history WHERE inventory_id=@id;";
                bool hasHistory = Convert.ToInt32(cmd.ExecuteScalar()) != 0;
                // An inventory cancelled without any history row gets a legacy row stored already
                // cancelled, so its earlier posting stays visible after the reopen.
                if (!hasHistory) ImportLegacyInventoryRun(connection, tx, id, true);
                // posted_at is cleared so that PostInventory can set a new one. The status guard
                // makes the update fail if another call changed the document first.
                cmd.CommandText = "UPDATE inventories SET status='Draft',posted_at=NULL WHERE id=@id AND status='Cancelled';";
                if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Стан інвентаризації змінився.");
                AddAudit(connection, tx, user.Id, "INVENTORY_REOPENED", "Inventory", id, number + "; підрахунки та їхній час збережено; склад не змінено", DateTime.UtcNow.ToString("o"));
                tx.Commit();
            }
        }

        /// <summary>
        /// Throws when any counted item of this inventory has an equally recent or newer count of
        /// the same product in another Draft or Posted inventory of the same warehouse.
        /// PostInventory calls it so that an old count is not posted over a newer one; the message
        /// names the product and the later document.
        /// </summary>
        static void EnsureCountsNotSuperseded(SqliteConnection c, SqliteTransaction tx, long id)
        {
            using (var cmd = c.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = @"SELECT later.number,p.name FROM inventory_items current JOIN inventories original ON original.id=current.inventory_id
JOIN inventory_items counted ON counted.product_id=current.product_id JOIN inventories later ON later.id=counted.inventory_id JOIN products p ON p.id=current.product_id
WHERE original.id=@id AND current.actual_quantity IS NOT NULL AND later.id!=original.id AND later.warehouse_id=original.warehouse_id
AND later.status IN ('Draft','Posted') AND counted.actual_quantity IS NOT NULL AND counted.counted_at>=current.counted_at LIMIT 1;"; cmd.Parameters.AddWithValue("@id", id);
                using (var r = cmd.ExecuteReader()) if (r.Read()) throw new InvalidOperationException("Товар «" + r.GetString(1) + "» уже пораховано в пізнішій інвентаризації " + r.GetString(0) + ". Старий підрахунок не можна провести поверх нового. Перерахуйте товар зараз або очистіть його підрахунок у цій чернетці."); }
        }

        /// <summary>
        /// Returns only active warehouses, in id order.
        /// </summary>
        public List<Warehouse> GetWarehouses()
        {
            var result = new List<Warehouse>();
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT id, name FROM warehouses WHERE is_active=1 ORDER BY id;";
                using (var reader = cmd.ExecuteReader()) while (reader.Read()) result.Add(new Warehouse { Id = reader.GetInt64(0), Name = reader.GetString(1) });
            }
            return result;
        }

        /// <summary>
        /// Returns the newest write-offs first, at most limit rows. Each row carries the creator's
        /// display name (empty when the user is missing) and the number of item rows counted per
        /// document.
        /// </summary>
        public List<WriteOffDocument> GetRecentWriteOffs(int limit = 300)
        {
            var result = new List<WriteOffDocument>();
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
SELECT wo.id, wo.number, wo.warehouse_id, w.name, wo.reason, COALESCE(wo.comment,''), wo.status,
       wo.total_cost, COALESCE(u.display_name,''), wo.created_at, wo.posted_at,
       (SELECT COUNT(*) FROM write_off_items wi WHERE wi.write_off_id=wo.id)
FROM write_offs wo
JOIN warehouses w ON w.id=wo.warehouse_id
LEFT JOIN users u ON u.id=wo.created_by
ORDER BY wo.id DESC LIMIT @limit;";
                cmd.Parameters.AddWithValue("@limit", limit);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read()) result.Add(new WriteOffDocument { Id = reader.GetInt64(0), Number = reader.GetString(1), WarehouseId = reader.GetInt64(2), WarehouseName = reader.GetString(3), Reason = reader.GetString(4), Comment = reader.GetString(5), Status = reader.GetString(6), TotalCost = ToDecimal(reader.GetValue(7)), CreatedByName = reader.GetString(8), CreatedAt = ParseDate(reader.GetString(9)), PostedAt = reader.IsDBNull(10) ? (DateTime?)null : ParseDate(reader.GetString(10)), ItemCount = Convert.ToInt32(reader.GetValue(11)) });
            }
            return result;
        }

        public WriteOffDocument GetWriteOff(long id)
        {
            // The deferred transaction groups the several queries in ReadWriteOff so they read one
            // consistent state; it is committed even though nothing is written. Returns null when
            // the id does not exist.
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection()) using (var tx = connection.BeginTransaction(true)) { var result = ReadWriteOff(connection, tx, id); tx.Commit(); return result; }
        }

        /// <summary>
        /// Delegates to PostWriteOffSafe. The returned write-off id is, for a repeated operation
        /// id, the id stored by the first call.
        /// </summary>
        public long PostWriteOff(WriteOffDocument document, long userId)
        {
            return PostWriteOffSafe(document, userId);
        }

        /// <summary>
        /// Rewrites a posted write-off that has no batches, in place. Its items and WriteOff
        /// movements are deleted and inserted again from the document, keeping the warehouse, the
        /// number and the original posting time. It requires writeoff.edit and a matching Revision,
        /// and refuses when any old or new product now has batches or flow control.
        /// </summary>
        public void UpdateWriteOff(WriteOffDocument document, long userId)
        {
            if (document == null || document.Id <= 0) throw new InvalidOperationException("Не вибрано списання для редагування.");
            if (document.WarehouseId <= 0) throw new InvalidOperationException("Не вибрано склад.");
            if (string.IsNullOrWhiteSpace(document.Reason)) throw new InvalidOperationException("Вкажіть причину списання.");
            if (document.Items == null || document.Items.Count == 0) throw new InvalidOperationException("Додайте хоча б один товар.");
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            using (var tx = OutPOSt.Infrastructure.Database.BeginWriteTransaction(connection))
            {
                try
                {
                    DemandWriteOff(connection, tx, userId, "writeoff.edit");
                    WriteOffDocument current = ReadWriteOff(connection, tx, document.Id);
                    // Items whose Batches list is null or non-empty are refused together with
                    // batched or cancelled documents; such write-offs have to be cancelled and
                    // created again.
                    if (current == null || current.Status != "Posted" || current.HasBatches || document.Items.Any(i => i.Batches == null || i.Batches.Count > 0)) throw new InvalidOperationException("Партійне або скасоване списання не переписується. Відкрийте документ, скасуйте з причиною та створіть нове.");
                    // Revision is the hash that ReadWriteOff computes. A document read before any
                    // other change carries the same hash; anything else means the document was
                    // edited in between.
                    if (string.IsNullOrEmpty(document.Revision) || current.Revision != document.Revision) throw new InvalidOperationException("Документ змінився. Оновіть список.");
                    // The scope covers both the old and the new product ids, so a product removed
                    // by the edit is checked as well as one added.
                    var scope = new BatchReadScope(document.WarehouseId, current.Items.Concat(document.Items).Select(x=>x.ProductId));
                    // Reads the current batch state for the scope. A group that is
                    // flow-controlled, or that has any active batch with positive quantity, blocks
                    // the plain rewrite.
                    if (BatchExpiryRepository.Read(connection, tx, System.Threading.CancellationToken.None, scope).Groups.Any(g => g.FlowControlled || g.Active.Any(b => b.Quantity > 0))) throw new InvalidOperationException("Для цих товарів уже існують партії. Скасуйте старе списання й створіть нове з явним вибором партій.");
                    long oldWarehouse; string number, oldPostedAt;
                    // oldPostedAt falls back to created_at when posted_at is NULL, and becomes the
                    // timestamp of the rewritten movements below.
                    using (var cmd = connection.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "SELECT number,warehouse_id,COALESCE(posted_at,created_at) FROM write_offs WHERE id=@id AND status='Posted';"; cmd.Parameters.AddWithValue("@id", document.Id); using (var r = cmd.ExecuteReader()) { if (!r.Read()) throw new InvalidOperationException("Проведене списання не знайдено."); number=r.GetString(0); oldWarehouse=r.GetInt64(1); oldPostedAt=r.GetString(2);} }
                    if (oldWarehouse != document.WarehouseId) throw new InvalidOperationException("Склад проведеного списання змінювати не можна.");
                    decimal total = 0;
                    // The new lines are validated before the deletes below, so a bad line leaves
                    // the old rows in place. total is the unrounded sum of quantity × unit cost: 2
                    // × 1.255 plus 1 × 3 gives 5.51.
                    foreach (var item in document.Items) { if (item.ProductId <= 0 || item.Quantity <= 0) throw new InvalidOperationException("Перевірте товари та кількість у списанні."); total += item.Quantity * item.UnitCost; }
                    // Movements are deleted first, then items. Both are inserted again below
                    // inside the same transaction, so a failure anywhere rolls both deletions
                    // back.
                    using (var cmd = connection.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "DELETE FROM stock_movements WHERE reference_type='WriteOff' AND reference_id=@id;"; cmd.Parameters.AddWithValue("@id", document.Id); cmd.ExecuteNonQuery(); }
                    using (var cmd = connection.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "DELETE FROM write_off_items WHERE write_off_id=@id;"; cmd.Parameters.AddWithValue("@id", document.Id); cmd.ExecuteNonQuery(); }
                    // now is used only for the history record; the stock rows keep the original
                    // time.
                    string now = DateTime.UtcNow.ToString("o");
                    foreach (var item in document.Items)
                    {
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = @"
INSERT INTO write_off_items(write_off_id,product_id,quantity,unit_cost,line_total)
VALUES(@id,@product,@quantity,@cost,@total);";
                            cmd.Parameters.AddWithValue("@id", document.Id);
                            cmd.Parameters.AddWithValue("@product", item.ProductId);
                            cmd.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                            cmd.Parameters.AddWithValue("@cost", ToDb(item.UnitCost));
                            cmd.Parameters.AddWithValue("@total", ToDb(item.Quantity * item.UnitCost));
                            cmd.ExecuteNonQuery();
                        }
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = @"
INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@product,@warehouse,'WriteOff',@quantity,@cost,'WriteOff',@id,@user,@now);";
                            cmd.Parameters.AddWithValue("@product", item.ProductId);
                            cmd.Parameters.AddWithValue("@warehouse", document.WarehouseId);
                            cmd.Parameters.AddWithValue("@quantity", ToDb(-item.Quantity));
                            cmd.Parameters.AddWithValue("@cost", ToDb(item.UnitCost));
                            cmd.Parameters.AddWithValue("@id", document.Id);
                            cmd.Parameters.AddWithValue("@user", userId);
                            // Rewritten movements carry the original posting time, so stock totals
                            // as of any earlier moment, including inventory snapshots and
                            // expected-at-count windows, see the edit at the same point as the
                            // original lines.
                            cmd.Parameters.AddWithValue("@now", oldPostedAt);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"UPDATE write_offs SET reason=@reason,comment=@comment,total_cost=@total WHERE id=@id;";
                        cmd.Parameters.AddWithValue("@reason", document.Reason.Trim());
                        cmd.Parameters.AddWithValue("@comment", DbNullable(document.Comment));
                        cmd.Parameters.AddWithValue("@total", ToDb(total));
                        cmd.Parameters.AddWithValue("@id", document.Id);
                        cmd.ExecuteNonQuery();
                    }
                    // Passes the item count and the total rounded to two places. decimal.Round
                    // uses banker's rounding, so 5.505 becomes 5.50 and 5.515 becomes 5.52. A
                    // throw here reaches the catch and rolls back.
                    OutPOSt.Infrastructure.TransactionIntegrity.EnsureWriteOff(connection, tx, document.Id, document.Items.Count, decimal.Round(total, 2));
                    // WRecord maps this action text to WRITE_OFF_EDITED. The payload hash covers
                    // the id, the client revision, the reason, the comment and each line's
                    // product, quantity and cost. The document read before the rewrite is stored
                    // as the before snapshot.
                    WRecord(connection, tx, document.Id, userId, "Виправлено звичайне списання", document.Reason.Trim(), document.OperationId, WHash(new { document.Id, document.Revision, document.Reason, document.Comment, Items = document.Items.Select(x => new { x.ProductId, x.Quantity, x.UnitCost }).ToArray() }), now, current);
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Lists inventories newest first, with per-document totals from one query. TotalItems
        /// counts item rows, CountedCount counts rows with an actual quantity, and DifferenceCount
        /// counts rows whose count differs from expected-at-count by more than 0.000001. The LEFT
        /// JOIN keeps documents without items; their SUMs are NULL and read as 0.
        /// </summary>
        public List<InventoryDocument> GetInventories(int limit = 300)
        {
            var result = new List<InventoryDocument>();
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
SELECT i.id, i.number, i.warehouse_id, w.name, i.status, i.snapshot_at, COALESCE(i.comment,''),
       COALESCE(u.display_name,''), i.created_at, i.posted_at,
       COUNT(ii.id), SUM(CASE WHEN ii.actual_quantity IS NOT NULL THEN 1 ELSE 0 END),
       SUM(CASE WHEN ii.actual_quantity IS NOT NULL AND ABS(
           CAST(ii.actual_quantity AS REAL) - (
               CAST(ii.expected_quantity AS REAL) + COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
                   FROM stock_movements sm
                   WHERE sm.product_id=ii.product_id AND sm.warehouse_id=i.warehouse_id
                     AND sm.created_at>i.snapshot_at AND sm.created_at<=ii.counted_at),0)
           ))>0.000001 THEN 1 ELSE 0 END)
FROM inventories i
JOIN warehouses w ON w.id=i.warehouse_id
LEFT JOIN users u ON u.id=i.created_by
LEFT JOIN inventory_items ii ON ii.inventory_id=i.id
GROUP BY i.id ORDER BY i.id DESC LIMIT @limit;";
                cmd.Parameters.AddWithValue("@limit", limit);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read()) result.Add(new InventoryDocument { Id = reader.GetInt64(0), Number = reader.GetString(1), WarehouseId = reader.GetInt64(2), WarehouseName = reader.GetString(3), Status = reader.GetString(4), SnapshotAt = ParseDate(reader.GetString(5)), Comment = reader.GetString(6), CreatedByName = reader.GetString(7), CreatedAt = ParseDate(reader.GetString(8)), PostedAt = reader.IsDBNull(9) ? (DateTime?)null : ParseDate(reader.GetString(9)), TotalItems = reader.IsDBNull(10) ? 0 : Convert.ToInt32(reader.GetValue(10)), CountedCount = reader.IsDBNull(11) ? 0 : Convert.ToInt32(reader.GetValue(11)), DifferenceCount = reader.IsDBNull(12) ? 0 : Convert.ToInt32(reader.GetValue(12)) });
            }
            return result;
        }

        /// <summary>
        /// Creates a Draft inventory for a warehouse with one item row for every active Goods
        /// product, each holding the stock at the moment of creation, and returns its id.
        /// </summary>
        public long CreateInventory(long warehouseId, string comment, long userId)
        {
            if (warehouseId <= 0) throw new InvalidOperationException("Не вибрано склад.");
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            using (var tx = OutPOSt.Infrastructure.Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The same now value is written as snapshot_at and used as the cut-off for
                    // snapshot quantities. A movement at or before this instant is therefore in
                    // the snapshot, and any later one falls into the created_at > snapshot_at
                    // window of expected-at-count; no movement is in both.
                    string now = DateTime.UtcNow.ToString("o");
                    long id;
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // The number starts as 'PENDING' because it is derived from the row id,
                        // which is known only after the insert.
                        cmd.CommandText = @"
INSERT INTO inventories(number, warehouse_id, status, snapshot_at, comment, created_by, created_at, posted_at)
VALUES('PENDING', @warehouse, 'Draft', @now, @comment, @user, @now, NULL);
SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("@warehouse", warehouseId);
                        cmd.Parameters.AddWithValue("@now", now);
                        cmd.Parameters.AddWithValue("@comment", DbNullable(comment));
                        cmd.Parameters.AddWithValue("@user", userId);
                        id = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                    // D6 pads the id to six digits: id 42 gives INV-000042, and ids from 1,000,000
                    // upward get seven or more digits.
                    string number = "INV-" + id.ToString("D6");
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "UPDATE inventories SET number=@number WHERE id=@id;";
                        cmd.Parameters.AddWithValue("@number", number);
                        cmd.Parameters.AddWithValue("@id", id);
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // actual_quantity and counted_at start as NULL, marking every row
                        // uncounted. unit_cost copies the product's purchase price at creation
                        // time.
                        cmd.CommandText = @"
INSERT INTO inventory_items(inventory_id, product_id, expected_quantity, actual_quantity, counted_at, unit_cost)
SELECT @inventory, p.id,
       COALESCE((SELECT SUM(CAST(sm.quantity AS REAL)) FROM stock_movements sm
                 WHERE sm.product_id=p.id AND sm.warehouse_id=@warehouse AND sm.created_at<=@now), 0),
       NULL, NULL, p.purchase_price
FROM products p WHERE p.item_kind='Goods' AND p.is_active=1 ORDER BY p.id;";
                        cmd.Parameters.AddWithValue("@inventory", id);
                        cmd.Parameters.AddWithValue("@warehouse", warehouseId);
                        cmd.Parameters.AddWithValue("@now", now);
                        cmd.ExecuteNonQuery();
                    }
                    AddAudit(connection, tx, userId, "INVENTORY_CREATED", "Inventory", id, number + "; snapshot " + now, now);
                    tx.Commit();
                    return id;
                }
                catch { tx.Rollback(); throw; }
            }
        }

        // Creates one independent stocktake session for each selected warehouse.
        public List<InventoryDraftInfo> CreateNegativeStockAuditInventories(IDictionary<long, List<long>> productsByWarehouse, long userId)
        {
            // A null or empty map and a missing user id are refused up front, since nothing could
            // then be created or audited.
            if (productsByWarehouse == null || productsByWarehouse.Count == 0) throw new InvalidOperationException("Не вибрано позицій для контрольної інвентаризації.");
            if (userId <= 0) throw new InvalidOperationException("Не визначено користувача для журналу аудиту.");
            var created = new List<InventoryDraftInfo>();
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            using (var tx = OutPOSt.Infrastructure.Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // One timestamp serves all warehouses, so every document created by the call
                    // shares the same snapshot instant.
                    string now = DateTime.UtcNow.ToString("o");
                    // Warehouses are handled in ascending id order, so the documents, and their
                    // INV numbers, are created in that order.
                    foreach (var warehouse in productsByWarehouse.OrderBy(x => x.Key))
                    {
                        // A null list counts as empty, and zero, negative and repeated product ids
                        // are dropped. A warehouse left with no ids creates nothing.
                        var products = (warehouse.Value ?? new List<long>()).Where(x => x > 0).Distinct().ToList();
                        if (products.Count == 0) continue;

                        string warehouseName;
                        using (var read = connection.CreateCommand())
                        {
                            read.Transaction = tx;
                            read.CommandText = "SELECT name FROM warehouses WHERE id=@id;";
                            read.Parameters.AddWithValue("@id", warehouse.Key);
                            // Convert.ToString turns a missing row (null) into an empty string.
                            // The next check reports that as an unknown warehouse, which aborts
                            // the whole call.
                            warehouseName = Convert.ToString(read.ExecuteScalar(), CultureInfo.InvariantCulture);
                        }
                        if (string.IsNullOrWhiteSpace(warehouseName)) throw new InvalidOperationException("Склад #" + warehouse.Key + " не знайдено.");

                        long id;
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = @"
INSERT INTO inventories(number,warehouse_id,status,snapshot_at,comment,created_by,created_at,posted_at)
VALUES('PENDING',@warehouse,'Draft',@now,@comment,@user,@now,NULL);
SELECT last_insert_rowid();";
                            cmd.Parameters.AddWithValue("@warehouse", warehouse.Key);
                            cmd.Parameters.AddWithValue("@now", now);
                            // The comment tells staff to recount every line physically and states
                            // that no zero is filled in automatically; every document created here
                            // carries it.
                            cmd.Parameters.AddWithValue("@comment", "[АУДИТ ВІД’ЄМНИХ ЗАЛИШКІВ] Фізично перерахуйте кожну позицію. Нуль автоматично не підставляється.");
                            cmd.Parameters.AddWithValue("@user", userId);
                            id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                        }
                        string number = "INV-" + id.ToString("D6");
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = "UPDATE inventories SET number=@number WHERE id=@id;";
                            cmd.Parameters.AddWithValue("@number", number);
                            cmd.Parameters.AddWithValue("@id", id);
                            cmd.ExecuteNonQuery();
                        }
                        // The sum of affected rows over the loop tells how many selected products
                        // still had negative stock.
                        int inserted = 0;
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            // A product is inserted only if its stock in this warehouse as of now
                            // is below -0.000001. A product that is back to zero or positive, or
                            // that no longer exists, inserts no row. The snapshot quantity stored
                            // is that same negative sum.
                            cmd.CommandText = @"
INSERT INTO inventory_items(inventory_id,product_id,expected_quantity,actual_quantity,counted_at,unit_cost)
SELECT @inventory,p.id,
       COALESCE((SELECT SUM(CAST(sm.quantity AS REAL)) FROM stock_movements sm
                 WHERE sm.product_id=p.id AND sm.warehouse_id=@warehouse AND sm.created_at<=@now),0),
       NULL,NULL,p.purchase_price
FROM products p
WHERE p.id=@product
  AND COALESCE((SELECT SUM(CAST(sm.quantity AS REAL)) FROM stock_movements sm
                WHERE sm.product_id=p.id AND sm.warehouse_id=@warehouse AND sm.created_at<=@now),0) < -0.000001;";
                            // Parameters are declared once with fixed types and reassigned for
                            // each product, so one command serves the whole loop.
                            cmd.Parameters.Add("@inventory", SqliteType.Integer);
                            cmd.Parameters.Add("@product", SqliteType.Integer);
                            cmd.Parameters.Add("@warehouse", SqliteType.Integer);
                            cmd.Parameters.Add("@now", SqliteType.Text);
                            foreach (long product in products)
                            {
                                cmd.Parameters["@inventory"].Value = id;
                                cmd.Parameters["@product"].Value = product;
                                cmd.Parameters["@warehouse"].Value = warehouse.Key;
                                cmd.Parameters["@now"].Value = now;
                                inserted += cmd.ExecuteNonQuery();
                            }
                        }
                        // A document with no qualifying product is deleted again inside the
                        // transaction, so it is never committed.
                        if (inserted == 0)
                        {
                            using (var delete = connection.CreateCommand())
                            {
                                delete.Transaction = tx;
                                delete.CommandText = "DELETE FROM inventories WHERE id=@id;";
                                delete.Parameters.AddWithValue("@id", id);
                                delete.ExecuteNonQuery();
                            }
                            continue;
                        }
                        // The audit details record the warehouse name, how many products were
                        // selected and how many were actually included.
                        AddAudit(connection, tx, userId, "NEGATIVE_STOCK_AUDIT_INVENTORY_CREATED", "Inventory", id,
                                 number + "; warehouse=" + warehouseName + "; selected=" + products.Count + "; included_negative=" + inserted + "; actual quantities intentionally blank", now);
                        created.Add(new InventoryDraftInfo
                        {
                            InventoryId = id,
                            InventoryNumber = number,
                            WarehouseId = warehouse.Key,
                            WarehouseName = warehouseName,
                            IncludedProducts = inserted
                        });
                    }
                    // If every warehouse was skipped, the call throws and the catch rolls back;
                    // the message tells the user to refresh the audit because the stock has
                    // recovered.
                    if (created.Count == 0) throw new InvalidOperationException("Вибрані позиції вже не мають від’ємного залишку. Оновіть аудит.");
                    tx.Commit();
                    return created;
                }
                catch { tx.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Loads one inventory with its items, or returns null when the id does not exist. filter
        /// narrows the item list to products whose name, internal code or any barcode matches
        /// through contains_ci. The totals set at the end are computed over all items, regardless
        /// of the filter.
        /// </summary>
        public InventoryDocument GetInventory(long id, string filter = null)
        {
            InventoryDocument document = null;
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT i.id, i.number, i.warehouse_id, w.name, i.status, i.snapshot_at, COALESCE(i.comment,''),
       COALESCE(u.display_name,''), i.created_at, i.posted_at
FROM inventories i JOIN warehouses w ON w.id=i.warehouse_id
LEFT JOIN users u ON u.id=i.created_by WHERE i.id=@id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read()) return null;
                        document = new InventoryDocument
                        {
                            Id = reader.GetInt64(0), Number = reader.GetString(1), WarehouseId = reader.GetInt64(2),
                            WarehouseName = reader.GetString(3), Status = reader.GetString(4), SnapshotAt = ParseDate(reader.GetString(5)),
                            Comment = reader.GetString(6), CreatedByName = reader.GetString(7), CreatedAt = ParseDate(reader.GetString(8)),
                            PostedAt = reader.IsDBNull(9) ? (DateTime?)null : ParseDate(reader.GetString(9))
                        };
                    }
                }
                using (var cmd = connection.CreateCommand())
                {
                    // A null filter becomes empty, and @q='' then turns the filter off entirely.
                    string q = (filter ?? string.Empty).Trim();
                    // For uncounted rows, expected-at-count runs up to the current time instead of
                    // counted_at, showing what should be on the shelf now. Rows sort uncounted
                    // first, then by product name ignoring case.
                    cmd.CommandText = @"
SELECT ii.id, ii.inventory_id, ii.product_id, COALESCE(p.internal_code,''),
       COALESCE((SELECT pb.barcode FROM product_barcodes pb WHERE pb.product_id=p.id ORDER BY pb.id LIMIT 1),''),
       p.name, p.unit_name, ii.expected_quantity, ii.actual_quantity, ii.counted_at, ii.unit_cost,
       CAST(ii.expected_quantity AS REAL) + COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
           FROM stock_movements sm
           WHERE sm.product_id=ii.product_id AND sm.warehouse_id=i.warehouse_id
             AND sm.created_at>i.snapshot_at
             AND sm.created_at<=COALESCE(ii.counted_at, @now)),0) AS expected_at_count,
       COALESCE(p.sku,''),p.category_id,p.mini_t400_tax_number,p.is_active,p.is_weighted,
       COALESCE((SELECT GROUP_CONCAT(pb.barcode,' ') FROM product_barcodes pb WHERE pb.product_id=p.id),'')
FROM inventory_items ii
JOIN inventories i ON i.id=ii.inventory_id
JOIN products p ON p.id=ii.product_id
WHERE ii.inventory_id=@id
  AND (@q='' OR contains_ci(p.name,@q)=1 OR contains_ci(COALESCE(p.internal_code,''),@q)=1
       OR EXISTS(SELECT 1 FROM product_barcodes pb2 WHERE pb2.product_id=p.id AND contains_ci(pb2.barcode,@q)=1))
ORDER BY CASE WHEN ii.actual_quantity IS NULL THEN 0 ELSE 1 END, p.name COLLATE NOCASE;";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@q", q);
                    // Uses the same round-trip UTC format as the stored created_at values, so the
                    // string comparison inside the query orders correctly.
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read()) document.Items.Add(new InventoryItem
                        {
                            Id = reader.GetInt64(0), InventoryId = reader.GetInt64(1), ProductId = reader.GetInt64(2),
                            InternalCode = reader.GetString(3), Barcode = reader.GetString(4), ProductName = reader.GetString(5), UnitName = reader.GetString(6),
                            SnapshotQuantity = ToDecimal(reader.GetValue(7)), ActualQuantity = reader.IsDBNull(8) ? (decimal?)null : ToDecimal(reader.GetValue(8)),
                            CountedAt = reader.IsDBNull(9) ? (DateTime?)null : ParseDate(reader.GetString(9)), UnitCost = ToDecimal(reader.GetValue(10)), ExpectedAtCount = ToDecimal(reader.GetValue(11)),
                            Sku = reader.GetString(12), CategoryId = reader.IsDBNull(13) ? (long?)null : reader.GetInt64(13), TaxNumber = reader.GetInt32(14), IsActive = reader.GetInt32(15) != 0, IsWeighted = reader.GetInt32(16) != 0, AllBarcodes = reader.GetString(17)
                        });
                }
                // Keys are product ids, so each product is expected at most once per inventory;
                // ToDictionary throws on a repeated key.
                var lookup = document.Items.ToDictionary(x => x.ProductId);
                using (var cmd = connection.CreateCommand())
                {
                    // Collects the suppliers of each inventory product from posted purchases into
                    // the same warehouse. A purchase line counts when its session is Posted, or
                    // when it has no session and the purchase itself is Posted. DISTINCT keeps one
                    // row per product and supplier.
                    cmd.CommandText = @"SELECT DISTINCT pi.product_id,p.supplier_id FROM purchase_items pi JOIN purchases p ON p.id=pi.purchase_id
LEFT JOIN purchase_sessions ps ON ps.id=pi.session_id JOIN inventories i ON i.warehouse_id=p.warehouse_id
JOIN inventory_items ii ON ii.inventory_id=i.id AND ii.product_id=pi.product_id
WHERE i.id=@id AND (ps.status='Posted' OR (pi.session_id IS NULL AND p.status='Posted')) AND p.supplier_id IS NOT NULL;";
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var reader = cmd.ExecuteReader()) while (reader.Read()) { InventoryItem item; if (lookup.TryGetValue(reader.GetInt64(0), out item)) item.SupplierIds.Add(reader.GetInt64(1)); }
                }
            }
            // These three helpers each open their own connection and ignore the filter, so the
            // counts describe the full document even when Items is filtered.
            document.TotalItems = CountInventoryItems(id);
            document.CountedCount = CountCountedInventoryItems(id);
            document.DifferenceCount = CountInventoryDifferences(id);
            return document;
        }

        /// <summary>
        /// Adds a product to a Draft inventory if it is not already present. Its snapshot quantity
        /// is the stock as of the inventory's snapshot_at, not now, so it compares on the same
        /// basis as the rows created with the document. If the inventory is not a Draft, or either
        /// id does not exist, nothing is inserted and no error is raised.
        /// </summary>
        public void EnsureInventoryProduct(long inventoryId, long productId)
        {
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            using (var tx = OutPOSt.Infrastructure.Database.BeginWriteTransaction(connection))
            {
                try
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"
INSERT OR IGNORE INTO inventory_items(inventory_id, product_id, expected_quantity, actual_quantity, counted_at, unit_cost)
SELECT i.id, p.id,
       COALESCE((SELECT SUM(CAST(sm.quantity AS REAL)) FROM stock_movements sm
                 WHERE sm.product_id=p.id AND sm.warehouse_id=i.warehouse_id AND sm.created_at<=i.snapshot_at),0),
       NULL, NULL, p.purchase_price
FROM inventories i CROSS JOIN products p
WHERE i.id=@inventory AND p.id=@product AND i.status='Draft';";
                        cmd.Parameters.AddWithValue("@inventory", inventoryId);
                        cmd.Parameters.AddWithValue("@product", productId); cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Loads the whole unfiltered document and picks the matching item, returning null when
        /// either the inventory or the product's row is absent.
        /// </summary>
        public InventoryItem GetInventoryItemByProduct(long inventoryId, long productId)
        {
            InventoryDocument document = GetInventory(inventoryId);
            if (document == null) return null;
            foreach (var item in document.Items) if (item.ProductId == productId) return item;
            return null;
        }

        /// <summary>
        /// Returns the expected quantity of a product at a given local time: its snapshot quantity
        /// plus the movements after the snapshot up to that moment. Returns 0 when the product is
        /// not in the inventory, because ExecuteScalar then yields null.
        /// </summary>
        public decimal GetExpectedAt(long inventoryId, long productId, DateTime countLocalTime)
        {
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
SELECT CAST(ii.expected_quantity AS REAL) + COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
FROM stock_movements sm
WHERE sm.product_id=ii.product_id AND sm.warehouse_id=i.warehouse_id
  AND sm.created_at>i.snapshot_at AND sm.created_at<=@at),0)
FROM inventory_items ii JOIN inventories i ON i.id=ii.inventory_id
WHERE ii.inventory_id=@inventory AND ii.product_id=@product;";
                cmd.Parameters.AddWithValue("@inventory", inventoryId);
                cmd.Parameters.AddWithValue("@product", productId);
                // The local time is converted to UTC round-trip text so it compares correctly with
                // the stored created_at strings.
                cmd.Parameters.AddWithValue("@at", countLocalTime.ToUniversalTime().ToString("o"));
                return ToDecimal(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Saves one item's count without a transaction. Only rows of a Draft inventory are
        /// updated; for any other status, or a wrong item id, the update touches no row and returns
        /// silently.
        /// </summary>
        public void SaveInventoryItem(long inventoryId, InventoryItem item)
        {
            if (item == null) return;
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
UPDATE inventory_items
SET actual_quantity=@actual, counted_at=@counted
WHERE id=@id AND inventory_id=@inventory
  AND EXISTS(SELECT 1 FROM inventories i WHERE i.id=@inventory AND i.status='Draft');";
                cmd.Parameters.AddWithValue("@actual", item.ActualQuantity.HasValue ? (object)ToDb(item.ActualQuantity.Value) : DBNull.Value);
                // A count is timestamped with the item's CountedAt, or with the local current time
                // when that is unset, and then stored as UTC. Clearing ActualQuantity also clears
                // counted_at, making the row uncounted again.
                cmd.Parameters.AddWithValue("@counted", item.ActualQuantity.HasValue ? (object)(item.CountedAt ?? DateTime.Now).ToUniversalTime().ToString("o") : DBNull.Value);
                cmd.Parameters.AddWithValue("@id", item.Id);
                cmd.Parameters.AddWithValue("@inventory", inventoryId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the comment and every item's count of a Draft inventory in one transaction. A
        /// missing inventory reads as an empty status and gets the same not-editable error.
        /// </summary>
        public void SaveInventory(InventoryDocument inventory, long userId)
        {
            if (inventory == null) throw new ArgumentNullException("inventory");
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            using (var tx = OutPOSt.Infrastructure.Database.BeginWriteTransaction(connection))
            {
                try
                {
                    using (var check = connection.CreateCommand())
                    {
                        check.Transaction = tx;
                        check.CommandText = "SELECT status FROM inventories WHERE id=@id;";
                        check.Parameters.AddWithValue("@id", inventory.Id);
                        // The status comparison ignores case.
                        if (!string.Equals(Convert.ToString(check.ExecuteScalar()), "Draft", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Проведену інвентаризацію не можна редагувати.");
                    }
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "UPDATE inventories SET comment=@comment WHERE id=@id;";
                        cmd.Parameters.AddWithValue("@comment", DbNullable(inventory.Comment));
                        cmd.Parameters.AddWithValue("@id", inventory.Id);
                        cmd.ExecuteNonQuery();
                    }
                    // A null Items list saves only the comment. Items are matched by id and
                    // inventory id, so rows that belong to other inventories are left alone.
                    foreach (var item in inventory.Items ?? new List<InventoryItem>())
                    {
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = @"
UPDATE inventory_items
SET actual_quantity=@actual, counted_at=@counted
WHERE id=@id AND inventory_id=@inventory;";
                            cmd.Parameters.AddWithValue("@actual", item.ActualQuantity.HasValue ? (object)ToDb(item.ActualQuantity.Value) : DBNull.Value);
                            cmd.Parameters.AddWithValue("@counted", item.ActualQuantity.HasValue ? (object)(item.CountedAt ?? DateTime.Now).ToUniversalTime().ToString("o") : DBNull.Value);
                            cmd.Parameters.AddWithValue("@id", item.Id);
                            cmd.Parameters.AddWithValue("@inventory", inventory.Id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Posts a Draft inventory. For each counted item, the difference between the actual
        /// quantity and expected-at-count becomes an InventoryCorrection movement; the run is
        /// recorded in history with its movement id range; and the status becomes Posted. Returns
        /// the counts of counted, uncounted and corrected items and the net quantity change.
        /// </summary>
        public InventoryPostResult PostInventory(long inventoryId, long userId)
        {
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            using (var tx = OutPOSt.Infrastructure.Database.BeginWriteTransaction(connection))
            {
                try
                {
                    long warehouseId; string number, status;
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "SELECT warehouse_id, number, status FROM inventories WHERE id=@id;";
                        cmd.Parameters.AddWithValue("@id", inventoryId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (!reader.Read()) throw new InvalidOperationException("Інвентаризацію не знайдено.");
                            warehouseId = reader.GetInt64(0); number = reader.GetString(1); status = reader.GetString(2);
                        }
                    }
                    // Case-insensitive status check. Any non-Draft status, including Cancelled,
                    // gets the already-posted message.
                    if (!string.Equals(status, "Draft", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Інвентаризацію вже проведено.");
                    var result = new InventoryPostResult();
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // SUM over no rows is NULL and is read as 0 counted. Uncounted items stay
                        // as they are and produce no correction.
                        cmd.CommandText = @"
SELECT COUNT(*), SUM(CASE WHEN actual_quantity IS NOT NULL THEN 1 ELSE 0 END)
FROM inventory_items WHERE inventory_id=@id;";
                        cmd.Parameters.AddWithValue("@id", inventoryId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            reader.Read();
                            int total = Convert.ToInt32(reader.GetValue(0));
                            result.CountedItems = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
                            result.UncountedItems = total - result.CountedItems;
                        }
                    }
                    if (result.CountedItems == 0) throw new InvalidOperationException("Не пораховано жодного товару.");
                    string now = DateTime.UtcNow.ToString("o");
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // Rejects counts that are negative, lack a time, or are timed before
                        // snapshot_at or after now. The time limits keep the expected-at-count
                        // window inside the span between the snapshot and the posting.
                        cmd.CommandText = @"SELECT COUNT(*) FROM inventory_items ii JOIN inventories i ON i.id=ii.inventory_id
WHERE i.id=@id AND ii.actual_quantity IS NOT NULL AND (CAST(ii.actual_quantity AS REAL)<0 OR ii.counted_at IS NULL OR ii.counted_at<i.snapshot_at OR ii.counted_at>@now);";
                        cmd.Parameters.AddWithValue("@id", inventoryId); cmd.Parameters.AddWithValue("@now", now);
                        if (Convert.ToInt32(cmd.ExecuteScalar()) != 0) throw new InvalidOperationException("Перевірте кількість і час підрахунку товарів: час має бути між початком інвентаризації та поточним моментом.");
                    }
                    EnsureCountsNotSuperseded(connection, tx, inventoryId);
                    // postingStart is the largest movement id before any correction of this run.
                    // Both run bounds start equal to it, and the end is raised after the
                    // corrections are inserted. Example: a max id of 120 and three corrections
                    // give the range (120, 123].
                    long postingStart = LastStockId(connection, tx);
                    // The run is recorded before any correction exists, so its snapshot JSON shows
                    // expected-at-count values that do not include this posting's own movements.
                    long postingRunId = RecordInventoryRun(connection, tx, inventoryId, userId, now, postingStart, postingStart);
                    var corrections = new List<Tuple<long, decimal, decimal>>();
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // diff = actual − (snapshot + movements after snapshot_at up to
                        // counted_at). Example: snapshot 10, a sale of -3 before the count, and a
                        // count of 6 give an expected value of 7 and a diff of -1, so a correction
                        // of -1 is written.
                        cmd.CommandText = @"
SELECT ii.product_id,
       CAST(ii.actual_quantity AS REAL) - (CAST(ii.expected_quantity AS REAL) + COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
          FROM stock_movements sm
          WHERE sm.product_id=ii.product_id AND sm.warehouse_id=i.warehouse_id
            AND sm.created_at>i.snapshot_at AND sm.created_at<=ii.counted_at),0)) AS diff,
       ii.unit_cost
FROM inventory_items ii
JOIN inventories i ON i.id=ii.inventory_id
WHERE ii.inventory_id=@id AND ii.actual_quantity IS NOT NULL;";
                        cmd.Parameters.AddWithValue("@id", inventoryId);
                        using (var reader = cmd.ExecuteReader())
                            while (reader.Read()) corrections.Add(Tuple.Create(reader.GetInt64(0), ToDecimal(reader.GetValue(1)), ToDecimal(reader.GetValue(2))));
                    }
                    foreach (var correction in corrections)
                    {
                        decimal diff = correction.Item2;
                        // Differences within 0.000001 count as a match and write no movement,
                        // keeping REAL rounding noise out of the ledger.
                        if (Math.Abs(diff) < 0.000001M) continue;
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = @"
INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost,
                            reference_type, reference_id, user_id, created_at)
VALUES(@product, @warehouse, 'InventoryCorrection', @quantity, @cost, 'Inventory', @reference, @user, @now);";
                            cmd.Parameters.AddWithValue("@product", correction.Item1);
                            cmd.Parameters.AddWithValue("@warehouse", warehouseId);
                            cmd.Parameters.AddWithValue("@quantity", ToDb(diff));
                            cmd.Parameters.AddWithValue("@cost", ToDb(correction.Item3));
                            cmd.Parameters.AddWithValue("@reference", inventoryId);
                            cmd.Parameters.AddWithValue("@user", userId);
                            cmd.Parameters.AddWithValue("@now", now);
                            cmd.ExecuteNonQuery();
                        }
                        // NetQuantityCorrection is the signed sum: corrections of -1 and +3 give
                        // 2.
                        result.CorrectedItems++; result.NetQuantityCorrection += diff;
                    }
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // LastStockId now returns the id of the last correction, or postingStart
                        // when none was written, which leaves an empty range.
                        cmd.CommandText = "UPDATE inventory_posting_history SET movement_end_id=@end WHERE id=@id;";
                        cmd.Parameters.AddWithValue("@end", LastStockId(connection, tx)); cmd.Parameters.AddWithValue("@id", postingRunId);
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // The Draft guard catches a second posting that got past the earlier
                        // status read. Zero affected rows throws, and the catch rolls back
                        // everything above.
                        cmd.CommandText = "UPDATE inventories SET status='Posted', posted_at=@now WHERE id=@id AND status='Draft';";
                        cmd.Parameters.AddWithValue("@now", now); cmd.Parameters.AddWithValue("@id", inventoryId);
                        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("Інвентаризацію вже було проведено або змінено іншою операцією.");
                    }
                    AddAudit(connection, tx, userId, "INVENTORY_POSTED", "Inventory", inventoryId, number + "; counted=" + result.CountedItems + "; corrections=" + result.CorrectedItems + "; uncounted=" + result.UncountedItems, now);
                    // Passes the corrected count and the start id for a final integrity check; a
                    // throw there still rolls back.
                    OutPOSt.Infrastructure.TransactionIntegrity.EnsureInventory(connection, tx, inventoryId, result.CorrectedItems, postingStart);
                    tx.Commit();
                    return result;
                }
                catch { tx.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Both counts run on their own connection, outside any transaction of the caller.
        /// </summary>
        int CountInventoryItems(long id) { return ScalarCount("SELECT COUNT(*) FROM inventory_items WHERE inventory_id=@id;", id); }
        int CountCountedInventoryItems(long id) { return ScalarCount("SELECT COUNT(*) FROM inventory_items WHERE inventory_id=@id AND actual_quantity IS NOT NULL;", id); }
        /// <summary>
        /// Counts counted items whose actual quantity differs from expected-at-count by more than
        /// 0.000001, the same rule PostInventory uses to decide whether to write a correction.
        /// </summary>
        int CountInventoryDifferences(long id)
        {
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
SELECT COUNT(*) FROM inventory_items ii JOIN inventories i ON i.id=ii.inventory_id
WHERE ii.inventory_id=@id AND ii.actual_quantity IS NOT NULL
AND ABS(CAST(ii.actual_quantity AS REAL) - (CAST(ii.expected_quantity AS REAL) + COALESCE((SELECT SUM(CAST(sm.quantity AS REAL))
FROM stock_movements sm WHERE sm.product_id=ii.product_id AND sm.warehouse_id=i.warehouse_id
AND sm.created_at>i.snapshot_at AND sm.created_at<=ii.counted_at),0)))>0.000001;";
                cmd.Parameters.AddWithValue("@id", id);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }
        int ScalarCount(string sql, long id)
        {
            using (var connection = OutPOSt.Infrastructure.Database.OpenConnection()) using (var cmd = connection.CreateCommand()) { cmd.CommandText = sql; cmd.Parameters.AddWithValue("@id", id); return Convert.ToInt32(cmd.ExecuteScalar()); }
        }
        /// <summary>
        /// Writes an audit_log row inside the caller's transaction, so it commits or rolls back
        /// with the change it describes. Null details become an empty string.
        /// </summary>
        static void AddAudit(SqliteConnection connection, SqliteTransaction tx, long userId, string action, string entityType, long entityId, string details, string now)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@user, @action, @entityType, @entityId, @details, @now);";
                cmd.Parameters.AddWithValue("@user", userId);
                cmd.Parameters.AddWithValue("@action", action);
                cmd.Parameters.AddWithValue("@entityType", entityType);
                cmd.Parameters.AddWithValue("@entityId", entityId);
                cmd.Parameters.AddWithValue("@details", details ?? string.Empty);
                cmd.Parameters.AddWithValue("@now", now);
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Blank or whitespace-only text is stored as NULL; other text is trimmed, so "  note "
        /// becomes "note".
        /// </summary>
        static object DbNullable(string value) { return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim(); }
        /// <summary>
        /// Decimals are stored as invariant-culture text, so 1234.5m becomes "1234.5" regardless of
        /// the machine's decimal separator. This is why the SQL casts quantities to REAL before
        /// summing.
        /// </summary>
        static string ToDb(decimal value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads numeric columns that may hold text, integer or REAL values: the value is formatted
        /// with the invariant culture and parsed back. Null, DBNull and unparseable values all
        /// become 0, so a damaged value reads as zero rather than throwing.
        /// </summary>
        static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            decimal result;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0;
        }
        /// <summary>
        /// Parses the stored round-trip strings keeping their UTC kind, then converts them to local
        /// time; an unparseable string becomes DateTime.MinValue.
        /// </summary>
        static DateTime ParseDate(string value)
        {
            DateTime date;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date) ? date.ToLocalTime() : DateTime.MinValue;
        }

/// <summary>
/// Throws unless the stored write-off is still a Draft with the same operation id and the same
/// revision hash as the request, so a save, delete or post works only on the version the user last
/// read.
/// </summary>
static void DemandCurrentDraft(SqliteConnection c,SqliteTransaction tx,WriteOffDocument request){ var current=ReadWriteOff(c,tx,request.Id); if(current==null||current.Status!="Draft"||current.OperationId!=request.OperationId||string.IsNullOrEmpty(request.Revision)||current.Revision!=request.Revision) throw new InvalidOperationException("Чернетка змінилася або вже проведена. Оновіть список і відкрийте її знову."); }
/// <summary>
/// Batch payloads are deleted before their items because they point at item ids.
/// </summary>
static void ClearDraftItems(SqliteConnection c,SqliteTransaction tx,long id){ using(var cmd=WQ(c,tx,"DELETE FROM write_off_draft_batches WHERE item_id IN(SELECT id FROM write_off_items WHERE write_off_id=@id)","@id",id)) cmd.ExecuteNonQuery(); using(var cmd=WQ(c,tx,"DELETE FROM write_off_items WHERE write_off_id=@id","@id",id)) cmd.ExecuteNonQuery(); }
/// <summary>
/// Creates (Id 0) or replaces (Id &gt; 0) a write-off draft without touching stock, and returns it
/// re-read with its new revision. Limits: at most 10,000 lines with distinct products, quantities
/// within ±1,000,000, unit costs within ±1,000,000,000, and non-null batch lists; an empty item
/// list is accepted. On update, the items are cleared and rewritten and the draft revision is
/// incremented, so any copy read earlier no longer matches. A new draft is first numbered from its
/// operation id, then renumbered WO- plus its six-digit row id, and its operation id is saved in
/// write_off_draft_state.
/// </summary>
public WriteOffDocument SaveWriteOffDraft(WriteOffDocument request,long user){ if(request==null||request.Id<0||request.OperationId==Guid.Empty||request.WarehouseId<=0||(request.Reason??"").Length>1000||(request.Comment??"").Length>1000) throw new InvalidOperationException("Перевірте склад, причину й коментар чернетки."); if(request.Items==null||request.Items.Count>10000||request.Items.Any(x=>x==null||x.ProductId<=0||Math.Abs(x.Quantity)>1000000||Math.Abs(x.UnitCost)>1000000000||x.Batches==null||x.Batches.Count>10000||x.Batches.Any(b=>b==null))||request.Items.Select(x=>x.ProductId).Distinct().Count()!=request.Items.Count) throw new InvalidOperationException("Перевірте товари та кількості чернетки."); using(var c=OutPOSt.Infrastructure.Database.OpenConnection()) using(var tx=OutPOSt.Infrastructure.Database.BeginWriteTransaction(c)){ DemandWriteOff(c,tx,user,"writeoff.create"); long id=request.Id; string now=DateTime.UtcNow.ToString("o"); decimal total=request.Items.Sum(x=>x.LineTotal); if(id>0){ DemandCurrentDraft(c,tx,request); ClearDraftItems(c,tx,id); using(var cmd=WQ(c,tx,"UPDATE write_offs SET warehouse_id=@w,reason=@r,comment=@c,total_cost=@t WHERE id=@id AND status='Draft'","@w",request.WarehouseId,"@r",request.Reason??"","@c",request.Comment??"","@t",ToDb(total),"@id",id)) cmd.ExecuteNonQuery(); using(var cmd=WQ(c,tx,"UPDATE write_off_draft_state SET revision=revision+1 WHERE writeoff_id=@id","@id",id)) cmd.ExecuteNonQuery(); } else { using(var cmd=WQ(c,tx,"INSERT INTO write_offs(number,warehouse_id,reason,comment,status,total_cost,created_by,created_at) VALUES(@n,@w,@r,@c,'Draft',@t,@u,@at);SELECT last_insert_rowid();","@n","DRAFT-"+request.OperationId.ToString("N"),"@w",request.WarehouseId,"@r",request.Reason??"","@c",request.Comment??"","@t",ToDb(total),"@u",user,"@at",now)) id=Convert.ToInt64(cmd.ExecuteScalar()); using(var cmd=WQ(c,tx,"UPDATE write_offs SET number=@n WHERE id=@id","@n","WO-"+id.ToString("D6"),"@id",id)) cmd.ExecuteNonQuery(); using(var cmd=WQ(c,tx,"INSERT INTO write_off_draft_state(writeoff_id,operation_id) VALUES(@id,@op)","@id",id,"@op",request.OperationId.ToString("D"))) cmd.ExecuteNonQuery(); }
// Each line is inserted with its LineTotal. Chosen batches are kept only as a JSON payload per
// item, with no allocations and no stock change until posting.
foreach(var item in request.Items){ long item_id; using(var cmd=WQ(c,tx,"INSERT INTO write_off_items(write_off_id,product_id,quantity,unit_cost,line_total) VALUES(@id,@p,@q,@c,@t);SELECT last_insert_rowid();","@id",id,"@p",item.ProductId,"@q",ToDb(item.Quantity),"@c",ToDb(item.UnitCost),"@t",ToDb(item.LineTotal))) item_id=Convert.ToInt64(cmd.ExecuteScalar()); if(item.Batches.Count>0) using(var cmd=WQ(c,tx,"INSERT INTO write_off_draft_batches(item_id,payload_json) VALUES(@id,@payload)","@id",item_id,"@payload",WJson(item.Batches))) cmd.ExecuteNonQuery(); }
// The returned document is read inside the transaction before commit, so its revision matches
// exactly what was saved.
AddAudit(c,tx,user,"WRITE_OFF_DRAFT_SAVED","WriteOff",id,"Чернетку збережено без зміни залишків",now); var result=ReadWriteOff(c,tx,id); tx.Commit(); return result; } }
/// <summary>
/// Deletes a draft the caller last read, requiring writeoff.create and the current revision; its
/// item rows and batch payloads are removed first. The delete is limited to status Draft, so it
/// never matches a posted document.
/// </summary>
public void DeleteWriteOffDraft(WriteOffDocument request,long user){ if(request==null||request.Id<=0) throw new InvalidOperationException("Оберіть чернетку."); using(var c=OutPOSt.Infrastructure.Database.OpenConnection()) using(var tx=OutPOSt.Infrastructure.Database.BeginWriteTransaction(c)){ DemandWriteOff(c,tx,user,"writeoff.create"); DemandCurrentDraft(c,tx,request); ClearDraftItems(c,tx,request.Id); using(var cmd=WQ(c,tx,"DELETE FROM write_offs WHERE id=@id AND status='Draft'","@id",request.Id)) if(cmd.ExecuteNonQuery()!=1) throw new InvalidOperationException("Чернетка змінилася."); AddAudit(c,tx,user,"WRITE_OFF_DRAFT_DELETED","WriteOff",request.Id,"Незавершене списання відкинуто",DateTime.UtcNow.ToString("o")); tx.Commit(); } }
static string WJson(object x){ return new JavaScriptSerializer{MaxJsonLength=16*1024*1024}.Serialize(x); } static string WHash(object x){ using(var sha=System.Security.Cryptography.SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(WJson(x)))); } static SqliteCommand WQ(SqliteConnection c,SqliteTransaction tx,string sql,params object[] args){ var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText=sql; for(int i=0;i<args.Length;i+=2) cmd.Parameters.AddWithValue((string)args[i],args[i+1]??DBNull.Value); return cmd; }
/// <summary>
/// Creates, when absent, the tables used by batch write-offs, their history and their drafts,
/// without a transaction. batch_writeoff_allocations allows one row per item and batch; the unique
/// operation_id in writeoff_history is what lets WRetry recognise a repeated command;
/// write_off_draft_state keeps one operation id and revision per draft; write_off_draft_batches
/// holds one JSON payload per item.
/// </summary>
internal static void EnsureWriteOffSchema(SqliteConnection c){ using(var cmd=WQ(c,null,@"CREATE TABLE IF NOT EXISTS batch_writeoff_allocations(
id INTEGER PRIMARY KEY AUTOINCREMENT,item_id INTEGER NOT NULL REFERENCES write_off_items(id),
batch_id INTEGER NOT NULL REFERENCES inventory_batches(id),quantity TEXT NOT NULL,snapshot_json TEXT NOT NULL,
root_session_id INTEGER NULL REFERENCES purchase_sessions(id),UNIQUE(item_id,batch_id));
CREATE INDEX IF NOT EXISTS ix_batch_writeoff_source ON batch_writeoff_allocations(batch_id);
CREATE INDEX IF NOT EXISTS ix_batch_writeoff_root ON batch_writeoff_allocations(root_session_id);
CREATE TABLE IF NOT EXISTS writeoff_history(id INTEGER PRIMARY KEY AUTOINCREMENT,
writeoff_id INTEGER NOT NULL REFERENCES write_offs(id),action TEXT NOT NULL,reason TEXT NOT NULL,
snapshot_json TEXT NOT NULL,user_id INTEGER NOT NULL REFERENCES users(id),created_at TEXT NOT NULL,
operation_id TEXT NOT NULL UNIQUE,payload_hash TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_writeoff_history_document ON writeoff_history(writeoff_id,id);")) cmd.ExecuteNonQuery(); using(var cmd=WQ(c,null,@"CREATE TABLE IF NOT EXISTS write_off_draft_state(
writeoff_id INTEGER PRIMARY KEY REFERENCES write_offs(id) ON DELETE CASCADE,
operation_id TEXT NOT NULL UNIQUE,revision INTEGER NOT NULL DEFAULT 1);")) cmd.ExecuteNonQuery(); using(var cmd=WQ(c,null,@"CREATE TABLE IF NOT EXISTS write_off_draft_batches(
item_id INTEGER PRIMARY KEY REFERENCES write_off_items(id) ON DELETE CASCADE,payload_json TEXT NOT NULL);")) cmd.ExecuteNonQuery(); }
/// <summary>
/// Allows the operation when the user is active and is a super admin, has the Admin role code, or
/// holds the named permission with is_allowed = 1. A user whose role row is missing fails the join
/// and is refused.
/// </summary>
static void DemandWriteOff(SqliteConnection c,SqliteTransaction tx,long user,string permission){ using(var cmd=WQ(c,tx,@"SELECT COUNT(*) FROM users u JOIN roles r ON r.id=u.role_id WHERE u.id=@u AND u.is_active=1
AND (u.is_super_admin=1 OR r.code='Admin' OR EXISTS(SELECT 1 FROM user_permissions p WHERE p.user_id=u.id AND p.permission_key=@p AND p.is_allowed=1))","@u",user,"@p",permission)) if(Convert.ToInt32(cmd.ExecuteScalar())!=1) throw new UnauthorizedAccessException("Недостатньо прав для операції зі списанням."); }
/// <summary>
/// Loads a write-off with its items and batches in the given transaction, or returns null when the
/// id is unknown. The header query inner-joins warehouses, so a document whose warehouse row is
/// gone also reads as null.
/// </summary>
static WriteOffDocument ReadWriteOff(SqliteConnection c,SqliteTransaction tx,long id){ WriteOffDocument w; using(var cmd=WQ(c,tx,@"SELECT wo.number,wo.warehouse_id,w.name,wo.reason,COALESCE(wo.comment,''),wo.status,wo.total_cost,COALESCE(u.display_name,''),wo.created_at,wo.posted_at
FROM write_offs wo JOIN warehouses w ON w.id=wo.warehouse_id LEFT JOIN users u ON u.id=wo.created_by WHERE wo.id=@id","@id",id))using(var r=cmd.ExecuteReader()){ if(!r.Read())return null;w=new WriteOffDocument{Id=id,Number=r.GetString(0),WarehouseId=r.GetInt64(1),WarehouseName=r.GetString(2),Reason=r.GetString(3),Comment=r.GetString(4),Status=r.GetString(5),TotalCost=ToDecimal(r[6]),CreatedByName=r.GetString(7),CreatedAt=ParseDate(r.GetString(8)),PostedAt=r.IsDBNull(9)?(DateTime?)null:ParseDate(r.GetString(9))}; }
// Items come in insertion order, each with its first barcode by id, or an empty string when it has
// none.
using(var cmd=WQ(c,tx,"SELECT wi.id,wi.product_id,COALESCE(p.internal_code,''),p.name,p.unit_name,wi.quantity,wi.unit_cost,COALESCE((SELECT barcode FROM product_barcodes WHERE product_id=p.id ORDER BY id LIMIT 1),'') FROM write_off_items wi JOIN products p ON p.id=wi.product_id WHERE wi.write_off_id=@id ORDER BY wi.id","@id",id)) using(var r=cmd.ExecuteReader()) while(r.Read()) w.Items.Add(new WriteOffItem{Id=r.GetInt64(0),ProductId=r.GetInt64(1),InternalCode=r.GetString(2),ProductName=r.GetString(3),UnitName=r.GetString(4),Quantity=ToDecimal(r[5]),UnitCost=ToDecimal(r[6]),Barcode=r.GetString(7)});
var lookup=w.Items.ToDictionary(x=>x.Id);
// Posted allocations are rebuilt from their stored JSON snapshot; their id, source batch and
// quantity are then overwritten with the table columns.
using(var cmd=WQ(c,tx,@"SELECT a.id,a.item_id,a.batch_id,a.quantity,a.snapshot_json FROM batch_writeoff_allocations a JOIN write_off_items i ON i.id=a.item_id WHERE i.write_off_id=@id ORDER BY a.id","@id",id)) using(var r=cmd.ExecuteReader()) while(r.Read()){ var b=new JavaScriptSerializer().Deserialize<TransferBatchAllocation>(r.GetString(4)); b.Id=r.GetInt64(0); b.SourceBatchId=r.GetInt64(2); b.Quantity=ToDecimal(r[3]); lookup[r.GetInt64(1)].Batches.Add(b); }
// For drafts, the saved JSON payload replaces the batch list of the item it belongs to.
if(w.Status=="Draft"){ using(var cmd=WQ(c,tx,"SELECT b.item_id,b.payload_json FROM write_off_draft_batches b JOIN write_off_items i ON i.id=b.item_id WHERE i.write_off_id=@id","@id",id)) using(var r=cmd.ExecuteReader()) while(r.Read()) lookup[r.GetInt64(0)].Batches=new JavaScriptSerializer{MaxJsonLength=16*1024*1024}.Deserialize<List<TransferBatchAllocation>>(r.GetString(1)); }
// A draft must have its state row. Its operation id and version feed DemandCurrentDraft and the
// revision hash.
if(w.Status=="Draft") using(var cmd=WQ(c,tx,"SELECT operation_id,revision FROM write_off_draft_state WHERE writeoff_id=@id","@id",id)) using(var r=cmd.ExecuteReader()){ if(!r.Read()) throw new InvalidOperationException("Чернетка недоступна. Оновіть список списань."); w.OperationId=Guid.Parse(r.GetString(0)); w.DraftVersion=r.GetInt64(1); }
// Revision hashes the header fields, the draft version and every item with its batches, so any
// change to these between two reads gives a different revision. For posted documents, DraftVersion
// keeps its default.
w.ItemCount=w.Items.Count; w.Revision=WHash(new{w.Id,w.WarehouseId,w.Status,w.Reason,w.Comment,w.TotalCost,w.DraftVersion,Items=w.Items.Select(x=>new{x.Id,x.ProductId,x.Quantity,x.UnitCost,x.Batches}).ToArray()}); return w; }
/// <summary>
/// Returns null for an unseen operation id, returns the stored write-off id when the same operation
/// id comes again with the same payload hash, and throws when the payload differs. An empty Guid is
/// refused because it cannot identify an operation.
/// </summary>
static long? WRetry(SqliteConnection c,SqliteTransaction tx,Guid op,string hash){ if(op==Guid.Empty) throw new InvalidOperationException("Некоректний ідентифікатор операції."); using(var cmd=WQ(c,tx,"SELECT writeoff_id,payload_hash FROM writeoff_history WHERE operation_id=@op","@op",op.ToString("D"))) using(var r=cmd.ExecuteReader()){ if(!r.Read())return null; if(r.GetString(1)!=hash)throw new InvalidOperationException("Повторна операція містить інші дані."); return r.GetInt64(0);} }
/// <summary>
/// Records a history row with before and after snapshots, the after snapshot re-read inside the
/// transaction, plus the matching audit entry. The action 'Проведено' maps to WRITE_OFF_POSTED,
/// 'Скасовано' maps to WRITE_OFF_CANCELLED, and any other text maps to WRITE_OFF_EDITED. The unique
/// operation_id makes a second record of the same operation fail.
/// </summary>
static void WRecord(SqliteConnection c,SqliteTransaction tx,long id,long user,string action,string reason,Guid op,string hash,string at,WriteOffDocument before){ using(var cmd=WQ(c,tx,"INSERT INTO writeoff_history(writeoff_id,action,reason,snapshot_json,user_id,created_at,operation_id,payload_hash)VALUES(@id,@a,@r,@s,@u,@at,@op,@h)","@id",id,"@a",action,"@r",reason,"@s",WJson(new{before,after=ReadWriteOff(c,tx,id)}),"@u",user,"@at",at,"@op",op.ToString("D"),"@h",hash)) cmd.ExecuteNonQuery(); AddAudit(c,tx,user,action=="Проведено"?"WRITE_OFF_POSTED":action=="Скасовано"?"WRITE_OFF_CANCELLED":"WRITE_OFF_EDITED","WriteOff",id,reason,at); }
/// <summary>
/// A quantity must be above 0, at most 1,000,000, and have at most three decimals. 1.5 passes;
/// 1.2345 fails because rounding it to three places gives 1.234.
/// </summary>
static void WQuantity(decimal x){ if(x<=0||x>1000000||decimal.Round(x,3)!=x)throw new InvalidOperationException("Кількість: більше нуля, до 1 млн, максимум три знаки після коми."); }
/// <summary>
/// Posts a write-off, either new or from a draft, and returns its id. Input validation runs before
/// a connection is opened; the permission, retry and draft checks then run inside the transaction
/// ahead of any write. A line without batches produces one WriteOff movement; a line with batches
/// produces one allocation, one batch change and one movement per batch.
/// </summary>
long PostWriteOffSafe(WriteOffDocument request,long user){
// Header checks: a non-negative Id, a warehouse, a reason of up to 1000 characters after trimming,
// and a comment of up to 1000 characters.
if(request==null||request.Id<0||request.WarehouseId<=0||string.IsNullOrWhiteSpace(request.Reason)||request.Reason.Trim().Length>1000||(request.Comment??"").Length>1000)throw new InvalidOperationException("Перевірте склад, причину й коментар нового списання.");
// Requires at least one and at most 10,000 lines, each with a positive product id and a non-null
// batch list without null entries; repeated products are refused.
if(request.Items==null||request.Items.Count==0||request.Items.Count>10000||request.Items.Any(x=>x==null||x.ProductId<=0||x.Batches==null||x.Batches.Any(b=>b==null))||request.Items.Select(x=>x.ProductId).Distinct().Count()!=request.Items.Count)throw new InvalidOperationException("Додайте унікальні товари та коректні партії.");
foreach(var i in request.Items)WQuantity(i.Quantity);
// The payload hash includes the user and sorts lines by product and batches by source batch, so
// the same request listed in another order still counts as the same operation. Batch unit costs
// are not part of it.
string hash=WHash(new{command="Post",user,warehouse=request.WarehouseId,reason=request.Reason.Trim(),comment=(request.Comment??"").Trim(),items=request.Items.OrderBy(x=>x.ProductId).Select(x=>new{x.ProductId,x.Quantity,x.UnitCost,batches=x.Batches.OrderBy(b=>b.SourceBatchId).Select(b=>new{b.SourceBatchId,b.GroupRevision,b.Quantity}).ToArray()}).ToArray()});
using(var c=OutPOSt.Infrastructure.Database.OpenConnection()) using(var tx=OutPOSt.Infrastructure.Database.BeginWriteTransaction(c)){
// The retry check comes before the draft check, so a repeated post of a draft that already
// succeeded returns the stored id instead of failing because the document is no longer a Draft.
DemandWriteOff(c,tx,user,"writeoff.create"); var retry=WRetry(c,tx,request.OperationId,hash); if(retry.HasValue)return retry.Value; if(request.Id>0) DemandCurrentDraft(c,tx,request);
// The warehouse must exist and be active.
using(var cmd=WQ(c,tx,"SELECT COUNT(*) FROM warehouses WHERE id=@w AND is_active=1","@w",request.WarehouseId)) if(Convert.ToInt32(cmd.ExecuteScalar())!=1)throw new InvalidOperationException("Склад недоступний.");
var scope=new BatchReadScope(request.WarehouseId,request.Items.Select(x=>x.ProductId));
// visible is the batch state before any change. It is used for the stock and batch checks and is
// passed to Finish afterwards.
var visible=BatchExpiryRepository.Read(c,tx,System.Threading.CancellationToken.None,scope);
// The write-off lines are wrapped in a StockTransfer from this warehouse and handed to
// PrepareDraft. The loops below read quantities, batches and LineTotal from transfer.Items.
var transfer=new StockTransfer{SourceWarehouseId=request.WarehouseId,Items=request.Items.Select(x=>new StockTransferItem{ProductId=x.ProductId,ProductName=x.ProductName,SentQuantity=x.Quantity,Batches=x.Batches}).ToList()};
BatchTransferRepository.PrepareDraft(c,tx,transfer);
var costs=new Dictionary<long,decimal>(); decimal total=0;
// For each line, warehouse stock must cover the quantity; a flow-controlled product, or one with
// any positive active batch, needs explicit batches; and the product must exist. Without batches,
// the unit cost comes from the request. With batches, it is the weighted average rounded to 4
// places: 2 units at 10 and 3 at 15 give (20 + 45) / 5 = 13. Costs outside 0–1,000,000,000 or with
// more than 4 decimals are refused.
foreach(var i in transfer.Items){ var group=visible.Groups.SingleOrDefault(x=>x.ProductId==i.ProductId); if(group==null||group.Stock<i.SentQuantity)throw new InvalidOperationException("Недостатньо складського залишку товару "+i.ProductId+"."); if(i.Batches.Count==0&&(group.FlowControlled||group.Active.Any(b=>b.Quantity>0))) throw new InvalidOperationException(group.ProductName+": явно оберіть партії списання; автооблік OFF не обходить цей захист."); using(var cmd=WQ(c,tx,"SELECT purchase_price FROM products WHERE id=@p","@p",i.ProductId)) if(cmd.ExecuteScalar()==null)throw new InvalidOperationException("Товар недоступний."); decimal cost=i.Batches.Count==0?request.Items.Single(x=>x.ProductId==i.ProductId).UnitCost:decimal.Round(i.Batches.Sum(b=>b.Quantity*b.UnitCost)/i.SentQuantity,4); if(cost<0||cost>1000000000||decimal.Round(cost,4)!=cost)throw new InvalidOperationException("Перевірте собівартість."); costs.Add(i.ProductId,cost); total+=i.Batches.Count==0?i.SentQuantity*cost:i.LineTotal; }
// A draft is promoted in place: the update succeeds only while it is still a Draft, and its state
// row is deleted so it stops reading as a draft. A new document is inserted directly as Posted
// with a placeholder number. In both cases the number is then set to WO- plus the six-digit id.
string now=DateTime.UtcNow.ToString("o"); long id; if(request.Id>0){ id=request.Id; ClearDraftItems(c,tx,id); using(var cmd=WQ(c,tx,"UPDATE write_offs SET warehouse_id=@w,reason=@r,comment=@c,status='Posted',total_cost=@t,posted_at=@at WHERE id=@id AND status='Draft'","@w",request.WarehouseId,"@r",request.Reason.Trim(),"@c",(request.Comment??"").Trim(),"@t",ToDb(total),"@at",now,"@id",id)) if(cmd.ExecuteNonQuery()!=1) throw new InvalidOperationException("Чернетка вже змінилася. Оновіть список."); using(var cmd=WQ(c,tx,"DELETE FROM write_off_draft_state WHERE writeoff_id=@id","@id",id)) cmd.ExecuteNonQuery(); } else using(var cmd=WQ(c,tx,"INSERT INTO write_offs(number,warehouse_id,reason,comment,status,total_cost,created_by,created_at,posted_at)VALUES('PENDING',@w,@r,@c,'Posted',@t,@u,@at,@at);SELECT last_insert_rowid();","@w",request.WarehouseId,"@r",request.Reason.Trim(),"@c",(request.Comment??"").Trim(),"@t",ToDb(total),"@u",user,"@at",now)) id=Convert.ToInt64(cmd.ExecuteScalar()); string number="WO-"+id.ToString("D6"); using(var cmd=WQ(c,tx,"UPDATE write_offs SET number=@n WHERE id=@id","@n",number,"@id",id)) cmd.ExecuteNonQuery();
// changed collects the touched batch ids for Finish, and movements counts the stock rows for the
// integrity check.
var changed=new HashSet<long>(); int movements=0;
foreach(var item in transfer.Items){ decimal line=item.Batches.Count==0?item.SentQuantity*costs[item.ProductId]:item.LineTotal; long itemId; using(var cmd=WQ(c,tx,"INSERT INTO write_off_items(write_off_id,product_id,quantity,unit_cost,line_total)VALUES(@id,@p,@q,@c,@t);SELECT last_insert_rowid();","@id",id,"@p",item.ProductId,"@q",ToDb(item.SentQuantity),"@c",ToDb(costs[item.ProductId]),"@t",ToDb(line))) itemId=Convert.ToInt64(cmd.ExecuteScalar());
 // A line without batches gets one WriteOff movement for its whole quantity at the line's cost.
 if(item.Batches.Count==0){ WMovement(c,tx,id,item.ProductId,request.WarehouseId,-item.SentQuantity,costs[item.ProductId],user,now,false); movements++; }
 // Each batch gets an allocation row with its JSON snapshot and root session, has its quantity
 // taken off, and adds a WriteOff movement at that batch's own unit cost. Two batches therefore
 // give two movements for one item, which CancelWriteOff later expects.
 foreach(var b in item.Batches){ using(var cmd=WQ(c,tx,"INSERT INTO batch_writeoff_allocations(item_id,batch_id,quantity,snapshot_json,root_session_id)VALUES(@i,@b,@q,@s,@root)","@i",itemId,"@b",b.SourceBatchId,"@q",ToDb(b.Quantity),"@s",WJson(b),"@root",b.RootSessionId)) cmd.ExecuteNonQuery(); BatchFlowRepository.Change(c,tx,b.SourceBatchId,-b.Quantity,now); changed.Add(b.SourceBatchId); WMovement(c,tx,id,item.ProductId,request.WarehouseId,-b.Quantity,b.UnitCost,user,now,false); movements++; } }
// Called once after all batch changes, with the pre-change state, the set of changed batches and a
// note holding the number and the reason.
BatchFlowRepository.Finish(c,tx,visible,changed,"Партію списано",number+"; "+request.Reason.Trim(),user,now,scope);
// The movement count passed here is what the loops above wrote: one per batchless line plus one
// per batch.
OutPOSt.Infrastructure.TransactionIntegrity.EnsureWriteOff(c,tx,id,request.Items.Count,decimal.Round(total,2),movements);
// History is written last, with no before snapshot. The hook then runs, and Commit makes the post
// visible.
WRecord(c,tx,id,user,"Проведено",request.Reason.Trim(),request.OperationId,hash,now,null); TestWriteOffBeforeCommit?.Invoke(); tx.Commit(); return id; } }
/// <summary>
/// Inserts one stock row referencing the write-off; reversal selects WriteOffReversal instead of
/// WriteOff. The quantity is stored signed, exactly as given, so it is negative for a write-off.
/// </summary>
static void WMovement(SqliteConnection c,SqliteTransaction tx,long id,long product,long warehouse,decimal qty,decimal cost,long user,string at,bool reversal){ using(var cmd=WQ(c,tx,"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)VALUES(@p,@w,@kind,@q,@c,'WriteOff',@id,@u,@at)","@p",product,"@w",warehouse,"@kind",reversal?"WriteOffReversal":"WriteOff","@q",ToDb(qty),"@c",ToDb(cost),"@id",id,"@u",user,"@at",at)) cmd.ExecuteNonQuery(); }
/// <summary>
/// Cancels a posted write-off by adding a reversal for each of its original movements and returning
/// batch quantities. It requires writeoff.edit, a 3–1000 character reason and the current revision;
/// a repeated operation with the same payload returns without doing anything. Before anything is
/// written, the original WriteOff movements must exist, be all negative, sum per product to each
/// item's quantity, and cover no product outside the items.
/// </summary>
public void CancelWriteOff(long id,string revision,string reason,long user,Guid operation){ reason=(reason??"").Trim(); if(reason.Length<3||reason.Length>1000)throw new InvalidOperationException("Укажіть причину скасування (3–1000 символів)."); string hash=WHash(new{command="Cancel",id,revision,reason,user}); using(var c=OutPOSt.Infrastructure.Database.OpenConnection()) using(var tx=OutPOSt.Infrastructure.Database.BeginWriteTransaction(c)){ DemandWriteOff(c,tx,user,"writeoff.edit"); if(WRetry(c,tx,operation,hash).HasValue)return; var w=ReadWriteOff(c,tx,id); if(w==null||string.IsNullOrEmpty(revision)||w.Revision!=revision||w.Status!="Posted")throw new InvalidOperationException("Проведене списання змінилося або вже скасоване. Оновіть документ."); var scope=new BatchReadScope(w.WarehouseId,w.Items.Select(x=>x.ProductId)); var snapshot=BatchExpiryRepository.Read(c,tx,System.Threading.CancellationToken.None,scope); string now=DateTime.UtcNow.ToString("o"); var changed=new HashSet<long>(); var original=new List<Tuple<long,decimal,decimal>>(); using(var cmd=WQ(c,tx,"SELECT product_id,quantity,unit_cost FROM stock_movements WHERE reference_type='WriteOff' AND reference_id=@id AND warehouse_id=@w AND movement_type='WriteOff' ORDER BY id","@id",id,"@w",w.WarehouseId))using(var r=cmd.ExecuteReader()) while(r.Read()) original.Add(Tuple.Create(r.GetInt64(0),ToDecimal(r[1]),ToDecimal(r[2]))); if(original.Count==0||original.Any(x=>x.Item2>=0)||w.Items.Any(i=>original.Where(x=>x.Item1==i.ProductId).Sum(x=>-x.Item2)!=i.Quantity)||original.Any(x=>w.Items.All(i=>i.ProductId!=x.Item1))) throw new InvalidOperationException("Складські рухи списання не збігаються з документом. Потрібна перевірка історії.");
// Rebuilds the movements the document implies, one per batch or one per batchless item, and
// compares them with the stored ones as sorted lists by hash; any quantity or cost mismatch stops
// the cancel. The count query then refuses if the write-off has any other movement, such as an
// earlier reversal.
var canonical=original.OrderBy(x=>x.Item1).ThenBy(x=>x.Item2).ThenBy(x=>x.Item3).ToArray(); if(WHash(w.Items.SelectMany(i=>i.Batches.Count>0?i.Batches.Select(b=>Tuple.Create(i.ProductId,-b.Quantity,b.UnitCost)):new[]{Tuple.Create(i.ProductId,-i.Quantity,i.UnitCost)}).OrderBy(x=>x.Item1).ThenBy(x=>x.Item2).ThenBy(x=>x.Item3).ToArray())!=WHash(canonical))throw new InvalidOperationException("Кількості або собівартості історичних рухів не збігаються з розподілом."); using(var cmd=WQ(c,tx,"SELECT COUNT(*) FROM stock_movements WHERE reference_type='WriteOff' AND reference_id=@id","@id",id)) if(Convert.ToInt32(cmd.ExecuteScalar())!=original.Count)throw new InvalidOperationException("Документ має неочікувані або вже сторновані рухи.");
// For each item: a Draft or Posted inventory of the same warehouse that counted the product at or
// after the posting time blocks the cancel, with PostedAt turned back from local time to UTC text
// for the comparison. Batch quantities must sum to the item quantity. Each source batch must still
// match its cost, supplier, number and expiry, have non-negative quantity and a valid source; the
// batch is then unarchived and its quantity returned.
foreach(var i in w.Items){ using(var g=WQ(c,tx,"SELECT n.number FROM inventories n JOIN inventory_items ii ON ii.inventory_id=n.id WHERE n.warehouse_id=@w AND n.status IN ('Draft','Posted') AND ii.product_id=@p AND ii.actual_quantity IS NOT NULL AND ii.counted_at>=@at LIMIT 1","@w",w.WarehouseId,"@p",i.ProductId,"@at",w.PostedAt.Value.ToUniversalTime().ToString("o")))if(g.ExecuteScalar() is string later)throw new InvalidOperationException("Пізніша інвентаризація "+later+" уже містить цей товар. Спочатку перевірте залежний підрахунок."); if(i.Batches.Count>0){ if(i.Batches.Sum(b=>b.Quantity)!=i.Quantity)throw new InvalidOperationException("Партійний розподіл документа пошкоджено."); } foreach(var b in i.Batches){ var g=snapshot.Groups.SingleOrDefault(x=>x.ProductId==i.ProductId); var e=g?.Entries.SingleOrDefault(x=>x.Id==b.SourceBatchId); if(e==null||e.UnitCost!=b.UnitCost||e.SupplierId!=b.SupplierId||e.BatchNumber!=b.BatchNumber||e.ExpiryDate!=b.ExpiryDate||e.Quantity<0||!e.SourceValid)throw new InvalidOperationException("Початкова партія змінена або джерело недоступне. Перевірте партії перед скасуванням."); using(var x=WQ(c,tx,"UPDATE inventory_batch_control SET archived=0 WHERE batch_id=@id","@id",b.SourceBatchId)) x.ExecuteNonQuery(); BatchFlowRepository.Change(c,tx,b.SourceBatchId,b.Quantity,now);changed.Add(b.SourceBatchId);} }
 // Reversals negate each original quantity, so each pair nets to zero. The status update is
 // guarded on Posted, and the closing query refuses unless every product's WriteOff-referenced
 // movements net to zero within 0.000001. History stores the document as it was read before the
 // cancel.
 foreach(var x in original)WMovement(c,tx,id,x.Item1,w.WarehouseId,-x.Item2,x.Item3,user,now,true); using(var cmd=WQ(c,tx,"UPDATE write_offs SET status='Cancelled' WHERE id=@id AND status='Posted'","@id",id)) if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("Стан списання змінився."); BatchFlowRepository.Finish(c,tx,snapshot,changed,"Списання партії скасовано",w.Number+"; "+reason,user,now,scope); using(var cmd=WQ(c,tx,"SELECT COUNT(*) FROM (SELECT product_id,warehouse_id FROM stock_movements WHERE reference_type='WriteOff' AND reference_id=@id GROUP BY product_id,warehouse_id HAVING ABS(SUM(CAST(quantity AS REAL)))>0.000001)","@id",id)) if(Convert.ToInt32(cmd.ExecuteScalar())!=0)throw new InvalidOperationException("Сторнування не збалансує склад. Операцію відхилено."); WRecord(c,tx,id,user,"Скасовано",reason,operation,hash,now,w); TestWriteOffBeforeCommit?.Invoke(); tx.Commit(); } }
/// <summary>
/// Adds the quantities allocated by Posted write-offs, per batch id, into consumed, creating
/// entries as needed; cancelled write-offs are ignored. Without a scope, WHERE 1=1 keeps the
/// appended AND clause valid.
/// </summary>
internal static void AddWrittenOff(SqliteConnection c,SqliteTransaction tx,Dictionary<long,decimal> consumed,BatchReadScope scope){ using(var cmd=WQ(c,tx,@"SELECT a.batch_id,a.quantity FROM batch_writeoff_allocations a JOIN write_off_items i ON i.id=a.item_id JOIN write_offs w ON w.id=i.write_off_id JOIN inventory_batches b ON b.id=a.batch_id"+(scope?.Where("b.")??" WHERE 1=1")+" AND w.status='Posted'"))using(var r=cmd.ExecuteReader())while(r.Read()){long b=r.GetInt64(0);decimal old;consumed[b]=(consumed.TryGetValue(b,out old)?old:0)+ToDecimal(r[1]);} }
/// <summary>
/// Refuses while any Posted write-off holds an allocation whose root session is the given purchase
/// session.
/// </summary>
internal static void DemandWriteOffUnpostSafe(SqliteConnection c,SqliteTransaction tx,long session){ using(var cmd=WQ(c,tx,"SELECT COUNT(*) FROM batch_writeoff_allocations a JOIN write_off_items i ON i.id=a.item_id JOIN write_offs w ON w.id=i.write_off_id WHERE a.root_session_id=@id AND w.status='Posted'","@id",session)) if(Convert.ToInt32(cmd.ExecuteScalar())>0)throw new InvalidOperationException("Партії закупівлі вже списані. Спочатку перевірте та скасуйте залежне списання."); }
// ---- Write-off history (all snapshots from the database) ----
public List<TransferHistoryRow> WriteOffHistory(long id, User user)
{
    // The user is reloaded by id, so the active flag and permissions checked are the stored ones
    // rather than those on the passed object. A null user is refused.
    var authenticatedUser = user == null ? null : new UserRepository().GetById(user.Id);
    if (authenticatedUser == null || !authenticatedUser.IsActive) throw new UnauthorizedAccessException("Користувач недоступний.");
    // Viewing the history requires inventory.view.
    PermissionService.Demand(authenticatedUser, "inventory.view", "переглядати історію списання");
    var result = new List<TransferHistoryRow>();
    // Rows come newest first, and the inner join to users leaves out entries whose author row is
    // missing. Snapshot is the raw before/after JSON written by WRecord, and At is parsed with
    // DateTime.Parse under the current culture.
    using (var c = OutPOSt.Infrastructure.Database.OpenConnection())
    using (var cmd = WQ(c, null, @"SELECT h.id,h.action,h.reason,h.snapshot_json,h.created_at,u.display_name FROM writeoff_history h JOIN users u ON u.id=h.user_id WHERE h.writeoff_id=@id ORDER BY h.id DESC","@id",id))
    using (var r = cmd.ExecuteReader())
    {
        while (r.Read())
            result.Add(new TransferHistoryRow
            {
                Id      = r.GetInt64(0),
                Action  = r.GetString(1),
                Reason  = r.GetString(2),
                Snapshot= r.GetString(3),
                At      = DateTime.Parse(r.GetString(4)),
                Author  = r.GetString(5),
            });
    }
    return result;
}
    }
}
