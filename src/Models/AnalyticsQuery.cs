using System;
using System.Linq;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models;

/// <summary>
/// Parameters of the advanced analytics report: the period [FromLocal, ToLocalExclusive) in local
/// time, the moment the report is made (AsOfLocal), filters and the thresholds of the ABC,
/// dormancy, deficit-risk and low-margin rules. Stored per user as JSON, so it keeps only plain
/// settable values besides the derived period bounds.
/// </summary>
public sealed class AnalyticsQuery
{
    private static readonly string[] AbcBases = { "Revenue", "Profit" };
    private static readonly string[] AbcFilters = { "All", "A", "B", "C", "—" };
    private static readonly string[] StateFilters = { "All", "Critical", "Dormant", "Missing", "Negative", "Risk", "Loss", "LowMargin" };

    /// <summary>
    /// Preset name applied by AnalyticsCalculator.ApplyPeriod ("Today", "Week", "Month", "30",
    /// ...); "Custom" keeps FromLocal and ToLocalExclusive as set.
    /// </summary>
    public string Period { get; set; } = "30";
    public DateTime FromLocal { get; set; } = DateTime.Today.AddDays(-29);
    public DateTime ToLocalExclusive { get; set; } = DateTime.Today.AddDays(1);
    public DateTime AsOfLocal { get; set; } = DateTime.Now;
    public bool ComparePrevious { get; set; } = true;
    public long? WarehouseId { get; set; }
    public long? CategoryId { get; set; }
    public string Search { get; set; } = "";
    /// <summary>
    /// 0 = all products, 1 = active only, 2 = inactive only.
    /// </summary>
    public int ActiveFilter { get; set; }
    public string StateFilter { get; set; } = "All";
    public string AbcFilter { get; set; } = "All";
    /// <summary>
    /// "Revenue" or "Profit": the amount the ABC classes are built on.
    /// </summary>
    public string AbcBasis { get; set; } = "Revenue";
    /// <summary>
    /// Cumulative share limits in percent: products that start below AbcA are A, below AbcB B,
    /// the rest C.
    /// </summary>
    public decimal AbcA { get; set; } = 80m;
    public decimal AbcB { get; set; } = 95m;
    /// <summary>
    /// Days back from AsOfLocal over which demand for days of cover is measured.
    /// </summary>
    public int DemandDays { get; set; } = 30;
    /// <summary>
    /// Goods in stock with no sale for this many days are dormant.
    /// </summary>
    public int DormantDays { get; set; } = 60;
    /// <summary>
    /// Goods whose stock covers fewer days than this are at risk of running out.
    /// </summary>
    public int RiskDays { get; set; } = 7;
    /// <summary>
    /// Margin in percent below which a product counts as low-margin.
    /// </summary>
    public decimal LowMargin { get; set; } = 10m;

    /// <summary>
    /// The real end of the period: a period that reaches into the future ends at AsOfLocal.
    /// </summary>
    public DateTime EffectiveTo => ToLocalExclusive > AsOfLocal ? AsOfLocal : ToLocalExclusive;

    /// <summary>
    /// Calendar days from FromLocal's date to EffectiveTo, a started day counted whole, never
    /// below 1. A period ending in the future is counted only up to AsOfLocal.
    /// </summary>
    public int CalendarDays => Math.Max(1, (int)Math.Ceiling((EffectiveTo - FromLocal.Date).TotalDays));

    /// <summary>
    /// The comparison period of the same length right before this one; its end keeps the time
    /// of day of EffectiveTo, so a partial day is compared with an equally partial day.
    /// </summary>
    public DateTime PreviousFrom => FromLocal.AddDays(-CalendarDays);
    public DateTime PreviousTo => EffectiveTo.AddDays(-CalendarDays);

    public AnalyticsQuery Copy() => (AnalyticsQuery)MemberwiseClone();

    /// <summary>
    /// Checks the period and the thresholds and normalizes a null search to empty text.
    /// </summary>
    public void Validate()
    {
        Search ??= "";
        if (FromLocal >= ToLocalExclusive)
            throw new InvalidOperationException(LocalizationService.T("Початок періоду має бути раніше за його кінець."));
        if (!(AbcA > 0m && AbcA < AbcB && AbcB < 100m))
            throw new InvalidOperationException(LocalizationService.T("Межі ABC: 0 < A < B < 100 %."));
        if (DemandDays < 1 || DemandDays > 3660 || DormantDays < 1 || DormantDays > 3660 || RiskDays < 1 || RiskDays > 3660)
            throw new InvalidOperationException(LocalizationService.T("Кількість днів у правилах аналітики має бути від 1 до 3660."));
        if (LowMargin < -1000m || LowMargin > 1000m)
            throw new InvalidOperationException(LocalizationService.T("Перевірте поріг низької маржі."));
        if (ActiveFilter < 0 || ActiveFilter > 2 || !AbcBases.Contains(AbcBasis) ||
            !AbcFilters.Contains(AbcFilter) || !StateFilters.Contains(StateFilter))
            throw new InvalidOperationException(LocalizationService.T("Перевірте фільтри аналітики."));
        if (WarehouseId <= 0 || CategoryId <= 0)
            throw new InvalidOperationException(LocalizationService.T("Перевірте склад і категорію."));
    }
}

