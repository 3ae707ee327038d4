/*
 * Shows a register of product batches and their expiry dates, and lets permitted users filter,
 * add, edit, reconcile, archive and export them. A background load fills a BatchSnapshot. Filter
 * then applies the BatchFilter to it, counts the state chips and feeds the grid, and ShowSelected
 * refreshes the detail text and button states from the selected row. A generation counter and a
 * cancellation token let only the latest load touch the UI, and _busy disables actions while that
 * load runs. Two layouts share the same inputs, grid and handlers: a classic fixed grid, and a
 * modern card layout that collapses to a single card on narrow widths.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    /// <summary>
    /// Besides building its own UI, the view exposes the grid, the loaded snapshot and the task of
    /// the most recent load, so callers can wait for a refresh to finish before reading rows.
    /// </summary>
    public sealed class BatchExpiryWorkspaceView : UserControl
    {
        private readonly BatchExpiryRepository _repo = new BatchExpiryRepository();
        private readonly BatchExpirySettingsService _settings = new BatchExpirySettingsService();
        private readonly User _user;
        /// <summary>
        /// When set, the view is limited to one purchase session. It demands an extra permission,
        /// starts from a reset filter that is never saved, and keeps only session rows in Filter.
        /// </summary>
        private readonly long? _sessionId;
        private BatchFilter _filter;
        private BatchSnapshot _snapshot;
        /// <summary>
        /// _setting blocks Filter while SetChoices fills the combo boxes. _busy stays true from the
        /// start of a load until the latest load ends, and ShowSelected uses it to disable actions.
        /// </summary>
        private bool _setting, _busy;
        /// <summary>
        /// Raised by every load and by Unloaded. A load that finds the value changed after its
        /// await drops its result. Example: load 1 starts, Refresh starts load 2, then load 1
        /// returns, sees 1 ≠ 2 and does nothing.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Belongs to the newest load. Starting a load or unloading the view cancels the previous
        /// source.
        /// </summary>
        private CancellationTokenSource _cancel;
        /// <summary>
        /// Auto-refresh clock. Each tick only reloads when the conditions in the Tick handler hold,
        /// so a refresh never overlaps a running load or an open dialog.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        public DataGrid ItemsGrid { get; private set; }
        public BatchSnapshot Snapshot { get { return _snapshot; } }
        /// <summary>
        /// Starts as a completed task, so awaiting it before the first load returns at once. Every
        /// place that starts a reload stores the new task here.
        /// </summary>
        public Task CurrentLoad { get; private set; } = Task.CompletedTask;
        private readonly TextBox _search = ReplenishmentUi.Input("");
        /// <summary>
        /// All filter combos list BatchChoice items, showing Name and selecting by Id. Negative Ids
        /// mean "all" and become null in Id().
        /// </summary>
        private readonly ComboBox _warehouse = Choice("Склад"), _category = Choice("Категорія"), _supplier = Choice("Постачальник");
        private readonly ComboBox _tax = Choice("Податкова група"), _active = Choice("Активність товару"), _state = Choice("Термін / стан");
        private readonly CheckBox _archive = new CheckBox { Content = "Архів", VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock _status = ModernWorkspaceUi.Text("", 11, false, "TextBrush", false);
        private readonly TextBlock _summary = ModernWorkspaceUi.Text("", 11, false, "TextBrush", false);
        private readonly TextBlock _title = ModernWorkspaceUi.Text("Оберіть партію", 15, true, "TextBrush", false);
        private readonly TextBlock _details = ModernWorkspaceUi.Text("", 12, false, "TextBrush", false);
        private readonly TextBlock _hint = ModernWorkspaceUi.Text("", 12, false, "TextBrush", false);
        /// <summary>
        /// Holds the five state chips in the order All, Expired, Soon, Unknown, Reconcile. Filter
        /// and UpdateModernBatchState index this list by that same order.
        /// </summary>
        private readonly List<Button> _chips = new List<Button>();
        private Button _edit, _reconcile, _history, _archiveButton, _new;
        private Grid _split;
        private ScrollViewer _pane;
        /// <summary>
        /// Set once from the appearance setting. It decides which layout is built; in the classic
        /// layout every _batch… field stays null, which is why the modern update methods first
        /// check _batchRoot.
        /// </summary>
        private readonly bool _modernBatch;
        private HashSet<string> _sessionGroups;
        /// <summary>
        /// Modern-layout parts are kept as fields so UpdateModernBatchLayout can move, resize or
        /// hide them when the width crosses the compact threshold.
        /// </summary>
        private Grid _batchRoot, _batchFiltersGrid, _batchInspector;
        private DockPanel _batchHeading, _batchTableHeading;
        private Border _batchFilterCard, _batchTableCard, _batchDetailCard, _batchFooter;
        private StackPanel _batchPopupFields, _batchFooterMessages;
        private FrameworkElement _batchWarehouseField, _batchSupplierField;
        private WrapPanel _batchChipsPanel;
        private Button _batchRefresh, _batchOptions, _batchAutomation, _batchExport, _batchMore,
             _batchFiltersButton, _batchDetailsButton, _batchBack, _batchProduct, _batchReset;
        private TextBlock _batchSubtitle, _batchDate, _batchRegisterTitle, _batchRegisterCaption,
             _batchIdentity, _batchNumber, _batchExpiry, _batchQuantity, _batchWarehouse,
             _batchSupplier, _batchCost, _batchSource, _batchVerified, _batchStock,
             _batchRegistered, _batchUnassigned, _batchAutomationState, _batchAdditional,
             _batchArchiveHint, _batchUpdated, _batchQuantityFootnote;
        private Border _batchExpiryBadge, _batchControlBadge;
        /// <summary>
        /// _batchCompact remembers the last applied mode, so filter fields are moved only when it
        /// flips. _batchShowingDetails chooses which card the compact view shows and survives a
        /// trip through wide mode.
        /// </summary>
        private bool _batchCompact, _batchShowingDetails;
        /// <summary>
        /// Shared converter that supplies colours and texts for grid cells and the inspector. Its
        /// SoonDays must follow _filter.SoonDays, see PrepareModernBatchFilter.
        /// </summary>
        private BatchExpiryDisplayConverter _batchDisplay;
        /// <summary>
        /// Wires every event after building the layout, so handlers can rely on ItemsGrid, _split
        /// and the buttons existing. The first load waits for the Loaded event.
        /// </summary>
        public BatchExpiryWorkspaceView(User user, long? sessionId = null)
        {
            _user = user ?? throw new ArgumentNullException("user");
            _sessionId = sessionId;
            // Permissions are demanded before any settings are read or UI is built. A
            // session-bound view also needs the purchases permission.
            PermissionService.Demand(user, "inventory.view", "переглядати партії та терміни");
            if (sessionId.HasValue) PermissionService.Demand(user, "purchases.view", "переглядати партії закупівлі");
            // The saved filter is per user. In session mode it is replaced by a blank one that
            // keeps only SoonDays, so saved warehouse or state filters cannot hide rows of the
            // session.
            _filter = _settings.Load(user.Id);
            if (sessionId.HasValue) _filter = new BatchFilter { SoonDays = _filter.SoonDays };
            _modernBatch = AppearanceSettingsService.IsModernInterfaceActive;
            // The table is created before either layout because both place ItemsGrid, and the
            // modern builder replaces several of its columns by index.
            CreateBatchTable();
            if (_modernBatch) BuildModernBatchLayout(); else BuildClassicBatchLayout();
            // Typing refilters without saving, so settings are not written on every keystroke. The
            // search text still goes into _filter and is saved with the next persisting change.
            _search.TextChanged += (s, e) => Filter(false);
            // Combo and archive changes refilter and save. While SetChoices is filling the combos,
            // the _setting guard in Filter turns these events into no-ops.
            foreach (var combo in new[] { _warehouse, _category, _supplier, _tax, _active, _state })
                combo.SelectionChanged += (s, e) => Filter(true);
            _archive.Checked += (s, e) => Filter(true);
            _archive.Unchecked += (s, e) => Filter(true);
            ItemsGrid.SelectionChanged += (s, e) => ShowSelected();
            ItemsGrid.MouseDoubleClick += (s, e) =>
            {
                // Only a double-click that lands inside a row opens the editor; clicks on headers
                // or empty space below the rows are ignored.
                if (ItemsGrid.ContainerFromElement(e.OriginalSource as DependencyObject) is DataGridRow) Edit(false);
            };
            ItemsGrid.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    // Marking Enter handled stops the DataGrid's own Enter handling, which would
                    // move the selection to the next row before the editor opens.
                    e.Handled = true;
                    Edit(false);
                }
            };
            // Auto-refresh is skipped while a load runs, while the view is hidden, when it has no
            // window, or when that window owns a visible dialog. This keeps an edit dialog's
            // snapshot from changing under it.
            _timer.Tick += (s, e) =>
            {
                var owner = Window.GetWindow(this);
                if (!_busy && IsVisible && owner != null &&
                    !owner.OwnedWindows.Cast<Window>().Any(x => x.IsVisible)) CurrentLoad = ReloadAsync();
            };
            // Loaded can fire again after Unloaded, for example when the view is shown again, so
            // each time it starts a fresh load and restarts the timer.
            Loaded += (s, e) => { CurrentLoad = ReloadAsync(); _timer.Start(); };
            // Raising the generation makes any in-flight load discard its result, even after its
            // await. Clearing _busy leaves the view usable if it is shown again.
            Unloaded += (s, e) => { _timer.Stop(); _generation++; _cancel?.Cancel(); _busy = false; };
            // Classic layout only: it keeps the detail pane readable. Example: below 740 px the
            // pane is forced to 220 px; at 900 px a pane left under 240 px goes back to 265 px.
            SizeChanged += (s, e) =>
            {
                if (_modernBatch) return;
                if (ActualWidth < 740)
                    _split.ColumnDefinitions[2].Width = new GridLength(220);
                else if (_split.ColumnDefinitions[2].ActualWidth < 240)
                    _split.ColumnDefinitions[2].Width = new GridLength(265);
            };
            // The first call runs before any data exists. With no selected row, every row action
            // is disabled and the pane shows the placeholder texts.
            ShowSelected();
        }

        private void CreateBatchTable()
        {
            // Columns are given as header, binding path and width triples. Their order matters:
            // the modern builder and the column menu refer to them by index (0 code, 1 product, 2
            // batch, 3 expiry, 4 quantity, 5 control, 6 onward the rest).
            ItemsGrid = ReplenishmentUi.Table("BatchExpiryRegister_" + _user.Id,
                "Код", "InternalCode", "65",
                "Товар", "ProductName", "*",
                "Партія", "BatchNumber", "125",
                "Термін", "ExpiryDisplay", "95",
                "К-сть у записі", "QuantityDisplay", "105",
                "Контроль", "ControlDisplay", "135",
                "Склад", "WarehouseName", "125",
                "Постачальник", "SupplierName", "135",
                "Категорія", "CategoryName", "120",
                "Джерело", "SourceDisplay", "115",
                "Собівартість", "UnitCost|N4", "100");
            // Keeps the star-sized product column from shrinking away when the many fixed-width
            // columns take the space.
            ItemsGrid.Columns[1].MinWidth = 170;
        }

        /// <summary>
        /// Classic rows from top: heading, main filters, expander with more filters, state chips,
        /// grid with detail pane, and footer. The Grid.SetRow calls below rely on this order.
        /// </summary>
        private void BuildClassicBatchLayout()
        {
            var root = new Grid { Margin = new Thickness(4) };
            foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto,
                GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                root.RowDefinitions.Add(new RowDefinition { Height = height });
            var heading = new DockPanel { Margin = new Thickness(0,0,0,4) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);
            _new = ReplenishmentUi.Button("Додати партію", () => Edit(true), true); actions.Children.Add(_new);
            actions.Children.Add(ReplenishmentUi.Button("Параметри", Options, false));
            actions.Children.Add(ReplenishmentUi.Button("Оновити", () => CurrentLoad = ReloadAsync(), false));
            // Only super admins get the automation dialog. It receives the snapshot and the
            // selected row's group, or null, and a confirmed dialog triggers a reload.
            if (_user.IsSuperAdmin) actions.Children.Add(ReplenishmentUi.Button("Автооблік", () =>
            {
                try
                {
                    if (_snapshot == null) return;
                    if (new BatchAutomationWindow(_user, _snapshot, Selected() == null ? null : Selected().Group) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
                        CurrentLoad = ReloadAsync();
                }
                catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
            }, false));
            // The help button is added only when the view is bound to a purchase session.
            if (_sessionId.HasValue) actions.Children.Add(ModuleHelp.Button(this, "batch-expiry"));
            heading.Children.Add(actions);
            var title = ModernWorkspaceUi.Text(_sessionId.HasValue ? "Партії закупівельної сесії" : "Партії та строки придатності", 17, true, "TextBrush", false); ModernCompactUi.SingleLine(title); heading.Children.Add(title); root.Children.Add(heading);
            var filters = new Grid { Margin = new Thickness(0,0,0,4) };
            // Search takes the free width; warehouse and state get fixed widths of 150 and 180 px
            // in the same row.
            foreach (var width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(150), new GridLength(180) }) filters.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            _search.ToolTip = "Назва, код, артикул, штрихкод, номер партії чи сесії — без залежності від регістру";
            FrameworkElement[] firstLine = { _search, _warehouse, _state };
            for (int i = 0; i < firstLine.Length; i++) { firstLine[i].Margin = new Thickness(0,0,4,0); Grid.SetColumn(firstLine[i], i); filters.Children.Add(firstLine[i]); }
            Grid.SetRow(filters, 1); root.Children.Add(filters);
            var advanced = new Grid { Margin = new Thickness(0,3,0,3) };
            foreach (var width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star), new GridLength(130), new GridLength(130), GridLength.Auto }) advanced.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            FrameworkElement[] secondLine = { _category, _supplier, _tax, _active, _archive };
            for (int i = 0; i < secondLine.Length; i++) { secondLine[i].Margin = new Thickness(0,0,4,0); Grid.SetColumn(secondLine[i], i); advanced.Children.Add(secondLine[i]); }
            // Less-used filters sit in a collapsible expander. They still feed Filter like the
            // main ones.
            var advancedFilters = new Expander { Header = "Додаткові фільтри", Content = advanced, FontSize = 11 };
            Grid.SetRow(advancedFilters, 2); root.Children.Add(advancedFilters);
            var chips = new Grid { Margin = new Thickness(0,3,0,4) };
            // One equal-width column per chip. Each chip captures its own state string, so the
            // lambda does not see the last value of the loop.
            foreach (string state in new[] { "All", "Expired", "Soon", "Unknown", "Reconcile" })
            {
                chips.ColumnDefinitions.Add(new ColumnDefinition());
                string captured = state;
                // Select alone raises SelectionChanged and refilters. The explicit Filter call
                // covers a click on the chip that is already current, when no selection change
                // fires.
                var chip = ReplenishmentUi.Button("", () => { Select(_state, StateId(captured)); Filter(true); }, false);
                chip.MinWidth = 0; chip.HorizontalContentAlignment = HorizontalAlignment.Left;
                Grid.SetColumn(chip, _chips.Count); chips.Children.Add(chip); _chips.Add(chip);
            }
            Grid.SetRow(chips, 3); root.Children.Add(chips);
            // Three columns: the grid, a 5 px splitter and a detail pane of at least 220 px. The
            // SizeChanged handler in the constructor adjusts column 2.
            _split = new Grid();
            _split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            _split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(265), MinWidth = 220 });
            _split.Children.Add(ItemsGrid);
            var splitter = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            Grid.SetColumn(splitter, 1); _split.Children.Add(splitter);
            var pane = new StackPanel { Margin = new Thickness(8,2,3,2) };
            pane.Children.Add(_title); _details.Margin = new Thickness(0,6,0,6); pane.Children.Add(_details); pane.Children.Add(_hint);
            var actionsPanel = new WrapPanel { Margin = new Thickness(0,8,0,0) };
            _edit = ReplenishmentUi.Button("Редагувати · Enter", () => Edit(false), true); actionsPanel.Children.Add(_edit);
            _reconcile = ReplenishmentUi.Button("Звірити партії", Reconcile, false); actionsPanel.Children.Add(_reconcile);
            _history = ReplenishmentUi.Button("Історія", History, false); actionsPanel.Children.Add(_history);
            _archiveButton = ReplenishmentUi.Button("В архів", Archive, false); actionsPanel.Children.Add(_archiveButton);
            // The product card button is enabled once, from products.view at build time, and the
            // click only checks that a row is selected.
            var productButton = ReplenishmentUi.Button("Картка товару", () => { var entry = Selected(); if (entry != null) new ProductInfoWindow(_user, entry.Group.ProductId) { Owner = Window.GetWindow(this) }.ShowDialog(); }, false);
            productButton.IsEnabled = PermissionService.Has(_user, "products.view"); actionsPanel.Children.Add(productButton);
            // The cast is valid because every child added to actionsPanel above is a Button.
            foreach (var child in actionsPanel.Children.Cast<Button>()) child.Margin = new Thickness(0,0,4,4);
            pane.Children.Add(actionsPanel);
            _pane = ModernWorkspaceUi.Scroll(pane); Grid.SetColumn(_pane, 2); _split.Children.Add(_pane);
            Grid.SetRow(_split, 4); root.Children.Add(_split);
            var footer = new DockPanel { Margin = new Thickness(0,4,0,0) };
            // Export availability is likewise fixed at build time from reports.export. Export
            // demands the permission again when clicked.
            var exportButton = ReplenishmentUi.Button("CSV", Export, false); exportButton.IsEnabled = PermissionService.Has(_user, "reports.export"); DockPanel.SetDock(exportButton, Dock.Right); footer.Children.Add(exportButton);
            var resetButton = ReplenishmentUi.Button("Скинути фільтри", Reset, false); DockPanel.SetDock(resetButton, Dock.Right); footer.Children.Add(resetButton);
            var messages = new StackPanel(); ModernCompactUi.SingleLine(_summary); ModernCompactUi.SingleLine(_status); messages.Children.Add(_summary); messages.Children.Add(_status); footer.Children.Add(messages);
            Grid.SetRow(footer, 5); root.Children.Add(footer);
            Content = root;
        }


        /// <summary>
        /// Shared factory for the filter combos. DisplayMemberPath and SelectedValuePath match
        /// BatchChoice's Name and Id.
        /// </summary>
        private static ComboBox Choice(string tooltip)
        {
            return new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id", MinHeight = 30, FontSize = 12, ToolTip = tooltip };
        }
        /// <summary>
        /// Maps a chip or state key to the Id used in the state combo. Example: "Soon" → 2. Any
        /// unrecognised key → 0, which is "All".
        /// </summary>
        private static long StateId(string state)
        {
            return state == "Expired" ? 1 : state == "Soon" ? 2 : state == "Unknown" ? 3 : state == "Reconcile" ? 4 : 0;
        }
        /// <summary>
        /// Inverse of StateId. Example: 3 → "Unknown". Null or any other value → "All", so a
        /// cleared state combo never leaves the filter without a state.
        /// </summary>
        private static string StateKey(long? id)
        {
            return id == 1 ? "Expired" : id == 2 ? "Soon" : id == 3 ? "Unknown" : id == 4 ? "Reconcile" : "All";
        }
        /// <summary>
        /// Null becomes -1, the "all" entry in the warehouse, category, supplier and tax lists. If
        /// no item has that Id, as in the active and state lists or for a saved supplier missing
        /// from the new snapshot, the first item is chosen instead.
        /// </summary>
        private static void Select(ComboBox combo, long? value)
        {
            combo.SelectedValue = value.GetValueOrDefault(-1);
            if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
        }
        /// <summary>
        /// Schedules LoadAsync on the dispatcher and unwraps the nested task. The returned task
        /// ends when the load itself finishes, not just when it was started, and the load always
        /// begins on the UI thread.
        /// </summary>
        public Task ReloadAsync() { return Dispatcher.InvokeAsync(LoadAsync).Task.Unwrap(); }
        /// <summary>
        /// Takes a new generation and token, fetches data off the UI thread, then applies it only
        /// if it is still the newest load. Whichever load is latest resets _busy in finally.
        /// </summary>
        private async Task LoadAsync()
        {
            var generation = ++_generation;
            // Cancels the previous load before replacing the source, so an older fetch stops as
            // early as the repository honours the token.
            _cancel?.Cancel();
            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;
            // Setting _busy before ShowSelected makes the call disable the action buttons and, in
            // modern layout, the grid and filter card for the duration.
            _busy = true; _status.Text = "Завантажую партії та склад…"; ShowSelected();
            try
            {
                // Both the snapshot and, in session mode, the session's product:warehouse keys are
                // fetched inside one Task.Run. If the token is already cancelled, the task throws
                // OperationCanceledException, which is swallowed below.
                var result = await Task.Run(() => Tuple.Create(_repo.Load(_user, token),
                    _sessionId.HasValue ? _repo.SessionGroups(_sessionId.Value, _user) : null), token);
                // After the await, a newer load or an Unloaded may have happened. Either one
                // leaves this result unused, so the grid never jumps back to older data.
                if (generation != _generation || token.IsCancellationRequested) return;
                _snapshot = result.Item1;
                // Session keys are stored before Filter runs, because the session narrowing in
                // Filter reads them through SessionContains.
                if (result.Item2 != null) SetSessionGroups(result.Item2);
                // Combo lists come from the new snapshot first, so Filter reads selections that
                // exist in it. Filter(true) also saves the reapplied filter.
                SetChoices(); Filter(true);
                // The routine status begins with "Оновлено". UpdateModernBatchState hides status
                // texts that begin this way, because the modern footer already shows the time.
                _status.Text = "Оновлено " + _snapshot.LoadedLocal.ToString("HH:mm") +
                    " · автооблік " + (_snapshot.AutomationEnabled ? "увімкнено" : "вимкнено") +
                    " · * потрібна звірка; партії не є додатковим складом";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Only the current load reports its failure. It clears the snapshot and grid so
                // stale rows are not shown next to an error message.
                if (generation != _generation) return;
                _snapshot = null;
                ItemsGrid.ItemsSource = null;
                _status.Text = ex.Message;
            }
            finally
            {
                // A stale load must not clear _busy while a newer load still runs. Example: load 1
                // ends after load 2 started, so the UI stays busy until load 2 finishes.
                if (generation == _generation)
                {
                    _busy = false;
                    ShowSelected();
                }
            }
        }
        /// <summary>
        /// Rebuilds every combo list from the snapshot, then restores the selections stored in
        /// _filter. _setting stays raised until the end, so the selection changes this causes do
        /// not call Filter halfway.
        /// </summary>
        private void SetChoices()
        {
            _setting = true;
            try
            {
                var groups = _snapshot.Groups;
                // Warehouses are taken from the groups, one per WarehouseId, named after the first
                // group found and sorted by name, behind an "all warehouses" entry with Id -1.
                _warehouse.ItemsSource = new[] { new BatchChoice { Id = -1, Name = "Усі склади" } }
                    .Concat(groups.GroupBy(x => x.WarehouseId)
                        .Select(x => new BatchChoice { Id = x.Key, Name = x.First().WarehouseName })
                        .OrderBy(x => x.Name)).ToList();
                // Besides "all" (-1), an entry with Id 0 selects rows without a category. Id()
                // passes 0 through unchanged, so the filter receives 0 rather than null.
                _category.ItemsSource = new[] { new BatchChoice { Id = -1, Name = "Усі категорії" }, new BatchChoice { Id = 0, Name = "Без категорії" } }
                    .Concat(groups.Where(x => x.CategoryId.HasValue).GroupBy(x => x.CategoryId.Value)
                        .Select(x => new BatchChoice { Id = x.Key, Name = x.First().CategoryName })
                        .OrderBy(x => x.Name)).ToList();
                // Suppliers come from the batch entries, not from the groups, because a supplier
                // belongs to each batch. Entries without a supplier are covered by the Id 0 entry.
                _supplier.ItemsSource = new[] { new BatchChoice { Id = -1, Name = "Усі постачальники" }, new BatchChoice { Id = 0, Name = "Без постачальника" } }
                    .Concat(groups.SelectMany(x => x.Entries).Where(x => x.SupplierId.HasValue)
                        .GroupBy(x => x.SupplierId.Value)
                        .Select(x => new BatchChoice { Id = x.Key, Name = x.First().SupplierName })
                        .OrderBy(x => x.Name)).ToList();
                // Tax groups are a fixed list of 1 to 5, independent of the data, after the "all"
                // entry.
                _tax.ItemsSource = new[] { new BatchChoice { Id = -1, Name = "Усі податкові групи" } }
                    .Concat(Enumerable.Range(1, 5).Select(x => new BatchChoice { Id = x, Name = "Група " + x })).ToList();
                _active.ItemsSource = new[] { new BatchChoice { Id = 0, Name = "Усі товари" }, new BatchChoice { Id = 1, Name = "Активні" }, new BatchChoice { Id = 2, Name = "Неактивні" } };
                // The "Soon" label includes the current SoonDays value, which is why Options calls
                // SetChoices again after changing the threshold.
                _state.ItemsSource = new[] { new BatchChoice { Id = 0, Name = "Усі терміни" }, new BatchChoice { Id = 1, Name = "Прострочені" },
                    new BatchChoice { Id = 2, Name = "До " + _filter.SoonDays + " днів" }, new BatchChoice { Id = 3, Name = "Термін невідомий" },
                    new BatchChoice { Id = 4, Name = "Потрібна звірка" } };
                // Restores the saved selections through Select. A saved Id missing from the new
                // lists falls back to the first item.
                Select(_warehouse, _filter.WarehouseId); Select(_category, _filter.CategoryId);
                Select(_supplier, _filter.SupplierId);
                Select(_tax, _filter.TaxGroup.HasValue ? (long?)_filter.TaxGroup.Value : null); Select(_active, _filter.ActiveState);
                Select(_state, StateId(_filter.State)); _archive.IsChecked = _filter.IncludeArchive;
            }
            finally { _setting = false; }
        }
        /// <summary>
        /// A missing selection or a negative Id (the "all" entries) becomes null. Zero and positive
        /// Ids pass through, so "without category" reaches the filter as 0.
        /// </summary>
        private static long? Id(ComboBox combo) { var value = combo.SelectedItem as BatchChoice; return value == null || value.Id < 0 ? (long?)null : value.Id; }
        private BatchEntry Selected() { return ItemsGrid.SelectedItem as BatchEntry; }
        /// <summary>
        /// Copies the inputs into _filter, applies it to the snapshot, narrows to the session when
        /// needed, refreshes the grid and chip counts, and saves the filter when persist is set and
        /// the view is not session-bound.
        /// </summary>
        private void Filter(bool persist = true)
        {
            // Ignored during SetChoices and before the first successful load. Combo events raised
            // at those times do nothing.
            if (_setting || _snapshot == null) return;
            _filter.Search = _search.Text;
            _filter.WarehouseId = Id(_warehouse);
            _filter.CategoryId = Id(_category);
            _filter.SupplierId = Id(_supplier);
            // Id is called twice; both calls read the same selected item, so the int conversion
            // matches the HasValue test.
            _filter.TaxGroup = Id(_tax).HasValue ? (int?)Id(_tax).Value : null;
            _filter.ActiveState = (int)(Id(_active) ?? 0);
            _filter.IncludeArchive = _archive.IsChecked == true;
            _filter.State = StateKey(Id(_state));
            var previous = Selected();
            // Today's date is passed in so expired and soon states are measured against the local
            // calendar day.
            var rows = _filter.Apply(_snapshot, DateTime.Today);
            // Session mode keeps batches recorded in this session, plus virtual rows (stock
            // without a confirmed batch) for product/warehouse pairs listed in the session's keys.
            if (_sessionId.HasValue)
                rows = rows.Where(x => x.PurchaseSessionId == _sessionId ||
                    (x.IsVirtual && SessionContains(x.Group))).ToList();
            // The converter's threshold is updated before the rows are assigned, so row colours
            // use the same SoonDays as the filter.
            PrepareModernBatchFilter();
            ItemsGrid.ItemsSource = rows;
            // Keeps the previous row selected when it is still listed, matched by Id, product and
            // warehouse; otherwise the first row is selected. The later clauses read
            // previous.Group only after the Id clause succeeds.
            ItemsGrid.SelectedItem = rows.FirstOrDefault(x => x.Id == (previous?.Id) && x.Group.ProductId == previous.Group.ProductId && x.Group.WarehouseId == previous.Group.WarehouseId) ?? rows.FirstOrDefault();
            // The chip loop below temporarily changes _filter.State to count each state. The
            // finally block puts the real state back, even on an exception, before anything is
            // saved.
            var originalState = _filter.State;
            try
            {
                var labels = new[] { "Партій", "Прострочено", "До " + _filter.SoonDays + " дн.", "Без терміну", "До звірки" };
                var states = new[] { "All", "Expired", "Soon", "Unknown", "Reconcile" };
                for (int i = 0; i < states.Length; i++)
                {
                    _filter.State = states[i];
                    var stateRows = _filter.Apply(_snapshot, DateTime.Today);
                    if (_sessionId.HasValue)
                        stateRows = stateRows.Where(x => x.PurchaseSessionId == _sessionId ||
                            (x.IsVirtual && SessionContains(x.Group))).ToList();
                    // "Reconcile" counts distinct groups, "All" counts only real batches without
                    // virtual rows, and the others count rows. Example: one group with three
                    // batches needing reconciliation shows 1 on the Reconcile chip.
                    int count = states[i] == "Reconcile"
                        ? stateRows.Select(x => x.Group).Distinct().Count()
                        : states[i] == "All" ? stateRows.Count(x => !x.IsVirtual)
                        : stateRows.Count;
                    // The count is kept in Tag because the modern layout rebuilds chip content
                    // from it in UpdateModernBatchState, replacing the plain text set next.
                    _chips[i].Tag = count;
                    _chips[i].Content = labels[i] + ": " + count;
                    _chips[i].ToolTip = labels[i] + ": " + count + " · у межах пошуку та інших фільтрів; це кількість записів, не сума товарів";
                }
            }
            finally { _filter.State = originalState; }
            // In the modern layout UpdateModernBatchState soon replaces this text with a shorter
            // one and moves the remark into a tooltip.
            _summary.Text = "Показано " + rows.Count + " записів · склад і непідтверджені партії не підсумовуються";
            ShowSelected();
            // A save failure is reported in the status line instead of being thrown, so filtering
            // still completes.
            if (persist && !_sessionId.HasValue)
            {
                try { _settings.Save(_user.Id, _filter); }
                catch (Exception ex) { _status.Text = "Не вдалося зберегти фільтри: " + ex.Message; }
            }
        }
        /// <summary>
        /// Keys use the "productId:warehouseId" form. Example: product 42 in warehouse 3 matches
        /// "42:3". Before any keys are set, nothing matches.
        /// </summary>
        private bool SessionContains(BatchGroup group)
        {
            return _sessionGroups != null && _sessionGroups.Contains(group.ProductId + ":" + group.WarehouseId);
        }
        /// <summary>
        /// Public so the keys can also be supplied from outside; LoadAsync calls it with the keys
        /// it fetched. Duplicates collapse in the set.
        /// </summary>
        public void SetSessionGroups(IEnumerable<string> keys) { _sessionGroups = new HashSet<string>(keys); }
        /// <summary>
        /// Refreshes button states and the classic detail text from the selected row, then lets the
        /// modern inspector update itself. It runs on load start and end, on every filter and on
        /// selection change.
        /// </summary>
        private void ShowSelected()
        {
            var entry = Selected();
            // Changing actions need inventory.count and an idle view. History and the product card
            // only need an idle view and a suitable row.
            bool allowed = !_busy && PermissionService.Has(_user, "inventory.count");
            _new.IsEnabled = allowed;
            // Virtual rows and archived batches cannot be edited. Reconcile needs the group to
            // have at least one item in Active.
            _edit.IsEnabled = allowed && entry != null && !entry.IsVirtual && !entry.IsArchived;
            _reconcile.IsEnabled = allowed && entry != null && entry.Group.Active.Any();
            _history.IsEnabled = !_busy && entry != null && !entry.IsVirtual;
            // Archiving is offered only for real, unarchived batches whose quantity is exactly
            // zero. Archive itself relies on this enabling.
            _archiveButton.IsEnabled = allowed && entry != null && !entry.IsVirtual && !entry.IsArchived && entry.Quantity == 0;
            // Fixed labels go through LocalizationService.T while data values are appended
            // unchanged. SetDataText is used for texts that mix labels and data.
            UiLocalizationBehavior.SetDataText(_title, entry == null ? LocalizationService.T("Оберіть партію") : entry.InternalCode + " · " + entry.ProductName);
            // FEFO shows as on only when automation is enabled for the snapshot and the group is
            // flow-controlled. A null Unassigned asks for reconciliation instead of showing a
            // number.
            UiLocalizationBehavior.SetDataText(_details, entry == null ? LocalizationService.T("Оберіть запис. Автооблік та FEFO налаштовуються окремо; після непідтримуваних рухів потрібна звірка.") :
                LocalizationService.T("Склад: ") + entry.WarehouseName + LocalizationService.T("\nПартія: ") + entry.BatchNumber + LocalizationService.T("\nТермін: ") + entry.ExpiryDisplay + LocalizationService.T("\nКількість у записі: ") + entry.Quantity.ToString("N3") + " " + entry.UnitName + LocalizationService.T("\nКонтроль: ") + entry.ControlDisplay + "\nFEFO: " + ((_snapshot?.AutomationEnabled == true && entry.Group.FlowControlled) ? LocalizationService.T("увімкнено") : LocalizationService.T("вимкнено")) + (entry.Group.AllowUnknown ? LocalizationService.T(" · невідомі дозволені") : LocalizationService.T(" · невідомі заборонені")) + LocalizationService.T("\nЗалишок складу: ") + entry.Stock.ToString("N3") + " " + entry.UnitName + LocalizationService.T("\nЗареєстровано в партіях: ") + entry.Group.Registered.ToString("N3") + LocalizationService.T("\nНерозподілено: ") + (entry.Group.Unassigned == null ? LocalizationService.T("спочатку звірте") : entry.Group.Unassigned.Value.ToString("N3")) + LocalizationService.T("\nДжерело: ") + entry.SourceDisplay + LocalizationService.T("\nПостачальник: ") + entry.SupplierName + (entry.VerifiedAt == null ? "" : LocalizationService.T("\nОстання звірка: ") + entry.VerifiedAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm")) + "\n" + entry.Comment);
            // The hint text comes from the group for today's date and is empty when no row is
            // selected.
            _hint.Text = entry?.Group.FefoHint(DateTime.Today) ?? "";
            UpdateModernBatchState();
        }
        /// <summary>
        /// Clears the search and the filter but keeps the user's SoonDays. Clearing the search
        /// first refilters with the old filter; the final Filter(true) saves the reset one.
        /// </summary>
        private void Reset()
        {
            _search.Text = "";
            _filter = new BatchFilter { SoonDays = _filter.SoonDays };
            if (_snapshot != null) { SetChoices(); Filter(true); }
        }
        /// <summary>
        /// Opens a small modal dialog for the expiry warning threshold. Only the Save button
        /// changes anything, and closing the window any other way keeps the old value.
        /// </summary>
        private void Options()
        {
            var days = ReplenishmentUi.Input(_filter.SoonDays.ToString());
            var window = new Window { Title = "Параметри термінів", Width = 470, Height = 265, MinWidth = 390, MinHeight = 230, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new StackPanel { Margin = new Thickness(12) };
            ReplenishmentUi.Field(panel, "Попереджати за днів", days);
            panel.Children.Add(ModernWorkspaceUi.Text("1–365 днів, включно із сьогодні. Невідомий термін не вважається придатним. Налаштування зберігається для вашого користувача.", 12, false, "TextBrush", false));
            // Values below 1 raise an error shown in the dialog, which stays open because
            // DialogResult is set only after success. A valid value refreshes the state labels and
            // is saved through Filter(true) when data is loaded.
            panel.Children.Add(ReplenishmentUi.Button("Зберегти", () => { try { int value = ReplenishmentUi.Integer(days.Text, "Поріг"); if (value < 1) throw new InvalidOperationException("Поріг має бути більшим за нуль."); _filter.SoonDays = value; if (_snapshot != null) { SetChoices(); Filter(true); } window.DialogResult = true; } catch (Exception ex) { ReplenishmentUi.Error(window, ex); } }, true));
            window.Content = ModernWorkspaceUi.Scroll(panel); ReplenishmentUi.FitDialog(window); window.ShowDialog();
        }
        /// <summary>
        /// Opens BatchEditWindow either for a new batch or for the selected one, and reloads only
        /// when the dialog confirms. Permission failures and errors are shown as messages.
        /// </summary>
        private void Edit(bool create)
        {
            if (_busy) return;
            try
            {
                PermissionService.Demand(_user, "inventory.count", "редагувати партії");
                // Editing requires a selected real, unarchived row, the same rules that enable the
                // Edit button. This matters because double-click and Enter reach here without the
                // button.
                var entry = Selected(); if (!create && (entry == null || entry.IsVirtual || entry.IsArchived)) return;
                // For a new batch the selected row's group is passed as a preset, or null when
                // nothing is selected. For editing, the entry is passed and the group argument is
                // null.
                var window = new BatchEditWindow(_user, _snapshot, create ? null : entry, create ? entry == null ? null : entry.Group : null, _sessionId) { Owner = Window.GetWindow(this) };
                if (window.ShowDialog() == true) CurrentLoad = ReloadAsync();
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
        /// <summary>
        /// Asks for a reason, then reconciles all batches of the selected row's product and
        /// warehouse, not just the row. A null reason ends without changes.
        /// </summary>
        private void Reconcile()
        {
            var entry = Selected(); if (_busy || entry == null) return; var group = entry.Group;
            try
            {
                // The prompt shows the group's stock and registered quantities in three-decimal
                // format, so the user can compare them before confirming.
                string reason = BatchDialogs.Reason(Window.GetWindow(this), "Звірка всіх партій товару",
                    "Перевірте фізичні кількості ВСІХ партій товару, у тому числі прихованих фільтрами.\n" +
                    group.ProductName + " · " + group.WarehouseName + "\n" +
                    "На складі: " + group.Stock.ToString("N3") + " · у партіях: " + group.Registered.ToString("N3") +
                    "\nЗалишок без партії матиме невідомий термін. Загальний склад не зміниться.");
                if (reason == null) return;
                // Passes the group's Revision from the loaded snapshot together with the reason.
                // The repository call runs on the UI thread and any exception becomes a message.
                _repo.Reconcile(group.ProductId, group.WarehouseId, group.Revision, reason, _user);
                CurrentLoad = ReloadAsync();
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
        /// <summary>
        /// Archives the selected real batch after a reason is given. The zero-quantity rule is
        /// applied by ShowSelected, which enables the button.
        /// </summary>
        private void Archive()
        {
            var entry = Selected();
            if (_busy || entry == null || entry.IsVirtual) return;
            try
            {
                var reason = BatchDialogs.Reason(Window.GetWindow(this), "Архівування партії",
                    "Архівувати нульову партію «"+entry.BatchNumber+"»? Історія залишиться, склад не зміниться.");
                if (reason == null) return;
                // Like Reconcile, it sends the group's Revision from the current snapshot and then
                // reloads.
                _repo.Archive(entry.Id, entry.Group.Revision, reason, _user);
                CurrentLoad = ReloadAsync();
            } catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
        /// <summary>
        /// Loads the batch history synchronously and shows it modally. Virtual rows have no history
        /// and are skipped.
        /// </summary>
        private void History()
        {
            var entry = Selected();
            if (entry == null || entry.IsVirtual) return;
            try { new BatchHistoryWindow(_repo.History(entry.Id, _user)) { Owner = Window.GetWindow(this) }.ShowDialog(); }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
        /// <summary>
        /// Builds the CSV text for the given rows. It starts with a separator hint line, a title
        /// with the time, a note, the filter as JSON and a header row, then adds one line per row.
        /// Every cell goes through AnalyticsCsvExporter.Cell.
        /// </summary>
        public static string Csv(BatchFilter filter, IEnumerable<BatchEntry> rows, DateTime at)
        {
            Func<object, string> cell = AnalyticsCsvExporter.Cell;
            // A first line of "sep=;" tells spreadsheet programs such as Excel to split on
            // semicolons, which match the joins below.
            var csv = new StringBuilder("sep=;\r\n");
            csv.AppendLine(cell("Партії та строки придатності — " + at.ToString("dd.MM.yyyy HH:mm")));
            csv.AppendLine(cell("* — потрібна звірка. Автооблік закупівель/продажів діє лише за окремим дозволом; контроль продажу налаштовується для товару й складу. Склад та нерозподілені/непідтверджені записи не підсумовуються."));
            // The filter is written as JSON so the file records which filters produced these rows.
            csv.AppendLine(cell("Фільтри: " + new JavaScriptSerializer().Serialize(filter)));
            csv.AppendLine(string.Join(";", new[] { "Код", "Товар", "Категорія", "Склад", "Партія", "Термін",
                "Кількість у записі", "Од.", "Контроль",
                "Собівартість", "Постачальник", "Джерело", "Коментар" }.Select(x => cell(x))));
            // Values are joined in the same order as the headers above. A column added to one list
            // must be added to the other at the same position.
            foreach (var row in rows)
                csv.AppendLine(string.Join(";", new object[] { row.InternalCode, row.ProductName, row.CategoryName,
                    row.WarehouseName, row.BatchNumber, row.ExpiryDisplay, row.QuantityDisplay, row.UnitName,
                    row.ControlDisplay, row.UnitCost, row.SupplierName, row.SourceDisplay, row.Comment }.Select(cell)));
            return csv.ToString();
        }
        /// <summary>
        /// Exports the rows the grid currently shows, in the grid's current order. The time comes
        /// from the snapshot, or the current time if nothing is loaded.
        /// </summary>
        private void Export()
        {
            try
            {
                PermissionService.Demand(_user, "reports.export", "експортувати партії");
                // The suggested file name carries today's date in yyyy-MM-dd form.
                var dialog = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "Партії-" + DateTime.Today.ToString("yyyy-MM-dd") + ".csv" };
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                // The UTF-8 encoding writes a byte order mark, so spreadsheet programs detect the
                // Cyrillic text correctly.
                File.WriteAllText(dialog.FileName, Csv(_filter, ItemsGrid.Items.Cast<BatchEntry>(),
                    _snapshot?.LoadedLocal ?? DateTime.Now), new UTF8Encoding(true));
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
        /// <summary>
        /// Small helpers for the modern layout: styled text, buttons in the transfer workspace
        /// style, and grid placement.
        /// </summary>
        private static TextBlock BatchText(string text, double size = 13, bool bold = false,
            string color = "TextBrush")
        { return ModernWorkspaceUi.Text(text, size, bold, color, false); }
        private static Button BatchButton(string label, Action action, bool primary = false, string icon = null)
        { return StockTransferWorkspaceView.ActionButton(label, action, primary, icon); }
        private static void BatchPut(Grid grid, UIElement child, int column, int row = 0)
        { Grid.SetColumn(child, column); Grid.SetRow(child, row); grid.Children.Add(child); }
        /// <summary>
        /// WPF lets an element have only one parent, so a field must be removed from its panel or
        /// decorator before another panel takes it. Otherwise UpdateModernBatchLayout would throw
        /// when it moves fields.
        /// </summary>
        private static void BatchDetach(FrameworkElement child)
        {
            var panel = child.Parent as Panel;
            if (panel != null) { panel.Children.Remove(child); return; }
            var decorator = child.Parent as Decorator;
            if (decorator != null) decorator.Child = null;
        }
        /// <summary>
        /// Wraps an input with a label above it. The panel is what gets moved between the filter
        /// row and the popup.
        /// </summary>
        private static FrameworkElement BatchField(string label, UIElement input)
        {
            var panel = new StackPanel();
            var text = BatchText(label, 12, false, "TextBrush");
            text.Margin = new Thickness(0,0,0,7);
            panel.Children.Add(text); panel.Children.Add(input);
            return panel;
        }
        /// <summary>
        /// Adds a label/value row to the parent and returns the value text. The value's Tag holds
        /// the label text, so callers can change the label later, as happens for the quantity fact.
        /// </summary>
        private static TextBlock BatchFact(Panel parent, string label)
        {
            var grid = new Grid { MinHeight = 19 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var key = BatchText(label, 12, false, "MutedBrush");
            key.Margin = new Thickness(0,2,10,2);
            grid.Children.Add(key);
            var value = BatchText("—", 12, true, "TextBrush"); value.Margin = new Thickness(0,2,0,2);
            value.TextWrapping = TextWrapping.NoWrap; value.TextTrimming = TextTrimming.CharacterEllipsis;
            // Values are cut off with an ellipsis on one line. Binding the tooltip to the text
            // keeps the full value readable.
            value.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Text") { Source = value });
            value.Tag = key;
            BatchPut(grid, value, 1); parent.Children.Add(grid);
            return value;
        }
        /// <summary>
        /// Builds the card layout: heading with actions, filter card with chips, a split of table
        /// and inspector, and a footer. Several later lookups rely on child positions set here,
        /// noted where they happen.
        /// </summary>
        private void BuildModernBatchLayout()
        {
            // Created first because ConfigureModernBatchTable binds cells to this converter.
            _batchDisplay = new BatchExpiryDisplayConverter { SoonDays = _filter.SoonDays };
            _batchRoot = new Grid { Margin = new Thickness(20,20,20,12), Background = ModernWorkspaceUi.Brush("BgBrush"), UseLayoutRounding = true, SnapsToDevicePixels = true };
            foreach (var height in new GridLength[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                _batchRoot.RowDefinitions.Add(new RowDefinition { Height = height });
            _batchHeading = new DockPanel { Margin = new Thickness(0,0,0,18) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);
            _new = BatchButton("Додати партію", () => Edit(true), true, "\uE710");
            _batchRefresh = BatchButton("Оновити", () => CurrentLoad = ReloadAsync(), icon: "\uE72C");
            _batchOptions = BatchButton("Параметри", Options, icon: "\uE713");
            _batchAutomation = BatchButton("Автооблік", OpenBatchAutomation, icon: "\uE8B7");
            _batchExport = BatchButton("CSV", Export, icon: "\uE8A5");
            _batchExport.IsEnabled = PermissionService.Has(_user, "reports.export");
            // The "more" button does nothing on its own; its Click handler opening the menu is
            // attached at the end of this method.
            _batchMore = BatchButton("Ще ▾", () => { }, false, null);
            foreach (var button in new[] { _new, _batchRefresh, _batchOptions, _batchAutomation, _batchExport, _batchMore })
                actions.Children.Add(button);
            // Actions are added before the titles, so the titles panel ends up as
            // _batchHeading.Children[1], the position UpdateModernBatchLayout uses to resize the
            // title.
            _batchHeading.Children.Add(actions);
            var titles = new StackPanel();
            titles.Children.Add(BatchText(_sessionId.HasValue ? "Партії закупівельної сесії" : "Партії та терміни придатності", 28, true));
            _batchSubtitle = BatchText("Контроль партій, строків придатності та звірки зі складом", 14, false, "MutedBrush");
            _batchSubtitle.Margin = new Thickness(0,5,0,0);
            titles.Children.Add(_batchSubtitle);
            _batchHeading.Children.Add(titles);
            _batchRoot.Children.Add(_batchHeading);

            var filters = new Grid();
            filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            filters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _batchFiltersGrid = new Grid();
            foreach (var width in new GridLength[] { new GridLength(2.3, GridUnitType.Star),
                new GridLength(1, GridUnitType.Star), new GridLength(1.2, GridUnitType.Star), GridLength.Auto })
                _batchFiltersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            _search.FontSize = 13; _search.MinHeight = 42; _search.Padding = new Thickness(10,7,10,7);
            _search.Margin = new Thickness(0);
            // The search grid is the first child of _batchFiltersGrid; UpdateModernBatchLayout
            // changes its margin through Children[0].
            var searchBox = new Grid { Margin = new Thickness(0,18,12,0), Name = "BatchSearchField" };
            searchBox.Children.Add(_search);
            // The placeholder lies over the text box, ignores hit tests so clicks reach the box,
            // and is hidden whenever the search text is not empty.
            var placeholder = BatchText("⌕  Назва, код, штрихкод, партія або сесія…", 13, false, "MutedBrush");
            placeholder.Margin = new Thickness(10,0,8,0); placeholder.VerticalAlignment = VerticalAlignment.Center;
            placeholder.TextWrapping = TextWrapping.NoWrap; placeholder.TextTrimming = TextTrimming.CharacterEllipsis;
            placeholder.IsHitTestVisible = false; searchBox.Children.Add(placeholder);
            _search.TextChanged += (s, e) => placeholder.Visibility = string.IsNullOrEmpty(_search.Text) ? Visibility.Visible : Visibility.Collapsed;
            _batchFiltersGrid.Children.Add(searchBox);
            // FindResource throws if the style is not defined in the application resources, so the
            // modern layout requires it.
            var choiceStyle = (Style)Application.Current.FindResource("ModernTransferComboStyle");
            foreach (var choice in new[] { _warehouse, _supplier, _category, _tax, _active, _state })
            { choice.Style = choiceStyle; choice.MinHeight = 42; choice.FontSize = 13; }
            // In wide mode warehouse and supplier sit in columns 1 and 2. Compact mode moves them
            // into the popup and gives those columns zero width.
            _batchWarehouseField = BatchField("Склад", _warehouse);
            _batchSupplierField = BatchField("Постачальник", _supplier);
            _batchWarehouseField.Margin = _batchSupplierField.Margin = new Thickness(0,0,12,0);
            BatchPut(_batchFiltersGrid, _batchWarehouseField, 1);
            BatchPut(_batchFiltersGrid, _batchSupplierField, 2);
            // Its own action is empty; clicking it toggles the filters popup through the Click
            // handler added below.
            _batchFiltersButton = BatchButton("Додаткові фільтри ▾", () => { }, icon: "\uE71C");
            _batchFiltersButton.VerticalAlignment = VerticalAlignment.Bottom;
            _batchFiltersButton.Margin = new Thickness(0);
            BatchPut(_batchFiltersGrid, _batchFiltersButton, 3);
            // The popup holds the less-used filters and the archive checkbox, plus warehouse and
            // supplier in compact mode.
            _batchPopupFields = new StackPanel { Width = 320 };
            foreach (var field in new[] { BatchField("Термін / стан", _state),
                BatchField("Категорія", _category), BatchField("Податкова група", _tax),
                BatchField("Активність товару", _active) })
            { field.Margin = new Thickness(0,0,0,10); _batchPopupFields.Children.Add(field); }
            _archive.Margin = new Thickness(0,4,0,4); _archive.Content = "Показувати архівні партії";
            _batchPopupFields.Children.Add(_archive);
            var popupScroll = ModernWorkspaceUi.Scroll(_batchPopupFields);
            // The popup may grow to the work area height minus 180 px, but never below 250 px.
            popupScroll.MaxHeight = Math.Max(250, SystemParameters.WorkArea.Height - 180);
            // StaysOpen false closes the popup when the user clicks outside it.
            var filtersPopup = new Popup { Placement = PlacementMode.Bottom, PlacementTarget = _batchFiltersButton, StaysOpen = false, AllowsTransparency = true,
                Child = ModernWorkspaceUi.Surface(popupScroll, 14) };
            _batchFiltersButton.Click += (s, e) => filtersPopup.IsOpen = !filtersPopup.IsOpen;
            filters.Children.Add(_batchFiltersGrid);
            var footerFilters = new StackPanel { Margin = new Thickness(0,8,0,0) };
            _batchDate = BatchText("", 11, false, "MutedBrush"); _batchDate.Margin = new Thickness(0,0,0,4);
            footerFilters.Children.Add(_batchDate);
            _batchChipsPanel = new WrapPanel();
            // The chips start empty; UpdateModernBatchState builds their content with label and
            // count badge.
            foreach (string state in new[] { "All", "Expired", "Soon", "Unknown", "Reconcile" })
            {
                string captured = state;
                var chip = ModernWorkspaceUi.Button("", () => { Select(_state, StateId(captured)); Filter(true); }, false);
                _chips.Add(chip); _batchChipsPanel.Children.Add(chip);
            }
            footerFilters.Children.Add(_batchChipsPanel);
            Grid.SetRow(footerFilters, 1); filters.Children.Add(footerFilters);
            _batchFilterCard = ModernWorkspaceUi.Surface(filters, 12);
            _batchFilterCard.Margin = new Thickness(0,0,0,14);
            Grid.SetRow(_batchFilterCard, 1); _batchRoot.Children.Add(_batchFilterCard);

            // Table and inspector share the width 1.6:1 with a 14 px gap. Compact mode makes both
            // span all three columns and shows only one.
            _split = new Grid();
            _split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
            _split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            _split.ColumnDefinitions.Add(new ColumnDefinition());
            var tableShell = new Grid(); tableShell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tableShell.RowDefinitions.Add(new RowDefinition());
            _batchTableHeading = new DockPanel { Margin = new Thickness(14,12,14,8) };
            // In compact mode this button switches to the inspector card; _batchBack returns to
            // the table.
            _batchDetailsButton = BatchButton("Деталі →", () => { _batchShowingDetails = true; UpdateModernBatchLayout(); });
            DockPanel.SetDock(_batchDetailsButton, Dock.Right); _batchTableHeading.Children.Add(_batchDetailsButton);
            var tableTitle = new StackPanel();
            _batchRegisterTitle = BatchText("Партії", 22, true); _batchRegisterCaption = BatchText("Терміни та контроль залишку", 11, false, "MutedBrush");
            tableTitle.Children.Add(_batchRegisterTitle); tableTitle.Children.Add(_batchRegisterCaption);
            _batchTableHeading.Children.Add(tableTitle);
            tableShell.Children.Add(_batchTableHeading);
            // The grid is reconfigured before it is placed in the card, so its replaced columns
            // are in place when it first appears.
            ConfigureModernBatchTable();
            Grid.SetRow(ItemsGrid, 1); tableShell.Children.Add(ItemsGrid);
            _batchTableCard = ModernWorkspaceUi.Surface(tableShell, 0);
            _split.Children.Add(_batchTableCard);
            BuildModernBatchInspector(); BatchPut(_split, _batchDetailCard, 2);
            Grid.SetRow(_split, 2); _batchRoot.Children.Add(_split);

            // Footer rows: the messages line, a fixed hint, and the status text.
            // UpdateModernBatchLayout hides the hint through Children[1] of this grid.
            var footerShell = new Grid();
            foreach (var height in new GridLength[] { GridLength.Auto, GridLength.Auto, GridLength.Auto })
                footerShell.RowDefinitions.Add(new RowDefinition { Height = height });
            var footer = new DockPanel();
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(right, Dock.Right);
            _batchReset = BatchButton("Скинути фільтри", Reset); _batchReset.MinHeight = 30; _batchReset.Padding = new Thickness(8,4,8,4); _batchReset.FontSize = 12;
            _batchUpdated = BatchText("", 11, false, "MutedBrush"); _batchUpdated.VerticalAlignment = VerticalAlignment.Center;
            right.Children.Add(_batchReset); right.Children.Add(_batchUpdated);
            footer.Children.Add(right);
            _batchFooterMessages = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _summary.FontSize = 12; _summary.VerticalAlignment = VerticalAlignment.Center; _summary.Margin = new Thickness(0,0,16,0);
            _batchFooterMessages.Children.Add(_summary);
            // The footnote explains the "*" added to registered quantities of groups that are not
            // reconciled.
            var preciseFootnote = _batchQuantityFootnote = BatchText("* Кількість потребує звірки", 11, false, "MutedBrush");
            preciseFootnote.VerticalAlignment = VerticalAlignment.Center;
            _batchFooterMessages.Children.Add(preciseFootnote);
            footer.Children.Add(_batchFooterMessages);
            footerShell.Children.Add(footer);
            var hint = BatchText("ⓘ  Звірка партій не змінює загальний залишок складу.", 12, false, "MutedBrush");
            hint.Margin = new Thickness(0,8,0,0); Grid.SetRow(hint, 1); footerShell.Children.Add(hint);
            _status.Margin = new Thickness(0,6,0,0); Grid.SetRow(_status, 2); footerShell.Children.Add(_status);
            _batchFooter = ModernWorkspaceUi.Surface(footerShell, 10); _batchFooter.Margin = new Thickness(0,12,0,0);
            Grid.SetRow(_batchFooter, 3); _batchRoot.Children.Add(_batchFooter);
            // The menu is built once and reopened at the button on each click.
            var moreMenu = BuildBatchMoreMenu(); _batchMore.Click += (s, e) => { moreMenu.PlacementTarget = _batchMore; moreMenu.IsOpen = true; };
            // Modern layout updates run on every size change. The initial call applies the mode
            // for the current width, which is 0 before layout and counts as wide.
            Content = _batchRoot; SizeChanged += (s, e) => UpdateModernBatchLayout(); UpdateModernBatchLayout();
        }
        /// <summary>
        /// Builds the detail card: a heading with navigation and the expiry badge, a scrolling list
        /// of facts with stock-share tiles and a FEFO note, and a two-column action grid. The
        /// _edit, _reconcile, _history and _archiveButton fields used by ShowSelected are created
        /// here.
        /// </summary>
        private void BuildModernBatchInspector()
        {
            _batchInspector = new Grid { Margin = new Thickness(14) };
            foreach (var height in new GridLength[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                _batchInspector.RowDefinitions.Add(new RowDefinition { Height = height });
            var head = new StackPanel { Margin = new Thickness(0,0,0,8) };
            var nav = new DockPanel();
            // Visible only in compact mode; it returns from the inspector card to the table.
            _batchBack = BatchButton("← Таблиця", () => { _batchShowingDetails = false; UpdateModernBatchLayout(); });
            DockPanel.SetDock(_batchBack, Dock.Left); nav.Children.Add(_batchBack);
            // The "⋯" button's own action is empty; its Click handler opening the context menu is
            // attached at the end of this method.
            var more = ModernWorkspaceUi.Button("⋯", () => { }, false); more.MinHeight = 30; DockPanel.SetDock(more, Dock.Right); nav.Children.Add(more);
            // _title is shared with the classic layout and is placed here in the inspector's
            // navigation line, between the two docked buttons.
            _title.FontSize = 20; nav.Children.Add(_title); head.Children.Add(nav);
            _batchIdentity = BatchText("", 12, false, "MutedBrush"); _batchIdentity.Margin = new Thickness(0,3,0,8); head.Children.Add(_batchIdentity);
            var expiryLine = new Grid(); expiryLine.ColumnDefinitions.Add(new ColumnDefinition());
            expiryLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _batchNumber = BatchText("", 15, true, "TextBrush"); _batchNumber.VerticalAlignment = VerticalAlignment.Center;
            expiryLine.Children.Add(_batchNumber);
            // The badge's child text is found again by casting Child in UpdateModernBatchState, so
            // it must stay a single TextBlock.
            _batchExpiryBadge = ModernWorkspaceUi.Surface(BatchText("", 12, true, "TextBrush"), 0);
            _batchExpiryBadge.Padding = new Thickness(8,4,8,4); _batchExpiryBadge.BorderThickness = new Thickness(0);
            _batchExpiryBadge.Margin = new Thickness(12,0,0,0);
            BatchPut(expiryLine, _batchExpiryBadge, 1);
            head.Children.Add(expiryLine); _batchInspector.Children.Add(head);

            var facts = new StackPanel();
            _batchExpiry = BatchFact(facts, "Придатний до"); _batchQuantity = BatchFact(facts, "Кількість у партії");
            _batchWarehouse = BatchFact(facts, "Склад"); _batchSupplier = BatchFact(facts, "Постачальник");
            _batchCost = BatchFact(facts, "Собівартість / од."); _batchSource = BatchFact(facts, "Джерело");
            // The control value is a coloured badge instead of a BatchFact, so it is built by hand
            // with the same column ratio.
            var controlLine = new Grid { MinHeight = 21 };
            controlLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            controlLine.ColumnDefinitions.Add(new ColumnDefinition());
            controlLine.Children.Add(BatchText("Контроль", 12, false, "MutedBrush"));
            _batchControlBadge = ModernWorkspaceUi.Surface(BatchText("—", 12, true, "TextBrush"), 0);
            _batchControlBadge.Padding = new Thickness(6,2,6,2); _batchControlBadge.BorderThickness = new Thickness(0);
            _batchControlBadge.HorizontalAlignment = HorizontalAlignment.Left;
            BatchPut(controlLine, _batchControlBadge, 1);
            facts.Children.Add(controlLine);
            _batchVerified = BatchFact(facts, "Остання звірка");
            var shareTitle = BatchText("Розподіл залишку товару", 14, true, "TextBrush");
            shareTitle.Margin = new Thickness(0,6,0,3); facts.Children.Add(shareTitle);
            // Three tiles show stock, quantity registered in batches, and the unassigned rest of
            // the selected group.
            var share = new Grid(); foreach (var _ in new[] { 0, 1, 2 }) share.ColumnDefinitions.Add(new ColumnDefinition());
            var tiles = new List<TextBlock>(); string[] shareLabels = { "На складі", "У всіх партіях", "Нерозподілено" };
            for (int i = 0; i < 3; i++)
            {
                var tile = new StackPanel { Children = { BatchText(shareLabels[i], 11, false, "MutedBrush") } };
                var value = BatchText("—", 16, true, "TextBrush"); value.Margin = new Thickness(0,5,0,0);
                value.TextWrapping = TextWrapping.NoWrap; value.TextTrimming = TextTrimming.CharacterEllipsis;
                value.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Text") { Source = value });
                tile.Children.Add(value); tiles.Add(value);
                var tileCard = ModernWorkspaceUi.Surface(tile, 7); tileCard.Margin = new Thickness(0,0,i == 2 ? 0 : 6,0); BatchPut(share, tileCard, i);
            }
            _batchStock = tiles[0]; _batchRegistered = tiles[1]; _batchUnassigned = tiles[2];
            facts.Children.Add(share);
            _hint.FontSize = 12;
            var fefoCard = new StackPanel { Children = { _hint } };
            _batchAutomationState = BatchText("", 11, false, "MutedBrush"); _batchAutomationState.Margin = new Thickness(0,4,0,0);
            fefoCard.Children.Add(_batchAutomationState);
            // _hint, shared with the classic pane, shows the FEFO advice on a lightly tinted card.
            var fefo = ModernWorkspaceUi.Surface(fefoCard, 8); fefo.Background = StockTransferWorkspaceView.Tint("AccentBrush", .06);
            fefo.Margin = new Thickness(0,6,0,0); facts.Children.Add(fefo);
            // This text is not placed in the visual tree; ShowAdditionalBatchInfo copies its text
            // into a dialog.
            _batchAdditional = BatchText("", 12, false, "TextBrush");
            _pane = ModernWorkspaceUi.Scroll(facts); Grid.SetRow(_pane, 1); _batchInspector.Children.Add(_pane);
            var actions = new Grid { Margin = new Thickness(0,10,0,0) };
            actions.ColumnDefinitions.Add(new ColumnDefinition()); actions.ColumnDefinitions.Add(new ColumnDefinition());
            foreach (var _ in new[] { 0, 1, 2 }) actions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _edit = BatchButton("Редагувати", () => Edit(false), true, "\uE70F"); _reconcile = BatchButton("Звірити партії", Reconcile, false, "\uE895");
            _history = BatchButton("Історія", History, false, "\uE81C"); _batchProduct = BatchButton("Картка товару", OpenBatchProduct, false, "\uE7B8");
            _archiveButton = BatchButton("В архів", Archive, false, "\uE74D");
            var actionButtons = new[] { _edit, _reconcile, _history, _batchProduct, _archiveButton };
            // Buttons fill two columns row by row. Example: index 4, the archive button, lands in
            // column 0, row 2, and the archive hint takes column 1 of that row.
            for (int i = 0; i < actionButtons.Length; i++)
            {
                var button = actionButtons[i];
                button.MinHeight=34; button.MinWidth=0; button.Padding=new Thickness(8,5,8,5); button.FontSize=12;
                // Even indexes get a right gap, and the first four get a bottom gap, so the last
                // row has no trailing space.
                button.Margin = new Thickness(0,0,i % 2 == 0 ? 8 : 0, i < 4 ? 6 : 0);
                BatchPut(actions, button, i % 2, i / 2);
            }
            _batchArchiveHint = BatchText("Для нульової кількості", 10, false, "MutedBrush"); _batchArchiveHint.VerticalAlignment = VerticalAlignment.Center;
            BatchPut(actions, _batchArchiveHint, 1, 2);
            Grid.SetRow(actions, 2); _batchInspector.Children.Add(actions);
            _batchDetailCard = ModernWorkspaceUi.Surface(_batchInspector, 0);
            // The inspector's "⋯" menu offers extra information, column visibility and help.
            var menu = new ContextMenu();
            AddBatchMenu(menu, "Додаткові відомості", ShowAdditionalBatchInfo); AddBatchColumnsMenu(menu);
            AddBatchMenu(menu, "Довідка", () => ModuleHelp.Open(this, "batch-expiry"));
            more.Click += (s, e) => { menu.PlacementTarget = more; menu.IsOpen = true; };
        }
        /// <summary>
        /// Shows the product's extra details for the selected row in a modal window, using the text
        /// already prepared in _batchAdditional.
        /// </summary>
        private void ShowAdditionalBatchInfo()
        {
            if (Selected() == null) return;
            var window = new Window { Title = "Додаткові відомості про партію", Width = 520, Height = 400, MinWidth = 380, MinHeight = 260, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(BatchText(_title.Text, 18, true));
            var text = BatchText(_batchAdditional.Text, 13); text.Margin = new Thickness(0,14,0,14); panel.Children.Add(text);
            panel.Children.Add(BatchButton("Закрити", () => window.Close())); window.Content = ModernWorkspaceUi.Scroll(panel);
            ReplenishmentUi.FitDialog(window); window.ShowDialog();
        }

        /// <summary>
        /// Modern version of the automation action. Unlike the classic lambda, it also returns
        /// while a load is running.
        /// </summary>
        private void OpenBatchAutomation()
        {
            try
            {
                if (!_user.IsSuperAdmin || _busy || _snapshot == null) return;
                if (new BatchAutomationWindow(_user, _snapshot, Selected()==null ? null : Selected().Group) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
                    CurrentLoad = ReloadAsync();
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
        /// <summary>
        /// Demands products.view on click, so a missing permission is reported as an error message
        /// rather than failing silently.
        /// </summary>
        private void OpenBatchProduct()
        {
            try
            {
                PermissionService.Demand(_user, "products.view", "переглядати картку товару");
                var entry = Selected(); if (entry != null) new ProductInfoWindow(_user, entry.Group.ProductId) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
        /// <summary>
        /// When a source button is given, the item's IsEnabled follows that button. The "more" menu
        /// then matches the buttons it stands in for, even while they are hidden in compact mode.
        /// </summary>
        private static void AddBatchMenu(ContextMenu menu, string label, Action action, Button source = null)
        {
            var item = new MenuItem
            {
                Header = label
            };
            if (source != null) item.SetBinding(MenuItem.IsEnabledProperty, new Binding("IsEnabled") { Source = source });
            item.Click += (s, e) => action();
            menu.Items.Add(item);
        }
        /// <summary>
        /// Holds the heading actions hidden in compact mode. The automation entry is added only for
        /// super admins, the same rule as the button.
        /// </summary>
        private ContextMenu BuildBatchMoreMenu()
        {
            var menu = new ContextMenu();
            AddBatchMenu(menu, "Параметри", Options, _batchOptions);
            if (_user.IsSuperAdmin) AddBatchMenu(menu, "Автооблік", OpenBatchAutomation, _batchAutomation);
            AddBatchMenu(menu, "Експорт CSV", Export, _batchExport);
            AddBatchColumnsMenu(menu);
            AddBatchMenu(menu, "Скинути фільтри", Reset, _batchReset);
            AddBatchMenu(menu, "Довідка", () => ModuleHelp.Open(this, "batch-expiry"));
            return menu;
        }
        /// <summary>
        /// Adds a submenu with one checkable item per grid column except column 0, which the modern
        /// layout always hides. Both menus build their own items, but each is bound to the column's
        /// Visibility, so they stay in sync.
        /// </summary>
        private void AddBatchColumnsMenu(ContextMenu menu)
        {
            var columns = new MenuItem { Header = "Колонки таблиці" };
            // Names are indexed by column position and must match the column order from
            // CreateBatchTable.
            string[] names = { "Код", "Товар / код", "Партія", "Придатний до", "Кількість", "Контроль", "Склад", "Постачальник", "Категорія", "Джерело", "Собівартість" };
            for (int i = 1; i < ItemsGrid.Columns.Count; i++)
            {
                var column = ItemsGrid.Columns[i];
                // The product column, index 1, is listed but disabled so it can never be hidden.
                var item = new MenuItem { Header = names[i], IsCheckable = true, IsEnabled = i != 1 };
                // The one-way binding makes the check mark follow the column's current Visibility,
                // whichever menu changed it.
                item.SetBinding(MenuItem.IsCheckedProperty, new Binding("Visibility")
                {
                    Source = column,
                    Converter = new BatchColumnVisibilityConverter(),
                    Mode = BindingMode.OneWay
                });
                // A checkable item flips IsChecked before Click, so the new state is applied to
                // the column here.
                item.Click += (s, e) => column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                columns.Items.Add(item);
            }
            menu.Items.Add(columns);
        }
        /// <summary>
        /// Restyles the grid for the modern layout and replaces the product, expiry, quantity and
        /// control columns with templates. Code is hidden and columns 6 onward start hidden; the
        /// column menu can show them again.
        /// </summary>
        private void ConfigureModernBatchTable()
        {
            // The modern grid gets a Name different from the one passed to ReplenishmentUi.Table.
            ItemsGrid.Name = "BatchExpiryModernV1_" + _user.Id;
            DataGridColumnLayoutBehavior.SetPreserveStarSizing(ItemsGrid, true);
            ItemsGrid.FontSize = 13; ItemsGrid.RowHeight = 62;
            ItemsGrid.BorderThickness = new Thickness(0); ItemsGrid.RowHeaderWidth = 0;
            var rowStyle = StockTransferWorkspaceView.TransferRowStyle(62);
            // Each row's background comes from the converter applied to the whole entry, so rows
            // are tinted by their state.
            rowStyle.Setters.Add(new Setter(BackgroundProperty, new Binding(".")
            { Converter = _batchDisplay, ConverterParameter = "RowBackground" }));
            ItemsGrid.RowStyle = rowStyle;
            ItemsGrid.CellStyle = StockTransferWorkspaceView.TransferCellStyle();
            var headerStyle = StockTransferWorkspaceView.TransferHeaderStyle();
            headerStyle.Setters.Add(new Setter(FontSizeProperty, 11.0));
            headerStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(8,8,8,8)));
            headerStyle.Setters.Add(new Setter(MinHeightProperty, 42.0));
            ItemsGrid.ColumnHeaderStyle = headerStyle;

            var productXaml = new FrameworkElementFactory(typeof(StackPanel));
            var product = BatchBoundText("ProductName", 14, true); productXaml.AppendChild(product);
            var identity = BatchConvertedText("Identity", 12); identity.SetValue(TextBlock.ForegroundProperty, ModernWorkspaceUi.Brush("MutedBrush"));
            identity.SetValue(MarginProperty, new Thickness(0,5,0,0)); productXaml.AppendChild(identity);
            ItemsGrid.Columns[0].Visibility = Visibility.Collapsed;
            // The product column shows the name and a converted identity line below it.
            // SortMemberPath and ClipboardContentBinding keep sorting and copying on ProductName,
            // because a template column has no binding of its own.
            ItemsGrid.Columns[1] = new DataGridTemplateColumn { Header = "Товар / код", Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 190, CellTemplate = new DataTemplate { VisualTree = productXaml }, SortMemberPath = "ProductName", ClipboardContentBinding = new Binding("ProductName"), CellStyle = StockTransferWorkspaceView.TransferFirstCellStyle() };

            var expiryXaml = new FrameworkElementFactory(typeof(StackPanel));
            expiryXaml.AppendChild(BatchBoundText("ExpiryDisplay", 13, true));
            var expiryState = BatchConvertedText("ExpiryState", 11);
            expiryState.SetBinding(TextBlock.ForegroundProperty, new Binding(".") { Converter = _batchDisplay, ConverterParameter = "ExpiryForeground" });
            expiryState.SetValue(MarginProperty, new Thickness(0,5,0,0)); expiryXaml.AppendChild(expiryState);
            // Sorting uses ExpiryDate, not the display text, so dates sort in time order while the
            // cell shows ExpiryDisplay and a coloured state line.
            ItemsGrid.Columns[3] = new DataGridTemplateColumn { Header = "Придатний до", Width = 158, MinWidth = 140, CellTemplate = new DataTemplate { VisualTree = expiryXaml }, SortMemberPath = "ExpiryDate", ClipboardContentBinding = new Binding("ExpiryDisplay") };
            var quantity = BatchConvertedText("Quantity", 13, true);
            // The quantity cell shows converted text but sorts by the numeric Quantity and copies
            // QuantityDisplay.
            ItemsGrid.Columns[4] = new DataGridTemplateColumn { Header = "К-сть", Width = 100, MinWidth = 90, CellTemplate = new DataTemplate { VisualTree = quantity }, SortMemberPath = "Quantity", ClipboardContentBinding = new Binding("QuantityDisplay") };

            // The control cell is a rounded badge whose background and text colour come from the
            // converter for the whole entry.
            var controlBorder = new FrameworkElementFactory(typeof(Border));
            controlBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            controlBorder.SetValue(Border.PaddingProperty, new Thickness(6,5,6,5));
            controlBorder.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            controlBorder.SetBinding(Border.BackgroundProperty, new Binding(".") { Converter = _batchDisplay, ConverterParameter = "ControlBackground" });
            var control = BatchBoundText("ControlDisplay", 11, true);
            control.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            control.SetBinding(TextBlock.ForegroundProperty, new Binding(".") { Converter = _batchDisplay, ConverterParameter = "ControlForeground" });
            controlBorder.AppendChild(control);
            ItemsGrid.Columns[5] = new DataGridTemplateColumn { Header = "Контроль", Width = 160, MinWidth = 140, CellTemplate = new DataTemplate { VisualTree = controlBorder }, ClipboardContentBinding = new Binding("ControlDisplay"), SortMemberPath = "ControlDisplay" };
            ItemsGrid.Columns[2].Width=105;
            ItemsGrid.Columns[2].MinWidth=95;
            // Columns from warehouse onward start hidden in the modern layout.
            for (int i = 6; i < ItemsGrid.Columns.Count; i++) ItemsGrid.Columns[i].Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Builds a template TextBlock bound to a property for both text and tooltip, trimmed with
        /// an ellipsis in the standard text colour.
        /// </summary>
        private static FrameworkElementFactory BatchBoundText(string path, double size, bool bold = false)
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(path));
            text.SetBinding(TextBlock.ToolTipProperty, new Binding(path));
            text.SetValue(TextBlock.FontSizeProperty, size);
            text.SetValue(TextBlock.FontWeightProperty, bold ? FontWeights.SemiBold : FontWeights.Normal);
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetValue(TextBlock.ForegroundProperty, ModernWorkspaceUi.Brush("TextBrush"));
            return text;
        }
        /// <summary>
        /// Reuses BatchBoundText for styling, then rebinds text and tooltip to the whole entry
        /// through the converter with the given part. These later bindings replace the ProductName
        /// ones.
        /// </summary>
        private FrameworkElementFactory BatchConvertedText(string part, double size, bool bold = false)
        {
            var text = BatchBoundText("ProductName", size, bold);
            text.SetBinding(TextBlock.TextProperty, new Binding(".") { Converter = _batchDisplay, ConverterParameter = part });
            text.SetBinding(TextBlock.ToolTipProperty, new Binding(".") { Converter = _batchDisplay, ConverterParameter = part });
            return text;
        }
        /// <summary>
        /// Does nothing in the classic layout, where no converter exists.
        /// </summary>
        private void PrepareModernBatchFilter()
        {
            if (_batchDisplay != null) _batchDisplay.SoonDays = _filter.SoonDays;
        }
        /// <summary>
        /// Fills the modern inspector, button states, table heading counts, chips and status
        /// visibility from the selected row and current state. It returns at once in the classic
        /// layout.
        /// </summary>
        private void UpdateModernBatchState()
        {
            if (_batchRoot == null) return;
            var entry = Selected(); var group = entry == null ? null : entry.Group;
            string unit = entry?.UnitName ?? "";
            _title.Text = entry?.ProductName ?? "Оберіть партію";
            UiLocalizationBehavior.SetDataText(_batchIdentity, entry == null ? LocalizationService.T("Деталі, термін та розподіл залишку") : entry.InternalCode + " · " + unit);
            UiLocalizationBehavior.SetDataText(_batchNumber, entry == null ? "" : entry.IsVirtual ? LocalizationService.T("Без підтвердженої партії") : LocalizationService.T("Партія: ") + entry.BatchNumber);
            _batchExpiryBadge.Visibility = entry == null ? Visibility.Collapsed : Visibility.Visible;
            // Badge colours and text come from the converter, so the inspector matches the row
            // colours in the grid.
            _batchExpiryBadge.Background = entry == null ? Brushes.Transparent : _batchDisplay.ToneBackground(entry);
            var expiryText = (TextBlock)_batchExpiryBadge.Child;
            expiryText.Text = entry == null ? "" : _batchDisplay.ExpiryState(entry);
            expiryText.Foreground = entry == null ? ModernWorkspaceUi.Brush("MutedBrush") : _batchDisplay.ToneForeground(entry);
            _batchExpiry.Text = entry?.ExpiryDisplay ?? "—";
            ((TextBlock)_batchQuantity.Tag).Text = entry != null && entry.IsVirtual ? "Залишок без розподілу" : "Кількість у партії";
            // The quantity fact's label was switched just above through the Tag set in BatchFact.
            // Virtual rows are labelled as undistributed stock.
            _batchQuantity.Text = entry == null ? "—" : _batchDisplay.Quantity(entry);
            _batchWarehouse.Text = entry?.WarehouseName ?? "—";
            UiLocalizationBehavior.SetDataText(_batchSupplier, entry == null ? "—" : string.IsNullOrWhiteSpace(entry.SupplierName) ? LocalizationService.T("Без постачальника") : entry.SupplierName);
            // Virtual rows have no cost. Example: 12.5 shows as "12.50" and 3.14159 as "3.1416".
            _batchCost.Text = entry == null || entry.IsVirtual ? "—" : entry.UnitCost.ToString("0.00##") + LocalizationService.T(" ₴");
            _batchSource.Text = entry == null ? "—" : entry.IsVirtual ? "Складський залишок" : entry.SourceDisplay;
            _batchVerified.Text = entry == null || entry.VerifiedAt == null ? "Не звірено" : entry.VerifiedAt.Value.ToLocalTime().ToString("dd.MM.yyyy, HH:mm");
            var badgeText = (TextBlock)_batchControlBadge.Child;
            badgeText.Text = entry?.ControlDisplay ?? "—";
            badgeText.Foreground = entry == null ? ModernWorkspaceUi.Brush("MutedBrush") : _batchDisplay.ControlForeground(entry);
            _batchControlBadge.Background = entry == null ? Brushes.Transparent : _batchDisplay.ControlBackground(entry);
            // The tiles use up to three decimals without padding. Example: 5 shows as "5", 2.5 as
            // "2.5". A "*" marks registered quantities of groups that are not reconciled.
            _batchStock.Text = group == null ? "—" : group.Stock.ToString("0.###") + " " + unit;
            _batchRegistered.Text = group == null ? "—" : group.Registered.ToString("0.###") + " " + unit + (group.IsReconciled ? "" : " *");
            _batchUnassigned.Text = group == null ? "—" : group.Unassigned == null ? "Звірте партії" : group.Unassigned.Value.ToString("0.###") + " " + unit;
            // The smaller font fits the longer "reconcile first" text shown when Unassigned is
            // null.
            _batchUnassigned.FontSize = group == null || group.Unassigned == null ? 12 : 16;
            _batchAutomationState.Text = "Автооблік: " + ((_snapshot != null && _snapshot.AutomationEnabled) ? "увімкнено" : "вимкнено") + (group == null ? "" : " · контроль FEFO: " + (group.FlowControlled ? "увімкнено" : "вимкнено"));
            // Extra details go into a text only shown by ShowAdditionalBatchInfo. The comment line
            // is added only when the entry has one.
            UiLocalizationBehavior.SetDataText(_batchAdditional, group == null ? LocalizationService.T("Оберіть запис у таблиці.") :
                LocalizationService.T("Категорія: ") + group.CategoryName + LocalizationService.T("\nПодаткова група: ") + group.TaxGroup + LocalizationService.T("\nАртикул: ") + (string.IsNullOrWhiteSpace(group.Sku) ? "—" : group.Sku) +
                LocalizationService.T("\nШтрихкоди: ") + (string.IsNullOrWhiteSpace(group.Barcodes) ? "—" : group.Barcodes) +
                LocalizationService.T("\nНевідомі терміни: ") + (group.AllowUnknown ? LocalizationService.T("дозволені правилами автообліку") : LocalizationService.T("заборонені правилами автообліку")) + ((entry != null && !string.IsNullOrWhiteSpace(entry.Comment)) ? LocalizationService.T("\nКоментар: ") + entry.Comment : ""));
            _batchProduct.IsEnabled = !_busy && entry != null && PermissionService.Has(_user, "products.view");
            _batchDetailsButton.IsEnabled = entry != null;
            // Heading actions are disabled during loads; automation and export also need a loaded
            // snapshot and their permissions.
            _batchRefresh.IsEnabled = _batchOptions.IsEnabled = !_busy;
            _batchAutomation.IsEnabled = !_busy && _snapshot != null && _user.IsSuperAdmin;
            _batchExport.IsEnabled = !_busy && _snapshot != null && PermissionService.Has(_user, "reports.export");
            _batchReset.IsEnabled = !_busy;
            _batchArchiveHint.Text = entry != null && entry.IsArchived ? "Партія в архіві" : "Для нульової кількості";
            // During a load the grid and filter card are disabled too, so no filter or selection
            // change happens while _busy is true.
            ItemsGrid.IsEnabled = _batchFilterCard.IsEnabled = !_busy;
            // Counts the rows the grid shows now. Example: 10 rows with 2 virtual give the title
            // "Партії (8)" and a caption with both 10 and 2.
            var rows = ItemsGrid.Items.Cast<BatchEntry>().ToList();
            int registered=rows.Count(x => !x.IsVirtual),unrecorded=rows.Count-registered;
            _batchRegisterTitle.Text = "Партії ("+registered+")";
            _batchRegisterCaption.Text = unrecorded==0 ? "Терміни та контроль залишку" : "Записів: "+rows.Count+" · без підтвердженої партії: "+unrecorded;
            // Replaces the longer summary from Filter; its remark moves into the tooltip.
            _summary.Text = "Показано " + rows.Count + " записів";
            _summary.ToolTip = "Склад і непідтверджені партії не підсумовуються";
            _batchDate.Text = "Станом на " + DateTime.Today.ToString("dd.MM.yyyy");
            _batchUpdated.Text = _snapshot == null ? "" : "Оновлено " + _snapshot.LoadedLocal.ToString("HH:mm");
            string[] chipTitles = { "Усі", "Прострочені", "До " + _filter.SoonDays + " днів", "Без терміну", "До звірки" };
            string[] chipStates = { "All", "Expired", "Soon", "Unknown", "Reconcile" };
            // Chip content is rebuilt each time. The current state is bold in the accent colour,
            // and the count comes from the Tag set in Filter, or 0 before the first filter.
            for (int i = 0; i < _chips.Count; i++)
            {
                var chip = _chips[i];
                bool current = _filter.State == chipStates[i];
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                var label = BatchText(chipTitles[i], 12, current, "TextBrush");
                if (current) label.Foreground = ModernWorkspaceUi.Brush("AccentBrush");
                content.Children.Add(label);
                var count = ModernWorkspaceUi.Surface(
                    BatchText(Convert.ToString(chip.Tag ?? 0), 12, true, "TextBrush"), 0);
                count.Padding = new Thickness(7,2,7,2); count.BorderThickness = new Thickness(0);
                count.Margin = new Thickness(8,0,0,0);
                content.Children.Add(count); chip.Content = content;
                chip.MinHeight = 36; chip.Padding = new Thickness(12,5,12,5);
                chip.Margin = new Thickness(0,0,8,0);
                // The current chip uses an accent tint. Otherwise chips 1, 2 and 4 borrow fixed
                // transfer-state badge backgrounds and the rest use the subtle panel brush.
                chip.Background = current ? StockTransferWorkspaceView.Tint("AccentBrush", .09) :
                    i == 4 ? TransferStateBadge.BackgroundFor("InTransit") : i == 2 ? TransferStateBadge.BackgroundFor("PartiallyReceived") :
                    i == 1 ? TransferStateBadge.BackgroundFor("Cancelled") : ModernWorkspaceUi.Brush("SubtlePanelBrush");
            }
            // The status line is shown only for texts that matter: anything during a load, and
            // errors or save failures afterwards. The routine "Оновлено" text is hidden because
            // _batchUpdated shows the time.
            _status.Visibility = !string.IsNullOrWhiteSpace(_status.Text) && (_busy || !_status.Text.StartsWith("Оновлено", StringComparison.Ordinal)) ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Switches between the wide layout and a compact one below 1180 px. Fields are moved only
        /// when the mode flips, while sizes and visibilities are reapplied on every call.
        /// </summary>
        private void UpdateModernBatchLayout()
        {
            if (_batchRoot == null) return;
            // ActualWidth is 0 before the first layout pass, which counts as wide.
            bool compact = ActualWidth > 0 && ActualWidth < 1180;
            if (compact != _batchCompact)
            {
                _batchCompact = compact;
                foreach (var field in new[] { _batchWarehouseField, _batchSupplierField })
                {
                    BatchDetach(field);
                    if (compact)
                    {
                        // Each field is inserted at the top of the popup in turn. Warehouse goes
                        // in first and supplier second, so supplier ends up above warehouse.
                        field.Margin = new Thickness(0,0,0,10); _batchPopupFields.Children.Insert(0, field);
                    }
                    else
                    {
                        field.Margin = new Thickness(0,0,12,0);
                        BatchPut(_batchFiltersGrid, field, ReferenceEquals(field, _batchWarehouseField) ? 1 : 2);
                    }
                }
                // Once the fields have moved, their columns collapse to zero width so the search
                // box and filters button share the row.
                _batchFiltersGrid.ColumnDefinitions[1].Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                _batchFiltersGrid.ColumnDefinitions[2].Width = compact ? new GridLength(0) : new GridLength(1.2, GridUnitType.Star);
            }
            _batchRoot.Margin = compact ? new Thickness(4) : new Thickness(20,20,20,12);
            _batchHeading.Margin = new Thickness(0,0,0,compact ? 4 : 18);
            // In compact inspector view the heading is hidden to leave room for details. The next
            // line finds the page title through Children[1], the titles panel added after the
            // actions.
            _batchHeading.Visibility = compact && _batchShowingDetails ? Visibility.Collapsed : Visibility.Visible;
            ((TextBlock)((StackPanel)_batchHeading.Children[1]).Children[0]).FontSize = compact ? 20 : 28;
            _batchSubtitle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            foreach (Button button in new[] { _new, _batchRefresh, _batchMore })
            { button.MinHeight = compact ? 32 : 44; button.Padding = compact ? new Thickness(8,4,8,4) : new Thickness(14,9,14,9); }
            // Options, export and automation are hidden in compact mode and reached through the
            // "more" menu instead.
            _batchOptions.Visibility = _batchExport.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _batchAutomation.Visibility = !compact && _user.IsSuperAdmin
                ? Visibility.Visible : Visibility.Collapsed;
            _batchMore.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            _batchFilterCard.Padding = new Thickness(compact?4:12);
            _batchFilterCard.Margin = new Thickness(0,0,0,compact?6:14);
            // The filter card is hidden while the compact view shows details. The next line
            // reaches the search grid through Children[0] of _batchFiltersGrid.
            _batchFilterCard.Visibility = compact && _batchShowingDetails ? Visibility.Collapsed : Visibility.Visible;
            ((Grid)_batchFiltersGrid.Children[0]).Margin = new Thickness(0,compact?0:18,12,0);
            // Smaller search box in compact mode. The chips container, reached through the chips
            // panel's parent on the following lines, is hidden.
            _search.MinHeight = compact ? 32 : 42; _search.Padding = compact ? new Thickness(6,5,6,5) : new Thickness(10,7,10,7);
            _batchFiltersButton.Content = compact ? "Фільтри ▾" : "Додаткові фільтри ▾";
            _batchFiltersButton.MinHeight = compact ? 32 : 44;
            _batchFiltersButton.Padding = compact ? new Thickness(8,4,8,4) : new Thickness(14,9,14,9);
            ((FrameworkElement)_batchChipsPanel.Parent).Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _batchTableHeading.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _batchBack.Visibility = _batchDetailsButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            _batchDetailsButton.MinHeight = 32; _batchDetailsButton.Padding = new Thickness(8,4,8,4);
            // The details button moves into the footer in compact mode, because the table heading
            // it normally sits in is hidden, and moves back when the view is wide again.
            if (compact && _batchDetailsButton.Parent == _batchTableHeading)
            { BatchDetach(_batchDetailsButton); _batchFooterMessages.Children.Insert(0, _batchDetailsButton); }
            else if (!compact && _batchDetailsButton.Parent == _batchFooterMessages)
            {
                BatchDetach(_batchDetailsButton); DockPanel.SetDock(_batchDetailsButton, Dock.Right);
                _batchTableHeading.Children.Insert(0, _batchDetailsButton);
            }
            // Finally, the details button shows only in compact mode while the table is shown.
            _batchDetailsButton.Visibility = compact && !_batchShowingDetails ? Visibility.Visible : Visibility.Collapsed;
            _batchReset.Visibility = _batchUpdated.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _batchFooter.Padding = new Thickness(compact?4:10); _batchFooter.Margin = new Thickness(0,compact?6:12,0,0);
            // Compact mode drops the footnote and, through Children[1] of the footer grid, the
            // fixed hint line.
            _batchQuantityFootnote.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            ((Grid)_batchFooter.Child).Children[1].Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            // Wide mode shows both cards side by side. Compact mode shows only the table or only
            // the inspector, chosen by _batchShowingDetails.
            _batchTableCard.Visibility = compact && _batchShowingDetails ? Visibility.Collapsed : Visibility.Visible;
            _batchDetailCard.Visibility = compact && !_batchShowingDetails ? Visibility.Collapsed : Visibility.Visible;
            // In compact mode both cards span all three columns of _split, and the inspector moves
            // to column 0 so it fills the width.
            if (compact)
            {
                Grid.SetColumn(_batchDetailCard, 0);
                Grid.SetColumnSpan(_batchTableCard, 3); Grid.SetColumnSpan(_batchDetailCard, 3);
            }
            else
            {
                Grid.SetColumn(_batchDetailCard, 2);
                Grid.SetColumnSpan(_batchTableCard, 1); Grid.SetColumnSpan(_batchDetailCard, 1);
            }
        }
    }
}
