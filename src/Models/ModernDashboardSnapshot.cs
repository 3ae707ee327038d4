/*
 * Holds one captured dashboard reading for a cash shift. It carries the current period's money and
 * receipt totals, the same totals for an earlier period, a list of period points, and operational
 * counters. It has no logic, so whatever fills it decides how each figure is derived.
 */
namespace OutPOSt.Models;

public sealed class ModernDashboardSnapshot
{
    public DateTime CapturedAt { get; set; }
    public CashShift Shift { get; set; }

    public List<DashboardPeriodPoint> Points { get; set; } = [];

    // Грошові показники
    public decimal Revenue { get; set; }
    public decimal Cash { get; set; }
    public decimal Card { get; set; }
    public decimal Returns { get; set; }
    public decimal CashBalance { get; set; }
    public decimal StockValue { get; set; }
    public decimal OtherPayments { get; set; }
    public int Receipts { get; set; }

    // Попередній аналогічний період
    public decimal PreviousRevenue { get; set; }
    public decimal PreviousCash { get; set; }
    public decimal PreviousCard { get; set; }
    public int PreviousReceipts { get; set; }

    // Операційні показники
    public List<LowStockProduct> LowStock { get; set; } = [];
    public List<Supplier> SupplierDebts { get; set; } = [];
    public int PendingDocuments { get; set; }
    public int ReviewDocuments { get; set; }
    public string FiscalStatus { get; set; }
    public string FiscalRoute { get; set; }
    public bool CloudEnabled { get; set; }
    public int CloudPendingEvents { get; set; }
    public CloudDaySyncState CloudState { get; set; }
    /// <summary>
    /// Nullable, so readers must handle a snapshot with no backup recorded.
    /// </summary>
    public BackupInfo? LastBackup { get; set; }
    public int NegativeStockIncidents { get; set; }
}