/// <summary>
/// One product of the analytics report. The repository fills the amounts and dates;
/// AnalyticsCalculator fills the derived flags, the state text and the ABC columns.
/// </summary>
public sealed class AnalyticsProductRow
{
    public long ProductId { get; set; }
    public string InternalCode { get; set; }
    public string Sku { get; set; }
    public string ProductName { get; set; }
    /// <summary>
    /// All barcodes joined with spaces, for search.
    /// </summary>
    public string Barcodes { get; set; }
    public long? CategoryId { get; set; }
    public string CategoryName { get; set; }
    public string UnitName { get; set; }
    public bool IsActive { get; set; }
    public bool IsService { get; set; }
    /// <summary>
    /// A service was sold without a known cost of carrying it out.
    /// </summary>
    public bool HasUnrecordedServiceCosts { get; set; }
    public decimal Stock { get; set; }
    public decimal MinimumStock { get; set; }
    /// <summary>
    /// Current stock valued at the card's purchase price.
    /// </summary>
    public decimal InventoryCost { get; set; }
    public DateTime? CreatedLocal { get; set; }
    public DateTime? FirstSaleLocal { get; set; }
    public DateTime? LastSaleLocal { get; set; }

    public decimal SoldQuantity { get; set; }
    public decimal ReturnedQuantity { get; set; }
    /// <summary>
    /// Quantity sold over the demand window (AnalyticsQuery.DemandDays before AsOfLocal).
    /// </summary>
    public decimal DemandQuantity { get; set; }
    /// <summary>
    /// Sales after discounts in the period.
    /// </summary>
    public decimal SalesAmount { get; set; }
    /// <summary>
    /// Returns posted in the period, by return date.
    /// </summary>
    public decimal ReturnAmount { get; set; }
    /// <summary>
    /// Discounts given less the discounts of returned lines.
    /// </summary>
    public decimal NetDiscount { get; set; }
    /// <summary>
    /// Cost of the goods sold less the cost of the returned ones.
    /// </summary>
    public decimal NetCost { get; set; }
    /// <summary>
    /// Net revenue of the previous (comparison) period.
    /// </summary>
    public decimal PreviousRevenue { get; set; }

    public decimal NetRevenue => SalesAmount - ReturnAmount;
    public decimal GrossProfit => NetRevenue - NetCost;
    /// <summary>
    /// Percent of net revenue; null when there is no positive revenue.
    /// </summary>
    public decimal? MarginPercent => NetRevenue > 0 ? GrossProfit / NetRevenue * 100m : (decimal?)null;
    public decimal RevenueChange => NetRevenue - PreviousRevenue;

    public int? DaysSinceLastSale { get; set; }
    public decimal? DaysCover { get; set; }
    public bool IsDormant { get; set; }
    public bool IsCritical { get; set; }
    public bool IsRisk { get; set; }
    public string State { get; set; }
    public string AbcClass { get; set; }
    public decimal AbcShare { get; set; }
    public decimal CumulativeShare { get; set; }

    public string DaysCoverDisplay => DaysCover.HasValue ? DaysCover.Value.ToString("0.#") : "—";
    public string LastSaleDisplay => LastSaleLocal.HasValue
        ? LastSaleLocal.Value.ToString("dd.MM.yyyy")
        : LocalizationService.T("не продавався");
    public string ActiveDisplay => LocalizationService.T(IsActive ? "Активний" : "Неактивний");
}

/// <summary>
/// Analytics totals of one category (AnalyticsResult.Categories).
/// </summary>
public sealed class AnalyticsCategoryRow
{
    public long? CategoryId { get; set; }
    public string CategoryName { get; set; }
    public int ProductCount { get; set; }
    public decimal NetRevenue { get; set; }
    public decimal ReturnAmount { get; set; }
    public decimal GrossProfit { get; set; }
    public decimal InventoryCost { get; set; }
    public decimal RevenueChange { get; set; }
    public decimal? MarginPercent => NetRevenue > 0 ? GrossProfit / NetRevenue * 100m : (decimal?)null;
}
