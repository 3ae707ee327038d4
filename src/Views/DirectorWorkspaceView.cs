/*
 * Builds the director's period report: a date range, totals, a table of sales and returns, a table
 * of current debts, payroll buttons and a settings view. Reload reads the range's events and all
 * current debts in one transaction on a worker thread, then fills both tables and the summary on
 * the UI thread. A generation counter, shared by Reload and the Unloaded handler, drops any result
 * that arrives after a newer reload or after the view is unloaded. Access is checked in the
 * constructor and again before each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    /// <summary>
    /// Workspace of the "Кабінет директора та мережа" module: posted sales and returns of a
    /// period with their totals, current customer and supplier debts, payroll and the remote
    /// cabinet connection. Only the main administrator opens it.
    /// </summary>
    public sealed class DirectorWorkspaceView : UserControl
    {
        private readonly User _user;
        /// <summary>
        /// The default range is the last seven days including today: from six days ago up to today.
        /// </summary>
        private readonly DatePicker _from = new DatePicker { SelectedDate = DateTime.Today.AddDays(-6), MinWidth = 130 };
        private readonly DatePicker _to = new DatePicker { SelectedDate = DateTime.Today, MinWidth = 130 };
        private readonly StackPanel _summary = new StackPanel();
        private readonly TextBlock _status = ModernWorkspaceUi.Text("", 12, false, "MutedBrush");
        private readonly DataGrid _events = ReplenishmentUi.Table("DirectorEvents", "Час", "AtDisplay", "130", "Документ", "Kind", "100", "Номер", "Number", "120", "Продавець", "Seller", "*",
            "Сума", "Revenue|N2", "110", "Прибуток", "Profit|N2", "110", "Готівка", "Cash|N2", "100", "Картка", "Card|N2", "100", "Борг", "Debt|N2", "100");
        private readonly DataGrid _debts = ReplenishmentUi.Table("DirectorDebts", "Вид", "KindDisplay", "130", "Контрагент", "Name", "*", "Сума боргу", "Amount|N2", "130");
        /// <summary>
        /// Incremented by each Reload and by Unloaded; a load applies its result only while its own
        /// number is still the latest.
        /// </summary>
        private int _generation;

        public DirectorWorkspaceView(User user)
        {
            // The check runs before any layout is built.
            DirectorAccess.Demand(user);
            _user = user;
            var root = new StackPanel { Margin = new Thickness(12) };
            root.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("Кабінет директора"), 20, true));

            var period = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
            period.Children.Add(TransferUi.Label("Від", _from));
            period.Children.Add(TransferUi.Label("До", _to));
            var show = ReplenishmentUi.Button(LocalizationService.T("Показати"), () => Reload(), true);
            show.VerticalAlignment = VerticalAlignment.Bottom;
            period.Children.Add(show);
            root.Children.Add(period);
            root.Children.Add(_status);
            root.Children.Add(ModernWorkspaceUi.Surface(_summary));

            root.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("Продажі та повернення"), 15, true));
            _events.MinHeight = 160; _events.MaxHeight = 360;
            root.Children.Add(_events);
            root.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("Поточні борги"), 15, true));
            _debts.MinHeight = 100; _debts.MaxHeight = 260;
            root.Children.Add(_debts);

            var payroll = new WrapPanel { Margin = new Thickness(0, 10, 0, 10) };
            payroll.Children.Add(ReplenishmentUi.Button(LocalizationService.T("Розрахунок зарплатні"), OpenPayroll, true));
            payroll.Children.Add(ReplenishmentUi.Button(LocalizationService.T("Умови зарплатні"), OpenPayrollPolicy));
            root.Children.Add(payroll);
            root.Children.Add(new DirectorManagementSettingsView(user));

            Content = ModernWorkspaceUi.Scroll(root);
            // Date styling and the first load wait for Loaded, so data is read only once the view
            // is shown.
            Loaded += (s, e) => { ModernCompactUi.Date(_from); ModernCompactUi.Date(_to); Reload(); };
            // Bumping the counter on unload makes any load still running discard its result and
            // its error text.
            Unloaded += (s, e) => _generation++;
        }

        private async void Reload()
        {
            var version = ++_generation;
            try
            {
                // An empty picker throws here, and the catch puts the message in the status line.
                var from = _from.SelectedDate?.Date ?? throw new InvalidOperationException("Оберіть початок періоду.");
                // One day is added so the bound is exclusive yet covers the whole last day:
                // picking day 1 to day 7 gives a range from the start of day 1 up to, not
                // including, day 8.
                var to = (_to.SelectedDate?.Date ?? throw new InvalidOperationException("Оберіть кінець періоду.")).AddDays(1);
                var query = new DirectorQuery { Comparison = "None", Range = new AnalyticsQuery { Period = "Custom", FromLocal = from, ToLocalExclusive = to, AsOfLocal = DateTime.Now } };
                query.Validate();
                _status.Text = LocalizationService.T("Завантаження…");
                // Copied to a local so the worker lambda reads only this value.
                var user = _user;
                var data = await Task.Run(() =>
                {
                    DirectorAccess.Demand(user);
                    // Events and debts come from one connection and one transaction, which is
                    // committed after both reads.
                    using (var connection = Database.OpenConnection())
                    using (var tx = connection.BeginTransaction())
                    {
                        var events = DirectorRepository.ReadEvents(connection, tx, query);
                        var debts = DirectorRepository.ReadDebts(connection, tx);
                        tx.Commit();
                        return Tuple.Create(events, debts);
                    }
                });
                // A newer Reload or an unload since this load started makes the result stale, so
                // it is dropped.
                if (version != _generation) return;
                // The table shows events newest first, while the summary gets the unsorted list.
                _events.ItemsSource = data.Item1.OrderByDescending(x => x.At).ToList();
                _debts.ItemsSource = data.Item2;
                ShowSummary(data.Item1, data.Item2);
                _status.Text = "";
            }
            catch (Exception ex)
            {
                // Errors from a superseded load are not shown.
                if (version == _generation) _status.Text = LocalizationService.T("Не вдалося завантажити дані: ") + ex.Message;
            }
        }

        private void ShowSummary(List<DirectorEvent> events, List<DirectorDebtRow> debts)
        {
            _summary.Children.Clear();
            // Revenue, profit and the cash/card/debt split sum sales and returns together. The
            // receipt count and the average use sales only.
            var sales = events.Where(x => !x.IsReturn).ToList();
            var receipts = sales.Count;
            ModernWorkspaceUi.Field(_summary, LocalizationService.T("Виручка"), events.Sum(x => x.Revenue).ToString("N2"));
            ModernWorkspaceUi.Field(_summary, LocalizationService.T("Прибуток"), events.Sum(x => x.Profit).ToString("N2"));
            ModernWorkspaceUi.Field(_summary, LocalizationService.T("Чеків"), receipts.ToString());
            // The average divides sales revenue by the number of sales, and zero sales give 0:
            // three sales totalling 450.00 give 150.00.
            ModernWorkspaceUi.Field(_summary, LocalizationService.T("Середній чек"), (receipts == 0 ? 0m : sales.Sum(x => x.Revenue) / receipts).ToString("N2"));
            // The returns total is shown with the sign of the summed return revenue flipped.
            ModernWorkspaceUi.Field(_summary, LocalizationService.T("Повернення"), (-events.Where(x => x.IsReturn).Sum(x => x.Revenue)).ToString("N2"));
            ModernWorkspaceUi.Field(_summary, LocalizationService.T("Готівка / картка / борг"), events.Sum(x => x.Cash).ToString("N2") + " / " + events.Sum(x => x.Card).ToString("N2") + " / " + events.Sum(x => x.Debt).ToString("N2"));
            // Debt rows are split by their Kind text, so a row matching neither value counts in
            // neither total.
            ModernWorkspaceUi.Field(_summary, LocalizationService.T("Борг покупців"), debts.Where(x => x.Kind == "Клієнт").Sum(x => x.Amount).ToString("N2"));
            ModernWorkspaceUi.Field(_summary, LocalizationService.T("Борг постачальникам"), debts.Where(x => x.Kind == "Постачальник").Sum(x => x.Amount).ToString("N2"));
        }

        private void OpenPayroll()
        {
            try
            {
                // Unlike Reload, an empty picker here falls back to today, and the end date is
                // passed without the extra day.
                var from = _from.SelectedDate ?? DateTime.Today;
                var to = _to.SelectedDate ?? DateTime.Today;
                new PayrollCalculationWindow(_user, from, to) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }

        private void OpenPayrollPolicy()
        {
            try
            {
                // A plain Window is passed to PayrollUi.Dialog with a title, the settings view and
                // a 760 by 680 size, then shown modally.
                var window = new Window { Owner = Window.GetWindow(this) };
                PayrollUi.Dialog(window, LocalizationService.T("Умови зарплатні"), ModernWorkspaceUi.Scroll(new PayrollPolicySettingsView(_user)), 760, 680);
                window.ShowDialog();
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
    }
}
