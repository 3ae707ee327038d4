using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace OutPOSt.Models
{
    /// <summary>
    /// One range of a progressive percent: the percent applies to the part of the base from
    /// From up to the next tier's From.
    /// </summary>
    public sealed class PayrollTier
    {
        public decimal From { get; set; }
        public decimal Percent { get; set; }
    }

    /// <summary>
    /// Pay terms of one employee profile. FixedMode: None, Period, MonthlyCalendar, Day, Hour,
    /// Shift. CommissionBase: None, NetRevenue, GrossProfit, Paid. RevenueScope: Employee or
    /// Store. Revision is empty for a rule that was never saved.
    /// </summary>
    public sealed class PayrollRule
    {
        public long EmployeeId { get; set; }
        public string FixedMode { get; set; } = "None";
        public decimal Rate { get; set; }
        public string RevenueScope { get; set; } = "Employee";
        public string CommissionBase { get; set; } = "None";
        public decimal Percent { get; set; }
        public bool DeductReturns { get; set; } = true;
        public bool Progressive { get; set; }
        public List<PayrollTier> Tiers { get; set; } = new List<PayrollTier>();
        public decimal Target { get; set; }
        public bool OnlyAboveTarget { get; set; }
        public decimal TargetBonus { get; set; }
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; }
        public bool DailySteps { get; set; }
        public decimal StepThreshold { get; set; }
        public decimal StepSize { get; set; }
        public decimal StepAmount { get; set; }
        public string Revision { get; set; } = "";
    }

    /// <summary>
    /// What the director entered for one calculation. Range is kept out of JSON; the period is
    /// stored as its two local bounds, so a snapshot reads back the same local dates.
    /// </summary>
    public sealed class PayrollInput
    {
        private const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss";
        public long EmployeeId { get; set; }
        [ScriptIgnore] public AnalyticsQuery Range { get; set; }
        public string PeriodFromLocal
        {
            get => Range?.FromLocal.ToString(DateFormat, CultureInfo.InvariantCulture);
            set { EnsureRange(); if (value != null) Range.FromLocal = DateTime.ParseExact(value, DateFormat, CultureInfo.InvariantCulture); }
        }
        public string PeriodToLocalExclusive
        {
            get => Range?.ToLocalExclusive.ToString(DateFormat, CultureInfo.InvariantCulture);
            set { EnsureRange(); if (value != null) Range.ToLocalExclusive = DateTime.ParseExact(value, DateFormat, CultureInfo.InvariantCulture); }
        }
        public string AsOfLocal
        {
            get => Range?.AsOfLocal.ToString(DateFormat, CultureInfo.InvariantCulture);
            set { EnsureRange(); if (value != null) Range.AsOfLocal = DateTime.ParseExact(value, DateFormat, CultureInfo.InvariantCulture); }
        }
        public bool ManualTime { get; set; }
        public decimal Days { get; set; }
        public decimal Hours { get; set; }
        public decimal Shifts { get; set; }
        public decimal Bonus { get; set; }
        public decimal Deduction { get; set; }
        public decimal Advance { get; set; }
        public string Reason { get; set; } = "";
        private void EnsureRange() { if (Range == null) Range = new AnalyticsQuery { Period = "Custom" }; }
    }

    /// <summary>One calendar day of the period: the turnover that the daily step bonus reads.</summary>
    public sealed class PayrollDay
    {
        public string Date { get; set; }
        public decimal Sales { get; set; }
        public decimal Returns { get; set; }
        public decimal Turnover { get; set; }
        public bool Worked { get; set; }
        public decimal StepBonus { get; set; }
        [ScriptIgnore] public string DayDisplay => DateTime.TryParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day.ToString("dd.MM.yyyy") : Date;
    }

    /// <summary>
    /// Measured facts of the period: the employee's cash-shift time (overlaps counted once) and
    /// the turnover of the rule's scope.
    /// </summary>
    public sealed class PayrollFacts
    {
        public int Days { get; set; }
        public decimal Hours { get; set; }
        public int Shifts { get; set; }
        public int OpenShifts { get; set; }
        public decimal Sales { get; set; }
        public decimal Returns { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal Paid { get; set; }
        public List<PayrollDay> Daily { get; set; } = new List<PayrollDay>();
    }

    /// <summary>A calculated salary: the parts, the total and the explanation shown to the director.</summary>
    public sealed class PayrollPreview
    {
        public long EmployeeId { get; set; }
        public string Employee { get; set; }
        public PayrollInput Input { get; set; }
        public PayrollRule Rule { get; set; }
        public PayrollFacts Facts { get; set; }
        public decimal Fixed { get; set; }
        public decimal Base { get; set; }
        public decimal Commission { get; set; }
        public decimal PlanBonus { get; set; }
        public decimal StepBonus { get; set; }
        public decimal Accrued { get; set; }
        public decimal Payable { get; set; }
        public string Explanation { get; set; } = "";
    }

    /// <summary>A saved payroll document (Saved, Paid or Cancelled).</summary>
    public sealed class PayrollDocument
    {
        public long Id { get; set; }
        public long EmployeeId { get; set; }
        public string Employee { get; set; }
        public string PeriodFrom { get; set; }
        public string PeriodToExclusive { get; set; }
        public string Status { get; set; }
        public decimal Accrued { get; set; }
        public decimal Payable { get; set; }
        public decimal? PaidAmount { get; set; }
        public string CreatedAt { get; set; }
        public string PaidAt { get; set; }
        public string CancelledAt { get; set; }
        public string CancelReason { get; set; }
    }
}
