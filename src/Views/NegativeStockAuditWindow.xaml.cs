/*
 * Runs a negative-stock analysis on a background thread, shows the resulting rows in a filterable
 * grid, and lets a super-admin turn checked rows into inventory count drafts. ReloadAsync gets a
 * report from NegativeStockAuditService, rebuilds the row collection and subscribes to each row's
 * PropertyChanged so the selection counter stays current. FilterRow combines the cause combo box
 * with a free-text query and applies the result to the collection's default view. The _loading
 * flag and SetBusy together block re-entry and drive button enablement, and UpdateSelection
 * recomputes the counters and the allowed actions after every change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public partial class NegativeStockAuditWindow : Window
    {
        private readonly User _currentUser;
        private readonly bool _modernInterface;
        private readonly NegativeStockAuditService _service = new NegativeStockAuditService();
        /// <summary>
        /// Replaced with a new collection on each successful reload, so handlers attached to the
        /// previous rows must be removed first.
        /// </summary>
        private ObservableCollection<NegativeStockAuditRow> _rows = new ObservableCollection<NegativeStockAuditRow>();
        /// <summary>
        /// Null until the first successful load; every user of the view checks for that.
        /// </summary>
        private ICollectionView _view;
        /// <summary>
        /// Stays null until an analysis succeeds; export is enabled only once it is set, and a
        /// failed reload keeps the previous report.
        /// </summary>
        private NegativeStockAuditReport _report = null;
        /// <summary>
        /// Set before SetBusy(true) and cleared before SetBusy(false), so UpdateSelection inside
        /// SetBusy sees the matching state.
        /// </summary>
        private bool _loading = false;

        public NegativeStockAuditWindow(User currentUser)
        {
            // ApplyInterfaceMode has to run after InitializeComponent because it restyles named
            // elements.
            _currentUser = currentUser;
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // An option with an empty Code disables cause filtering; "Other" is handled as an
            // exclusion in FilterRow.
            CauseFilterBox.ItemsSource = new List<FilterOption>
            {
                new FilterOption { Code = "", Label = "Усі причини" },
                new FilterOption { Code = "Import", Label = "Імпорт із Client-Shop" },
                new FilterOption { Code = "Sale", Label = "Продаж понад залишок" },
                new FilterOption { Code = "Other", Label = "Списання / інше" }
            };
            CauseFilterBox.SelectedIndex = 0;
            // Analysis is deferred to Loaded so the window is shown before the potentially long
            // scan starts.
            Loaded += async delegate { await ReloadAsync(); };
        }

        /// <summary>
        /// Classic mode keeps the XAML styling untouched; modern mode swaps resources and adds
        /// responsive layout handling.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            Brush bg = FindResource("BgBrush") as Brush;
            Background = bg;
            NegativeAuditPage.Background = bg;
            NegativeAuditPage.Margin = (Thickness)FindResource("ModernPageMargin");
            NegativeAuditTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            NegativeAuditTitleText.FontSize = 26;
            NegativeAuditSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            NegativeAuditSummaryCard.CornerRadius = (CornerRadius)FindResource("ModernPanelCornerRadius");
            RowsGrid.Style = FindResource("ModernDataGridStyle") as Style;
            RowsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            RowsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            RowsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;

            Button[] secondary = new Button[] { RefreshButton, SelectVisibleButton, ClearSelectionButton, MovementsButton, ExportButton, CloseButton };
            foreach (Button button in secondary)
            {
                button.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            }
            CreateDraftsButton.Style = FindResource("ModernButtonStyle") as Style;

            // The immediate call runs before load, when ActualWidth is not usable, so
            // UpdateModernLayout falls back to Width there.
            SizeChanged += delegate { UpdateModernLayout(); };
            Loaded += delegate { UpdateModernLayout(); };
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || NegativeAuditPage == null)
            {
                return;
            }

            // Example: ActualWidth 1100 makes narrow true, so the margin becomes 14 and the
            // refresh button moves to row 1, column 0, spanning two columns and aligned left; at
            // 1220 or wider it stays in row 0, column 1, aligned right. A Width of NaN or 0 also
            // gives narrow false.
            double width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            bool narrow = width > 0 && width < 1220;
            NegativeAuditPage.Margin = narrow ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
            Grid.SetRow(RefreshButton, narrow ? 1 : 0);
            Grid.SetColumn(RefreshButton, narrow ? 0 : 1);
            Grid.SetColumnSpan(RefreshButton, narrow ? 2 : 1);
            RefreshButton.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            RefreshButton.Margin = narrow ? new Thickness(0, 10, 0, 0) : new Thickness(18, 0, 0, 0);
        }

        private async Task ReloadAsync()
        {
            // A reload already in progress makes later calls return at once instead of queueing.
            if (_loading)
            {
                return;
            }

            try
            {
                _loading = true;
                SetBusy(true);
                SummaryText.Text = "Аналізую послідовність складських рухів…";
                // Only Analyze runs on the thread pool; the await resumes on the UI thread, so the
                // grid and text updates below are safe to make.
                _report = await Task.Run(delegate { return _service.Analyze(); });

                // Detaching prevents rows from the previous report from still triggering
                // UpdateSelection.
                foreach (NegativeStockAuditRow row in _rows)
                {
                    row.PropertyChanged -= Row_OnPropertyChanged;
                }

                _rows = new ObservableCollection<NegativeStockAuditRow>(_report.Rows);
                foreach (NegativeStockAuditRow row in _rows)
                {
                    row.PropertyChanged += Row_OnPropertyChanged;
                }

                RowsGrid.ItemsSource = _rows;
                // A new collection gets its own default view, so the filter has to be reassigned
                // after every reload.
                _view = CollectionViewSource.GetDefaultView(_rows);
                _view.Filter = FilterRow;
                // The extreme and inactive counts are appended only when they are above zero.
                SummaryText.Text = _report.ToShortText() +
                    (_report.ExtremeCount > 0 ? " · нижче −999: " + _report.ExtremeCount.ToString("N0") : string.Empty) +
                    (_report.InactiveCount > 0 ? " · неактивних товарів: " + _report.InactiveCount.ToString("N0") : string.Empty);
                UpdateSelection();
            }
            catch (Exception ex)
            {
                SummaryText.Text = "Аудит не завершено.";
                DiagnosticsService.WriteOperationalLog("negative-stock-audit", ex);
                MessageBox.Show(this, "Не вдалося проаналізувати залишки.\n\n" + ex.Message,
                    "Аудит від’ємних залишків", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _loading = false;
                SetBusy(false);
            }
        }

        private bool FilterRow(object value)
        {
            NegativeStockAuditRow row = value as NegativeStockAuditRow;
            if (row == null)
            {
                return false;
            }

            // "Other" passes any cause code except Import and Sale, including empty or null codes;
            // any other non-empty code must match the row's CauseCode exactly.
            FilterOption option = CauseFilterBox.SelectedItem as FilterOption;
            if (option != null && option.Code == "Other")
            {
                if (row.CauseCode == "Import" || row.CauseCode == "Sale")
                {
                    return false;
                }
            }
            else if (option != null && !string.IsNullOrWhiteSpace(option.Code) && row.CauseCode != option.Code)
            {
                return false;
            }

            // The query is trimmed and matched case-insensitively in the current culture against
            // five fields; for example "abc" matches a ProductName of "ABC-1".
            string query = (FilterBox.Text ?? string.Empty).Trim();
            if (query.Length == 0)
            {
                return true;
            }

            return Contains(row.InternalCode, query) || Contains(row.ProductName, query) ||
                Contains(row.WarehouseName, query) || Contains(row.Cause, query) || Contains(row.RecommendedAction, query);
        }

        private static bool Contains(string source, string query)
        {
            // A null or whitespace field never matches, even for a one-character query.
            return !string.IsNullOrWhiteSpace(source) && source.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private void Filter_OnChanged(object sender, RoutedEventArgs e)
        {
            // Refresh re-runs FilterRow over every row; the counters are then updated because the
            // visible count may have changed.
            if (_view != null)
            {
                _view.Refresh();
            }
            UpdateSelection();
        }

        private void Row_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to IsSelected trigger a recount; other property changes are ignored.
            if (e.PropertyName == "IsSelected")
            {
                UpdateSelection();
            }
        }

        private void SelectVisibleButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_view == null)
            {
                return;
            }

            // Only rows that pass the current filter are checked; rows that are hidden keep
            // whatever selection they already had.
            foreach (NegativeStockAuditRow row in _view.Cast<NegativeStockAuditRow>())
            {
                row.IsSelected = true;
            }
            UpdateSelection();
        }

        private void ClearSelectionButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Clearing covers every row, including rows hidden by the filter.
            foreach (NegativeStockAuditRow row in _rows)
            {
                row.IsSelected = false;
            }
            UpdateSelection();
        }

        private void UpdateSelection()
        {
            // The selected count covers all rows, while the visible count enumerates the filtered
            // view; both are recomputed in full on each call.
            int selected = _rows.Count(delegate(NegativeStockAuditRow row) { return row.IsSelected; });
            int visible = _view == null ? _rows.Count : _view.Cast<object>().Count();
            SelectionText.Text = "Показано: " + visible.ToString("N0") + " · вибрано: " + selected.ToString("N0");
            // Draft creation needs an idle window, at least one checked row and a super-admin
            // user.
            CreateDraftsButton.IsEnabled = !_loading && selected > 0 && _currentUser != null && _currentUser.IsSuperAdmin;
            ExportButton.IsEnabled = !_loading && _report != null;
        }

        private async void CreateDraftsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The permission is checked again here instead of relying only on the button's enabled
            // state.
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                return;
            }

            // The checked rows are captured before the background call, so later grid changes do
            // not affect the request.
            List<NegativeStockAuditRow> selected = _rows.Where(delegate(NegativeStockAuditRow row) { return row.IsSelected; }).ToList();
            if (selected.Count == 0)
            {
                return;
            }

            // The confirmation reports how many distinct warehouses the checked rows span,
            // together with the number of positions.
            int warehouses = selected.Select(delegate(NegativeStockAuditRow row) { return row.WarehouseId; }).Distinct().Count();
            // The default result is No, so pressing Enter does not create drafts.
            MessageBoxResult answer = MessageBox.Show(this,
                "Вибрано позицій: " + selected.Count.ToString("N0") + " на складах: " + warehouses.ToString("N0") + ".\n\n" +
                "OutPOSt створить окрему ЧЕРНЕТКУ інвентаризації для кожного складу. Фактична кількість залишиться порожньою — нуль не буде підставлено автоматично. Залишки, продажі та інші документи зараз не зміняться.\n\n" +
                "Після створення фізично перерахуйте кожну позицію. Створити чернетку?",
                "Контрольна інвентаризація", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                _loading = true;
                SetBusy(true);
                List<InventoryDraftInfo> drafts = await Task.Run(delegate { return _service.CreateInventoryDrafts(selected, _currentUser.Id); });
                string lines = string.Join("\n", drafts.Select(delegate(InventoryDraftInfo item) { return "• " + item.InventoryNumber + " · " + item.WarehouseName + " · " + item.IncludedProducts.ToString() + " поз."; }));
                MessageBox.Show(this,
                    "Чернетки створено. Поточні залишки ще не змінені.\n\n" + lines + "\n\nВідкриваю першу чернетку. Внесіть лише фактично перераховані кількості; непораховані рядки залиште порожніми.",
                    "Контрольна інвентаризація", MessageBoxButton.OK, MessageBoxImage.Information);

                // If the service returns no drafts, First throws and the catch block reports this
                // as a failure.
                InventoryDraftInfo first = drafts.First();
                new InventoryCountWindow(_currentUser, first.InventoryId) { Owner = this }.ShowDialog();
                // _loading must be cleared before ReloadAsync, otherwise its re-entry guard would
                // return without reloading; the finally block resets it again without harm.
                _loading = false;
                SetBusy(false);
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("negative-stock-inventory-draft", ex);
                MessageBox.Show(this, "Не вдалося створити чернетку інвентаризації.\n\n" + ex.Message,
                    "Контрольна інвентаризація", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _loading = false;
                SetBusy(false);
            }
        }

        private void MovementsButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenMovements();
        }

        private void RowsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenMovements();
        }

        private void OpenMovements()
        {
            // Uses the grid's current row, not the check-box selection; with no current row
            // nothing opens.
            NegativeStockAuditRow row = RowsGrid.SelectedItem as NegativeStockAuditRow;
            if (row == null)
            {
                return;
            }
            new StockMovementsWindow(row.ProductId, row.ProductName) { Owner = this }.ShowDialog();
        }

        private void ExportButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_report == null)
            {
                return;
            }

            try
            {
                // The export runs synchronously on the UI thread, and the service chooses the file
                // path it returns.
                string path = _service.ExportReport(_report);
                MessageBox.Show(this, "Звіт збережено:\n\n" + path, "Аудит від’ємних залишків",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не вдалося зберегти звіт.\n\n" + ex.Message,
                    "Аудит від’ємних залишків", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SetBusy(bool busy)
        {
            // The wait cursor applies to the whole application until SetBusy(false) clears it.
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
            RefreshButton.IsEnabled = !busy;
            RowsGrid.IsEnabled = !busy;
            MovementsButton.IsEnabled = !busy;
            // Calling UpdateSelection makes the create and export buttons follow the current
            // _loading value.
            UpdateSelection();
        }

        /// <summary>
        /// Code is compared with NegativeStockAuditRow.CauseCode in FilterRow.
        /// </summary>
        private sealed class FilterOption
        {
            public string Code { get; set; }
            public string Label { get; set; }
        }
    }
}
