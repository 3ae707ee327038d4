/*
 * Stores supplier purchases in SQLite and moves them through their life cycle. A purchase groups
 * sessions, and a session is edited as a draft in purchase_session_draft_items. When posted, a
 * session becomes purchase_items rows, stock movements, product cost and price updates, price
 * history, audit entries and, where requested, supplier payments or credit allocations. Each
 * public write method opens its own connection and write transaction and commits at the end of its
 * steps; the private static helpers take the caller's connection and transaction so their writes
 * join that unit of work. UnpostSession undoes a session's payments, stock movements, items and
 * price history and rebuilds its draft lines. PrepareRemoteSession checks a remote draft against
 * the store's own catalog and saves it as an ordinary draft.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.RemotePurchases;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Data
{
    /// <summary>
    /// Holds no instance state. Each public method opens its own connection through Database, while
    /// the static helpers below expect an open connection and, for writes, the active transaction
    /// from their caller.
    /// </summary>
    public sealed class PurchaseRepository
    {
        /// <summary>
        /// Returns up to limit purchases, newest id first, each with resolved supplier, warehouse
        /// and author names, its count of visible sessions, and the sum of its direct supplier
        /// payments and credit allocations. By default, purchases whose supplier row is inactive
        /// and purchases marked hidden are left out. A purchase with no supplier, or whose supplier
        /// row no longer exists, passes the supplier filter because the LEFT JOIN leaves
        /// supplier_filter.id NULL.
        /// </summary>
        public List<Purchase> GetRecent(int limit = 300, bool includeInactiveSuppliers = false, bool includeHidden = false)
        {
            var result = new List<Purchase>();

            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The selected CTE applies the filters and the LIMIT first, so the session_stats
                // and paid aggregates only scan sessions of the chosen purchases. session_count
                // ignores hidden sessions, while paid adds payments and allocations from every
                // session, hidden ones included. Amounts are stored as text (see ToDb), which is
                // why they are CAST to REAL before SUM. The final column order is the positional
                // layout ReadPurchase reads.
                command.CommandText = @"
WITH selected AS (
    SELECT p.id,p.number,p.supplier_id,p.supplier_name,p.warehouse_id,p.document_number,
           p.document_date,p.status,p.total_cost,p.total_retail,p.comment,p.created_by,p.created_at,p.is_hidden
    FROM purchases p
    LEFT JOIN suppliers supplier_filter ON supplier_filter.id=p.supplier_id
    WHERE (@includeInactiveSuppliers=1 OR supplier_filter.id IS NULL OR supplier_filter.is_active=1)
      AND (@includeHidden=1 OR p.is_hidden=0)
    ORDER BY p.id DESC
    LIMIT @limit
), session_stats AS (
    SELECT ps.purchase_id,COUNT(*) session_count
    FROM purchase_sessions ps INNER JOIN selected p ON p.id=ps.purchase_id
    WHERE ps.is_hidden=0
    GROUP BY ps.purchase_id
), paid AS (
    SELECT settled.purchase_id,SUM(settled.amount) amount
    FROM (
        SELECT ps.purchase_id,CAST(sp.amount AS REAL) amount
        FROM supplier_payments sp
        INNER JOIN purchase_sessions ps ON ps.id=sp.purchase_session_id
        INNER JOIN selected p ON p.id=ps.purchase_id
        UNION ALL
        SELECT ps.purchase_id,CAST(spa.amount AS REAL) amount
        FROM supplier_payment_allocations spa
        INNER JOIN purchase_sessions ps ON ps.id=spa.purchase_session_id
        INNER JOIN selected p ON p.id=ps.purchase_id
    ) settled
    GROUP BY settled.purchase_id
)
SELECT p.id,p.number,p.supplier_id,COALESCE(s.name,p.supplier_name,''),p.warehouse_id,
       COALESCE(w.name,''),COALESCE(p.document_number,''),p.document_date,
       p.status,p.total_cost,COALESCE(p.total_retail,0),COALESCE(p.comment,''),
       COALESCE(u.display_name,''),p.created_at,COALESCE(ss.session_count,0),COALESCE(paid.amount,0),p.is_hidden
FROM selected p
LEFT JOIN suppliers s ON s.id=p.supplier_id
LEFT JOIN warehouses w ON w.id=p.warehouse_id
LEFT JOIN users u ON u.id=p.created_by
LEFT JOIN session_stats ss ON ss.purchase_id=p.id
LEFT JOIN paid ON paid.purchase_id=p.id
ORDER BY p.id DESC;";
                // SQLite has no separate boolean type, so the flags go in as 1 or 0 to match the
                // @flag=1 tests in the query. GetSupplierGroups passes int.MaxValue as the limit
                // to read every purchase.
                command.Parameters.AddWithValue("@limit", limit);
                command.Parameters.AddWithValue("@includeInactiveSuppliers", includeInactiveSuppliers ? 1 : 0);
                command.Parameters.AddWithValue("@includeHidden", includeHidden ? 1 : 0);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(ReadPurchase(reader));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads one purchase by id with the same 17-column layout as GetRecent, but through
        /// correlated subqueries instead of CTEs. It then fills Sessions and Items over the same
        /// connection. Returns null when the id does not exist. Hidden status is not filtered here,
        /// so a hidden purchase is returned with IsHidden set.
        /// </summary>
        public Purchase GetById(long id)
        {
            Purchase purchase = null;

            using (var connection = Database.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    // The paid column adds direct payments and credit allocations. Each part is
                    // wrapped in COALESCE because SUM over no rows yields NULL, and NULL plus a
                    // number would make the whole total NULL.
                    command.CommandText = @"
SELECT p.id, p.number, p.supplier_id, COALESCE(s.name, p.supplier_name, ''), p.warehouse_id,
       COALESCE(w.name, ''), COALESCE(p.document_number, ''), p.document_date,
       p.status, p.total_cost, COALESCE(p.total_retail, 0), COALESCE(p.comment, ''),
       COALESCE(u.display_name, ''), p.created_at,
       (SELECT COUNT(*) FROM purchase_sessions ps WHERE ps.purchase_id=p.id AND ps.is_hidden=0),
       COALESCE((SELECT SUM(CAST(sp.amount AS REAL)) FROM supplier_payments sp JOIN purchase_sessions ps2 ON ps2.id=sp.purchase_session_id WHERE ps2.purchase_id=p.id),0) +
       COALESCE((SELECT SUM(CAST(spa.amount AS REAL)) FROM supplier_payment_allocations spa JOIN purchase_sessions ps3 ON ps3.id=spa.purchase_session_id WHERE ps3.purchase_id=p.id),0),p.is_hidden
FROM purchases p
LEFT JOIN suppliers s ON s.id=p.supplier_id
LEFT JOIN warehouses w ON w.id=p.warehouse_id
LEFT JOIN users u ON u.id=p.created_by
WHERE p.id=@id;";
                    command.Parameters.AddWithValue("@id", id);
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            return null;
                        }

                        purchase = ReadPurchase(reader);
                    }
                }

                // Sessions and items reuse the open connection after the reader above has been
                // disposed, so they run as ordinary queries outside any transaction.
                purchase.Sessions = GetSessions(connection, id);
                purchase.Items = GetItemsForPurchase(connection, id);
            }

            return purchase;
        }

        /// <summary>
        /// Returns the visible sessions of one purchase, newest first, with paid amounts. It opens
        /// a connection for the private overload, which also serves the per-supplier listing.
        /// </summary>
        public List<PurchaseSession> GetSessions(long purchaseId)
        {
            using (var connection = Database.OpenConnection())
            {
                return GetSessions(connection, purchaseId);
            }
        }

        /// <summary>
        /// Returns a visible session with its header data and lines, or null when the id is missing
        /// or the session is hidden. Draft lines come from the editable draft table. Any other
        /// status loads the posted purchase_items rows, so one call serves both states.
        /// </summary>
        public PurchaseSession GetSessionById(long sessionId)
        {
            PurchaseSession session = null;

            using (var connection = Database.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    // The purchase and warehouse are inner joins, so a session whose purchase or
                    // warehouse row is gone reads as not found; the supplier and author are
                    // optional. The session's own document number wins over the purchase's. The
                    // last five columns are the optional tail that ReadSession reads only when
                    // FieldCount reaches them.
                    command.CommandText = @"
SELECT ps.id, ps.purchase_id, ps.number, ps.session_date, ps.status,
       ps.total_cost, ps.total_retail, ps.default_markup_percent,
       COALESCE(ps.comment, ''), COALESCE(u.display_name, ''), ps.created_at, ps.posted_at,
       p.number, COALESCE(s.name, p.supplier_name, ''), COALESCE(w.name, ''),
       COALESCE((SELECT SUM(CAST(sp.amount AS REAL)) FROM supplier_payments sp WHERE sp.purchase_session_id=ps.id),0) +
       COALESCE((SELECT SUM(CAST(spa.amount AS REAL)) FROM supplier_payment_allocations spa WHERE spa.purchase_session_id=ps.id),0),
       COALESCE(ps.document_number,p.document_number,''),ps.currency_code,ps.exchange_rate,ps.base_currency_code
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
LEFT JOIN suppliers s ON s.id=p.supplier_id
JOIN warehouses w ON w.id=p.warehouse_id
LEFT JOIN users u ON u.id=ps.created_by
WHERE ps.id=@id AND ps.is_hidden=0;";
                    command.Parameters.AddWithValue("@id", sessionId);
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            return null;
                        }
                        session = ReadSession(reader);
                    }
                }

                // Status is compared ignoring case, like the other status checks in this class.
                // 'Draft' is the value that CreateDraftSession and UnpostSession write.
                if (string.Equals(session.Status, "Draft", StringComparison.OrdinalIgnoreCase))
                {
                    // No transaction is open on this connection, so GetDraftItems receives null
                    // and sets it on each of its commands.
                    session.Items = GetDraftItems(connection, null, sessionId);
                }
                else
                {
                    using (var command = connection.CreateCommand())
                    {
                        // This query returns 14 columns, so ReadItem finds foreign_unit_cost and
                        // the tax group as the last two. A missing markup falls back to 30. A
                        // missing tax group falls back to the product's value and then to 2.
                        command.CommandText = @"
SELECT pi.id, pi.purchase_id, pi.session_id, pi.product_id,
       COALESCE(pr.internal_code, ''), COALESCE(pr.sku, ''), pr.name, COALESCE(pr.unit_name, 'шт'),
       pi.quantity, pi.unit_cost, COALESCE(pi.markup_percent, 30), pi.retail_price,
       pi.foreign_unit_cost,COALESCE(pi.mini_t400_tax_number, pr.mini_t400_tax_number, 2)
FROM purchase_items pi
JOIN products pr ON pr.id=pi.product_id
WHERE pi.session_id=@sessionId
ORDER BY pi.id;";
                        command.Parameters.AddWithValue("@sessionId", sessionId);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The posted line is tagged with this session's number, since this
                                // query does not select it.
                                session.Items.Add(ReadItem(reader, session.Number));
                            }
                        }
                    }
                }
            }

            return session;
        }

        /// <summary>
        /// Counts posted sessions rather than purchases, so a purchase with three posted sessions
        /// adds three.
        /// </summary>
        public int PurchaseCount()
        {
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM purchase_sessions WHERE status='Posted';";
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Lists at most one warehouse: the row with id 1, and only while it is active. An inactive
        /// or missing row yields an empty list.
        /// </summary>
        public List<Warehouse> GetWarehouses()
        {
            var result = new List<Warehouse>();

            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id, name FROM warehouses WHERE id=1 AND is_active=1;";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new Warehouse
                        {
                            Id = reader.GetInt64(0),
                            Name = reader.GetString(1)
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a draft purchase header with zero totals and returns its new id, also writing Id
        /// and Number back into the passed object. The license check runs before the argument
        /// checks. A missing or non-positive WarehouseId is rejected before any connection opens.
        /// </summary>
        public long CreatePurchase(Purchase purchase, long userId)
        {
            new Infrastructure.LicenseService().DemandPurchaseWrite();
            if (purchase == null) throw new ArgumentNullException("purchase");
            if (purchase.WarehouseId <= 0) throw new InvalidOperationException("Не вибрано склад.");

            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    long purchaseId;
                    // A single ISO 8601 UTC timestamp is reused for the row and its audit entry,
                    // so both carry the same instant.
                    var now = DateTime.UtcNow.ToString("o");

                    using (var command = connection.CreateCommand())
                    {
                        // Microsoft.Data.Sqlite refuses to execute a command on a connection with
                        // a pending transaction unless the command's Transaction is that
                        // transaction, so every write command here sets tx.
                        command.Transaction = tx;
                        // The number is inserted as the placeholder 'PENDING' because the real
                        // number is built from the rowid, which last_insert_rowid returns in the
                        // same batch.
                        command.CommandText = @"
INSERT INTO purchases(number, supplier_id, supplier_name, warehouse_id, document_number, document_date,
                      status, total_cost, total_retail, comment, created_by, created_at, posted_at)
VALUES('PENDING', @supplierId, @supplier, @warehouse, @documentNumber, @documentDate,
       'Draft', 0, 0, @comment, @userId, @now, NULL);
SELECT last_insert_rowid();";
                        // A nullable supplier id with no value, and blank text, go in as DBNull.
                        // DbNullable also trims non-blank strings.
                        command.Parameters.AddWithValue("@supplierId", purchase.SupplierId.HasValue ? (object)purchase.SupplierId.Value : DBNull.Value);
                        command.Parameters.AddWithValue("@supplier", DbNullable(purchase.SupplierName));
                        command.Parameters.AddWithValue("@warehouse", purchase.WarehouseId);
                        command.Parameters.AddWithValue("@documentNumber", DbNullable(purchase.DocumentNumber));
                        // Only the calendar day is kept, as yyyy-MM-dd, which ParseDate reads back
                        // through its exact-format branch.
                        command.Parameters.AddWithValue("@documentDate", purchase.DocumentDate.Date.ToString("yyyy-MM-dd"));
                        command.Parameters.AddWithValue("@comment", DbNullable(purchase.Comment));
                        command.Parameters.AddWithValue("@userId", userId);
                        command.Parameters.AddWithValue("@now", now);
                        purchaseId = Convert.ToInt64(command.ExecuteScalar());
                    }

                    purchase.Id = purchaseId;
                    // The number is the id padded to six digits, so id 42 becomes PUR-000042. An
                    // id above 999999 just produces a longer number.
                    purchase.Number = "PUR-" + purchaseId.ToString("D6");

                    // The UPDATE runs in the same transaction as the insert, so the PENDING
                    // placeholder is replaced before commit.
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "UPDATE purchases SET number=@number WHERE id=@id;";
                        command.Parameters.AddWithValue("@number", purchase.Number);
                        command.Parameters.AddWithValue("@id", purchaseId);
                        command.ExecuteNonQuery();
                    }

                    // The audit details join the number and the supplier name; a null name becomes
                    // an empty string.
                    AddAudit(connection, tx, userId, "PURCHASE_CREATED", "Purchase", purchaseId, purchase.Number + "; " + (purchase.SupplierName ?? string.Empty), now);
                    tx.Commit();
                    return purchaseId;
                }
                catch
                {
                    // Rollback discards the insert, the number update and the audit entry
                    // together, and the original exception is rethrown.
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds an empty draft session with zero totals to a visible purchase. It sets the
        /// session's currency from the supplier, numbers it SES-nnnnnn and audits it, all in one
        /// transaction. A missing or hidden purchase fails before anything is inserted.
        /// </summary>
        public long CreateDraftSession(long purchaseId, long userId)
        {
            new Infrastructure.LicenseService().DemandPurchaseWrite();
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    var now = DateTime.UtcNow.ToString("o");
                    using (var existsCommand = connection.CreateCommand())
                    {
                        existsCommand.Transaction = tx;
                        // The existence check runs inside the write transaction, so it sees the
                        // same state as the insert that follows.
                        existsCommand.CommandText = "SELECT COUNT(*) FROM purchases WHERE id=@id AND is_hidden=0;";
                        existsCommand.Parameters.AddWithValue("@id", purchaseId);
                        if (Convert.ToInt32(existsCommand.ExecuteScalar()) == 0)
                        {
                            throw new InvalidOperationException("Закупівлю не знайдено або приховано. Спочатку поверніть її у список.");
                        }
                    }

                    long sessionId;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"
INSERT INTO purchase_sessions(purchase_id, number, session_date, status, total_cost, total_retail,
                              default_markup_percent, comment, created_by, created_at, posted_at)
VALUES(@purchaseId, 'PENDING', @date, 'Draft', 0, 0,
       0, NULL, @userId, @now, NULL);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@purchaseId", purchaseId);
                        // Локальна календарна дата вводу.
                        command.Parameters.AddWithValue("@date", DateTime.Today.ToString("yyyy-MM-dd"));
                        command.Parameters.AddWithValue("@userId", userId);
                        command.Parameters.AddWithValue("@now", now);
                        sessionId = Convert.ToInt64(command.ExecuteScalar());
                    }

                    // Currency is set after the insert because InitializeDraftCurrency updates the
                    // session row by id. It takes the supplier's currency or falls back to the
                    // base currency.
                    InitializeDraftCurrency(connection, tx, sessionId, purchaseId);

                    // Sessions are numbered like purchases: session id 7 becomes SES-000007.
                    var number = "SES-" + sessionId.ToString("D6");
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "UPDATE purchase_sessions SET number=@number WHERE id=@id;";
                        command.Parameters.AddWithValue("@number", number);
                        command.Parameters.AddWithValue("@id", sessionId);
                        command.ExecuteNonQuery();
                    }

                    AddAudit(connection, tx, userId, "PURCHASE_SESSION_CREATED", "PurchaseSession", sessionId, number + "; чернетка", now);
                    tx.Commit();
                    return sessionId;
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes a visible draft session that has no posted items, payments or credit
        /// allocations. When RemoteReceiptRepository reports that the session belongs to a remote
        /// receipt, the row is hidden instead of deleted, so the receipt still points at an
        /// existing session. Both paths write an audit entry in the same transaction.
        /// </summary>
        public void DeleteDraftSession(long sessionId, long userId)
        {
            new Infrastructure.LicenseService().DemandPurchaseWrite();
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // This runs before the session is read. Its boolean result chooses hiding over
                    // deleting further below.
                    var remoteQueue = RemoteReceiptRepository.DemandDeleteAllowed(connection, tx, sessionId);
                    string number;
                    string status;
                    long purchaseId;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "SELECT number, status, purchase_id FROM purchase_sessions WHERE id=@id AND is_hidden=0;";
                        command.Parameters.AddWithValue("@id", sessionId);
                        using (var reader = command.ExecuteReader())
                        {
                            if (!reader.Read())
                            {
                                throw new InvalidOperationException("Сесію не знайдено.");
                            }
                            number = reader.GetString(0);
                            status = reader.GetString(1);
                            purchaseId = reader.GetInt64(2);
                        }
                    }

                    // Only drafts can be removed. A posted session has to go back through
                    // UnpostSession first.
                    if (!string.Equals(status, "Draft", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Видаляти можна тільки чернетки сесій.");
                    }

                    using (var relationCommand = connection.CreateCommand())
                    {
                        relationCommand.Transaction = tx;
                        // Adds three counts into one scalar, and any nonzero total blocks
                        // deletion. Rows in purchase_session_draft_items are not part of this
                        // count.
                        relationCommand.CommandText = @"
SELECT
  (SELECT COUNT(*) FROM purchase_items WHERE session_id=@id) +
  (SELECT COUNT(*) FROM supplier_payments WHERE purchase_session_id=@id) +
  (SELECT COUNT(*) FROM supplier_payment_allocations WHERE purchase_session_id=@id);";
                        relationCommand.Parameters.AddWithValue("@id", sessionId);
                        var relations = Convert.ToInt32(relationCommand.ExecuteScalar());
                        if (relations != 0)
                        {
                            throw new InvalidOperationException("Чернетка вже має проведені пов’язані операції і не може бути видалена безпечно.");
                        }
                    }

                    var now = DateTime.UtcNow.ToString("o");
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Both statements repeat the Draft condition. The check below then
                        // requires exactly one affected row, so a session that stopped matching
                        // since it was read makes the whole operation fail and roll back.
                        command.CommandText = remoteQueue
                            ? "UPDATE purchase_sessions SET is_hidden=1 WHERE id=@id AND status='Draft' AND is_hidden=0;"
                            : "DELETE FROM purchase_sessions WHERE id=@id AND status='Draft';";
                        command.Parameters.AddWithValue("@id", sessionId);
                        if (command.ExecuteNonQuery() != 1)
                        {
                            throw new InvalidOperationException("Чернетку не вдалося видалити. Оновіть список і повторіть спробу.");
                        }
                    }

                    // The note about the retained remote receipt is appended only on the hide
                    // path.
                    AddAudit(connection, tx, userId, "PURCHASE_SESSION_DRAFT_DELETED", "PurchaseSession", sessionId,
                        number + "; purchase_id=" + purchaseId.ToString() + (remoteQueue
                            ? "; declined remote receipt retained"
                            : ""), now);
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Replaces a draft's header fields and all its lines with the given session. Validation,
        /// retail rounding, totals and the reconciliation snapshot checks run in memory first, so
        /// invalid input fails before a connection opens. The stored draft lines and their barcodes
        /// are deleted and reinserted, which gives every line a new id on each save and keeps the
        /// stored order equal to the list order. Posted or missing sessions are rejected.
        /// </summary>
        public void SaveDraftSession(PurchaseSession session, long userId)
        {
            new Infrastructure.LicenseService().DemandPurchaseWrite();
            if (session == null) throw new ArgumentNullException("session");
            if (session.Id <= 0) throw new InvalidOperationException("Сесію ще не створено.");

            // Currency rules are checked against the whole session, including its items.
            PurchaseCurrency.ValidateSession(session);
            session.TotalCost = 0;
            session.TotalRetail = 0;
            // A null Items list saves as an empty draft with zero totals.
            foreach (var item in session.Items ?? new List<PurchaseItem>())
            {
                ValidateDraftItem(item);
                // The retail price is rounded by the store's configured rule before totals are
                // added, and the rounded value is written back into the item, so the saved line
                // matches the saved total.
                item.RetailPrice = PricingRules.ToConfiguredRetailPrice(item.RetailPrice);
                // These totals add LineTotal and RetailLineTotal without accounting rounding.
                // PostSessionCore recomputes the totals with ToAccountingMoney when the session is
                // posted.
                session.TotalCost += item.LineTotal;
                session.TotalRetail += item.RetailLineTotal;
            }
            // Called only for its checks. It throws on an invalid snapshot, or when one product
            // appears with different book/actual snapshots. The returned high-risk rows do not
            // matter while saving.
            EvaluateDraftReconciliations(session.Items ?? new List<PurchaseItem>());

            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    var now = DateTime.UtcNow.ToString("o");
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Status is re-read inside the write transaction. A hidden or missing
                        // session makes ExecuteScalar return null, which Convert.ToString turns
                        // into an empty string, and the blank check reports it as not found.
                        command.CommandText = "SELECT status FROM purchase_sessions WHERE id=@id AND is_hidden=0;";
                        command.Parameters.AddWithValue("@id", session.Id);
                        var status = Convert.ToString(command.ExecuteScalar());
                        if (string.IsNullOrWhiteSpace(status))
                        {
                            throw new InvalidOperationException("Сесію не знайдено.");
                        }
                        if (!string.Equals(status, "Draft", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("Проведену сесію не можна редагувати.");
                        }
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // default_markup_percent is reset to 0 on every save. The WHERE clause
                        // repeats the Draft condition as a guard.
                        command.CommandText = @"
UPDATE purchase_sessions
SET session_date=@date, total_cost=@cost, total_retail=@retail,
    default_markup_percent=0, comment=@comment, currency_code=@currency,exchange_rate=@rate,base_currency_code=@baseCurrency
WHERE id=@id AND status='Draft';";
                        command.Parameters.AddWithValue("@date", session.SessionDate.Date.ToString("yyyy-MM-dd"));
                        command.Parameters.AddWithValue("@cost", ToDb(session.TotalCost));
                        command.Parameters.AddWithValue("@retail", ToDb(session.TotalRetail));
                        command.Parameters.AddWithValue("@comment", DbNullable(session.Comment));
                        command.Parameters.AddWithValue("@currency", session.CurrencyCode);
                        command.Parameters.AddWithValue("@baseCurrency", session.BaseCurrencyCode);
                        command.Parameters.AddWithValue("@rate", ToDb(session.ExchangeRate));
                        command.Parameters.AddWithValue("@id", session.Id);
                        command.ExecuteNonQuery();
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // This is a full replace: all of the session's draft lines are dropped,
                        // and the current list is inserted below.
                        command.CommandText = "DELETE FROM purchase_session_draft_items WHERE session_id=@sessionId;";
                        command.Parameters.AddWithValue("@sessionId", session.Id);
                        command.ExecuteNonQuery();
                    }

                    foreach (var item in session.Items ?? new List<PurchaseItem>())
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
INSERT INTO purchase_session_draft_items(
    session_id, product_id, internal_code, sku, product_name, barcode, category_id, unit_name,
    quantity, unit_cost, current_retail_price, markup_percent, retail_price,
    book_stock_quantity, actual_stock_quantity, mini_t400_tax_number, created_at, updated_at,foreign_unit_cost)
VALUES(@sessionId, @productId, @internalCode, @sku, @name, @barcode, @categoryId, @unit,
       @quantity, @unitCost, @currentRetail, @markup, @retail,
       @bookStock, @actualStock, @miniT400TaxNumber, @now, @now,@foreignCost);
SELECT last_insert_rowid();";
                            command.Parameters.AddWithValue("@sessionId", session.Id);
                            // A ProductId of 0 or below marks a line for a product that does not
                            // exist yet. It is stored as NULL, and PostSessionCore creates the
                            // product when posting.
                            command.Parameters.AddWithValue("@productId", item.ProductId > 0 ? (object)item.ProductId : DBNull.Value);
                            command.Parameters.AddWithValue("@internalCode", DbNullable(item.InternalCode));
                            command.Parameters.AddWithValue("@sku", DbNullable(item.Sku));
                            command.Parameters.AddWithValue("@name", (item.ProductName ?? string.Empty).Trim());
                            command.Parameters.AddWithValue("@barcode", DbNullable(item.Barcode));
                            command.Parameters.AddWithValue("@categoryId", item.CategoryId.HasValue ? (object)item.CategoryId.Value : DBNull.Value);
                            // A blank unit name is stored as 'шт', the same fallback the read
                            // queries apply through COALESCE.
                            command.Parameters.AddWithValue("@unit", string.IsNullOrWhiteSpace(item.UnitName) ? "шт" : item.UnitName.Trim());
                            command.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@unitCost", ToDb(item.UnitCost));
                            command.Parameters.AddWithValue("@currentRetail", ToDb(item.CurrentRetailPrice));
                            command.Parameters.AddWithValue("@markup", ToDb(item.MarkupPercent));
                            command.Parameters.AddWithValue("@retail", ToDb(item.RetailPrice));
                            // Book and actual stock form the line's reconciliation snapshot. Each
                            // is stored as NULL when unset.
                            command.Parameters.AddWithValue("@bookStock", item.BookStockQuantity.HasValue ? (object)ToDb(item.BookStockQuantity.Value) : DBNull.Value);
                            command.Parameters.AddWithValue("@actualStock", item.ActualStockQuantity.HasValue ? (object)ToDb(item.ActualStockQuantity.Value) : DBNull.Value);
                            command.Parameters.AddWithValue("@miniT400TaxNumber", item.MiniT400TaxNumber);
                            command.Parameters.AddWithValue("@foreignCost", item.ForeignUnitCost.HasValue ? (object)ToDb(item.ForeignUnitCost.Value) : DBNull.Value);
                            command.Parameters.AddWithValue("@now", now);
                            // The new draft line id links the barcode rows inserted just below.
                            var itemId = Convert.ToInt64(command.ExecuteScalar());

                            // Barcodes from the list and the single Barcode field are merged,
                            // trimmed and de-duplicated ignoring case before insertion.
                            foreach (var barcode in GetNormalizedBarcodes(item))
                            {
                                using (var barcodeCommand = connection.CreateCommand())
                                {
                                    barcodeCommand.Transaction = tx;
                                    barcodeCommand.CommandText = "INSERT INTO purchase_session_draft_barcodes(draft_item_id, barcode) VALUES(@itemId, @barcode);";
                                    barcodeCommand.Parameters.AddWithValue("@itemId", itemId);
                                    barcodeCommand.Parameters.AddWithValue("@barcode", barcode);
                                    barcodeCommand.ExecuteNonQuery();
                                }
                            }
                        }
                    }

                    // The header update, the line replacement and the barcodes commit together. No
                    // audit entry is written for draft edits.
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Read-only попередній перегляд складської корекції. Не викликає проведення,
        /// запит на факт, резерв коду, запис аудиту або будь-яку передачу даних.
        /// </summary>
        public List<PurchaseReconciliationPreviewRow> GetReconciliationPreview(long sessionId)
        {
            using (var connection = Database.OpenConnection())
            {
                // The warehouse comes from the parent purchase, because stock is counted per
                // warehouse.
                long warehouseId;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"
SELECT p.warehouse_id, ps.status
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
WHERE ps.id=@id AND ps.is_hidden=0;";
                    command.Parameters.AddWithValue("@id", sessionId);
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("Сесію не знайдено.");
                        warehouseId = reader.GetInt64(0);
                        if (!string.Equals(reader.GetString(1), "Draft", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("Попередній перегляд доступний лише для чернетки сесії.");
                        }
                    }
                }

                // Draft lines are read without a transaction, since this method only reads.
                List<PurchaseItem> items = GetDraftItems(connection, null, sessionId);
                // Throws on invalid or conflicting snapshots, the same checks posting applies. The
                // returned list is not used here.
                EvaluateDraftReconciliations(items);
                // Rows are keyed by the product key from PurchaseReconciliationSafetyPolicy with
                // ordinal comparison, so several lines of one product collapse into one preview
                // row.
                Dictionary<string, PurchaseReconciliationPreviewRow> rows =
                    new Dictionary<string, PurchaseReconciliationPreviewRow>(StringComparer.Ordinal);
                foreach (PurchaseItem item in items)
                {
                    PurchaseReconciliationAssessment assessment =
                        PurchaseReconciliationSafetyPolicy.Evaluate(item.BookStockQuantity, item.ActualStockQuantity, item.UnitName);
                    // Lines without a stock correction add nothing to the preview, not even their
                    // purchase quantity.
                    if (!assessment.HasReconciliation) continue;

                    string key = PurchaseReconciliationSafetyPolicy.GetProductKey(item.ProductId, item.InternalCode);
                    PurchaseReconciliationPreviewRow row;
                    if (rows.TryGetValue(key, out row))
                    {
                        // A repeated line only adds its quantity. EvaluateDraftReconciliations has
                        // already thrown unless every line of a key carries the same book, actual
                        // and difference, so the first line's snapshot holds for all of them.
                        row.PurchaseQuantity += item.Quantity;
                    }
                    else
                    {
                        row = new PurchaseReconciliationPreviewRow
                        {
                            ProductKey = key,
                            ProductId = item.ProductId,
                            InternalCode = item.InternalCode,
                            ProductName = item.ProductName,
                            UnitName = UnitRules.Normalize(item.UnitName),
                            BookStockQuantity = item.BookStockQuantity,
                            ActualStockQuantity = item.ActualStockQuantity,
                            Difference = assessment.Difference,
                            CurrentStockQuantity = item.ProductId > 0
                                ? GetWarehouseStockQuantity(connection, null, item.ProductId, warehouseId)
                                : 0m,
                            PurchaseQuantity = item.Quantity,
                            IsHighRisk = assessment.IsHighRisk,
                            RiskReason = assessment.RiskReason
                        };
                        rows.Add(key, row);
                    }
                }

                // High-risk rows come first (false sorts before true, hence descending), then rows
                // are ordered by product name with the default comparer.
                return rows.Values
                    .OrderByDescending(x => x.IsHighRisk)
                    .ThenBy(x => x.ProductName)
                    .ToList();
            }
        }

        /// <summary>
        /// Posts a draft session from the regular path, with no prepare delegate and no remote
        /// acceptance, and returns the session id.
        /// </summary>
        public long PostSession(long sessionId, long userId, SupplierSettlement settlement = null, PurchaseReconciliationApproval reconciliationApproval = null)
        {
            return PostSessionCore(sessionId, userId, settlement, reconciliationApproval, null);
        }

        /// <summary>
        /// Проводить сесію в одній транзакції з прийманням віддаленої поставки.
        /// </summary>
        public long PostSession(long sessionId, long userId, SupplierSettlement settlement,
            PurchaseReconciliationApproval reconciliationApproval,
            RemotePurchaseAcceptance remoteAcceptance)
        {
            // This overload forwards the remote acceptance. preparedUsesCurrentRetail is passed as
            // true, but it only matters when a prepare delegate is given, and here that is null.
            return PostSessionCore(sessionId, userId, settlement, reconciliationApproval, null, true, remoteAcceptance);
        }

        /// <summary>
        /// Проводить сесію, підготовлену делегатом prepare. Підготовка виконується в тій самій
        /// транзакції, яка записує проведення: помилка або відміна не залишають безповоротної чернетки.
        /// </summary>
        internal long PostPreparedSession(long userId, Func<SqliteConnection, SqliteTransaction, long> prepare)
        {
            if (prepare == null) throw new ArgumentNullException("prepare");
            // A sessionId of 0 is a placeholder. PostSessionCore replaces it with the id the
            // delegate returns.
            return PostSessionCore(0, userId, null, null, prepare);
        }

        /// <summary>
        /// Posts one draft session in a single write transaction. It checks state, currency,
        /// totals, settlement and reconciliation approval before any write. Then, for each line, it
        /// creates missing products, writes reconciliation and purchase stock movements, and
        /// updates product cost, price and history. Finally it marks the session and purchase
        /// posted and queues follow-up work. Automatic supplier payment happens inside the
        /// transaction, while a manual settlement is tried after commit in separate transactions,
        /// so its failure cannot undo the post. Any exception before commit rolls back everything,
        /// including what a prepare delegate wrote.
        /// </summary>
        private long PostSessionCore(long sessionId, long userId, SupplierSettlement settlement,
            PurchaseReconciliationApproval reconciliationApproval,
            Func<SqliteConnection, SqliteTransaction, long> prepare, bool preparedUsesCurrentRetail = true,
            RemotePurchaseAcceptance remoteAcceptance = null)
        {
            new Infrastructure.LicenseService().DemandPurchaseWrite();
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // A prepare delegate builds or finds the session in this same transaction and
                    // returns its id. A returned 0 means there is nothing to post: the commit
                    // keeps whatever the delegate wrote, and 0 goes back to the caller.
                    if (prepare != null)
                    {
                        sessionId = prepare(connection, tx);
                        if (sessionId == 0)
                        {
                            tx.Commit();
                            return 0;
                        }
                    }

                    long purchaseId;
                    long warehouseId;
                    long? supplierId;
                    string purchaseNumber;
                    string sessionNumber;
                    bool remoteQueue;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Both the session and its purchase must be visible, so hiding either one
                        // blocks posting. Column 5 is the status checked below.
                        command.CommandText = @"
SELECT ps.purchase_id, p.warehouse_id, p.supplier_id, p.number, ps.number, ps.status
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
WHERE ps.id=@id AND ps.is_hidden=0 AND p.is_hidden=0;";
                        command.Parameters.AddWithValue("@id", sessionId);
                        using (var reader = command.ExecuteReader())
                        {
                            if (!reader.Read()) throw new InvalidOperationException("Сесію не знайдено.");
                            purchaseId = reader.GetInt64(0);
                            warehouseId = reader.GetInt64(1);
                            supplierId = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2);
                            purchaseNumber = reader.GetString(3);
                            sessionNumber = reader.GetString(4);
                            // With a prepare delegate, an already posted session counts as
                            // success. The reader is closed before the commit, the delegate's
                            // writes are kept, and the same id is returned, so repeating a
                            // prepared post does not post twice. Without a delegate, the status
                            // must be Draft.
                            if (prepare != null && reader.GetString(5) == "Posted")
                            {
                                reader.Close();
                                tx.Commit();
                                return sessionId;
                            }
                            if (!string.Equals(reader.GetString(5), "Draft", StringComparison.OrdinalIgnoreCase))
                                throw new InvalidOperationException("Сесію вже проведено.");
                        }
                    }

                    // Remote acceptance is checked before the lines are read. Its result later
                    // keeps the session off the MiniT400 product queue and triggers
                    // RecordAcceptance just before commit.
                    remoteQueue = RemoteReceiptRepository.DemandAcceptance(connection, tx, sessionId, userId, remoteAcceptance);
                    // Lines are read inside the transaction, so the state that is posted is the
                    // state that was checked.
                    List<PurchaseItem> items = GetDraftItems(connection, tx, sessionId);
                    ValidateStoredCurrency(connection, tx, sessionId, items);
                    if (items.Count == 0) throw new InvalidOperationException("У сесії немає товарів.");
                    // For prepared sessions with preparedUsesCurrentRetail set, each line's
                    // recorded retail price is restored from the product's current retail_price.
                    // ExecuteScalar returns null when the product row is gone, which aborts the
                    // post.
                    if (prepare != null && preparedUsesCurrentRetail)
                    {
                        foreach (PurchaseItem item in items)
                        {
                            using (var command = connection.CreateCommand())
                            {
                                command.Transaction = tx;
                                command.CommandText = "SELECT retail_price FROM products WHERE id=@id;";
                                command.Parameters.AddWithValue("@id", item.ProductId);
                                object value = command.ExecuteScalar();
                                if (value == null)
                                    throw new InvalidOperationException("Товар приймання більше не існує.");
                                item.RestoreRecordedRetailPrice(ToDecimal(value));
                            }
                        }
                    }

                    // Each line is validated again at post time. Line totals are rounded with
                    // ToAccountingMoney before being added, and the sums are rounded again, so the
                    // session total equals the sum of the rounded line amounts written to
                    // purchase_items.
                    decimal totalCost = 0;
                    decimal totalRetail = 0;
                    foreach (var item in items)
                    {
                        ValidateDraftItem(item);
                        // Only non-prepared sessions have their retail price passed through the
                        // configured rounding rule. Prepared ones keep the price restored above.
                        if (prepare == null)
                            item.RetailPrice = PricingRules.ToConfiguredRetailPrice(item.RetailPrice);
                        totalCost += PricingRules.ToAccountingMoney(item.LineTotal);
                        totalRetail += PricingRules.ToAccountingMoney(item.RetailLineTotal);
                    }
                    totalCost = PricingRules.ToAccountingMoney(totalCost);
                    totalRetail = PricingRules.ToAccountingMoney(totalRetail);

                    // When the posting settings call for automatic settlement for this supplier,
                    // any caller-supplied settlement is replaced by the automatic one built for
                    // the full session total. currentPayable is read before anything is posted and
                    // serves as the baseline for the checks made after payment.
                    bool automaticPayment = PurchasePostingSettingsRepository.ShouldAutomaticallySettle(connection, tx, supplierId);
                    decimal currentPayable = automaticPayment
                        ? SupplierPaymentRules.GetOutstandingAmount(connection, tx, supplierId.Value, null)
                        : 0;
                    if (automaticPayment)
                        settlement = PurchasePostingSettingsRepository.AutomaticOtherSettlement(supplierId.Value, totalCost);

                    // A settlement of 0.004 or less counts as no payment. A real payment needs a
                    // supplier on the purchase. The settlement may name that same supplier or none
                    // (SupplierId 0 or below), and it may not exceed the session total once both
                    // are rounded to accounting money.
                    if (settlement != null
                        && settlement.Amount > 0.004m)
                    {
                        decimal storedSettlementAmount = PricingRules.ToAccountingMoney(settlement.Amount);
                        if (!supplierId.HasValue)
                            throw new InvalidOperationException("Для оплати сесії оберіть постачальника в закупівлі.");
                        if (settlement.SupplierId > 0 && settlement.SupplierId != supplierId.Value)
                            throw new InvalidOperationException("Постачальник платежу не відповідає постачальнику закупівлі.");
                        if (IsSettlementGreaterThanSession(storedSettlementAmount, totalCost))
                            throw new InvalidOperationException("Сума оплати не може бути більшою за суму сесії. Сесія: "
                                + totalCost.ToString("N2", CultureInfo.CurrentCulture)
                                + AccountingCurrency.Text(" грн; оплата: ")
                                + storedSettlementAmount.ToString("N2", CultureInfo.CurrentCulture)
                                + AccountingCurrency.Text(" грн; перевірка виконана в копійках."));
                    }

                    // High-risk reconciliation rows require an approval object that Matches this
                    // session, this user and the rows computed now, so a snapshot changed since
                    // approval fails. The check runs before any write, which leaves draft and
                    // stock untouched on refusal.
                    List<PurchaseReconciliationApprovalRow> reconciliationApprovalRows =
                        EvaluateDraftReconciliations(items);
                    if (reconciliationApprovalRows.Count > 0
                        && (reconciliationApproval == null
                            || !reconciliationApproval.Matches(sessionId, userId, reconciliationApprovalRows)))
                        throw new InvalidOperationException(
                            "Сесія містить дуже велику складську корекцію. Проведення дозволене лише після окремого підтвердження актуального знімка «Облік → Факт». Чернетку та склад не змінено.");

                    string now = DateTime.UtcNow.ToString("o");
                    // reconciledProducts makes a product's stock correction apply once, even when
                    // the product appears on several lines. createdProducts maps a product key to
                    // the id created earlier in this loop, so repeated lines of a new product
                    // share one product row.
                    var reconciledProducts = new HashSet<long>();
                    var createdProducts = new Dictionary<string, long>(StringComparer.Ordinal);
                    // The batch snapshot is taken before any stock movement of this session is
                    // written. It is passed to BatchFlowRepository.CreatePurchase after the
                    // session is marked posted.
                    BatchSnapshot batchSnapshot = BatchFlowRepository.Capture(connection, tx);
                    // Holds the total purchased quantity per product key for the reconciliation
                    // audit text. For example, lines of 2 and 3 units of one product give 5.
                    Dictionary<string, decimal> purchaseQuantities = items
                        .GroupBy(x => PurchaseReconciliationSafetyPolicy.GetProductKey(x.ProductId, x.InternalCode), StringComparer.Ordinal)
                        .ToDictionary(x => x.Key, x => x.Sum(y => y.Quantity), StringComparer.Ordinal);

                    foreach (PurchaseItem item in items)
                    {
                        string productKey = PurchaseReconciliationSafetyPolicy.GetProductKey(item.ProductId, item.InternalCode);
                        string productName = null;

                        // A line without a product id creates the product on its first occurrence.
                        // Later lines with the same key reuse that id and only add any barcodes
                        // they carry.
                        if (item.ProductId <= 0)
                        {
                            long createdProductId;
                            if (createdProducts.TryGetValue(productKey, out createdProductId))
                            {
                                item.ProductId = createdProductId;
                                EnsureProductBarcodes(connection, tx, item.ProductId, GetNormalizedBarcodes(item));
                            }
                            else
                            {
                                item.ProductId = CreateProductFromDraft(connection, tx, item, userId, now);
                                createdProducts.Add(productKey, item.ProductId);
                            }
                        }
                        else
                        {
                            // For an existing product, the stored name is kept for the rename
                            // audit below. GetProductName throws if the product row was deleted.
                            productName = GetProductName(connection, tx, item.ProductId);
                            EnsureProductBarcodes(connection, tx, item.ProductId, GetNormalizedBarcodes(item));
                        }

                        // Stock and cost are read per line inside the transaction. A second line
                        // of the same product therefore sees the movement and average cost written
                        // for the first line. oldTotalStock counts all warehouses, while the
                        // correction and purchase go to this purchase's warehouse.
                        decimal oldTotalStock = GetTotalStockQuantity(connection, tx, item.ProductId);
                        decimal warehouseStock = GetWarehouseStockQuantity(connection, tx, item.ProductId, warehouseId);
                        // A product without a positive stored average cost takes this line's unit
                        // cost as its old average.
                        decimal oldAverageCost = GetProductAverageCost(connection, tx, item.ProductId);
                        if (oldAverageCost <= 0)
                            oldAverageCost = item.UnitCost;

                        // effectiveOldStock is the correction difference on the first line of a
                        // product that carries one, and 0 on its later lines, because HashSet.Add
                        // returns false for a product already recorded. The && order means the set
                        // only records products whose difference is nonzero.
                        decimal reconciliationDifference = item.StockReconciliationDifference;
                        decimal effectiveOldStock = reconciliationDifference != 0
                            && reconciledProducts.Add(item.ProductId)
                                ? reconciliationDifference
                                : 0m;
                        if (effectiveOldStock != 0)
                        {
                            // The correction is valued at the old average cost. The
                            // 'PurchaseReconciliation' movement goes to the purchase's warehouse
                            // and references this session, which is how UnpostSession finds and
                            // deletes it.
                            decimal reconciliationCost = oldAverageCost > 0 ? oldAverageCost : item.UnitCost;
                            using (var command = connection.CreateCommand())
                            {
                                command.Transaction = tx;
                                command.CommandText = @"
INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost,
                            reference_type, reference_id, user_id, created_at)
VALUES(@productId, @warehouseId, 'PurchaseReconciliation', @quantity, @unitCost,
       'PurchaseSession', @sessionId, @userId, @now);";
                                command.Parameters.AddWithValue("@productId", item.ProductId);
                                command.Parameters.AddWithValue("@warehouseId", warehouseId);
                                command.Parameters.AddWithValue("@quantity", ToDb(effectiveOldStock));
                                command.Parameters.AddWithValue("@unitCost", ToDb(reconciliationCost));
                                command.Parameters.AddWithValue("@sessionId", sessionId);
                                command.Parameters.AddWithValue("@userId", userId);
                                command.Parameters.AddWithValue("@now", now);
                                command.ExecuteNonQuery();
                            }

                            // The audit details hold key=value segments (session, book_snapshot,
                            // actual, delta) written with AuditDecimal in invariant form, and
                            // TryParseReconciliationAuditSnapshot reads exactly these keys back
                            // when unposting. Example: warehouse stock 4, difference +2 and
                            // purchased quantity 5 give stock_after_reconciliation=6 and
                            // stock_after_purchase=11.
                            PurchaseReconciliationAssessment reconciliation = PurchaseReconciliationSafetyPolicy
                                .Evaluate(item.BookStockQuantity, item.ActualStockQuantity, item.UnitName);
                            decimal purchaseContribution = purchaseQuantities[productKey];
                            AddAudit(connection, tx, userId, "PURCHASE_STOCK_RECONCILED", "Product", item.ProductId,
                                item.ProductName + "; " + reconciliationDifference.ToString("+0.###;-0.###;0", CultureInfo.CurrentCulture)
                                + " " + item.UnitName + "; " + sessionNumber
                                + "; code=" + (item.InternalCode ?? string.Empty).Trim()
                                + "; session=" + sessionNumber
                                + "; book_snapshot=" + AuditDecimal(item.BookStockQuantity.Value)
                                + "; actual=" + AuditDecimal(item.ActualStockQuantity.Value)
                                + "; delta=" + AuditDecimal(reconciliationDifference)
                                + "; stock_before_post=" + AuditDecimal(warehouseStock)
                                + "; stock_after_reconciliation=" + AuditDecimal(warehouseStock + reconciliationDifference)
                                + "; purchase_quantity=" + AuditDecimal(purchaseContribution)
                                + "; stock_after_purchase=" + AuditDecimal(warehouseStock + reconciliationDifference + purchaseContribution)
                                + "; risk=" + (reconciliation.IsHighRisk ? "High" : "Normal"), now);
                        }

                        // This is a weighted average. Old stock plus correction, times the old
                        // average, plus the line quantity times its cost, is divided by the new
                        // total. Example: stock 10, correction -2, old average 10 and 4 bought at
                        // 15 give (8×10+4×15)/12 = 11.6667. When stock before or after the
                        // purchase is zero or negative, the line's unit cost becomes the new
                        // average.
                        decimal newStock = oldTotalStock + effectiveOldStock;

                        decimal newTotalStock = newStock + item.Quantity;
                        decimal newAverageCost = newStock <= 0 || newTotalStock <= 0
                            ? item.UnitCost
                            : ((newStock * oldAverageCost) + (item.Quantity * item.UnitCost)) / newTotalStock;

                        // purchase_items receives the rounded line total. The draft lines these
                        // rows come from are deleted further below.
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
INSERT INTO purchase_items(purchase_id, session_id, product_id, quantity, unit_cost,
                           markup_percent, retail_price, line_total, mini_t400_tax_number,foreign_unit_cost)
VALUES(@purchaseId, @sessionId, @productId, @quantity, @unitCost,
       @markup, @retailPrice, @lineTotal, @miniT400TaxNumber,@foreignCost);";
                            command.Parameters.AddWithValue("@purchaseId", purchaseId);
                            command.Parameters.AddWithValue("@sessionId", sessionId);
                            command.Parameters.AddWithValue("@productId", item.ProductId);
                            command.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@unitCost", ToDb(item.UnitCost));
                            command.Parameters.AddWithValue("@markup", ToDb(item.MarkupPercent));
                            command.Parameters.AddWithValue("@retailPrice", ToDb(item.RetailPrice));
                            command.Parameters.AddWithValue("@lineTotal", ToDb(PricingRules.ToAccountingMoney(item.LineTotal)));
                            command.Parameters.AddWithValue("@miniT400TaxNumber", item.MiniT400TaxNumber);
                            command.Parameters.AddWithValue("@foreignCost", item.ForeignUnitCost.HasValue ? (object)ToDb(item.ForeignUnitCost.Value) : DBNull.Value);
                            command.ExecuteNonQuery();
                        }

                        // The purchase movement adds the line quantity, at the line's unit cost,
                        // to the purchase's warehouse.
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost,
                            reference_type, reference_id, user_id, created_at)
VALUES(@productId, @warehouseId, 'Purchase', @quantity, @unitCost,
       'PurchaseSession', @sessionId, @userId, @now);";
                            command.Parameters.AddWithValue("@productId", item.ProductId);
                            command.Parameters.AddWithValue("@warehouseId", warehouseId);
                            command.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@unitCost", ToDb(item.UnitCost));
                            command.Parameters.AddWithValue("@sessionId", sessionId);
                            command.Parameters.AddWithValue("@userId", userId);
                            command.Parameters.AddWithValue("@now", now);
                            command.ExecuteNonQuery();
                        }

                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // Posting renames the product to the line's name and stores the new
                            // average cost rounded to 4 places. It also sets the tax group, and it
                            // changes retail_price only when the line's retail price is above
                            // zero.
                            command.CommandText = @"
UPDATE products
SET name=@name,
    purchase_price=@averageCost,
    retail_price=CASE WHEN @retailPrice > 0 THEN @retailPrice ELSE retail_price END,
    mini_t400_tax_number=@miniT400TaxNumber,
    updated_at=@now
WHERE id=@id;";
                            command.Parameters.AddWithValue("@name", item.ProductName.Trim());
                            command.Parameters.AddWithValue("@averageCost", ToDb(decimal.Round(newAverageCost, 4)));
                            command.Parameters.AddWithValue("@retailPrice", ToDb(item.RetailPrice));
                            command.Parameters.AddWithValue("@miniT400TaxNumber", item.MiniT400TaxNumber);
                            command.Parameters.AddWithValue("@now", now);
                            command.Parameters.AddWithValue("@id", item.ProductId);
                            command.ExecuteNonQuery();
                        }

                        // A rename is audited only for products that existed before this post. The
                        // stored name is compared ordinally with the trimmed line name.
                        if (productName != null && !string.Equals(productName, item.ProductName.Trim(), StringComparison.Ordinal))
                        {
                            AddAudit(connection, tx, userId, "PRODUCT_NAME_UPDATED_FROM_PURCHASE", "Product",
                                     item.ProductId, productName + " → " + item.ProductName.Trim() + "; session=" + sessionNumber, now);
                        }

                        // One price history row per line is tagged with this session.
                        // UnpostSession requires the newest history row of each product to be this
                        // session's.
                        ProductRepository.AddPriceHistory(connection, tx, item.ProductId,
                            decimal.Round(newAverageCost, 4), item.RetailPrice,
                            "PurchaseSession", sessionId, userId, now);
                    }

                    // The Draft condition and the one-row check make posting fail if another write
                    // has already posted or changed this session.
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"
UPDATE purchase_sessions
SET status='Posted', posted_at=@now, total_cost=@cost, total_retail=@retail,
    default_markup_percent=0
WHERE id=@sessionId AND status='Draft';";
                        command.Parameters.AddWithValue("@now", now);
                        command.Parameters.AddWithValue("@cost", ToDb(totalCost));
                        command.Parameters.AddWithValue("@retail", ToDb(totalRetail));
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        if (command.ExecuteNonQuery() != 1)
                        {
                            throw new InvalidOperationException("Сесію закупівлі вже було проведено або змінено іншою операцією.");
                        }
                    }

                    BatchFlowRepository.CreatePurchase(connection, tx, batchSnapshot, sessionId, userId, now);

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Draft lines are removed once their purchase_items rows exist;
                        // UnpostSession rebuilds them.
                        command.CommandText = "DELETE FROM purchase_session_draft_items WHERE session_id=@sessionId;";
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        command.ExecuteNonQuery();
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // The purchase's totals are recomputed from all its posted sessions rather
                        // than incremented, and posted_at keeps the first posting time.
                        command.CommandText = @"
UPDATE purchases
SET status='Posted', posted_at=COALESCE(posted_at, @now),
    total_cost=COALESCE((SELECT SUM(CAST(total_cost AS REAL)) FROM purchase_sessions WHERE purchase_id=@purchaseId AND status='Posted'), 0),
    total_retail=COALESCE((SELECT SUM(CAST(total_retail AS REAL)) FROM purchase_sessions WHERE purchase_id=@purchaseId AND status='Posted'), 0)
WHERE id=@purchaseId;";
                        command.Parameters.AddWithValue("@now", now);
                        command.Parameters.AddWithValue("@purchaseId", purchaseId);
                        command.ExecuteNonQuery();
                    }

                    AddAudit(connection, tx, userId, "PURCHASE_SESSION_POSTED", "PurchaseSession", sessionId,
                             sessionNumber + "; " + purchaseNumber + "; " + items.Count.ToString() + " позицій; "
                             + totalCost.ToString("N2") + AccountingCurrency.Text(" грн собівартість; ") + totalRetail.ToString("N2") + AccountingCurrency.Text(" грн роздріб"), now);

                    // This checks the session's line count and its total rounded to 2 places after
                    // all writes. An exception from it rolls back the whole post.
                    Infrastructure.TransactionIntegrity.EnsurePurchaseSession(
                        connection, tx, sessionId, items.Count, decimal.Round(totalCost, 2), 0);
                    Infrastructure.Accounting.AccountingOutboxWriter.EnqueuePurchaseSessionPosted(
                        connection, tx, sessionId);
                    // Sessions that came from a remote receipt are not put on the MiniT400 product
                    // queue here.
                    if (!remoteQueue)
                        MiniT400ProductQueueRepository.EnqueueSession(connection, tx, sessionId, userId, now,
                            new MiniT400SettingsService().Load());
                    // In automatic settlement, a negative currentPayable is supplier credit and is
                    // used first, up to the session total; the rest is paid with the automatic
                    // settlement's method. Example: payable -300 and total 1000 give a 300 credit
                    // allocation, if advances cover it, and a 700 payment. Either failed check
                    // below rolls back the post.
                    if (automaticPayment)
                    {
                        decimal automaticCredit = Math.Min(totalCost, Math.Max(0, -currentPayable));
                        ApplyAvailableSupplierCredit(connection, tx, sessionId, supplierId.Value,
                            totalCost, userId, automaticCredit);
                        // This is the amount left after credit, rounded to accounting money. Zero
                        // or less means the credit covered the whole session.
                        decimal automaticAmount = PricingRules.ToAccountingMoney(totalCost - GetSessionSettledAmount(connection, tx, sessionId));
                        if (automaticAmount > 0)
                        {
                            AddSupplierPayment(connection, tx, supplierId.Value, sessionId,
                                automaticAmount, settlement.PaymentMethod, settlement.Comment,
                                userId, settlement.CashRegisterId, now);
                        }
                        // The settled amount is read again after credit and payment, and it must
                        // equal the session total exactly.
                        if (GetSessionSettledAmount(connection, tx, sessionId) != totalCost)
                            throw new InvalidOperationException("Не вдалося повністю записати автоматичну оплату сесії. Проведення не збережено.");
                        // The outstanding amount after posting may not exceed max(0,
                        // currentPayable). A payable of 200 before allows at most 200 after; a
                        // credit balance before allows 0.
                        if (SupplierPaymentRules.GetOutstandingAmount(connection, tx, supplierId.Value, null)
                            > Math.Max(0, currentPayable))
                            throw new InvalidOperationException("Автоматична оплата не повинна збільшувати борг постачальнику. Проведення не збережено.");
                        // The audit records method=Other and cash=0, with the total and the paid
                        // amount in AuditDecimal form.
                        AddAudit(connection, tx, userId, "PURCHASE_SESSION_AUTO_PAID", "PurchaseSession", sessionId,
                            "method=Other; total=" + AuditDecimal(totalCost) + "; payment=" + AuditDecimal(automaticAmount) + "; cash=0", now);
                    }
                    // RecordAcceptance runs as the last write before commit, so the receipt is
                    // marked accepted only together with the posted stock.
                    if (remoteQueue)
                        RemoteReceiptRepository.RecordAcceptance(connection, tx, sessionId, userId);

                    tx.Commit();
                    // Черга бачить сесію лише після успішного COMMIT.
                    MiniT400ProductBackgroundQueue.Shared.Signal();
                    // A manual settlement runs after commit in its own transactions. Errors there
                    // are logged and audited rather than thrown, so the posted session stands.
                    if (!automaticPayment)
                        TryApplySupplierSettlementAfterPosting(sessionId, supplierId, totalCost, settlement, userId);
                    return sessionId;
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Both amounts pass through ToAccountingMoney before the comparison, so only a difference
        /// that survives that rounding counts as larger.
        /// </summary>
        internal static bool IsSettlementGreaterThanSession(decimal settlementAmount, decimal sessionTotal)
        {
            return PricingRules.ToAccountingMoney(settlementAmount)
                   > PricingRules.ToAccountingMoney(sessionTotal);
        }

        /// <summary>
        /// Returns a posted session to draft. It removes the session's payments and allocations
        /// with their linked cash movements, its stock movements, purchase items and price history,
        /// and restores each product's previous prices. It then rebuilds the draft lines, including
        /// any stock correction snapshot. The preconditions are checked twice: once on a separate
        /// connection before the backup, so a refused request creates no backup, and again inside
        /// the write transaction.
        /// </summary>
        public BackupInfo UnpostSession(long sessionId, long userId)
        {
            new Infrastructure.LicenseService().DemandPurchaseWrite();
            EnsureCanUnpostSession(sessionId);
            // The backup is created after the first check and before the write transaction opens,
            // and its info is returned on success.
            BackupInfo unpostBackup = new BackupService().CreatePreUnpostBackup();
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The check is repeated inside the transaction because state can change
                    // between the first check and this point.
                    EnsureCanUnpostSession(connection, tx, sessionId);

                    long purchaseId;
                    long warehouseId;
                    string sessionNumber;

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"
SELECT ps.purchase_id, p.warehouse_id, ps.number, ps.status
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
WHERE ps.id=@id;";
                        command.Parameters.AddWithValue("@id", sessionId);
                        using (var reader = command.ExecuteReader())
                        {
                            if (!reader.Read()) throw new InvalidOperationException("Сесію не знайдено.");
                            purchaseId = reader.GetInt64(0);
                            warehouseId = reader.GetInt64(1);
                            sessionNumber = reader.GetString(2);
                            if (!string.Equals(reader.GetString(3), "Posted", StringComparison.OrdinalIgnoreCase))
                                throw new InvalidOperationException("Сесія вже не проведена.");
                        }
                    }

                    List<PurchaseItem> oldItems = new List<PurchaseItem>();
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Posted lines are read together with current product data (code, name,
                        // category, unit), since purchase_items keeps only the product id,
                        // quantities and prices.
                        command.CommandText = @"
SELECT pi.product_id, COALESCE(p.internal_code,''), COALESCE(p.sku,''), p.name,
       p.category_id, COALESCE(p.unit_name,'шт'), pi.quantity, pi.unit_cost,
       COALESCE(pi.markup_percent,30), pi.retail_price,
       COALESCE(pi.mini_t400_tax_number, p.mini_t400_tax_number, 2),pi.foreign_unit_cost
FROM purchase_items pi
JOIN products p ON p.id=pi.product_id
WHERE pi.session_id=@sessionId
ORDER BY pi.id;";
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                oldItems.Add(new PurchaseItem
                                {
                                    ProductId = reader.GetInt64(0),
                                    InternalCode = reader.GetString(1),
                                    Sku = reader.GetString(2),
                                    ProductName = reader.GetString(3),
                                    CategoryId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                                    UnitName = reader.GetString(5),
                                    Quantity = ToDecimal(reader.GetValue(6)),
                                    UnitCost = ToDecimal(reader.GetValue(7)),
                                    MarkupPercent = ToDecimal(reader.GetValue(8)),
                                    RetailPrice = ToDecimal(reader.GetValue(9)),
                                    MiniT400TaxNumber = reader.GetInt32(10),
                                    ForeignUnitCost = reader.IsDBNull(11) ? (decimal?)null : ToDecimal(reader.GetValue(11))
                                });
                            }
                        }
                    }

                    if (oldItems.Count == 0)
                        throw new InvalidOperationException("У проведеній сесії немає позицій для повернення в чернетку.");

                    // Holds the net correction quantity per product from this session's
                    // reconciliation movements, read before those movements are deleted.
                    Dictionary<long, decimal> reconciliationByProduct = new Dictionary<long, decimal>();
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"
SELECT product_id, SUM(CAST(quantity AS REAL))
FROM stock_movements
WHERE reference_type='PurchaseSession' AND reference_id=@sessionId AND movement_type='PurchaseReconciliation'
GROUP BY product_id;";
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read()) reconciliationByProduct[reader.GetInt64(0)] = ToDecimal(reader.GetValue(1));
                        }
                    }
                    // Audit snapshots recover the book and actual figures as they were entered.
                    // They are read before the deletions below; audit rows are not deleted.
                    Dictionary<long, ReconciliationAuditSnapshot> reconciliationAuditSnapshots =
                        LoadReconciliationAuditSnapshots(connection, tx, sessionNumber,
                            oldItems.Select(x => x.ProductId).Distinct());

                    // For each product, the newest price history row not written by this session
                    // supplies the prices to restore, as [purchase, retail]. Products with no
                    // earlier history get no entry.
                    Dictionary<long, decimal[]> oldPrice = new Dictionary<long, decimal[]>();
                    foreach (long productId in oldItems.Select(x => x.ProductId).Distinct())
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"
SELECT purchase_price, retail_price
FROM product_price_history
WHERE product_id=@productId
  AND NOT (source_type='PurchaseSession' AND reference_id=@sessionId)
ORDER BY changed_at DESC, id DESC
LIMIT 1;";
                            command.Parameters.AddWithValue("@productId", productId);
                            command.Parameters.AddWithValue("@sessionId", sessionId);
                            using (var reader = command.ExecuteReader())
                                if (reader.Read()) oldPrice[productId] = new decimal[] { ToDecimal(reader.GetValue(0)), ToDecimal(reader.GetValue(1)) };
                        }
                    }

                    // The order matters: cash movements are found through supplier_payments, so
                    // they are deleted before the payments themselves.
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"
DELETE FROM cash_movements
WHERE id IN (
    SELECT cash_movement_id FROM supplier_payments
    WHERE purchase_session_id=@sessionId AND cash_movement_id IS NOT NULL
);";
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        command.ExecuteNonQuery();
                    }
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "DELETE FROM supplier_payment_allocations WHERE purchase_session_id=@sessionId;";
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        command.ExecuteNonQuery();
                    }
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "DELETE FROM supplier_payments WHERE purchase_session_id=@sessionId;";
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        command.ExecuteNonQuery();
                    }

                    // Only this session's purchase and reconciliation movements are removed.
                    // EnsureCanUnpostSession has already refused if later movements of these
                    // products exist.
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"
DELETE FROM stock_movements
WHERE reference_type='PurchaseSession' AND reference_id=@sessionId
  AND movement_type IN ('Purchase','PurchaseReconciliation');";
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        command.ExecuteNonQuery();
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "DELETE FROM purchase_items WHERE session_id=@sessionId;";
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        command.ExecuteNonQuery();
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "DELETE FROM product_price_history WHERE source_type='PurchaseSession' AND reference_id=@sessionId;";
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        command.ExecuteNonQuery();
                    }

                    // Кеш закупівельної ціни товару похідний. Він має збігатися з відновленою
                    // історією. Для товару без попередньої ціни очищаємо застарілу закупівельну ціну.
                    foreach (long productId in oldItems.Select(x => x.ProductId).Distinct())
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            decimal[] price;
                            // When earlier history exists, both cached prices return to it.
                            // Without it, purchase_price becomes 0 and retail_price keeps its
                            // current value.
                            if (oldPrice.TryGetValue(productId, out price))
                            {
                                command.CommandText = "UPDATE products SET purchase_price=@purchase, retail_price=@retail, updated_at=@now WHERE id=@id;";
                                command.Parameters.AddWithValue("@purchase", ToDb(price[0]));
                                command.Parameters.AddWithValue("@retail", ToDb(price[1]));
                            }
                            else
                            {
                                command.CommandText = "UPDATE products SET purchase_price=0, updated_at=@now WHERE id=@id;";
                            }
                            command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                            command.Parameters.AddWithValue("@id", productId);
                            command.ExecuteNonQuery();
                        }
                    }

                    string now = DateTime.UtcNow.ToString("o");
                    // As in posting, the correction is restored on the first line of each product
                    // only.
                    var restoredReconciledProducts = new HashSet<long>();
                    foreach (PurchaseItem item in oldItems)
                    {
                        decimal currentRetailPrice;
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = "SELECT retail_price FROM products WHERE id=@id;";
                            command.Parameters.AddWithValue("@id", item.ProductId);
                            currentRetailPrice = ToDecimal(command.ExecuteScalar());
                        }
                        decimal? reconciledBook = null;
                        decimal? reconciledActual = null;
                        decimal reconciliationDifference;
                        // When the matching audit snapshot's delta equals the net movement, its
                        // book and actual figures return as entered. Otherwise book is the
                        // warehouse stock after this session's movements were deleted, and actual
                        // is book plus the difference: stock 7 and difference +3 give book 7 and
                        // actual 10.
                        if (reconciliationByProduct.TryGetValue(item.ProductId, out reconciliationDifference)
                            && reconciliationDifference != 0
                            && restoredReconciledProducts.Add(item.ProductId))
                        {
                            ReconciliationAuditSnapshot snapshot;
                            if (reconciliationAuditSnapshots.TryGetValue(item.ProductId, out snapshot)
                                && snapshot.Difference == reconciliationDifference)
                            {
                                reconciledBook = snapshot.BookStockQuantity;
                                reconciledActual = snapshot.ActualStockQuantity;
                            }
                            else
                            {
                                using (var command = connection.CreateCommand())
                                {
                                    command.Transaction = tx;
                                    command.CommandText = @"SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=@p AND warehouse_id=@w;";
                                    command.Parameters.AddWithValue("@p", item.ProductId);
                                    command.Parameters.AddWithValue("@w", warehouseId);
                                    reconciledBook = ToDecimal(command.ExecuteScalar());
                                    reconciledActual = reconciledBook.Value + reconciliationDifference;
                                }
                            }
                        }
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // Draft lines are rebuilt from the posted ones. current_retail_price
                            // is the product's retail after the restore above, while retail_price
                            // keeps the price the session posted.
                            command.CommandText = @"
INSERT INTO purchase_session_draft_items(
    session_id, product_id, internal_code, sku, product_name, barcode, category_id, unit_name,
    quantity, unit_cost, current_retail_price, markup_percent, retail_price,
    book_stock_quantity, actual_stock_quantity, mini_t400_tax_number, created_at, updated_at,foreign_unit_cost)
VALUES(@session,@product,@code,@sku,@name,NULL,@category,@unit,
       @quantity,@cost,@currentRetail,@markup,@retail,@book,@actual,@miniT400TaxNumber,@now,@now,@foreignCost);
SELECT last_insert_rowid();";
                            command.Parameters.AddWithValue("@session", sessionId);
                            command.Parameters.AddWithValue("@product", item.ProductId);
                            command.Parameters.AddWithValue("@code", DbNullable(item.InternalCode));
                            command.Parameters.AddWithValue("@sku", DbNullable(item.Sku));
                            command.Parameters.AddWithValue("@name", item.ProductName);
                            command.Parameters.AddWithValue("@category", item.CategoryId.HasValue ? (object)item.CategoryId.Value : DBNull.Value);
                            command.Parameters.AddWithValue("@unit", UnitRules.Normalize(item.UnitName));
                            command.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@cost", ToDb(item.UnitCost));
                            command.Parameters.AddWithValue("@currentRetail", ToDb(currentRetailPrice));
                            command.Parameters.AddWithValue("@markup", ToDb(item.MarkupPercent));
                            command.Parameters.AddWithValue("@retail", ToDb(item.RetailPrice));
                            command.Parameters.AddWithValue("@book", reconciledBook.HasValue ? (object)ToDb(reconciledBook.Value) : DBNull.Value);
                            command.Parameters.AddWithValue("@actual", reconciledActual.HasValue ? (object)ToDb(reconciledActual.Value) : DBNull.Value);
                            command.Parameters.AddWithValue("@miniT400TaxNumber", item.MiniT400TaxNumber);
                            command.Parameters.AddWithValue("@foreignCost", item.ForeignUnitCost.HasValue ? (object)ToDb(item.ForeignUnitCost.Value) : DBNull.Value);
                            command.Parameters.AddWithValue("@now", now);
                            long itemId = Convert.ToInt64(command.ExecuteScalar());
                            using (var barcodeCommand = connection.CreateCommand())
                            {
                                barcodeCommand.Transaction = tx;
                                // Barcodes are copied from the product's current barcodes. INSERT
                                // OR IGNORE skips any row that a table constraint rejects.
                                barcodeCommand.CommandText = @"
INSERT OR IGNORE INTO purchase_session_draft_barcodes(draft_item_id, barcode)
SELECT @draftItemId, barcode FROM product_barcodes WHERE product_id=@productId;";
                                barcodeCommand.Parameters.AddWithValue("@draftItemId", itemId);
                                barcodeCommand.Parameters.AddWithValue("@productId", item.ProductId);
                                barcodeCommand.ExecuteNonQuery();
                            }
                        }
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Totals reset to 0 and the default markup to 30. The Posted condition and
                        // the one-row check catch a concurrent change.
                        command.CommandText = @"
UPDATE purchase_sessions
SET status='Draft', posted_at=NULL, total_cost=0, total_retail=0,
    default_markup_percent=@markup
WHERE id=@sessionId AND status='Posted';";
                        command.Parameters.AddWithValue("@markup", ToDb(30m));
                        command.Parameters.AddWithValue("@sessionId", sessionId);
                        if (command.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException("Стан сесії змінився під час розпроведення. Операцію скасовано.");
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // The purchase stays Posted, keeping its posted_at, while any other
                        // session of it is posted. Otherwise it returns to Draft with posted_at
                        // cleared. Totals are recomputed from the remaining posted sessions.
                        command.CommandText = @"
UPDATE purchases
SET status=CASE WHEN EXISTS(SELECT 1 FROM purchase_sessions ps WHERE ps.purchase_id=@purchaseId AND ps.status='Posted') THEN 'Posted' ELSE 'Draft' END,
    posted_at=CASE WHEN EXISTS(SELECT 1 FROM purchase_sessions ps WHERE ps.purchase_id=@purchaseId AND ps.status='Posted') THEN posted_at ELSE NULL END,
    total_cost=COALESCE((SELECT SUM(CAST(total_cost AS REAL)) FROM purchase_sessions WHERE purchase_id=@purchaseId AND status='Posted'),0),
    total_retail=COALESCE((SELECT SUM(CAST(total_retail AS REAL)) FROM purchase_sessions WHERE purchase_id=@purchaseId AND status='Posted'),0)
WHERE id=@purchaseId;";
                        command.Parameters.AddWithValue("@purchaseId", purchaseId);
                        command.ExecuteNonQuery();
                    }

                    // The rebuilt draft line count is checked, and the MiniT400 queue entries of
                    // this session are cancelled, both in the same transaction.
                    TransactionIntegrity.EnsurePurchaseSessionReturnedToDraft(connection, tx, sessionId, oldItems.Count);
                    MiniT400ProductQueueRepository.CancelSession(connection, tx, sessionId);
                    AddAudit(connection, tx, userId, "PURCHASE_SESSION_UNPOSTED", "PurchaseSession", sessionId,
                        sessionNumber + "; повернуто в чернетку; позицій: " + oldItems.Count, now);
                    tx.Commit();
                    // As in posting, the background queue is signalled only after the commit.
                    MiniT400ProductBackgroundQueue.Shared.Signal();
                    return unpostBackup;
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs the unpost checks on a separate connection without a transaction.
        /// </summary>
        private static void EnsureCanUnpostSession(long sessionId)
        {
            using (var connection = Database.OpenConnection())
            {
                EnsureCanUnpostSession(connection, null, sessionId);
            }
        }

        /// <summary>
        /// Throws unless the session can be unposted, stopping at the first failure. The remote
        /// receipt and batch checks must pass, and the session must be Posted. It must not have
        /// been created from a supplier order or imported from ClientShop. It must have posted
        /// lines and stock movements, with no later stock movement of its products. Each product's
        /// newest price history row must belong to it, and no cash payment for it may sit in a
        /// closed shift.
        /// </summary>
        private static void EnsureCanUnpostSession(SqliteConnection connection, SqliteTransaction tx, long sessionId)
        {
            RemoteReceiptRepository.DemandUnpostAllowed(connection, tx, sessionId);
            BatchFlowRepository.DemandUnpostSafe(connection, tx, sessionId);
            if (connection == null) throw new ArgumentNullException("connection");

            string status;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT status FROM purchase_sessions WHERE id=@id;";
                command.Parameters.AddWithValue("@id", sessionId);
                object value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value) throw new InvalidOperationException("Сесію не знайдено.");
                status = Convert.ToString(value);
            }

            if (!string.Equals(status, "Posted", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Розпровести можна лише проведену сесію.");

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // An audit row with action SUPPLIER_ORDER_PURCHASE_LINK marks a session created
                // from a supplier order. ExecuteScalar returns null when no such row exists.
                command.CommandText = "SELECT 1 FROM audit_log WHERE action='SUPPLIER_ORDER_PURCHASE_LINK' AND entity_type='PurchaseSession' AND entity_id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id", sessionId);
                if (command.ExecuteScalar() != null)
                    throw new InvalidOperationException("Ця сесія створена прийманням замовлення постачальнику. Окреме розпроведення порушить його кількості, тому заблоковане. Для виправлення потрібен узгоджений сценарій повернення/скасування приймання.");
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Sessions mapped in legacy_entity_map from the ClientShop source cannot be
                // unposted.
                command.CommandText = @"
SELECT 1 FROM legacy_entity_map
WHERE source_system='ClientShop' AND entity_type='PurchaseSession' AND target_id=@id
LIMIT 1;";
                command.Parameters.AddWithValue("@id", sessionId);
                if (command.ExecuteScalar() != null)
                    throw new InvalidOperationException("Історичну сесію, імпортовану з Client-Shop, не можна розпроводити. Створіть коригувальну закупівлю в OutPOSt.");
            }

            var productIds = new List<long>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT DISTINCT product_id FROM purchase_items WHERE session_id=@id;";
                command.Parameters.AddWithValue("@id", sessionId);
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) productIds.Add(reader.GetInt64(0));
            }
            if (productIds.Count == 0)
                throw new InvalidOperationException("У сесії немає проведених позицій.");

            // The highest stock movement id of this session sets the cut-off for the next check.
            // If the session has no movement at all, unposting is blocked.
            long lastSessionMovement;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT COALESCE(MAX(id),0)
FROM stock_movements
WHERE reference_type='PurchaseSession' AND reference_id=@id;";
                command.Parameters.AddWithValue("@id", sessionId);
                lastSessionMovement = Convert.ToInt64(command.ExecuteScalar());
            }
            if (lastSessionMovement <= 0)
                throw new InvalidOperationException("Не знайдено складських рухів цієї проведеної сесії. Розпроведення заблоковано.");

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // A movement of the same products with a higher id that belongs to another
                // operation means later work already used the cost this session set. Ids are
                // compared, so order here is insertion order, not created_at.
                command.CommandText = @"
SELECT COALESCE(p.name,''), COALESCE(sm.movement_type,''), sm.created_at
FROM stock_movements sm
JOIN products p ON p.id=sm.product_id
WHERE sm.id>@afterId
  AND sm.product_id IN (SELECT DISTINCT product_id FROM purchase_items WHERE session_id=@session)
  AND NOT (sm.reference_type='PurchaseSession' AND sm.reference_id=@session)
ORDER BY sm.id
LIMIT 1;";
                command.Parameters.AddWithValue("@afterId", lastSessionMovement);
                command.Parameters.AddWithValue("@session", sessionId);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        string productName = reader.GetString(0);
                        string movementType = reader.GetString(1);
                        throw new InvalidOperationException(
                            "Після цієї закупівлі вже був новіший складський рух товару «" + productName + "» ("
                            + movementType + "). Розпроведення може змінити історичну собівартість уже проведених операцій. "
                            + "Створіть коригувальну закупівлю замість розпроведення.");
                    }
                }
            }

            // For each product, the newest price history row must be this session's. A product
            // with no history is skipped.
            foreach (long productId in productIds)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
SELECT source_type, reference_id
FROM product_price_history
WHERE product_id=@product
ORDER BY changed_at DESC, id DESC
LIMIT 1;";
                    command.Parameters.AddWithValue("@product", productId);
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read()) continue;
                        string source = reader.GetString(0);
                        // A NULL reference id never equals the session id, so such a row blocks
                        // unposting.
                        long? reference = reader.IsDBNull(1) ? (long?)null : reader.GetInt64(1);
                        if (string.Equals(source, "PurchaseSession", StringComparison.OrdinalIgnoreCase)
                            && reference == sessionId)
                        {
                            continue;
                        }
                        throw new InvalidOperationException(
                            "Після цієї сесії ціни одного з її товарів уже змінювалися або товар був у новішій закупівлі. Щоб не пошкодити актуальні ціни, спочатку виправте новіші операції.");
                    }
                }
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Cash payments recorded in a shift that is no longer Open block unposting, since
                // deleting their cash movements would change a closed shift.
                command.CommandText = @"
SELECT COUNT(*)
FROM supplier_payments sp
JOIN cash_movements cm ON cm.id=sp.cash_movement_id
JOIN cash_shifts cs ON cs.id=cm.cash_shift_id
WHERE sp.purchase_session_id=@id AND cs.status<>'Open';";
                command.Parameters.AddWithValue("@id", sessionId);
                if (Convert.ToInt32(command.ExecuteScalar()) > 0)
                    throw new InvalidOperationException(
                        "Цю сесію оплачували готівкою в уже закритій касовій зміні. Розпроведення заблоковано, щоб не змінити історію закритої каси.");
            }
        }

        /// <summary>
        /// Records one supplier payment for a session inside the caller's transaction. The amount
        /// is made positive and rounded to 2 places, and 0 returns without writing. A blank method
        /// becomes Other before normalizing. A cash payment needs an open shift on the given
        /// register with enough cash and writes a negative CashOut movement. Every payment then
        /// gets a supplier_payments row, an integrity check, an accounting outbox entry and an
        /// audit entry.
        /// </summary>
        private static void AddSupplierPayment(SqliteConnection connection, SqliteTransaction tx,
            long supplierId, long sessionId, decimal amount, string method, string comment,
            long userId, long cashRegisterId, string now)
        {
            amount = decimal.Round(Math.Abs(amount), 2);
            if (amount <= 0) return;
            method = SupplierPaymentRules.NormalizeMethod(string.IsNullOrWhiteSpace(method) ? "Other" : method);

            SupplierPaymentRules.ValidatePayment(connection, tx, supplierId, amount, method, sessionId, null);
            long? cashMovementId = null;
            if (method == "Cash")
            {
                long shiftId;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // The newest open shift of the register is used.
                    command.CommandText = "SELECT id FROM cash_shifts WHERE cash_register_id=@r AND status='Open' ORDER BY id DESC LIMIT 1;";
                    command.Parameters.AddWithValue("@r", cashRegisterId);
                    object value = command.ExecuteScalar();
                    if (value == null || value == DBNull.Value)
                        throw new InvalidOperationException("Для оплати постачальнику готівкою спочатку відкрийте касову зміну.");
                    shiftId = Convert.ToInt64(value);
                }
                decimal cash;
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Shift cash is the opening balance plus all its movements. Amounts are stored
                    // as text, hence the CAST before summing.
                    command.CommandText = "SELECT opening_balance + COALESCE((SELECT SUM(CAST(amount AS REAL)) FROM cash_movements WHERE cash_shift_id=@s),0) FROM cash_shifts WHERE id=@s;";
                    command.Parameters.AddWithValue("@s", shiftId);
                    cash = ToDecimal(command.ExecuteScalar());
                }
                // There is a 0.004 tolerance: a balance of 99.996 still covers a payment of
                // 100.00.
                if (cash + 0.004m < amount)
                    throw new InvalidOperationException("У касі недостатньо готівки для оплати постачальнику.");

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // reference_id is left NULL because the payment id exists only after the
                    // payment row is inserted below; the UPDATE after that insert fills it in.
                    command.CommandText = @"INSERT INTO cash_movements(cash_shift_id,cash_register_id,movement_type,amount,reference_type,reference_id,comment,user_id,created_at,supplier_id) VALUES(@s,@r,'CashOut',@a,'SupplierPayment',NULL,@c,@u,@now,@supplier); SELECT last_insert_rowid();";
                    command.Parameters.AddWithValue("@s", shiftId);
                    command.Parameters.AddWithValue("@r", cashRegisterId);
                    // Cash leaving the register is stored as a negative amount.
                    command.Parameters.AddWithValue("@a", ToDb(-amount));
                    command.Parameters.AddWithValue("@c", DbNullable(comment));
                    command.Parameters.AddWithValue("@u", userId);
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@supplier", supplierId);
                    cashMovementId = Convert.ToInt64(command.ExecuteScalar());
                }
            }

            long paymentId;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"INSERT INTO supplier_payments(supplier_id,purchase_session_id,amount,payment_method,cash_movement_id,comment,user_id,created_at) VALUES(@supplier,@session,@a,@m,@cm,@c,@u,@now); SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@supplier", supplierId);
                command.Parameters.AddWithValue("@session", sessionId);
                command.Parameters.AddWithValue("@a", ToDb(amount));
                command.Parameters.AddWithValue("@m", method);
                command.Parameters.AddWithValue("@cm", cashMovementId.HasValue ? (object)cashMovementId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@c", DbNullable(comment));
                command.Parameters.AddWithValue("@u", userId);
                command.Parameters.AddWithValue("@now", now);
                paymentId = Convert.ToInt64(command.ExecuteScalar());
            }
            if (cashMovementId.HasValue)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = "UPDATE cash_movements SET reference_id=@p WHERE id=@id;";
                    command.Parameters.AddWithValue("@p", paymentId);
                    command.Parameters.AddWithValue("@id", cashMovementId.Value);
                    command.ExecuteNonQuery();
                }
            }
            TransactionIntegrity.EnsureSupplierPayment(connection, tx, paymentId, supplierId, amount, method, cashMovementId);
            Infrastructure.Accounting.AccountingOutboxWriter.EnqueueSupplierPaymentPosted(
                connection, tx, paymentId);
            AddAudit(connection, tx, userId, "SUPPLIER_PAYMENT", "Supplier", supplierId,
                amount.ToString("N2") + AccountingCurrency.Text(" грн; ") + method + "; " + (comment ?? string.Empty), now);
        }

        /// <summary>
        /// Applies supplier credit and then the requested payment after a session is posted, each
        /// in its own transaction. Sessions without a supplier are skipped. The requested amount is
        /// capped at the rounded session total and reduced by what is already settled, so credit
        /// applied first lowers the payment: total 1000, request 1200 and credit 300 give a payment
        /// of 700. Any exception is logged and audited but not rethrown.
        /// </summary>
        private static void TryApplySupplierSettlementAfterPosting(long sessionId, long? supplierId,
            decimal sessionTotal, SupplierSettlement settlement, long userId)
        {
            if (supplierId == null) return;
            try
            {
                // Credit is applied even when no settlement was requested.
                ApplyAvailableSupplierCredit(sessionId, supplierId.Value, sessionTotal, userId);
                if (settlement == null || settlement.Amount <= 0.004m) return;
                if (settlement.SupplierId > 0 && settlement.SupplierId != supplierId.Value)
                    throw new InvalidOperationException("Постачальник платежу не відповідає постачальнику закупівлі.");
                decimal amount = PricingRules.ToAccountingMoney(settlement.Amount);
                decimal roundedSessionTotal = PricingRules.ToAccountingMoney(sessionTotal);
                if (amount > roundedSessionTotal) amount = roundedSessionTotal;
                decimal alreadySettled = GetSessionSettledAmount(sessionId);
                decimal remainingAmount = PricingRules.ToAccountingMoney(amount - alreadySettled);
                // Nothing is written when 0.004 or less remains to pay.
                if (remainingAmount <= 0.004m) return;
                using (var connection = Database.OpenConnection())
                using (var tx = Database.BeginWriteTransaction(connection))
                {
                    try
                    {
                        AddSupplierPayment(connection, tx, supplierId.Value, sessionId, remainingAmount,
                            settlement.PaymentMethod, settlement.Comment, userId,
                            settlement.CashRegisterId, DateTime.UtcNow.ToString("o"));
                        tx.Commit();
                    }
                    catch
                    {
                        tx.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Помилка не відкочує факт проведення — операція вже завершена.
                Infrastructure.DiagnosticsService.WriteOperationalLog("purchase-session-settlement", ex);
                try
                {
                    // The failure audit uses a fresh connection and transaction. If that also
                    // fails, the error is dropped.
                    using (var connection = Database.OpenConnection())
                    using (var tx = Database.BeginWriteTransaction(connection))
                    {
                        AddAudit(connection, tx, userId, "PURCHASE_SESSION_SETTLEMENT_FAILED", "PurchaseSession", sessionId,
                            "Сесію і склад проведено; неоплачений залишок залишено боргом. " + ex.Message,
                            DateTime.UtcNow.ToString("o"));
                        tx.Commit();
                    }
                }
                catch
                {
                    // Ніщо не має відкотити факт проведення через вторинний запис журналу.
                }
            }
        }

        /// <summary>
        /// Applies credit up to the full session total in its own transaction, for use after the
        /// posting transaction has committed.
        /// </summary>
        private static void ApplyAvailableSupplierCredit(long sessionId, long supplierId,
            decimal sessionTotal, long userId)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                ApplyAvailableSupplierCredit(connection, tx, sessionId, supplierId,
                    sessionTotal, userId, sessionTotal);
                tx.Commit();
            }
        }

        /// <summary>
        /// Allocates the supplier's unused advance payments (payments with no session) to a
        /// session, oldest first by created_at and then id. It allocates up to the smaller of
        /// maximumCredit and the unsettled part of the session total. Example: 500 still due and
        /// advances with 200 and 400 available give allocations of 200 and 300. An audit entry is
        /// written only when something was allocated.
        /// </summary>
        private static void ApplyAvailableSupplierCredit(SqliteConnection connection,
            SqliteTransaction tx, long sessionId, long supplierId, decimal sessionTotal,
            long userId, decimal maximumCredit)
        {
            decimal remaining = PricingRules.ToAccountingMoney(Math.Min(maximumCredit,
                sessionTotal - GetSessionSettledAmount(connection, tx, sessionId)));
            if (remaining <= 0.004m) return;

            var credits = new List<KeyValuePair<long, decimal>>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Available credit per advance is its rounded amount minus its rounded
                // allocations. Advances with 0.004 or less left are skipped.
                command.CommandText = @"
SELECT sp.id,
       ROUND(CAST(sp.amount AS REAL),2)-COALESCE((
   SELECT SUM(ROUND(CAST(spa.amount AS REAL),2))
   FROM supplier_payment_allocations spa
   WHERE spa.source_payment_id=sp.id),0) available
FROM supplier_payments sp
WHERE sp.supplier_id=@supplier AND sp.purchase_session_id IS NULL
ORDER BY sp.created_at,sp.id;";
                command.Parameters.AddWithValue("@supplier", supplierId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        decimal available = PricingRules.ToAccountingMoney(ToDecimal(reader.GetValue(1)));
                        if (available > 0.004m)
                            credits.Add(new KeyValuePair<long, decimal>(reader.GetInt64(0), available));
                    }
                }
            }

            decimal applied = 0;
            foreach (var credit in credits)
            {
                // The loop stops once 0.004 or less remains to cover.
                if (remaining <= 0.004m) break;
                decimal amount = PricingRules.ToAccountingMoney(Math.Min(remaining, credit.Value));
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
INSERT INTO supplier_payment_allocations(source_payment_id,purchase_session_id,amount,user_id,created_at)
VALUES(@payment,@session,@amount,@user,@now);";
                    command.Parameters.AddWithValue("@payment", credit.Key);
                    command.Parameters.AddWithValue("@session", sessionId);
                    command.Parameters.AddWithValue("@amount", ToDb(amount));
                    command.Parameters.AddWithValue("@user", userId);
                    command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    command.ExecuteNonQuery();
                }
                applied += amount;
                remaining = PricingRules.ToAccountingMoney(remaining - amount);
            }
            if (applied > 0.004m)
                AddAudit(connection, tx, userId, "SUPPLIER_CREDIT_APPLIED", "PurchaseSession", sessionId,
                    PricingRules.ToAccountingMoney(applied).ToString("N2")
                    + AccountingCurrency.Text(" грн попередньої переплати зараховано в оплату сесії."),
                    DateTime.UtcNow.ToString("o"));
        }

        /// <summary>
        /// Reads the settled amount on a new connection without a transaction, for use after the
        /// posting transaction has committed.
        /// </summary>
        private static decimal GetSessionSettledAmount(long sessionId)
        {
            using (var connection = Database.OpenConnection())
            {
                return GetSessionSettledAmount(connection, null, sessionId);
            }
        }

        /// <summary>
        /// The settled amount is the session's direct payments plus its credit allocations. Each is
        /// rounded to 2 places in SQL, summed, and rounded again through ToAccountingMoney.
        /// </summary>
        private static decimal GetSessionSettledAmount(SqliteConnection connection,
            SqliteTransaction tx, long sessionId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT COALESCE((SELECT SUM(ROUND(CAST(amount AS REAL),2)) FROM supplier_payments WHERE purchase_session_id=@id),0)
     + COALESCE((SELECT SUM(ROUND(CAST(amount AS REAL),2)) FROM supplier_payment_allocations WHERE purchase_session_id=@id),0);";
                command.Parameters.AddWithValue("@id", sessionId);
                return PricingRules.ToAccountingMoney(ToDecimal(command.ExecuteScalar()));
            }
        }

        /// <summary>
        /// Loads draft lines in id order, with their category name and barcodes. A NULL product id
        /// reads as 0, the marker for a product to create when posting. A NULL tax number falls
        /// back to 2 and a NULL unit to 'шт'.
        /// </summary>
        private static List<PurchaseItem> GetDraftItems(SqliteConnection connection, SqliteTransaction tx, long sessionId)
        {
            var result = new List<PurchaseItem>();

            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT di.id, di.product_id, COALESCE(di.internal_code, ''), COALESCE(di.sku, ''), di.product_name,
       COALESCE(di.barcode, ''), di.category_id, COALESCE(c.name, ''),
       COALESCE(di.unit_name, 'шт'), di.quantity, di.unit_cost,
       di.current_retail_price, di.markup_percent, di.retail_price,
       di.book_stock_quantity, di.actual_stock_quantity,
       COALESCE(di.mini_t400_tax_number, 2),di.foreign_unit_cost
FROM purchase_session_draft_items di
LEFT JOIN product_categories c ON c.id=di.category_id
WHERE di.session_id=@sessionId
ORDER BY di.id;";
                command.Parameters.AddWithValue("@sessionId", sessionId);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var item = new PurchaseItem
                        {
                            Id = reader.GetInt64(0),
                            SessionId = sessionId,
                            ProductId = reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
                            InternalCode = reader.GetString(2),
                            Sku = reader.GetString(3),
                            ProductName = reader.GetString(4),
                            Barcode = reader.GetString(5),
                            CategoryId = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6),
                            CategoryName = reader.GetString(7),
                            UnitName = reader.GetString(8),
                            Quantity = ToDecimal(reader.GetValue(9)),
                            CurrentRetailPrice = ToDecimal(reader.GetValue(11))
                        };
                        // UnitCost is assigned outside the initializer and before
                        // RestoreDraftPricing, so the stored retail price (column 13) and markup
                        // (column 12) are applied last.
                        item.UnitCost = ToDecimal(reader.GetValue(10));
                        // Збережені роздрібна ціна та націнка відновлюються без повторного перерахунку.
                        item.RestoreDraftPricing(ToDecimal(reader.GetValue(13)),
                            ToDecimal(reader.GetValue(12)));
                        item.BookStockQuantity = reader.IsDBNull(14) ? (decimal?)null : ToDecimal(reader.GetValue(14));
                        item.ActualStockQuantity = reader.IsDBNull(15) ? (decimal?)null : ToDecimal(reader.GetValue(15));
                        item.MiniT400TaxNumber = reader.GetInt32(16);
                        item.ForeignUnitCost = reader.IsDBNull(17) ? (decimal?)null : ToDecimal(reader.GetValue(17));
                        result.Add(item);
                    }
                }
            }

            // Barcodes are read with one query per line after the main reader is closed.
            foreach (var item in result)
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = "SELECT barcode FROM purchase_session_draft_barcodes WHERE draft_item_id=@id ORDER BY id;";
                    command.Parameters.AddWithValue("@id", item.Id);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            item.Barcodes.Add(reader.GetString(0));
                        }
                    }
                }

                // A line with no barcode rows falls back to the single barcode column. Barcode is
                // then set to the first entry, or to an empty string.
                if (item.Barcodes.Count == 0 && !string.IsNullOrWhiteSpace(item.Barcode))
                {
                    item.Barcodes.Add(item.Barcode.Trim());
                }

                item.Barcode = item.Barcodes.Count > 0 ? item.Barcodes[0] : string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Inserts an active product from a draft line, with the line's unit cost as purchase
        /// price, its retail price, zero minimum price and minimum stock, and the weighted flag
        /// from UnitRules.IsMeasuredUnit. It then attaches the line's barcodes, audits the creation
        /// and returns the new product id.
        /// </summary>
        private static long CreateProductFromDraft(SqliteConnection connection, SqliteTransaction tx, PurchaseItem item, long userId, string now)
        {
            long productId;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
INSERT INTO products(internal_code, sku, name, category_id, unit_name, purchase_price, retail_price,
                     minimum_price, minimum_stock, is_active, is_weighted, mini_t400_tax_number, created_at, updated_at)
VALUES(@internalCode, @sku, @name, @categoryId, @unit, @purchase, @retail,
       0, 0, 1, @weighted, @miniT400TaxNumber, @now, @now);
SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@internalCode", DbNullable(item.InternalCode));
                command.Parameters.AddWithValue("@sku", DbNullable(item.Sku));
                command.Parameters.AddWithValue("@name", (item.ProductName ?? string.Empty).Trim());
                command.Parameters.AddWithValue("@categoryId", item.CategoryId.HasValue ? (object)item.CategoryId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@unit", UnitRules.Normalize(item.UnitName));
                command.Parameters.AddWithValue("@weighted", UnitRules.IsMeasuredUnit(item.UnitName) ? 1 : 0);
                command.Parameters.AddWithValue("@miniT400TaxNumber", item.MiniT400TaxNumber);
                command.Parameters.AddWithValue("@purchase", ToDb(item.UnitCost));
                command.Parameters.AddWithValue("@retail", ToDb(item.RetailPrice));
                command.Parameters.AddWithValue("@now", now);
                productId = Convert.ToInt64(command.ExecuteScalar());
            }

            // Barcodes are attached after the insert because they need the new product id.
            EnsureProductBarcodes(connection, tx, productId, GetNormalizedBarcodes(item));
            AddAudit(connection, tx, userId, "PRODUCT_CREATED_FROM_PURCHASE", "Product", productId, item.ProductName + (GetNormalizedBarcodes(item).Count == 0 ? string.Empty : "; " + string.Join(", ", GetNormalizedBarcodes(item))), now);
            return productId;
        }

        private static List<PurchaseSession> GetSessions(SqliteConnection connection, long purchaseId,
            long? supplierId = null)
        {
            var result = new List<PurchaseSession>();
            using (var command = connection.CreateCommand())
            {
                // The paid CTE sums direct payments and credit allocations per session, filtered
                // the same way as the outer query so only relevant sessions are scanned.
                command.CommandText = @"
WITH paid AS (
    SELECT settled.purchase_session_id,SUM(settled.amount) amount
    FROM (
        SELECT sp.purchase_session_id,CAST(sp.amount AS REAL) amount
        FROM supplier_payments sp
        INNER JOIN purchase_sessions ps_filter ON ps_filter.id=sp.purchase_session_id
        WHERE (@supplierId IS NULL AND ps_filter.purchase_id=@purchaseId) OR
              ps_filter.purchase_id IN (SELECT id FROM purchases WHERE supplier_id=@supplierId)
        UNION ALL
        SELECT spa.purchase_session_id,CAST(spa.amount AS REAL) amount
        FROM supplier_payment_allocations spa
        INNER JOIN purchase_sessions ps_filter ON ps_filter.id=spa.purchase_session_id
        WHERE (@supplierId IS NULL AND ps_filter.purchase_id=@purchaseId) OR
              ps_filter.purchase_id IN (SELECT id FROM purchases WHERE supplier_id=@supplierId)
    ) settled
    GROUP BY settled.purchase_session_id
)
SELECT ps.id, ps.purchase_id, ps.number, ps.session_date, ps.status,
       ps.total_cost, ps.total_retail, ps.default_markup_percent,
       COALESCE(ps.comment, ''), COALESCE(u.display_name, ''), ps.created_at, ps.posted_at,
       p.number, COALESCE(s.name, p.supplier_name, ''), COALESCE(w.name, ''),
       COALESCE(paid.amount,0),COALESCE(ps.document_number,p.document_number,''),ps.currency_code,ps.exchange_rate,ps.base_currency_code
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
LEFT JOIN suppliers s ON s.id=p.supplier_id
JOIN warehouses w ON w.id=p.warehouse_id
LEFT JOIN users u ON u.id=ps.created_by
LEFT JOIN paid ON paid.purchase_session_id=ps.id
WHERE ((@supplierId IS NULL AND ps.purchase_id=@purchaseId) OR p.supplier_id=@supplierId) AND ps.is_hidden=0
ORDER BY ps.id DESC;";
                command.Parameters.AddWithValue("@purchaseId", purchaseId);
                command.Parameters.AddWithValue("@supplierId", supplierId.HasValue ? (object)supplierId.Value : DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(ReadSession(reader));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the posted lines of every session of a purchase, ordered by session id and then
        /// line id. A line with no session sorts first as 0 and gets an empty session number.
        /// </summary>
        private static List<PurchaseItem> GetItemsForPurchase(SqliteConnection connection, long purchaseId)
        {
            var result = new List<PurchaseItem>();

            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT pi.id, pi.purchase_id, pi.session_id, pi.product_id,
       COALESCE(pr.internal_code, ''), COALESCE(pr.sku, ''), pr.name, COALESCE(pr.unit_name, 'шт'),
       pi.quantity, pi.unit_cost, COALESCE(pi.markup_percent, 30), pi.retail_price, COALESCE(ps.number, ''),
       pi.foreign_unit_cost,COALESCE(pi.mini_t400_tax_number, pr.mini_t400_tax_number, 2)
FROM purchase_items pi
JOIN products pr ON pr.id=pi.product_id
LEFT JOIN purchase_sessions ps ON ps.id=pi.session_id
WHERE pi.purchase_id=@id
ORDER BY COALESCE(pi.session_id, 0), pi.id;";
                command.Parameters.AddWithValue("@id", purchaseId);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(ReadItem(reader, reader.GetString(12)));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Maps the 17-column layout shared by GetRecent and GetById by position, passing dates
        /// through ParseDate.
        /// </summary>
        private static Purchase ReadPurchase(SqliteDataReader reader)
        {
            return new Purchase
            {
                Id = reader.GetInt64(0),
                Number = reader.GetString(1),
                SupplierId = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2),
                SupplierName = reader.GetString(3),
                WarehouseId = reader.GetInt64(4),
                WarehouseName = reader.GetString(5),
                DocumentNumber = reader.GetString(6),
                DocumentDate = ParseDate(reader.GetString(7)),
                Status = reader.GetString(8),
                TotalCost = ToDecimal(reader.GetValue(9)),
                TotalRetail = ToDecimal(reader.GetValue(10)),
                Comment = reader.GetString(11),
                CreatedByName = reader.GetString(12),
                CreatedAt = ParseDate(reader.GetString(13)),
                SessionCount = Convert.ToInt32(reader.GetValue(14)),
                PaidAmount = ToDecimal(reader.GetValue(15)),
                IsHidden = reader.GetInt64(16) != 0
            };
        }

        /// <summary>
        /// Maps the session layout by position. Columns from 15 on are read only when the reader
        /// has them, with 0, empty, UAH, 1 and UAH as fallbacks. Both session queries in this class
        /// return all 20 columns.
        /// </summary>
        private static PurchaseSession ReadSession(SqliteDataReader reader)
        {
            return new PurchaseSession
            {
                Id = reader.GetInt64(0),
                PurchaseId = reader.GetInt64(1),
                Number = reader.GetString(2),
                SessionDate = ParseDate(reader.GetString(3)),
                Status = reader.GetString(4),
                TotalCost = ToDecimal(reader.GetValue(5)),
                TotalRetail = ToDecimal(reader.GetValue(6)),
                DefaultMarkupPercent = ToDecimal(reader.GetValue(7)),
                Comment = reader.GetString(8),
                CreatedByName = reader.GetString(9),
                CreatedAt = ParseDate(reader.GetString(10)),
                PostedAt = reader.IsDBNull(11) ? (DateTime?)null : ParseDate(reader.GetString(11)),
                PurchaseNumber = reader.GetString(12),
                SupplierName = reader.GetString(13),
                WarehouseName = reader.GetString(14),
                PaidAmount = reader.FieldCount > 15 ? ToDecimal(reader.GetValue(15)) : 0,
                DocumentNumber = reader.FieldCount > 16 ? reader.GetString(16) : string.Empty,
                CurrencyCode = reader.FieldCount > 17 ? PurchaseCurrency.Normalize(reader.GetString(17)) : "UAH",
                ExchangeRate = reader.FieldCount > 18 ? ToDecimal(reader.GetValue(18)) : 1,
                BaseCurrencyCode = reader.FieldCount > 19 ? PurchaseCurrency.Normalize(reader.GetString(19)) : "UAH"
            };
        }

        /// <summary>
        /// Maps the posted-line layouts of GetSessionById (14 columns) and GetItemsForPurchase (15
        /// columns). foreign_unit_cost and the tax group are read as the last two columns, so both
        /// layouts work. In the 15-column form, column 12 is the session number, which the caller
        /// passes in separately.
        /// </summary>
        private static PurchaseItem ReadItem(SqliteDataReader reader, string sessionNumber)
        {
            var item = new PurchaseItem
            {
                Id = reader.GetInt64(0),
                PurchaseId = reader.GetInt64(1),
                SessionId = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2),
                ProductId = reader.GetInt64(3),
                InternalCode = reader.GetString(4),
                Sku = reader.GetString(5),
                ProductName = reader.GetString(6),
                UnitName = reader.GetString(7),
                Quantity = ToDecimal(reader.GetValue(8)),
                UnitCost = ToDecimal(reader.GetValue(9)),
                RetailPrice = ToDecimal(reader.GetValue(11)),
                MarkupPercent = ToDecimal(reader.GetValue(10)),
                SessionNumber = sessionNumber,
                ForeignUnitCost = reader.IsDBNull(reader.FieldCount-2)?(decimal?)null:ToDecimal(reader.GetValue(reader.FieldCount-2))
            };

            if (reader.FieldCount > 12)
            {
                item.MiniT400TaxNumber = reader.GetInt32(reader.FieldCount - 1);
            }

            return item;
        }

        /// <summary>
        /// Merges the Barcodes list with the single Barcode, drops blank entries, trims, and
        /// removes case-insensitive duplicates while keeping the first spelling. Example: [" 123",
        /// "123 ", "ABC"] plus "abc" gives ["123", "ABC"].
        /// </summary>
        private static List<string> GetNormalizedBarcodes(PurchaseItem item)
        {
            var barcodes = new List<string>();
            if (item != null && item.Barcodes != null)
            {
                barcodes.AddRange(item.Barcodes);
            }
            if (item != null && !string.IsNullOrWhiteSpace(item.Barcode))
            {
                barcodes.Add(item.Barcode);
            }

            return barcodes
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Applies the same cleanup as GetNormalizedBarcodes and inserts each barcode for the
        /// product. INSERT OR IGNORE turns an insert into a no-op wherever a table constraint
        /// rejects the row.
        /// </summary>
        private static void EnsureProductBarcodes(SqliteConnection connection, SqliteTransaction tx, long productId, IEnumerable<string> barcodes)
        {
            foreach (var barcode in (barcodes ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = "INSERT OR IGNORE INTO product_barcodes(product_id, barcode) VALUES(@productId, @barcode);";
                    command.Parameters.AddWithValue("@productId", productId);
                    command.Parameters.AddWithValue("@barcode", barcode);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Throws on the first broken rule. The name must be present and at most 300 characters
        /// after trimming. The internal code must be exactly five digits from 10000 to 99999 after
        /// trimming, so '01234' fails and ' 12345 ' passes. Quantity must be valid for the unit,
        /// unit cost above 0, markup and retail not negative, the tax group valid, and the
        /// reconciliation snapshot valid.
        /// </summary>
        private static void ValidateDraftItem(PurchaseItem item)
        {
            if (item == null) throw new InvalidOperationException("Порожня позиція у сесії.");
            if (string.IsNullOrWhiteSpace(item.ProductName)) throw new InvalidOperationException("В одній із позицій не вказано назву товару.");
            if (item.ProductName.Trim().Length > 300)
                throw new InvalidOperationException("Назва товару не може перевищувати 300 символів.");
            int internalCode;
            if (string.IsNullOrWhiteSpace(item.InternalCode)
                || item.InternalCode.Trim().Length != 5
                || !int.TryParse(item.InternalCode.Trim(), out internalCode)
                || internalCode < 10000
                || internalCode > 99999)
                throw new InvalidOperationException("Одна з позицій не має коректного 5-значного коду товару.");
            if (!UnitRules.IsValidQuantity(item.UnitName, item.Quantity)) throw new InvalidOperationException("Кількість повинна бути більшою за нуль.");
            if (item.UnitCost <= 0) throw new InvalidOperationException("Закупівельна ціна повинна бути більшою за нуль.");
            if (item.MarkupPercent < 0) throw new InvalidOperationException("Націнка не може бути від'ємною.");
            if (item.RetailPrice < 0) throw new InvalidOperationException("Роздрібна ціна не може бути від'ємною.");
            if (!MiniT400TaxGroups.IsValidTaxNumber(item.MiniT400TaxNumber)) throw new InvalidOperationException("Податкова група повинна бути від 1 до 5.");
            PurchaseReconciliationAssessment reconciliation = PurchaseReconciliationSafetyPolicy
                .Evaluate(item.BookStockQuantity, item.ActualStockQuantity, item.UnitName);
            if (!reconciliation.IsValid)
                throw new InvalidOperationException("Товар «" + item.ProductName.Trim() + "»: " + reconciliation.ValidationError);
        }

        /// <summary>
        /// Checks every line's book/actual snapshot and returns the high-risk ones, one row per
        /// product key. Lines of the same product must carry identical book, actual and difference:
        /// identical repeats are skipped, and any mismatch throws. A null sequence yields an empty
        /// list.
        /// </summary>
        private static List<PurchaseReconciliationApprovalRow> EvaluateDraftReconciliations(IEnumerable<PurchaseItem> items)
        {
            var firstRun = new Dictionary<string, PurchaseReconciliationApprovalRow>(StringComparer.Ordinal);
            var highRisk = new List<PurchaseReconciliationApprovalRow>();
            foreach (PurchaseItem item in items ?? Enumerable.Empty<PurchaseItem>())
            {
                PurchaseReconciliationAssessment assessment =
                    PurchaseReconciliationSafetyPolicy.Evaluate(item.BookStockQuantity, item.ActualStockQuantity, item.UnitName);
                if (!assessment.IsValid)
                    throw new InvalidOperationException("Товар «" + (item.ProductName ?? string.Empty).Trim() + "»: " + assessment.ValidationError);

                string key = PurchaseReconciliationSafetyPolicy.GetProductKey(item.ProductId, item.InternalCode);
                var row = new PurchaseReconciliationApprovalRow
                {
                    ProductKey = key,
                    BookStockQuantity = item.BookStockQuantity,
                    ActualStockQuantity = item.ActualStockQuantity,
                    Difference = assessment.Difference
                };
                PurchaseReconciliationApprovalRow previous;
                if (firstRun.TryGetValue(key, out previous))
                {
                    if (previous.BookStockQuantity == row.BookStockQuantity
                        && previous.ActualStockQuantity == row.ActualStockQuantity
                        && previous.Difference == row.Difference)
                        continue;
                    throw new InvalidOperationException("Товар «" + (item.ProductName ?? string.Empty).Trim()
                        + "» присутній у сесії з різними знімками залишку. Об’єднайте позиції та повторно вкажіть фактичний залишок.");
                }
                firstRun.Add(key, row);
                if (assessment.IsHighRisk) highRisk.Add(row);
            }
            return highRisk;
        }

        /// <summary>
        /// Checks a line that must reference an existing product: a positive ProductId, a quantity
        /// valid for the unit, a positive cost, and non-negative markup and retail.
        /// </summary>
        private static void ValidateItem(PurchaseItem item)
        {
            if (item.ProductId <= 0) throw new InvalidOperationException("Одна з позицій не має товару.");
            if (!UnitRules.IsValidQuantity(item.UnitName, item.Quantity)) throw new InvalidOperationException("Кількість повинна бути більшою за нуль.");
            if (item.UnitCost <= 0) throw new InvalidOperationException("Закупівельна ціна повинна бути більшою за нуль.");
            if (item.MarkupPercent < 0) throw new InvalidOperationException("Націнка не може бути від'ємною.");
            if (item.RetailPrice < 0) throw new InvalidOperationException("Роздрібна ціна не може бути від'ємною.");
        }

        /// <summary>
        /// Returns stock across all warehouses as the sum of every movement of the product, or 0
        /// when there are none.
        /// </summary>
        private static decimal GetTotalStockQuantity(SqliteConnection connection, SqliteTransaction tx, long productId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COALESCE(SUM(CAST(quantity AS REAL)), 0) FROM stock_movements WHERE product_id=@productId;";
                command.Parameters.AddWithValue("@productId", productId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns stock in one warehouse as the sum of its movements there.
        /// </summary>
        private static decimal GetWarehouseStockQuantity(SqliteConnection connection, SqliteTransaction tx,
            long productId, long warehouseId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT COALESCE(SUM(CAST(quantity AS REAL)), 0)
FROM stock_movements
WHERE product_id=@productId AND warehouse_id=@warehouseId;";
                command.Parameters.AddWithValue("@productId", productId);
                command.Parameters.AddWithValue("@warehouseId", warehouseId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns the product's stored purchase_price, which posting keeps as the weighted average
        /// cost. A missing product reads as 0 through ToDecimal.
        /// </summary>
        private static decimal GetProductAverageCost(SqliteConnection connection, SqliteTransaction tx, long productId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT purchase_price FROM products WHERE id=@id;";
                command.Parameters.AddWithValue("@id", productId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns the product's stored name, and throws when the product row is missing or the
        /// name is NULL.
        /// </summary>
        private static string GetProductName(SqliteConnection connection, SqliteTransaction tx, long productId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT name FROM products WHERE id=@id;";
                command.Parameters.AddWithValue("@id", productId);
                object value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value)
                    throw new InvalidOperationException("Товар для закупівельної сесії більше не існує.");
                return Convert.ToString(value);
            }
        }

        /// <summary>
        /// For each product, reads its 50 newest PURCHASE_STOCK_RECONCILED audit rows and keeps the
        /// first one whose details parse and name this session. Products without such a row get no
        /// entry, and a null id list gives an empty dictionary.
        /// </summary>
        private static Dictionary<long, ReconciliationAuditSnapshot> LoadReconciliationAuditSnapshots(
            SqliteConnection connection, SqliteTransaction tx, string sessionNumber, IEnumerable<long> productIds)
        {
            var result = new Dictionary<long, ReconciliationAuditSnapshot>();
            foreach (long productId in productIds ?? Enumerable.Empty<long>())
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
SELECT details
FROM audit_log
WHERE action='PURCHASE_STOCK_RECONCILED'
  AND entity_type='Product'
  AND entity_id=@productId
ORDER BY id DESC
LIMIT 50;";
                    command.Parameters.AddWithValue("@productId", productId);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            ReconciliationAuditSnapshot snapshot;
                            if (TryParseReconciliationAuditSnapshot(reader.GetString(0), sessionNumber, out snapshot))
                            {
                                result[productId] = snapshot;
                                break;
                            }
                        }
                }
            }
            return result;
        }

        /// <summary>
        /// Parses key=value segments separated by ';'. Segments without '=' after the first
        /// character, such as the name and quantity text at the start, are skipped, and a repeated
        /// key keeps its last value. The session must match exactly, book, actual and delta must
        /// parse as invariant decimals, and delta must equal actual minus book or
        /// StockQuantityMath.Difference. Example: 'session=SES-000012; book_snapshot=5; actual=8;
        /// delta=3' gives 5, 8 and 3.
        /// </summary>
        private static bool TryParseReconciliationAuditSnapshot(string details, string sessionNumber,
            out ReconciliationAuditSnapshot snapshot)
        {
            snapshot = null;
            if (string.IsNullOrWhiteSpace(details)) return false;
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string segment in details.Split(';'))
            {
                int separator = segment.IndexOf('=');
                if (separator <= 0) continue;
                parts[segment.Substring(0, separator).Trim()] = segment.Substring(separator + 1).Trim();
            }

            string session;
            string bookText;
            string actualText;
            string deltaText;
            decimal book;
            decimal actual;
            decimal delta;
            if (!parts.TryGetValue("session", out session) || !string.Equals(session, sessionNumber, StringComparison.Ordinal)
                || !parts.TryGetValue("book_snapshot", out bookText)
                || !parts.TryGetValue("actual", out actualText)
                || !parts.TryGetValue("delta", out deltaText)
                || !decimal.TryParse(bookText, NumberStyles.Number, CultureInfo.InvariantCulture, out book)
                || !decimal.TryParse(actualText, NumberStyles.Number, CultureInfo.InvariantCulture, out actual)
                || !decimal.TryParse(deltaText, NumberStyles.Number, CultureInfo.InvariantCulture, out delta)
                || (actual - book != delta && Infrastructure.StockQuantityMath.Difference(book, actual) != delta))
                return false;

            snapshot = new ReconciliationAuditSnapshot { BookStockQuantity = book, ActualStockQuantity = actual, Difference = delta };
            return true;
        }

        /// <summary>
        /// Writes one audit_log row in the caller's transaction; null details become an empty
        /// string.
        /// </summary>
        private static void AddAudit(SqliteConnection connection, SqliteTransaction tx, long userId, string action, string entityType, long entityId, string details, string now)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@userId, @action, @entityType, @entityId, @details, @now);";
                command.Parameters.AddWithValue("@userId", userId);
                command.Parameters.AddWithValue("@action", action);
                command.Parameters.AddWithValue("@entityType", entityType);
                command.Parameters.AddWithValue("@entityId", entityId);
                command.Parameters.AddWithValue("@details", details ?? string.Empty);
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Blank or null strings become DBNull, and other strings are trimmed.
        /// </summary>
        private static object DbNullable(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Formats the value as invariant text with up to 28 decimals and no trailing zeros, so
        /// 2.500 becomes '2.5'. TryParseReconciliationAuditSnapshot can then read it back whatever
        /// the UI culture is.
        /// </summary>
        private static string AuditDecimal(decimal value)
        {
            return value.ToString("0.############################", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Decimals are stored as invariant text to keep full precision. Queries CAST them to REAL
        /// when summing.
        /// </summary>
        private static string ToDb(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses any scalar through its invariant string with NumberStyles.Any. Null, DBNull and
        /// unparsable values become 0.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            decimal result;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out result)
                ? result
                : 0;
        }

        /// <summary>
        /// Plain yyyy-MM-dd dates parse exactly, as unspecified-kind dates. Other values, such as
        /// the round-trip 'o' timestamps, are parsed round-trip and converted to local time.
        /// Anything else gives DateTime.MinValue.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            DateTime date;
            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date)
                ? date.ToLocalTime()
                : DateTime.MinValue;
        }
        /// <summary>
        /// Sets a draft session's currency to the supplier's currency, or to the base currency when
        /// the purchase has no supplier or the supplier has no currency. It also stores the
        /// configured rate and the base code. Only a row still in Draft is updated.
        /// </summary>
        private static void InitializeDraftCurrency(Microsoft.Data.Sqlite.SqliteConnection connection,Microsoft.Data.Sqlite.SqliteTransaction tx,long sessionId,long purchaseId)
        {
            string baseCode=AccountingCurrency.ReadCode(connection,tx);
            string code;using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT COALESCE(s.currency_code,@base) FROM purchases p LEFT JOIN suppliers s ON s.id=p.supplier_id WHERE p.id=@id";c.Parameters.AddWithValue("@id",purchaseId);c.Parameters.AddWithValue("@base",baseCode);code=PurchaseCurrency.Normalize(Convert.ToString(c.ExecuteScalar()));}
            decimal rate=PurchaseCurrencySettingsRepository.GetRate(connection,tx,code,baseCode);
            using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="UPDATE purchase_sessions SET currency_code=@code,exchange_rate=@rate,base_currency_code=@base WHERE id=@id AND status='Draft'";c.Parameters.AddWithValue("@code",code);c.Parameters.AddWithValue("@base",baseCode);c.Parameters.AddWithValue("@rate",ToDb(rate));c.Parameters.AddWithValue("@id",sessionId);c.ExecuteNonQuery();}
        }
        /// <summary>
        /// Re-validates the stored currency, rate and base code together with the given lines
        /// through PurchaseCurrency.ValidateSession. A missing session throws.
        /// </summary>
        private static void ValidateStoredCurrency(Microsoft.Data.Sqlite.SqliteConnection connection,Microsoft.Data.Sqlite.SqliteTransaction tx,long sessionId,List<OutPOSt.Models.PurchaseItem> items)
        {
            using(var c=connection.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT currency_code,exchange_rate,base_currency_code FROM purchase_sessions WHERE id=@id";c.Parameters.AddWithValue("@id",sessionId);using(var r=c.ExecuteReader()){if(!r.Read())throw new InvalidOperationException("Сесію не знайдено.");PurchaseCurrency.ValidateSession(new OutPOSt.Models.PurchaseSession{CurrencyCode=r.GetString(0),BaseCurrencyCode=r.GetString(2),ExchangeRate=ToDecimal(r.GetValue(1)),Items=items});}}
        }

        /// <summary>
        /// Rejects every call with UnauthorizedAccessException. Its message says a remote session
        /// has to be checked and accepted on the shop PC.
        /// </summary>
        public RemotePurchaseResult PostRemoteSession(RemotePurchaseCommand command,
            RemotePurchaseSettings settings)
        {
            throw new UnauthorizedAccessException("Віддалене проведення товару заборонене. Сесію має перевірити й прийняти продавець на ПК магазину.");
        }

        /// <summary>
        /// Turns a remote 'preparePurchase' command into a local draft session for review, without
        /// touching stock. A stored result is returned both before and inside the write
        /// transaction, so a repeated command is answered from that result. Every payload field is
        /// checked against the store's own data: supplier revision and settlement policy,
        /// warehouse, date, currency and rate, each line's product revision, minimum price,
        /// barcodes and codes, and the total. The draft is written under the supplier's reused or
        /// new purchase, and the command and receipt are recorded in the same transaction.
        /// </summary>
        public RemotePurchaseResult PrepareRemoteSession(RemotePurchaseCommand command,
            RemotePurchaseSettings settings)
        {
            if (command.kind != "preparePurchase")
                throw new InvalidDataException("Невідома команда закупівлі.");
            // This lookup runs before deserializing or opening a transaction, so a repeated
            // command is answered without a write.
            RemotePurchaseResult completed = RemotePurchaseRepository.FindResult(command, settings.StoreId);
            if (completed != null) return completed;
            var draft = RemotePurchaseFiles.Json().Deserialize<RemotePurchaseDraft>(command.payloadJson);
            using (var c = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // Schema runs inside the transaction before Existing reads.
                RemotePurchaseRepository.Schema(c, tx);
                RemotePurchaseResult existing = RemotePurchaseRepository.Existing(c, tx, command, settings.StoreId);
                if (existing != null)
                {
                    tx.Commit();
                    return existing;
                }
                // Demand returns the acting user for this command, and the later permission checks
                // run against it.
                User actor = RemotePurchaseRepository.Demand(c, tx, command, settings);
                // Магазин не довіряє даним віддаленої чернетки: копія валідується окремо.
                if (draft.id != command.entityId || draft.supplierRequestId != null
                    || draft.lines == null || draft.lines.Count < 1 || draft.lines.Count > 1000)
                    throw new InvalidDataException("Перевірте сесію та підтвердженого постачальника.");
                string currency = PurchaseCurrency.Normalize(draft.currencyCode);
                string baseCurrency = PurchaseCurrency.Normalize(draft.baseCurrencyCode);
                // The base currency must equal the store's current base currency. In base currency
                // the rate is 1, and any rate sent must also be 1.
                if (baseCurrency != AccountingCurrency.ReadCode(c, tx))
                    throw new InvalidDataException("Базова валюта магазину змінилася. Оновіть довідники та перевірте сесію.");
                decimal exchangeRate = currency == baseCurrency
                    ? 1m
                    : RemotePurchaseFiles.Decimal(draft.exchangeRate, 6, false);
                PurchaseCurrency.ValidateRate(currency, exchangeRate, baseCurrency);
                if (currency == baseCurrency && draft.exchangeRate != null
                    && RemotePurchaseFiles.Decimal(draft.exchangeRate, 6, false) != 1)
                    throw new InvalidDataException("Курс базової валюти має дорівнювати 1.");
                long supplierId = RemotePurchaseFiles.Id(draft.supplierId);
                Dictionary<string, object> supplier = RemotePurchaseDirectory.Supplier(c, tx, supplierId);
                // supplier is a dictionary from RemotePurchaseDirectory. Its active flag, revision
                // and settlement policy must match what the remote draft was built from.
                if (supplier == null || (bool)supplier["active"] != true || supplier["revision"] as string != draft.supplierRevision)
                    throw new InvalidOperationException("Постачальник або його умови змінилися. Оновіть довідник і перевірте сесію.");
                if (supplier["settlementPolicy"] as string != draft.settlementPolicy)
                    throw new InvalidOperationException("Умови розрахунку змінилися. Перевірте сесію.");
                long warehouseId = RemotePurchaseFiles.Id(draft.warehouseId);
                if (Convert.ToInt64(RemotePurchaseRepository.Scalar(c, tx,
                    "SELECT COUNT(*) FROM warehouses WHERE id=@p0", warehouseId)) != 1)
                    throw new InvalidOperationException("Обраний склад більше не існує.");
                DateTime date;
                // The date must be yyyy-MM-dd, in year 2000 or later, and not after today's local
                // date.
                if (!DateTime.TryParseExact(draft.date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out date) || date.Year < 2000 || date.Date > DateTime.Today)
                    throw new InvalidDataException("Перевірте дату сесії.");
                var lines = new List<PurchaseItem>();
                var lineIds = new HashSet<string>();
                // Every internal code named in the payload is added to this set in advance, so a
                // code reserved below for a new product cannot repeat a code another line sends.
                var productCodesReservedThisSession = new HashSet<string>(
                    draft.lines.Where(line => !string.IsNullOrWhiteSpace(line.code))
                        .Select(line => line.code), StringComparer.Ordinal);
                // A line with productEdits must be the only line of its product id; otherwise two
                // lines could edit one card differently.
                if (draft.lines.Any(line => line.productEdits != null
                    && draft.lines.Count(other => other.productId == line.productId) > 1))
                    throw new InvalidDataException("Для зміни картки залиште один рядок цього товару в сесії.");
                foreach (RemotePurchaseLine line in draft.lines)
                {
                    // Line ids must be GUIDs and unique within the draft.
                    if (!Guid.TryParse(line.lineId, out Guid ignore) || !lineIds.Add(line.lineId))
                        throw new InvalidDataException("Повторний або пошкоджений рядок сесії.");
                    decimal quantity = RemotePurchaseFiles.Decimal(line.quantity, 3, false);
                    decimal cost = RemotePurchaseFiles.Decimal(line.cost, 4, false);
                    decimal retail = RemotePurchaseFiles.Decimal(line.retailPrice, 4, true);
                    // The retail price must already be a value the store's rounding rule leaves
                    // unchanged; it is not rounded silently.
                    if (PricingRules.ToConfiguredRetailPrice(retail) != retail)
                        throw new InvalidOperationException("Роздрібна ціна не відповідає правилу округлення магазину. Оновіть довідники й перевірте ціну.");
                    decimal current = 0;
                    string sku = line.sku ?? "";
                    // The SKU may have up to 200 characters and no control characters. For an
                    // existing product it is then replaced by the catalog SKU.
                    if (sku.Length > 200 || sku.Any(char.IsControl)) throw new InvalidDataException("Перевірте артикул товару.");
                    long productId = line.productId == null ? 0 : RemotePurchaseFiles.Id(line.productId);
                    // For an existing product, the revision must match and retail may not fall
                    // below minimumPrice. A retail price different from the current one needs
                    // products.edit.
                    if (productId > 0)
                    {
                        Dictionary<string, object> product = RemotePurchaseDirectory.Product(c, tx, productId, false);
                        if (product == null || product["revision"] as string != line.productRevision)
                            throw new InvalidOperationException("Товар «" + line.name + "» змінено у магазині. Оновіть довідники та перевірте сесію.");
                        // current holds the store's retail price for existing products and stays 0
                        // for new ones; it becomes the line's CurrentRetailPrice.
                        current = RemotePurchaseFiles.Decimal(product["retailPrice"] as string, 4, true);
                        decimal minimumRetail = RemotePurchaseFiles.Decimal(product["minimumPrice"] as string, 4, true);
                        if (retail < minimumRetail)
                            throw new InvalidOperationException("Роздрібна ціна нижча за мінімальну ціну магазину.");
                        if (retail != current)
                            PermissionService.Demand(actor, "products.edit", "зміна роздрібної ціни віддалено");
                        // Рядок веде до наявного товару, тому код, назва, категорія та штрихкоди
                        // беруться з каталогу магазину.
                        line.code = product["code"] as string;
                        line.name = product["name"] as string;
                        line.unit = product["unit"] as string;
                        line.taxNumber = (int)product["taxNumber"];
                        line.categoryId = product["categoryId"] as string;
                        line.barcodes = new List<string>((List<string>)product["barcodes"]);
                        sku = product["sku"] as string ?? "";
                        // Card edits need products.edit. A new name must be 1 to 250 characters
                        // after trimming, and a tax number may be replaced. A barcode list must
                        // keep all current barcodes and may only add ones no other product uses.
                        if (line.productEdits != null)
                        {
                            PermissionService.Demand(actor, "products.edit", "зміни картки у віддаленій сесії");
                            if (line.productEdits.name != null)
                            {
                                string editedName = line.productEdits.name.Trim();
                                if (editedName.Length == 0 || editedName.Length > 250) throw new InvalidDataException("Перевірте назву товару.");
                                line.name = editedName;
                            }
                            if (line.productEdits.taxNumber != null) line.taxNumber = line.productEdits.taxNumber.Value;
                            if (line.productEdits.barcodes != null)
                            {
                                List<string> editedBarcodes = line.productEdits.barcodes;
                                if (editedBarcodes.Count > 64 || editedBarcodes.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 64 || x.Any(char.IsControl)))
                                    throw new InvalidDataException("Перевірте штрихкоди товару.");
                                // Removing an existing barcode is refused; only additions are
                                // accepted.
                                if (line.barcodes.Except(editedBarcodes).Any())
                                    throw new InvalidDataException("Наявні штрихкоди магазину змінюйте у картці товару на ПК.");
                                foreach (string added in editedBarcodes.Except(line.barcodes))
                                    if (RemotePurchaseRepository.Scalar(c, tx, "SELECT product_id FROM product_barcodes WHERE barcode=@p0 AND product_id<>@p1 LIMIT 1", added, productId) != null)
                                        throw new InvalidOperationException("Доданий штрихкод уже належить іншому товару.");
                                // Duplicates in the edited list are removed.
                                line.barcodes = editedBarcodes.Distinct().ToList();
                            }
                        }
                    }
                    else
                    {
                        // A new product may not carry card edits and needs products.edit. Its name
                        // may have up to 250 characters, and it may have at most 64 barcodes of up
                        // to 64 characters each, none already in the store. A missing code is
                        // reserved within the transaction, and a supplied code must be at most 40
                        // characters and unused.
                        if (line.productEdits != null)
                            throw new InvalidDataException("Зміни наявної картки не можуть бути новим товаром.");
                        // Довідник змінюється лише за правом products.edit.
                        PermissionService.Demand(actor, "products.edit", "новий товар у віддаленій сесії");
                        if (string.IsNullOrWhiteSpace(line.name) || line.name.Length > 250
                            || line.barcodes == null || line.barcodes.Count > 64
                            || line.barcodes.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 64))
                            throw new InvalidDataException("Перевірте новий товар.");
                        foreach (string barcode in line.barcodes)
                            if (RemotePurchaseRepository.Scalar(c, tx, "SELECT product_id FROM product_barcodes WHERE barcode=@p0 LIMIT 1", barcode) != null)
                                throw new InvalidOperationException("Штрихкод нового товару вже є в магазині. Виберіть наявний товар.");
                        if (string.IsNullOrWhiteSpace(line.code))
                        {
                            // The reservation receives the codes already taken in this draft, and
                            // the new code is added to them, so the next new line gets a different
                            // one.
                            line.code = new ProductRepository()
                                .ReserveNextInternalCodeInTransaction(c, tx, productCodesReservedThisSession);
                            productCodesReservedThisSession.Add(line.code);
                        }
                        else if (line.code.Length > 40 || RemotePurchaseRepository.Scalar(c, tx,
                            "SELECT id FROM products WHERE internal_code=@p0 LIMIT 1", line.code) != null)
                            throw new InvalidOperationException("Внутрішній код нового товару вже зайнятий.");
                    }
                    // The tax group must be 1 to 5 for new products and for existing ones, edited
                    // or not.
                    if (line.taxNumber < 1 || line.taxNumber > 5) throw new InvalidDataException("Перевірте податкову групу товару.");
                    var item = new PurchaseItem
                    {
                        ProductId = productId,
                        InternalCode = line.code,
                        Sku = sku,
                        ProductName = line.name,
                        CategoryId = line.categoryId == null
                            ? (long?)null : RemotePurchaseFiles.Id(line.categoryId),
                        UnitName = UnitRules.Normalize(line.unit),
                        Barcodes = line.barcodes,
                        Barcode = line.barcodes.FirstOrDefault(),
                        Quantity = quantity,
                        UnitCost = cost,
                        CurrentRetailPrice = current,
                        MiniT400TaxNumber = line.taxNumber
                    };
                    // In a foreign-currency session, the foreign unit cost converted with the
                    // draft's rate must equal the base cost exactly. A base-currency session may
                    // not send a foreign cost.
                    if (currency != baseCurrency)
                    {
                        item.ForeignUnitCost = RemotePurchaseFiles.Decimal(line.foreignCost, 12, false);
                        if (PurchaseCurrency.ToBase(item.ForeignUnitCost.Value, currency, exchangeRate, baseCurrency) != cost)
                            throw new InvalidDataException("Валютна ціна не збігається з ціною в базовій валюті. Перевірте курс та ціни сесії.");
                    }
                    else if (line.foreignCost != null)
                        throw new InvalidDataException("Сесія в базовій валюті не може містити валютну ціну.");
                    // The remote retail price is set as recorded, and then the line passes the
                    // same checks as a local draft line.
                    item.RestoreRecordedRetailPrice(retail);
                    ValidateDraftItem(item);
                    lines.Add(item);
                }
                // The sent total must equal the sum of the line totals, each rounded to accounting
                // money.
                decimal totalCost = RemotePurchaseFiles.Decimal(draft.totalCost, 2, true);
                decimal lineTotal = lines.Sum(x => PricingRules.ToAccountingMoney(x.LineTotal));
                if (lineTotal != totalCost)
                    throw new InvalidDataException("Підсумок закупівлі не збігається з позиціями. Перевірте сесію.");
                string now = DateTime.UtcNow.ToString("o");
                // The purchase header is the oldest one for this supplier and warehouse, reused
                // and made visible, or a new one.
                long purchaseId = GetOrCreateSupplierPurchase(c, tx, new Purchase
                {
                    SupplierId = supplierId, SupplierName = (string)supplier["name"], WarehouseId = warehouseId,
                    DocumentNumber = draft.documentNumber ?? "", DocumentDate = date, Comment = draft.comment ?? ""
                }, actor.Id, now);
                // The session is inserted as Draft with computed totals, and then its currency and
                // SES number are set in separate statements.
                long sessionId = Convert.ToInt64(RemotePurchaseRepository.Scalar(c, tx,
                    "INSERT INTO purchase_sessions(purchase_id,number,session_date,status,total_cost,total_retail,default_markup_percent,comment,created_by,created_at,posted_at,document_number) VALUES(@p0,'PENDING',@p1,'Draft',@p2,@p3,0,@p4,@p5,@p6,NULL,@p7);SELECT last_insert_rowid();",
                    purchaseId, draft.date, ToDb(lineTotal), ToDb(lines.Sum(x => x.RetailLineTotal)), draft.comment ?? "", actor.Id, now, draft.documentNumber ?? ""));
                RemotePurchaseRepository.Execute(c, tx, "UPDATE purchase_sessions SET currency_code=@p0,exchange_rate=@p1,base_currency_code=@p3 WHERE id=@p2", currency, exchangeRate.ToString(CultureInfo.InvariantCulture), sessionId, baseCurrency);
                RemotePurchaseRepository.Execute(c, tx, "UPDATE purchase_sessions SET number=@p0 WHERE id=@p1", "SES-" + sessionId.ToString("D6"), sessionId);
                foreach (PurchaseItem item in lines)
                {
                    // This insert has no foreign_unit_cost column, so that value is written by the
                    // next statement. A new product passes null as its product id.
                    long itemId = Convert.ToInt64(RemotePurchaseRepository.Scalar(c, tx,
                        "INSERT INTO purchase_session_draft_items(session_id,product_id,internal_code,sku,product_name,barcode,category_id,unit_name,quantity,unit_cost,current_retail_price,markup_percent,retail_price,book_stock_quantity,actual_stock_quantity,mini_t400_tax_number,created_at,updated_at) VALUES(@p0,@p1,@p2,@p14,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,NULL,NULL,@p12,@p13,@p13);SELECT last_insert_rowid();",
                        sessionId, item.ProductId > 0 ? (object)item.ProductId : null, item.InternalCode, item.ProductName, item.Barcode, item.CategoryId, item.UnitName,
                        ToDb(item.Quantity), ToDb(item.UnitCost), ToDb(item.CurrentRetailPrice), ToDb(item.MarkupPercent), ToDb(item.RetailPrice), item.MiniT400TaxNumber, now, item.Sku));
                    RemotePurchaseRepository.Execute(c, tx,
                        "UPDATE purchase_session_draft_items SET foreign_unit_cost=@p0 WHERE id=@p1", item.ForeignUnitCost?.ToString(CultureInfo.InvariantCulture), itemId);
                    foreach (string barcode in item.Barcodes.Distinct())
                        RemotePurchaseRepository.Execute(c, tx,
                            "INSERT INTO purchase_session_draft_barcodes(draft_item_id,barcode) VALUES(@p0,@p1)", itemId, barcode);
                }
                // Both the command result and the incoming receipt are recorded in this
                // transaction, so a retried command finds the stored result.
                RemotePurchaseRepository.Record(c, tx, command, settings.StoreId, sessionId);
                RemoteReceiptRepository.RecordIncoming(c, tx, command, settings.StoreId, sessionId);
                AddAudit(c, tx, actor.Id, "REMOTE_PURCHASE_RECEIVED_FOR_REVIEW", "PurchaseSession", sessionId,
                    "actor=" + command.actorId + "; operation=" + command.id, now);
                tx.Commit();
                // The stored result is read back after commit, and its absence throws.
                return RemotePurchaseRepository.FindResult(command, settings.StoreId)
                    ?? throw new InvalidOperationException("Результат отримання потребує перевірки.");
            }
        }
        /// <summary>
        /// Builds the supplier-level purchase list. Each supplier from SupplierRepository gets one
        /// row (active suppliers only, unless includeHidden). The row carries the latest visible
        /// session date across the supplier's purchases, summed session counts and retail, cost and
        /// paid totals from the supplier record, and a warehouse name or a label for several
        /// warehouses. Purchases with no supplier, or a supplier not in that list, follow as one
        /// row each with LegacyPurchaseId set. Rows are sorted newest date first, with dateless
        /// rows last, then by name ignoring case.
        /// </summary>
        public List<PurchaseSupplierGroup> GetSupplierGroups(bool includeHidden = false)
        {
            var suppliers = new SupplierRepository().GetAll(false);
            // All purchases are loaded, including hidden ones and those of inactive suppliers, so
            // supplier rows count every purchase.
            var purchases = GetRecent(int.MaxValue, true, true);
            var dates = new Dictionary<long, DateTime>();
            using (var c = Database.OpenConnection()) using (var cmd = c.CreateCommand())
            { cmd.CommandText = "SELECT purchase_id,MAX(session_date) FROM purchase_sessions WHERE is_hidden=0 GROUP BY purchase_id"; using (var r = cmd.ExecuteReader()) while (r.Read()) { if (!r.IsDBNull(1)) dates[r.GetInt64(0)] = ParseDate(r.GetString(1)); } }
            var result = new List<PurchaseSupplierGroup>();
            var bySupplier = purchases.Where(h => h.SupplierId.HasValue).ToLookup(h => h.SupplierId.Value);
            foreach (var supplier in suppliers.Where(s => includeHidden || s.IsActive))
            {
                // The lookup returns an empty group for a supplier without purchases, so that
                // row's date stays null and its counts are 0.
                var group = bySupplier[supplier.Id].ToList();
                var groupDates = group.Where(h => dates.ContainsKey(h.Id)).Select(h => dates[h.Id]).ToList();
                var warehouses=group.Select(h=>h.WarehouseName).Where(n=>!string.IsNullOrWhiteSpace(n)).Distinct().ToList();
                // TotalCost and PaidAmount come from the supplier record, while SessionCount and
                // TotalRetail are summed from the grouped purchases.
                result.Add(new PurchaseSupplierGroup{SupplierId=supplier.Id,SupplierName=supplier.Name,DocumentDate=groupDates.Count==0?(DateTime?)null:groupDates.Max(),SessionCount=group.Sum(h=>h.SessionCount),TotalCost=supplier.TotalPurchases,PaidAmount=supplier.PaidAmount,TotalRetail=group.Sum(h=>h.TotalRetail),WarehouseName=warehouses.Count==1?warehouses[0]:(warehouses.Count>1?"Кілька складів":""),IsHidden=!supplier.IsActive});
            }
            // known covers every supplier the repository returned, so only purchases with no
            // supplier or an unknown supplier become separate rows. Hidden ones among these appear
            // only with includeHidden.
            var known = new HashSet<long>(suppliers.Select(s => s.Id));
            foreach (var purchase in purchases.Where(h => !h.SupplierId.HasValue || !known.Contains(h.SupplierId.Value)))
            {
                if (purchase.IsHidden && !includeHidden) continue;
                result.Add(new PurchaseSupplierGroup{LegacyPurchaseId=purchase.Id,SupplierName=(string.IsNullOrWhiteSpace(purchase.SupplierName)?"Без постачальника":purchase.SupplierName)+" (без прив’язки)",DocumentDate=dates.ContainsKey(purchase.Id)?dates[purchase.Id]:(DateTime?)null,SessionCount=purchase.SessionCount,TotalCost=purchase.TotalCost,PaidAmount=purchase.PaidAmount,TotalRetail=purchase.TotalRetail,WarehouseName=purchase.WarehouseName,IsHidden=purchase.IsHidden});
            }
            return result.OrderByDescending(row=>row.DocumentDate).ThenBy(row=>row.SupplierName,StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns the visible sessions of every purchase of the supplier. The purchase id 0 is
        /// ignored in that mode.
        /// </summary>
        public List<PurchaseSession> GetSessionsForSupplier(long supplierId)
        {
            using(var connection=Database.OpenConnection())
            {
                return GetSessions(connection,0,supplierId);
            }
        }
        /// <summary>
        /// Returns the purchase id. A new purchase is created as Draft with zero totals, numbered
        /// PUR-nnnnnn and audited in the caller's transaction.
        /// </summary>
        private static long GetOrCreateSupplierPurchase(Microsoft.Data.Sqlite.SqliteConnection c,
            Microsoft.Data.Sqlite.SqliteTransaction tx, Purchase purchase, long userId, string now)
        {
            // Для постачальника й складу повторно використовується найстаріша закупівля;
            // прихована закупівля знову стає видимою.
            object existing = RemotePurchaseRepository.Scalar(c, tx,
                "SELECT id FROM purchases WHERE supplier_id=@p0 AND warehouse_id=@p1 ORDER BY id LIMIT 1",
                purchase.SupplierId, purchase.WarehouseId);
            // A reused purchase is unhidden so its new session shows up in the lists.
            if (existing != null)
            {
                long id = Convert.ToInt64(existing);
                RemotePurchaseRepository.Execute(c, tx, "UPDATE purchases SET is_hidden=0 WHERE id=@p0", id);
                return id;
            }
            long purchaseId = Convert.ToInt64(RemotePurchaseRepository.Scalar(c, tx,
                "INSERT INTO purchases\n(number,supplier_id,supplier_name,warehouse_id,document_number,document_date,status,total_cost,total_retail,comment,created_by,created_at,posted_at)\nVALUES('PENDING',@p0,@p1,@p2,@p3,@p4,'Draft',0,0,@p5,@p6,@p7,NULL);SELECT last_insert_rowid();",
                purchase.SupplierId, purchase.SupplierName, purchase.WarehouseId, purchase.DocumentNumber ?? "", purchase.DocumentDate.ToString("yyyy-MM-dd"), purchase.Comment ?? "", userId, now));
            RemotePurchaseRepository.Execute(c, tx, "UPDATE purchases SET number=@p0 WHERE id=@p1", "PUR-" + purchaseId.ToString("D6"), purchaseId);
            AddAudit(c, tx, userId, "PURCHASE_CREATED", "Purchase", purchaseId, purchase.SupplierName ?? "", now);
            return purchaseId;
        }
        /// <summary>
        /// Creates a draft session under the supplier's reused or new purchase for the chosen
        /// warehouse. It requires a supplier, a date from year 2000 to today, an active user with
        /// purchases.edit, an active supplier and an existing warehouse. The supplier name from the
        /// directory is written into the passed document. An exception leaves the transaction
        /// uncommitted when it is disposed.
        /// </summary>
        public long CreateSessionForSupplier(Purchase document, long userId)
        {
            new Infrastructure.LicenseService().DemandPurchaseWrite();
            if(document==null||!document.SupplierId.HasValue)throw new InvalidOperationException("Оберіть постачальника.");
            if (document.DocumentDate.Year < 2000 || document.DocumentDate.Date > DateTime.Today)
                throw new InvalidOperationException("Перевірте дату сесії.");
            using (var c=Database.OpenConnection()){using(var tx=Database.BeginWriteTransaction(c)){
                var actor=new UserRepository().GetById(c,userId);
                if(actor==null||!actor.IsActive)throw new UnauthorizedAccessException();
                PermissionService.Demand(actor, "purchases.edit", "створення сесії закупівлі");
                var supplier=RemotePurchaseDirectory.Supplier(c,tx,document.SupplierId.Value);
                if(supplier==null||(bool)supplier["active"]!=true)throw new InvalidOperationException("Постачальника приховано або не знайдено. Спочатку відновіть його у списку.");
                if(Convert.ToInt64(RemotePurchaseRepository.Scalar(c,tx,"SELECT COUNT(*) FROM warehouses WHERE id=@p0",document.WarehouseId))!=1)throw new InvalidOperationException("Оберіть склад.");
                document.SupplierName=(string)supplier["name"];
                string now=DateTime.UtcNow.ToString("o");
                long purchaseId=GetOrCreateSupplierPurchase(c,tx,document,userId,now);
                long sessionId=Convert.ToInt64(RemotePurchaseRepository.Scalar(c,tx,
                    "INSERT INTO purchase_sessions\n(purchase_id,number,session_date,status,total_cost,total_retail,default_markup_percent,comment,created_by,created_at,posted_at,document_number)\nVALUES(@p0,'PENDING',@p1,'Draft',0,0,0,@p2,@p3,@p4,NULL,@p5);SELECT last_insert_rowid();",
                    purchaseId,document.DocumentDate.ToString("yyyy-MM-dd"),document.Comment??"",userId,now,document.DocumentNumber??""));
                // As in CreateDraftSession, the currency is set from the supplier after the insert
                // and before numbering.
                InitializeDraftCurrency(c,tx,sessionId,purchaseId);
                RemotePurchaseRepository.Execute(c,tx,"UPDATE purchase_sessions SET number=@p0 WHERE id=@p1","SES-"+sessionId.ToString("D6"),sessionId);
                 AddAudit(c,tx,userId,"PURCHASE_SESSION_CREATED","PurchaseSession",sessionId,"supplier_id="+document.SupplierId+"; purchase_id="+purchaseId,now);
                tx.Commit();
                return sessionId;
            }}
        }
        /// <summary>
        /// Hides or restores a purchase. The flag and an audit entry are written only when the
        /// value actually changes; sessions, stock and payments stay as they are.
        /// </summary>
        public void SetHidden(long purchaseId,bool hidden,long userId)
        {
            new Infrastructure.LicenseService().DemandPurchaseWrite();
            using(var c=Database.OpenConnection()){using(var tx=Database.BeginWriteTransaction(c)){
                var actor=new UserRepository().GetById(c,userId);
                if(actor==null||!actor.IsActive)throw new UnauthorizedAccessException("Користувач неактивний.");
                PermissionService.Demand(actor, "purchases.edit", "приховування закупівлі");
                object existing=RemotePurchaseRepository.Scalar(c,tx,"SELECT is_hidden FROM purchases WHERE id=@p0",purchaseId);
                if(existing==null)throw new InvalidOperationException("Закупівлю не знайдено.");
                // Hiding is refused while any session of the purchase has a pending remote
                // receipt. The sqlite_master check lets this run before the
                // remote_purchase_receipts table exists.
                if (hidden && Convert.ToInt64(RemotePurchaseRepository.Scalar(c,tx,
                    "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='remote_purchase_receipts'"))!=0
                    && Convert.ToInt64(RemotePurchaseRepository.Scalar(c,tx,
                        "SELECT COUNT(*) FROM remote_purchase_receipts r\nJOIN purchase_sessions ps ON ps.id=r.session_id WHERE ps.purchase_id=@p0 AND r.status='pending'",purchaseId))!=0)
                    throw new InvalidOperationException("Є неперевірена віддалена поставка. Спочатку прийміть або відхиліть її у вікні «Віддалені поставки».");
                // Setting the value it already has writes nothing but still commits.
                if(Convert.ToInt64(existing)!=(hidden?1:0)){
                    RemotePurchaseRepository.Execute(c,tx,"UPDATE purchases SET is_hidden=@p0 WHERE id=@p1",hidden?1:0,purchaseId);
                    AddAudit(c,tx,userId,hidden?"PURCHASE_HIDDEN":"PURCHASE_RESTORED","Purchase",purchaseId,"Історію сесій, залишки та фінанси збережено.",DateTime.UtcNow.ToString("o"));
                }
                tx.Commit();
            }}
        }

        /// <summary>
        /// Holds the book and actual figures, and their difference, parsed from one reconciliation
        /// audit entry by TryParseReconciliationAuditSnapshot.
        /// </summary>
        private sealed class ReconciliationAuditSnapshot
        {
            public decimal BookStockQuantity { get; set; }
            public decimal ActualStockQuantity { get; set; }
            public decimal Difference { get; set; }
        }
    }
}
