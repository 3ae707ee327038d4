/*
 * Derives, stage by stage, how far each unfinished fiscal job of a store may go, and records each
 * stage in the database. The chain service anchors each profile and gives each job an envelope.
 * Activation rates each profile from the contract and local state. The plan joins job, envelope,
 * anchor and activation and hashes the result. Evidence hashes the plan together with the contract
 * fields. Sessions let an operator arm an evidence-ready job for a limited time. Each Build calls
 * the stage before it on the same connection and transaction, so one GetSnapshot call rebuilds and
 * persists every earlier stage. History rows are appended only when a state or hash differs from
 * the stored one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Infrastructure.Prro;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// The fiscal document chain of each native profile: the trusted anchor (last document the
    /// tax service confirmed) and the check envelope of every unfinished job, which binds a
    /// frozen payload to its local number and previous-document hash.
    /// </summary>
    public sealed class PrroFiscalChainService
    {
        /// <summary>
        /// A write transaction is used even for reading, because Build upserts envelopes; the
        /// commit keeps them.
        /// </summary>
        public PrroFiscalChainSnapshot GetSnapshot(long storeId)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var snapshot = Build(db, tx, storeId, PrroNativeRuntimeRegistry.GetContract());
            tx.Commit();
            return snapshot;
        }

        /// <summary>
        /// Envelopes are built per profile in job-id order, and at most one becomes Ready in each
        /// build. Example: jobs 7 and 9 are Pending with frozen payloads, and the anchor is trusted
        /// with confirmed number 41. Job 7 becomes Ready with local number 42, and job 9 is Blocked
        /// waiting for the previous document. A job blocked for any other reason does not hold up
        /// the next job.
        /// </summary>
        internal static PrroFiscalChainSnapshot Build(SqliteConnection db, SqliteTransaction tx, long storeId, PrroProtocolContractSnapshot contract)
        {
            var snapshot = new PrroFiscalChainSnapshot { StoreId = storeId };
            var profiles = FiscalRoutingRepository.GetProfiles(db, tx, storeId).Where(PrroNativeState.IsNative).ToList();
            foreach (var profile in profiles) snapshot.Profiles.Add(GetAnchor(db, tx, profile));

            // Ordering by job id defines the chain order inside each profile.
            var jobs = PrroFiscalJobStore.ListForStore(db, tx, storeId, unfinishedOnly: true).OrderBy(x => x.Job.Id).ToList();
            foreach (var group in jobs.GroupBy(x => x.Job.FiscalProfileId))
            {
                // If a job's profile is not among the native anchors, anchor is null and the
                // envelope is blocked as untrusted.
                var anchor = snapshot.Profiles.FirstOrDefault(x => x.FiscalProfileId == group.Key);
                var firstInChain = true;
                foreach (var row in group)
                {
                    var envelope = new PrroCheckEnvelopeRecord
                    {
                        FiscalJobId = row.Job.Id,
                        StoreId = storeId,
                        FiscalProfileId = row.Job.FiscalProfileId,
                        FiscalProfileName = row.FiscalProfileName,
                        LegalEntityName = row.LegalEntityName,
                        OperationType = row.Job.OperationType,
                        SourceDocumentId = row.SourceDocumentId,
                        JobStatus = row.Job.Status,
                        UpdatedAt = DateTime.UtcNow
                    };
                    var payload = PrroFiscalPayloadPreparationService.LoadSnapshot(db, tx, row.Job.Id);
                    if (payload != null && payload.Status == PrroFiscalPayloadStatuses.Frozen)
                    {
                        envelope.PayloadSnapshotId = payload.Id;
                        envelope.PayloadSha256 = payload.CanonicalSha256;
                    }
                    // An unknown transmission result is checked first and also ends the chain, so
                    // every later job of that profile is blocked as waiting.
                    if (row.Job.Status == PrroJobStatuses.Sending || row.Job.Status == PrroJobStatuses.NeedsReview)
                    {
                        envelope.State = PrroEnvelopeStates.NeedsReview;
                        envelope.BlockReason = "Результат передачі невідомий; потрібна звірка.";
                        firstInChain = false;
                    }
                    else if (row.Job.Status == PrroJobStatuses.Error)
                        Block(envelope, "Job у стані Error.");
                    else if (envelope.PayloadSnapshotId == null)
                        Block(envelope, "Payload не заморожено.");
                    else if (anchor == null || !anchor.IsTrusted)
                        Block(envelope, "Якір ланцюга не довірений (" + (anchor?.TrustDisplay ?? "—") + ").");
                    else if (!contract.RegularLocalNumberRuleVerified)
                        Block(envelope, "Правило local_number не звірене з протоколом.");
                    else if (!firstInChain)
                        Block(envelope, "Чекає попереднього документа в ланцюгу.");
                    else
                    {
                        // Reaching this branch means the job is not in review or Error, the
                        // payload is frozen, the anchor is trusted, the local-number rule is
                        // verified, and no earlier job in this build took the slot.
                        envelope.State = PrroEnvelopeStates.Ready;
                        // The next number is the confirmed number plus one; with no confirmed
                        // number it is 1. The previous-document hash is copied from the anchor at
                        // this moment.
                        envelope.CheckLocalNumber = (anchor.ConfirmedLocalNumber ?? 0) + 1;
                        envelope.PreviousXmlSha256 = anchor.PreviousXmlSha256;
                        firstInChain = false;
                    }
                    snapshot.Envelopes.Add(envelope);
                }
            }
            Persist(db, tx, snapshot.Envelopes);
            return snapshot;
        }

        private static void Block(PrroCheckEnvelopeRecord envelope, string reason)
        {
            envelope.State = PrroEnvelopeStates.Blocked;
            envelope.BlockReason = reason;
        }

        private static void Persist(SqliteConnection db, SqliteTransaction tx, List<PrroCheckEnvelopeRecord> envelopes)
        {
            var now = PrroDb.Now();
            foreach (var e in envelopes)
            {
                // A row whose state is already Consumed is left untouched by the update, so
                // rebuilding never rewrites a consumed envelope.
                PrroDb.Execute(db, tx, @"
INSERT INTO prro_check_envelopes(fiscal_job_id, store_id, fiscal_profile_id, payload_snapshot_id, payload_sha256, check_local_number, previous_xml_sha256, state, block_reason, updated_at)
VALUES(@job, @store, @profile, @payload, @sha, @number, @previous, @state, @reason, @now)
ON CONFLICT(fiscal_job_id) DO UPDATE SET payload_snapshot_id=excluded.payload_snapshot_id, payload_sha256=excluded.payload_sha256,
    check_local_number=excluded.check_local_number, previous_xml_sha256=excluded.previous_xml_sha256, state=excluded.state,
    block_reason=excluded.block_reason, updated_at=excluded.updated_at
WHERE prro_check_envelopes.state<>'Consumed';",
                    ("@job", e.FiscalJobId), ("@store", e.StoreId), ("@profile", e.FiscalProfileId), ("@payload", e.PayloadSnapshotId), ("@sha", e.PayloadSha256),
                    ("@number", e.CheckLocalNumber), ("@previous", e.PreviousXmlSha256), ("@state", e.State), ("@reason", e.BlockReason), ("@now", now));
            }
        }

        /// <summary>
        /// Returns null when no envelope has been persisted for the job.
        /// </summary>
        internal static long? EnvelopeId(SqliteConnection db, SqliteTransaction tx, long fiscalJobId)
        {
            var value = PrroDb.Scalar(db, tx, "SELECT id FROM prro_check_envelopes WHERE fiscal_job_id=@job;", ("@job", fiscalJobId));
            return value == null ? (long?)null : Convert.ToInt64(value);
        }

        /// <summary>
        /// With no stored row the anchor stays Unknown with source None, which Build treats as
        /// untrusted.
        /// </summary>
        internal static PrroChainAnchorRecord GetAnchor(SqliteConnection db, SqliteTransaction tx, FiscalProfile profile)
        {
            var anchor = new PrroChainAnchorRecord
            {
                StoreId = profile.StoreId,
                FiscalProfileId = profile.Id,
                FiscalProfileName = profile.Name,
                LegalEntityName = profile.LegalEntityName,
                FiscalNumber = profile.FiscalNumber,
                TrustState = PrroChainTrustStates.Unknown,
                AnchorSource = PrroChainAnchorSources.None
            };
            using var cmd = PrroDb.Command(db, tx, @"
SELECT trust_state, anchor_source, confirmed_local_number, previous_xml_sha256, dps_id, last_observed_at, last_error, updated_at
FROM prro_chain_anchors WHERE fiscal_profile_id=@id;", ("@id", profile.Id));
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                anchor.TrustState = PrroDb.Str(r, 0);
                anchor.AnchorSource = PrroDb.Str(r, 1);
                anchor.ConfirmedLocalNumber = PrroDb.NInt(r, 2);
                anchor.PreviousXmlSha256 = PrroDb.Str(r, 3);
                anchor.DpsId = PrroDb.Str(r, 4);
                anchor.LastObservedAt = PrroDb.NDate(r, 5);
                anchor.LastError = PrroDb.Str(r, 6);
                anchor.UpdatedAt = PrroDb.DateOf(r, 7);
            }
            return anchor;
        }

        /// <summary>
        /// Records what the tax service confirmed as the last document of a profile. A chain whose
        /// new anchor does not continue the old one is marked for review instead of trusted.
        /// </summary>
        internal static void SetAnchor(SqliteConnection db, SqliteTransaction tx, long storeId, long profileId, string source, int? localNumber,
            string xmlSha256, string dpsId, bool verified, string error)
        {
            // The trust state depends only on the caller's verified flag: true gives Trusted,
            // false gives NeedsReview. Every call overwrites the whole row, including null numbers
            // and hashes.
            var now = PrroDb.Now();
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_chain_anchors(fiscal_profile_id, store_id, trust_state, anchor_source, confirmed_local_number, previous_xml_sha256, dps_id, last_observed_at, last_error, updated_at)
VALUES(@profile, @store, @trust, @source, @number, @sha, @dps, @now, @error, @now)
ON CONFLICT(fiscal_profile_id) DO UPDATE SET trust_state=excluded.trust_state, anchor_source=excluded.anchor_source,
    confirmed_local_number=excluded.confirmed_local_number, previous_xml_sha256=excluded.previous_xml_sha256, dps_id=excluded.dps_id,
    last_observed_at=excluded.last_observed_at, last_error=excluded.last_error, updated_at=excluded.updated_at;",
                ("@profile", profileId), ("@store", storeId), ("@trust", verified ? PrroChainTrustStates.Trusted : PrroChainTrustStates.NeedsReview),
                ("@source", source), ("@number", localNumber), ("@sha", xmlSha256), ("@dps", dpsId), ("@now", now), ("@error", error));
        }
    }

    /// <summary>
    /// The activation gate: for each native profile, how far the registered protocol components
    /// and the local state allow it to go (blocked, diagnostics, activation, execution).
    /// </summary>
    public sealed class PrroProtocolActivationService
    {
        /// <summary>
        /// A write transaction is needed because Build persists envelopes and activation state
        /// changes.
        /// </summary>
        public PrroProtocolActivationSnapshot GetSnapshot(long storeId)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var snapshot = Build(db, tx, storeId, PrroNativeRuntimeRegistry.GetContract());
            tx.Commit();
            return snapshot;
        }

        /// <summary>
        /// Rebuilding the chain here persists envelopes again, then each profile takes the first
        /// matching state, in this order: Blocked when not operational; NeedsReview; Blocked until
        /// diagnostics components are ready; DiagnosticsReady; ActivationReady; ExecutionReady.
        /// </summary>
        internal static PrroProtocolActivationSnapshot Build(SqliteConnection db, SqliteTransaction tx, long storeId, PrroProtocolContractSnapshot contract)
        {
            var snapshot = new PrroProtocolActivationSnapshot { StoreId = storeId, Contract = contract };
            var chain = PrroFiscalChainService.Build(db, tx, storeId, contract);
            foreach (var work in PrroNativeState.Load(db, tx, storeId))
            {
                var p = work.Profile;
                var anchor = chain.Profiles.FirstOrDefault(x => x.FiscalProfileId == p.Id);
                var envelopes = chain.Envelopes.Where(x => x.FiscalProfileId == p.Id).ToList();
                var row = new PrroProtocolActivationProfileRow
                {
                    StoreId = storeId,
                    FiscalProfileId = p.Id,
                    FiscalProfileName = p.Name,
                    LegalEntityId = p.LegalEntityId,
                    LegalEntityName = p.LegalEntityName,
                    FiscalNumber = p.FiscalNumber,
                    ProfileEnabled = p.IsEnabled,
                    LegalEntityActive = p.LegalEntityIsActive,
                    ShiftStatus = work.Shift.Status,
                    ChainTrustState = anchor?.TrustState ?? PrroChainTrustStates.Unknown,
                    PendingFiscalJobs = work.Fiscal.Pending,
                    ReadyEnvelopes = envelopes.Count(x => x.IsReady && x.JobStatus == PrroJobStatuses.Pending),
                    UnreadyPendingEnvelopes = envelopes.Count(x => !x.IsReady && x.JobStatus == PrroJobStatuses.Pending),
                    AttentionFiscalJobs = work.Fiscal.Attention,
                    ContractFingerprint = contract.ContractFingerprint,
                    UpdatedAt = DateTime.UtcNow
                };
                // Example: the runtime is configured but the TEST boundary is unverified. The
                // diagnostics check then yields Blocked with the boundary message. If the runtime
                // is not configured at all, its own message is used.
                if (!row.IsOperational)
                    Set(row, PrroProtocolActivationStates.Blocked, !p.IsEnabled ? "ПРРО вимкнено." : !p.LegalEntityIsActive ? "Суб'єкт неактивний." : "Немає фіскального номера.");
                else if (row.ShiftNeedsReview || row.ChainNeedsReview || work.Fiscal.NeedsReview > 0 || work.Fiscal.Sending > 0)
                    Set(row, PrroProtocolActivationStates.NeedsReview, "Є невизначений стан зміни, ланцюга або передачі.");
                else if (!contract.DiagnosticsComponentsReady)
                    Set(row, PrroProtocolActivationStates.Blocked, contract.RuntimeConfigured ? (contract.TestOnlyBoundaryVerified ? "КЕП не налаштовано." : "TEST-only межа не підтверджена.") : (contract.RuntimeMessage ?? "DPS TEST runtime не налаштовано."));
                else if (!contract.ActivationComponentsReady)
                    Set(row, PrroProtocolActivationStates.DiagnosticsReady, !contract.XmlEmitterVerified ? contract.XmlEmitterMessage : !contract.RegularLocalNumberRuleVerified ? contract.LocalNumberRuleMessage : "Версії протоколу компонентів не збігаються.");
                else if (!contract.ExecutionComponentsReady)
                    Set(row, PrroProtocolActivationStates.ActivationReady, contract.TransportExecutorMessage ?? "TEST executor не підключено.");
                else if (!row.ChainTrusted)
                    Set(row, PrroProtocolActivationStates.ActivationReady, "Ланцюг документів не синхронізовано (lastChk).");
                else
                    Set(row, PrroProtocolActivationStates.ExecutionReady, null);
                Persist(db, tx, row);
                snapshot.Profiles.Add(row);
            }
            return snapshot;
        }

        private static void Set(PrroProtocolActivationProfileRow row, string state, string reason)
        {
            row.State = state;
            row.BlockReason = reason;
        }

        private static void Persist(SqliteConnection db, SqliteTransaction tx, PrroProtocolActivationProfileRow row)
        {
            // The previous value is compared as "state|fingerprint", with a null fingerprint
            // coalesced to empty. C# concatenation of a null fingerprint gives the same "state|"
            // form, so an unchanged row writes nothing.
            var previous = PrroDb.Scalar(db, tx, "SELECT state || '|' || COALESCE(contract_fingerprint,'') FROM prro_protocol_activation_state WHERE fiscal_profile_id=@id;", ("@id", row.FiscalProfileId)) as string;
            var current = row.State + "|" + row.ContractFingerprint;
            // A change in reason alone does not count as a change; only the state or the contract
            // fingerprint triggers a write.
            if (string.Equals(previous, current, StringComparison.Ordinal)) return;
            var now = PrroDb.Now();
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_protocol_activation_state(fiscal_profile_id, store_id, state, block_reason, contract_fingerprint, updated_at)
VALUES(@profile, @store, @state, @reason, @contract, @now)
ON CONFLICT(fiscal_profile_id) DO UPDATE SET state=excluded.state, block_reason=excluded.block_reason, contract_fingerprint=excluded.contract_fingerprint, updated_at=excluded.updated_at;",
                ("@profile", row.FiscalProfileId), ("@store", row.StoreId), ("@state", row.State), ("@reason", row.BlockReason), ("@contract", row.ContractFingerprint), ("@now", now));
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_protocol_activation_events(store_id, fiscal_profile_id, previous_state, new_state, contract_fingerprint, details, created_at)
VALUES(@store, @profile, @previous, @state, @contract, @details, @now);",
                ("@store", row.StoreId), ("@profile", row.FiscalProfileId), ("@previous", previous?.Split('|')[0]), ("@state", row.State),
                ("@contract", row.ContractFingerprint), ("@details", row.BlockReason), ("@now", now));
        }
    }

    /// <summary>
    /// Execution plan of every unfinished fiscal job: whether its payload, envelope, chain,
    /// shift and activation line up, and a hash that changes whenever any of them does.
    /// </summary>
    public sealed class PrroExecutionPlanService
    {
        /// <summary>
        /// A write transaction is needed because building the plan persists every earlier stage and
        /// any plan change.
        /// </summary>
        public PrroExecutionPlanSnapshot GetSnapshot(long storeId)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var snapshot = Build(db, tx, storeId, PrroNativeRuntimeRegistry.GetContract());
            tx.Commit();
            return snapshot;
        }

        /// <summary>
        /// Activation.Build already builds the chain internally; the chain is built a second time
        /// here, so envelopes are upserted twice in one transaction. Each unfinished job then gets
        /// a plan row; any lookup that finds nothing leaves null fields.
        /// </summary>
        internal static PrroExecutionPlanSnapshot Build(SqliteConnection db, SqliteTransaction tx, long storeId, PrroProtocolContractSnapshot contract)
        {
            var snapshot = new PrroExecutionPlanSnapshot { StoreId = storeId, Contract = contract };
            var activation = PrroProtocolActivationService.Build(db, tx, storeId, contract);
            var chain = PrroFiscalChainService.Build(db, tx, storeId, contract);
            foreach (var job in PrroFiscalJobStore.ListForStore(db, tx, storeId, unfinishedOnly: true).OrderBy(x => x.Job.Id))
            {
                var profile = activation.Profiles.FirstOrDefault(x => x.FiscalProfileId == job.Job.FiscalProfileId);
                var envelope = chain.Envelopes.FirstOrDefault(x => x.FiscalJobId == job.Job.Id);
                var anchor = chain.Profiles.FirstOrDefault(x => x.FiscalProfileId == job.Job.FiscalProfileId);
                var payload = PrroFiscalPayloadPreparationService.LoadSnapshot(db, tx, job.Job.Id);
                var row = new PrroExecutionPlanRow
                {
                    StoreId = storeId,
                    FiscalJobId = job.Job.Id,
                    FiscalProfileId = job.Job.FiscalProfileId,
                    FiscalProfileName = job.FiscalProfileName,
                    LegalEntityName = job.LegalEntityName,
                    FiscalNumber = job.Job.FiscalNumber,
                    OperationType = job.Job.OperationType,
                    SourceDocumentId = job.SourceDocumentId,
                    JobStatus = job.Job.Status,
                    IdempotencyKey = job.Job.IdempotencyKey,
                    ExternalRequestId = job.Job.ExternalRequestId,
                    SendStartedAt = job.Job.SendStartedAt,
                    PayloadSnapshotId = payload?.Id,
                    PayloadStatus = payload?.Status,
                    PayloadSha256 = payload?.CanonicalSha256,
                    PayloadProtocolRevision = payload?.ProtocolRevision,
                    XmlSchemaStatus = payload?.XmlSchemaStatus,
                    EnvelopeState = envelope?.State,
                    CheckLocalNumber = envelope?.CheckLocalNumber,
                    EnvelopePayloadSha256 = envelope?.PayloadSha256,
                    EnvelopePreviousXmlSha256 = envelope?.PreviousXmlSha256,
                    ChainTrustState = anchor?.TrustState,
                    CurrentPreviousXmlSha256 = anchor?.PreviousXmlSha256,
                    ShiftStatus = profile?.ShiftStatus,
                    ActivationState = profile?.State,
                    ContractFingerprint = contract.ContractFingerprint,
                    UpdatedAt = DateTime.UtcNow
                };
                // Decide runs before hashing, so the chosen state and block reason are part of
                // PlanSha256.
                Decide(row);
                row.PlanSha256 = PrroDb.Sha256Hex(Canonical(row));
                Persist(db, tx, row);
                snapshot.Jobs.Add(row);
            }
            return snapshot;
        }

        /// <summary>
        /// Decides in three tiers: an unknown transmission result means NeedsReview; otherwise the
        /// first failed consistency check means Blocked; otherwise the job is ExecutionReady or
        /// DryRunReady.
        /// </summary>
        private static void Decide(PrroExecutionPlanRow row)
        {
            string blocked = null;
            if (row.JobStatus == PrroJobStatuses.Sending || row.JobStatus == PrroJobStatuses.NeedsReview || row.EnvelopeState == PrroEnvelopeStates.NeedsReview)
            {
                row.State = PrroExecutionPlanStates.NeedsReview;
                row.BlockReason = "Результат попередньої передачі невідомий.";
                return;
            }
            // The hash comparisons ignore case, and two null hashes count as equal. The payload
            // must already be Frozen before the envelope hash is compared.
            if (row.JobStatus != PrroJobStatuses.Pending) blocked = "Job у стані " + row.JobStatus + ".";
            else if (row.PayloadStatus != PrroFiscalPayloadStatuses.Frozen) blocked = "Payload не заморожено.";
            else if (!string.Equals(row.EnvelopePayloadSha256, row.PayloadSha256, StringComparison.OrdinalIgnoreCase)) blocked = "Envelope не відповідає payload.";
            else if (row.EnvelopeState != PrroEnvelopeStates.Ready) blocked = "Envelope не готовий.";
            else if (!string.Equals(row.EnvelopePreviousXmlSha256, row.CurrentPreviousXmlSha256, StringComparison.OrdinalIgnoreCase)) blocked = "Ланцюг змінився після створення envelope.";
            if (blocked != null)
            {
                row.State = PrroExecutionPlanStates.Blocked;
                row.BlockReason = blocked;
                return;
            }
            // Full execution needs both ExecutionReady activation and an Open shift. Otherwise the
            // reason names the closed shift first, and only then the activation state.
            if (row.ActivationState == PrroProtocolActivationStates.ExecutionReady && row.ShiftStatus == PrroNativeShiftStatuses.Open)
            {
                row.State = PrroExecutionPlanStates.ExecutionReady;
                row.BlockReason = null;
            }
            else
            {
                row.State = PrroExecutionPlanStates.DryRunReady;
                row.BlockReason = row.ShiftStatus != PrroNativeShiftStatuses.Open ? "Зміна не відкрита." : "Activation: " + row.ActivationState + ".";
            }
        }

        /// <summary>
        /// Builds newline-separated key=value text with invariant number formatting; a null value
        /// becomes empty. UpdatedAt is left out, so rebuilding an unchanged job gives the same
        /// hash.
        /// </summary>
        internal static string Canonical(PrroExecutionPlanRow row)
        {
            var inv = CultureInfo.InvariantCulture;
            return "plan=v1\njob=" + row.FiscalJobId.ToString(inv) + "\nprofile=" + row.FiscalProfileId.ToString(inv) + "\nfiscal_number=" + row.FiscalNumber +
                   "\noperation=" + row.OperationType + "\nsource=" + (row.SourceDocumentId?.ToString(inv) ?? string.Empty) + "\njob_status=" + row.JobStatus +
                   "\nidempotency=" + row.IdempotencyKey + "\npayload=" + row.PayloadSha256 + "|" + row.PayloadStatus + "|" + row.PayloadProtocolRevision + "|" + row.XmlSchemaStatus +
                   "\nenvelope=" + row.EnvelopeState + "|" + (row.CheckLocalNumber?.ToString(inv) ?? string.Empty) + "|" + row.EnvelopePayloadSha256 + "|" + row.EnvelopePreviousXmlSha256 +
                   "\nchain=" + row.ChainTrustState + "|" + row.CurrentPreviousXmlSha256 + "\nshift=" + row.ShiftStatus + "\nactivation=" + row.ActivationState +
                   "\ncontract=" + row.ContractFingerprint + "\nstate=" + row.State + "\n";
        }

        /// <summary>
        /// State is written and an event appended only when the hash differs from the stored one.
        /// For a new job previousSha is null, so the first build always records an event.
        /// </summary>
        private static void Persist(SqliteConnection db, SqliteTransaction tx, PrroExecutionPlanRow row)
        {
            string previousState = null, previousSha = null;
            using (var cmd = PrroDb.Command(db, tx, "SELECT state, plan_sha256 FROM prro_execution_plan_state WHERE fiscal_job_id=@job;", ("@job", row.FiscalJobId)))
            using (var r = cmd.ExecuteReader())
                if (r.Read()) { previousState = PrroDb.Str(r, 0); previousSha = PrroDb.Str(r, 1); }
            if (string.Equals(previousSha, row.PlanSha256, StringComparison.Ordinal)) return;
            var now = PrroDb.Now();
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_execution_plan_state(fiscal_job_id, store_id, fiscal_profile_id, state, plan_sha256, contract_fingerprint, updated_at)
VALUES(@job, @store, @profile, @state, @sha, @contract, @now)
ON CONFLICT(fiscal_job_id) DO UPDATE SET state=excluded.state, plan_sha256=excluded.plan_sha256, contract_fingerprint=excluded.contract_fingerprint, updated_at=excluded.updated_at;",
                ("@job", row.FiscalJobId), ("@store", row.StoreId), ("@profile", row.FiscalProfileId), ("@state", row.State), ("@sha", row.PlanSha256),
                ("@contract", row.ContractFingerprint), ("@now", now));
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_execution_plan_events(store_id, fiscal_job_id, fiscal_profile_id, previous_state, new_state, previous_plan_sha256, new_plan_sha256, contract_fingerprint, details, created_at)
VALUES(@store, @job, @profile, @previousState, @state, @previousSha, @sha, @contract, @details, @now);",
                ("@store", row.StoreId), ("@job", row.FiscalJobId), ("@profile", row.FiscalProfileId), ("@previousState", previousState), ("@state", row.State),
                ("@previousSha", previousSha), ("@sha", row.PlanSha256), ("@contract", row.ContractFingerprint), ("@details", row.BlockReason), ("@now", now));
        }
    }

    /// <summary>
    /// Canonical evidence of every planned job: the exact inputs an execution would rest on,
    /// hashed and kept as history whenever they change.
    /// </summary>
    public sealed class PrroExecutionEvidenceService
    {
        public PrroExecutionEvidenceSnapshot Capture(long storeId)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var snapshot = Capture(db, tx, storeId, PrroNativeRuntimeRegistry.GetContract());
            tx.Commit();
            return snapshot;
        }

        /// <summary>
        /// Building the plan also rebuilds activation and the chain. Each plan row is then combined
        /// with the contract fields into evidence.
        /// </summary>
        internal static PrroExecutionEvidenceSnapshot Capture(SqliteConnection db, SqliteTransaction tx, long storeId, PrroProtocolContractSnapshot contract)
        {
            var plan = PrroExecutionPlanService.Build(db, tx, storeId, contract);
            var snapshot = new PrroExecutionEvidenceSnapshot { StoreId = storeId, Contract = contract };
            foreach (var p in plan.Jobs)
            {
                var row = new PrroExecutionEvidenceRow
                {
                    StoreId = storeId,
                    FiscalJobId = p.FiscalJobId,
                    FiscalProfileId = p.FiscalProfileId,
                    FiscalProfileName = p.FiscalProfileName,
                    LegalEntityName = p.LegalEntityName,
                    FiscalNumber = p.FiscalNumber,
                    OperationType = p.OperationType,
                    SourceDocumentId = p.SourceDocumentId,
                    JobStatus = p.JobStatus,
                    PlanSha256 = p.PlanSha256,
                    ContractFingerprint = contract.ContractFingerprint,
                    PayloadSha256 = p.PayloadSha256,
                    EnvelopePayloadSha256 = p.EnvelopePayloadSha256,
                    PreviousXmlSha256 = p.EnvelopePreviousXmlSha256,
                    CurrentChainSha256 = p.CurrentPreviousXmlSha256,
                    CheckLocalNumber = p.CheckLocalNumber,
                    ShiftStatus = p.ShiftStatus,
                    ActivationState = p.ActivationState,
                    ExecutionPlanState = p.State,
                    ProtocolRevision = contract.RequiredProtocolRevision,
                    RuntimeTypeId = contract.RuntimeTypeId,
                    TestOnlyBoundaryVerified = contract.TestOnlyBoundaryVerified,
                    SignerPublicKeyId = contract.SignerPublicKeyId,
                    XmlEmitterId = contract.XmlEmitterId,
                    LocalNumberRuleId = contract.LocalNumberRuleId,
                    RemoteExecutorWired = contract.RemoteSaleReturnExecutionWired,
                    ProductionExecutionEnabled = contract.ProductionExecutionEnabled,
                    CapturedAt = DateTime.UtcNow
                };
                // ExecutionReady evidence needs an ExecutionReady plan, a verified TEST boundary,
                // a wired remote executor, and production execution disabled. Example: the plan is
                // ExecutionReady but the executor is not wired. The plan's block reason is null,
                // so the evidence is DryRunReady with the "TEST executor" reason.
                if (p.NeedsReview) { row.EvidenceState = PrroExecutionEvidenceStates.NeedsReview; row.BlockReason = p.BlockReason; }
                else if (p.IsExecutionReady && contract.TestOnlyBoundaryVerified && contract.RemoteSaleReturnExecutionWired && !contract.ProductionExecutionEnabled)
                    row.EvidenceState = PrroExecutionEvidenceStates.ExecutionReady;
                else if (p.IsExecutionReady || p.IsDryRunReady)
                {
                    row.EvidenceState = PrroExecutionEvidenceStates.DryRunReady;
                    row.BlockReason = p.BlockReason ?? (contract.RemoteSaleReturnExecutionWired ? null : "TEST executor не підключено.");
                }
                else { row.EvidenceState = PrroExecutionEvidenceStates.Blocked; row.BlockReason = p.BlockReason; }
                row.CanonicalEvidence = Canonical(row);
                row.EvidenceSha256 = PrroDb.Sha256Hex(row.CanonicalEvidence);
                Persist(db, tx, row);
                snapshot.Jobs.Add(row);
            }
            return snapshot;
        }

        /// <summary>
        /// Keys are written in a fixed order with null values as empty text. CapturedAt is
        /// excluded, so unchanged inputs give the same EvidenceSha256.
        /// </summary>
        internal static string Canonical(PrroExecutionEvidenceRow r)
        {
            var inv = CultureInfo.InvariantCulture;
            var b = new StringBuilder();
            void Line(string key, string value) => b.Append(key).Append('=').Append(value ?? string.Empty).Append('\n');
            Line("evidence", "v1");
            Line("store", r.StoreId.ToString(inv));
            Line("job", r.FiscalJobId.ToString(inv));
            Line("profile", r.FiscalProfileId.ToString(inv));
            Line("fiscal_number", r.FiscalNumber);
            Line("operation", r.OperationType);
            Line("source", r.SourceDocumentId?.ToString(inv));
            Line("job_status", r.JobStatus);
            Line("payload_sha256", r.PayloadSha256);
            Line("envelope_payload_sha256", r.EnvelopePayloadSha256);
            Line("previous_xml_sha256", r.PreviousXmlSha256);
            Line("current_chain_sha256", r.CurrentChainSha256);
            Line("check_local_number", r.CheckLocalNumber?.ToString(inv));
            Line("shift", r.ShiftStatus);
            Line("activation", r.ActivationState);
            Line("plan_state", r.ExecutionPlanState);
            Line("plan_sha256", r.PlanSha256);
            Line("contract", r.ContractFingerprint);
            Line("protocol", r.ProtocolRevision);
            Line("runtime", r.RuntimeTypeId);
            Line("test_only", r.TestOnlyBoundaryVerified ? "1" : "0");
            Line("signer", r.SignerPublicKeyId);
            Line("xml_emitter", r.XmlEmitterId);
            Line("local_number_rule", r.LocalNumberRuleId);
            Line("executor_wired", r.RemoteExecutorWired ? "1" : "0");
            Line("production", r.ProductionExecutionEnabled ? "1" : "0");
            Line("state", r.EvidenceState);
            Line("block_reason", r.BlockReason);
            return b.ToString();
        }

        private static void Persist(SqliteConnection db, SqliteTransaction tx, PrroExecutionEvidenceRow row)
        {
            // Only the newest evidence row of the job is compared. A sequence of hashes A, B, A
            // therefore stores three rows, which keeps a history of changes.
            var last = PrroDb.Scalar(db, tx, "SELECT evidence_sha256 FROM prro_execution_evidence WHERE fiscal_job_id=@job ORDER BY id DESC LIMIT 1;", ("@job", row.FiscalJobId)) as string;
            if (string.Equals(last, row.EvidenceSha256, StringComparison.Ordinal)) return;
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_execution_evidence(store_id, fiscal_job_id, fiscal_profile_id, evidence_state, evidence_sha256, plan_sha256, contract_fingerprint, block_reason, canonical_evidence, captured_at)
VALUES(@store, @job, @profile, @state, @sha, @plan, @contract, @reason, @text, @now);",
                ("@store", row.StoreId), ("@job", row.FiscalJobId), ("@profile", row.FiscalProfileId), ("@state", row.EvidenceState), ("@sha", row.EvidenceSha256),
                ("@plan", row.PlanSha256), ("@contract", row.ContractFingerprint), ("@reason", row.BlockReason), ("@text", row.CanonicalEvidence), ("@now", PrroDb.Date(row.CapturedAt)));
        }

        /// <summary>
        /// The limit is clamped to 1..5000; for example, 0 gives 1 and 10000 gives 5000.
        /// </summary>
        public List<PrroExecutionEvidenceHistoryRow> GetHistory(long storeId, int limit)
        {
            using var db = PrroSchema.Open();
            var result = new List<PrroExecutionEvidenceHistoryRow>();
            using var cmd = PrroDb.Command(db, null, @"
SELECT id, fiscal_job_id, fiscal_profile_id, evidence_state, evidence_sha256, plan_sha256, contract_fingerprint, block_reason, captured_at
FROM prro_execution_evidence WHERE store_id=@store ORDER BY id DESC LIMIT @limit;", ("@store", storeId), ("@limit", Math.Max(1, Math.Min(5000, limit))));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                result.Add(new PrroExecutionEvidenceHistoryRow
                {
                    Id = r.GetInt64(0),
                    FiscalJobId = r.GetInt64(1),
                    FiscalProfileId = r.GetInt64(2),
                    EvidenceState = PrroDb.Str(r, 3),
                    EvidenceSha256 = PrroDb.Str(r, 4),
                    PlanSha256 = PrroDb.Str(r, 5),
                    ContractFingerprint = PrroDb.Str(r, 6),
                    BlockReason = PrroDb.Str(r, 7),
                    CapturedAt = PrroDb.DateOf(r, 8)
                });
            return result;
        }
    }

    /// <summary>
    /// One-shot TEST sessions: an operator arms one execution-ready job for five minutes, bound to
    /// the exact evidence, plan and contract it was armed on; any change invalidates it.
    /// </summary>
    public sealed class PrroExecutionSessionService
    {
        /// <summary>
        /// An armed session expires this long after arming; Build ends it once the time has passed.
        /// </summary>
        public static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(5);

        public PrroExecutionSessionSnapshot GetSnapshot(long storeId)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var snapshot = Build(db, tx, storeId);
            tx.Commit();
            return snapshot;
        }

        /// <summary>
        /// Rebuilds evidence for the whole store and first ends every armed session that has
        /// expired or no longer matches. Eligibility is judged after that, so an ended session no
        /// longer counts as active.
        /// </summary>
        internal static PrroExecutionSessionSnapshot Build(SqliteConnection db, SqliteTransaction tx, long storeId)
        {
            var contract = PrroNativeRuntimeRegistry.GetContract();
            var evidence = PrroExecutionEvidenceService.Capture(db, tx, storeId, contract);
            var snapshot = new PrroExecutionSessionSnapshot { StoreId = storeId, Contract = contract };
            var now = DateTime.UtcNow;
            foreach (var e in evidence.Jobs)
            {
                var session = LatestSession(db, tx, e.FiscalJobId);
                if (session != null && session.IsArmed)
                {
                    string invalid = null;
                    // Expiry is checked before hash changes. Evidence, plan and fingerprint are
                    // compared with exact ordinal string equality.
                    if (session.IsExpired(now)) invalid = PrroExecutionSessionStates.Expired;
                    else if (session.EvidenceSha256 != e.EvidenceSha256 || session.PlanSha256 != e.PlanSha256 || session.ContractFingerprint != contract.ContractFingerprint)
                        invalid = PrroExecutionSessionStates.Invalidated;
                    if (invalid != null)
                    {
                        EndSession(db, tx, session, invalid, invalid == PrroExecutionSessionStates.Expired ? "Session expired." : "Evidence/plan/contract changed after arm.");
                        // The session is reread so that ActiveSession reflects the row just ended
                        // rather than the stale Armed copy.
                        session = LatestSession(db, tx, e.FiscalJobId);
                    }
                }
                var row = new PrroExecutionSessionCandidateRow
                {
                    StoreId = storeId,
                    FiscalJobId = e.FiscalJobId,
                    FiscalProfileId = e.FiscalProfileId,
                    FiscalProfileName = e.FiscalProfileName,
                    LegalEntityName = e.LegalEntityName,
                    FiscalNumber = e.FiscalNumber,
                    OperationType = e.OperationType,
                    SourceDocumentId = e.SourceDocumentId,
                    JobStatus = e.JobStatus,
                    EvidenceState = e.EvidenceState,
                    EvidenceSha256 = e.EvidenceSha256,
                    PlanSha256 = e.PlanSha256,
                    ContractFingerprint = contract.ContractFingerprint,
                    TestOnlyBoundaryVerified = contract.TestOnlyBoundaryVerified,
                    RemoteExecutorWired = contract.RemoteSaleReturnExecutionWired,
                    ProductionExecutionEnabled = contract.ProductionExecutionEnabled,
                    ActiveSession = session
                };
                // Eligibility takes the first matching rule: NeedsReview; Blocked when evidence is
                // not ExecutionReady; Blocked without a TEST boundary; Blocked when production is
                // enabled; Blocked when a handoff exists; otherwise Armable.
                if (e.NeedsReview) { row.EligibilityState = PrroExecutionSessionEligibilityStates.NeedsReview; row.BlockReason = e.BlockReason; }
                else if (!e.IsExecutionReady) { row.EligibilityState = PrroExecutionSessionEligibilityStates.Blocked; row.BlockReason = e.BlockReason ?? "Evidence не EXECUTION READY."; }
                else if (!contract.TestOnlyBoundaryVerified) { row.EligibilityState = PrroExecutionSessionEligibilityStates.Blocked; row.BlockReason = "TEST-only межа не підтверджена."; }
                else if (contract.ProductionExecutionEnabled) { row.EligibilityState = PrroExecutionSessionEligibilityStates.Blocked; row.BlockReason = "Production execution заборонено."; }
                else if (PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM prro_native_transport_handoffs WHERE fiscal_job_id=@job AND state IN ('Prepared','TransportStarted','NeedsReview');", ("@job", e.FiscalJobId)) > 0)
                { row.EligibilityState = PrroExecutionSessionEligibilityStates.Blocked; row.BlockReason = "Для job уже є transport handoff."; }
                else row.EligibilityState = PrroExecutionSessionEligibilityStates.Armable;
                snapshot.Jobs.Add(row);
            }
            return snapshot;
        }

        /// <summary>
        /// Rebuilds within the same write transaction as the insert, so the eligibility check and
        /// the new session rest on the same data. Throws when the job is not an unfinished job of
        /// this store, is already armed, or is not armable.
        /// </summary>
        public PrroExecutionSessionRow Arm(long storeId, long fiscalJobId, long userId)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var candidate = Build(db, tx, storeId).Jobs.FirstOrDefault(x => x.FiscalJobId == fiscalJobId)
                ?? throw new InvalidOperationException("Job #" + fiscalJobId + " не є незавершеним fiscal job цього магазину.");
            if (candidate.HasArmedSession) throw new InvalidOperationException("Для job #" + fiscalJobId + " уже є Armed session.");
            if (!candidate.IsArmable) throw new InvalidOperationException(candidate.BlockReason ?? "Job не можна armed.");
            // 32 random bytes give a 64-character lowercase hex nonce.
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var nonce = string.Concat(bytes.Select(x => x.ToString("x2", CultureInfo.InvariantCulture)));
            var now = DateTime.UtcNow;
            // The stored hashes and fingerprint are those of the candidate; later Builds compare
            // them to invalidate the session.
            var id = PrroDb.Insert(db, tx, @"
INSERT INTO prro_execution_sessions(store_id, fiscal_job_id, fiscal_profile_id, session_nonce, evidence_sha256, plan_sha256, contract_fingerprint, state, armed_by_user_id, armed_at, expires_at)
VALUES(@store, @job, @profile, @nonce, @evidence, @plan, @contract, 'Armed', @user, @now, @expires);",
                ("@store", storeId), ("@job", fiscalJobId), ("@profile", candidate.FiscalProfileId), ("@nonce", nonce), ("@evidence", candidate.EvidenceSha256),
                ("@plan", candidate.PlanSha256), ("@contract", candidate.ContractFingerprint), ("@user", userId), ("@now", now), ("@expires", now + SessionLifetime));
            Event(db, tx, storeId, fiscalJobId, candidate.FiscalProfileId, id, "Armed", "Armed by user #" + userId + "; evidence " + candidate.EvidenceSha256);
            tx.Commit();
            // The row is reread after the commit, with no transaction, so the returned row is the
            // one just inserted.
            return LatestSession(db, null, fiscalJobId);
        }

        /// <summary>
        /// Returns false rather than throwing when there is no session, when it is not Armed, or
        /// when it belongs to another store.
        /// </summary>
        public bool Cancel(long storeId, long fiscalJobId, long userId)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var session = LatestSession(db, tx, fiscalJobId);
            if (session == null || !session.IsArmed || session.StoreId != storeId) return false;
            EndSession(db, tx, session, PrroExecutionSessionStates.Cancelled, "Cancelled by user #" + userId + " before transport handoff.");
            tx.Commit();
            return true;
        }

        public List<PrroExecutionSessionEvent> GetRecentEvents(long storeId, int limit)
        {
            using var db = PrroSchema.Open();
            var result = new List<PrroExecutionSessionEvent>();
            using var cmd = PrroDb.Command(db, null, @"
SELECT id, store_id, fiscal_job_id, fiscal_profile_id, session_id, event_type, details, created_at
FROM prro_execution_session_events WHERE store_id=@store ORDER BY id DESC LIMIT @limit;", ("@store", storeId), ("@limit", Math.Max(1, Math.Min(5000, limit))));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                result.Add(new PrroExecutionSessionEvent
                {
                    Id = r.GetInt64(0),
                    StoreId = r.GetInt64(1),
                    FiscalJobId = r.GetInt64(2),
                    FiscalProfileId = r.GetInt64(3),
                    SessionId = PrroDb.NLong(r, 4),
                    EventType = PrroDb.Str(r, 5),
                    Details = PrroDb.Str(r, 6),
                    CreatedAt = PrroDb.DateOf(r, 7)
                });
            return result;
        }

        /// <summary>
        /// Returns the session with the highest id for the job, or null if there is none. Both
        /// times are converted to UTC so they compare with DateTime.UtcNow in Build.
        /// </summary>
        internal static PrroExecutionSessionRow LatestSession(SqliteConnection db, SqliteTransaction tx, long fiscalJobId)
        {
            using var cmd = PrroDb.Command(db, tx, @"
SELECT id, store_id, fiscal_job_id, fiscal_profile_id, session_nonce, evidence_sha256, plan_sha256, contract_fingerprint, state, armed_by_user_id,
       armed_at, expires_at, consumed_at, invalidated_at, reason
FROM prro_execution_sessions WHERE fiscal_job_id=@job ORDER BY id DESC LIMIT 1;", ("@job", fiscalJobId));
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            return new PrroExecutionSessionRow
            {
                Id = r.GetInt64(0),
                StoreId = r.GetInt64(1),
                FiscalJobId = r.GetInt64(2),
                FiscalProfileId = r.GetInt64(3),
                SessionNonce = PrroDb.Str(r, 4),
                EvidenceSha256 = PrroDb.Str(r, 5),
                PlanSha256 = PrroDb.Str(r, 6),
                ContractFingerprint = PrroDb.Str(r, 7),
                State = PrroDb.Str(r, 8),
                ArmedByUserId = PrroDb.Long(r, 9),
                ArmedAt = PrroDb.DateOf(r, 10).ToUniversalTime(),
                ExpiresAt = PrroDb.DateOf(r, 11).ToUniversalTime(),
                ConsumedAt = PrroDb.NDate(r, 12),
                InvalidatedAt = PrroDb.NDate(r, 13),
                Reason = PrroDb.Str(r, 14)
            };
        }

        /// <summary>
        /// The UPDATE changes a row only while it is still Armed. Consumed sets consumed_at;
        /// Expired, Invalidated and Cancelled set invalidated_at.
        /// </summary>
        internal static void EndSession(SqliteConnection db, SqliteTransaction tx, PrroExecutionSessionRow session, string state, string reason)
        {
            var now = PrroDb.Now();
            PrroDb.Execute(db, tx, @"
UPDATE prro_execution_sessions SET state=@state, reason=@reason,
       consumed_at=CASE WHEN @state='Consumed' THEN @now ELSE consumed_at END,
       invalidated_at=CASE WHEN @state IN ('Expired','Invalidated','Cancelled') THEN @now ELSE invalidated_at END
WHERE id=@id AND state='Armed';", ("@state", state), ("@reason", reason), ("@now", now), ("@id", session.Id));
            Event(db, tx, session.StoreId, session.FiscalJobId, session.FiscalProfileId, session.Id, state, reason);
        }

        /// <summary>
        /// Events are only inserted, never updated, which gives an append-only log read by
        /// GetRecentEvents.
        /// </summary>
        internal static void Event(SqliteConnection db, SqliteTransaction tx, long storeId, long jobId, long profileId, long? sessionId, string type, string details)
        {
            PrroDb.Execute(db, tx, @"
INSERT INTO prro_execution_session_events(store_id, fiscal_job_id, fiscal_profile_id, session_id, event_type, details, created_at)
VALUES(@store, @job, @profile, @session, @type, @details, @now);",
                ("@store", storeId), ("@job", jobId), ("@profile", profileId), ("@session", sessionId), ("@type", type), ("@details", details), ("@now", PrroDb.Now()));
        }
    }
}
