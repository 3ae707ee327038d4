/*
 * Defines the query for the director analytics view and the rows it works with. The query wraps a
 * date range with a comparison mode, grouping, chart metric, section and card list; an event holds
 * one sale or return with its cost and payment split; and a point holds one chart position. The
 * query can be copied and checked against fixed lists of allowed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    
    public sealed class DirectorQuery
    {
        public AnalyticsQuery Range { get; set; } = new AnalyticsQuery();
        public string Comparison { get; set; } = "Previous";
        public string Grouping { get; set; } = "Day";
        public string Metric { get; set; } = "Revenue";
        public string Section { get; set; } = "Overview";
        public bool Lines { get; set; }
        public List<string> Cards { get; set; } = new List<string>
        { "Revenue", "Profit", "Receipts", "Average", "Returns", "Cash", "Stock", "CustomerDebt" };
        /// <summary>
        /// The copy builds a new card list, and a null list becomes an empty one, which passes
        /// validation where null would not.
        /// </summary>
        public DirectorQuery Copy() => new DirectorQuery
        { Range = Range.Copy(), Comparison = Comparison, Grouping = Grouping, Metric = Metric,
          Lines = Lines, Section = Section, Cards = Cards == null ? new List<string>() : Cards.ToList() };
        /// <summary>
        /// With Year comparison the previous period is the same dates one year back, so 1–7 March
        /// maps to 1–7 March of the prior year; otherwise the range's own previous period is used.
        /// </summary>
        public DateTime PreviousFrom => Comparison == "Year" ? Range.FromLocal.AddYears(-1) : Range.PreviousFrom;
        public DateTime PreviousTo => Comparison == "Year" ? Range.EffectiveTo.AddYears(-1) : Range.PreviousTo;
        public void Validate()
        {
            if (Range == null) throw new InvalidOperationException("Укажіть період.");
            Range.Validate();
            // Rejects ranges longer than 366 days by either measure, and unknown comparison,
            // grouping, metric or section names. It also rejects card lists that are null, longer
            // than 14, contain duplicates or contain unknown names. All name checks are ordinal
            // and case-sensitive.
            if ((Range.ToLocalExclusive - Range.FromLocal).TotalDays > 366 || Range.CalendarDays > 366 ||
                !new[] { "None", "Previous", "Year" }.Contains(Comparison) ||
                !new[] { "Day", "Week", "Month", "Hour", "Weekday" }.Contains(Grouping) ||
                !new[] { "Revenue", "Profit", "Receipts", "Returns" }.Contains(Metric) ||
                !new[] { "Overview", "Trend", "Products", "Categories", "Sellers", "Cash", "Stock", "Debts", "Payroll", "Network" }.Contains(Section) ||
                Cards == null || Cards.Count > 14 || Cards.Distinct().Count() != Cards.Count ||
                Cards.Any(x => !new[] { "Revenue", "Profit", "Receipts", "Average", "Returns", "Cash", "Stock", "CustomerDebt", "SupplierDebt", "Critical", "Dormant", "Fiscal", "Margin", "Discount" }.Contains(x)))
                throw new InvalidOperationException("Перевірте період (до 366 днів), розділ, блоки, порівняння і показник.");
        }
    }
    public sealed class DirectorEvent { public long Id { get; set; } public long OriginalSaleId { get; set; } public long SellerId { get; set; } public string Seller { get; set; }
        public string Number { get; set; } public string Warehouse { get; set; } public string Register { get; set; }
        public DateTime At { get; set; } public bool IsReturn { get; set; }
        public decimal Revenue { get; set; } public decimal Cost { get; set; } public decimal Discount { get; set; }
        public decimal Cash { get; set; } public decimal Card { get; set; } public decimal Debt { get; set; } public decimal Other { get; set; }
        public decimal Profit => Revenue - Cost;
        public string Kind => IsReturn ? LocalizationService.T("Повернення") : LocalizationService.T("Продаж");
        public string AtDisplay => At.ToString("dd.MM.yyyy HH:mm");
    }
    public sealed class DirectorPoint { public string Label { get; set; } public decimal Revenue { get; set; } public decimal Profit { get; set; } public int Receipts { get; set; } public decimal Returns { get; set; } public decimal Previous { get; set; }
        /// <summary>
        /// Any metric name other than Profit, Receipts or Returns falls back to revenue.
        /// </summary>
        public decimal Value(string metric) => metric == "Profit" ? Profit : metric == "Receipts" ? Receipts : metric == "Returns" ? Returns : Revenue;
    }
}
