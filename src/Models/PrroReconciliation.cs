/*
 * Data models for PRRO sale-route previews, TEST-only reconciliation probes, TEST transport
 * handoffs and executions, and reconciliation cases, plus read-only properties that turn their
 * values into display text, flags and counts. Each type only holds values and reads its own
 * properties. Flags come from exact, case-sensitive state or classification strings. Missing
 * values display as "—", and long hash strings are cut to 12 characters followed by "…". Snapshot
 * types hold lists of row types and build counts and one-line summaries from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    /// <summary>
    /// Lookup entry whose Display joins the name and id; a null Name shows as "—", so Name "Main"
    /// with Id 7 gives "Main  (#7)", with two spaces before the parenthesis.
    /// </summary>
    public sealed class PrroRoutingLookupItem
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Display => (Name ?? "—") + "  (#" + Id + ")";
    }

    /// <summary>
    /// Preview of how one sale would be routed across fiscal legs. The lists start empty, not null,
    /// so Summary can join and count them without null checks unless a caller assigns null.
    /// </summary>
    public sealed class PrroSaleRoutePreview
    {
        public long StoreId { get; set; }
        public long SaleId { get; set; }
        public bool IsValid { get; set; }
        public bool IsSplit { get; set; }
        public decimal Total { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<PrroSaleRoutePreviewLeg> Legs { get; set; } = new List<PrroSaleRoutePreviewLeg>();

        public string Summary
        {
            get
            {
                // An invalid route shows only its errors, joined by single spaces, and Total and
                // Legs are ignored. A valid route formats Total with "N2" in the current culture,
                // so 1234.5 shows as 1,234.50 under en-US, followed by Legs.Count. The split
                // suffix is added only when IsSplit is true.
                if (!IsValid)
                {
                    return LocalizationService.T("Маршрут невалідний: ") + string.Join(" ", Errors);
                }

                return LocalizationService.T("Сума ") + Total.ToString("N2") + LocalizationService.T(" грн · фіскальних чеків: ") + Legs.Count +
                    (IsSplit ? LocalizationService.T(" · продаж буде розділено") : string.Empty);
            }
        }
    }

    public sealed class PrroSaleRoutePreviewLeg
    {
        public int Ordinal { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public string LegalEntityName { get; set; }
        public string FiscalNumber { get; set; }
        public string ProviderType { get; set; }
        public decimal Amount { get; set; }
        public int ItemCount { get; set; }
        public string PaymentSummary { get; set; }
        public string AcquiringSummary { get; set; }
        /// <summary>
        /// A fiscal number that is blank or whitespace-only is treated as unset and replaced by a
        /// localized placeholder. ProviderDisplay uses "—" in the same case.
        /// </summary>
        public string NumberDisplay => string.IsNullOrWhiteSpace(FiscalNumber) ? LocalizationService.T("ФН не задано") : FiscalNumber;
        public string ProviderDisplay => string.IsNullOrWhiteSpace(ProviderType) ? "—" : ProviderType;
    }

    /// <summary>
    /// Carries the ids and the expected local number and hashes for one TEST probe. This class does
    /// no checking of its own, and its values are stored as given.
    /// </summary>
    public sealed class PrroTestReconciliationProbeRequest
    {
        public long CaseId { get; set; }
        public long HandoffId { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public long FiscalJobId { get; set; }
        public int ExpectedLocalNumber { get; set; }
        public string SourceRequestSha256 { get; set; }
        public string ExpectedPreviousXmlSha256 { get; set; }
    }

    /// <summary>
    /// Evidence from one LastChk-style probe call. The bools default to false, and a null
    /// StatusCode or ObservedLocalNumber means no value was recorded.
    /// </summary>
    public sealed class PrroTestLastChkProbeEvidence
    {
        public bool CallCompleted { get; set; }
        public int? StatusCode { get; set; }
        public string DpsId { get; set; }
        public bool DataSignPresent { get; set; }
        public bool DataSignSignatureVerified { get; set; }

        public bool RemoteDocumentFound { get; set; }
        public int? ObservedLocalNumber { get; set; }
        public string ObservedXmlSha256 { get; set; }
        public bool DocumentIdentityVerified { get; set; }
        public string ObservedFiscalNumber { get; set; }
        public string ObservedPreviousXmlSha256 { get; set; }
        public string ObservedDocumentType { get; set; }
        public string ObservedFiscalDocumentNumber { get; set; }
        public bool ChainProofVerified { get; set; }
        public string ErrorMessage { get; set; }
    }

    public sealed class PrroTestStatusRroProbeEvidence
    {
        public bool CallCompleted { get; set; }
        public int? StatusCode { get; set; }
        public bool? OpenShift { get; set; }
        public bool? Online { get; set; }
        public string LastSigner { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Groups the two evidence objects with adapter and endpoint details. LastChk and StatusRro
    /// have no initializer, so either one may be null.
    /// </summary>
    public sealed class PrroTestReconciliationProbeResult
    {
        public string AdapterId { get; set; }
        public string EndpointDisplay { get; set; }
        public bool TestOnlyBoundaryVerified { get; set; }
        public PrroTestLastChkProbeEvidence LastChk { get; set; }
        public PrroTestStatusRroProbeEvidence StatusRro { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Outcome built from a probe result. It holds run state, preview decision, an evidence hash
    /// and, optionally, reconciliation evidence.
    /// </summary>
    public sealed class PrroTestReconciliationProbeAssessment
    {
        public string RunState { get; set; }
        public string PreviewDecision { get; set; }
        public string Message { get; set; }
        public string EvidenceSha256 { get; set; }
        public PrroReconciliationEvidence ReconciliationEvidence { get; set; }
    }

    /// <summary>
    /// Flattened, storable form of one probe run. RemoteDocumentFound is nullable here, unlike the
    /// bool in the evidence class, so a run that never checked the remote document can stay
    /// unknown.
    /// </summary>
    public sealed class PrroTestReconciliationProbeRunRow
    {
        public long Id { get; set; }
        public long CaseId { get; set; }
        public long HandoffId { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string Environment { get; set; }
        public string ProbeKind { get; set; }
        public string AdapterId { get; set; }
        public string EndpointDisplay { get; set; }
        public string RunState { get; set; }
        public string PreviewDecision { get; set; }
        public int? LastChkStatusCode { get; set; }
        public int? StatusRroStatusCode { get; set; }
        public bool? RemoteDocumentFound { get; set; }
        public int? ObservedLocalNumber { get; set; }
        public string ObservedXmlSha256 { get; set; }
        public bool DocumentIdentityVerified { get; set; }
        public string ObservedFiscalNumber { get; set; }
        public string ObservedPreviousXmlSha256 { get; set; }
        public string ObservedDocumentType { get; set; }
        public string ObservedFiscalDocumentNumber { get; set; }
        public bool DataSignSignatureVerified { get; set; }
        public bool ChainProofVerified { get; set; }
        public bool? OpenShift { get; set; }
        public bool? Online { get; set; }
        public string LastSigner { get; set; }
        public string EvidenceSha256 { get; set; }
        public string Message { get; set; }
        public DateTime CreatedAt { get; set; }

        public string CaseDisplay => "#" + CaseId;
        public string RunDisplay => "#" + Id;
        public string LastChkDisplay => LastChkStatusCode.HasValue ? LastChkStatusCode.Value.ToString() : "—";
        public string StatusRroDisplay => StatusRroStatusCode.HasValue ? StatusRroStatusCode.Value.ToString() : "—";
        /// <summary>
        /// Three display states: null gives "—", true gives "FOUND", false gives "not matched".
        /// </summary>
        public string RemoteDisplay => RemoteDocumentFound.HasValue ? (RemoteDocumentFound.Value ? "FOUND" : "not matched") : "—";
        public string ObservedLocalDisplay => ObservedLocalNumber.HasValue ? ObservedLocalNumber.Value.ToString() : "—";
        public string EvidenceDisplay => Short(EvidenceSha256);

        /// <summary>
        /// Whitespace-only or null values give "—". Any other value keeps up to its first 12
        /// characters and always gets "…" appended, even when shorter, so "abc" becomes "abc…" and
        /// a 64-character hex digest becomes 12 characters plus "…". The same helper is repeated in
        /// the other row classes below.
        /// </summary>
        private static string Short(string value)
            => string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
    }

    public sealed class PrroTestReconciliationProbeSnapshot
    {
        public long StoreId { get; set; }
        public bool IsConfigured { get; set; }
        public bool IsTestOnlyBoundaryVerified { get; set; }
        public bool IsDocumentedTestEndpoint { get; set; }
        public string AdapterId { get; set; }
        public string EndpointDisplay { get; set; }
        public string ConfigurationMessage { get; set; }
        public List<PrroTestReconciliationProbeRunRow> Runs { get; set; } = new List<PrroTestReconciliationProbeRunRow>();

        /// <summary>
        /// Execution needs all three flags to be true. Summary shows only READY or UNCONFIGURED,
        /// and its closing text is fixed whatever the flags are.
        /// </summary>
        public bool CanExecute => IsConfigured && IsTestOnlyBoundaryVerified && IsDocumentedTestEndpoint;
        public string Summary =>
            "TEST reconciliation probe: " + (CanExecute ? "READY" : "UNCONFIGURED") +
            " · adapter=" + (AdapterId ?? "—") +
            " · endpoint=" + (EndpointDisplay ?? "—") +
            " · no fiscal state mutation";
    }

    /// <summary>
    /// Identifies one transport attempt. Its fields match the hash, envelope and chain fields of
    /// PrroTransportHandoffRow.
    /// </summary>
    public sealed class PrroTestTransportExecutionContext
    {
        public long HandoffId { get; set; }
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string OperationType { get; set; }
        public string FiscalNumber { get; set; }
        public long SessionId { get; set; }
        public string EvidenceSha256 { get; set; }
        public string PlanSha256 { get; set; }
        public string ContractFingerprint { get; set; }
        public string PayloadSha256 { get; set; }
        public long EnvelopeId { get; set; }
        public int CheckLocalNumber { get; set; }
        public string PreviousXmlSha256 { get; set; }
    }

    /// <summary>
    /// Signed request ready to send. SignedRequestBytes holds the raw bytes, and RequestSha256 is a
    /// separate string that this class does not check against them.
    /// </summary>
    public sealed class PrroTestPreparedTransportRequest
    {
        public long HandoffId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string ContractFingerprint { get; set; }
        public byte[] SignedRequestBytes { get; set; }
        public string RequestSha256 { get; set; }
        public string ContentDescription { get; set; }
    }

    /// <summary>
    /// Outcome of one TEST transport call, with a text Classification and a nullable DPS status
    /// code.
    /// </summary>
    public sealed class PrroTestTransportResult
    {
        public string Classification { get; set; }
        public int? DpsStatusCode { get; set; }
        public string ExternalRequestId { get; set; }
        public string FiscalCode { get; set; }
        public string FiscalReceiptNumber { get; set; }
        public string ResponseSha256 { get; set; }
        public string AcceptedXmlSha256 { get; set; }
        public string DpsId { get; set; }
        public bool ChainProofVerified { get; set; }
        public bool RemoteSaveDefinitivelyFalse { get; set; }
        public string Message { get; set; }
    }

    public sealed class PrroTestTransportExecutionRecord
    {
        public long Id { get; set; }
        public long HandoffId { get; set; }
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public long ExecutedByUserId { get; set; }
        public string Classification { get; set; }
        public int? DpsStatusCode { get; set; }
        public string ExternalRequestId { get; set; }
        public string FiscalCode { get; set; }
        public string FiscalReceiptNumber { get; set; }
        public string RequestSha256 { get; set; }
        public string ResponseSha256 { get; set; }
        public string AcceptedXmlSha256 { get; set; }
        public string DpsId { get; set; }
        public bool ChainProofVerified { get; set; }
        public bool RemoteSaveDefinitivelyFalse { get; set; }
        public string Message { get; set; }
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Exact ordinal matches, so "accepted" or any other classification makes both Accepted and
        /// NeedsReview false.
        /// </summary>
        public bool Accepted => string.Equals(Classification, "Accepted", StringComparison.Ordinal);
        public bool NeedsReview => string.Equals(Classification, "NeedsReview", StringComparison.Ordinal);
        public string JobDisplay => "#" + FiscalJobId;
        public string HandoffDisplay => "#" + HandoffId;
        public string DpsStatusDisplay => DpsStatusCode.HasValue ? DpsStatusCode.Value.ToString() : "—";
        public string RequestDisplay => Short(RequestSha256);
        public string ResponseDisplay => Short(ResponseSha256);
        public string AcceptedHashDisplay => Short(AcceptedXmlSha256);

        private static string Short(string value)
            => string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
    }

    public sealed class PrroTestTransportExecutorSnapshot
    {
        public bool IsConfigured { get; set; }
        public bool IsTestOnlyBoundaryVerified { get; set; }
        public string ExecutorId { get; set; }
        public string EndpointDisplay { get; set; }
        public string ConfigurationMessage { get; set; }
        /// <summary>
        /// Unlike the probe snapshot, this needs only the configured flag and the boundary flag;
        /// the endpoint is not checked here.
        /// </summary>
        public bool CanExecute => IsConfigured && IsTestOnlyBoundaryVerified;
        public string Summary => (CanExecute ? "TEST executor READY" : "TEST executor BLOCKED") + " · " + (ExecutorId ?? "—") + " · " + (EndpointDisplay ?? "—");
    }

    public sealed class PrroTestTransportExecutionSnapshot
    {
        public long StoreId { get; set; }
        /// <summary>
        /// Executor and both lists start as non-null instances, though their setters can replace
        /// them with null.
        /// </summary>
        public PrroTestTransportExecutorSnapshot Executor { get; set; } = new PrroTestTransportExecutorSnapshot();
        public List<PrroTransportHandoffRow> Handoffs { get; set; } = new List<PrroTransportHandoffRow>();
        public List<PrroTestTransportExecutionRecord> Results { get; set; } = new List<PrroTestTransportExecutionRecord>();
    }

    public sealed class PrroTransportHandoffRow
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public long SessionId { get; set; }
        public string SessionNonce { get; set; }
        public string EvidenceSha256 { get; set; }
        public string PlanSha256 { get; set; }
        public string ContractFingerprint { get; set; }
        public string PayloadSha256 { get; set; }
        public long EnvelopeId { get; set; }
        public int CheckLocalNumber { get; set; }
        public string PreviousXmlSha256 { get; set; }
        public string State { get; set; }
        public long PreparedByUserId { get; set; }
        public DateTime PreparedAt { get; set; }
        public DateTime? TransportStartedAt { get; set; }
        public DateTime? CancelledAt { get; set; }
        public string RequestSha256 { get; set; }
        public string Reason { get; set; }

        public bool IsPrepared => string.Equals(State, "Prepared", StringComparison.Ordinal);
        /// <summary>
        /// True when State is "TransportStarted" or when TransportStartedAt is set. A row marked
        /// "Prepared" or "NeedsReview" that has a start timestamp therefore also counts as started.
        /// </summary>
        public bool TransportStarted => string.Equals(State, "TransportStarted", StringComparison.Ordinal) || TransportStartedAt.HasValue;
        public bool NeedsReview => string.Equals(State, "NeedsReview", StringComparison.Ordinal);
        public string JobDisplay => "#" + FiscalJobId;
        public string SessionDisplay => "#" + SessionId + " · " + Short(SessionNonce);
        public string EvidenceDisplay => Short(EvidenceSha256);
        public string PlanDisplay => Short(PlanSha256);
        public string ContractDisplay => Short(ContractFingerprint);
        public string PayloadDisplay => Short(PayloadSha256);
        public string ChainDisplay => Short(PreviousXmlSha256);
        public string RequestDisplay => Short(RequestSha256);
        /// <summary>
        /// Zero or negative local numbers are treated as unset and shown as "—".
        /// </summary>
        public string LocalNumberDisplay => CheckLocalNumber <= 0 ? "—" : CheckLocalNumber.ToString();

        private static string Short(string value)
            => string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
    }

    public sealed class PrroTransportHandoffEvent
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        /// <summary>
        /// HandoffId is nullable, so an event can be recorded against a job and profile without a
        /// handoff.
        /// </summary>
        public long? HandoffId { get; set; }
        public string EventType { get; set; }
        public string Details { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public sealed class PrroTransportHandoffSnapshot
    {
        public long StoreId { get; set; }
        public List<PrroTransportHandoffRow> Handoffs { get; set; } = new List<PrroTransportHandoffRow>();

        /// <summary>
        /// The three counts are computed separately and can overlap, because TransportStarted can
        /// be true together with IsPrepared or NeedsReview. Their sum can therefore exceed
        /// Handoffs.Count.
        /// </summary>
        public int Prepared => Handoffs.Count(x => x.IsPrepared);
        public int Started => Handoffs.Count(x => x.TransportStarted);
        public int Review => Handoffs.Count(x => x.NeedsReview);
        public string Summary => "handoffs: " + Handoffs.Count +
            " · prepared: " + Prepared +
            " · transport-started: " + Started +
            " · review: " + Review;
    }

    /// <summary>
    /// Proof collected for resolving a case. NoSaveProofVerified and RemoteSaveDefinitivelyFalse
    /// are separate flags that this class does not link to each other.
    /// </summary>
    public sealed class PrroReconciliationEvidence
    {
        public string ProofKind { get; set; }
        public bool RemoteDocumentFound { get; set; }
        public bool RemoteSaveDefinitivelyFalse { get; set; }
        public bool NoSaveProofVerified { get; set; }
        public bool ChainProofVerified { get; set; }
        public int? ObservedLocalNumber { get; set; }
        public string ObservedXmlSha256 { get; set; }
        public string DpsId { get; set; }
        public string ExternalRequestId { get; set; }
        public string FiscalCode { get; set; }
        public string FiscalReceiptNumber { get; set; }
        public string Message { get; set; }
    }

    public sealed class PrroReconciliationCaseRow
    {
        public long Id { get; set; }
        public long SourceResultId { get; set; }
        public long HandoffId { get; set; }
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string State { get; set; }
        public int? SourceDpsStatusCode { get; set; }
        public string SourceRequestSha256 { get; set; }
        /// <summary>
        /// Local number the source request expected, copied into probe requests as
        /// ExpectedLocalNumber.
        /// </summary>
        public int ExpectedLocalNumber { get; set; }
        public string SourceMessage { get; set; }
        public DateTime OpenedAt { get; set; }
        public DateTime? ResolvedAt { get; set; }
        public string ResolutionKind { get; set; }
        public string ResolutionMessage { get; set; }

        /// <summary>
        /// Only the exact string "Open" counts as open. Any other State, including null, counts as
        /// not open.
        /// </summary>
        public bool IsOpen => string.Equals(State, "Open", StringComparison.Ordinal);
        public string CaseDisplay => "#" + Id;
        public string JobDisplay => "#" + FiscalJobId;
        public string HandoffDisplay => "#" + HandoffId;
        public string DpsStatusDisplay => SourceDpsStatusCode.HasValue ? SourceDpsStatusCode.Value.ToString() : "—";
        public string RequestDisplay => Short(SourceRequestSha256);

        private static string Short(string value)
            => string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
    }

    public sealed class PrroReconciliationEventRow
    {
        public long Id { get; set; }
        public long CaseId { get; set; }
        public string EventType { get; set; }
        public long? ActorUserId { get; set; }
        public string ProofKind { get; set; }
        public string EvidenceSha256 { get; set; }
        public string Details { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public sealed class PrroReconciliationSnapshot
    {
        public long StoreId { get; set; }
        public List<PrroReconciliationCaseRow> Cases { get; set; } = new List<PrroReconciliationCaseRow>();
        public List<PrroReconciliationEventRow> Events { get; set; } = new List<PrroReconciliationEventRow>();

        /// <summary>
        /// FindAll builds a temporary list just to count it, and it walks Cases on every read.
        /// </summary>
        public int OpenCount => Cases.FindAll(x => x.IsOpen).Count;
        /// <summary>
        /// The closing "proof-gated · no retry" text is fixed and does not depend on any case data.
        /// </summary>
        public string Summary =>
            "reconciliation cases: " + Cases.Count +
            " · open: " + OpenCount +
            " · proof-gated · no retry";
    }
}
