/*
 * A WPF window, built entirely in code, edits a draft stock transfer between two warehouses.
 * Picking the source warehouse loads its products and stock. Search text and category narrow the
 * product grid, and Add or a double-click puts quantities into the draft lines. Batch picking can
 * replace a line's quantity with explicit batch allocations. Save builds a copy of the draft from
 * the controls and passes it to the repository with a per-window operation Guid, then closes with
 * DialogResult true and SavedId set.
 */
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace OutPOSt.Views
{
    public sealed class StockTransferEditWindow : Window
    {
        private readonly User _user;
        private readonly StockTransfer _draft;
        private readonly StockTransferRepository _repo = new();
        /// <summary>
        /// Generated once per window, so every Save attempt from this window, including retries
        /// after an error, passes the same value to SaveDraft.
        /// </summary>
        private readonly Guid _operation = Guid.NewGuid();
        private readonly ComboBox _source = TransferUi.Choice("Склад-відправник"), _destination = TransferUi.Choice("Склад-одержувач"), _category = TransferUi.Choice("Категорія товару");
        private readonly TextBox _search = ReplenishmentUi.Input(""), _quantity = ReplenishmentUi.Input("1"), _comment = ReplenishmentUi.Input("");
        private readonly ObservableCollection<StockTransferItem> _rows = new();
        private List<Product> _products = [];
        /// <summary>
        /// Warehouse the rows' batch allocations belong to. It starts as the draft's source, so
        /// loading that same warehouse keeps them; 0 means none.
        /// </summary>
        private long _batchWarehouse;
        public long SavedId { get; private set; }
        public DataGrid ProductsGrid { get; } = ReplenishmentUi.Table("TransferProductPicker", "Код", "InternalCode", "65", "Товар", "Name", "*", "Категорія", "CategoryName", "150", "Од.", "UnitName", "50", "На складі", "StockQuantity|N3", "100");
        public DataGrid ItemsGrid { get; } = ReplenishmentUi.Table("TransferDraftEditor", "Код", "InternalCode", "65", "Товар", "ProductName", "*", "Од.", "UnitName", "50", "На складі", "SourceStock|N3", "95", "Собівартість", "UnitCost|N4", "110");
        public StockTransferEditWindow(User user, StockTransfer? draft = null)
        {
            // The permission check runs before the draft is copied or any UI is built.
            _user = user; PermissionService.Demand(user, "inventory.count", "редагувати переміщення");
            if (draft is not null && draft.Status != "Draft") throw new InvalidOperationException("Редагувати можна тільки чернетку.");
            // Edits go to TransferUi.Copy of the draft rather than the caller's instance; the
            // title still uses the passed draft's number.
            _draft = draft is null ? new() : TransferUi.Copy(draft); _batchWarehouse = _draft.SourceWarehouseId;
            Title = draft is null ? "Нове переміщення" : "Редагування " + draft.Number;
            Width = 1000; Height = 710; MinWidth = 560; MinHeight = 430; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Grid root = new() { Margin = new(10) };
            // Six rows: warehouses, search/category, product grid (star), add bar, draft lines
            // grid (star), comment and buttons.
            foreach (var row in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                root.RowDefinitions.Add(new() { Height = row });
            var warehouses = _repo.GetWarehouses(); _source.ItemsSource = _destination.ItemsSource = warehouses;
            var stores = new Grid { Margin = new(0, 0, 0, 4) }; stores.ColumnDefinitions.Add(new()); stores.ColumnDefinitions.Add(new()); _source.Margin = new(0, 0, 6, 0);
            stores.Children.Add(TransferUi.Label("Звідки:", _source)); var destination = TransferUi.Label("Куди:", _destination); Grid.SetColumn(destination, 1); stores.Children.Add(destination);
            root.Children.Add(stores);
            var select = new Grid { Margin = new(0, 0, 0, 4) }; select.ColumnDefinitions.Add(new()); select.ColumnDefinitions.Add(new() { Width = new(200) });
            _search.ToolTip = "Назва, код, SKU або штрихкод — без залежності від регістру"; _search.Margin = new(0, 0, 6, 0); select.Children.Add(TransferUi.Label("Пошук:", _search));
            Grid.SetColumn(_category, 1); select.Children.Add(_category); Grid.SetRow(select, 1); root.Children.Add(select);
            Grid.SetRow(ProductsGrid, 2); root.Children.Add(ProductsGrid);
            var add = new WrapPanel { Margin = new(0, 4, 0, 4) }; _quantity.Width = 85;
            add.Children.Add(TransferUi.Label("К-сть:", _quantity));
            add.Children.Add(ReplenishmentUi.Button("Додати", Add));
            // Selected rows are snapshotted with ToArray because removing from _rows changes
            // SelectedItems while it is being enumerated.
            add.Children.Add(ReplenishmentUi.Button("Прибрати", () => { foreach (var selected in ItemsGrid.SelectedItems.Cast<StockTransferItem>().ToArray()) _rows.Remove(selected); }));
            var hint = ModernWorkspaceUi.Text("Чернетка не резервує товар. Двічі клацніть товар, щоб додати.", 11);
            hint.VerticalAlignment = VerticalAlignment.Center; add.Children.Add(hint); Grid.SetRow(add, 3); root.Children.Add(add);
            add.Children.Add(ReplenishmentUi.Button("Обрати партії", PickBatches));
            ItemsGrid.Columns.Add(new DataGridTextColumn { Header = "Партії / терміни", Width = new(220), Binding = new Binding("BatchSummary") });
            // SentQuantity is the only editable column; Extended selection lets Remove take
            // several lines at once.
            TransferUi.Editable(ItemsGrid, "До відправлення", "SentQuantity", 125); ItemsGrid.ItemsSource = _rows; ItemsGrid.SelectionMode = DataGridSelectionMode.Extended;
            Grid.SetRow(ItemsGrid, 4); root.Children.Add(ItemsGrid);
            var bottom = new StackPanel(); ReplenishmentUi.Field(bottom, "Коментар", _comment);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(ReplenishmentUi.Button("Скасувати", () => DialogResult = false));
            actions.Children.Add(ReplenishmentUi.Button("Зберегти чернетку", Save, true));
            bottom.Children.Add(actions); Grid.SetRow(bottom, 5); root.Children.Add(bottom); Content = root;
            foreach (var item in _draft.Items) _rows.Add(item);
            UiLocalizationBehavior.SetDataText(_comment, _draft.Comment ?? "");
            // These handlers must be attached before the source is selected below, otherwise the
            // initial selection would not load any products.
            _source.SelectionChanged += (_, _) => LoadProducts(); _search.TextChanged += (_, _) => Filter(); _category.SelectionChanged += (_, _) => Filter();
            ProductsGrid.MouseDoubleClick += (_, e) => { if (ItemsControl.ContainerFromElement(ProductsGrid, e.OriginalSource as DependencyObject) is DataGridRow) Add(); };
            // Setting the source fires LoadProducts. For an existing draft, _batchWarehouse
            // already equals this warehouse, so its batch allocations survive; for a new draft it
            // is 0 and nothing is cleared.
            _source.SelectedValue = _draft.SourceWarehouseId > 0 ? _draft.SourceWarehouseId : warehouses.FirstOrDefault()?.Id;
            // The destination defaults to the first warehouse that differs from the chosen source;
            // with a single warehouse it stays null.
            _destination.SelectedValue = _draft.DestinationWarehouseId > 0 ? _draft.DestinationWarehouseId : warehouses.FirstOrDefault(x => x.Id != (long?)_source.SelectedValue)?.Id;
            ReplenishmentUi.FitDialog(this);
        }
        private void LoadProducts()
        {
            try
            {
                // Example: a draft with batches chosen from warehouse 3, switched to warehouse 5:
                // 5 != 3, so every row's Batches is emptied and _batchWarehouse becomes 5.
                // Clearing the selection stores 0.
                var selected = _source.SelectedValue as long?; if (_batchWarehouse > 0 && selected != _batchWarehouse) foreach (var row in _rows) row.Batches.Clear(); _batchWarehouse = selected ?? 0;
                // The full product list of the source is loaded (empty search, no limit); with no
                // source it is empty.
                _products = selected is null ? [] : _repo.SearchSourceProducts(selected.Value, "", int.MaxValue);
                // The first choice is the sentinel -1 for all categories, followed by one entry
                // per CategoryId, with null grouped as 0 and named after the first product's
                // CategoryName.
                _category.ItemsSource = new[] { new BatchChoice { Id = -1, Name = "Усі категорії" } }.Concat(_products.GroupBy(x => x.CategoryId ?? 0).Select(g => new BatchChoice { Id = g.Key, Name = g.First().CategoryName })).ToList();
                // Resetting to index 0 fires Filter through SelectionChanged. Each existing line's
                // SourceStock is refreshed from the new warehouse and becomes 0 when the product
                // is not stocked there.
                _category.SelectedIndex = 0; foreach (var item in _rows) { var p = _products.FirstOrDefault(v => v.Id == item.ProductId); item.SourceStock = p?.StockQuantity ?? 0; }
                ItemsGrid.Items.Refresh(); Filter();
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
        private void Filter()
        {
            // Category -1 disables that filter. Non-blank search text queries the repository again
            // against the current source, using 0 when none is selected, and only the returned ids
            // are kept, intersected with the loaded _products.
            long cat = (_category.SelectedItem as BatchChoice)?.Id ?? -1; var ids = string.IsNullOrWhiteSpace(_search.Text) ? null : new HashSet<long>(_repo.SearchSourceProducts((_source.SelectedValue as long?) ?? 0, _search.Text, int.MaxValue).Select(x => x.Id));
            // Products with a null CategoryId match category 0. The first row is selected so Add
            // has a target.
            ProductsGrid.ItemsSource = _products.Where(x => (cat < 0 || (x.CategoryId ?? 0) == cat) && (ids is null || ids.Contains(x.Id))).ToList(); ProductsGrid.SelectedIndex = 0;
        }
        private void Add()
        {
            try
            {
                // Pending cell edits are committed first, so the SentQuantity values checked below
                // are current.
                TransferUi.Commit(ItemsGrid); if (ProductsGrid.SelectedItem is not Product p) throw new InvalidOperationException("Оберіть товар.");
                // The quantity must be positive with at most three decimals: 2.5 passes, while
                // 1.2341 rounds to 1.234, differs, and is rejected.
                decimal by = ReplenishmentUi.Number(_quantity.Text, "Кількість"); if (by <= 0 || decimal.Round(by, 3) != by) throw new InvalidOperationException("Додайте додатну кількість, до трьох знаків після коми.");
                // An existing line for the product is topped up instead of being duplicated. The
                // combined total is checked against the source stock: with stock 10 and 7 already
                // on the line, adding 4 gives 11 and is rejected. New lines take PurchasePrice as
                // their UnitCost.
                var line = _rows.FirstOrDefault(x => x.ProductId == p.Id); if ((line?.SentQuantity ?? 0) + by > p.StockQuantity) throw new InvalidOperationException("Недостатній залишок вибраного складу."); if (line is not null) line.SentQuantity += by; else _rows.Add(new() { ProductId=p.Id, InternalCode=p.InternalCode, Sku=p.Sku, ProductName=p.Name, CategoryId=p.CategoryId, CategoryName=p.CategoryName, UnitName=p.UnitName, SourceStock=p.StockQuantity, SentQuantity=by, UnitCost=p.PurchasePrice }); ItemsGrid.Items.Refresh();
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
        /// <summary>
        /// Overlays the current control values on a fresh copy of the draft. A missing warehouse
        /// becomes 0, and Items is a new list holding the same line objects shown in the grid.
        /// </summary>
        public StockTransfer CreateRequest()
        {
            TransferUi.Commit(ItemsGrid);
            StockTransfer request = TransferUi.Copy(_draft);
            request.SourceWarehouseId = _source.SelectedValue as long? ?? 0;
            request.DestinationWarehouseId = _destination.SelectedValue as long? ?? 0;
            request.Comment = _comment.Text;
            request.Items = _rows.ToList();
            return request;
        }
        /// <summary>
        /// SavedId is set and the window closed only after SaveDraft returns. On any exception the
        /// error is shown and the window stays open.
        /// </summary>
        private void Save()
        { try { SavedId = _repo.SaveDraft(CreateRequest(), _user.Id, _operation); DialogResult = true; } catch (Exception ex) { ReplenishmentUi.Error(this, ex); } }
        private void PickBatches()
        {
            try
            {
                TransferUi.Commit(ItemsGrid);
                StockTransferItem item = ItemsGrid.SelectedItem as StockTransferItem ?? throw new InvalidOperationException("Оберіть рядок доданого товару.");
                // Finds the batch group for this product in the selected source warehouse;
                // SingleOrDefault throws if more than one group matches.
                BatchGroup? group = new BatchExpiryRepository().Load(_user).Groups.SingleOrDefault(x => x.ProductId == item.ProductId && x.WarehouseId == (_source.SelectedValue as long?));
                // Allocation is allowed only when the group is reconciled and its registered
                // quantity equals its stock.
                if (group is null || !group.IsReconciled || group.Registered != group.Stock)
                    throw new InvalidOperationException("Спочатку звірте всі партії товару та розподіліть весь його складський залишок.");
                // Lists active batches with a positive quantity, earliest expiry first, with
                // undated batches last and ties broken by Id. ReceiveNow is prefilled from the
                // line's current allocation for each batch.
                List<TransferBatchReceiveLine> lines = group.Active.Where(x => x.Quantity > 0).OrderBy(x => x.ExpiryDate ?? DateTime.MaxValue).ThenBy(x => x.Id).Select(b => new TransferBatchReceiveLine
                {
                    AllocationId = b.Id, BatchNumber = b.BatchNumber, ExpiryDisplay = b.ExpiryDisplay,
                    SourceDisplay = b.SourceDisplay, UnitCost = b.UnitCost, Sent = b.Quantity,
                    ReceiveNow = item.Batches.FirstOrDefault(x => x.SourceBatchId == b.Id)?.Quantity ?? 0
                }).ToList();
                // If the dialog is cancelled, the method returns and the line's existing
                // allocations are left untouched.
                if (new StockTransferBatchWindow("Партії · " + item.ProductName,
                    "Оберіть кількість явно. Чернетка не резервує товар. Переміщення простроченої або невідомої партії не дозволяє її продаж за FEFO.", lines)
                    { Owner = this }.ShowDialog() != true) return;
                // A zero total is rejected, so the previous allocations are kept.
                if (lines.Sum(x => x.ReceiveNow) <= 0) throw new InvalidOperationException("Оберіть хоча б одну партію.");
                // Only batches given a positive amount are kept, each stamped with the group's
                // Revision.
                item.Batches = lines.Where(x => x.ReceiveNow > 0).Select(x =>
                {
                    BatchEntry b = group.Entries.Single(v => v.Id == x.AllocationId);
                    return new TransferBatchAllocation { SourceBatchId = b.Id, GroupRevision = group.Revision, Quantity = x.ReceiveNow, BatchNumber = b.BatchNumber, ExpiryDate = b.ExpiryDate, UnitCost = b.UnitCost };
                }).ToList();
                // The line quantity becomes the allocation total, for example 2 + 3.5 gives 5.5.
                item.SentQuantity = item.Batches.Sum(x => x.Quantity);
                ItemsGrid.Items.Refresh();
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
    }
}
