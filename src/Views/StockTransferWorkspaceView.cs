/*
 * Shows stock transfers between the shop's warehouses as a filterable register, with a detail pane
 * for the selected document and buttons to create, edit, dispatch, receive, cancel, view history
 * and export. The constructor builds either a classic or a modern layout; both assign the same
 * action buttons and reuse the shared grids, combos and date pickers, so the rest of the code
 * works with either. ReloadAsync reads every transfer and warehouse on a worker thread into _rows.
 * Filter then narrows _rows in memory and hands the result to ItemsGrid. Detail fetches the full
 * selected document and enables actions by its status. The modern-only helpers return at once when
 * their controls were never built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OutPOSt.Views;
public sealed class StockTransferWorkspaceView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// One repository instance serves every read and every write in the view. Reload runs its list
    /// queries on a worker thread; Detail, History, Dispatch, CancelDraft and CreateWarehouse call
    /// it on the UI thread.
    /// </summary>
    private readonly OutPOSt.Data.StockTransferRepository _repo = new();
    private readonly OutPOSt.Models.User _user;
    /// <summary>
    /// Holds every transfer from the last successful load. Filter always works on this in-memory
    /// list, so typing in the search box or changing a combo never queries the repository. A failed
    /// reload keeps the previous list.
    /// </summary>
    private List<OutPOSt.Models.StockTransfer> _rows = [];
    /// <summary>
    /// Set while ReloadAsync is fetching. Filter returns early while it is set, so the
    /// SelectionChanged events raised when ReloadAsync swaps the warehouse combo sources cannot
    /// filter half-loaded data. Detail reads it to disable every action button during the load.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The status text written by the last successful load. Filter restores it after clearing the
    /// date-range error. The modern layout hides the status line whenever it shows exactly this
    /// text, so only errors and warnings stay visible there.
    /// </summary>
    private string _normalStatus = "";
    private readonly System.Windows.Controls.TextBox _search = ReplenishmentUi.Input("");
    /// <summary>
    /// These buttons are assigned by whichever layout builder runs. Detail and ReloadAsync set
    /// their IsEnabled, so a layout builder must create all of them before Detail is first called
    /// at the end of the constructor.
    /// </summary>
    private System.Windows.Controls.Button _edit, _dispatch, _receive, _cancel, _history, _new, _warehouse;
    /// <summary>
    /// The state combo ids 0 to 5 double as indexes into the status-name array in Filter. The
    /// period combo ids are day counts. All four combos report 0, meaning "all", when nothing is
    /// selected.
    /// </summary>
    private readonly System.Windows.Controls.ComboBox _state = TransferUi.Choice("Стан"), _source = TransferUi.Choice("Зі складу"), _destination = TransferUi.Choice("На склад"), _period = TransferUi.Choice("Період створення");
    /// <summary>
    /// The default range is 30 days including today: if today is the 30th, the from date is the
    /// 1st. The classic layout uses these dates only when the period is "own period"; the modern
    /// layout starts on that custom period, so these defaults apply at once.
    /// </summary>
    private readonly System.Windows.Controls.DatePicker _from = new() { SelectedDate = DateTime.Today.AddDays(-29) }, _to = new() { SelectedDate = DateTime.Today };
    private readonly System.Windows.Controls.TextBlock _title = OutPOSt.Infrastructure.ModernWorkspaceUi.Text("Оберіть переміщення", 15, true), _details = OutPOSt.Infrastructure.ModernWorkspaceUi.Text(""), _status = OutPOSt.Infrastructure.ModernWorkspaceUi.Text("", 11);
    /// <summary>
    /// Status chips for the five concrete states, in state-id order 1..5. Filter writes "Name:
    /// count" into their Content. In the modern layout UpdateModernCounters parses that text back
    /// and replaces it with a label and badge.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Windows.Controls.Button> _chips = [];
    private System.Windows.Controls.StackPanel _dates = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, Visibility = System.Windows.Visibility.Collapsed };
    /// <summary>
    /// The document reloaded through GetTransfer for the row selected in ItemsGrid, not the grid's
    /// own row object. Every action method reads this field, including its Revision.
    /// </summary>
    private OutPOSt.Models.StockTransfer? _selected;
    /// <summary>
    /// ReplenishmentUi.Table takes its column arguments in triples: header, binding path with an
    /// optional format after '|', and width. The modern layout and Detail address columns by index
    /// in this order: 0 number, 1 created, 2 source, 3 destination, 4 state, 5 item count, 6 sum.
    /// </summary>
    public System.Windows.Controls.DataGrid ItemsGrid { get; } = ReplenishmentUi.Table("TransferRegister", "№", "Number", "105", "Створено", "CreatedAt|dd.MM.yyyy", "105", "Зі складу", "SourceWarehouseName", "*", "На склад", "DestinationWarehouseName", "*", "Стан", "StatusDisplay", "150", "Позицій", "ItemCount", "75", "Сума", "TotalCost|N2", "105");
    /// <summary>
    /// Column order matters elsewhere. Detail retitles column 3 and hides columns 4 and 5 (received
    /// and remaining) for drafts and cancelled documents. The modern layout replaces column 1 and
    /// restyles columns 3 to 5.
    /// </summary>
    public System.Windows.Controls.DataGrid DetailGrid { get; } = ReplenishmentUi.Table("TransferDocumentItems", "Код", "InternalCode", "65", "Товар", "ProductName", "*", "Од.", "UnitName", "45", "Заплановано / відправлено", "SentQuantity|N3", "155", "Прийнято", "ReceivedQuantity|N3", "95", "У дорозі", "RemainingQuantity|N3", "95");
    /// <summary>
    /// Each reload started from the view is stored here, so a caller can await the load that is in
    /// progress. It starts as a completed task, so awaiting it before the first load returns at
    /// once.
    /// </summary>
    public Task CurrentLoad { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Shows the batches of the item selected in DetailGrid. Indexes 2, 3 and 4 (sent, received,
    /// remaining) are retitled or hidden by Detail in the same way as the item columns.
    /// </summary>
    public System.Windows.Controls.DataGrid BatchesGrid { get; } = ReplenishmentUi.Table("TransferDocumentBatches", "Партія", "BatchNumber", "145", "Термін", "ExpiryDisplay", "110", "Відправлено", "Quantity|N3", "105", "Прийнято", "ReceivedQuantity|N3", "95", "У дорозі", "Remaining|N3", "95", "Собівартість", "UnitCost|N4", "105", "Походження", "SourceDisplay", "*");
    public OutPOSt.Models.StockTransfer? SelectedTransfer => _selected;
    public StockTransferWorkspaceView(OutPOSt.Models.User user)
    {
        _user = user;
        // The permission check runs before any control is built or any data is read.
        OutPOSt.Security.PermissionService.Demand(user, "inventory.view", "переглядати переміщення");
        // The ids here must stay 0..5 in this order. Filter turns the selected id into an index of
        // its status-name array, and the chips select states by these ids.
        _state.ItemsSource = new[] { Choice(0, "Усі стани"), Choice(1, "Чернетка"), Choice(2, "У дорозі"), Choice(3, "Частково прийнято"), Choice(4, "Прийнято"), Choice(5, "Скасовано") };
        _state.SelectedIndex = 0;
        // Positive ids mean "the last N days including today", 0 means no date limit and -1 means
        // the two date pickers decide. Filter and SyncPeriodDates both rely on this encoding.
        _period.ItemsSource = new[] { Choice(0, "Увесь період"), Choice(1, "Сьогодні"), Choice(7, "7 днів"), Choice(30, "30 днів"), Choice(90, "90 днів"), Choice(-1, "Власний період") };
        _period.SelectedIndex = 0;
        // Only one layout is built per instance. The classic layout leaves every modern-only field
        // null, and each modern helper checks one of those fields before doing anything.
        if (OutPOSt.Infrastructure.AppearanceSettingsService.IsModernInterfaceActive)
        {
            BuildModernLayout();
        }
        else
        {
            BuildClassicLayout();
        }
        // These handlers are attached after the layout is built. Any selection or date change made
        // while building the layout therefore does not trigger Filter.
        _search.TextChanged += (_, _) => Filter();
        foreach (var control in new[] { _state, _source, _destination, _period })
        {
            control.SelectionChanged += (_, _) => Filter();
        }
        _from.SelectedDateChanged += (_, _) => Filter();
        _to.SelectedDateChanged += (_, _) => Filter();
        ItemsGrid.SelectionChanged += (_, _) => Detail();
        // ContainerFromElement maps the clicked element to its row container. A double-click on a
        // header, scrollbar or empty area therefore opens nothing. Only a draft opens the editor,
        // and only for users who may edit.
        ItemsGrid.MouseDoubleClick += (_, event_) =>
        {
            if (System.Windows.Controls.ItemsControl.ContainerFromElement(ItemsGrid, event_.OriginalSource as System.Windows.DependencyObject) is System.Windows.Controls.DataGridRow && _selected?.Status == "Draft" && CanEdit)
            {
                Edit(_selected);
            }
        };
        // PreviewKeyDown sees F5 and Enter before the focused child does. Enter opens the editor
        // only when the register grid itself holds focus and the edit button is enabled, so it
        // follows the same draft and permission rules as the button.
        PreviewKeyDown += (_, event_) =>
        {
            if (event_.Key == System.Windows.Input.Key.F5)
            {
                CurrentLoad = ReloadAsync();
                event_.Handled = true;
            }
            else if (event_.Key == System.Windows.Input.Key.Return && event_.OriginalSource == ItemsGrid && _edit.IsEnabled)
            {
                Edit(_selected);
                event_.Handled = true;
            }
        };
        // The load runs on every Loaded event, not in the constructor, so the control is in the
        // visual tree when the data arrives. If a load is already running, the _loading guard
        // makes a repeated Loaded a no-op.
        Loaded += (_, _) => { OutPOSt.Infrastructure.ModernCompactUi.Date(_from); OutPOSt.Infrastructure.ModernCompactUi.Date(_to); CurrentLoad = ReloadAsync(); };
        // This first call runs with nothing selected. It disables the actions and shows the
        // placeholder title until the first load finishes.
        Detail();
    }
    /// <summary>
    /// Builds a five-row grid from top to bottom: a heading with the toolbar buttons, the filter
    /// bar, the custom-date row and status chips, the register beside the document pane, and a
    /// bottom bar with the status text and CSV export.
    /// </summary>
    private void BuildClassicLayout()
    {
        var layout = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(4) };
        foreach (var height in new[] { System.Windows.GridLength.Auto, System.Windows.GridLength.Auto, System.Windows.GridLength.Auto, new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), System.Windows.GridLength.Auto })
        {
            layout.RowDefinitions.Add(new() { Height = height });
        }
        var top = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 4) };
        var right = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        System.Windows.Controls.DockPanel.SetDock(right, System.Windows.Controls.Dock.Right);
        // The true flag presumably marks this as the primary button. It starts enabled, but
        // ReloadAsync later enables it only when the user may edit and at least two warehouses
        // exist.
        _new = ReplenishmentUi.Button("Нове переміщення", () => Edit(null), true);
        _warehouse = ReplenishmentUi.Button("Додати склад", AddWarehouse);
        right.Children.Add(_new);
        right.Children.Add(_warehouse);
        right.Children.Add(ReplenishmentUi.Button("Між магазинами / кабінет", () => new NetworkTransferWindow(_user) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog()));
        right.Children.Add(ReplenishmentUi.Button("Оновити · F5", () => CurrentLoad = ReloadAsync()));
        top.Children.Add(right);
        top.Children.Add(OutPOSt.Infrastructure.ModernWorkspaceUi.Text("Кілька складів і переміщення", 17, true));
        layout.Children.Add(top);
        var bar = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 4) };
        // The search field takes the remaining width. The four combos (state, source, destination,
        // period) get fixed widths in the same order as the fields array below.
        foreach (var width in new[] { new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), new System.Windows.GridLength(140), new System.Windows.GridLength(150), new System.Windows.GridLength(150), new System.Windows.GridLength(125) })
        {
            bar.ColumnDefinitions.Add(new() { Width = width });
        }
        var fields = new System.Windows.FrameworkElement[] { TransferUi.Label("Пошук:", _search), _state, _source, _destination, _period };
        for (var index = 0; index < fields.Length; index++)
        {
            fields[index].Margin = new System.Windows.Thickness(0, 0, 4, 0);
            System.Windows.Controls.Grid.SetColumn(fields[index], index);
            bar.Children.Add(fields[index]);
        }
        System.Windows.Controls.Grid.SetRow(bar, 1);
        layout.Children.Add(bar);
        _search.ToolTip = "Номер, товари, код, SKU, склади, автор або коментар";
        var states = new System.Windows.Controls.StackPanel();
        // The date row starts collapsed. Filter shows it only while the period combo holds the
        // custom value -1.
        _from.Width = _to.Width = 125;
        _dates.Children.Add(OutPOSt.Infrastructure.ModernWorkspaceUi.Text("Створено від"));
        _dates.Children.Add(_from);
        _dates.Children.Add(OutPOSt.Infrastructure.ModernWorkspaceUi.Text("до"));
        _dates.Children.Add(_to);
        states.Children.Add(_dates);
        var chips = new System.Windows.Controls.Grid();
        // Creates five chips for state ids 1..5 (no "all" chip here). Copying the loop variable
        // into index gives each lambda its own value. Selecting through _state.SelectedValue fires
        // the same Filter path as picking from the combo.
        for (var i = 1; i <= 5; i++)
        {
            chips.ColumnDefinitions.Add(new());
            var index = i;
            var button = ReplenishmentUi.Button("", () => _state.SelectedValue = (long)index);
            button.MinWidth = 0;
            button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            System.Windows.Controls.Grid.SetColumn(button, i - 1);
            chips.Children.Add(button);
            _chips.Add(button);
        }
        states.Children.Add(chips);
        System.Windows.Controls.Grid.SetRow(states, 2);
        layout.Children.Add(states);
        var middle = new System.Windows.Controls.Grid();
        middle.ColumnDefinitions.Add(new());
        middle.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(5) });
        // The register takes the star column and the document pane starts at 420 pixels. The
        // splitter in the 5-pixel middle column resizes them, and the pane cannot shrink below
        // 260.
        middle.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(420), MinWidth = 260 });
        middle.Children.Add(ItemsGrid);
        var split = new System.Windows.Controls.GridSplitter { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        System.Windows.Controls.Grid.SetColumn(split, 1);
        middle.Children.Add(split);
        var details = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(7, 2, 2, 2) };
        details.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        details.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        details.RowDefinitions.Add(new());
        details.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        details.Children.Add(_title);
        System.Windows.Controls.Grid.SetRow(_details, 1);
        _details.Margin = new System.Windows.Thickness(0, 5, 0, 5);
        details.Children.Add(_details);
        var batchPanel = new System.Windows.Controls.Grid();
        batchPanel.RowDefinitions.Add(new());
        batchPanel.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        batchPanel.RowDefinitions.Add(new());
        batchPanel.Children.Add(DetailGrid);
        var batchTitle = OutPOSt.Infrastructure.ModernWorkspaceUi.Text("Партії вибраного товару · терміни та кількість у дорозі", 11);
        batchTitle.Margin = new System.Windows.Thickness(0, 4, 0, 3);
        System.Windows.Controls.Grid.SetRow(batchTitle, 1);
        batchPanel.Children.Add(batchTitle);
        System.Windows.Controls.Grid.SetRow(BatchesGrid, 2);
        batchPanel.Children.Add(BatchesGrid);
        System.Windows.Controls.Grid.SetRow(batchPanel, 2);
        details.Children.Add(batchPanel);
        // In the classic layout, picking an item row swaps the batch grid to that item's batches.
        // A null selection clears the batch grid.
        DetailGrid.SelectionChanged += (_, _) => BatchesGrid.ItemsSource = (DetailGrid.SelectedItem as OutPOSt.Models.StockTransferItem)?.Batches;
        var actions = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 5, 0, 0) };
        _edit = ReplenishmentUi.Button("Редагувати · Enter", () => Edit(_selected));
        _dispatch = ReplenishmentUi.Button("Відправити", Dispatch);
        _receive = ReplenishmentUi.Button("Приймання", Receive, true);
        _cancel = ReplenishmentUi.Button("Скасувати чернетку", Cancel);
        _history = ReplenishmentUi.Button("Історія", History);
        foreach (var button in new[] { _edit, _dispatch, _receive, _cancel, _history })
        {
            button.Margin = new System.Windows.Thickness(0, 0, 4, 4);
            actions.Children.Add(button);
        }
        System.Windows.Controls.Grid.SetRow(actions, 3);
        details.Children.Add(actions);
        System.Windows.Controls.Grid.SetColumn(details, 2);
        middle.Children.Add(details);
        System.Windows.Controls.Grid.SetRow(middle, 3);
        layout.Children.Add(middle);
        var bottom = new System.Windows.Controls.DockPanel();
        var export = ReplenishmentUi.Button("CSV реєстру", Export);
        // The button starts disabled without the export permission. Export still checks the
        // permission itself before writing.
        export.IsEnabled = OutPOSt.Security.PermissionService.Has(_user, "reports.export");
        System.Windows.Controls.DockPanel.SetDock(export, System.Windows.Controls.Dock.Right);
        bottom.Children.Add(export);
        bottom.Children.Add(_status);
        OutPOSt.Infrastructure.ModernCompactUi.SingleLine(_status);
        System.Windows.Controls.Grid.SetRow(bottom, 4);
        layout.Children.Add(bottom);
        Content = layout;
    }
    /// <summary>
    /// Reuses the BatchChoice model as a plain id/name pair for every combo in this view.
    /// </summary>
    private static OutPOSt.Models.BatchChoice Choice(long id, string name) => new() { Id = id, Name = name };
    /// <summary>
    /// Reads the id of the selected choice. It returns 0 when nothing is selected, and every filter
    /// treats 0 as "no restriction".
    /// </summary>
    private static long Value(System.Windows.Controls.ComboBox c) => (c.SelectedItem as OutPOSt.Models.BatchChoice)?.Id ?? 0;
    /// <summary>
    /// Reloads transfers and warehouses, then refills the warehouse combos and refreshes the
    /// filtered register. A call made while another load is running returns at once instead of
    /// queuing, so the later request is dropped rather than run after the current one.
    /// </summary>
    public async Task ReloadAsync()
    {
        if (_loading)
        {
            return;
        }
        _loading = true;
        // Runs Detail with _loading set so every action button is disabled until the data is back.
        // This prevents an action from running against a document the reload is about to replace.
        Detail();
        try
        {
            // Both repository calls run together on a worker thread. int.MaxValue passes no
            // practical limit, so the whole register is loaded and filtered in memory.
            var (rows, warehouses) = await Task.Run(() => (_repo.GetTransfers(int.MaxValue), _repo.GetWarehouses()));
            _rows = rows;
            foreach (var control in new[] { _source, _destination })
            {
                // Remembers the chosen warehouse id before the source is replaced. A filter set on
                // warehouse 5 survives a refresh as long as warehouse 5 still exists; otherwise
                // the combo falls back to index 0, the "all" entry.
                var current = Value(control);
                control.ItemsSource = new[] { Choice(0, control == _source ? "Звідки: усі" : "Куди: усі") }.Concat(warehouses.Select(x => Choice(x.Id, x.Name))).ToList();
                control.SelectedValue = current;
                if (control.SelectedIndex < 0)
                {
                    control.SelectedIndex = 0;
                }
            }
            // Fewer than two warehouses makes a transfer impossible, so the status line explains
            // that instead of the usual note about drafts and goods in transit. The text is also
            // saved as the normal status for Filter and the modern layout.
            _status.Text = _normalStatus = warehouses.Count < 2 ? "Створіть другий склад для переміщення. Це склади однієї локальної бази." : "Чернетки не резервують товар. У дорозі — ще не на складі одержувача.";
            _new.IsEnabled = CanEdit && warehouses.Count > 1;
            _warehouse.IsEnabled = CanEdit;
        }
        catch (Exception error)
        {
            // The previous rows and combo contents stay in place. The finally block still runs,
            // clearing _loading and re-filtering the old data.
            _status.Text = "Не вдалося завантажити: " + error.Message;
        }
        finally
        {
            _loading = false;
            // Filter runs only after _loading is cleared, because Filter returns early while the
            // flag is set. It applies every selection change made during the load at once.
            Filter();
        }
    }
    /// <summary>
    /// Builds the visible register from _rows. It resolves the date range from the period,
    /// validates it, applies search, warehouse and date filters, recounts the status chips, applies
    /// the state filter and restores the selection. Every filter control calls it on each change.
    /// </summary>
    private void Filter()
    {
        if (_loading)
        {
            return;
        }
        var selected = _selected?.Id;
        var days = Value(_period);
        _dates.Visibility = days < 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Resolves the from date. For 7 days with today the 10th, from is 10 - 6 = the 4th, giving
        // 7 calendar days including today; 1 gives today only. Id 0 gives no lower bound, and -1
        // uses the from picker, which may be empty.
        var from = days > 0 ? DateTime.Today.AddDays(1 - days) : days == 0 ? null : _from.SelectedDate;
        // The upper bound is today for presets and the to picker for the custom range. When the
        // period is "all", the to test below is skipped by its days == 0 clause, so no upper bound
        // applies.
        var to = days < 0 ? _to.SelectedDate : DateTime.Today;
        // An inverted custom range empties the grid and shows an error instead of silently
        // returning nothing. Detail then runs so the actions reflect the empty selection.
        if (from.HasValue && to.HasValue && from.Value > to.Value)
        {
            _status.Text = "Початок періоду не може бути пізніше завершення.";
            ItemsGrid.ItemsSource = new List<OutPOSt.Models.StockTransfer>();
            Detail();
            return;
        }
        // Restores the normal status only when the range error is what is showing, so a load
        // failure message is not overwritten by a later valid filter change.
        if (_status.Text == "Початок періоду не може бути пізніше завершення.")
        {
            _status.Text = _normalStatus;
        }
        // One pass applies every non-state filter. Search matches one string built from number,
        // search text, both warehouse names, author and comment. Warehouse ids of 0 disable that
        // test, and dates compare by calendar day only. The state filter comes later so the chips
        // can count all states within this scope.
        var scope = _rows.Where(x => OutPOSt.Infrastructure.SearchTextMatcher.NormalizedContains(x.Number + " " + x.SearchText + " " + x.SourceWarehouseName + " " + x.DestinationWarehouseName + " " + x.CreatedByName + " " + x.Comment, _search.Text) && (Value(_source) == 0 || x.SourceWarehouseId == Value(_source)) && (Value(_destination) == 0 || x.DestinationWarehouseId == Value(_destination)) && (!from.HasValue || x.CreatedAt.Date >= from.Value.Date) && (!to.HasValue || days == 0 || x.CreatedAt.Date <= to.Value.Date)).ToList();
        var states = new[] { "All", "Draft", "InTransit", "PartiallyReceived", "Received", "Cancelled" };
        for (var i = 1; i <= 5; i++)
        {
            // Each chip shows its state name from the combo plus the count within the current
            // scope, such as "У дорозі: 3". These counts ignore the selected state, so the other
            // chips keep their numbers while one state is chosen.
            _chips[i - 1].Content = ((OutPOSt.Models.BatchChoice)_state.Items[i]).Name + ": " + scope.Count(x => x.Status == states[i]);
        }
        // Runs after the chip texts are written, because the modern counters parse the numbers
        // back out of that text.
        UpdateModernCounters(scope.Count);
        // Maps the state combo id to a status code: id 2 selects "InTransit" and id 0 selects
        // "All", which the next line treats as no filter.
        var state = states[(int)Value(_state)];
        var view = scope.Where(x => state == "All" || x.Status == state).ToList();
        ItemsGrid.ItemsSource = view;
        // Keeps the previously selected document selected when it is still visible after
        // filtering. Otherwise the first row is chosen, or nothing when the view is empty.
        ItemsGrid.SelectedItem = view.FirstOrDefault(x => x.Id == selected) ?? view.FirstOrDefault();
        Detail();
    }
    /// <summary>
    /// Refreshes everything that depends on the selected row: the loaded document, the action
    /// buttons, the heading and details text, the item and batch grids, and, in the modern layout,
    /// the document card. It runs on every register selection change and after each filter.
    /// </summary>
    private void Detail()
    {
        var selected = ItemsGrid.SelectedItem as OutPOSt.Models.StockTransfer;
        // Each selection change re-reads the complete document from the repository, so the items,
        // batches and Revision used by the actions are current rather than the register's summary
        // row.
        _selected = selected == null ? null : _repo.GetTransfer(selected.Id);
        var t = _selected;
        var draft = t?.Status == "Draft";
        // Edit, dispatch and cancel all need a draft, the edit permission and no reload in
        // progress. A null document gives draft == false, which disables them.
        _edit.IsEnabled = _dispatch.IsEnabled = _cancel.IsEnabled = !_loading && CanEdit && draft;
        // Receiving is allowed only while goods are on the way: in transit or partially received.
        // A fully received or cancelled document disables it.
        _receive.IsEnabled = !_loading && CanEdit && (t?.Status == "InTransit" || t?.Status == "PartiallyReceived");
        _history.IsEnabled = !_loading && t != null;
        _title.Text = t == null ? "Оберіть переміщення" : t.Number + " · " + t.StatusDisplay;
        // A multi-line summary passed through the localization service piece by piece. A dispatch
        // time replaces the "draft does not change stock" line, and the receipt line appears only
        // once ReceivedAt is set.
        OutPOSt.Infrastructure.UiLocalizationBehavior.SetDataText(_details,
            t == null ? OutPOSt.Infrastructure.LocalizationService.T("Документоване відправлення та фактичне приймання товарів.") :
            $"{t.SourceWarehouseName} → {t.DestinationWarehouseName}{OutPOSt.Infrastructure.LocalizationService.T("\nСтворено: ")}{t.CreatedAt:dd.MM.yyyy HH:mm} · {t.CreatedByName}{OutPOSt.Infrastructure.LocalizationService.T("\nПозицій: ")}{t.ItemCount}{OutPOSt.Infrastructure.LocalizationService.T(" · сума за собівартістю: ")}{t.TotalCost:N2}{OutPOSt.Infrastructure.LocalizationService.T(" грн")}{(t.DispatchedAt == null ? OutPOSt.Infrastructure.LocalizationService.T("\nЧернетка не змінює склад.") : OutPOSt.Infrastructure.LocalizationService.T("\nВідправлено: ") + t.DispatchedAt.Value.ToString("dd.MM.yyyy HH:mm"))}{(t.ReceivedAt == null ? "" : OutPOSt.Infrastructure.LocalizationService.T("\nПриймання завершено: ") + t.ReceivedAt.Value.ToString("dd.MM.yyyy HH:mm"))}\n{t.Comment}");
        // The quantity column title comes from the document, because the same numbers are planned
        // amounts in a draft and shipped amounts afterwards.
        DetailGrid.Columns[3].Header = t?.QuantityCaption ?? "Кількість";
        // Received and remaining quantities mean nothing for a draft or a cancelled document, so
        // both columns are hidden for those statuses.
        DetailGrid.Columns[4].Visibility = DetailGrid.Columns[5].Visibility = draft || t?.Status == "Cancelled" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        DetailGrid.ItemsSource = t?.Items;
        // Selecting the first item makes the batch grid show that item's batches straight away
        // instead of staying empty.
        DetailGrid.SelectedIndex = 0;
        BatchesGrid.ItemsSource = (DetailGrid.SelectedItem as OutPOSt.Models.StockTransferItem)?.Batches;
        BatchesGrid.Columns[2].Header = t?.QuantityCaption ?? "Кількість";
        BatchesGrid.Columns[3].Visibility = BatchesGrid.Columns[4].Visibility = draft || t?.Status == "Cancelled" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        UpdateModernDetail();
    }
    /// <summary>
    /// Opens the editor for an existing draft, or for a new transfer when passed null. The register
    /// reloads only when the dialog returns true; a dialog closed without saving changes nothing
    /// here.
    /// </summary>
    private void Edit(OutPOSt.Models.StockTransfer? t)
    {
        try
        {
            if (new StockTransferEditWindow(_user, t) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog() == true)
            {
                CurrentLoad = ReloadAsync();
            }
        }
        catch (Exception error)
        {
            ReplenishmentUi.Error(this, error);
        }
    }
    /// <summary>
    /// Asks for a reason, then dispatches the selected draft. A null reason means the dialog was
    /// dismissed, and nothing is sent. The operation carries the Revision loaded with the document,
    /// so the repository gets the version the user was looking at.
    /// </summary>
    private void Dispatch()
    {
        try
        {
            var t = _selected;
            if (t == null)
            {
                return;
            }
            // The confirmation text tells the user that every item leaves the source warehouse
            // now, that the receiver gets it only on receipt, and that stock is checked again.
            var reason = OutPOSt.Views.BatchDialogs.Reason(System.Windows.Window.GetWindow(this), "Відправлення переміщення", t.Number + " · " + t.SourceWarehouseName + " → " + t.DestinationWarehouseName + "\nЗі складу-відправника будуть списані всі " + t.ItemCount + " позицій. До одержувача товар надійде лише після приймання. Залишок буде перевірено заново.");
            if (reason == null)
            {
                return;
            }
            _repo.Dispatch(new OutPOSt.Models.TransferOperation { TransferId = t.Id, Revision = t.Revision, Reason = reason }, _user.Id);
            CurrentLoad = ReloadAsync();
        }
        catch (Exception error)
        {
            ReplenishmentUi.Error(this, error);
        }
    }
    /// <summary>
    /// Receiving is done in its own window, which gets the fully loaded document. The register
    /// reloads only when that window reports success.
    /// </summary>
    private void Receive()
    {
        try
        {
            if (_selected == null)
            {
                return;
            }
            if (new StockTransferReceiveWindow(_user, _selected) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog() == true)
            {
                CurrentLoad = ReloadAsync();
            }
        }
        catch (Exception error)
        {
            ReplenishmentUi.Error(this, error);
        }
    }
    /// <summary>
    /// Cancels a draft after asking for a reason, passing the loaded Revision in the same way as
    /// Dispatch. A null reason aborts with no change.
    /// </summary>
    private void Cancel()
    {
        try
        {
            var t = _selected;
            if (t == null)
            {
                return;
            }
            var reason = OutPOSt.Views.BatchDialogs.Reason(System.Windows.Window.GetWindow(this), "Скасування чернетки", "Скасувати " + t.Number + "? Документ та історія залишаться. Склад не зміниться.");
            if (reason == null)
            {
                return;
            }
            _repo.CancelDraft(new OutPOSt.Models.TransferOperation { TransferId = t.Id, Revision = t.Revision, Reason = reason }, _user.Id);
            CurrentLoad = ReloadAsync();
        }
        catch (Exception error)
        {
            ReplenishmentUi.Error(this, error);
        }
    }
    /// <summary>
    /// Opens the full history window. The history is fetched synchronously before the window opens,
    /// so a repository error is reported by the catch block instead of showing an empty window.
    /// </summary>
    private void History()
    {
        try
        {
            if (_selected != null)
            {
                new StockTransferHistoryWindow(_repo.History(_selected.Id, _user)) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
            }
        }
        catch (Exception error)
        {
            ReplenishmentUi.Error(this, error);
        }
    }
    /// <summary>
    /// Reuses the reason dialog as a text prompt for the new warehouse name. A dismissed prompt
    /// creates nothing; otherwise the reload fills the new warehouse into both filter combos.
    /// </summary>
    private void AddWarehouse()
    {
        try
        {
            var name = OutPOSt.Views.BatchDialogs.Reason(System.Windows.Window.GetWindow(this), "Новий склад", "Укажіть назву нового локального складу. Він належатиме цій базі магазину; мережевий магазин не створюється.");
            if (name == null)
            {
                return;
            }
            _repo.CreateWarehouse(name, _user.Id);
            CurrentLoad = ReloadAsync();
        }
        catch (Exception error)
        {
            ReplenishmentUi.Error(this, error);
        }
    }
    /// <summary>
    /// Builds a semicolon-separated CSV of the given transfers. The leading "sep=;" line tells
    /// spreadsheet programs such as Excel which separator to use. Every header and value passes
    /// through AnalyticsCsvExporter.Cell, so values containing separators or quotes are encoded by
    /// one shared rule.
    /// </summary>
    public static string Csv(System.Collections.Generic.IEnumerable<OutPOSt.Models.StockTransfer> rows)
    {
        var csv = new System.Text.StringBuilder("sep=;\r\n");
        csv.AppendLine(string.Join(";", new[] { "№", "Створено", "Зі складу", "На склад", "Стан", "Позицій", "Сума за собівартістю", "Автор", "Коментар" }.Select(OutPOSt.Infrastructure.AnalyticsCsvExporter.Cell)));
        foreach (var t in rows)
        {
            csv.AppendLine(string.Join(";", new object?[] { t.Number, t.CreatedAt.ToString("dd.MM.yyyy HH:mm"), t.SourceWarehouseName, t.DestinationWarehouseName, t.StatusDisplay, t.ItemCount, t.TotalCost, t.CreatedByName, t.Comment }.Select(OutPOSt.Infrastructure.AnalyticsCsvExporter.Cell)));
        }
        return csv.ToString();
    }
    /// <summary>
    /// Exports exactly the rows in the register grid, which is the filtered and state-limited view,
    /// not all loaded transfers. The file is written as UTF-8 with a byte order mark so Cyrillic
    /// text opens correctly in spreadsheet programs.
    /// </summary>
    private void Export()
    {
        try
        {
            // Checked again here even though the button is disabled without the permission,
            // because the modern toolbar menu item also calls this method.
            OutPOSt.Security.PermissionService.Demand(_user, "reports.export", "експортувати переміщення");
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "CSV|*.csv", FileName = "Переміщення-" + DateTime.Today.ToString("yyyy-MM-dd") + ".csv" };
            if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
            {
                File.WriteAllText(dialog.FileName, Csv(ItemsGrid.Items.Cast<OutPOSt.Models.StockTransfer>()), new System.Text.UTF8Encoding(true));
            }
        }
        catch (Exception error)
        {
            ReplenishmentUi.Error(this, error);
        }
    }

/// <summary>
/// The fields below exist only in the modern layout. In the classic layout they stay null, and the
/// modern helpers check one of them (such as _allChip, _documentTabs, _transferSplit or
/// _historyGrid) before touching the rest.
/// </summary>
private System.Windows.Controls.StackPanel _filterPopupFields;
private System.Windows.Controls.StackPanel _compactRangeFields;
private System.Windows.Controls.WrapPanel _modernChips;
private System.Windows.Controls.Button _allChip;
private System.Windows.Controls.Grid _transferRoot;
private System.Windows.Controls.Grid _transferSplit;
private System.Windows.Controls.Grid _transferFilters;
private System.Windows.Controls.Grid _rangeFields;
private System.Windows.Controls.DockPanel _transferHeading;
private System.Windows.Controls.DockPanel _registerHeading;
private System.Windows.Controls.Border _registerCard;
private System.Windows.Controls.Border _documentCard;
private System.Windows.Controls.Border _filterCard;
private System.Windows.FrameworkElement _sourceField, _destinationField, _rangeField;
private System.Windows.Controls.Button _showDocument, _backToRegister, _filterButton, _rangeButton;
private System.Windows.Controls.Button _networkTransfer, _refreshTransfer, _exportTransfer, _toolbarMore;
private System.Windows.Controls.MenuItem _networkTransferMenu, _warehouseMenu, _refreshMenu, _exportMenu;
private System.Windows.Controls.TextBlock _transferSubtitle;
private System.Windows.Controls.TextBlock _registerCount;
private System.Windows.Controls.TextBlock _historyState;
private System.Windows.Controls.TextBlock _documentComment;
private System.Windows.Controls.TextBlock _documentHint;
private TransferStateBadge _documentState;
private System.Windows.Controls.TextBlock _sourceValue, _destinationValue;
private System.Windows.Controls.TextBlock _createdValue, _creatorValue;
private System.Windows.Controls.TextBlock _dispatchValue, _senderValue;
private System.Windows.Controls.TextBlock _itemCountValue, _totalValue;
private System.Windows.Controls.ComboBox _batchProduct;
private System.Windows.Controls.TabControl _documentTabs;
private System.Windows.Controls.ScrollViewer _metadataScroll;
private System.Windows.Controls.TextBlock _goodsTabText, _batchesTabText, _historyTabText;
private System.Windows.Controls.DataGrid _historyGrid;
/// <summary>
/// Cache of the history rows shown in the history tab, keyed by document id and Revision. A change
/// in either value marks the cache stale, so an action that creates a new revision forces a fresh
/// read.
/// </summary>
private System.Collections.Generic.List<OutPOSt.Models.TransferHistoryRow>? _historyRows;
private string? _historyRevision;
private long _historyDocument;
/// <summary>
/// _syncingBatchProduct and _syncingDates are re-entrancy guards: each is set while code writes one
/// of two linked controls, so the other control's change handler does not echo the change back.
/// </summary>
private bool _compactTransfer, _showingDocument, _syncingBatchProduct, _syncingDates;
/// <summary>
/// Editing, dispatching, cancelling, receiving and adding warehouses all depend on the
/// inventory.count permission; viewing needs only inventory.view.
/// </summary>
private bool CanEdit => OutPOSt.Security.PermissionService.Has(_user, "inventory.count");
/// <summary>
/// Builds the card-based layout: a heading with toolbar actions, a filter card with status chips,
/// and a split with the register card beside a document card. The document card holds metadata,
/// tabs for goods, batches and history, and a footer with actions. SizeChanged then switches this
/// between wide and compact arrangements.
/// </summary>
private void BuildModernLayout()
{
    var modernComboStyle = System.Windows.Application.Current.FindResource("ModernTransferComboStyle") as System.Windows.Style;
    foreach (var picker in new[] { _source, _destination, _state, _period })
    {
        picker.Style = modernComboStyle;
        picker.FontSize = 14;
        picker.MinHeight = 44;
    }
    _syncingDates = true;
    // Starts on the custom period so the default date pickers (the last 30 days) apply
    // immediately. The flag keeps SyncPeriodDates from rewriting those dates, though its handler
    // is attached only later in this method.
    _period.SelectedValue = -1L;
    _syncingDates = false;
    _transferRoot = new System.Windows.Controls.Grid
    {
        Margin = new System.Windows.Thickness(20, 20, 20, 12),
        Background = OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("BgBrush"),
        UseLayoutRounding = true,
        SnapsToDevicePixels = true,
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)
    };
    _transferRoot.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    _transferRoot.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    _transferRoot.RowDefinitions.Add(new() { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
    _transferRoot.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    _transferHeading = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 18) };
    var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
    System.Windows.Controls.DockPanel.SetDock(actions, System.Windows.Controls.Dock.Right);
    _new = ActionButton("Нове переміщення", () => Edit(null), true, "\uE710");
    _new.MinWidth = 182;
    _warehouse = ActionButton("Додати склад", AddWarehouse, glyph: "\uE710");
    _networkTransfer = ActionButton("Між магазинами", () => new NetworkTransferWindow(_user) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog(), glyph: "\uE8AB");
    _refreshTransfer = ActionButton("Оновити", () => CurrentLoad = ReloadAsync(), false, "\uE72C");
    _refreshTransfer.ToolTip = "Оновити · F5";
    _exportTransfer = ActionButton("CSV", Export, false, "\uE8A5");
    _exportTransfer.IsEnabled = OutPOSt.Security.PermissionService.Has(_user, "reports.export");
    // This button's own action is empty; its Click handler opens the toolbar menu. That menu
    // carries the toolbar actions hidden in compact mode.
    _toolbarMore = ActionButton("Ще ▾", () => { });
    foreach (var button in new[] { _new, _networkTransfer, _warehouse, _refreshTransfer, _exportTransfer, _toolbarMore })
    {
        actions.Children.Add(button);
    }
    var toolbarMenu = new System.Windows.Controls.ContextMenu();
    _networkTransferMenu = Menu(toolbarMenu, "Між магазинами…", () => new NetworkTransferWindow(_user) { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog());
    // Menu items bound to a button copy that button's IsEnabled, so "add warehouse" and "export"
    // in the menu are available exactly when the toolbar buttons are.
    _warehouseMenu = Menu(toolbarMenu, "Додати склад…", AddWarehouse, _warehouse);
    _refreshMenu = Menu(toolbarMenu, "Оновити · F5", () => CurrentLoad = ReloadAsync());
    _exportMenu = Menu(toolbarMenu, "CSV реєстру…", Export, _exportTransfer);
    Menu(toolbarMenu, "Довідка", () => OutPOSt.Views.ModuleHelp.Open(this, "module-transfers"));
    _toolbarMore.Click += (_, _) => { toolbarMenu.PlacementTarget = _toolbarMore; toolbarMenu.IsOpen = true; };
    _transferHeading.Children.Add(actions);
    var headingText = new System.Windows.Controls.StackPanel();
    headingText.Children.Add(T("Переміщення", 28, true));
    _transferSubtitle = T("Між складами магазину", 14, color: "MutedBrush");
    _transferSubtitle.Margin = new System.Windows.Thickness(0, 5, 0, 0);
    headingText.Children.Add(_transferSubtitle);
    _transferHeading.Children.Add(headingText);
    _transferRoot.Children.Add(_transferHeading);

    var filters = new System.Windows.Controls.Grid();
    filters.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    filters.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    _transferFilters = new System.Windows.Controls.Grid();
    _transferFilters.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(2.5, System.Windows.GridUnitType.Star) });
    _transferFilters.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(2, System.Windows.GridUnitType.Star) });
    _transferFilters.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(2, System.Windows.GridUnitType.Star) });
    _transferFilters.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(2.7, System.Windows.GridUnitType.Star) });
    _transferFilters.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
    _transferFilters.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
    _search.FontSize = 14;
    _search.MinHeight = 44;
    _search.Margin = new System.Windows.Thickness(0);
    _search.Padding = new System.Windows.Thickness(12, 8, 12, 8);
    _search.ToolTip = "Номер документа, товар, код, SKU, склад, автор або коментар";
    var searchBox = new System.Windows.Controls.Grid();
    searchBox.Children.Add(_search);
    // A placeholder drawn over the search box. It ignores hit testing so clicks reach the text box
    // underneath, and the TextChanged handler below hides it as soon as any text is typed.
    var searchHint = T("⌕  Номер, товар, код або SKU…", 14, color: "MutedBrush");
    searchHint.Margin = new System.Windows.Thickness(12, 0, 8, 0);
    searchHint.IsHitTestVisible = false;
    searchHint.TextWrapping = System.Windows.TextWrapping.NoWrap;
    searchHint.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
    searchBox.Children.Add(searchHint);
    _search.TextChanged += (_, _) => { searchHint.Visibility = string.IsNullOrEmpty(_search.Text) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; };
    var searchField = Field("Пошук", searchBox);
    searchField.Name = "TransferSearchField";
    searchField.Margin = new System.Windows.Thickness(0, 0, 14, 0);
    _transferFilters.Children.Add(searchField);
    _sourceField = Field("Звідки (склад)", _source);
    _destinationField = Field("Куди (склад)", _destination);
    _sourceField.Margin = _destinationField.Margin = new System.Windows.Thickness(0, 0, 14, 0);
    Put(_transferFilters, _sourceField, 1);
    Put(_transferFilters, _destinationField, 2);
    _rangeFields = new System.Windows.Controls.Grid();
    _rangeFields.ColumnDefinitions.Add(new());
    _rangeFields.ColumnDefinitions.Add(new());
    var fromBox = DateField("Від", _from);
    fromBox.Margin = new System.Windows.Thickness(0, 0, 8, 0);
    _rangeFields.Children.Add(fromBox);
    Put(_rangeFields, DateField("До", _to), 1);
    var rangeField = new System.Windows.Controls.StackPanel();
    var rangeTitle = new System.Windows.Controls.DockPanel();
    // The small arrow next to the period title opens a popup holding the preset period combo.
    // Choosing a preset there fills the two date pickers through SyncPeriodDates.
    var quick = OutPOSt.Infrastructure.ModernWorkspaceUi.Button("⌄", () => { });
    quick.MinHeight = 20;
    quick.Padding = new System.Windows.Thickness(4, 0, 4, 0);
    quick.Margin = new System.Windows.Thickness(0);
    quick.ToolTip = "Швидкий вибір періоду";
    System.Windows.Controls.DockPanel.SetDock(quick, System.Windows.Controls.Dock.Right);
    rangeTitle.Children.Add(quick);
    rangeTitle.Children.Add(T("Період", 13));
    rangeTitle.Margin = new System.Windows.Thickness(0, 0, 0, 8);
    rangeField.Children.Add(rangeTitle);
    rangeField.Children.Add(_rangeFields);
    _rangeField = rangeField;
    Put(_transferFilters, _rangeField, 3);
    var quickPopup = PopupFor(quick, _period);
    quick.Click += (_, _) => quickPopup.IsOpen = !quickPopup.IsOpen;
    // Any manual date change switches the period to custom. Because this handler is added after
    // the constructor's Filter handler on the same events, Filter may briefly run with the
    // previous period before the period change filters again.
    _from.SelectedDateChanged += (_, _) => UseCalendarRange();
    _to.SelectedDateChanged += (_, _) => UseCalendarRange();
    _period.SelectionChanged += (_, _) => SyncPeriodDates();
    // In wide mode this popup holds only the state combo. In compact mode UpdateTransferLayout
    // also moves the source and destination fields into it.
    _filterButton = ActionButton("Фільтри ▾", () => { });
    Put(_transferFilters, _filterButton, 4);
    _filterPopupFields = new System.Windows.Controls.StackPanel { Width = 280 };
    _filterPopupFields.Children.Add(Field("Стан документа", _state));
    var filterPopup = PopupFor(_filterButton, _filterPopupFields);
    _filterButton.Click += (_, _) => filterPopup.IsOpen = !filterPopup.IsOpen;
    _rangeButton = ActionButton("Період ▾", () => { });
    Put(_transferFilters, _rangeButton, 5);
    _compactRangeFields = new System.Windows.Controls.StackPanel { Width = 330 };
    // A second period combo for the compact range popup. Its items and selected value are bound
    // two-way to _period, so both combos always show and change the same period.
    var compactPeriod = new System.Windows.Controls.ComboBox
    {
        Style = modernComboStyle,
        DisplayMemberPath = "Name",
        SelectedValuePath = "Id",
        MinHeight = 36,
        Margin = new System.Windows.Thickness(0, 0, 0, 10)
    };
    compactPeriod.SetBinding(System.Windows.Controls.ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding("ItemsSource") { Source = _period });
    compactPeriod.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, new System.Windows.Data.Binding("SelectedValue") { Source = _period, Mode = System.Windows.Data.BindingMode.TwoWay });
    _compactRangeFields.Children.Add(compactPeriod);
    var rangePopup = PopupFor(_rangeButton, _compactRangeFields);
    _rangeButton.Click += (_, _) => rangePopup.IsOpen = !rangePopup.IsOpen;
    filters.Children.Add(_transferFilters);
    _modernChips = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 18, 0, 0) };
    // The "all" chip exists only in this layout. The five state chips created below join the
    // shared _chips list that Filter fills with counts.
    _allChip = OutPOSt.Infrastructure.ModernWorkspaceUi.Button("", () => _state.SelectedValue = 0L);
    _modernChips.Children.Add(_allChip);
    for (var index = 1; index <= 5; index++)
    {
        var choice = index;
        var chip = OutPOSt.Infrastructure.ModernWorkspaceUi.Button("", () => _state.SelectedValue = (long)choice);
        _chips.Add(chip);
        _modernChips.Children.Add(chip);
    }
    System.Windows.Controls.Grid.SetRow(_modernChips, 1);
    filters.Children.Add(_modernChips);
    _filterCard = Card(filters, 16);
    _filterCard.Margin = new System.Windows.Thickness(0, 0, 0, 14);
    System.Windows.Controls.Grid.SetRow(_filterCard, 1);
    _transferRoot.Children.Add(_filterCard);
    _transferSplit = new System.Windows.Controls.Grid();
    _transferSplit.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(1.1, System.Windows.GridUnitType.Star) });
    _transferSplit.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(14) });
    _transferSplit.ColumnDefinitions.Add(new());

    var register = new System.Windows.Controls.Grid();
    register.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    register.RowDefinitions.Add(new() { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
    var registerHeading = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(16, 17, 16, 12) };
    _registerHeading = registerHeading;
    // In compact mode the register and document cards share one place, and this button switches to
    // the document card. UpdateTransferLayout applies the switch.
    _showDocument = ActionButton("Деталі →", () => { _showingDocument = true; UpdateTransferLayout(); });
    System.Windows.Controls.DockPanel.SetDock(_showDocument, System.Windows.Controls.Dock.Right);
    registerHeading.Children.Add(_showDocument);
    _registerCount = T("Переміщення", 22, true);
    registerHeading.Children.Add(_registerCount);
    register.Children.Add(registerHeading);
    // Restyles the shared grids before they are placed, replacing some columns with two-line or
    // badge templates.
    ConfigureModernTransferTables();
    System.Windows.Controls.Grid.SetRow(ItemsGrid, 1);
    register.Children.Add(ItemsGrid);
    _registerCard = Card(register, 0);
    _transferSplit.Children.Add(_registerCard);

    var document = new System.Windows.Controls.Grid();
    document.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    document.RowDefinitions.Add(new() { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
    document.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    var documentIdentity = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(18, 18, 18, 16) };
    var identityDock = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 18) };
    // The counterpart of "Деталі →" for compact mode: it returns from the document card to the
    // register.
    _backToRegister = OutPOSt.Infrastructure.ModernWorkspaceUi.Button("← Реєстр", () => { _showingDocument = false; UpdateTransferLayout(); });
    _backToRegister.Margin = new System.Windows.Thickness(0, 0, 10, 0);
    System.Windows.Controls.DockPanel.SetDock(_backToRegister, System.Windows.Controls.Dock.Left);
    identityDock.Children.Add(_backToRegister);
    _edit = ActionButton("Редагувати", () => Edit(_selected));
    _dispatch = ActionButton("Відправити", Dispatch, true, "\uE724");
    _receive = ActionButton("Приймання", Receive, true, "\uE73E");
    _cancel = ActionButton("Скасувати чернетку", Cancel);
    _history = ActionButton("Історія", History, false, "\uE81C");
    // The document menu mirrors the footer actions. Each item is bound to its button's IsEnabled,
    // so Detail's status and permission rules apply to the menu as well.
    var docMenu = new System.Windows.Controls.ContextMenu();
    Menu(docMenu, "Редагувати чернетку", () => Edit(_selected), _edit);
    Menu(docMenu, "Відправити", Dispatch, _dispatch);
    Menu(docMenu, "Скасувати чернетку", Cancel, _cancel);
    Menu(docMenu, "Повна історія", History, _history);
    Menu(docMenu, "Довідка до переміщень", () => OutPOSt.Views.ModuleHelp.Open(this, "module-transfers"));
    var documentMore = ActionButton("⋯", () => { });
    documentMore.Padding = new System.Windows.Thickness(10, 3, 10, 3);
    documentMore.MinHeight = 36;
    documentMore.Margin = new System.Windows.Thickness(6, 0, 0, 0);
    System.Windows.Controls.DockPanel.SetDock(documentMore, System.Windows.Controls.Dock.Right);
    documentMore.Click += (_, _) => { docMenu.PlacementTarget = documentMore; docMenu.IsOpen = true; };
    identityDock.Children.Add(documentMore);
    var identityStack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
    _title.FontSize = 24;
    _title.Margin = new System.Windows.Thickness(0, 0, 14, 0);
    identityStack.Children.Add(_title);
    _documentState = new TransferStateBadge();
    identityStack.Children.Add(_documentState);
    identityDock.Children.Add(identityStack);
    documentIdentity.Children.Add(identityDock);
    // Four columns alternate label and value. Meta puts each label in column 0 or 2 and its value
    // in the next column.
    var identityGrid = new System.Windows.Controls.Grid();
    foreach (var width in new[] { new System.Windows.GridLength(0.85, System.Windows.GridUnitType.Star), new System.Windows.GridLength(1.35, System.Windows.GridUnitType.Star), new System.Windows.GridLength(0.85, System.Windows.GridUnitType.Star), new System.Windows.GridLength(1.1, System.Windows.GridUnitType.Star) })
    {
        identityGrid.ColumnDefinitions.Add(new() { Width = width });
    }
    for (var index = 0; index < 4; index++)
    {
        identityGrid.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    }
    _sourceValue = Meta(identityGrid, 0, 0, "Звідки (склад)");
    _destinationValue = Meta(identityGrid, 1, 0, "Куди (склад)");
    _createdValue = Meta(identityGrid, 2, 0, "Створено");
    _creatorValue = Meta(identityGrid, 3, 0, "Автор");
    _dispatchValue = Meta(identityGrid, 0, 2, "Відправлено");
    _senderValue = Meta(identityGrid, 1, 2, "Відправив");
    _itemCountValue = Meta(identityGrid, 2, 2, "К-сть товарів");
    _totalValue = Meta(identityGrid, 3, 2, "Сума");
    _totalValue.FontWeight = System.Windows.FontWeights.SemiBold;
    var identityContent = new System.Windows.Controls.StackPanel();
    identityContent.Children.Add(identityGrid);
    _documentComment = T("", 12, color: "MutedBrush");
    _documentComment.Margin = new System.Windows.Thickness(0, 6, 0, 0);
    identityContent.Children.Add(_documentComment);
    _metadataScroll = new System.Windows.Controls.ScrollViewer { Content = identityContent, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled };
    documentIdentity.Children.Add(_metadataScroll);
    document.Children.Add(documentIdentity);
    // Tabs are added in a fixed order: goods at index 0, batches at 1, history at 2. The tab
    // selection handler below relies on index 2 being the history tab.
    _documentTabs = new System.Windows.Controls.TabControl { Name = "TransferDocumentTabs", Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("ModernTransferTabsStyle") };
    _goodsTabText = AddDocumentTab("Товари", "\uE8A5", DetailGrid);
    var batchesTab = new System.Windows.Controls.Grid();
    batchesTab.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    batchesTab.RowDefinitions.Add(new() { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
    _batchProduct = new System.Windows.Controls.ComboBox { DisplayMemberPath = "ProductName", Style = modernComboStyle, FontSize = 14, MinHeight = 40, Margin = new System.Windows.Thickness(14, 12, 14, 10) };
    batchesTab.Children.Add(_batchProduct);
    System.Windows.Controls.Grid.SetRow(BatchesGrid, 1);
    batchesTab.Children.Add(BatchesGrid);
    _batchesTabText = AddDocumentTab("Партії", "\uE7B8", batchesTab);
    // Picking a product in the batch tab selects the same item in DetailGrid, whose handler then
    // shows that item's batches. The guard skips this while code is updating the combo itself.
    _batchProduct.SelectionChanged += (_, _) => { if (!_syncingBatchProduct) { DetailGrid.SelectedItem = _batchProduct.SelectedItem; } };
    // Replaces the classic handler's role: it swaps the batches for the selected item and mirrors
    // the item into the product combo under the guard, so the combo's own handler does not select
    // the item again.
    DetailGrid.SelectionChanged += (_, _) => { var item = DetailGrid.SelectedItem as OutPOSt.Models.StockTransferItem; BatchesGrid.ItemsSource = item?.Batches; _syncingBatchProduct = true; _batchProduct.SelectedItem = item; _syncingBatchProduct = false; };
    var historyTab = new System.Windows.Controls.Grid();
    historyTab.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    historyTab.RowDefinitions.Add(new() { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
    historyTab.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    _historyState = T("", 12, color: "MutedBrush");
    _historyState.Margin = new System.Windows.Thickness(14, 12, 14, 8);
    historyTab.Children.Add(_historyState);
    _historyGrid = OutPOSt.Infrastructure.ModernWorkspaceUi.Table("Дата", "AtDisplay", "145", "Подія", "Action", "*", "Автор", "Author", "110", "Причина", "Reason", "180");
    _historyGrid.FontSize = 13;
    System.Windows.Controls.Grid.SetRow(_historyGrid, 1);
    historyTab.Children.Add(_historyGrid);
    var historyButton = ActionButton("Повна історія зі складом документа", History);
    historyButton.Margin = new System.Windows.Thickness(14, 10, 14, 10);
    // Follows the enabled state of the main history button, which Detail enables only when a
    // document is selected.
    historyButton.SetBinding(System.Windows.Controls.Button.IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") { Source = _history });
    System.Windows.Controls.Grid.SetRow(historyButton, 2);
    historyTab.Children.Add(historyButton);
    _historyTabText = AddDocumentTab("Історія", "\uE81C", historyTab);
    _documentTabs.SelectedIndex = 0;
    // SelectionChanged is a routed event, and selection changes in the grids and combo inside the
    // tabs bubble up to this control. Checking the source ensures only a real tab switch triggers
    // the history load.
    _documentTabs.SelectionChanged += (_, event_) => { if (!ReferenceEquals(event_.Source, _documentTabs)) return; if (_documentTabs.SelectedIndex == 2) LoadTransferHistory(); };
    System.Windows.Controls.Grid.SetRow(_documentTabs, 1);
    document.Children.Add(_documentTabs);

    var footer = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(18, 14, 18, 16) };
    footer.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    footer.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
    var actionRow = new System.Windows.Controls.DockPanel();
    var footerMore = ActionButton("⋯", () => { });
    footerMore.Margin = new System.Windows.Thickness(8, 0, 0, 0);
    footerMore.Click += (_, _) => { docMenu.PlacementTarget = footerMore; docMenu.IsOpen = true; };
    System.Windows.Controls.DockPanel.SetDock(footerMore, System.Windows.Controls.Dock.Right);
    actionRow.Children.Add(footerMore);
    _history.Margin = new System.Windows.Thickness(0);
    System.Windows.Controls.DockPanel.SetDock(_history, System.Windows.Controls.Dock.Right);
    actionRow.Children.Add(_history);
    var primaryActions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
    // These two buttons are never visible together, because UpdateModernDetail shows dispatch only
    // for drafts and receive only for other statuses.
    _receive.MinWidth = _dispatch.MinWidth = 220;
    _receive.MinHeight = _dispatch.MinHeight = 50;
    primaryActions.Children.Add(_receive);
    primaryActions.Children.Add(_dispatch);
    primaryActions.Children.Add(_edit);
    actionRow.Children.Add(primaryActions);
    footer.Children.Add(actionRow);
    _documentHint = T("ⓘ  Залишок одержувача змінюється після фактичного приймання.", 12, color: "MutedBrush");
    System.Windows.Controls.Grid.SetRow(_documentHint, 1);
    _documentHint.Margin = new System.Windows.Thickness(0, 14, 0, 0);
    footer.Children.Add(_documentHint);
    System.Windows.Controls.Grid.SetRow(footer, 2);
    document.Children.Add(footer);
    _documentCard = Card(document, 0);
    Put(_transferSplit, _documentCard, 2);
    System.Windows.Controls.Grid.SetRow(_transferSplit, 2);
    _transferRoot.Children.Add(_transferSplit);
    _status.Margin = new System.Windows.Thickness(0, 8, 0, 0);
    OutPOSt.Infrastructure.ModernCompactUi.SingleLine(_status);
    System.Windows.Controls.Grid.SetRow(_status, 3);
    _transferRoot.Children.Add(_status);
    Content = _transferRoot;
    // The layout is re-evaluated on every resize. The early call covers the state before the first
    // SizeChanged, when ActualWidth is still 0 and the wide arrangement is used.
    SizeChanged += (_, _) => UpdateTransferLayout();
    UpdateTransferLayout();
}
/// <summary>
/// Adds one label/value pair to the metadata grid, with the label at the given column and the value
/// one column to its right. It returns the value block so UpdateModernDetail can fill it later; the
/// block starts as a dash.
/// </summary>
private static System.Windows.Controls.TextBlock Meta(System.Windows.Controls.Grid parent, int row, int column, string label)
{
    var name = T(label, 12, color: "MutedBrush");
    name.Margin = new System.Windows.Thickness(0, 5, 8, 5);
    Put(parent, name, column, row);
    var value = T("—", 13);
    value.TextWrapping = System.Windows.TextWrapping.NoWrap;
    value.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
    value.Margin = new System.Windows.Thickness(0, 5, 8, 5);
    // The metadata column is intentionally narrow. The full value remains
    // visible without forcing the split document panel to widen the register.
    value.SetBinding(System.Windows.FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("Text") { Source = value });
    Put(parent, value, column + 1, row);
    return value;
}
/// <summary>
/// Wraps a date picker in a bordered field with a prefix label. Width NaN lets the picker stretch
/// across its column instead of keeping a fixed width.
/// </summary>
private static System.Windows.Controls.Border DateField(string prefix, System.Windows.Controls.DatePicker picker)
{
    picker.Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("ModernTransferDateStyle");
    picker.MinHeight = 42;
    picker.Width = double.NaN;
    picker.SelectedDateFormat = System.Windows.Controls.DatePickerFormat.Short;
    picker.ToolTip = prefix;
    var grid = new System.Windows.Controls.Grid();
    grid.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
    grid.ColumnDefinitions.Add(new());
    var prefixText = T(prefix, 12, color: "MutedBrush");
    prefixText.Margin = new System.Windows.Thickness(10, 0, 6, 0);
    grid.Children.Add(prefixText);
    Put(grid, picker, 1);
    return new System.Windows.Controls.Border
    {
        Child = grid,
        Background = OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("FieldBrush"),
        BorderBrush = OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("BorderBrush"),
        BorderThickness = new System.Windows.Thickness(1),
        CornerRadius = new System.Windows.CornerRadius(6)
    };
}
/// <summary>
/// Runs whenever either picker changes. A manual date change marks the period as custom (-1), but
/// only when SyncPeriodDates is not the one writing the dates.
/// </summary>
private void UseCalendarRange()
{
    if (!_syncingDates)
    {
        _period.SelectedValue = -1L;
    }
}
/// <summary>
/// Applies a preset period to the pickers: for 30 days, from becomes today minus 29 and to becomes
/// today; for "all" (0) both are cleared. The custom value -1 leaves the dates as they are. The
/// guard stops UseCalendarRange from turning the preset back into custom while both dates are
/// written.
/// </summary>
private void SyncPeriodDates()
{
    if (_syncingDates)
    {
        return;
    }
    var days = Value(_period);
    if (days < 0)
    {
        return;
    }
    _syncingDates = true;
    try
    {
        _from.SelectedDate = days == 0 ? null : DateTime.Today.AddDays(1 - days);
        _to.SelectedDate = days == 0 ? null : DateTime.Today;
    }
    finally
    {
        _syncingDates = false;
    }
}
/// <summary>
/// Adds a tab whose header is an icon plus a title, and returns the title block so its text can
/// show counts such as "Товари (4)". Both header parts bind their foreground to the containing
/// TabItem, so the tab style's colors reach them.
/// </summary>
private System.Windows.Controls.TextBlock AddDocumentTab(string title, string glyph, System.Windows.UIElement body)
{
    var header = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
    var iconBlock = Icon(glyph, 20);
    iconBlock.Margin = new System.Windows.Thickness(0, 0, 10, 0);
    iconBlock.SetBinding(System.Windows.Controls.TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(System.Windows.Controls.TabItem), 1) });
    header.Children.Add(iconBlock);
    var text = T(title, 14);
    text.SetBinding(System.Windows.Controls.TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(System.Windows.Controls.TabItem), 1) });
    header.Children.Add(text);
    _documentTabs.Items.Add(new System.Windows.Controls.TabItem { Header = header, Content = body, Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("ModernTransferTabItemStyle") });
    return text;
}
/// <summary>
/// Adapts the three shared grids to the modern look. It merges paired columns into two-line cells,
/// swaps the state column for a badge and trims quantity formats. The number and order of columns
/// stay the same, so index-based code in Detail and elsewhere keeps working.
/// </summary>
private void ConfigureModernTransferTables()
{
    foreach (var grid in new[] { ItemsGrid, DetailGrid, BatchesGrid })
    {
        // Appending a suffix gives the modern tables names different from the ones passed to
        // ReplenishmentUi.Table.
        grid.Name += "ReferenceV3";
        OutPOSt.Infrastructure.DataGridColumnLayoutBehavior.SetPreserveStarSizing(grid, true);
        grid.FontSize = 14;
        grid.BorderThickness = new System.Windows.Thickness(0);
        grid.Background = OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("PanelBrush");
        grid.GridLinesVisibility = System.Windows.Controls.DataGridGridLinesVisibility.Horizontal;
        grid.HorizontalGridLinesBrush = OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("BorderBrush");
        grid.RowHeaderWidth = 0;
        grid.HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column;
        grid.RowStyle = TransferRowStyle(68);
        grid.CellStyle = TransferCellStyle();
        grid.ColumnHeaderStyle = TransferHeaderStyle();
    }

    ItemsGrid.RowHeight = 68;
    // Column 0 now shows the number with the creation time below it, which is why column 1, the
    // separate date column, is hidden next.
    ItemsGrid.Columns[0] = TextColumn("№ документа", 140, ("Number", ""), ("CreatedAt", "dd.MM.yyyy HH:mm"));
    ItemsGrid.Columns[0].CellStyle = TransferFirstCellStyle();
    ItemsGrid.Columns[1].Visibility = System.Windows.Visibility.Collapsed;
    // A width of 0 makes TextColumn star-sized, so the route column takes the free space with a
    // minimum of 170. Its second line renders as, for example, "→ Warehouse B".
    ItemsGrid.Columns[2] = TextColumn("Звідки → Куди", 0, ("SourceWarehouseName", ""), ("DestinationWarehouseName", "→ {0}"));
    ItemsGrid.Columns[3].Visibility = System.Windows.Visibility.Collapsed;
    var status = new System.Windows.FrameworkElementFactory(typeof(TransferStateBadge));
    status.SetBinding(TransferStateBadge.StatusProperty, new System.Windows.Data.Binding("Status"));
    status.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
    status.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
    ItemsGrid.Columns[4] = new System.Windows.Controls.DataGridTemplateColumn
    {
        Header = "Статус",
        Width = 148,
        MinWidth = 140,
        CellTemplate = new System.Windows.DataTemplate { VisualTree = status }
    };
    ItemsGrid.Columns[5].Header = "К-сть\nтоварів";
    ItemsGrid.Columns[5].Width = 64;
    ItemsGrid.Columns[6].Header = OutPOSt.Infrastructure.LocalizationService.T("Сума, ₴");
    ItemsGrid.Columns[6].Width = 104;
    // Styles the count and sum columns only if they are still plain text columns. The sum is
    // right-aligned and the count centred.
    foreach (var index in new[] { 5, 6 })
    {
        if (ItemsGrid.Columns[index] is System.Windows.Controls.DataGridTextColumn numeric)
        {
            var style = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock));
            style.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, index == 6 ? System.Windows.TextAlignment.Right : System.Windows.TextAlignment.Center));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.FontSizeProperty, 14.0));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.FontWeightProperty, System.Windows.FontWeights.SemiBold));
            numeric.ElementStyle = style;
        }
    }

    DetailGrid.RowHeight = 62;
    DetailGrid.RowStyle = TransferRowStyle(62);
    DetailGrid.Columns[0].Header = "Код / SKU";
    DetailGrid.Columns[0].Width = 85;
    DetailGrid.Columns[0].CellStyle = TransferFirstCellStyle();
    DetailGrid.Columns[1] = TextColumn("Товар\nОд. вим.", 0, ("ProductName", ""), ("UnitName", ""));
    DetailGrid.Columns[1].MinWidth = 150;
    DetailGrid.Columns[2].Visibility = System.Windows.Visibility.Collapsed; // Unit is the second line.
    DetailGrid.Columns[3].Width = 95;
    DetailGrid.Columns[4].Width = 90; // Прийнято
    DetailGrid.Columns[5].Width = 92;
    DetailGrid.Columns[5].Header = "Залишилось";
    foreach (var index in new[] { 3, 4, 5 })
    {
        if (DetailGrid.Columns[index] is System.Windows.Controls.DataGridTextColumn numeric)
        {
            ((System.Windows.Data.Binding)numeric.Binding).StringFormat = "0.###";
            var style = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock));
            style.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center));
            style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.FontSizeProperty, 14.0));
            numeric.ElementStyle = style;
        }
    }
    var remainingCell = TransferCellStyle();
    // Highlights the remaining-quantity cell with the partially-received badge color whenever the
    // converter reports a positive remaining quantity, so goods still in transit stand out.
    var remainingTrigger = new System.Windows.DataTrigger { Binding = new System.Windows.Data.Binding("RemainingQuantity") { Converter = new TransferPositiveQuantityConverter() }, Value = true };
    remainingTrigger.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, OutPOSt.Views.TransferStateBadge.BackgroundFor("PartiallyReceived")));
    remainingCell.Triggers.Add(remainingTrigger);
    DetailGrid.Columns[5].CellStyle = remainingCell;

    BatchesGrid.RowHeight = 58;
    BatchesGrid.RowStyle = TransferRowStyle(58);
    // Only the N3 quantity columns get the shorter format; the unit cost keeps its four-decimal N4
    // format.
    foreach (var numeric in BatchesGrid.Columns.OfType<System.Windows.Controls.DataGridTextColumn>())
    {
        if (numeric.Binding is System.Windows.Data.Binding binding && binding.StringFormat == "N3")
        {
            binding.StringFormat = "0.###";
        }
    }
}
/// <summary>
/// Row style shared by the modern grids: fixed height, panel background, a hover tint and a
/// selected tint. The selected trigger is added after the hover trigger, so it wins when the
/// pointer is over the selected row.
/// </summary>
internal static System.Windows.Style TransferRowStyle(double height)
{
    var style = new System.Windows.Style(typeof(System.Windows.Controls.DataGridRow));
    style.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.HeightProperty, height));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("PanelBrush")));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("TextBrush")));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.VerticalContentAlignmentProperty, System.Windows.VerticalAlignment.Center));
    System.Windows.Trigger hover = new() { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
    hover.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("SubtlePanelBrush")));
    style.Triggers.Add(hover);
    System.Windows.Trigger selected = new() { Property = System.Windows.Controls.DataGridRow.IsSelectedProperty, Value = true };
    selected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, Tint("AccentBrush", .09)));
    selected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderBrushProperty, OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("AccentBrush")));
    selected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderThicknessProperty, new System.Windows.Thickness(0)));
    style.Triggers.Add(selected);
    return style;
}
/// <summary>
/// Replaces the default cell template with a border around a content presenter. Padding is applied
/// as the presenter's margin, since ContentPresenter has no padding of its own. The cell
/// background, border brush and thickness still flow through from the style and its triggers.
/// </summary>
internal static System.Windows.Style TransferCellStyle()
{
    var style = new System.Windows.Style(typeof(System.Windows.Controls.DataGridCell));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.PaddingProperty, new System.Windows.Thickness(10, 6, 10, 6)));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderThicknessProperty, new System.Windows.Thickness(0)));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.VerticalContentAlignmentProperty, System.Windows.VerticalAlignment.Center));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("TextBrush")));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
    style.Setters.Add(new System.Windows.Setter(System.Windows.UIElement.ClipToBoundsProperty, true));

    var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
    border.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
    border.SetBinding(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
    border.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
    var content = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
    content.SetBinding(System.Windows.Controls.ContentPresenter.ContentProperty, new System.Windows.Data.Binding("Content") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
    content.SetBinding(System.Windows.Controls.ContentPresenter.ContentTemplateProperty, new System.Windows.Data.Binding("ContentTemplate") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
    content.SetBinding(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
    content.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
    border.AppendChild(content);
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.TemplateProperty, new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.DataGridCell)) { VisualTree = border }));

    System.Windows.Trigger selected = new() { Property = System.Windows.Controls.DataGridCell.IsSelectedProperty, Value = true };
    selected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, Tint("AccentBrush", .09)));
    style.Triggers.Add(selected);
    return style;
}
/// <summary>
/// Adds a 2-pixel accent bar on the left edge of the selected row's first cell, on top of the
/// normal selected tint.
/// </summary>
internal static System.Windows.Style TransferFirstCellStyle()
{
    var style = TransferCellStyle();
    var selected = new System.Windows.Trigger { Property = System.Windows.Controls.DataGridCell.IsSelectedProperty, Value = true };
    selected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderBrushProperty, OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("AccentBrush")));
    selected.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderThicknessProperty, new System.Windows.Thickness(2, 0, 0, 0)));
    style.Triggers.Add(selected);
    return style;
}
internal static System.Windows.Style TransferHeaderStyle()
{
    var style = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty, OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("SubtlePanelBrush")));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty, OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("TextBrush")));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.PaddingProperty, new System.Windows.Thickness(10, 10, 10, 10)));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.FontSizeProperty, 12.0));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.FontWeightProperty, System.Windows.FontWeights.SemiBold));
    style.Setters.Add(new System.Windows.Setter(System.Windows.FrameworkElement.MinHeightProperty, 50.0));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderBrushProperty, OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("BorderBrush")));
    style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderThicknessProperty, new System.Windows.Thickness(0, 0, 1, 1)));
    return style;
}
/// <summary>
/// Builds a template column that stacks one text block per (path, format) pair. The first line is
/// 14pt semibold, and each later line is 12pt muted with a 6-pixel gap. An empty format leaves the
/// value unformatted; a width of 0 means star sizing with a minimum of 170.
/// </summary>
internal static System.Windows.Controls.DataGridTemplateColumn TextColumn(string header, double width, params (string Path, string Format)[] fields)
{
    var stack = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
    stack.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
    for (var index = 0; index < fields.Length; index++)
    {
        var block = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        var binding = new System.Windows.Data.Binding(fields[index].Path);
        if (fields[index].Format.Length > 0)
        {
            binding.StringFormat = fields[index].Format;
        }
        block.SetBinding(System.Windows.Controls.TextBlock.TextProperty, binding);
        block.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis);
        block.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, index == 0 ? 14.0 : 12.0);
        block.SetValue(System.Windows.Controls.TextBlock.FontWeightProperty, index == 0 ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal);
        block.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, OutPOSt.Infrastructure.ModernWorkspaceUi.Brush(index == 0 ? "TextBrush" : "MutedBrush"));
        if (index > 0)
        {
            block.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(0, 6, 0, 0));
        }
        stack.AppendChild(block);
    }
    return new System.Windows.Controls.DataGridTemplateColumn
    {
        Header = header,
        Width = width == 0 ? new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star) : new System.Windows.Controls.DataGridLength(width),
        MinWidth = width == 0 ? 170 : width,
        CellTemplate = new System.Windows.DataTemplate { VisualTree = stack }
    };
}
/// <summary>
/// Glyph text is rendered with the Segoe MDL2 Assets icon font, so the escaped characters passed by
/// callers are icon code points.
/// </summary>
private static System.Windows.Controls.TextBlock Icon(string glyph, double size = 18) => new()
{
    Text = glyph,
    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
    FontSize = size,
    VerticalAlignment = System.Windows.VerticalAlignment.Center
};
/// <summary>
/// Creates a modern button with uniform sizing. With a glyph, the content becomes an icon and label
/// whose foreground is bound to the button, so both follow its enabled, hover and primary colors.
/// </summary>
internal static System.Windows.Controls.Button ActionButton(string label, System.Action action, bool primary = false, string? glyph = null)
{
    var button = OutPOSt.Infrastructure.ModernWorkspaceUi.Button(label, action, primary);
    button.FontSize = 14;
    button.MinHeight = 44;
    button.Padding = new System.Windows.Thickness(14, 9, 14, 9);
    button.Margin = new System.Windows.Thickness(0, 0, 8, 0);
    button.VerticalAlignment = System.Windows.VerticalAlignment.Center;
    if (glyph != null)
    {
        var content = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var icon = Icon(glyph);
        icon.Margin = new System.Windows.Thickness(0, 0, 10, 0);
        icon.SetBinding(System.Windows.Controls.TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = button });
        content.Children.Add(icon);
        var text = T(label, 14, primary);
        text.SetBinding(System.Windows.Controls.TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = button });
        content.Children.Add(text);
        button.Content = content;
    }
    return button;
}
private static System.Windows.FrameworkElement Field(string label, System.Windows.UIElement control)
{
    var stack = new System.Windows.Controls.StackPanel();
    var text = T(label, 13, color: "TextBrush");
    text.Margin = new System.Windows.Thickness(0, 0, 0, 8);
    stack.Children.Add(text);
    stack.Children.Add(control);
    return stack;
}
private static void Put(System.Windows.Controls.Grid parent, System.Windows.UIElement child, int col, int row = 0)
{
    System.Windows.Controls.Grid.SetColumn(child, col);
    System.Windows.Controls.Grid.SetRow(child, row);
    parent.Children.Add(child);
}
/// <summary>
/// Returns a popup below its owner that closes on an outside click. Because the popup does not open
/// itself, the owner's Click handler toggles IsOpen.
/// </summary>
private static System.Windows.Controls.Primitives.Popup PopupFor(System.Windows.Controls.Button owner, System.Windows.UIElement child) => new()
{
    PlacementTarget = owner,
    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
    StaysOpen = false,
    AllowsTransparency = true,
    Child = Card(child, 14)
};
/// <summary>
/// Adds a menu item that runs the action. When enabledBy is given, the binding overrides the
/// enabled argument and the item tracks that button's IsEnabled.
/// </summary>
private static System.Windows.Controls.MenuItem Menu(System.Windows.Controls.ContextMenu menu, string text, System.Action action, System.Windows.Controls.Button? enabledBy = null, bool enabled = true)
{
    var item = new System.Windows.Controls.MenuItem { Header = text, IsEnabled = enabled };
    if (enabledBy != null)
    {
        item.SetBinding(System.Windows.Controls.Control.IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") { Source = enabledBy });
    }
    item.Click += (_, _) => action();
    menu.Items.Add(item);
    return item;
}
private static System.Windows.Controls.TextBlock T(string text, double size = 14, bool bold = false, string color = "TextBrush") => OutPOSt.Infrastructure.ModernWorkspaceUi.Text(text, size, bold, color);
private static System.Windows.Controls.Border Card(System.Windows.UIElement child, double padding = 0) => OutPOSt.Infrastructure.ModernWorkspaceUi.Surface(child, padding);
/// <summary>
/// Blends the given theme color into the panel background for each RGB channel: value = background
/// × (1 - amount) + source × amount. With a white background (255) and a black source (0) at 0.09,
/// the channel becomes 232. Fallback colors are used when a brush is not a solid color.
/// </summary>
internal static System.Windows.Media.Brush Tint(string color, double amount = .09)
{
    var background = (OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("PanelBrush") as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.White;
    var source = (OutPOSt.Infrastructure.ModernWorkspaceUi.Brush(color) as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.MediumPurple;
    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(background.R * (1 - amount) + source.R * amount), (byte)(background.G * (1 - amount) + source.G * amount), (byte)(background.B * (1 - amount) + source.B * amount)));
}
/// <summary>
/// Turns the text chips into label-plus-badge chips. It has to run right after Filter writes the
/// "Name: count" text, because it takes each count back from that text. The text after the last ':'
/// is parsed, so "У дорозі: 3" gives 3, and text that does not parse gives 0. The chip for the
/// selected state is highlighted.
/// </summary>
private void UpdateModernCounters(int total)
{
    if (_allChip == null)
    {
        return;
    }
    Chip(_allChip, "Усі", total, Value(_state) == 0);
    var labels = new[] { "Чернетки", "У дорозі", "Частково прийнято", "Прийнято", "Скасовано" };
    for (var index = 0; index < 5; index++)
    {
        var text = Convert.ToString(_chips[index].Content);
        var separator = text.LastIndexOf(':');
        _ = int.TryParse(separator < 0 ? "0" : text.Substring(separator + 1), out var count);
        Chip(_chips[index], labels[index], count, Value(_state) == index + 1);
    }
}
/// <summary>
/// Rebuilds a chip's content as a label and a count badge, and applies the selected or normal
/// colors. Selected chips get a light accent background and a stronger accent border.
/// </summary>
private static void Chip(System.Windows.Controls.Button button, string label, int count, bool selected)
{
    var content = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
    var text = T(label, 12, selected);
    text.Foreground = OutPOSt.Infrastructure.ModernWorkspaceUi.Brush(selected ? "AccentBrush" : "TextBrush");
    content.Children.Add(text);
    var badge = Card(T(count.ToString(), 12, true), 0);
    badge.Padding = new System.Windows.Thickness(7, 2, 7, 2);
    badge.BorderThickness = new System.Windows.Thickness(0);
    badge.Margin = new System.Windows.Thickness(8, 0, 0, 0);
    content.Children.Add(badge);
    button.Content = content;
    button.FontSize = 12;
    button.Padding = new System.Windows.Thickness(12, 6, 12, 6);
    button.MinHeight = 36;
    button.Margin = new System.Windows.Thickness(0, 0, 8, 0);
    button.Background = selected ? Tint("AccentBrush", .09) : OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("SubtlePanelBrush");
    button.BorderBrush = selected ? Tint("AccentBrush", .20) : OutPOSt.Infrastructure.ModernWorkspaceUi.Brush("BorderBrush");
}
/// <summary>
/// Fills the modern document card from the selected document and refreshes the register count, tab
/// titles, history cache, action visibility and status line. Detail calls it at the end of every
/// refresh; it does nothing in the classic layout.
/// </summary>
private void UpdateModernDetail()
{
    if (_documentTabs == null)
    {
        return;
    }
    var t = _selected;
    _title.Text = t?.Number ?? "Оберіть переміщення";
    _documentState.Status = t?.Status;
    _documentState.Visibility = t == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    _sourceValue.Text = t?.SourceWarehouseName ?? "—";
    _destinationValue.Text = t?.DestinationWarehouseName ?? "—";
    _createdValue.Text = t?.CreatedAt.ToString("dd.MM.yyyy HH:mm") ?? "—";
    _creatorValue.Text = t?.CreatedByName ?? "—";
    _dispatchValue.Text = t?.DispatchedAt?.ToString("dd.MM.yyyy HH:mm") ?? "—";
    _itemCountValue.Text = t?.ItemCount.ToString() ?? "—";
    _totalValue.Text = t == null ? "—" : t.TotalCost.ToString("N2") + OutPOSt.Infrastructure.LocalizationService.T(" ₴");
    _senderValue.Text = "—";
    // The comment line joins the receipt time and the document comment with " · ", skipping
    // missing or blank parts. When both are missing the line is collapsed below.
    var comment = t == null ? OutPOSt.Infrastructure.LocalizationService.T("Виберіть документ у реєстрі.") : string.Join(" · ", new[] { t.ReceivedAt == null ? null : OutPOSt.Infrastructure.LocalizationService.T("Приймання завершено ") + t.ReceivedAt.Value.ToString("dd.MM.yyyy HH:mm"), t.Comment }.Where(x => !string.IsNullOrWhiteSpace(x)));
    OutPOSt.Infrastructure.UiLocalizationBehavior.SetDataText(_documentComment, comment);
    _documentComment.Visibility = string.IsNullOrWhiteSpace(_documentComment.Text) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    // Counts the filtered grid rows, so the heading shows how many documents match the current
    // filters, not how many were loaded.
    _registerCount.Text = "Переміщення (" + ItemsGrid.Items.Count + ")";
    _showDocument.IsEnabled = t != null;
    _syncingBatchProduct = true;
    _batchProduct.ItemsSource = t?.Items;
    // Mirrors the item already selected in DetailGrid, which Detail set to the first item, under
    // the guard so the combo does not write the selection back.
    _batchProduct.SelectedItem = DetailGrid.SelectedItem;
    _syncingBatchProduct = false;
    _goodsTabText.Text = "Товари (" + (t?.Items.Count ?? 0) + ")";
    _batchesTabText.Text = "Партії (" + (t == null ? 0 : t.Items.Sum(x => x.Batches.Count)) + ")";
    // A different document or a new revision makes the cached history stale, so it is cleared
    // before the reload below.
    if (_historyDocument != (t?.Id ?? 0) || _historyRevision != t?.Revision)
    {
        _historyRows = null;
        _historyGrid.ItemsSource = null;
        _historyState.Text = "";
        _historyDocument = 0;
        _historyRevision = null;
    }
    _historyTabText.Text = "Історія";
    // History is loaded for every selected document, not only when its tab is opened, because the
    // tab count and the sender field depend on it. The cache keeps repeated calls for the same
    // revision from querying again.
    if (t != null) LoadTransferHistory(); else _historyTabText.Text = "Історія (0)";
    _dispatch.Visibility = t?.Status == "Draft" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    // Non-draft documents always show the receive button, but Detail enables it only for documents
    // in transit or partially received.
    _receive.Visibility = t?.Status == "Draft" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    _edit.Visibility = t?.Status == "Draft" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    _documentHint.Text = t?.Status == "Draft" ? "ⓘ  Чернетка не змінює залишки. Перед відправленням перевірте товари." : "ⓘ  Залишок одержувача змінюється після фактичного приймання.";
    DetailGrid.Columns[5].Header = "Залишилось";
    // In this layout the status line appears only for messages other than the normal status text,
    // such as load errors or the date-range warning.
    _status.Visibility = string.IsNullOrWhiteSpace(_status.Text) || _status.Text == _normalStatus ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
}
/// <summary>
/// Loads the selected document's history once per id and revision and shows it in the history tab.
/// It also fills the sender field from the first history row whose action matches the dispatch
/// label, but only when the document has a dispatch time.
/// </summary>
private void LoadTransferHistory()
{
    if (_historyGrid == null || _selected == null) return;
    try
    {
        if (_historyDocument != _selected.Id || _historyRevision != _selected.Revision)
        {
            _historyRows = _repo.History(_selected.Id, _user);
            _historyGrid.ItemsSource = _historyRows;
            _historyDocument = _selected.Id;
            _historyRevision = _selected.Revision;
        }
        _historyTabText.Text = "Історія (" + _historyRows.Count + ")";
        _senderValue.Text = _selected.DispatchedAt == null ? "—" : _historyRows.FirstOrDefault(x => x.Action == "Відправлено")?.Author ?? "—";
        _historyState.Text = _historyRows.Count + " подій · повна історія зберігає склад документа після кожної дії.";
    }
    catch (Exception error)
    {
        _historyRows = null;
        _historyGrid.ItemsSource = null;
        _historyState.Text = "Не вдалося отримати історію: " + error.Message;
        _historyTabText.Text = "Історія (!)";
        _senderValue.Text = "—";
    }
}
/// <summary>
/// Switches between wide and compact arrangements at a width of 1180 pixels; a width of 0, before
/// the first layout pass, counts as wide. Fields are moved between parents only when the mode
/// changes. Sizes and visibilities are reapplied on every call, because _showingDocument can change
/// without a mode change.
/// </summary>
private void UpdateTransferLayout()
{
    if (_transferSplit == null)
    {
        return;
    }
    var compact = ActualWidth > 0 && ActualWidth < 1180;
    if (compact != _compactTransfer)
    {
        _compactTransfer = compact;
        // An element can have only one logical parent, so the source, destination and range fields
        // are removed from every possible parent before being added to the panel chosen for the
        // new mode.
        _transferFilters.Children.Remove(_sourceField);
        _transferFilters.Children.Remove(_destinationField);
        _filterPopupFields.Children.Remove(_sourceField);
        _filterPopupFields.Children.Remove(_destinationField);
        (_rangeFields.Parent as System.Windows.Controls.Panel)?.Children.Remove(_rangeFields);
        if (compact)
        {
            _filterPopupFields.Children.Add(_sourceField);
            _filterPopupFields.Children.Add(_destinationField);
            _compactRangeFields.Children.Add(_rangeFields);
        }
        else
        {
            Put(_transferFilters, _sourceField, 1);
            Put(_transferFilters, _destinationField, 2);
            ((System.Windows.Controls.StackPanel)_rangeField).Children.Add(_rangeFields);
        }
        // In compact mode the search takes the whole filter row: the warehouse and range columns
        // shrink to zero width, because their fields now live in the popups.
        _transferFilters.ColumnDefinitions[0].Width = new System.Windows.GridLength(compact ? 1 : 2.5, System.Windows.GridUnitType.Star);
        _transferFilters.ColumnDefinitions[1].Width =
            _transferFilters.ColumnDefinitions[2].Width = new System.Windows.GridLength(compact ? 0 : 2, System.Windows.GridUnitType.Star);
        _transferFilters.ColumnDefinitions[3].Width = compact ? new System.Windows.GridLength(0) : new System.Windows.GridLength(2.7, System.Windows.GridUnitType.Star);
    }
    _transferRoot.Margin = compact ? new System.Windows.Thickness(4) : new System.Windows.Thickness(20, 20, 20, 12);
    _filterCard.Padding = new System.Windows.Thickness(compact ? 8 : 16);
    _filterCard.Margin = new System.Windows.Thickness(0, 0, 0, compact ? 10 : 14);
    _modernChips.Visibility = _rangeField.Visibility = compact ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    _filterButton.Visibility = _rangeButton.Visibility = compact ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    ((System.Windows.Controls.StackPanel)_transferFilters.Children.OfType<System.Windows.FrameworkElement>().First(x => x.Name == "TransferSearchField")).Children[0].Visibility = compact ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    _search.MinHeight = compact ? 34 : 44;
    _networkTransfer.Visibility = _warehouse.Visibility = _refreshTransfer.Visibility = _exportTransfer.Visibility = compact ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    _toolbarMore.Visibility = compact ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    _transferHeading.Visibility = compact && _showingDocument ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    _transferHeading.Margin = new System.Windows.Thickness(0, 0, 0, compact ? 6 : 18);
    _transferSubtitle.Visibility = compact ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    foreach (var button in new[] { _new, _toolbarMore })
    {
        button.MinHeight = compact ? 36 : 44;
        button.Padding = compact ? new System.Windows.Thickness(10, 5, 10, 5) : new System.Windows.Thickness(14, 9, 14, 9);
    }
    _filterButton.MinHeight = _rangeButton.MinHeight = compact ? 34 : 44;
    _filterButton.Padding = _rangeButton.Padding = new System.Windows.Thickness(9, 5, 9, 5);
    _filterCard.Visibility = compact && _showingDocument ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    _showDocument.Visibility = compact ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    _backToRegister.Visibility = compact ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    _registerHeading.Margin = compact ? new System.Windows.Thickness(10, 6, 10, 8) : new System.Windows.Thickness(16, 17, 16, 12);
    _showDocument.MinHeight = compact ? 34 : 44;
    _metadataScroll.MaxHeight = compact ? 90 : double.PositiveInfinity;
    _receive.MinWidth = _dispatch.MinWidth = compact ? 150 : 220;
    _receive.MinHeight = _dispatch.MinHeight = compact ? 40 : 50;
    _documentHint.Visibility = compact ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    foreach (var tab in _documentTabs.Items.OfType<System.Windows.Controls.TabItem>())
    {
        tab.MinHeight = compact ? 44 : 58;
    }
    // In compact mode only one card is visible at a time: the register, or the document once
    // "Деталі →" is pressed. Both cards then span all three columns, since only one of them shows.
    _registerCard.Visibility = compact && _showingDocument ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    _documentCard.Visibility = compact && !_showingDocument ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    if (compact)
    {
        System.Windows.Controls.Grid.SetColumn(_registerCard, 0);
        System.Windows.Controls.Grid.SetColumn(_documentCard, 0);
        System.Windows.Controls.Grid.SetColumnSpan(_registerCard, 3);
        System.Windows.Controls.Grid.SetColumnSpan(_documentCard, 3);
    }
    else
    {
        System.Windows.Controls.Grid.SetColumnSpan(_registerCard, 1);
        System.Windows.Controls.Grid.SetColumnSpan(_documentCard, 1);
        System.Windows.Controls.Grid.SetColumn(_documentCard, 2);
    }
}
}
