using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    /// <summary>
    /// Advanced analytics module: products and categories of a period with revenue, gross profit,
    /// returns, stock value, ABC class, days of cover and state, filtered and exported to CSV.
    /// The last query is remembered per user.
    /// </summary>
    public sealed class AnalyticsWorkspaceView : UserControl
    {
        private static readonly string[] ProductColumns = { "InternalCode", "ProductName", "CategoryName", "Stock", "SoldQuantity", "ReturnedQuantity", "NetRevenue", "NetCost", "GrossProfit", "MarginPercent", "RevenueChange", "AbcClass", "DaysCoverDisplay", "LastSaleDisplay", "State", "InventoryCost" };
        private static readonly string[] CategoryColumns = { "CategoryName", "ProductCount", "NetRevenue", "ReturnAmount", "GrossProfit", "MarginPercent", "InventoryCost", "RevenueChange" };

        private readonly User _user;
        private readonly AnalyticsRepository _repository = new AnalyticsRepository();
        private readonly AnalyticsSettingsService _settings = new AnalyticsSettingsService();
        private readonly ComboBox _period = Combo(), _warehouse = Combo(), _category = Combo(), _active = Combo(), _state = Combo(), _abc = Combo(), _basis = Combo();
        private readonly DatePicker _from = new DatePicker { MinWidth = 120 }, _to = new DatePicker { MinWidth = 120 };
        private readonly TextBox _search = ReplenishmentUi.Input(string.Empty);
        private readonly TextBlock _summary = ModernWorkspaceUi.Text(string.Empty, 13, true), _status = ModernWorkspaceUi.Text(string.Empty, 12, false, "MutedBrush");
        private readonly DataGrid _products = ReplenishmentUi.Table("AnalyticsProducts", "Код", "InternalCode", "70", "Товар", "ProductName", "*", "Категорія", "CategoryName", "120",
            "Залишок", "Stock|N3", "85", "Продано", "SoldQuantity|N3", "85", "Повернено", "ReturnedQuantity|N3", "85", "Виручка", "NetRevenue|N2", "100",
            "Собівартість", "NetCost|N2", "100", "Прибуток", "GrossProfit|N2", "100", "Маржа, %", "MarginPercent|N1", "75", "Зміна", "RevenueChange|N2", "90",
            "ABC", "AbcClass", "45", "Запас, дн.", "DaysCoverDisplay", "75", "Продаж", "LastSaleDisplay", "95", "Стан", "State", "180", "Запас, грн", "InventoryCost|N2", "100");
        private readonly DataGrid _categories = ReplenishmentUi.Table("AnalyticsCategories", "Категорія", "CategoryName", "*", "Товарів", "ProductCount", "80", "Виручка", "NetRevenue|N2", "110",
            "Повернення", "ReturnAmount|N2", "100", "Прибуток", "GrossProfit|N2", "110", "Маржа, %", "MarginPercent|N1", "80", "Запас, грн", "InventoryCost|N2", "110", "Зміна", "RevenueChange|N2", "100");
        private readonly TabControl _tabs = new TabControl();
        private AnalyticsQuery _query;
        private AnalyticsResult _result;
        private CancellationTokenSource _load;

        public AnalyticsWorkspaceView(User user)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _query = _settings.Load(user.Id).LastQuery ?? new AnalyticsQuery();

            Items(_period, new[] { "Today", "Yesterday", "Week", "Month", "PreviousMonth", "Quarter", "Year", "7", "30", "90", "365", "Custom" },
                new[] { "Сьогодні", "Вчора", "Тиждень", "Місяць", "Минулий місяць", "Квартал", "Рік", "7 днів", "30 днів", "90 днів", "365 днів", "Довільний" });
            Items(_active, new[] { 0, 1, 2 }, new[] { "Усі товари", "Активні", "Неактивні" });
            Items(_state, new[] { "All", "Critical", "Dormant", "Missing", "Negative", "Risk", "Loss", "LowMargin" },
                new[] { "Усі стани", "Критичний залишок", "Залежалі", "Немає в наявності", "Від’ємний залишок", "Ризик дефіциту", "Збиткові", "Низька маржа" });
            Items(_abc, new[] { "All", "A", "B", "C", "—" }, new[] { "Усі класи ABC", "A", "B", "C", "Без продажів" });
            Items(_basis, new[] { "Revenue", "Profit" }, new[] { "ABC за виручкою", "ABC за прибутком" });

            var filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (var pair in new[] { Tuple.Create("Період", (UIElement)_period), Tuple.Create("З", (UIElement)_from), Tuple.Create("По", (UIElement)_to),
                Tuple.Create("Склад", (UIElement)_warehouse), Tuple.Create("Категорія", (UIElement)_category), Tuple.Create("Активність", (UIElement)_active),
                Tuple.Create("Стан", (UIElement)_state), Tuple.Create("ABC", (UIElement)_abc), Tuple.Create("Основа ABC", (UIElement)_basis), Tuple.Create("Пошук", (UIElement)_search) })
            {
                var field = ReplenishmentUi.Field(null, LocalizationService.T(pair.Item1), pair.Item2);
                field.Margin = new Thickness(0, 0, 10, 6);
                field.MinWidth = 120;
                filters.Children.Add(field);
            }
            var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            actions.Children.Add(ReplenishmentUi.Button(LocalizationService.T("Сформувати"), () => { var _ = LoadAsync(); }, true));
            actions.Children.Add(ReplenishmentUi.Button(LocalizationService.T("Експорт CSV"), Export));
            actions.Children.Add(_status);

            _tabs.Items.Add(new TabItem { Header = LocalizationService.T("Товари"), Content = _products });
            _tabs.Items.Add(new TabItem { Header = LocalizationService.T("Категорії"), Content = _categories });
            var root = new DockPanel { Margin = new Thickness(16) };
            var top = new StackPanel();
            top.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("Розширена аналітика"), 20, true));
            top.Children.Add(filters);
            top.Children.Add(actions);
            top.Children.Add(_summary);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            _tabs.Margin = new Thickness(0, 8, 0, 0);
            root.Children.Add(_tabs);
            Content = root;
            _period.SelectionChanged += (s, e) => { var custom = Equals(_period.SelectedValue, "Custom"); _from.IsEnabled = _to.IsEnabled = custom; };
            Loaded += async (s, e) => { FillLookups(); await LoadAsync(); };
            Unloaded += (s, e) => _load?.Cancel();
        }

        private static ComboBox Combo() => new ComboBox { MinHeight = 30, MinWidth = 130, DisplayMemberPath = "Value", SelectedValuePath = "Key" };

        private static void Items<T>(ComboBox box, T[] keys, string[] captions)
        {
            box.ItemsSource = keys.Select((k, i) => new KeyValuePair<T, string>(k, LocalizationService.T(captions[i]))).ToList();
        }

        private void FillLookups()
        {
            try
            {
                _warehouse.DisplayMemberPath = _category.DisplayMemberPath = "Name";
                _warehouse.SelectedValuePath = _category.SelectedValuePath = "Id";
                _warehouse.ItemsSource = _repository.Choices("Warehouse");
                _category.ItemsSource = _repository.Choices("Category").Where(x => x.Id != 0).ToList();
                _period.SelectedValue = _query.Period;
                if (_period.SelectedIndex < 0) _period.SelectedValue = "30";
                _from.SelectedDate = _query.FromLocal.Date;
                _to.SelectedDate = _query.ToLocalExclusive.AddDays(-1).Date;
                _warehouse.SelectedValue = _query.WarehouseId;
                if (_warehouse.SelectedIndex < 0) _warehouse.SelectedIndex = 0;
                _category.SelectedValue = _query.CategoryId;
                if (_category.SelectedIndex < 0) _category.SelectedIndex = 0;
                _active.SelectedValue = _query.ActiveFilter;
                _state.SelectedValue = _query.StateFilter;
                _abc.SelectedValue = _query.AbcFilter;
                _basis.SelectedValue = _query.AbcBasis;
                _search.Text = _query.Search ?? string.Empty;
            }
            catch (Exception ex) { _status.Text = ex.Message; }
        }

        private AnalyticsQuery ReadQuery()
        {
            var q = _query.Copy();
            q.Period = _period.SelectedValue as string ?? "30";
            q.AsOfLocal = DateTime.Now;
            if (q.Period == "Custom")
            {
                if (!_from.SelectedDate.HasValue || !_to.SelectedDate.HasValue) throw new InvalidOperationException(LocalizationService.T("Оберіть дати періоду."));
                q.FromLocal = _from.SelectedDate.Value.Date;
                q.ToLocalExclusive = _to.SelectedDate.Value.Date.AddDays(1);
            }
            AnalyticsCalculator.ApplyPeriod(q, DateTime.Today);
            q.WarehouseId = _warehouse.SelectedValue as long?;
            q.CategoryId = _category.SelectedValue as long?;
            q.ActiveFilter = _active.SelectedValue is int a ? a : 0;
            q.StateFilter = _state.SelectedValue as string ?? "All";
            q.AbcFilter = _abc.SelectedValue as string ?? "All";
            q.AbcBasis = _basis.SelectedValue as string ?? "Revenue";
            q.Search = _search.Text ?? string.Empty;
            q.Validate();
            return q;
        }

        private async Task LoadAsync()
        {
            AnalyticsQuery query;
            try { query = ReadQuery(); }
            catch (Exception ex) { _status.Text = ex.Message; return; }
            _load?.Cancel();
            var token = (_load = new CancellationTokenSource()).Token;
            _status.Text = LocalizationService.T("Розрахунок…");
            try
            {
                var result = await Task.Run(() => _repository.Load(query, token), token);
                if (token.IsCancellationRequested) return;
                _query = query;
                _result = result;
                _result.FilterDescription = Describe();
                _products.ItemsSource = result.Rows;
                _categories.ItemsSource = result.Categories;
                _summary.Text = LocalizationService.T("Виручка: ") + result.NetRevenue.ToString("N2") + LocalizationService.T(" · прибуток: ") + result.GrossProfit.ToString("N2") +
                    LocalizationService.T(" · маржа: ") + (result.Margin.HasValue ? result.Margin.Value.ToString("N1") + " %" : "—") +
                    LocalizationService.T(" · повернення: ") + result.Returns.ToString("N2") + LocalizationService.T(" · запас: ") + result.InventoryCost.ToString("N2") +
                    LocalizationService.T(" · попередній період: ") + result.PreviousRevenue.ToString("N2");
                _status.Text = LocalizationService.T("Показано ") + result.Rows.Count + " / " + result.BaseCount + " · " + query.FromLocal.ToString("dd.MM.yyyy") + " — " + query.EffectiveTo.ToString("dd.MM.yyyy HH:mm");
                try { _settings.Save(_user.Id, new AnalyticsPreferences { LastQuery = query, Presets = _settings.Load(_user.Id).Presets }); } catch { }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!token.IsCancellationRequested) _status.Text = ex.Message; }
        }

        private string Describe()
        {
            var parts = new List<string>();
            foreach (var box in new[] { _warehouse, _category, _active, _state, _abc })
                if (box.SelectedIndex > 0) parts.Add(box.Text);
            if (!string.IsNullOrWhiteSpace(_search.Text)) parts.Add("«" + _search.Text.Trim() + "»");
            return parts.Count == 0 ? LocalizationService.T("без фільтрів") : string.Join(", ", parts);
        }

        private void Export()
        {
            try
            {
                PermissionService.Demand(_user, "reports.export", "експортувати аналітику");
                if (_result == null) throw new InvalidOperationException(LocalizationService.T("Спочатку сформуйте аналітику."));
                var categories = _tabs.SelectedIndex == 1;
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "OutPOSt-analytics-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".csv" };
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                var grid = categories ? _categories : _products;
                AnalyticsCsvExporter.Export(dialog.FileName, _result, categories, categories ? CategoryColumns : ProductColumns, grid.Items.Cast<object>().ToList());
                _status.Text = LocalizationService.T("Експортовано: ") + dialog.FileName;
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
    }
}
