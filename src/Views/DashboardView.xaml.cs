/*
 * Shows a shop dashboard with the cash shift state, today's money totals, stock value, products
 * running low, supplier debts, negative-stock incidents and a chart of daily net sales. The
 * constructor reads permissions and the user's saved display settings, restyles the controls for
 * the modern interface when that mode is on, and reloads on Loaded. ReloadAsync builds a
 * DashboardSnapshot from the repositories on a worker thread, and ApplySnapshot then writes it
 * into the controls on the UI thread. A pair of flags merges reload requests that overlap into one
 * extra pass. The shift, payment and other action handlers do their work and then reload, and a
 * 20-second timer reloads only when the calendar day changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// Each view creates its own repositories. BuildSnapshot uses them on a worker thread, and
        /// the click handlers use them on the UI thread.
        /// </summary>
        private readonly StockRepository _stock = new StockRepository();
        private readonly SaleRepository _sales = new SaleRepository();
        private readonly ReturnRepository _returns = new ReturnRepository();
        private readonly CashRepository _cash = new CashRepository();
        private readonly FiscalRepository _fiscal = new FiscalRepository();
        private readonly SupplierRepository _suppliers = new SupplierRepository();
        private readonly NegativeStockControlRepository _negativeStockControl = new NegativeStockControlRepository();
        private readonly CashFiscalShiftCoordinator _shiftCoordinator = new CashFiscalShiftCoordinator();
        /// <summary>
        /// Loads and saves the display settings under the user's id, or under 0 when there is no
        /// user.
        /// </summary>
        private readonly DashboardDisplaySettingsService _dashboardSettingsService =
            new DashboardDisplaySettingsService(false);
        /// <summary>
        /// Checks every 20 seconds whether the date has changed. It starts on Loaded and stops on
        /// Unloaded.
        /// </summary>
        private readonly DispatcherTimer _dayTimer;
        private readonly User _currentUser;
        /// <summary>
        /// Computed once from "suppliers.manage". It decides whether supplier debts are loaded and
        /// whether the supplier tab, card, checkbox and payment buttons are shown or enabled.
        /// </summary>
        private readonly bool _canManageSuppliers;
        /// <summary>
        /// Read only at construction, and ApplyInterfaceMode runs only from the constructor, so a
        /// change of interface mode affects only views created later.
        /// </summary>
        private readonly bool _modernInterface;
        /// <summary>
        /// The date whose figures are on screen. Each tick compares it with DateTime.Today.
        /// </summary>
        private DateTime _displayedDay;

        /// <summary>
        /// True while a ReloadAsync loop is building or applying a snapshot. It is only touched on
        /// the UI thread, because ReloadAsync is started from UI handlers and its awaits resume
        /// there.
        /// </summary>
        private bool _reloadRunning;
        /// <summary>
        /// Set when a reload is asked for during a running one, so the running loop makes one more
        /// pass instead of starting a second loop.
        /// </summary>
        private bool _reloadPending;

        /// <summary>
        /// BuildSnapshot reads this on the worker thread to get the chart period. The save and
        /// restore handlers replace it on the UI thread.
        /// </summary>
        private DashboardDisplaySettings _displaySettings;
        /// <summary>
        /// The last snapshot applied, kept so that saving the layout can redraw the chart without
        /// querying again. It is null until the first reload succeeds.
        /// </summary>
        private DashboardSnapshot _lastSnapshot;

        /// <summary>
        /// One chart point: a calendar day and its net sales, which are total minus returned.
        /// </summary>
        private sealed class DailySalesPoint
        {
            public DateTime Day { get; set; }
            public decimal Value { get; set; }
        }

        /// <summary>
        /// One bar of the bar chart: its date label, its value, and the resource key of its
        /// background brush.
        /// </summary>
        private sealed class ChartValue
        {
            public ChartValue(string title, decimal value, string brushKey)
            {
                Title = title; Value = value; BrushKey = brushKey;
            }

            public string Title { get; }
            public decimal Value { get; }
            public string BrushKey { get; }
        }

        /// <summary>
        /// Everything the dashboard displays, gathered off the UI thread so that ApplySnapshot only
        /// has to assign values to controls. The lists default to empty, so their Count is always
        /// safe to read.
        /// </summary>
        private sealed class DashboardSnapshot
        {
            public CashShift Shift { get; set; }
            public string FiscalSuffix { get; set; }
            public decimal CashBalance { get; set; }
            public decimal TodayCashSales { get; set; }
            public decimal TodayCardSales { get; set; }
            public int TodayReceiptCount { get; set; }
            public decimal TodayRevenue { get; set; }
            public decimal TodayReturns { get; set; }
            public decimal StockValue { get; set; }
            public List<LowStockProduct> SoonEnding { get; set; } = new List<LowStockProduct>();
            public List<Supplier> SupplierDebts { get; set; } = new List<Supplier>();
            public decimal SupplierDebtTotal { get; set; }
            public int NegativeStockIncidentCount { get; set; }
            public NegativeStockPolicy NegativeStockPolicy { get; set; }
            public List<DailySalesPoint> SalesTrend { get; set; } = new List<DailySalesPoint>();
        }

        /// <summary>
        /// currentUser may be null. The display code then substitutes placeholder text, and the
        /// settings use key 0.
        /// </summary>
        public DashboardView(User currentUser)
        {
            _currentUser = currentUser;
            // Must run before any named control is touched below.
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            _canManageSuppliers = PermissionService.Has(_currentUser, "suppliers.manage");
            // All four shift buttons are enabled by the same "cash.shift" permission.
            // ApplySnapshot later decides which of them are visible, depending on whether a shift
            // is open.
            DashboardOpenShiftButton.IsEnabled = PermissionService.Has(_currentUser, "cash.shift");
            DashboardCloseShiftButton.IsEnabled = PermissionService.Has(_currentUser, "cash.shift");
            ModernOpenShiftButton.IsEnabled = PermissionService.Has(_currentUser, "cash.shift");
            ModernCloseShiftButton.IsEnabled = PermissionService.Has(_currentUser, "cash.shift");
            // The tab is hidden without the permission, and BuildSnapshot returns an empty debt
            // list in that case too.
            SupplierDebtsTab.Visibility = _canManageSuppliers ? Visibility.Visible : Visibility.Collapsed;
            LoadDashboardDisplaySettings();
            ApplyInterfaceMode();
            // Set before the timer starts, so the first tick reloads only if the date has really
            // moved on.
            _displayedDay = DateTime.Today;
            _dayTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _dayTimer.Tick += DayTimer_OnTick;
            // Loaded can fire again when the control re-enters the visual tree. The IsEnabled
            // check avoids restarting the timer, and every Loaded does a full reload.
            Loaded += async (s, e) =>
            {
                if (!_dayTimer.IsEnabled) _dayTimer.Start();
                await ReloadAsync();
            };
            // Stopping the timer prevents reloads while the view is detached. The Loaded handler
            // restarts it.
            Unloaded += (s, e) => _dayTimer.Stop();
        }

        /// <summary>
        /// Does nothing in classic mode, which keeps the XAML styles. FindResource throws when a
        /// key is missing, so every key named here must exist in scope.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
                return;
            DashboardPage.Margin = (Thickness)FindResource("ModernPageMargin");
            DashboardTitleText.Text = LocalizationService.T("Командний центр магазину");
            DashboardTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            ModernDashboardSubtitle.Visibility = Visibility.Visible;
            ModernStatusStrip.Visibility = Visibility.Visible;
            ModernKpiSectionText.Visibility = Visibility.Visible;
            // In modern mode the status strip shows the shift instead of this card. ApplySnapshot
            // still fills both of them.
            CashShiftCard.Visibility = Visibility.Collapsed;
            UiLocalizationBehavior.SetDataText(ModernOperatorText, _currentUser == null ? LocalizationService.T("Користувач") : _currentUser.DisplayName);
            ModernOperatorRoleText.Text = _currentUser == null ? LocalizationService.T("Робоча сесія активна") : _currentUser.RoleDisplay;
            CustomizeDashboardButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            WithdrawalsButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            DashboardOpenShiftButton.Style = FindResource("ModernButtonStyle") as Style;
            DashboardCloseShiftButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            ModernOpenShiftButton.Style = FindResource("ModernButtonStyle") as Style;
            ModernCloseShiftButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            CashShiftCard.Style = FindResource("ModernOperationalCardStyle") as Style;
            CashShiftCard.BorderBrush = FindResource("BorderBrush") as Brush;
            CashShiftCard.BorderThickness = new Thickness(1);
            CashShiftCard.CornerRadius = new CornerRadius(8);
            CashShiftCard.Padding = new Thickness(14);
            CashShiftLabel.Foreground = FindResource("TextBrush") as Brush;
            CashShiftStatusText.FontSize = 20;

            Style kpiStyle = FindResource("ModernKpiCardStyle") as Style;
            foreach (Border card in DashboardKpiCards())
                card.Style = kpiStyle;

            Style statusStyle = FindResource("ModernOperationalCardStyle") as Style;
            foreach (Border card in ModernStatusCards())
            {
                card.Style = statusStyle;
                // The last card of the strip gets no right margin, so the row ends flush. The
                // other cards keep a 10-pixel gap.
                card.Margin = ReferenceEquals(card, ModernOperatorStatusCard)
                    ? new Thickness(0)
                    : new Thickness(0, 0, 10, 0);
                card.Padding = new Thickness(12);
            }

            CashBalanceText.Foreground = FindResource("AccentBrush") as Brush;
            TodayCashSalesText.Foreground = FindResource("SuccessBrush") as Brush;
            TodayCardSalesText.Foreground = FindResource("AccentBrush") as Brush;
            TodayRevenueText.Foreground = FindResource("SuccessBrush") as Brush;
            TodayReturnsText.Foreground = FindResource("ErrorBrush") as Brush;
            LowStockText.Foreground = FindResource("WarningTextBrush") as Brush;
            SupplierDebtTotalText.Foreground = FindResource("ErrorBrush") as Brush;
            NegativeStockIncidentText.Foreground = FindResource("ErrorBrush") as Brush;

            DashboardTabs.Style = FindResource("ModernTabControlStyle") as Style;
            foreach (TabItem tab in DashboardTabs.Items.OfType<TabItem>())
                tab.Style = FindResource("ModernTabItemStyle") as Style;
            SoonEndingGrid.Style = FindResource("ModernDataGridStyle") as Style;
            SoonEndingGrid.RowStyle = FindResource("ModernSoonEndingRowStyle") as Style;
            SupplierDebtsGrid.Style = FindResource("ModernDataGridStyle") as Style;
            SalesChartPanel.Style = FindResource("ModernSurfaceStyle") as Style;
            AdditionalInfoCard.Style = FindResource("ModernSurfaceStyle") as Style;
            // These handlers are added on top of the constructor's Loaded handler, so both run on
            // every Loaded. Card widths are recomputed on every resize.
            SizeChanged += (sender, args) => UpdateModernKpiCardWidths();
            Loaded += (sender, args) => UpdateModernKpiCardWidths();
        }

        /// <summary>
        /// The ten KPI cards that receive the modern style and the computed width. A new card must
        /// be added here to get either of them.
        /// </summary>
        private IEnumerable<Border> DashboardKpiCards()
        {
            return new[]
            {
                CashBalanceCard, TodayCashSalesCard, TodayCardSalesCard, TodayReceiptCountCard,
                TodayRevenueCard, TodayReturnsCard, StockValueCard, LowStockCard,
                SupplierDebtCard, NegativeStockCard
            };
        }

        private IEnumerable<Border> ModernStatusCards()
        {
            return new[] { ModernShiftStatusCard, ModernFiscalStatusCard, ModernDataStatusCard, ModernOperatorStatusCard };
        }

        /// <summary>
        /// Chooses the column count from the available width. For example, 700 gives 3 columns and
        /// floor(700 / 3 - 12) = 221 px, while 500 gives 2 columns and 238 px.
        /// </summary>
        private void UpdateModernKpiCardWidths()
        {
            if (!_modernInterface || DashboardKpiPanel == null)
                return;
            double width = DashboardKpiPanel.ActualWidth;
            // Before layout, the panel can report a width of 0. The view's own width minus the
            // page margins is used instead.
            if (width < 1)
                width = Math.Max(0, ActualWidth - DashboardPage.Margin.Left - DashboardPage.Margin.Right);
            if (width < 1)
                return;
            int columns = width >= 840 ? 4 : width >= 640 ? 3 : width >= 420 ? 2 : 1;
            // 12 px per card is left for margins. The 190 px minimum can exceed a column's share,
            // and then the cards wrap onto more rows.
            double cardWidth = Math.Max(190, Math.Floor(width / columns - 12));
            foreach (Border card in DashboardKpiCards())
                card.Width = cardWidth;
        }

        /// <summary>
        /// This handler is async void, so the empty catch keeps any exception from reaching the
        /// dispatcher. ReloadAsync already catches BuildSnapshot failures, so the catch covers
        /// errors raised while applying a snapshot.
        /// </summary>
        private async void DayTimer_OnTick(object sender, EventArgs e)
        {
            try
            {
                DateTime today = DateTime.Today;
                // Between date changes the timer reloads nothing. The figures are otherwise
                // refreshed by Loaded and by the action handlers.
                if (today != _displayedDay)
                {
                    _displayedDay = today;
                    await ReloadAsync();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Guards against reentrant reloads. Trace: reload A is building, and a handler calls
        /// ReloadAsync, which sets the pending flag and returns at once. A applies its snapshot,
        /// sees the flag, and builds again. The second caller's await therefore finishes before its
        /// fresh data is on screen.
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
                    // Cleared before building, so any request that arrives during this pass causes
                    // yet another pass.
                    _reloadPending = false;
                    DashboardSnapshot snapshot;
                    try
                    {
                        // Runs on the thread pool. BuildSnapshot reads repositories and
                        // _displaySettings but no controls.
                        snapshot = await Task.Run(() => BuildSnapshot());
                    }
                    catch (Exception ex)
                    {
                        // A failure ends the loop, drops any pending request, and leaves the
                        // previous figures on screen.
                        if (IsLoaded)
                        {
                            StatusText.Foreground = FindResource("ErrorBrush") as Brush;
                            StatusText.Text = "Не вдалося завантажити частину статистики: " + ex.Message;
                        }
                        return;
                    }

                    // If the view was unloaded while building, the result is thrown away.
                    if (!IsLoaded)
                        return;
                    ApplySnapshot(snapshot);
                }
                while (_reloadPending && IsLoaded);
            }
            finally
            {
                // Cleared even when ApplySnapshot throws, so later reloads are not blocked.
                _reloadRunning = false;
            }
        }

        /// <summary>
        /// Runs on the worker thread. The date used for the chart range comes from DateTime.Today
        /// at the moment it runs, not from _displayedDay.
        /// </summary>
        private DashboardSnapshot BuildSnapshot()
        {
            // Must come before GetOpenShift, so that a shift the repository closes automatically
            // is not reported as open.
            _cash.AutoCloseExpiredShift();
            CashShift shift = _cash.GetOpenShift();
            string fiscalSuffix = string.Empty;
            // A fiscal suffix is built only when a shift is open and linked mode is on. It starts
            // with " · " so it can be appended to the details line, and a null status is shown as
            // "UNKNOWN".
            if (shift != null && _shiftCoordinator.IsLinkedModeEnabled())
            {
                FiscalShiftLinkRecord link = _fiscal.GetShiftForLocalCashShift(shift.Id);
                fiscalSuffix = link == null
                    ? " · ПРРО: не зв’язано"
                    : " · ПРРО: " + (link.Status ?? "UNKNOWN");
            }
            // Debts of 0.004 or less count as settled, so a remainder such as 0.003 is not listed.
            // The list is sorted by largest debt first, then by name. PaySupplierButton_OnClick
            // uses the same threshold.
            List<Supplier> supplierDebts = _canManageSuppliers
                ? _suppliers.GetAll(false)
                    .Where(x => x.Debt > 0.004m)
                    .OrderByDescending(x => x.Debt)
                    .ThenBy(x => x.Name)
                    .ToList()
                : new List<Supplier>();

            // The period is 1, 7, 14 or 30 days. Any other stored value, or missing settings,
            // gives 7.
            int chartDays = _displaySettings == null
                ? 7
                : NormalizeChartPeriod(_displaySettings.SalesChartPeriodDays);
            // The range includes today. For 7 days ending on the 10th, chartFrom is the 4th.
            DateTime chartFrom = DateTime.Today.AddDays(-(chartDays - 1));
            List<Sale> chartSales = _sales.GetSalesByPeriod(chartFrom, DateTime.Today, 50000);
            // Builds one point for every day, including days with no sales (value 0), so the trend
            // always has chartDays entries. Sales are grouped by CreatedAt.Date, and each
            // contributes TotalAmount − ReturnedAmount.
            List<DailySalesPoint> trend = Enumerable.Range(0, chartDays)
                .Select(offset => chartFrom.AddDays(offset))
                .Select(day => new DailySalesPoint
                {
                    Day = day,
                    Value = chartSales.Where(x => x.CreatedAt.Date == day.Date)
                        .Sum(x => x.TotalAmount - x.ReturnedAmount)
                })
                .ToList();

            // The incident count covers 7 days, and ApplySnapshot's label repeats "7" in its text,
            // so changing one of them means changing the other.
            return new DashboardSnapshot
            {
                Shift = shift,
                FiscalSuffix = fiscalSuffix,
                CashBalance = _cash.GetCurrentCashBalance(),
                TodayCashSales = _sales.TodayPaymentTotal("Cash"),
                TodayCardSales = _sales.TodayPaymentTotal("Card"),
                TodayReceiptCount = _sales.TodayReceiptCount(),
                TodayRevenue = _sales.TodayRevenue(),
                TodayReturns = _returns.TodayReturns(),
                StockValue = _stock.TotalInventoryValue(),
                SoonEnding = _stock.GetSoonEndingProducts(),
                SupplierDebts = supplierDebts,
                SupplierDebtTotal = supplierDebts.Sum(x => x.Debt),
                NegativeStockIncidentCount = _negativeStockControl.GetRecentIncidentCount(7),
                NegativeStockPolicy = _negativeStockControl.GetSettings().Policy,
                SalesTrend = trend
            };
        }

        /// <summary>
        /// Runs on the UI thread. It fills both the classic and the modern controls whatever the
        /// mode, so hidden controls still hold current values.
        /// </summary>
        private void ApplySnapshot(DashboardSnapshot snapshot)
        {
            _lastSnapshot = snapshot;
            CashShift shift = snapshot.Shift;
            bool open = shift != null;
            DashboardOpenShiftButton.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            DashboardCloseShiftButton.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            ModernOpenShiftButton.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            ModernCloseShiftButton.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // In modern mode the card stays neutral and only the status text is coloured. In
            // classic mode the whole card takes the success or error colour, with a matching text
            // brush.
            if (_modernInterface)
            {
                CashShiftCard.Background = FindResource("PanelBrush") as Brush;
                CashShiftStatusText.Foreground = FindResource(open ? "SuccessBrush" : "ErrorBrush") as Brush;
                CashShiftDetailsText.Foreground = FindResource("MutedBrush") as Brush;
            }
            else
            {
                CashShiftCard.Background = FindResource(open ? "SuccessBrush" : "ErrorBrush") as Brush;
                Brush on = FindResource(open ? "SuccessTextBrush" : "ErrorTextBrush") as Brush;
                CashShiftStatusText.Foreground = on;
                CashShiftDetailsText.Foreground = on;
            }
            CashShiftStatusText.Text = open ? "Відкрита" : "Закрита";
            // shift is only dereferenced when open is true, which means shift is not null.
            CashShiftDetailsText.Text = open
                ? "Зміна #" + shift.Id + " · відкрита " + shift.OpenedAt.ToString("dd.MM.yyyy HH:mm") + snapshot.FiscalSuffix
                : "Готівкові операції потребують відкритої зміни";

            ModernShiftStatusText.Text = CashShiftStatusText.Text;
            ModernShiftStatusText.Foreground = FindResource(open ? "SuccessBrush" : "ErrorBrush") as Brush;
            ModernShiftDetailsText.Text = open
                ? "Зміна #" + shift.Id + " · " + shift.OpenedAt.ToString("dd.MM HH:mm")
                : "Потрібна для готівкових операцій";
            // Both fiscal texts depend only on whether a suffix was built. The details show the
            // suffix with its leading spaces and dots trimmed, so " · A: B" becomes "A: B".
            ModernFiscalStatusText.Text = open && !string.IsNullOrWhiteSpace(snapshot.FiscalSuffix)
                ? "Канал підключено"
                : "Контроль у продажі";
            ModernFiscalDetailsText.Text = open && !string.IsNullOrWhiteSpace(snapshot.FiscalSuffix)
                ? snapshot.FiscalSuffix.Trim(' ', '·')
                : "Стан каналів перевіряється перед чеком";

            // "N2" uses the current culture's grouping and decimal separators. The currency suffix
            // goes through localization.
            CashBalanceText.Text = snapshot.CashBalance.ToString("N2") + LocalizationService.T(" грн");
            TodayCashSalesText.Text = snapshot.TodayCashSales.ToString("N2") + LocalizationService.T(" грн");
            TodayCardSalesText.Text = snapshot.TodayCardSales.ToString("N2") + LocalizationService.T(" грн");
            TodaySalesText.Text = snapshot.TodayReceiptCount.ToString();
            TodayRevenueText.Text = snapshot.TodayRevenue.ToString("N2") + LocalizationService.T(" грн");
            TodayReturnsText.Text = snapshot.TodayReturns.ToString("N2") + LocalizationService.T(" грн");
            StockValueText.Text = snapshot.StockValue.ToString("N2") + LocalizationService.T(" грн");
            // A new list is assigned on every reload, which drops the grid's previous selection.
            SoonEndingGrid.ItemsSource = snapshot.SoonEnding;
            LowStockText.Text = snapshot.SoonEnding.Count.ToString();
            SoonEndingTab.Header = "Скоро закінчиться (" + snapshot.SoonEnding.Count + ")";
            SupplierDebtTotalText.Text = snapshot.SupplierDebtTotal.ToString("N2") + LocalizationService.T(" грн");
            SupplierDebtSummaryText.Text = "Загальний борг: " + snapshot.SupplierDebtTotal.ToString("N2")
                + LocalizationService.T(" грн");
            SupplierDebtsGrid.ItemsSource = snapshot.SupplierDebts;
            SupplierDebtsTab.Header = "Борги постачальникам (" + snapshot.SupplierDebts.Count + ")";
            OpenSupplierDebtsButton.IsEnabled = _canManageSuppliers && snapshot.SupplierDebts.Count > 0;
            NegativeStockIncidentText.Text = snapshot.NegativeStockIncidentCount.ToString();
            NegativeStockPolicyText.Text = "за 7 днів · " + NegativeStockControlRepository
                .PolicyTitle(snapshot.NegativeStockPolicy);

            // Because ItemsSource was just replaced, the first debtor is normally selected again.
            // That keeps PaySupplierButton usable without a click.
            if (snapshot.SupplierDebts.Count > 0 && SupplierDebtsGrid.SelectedItem == null)
                SupplierDebtsGrid.SelectedIndex = 0;
            // SupplierDebtsGrid_OnSelectionChanged computes the same rule. It is set here as well
            // so the state is correct right after a reload.
            PaySupplierButton.IsEnabled = _canManageSuppliers && SupplierDebtsGrid.SelectedItem != null;

            RenderSalesChart(snapshot);

            // A successful reload clears any earlier error or success message.
            StatusText.Text = string.Empty;
        }

        /// <summary>
        /// Runs once from the constructor. The supplier checkbox is hidden without permission, but
        /// its value is still read and saved with the other settings.
        /// </summary>
        private void LoadDashboardDisplaySettings()
        {
            _displaySettings = _dashboardSettingsService.Load(_currentUser == null ? 0 : _currentUser.Id);
            PopulateDashboardSettingsControls(_displaySettings);
            ShowSupplierDebtCheckBox.Visibility = _canManageSuppliers
                ? Visibility.Visible
                : Visibility.Collapsed;
            ApplyDashboardDisplaySettings();
        }

        /// <summary>
        /// Null settings fall back to the defaults. Any chart type other than "Line", compared
        /// case-insensitively, selects "Bars". The period is assigned as a string, so it matches
        /// only an item whose selected value is that same string.
        /// </summary>
        private void PopulateDashboardSettingsControls(DashboardDisplaySettings settings)
        {
            settings = settings ?? new DashboardDisplaySettings();
            ShowCashBalanceCheckBox.IsChecked = settings.ShowCashBalance;
            ShowTodayCashSalesCheckBox.IsChecked = settings.ShowTodayCashSales;
            ShowTodayCardSalesCheckBox.IsChecked = settings.ShowTodayCardSales;
            ShowTodayReceiptCountCheckBox.IsChecked = settings.ShowTodayReceiptCount;
            ShowTodayRevenueCheckBox.IsChecked = settings.ShowTodayRevenue;
            ShowTodayReturnsCheckBox.IsChecked = settings.ShowTodayReturns;
            ShowStockValueCheckBox.IsChecked = settings.ShowStockValue;
            ShowLowStockCheckBox.IsChecked = settings.ShowLowStock;
            ShowSupplierDebtCheckBox.IsChecked = settings.ShowSupplierDebt;
            ShowNegativeStockCheckBox.IsChecked = settings.ShowNegativeStock;
            ShowSalesChartCheckBox.IsChecked = settings.ShowSalesChart;
            ShowAdditionalInfoCheckBox.IsChecked = settings.ShowAdditionalInfo;
            SalesChartTypeBox.SelectedValue = string.Equals(settings.SalesChartType, "Line", StringComparison.OrdinalIgnoreCase)
                ? "Line"
                : "Bars";
            SalesChartPeriodBox.SelectedValue = NormalizeChartPeriod(settings.SalesChartPeriodDays).ToString();
        }

        /// <summary>
        /// An unchecked or indeterminate box reads as false. A period that is not a number becomes
        /// 7, and then goes through NormalizeChartPeriod.
        /// </summary>
        private DashboardDisplaySettings ReadDashboardSettingsControls()
        {
            return new DashboardDisplaySettings
            {
                ShowCashBalance = ShowCashBalanceCheckBox.IsChecked == true,
                ShowTodayCashSales = ShowTodayCashSalesCheckBox.IsChecked == true,
                ShowTodayCardSales = ShowTodayCardSalesCheckBox.IsChecked == true,
                ShowTodayReceiptCount = ShowTodayReceiptCountCheckBox.IsChecked == true,
                ShowTodayRevenue = ShowTodayRevenueCheckBox.IsChecked == true,
                ShowTodayReturns = ShowTodayReturnsCheckBox.IsChecked == true,
                ShowStockValue = ShowStockValueCheckBox.IsChecked == true,
                ShowLowStock = ShowLowStockCheckBox.IsChecked == true,
                ShowSupplierDebt = ShowSupplierDebtCheckBox.IsChecked == true,
                ShowNegativeStock = ShowNegativeStockCheckBox.IsChecked == true,
                ShowSalesChart = ShowSalesChartCheckBox.IsChecked == true,
                ShowAdditionalInfo = ShowAdditionalInfoCheckBox.IsChecked == true,
                SalesChartType = Convert.ToString(SalesChartTypeBox.SelectedValue) == "Line" ? "Line" : "Bars",
                SalesChartPeriodDays = NormalizeChartPeriod(
                    ParseInt(Convert.ToString(SalesChartPeriodBox.SelectedValue), 7))
            };
        }

        /// <summary>
        /// The supplier debt card needs both the setting and the supplier permission.
        /// </summary>
        private void ApplyDashboardDisplaySettings()
        {
            DashboardDisplaySettings settings = _displaySettings ?? new DashboardDisplaySettings();
            CashBalanceCard.Visibility = settings.ShowCashBalance ? Visibility.Visible : Visibility.Collapsed;
            TodayCashSalesCard.Visibility = settings.ShowTodayCashSales ? Visibility.Visible : Visibility.Collapsed;
            TodayCardSalesCard.Visibility = settings.ShowTodayCardSales ? Visibility.Visible : Visibility.Collapsed;
            TodayReceiptCountCard.Visibility = settings.ShowTodayReceiptCount ? Visibility.Visible : Visibility.Collapsed;
            TodayRevenueCard.Visibility = settings.ShowTodayRevenue ? Visibility.Visible : Visibility.Collapsed;
            TodayReturnsCard.Visibility = settings.ShowTodayReturns ? Visibility.Visible : Visibility.Collapsed;
            StockValueCard.Visibility = settings.ShowStockValue ? Visibility.Visible : Visibility.Collapsed;
            LowStockCard.Visibility = settings.ShowLowStock ? Visibility.Visible : Visibility.Collapsed;
            SupplierDebtCard.Visibility = settings.ShowSupplierDebt && _canManageSuppliers
                ? Visibility.Visible
                : Visibility.Collapsed;
            NegativeStockCard.Visibility = settings.ShowNegativeStock ? Visibility.Visible : Visibility.Collapsed;
            SalesChartPanel.Visibility = settings.ShowSalesChart ? Visibility.Visible : Visibility.Collapsed;
            AdditionalInfoCard.Visibility = settings.ShowAdditionalInfo ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Both chart hosts are cleared first. Hiding the chart, or having no snapshot yet,
        /// therefore leaves nothing drawn.
        /// </summary>
        private void RenderSalesChart(DashboardSnapshot snapshot)
        {
            SalesChartColumns.Children.Clear();
            SalesChartLineCanvas.Children.Clear();
            if (_displaySettings == null || !_displaySettings.ShowSalesChart || snapshot == null)
                return;

            List<DailySalesPoint> points = snapshot.SalesTrend ?? new List<DailySalesPoint>();
            SalesChartTitleText.Text = "Продажі за " + (_displaySettings.SalesChartPeriodDays == 1
                ? "сьогодні"
                : _displaySettings.SalesChartPeriodDays + " днів");
            SalesChartDescriptionText.Text = "Чиста виручка після повернень, у валюті програми. "
                + "Тип діаграми і період задаються в налаштуванні екрана.";

            bool line = string.Equals(_displaySettings.SalesChartType, "Line", StringComparison.OrdinalIgnoreCase);
            if (line)
            {
                RenderSalesLine(points);
                return;
            }

            SalesChartColumns.Visibility = Visibility.Visible;
            SalesChartLineCanvas.Visibility = Visibility.Collapsed;
            // One column per day. The width grows by 90 px per day with a floor of 420, so 30 days
            // give 2700 px.
            SalesChartColumns.Columns = Math.Max(1, points.Count);
            SalesChartColumns.Width = Math.Max(420, points.Count * 90);
            ChartValue[] items = points.Select(x => new ChartValue(
                x.Day.ToString("dd.MM"),
                x.Value,
                "SuccessBrush")).ToArray();
            // Bars are scaled to the largest absolute value. A maximum under 0.01 is replaced by
            // 1, so an all-zero period divides safely and draws flat.
            decimal max = items.Max(x => Math.Abs(x.Value));
            if (max < 0.01m)
                max = 1;

            foreach (ChartValue item in items)
            {
                StackPanel column = new StackPanel
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                column.Children.Add(new TextBlock
                {
                    Text = item.Value.ToString("N2") + LocalizationService.T(" грн"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 6)
                });
                Grid barHost = new Grid { Height = 145 };
                // For example, with max 2000 a value of 500 gives 500 / 2000 × 145 = 36.25 px. Any
                // non-zero value gets at least 5 px, and negative values use their absolute size,
                // so they also rise upward.
                double height = item.Value == 0
                    ? 0
                    : Math.Max(5, (double)(Math.Abs(item.Value) / max) * 145.0);
                Border bar = new Border
                {
                    Width = 64,
                    Height = height,
                    CornerRadius = new CornerRadius(6, 6, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    ToolTip = item.Title + ": " + item.Value.ToString("N2") + LocalizationService.T(" грн")
                };
                // A resource reference keeps following the brush if the resource changes. The
                // FindResource calls elsewhere read the brush only once.
                bar.SetResourceReference(Border.BackgroundProperty, item.BrushKey);
                barHost.Children.Add(bar);
                column.Children.Add(barHost);
                column.Children.Add(new TextBlock
                {
                    Text = item.Title,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Foreground = FindResource("MutedBrush") as Brush,
                    Margin = new Thickness(0, 8, 0, 0)
                });
                SalesChartColumns.Children.Add(column);
            }
        }

        /// <summary>
        /// The canvas is 205 px high. Values map to y from 15 (the maximum) to 160 (zero or
        /// negative), and the date labels sit at y 174. For 7 points on a 620 px canvas the step is
        /// 570 / 6 = 95, so point 3 sits at x = 310.
        /// </summary>
        private void RenderSalesLine(IList<DailySalesPoint> points)
        {
            SalesChartColumns.Visibility = Visibility.Collapsed;
            SalesChartLineCanvas.Visibility = Visibility.Visible;
            double width = Math.Max(620, points.Count * 70.0);
            SalesChartLineCanvas.Width = width;
            SalesChartLineCanvas.Height = 205;
            // An empty list gets max 1 here, so the later divisions always have a non-zero
            // divisor.
            decimal max = points.Count == 0 ? 1 : points.Max(x => Math.Abs(x.Value));
            if (max < 0.01m)
                max = 1;
            Polyline line = new Polyline
            {
                Stroke = FindResource("SuccessBrush") as Brush,
                StrokeThickness = 3,
                StrokeLineJoin = PenLineJoin.Round
            };
            for (int i = 0; i < points.Count; i++)
            {
                DailySalesPoint item = points[i];
                double x = points.Count == 1 ? width / 2.0 : 25 + i * ((width - 50) / (points.Count - 1));
                // Negative values are clamped to 0, so they plot on the baseline instead of below
                // it.
                double y = 15 + (1 - (double)(Math.Max(0, item.Value) / max)) * 145;
                line.Points.Add(new Point(x, y));

                Ellipse marker = new Ellipse
                {
                    Width = 9,
                    Height = 9,
                    Fill = FindResource("AccentBrush") as Brush,
                    ToolTip = item.Day.ToString("dd.MM.yyyy") + ": " + item.Value.ToString("N2") + LocalizationService.T(" грн")
                };
                // Offsetting by half the 9 px size centres the marker on the line point.
                Canvas.SetLeft(marker, x - 4.5);
                Canvas.SetTop(marker, y - 4.5);
                SalesChartLineCanvas.Children.Add(marker);

                TextBlock label = new TextBlock
                {
                    Text = item.Day.ToString("dd.MM"),
                    FontSize = 10,
                    Foreground = FindResource("MutedBrush") as Brush
                };
                // The 18 px offset roughly centres the "dd.MM" label under its point.
                Canvas.SetLeft(label, x - 18);
                Canvas.SetTop(label, 174);
                SalesChartLineCanvas.Children.Add(label);
            }
            // Inserting the line at index 0 draws it beneath the markers and labels, since earlier
            // children render below later ones.
            SalesChartLineCanvas.Children.Insert(0, line);
        }

        /// <summary>
        /// Only 1, 14 and 30 pass through unchanged. Every other value, including 7 itself, yields
        /// 7.
        /// </summary>
        private static int NormalizeChartPeriod(int value)
        {
            return value == 1 || value == 14 || value == 30 ? value : 7;
        }

        /// <summary>
        /// Returns fallback when the text is null, empty or not an int.
        /// </summary>
        private static int ParseInt(string value, int fallback)
        {
            int result;
            return int.TryParse(value, out result) ? result : fallback;
        }

        /// <summary>
        /// Only toggles the panel. The checkboxes are not reset from the saved settings, so unsaved
        /// edits remain when the panel is opened again.
        /// </summary>
        private void CustomizeDashboardButton_OnClick(object sender, RoutedEventArgs e)
        {
            DashboardSettingsPanel.Visibility = DashboardSettingsPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Reads the controls, saves them under the user id, applies card visibility, and redraws
        /// from _lastSnapshot without querying again. After a period change, the title shows the
        /// new period while the points keep the old one until the next reload.
        /// </summary>
        private void SaveDashboardLayoutButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Assigned before Save, so if saving fails the new settings are still in memory,
                // and the next reload uses their chart period.
                _displaySettings = ReadDashboardSettingsControls();
                _dashboardSettingsService.Save(
                    _currentUser == null ? 0 : _currentUser.Id,
                    _displaySettings);
                ApplyDashboardDisplaySettings();
                RenderSalesChart(_lastSnapshot);
                DashboardSettingsPanel.Visibility = Visibility.Collapsed;
                StatusText.Foreground = FindResource("SuccessBrush") as Brush;
                UiLocalizationBehavior.SetDataText(StatusText, LocalizationService.T("Вигляд головного екрана збережено для користувача «")
                    + (_currentUser == null ? "—" : _currentUser.DisplayName) + "».");
            }
            catch (Exception ex)
            {
                StatusText.Foreground = FindResource("ErrorBrush") as Brush;
                StatusText.Text = "Не вдалося зберегти вигляд головного екрана: " + ex.Message;
            }
        }

        /// <summary>
        /// Resets the controls to the defaults and then goes through the save path, so the defaults
        /// are also stored for this user.
        /// </summary>
        private void RestoreDashboardLayoutButton_OnClick(object sender, RoutedEventArgs e)
        {
            _displaySettings = new DashboardDisplaySettings();
            PopulateDashboardSettingsControls(_displaySettings);
            SaveDashboardLayoutButton_OnClick(sender, e);
        }

        /// <summary>
        /// Checks the permission again at click time. The amount dialog is filled with the
        /// suggested opening balance. The button is disabled until the coordinator finishes, and
        /// the view reloads whether the call succeeded or threw, so the buttons match the stored
        /// shift state.
        /// </summary>
        private async void DashboardOpenShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "cash.shift")) return;
            decimal suggestedOpening = _cash.GetSuggestedOpeningBalance();
            CashAmountWindow window = new CashAmountWindow(
                "Відкриття касової зміни", "Початковий залишок готівки", "Відкрити зміну",
                "Автоматично підставлено фактичний залишок при закритті попередньої зміни. За потреби суму можна виправити вручну.",
                suggestedOpening)
            { Owner = Window.GetWindow(this) };
            // A cancelled dialog returns without changing anything.
            if (window.ShowDialog() != true) return;
            DashboardOpenShiftButton.IsEnabled = false;
            try
            {
                CashShiftDetailsText.Text = _shiftCoordinator.IsLinkedModeEnabled()
                    ? "Відкриваю локальну та фіскальну зміни…"
                    : "Відкриваю касову зміну…";
                ShiftCoordinationResult result = await _shiftCoordinator.OpenAsync(1, window.Amount, _currentUser.Id);
                await ReloadAsync();
                // The coordinator's message, plus any warning, is shown only in linked mode.
                if (result.LinkedMode)
                    MessageBox.Show(result.Message + (string.IsNullOrWhiteSpace(result.Warning) ? string.Empty : "\n\n" + result.Warning),
                        "ПРРО / зміна");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
                // Reloads after an error as well, so the display reflects whatever state the
                // failed call left behind.
                await ReloadAsync();
            }
            finally
            {
                DashboardOpenShiftButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Mirrors opening a shift. The expected balance is shown in the prompt and used as the
        /// default amount for the counted cash.
        /// </summary>
        private async void DashboardCloseShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "cash.shift")) return;
            decimal expectedBalance = _cash.GetExpectedBalance();
            CashAmountWindow window = new CashAmountWindow(
                "Закриття касової зміни", "Фактична готівка в касі", "Закрити зміну",
                "За програмою очікується " + expectedBalance.ToString("N2") + LocalizationService.T(" грн."), expectedBalance)
            { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() != true) return;
            DashboardCloseShiftButton.IsEnabled = false;
            try
            {
                CashShiftDetailsText.Text = _shiftCoordinator.IsLinkedModeEnabled()
                    ? "Перевіряю ПРРО та закриваю зв’язані зміни…"
                    : "Закриваю касову зміну…";
                ShiftCoordinationResult result = await _shiftCoordinator.CloseAsync(1, window.Amount, _currentUser.Id);
                await ReloadAsync();
                if (result.LinkedMode)
                    MessageBox.Show(result.Message + (string.IsNullOrWhiteSpace(result.Warning) ? string.Empty : "\n\n" + result.Warning),
                        "ПРРО / зміна");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
                await ReloadAsync();
            }
            finally
            {
                DashboardCloseShiftButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reloads after the dialog closes, whatever its result, so the cash balance reflects any
        /// withdrawals made.
        /// </summary>
        private async void WithdrawalsButton_OnClick(object sender, RoutedEventArgs e)
        {
            new CashWithdrawalsWindow(DateTime.Today, _currentUser) { Owner = Window.GetWindow(this) }.ShowDialog();
            await ReloadAsync();
        }

        /// <summary>
        /// Reloads after the dialog closes, whatever its result.
        /// </summary>
        private async void AdditionalInfoButton_OnClick(object sender, RoutedEventArgs e)
        {
            new AdditionalInfoWindow { Owner = Window.GetWindow(this) }.ShowDialog();
            await ReloadAsync();
        }

        /// <summary>
        /// Switches to the debt tab, selects the first row if none is selected, and moves focus
        /// there.
        /// </summary>
        private void OpenSupplierDebtsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!_canManageSuppliers) return;
            DashboardTabs.SelectedItem = SupplierDebtsTab;
            if (SupplierDebtsGrid.Items.Count > 0 && SupplierDebtsGrid.SelectedItem == null)
                SupplierDebtsGrid.SelectedIndex = 0;
            SupplierDebtsGrid.Focus();
        }


        /// <summary>
        /// Does not reload, so the incident count updates only on the next reload.
        /// </summary>
        private void OpenNegativeStockIncidentsButton_OnClick(object sender, RoutedEventArgs e)
        {
            new NegativeStockIncidentsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        /// <summary>
        /// Payment is enabled only when the selection is a Supplier and the user has the
        /// permission.
        /// </summary>
        private void SupplierDebtsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PaySupplierButton.IsEnabled = _canManageSuppliers && SupplierDebtsGrid.SelectedItem is Supplier;
        }

        /// <summary>
        /// A double click goes through the same checks as the payment button.
        /// </summary>
        private void SupplierDebtsGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SupplierDebtsGrid.SelectedItem is Supplier)
                PaySupplierButton_OnClick(sender, e);
        }

        /// <summary>
        /// Reads the supplier again before paying, so a debt settled since the last reload is
        /// caught with the same 0.004 threshold used in BuildSnapshot. After a payment or an error
        /// the view reloads.
        /// </summary>
        private async void PaySupplierButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!_canManageSuppliers) return;
            Supplier selected = SupplierDebtsGrid.SelectedItem as Supplier;
            if (selected == null)
            {
                MessageBox.Show("Оберіть постачальника.");
                return;
            }
            try
            {
                Supplier supplier = _suppliers.GetById(selected.Id);
                if (supplier == null || supplier.Debt <= 0.004m)
                {
                    MessageBox.Show("Борг цього постачальника вже погашено.");
                    await ReloadAsync();
                    return;
                }
                SupplierPaymentWindow window = new SupplierPaymentWindow(supplier) { Owner = Window.GetWindow(this) };
                // Cancelling the payment dialog returns early. The finally block still recomputes
                // the button state.
                if (window.ShowDialog() != true) return;
                PaySupplierButton.IsEnabled = false;
                _suppliers.AddPayment(supplier.Id, window.Amount, window.PaymentMethod, window.Comment, _currentUser.Id);
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
                await ReloadAsync();
            }
            finally
            {
                // Recomputed after the reload, which may have reselected the first debtor or
                // emptied the grid.
                PaySupplierButton.IsEnabled = _canManageSuppliers && SupplierDebtsGrid.SelectedItem is Supplier;
            }
        }
    }
}
