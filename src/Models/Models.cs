/*
 * Holds the data shapes passed between the point-of-sale code's services and views: fiscal routing
 * plans that split a sale into legs, shift link records, inventory documents and count rows, label
 * layouts and print items, purchase print snapshots, language codes and license data. Most types
 * are plain property bags. Derived values such as totals, search text, differences, display text
 * and severity are computed on each read, so they follow the current property values. The
 * inventory count items and label print items raise PropertyChanged so bound views refresh. The
 * Clone methods build new lists where a type holds one, so a copy can be edited without changing
 * the source's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OutPOSt.Models
{
    /// <summary>
    /// One leg of a fiscal routing plan: the items and payment allocations sent through a single
    /// fiscal profile and legal entity.
    /// </summary>
    public sealed class FiscalLegPlan
    {
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public string ProviderType { get; set; }
        public string ProviderConfigKey { get; set; }
        public string? FiscalNumber { get; set; }
        public int Ordinal { get; set; }
        /// <summary>
        /// Recomputed from Items on every read and rounded to two places away from zero, e.g. line
        /// totals 10.005 and 5 sum to 15.005 and give 15.01. An empty list gives 0, but a null
        /// Items throws, because Sum does not accept null.
        /// </summary>
        public decimal TotalAmount => decimal.Round(Items.Sum(x => x.LineTotal), 2, MidpointRounding.AwayFromZero);
        public List<FiscalLegItemPlan> Items { get; set; } = new();
        public List<FiscalPaymentAllocation> Payments { get; set; } = new();
    }

    /// <summary>
    /// Result of routing one sale. It holds the per-leg plans, the route decisions, and the errors
    /// and warnings collected while building it.
    /// </summary>
    public sealed class FiscalRoutingPlan
    {
        public long SaleId { get; set; }
        public long StoreId { get; set; }
        public decimal SaleTotal { get; set; }
        /// <summary>
        /// Both conditions are needed. A plan with no errors but no legs still counts as invalid.
        /// </summary>
        public bool IsValid => Errors.Count == 0 && Legs.Count > 0;
        /// <summary>
        /// IsSplit and RequiresMultipleFiscalOperations apply the same test, more than one leg.
        /// </summary>
        public bool IsSplit => Legs.Count > 1;
        public bool RequiresMultipleFiscalOperations => Legs.Count > 1;

        /// <summary>
        /// Sums the already rounded leg totals and rounds again, e.g. legs of 15.01 and 4.99 give
        /// 20.00. Nothing here compares it with SaleTotal; that check is left to callers.
        /// </summary>
        public decimal PlannedTotal => decimal.Round(Legs.Sum(x => x.TotalAmount), 2, MidpointRounding.AwayFromZero);
        public List<FiscalRouteDecision> Decisions { get; set; } = new();
        public List<FiscalLegPlan> Legs { get; set; } = new();
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        /// <summary>
        /// Only a label is stored here; this type does not read it to choose any allocation logic.
        /// </summary>
        public string PaymentAllocationStrategy { get; set; } = "DeterministicWaterfallV1";
    }


    /// <summary>
    /// Routing inputs for one store, gathered together: its fiscal profiles, its routing rules and
    /// a product-to-category map.
    /// </summary>
    public sealed class FiscalRoutingSnapshot
    {
        public long StoreId { get; set; }
        public List<FiscalProfile> Profiles { get; set; } = new();
        public List<FiscalRoutingRule> Rules { get; set; } = new();
        /// <summary>
        /// Keyed by product id. A key with a null value is a product known to have no category,
        /// which differs from a missing key.
        /// </summary>
        public Dictionary<long, long?> ProductCategories { get; set; } = new();
    }

    public sealed class FiscalShiftLinkRecord
    {
        public long Id { get; set; }
        public long? LocalCashShiftId { get; set; }
        public string ProviderShiftId { get; set; }
        public string Status { get; set; }
        public string? CashRegisterFiscalNumber { get; set; }
        public DateTime? OpenedAt { get; set; }
        public DateTime? ClosedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Status is compared case-insensitively, so "opened" also counts. A null or other status
        /// makes both IsOpened and IsClosed false.
        /// </summary>
        public bool IsOpened => string.Equals(Status,
            "OPENED", StringComparison.OrdinalIgnoreCase);
        public bool IsClosed => string.Equals(Status,
            "CLOSED", StringComparison.OrdinalIgnoreCase);
    }
    public sealed class FiscalShiftBlockingSummary
    {
        public int Total { get; set; }
        public int Pending { get; set; }
        public int Errors { get; set; }
        public int NeedsReview { get; set; }

        /// <summary>
        /// Each text fragment is translated separately and the counts are appended between them, so
        /// translations must keep the same order of fragments.
        /// </summary>
        public string Display => OutPOSt.Infrastructure.LocalizationService.T("незавершених документів: ") + Total +
            OutPOSt.Infrastructure.LocalizationService.T(" (черга/обробка: ") + Pending +
            OutPOSt.Infrastructure.LocalizationService.T(", помилки: ") + Errors +
            OutPOSt.Infrastructure.LocalizationService.T(", потрібна увага: ") + NeedsReview + ")";
    }

    public sealed class ShiftCoordinationResult
    {
        public CashShift? LocalShift { get; set; }
        public CheckBoxConnectionStatus FiscalStatus { get; set; }
        public bool LinkedMode { get; set; }
        public string? Warning { get; set; }
        public string Message { get; set; }
    }

    public sealed class GoogleDriveBackupStatus
    {
        public bool CredentialsConfigured { get; set; }
        public bool Connected { get; set; }
        public string? AccountEmail { get; set; }
        public int RemoteBackupCount { get; set; }
        public DateTime? LastBackupAt { get; set; }
        public string? FolderId { get; set; }
        public string Message { get; set; }
    }

    public sealed class HelpTopic
    {
        public string Id { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string Audience { get; set; }
        /// <summary>
        /// Sections and Important start as empty arrays rather than null, but setters may still
        /// assign null; SearchText guards Sections for that case.
        /// </summary>
        public IReadOnlyList<HelpSection> Sections { get; set; } = Array.Empty<HelpSection>();
        public IReadOnlyList<string> Important { get; set; } = Array.Empty<string>();
        public string? Keywords { get; set; }

        /// <summary>
        /// Built on each read as one space-joined string: category, title, summary, audience,
        /// keywords, then every section title followed by its items. Parts that are null or
        /// whitespace are dropped, e.g. a topic with no Audience or Keywords yields "Category Title
        /// Summary sections…".
        /// </summary>
        public string SearchText
        {
            get
            {
                // A null Sections gives an empty part, and a section whose Items is null
                // contributes only its title.
                var sections = Sections == null
                    ? string.Empty
                    : string.Join(" ", Sections.SelectMany(x => new[] { x.Title }
                        .Concat(x.Items ?? Array.Empty<string>())));
                return string.Join(" ",
                    new[] { Category, Title, Summary, Audience, Keywords, sections }
                        .Where(x => !string.IsNullOrWhiteSpace(x)));
            }
        }
    }

    public sealed class HelpSection
    {
        public string Title { get; set; }
        public IReadOnlyList<string> Items { get; set; } = Array.Empty<string>();
    }

    public sealed class InventoryDocument
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public long WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// Exact, case-sensitive matches on "Posted" and "Cancelled". Any other Status, including
        /// null, falls through to the third label, and the chosen text is then passed through
        /// localization.
        /// </summary>
        public string StatusDisplay => OutPOSt.Infrastructure.LocalizationService.T(
            Status == "Posted" ? "Проведено" :
            Status == "Cancelled" ? "Скасовано" : "Чернетка");

        public DateTime SnapshotAt { get; set; }
        public string? Comment { get; set; }
        public string? CreatedByName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? PostedAt { get; set; }
        public int CountedCount { get; set; }
        public int TotalItems { get; set; }
        public int DifferenceCount { get; set; }
        public List<InventoryItem> Items { get; set; } = new();
    }

    public sealed class InventoryDraftInfo
    {
        public long InventoryId { get; set; }
        public string InventoryNumber { get; set; }
        public long WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public int IncludedProducts { get; set; }
    }

    public sealed class InventoryFilter
    {
        public string Search { get; set; }
        public string SearchMode { get; set; } = "Name";
        public long? CategoryId { get; set; }
        public long? SupplierId { get; set; }
        public int? TaxNumber { get; set; }
        public string State { get; set; } = "All";

        /// <summary>
        /// The checks run in order and any one can reject the item. The text search runs last. A
        /// null item never matches. With null Category, Supplier and Tax filters and a State
        /// outside the listed values, such as the default "All", only the search decides.
        /// </summary>
        public bool Matches(InventoryItem item)
        {
            if (item == null) return false;
            // CategoryId 0 selects items that have no category; any other value must equal the
            // item's category. E.g. CategoryId 0 matches an item whose CategoryId is null and
            // rejects one whose CategoryId is 7.
            if (CategoryId != null &&
                (CategoryId != 0 ? item.CategoryId != CategoryId : item.CategoryId != null)) return false;
            // SupplierId 0 selects items with no suppliers; any other id must be in the item's
            // set. SupplierIds must not be null here.
            if (SupplierId != null &&
                (SupplierId != 0 ? !item.SupplierIds.Contains(SupplierId.Value) : item.SupplierIds.Count != 0)) return false;
            if (TaxNumber != null && item.TaxNumber != TaxNumber) return false;
            if (State == "Uncounted" && item.IsCounted) return false;
            if (State == "Counted" && !item.IsCounted) return false;
            if (State == "Difference" && !item.HasDifference) return false;
            // Zero and Negative test the expected quantity at count time, not the counted
            // quantity.
            if (State == "Zero" && item.ExpectedAtCount != 0) return false;
            if (State == "Negative" && item.ExpectedAtCount >= 0) return false;
            if (State == "Active" && !item.IsActive) return false;
            if (State == "Inactive" && item.IsActive) return false;
            if (State == "Weighted" && !item.IsWeighted) return false;
            // The Name, Code and Barcode modes each search their own fields, and any other mode
            // searches all of them joined with spaces. Null fields become empty text in these
            // concatenations.
            var haystack = SearchMode == "Name" ? item.ProductName :
                SearchMode == "Code" ? item.InternalCode + " " + item.Sku :
                SearchMode == "Barcode" ? item.AllBarcodes :
                item.ProductName + " " + item.InternalCode + " " + item.Sku + " " + item.AllBarcodes;
            return OutPOSt.Infrastructure.SearchTextMatcher.NormalizedContains(haystack, Search);
        }
    }

    /// <summary>
    /// One product row in an inventory count. ExpectedAtCount and ActualQuantity hold state, and
    /// IsCounted, Difference and HasDifference are derived from them, so the setters also announce
    /// those derived names.
    /// </summary>
    public sealed class InventoryItem : System.ComponentModel.INotifyPropertyChanged
    {
        private decimal? _actualQuantity;
        private decimal _expectedAtCount;
        private DateTime? _countedAt;

        public long Id { get; set; }
        public long InventoryId { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string? Barcode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public string Sku { get; set; }
        public string AllBarcodes { get; set; }
        public long? CategoryId { get; set; }
        public HashSet<long> SupplierIds { get; set; } = new HashSet<long>();
        public int TaxNumber { get; set; }
        public bool IsActive { get; set; }
        public bool IsWeighted { get; set; }
        public decimal SnapshotQuantity { get; set; }
        /// <summary>
        /// Equal values return early so no events are raised. Difference and HasDifference have no
        /// setters, so their change events have to come from here.
        /// </summary>
        public decimal ExpectedAtCount
        {
            get { return _expectedAtCount; }
            set
            {
                if (_expectedAtCount == value) return;
                _expectedAtCount = value;
                OnPropertyChanged("ExpectedAtCount");
                OnPropertyChanged("Difference");
                OnPropertyChanged("HasDifference");
            }
        }

        /// <summary>
        /// Null means not yet counted. Setting or clearing it also changes IsCounted, hence the
        /// extra notification.
        /// </summary>
        public decimal? ActualQuantity
        {
            get { return _actualQuantity; }
            set
            {
                if (Nullable.Equals(_actualQuantity, value)) return;
                _actualQuantity = value;
                OnPropertyChanged("ActualQuantity");
                OnPropertyChanged("IsCounted");
                OnPropertyChanged("Difference");
                OnPropertyChanged("HasDifference");
            }
        }

        public DateTime? CountedAt
        {
            get { return _countedAt; }
            set
            {
                if (Nullable.Equals(_countedAt, value)) return;
                _countedAt = value;
                OnPropertyChanged("CountedAt");
            }
        }

        public decimal UnitCost { get; set; }
        public bool IsCounted { get { return ActualQuantity != null; } }
        /// <summary>
        /// An uncounted item reports 0. A counted one reports counted minus expected, e.g. expected
        /// 10 and counted 7 gives -3.
        /// </summary>
        public decimal Difference
        {
            get { return ActualQuantity == null ? 0 : ActualQuantity.Value - ExpectedAtCount; }
        }

        /// <summary>
        /// Checks ActualQuantity as well, so an uncounted item, whose Difference is 0, and a
        /// counted item matching its expectation both give false.
        /// </summary>
        public bool HasDifference { get { return ActualQuantity != null && Difference != 0; } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every caller passes the name explicitly, so the CallerMemberName default is not used in
        /// this type. The null check skips raising when there are no subscribers.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// One posting of an inventory document together with the rows captured for it; a cancellation
    /// is recorded on the same run.
    /// </summary>
    public sealed class InventoryPostingRun
    {
        public long Id { get; set; }
        public DateTime PostedAt { get; set; }
        public string PostedBy { get; set; }
        public DateTime? CancelledAt { get; set; }
        public string? CancelledBy { get; set; }
        public string? CancelReason { get; set; }
        public bool IsLegacy { get; set; }

        /// <summary>
        /// The status depends only on CancelledAt, and a non-null value means cancelled.
        /// </summary>
        public string StatusDisplay => OutPOSt.Infrastructure.LocalizationService.T(
            CancelledAt == null ? "Проведено" : "Скасовано");
        public string OriginDisplay => OutPOSt.Infrastructure.LocalizationService.T(
            IsLegacy ? "Збережено зі старої версії" : "Знімок під час проведення");
        public List<InventoryPostingRow> Items { get; set; } = new();
    }

    /// <summary>
    /// Row of a posting run. The counted time is kept as text so it survives serialization
    /// independent of the local time zone.
    /// </summary>
    public sealed class InventoryPostingRow
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public decimal SnapshotQuantity { get; set; }
        public decimal ExpectedAtCount { get; set; }
        public decimal? ActualQuantity { get; set; }
        /// <summary>
        /// The value is stored as a UTC round-trip "o" string. CountedAt is marked ScriptIgnore, so
        /// JavaScriptSerializer writes only this string.
        /// </summary>
        public string? CountedAtUtc { get; set; }
        [System.Web.Script.Serialization.ScriptIgnore]
        public DateTime? CountedAt
        {
            get
            {
                // A null or empty string gives null. RoundtripKind keeps the UTC kind given by the
                // trailing Z, so ToLocalTime shifts the value to local time. A malformed string
                // makes DateTime.Parse throw FormatException.
                return string.IsNullOrEmpty(CountedAtUtc) ? (DateTime?)null :
                    DateTime.Parse(CountedAtUtc, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            }
            // Null clears the string. A value whose Kind is Unspecified is treated as local by
            // ToUniversalTime before formatting.
            set { CountedAtUtc = value?.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture); }
        }
        public decimal UnitCost { get; set; }
        /// <summary>
        /// Unlike InventoryItem.Difference, this gives null for an uncounted row rather than 0.
        /// </summary>
        public decimal? Difference
        {
            get { return ActualQuantity == null ? (decimal?)null : ActualQuantity.Value - ExpectedAtCount; }
        }
    }

    public sealed class InventoryPostResult
    {
        public int CountedItems { get; set; }
        public int CorrectedItems { get; set; }
        public int UncountedItems { get; set; }
        public decimal NetQuantityCorrection { get; set; }
    }

    /// <summary>
    /// One drawable element of a label layout. Each new instance gets its own 32-character hex Id
    /// from a fresh GUID.
    /// </summary>
    public sealed class LabelLayoutElement
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public LabelElementKind Kind { get; set; }
        public double XMm { get; set; }
        public double YMm { get; set; }
        public double WidthMm { get; set; } = 30;
        public double HeightMm { get; set; } = 5;
        public string Text { get; set; } = "";
        public string FontFamily { get; set; } = "Arial";
        public double FontSize { get; set; } = 8;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public double StrokeMm { get; set; } = 0.2;
        public bool Wrap { get; set; }
        public LabelElementAlignment Alignment { get; set; }
        /// <summary>
        /// All fields are value types, enums or strings, so the memberwise copy shares no mutable
        /// state. It does keep the same Id.
        /// </summary>
        public LabelLayoutElement Clone() => (LabelLayoutElement)MemberwiseClone();
    }

    public sealed class LabelTemplate
    {
        public int Version { get; set; } = 1;
        public LabelPaperMode PaperMode { get; set; }
        public string Name { get; set; } = "Стандартний цінник";
        public double WidthMm { get; set; } = 48;
        public double HeightMm { get; set; } = 25;
        public double MarginMm { get; set; } = 5;
        public double GapXMm { get; set; } = 2;
        public double GapYMm { get; set; } = 2;
        public double OffsetXMm { get; set; }
        public double OffsetYMm { get; set; }
        public int Columns { get; set; }
        public double NameFontSize { get; set; } = 8;
        public double PriceFontSize { get; set; } = 16;
        public double DetailsFontSize { get; set; } = 7;
        public bool ShowName { get; set; } = true;
        public bool ShowPrice { get; set; } = true;
        public bool ShowCode { get; set; } = true;
        public bool ShowUnit { get; set; } = true;
        public bool ShowSku { get; set; }
        public bool ShowBarcode { get; set; } = true;
        public LabelBarcodeSource BarcodeSource { get; set; }
        public bool ShowBorder { get; set; } = true;
        public List<LabelLayoutElement> Elements { get; set; } = new List<LabelLayoutElement>();

        /// <summary>
        /// The memberwise copy shares the Elements list, so a new list of cloned elements replaces
        /// it. A null Elements stays null, and null entries stay null.
        /// </summary>
        public LabelTemplate Clone()
        {
            var copy = (LabelTemplate)MemberwiseClone();
            copy.Elements = Elements?.Select(element => element?.Clone()).ToList();
            return copy;
        }
    }

    /// <summary>
    /// A product row in the label print list. It holds a selection flag, a copy count and an
    /// optional session price that can override the current price.
    /// </summary>
    public sealed class LabelPrintItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _included;
        private int _copies = 1;
        private bool _sessionPrice;
        private string? _manufacturerBarcode;

        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string? Sku { get; set; }
        public string Name { get; set; }
        public string CategoryName { get; set; }
        public string UnitName { get; set; }
        public decimal CurrentPrice { get; set; }
        public decimal? SessionPrice { get; set; }
        public List<string> Barcodes { get; set; } = new List<string>();

        /// <summary>
        /// These setters raise PropertyChanged even when the value is unchanged, unlike the
        /// inventory item's setters.
        /// </summary>
        public string? ManufacturerBarcode
        {
            get { return _manufacturerBarcode; }
            set { _manufacturerBarcode = value; Changed("ManufacturerBarcode"); }
        }

        public bool Included
        {
            get { return _included; }
            set { _included = value; Changed("Included"); }
        }

        public int Copies
        {
            get { return _copies; }
            set { _copies = value; Changed("Copies"); }
        }

        public bool UseSessionPrice
        {
            get { return _sessionPrice; }
            // Only Price is announced, the value shown to the user that depends on this flag.
            set { _sessionPrice = value; Changed("Price"); }
        }

        /// <summary>
        /// Uses the session price only when the flag is on and a session price exists, e.g. flag on
        /// with SessionPrice null gives CurrentPrice.
        /// </summary>
        public decimal Price
        {
            get { return UseSessionPrice && SessionPrice != null ? SessionPrice.Value : CurrentPrice; }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void Changed(string name)
        {
            if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Barcodes is copied into a new list, so it must not be null. Copies, Included and
        /// UseSessionPrice go through their setters, which raise events on the new object before
        /// anyone subscribes.
        /// </summary>
        public LabelPrintItem Clone()
        {
            return new LabelPrintItem
            {
                ProductId = ProductId, InternalCode = InternalCode,
                Sku = Sku, Name = Name,
                CategoryName = CategoryName, UnitName = UnitName,
                CurrentPrice = CurrentPrice, SessionPrice = SessionPrice,
                Barcodes = Barcodes.ToList(), ManufacturerBarcode = ManufacturerBarcode,
                Copies = Copies, Included = Included,
                UseSessionPrice = UseSessionPrice
            };
        }

        /// <summary>
        /// Builds an unselected item with one copy and no session price. A null product.Barcodes
        /// becomes an empty list, and the primary barcode becomes the manufacturer barcode.
        /// </summary>
        public static LabelPrintItem FromProduct(Product product)
        {
            return new LabelPrintItem
            {
                ProductId = product.Id, InternalCode = product.InternalCode,
                Sku = product.Sku, Name = product.Name,
                CategoryName = product.CategoryName, UnitName = product.UnitName,
                CurrentPrice = product.RetailPrice,
                Barcodes = (product.Barcodes ?? new List<string>()).ToList(),
                ManufacturerBarcode = product.PrimaryBarcode
            };
        }
    }

    public sealed class PurchasePrintRow
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string? Sku { get; set; }
        public string Name { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public decimal MarkupPercent { get; set; }
        public decimal RetailPrice { get; set; }
        public decimal LineTotal { get; set; }
        /// <summary>
        /// Computed from quantity and retail price through PricingRules.ToAccountingMoney, e.g. 3 ×
        /// 12.50 = 37.50 before that call. It is independent of the stored LineTotal.
        /// </summary>
        public decimal RetailTotal
        {
            get { return PricingRules.ToAccountingMoney(Quantity * RetailPrice); }
        }
        public decimal CurrentPrice { get; set; }
        public string CategoryName { get; set; }
        public List<string> Barcodes { get; set; } = new List<string>();

        /// <summary>
        /// The memberwise copy would share Barcodes, so the list is replaced with a copy.
        /// </summary>
        public PurchasePrintRow Clone()
        {
            var copy = (PurchasePrintRow)MemberwiseClone();
            copy.Barcodes = Barcodes.ToList();
            return copy;
        }
    }

    public sealed class PurchasePrintSnapshot
    {
        public PurchaseSession Session { get; set; }
        public List<PurchasePrintRow> Rows { get; set; } = new List<PurchasePrintRow>();
        /// <summary>
        /// A plain sum of the stored line totals with no rounding. An empty Rows gives 0.
        /// </summary>
        public decimal RowsTotal { get { return Rows.Sum(row => row.LineTotal); } }

        /// <summary>
        /// Builds one label per product, in order of each product's first appearance. When a
        /// product appears in several rows, the last row in Rows order supplies the data, e.g. rows
        /// priced 10 then 12 give SessionPrice 12. UseSessionPrice stays off, so Price shows
        /// CurrentPrice until a caller turns it on. ManufacturerBarcode is the row's first barcode,
        /// or null if it has none.
        /// </summary>
        public List<LabelPrintItem> Labels()
        {
            return Rows.GroupBy(row => row.ProductId).Select(group =>
            {
                var row = group.Last();
                return new LabelPrintItem
                {
                    ProductId = row.ProductId, InternalCode = row.InternalCode,
                    Sku = row.Sku, Name = row.Name, UnitName = row.UnitName,
                    CategoryName = row.CategoryName, CurrentPrice = row.CurrentPrice,
                    SessionPrice = row.RetailPrice,
                    Barcodes = row.Barcodes.ToList(),
                    ManufacturerBarcode = row.Barcodes.FirstOrDefault(),
                    Included = true
                };
            }).ToList();
        }
    }


    public static class AppLanguageCodes
    {
        public const string Ukrainian = "uk";
        public const string English = "en";
        public const string Russian = "ru";

        /// <summary>
        /// Trims and lowercases with invariant rules, then accepts an exact code or a regional
        /// form, e.g. " EN-us " gives "en". Null, empty and any unrecognised value, including
        /// "uk-UA" or "de", fall back to Ukrainian.
        /// </summary>
        public static string Normalize(string? value)
        {
            var code = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (code == English || code.StartsWith("en-")) return English;
            if (code == Russian || code.StartsWith("ru-")) return Russian;
            return Ukrainian;
        }
    }

    public sealed class LanguageSettings
    {
        public string LanguageCode { get; set; } = AppLanguageCodes.Ukrainian;
    }

    public sealed class AppLanguageChoice
    {
        public string Code { get; set; }
        public string NativeName { get; set; }
    }

    /// <summary>
    /// License contents. The defaults describe a perpetual full edition with all modules.
    /// </summary>
    public sealed class OutpostLicensePayload
    {
        public const string FullEdition = "Full";
        public const string AllModules = "all";
        public int FormatVersion { get; set; } = 1;
        public string KeyId { get; set; } = "outpost-rsa-2026-01";
        public string LicenseId { get; set; }
        public string ComputerId { get; set; }
        public string CustomerName { get; set; }
        public string Edition { get; set; } = FullEdition;
        public DateTime IssuedOn { get; set; }
        public bool Perpetual { get; set; } = true;
        public DateTime? UpdatesUntil { get; set; }
        public string Modules { get; set; } = AllModules;
    }

    public sealed class OutpostLicenseStatus
    {
        public OutpostLicenseState State { get; set; }
        public string ComputerId { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The setter is internal, so only code in this assembly can attach the trial decision.
        /// </summary>
        public OutPOSt.Infrastructure.TrialAccessDecision? Trial { get; internal set; }
        public OutpostLicensePayload? License { get; set; }

        public bool IsActivated => State == OutpostLicenseState.Activated;
        public bool IsTrialActive => State == OutpostLicenseState.TrialActive;
        /// <summary>
        /// True only in the Activated and TrialActive states; every other state blocks writing
        /// purchases.
        /// </summary>
        public bool CanWritePurchases => IsActivated || IsTrialActive;
    }

    public sealed class LowStockProduct
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public decimal Quantity { get; set; }
        public decimal RetailPrice { get; set; }
        public decimal LastSessionQuantity { get; set; }
        public decimal LowStockThreshold { get; set; }
        public DateTime? LastSaleAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public string LastSaleDisplay
        {
            get
            {
                // The dots are literal in this custom format, so the date reads day.month.year in
                // any culture. A product with no sale gets localized text instead.
                return LastSaleAt.HasValue
                    ? LastSaleAt.Value.ToString("dd.MM.yyyy")
                    : OutPOSt.Infrastructure.LocalizationService.T("ще не продавався");
            }
        }
        /// <summary>
        /// Based on quantity alone; LowStockThreshold plays no part. A quantity of 0 or less is
        /// Red, a quantity above 0 and below 2 (e.g. 1.5) is Yellow, and 2 or more is Green.
        /// </summary>
        public string Severity
        {
            get
            {
                if (Quantity <= 0) return "Red";
                if (Quantity < 2) return "Yellow";
                return "Green";
            }
        }
    }
}
