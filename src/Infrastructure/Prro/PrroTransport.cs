/*
 * Handoff rows are moved through a TEST-only fiscal transport attempt, and unclear outcomes are
 * reconciled through read-only probes, with all state kept in SQLite tables reached through PrroDb
 * helpers. A handoff goes from Prepared either to Cancelled by rollback, or to TransportStarted
 * and then to Completed or NeedsReview once the executor's result is classified.
 * ExecutePreparedAsync splits its work into separate write transactions around the awaited
 * executor calls, and commits the single-use "started" claim before any send. The reconciliation
 * side gates a DPS TEST query, asks the registered probe for lastChk and statusRro, and classifies
 * the answer against the case. It then records the run and an event without changing the case, the
 * job or the chain. Executors and probes are read from PrroNativeRuntimeRegistry at each call
 * rather than held in fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Infrastructure.Prro;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Shared read and write helpers for handoff rows and their event log. Every method takes the
    /// caller's connection and an optional transaction, so its statements join whatever unit of
    /// work the caller has open.
    /// </summary>
    internal static class PrroHandoffStore
    {
        /// <summary>
        /// Column order here is the contract for Read, which maps by ordinal. A new column must be
        /// appended and read at the next index, or every later field shifts.
        /// </summary>
        private const string Select = @"
SELECT id, store_id, fiscal_job_id, fiscal_profile_id, session_id, session_nonce, evidence_sha256, plan_sha256, contract_fingerprint,
       payload_sha256, envelope_id, check_local_number, previous_xml_sha256, state, prepared_by_user_id, prepared_at,
       transport_started_at, cancelled_at, request_sha256, reason
FROM prro_native_transport_handoffs";

        /// <summary>
        /// Maps one row by position. The two timestamps that may be unset (transport start and
        /// cancellation) go through NDate, and PreparedAt goes through DateOf. TransportStarted and
        /// IsPrepared on the row model are what CanExecute and SafeRollback test.
        /// </summary>
        private static PrroTransportHandoffRow Read(SqliteDataReader r)
        {
            return new PrroTransportHandoffRow
            {
                Id = r.GetInt64(0),
                StoreId = r.GetInt64(1),
                FiscalJobId = r.GetInt64(2),
                FiscalProfileId = r.GetInt64(3),
                SessionId = r.GetInt64(4),
                SessionNonce = PrroDb.Str(r, 5),
                EvidenceSha256 = PrroDb.Str(r, 6),
                PlanSha256 = PrroDb.Str(r, 7),
                ContractFingerprint = PrroDb.Str(r, 8),
                PayloadSha256 = PrroDb.Str(r, 9),
                EnvelopeId = r.GetInt64(10),
                CheckLocalNumber = PrroDb.Int(r, 11),
                PreviousXmlSha256 = PrroDb.Str(r, 12),
                State = PrroDb.Str(r, 13),
                PreparedByUserId = r.GetInt64(14),
                PreparedAt = PrroDb.DateOf(r, 15),
                TransportStartedAt = PrroDb.NDate(r, 16),
                CancelledAt = PrroDb.NDate(r, 17),
                RequestSha256 = PrroDb.Str(r, 18),
                Reason = PrroDb.Str(r, 19)
            };
        }

        /// <summary>
        /// Returns null when no row has the id. SafeRollback turns that into false,
        /// ExecutePreparedAsync into an exception, and BuildEvidencePacket simply omits the handoff
        /// lines.
        /// </summary>
        public static PrroTransportHandoffRow Get(SqliteConnection db, SqliteTransaction tx, long id)
        {
            using var cmd = PrroDb.Command(db, tx, Select + " WHERE id=@id;", ("@id", id));
            using var r = cmd.ExecuteReader();
            return r.Read() ? Read(r) : null;
        }

        public static List<PrroTransportHandoffRow> List(SqliteConnection db, SqliteTransaction tx, long storeId, int limit)
        {
            var result = new List<PrroTransportHandoffRow>();
            // Rows come back newest first by id. The limit is raised to at least 1, so limit 0 or
            // -5 becomes 1 and returns only the newest row. There is no upper clamp here, and
            // callers in this file pass 500.
            using var cmd = PrroDb.Command(db, tx, Select + " WHERE store_id=@store ORDER BY id DESC LIMIT @limit;", ("@store", storeId), ("@limit", Math.Max(1, limit)));
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(Read(r));
            return result;
        }

        /// <summary>
        /// Appends an audit row copied from the handoff's store, job, profile and id, stamped with
        /// PrroDb.Now. It runs inside the caller's transaction, so the event commits or disappears
        /// together with the state change it records.
        /// </summary>
        public static void Event(SqliteConnection db, SqliteTransaction tx, PrroTransportHandoffRow h, string type, string details)
        {
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_native_transport_handoff_events(store_id, fiscal_job_id, fiscal_profile_id, handoff_id, event_type, details, created_at)
VALUES(@store, @job, @profile, @handoff, @type, @details, @now);",
                ("@store", h.StoreId), ("@job", h.FiscalJobId), ("@profile", h.FiscalProfileId), ("@handoff", h.Id), ("@type", type), ("@details", details), ("@now", PrroDb.Now()));
        }
    }

    /// <summary>
    /// Transport handoffs: the single, session-bound step between an armed TEST session and the
    /// one transport attempt. A handoff may be rolled back only while nothing has been sent.
    /// </summary>
    public sealed class PrroTransportHandoffService
    {
        /// <summary>
        /// Opens its own connection, uses no transaction, and returns up to the 500 newest handoffs
        /// of the store.
        /// </summary>
        public PrroTransportHandoffSnapshot GetSnapshot(long storeId)
        {
            using var db = PrroSchema.Open();
            return new PrroTransportHandoffSnapshot { StoreId = storeId, Handoffs = PrroHandoffStore.List(db, null, storeId, 500) };
        }

        public List<PrroTransportHandoffEvent> GetRecentEvents(long storeId, int limit)
        {
            using var db = PrroSchema.Open();
            var result = new List<PrroTransportHandoffEvent>();
            // The limit is clamped to the range 1..5000, so 0 becomes 1 and 10000 becomes 5000.
            // Events are listed newest first by id, and handoff_id is read as nullable.
            using var cmd = PrroDb.Command(db, null, @"
SELECT id, store_id, fiscal_job_id, fiscal_profile_id, handoff_id, event_type, details, created_at
FROM prro_native_transport_handoff_events WHERE store_id=@store ORDER BY id DESC LIMIT @limit;", ("@store", storeId), ("@limit", Math.Max(1, Math.Min(5000, limit))));
            using var r = cmd.ExecuteReader();
            // Each row maps by the ordinals of the SELECT above, so the column list and the
            // indices must change together.
            while (r.Read())
                result.Add(new PrroTransportHandoffEvent
                {
                    Id = r.GetInt64(0),
                    StoreId = r.GetInt64(1),
                    FiscalJobId = r.GetInt64(2),
                    FiscalProfileId = r.GetInt64(3),
                    HandoffId = PrroDb.NLong(r, 4),
                    EventType = PrroDb.Str(r, 5),
                    Details = PrroDb.Str(r, 6),
                    CreatedAt = PrroDb.DateOf(r, 7)
                });
            return result;
        }

        /// <summary>
        /// Cancels a Prepared handoff whose transport never started; the fiscal job stays Pending
        /// and a new arm is needed before another attempt.
        /// </summary>
        public bool SafeRollback(long handoffId, long userId, string reason)
        {
            using var db = PrroSchema.Open();
            // The read, the checks and the update all run in one write transaction, so the
            // decision is based on the same data the update sees.
            using var tx = Database.BeginWriteTransaction(db);
            var h = PrroHandoffStore.Get(db, tx, handoffId);
            // Refuses when the handoff is missing, is not Prepared, or already carries a transport
            // start. Only an untouched Prepared handoff can be cancelled.
            if (h == null || !h.IsPrepared || h.TransportStarted) return false;
            var job = PrroFiscalJobStore.Get(db, tx, h.FiscalJobId);
            // Also refuses when the fiscal job has a send start time or a non-blank external
            // request id. Either one is set only once sending has begun or a reply was stored, so
            // after that point rollback is no longer allowed.
            if (job == null || job.Job.SendStartedAt.HasValue || !string.IsNullOrWhiteSpace(job.Job.ExternalRequestId)) return false;
            // The WHERE clause repeats the Prepared and not-started conditions. If another writer
            // moved the handoff after the read above, zero rows change and changed is false
            // instead of the cancel overwriting that newer state.
            var changed = PrroDb.Execute(db, tx, @"
UPDATE prro_native_transport_handoffs SET state='Cancelled', cancelled_at=@now, reason=@reason
WHERE id=@id AND state='Prepared' AND transport_started_at IS NULL;", ("@now", PrroDb.Now()), ("@reason", reason), ("@id", handoffId)) > 0;
            // The event is written only when the row actually changed. The fiscal job itself is
            // not updated here.
            if (changed) PrroHandoffStore.Event(db, tx, h, "SafeRollback", "User #" + userId + ": " + reason);
            // Commits even when nothing changed, which only ends the transaction. The return value
            // tells the caller whether the cancel happened.
            tx.Commit();
            return changed;
        }
    }

    /// <summary>
    /// One attempt of one prepared handoff through the registered TEST-only transport executor.
    /// From the moment transport starts, any unclear outcome (exception, timeout, unknown
    /// status) becomes NeedsReview; there is no automatic retry.
    /// </summary>
    public sealed class PrroTestTransportExecutionService
    {
        /// <summary>
        /// When no executor is registered, both flags are false and the fixed "not registered"
        /// message is shown. Handoffs and results are each limited to the 500 newest rows of the
        /// store.
        /// </summary>
        public PrroTestTransportExecutionSnapshot GetSnapshot(long storeId)
        {
            var executor = PrroNativeRuntimeRegistry.TransportExecutor;
            using var db = PrroSchema.Open();
            var snapshot = new PrroTestTransportExecutionSnapshot
            {
                StoreId = storeId,
                Executor = new PrroTestTransportExecutorSnapshot
                {
                    IsConfigured = executor != null && executor.IsConfigured,
                    IsTestOnlyBoundaryVerified = executor != null && executor.IsTestOnlyBoundaryVerified,
                    ExecutorId = executor?.ExecutorId,
                    EndpointDisplay = executor?.EndpointDisplay,
                    ConfigurationMessage = executor == null ? "TEST transport executor не зареєстровано." : executor.ConfigurationMessage
                },
                Handoffs = PrroHandoffStore.List(db, null, storeId, 500)
            };
            using var cmd = PrroDb.Command(db, null, @"
SELECT id, handoff_id, store_id, fiscal_job_id, fiscal_profile_id, executed_by_user_id, classification, dps_status_code, external_request_id,
       fiscal_code, fiscal_receipt_number, request_sha256, response_sha256, accepted_xml_sha256, dps_id, chain_proof_verified,
       remote_save_definitively_false, message, created_at
FROM prro_native_transport_results WHERE store_id=@store ORDER BY id DESC LIMIT 500;", ("@store", storeId));
            using var r = cmd.ExecuteReader();
            while (r.Read()) snapshot.Results.Add(ReadResult(r));
            return snapshot;
        }

        /// <summary>
        /// Shared by GetSnapshot and the read-back at the end of ExecutePreparedAsync. Both SELECTs
        /// must list the result columns in exactly this order.
        /// </summary>
        private static PrroTestTransportExecutionRecord ReadResult(SqliteDataReader r)
        {
            return new PrroTestTransportExecutionRecord
            {
                Id = r.GetInt64(0),
                HandoffId = r.GetInt64(1),
                StoreId = r.GetInt64(2),
                FiscalJobId = r.GetInt64(3),
                FiscalProfileId = r.GetInt64(4),
                ExecutedByUserId = r.GetInt64(5),
                Classification = PrroDb.Str(r, 6),
                DpsStatusCode = PrroDb.NInt(r, 7),
                ExternalRequestId = PrroDb.Str(r, 8),
                FiscalCode = PrroDb.Str(r, 9),
                FiscalReceiptNumber = PrroDb.Str(r, 10),
                RequestSha256 = PrroDb.Str(r, 11),
                ResponseSha256 = PrroDb.Str(r, 12),
                AcceptedXmlSha256 = PrroDb.Str(r, 13),
                DpsId = PrroDb.Str(r, 14),
                ChainProofVerified = PrroDb.Bool(r, 15),
                RemoteSaveDefinitivelyFalse = PrroDb.Bool(r, 16),
                Message = PrroDb.Str(r, 17),
                CreatedAt = PrroDb.DateOf(r, 18)
            };
        }

        /// <summary>
        /// Checks run in a fixed order and report the first failure: no row, executor missing or
        /// unconfigured, TEST-only boundary not verified, and finally the handoff not Prepared or
        /// already started. The row is not reloaded here, so ExecutePreparedAsync passes a row it
        /// has just read inside its write transaction.
        /// </summary>
        public bool CanExecute(PrroTransportHandoffRow row, out string reason)
        {
            var executor = PrroNativeRuntimeRegistry.TransportExecutor;
            if (row == null) { reason = "Виберіть handoff."; return false; }
            if (executor == null || !executor.IsConfigured) { reason = "TEST transport executor не налаштовано."; return false; }
            if (!executor.IsTestOnlyBoundaryVerified) { reason = "TEST-only межа executor не підтверджена."; return false; }
            if (!row.IsPrepared || row.TransportStarted) { reason = "Handoff не в стані Prepared."; return false; }
            reason = "Готово до однієї TEST спроби.";
            return true;
        }

        /// <summary>
        /// Runs in four steps. A validating transaction builds the context, then the executor
        /// prepares the request, then a transaction claims the handoff and marks the job Sending,
        /// and then one send is made. A final transaction records the classified outcome. A throw
        /// before the claim commits leaves the handoff Prepared.
        /// </summary>
        public async Task<PrroTestTransportExecutionRecord> ExecutePreparedAsync(long handoffId, User user, CancellationToken cancellationToken)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            // The executor is read once and reused by PrepareAsync and SendAsync, so both calls go
            // to the same instance even if the registry is changed meanwhile.
            var executor = PrroNativeRuntimeRegistry.TransportExecutor;
            PrroTransportHandoffRow handoff;
            PrroTestTransportExecutionContext context;
            using (var db = PrroSchema.Open())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                // A missing handoff throws instead of returning, because execution needs every
                // stored hash and id from the row.
                handoff = PrroHandoffStore.Get(db, tx, handoffId) ?? throw new InvalidOperationException("Handoff #" + handoffId + " не знайдено.");
                if (!CanExecute(handoff, out var reason)) throw new InvalidOperationException(reason);
                // Execution evidence is captured again for the whole store, and only this job's
                // entry is used. The job must still report execution-ready at this moment, not
                // only when the handoff was prepared.
                var evidence = PrroExecutionEvidenceService.Capture(db, tx, handoff.StoreId, PrroNativeRuntimeRegistry.GetContract()).Jobs
                    .FirstOrDefault(x => x.FiscalJobId == handoff.FiscalJobId);
                if (evidence == null || !evidence.IsExecutionReady)
                    throw new InvalidOperationException("Evidence job #" + handoff.FiscalJobId + " більше не EXECUTION READY.");
                // All three stored hashes must equal the fresh ones. Any drift means the prepared
                // plan no longer describes the job, so a new arm is required.
                if (evidence.EvidenceSha256 != handoff.EvidenceSha256 || evidence.PlanSha256 != handoff.PlanSha256 || evidence.ContractFingerprint != handoff.ContractFingerprint)
                    throw new InvalidOperationException("Evidence/plan/contract змінилися після handoff; потрібен новий arm.");
                var job = PrroFiscalJobStore.Get(db, tx, handoff.FiscalJobId);
                // The job must still be Pending. The later Pending→Sending transition depends on
                // this, and any other status means something else already acted on the job.
                if (job == null || job.Job.Status != PrroJobStatuses.Pending) throw new InvalidOperationException("Fiscal job не в стані Pending.");
                // The executor receives only ids and hashes fixed at handoff time plus the job's
                // operation type and fiscal number. It gets no connection or transaction.
                context = new PrroTestTransportExecutionContext
                {
                    HandoffId = handoff.Id,
                    StoreId = handoff.StoreId,
                    FiscalJobId = handoff.FiscalJobId,
                    FiscalProfileId = handoff.FiscalProfileId,
                    OperationType = job.Job.OperationType,
                    FiscalNumber = job.Job.FiscalNumber,
                    SessionId = handoff.SessionId,
                    EvidenceSha256 = handoff.EvidenceSha256,
                    PlanSha256 = handoff.PlanSha256,
                    ContractFingerprint = handoff.ContractFingerprint,
                    PayloadSha256 = handoff.PayloadSha256,
                    EnvelopeId = handoff.EnvelopeId,
                    CheckLocalNumber = handoff.CheckLocalNumber,
                    PreviousXmlSha256 = handoff.PreviousXmlSha256
                };
                // Nothing has been written in this transaction. Its using blocks close the
                // connection before the awaited executor calls, so no transaction stays open
                // across I/O.
                tx.Commit();
            }

            // Preparation happens before anything is marked as started: a failure here leaves the
            // handoff Prepared and nothing was sent.
            var prepared = await executor.PrepareAsync(context, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Executor не підготував запит.");
            // The prepared request must point at the same handoff, job and contract, and must
            // carry non-empty signed bytes. The hex SHA-256 of those bytes must also equal the
            // declared RequestSha256, compared without regard to case. A mismatch throws while the
            // handoff is still Prepared.
            if (prepared.HandoffId != handoff.Id || prepared.FiscalJobId != handoff.FiscalJobId || prepared.ContractFingerprint != handoff.ContractFingerprint
                || prepared.SignedRequestBytes == null || prepared.SignedRequestBytes.Length == 0
                || !string.Equals(PrroDb.Sha256Hex(prepared.SignedRequestBytes), prepared.RequestSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Підготовлений запит не відповідає handoff або його SHA-256.");

            using (var db = PrroSchema.Open())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                var now = PrroDb.Now();
                // This conditional update is the single-use claim. Only one caller can change
                // Prepared to TransportStarted, and a second concurrent caller updates zero rows.
                // The request hash is stored in lower case, so later comparisons do not depend on
                // the executor's casing.
                var started = PrroDb.Execute(db, tx, @"
UPDATE prro_native_transport_handoffs SET state='TransportStarted', transport_started_at=@now, request_sha256=@sha
WHERE id=@id AND state='Prepared' AND transport_started_at IS NULL;", ("@now", now), ("@sha", prepared.RequestSha256.ToLowerInvariant()), ("@id", handoff.Id)) > 0;
                // Throwing here leaves this transaction uncommitted, so neither the claim nor any
                // later write in this block takes effect.
                if (!started) throw new InvalidOperationException("Handoff уже використано.");
                // The job must move from Pending to Sending inside the same transaction as the
                // claim. If it already left Pending, the whole block is abandoned and the handoff
                // stays Prepared.
                if (!PrroFiscalJobStore.Transition(db, tx, handoff.FiscalJobId, new[] { PrroJobStatuses.Pending }, PrroJobStatuses.Sending, "TEST transport started (handoff #" + handoff.Id + ")"))
                    throw new InvalidOperationException("Fiscal job змінив стан до початку передачі.");
                // Sets send_started_at and adds one to attempt_count. From now on SafeRollback
                // refuses this job because send_started_at has a value.
                PrroDb.Execute(db, tx, "UPDATE prro_fiscal_jobs SET send_started_at=@now, attempt_count=attempt_count+1 WHERE id=@id;", ("@now", now), ("@id", handoff.FiscalJobId));
                // Marks the envelope referenced by the handoff as Consumed in the same commit as
                // the claim.
                PrroDb.Execute(db, tx, "UPDATE prro_check_envelopes SET state='Consumed', updated_at=@now WHERE id=@id;", ("@now", now), ("@id", handoff.EnvelopeId));
                PrroHandoffStore.Event(db, tx, handoff, "TransportStarted", "User #" + user.Id + "; request " + prepared.RequestSha256);
                // This commit happens before SendAsync is awaited. Whatever the send does, the
                // handoff is no longer Prepared, so neither rollback nor a second execution can
                // start for it.
                tx.Commit();
            }

            PrroTestTransportResult result;
            try
            {
                // A null result from the executor is treated like an unclear outcome and becomes
                // NeedsReview with an explanatory message.
                result = await executor.SendAsync(prepared, cancellationToken).ConfigureAwait(false)
                    ?? new PrroTestTransportResult { Classification = PrroTestTransportClassifications.NeedsReview, Message = "Executor не повернув результат." };
            }
            catch (Exception ex)
            {
                // Any exception, including one caused by cancelling the token, becomes a
                // NeedsReview result carrying the exception message. Nothing is retried, and the
                // outcome is still recorded below.
                result = new PrroTestTransportResult { Classification = PrroTestTransportClassifications.NeedsReview, Message = "Transport exception: " + ex.Message };
            }
            // Only a proven outcome is trusted: acceptance needs the chain proof, a rejection needs
            // the definite "not saved" signal; everything else is NeedsReview.
            var classification = result.Classification;
            // Two downgrades are applied first. For example, Accepted with ChainProofVerified
            // false becomes NeedsReview. RejectedNoSave keeps its classification only when
            // RemoteSaveDefinitivelyFalse is true.
            if (classification == PrroTestTransportClassifications.Accepted && !result.ChainProofVerified) classification = PrroTestTransportClassifications.NeedsReview;
            if (classification == PrroTestTransportClassifications.RejectedNoSave && !result.RemoteSaveDefinitivelyFalse) classification = PrroTestTransportClassifications.NeedsReview;
            // Any other value, such as an empty or unknown classification string, also becomes
            // NeedsReview. After this line only three classifications can reach the database.
            if (classification != PrroTestTransportClassifications.Accepted && classification != PrroTestTransportClassifications.RejectedNoSave)
                classification = PrroTestTransportClassifications.NeedsReview;

            long resultId;
            using (var db = PrroSchema.Open())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                var now = PrroDb.Now();
                // The stored classification is the downgraded one. Status code, identifiers, proof
                // flags and message are stored as the executor returned them, so a NeedsReview row
                // may still show, for example, an external request id.
                resultId = PrroDb.Insert(db, tx, @"
INSERT INTO prro_native_transport_results(handoff_id, store_id, fiscal_job_id, fiscal_profile_id, executed_by_user_id, classification, dps_status_code,
       external_request_id, fiscal_code, fiscal_receipt_number, request_sha256, response_sha256, accepted_xml_sha256, dps_id, chain_proof_verified,
       remote_save_definitively_false, message, created_at)
VALUES(@handoff, @store, @job, @profile, @user, @class, @status, @external, @code, @number, @request, @response, @accepted, @dps, @chain, @nosave, @message, @now);",
                    ("@handoff", handoff.Id), ("@store", handoff.StoreId), ("@job", handoff.FiscalJobId), ("@profile", handoff.FiscalProfileId), ("@user", user.Id),
                    ("@class", classification), ("@status", result.DpsStatusCode), ("@external", result.ExternalRequestId), ("@code", result.FiscalCode),
                    ("@number", result.FiscalReceiptNumber), ("@request", prepared.RequestSha256.ToLowerInvariant()), ("@response", result.ResponseSha256),
                    ("@accepted", result.AcceptedXmlSha256), ("@dps", result.DpsId), ("@chain", result.ChainProofVerified), ("@nosave", result.RemoteSaveDefinitivelyFalse),
                    ("@message", result.Message), ("@now", now));
                string jobStatus, handoffState;
                // Only an accepted result writes the external request id, fiscal code and receipt
                // number to the job. It also sets the chain anchor for this local number from the
                // accepted XML hash and DPS id.
                if (classification == PrroTestTransportClassifications.Accepted)
                {
                    jobStatus = PrroJobStatuses.Done;
                    handoffState = "Completed";
                    PrroDb.Execute(db, tx, "UPDATE prro_fiscal_jobs SET external_request_id=@external, fiscal_code=@code, fiscal_receipt_number=@number WHERE id=@id;",
                        ("@external", result.ExternalRequestId), ("@code", result.FiscalCode), ("@number", result.FiscalReceiptNumber), ("@id", handoff.FiscalJobId));
                    PrroFiscalChainService.SetAnchor(db, tx, handoff.StoreId, handoff.FiscalProfileId, PrroChainAnchorSources.AcceptedResponse,
                        handoff.CheckLocalNumber, result.AcceptedXmlSha256, result.DpsId, true, null);
                }
                else if (classification == PrroTestTransportClassifications.RejectedNoSave)
                {
                    // A proven rejection with no remote save ends the job in Error, and the
                    // handoff is Completed because its one attempt is spent.
                    jobStatus = PrroJobStatuses.Error;
                    handoffState = "Completed";
                }
                else
                {
                    // Any unclear outcome leaves both the job and the handoff in NeedsReview.
                    // These rows are what reconciliation cases are later built from.
                    jobStatus = PrroJobStatuses.NeedsReview;
                    handoffState = PrroTransportHandoffStates.NeedsReview;
                }
                // The transition is allowed only from Sending. The result message is passed along
                // for every outcome except acceptance, which passes null.
                PrroFiscalJobStore.Transition(db, tx, handoff.FiscalJobId, new[] { PrroJobStatuses.Sending }, jobStatus, "TEST transport result: " + classification, classification == PrroTestTransportClassifications.Accepted ? null : result.Message);
                // Handoff state and reason are updated by id alone, without a state condition, so
                // they always reflect this run's outcome.
                PrroDb.Execute(db, tx, "UPDATE prro_native_transport_handoffs SET state=@state, reason=@reason WHERE id=@id;", ("@state", handoffState), ("@reason", result.Message), ("@id", handoff.Id));
                // The execution session is consumed only if it is still Armed. A session already
                // in another state is left unchanged.
                PrroDb.Execute(db, tx, "UPDATE prro_execution_sessions SET state='Consumed', consumed_at=@now WHERE id=@id AND state='Armed';", ("@now", now), ("@id", handoff.SessionId));
                PrroHandoffStore.Event(db, tx, handoff, "TransportResult", classification + " · " + result.Message);
                // The result row, job transition, anchor, handoff state, session and event all
                // commit together or not at all.
                tx.Commit();
            }
            // Advances any linked payment saga for this fiscal job only after the outcome is
            // committed, outside any transaction of this method.
            PrroPaymentFiscalSagaService.AdvanceLinkedSafe(PrroPaymentFiscalSagaJobKinds.Fiscal, handoff.FiscalJobId);
            // The stored result is read back by id on a fresh connection, so the caller sees the
            // values as persisted, including created_at.
            using (var db = PrroSchema.Open())
            using (var cmd = PrroDb.Command(db, null, @"
SELECT id, handoff_id, store_id, fiscal_job_id, fiscal_profile_id, executed_by_user_id, classification, dps_status_code, external_request_id,
       fiscal_code, fiscal_receipt_number, request_sha256, response_sha256, accepted_xml_sha256, dps_id, chain_proof_verified,
       remote_save_definitively_false, message, created_at
FROM prro_native_transport_results WHERE id=@id;", ("@id", resultId)))
            using (var r = cmd.ExecuteReader())
            {
                // This read is expected to find the row inserted above in the committed
                // transaction.
                r.Read();
                return ReadResult(r);
            }
        }
    }

    /// <summary>
    /// Review cases of transport results whose outcome is unknown. Building a case packet is
    /// read-only: it is evidence for an operator, not permission to retry or resolve.
    /// </summary>
    public sealed class PrroTransportReconciliationService
    {
        /// <summary>
        /// One repository instance is held per service instance and used by every snapshot call.
        /// </summary>
        private readonly PrroTransportReconciliationRepository _repository = new PrroTransportReconciliationRepository();

        public PrroReconciliationSnapshot GetSnapshot(long storeId)
        {
            // EnsureOpenCases runs with the current UTC time before the reads, so any cases it
            // opens in this call appear in the returned lists.
            _repository.EnsureOpenCases(storeId, DateTime.UtcNow);
            return new PrroReconciliationSnapshot
            {
                StoreId = storeId,
                Cases = _repository.GetCases(storeId),
                Events = _repository.GetEvents(storeId)
            };
        }

        /// <summary>
        /// Builds a plain key=value text with one fact per line. Numbers use invariant culture, and
        /// timestamps are converted to UTC and written in the round-trip "o" format. A missing DPS
        /// status prints as a dash. It only reads data and opens no transaction.
        /// </summary>
        public string BuildEvidencePacket(PrroReconciliationCaseRow row)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            var inv = CultureInfo.InvariantCulture;
            var b = new StringBuilder();
            b.AppendLine("OutPOSt Native PRRO reconciliation case");
            b.AppendLine("case=" + row.Id.ToString(inv));
            b.AppendLine("state=" + row.State);
            b.AppendLine("store=" + row.StoreId.ToString(inv));
            b.AppendLine("fiscal_job=" + row.FiscalJobId.ToString(inv));
            b.AppendLine("fiscal_profile=" + row.FiscalProfileId.ToString(inv));
            b.AppendLine("handoff=" + row.HandoffId.ToString(inv));
            b.AppendLine("source_result=" + row.SourceResultId.ToString(inv));
            b.AppendLine("expected_local_number=" + row.ExpectedLocalNumber.ToString(inv));
            b.AppendLine("source_dps_status=" + (row.SourceDpsStatusCode?.ToString(inv) ?? "—"));
            b.AppendLine("source_request_sha256=" + row.SourceRequestSha256);
            b.AppendLine("source_message=" + row.SourceMessage);
            b.AppendLine("opened_at=" + row.OpenedAt.ToUniversalTime().ToString("o", inv));
            // Resolution lines appear only for cases with a resolved time, so an open case's
            // packet ends its case part at opened_at.
            if (row.ResolvedAt.HasValue)
            {
                b.AppendLine("resolved_at=" + row.ResolvedAt.Value.ToUniversalTime().ToString("o", inv));
                b.AppendLine("resolution=" + row.ResolutionKind + " · " + row.ResolutionMessage);
            }
            // Handoff details are looked up without a transaction. If the handoff row is gone,
            // those lines are omitted and the packet is still returned.
            using (var db = PrroSchema.Open())
            {
                var handoff = PrroHandoffStore.Get(db, null, row.HandoffId);
                if (handoff != null)
                {
                    b.AppendLine("session=" + handoff.SessionId.ToString(inv));
                    b.AppendLine("evidence_sha256=" + handoff.EvidenceSha256);
                    b.AppendLine("plan_sha256=" + handoff.PlanSha256);
                    b.AppendLine("contract=" + handoff.ContractFingerprint);
                    b.AppendLine("payload_sha256=" + handoff.PayloadSha256);
                    b.AppendLine("previous_xml_sha256=" + handoff.PreviousXmlSha256);
                }
            }
            // The fixed closing line states in the packet itself that it grants no retry or
            // resolution.
            b.AppendLine("note=Packet is evidence only; it does not authorise retry or resolution.");
            return b.ToString();
        }
    }

    /// <summary>
    /// What reconciliation probe is registered (an outside host adapter) and whether it is
    /// bound to a documented TEST endpoint.
    /// </summary>
    public sealed class PrroTestReconciliationProbeRegistrySnapshot
    {
        /// <summary>
        /// These flags are copied from the registered probe by the registry snapshot. They describe
        /// the probe's configuration and are not re-checked here.
        /// </summary>
        public bool IsConfigured { get; set; }
        public bool IsTestOnlyBoundaryVerified { get; set; }
        public bool IsDocumentedTestEndpoint { get; set; }
        public string AdapterId { get; set; }
        public string EndpointDisplay { get; set; }
        public string ConfigurationMessage { get; set; }
        /// <summary>
        /// All three conditions must hold. A probe that is configured and boundary-verified but
        /// points at another endpoint still cannot execute.
        /// </summary>
        public bool CanExecute => IsConfigured && IsTestOnlyBoundaryVerified && IsDocumentedTestEndpoint;
    }

    /// <summary>
    /// Reads the probe currently registered in PrroNativeRuntimeRegistry and compares its endpoint
    /// with the one documented TEST endpoint.
    /// </summary>
    public static class PrroTestReconciliationProbeRegistry
    {
        /// <summary>
        /// The DPS TEST endpoint the schema allows (prro_dps_profile_state pins host and port).
        /// </summary>
        public const string DocumentedTestEndpoint = "cabinet.tax.gov.ua:9443";

        /// <summary>
        /// The endpoint is trimmed and compared without regard to case, so the documented endpoint
        /// in upper case with surrounding spaces still matches, while a different port does not. A
        /// null endpoint is compared as empty, and a missing probe gives false flags and a fixed
        /// message.
        /// </summary>
        public static PrroTestReconciliationProbeRegistrySnapshot GetSnapshot()
        {
            var probe = PrroNativeRuntimeRegistry.ReconciliationProbe;
            return new PrroTestReconciliationProbeRegistrySnapshot
            {
                IsConfigured = probe != null && probe.IsConfigured,
                IsTestOnlyBoundaryVerified = probe != null && probe.IsTestOnlyBoundaryVerified,
                IsDocumentedTestEndpoint = probe != null && string.Equals((probe.EndpointDisplay ?? string.Empty).Trim(), DocumentedTestEndpoint, StringComparison.OrdinalIgnoreCase),
                AdapterId = probe?.AdapterId,
                EndpointDisplay = probe?.EndpointDisplay,
                ConfigurationMessage = probe == null ? "Reconciliation probe не зареєстровано." : probe.ConfigurationMessage
            };
        }
    }

    /// <summary>
    /// Carries the gate result. Reason holds either the first blocking reason or "ready".
    /// </summary>
    public sealed class PrroDpsTestQueryGateAssessment
    {
        public bool CanExecute { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// Gate of the read-only DPS TEST query of a reconciliation case: permission, open case,
    /// a documented TEST probe, and an armed KEP session of the same profile with verified
    /// identity.
    /// </summary>
    public static class PrroDpsTestQueryGate
    {
        /// <summary>
        /// Checks run in a fixed order, and the first failure sets the reason. For example, an open
        /// case for profile 5 with a valid probe but a KEP session armed for profile 7 is blocked
        /// with the other-profile message naming #7. A session with no expiry time never fails the
        /// expiry check, and one expiring exactly now does fail it because of &lt;=.
        /// </summary>
        public static PrroDpsTestQueryGateAssessment Assess(bool canManage, PrroReconciliationCaseRow selected,
            PrroTestReconciliationProbeRegistrySnapshot registry, PrroIitEusignArmSnapshot arm)
        {
            string reason = null;
            // When the registry is missing or not configured, its own configuration message is
            // preferred over the generic text, so the operator sees the probe's explanation.
            if (!canManage) reason = "потрібне право prro.manage.";
            else if (selected == null) reason = "виберіть case.";
            else if (!selected.IsOpen) reason = "case уже закрито.";
            else if (registry == null || !registry.IsConfigured) reason = registry?.ConfigurationMessage ?? "probe не налаштовано.";
            else if (!registry.IsTestOnlyBoundaryVerified) reason = "TEST-only межа probe не підтверджена.";
            else if (!registry.IsDocumentedTestEndpoint) reason = "endpoint probe не є документованим TEST endpoint.";
            else if (arm == null || !arm.IsArmed) reason = "КЕП session не armed.";
            else if (arm.FiscalProfileId != selected.FiscalProfileId) reason = "КЕП armed для іншого ПРРО (#" + arm.FiscalProfileId + ").";
            else if (!arm.IdentityVerified || !arm.LocalSmokeTestPassed) reason = "КЕП identity або sign→verify не пройдено.";
            else if (arm.ExpiresAtUtc.HasValue && arm.ExpiresAtUtc.Value <= DateTime.UtcNow) reason = "КЕП session прострочена.";
            // CanExecute is true only when no check set a reason. Callers display Reason in both
            // cases.
            return new PrroDpsTestQueryGateAssessment { CanExecute = reason == null, Reason = reason ?? "ready" };
        }

        /// <summary>
        /// Builds only the text shown to the operator and runs no query. A null assessment counts
        /// as BLOCKED with an empty reason after the separator.
        /// </summary>
        public static string BuildOperatorConfirmation(PrroReconciliationCaseRow selected, PrroDpsTestQueryGateAssessment assessment)
        {
            if (selected == null) throw new ArgumentNullException(nameof(selected));
            return "Виконати READ-ONLY запит до DPS TEST для case " + selected.CaseDisplay + "?\n\n" +
                   "• lastChk та statusRro для ПРРО #" + selected.FiscalProfileId + ", по одній спробі;\n" +
                   "• очікуваний local number: " + selected.ExpectedLocalNumber + ";\n" +
                   "• sendChk не виконується, fiscal/reconciliation state не змінюється.\n\n" +
                   "Gate: " + (assessment?.CanExecute == true ? "READY" : "BLOCKED · " + assessment?.Reason);
        }
    }

    /// <summary>
    /// Read-only TEST probe of a reconciliation case: asks the registered probe what the tax
    /// service holds (lastChk, statusRro), assesses it against the case and stores the run. It
    /// never changes the case, the job or the chain.
    /// </summary>
    public sealed class PrroTestReconciliationProbeService
    {
        /// <summary>
        /// Copies the registry's flags into the snapshot and appends up to the 300 newest probe
        /// runs of the store by id. Nullable probe observations go through NInt and NBool.
        /// </summary>
        public PrroTestReconciliationProbeSnapshot GetSnapshot(long storeId)
        {
            var registry = PrroTestReconciliationProbeRegistry.GetSnapshot();
            var snapshot = new PrroTestReconciliationProbeSnapshot
            {
                StoreId = storeId,
                IsConfigured = registry.IsConfigured,
                IsTestOnlyBoundaryVerified = registry.IsTestOnlyBoundaryVerified,
                IsDocumentedTestEndpoint = registry.IsDocumentedTestEndpoint,
                AdapterId = registry.AdapterId,
                EndpointDisplay = registry.EndpointDisplay,
                ConfigurationMessage = registry.ConfigurationMessage
            };
            using var db = PrroSchema.Open();
            using var cmd = PrroDb.Command(db, null, @"
SELECT id, case_id, handoff_id, store_id, fiscal_profile_id, environment, probe_kind, adapter_id, endpoint_display, run_state, preview_decision,
       last_chk_status_code, status_rro_status_code, remote_document_found, observed_local_number, observed_xml_sha256, document_identity_verified,
       observed_fiscal_number, observed_previous_xml_sha256, observed_document_type, observed_fiscal_document_number, data_sign_signature_verified,
       chain_proof_verified, open_shift, online, last_signer, evidence_sha256, message, created_at
FROM prro_test_reconciliation_probe_runs WHERE store_id=@store ORDER BY id DESC LIMIT 300;", ("@store", storeId));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                snapshot.Runs.Add(new PrroTestReconciliationProbeRunRow
                {
                    Id = r.GetInt64(0),
                    CaseId = r.GetInt64(1),
                    HandoffId = r.GetInt64(2),
                    StoreId = r.GetInt64(3),
                    FiscalProfileId = r.GetInt64(4),
                    Environment = PrroDb.Str(r, 5),
                    ProbeKind = PrroDb.Str(r, 6),
                    AdapterId = PrroDb.Str(r, 7),
                    EndpointDisplay = PrroDb.Str(r, 8),
                    RunState = PrroDb.Str(r, 9),
                    PreviewDecision = PrroDb.Str(r, 10),
                    LastChkStatusCode = PrroDb.NInt(r, 11),
                    StatusRroStatusCode = PrroDb.NInt(r, 12),
                    RemoteDocumentFound = PrroDb.NBool(r, 13),
                    ObservedLocalNumber = PrroDb.NInt(r, 14),
                    ObservedXmlSha256 = PrroDb.Str(r, 15),
                    DocumentIdentityVerified = PrroDb.Bool(r, 16),
                    ObservedFiscalNumber = PrroDb.Str(r, 17),
                    ObservedPreviousXmlSha256 = PrroDb.Str(r, 18),
                    ObservedDocumentType = PrroDb.Str(r, 19),
                    ObservedFiscalDocumentNumber = PrroDb.Str(r, 20),
                    DataSignSignatureVerified = PrroDb.Bool(r, 21),
                    ChainProofVerified = PrroDb.Bool(r, 22),
                    OpenShift = PrroDb.NBool(r, 23),
                    Online = PrroDb.NBool(r, 24),
                    LastSigner = PrroDb.Str(r, 25),
                    EvidenceSha256 = PrroDb.Str(r, 26),
                    Message = PrroDb.Str(r, 27),
                    CreatedAt = PrroDb.DateOf(r, 28)
                });
            return snapshot;
        }

        /// <summary>
        /// The gate is evaluated again here with fresh registry and KEP snapshots. True is passed
        /// for the permission argument, so only the case, probe and KEP conditions are checked at
        /// this point.
        /// </summary>
        public async Task<PrroTestReconciliationProbeRunRow> RunPreviewAsync(PrroReconciliationCaseRow selected, User user, CancellationToken cancellationToken)
        {
            if (selected == null) throw new ArgumentNullException(nameof(selected));
            if (user == null) throw new ArgumentNullException(nameof(user));
            var gate = PrroDpsTestQueryGate.Assess(true, selected, PrroTestReconciliationProbeRegistry.GetSnapshot(), PrroIitEusignRuntime.GetSnapshot());
            if (!gate.CanExecute) throw new InvalidOperationException("DPS TEST query заблоковано: " + gate.Reason);
            // The probe is read from the registry after the gate passed, and it is used for the
            // request and for any fallback adapter id and endpoint below.
            var probe = PrroNativeRuntimeRegistry.ReconciliationProbe;
            string previousXml;
            // The expected previous XML hash comes from the case's handoff. If that handoff is
            // missing, the hash is null.
            using (var db = PrroSchema.Open())
                previousXml = PrroHandoffStore.Get(db, null, selected.HandoffId)?.PreviousXmlSha256;
            var request = new PrroTestReconciliationProbeRequest
            {
                CaseId = selected.Id,
                HandoffId = selected.HandoffId,
                StoreId = selected.StoreId,
                FiscalProfileId = selected.FiscalProfileId,
                FiscalJobId = selected.FiscalJobId,
                ExpectedLocalNumber = selected.ExpectedLocalNumber,
                SourceRequestSha256 = selected.SourceRequestSha256,
                ExpectedPreviousXmlSha256 = previousXml
            };
            PrroTestReconciliationProbeResult result;
            // An exception from the probe becomes a result with only a message and no lastChk
            // evidence, so Assess classifies the run as Failed rather than letting the error
            // escape.
            try { result = await probe.ProbeAsync(request, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) { result = new PrroTestReconciliationProbeResult { AdapterId = probe.AdapterId, EndpointDisplay = probe.EndpointDisplay, Message = "Probe exception: " + ex.Message }; }
            // A null result is handled the same way as an exception, with a fixed message.
            result = result ?? new PrroTestReconciliationProbeResult { AdapterId = probe.AdapterId, EndpointDisplay = probe.EndpointDisplay, Message = "Probe не повернув результат." };
            // Classification runs before any write, so the stored run state, decision, message and
            // evidence hash all come from this one assessment.
            var assessment = Assess(request, result);

            // Empty evidence objects stand in for missing parts so the parameters below can read
            // properties without null checks. Their status codes and observations stay unset.
            var lastChk = result.LastChk ?? new PrroTestLastChkProbeEvidence();
            var status = result.StatusRro ?? new PrroTestStatusRroProbeEvidence();
            long id;
            using (var db = PrroSchema.Open())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                // Environment and probe kind are fixed literals. remote_document_found is stored
                // as null unless the lastChk call completed, so "not found" is never recorded from
                // a call that did not finish.
                id = PrroDb.Insert(db, tx, @"
INSERT INTO prro_test_reconciliation_probe_runs(case_id, handoff_id, store_id, fiscal_profile_id, environment, probe_kind, adapter_id, endpoint_display,
       run_state, preview_decision, last_chk_status_code, status_rro_status_code, remote_document_found, observed_local_number, observed_xml_sha256,
       document_identity_verified, observed_fiscal_number, observed_previous_xml_sha256, observed_document_type, observed_fiscal_document_number,
       data_sign_signature_verified, chain_proof_verified, open_shift, online, last_signer, evidence_sha256, message, created_by_user_id, created_at)
VALUES(@case, @handoff, @store, @profile, 'TEST', 'lastChk+statusRro', @adapter, @endpoint, @state, @decision, @lastChk, @statusRro, @found, @local,
       @xml, @identity, @fn, @previous, @type, @docNumber, @dataSign, @chain, @open, @online, @signer, @evidence, @message, @user, @now);",
                    ("@case", selected.Id), ("@handoff", selected.HandoffId), ("@store", selected.StoreId), ("@profile", selected.FiscalProfileId),
                    ("@adapter", result.AdapterId ?? probe.AdapterId), ("@endpoint", result.EndpointDisplay ?? probe.EndpointDisplay), ("@state", assessment.RunState),
                    ("@decision", assessment.PreviewDecision), ("@lastChk", lastChk.StatusCode), ("@statusRro", status.StatusCode),
                    ("@found", lastChk.CallCompleted ? (object)lastChk.RemoteDocumentFound : null), ("@local", lastChk.ObservedLocalNumber),
                    ("@xml", lastChk.ObservedXmlSha256), ("@identity", lastChk.DocumentIdentityVerified), ("@fn", lastChk.ObservedFiscalNumber),
                    ("@previous", lastChk.ObservedPreviousXmlSha256), ("@type", lastChk.ObservedDocumentType), ("@docNumber", lastChk.ObservedFiscalDocumentNumber),
                    ("@dataSign", lastChk.DataSignSignatureVerified), ("@chain", lastChk.ChainProofVerified), ("@open", status.OpenShift), ("@online", status.Online),
                    ("@signer", status.LastSigner), ("@evidence", assessment.EvidenceSha256), ("@message", assessment.Message), ("@user", user.Id), ("@now", PrroDb.Now()));
                // The reconciliation event only records the preview, its proof kind and its
                // evidence hash. Nothing in this transaction updates the case, the job or the
                // chain.
                PrroDb.Execute(db, tx, @"
INSERT INTO prro_native_reconciliation_events(case_id, event_type, actor_user_id, proof_kind, evidence_sha256, details, created_at)
VALUES(@case, 'TestProbePreview', @user, @proof, @evidence, @details, @now);",
                    ("@case", selected.Id), ("@user", user.Id), ("@proof", assessment.ReconciliationEvidence?.ProofKind), ("@evidence", assessment.EvidenceSha256),
                    ("@details", "Preview " + assessment.PreviewDecision + "; no state change."), ("@now", PrroDb.Now()));
                tx.Commit();
            }
            // The stored run is returned through the same mapping as the snapshot, so callers see
            // exactly what was persisted.
            return GetSnapshot(selected.StoreId).Runs.First(x => x.Id == id);
        }

        /// <summary>
        /// A remote document counts as the case's receipt only when the signature of the answer,
        /// its identity (fiscal number, local number) and its chain link are all verified; a
        /// proven absence needs a completed call that found the previous document instead.
        /// </summary>
        internal static PrroTestReconciliationProbeAssessment Assess(PrroTestReconciliationProbeRequest request, PrroTestReconciliationProbeResult result)
        {
            // A completed lastChk call can prove either side. A found, signed, identity-checked,
            // chain-verified document at the expected local number proves acceptance. A signed,
            // chain-verified last document at the expected number minus one, whose XML hash equals
            // the handoff's previous hash, proves the receipt was not saved. For example, with
            // expected 42, observing 42 fully verified gives ConfirmedAccepted; observing 41 with
            // the matching previous hash gives ConfirmedNotSaved; observing 40 gives NeedsReview.
            var lastChk = result.LastChk;
            var assessment = new PrroTestReconciliationProbeAssessment();
            // No evidence at all, or a call that did not complete, produces a Failed run. Its
            // message prefers the call's own error, then the result message, then a fixed text.
            if (lastChk == null || !lastChk.CallCompleted)
            {
                assessment.RunState = PrroTestReconciliationProbeStates.Failed;
                assessment.PreviewDecision = PrroReconciliationDecisions.NeedsReview;
                assessment.Message = lastChk?.ErrorMessage ?? result.Message ?? "lastChk не виконано.";
            }
            else if (lastChk.RemoteDocumentFound && lastChk.DataSignSignatureVerified && lastChk.DocumentIdentityVerified && lastChk.ChainProofVerified
                     && lastChk.ObservedLocalNumber == request.ExpectedLocalNumber)
            {
                assessment.RunState = PrroTestReconciliationProbeStates.PreviewReady;
                assessment.PreviewDecision = PrroReconciliationDecisions.ConfirmedAccepted;
                assessment.Message = "ДПС TEST містить документ з очікуваним local number і валідним ланцюгом.";
                assessment.ReconciliationEvidence = new PrroReconciliationEvidence
                {
                    ProofKind = "LastChkMatch",
                    RemoteDocumentFound = true,
                    ChainProofVerified = true,
                    ObservedLocalNumber = lastChk.ObservedLocalNumber,
                    ObservedXmlSha256 = lastChk.ObservedXmlSha256,
                    DpsId = lastChk.DpsId,
                    Message = assessment.Message
                };
            }
            else if (lastChk.DataSignSignatureVerified && lastChk.ChainProofVerified && lastChk.ObservedLocalNumber.HasValue
                     && lastChk.ObservedLocalNumber.Value == request.ExpectedLocalNumber - 1
                     && string.Equals(lastChk.ObservedXmlSha256, request.ExpectedPreviousXmlSha256, StringComparison.OrdinalIgnoreCase))
            {
                assessment.RunState = PrroTestReconciliationProbeStates.PreviewReady;
                assessment.PreviewDecision = PrroReconciliationDecisions.ConfirmedNotSaved;
                assessment.Message = "Останній документ ДПС TEST — попередній у ланцюгу; очікуваний документ не збережено.";
                assessment.ReconciliationEvidence = new PrroReconciliationEvidence
                {
                    ProofKind = "LastChkIsPrevious",
                    RemoteDocumentFound = false,
                    NoSaveProofVerified = true,
                    ChainProofVerified = true,
                    ObservedLocalNumber = lastChk.ObservedLocalNumber,
                    ObservedXmlSha256 = lastChk.ObservedXmlSha256,
                    DpsId = lastChk.DpsId,
                    Message = assessment.Message
                };
            }
            else
            {
                // Everything else, such as a number two behind or a verified document whose hash
                // differs, proves neither outcome.
                assessment.RunState = PrroTestReconciliationProbeStates.NeedsReview;
                assessment.PreviewDecision = PrroReconciliationDecisions.NeedsReview;
                assessment.Message = "Відповідь ДПС TEST не доводить ні збереження, ні відсутність документа.";
            }
            var inv = CultureInfo.InvariantCulture;
            // The evidence hash is taken over a fixed text with the fields in a fixed order. Null
            // values become empty strings and the two proof flags become "1" or "0". Open shift,
            // online and last signer are not part of it, so runs that differ only in those fields
            // share the same hash.
            assessment.EvidenceSha256 = PrroDb.Sha256Hex("probe=v1\ncase=" + request.CaseId.ToString(inv) + "\nexpected=" + request.ExpectedLocalNumber.ToString(inv) +
                "\nlastchk=" + (lastChk?.StatusCode?.ToString(inv) ?? string.Empty) + "|" + (lastChk?.ObservedLocalNumber?.ToString(inv) ?? string.Empty) + "|" +
                lastChk?.ObservedXmlSha256 + "|" + lastChk?.ObservedPreviousXmlSha256 + "|" + (lastChk?.DataSignSignatureVerified == true ? "1" : "0") + "|" +
                (lastChk?.ChainProofVerified == true ? "1" : "0") + "\nstatus=" + (result.StatusRro?.StatusCode?.ToString(inv) ?? string.Empty) +
                "\ndecision=" + assessment.PreviewDecision + "\n");
            return assessment;
        }
    }
}
