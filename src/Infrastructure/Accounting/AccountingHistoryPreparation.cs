/*
 * Finds posted documents that have no accounting outbox event yet, captures them in a hashed
 * preview, and enqueues their events once that preview is confirmed. Preview and Execute both
 * build their result through Read. Its hash covers the two identity meta values, the start date
 * and the ordered "Kind:id" list, so when Execute recomputes it, a matching hash shows nothing
 * changed since the user confirmed. Execute then writes and verifies a backup and commits a
 * Running run row on its own. In a second write transaction it re-reads, calls Enqueue per
 * document, and marks the run Completed with an audit entry; a failure there rolls the events back
 * and marks the run Failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace OutPOSt.Infrastructure.Accounting
{
    /// <summary>What a history preparation would create: posted documents that have no accounting event yet.</summary>
    internal sealed class AccountingHistoryPreview
    {
        /// <summary>
        /// A new GUID on every Read call and not part of PreviewSha256, so two previews of the same
        /// data have different ids but equal hashes.
        /// </summary>
        public string PreviewId { get; set; }
        /// <summary>
        /// Midnight of a day when it comes from Preview; null means no lower bound on document
        /// dates.
        /// </summary>
        public DateTime? FromDate { get; set; }
        public int SaleCount { get; set; }
        public int ReturnCount { get; set; }
        public int PurchaseCount { get; set; }
        public int SupplierPaymentCount { get; set; }
        public int DebtPaymentCount { get; set; }
        public int CashMovementCount { get; set; }
        /// <summary>
        /// Ranges from 0 to 2: one for a bad source installation id and one for a bad or mismatched
        /// store id.
        /// </summary>
        public int IdentityProblemCount { get; set; }
        /// <summary>
        /// IdentityProblemCount is not part of the total; it only affects CanExecute.
        /// </summary>
        public int TotalCount => SaleCount + ReturnCount + PurchaseCount + SupplierPaymentCount + DebtPaymentCount + CashMovementCount;
        /// <summary>
        /// True only with no identity problems and the capture meta value equal to "1"; Execute
        /// additionally refuses a TotalCount of 0.
        /// </summary>
        public bool CanExecute { get; set; }
        public string PreviewSha256 { get; set; }
        /// <summary>
        /// Pairs of kind label and document id, grouped in the order Read runs its queries and
        /// ascending by id within a kind; the per-kind counts and the hash are both derived from
        /// this list.
        /// </summary>
        internal List<KeyValuePair<string, long>> Documents { get; set; } = new List<KeyValuePair<string, long>>();
    }

    internal sealed class AccountingHistoryPreparationResult
    {
        public long RunId { get; set; }
        public int CreatedEventCount { get; set; }
        /// <summary>
        /// Hash of the approved preview hash followed by the "Kind:id" lines of the events that
        /// were actually created.
        /// </summary>
        public string ResultSha256 { get; set; }
        public string BackupPath { get; set; }
    }

    /// <summary>
    /// Creates the accounting events of documents posted before the outbox existed (or while
    /// capture was off). Preview only reads; Execute repeats the preview, refuses it when
    /// anything changed since the confirmed one, makes a verified backup and then writes all
    /// events and the run journal in one transaction. Business documents are not changed.
    /// </summary>
    internal sealed class AccountingHistoryPreparationService
    {
        private static readonly string[] Kinds = { "Sale", "SaleReturn", "PurchaseSession", "SupplierPayment", "DebtTransaction", "CashMovement" };

        /// <summary>
        /// .Date drops the time of day, so an afternoon value becomes that day's midnight; this
        /// read runs without a transaction.
        /// </summary>
        public AccountingHistoryPreview Preview(DateTime? fromDate)
        {
            using (var connection = Database.OpenConnection())
                return Read(connection, null, fromDate?.Date);
        }

        public AccountingHistoryPreparationResult Execute(AccountingHistoryPreview approved, long userId)
        {
            if (approved == null) throw new ArgumentNullException(nameof(approved));
            // Recomputed from the current data with the approved date; only the hashes are
            // compared, because PreviewId differs on every call.
            var current = Preview(approved.FromDate);
            if (!string.Equals(current.PreviewSha256, approved.PreviewSha256, StringComparison.Ordinal))
                throw new InvalidOperationException("Дані змінилися після preview. Сформуйте preview повторно.");
            if (!current.CanExecute || current.TotalCount == 0) throw new InvalidOperationException("Немає подій для підготовки або ідентичність бази некоректна.");

            // The backup goes to a MigrationBackups folder beside the database file, or under
            // AppPaths.DataDirectory when that path has no directory part; the millisecond
            // timestamp keeps quick repeated runs from sharing a name.
            var backup = Path.Combine(Path.GetDirectoryName(Database.EffectiveDatabasePath) ?? AppPaths.DataDirectory, "MigrationBackups",
                "OutPOSt_before-accounting-history_" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".zip");
            var service = new BackupService();
            service.CreateBackupAt(backup);
            // Any answer other than the exact string "ok" stops the run before any database write.
            var verified = service.VerifyBackup(backup);
            if (verified != "ok") throw new InvalidOperationException("Резервна копія не пройшла перевірку: " + verified);

            long runId;
            using (var connection = Database.OpenConnection())
            {
                // The Running row is committed on its own so that it survives when the event
                // transaction below rolls back; if this insert throws, the catch below is not
                // reached.
                using (var tx = Database.BeginWriteTransaction(connection))
                {
                    runId = InsertRun(connection, tx, current, userId, backup);
                    tx.Commit();
                }
                try
                {
                    using (var tx = Database.BeginWriteTransaction(connection))
                    {
                        // A second read inside the write transaction, so the documents enqueued
                        // are exactly the ones hashed here; a change made since the preview aborts
                        // the run.
                        var again = Read(connection, tx, approved.FromDate);
                        if (again.PreviewSha256 != approved.PreviewSha256) throw new InvalidOperationException("Дані змінилися під час підготовки.");
                        var created = new List<string>();
                        // An Enqueue that returns false adds nothing to created, and the count
                        // check below then throws and rolls back every event of the batch.
                        foreach (var document in again.Documents)
                            if (Enqueue(connection, tx, document.Key, document.Value)) created.Add(document.Key + ":" + document.Value.ToString(CultureInfo.InvariantCulture));
                        if (created.Count != again.TotalCount) throw new InvalidOperationException("Створено не всі підтверджені події; зміни скасовано.");
                        // Example: approved hash H with created Sale:3 and Sale:7 gives Sha256Hex
                        // of "H\nSale:3\nSale:7".
                        var resultSha = SyncProtocol.Sha256Hex(approved.PreviewSha256 + "\n" + string.Join("\n", created));
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // The completion and the audit entry share the transaction with the
                            // events, so all of them are committed or lost together.
                            command.CommandText = "UPDATE accounting_history_backfill_runs SET state='Completed',result_sha256=@sha,completed_at=@now WHERE id=@id;" +
                                "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@user,'ACCOUNTING_HISTORY_PREPARED','AccountingHistoryRun',@id,@details,@now);";
                            command.Parameters.AddWithValue("@sha", resultSha);
                            // Round-trip ISO 8601 text in UTC, the same form InsertRun uses for
                            // started_at.
                            command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                            command.Parameters.AddWithValue("@id", runId);
                            command.Parameters.AddWithValue("@user", userId);
                            command.Parameters.AddWithValue("@details", "Events=" + created.Count + "; Preview=" + approved.PreviewId);
                            command.ExecuteNonQuery();
                        }
                        tx.Commit();
                        return new AccountingHistoryPreparationResult { RunId = runId, CreatedEventCount = created.Count, ResultSha256 = resultSha, BackupPath = backup };
                    }
                }
                catch (Exception ex)
                {
                    // When this runs, the using block has already disposed, and so rolled back,
                    // the event transaction; this update therefore runs without a transaction and
                    // turns the committed Running row into Failed.
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "UPDATE accounting_history_backfill_runs SET state='Failed',error_message=@error,completed_at=@now WHERE id=@id;";
                        // The stored message is cut to its first 500 characters.
                        command.Parameters.AddWithValue("@error", ex.Message.Length > 500 ? ex.Message.Substring(0, 500) : ex.Message);
                        command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                        command.Parameters.AddWithValue("@id", runId);
                        command.ExecuteNonQuery();
                    }
                    // The original exception is rethrown once the run row is marked.
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds a preview on the given connection, inside tx when one is passed; Preview passes
        /// null and reads outside any transaction.
        /// </summary>
        private static AccountingHistoryPreview Read(SqliteConnection connection, SqliteTransaction tx, DateTime? fromDate)
        {
            var preview = new AccountingHistoryPreview { PreviewId = Guid.NewGuid().ToString("D"), FromDate = fromDate };
            // The local start date is converted to UTC round-trip text for the julianday
            // comparisons; when it is null, @from binds as NULL and "@from IS NULL" turns every
            // date filter off.
            var from = fromDate.HasValue ? fromDate.Value.ToUniversalTime().ToString("o") : null;
            // Appends a NOT EXISTS on sync_outbox that matches the event type, the source kind and
            // the document id as text; only constant strings from this method are spliced into the
            // SQL.
            string Missing(string eventType, string kind) =>
                " AND NOT EXISTS (SELECT 1 FROM sync_outbox o WHERE o.event_type='" + eventType + "' AND o.source_entity_type='" + kind + "' AND o.source_entity_id=CAST(x.id AS TEXT))";
            // The three document kinds with a status filter are dated by posted_at, falling back
            // to created_at; payments and cash movements are dated by created_at only.
            var queries = new[]
            {
                "SELECT 'Sale',x.id FROM sales x WHERE x.status='Posted' AND (@from IS NULL OR julianday(COALESCE(x.posted_at,x.created_at))>=julianday(@from))" + Missing("SALE_POSTED", "Sale"),
                "SELECT 'SaleReturn',x.id FROM sale_returns x WHERE x.status='Posted' AND (@from IS NULL OR julianday(COALESCE(x.posted_at,x.created_at))>=julianday(@from))" + Missing("SALE_RETURN_POSTED", "SaleReturn"),
                "SELECT 'PurchaseSession',x.id FROM purchase_sessions x WHERE x.status='Posted' AND (@from IS NULL OR julianday(COALESCE(x.posted_at,x.created_at))>=julianday(@from))" + Missing("PURCHASE_SESSION_POSTED", "PurchaseSession"),
                "SELECT 'SupplierPayment',x.id FROM supplier_payments x WHERE (@from IS NULL OR julianday(x.created_at)>=julianday(@from))" + Missing("SUPPLIER_PAYMENT_POSTED", "SupplierPayment"),
                "SELECT 'DebtTransaction',x.id FROM customer_debt_transactions x WHERE x.transaction_type='DebtPayment' AND (@from IS NULL OR julianday(x.created_at)>=julianday(@from))" + Missing("CUSTOMER_DEBT_PAYMENT_POSTED", "DebtTransaction"),
                "SELECT 'CashMovement',x.id FROM cash_movements x WHERE x.movement_type NOT IN ('Sale','Return','DebtPayment') AND NOT (x.movement_type='CashOut' AND COALESCE(x.reference_type,'')='SupplierPayment') AND (@from IS NULL OR julianday(x.created_at)>=julianday(@from))" + Missing("CASH_MOVEMENT_POSTED", "CashMovement")
            };
            foreach (var sql in queries)
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // ORDER BY x.id fixes the order within each kind, so two reads of unchanged
                    // data give the same list and the same hash.
                    command.CommandText = sql + " ORDER BY x.id;";
                    command.Parameters.AddWithValue("@from", (object)from ?? DBNull.Value);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read()) preview.Documents.Add(new KeyValuePair<string, long>(reader.GetString(0), reader.GetInt64(1)));
                }
            int Count(string kind) => preview.Documents.Count(x => x.Key == kind);
            preview.SaleCount = Count("Sale"); preview.ReturnCount = Count("SaleReturn"); preview.PurchaseCount = Count("PurchaseSession");
            preview.SupplierPaymentCount = Count("SupplierPayment"); preview.DebtPaymentCount = Count("DebtTransaction"); preview.CashMovementCount = Count("CashMovement");

            // live is the global id of the undeleted Store identity with the lowest local_id; when
            // there is no such row, Convert.ToString turns null into an empty string, which cannot
            // equal a valid store id.
            string source = AccountingPayrollBridge.Meta(connection, tx, "accounting_source_installation_id"), store = AccountingPayrollBridge.Meta(connection, tx, "accounting_store_global_id"), live;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT global_id FROM sync_entity_identity WHERE entity_type='Store' AND deleted_at IS NULL ORDER BY local_id LIMIT 1;";
                live = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            // Each of the two checks adds at most one problem, so the count stays between 0 and 2.
            if (!Guid.TryParse(source, out var sourceId) || sourceId == Guid.Empty) preview.IdentityProblemCount++;
            // The store id must parse as a non-empty GUID and also match the live Store identity,
            // ignoring case.
            if (!Guid.TryParse(store, out var storeId) || storeId == Guid.Empty || !string.Equals(store, live, StringComparison.OrdinalIgnoreCase)) preview.IdentityProblemCount++;
            preview.CanExecute = preview.IdentityProblemCount == 0 && AccountingPayrollBridge.Meta(connection, tx, "accounting_outbox_capture") == "1";
            // The hash input is the version tag, source, store, the date as yyyy-MM-dd or "-", and
            // one "Kind:id" line per document, e.g. "Sale:17"; the capture flag is not part of it.
            preview.PreviewSha256 = SyncProtocol.Sha256Hex("outpost.accounting-history.v1\n" + source + "\n" + store + "\n" + (fromDate.HasValue ? fromDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "-")
                + "\n" + string.Join("\n", preview.Documents.Select(x => x.Key + ":" + x.Value.ToString(CultureInfo.InvariantCulture))));
            return preview;
        }

        /// <summary>
        /// Passes through the writer's bool, which Execute counts as a created event; an unknown
        /// kind throws, and inside Execute that rolls the batch back.
        /// </summary>
        private static bool Enqueue(SqliteConnection connection, SqliteTransaction tx, string kind, long id)
        {
            switch (kind)
            {
                case "Sale": return AccountingOutboxWriter.EnqueueSalePosted(connection, tx, id);
                case "SaleReturn": return AccountingOutboxWriter.EnqueueSaleReturnPosted(connection, tx, id);
                case "PurchaseSession": return AccountingOutboxWriter.EnqueuePurchaseSessionPosted(connection, tx, id);
                case "SupplierPayment": return AccountingOutboxWriter.EnqueueSupplierPaymentPosted(connection, tx, id);
                case "DebtTransaction": return AccountingOutboxWriter.EnqueueCustomerDebtPaymentPosted(connection, tx, id);
                case "CashMovement": return AccountingOutboxWriter.EnqueueCashMovementPosted(connection, tx, id);
                default: throw new InvalidOperationException("Невідомий тип документа історії: " + kind);
            }
        }

        private static long InsertRun(SqliteConnection connection, SqliteTransaction tx, AccountingHistoryPreview preview, long userId, string backup)
        {
            // The highest id per kind, or 0 when the preview has none of that kind; e.g. Sale ids
            // 3, 7 and 12 give 12.
            long Max(string kind) => preview.Documents.Where(x => x.Key == kind).Select(x => x.Value).DefaultIfEmpty(0).Max();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Source installation and store global id are read by subselects from app_meta at
                // insert time rather than taken from the preview.
                command.CommandText = @"INSERT INTO accounting_history_backfill_runs(preview_id,source_installation_id,store_global_id,state,from_date_local,
sale_count,return_count,purchase_count,supplier_payment_count,debt_payment_count,cash_movement_count,
max_sale_id,max_return_id,max_purchase_session_id,max_supplier_payment_id,max_debt_transaction_id,max_cash_movement_id,
preview_sha256,backup_path,started_by,started_at)
VALUES(@preview,(SELECT value FROM app_meta WHERE key='accounting_source_installation_id'),(SELECT value FROM app_meta WHERE key='accounting_store_global_id'),'Running',@from,
@sales,@returns,@purchases,@supplierPayments,@debtPayments,@cash,@maxSale,@maxReturn,@maxPurchase,@maxSupplier,@maxDebt,@maxCash,@sha,@backup,@user,@now);
SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@preview", preview.PreviewId);
                command.Parameters.AddWithValue("@from", preview.FromDate.HasValue ? (object)preview.FromDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DBNull.Value);
                command.Parameters.AddWithValue("@sales", preview.SaleCount);
                command.Parameters.AddWithValue("@returns", preview.ReturnCount);
                command.Parameters.AddWithValue("@purchases", preview.PurchaseCount);
                command.Parameters.AddWithValue("@supplierPayments", preview.SupplierPaymentCount);
                command.Parameters.AddWithValue("@debtPayments", preview.DebtPaymentCount);
                command.Parameters.AddWithValue("@cash", preview.CashMovementCount);
                command.Parameters.AddWithValue("@maxSale", Max("Sale"));
                command.Parameters.AddWithValue("@maxReturn", Max("SaleReturn"));
                command.Parameters.AddWithValue("@maxPurchase", Max("PurchaseSession"));
                command.Parameters.AddWithValue("@maxSupplier", Max("SupplierPayment"));
                command.Parameters.AddWithValue("@maxDebt", Max("DebtTransaction"));
                command.Parameters.AddWithValue("@maxCash", Max("CashMovement"));
                command.Parameters.AddWithValue("@sha", preview.PreviewSha256);
                command.Parameters.AddWithValue("@backup", backup);
                command.Parameters.AddWithValue("@user", userId);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                // last_insert_rowid returns the id of the row just inserted on this connection,
                // which becomes the run id.
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }
    }
}
