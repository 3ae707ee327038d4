/*
 * Defines the data shapes used around a remote fiscal service. These cover connection settings,
 * signed check envelopes and their responses, status and register info, signing results and
 * prepared XML documents. They also cover per-profile runtime state, per-attempt exchange records,
 * the results of shift, ping, test-probe and test-harness runs, and execution-evidence rows. The
 * response types share one success rule, which compares StatusCode with PrroDpsStatusCodes.Ok.
 * Beyond plain settable properties, the code derives display strings, checks state names by exact
 * ordinal comparison, and validates a cabinet identity in PrroElectronicCabinetIdentity.Validate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OutPOSt.Models
{
    public sealed class PrroDpsSettings
    {
        public string Environment { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public int DeadlineSeconds { get; set; } = 20;
        /// <summary>
        /// A null Host renders as empty, so an unset host with port 0 gives ":0". Host "h" with
        /// Port 443 gives "h:443", and the port is formatted with invariant culture.
        /// </summary>
        public string EndpointDisplay { get { return (Host ?? string.Empty) + ":" + Port.ToString(CultureInfo.InvariantCulture); } }
    }

    /// <summary>
    /// Groups the signed check bytes with the fiscal number, a numeric timestamp value, the local
    /// number and the check type. OfflineId and CancelId have no initializer, so they stay null
    /// unless a caller sets them.
    /// </summary>
    public sealed class PrroDpsCheckEnvelope
    {
        public string FiscalNumber { get; set; }
        public long DateTimeValue { get; set; }
        public byte[] SignedCheck { get; set; }
        public int LocalNumber { get; set; }
        public int CheckType { get; set; }
        public string OfflineId { get; set; }
        public string CancelId { get; set; }
    }

    public sealed class PrroDpsCheckResponse
    {
        public string Id { get; set; }
        public int StatusCode { get; set; }
        public byte[] IdSign { get; set; }
        public byte[] DataSign { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Success depends on StatusCode alone. ErrorMessage and the signature arrays are not
        /// consulted, so a response with an Ok code and a non-empty ErrorMessage still counts as a
        /// success.
        /// </summary>
        public bool IsSuccess { get { return StatusCode == PrroDpsStatusCodes.Ok; } }
    }

    public sealed class PrroDpsStatusResponse
    {
        public bool OpenShift { get; set; }
        public bool Online { get; set; }
        public string LastSigner { get; set; }
        public int StatusCode { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsSuccess { get { return StatusCode == PrroDpsStatusCodes.Ok; } }
    }

    public sealed class PrroDpsOperatorInfo
    {
        public string Serial { get; set; }
        public int Status { get; set; }
        public bool Senior { get; set; }
        public string Name { get; set; }
    }

    public sealed class PrroDpsRroInfoResponse
    {
        public int StatusCode { get; set; }
        public int RroStatus { get; set; }
        public bool OpenShift { get; set; }
        public bool Online { get; set; }
        public string LastSigner { get; set; }
        public string Name { get; set; }
        public string TradeObjectName { get; set; }
        public string Address { get; set; }
        public bool SingleTax { get; set; }
        public bool OfflineAllowed { get; set; }
        public int AdditionalOfflineNumbers { get; set; }
        public string VatNumber { get; set; }
        public string TaxNumber { get; set; }
        public int LocalCashRegisterNumber { get; set; }
        public string TaxpayerName { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsSuccess { get { return StatusCode == PrroDpsStatusCodes.Ok; } }
        /// <summary>
        /// Starts as an empty list, so a fresh response can be filled with Add without a null
        /// check. The public setter can still replace it, including with null.
        /// </summary>
        public List<PrroDpsOperatorInfo> Operators { get; set; } = new List<PrroDpsOperatorInfo>();
    }

    public sealed class PrroKepSignatureResult
    {
        public byte[] SignedData { get; set; }
        public string PublicKeyId { get; set; }
        public string CertificateSerial { get; set; }
        public bool TimeStampApplied { get; set; }
    }

    public sealed class PrroPreparedFiscalDocument
    {
        public byte[] XmlBytes { get; set; }
        [Obsolete("Use XmlBytes. Electronic Cabinet XML is not UTF-8.")]
        public byte[] XmlUtf8 { get { return XmlBytes; } set { XmlBytes = value; } }
        /// <summary>
        /// Stored apart from XmlBytes, and nothing here keeps the two in step. Whoever fills
        /// XmlBytes must also set the matching encoding name, or leave the "windows-1251" default
        /// only when it matches.
        /// </summary>
        public string XmlEncodingName { get; set; } = "windows-1251";
        public int LocalNumber { get; set; }
        public long DateTimeValue { get; set; }
        public int CheckType { get; set; }
        /// <summary>
        /// Nullable, so null distinguishes "no service document type" from any numeric type code.
        /// </summary>
        public int? ServiceDocumentType { get; set; }
        public string PreviousCheckHash { get; set; }
        public string ChainHashForNextDocument { get; set; }
        public string OfflineId { get; set; }
        public string CancelId { get; set; }
        /// <summary>
        /// Defaults to true, so a caller that builds a document without touching this flag gets the
        /// time-stamp requirement.
        /// </summary>
        public bool RequireTimeStamp { get; set; } = true;
    }

    public sealed class PrroDpsProfileRuntimeState
    {
        public long FiscalProfileId { get; set; }
        public string Environment { get; set; }
        public string EndpointHost { get; set; }
        public int EndpointPort { get; set; }
        public bool ShiftOpen { get; set; }
        public int NextLocalNumber { get; set; }
        public string SignerPublicKeyId { get; set; }
        public string LastDpsDocumentId { get; set; }
        public string LastCheckHash { get; set; }
        public DateTime? LastStatusSyncAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// One record per exchange attempt, numbered by AttemptNumber. JobId, LocalNumber,
    /// DpsStatusCode and ResponseAt are nullable, so a record can exist without a job and before
    /// any response has arrived.
    /// </summary>
    public sealed class PrroDpsExchangeRecord
    {
        public long Id { get; set; }
        public long? JobId { get; set; }
        public long FiscalProfileId { get; set; }
        public int AttemptNumber { get; set; }
        public string OperationName { get; set; }
        public int? LocalNumber { get; set; }
        public string RequestSha256 { get; set; }
        public string SignedSha256 { get; set; }
        public string DpsId { get; set; }
        public int? DpsStatusCode { get; set; }
        public string DpsError { get; set; }
        public string DeliveryState { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? ResponseAt { get; set; }
    }

    public sealed class PrroShiftActionResult
    {
        public bool Success { get; set; }
        public bool AlreadyOpen { get; set; }
        public bool ReconciledAfterUncertainTransport { get; set; }
        public string DpsId { get; set; }
        public int? DpsStatusCode { get; set; }
        public string Message { get; set; }
    }

    public sealed class PrroPingResult
    {
        public bool Success { get; set; }
        public int DpsStatusCode { get; set; }
        public string DpsId { get; set; }
        public string Message { get; set; }
    }
    public sealed class PrroDpsTestProfileSnapshot
    {
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public string FiscalNumber { get; set; }
        public int? StatusRroCode { get; set; }
        public bool? RemoteOpenShift { get; set; }
        public bool? RemoteOnline { get; set; }
        public string LastSigner { get; set; }
        public int? InfoRroCode { get; set; }
        public int? LastCheckCode { get; set; }
        public int? PingCode { get; set; }
        public bool PingSuccess { get; set; }
        public string LastError { get; set; }
        public DateTime? LastProbeAt { get; set; }
        public DateTime? LastOpenShiftAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Three-way display: a null RemoteOpenShift yields a dash, while true and false yield the
        /// localized open and closed labels.
        /// </summary>
        public string RemoteShiftDisplay { get { return RemoteOpenShift.HasValue ? (RemoteOpenShift.Value ? Infrastructure.LocalizationService.T("Відкрита") : Infrastructure.LocalizationService.T("Закрита")) : "—"; } }
        public string RemoteOnlineDisplay { get { return RemoteOnline.HasValue ? (RemoteOnline.Value ? "Online" : "Offline") : "—"; } }
        /// <summary>
        /// Returns the localized not-checked text whenever LastProbeAt is null, whatever the other
        /// fields hold. Otherwise it builds the status line: StatusRroCode 1, RemoteOpenShift true,
        /// RemoteOnline false and PingCode null give "status=1 · shift=&lt;open label&gt; ·
        /// Offline". A missing StatusRroCode shows as "?", and the ping part is left out when
        /// PingCode is null.
        /// </summary>
        public string ProbeDisplay { get { return LastProbeAt.HasValue ? ("status=" + (StatusRroCode.HasValue ? StatusRroCode.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?") + " · shift=" + RemoteShiftDisplay + " · " + RemoteOnlineDisplay + (PingCode.HasValue ? " · ping=" + PingCode.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty)) : Infrastructure.LocalizationService.T("TEST не перевірявся"); } }
    }

    public sealed class PrroDpsTestProbeResult
    {
        public bool Success { get; set; }
        public long FiscalProfileId { get; set; }
        public bool ShiftReconciled { get; set; }
        public bool JobReconciled { get; set; }
        public string Message { get; set; }
        public List<string> Steps { get; set; } = new List<string>();
    }

    public sealed class PrroDpsTestServiceExecutionResult
    {
        public long ServiceJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string OperationType { get; set; }
        public string FinalState { get; set; }
        public bool Success { get; set; }
        public bool NeedsReview { get; set; }
        public bool RemoteCallStarted { get; set; }
        public int? DpsStatusCode { get; set; }
        public string DpsId { get; set; }
        public string Message { get; set; }
    }

    public sealed class PrroDpsTestRuntimeAvailability
    {
        public bool IsConfigured { get; set; }
        public string Message { get; set; }
        public string SignerPublicKeyId { get; set; }
        public bool TestOnlyBoundaryVerified { get; set; }
        public string EndpointDisplay { get; set; }
    }

    /// <summary>
    /// MarkShiftOpen and MarkShiftClosed are independent flags, so nothing here stops both from
    /// being set or both from being clear.
    /// </summary>
    public sealed class PrroDpsOpenShiftDecision
    {
        public string FinalState { get; set; }
        public bool MarkShiftOpen { get; set; }
        public bool MarkShiftClosed { get; set; }
        /// <summary>
        /// Case-sensitive exact match: only the string "NeedsReview" sets this flag. "needsreview"
        /// or null gives false.
        /// </summary>
        public bool NeedsReview { get { return string.Equals(FinalState, "NeedsReview", StringComparison.Ordinal); } }
    }
    public sealed class PrroElectronicCabinetIdentity
    {
        public long DataId { get; set; }
        public int? DataType { get; set; }
        public string TaxNumber { get; set; }
        /// <summary>
        /// ЗН / серійний номер локального ПРРО. Дозволений порожній рядок, але
        /// його присутність має бути явною в DAT XML. Не підставляти "0".
        /// </summary>
        public string LocalCashRegisterNumber { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "1", so an identity built without setting FormatVersion still passes that
        /// part of Validate.
        /// </summary>
        public string FormatVersion { get; set; } = "1";

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure with
        /// InvalidOperationException, so each call reports only one problem. DataId 0 passes, but a
        /// whitespace-only TaxNumber or FormatVersion fails. LocalCashRegisterNumber is checked
        /// only for null.
        /// </summary>
        public void Validate()
        {
            if (DataId < 0)
                throw new InvalidOperationException("Electronic Cabinet DI cannot be negative.");
            if (string.IsNullOrWhiteSpace(TaxNumber))
                throw new InvalidOperationException("Electronic Cabinet TN is required.");
            if (LocalCashRegisterNumber == null)
                throw new InvalidOperationException("Electronic Cabinet ZN must be explicit (empty string is allowed).");
            if (string.IsNullOrWhiteSpace(FormatVersion))
                throw new InvalidOperationException("Electronic Cabinet DAT V is required.");
        }
    }

    /// <summary>
    /// Every member is nullable or a reference type, so a partially parsed document can be
    /// represented with the unknown fields left null.
    /// </summary>
    public sealed class PrroElectronicCabinetDocumentInfo
    {
        public long? DataId { get; set; }
        public string FiscalNumber { get; set; }
        public string TaxNumber { get; set; }
        public string LocalCashRegisterNumber { get; set; }
        public int? DocumentType { get; set; }
        public string Timestamp { get; set; }
        public string PreviousHash { get; set; }
        public string XmlSha256 { get; set; }
    }
    
    /// <summary>
    /// Opening a shift is off by default, while reading the last check and running ping are on. A
    /// harness run changes shift state only when a caller opts in.
    /// </summary>
    public sealed class PrroDpsTestHarnessOptions
    {
        public bool AllowOpenShift { get; set; }
        public bool ReadLastCheck { get; set; } = true;
        public bool RunPing { get; set; } = true;
    }

    public sealed class PrroDpsTestHarnessStep
    {
        public string Name { get; set; }
        public bool Success { get; set; }
        public string Details { get; set; }
    }

    public sealed class PrroDpsTestHarnessResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Get-only and created empty, so callers append steps but cannot replace or null the list.
        /// Status, Info, LastDocument, Ping and OpenShift stay null until the matching step fills
        /// them.
        /// </summary>
        public List<PrroDpsTestHarnessStep> Steps { get; } = new List<PrroDpsTestHarnessStep>();
        public PrroDpsStatusResponse Status { get; set; }
        public PrroDpsRroInfoResponse Info { get; set; }
        public PrroElectronicCabinetDocumentInfo LastDocument { get; set; }
        public PrroPingResult Ping { get; set; }
        public PrroShiftActionResult OpenShift { get; set; }
    }
    public sealed class PrroExecutionEvidenceRow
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
        public string PayloadSha256 { get; set; }
        public string EnvelopePayloadSha256 { get; set; }
        public string PreviousXmlSha256 { get; set; }
        public string CurrentChainSha256 { get; set; }
        public int? CheckLocalNumber { get; set; }
        public string ShiftStatus { get; set; }
        public string ActivationState { get; set; }
        public string ExecutionPlanState { get; set; }
        public string ProtocolRevision { get; set; }
        public string RuntimeTypeId { get; set; }
        public bool TestOnlyBoundaryVerified { get; set; }
        public string SignerPublicKeyId { get; set; }
        public string XmlEmitterId { get; set; }
        public string LocalNumberRuleId { get; set; }
        public bool RemoteExecutorWired { get; set; }
        public bool ProductionExecutionEnabled { get; set; }
        public string BlockReason { get; set; }
        public string CanonicalEvidence { get; set; }
        public DateTime CapturedAt { get; set; }

        /// <summary>
        /// The three readiness flags compare EvidenceState exactly and case-sensitively. At most
        /// one of them can be true for a given value.
        /// </summary>
        public bool NeedsReview { get { return string.Equals(EvidenceState, "NeedsReview", StringComparison.Ordinal); } }
        public bool IsDryRunReady { get { return string.Equals(EvidenceState, "DryRunReady", StringComparison.Ordinal); } }
        public bool IsExecutionReady { get { return string.Equals(EvidenceState, "ExecutionReady", StringComparison.Ordinal); } }
        public string ProfileDisplay
        {
            get { return (FiscalProfileName ?? Infrastructure.LocalizationService.T("ПРРО")) + " · " + (LegalEntityName ?? "—"); }
        }
        public string JobDisplay
        {
            // FiscalJobId 42, OperationType "Sale" and SourceDocumentId 7 give "#42 · Sale #7".
            // Without a source document this becomes "#42 · Sale", and a null OperationType shows
            // as a dash.
            get { return "#" + FiscalJobId.ToString() + " · " + (OperationType ?? "—") + (SourceDocumentId.HasValue ? (" #" + SourceDocumentId.Value.ToString()) : string.Empty); }
        }
        public string StateDisplay
        {
            // Checks run in precedence order: execution-ready, then dry-run-ready, then
            // needs-review. Any other EvidenceState, including null, displays as "BLOCKED".
            get { return IsExecutionReady ? "EXECUTION READY" : (IsDryRunReady ? "DRY-RUN READY" : (NeedsReview ? "NEEDS REVIEW" : "BLOCKED")); }
        }
        public string EvidenceHashDisplay
        {
            get { return Short(EvidenceSha256); }
        }
        public string PlanHashDisplay
        {
            get { return Short(PlanSha256); }
        }
        public string ContractDisplay
        {
            get { return Short(ContractFingerprint); }
        }
        public string PayloadDisplay
        {
            get { return Short(PayloadSha256); }
        }
        public string ChainDisplay
        {
            get { return Short(CurrentChainSha256); }
        }
        public string LocalNumberDisplay
        {
            get { return CheckLocalNumber.HasValue ? CheckLocalNumber.Value.ToString() : "—"; }
        }
        private static string Short(string value)
        {
            // A null or whitespace value gives a dash. Otherwise it keeps at most the first 12
            // characters and always appends an ellipsis, so "abc" becomes "abc…" even though
            // nothing was cut.
            return string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
        }
    }

    public sealed class PrroExecutionEvidenceHistoryRow
    {
        public long Id { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public string EvidenceState { get; set; }
        public string EvidenceSha256 { get; set; }
        public string PlanSha256 { get; set; }
        public string ContractFingerprint { get; set; }
        public string BlockReason { get; set; }
        public DateTime CapturedAt { get; set; }
        public string EvidenceHashDisplay
        {
            // Same truncation as the evidence row's helper, written inline: a dash for a blank
            // value, otherwise up to 12 characters plus an ellipsis.
            get { return string.IsNullOrWhiteSpace(EvidenceSha256) ? "—" : EvidenceSha256.Substring(0, Math.Min(12, EvidenceSha256.Length)) + "…"; }
        }
    }
}
