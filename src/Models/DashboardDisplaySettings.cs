/*
 * Lists which dashboard metrics, sections and tables are shown. Every switch starts on except
 * average receipt, other payments and pending documents. The order strings start empty, and the
 * sales chart defaults to bars over 7 days.
 */
namespace OutPOSt.Models
{
    /// <summary>Налаштування відображення головного екрану.</summary>
    public sealed class DashboardDisplaySettings
    {
        public bool ShowCashBalance { get; set; } = true;
        public bool ShowTodayCashSales { get; set; } = true;
        public bool ShowTodayCardSales { get; set; } = true;
        public bool ShowAverageReceipt { get; set; }
        public bool ShowOtherPayments { get; set; }
        public bool ShowTodayReceiptCount { get; set; } = true;
        public bool ShowTodayRevenue { get; set; } = true;
        public bool ShowTodayReturns { get; set; } = true;
        public bool ShowStockValue { get; set; } = true;
        public bool ShowPendingDocuments { get; set; }
        public bool ShowLowStock { get; set; } = true;
        public bool ShowSupplierDebt { get; set; } = true;
        public bool ShowNegativeStock { get; set; } = true;
        /// <summary>
        /// Metric and section order are plain strings that start empty, and this class does not
        /// define their format.
        /// </summary>
        public string MetricOrder { get; set; } = "";
        public string SectionOrder { get; set; } = "";
        public bool ShowSalesChart { get; set; } = true;
        public bool ShowAdditionalInfo { get; set; } = true;
        public bool ShowFiscalProblems { get; set; } = true;
        public bool ShowLowStockTable { get; set; } = true;
        public bool ShowSupplierDebtTable { get; set; } = true;
        public string SalesChartType { get; set; } = "Bars";
        public int SalesChartPeriodDays { get; set; } = 7;
    }
}
