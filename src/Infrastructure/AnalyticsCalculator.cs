/*
 * Builds the product analytics report. ApplyPeriod fills a query's date range from a named period
 * relative to a given day and leaves Custom ranges untouched. Calculate validates the query, then
 * writes computed fields into each source row: days since sale, dormancy, days of cover, critical
 * and risk flags, state text, and ABC class and shares. Only after that does it apply the search,
 * ABC and state filters and sort the rows. MatchesState is the state filter that Calculate uses.
 */
using OutPOSt.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OutPOSt.Infrastructure
{
    public static class AnalyticsCalculator
    {
        public static void ApplyPeriod(AnalyticsQuery q, DateTime today)
        {
            // Drops the time of day, so every boundary falls on midnight.
            today = today.Date;
            if (q.Period == "Custom") return;
            // The default end is the start of tomorrow, exclusive, so today is included; Yesterday
            // and PreviousMonth override it.
            q.ToLocalExclusive = today.AddDays(1);
            switch (q.Period)
            {
                case "Today": q.FromLocal = today; break;
                case "Yesterday": q.FromLocal = today.AddDays(-1); q.ToLocalExclusive = today; break;
                // Weeks start on Monday: Sunday (0) gives (7+0-1)%7 = 6 days back, and Wednesday
                // (3) gives 2.
                case "Week": q.FromLocal = today.AddDays(-((7 + (int)today.DayOfWeek - 1) % 7)); break;
                case "Month": q.FromLocal = new DateTime(today.Year, today.Month, 1); break;
                // On 15 March this yields 1 February up to 1 March, exclusive.
                case "PreviousMonth": q.ToLocalExclusive = new DateTime(today.Year, today.Month, 1); q.FromLocal = q.ToLocalExclusive.AddMonths(-1); break;
                // August (8) gives ((8-1)/3)*3+1 = 7, so the quarter starts on 1 July.
                case "Quarter": q.FromLocal = new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1); break;
                case "Year": q.FromLocal = new DateTime(today.Year, 1, 1); break;
                default:
                    // Rolling windows accept only the listed day counts; anything else, such as
                    // "10" or text, becomes 30. With 1 - days, a value of 7 starts six days back,
                    // so the window covers seven days including today.
                    int days; if (!int.TryParse(q.Period, out days) || !new[] { 7, 14, 30, 90, 180, 365 }.Contains(days)) days = 30;
                    q.FromLocal = today.AddDays(1 - days); break;
            }
        }

        public static AnalyticsResult Calculate(AnalyticsQuery q, IEnumerable<AnalyticsProductRow> source)
        {
            q.Validate();
            var rows = source.ToList();
            foreach (var r in rows)
            {
                // Clamped at zero when the last sale is dated after the as-of day.
                r.DaysSinceLastSale = r.LastSaleLocal.HasValue ? Math.Max(0, (q.AsOfLocal.Date - r.LastSaleLocal.Value.Date).Days) : (int?)null;
                DateTime? sellingStart = r.LastSaleLocal ?? r.CreatedLocal;
                // A stocked good is dormant when its last sale, or its creation if it has never
                // sold, is at least DormantDays old; a row with neither date is never dormant.
                r.IsDormant = !r.IsService && r.Stock > 0 && sellingStart.HasValue && (q.AsOfLocal.Date - sellingStart.Value.Date).Days >= q.DormantDays;
                // The demand window starts at creation, or DemandDays before as-of if creation is
                // unknown, and moves back to the first sale if that is earlier; its length is
                // clamped to between 1 and DemandDays days.
                DateTime observationStart = r.CreatedLocal ?? q.AsOfLocal.AddDays(-q.DemandDays);
                if (r.FirstSaleLocal.HasValue && r.FirstSaleLocal.Value < observationStart) observationStart = r.FirstSaleLocal.Value;
                double observed = Math.Min(q.DemandDays, Math.Max(1, (q.AsOfLocal - observationStart).TotalDays));
                // Cover equals stock × observed days / demand: stock 10, 20 observed days and
                // demand 40 give 5 days. Negative stock counts as 0.
                r.DaysCover = r.IsService || r.DemandQuantity <= 0 ? (decimal?)null : Math.Max(0, r.Stock) * (decimal)observed / r.DemandQuantity;
                r.IsCritical = !r.IsService && r.IsActive && r.MinimumStock > 0 && r.Stock <= r.MinimumStock;
                r.IsRisk = !r.IsService && r.IsActive && r.Stock > 0 && r.DaysCover.HasValue && r.DaysCover.Value < q.RiskDays;
                var state = new System.Collections.Generic.List<string>();
                if (!r.IsActive) state.Add("Неактивний");
                if (r.IsService) { state.Add("Послуга"); if (r.HasUnrecordedServiceCosts) state.Add("Витрати на виконання не враховані"); }
                else if (r.Stock < 0) state.Add("Від’ємний залишок"); else if (r.Stock == 0) state.Add("Немає в наявності");
                if (r.IsCritical) state.Add("Критичний залишок");
                if (r.IsDormant) state.Add("Залежалий");
                if (r.IsRisk) state.Add("Ризик дефіциту");
                if (r.GrossProfit < 0) state.Add("Збиток");
                r.State = LocalizationService.T(state.Count == 0 ? "Норма" : string.Join(" · ", state));
            }
            // Negative profit or revenue counts as 0 for ABC.
            Func<AnalyticsProductRow, decimal> basis = x => Math.Max(0, q.AbcBasis == "Profit" ? x.GrossProfit : x.NetRevenue);
            decimal total = rows.Sum(basis), before = 0;
            // Rows with equal basis form one group and share a class, decided by the share
            // accumulated before the group. With a total of 1000, amounts of 500, 300 and 200,
            // AbcA 80 and AbcB 95, the groups start at 0%, 50% and 80%, giving A, A and B. Zero
            // amounts get "—".
            foreach (var equalAmount in rows.OrderByDescending(basis).ThenBy(x => x.ProductId).GroupBy(basis))
            {
                decimal beforeShare = total > 0 ? before * 100 / total : 100;
                string cls = equalAmount.Key <= 0 ? "—" : (beforeShare < q.AbcA ? "A" : beforeShare < q.AbcB ? "B" : "C");
                before += equalAmount.Key * equalAmount.Count();
                foreach (var r in equalAmount)
                {
                    r.AbcClass = cls;
                    r.AbcShare = total > 0 ? basis(r) * 100 / total : 0;
                    // The cumulative share includes the whole tie group, so tied rows show the
                    // same value.
                    r.CumulativeShare = total > 0 ? before * 100 / total : 0;
                }
            }
            string search = q.Search;
            // ABC classes are already fixed here, so search and filters do not change them; the
            // sort is by net revenue descending, then by name ignoring case in the current
            // culture.
            var visible = rows.Where(x => SearchTextMatcher.NormalizedContains(string.Join(" ", x.ProductName, x.InternalCode, x.Sku, x.Barcodes), search) &&
                (q.AbcFilter == "All" || x.AbcClass == q.AbcFilter) && MatchesState(x, q)).OrderByDescending(x => x.NetRevenue).ThenBy(x => x.ProductName, StringComparer.CurrentCultureIgnoreCase).ToList();
            // BaseCount is the row count before filtering.
            return new AnalyticsResult { Query = q.Copy(), BaseCount = rows.Count, Rows = visible };
        }
        public static bool MatchesState(AnalyticsProductRow row, AnalyticsQuery q)
        {
            switch (q.StateFilter)
            {
                case "Critical": return row.IsCritical;
                case "Dormant": return row.IsDormant;
                // Missing covers zero and negative stock, but only for active goods.
                case "Missing": return !row.IsService && row.Stock <= 0 && row.IsActive;
                case "Negative": return !row.IsService && row.Stock < 0;
                case "Risk": return row.IsRisk;
                case "Loss": return row.GrossProfit < 0;
                // Rows without a margin value never match LowMargin.
                case "LowMargin": return row.MarginPercent.HasValue && row.MarginPercent.Value < q.LowMargin;
                default: return true;
            }
        }
    }
}
