/*
 * Stores fiscal shift links and a queue of fiscal receipts in SQLite for rows whose provider is
 * 'Checkbox'. A receipt is enqueued as Pending inside the caller's sale or return transaction. Its
 * request JSON is then saved once, BeginAttempt claims it as Sending, and MarkRemoteState,
 * MarkRetry, MarkError or MarkNeedsReview record the outcome. Shift rows map a provider shift id
 * to a local cash shift; the upserts fill that link only while it is empty and never replace it.
 * RecoverAfterProcessRestart repairs rows left mid-flight by a previous run. When business write
 * entitlement is absent, the shift and completion paths only update records that already exist.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    /// <summary>
    /// Holds no instance state: each method opens and disposes its own connection, except the
    /// static Enqueue helpers, which join the caller's connection and transaction.
    /// </summary>
    public sealed class FiscalRepository
    {
        /// <summary>
        /// The column order here is the ordinal layout that ReadReceipt reads, 0 to 19, so the two
        /// must change together. Callers append their own WHERE, ORDER BY and LIMIT.
        /// </summary>
        private const string ReceiptSelect = @"
SELECT id,provider,document_type,sale_id,return_id,provider_shift_id,provider_receipt_id,
       fiscal_code,fiscal_date,request_id,status,request_json,response_json,attempt_count,last_error,
       created_at,updated_at,next_attempt_at,fiscalized_at,local_cash_shift_id
FROM fiscal_receipts";
        /// <summary>
        /// Does nothing for a null status or a blank ShiftId. Without business write entitlement it
        /// hands off to UpdateExistingShiftAfterExpiry, which never inserts. Otherwise it upserts
        /// the shift and, when a local id is given, backfills unlinked receipts in the same
        /// transaction.
        /// </summary>
        public void UpsertShift(CheckBoxConnectionStatus status, long? localCashShiftId = null)
        {
            if (status == null || string.IsNullOrWhiteSpace(status.ShiftId)) return;
            if (!DesktopEntitlement.CanBusinessWrite())
            {
                UpdateExistingShiftAfterExpiry(status, localCashShiftId);
                return;
            }
            // The upsert below keeps an existing link through COALESCE, so a different local id
            // would be dropped without notice; this pre-check raises the conflict instead.
            if (localCashShiftId.HasValue)
            {
                var existingByProvider = GetShiftByProviderId(status.ShiftId);
                if (existingByProvider != null && existingByProvider.LocalCashShiftId.HasValue
                    && existingByProvider.LocalCashShiftId.Value != localCashShiftId.Value)
                    throw new InvalidOperationException(
                        "Фіскальна зміна " + status.ShiftId +
                        " уже прив'язана до локальної зміни #" +
                        existingByProvider.LocalCashShiftId.Value + ".");
            }
            // One timestamp is shared by the shift upsert and the receipt backfill, so both commit
            // with the same updated_at.
            var now = DateTime.UtcNow.ToString("o");
            using (var c = Database.OpenConnection())
            using (var tx = c.BeginTransaction())
            {
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    // A new row gets opened_at only when the status is OPENED and closed_at only
                    // when it is CLOSED. On conflict: the local link fills only if empty, a blank
                    // fiscal number keeps the stored one, and each timestamp is set the first time
                    // its status is seen and then kept. Example: OPENED at T1 then CLOSED at T2
                    // leaves opened_at=T1 and closed_at=T2.
                    x.CommandText = @"
INSERT INTO fiscal_shifts(provider, local_cash_shift_id, provider_shift_id, status, serial,
                          cash_register_fiscal_number, opened_at, closed_at, response_json, created_at, updated_at)
VALUES('Checkbox', @local, @id, @status, NULL, @fiscal,
       CASE WHEN UPPER(@status)='OPENED' THEN @now ELSE NULL END,
       CASE WHEN UPPER(@status)='CLOSED' THEN @now ELSE NULL END,
       NULL, @now, @now)
ON CONFLICT(provider, provider_shift_id) DO UPDATE SET
    local_cash_shift_id=COALESCE(fiscal_shifts.local_cash_shift_id, excluded.local_cash_shift_id),
    status=excluded.status,
    cash_register_fiscal_number=COALESCE(NULLIF(excluded.cash_register_fiscal_number,''), fiscal_shifts.cash_register_fiscal_number),
    opened_at=CASE WHEN UPPER(excluded.status)='OPENED' THEN COALESCE(fiscal_shifts.opened_at, excluded.updated_at) ELSE fiscal_shifts.opened_at END,
    closed_at=CASE WHEN UPPER(excluded.status)='CLOSED' THEN COALESCE(fiscal_shifts.closed_at, excluded.updated_at) ELSE fiscal_shifts.closed_at END,
    updated_at=excluded.updated_at;";
                    x.Parameters.AddWithValue("@local", (object)localCashShiftId ?? DBNull.Value);
                    x.Parameters.AddWithValue("@id", status.ShiftId.Trim());
                    // A blank provider status is stored as 'UNKNOWN', which sets neither opened_at
                    // nor closed_at.
                    x.Parameters.AddWithValue("@status", string.IsNullOrWhiteSpace(status.ShiftStatus)
                        ? "UNKNOWN" : status.ShiftStatus.Trim());
                    // An empty string, not NULL, is bound here. The conflict branch's NULLIF
                    // treats it as "no new value", while a fresh insert stores it as given.
                    x.Parameters.AddWithValue("@fiscal", status.CashRegisterFiscalNumber ?? string.Empty);
                    x.Parameters.AddWithValue("@now", now);
                    x.ExecuteNonQuery();
                }
                // Only receipts that already carry this provider shift id and have no local link
                // are touched. Rows already linked to any local shift keep their link.
                if (localCashShiftId.HasValue)
                    using (var x = c.CreateCommand())
                    {
                        x.Transaction = tx;
                        x.CommandText = @"UPDATE fiscal_receipts
SET local_cash_shift_id=COALESCE(local_cash_shift_id,@local),updated_at=@now
WHERE provider='Checkbox' AND provider_shift_id=@provider AND local_cash_shift_id IS NULL;";
                        x.Parameters.AddWithValue("@local", localCashShiftId.Value);
                        x.Parameters.AddWithValue("@provider", status.ShiftId.Trim());
                        x.Parameters.AddWithValue("@now", now);
                        x.ExecuteNonQuery();
                    }
                tx.Commit();
            }
        }

        /// <summary>
        /// Links an observed open provider shift to an open local cash shift. Three checks run in
        /// one transaction, and if any fails it throws before anything is written. Afterwards it
        /// returns the newest link for the local shift.
        /// </summary>
        internal FiscalShiftLinkRecord RecoverLegacyShiftForClose(
            CheckBoxConnectionStatus observed,
            long localCashShiftId)
        {
            // Preconditions: the provider shift id must parse as a GUID, the observed status must
            // be OPENED (case-insensitive), and the local id must be positive.
            if (observed == null || !Guid.TryParse(observed.ShiftId, out var providerGuid)
                || !string.Equals(observed.ShiftStatus, "OPENED", StringComparison.OrdinalIgnoreCase)
                || localCashShiftId <= 0)
                throw new InvalidOperationException(
                    "Не підтверджено відкриту фіскальну зміну для відновлення зв’язку.");
            // The parsed GUID is re-formatted with Guid.ToString(), the lowercase hyphenated form,
            // and that canonical text is used for the checks and the insert instead of the raw
            // observed string.
            var id = providerGuid.ToString();
            using (var c = Database.OpenCheckboxLegacyShiftRecoveryConnection())
            using (var tx = c.BeginTransaction())
            {
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    // The local cash shift must exist with status 'Open'. Anything other than
                    // exactly one matching row aborts.
                    x.CommandText =
                        "SELECT COUNT(*) FROM cash_shifts WHERE id=@local AND status='Open';";
                    x.Parameters.AddWithValue("@local", localCashShiftId);
                    if (Convert.ToInt32(x.ExecuteScalar()) != 1)
                        throw new InvalidOperationException(
                            "Відновлення можливе лише для вже відкритої локальної зміни.");
                }
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    // Aborts if the local shift is already linked to a different provider shift.
                    // It also aborts if this provider shift is CLOSED or linked to a different
                    // local shift. An unlinked open row, or one already linked to this same pair,
                    // passes.
                    x.CommandText = @"SELECT COUNT(*) FROM fiscal_shifts WHERE provider='Checkbox' AND
((local_cash_shift_id=@local AND provider_shift_id<>@id) OR
(provider_shift_id=@id AND (UPPER(status)='CLOSED' OR (local_cash_shift_id IS NOT NULL AND local_cash_shift_id<>@local))));";
                    x.Parameters.AddWithValue("@local", localCashShiftId);
                    x.Parameters.AddWithValue("@id", id);
                    if (Convert.ToInt32(x.ExecuteScalar()) != 0)
                        throw new InvalidOperationException(
                            "Зв’язок фіскальної зміни вже належить іншій зміні або закритий. Потрібна ручна звірка.");
                }
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    // Aborts if any receipt of this local shift names a provider shift other than
                    // the one being linked.
                    x.CommandText = @"SELECT COUNT(*) FROM fiscal_receipts WHERE provider='Checkbox' AND local_cash_shift_id=@local
AND provider_shift_id IS NOT NULL AND provider_shift_id<>@id;";
                    x.Parameters.AddWithValue("@local", localCashShiftId);
                    x.Parameters.AddWithValue("@id", id);
                    if (Convert.ToInt32(x.ExecuteScalar()) != 0)
                        throw new InvalidOperationException(
                            "Фіскальні документи вказують на іншу зміну. Автоматичне прив’язування заблоковане.");
                }
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    // Inserts the link as OPENED without an opened_at. On conflict, only an empty
                    // local link is filled and the stored status is left as it is.
                    x.CommandText = @"INSERT INTO fiscal_shifts(provider,local_cash_shift_id,provider_shift_id,status,
cash_register_fiscal_number,created_at,updated_at)
VALUES('Checkbox',@local,@id,'OPENED',@fiscal,@now,@now)
ON CONFLICT(provider,provider_shift_id) DO UPDATE SET
local_cash_shift_id=COALESCE(fiscal_shifts.local_cash_shift_id,excluded.local_cash_shift_id),updated_at=excluded.updated_at;";
                    x.Parameters.AddWithValue("@local", localCashShiftId);
                    x.Parameters.AddWithValue("@id", id);
                    x.Parameters.AddWithValue("@fiscal", observed.CashRegisterFiscalNumber ?? "");
                    x.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    x.ExecuteNonQuery();
                }
                tx.Commit();
            }
            // Reads back after the commit on a separate connection. The lookup orders by id
            // descending, so it returns the newest link for this local shift.
            return GetShiftForLocalCashShift(localCashShiftId);
        }

        /// <summary>
        /// Existing-shift update used when business write entitlement is absent. Unknown shifts are
        /// ignored, links are never changed, and a CLOSED shift stays closed.
        /// </summary>
        private void UpdateExistingShiftAfterExpiry(CheckBoxConnectionStatus status, long? localCashShiftId)
        {
            // Adapter for CheckBox responses can finish after subscription/evaluation
            // cancellation. Preserve an already-known shift, but never require a new
            // business entitlement, infer local/provider shift links, or reopen a closed shift.
            using (var c = Database.OpenCheckboxFiscalCompletionConnection())
            using (var tx = c.BeginTransaction(deferred: false))
            {
                // BeginTransaction(deferred: false) issues BEGIN IMMEDIATE in
                // Microsoft.Data.Sqlite. The write lock is taken before the read, so no other
                // writer can change the row between this SELECT and the UPDATE.
                FiscalShiftLinkRecord existing;
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    x.CommandText = @"SELECT id,local_cash_shift_id,provider_shift_id,status,COALESCE(cash_register_fiscal_number,''),opened_at,closed_at,updated_at
FROM fiscal_shifts WHERE provider='Checkbox' AND provider_shift_id=@id;";
                    x.Parameters.AddWithValue("@id", status.ShiftId.Trim());
                    using (var r = x.ExecuteReader()) existing = r.Read() ? ReadShift(r) : null;
                }
                // No stored row means nothing to preserve; the commit only ends the empty
                // transaction.
                if (existing == null) { tx.Commit(); return; }
                // Any local id that differs from the stored one throws, including when the stored
                // link is null. Example: stored null with 7 passed throws, while a null argument
                // always passes.
                if (localCashShiftId.HasValue && localCashShiftId != existing.LocalCashShiftId)
                    throw new InvalidOperationException(
                        "Після завершення доступу неможливо змінити прив'язку фіскальної зміни.");
                // A null status becomes UNKNOWN. Values are upper-cased here, so this path stores
                // upper-case statuses, and the 'CLOSED' test in the UPDATE matches them exactly.
                var observedStatus = (status.ShiftStatus ?? "UNKNOWN").Trim().ToUpperInvariant();
                // Re-observing CLOSED on a closed shift is allowed. Any other observed status for
                // a closed shift throws.
                if (string.Equals(existing.Status, "CLOSED", StringComparison.OrdinalIgnoreCase)
                    && observedStatus != "CLOSED")
                    throw new InvalidOperationException(
                        "Закриту фіскальну зміну не можна повернути до відкритого стану.");
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    // Unlike UpsertShift, this leaves opened_at and the local link untouched.
                    // closed_at is written only on the first CLOSED observation, and a blank
                    // fiscal number keeps the stored one.
                    x.CommandText = @"UPDATE fiscal_shifts SET status=@status,
cash_register_fiscal_number=COALESCE(NULLIF(@fiscal,''),cash_register_fiscal_number),
closed_at=CASE WHEN @status='CLOSED' THEN COALESCE(closed_at,@now) ELSE closed_at END,
updated_at=@now WHERE provider='Checkbox' AND id=@id;";
                    x.Parameters.AddWithValue("@id", existing.Id);
                    x.Parameters.AddWithValue("@status", observedStatus);
                    x.Parameters.AddWithValue("@fiscal", status.CashRegisterFiscalNumber ?? "");
                    x.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    x.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Returns null for non-positive ids without querying. With several links for one local
        /// shift, the highest id wins.
        /// </summary>
        public FiscalShiftLinkRecord GetShiftForLocalCashShift(long localCashShiftId)
        {
            if (localCashShiftId <= 0) return null;
            using (var c = Database.OpenConnection())
            using (var x = c.CreateCommand())
            {
                x.CommandText = @"SELECT id,local_cash_shift_id,provider_shift_id,status,COALESCE(cash_register_fiscal_number,''),opened_at,closed_at,updated_at
FROM fiscal_shifts WHERE provider='Checkbox' AND local_cash_shift_id=@local ORDER BY id DESC LIMIT 1;";
                x.Parameters.AddWithValue("@local", localCashShiftId);
                using (var r = x.ExecuteReader())
                    return r.Read() ? ReadShift(r) : null;
            }
        }

        /// <summary>
        /// Returns null for a blank id. The trimmed id is matched exactly, and the upserts use
        /// (provider, provider_shift_id) as their conflict target, so at most one row can match.
        /// </summary>
        public FiscalShiftLinkRecord GetShiftByProviderId(string providerShiftId)
        {
            if (string.IsNullOrWhiteSpace(providerShiftId)) return null;
            using (var c = Database.OpenConnection())
            using (var x = c.CreateCommand())
            {
                x.CommandText = @"SELECT id,local_cash_shift_id,provider_shift_id,status,COALESCE(cash_register_fiscal_number,''),opened_at,closed_at,updated_at
FROM fiscal_shifts WHERE provider='Checkbox' AND provider_shift_id=@provider LIMIT 1;";
                x.Parameters.AddWithValue("@provider", providerShiftId.Trim());
                using (var r = x.ExecuteReader())
                    return r.Read() ? ReadShift(r) : null;
            }
        }

        /// <summary>
        /// Counts non-Done receipts tied to a local cash shift, split into pending-like, Error and
        /// NeedsReview. A receipt counts when it is linked to the shift. An unlinked receipt also
        /// counts when it was created at or after openedAt and its sale or return belongs to the
        /// given register.
        /// </summary>
        public FiscalShiftBlockingSummary GetBlockingSummaryForLocalShift(
            long localCashShiftId,
            long cashRegisterId,
            DateTime openedAt)
        {
            var result = new FiscalShiftBlockingSummary();
            using (var c = Database.OpenConnection())
            using (var x = c.CreateCommand())
            {
                // Total covers every non-Done row, so it can exceed the sum of the three buckets
                // when a status outside them exists. Sending and Created count as pending here.
                x.CommandText = @"SELECT
  COUNT(*),
  SUM(CASE WHEN fr.status IN ('Pending','Sending','Retry','Created') THEN 1 ELSE 0 END),
  SUM(CASE WHEN fr.status='Error' THEN 1 ELSE 0 END),
  SUM(CASE WHEN fr.status='NeedsReview' THEN 1 ELSE 0 END)
FROM fiscal_receipts fr
LEFT JOIN sales s ON s.id=fr.sale_id
LEFT JOIN sale_returns r ON r.id=fr.return_id
WHERE fr.provider='Checkbox' AND fr.status<>'Done' AND (
    fr.local_cash_shift_id=@local OR
    (fr.local_cash_shift_id IS NULL AND fr.created_at>=@opened AND COALESCE(s.cash_register_id,r.cash_register_id)=@register)
);";
                x.Parameters.AddWithValue("@local", localCashShiftId);
                // created_at is stored as a UTC round-trip "o" string, so openedAt is converted to
                // the same format before the text comparison. Fixed-width UTC strings sort the
                // same way as the times they encode.
                x.Parameters.AddWithValue("@opened", openedAt.ToUniversalTime().ToString("o"));
                x.Parameters.AddWithValue("@register", cashRegisterId);
                using (var r = x.ExecuteReader())
                {
                    if (r.Read())
                    {
                        // SUM over zero matching rows yields NULL, so each column is null-checked
                        // and defaults to 0; COUNT already gives 0.
                        result.Total = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0));
                        result.Pending = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1));
                        result.Errors = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2));
                        result.NeedsReview = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sale wrapper for Enqueue; it must be called inside the caller's open transaction.
        /// </summary>
        public static string EnqueueSale(SqliteConnection connection, SqliteTransaction tx, long saleId, string requestId = null, string now = null)
        {
            return Enqueue(connection, tx, "SELL", saleId, null, requestId, now);
        }

        /// <summary>
        /// Return wrapper for Enqueue, with the same transaction requirement as EnqueueSale.
        /// </summary>
        public static string EnqueueReturn(SqliteConnection connection, SqliteTransaction tx, long returnId, string requestId = null, string now = null)
        {
            return Enqueue(connection, tx, "RETURN", null, returnId, requestId, now);
        }

        /// <summary>
        /// Adds a Pending receipt for a sale or a return inside the caller's transaction, so the
        /// queue row commits or rolls back with the document. It returns the request id actually
        /// stored for that document, which can differ from the one passed in.
        /// </summary>
        private static string Enqueue(SqliteConnection connection, SqliteTransaction tx, string documentType,
            long? saleId, long? returnId, string requestId, string now)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (tx == null) throw new ArgumentNullException("tx");
            // At least one of saleId or returnId must be positive.
            if ((!saleId.HasValue || saleId.Value <= 0) && (!returnId.HasValue || returnId.Value <= 0))
                throw new ArgumentOutOfRangeException(saleId.HasValue ? "saleId" : "returnId");

            // A missing request id becomes a new GUID in "D" form. ParseSavedRequest and startup
            // recovery later require request ids that parse as GUIDs.
            requestId = string.IsNullOrWhiteSpace(requestId)
                ? Guid.NewGuid().ToString("D")
                : requestId.Trim();
            now = string.IsNullOrWhiteSpace(now) ? DateTime.UtcNow.ToString("o") : now;
            // The receipt is linked at creation to the register's currently open cash shift, if
            // there is one; otherwise the link stays NULL.
            long? localShiftId = ResolveOpenLocalShift(connection, tx, saleId, returnId);

            using (var x = connection.CreateCommand())
            {
                x.Transaction = tx;
                // next_attempt_at is set to now, so the row is eligible for GetProcessableReceipts
                // at once. INSERT OR IGNORE raises no error when a constraint rejects the row; the
                // SELECT below then reports the request_id already stored.
                x.CommandText = @"
INSERT OR IGNORE INTO fiscal_receipts(provider,document_type,sale_id,return_id,local_cash_shift_id,request_id,status,attempt_count,created_at,updated_at,next_attempt_at)
VALUES('Checkbox',@type,@sale,@ret,@local,@request,'Pending',0,@now,@now,@now);";
                x.Parameters.AddWithValue("@type", documentType);
                x.Parameters.AddWithValue("@sale", saleId.HasValue ? (object)saleId.Value : DBNull.Value);
                x.Parameters.AddWithValue("@ret", returnId.HasValue ? (object)returnId.Value : DBNull.Value);
                x.Parameters.AddWithValue("@local", localShiftId.HasValue ? (object)localShiftId.Value : DBNull.Value);
                x.Parameters.AddWithValue("@request", requestId);
                x.Parameters.AddWithValue("@now", now);
                x.ExecuteNonQuery();
            }
            using (var x = connection.CreateCommand())
            {
                x.Transaction = tx;
                // saleId decides the lookup column. EnqueueSale passes only a sale id, and
                // EnqueueReturn only a return id.
                x.CommandText = saleId.HasValue
                    ? "SELECT request_id FROM fiscal_receipts WHERE provider='Checkbox' AND sale_id=@id LIMIT 1;"
                    : "SELECT request_id FROM fiscal_receipts WHERE provider='Checkbox' AND return_id=@id LIMIT 1;";
                x.Parameters.AddWithValue("@id", saleId ?? returnId.Value);
                var existing = Convert.ToString(x.ExecuteScalar());
                // If no row can be read back, the generated or passed request id is returned.
                return string.IsNullOrWhiteSpace(existing) ? requestId : existing;
            }
        }

        /// <summary>
        /// Entitlement is demanded before the connection is opened. The enqueue commits first, and
        /// the record is then re-read on a new connection.
        /// </summary>
        public FiscalReceiptRecord EnsureSaleQueued(long saleId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            using (var c = Database.OpenConnection())
            using (var tx = c.BeginTransaction())
            {
                EnqueueSale(c, tx, saleId);
                tx.Commit();
            }
            return GetForSale(saleId);
        }

        /// <summary>
        /// Same sequence as EnsureSaleQueued, applied to a return.
        /// </summary>
        public FiscalReceiptRecord EnsureReturnQueued(long returnId)
        {
            DesktopEntitlement.DemandBusinessWrite();
            using (var c = Database.OpenConnection())
            using (var tx = c.BeginTransaction())
            {
                EnqueueReturn(c, tx, returnId);
                tx.Commit();
            }
            return GetForReturn(returnId);
        }

        public FiscalReceiptRecord GetForSale(long saleId)
        {
            return GetOne("sale_id", saleId);
        }

        public FiscalReceiptRecord GetForReturn(long returnId)
        {
            return GetOne("return_id", returnId);
        }

        /// <summary>
        /// Looks up one receipt by its request id. A null id is bound as an empty string.
        /// </summary>
        internal FiscalReceiptRecord GetByRequestId(string requestId)
        {
            using (var c = Database.OpenConnection())
            using (var x = c.CreateCommand())
            {
                x.CommandText = ReceiptSelect + " WHERE provider='Checkbox' AND request_id=@id LIMIT 1;";
                x.Parameters.AddWithValue("@id", requestId ?? "");
                using (var r = x.ExecuteReader()) return r.Read() ? ReadReceipt(r) : null;
            }
        }

        /// <summary>
        /// With business write entitlement it returns at once. Otherwise it demands entitlement
        /// unless a Sending, Pending, Retry or Created receipt with saved request JSON exists for
        /// this id. It then requires that the payload serializes to exactly that saved JSON, and
        /// validates the saved JSON against the record.
        /// </summary>
        internal static void DemandExistingRequestIfExpired(string requestId, object payload)
        {
            if (DesktopEntitlement.CanBusinessWrite()) return;
            var existing = new FiscalRepository().GetByRequestId(requestId);
            if (existing == null
                || ((existing.Status != "Sending" && existing.Status != "Pending"
                    && existing.Status != "Retry" && existing.Status != "Created")
                    || string.IsNullOrWhiteSpace(existing.RequestJson)))
                DesktopEntitlement.DemandBusinessWrite();
            // The serializer limits match ParseSavedRequest. The comparison is ordinal, so key
            // order, spacing and casing must all equal the stored text.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer
            { MaxJsonLength = 1048576, RecursionLimit = 32 };
            if (!string.Equals(serializer.Serialize(payload), existing.RequestJson, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Відновлення ПРРО дозволено лише з незмінним збереженим запитом.");
            ParseSavedRequest(existing, existing.RequestJson);
        }

        /// <summary>
        /// The column name is concatenated into the SQL; it comes only from the literals "sale_id"
        /// and "return_id" in GetForSale and GetForReturn.
        /// </summary>
        private FiscalReceiptRecord GetOne(string column, long id)
        {
            using (var c = Database.OpenConnection())
            using (var x = c.CreateCommand())
            {
                x.CommandText = ReceiptSelect + " WHERE provider='Checkbox' AND " + column + "=@id LIMIT 1;";
                x.Parameters.AddWithValue("@id", id);
                using (var r = x.ExecuteReader()) return r.Read() ? ReadReceipt(r) : null;
            }
        }

        /// <summary>
        /// Runs once at startup. Four statements run in one transaction: reset Sending rows to
        /// Retry, wake Created rows, flag orphaned receipts, and count shift mismatches. After the
        /// commit, a separate pass flags rows whose request id is not a GUID.
        /// </summary>
        public FiscalStartupRecoverySummary RecoverAfterProcessRestart()
        {
            var summary = new FiscalStartupRecoverySummary();
            var now = DateTime.UtcNow.ToString("o");
            using (var c = Database.OpenCheckboxFiscalCompletionConnection())
            using (var tx = c.BeginTransaction())
            {
                // Process-local worker gate means a durable Sending row at app startup never has a live
                // worker. Resend the same request_id only after a remote duplicate/status pre-check.
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    x.CommandText = @"UPDATE fiscal_receipts
SET status='Retry',
    last_error=CASE
      WHEN last_error IS NULL OR TRIM(last_error)='' THEN 'OutPOSt було перезапущено під час фіскальної операції. Перед повторною відправкою документ буде перевірено в Checkbox за тим самим request_id.'
      ELSE last_error || ' | OutPOSt перезапущено під час відправлення; виконується безпечна дозвірка за тим самим request_id.' END,
    next_attempt_at=@now, updated_at=@now
WHERE provider='Checkbox' AND status='Sending';";
                    x.Parameters.AddWithValue("@now", now);
                    // The restart note is appended after any existing error text, joined with " |
                    // ". The number of reset rows goes into the summary.
                    summary.InterruptedSendingReset = x.ExecuteNonQuery();
                }
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    // Created rows with no schedule, or one in the future, are made due now, so
                    // polling resumes at once.
                    x.CommandText = @"UPDATE fiscal_receipts
SET next_attempt_at=@now, updated_at=@now
WHERE provider='Checkbox' AND status='Created' AND (next_attempt_at IS NULL OR next_attempt_at>@now);";
                    x.Parameters.AddWithValue("@now", now);
                    summary.CreatedWakeups = x.ExecuteNonQuery();
                }
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    // A SELL row whose sale is missing, a RETURN row whose return is missing, or a
                    // row of any other document type becomes NeedsReview and leaves the schedule.
                    // Done rows are never touched.
                    x.CommandText = @"UPDATE fiscal_receipts
SET status='NeedsReview', next_attempt_at=NULL, updated_at=@now,
    last_error='Локальний документ для цього фіскального запису не знайдено. Автоматична відправка заблокована.'
WHERE provider='Checkbox' AND status<>'Done' AND (
    (document_type='SELL' AND (sale_id IS NULL OR NOT EXISTS(SELECT 1 FROM sales s WHERE s.id=fiscal_receipts.sale_id))) OR
    (document_type='RETURN' AND (return_id IS NULL OR NOT EXISTS(SELECT 1 FROM sale_returns r WHERE r.id=fiscal_receipts.return_id))) OR
    document_type NOT IN ('SELL','RETURN')
);";
                    x.Parameters.AddWithValue("@now", now);
                    summary.OrphansMarkedForReview = x.ExecuteNonQuery();
                }
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    // Only counts links whose local and provider states disagree: a local shift
                    // that is Open while its provider shift is CLOSED, or a local shift that is
                    // Closed while its provider shift is OPENED, OPENING, CREATED or CLOSING.
                    // Nothing is changed.
                    x.CommandText = @"SELECT COUNT(*)
FROM fiscal_shifts fs
JOIN cash_shifts cs ON cs.id=fs.local_cash_shift_id
WHERE fs.provider='Checkbox' AND (
   (cs.status='Open' AND UPPER(fs.status)='CLOSED') OR
   (cs.status='Closed' AND UPPER(fs.status) IN ('OPENED','OPENING','CREATED','CLOSING'))
);";
                    summary.ShiftMismatchesDetected = Convert.ToInt32(x.ExecuteScalar());
                }
                tx.Commit();
            }
            // Scans at most 2000 non-Done rows, NeedsReview first. A row already in NeedsReview
            // with an invalid id is marked again, which replaces its last_error and adds to the
            // counter.
            foreach (var item in GetRecoveryItems(2000))
                if (!Guid.TryParse(item.RequestId, out _))
                {
                    MarkNeedsReview(item.Id,
                        "Некоректний request_id фіскального документа. " +
                        "Автоматичне повторення заблоковане, щоб не створити дублікат.");
                    summary.InvalidRequestIdsMarkedForReview++;
                }
            return summary;
        }

        /// <summary>
        /// Returns due receipts, oldest first, with the limit clamped to 1–50 (0 gives 1, 100 gives
        /// 50). Only SELL or RETURN rows with their matching document id qualify. Pending, Retry
        /// and Created rows qualify, and so do Sending rows last updated two or more minutes ago.
        /// </summary>
        public List<FiscalReceiptRecord> GetProcessableReceipts(int limit = 5)
        {
            var result = new List<FiscalReceiptRecord>();
            string now = DateTime.UtcNow.ToString("o");
            // Two-minute cutoff. A Sending row whose updated_at is at or before this time is
            // treated as stale.
            string staleSendingThreshold = DateTime.UtcNow.AddMinutes(-2).ToString("o");
            using (var c = Database.OpenConnection())
            using (var x = c.CreateCommand())
            {
                // BeginAttempt clears next_attempt_at when it sets Sending, so stale Sending rows
                // pass the schedule check.
                x.CommandText = ReceiptSelect + @"
WHERE provider='Checkbox'
  AND document_type IN ('SELL','RETURN')
  AND ((document_type='SELL' AND sale_id IS NOT NULL) OR (document_type='RETURN' AND return_id IS NOT NULL))
  AND (status IN ('Pending','Retry','Created') OR (status='Sending' AND updated_at<=@stale))
  AND (next_attempt_at IS NULL OR next_attempt_at<=@now)
ORDER BY created_at,id LIMIT @limit;";
                x.Parameters.AddWithValue("@now", now);
                x.Parameters.AddWithValue("@stale", staleSendingThreshold);
                x.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(50, limit)));
                using (var r = x.ExecuteReader()) while (r.Read()) result.Add(ReadReceipt(r));
            }
            return result;
        }

        /// <summary>
        /// Lists non-Done receipts, NeedsReview first, then Error, then Retry, then everything
        /// else, newest update first within each group. The limit is clamped to 1–2000.
        /// </summary>
        public List<FiscalReceiptRecord> GetRecoveryItems(int limit = 300)
        {
            var result = new List<FiscalReceiptRecord>();
            using (var c = Database.OpenConnection())
            using (var x = c.CreateCommand())
            {
                x.CommandText = ReceiptSelect + @"
WHERE provider='Checkbox' AND status<>'Done'
ORDER BY CASE status WHEN 'NeedsReview' THEN 0 WHEN 'Error' THEN 1 WHEN 'Retry' THEN 2 ELSE 3 END, updated_at DESC
LIMIT @limit;";
                x.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(2000, limit)));
                using (var r = x.ExecuteReader()) while (r.Read()) result.Add(ReadReceipt(r));
            }
            return result;
        }

        /// <summary>
        /// Lists the newest receipts of any status, with the limit clamped to 1–500.
        /// </summary>
        public List<FiscalReceiptRecord> GetRecentReceipts(int limit = 25)
        {
            var result = new List<FiscalReceiptRecord>();
            using (var c = Database.OpenConnection())
            using (var x = c.CreateCommand())
            {
                x.CommandText = ReceiptSelect + @"
WHERE provider='Checkbox'
ORDER BY created_at DESC,id DESC
LIMIT @limit;";
                x.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(500, limit)));
                using (var r = x.ExecuteReader()) while (r.Read()) result.Add(ReadReceipt(r));
            }
            return result;
        }

        /// <summary>
        /// Write-once storage of a receipt's request JSON. The JSON must be non-blank and at most
        /// 1,048,576 characters, and it must pass ParseSavedRequest for this record before anything
        /// is compared or written.
        /// </summary>
        public void SaveRequest(long fiscalReceiptId, string requestJson)
        {
            if (string.IsNullOrWhiteSpace(requestJson) || requestJson.Length > 1048576)
                throw new System.IO.InvalidDataException(
                    "Некоректний розмір збереженого фіскального запиту.");
            using (var c = Database.OpenCheckboxFiscalCompletionConnection())
            using (var tx = c.BeginTransaction(deferred: false))
            {
                FiscalReceiptRecord existing;
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    x.CommandText = ReceiptSelect
                        + " WHERE provider='Checkbox' AND id=@id;";
                    x.Parameters.AddWithValue("@id", fiscalReceiptId);
                    using (var r = x.ExecuteReader())
                        existing = r.Read() ? ReadReceipt(r) : null;
                }
                if (existing == null)
                    throw new InvalidOperationException("Фіскальний запис не знайдено.");
                ParseSavedRequest(existing, requestJson);
                // JSON already stored: identical text is a no-op, and any difference throws, so
                // one request id always keeps one payload.
                if (!string.IsNullOrWhiteSpace(existing.RequestJson))
                {
                    if (!string.Equals(existing.RequestJson, requestJson,
                        StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            "Запит уже збережено. Змінювати вміст документа з тим самим UUID заборонено.");
                    tx.Commit();
                    return;
                }
                // First-time storage is allowed only for a Pending row with zero attempts.
                if (existing.AttemptCount != 0 || existing.Status != "Pending")
                    throw new InvalidOperationException(
                        "Розпочатий фіскальний документ не має збереженого запиту. Потрібна ручна звірка.");
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    // The WHERE clause repeats the checks. If the row changed after the read, zero
                    // rows update and the method throws.
                    x.CommandText = "UPDATE fiscal_receipts SET request_json=@json,updated_at=@now "
                        + "WHERE id=@id AND request_json IS NULL AND attempt_count=0 "
                        + "AND status='Pending';";
                    x.Parameters.AddWithValue("@json", requestJson);
                    x.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    x.Parameters.AddWithValue("@id", fiscalReceiptId);
                    if (x.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("Стан фіскального запиту змінено.");
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Validates saved request JSON against its receipt and returns the parsed root object. The
        /// record's RequestId and the JSON "id" must both parse as GUIDs and be equal; they are
        /// compared as Guid values, so letter case does not matter. "goods" and "payments" must be
        /// non-empty arrays.
        /// </summary>
        internal static Dictionary<string, object> ParseSavedRequest(
            FiscalReceiptRecord record, string json)
        {
            if (record == null || string.IsNullOrWhiteSpace(json) || json.Length > 1048576
                || !Guid.TryParse(record.RequestId, out var expectedId))
                throw new System.IO.InvalidDataException(
                    "Некоректний збережений запит ПРРО.");
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer
            { MaxJsonLength = 1048576, RecursionLimit = 32 };
            // JavaScriptSerializer.DeserializeObject returns Dictionary<string, object> for JSON
            // objects and object[] for arrays, so any other root shape becomes null and is
            // rejected.
            var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null || !root.TryGetValue("id", out var idValue)
                || !Guid.TryParse(Convert.ToString(idValue), out var actualId)
                || expectedId != actualId
                || !root.TryGetValue("goods", out var goodsValue) || !(goodsValue is object[] goods)
                || goods.Length == 0
                || !root.TryGetValue("payments", out var paymentsValue)
                || !(paymentsValue is object[] payments) || payments.Length == 0)
                throw new System.IO.InvalidDataException(
                    "Збережений запит не відповідає UUID чи формату документа.");
            bool expectedReturn = record.DocumentType == "RETURN";
            // && binds tighter than ||, so this throws when the type is neither SELL nor RETURN,
            // or when a RETURN lacks a non-blank related_receipt_id.
            if (!expectedReturn && record.DocumentType != "SELL"
                || expectedReturn && (!root.TryGetValue("related_receipt_id", out var related)
                    || string.IsNullOrWhiteSpace(Convert.ToString(related))))
                throw new System.IO.InvalidDataException(
                    "Некоректний тип збереженого фіскального документа.");
            // Every goods entry must be an object with a boolean is_return that matches the
            // document type. Example: a SELL whose item has is_return true throws, and so does an
            // is_return given as the string "false".
            foreach (object item in goods)
                if (!(item is Dictionary<string, object> good)
                    || !(good.TryGetValue("is_return", out var value) && value is bool isReturn)
                    || isReturn != expectedReturn)
                    throw new System.IO.InvalidDataException(
                        "Тип позиції не відповідає збереженому фіскальному документу.");
            return root;
        }

        /// <summary>
        /// Claims a receipt for sending in one transaction and returns its new attempt_count. Only
        /// Pending, Retry or Created rows that already have request JSON can be claimed. A row
        /// already in Sending matches nothing, so a second claimer gets an exception.
        /// </summary>
        public int BeginAttempt(long fiscalReceiptId)
        {
            using (var c = Database.OpenCheckboxFiscalCompletionConnection())
            using (var tx = c.BeginTransaction())
            {
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    x.CommandText = @"UPDATE fiscal_receipts SET status='Sending',attempt_count=attempt_count+1,last_error=NULL,next_attempt_at=NULL,updated_at=@now
WHERE provider='Checkbox' AND id=@id AND status IN ('Pending','Retry','Created') AND request_json IS NOT NULL;";
                    x.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    x.Parameters.AddWithValue("@id", fiscalReceiptId);
                    if (x.ExecuteNonQuery() != 1) throw new InvalidOperationException("Фіскальний документ не готовий до відправлення або вже виконується.");
                }
                int next;
                using (var x = c.CreateCommand())
                {
                    x.Transaction = tx;
                    // Read inside the same transaction, so the value returned is the count this
                    // claim produced. Example: 2 before the claim returns 3.
                    x.CommandText = "SELECT attempt_count FROM fiscal_receipts WHERE id=@id;";
                    x.Parameters.AddWithValue("@id", fiscalReceiptId);
                    next = Convert.ToInt32(x.ExecuteScalar());
                }
                tx.Commit();
                return next;
            }
        }

        /// <summary>
        /// Maps the remote status: DONE becomes Done, ERROR becomes Error, and anything else,
        /// including blank, becomes Created and is due again in 5 seconds. Blank remote shift,
        /// receipt id, fiscal code or fiscal date keep the stored values. An empty local shift link
        /// is filled from fiscal_shifts by the remote shift id.
        /// </summary>
        public void MarkRemoteState(long fiscalReceiptId, CheckBoxReceiptStatus remote)
        {
            if (remote == null) throw new ArgumentNullException("remote");
            string normalized = (remote.Status ?? string.Empty).Trim().ToUpperInvariant();
            string local = normalized == "DONE" ? "Done" : normalized == "ERROR" ? "Error" : "Created";
            DateTime now = DateTime.UtcNow;
            using (var c = Database.OpenCheckboxFiscalCompletionConnection())
            using (var x = c.CreateCommand())
            {
                // response_json is always replaced, and a blank response stores NULL. last_error
                // keeps a message only for Error: the remote one, else the stored one, else a
                // default. fiscalized_at is set on the first Done only.
                x.CommandText = @"
UPDATE fiscal_receipts SET status=@status,
 provider_shift_id=COALESCE(NULLIF(@shift,''),provider_shift_id),
 local_cash_shift_id=COALESCE(local_cash_shift_id,(SELECT fs.local_cash_shift_id FROM fiscal_shifts fs WHERE fs.provider='Checkbox' AND fs.provider_shift_id=NULLIF(@shift,'') LIMIT 1)),
 provider_receipt_id=COALESCE(NULLIF(@receipt,''),provider_receipt_id),
 fiscal_code=COALESCE(NULLIF(@code,''),fiscal_code), fiscal_date=COALESCE(@fiscalDate,fiscal_date),
 response_json=@response,
 last_error=CASE WHEN @status='Error' THEN COALESCE(NULLIF(@remoteError,''),last_error,'Checkbox повернув статус ERROR') ELSE NULL END,
 next_attempt_at=CASE WHEN @status='Created' THEN @next ELSE NULL END,
 fiscalized_at=CASE WHEN @status='Done' THEN COALESCE(fiscalized_at,@now) ELSE fiscalized_at END,
 updated_at=@now WHERE id=@id;";
                x.Parameters.AddWithValue("@status", local);
                x.Parameters.AddWithValue("@shift", remote.ShiftId ?? string.Empty);
                x.Parameters.AddWithValue("@receipt", remote.Id ?? string.Empty);
                x.Parameters.AddWithValue("@code", remote.FiscalCode ?? string.Empty);
                x.Parameters.AddWithValue("@fiscalDate", remote.FiscalDate.HasValue ? (object)remote.FiscalDate.Value.ToUniversalTime().ToString("o") : DBNull.Value);
                x.Parameters.AddWithValue("@response", string.IsNullOrWhiteSpace(remote.ResponseJson) ? (object)DBNull.Value : remote.ResponseJson);
                x.Parameters.AddWithValue("@remoteError", remote.ErrorMessage ?? string.Empty);
                x.Parameters.AddWithValue("@next", now.AddSeconds(5).ToString("o"));
                x.Parameters.AddWithValue("@now", now.ToString("o"));
                x.Parameters.AddWithValue("@id", fiscalReceiptId);
                x.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Done rows are never changed. The delay comes from RetryDelaySeconds(attemptCount), and
        /// the error is flattened to one line and cut to 1800 characters.
        /// </summary>
        public void MarkRetry(long fiscalReceiptId, string error, int attemptCount)
        {
            using (var c = Database.OpenCheckboxFiscalCompletionConnection())
            using (var x = c.CreateCommand())
            {
                // This statement does not require a particular current status, so an Error or
                // NeedsReview row is also moved back to Retry.
                x.CommandText = @"UPDATE fiscal_receipts SET status='Retry',last_error=@error,next_attempt_at=@next,updated_at=@now WHERE provider='Checkbox' AND id=@id AND status<>'Done';";
                x.Parameters.AddWithValue("@error", Truncate(error, 1800));
                x.Parameters.AddWithValue("@next", DateTime.UtcNow.AddSeconds(RetryDelaySeconds(attemptCount)).ToString("o"));
                x.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                x.Parameters.AddWithValue("@id", fiscalReceiptId);
                x.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Error outcome; UpdateTerminal leaves Done rows unchanged.
        /// </summary>
        public void MarkError(long id, string error)
        {
            UpdateTerminal(id, "Error", error);
        }

        /// <summary>
        /// NeedsReview outcome; UpdateTerminal leaves Done rows unchanged.
        /// </summary>
        public void MarkNeedsReview(long id, string error)
        {
            UpdateTerminal(id, "NeedsReview", error);
        }

        public void ResetForRetry(long saleId)
        {
            ResetForRetryCore("sale_id", saleId);
        }

        public void ResetReturnForRetry(long returnId)
        {
            ResetForRetryCore("return_id", returnId);
        }

        /// <summary>
        /// Makes every non-Done row for the document due now and clears its error. A row without a
        /// provider receipt id returns to Pending; one with an id becomes Created. attempt_count
        /// and request_json are kept, so a later SaveRequest only accepts the same JSON. The column
        /// name comes only from the two wrapper literals.
        /// </summary>
        private void ResetForRetryCore(string column, long id)
        {
            using (var c = Database.OpenCheckboxFiscalCompletionConnection())
            using (var x = c.CreateCommand())
            {
                x.CommandText = @"UPDATE fiscal_receipts
SET status=CASE WHEN provider_receipt_id IS NULL THEN 'Pending' ELSE 'Created' END,
    last_error=NULL,next_attempt_at=@now,updated_at=@now
WHERE provider='Checkbox' AND " + column + @"=@id AND status<>'Done';";
                x.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                x.Parameters.AddWithValue("@id", id);
                x.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Pending here also counts Sending, Retry and Created rows. Each SUM is NULL on an empty
        /// table and is read as 0.
        /// </summary>
        public FiscalQueueStats GetQueueStats()
        {
            var stats = new FiscalQueueStats();
            using (var c = Database.OpenConnection())
            using (var x = c.CreateCommand())
            {
                x.CommandText = @"SELECT
 SUM(CASE WHEN status IN ('Pending','Sending','Retry','Created') THEN 1 ELSE 0 END),
 SUM(CASE WHEN status='Done' THEN 1 ELSE 0 END),
 SUM(CASE WHEN status='Error' THEN 1 ELSE 0 END),
 SUM(CASE WHEN status='NeedsReview' THEN 1 ELSE 0 END)
FROM fiscal_receipts WHERE provider='Checkbox';";
                using (var r = x.ExecuteReader()) if (r.Read())
                    {
                        stats.Pending = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0));
                        stats.Done = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1));
                        stats.Errors = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2));
                        stats.NeedsReview = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3));
                    }
            }
            return stats;
        }


        /// <summary>
        /// True when any receipt for the sale has an attempt, a provider receipt id or saved
        /// request JSON. Returns are not checked.
        /// </summary>
        public bool HasRemoteAttempt(long saleId)
        {
            using (var c = Database.OpenConnection())
            using (var x = c.CreateCommand())
            {
                x.CommandText = "SELECT CASE WHEN EXISTS(SELECT 1 FROM fiscal_receipts WHERE provider='Checkbox' AND sale_id=@sale AND (attempt_count>0 OR provider_receipt_id IS NOT NULL OR request_json IS NOT NULL)) THEN 1 ELSE 0 END;";
                x.Parameters.AddWithValue("@sale", saleId);
                return Convert.ToInt32(x.ExecuteScalar()) != 0;
            }
        }
        /// <summary>
        /// Writes a FiscalShift audit entry with no entity id. The details are built from the text
        /// plus optional shift parts. Example: details "open", ShiftId "abc" and status "OPENED"
        /// become "open; shift=abc; status=OPENED".
        /// </summary>
        public void Audit(long? userId, string action, CheckBoxConnectionStatus status, string details)
        {
            using (var c = Database.OpenConnection())
            using (var x = c.CreateCommand())
            {
                x.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@user,@action,'FiscalShift',NULL,@details,@now);";
                x.Parameters.AddWithValue("@user", (object)userId ?? DBNull.Value);
                x.Parameters.AddWithValue("@action", action ?? string.Empty);
                string shift = status == null || string.IsNullOrWhiteSpace(status.ShiftId) ? "" : "; shift=" + status.ShiftId;
                string shiftStatus = status == null || string.IsNullOrWhiteSpace(status.ShiftStatus) ? "" : "; status=" + status.ShiftStatus;
                x.Parameters.AddWithValue("@details", (details ?? string.Empty) + shift + shiftStatus);
                x.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                x.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Shared by MarkError and MarkNeedsReview. It never overwrites a Done row and clears
        /// next_attempt_at, so the row has no schedule.
        /// </summary>
        private void UpdateTerminal(long id, string status, string error)
        {
            using (var c = Database.OpenCheckboxFiscalCompletionConnection())
            using (var x = c.CreateCommand())
            {
                x.CommandText = @"UPDATE fiscal_receipts SET status=@status,last_error=@error,next_attempt_at=NULL,updated_at=@now WHERE provider='Checkbox' AND id=@id AND status<>'Done';";
                x.Parameters.AddWithValue("@status", status);
                x.Parameters.AddWithValue("@error", Truncate(error, 1800));
                x.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                x.Parameters.AddWithValue("@id", id);
                x.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Ordinals follow ReceiptSelect. RequestId, Status, CreatedAt and UpdatedAt are read
        /// without null checks, while the other nullable columns map to null.
        /// </summary>
        private static FiscalReceiptRecord ReadReceipt(SqliteDataReader reader)
        {
            return new FiscalReceiptRecord
            {
                Id = reader.GetInt64(0),
                Provider = reader.GetString(1),
                DocumentType = reader.GetString(2),
                SaleId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3),
                ReturnId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                ProviderShiftId = reader.IsDBNull(5) ? null : reader.GetString(5),
                ProviderReceiptId = reader.IsDBNull(6) ? null : reader.GetString(6),
                FiscalCode = reader.IsDBNull(7) ? null : reader.GetString(7),
                FiscalDate = ParseNullable(reader, 8),
                RequestId = reader.GetString(9),
                Status = reader.GetString(10),
                RequestJson = reader.IsDBNull(11) ? null : reader.GetString(11),
                ResponseJson = reader.IsDBNull(12) ? null : reader.GetString(12),
                AttemptCount = Convert.ToInt32(reader.GetValue(13)),
                LastError = reader.IsDBNull(14) ? null : reader.GetString(14),
                CreatedAt = Parse(reader.GetString(15)),
                UpdatedAt = Parse(reader.GetString(16)),
                NextAttemptAt = ParseNullable(reader, 17),
                FiscalizedAt = ParseNullable(reader, 18),
                LocalCashShiftId = reader.IsDBNull(19) ? (long?)null : reader.GetInt64(19)
            };
        }

        /// <summary>
        /// Ordinals follow the three shift SELECTs, which COALESCE the fiscal number to '' so
        /// column 4 is never NULL.
        /// </summary>
        private static FiscalShiftLinkRecord ReadShift(SqliteDataReader reader)
        {
            return new FiscalShiftLinkRecord
            {
                Id = reader.GetInt64(0),
                LocalCashShiftId = reader.IsDBNull(1) ? (long?)null : reader.GetInt64(1),
                ProviderShiftId = reader.GetString(2),
                Status = reader.GetString(3),
                CashRegisterFiscalNumber = reader.GetString(4),
                OpenedAt = ParseNullable(reader, 5),
                ClosedAt = ParseNullable(reader, 6),
                UpdatedAt = Parse(reader.GetString(7))
            };
        }

        /// <summary>
        /// Finds an Open cash shift on the same register as the sale or return, the highest id if
        /// several are open. Returns null when none is open.
        /// </summary>
        private static long? ResolveOpenLocalShift(SqliteConnection connection, SqliteTransaction tx, long? saleId, long? returnId)
        {
            using (var x = connection.CreateCommand())
            {
                x.Transaction = tx;
                x.CommandText = saleId.HasValue
                    ? @"SELECT cs.id FROM cash_shifts cs JOIN sales s ON s.cash_register_id=cs.cash_register_id
                       WHERE s.id=@id AND cs.status='Open' ORDER BY cs.id DESC LIMIT 1;"
                    : @"SELECT cs.id FROM cash_shifts cs JOIN sale_returns r ON r.cash_register_id=cs.cash_register_id
                       WHERE r.id=@id AND cs.status='Open' ORDER BY cs.id DESC LIMIT 1;";
                x.Parameters.AddWithValue("@id", saleId ?? returnId.Value);
                var value = x.ExecuteScalar();
                return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value);
            }
        }

        private static DateTime? ParseNullable(SqliteDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? (DateTime?)null : Parse(reader.GetString(ordinal));
        }

        private static DateTime Parse(string value)
        {
            DateTime parsed;
            // RoundtripKind keeps a trailing Z as UTC before the conversion to local time. Text
            // that cannot be parsed yields DateTime.MinValue instead of throwing.
            if (!DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out parsed))
                return DateTime.MinValue;
            return parsed.ToLocalTime();
        }

        /// <summary>
        /// The backoff is keyed by the attempt number from BeginAttempt: 1 or less gives 30 s, 2
        /// gives 60 s, 3 gives 120 s, 4 gives 300 s, and 5 or more gives 600 s.
        /// </summary>
        private static int RetryDelaySeconds(int attempts)
        {
            if (attempts <= 1) return 30;
            if (attempts == 2) return 60;
            if (attempts == 3) return 120;
            if (attempts == 4) return 300;
            return 600;
        }

        private static string Truncate(string value, int max)
        {
            // Null becomes empty, and CR and LF each become a space so stored errors stay on one
            // line. Example: "a\r\nb" becomes "a  b", which is then cut to max characters.
            value = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return value.Length <= max ? value : value.Substring(0, max);
        }
    }
}
