/*
 * Builds the director-only payroll dialogs in WPF: shared control helpers, a rule editor and a
 * calculation window. The rule editor edits a separate copy of the rule, made by a JSON round
 * trip. On save it reads every control back into that copy and hands it to the repository together
 * with a reason. The calculation window gathers an employee, an inclusive date range and manual
 * adjustments, asks the repository for a preview and shows it. Only after a successful calculation
 * can the preview be fixed. Changing any input clears the preview and disables saving, so a saved
 * preview comes from the current inputs.
 */
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace OutPOSt.Views
{
    /// <summary>
    /// Static builders shared by the rule editor and the calculation window, so both dialogs get
    /// the same sizing, styling and confirmation behaviour.
    /// </summary>
    internal static class PayrollUi
    {
        /// <summary>
        /// Pairs keys[i] with captions[i], so captions must be at least as long as keys; ToList
        /// builds the rows here, so a short captions array throws immediately. If value matches no
        /// key, nothing is selected and Key later returns null.
        /// </summary>
        public static ComboBox Choice(string[] keys, string[] captions, string value)
        {
            return new ComboBox { MinHeight = 28, FontSize = 12, DisplayMemberPath = "Caption", SelectedValuePath = "Key", ItemsSource = keys.Select((k, i) => new ChoiceRow { Key = k, Caption = captions[i] }).ToList(), SelectedValue = value };
        }
        /// <summary>
        /// Reads the Key of the selected ChoiceRow through SelectedValuePath, or null when nothing
        /// is selected.
        /// </summary>
        public static string Key(ComboBox c) { return c.SelectedValue as string; }
        public static CheckBox Check(string title, bool value) { return new CheckBox { Content = title, IsChecked = value, Margin = new Thickness(0, 3, 0, 5) }; }
        /// <summary>
        /// The default size is 700 by 660, and the minimums keep the dialog usable when it is
        /// shrunk; the content is wrapped in a modern surface only while the modern interface is
        /// active.
        /// </summary>
        public static void Dialog(Window w, string title, FrameworkElement content, double width = 700, double height = 660)
        {
            w.Title = title; w.Width = width; w.Height = height; w.MinWidth = 420; w.MinHeight = 320; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; w.ShowInTaskbar = false;
            w.Content = AppearanceSettingsService.IsModernInterfaceActive ? ModernWorkspaceUi.Surface(content) : content;
            ReplenishmentUi.FitDialog(w);
        }
        /// <summary>
        /// The default button is No, so pressing Enter without choosing does not confirm.
        /// </summary>
        public static bool Confirm(Window w, string text) { return MessageBox.Show(w, text, "Зарплатня", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes; }
        /// <summary>
        /// Renders a preview as a title, the period, four amount cards and explanation lines; the
        /// labels and values arrays are parallel and must keep the same order.
        /// </summary>
        public static FrameworkElement Summary(PayrollPreview p)
        {
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
            stack.Children.Add(ModernWorkspaceUi.Text(p.Employee, 18, true));
            // The range end is exclusive, so one day is subtracted for display: FromLocal 01.03
            // and ToLocalExclusive 01.04 show as "01.03 — 31.03".
            stack.Children.Add(ModernWorkspaceUi.Text(p.Input.Range.FromLocal.ToString("dd.MM.yyyy") + " — " + p.Input.Range.ToLocalExclusive.AddDays(-1).ToString("dd.MM.yyyy"), 12, false, "MutedBrush"));
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(0, 8, 0, 8) };
            var labels = new[] { "До виплати", "Ставка", "Відсоток", "Щоденний бонус" }; var values = new[] { p.Payable, p.Fixed, p.Commission, p.StepBonus };
            for (var i = 0; i < labels.Length; i++) { var b = ModernWorkspaceUi.Surface(new StackPanel { Children = { ModernWorkspaceUi.Text(labels[i], 11, false, "MutedBrush"), ModernWorkspaceUi.Text(values[i].ToString("N2") + OutPOSt.Infrastructure.LocalizationService.T(" грн"), 18, true) } }, 8); b.Margin = new Thickness(0, 0, 4, 0); grid.Children.Add(b); }
            stack.Children.Add(grid);
            // Only the exact value "Store" is shown as store turnover; any other scope, including
            // null, is described as personal sales.
            stack.Children.Add(ModernWorkspaceUi.Text((p.Rule.RevenueScope == "Store" ? "Оборот усього магазину" : "Особисті продажі профілю") + " · продажі " + p.Facts.Sales.ToString("N2") + " · повернення " + p.Facts.Returns.ToString("N2") + OutPOSt.Infrastructure.LocalizationService.T(" грн"), 12, true));
            stack.Children.Add(ModernWorkspaceUi.Text(p.Explanation, 12));
            return stack;
        }
        /// <summary>
        /// Row type for Choice; its property names must match the "Caption" and "Key" paths set on
        /// the ComboBox.
        /// </summary>
        private sealed class ChoiceRow { public string Key { get; set; } public string Caption { get; set; } }
    }

    /// <summary>
    /// Dialog that edits one profile's payroll rule and saves it with a mandatory reason; it
    /// returns DialogResult true only after a successful save.
    /// </summary>
    public sealed class PayrollRuleWindow : Window
    {
        /// <summary>
        /// _rule is a new object deserialized from the rule's JSON, so edits made in Save do not
        /// reach the caller's instance.
        /// </summary>
        private readonly User _actor; private readonly PayrollRule _rule;
        private readonly ComboBox _mode, _basis, _scope;
        private readonly CheckBox _returns, _progressive, _above, _steps;
        /// <summary>
        /// Numeric inputs are keyed by the rule property they fill, such as "Rate" or "StepSize";
        /// Preset and N look them up by these keys.
        /// </summary>
        private readonly Dictionary<string, TextBox> _numbers = new Dictionary<string, TextBox>();
        private readonly TextBox _tiers = ReplenishmentUi.Input(""), _reason = ReplenishmentUi.Input("");
        /// <summary>
        /// Access is demanded before anything else, so the window cannot be built for an actor that
        /// DirectorAccess rejects.
        /// </summary>
        public PayrollRuleWindow(User actor, PayrollRule rule)
        { OutPOSt.Infrastructure.DirectorAccess.Demand(actor); _actor = actor; _rule = new JavaScriptSerializer().Deserialize<PayrollRule>(PayrollRepository.Json(rule));
            var body = new StackPanel { Margin = new Thickness(12) }; body.Children.Add(ModernWorkspaceUi.Text("Умови зарплатні профілю", 18, true)); body.Children.Add(ReplenishmentUi.Button(LocalizationService.T("Шаблон магазину: 500 грн + 50 за тисячу від 5 000"), Preset));
            // Controls are initialised from the passed rule, which holds the same values as the
            // _rule copy at this point.
            _mode = PayrollUi.Choice(new[] { "None", "Period", "MonthlyCalendar", "Day", "Hour", "Shift" }, new[] { "Без ставки", "За обраний період", "Місячна · календарна пропорція", "За відпрацьований день", "За годину", "За початок зміни" }, rule.FixedMode); _basis = PayrollUi.Choice(new[] { "None", "NetRevenue", "GrossProfit", "Paid" }, new[] { "Без відсотка", "Чиста виручка", "Валовий прибуток", "Оплати без продажів у борг" }, rule.CommissionBase); _scope = PayrollUi.Choice(new[] { "Employee", "Store" }, new[] { "Особисті продажі профілю", "Оборот усього магазину" }, rule.RevenueScope);
            // Tiers are shown as "From:Percent" pairs joined by "; " in "0.##" format, so From
            // 10000 with Percent 3 becomes "10000:3".
            ReplenishmentUi.Field(body, "Тип ставки", _mode); Number(body, LocalizationService.T("Ставка, грн"), "Rate", rule.Rate); ReplenishmentUi.Field(body, "Джерело обороту", _scope); ReplenishmentUi.Field(body, "База відсотка", _basis); Number(body, "Відсоток, %", "Percent", rule.Percent); _returns = PayrollUi.Check("Вираховувати повернення з обороту та відсотків", rule.DeductReturns); body.Children.Add(_returns); _steps = PayrollUi.Check("Щоденний бонус за повні кроки обороту", rule.DailySteps); body.Children.Add(_steps); Number(body, LocalizationService.T("Перший поріг, грн"), "StepThreshold", rule.StepThreshold); Number(body, LocalizationService.T("Наступний крок, грн"), "StepSize", rule.StepSize); Number(body, LocalizationService.T("Бонус за крок, грн"), "StepAmount", rule.StepAmount); body.Children.Add(ModernWorkspaceUi.Text("5000 → +50; 6000 → +100; 7000 → +150. Для обороту магазину бонус отримують лише дні з робочими змінами цього профілю. За місяць бонуси додаються по днях, а не від місячного обороту.", 11)); _progressive = PayrollUi.Check("Прогресивний відсоток по діапазонах", rule.Progressive); body.Children.Add(_progressive); _tiers.Text = string.Join("; ", rule.Tiers.Select(x => x.From.ToString("0.##") + ":" + x.Percent.ToString("0.##"))); ReplenishmentUi.Field(body, "Від суми : %", _tiers); body.Children.Add(ModernWorkspaceUi.Text("Наприклад: 0:2; 10000:3; 30000:5. Вищий відсоток лише для частини суми у своєму діапазоні.", 11)); Number(body, LocalizationService.T("План за період, грн"), "Target", rule.Target); _above = PayrollUi.Check("Відсоток лише з перевищення плану", rule.OnlyAboveTarget); body.Children.Add(_above); Number(body, LocalizationService.T("Премія за план, грн"), "TargetBonus", rule.TargetBonus); Number(body, "Гарантований мінімум", "Minimum", rule.Minimum); Number(body, "Ліміт · 0 = без ліміту", "Maximum", rule.Maximum); ReplenishmentUi.Field(body, "Причина зміни *", _reason); body.Children.Add(ModernWorkspaceUi.Text("Ставка за день/годину — від відкриття до закриття зміни профілю. Перекриття кас не подвоює час. Це управлінський розрахунок без податків. Старі документи не переписуються.", 11)); var actions = new WrapPanel(); actions.Children.Add(ReplenishmentUi.Button("Скасувати", () => DialogResult = false)); actions.Children.Add(ReplenishmentUi.Button("Зберегти умови", Save, true)); body.Children.Add(actions); PayrollUi.Dialog(this, "Умови зарплатні", ModernWorkspaceUi.Scroll(body));
        }
        /// <summary>
        /// Each key may be registered once; Dictionary.Add throws on a duplicate. Initial values
        /// are written in "0.###" format.
        /// </summary>
        private void Number(Panel body, string label, string key, decimal value) { var box = ReplenishmentUi.Input(value.ToString("0.###")); _numbers.Add(key, box); ReplenishmentUi.Field(body, label, box); }
        /// <summary>
        /// Parses the box's text through ReplenishmentUi.Number and passes the key along with it.
        /// </summary>
        private decimal N(string key) { return ReplenishmentUi.Number(_numbers[key].Text, key); }
        /// <summary>
        /// Fills in the store template: a day rate of 500 on store net revenue with no percentage,
        /// plus 50 for each full 1000 from 5000 (5000 → 50, 6000 → 100). The tier text is left as
        /// it was, and the reason is overwritten.
        /// </summary>
        private void Preset()
        {
            _mode.SelectedValue = "Day"; _scope.SelectedValue = "Store"; _basis.SelectedValue = "NetRevenue"; _numbers["Rate"].Text = "500"; _numbers["Percent"].Text = "0"; _steps.IsChecked = true; _numbers["StepThreshold"].Text = "5000"; _numbers["StepSize"].Text = "1000"; _numbers["StepAmount"].Text = "50"; _progressive.IsChecked = false; _above.IsChecked = false;
            foreach (var key in new[] { "Target", "TargetBonus", "Minimum", "Maximum" }) _numbers[key].Text = "0"; _returns.IsChecked = true; _reason.Text = "Щоденна схема магазину: ставка та бонус від обороту";
        }
        /// <summary>
        /// Copies every control into _rule in a fixed order; the first value that fails to parse
        /// throws and skips the repository call. The already assigned fields stay changed in the
        /// window's copy only.
        /// </summary>
        private void Save()
        {
            try
            {
                _rule.FixedMode = PayrollUi.Key(_mode); _rule.RevenueScope = PayrollUi.Key(_scope); _rule.CommissionBase = PayrollUi.Key(_basis); _rule.Rate = N("Rate"); _rule.Percent = N("Percent"); _rule.Target = N("Target"); _rule.TargetBonus = N("TargetBonus"); _rule.Minimum = N("Minimum"); _rule.Maximum = N("Maximum"); _rule.DeductReturns = _returns.IsChecked == true; _rule.Progressive = _progressive.IsChecked == true; _rule.OnlyAboveTarget = _above.IsChecked == true; _rule.DailySteps = _steps.IsChecked == true; _rule.StepThreshold = N("StepThreshold"); _rule.StepSize = N("StepSize"); _rule.StepAmount = N("StepAmount");
                // Tiers are replaced only when Progressive is checked; otherwise the copied tiers
                // stay. Blank segments are skipped, so "0:2; 10000:3;" yields two tiers, while a
                // segment without exactly one colon aborts the save.
                if (_rule.Progressive) _rule.Tiers = _tiers.Text.Split(';').Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => { var parts = x.Split(':'); if (parts.Length != 2) throw new InvalidOperationException("Діапазон: сума:відсоток"); return new PayrollTier { From = ReplenishmentUi.Number(parts[0], "Межа"), Percent = ReplenishmentUi.Number(parts[1], "Відсоток") }; }).ToList();
                // Setting DialogResult closes the dialog and tells the owner that the rule
                // changed.
                new PayrollRepository().SaveRule(_actor, _rule, _reason.Text); DialogResult = true;
            } catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
    }

    /// <summary>
    /// Dialog that previews an employee's pay for a period and fixes the preview as a document only
    /// after confirmation.
    /// </summary>
    public sealed class PayrollCalculationWindow : Window
    {
        /// <summary>
        /// _preview is null whenever no calculation matches the current inputs; Save does nothing
        /// in that state.
        /// </summary>
        private readonly User _actor; private readonly Button _save; private PayrollPreview _preview; private readonly PayrollRepository _repo = new PayrollRepository();
        private readonly ComboBox _employee = new ComboBox { DisplayMemberPath = "DisplayName", SelectedValuePath = "Id", MinHeight = 28 };
        private readonly DatePicker _from = new DatePicker(), _to = new DatePicker(); private readonly CheckBox _manual = PayrollUi.Check("Ручне уточнення часу", false);
        private readonly Dictionary<string, TextBox> _values = new Dictionary<string, TextBox>();
        /// <summary>
        /// _operation identifies one calculation; it is replaced on every successful Calculate and
        /// sent with the save.
        /// </summary>
        private readonly TextBox _reason = ReplenishmentUi.Input(""); private readonly ContentControl _result = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top }; private Guid _operation = Guid.NewGuid();
        public PayrollCalculationWindow(User actor, DateTime from, DateTime to, long? employee = null)
        {
            OutPOSt.Infrastructure.DirectorAccess.Demand(actor); _actor = actor; var grid = new Grid { Margin = new Thickness(10) };
            foreach (var h in new GridLength[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto }) grid.RowDefinitions.Add(new RowDefinition { Height = h });
            // Without an explicit employee, the window starts on the acting user's own id.
            var top = new StackPanel(); _employee.ItemsSource = _repo.Employees(actor); _employee.SelectedValue = employee ?? actor.Id; ReplenishmentUi.Field(top, "Працівник", _employee);
            var period = new Grid(); period.ColumnDefinitions.Add(new ColumnDefinition()); period.ColumnDefinitions.Add(new ColumnDefinition()); _from.SelectedDate = from.Date; _to.SelectedDate = to.Date; period.Children.Add(TransferUi.Label("Від", _from)); var packedTo = TransferUi.Label("До", _to); Grid.SetColumn(packedTo, 1); period.Children.Add(packedTo); top.Children.Add(period);
            // A saved rule changes the result, so the current preview is discarded and must be
            // recalculated.
            top.Children.Add(ReplenishmentUi.Button("Налаштувати умови працівника", () => { try { if (new PayrollRuleWindow(_actor, _repo.GetRule(_actor, Id())) { Owner = this }.ShowDialog() == true) Invalidate(); } catch (Exception ex) { ReplenishmentUi.Error(this, ex); } }));
            top.Children.Add(_manual); var fields = new Grid(); fields.ColumnDefinitions.Add(new ColumnDefinition()); fields.ColumnDefinitions.Add(new ColumnDefinition()); var left = new StackPanel(); var right = new StackPanel(); fields.Children.Add(left); Grid.SetColumn(right, 1); fields.Children.Add(right);
            // Six adjustment boxes start at "0". The count is checked after Add, so Days, Hours
            // and Shifts (counts 1–3) go to the left column and Bonus, Deduction and Advance
            // (counts 4–6) go to the right.
            foreach (var item in new[] { new[] { "Днів", "Days" }, new[] { "Годин", "Hours" }, new[] { "Початків змін", "Shifts" }, new[] { LocalizationService.T("Премія, грн"), "Bonus" }, new[] { LocalizationService.T("Утримання, грн"), "Deduction" }, new[] { LocalizationService.T("Аванс, грн"), "Advance" } })
            { var box = ReplenishmentUi.Input("0"); _values.Add(item[1], box); ReplenishmentUi.Field(_values.Count <= 3 ? left : right, item[0], box); box.TextChanged += (s, e) => Invalidate(); }
            // The result is placed in a scroll wrapper, and that wrapper, as the grid's last
            // child, is also put in row 1 because it is what the grid lays out.
            top.Children.Add(fields); ReplenishmentUi.Field(top, "Причина уточнення *", _reason); grid.Children.Add(top); Grid.SetRow(_result, 1); grid.Children.Add(ModernWorkspaceUi.Scroll(_result)); Grid.SetRow(grid.Children[grid.Children.Count - 1], 1);
            // Saving starts disabled and is enabled only at the end of a successful Calculate.
            var actions = new WrapPanel(); actions.Children.Add(ReplenishmentUi.Button("Розрахувати", Calculate, true)); _save = ReplenishmentUi.Button("Зафіксувати розрахунок", Save); _save.IsEnabled = false; actions.Children.Add(_save); actions.Children.Add(ReplenishmentUi.Button("Закрити", Close)); Grid.SetRow(actions, 2); grid.Children.Add(actions);
            // Every input change, including edits to the reason and the manual-time flag,
            // invalidates the shown result.
            _employee.SelectionChanged += (s, e) => Invalidate(); _from.SelectedDateChanged += (s, e) => Invalidate(); _to.SelectedDateChanged += (s, e) => Invalidate(); _reason.TextChanged += (s, e) => Invalidate(); _manual.Checked += (s, e) => Invalidate(); _manual.Unchecked += (s, e) => Invalidate();
            // Loaded compacts the date pickers and runs a first calculation, so the window opens
            // with a preview when the inputs are valid.
            PayrollUi.Dialog(this, "Розрахунок зарплатні", grid, 820, 720); Loaded += (s, e) => { OutPOSt.Infrastructure.ModernCompactUi.Date(_from); OutPOSt.Infrastructure.ModernCompactUi.Date(_to); Calculate(); };
        }
        /// <summary>
        /// Works only when the selected item's Id is a boxed long; any other type or no selection
        /// gives a prompt to choose an employee.
        /// </summary>
        private long Id() { var id = _employee.SelectedValue as long?; if (!id.HasValue) throw new InvalidOperationException("Оберіть працівника."); return id.Value; }
        /// <summary>
        /// Drops the time part so the range covers whole days.
        /// </summary>
        private static DateTime Day(DatePicker picker, string message) { var date = picker.SelectedDate; if (!date.HasValue) throw new InvalidOperationException(message); return date.Value.Date; }
        /// <summary>
        /// The null check covers calls made while the constructor runs, before _save is assigned.
        /// </summary>
        private void Invalidate() { _preview = null; if (_save != null) _save.IsEnabled = false; _result.Content = ModernWorkspaceUi.Text("Параметри змінено. Натисніть «Розрахувати».", 12); }
        private decimal N(string key) { return ReplenishmentUi.Number(_values[key].Text, key); }
        /// <summary>
        /// Builds a PayrollInput, gets a preview, shows the summary and daily table, and enables
        /// saving; any failure clears the result instead.
        /// </summary>
        private void Calculate()
        {
            try
            {
                // The picked end date is inclusive and is made exclusive by adding one day: 01.03
                // to 31.03 gives FromLocal 01.03 and ToLocalExclusive 01.04. AsOfLocal is the
                // current local time.
                var input = new PayrollInput { EmployeeId = Id(), Range = new AnalyticsQuery { Period = "Custom", FromLocal = Day(_from, "Оберіть початок."), ToLocalExclusive = Day(_to, "Оберіть кінець.").AddDays(1), AsOfLocal = DateTime.Now }, ManualTime = _manual.IsChecked == true, Days = N("Days"), Hours = N("Hours"), Shifts = N("Shifts"), Bonus = N("Bonus"), Deduction = N("Deduction"), Advance = N("Advance"), Reason = _reason.Text };
                // The table columns use "Property|N2" specs bound to the daily rows. Saving is
                // enabled last, after the preview and the new operation id are in place.
                _preview = _repo.Preview(_actor, input); _operation = Guid.NewGuid(); var payload = new StackPanel { Children = { PayrollUi.Summary(_preview) } }; var dailyTable = ReplenishmentUi.Table("PayrollDaily", "День", "DayDisplay", "100", "Продажі", "Sales|N2", "130", "Повернення", "Returns|N2", "130", "Оборот для бонусу", "Turnover|N2", "160", "Бонус", "StepBonus|N2", "110"); dailyTable.ItemsSource = _preview.Facts.Daily; dailyTable.MinHeight = 140; dailyTable.MaxHeight = 240; payload.Children.Add(dailyTable); _result.Content = payload; _save.IsEnabled = true;
            }
            catch (Exception ex) { Invalidate(); ReplenishmentUi.Error(this, ex); }
        }
        private void Save()
        {
            try
            {
                // Returns early when no valid preview exists, for example after an input change.
                if (_preview == null) return;
                // The confirmation shows the employee and the payable amount and notes that no
                // cash leaves the register.
                if (!PayrollUi.Confirm(this, "Зафіксувати розрахунок " + _preview.Employee + " на " + _preview.Payable.ToString("N2") + OutPOSt.Infrastructure.LocalizationService.T(" грн? Це зберігає документ, але не вилучає гроші з каси."))) return;
                // The Guid from the calculation that produced this preview is sent along, tying
                // the saved document to that one calculation.
                _repo.SavePreview(_actor, _preview, _operation); DialogResult = true;
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
    }
}
