/*
 * Shows a searchable grid of stock balances and opens movement and product-info dialogs for the
 * selected row. Each keystroke in the search box restarts a 220 ms timer, and its tick calls
 * ReloadAsync; the Loaded event, the refresh button and closing the product-info dialog call it
 * too. ReloadAsync queries up to 1000 rows on a worker thread, and two shared flags keep only one
 * load running, with any request made meanwhile starting another pass. In the modern interface
 * mode, styles are taken from resources and the header controls are moved on every size change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using System.Windows.Threading;

namespace OutPOSt.Views
{
    public partial class StockView : UserControl
    {
        private readonly StockRepository _repository = new StockRepository();
        private readonly User _currentUser;
        private readonly DispatcherTimer _searchTimer;
        private readonly bool _modernInterface;
        /// <summary>
        /// _reloadRunning stays true while ReloadAsync's loop is active; _reloadPending records
        /// that another load was requested, or that a finished result went stale, so the loop runs
        /// again.
        /// </summary>
        private bool _reloadRunning;
        private bool _reloadPending;

        public StockView(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            // Read once and cached, so ApplyInterfaceMode and UpdateModernLayout both act on the
            // mode as it was at construction.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // Debounce: the handler restarts the timer on each text change, so a search runs only
            // after typing pauses for 220 ms.
            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            // Stopping first makes the tick fire once per pause instead of repeating every 220 ms.
            _searchTimer.Tick += async (s, e) => { _searchTimer.Stop(); await ReloadAsync(); };
            // Stops a pending debounce so it does not start a load after the view has left the
            // tree.
            Unloaded += (s, e) => _searchTimer.Stop();
            // The first load happens here rather than in the constructor, because ReloadAsync
            // discards results while IsLoaded is false.
            Loaded += async (s, e) => await ReloadAsync();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;

            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            StockPage.Background = background;
            StockPage.Margin = (Thickness)FindResource("ModernPageMargin");
            StockTitleText.Visibility = Visibility.Visible;
            StockTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            StockTitleText.FontSize = 26;

            StockGrid.Style = FindResource("ModernDataGridStyle") as Style;
            StockGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            StockGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            StockGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            AllMovementsButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RefreshButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SelectedMovementsButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;

            // The immediate call below runs before layout, so it sizes from Width; these hooks
            // redo it once real sizes exist.
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || StockPage == null) return;

            // Before layout ActualWidth is 0 and this falls back to Width; an unset Width is NaN,
            // so width > 0 fails and the wide layout is used. At 850 the layout is compact; at 900
            // it is not.
            var width = ActualWidth > 0 ? ActualWidth : Width;
            var compact = width > 0 && width < 900;
            StockPage.Margin = compact
                ? new Thickness(14)
                : (Thickness)FindResource("ModernPageMargin");

            // Compact: the search box spans both columns and the actions drop to row 2,
            // left-aligned with a top gap. Wide: search in column 0 and actions right-aligned in
            // column 1 of the same row.
            Grid.SetRow(SearchBox, 1);
            Grid.SetColumn(SearchBox, 0);
            Grid.SetColumnSpan(SearchBox, compact ? 2 : 1);
            Grid.SetRow(StockHeaderActions, compact ? 2 : 1);
            Grid.SetColumn(StockHeaderActions, compact ? 0 : 1);
            Grid.SetColumnSpan(StockHeaderActions, compact ? 2 : 1);
            StockHeaderActions.HorizontalAlignment = compact
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Right;
            StockHeaderActions.Margin = compact
                ? new Thickness(0, 8, 0, 0)
                : new Thickness(12, 0, 0, 0);

            Grid.SetRow(SelectedMovementsButton, compact ? 1 : 0);
            Grid.SetColumn(SelectedMovementsButton, compact ? 0 : 1);
            Grid.SetColumnSpan(SelectedMovementsButton, compact ? 2 : 1);
            SelectedMovementsButton.HorizontalAlignment = compact
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Right;
            SelectedMovementsButton.Margin = compact
                ? new Thickness(0, 8, 0, 0)
                : new Thickness(12, 0, 0, 0);
        }

        private async Task ReloadAsync()
        {
            // A call arriving mid-load only sets the flag; the running loop sees it and does
            // another pass, so loads never overlap.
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
                    // Captured on the UI thread before Task.Run, since the TextBox cannot be read
                    // from the worker thread.
                    var query = SearchBox.Text ?? string.Empty;
                    try
                    {
                        // Capped at 1000 rows, so the count and value below cover only the rows
                        // shown.
                        var rows = await Task.Run(() => _repository.SearchBalances(query, limit: 1000));
                        // If the view unloaded while waiting, the result is dropped and the method
                        // exits; the finally still clears _reloadRunning.
                        if (!IsLoaded) return;
                        // The result is stale if another request came in or the text changed
                        // during the query. continue jumps to the while check, which sees the flag
                        // set and queries again.
                        if (_reloadPending || !string.Equals(query, SearchBox.Text ?? string.Empty, StringComparison.Ordinal))
                        {
                            _reloadPending = true;
                            continue;
                        }
                        // The value is the sum of InventoryValue over the returned rows, formatted
                        // N2: rows worth 10.5 and 2 show 12.50.
                        StockGrid.ItemsSource = rows; CountText.Text = "Позицій: " + rows.Count; ValueText.Text = "Вартість показаного залишку: " + rows.Sum(x => x.InventoryValue).ToString("N2") + LocalizationService.T(" грн");
                    }
                    catch (Exception exception)
                    {
                        // The loop repeats only if another request is pending, so a failed load is
                        // not retried by itself.
                        if (IsLoaded) MessageBox.Show("Не вдалося завантажити склад.\n\n" + exception.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                while (_reloadPending && IsLoaded);
            }
            finally
            {
                // Cleared even on early return or an exception; otherwise every later call would
                // only set _reloadPending and no load would ever run.
                _reloadRunning = false;
            }
        }

        private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Text set before Loaded, e.g. during InitializeComponent, is ignored; the Loaded
            // handler does the first load.
            if (!IsLoaded) return;
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancels a pending debounce so it does not fire a second load right after this one.
            _searchTimer.Stop();
            await ReloadAsync();
        }

        private void SelectedMovementsButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedMovements();
        }



        private void StockGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelectedMovements();
        }

        private void StockGrid_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            // Walks up from the clicked element to its row, so the context menu acts on the row
            // under the cursor. A click on a header or empty area gives null and leaves the
            // selection as it is.
            var row = ItemsControl.ContainerFromElement(StockGrid, source) as DataGridRow;
            if (row != null)
            {
                StockGrid.SelectedItem = row.Item;
            }
        }

        private async void ProductInfoMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(StockGrid.SelectedItem is StockBalance row)) return;
            var window = new ProductInfoWindow(_currentUser, row.ProductId) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
            // Runs after the modal dialog closes, so the grid is re-read after anything done in
            // it.
            await ReloadAsync();
        }

        private void MovementsMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedMovements();
        }

        private void OpenSelectedMovements()
        {
            // Nothing selected, or an item that is not a StockBalance, makes this a no-op.
            if (!(StockGrid.SelectedItem is StockBalance row))
                return;

            var window = new StockMovementsWindow(row.ProductId, row.ProductName)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
        }

        private void AllMovementsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Passes null in place of a product id, with the "Усі товари" caption.
            var window = new StockMovementsWindow(null, "Усі товари")
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
        }
    }
}
