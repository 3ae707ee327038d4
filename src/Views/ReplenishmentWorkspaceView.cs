/*
 * Builds a WPF user control that calculates a stock replenishment plan for one warehouse on a
 * background task and shows its rows in a filterable DataGrid. The user can adjust order
 * quantities, pick rows and turn the picked rows into purchase order drafts through the
 * repository. Two layouts share the same combo boxes, text boxes, grid and handlers: a classic one
 * and a responsive modern one, chosen once in the constructor. LoadCoreAsync replaces the plan,
 * Filter rebuilds the visible rows, and Summary recomputes totals and button states after almost
 * every change. A generation counter plus a cancellation token keep stale calculations off the
 * screen, while _stale, _loading and _saving gate draft creation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using Primitives = System.Windows.Controls.Primitives;

namespace OutPOSt.Views
{
    /// <summary>
    /// Holds at most one plan at a time in _plan and keeps the editable options in _options; the
    /// plan's own Options copy records what the rows were actually calculated with.
    /// </summary>
    public sealed class ReplenishmentWorkspaceView : UserControl
    {
        private readonly User _user;
        /// <summary>
        /// One repository and one settings service per view instance; both are used from the UI
        /// thread, and _repo is also used inside the Task.Run body of LoadCoreAsync.
        /// </summary>
        private readonly ReplenishmentRepository _repo = new ReplenishmentRepository();
        private readonly ReplenishmentSettingsService _settings = new ReplenishmentSettingsService();
        /// <summary>
        /// The three lookup combos select by Id, so SelectedValue is a boxed long; Filter and the
        /// warehouse handler read it back with "as long?".
        /// </summary>
        private readonly ComboBox _warehouse = new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id", MinHeight = 30 };
        private readonly ComboBox _category = new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id", MinHeight = 30 };
        private readonly ComboBox _supplier = new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id", MinHeight = 30 };
        /// <summary>
        /// The item index is the filter mode that Filter and the chips use: 0 all rows, 1 rows with
        /// a positive suggestion, 2 rows with a warning, 3 ticked rows. Index 1 is the starting
        /// filter.
        /// </summary>
        private readonly ComboBox _state = new ComboBox { ItemsSource = new[] { "Усі товари", "Є рекомендація", "Потребують уваги", "Обрані" }, SelectedIndex = 1, MinHeight = 30 };
        private readonly TextBox _search = ReplenishmentUi.Input("");
        /// <summary>
        /// Shared quantity editor: ApplyQuantity always parses this box, even when the edit started
        /// in a grid cell in the modern layout.
        /// </summary>
        private readonly TextBox _quantity = ReplenishmentUi.Input("");
        private readonly TextBlock _summary = ModernWorkspaceUi.Text("Розрахунок ще не виконано", 12, true, "TextBrush");
        private readonly TextBlock _status = ModernWorkspaceUi.Text("", 11, false, "TextBrush");
        private readonly TextBlock _title = ModernWorkspaceUi.Text("Оберіть товар", 15, true, "TextBrush");
        private readonly TextBlock _explanation = ModernWorkspaceUi.Text("Тут буде пояснення рекомендації та налаштування обраного товару.", 12, false, "TextBrush");
        private readonly TextBlock _warning = ModernWorkspaceUi.Text("", 12, false, "TextBrush");
        /// <summary>
        /// Current editable options; replaced with a copy of the loaded plan's options after each
        /// successful load, and saved per user.
        /// </summary>
        private ReplenishmentOptions _options;
        private ReplenishmentPlan _plan;
        /// <summary>
        /// Token of the load in progress; each new load, unload or InvalidatePlan cancels it.
        /// </summary>
        private CancellationTokenSource _cancel;
        /// <summary>
        /// Incremented by each load, unload and invalidation. A load remembers its own value and
        /// drops its results if the counter has moved on by the time the background work returns.
        /// </summary>
        private int _generation;
        private bool _loading;
        private bool _saving;
        /// <summary>
        /// Set while SelectVisible ticks many rows so RowChanged does not recompute the summary
        /// once per row.
        /// </summary>
        private bool _selectingVisible;
        /// <summary>
        /// Marks the shown plan as out of date; while it is set, Summary disables the draft button
        /// and CreateDrafts returns at once. Only a successful load clears it.
        /// </summary>
        private bool _stale;
        /// <summary>
        /// Assigned by whichever layout builder runs; Summary writes its IsEnabled, so Summary must
        /// not run before a layout has been built.
        /// </summary>
        private Button _create;
        /// <summary>
        /// Lets outside code report that orders changed: it abandons any running calculation and
        /// marks the plan stale, but keeps the current rows and manual quantities on screen until
        /// the user recalculates.
        /// </summary>
        public void InvalidatePlan()
        {
            _generation++;
            if (_cancel != null) _cancel.Cancel();
            _loading = false;
            _stale = true;
            _status.Text = "Замовлення змінилися. Натисніть «Розрахувати», щоб оновити план. Ручні кількості збережено до перерахунку.";
            Summary();
        }
        /// <summary>
        /// Task of the most recent reload, exposed so callers can await the calculation they
        /// triggered.
        /// </summary>
        public Task CurrentLoad { get; private set; } = Task.CompletedTask;
        public DataGrid ResultsGrid { get; private set; }
        public ReplenishmentPlan CurrentPlan { get { return _plan; } }
        /// <summary>
        /// Raised after CreateDraftPlan returns, before the confirmation box and before the reload.
        /// </summary>
        public event Action DraftsCreated;
        private readonly bool _modernPlanning;
        /// <summary>
        /// Identifies one state of selection and quantities; it is renewed on every load, on every
        /// IsSelected or OrderQuantity change and after bulk selection, and passed to
        /// CreateDraftPlan.
        /// </summary>
        private Guid _operationId = Guid.NewGuid();
        /// <summary>
        /// Column keys and titles form two parallel arrays of equal length;
        /// ShowModernPlanningColumns pairs them by index.
        /// </summary>
        private readonly string[] _planningColumnKeys = { "InternalCode", "ProductName", "Stock", "SuggestedQuantity", "OrderQuantity", "Total", "SupplierName", "CategoryName", "Incoming", "Drafts", "Sold", "CoverDisplay", "MethodDisplay", "Warning" };
        private readonly string[] _planningColumnTitles = { "Код товару (під назвою)", "Товар", "Залишок", "Рекомендовано", "До замовлення", "Сума", "Постачальник", "Категорія", "Вже замовлено", "У чернетках", "Продано", "Запас, днів", "Метод", "Примітка" };
        private Grid _planningRoot;
        private Grid _planningSplit;
        private Grid _planningFilterGrid;
        private DockPanel _planningHeading, _planningTableHeading;
        private Border _planningFilters, _planningTableCard, _planningDetailCard, _planningFooter;
        private ScrollViewer _planningDetailScroll;
        private FrameworkElement _planningSearchField, _planningWarehouseField, _planningCategoryField, _planningSupplierField;
        private Grid _planningParameterFields;
        private StackPanel _planningPopupFields, _planningPopupParameters;
        private WrapPanel _planningStateChips, _planningFooterButtons, _planningBudgetLine;
        private List<Button> _planningChips;
        private TextBox _planningSalesDays, _planningSafetyDays, _planningBudget;
        private CheckBox _planningIncludeDrafts;
        private Button _planningCalculate, _planningOptions, _planningColumns, _planningExport, _planningMore, _planningFiltersButton, _planningPeriodButton, _planningDetailsButton, _planningBack, _planningApply, _planningRule, _planningProduct;
        private TextBlock _planningSubtitle, _planningTableTitle, _planningCalculated, _planningSelectedCode, _planningMethod, _planningSelection, _planningSum, _planningBudgetValue, _planningRemaining, _planningSupplierValue, _planningCostValue, _planningSoldValue, _planningDailyValue, _planningCoverValue, _planningCalculationSummary;
        private TextBlock _planningRuleFirstLabel, _planningRuleFirstValue, _planningRuleSecondLabel, _planningRuleSecondValue, _planningPackValue, _planningLeadValue, _planningSafetyValue;
        private bool _planningCompact;
        private bool _planningShowingDetails;
        private bool _syncingPlanningParameters;
        private bool _planningParametersDirty;
        /// <summary>
        /// Requires a user with purchases.view; throws before any UI is built otherwise.
        /// </summary>
        public ReplenishmentWorkspaceView(User user)
        {
            _user = user ?? throw new ArgumentNullException("user");
            PermissionService.Demand(user, "purchases.view", "переглядати план поповнення");
            _options = _settings.Load(user.Id);
            // Read once: switching the appearance setting later does not rebuild this view.
            _modernPlanning = AppearanceSettingsService.IsModernInterfaceActive;
            // Older saved settings may have no column list, so a five-column default is filled in.
            _options.VisibleColumns = _options.VisibleColumns ?? new List<string> { "InternalCode", "ProductName", "Stock", "SuggestedQuantity", "OrderQuantity" };
            // In the modern layout a user with no saved settings file, or with exactly the classic
            // five-column default, gets a wider default that also shows incoming, draft and total
            // columns; a customised list is left alone.
            if (_modernPlanning && (!File.Exists(Path.Combine(AppPaths.DataDirectory, "replenishment-user-" + user.Id + ".json")) || _options.VisibleColumns.SequenceEqual(new[] { "InternalCode", "ProductName", "Stock", "SuggestedQuantity", "OrderQuantity" })))
                _options.VisibleColumns = new List<string> { "InternalCode", "ProductName", "Stock", "Incoming", "Drafts", "SuggestedQuantity", "OrderQuantity", "Total" };
            // The table must exist before either layout is built, because both place ResultsGrid
            // and the modern builder rewrites its columns.
            CreateResultsTable(user);
            if (_modernPlanning) BuildModernPlanningLayout(); else BuildClassicPlanningLayout();
            // Handlers are attached only after the layout is built so that the styling and initial
            // values set during building do not trigger Filter.
            _search.TextChanged += delegate { Filter(); };
            _category.SelectionChanged += delegate { Filter(); };
            _supplier.SelectionChanged += delegate { Filter(); };
            _state.SelectionChanged += delegate { Filter(); };
            ResultsGrid.SelectionChanged += delegate { ShowSelected(); };
            _quantity.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Return) { ApplyQuantity(); e.Handled = true; } };
            // Changing the warehouse throws away the shown plan instead of recalculating. The
            // _loading check matters because LoadCoreAsync itself sets ItemsSource and
            // SelectedValue on this combo while loading, which must not clear the plan it just
            // installed.
            _warehouse.SelectionChanged += delegate
            {
                if (!_loading && _plan != null && (_warehouse.SelectedValue as long?) != _plan.Options.WarehouseId)
                {
                    _plan = null;
                    ResultsGrid.ItemsSource = null;
                    _status.Text = "Склад змінено — натисніть «Розрахувати»";
                    Summary();
                }
            };
            // The first time the control is shown it calculates; when it is shown again with a
            // plan still in memory it only refilters, so manual edits survive.
            Loaded += delegate { if (_plan == null) CurrentLoad = ReloadAsync(); else { Filter(); Summary(); } };
            // Leaving the visual tree abandons any running calculation; bumping the generation
            // makes its results be discarded even if the background work finishes anyway.
            Unloaded += delegate { _generation++; if (_cancel != null) _cancel.Cancel(); _loading = false; };
            Summary();
        }
        /// <summary>
        /// Builds the shared grid. Column order matters: after the check column is inserted, index
        /// 1 is the code, 2 the product name, 3 stock, 4 suggestion, 5 order quantity, 6 total, 7
        /// supplier, 8 category, 9 incoming, 10 drafts, 11 sold, 12 cover, 13 method and 14 the
        /// note. The modern layout replaces and reorders columns by these numbers.
        /// </summary>
        private void CreateResultsTable(User user)
        {
            ResultsGrid = ReplenishmentUi.Table("ReplenishmentPlan_" + user.Id, "Код", "InternalCode", "70", "Товар", "ProductName", "*", "Залишок", "Stock|N3", "85", "Рекомендовано", "SuggestedQuantity|N3", "100", "Замовити", "OrderQuantity|N3", "90", LocalizationService.T("Сума, грн"), "Total|N2", "100", "Постачальник", "SupplierName", "140", "Категорія", "CategoryName", "120", "Замовлено", "Incoming|N3", "90", "Чернетки", "Drafts|N3", "85", "Продано", "Sold|N3", "85", "Запас, дн.", "CoverDisplay", "80", "Метод", "MethodDisplay", "115", "Примітка", "Warning", "210");
            var visual = new FrameworkElementFactory(typeof(CheckBox));
            // The tick is bound two-way with PropertyChanged so the row's IsSelected, and through
            // RowChanged the summary, change as soon as the box is clicked.
            visual.SetBinding(Primitives.ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            visual.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            // In the classic layout the tick is enabled by permission only; the modern layout also
            // binds it to the row's CanOrder.
            visual.SetValue(UIElement.IsEnabledProperty, PermissionService.Has(user, "purchases.edit"));
            ResultsGrid.Columns.Insert(0, new DataGridTemplateColumn { Header = "✓", Width = 36, CellTemplate = new DataTemplate { VisualTree = visual } });
            foreach (DataGridTextColumn column in ResultsGrid.Columns.OfType<DataGridTextColumn>()) column.MinWidth = 70;
            // Index 2 is the product name column after the insert at index 0.
            ResultsGrid.Columns[2].MinWidth = 180;
            // Runs before either layout exists, so ApplyModernPlanningColumns returns early here;
            // the modern builder calls ApplyColumns again after replacing columns.
            ApplyColumns();
        }
        /// <summary>
        /// Classic layout: a five-row grid with title, warehouse and actions, then filters, the
        /// summary line, the table with a resizable detail pane, and the status bar with bulk
        /// actions.
        /// </summary>
        private void BuildClassicPlanningLayout()
        {
            var root = new Grid { Margin = new Thickness(4) };
            foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto }) root.RowDefinitions.Add(new RowDefinition { Height = height });
            var top = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            top.ColumnDefinitions.Add(new ColumnDefinition());
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.Children.Add(ModernWorkspaceUi.Text("План поповнення", 17, true, "TextBrush"));
            Grid.SetColumn(_warehouse, 1);
            top.Children.Add(_warehouse);
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(ReplenishmentUi.Button("Параметри", Options));
            // Recalculating first asks whether manual quantities may be thrown away; declining
            // leaves the plan untouched.
            actions.Children.Add(ReplenishmentUi.Button("Розрахувати", delegate { if (DiscardEdits()) CurrentLoad = ReloadAsync(); }, true));
            Grid.SetColumn(actions, 2);
            top.Children.Add(actions);
            root.Children.Add(top);
            var filters = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            foreach (var width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(140), new GridLength(150), new GridLength(155) }) filters.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            _search.ToolTip = "Назва, код, артикул або штрихкод — без залежності від регістру";
            // Search, category, supplier and state filters sit side by side in the four filter
            // columns, in that order.
            FrameworkElement[] filterItems = { _search, _category, _supplier, _state };
            for (int i = 0; i < filterItems.Length; i++) { filterItems[i].Margin = new Thickness(0, 0, 4, 0); Grid.SetColumn(filterItems[i], i); filters.Children.Add(filterItems[i]); }
            Grid.SetRow(filters, 1);
            root.Children.Add(filters);
            _summary.Margin = new Thickness(0, 2, 0, 4);
            ModernCompactUi.SingleLine(_summary);
            Grid.SetRow(_summary, 2);
            root.Children.Add(_summary);
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270), MinWidth = 230 });
            content.Children.Add(ResultsGrid);
            var splitter = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            Grid.SetColumn(splitter, 1); content.Children.Add(splitter);
            var detail = new StackPanel { Margin = new Thickness(8, 2, 4, 2), Children = { _title, _warning } };
            _explanation.Margin = new Thickness(0, 6, 0, 8);
            detail.Children.Add(_explanation);
            detail.Children.Add(ModernWorkspaceUi.Text("Кількість до замовлення", 12, true, "TextBrush"));
            detail.Children.Add(_quantity);
            var apply = ReplenishmentUi.Button("Застосувати кількість", ApplyQuantity);
            apply.IsEnabled = PermissionService.Has(_user, "purchases.edit"); detail.Children.Add(apply);
            var rule = ReplenishmentUi.Button("Правило товару", EditRule);
            rule.IsEnabled = PermissionService.Has(_user, "purchases.edit"); detail.Children.Add(rule);
            // Opens the product card for the highlighted row; nothing happens without a
            // highlighted row.
            detail.Children.Add(ReplenishmentUi.Button("Картка товару", delegate { var row = Selected(); if (row != null) new ProductInfoWindow(_user, row.ProductId) { Owner = Window.GetWindow(this) }.ShowDialog(); }));
            var scroll = ModernWorkspaceUi.Scroll(detail);
            Grid.SetColumn(scroll, 2); content.Children.Add(scroll);
            Grid.SetRow(content, 3);
            root.Children.Add(content);
            var bottom = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            bottom.ColumnDefinitions.Add(new ColumnDefinition()); bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); ModernCompactUi.SingleLine(_status); bottom.Children.Add(_status);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(ReplenishmentUi.Button("Обрати видимі", delegate { SelectVisible(true); }));
            buttons.Children.Add(ReplenishmentUi.Button("Скинути вибір", delegate { SelectVisible(false); }));
            var export = ReplenishmentUi.Button("CSV", Export); export.IsEnabled = PermissionService.Has(_user, "reports.export"); buttons.Children.Add(export);
            buttons.Children.Add(ReplenishmentUi.Button("Колонки", ChooseColumns));
            // The draft button starts with the normal enabled state; the constructor's final
            // Summary call sets it from the plan state and permissions.
            _create = ReplenishmentUi.Button("Перевірити план", CreateDrafts, true); buttons.Children.Add(_create);
            Grid.SetColumn(buttons, 1); bottom.Children.Add(buttons);
            Grid.SetRow(bottom, 4);
            root.Children.Add(bottom);
            Content = root;
        }
        /// <summary>
        /// Runs the load on the dispatcher so it can be started from any thread, and unwraps the
        /// nested task so the result completes when the whole load has finished, not when it has
        /// merely been queued.
        /// </summary>
        public Task ReloadAsync() { return Dispatcher.InvokeAsync<Task>(LoadCoreAsync).Task.Unwrap(); }
        /// <summary>
        /// Computes a new plan. Options are copied before the background step so later edits on the
        /// UI thread cannot change what is being calculated. Lookups and the plan are fetched on a
        /// worker, and the results are applied on the UI thread only if this is still the newest
        /// load. The finally block resets _loading only for the newest load, so an older load that
        /// ends late does not re-enable buttons during a newer one.
        /// </summary>
        private async Task LoadCoreAsync()
        {
            // Claims a new generation, cancels the previous load's token and shows the busy state
            // before any await.
            int generation = ++_generation; if (_cancel != null) _cancel.Cancel(); _cancel = new CancellationTokenSource(); CancellationToken token = _cancel.Token; _loading = true; _status.Text = "Розраховую…"; Summary();
            try
            {
                // The warehouse picked in the combo becomes the requested warehouse; if nothing is
                // selected yet, the saved WarehouseId is used.
                if (_warehouse.SelectedValue is long) _options.WarehouseId = (long)_warehouse.SelectedValue;
                var options = _options.Copy();
                var data = await Task.Run(() =>
                {
                    var warehouses = new PurchaseRepository().GetWarehouses();
                    // A saved warehouse that no longer exists falls back to the first warehouse,
                    // or to Id 0 when the list is empty.
                    if (!warehouses.Any(delegate(Warehouse x) { return x.Id == options.WarehouseId; })) options.WarehouseId = warehouses.FirstOrDefault() == null ? 0 : warehouses.FirstOrDefault().Id;
                    // The token reaches LoadPlan, so cancelling a superseded load can end the
                    // calculation early and surface as OperationCanceledException, which is
                    // swallowed below.
                    var plan = _repo.LoadPlan(options, token);
                    var categories = new AnalyticsRepository().Choices("Category");
                    // An entry with Id 0 is put first as the "all suppliers" choice; Filter treats
                    // supplier 0 as no supplier filter.
                    var suppliers = new SupplierRepository().GetAll(false); suppliers.Insert(0, new Supplier { Id = 0, Name = "Усі постачальники" });
                    return Tuple.Create(plan, warehouses, categories, suppliers);
                }, token);
                // A newer load, an unload or InvalidatePlan has moved the generation on, so these
                // results are dropped without touching the screen.
                if (generation != _generation || token.IsCancellationRequested) return;
                // Handlers are removed from the old rows before the plan is replaced so the
                // discarded rows can no longer update the summary.
                if (_plan != null) foreach (var row in _plan.Rows) row.PropertyChanged -= RowChanged;
                // The options actually used, including any warehouse fallback, become the current
                // options, and the modern parameter boxes are refreshed without marking them
                // dirty.
                _plan = data.Item1; _stale = false; _operationId = Guid.NewGuid(); _options = _plan.Options.Copy(); SyncModernParameters();
                _warehouse.ItemsSource = data.Item2; _warehouse.SelectedValue = _options.WarehouseId;
                // The previous category and supplier choices are remembered before ItemsSource is
                // replaced, then restored by value; if the old value is not in the new list, the
                // first entry is chosen.
                object category = _category.SelectedValue, supplier = _supplier.SelectedValue;
                _category.ItemsSource = data.Item3; _category.SelectedValue = category; if (_category.SelectedIndex < 0) _category.SelectedIndex = 0;
                // A boxed 0L is needed, because SelectedValue compares against the long Ids; a
                // plain int 0 would not match the "all suppliers" entry.
                _supplier.ItemsSource = data.Item4; _supplier.SelectedValue = supplier ?? 0L; if (_supplier.SelectedIndex < 0) _supplier.SelectedIndex = 0;
                // Each row reports its edits through RowChanged from now on.
                foreach (var row in _plan.Rows) row.PropertyChanged += RowChanged;
                // Filtering happens before the status text is set; ticked rows that the current
                // filter hides still count towards drafts.
                Filter(); _status.Text = "Розраховано " + _plan.CalculatedLocal.ToString("HH:mm") + " · обрані приховані фільтром товари також входять до плану";
                // A failed save of the options only adds a note to the status; the plan stays
                // usable.
                try { _settings.Save(_user.Id, _options); }
                catch (Exception) { _status.Text += " · не вдалося зберегти параметри на диску"; }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Only the newest load clears the plan and shows the error; an older failing load
                // leaves the screen to the newer one.
                if (generation == _generation) { _plan = null; ResultsGrid.ItemsSource = null; _status.Text = ex.Message; }
            }
            finally { if (generation == _generation) { _loading = false; Summary(); } }
        }
        /// <summary>
        /// Rebuilds the visible rows from the whole plan. Category, supplier, search text and the
        /// state index must all match. The previously highlighted product stays highlighted when it
        /// is still visible; otherwise the first row is highlighted.
        /// </summary>
        private void Filter()
        {
            if (_plan == null) return;
            // A null value means the combo has no selection, and then that filter is skipped.
            long? category = _category.SelectedValue as long?, supplier = _supplier.SelectedValue as long?;
            int state = _state.SelectedIndex;
            var rows = _plan.Rows.Where(delegate(ReplenishmentPlanRow x)
            {
                // Category 0 does not mean "all": it keeps only rows whose CategoryId is null. Any
                // other value needs an exact match.
                if (category.HasValue && x.CategoryId != (category == 0 ? null : category)) return false;
                // Supplier 0 is the inserted "all suppliers" entry, so it keeps every row; the
                // comparison is against the supplier in the row's rule, not the displayed supplier
                // name.
                if (supplier.HasValue && supplier != 0 && x.Rule.SupplierId != supplier) return false;
                // The search looks at name, internal code, SKU and barcodes joined by spaces, so
                // one query can hit any of them.
                if (!SearchTextMatcher.NormalizedContains(x.ProductName + " " + x.InternalCode + " " + x.Sku + " " + x.Barcodes, _search.Text)) return false;
                if (state == 1 && x.SuggestedQuantity <= 0) return false;
                if (state == 2 && string.IsNullOrEmpty(x.Warning)) return false;
                if (state == 3 && !x.IsSelected) return false;
                // An index outside 0..3, such as -1 when nothing is chosen, hides every row.
                return state >= 0 && state <= 3;
            }).ToList();
            // Read before ItemsSource changes, because replacing the source clears the grid
            // selection.
            long? previous = Selected() == null ? (long?)null : Selected().ProductId;
            ResultsGrid.ItemsSource = rows; ResultsGrid.SelectedItem = rows.FirstOrDefault(delegate(ReplenishmentPlanRow x) { return x.ProductId == previous; }) ?? rows.FirstOrDefault();
            Summary();
        }
        /// <summary>
        /// Handles edits on any plan row; changes to a tick or to a quantity also issue a new
        /// operation id, so the id sent with drafts matches the edited state.
        /// </summary>
        private void RowChanged(object sender, PropertyChangedEventArgs e)
        {
            // SelectVisible renews the id and recomputes the summary once itself after the loop.
            if (_selectingVisible) return;
            if (e.PropertyName == "IsSelected" || e.PropertyName == "OrderQuantity") _operationId = Guid.NewGuid();
            Summary();
        }
        /// <summary>
        /// Recomputes the summary line and the draft button. Totals cover every ticked row in the
        /// plan, visible or not. For example, with a budget of 1000 and ticked totals of 600 and
        /// 500, the total is 1100 and "ПЕРЕВИЩЕНО" is appended; with a budget of 0 the text reads
        /// "без ліміту" and nothing is ever flagged.
        /// </summary>
        private void Summary()
        {
            var rows = _plan == null ? new List<ReplenishmentPlanRow>() : _plan.Rows.Where(delegate(ReplenishmentPlanRow x) { return x.IsSelected; }).ToList();
            decimal total = rows.Sum(delegate(ReplenishmentPlanRow x) { return x.Total; });
            bool overBudget = _options.Budget > 0 && total > _options.Budget;
            _summary.Text = "Показано " + ResultsGrid.Items.Count + " / " + (_plan == null ? 0 : _plan.Rows.Count) + " · обрано всього " + rows.Count + " · " + total.ToString("N2") + LocalizationService.T(" грн · бюджет ") + (_options.Budget > 0 ? _options.Budget.ToString("N2") : "без ліміту") + " · продажі " + _options.SalesDays + " дн." + (overBudget ? " · ПЕРЕВИЩЕНО" : "");
            // Drafts need a fresh plan, no running load or save, at least one ticked row and edit
            // permission. The budget is not checked here; CreateDrafts validates it.
            _create.IsEnabled = !_stale && !_loading && !_saving && _plan != null && rows.Count > 0 && PermissionService.Has(_user, "purchases.edit");
            UpdateModernPlanningSummary();
        }
        private ReplenishmentPlanRow Selected() { return ResultsGrid.SelectedItem as ReplenishmentPlanRow; }
        /// <summary>
        /// Shows or hides text columns by binding path against VisibleColumns; code and product
        /// name stay visible whatever the list says. Template columns are not touched here, so
        /// ApplyModernPlanningColumns handles the modern template columns.
        /// </summary>
        private void ApplyColumns()
        {
            foreach (DataGridTextColumn column in ResultsGrid.Columns.OfType<DataGridTextColumn>())
            {
                var binding = column.Binding as Binding;
                string path = binding == null ? null : binding.Path.Path;
                // The binding path is the column's key, so "Stock" in VisibleColumns controls the
                // column bound to Stock.
                column.Visibility = path == "InternalCode" || path == "ProductName" || ((_options.VisibleColumns != null) && _options.VisibleColumns.Contains(path)) ? Visibility.Visible : Visibility.Collapsed;
            }
            ApplyModernPlanningColumns();
        }
        /// <summary>
        /// Classic column chooser; in the modern layout it hands over to ShowModernPlanningColumns.
        /// </summary>
        private void ChooseColumns()
        {
            if (_modernPlanning) { ShowModernPlanningColumns(); return; }
            var dialog = new Window { Title = "Колонки плану поповнення", Width = 400, Height = 550, MinWidth = 320, MinHeight = 330, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var content = new StackPanel { Margin = new Thickness(12) };
            // One check box per text column, keyed by binding path, so the applied list holds the
            // same keys ApplyColumns compares against.
            var choices = new Dictionary<string, CheckBox>();
            foreach (DataGridTextColumn column in ResultsGrid.Columns.OfType<DataGridTextColumn>())
            {
                var binding = column.Binding as Binding; string path = binding == null ? null : binding.Path.Path;
                // Code and product name boxes are disabled, since ApplyColumns shows those columns
                // regardless.
                var box = new CheckBox { Content = column.Header, IsChecked = column.Visibility == Visibility.Visible, IsEnabled = path != "InternalCode" && path != "ProductName", Margin = new Thickness(0, 0, 0, 5) };
                choices[path] = box; content.Children.Add(box);
            }
            content.Children.Add(ReplenishmentUi.Button("Застосувати", delegate
            {
                // The new list keeps the grid's column order and includes the two required keys.
                _options.VisibleColumns = choices.Where(delegate(KeyValuePair<string, CheckBox> x) { return x.Value.IsChecked == true; }).Select(delegate(KeyValuePair<string, CheckBox> x) { return x.Key; }).ToList();
                ApplyColumns();
                try { _settings.Save(_user.Id, _options); }
                catch (Exception exception) { ReplenishmentUi.Error(dialog, exception); }
                // The dialog closes even when saving failed; the new columns still apply for this
                // session.
                dialog.Close();
            }, true));
            dialog.Content = ModernWorkspaceUi.Scroll(content);
            ReplenishmentUi.FitDialog(dialog);
            dialog.ShowDialog();
        }
        /// <summary>
        /// Fills the detail pane from the highlighted row, clearing it when nothing is highlighted.
        /// In the modern layout UpdateModernPlanningSelected runs last and overwrites the title
        /// with the product name only.
        /// </summary>
        private void ShowSelected()
        {
            var row = Selected();
            UiLocalizationBehavior.SetDataText(_title, row == null ? LocalizationService.T("Оберіть товар") : row.InternalCode + " · " + row.ProductName);
            _explanation.Text = row == null ? "" : row.Explanation ?? "";
            _warning.Text = row == null ? "" : row.Warning ?? "";
            // The editor shows the quantity without trailing zeros, e.g. 12.500 becomes "12.5".
            _quantity.Text = row == null ? "" : row.OrderQuantity.ToString("0.###");
            UpdateModernPlanningSelected();
        }
        /// <summary>
        /// Ticks or unticks only the rows the filter currently shows. Ticking skips rows that
        /// cannot be ordered or have a quantity of zero or less, so "select visible" can leave such
        /// rows unticked; unticking clears every visible row.
        /// </summary>
        private void SelectVisible(bool value)
        {
            if (_plan == null || _loading) return;
            _selectingVisible = true;
            // A null or non-row ItemsSource is treated as empty, so the loop does nothing.
            try { foreach (ReplenishmentPlanRow row in (ResultsGrid.ItemsSource as IEnumerable<ReplenishmentPlanRow>) ?? Enumerable.Empty<ReplenishmentPlanRow>()) row.IsSelected = value && row.CanOrder && row.OrderQuantity > 0; }
            finally { _selectingVisible = false; _operationId = Guid.NewGuid(); Summary(); }
        }
        /// <summary>
        /// Returns true when recalculating may proceed. The question is asked only when some row's
        /// order quantity differs from its suggestion; ticks that differ with unchanged quantities
        /// are replaced without asking. The default answer is No.
        /// </summary>
        private bool DiscardEdits()
        {
            if (_plan == null) return true;
            return !_plan.Rows.Any(delegate(ReplenishmentPlanRow x) { return x.OrderQuantity != x.SuggestedQuantity; }) ||
                MessageBox.Show(Window.GetWindow(this), "Перерахувати план? Ручні кількості й вибір товарів будуть замінені новими рекомендаціями.", "Новий розрахунок", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }
        /// <summary>
        /// Classic options dialog; the dialog's result replaces the options and starts a new
        /// calculation.
        /// </summary>
        private void Options()
        {
            if (!DiscardEdits()) return;
            var window = new ReplenishmentOptionsWindow(_options) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true) { _options = window.Value; CurrentLoad = ReloadAsync(); }
        }
        /// <summary>
        /// Applies the text in the shared quantity box to the highlighted row. The value is written
        /// first and then checked; if the check throws, the old value is put back and the error is
        /// shown. A non-zero quantity ticks the row, and zero unticks it.
        /// </summary>
        private void ApplyQuantity()
        {
            try
            {
                PermissionService.Demand(_user, "purchases.edit", "коригувати план поповнення"); var row = Selected() ?? throw new InvalidOperationException("Оберіть товар.");
                // The previous quantity is kept so a rejected value can be undone.
                decimal quantity = ReplenishmentUi.Number(_quantity.Text, "Кількість"); var previous = row.OrderQuantity; row.OrderQuantity = quantity;
                // Zero skips validation, so clearing a row's quantity is never rejected here. The
                // call passes a budget of 0.
                try { if (quantity != 0) ReplenishmentCalculator.ValidateSelection(new[] { row }, 0); }
                catch { row.OrderQuantity = previous; throw; }
                // Ticking follows the quantity: entering 0 or a negative accepted value unticks
                // the row.
                row.IsSelected = quantity > 0; Summary();
            }
            catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
        }
        /// <summary>
        /// Edits the replenishment rule of the highlighted product. A saved rule triggers a full
        /// recalculation, so manual quantities must be confirmed for discarding first.
        /// </summary>
        private void EditRule()
        {
            try
            {
                PermissionService.Demand(_user, "purchases.edit", "редагувати правила поповнення"); var row = Selected() ?? throw new InvalidOperationException("Оберіть товар."); if (!DiscardEdits()) return;
                // The rule editor gets the supplier list loaded with true, while the filter list
                // is loaded with false.
                var window = new ReplenishmentRuleWindow(row, new SupplierRepository().GetAll(true)) { Owner = Window.GetWindow(this) };
                if (window.ShowDialog() == true) { _repo.SaveRule(window.Value, _user.Id); CurrentLoad = ReloadAsync(); }
            }
            catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
        }
        /// <summary>
        /// Turns the ticked rows into purchase order drafts. Permission, licence, module, selection
        /// and budget checks all run before anything is written, and the preview dialog can cancel
        /// the operation. After drafts are saved, subscribers are notified and the plan is
        /// recalculated. The finally block clears _saving in every case.
        /// </summary>
        private void CreateDrafts()
        {
            // Repeats the button's enabled conditions, since the method can also be reached when
            // the button state is out of date.
            if (_stale || _loading || _saving || _plan == null) return;
            try
            {
                PermissionService.Demand(_user, "purchases.edit", "створювати чернетки замовлень"); new LicenseService().DemandPurchaseWrite();
                // Both the auto-replenishment and purchase-order modules must be enabled.
                if (!ModuleRuntime.IsEnabled("auto-replenishment") || !ModuleRuntime.IsEnabled("purchase-orders")) throw new InvalidOperationException("Модулі поповнення та замовлень мають бути ввімкнені.");
                // Every ticked row in the plan is used, including rows the current filter hides.
                var selected = _plan.Rows.Where(delegate(ReplenishmentPlanRow x) { return x.IsSelected; }).ToList();
                ReplenishmentCalculator.ValidateSelection(selected, _options.Budget);
                // Closing the preview without confirming returns here, before _saving is set.
                if (!new ReplenishmentDraftPreviewWindow(selected, _options.Budget) { Owner = Window.GetWindow(this) }.ShowDialog().GetValueOrDefault()) return;
                // Setting _saving and calling Summary disables the draft button while the
                // repository call runs.
                _saving = true; Summary();
                // The plan, the chosen rows and the operation id from the last edit go to the
                // repository together.
                var created = _repo.CreateDraftPlan(_plan, selected, _operationId, _user.Id);
                if (DraftsCreated != null) DraftsCreated();
                MessageBox.Show(Window.GetWindow(this), "Створено чернеток: " + created.Count + ". Перевірте їх у «Замовлення постачальникам». Закупівлі не проведено; залишки та борги не змінено.", "План збережено", MessageBoxButton.OK, MessageBoxImage.Information);
                // Recalculation starts before the finally block clears _saving; _loading then
                // keeps the draft button disabled until the new plan arrives.
                CurrentLoad = ReloadAsync();
            }
            catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
            finally { _saving = false; Summary(); }
        }
        /// <summary>
        /// Writes the rows the filter currently shows to a semicolon-separated CSV file in
        /// ItemsSource order, not in the grid's sorted view.
        /// </summary>
        private void Export()
        {
            try
            {
                PermissionService.Demand(_user, "reports.export", "експортувати план поповнення");
                if (_loading || _plan == null) throw new InvalidOperationException("Дочекайтесь розрахунку.");
                // The suggested file name carries today's date in year-month-day order, which
                // sorts correctly as text.
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "План-поповнення-" + DateTime.Today.ToString("yyyy-MM-dd") + ".csv" };
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                // UTF-8 with a byte order mark, so programs that check the mark read the Cyrillic
                // headers correctly.
                using (var writer = new StreamWriter(dialog.FileName, false, new System.Text.UTF8Encoding(true)))
                {
                    // The first line names the separator for spreadsheet programs that honour such
                    // a hint.
                    writer.WriteLine("sep=;");
                    writer.WriteLine("Код;Товар;Постачальник;Залишок;Замовлено;Чернетки;Продано;Рекомендовано;Замовити;Обрано;Ціна;Сума;Пояснення;Примітка");
                    // Every value goes through AnalyticsCsvExporter.Cell before the cells are
                    // joined with semicolons; the ticked state is written as "Так" or "Ні".
                    foreach (ReplenishmentPlanRow row in (IEnumerable<ReplenishmentPlanRow>)ResultsGrid.ItemsSource)
                        writer.WriteLine(String.Join(";", new object[] { row.InternalCode, row.ProductName, row.SupplierName, row.Stock, row.Incoming, row.Drafts, row.Sold, row.SuggestedQuantity, row.OrderQuantity, row.IsSelected ? "Так" : "Ні", row.UnitCost, row.Total, row.Explanation, row.Warning }.Select(AnalyticsCsvExporter.Cell).ToArray()));
                }
            }
            catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
        }
        /// <summary>
        /// Small builders used only by the modern layout, so its many controls are created with the
        /// same fonts, brushes and button style.
        /// </summary>
        private static TextBlock PlanText(string text, double size = 14, bool bold = false, string color = "TextBrush") { return ModernWorkspaceUi.Text(text, size, bold, color); }
        private static Button PlanButton(string label, Action action, bool primary = false, string icon = null) { return StockTransferWorkspaceView.ActionButton(label, action, primary, icon); }
        /// <summary>
        /// Places a child in a grid cell; the row defaults to 0.
        /// </summary>
        private static void PlanPut(Grid grid, UIElement child, int column, int row = 0) { Grid.SetColumn(child, column); Grid.SetRow(child, row); grid.Children.Add(child); }
        /// <summary>
        /// Puts a caption above a control. The caption does not wrap, is cut with an ellipsis, and
        /// shows the full text as a tooltip.
        /// </summary>
        private static FrameworkElement PlanField(string label, UIElement child)
        {
            var panel = new StackPanel { }; var text = PlanText(label, 12, false, "TextBrush"); text.Margin = new Thickness(0, 0, 0, 8); text.TextWrapping = TextWrapping.NoWrap; text.TextTrimming = TextTrimming.CharacterEllipsis; text.ToolTip = label; panel.Children.Add(text); panel.Children.Add(child); return panel;
        }
        /// <summary>
        /// Removes an element from whatever parent holds it, whether a panel, a content control or
        /// a decorator, so it can be added elsewhere. WPF does not allow an element to have two
        /// logical parents, so the responsive layout must detach before moving fields.
        /// </summary>
        private static void PlanDetach(FrameworkElement child)
        {
            if (child.Parent is Panel) ((Panel)child.Parent).Children.Remove(child);
            else if (child.Parent is ContentControl) ((ContentControl)child.Parent).Content = null;
            else if (child.Parent is Decorator) ((Decorator)child.Parent).Child = null;
        }
        /// <summary>
        /// Adds a menu item that runs the action; when enabledBy is given, the item's IsEnabled is
        /// bound to that button, so the menu item is disabled exactly when the button is.
        /// </summary>
        private static MenuItem PlanMenu(ContextMenu menu, string label, Action action, Button enabledBy = null)
        {
            var item = new MenuItem { Header = label }; if (enabledBy != null) item.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled") { Source = enabledBy }); item.Click += delegate { action(); }; menu.Items.Add(item); return item;
        }
        /// <summary>
        /// Input box in the modern text box style; if the style resource is missing, the style is
        /// null and the default look applies.
        /// </summary>
        private TextBox PlanInput(string tooltip) { return new TextBox { Style = Application.Current.TryFindResource("ModernTextBoxStyle") as Style, MinHeight = 42, FontSize = 13, Padding = new Thickness(9, 6, 9, 6), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = tooltip }; }
        /// <summary>
        /// Modern layout: a four-row root with heading, filter card, table/detail split and footer
        /// card. Fields that must move between the filter grid and popups in compact mode are kept
        /// in fields. The build ends by applying columns, filling the detail pane and running the
        /// responsive layout once.
        /// </summary>
        private void BuildModernPlanningLayout()
        {
            // Setting Language from the current culture matters for bindings with StringFormat,
            // which format with the element's Language rather than the thread culture.
            _planningRoot = new Grid { Margin = new Thickness(20, 20, 20, 12), Background = ModernWorkspaceUi.Brush("BgBrush"), UseLayoutRounding = true, SnapsToDevicePixels = true, Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag) };
            foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto }) _planningRoot.RowDefinitions.Add(new RowDefinition { Height = height });
            _planningHeading = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal }; DockPanel.SetDock(actions, Dock.Right);
            // The "Ще ▾" button has an empty action; its Click opens the context menu below, which
            // repeats the actions that compact mode hides.
            _planningCalculate = PlanButton("Розрахувати", () => CalculateModernPlan(), true, "\uE768"); _planningOptions = PlanButton("Параметри", OpenModernPlanningOptions, false, "\uE713"); _planningColumns = PlanButton("Колонки", ChooseColumns, false, "\uE8FD"); _planningExport = PlanButton("CSV", Export, false, "\uE8A5"); _planningExport.IsEnabled = PermissionService.Has(_user, "reports.export"); _planningMore = PlanButton("Ще ▾", () => { });
            foreach (var button in new[] { _planningCalculate, _planningOptions, _planningColumns, _planningExport, _planningMore }) actions.Children.Add(button);
            // The CSV menu item is bound to the export button's IsEnabled, so the menu follows the
            // same permission and plan checks.
            var menu = new ContextMenu { }; PlanMenu(menu, "Параметри", OpenModernPlanningOptions); PlanMenu(menu, "Колонки", ChooseColumns); PlanMenu(menu, "Експорт CSV", Export, _planningExport); PlanMenu(menu, "Довідка", () => ModuleHelp.Open(this, "auto-replenishment")); _planningMore.Click += delegate { menu.PlacementTarget = _planningMore; menu.IsOpen = true; };
            _planningHeading.Children.Add(actions);
            var titles = new StackPanel(); titles.Children.Add(PlanText("Автопоповнення", 28, true)); _planningSubtitle = PlanText("План закупівель на основі продажів і залишків", 14, false, "MutedBrush"); _planningSubtitle.Margin = new Thickness(0, 5, 0, 0); titles.Children.Add(_planningSubtitle); _planningHeading.Children.Add(titles); _planningRoot.Children.Add(_planningHeading);
            // All four combos share the modern combo style; FindResource throws if the style
            // resource is missing.
            var combo = (Style)Application.Current.FindResource("ModernTransferComboStyle"); foreach (var item in new ComboBox[] { _warehouse, _category, _supplier, _state }) { item.Style = combo; item.FontSize = 13; item.MinHeight = 42; }
            var filters = new Grid(); filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Filter grid columns: 0 warehouse, 1 search, 2 supplier, 3 category, 4 planning
            // parameters, 5 and 6 the compact-only popup buttons. UpdateModernPlanningLayout sets
            // columns 0, 2, 3 and 4 to zero width in compact mode.
            _planningFilterGrid = new Grid(); foreach (var width in new[] { new GridLength(150), new GridLength(1.5, GridUnitType.Star), new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star), new GridLength(450), GridLength.Auto, GridLength.Auto }) _planningFilterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            _planningWarehouseField = PlanField("Склад", _warehouse); _planningWarehouseField.Margin = new Thickness(0, 0, 12, 0); _planningFilterGrid.Children.Add(_planningWarehouseField);
            _search.MinHeight = 42; _search.FontSize = 13; _search.Padding = new Thickness(10, 7, 10, 7); _search.Margin = new Thickness(0);
            // The search hint is a TextBlock laid over the text box. It is excluded from hit
            // testing so clicks reach the box underneath.
            var searchWrap = new Grid(); searchWrap.Children.Add(_search); var hint = PlanText("⌕  Назва, код, артикул або штрихкод…", 13, false, "MutedBrush"); hint.Margin = new Thickness(10, 0, 6, 0); hint.TextWrapping = TextWrapping.NoWrap; hint.TextTrimming = TextTrimming.CharacterEllipsis; hint.IsHitTestVisible = false; searchWrap.Children.Add(hint);
            // The hint shows only while the search text is empty.
            _search.TextChanged += delegate { hint.Visibility = string.IsNullOrEmpty(_search.Text) ? Visibility.Visible : Visibility.Collapsed; };
            _planningSearchField = PlanField("Пошук", searchWrap); _planningSearchField.Margin = new Thickness(0, 0, 12, 0); PlanPut(_planningFilterGrid, _planningSearchField, 1);
            _planningSupplierField = PlanField("Постачальник", _supplier); _planningCategoryField = PlanField("Категорія", _category); _planningSupplierField.Margin = _planningCategoryField.Margin = new Thickness(0, 0, 12, 0); PlanPut(_planningFilterGrid, _planningSupplierField, 2); PlanPut(_planningFilterGrid, _planningCategoryField, 3);
            _planningSalesDays = PlanInput("Продажі за 1–365 днів"); _planningSafetyDays = PlanInput("Страховий запас, днів"); _planningBudget = PlanInput("Бюджет у валюті програми; 0 — без ліміту");
            _planningIncludeDrafts = new CheckBox { Style = PlanningSelectionStyle(), Content = "Враховувати\nчернетки", VerticalAlignment = VerticalAlignment.Center, FontSize = 12, Margin = new Thickness(4, 17, 4, 0) };
            _planningParameterFields = new Grid(); foreach (var width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star), new GridLength(1.3, GridUnitType.Star), new GridLength(1.4, GridUnitType.Star) }) _planningParameterFields.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            var salesTarget = PlanField("Продажі за, дн.", _planningSalesDays); var safetyTarget = PlanField("Страх., дн.", _planningSafetyDays); salesTarget.Margin = safetyTarget.Margin = new Thickness(0, 0, 10, 0);
            _planningParameterFields.Children.Add(salesTarget); PlanPut(_planningParameterFields, safetyTarget, 1); PlanPut(_planningParameterFields, _planningIncludeDrafts, 2); PlanPut(_planningParameterFields, PlanField(LocalizationService.T("Бюджет, ₴"), _planningBudget), 3);
            PlanPut(_planningFilterGrid, _planningParameterFields, 4);
            _planningFiltersButton = PlanButton("Фільтри ▾", () => { }); _planningPeriodButton = PlanButton("Параметри ▾", () => { });
            PlanPut(_planningFilterGrid, _planningFiltersButton, 5); PlanPut(_planningFilterGrid, _planningPeriodButton, 6);
            // The filters popup always holds the "show" state combo; compact mode also moves the
            // warehouse, supplier and category fields into it.
            _planningPopupFields = new StackPanel { Width = 280 }; _planningPopupFields.Children.Add(PlanField("Показувати", _state));
            // StaysOpen false closes the popup when the user clicks outside it.
            var filtersPopup = new Primitives.Popup { PlacementTarget = _planningFiltersButton, Placement = Primitives.PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Child = ModernWorkspaceUi.Surface(_planningPopupFields, 14) };
            _planningFiltersButton.Click += delegate { filtersPopup.IsOpen = !filtersPopup.IsOpen; };
            _planningPopupParameters = new StackPanel { Width = 420 }; var parametersPopup = new Primitives.Popup { PlacementTarget = _planningPeriodButton, Placement = Primitives.PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Child = ModernWorkspaceUi.Surface(_planningPopupParameters, 14) };
            _planningPeriodButton.Click += delegate { parametersPopup.IsOpen = !parametersPopup.IsOpen; };
            filters.Children.Add(_planningFilterGrid);
            _planningStateChips = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) }; _planningChips = new List<Button>();
            // The loop variable is copied into index so each chip's lambda sets its own state
            // index rather than the final loop value.
            for (int i = 0; i < 4; i++) { int index = i; var chip = ModernWorkspaceUi.Button("", () => _state.SelectedIndex = index); _planningChips.Add(chip); _planningStateChips.Children.Add(chip); }
            Grid.SetRow(_planningStateChips, 1); filters.Children.Add(_planningStateChips);
            _planningFilters = ModernWorkspaceUi.Surface(filters, 14); _planningFilters.Margin = new Thickness(0, 0, 0, 14); Grid.SetRow(_planningFilters, 1); _planningRoot.Children.Add(_planningFilters);
            // Editing any parameter marks the plan stale until it is recalculated.
            foreach (var box in new[] { _planningSalesDays, _planningSafetyDays, _planningBudget }) box.TextChanged += delegate { PlanningParametersChanged(); };
            _planningIncludeDrafts.Checked += delegate { PlanningParametersChanged(); }; _planningIncludeDrafts.Unchecked += delegate { PlanningParametersChanged(); };
            // Runs after the handlers are attached; the sync flag stops the initial values from
            // marking the plan stale.
            SyncModernParameters();
            _planningSplit = new Grid(); _planningSplit.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.55, GridUnitType.Star) }); _planningSplit.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) }); _planningSplit.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var tablePanel = new Grid(); tablePanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); tablePanel.RowDefinitions.Add(new RowDefinition());
            // The details button switches the compact layout from the table to the detail card; in
            // the wide layout it is hidden.
            _planningTableHeading = new DockPanel { Margin = new Thickness(14, 16, 14, 12) }; _planningDetailsButton = PlanButton("Деталі →", () => { _planningShowingDetails = true; UpdateModernPlanningLayout(); }); DockPanel.SetDock(_planningDetailsButton, Dock.Right); _planningTableHeading.Children.Add(_planningDetailsButton);
            var tableTitles = new StackPanel(); _planningTableTitle = PlanText("Рекомендації", 22, true); tableTitles.Children.Add(_planningTableTitle); _planningCalculated = PlanText("", 11, false, "MutedBrush"); tableTitles.Children.Add(_planningCalculated); _planningTableHeading.Children.Add(tableTitles); tablePanel.Children.Add(_planningTableHeading);
            // Columns are rebuilt before the grid is placed, because the modern grid replaces
            // three columns and reorders all of them.
            ConfigureModernPlanningTable(); Grid.SetRow(ResultsGrid, 1); tablePanel.Children.Add(ResultsGrid); _planningTableCard = ModernWorkspaceUi.Surface(tablePanel, 0); _planningSplit.Children.Add(_planningTableCard);
            var details = new StackPanel { Margin = new Thickness(14) }; var header = new DockPanel { };
            _planningBack = ModernWorkspaceUi.Button("← Таблиця", () => { _planningShowingDetails = false; UpdateModernPlanningLayout(); }); DockPanel.SetDock(_planningBack, Dock.Left); header.Children.Add(_planningBack);
            var detailMenuButton = ModernWorkspaceUi.Button("⋯", () => { }); DockPanel.SetDock(detailMenuButton, Dock.Right); header.Children.Add(detailMenuButton);
            // The "⋯" menu offers the rule editor, product card and help; its rule and product
            // items are bound later to the matching buttons' IsEnabled.
            var detailMenu = new ContextMenu { }; var ruleMenuItem = PlanMenu(detailMenu, "Правило товару", EditRule); var productMenuItem = PlanMenu(detailMenu, "Картка товару", OpenPlanningProduct); PlanMenu(detailMenu, "Довідка", () => ModuleHelp.Open(this, "auto-replenishment")); detailMenuButton.Click += delegate { detailMenu.PlacementTarget = detailMenuButton; detailMenu.IsOpen = true; };
            _title.FontSize = 20; header.Children.Add(_title); details.Children.Add(header);
            _planningSelectedCode = PlanText("", 13, false, "MutedBrush"); _planningSelectedCode.Margin = new Thickness(0, 5, 0, 8); details.Children.Add(_planningSelectedCode);
            var detailFacts = new Grid(); detailFacts.ColumnDefinitions.Add(new ColumnDefinition()); detailFacts.ColumnDefinitions.Add(new ColumnDefinition());
            var leftFacts = new StackPanel { Margin = new Thickness(0, 0, 10, 0) }; var rightFacts = new StackPanel { Margin = new Thickness(10, 0, 0, 0) }; detailFacts.Children.Add(leftFacts); PlanPut(detailFacts, rightFacts, 1);
            _planningSupplierValue = PlanFact(leftFacts, "Постачальник"); _planningCostValue = PlanFact(leftFacts, "Закупівельна ціна"); _planningSoldValue = PlanFact(leftFacts, "Продано за період"); _planningDailyValue = PlanFact(leftFacts, "Середній попит"); _planningCoverValue = PlanFact(leftFacts, "Покриття");
            // The two rule labels are kept in fields, because UpdateModernPlanningSelected renames
            // them according to the rule's method.
            _planningMethod = PlanFact(rightFacts, "Правило товару"); _planningRuleFirstLabel = PlanText("Мінімум", 12, false, "MutedBrush"); _planningRuleSecondLabel = PlanText("Максимум", 12, false, "MutedBrush"); _planningRuleFirstValue = PlanFact(rightFacts, _planningRuleFirstLabel); _planningRuleSecondValue = PlanFact(rightFacts, _planningRuleSecondLabel); _planningPackValue = PlanFact(rightFacts, "Кратність"); _planningLeadValue = PlanFact(rightFacts, "Постачання"); _planningSafetyValue = PlanFact(rightFacts, "Страховий запас");
            // The warning colour is picked once, from the panel brush present at build time.
            details.Children.Add(detailFacts); _warning.Foreground = PlanningWarningBrush(); _warning.Margin = new Thickness(0, 10, 0, 0); details.Children.Add(_warning);
            var explanationPanel = new StackPanel { Children = { PlanText("ⓘ  Пояснення розрахунку", 13, true) } }; _explanation.FontSize = 12; _explanation.Margin = new Thickness(0, 6, 0, 0); _planningCalculationSummary = PlanText("", 12, false, "TextBrush"); _planningCalculationSummary.Margin = new Thickness(0, 6, 0, 4); explanationPanel.Children.Add(_planningCalculationSummary);
            var explanationScroll = ModernWorkspaceUi.Scroll(_explanation); explanationScroll.MaxHeight = 110; var explanation = new Expander { Header = "Повний розрахунок", FontSize = 12, Content = explanationScroll }; explanationPanel.Children.Add(explanation);
            var explanationSurface = ModernWorkspaceUi.Surface(explanationPanel, 8); explanationSurface.Background = StockTransferWorkspaceView.Tint("AccentBrush", 0.06); explanationSurface.Margin = new Thickness(0, 10, 0, 10); details.Children.Add(explanationSurface);
            details.Children.Add(PlanText("Кількість до замовлення", 13, true));
            var applyPanel = new Grid { Margin = new Thickness(0, 6, 0, 8) }; applyPanel.ColumnDefinitions.Add(new ColumnDefinition()); applyPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); _quantity.FontSize = 14; _quantity.MinHeight = 42; _quantity.Padding = new Thickness(10, 6, 10, 6); applyPanel.Children.Add(_quantity); _planningApply = PlanButton("Застосувати", ApplyQuantity, true); _planningApply.MinHeight = 40; _planningApply.Margin = new Thickness(10, 0, 0, 0); PlanPut(applyPanel, _planningApply, 1); details.Children.Add(applyPanel);
            var actionsGrid = new Grid(); actionsGrid.ColumnDefinitions.Add(new ColumnDefinition()); actionsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            _planningRule = PlanButton("Правило товару", EditRule, false, "\uE713"); _planningRule.FontSize = 12; _planningRule.MinWidth = 0; _planningRule.MinHeight = 36; _planningRule.Padding = new Thickness(8, 6, 8, 6);
            _planningProduct = PlanButton("Картка товару", OpenPlanningProduct, false, "\uE7B8"); _planningProduct.FontSize = 12; _planningProduct.MinWidth = 0; _planningProduct.MinHeight = 36; _planningProduct.Padding = new Thickness(8, 6, 8, 6); _planningProduct.Margin = new Thickness(0);
            actionsGrid.Children.Add(_planningRule); PlanPut(actionsGrid, _planningProduct, 1); details.Children.Add(actionsGrid);
            // Binding happens here because the buttons are created after the menu items.
            ruleMenuItem.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled") { Source = _planningRule }); productMenuItem.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled") { Source = _planningProduct });
            // Only the detail card goes into split column 2; column 1 is the fixed gap.
            _planningDetailScroll = ModernWorkspaceUi.Scroll(details); _planningDetailCard = ModernWorkspaceUi.Surface(_planningDetailScroll, 0); PlanPut(_planningSplit, _planningDetailCard, 2); Grid.SetRow(_planningSplit, 2); _planningRoot.Children.Add(_planningSplit);
            // Footer rows: the action bar, then the note, then the status.
            // UpdateModernPlanningLayout hides the note as child 1 of this grid.
            var footer = new Grid(); footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var footerInner = new Grid(); footerInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); footerInner.ColumnDefinitions.Add(new ColumnDefinition()); footerInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _planningFooterButtons = new WrapPanel { VerticalAlignment = VerticalAlignment.Center }; _planningFooterButtons.Children.Add(PlanButton("Обрати видимі", () => SelectVisible(true))); _planningFooterButtons.Children.Add(PlanButton("Скинути вибір", () => SelectVisible(false))); footerInner.Children.Add(_planningFooterButtons);
            var summaryPanel = new StackPanel { Margin = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center }; _planningSelection = PlanText("Обрано 0 товарів", 14, true, "TextBrush"); summaryPanel.Children.Add(_planningSelection);
            _planningBudgetLine = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) }; _planningSum = PlanText("", 13, true); _planningBudgetValue = PlanText("", 13, false, "MutedBrush"); _planningRemaining = PlanText("", 13, true, "SuccessBrush"); foreach (var item in new[] { _planningSum, _planningBudgetValue, _planningRemaining }) { item.Margin = new Thickness(0, 0, 16, 0); _planningBudgetLine.Children.Add(item); }
            summaryPanel.Children.Add(_planningBudgetLine); PlanPut(footerInner, summaryPanel, 1);
            // The draft button replaces the classic one in the shared field, so Summary enables it
            // in the same way.
            _create = PlanButton("Перевірити план", CreateDrafts, true, "\uE73E"); _create.MinWidth = 190; _create.MinHeight = 48; _create.Margin = new Thickness(0); PlanPut(footerInner, _create, 2); footer.Children.Add(footerInner);
            var footerNote = PlanText("ⓘ  Обрані товари поза фільтром також враховано. Створюються лише чернетки замовлень.", 12, false, "MutedBrush"); footerNote.Margin = new Thickness(0, 12, 0, 0); Grid.SetRow(footerNote, 1); footer.Children.Add(footerNote);
            _status.Margin = new Thickness(0, 6, 0, 0); _status.TextWrapping = TextWrapping.Wrap; Grid.SetRow(_status, 2); footer.Children.Add(_status);
            _planningFooter = ModernWorkspaceUi.Surface(footer, 14); _planningFooter.Margin = new Thickness(0, 14, 0, 0); Grid.SetRow(_planningFooter, 3); _planningRoot.Children.Add(_planningFooter);
            // Every size change reruns the responsive layout; elements are moved only when compact
            // mode actually flips.
            Content = _planningRoot; SizeChanged += delegate { UpdateModernPlanningLayout(); }; ApplyColumns(); UpdateModernPlanningSelected(); UpdateModernPlanningLayout();
        }
        /// <summary>
        /// Picks a readable warning colour for the current theme. The red channel of the panel
        /// brush stands in for brightness: below 100 counts as a dark panel and gets a light
        /// colour, anything else a dark one. A brush that is not a solid colour is treated as
        /// light.
        /// </summary>
        private static Brush PlanningWarningBrush()
        {
            SolidColorBrush panel = ModernWorkspaceUi.Brush("PanelBrush") as SolidColorBrush; byte luminance = panel == null ? (byte)255 : panel.Color.R;
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(luminance < 100 ? "#FFD482" : "#925500"));
        }
        /// <summary>
        /// Builds a check box look of a 20×20 rounded box with a tick that appears when checked.
        /// The named box and mark are the targets of the trigger setters, so their names must match
        /// the TargetName values below.
        /// </summary>
        private static Style PlanningSelectionStyle()
        {
            var style = new Style(typeof(CheckBox));
            style.Setters.Add(new Setter(Control.ForegroundProperty, ModernWorkspaceUi.Brush("TextBrush")));
            style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(UIElement.FocusableProperty, true));

            var dock = new FrameworkElementFactory(typeof(DockPanel));
            // Named "SelectionBox" so triggers can recolour it.
            var box = new FrameworkElementFactory(typeof(Border), "SelectionBox");
            box.SetValue(DockPanel.DockProperty, Dock.Left);
            box.SetValue(FrameworkElement.WidthProperty, 20.0);
            box.SetValue(FrameworkElement.HeightProperty, 20.0);
            box.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            box.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            box.SetValue(Border.BorderBrushProperty, ModernWorkspaceUi.Brush("BorderBrush"));
            box.SetValue(Border.BackgroundProperty, ModernWorkspaceUi.Brush("FieldBrush"));
            // The tick starts collapsed and only the checked trigger shows it.
            var mark = new FrameworkElementFactory(typeof(TextBlock), "SelectionMark");
            mark.SetValue(TextBlock.TextProperty, "✓"); mark.SetValue(TextBlock.FontSizeProperty, 15.0);
            mark.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold); mark.SetValue(TextBlock.ForegroundProperty, Brushes.White);
            mark.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            mark.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            mark.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            box.AppendChild(mark);
            dock.AppendChild(box);
            var label = new FrameworkElementFactory(typeof(ContentPresenter));
            label.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
            label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The label shows the check box's own Content through a TemplatedParent binding.
            label.SetBinding(ContentPresenter.ContentProperty, new Binding("Content") { RelativeSource = RelativeSource.TemplatedParent });
            dock.AppendChild(label);

            var template = new ControlTemplate(typeof(CheckBox)) { VisualTree = dock };
            // Checked state fills the box with the accent colour and shows the tick.
            var checkedTrigger = new Trigger { Property = Primitives.ToggleButton.IsCheckedProperty, Value = true };
            checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, ModernWorkspaceUi.Brush("AccentBrush"), "SelectionBox"));
            checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, ModernWorkspaceUi.Brush("AccentBrush"), "SelectionBox"));
            checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "SelectionMark"));
            template.Triggers.Add(checkedTrigger);
            // A disabled box is shown at half opacity, e.g. rows that cannot be ordered when the
            // tick is bound to CanOrder.
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false }; disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5)); template.Triggers.Add(disabled);
            // Keyboard focus gives the box an accent border, so focus stays visible on an
            // unchecked box.
            var focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true }; focused.Setters.Add(new Setter(Border.BorderBrushProperty, ModernWorkspaceUi.Brush("AccentBrush"), "SelectionBox")); template.Triggers.Add(focused);
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }
        /// <summary>
        /// Adds a label/value row to a fact column and returns the value block to fill later.
        /// </summary>
        private static TextBlock PlanFact(Panel parent, string label) { return PlanFact(parent, PlanText(label, 12, false, "MutedBrush")); }
        /// <summary>
        /// This overload takes a ready label, so a caller can keep the label and change its text
        /// later.
        /// </summary>
        private static TextBlock PlanFact(Panel parent, TextBlock label)
        {
            var row = new Grid { MinHeight = 22 }; row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) }); row.ColumnDefinitions.Add(new ColumnDefinition());
            // The value starts as "—", does not wrap, and carries its own text as a tooltip, so
            // values cut by the ellipsis can still be read.
            label.Margin = new Thickness(0, 3, 6, 3); row.Children.Add(label); var value = PlanText("—", 12, true); value.TextWrapping = TextWrapping.NoWrap; value.TextTrimming = TextTrimming.CharacterEllipsis; value.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Text") { Source = value }); PlanPut(row, value, 1); parent.Children.Add(row); return value;
        }
        /// <summary>
        /// Reacts to edits in the modern parameter boxes. The guard ignores changes written by
        /// SyncModernParameters. A real edit marks the plan stale, which disables draft creation
        /// until recalculation.
        /// </summary>
        private void PlanningParametersChanged()
        {
            if (_syncingPlanningParameters || _planningRoot == null) return;
            _planningParametersDirty = true; _stale = true;
            _status.Text = "Параметри змінено — натисніть «Розрахувати». Поточний план ще не оновлено."; Summary();
        }
        /// <summary>
        /// Reads the parameter boxes into a copy of the options and validates them. It throws on
        /// bad input and leaves _options unchanged until the caller commits the result.
        /// </summary>
        private ReplenishmentOptions ReadModernPlanningOptions()
        {
            var options = _options.Copy();
            options.SalesDays = ReplenishmentUi.Integer(_planningSalesDays.Text, "Період продажів");
            options.SafetyDays = ReplenishmentUi.Integer(_planningSafetyDays.Text, "Страховий запас");
            options.Budget = ReplenishmentUi.Number(_planningBudget.Text, "Бюджет");
            options.IncludeDrafts = _planningIncludeDrafts.IsChecked == true;
            // Validate runs on the complete copy, so a value that is only wrong together with
            // others is caught before anything is committed.
            options.Validate();
            return options;
        }
        /// <summary>
        /// The "calculate" action of the modern layout. Input is parsed before the discard
        /// question, so a typing error is reported without asking anything.
        /// </summary>
        private void CalculateModernPlan()
        {
            try
            {
                // New options are kept in a local until the user agrees to discard manual edits;
                // saying No leaves both the plan and _options unchanged.
                var options = ReadModernPlanningOptions();
                if (!DiscardEdits()) return;
                _options = options; CurrentLoad = ReloadAsync();
            }
            catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
        }
        /// <summary>
        /// Opens the full options dialog starting from the boxes' current text, so unsaved edits
        /// carry over. If the dialog is cancelled, _options and the boxes stay as they were.
        /// </summary>
        private void OpenModernPlanningOptions()
        {
            try
            {
                // Invalid box contents stop here with an error, before the dialog opens.
                var draft = ReadModernPlanningOptions(); if (!DiscardEdits()) return;
                var window = new ReplenishmentOptionsWindow(draft) { Owner = Window.GetWindow(this) };
                if (window.ShowDialog() == true) { _options = window.Value; SyncModernParameters(); CurrentLoad = ReloadAsync(); }
            }
            catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
        }
        /// <summary>
        /// Writes the current options into the parameter boxes under the sync flag so the
        /// TextChanged and Checked handlers do not mark the plan stale, then clears the dirty flag.
        /// In the classic layout the boxes do not exist and nothing happens.
        /// </summary>
        private void SyncModernParameters()
        {
            if (_planningSalesDays == null) return;
            _syncingPlanningParameters = true;
            // The budget is written with two decimals, e.g. 1500 becomes "1500.00" with the
            // current culture's decimal separator.
            try { _planningSalesDays.Text = _options.SalesDays.ToString(); _planningSafetyDays.Text = _options.SafetyDays.ToString(); _planningBudget.Text = _options.Budget.ToString("0.00"); _planningIncludeDrafts.IsChecked = _options.IncludeDrafts; _planningParametersDirty = false; }
            finally { _syncingPlanningParameters = false; }
        }
        /// <summary>
        /// Opens the product card for the highlighted row after checking products.view, unlike the
        /// classic button, which opens it without that check.
        /// </summary>
        private void OpenPlanningProduct()
        {
            try { PermissionService.Demand(_user, "products.view", "переглядати картку товару"); var row = Selected(); if (row != null) new ProductInfoWindow(_user, row.ProductId) { Owner = Window.GetWindow(this) }.ShowDialog(); }
            catch (Exception exception) { ReplenishmentUi.Error(this, exception); }
        }
        /// <summary>
        /// Turns the shared table into the modern one. It replaces column 0 with the styled tick,
        /// column 2 with a combined product cell and column 5 with an inline quantity editor,
        /// adjusts widths and headers, and reorders columns by their fixed indexes. It must run
        /// before ApplyColumns, because the replaced template columns are then shown or hidden by
        /// ApplyModernPlanningColumns.
        /// </summary>
        private void ConfigureModernPlanningTable()
        {
            // The modern grid gets a name distinct from the classic one.
            ResultsGrid.Name = "ReplenishmentPlanModernV1_" + _user.Id;
            DataGridColumnLayoutBehavior.SetPreserveStarSizing(ResultsGrid, true);
            ResultsGrid.FontSize = 14; ResultsGrid.RowHeight = 68; ResultsGrid.RowHeaderWidth = 0; ResultsGrid.BorderThickness = new Thickness(0);
            var rowStyle = StockTransferWorkspaceView.TransferRowStyle(68);
            // Rows with a warning grow from 68 to 88 pixels to fit the extra warning line in the
            // product cell.
            var warningRow = new DataTrigger { Binding = new Binding("Warning") { Converter = new ReplenishmentHasWarningConverter() }, Value = true };
            warningRow.Setters.Add(new Setter(FrameworkElement.HeightProperty, 88d));
            rowStyle.Triggers.Add(warningRow);
            var warningRowBackground = new MultiDataTrigger();
            warningRowBackground.Conditions.Add(new Condition(new Binding("Warning") { Converter = new ReplenishmentHasWarningConverter() }, true));
            // This IsSelected binds to the DataGridRow itself (the highlighted row), not to the
            // plan row's tick, so the highlight colour wins over the warning tint.
            warningRowBackground.Conditions.Add(new Condition(new Binding("IsSelected") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) }, false));
            warningRowBackground.Setters.Add(new Setter(Control.BackgroundProperty, StockTransferWorkspaceView.Tint("WarningBrush", 0.14)));
            rowStyle.Triggers.Add(warningRowBackground);
            ResultsGrid.RowStyle = rowStyle; ResultsGrid.CellStyle = StockTransferWorkspaceView.TransferCellStyle();
            var headerStyle = StockTransferWorkspaceView.TransferHeaderStyle(); headerStyle.Setters.Add(new Setter(Control.FontSizeProperty, 11.0)); headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 8, 6, 8))); ResultsGrid.ColumnHeaderStyle = headerStyle;
            var select = new FrameworkElementFactory(typeof(CheckBox)); select.SetValue(FrameworkElement.StyleProperty, PlanningSelectionStyle()); select.SetBinding(Primitives.ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // With edit permission a row can be ticked only when it CanOrder; without permission
            // every tick is disabled.
            if (PermissionService.Has(_user, "purchases.edit")) select.SetBinding(UIElement.IsEnabledProperty, new Binding("CanOrder")); else select.SetValue(UIElement.IsEnabledProperty, false);
            select.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center); select.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Column 0 is replaced; the classic tick column created in CreateResultsTable is
            // discarded.
            var selectStyle = StockTransferWorkspaceView.TransferCellStyle(); selectStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6))); ResultsGrid.Columns[0] = new DataGridTemplateColumn { Header = "✓", Width = new DataGridLength(44), MinWidth = 40, CellStyle = selectStyle, CellTemplate = new DataTemplate { VisualTree = select } };
            var product = new FrameworkElementFactory(typeof(StackPanel)); product.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            var name = new FrameworkElementFactory(typeof(TextBlock)); name.SetBinding(TextBlock.TextProperty, new Binding("ProductName")); name.SetBinding(FrameworkElement.ToolTipProperty, new Binding("ProductName")); name.SetValue(TextBlock.FontSizeProperty, 14.0); name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold); name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis); name.SetValue(TextBlock.ForegroundProperty, ModernWorkspaceUi.Brush("TextBrush")); product.AppendChild(name);
            var code = new FrameworkElementFactory(typeof(TextBlock)); var codeBinding = new MultiBinding { StringFormat = "{0} · {1}" }; codeBinding.Bindings.Add(new Binding("InternalCode")); codeBinding.Bindings.Add(new Binding("UnitName")); code.SetBinding(TextBlock.TextProperty, codeBinding); code.SetValue(TextBlock.FontSizeProperty, 12.0); code.SetValue(TextBlock.ForegroundProperty, ModernWorkspaceUi.Brush("MutedBrush")); code.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 5, 0, 0)); product.AppendChild(code);
            // The warning line shows the localised warning text after a warning sign and uses the
            // same theme-dependent colour as the detail pane.
            var warning = new FrameworkElementFactory(typeof(TextBlock)); warning.SetBinding(TextBlock.TextProperty, new Binding("Warning") { Converter = new LocalizedCaptionConverter(), StringFormat = "⚠  {0}" }); warning.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Warning") { Converter = new LocalizedCaptionConverter() }); warning.SetValue(TextBlock.FontSizeProperty, 11.0); warning.SetValue(TextBlock.ForegroundProperty, PlanningWarningBrush()); warning.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis); warning.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 5, 0, 0));
            // The warning line is collapsed unless the converter reports a warning, so ordinary
            // rows keep two lines.
            var warningStyle = new Style(typeof(TextBlock)); warningStyle.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed)); var hasWarning = new DataTrigger { Binding = new Binding("Warning") { Converter = new ReplenishmentHasWarningConverter() }, Value = true }; hasWarning.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible)); warningStyle.Triggers.Add(hasWarning); warning.SetValue(FrameworkElement.StyleProperty, warningStyle);
            product.AppendChild(warning);
            // Column 2 becomes a template column that shows name, code and unit together. It still
            // sorts by product name and copies the internal code to the clipboard.
            ResultsGrid.Columns[2] = new DataGridTemplateColumn { Header = "Товар / код", Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 190, CellTemplate = new DataTemplate { VisualTree = product }, SortMemberPath = "ProductName", ClipboardContentBinding = new Binding("InternalCode") };
            ResultsGrid.Columns[2].CellStyle = StockTransferWorkspaceView.TransferFirstCellStyle();
            // Inline editor for the order quantity. The binding is OneWay, so typing never changes
            // the row directly; the value is committed on Enter or when focus leaves, through
            // CommitModernRowQuantity, which goes through ApplyQuantity's validation.
            var quantity = new FrameworkElementFactory(typeof(TextBox));
            quantity.SetBinding(TextBox.TextProperty, new Binding("OrderQuantity") { Mode = BindingMode.OneWay, StringFormat = "0.###" });
            quantity.SetValue(Control.FontSizeProperty, 14.0); quantity.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Center); quantity.SetValue(Control.PaddingProperty, new Thickness(6, 3, 6, 3)); quantity.SetValue(FrameworkElement.MinHeightProperty, 36.0); quantity.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            quantity.SetValue(FrameworkElement.ToolTipProperty, "Введіть кількість і натисніть Enter або перейдіть до іншого поля.");
            // Rows that cannot be ordered get a read-only editor through the inverse converter;
            // without edit permission all editors are read-only.
            if (PermissionService.Has(_user, "purchases.edit")) quantity.SetBinding(Primitives.TextBoxBase.IsReadOnlyProperty, new Binding("CanOrder") { Converter = new ReplenishmentBooleanInverseConverter() });
            else quantity.SetValue(Primitives.TextBoxBase.IsReadOnlyProperty, true);
            // On focus, the editor's Tag records the product it was showing. On commit, that Tag
            // is compared with the current row, so a recycled editor that now shows another row
            // does not write into it. Enter commits and marks the key handled so the grid does not
            // move to the next row.
            quantity.AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((s, e) => { var box = (TextBox)s; box.Tag = (box.DataContext as ReplenishmentPlanRow)?.ProductId; })); quantity.AddHandler(Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((s, e) => CommitModernRowQuantity((TextBox)s))); quantity.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler((s, e) => { if (e.Key == Key.Return) { CommitModernRowQuantity((TextBox)s); e.Handled = true; } }));
            // The quantity column still sorts by OrderQuantity and copies the raw quantity.
            ResultsGrid.Columns[5] = new DataGridTemplateColumn { Header = new TextBlock { Text = "До замовлення", TextWrapping = TextWrapping.Wrap, Width = 86, FontSize = 11 }, Width = new DataGridLength(100), MinWidth = 90, CellTemplate = new DataTemplate { VisualTree = quantity }, SortMemberPath = "OrderQuantity", ClipboardContentBinding = new Binding("OrderQuantity") };
            ResultsGrid.Columns[3].Width = new DataGridLength(70); ResultsGrid.Columns[4].Width = new DataGridLength(100); ResultsGrid.Columns[4].Header = "Рекомендовано"; ResultsGrid.Columns[6].Width = new DataGridLength(100); ResultsGrid.Columns[6].Header = LocalizationService.T("Сума, ₴"); ResultsGrid.Columns[9].Width = new DataGridLength(75); ResultsGrid.Columns[10].Width = new DataGridLength(75); ResultsGrid.Columns[9].Header = "Замовлено"; ResultsGrid.Columns[10].Header = "Чернетки";
            // Quantity text columns switch from N3 to "0.###", so 2.500 shows as "2.5" instead of
            // "2.500".
            foreach (DataGridTextColumn column in ResultsGrid.Columns.OfType<DataGridTextColumn>())
            {
                var binding = column.Binding as Binding; if (binding != null && binding.StringFormat == "N3") binding.StringFormat = "0.###";
            }
            // Display order by original index: tick, product, stock, incoming, drafts, suggestion,
            // quantity, total, code, supplier, category, sold, cover, method, note. The code
            // column comes after the total and is hidden anyway, since the code is shown under the
            // product name.
            int[] order = { 0, 2, 3, 9, 10, 4, 5, 6, 1, 7, 8, 11, 12, 13, 14 };
            for (int i = 0; i < order.Length; i++) ResultsGrid.Columns[order[i]].DisplayIndex = i;
        }
        /// <summary>
        /// Commits an inline quantity edit through the shared editor and ApplyQuantity, then resets
        /// the cell to the row's real value.
        /// </summary>
        private void CommitModernRowQuantity(TextBox editor)
        {
            var row = editor.DataContext as ReplenishmentPlanRow;
            // Nothing is committed for a read-only editor, during a load or save, or when the
            // editor no longer shows the product recorded when it was focused.
            if (row == null || editor.IsReadOnly || _loading || _saving || !(editor.Tag is long) || (long)editor.Tag != row.ProductId) return;
            string text = editor.Text; decimal value;
            // Text equal to the current quantity is ignored, so tabbing through the column does
            // not validate or tick rows. A comma is read as the decimal point: with a quantity of
            // 5, typing "5,0" parses to 5.0, which equals 5, so nothing happens. Text that does
            // not parse is passed on and rejected by ApplyQuantity.
            if (decimal.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) && value == row.OrderQuantity) return;
            // The row is highlighted first, because the selection change runs ShowSelected, which
            // overwrites the shared editor with the row's old quantity; the typed text is copied
            // in after that.
            ResultsGrid.SelectedItem = row; _quantity.Text = text; ApplyQuantity();
            // Refreshing the target makes the cell show the row's value again, e.g. the old
            // quantity after a rejected entry or the normalised form of an accepted one.
            var expression = editor.GetBindingExpression(TextBox.TextProperty); if (expression != null) expression.UpdateTarget();
        }
        /// <summary>
        /// Handles the three template columns that ApplyColumns skips: the code column stays
        /// hidden, the combined product column stays visible, and the inline quantity column
        /// follows the OrderQuantity key.
        /// </summary>
        private void ApplyModernPlanningColumns()
        {
            if (_planningRoot == null) return;
            // VisibleColumns is read without a null check; the constructor fills it with a default
            // list when it is null.
            ResultsGrid.Columns[1].Visibility = Visibility.Collapsed; ResultsGrid.Columns[2].Visibility = Visibility.Visible; ResultsGrid.Columns[5].Visibility = _options.VisibleColumns.Contains("OrderQuantity") ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Modern column chooser built from the fixed key and title arrays. Unlike the classic one,
        /// it closes only when saving succeeds; on failure the new columns are already applied and
        /// the dialog stays open.
        /// </summary>
        private void ShowModernPlanningColumns()
        {
            var dialog = new Window { Title = "Колонки плану поповнення", Width = 430, Height = 570, MinWidth = 320, MinHeight = 330, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var content = new StackPanel { Margin = new Thickness(14) };
            var boxes = new Dictionary<string, CheckBox>();
            // Code and product name are shown ticked and disabled because they are always visible.
            for (int i = 0; i < _planningColumnKeys.Length; i++)
            {
                string key = _planningColumnKeys[i]; bool required = key == "InternalCode" || key == "ProductName";
                var box = new CheckBox { Content = _planningColumnTitles[i], IsChecked = required || _options.VisibleColumns.Contains(key), IsEnabled = !required, Margin = new Thickness(0, 0, 0, 8) };
                boxes.Add(key, box); content.Children.Add(box);
            }
            content.Children.Add(PlanButton("Застосувати", delegate
            {
                _options.VisibleColumns = boxes.Where(delegate(KeyValuePair<string, CheckBox> x) { return x.Value.IsChecked == true; }).Select(delegate(KeyValuePair<string, CheckBox> x) { return x.Key; }).ToList();
                ApplyColumns();
                // Setting DialogResult closes the modal dialog.
                try { _settings.Save(_user.Id, _options); dialog.DialogResult = true; }
                catch (Exception exception) { ReplenishmentUi.Error(dialog, exception); }
            }, true));
            dialog.Content = ModernWorkspaceUi.Scroll(content);
            ReplenishmentUi.FitDialog(dialog);
            dialog.ShowDialog();
        }
        /// <summary>
        /// Fills the modern detail card from the highlighted row, or shows dashes when nothing is
        /// highlighted, and sets which detail actions are available.
        /// </summary>
        private void UpdateModernPlanningSelected()
        {
            if (_planningRoot == null) return;
            // Overwrites the title set by ShowSelected, showing only the product name in the
            // modern card.
            var row = Selected(); _title.Text = (row == null ? null : row.ProductName) ?? "Оберіть товар";
            UiLocalizationBehavior.SetDataText(_planningSelectedCode, row == null ? LocalizationService.T("Пояснення рекомендації та правило поповнення") : row.InternalCode + " · " + row.UnitName);
            _warning.Visibility = string.IsNullOrWhiteSpace(row == null ? null : row.Warning) ? Visibility.Collapsed : Visibility.Visible;
            _explanation.ToolTip = row == null ? null : row.Explanation;
            // Explains the stock figure used for the plan. For example, with stock 3, incoming 2,
            // drafts 1 and IncludeDrafts on, the second line reads "Залишок 3 + замовлено 2 +
            // чернетки 1"; with IncludeDrafts off the drafts are named as not counted.
            _planningCalculationSummary.Text = row == null ? "Оберіть товар для пояснення." : "Доступно для плану: " + row.EffectiveStock.ToString("0.###") + " " + row.UnitName + ". Рекомендовано: " + row.SuggestedQuantity.ToString("0.###") + " " + row.UnitName + ".\nЗалишок " + row.Stock.ToString("0.###") + " + замовлено " + row.Incoming.ToString("0.###") + (_options.IncludeDrafts ? " + чернетки " + row.Drafts.ToString("0.###") : "; чернетки не враховано") + ".";
            _planningSupplierValue.Text = (row == null ? null : row.SupplierName) ?? "—"; _planningCostValue.Text = row == null ? "—" : row.UnitCost.ToString("N2") + LocalizationService.T(" ₴"); _planningSoldValue.Text = row == null ? "—" : row.Sold.ToString("0.###") + " " + row.UnitName; _planningDailyValue.Text = row == null ? "—" : row.DailySales.ToString("0.###") + " " + row.UnitName + "/дн."; _planningCoverValue.Text = row == null || row.DaysCover == null ? "—" : row.DaysCover.Value.ToString("0.#") + " дн.";
            var rule = row == null ? null : row.Rule; _planningMethod.Text = (row == null ? null : row.MethodDisplay) ?? "—";
            // The two rule rows change meaning by method: DaysCover shows target days and "by
            // demand"; ReorderPoint shows the reorder point and the fixed batch; any other method
            // shows minimum and maximum.
            _planningRuleFirstLabel.Text = rule == null ? "Мінімум" : (rule.Method == "DaysCover" ? "Цільовий запас" : (rule.Method == "ReorderPoint" ? "Точка замовлення" : "Мінімум"));
            _planningRuleSecondLabel.Text = rule == null ? "Максимум" : (rule.Method == "DaysCover" ? "Метод" : (rule.Method == "ReorderPoint" ? "Фіксована партія" : "Максимум"));
            // For DaysCover the target days get a day suffix; for the other methods the chosen
            // quantity is formatted without trailing zeros.
            _planningRuleFirstValue.Text = rule == null ? "—" : (rule.Method == "DaysCover" ? rule.TargetDays + " дн." : (rule.Method == "ReorderPoint" ? rule.ReorderPoint : rule.MinimumQuantity).ToString("0.###"));
            _planningRuleSecondValue.Text = rule == null ? "—" : (rule.Method == "DaysCover" ? "За попитом" : (rule.Method == "ReorderPoint" ? rule.ReorderQuantity : rule.MaximumQuantity).ToString("0.###"));
            _planningPackValue.Text = rule == null ? "—" : rule.PackSize.ToString("0.###") + " " + row.UnitName; _planningLeadValue.Text = rule == null ? "—" : rule.LeadDays + " дн."; _planningSafetyValue.Text = _options.SafetyDays + " дн.";
            // The shared editor becomes read-only whenever Apply is disabled, so a row that cannot
            // be ordered cannot be edited from the detail card either.
            _planningApply.IsEnabled = row != null && row.CanOrder && PermissionService.Has(_user, "purchases.edit"); _planningRule.IsEnabled = row != null && PermissionService.Has(_user, "purchases.edit"); _planningProduct.IsEnabled = row != null && PermissionService.Has(_user, "products.view"); _planningDetailsButton.IsEnabled = row != null; _quantity.IsReadOnly = !_planningApply.IsEnabled;
        }
        /// <summary>
        /// Refreshes the modern footer totals, table title, control enablement, status visibility
        /// and the four filter chips. It runs on every Summary call, so chip contents are rebuilt
        /// each time.
        /// </summary>
        private void UpdateModernPlanningSummary()
        {
            if (_planningRoot == null) return;
            // As in Summary, every ticked row counts, including rows hidden by the filter.
            var selected = _plan == null ? new List<ReplenishmentPlanRow>() : _plan.Rows.Where(delegate(ReplenishmentPlanRow x) { return x.IsSelected; }).ToList();
            decimal total = selected.Sum(delegate(ReplenishmentPlanRow x) { return x.Total; });
            // Suppliers are counted from the rules of the ticked rows; rows whose rule has no
            // positive supplier id are left out.
            int suppliers = selected.Where(delegate(ReplenishmentPlanRow x) { return x.Rule != null && x.Rule.SupplierId > 0; }).Select(delegate(ReplenishmentPlanRow x) { return x.Rule.SupplierId; }).Distinct().Count();
            _planningSelection.Text = _planningCompact ? "Обрано: " + selected.Count + " · " + total.ToString("N2") + LocalizationService.T(" ₴") : "Обрано: " + selected.Count + " товарів · " + suppliers + " постачальників";
            // The remaining budget can go negative and then turns red. For example, a budget of
            // 1000 with ticked totals of 1200 shows a remainder of -200.00 in the error colour;
            // with a budget of 0 the remainder line stays empty.
            _planningSum.Text = "Сума: " + total.ToString("N2") + LocalizationService.T(" ₴"); _planningBudgetValue.Text = _options.Budget > 0 ? "Бюджет: " + _options.Budget.ToString("N2") + LocalizationService.T(" ₴") : "Бюджет: без ліміту"; _planningRemaining.Text = _options.Budget > 0 ? "Залишок: " + (_options.Budget - total).ToString("N2") + LocalizationService.T(" ₴") : ""; _planningRemaining.Foreground = ModernWorkspaceUi.Brush(_options.Budget > 0 && total > _options.Budget ? "ErrorBrush" : "SuccessBrush");
            _planningTableTitle.Text = "Рекомендації (" + ResultsGrid.Items.Count + ")"; _planningCalculated.Text = _plan == null ? "Розрахунок ще не виконано" : "Розраховано " + _plan.CalculatedLocal.ToString("HH:mm");
            // Internal panel: stay disabled (not collapsed) while a calculation or draft save is in flight.
            _planningParameterFields.IsEnabled = _warehouse.IsEnabled = !_loading && !_saving; ResultsGrid.IsEnabled = !_loading && !_saving; _planningCalculate.IsEnabled = !_loading && !_saving; _planningOptions.IsEnabled = !_loading && !_saving; _planningExport.IsEnabled = !_loading && _plan != null && PermissionService.Has(_user, "reports.export");
            // The status line shows only when there is something to report: a running load, a
            // stale plan, edited parameters, an error, or a save failure note. A routine
            // "Розраховано" message stays hidden because the table heading already shows the time.
            _status.Visibility = !string.IsNullOrWhiteSpace(_status.Text) && (_loading || _stale || _planningParametersDirty || !_status.Text.StartsWith("Розраховано", StringComparison.Ordinal) || _status.Text.Contains("не вдалося")) ? Visibility.Visible : Visibility.Collapsed;
            long? category = _category.SelectedValue as long?, supplier = _supplier.SelectedValue as long?;
            // Applies the same category, supplier and search rules as Filter but not the state
            // index, so each chip shows how many rows it would display.
            var filterResult = _plan == null ? new List<ReplenishmentPlanRow>() : _plan.Rows.Where(delegate(ReplenishmentPlanRow x)
            {
                if (category.HasValue && x.CategoryId != (category == 0 ? null : category)) return false;
                if (supplier.HasValue && supplier != 0 && x.Rule.SupplierId != supplier) return false;
                if (!SearchTextMatcher.NormalizedContains(x.ProductName + " " + x.InternalCode + " " + x.Sku + " " + x.Barcodes, _search.Text)) return false;
                return true;
            }).ToList();
            int readyCount = filterResult.Count(delegate(ReplenishmentPlanRow x) { return x.SuggestedQuantity > 0; });
            int attentionCount = filterResult.Count(delegate(ReplenishmentPlanRow x) { return !string.IsNullOrWhiteSpace(x.Warning); });
            // Chip counts in state index order: all, with a suggestion, needing attention, ticked.
            int[] counts = { filterResult.Count, readyCount, attentionCount, filterResult.Count(delegate(ReplenishmentPlanRow x) { return x.IsSelected; }) };
            string[] labels = { "Усі", "Є рекомендація", "Потребують уваги", "Обрані" };
            for (int i = 0; i < 4; i++)
            {
                var chip = _planningChips[i]; var content = new StackPanel { Orientation = Orientation.Horizontal };
                // The active chip gets bold accent text.
                var text = PlanText(labels[i], 12, _state.SelectedIndex == i, "TextBrush"); text.Foreground = ModernWorkspaceUi.Brush(_state.SelectedIndex == i ? "AccentBrush" : "TextBrush");
                content.Children.Add(text);
                var badge = ModernWorkspaceUi.Surface(PlanText(counts[i].ToString(), 12, true), 0); badge.Padding = new Thickness(7, 2, 7, 2); badge.BorderThickness = new Thickness(0); badge.Margin = new Thickness(8, 0, 0, 0); content.Children.Add(badge);
                chip.Content = content; chip.MinHeight = 36; chip.Padding = new Thickness(12, 6, 12, 6); chip.Margin = new Thickness(0, 0, 8, 0);
                // Backgrounds: the active chip is tinted with the accent colour, the ticked chip
                // and the attention chip take the "Received" and "PartiallyReceived" badge
                // colours, and the rest use the subtle panel colour.
                chip.Background = _state.SelectedIndex == i ? StockTransferWorkspaceView.Tint("AccentBrush", 0.09) : i == 3 ? TransferStateBadge.BackgroundFor("Received") : i == 2 ? TransferStateBadge.BackgroundFor("PartiallyReceived") : ModernWorkspaceUi.Brush("SubtlePanelBrush");
            }
        }
        /// <summary>
        /// Switches between the wide and the compact layout. Elements move between the filter grid
        /// and the popups only when the mode flips; sizes, margins and visibility are reapplied on
        /// every call. In compact mode only one of the table and the detail card is shown, chosen
        /// by _planningShowingDetails.
        /// </summary>
        private void UpdateModernPlanningLayout()
        {
            if (_planningRoot == null) return;
            // Compact means narrower than 1180 pixels. A width of 0, as before the first layout
            // pass, counts as wide, and since _planningCompact starts false the first call moves
            // nothing.
            bool compact = ActualWidth > 0 && ActualWidth < 1180; bool responsiveModeChanged = compact != _planningCompact;
            // Detaching before re-adding is required because WPF elements can have only one
            // parent.
            if (responsiveModeChanged)
            {
                _planningCompact = compact;
                // The warehouse, category and supplier fields and the parameter grid are taken
                // from wherever they are now.
                foreach (var child in new FrameworkElement[] { _planningWarehouseField, _planningCategoryField, _planningSupplierField }) PlanDetach(child);
                PlanDetach(_planningParameterFields);
                if (compact)
                {
                    // In compact mode the three filter fields join the state combo in the filters
                    // popup, and the parameters go into the parameters popup.
                    foreach (var child in new FrameworkElement[] { _planningWarehouseField, _planningCategoryField, _planningSupplierField }) _planningPopupFields.Children.Add(child);
                    _planningPopupParameters.Children.Add(_planningParameterFields);
                }
                else
                {
                    PlanPut(_planningFilterGrid, _planningWarehouseField, 0); PlanPut(_planningFilterGrid, _planningSupplierField, 2); PlanPut(_planningFilterGrid, _planningCategoryField, 3); PlanPut(_planningFilterGrid, _planningParameterFields, 4);
                }
                // Emptied columns get zero width so they reserve no space; the search column keeps
                // its star width in both modes.
                _planningFilterGrid.ColumnDefinitions[0].Width = new GridLength(compact ? 0 : 150);
                _planningFilterGrid.ColumnDefinitions[1].Width = new GridLength(1.5, GridUnitType.Star);
                _planningFilterGrid.ColumnDefinitions[2].Width = _planningFilterGrid.ColumnDefinitions[3].Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                _planningFilterGrid.ColumnDefinitions[4].Width = new GridLength(compact ? 0 : 450);
            }
            // Root margin, heading, chips and the secondary heading buttons shrink or hide in
            // compact mode, while "Ще ▾" takes over their actions.
            _planningRoot.Margin = compact ? new Thickness(4) : new Thickness(20, 20, 20, 12);
            _planningHeading.Visibility = compact && _planningShowingDetails ? Visibility.Collapsed : Visibility.Visible;
            _planningSubtitle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible; _planningHeading.Margin = new Thickness(0, 0, 0, compact ? 6 : 18);
            _planningStateChips.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            foreach (var item in new[] { _planningOptions, _planningColumns, _planningExport }) item.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _planningMore.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            _planningCalculate.MinHeight = _planningMore.MinHeight = compact ? 34 : 44; Thickness padding = compact ? new Thickness(10, 5, 10, 5) : new Thickness(14, 9, 14, 9); _planningMore.Padding = _planningCalculate.Padding = padding;
            _planningFilters.Padding = new Thickness(compact ? 8d : 14); _planningFilters.Margin = new Thickness(0, 0, 0, compact ? 8 : 14);
            // In compact mode with the detail card open, the filter card is hidden along with the
            // heading. The next statement hides the "Пошук" caption, which is the first child of
            // the field's panel.
            _planningFilters.Visibility = compact && _planningShowingDetails ? Visibility.Collapsed : Visibility.Visible;
            ((Panel)_planningSearchField).Children[0].Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _search.MinHeight = compact ? 34 : 42;
            _planningFiltersButton.Visibility = _planningPeriodButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed; _planningFiltersButton.MinHeight = _planningPeriodButton.MinHeight = compact ? 34 : 44; _planningFiltersButton.Padding = _planningPeriodButton.Padding = new Thickness(8, 5, 8, 5);
            _planningDetailsButton.Visibility = _planningBack.Visibility = compact ? Visibility.Visible : Visibility.Collapsed; _planningDetailsButton.MinHeight = compact ? 32 : 44;
            _planningTableHeading.Margin = compact ? new Thickness(10, 4, 10, 6) : new Thickness(14, 16, 14, 12); _planningCalculated.Visibility = compact ? Visibility.Collapsed : Visibility.Visible; _planningFooter.Margin = new Thickness(0, compact ? 8 : 14, 0, 0); _planningFooter.Padding = new Thickness(compact ? 8d : 14); _planningFooterButtons.Visibility = compact ? Visibility.Collapsed : Visibility.Visible; _planningBudgetLine.Visibility = compact ? Visibility.Collapsed : Visibility.Visible; ((Grid)_planningFooter.Child).Children[1].Visibility = compact ? Visibility.Collapsed : Visibility.Visible; _create.MinHeight = compact ? 36 : 48; _create.MinWidth = compact ? 160 : 190;
            // The table and the detail card take turns in compact mode and sit side by side in the
            // wide one.
            _planningTableCard.Visibility = compact && _planningShowingDetails ? Visibility.Collapsed : Visibility.Visible; _planningDetailCard.Visibility = compact && !_planningShowingDetails ? Visibility.Collapsed : Visibility.Visible;
            // In compact mode both cards span all three split columns, so whichever is visible
            // uses the full width.
            if (compact) { Grid.SetColumn(_planningDetailCard, 0); Grid.SetColumnSpan(_planningTableCard, 3); Grid.SetColumnSpan(_planningDetailCard, 3); } else { Grid.SetColumn(_planningDetailCard, 2); Grid.SetColumnSpan(_planningTableCard, 1); Grid.SetColumnSpan(_planningDetailCard, 1); }
            // In compact mode the details button moves to the footer bar. In the wide layout it
            // goes back as the first child of the table heading, because a DockPanel docks
            // children in order and the last child fills the rest.
            if (compact && _planningDetailsButton.Parent == _planningTableHeading) { PlanDetach(_planningDetailsButton); _planningFooterButtons.Children.Add(_planningDetailsButton); }
            else if (!compact && _planningDetailsButton.Parent == _planningFooterButtons) { PlanDetach(_planningDetailsButton); DockPanel.SetDock(_planningDetailsButton, Dock.Right); _planningTableHeading.Children.Insert(0, _planningDetailsButton); }
            _planningTableHeading.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            // In compact mode the footer shows only the details button, and only while the table
            // is shown; the bulk selection buttons return in the wide layout.
            foreach (var item in _planningFooterButtons.Children.OfType<Button>()) item.Visibility = compact ? (item == _planningDetailsButton && !_planningShowingDetails ? Visibility.Visible : Visibility.Collapsed) : Visibility.Visible;
            // Overrides the earlier compact-mode collapse of the footer bar so the details button
            // stays reachable.
            _planningFooterButtons.Visibility = Visibility.Visible;
            _planningDetailsButton.Padding = compact ? new Thickness(8, 4, 8, 4) : new Thickness(14, 9, 14, 9);
            ((TextBlock)((StackPanel)_planningHeading.Children[1]).Children[0]).FontSize = compact ? 20 : 28;
            // Compact mode tightens heights, paddings and margins further, overriding values set
            // earlier in this method.
            if (compact) { _planningMore.MinHeight = _planningCalculate.MinHeight = 32; _planningMore.Padding = _planningCalculate.Padding = new Thickness(8, 4, 8, 4); _planningHeading.Margin = new Thickness(0, 0, 0, 4); _planningFilters.Padding = new Thickness(4); _planningFilters.Margin = new Thickness(0, 0, 0, 6); _search.MinHeight = 32; _search.Padding = new Thickness(6, 5, 6, 5); _planningFiltersButton.MinHeight = _planningPeriodButton.MinHeight = 32; _planningFiltersButton.Padding = _planningPeriodButton.Padding = new Thickness(7, 4, 7, 4); _planningFooter.Padding = new Thickness(4); _planningFooter.Margin = new Thickness(0, 6, 0, 0); _create.MinHeight = 32; _create.Padding = new Thickness(8, 4, 8, 4); }
            // The selection text has a different format in each mode, so the summary is rebuilt
            // when the mode flips.
            if (responsiveModeChanged) UpdateModernPlanningSummary();
        }
    }
}
