/*
 * Read-side models for excise document inspection, stored validation results, marks,
 * EExciseUgiLookup records, integration settings, local-to-remote bindings and sync and diagnostic
 * snapshots, plus switch helpers that turn numeric status and stage ids into labels. Times are
 * wrapped in EExciseDocumentTime, which keeps a value with no known offset apart from a confirmed
 * UTC instant. The status-change, inspection and validation models get their display strings and
 * unknown-zone flags through its static IsUnspecified and Display helpers. User-facing text goes
 * through LocalizationService.T, and absent values show an explicit placeholder rather than a
 * default such as zero.
 */
using OutPOSt.Infrastructure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace OutPOSt.Models
{
    /// <summary>
    /// One entry of a document's status history; the time-derived properties below return null or
    /// the placeholder text when ChangedAtTime is null.
    /// </summary>
    public sealed class EExciseDocumentStatusChange
    {
        public int StatusId { get; set; }
        public string StatusName { get; set; }
        public string UserName { get; set; }
        public EExciseDocumentTime ChangedAtTime { get; set; }
        /// <summary>
        /// Null both when ChangedAtTime is missing and when it carries no known offset, so a null
        /// here does not mean the change has no time.
        /// </summary>
        public DateTime? ChangedAtUtc => ChangedAtTime?.UtcValue;
        /// <summary>
        /// UtcValue is always Kind Utc (the EExciseDocumentTime constructor enforces it), so
        /// ToLocalTime converts with the machine's time zone instead of guessing.
        /// </summary>
        public DateTime? ChangedAtLocal => ChangedAtUtc?.ToLocalTime();
        public string ChangedAtDisplay => EExciseDocumentTime.Display(ChangedAtTime);
        /// <summary>
        /// StatusName "Активовано" with StatusId 2 gives "Активовано (2)"; a null name swaps in the
        /// localized placeholder but still appends the id.
        /// </summary>
        public string StatusDisplay => (StatusName ?? LocalizationService.T("Статус не надано")) + " (" + StatusId + ")";
    }

    public sealed class EExciseDocumentInspection
    {
        public EExciseDocumentDetails Document { get; set; }
        public IReadOnlyList<EExciseDocumentStatusChange> History { get; set; }
        /// <summary>
        /// True if the document reports an unknown zone or any history entry has a time without an
        /// offset; a null Document or History counts as false, and entries whose time is null are
        /// skipped because IsUnspecified returns false for null.
        /// </summary>
        public bool HasUnspecifiedTimeZone => (Document?.HasUnspecifiedTimeZone ?? false) ||
            (History?.Any(x => EExciseDocumentTime.IsUnspecified(x.ChangedAtTime)) ?? false);
    }

    /// <summary>Representation-level document time. Missing offsets remain unknown, not UTC.</summary>
    public sealed class EExciseDocumentTime
    {
        public const string UnknownZoneNotice = "XTrace не передав часовий пояс для частини дат. Вони показані без перерахунку; їх не можна вважати підтвердженим UTC або місцевим часом.";

        /// <summary>
        /// SourceText is the text the value came from; for FromUtc it is the round-trip "O" string
        /// of the instant.
        /// </summary>
        public string SourceText { get; }
        public DateTime WallTime { get; }
        public DateTime? UtcValue { get; }
        /// <summary>
        /// Derived only from UtcValue, so a time counts as zoned exactly when an instant was
        /// supplied.
        /// </summary>
        public bool HasKnownTimeZone => UtcValue.HasValue;

        /// <summary>
        /// Internal, so outside code can build only UTC-backed values through FromUtc; zone-less
        /// values come from within the assembly.
        /// </summary>
        internal EExciseDocumentTime(string sourceText, DateTime wallTime, DateTime? utcValue)
        {
            // Rejects a UtcValue of Local or Unspecified kind, so later ToLocalTime calls on it
            // always convert from UTC.
            if (utcValue.HasValue && utcValue.Value.Kind != DateTimeKind.Utc)
                throw new ArgumentException("UTC kind required.", nameof(utcValue));
            SourceText = sourceText;
            // The wall time is forced to Unspecified so it carries no Local or UTC claim of its
            // own, even when the caller passed a kinded value.
            WallTime = DateTime.SpecifyKind(wallTime, DateTimeKind.Unspecified);
            UtcValue = utcValue;
        }

        /// <summary>
        /// Builds a fully known time: WallTime and UtcValue hold the same instant, and SourceText
        /// is its round-trip "O" string ending in Z.
        /// </summary>
        public static EExciseDocumentTime FromUtc(DateTime value)
        {
            if (value.Kind != DateTimeKind.Utc)
                throw new ArgumentException("UTC kind required.", nameof(value));
            return new EExciseDocumentTime(value.ToString("O", CultureInfo.InvariantCulture), value, value);
        }

        /// <summary>
        /// A null value returns false: a missing time is not treated as an unknown zone, so it does
        /// not raise the unknown-zone flags.
        /// </summary>
        public static bool IsUnspecified(EExciseDocumentTime value) => value != null && !value.HasKnownTimeZone;

        /// <summary>
        /// Three cases: null shows the not-provided text; a known zone converts the UTC instant to
        /// local time with a "local" suffix; an unknown zone prints WallTime unconverted with a
        /// "zone not provided" suffix. The day-first format uses the invariant culture, so it does
        /// not depend on the user's locale.
        /// </summary>
        public static string Display(EExciseDocumentTime value)
        {
            if (value == null) return LocalizationService.T("Не надано");
            return value.UtcValue.HasValue
                ? value.UtcValue.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) + LocalizationService.T(" · місцевий")
                : value.WallTime.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture) + LocalizationService.T(" · пояс не надано");
        }
    }

    /// <summary>
    /// A stored validation result for a document; it is shown as reported rather than re-checked.
    /// </summary>
    public sealed class EExciseDocumentValidation
    {
        public const string ScopeNotice = "Це раніше збережений результат XTrace, не нова перевірка. API не надає хеш перевіреного вмісту: результат може не відповідати останнім змінам АЕД. Нуль помилок не підтверджує готовність до підписання, КЕП або проведення.";

        public string Number { get; set; }
        public EExciseDocumentTime CreatedAtTime { get; set; }
        public int TotalErrors { get; set; }
        public IReadOnlyList<EExciseValidationFamily> Families { get; set; }
        public bool NumberMatched { get; set; }
        public string CreatedAtDisplay => EExciseDocumentTime.Display(CreatedAtTime);
        /// <summary>
        /// True if the count is positive or any family lists at least one group, so groups can flag
        /// problems even when TotalErrors is 0.
        /// </summary>
        public bool HasReportedProblems => TotalErrors > 0 || (Families?.Any(f => (f.Groups?.Count ?? 0) > 0) ?? false);
        /// <summary>
        /// Needs exactly four families, each with a non-null group list, and every group's Items
        /// count must equal its TotalCount: a group with TotalCount 12 but 10 items makes this
        /// false. When Families is null, null == 4 is false, so All is never called on null.
        /// </summary>
        public bool HasCompleteDetails => Families?.Count == 4 && Families.All(f =>
            f.Groups != null && f.Groups.All(g => g.Items != null && g.Items.Count == g.TotalCount));
        /// <summary>
        /// Problems with TotalErrors 0 (groups present, count zero) get the contradictory-result
        /// label; a positive count gets the errors label; otherwise the zero-errors label.
        /// </summary>
        public string StateDisplay => HasReportedProblems
            ? (TotalErrors == 0 ? LocalizationService.T("Суперечливий результат XTrace") : LocalizationService.T("XTrace повідомив про помилки"))
            : LocalizationService.T("XTrace повідомив: помилок 0");
    }

    public sealed class EExciseValidationFamily
    {
        public string Name { get; set; }
        public IReadOnlyList<EExciseValidationGroup> Groups { get; set; }
        /// <summary>
        /// A null group list shows the placeholder; an empty list shows a count of 0, so missing
        /// and empty stay distinguishable.
        /// </summary>
        public string StateDisplay => Groups == null ? LocalizationService.T("Не надано") : (LocalizationService.T("Груп: ") + Groups.Count);
    }

    public sealed class EExciseValidationGroup
    {
        public string Family { get; set; }
        public int ErrorCode { get; set; }
        public int ErrorTypeId { get; set; }
        /// <summary>Opaque API description, not disclosure classification.</summary>
        public string ErrorType { get; set; }
        public int TotalCount { get; set; }
        public IReadOnlyList<EExciseValidationItem> Items { get; set; }
        /// <summary>
        /// Shows returned items against the reported total, for example 10 items of TotalCount 12
        /// gives "10 з 12".
        /// </summary>
        public string ItemsDisplay => Items == null ? LocalizationService.T("Не надано") : Items.Count + LocalizationService.T(" з ") + TotalCount;
        public string Description => ErrorType ?? LocalizationService.T("Опис не надано XTrace");
    }

    public sealed class EExciseValidationItem
    {
        public string Value { get; set; }
        public int? Amount { get; set; }
        public string ValueDisplay => Value ?? LocalizationService.T("Не надано");
        /// <summary>
        /// A null amount shows a dash; numbers use the invariant culture.
        /// </summary>
        public string AmountDisplay => Amount.HasValue ? Amount.Value.ToString(CultureInfo.InvariantCulture) : "—";
    }

    public sealed class EExciseValidationInspection
    {
        public EExciseDocumentDetails Document { get; set; }
        public EExciseDocumentValidation Result { get; set; }
    }

    public sealed class EExciseSettings
    {
        /// <summary>
        /// Defaults to "Sandbox" when no value has been set or loaded.
        /// </summary>
        public string Environment { get; set; } = "Sandbox";
        public string SelectedEconomicOperatorId { get; set; }
        public string SelectedObjectId { get; set; }
        public string ContractSha256 { get; set; }
        public string LastApiVersion { get; set; }
        public DateTime? LastSuccessfulReadUtc { get; set; }
        public string LastErrorCode { get; set; }
        public string ReadSandboxStatus { get; set; }
        public string AcceptedTokenFingerprint { get; set; }
        /// <summary>Runtime capability flag. Remote mutations remain disabled unless explicitly enabled.</summary>
        public bool RemoteWritesEnabled { get; set; }
        /// <summary>Sandbox token encrypted with Windows DPAPI, Base64.</summary>
        public string ProtectedToken { get; set; }
        /// <summary>Marker of what the protected token is for; a different marker is refused.</summary>
        public string ProtectedTokenScope { get; set; }
        /// <summary>DPAPI scope the token is encrypted for: CurrentUser or MachineKey.</summary>
        public string ProtectionScope { get; set; }
    }

    /// <summary>
    /// An excise object as returned for the selected economic operator; ToString supplies its list
    /// text.
    /// </summary>
    public sealed class EExciseObject
    {
        public string Id { get; set; }
        public string ObjectCode { get; set; }
        public string ObjectType { get; set; }
        public string Address { get; set; }
        public string EconomicOperatorCode { get; set; }
        public override string ToString()
        {
            // A blank ObjectCode shows Address, or Id if Address is null; otherwise the code is
            // followed by Address, then ObjectType, then Id, whichever is first non-null.
            return string.IsNullOrWhiteSpace(ObjectCode) ? (Address ?? Id) : ObjectCode + " · " + (Address ?? ObjectType ?? Id);
        }
    }

    public sealed class EExciseCounterparty
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class EExciseMarkLookup
    {
        public string Id { get; set; }
        public string UniqueIdentifier { get; set; }
        public string ReadableNumber { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>Mark.statusId, not e-stamp statusId.</summary>
        public int? StatusId { get; set; }
        /// <summary>EStampingController only; 2 means active in that object.</summary>
        public int? ElectronicStampStatusId { get; set; }
        public string OriginalEconomicOperatorId { get; set; }
        public string CurrentEconomicOperatorId { get; set; }
        /// <summary>Mark-object binding, not e-stamp-object binding.</summary>
        public string CurrentObjectId { get; set; }
        public string CustodianEconomicOperatorId { get; set; }
        /// <summary>Mark stage, not a mark-document event type.</summary>
        public int? StageId { get; set; }
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public bool IsMarked { get; set; }
        public DateTime? UpdatedAtUtc { get; set; }
    }

    public sealed class EExciseUgiLookup
    {
        public string Id { get; set; }
        public string NoteId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public int GroupLevelId { get; set; }
        public int GroupTypeId { get; set; }
        public string OtherInfo { get; set; }
        public string EconomicOperatorId { get; set; }
        public string ObjectId { get; set; }
        public string ObjectCode { get; set; }
        public DateTime? CreatedAtUtc { get; set; }
        public DateTime? UpdatedAtUtc { get; set; }
        // Detail-less GET items are containers; only detail reads provide these fields.
        public int Quantity { get; set; }
        public int StatusId { get; set; }
        public int NoteTypeId { get; set; }
        public string CurrentEconomicOperatorId { get; set; }
        public string CurrentObjectId { get; set; }
        public string CurrentObjectCode { get; set; }
        public string DocumentId { get; set; }
        public string DocumentNumber { get; set; }
        public bool IsApplied { get; set; }
        public string CustodianEconomicOperatorId { get; set; }
    }

    /// <summary>
    /// Labels for mark StatusId values 1 to 4; null shows the unavailable text, and any other
    /// number shows the unknown label with the raw id.
    /// </summary>
    public static class EExciseStatusText
    {
        public static string Display(int? statusId)
        {
            if (!statusId.HasValue) return LocalizationService.T("Недоступно (XTrace не надав дані)");
            switch (statusId.Value)
            {
                case 1: return LocalizationService.T("Неактивовано (1)");
                case 2: return LocalizationService.T("Активовано (2)");
                case 3: return LocalizationService.T("Деактивовано (3)");
                case 4: return LocalizationService.T("Погашено (4)");
                default: return LocalizationService.T("Невідомо (") + statusId.Value + ")";
            }
        }
    }

    public static class EExciseMarkStageText
    {
        /// <summary>
        /// Labels for StageId values 1 to 11; stage 8 is labelled as archived for the operator and
        /// not a mark event; null and unlisted ids behave as in EExciseStatusText.
        /// </summary>
        public static string Display(int? stageId)
        {
            if (!stageId.HasValue) return LocalizationService.T("Недоступно (XTrace не надав дані)");
            switch (stageId.Value)
            {
                case 1: return LocalizationService.T("Промарковано (1)");
                case 2: return LocalizationService.T("У дорозі (2)");
                case 3: return LocalizationService.T("На складі (3)");
                case 4: return LocalizationService.T("У роздрібній торгівлі (4)");
                case 5: return LocalizationService.T("Погашено (5)");
                case 6: return LocalizationService.T("Повторно активовано (6)");
                case 7: return LocalizationService.T("Деактивовано (7)");
                case 8: return LocalizationService.T("Архівний для цього ЕО (8; не подія марки)");
                case 9: return LocalizationService.T("Поза роздрібною торгівлею (9)");
                case 10: return LocalizationService.T("Використано (10)");
                case 11: return LocalizationService.T("У дорозі, не власник (11)");
                default: return LocalizationService.T("Невідомо (") + stageId.Value + ")";
            }
        }
    }

    public static class EExciseUgiStatusText
    {
        /// <summary>
        /// Takes a non-nullable int, so there is no unavailable branch; a 0 left by a detail-less
        /// read shows the unknown label as "(0)".
        /// </summary>
        public static string Display(int statusId)
        {
            switch (statusId)
            {
                case 1: return LocalizationService.T("Активний (1)");
                case 2: return LocalizationService.T("У дорозі (2)");
                case 3: return LocalizationService.T("На складі (3)");
                case 4: return LocalizationService.T("Деактивовано (4)");
                default: return LocalizationService.T("Невідомо (") + statusId + ")";
            }
        }
    }

    /// <summary>
    /// ToString parses as DisplayName ?? (BindingType + " #" + LocalId): with DisplayName null,
    /// BindingType "Product" and LocalId 42 the text is "Product #42".
    /// </summary>
    public sealed class EExciseLocalBindingOption
    {
        public string BindingType { get; set; }
        public long LocalId { get; set; }
        public string DisplayName { get; set; }
        public string RemoteEntityType { get; set; }
        /// <summary>Shown by binding dropdowns; never bind SelectedItem to this text.</summary>
        public override string ToString() => DisplayName ?? BindingType + " #" + LocalId;
    }

    public sealed class EExciseEntityBinding
    {
        public string BindingType { get; set; }
        public long LocalId { get; set; }
        public string LocalDisplayName { get; set; }
        public string RemoteEntityType { get; set; }
        public string XTraceId { get; set; }
        public string RemoteDisplayName { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    public sealed class EExciseSyncSnapshot
    {
        /// <summary>
        /// Every list starts empty, so consumers can add to or enumerate a new snapshot without
        /// null checks; OperatorDetails is not initialised and stays null until set.
        /// </summary>
        public EExciseSyncSnapshot()
        {
            EconomicOperators = new List<EExciseEconomicOperator>();
            Objects = new List<EExciseObject>();
            Permissions = new List<string>();
            Counterparties = new List<EExciseCounterparty>();
            DirectoryItems = new List<EExciseDirectoryItem>();
        }

        public string ApiVersion { get; set; }
        public List<EExciseEconomicOperator> EconomicOperators { get; set; }
        public List<EExciseObject> Objects { get; set; }
        public List<string> Permissions { get; set; }
        public List<EExciseCounterparty> Counterparties { get; set; }
        public List<EExciseDirectoryItem> DirectoryItems { get; set; }
        public EExciseEconomicOperatorDetails OperatorDetails { get; set; }
        public string SelectedEconomicOperatorId { get; set; }
        public DateTime CompletedAtUtc { get; set; }
    }

    /// <summary>
    /// Mirrors the settings fields alongside cached row counts and write-queue counts;
    /// TokenConfigured and TokenFingerprint take the place of the protected token itself.
    /// </summary>
    public sealed class EExciseDiagnosticsSnapshot
    {
        public string Environment { get; set; }
        public string ContractSha256 { get; set; }
        public bool TokenConfigured { get; set; }
        public string TokenFingerprint { get; set; }
        public string LastApiVersion { get; set; }
        public DateTime? LastSuccessfulReadUtc { get; set; }
        public string LastErrorCode { get; set; }
        public string ReadSandboxStatus { get; set; }
        public string SelectedEconomicOperatorId { get; set; }
        public string SelectedObjectId { get; set; }
        public long CachedOperators { get; set; }
        public long CachedObjects { get; set; }
        public long CachedDirectories { get; set; }
        public long CachedCounterparties { get; set; }
        public long PendingWrites { get; set; }
        public long NeedsReviewWrites { get; set; }
        public bool RemoteWritesEnabled { get; set; }
    }
}
