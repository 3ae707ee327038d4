/*
 * Holds the row and snapshot models behind a director-style sales view and the read-only models
 * for electronic excise documents and their pre-signing review. The director types are plain
 * property bags, and every total on `DirectorSnapshot` is recomputed from its event lists each
 * time it is read. The excise types show source data as it was received: text meant for the user
 * goes through `LocalizationService.T`, and values the source left out become a localized "not
 * provided" text rather than blanks or zeros. `EExciseDocumentTime` supplies the timestamp
 * conversion, display and zone checks, and `EExciseAedSigningReview` is an immutable record built
 * from a document and a list of checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models;

public sealed class DirectorSellerRow
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public int Receipts { get; set; }
    public int Returns { get; set; }
    public decimal Revenue { get; set; }
    public decimal Profit { get; set; }
    public decimal Discount { get; set; }
    public decimal ReturnAmount { get; set; }
    public decimal Average { get; set; }
    /// <summary>
    /// Percent margin, null when Revenue is zero or negative so there is never a division by zero;
    /// for example Revenue 200 and Profit 50 give 25.
    /// </summary>
    public decimal? Margin => Revenue > 0 ? Profit / Revenue * 100 : null;
}

public sealed class DirectorDebtRow
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Kind { get; set; }
    public string? KindDisplay => LocalizationService.T(Kind);
    public decimal Amount { get; set; }
}

public sealed class DirectorShiftRow
{
    public long Id { get; set; }
    public long UserId { get; set; }
    public string? Employee { get; set; }
    public string? Register { get; set; }
    public string? Status { get; set; }
    public DateTime Start { get; set; }
    public DateTime? End { get; set; }
    public decimal? Difference { get; set; }
    public decimal Opening { get; set; }
    public decimal? Actual { get; set; }
    public string StartDisplay => Start.ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// A null End means the shift has no close time, so the localized placeholder is shown instead
    /// of a date.
    /// </summary>
    public string EndDisplay => End?.ToString("dd.MM.yyyy HH:mm") ?? LocalizationService.T("Ще відкрита");
}

/// <summary>
/// Nothing here is cached. Every computed property re-enumerates Events or PreviousEvents on each
/// read, so changing those lists changes every total at once.
/// </summary>
public sealed class DirectorSnapshot
{
    public DirectorQuery Query { get; set; } = null!;
    public DateTime CapturedAt { get; set; }
    public AnalyticsResult? Products { get; set; }
    public List<DirectorEvent> Events { get; set; } = new();
    public List<DirectorEvent> PreviousEvents { get; set; } = new();
    public List<DirectorShiftRow> Shifts { get; set; } = new();
    public List<DirectorDebtRow> Debts { get; set; } = new();
    public decimal CashBalance { get; set; }
    public int FiscalPending { get; set; }
    public int FiscalReview { get; set; }
    public int PendingRemotePurchases { get; set; }
    /// <summary>
    /// Revenue and Profit include return events, while Sales, Receipts and Average count only
    /// non-returns. For example, sales of 100 and 50 plus a return stored as -30 give Revenue 120,
    /// Sales 150, Receipts 2, Average 75 and Returns 30.
    /// </summary>
    public decimal Revenue => Events.Sum(x => x.Revenue);
    public decimal Profit => Events.Sum(x => x.Profit);
    public decimal PreviousRevenue => PreviousEvents.Sum(x => x.Revenue);
    public int Receipts => Events.Count(x => !x.IsReturn);
    public decimal Sales => Events.Where(x => !x.IsReturn).Sum(x => x.Revenue);
    /// <summary>
    /// Guarded so a period with only returns, or no events, gives 0 instead of dividing by zero.
    /// </summary>
    public decimal Average => Receipts > 0 ? Sales / Receipts : 0m;
    /// <summary>
    /// Negates the summed revenue of return events, so returns stored as negative revenue come out
    /// as a positive amount.
    /// </summary>
    public decimal Returns => -Events.Where(x => x.IsReturn).Sum(x => x.Revenue);
    public decimal? Margin => Revenue > 0 ? Profit / Revenue * 100 : null;
    /// <summary>
    /// Groups by SellerId and takes the seller name from the first event in each group. Each
    /// seller's Average uses only that seller's non-return events and is 0 when the seller has only
    /// returns. The rows are ordered by revenue, highest first, and a new list is built on every
    /// read.
    /// </summary>
    public List<DirectorSellerRow> Sellers => Events.GroupBy(x => x.SellerId).Select(g => new DirectorSellerRow { Id = g.Key, Name = g.First().Seller, Receipts = g.Count(x => !x.IsReturn), Returns = g.Count(x => x.IsReturn), Revenue = g.Sum(x => x.Revenue), Profit = g.Sum(x => x.Profit), Discount = g.Sum(x => x.Discount), ReturnAmount = -g.Where(x => x.IsReturn).Sum(x => x.Revenue), Average = g.Any(x => !x.IsReturn) ? g.Where(x => !x.IsReturn).Sum(x => x.Revenue) / g.Count(x => !x.IsReturn) : 0 }).OrderByDescending(x => x.Revenue).ToList();
}

public sealed class DormantProductReportRow
{
    public long ProductId { get; set; }
    public string? InternalCode { get; set; }
    public string? ProductName { get; set; }
    public string? CategoryName { get; set; }
    public decimal StockQuantity { get; set; }
    public decimal RetailPrice { get; set; }
    public DateTime? LastSaleAt { get; set; }
    public int DaysWithoutSales { get; set; }
    /// <summary>
    /// When LastSaleAt is null the localized "never" text is shown and DaysWithoutSales is ignored;
    /// otherwise the day count is shown.
    /// </summary>
    public string DaysWithoutSalesDisplay => LastSaleAt == null ? LocalizationService.T("Ніколи") : DaysWithoutSales.ToString();
}

/// <summary>
/// Stores the raw name, state and explanation keys; the Display properties translate them on each
/// read.
/// </summary>
public sealed class EExciseAedSigningCheck
{
    public string Name { get; }
    public string State { get; }
    public string Explanation { get; }
    public string NameDisplay => LocalizationService.T(Name);
    public string StateDisplay => LocalizationService.T(State);
    public string ExplanationDisplay => LocalizationService.T(Explanation);

    /// <summary>
    /// Internal, so only code in this assembly can create a check.
    /// </summary>
    internal EExciseAedSigningCheck(string name, string state, string explanation)
    {
        Name = name;
        State = state;
        Explanation = explanation;
    }
}

public sealed class EExciseAedSigningReview
{
    /// <summary>
    /// User-facing notice saying that the review comes before signing and does not grant permission
    /// to sign.
    /// </summary>
    public const string ScopeNotice = "Це перевірка перед підписанням, а не дозвіл підписати. Збіг двох читань реквізитів не доводить незмінності всього вмісту. Збережена перевірка не прив’язана до хешу поточного АЕД. Формат КЕП для АЕД ще не підтверджено; підпис і надсилання з OutPOSt недоступні.";

    public string DocumentId { get; }
    public string DocumentNumber { get; }
    public string EconomicOperatorId { get; }
    public int DocumentStatusId { get; }
    public int? DocumentIndex { get; }
    public DateTime ReadAtUtc { get; }
    public IReadOnlyList<EExciseAedSigningCheck> Checks { get; }
    /// <summary>
    /// Hard-coded to false whatever the Checks contain, so no review ever enables signing.
    /// </summary>
    public bool CanSign => false;

    /// <summary>
    /// Copies the document's identity fields and stores the operator id, read time and check list
    /// as given, with no conversion of readAtUtc.
    /// </summary>
    internal EExciseAedSigningReview(
        EExciseDocumentDetails document,
        string economicOperatorId,
        DateTime readAtUtc,
        IReadOnlyList<EExciseAedSigningCheck> checks)
    {
        DocumentId = document.Id;
        DocumentNumber = document.Number;
        DocumentStatusId = document.StatusId;
        DocumentIndex = document.DocumentIndex;
        EconomicOperatorId = economicOperatorId;
        ReadAtUtc = readAtUtc;
        Checks = checks;
    }
}

public sealed class EExciseDocumentContent
{
    public IReadOnlyList<EExciseDocumentStampRow>? DirectStamps { get; set; }
    public IReadOnlyList<EExciseDocumentGroup>? Groups { get; set; }
    public IReadOnlyList<EExciseDocumentBarcodeRow>? Barcodes { get; set; }
    /// <summary>
    /// A null list and an empty list are reported differently: null gives the not-provided text and
    /// empty gives "0".
    /// </summary>
    public string SourceSummary => LocalizationService.T("Позиції марок: ") + Count(DirectStamps) + LocalizationService.T(" · УГІ: ") + Count(Groups) + LocalizationService.T(" · рядки штрихкодів: ") + Count(Barcodes);

    /// <summary>
    /// Counts use the invariant culture, so digits do not depend on the current locale.
    /// </summary>
    private static string Count<T>(IReadOnlyList<T>? rows)
        => rows is null ? "Не надано" : rows.Count.ToString(CultureInfo.InvariantCulture);
}

public sealed class EExciseDocumentStampRow
{
    public EExciseDocumentProduct? Product { get; set; }
    public int FormTypeId { get; set; }
    public int Amount { get; set; }
    public IReadOnlyList<EExciseDocumentSerial>? Serials { get; set; }
    public string ProductName => Product?.NameDisplay ?? LocalizationService.T("Опис не надано");
    public string? Barcode => Product?.Barcode;
    public string? UktzedCode => Product?.UktzedCode;
    public string? BatchSerial => Product?.BatchSerial;
    /// <summary>
    /// Null Serials means the source sent none and shows the placeholder; an empty list shows "0".
    /// </summary>
    public string SerialsState => Serials is null
        ? LocalizationService.T("Не надано")
        : Serials.Count.ToString(CultureInfo.InvariantCulture);
}

public sealed class EExciseDocumentSerial
{
    public string? Key { get; set; }
    public string? Value { get; set; }
}

public sealed class EExciseDocumentGroup
{
    public string? Code { get; set; }
    public string? Id { get; set; }
    public IReadOnlyList<EExciseDocumentGroupProduct>? Products { get; set; }
    public string ProductsState => Products is null
        ? LocalizationService.T("Не надано")
        : Products.Count.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Null when Products is null and 0 when Products is empty. AmountDisplay depends on this
    /// difference to choose between the placeholder and a number.
    /// </summary>
    public long? ReportedAmount => Products?.Sum(x => x.Amount);
    public string AmountDisplay => ReportedAmount?.ToString(CultureInfo.InvariantCulture)
        ?? LocalizationService.T("Не надано");
}

public sealed class EExciseDocumentGroupProduct
{
    public EExciseDocumentProduct? Product { get; set; }
    public int FormTypeId { get; set; }
    public int Amount { get; set; }
    public string ProductName => Product?.NameDisplay ?? LocalizationService.T("Опис не надано");
    public string? Barcode => Product?.Barcode;
    public string? UktzedCode => Product?.UktzedCode;
    public string? BatchSerial => Product?.BatchSerial;
}

public sealed class EExciseDocumentBarcodeRow
{
    public string? Barcode { get; set; }
    public int Amount { get; set; }
}

public sealed class EExciseDocumentProduct
{
    public string? Name { get; set; }
    public string? Barcode { get; set; }
    public string? UktzedCode { get; set; }
    public string? UktzedDescription { get; set; }
    public string? BatchSerial { get; set; }
    public string? ObjectOrCountryCode { get; set; }
    public string? TaxRegime { get; set; }
    public bool AlcoholProvided { get; set; }
    public double? AlcoholVolume { get; set; }
    public double? AlcoholAbv { get; set; }
    public bool TobaccoProvided { get; set; }
    public int? ItemBoxQuantity { get; set; }
    public double? TobaccoWeight { get; set; }
    public double? TobaccoMaxRetailPrice { get; set; }
    public bool LiquidProvided { get; set; }
    public double? CartridgeVolume { get; set; }
    public double? NicotineContent { get; set; }
    public int? NicotineUnitId { get; set; }
    public double? LiquidMaxRetailPrice { get; set; }

    /// <summary>
    /// Show treats null, empty and whitespace-only names alike and returns the placeholder for all
    /// of them.
    /// </summary>
    public string NameDisplay => Show(Name);
    public string DetailsDisplay
    {
        get
        {
            // These three lines are always present, even when every field is missing.
            var lines = new List<string>
            {
                LocalizationService.T("Товар: ") + Show(Name) + LocalizationService.T(" · штрихкод: ") + Show(Barcode),
                LocalizationService.T("УКТ ЗЕД: ") + Show(UktzedCode) + LocalizationService.T(" · опис: ") + Show(UktzedDescription),
                LocalizationService.T("Партія: ") + Show(BatchSerial) + LocalizationService.T(" · об’єкт/країна: ") + Show(ObjectOrCountryCode) + LocalizationService.T(" · податковий режим: ") + Show(TaxRegime)
            };
            // The alcohol, tobacco and liquid flags are checked on their own, so any mix of the
            // optional sections can appear, in this fixed order.
            if (AlcoholProvided)
                lines.Add(LocalizationService.T("Алкоголь: об’єм, л: ") + Number(AlcoholVolume) + " · ABV, %: " + Number(AlcoholAbv));
            if (TobaccoProvided)
                lines.Add(LocalizationService.T("Тютюн: одиниць у коробці: ") + Integer(ItemBoxQuantity) + LocalizationService.T(" · вага (одиницю API не вказав): ") + Number(TobaccoWeight) + LocalizationService.T(" · максимальна ціна API: ") + Number(TobaccoMaxRetailPrice));
            // Nicotine unit 2 and 3 get labelled text. Any other value is shown as a code, so 5
            // gives "Код 5" and null gives the code prefix followed by the placeholder.
            if (LiquidProvided)
                lines.Add(LocalizationService.T("Рідина: картридж, мл: ") + Number(CartridgeVolume) + LocalizationService.T(" · нікотин: ") + Number(NicotineContent) + LocalizationService.T(" · одиниця нікотину: ") + (NicotineUnitId == 2 ? LocalizationService.T("мг (2)") : NicotineUnitId == 3 ? "% (3)" : LocalizationService.T("Код ") + Integer(NicotineUnitId)) + LocalizationService.T(" · максимальна ціна API: ") + Number(LiquidMaxRetailPrice));
            // Joined with Environment.NewLine, so the result is meant for a multi-line display.
            return string.Join(Environment.NewLine, lines);
        }
    }
    private static string Show(string? text) => string.IsNullOrWhiteSpace(text) ? LocalizationService.T("Не надано") : text;
    /// <summary>
    /// Formats with "G" in the culture from LocalizationService.CurrentCulture, so 0.5 appears as
    /// "0,5" in a culture that uses a decimal comma.
    /// </summary>
    private static string Number(double? value) => value?.ToString("G", LocalizationService.CurrentCulture) ?? LocalizationService.T("Не надано");
    private static string Integer(int? value) => value?.ToString(LocalizationService.CurrentCulture) ?? LocalizationService.T("Не надано");
}

public sealed class EExciseDocumentFilter
{
    public string? Number { get; set; }
    public int? TypeId { get; set; }
    public int? StatusId { get; set; }
    public DateTimeOffset? CreatedFrom { get; set; }
    public DateTimeOffset? CreatedTo { get; set; }
}

public sealed class EExciseDocumentSummary
{
    public string? Id { get; set; }
    public string? Number { get; set; }
    public string? UserNumber { get; set; }
    public int TypeId { get; set; }
    public string? TypeName { get; set; }
    public int StatusId { get; set; }
    public string? StatusName { get; set; }
    public EExciseDocumentTime? CreatedAtTime { get; set; }
    public EExciseDocumentTime? UpdatedAtTime { get; set; }
    /// <summary>
    /// Both UTC values come from EExciseDocumentTime.UtcValue and are null when the wrapped time is
    /// null.
    /// </summary>
    public DateTime? CreatedAtUtc => CreatedAtTime?.UtcValue;
    public DateTime? UpdatedAtUtc => UpdatedAtTime?.UtcValue;
    public string? SenderName { get; set; }
    public string? RecipientName { get; set; }
    public string? CustodianName { get; set; }
    /// <summary>
    /// ToLocalTime uses the machine's time zone. A value whose Kind is Unspecified is treated as
    /// UTC, and one already marked Local is returned unchanged.
    /// </summary>
    public DateTime? CreatedAtLocal => CreatedAtUtc?.ToLocalTime();
    public string CreatedAtDisplay => EExciseDocumentTime.Display(CreatedAtTime);
    /// <summary>
    /// True if either timestamp is reported by EExciseDocumentTime as having no known zone, so the
    /// display can warn that times may be shifted.
    /// </summary>
    public bool HasUnspecifiedTimeZone => EExciseDocumentTime.IsUnspecified(CreatedAtTime) || EExciseDocumentTime.IsUnspecified(UpdatedAtTime);
    /// <summary>
    /// The numeric id is always added in parentheses, so with a null TypeName and TypeId 7 the text
    /// is the placeholder followed by " (7)".
    /// </summary>
    public string TypeDisplay => (TypeName ?? LocalizationService.T("Тип не надано")) + " (" + TypeId + ")";
    public string StatusDisplay => (StatusName ?? LocalizationService.T("Статус не надано")) + " (" + StatusId + ")";
}

public sealed class EExciseDocumentFilterChoice
{
    public int? Code { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Returns Name directly, so an entry with a null Name returns null from ToString.
    /// </summary>
    public override string ToString() => Name!;
}

public sealed class EExciseDocumentDetails
{
    public string? Id { get; set; }
    public int? DocumentIndex { get; set; }
    public string? Number { get; set; }
    public string? UserNumber { get; set; }
    public int TypeId { get; set; }
    public string? TypeName { get; set; }
    public int StatusId { get; set; }
    public EExciseDocumentTime? CreatedAtTime { get; set; }
    public DateTime? CreatedAtUtc => CreatedAtTime?.UtcValue;
    public string CreatedAtDisplay => EExciseDocumentTime.Display(CreatedAtTime);
    public string? SenderId { get; set; }
    public string? SenderName { get; set; }
    public string? SenderTaxId { get; set; }
    public string? RecipientId { get; set; }
    public string? RecipientName { get; set; }
    public string? RecipientTaxId { get; set; }
    public string? CustodianId { get; set; }
    public string? CustodianName { get; set; }
    public string? CustodianTaxId { get; set; }
    public string? SenderObject { get; set; }
    public string? RecipientObject { get; set; }
    public string? CustodianObject { get; set; }
    public EExciseDocumentTime? SenderSignedAtTime { get; set; }
    public EExciseDocumentTime? RecipientSignedAtTime { get; set; }
    public EExciseDocumentTime? CustodianSignedAtTime { get; set; }
    public EExciseDocumentTime? CustodianSignedDeclinedAtTime { get; set; }
    public DateTime? SenderSignedAtUtc => SenderSignedAtTime?.UtcValue;
    public DateTime? RecipientSignedAtUtc => RecipientSignedAtTime?.UtcValue;
    public DateTime? CustodianSignedAtUtc => CustodianSignedAtTime?.UtcValue;
    public DateTime? CustodianSignedDeclinedAtUtc => CustodianSignedDeclinedAtTime?.UtcValue;
    public string? DeclinedReason { get; set; }
    public string? AedDeclinedReason { get; set; }
    public int StampsCount { get; set; }
    public EExciseDocumentContent? Content { get; set; }
    public IReadOnlyList<EExciseDocumentReceipt>? Receipts { get; set; }
    /// <summary>
    /// Checks the five document timestamps and the creation time of each receipt. A null Receipts
    /// list counts as false rather than as unspecified.
    /// </summary>
    public bool HasUnspecifiedTimeZone =>
        new[] { CreatedAtTime, SenderSignedAtTime, RecipientSignedAtTime, CustodianSignedAtTime, CustodianSignedDeclinedAtTime }.Any(EExciseDocumentTime.IsUnspecified) ||
        (Receipts?.Any(x => EExciseDocumentTime.IsUnspecified(x.CreatedAtTime)) ?? false);
}

public sealed class EExciseDocumentReceipt
{
    public string? Participant { get; set; }
    public string? Name { get; set; }
    public string? Id { get; set; }
    public EExciseDocumentTime? CreatedAtTime { get; set; }
    public DateTime? CreatedAtUtc => CreatedAtTime?.UtcValue;
    public bool? IsApproved { get; set; }
    public DateTime? CreatedAtLocal => CreatedAtUtc?.ToLocalTime();
    public string CreatedAtDisplay => EExciseDocumentTime.Display(CreatedAtTime);
    /// <summary>
    /// Tri-state: null means the source gave no approval flag, which is kept apart from an explicit
    /// false.
    /// </summary>
    public string StateDisplay => IsApproved.HasValue
        ? IsApproved.Value
            ? LocalizationService.T("Схвалено за даними XTrace")
            : LocalizationService.T("Не схвалено за даними XTrace")
        : LocalizationService.T("Не надано XTrace");
}
