/*
 * Describes dashboard blocks, split into metrics and sections, and turns a stored comma-separated
 * id list into a complete ordered block list. Each definition names a bool property on
 * DashboardDisplaySettings, which is read by reflection to decide visibility. Ordered puts the ids
 * from the stored string first, in their given order, then appends the remaining allowed blocks in
 * declared order. Normalize writes that result back as a string. DashboardPeriodPoint holds the
 * aggregated sales figures for one point in time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace OutPOSt.Models
{
    public sealed class DashboardBlockDefinition
    {
        public string Id { get; }
        public string Title { get; }
        public string VisibilityProperty { get; }

        public DashboardBlockDefinition(string id, string title, string property)
        {
            Id = id;
            Title = title;
            VisibilityProperty = property;
        }

        /// <summary>
        /// Looks the property up by name on every call. VisibilityProperty must name a public bool
        /// property of DashboardDisplaySettings; the definitions below pass nameof, so the name
        /// follows the property.
        /// </summary>
        public bool IsVisible(DashboardDisplaySettings settings)
            => (bool)typeof(DashboardDisplaySettings).GetProperty(VisibilityProperty).GetValue(settings);
    }

    public static class ModernDashboardLayout
    {
        /// <summary>
        /// Ids are trimmed and matched exactly, and unknown or repeated ids are dropped. With
        /// Metrics, " Revenue,Bogus,CashBalance,Revenue" gives Revenue, CashBalance, Receipts, Cash
        /// and the rest in declared order. Null gives the allowed order unchanged.
        /// </summary>
        public static IReadOnlyList<DashboardBlockDefinition> Ordered(string raw, IReadOnlyList<DashboardBlockDefinition> allowed)
        {
            var result = new List<DashboardBlockDefinition>();
            foreach (var id in (raw ?? "").Split(','))
            {
                // Id comparison is ordinal and case-sensitive, so "revenue" matches nothing.
                var item = allowed.FirstOrDefault(x => x.Id == id.Trim());
                // Contains uses reference equality, since this class does not override Equals;
                // that works because every item comes from allowed.
                if (item != null && !result.Contains(item)) result.Add(item);
            }
            // Appends the blocks not yet placed, in their allowed order, so every allowed block
            // appears exactly once.
            result.AddRange(allowed.Where(x => !result.Contains(x)));
            return result;
        }
        /// <summary>
        /// For example, "Chart" with Sections gives
        /// "Chart,Attention,LowStockTable,SupplierDebtTable".
        /// </summary>
        public static string Normalize(string raw, IReadOnlyList<DashboardBlockDefinition> allowed)
            => string.Join(",", Ordered(raw, allowed).Select(x => x.Id));
        /// <summary>
        /// Declaration order is the default order, and the Ids are what the stored string holds. A
        /// renamed Id loses its saved position and falls back to its default place.
        /// </summary>
        public static IReadOnlyList<DashboardBlockDefinition> Metrics { get; } = Array.AsReadOnly(new[] {
            new DashboardBlockDefinition("CashBalance", "Сума в касі", nameof(DashboardDisplaySettings.ShowCashBalance)),
            new DashboardBlockDefinition("Revenue", "Виручка сьогодні", nameof(DashboardDisplaySettings.ShowTodayRevenue)),
            new DashboardBlockDefinition("Receipts", "Кількість чеків", nameof(DashboardDisplaySettings.ShowTodayReceiptCount)),
            new DashboardBlockDefinition("Cash", "Готівкові продажі сьогодні", nameof(DashboardDisplaySettings.ShowTodayCashSales)),
            new DashboardBlockDefinition("Card", "Продажі карткою сьогодні", nameof(DashboardDisplaySettings.ShowTodayCardSales)),
            new DashboardBlockDefinition("Returns", "Повернення сьогодні", nameof(DashboardDisplaySettings.ShowTodayReturns)),
            new DashboardBlockDefinition("StockValue", "Вартість залишку на складі", nameof(DashboardDisplaySettings.ShowStockValue)),
            new DashboardBlockDefinition("LowStock", "Скоро закінчиться", nameof(DashboardDisplaySettings.ShowLowStock)),
            new DashboardBlockDefinition("NegativeStock", "Продажі понад залишок", nameof(DashboardDisplaySettings.ShowNegativeStock)),
            new DashboardBlockDefinition("SupplierDebt", "Борги постачальникам", nameof(DashboardDisplaySettings.ShowSupplierDebt)),
            new DashboardBlockDefinition("FiscalProblems", "Фіскальні проблеми", nameof(DashboardDisplaySettings.ShowFiscalProblems)),
            new DashboardBlockDefinition("AverageReceipt", "Середній чек сьогодні", nameof(DashboardDisplaySettings.ShowAverageReceipt)),
            new DashboardBlockDefinition("OtherPayments", "Інші оплати сьогодні", nameof(DashboardDisplaySettings.ShowOtherPayments)),
            new DashboardBlockDefinition("PendingDocuments", "Документи у фіскальній черзі", nameof(DashboardDisplaySettings.ShowPendingDocuments))});
        /// <summary>
        /// Sections use the same ordering rules as Metrics but are stored and ordered as a separate
        /// list.
        /// </summary>
        public static IReadOnlyList<DashboardBlockDefinition> Sections { get; } = Array.AsReadOnly(new[] {
            new DashboardBlockDefinition("Chart", "Графік продажів", nameof(DashboardDisplaySettings.ShowSalesChart)),
            new DashboardBlockDefinition("Attention", "Потребує уваги", nameof(DashboardDisplaySettings.ShowAdditionalInfo)),
            new DashboardBlockDefinition("LowStockTable", "Список товарів, що закінчуються", nameof(DashboardDisplaySettings.ShowLowStockTable)),
            new DashboardBlockDefinition("SupplierDebtTable", "Список боргів постачальникам", nameof(DashboardDisplaySettings.ShowSupplierDebtTable))});
    }
    /// <summary>
    /// Revenue is stored beside its Cash, Card and Other parts, and nothing here checks that they
    /// add up.
    /// </summary>
    public sealed class DashboardPeriodPoint
    {
        public DateTime LocalTime { get; set; }
        public decimal Revenue { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal Other { get; set; }
        public int Receipts { get; set; }
    }
}
