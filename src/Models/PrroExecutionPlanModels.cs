/*
 * View models for the PRRO execution plan, the native execution dashboard and execution sessions.
 * They are mostly plain property bags, with computed properties that turn string states into
 * flags, counts and display text. Snapshot types hold lists of rows and derive their totals by
 * counting row flags, so each count reflects the list at the moment it is read. State comparisons
 * are ordinal and case-sensitive, and a state string that matches none of the known values falls
 * through to a blocked or closed default. Hashes, nonces and fingerprints are shortened for
 * display by a private helper that is repeated in three row types.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OutPOSt.Models;

/// <summary>
/// Summarizes one store's plan rows. Every count is recomputed from Jobs on each read, so it always
/// matches the current list, but each access rescans it.
/// </summary>
public sealed class PrroExecutionPlanSnapshot
{
    public long StoreId { get; set; }
    public PrroProtocolContractSnapshot Contract { get; set; } = new();
    public List<PrroExecutionPlanRow> Jobs { get; set; } = new();

    public int DryRunReadyJobs => Jobs.Count(x => x.IsDryRunReady);
    public int ExecutionReadyJobs => Jobs.Count(x => x.IsExecutionReady);
    public int ReviewJobs => Jobs.Count(x => x.NeedsReview);
    /// <summary>
    /// Blocked is the remainder, so it includes every row whose State is none of the three
    /// recognised values, including null or misspelled ones. For example, 10 jobs with 3 dry-run
    /// ready, 2 execution ready and 1 review gives 4 blocked.
    /// </summary>
    public int BlockedJobs => Jobs.Count - DryRunReadyJobs - ExecutionReadyJobs - ReviewJobs;
    public string Summary => $"jobs: {Jobs.Count} · dry-run ready: {DryRunReadyJobs} · execution ready: {ExecutionReadyJobs} · blocked: {BlockedJobs} · review: {ReviewJobs}";
}

/// <summary>
/// Holds one fiscal job's planning facts (job, payload, envelope, hash chain, shift and activation)
/// together with the resulting State and BlockReason.
/// </summary>
public sealed class PrroExecutionPlanRow
{
    public long StoreId { get; set; }
    public long FiscalJobId { get; set; }
    public long FiscalProfileId { get; set; }
    public string FiscalProfileName { get; set; }
    public string LegalEntityName { get; set; }
    public string FiscalNumber { get; set; }
    public string OperationType { get; set; }
    public long? SourceDocumentId { get; set; }
    public string JobStatus { get; set; }
    public string IdempotencyKey { get; set; }
    public string ExternalRequestId { get; set; }
    public DateTime? SendStartedAt { get; set; }
    public long? PayloadSnapshotId { get; set; }
    public string PayloadStatus { get; set; }
    public string PayloadSha256 { get; set; }
    public string PayloadProtocolRevision { get; set; }
    public string XmlSchemaStatus { get; set; }
    public string EnvelopeState { get; set; }
    public int? CheckLocalNumber { get; set; }
    public string EnvelopePayloadSha256 { get; set; }
    public string EnvelopePreviousXmlSha256 { get; set; }
    public string ChainTrustState { get; set; }
    public string CurrentPreviousXmlSha256 { get; set; }
    public string ShiftStatus { get; set; }
    public string ActivationState { get; set; }
    public string State { get; set; }
    public string BlockReason { get; set; }
    public string ContractFingerprint { get; set; }
    public string PlanSha256 { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// State matches are ordinal, so a differently cased value or one with trailing spaces matches
    /// none of these flags and the row counts as blocked.
    /// </summary>
    public bool IsDryRunReady => string.Equals(State, "DryRunReady", StringComparison.Ordinal);
    public bool IsExecutionReady => string.Equals(State, "ExecutionReady", StringComparison.Ordinal);
    public bool NeedsReview => string.Equals(State, "NeedsReview", StringComparison.Ordinal);

    /// <summary>
    /// A missing profile name falls back to a localized placeholder, and a missing legal entity
    /// name falls back to a dash.
    /// </summary>
    public string ProfileDisplay => $"{FiscalProfileName ?? Infrastructure.LocalizationService.T("ПРРО")} · {LegalEntityName ?? "—"}";
    /// <summary>
    /// The source document suffix appears only when SourceDocumentId has a value. For example, job
    /// 42 with operation Sale and document 7 renders "#42 · Sale #7".
    /// </summary>
    public string JobDisplay => $"#{FiscalJobId} · {OperationType ?? "—"}{(SourceDocumentId.HasValue ? " #" + SourceDocumentId.Value : string.Empty)}";
    /// <summary>
    /// Any value other than the three known states is shown as BLOCKED, which matches how
    /// BlockedJobs counts it.
    /// </summary>
    public string StateDisplay => IsExecutionReady ? "EXECUTION READY" : (IsDryRunReady ? "DRY-RUN READY" : (NeedsReview ? "NEEDS REVIEW" : "BLOCKED"));
    public string LocalNumberDisplay => CheckLocalNumber?.ToString() ?? "—";
    public string PayloadHashDisplay => Short(PayloadSha256);
    public string PreviousHashDisplay => Short(EnvelopePreviousXmlSha256);
    public string PlanHashDisplay => Short(PlanSha256);
    public string ContractDisplay => Short(ContractFingerprint);
    /// <summary>
    /// Unlike JobDisplay, a null OperationType here yields empty text rather than a dash.
    /// </summary>
    public string SourceDisplay => $"{OperationType}{(SourceDocumentId.HasValue ? " #" + SourceDocumentId.Value : string.Empty)}";

    /// <summary>
    /// Keeps at most the first 12 characters and always appends an ellipsis, even when the value is
    /// shorter; null or whitespace becomes a dash. For example, a 64-character hex hash shows 12
    /// characters plus "…", while "abc" shows "abc…".
    /// </summary>
    private static string Short(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
}

/// <summary>
/// Records one transition of a job's plan, keeping both the previous and new state and plan hash
/// alongside the contract fingerprint in force.
/// </summary>
public sealed class PrroExecutionPlanEvent
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public long FiscalJobId { get; set; }
    public long FiscalProfileId { get; set; }
    public string PreviousState { get; set; }
    public string NewState { get; set; }
    public string PreviousPlanSha256 { get; set; }
    public string NewPlanSha256 { get; set; }
    public string ContractFingerprint { get; set; }
    public string Details { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class PrroNativeExecutionSettings
{
    public long StoreId { get; set; }
    public bool SimulatorEnabled { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Only the exact ordinal value "Block" turns this on. The default "Observe", and any other
    /// value, leaves the cashier unblocked.
    /// </summary>
    public bool BlocksCashier => string.Equals(CashierPreflightMode, "Block", StringComparison.Ordinal);
    public string CashierPreflightMode { get; set; } = "Observe";
    /// <summary>
    /// Defaults to 90 seconds when nothing else is assigned.
    /// </summary>
    public int LeaseSeconds { get; set; } = 90;
}

public sealed class PrroNativeShiftState
{
    public long StoreId { get; set; }
    public long FiscalProfileId { get; set; }
    public string FiscalProfileName { get; set; }
    public string FiscalNumber { get; set; }
    public long LegalEntityId { get; set; }
    public string LegalEntityName { get; set; }
    /// <summary>
    /// A new instance starts as Closed, so a profile with no stored shift reads as closed.
    /// </summary>
    public string Status { get; set; } = "Closed";
    public string ShiftToken { get; set; }
    public DateTime? OpenedAt { get; set; }
    public DateTime? LastXReportAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    public string LastError { get; set; }
    public DateTime UpdatedAt { get; set; }

    public bool IsOpen => string.Equals(Status, "Open", StringComparison.Ordinal);
    public bool NeedsReview => string.Equals(Status, "NeedsReview", StringComparison.Ordinal);
    /// <summary>
    /// Any status outside the four listed ones, including null and "Closed" itself, gets the closed
    /// label.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        "Opening" => Infrastructure.LocalizationService.T("Відкривається"),
        "Open" => Infrastructure.LocalizationService.T("Відкрита"),
        "Closing" => Infrastructure.LocalizationService.T("Закривається"),
        "NeedsReview" => Infrastructure.LocalizationService.T("Потрібна звірка"),
        _ => Infrastructure.LocalizationService.T("Закрита")
    };
}

public sealed class PrroNativeFiscalQueueCounts
{
    public int Pending { get; set; }
    public int Preparing { get; set; }
    public int Sending { get; set; }
    public int Done { get; set; }
    public int Error { get; set; }
    public int NeedsReview { get; set; }
    public int Cancelled { get; set; }

    /// <summary>
    /// Blocking covers every status except Done and Cancelled, and Attention is the subset that is
    /// in flight or failed. For example, Pending 2, Preparing 0, Sending 1, Error 0 and NeedsReview
    /// 1 gives Blocking 4 and Attention 2.
    /// </summary>
    public int Blocking => Pending + Preparing + Sending + Error + NeedsReview;
    public int Attention => Sending + Error + NeedsReview;
    /// <summary>
    /// Only Pending jobs count as runnable; Preparing or Sending jobs do not.
    /// </summary>
    public bool HasRunnable => Pending > 0;
    public string Display => $"Pending {Pending} · Sending {Sending} · NeedsReview {NeedsReview} · Error {Error}";
}

public sealed class PrroNativeServiceJobRecord
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public long FiscalProfileId { get; set; }
    public string OperationType { get; set; }
    public string IdempotencyKey { get; set; }
    public string Status { get; set; }
    public bool SimulatorOnly { get; set; }
    public string LastError { get; set; }
    public string LastTransitionNote { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? PreparingAt { get; set; }
    public DateTime? SendStartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Only "XReport" and "ZReport" get their own labels. Every other value, null included, gets
    /// the third localized label.
    /// </summary>
    public string OperationDisplay => OperationType == "XReport" ? Infrastructure.LocalizationService.T("X-звіт") : OperationType == "ZReport" ? Infrastructure.LocalizationService.T("Z-звіт") : Infrastructure.LocalizationService.T("Відкрити зміну");
}

/// <summary>
/// Combines one profile's shift, fiscal queue counts, optional service job, lease holder and last
/// dispatch outcome into a single dashboard row.
/// </summary>
public sealed class PrroNativeProfileExecutionRow
{
    public PrroNativeShiftState Shift { get; set; } = new();
    public PrroNativeFiscalQueueCounts Fiscal { get; set; } = new();
    public PrroNativeServiceJobRecord? ServiceJob { get; set; }
    public bool LeaseBusy { get; set; }
    public string LeaseOwner { get; set; }
    public DateTime? LeaseExpiresAt { get; set; }
    public string DispatchKind { get; set; }
    public string DispatchMessage { get; set; }
    /// <summary>
    /// The profile id is read from Shift, so Shift must be filled before the row is keyed or
    /// compared.
    /// </summary>
    public long FiscalProfileId => Shift.FiscalProfileId;
    /// <summary>
    /// FiscalProfileName has no fallback here, so a null name concatenates as empty text and the
    /// display then starts with " · ".
    /// </summary>
    public string ProfileDisplay => Shift.FiscalProfileName + " · " + (Shift.LegalEntityName ?? "—");
    /// <summary>
    /// The service part is appended only when a service job exists, and shows its operation label
    /// and raw status separated by a slash.
    /// </summary>
    public string QueueDisplay => Fiscal.Display + (ServiceJob == null ? string.Empty : " · Service: " + ServiceJob.OperationDisplay + "/" + ServiceJob.Status);
    /// <summary>
    /// Prefers the message, then the kind, then a dash.
    /// </summary>
    public string DispatchDisplay => DispatchMessage ?? DispatchKind ?? "—";
}

public sealed class PrroNativeExecutionSnapshot
{
    public long StoreId { get; set; }
    public PrroNativeExecutionSettings Settings { get; set; } = new();
    public List<PrroNativeProfileExecutionRow> Profiles { get; set; } = new();
    public int OpenProfiles => Profiles.Count(x => x.Shift.IsOpen);
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the service-job status is checked only when
    /// ServiceJob is not null. A profile that meets several conditions is still counted once.
    /// </summary>
    public int AttentionProfiles => Profiles.Count(x => x.Shift.NeedsReview || x.Fiscal.Attention > 0 || x.ServiceJob != null && (x.ServiceJob.Status == "Error" || x.ServiceJob.Status == "NeedsReview"));
    public string Summary => Infrastructure.LocalizationService.T("ПРРО: ") + Profiles.Count + Infrastructure.LocalizationService.T(" · відкрито змін: ") + OpenProfiles + Infrastructure.LocalizationService.T(" · увага: ") + AttentionProfiles;
}

public sealed class PrroNativeSagaExecutionGate
{
    public bool Applicable { get; set; }
    public bool Allowed { get; set; }
    public bool RequiresAttention { get; set; }
    public string Message { get; set; }
    public List<long> FiscalProfileIds { get; set; } = new();
}

public sealed class PrroNativeSimulatorResult
{
    public int ProfileCount { get; set; }
    public int Steps { get; set; }
    public bool Success { get; set; }
    public List<string> Log { get; set; } = new();
    /// <summary>
    /// For example, a successful run over 2 profiles with 14 steps reads "PASS · profiles=2 ·
    /// steps=14".
    /// </summary>
    public string Summary => (Success ? "PASS" : "FAIL") + " · profiles=" + ProfileCount + " · steps=" + Steps;
}

/// <summary>
/// Counts the records changed by one recovery pass, with one counter per kind of transition.
/// </summary>
public sealed class PrroNativeRecoveryResult
{
    public int ServicePreparingReturnedToPending { get; set; }
    public int ServiceSendingMovedToNeedsReview { get; set; }
    public int ShiftTransitionsMovedToNeedsReview { get; set; }
    public int ExpiredLeasesRemoved { get; set; }
}

/// <summary>
/// Represents one arming session for a fiscal job, bound to the evidence hash, plan hash and
/// contract fingerprint that were current when it was armed.
/// </summary>
public sealed class PrroExecutionSessionRow
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public long FiscalJobId { get; set; }
    public long FiscalProfileId { get; set; }
    public string SessionNonce { get; set; }
    public string EvidenceSha256 { get; set; }
    public string PlanSha256 { get; set; }
    public string ContractFingerprint { get; set; }
    public string State { get; set; }
    public long ArmedByUserId { get; set; }
    public DateTime ArmedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? ConsumedAt { get; set; }
    public DateTime? InvalidatedAt { get; set; }
    public string Reason { get; set; }

    public bool IsArmed => string.Equals(State, "Armed", StringComparison.Ordinal);
    /// <summary>
    /// Only armed sessions can be expired, and the comparison is inclusive, so a session is already
    /// expired at its exact ExpiresAt instant. ExpiresAt is compared with the argument as is,
    /// without any time-zone conversion.
    /// </summary>
    public bool IsExpired(DateTime utcNow) => IsArmed && ExpiresAt <= utcNow;
    public string NonceDisplay => Short(SessionNonce);
    public string EvidenceDisplay => Short(EvidenceSha256);
    public string PlanDisplay => Short(PlanSha256);
    public string ContractDisplay => Short(ContractFingerprint);

    private static string Short(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
}

/// <summary>
/// Represents one job's eligibility for arming a session, with the boundary flags and the session
/// that is currently attached, if any.
/// </summary>
public sealed class PrroExecutionSessionCandidateRow
{
    public long StoreId { get; set; }
    public long FiscalJobId { get; set; }
    public long FiscalProfileId { get; set; }
    public string FiscalProfileName { get; set; }
    public string LegalEntityName { get; set; }
    public string FiscalNumber { get; set; }
    public string OperationType { get; set; }
    public long? SourceDocumentId { get; set; }
    public string JobStatus { get; set; }
    public string EvidenceState { get; set; }
    public string EvidenceSha256 { get; set; }
    public string PlanSha256 { get; set; }
    public string ContractFingerprint { get; set; }
    public bool TestOnlyBoundaryVerified { get; set; }
    public bool RemoteExecutorWired { get; set; }
    public bool ProductionExecutionEnabled { get; set; }
    public string EligibilityState { get; set; }
    public string BlockReason { get; set; }
    public PrroExecutionSessionRow? ActiveSession { get; set; }

    public bool IsArmable => string.Equals(EligibilityState, "Armable", StringComparison.Ordinal);
    public bool NeedsReview => string.Equals(EligibilityState, "NeedsReview", StringComparison.Ordinal);
    /// <summary>
    /// This is false both when there is no active session and when the session is in a state other
    /// than Armed.
    /// </summary>
    public bool HasArmedSession => ActiveSession?.IsArmed == true;

    public string ProfileDisplay => $"{FiscalProfileName ?? Infrastructure.LocalizationService.T("ПРРО")} · {LegalEntityName ?? "—"}";
    public string JobDisplay => $"#{FiscalJobId} · {OperationType ?? "—"}{(SourceDocumentId.HasValue ? " #" + SourceDocumentId.Value : string.Empty)}";
    /// <summary>
    /// NeedsReview is checked before Armable, and every other eligibility value, null included,
    /// shows as BLOCKED.
    /// </summary>
    public string EligibilityDisplay => NeedsReview ? "NEEDS REVIEW" : (IsArmable ? "ARMABLE" : "BLOCKED");
    /// <summary>
    /// The expiry is appended only for armed sessions. It goes through ToLocalTime, which treats
    /// unspecified values as UTC, and is shown as hours, minutes and seconds.
    /// </summary>
    public string SessionDisplay => ActiveSession == null ? "—" : $"{ActiveSession.State}{(ActiveSession.IsArmed ? $"{Infrastructure.LocalizationService.T(" · до ")}{ActiveSession.ExpiresAt.ToLocalTime():HH:mm:ss}" : string.Empty)}";
    public string EvidenceDisplay => Short(EvidenceSha256);
    public string PlanDisplay => Short(PlanSha256);
    public string ContractDisplay => Short(ContractFingerprint);

    private static string Short(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
}

public sealed class PrroExecutionSessionEvent
{
    public long Id { get; set; }
    public long StoreId { get; set; }
    public long FiscalJobId { get; set; }
    public long FiscalProfileId { get; set; }
    public long? SessionId { get; set; }
    public string EventType { get; set; }
    public string Details { get; set; }
    public DateTime CreatedAt { get; set; }
}
