/*
 * Drives a WPF control for one cash register. It shows the open cash shift and its totals, opens
 * and closes shifts, records and edits cash-in and cash-out movements, and lists recent shifts.
 * Reload is the central refresh: it auto-closes an expired shift, re-reads the open shift, sets
 * button visibility and enablement from shift state and permissions, and fills the summary texts
 * and grids. Almost every action ends by calling it. Shift open and close await the coordinator
 * behind the _shiftBusy guard, while cash movements are synchronous repository calls behind
 * _cashMovementBusy. In modern mode the constructor rebuilds the XAML layout into a split
 * workspace, and choosing a shift loads its movements in the background, with _selectionVersion
 * dropping stale results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class FinanceView : UserControl
    {
        /// <summary>
        /// Every repository and coordinator call in this control targets this single register id.
        /// </summary>
        private const long RegisterId = 1;
        private readonly User _currentUser;
        private readonly CashRepository _repository = new CashRepository();
        private readonly SupplierRepository _supplierRepository = new SupplierRepository();
        private readonly FiscalRepository _fiscalRepository = new FiscalRepository();
        private readonly CashFiscalShiftCoordinator _shiftCoordinator = new CashFiscalShiftCoordinator();

        /// <summary>
        /// Cached result of the last Reload, null when no shift is open. The cash handlers' finally
        /// blocks read it to re-enable buttons, so it reflects the state as of the most recent
        /// Reload.
        /// </summary>
        private CashShift _openShift;
        /// <summary>
        /// Guards the cash-in and cash-out handlers against a second movement starting while one is
        /// being saved.
        /// </summary>
        private bool _cashMovementBusy;
        /// <summary>
        /// Set while an open or close request is awaited, so a second shift request returns at
        /// once.
        /// </summary>
        private bool _shiftBusy;
        /// <summary>
        /// Read once in the constructor, so changing the appearance setting later does not affect
        /// an existing instance.
        /// </summary>
        private readonly bool _modernInterface;
        /// <summary>
        /// Shown under the shifts grid only in modern mode. RenderSelectedShift clears and refills
        /// its children for the chosen shift.
        /// </summary>
        private readonly StackPanel _selectedShiftSummary = new StackPanel();
        /// <summary>
        /// Each selection change and each Unloaded increments this counter. A background movement
        /// load keeps the value it started with and discards its result if the counter has moved
        /// on.
        /// </summary>
        private int _selectionVersion;
        /// <summary>
        /// Assigned only by ApplyInterfaceMode in modern mode, so it stays null in the classic
        /// layout.
        /// </summary>
        public ModernSplitWorkspace ModernWorkspace { get; private set; }

        public FinanceView(User currentUser)
        {
            _currentUser = currentUser;
            // Must run before ApplyInterfaceMode, which restyles and reparents the named XAML
            // elements it creates.
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            SizeChanged += (sender, args) => UpdateHeaderLayout();
            Loaded += (sender, args) => UpdateHeaderLayout();
            // Reload runs on every Loaded, so data is re-read each time the control is attached
            // again.
            Loaded += (s, e) => Reload();
            // Bumping the version on unload makes any movement load still in flight drop its
            // result.
            Unloaded += (s, e) => _selectionVersion++;
        }

        private void ApplyInterfaceMode()
        {
            // Classic mode keeps the XAML layout and styles exactly as declared.
            if (!_modernInterface) return;
            Brush background = FindResource("BgBrush") as Brush;
            Background = background;
            FinancePage.Background = background;
            FinancePage.Margin = (Thickness)FindResource("ModernPageMargin");
            FinanceTitleText.Text = "Фінанси";
            FinanceTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            FinanceSubtitleText.Text = "Касова зміна та фізичний рух готівки по касі №1";
            OpenShiftButton.Style = FindResource("ModernButtonStyle") as Style;
            CloseShiftButton.Style = FindResource("ModernButtonStyle") as Style;
            CashInButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CashOutButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            TodayWithdrawalsButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RefreshButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            EditMovementButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            OpenShiftButton.Content = ModernUi.IconContent("\uE710", LocalizationService.T("Відкрити зміну"));
            CloseShiftButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Закрити зміну"));
            CashInButton.Content = ModernUi.IconContent("\uE8C8", LocalizationService.T("Внести кошти"));
            CashOutButton.Content = ModernUi.IconContent("\uE8D8", LocalizationService.T("Вилучити кошти"));
            TodayWithdrawalsButton.Content = ModernUi.IconContent("\uE81C", LocalizationService.T("Вилучення сьогодні"));
            RefreshButton.Content = ModernUi.IconContent("\uE72C", LocalizationService.T("Оновити"));
            EditMovementButton.Content = ModernUi.IconContent("\uE70F", LocalizationService.T("Редагувати операцію"));
            ShiftSummaryCard.Background = Brushes.Transparent;
            ShiftSummaryCard.BorderThickness = new Thickness(0);
            ShiftSummaryCard.Padding = new Thickness(0);
            ApplyModernSummaryCard(ShiftStatusCard);
            ApplyModernSummaryCard(OpeningBalanceCard);
            ApplyModernSummaryCard(CashSalesCard);
            ApplyModernSummaryCard(ExpectedBalanceCard);
            CashSalesText.Foreground = FindResource("SuccessBrush") as Brush;
            ExpectedBalanceText.Foreground = FindResource("AccentBrush") as Brush;
            FinanceTabs.Style = FindResource("ModernTabControlStyle") as Style;
            MovementsTab.Style = FindResource("ModernTabItemStyle") as Style;
            ShiftsTab.Style = FindResource("ModernTabItemStyle") as Style;
            ApplyModernGrid(MovementsGrid, FindResource("ModernCashMovementRowStyle") as Style);
            ApplyModernGrid(ShiftsGrid, FindResource("ModernDataGridRowStyle") as Style);
            // The tab contents are detached before being reparented, because a WPF element can
            // belong to only one logical parent at a time.
            var movements = (FrameworkElement)MovementsTab.Content;
            var shifts = (FrameworkElement)ShiftsTab.Content;
            MovementsTab.Content = null; ShiftsTab.Content = null;
            movements.Margin = new Thickness(0); shifts.Margin = new Thickness(0);
            // A two-row grid: the shifts table fills the star row and the selected-shift summary
            // sits in the auto-sized row below it.
            var shiftPane = new Grid(); shiftPane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); shiftPane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); shiftPane.Children.Add(shifts);
            var summaryPane = ModernWorkspaceUi.Surface(_selectedShiftSummary, 12); summaryPane.Margin = new Thickness(0, 9, 0, 0); Grid.SetRow(summaryPane, 1); shiftPane.Children.Add(summaryPane);
            FinancePage.Children.Remove(FinanceTabs);
            // The tabs are replaced by a split workspace placed in the same page row. It gets the
            // movements surface, the shift pane, the key "finance", the user id (0 when there is
            // no user) and the ratio 0.6.
            ModernWorkspace = new ModernSplitWorkspace(ModernWorkspaceUi.Surface(movements, 12), shiftPane, "finance", _currentUser?.Id ?? 0, 0.6);
            Grid.SetRow(ModernWorkspace, 2); FinancePage.Children.Add(ModernWorkspace);
            // Columns are addressed by position, so these indexes depend on the column order
            // declared in XAML. Reordering columns there would hide or resize the wrong ones.
            ShiftsGrid.Columns[3].Visibility = ShiftsGrid.Columns[4].Visibility = ShiftsGrid.Columns[8].Visibility = Visibility.Collapsed;
            ShiftsGrid.Columns[0].Width = new DataGridLength(40); ShiftsGrid.Columns[1].Width = new DataGridLength(75); ShiftsGrid.Columns[2].Width = new DataGridLength(120);
            foreach (int columnIndex in new[] { 5, 6, 7 }) ShiftsGrid.Columns[columnIndex].Width = new DataGridLength(85);
            MovementsGrid.Columns[0].Width = new DataGridLength(115); MovementsGrid.Columns[1].Width = new DataGridLength(145); MovementsGrid.Columns[2].Width = new DataGridLength(90);
            MovementsGrid.Columns[3].Width = new DataGridLength(115); MovementsGrid.Columns[4].Width = new DataGridLength(110); MovementsGrid.Columns[5].MinWidth = 140;
            // Fills the summary with the placeholder heading before any shift is selected.
            RenderSelectedShift(null);
        }

        /// <summary>
        /// Gives each summary card the same modern style, padding, border and rounded corners. A
        /// null card is skipped.
        /// </summary>
        private void ApplyModernSummaryCard(Border card)
        {
            if (card == null) return;
            card.Style = FindResource("ModernSummaryCardStyle") as Style;
            card.MinWidth = 0; card.Padding = new Thickness(12, 9, 12, 9); card.Margin = new Thickness(0, 0, 10, 0);
            card.Background = FindResource("PanelBrush") as Brush;
            card.BorderBrush = FindResource("BorderBrush") as Brush;
            card.BorderThickness = new Thickness(1); card.CornerRadius = new CornerRadius(8);
        }

        /// <summary>
        /// Applies the shared modern grid, cell and header styles. The row style is passed in, so
        /// the movements grid and the shifts grid can use different row templates.
        /// </summary>
        private void ApplyModernGrid(DataGrid grid, Style rowStyle)
        {
            if (grid == null) return;
            grid.Style = FindResource("ModernDataGridStyle") as Style;
            grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            grid.RowStyle = rowStyle;
        }

        private void UpdateModernLayout()
        {
            UpdateHeaderLayout();
        }

        /// <summary>
        /// Moves the header action buttons depending on the control's width. It is called on every
        /// size change and on load.
        /// </summary>
        private void UpdateHeaderLayout()
        {
            // Returns early if the named header elements have not been created yet.
            if (FinanceHeaderGrid == null) return;
            // A width of 0, before the first layout pass, counts as wide. For example, at 800 the
            // actions drop to a second row spanning both columns, left-aligned; at 1200 they stay
            // right of the title in row 0.
            bool compactHeader = ActualWidth > 0 && ActualWidth < 980;
            if (compactHeader)
            {
                Grid.SetRow(FinanceHeaderActions, 1);
                Grid.SetColumn(FinanceHeaderActions, 0);
                Grid.SetColumnSpan(FinanceHeaderActions, 2);
                FinanceHeaderActions.HorizontalAlignment = HorizontalAlignment.Left;
                FinanceHeaderActions.Margin = new Thickness(0, 8, 0, 0);
            }
            else
            {
                Grid.SetRow(FinanceHeaderActions, 0);
                Grid.SetColumn(FinanceHeaderActions, 1);
                Grid.SetColumnSpan(FinanceHeaderActions, 1);
                FinanceHeaderActions.HorizontalAlignment = HorizontalAlignment.Right;
                FinanceHeaderActions.Margin = new Thickness(12, 0, 0, 0);
            }
        }

        private void Reload()
        {
            try
            {
                // Auto-closing runs first so that a shift past its allowed time is not read and
                // shown as still open.
                _repository.AutoCloseExpiredShift(RegisterId);
                _openShift = _repository.GetOpenShift(RegisterId);
                bool isOpen = _openShift != null;

                // Open and Close are shown in turn depending on whether a shift is open, but both
                // are enabled by permission alone. The cash buttons stay visible and are enabled
                // only while a shift is open.
                OpenShiftButton.Visibility = isOpen ? Visibility.Collapsed : Visibility.Visible;
                CashInButton.Visibility = Visibility.Visible;
                CashOutButton.Visibility = Visibility.Visible;
                CloseShiftButton.Visibility = isOpen ? Visibility.Visible : Visibility.Collapsed;
                OpenShiftButton.IsEnabled = PermissionService.Has(_currentUser, "cash.shift");
                CloseShiftButton.IsEnabled = PermissionService.Has(_currentUser, "cash.shift");
                CashInButton.IsEnabled = isOpen && PermissionService.Has(_currentUser, "cash.movement");
                CashOutButton.IsEnabled = isOpen && PermissionService.Has(_currentUser, "cash.movement");
                CashInButton.ToolTip = isOpen ? "Внести готівку в поточну зміну" : "Спочатку відкрийте касову зміну";
                CashOutButton.ToolTip = isOpen ? "Вилучити готівку з поточної зміни" : "Спочатку відкрийте касову зміну";
                EditMovementButton.IsEnabled = PermissionService.Has(_currentUser, "cash.movement_edit");

                if (isOpen)
                {
                    decimal expected = _repository.GetExpectedBalance(RegisterId);
                    Dictionary<string, decimal> breakdown = _repository.GetOpenShiftBreakdown(RegisterId);
                    ShiftStatusText.Text = "Відкрита";
                    string fiscalText = string.Empty;
                    // The fiscal link status is added only in linked mode. A missing link and a
                    // null status each get their own text.
                    if (_shiftCoordinator.IsLinkedModeEnabled())
                    {
                        FiscalShiftLinkRecord link = _fiscalRepository.GetShiftForLocalCashShift(_openShift.Id);
                        fiscalText = link == null ? " · ПРРО: не зв’язано" : " · ПРРО: " + (link.Status ?? "UNKNOWN");
                    }
                    ShiftDetailsText.Text = "Зміна #" + _openShift.Id + " · "
                        + _openShift.OpenedAt.ToString("dd.MM.yyyy HH:mm") + " · " + _openShift.OpenedByName + fiscalText;
                    OpeningBalanceText.Text = _openShift.OpeningBalance.ToString("N2") + LocalizationService.T(" грн");
                    // Value turns a missing breakdown key into 0, so a shift with no sales of a
                    // type shows 0.00 instead of failing.
                    CashSalesText.Text = Value(breakdown, "Sale").ToString("N2") + LocalizationService.T(" грн");
                    DebtPaymentsText.Text = "Погашення боргів: " + Value(breakdown, "DebtPayment").ToString("N2") + LocalizationService.T(" грн");
                    // The withdrawal total is shown as an absolute value whatever its sign. For
                    // example, a CashOut total of -150 is shown as 150.00.
                    CashInOutText.Text = "Внесення: +" + Value(breakdown, "CashIn").ToString("N2") + " · вилучення: " + Math.Abs(Value(breakdown, "CashOut")).ToString("N2") + LocalizationService.T(" грн");
                    ExpectedBalanceText.Text = expected.ToString("N2") + LocalizationService.T(" грн");
                    // Loads at most 500 movements of the open shift.
                    MovementsGrid.ItemsSource = _repository.GetMovements(_openShift.Id, 500);
                    MovementTitleText.Text = "Рухи поточної зміни #" + _openShift.Id;
                }
                else
                {
                    ShiftStatusText.Text = "Закрита";
                    ShiftDetailsText.Text = "Відкрийте зміну перед першою готівковою операцією.";
                    OpeningBalanceText.Text = LocalizationService.T("0,00 грн");
                    CashSalesText.Text = LocalizationService.T("0,00 грн");
                    DebtPaymentsText.Text = LocalizationService.T("Погашення боргів: 0,00 грн");
                    CashInOutText.Text = LocalizationService.T("Внесення: 0,00 · вилучення: 0,00 грн");
                    ExpectedBalanceText.Text = LocalizationService.T("0,00 грн");
                    MovementsGrid.ItemsSource = null;
                    MovementTitleText.Text = "Рухи поточної зміни";
                }

                // Recent shifts, up to 100, are reloaded whether or not a shift is open.
                ShiftsGrid.ItemsSource = _repository.GetRecentShifts(RegisterId, 100);
                if (_modernInterface)
                {
                    // Modern mode preselects the open shift, or the first row when none is open or
                    // it is not in the list. The selection handler then fills the movements grid
                    // for that shift.
                    ShiftsGrid.SelectedItem = ShiftsGrid.Items.Cast<CashShift>()
                        .FirstOrDefault(s => s.Id == _openShift?.Id) ?? ShiftsGrid.Items.Cast<CashShift>().FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                // Any failure during the refresh is reported in one message. UI values already set
                // before the exception stay as they are.
                MessageBox.Show("Не вдалося завантажити касу.\n\n" + ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the breakdown amount for the key, or 0 when the key is absent.
        /// </summary>
        private static decimal Value(Dictionary<string, decimal> values, string key)
        {
            decimal amount;
            return values.TryGetValue(key, out amount) ? amount : 0m;
        }

        private async void OpenShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Returns silently while a shift request is running or when the user lacks the shift
            // permission.
            if (_shiftBusy || !PermissionService.Has(_currentUser, "cash.shift")) return;

            // The dialog is prefilled with the suggested opening amount read before it is shown,
            // and the user can edit it.
            decimal suggestedBalance = _repository.GetSuggestedOpeningBalance(RegisterId);
            CashAmountWindow window = new CashAmountWindow(
                "Відкриття касової зміни",
                "Початковий залишок готівки",
                "Відкрити зміну",
                "Автоматично підставлено фактичний залишок при закритті попередньої зміни. За потреби суму можна виправити вручну.",
                suggestedBalance,
                showComment: false,
                commentRequired: false);
            window.Owner = Window.GetWindow(this);
            bool? result = window.ShowDialog();
            // A dialog closed without confirming gives false or null, and both count as cancel.
            if (!result.GetValueOrDefault()) return;

            OpenShiftButton.IsEnabled = false;
            _shiftBusy = true;
            // Disabling the whole control blocks every other button while the coordinator is
            // awaited.
            IsEnabled = false;
            try
            {
                ShiftDetailsText.Text = _shiftCoordinator.IsLinkedModeEnabled()
                    ? "Відкриваю локальну та фіскальну зміни…"
                    : "Відкриваю касову зміну…";
                // The await resumes on the UI thread, so the Reload and dialogs that follow can
                // touch controls directly.
                ShiftCoordinationResult shiftResult = await _shiftCoordinator.OpenAsync(RegisterId, window.Amount, _currentUser.Id);
                Reload();
                // The report prompt is offered after the refresh, with false marking an opening
                // rather than a closing.
                MiniT400ShiftReportPrompt.Offer(_currentUser, Window.GetWindow(this), false);
                if (shiftResult.LinkedMode)
                {
                    // Only linked mode shows a result box. A non-empty warning is appended and
                    // switches the icon from Information to Warning.
                    MessageBox.Show(shiftResult.Message + (string.IsNullOrWhiteSpace(shiftResult.Warning) ? string.Empty : "\n\n" + shiftResult.Warning),
                                    "ПРРО / зміна", MessageBoxButton.OK,
                                    string.IsNullOrWhiteSpace(shiftResult.Warning) ? MessageBoxImage.Information : MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
                // On failure the view is refreshed so it shows whatever state the shift actually
                // reached.
                Reload();
            }
            finally
            {
                _shiftBusy = false;
                IsEnabled = true;
                // Runs after IsEnabled is restored, so the final button states come from a fresh
                // read.
                Reload();
            }
        }

        private void CashInButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Unlike the shift handlers, this checks permission before the dialog and checks the
            // busy flag only after it.
            if (!PermissionService.Has(_currentUser, "cash.movement")) return;

            CashAmountWindow window = new CashAmountWindow(
                "Внесення коштів",
                "Сума внесення",
                "Внести",
                "Внесення збільшує фактичну готівку в касі та очікуваний залишок.",
                0m,
                showComment: true,
                commentRequired: true);
            window.Owner = Window.GetWindow(this);
            bool? result = window.ShowDialog();
            if (!result.GetValueOrDefault()) return;

            // A second click that reaches this point while a save is in progress is dropped
            // without a message.
            if (_cashMovementBusy) return;
            _cashMovementBusy = true;
            CashInButton.IsEnabled = false;
            CashOutButton.IsEnabled = false;
            try
            {
                _repository.AddCashIn(RegisterId, window.Amount, window.Comment, _currentUser.Id);
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                _cashMovementBusy = false;
                // Availability is recomputed from _openShift as the last Reload left it. If Reload
                // failed, this is the earlier value.
                bool available = _openShift != null && PermissionService.Has(_currentUser, "cash.movement");
                CashInButton.IsEnabled = available;
                CashOutButton.IsEnabled = available;
            }
        }

        private void CashOutButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "cash.movement")) return;

            CashAmountWindow window = new CashAmountWindow(
                "Вилучення коштів",
                "Сума вилучення",
                "Вилучити",
                "Вилучення зменшує очікувану суму готівки в касі.",
                0m,
                showComment: true,
                commentRequired: true,
                suppliers: _supplierRepository.GetAll(onlyActive: true),
                showPayrollOption: new PayrollRepository().CanWithdrawOwn(_currentUser, RegisterId));
            window.Owner = Window.GetWindow(this);
            bool? result = window.ShowDialog();
            if (!result.GetValueOrDefault())
            {
                // The dialog can end unconfirmed with a payroll request. In that case a separate
                // payroll window handles the withdrawal, the view is refreshed, and no ordinary
                // cash-out is recorded.
                if (window.PayrollRequested)
                {
                    try
                    {
                        PayrollWithdrawalWindow payrollWindow = new PayrollWithdrawalWindow(_currentUser, RegisterId);
                        payrollWindow.Owner = Window.GetWindow(this);
                        payrollWindow.ShowDialog();
                    }
                    catch (Exception ex) { ShowError(ex); }
                    Reload();
                }
                return;
            }

            if (_cashMovementBusy) return;
            _cashMovementBusy = true;
            CashInButton.IsEnabled = false;
            CashOutButton.IsEnabled = false;
            try
            {
                // The supplier chosen in the dialog is passed along with the withdrawal.
                _repository.AddCashOut(RegisterId, window.Amount, window.Comment, _currentUser.Id, window.SelectedSupplierId);
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                _cashMovementBusy = false;
                bool available = _openShift != null && PermissionService.Has(_currentUser, "cash.movement");
                CashInButton.IsEnabled = available;
                CashOutButton.IsEnabled = available;
            }
        }

        private async void CloseShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_shiftBusy || !PermissionService.Has(_currentUser, "cash.shift")) return;

            // The expected balance is read before the dialog so that it can be shown in the hint
            // and prefilled as the counted amount.
            decimal expected = _repository.GetExpectedBalance(RegisterId);
            CashAmountWindow window = new CashAmountWindow(
                "Закриття касової зміни",
                "Фактична готівка в касі",
                "Закрити зміну",
                "За програмою в касі очікується " + expected.ToString("N2") + LocalizationService.T(" грн. Порахуйте фактичну готівку і введіть суму нижче."),
                expected,
                showComment: false,
                commentRequired: false);
            window.Owner = Window.GetWindow(this);
            bool? result = window.ShowDialog();
            if (!result.GetValueOrDefault()) return;

            CloseShiftButton.IsEnabled = false;
            _shiftBusy = true;
            IsEnabled = false;
            try
            {
                // The report prompt is offered before the close is attempted, with closing set to
                // true.
                MiniT400ShiftReportPrompt.Offer(_currentUser, Window.GetWindow(this), closing: true);
                ShiftDetailsText.Text = _shiftCoordinator.IsLinkedModeEnabled()
                    ? "Перевіряю фіскальну чергу та закриваю Checkbox…"
                    : "Закриваю касову зміну…";
                ShiftCoordinationResult shiftResult = await _shiftCoordinator.CloseAsync(RegisterId, window.Amount, _currentUser.Id);
                CashShift closedShift = shiftResult.LocalShift;
                // When the coordinator returns no local shift, the difference counts as 0 and the
                // expected amount falls back to the value read before the dialog.
                decimal difference = closedShift?.Difference ?? 0m;
                string message = shiftResult.Message
                    + "\nОчікувалось: " + (closedShift?.ExpectedClosingBalance ?? expected).ToString("N2") + LocalizationService.T(" грн\nФактично: ")
                    + window.Amount.ToString("N2") + LocalizationService.T(" грн\nРізниця: ")
                    + difference.ToString("N2") + LocalizationService.T(" грн");
                if (!string.IsNullOrWhiteSpace(shiftResult.Warning))
                    message += "\n\n" + shiftResult.Warning;
                MessageBox.Show(message,
                                shiftResult.LinkedMode ? "ПРРО / зміна" : "OutPOSt",
                                MessageBoxButton.OK,
                                Math.Abs(difference) > 0.004m || !string.IsNullOrWhiteSpace(shiftResult.Warning)
                                    ? MessageBoxImage.Warning
                                    : MessageBoxImage.Information);
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
                Reload();
            }
            finally
            {
                _shiftBusy = false;
                IsEnabled = true;
                Reload();
            }
        }

        /// <summary>
        /// Opens the withdrawals window for the current date and refreshes after it closes,
        /// whatever its result.
        /// </summary>
        private void TodayWithdrawalsButton_OnClick(object sender, RoutedEventArgs e)
        {
            CashWithdrawalsWindow window = new CashWithdrawalsWindow(DateTime.Today, _currentUser);
            window.Owner = Window.GetWindow(this);
            window.ShowDialog();
            Reload();
        }

        private void EditMovementButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Unlike the other handlers, a missing permission here is reported to the user instead
            // of ignored silently.
            if (!PermissionService.Has(_currentUser, "cash.movement_edit"))
            {
                MessageBox.Show("Недостатньо прав для редагування руху коштів.");
                return;
            }

            CashMovement movement = MovementsGrid.SelectedItem as CashMovement;
            if (movement == null)
            {
                MessageBox.Show("Виберіть внесення або вилучення.");
                return;
            }
            // Only manual cash-in and cash-out movements can be edited. Sales, returns and debt
            // payments are refused.
            if (movement.MovementType != "CashIn" && movement.MovementType != "CashOut")
            {
                MessageBox.Show("Операції продажу, повернення та погашення боргу вручну не редагуються.");
                return;
            }

            bool cashOut = movement.MovementType == "CashOut";
            CashAmountWindow window = new CashAmountWindow(
                cashOut ? "Редагування вилучення" : "Редагування внесення",
                cashOut ? "Сума вилучення" : "Сума внесення",
                "Зберегти",
                "Виправлення змінить існуючий рух коштів, а не створить новий.",
                Math.Abs(movement.Amount),
                showComment: true,
                commentRequired: true,
                initialComment: movement.Comment,
                suppliers: cashOut ? _supplierRepository.GetAll(onlyActive: true) : null,
                selectedSupplierId: movement.SupplierId);
            window.Owner = Window.GetWindow(this);
            bool? result = window.ShowDialog();
            if (!result.GetValueOrDefault()) return;
            try
            {
                // The existing movement is updated by id instead of a new one being added. For a
                // cash-in, the supplier is passed as null.
                _repository.UpdateManualMovement(movement.Id, window.Amount, window.Comment, _currentUser.Id,
                    cashOut ? window.SelectedSupplierId : null);
                Reload();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        /// <summary>
        /// Loads the movements of the chosen shift into the movements grid. Modern mode loads on a
        /// background thread and also shows the shift summary, while classic mode loads
        /// synchronously.
        /// </summary>
        private async void ShiftsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var shift = ShiftsGrid.SelectedItem as CashShift;
            // The counter is incremented before the null check, so even a deselection invalidates
            // a load still in flight.
            int version = ++_selectionVersion;
            if (shift == null)
            {
                if (_modernInterface) { RenderSelectedShift(null); MovementsGrid.ItemsSource = null; }
                return;
            }
            try
            {
                if (_modernInterface)
                {
                    RenderSelectedShift(shift);
                    // The grid is cleared and the title shows a loading text, so the previous
                    // shift's rows are not shown under the new selection.
                    MovementsGrid.ItemsSource = null;
                    MovementTitleText.Text = "Завантаження рухів зміни #" + shift.Id + "…";
                    // The repository query runs on a thread-pool thread, and only the returned
                    // list is assigned on the UI thread.
                    List<CashMovement> movements = await Task.Run(() => _repository.GetMovements(shift.Id, 500));
                    // Drops results that are no longer current. For example, picking shift 5 and
                    // then shift 6 makes the counter 2, so shift 5's load, started at 1, returns
                    // here without touching the grid.
                    if (version != _selectionVersion) return;
                    MovementsGrid.ItemsSource = movements;
                }
                else
                {
                    MovementsGrid.ItemsSource = _repository.GetMovements(shift.Id, 500);
                }
                MovementTitleText.Text = "Рухи зміни #" + shift.Id + " (" + shift.StatusDisplay + ")";
            }
            catch (Exception ex)
            {
                // Classic mode shows an error box. Modern mode writes the error into the title,
                // but only if this load is still the current selection.
                if (!_modernInterface) ShowError(ex);
                else if (version == _selectionVersion) MovementTitleText.Text = "Не вдалося завантажити рухи: " + ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds the summary panel from scratch. A null shift shows only the prompt heading.
        /// </summary>
        private void RenderSelectedShift(CashShift shift)
        {
            _selectedShiftSummary.Children.Clear();
            _selectedShiftSummary.Children.Add(ModernWorkspaceUi.Text(shift == null ? "Оберіть касову зміну" : "Підсумок зміни #" + shift.Id, 16, true));
            if (shift == null) return;
            ModernWorkspaceUi.Field(_selectedShiftSummary, "Відкрито", shift.OpenedAt.ToString("dd.MM.yyyy HH:mm"));
            ModernWorkspaceUi.Field(_selectedShiftSummary, "Початковий залишок", shift.OpeningBalance.ToString("N2") + LocalizationService.T(" грн"));
            // An open shift has no final expected balance yet, so text is shown instead of an
            // amount. Missing actual or difference values show a dash.
            ModernWorkspaceUi.Field(_selectedShiftSummary, "Очікувалось", shift.IsOpen ? "Зміна ще відкрита" : shift.ExpectedClosingBalance.ToString("N2") + LocalizationService.T(" грн"));
            ModernWorkspaceUi.Field(_selectedShiftSummary, "Фактично", shift.ActualClosingBalance.HasValue ? shift.ActualClosingBalance.Value.ToString("N2") + LocalizationService.T(" грн") : "—");
            ModernWorkspaceUi.Field(_selectedShiftSummary, "Різниця", shift.Difference.HasValue ? shift.Difference.Value.ToString("N2") + LocalizationService.T(" грн") : "—");
        }

        /// <summary>
        /// Shows the exception message in a single error box used by all handlers.
        /// </summary>
        private static void ShowError(Exception ex)
        {
            MessageBox.Show(ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
