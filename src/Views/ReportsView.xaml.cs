/*
 * Shows a report screen for a chosen date range. It has a row of summary figures and one detail
 * grid per tab, and the selected grid can be exported to a semicolon-separated CSV file.
 * ReloadAsync loads the summary on a background thread and then forces the selected tab to reload.
 * LoadSelectedTabAsync either serves a tab from a cache keyed by period, tab and dormant-day
 * filter, or loads it through LoadTabData. Two semaphores let only one repository call of each
 * kind run at a time, and two request counters let a late result be dropped when a newer request
 * has started. Export reads each text column's binding path by reflection to get the cell values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using OutPOSt.Data;
using OutPOSt.Models;
using OutPOSt.Security;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    public partial class ReportsView : UserControl
    {
        /// <summary>
        /// Set on the first Loaded event so the initial load runs once. The tab and dormant-filter
        /// handlers do nothing until it is set, because selection events can fire while the XAML is
        /// still being built.
        /// </summary>
        private bool _loaded;
        private readonly User _currentUser;
        private readonly ReportRepository _reports = new ReportRepository();
        /// <summary>
        /// Keys have the form "fromTicks|toTicks|tabTag|days". ReloadAsync clears the cache on
        /// every refresh, so a refresh never shows rows loaded earlier.
        /// </summary>
        private readonly Dictionary<string, object> _tabCache = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Lets one summary query run at a time; _tabLoadGate does the same for tab queries.
        /// </summary>
        private readonly SemaphoreSlim _summaryLoadGate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _tabLoadGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Each request takes the next value of its counter and applies its result only if the
        /// counter has not moved since then, so of several overlapping requests only the newest is
        /// shown.
        /// </summary>
        private int _summaryRequestVersion;
        private int _tabRequestVersion;
        /// <summary>
        /// Read once in the constructor, so a later change of the setting does not restyle this
        /// instance.
        /// </summary>
        private readonly bool _modernInterface;

        public ReportsView(User currentUser)
        {
            _currentUser = currentUser;
            // Must run before ApplyInterfaceMode and the date setup, because the named elements
            // are null until the XAML is loaded.
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // The permission is checked again in ExportCurrentGrid, because Ctrl+E reaches export
            // without the button.
            ExportButton.IsEnabled = PermissionService.Has(_currentUser, "reports.export");
            // The default period covers seven days, from six days ago through today. GetPeriod
            // turns the end date into an exclusive bound one day later.
            FromDate.SelectedDate = DateTime.Today.AddDays(-6);
            ToDate.SelectedDate = DateTime.Today;
            Loaded += ReportsView_OnLoaded;
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            Brush page = FindResource("BgBrush") as Brush;
            Background = page;
            ReportsPage.Background = page;
            ReportsPage.Margin = new Thickness(4);
            ReportsTitleText.Visibility = Visibility.Collapsed;
            ReportsTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            ReportsTitleGapRow.Height = new GridLength(0);
            ReportsFilterCard.Padding = new Thickness(6,2,6,2);
            RefreshButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ExportButton.Style = FindResource("ModernButtonStyle") as Style;
            RefreshButton.Content = ModernUi.IconContent("\uE72C", LocalizationService.T("Оновити  F5"));
            ExportButton.Content = ModernUi.IconContent("\uE74E", "Excel  Ctrl+E");
            ExportButton.ToolTip = LocalizationService.T("Експорт для Excel  Ctrl+E");
            ModernCompactUi.Buttons(RefreshButton, ExportButton);
            RefreshButton.Margin = new Thickness(4,0,0,0);
            ExportButton.Margin = new Thickness(4,0,0,0);
            FromDate.Width = ToDate.Width = 106; FromDate.FontSize = ToDate.FontSize = 12;
            DormantDaysCombo.Width = 80; DormantDaysCombo.FontSize = 12; DormantDaysCombo.MinHeight = 28;
            ReportsKpiPanel.Margin = new Thickness(0,4,0,0);
            PaymentSummaryCard.Padding = new Thickness(6,2,6,2);
            PaymentSummaryCard.Margin = new Thickness(0,0,0,3);
            // Payment labels with a left margin get that margin capped at 8 and their top and
            // bottom margins set to zero.
            foreach (TextBlock payment in PaymentSummaryPanel.Children.OfType<TextBlock>()) { payment.FontSize = 11; if (payment.Margin.Left > 0) payment.Margin = new Thickness(Math.Min(payment.Margin.Left,8),0,payment.Margin.Right,0); }
            foreach (Border card in ReportKpiCards())
            {
                card.Style = FindResource("ModernKpiCardStyle") as Style; card.MinHeight=card.MinWidth=0; card.Padding=new Thickness(6,3,6,3); card.Margin=new Thickness(0,0,4,4);
                // Each KPI card must be a Border whose Child is a StackPanel with at least two
                // TextBlocks; otherwise the cast or the index below throws.
                TextBlock[] text = ((StackPanel)card.Child).Children.OfType<TextBlock>().ToArray();
                text[0].FontSize=11; text[1].FontSize=16; foreach(TextBlock item in text) ModernCompactUi.SingleLine(item);
            }
            RevenueText.Foreground = FindResource("AccentBrush") as Brush;
            MarginText.Foreground = FindResource("AccentBrush") as Brush;
            ProfitText.Foreground = FindResource("SuccessBrush") as Brush;
            ReportsTabs.Style = FindResource("ModernDetailSelectorStyle") as Style; ReportsTabs.Margin = new Thickness(0);
            foreach (object item in ReportsTabs.Items) { TabItem tab = item as TabItem; if (tab != null) tab.Style = FindResource("ModernTabItemStyle") as Style; }
            foreach (DataGrid grid in ReportGrids()) ApplyModernGrid(grid);
            // Card widths depend on ActualWidth, so the layout is recomputed on every resize and
            // on load.
            SizeChanged += delegate { UpdateModernLayout(); };
            Loaded += delegate { UpdateModernLayout(); };
        }
        private IEnumerable<Border> ReportKpiCards(){return new[]{RevenueCard,CostCard,ProfitCard,MarginCard,ReceiptCountCard,AverageReceiptCard};}
        private IEnumerable<DataGrid> ReportGrids(){return new[]{ProductsGrid,CategoriesGrid,UsersGrid,PurchasesGrid,StockGrid,DormantGrid,WriteOffGrid,DiscrepancyGrid,CashGrid,DebtGrid,SupplierDebtGrid,PricesGrid};}
        private void ApplyModernGrid(DataGrid grid) { if (grid == null) return; grid.Style=FindResource("ModernDataGridStyle") as Style; grid.CellStyle=FindResource("ModernDataGridCellStyle") as Style; grid.ColumnHeaderStyle=FindResource("ModernDataGridColumnHeaderStyle") as Style; grid.RowStyle=FindResource("ModernDataGridRowStyle") as Style; grid.Margin=new Thickness(0); }
        private void UpdateModernLayout()
        {
            // The null check covers calls from ReportsTabs_OnSelectionChanged that run before the
            // named fields are assigned.
            if (!_modernInterface || ReportsFilterGrid == null) return;
            ModernCompactUi.Date(FromDate); ModernCompactUi.Date(ToDate);

            // Width is ActualWidth minus 8, but never below 260. The dormant-day filter is shown
            // only while the dormant tab is selected.
            double width=Math.Max(260,ActualWidth-8); bool dormant=(ReportsTabs.SelectedItem as TabItem)?.Tag as string=="DormantGrid";
            DormantFilterPanel.Visibility=dormant ? Visibility.Visible : Visibility.Collapsed;
            bool narrow=width < 820;
            // Below 820 pixels the dormant filter moves to its own row and spans all eight
            // columns; otherwise it sits in column 7 of the first row.
            Grid.SetRow(DormantFilterPanel,narrow?1:0); Grid.SetColumn(DormantFilterPanel,narrow?0:7); Grid.SetColumnSpan(DormantFilterPanel,narrow?8:1);
            DormantFilterPanel.HorizontalAlignment=HorizontalAlignment.Right; DormantFilterPanel.Margin=new Thickness(0,narrow?3:0,0,0);
            // Six cards per row from 660 pixels up, otherwise three. For example, 1000 gives
            // floor(1000/6) − 4 = 162, 500 gives floor(500/3) − 4 = 162, and 260 gives floor(86.7)
            // − 4 = 82. The result is never less than 80.
            int columns=width >= 660 ? 6 : 3;
            double cardWidth=Math.Max(80,Math.Floor(width/columns)-4);
            // The last TextBlock of each card drops to size 14 below 800 pixels.
            foreach(Border card in ReportKpiCards()) { card.Width=cardWidth; ((StackPanel)card.Child).Children.OfType<TextBlock>().Last().FontSize=width<800?14:16; }

        }

        private async void ReportsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_loaded) return;
            _loaded = true;
            await ReloadAsync();
            // Takes keyboard focus after the first load so the F5 and Ctrl+E shortcuts in
            // ReportsView_OnPreviewKeyDown can be received.
            Focus();
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
        }

        private async void ReportsTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors such as the DataGrids and the
            // combo box, so only events raised by the tab control itself are handled.
            if (!ReferenceEquals(e.Source, ReportsTabs)) return;
            UpdateModernLayout();
            if (!_loaded) return;
            await LoadSelectedTabAsync();
        }

        private async void DormantDaysCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loaded || ReportsTabs == null || DormantGrid == null) return;
            TabItem selectedTab = ReportsTabs.SelectedItem as TabItem;

            // Reloads only when the dormant tab is visible. Because the day count is part of the
            // cache key, other tabs pick up the new value the next time they load.
            if (selectedTab != null &&
                string.Equals(Convert.ToString(selectedTab.Tag), "DormantGrid", StringComparison.Ordinal))
            {
                await LoadSelectedTabAsync();
            }
        }

        private async void ReportsView_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                await ReloadAsync();
            }
            else if (e.Key == Key.E && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ExportCurrentGrid();
                e.Handled = true;
            }
        }
        private async Task ReloadAsync()
        {
            DateTime from;
            DateTime to;

            try
            {
                // An invalid period shows an error and leaves the current figures and grids
                // unchanged.
                GetPeriod(out from, out to);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Не вдалося сформувати звіт.\n\n" + ex.Message,
                    "OutPOSt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // A new summary version is taken, and the tab version is bumped too, so any tab load
            // already in flight is discarded when it finishes.
            int version = ++_summaryRequestVersion;
            _tabRequestVersion++;
            _tabCache.Clear();

            try
            {
                // The wait is inside the outer try but before the inner try, so Release runs only
                // after the wait has succeeded.
                await _summaryLoadGate.WaitAsync();
                ReportSummary summary;
                try
                {
                    // Checked again after waiting: if the view was unloaded or a newer refresh
                    // started meanwhile, the query is skipped.
                    if (!IsLoaded || version != _summaryRequestVersion) return;
                    // GetSummary runs on the thread pool; from and to are captured locals, so no
                    // UI state is read off the UI thread.
                    summary = await Task.Run(() => _reports.GetSummary(from, to));
                }
                finally
                {
                    _summaryLoadGate.Release();
                }

                // Checked again after the await, because a newer reload may have started while the
                // query was running.
                if (!IsLoaded || version != _summaryRequestVersion) return;
                RevenueText.Text = summary.NetRevenue.ToString("N2") + LocalizationService.T(" грн");
                CostText.Text = summary.NetCost.ToString("N2") + LocalizationService.T(" грн");
                ProfitText.Text = summary.GrossProfit.ToString("N2") + LocalizationService.T(" грн");
                MarginText.Text = summary.MarginPercent.ToString("N1") + " %";
                ReturnsText.Text = summary.Returns.ToString("N2") + LocalizationService.T(" грн");
                // Shows the receipt count and the return count, separated by a slash.
                CountText.Text = summary.ReceiptCount + " / " + summary.ReturnCount;
                AverageText.Text = summary.AverageReceipt.ToString("N2") + LocalizationService.T(" грн");
                CashSalesText.Text = summary.CashSales.ToString("N2") + LocalizationService.T(" грн");
                CardSalesText.Text = summary.CardSales.ToString("N2") + LocalizationService.T(" грн");
                DebtSalesText.Text = summary.DebtSales.ToString("N2") + LocalizationService.T(" грн");
                // force skips the cache lookup, so the tab is always requested again after a
                // summary reload.
                await LoadSelectedTabAsync(true);
            }
            catch (Exception ex)
            {
                // Errors from a request that has since been replaced, or that finish after unload,
                // are not shown.
                if (IsLoaded && version == _summaryRequestVersion)
                {
                    MessageBox.Show(
                        "Не вдалося сформувати звіт.\n\n" + ex.Message,
                        "OutPOSt",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }
        private async Task LoadSelectedTabAsync(bool force = false)
        {
            DateTime from;
            DateTime to;

            try
            {
                GetPeriod(out from, out to);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Не вдалося завантажити цей звіт.\n\n" + ex.Message,
                    "OutPOSt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            TabItem selectedTab = ReportsTabs.SelectedItem as TabItem;
            // If no tab is selected or its Tag is blank, the key falls back to the product sales
            // grid, which matches the default branch in LoadTabData.
            string key = selectedTab == null ? "ProductsGrid" : Convert.ToString(selectedTab.Tag);
            if (string.IsNullOrWhiteSpace(key)) key = "ProductsGrid";
            int dormantDays = GetDormantDays();
            // The day after the end date, the same as GetPeriod's exclusive end. Only the dormant
            // report uses it.
            DateTime asOf = (ToDate.SelectedDate ?? DateTime.Today).Date.AddDays(1);
            // The day count is part of the key only for the dormant tab, for example
            // "…|DormantGrid|90", so changing the combo does not invalidate other tabs.
            string cacheKey = from.Ticks + "|" + to.Ticks + "|" + key + "|" +
                              (key == "DormantGrid" ? dormantDays.ToString() : string.Empty);
            object cached;

            // A cache hit is applied at once and takes no version number.
            if (!force && _tabCache.TryGetValue(cacheKey, out cached))
            {
                ApplyTabData(key, cached);
                return;
            }

            // Taken only for real loads. A cache hit on another tab does not bump it, which is why
            // the selected tab is checked again below.
            int version = ++_tabRequestVersion;

            try
            {
                await _tabLoadGate.WaitAsync();
                object data;
                try
                {
                    // If the view was unloaded or a newer tab request started during the wait, the
                    // query is skipped.
                    if (!IsLoaded || version != _tabRequestVersion) return;
                    data = await Task.Run(() => LoadTabData(key, from, to, asOf, dormantDays));
                }
                finally
                {
                    _tabLoadGate.Release();
                }

                if (!IsLoaded || version != _tabRequestVersion) return;
                // A load can finish with its version still current after the user switched to a
                // tab served from the cache. Its result is then neither shown nor cached.
                TabItem currentTab = ReportsTabs.SelectedItem as TabItem;
                string currentKey = currentTab == null ? "ProductsGrid" : Convert.ToString(currentTab.Tag);
                if (!string.Equals(key, currentKey, StringComparison.Ordinal)) return;
                _tabCache[cacheKey] = data;
                ApplyTabData(key, data);
            }
            catch (Exception ex)
            {
                if (IsLoaded && version == _tabRequestVersion)
                {
                    MessageBox.Show(
                        "Не вдалося завантажити цей звіт.\n\n" + ex.Message,
                        "OutPOSt",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Runs inside Task.Run, so it uses only its arguments and repositories, never UI elements.
        /// Each report has its own row limit (1000, 5000 or 10000). Stock balances, customer debts
        /// and supplier debts ignore the period, but they are still cached per period. Any key not
        /// listed falls through to product sales.
        /// </summary>
        private object LoadTabData(string key, DateTime from, DateTime to, DateTime asOf, int dormantDays)
        {
            switch (key)
            {
                case "CategoriesGrid":
                    return _reports.GetCategorySales(from, to, 1000);
                case "UsersGrid":
                    return _reports.GetUserSales(from, to, 1000);
                case "PurchasesGrid":
                    return _reports.GetPurchases(from, to, 5000);
                case "StockGrid":
                    return new StockRepository().SearchBalances(string.Empty, 1, 5000);
                case "DormantGrid":
                    return _reports.GetDormantProducts(asOf, dormantDays, 5000);
                case "WriteOffGrid":
                    return _reports.GetWriteOffs(from, to, 5000);
                case "DiscrepancyGrid":
                    return _reports.GetPurchaseReconciliationShortages(from, to, 5000);
                case "CashGrid":
                    return _reports.GetCashMovements(from, to, 10000);
                case "DebtGrid":
                    return new CustomerRepository().Search(string.Empty, true, 5000);
                case "SupplierDebtGrid":
                    return _reports.GetSupplierDebts(5000);
                case "PricesGrid":
                    return _reports.GetPriceHistory(from, to, 10000);
                default:
                    return _reports.GetProductSales(from,to,5000);
            }
        }

        /// <summary>
        /// The tab Tag must equal the x:Name of its DataGrid. If no grid matches, or the data is
        /// not enumerable, nothing is shown.
        /// </summary>
        private void ApplyTabData(string key, object data)
        {
            DataGrid grid = FindName(key) as DataGrid;
            if (grid != null) grid.ItemsSource = data as System.Collections.IEnumerable;
        }

        /// <summary>
        /// Turns the two pickers into a half-open range [from, toExclusive). A single day D becomes
        /// D 00:00 to D+1 00:00. An end date one day before the start makes toExclusive equal from,
        /// and the method throws.
        /// </summary>
        private void GetPeriod(out DateTime from, out DateTime toExclusive)
        {
            from = (FromDate.SelectedDate ?? DateTime.Today).Date;
            toExclusive = (ToDate.SelectedDate ?? DateTime.Today).Date.AddDays(1);
            if (toExclusive <= from)
            {
                throw new InvalidOperationException("Кінцева дата не може бути раніше початкової.");
            }
        }

        private int GetDormantDays()
        {
            ComboBoxItem item = DormantDaysCombo.SelectedItem as ComboBoxItem;
            int value;
            // Uses the selected item's Tag as a whole number of days. If nothing is selected or
            // the Tag does not parse, it falls back to 90.
            return item != null && int.TryParse(Convert.ToString(item.Tag), out value) ? value : 90;
        }

        private void ExportButton_OnClick(object sender, RoutedEventArgs e)
        {
            ExportCurrentGrid();
        }

        private void ExportCurrentGrid()
        {
            if (!PermissionService.Has(_currentUser, "reports.export"))
            {
                MessageBox.Show("Недостатньо прав для експорту звітів.");
                return;
            }

            try
            {
                DataGrid grid = GetSelectedGrid();
                if (grid == null) throw new InvalidOperationException("Для цієї вкладки немає таблиці для експорту.");

                // Checks the grid's visible Items. The CSV writer itself reads ItemsSource.
                if (grid.Items.Count == 0)
                {
                    MessageBox.Show("У поточному звіті немає рядків для експорту.");
                    return;
                }

                TabItem tab = ReportsTabs.SelectedItem as TabItem;
                // The tab header becomes part of the suggested file name, together with the
                // current date and time to the minute.
                string title = SanitizeFileName(tab == null ? "Звіт" : Convert.ToString(tab.Header));
                SaveFileDialog dialog=new SaveFileDialog{Title="Експорт звіту для Excel",Filter="CSV для Excel (*.csv)|*.csv",FileName="OutPOSt_"+title+"_"+DateTime.Now.ToString("yyyy-MM-dd_HH-mm")+".csv",AddExtension=true,DefaultExt=".csv"};

                // ShowDialog returns false or null when the dialog is cancelled or closed, and
                // then nothing is written.
                if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                WriteGridCsv(grid, dialog.FileName);
                MessageBox.Show("Звіт збережено.\n\n" + dialog.FileName, "Експорт завершено", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося експортувати звіт.\n\n" + ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private DataGrid GetSelectedGrid()
        {
            TabItem tab=ReportsTabs.SelectedItem as TabItem;
            string name=tab==null?"ProductsGrid":Convert.ToString(tab.Tag);
            return FindName(name) as DataGrid;
        }

        /// <summary>
        /// Exports only DataGridTextColumns, and uses the same filter for the header and the rows
        /// so values line up under their headers. An existing file is overwritten.
        /// </summary>
        private static void WriteGridCsv(DataGrid grid, string path)
        {
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(true)))
            {
                // Sep + UTF-8 BOM make double-click opening in Excel reliable for Ukrainian text.
                writer.WriteLine("sep=;");
                bool wroteHeader = false;
                foreach (DataGridColumn column in grid.Columns)
                {
                    DataGridTextColumn textColumn = column as DataGridTextColumn;
                    if (textColumn == null) continue;
                    if (wroteHeader) writer.Write(';');
                    writer.Write(Csv(Convert.ToString(textColumn.Header)));
                    wroteHeader = true;
                }
                writer.WriteLine();
                // ItemsSource is read when it is set, so rows come in source order rather than in
                // the grid's sorted or filtered view. Items is used only when ItemsSource is null.
                foreach (object item in grid.ItemsSource ?? grid.Items)
                {
                    bool first = true;
                    foreach (DataGridColumn column in grid.Columns)
                    {
                        DataGridTextColumn textColumn = column as DataGridTextColumn;
                        if (textColumn == null) continue;
                        Binding binding = textColumn.Binding as Binding;
                        object value = GetBoundValue(item, binding);
                        if (!first) writer.Write(';');
                        writer.Write(Csv(FormatValue(value, binding)));
                        first = false;
                    }
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Follows a dotted binding path through public instance properties; for example,
        /// "Product.Name" reads item.Product and then its Name. A missing property, a null step or
        /// a blank path gives null, which becomes an empty cell.
        /// </summary>
        private static object GetBoundValue(object item, Binding binding)
        {
            if (item == null || binding == null || binding.Path == null || string.IsNullOrWhiteSpace(binding.Path.Path)) return null;
            object current = item;
            foreach (string part in binding.Path.Path.Split('.'))
            {
                if (current == null) return null;
                PropertyInfo property = current.GetType().GetProperty(part, BindingFlags.Instance | BindingFlags.Public);
                if (property == null) return null;
                current = property.GetValue(current, null);
            }
            return current;
        }

        /// <summary>
        /// Dates are written as dd.MM.yyyy HH:mm. Decimals and doubles get at most three fractional
        /// digits in the current culture, so 12.5 is written as "12,5" under a comma culture. Other
        /// values use Convert.ToString.
        /// </summary>
        private static string FormatValue(object value, Binding binding)
        {
            if (value == null) return string.Empty;
            // A boxed DateTime unboxes to DateTime? here, so non-null dates are formatted on this
            // line.
            DateTime? nullableDateValue = value as DateTime?;
            if (nullableDateValue != null) return nullableDateValue.Value.ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture);
            if (value is DateTime) return ((DateTime)value).ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture);
            if (value is decimal) return ((decimal)value).ToString("0.###", CultureInfo.CurrentCulture);
            if (value is double) return ((double)value).ToString("0.###", CultureInfo.CurrentCulture);
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
        }

        /// <summary>
        /// A value is quoted only if it contains a semicolon, a quote or a line break, and inner
        /// quotes are doubled. For example, a;"b" becomes "a;""b""".
        /// </summary>
        private static string Csv(string value)
        {
            value = value ?? string.Empty;
            return value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0
                ? value
                : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Blank titles become "Звіт". Characters not allowed in file names, and spaces, become
        /// underscores; for example, "Sales / day" becomes "Sales___day".
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            value = string.IsNullOrWhiteSpace(value) ? "Звіт" : value.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '_');
            return value.Replace(' ', '_');
        }
    }
}
