/*
 * Holds data models for supplier returns and settlements, the sync outbox, diagnostics, users and
 * permissions, warehouses, per-user sales reports and write-off documents, plus UnitRules for unit
 * names and quantities. Most types are plain property bags. Their computed properties build
 * display text through LocalizationService.T and work out money totals, rounding away from zero to
 * two decimals where shown. UserPermissionItem and WriteOffItem raise PropertyChanged so bound
 * views refresh. WriteOffItem also raises it for computed properties that depend on a changed
 * value. SystemDiagnosticsReport rolls up the severities of its Checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OutPOSt.Models;

public sealed class SupplierReturnItem
{
    public long Id { get; set; }
    public long ProductId { get; set; }
    public string InternalCode { get; set; }
    public string ProductName { get; set; }
    public string UnitName { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    /// <summary>
    /// Rounds away from zero to cents. For example, 3 × 0.125 = 0.375 becomes 0.38.
    /// </summary>
    public decimal LineTotal => decimal.Round(Quantity * UnitCost, 2, MidpointRounding.AwayFromZero);
}

public sealed class SupplierSettlement
{
    public long SupplierId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// A settlement left unset defaults to "Cash" and register 1.
    /// </summary>
    public string PaymentMethod { get; set; } = "Cash";
    public long CashRegisterId { get; set; } = 1;
    public string? Comment { get; set; }
}

public sealed class SyncOutboxEvent
{
    public long Id { get; set; }
    public string EventId { get; set; }
    public string DeviceId { get; set; }
    public string StoreGlobalId { get; set; }
    public string EventType { get; set; }
    public string EntityType { get; set; }
    public string EntityGlobalId { get; set; }
    public string Operation { get; set; }
    public long Revision { get; set; }
    public string ContractName { get; set; }
    public int ContractVersion { get; set; }
    public string PayloadJson { get; set; }
    public string PayloadSha256 { get; set; }
    public string DedupeKey { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public string Status { get; set; }
    public int AttemptCount { get; set; }
}

public sealed class SyncOutboxStats
{
    public int Total { get; set; }
    public int Pending { get; set; }
    public int Sending { get; set; }
    public int Retry { get; set; }
    public int Sent { get; set; }
    public int Failed { get; set; }
}
public sealed class DiagnosticCheckResult
{
    public string Code { get; set; }
    public string Area { get; set; }
    public DiagnosticSeverity Severity { get; set; }
    public string Summary { get; set; }
    public string Details { get; set; }

    /// <summary>
    /// Every severity other than Failure or Warning shows as PASS.
    /// </summary>
    public string SeverityText => Severity switch
    {
        DiagnosticSeverity.Failure => "FAIL",
        DiagnosticSeverity.Warning => "WARN",
        _ => "PASS"
    };
}

public sealed class SystemDiagnosticsReport
{
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public string ApplicationVersion { get; set; }
    public string SchemaVersion { get; set; }
    public string ReportPath { get; set; }
    public List<DiagnosticCheckResult> Checks { get; } = new();

    public int FailureCount => Checks.Count(x => x.Severity == DiagnosticSeverity.Failure);
    public int WarningCount => Checks.Count(x => x.Severity == DiagnosticSeverity.Warning);
    public int PassedCount => Checks.Count(x => x.Severity == DiagnosticSeverity.Pass);

    /// <summary>
    /// Any failure decides the result, then any warning. An empty Checks list gives Pass. For
    /// example, 1 failure and 3 warnings give Failure.
    /// </summary>
    public DiagnosticSeverity OverallSeverity
        => FailureCount > 0 ? DiagnosticSeverity.Failure : WarningCount > 0 ? DiagnosticSeverity.Warning : DiagnosticSeverity.Pass;

    /// <summary>
    /// Warnings do not make the report unhealthy; only failures do.
    /// </summary>
    public bool IsHealthy => FailureCount == 0;

    public string ToDisplayText()
    {
        var summary = OverallSeverity == DiagnosticSeverity.Failure
            ? "FAIL"
            : OverallSeverity == DiagnosticSeverity.Warning ? "WARN" : "PASS";
        // Shows the duration in seconds to one decimal place, so 2.34 s appears as "2.3".
        return $"Стан системи: {summary} · PASS {PassedCount} · WARN {WarningCount} · FAIL {FailureCount} · {(FinishedAt - StartedAt).TotalSeconds:0.0} с";
    }
}

public static class UnitRules
{
    public static readonly string[] CommonUnits =
    [
        "шт", "кг", "г", "м", "см", "мм", "м²", "м³",
        "л", "мл", "уп", "пач", "рул", "пар", "компл",
        "посл.", "год", "хв"
    ];

    /// <summary>
    /// Trims and lowercases the name, and maps null or blank to "шт". For example, " КГ " becomes
    /// "кг". The result is not checked against CommonUnits.
    /// </summary>
    public static string Normalize(string? unitName)
        => (unitName ?? "").Trim().ToLowerInvariant() is { Length: > 0 } unit
            ? unit
            : "шт";

    /// <summary>
    /// Returns true for every unit, including "шт".
    /// </summary>
    public static bool AllowsFractional(string? unitName) => true;

    /// <summary>
    /// Every normalized unit counts as measured except "шт" and "посл.". Null normalizes to "шт",
    /// so it is not measured.
    /// </summary>
    public static bool IsMeasuredUnit(string? unitName)
        => !string.Equals(Normalize(unitName), "шт", StringComparison.OrdinalIgnoreCase)
           && !string.Equals(Normalize(unitName), "посл.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, "кг" gives 0.1, while "шт" or null gives 1.
    /// </summary>
    public static decimal DefaultStep(string? unitName) => IsMeasuredUnit(unitName) ? 0.1m : 1m;

    /// <summary>
    /// Only checks that the quantity is positive. The unit has no effect on the result.
    /// </summary>
    public static bool IsValidQuantity(string? unitName, decimal quantity)
        => quantity > 0m;
}

public sealed class User
{
    public long Id { get; set; }
    public string Login { get; set; }
    public string DisplayName { get; set; }
    public string RoleName { get; set; }
    /// <summary>
    /// The super-admin flag overrides RoleName for display.
    /// </summary>
    public string RoleDisplay => Infrastructure.LocalizationService.T(IsSuperAdmin ? "Головний Адмін" : RoleName);
    public string ActiveDisplay => Infrastructure.LocalizationService.T(IsActive ? "Активний" : "Вимкнений");
    public string RoleCode { get; set; }
    public bool IsActive { get; set; }
    public bool IsSuperAdmin { get; set; }
    public string? LastLoginAtText { get; set; }
    public HashSet<string> Permissions { get; set; } = new();
}

public sealed class UserPermissionItem : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isAllowed;
    public string Key { get; set; }
    public string Group { get; set; }
    public string Title { get; set; }
    public string GroupDisplay => Infrastructure.LocalizationService.T(Group);
    public string TitleDisplay => Infrastructure.LocalizationService.T(Title);

    public bool IsAllowed
    {
        get => _isAllowed;
        set
        {
            // Skips the event when the value is unchanged, so repeated writes from a binding do
            // not fire notifications.
            if (_isAllowed == value) return;
            _isAllowed = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsAllowed)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

public sealed class Warehouse
{
    public long Id { get; set; }
    public string Name { get; set; }

    public override string ToString() => Name;
}

public sealed class UserSalesReportRow
{
    public long? UserId { get; set; }
    public string UserName { get; set; }

    public int ReceiptCount { get; set; }
    public decimal GrossSales { get; set; }
    public decimal Returns { get; set; }

    /// <summary>
    /// For example, gross 1000, returns 100 and cost 600 give NetRevenue 900 and GrossProfit 300.
    /// </summary>
    public decimal NetRevenue => GrossSales - Returns;
    public decimal NetCost { get; set; }
    public decimal GrossProfit => NetRevenue - NetCost;

    /// <summary>
    /// Returns 0 when there are no receipts, to avoid dividing by zero. It divides GrossSales, not
    /// NetRevenue, so 300 over 3 receipts gives 100.
    /// </summary>
    public decimal AverageReceipt
        => ReceiptCount == 0 ? 0m : GrossSales / ReceiptCount;
}

public sealed class WriteOffDocument
{
    public long Id { get; set; }
    /// <summary>
    /// Each new document gets a fresh GUID unless a loader overwrites it.
    /// </summary>
    public Guid OperationId { get; set; } = Guid.NewGuid();
    public string? Revision { get; set; }
    public long DraftVersion { get; set; }

    public string? Number { get; set; }
    public long WarehouseId { get; set; }
    public string? WarehouseName { get; set; }
    public string? Reason { get; set; }
    public string? Comment { get; set; }
    public string? Status { get; set; }
    public decimal TotalCost { get; set; }
    public int ItemCount { get; set; }
    public string? CreatedByName { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? PostedAt { get; set; }

    public List<WriteOffItem> Items { get; set; } = new();

    public bool HasBatches => Items.Exists(x => x.Batches.Count > 0);
    /// <summary>
    /// Only "Draft" and "Cancelled" have their own labels. Any other status, including null, shows
    /// the posted label.
    /// </summary>
    public string StatusDisplay => Status == "Draft"
        ? Infrastructure.LocalizationService.T("Чернетка")
        : Status == "Cancelled"
            ? Infrastructure.LocalizationService.T("Скасовано")
            : Infrastructure.LocalizationService.T("Проведено");
}

public sealed class WriteOffItem : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// A new line starts at a quantity of 1.
    /// </summary>
    private decimal _quantity = 1;

    public long Id { get; set; }
    public long ProductId { get; set; }
    public string? InternalCode { get; set; }
    public string? Barcode { get; set; }
    public string? ProductName { get; set; }
    public string? UnitName { get; set; }
    public decimal UnitCost { get; set; }
    public decimal StockBefore { get; set; }
    public List<TransferBatchAllocation> Batches { get; set; } = new();
    /// <summary>
    /// Each batch appears as number · expiry: quantity with three decimals, and batches are joined
    /// by "; ".
    /// </summary>
    public string BatchSummary => Batches.Count == 0
        ? Infrastructure.LocalizationService.T("Без партій")
        : string.Join("; ", Batches.Select(x => x.BatchNumber + " · " + x.ExpiryDisplay + ": " + x.Quantity.ToString("N3")));

    /// <summary>
    /// Batches is a plain list, so after changing it a caller must call this to refresh the
    /// summary, total and cost in bound views.
    /// </summary>
    public void RefreshBatches()
    {
        OnPropertyChanged(nameof(BatchSummary));
        OnPropertyChanged(nameof(LineTotal));
        OnPropertyChanged(nameof(UnitCost));
    }

    public decimal Quantity
    {
        get => _quantity;
        set
        {
            if (_quantity == value) return;
            _quantity = value;
            OnPropertyChanged(nameof(Quantity));
            // LineTotal and StockAfter are derived from Quantity, so they are notified along with
            // it.
            OnPropertyChanged(nameof(LineTotal));
            OnPropertyChanged(nameof(StockAfter));
        }
    }
    /// <summary>
    /// Without batches the total is Quantity × UnitCost, unrounded. With batches it sums each
    /// batch's own quantity × cost rounded to cents, and ignores the item's Quantity and UnitCost.
    /// For example, batches 2×1.005=2.01 and 1×0.333=0.33 give 2.34.
    /// </summary>
    public decimal LineTotal => Batches.Count == 0
        ? Quantity * UnitCost
        : Batches.Sum(x => decimal.Round(x.Quantity * x.UnitCost, 2, MidpointRounding.AwayFromZero));
    /// <summary>
    /// Nothing stops this from going negative. For example, StockBefore 5 and Quantity 7 give -2.
    /// </summary>
    public decimal StockAfter => StockBefore - Quantity;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the property name when no argument is passed.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

public sealed class WriteOffReportRow
{
    public long Id { get; set; }
    public DateTime Date { get; set; }
    public string? Number { get; set; }
    public string? Reason { get; set; }
    public string? Comment { get; set; }
    public decimal TotalCost { get; set; }
    public string? UserName { get; set; }
}
