/*
 * A WPF window where a user with product-edit rights picks products from a filtered grid,
 * describes one batch of changes, previews it and then applies it. The changes cover category,
 * unit, active flag, tax group, name edits, price and minimum rules, and a stock adjustment.
 * Loading asks ProductBulkEditService for candidates in the chosen warehouse and wraps each in a
 * ProductBulkSelectionRow; a default collection view driven by the filter controls decides which
 * rows are shown. Preview turns the controls into a ProductBulkEditRequest, runs the service's
 * Preview off the UI thread and shows a preview dialog. If confirmed, it passes the same request
 * and preview to Apply, then reloads. Product ids passed in from the catalog are preselected on
 * the first load and can restrict the grid through a scope checkbox.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class ProductBulkEditWindow : Window
    {
        /// <summary>
        /// Used for the permission checks in the constructor and handed to the service's Apply as
        /// the acting user.
        /// </summary>
        private readonly User _user;
        private readonly ProductBulkEditService _service = new ProductBulkEditService();
        private readonly ProductRepository _products = new ProductRepository();
        private readonly InventoryRepository _inventory = new InventoryRepository();
        /// <summary>
        /// Ids handed over from the catalog, with non-positive values dropped; used for first-load
        /// preselection, the scope filter, the load call and the count of products not found.
        /// </summary>
        private readonly HashSet<long> _initialProductIds;
        private readonly ProductBulkEditPreset _initialPreset;
        private readonly System.Collections.ObjectModel.ObservableCollection<ProductBulkSelectionRow> _rows
            = new System.Collections.ObjectModel.ObservableCollection<ProductBulkSelectionRow>();
        /// <summary>
        /// Null until the first successful load, so VisibleRows and RefreshFilter both tolerate a
        /// missing view.
        /// </summary>
        private ICollectionView _view;
        private readonly bool _modernInterface;
        /// <summary>
        /// Re-entrancy guard: a load requested while another is running returns at once instead of
        /// rebuilding the rows twice.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Catalog ids are merged into the selection only on the first load; later reloads keep
        /// just what the user still has selected.
        /// </summary>
        private bool _initialSelectionApplied;

        public ProductBulkEditWindow(User user)
            : this(user, null, ProductBulkEditPreset.None)
        {
        }

        /// <summary>
        /// The permission check runs before any control is created or queried. ConfigureChoices
        /// must come before ApplyInitialSelectionContext, because the presets set SelectedIndex on
        /// combo boxes whose items ConfigureChoices supplies.
        /// </summary>
        public ProductBulkEditWindow(User user, IEnumerable<long> initialProductIds, ProductBulkEditPreset initialPreset = ProductBulkEditPreset.None)
        {
            _user = user;
            // Example: ids [0, 5, 5, -2] become the set {5}; a null argument gives an empty set,
            // which turns the catalog context off.
            _initialProductIds = new HashSet<long>((initialProductIds ?? Enumerable.Empty<long>()).Where(x => x > 0));
            _initialPreset = initialPreset;
            PermissionService.Demand(_user, "products.edit", "масового редагування товарів");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            ConfigureChoices();
            ApplyInitialSelectionContext();
            // Without inventory.count the stock group is disabled, and BuildRequest then sends no
            // stock operation, even if the ZeroStock preset had chosen one.
            StockGroup.IsEnabled = PermissionService.Has(_user, "inventory.count");
            if (!StockGroup.IsEnabled)
                StockGroup.ToolTip = "Для зміни залишків потрібне право створення та проведення інвентаризацій.";
            // Loading waits for Loaded; WarehouseBox_OnSelectionChanged ignores changes until
            // IsLoaded, so setting the first warehouse in ConfigureChoices starts no load.
            Loaded += async (s, e) => await LoadProductsAsync();
        }

        /// <summary>
        /// Does nothing when no catalog ids were passed; the scope checkbox then stays in its XAML
        /// state, and FilterRow only honours it while it is visible.
        /// </summary>
        private void ApplyInitialSelectionContext()
        {
            if (_initialProductIds.Count == 0) return;
            ProductBulkTitleText.Text = "Редагування обраних товарів (" + _initialProductIds.Count.ToString("N0") + ")";
            ProductBulkSubtitleText.Text = "Товари вже вибрані в каталозі. Налаштуйте потрібну дію та перевірте результат «було → стане» перед застосуванням.";
            ScopeOnlyCheckBox.Content = "Лише передані з каталогу (" + _initialProductIds.Count.ToString("N0") + ")";
            ScopeOnlyCheckBox.Visibility = Visibility.Visible;
            ScopeOnlyCheckBox.IsChecked = true;
            // The indexes match the item order built in ConfigureChoices: index 1 and 2 of the
            // active box are the values 1 (activate) and 2 (deactivate), and index 1 of the stock
            // box is SetZero. Any other preset leaves every action at "don't change".
            switch (_initialPreset)
            {
                case ProductBulkEditPreset.Activate:
                    ActiveActionBox.SelectedIndex = 1;
                    CommentBox.Text = "Групова активація вибраних товарів";
                    break;
                case ProductBulkEditPreset.Deactivate:
                    ActiveActionBox.SelectedIndex = 2;
                    CommentBox.Text = "Групова деактивація вибраних товарів";
                    break;
                case ProductBulkEditPreset.ZeroStock:
                    StockOperationBox.SelectedIndex = 1;
                    CommentBox.Text = "Обнулення залишків вибраних товарів";
                    break;
            }
        }

        /// <summary>
        /// In classic mode the XAML styles stay as they are; in modern mode every listed element
        /// takes a named resource style, and FindResource throws if a key is absent.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;

            var bg = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = bg;
            ProductBulkEditPage.Background = bg;
            ProductBulkEditPage.Margin = (Thickness)FindResource("ModernPageMargin");
            ProductBulkTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            ProductBulkTitleText.FontSize = 26;
            ProductBulkSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;

            ProductBulkActionsCard.Style = FindResource("ModernSurfaceStyle") as Style;
            ProductBulkActionsCard.Padding = new Thickness(12);

            foreach (var group in new[] { ProductCardGroup, PriceRulesGroup, StockGroup })
                group.Style = FindResource("ModernGroupBoxStyle") as Style;

            ProductsGrid.Style = FindResource("ModernDataGridStyle") as Style;
            ProductsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            ProductsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            ProductsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;

            foreach (var button in new[] { SelectVisibleButton, InvertVisibleButton, ClearSelectionButton, CloseButton })
                button.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            PreviewButton.Style = FindResource("ModernButtonStyle") as Style;
        }

        private void ConfigureChoices()
        {
            // The categories are fetched once and feed both the filter list and the action list,
            // so both show the same groups.
            var categories = _products.GetCategories();
            // The leading choice has a null Id, which FilterRow reads as "no category filter".
            CategoryFilterBox.ItemsSource = new[] { new FilterChoice("Усі групи", null) }
                .Concat(categories.Select(x => new FilterChoice(x.Name, x.Id))).ToList();
            CategoryFilterBox.SelectedIndex = 0;

            // "Don't change" carries Change false; "No group" carries Change true with a null id
            // and an empty name; every category after that carries its own id and name.
            CategoryActionBox.ItemsSource = new[]
            {
                new CategoryActionChoice("Не змінювати", false, null, null),
                new CategoryActionChoice("Без групи", true, null, string.Empty)
            }.Concat(categories.Select(x => new CategoryActionChoice(x.Name, true, x.Id, x.Name))).ToList();
            CategoryActionBox.SelectedIndex = 0;

            StatusFilterBox.ItemsSource = new[]
            {
                new Choice<int>("Усі стани", 0), new Choice<int>("Активні", 1), new Choice<int>("Неактивні", 2)
            };
            StatusFilterBox.SelectedIndex = 0;

            StockFilterBox.ItemsSource = new[]
            {
                new Choice<int>("Будь-який залишок", 0), new Choice<int>("Більше нуля", 1),
                new Choice<int>("Нуль", 2), new Choice<int>("Від’ємний", 3), new Choice<int>("Нижче мінімуму", 4)
            };
            StockFilterBox.SelectedIndex = 0;

            // The first entry is a sentinel; BuildRequest treats index 0, or typed text equal to
            // it, as leaving the unit unchanged.
            UnitActionBox.ItemsSource = new[] { "Не змінювати" }.Concat(UnitRules.CommonUnits).ToList();
            UnitActionBox.SelectedIndex = 0;
            ActiveActionBox.ItemsSource = new[] { new Choice<int>("Не змінювати", 0), new Choice<int>("Зробити активними", 1), new Choice<int>("Зробити неактивними", 2) };
            ActiveActionBox.SelectedIndex = 0;
            MiniT400TaxActionBox.ItemsSource = new[]
            {
                new Choice<int>("Не змінювати", 0), new Choice<int>("Група 1", 1), new Choice<int>("Група 2", 2),
                new Choice<int>("Група 3", 3), new Choice<int>("Група 4", 4), new Choice<int>("Група 5", 5)
            };
            MiniT400TaxActionBox.SelectedIndex = 0;

            NameOperationBox.ItemsSource = new[]
            {
                new Choice<BulkNameOperation>("Не змінювати", BulkNameOperation.None),
                new Choice<BulkNameOperation>("Додати префікс", BulkNameOperation.Prefix),
                new Choice<BulkNameOperation>("Додати суфікс", BulkNameOperation.Suffix),
                new Choice<BulkNameOperation>("Знайти й замінити", BulkNameOperation.Replace)
            };
            NameOperationBox.SelectedIndex = 0;

            // This one array backs the purchase and minimum-stock boxes. Retail adds a
            // markup-from-purchase option, and minimum price adds a percent of the new retail
            // price.
            var numericOps = new[]
            {
                new Choice<BulkNumericOperation>("Не змінювати", BulkNumericOperation.None),
                new Choice<BulkNumericOperation>("Встановити значення", BulkNumericOperation.Set),
                new Choice<BulkNumericOperation>("Збільшити на %", BulkNumericOperation.IncreasePercent),
                new Choice<BulkNumericOperation>("Зменшити на %", BulkNumericOperation.DecreasePercent),
                new Choice<BulkNumericOperation>("Додати суму", BulkNumericOperation.Add),
                new Choice<BulkNumericOperation>("Відняти суму", BulkNumericOperation.Subtract)
            };
            PurchaseOperationBox.ItemsSource = numericOps;
            PurchaseOperationBox.SelectedIndex = 0;
            RetailOperationBox.ItemsSource = numericOps.Concat(new[] { new Choice<BulkNumericOperation>("Націнка від собівартості, %", BulkNumericOperation.MarkupFromPurchase) }).ToList();
            RetailOperationBox.SelectedIndex = 0;
            MinimumPriceOperationBox.ItemsSource = numericOps.Concat(new[] { new Choice<BulkNumericOperation>("% від нової роздрібної", BulkNumericOperation.PercentOfRetail) }).ToList();
            MinimumPriceOperationBox.SelectedIndex = 0;
            MinimumStockOperationBox.ItemsSource = numericOps;
            MinimumStockOperationBox.SelectedIndex = 0;

            // Rounding has no "none" option; the first entry, ShopTenth, is also BuildRequest's
            // fallback when nothing is selected.
            RoundingBox.ItemsSource = new[]
            {
                new Choice<BulkRoundingMode>("Правило магазину: вниз до 0,10", BulkRoundingMode.ShopTenth),
                new Choice<BulkRoundingMode>("До найближчих 0,10", BulkRoundingMode.NearestTenth),
                new Choice<BulkRoundingMode>("Вгору до 0,10", BulkRoundingMode.UpTenth),
                new Choice<BulkRoundingMode>("До найближчих 0,50", BulkRoundingMode.NearestHalf),
                new Choice<BulkRoundingMode>("Вгору до 0,50", BulkRoundingMode.UpHalf),
                new Choice<BulkRoundingMode>("Вгору до цілого", BulkRoundingMode.UpWhole),
                new Choice<BulkRoundingMode>("До наступного закінчення ,90", BulkRoundingMode.NextEnding90)
            };
            RoundingBox.SelectedIndex = 0;

            StockOperationBox.ItemsSource = new[]
            {
                new Choice<BulkStockOperation>("Не змінювати", BulkStockOperation.None),
                new Choice<BulkStockOperation>("Зробити залишок 0", BulkStockOperation.SetZero),
                new Choice<BulkStockOperation>("Встановити точний залишок", BulkStockOperation.SetExact),
                new Choice<BulkStockOperation>("Додати кількість", BulkStockOperation.Add),
                new Choice<BulkStockOperation>("Відняти кількість", BulkStockOperation.Subtract)
            };
            StockOperationBox.SelectedIndex = 0;
            // With no warehouses nothing is selected, and both the load and the request fall back
            // to warehouse id 1.
            WarehouseBox.ItemsSource = _inventory.GetWarehouses();
            if (WarehouseBox.Items.Count > 0) WarehouseBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Keeps the user's selection by product id across reloads, fetches candidates on the
        /// thread pool and rebuilds the rows. It then reattaches the filter, reports the count and
        /// how many catalog ids were not returned, and refreshes the view and counter.
        /// </summary>
        private async Task LoadProductsAsync()
        {
            if (_loading) return;
            _loading = true;
            PreviewButton.IsEnabled = false;
            LoadStatusText.Text = "Завантаження…";
            try
            {
                var warehouseId = (WarehouseBox.SelectedItem as Warehouse)?.Id ?? 1;
                // Selection is captured by Id before the rows are replaced, so switching warehouse
                // keeps the same products ticked if they come back.
                var selected = new HashSet<long>(_rows.Where(x => x.IsSelected).Select(x => x.Id));
                if (!_initialSelectionApplied)
                    selected.UnionWith(_initialProductIds);
                // The catalog ids and the product cap go to the service together; the service
                // decides how they shape the result.
                var products = await Task.Run(() => _service.LoadCandidates(warehouseId, _initialProductIds, ProductBulkEditService.MaximumProducts));
                // Handlers are detached before clearing, so discarded rows can no longer trigger
                // selection-count updates.
                foreach (var oldRow in _rows) oldRow.PropertyChanged -= Row_OnPropertyChanged;
                _rows.Clear();
                foreach (var product in products)
                {
                    var row = new ProductBulkSelectionRow { Product = product, IsSelected = selected.Contains(product.Id) };
                    row.PropertyChanged += Row_OnPropertyChanged;
                    _rows.Add(row);
                }
                // The default view is tied to the _rows instance, so the grid keeps the same view
                // while the filter is reassigned.
                _view = CollectionViewSource.GetDefaultView(_rows);
                _view.Filter = FilterRow;
                ProductsGrid.ItemsSource = _view;
                _initialSelectionApplied = true;
                // Example: if the service returns exactly MaximumProducts rows, the status adds
                // the batch-limit note, telling the user the list may be cut short.
                LoadStatusText.Text = "Завантажено товарів: " + products.Count + (products.Count >= ProductBulkEditService.MaximumProducts ? " (досягнуто ліміт пакета)" : string.Empty);
                var loadedProductIds = new HashSet<long>(products.Select(x => x.Id));
                // Counts catalog ids that did not come back from the service, for example products
                // deleted since the catalog was opened.
                var missingDocumentItems = _initialProductIds.Where(x => !loadedProductIds.Contains(x)).ToList();
                if (missingDocumentItems.Count > 0)
                    ErrorText.Text = "Не знайдено переданих із каталогу товарів: " + missingDocumentItems.Count + ". Оновіть каталог і повторіть вибір.";
                RefreshFilter();
            }
            catch (Exception ex)
            {
                ErrorText.Text = "Не вдалося завантажити товари: " + ex.Message;
            }
            finally
            {
                // Runs on success and failure, so the guard is always released and Preview is
                // re-enabled.
                _loading = false;
                PreviewButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// A row is shown only if it passes every active criterion. The scope check applies only
        /// while the checkbox is visible and ticked. Text, category, status, stock and price are
        /// each skipped when left at their neutral value.
        /// </summary>
        private bool FilterRow(object item)
        {
            var row = item as ProductBulkSelectionRow;
            if (row == null) return false;
            if (ScopeOnlyCheckBox.Visibility == Visibility.Visible && ScopeOnlyCheckBox.IsChecked == true && !_initialProductIds.Contains(row.Id))
                return false;
            var query = (FilterBox.Text ?? string.Empty).Trim();
            // The text query matches case-insensitively against any of five fields; for example
            // "milk" keeps a row whose category name contains "Milk" even if its product name does
            // not.
            if (query.Length > 0 && !Contains(row.Name, query) && !Contains(row.InternalCode, query)
                && !Contains(row.Sku, query) && !Contains(row.BarcodeDisplay, query) && !Contains(row.CategoryName, query))
                return false;

            var category = CategoryFilterBox.SelectedItem as FilterChoice;
            if (category != null && category.Id.HasValue && row.Product.CategoryId != category.Id.Value) return false;
            var state = (StatusFilterBox.SelectedItem as Choice<int>)?.Value ?? 0;
            // && binds tighter than ||, so this reads as (active-only and inactive row) or
            // (inactive-only and active row).
            if (state == 1 && !row.IsActive || state == 2 && row.IsActive) return false;
            var stock = (StockFilterBox.SelectedItem as Choice<int>)?.Value ?? 0;
            if (stock == 1 && row.StockQuantity <= 0) return false;
            // "Zero" allows a tolerance of 0.000001; a stock of 0.0000005 passes this filter yet
            // also counts as above zero for filter 1.
            if (stock == 2 && Math.Abs(row.StockQuantity) >= 0.000001m) return false;
            if (stock == 3 && row.StockQuantity >= 0) return false;
            if (stock == 4 && row.StockQuantity >= row.MinimumStock) return false;
            decimal value;
            // Empty or unparseable bounds are ignored, and both bounds are inclusive: from 10 to
            // 20 keeps prices 10.00 and 20.00.
            if (TryNumber(PriceFromBox.Text, out value) && row.RetailPrice < value) return false;
            if (TryNumber(PriceToBox.Text, out value) && row.RetailPrice > value) return false;
            return true;
        }

        /// <summary>
        /// Shared by the filter controls; the EventArgs parameter lets one handler serve their
        /// different event types.
        /// </summary>
        private void Filter_OnChanged(object sender, EventArgs e)
        {
            RefreshFilter();
        }

        private void ScopeOnlyCheckBox_OnChanged(object sender, RoutedEventArgs e)
        {
            RefreshFilter();
        }

        private void RefreshFilter()
        {
            if (_view != null) _view.Refresh();
            UpdateSelectionText();
        }

        private void Row_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only selection changes recount; other row property changes are ignored here.
            if (e.PropertyName == "IsSelected") UpdateSelectionText();
        }

        private IEnumerable<ProductBulkSelectionRow> VisibleRows()
        {
            // Enumerating the view yields only rows that pass FilterRow, in view order.
            return _view != null ? _view.Cast<ProductBulkSelectionRow>() : Enumerable.Empty<ProductBulkSelectionRow>();
        }

        private void SelectVisibleButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Acts only on visible rows; selections on rows hidden by the filter stay as they are
            // and still go into the request.
            foreach (var row in VisibleRows()) row.IsSelected = true;
        }

        private void InvertVisibleButton_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var row in VisibleRows()) row.IsSelected = !row.IsSelected;
        }

        private void ClearSelectionButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Unlike the two buttons above, this clears every row, including those the filter
            // hides.
            foreach (var row in _rows) row.IsSelected = false;
        }

        private void UpdateSelectionText()
        {
            // The null check covers calls made before the named element exists. The selected count
            // spans all rows, while the shown count covers only visible rows.
            if (SelectionText != null)
                SelectionText.Text = "Вибрано: " + _rows.Count(x => x.IsSelected) + " · показано: " + VisibleRows().Count();
        }

        private void NameOperationBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var operation = (NameOperationBox.SelectedItem as Choice<BulkNameOperation>)?.Value ?? BulkNameOperation.None;
            // The find text matters only for replace; the value box is used by every operation
            // except None.
            NameFindBox.IsEnabled = operation == BulkNameOperation.Replace;
            NameValueBox.IsEnabled = operation != BulkNameOperation.None;
        }

        private async void WarehouseBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (IsLoaded) await LoadProductsAsync();
        }

        /// <summary>
        /// Validation errors from BuildRequest end the click without calling the service. The
        /// preview dialog must return true, and zeroing stock needs an extra Yes whose default is
        /// No. Apply then receives the same request and preview that the user saw.
        /// </summary>
        private async void PreviewButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            ProductBulkEditRequest request;
            try { request = BuildRequest(); }
            catch (Exception ex) { ErrorText.Text = ex.Message; return; }

            PreviewButton.IsEnabled = false;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                var preview = await Task.Run(() => _service.Preview(request));
                // The wait cursor is cleared before the dialog opens, so the user does not
                // interact with the preview under a busy cursor.
                System.Windows.Input.Mouse.OverrideCursor = null;
                var window = new ProductBulkPreviewWindow(preview) { Owner = this };
                if (window.ShowDialog() != true) return;

                if (request.StockOperation == BulkStockOperation.SetZero)
                {
                    // The count shown in the warning comes from preview lines flagged as stock
                    // changes, not from the number of selected rows.
                    var zeroed = preview.Count(x => x.StockChanged);
                    var prompt = "Ви збираєтеся обнулити фактичні залишки " + zeroed + " товарів. Буде створено проведену інвентаризацію та PRE_BULK_PRODUCTS backup.\n\nПродовжити?";
                    if (MessageBox.Show(this, prompt, "Обнулення залишків", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                        return;
                }

                // The whole window is disabled while Apply runs, so no control can change the
                // selection or the request mid-apply.
                IsEnabled = false;
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                var result = await Task.Run(() => _service.Apply(request, preview, _user));
                MessageBox.Show(this,
                    "Пакет застосовано повністю.\n\nВибрано: " + result.SelectedCount + "\nЗмінено карток: " + result.CatalogChangedCount
                    + "\nЗмінено залишків: " + result.StockChangedCount
                    + (string.IsNullOrWhiteSpace(result.InventoryNumber) ? string.Empty : "\nІнвентаризація: " + result.InventoryNumber)
                    + "\n\nРезервна копія:\n" + result.BackupFilePath,
                    "Масове редагування", MessageBoxButton.OK, MessageBoxImage.Information);
                // The selection is cleared before the reload, and catalog ids are not merged
                // again, so the reloaded grid starts with nothing ticked.
                foreach (var row in _rows) row.IsSelected = false;
                await LoadProductsAsync();
            }
            catch (Exception ex)
            {
                ErrorText.Text = "Пакет не застосовано: " + ex.Message;
            }
            finally
            {
                IsEnabled = true;
                PreviewButton.IsEnabled = true;
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException with a user-facing message for an empty selection or a
        /// bad number; PreviewButton_OnClick shows that message and stops.
        /// </summary>
        private ProductBulkEditRequest BuildRequest()
        {
            var ids = _rows.Where(x => x.IsSelected).Select(x => x.Id).ToList();
            if (ids.Count == 0) throw new InvalidOperationException("Позначте хоча б один товар.");
            var category = CategoryActionBox.SelectedItem as CategoryActionChoice;
            var active = (ActiveActionBox.SelectedItem as Choice<int>)?.Value ?? 0;
            var unit = (UnitActionBox.Text ?? string.Empty).Trim();
            var tax = (MiniT400TaxActionBox.SelectedItem as Choice<int>)?.Value ?? 0;
            // Any state other than the first item counts as a unit change unless the typed text
            // equals the sentinel label ignoring case; for example, typing "kg" leaves
            // SelectedIndex at -1 and counts as a change.
            bool changeUnit = UnitActionBox.SelectedIndex != 0 && !string.Equals(unit, "Не змінювати", StringComparison.OrdinalIgnoreCase);
            if (UnitActionBox.SelectedIndex < 0 && unit.Length > 0) changeUnit = true;
            // Active value 0 means no change, 1 active and 2 inactive; the tax value 0 means no
            // change, and 1 to 5 are the groups.
            var request = new ProductBulkEditRequest
            {
                ProductIds = ids,
                ChangeCategory = category != null && category.Change,
                CategoryId = category != null ? category.CategoryId : null,
                CategoryName = category != null ? category.CategoryName : null,
                ChangeUnit = changeUnit,
                UnitName = unit,
                ChangeActive = active != 0,
                IsActive = active == 1,
                ChangeMiniT400TaxNumber = tax != 0,
                MiniT400TaxNumber = tax,
                NameOperation = (NameOperationBox.SelectedItem as Choice<BulkNameOperation>)?.Value ?? BulkNameOperation.None,
                NameFind = NameFindBox.Text,
                NameValue = NameValueBox.Text,
                PurchasePriceOperation = (PurchaseOperationBox.SelectedItem as Choice<BulkNumericOperation>)?.Value ?? BulkNumericOperation.None,
                RetailPriceOperation = (RetailOperationBox.SelectedItem as Choice<BulkNumericOperation>)?.Value ?? BulkNumericOperation.None,
                MinimumPriceOperation = (MinimumPriceOperationBox.SelectedItem as Choice<BulkNumericOperation>)?.Value ?? BulkNumericOperation.None,
                MinimumStockOperation = (MinimumStockOperationBox.SelectedItem as Choice<BulkNumericOperation>)?.Value ?? BulkNumericOperation.None,
                RetailRounding = (RoundingBox.SelectedItem as Choice<BulkRoundingMode>)?.Value ?? BulkRoundingMode.ShopTenth,
                StockOperation = StockGroup.IsEnabled
                    ? (StockOperationBox.SelectedItem as Choice<BulkStockOperation>)?.Value ?? BulkStockOperation.None
                    : BulkStockOperation.None,
                WarehouseId = (WarehouseBox.SelectedItem as Warehouse)?.Id ?? 1,
                Comment = CommentBox.Text
            };
            // Values are read only for operations other than None, so the boxes for untouched
            // fields may be left empty or invalid.
            request.PurchasePriceValue = ReadValue(request.PurchasePriceOperation, PurchaseValueBox, "собівартості");
            request.RetailPriceValue = ReadValue(request.RetailPriceOperation, RetailValueBox, "роздрібної ціни / націнки");
            request.MinimumPriceValue = ReadValue(request.MinimumPriceOperation, MinimumPriceValueBox, "мінімальної ціни");
            request.MinimumStockValue = ReadValue(request.MinimumStockOperation, MinimumStockValueBox, "мінімального залишку");
            // Only SetExact, Add and Subtract need a typed quantity; SetZero and None send 0.
            request.StockValue = request.StockOperation == BulkStockOperation.SetZero || request.StockOperation == BulkStockOperation.None
                ? 0m : ReadRequired(StockValueBox, "зміни фактичного залишку");
            return request;
        }

        private static decimal ReadValue(BulkNumericOperation operation, System.Windows.Controls.TextBox box, string label)
        {
            return operation == BulkNumericOperation.None ? 0m : ReadRequired(box, label);
        }

        /// <summary>
        /// Accepts only parsable numbers of zero or more; the direction of a change comes from the
        /// chosen operation (Subtract, DecreasePercent). For example, "-5" is rejected and "12,5"
        /// gives 12.5.
        /// </summary>
        private static decimal ReadRequired(System.Windows.Controls.TextBox box, string label)
        {
            decimal value;
            if (!TryNumber(box.Text, out value) || value < 0)
                throw new InvalidOperationException("Вкажіть невід’ємне числове значення для " + label + ".");
            return value;
        }

        private static bool TryNumber(string text, out decimal value)
        {
            // Commas become dots before invariant-culture parsing, so "12,50" and "12.50" both
            // give 12.50; empty or null text returns false.
            return decimal.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        private static bool Contains(string source, string query)
        {
            // A null field counts as empty text and never matches a non-empty query.
            return (source ?? string.Empty).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// ToString returns Label, which gives combo boxes a readable entry for each choice.
        /// </summary>
        private sealed class Choice<T>
        {
            public Choice(string label, T value) { Label = label; Value = value; }
            public string Label { get; }
            public T Value { get; }
            public override string ToString() { return Label; }
        }

        /// <summary>
        /// A null Id stands for "all groups" in FilterRow.
        /// </summary>
        private sealed class FilterChoice
        {
            public FilterChoice(string label, long? id) { Label = label; Id = id; }
            public string Label { get; }
            public long? Id { get; }
        }

        /// <summary>
        /// Change false leaves the category alone; Change true with a null id and an empty name
        /// removes the product from its group.
        /// </summary>
        private sealed class CategoryActionChoice
        {
            public CategoryActionChoice(string label, bool change, long? id, string name)
            {
                Label = label; Change = change; CategoryId = id; CategoryName = name;
            }
            public string Label { get; }
            public bool Change { get; }
            public long? CategoryId { get; }
            public string CategoryName { get; }
        }
    }
}
