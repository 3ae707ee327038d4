/*
 * Builds a per-store list of stuck or unfinished PRRO work and runs the single local action
 * attached to each entry. Build reads fiscal jobs, payload preparation runs, service jobs,
 * acquiring jobs, open sagas and shift states in that order. For each entry it sets a severity, a
 * message and a SafeAction, which is None whenever transport may already have started.
 * ExecuteSafeAction calls Build again before acting and refuses if the entry is gone or its action
 * changed. Every outcome, including refusals, goes through Audit, which never throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Recovery center of Native PRRO: every unfinished or stuck item with the one local action
    /// that is proven safe for it. Anything whose outcome at the tax service or bank is unknown
    /// (sending, needs review) gets no action: it needs reconciliation, never a blind retry.
    /// </summary>
    public sealed class PrroRecoveryService
    {
        /// <summary>
        /// Opens its own connection and passes no transaction, so every read runs outside a write
        /// transaction.
        /// </summary>
        public PrroRecoverySnapshot GetSnapshot(long storeId)
        {
            using var db = PrroSchema.Open();
            return Build(db, null, storeId);
        }

        /// <summary>
        /// Takes an existing connection and optional transaction so other code can build the list
        /// inside its own transaction. Entries only ever accumulate in snapshot.Items, and nothing
        /// is written to the database.
        /// </summary>
        internal static PrroRecoverySnapshot Build(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            var snapshot = new PrroRecoverySnapshot { StoreId = storeId };
            var items = snapshot.Items;

            // Ordering by job id keeps fiscal entries in the same order across calls. Only
            // unfinished jobs are asked for.
            foreach (var row in PrroFiscalJobStore.ListForStore(db, tx, storeId, unfinishedOnly: true).OrderBy(x => x.Job.Id))
            {
                var job = row.Job;
                var payload = PrroFiscalPayloadPreparationService.LoadSnapshot(db, tx, job.Id);
                // Counts as frozen only when a payload row exists and its status is exactly
                // Frozen. A missing payload counts as not frozen.
                var frozen = payload != null && payload.Status == PrroFiscalPayloadStatuses.Frozen;
                // Null when no saga_jobs row links this fiscal job to a saga.
                var sagaId = SagaOf(db, tx, PrroPaymentFiscalSagaJobKinds.Fiscal, job.Id);
                var item = new PrroRecoveryItem
                {
                    ItemKind = PrroRecoveryItemKinds.FiscalJob,
                    ItemId = job.Id,
                    StoreId = storeId,
                    FiscalProfileId = job.FiscalProfileId,
                    FiscalProfileName = row.FiscalProfileName,
                    LegalEntityName = row.LegalEntityName,
                    OperationType = job.OperationType,
                    SourceDocumentId = row.SourceDocumentId,
                    SagaId = sagaId,
                    Status = job.Status,
                    LastError = job.LastError,
                    HasFrozenPayload = frozen,
                    TransportStarted = job.SendStartedAt.HasValue || !string.IsNullOrWhiteSpace(job.ExternalRequestId),
                    UpdatedAt = job.UpdatedAt
                };
                switch (job.Status)
                {
                    case PrroJobStatuses.Pending:
                        // A Pending job with a frozen payload is waiting normally, so it gets no
                        // entry. Continue skips the Add below.
                        if (frozen) continue;
                        item.Severity = PrroRecoverySeverities.Warning;
                        item.SafeAction = PrroRecoveryActions.PreparePayload;
                        // Names the missing payload when there is none. Otherwise it shows the
                        // payload's LastError, or its status when LastError is null.
                        item.Message = payload == null ? "Payload ще не підготовлено." : "Payload не заморожено: " + (payload.LastError ?? payload.Status) + ".";
                        break;
                    case PrroJobStatuses.Preparing:
                        item.Severity = PrroRecoverySeverities.Attention;
                        // Preparing is requeued only if transport has not started. Otherwise the
                        // job is reported as uncertain with no action.
                        if (item.TransportStarted)
                        {
                            item.Severity = PrroRecoverySeverities.Uncertain;
                            item.SafeAction = PrroRecoveryActions.None;
                            item.Message = "Підготовку перервано після початку передачі; потрібна звірка з ДПС.";
                        }
                        else
                        {
                            item.SafeAction = PrroRecoveryActions.RequeueFiscalPreSend;
                            item.Message = "Підготовку перервано до передачі; документ можна безпечно повернути в Pending.";
                        }
                        break;
                    case PrroJobStatuses.Sending:
                        item.Severity = PrroRecoverySeverities.Uncertain;
                        item.SafeAction = PrroRecoveryActions.None;
                        // Forced to true for Sending even when neither timestamp nor request id
                        // was stored.
                        item.TransportStarted = true;
                        item.Message = "Передачу розпочато, відповідь невідома. Повтор заборонений до звірки (lastChk).";
                        break;
                    case PrroJobStatuses.NeedsReview:
                        item.Severity = PrroRecoverySeverities.Uncertain;
                        item.SafeAction = PrroRecoveryActions.None;
                        item.Message = "Результат фіскалізації невизначений; потрібна звірка з ДПС.";
                        break;
                    // Covers every remaining unfinished status, such as an error state, with no
                    // automatic action.
                    default:
                        item.Severity = PrroRecoverySeverities.Attention;
                        item.SafeAction = PrroRecoveryActions.None;
                        item.Message = "Фіскалізація завершилась помилкою; потрібне рішення оператора.";
                        break;
                }
                items.Add(item);
            }

            // Lists payload-preparation runs that are Blocked or NeedsReview and belong to sagas
            // that are not completed.
            using (var cmd = PrroDb.Command(db, tx, @"
SELECT r.saga_id, r.operation_type, r.source_document_id, r.status, r.last_error, r.updated_at
FROM prro_fiscal_preparation_runs r JOIN prro_payment_fiscal_sagas s ON s.id=r.saga_id
WHERE r.store_id=@store AND s.completed_at IS NULL AND r.status IN ('Blocked','NeedsReview');", ("@store", storeId)))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    items.Add(new PrroRecoveryItem
                    {
                        ItemKind = PrroRecoveryItemKinds.PayloadPreparation,
                        ItemId = r.GetInt64(0),
                        SagaId = r.GetInt64(0),
                        StoreId = storeId,
                        OperationType = PrroDb.Str(r, 1),
                        SourceDocumentId = PrroDb.Long(r, 2),
                        Status = PrroDb.Str(r, 3),
                        LastError = PrroDb.Str(r, 4),
                        UpdatedAt = PrroDb.DateOf(r, 5),
                        Severity = PrroRecoverySeverities.Warning,
                        SafeAction = PrroRecoveryActions.PreparePayload,
                        Message = "Підготовка payload saga не завершена; після виправлення даних її можна повторити."
                    });

            foreach (var job in PrroNativeState.GetServiceJobs(db, tx, storeId, activeOnly: true))
            {
                // Profile may be null, so the name fields fall back to null through the ?.
                // operator.
                var profile = FiscalRoutingRepository.GetProfile(db, tx, job.FiscalProfileId);
                var item = new PrroRecoveryItem
                {
                    ItemKind = PrroRecoveryItemKinds.ServiceJob,
                    ItemId = job.Id,
                    StoreId = storeId,
                    FiscalProfileId = job.FiscalProfileId,
                    FiscalProfileName = profile?.Name,
                    LegalEntityName = profile?.LegalEntityName,
                    OperationType = job.OperationType,
                    Status = job.Status,
                    LastError = job.LastError,
                    TransportStarted = job.SendStartedAt.HasValue,
                    UpdatedAt = job.UpdatedAt
                };
                // The item is built but dropped: Pending service jobs are queued normally and get
                // no entry.
                if (job.Status == PrroNativeServiceJobStatuses.Pending) continue;
                // Only Preparing with no send timestamp can be requeued. Unlike fiscal jobs, no
                // external request id is checked here.
                if (job.Status == PrroNativeServiceJobStatuses.Preparing && !job.SendStartedAt.HasValue)
                {
                    item.Severity = PrroRecoverySeverities.Attention;
                    item.SafeAction = PrroRecoveryActions.RequeueServicePreSend;
                    item.Message = "Service job перервано до передачі; можна повернути в Pending.";
                }
                else if (job.Status == PrroNativeServiceJobStatuses.Error)
                {
                    item.Severity = PrroRecoverySeverities.Attention;
                    item.SafeAction = PrroRecoveryActions.None;
                    item.Message = "Service job завершився помилкою.";
                }
                else
                {
                    item.Severity = PrroRecoverySeverities.Uncertain;
                    item.SafeAction = PrroRecoveryActions.None;
                    item.Message = "Результат service job невідомий; потрібна звірка стану зміни.";
                }
                items.Add(item);
            }

            // The text is a WHERE fragment with a trailing ORDER BY that GetJobsWhere appends to
            // its own query.
            foreach (var job in PrroAcquiringOrchestrationService.GetJobsWhere(db, tx,
                "a.store_id=@store AND a.status IN ('Preparing','Sending','Error','NeedsReview') ORDER BY a.id", ("@store", storeId)))
            {
                // For example, Sending gives Uncertain with TransportStarted true, while Error
                // gives Attention with TransportStarted false. Both get action None.
                var uncertain = job.Status == PrroAcquiringJobStatuses.Sending || job.Status == PrroAcquiringJobStatuses.NeedsReview;
                items.Add(new PrroRecoveryItem
                {
                    ItemKind = PrroRecoveryItemKinds.AcquiringJob,
                    ItemId = job.Id,
                    StoreId = storeId,
                    FiscalProfileId = job.FiscalProfileId,
                    FiscalProfileName = job.FiscalProfileName,
                    LegalEntityName = job.LegalEntityName,
                    OperationType = job.OperationType,
                    SourceDocumentId = job.SaleId ?? job.ReturnId,
                    SagaId = SagaOf(db, tx, PrroPaymentFiscalSagaJobKinds.Acquiring, job.Id),
                    Status = job.Status,
                    LastError = job.LastError,
                    TransportStarted = uncertain,
                    UpdatedAt = job.UpdatedAt,
                    Severity = uncertain ? PrroRecoverySeverities.Uncertain : PrroRecoverySeverities.Attention,
                    SafeAction = PrroRecoveryActions.None,
                    Message = uncertain
                        ? "Результат у банку невідомий; звірка в Acquiring Recovery."
                        : "Acquiring job потребує рішення в Acquiring Recovery."
                });
            }

            // Lists every open saga for the store, meaning completed_at is null.
            using (var cmd = PrroDb.Command(db, tx, "SELECT id FROM prro_payment_fiscal_sagas WHERE store_id=@store AND completed_at IS NULL ORDER BY id;", ("@store", storeId)))
            {
                var ids = new List<long>();
                // The ids are collected first so this reader is disposed before LoadSnapshot and
                // the count query use the same connection.
                using (var r = cmd.ExecuteReader()) while (r.Read()) ids.Add(r.GetInt64(0));
                foreach (var id in ids)
                {
                    var saga = PrroPaymentFiscalSagaService.LoadSnapshot(db, tx, id);
                    // Recomputes the status the saga should have from its linked jobs, so it can
                    // be compared with the stored status.
                    var decision = PrroPaymentFiscalSagaPolicy.Decide(saga.Saga.OperationType, saga.PrimaryAcquiring, saga.Fiscal, saga.Refund, saga.Compensation);
                    // Skipped when the stored status already matches and the policy asks neither
                    // to enqueue fiscal work nor to release the refund gate.
                    if (string.Equals(decision.Status, saga.Saga.Status, StringComparison.Ordinal) && !decision.EnqueueFiscal && !decision.ReleaseRefundGate) continue;
                    // Also skipped when the only pending step is releasing the refund gate but no
                    // RefundPayment acquiring job is still held at AwaitFiscal. For example, a
                    // count of 0 means nothing is left to release.
                    if (decision.ReleaseRefundGate && string.Equals(decision.Status, saga.Saga.Status, StringComparison.Ordinal)
                        && PrroDb.ScalarLong(db, tx, @"SELECT COUNT(*) FROM prro_acquiring_jobs WHERE execution_gate='AwaitFiscal' AND id IN
                           (SELECT job_id FROM prro_payment_fiscal_saga_jobs WHERE saga_id=@id AND role='RefundPayment');", ("@id", id)) == 0) continue;
                    items.Add(new PrroRecoveryItem
                    {
                        ItemKind = PrroRecoveryItemKinds.Saga,
                        ItemId = id,
                        SagaId = id,
                        StoreId = storeId,
                        OperationType = saga.Saga.OperationType,
                        SourceDocumentId = saga.Saga.SourceDocumentId,
                        Status = saga.Saga.Status,
                        LastError = saga.Saga.LastError,
                        UpdatedAt = saga.Saga.UpdatedAt,
                        Severity = PrroRecoverySeverities.Warning,
                        SafeAction = PrroRecoveryActions.AdvanceSaga,
                        Message = "Стан saga відстає від стану jobs (" + saga.Saga.StatusDisplay + " → " + decision.Status + ")."
                    });
                }
            }

            // Loads one work record per fiscal profile, combining shift, profile and current
            // service job.
            foreach (var work in PrroNativeState.Load(db, tx, storeId))
            {
                var status = work.Shift.Status;
                // Only the transitional shift states Opening and Closing, and NeedsReview, produce
                // an entry.
                if (status != PrroNativeShiftStatuses.Opening && status != PrroNativeShiftStatuses.Closing && status != PrroNativeShiftStatuses.NeedsReview) continue;
                // In flight means the shift's service job is Sending or NeedsReview, so the tax
                // service may already have received it.
                var inFlight = work.ServiceJob != null && (work.ServiceJob.Status == PrroNativeServiceJobStatuses.Sending || work.ServiceJob.Status == PrroNativeServiceJobStatuses.NeedsReview);
                // For example, Closing with a Preparing service job gets NormalizeLocalStates.
                // Closing with a Sending job, or any NeedsReview shift, gets no action.
                var safe = status != PrroNativeShiftStatuses.NeedsReview && !inFlight;
                items.Add(new PrroRecoveryItem
                {
                    ItemKind = PrroRecoveryItemKinds.Shift,
                    ItemId = work.Profile.Id,
                    StoreId = storeId,
                    FiscalProfileId = work.Profile.Id,
                    FiscalProfileName = work.Profile.Name,
                    LegalEntityName = work.Profile.LegalEntityName,
                    Status = status,
                    LastError = work.Shift.LastError,
                    UpdatedAt = work.Shift.UpdatedAt,
                    TransportStarted = inFlight,
                    Severity = safe ? PrroRecoverySeverities.Warning : PrroRecoverySeverities.Uncertain,
                    SafeAction = safe ? PrroRecoveryActions.NormalizeLocalStates : PrroRecoveryActions.None,
                    Message = safe
                        ? "Перехід зміни перервано до передачі; локальний стан можна повернути."
                        : "Стан зміни невідомий; потрібна звірка (statusRro)."
                });
            }
            return snapshot;
        }

        /// <summary>
        /// Finds the saga a job belongs to through prro_payment_fiscal_saga_jobs, keyed by job kind
        /// and job id.
        /// </summary>
        private static long? SagaOf(SqliteConnection db, SqliteTransaction tx, string kind, long jobId)
        {
            var value = PrroDb.Scalar(db, tx, "SELECT saga_id FROM prro_payment_fiscal_saga_jobs WHERE job_kind=@kind AND job_id=@id;", ("@kind", kind), ("@id", jobId));
            // Scalar returns an object, so a found value is converted. A missing row becomes null.
            return value == null ? (long?)null : Convert.ToInt64(value);
        }

        /// <summary>
        /// Runs the safe action of an item after checking, against the current state, that the
        /// item still qualifies for it. The action and its result are written to the audit log.
        /// </summary>
        public PrroRecoveryActionResult ExecuteSafeAction(long storeId, PrroRecoveryItem item, long userId)
        {
            // A null item is rejected outright. Every other failed precondition is returned as an
            // audited result with Changed false.
            if (item == null) throw new ArgumentNullException(nameof(item));
            PrroRecoveryItem current;
            using (var db = PrroSchema.Open())
                current = Build(db, null, storeId).Items.FirstOrDefault(x => x.ItemKind == item.ItemKind && x.ItemId == item.ItemId);
            if (current == null)
                return Audit(userId, item, new PrroRecoveryActionResult { Changed = false, Message = "Стан уже змінився: елемент більше не потребує дії." });
            // Refuses when CanMutate is false for the current entry, or when its SafeAction no
            // longer equals the one the caller saw.
            if (!current.CanMutate || !string.Equals(current.SafeAction, item.SafeAction, StringComparison.Ordinal))
                return Audit(userId, item, new PrroRecoveryActionResult { Changed = false, Message = "Безпечна дія для поточного стану недоступна: " + current.ActionDisplay + "." });

            PrroRecoveryActionResult result;
            switch (current.SafeAction)
            {
                // Two kinds share this action. A PayloadPreparation entry reprepares its saga by
                // saga id. A FiscalJob entry reprepares and freezes the job's payload.
                case PrroRecoveryActions.PreparePayload:
                    if (current.ItemKind == PrroRecoveryItemKinds.PayloadPreparation)
                    {
                        var batch = new PrroFiscalPostCommitPreparationService().PrepareSaga(current.ItemId);
                        // Changed is reported as true whatever PrepareSaga did. Its own message
                        // carries the outcome.
                        result = new PrroRecoveryActionResult { Changed = true, Message = batch.Message };
                    }
                    else
                    {
                        using var db = PrroSchema.Open();
                        using var tx = Database.BeginWriteTransaction(db);
                        // Runs in its own write transaction, committed only after Prepare returns.
                        // An exception skips the commit.
                        var prepared = PrroFiscalPayloadPreparationService.Prepare(db, tx, current.ItemId, freeze: true);
                        tx.Commit();
                        result = new PrroRecoveryActionResult { Changed = true, Message = prepared.Message };
                    }
                    break;
                case PrroRecoveryActions.RequeueFiscalPreSend:
                    using (var db = PrroSchema.Open())
                    using (var tx = Database.BeginWriteTransaction(db))
                    {
                        // Checks inside the write transaction that no send timestamp or external
                        // request id has appeared since the list was built. Because of &&,
                        // Transition is only tried when that count is above zero.
                        var changed = PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM prro_fiscal_jobs WHERE id=@id AND send_started_at IS NULL AND external_request_id IS NULL;", ("@id", current.ItemId)) > 0
                            && PrroFiscalJobStore.Transition(db, tx, current.ItemId, new[] { PrroJobStatuses.Preparing }, PrroJobStatuses.Pending, "Recovery: Preparing returned to Pending by user #" + userId);
                        // The commit runs even when nothing changed.
                        tx.Commit();
                        result = new PrroRecoveryActionResult { Changed = changed, Message = changed ? "Fiscal job #" + current.ItemId + " повернуто в Pending." : "Job уже не в безпечному стані Preparing." };
                    }
                    break;
                case PrroRecoveryActions.RequeueServicePreSend:
                    using (var db = PrroSchema.Open())
                    using (var tx = Database.BeginWriteTransaction(db))
                    {
                        var job = PrroNativeState.GetServiceJob(db, tx, current.ItemId);
                        // Same guard as the fiscal case: a missing job or a send timestamp stops
                        // the change before TransitionService runs.
                        var changed = job != null && !job.SendStartedAt.HasValue
                            && PrroNativeState.TransitionService(db, tx, job.Id, PrroNativeServiceJobStatuses.Preparing, PrroNativeServiceJobStatuses.Pending, "Recovery: Preparing returned to Pending by user #" + userId);
                        tx.Commit();
                        result = new PrroRecoveryActionResult { Changed = changed, Message = changed ? "Service job #" + current.ItemId + " повернуто в Pending." : "Service job уже не в безпечному стані." };
                    }
                    break;
                case PrroRecoveryActions.NormalizeLocalStates:
                    // Normalises the whole store, not just this entry, and audits on its own. The
                    // result is then audited again below with the current entry.
                    result = NormalizeLocalStates(storeId, userId);
                    break;
                case PrroRecoveryActions.AdvanceSaga:
                    var snapshot = new PrroPaymentFiscalSagaService().Advance(current.ItemId);
                    // Reported as changed whatever status Advance produced. The message shows the
                    // resulting status.
                    result = new PrroRecoveryActionResult { Changed = true, Message = "Saga #" + current.ItemId + " → " + snapshot.Saga.StatusDisplay + "." };
                    break;
                // Reached for None and any unrecognised action.
                default:
                    result = new PrroRecoveryActionResult { Changed = false, Message = "Для цього стану доступна лише ручна звірка." };
                    break;
            }
            // Audits the freshly built entry, not the caller's copy.
            return Audit(userId, current, result);
        }

        /// <summary>
        /// Local-only normalisation for a store: jobs and service jobs interrupted before sending
        /// go back to Pending, shift transitions without an in-flight job go back to the state they
        /// started from, expired leases are removed and open sagas are recomputed.
        /// </summary>
        public PrroRecoveryActionResult NormalizeLocalStates(long storeId, long userId)
        {
            // Counts of changes per category. Only shifts needs a starting value before the loop.
            int fiscal, service, shifts = 0, leases;
            using (var db = PrroSchema.Open())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                // Captured once so the service-job update and the lease deletion use the same
                // instant.
                var now = PrroDb.Now();
                fiscal = 0;
                // Uses the same pre-send test as Build: Preparing, no send timestamp and no
                // external request id.
                foreach (var row in PrroFiscalJobStore.ListForStore(db, tx, storeId, unfinishedOnly: true)
                    .Where(x => x.Job.Status == PrroJobStatuses.Preparing && !x.Job.SendStartedAt.HasValue && string.IsNullOrWhiteSpace(x.Job.ExternalRequestId)))
                {
                    if (PrroFiscalJobStore.Transition(db, tx, row.Job.Id, new[] { PrroJobStatuses.Preparing }, PrroJobStatuses.Pending, "Local normalisation by user #" + userId)) fiscal++;
                }
                // Service jobs are reset in one UPDATE. The value returned by Execute is used as
                // their count.
                service = PrroDb.Execute(db, tx, @"
UPDATE prro_native_service_jobs SET status='Pending', preparing_at=NULL, last_transition_note=@note, updated_at=@now
WHERE store_id=@store AND status='Preparing' AND send_started_at IS NULL;", ("@note", "Local normalisation by user #" + userId), ("@now", now), ("@store", storeId));
                foreach (var work in PrroNativeState.Load(db, tx, storeId))
                {
                    var inFlight = work.ServiceJob != null && (work.ServiceJob.Status == PrroNativeServiceJobStatuses.Sending || work.ServiceJob.Status == PrroNativeServiceJobStatuses.NeedsReview);
                    // A shift whose service job is Sending or NeedsReview is left untouched.
                    if (inFlight) continue;
                    // Opening goes back to Closed and Closing goes back to Open. NeedsReview and
                    // other shift states fall through with no change.
                    if (work.Shift.Status == PrroNativeShiftStatuses.Opening)
                    {
                        PrroNativeState.SetShift(db, tx, storeId, work.Profile.Id, PrroNativeShiftStatuses.Closed, null, "Opening interrupted before sending; returned to Closed.");
                        shifts++;
                    }
                    else if (work.Shift.Status == PrroNativeShiftStatuses.Closing)
                    {
                        PrroNativeState.SetShift(db, tx, storeId, work.Profile.Id, PrroNativeShiftStatuses.Open, null, "Closing interrupted before sending; returned to Open.");
                        shifts++;
                    }
                }
                // Removes only leases that have expired by now and belong to this store's fiscal
                // profiles.
                leases = PrroDb.Execute(db, tx, @"
DELETE FROM prro_native_profile_leases WHERE expires_at<=@now AND fiscal_profile_id IN (SELECT id FROM fiscal_profiles WHERE store_id=@store);",
                    ("@now", now), ("@store", storeId));
                tx.Commit();
            }
            // Runs after the commit, outside the transaction. RefreshOpenSagas takes no store id.
            var sagas = new PrroPaymentFiscalSagaService().RefreshOpenSagas();
            var result = new PrroRecoveryActionResult
            {
                Changed = fiscal + service + shifts + leases > 0,
                Message = "Локальний recovery: fiscal Preparing→Pending " + fiscal + ", service Preparing→Pending " + service +
                          ", зміни " + shifts + ", leases " + leases + ", saga перераховано " + sagas.Refreshed + "."
            };
            // Audited as a Store entry with the store id as entity id.
            return Audit(userId, new PrroRecoveryItem { ItemKind = "Store", ItemId = storeId, SafeAction = PrroRecoveryActions.NormalizeLocalStates }, result);
        }

        /// <summary>
        /// Returns the result unchanged, so auditing never alters or blocks the outcome reported to
        /// the caller.
        /// </summary>
        private static PrroRecoveryActionResult Audit(long userId, PrroRecoveryItem item, PrroRecoveryActionResult result)
        {
            try
            {
                // Uses a separate connection opened after any recovery transaction has already
                // committed, so a failed audit cannot undo a change.
                using var db = Database.OpenConnection();
                PrroDb.Execute(db, null, @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@user, 'PRRO_RECOVERY_ACTION', @kind, @id, @details, @now);",
                    ("@user", userId > 0 ? (object)userId : null), ("@kind", item.ItemKind), ("@id", item.ItemId),
                    ("@details", item.SafeAction + "; changed=" + (result.Changed ? "1" : "0") + "; " + result.Message), ("@now", PrroDb.Now()));
            }
            catch (Exception ex)
            {
                // Audit errors go to the operational log. Any error from that logging is also
                // swallowed.
                try { DiagnosticsService.WriteOperationalLog("prro-recovery-audit", ex); } catch { }
            }
            return result;
        }
    }
}
