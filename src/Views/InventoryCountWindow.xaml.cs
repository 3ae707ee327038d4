/*
 * Loads one inventory count document by id and shows its items in a filtered grid. A user with
 * count permission records actual quantities by scanning a code, by picking a product, or by
 * editing the actual-quantity cell, and each change is written through the inventory repository
 * straight away. The whole draft, meaning the comment and all items, is saved again on
 * Save-and-close, before posting, and when a draft window closes. Posting and cancelling a posted
 * count go to the repository and end the dialog through CompleteDialog, while reopening a
 * cancelled count reloads the same window. The loaded document's status decides which controls are
 * read-only, enabled or visible.
 */
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace OutPOSt.Views
{
    /// <summary>
    /// Робоча сторінка інвентаризації: сканування, табличне введення, фільтри,
    /// Зберегти, Провести, скасування проведення та історія.
    /// </summary>
    public partial class InventoryCountWindow : Window
    {
        private readonly InventoryRepository _repository = new InventoryRepository();
        private readonly ProductRepository _productRepository = new ProductRepository();
        private readonly User _currentUser;
        private readonly long _inventoryId;
        /// <summary>
        /// Null until LoadInventory succeeds; handlers check it before touching status or saving.
        /// </summary>
        private InventoryDocument _inventory;
        /// <summary>
        /// Replaced with a fresh collection on every LoadInventory, so the grid, the view and the
        /// stats always refer to the latest load.
        /// </summary>
        private ObservableCollection<InventoryItem> _items = new ObservableCollection<InventoryItem>();
        /// <summary>
        /// Default view of _items; it stays null before the first load, and ApplyFilters and
        /// UpdateStats rely on that to skip work.
        /// </summary>
        private ICollectionView _view;
        /// <summary>
        /// Written by ApplyFilters from the filter controls and read by FilterItem for each row
        /// during view refreshes.
        /// </summary>
        private readonly InventoryFilter _filters = new InventoryFilter();
        /// <summary>
        /// Set after a successful post or cancellation so Window_OnClosing does not try to save the
        /// document as a draft again.
        /// </summary>
        private bool _closingAfterPost;
        /// <summary>
        /// Read once in the constructor; a permission change while the window is open has no effect
        /// until it is reopened.
        /// </summary>
        private readonly bool _canCount;
        /// <summary>
        /// Re-entry guard for posting; it is cleared only when posting fails, because success
        /// closes the window.
        /// </summary>
        private bool _postingInventory;
        private bool _dialogCompletionStarted;
        /// <summary>
        /// True when the comment starts with the audit marker; it adds an extra confirmation, a
        /// backup before posting, and a read-only comment box.
        /// </summary>
        private bool _isNegativeStockAuditDraft;
        /// <summary>
        /// Backup made just before posting an audit draft; its file path is added to the success
        /// message.
        /// </summary>
        private BackupInfo _negativeStockBackup;
        private readonly bool _modernInterface;

        /// <summary>
        /// Data loading waits for Loaded, so a missing document or a load failure can call Close on
        /// a window that is already shown. ApplyInterfaceMode subscribes its own Loaded handler
        /// first, so the layout update runs before LoadInventory.
        /// </summary>
        public InventoryCountWindow(User currentUser, long inventoryId)
        {
            _currentUser = currentUser; _inventoryId = inventoryId;
            InitializeComponent();
            _modernInterface = Infrastructure.AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            _canCount = Security.PermissionService.Has(_currentUser, "inventory.count");
            // Initial states only; LoadInventory narrows them again once the status is known.
            AddScanButton.IsEnabled = _canCount; SearchProductButton.IsEnabled = _canCount;
            SaveCloseButton.IsEnabled = true; PostButton.IsEnabled = _canCount;
            if (!_canCount) ItemsGrid.IsReadOnly = true;
            Loaded += delegate { LoadInventory(); };
        }

        /// <summary>
        /// In classic mode nothing is restyled. In modern mode resources are looked up by key;
        /// FindResource throws if a key is missing, and an "as" cast yields null for a resource of
        /// another type.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            var pageBrush = FindResource("BgBrush") as Brush;
            Background = pageBrush;
            InventoryCountPage.Background = pageBrush;
            InventoryCountPage.Margin = (Thickness)FindResource("ModernPageMargin");
            TitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            StatusBadge.BorderBrush = FindResource("BorderBrush") as Brush;
            StatusBadge.BorderThickness = new Thickness(1);
            StatusBadge.CornerRadius = new CornerRadius(6);
            StatusBadge.Padding = new Thickness(10, 5, 10, 5);
            InventoryScanCard.Background = FindResource("PanelBrush") as Brush;
            InventoryScanCard.BorderBrush = FindResource("BorderBrush") as Brush;
            InventoryScanCard.BorderThickness = new Thickness(1); InventoryScanCard.CornerRadius = new CornerRadius(8);
            InventoryScanCard.Padding = new Thickness(12);
            AddScanButton.Style = FindResource("ModernButtonStyle") as Style;
            SearchProductButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SaveCloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            PostButton.Style = FindResource("ModernButtonStyle") as Style;
            InventoryItemsCard.Background = FindResource("PanelBrush") as Brush;
            InventoryItemsCard.BorderBrush = FindResource("BorderBrush") as Brush;
            InventoryItemsCard.BorderThickness = new Thickness(1); InventoryItemsCard.CornerRadius = new CornerRadius(8);
            InventoryItemsCard.Padding = new Thickness(0);
            ItemsGrid.Style = FindResource("ModernDataGridStyle") as Style;
            ItemsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            ItemsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            ItemsGrid.RowStyle = FindResource("ModernInventoryItemRowStyle") as Style;
            ItemsGrid.BorderThickness = new Thickness(0);
            DifferenceSummaryCard.Background = FindResource("PanelBrush") as Brush;
            DifferenceSummaryCard.BorderBrush = FindResource("BorderBrush") as Brush;
            DifferenceSummaryCard.BorderThickness = new Thickness(1); DifferenceSummaryCard.CornerRadius = new CornerRadius(8);
            DifferenceSummaryCard.Padding = new Thickness(12, 8, 12, 8);
            DifferenceText.Foreground = FindResource("ErrorBrush") as Brush;
            // Re-run on every resize so the header and action rows follow the window width.
            SizeChanged += delegate { UpdateModernLayout(); };
            Loaded += delegate { UpdateModernLayout(); };
        }

        /// <summary>
        /// Below 1000 px the status badge, scan actions and footer actions drop to a second grid
        /// row and align left. At width 1200 they share row 0 with their neighbours. Before the
        /// first layout ActualWidth is 0, which counts as wide.
        /// </summary>
        private void UpdateModernLayout()
        {
            if (!_modernInterface || InventoryCountHeaderGrid == null || InventoryScanGrid == null) return;
            bool narrow = ActualWidth > 0 && ActualWidth < 1000;
            if (narrow) {
                Grid.SetRow(StatusBadge, 1); Grid.SetColumn(StatusBadge, 0); Grid.SetColumnSpan(StatusBadge, 2);
                StatusBadge.HorizontalAlignment = HorizontalAlignment.Left; StatusBadge.Margin = new Thickness(0, 7, 0, 0);
                Grid.SetRow(InventoryScanActions, 1); Grid.SetColumn(InventoryScanActions, 1); Grid.SetColumnSpan(InventoryScanActions, 3);
                InventoryScanActions.HorizontalAlignment = HorizontalAlignment.Left; InventoryScanActions.Margin = new Thickness(0, 8, 0, 0);
                Grid.SetRow(InventoryCountFooterActions, 1); Grid.SetColumn(InventoryCountFooterActions, 0); Grid.SetColumnSpan(InventoryCountFooterActions, 2);
                InventoryCountFooterActions.HorizontalAlignment = HorizontalAlignment.Left; InventoryCountFooterActions.Margin = new Thickness(0, 8, 0, 0);
                return;
            }
            Grid.SetRow(StatusBadge, 0); Grid.SetColumn(StatusBadge, 1); Grid.SetColumnSpan(StatusBadge, 1);
            StatusBadge.HorizontalAlignment = HorizontalAlignment.Right; StatusBadge.Margin = new Thickness(0);
            Grid.SetRow(InventoryScanActions, 0); Grid.SetColumn(InventoryScanActions, 2); Grid.SetColumnSpan(InventoryScanActions, 2);
            InventoryScanActions.HorizontalAlignment = HorizontalAlignment.Left; InventoryScanActions.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetRow(InventoryCountFooterActions, 0); Grid.SetColumn(InventoryCountFooterActions, 1); Grid.SetColumnSpan(InventoryCountFooterActions, 1);
            InventoryCountFooterActions.HorizontalAlignment = HorizontalAlignment.Right; InventoryCountFooterActions.Margin = new Thickness(0);
        }

        /// <summary>
        /// Runs on Loaded and again after a cancelled count is reopened, rebuilding the collection,
        /// view, labels, control states and filter lists each time.
        /// </summary>
        private void LoadInventory()
        {
            try
            {
                _inventory = _repository.GetInventory(_inventoryId, null);
                // A document that no longer exists closes the window without a message.
                if (_inventory == null) { Close(); return; }
                _items = new ObservableCollection<InventoryItem>(_inventory.Items);
                ItemsGrid.DataContext = _items; _view = CollectionViewSource.GetDefaultView(_items); _view.Filter = FilterItem;
                var list = _view as ListCollectionView;
                // Live filtering re-tests a row against the filter when its counted flag,
                // difference flag or expected quantity changes. A scanned or edited row can then
                // enter or leave the visible set without a full Refresh.
                if (list != null && list.CanChangeLiveFiltering) {
                    foreach (var p in new[] { "IsCounted", "HasDifference", "ExpectedAtCount" }) list.LiveFilteringProperties.Add(p);
                    list.IsLiveFiltering = true;
                }
                // Subscribed on the new view, so rows added by scanning or hidden by live
                // filtering update the counters.
                _view.CollectionChanged += delegate { UpdateStats(); };
                TitleText.Text = "Інвентаризація " + _inventory.Number;
                UiLocalizationBehavior.SetDataText(MetaText, _inventory.WarehouseName + LocalizationService.T(" · Початковий стан ")
                    + _inventory.SnapshotAt.ToString("dd.MM.yyyy HH:mm") + " · " + _inventory.CreatedByName);
                UiLocalizationBehavior.SetDataText(CommentBox, _inventory.Comment ?? string.Empty);
                // Ordinal prefix check: the comment must begin exactly with the marker; text that
                // only contains it elsewhere gives an ordinary draft.
                _isNegativeStockAuditDraft = (_inventory.Comment ?? string.Empty).StartsWith("[АУДИТ ВІД’ЄМНИХ ЗАЛИШКІВ]", StringComparison.Ordinal);
                // Any status other than Draft, compared case-insensitively, counts as posted here,
                // so a Cancelled document is also read-only.
                bool posted = !string.Equals(_inventory.Status, "Draft", StringComparison.OrdinalIgnoreCase);
                StatusText.Text = _inventory.StatusDisplay;
                StatusBadge.Background = FindResource(posted ? "SuccessBrush" : "WarningBrush") as Brush;
                StatusText.Foreground = FindResource(posted ? "SuccessTextBrush" : "WarningTextBrush") as Brush;
                // Cancelled is compared case-sensitively and overrides the success colours set
                // just above.
                if (_inventory.Status == "Cancelled") { StatusBadge.Background = FindResource("ErrorBrush") as Brush; StatusText.Foreground = Brushes.White; }
                ItemsGrid.IsReadOnly = posted || !_canCount;
                ScanBox.IsEnabled = !posted && _canCount; AddScanButton.IsEnabled = !posted && _canCount; SearchProductButton.IsEnabled = !posted && _canCount;
                SaveCloseButton.IsEnabled = true; PostButton.IsEnabled = !posted && _canCount;
                // In an audit draft the comment cannot be edited, so the marker prefix checked
                // above survives every save and reload.
                CommentBox.IsReadOnly = posted || !_canCount || _isNegativeStockAuditDraft;
                PostButton.Visibility = posted || !_canCount ? Visibility.Collapsed : Visibility.Visible;
                // Cancelling is offered only for status Posted and only to users with the
                // inventory.cancel permission.
                CancelPostedButton.Visibility = _inventory.Status == "Posted" && Security.PermissionService.Has(_currentUser, "inventory.cancel") ? Visibility.Visible : Visibility.Collapsed;
                ReopenButton.Visibility = _inventory.Status == "Cancelled" && _canCount ? Visibility.Visible : Visibility.Collapsed;
                // Any earlier cancellation in the posting history turns this into a correction.
                // The recount check then defaults to off so edits keep their earlier count times;
                // a first count defaults to on.
                bool wasCancelledBefore = _repository.GetPostingHistory(_inventoryId).Any(x => x.CancelledAt.HasValue);
                RecountNowCheck.Visibility = posted ? Visibility.Collapsed : Visibility.Visible;
                RecountNowCheck.IsEnabled = _canCount; RecountNowCheck.IsChecked = !wasCancelledBefore;
                if (wasCancelledBefore && !posted)
                    HintText.Text = "Виправлення зберігає попередній час підрахунку. Якщо перерахували товар зараз — увімкніть позначку вище. Сканування завжди рахує зараз.";
                SaveCloseButton.Content = posted || !_canCount ? "Закрити" : "Зберегти і закрити";
                // Set after the correction hint, so for an audit draft this message replaces it.
                if (_isNegativeStockAuditDraft && !posted)
                {
                    HintText.Text = "Контроль від’ємних залишків: нуль не підставлено. Фізично перерахуйте кожен товар і внесіть фактичну кількість; непораховане залиште порожнім.";
                    HintText.Foreground = FindResource("ErrorBrush") as Brush;
                }
                // Фільтри.
                var analytics = new AnalyticsRepository();
                // The first entry of the category choices is relabelled as the all-categories
                // option; ApplyFilters later reads SelectedValue as a nullable long.
                var categories = analytics.Choices("Category");
                categories[0].Name = "Усі категорії";
                InventoryCategoryFilter.ItemsSource = categories; InventoryCategoryFilter.SelectedIndex = 0;
                var suppliers = new SupplierRepository().GetAll(false);
                // Two extra supplier entries are inserted at index 0 in this order, so -1 ("all")
                // ends up first and selected, followed by 0 ("no posted receipts").
                suppliers.Insert(0, new Supplier { Id = 0, Name = "Без проведених надходжень" });
                suppliers.Insert(0, new Supplier { Id = -1, Name = "Усі постачальники" });
                InventorySupplierFilter.ItemsSource = suppliers; InventorySupplierFilter.SelectedIndex = 0;
                UpdateStats();
                // Focus goes to the scan box when counting is possible, otherwise to the search
                // box.
                if (!posted && _canCount) ScanBox.Focus(); else FilterBox.Focus();
            }
            catch (Exception ex) { MessageBox.Show(this, "Не вдалося відкрити інвентаризацію.\n\n" + ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error); Close(); }
        }

        /// <summary>
        /// Objects that are not inventory items are hidden; all other rows go to the shared filter
        /// state.
        /// </summary>
        private bool FilterItem(object obj)
        { var item = obj as InventoryItem; return item != null && _filters.Matches(item); }

        /// <summary>
        /// Returns the Tag of the selected ComboBoxItem, or null when nothing is selected or the
        /// selection is not a ComboBoxItem.
        /// </summary>
        private static string FilterTag(ComboBox box)
        { return (box != null && box.SelectedItem is ComboBoxItem selected) ? selected.Tag as string : null; }

        private void FilterBox_OnTextChanged(object sender, TextChangedEventArgs e) { ApplyFilters(); }
        private void InventoryFilter_OnChanged(object sender, RoutedEventArgs e) { ApplyFilters(); }

        /// <summary>
        /// The null checks cover change events that fire while the XAML is still loading and before
        /// the first load has created the view.
        /// </summary>
        private void ApplyFilters()
        {
            if (_view == null || InventoryTaxFilter == null || InventoryStateFilter == null) return;
            // Редагування не губиться при приховуванні рядка.
            if (!ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true)) return;
            _filters.Search = FilterBox.Text; _filters.SearchMode = FilterTag(InventorySearchMode) ?? "Name";
            _filters.CategoryId = InventoryCategoryFilter.SelectedValue as long?;
            var supplierId = InventorySupplierFilter.SelectedValue as long?;
            // Only ids of 0 or more are kept. -1 ("all") becomes null, as does no selection,
            // because a lifted comparison with null is false. 0 stays and selects products without
            // posted receipts.
            _filters.SupplierId = supplierId >= 0 ? supplierId : null;
            // A missing or non-numeric tag clears the tax filter; for example a tag of "2" filters
            // by tax number 2.
            if (int.TryParse(FilterTag(InventoryTaxFilter), out int tax)) _filters.TaxNumber = tax; else _filters.TaxNumber = null;
            // Refresh re-runs FilterItem for every row, then the shown count is updated.
            _filters.State = FilterTag(InventoryStateFilter) ?? "All"; _view.Refresh(); UpdateStats();
        }

        /// <summary>
        /// Every control goes back to its first entry, and the final ApplyFilters call applies the
        /// cleared state once all of them are reset.
        /// </summary>
        private void ResetInventoryFilters_OnClick(object sender, RoutedEventArgs e)
        {
            FilterBox.Clear(); InventorySearchMode.SelectedIndex = 0; InventoryCategoryFilter.SelectedIndex = 0;
            InventorySupplierFilter.SelectedIndex = 0; InventoryTaxFilter.SelectedIndex = 0; InventoryStateFilter.SelectedIndex = 0; ApplyFilters();
        }

        /// <summary>
        /// F7 is ignored when the search button is disabled, which is the case in posted documents
        /// and for users without count permission.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        { if (e.Key == Key.F7 && SearchProductButton.IsEnabled) { OpenProductSearch(); e.Handled = true; } }

        private void ScanBox_OnKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) { CountByScan(); e.Handled = true; } }
        private void AddScanButton_OnClick(object sender, RoutedEventArgs e) { CountByScan(); }
        private void SearchProductButton_OnClick(object sender, RoutedEventArgs e) { OpenProductSearch(); }

        /// <summary>
        /// Empty input is ignored. An unknown code beeps, shows the code in the hint and selects
        /// the text so the next scan overwrites it. A found product is counted, and the box is
        /// cleared and refocused for the next scan.
        /// </summary>
        private void CountByScan()
        {
            string value = (ScanBox.Text ?? string.Empty).Trim(); if (value.Length == 0) return;
            var product = ResolveProduct(value); if (product == null) { SystemSounds.Beep.Play(); HintText.Text = "Товар не знайдено: " + value; ScanBox.SelectAll(); return; }
            CountProduct(product); ScanBox.Clear(); ScanBox.Focus();
        }

        /// <summary>
        /// An exact internal code wins if that product is active and not a service. Otherwise exact
        /// barcode matches are filtered the same way: one match is returned directly, and several
        /// open a picker seeded with the code. A cancelled picker or no match yields null.
        /// </summary>
        private Product ResolveProduct(string value)
        {
            var product = _productRepository.GetByInternalCodeExact(value);
            if (product != null && product.IsActive && !product.IsService) return product;
            var matches = _productRepository.GetProductsByBarcodeExact(value).Where(x => x.IsActive && !x.IsService).ToList();
            if (matches.Count == 1) return matches[0];
            if (matches.Count > 1) { var picker = new ProductPickerWindow(null, value, true, null, false) { Owner = this }; if (picker.ShowDialog() == true) return picker.SelectedProduct; }
            return null;
        }

        /// <summary>
        /// Focus returns to the scan box whether or not a product was chosen.
        /// </summary>
        private void OpenProductSearch()
        { var window = new ProductPickerWindow(null, null, false, null, false) { Owner = this }; if (window.ShowDialog() == true && window.SelectedProduct != null) CountProduct(window.SelectedProduct); ScanBox.Focus(); }

        /// <summary>
        /// Each call adds exactly one unit: null becomes 1, and 3 becomes 4. A product not yet in
        /// the document is first added by the repository and reloaded. If the reload fails, nothing
        /// is counted.
        /// </summary>
        private void CountProduct(Product product)
        {
            var item = _items.FirstOrDefault(x => x.ProductId == product.Id);
            if (item == null) { _repository.EnsureInventoryProduct(_inventoryId, product.Id); item = _repository.GetInventoryItemByProduct(_inventoryId, product.Id); if (item == null) return; _items.Add(item); }
            // Scanning always stamps the current time, whatever the recount check says, and
            // recomputes the expected quantity for that moment.
            DateTime now = DateTime.Now; item.CountedAt = now; item.ExpectedAtCount = _repository.GetExpectedAt(_inventoryId, product.Id, now);
            // The item is saved at once, then selected and scrolled into view so the user sees
            // which row changed.
            item.ActualQuantity = (item.ActualQuantity ?? 0) + 1; _repository.SaveInventoryItem(_inventoryId, item); ItemsGrid.SelectedItem = item; ItemsGrid.ScrollIntoView(item); UpdateStats();
        }

        /// <summary>
        /// Works only on drafts and only for the column whose header text is "Фактично"; a column
        /// with another header is never handled here.
        /// </summary>
        private void ItemsGrid_OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Cancel) return;
            if (_inventory == null || !string.Equals(_inventory.Status, "Draft", StringComparison.OrdinalIgnoreCase)) return;
            var item = e.Row.Item as InventoryItem; if (item == null || !string.Equals(Convert.ToString(e.Column.Header), "Фактично", StringComparison.Ordinal)) return;
            var editor = e.EditingElement as TextBox; if (editor == null) return;
            // Clearing the cell marks the item as uncounted again by removing both quantity and
            // count time, and saves that immediately.
            if (string.IsNullOrWhiteSpace(editor.Text))
            {
                item.ActualQuantity = null; item.CountedAt = null;
                _repository.SaveInventoryItem(_inventoryId, item); Dispatcher.BeginInvoke(new Action(UpdateStats)); return;
            }
            // Non-numeric or negative input cancels the edit, so the cell stays in edit mode and
            // nothing is saved.
            if (!TryDecimal(editor.Text, out decimal quantity) || quantity < 0) { e.Cancel = true; HintText.Text = "Фактична кількість має бути числом 0 або більше."; return; }
            // Позначка «перераховано зараз» ставить поточний час;
            // інакше зберігається попередній час підрахунку.
            DateTime countedAt = RecountNowCheck.IsChecked == true
                ? DateTime.Now
                : (item.CountedAt ?? DateTime.Now);
            // The expected quantity is recalculated for the chosen count time, so the difference
            // is measured against stock at that moment.
            item.ActualQuantity = quantity; item.CountedAt = countedAt; item.ExpectedAtCount = _repository.GetExpectedAt(_inventoryId, item.ProductId, countedAt);
            // Stats run after the current edit has finished committing, so the counters see the
            // final values.
            _repository.SaveInventoryItem(_inventoryId, item); Dispatcher.BeginInvoke(new Action(UpdateStats));
        }

        /// <summary>
        /// Spaces are removed and a comma becomes a dot before an invariant-culture parse. For
        /// example "1 234,5" becomes "1234.5" and parses as 1234.5.
        /// </summary>
        private static bool TryDecimal(string text, out decimal value)
        { return decimal.TryParse((text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value); }

        /// <summary>
        /// Counted and difference totals cover all items whatever the filter, while the shown count
        /// comes from the view. With 40 items, 12 counted and 15 visible, the text reads 12 / 40
        /// followed by 15 shown.
        /// </summary>
        private void UpdateStats()
        {
            int counted = _items.Count(x => x.ActualQuantity.HasValue); int diff = _items.Count(x => x.HasDifference);
            ProgressText.Text = "Пораховано: " + counted + " / " + _items.Count;
            DifferenceText.Text = "Розбіжностей: " + diff;
            if (_view != null) ProgressText.Text += " · показано " + _view.Cast<InventoryItem>().Count();
        }

        /// <summary>
        /// This does nothing without count permission or when the document is not a draft;
        /// repository errors reach the caller. Pending grid edits are committed first so a value
        /// still being typed is included.
        /// </summary>
        private void SaveDraft()
        {
            if (!_canCount) return;
            if (_inventory == null || !string.Equals(_inventory.Status, "Draft", StringComparison.OrdinalIgnoreCase)) return;
            ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true); ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _inventory.Comment = CommentBox.Text; _inventory.Items = _items.ToList(); _repository.SaveInventory(_inventory, _currentUser.Id);
        }

        /// <summary>
        /// A failed save keeps the window open. Close then raises Window_OnClosing, which saves the
        /// draft a second time.
        /// </summary>
        private void SaveCloseButton_OnClick(object sender, RoutedEventArgs e)
        { if (_inventory != null && string.Equals(_inventory.Status, "Draft", StringComparison.OrdinalIgnoreCase)) { try { SaveDraft(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error); return; } } Close(); }

        /// <summary>
        /// Order matters: save first, then run the confirmations, then set the re-entry guard, back
        /// up an audit draft, and post. Declining any confirmation leaves a saved draft.
        /// </summary>
        private void PostButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!Security.PermissionService.Has(_currentUser, "inventory.count")) { MessageBox.Show("Недостатньо прав для проведення інвентаризації."); return; }
            try
            {
                SaveDraft();
                // The visible row count is compared with the total. With 40 items and 15 visible,
                // the warning reports 25 hidden, because posting uses every counted item.
                if ((_view?.Cast<InventoryItem>().Count() ?? _items.Count) < _items.Count)
                {
                    if (MessageBox.Show(this, "Фільтр приховав " + (_items.Count - (_view?.Cast<InventoryItem>().Count() ?? _items.Count)) + " позицій. Проведення врахує ВСІ пораховані товари інвентаризації, а не лише видимі.\n\nПораховано всього: " + _items.Count(x => x.IsCounted) + ". Продовжити?", "Перевірка фільтра", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                }
                // Items without an actual quantity get no correction; the user must confirm
                // posting without them.
                int uncounted = _items.Count(x => !x.ActualQuantity.HasValue);
                if (uncounted > 0 && MessageBox.Show(this, "Не пораховано товарів: " + uncounted + ".\n\nВони залишаться без коригування. Провести інвентаризацію лише за порахованими позиціями?", "OutPOSt", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                if (_isNegativeStockAuditDraft && MessageBox.Show(this, "Це контрольна інвентаризація від’ємних залишків.\n\nПісля проведення для порахованих позицій будуть створені окремі складські коригування. Старі продажі, закупівлі та рухи не переписуються. Перед записом OutPOSt створить перевірену страхову копію.\n\nВи фізично перерахували внесені позиції та перевірили фактичну кількість?", "Проведення контрольної інвентаризації", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                if (_postingInventory) return;
                _postingInventory = true; PostButton.IsEnabled = false;
                // If the backup throws, PostInventory never runs and the catch block re-enables
                // posting.
                if (_isNegativeStockAuditDraft) _negativeStockBackup = new BackupService().CreatePreNegativeStockAuditBackup();
                var result = _repository.PostInventory(_inventoryId, _currentUser.Id);
                MessageBox.Show(this, "Інвентаризацію проведено.\n\nПораховано: " + result.CountedItems + "\nСкориговано позицій: " + result.CorrectedItems + "\nНе пораховано: " + result.UncountedItems + "\nЗагальне коригування кількості: " + result.NetQuantityCorrection.ToString("N3") + (_negativeStockBackup == null ? string.Empty : "\n\nСтрахова копія:\n" + _negativeStockBackup.FilePath), "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Information);
                // The flag is set before completion so the closing handler does not save a
                // document that is no longer a draft.
                _closingAfterPost = true; CompleteDialog(true);
            }
            catch (Exception ex) { _postingInventory = false; PostButton.IsEnabled = _canCount; MessageBox.Show(this, "Не вдалося провести інвентаризацію.\n\n" + ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Setting DialogResult closes a window shown with ShowDialog. A window shown any other way
        /// throws InvalidOperationException, and Close is used instead. The flag makes sure this
        /// happens only once.
        /// </summary>
        private void CompleteDialog(bool result)
        {
            if (_dialogCompletionStarted) return;
            _dialogCompletionStarted = true;
            try { DialogResult = result; }
            catch (InvalidOperationException) { Close(); }
        }

        /// <summary>
        /// Demand throws when permission is missing, and that message is shown by the catch below.
        /// A reason must be entered and confirmed before the repository reverses the last posting
        /// and returns how many adjustments it reversed.
        /// </summary>
        private void CancelPostedButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Security.PermissionService.Demand(_currentUser, "inventory.cancel", "скасовувати проведену інвентаризацію");
                var reasonDialog = new InventoryCancellationWindow { Owner = this };
                if (reasonDialog.ShowDialog() != true) return;
                if (MessageBox.Show(this, "Скасувати проведення " + _inventory.Number + "?\n\nБуде створено зворотні складські рухи останнього проведення. Пізніші продажі та інші рухи залишаться. Підрахунки й історія збережуться. Потім документ можна повернути в чернетку, виправити або продовжити й провести ще раз.\n\nПричина: " + reasonDialog.Reason, "Скасування інвентаризації", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                int reversed = _repository.CancelPostedInventory(_inventoryId, _currentUser, reasonDialog.Reason);
                _closingAfterPost = true; MessageBox.Show(this, "Скасовано проведення. Сторновано складських коригувань: " + reversed + ". Історія документа збережена.", "Готово", MessageBoxButton.OK, MessageBoxImage.Information); CompleteDialog(true);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Скасування не виконано", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// After the repository reopens the document, LoadInventory reloads it in place, so the
        /// same window switches to draft mode with its saved counts.
        /// </summary>
        private void ReopenButton_OnClick(object sender, RoutedEventArgs e)
        {
            try { if (MessageBox.Show(this, "Повернути скасовану інвентаризацію в чернетку?\n\nЗалишки не зміняться. Збережені підрахунки та їхній час залишаться; ви зможете виправити помилки або продовжити підрахунок. Попередні проведення залишаться в історії.", "Продовжити інвентаризацію", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return; _repository.ReopenCancelledInventory(_inventoryId, _currentUser); LoadInventory(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// An empty history shows an information message instead of opening the history window.
        /// </summary>
        private void HistoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var history = _repository.GetPostingHistory(_inventoryId);
                if (history.Count == 0)
                { MessageBox.Show(this, "Історія почне зберігатися під час наступного проведення або скасування. Наявний документ не змінено.", "Історія", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                new InventoryPostingHistoryWindow(history) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// No save runs after a post or cancellation, before a document is loaded, or for
        /// non-drafts. A failed auto-save asks the user, and answering No cancels the close so the
        /// counts stay on screen.
        /// </summary>
        private void Window_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        { if (_closingAfterPost || _inventory == null || !string.Equals(_inventory.Status, "Draft", StringComparison.OrdinalIgnoreCase)) return; try { SaveDraft(); } catch (Exception ex) { if (MessageBox.Show(this, "Не вдалося автоматично зберегти інвентаризацію:\n\n" + ex.Message + "\n\nЗакрити вікно без збереження?", "OutPOSt", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) e.Cancel = true; } }
    }
}
