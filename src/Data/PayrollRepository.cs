using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    /// <summary>
    /// Management salary of the director cabinet: per-profile rules, calculation from the
    /// profile's cash shifts and turnover, saved documents and the cashier's own payout.
    /// </summary>
    public sealed partial class PayrollRepository
    {
        /// <summary>Test hook run inside the save transaction right before commit.</summary>
        internal static Action TestBeforeCommit;

        public static void EnsureSchema(SqliteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS director_payroll_rules (
    employee_id INTEGER PRIMARY KEY,
    rule_json TEXT NOT NULL,
    revision TEXT NOT NULL,
    reason TEXT NOT NULL,
    updated_by INTEGER NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY(employee_id) REFERENCES users(id),
    FOREIGN KEY(updated_by) REFERENCES users(id)
);
CREATE TABLE IF NOT EXISTS director_payroll_rule_history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    employee_id INTEGER NOT NULL,
    rule_json TEXT NOT NULL,
    revision TEXT NOT NULL,
    reason TEXT NOT NULL,
    changed_by INTEGER NOT NULL,
    changed_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS director_payroll_documents (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    request_id TEXT NOT NULL UNIQUE,
    kind TEXT NOT NULL DEFAULT 'Director',
    employee_id INTEGER NOT NULL,
    from_date TEXT NOT NULL,
    to_date TEXT NOT NULL,
    status TEXT NOT NULL,
    snapshot_json TEXT NOT NULL,
    accrued NUMERIC NOT NULL,
    payable NUMERIC NOT NULL,
    paid_amount NUMERIC NULL,
    cash_movement_id INTEGER NULL,
    cash_shift_id INTEGER NULL,
    adjustment_reason TEXT NULL,
    cancel_reason TEXT NULL,
    created_by INTEGER NOT NULL,
    created_at TEXT NOT NULL,
    paid_by INTEGER NULL,
    paid_at TEXT NULL,
    cancelled_by INTEGER NULL,
    cancelled_at TEXT NULL,
    FOREIGN KEY(employee_id) REFERENCES users(id),
    FOREIGN KEY(cash_movement_id) REFERENCES cash_movements(id),
    FOREIGN KEY(cash_shift_id) REFERENCES cash_shifts(id)
);
CREATE INDEX IF NOT EXISTS ix_director_payroll_documents_employee ON director_payroll_documents(employee_id, from_date, status);
CREATE UNIQUE INDEX IF NOT EXISTS ux_director_payroll_self_day ON director_payroll_documents(employee_id, from_date) WHERE kind='Self' AND status<>'Cancelled';";
                command.ExecuteNonQuery();
            }
        }

        public static string Json(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Serialize(value);
        }

        public static PayrollPreview ReadSnapshot(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new InvalidOperationException("Знімок розрахунку зарплатні порожній.");
            var preview = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Deserialize<PayrollPreview>(json);
            if (preview == null || preview.Input == null || preview.Rule == null || preview.Facts == null)
                throw new InvalidOperationException("Знімок розрахунку зарплатні пошкоджений.");
            if (preview.Rule.Tiers == null) preview.Rule.Tiers = new List<PayrollTier>();
            if (preview.Facts.Daily == null) preview.Facts.Daily = new List<PayrollDay>();
            return preview;
        }

        /// <summary>
        /// Applies the rule to the facts and the director's input. Manual time replaces the
        /// measured days, hours and shift starts. The minimum and the limit bound the calculated
        /// part; the manual bonus, deduction and advance are applied after them, and the payable
        /// never goes below zero.
        /// </summary>
        internal static PayrollPreview Calculate(string employee, PayrollRule rule, PayrollInput input, PayrollFacts facts)
        {
            if (rule == null || input == null || facts == null) throw new ArgumentNullException(rule == null ? nameof(rule) : input == null ? nameof(input) : nameof(facts));
            ValidateRule(rule);
            if (input.Range == null) throw new InvalidOperationException("Оберіть період.");
            if (input.Range.ToLocalExclusive <= input.Range.FromLocal) throw new InvalidOperationException("Кінець періоду має бути після початку.");
            if (new[] { input.Days, input.Hours, input.Shifts, input.Bonus, input.Deduction, input.Advance }.Any(x => x < 0))
                throw new InvalidOperationException("Значення не можуть бути від'ємними.");
            if ((input.ManualTime || input.Bonus != 0 || input.Deduction != 0 || input.Advance != 0) && string.IsNullOrWhiteSpace(input.Reason))
                throw new InvalidOperationException("Укажіть причину ручного уточнення.");

            var culture = CultureInfo.GetCultureInfo("uk-UA");
            var lines = new List<string>();
            decimal days = input.ManualTime ? input.Days : facts.Days;
            decimal hours = input.ManualTime ? input.Hours : facts.Hours;
            decimal shifts = input.ManualTime ? input.Shifts : facts.Shifts;

            decimal fixedPart;
            switch (rule.FixedMode ?? "None")
            {
                case "Period": fixedPart = rule.Rate; lines.Add("Ставка за період: " + rule.Rate.ToString("N2", culture)); break;
                case "MonthlyCalendar":
                    fixedPart = 0m;
                    for (var day = input.Range.FromLocal.Date; day < input.Range.ToLocalExclusive; day = day.AddDays(1))
                        fixedPart += rule.Rate / DateTime.DaysInMonth(day.Year, day.Month);
                    lines.Add("Місячна ставка " + rule.Rate.ToString("N2", culture) + " пропорційно календарним дням періоду");
                    break;
                case "Day": fixedPart = rule.Rate * days; lines.Add("Ставка " + rule.Rate.ToString("N2", culture) + " × днів " + days.ToString("0.##", culture)); break;
                case "Hour": fixedPart = rule.Rate * hours; lines.Add("Ставка " + rule.Rate.ToString("N2", culture) + " × годин " + hours.ToString("0.##", culture)); break;
                case "Shift": fixedPart = rule.Rate * shifts; lines.Add("Ставка " + rule.Rate.ToString("N2", culture) + " × початків змін " + shifts.ToString("0.##", culture)); break;
                default: fixedPart = 0m; break;
            }
            fixedPart = Money(fixedPart);

            decimal basis;
            switch (rule.CommissionBase ?? "None")
            {
                case "NetRevenue": basis = facts.Sales - (rule.DeductReturns ? facts.Returns : 0m); break;
                case "GrossProfit": basis = facts.GrossProfit; break;
                case "Paid": basis = facts.Paid; break;
                default: basis = 0m; break;
            }
            basis = Math.Max(0m, basis);
            decimal planBonus = rule.Target > 0m && basis >= rule.Target ? rule.TargetBonus : 0m;
            if (planBonus > 0m) lines.Add("Премія за план " + rule.Target.ToString("N2", culture) + ": " + planBonus.ToString("N2", culture));
            decimal commissionBase = rule.OnlyAboveTarget && rule.Target > 0m ? Math.Max(0m, basis - rule.Target) : basis;
            decimal commission = 0m;
            if (rule.CommissionBase != null && rule.CommissionBase != "None")
            {
                if (rule.Progressive && rule.Tiers.Count > 0)
                {
                    var tiers = rule.Tiers.OrderBy(x => x.From).ToList();
                    for (var i = 0; i < tiers.Count; i++)
                    {
                        var upper = i + 1 < tiers.Count ? tiers[i + 1].From : decimal.MaxValue;
                        if (commissionBase <= tiers[i].From) break;
                        commission += (Math.Min(commissionBase, upper) - tiers[i].From) * tiers[i].Percent / 100m;
                    }
                    lines.Add("Прогресивний відсоток від " + commissionBase.ToString("N2", culture));
                }
                else
                {
                    commission = commissionBase * rule.Percent / 100m;
                    if (rule.Percent != 0m) lines.Add(rule.Percent.ToString("0.##", culture) + " % від " + commissionBase.ToString("N2", culture));
                }
            }
            commission = Money(commission);

            decimal stepBonus = 0m;
            foreach (var day in facts.Daily)
            {
                day.StepBonus = rule.DailySteps && day.Worked ? Step(rule, day.Turnover) : 0m;
                stepBonus += day.StepBonus;
            }
            if (stepBonus > 0m) lines.Add("Щоденний бонус за оборот: " + stepBonus.ToString("N2", culture));

            decimal accrued = fixedPart + commission + planBonus + stepBonus;
            if (rule.Minimum > 0m && accrued < rule.Minimum) { accrued = rule.Minimum; lines.Add("Застосовано гарантований мінімум " + rule.Minimum.ToString("N2", culture)); }
            if (rule.Maximum > 0m && accrued > rule.Maximum) { accrued = rule.Maximum; lines.Add("Застосовано ліміт " + rule.Maximum.ToString("N2", culture)); }
            accrued = Money(accrued + input.Bonus);
            if (input.Bonus > 0m) lines.Add("Премія: " + input.Bonus.ToString("N2", culture));
            if (input.Deduction > 0m) lines.Add("Утримання: " + input.Deduction.ToString("N2", culture));
            if (input.Advance > 0m) lines.Add("Аванс: " + input.Advance.ToString("N2", culture));
            decimal payable = Math.Max(0m, Money(accrued - input.Deduction - input.Advance));
            if (input.ManualTime) lines.Add("Час уточнено вручну: " + input.Reason.Trim());
            if (facts.OpenShifts > 0) lines.Add("Відкритих змін: " + facts.OpenShifts + " (враховано до поточного моменту)");

            return new PayrollPreview
            {
                EmployeeId = input.EmployeeId, Employee = employee, Input = input, Rule = rule, Facts = facts,
                Fixed = fixedPart, Base = Money(basis), Commission = commission, PlanBonus = Money(planBonus), StepBonus = Money(stepBonus),
                Accrued = accrued, Payable = payable,
                Explanation = lines.Count == 0 ? "Умови не дають нарахування за цей період." : string.Join(". ", lines) + "."
            };
        }

        /// <summary>
        /// Daily step bonus: one step when the turnover reaches the threshold, and one more for
        /// each further full step. With threshold 5000, step 1000 and 50 per step: 5000 → 50,
        /// 6000 → 100, 7000 → 150; a zero step size gives only the first step.
        /// </summary>
        internal static decimal Step(PayrollRule rule, decimal turnover)
        {
            if (!rule.DailySteps || rule.StepAmount <= 0m || turnover < rule.StepThreshold || (rule.StepThreshold <= 0m && turnover <= 0m)) return 0m;
            var steps = 1m + (rule.StepSize > 0m ? decimal.Floor((turnover - rule.StepThreshold) / rule.StepSize) : 0m);
            return Money(steps * rule.StepAmount);
        }

        internal static void ValidateRule(PayrollRule rule)
        {
            if (!new[] { "None", "Period", "MonthlyCalendar", "Day", "Hour", "Shift" }.Contains(rule.FixedMode ?? "")) throw new InvalidOperationException("Оберіть тип ставки.");
            if (!new[] { "None", "NetRevenue", "GrossProfit", "Paid" }.Contains(rule.CommissionBase ?? "")) throw new InvalidOperationException("Оберіть базу відсотка.");
            if (!new[] { "Employee", "Store" }.Contains(rule.RevenueScope ?? "")) throw new InvalidOperationException("Оберіть джерело обороту.");
            if (rule.Tiers == null) rule.Tiers = new List<PayrollTier>();
            if (new[] { rule.Rate, rule.Percent, rule.Target, rule.TargetBonus, rule.Minimum, rule.Maximum, rule.StepThreshold, rule.StepSize, rule.StepAmount }.Any(x => x < 0m))
                throw new InvalidOperationException("Умови зарплатні не можуть містити від'ємних значень.");
            if (rule.Percent > 100m || rule.Tiers.Any(x => x.Percent < 0m || x.Percent > 100m || x.From < 0m)) throw new InvalidOperationException("Відсоток має бути від 0 до 100.");
            if (rule.Tiers.Select(x => x.From).Distinct().Count() != rule.Tiers.Count) throw new InvalidOperationException("Межі діапазонів не можуть повторюватися.");
            if (rule.Progressive && rule.Tiers.Count == 0) throw new InvalidOperationException("Додайте діапазони прогресивного відсотка.");
            if (rule.Maximum > 0m && rule.Minimum > rule.Maximum) throw new InvalidOperationException("Мінімум не може перевищувати ліміт.");
            if (rule.DailySteps && (rule.StepAmount <= 0m || rule.StepThreshold <= 0m)) throw new InvalidOperationException("Для щоденного бонусу вкажіть поріг і суму бонусу.");
        }

        private static decimal Money(decimal value) { return decimal.Round(value, 2, MidpointRounding.AwayFromZero); }
    }
}
