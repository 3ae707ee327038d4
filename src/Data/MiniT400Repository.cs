/*
 * Keeps the register print queue in SQLite, with one row per sale in mini_t400_receipts and one
 * per return in mini_t400_return_receipts. Every status change goes through Change, which runs a
 * single guarded UPDATE keyed by document id and current status. It throws unless exactly one row
 * changed, so a caller that lost a race or skipped a step gets an exception rather than
 * overwriting a newer state. Fiscal state writes open their connection through
 * OpenStateConnection, while plain reads and product-map writes use Database.OpenConnection. All
 * timestamps come from Now, and reads turn them back into dates through ParseDate. The product
 * code map, code resolution and sync log are separate tables that share only these helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Data
{
    /// <summary>
    /// Durable MINI-T400ME queue of sales and returns. A document moves
    /// Pending → Sending (the last closed receipt number is written before the first mutating
    /// command) → Done or NeedsReview; NeedsReview ends in Done (after a checked payment review),
    /// Pending (only when the counter proves nothing was printed) or Dismissed. Also keeps the
    /// product-to-register code map and the product synchronization log.
    /// </summary>
    public sealed class MiniT400Repository
    {
        // ---- queueing inside the document transaction -------------------------------------

        public static void EnqueueSale(SqliteConnection connection, SqliteTransaction tx, long saleId, string now)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Enlisting in the caller's transaction and never committing here means the queue
                // row exists only if the caller's whole document write commits.
                command.Transaction = tx;
                // created_at and updated_at start equal because both bind the same @now value.
                command.CommandText = "INSERT INTO mini_t400_receipts(sale_id,status,created_at,updated_at) VALUES(@id,'Pending',@now,@now);";
                command.Parameters.AddWithValue("@id", saleId);
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same pattern as EnqueueSale, and it also does not commit. The return row additionally
        /// stores its originating sale id, which GetForReturn reads back.
        /// </summary>
        public static void EnqueueReturn(SqliteConnection connection, SqliteTransaction tx, long returnId, long saleId, string now)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "INSERT INTO mini_t400_return_receipts(return_id,sale_id,status,created_at,updated_at) VALUES(@id,@saleId,'Pending',@now,@now);";
                command.Parameters.AddWithValue("@id", returnId);
                command.Parameters.AddWithValue("@saleId", saleId);
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates the Pending row of a posted sale that has none. Refused without business-write
        /// rights and for debt sales whose debt is not settled yet.
        /// </summary>
        public void EnsureSalePending(long saleId)
        {
            // This is a quick check outside any transaction. A row inserted between this read and
            // the write transaction is caught again by the COUNT check further down.
            if (GetForSale(saleId) != null) return;
            // The entitlement check comes after the existence check, so asking for a sale that is
            // already queued returns quietly even when business writes are refused.
            if (!DesktopEntitlement.CanBusinessWrite())
                throw new InvalidOperationException("Після завершення доступу новий документ у чергу MINI-T400ME не додається.");
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                // A missing sale yields null from Text, which fails the case-insensitive
                // comparison the same way any non-posted status does.
                string status = Text(connection, tx, "SELECT status FROM sales WHERE id=@id;", saleId);
                if (!string.Equals(status, "Posted", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Проведений продаж не знайдено.");
                // Debt payments are summed as REAL and converted to decimal with invariant
                // culture. With no debt rows, COALESCE returns 0, so the debt branch is skipped.
                decimal debt = Convert.ToDecimal(Scalar(connection, tx,
                    "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments WHERE sale_id=@id AND payment_type='Debt';", saleId), CultureInfo.InvariantCulture);
                // The 0.004 threshold treats tiny rounding residue as no debt. A debt sum of 0.003
                // passes straight through, while 0.01 requires a deferred-debt row in Ready or
                // Queued status.
                if (debt > 0.004m)
                {
                    // When there is no deferred row, Text returns null, which is neither Ready nor
                    // Queued. An unsettled debt sale without a deferred record is therefore
                    // refused.
                    string deferred = Text(connection, tx, "SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=@id;", saleId);
                    if (deferred != "Ready" && deferred != "Queued")
                        throw new InvalidOperationException("Продаж у борг потрапляє в чергу MINI-T400ME лише після повного погашення боргу.");
                }
                // This re-check runs inside the write transaction. The pattern only matches when
                // COUNT comes back as a long, which is how SQLite integers arrive through the
                // driver.
                if (Scalar(connection, tx, "SELECT COUNT(*) FROM mini_t400_receipts WHERE sale_id=@id;", saleId) is long count && count > 0)
                    return;
                // The queue insert and the audit row commit together. If either throws, the
                // transaction is disposed without Commit, and both writes roll back.
                EnqueueSale(connection, tx, saleId, Now());
                Audit(connection, tx, null, "MINI_T400_SALE_ENQUEUED", "Sale", saleId, "Продаж додано в чергу MINI-T400ME.");
                tx.Commit();
            }
        }

        // ---- reads -------------------------------------------------------------------------

        public MiniT400ReceiptRecord GetForSale(long saleId)
        {
            // Opens its own connection without a transaction, so the record can be stale by the
            // time a caller acts on it. Returns null when the sale has no queue row.
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id,sale_id,status,receipt_before,receipt_after,last_error,created_at,updated_at FROM mini_t400_receipts WHERE sale_id=@id;";
                command.Parameters.AddWithValue("@id", saleId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // Only the first row is read. NULL counters become null, and timestamps that
                    // fail to parse become DateTime.MinValue through ParseDate.
                    if (!reader.Read()) return null;
                    return new MiniT400ReceiptRecord
                    {
                        Id = reader.GetInt64(0),
                        SaleId = reader.GetInt64(1),
                        Status = reader.GetString(2),
                        ReceiptBefore = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3),
                        ReceiptAfter = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                        Error = reader.IsDBNull(5) ? null : reader.GetString(5),
                        CreatedAt = ParseDate(reader.GetString(6)),
                        UpdatedAt = ParseDate(reader.GetString(7))
                    };
                }
            }
        }

        /// <summary>
        /// Mirrors GetForSale, but every column index after the first is shifted by one, because
        /// return rows also carry sale_id.
        /// </summary>
        public MiniT400ReturnReceiptRecord GetForReturn(long returnId)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id,return_id,sale_id,status,receipt_before,receipt_after,last_error,created_at,updated_at FROM mini_t400_return_receipts WHERE return_id=@id;";
                command.Parameters.AddWithValue("@id", returnId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    return new MiniT400ReturnReceiptRecord
                    {
                        Id = reader.GetInt64(0),
                        ReturnId = reader.GetInt64(1),
                        SaleId = reader.GetInt64(2),
                        Status = reader.GetString(3),
                        ReceiptBefore = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                        ReceiptAfter = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5),
                        Error = reader.IsDBNull(6) ? null : reader.GetString(6),
                        CreatedAt = ParseDate(reader.GetString(7)),
                        UpdatedAt = ParseDate(reader.GetString(8))
                    };
                }
            }
        }

        /// <summary>
        /// Returns sale ids of Pending rows, oldest row id first. A limit of zero or below still
        /// fetches one id, because Ids clamps it.
        /// </summary>
        public List<long> GetPendingSaleIds(int limit)
        {
            return Ids("SELECT sale_id FROM mini_t400_receipts WHERE status='Pending' ORDER BY id LIMIT @limit;", limit);
        }

        /// <summary>
        /// Same queue order as GetPendingSaleIds, but returns return ids rather than sale ids.
        /// </summary>
        public List<long> GetPendingReturnIds(int limit)
        {
            return Ids("SELECT return_id FROM mini_t400_return_receipts WHERE status='Pending' ORDER BY id LIMIT @limit;", limit);
        }

        /// <summary>
        /// Counts are read outside any transaction. The recovery counters of the new summary are
        /// left as the object creates them; only RecoverAfterProcessRestart fills those.
        /// </summary>
        public MiniT400RecoverySummary GetRecoverySummary()
        {
            var summary = new MiniT400RecoverySummary();
            using (SqliteConnection connection = Database.OpenConnection())
                FillCounts(connection, null, summary);
            return summary;
        }

        public List<MiniT400DocumentHistoryRow> GetRecentDocuments(int limit)
        {
            var rows = new List<MiniT400DocumentHistoryRow>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The union lists sales, returns and deferred debt sales in one history. A
                // deferred row appears only while its sale has no receipt row, so a sale that has
                // been queued is not listed twice. Deferred rows have no counters, and they use
                // settled_at, or else created_at, as their update time. Ordering compares the
                // stored timestamp text, which matches time order for the fixed-width UTC values
                // that Now writes.
                command.CommandText = @"
SELECT * FROM (
 SELECT m.sale_id local_id,'SALE' document_type,COALESCE(s.number,'') number,m.status,m.receipt_before,m.receipt_after,COALESCE(m.last_error,'') error,m.created_at,m.updated_at
 FROM mini_t400_receipts m LEFT JOIN sales s ON s.id=m.sale_id
 UNION ALL
 SELECT m.return_id,'RETURN',COALESCE(r.number,''),m.status,m.receipt_before,m.receipt_after,COALESCE(m.last_error,''),m.created_at,m.updated_at
 FROM mini_t400_return_receipts m LEFT JOIN sale_returns r ON r.id=m.return_id
 UNION ALL
 SELECT d.sale_id,'SALE',COALESCE(s.number,''),d.status,NULL,NULL,COALESCE(d.last_error,''),d.created_at,COALESCE(d.settled_at,d.created_at)
 FROM mini_t400_deferred_debt_sales d LEFT JOIN sales s ON s.id=d.sale_id
 WHERE NOT EXISTS(SELECT 1 FROM mini_t400_receipts m WHERE m.sale_id=d.sale_id)
) ORDER BY updated_at DESC, local_id DESC LIMIT @limit;";
                // Zero or negative limits become 1, so the query always returns at most one row or
                // more, never an error.
                command.Parameters.AddWithValue("@limit", Math.Max(1, limit));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new MiniT400DocumentHistoryRow
                        {
                            LocalId = reader.GetInt64(0),
                            DocumentType = reader.GetString(1),
                            LocalNumber = reader.GetString(2),
                            Status = reader.GetString(3),
                            ReceiptBefore = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                            ReceiptAfter = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5),
                            LastError = reader.GetString(6),
                            CreatedAt = ParseDate(reader.GetString(7)).ToLocalTime(),
                            UpdatedAt = ParseDate(reader.GetString(8)).ToLocalTime()
                        });
                    }
                }
            }
            return rows;
        }

        // ---- state changes of sales --------------------------------------------------------

        /// <summary>Durable begin: Pending → Sending with the counter read before the receipt.</summary>
        public void BeginSale(long saleId, uint? receiptBefore)
        {
            // Only a Pending row can start. Clearing receipt_after and last_error stops a row that
            // went back to Pending from carrying stale results. A null receiptBefore is stored as
            // NULL, which RecoverAfterProcessRestart reads as "no mutating command sent" and
            // returns the row to Pending instead of NeedsReview. The uint is widened to long, so
            // counters above the int range store intact.
            Change("mini_t400_receipts", "sale_id", saleId, "status='Sending',receipt_before=@before,receipt_after=NULL,last_error=NULL", "status='Pending'",
                "Продаж не перебуває в черзі MINI-T400ME у стані «Очікує».", command => command.Parameters.AddWithValue("@before", receiptBefore.HasValue ? (object)(long)receiptBefore.Value : DBNull.Value));
        }

        public void MarkDone(long saleId, uint receiptAfter)
        {
            // Accepted only from Sending. Calling this without an earlier BeginSale therefore
            // raises the refusal message. A successful finish also wipes any leftover error text.
            Change("mini_t400_receipts", "sale_id", saleId, "status='Done',receipt_after=@after,last_error=NULL", "status='Sending'",
                "Чек MINI-T400ME можна завершити лише після початку передачі.", command => command.Parameters.AddWithValue("@after", (long)receiptAfter));
        }

        public void MarkNeedsReview(long saleId, string message, uint? receiptAfter = null)
        {
            // Accepted from Pending or Sending. COALESCE keeps an earlier receipt_after when no
            // new counter is given; for example, a stored 57 survives a call with receiptAfter
            // null. A null message is stored as an empty string.
            Change("mini_t400_receipts", "sale_id", saleId, "status='NeedsReview',last_error=@error,receipt_after=COALESCE(@after,receipt_after)", "status IN ('Pending','Sending')",
                "Документ MINI-T400ME не можна перевести в стан «Потрібна увага».", command =>
                {
                    command.Parameters.AddWithValue("@error", message ?? string.Empty);
                    command.Parameters.AddWithValue("@after", receiptAfter.HasValue ? (object)(long)receiptAfter.Value : DBNull.Value);
                });
        }

        public void KeepSalePendingAfterPreflightFailure(long saleId, string message)
        {
            // Only the error text changes. The row stays Pending with the same id, so it keeps its
            // place in the queue order.
            Change("mini_t400_receipts", "sale_id", saleId, "last_error=@error", "status='Pending'",
                "Документ MINI-T400ME уже не перебуває в стані «Очікує».", command => command.Parameters.AddWithValue("@error", message ?? string.Empty));
        }

        /// <summary>Sending → Pending when the counter proves that no receipt was closed.</summary>
        public void ReturnSaleToPendingAfterSafeFailure(long saleId, string message)
        {
            // Both counters are cleared, so the next BeginSale starts from a fresh counter read. A
            // row no longer in Sending raises the refusal message.
            Change("mini_t400_receipts", "sale_id", saleId, "status='Pending',receipt_before=NULL,receipt_after=NULL,last_error=@error", "status='Sending'",
                "Документ MINI-T400ME уже не перебуває в стані передачі.", command => command.Parameters.AddWithValue("@error", message ?? string.Empty));
        }

        public void ResetSaleToPending(long saleId, string message)
        {
            // Reads the status outside the transaction to run the payment guard. A missing row
            // gives a null status, which DemandResettable rejects. The UPDATE condition re-checks
            // NeedsReview, so a change in between raises the refusal message.
            MiniT400ReceiptRecord record = GetForSale(saleId);
            DemandResettable(record?.Status, record?.Error);
            // The audit row is written with no user, because this method takes none. The message
            // serves both as the new error text and as the audit details.
            Change("mini_t400_receipts", "sale_id", saleId, "status='Pending',receipt_before=NULL,receipt_after=NULL,last_error=@error", "status='NeedsReview'",
                "Документ MINI-T400ME уже не потребує звірки.", command => command.Parameters.AddWithValue("@error", message ?? string.Empty),
                "MINI_T400_SALE_RESET_TO_PENDING", "Sale", message);
        }

        public void DismissSaleNeedsReview(long saleId, long userId, string reason)
        {
            // The reason is checked before Trim is called on it. That ordering also keeps a null
            // reason from reaching Trim.
            DemandReason(reason);
            // Appends to the existing error rather than replacing it. For example, "timeout" with
            // reason " damaged " becomes "timeout" followed by " | ", the fixed exclusion label
            // and "damaged". COALESCE makes a NULL error start from an empty string.
            Change("mini_t400_receipts", "sale_id", saleId, "status='Dismissed',last_error=COALESCE(last_error,'') || @reason", "status='NeedsReview'",
                "Продаж не перебуває у стані NeedsReview MINI-T400ME.", command => command.Parameters.AddWithValue("@reason", " | Виключено з черги: " + reason.Trim()),
                "MINI_T400_SALE_QUEUE_DISMISSED", "Sale", reason.Trim(), userId);
        }

        // ---- state changes of returns ------------------------------------------------------

        public void BeginReturn(long returnId, uint? receiptBefore)
        {
            // Return counterpart of BeginSale. A null counter carries the same restart meaning
            // here as it does for sales.
            Change("mini_t400_return_receipts", "return_id", returnId, "status='Sending',receipt_before=@before,receipt_after=NULL,last_error=NULL", "status='Pending'",
                "Повернення не перебуває в черзі MINI-T400ME у стані «Очікує».", command => command.Parameters.AddWithValue("@before", receiptBefore.HasValue ? (object)(long)receiptBefore.Value : DBNull.Value));
        }

        /// <summary>
        /// Only a return in Sending can finish. Any stored error is cleared on success.
        /// </summary>
        public void MarkReturnDone(long returnId, uint receiptAfter)
        {
            Change("mini_t400_return_receipts", "return_id", returnId, "status='Done',receipt_after=@after,last_error=NULL", "status='Sending'",
                "Чек повернення MINI-T400ME можна завершити лише після початку передачі.", command => command.Parameters.AddWithValue("@after", (long)receiptAfter));
        }

        /// <summary>
        /// Same COALESCE rule as MarkNeedsReview: a null receiptAfter keeps the return's earlier
        /// counter.
        /// </summary>
        public void MarkReturnNeedsReview(long returnId, string message, uint? receiptAfter = null)
        {
            Change("mini_t400_return_receipts", "return_id", returnId, "status='NeedsReview',last_error=@error,receipt_after=COALESCE(@after,receipt_after)", "status IN ('Pending','Sending')",
                "Повернення MINI-T400ME не можна перевести в стан «Потрібна увага».", command =>
                {
                    command.Parameters.AddWithValue("@error", message ?? string.Empty);
                    command.Parameters.AddWithValue("@after", receiptAfter.HasValue ? (object)(long)receiptAfter.Value : DBNull.Value);
                });
        }

        /// <summary>
        /// Leaves the return Pending and in queue order, and records only why the preflight failed.
        /// </summary>
        public void KeepReturnPendingAfterPreflightFailure(long returnId, string message)
        {
            Change("mini_t400_return_receipts", "return_id", returnId, "last_error=@error", "status='Pending'",
                "Повернення MINI-T400ME уже не перебуває в стані «Очікує».", command => command.Parameters.AddWithValue("@error", message ?? string.Empty));
        }

        /// <summary>
        /// Sending → Pending for returns, clearing both counters in the same way as the sale
        /// version.
        /// </summary>
        public void ReturnReturnToPendingAfterSafeFailure(long returnId, string message)
        {
            Change("mini_t400_return_receipts", "return_id", returnId, "status='Pending',receipt_before=NULL,receipt_after=NULL,last_error=@error", "status='Sending'",
                "Повернення MINI-T400ME уже не перебуває в стані передачі.", command => command.Parameters.AddWithValue("@error", message ?? string.Empty));
        }

        public void ResetReturnToPending(long returnId, string message)
        {
            // The same two-step guard as ResetSaleToPending: a payment check on a fresh read, then
            // a status-guarded UPDATE.
            MiniT400ReturnReceiptRecord record = GetForReturn(returnId);
            DemandResettable(record?.Status, record?.Error);
            Change("mini_t400_return_receipts", "return_id", returnId, "status='Pending',receipt_before=NULL,receipt_after=NULL,last_error=@error", "status='NeedsReview'",
                "Повернення MINI-T400ME уже не потребує звірки.", command => command.Parameters.AddWithValue("@error", message ?? string.Empty),
                "MINI_T400_RETURN_RESET_TO_PENDING", "SaleReturn", message);
        }

        public void DismissReturnNeedsReview(long returnId, long userId, string reason)
        {
            // Validation and trimming follow the same order as the sale version. The audit entity
            // type is SaleReturn.
            DemandReason(reason);
            Change("mini_t400_return_receipts", "return_id", returnId, "status='Dismissed',last_error=COALESCE(last_error,'') || @reason", "status='NeedsReview'",
                "Повернення не перебуває у стані NeedsReview MINI-T400ME.", command => command.Parameters.AddWithValue("@reason", " | Виключено з черги: " + reason.Trim()),
                "MINI_T400_RETURN_QUEUE_DISMISSED", "SaleReturn", reason.Trim(), userId);
        }

        /// <summary>
        /// NeedsReview → Done after the operator compared the paper receipt (or its electronic
        /// copy) with the document: the proof must name this document, the candidate receipt and
        /// the current fingerprint, and its cash and card must match exactly.
        /// </summary>
        public void ConfirmNeedsReviewDone(string documentType, long localId, uint receiptNumber, long userId, string note, MiniT400ReceiptPaymentVerification verification)
        {
            // Any value other than SALE or RETURN, in any letter case, throws before the
            // permission check or any database access.
            string type = NormalizeType(documentType);
            // Permission is checked before any document data is read, using the user loaded by id.
            PermissionService.Demand(new UserRepository().GetById(userId), "rro.minit400.manage", "звірка оплат MINI");
            // A missing verification object is refused in the same way as one whose
            // ReceiptInspected flag is false.
            if (verification == null || !verification.ReceiptInspected)
                throw new InvalidOperationException("Потрібна явна звірка фактичного способу та сум оплати паперового чека або КСЕФ.");
            bool isReturn = type == "RETURN";
            // The table and key come only from these two literals, so the SQL concatenated below
            // can name nothing else.
            string table = isReturn ? "mini_t400_return_receipts" : "mini_t400_receipts";
            string key = isReturn ? "return_id" : "sale_id";
            // OpenStateConnection lets this confirmation proceed even after business write access
            // has ended.
            using (SqliteConnection connection = OpenStateConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                // The status is re-read inside the write transaction. A missing row gives null,
                // which fails the ordinal comparison.
                string status = Text(connection, tx, "SELECT status FROM " + table + " WHERE " + key + "=@id;", localId);
                if (!string.Equals(status, "NeedsReview", StringComparison.Ordinal))
                    throw new InvalidOperationException("Документ не перебуває у стані NeedsReview.");
                // The snapshot is read and validated in the same transaction as the UPDATE, so the
                // payments checked are those present when the change commits. Validate aborts the
                // whole step by throwing.
                MiniT400PaymentReviewSnapshot snapshot = MiniT400PaymentReview.Read(connection, tx, type, localId);
                MiniT400PaymentReview.Validate(snapshot, type, localId, receiptNumber, verification);
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // The note replaces last_error entirely, so the earlier error text survives
                    // only in the audit log or in the note itself. The status condition catches a
                    // concurrent change.
                    command.CommandText = "UPDATE " + table + " SET status='Done',receipt_after=@after,last_error=@note,updated_at=@now WHERE " + key + "=@id AND status='NeedsReview';";
                    command.Parameters.AddWithValue("@after", (long)receiptNumber);
                    command.Parameters.AddWithValue("@note", note ?? string.Empty);
                    command.Parameters.AddWithValue("@now", Now());
                    command.Parameters.AddWithValue("@id", localId);
                    if (command.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Стан документа MINI-T400ME змінився під час звірки.");
                }
                // The details use invariant formatting, so the decimal separator is always a dot.
                // For receipt 1234 with no card payment and an empty note, the text reads
                // "receipt=1234; cash=…; card=0; ".
                Audit(connection, tx, userId, isReturn ? "MINI_T400_RETURN_RECONCILED_DONE" : "MINI_T400_SALE_RECONCILED_DONE",
                    isReturn ? "SaleReturn" : "Sale", localId,
                    "receipt=" + receiptNumber + "; cash=" + verification.Cash.ToString(CultureInfo.InvariantCulture)
                    + "; card=" + verification.Card.ToString(CultureInfo.InvariantCulture) + "; " + (note ?? string.Empty));
                tx.Commit();
            }
        }

        /// <summary>
        /// Start-up recovery: a document left in Sending may have printed, so it needs review; a
        /// Sending row without the counter read never reached a mutating command and returns to
        /// Pending. Unstarted legacy debt rows are dismissed.
        /// </summary>
        public MiniT400RecoverySummary RecoverAfterProcessRestart()
        {
            var summary = new MiniT400RecoverySummary();
            // One timestamp is shared by every recovery UPDATE, so all rows settled in this pass
            // carry the same updated_at.
            string now = Now();
            const string interrupted = "Роботу OutPOSt перервано під час передачі документа в MINI-T400ME. Результат невідомий — звірте чек на РРО.";
            const string preflight = "Роботу OutPOSt перервано до першої фіскальної команди. Документ повернуто в «Очікує».";
            using (SqliteConnection connection = OpenStateConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                // Legacy debt rows are dismissed only while business writes are allowed. It
                // happens in the same transaction as the queue recovery.
                if (DesktopEntitlement.CanBusinessWrite())
                    MiniT400DebtRepository.DismissUnstartedLegacy(connection, tx, now);
                // Order matters. Sending rows with no counter read go back to Pending first, so
                // the next statement sees only rows that may have printed. Reversed, every Sending
                // row would land in NeedsReview. For example, with three Sending sales where one
                // has a NULL receipt_before, RecoveredPreflightSales is 1 and InterruptedSales is
                // 2.
                summary.RecoveredPreflightSales = Execute(connection, tx,
                    "UPDATE mini_t400_receipts SET status='Pending',last_error=@preflight,updated_at=@now WHERE status='Sending' AND receipt_before IS NULL;", now, interrupted, preflight);
                summary.InterruptedSales = Execute(connection, tx,
                    "UPDATE mini_t400_receipts SET status='NeedsReview',last_error=@interrupted,updated_at=@now WHERE status='Sending';", now, interrupted, preflight);
                // Returns follow the same two-step order for the same reason.
                summary.RecoveredPreflightReturns = Execute(connection, tx,
                    "UPDATE mini_t400_return_receipts SET status='Pending',last_error=@preflight,updated_at=@now WHERE status='Sending' AND receipt_before IS NULL;", now, interrupted, preflight);
                summary.InterruptedReturns = Execute(connection, tx,
                    "UPDATE mini_t400_return_receipts SET status='NeedsReview',last_error=@interrupted,updated_at=@now WHERE status='Sending';", now, interrupted, preflight);
                // Counts are taken inside the transaction after the updates, so the summary shows
                // the queue as it stands after recovery.
                FillCounts(connection, tx, summary);
                tx.Commit();
            }
            return summary;
        }

        // ---- product map and log -----------------------------------------------------------

        public Dictionary<long, uint> GetProductMap()
        {
            // Builds the map from every row. An assignment through the indexer would let a
            // repeated product_id keep its last code rather than throw.
            var map = new Dictionary<long, uint>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT product_id,rro_code FROM mini_t400_product_map;";
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        map[reader.GetInt64(0)] = (uint)reader.GetInt64(1);
            }
            return map;
        }

        /// <summary>
        /// The overload without a transaction runs as a single autocommit statement on its own
        /// connection.
        /// </summary>
        public void UpsertProductMap(long productId, uint rroCode, string source)
        {
            using (SqliteConnection connection = Database.OpenConnection())
                UpsertProductMap(connection, null, productId, rroCode, source);
        }

        internal static void UpsertProductMap(SqliteConnection connection, SqliteTransaction tx, long productId, uint rroCode, string source)
        {
            // The range check runs before any SQL. Codes 0 and 1000000 are both rejected.
            if (rroCode < 1 || rroCode > 999999) throw new ArgumentOutOfRangeException(nameof(rroCode));
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // The ON CONFLICT target requires a unique constraint on product_id. excluded
                // refers to the row being inserted, so code, source and time are all replaced
                // together.
                command.CommandText = @"
INSERT INTO mini_t400_product_map(product_id,rro_code,match_source,updated_at) VALUES(@product,@code,@source,@now)
ON CONFLICT(product_id) DO UPDATE SET rro_code=excluded.rro_code,match_source=excluded.match_source,updated_at=excluded.updated_at;";
                command.Parameters.AddWithValue("@product", productId);
                command.Parameters.AddWithValue("@code", (long)rroCode);
                // A null, empty or whitespace-only source is recorded as Manual.
                command.Parameters.AddWithValue("@source", string.IsNullOrWhiteSpace(source) ? "Manual" : source);
                command.Parameters.AddWithValue("@now", Now());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Register code of a product: its saved mapping, otherwise its numeric internal code.</summary>
        public uint ResolveRroCode(long productId, string internalCode)
        {
            // A saved mapping wins over the product's internal code.
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT rro_code FROM mini_t400_product_map WHERE product_id=@id;";
                command.Parameters.AddWithValue("@id", productId);
                object value = command.ExecuteScalar();
                // A mapped value is returned without a range check here. Rows written through
                // UpsertProductMap have already passed the 1..999999 check.
                if (value != null && value != DBNull.Value) return (uint)Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            uint code;
            // NumberStyles.None allows digits only after trimming. "000123" gives 123, while
            // "+42", "4,2", "0" and "1000000" all fall through to the exception. A null internal
            // code is treated as empty, so it also throws.
            if (uint.TryParse((internalCode ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out code) && code >= 1 && code <= 999999)
                return code;
            // The message quotes the raw internal code, so a null code shows as nothing between
            // the quotes.
            throw new InvalidOperationException("Код товару «" + internalCode + "» не підтримується MINI-T400ME. Зіставте товар із кодом РРО.");
        }

        /// <summary>
        /// Writes one row per call on its own connection. Prices are stored as invariant text, null
        /// strings become empty, and a user id of zero or below is stored as NULL.
        /// </summary>
        public void LogSync(long? productId, string rroCode, string direction, decimal? oldPrice, decimal? newPrice, string status, string details, long? userId)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
INSERT INTO mini_t400_sync_log(product_id,rro_code,direction,old_price,new_price,status,details,user_id,created_at)
VALUES(@product,@code,@direction,@old,@new,@status,@details,@user,@now);";
                command.Parameters.AddWithValue("@product", productId.HasValue ? (object)productId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@code", rroCode ?? string.Empty);
                command.Parameters.AddWithValue("@direction", direction ?? string.Empty);
                command.Parameters.AddWithValue("@old", oldPrice.HasValue ? (object)oldPrice.Value.ToString(CultureInfo.InvariantCulture) : DBNull.Value);
                command.Parameters.AddWithValue("@new", newPrice.HasValue ? (object)newPrice.Value.ToString(CultureInfo.InvariantCulture) : DBNull.Value);
                command.Parameters.AddWithValue("@status", status ?? string.Empty);
                command.Parameters.AddWithValue("@details", details ?? string.Empty);
                command.Parameters.AddWithValue("@user", userId.HasValue && userId.Value > 0 ? (object)userId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@now", Now());
                command.ExecuteNonQuery();
            }
        }

        // ---- helpers -----------------------------------------------------------------------

        /// <summary>
        /// Fiscal state changes of documents already in the queue stay possible after business
        /// access ends; they then go through the narrow completion connection.
        /// </summary>
        private static SqliteConnection OpenStateConnection()
        {
            // The connection kind is chosen on every call, so a loss of entitlement takes effect
            // on the next state change.
            return DesktopEntitlement.CanBusinessWrite() ? Database.OpenConnection() : Database.OpenMiniFiscalCompletionConnection();
        }

        /// <summary>
        /// Shared engine for every guarded status change: one UPDATE and an optional audit row,
        /// committed together.
        /// </summary>
        private static void Change(string table, string key, long id, string set, string condition, string refusal,
            Action<SqliteCommand> parameters, string auditAction = null, string auditEntity = null, string auditDetails = null, long? userId = null)
        {
            using (SqliteConnection connection = OpenStateConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // set and condition are SQL fragments taken from the callers' literals. @id
                    // and @now are bound here, and the callback binds whatever else the fragments
                    // use.
                    command.CommandText = "UPDATE " + table + " SET " + set + ",updated_at=@now WHERE " + key + "=@id AND " + condition + ";";
                    command.Parameters.AddWithValue("@id", id);
                    command.Parameters.AddWithValue("@now", Now());
                    parameters?.Invoke(command);
                    // A count other than 1 covers both a missing row and a row in the wrong
                    // status. The throw happens before Commit, so disposal rolls the transaction
                    // back.
                    if (command.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException(refusal);
                }
                // The audit row is written only when the caller names an action. It shares the
                // transaction, so the audit appears exactly when the change commits.
                if (auditAction != null)
                    Audit(connection, tx, userId, auditAction, auditEntity, id, auditDetails);
                tx.Commit();
            }
        }

        /// <summary>
        /// A null status, meaning the row is missing, fails the first check. The second check
        /// blocks a reset whenever HasUnconfirmedPayment flags the stored error text.
        /// </summary>
        private static void DemandResettable(string status, string error)
        {
            if (!string.Equals(status, "NeedsReview", StringComparison.Ordinal))
                throw new InvalidOperationException("Документ не перебуває у стані NeedsReview.");
            if (MiniT400PaymentReview.HasUnconfirmedPayment(error))
                throw new InvalidOperationException("Оплата цього документа могла дійти до MINI-T400ME без підтвердження. Повтор заблоковано; потрібна звірка фактичної операції.");
        }

        /// <summary>
        /// Null, empty and whitespace-only reasons are all refused, so dismissals always carry a
        /// reason in both the row and the audit log.
        /// </summary>
        private static void DemandReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
                throw new InvalidOperationException("Вкажіть причину виключення документа з черги MINI-T400ME.");
        }

        /// <summary>
        /// Maps either spelling to upper case, so the table choice and the review calls downstream
        /// compare against one exact form.
        /// </summary>
        private static string NormalizeType(string documentType)
        {
            if (string.Equals(documentType, "RETURN", StringComparison.OrdinalIgnoreCase)) return "RETURN";
            if (string.Equals(documentType, "SALE", StringComparison.OrdinalIgnoreCase)) return "SALE";
            throw new ArgumentException("Невідомий тип документа MINI-T400ME.", nameof(documentType));
        }

        /// <summary>
        /// tx is null for reads outside a transaction. The query of scalar subqueries always yields
        /// exactly one row, so a single Read suffices.
        /// </summary>
        private static void FillCounts(SqliteConnection connection, SqliteTransaction tx, MiniT400RecoverySummary summary)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT (SELECT COUNT(*) FROM mini_t400_receipts WHERE status='Pending'),
       (SELECT COUNT(*) FROM mini_t400_return_receipts WHERE status='Pending'),
       (SELECT COUNT(*) FROM mini_t400_receipts WHERE status='NeedsReview'),
       (SELECT COUNT(*) FROM mini_t400_return_receipts WHERE status='NeedsReview');";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    reader.Read();
                    summary.PendingSales = reader.GetInt32(0);
                    summary.PendingReturns = reader.GetInt32(1);
                    summary.NeedsReviewSales = reader.GetInt32(2);
                    summary.NeedsReviewReturns = reader.GetInt32(3);
                }
            }
        }

        /// <summary>
        /// Binds only the named placeholders that appear in the SQL, so one helper serves both
        /// recovery statements. Returns the number of rows changed.
        /// </summary>
        private static int Execute(SqliteConnection connection, SqliteTransaction tx, string sql, string now, string interrupted, string preflight)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@now", now);
                if (sql.Contains("@interrupted")) command.Parameters.AddWithValue("@interrupted", interrupted);
                if (sql.Contains("@preflight")) command.Parameters.AddWithValue("@preflight", preflight);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each call opens its own connection. The limit is clamped to at least 1 before binding.
        /// </summary>
        private static List<long> Ids(string sql, int limit)
        {
            var ids = new List<long>();
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("@limit", Math.Max(1, limit));
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read()) ids.Add(reader.GetInt64(0));
            }
            return ids;
        }

        /// <summary>
        /// ExecuteScalar gives null when there is no row and DBNull when the first column is NULL.
        /// Callers have to handle both.
        /// </summary>
        private static object Scalar(SqliteConnection connection, SqliteTransaction tx, string sql, long id)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@id", id);
                return command.ExecuteScalar();
            }
        }

        private static string Text(SqliteConnection connection, SqliteTransaction tx, string sql, long id)
        {
            object value = Scalar(connection, tx, sql, id);
            // Folds both "no row" and "NULL value" into null, so callers test only for null.
            return value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null or non-positive user id is stored as NULL. Recovery and reset calls pass null for
        /// this reason.
        /// </summary>
        internal static void Audit(SqliteConnection connection, SqliteTransaction tx, long? userId, string action, string entityType, long entityId, string details)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@user,@action,@type,@id,@details,@now);";
                command.Parameters.AddWithValue("@user", userId.HasValue && userId.Value > 0 ? (object)userId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@action", action);
                command.Parameters.AddWithValue("@type", entityType ?? string.Empty);
                command.Parameters.AddWithValue("@id", entityId);
                command.Parameters.AddWithValue("@details", details ?? string.Empty);
                command.Parameters.AddWithValue("@now", Now());
                command.ExecuteNonQuery();
            }
        }

        private static string Now()
        {
            // UTC in round-trip format is fixed-width text ending in Z, so a plain string
            // comparison of two stored values orders them by time.
            return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        private static DateTime ParseDate(string text)
        {
            DateTime value;
            // RoundtripKind keeps a trailing Z as DateTimeKind.Utc. Text that cannot be parsed
            // gives DateTime.MinValue instead of throwing.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) ? value : DateTime.MinValue;
        }
    }
}
