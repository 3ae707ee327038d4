/*
 * Computes and stores management pay for user profiles. Each profile's rule is saved as JSON with
 * a fresh random revision and also copied to a history table. PreviewIn loads the employee name,
 * the rule and the facts drawn from cash shifts and posted sales and returns, then Calculate turns
 * them into a fixed part, commission, bonuses, accrued and payable amounts and a text explanation.
 * Saving writes a document that holds the whole preview as a JSON snapshot and queues it for
 * accounting in the same transaction; cancelling and self payout also queue their document. Both
 * saving paths look up a document by the caller's operation Guid first and compare rule revisions,
 * so retries return the same document and outdated calculations are refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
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

        /// <summary>
        /// Uses CREATE ... IF NOT EXISTS throughout, so running it again once the tables exist
        /// changes nothing.
        /// </summary>
        public static void EnsureSchema(SqliteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                // director_payroll_rules holds one current rule per employee (the primary key),
                // while the history table keeps every saved revision. request_id UNIQUE is what
                // DocumentByRequest relies on for retries. The partial unique index allows at most
                // one non-cancelled Self document per employee and from_date, which backs the
                // daily check in RequireOwn.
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

        /// <summary>
        /// Serializes with a 4 MiB limit; ReadSnapshot reads with the same limit, so a snapshot
        /// written here can be read back.
        /// </summary>
        public static string Json(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Serialize(value);
        }

        /// <summary>
        /// Refuses empty text and snapshots that lack input, rule or facts. Missing Tiers and Daily
        /// lists are replaced by empty lists, so later code can enumerate them without null checks.
        /// </summary>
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
            // The argument name in the exception is chosen in order rule, input, facts, naming the
            // first one that is null.
            if (rule == null || input == null || facts == null) throw new ArgumentNullException(rule == null ? nameof(rule) : input == null ? nameof(input) : nameof(facts));
            // Besides refusing bad values, ValidateRule replaces null Tiers with an empty list,
            // which the progressive branch below relies on.
            ValidateRule(rule);
            if (input.Range == null) throw new InvalidOperationException("Оберіть період.");
            // The end of the range is exclusive, so a one-day period runs from midnight to the
            // next midnight.
            if (input.Range.ToLocalExclusive <= input.Range.FromLocal) throw new InvalidOperationException("Кінець періоду має бути після початку.");
            if (new[] { input.Days, input.Hours, input.Shifts, input.Bonus, input.Deduction, input.Advance }.Any(x => x < 0))
                throw new InvalidOperationException("Значення не можуть бути від'ємними.");
            // Any manual change (time override, bonus, deduction or advance) needs a reason; a
            // plain calculation does not.
            if ((input.ManualTime || input.Bonus != 0 || input.Deduction != 0 || input.Advance != 0) && string.IsNullOrWhiteSpace(input.Reason))
                throw new InvalidOperationException("Укажіть причину ручного уточнення.");

            // Amounts in the explanation use Ukrainian number formatting: N2 gives two decimals
            // with group separators, and 0.## drops trailing zeros.
            var culture = CultureInfo.GetCultureInfo("uk-UA");
            var lines = new List<string>();
            // With ManualTime all three measures come from the input, including any the director
            // left at zero; without it all three come from the facts.
            decimal days = input.ManualTime ? input.Days : facts.Days;
            decimal hours = input.ManualTime ? input.Hours : facts.Hours;
            decimal shifts = input.ManualTime ? input.Shifts : facts.Shifts;

            decimal fixedPart;
            // A null FixedMode counts as None. Unknown modes give zero here, though ValidateRule
            // has already refused them.
            switch (rule.FixedMode ?? "None")
            {
                case "Period": fixedPart = rule.Rate; lines.Add("Ставка за період: " + rule.Rate.ToString("N2", culture)); break;
                case "MonthlyCalendar":
                    fixedPart = 0m;
                    // Adds rate ÷ days-in-month for each calendar day of the period, so a period
                    // that crosses months uses each month's own length. Example: rate 3000 for
                    // April 1–10 gives 10 × 3000/30 = 1000, while a full 31-day month gives 31 ×
                    // 3000/31, which rounds to 3000.00.
                    for (var day = input.Range.FromLocal.Date; day < input.Range.ToLocalExclusive; day = day.AddDays(1))
                        fixedPart += rule.Rate / DateTime.DaysInMonth(day.Year, day.Month);
                    lines.Add("Місячна ставка " + rule.Rate.ToString("N2", culture) + " пропорційно календарним дням періоду");
                    break;
                case "Day": fixedPart = rule.Rate * days; lines.Add("Ставка " + rule.Rate.ToString("N2", culture) + " × днів " + days.ToString("0.##", culture)); break;
                case "Hour": fixedPart = rule.Rate * hours; lines.Add("Ставка " + rule.Rate.ToString("N2", culture) + " × годин " + hours.ToString("0.##", culture)); break;
                case "Shift": fixedPart = rule.Rate * shifts; lines.Add("Ставка " + rule.Rate.ToString("N2", culture) + " × початків змін " + shifts.ToString("0.##", culture)); break;
                default: fixedPart = 0m; break;
            }
            // Each part is rounded to cents on its own before the parts are summed.
            fixedPart = Money(fixedPart);

            decimal basis;
            switch (rule.CommissionBase ?? "None")
            {
                // NetRevenue subtracts returns only when DeductReturns is set. GrossProfit and
                // Paid already had returns applied by ReadFacts under the same flag. A negative
                // base is then raised to zero.
                case "NetRevenue": basis = facts.Sales - (rule.DeductReturns ? facts.Returns : 0m); break;
                case "GrossProfit": basis = facts.GrossProfit; break;
                case "Paid": basis = facts.Paid; break;
                default: basis = 0m; break;
            }
            basis = Math.Max(0m, basis);
            // The plan bonus needs a positive target reached by the full base, checked before
            // OnlyAboveTarget shrinks the base.
            decimal planBonus = rule.Target > 0m && basis >= rule.Target ? rule.TargetBonus : 0m;
            if (planBonus > 0m) lines.Add("Премія за план " + rule.Target.ToString("N2", culture) + ": " + planBonus.ToString("N2", culture));
            // Example: base 12000, target 10000 and OnlyAboveTarget give a commission base of
            // 2000. Without a target the full base is used.
            decimal commissionBase = rule.OnlyAboveTarget && rule.Target > 0m ? Math.Max(0m, basis - rule.Target) : basis;
            decimal commission = 0m;
            // No commission is paid without a base kind, even when a percent is set.
            if (rule.CommissionBase != null && rule.CommissionBase != "None")
            {
                if (rule.Progressive && rule.Tiers.Count > 0)
                {
                    var tiers = rule.Tiers.OrderBy(x => x.From).ToList();
                    for (var i = 0; i < tiers.Count; i++)
                    {
                        var upper = i + 1 < tiers.Count ? tiers[i + 1].From : decimal.MaxValue;
                        if (commissionBase <= tiers[i].From) break;
                        // Each tier's percent applies only to the slice of the base between its
                        // From and the next tier's From. Example: tiers 0 → 2 % and 10000 → 5 %
                        // with base 15000 give 10000 × 2 % + 5000 × 5 % = 200 + 250 = 450. Any
                        // part below the first From earns nothing, and the loop stops at the first
                        // tier the base does not exceed.
                        commission += (Math.Min(commissionBase, upper) - tiers[i].From) * tiers[i].Percent / 100m;
                    }
                    lines.Add("Прогресивний відсоток від " + commissionBase.ToString("N2", culture));
                }
                else
                {
                    // The flat percent applies to the whole commission base; the explanation line
                    // appears only for a non-zero percent.
                    commission = commissionBase * rule.Percent / 100m;
                    if (rule.Percent != 0m) lines.Add(rule.Percent.ToString("0.##", culture) + " % від " + commissionBase.ToString("N2", culture));
                }
            }
            commission = Money(commission);

            decimal stepBonus = 0m;
            foreach (var day in facts.Daily)
            {
                // Each day's StepBonus is written back into facts.Daily, so the saved snapshot
                // shows the bonus per day. Days not marked Worked get zero.
                day.StepBonus = rule.DailySteps && day.Worked ? Step(rule, day.Turnover) : 0m;
                stepBonus += day.StepBonus;
            }
            if (stepBonus > 0m) lines.Add("Щоденний бонус за оборот: " + stepBonus.ToString("N2", culture));

            decimal accrued = fixedPart + commission + planBonus + stepBonus;
            if (rule.Minimum > 0m && accrued < rule.Minimum) { accrued = rule.Minimum; lines.Add("Застосовано гарантований мінімум " + rule.Minimum.ToString("N2", culture)); }
            // The minimum and the limit apply only when positive, and only to the calculated sum.
            // Example: a calculated 800 with minimum 1000 and limit 1100 becomes 1000, and a
            // manual bonus of 200 then makes 1200, above the limit.
            if (rule.Maximum > 0m && accrued > rule.Maximum) { accrued = rule.Maximum; lines.Add("Застосовано ліміт " + rule.Maximum.ToString("N2", culture)); }
            accrued = Money(accrued + input.Bonus);
            if (input.Bonus > 0m) lines.Add("Премія: " + input.Bonus.ToString("N2", culture));
            if (input.Deduction > 0m) lines.Add("Утримання: " + input.Deduction.ToString("N2", culture));
            if (input.Advance > 0m) lines.Add("Аванс: " + input.Advance.ToString("N2", culture));
            // Deduction and advance reduce only the payable amount, never the accrued one.
            // Example: accrued 1200, deduction 300 and advance 1000 give −100, which is raised to
            // 0.
            decimal payable = Math.Max(0m, Money(accrued - input.Deduction - input.Advance));
            if (input.ManualTime) lines.Add("Час уточнено вручну: " + input.Reason.Trim());
            // Open shifts are counted by ReadFacts only up to the current moment, and this line
            // tells the reader so.
            if (facts.OpenShifts > 0) lines.Add("Відкритих змін: " + facts.OpenShifts + " (враховано до поточного моменту)");

            // The explanation joins its lines with ". " and ends with a period; with no lines at
            // all, a fixed message is used instead.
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
            // Returns zero when steps are off, the step amount is not positive, the turnover is
            // below the threshold, or the threshold is zero and there is no turnover.
            if (!rule.DailySteps || rule.StepAmount <= 0m || turnover < rule.StepThreshold || (rule.StepThreshold <= 0m && turnover <= 0m)) return 0m;
            // Floor counts only full steps. Example: threshold 5000, step 1000 and turnover 6999
            // give 1 + 1 = 2 steps.
            var steps = 1m + (rule.StepSize > 0m ? decimal.Floor((turnover - rule.StepThreshold) / rule.StepSize) : 0m);
            return Money(steps * rule.StepAmount);
        }

        internal static void ValidateRule(PayrollRule rule)
        {
            // Null modes are compared as "" and refused here, while Calculate itself treats a null
            // mode as None.
            if (!new[] { "None", "Period", "MonthlyCalendar", "Day", "Hour", "Shift" }.Contains(rule.FixedMode ?? "")) throw new InvalidOperationException("Оберіть тип ставки.");
            if (!new[] { "None", "NetRevenue", "GrossProfit", "Paid" }.Contains(rule.CommissionBase ?? "")) throw new InvalidOperationException("Оберіть базу відсотка.");
            if (!new[] { "Employee", "Store" }.Contains(rule.RevenueScope ?? "")) throw new InvalidOperationException("Оберіть джерело обороту.");
            if (rule.Tiers == null) rule.Tiers = new List<PayrollTier>();
            // All amounts must be non-negative. A Maximum of 0 means no limit, both in the check
            // below and in Calculate.
            if (new[] { rule.Rate, rule.Percent, rule.Target, rule.TargetBonus, rule.Minimum, rule.Maximum, rule.StepThreshold, rule.StepSize, rule.StepAmount }.Any(x => x < 0m))
                throw new InvalidOperationException("Умови зарплатні не можуть містити від'ємних значень.");
            if (rule.Percent > 100m || rule.Tiers.Any(x => x.Percent < 0m || x.Percent > 100m || x.From < 0m)) throw new InvalidOperationException("Відсоток має бути від 0 до 100.");
            // Two tiers with the same From are refused; Calculate sorts tiers by From and reads
            // each slice up to the next tier's From.
            if (rule.Tiers.Select(x => x.From).Distinct().Count() != rule.Tiers.Count) throw new InvalidOperationException("Межі діапазонів не можуть повторюватися.");
            if (rule.Progressive && rule.Tiers.Count == 0) throw new InvalidOperationException("Додайте діапазони прогресивного відсотка.");
            if (rule.Maximum > 0m && rule.Minimum > rule.Maximum) throw new InvalidOperationException("Мінімум не може перевищувати ліміт.");
            // Daily steps need a positive threshold and a positive amount. StepSize may be zero,
            // which pays only the first step.
            if (rule.DailySteps && (rule.StepAmount <= 0m || rule.StepThreshold <= 0m)) throw new InvalidOperationException("Для щоденного бонусу вкажіть поріг і суму бонусу.");
        }

        /// <summary>
        /// The app_meta key for the self-payout switch. Only the stored value "1" means on; any
        /// other value, or a missing row, means off.
        /// </summary>
        private const string SelfPaymentKey = "payroll_self_payment_enabled";

        /// <summary>Active profiles the director can set pay terms for.</summary>
        public List<User> Employees(User actor)
        {
            // Checks director access, then returns every active user from the user repository.
            OutPOSt.Infrastructure.DirectorAccess.Demand(actor);
            return new UserRepository().GetAll().Where(x => x.IsActive).ToList();
        }

        /// <summary>The saved rule of the profile, or empty default terms (no Revision) when none is saved.</summary>
        public PayrollRule GetRule(User actor, long employeeId)
        {
            OutPOSt.Infrastructure.DirectorAccess.Demand(actor);
            using (var connection = Database.OpenConnection())
            {
                RequireEmployee(connection, null, employeeId);
                // The default rule has no Revision. It lets the editor start from empty terms, but
                // PreviewIn and RequireOwn still treat a profile as unconfigured until a rule is
                // saved.
                return ReadRule(connection, null, employeeId) ?? new PayrollRule { EmployeeId = employeeId };
            }
        }

        /// <summary>
        /// Saves new terms with a reason; the previous terms stay in the history and documents
        /// already saved keep the terms of their snapshot.
        /// </summary>
        public void SaveRule(User actor, PayrollRule rule, string reason)
        {
            if (rule == null) throw new ArgumentNullException(nameof(rule));
            reason = (reason ?? "").Trim();
            if (reason.Length == 0) throw new InvalidOperationException("Укажіть причину зміни умов.");
            if (reason.Length > 500) throw new InvalidOperationException("Причина задовга (до 500 символів).");
            ValidateRule(rule);
            // Tiers are stored sorted by From, so saved JSON and history show them in bound order.
            rule.Tiers = rule.Tiers.OrderBy(x => x.From).ToList();
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                OutPOSt.Infrastructure.DirectorAccess.Demand(connection, tx, actor);
                RequireEmployee(connection, tx, rule.EmployeeId);
                // Every save gets a new random revision, even when the terms are unchanged. Any
                // earlier calculation then stops matching, and SavePreview and WithdrawOwn refuse
                // it.
                rule.Revision = Guid.NewGuid().ToString("N");
                var json = Json(rule);
                var now = DateTime.UtcNow.ToString("o");
                // The current-rule upsert and the history insert run in one command inside the
                // transaction, so both rows commit together or neither does.
                Execute(connection, tx, @"INSERT INTO director_payroll_rules(employee_id,rule_json,revision,reason,updated_by,updated_at) VALUES(@e,@json,@rev,@reason,@user,@now)
ON CONFLICT(employee_id) DO UPDATE SET rule_json=excluded.rule_json,revision=excluded.revision,reason=excluded.reason,updated_by=excluded.updated_by,updated_at=excluded.updated_at;
INSERT INTO director_payroll_rule_history(employee_id,rule_json,revision,reason,changed_by,changed_at) VALUES(@e,@json,@rev,@reason,@user,@now);",
                    "@e", rule.EmployeeId, "@json", json, "@rev", rule.Revision, "@reason", reason, "@user", actor.Id, "@now", now);
                tx.Commit();
            }
        }

        /// <summary>Calculates the pay of a profile for the director; nothing is saved.</summary>
        public PayrollPreview Preview(User actor, PayrollInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (input.Range == null) throw new InvalidOperationException("Оберіть період.");
            // The period is limited to 366 days before access is checked or any database work is
            // done.
            if ((input.Range.ToLocalExclusive - input.Range.FromLocal).TotalDays > 366) throw new InvalidOperationException("Період розрахунку — до 366 днів.");
            OutPOSt.Infrastructure.DirectorAccess.Demand(actor);
            using (var connection = Database.OpenConnection())
                return PreviewIn(connection, null, input);
        }

        /// <summary>
        /// Saves the calculation as a document. The operation id makes a retry return the
        /// document already saved; terms changed since the calculation are refused.
        /// </summary>
        public long SavePreview(User actor, PayrollPreview preview, Guid operation)
        {
            if (preview == null || preview.Input == null || preview.Rule == null || preview.Facts == null) throw new InvalidOperationException("Спершу розрахуйте зарплатню.");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                OutPOSt.Infrastructure.DirectorAccess.Demand(connection, tx, actor);
                var existing = DocumentByRequest(connection, tx, operation);
                // A retry with the same operation id returns the existing document and writes
                // nothing new, even if the preview passed this time differs.
                if (existing.HasValue) { tx.Commit(); return existing.Value; }
                var current = ReadRule(connection, tx, preview.Input.EmployeeId);
                // The preview's rule revision must equal the current saved one. A rule saved after
                // the calculation, or a missing rule, is refused.
                if (current == null || current.Revision != preview.Rule.Revision) throw new InvalidOperationException("Умови зарплатні змінено після розрахунку. Розрахуйте повторно.");
                var now = DateTime.UtcNow.ToString("o");
                // The document stores the preview exactly as the caller passed it; only the
                // revision is compared, and nothing is recalculated here.
                var id = InsertDocument(connection, tx, operation, "Director", preview, "Saved", actor.Id, now);
                OutPOSt.Infrastructure.Accounting.AccountingOutboxWriter.EnqueuePayrollSnapshot(connection, tx, id);
                // The hook runs after every write and before Commit; an exception from it ends the
                // using block without Commit, so the transaction is disposed uncommitted.
                TestBeforeCommit?.Invoke();
                tx.Commit();
                return id;
            }
        }

        /// <summary>Cancels a saved (unpaid) document with a reason; its history stays.</summary>
        public void Cancel(User actor, long documentId, string reason)
        {
            reason = (reason ?? "").Trim();
            if (reason.Length == 0) throw new InvalidOperationException("Укажіть причину скасування.");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                OutPOSt.Infrastructure.DirectorAccess.Demand(connection, tx, actor);
                // Only documents in status Saved change. Paid and already cancelled documents
                // update zero rows and throw, and Self documents are inserted as Paid, so they
                // cannot be cancelled here.
                if (Execute(connection, tx, "UPDATE director_payroll_documents SET status='Cancelled',cancel_reason=@reason,cancelled_by=@user,cancelled_at=@now WHERE id=@id AND status='Saved';",
                    "@reason", reason, "@user", actor.Id, "@now", DateTime.UtcNow.ToString("o"), "@id", documentId) != 1)
                    throw new InvalidOperationException("Скасувати можна лише збережений, ще не виплачений розрахунок.");
                // The cancelled state is queued for accounting in the same transaction as the
                // status change.
                OutPOSt.Infrastructure.Accounting.AccountingOutboxWriter.EnqueuePayrollSnapshot(connection, tx, documentId);
                TestBeforeCommit?.Invoke();
                tx.Commit();
            }
        }

        public List<PayrollDocument> Documents(User actor)
        {
            OutPOSt.Infrastructure.DirectorAccess.Demand(actor);
            var result = new List<PayrollDocument>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Money columns are cast to text and parsed with the invariant culture through Dec
                // rather than read as floating point. Only the newest 500 documents are returned.
                command.CommandText = @"SELECT d.id,d.employee_id,COALESCE(u.display_name,''),d.from_date,d.to_date,d.status,CAST(d.accrued AS TEXT),CAST(d.payable AS TEXT),CAST(d.paid_amount AS TEXT),d.created_at,d.paid_at,d.cancelled_at,d.cancel_reason
FROM director_payroll_documents d LEFT JOIN users u ON u.id=d.employee_id ORDER BY d.id DESC LIMIT 500;";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new PayrollDocument
                        {
                            Id = reader.GetInt64(0), EmployeeId = reader.GetInt64(1), Employee = reader.GetString(2), PeriodFrom = reader.GetString(3), PeriodToExclusive = reader.GetString(4),
                            Status = reader.GetString(5), Accrued = Dec(reader.GetString(6)), Payable = Dec(reader.GetString(7)), PaidAmount = reader.IsDBNull(8) ? (decimal?)null : Dec(reader.GetString(8)),
                            CreatedAt = reader.GetString(9), PaidAt = reader.IsDBNull(10) ? null : reader.GetString(10), CancelledAt = reader.IsDBNull(11) ? null : reader.GetString(11), CancelReason = reader.IsDBNull(12) ? null : reader.GetString(12)
                        });
            }
            return result;
        }

        public bool SelfPaymentEnabled(User actor)
        {
            OutPOSt.Infrastructure.DirectorAccess.Demand(actor);
            using (var connection = Database.OpenConnection()) return SelfPaymentOn(connection, null);
        }

        public void SetSelfPaymentEnabled(User actor, bool enabled)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                OutPOSt.Infrastructure.DirectorAccess.Demand(connection, tx, actor);
                // Stores the switch as "1" or "0"; SelfPaymentOn accepts only "1".
                Execute(connection, tx, "INSERT INTO app_meta(key,value) VALUES(@k,@v) ON CONFLICT(key) DO UPDATE SET value=excluded.value;", "@k", SelfPaymentKey, "@v", enabled ? "1" : "0");
                tx.Commit();
            }
        }

        /// <summary>Whether the cashier may take today's own pay from this register now; never throws.</summary>
        public bool CanWithdrawOwn(User actor, long register)
        {
            try
            {
                // Runs all the RequireOwn checks without a transaction. Only these three exception
                // types become false; any other exception still propagates.
                using (var connection = Database.OpenConnection()) { RequireOwn(connection, null, actor, register); return true; }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is UnauthorizedAccessException || ex is SqliteException) { return false; }
        }

        /// <summary>Today's calculation of the cashier's own pay.</summary>
        public PayrollPreview PreviewOwn(User actor, long register)
        {
            using (var connection = Database.OpenConnection())
            {
                // Same checks as a payout, then a calculation for today's local day built by
                // OwnInput.
                RequireOwn(connection, null, actor, register);
                return PreviewIn(connection, null, OwnInput(actor));
            }
        }

        /// <summary>
        /// Takes today's own pay from the register: the calculation is repeated inside the
        /// transaction and must still match the one shown; the document, the cash withdrawal and
        /// the accounting snapshot are written together. A retry with the same operation id
        /// returns the document already saved.
        /// </summary>
        public long WithdrawOwn(User actor, long register, PayrollPreview preview, decimal amount, string reason, Guid operation)
        {
            if (preview == null) throw new InvalidOperationException("Оновіть розрахунок перед виплатою.");
            reason = (reason ?? "").Trim();
            // The amount is rounded to cents before the zero check, so 0.004 becomes 0.00 and is
            // refused.
            amount = Money(amount);
            if (amount <= 0m) throw new InvalidOperationException("Сума виплати має бути більшою за нуль.");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                var existing = DocumentByRequest(connection, tx, operation);
                // The retry lookup comes before RequireOwn, so repeating a payout that already
                // succeeded returns its id instead of failing the "already paid today" check.
                if (existing.HasValue) { tx.Commit(); return existing.Value; }
                var shift = RequireOwn(connection, tx, actor, register);
                // The calculation is repeated inside the transaction. A sale, return or rule
                // change since the preview alters payable or revision, and the payout is refused.
                var current = PreviewIn(connection, tx, OwnInput(actor));
                if (current.Payable != preview.Payable || current.Rule.Revision != preview.Rule.Revision) throw new InvalidOperationException("Розрахунок змінився. Оновіть розрахунок перед виплатою.");
                // Any amount other than the recalculated payable needs a reason.
                if (amount != current.Payable && reason.Length == 0) throw new InvalidOperationException("Укажіть обов'язкову причину зміни суми.");
                var expected = CashRepository.ExpectedForShift(connection, tx, shift);
                // A shortfall below half a cent is tolerated: expected 99.996 still lets 100.00
                // through, since 99.996 + 0.004 is not less than 100.
                if (expected + 0.004m < amount) throw new InvalidOperationException("У касі недостатньо готівки. Очікується: " + expected.ToString("N2") + OutPOSt.Infrastructure.LocalizationService.T(" грн."));
                var now = DateTime.UtcNow.ToString("o");
                // The document stores the recalculated preview, not the one passed in, and is
                // created directly with status Paid.
                var id = InsertDocument(connection, tx, operation, "Self", current, "Paid", actor.Id, now);
                // The cash-out movement carries the negative amount and points back to the
                // document, and the document then records the movement, the shift and the amount
                // paid.
                var movement = CashRepository.InsertMovement(connection, tx, shift, register, "CashOut", -amount, "PayrollDocument", id, "Зарплатня: " + current.Employee, actor.Id, now);
                // The adjustment reason is kept only when the amount differs from the payable;
                // otherwise null is stored.
                Execute(connection, tx, "UPDATE director_payroll_documents SET paid_amount=@amount,cash_movement_id=@movement,cash_shift_id=@shift,adjustment_reason=@reason,paid_by=@user,paid_at=@now WHERE id=@id;",
                    "@amount", amount.ToString(CultureInfo.InvariantCulture), "@movement", movement, "@shift", shift, "@reason", amount == current.Payable ? null : reason, "@user", actor.Id, "@now", now, "@id", id);
                OutPOSt.Infrastructure.Accounting.AccountingOutboxWriter.EnqueuePayrollSnapshot(connection, tx, id);
                TestBeforeCommit?.Invoke();
                tx.Commit();
                return id;
            }
        }

        /// <summary>
        /// The period is today, from local midnight to the next midnight, evaluated as of the
        /// current local time.
        /// </summary>
        private static PayrollInput OwnInput(User actor)
        {
            return new PayrollInput { EmployeeId = actor.Id, Range = new AnalyticsQuery { Period = "Custom", FromLocal = DateTime.Today, ToLocalExclusive = DateTime.Today.AddDays(1), AsOfLocal = DateTime.Now } };
        }

        /// <summary>
        /// The conditions of a self payout: the setting is on, the director module is on, the
        /// profile may withdraw cash, has saved terms, has its own open shift on this register
        /// and has not been paid for today. Returns the open shift.
        /// </summary>
        private static long RequireOwn(SqliteConnection connection, SqliteTransaction tx, User actor, long register)
        {
            // Checks run in this order and the first failing one throws: profile, switch, module,
            // cash permission, saved rule, open shift, then today's payout.
            if (actor == null || actor.Id <= 0) throw new UnauthorizedAccessException("Увійдіть у свій профіль.");
            if (!SelfPaymentOn(connection, tx)) throw new InvalidOperationException("Самостійна виплата зарплатні вимкнена директором.");
            if (!OutPOSt.Infrastructure.ModuleRuntime.IsEnabled("director-network")) throw new InvalidOperationException("Увімкніть модуль «Кабінет директора та мережа».");
            if (!OutPOSt.Security.PermissionService.Has(actor, "cash.movement")) throw new UnauthorizedAccessException("Немає права на вилучення готівки.");
            if (ReadRule(connection, tx, actor.Id) == null) throw new InvalidOperationException("Для вашого профілю не налаштовані умови зарплатні.");
            long shift;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Picks the most recent open shift opened by this user on this register; shifts
                // opened by others do not count.
                command.CommandText = "SELECT id FROM cash_shifts WHERE cash_register_id=@register AND status='Open' AND opened_by=@user ORDER BY id DESC LIMIT 1;";
                command.Parameters.AddWithValue("@register", register);
                command.Parameters.AddWithValue("@user", actor.Id);
                var value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value) throw new InvalidOperationException("Потрібна власна відкрита касова зміна на цій касі.");
                shift = Convert.ToInt64(value);
            }
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COUNT(*) FROM director_payroll_documents WHERE employee_id=@user AND kind='Self' AND from_date=@day AND status<>'Cancelled';";
                command.Parameters.AddWithValue("@user", actor.Id);
                // The day is formatted like the from_date that InsertDocument writes, so today's
                // Self document is found. Cancelled documents are ignored, which matches the
                // partial unique index.
                command.Parameters.AddWithValue("@day", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                if (Convert.ToInt64(command.ExecuteScalar()) > 0) throw new InvalidOperationException("Зарплатню за сьогодні вже виплачено.");
            }
            return shift;
        }

        private static bool SelfPaymentOn(SqliteConnection connection, SqliteTransaction tx)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT value FROM app_meta WHERE key=@k;";
                command.Parameters.AddWithValue("@k", SelfPaymentKey);
                // Convert.ToString of null gives "", so a missing row reads as off.
                return Convert.ToString(command.ExecuteScalar()) == "1";
            }
        }

        private static PayrollPreview PreviewIn(SqliteConnection connection, SqliteTransaction tx, PayrollInput input)
        {
            // Throws for an unknown employee or a missing rule before any facts are read.
            var employee = RequireEmployee(connection, tx, input.EmployeeId);
            var rule = ReadRule(connection, tx, input.EmployeeId) ?? throw new InvalidOperationException("Спершу налаштуйте умови зарплатні працівника.");
            var facts = ReadFacts(connection, tx, rule, input.EmployeeId, input.Range);
            return Calculate(employee, rule, input, facts);
        }

        private static string RequireEmployee(SqliteConnection connection, SqliteTransaction tx, long employeeId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT display_name FROM users WHERE id=@id;";
                command.Parameters.AddWithValue("@id", employeeId);
                // A missing user throws; so does a null display name, because DBNull is not a
                // string.
                return command.ExecuteScalar() as string ?? throw new InvalidOperationException("Працівника не знайдено.");
            }
        }

        private static PayrollRule ReadRule(SqliteConnection connection, SqliteTransaction tx, long employeeId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT rule_json,revision FROM director_payroll_rules WHERE employee_id=@id;";
                command.Parameters.AddWithValue("@id", employeeId);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    var rule = new JavaScriptSerializer().Deserialize<PayrollRule>(reader.GetString(0));
                    // EmployeeId and Revision are taken from the table columns, overriding
                    // whatever the JSON holds.
                    rule.EmployeeId = employeeId; rule.Revision = reader.GetString(1);
                    if (rule.Tiers == null) rule.Tiers = new List<PayrollTier>();
                    return rule;
                }
            }
        }

        /// <summary>
        /// Shift time of the profile inside the period (overlapping shifts on several registers
        /// counted once, an open shift up to now) and the turnover of the rule's scope per local
        /// day.
        /// </summary>
        internal static PayrollFacts ReadFacts(SqliteConnection connection, SqliteTransaction tx, PayrollRule rule, long employeeId, AnalyticsQuery range)
        {
            var from = range.FromLocal;
            var to = range.ToLocalExclusive;
            var now = DateTime.Now;
            // Open shifts and ongoing intervals are counted only up to now when the period has not
            // ended yet.
            var end = to < now ? to : now;
            var facts = new PayrollFacts();
            var intervals = new List<Tuple<DateTime, DateTime>>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Selects the profile's shifts that overlap the period. julianday compares the
                // stored texts as times rather than as strings.
                command.CommandText = "SELECT opened_at,closed_at FROM cash_shifts WHERE opened_by=@user AND julianday(opened_at)<julianday(@to) AND (closed_at IS NULL OR julianday(closed_at)>julianday(@from));";
                command.Parameters.AddWithValue("@user", employeeId);
                command.Parameters.AddWithValue("@from", from.ToUniversalTime().ToString("o"));
                command.Parameters.AddWithValue("@to", to.ToUniversalTime().ToString("o"));
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var opened = Local(reader.GetString(0));
                        var closed = reader.IsDBNull(1) ? (DateTime?)null : Local(reader.GetString(1));
                        // Shifts counts only shift starts inside the period, while OpenShifts
                        // counts every open shift that overlaps it.
                        if (opened >= from && opened < to) facts.Shifts++;
                        if (!closed.HasValue) facts.OpenShifts++;
                        var a = opened < from ? from : opened;
                        var b = closed ?? now; if (b > end) b = end;
                        // Each interval is clipped to the period and to now; empty or reversed
                        // intervals are dropped.
                        if (b > a) intervals.Add(Tuple.Create(a, b));
                    }
            }
            var worked = new HashSet<DateTime>();
            double hours = 0;
            DateTime? start = null, stop = null;
            foreach (var interval in intervals.OrderBy(x => x.Item1).Concat(new[] { Tuple.Create(DateTime.MaxValue, DateTime.MaxValue) }))
            {
                // Sorted intervals that touch or overlap are merged, so time on two registers at
                // once counts once. Example: 9–13 and 12–18 become 9–18, which is 9 hours, not 10.
                // The MaxValue sentinel flushes the last merged interval.
                if (start.HasValue && interval.Item1 <= stop.Value) { if (interval.Item2 > stop.Value) stop = interval.Item2; continue; }
                if (start.HasValue)
                {
                    hours += (stop.Value - start.Value).TotalHours;
                    // Every local date the merged interval touches counts as a worked day; an
                    // interval ending exactly at midnight does not add the next day.
                    for (var day = start.Value.Date; day < stop.Value; day = day.AddDays(1)) worked.Add(day);
                }
                start = interval.Item1; stop = interval.Item2;
            }
            facts.Hours = decimal.Round((decimal)hours, 2, MidpointRounding.AwayFromZero);
            facts.Days = worked.Count;

            // Any scope other than Store counts only the profile's own documents.
            var personal = rule.RevenueScope != "Store";
            var days = new SortedDictionary<DateTime, PayrollDay>();
            // Creates the day entry on first use, keyed by local date, so several documents on one
            // date add into one entry.
            PayrollDay Day(DateTime at) { var key = at.Date; if (!days.TryGetValue(key, out var day)) days[key] = day = new PayrollDay { Date = key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }; return day; }
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Sales and returns come in one union, with 0 or 1 marking the kind. Profit is the
                // sum of line_total − quantity × unit_cost, and paid excludes Debt payments.
                // @all=1 drops the user filter for Store scope.
                command.CommandText = @"
SELECT 0,s.created_at,CAST(s.total_amount AS TEXT),
 CAST(COALESCE((SELECT SUM(CAST(i.line_total AS REAL)-CAST(i.quantity AS REAL)*CAST(i.unit_cost AS REAL)) FROM sale_items i WHERE i.sale_id=s.id),0) AS TEXT),
 CAST(COALESCE((SELECT SUM(CAST(p.amount AS REAL)) FROM payments p WHERE p.sale_id=s.id AND p.payment_type<>'Debt'),0) AS TEXT)
FROM sales s WHERE s.status='Posted' AND julianday(s.created_at)>=julianday(@from) AND julianday(s.created_at)<julianday(@to) AND (@all=1 OR s.created_by=@user)
UNION ALL
SELECT 1,r.created_at,CAST(r.total_amount AS TEXT),
 CAST(COALESCE((SELECT SUM(CAST(i.line_total AS REAL)-CAST(i.quantity AS REAL)*CAST(i.unit_cost AS REAL)) FROM sale_return_items i WHERE i.return_id=r.id),0) AS TEXT),
 CAST(COALESCE((SELECT SUM(CAST(p.amount AS REAL)) FROM sale_return_payments p WHERE p.return_id=r.id AND p.payment_type<>'Debt'),0) AS TEXT)
FROM sale_returns r WHERE r.status='Posted' AND julianday(r.created_at)>=julianday(@from) AND julianday(r.created_at)<julianday(@to) AND (@all=1 OR r.created_by=@user);";
                command.Parameters.AddWithValue("@from", from.ToUniversalTime().ToString("o"));
                command.Parameters.AddWithValue("@to", to.ToUniversalTime().ToString("o"));
                command.Parameters.AddWithValue("@all", personal ? 0 : 1);
                command.Parameters.AddWithValue("@user", employeeId);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var isReturn = reader.GetInt64(0) == 1;
                        var day = Day(Local(reader.GetString(1)));
                        // The total stays unrounded, while profit and paid are rounded to cents
                        // per document.
                        decimal total = Dec(reader.GetString(2)), profit = Money(Dec(reader.GetString(3))), paid = Money(Dec(reader.GetString(4)));
                        if (isReturn)
                        {
                            day.Returns += total; facts.Returns += total;
                            // Returns always add to Returns, but reduce profit and paid only with
                            // DeductReturns. Sales themselves are reduced later, in Calculate and
                            // in the Turnover below.
                            if (rule.DeductReturns) { facts.GrossProfit -= profit; facts.Paid -= paid; }
                        }
                        else { day.Sales += total; facts.Sales += total; facts.GrossProfit += profit; facts.Paid += paid; }
                    }
            }
            // Worked days with no sales still get an entry, with zero turnover.
            foreach (var date in worked) Day(date);
            foreach (var pair in days)
            {
                pair.Value.Turnover = pair.Value.Sales - (rule.DeductReturns ? pair.Value.Returns : 0m);
                // With personal scope every day that has an entry counts as worked. With Store
                // scope only days with shift time count, so store turnover pays a step bonus only
                // on days the profile worked.
                pair.Value.Worked = personal || worked.Contains(pair.Key);
            }
            facts.Daily = days.Values.ToList();
            return facts;
        }

        /// <summary>
        /// Dates are stored as local yyyy-MM-dd, with to_date exclusive, and money as invariant
        /// text. A second insert with the same request id breaks the UNIQUE constraint.
        /// </summary>
        private static long InsertDocument(SqliteConnection connection, SqliteTransaction tx, Guid operation, string kind, PayrollPreview preview, string status, long user, string now)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"INSERT INTO director_payroll_documents(request_id,kind,employee_id,from_date,to_date,status,snapshot_json,accrued,payable,created_by,created_at)
VALUES(@request,@kind,@employee,@from,@to,@status,@json,@accrued,@payable,@user,@now); SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@request", operation.ToString("D"));
                command.Parameters.AddWithValue("@kind", kind);
                command.Parameters.AddWithValue("@employee", preview.Input.EmployeeId);
                command.Parameters.AddWithValue("@from", preview.Input.Range.FromLocal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@to", preview.Input.Range.ToLocalExclusive.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@status", status);
                command.Parameters.AddWithValue("@json", Json(preview));
                command.Parameters.AddWithValue("@accrued", preview.Accrued.ToString(CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@payable", preview.Payable.ToString(CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@user", user);
                command.Parameters.AddWithValue("@now", now);
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns the document already saved under this operation id, or null when there is none.
        /// </summary>
        private static long? DocumentByRequest(SqliteConnection connection, SqliteTransaction tx, Guid operation)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT id FROM director_payroll_documents WHERE request_id=@request;";
                command.Parameters.AddWithValue("@request", operation.ToString("D"));
                var value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value);
            }
        }

        /// <summary>
        /// Parameters are passed as alternating name and value; a null value becomes DBNull. The
        /// result is the affected row count.
        /// </summary>
        private static int Execute(SqliteConnection connection, SqliteTransaction tx, string sql, params object[] pairs)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = sql;
                for (var i = 0; i < pairs.Length; i += 2) command.Parameters.AddWithValue((string)pairs[i], pairs[i + 1] ?? DBNull.Value);
                return command.ExecuteNonQuery();
            }
        }

        private static DateTime Local(string stored)
        {
            // Stored times without an offset are read as UTC and then converted to local time.
            return DateTime.Parse(stored, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime();
        }

        private static decimal Dec(string value)
        {
            // Float style accepts the exponent form that CAST of a REAL to TEXT can produce.
            return decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds half away from zero: 2.345 → 2.35 and −2.345 → −2.35.
        /// </summary>
        private static decimal Money(decimal value) { return decimal.Round(value, 2, MidpointRounding.AwayFromZero); }
    }
}
