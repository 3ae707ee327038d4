/*
 * Runs the product list screen: a search box, a product grid, a row of stock counter cards and
 * toolbar, context-menu and footer actions that open editing, bulk-change, category, service and
 * stock-movement dialogs. Typing restarts a 250 ms timer, and the timer's tick calls ReloadAsync.
 * ReloadAsync runs the repository queries on a worker thread and stores the results in fields.
 * RefreshDisplayedProducts then applies the quick filter, rebinds the grid and writes the
 * counters. Selection changes go through UpdateProductSelectionUi, which sets button states and
 * labels and then calls UpdateModernLayout. The modern interface mode is read once in the
 * constructor and decides whether ApplyInterfaceMode moves the grid into a split workspace with a
 * details pane.
 */
using Microsoft.Win32;
using OutPOSt.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class ProductsView
    {
        /// <summary>
        /// User whose id is passed to PermissionService checks, dialogs and repository writes; it
        /// may be null where the code uses `?.`, in which case id 0 or null is passed on.
        /// </summary>
        private readonly User _currentUser;
        private readonly ProductRepository _repository = new ProductRepository();
        /// <summary>
        /// Debounce timer for the search box: each keystroke restarts it, and only a pause of 250
        /// ms triggers a reload.
        /// </summary>
        private readonly DispatcherTimer _searchTimer;
        /// <summary>
        /// Set while a ReloadAsync loop is active; a second call made meanwhile only raises
        /// _reloadPending, so the two flags together allow at most one loop at a time.
        /// </summary>
        private bool _reloadRunning;
        /// <summary>
        /// Asks the running reload loop to query once more, either because another reload was
        /// requested or because the search text changed while a query was in flight.
        /// </summary>
        private bool _reloadPending;
        /// <summary>
        /// Last search result before the quick filter is applied; the counter cards count over this
        /// list, not over what the grid shows.
        /// </summary>
        private List<Product> _searchResults = new List<Product>();
        /// <summary>
        /// Ids the repository reported as dormant for the current results, using the same 90-day
        /// value as the Dormant caption.
        /// </summary>
        private HashSet<long> _dormantProductIds = new HashSet<long>();
        /// <summary>
        /// Ids for the SoonEnding filter; they are set from the dashboard through
        /// ShowSoonEndingProducts or refetched by ReloadAsync while that filter is active.
        /// </summary>
        private HashSet<long> _dashboardLowStockIds = new HashSet<long>();
        /// <summary>
        /// Read once in the constructor, so a later change to the appearance setting does not
        /// affect a view that already exists.
        /// </summary>
        private readonly bool _modernInterface;
        private ProductQuickFilter _quickFilter = ProductQuickFilter.All;

        public ProductWorkspacePane ModernDetailsPane { get; private set; }
        public ModernSplitWorkspace ModernWorkspace { get; private set; }
        /// <summary>
        /// Captured once in the constructor; the button states, the details pane and the checkbox
        /// handler all use this snapshot, while EditSelected and OpenBulkEditorAsync ask
        /// PermissionService again.
        /// </summary>
        public bool CanEditProducts { get; private set; }

        /// <summary>
        /// Opens the services dialog modally and reloads the list after it closes, whatever the
        /// dialog result.
        /// </summary>
        private async void ServicesButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new ServicesWindow(_currentUser)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            window.ShowDialog();
            await ReloadAsync();
        }

        /// <summary>
        /// Construction order matters here: the permission is read first, named elements exist only
        /// after InitializeComponent, and ApplyInterfaceMode needs both the mode flag and
        /// CanEditProducts.
        /// </summary>
        public ProductsView(User currentUser)
        {
            _currentUser = currentUser;
            // Не змінюємо pipeline навігації: отримуємо права перед InitializeComponent,
            // щоб навіть спочатку створені кнопки мали правильний стан.
            CanEditProducts = PermissionService.Has(_currentUser, "products.edit");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // Layout depends on ActualWidth, so it is recalculated on every resize and once on
            // load, when a real width first exists.
            SizeChanged += delegate { UpdateModernLayout(); };
            Loaded += delegate { UpdateModernLayout(); };

            _searchTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            // The tick stops the timer before reloading, so one pause in typing produces exactly
            // one reload instead of repeating every 250 ms.
            _searchTimer.Tick += async delegate
            {
                _searchTimer.Stop();
                await ReloadAsync();
            };
            // Stopping the timer on unload keeps a pending tick from starting a reload for a view
            // that is no longer shown.
            Unloaded += delegate { _searchTimer.Stop(); };

            bool canEditProducts = CanEditProducts;
            AddProductButton.IsEnabled = canEditProducts;
            BulkEditButton.IsEnabled = canEditProducts;
            BulkEditMenuItem.IsEnabled = canEditProducts;
            CategoriesButton.IsEnabled = PermissionService.Has(_currentUser, "categories.manage");
            // Called here to give the selection buttons and labels their empty-selection state
            // before any data is loaded.
            UpdateProductSelectionUi();

            // This is a second Loaded handler: it loads the first result set and then gives the
            // search box keyboard focus, so the user can type immediately.
            Loaded += async delegate
            {
                await ReloadAsync();
                SearchBox.Focus();
            };
        }

        /// <summary>
        /// Applies only in modern mode and leaves the classic layout as defined in markup. It
        /// restyles controls, hides the title and footer details, shows the counter cards, and
        /// moves the grid card into a ModernSplitWorkspace next to a ProductWorkspacePane.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }
            Background = FindResource("BgBrush") as Brush;
            ProductsPage.Margin = new Thickness(8, 6, 8, 6);
            ProductsPage.Background = FindResource("BgBrush") as Brush;
            ProductsTitleText.Visibility = Visibility.Collapsed;
            ProductsTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            ProductsTitleGapRow.Height = new GridLength(0);
            // Row 3 of the page grid is addressed by position, so the index must change if rows
            // are added or reordered in ProductsPage.
            ProductsPage.RowDefinitions[3].Height = new GridLength(4);
            ProductsFooterGrid.Margin = new Thickness(0, 4, 0, 0);
            InventoryValueText.Visibility = Visibility.Collapsed;
            // Only unnamed TextBlocks in the footer summary are hidden; named ones such as
            // CountText and ProductSelectionText stay visible.
            foreach (var detail in ProductsFooterSummary.Children.OfType<TextBlock>().Where(t => t.Name.Length == 0))
            {
                detail.Visibility = Visibility.Collapsed;
            }
            ModernCompactUi.SingleLine(CountText);
            ModernCompactUi.SingleLine(ProductSelectionText);
            CountText.FontSize = ProductSelectionText.FontSize = 11;
            CountText.Margin = new Thickness(0, 0, 8, 0);
            ProductsKpiPanel.Visibility = Visibility.Visible;
            ProductsKpiGapRow.Height = new GridLength(2);
            AddProductButton.Style = FindResource("ModernButtonStyle") as Style;
            BulkEditButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CategoriesButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ServicesButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ServicesButton.Content = ModernUi.IconContent("\uE90F", LocalizationService.T("Послуги"));
            AllMovementsButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RefreshButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SelectedMovementsButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SelectedBulkEditButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ClearProductSelectionButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            EditProductButton.Style = FindResource("ModernButtonStyle") as Style;
            DeleteProductButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            SearchBox.Style = FindResource("ModernTextBoxStyle") as Style;

            AddProductButton.Content = ModernUi.IconContent("\uE710", LocalizationService.T("Новий товар"));
            BulkEditButton.Content = ModernUi.IconContent("\uE8A9", LocalizationService.T("Масові зміни"));
            CategoriesButton.Content = ModernUi.IconContent("\uE8FD", LocalizationService.T("Категорії"));
            AllMovementsButton.Content = ModernUi.IconContent("\uE81C", LocalizationService.T("Всі рухи"));
            RefreshButton.Content = ModernUi.IconContent("\uE72C", LocalizationService.T("Оновити"));
            SelectedMovementsButton.Content = ModernUi.IconContent("\uE81C", LocalizationService.T("Історія руху"));
            SelectedBulkEditButton.Content = ModernUi.IconContent("\uE8A9", LocalizationService.T("Змінити обрані"));
            ClearProductSelectionButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Скасувати вибір"));
            EditProductButton.Content = ModernUi.IconContent("\uE70F", LocalizationService.T("Редагувати"));
            DeleteProductButton.Content = ModernUi.IconContent("\uE74D", LocalizationService.T("Видалити"));

            ModernCompactUi.Buttons(ServicesButton, AddProductButton, BulkEditButton, CategoriesButton, AllMovementsButton, RefreshButton, SelectedMovementsButton, SelectedBulkEditButton, ClearProductSelectionButton, EditProductButton, DeleteProductButton);
            ModernCompactUi.Input(SearchBox);
            // The large left padding leaves room for the other TextBlocks inside
            // ProductsSearchHost, which sit over the search box.
            SearchBox.Padding = new Thickness(35, 2, 6, 2);
            foreach (var text in ProductsSearchHost.Children.OfType<TextBlock>())
            {
                ModernCompactUi.SingleLine(text);
            }
            ApplyModernKpiCard(ProductsShownCard);
            ApplyModernKpiCard(CriticalStockCard);
            ApplyModernKpiCard(InactiveProductsCard);
            ApplyModernKpiCard(DormantProductsCard);
            ApplyModernKpiCard(InventoryValueCard);

            ProductsGridCard.Background = FindResource("PanelBrush") as Brush;
            ProductsGridCard.BorderBrush = FindResource("BorderBrush") as Brush;
            ProductsGridCard.BorderThickness = new Thickness(1);
            ProductsGridCard.CornerRadius = new CornerRadius(8);
            ProductsGridCard.Padding = new Thickness(0);
            ProductsGrid.Style = FindResource("ModernDataGridStyle") as Style;
            ProductsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            ProductsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            ProductsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            ProductsGrid.BorderThickness = new Thickness(0);

            // The pane receives the permission snapshot, and its three requests are routed to the
            // same handlers that the toolbar buttons use.
            ModernDetailsPane = new ProductWorkspacePane(CanEditProducts);
            ModernDetailsPane.EditRequested += delegate { EditSelected(); };
            ModernDetailsPane.BulkRequested += delegate { BulkEditButton_OnClick(this, new RoutedEventArgs()); };
            ModernDetailsPane.MovementRequested += delegate { SelectedMovementsButton_OnClick(this, new RoutedEventArgs()); };
            // In WPF an element can have only one logical parent, so the grid card must be removed
            // from ProductsPage before the workspace can host it.
            ProductsPage.Children.Remove(ProductsGridCard);
            ModernWorkspace = new ModernSplitWorkspace(ProductsGridCard, ModernDetailsPane, "products", _currentUser?.Id ?? 0L, 0.60);
            // The card keeps the Grid.Row it had on the page, so it is reset to row 0 for its new
            // host, and the workspace takes the page row the card used to occupy.
            Grid.SetRow(ProductsGridCard, 0);
            Grid.SetRow(ModernWorkspace, 6);
            ProductsPage.Children.Add(ModernWorkspace);
            // Columns are addressed by position, so these hide, minimum-width and width settings
            // depend on the grid's column order.
            ProductsGrid.Columns[1].Visibility = Visibility.Collapsed;
            ProductsGrid.Columns[4].Visibility = Visibility.Collapsed;
            ProductsGrid.Columns[2].MinWidth = 180;
            ProductsGrid.Columns[3].Width = new DataGridLength(95);
            ProductsGrid.Columns[7].Width = new DataGridLength(78);
            ProductsGrid.Columns[9].Width = new DataGridLength(64);
        }

        /// <summary>
        /// Skips a card that is null, then applies the modern KPI style and the compact sizing
        /// helper.
        /// </summary>
        private void ApplyModernKpiCard(Border card)
        {
            if (card == null)
            {
                return;
            }

            card.Style = FindResource("ModernKpiCardStyle") as Style;
            ModernCompactUi.ProductCard(card);
        }

        /// <summary>
        /// Called on resize, on load and after every selection update. Below a width of 900 it
        /// shortens the modern selection button labels. Below 720 (modern) or 980 (classic) it
        /// moves the toolbar actions onto a second row. It also decides whether the footer actions
        /// share a row with the counters.
        /// </summary>
        private void UpdateModernLayout()
        {
            // Guards against calls made before InitializeComponent has created the named elements.
            if (ProductsToolbarGrid == null)
            {
                return;
            }

            if (_modernInterface)
            {
                int selectedCount = ProductsGrid.SelectedItems.Count;
                bool narrow = ActualWidth > 0 && ActualWidth < 900;
                // In modern mode this runs after UpdateProductSelectionUi has set the same
                // button's content, so the narrow-aware label written here is the one that stays.
                SelectedBulkEditButton.Content = ModernUi.IconContent("\uE8A9", LocalizationService.T(narrow ? "Обрані" : "Змінити обрані") + " (" + selectedCount.ToString("N0") + ")");
                ClearProductSelectionButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T(narrow ? "Скинути" : "Скасувати вибір"));
                SelectedMovementsButton.Content = ModernUi.IconContent("\uE81C", LocalizationService.T(narrow ? "Рух" : "Історія руху"));
                SelectedBulkEditButton.ToolTip = LocalizationService.T("Змінити обрані товари");
                ClearProductSelectionButton.ToolTip = LocalizationService.T("Скасувати вибір товарів");
                SelectedMovementsButton.ToolTip = LocalizationService.T("Історія руху обраного товару");
            }

            // The ActualWidth > 0 test keeps the first pass, made before layout, from treating a
            // zero width as narrow; for example, a modern view 700 wide wraps, while one 760 wide
            // does not.
            bool wrapToolbar = ActualWidth > 0 && ActualWidth < (_modernInterface ? 720 : 980);
            if (wrapToolbar)
            {
                Grid.SetRow(ProductsToolbarActions, 1);
                Grid.SetColumn(ProductsToolbarActions, 0);
                Grid.SetColumnSpan(ProductsToolbarActions, 2);
                ProductsToolbarActions.HorizontalAlignment = HorizontalAlignment.Left;
                ProductsToolbarActions.Margin = new Thickness(0, _modernInterface ? 3 : 8, 0, 0);
            }
            else
            {
                Grid.SetRow(ProductsToolbarActions, 0);
                Grid.SetColumn(ProductsToolbarActions, 1);
                Grid.SetColumnSpan(ProductsToolbarActions, 1);
                ProductsToolbarActions.HorizontalAlignment = HorizontalAlignment.Right;
                ProductsToolbarActions.Margin = new Thickness(_modernInterface ? 4 : 12, 0, 0, 0);
            }

            if (_modernInterface)
            {
                // In modern mode the selection text is capped at the footer width minus the
                // measured count text, so it shortens with an ellipsis instead of pushing other
                // content aside.
                CountText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double modernFooterWidth = Math.Max(1, ActualWidth - ProductsPage.Margin.Left - ProductsPage.Margin.Right);
                ProductSelectionText.MaxWidth = Math.Max(1, modernFooterWidth - CountText.DesiredSize.Width - 4);
            }

            ProductsFooterSummary.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            ProductsFooterActions.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double footerWidth = Math.Max(0, ActualWidth - ProductsPage.Margin.Left - ProductsPage.Margin.Right);
            // Feasibility intentionally uses the real buttons, not language-guessed
            // labels. At normal modern widths everything—including the counters—
            // stays on one line; the counters share their space with ellipsis.
            bool sharedFooterRow = _modernInterface
                && footerWidth >= 680
                && ProductsFooterActions.DesiredSize.Width + 80 < footerWidth;
            if (sharedFooterRow)
            {
                // Worked through with the numbers above: counterWidth = 1000 − 500 − 4 = 496,
                // CountText may take up to 198.4, and the selection text gets the remainder after
                // CountText's measured width and a gap of 4.
                double counterWidth = footerWidth - ProductsFooterActions.DesiredSize.Width - 4;
                CountText.MaxWidth = Math.Max(20, counterWidth * 0.4);
                CountText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                ProductSelectionText.MaxWidth = Math.Max(1, counterWidth - CountText.DesiredSize.Width - 4);
            }
            else if (_modernInterface)
            {
                // When the row is not shared, the limit from an earlier shared-row pass is removed
                // so the count text is not cut off.
                CountText.MaxWidth = double.PositiveInfinity;
            }
            // Modern mode stacks exactly when the row is not shared. Classic mode stacks when the
            // toolbar wrapped, or when the summary plus the actions plus a gap of 12 are wider
            // than the footer.
            bool stackFooterActions = _modernInterface
                ? !sharedFooterRow
                : wrapToolbar || (ProductsFooterSummary.DesiredSize.Width + ProductsFooterActions.DesiredSize.Width + 12) > footerWidth;
            Grid.SetRow(ProductsFooterActions, stackFooterActions ? 1 : 0);
            Grid.SetColumn(ProductsFooterActions, stackFooterActions ? 0 : 1);
            Grid.SetColumnSpan(ProductsFooterActions, stackFooterActions ? 2 : 1);
            Grid.SetColumnSpan(ProductsFooterSummary, stackFooterActions ? 2 : 1);
            ProductsFooterActions.HorizontalAlignment = (stackFooterActions ? HorizontalAlignment.Left : HorizontalAlignment.Right);
            ProductsFooterActions.Margin = stackFooterActions
                ? new Thickness(0, _modernInterface ? 2 : 8, 0, 0)
                : new Thickness(_modernInterface ? 4 : 12, 0, 0, 0);
            UpdateModernKpiCardWidths();
        }

        /// <summary>
        /// Fits the five counter cards to the width: 620 or more gives 5 per row, 400 or more gives
        /// 3, less gives 2, and each card gap is 4. For example, an available width of 1000 gives
        /// floor((1000 − 20) / 5) = 196, and 500 gives floor((500 − 12) / 3) = 162.
        /// </summary>
        private void UpdateModernKpiCardWidths()
        {
            if (!_modernInterface || ProductsKpiPanel == null)
            {
                return;
            }

            double available = Math.Max(1, ActualWidth - ProductsPage.Margin.Left - ProductsPage.Margin.Right);
            int visibleCards = available >= 620 ? 5 : (available >= 400 ? 3 : 2);
            double width = Math.Max(1, Math.Floor((available - visibleCards * 4) / visibleCards));
            foreach (var card in new[] { ProductsShownCard, CriticalStockCard, InactiveProductsCard, DormantProductsCard, InventoryValueCard })
            {
                card.Width = width;
            }
        }

        /// <summary>
        /// Coalescing reload. Only one loop runs at a time; calls made during it set _reloadPending
        /// and return, and the loop repeats until nothing is pending. The loop stops early if the
        /// view is no longer loaded. The finally block clears _reloadRunning on every exit,
        /// including the early return.
        /// </summary>
        private async Task ReloadAsync()
        {
            if (_reloadRunning)
            {
                _reloadPending = true;
                return;
            }

            _reloadRunning = true;
            try
            {
                do
                {
                    _reloadPending = false;
                    // The text is captured on the UI thread before the worker starts, so the query
                    // and the later staleness check compare the same value.
                    string query = SearchBox.Text ?? string.Empty;
                    try
                    {
                        var loaded = await Task.Run(() =>
                        {
                            // Фоновий потік тільки читає БД і повертає готові моделі,
                            // за це відповідає UI: він змінює ItemsSource/фільтри ниже.
                            List<Product> results = _repository.SearchAll(query);
                            // Dormant ids are asked for only for products in this result set, with
                            // the 90-day value matching the Dormant caption.
                            HashSet<long> dormantIds = _repository.GetDormantProductIdsForProducts(
                                results.Select(p => p.Id), 90);
                            // The soon-ending ids are fetched only when the modern SoonEnding
                            // filter is active; otherwise null is returned and the previous set is
                            // kept.
                            long[] soonEnding = _modernInterface && _quickFilter == ProductQuickFilter.SoonEnding
                                ? new StockRepository().GetSoonEndingProducts(1L).Select(p => p.ProductId).ToArray()
                                : null;
                            return Tuple.Create(results, dormantIds, soonEnding);
                        });

                        // Закрите вікно не повинно приймати відповідь від раніш запущеного
                        // завантаження — інакше після Esc могли б викликати DataGrid/TextBox.
                        if (!IsLoaded)
                        {
                            return;
                        }
                        // Якщо під час фонового SELECT додрукували текст або прийшов
                        // інший reload, застарілий результат не перетирає актуальне вікно.
                        if (_reloadPending || !string.Equals(query, SearchBox.Text ?? string.Empty, StringComparison.Ordinal))
                        {
                            _reloadPending = true;
                            // Inside a do-while, continue jumps to the loop condition; because
                            // _reloadPending was just set, the loop runs the query again with the
                            // current text, unless the view has unloaded.
                            continue;
                        }

                        _searchResults = loaded.Item1;
                        _dormantProductIds = loaded.Item2;
                        if (loaded.Item3 != null)
                        {
                            // Replaced only when this reload fetched a new set, so ids passed in
                            // through ShowSoonEndingProducts survive reloads made while another
                            // filter is active.
                            _dashboardLowStockIds = new HashSet<long>(loaded.Item3);
                        }
                        RefreshDisplayedProducts();
                    }
                    catch (Exception ex)
                    {
                        // A failure is reported only while the view is still loaded; the loop
                        // still repeats if another reload was requested meanwhile.
                        if (IsLoaded)
                        {
                            MessageBox.Show("Не вдалося завантажити товари.\n\n" + ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
                while (_reloadPending && IsLoaded);
            }
            finally
            {
                _reloadRunning = false;
            }
        }

        private Product SelectedProduct
        {
            // With several rows selected, this is the grid's SelectedItem, which WPF sets to the
            // first selected item.
            get { return ProductsGrid.SelectedItem as Product; }
        }

        private List<Product> SelectedProducts
        {
            get
            {
                // Масова операція будується з поточного вибору, дедупліковано за Id.
                return ProductsGrid.SelectedItems
                    .Cast<Product>()
                    .GroupBy(product => product.Id)
                    .Select(group => group.First())
                    .ToList();
            }
        }

        /// <summary>
        /// Marks the click as handled and applies the quick filter named by the clicked card's Tag.
        /// </summary>
        private void ProductFilterCard_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ActivateQuickFilter(sender as FrameworkElement);
        }

        /// <summary>
        /// Lets keyboard users activate a focused card with Enter or Space; every other key passes
        /// through unhandled.
        /// </summary>
        private void ProductFilterCard_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Space)
            {
                return;
            }

            e.Handled = true;
            ActivateQuickFilter(sender as FrameworkElement);
        }

        /// <summary>
        /// The card's Tag must hold a ProductQuickFilter name; Enum.TryParse matches
        /// case-sensitively here and also accepts a numeric string. A missing or unknown tag does
        /// nothing.
        /// </summary>
        private void ActivateQuickFilter(FrameworkElement card)
        {
            ProductQuickFilter filter;
            if (card == null || !Enum.TryParse(Convert.ToString(card.Tag), out filter))
            {
                return;
            }

            // Clicking the active card toggles it off. For example, Inactive followed by Inactive
            // gives All, Inactive followed by Dormant gives Dormant, and All always stays All.
            _quickFilter = filter != ProductQuickFilter.All && filter == _quickFilter
                ? ProductQuickFilter.All
                : filter;
            // Only the cached results are re-filtered, without a reload, so SoonEnding selected
            // from a card uses whatever ids are already held.
            RefreshDisplayedProducts();
        }

        /// <summary>
        /// Re-filters the cached results by the quick filter, rebinds the grid, restores the modern
        /// selection, and updates the count, inventory value and counter texts and the card
        /// highlights.
        /// </summary>
        private void RefreshDisplayedProducts()
        {
            IEnumerable<Product> filtered = _searchResults;
            switch (_quickFilter)
            {
                case ProductQuickFilter.CriticalStock:
                    filtered = filtered.Where(IsCriticalStock);
                    break;
                case ProductQuickFilter.Inactive:
                    filtered = filtered.Where(x => !x.IsActive);
                    break;
                case ProductQuickFilter.Dormant:
                    filtered = filtered.Where(x => _dormantProductIds.Contains(x.Id));
                    break;
                case ProductQuickFilter.SoonEnding:
                    filtered = filtered.Where(x => _dashboardLowStockIds.Contains(x.Id));
                    break;
            }
            List<Product> displayed = filtered.ToList();
            // The selected ids are captured before ItemsSource is replaced, because rebinding the
            // grid drops the current selection.
            HashSet<long> selectedIds = _modernInterface
                ? new HashSet<long>(SelectedProducts.Select(p => p.Id))
                : null;

            ProductsGrid.ItemsSource = displayed;
            if (selectedIds != null)
            {
                // The selection is restored by matching Id, because the new rows can be different
                // Product instances; rows removed by the filter simply stay unselected.
                foreach (Product product in displayed.Where(p => selectedIds.Contains(p.Id)))
                {
                    ProductsGrid.SelectedItems.Add(product);
                }
            }
            UpdateProductSelectionUi();
            // The inventory value covers only the displayed rows: stock quantity times purchase
            // price, summed.
            decimal inventoryValue = displayed.Sum(x => x.StockQuantity * x.PurchasePrice);
            string filterCaption = QuickFilterCaption(_quickFilter);
            // Example: 120 results with 7 inactive under the Inactive filter give "Показано: 7 із
            // 120 · неактивні товари"; under All only the displayed count is shown.
            CountText.Text = _quickFilter == ProductQuickFilter.All
                ? "Показано: " + displayed.Count.ToString("N0")
                : "Показано: " + displayed.Count.ToString("N0") + " із " + _searchResults.Count.ToString("N0") + " · " + filterCaption;
            InventoryValueText.Text = "Вартість показаного залишку: " + inventoryValue.ToString("N2") + LocalizationService.T(" грн");
            ProductsShownKpiText.Text = displayed.Count.ToString("N0");
            // The counter cards count over the full search result rather than the filtered list,
            // so they keep their values when a quick filter narrows the grid.
            CriticalStockKpiText.Text = _searchResults.Count(IsCriticalStock).ToString("N0");
            InactiveProductsKpiText.Text = _searchResults.Count(x => !x.IsActive).ToString("N0");
            DormantProductsKpiText.Text = _searchResults.Count(x => _dormantProductIds.Contains(x.Id)).ToString("N0");
            InventoryValueKpiText.Text = inventoryValue.ToString("N2") + LocalizationService.T(" грн");
            UpdateQuickFilterVisuals();
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so negative stock is always critical, and otherwise
        /// stock is critical only when a positive minimum is set and stock is at or below it.
        /// Examples: stock 3 with minimum 5 is critical, 0 with minimum 0 is not, and −1 is
        /// critical whatever the minimum.
        /// </summary>
        private static bool IsCriticalStock(Product product)
        {
            return product.StockQuantity < 0 || product.MinimumStock > 0 && product.StockQuantity <= product.MinimumStock;
        }

        /// <summary>
        /// Supplies the filter caption shown after the count; All and any unlisted value fall to
        /// the default caption.
        /// </summary>
        private static string QuickFilterCaption(ProductQuickFilter filter)
        {
            switch (filter)
            {
                case ProductQuickFilter.CriticalStock: return "критичні залишки";
                case ProductQuickFilter.Inactive: return "неактивні товари";
                case ProductQuickFilter.Dormant: return "залежалі товари (90+ днів)";
                case ProductQuickFilter.SoonEnding: return "скоро закінчиться — з головної сторінки";
                default: return "усі товари";
            }
        }

        /// <summary>
        /// Highlights the card of the active filter with the accent border, a 2-pixel thickness and
        /// the info background, and resets the other cards. Only the four cards listed here are
        /// styled.
        /// </summary>
        private void UpdateQuickFilterVisuals()
        {
            Brush accent = FindResource("AccentBrush") as Brush;
            Brush border = FindResource("BorderBrush") as Brush;
            Brush selected = FindResource("InfoBrush") as Brush;
            Brush normal = FindResource("PanelBrush") as Brush;
            foreach (var item in new[]
            {
                Tuple.Create(ProductsShownCard, ProductQuickFilter.All),
                Tuple.Create(CriticalStockCard, ProductQuickFilter.CriticalStock),
                Tuple.Create(InactiveProductsCard, ProductQuickFilter.Inactive),
                Tuple.Create(DormantProductsCard, ProductQuickFilter.Dormant)
            })
            {
                bool isSelected = item.Item2 == _quickFilter;
                item.Item1.BorderBrush = isSelected ? accent : border;
                item.Item1.BorderThickness = isSelected ? new Thickness(2) : new Thickness(1);
                item.Item1.Background = isSelected ? selected : normal;
            }
        }

        /// <summary>
        /// The details pane exists only in modern mode, so the null-conditional call skips it in
        /// classic mode.
        /// </summary>
        private void ProductsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateProductSelectionUi();
            ModernDetailsPane?.ShowSelection(SelectedProducts);
        }

        /// <summary>
        /// Public entry point that opens the critical-stock view; in classic mode it does nothing,
        /// and it filters the cached results without reloading.
        /// </summary>
        public void ShowCriticalStock()
        {
            if (!_modernInterface)
            {
                return;
            }
            _quickFilter = ProductQuickFilter.CriticalStock;
            RefreshDisplayedProducts();
        }

        /// <summary>
        /// Public entry point that receives soon-ending ids from outside and shows only those
        /// products. A null argument becomes an empty set, which shows no rows. Classic mode
        /// ignores the call.
        /// </summary>
        public void ShowSoonEndingProducts(IEnumerable<long> ids)
        {
            if (!_modernInterface)
            {
                return;
            }
            _dashboardLowStockIds = new HashSet<long>(ids ?? Enumerable.Empty<long>());
            _quickFilter = ProductQuickFilter.SoonEnding;
            RefreshDisplayedProducts();
        }

        private void ClearProductSelectionButton_OnClick(object sender, RoutedEventArgs e)
        {
            // UnselectAll raises SelectionChanged, which updates the buttons and the details pane.
            ProductsGrid.UnselectAll();
            ProductsGrid.Focus();
        }

        /// <summary>
        /// Central place for selection-dependent state. Edit and bulk actions need the edit
        /// permission and a selection. Delete, info and movements need exactly one selected row.
        /// Zeroing stock also needs "inventory.count". The labels include the selected count.
        /// </summary>
        private void UpdateProductSelectionUi()
        {
            // SelectionChanged може спрацювати під час InitializeComponent,
            // ще до підключення всіх елементів.
            if (ProductsGrid == null || ProductSelectionText == null)
            {
                return;
            }

            int selectedCount = ProductsGrid.SelectedItems.Count;
            bool hasSelection = selectedCount > 0;
            bool hasSingleSelection = selectedCount == 1;
            bool canEdit = CanEditProducts;
            // canInventory includes canEdit, so the zero-stock action needs both permissions.
            bool canInventory = canEdit && PermissionService.Has(_currentUser, "inventory.count");

            ProductSelectionText.Text = hasSelection
                ? "Обрано: " + selectedCount.ToString("N0") + " · Ctrl/Shift або Ctrl+A"
                : "Ctrl/Shift — вибрати кілька товарів";
            ProductSelectionText.Foreground = FindResource(hasSelection ? "AccentBrush" : "MutedBrush") as Brush;

            SelectedBulkEditButton.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            ClearProductSelectionButton.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            SelectedBulkEditButton.IsEnabled = canEdit && hasSelection;
            ClearProductSelectionButton.IsEnabled = hasSelection;
            SelectedMovementsButton.IsEnabled = hasSingleSelection;
            ProductInfoMenuItem.IsEnabled = hasSingleSelection;
            ProductMovementsMenuItem.IsEnabled = hasSingleSelection;
            EditProductButton.IsEnabled = canEdit && hasSelection;
            DeleteProductButton.IsEnabled = canEdit && hasSingleSelection;
            EditProductMenuItem.IsEnabled = canEdit && hasSelection;

            SelectedActionsMenuItem.IsEnabled = canEdit && hasSelection;
            ActivateSelectedMenuItem.IsEnabled = canEdit && hasSelection;
            DeactivateSelectedMenuItem.IsEnabled = canEdit && hasSelection;
            ZeroStockSelectedMenuItem.IsEnabled = canInventory && hasSelection;

            // Example: 3 selected rows give "Змінити обрані (3)" on the edit button and "Масові
            // зміни (3)" on the bulk button; 1 selected row gives "Редагувати".
            string editText = selectedCount > 1 ? "Змінити обрані (" + selectedCount.ToString("N0") + ")" : "Редагувати";
            string bulkText = hasSelection ? "Масові зміни (" + selectedCount.ToString("N0") + ")" : "Масові зміни";
            string selectedBulkText = "Змінити обрані (" + selectedCount.ToString("N0") + ")";
            EditProductMenuItem.Header = selectedCount > 1 ? "Масове редагування обраних…" : "Редагувати товар";
            BulkEditMenuItem.Header = hasSelection ? "Масове редагування обраних (" + selectedCount.ToString("N0") + ")…" : "Масове редагування товарів…";
            if (_modernInterface)
            {
                EditProductButton.Content = ModernUi.IconContent("\uE70F", LocalizationService.T(editText));
                BulkEditButton.Content = ModernUi.IconContent("\uE8A9", LocalizationService.T(bulkText));
                SelectedBulkEditButton.Content = ModernUi.IconContent("\uE8A9", LocalizationService.T(selectedBulkText));
            }
            else
            {
                EditProductButton.Content = editText;
                BulkEditButton.Content = bulkText;
                SelectedBulkEditButton.Content = selectedBulkText;
            }

            // Refreshes the layout because the button labels just changed and their widths feed
            // the footer and toolbar fitting.
            UpdateModernLayout();
        }

        /// <summary>
        /// Before load the Loaded handler performs the first reload, so text changes made earlier
        /// are ignored; afterwards each change restarts the debounce timer.
        /// </summary>
        private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
        }

        /// <summary>
        /// Toggles a product's active flag straight from the grid. The checkbox has already flipped
        /// by the time this runs, so every path that does not save puts it back to the model value.
        /// </summary>
        private async void ProductActiveCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            // Клік по прапорцю не передається далі до DataGrid.
            e.Handled = true;
            var senderBox = sender as CheckBox;
            var product = senderBox == null ? null : senderBox.DataContext as Product;
            if (senderBox == null || product == null)
            {
                return;
            }
            if (!CanEditProducts)
            {
                senderBox.IsChecked = product.IsActive;
                return;
            }

            // The requested value is read before the box is disabled; disabling it blocks a second
            // click while the write is in progress.
            bool requested = senderBox.IsChecked == true;
            senderBox.IsEnabled = false;
            try
            {
                // Локально зберігаємо ID/bool без захоплення DataGrid або рядка UI.
                await Task.Run(() => _repository.SetActive(product.Id, requested, _currentUser?.Id));
                // The model is updated only after the write succeeds, so the revert on failure
                // restores the value the repository still holds.
                product.IsActive = requested;
            }
            catch (Exception error)
            {
                senderBox.IsChecked = product.IsActive;
                MessageBox.Show(
                    System.Windows.Window.GetWindow(this),
                    "Не вдалося змінити активність товару. Інші дані товару не змінено.\n\n" + error.Message,
                    "Товари",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The box is re-enabled according to the permission snapshot, whatever the result
                // of the write.
                senderBox.IsEnabled = CanEditProducts;
            }
        }

        /// <summary>
        /// Opens the editor with null, which creates a new product, and reloads only when the
        /// dialog returns true.
        /// </summary>
        private async void AddButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new ProductEditWindow(_currentUser, null)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            bool? result = window.ShowDialog();
            if (result == true)
            {
                await ReloadAsync();
            }
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            EditSelected();
        }

        private void ProductsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditSelected();
        }

        /// <summary>
        /// Right-clicking an unselected row makes it the only selection, so the context menu acts
        /// on that row; right-clicking an already selected row keeps a multi-row selection; clicks
        /// outside rows change nothing.
        /// </summary>
        private void ProductsGrid_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var row = ItemsControl.ContainerFromElement(ProductsGrid, e.OriginalSource as DependencyObject) as DataGridRow;
            if (row == null)
            {
                return;
            }
            if (row.IsSelected)
            {
                return;
            }

            ProductsGrid.UnselectAll();
            row.IsSelected = true;
            ProductsGrid.SelectedItem = row.Item;
        }

        private void ProductInfoMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            OpenProductInfo();
        }

        /// <summary>
        /// Shows the info window for the selected product and reloads after it closes, since the
        /// data may have changed while it was open.
        /// </summary>
        private async void OpenProductInfo()
        {
            Product product = SelectedProduct;
            if (product == null)
            {
                return;
            }

            var window = new ProductInfoWindow(_currentUser, product.Id)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            window.ShowDialog();
            await ReloadAsync();
        }

        private void ProductMovementsMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedMovements();
        }

        private void SelectedMovementsButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedMovements();
        }

        /// <summary>
        /// Opens the movement history for the single selected product; nothing is reloaded
        /// afterwards.
        /// </summary>
        private void OpenSelectedMovements()
        {
            Product selected = SelectedProduct;
            if (selected == null)
            {
                return;
            }
            var window = new StockMovementsWindow(selected.Id, selected.Name)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            window.ShowDialog();
        }

        private void AllMovementsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Passing null as the product id opens the history for all products.
            var window = new StockMovementsWindow(null, "Усі товари")
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            window.ShowDialog();
        }

        private void EditProductMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            EditSelected();
        }

        /// <summary>
        /// Shared by the edit button, double click, context menu and details pane. Without edit
        /// permission it falls back to the info window. With more than one selection it opens the
        /// bulk editor. Otherwise it edits the single selected product.
        /// </summary>
        private async void EditSelected()
        {
            if (!PermissionService.Has(_currentUser, "products.edit"))
            {
                OpenProductInfo();
                return;
            }

            // The count comes from the deduplicated SelectedProducts, so two selected rows with
            // the same Id still take the single-product path.
            if (SelectedProducts.Count > 1)
            {
                await OpenBulkEditorAsync(ProductBulkEditPreset.None, true);
                return;
            }

            Product selected = SelectedProduct;
            if (selected == null)
            {
                return;
            }
            // Вибраний рядок може бути застарілим, тому перечитуємо
            // поточний стан товару перед показом.
            Product current = _repository.GetById(selected.Id);
            var window = new ProductEditWindow(_currentUser, current)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            bool? result = window.ShowDialog();
            if (result == true)
            {
                await ReloadAsync();
            }
        }

        private async void CategoriesButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "categories.manage"))
            {
                return;
            }
            var window = new CategoriesWindow(_currentUser)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            window.ShowDialog();
            await ReloadAsync();
        }

        private async void BulkEditButton_OnClick(object sender, RoutedEventArgs e)
        {
            await OpenBulkEditorAsync(ProductBulkEditPreset.None, false);
        }

        private async void ActivateSelectedMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            await OpenBulkEditorAsync(ProductBulkEditPreset.Activate, true);
        }

        private async void DeactivateSelectedMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            await OpenBulkEditorAsync(ProductBulkEditPreset.Deactivate, true);
        }

        private async void ZeroStockSelectedMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            await OpenBulkEditorAsync(ProductBulkEditPreset.ZeroStock, true);
        }

        private async Task OpenBulkEditorAsync(ProductBulkEditPreset preset, bool requireSelection)
        {
            if (!PermissionService.Has(_currentUser, "products.edit"))
            {
                return;
            }

            List<long> selectedIds = SelectedProducts.Select(x => x.Id).ToList();
            if (requireSelection && selectedIds.Count == 0)
            {
                MessageBox.Show(System.Windows.Window.GetWindow(this), "Виділіть один або кілька товарів за допомогою Ctrl, Shift або Ctrl+A.", "Масові зміни", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Обнулення залишків потребує права на інвентаризацію.
            if (preset == ProductBulkEditPreset.ZeroStock && !PermissionService.Has(_currentUser, "inventory.count"))
            {
                MessageBox.Show(System.Windows.Window.GetWindow(this), "Для обнулення залишків потрібне право створення та проведення інвентаризацій.", "Масові зміни", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // With no selection, which is allowed only when requireSelection is false, the window
            // receives null rather than an empty list.
            var window = new ProductBulkEditWindow(_currentUser, selectedIds.Count == 0 ? null : selectedIds, preset)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            window.ShowDialog();
            // The list reloads whatever the dialog result, because the bulk window reports nothing
            // back here.
            await ReloadAsync();
        }

        /// <summary>
        /// Deletes the single selected product after a Yes confirmation. Only a SqliteException is
        /// caught; it is reported as a product that other data still refers to, with the advice to
        /// deactivate it instead.
        /// </summary>
        private async void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            Product selected = SelectedProduct;
            if (selected == null)
            {
                return;
            }

            MessageBoxResult confirm = MessageBox.Show(
                "Видалити товар «" + selected.Name + "»?\n\nУ майбутніх версіях товари з історією руху видалятися не будуть — лише архівуватися.",
                "Підтвердження",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                _repository.Delete(selected.Id, _currentUser.Id);
                await ReloadAsync();
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                MessageBox.Show(
                    "Товар не можна видалити, бо на нього вже посилаються інші дані. Зробіть його неактивним.\n\n" + ex.Message,
                    "OutPOSt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// ActivateQuickFilter matches these names against the cards' Tag values, and
        /// RefreshDisplayedProducts has a case for each; All applies no filter.
        /// </summary>
        private enum ProductQuickFilter
        {
            All,
            CriticalStock,
            Inactive,
            Dormant,
            SoonEnding
        }
    }
}
