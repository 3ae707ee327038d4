/*
 * A code-built WPF catalog screen that stacks a toolbar with filter checkboxes, a search box, a
 * read-only product grid and a status line in a four-row grid. Filter clicks, debounced search
 * typing, the Loaded event, a confirmed edit dialog and a hide toggle all lead to ReloadAsync,
 * which queries the repository on a worker thread and fills the grid. The shared _generation
 * counter and the _ready flag let only the newest query write back, and only while the control is
 * loaded. Action failures go to the status text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public sealed class LiteProductsView : UserControl
    {
        private readonly ProductRepository _repository = new ProductRepository();
        private readonly User _user;
        private readonly TextBox _search = new TextBox { MinHeight = 36, ToolTip = T("Назва, код, SKU або штрихкод") };
        private readonly CheckBox _goods = new CheckBox { Content = T("Товари"), IsChecked = true };
        private readonly CheckBox _services = new CheckBox { Content = T("Послуги"), IsChecked = true };
        private readonly CheckBox _hidden = new CheckBox { Content = T("Показати приховані") };
        private readonly DataGrid _list = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single
        };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Set by Loaded and cleared by Unloaded; while false, search typing starts no query and
        /// finished queries are dropped, so nothing touches the grid before the first load or after
        /// removal.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Bumped by each keystroke, each reload and on unload; an async step keeps the value it
        /// took and applies results only if it still matches. Typing "ab" quickly sets 1 then 2;
        /// after 250 ms the first waiter sees 1≠2 and stops, the second calls ReloadAsync.
        /// </summary>
        private int _generation;

        private static string T(string s) { return LocalizationService.T(s); }

        public LiteProductsView(User user)
        {
            // RegisterName needs a name scope on or above the element and throws without one, so
            // this control gets its own scope before any button, box or grid is registered.
            NameScope.SetNameScope(this, new NameScope());
            _user = user;
            var grid = new Grid { Margin = new Thickness(20) };
            Content = grid;
            // Rows hold, in order, the toolbar, the search box, the grid (taking the remaining
            // height) and the status line.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            grid.Children.Add(toolbar);
            // Edit(create, service): the two primary buttons create goods or a service; the edit
            // button and double-click edit the selected row, where the service flag is not used.
            toolbar.Children.Add(Button("Новий товар", () => Edit(true, false), "NewGoodsButton", true));
            toolbar.Children.Add(Button("Нова послуга", () => Edit(true, true), "NewServiceButton", true));
            toolbar.Children.Add(Button("Редагувати", () => Edit(false, false), "EditCatalogButton"));
            toolbar.Children.Add(Button("Приховати / відновити", Toggle, "ToggleCatalogButton"));
            foreach (var filter in new[] { _goods, _services, _hidden })
            {
                filter.Margin = new Thickness(12, 8, 0, 0);
                toolbar.Children.Add(filter);
                // Filter changes reload at once, with no debounce delay.
                filter.Click += async (s, e) => await ReloadAsync();
            }

            Grid.SetRow(_search, 1);
            _search.Margin = new Thickness(0, 0, 0, 12);
            grid.Children.Add(_search);
            RegisterName("CatalogSearchBox", _search);
            RegisterName("CatalogGrid", _list);
            // Each triple is header text, binding path on the row object and width; "*" makes a
            // star column that takes the leftover width, other values are parsed as fixed widths,
            // so "85" becomes 85.
            foreach (var column in new[] { new[] { "Код", "InternalCode", "85" }, new[] { "Тип", "KindDisplay", "100" }, new[] { "Назва", "Name", "*" }, new[] { "Штрих-коди", "BarcodeDisplay", "170" }, new[] { "Ціна", "PriceDisplay", "110" }, new[] { "Залишок", "StockDisplay", "95" }, new[] { "Од.", "UnitName", "60" } })
            {
                _list.Columns.Add(new DataGridTextColumn
                {
                    Header = T(column[0]),
                    Binding = new Binding(column[1]),
                    Width = column[2] == "*" ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(int.Parse(column[2]))
                });
            }
            // TryFindResource gives null when a style is missing, which leaves the default look.
            _list.Style = TryFindResource("ModernDataGridStyle") as Style;
            _list.RowStyle = TryFindResource("ModernDataGridRowStyle") as Style;
            Grid.SetRow(_list, 2);
            grid.Children.Add(_list);
            _status.Margin = new Thickness(0, 12, 0, 0);
            Grid.SetRow(_status, 3);
            grid.Children.Add(_status);

            _list.MouseDoubleClick += (s, e) => Edit(false, false);
            _search.TextChanged += async (s, e) =>
            {
                if (!_ready) return;
                var token = ++_generation;
                // Debounce: only the keystroke that is still the latest after this pause triggers
                // a reload.
                await System.Threading.Tasks.Task.Delay(250);
                if (_ready && token == _generation) await ReloadAsync();
            };
            Loaded += async (s, e) => { _ready = true; await ReloadAsync(); };
            // Raising _generation here invalidates a pending debounce and any query still running.
            Unloaded += (s, e) => { _ready = false; _generation++; };
        }

        /// <summary>
        /// Creates a toolbar button, registers it under name in this control's scope (so names must
        /// not repeat), and shows any exception that the action throws before its first await in
        /// the status line.
        /// </summary>
        private Button Button(string caption, Action work, string name, bool primary = false)
        {
            var button = new Button { Content = T(caption), Name = name, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 8, 12, 8) };
            RegisterName(name, button);
            button.Style = TryFindResource(primary ? "ModernButtonStyle" : "ModernSecondaryButtonStyle") as Style;
            button.Click += (s, e) =>
            {
                try { work(); }
                catch (Exception ex) { _status.Text = T(ex.Message); }
            };
            return button;
        }

        public async System.Threading.Tasks.Task ReloadAsync()
        {
            // Taking a new token here makes any older reload still in flight discard its rows.
            var token = ++_generation;
            // Filter values are read on the UI thread before Task.Run, because WPF controls cannot
            // be read from a worker thread.
            var criteria = new ProductSearchCriteria
            {
                AnyText = _search.Text,
                IncludeGoods = _goods.IsChecked == true,
                IncludeServices = _services.IsChecked == true
            };
            var activeOnly = _hidden.IsChecked != true;
            // Keeping the selected Id lets the selection survive the reload; if that product is
            // absent from the new rows, FirstOrDefault yields null and the selection clears.
            var selected = (_list.SelectedItem as Product)?.Id;
            try
            {
                // int.MaxValue is passed as the limit, so the result count is not capped.
                var rows = await System.Threading.Tasks.Task.Run(() => _repository.SearchAdvanced(criteria, int.MaxValue, activeOnly));
                if (!_ready || token != _generation) return;
                _list.ItemsSource = rows;
                _list.SelectedItem = rows.FirstOrDefault(p => p.Id == selected);
                _status.Text = T("Знайдено:") + " " + rows.Count;
            }
            catch (Exception ex) { if (_ready && token == _generation) _status.Text = T(ex.Message); }
        }

        /// <summary>
        /// async void so it fits Action and event handlers; its own catch is needed because errors
        /// after an await never reach the button's catch.
        /// </summary>
        private async void Edit(bool create, bool service)
        {
            try
            {
                // A new product gets kind and unit from the service flag; otherwise the selected
                // row is read again by Id, and with no selection Id 0 is requested. A null result
                // ends silently.
                var product = create
                    ? new Product { ItemKind = service ? "Service" : "Goods", UnitName = service ? "посл." : "шт" }
                    : _repository.GetById((_list.SelectedItem as Product)?.Id ?? 0);
                if (product == null) return;
                var dialog = new ProductEditWindow(_user, product) { Owner = Window.GetWindow(this) };
                // The list reloads only when the dialog reports true.
                if (dialog.ShowDialog() == true) await ReloadAsync();
            }
            catch (Exception ex) { _status.Text = T(ex.Message); }
        }

        private async void Toggle()
        {
            try
            {
                // Flips IsActive on a freshly read product, saves it on a worker thread with the
                // user's Id, then reloads; with hidden items not shown, the row leaves the list.
                var product = _repository.GetById((_list.SelectedItem as Product)?.Id ?? 0);
                if (product == null) return;
                product.IsActive = !product.IsActive;
                await System.Threading.Tasks.Task.Run(() => _repository.Save(product, _user.Id));
                await ReloadAsync();
            }
            catch (Exception ex) { _status.Text = T(ex.Message); }
        }
    }
}
