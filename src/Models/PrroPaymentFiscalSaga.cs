/*
 * Defines plain data models for payment-and-fiscalization sagas, protocol activation, recovery and
 * routing health, with computed read-only properties that turn stored counts and status strings
 * into display text and readiness flags. Stored values arrive through setters, and every computed
 * property reads them again on each access, so nothing is cached and a change shows up at once.
 * Most status and state checks use exact ordinal comparison, so a value with other casing falls to
 * the default branch. Snapshots and reports gather rows and counts, and their Summary properties
 * build the lines shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    /// <summary>
    /// One saga row: the operation and source document it tracks, its current status code,
    /// timestamps, and per-stage counters for acquiring, fiscal and compensation work.
    /// </summary>
    public sealed class PrroPaymentFiscalSagaRecord
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string OperationType { get; set; }
        public long SourceDocumentId { get; set; }
        public string Status { get; set; }
        public bool HasCard { get; set; }
        public string LastError { get; set; }
        public string LastTransitionNote { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        /// <summary>
        /// There are three counters per stage (pending, done, attention), and ProgressDisplay sums
        /// each triple to get that stage's total.
        /// </summary>
        public int AcquiringPending { get; set; }
        public int AcquiringDone { get; set; }
        public int AcquiringAttention { get; set; }
        public int FiscalPending { get; set; }
        public int FiscalDone { get; set; }
        public int FiscalAttention { get; set; }
        public int CompensationPending { get; set; }
        public int CompensationDone { get; set; }
        public int CompensationAttention { get; set; }

        // Локалізовані (через LocalizationService.T()) рядки для відображення саги в UI;
        // обчислювані на льоту, у збереження не входять.
        public string OperationDisplay => string.Equals(OperationType, "Return", StringComparison.Ordinal)
            ? global::OutPOSt.Infrastructure.LocalizationService.T("Повернення")
            : global::OutPOSt.Infrastructure.LocalizationService.T("Продаж");

        /// <summary>
        /// Builds on the localized operation name; for example, a return with SourceDocumentId 42
        /// gives the return label followed by " #42".
        /// </summary>
        public string SourceDisplay => OperationDisplay + " #" + SourceDocumentId;

        /// <summary>
        /// Maps known status codes to localized labels. Any other code is shown as it is, and a
        /// null status shows as an em dash.
        /// </summary>
        public string StatusDisplay => Status switch
        {
            "AwaitAcquiring" => global::OutPOSt.Infrastructure.LocalizationService.T("Очікує оплату"),
            "AcquiringAttention" => global::OutPOSt.Infrastructure.LocalizationService.T("Оплата потребує уваги"),
            "AwaitFiscal" => global::OutPOSt.Infrastructure.LocalizationService.T("Очікує фіскалізацію"),
            "FiscalAttention" => global::OutPOSt.Infrastructure.LocalizationService.T("Фіскалізація потребує уваги"),
            "NeedsReview" => global::OutPOSt.Infrastructure.LocalizationService.T("Невизначений фіскальний результат"),
            "AwaitRefund" => global::OutPOSt.Infrastructure.LocalizationService.T("Очікує повернення коштів"),
            "RefundAttention" => global::OutPOSt.Infrastructure.LocalizationService.T("Refund потребує уваги"),
            "CompensationPending" => global::OutPOSt.Infrastructure.LocalizationService.T("Компенсація очікує"),
            "CompensationAttention" => global::OutPOSt.Infrastructure.LocalizationService.T("Компенсація потребує уваги"),
            "Completed" => global::OutPOSt.Infrastructure.LocalizationService.T("Завершено"),
            "Compensated" => global::OutPOSt.Infrastructure.LocalizationService.T("Скасовано з поверненням коштів"),
            "Cancelled" => global::OutPOSt.Infrastructure.LocalizationService.T("Скасовано"),
            _ => Status ?? "—"
        };

        /// <summary>
        /// With AcquiringDone=1, AcquiringPending=1, FiscalPending=1 and all other counters at 0,
        /// this gives "Acq 1/2 · Fiscal 0/1". The Reversal part is added only when the three
        /// compensation counters sum to more than zero.
        /// </summary>
        public string ProgressDisplay => "Acq " + AcquiringDone + "/" + (AcquiringDone + AcquiringPending + AcquiringAttention)
                                         + " · Fiscal " + FiscalDone + "/" + (FiscalDone + FiscalPending + FiscalAttention)
                                         + ((CompensationDone + CompensationPending + CompensationAttention) > 0
                                             ? " · Reversal " + CompensationDone + "/" + (CompensationDone + CompensationPending + CompensationAttention)
                                             : string.Empty);
    }

    /// <summary>
    /// Links a saga to one job, identified by job kind and job id, with the role that job has in
    /// the saga.
    /// </summary>
    public sealed class PrroPaymentFiscalSagaJobLink
    {
        public long Id { get; set; }
        public long SagaId { get; set; }
        public string JobKind { get; set; }
        public long JobId { get; set; }
        public string Role { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Per-status counts for one stage of a saga snapshot.
    /// </summary>
    public sealed class PrroSagaStatusCounts
    {
        public int Pending { get; set; }
        public int Preparing { get; set; }
        public int Sending { get; set; }
        public int Done { get; set; }
        public int Declined { get; set; }
        public int Error { get; set; }
        public int NeedsReview { get; set; }
        public int Cancelled { get; set; }
        /// <summary>
        /// Total sums all eight statuses. InProgress and Attention are disjoint subsets, and Done
        /// and Cancelled belong to neither.
        /// </summary>
        public int Total => Pending + Preparing + Sending + Done + Declined + Error + NeedsReview + Cancelled;
        public int InProgress => Pending + Preparing + Sending;
        public int Attention => Declined + Error + NeedsReview;
        /// <summary>
        /// An empty stage (Total 0) is never AllDone. Any cancelled item also keeps it false; for
        /// example, Done=3 and Cancelled=1 give Total 4, so AllDone is false.
        /// </summary>
        public bool AllDone => Total > 0 && Done == Total;
        public bool HasUncertain => NeedsReview > 0;
    }

    /// <summary>
    /// Groups a saga with status counts for each stage and its job links. The count objects and the
    /// list start non-null, but Saga starts null until assigned.
    /// </summary>
    public sealed class PrroPaymentFiscalSagaSnapshot
    {
        public PrroPaymentFiscalSagaRecord Saga { get; set; }
        public PrroSagaStatusCounts PrimaryAcquiring { get; set; } = new PrroSagaStatusCounts();
        public PrroSagaStatusCounts Fiscal { get; set; } = new PrroSagaStatusCounts();
        public PrroSagaStatusCounts Refund { get; set; } = new PrroSagaStatusCounts();
        public PrroSagaStatusCounts Compensation { get; set; } = new PrroSagaStatusCounts();
        public List<PrroPaymentFiscalSagaJobLink> Links { get; set; } = new List<PrroPaymentFiscalSagaJobLink>();
    }

    /// <summary>
    /// Outcome of evaluating a saga: the status to move to, whether to enqueue fiscal work, whether
    /// to release the refund gate, whether the saga is complete, plus a note.
    /// </summary>
    public sealed class PrroPaymentFiscalSagaDecision
    {
        public string Status { get; set; }
        public bool EnqueueFiscal { get; set; }
        public bool ReleaseRefundGate { get; set; }
        public bool Completed { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// Tallies from one recovery pass: one counter for each kind of change, plus failures.
    /// </summary>
    public sealed class PrroPaymentFiscalSagaRecoveryResult
    {
        public int Refreshed { get; set; }
        public int MovedToNeedsReview { get; set; }
        public int FiscalPreparingReturnedToPending { get; set; }
        public int FiscalSendingMovedToNeedsReview { get; set; }
        public int Failed { get; set; }
    }

    /// <summary>
    /// Contract snapshot whose flags combine into layered readiness. Diagnostics and protocol
    /// readiness together give activation readiness, which in turn is required for execution
    /// readiness.
    /// </summary>
    public sealed class PrroProtocolContractSnapshot
    {
        public string RequiredProtocolRevision { get; set; }
        public bool RuntimeConfigured { get; set; }
        public string RuntimeTypeId { get; set; }
        public string RuntimeMessage { get; set; }
        public bool TestOnlyBoundaryVerified { get; set; }
        public string EndpointDisplay { get; set; }
        public bool SignerConfigured { get; set; }
        public string SignerPublicKeyId { get; set; }

        public bool XmlEmitterVerified { get; set; }
        public string XmlEmitterId { get; set; }
        public string XmlEmitterProtocolRevision { get; set; }
        public string XmlEmitterMessage { get; set; }

        public bool RegularLocalNumberRuleVerified { get; set; }
        public string LocalNumberProtocolRevision { get; set; }
        public string LocalNumberRuleId { get; set; }
        public string LocalNumberRuleMessage { get; set; }

        public bool TransportExecutorConfigured { get; set; }
        public bool TransportExecutorTestOnlyVerified { get; set; }
        public string TransportExecutorId { get; set; }
        public string TransportExecutorEndpoint { get; set; }
        public string TransportExecutorMessage { get; set; }

        public bool RemoteSaleReturnExecutionWired { get; set; }
        public bool ProductionExecutionEnabled { get; set; }
        public string ContractFingerprint { get; set; }

        /// <summary>
        /// True only when both the XML emitter and the local-number rule report exactly the
        /// required revision. string.Equals treats two nulls as equal, so if all three revisions
        /// are null the check also passes.
        /// </summary>
        public bool ProtocolRevisionMatches
            => string.Equals(RequiredProtocolRevision, XmlEmitterProtocolRevision, StringComparison.Ordinal)
            && string.Equals(RequiredProtocolRevision, LocalNumberProtocolRevision, StringComparison.Ordinal);

        /// <summary>
        /// Diagnostics readiness needs the runtime configured, the TEST-only boundary verified and
        /// a signer configured.
        /// </summary>
        public bool DiagnosticsComponentsReady
            => RuntimeConfigured && TestOnlyBoundaryVerified && SignerConfigured;

        public bool ProtocolComponentsReady
            => XmlEmitterVerified && RegularLocalNumberRuleVerified && ProtocolRevisionMatches;

        /// <summary>
        /// Activation readiness requires production execution to be off. Setting
        /// ProductionExecutionEnabled makes this and ExecutionComponentsReady false even when every
        /// component is verified.
        /// </summary>
        public bool ActivationComponentsReady
            => DiagnosticsComponentsReady && ProtocolComponentsReady && !ProductionExecutionEnabled;

        /// <summary>
        /// Execution readiness adds only the wired Sale/Return executor on top of activation
        /// readiness.
        /// </summary>
        public bool ExecutionComponentsReady
            => ActivationComponentsReady && RemoteSaleReturnExecutionWired;

        public string RuntimeDisplay => RuntimeConfigured ? "runtime READY" : "runtime BLOCKED";
        public string EndpointDisplayText => TestOnlyBoundaryVerified ? "TEST-only VERIFIED" : "TEST-only NOT VERIFIED";
        public string SignerDisplay => SignerConfigured ? "KEP READY" : "KEP BLOCKED";
        public string XmlDisplay => XmlEmitterVerified ? "XML VERIFIED" : "XML UNVERIFIED";
        public string NumberingDisplay => RegularLocalNumberRuleVerified ? "local_number VERIFIED" : "local_number UNVERIFIED";
        /// <summary>
        /// A null executor id shows as an em dash in either branch.
        /// </summary>
        public string TransportDisplay => RemoteSaleReturnExecutionWired
            ? "Sale/Return TEST executor WIRED · " + (TransportExecutorId ?? "—")
            : "Sale/Return executor DISABLED · " + (TransportExecutorId ?? "—");

        /// <summary>
        /// Joins the six display fragments with " · " in a fixed order. The endpoint part comes
        /// from EndpointDisplayText, not from the EndpointDisplay property.
        /// </summary>
        public string Summary => RuntimeDisplay + " · " + EndpointDisplayText + " · " + SignerDisplay
                                 + " · " + XmlDisplay + " · " + NumberingDisplay
                                 + " · " + TransportDisplay;
    }

    /// <summary>
    /// Activation row for one fiscal profile: its shift, chain trust and queue counts, plus a State
    /// code that drives the flags below.
    /// </summary>
    public sealed class PrroProtocolActivationProfileRow
    {
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public string FiscalNumber { get; set; }
        public bool ProfileEnabled { get; set; }
        public bool LegalEntityActive { get; set; }
        public string ShiftStatus { get; set; }
        public string ChainTrustState { get; set; }
        public int PendingFiscalJobs { get; set; }
        public int ReadyEnvelopes { get; set; }
        public int UnreadyPendingEnvelopes { get; set; }
        public int AttentionFiscalJobs { get; set; }
        public string State { get; set; }
        public string BlockReason { get; set; }
        public string ContractFingerprint { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// A profile is operational only when it is enabled, its legal entity is active and its
        /// fiscal number is not blank.
        /// </summary>
        public bool IsOperational => ProfileEnabled && LegalEntityActive && !string.IsNullOrWhiteSpace(FiscalNumber);
        public bool ShiftIsOpen => string.Equals(ShiftStatus, "Open", StringComparison.Ordinal);
        public bool ShiftNeedsReview => string.Equals(ShiftStatus, "NeedsReview", StringComparison.Ordinal);
        public bool ChainTrusted => string.Equals(ChainTrustState, "Trusted", StringComparison.Ordinal);
        public bool ChainNeedsReview => string.Equals(ChainTrustState, "NeedsReview", StringComparison.Ordinal);
        public bool IsExecutionReady => string.Equals(State, "ExecutionReady", StringComparison.Ordinal);
        public bool IsActivationReady => string.Equals(State, "ActivationReady", StringComparison.Ordinal);
        public bool NeedsReview => string.Equals(State, "NeedsReview", StringComparison.Ordinal);
        /// <summary>
        /// A queue is runnable only in the ExecutionReady state, with at least one pending fiscal
        /// job and at least one ready envelope.
        /// </summary>
        public bool HasRunnableQueue => IsExecutionReady && PendingFiscalJobs > 0 && ReadyEnvelopes > 0;
        public string ProfileDisplay => (FiscalProfileName ?? global::OutPOSt.Infrastructure.LocalizationService.T("ПРРО")) + " · " + (LegalEntityName ?? "—");
        /// <summary>
        /// Any state not listed, including null, displays as BLOCKED.
        /// </summary>
        public string StateDisplay => State switch
        {
            "DiagnosticsReady" => "DIAGNOSTICS READY",
            "ActivationReady" => "ACTIVATION READY",
            "ExecutionReady" => "EXECUTION READY",
            "NeedsReview" => "NEEDS REVIEW",
            _ => "BLOCKED"
        };
        /// <summary>
        /// A null or blank shift status displays as Closed.
        /// </summary>
        public string ShiftDisplay => string.IsNullOrWhiteSpace(ShiftStatus) ? "Closed" : ShiftStatus;
        /// <summary>
        /// Any trust state other than Trusted or NeedsReview, including null, displays as Unknown.
        /// </summary>
        public string ChainDisplay => ChainTrusted ? "Trusted" : (ChainNeedsReview ? "NeedsReview" : "Unknown");
        public string QueueDisplay => "Pending " + PendingFiscalJobs
                                      + " · envelope ready " + ReadyEnvelopes
                                      + " · unready " + UnreadyPendingEnvelopes
                                      + " · attention " + AttentionFiscalJobs;
    }

    /// <summary>
    /// Records a move of one fiscal profile from PreviousState to NewState, together with the
    /// contract fingerprint at that time.
    /// </summary>
    public sealed class PrroProtocolActivationEvent
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string PreviousState { get; set; }
        public string NewState { get; set; }
        public string ContractFingerprint { get; set; }
        public string Details { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public sealed class PrroProtocolActivationSnapshot
    {
        public long StoreId { get; set; }
        public PrroProtocolContractSnapshot Contract { get; set; } = new PrroProtocolContractSnapshot();
        public List<PrroProtocolActivationProfileRow> Profiles { get; set; } = new List<PrroProtocolActivationProfileRow>();
        /// <summary>
        /// Each count enumerates Profiles again on every access.
        /// </summary>
        public int ExecutionReadyProfiles => Profiles.Count(x => x.IsExecutionReady);
        public int ActivationReadyProfiles => Profiles.Count(x => x.IsActivationReady);
        public int ReviewProfiles => Profiles.Count(x => x.NeedsReview);
        /// <summary>
        /// Blocked profiles are the rest after removing execution-ready, activation-ready, review
        /// and DiagnosticsReady rows. Each row has a single State, so these groups do not overlap.
        /// For example, five profiles in the states ExecutionReady, ActivationReady, NeedsReview,
        /// DiagnosticsReady and null leave 5-1-1-1-1 = 1 blocked.
        /// </summary>
        public int BlockedProfiles => Profiles.Count - ExecutionReadyProfiles - ActivationReadyProfiles - ReviewProfiles
                                      - Profiles.Count(x => string.Equals(x.State, "DiagnosticsReady", StringComparison.Ordinal));
        public string Summary => global::OutPOSt.Infrastructure.LocalizationService.T("ПРРО: ") + Profiles.Count + " · execution ready: " + ExecutionReadyProfiles
                                 + " · activation ready: " + ActivationReadyProfiles
                                 + " · review: " + ReviewProfiles
                                 + " · fingerprint: " + Short(Contract.ContractFingerprint);
        /// <summary>
        /// Keeps the first 12 characters and adds an ellipsis; a blank value shows as an em dash. A
        /// value shorter than 12 characters is kept whole but still gets the ellipsis.
        /// </summary>
        private static string Short(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
    }

    /// <summary>
    /// One item in the recovery list. SafeAction names the local action allowed for it, and
    /// Severity marks whether its transport outcome is uncertain.
    /// </summary>
    public sealed class PrroRecoveryItem
    {
        public string ItemKind { get; set; }
        public long ItemId { get; set; }
        public long StoreId { get; set; }
        public long? FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public string LegalEntityName { get; set; }
        public string OperationType { get; set; }
        public long? SourceDocumentId { get; set; }
        public long? SagaId { get; set; }
        public string Status { get; set; }
        public string Severity { get; set; }
        public string SafeAction { get; set; }
        public string Message { get; set; }
        public string LastError { get; set; }
        public bool HasFrozenPayload { get; set; }
        public bool TransportStarted { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Any non-blank SafeAction other than "None" allows mutation, including codes that
        /// ActionDisplay does not recognize.
        /// </summary>
        public bool CanMutate => !string.IsNullOrWhiteSpace(SafeAction)
                                 && !string.Equals(SafeAction, "None", StringComparison.Ordinal);
        public bool IsUncertain => string.Equals(Severity, "Uncertain", StringComparison.Ordinal);
        /// <summary>
        /// Payload-preparation items show the saga id when one is set and fall back to the item id.
        /// Unknown kinds show the kind name, or "Item" when it is null.
        /// </summary>
        public string ItemDisplay => ItemKind switch
        {
            "FiscalJob" => "Fiscal job #" + ItemId,
            "PayloadPreparation" => "Payload / saga #" + (SagaId ?? ItemId),
            "ServiceJob" => "Service job #" + ItemId,
            "AcquiringJob" => "Acquiring job #" + ItemId,
            "Saga" => "Saga #" + ItemId,
            "Shift" => global::OutPOSt.Infrastructure.LocalizationService.T("Зміна ПРРО"),
            _ => (ItemKind ?? "Item") + " #" + ItemId
        };
        /// <summary>
        /// With a source document, the operation type (or a localized fallback) is followed by " #"
        /// and the id. Without one, only the operation type or an em dash is shown.
        /// </summary>
        public string SourceDisplay => SourceDocumentId.HasValue
            ? (OperationType ?? global::OutPOSt.Infrastructure.LocalizationService.T("Документ")) + " #" + SourceDocumentId.Value
            : (OperationType ?? "—");
        public string ProfileDisplay => string.IsNullOrWhiteSpace(FiscalProfileName) ? global::OutPOSt.Infrastructure.LocalizationService.T("кілька / —") : FiscalProfileName;
        /// <summary>
        /// Any severity other than Uncertain or Attention, including null, shows the warning label.
        /// </summary>
        public string SeverityDisplay => IsUncertain ? global::OutPOSt.Infrastructure.LocalizationService.T("НЕВИЗНАЧЕНО")
            : (string.Equals(Severity, "Attention", StringComparison.Ordinal) ? global::OutPOSt.Infrastructure.LocalizationService.T("Увага") : global::OutPOSt.Infrastructure.LocalizationService.T("Попередження"));

        /// <summary>
        /// Unrecognized or missing actions show the manual-reconciliation label.
        /// </summary>
        public string ActionDisplay => SafeAction switch
        {
            "PreparePayload" => global::OutPOSt.Infrastructure.LocalizationService.T("Підготувати payload"),
            "RequeueFiscalPreSend" => global::OutPOSt.Infrastructure.LocalizationService.T("Повернути fiscal у Pending"),
            "RequeueServicePreSend" => global::OutPOSt.Infrastructure.LocalizationService.T("Повернути service у Pending"),
            "NormalizeLocalStates" => global::OutPOSt.Infrastructure.LocalizationService.T("Локальний recovery"),
            "AdvanceSaga" => global::OutPOSt.Infrastructure.LocalizationService.T("Перерахувати saga"),
            _ => global::OutPOSt.Infrastructure.LocalizationService.T("Лише ручна звірка")
        };
    }

    /// <summary>
    /// Recovery item list with counts. Fiscal, Service and Acquiring group items by kind, so items
    /// of other kinds, such as Saga, are counted only in Total.
    /// </summary>
    public sealed class PrroRecoverySnapshot
    {
        public long StoreId { get; set; }
        public List<PrroRecoveryItem> Items { get; set; } = new List<PrroRecoveryItem>();
        public int Total => Items.Count;
        public int Uncertain => Items.Count(x => x.IsUncertain);
        public int SafeActions => Items.Count(x => x.CanMutate);
        public int Fiscal => Items.Count(x => x.ItemKind == "FiscalJob" || x.ItemKind == "PayloadPreparation");
        public int Service => Items.Count(x => x.ItemKind == "ServiceJob" || x.ItemKind == "Shift");
        public int Acquiring => Items.Count(x => x.ItemKind == "AcquiringJob");
        public string Summary => global::OutPOSt.Infrastructure.LocalizationService.T("Проблем: ") + Total + global::OutPOSt.Infrastructure.LocalizationService.T(" · невизначених: ") + Uncertain + global::OutPOSt.Infrastructure.LocalizationService.T(" · безпечних локальних дій: ") + SafeActions
                                 + " · fiscal/payload: " + Fiscal + " · service: " + Service + " · acquiring: " + Acquiring;
        /// <summary>
        /// Picks the message by whether any item is uncertain.
        /// </summary>
        public string SafetyMessage => Uncertain > 0
            ? global::OutPOSt.Infrastructure.LocalizationService.T("Є невизначені transport-стани. Для них blind retry/cancel заблокований до звірки.")
            : global::OutPOSt.Infrastructure.LocalizationService.T("Невизначених transport-станів немає. Доступні лише локально доведені безпечні дії.");
    }

    public sealed class PrroRecoveryActionResult
    {
        public bool Changed { get; set; }
        public string Message { get; set; }
    }

    public sealed class PrroRoutingHealthIssue
    {
        public string Severity { get; set; } // Error | Warning | Info
        public string Code { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Any severity other than Error or Warning, including null, displays as info.
        /// </summary>
        public string SeverityDisplay => string.Equals(Severity, "Error", StringComparison.Ordinal)
            ? global::OutPOSt.Infrastructure.LocalizationService.T("ПОМИЛКА")
            : (string.Equals(Severity, "Warning", StringComparison.Ordinal)
                ? global::OutPOSt.Infrastructure.LocalizationService.T("УВАГА")
                : global::OutPOSt.Infrastructure.LocalizationService.T("ІНФО"));
    }

    /// <summary>
    /// Routing readiness comes only from the issue list. The report is ready while no issue has
    /// Severity exactly "Error", so warnings do not block it.
    /// </summary>
    public sealed class PrroRoutingHealthReport
    {
        public long StoreId { get; set; }
        public List<PrroRoutingHealthIssue> Issues { get; set; } = new List<PrroRoutingHealthIssue>();
        public PrroRoutingQueueSummary Queue { get; set; } = new PrroRoutingQueueSummary();

        public int ActiveLegalEntities { get; set; }
        public int NativeProfiles { get; set; }
        public int OperationalNativeProfiles { get; set; }
        public int ProductRules { get; set; }
        public int CategoryRules { get; set; }

        public bool IsReady => !Issues.Any(x => string.Equals(x.Severity, "Error", StringComparison.Ordinal));
        public int ErrorCount => Issues.Count(x => string.Equals(x.Severity, "Error", StringComparison.Ordinal));
        public int WarningCount => Issues.Count(x => string.Equals(x.Severity, "Warning", StringComparison.Ordinal));

        /// <summary>
        /// The ready summary shows operational profiles and the combined product and category rule
        /// count. The not-ready summary shows error and warning counts instead.
        /// </summary>
        public string Summary => IsReady
            ? global::OutPOSt.Infrastructure.LocalizationService.T("Маршрутизація готова · ПРРО: ") + OperationalNativeProfiles + global::OutPOSt.Infrastructure.LocalizationService.T(" · правил: ") + (ProductRules + CategoryRules)
            : global::OutPOSt.Infrastructure.LocalizationService.T("Маршрутизація НЕ готова · помилок: ") + ErrorCount + global::OutPOSt.Infrastructure.LocalizationService.T(" · попереджень: ") + WarningCount;
    }

    public sealed class PrroRoutingQueueSummary
    {
        public int Pending { get; set; }
        public int Preparing { get; set; }
        public int Sending { get; set; }
        public int Done { get; set; }
        public int Error { get; set; }
        public int NeedsReview { get; set; }
        public int Cancelled { get; set; }
        /// <summary>
        /// Blocking counts every status except Done and Cancelled, so errors and review items hold
        /// things up as well as work still in flight.
        /// </summary>
        public int Blocking => Pending + Preparing + Sending + Error + NeedsReview;
    }

    /// <summary>
    /// One routing rule that assigns a product or category target to a fiscal profile, with the
    /// flags of that profile and its legal entity.
    /// </summary>
    public sealed class PrroRoutingAssignmentRow
    {
        public long RuleId { get; set; }
        public long StoreId { get; set; }
        public string ScopeType { get; set; }
        public long TargetId { get; set; }
        public string TargetName { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public string LegalEntityName { get; set; }
        public string ProviderType { get; set; }
        public bool ProfileEnabled { get; set; }
        public bool LegalEntityActive { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Unlike the activation row's IsOperational, no fiscal number is required here, and
        /// IsActive is not part of the check.
        /// </summary>
        public bool IsOperational => ProfileEnabled && LegalEntityActive;

        /// <summary>
        /// The scope comparison ignores case. Any value other than Product, including null,
        /// displays as a category.
        /// </summary>
        public string ScopeDisplay => string.Equals(ScopeType, "Product", StringComparison.OrdinalIgnoreCase)
            ? global::OutPOSt.Infrastructure.LocalizationService.T("Товар")
            : global::OutPOSt.Infrastructure.LocalizationService.T("Категорія");
        public string TargetDisplay => (TargetName ?? "—") + "  (#" + TargetId + ")";
        public string ProfileDisplay => (FiscalProfileName ?? "—") + " · " + (LegalEntityName ?? "—");
        public string StateDisplay => IsOperational ? global::OutPOSt.Infrastructure.LocalizationService.T("Готовий") : global::OutPOSt.Infrastructure.LocalizationService.T("Вимкнений");
    }
}
