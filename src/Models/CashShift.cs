/*
 * Describes cash register shifts and the cash movements recorded in them. CashShift derives its
 * open state from the Status text, ignoring case. CashMovement maps its type code to a display
 * label, and CashMovementReportRow is a flattened row for reports.
 */
using System;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Models;

public sealed class CashShift
{
    public long Id { get; set; }
    public long CashRegisterId { get; set; }
    public string RegisterName { get; set; }
    public string Status { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal ExpectedClosingBalance { get; set; }
    public decimal? ActualClosingBalance { get; set; }
    public decimal? Difference { get; set; }
    public DateTime OpenedAt { get; set; }
    public DateTime? ClosedAt { get; set; }
    public string OpenedByName { get; set; }
    public string ClosedByName { get; set; }

    /// <summary>
    /// Only the text Open, in any letter case, counts as open; null or any other status reads as
    /// closed.
    /// </summary>
    public bool IsOpen => string.Equals(Status, "Open", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The label is chosen first and then passed through LocalizationService.T.
    /// </summary>
    public string StatusDisplay => LocalizationService.T(IsOpen ? "Відкрита" : "Закрита");
}

public sealed class CashMovement
{
    public long Id { get; set; }
    public long CashShiftId { get; set; }
    public long CashRegisterId { get; set; }
    public string MovementType { get; set; }
    public decimal Amount { get; set; }
    public string ReferenceType { get; set; }
    public long? ReferenceId { get; set; }
    public string Comment { get; set; }
    public long? SupplierId { get; set; }
    public string SupplierName { get; set; }
    public string UserName { get; set; }
    public DateTime CreatedAt { get; set; }

    public string MovementTypeDisplay
    {
        get
        {
            // Known type codes map to fixed labels passed through LocalizationService.T, and the
            // match is case-sensitive.
            switch (MovementType)
            {
                case "Sale": return LocalizationService.T("Продаж");
                case "DebtPayment": return LocalizationService.T("Погашення боргу");
                case "CashIn": return LocalizationService.T("Внесення");
                case "CashOut": return LocalizationService.T("Вилучення");
                case "Return": return LocalizationService.T("Повернення");
                case "Correction": return LocalizationService.T("Коригування");
                // Unknown codes are shown as they are, and a null code becomes an empty string
                // rather than null.
                default: return MovementType ?? string.Empty;
            }
        }
    }
}

public sealed class CashMovementReportRow
{
    public long Id { get; set; }
    public DateTime Date { get; set; }
    public string Type { get; set; }
    public decimal Amount { get; set; }
    public string SupplierName { get; set; }
    public string Comment { get; set; }
    public string UserName { get; set; }
    public string Reference { get; set; }
}
