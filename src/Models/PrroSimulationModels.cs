/*
 * Holds plain data records for jobs, chain anchors, check envelopes, tax and payment settings,
 * frozen payloads and preparation runs, plus the summaries a screen shows for them. No type holds
 * logic beyond its properties: each computed property reads the object's own fields or lists again
 * on every access, so a later change to a list or status string shows up at once and nothing is
 * cached. Status fields are plain strings compared ordinally, and case matters, so any value
 * outside the ones the code tests lands in a fallback branch. Localized labels come from
 * LocalizationService.T, while several English fragments are concatenated as is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    /// <summary>
    /// Counts jobs by arming state for one store. Armable leaves out jobs that already have an
    /// armed session, so Armed and Armable never count the same job. Blocked is the remainder after
    /// subtraction: 10 jobs with 3 armed, 4 armable and 1 in review give 10 - 3 - 4 - 1 = 2.
    /// </summary>
    public sealed class PrroExecutionSessionSnapshot
    {
        public long StoreId { get; set; }
        public PrroProtocolContractSnapshot Contract { get; set; } = new PrroProtocolContractSnapshot();
        public List<PrroExecutionSessionCandidateRow> Jobs { get; set; } = new List<PrroExecutionSessionCandidateRow>();
        public int Armed => Jobs.Count(x => x.HasArmedSession);
        public int Armable => Jobs.Count(x => x.IsArmable && !x.HasArmedSession);
        public int Review => Jobs.Count(x => x.NeedsReview);
        public int Blocked => Jobs.Count - Armed - Armable - Review;
        public string Summary => "jobs: " + Jobs.Count + " · armed: " + Armed + " · armable: " + Armable + " · blocked: " + Blocked + " · review: " + Review;
    }

    /// <summary>
    /// Stores the chain anchor for one fiscal profile. TrustState decides the display: exactly
    /// "Trusted" or exactly "NeedsReview", and any other value, including null or a different
    /// letter case, counts as neither and shows the third label.
    /// </summary>
    public sealed class PrroChainAnchorRecord
    {
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public string LegalEntityName { get; set; }
        public string FiscalNumber { get; set; }
        public string TrustState { get; set; }
        public string AnchorSource { get; set; }
        public int? ConfirmedLocalNumber { get; set; }
        public string PreviousXmlSha256 { get; set; }
        public string DpsId { get; set; }
        public DateTime? LastObservedAt { get; set; }
        public string LastError { get; set; }
        public DateTime UpdatedAt { get; set; }
        public bool IsTrusted => string.Equals(TrustState, "Trusted", StringComparison.Ordinal);
        public bool NeedsReview => string.Equals(TrustState, "NeedsReview", StringComparison.Ordinal);
        public string TrustDisplay => IsTrusted ? LocalizationService.T("Довірений") : NeedsReview ? LocalizationService.T("ПОТРІБНА ЗВІРКА") : LocalizationService.T("Не синхронізовано");
        public string LocalNumberDisplay => ConfirmedLocalNumber.HasValue ? ConfirmedLocalNumber.Value.ToString() : "—";
        /// <summary>
        /// Shows at most the first 16 characters and then an ellipsis; a shorter value is kept
        /// whole but still gets the ellipsis, and a blank value shows a dash.
        /// </summary>
        public string HashDisplay => string.IsNullOrWhiteSpace(PreviousXmlSha256) ? "—" : PreviousXmlSha256.Substring(0, Math.Min(16, PreviousXmlSha256.Length)) + "…";
        /// <summary>
        /// Maps only the two exact source codes to readable text; an unknown or null code shows a
        /// dash and not the raw value.
        /// </summary>
        public string SourceDisplay => AnchorSource == "LastChkValidated"
            ? "lastChk validated"
            : AnchorSource == "AcceptedResponse"
                ? "accepted response"
                : "—";
    }

    /// <summary>
    /// Describes one check envelope tied to a fiscal job, with its local number and previous hash.
    /// State is matched against "Ready", "NeedsReview" and "Blocked" only.
    /// </summary>
    public sealed class PrroCheckEnvelopeRecord
    {
        public long FiscalJobId { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public string LegalEntityName { get; set; }
        public string OperationType { get; set; }
        public long? SourceDocumentId { get; set; }
        public string JobStatus { get; set; }
        public long? PayloadSnapshotId { get; set; }
        public string PayloadSha256 { get; set; }
        public int? CheckLocalNumber { get; set; }
        public string PreviousXmlSha256 { get; set; }
        public string State { get; set; }
        public string BlockReason { get; set; }
        public DateTime UpdatedAt { get; set; }
        public bool IsReady => string.Equals(State, "Ready", StringComparison.Ordinal);
        public bool IsUncertain => string.Equals(State, "NeedsReview", StringComparison.Ordinal);
        public string JobDisplay => "#" + FiscalJobId;
        /// <summary>
        /// Any other state string is shown as it is, so a state outside the three known ones is
        /// displayed verbatim, or empty if null.
        /// </summary>
        public string StateDisplay => IsReady ? "READY" : IsUncertain ? "NEEDS REVIEW" : string.Equals(State, "Blocked", StringComparison.Ordinal) ? "BLOCKED" : State;
        public string LocalNumberDisplay => CheckLocalNumber.HasValue ? CheckLocalNumber.Value.ToString() : "—";
        /// <summary>
        /// Both hash displays cut to 12 characters plus an ellipsis, shorter than the 16 the anchor
        /// record uses.
        /// </summary>
        public string PayloadHashDisplay => string.IsNullOrWhiteSpace(PayloadSha256) ? "—" : PayloadSha256.Substring(0, Math.Min(12, PayloadSha256.Length)) + "…";
        public string PreviousHashDisplay => string.IsNullOrWhiteSpace(PreviousXmlSha256) ? "—" : PreviousXmlSha256.Substring(0, Math.Min(12, PreviousXmlSha256.Length)) + "…";
        /// <summary>
        /// With a document id the label is the operation type, or a localized fallback word, plus
        /// the id: type "Sale" and id 42 give "Sale #42". Without an id only the type, or a dash,
        /// is shown.
        /// </summary>
        public string SourceDisplay => SourceDocumentId.HasValue
            ? (OperationType ?? LocalizationService.T("Документ")) + " #" + SourceDocumentId.Value
            : OperationType ?? "—";
    }

    /// <summary>
    /// Combines profile anchors and envelopes for one store into counts for a summary line.
    /// </summary>
    public sealed class PrroFiscalChainSnapshot
    {
        public long StoreId { get; set; }
        public List<PrroChainAnchorRecord> Profiles { get; set; } = new List<PrroChainAnchorRecord>();
        public List<PrroCheckEnvelopeRecord> Envelopes { get; set; } = new List<PrroCheckEnvelopeRecord>();
        public int TrustedProfiles => Profiles.Count(x => x.IsTrusted);
        public int ReviewProfiles => Profiles.Count(x => x.NeedsReview);
        /// <summary>
        /// Trusted and review can't both match one profile, because TrustState equals at most one
        /// of the two strings, so this remainder is exactly the profiles in neither state: 5
        /// profiles with 3 trusted and 1 in review give 1 unknown.
        /// </summary>
        public int UnknownProfiles => Profiles.Count - TrustedProfiles - ReviewProfiles;
        public int ReadyEnvelopes => Envelopes.Count(x => x.IsReady);
        /// <summary>
        /// Envelopes whose state is none of the three known values are counted in no bucket, and no
        /// remainder is computed for envelopes.
        /// </summary>
        public int BlockedEnvelopes => Envelopes.Count(x => string.Equals(x.State, "Blocked", StringComparison.Ordinal));
        public int ReviewEnvelopes => Envelopes.Count(x => x.IsUncertain);
        public string Summary => LocalizationService.T("ПРРО: ") + Profiles.Count + " · trusted: " + TrustedProfiles + " · unknown: " + UnknownProfiles + " · review: " + ReviewProfiles + " · envelopes: " + Envelopes.Count + " · ready: " + ReadyEnvelopes + " · blocked: " + BlockedEnvelopes + " · review: " + ReviewEnvelopes;
    }

    /// <summary>
    /// Tax group settings for one store. Both modes default to "None" and IsActive defaults to
    /// true, so a newly built group is active and carries no VAT or excise mode until these are
    /// set.
    /// </summary>
    public sealed class PrroFiscalTaxGroup
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string VatMode { get; set; } = "None";
        public decimal? VatRate { get; set; }
        public string ExciseMode { get; set; } = "None";
        public decimal? ExciseRate { get; set; }
        public string ProtocolGroupCode { get; set; }
        public bool ProtocolMappingVerified { get; set; }
        public bool RequiresUktzed { get; set; }
        public bool RequiresProductBarcode { get; set; }
        public bool RequiresExciseMark { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Adds " · mapping?" to the display whenever the protocol mapping isn't marked verified,
        /// so unverified groups are visible in a list.
        /// </summary>
        public string Display => (Code ?? "—") + " · " + (Name ?? "—") + (ProtocolMappingVerified ? " · verified" : " · mapping?");
    }

    /// <summary>
    /// Per-product fiscal overrides. The three Inherit flags default to true and MarkingMode
    /// defaults to "None".
    /// </summary>
    public sealed class PrroProductFiscalSettings
    {
        public long StoreId { get; set; }
        public long ProductId { get; set; }
        public long? TaxGroupId { get; set; }
        public string TaxGroupCode { get; set; }
        public string Uktzed { get; set; }
        public string MarkingMode { get; set; } = "None";
        public bool InheritTaxGroup { get; set; } = true;
        public bool InheritUktzed { get; set; } = true;
        public bool InheritMarkingMode { get; set; } = true;
        public bool Exists { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class PrroFiscalPaymentMapping
    {
        public long StoreId { get; set; }
        public string PaymentType { get; set; }
        public bool IsEnabled { get; set; } = true;
        public string ProtocolCode { get; set; }
        public string ProtocolName { get; set; }
        public bool ProtocolMappingVerified { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// IsEnabled is checked first: a disabled mapping shows the disabled label whatever its
        /// verification flag says.
        /// </summary>
        public string StateDisplay => IsEnabled ? (ProtocolMappingVerified ? "Verified" : LocalizationService.T("Потрібна звірка")) : LocalizationService.T("Вимкнено");
    }

    public sealed class PrroFiscalExciseMark
    {
        public string OperationType { get; set; }
        public long SourceLineId { get; set; }
        public int Ordinal { get; set; }
        public string MarkCode { get; set; }
    }

    /// <summary>
    /// One line of a payload. It copies the tax group, protocol and marking requirements onto the
    /// line next to the sale figures, so the line can be read without looking up its group.
    /// </summary>
    public sealed class PrroFiscalPayloadItem
    {
        public int Ordinal { get; set; }
        public long SourceLineId { get; set; }
        public long OriginalSaleLineId { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string ProductBarcode { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal LineTotal { get; set; }
        public string TaxGroupCode { get; set; }
        public decimal? VatRate { get; set; }
        public string VatMode { get; set; }
        public decimal? ExciseRate { get; set; }
        public string ExciseMode { get; set; }
        public string ProtocolGroupCode { get; set; }
        public bool ProtocolTaxMappingVerified { get; set; }
        public string Uktzed { get; set; }
        public bool RequiresUktzed { get; set; }
        public bool RequiresProductBarcode { get; set; }
        public bool RequiresExciseMark { get; set; }
        public string MarkingMode { get; set; }
        public List<string> ExciseMarks { get; set; } = new List<string>();
        /// <summary>
        /// The UKTZED part is added only when Uktzed isn't blank; otherwise only the tax code or a
        /// dash is shown.
        /// </summary>
        public string TaxDisplay => (TaxGroupCode ?? "—") + (string.IsNullOrWhiteSpace(Uktzed) ? string.Empty : LocalizationService.T(" · УКТ ЗЕД ") + Uktzed);
        /// <summary>
        /// Checks for both null and empty, because the list property can be set to null from
        /// outside.
        /// </summary>
        public string MarksDisplay => ExciseMarks == null || ExciseMarks.Count == 0 ? "—" : string.Join(", ", ExciseMarks);
    }

    public sealed class PrroFiscalPayloadPayment
    {
        public int Ordinal { get; set; }
        public string PaymentType { get; set; }
        public decimal Amount { get; set; }
        public string ProtocolCode { get; set; }
        public string ProtocolName { get; set; }
        public bool ProtocolMappingVerified { get; set; }
        /// <summary>
        /// When verified, a null ProtocolName adds nothing after the separator, since string
        /// concatenation treats null as empty, so the text ends in " · ".
        /// </summary>
        public string MappingDisplay => ProtocolMappingVerified ? ((ProtocolCode ?? "—") + " · " + ProtocolName) : LocalizationService.T("Потрібна звірка");
    }

    /// <summary>
    /// Payload built for one fiscal job and leg, with its lines and payments, canonical hash and
    /// schema status.
    /// </summary>
    public sealed class PrroFiscalPayloadSnapshot
    {
        public long Id { get; set; }
        public long FiscalJobId { get; set; }
        public string OperationType { get; set; }
        public long SourceDocumentId { get; set; }
        public long FiscalLegId { get; set; }
        public long FiscalProfileId { get; set; }
        public long LegalEntityId { get; set; }
        public string FiscalNumber { get; set; }
        public decimal TotalAmount { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Defaults to "Unverified", so a new snapshot can't emit XML until this is set to exactly
        /// "Verified".
        /// </summary>
        public string XmlSchemaStatus { get; set; } = "Unverified";
        public string CanonicalSha256 { get; set; }
        public string ProtocolRevision { get; set; }
        public string LastError { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public bool IsBlocked => string.Equals(Status, "Blocked", StringComparison.Ordinal);
        /// <summary>
        /// Both conditions must hold: a snapshot that isn't blocked but still has an unverified
        /// schema can't emit.
        /// </summary>
        public bool CanEmitXml => !IsBlocked && string.Equals(XmlSchemaStatus, "Verified", StringComparison.Ordinal);
        /// <summary>
        /// Formats TotalAmount with "N2", which uses the current culture, so 1234.5 shows as
        /// "1,234.50" under an English culture and with other separators elsewhere.
        /// </summary>
        public string Summary => OperationType + " · job #" + FiscalJobId + " · leg #" + FiscalLegId + " · " + TotalAmount.ToString("N2") + LocalizationService.T(" грн · ") + Status + " · XML " + XmlSchemaStatus;
        public List<PrroFiscalPayloadItem> Items { get; set; } = new List<PrroFiscalPayloadItem>();
        public List<PrroFiscalPayloadPayment> Payments { get; set; } = new List<PrroFiscalPayloadPayment>();
    }

    public sealed class PrroFiscalPreparationIssue
    {
        public string Severity { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public long? SourceLineId { get; set; }
        public bool IsError => string.Equals(Severity, "Error", StringComparison.Ordinal);
        /// <summary>
        /// Only "Error" and "Warning" get their own labels; every other severity, null included,
        /// falls back to the info label.
        /// </summary>
        public string SeverityDisplay => Severity == "Error" ? LocalizationService.T("Помилка") : Severity == "Warning" ? LocalizationService.T("Увага") : LocalizationService.T("Інфо");
    }

    public sealed class PrroFiscalPreparationResult
    {
        public PrroFiscalPayloadSnapshot Snapshot { get; set; }
        public List<PrroFiscalPreparationIssue> Issues { get; set; } = new List<PrroFiscalPreparationIssue>();
        /// <summary>
        /// Warnings and info issues don't make a result invalid; it needs a snapshot, no issue with
        /// severity "Error" and a snapshot that isn't blocked.
        /// </summary>
        public bool IsValid => Snapshot != null && !Issues.Any(x => x.IsError) && !Snapshot.IsBlocked;
        /// <summary>
        /// The message counts every issue, warnings included, while IsValid looks only at errors.
        /// </summary>
        public string Message => Snapshot == null
            ? LocalizationService.T("Fiscal payload не створено.")
            : Snapshot.Summary + (Issues.Count == 0 ? LocalizationService.T(" · без зауважень") : " · issues: " + Issues.Count);
    }

    /// <summary>
    /// Input shape for one fiscal leg: the amounts and the lines and payments as read from the
    /// source document, without the tax and protocol fields that the payload types carry.
    /// </summary>
    internal sealed class PrroFiscalLegSource
    {
        public long StoreId { get; set; }
        public long FiscalJobId { get; set; }
        public string OperationType { get; set; }
        public long SourceDocumentId { get; set; }
        public long FiscalLegId { get; set; }
        public long FiscalProfileId { get; set; }
        public long LegalEntityId { get; set; }
        public string FiscalNumber { get; set; }
        public decimal TotalAmount { get; set; }
        public List<PrroFiscalLegSourceItem> Items { get; set; } = new List<PrroFiscalLegSourceItem>();
        public List<PrroFiscalLegSourcePayment> Payments { get; set; } = new List<PrroFiscalLegSourcePayment>();
    }

    /// <summary>
    /// Carries only sale figures per line; tax group, UKTZED and marks are added in the payload
    /// line type.
    /// </summary>
    internal sealed class PrroFiscalLegSourceItem
    {
        public long SourceLineId { get; set; }
        public long OriginalSaleLineId { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string ProductBarcode { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal LineTotal { get; set; }
    }

    internal sealed class PrroFiscalLegSourcePayment
    {
        public string PaymentType { get; set; }
        public decimal Amount { get; set; }
    }


    /// <summary>
    /// Issue found by the inspector. Unlike the preparation issue it also knows "Success", shown as
    /// "OK".
    /// </summary>
    public sealed class PrroFiscalInspectorIssue
    {
        public string Severity { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public bool IsError => string.Equals(Severity, "Error", StringComparison.Ordinal);
        public string SeverityDisplay => Severity == "Error" ? LocalizationService.T("Помилка") : Severity == "Warning" ? LocalizationService.T("Увага") : Severity == "Success" ? "OK" : LocalizationService.T("Інфо");
    }

    public sealed class PrroFiscalInspectorJobRow
    {
        public long FiscalJobId { get; set; }
        public string OperationType { get; set; }
        public long? FiscalLegId { get; set; }
        public long FiscalProfileId { get; set; }
        public long LegalEntityId { get; set; }
        public string FiscalNumber { get; set; }
        public string JobStatus { get; set; }
        public string PayloadStatus { get; set; }
        public decimal? TotalAmount { get; set; }
        /// <summary>
        /// Each nullable part has its own fallback, so the row always renders: a missing operation
        /// type shows "?" and a missing payload status shows a localized label.
        /// </summary>
        public string Display => (OperationType ?? "?") + " · job #" + FiscalJobId + LocalizationService.T(" · ПРРО ") + (FiscalNumber ?? "—") + " · " + (PayloadStatus ?? LocalizationService.T("без payload")) + " · " + (JobStatus ?? "?");
    }

    public sealed class PrroFiscalInspectorItemRow
    {
        public int Ordinal { get; set; }
        public long SourceLineId { get; set; }
        public long OriginalSaleLineId { get; set; }
        public string ProductName { get; set; }
        public string ProductBarcode { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal LineTotal { get; set; }
        public string TaxGroupCode { get; set; }
        public string ProtocolGroupCode { get; set; }
        public string Uktzed { get; set; }
        /// <summary>
        /// A settable string here, unlike the computed marks display on the payload line, so
        /// whoever fills the row must format it.
        /// </summary>
        public string MarksDisplay { get; set; }
        public string TaxDisplay => (TaxGroupCode ?? "—") + (string.IsNullOrWhiteSpace(ProtocolGroupCode) ? string.Empty : " / " + ProtocolGroupCode);
    }

    public sealed class PrroFiscalInspectorPaymentRow
    {
        public int Ordinal { get; set; }
        public string PaymentType { get; set; }
        public decimal Amount { get; set; }
        public string ProtocolCode { get; set; }
        public string ProtocolName { get; set; }
        public bool ProtocolMappingVerified { get; set; }
        /// <summary>
        /// Leaves out the separator when ProtocolName is blank, unlike the payload payment display,
        /// which always adds it.
        /// </summary>
        public string MappingDisplay => ProtocolMappingVerified ? (ProtocolCode ?? "—") + (string.IsNullOrWhiteSpace(ProtocolName) ? string.Empty : " · " + ProtocolName) : LocalizationService.T("Не verified");
    }

    /// <summary>
    /// Gathers the saga, job, payload and preparation state of one document, with its lines,
    /// payments and issues, for inspection.
    /// </summary>
    public sealed class PrroFiscalInspectorDocument
    {
        public long SagaId { get; set; }
        public string SagaStatus { get; set; }
        public string OperationType { get; set; }
        public long SourceDocumentId { get; set; }
        public long FiscalJobId { get; set; }
        public long? FiscalLegId { get; set; }
        public long FiscalProfileId { get; set; }
        public long LegalEntityId { get; set; }
        public string FiscalNumber { get; set; }
        public string JobStatus { get; set; }
        public int JobAttemptCount { get; set; }
        public string JobLastError { get; set; }
        public string IdempotencyKey { get; set; }
        public long? SnapshotId { get; set; }
        public string PayloadStatus { get; set; }
        public decimal TotalAmount { get; set; }
        public string CanonicalSha256 { get; set; }
        public string RecomputedSha256 { get; set; }
        public string ProtocolRevision { get; set; }
        public string XmlSchemaStatus { get; set; }
        public string PayloadLastError { get; set; }
        public string PreparationStatus { get; set; }
        public string PreparationLastError { get; set; }
        public DateTime? PayloadUpdatedAt { get; set; }
        public List<PrroFiscalInspectorItemRow> Items { get; set; } = new List<PrroFiscalInspectorItemRow>();
        public List<PrroFiscalInspectorPaymentRow> Payments { get; set; } = new List<PrroFiscalInspectorPaymentRow>();
        public List<PrroFiscalInspectorIssue> Issues { get; set; } = new List<PrroFiscalInspectorIssue>();
        /// <summary>
        /// Needs a stored hash that isn't blank and a recomputed hash equal to it without regard to
        /// case: "AB12" and "ab12" match, while a null recomputed hash never matches.
        /// </summary>
        public bool HashMatches => !string.IsNullOrWhiteSpace(CanonicalSha256) && string.Equals(CanonicalSha256, RecomputedSha256, StringComparison.OrdinalIgnoreCase);
        public bool HasErrors => Issues.Any(x => x.IsError);
        /// <summary>
        /// Runnable only when the payload status is exactly "Frozen", the hashes match and no issue
        /// has severity "Error"; warnings don't stop it.
        /// </summary>
        public bool IsRunnableByPayload => string.Equals(PayloadStatus, "Frozen", StringComparison.Ordinal) && HashMatches && !HasErrors;
        /// <summary>
        /// Errors take precedence: a document with errors shows the attention label even when its
        /// hashes match.
        /// </summary>
        public string IntegrityDisplay => HasErrors ? LocalizationService.T("Потребує уваги") : !HashMatches ? LocalizationService.T("Не готово") : LocalizationService.T("Цілісність OK");
    }


    /// <summary>
    /// Progress counters for one preparation saga over the jobs of a source document.
    /// </summary>
    public sealed class PrroFiscalPreparationRunRecord
    {
        public long SagaId { get; set; }
        public long StoreId { get; set; }
        public string OperationType { get; set; }
        public long SourceDocumentId { get; set; }
        public string Status { get; set; }
        public int TotalJobs { get; set; }
        public int FrozenJobs { get; set; }
        public int BlockedJobs { get; set; }
        public int NeedsReviewJobs { get; set; }
        public string LastError { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// A run with zero jobs is never ready. With 3 jobs, 3 frozen and none blocked or in review
        /// it is ready; with 2 frozen it is not.
        /// </summary>
        public bool IsReady => TotalJobs > 0 && FrozenJobs == TotalJobs && BlockedJobs == 0 && NeedsReviewJobs == 0;
        /// <summary>
        /// Attention can come from the counters or from the status string alone, and a run may be
        /// neither ready nor in need of attention, for example while jobs are still being frozen.
        /// </summary>
        public bool RequiresAttention => BlockedJobs > 0 || NeedsReviewJobs > 0 || Status == "Blocked" || Status == "NeedsReview";
        /// <summary>
        /// Only non-zero counters are appended: 2 of 5 frozen with 1 blocked gives "2/5 frozen ·
        /// blocked 1".
        /// </summary>
        public string ProgressDisplay => FrozenJobs + "/" + TotalJobs + " frozen"
            + (BlockedJobs > 0 ? " · blocked " + BlockedJobs : string.Empty)
            + (NeedsReviewJobs > 0 ? " · review " + NeedsReviewJobs : string.Empty);
    }

    public sealed class PrroFiscalPreparationJobRecord
    {
        public long SagaId { get; set; }
        public long FiscalJobId { get; set; }
        public long? PayloadSnapshotId { get; set; }
        public string PayloadSha256 { get; set; }
        public string Status { get; set; }
        public string LastError { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class PrroFiscalPreparationBatchResult
    {
        public PrroFiscalPreparationRunRecord Run { get; set; }
        public List<PrroFiscalPreparationJobRecord> Jobs { get; set; } = new List<PrroFiscalPreparationJobRecord>();
        public bool IsReady => Run != null && Run.IsReady;
        public bool RequiresAttention => Run != null && Run.RequiresAttention;
        /// <summary>
        /// The checks are made in order: no run at all, then the exact status
        /// "WaitingForFiscalJobs", then readiness, and otherwise the progress text followed by
        /// LastError when it isn't blank.
        /// </summary>
        public string Message => Run == null
            ? LocalizationService.T("Post-commit fiscal preparation не виконувалась.")
            : Run.Status == "WaitingForFiscalJobs"
                ? LocalizationService.T("Fiscal jobs ще не створені: saga очікує попередню фазу (наприклад acquiring).")
                : Run.IsReady
                    ? LocalizationService.T("Усі fiscal payload заморожені: ") + Run.ProgressDisplay + "."
                    : "Fiscal preparation: " + Run.ProgressDisplay + (string.IsNullOrWhiteSpace(Run.LastError) ? "." : " · " + Run.LastError);
    }
}
