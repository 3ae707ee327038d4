/*
 * A mutable holder with public auto-properties only and no logic, so every rule on its values lies
 * with the code that fills and reads it.
 */
namespace OutPOSt.Infrastructure.Accounting
{
    /// <summary>
    /// Payload of PAYROLL_DOCUMENT_SNAPSHOT: one state (Saved, Paid, Cancelled) of a payroll
    /// document, with money in minor units and the stored calculation snapshot and its hash.
    /// </summary>
    internal sealed class OutpostPayrollSnapshot
    {
        public long PayrollDocumentId { get; set; }
        public long EmployeeId { get; set; }
        public string EmployeeName { get; set; }
        public string PeriodFrom { get; set; }
        public string PeriodToExclusive { get; set; }
        /// <summary>
        /// In AccountingPayrollBridge.Missing a document status of 'Saved' becomes snapshot version
        /// 1, 'Paid' version 2 and any other text version 3.
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// Whole minor units kept in long, so these amounts carry no floating-point rounding.
        /// </summary>
        public long AccruedMinor { get; set; }
        public long PayableMinor { get; set; }
        /// <summary>
        /// Nullable, unlike the accrued and payable amounts, so these may be absent.
        /// </summary>
        public long? PaidMinor { get; set; }
        public long? CashMovementId { get; set; }
        public long? CashShiftId { get; set; }
        public long? CashRegisterId { get; set; }
        /// <summary>
        /// Hours travel as text, not as a number type; a reader parses them itself.
        /// </summary>
        public string HoursDecimal { get; set; }
        public int Days { get; set; }
        public int Shifts { get; set; }
        public int OpenShifts { get; set; }
        public string RuleJson { get; set; }
        public string BreakdownJson { get; set; }
        public string Explanation { get; set; }
        public string AdjustmentReason { get; set; }
        public string CancelReason { get; set; }
        public long CreatedBy { get; set; }
        public string CreatedAtUtc { get; set; }
        public long? PaidBy { get; set; }
        public string PaidAtUtc { get; set; }
        public long? CancelledBy { get; set; }
        public string CancelledAtUtc { get; set; }
        public string SnapshotJson { get; set; }
        public string SnapshotSha256 { get; set; }
    }
}
