/*
 * Holds the output of an analytics run as a list of per-product rows. Every total and the category
 * breakdown are computed from Rows on each read, so nothing is cached and each access re-sums the
 * current list. AnalyticsChoice and AnalyticsPreset show their Name when bound to lists.
 * AnalyticsPreferences keeps named presets plus the last query.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OutPOSt.Models;

public sealed class AnalyticsResult
{
    public AnalyticsQuery Query { get; set; }
    public int BaseCount { get; set; }
    public string FilterDescription { get; set; }
    public List<AnalyticsProductRow> Rows { get; set; } = new();

    /// <summary>
    /// Rebuilt on every read. Rows are grouped by CategoryId, the name comes from the first row of
    /// each group, and categories are sorted by summed net revenue, highest first.
    /// </summary>
    public List<AnalyticsCategoryRow> Categories => Rows
        .GroupBy(x => x.CategoryId)
        .Select(g => new AnalyticsCategoryRow
        {
            CategoryId = g.Key,
            CategoryName = g.First().CategoryName,
            ProductCount = g.Count(),
            NetRevenue = g.Sum(x => x.NetRevenue),
            ReturnAmount = g.Sum(x => x.ReturnAmount),
            GrossProfit = g.Sum(x => x.GrossProfit),
            InventoryCost = g.Sum(x => x.InventoryCost),
            RevenueChange = g.Sum(x => x.RevenueChange)
        })
        .OrderByDescending(x => x.NetRevenue)
        .ToList();

    public decimal NetRevenue => Rows.Sum(x => x.NetRevenue);
    public decimal GrossProfit => Rows.Sum(x => x.GrossProfit);
    public decimal Returns => Rows.Sum(x => x.ReturnAmount);
    public decimal InventoryCost => Rows.Sum(x => x.InventoryCost);
    public decimal PreviousRevenue => Rows.Sum(x => x.PreviousRevenue);
    /// <summary>
    /// Percent of net revenue: for example, profit 250 on revenue 1000 gives 25. It is null rather
    /// than zero when net revenue is zero or negative, which also avoids dividing by zero.
    /// </summary>
    public decimal? Margin => NetRevenue > 0 ? GrossProfit / NetRevenue * 100m : null;
}

public sealed class AnalyticsChoice
{
    public string Key { get; set; }
    public string Name { get; set; }
    public long? Id { get; set; }
    public override string ToString() => Name;
}

public sealed class AnalyticsPreset
{
    public string Name { get; set; }
    public AnalyticsQuery Query { get; set; }
    public override string ToString() => Name;
}

public sealed class AnalyticsPreferences
{
    public List<AnalyticsPreset> Presets { get; set; } = new();
    public AnalyticsQuery LastQuery { get; set; } = new();
}
