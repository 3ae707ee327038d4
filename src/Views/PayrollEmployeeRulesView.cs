/*
 * Lets a director pick an employee profile and open the saved pay-rule editor for that one
 * employee. On first load the profile list is fetched in the background, the combo box is filled,
 * and the selected employee's rule is loaded into a summary line. A generation counter makes every
 * load discard its result if a newer load or an unload happened while it waited. The edit button
 * is enabled only after a rule has loaded. A successful edit triggers a fresh rule load.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    /// <summary>
    /// Directly opened employee pay editor. A bounded administrative profile
    /// lookup selects the employee, while the saved-rule editor loads only that
    /// row.
    /// </summary>
    public sealed class PayrollEmployeeRulesView : UserControl
    {
        /// <summary>
        /// Every repository call passes the acting user along with the request.
        /// </summary>
        private readonly PayrollRepository _repository = new PayrollRepository();
        private readonly User _actor;
        private readonly ComboBox _employee = new ComboBox
        {
            Name = "PayrollEmployeeSelector",
            DisplayMemberPath = "DisplayName",
            SelectedValuePath = "Id",
            MinHeight = 30
        };
        /// <summary>
        /// Single status line reused for prompts, progress, the loaded rule summary and load
        /// errors.
        /// </summary>
        private readonly TextBlock _summary = ModernWorkspaceUi.Text(
            "Оберіть профіль працівника для налаштування зарплатні.",
            12,
            false,
            "TextBrush");
        private readonly Button _edit;
        /// <summary>
        /// Incremented by each load and by Unloaded; a load whose captured value no longer matches
        /// drops its result.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Set while the combo box is repopulated, so selection changes made by code do not start
        /// their own rule load.
        /// </summary>
        private bool _changing;

        public PayrollRule CurrentRule { get; private set; }
        /// <summary>
        /// Task of the most recent load started by the view, kept so callers can await its
        /// completion.
        /// </summary>
        public Task CurrentLoad { get; private set; } = Task.CompletedTask;

        public PayrollEmployeeRulesView(User actor)
        {
            // Access is demanded before any UI is built, and again in Edit before the editor
            // opens.
            DirectorAccess.Demand(actor);
            _actor = actor;

            var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(ModernWorkspaceUi.Text("Умови працівників", 18, true, "TextBrush"));
            panel.Children.Add(ModernWorkspaceUi.Text(
                "Ставка, відсотки, щоденні бонуси, план і ліміти — той самий редактор, що в кабінеті директора. " +
                "Для відкриття не потрібне завантаження аналітики.",
                12,
                false,
                "TextBrush"));

            var locator = new Grid { Margin = new Thickness(0, 8, 0, 8) };
            locator.ColumnDefinitions.Add(new ColumnDefinition());
            locator.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            locator.Children.Add(TransferUi.Label("Оберіть працівника", _employee));
            // Disabled until a rule for the selected employee has loaded.
            _edit = ReplenishmentUi.Button("Умови працівника", Edit, true);
            _edit.Name = "PayrollEditEmployeeRuleButton";
            _edit.IsEnabled = false;
            _edit.VerticalAlignment = VerticalAlignment.Bottom;
            _edit.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(_edit, 1);
            locator.Children.Add(_edit);
            panel.Children.Add(locator);
            panel.Children.Add(_summary);
            panel.Children.Add(ReplenishmentUi.Button("Оновити профілі", () => CurrentLoad = LoadEmployeesAsync(), false));
            Content = panel;

            // A user's selection change starts a rule load unless the list is being refilled.
            _employee.SelectionChanged += (s, e) => { if (!_changing) CurrentLoad = LoadRuleAsync(); };
            // Profiles are fetched only the first time the view loads with an empty list; later
            // reloads of the view keep the existing items.
            Loaded += (s, e) => { if (_employee.ItemsSource == null) CurrentLoad = LoadEmployeesAsync(); };
            // Bumping the generation makes any load still in flight ignore its result once the
            // view leaves the tree.
            Unloaded += (s, e) => _generation++;
        }

        private async Task LoadEmployeesAsync()
        {
            int version = ++_generation;
            _edit.IsEnabled = false;
            _summary.Text = "Завантажую профілі працівників…";

            // The current selection is remembered so a refresh keeps the same employee when it is
            // still listed.
            long? selected = _employee.SelectedValue as long?;
            try
            {
                var employees = await Task.Run(() => _repository.Employees(_actor));
                if (version != _generation) return;

                _changing = true;
                try
                {
                    _employee.ItemsSource = employees;
                    // Falls back to the acting user's own profile, then to the first entry, when
                    // the previous selection is missing.
                    _employee.SelectedValue = selected ?? _actor.Id;
                    if (_employee.SelectedIndex < 0 && employees.Count > 0)
                        _employee.SelectedIndex = 0;
                }
                finally
                {
                    _changing = false;
                }

                // Called explicitly because selection events were suppressed while the list was
                // refilled.
                await LoadRuleAsync();
            }
            catch (Exception ex)
            {
                if (version == _generation) _summary.Text = "Не вдалося завантажити профілі: " + ex.Message;
            }
        }

        private async Task LoadRuleAsync()
        {
            int version = ++_generation;
            _edit.IsEnabled = false;
            // Cleared at the start, so no rule from a previous employee stays exposed while the
            // new one loads.
            CurrentRule = null;

            // The pattern requires the selected Id to be a boxed long; anything else is treated as
            // no selection.
            if (!(_employee.SelectedValue is long id))
            {
                _summary.Text = "Оберіть профіль працівника.";
                return;
            }

            _summary.Text = "Завантажую умови працівника…";
            try
            {
                var record = await Task.Run(() => _repository.GetRule(_actor, id));
                if (version != _generation) return;
                CurrentRule = record;
                _edit.IsEnabled = true;
                // An empty Revision means no rule has been saved for this profile yet. Otherwise
                // the summary lists rate, mode, revenue scope, percent and any daily step bonus.
                _summary.Text = string.IsNullOrEmpty(record.Revision)
                    ? "Для цього профілю умови ще не збережені. Натисніть «Умови працівника»."
                    : "Ставка: " + record.Rate.ToString("N2") +
                      LocalizationService.T(" грн · ") + FixedMode(record.FixedMode) +
                      " · " + (record.RevenueScope == "Store" ? "оборот магазину" : "особисті продажі") +
                      " · відсоток: " + record.Percent.ToString("0.##") + " %" +
                      (record.DailySteps
                          ? " · бонус: " + record.StepAmount.ToString("N2") +
                            LocalizationService.T(" грн від ") + record.StepThreshold.ToString("N2") +
                            LocalizationService.T(" грн, крок ") + record.StepSize.ToString("N2") +
                            LocalizationService.T(" грн")
                          : "");
            }
            catch (Exception ex)
            {
                if (version == _generation) _summary.Text = "Не вдалося завантажити умови: " + ex.Message;
            }
        }

        /// <summary>
        /// Maps the stored fixed-pay mode to its display label; null or any unlisted value gets the
        /// no-rate label.
        /// </summary>
        internal static string FixedMode(string value)
        {
            switch (value)
            {
                case "Day": return "за відпрацьований день";
                case "Hour": return "за годину";
                case "Shift": return "за початок зміни";
                case "MonthlyCalendar": return "місячна ставка";
                case "Period": return "за обраний період";
                default: return "без ставки";
            }
        }

        private void Edit()
        {
            try
            {
                DirectorAccess.Demand(_actor);
                if (!(_employee.SelectedValue is long id))
                    throw new InvalidOperationException("Оберіть працівника.");

                // The rule is read again synchronously here instead of reusing CurrentRule, so the
                // editor opens with a freshly fetched record.
                var record = _repository.GetRule(_actor, id);
                var editor = new PayrollRuleWindow(_actor, record) { Owner = Window.GetWindow(this) };
                if (editor.ShowDialog() == true)
                {
                    // After a save, the summary and CurrentRule are reloaded from the repository.
                    CurrentLoad = LoadRuleAsync();
                }
            }
            catch (Exception ex)
            {
                // Errors are reported through the shared error display, including the one thrown
                // when no employee is selected.
                ReplenishmentUi.Error(this, ex);
            }
        }
    }
}
