/*
 * Decides which shift and service-job operations each native PRRO profile of a store may take, and
 * records the ones allowed. PrroNativeState.Load gathers per profile the shift row, newest active
 * service job, fiscal queue counts, open sagas, preparation runs, acquiring jobs and lease; the
 * pure functions OpenShiftBlock, XReportBlock, ZReportBlock and DispatchKind turn that into
 * refusal reasons or null. PrepareServiceJob reruns Load and the same rule inside one write
 * transaction before inserting a Pending job. The readiness and day-operations services build
 * their rows from that data; the readiness service also saves settings, recovers interrupted work
 * and runs the in-memory simulator.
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
    /// Everything known locally about one native PRRO profile: shift, queues, active service job,
    /// lease and the saga/preparation/acquiring work that still touches it.
    /// </summary>
    internal sealed class PrroProfileWork
    {
        public FiscalProfile Profile { get; set; }
        public PrroNativeShiftState Shift { get; set; }
        public PrroNativeFiscalQueueCounts Fiscal { get; set; } = new PrroNativeFiscalQueueCounts();
        public PrroNativeServiceJobRecord ServiceJob { get; set; }
        /// <summary>
        /// Pending fiscal jobs of this profile that have no Frozen payload snapshot; the next field
        /// counts those with no Ready check envelope. One job can appear in both counts.
        /// </summary>
        public int PendingWithoutFrozenPayload { get; set; }
        public int PendingWithoutReadyEnvelope { get; set; }
        public int OpenSagas { get; set; }
        public int PreparationWaiting { get; set; }
        public int PreparationBlocked { get; set; }
        public int PreparationNeedsReview { get; set; }
        public int AcquiringAttention { get; set; }
        /// <summary>
        /// Set by Load: true only when a lease row exists and its expiry, converted to UTC, is
        /// later than the moment Load started.
        /// </summary>
        public bool LeaseBusy { get; set; }
        public string LeaseOwner { get; set; }
        public DateTime? LeaseExpiresAt { get; set; }
        /// <summary>
        /// Fiscal.Blocking is the figure that every Z-report check and day row uses as unfinished
        /// fiscal work.
        /// </summary>
        public int Unfinished => Fiscal.Blocking;
    }

    /// <summary>
    /// Shift and service-job rules shared by the readiness, day-operations and recovery screens.
    /// The decision functions are pure, so the simulator runs exactly the rules the screens use.
    /// </summary>
    internal static class PrroNativeState
    {
        /// <summary>
        /// Ordinal comparison: the provider type must match the constant exactly, including case.
        /// </summary>
        public static bool IsNative(FiscalProfile profile) => string.Equals(profile?.ProviderType, FiscalProviderTypes.OutPostPrro, StringComparison.Ordinal);

        /// <summary>
        /// Returns null when opening is allowed, otherwise the reason of the first failed check, so
        /// the order decides the message: a disabled profile without a fiscal number reports only
        /// that it is disabled. Only a Closed shift may open, and NeedsReview gets its own message
        /// ahead of the generic one.
        /// </summary>
        public static string OpenShiftBlock(string shiftStatus, bool hasActiveService, bool operational, bool hasFiscalNumber)
        {
            if (!operational) return "ПРРО вимкнено або суб'єкт неактивний.";
            if (!hasFiscalNumber) return "ПРРО не має фіскального номера.";
            if (hasActiveService) return "Є незавершений service job.";
            if (shiftStatus == PrroNativeShiftStatuses.NeedsReview) return "Стан зміни потребує звірки.";
            if (shiftStatus != PrroNativeShiftStatuses.Closed) return "Зміна не закрита (" + shiftStatus + ").";
            return null;
        }

        /// <summary>
        /// Null means allowed; an X report needs an operational profile, no active service job and
        /// an Open shift.
        /// </summary>
        public static string XReportBlock(string shiftStatus, bool hasActiveService, bool operational)
        {
            if (!operational) return "ПРРО вимкнено або суб'єкт неактивний.";
            if (hasActiveService) return "Є незавершений service job.";
            if (shiftStatus != PrroNativeShiftStatuses.Open) return "X-звіт можливий лише на відкритій зміні.";
            return null;
        }

        /// <summary>
        /// Z first applies every X rule; after that, the order of the counters decides which reason
        /// wins. With unfinishedFiscal 2 and openSagas 1, the result names the 2 unfinished
        /// documents and does not mention the saga.
        /// </summary>
        public static string ZReportBlock(string shiftStatus, bool hasActiveService, bool operational, int unfinishedFiscal, int openSagas, int preparationIssues, int acquiringAttention)
        {
            var x = XReportBlock(shiftStatus, hasActiveService, operational);
            // Only the not-open-shift message contains the X-report term, so the replacement gives
            // it Z wording; the other two X messages pass through unchanged.
            if (x != null) return x.Replace("X-звіт", "Z-звіт");
            if (unfinishedFiscal > 0) return "Є незавершені фіскальні документи (" + unfinishedFiscal + ").";
            if (openSagas > 0) return "Є незавершені payment/fiscal saga (" + openSagas + ").";
            if (preparationIssues > 0) return "Є заблокована підготовка payload (" + preparationIssues + ").";
            if (acquiringAttention > 0) return "Є acquiring jobs, що потребують уваги (" + acquiringAttention + ").";
            return null;
        }

        /// <summary>
        /// With no stored row the result stays Closed, with the profile's identity and null dates,
        /// so a profile that never had a shift reads as closed.
        /// </summary>
        public static PrroNativeShiftState GetShift(SqliteConnection db, SqliteTransaction tx, FiscalProfile profile)
        {
            var shift = new PrroNativeShiftState
            {
                StoreId = profile.StoreId,
                FiscalProfileId = profile.Id,
                FiscalProfileName = profile.Name,
                FiscalNumber = profile.FiscalNumber,
                LegalEntityId = profile.LegalEntityId,
                LegalEntityName = profile.LegalEntityName,
                Status = PrroNativeShiftStatuses.Closed
            };
            // Column order here matches the ordinal reads below.
            using var cmd = PrroDb.Command(db, tx, @"
SELECT status, shift_token, opened_at, last_x_report_at, closed_at, last_error, updated_at FROM prro_native_shift_state WHERE fiscal_profile_id=@id;",
                ("@id", profile.Id));
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                shift.Status = PrroDb.Str(r, 0);
                shift.ShiftToken = PrroDb.Str(r, 1);
                shift.OpenedAt = PrroDb.NDate(r, 2);
                shift.LastXReportAt = PrroDb.NDate(r, 3);
                shift.ClosedAt = PrroDb.NDate(r, 4);
                shift.LastError = PrroDb.Str(r, 5);
                shift.UpdatedAt = PrroDb.DateOf(r, 6);
            }
            return shift;
        }

        /// <summary>
        /// Upsert keyed by fiscal_profile_id. The SQL compares with the literals 'Open' and
        /// 'Closed', so the timestamps react only to those exact status strings.
        /// </summary>
        public static void SetShift(SqliteConnection db, SqliteTransaction tx, long storeId, long profileId, string status, string note, string error = null)
        {
            var now = PrroDb.Now();
            // opened_at is set on insert only for Open, and on update only when the status enters
            // Open from another status, so writing Open twice keeps the first opening time.
            // closed_at is refreshed every time Closed is written. last_error is replaced on every
            // call, so omitting error clears it. shift_token and last_x_report_at are left
            // untouched.
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_native_shift_state(fiscal_profile_id, store_id, status, opened_at, closed_at, last_error, updated_at)
VALUES(@profile, @store, @status, CASE WHEN @status='Open' THEN @now END, CASE WHEN @status='Closed' THEN @now END, @error, @now)
ON CONFLICT(fiscal_profile_id) DO UPDATE SET status=excluded.status,
    opened_at=CASE WHEN excluded.status='Open' AND prro_native_shift_state.status<>'Open' THEN @now ELSE prro_native_shift_state.opened_at END,
    closed_at=CASE WHEN excluded.status='Closed' THEN @now ELSE prro_native_shift_state.closed_at END,
    last_error=@error, updated_at=@now;",
                ("@profile", profileId), ("@store", storeId), ("@status", status), ("@error", error), ("@now", now));
        }

        /// <summary>
        /// The column order is the contract with ReadServiceJob's ordinal reads; adding a column
        /// means changing both.
        /// </summary>
        private const string ServiceSelect = @"
SELECT id, store_id, fiscal_profile_id, operation_type, idempotency_key, status, simulator_only, last_error, last_transition_note,
       created_at, updated_at, preparing_at, send_started_at, completed_at
FROM prro_native_service_jobs";

        /// <summary>
        /// Expects a reader positioned on a row shaped by ServiceSelect; id, store and profile are
        /// read as non-null integers.
        /// </summary>
        public static PrroNativeServiceJobRecord ReadServiceJob(SqliteDataReader r)
        {
            return new PrroNativeServiceJobRecord
            {
                Id = r.GetInt64(0),
                StoreId = r.GetInt64(1),
                FiscalProfileId = r.GetInt64(2),
                OperationType = PrroDb.Str(r, 3),
                IdempotencyKey = PrroDb.Str(r, 4),
                Status = PrroDb.Str(r, 5),
                SimulatorOnly = PrroDb.Bool(r, 6),
                LastError = PrroDb.Str(r, 7),
                LastTransitionNote = PrroDb.Str(r, 8),
                CreatedAt = PrroDb.DateOf(r, 9),
                UpdatedAt = PrroDb.DateOf(r, 10),
                PreparingAt = PrroDb.NDate(r, 11),
                SendStartedAt = PrroDb.NDate(r, 12),
                CompletedAt = PrroDb.NDate(r, 13)
            };
        }

        /// <summary>
        /// Active includes Error and NeedsReview, so a failed job still counts as active and blocks
        /// new service jobs for the profile until it leaves those states. When several are active,
        /// the highest id wins.
        /// </summary>
        public static PrroNativeServiceJobRecord GetActiveServiceJob(SqliteConnection db, SqliteTransaction tx, long profileId)
        {
            using var cmd = PrroDb.Command(db, tx, ServiceSelect + @"
WHERE fiscal_profile_id=@profile AND status IN ('Pending','Preparing','Sending','Error','NeedsReview') ORDER BY id DESC LIMIT 1;", ("@profile", profileId));
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadServiceJob(r) : null;
        }

        public static List<PrroNativeServiceJobRecord> GetServiceJobs(SqliteConnection db, SqliteTransaction tx, long storeId, bool activeOnly)
        {
            var result = new List<PrroNativeServiceJobRecord>();
            // activeOnly false binds as 0 and disables the status filter; rows come oldest first
            // by id.
            using var cmd = PrroDb.Command(db, tx, ServiceSelect + @"
WHERE store_id=@store AND (@active=0 OR status IN ('Pending','Preparing','Sending','Error','NeedsReview')) ORDER BY id;", ("@store", storeId), ("@active", activeOnly));
            using var r = cmd.ExecuteReader();
            while (r.Read()) result.Add(ReadServiceJob(r));
            return result;
        }

        public static PrroNativeServiceJobRecord GetServiceJob(SqliteConnection db, SqliteTransaction tx, long id)
        {
            using var cmd = PrroDb.Command(db, tx, ServiceSelect + " WHERE id=@id;", ("@id", id));
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadServiceJob(r) : null;
        }

        /// <summary>
        /// Compare-and-set: the UPDATE matches only while the row still has status from. It returns
        /// false for an unknown id or for a job another caller already moved, so two callers cannot
        /// both make the same transition.
        /// </summary>
        public static bool TransitionService(SqliteConnection db, SqliteTransaction tx, long id, string from, string to, string note, string error = null)
        {
            var now = PrroDb.Now();
            // An explicit error is always kept; without one, last_error is cleared on Pending or
            // Done and kept otherwise. preparing_at is stamped on Preparing and cleared on
            // Pending. send_started_at is stamped on Sending and never cleared, which is what
            // Recover uses to spot a job that may have been sent. completed_at is stamped on Done
            // or Cancelled.
            return PrroDb.Execute(db, tx, @"
UPDATE prro_native_service_jobs SET status=@to, last_transition_note=@note, last_error=COALESCE(@error, CASE WHEN @to IN ('Pending','Done') THEN NULL ELSE last_error END),
       updated_at=@now,
       preparing_at=CASE WHEN @to='Preparing' THEN @now WHEN @to='Pending' THEN NULL ELSE preparing_at END,
       send_started_at=CASE WHEN @to='Sending' THEN @now ELSE send_started_at END,
       completed_at=CASE WHEN @to IN ('Done','Cancelled') THEN @now ELSE completed_at END
WHERE id=@id AND status=@from;", ("@to", to), ("@note", note), ("@error", error), ("@now", now), ("@id", id), ("@from", from)) > 0;
        }

        /// <summary>
        /// Loads the local work of every native profile of a store.
        /// </summary>
        public static List<PrroProfileWork> Load(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            var result = new List<PrroProfileWork>();
            // One UTC reference serves all lease checks in this load; stored expiries are
            // converted to UTC before the comparison.
            var now = DateTime.UtcNow;
            // Each native profile is read with its own set of queries; non-native profiles of the
            // store are skipped.
            foreach (var profile in FiscalRoutingRepository.GetProfiles(db, tx, storeId).Where(IsNative))
            {
                var work = new PrroProfileWork { Profile = profile, Shift = GetShift(db, tx, profile), ServiceJob = GetActiveServiceJob(db, tx, profile.Id) };
                // One row per status; statuses outside the seven listed cases are ignored, and
                // their counters stay at zero.
                using (var cmd = PrroDb.Command(db, tx, "SELECT status, COUNT(*) FROM prro_fiscal_jobs WHERE fiscal_profile_id=@id GROUP BY status;", ("@id", profile.Id)))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var count = r.GetInt32(1);
                        switch (PrroDb.Str(r, 0))
                        {
                            case PrroJobStatuses.Pending: work.Fiscal.Pending = count; break;
                            case PrroJobStatuses.Preparing: work.Fiscal.Preparing = count; break;
                            case PrroJobStatuses.Sending: work.Fiscal.Sending = count; break;
                            case PrroJobStatuses.Done: work.Fiscal.Done = count; break;
                            case PrroJobStatuses.Error: work.Fiscal.Error = count; break;
                            case PrroJobStatuses.NeedsReview: work.Fiscal.NeedsReview = count; break;
                            case PrroJobStatuses.Cancelled: work.Fiscal.Cancelled = count; break;
                        }
                    }
                work.PendingWithoutFrozenPayload = (int)PrroDb.ScalarLong(db, tx, @"
SELECT COUNT(*) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=@id AND j.status='Pending'
  AND NOT EXISTS(SELECT 1 FROM prro_fiscal_payload_snapshots s WHERE s.fiscal_job_id=j.id AND s.status='Frozen');", ("@id", profile.Id));
                work.PendingWithoutReadyEnvelope = (int)PrroDb.ScalarLong(db, tx, @"
SELECT COUNT(*) FROM prro_fiscal_jobs j WHERE j.fiscal_profile_id=@id AND j.status='Pending'
  AND NOT EXISTS(SELECT 1 FROM prro_check_envelopes e WHERE e.fiscal_job_id=j.id AND e.state='Ready');", ("@id", profile.Id));
                // A saga is tied to the profile through its Fiscal job links, and DISTINCT counts
                // a saga with two fiscal jobs of this profile once. Only sagas without
                // completed_at count.
                work.OpenSagas = (int)PrroDb.ScalarLong(db, tx, @"
SELECT COUNT(DISTINCT s.id) FROM prro_payment_fiscal_sagas s
JOIN prro_payment_fiscal_saga_jobs l ON l.saga_id=s.id AND l.job_kind='Fiscal'
JOIN prro_fiscal_jobs j ON j.id=l.job_id
WHERE j.fiscal_profile_id=@id AND s.completed_at IS NULL;", ("@id", profile.Id));
                // For each status, the number of open sagas with a preparation run in that status;
                // a saga with runs in two statuses is counted under both. Only the three statuses
                // handled in the switch are kept.
                using (var cmd = PrroDb.Command(db, tx, @"
SELECT r.status, COUNT(DISTINCT r.saga_id) FROM prro_fiscal_preparation_runs r
JOIN prro_payment_fiscal_saga_jobs l ON l.saga_id=r.saga_id AND l.job_kind='Fiscal'
JOIN prro_fiscal_jobs j ON j.id=l.job_id
JOIN prro_payment_fiscal_sagas s ON s.id=r.saga_id
WHERE j.fiscal_profile_id=@id AND s.completed_at IS NULL GROUP BY r.status;", ("@id", profile.Id)))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var count = r.GetInt32(1);
                        switch (PrroDb.Str(r, 0))
                        {
                            case PrroFiscalPreparationRunStatuses.WaitingForFiscalJobs: work.PreparationWaiting += count; break;
                            case PrroFiscalPreparationRunStatuses.Blocked: work.PreparationBlocked += count; break;
                            case PrroFiscalPreparationRunStatuses.NeedsReview: work.PreparationNeedsReview += count; break;
                        }
                    }
                // Sending counts as needing attention, alongside Error and NeedsReview.
                work.AcquiringAttention = (int)PrroDb.ScalarLong(db, tx, @"
SELECT COUNT(*) FROM prro_acquiring_jobs WHERE fiscal_profile_id=@id AND status IN ('Sending','Error','NeedsReview');", ("@id", profile.Id));
                // Without a lease row, owner and expiry stay null and LeaseBusy stays false; a row
                // whose expiry has passed keeps its owner but is not busy.
                using (var cmd = PrroDb.Command(db, tx, "SELECT owner, expires_at FROM prro_native_profile_leases WHERE fiscal_profile_id=@id;", ("@id", profile.Id)))
                using (var r = cmd.ExecuteReader())
                    if (r.Read())
                    {
                        work.LeaseOwner = PrroDb.Str(r, 0);
                        work.LeaseExpiresAt = PrroDb.NDate(r, 1);
                        work.LeaseBusy = work.LeaseExpiresAt.HasValue && work.LeaseExpiresAt.Value.ToUniversalTime() > now;
                    }
                result.Add(work);
            }
            return result;
        }

        /// <summary>
        /// Creates the durable service job (OpenShift, X, Z) of a profile after checking the
        /// shift rules. The job waits for an executor; nothing is sent here.
        /// </summary>
        public static long PrepareServiceJob(long storeId, long profileId, string operation)
        {
            // Uses its own connection and write transaction: the profile lookup, Load, rule check,
            // insert and shift-row creation commit together, so the rules are rechecked against
            // the data at write time rather than taken from a screen.
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var profile = FiscalRoutingRepository.RequireProfile(db, tx, storeId, profileId);
            if (!IsNative(profile)) throw new InvalidOperationException("Профіль «" + profile.Name + "» не є Native ПРРО.");
            // First throws if the profile is not among the store's native profiles that Load
            // returns.
            var work = Load(db, tx, storeId).First(x => x.Profile.Id == profileId);
            string block;
            switch (operation)
            {
                case PrroNativeServiceOperations.OpenShift:
                    block = OpenShiftBlock(work.Shift.Status, work.ServiceJob != null, profile.IsOperational, !string.IsNullOrWhiteSpace(profile.FiscalNumber));
                    break;
                case PrroNativeServiceOperations.XReport:
                    block = XReportBlock(work.Shift.Status, work.ServiceJob != null, profile.IsOperational);
                    break;
                case PrroNativeServiceOperations.ZReport:
                    // Z counts preparation runs that are Blocked or NeedsReview; runs only waiting
                    // for fiscal jobs do not block it.
                    block = ZReportBlock(work.Shift.Status, work.ServiceJob != null, profile.IsOperational, work.Unfinished, work.OpenSagas,
                        work.PreparationBlocked + work.PreparationNeedsReview, work.AcquiringAttention);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(operation));
            }
            // A refused operation throws with the rule's reason, and the transaction is disposed
            // without commit, so nothing is written.
            if (block != null) throw new InvalidOperationException(operation + " для «" + profile.Name + "» заблоковано: " + block);
            var now = PrroDb.Now();
            // The key is svc-, the lowercased operation, the profile id and a fresh 32-hex-digit
            // GUID joined by hyphens; profile 7 gives svc-<operation>-7-<guid>. The GUID differs
            // on every call, so the active-job rule, not the key, stops a second job.
            var id = PrroDb.Insert(db, tx, @"
INSERT INTO prro_native_service_jobs(store_id, fiscal_profile_id, operation_type, idempotency_key, status, simulator_only, last_transition_note, created_at, updated_at)
VALUES(@store, @profile, @op, @key, 'Pending', 0, 'Prepared locally', @now, @now);",
                ("@store", storeId), ("@profile", profileId), ("@op", operation),
                ("@key", "svc-" + operation.ToLowerInvariant() + "-" + profileId + "-" + Guid.NewGuid().ToString("N")), ("@now", now));
            // Makes sure the profile has a shift row after its first prepared job, written as
            // Closed; an existing row is left alone.
            if (PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM prro_native_shift_state WHERE fiscal_profile_id=@id;", ("@id", profileId)) == 0)
                SetShift(db, tx, storeId, profileId, PrroNativeShiftStatuses.Closed, null);
            tx.Commit();
            return id;
        }

        /// <summary>
        /// Picks one dispatch kind by fixed priority and sets message to match: busy lease, shift
        /// review, shift in Opening or Closing, active service job, fiscal attention, pending
        /// documents, idle. A busy lease is therefore reported even when documents are pending, and
        /// pending documents on a non-open shift give ShiftClosed, not FiscalReady.
        /// </summary>
        public static string DispatchKind(PrroProfileWork work, out string message)
        {
            if (work.LeaseBusy) { message = "Профіль зайнятий виконавцем " + work.LeaseOwner + "."; return PrroNativeDispatchKinds.Busy; }
            if (work.Shift.NeedsReview) { message = "Стан зміни потребує звірки."; return PrroNativeDispatchKinds.NeedsReview; }
            if (work.Shift.Status == PrroNativeShiftStatuses.Opening || work.Shift.Status == PrroNativeShiftStatuses.Closing)
            { message = "Зміна в переході (" + work.Shift.Status + ")."; return PrroNativeDispatchKinds.ShiftTransition; }
            // An active service job outranks fiscal documents: Error or NeedsReview means
            // attention, and any other active status waits for an executor.
            if (work.ServiceJob != null)
            {
                if (work.ServiceJob.Status == PrroNativeServiceJobStatuses.Error || work.ServiceJob.Status == PrroNativeServiceJobStatuses.NeedsReview)
                { message = "Service job #" + work.ServiceJob.Id + " потребує уваги."; return PrroNativeDispatchKinds.QueueAttention; }
                message = "Service job #" + work.ServiceJob.Id + " (" + work.ServiceJob.OperationDisplay + ") чекає виконавця.";
                return PrroNativeDispatchKinds.ServiceReady;
            }
            if (work.Fiscal.Attention > 0) { message = "Фіскальні документи потребують уваги: " + work.Fiscal.Attention + "."; return PrroNativeDispatchKinds.QueueAttention; }
            if (work.Fiscal.Pending > 0)
            {
                if (!work.Shift.IsOpen) { message = "Є " + work.Fiscal.Pending + " документів, але зміна закрита."; return PrroNativeDispatchKinds.ShiftClosed; }
                message = "Готово до виконання: " + work.Fiscal.Pending + " документів."; return PrroNativeDispatchKinds.FiscalReady;
            }
            message = "Черга порожня.";
            return PrroNativeDispatchKinds.Idle;
        }
    }

    /// <summary>
    /// Execution readiness of native profiles: shift, queues, service jobs, cashier preflight
    /// settings, local recovery and the pure state-machine simulator.
    /// </summary>
    public sealed class PrroExecutionReadinessService
    {
        /// <summary>
        /// Combines the store's settings with one row per native profile, whose kind and message
        /// come from DispatchKind.
        /// </summary>
        public PrroNativeExecutionSnapshot GetSnapshot(long storeId)
        {
            // Reads with a null transaction, so each query sees the database as it is when that
            // query runs.
            using var db = PrroSchema.Open();
            var snapshot = new PrroNativeExecutionSnapshot { StoreId = storeId, Settings = GetSettings(db, null, storeId) };
            foreach (var work in PrroNativeState.Load(db, null, storeId))
            {
                var kind = PrroNativeState.DispatchKind(work, out var message);
                snapshot.Profiles.Add(new PrroNativeProfileExecutionRow
                {
                    Shift = work.Shift,
                    Fiscal = work.Fiscal,
                    ServiceJob = work.ServiceJob,
                    LeaseBusy = work.LeaseBusy,
                    LeaseOwner = work.LeaseOwner,
                    LeaseExpiresAt = work.LeaseExpiresAt,
                    DispatchKind = kind,
                    DispatchMessage = message
                });
            }
            return snapshot;
        }

        /// <summary>
        /// Without a settings row, the result is a new settings object with only StoreId set.
        /// </summary>
        internal static PrroNativeExecutionSettings GetSettings(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            var settings = new PrroNativeExecutionSettings { StoreId = storeId };
            using var cmd = PrroDb.Command(db, tx, "SELECT simulator_enabled, cashier_preflight_mode, lease_seconds, updated_at FROM prro_native_execution_settings WHERE store_id=@store;", ("@store", storeId));
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                settings.SimulatorEnabled = PrroDb.Bool(r, 0);
                settings.CashierPreflightMode = PrroDb.Str(r, 1);
                settings.LeaseSeconds = PrroDb.Int(r, 2);
                settings.UpdatedAt = PrroDb.DateOf(r, 3);
            }
            return settings;
        }

        public void SaveSettings(long storeId, bool blockCashier, bool simulatorEnabled, int leaseSeconds)
        {
            // The range 15 to 3600 is inclusive and checked before the database is opened: 10
            // throws, while 15 and 3600 are accepted.
            if (leaseSeconds < 15 || leaseSeconds > 3600) throw new ArgumentOutOfRangeException(nameof(leaseSeconds), "Lease має бути від 15 до 3600 секунд.");
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            // Upsert per store; blockCashier selects the Block cashier preflight mode, otherwise
            // Observe.
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_native_execution_settings(store_id, simulator_enabled, cashier_preflight_mode, lease_seconds, updated_at)
VALUES(@store, @simulator, @mode, @lease, @now)
ON CONFLICT(store_id) DO UPDATE SET simulator_enabled=excluded.simulator_enabled, cashier_preflight_mode=excluded.cashier_preflight_mode,
    lease_seconds=excluded.lease_seconds, updated_at=excluded.updated_at;",
                ("@store", storeId), ("@simulator", simulatorEnabled), ("@mode", blockCashier ? PrroNativeExecutionModes.Block : PrroNativeExecutionModes.Observe),
                ("@lease", leaseSeconds), ("@now", PrroDb.Now()));
            tx.Commit();
        }

        public long PrepareOpenShift(long storeId, long fiscalProfileId) => PrroNativeState.PrepareServiceJob(storeId, fiscalProfileId, PrroNativeServiceOperations.OpenShift);

        public long PrepareXReport(long storeId, long fiscalProfileId) => PrroNativeState.PrepareServiceJob(storeId, fiscalProfileId, PrroNativeServiceOperations.XReport);

        public long PrepareZReport(long storeId, long fiscalProfileId) => PrroNativeState.PrepareServiceJob(storeId, fiscalProfileId, PrroNativeServiceOperations.ZReport);

        /// <summary>
        /// After an interrupted run, in every store: service jobs that never reached the tax
        /// service go back to Pending, jobs that may have reached it and shifts caught in a
        /// transition go to NeedsReview, expired leases are removed.
        /// </summary>
        public PrroNativeRecoveryResult Recover()
        {
            // There is no store filter: jobs, shifts and leases of every store are recovered in
            // one transaction and committed together, and each count is the number of rows
            // changed.
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var now = PrroDb.Now();
            // Order matters: Preparing jobs with no send_started_at are first returned to Pending,
            // so the second UPDATE only catches Sending jobs and Preparing jobs that had started
            // sending, which may have reached the tax service and need reconciliation.
            var result = new PrroNativeRecoveryResult
            {
                ServicePreparingReturnedToPending = PrroDb.Execute(db, tx, @"
UPDATE prro_native_service_jobs SET status='Pending', preparing_at=NULL, last_transition_note='Recovery: Preparing returned to Pending', updated_at=@now
WHERE status='Preparing' AND send_started_at IS NULL;", ("@now", now)),
                ServiceSendingMovedToNeedsReview = PrroDb.Execute(db, tx, @"
UPDATE prro_native_service_jobs SET status='NeedsReview', last_transition_note='Recovery: interrupted Sending needs reconciliation', updated_at=@now
WHERE status='Sending' OR (status='Preparing' AND send_started_at IS NOT NULL);", ("@now", now)),
                ShiftTransitionsMovedToNeedsReview = PrroDb.Execute(db, tx, @"
UPDATE prro_native_shift_state SET status='NeedsReview', last_error='Recovery: shift transition was interrupted', updated_at=@now
WHERE status IN ('Opening','Closing');", ("@now", now)),
                ExpiredLeasesRemoved = PrroDb.Execute(db, tx, "DELETE FROM prro_native_profile_leases WHERE expires_at<=@now;", ("@now", now))
            };
            tx.Commit();
            return result;
        }

        /// <summary>
        /// Runs the shift and service-job rules on in-memory profiles through a full operational
        /// day and checks every expected allow/refuse decision. It touches no database and no
        /// outside host.
        /// </summary>
        public PrroNativeSimulatorResult RunPureSimulator(int profileCount)
        {
            // The profile count is clamped to 1..64, so 0 gives 1 and 100 gives 64. Each profile
            // runs 13 expectations, so Steps ends at 13 times ProfileCount.
            var result = new PrroNativeSimulatorResult { ProfileCount = Math.Max(1, Math.Min(64, profileCount)), Success = true };
            // Records PASS or FAIL for each step; one FAIL sets Success false for the whole run,
            // but later steps still run.
            void Expect(bool condition, string step)
            {
                result.Steps++;
                result.Log.Add((condition ? "PASS " : "FAIL ") + step);
                if (!condition) result.Success = false;
            }
            for (var i = 1; i <= result.ProfileCount; i++)
            {
                // Each profile starts from a closed shift with no service job and walks through
                // opening, X, Z and review by reassigning these locals.
                var shift = PrroNativeShiftStatuses.Closed;
                var service = false;
                var unfinished = 0;
                var p = "#" + i + ": ";
                Expect(PrroNativeState.OpenShiftBlock(shift, service, false, true) != null, p + "disabled profile cannot open");
                Expect(PrroNativeState.OpenShiftBlock(shift, service, true, false) != null, p + "profile without fiscal number cannot open");
                Expect(PrroNativeState.XReportBlock(shift, service, true) != null, p + "X refused on closed shift");
                Expect(PrroNativeState.OpenShiftBlock(shift, service, true, true) == null, p + "open allowed on closed shift");
                service = true;
                Expect(PrroNativeState.OpenShiftBlock(shift, service, true, true) != null, p + "second service job refused");
                shift = PrroNativeShiftStatuses.Open;
                service = false;
                Expect(PrroNativeState.OpenShiftBlock(shift, service, true, true) != null, p + "open refused on open shift");
                // The unfinished count cycles 2, 3, 1 for profiles 1, 2, 3, so Z is checked
                // against different non-zero counts.
                unfinished = i % 3 + 1;
                Expect(PrroNativeState.ZReportBlock(shift, service, true, unfinished, 0, 0, 0) != null, p + "Z refused with " + unfinished + " unfinished receipts");
                Expect(PrroNativeState.XReportBlock(shift, service, true) == null, p + "X allowed on open shift");
                unfinished = 0;
                Expect(PrroNativeState.ZReportBlock(shift, service, true, unfinished, 1, 0, 0) != null, p + "Z refused with open saga");
                Expect(PrroNativeState.ZReportBlock(shift, service, true, unfinished, 0, 0, 1) != null, p + "Z refused with acquiring attention");
                Expect(PrroNativeState.ZReportBlock(shift, service, true, unfinished, 0, 0, 0) == null, p + "Z allowed on clean open shift");
                // service is false here, so these refusals come from the NeedsReview shift alone.
                shift = PrroNativeShiftStatuses.NeedsReview;
                Expect(PrroNativeState.OpenShiftBlock(shift, service, true, true) != null, p + "open refused while shift needs review");
                Expect(PrroNativeState.ZReportBlock(shift, service, true, 0, 0, 0, 0) != null, p + "Z refused while shift needs review");
            }
            return result;
        }
    }

    /// <summary>
    /// Operational day of every native profile: what work is left, what may be prepared next
    /// (open shift, X, Z) and bulk preparation for the profiles that qualify.
    /// </summary>
    public sealed class PrroDayOperationsService
    {
        public PrroDayOperationsSnapshot GetSnapshot(long storeId)
        {
            using var db = PrroSchema.Open();
            var snapshot = new PrroDayOperationsSnapshot { StoreId = storeId };
            // Uses the same Load as the readiness screen; each profile becomes a row with its own
            // allow flags and day state.
            foreach (var work in PrroNativeState.Load(db, null, storeId)) snapshot.Profiles.Add(ToRow(work));
            return snapshot;
        }

        private static PrroDayProfileRow ToRow(PrroProfileWork work)
        {
            var profile = work.Profile;
            // RunnableFiscalJobs is zero on a shift that is not open; otherwise it is Pending
            // minus the larger of the two missing-preparation counts, floored at zero. With
            // Pending 10, 3 without a frozen payload and 5 without a ready envelope, it is 10 - 5
            // = 5.
            var row = new PrroDayProfileRow
            {
                StoreId = profile.StoreId,
                FiscalProfileId = profile.Id,
                FiscalProfileName = profile.Name,
                FiscalNumber = profile.FiscalNumber,
                LegalEntityId = profile.LegalEntityId,
                LegalEntityName = profile.LegalEntityName,
                ShiftStatus = work.Shift.Status,
                OpenedAt = work.Shift.OpenedAt,
                LastXReportAt = work.Shift.LastXReportAt,
                RunnableFiscalJobs = work.Shift.IsOpen ? Math.Max(0, work.Fiscal.Pending - Math.Max(work.PendingWithoutFrozenPayload, work.PendingWithoutReadyEnvelope)) : 0,
                UnfinishedFiscalJobs = work.Unfinished,
                PendingWithoutFrozenPayload = work.PendingWithoutFrozenPayload,
                PendingWithoutReadyEnvelope = work.PendingWithoutReadyEnvelope,
                SendingFiscalJobs = work.Fiscal.Sending,
                ErrorFiscalJobs = work.Fiscal.Error,
                NeedsReviewFiscalJobs = work.Fiscal.NeedsReview,
                OpenSagas = work.OpenSagas,
                PreparationWaiting = work.PreparationWaiting,
                PreparationBlocked = work.PreparationBlocked,
                PreparationNeedsReview = work.PreparationNeedsReview,
                AcquiringAttention = work.AcquiringAttention,
                ActiveServiceJobId = work.ServiceJob?.Id,
                ActiveServiceOperation = work.ServiceJob?.OperationType,
                ActiveServiceStatus = work.ServiceJob?.Status
            };
            // Calls the same three rule functions with the same arguments as PrepareServiceJob, so
            // the CanPrepare flags match what a prepare call would check at that moment.
            var hasService = work.ServiceJob != null;
            var openBlock = PrroNativeState.OpenShiftBlock(work.Shift.Status, hasService, profile.IsOperational, !string.IsNullOrWhiteSpace(profile.FiscalNumber));
            var xBlock = PrroNativeState.XReportBlock(work.Shift.Status, hasService, profile.IsOperational);
            var zBlock = PrroNativeState.ZReportBlock(work.Shift.Status, hasService, profile.IsOperational, work.Unfinished, work.OpenSagas,
                work.PreparationBlocked + work.PreparationNeedsReview, work.AcquiringAttention);
            row.CanPrepareOpenShift = openBlock == null;
            row.CanPrepareXReport = xBlock == null;
            row.CanPrepareZReport = zBlock == null;

            // Attention covers any failed or review state: shift review, fiscal Error or
            // NeedsReview, blocked or review preparation, acquiring attention, or a service job in
            // Error or NeedsReview.
            var attention = work.Shift.NeedsReview || work.Fiscal.Error > 0 || work.Fiscal.NeedsReview > 0 || work.PreparationBlocked > 0
                || work.PreparationNeedsReview > 0 || work.AcquiringAttention > 0
                || (work.ServiceJob != null && (work.ServiceJob.Status == PrroNativeServiceJobStatuses.Error || work.ServiceJob.Status == PrroNativeServiceJobStatuses.NeedsReview));
            // The first match wins: attention; then a shift in transition or any active service
            // job; then an open shift (ReadyForZ when Z is allowed, else OpenWorking); then a
            // closed shift with or without unfinished work.
            if (attention) row.DayState = PrroDayOperationStates.Attention;
            else if (work.Shift.Status == PrroNativeShiftStatuses.Opening || work.Shift.Status == PrroNativeShiftStatuses.Closing || hasService) row.DayState = PrroDayOperationStates.Transition;
            else if (work.Shift.IsOpen) row.DayState = row.CanPrepareZReport ? PrroDayOperationStates.ReadyForZ : PrroDayOperationStates.OpenWorking;
            else row.DayState = row.HasUnfinishedWork ? PrroDayOperationStates.ClosedWithWork : PrroDayOperationStates.ClosedIdle;

            // OpenWorking is reached only when Z is refused, so zBlock is non-null there.
            // ClosedWithWork asks for an open shift when opening is allowed, and otherwise shows
            // why it is refused.
            row.BlockReason = row.DayState switch
            {
                PrroDayOperationStates.Attention => "Потрібна увага: перевірте Recovery Center.",
                PrroDayOperationStates.Transition => hasService ? "Service job #" + work.ServiceJob.Id + " (" + work.ServiceJob.OperationDisplay + ") чекає виконавця." : "Зміна в переході.",
                PrroDayOperationStates.OpenWorking => "Z: " + zBlock,
                PrroDayOperationStates.ReadyForZ => "Можна готувати Z-звіт.",
                PrroDayOperationStates.ClosedWithWork => row.CanPrepareOpenShift ? "Є незавершена робота: потрібна відкрита зміна." : "Відкриття: " + openBlock,
                _ => row.CanPrepareOpenShift ? "Зміна закрита, роботи немає." : "Відкриття: " + openBlock
            };
            return row;
        }

        public long PrepareOpenShift(long storeId, long fiscalProfileId) => PrroNativeState.PrepareServiceJob(storeId, fiscalProfileId, PrroNativeServiceOperations.OpenShift);

        public long PrepareXReport(long storeId, long fiscalProfileId) => PrroNativeState.PrepareServiceJob(storeId, fiscalProfileId, PrroNativeServiceOperations.XReport);

        public long PrepareZReport(long storeId, long fiscalProfileId) => PrroNativeState.PrepareServiceJob(storeId, fiscalProfileId, PrroNativeServiceOperations.ZReport);

        /// <summary>
        /// Prepares OpenShift only for closed profiles that already have unfinished work.
        /// </summary>
        public PrroDayBulkPreparationResult PrepareOpenForProfilesWithWork(long storeId)
        {
            // Candidates are closed profiles with unfinished work; of these, only rows whose open
            // rule passes are prepared, and the rest are skipped with their reason.
            return Bulk(storeId, row => row.IsShiftClosed && row.HasUnfinishedWork, row => row.CanPrepareOpenShift,
                id => PrepareOpenShift(storeId, id), "OpenShift");
        }

        /// <summary>
        /// Prepares Z only for open profiles whose day-close preflight is clean.
        /// </summary>
        public PrroDayBulkPreparationResult PrepareZForEligibleOpenProfiles(long storeId)
        {
            // Candidates are open profiles; only those whose Z rule passes are prepared.
            return Bulk(storeId, row => row.IsShiftOpen, row => row.CanPrepareZReport, id => PrepareZReport(storeId, id), "Z");
        }

        /// <summary>
        /// Works from one snapshot, while each prepare runs its own transaction and recheck, so a
        /// row that changed since the snapshot makes prepare throw. That is counted as skipped,
        /// with the exception message. Earlier successes stay committed, and Considered equals
        /// Prepared plus Skipped.
        /// </summary>
        private PrroDayBulkPreparationResult Bulk(long storeId, Func<PrroDayProfileRow, bool> consider, Func<PrroDayProfileRow, bool> allowed,
            Func<long, long> prepare, string what)
        {
            var result = new PrroDayBulkPreparationResult();
            foreach (var row in GetSnapshot(storeId).Profiles.Where(consider))
            {
                result.Considered++;
                if (!allowed(row))
                {
                    result.Skipped++;
                    result.Messages.Add(row.FiscalProfileName + ": пропущено — " + row.BlockReason);
                    continue;
                }
                try
                {
                    var id = prepare(row.FiscalProfileId);
                    result.Prepared++;
                    result.Messages.Add(row.FiscalProfileName + ": " + what + " job #" + id + ".");
                }
                catch (Exception ex)
                {
                    result.Skipped++;
                    result.Messages.Add(row.FiscalProfileName + ": " + ex.Message);
                }
            }
            return result;
        }
    }
}
