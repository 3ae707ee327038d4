/*
 * Implements a modal product search dialog that filters the catalogue by code, name, SKU, barcode,
 * category, price and stock, shows up to a fixed number of matches in a grid, and returns the
 * chosen item through SelectedProduct. Typing, kind check boxes, keys and buttons all lead to
 * ReloadAsync, which lets only one query run at a time and reruns when inputs change mid-query.
 * The query runs on a worker thread, but the results are applied on the UI thread. Choosing
 * reloads the item by id and completes the dialog only once, even if completion is requested
 * repeatedly.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OutPOSt.Models;
using OutPOSt.Data;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    public partial class ProductPickerWindow : Window
    {
        /// <summary>
        /// Used both on the worker thread inside ReloadAsync and on the UI thread in Choose.
        /// </summary>
        private readonly ProductRepository _repository = new ProductRepository();
        private bool _allowServices;
        /// <summary>
        /// Stays false until InitializeItemKinds has assigned the initial check states, so
        /// KindFilter_OnChanged ignores changes raised during construction, when _searchTimer is
        /// not yet created.
        /// </summary>
        private bool _kindReady;
        /// <summary>
        /// Debounce timer for live search: each keystroke restarts it, so a query runs only after
        /// 250 ms without typing.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _searchTimer;
        /// <summary>
        /// Row cap passed to the advanced search; reaching it switches the status text to the
        /// "refine your search" message.
        /// </summary>
        private const int SearchResultLimit = 300;
        /// <summary>
        /// When set and the barcode box is non-empty, the search uses exact barcode lookup and
        /// ignores every other text and numeric filter.
        /// </summary>
        private readonly bool _exactBarcode;
        private readonly User _currentUser;
        private bool _reloadRunning;
        private bool _reloadPending;
        /// <summary>
        /// Created by the run that owns the reload loop; overlapping callers await it so they
        /// resume only after the loop has applied the latest results.
        /// </summary>
        private TaskCompletionSource<bool> _reloadCompletion;
        /// <summary>
        /// Set once by CompleteDialog; later Choose, Cancel and key-handler continuations check it
        /// and do nothing.
        /// </summary>
        private bool _dialogCompletionStarted;
        private readonly bool _modernInterface;

        public Product SelectedProduct { get; private set; }

        public ProductPickerWindow(
            string initialName = null,
            string initialBarcode = null,
            bool exactBarcode = false,
            User currentUser = null,
            bool allowServices = false)
        {
            InitializeComponent();
            // The interface mode is read once here, so a later change to the appearance setting
            // does not restyle an open window.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            _exactBarcode = exactBarcode;
            _currentUser = currentUser;
            // Runs before the initial texts are assigned and before the timer exists, which is why
            // _kindReady guards the kind handler.
            InitializeItemKinds(allowServices);

            if (!string.IsNullOrWhiteSpace(initialName))
            {
                NameBox.Text = initialName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(initialBarcode))
            {
                BarcodeBox.Text = initialBarcode.Trim();
            }

            _searchTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            // Stops before reloading, so the timer ticks once per pause instead of repeating every
            // 250 ms.
            _searchTimer.Tick += async (s, e) =>
            {
                _searchTimer.Stop();
                await ReloadAsync();
            };


            // Performs the first search once the window is loaded, because ReloadAsync does
            // nothing useful before IsLoaded is true. It then focuses the box that was pre-filled,
            // with name taking priority over barcode.
            Loaded += async (s, e) =>
            {
                await ReloadAsync();
                if (!string.IsNullOrWhiteSpace(initialName))
                {
                    NameBox.Focus();
                    NameBox.SelectAll();
                }
                else if (!string.IsNullOrWhiteSpace(initialBarcode))
                {
                    BarcodeBox.Focus();
                    BarcodeBox.SelectAll();
                }
                else
                {
                    NameBox.Focus();
                }
            };

            // Stops a pending debounce, so no tick fires a reload after the window is closed.
            Closed += (s, e) =>
            {
                _searchTimer.Stop();
            };
        }

        /// <summary>
        /// Only replaces styles and button content when the modern interface is active. Otherwise
        /// the XAML defaults stay as they are.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            ProductPickerPage.Background = background;
            ProductPickerPage.Margin = (Thickness)FindResource("ModernPageMargin");

            ProductPickerFilterCard.Style = FindResource("ModernSurfaceStyle") as System.Windows.Style;
            ProductPickerHintText.Style = FindResource("ModernCaptionTextStyle") as System.Windows.Style;
            SearchButton.Style = FindResource("ModernButtonStyle") as System.Windows.Style;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as System.Windows.Style;
            ChooseButton.Style = FindResource("ModernButtonStyle") as System.Windows.Style;

            // All nine filter text boxes get the same modern text box style.
            var filterBoxes = new[]
            {
                CodeBox, NameBox, SkuBox, BarcodeBox, CategoryBox,
                PriceFromBox, PriceToBox, StockFromBox, StockToBox
            };
            foreach (var filterBox in filterBoxes)
            {
                filterBox.Style = FindResource("ModernTextBoxStyle") as System.Windows.Style;
            }

            SearchButton.Content = ModernUi.IconContent("\uE721", LocalizationService.T("Пошук"));
            CancelButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Скасувати"));
            ChooseButton.Content = ModernUi.IconContent("\uE710", LocalizationService.T("Додати"));

            ProductsGrid.Style = FindResource("ModernDataGridStyle") as System.Windows.Style;
            ProductsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as System.Windows.Style;
            ProductsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as System.Windows.Style;
            ProductsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as System.Windows.Style;
        }

        private void InitializeItemKinds(bool allowServices)
        {
            _allowServices = allowServices;
            ItemKindFilters.Visibility = allowServices ? Visibility.Visible : Visibility.Collapsed;

            // Preferences are a bit mask: bit 1 means goods and bit 2 means services. Without
            // services the mask is forced to 1, so goods are always checked and services never
            // are. For example, a stored value of 2 leaves only Services checked.
            var preferences = allowServices
                ? ProductPickerPreferences.Load(_currentUser?.Id ?? 0)
                : 1;

            GoodsBox.IsChecked = (preferences & 1) != 0;
            ServicesBox.IsChecked = allowServices && (preferences & 2) != 0;
            Title = LocalizationService.T(allowServices
                ? "Пошук товарів і послуг"
                : "Пошук товару");
            UpdateStockFilterAvailability();
            _kindReady = true;
        }

        private void UpdateStockFilterAvailability()
        {
            // Stock bounds are enabled only while Goods is checked; ReloadAsync also passes null
            // stock text when it is not.
            var stockFilterEnabled = GoodsBox.IsChecked == true;
            StockFromBox.IsEnabled = StockToBox.IsEnabled = stockFilterEnabled;
            var tooltip = LocalizationService.T("Межі залишку застосовуються лише до товарів.");
            StockFromBox.ToolTip = StockToBox.ToolTip = tooltip;
        }

        /// <summary>
        /// Saves the kind choice per user id, with 0 for no user, and reloads at once instead of
        /// waiting for the debounce.
        /// </summary>
        private async void KindFilter_OnChanged(object sender, RoutedEventArgs e)
        {
            if (!_kindReady)
            {
                return;
            }

            UpdateStockFilterAvailability();
            if (_allowServices)
            {
                ProductPickerPreferences.Save(
                    _currentUser?.Id ?? 0,
                    GoodsBox.IsChecked == true,
                    ServicesBox.IsChecked == true);
            }

            // Kind boxes can change before the window is shown; the first search then happens in
            // the Loaded handler.
            if (!IsLoaded)
            {
                return;
            }

            _searchTimer.Stop();
            await ReloadAsync();
        }

        /// <summary>
        /// Services match only when they are allowed and checked. Goods match whenever Goods is
        /// checked.
        /// </summary>
        private bool MatchesSelectedKinds(Product item)
        {
            return item.IsService
                ? _allowServices && ServicesBox.IsChecked == true
                : GoodsBox.IsChecked == true;
        }

        private async Task ReloadAsync()
        {
            // Only one reload runs at a time. A call that arrives while one is in flight marks a
            // pending rerun, which the running loop picks up, and waits for that loop to finish,
            // so results from overlapping searches never race to fill the grid.
            if (_reloadRunning)
            {
                _reloadPending = true;
                await _reloadCompletion.Task;
                return;
            }

            _reloadRunning = true;
            _reloadCompletion = new TaskCompletionSource<bool>();
            try
            {
                do
                {
                    _reloadPending = false;
                    // With neither kind selected, the grid is cleared and no query runs. The
                    // continue jumps to the loop condition, so a pending rerun is still honoured.
                    if (GoodsBox.IsChecked != true
                        && (!_allowServices || ServicesBox.IsChecked != true))
                    {
                        ProductsGrid.ItemsSource = Array.Empty<Product>();
                        FoundText.Text = LocalizationService.T("Оберіть товари або послуги.");
                        SearchStatusText.Text = string.Empty;
                        continue;
                    }
                    // Invalid numeric text stops the reload without querying. The finally block
                    // still releases the run flag and wakes any waiters.
                    if (!TryOptionalDecimal(PriceFromBox.Text, out var priceFrom)
                        || !TryOptionalDecimal(PriceToBox.Text, out var priceTo)
                        || !TryOptionalDecimal(GoodsBox.IsChecked == true ? StockFromBox.Text : null, out var stockFrom)
                        || !TryOptionalDecimal(GoodsBox.IsChecked == true ? StockToBox.Text : null, out var stockTo))
                    {
                        SearchStatusText.Text = "Перевірте числові межі.";
                        return;
                    }

                    var criteria = new ProductSearchCriteria
                    {
                        IncludeGoods = GoodsBox.IsChecked == true,
                        IncludeServices = _allowServices && ServicesBox.IsChecked == true,
                        InternalCode = CodeBox.Text,
                        Name = NameBox.Text,
                        Sku = SkuBox.Text,
                        Barcode = BarcodeBox.Text,
                        Category = CategoryBox.Text,
                        PriceFrom = priceFrom,
                        PriceTo = priceTo,
                        StockFrom = stockFrom,
                        StockTo = stockTo
                    };
                    // Captured on the UI thread because the worker lambda cannot read the text
                    // box, and it is compared afterwards to detect edits.
                    var exactBarcodeText = BarcodeBox.Text ?? string.Empty;

                    SearchStatusText.Text = string.Empty;
                    // The criteria object is a snapshot of the filters, so edits made while the
                    // query runs do not change it.
                    var items = await Task.Run(() =>
                    {
                        if (!_exactBarcode || string.IsNullOrWhiteSpace(exactBarcodeText))
                        {
                            return _repository.SearchAdvanced(criteria, SearchResultLimit, true)
                                .ToList();
                        }

                        // Exact barcode lookup applies its own active and kind filters because it
                        // does not go through the advanced search criteria.
                        return _repository.GetProductsByBarcodeExact(exactBarcodeText.Trim())
                            .Where(x => x.IsActive
                                && (x.IsService ? criteria.IncludeServices : criteria.IncludeGoods))
                            .ToList();
                    });
                    // The window may have closed while the query ran; in that case results are
                    // dropped and the grid is left untouched.
                    if (!IsLoaded)
                    {
                        return;
                    }
                    // Results are discarded and the loop runs again if a rerun was requested or
                    // the kind, barcode, code, name, SKU or category inputs differ from the
                    // snapshot. The price and stock boxes are not part of this comparison.
                    if (_reloadPending
                        || criteria.IncludeGoods != (GoodsBox.IsChecked == true)
                        || criteria.IncludeServices != (_allowServices && ServicesBox.IsChecked == true)
                        || !string.Equals(exactBarcodeText, BarcodeBox.Text ?? string.Empty, StringComparison.Ordinal)
                        || !string.Equals(criteria.InternalCode ?? string.Empty, CodeBox.Text ?? string.Empty, StringComparison.Ordinal)
                        || !string.Equals(criteria.Name ?? string.Empty, NameBox.Text ?? string.Empty, StringComparison.Ordinal)
                        || !string.Equals(criteria.Sku ?? string.Empty, SkuBox.Text ?? string.Empty, StringComparison.Ordinal)
                        || !string.Equals(criteria.Category ?? string.Empty, CategoryBox.Text ?? string.Empty, StringComparison.Ordinal))
                    {
                        _reloadPending = true;
                        continue;
                    }
                    ProductsGrid.ItemsSource = items;

                    // The truncation message appears only outside exact barcode mode. For example,
                    // 300 rows gives the "first 300" text and 299 rows gives the plain count.
                    FoundText.Text = items.Count >= SearchResultLimit && !_exactBarcode
                        ? "Показано перші " + SearchResultLimit + " позицій — уточніть пошук."
                        : "Знайдено позицій: " + items.Count;

                    // Selecting the first row lets Enter in the grid or the Down key move straight
                    // onto a result.
                    if (items.Count > 0)
                    {
                        ProductsGrid.SelectedIndex = 0;
                        ProductsGrid.ScrollIntoView(items[0]);
                    }
                }
                while (_reloadPending && IsLoaded);
            }
            catch (Exception ex)
            {
                // Errors are shown only while the window is still loaded. The loop stops there and
                // any pending rerun is not performed.
                if (IsLoaded)
                {
                    SearchStatusText.Text = "Помилка пошуку: " + ex.Message;
                }
            }
            finally
            {
                // Clears the running flag before signalling completion, so awaiting callers resume
                // with no reload marked as active.
                var completion = _reloadCompletion;
                _reloadRunning = false;
                completion.TrySetResult(true);
            }
        }

        /// <summary>
        /// Live search only applies when its check box is on; otherwise Enter, Down or the search
        /// button trigger the query.
        /// </summary>
        private void FilterBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded || LiveSearchBox.IsChecked != true)
            {
                return;
            }
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private async void FilterBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // After any await the dialog may already be completing or closed, so the handler must
            // not touch focus or call Choose.
            bool Focused() => !_dialogCompletionStarted && IsLoaded;
            // Down runs the search immediately, then moves focus into the grid with a row
            // selected.
            if (e.Key == Key.Down)
            {
                e.Handled = true;
                _searchTimer.Stop();
                await ReloadAsync();
                if (!Focused())
                {
                    return;
                }
                ProductsGrid.Focus();
                if (ProductsGrid.SelectedIndex < 0 && ProductsGrid.Items.Count > 0)
                {
                    ProductsGrid.SelectedIndex = 0;
                }

                return;
            }

            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                e.Handled = true;
                _searchTimer.Stop();
                await ReloadAsync();
                if (!Focused())
                {
                    return;
                }
                // Enter chooses automatically when exactly one row matches; otherwise the user
                // picks in the grid.
                if (ProductsGrid.Items.Count == 1)
                {
                    Choose();
                }
                else
                {
                    ProductsGrid.Focus();
                }
            }
        }

        /// <summary>
        /// Handled in the tunnelling preview event, so the shortcuts work whichever control
        /// currently has focus.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                CodeBox.Focus();
                CodeBox.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.F3)
            {
                NameBox.Focus();
                NameBox.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.F4)
            {
                BarcodeBox.Focus();
                BarcodeBox.SelectAll();
                e.Handled = true;
            }
        }

        private async void SearchButton_OnClick(object sender, RoutedEventArgs e)
        {
            _searchTimer.Stop();
            await ReloadAsync();
        }

        private void ChooseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Choose();
        }

        private void ProductsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Choose();
        }

        private void ProductsGrid_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // WPF keeps the existing selection when a context menu opens.
            // The item under the pointer must therefore be selected explicitly.
            var row = ItemsControl.ContainerFromElement(
                ProductsGrid,
                e.OriginalSource as DependencyObject) as DataGridRow;
            // A right-click outside any row, such as on a header or empty space, finds no row and
            // changes nothing.
            if (row is null)
            {
                return;
            }

            row.IsSelected = true;
            row.Focus();
        }

        private async void ProductCardMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(ProductsGrid.SelectedItem is Product selectedItem))
            {
                return;
            }

            // The id is kept because the reload below replaces the grid items with new instances,
            // so the old object cannot be reselected.
            var selectedProductId = selectedItem.Id;
            var dialog = new ProductInfoWindow(_currentUser, selectedProductId)
            {
                Owner = this
            };
            dialog.ShowDialog();

            // A saved stock movement may have changed the listed values.
            // Re-run the query to keep the visible result consistent with the database.
            await ReloadAsync();

            // Reselects the same product by id if it still matches the current filters after the
            // refresh.
            var refreshedItem = ProductsGrid.Items.OfType<Product>()
                .FirstOrDefault(x => x.Id == selectedProductId);
            if (refreshedItem != null)
            {
                ProductsGrid.SelectedItem = refreshedItem;
                ProductsGrid.ScrollIntoView(refreshedItem);
            }
        }

        private void ProductsGrid_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Return)
            {
                return;
            }

            // Enter with nothing selected picks the first row, so a non-empty grid always yields a
            // choice.
            if (ProductsGrid.SelectedItem == null && ProductsGrid.Items.Count > 0)
            {
                ProductsGrid.SelectedIndex = 0;
            }

            Choose();
            e.Handled = true;
        }

        private void Choose()
        {
            // Ignores calls after the dialog has already started completing.
            if (_dialogCompletionStarted)
            {
                return;
            }

            var selected = ProductsGrid.SelectedItem as Product;
            if (selected == null)
            {
                return;
            }

            // Returned Product is a fresh committed load.
            var committedProduct = _repository.GetById(selected.Id);
            // The choice is silently ignored if the product has disappeared, become inactive or is
            // now of a kind that is unchecked.
            if (committedProduct is null
                || !committedProduct.IsActive
                || !MatchesSelectedKinds(committedProduct))
            {
                return;
            }

            SelectedProduct = committedProduct;
            CompleteDialog(true);
        }

        private void CompleteDialog(bool result)
        {
            // A double click or a repeated Enter may request completion twice
            // before the modal frame unwinds. Only the first request is meaningful.
            if (_dialogCompletionStarted)
            {
                return;
            }
            // The flag is set before DialogResult is assigned, because that assignment can close
            // the window and start re-entrant events.
            _dialogCompletionStarted = true;

            try
            {
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                // DialogResult can only be set while the window is shown as a dialog;
                // otherwise the window is simply closed.
                Close();
            }
        }

        /// <summary>
        /// Empty or whitespace text means "no bound" and counts as valid, with a null value. Spaces
        /// are removed and a comma becomes a dot before invariant parsing: "1 234,5" becomes
        /// "1234.5" and parses to 1234.5, while "1.234,5" becomes "1.234.5" and fails.
        /// </summary>
        private static bool TryOptionalDecimal(string text, out decimal? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            var normalized = text.Trim().Replace(" ", string.Empty).Replace(',', '.');
            if (!decimal.TryParse(
                normalized,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var parsed))
            {
                return false;
            }

            value = parsed;
            return true;
        }

        /// <summary>
        /// Cancel goes through the same single-completion path, so it cannot override a choice that
        /// has already been made.
        /// </summary>
        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            CompleteDialog(false);
        }
    }
}
