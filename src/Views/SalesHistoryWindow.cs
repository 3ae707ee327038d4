/*
 * Drives a sales-history window whose sales and receipts tabs share one sales list and whose
 * products tab shows sold items for a date range and optional product search. Date pickers, day
 * buttons, refresh and search all go through ReloadAsync, which queries the repository off the UI
 * thread and merges overlapping requests into further passes. Each open, print or return action
 * fetches the sale again by Id before acting. The fiscal and MiniT400 status strings on a sale
 * decide whether a return, a fiscal retry or a device copy is allowed. The _loaded,
 * _reloadRunning, _reloadPending and _receiptPrintBusy flags are shared by these handlers and are
 * only touched on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class SalesHistoryWindow : Window
    {
        /// <summary>
        /// Every query and every GetById lookup in the window goes through this one repository
        /// instance.
        /// </summary>
        private readonly SaleRepository _repository = new SaleRepository();
        private readonly User _currentUser;
        private readonly FiscalReceiptProcessor _fiscalReceiptProcessor = new FiscalReceiptProcessor();
        private readonly MiniT400Service _miniT400Service = new MiniT400Service();
        /// <summary>
        /// Stays false until the window's Loaded event, so date changes made in the constructor do
        /// not start a reload; ShowDayAsync also clears it for a moment to hold back the picker
        /// handler.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Set while a ReloadAsync loop is active; any ReloadAsync call made meanwhile only sets
        /// _reloadPending and returns at once.
        /// </summary>
        private bool _reloadRunning;
        /// <summary>
        /// Asks the running reload loop for one more pass, because the inputs it loaded with may no
        /// longer match the screen.
        /// </summary>
        private bool _reloadPending;
        /// <summary>
        /// Blocks a second receipt print while one is in progress, and keeps the print button
        /// disabled through the selection handler.
        /// </summary>
        private bool _receiptPrintBusy;
        private readonly bool _modernInterface;

        public SalesHistoryWindow(User currentUser)
        {
            // The user is stored before the permission checks below read it.
            _currentUser = currentUser;
            InitializeComponent();
            MiniT400PaymentProgressPresenter.Attach(this, SalesHistoryHeaderGrid);
            // Must be set before ApplyInterfaceMode runs, because that method returns at once when
            // the flag is false.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // Return needs "sales.return"; the click handler checks this permission again.
            ReturnButton.IsEnabled = PermissionService.Has(_currentUser, "sales.return");
            // The retry button is enabled for either permission, but the click handler later also
            // demands "prro.manage" for the non-MiniT400 path.
            RetryFiscalButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage") || PermissionService.Has(_currentUser, "rro.minit400.manage");
            // Both pickers start on today, so the first load covers one day; _loaded is still
            // false, so these assignments start no reload.
            FromDatePicker.SelectedDate = DateTime.Today;
            ToDatePicker.SelectedDate = DateTime.Today;
            Loaded += async (s, e) =>
            {
                // _loaded is set before the first reload so that later picker changes reload, and
                // this handler runs exactly one initial load.
                _loaded = true;
                await ReloadAsync().ConfigureAwait(true);
            };
        }


        /// <summary>
        /// Restyles the page only in modern mode; in classic mode the XAML styles stay as they are.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;

            Brush pageBackground = FindResource("BgBrush") as Brush;
            Background = pageBackground;
            SalesHistoryPage.Background = pageBackground;
            SalesHistoryPage.Margin = (Thickness)FindResource("ModernPageMargin");
            SalesHistoryTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            SalesHistoryTitleText.FontSize = 26;
            SalesHistorySubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            SalesHistoryTabs.Style = FindResource("ModernTabControlStyle") as Style;
            foreach (TabItem tab in new[] { SalesTab, ProductsTab, ReceiptsTab })
                tab.Style = FindResource("ModernTabItemStyle") as Style;

            foreach (DataGrid grid in new[] { SalesGrid, ProductHistoryGrid, ReceiptsGrid })
                ApplyModernGrid(grid);

            TodayButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            PreviousDayButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            NextDayButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
            ReturnButton.Style = FindResource("ModernButtonStyle") as Style;
            RetryFiscalButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ProductSearchButton.Style = FindResource("ModernButtonStyle") as Style;
            ProductSearchClearButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            PrintReceiptCopyButton.Style = FindResource("ModernButtonStyle") as Style;
            ProductSearchBox.Style = FindResource("ModernTextBoxStyle") as Style;
            TodayButton.Content = ModernUi.IconContent("\uE787", LocalizationService.T("Сьогодні"));
            RefreshButton.Content = ModernUi.IconContent("\uE72C", LocalizationService.T("Оновити"));
            ReturnButton.Content = ModernUi.IconContent("\uE8BB", LocalizationService.T("Оформити повернення"));
            RetryFiscalButton.Content = ModernUi.IconContent("\uE72C", LocalizationService.T("Перевірити фіскалізацію"));
            ProductSearchButton.Content = ModernUi.IconContent("\uE721", LocalizationService.T("Знайти"));
            ProductSearchClearButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Скинути"));
            PrintReceiptCopyButton.Content = ModernUi.IconContent("\uE749", LocalizationService.T("Друк чека"));

            // Layout is recalculated on every resize and again on Loaded, when ActualWidth first
            // holds the real width.
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
        }

        /// <summary>
        /// Applies the same four modern styles to each of the three grids.
        /// </summary>
        private void ApplyModernGrid(DataGrid grid)
        {
            grid.Style = FindResource("ModernDataGridStyle") as Style;
            grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
        }

        /// <summary>
        /// Switches the filter panel between a side layout and a stacked layout by window width.
        /// Example: at 1000 px the filters go to row 1, column 0, spanning 2 columns, aligned left
        /// with a 10 px top margin; at 1300 px they sit in row 0, column 1, aligned right.
        /// ActualWidth is 0 before layout, and that counts as not stacked.
        /// </summary>
        private void UpdateModernLayout()
        {
            if (!_modernInterface || SalesHistoryPage == null) return;
            // The width must be above zero, so the first call before layout does not force the
            // stacked form.
            bool stacked = ActualWidth > 0 && ActualWidth < 1120;
            SalesHistoryPage.Margin = stacked ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
            Grid.SetRow(SalesHistoryFilters, stacked ? 1 : 0);
            Grid.SetColumn(SalesHistoryFilters, stacked ? 0 : 1);
            Grid.SetColumnSpan(SalesHistoryFilters, stacked ? 2 : 1);
            SalesHistoryFilters.HorizontalAlignment = stacked ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            SalesHistoryFilters.Margin = stacked ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        }

        /// <summary>
        /// Loads sales, sold products and totals for the picked range, and merges calls that
        /// overlap. A call made while a load is running sets _reloadPending and returns without
        /// waiting, so its caller's await finishes before the data arrives. The running loop then
        /// does another pass. Results are shown only if nothing changed during the query.
        /// </summary>
        private async System.Threading.Tasks.Task ReloadAsync()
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
                    // Cleared at the start of each pass, so only requests that arrive during this
                    // pass's await cause another pass.
                    _reloadPending = false;
                    // A missing From means today and a missing To means From, so cleared pickers
                    // give a one-day range.
                    DateTime from = FromDatePicker.SelectedDate ?? DateTime.Today;
                    DateTime to = ToDatePicker.SelectedDate ?? from;
                    // A backwards range clears all three grids and exits the loop for good; no
                    // await has happened since the flag was cleared, so no pending request can be
                    // lost here.
                    if (from.Date > to.Date)
                    {
                        HistorySummaryText.Text = ReceiptsSummaryText.Text = ProductHistorySummaryText.Text = "Дата «від» не може бути пізнішою за дату «до».";
                        SalesGrid.ItemsSource = null;
                        ReceiptsGrid.ItemsSource = null;
                        ProductHistoryGrid.ItemsSource = null;
                        return;
                    }
                    // Selection and search text are read before the await, so the saved selection
                    // can be restored and the search text compared after the query returns.
                    long? selectedId = (SalesGrid.SelectedItem as Sale)?.Id;
                    long? selectedSaleItemId = (ProductHistoryGrid.SelectedItem as SaleProductHistoryRow)?.SaleItemId;
                    string productSearch = (ProductSearchBox.Text ?? string.Empty).Trim();
                    HistorySummaryText.Text = ReceiptsSummaryText.Text = "Завантаження історії…";
                    ProductHistorySummaryText.Text = "Завантаження проданих товарів…";

                    try
                    {
                        (List<Sale> Sales, List<SaleProductHistoryRow> Products, SalesHistoryTotals Totals) loaded = await System.Threading.Tasks.Task.Run(() => (
                            _repository.GetSalesByPeriod(from, to, 5000),
                            _repository.GetSoldProductsByPeriod(from, to, productSearch, 20000),
                            _repository.GetHistoryTotalsByPeriod(from, to))).ConfigureAwait(true);
                        List<Sale> sales = loaded.Sales;
                        List<SaleProductHistoryRow> products = loaded.Products;
                        // If the window closed during the query, the results are thrown away and
                        // the loop ends.
                        if (!IsLoaded) return;
                        DateTime currentFrom = FromDatePicker.SelectedDate ?? DateTime.Today;
                        DateTime currentTo = ToDatePicker.SelectedDate ?? currentFrom;
                        // Results are stale if another reload was asked for, or if the pickers or
                        // search text changed during the query. In that case the pass is marked
                        // pending and `continue` goes to the loop condition, which runs the loop
                        // again without showing anything.
                        if (_reloadPending || currentFrom.Date != from.Date || currentTo.Date != to.Date ||
                            !string.Equals((ProductSearchBox.Text ?? string.Empty).Trim(), productSearch, StringComparison.Ordinal))
                        {
                            _reloadPending = true;
                            continue;
                        }

                        // Both grids share the same list, so one Sale object can be selected in
                        // each.
                        SalesGrid.ItemsSource = sales;
                        ReceiptsGrid.ItemsSource = sales;
                        ProductHistoryGrid.ItemsSource = products;
                        // The main summary is built from the totals query together with the number
                        // of sales rows actually loaded.
                        string summary = SalesHistoryPresentation.Summary(loaded.Totals, sales.Count);
                        HistorySummaryText.Text = summary;
                        ReceiptsSummaryText.Text = summary;
                        // Shows product row count, the sum of LineTotal and the sum of
                        // ReturnedAmount, adds the search term when there is one, and adds a
                        // truncation note once the count reaches the 20000 query cap, even when
                        // exactly 20000 rows exist.
                        ProductHistorySummaryText.Text = "Проданих позицій: " + products.Count.ToString() + " · сума: " + products.Sum(x => x.LineTotal).ToString("N2") + LocalizationService.T(" грн") + " · повернено: " + products.Sum(x => x.ReturnedAmount).ToString("N2") + LocalizationService.T(" грн") + (string.IsNullOrWhiteSpace(productSearch) ? string.Empty : " · пошук: «" + productSearch + "»") + (products.Count >= 20000 ? " · показано перші 20000 позицій" : string.Empty);

                        // Selection is restored by Id because the reload returns new objects; if
                        // the sale is no longer in range, the first row is selected.
                        Sale reselected = selectedId.HasValue ? sales.FirstOrDefault(x => x.Id == selectedId.Value) : null;
                        if (reselected != null) SalesGrid.SelectedItem = reselected;
                        else if (sales.Count > 0) SalesGrid.SelectedIndex = 0;
                        if (reselected != null) ReceiptsGrid.SelectedItem = reselected;
                        else if (sales.Count > 0) ReceiptsGrid.SelectedIndex = 0;
                        // Product rows are matched by SaleItemId, because one sale can appear as
                        // several rows.
                        SaleProductHistoryRow reselectedProduct = selectedSaleItemId.HasValue ? products.FirstOrDefault(x => x.SaleItemId == selectedSaleItemId.Value) : null;
                        if (reselectedProduct != null) ProductHistoryGrid.SelectedItem = reselectedProduct;
                        else if (products.Count > 0) ProductHistoryGrid.SelectedIndex = 0;
                    }
                    catch (Exception ex)
                    {
                        // Errors are shown only while the window is open; the loop then repeats
                        // only if another pass was asked for.
                        if (IsLoaded) MessageBox.Show(
                            "Не вдалося завантажити історію продажів.\n\n" + ex.Message,
                            "Історія продажів", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                } while (_reloadPending && IsLoaded);
            }
            finally
            {
                _reloadRunning = false;
            }
        }

        private async void DatePicker_OnSelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored before Loaded, and while ShowDayAsync sets both pickers.
            if (_loaded) await ReloadAsync().ConfigureAwait(true);
        }

        private async void TodayButton_OnClick(object sender, RoutedEventArgs e)
        {
            await ShowDayAsync(DateTime.Today).ConfigureAwait(true);
        }

        private async void PreviousDayButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The neighbouring day is worked out from From alone, so a multi-day range becomes a
            // single day.
            await ShowDayAsync(SalesHistoryPresentation.AdjacentDay(FromDatePicker.SelectedDate ?? DateTime.Today, -1)).ConfigureAwait(true);
        }

        private async void NextDayButton_OnClick(object sender, RoutedEventArgs e)
        {
            await ShowDayAsync(SalesHistoryPresentation.AdjacentDay(FromDatePicker.SelectedDate ?? DateTime.Today, 1)).ConfigureAwait(true);
        }

        /// <summary>
        /// Sets both pickers to one day but reloads only once. With _loaded cleared, the picker
        /// handler skips its reloads. Example: From=To=10th and Next: setting From to the 11th
        /// while To is still the 10th would otherwise reload a backwards range and show the
        /// date-order error.
        /// </summary>
        private async System.Threading.Tasks.Task ShowDayAsync(DateTime day)
        {
            bool oldLoaded = _loaded;
            _loaded = false;
            try
            {
                FromDatePicker.SelectedDate = day.Date;
                ToDatePicker.SelectedDate = day.Date;
            }
            finally
            {
                // Restored in finally, so an exception from the pickers does not leave later date
                // changes ignored.
                _loaded = oldLoaded;
            }

            // Before Loaded no reload is made here, because the Loaded handler will load anyway.
            if (oldLoaded) await ReloadAsync().ConfigureAwait(true);
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            await ReloadAsync().ConfigureAwait(true);
        }

        private void SalesGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelected();
        }

        private void OpenButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelected();
        }

        private void OpenReceiptButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedReceipt();
        }

        private void ReceiptsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelectedReceipt();
        }

        private void ProductHistoryGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelectedProductSale();
        }

        private void OpenProductSaleButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedProductSale();
        }

        private async void ProductSearchButton_OnClick(object sender, RoutedEventArgs e)
        {
            await ReloadAsync().ConfigureAwait(true);
        }

        private async void ProductSearchClearButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Clearing the box alone does not reload; the explicit reload applies the empty
            // search.
            ProductSearchBox.Clear();
            await ReloadAsync().ConfigureAwait(true);
        }

        private async void ProductSearchBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Marked handled so Enter does not also reach other handlers.
            e.Handled = true;
            await ReloadAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Fetches the sale again by Id instead of opening the grid row object; if the lookup
        /// returns null nothing opens. The details dialog is modal and owned by this window.
        /// </summary>
        private void OpenSelected()
        {
            if (!(SalesGrid.SelectedItem is Sale summary)) return;
            Sale sale = _repository.GetById(summary.Id);
            if (sale == null) return;
            new SaleDetailsWindow(sale, _currentUser) { Owner = this }.ShowDialog();
        }



        /// <summary>
        /// Same as OpenSelected, but reads the receipts grid, which can have a different selection
        /// from the same list.
        /// </summary>
        private void OpenSelectedReceipt()
        {
            if (!(ReceiptsGrid.SelectedItem is Sale summary)) return;
            Sale sale = _repository.GetById(summary.Id);
            if (sale == null) return;
            new SaleDetailsWindow(sale, _currentUser) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Product rows carry the parent SaleId, which is used to open the whole sale.
        /// </summary>
        private void OpenSelectedProductSale()
        {
            if (!(ProductHistoryGrid.SelectedItem is SaleProductHistoryRow row)) return;
            Sale sale = _repository.GetById(row.SaleId);
            if (sale == null) return;
            new SaleDetailsWindow(sale, _currentUser) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Also called with null arguments from finally blocks to recompute button states; the
        /// arguments are never read.
        /// </summary>
        private void ReceiptsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Sale selected = ReceiptsGrid.SelectedItem as Sale;
            bool hasSelection = selected != null;
            PrintReceiptCopyButton.IsEnabled = hasSelection && !_receiptPrintBusy;
            OpenReceiptButton.IsEnabled = hasSelection;
            // The device-copy button needs a MiniT400 status of "Done" (any case) and a stored
            // receipt number; the null check on the left makes reading selected safe.
            MiniKsefInstructionsButton.IsEnabled = hasSelection &&
                string.Equals(selected.MiniT400Status, "Done", StringComparison.OrdinalIgnoreCase) &&
                selected.MiniT400ReceiptNumber.HasValue;
        }

        private async void PrintReceiptCopyButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Stops a second print while a preview or device copy is still running.
            if (_receiptPrintBusy) return;

            if (!(ReceiptsGrid.SelectedItem is Sale summary))
            {
                MessageBox.Show("Виберіть чек.", "Чеки", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                _receiptPrintBusy = true;
                PrintReceiptCopyButton.IsEnabled = false;
                // Uses fresh data from the repository for the print; a missing sale goes to the
                // catch as an error.
                Sale sale = _repository.GetById(summary.Id);
                if (sale == null) throw new InvalidOperationException("Продаж не знайдено в локальній базі.");

                var choice = new ReceiptPrintChoiceWindow(sale, _currentUser) { Owner = this };
                // A cancelled choice dialog returns here, and finally still clears the busy flag.
                if (!(choice.ShowDialog() ?? false)) return;
                if (choice.RequestMiniCopy)
                {
                    // The policy is checked again here even though the choice window offered the
                    // option; a refusal goes to the warning box.
                    if (!ReceiptFiscalCopyPolicy.Evaluate(sale).CanRequestMiniCopy)
                        throw new InvalidOperationException("Фіскальна копія недоступна.");
                    await PrintMiniOriginalCopyAsync(sale).ConfigureAwait(true);
                    return;
                }

                decimal? previewDocumentNumber = null;
                // The preview is taken with a null document number, and the print settings are
                // loaded for each print.
                var preview = MerchandiseReceipt.Capture(sale, previewDocumentNumber);
                var previewWindow = new ReceiptPrintPreviewWindow(preview, new ReceiptPrintSettingsService(null).Load(), true)
                {
                    Owner = this
                };
                if (previewWindow.ShowDialog() ?? false)
                    ReceiptsSummaryText.Text = LocalizationService.T("Товарний чек передано в чергу Windows.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    LocalizationService.T("Не вдалося передати товарний чек принтеру. Продаж не змінено. Перевірте чергу Windows перед повторним друком.") + "\n\n" + ex.Message,
                    LocalizationService.T("Друк чека"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _receiptPrintBusy = false;
                // Called with nulls to turn the print button back on according to the current
                // selection.
                ReceiptsGrid_OnSelectionChanged(null, null);
            }
        }

        private async void MiniKsefInstructionsButton_OnClick(object sender, RoutedEventArgs e)
        {
            Sale sale = ReceiptsGrid.SelectedItem as Sale;
            // Evaluate gets the raw selection, which may be null; the copy runs only when the
            // policy allows it.
            if (ReceiptFiscalCopyPolicy.Evaluate(sale).CanRequestMiniCopy)
                await PrintMiniOriginalCopyAsync(sale).ConfigureAwait(true);
        }

        /// <summary>
        /// Asks the device to reprint its last receipt under the sale's stored receipt number. A
        /// sale without a number is ignored.
        /// </summary>
        private async System.Threading.Tasks.Task PrintMiniOriginalCopyAsync(Sale sale)
        {
            if (sale == null || !sale.MiniT400ReceiptNumber.HasValue) return;
            // The checked cast throws OverflowException for a negative number or one above
            // uint.MaxValue, before the button is disabled and outside the try below, so the
            // caller gets the exception.
            uint number = checked((uint)sale.MiniT400ReceiptNumber.Value);
            MiniKsefInstructionsButton.IsEnabled = false;
            try
            {
                // The device call runs on a thread-pool thread so the window stays responsive
                // while it waits.
                await System.Threading.Tasks.Task.Run(() => _miniT400Service.PrintLastReceiptCopy(number)).ConfigureAwait(true);
                ReceiptsSummaryText.Text = "Команду OF прийнято: MINI-T400ME друкує копію останнього чека №" + number + ".";
            }
            catch (Exception ex)
            {
                // On failure the message includes manual steps on the device for the same receipt
                // number, as an information box and not an error.
                MessageBox.Show(ex.Message + "\n\nДля копії з КСЕФ на MINI-T400ME введіть 777, податковий пароль, оберіть «По чеках» і вкажіть №" + number + " як початковий та кінцевий.",
                    "Копія чека з MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                // Turns the copy and print buttons back on according to the current selection,
                // whether the copy worked or failed.
                ReceiptsGrid_OnSelectionChanged(null, null);
            }
        }

        private async void ReturnButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Permission is checked again at click time, not only through the button state set in
            // the constructor.
            if (!PermissionService.Has(_currentUser, "sales.return"))
            {
                MessageBox.Show("Недостатньо прав для оформлення повернення.");
                return;
            }
            if (!(SalesGrid.SelectedItem is Sale summary))
            {
                MessageBox.Show("Виберіть чек.");
                return;
            }
            // Fresh data is needed because the statuses checked below may have changed since the
            // last reload.
            Sale sale = _repository.GetById(summary.Id);
            if (sale == null) return;
            // A blank fiscal status means no fiscal receipt is involved and the return is allowed;
            // any other value besides "Done" blocks the return.
            if (!string.IsNullOrWhiteSpace(sale.FiscalStatus) && !string.Equals(sale.FiscalStatus, "Done", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Початковий продаж має незавершений стан ПРРО: " + sale.FiscalStatusDisplay + ".\n\nСпочатку дозвірте цей чек через «Повторити / перевірити ПРРО» або Recovery Center. Фіскальне повернення можна створювати лише від підтвердженого початкового чека.",
                    "ПРРО / повернення", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The same rule as above, applied to the MiniT400 status.
            if (!string.IsNullOrWhiteSpace(sale.MiniT400Status) && !string.Equals(sale.MiniT400Status, "Done", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Початковий продаж має незавершений стан MINI-T400ME: " + sale.MiniT400StatusDisplay + ".\n\nПовернення можна створювати лише від підтвердженого апаратного чека. Якщо стан NeedsReview — звірте чек безпосередньо на РРО.",
                    "MINI-T400ME / повернення", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The list is reloaded only when the return dialog reports success.
            if (new SaleReturnWindow(sale, _currentUser) { Owner = this }.ShowDialog() ?? false)
                await ReloadAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Uses the grid row as loaded, without fetching it again. A sale with any MiniT400 status
        /// is never retried here; it only gets an explanation. Other sales can be retried only with
        /// "prro.manage" and only while not "Done".
        /// </summary>
        private async void RetryFiscalButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(SalesGrid.SelectedItem is Sale summary))
            {
                MessageBox.Show("Виберіть продаж.");
                return;
            }

            // Three cases: "Done" shows the receipt number if there is one, "Pending" points to
            // finishing pending documents elsewhere, and any other status shows a warning with the
            // last error.
            if (!string.IsNullOrWhiteSpace(summary.MiniT400Status))
            {
                if (string.Equals(summary.MiniT400Status, "Done", StringComparison.OrdinalIgnoreCase))
                    MessageBox.Show("Цей продаж уже фіскалізовано через MINI-T400ME" + (summary.MiniT400ReceiptNumber.HasValue ? ": чек №" + summary.MiniT400ReceiptNumber.Value + "." : "."),
                        "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
                else if (string.Equals(summary.MiniT400Status, "Pending", StringComparison.OrdinalIgnoreCase))
                    MessageBox.Show("Чек MINI-T400ME ще не запускався. Відкрийте розділ «РРО MINI-T400» → «Завершити очікуючі». Після підтвердження OutPOSt безпечно запустить лише Pending-документи.",
                        "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show("Продаж MINI-T400ME має стан «" + summary.MiniT400Status + "».\n\nПісля невизначеного результату апаратний чек не можна повторювати автоматично. Звірте фактичний чек на РРО.\n\n" + (summary.MiniT400LastError ?? string.Empty),
                        "MINI-T400ME — потрібна увага", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Needed because the button can be enabled by "rro.minit400.manage" alone.
            if (!PermissionService.Has(_currentUser, "prro.manage"))
            {
                MessageBox.Show("Недостатньо прав для повторної фіскалізації CheckBox.");
                return;
            }
            if (string.Equals(summary.FiscalStatus, "Done", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Цей чек уже фіскалізовано" + (string.IsNullOrWhiteSpace(summary.FiscalCode) ? "." : ": " + summary.FiscalCode + "."), "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Disabled during the attempt so a second click cannot start a parallel fiscalization
            // of the same sale.
            RetryFiscalButton.IsEnabled = false;
            try
            {
                FiscalizationResult result = await _fiscalReceiptProcessor.TryFiscalizeSaleAsync(summary.Id, true).ConfigureAwait(true);
                // Reloaded before the message box so the grid already shows the new status when
                // the result appears.
                await ReloadAsync().ConfigureAwait(true);
                // Fiscalized results use Information, results that need review use Warning, and
                // all others use Information.
                MessageBox.Show(result.Message, "ПРРО / CheckBox", MessageBoxButton.OK, result.IsFiscalized ? MessageBoxImage.Information : (result.NeedsReview ? MessageBoxImage.Warning : MessageBoxImage.Information));
            }
            catch (Exception ex)
            {
                // Reloaded on failure too, because the attempt may have changed the stored status
                // before it threw.
                await ReloadAsync().ConfigureAwait(true);
                MessageBox.Show("Не вдалося повторити фіскалізацію.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restores the same permission rule used in the constructor, whatever the result.
                RetryFiscalButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage") || PermissionService.Has(_currentUser, "rro.minit400.manage");
            }
        }

        private void ReturnsHistoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            new ReturnsHistoryWindow(_currentUser) { Owner = this }.ShowDialog();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
