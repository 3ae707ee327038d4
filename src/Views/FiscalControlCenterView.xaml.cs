/*
 * Shows the live state of the fiscal register integration: the local cash shift, the linked fiscal
 * shift, the fiscal receipt queue and recent receipts. It also lets the user open or close shifts
 * and retry single documents. Two timers drive it: a local reload reads only repository data and
 * redraws every status text and button, and a slower remote check asks CheckBoxApiService for the
 * register status and then runs the local reload as well. The fields `_remoteStatus`,
 * `_remoteError` and `_remoteCheckedAt` carry the last remote result into every local reload.
 * `_busy` and `_remoteRefreshRunning` keep shift operations, retries and remote checks from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class FiscalControlCenterView : UserControl
    {
        private readonly FiscalRepository _fiscal = new FiscalRepository();
        private readonly CashRepository _cash = new CashRepository();
        private readonly FiscalReceiptProcessor _processor = new FiscalReceiptProcessor();
        private readonly CashFiscalShiftCoordinator _shiftCoordinator = new CashFiscalShiftCoordinator();
        private readonly CheckBoxSettingsService _settingsService = new CheckBoxSettingsService();
        private readonly User _currentUser;
        private readonly System.Windows.Threading.DispatcherTimer _localTimer;
        private readonly System.Windows.Threading.DispatcherTimer _remoteTimer;
        /// <summary>
        /// Last successful remote status; null when the integration is disabled, the last check
        /// failed or no check has run yet.
        /// </summary>
        private CheckBoxConnectionStatus _remoteStatus;
        /// <summary>
        /// Message of the last failed remote check; non-empty only after a failure, and it takes
        /// priority over every other overall status except a disabled integration.
        /// </summary>
        private string _remoteError;
        /// <summary>
        /// Time of the last remote check, whether it succeeded or failed; null until the first
        /// check finishes. The overall status uses it to tell "never checked" apart from "checked
        /// and no fiscal shift open".
        /// </summary>
        private DateTime? _remoteCheckedAt;
        /// <summary>
        /// True while a shift operation or a document retry is running; it disables the action
        /// buttons and makes non-forced remote checks skip.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Re-entry guard so that timer ticks, F5 and button clicks never run two remote checks at
        /// once.
        /// </summary>
        private bool _remoteRefreshRunning;
        /// <summary>
        /// Read once here, so the styling and the responsive layout are chosen for the lifetime of
        /// this view and do not follow later appearance changes.
        /// </summary>
        private readonly bool _modernInterface;


        public FiscalControlCenterView(User currentUser)
        {
            _currentUser = currentUser ?? throw new ArgumentNullException("currentUser");
            // The permission check runs before InitializeComponent, so it happens before any
            // control of the view is built.
            PermissionService.Demand(_currentUser, "prro.view", "перегляд ПРРО Control Center");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();

            // The local reload only reads local data, so it runs every 15 seconds. The remote
            // check calls the provider API and runs every 60 seconds.
            _localTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _localTimer.Tick += delegate { ReloadLocal(); };
            _remoteTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            _remoteTimer.Tick += async delegate { await RefreshRemoteAsync(false); };
            // Loaded can fire again after Unloaded when the view is re-shown, so the timers are
            // restarted only if stopped. The first remote check is forced so that it runs even
            // while `_busy` is set.
            Loaded += async delegate
            {
                ReloadLocal();
                if (!_localTimer.IsEnabled) _localTimer.Start();
                if (!_remoteTimer.IsEnabled) _remoteTimer.Start();
                await RefreshRemoteAsync(true);
            };
            // Stopping both timers while the view is off screen keeps ticks from redrawing hidden
            // controls and calling the provider API.
            Unloaded += delegate
            {
                _localTimer.Stop();
                _remoteTimer.Stop();
            };
        }

        /// <summary>
        /// Applies the modern theme resources and icon button contents. It then hooks SizeChanged
        /// and Loaded so the responsive layout is recomputed whenever the width changes. In classic
        /// mode it leaves the XAML defaults alone.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;

            Brush pageBackground = FindResource("BgBrush") as Brush;
            Background = pageBackground;
            FiscalPage.Background = pageBackground;
            FiscalPage.Margin = (Thickness)FindResource("ModernPageMargin");
            FiscalTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            FiscalTitleText.FontSize = 26;
            FiscalSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;

            OverallStatusCard.Style = FindResource("ModernOperationalCardStyle") as Style;
            FiscalQueueCard.Style = FindResource("ModernSurfaceStyle") as Style;
            // The three summary cards share one style, and their margin is cleared because
            // PlaceStatusCards sets the spacing between them.
            foreach (Border card in new[] { CashierStatusCard, LocalShiftStatusCard, FiscalShiftStatusCard })
            {
                card.Style = FindResource("ModernSummaryCardStyle") as Style;
                card.Margin = new Thickness(0);
            }

            RecoveryButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
            OpenShiftButton.Style = FindResource("ModernButtonStyle") as Style;
            CloseShiftButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CopyFiscalCodeButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RetrySelectedButton.Style = FindResource("ModernButtonStyle") as Style;

            RecoveryButton.Content = ModernUi.IconContent("\uE777", LocalizationService.T("Recovery Center"));
            RefreshButton.Content = ModernUi.IconContent("\uE72C", LocalizationService.T("Оновити  F5"));
            OpenShiftButton.Content = ModernUi.IconContent("\uE710", LocalizationService.T("Відкрити зміну"));
            CloseShiftButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Закрити зміну"));
            CopyFiscalCodeButton.Content = ModernUi.IconContent("\uE8C8", LocalizationService.T("Копіювати код"));
            RetrySelectedButton.Content = ModernUi.IconContent("\uE72C", LocalizationService.T("Перевірити / повторити"));

            // Only RecentGrid gets the modern grid styles; ApplyModernGrid sets all four grid
            // style properties from named resources.
            ApplyModernGrid(RecentGrid);
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
        }

        private void ApplyModernGrid(DataGrid grid)
        {
            grid.Style = FindResource("ModernDataGridStyle") as Style;
            grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
        }

        /// <summary>
        /// Switches between a wide and a compact arrangement. Compact applies only when the width
        /// is known and below 940: at 800 the page margin becomes 14 and the action panels move
        /// below their headers. At 0, before the first layout pass, the wide arrangement is kept.
        /// </summary>
        private void UpdateModernLayout()
        {
            if (!_modernInterface || FiscalPage == null) return;

            // The check for ActualWidth above zero keeps the first, not yet measured pass from
            // being treated as narrow.
            bool compact = ActualWidth > 0 && ActualWidth < 940;
            FiscalPage.Margin = compact ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
            PlaceHeaderActions(compact);
            PlaceStatusCards(compact);
            PlaceTwoColumnActions(FiscalShiftActions, compact);
            PlaceTwoColumnActions(FiscalDocumentActions, compact);
        }

        private void PlaceHeaderActions(bool compact)
        {
            // Compact moves the header actions into row 1 across both columns, under the title;
            // wide keeps them right-aligned in column 1 of row 0.
            System.Windows.Controls.Grid.SetRow(FiscalHeaderActions, compact ? 1 : 0);
            System.Windows.Controls.Grid.SetColumn(FiscalHeaderActions, compact ? 0 : 1);
            System.Windows.Controls.Grid.SetColumnSpan(FiscalHeaderActions, compact ? 2 : 1);
            FiscalHeaderActions.HorizontalAlignment = compact ? System.Windows.HorizontalAlignment.Stretch : System.Windows.HorizontalAlignment.Right;
            FiscalHeaderActions.Margin = compact ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        }

        /// <summary>
        /// Wide places the cards side by side in columns 0, 2 and 4 of row 0. Compact stacks them
        /// in rows 0, 1 and 2, each spanning all five columns, with a 10-unit top gap on every card
        /// after the first.
        /// </summary>
        private void PlaceStatusCards(bool compact)
        {
            Border[] cards = new Border[] { CashierStatusCard, LocalShiftStatusCard, FiscalShiftStatusCard };
            int[] regularColumns = new int[] { 0, 2, 4 };
            for (int i = 0; i < cards.Length; i++)
            {
                System.Windows.Controls.Grid.SetRow(cards[i], compact ? i : 0);
                System.Windows.Controls.Grid.SetColumn(cards[i], compact ? 0 : regularColumns[i]);
                System.Windows.Controls.Grid.SetColumnSpan(cards[i], compact ? 5 : 1);
                cards[i].Margin = compact && i > 0 ? new Thickness(0, 10, 0, 0) : new Thickness(0);
            }
        }

        /// <summary>
        /// Same wide and compact rule as PlaceHeaderActions, applied to any panel in a two-column
        /// grid; it is used for both the shift and the document action panels.
        /// </summary>
        private static void PlaceTwoColumnActions(StackPanel panel, bool compact)
        {
            System.Windows.Controls.Grid.SetRow(panel, compact ? 1 : 0);
            System.Windows.Controls.Grid.SetColumn(panel, compact ? 0 : 1);
            System.Windows.Controls.Grid.SetColumnSpan(panel, compact ? 2 : 1);
            panel.HorizontalAlignment = compact ? System.Windows.HorizontalAlignment.Stretch : System.Windows.HorizontalAlignment.Right;
            panel.Margin = compact ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        }

        /// <summary>
        /// Reads the settings, open cash shift, queue counters, the 25 most recent receipts and the
        /// shift link, then redraws every status text. It finishes by recomputing all button states
        /// and the overall status from that data plus the last remote result. Any failure is shown
        /// in the status line and the overall card instead of propagating, so a timer tick never
        /// throws.
        /// </summary>
        private void ReloadLocal()
        {
            try
            {
                CheckBoxSettings settings = _settingsService.Load();
                CashShift shift = _cash.GetOpenShift(1);
                FiscalQueueStats queue = _fiscal.GetQueueStats();
                List<FiscalReceiptRecord> recent = _fiscal.GetRecentReceipts(25);
                // The link is looked up only when a local shift is open; with no shift it stays
                // null, and the fiscal shift card then falls back to the remote status.
                FiscalShiftLinkRecord link = shift == null ? null : _fiscal.GetShiftForLocalCashShift(shift.Id);

                // The selected record is read before ItemsSource is replaced, because replacing it
                // drops the grid's selection.
                FiscalReceiptRecord previous = RecentGrid.SelectedItem as FiscalReceiptRecord;
                RecentGrid.ItemsSource = recent;
                // Records are matched on document type (ignoring case), sale id and return id
                // rather than by reference, so a row still matches when the reloaded list holds
                // different objects for the same document.
                FiscalReceiptRecord match = previous == null ? null : recent.FirstOrDefault(r => string.Equals(r.DocumentType, previous.DocumentType, StringComparison.OrdinalIgnoreCase) && r.SaleId == previous.SaleId && r.ReturnId == previous.ReturnId);
                if (match != null) RecentGrid.SelectedItem = match;
                // The previous selection is restored when the document is still listed. The first
                // row is selected only when nothing is selected, so a periodic reload does not
                // move the user's selection back to the top.
                if (RecentGrid.SelectedItem == null && recent.Count > 0) RecentGrid.SelectedIndex = 0;

                LocalShiftText.Text = shift == null ? "Закрита" : "Відкрита · #" + shift.Id;
                LocalShiftDetailsText.Text = shift == null
                    ? "Немає відкритої локальної касової зміни"
                    : "Від " + shift.OpenedAt.ToString("dd.MM.yyyy HH:mm") + " · початковий залишок " + shift.OpeningBalance.ToString("N2") + LocalizationService.T(" грн");

                // With a link, the card shows its status, or UNKNOWN when that is null, plus the
                // shortened provider shift id. Without a link, it shows the remote status when
                // that reports an open shift, otherwise a no-link message.
                FiscalShiftText.Text = link == null ? (_remoteStatus != null && _remoteStatus.HasOpenShift ? "OPENED" : "Немає локального зв’язку") : ((link.Status ?? "UNKNOWN") + (string.IsNullOrWhiteSpace(link.ProviderShiftId) ? string.Empty : " · " + ShortId(link.ProviderShiftId)));
                FiscalShiftDetailsText.Text = link != null
                    ? "ФН каси: " + (string.IsNullOrWhiteSpace(link.CashRegisterFiscalNumber) ? "—" : link.CashRegisterFiscalNumber) + " · оновлено " + link.UpdatedAt.ToLocalTime().ToString("dd.MM HH:mm:ss")
                    : (settings.LinkCashAndFiscalShifts && shift != null ? "Локальна зміна ще не прив’язана до фіскальної" : "Зв’язана зміна відсутня");

                // The four counters come from GetQueueStats; the overall status below uses the
                // same numbers to choose its message.
                QueueText.Text = "Очікує/обробляється: " + queue.Pending
                    + " · Помилки: " + queue.Errors
                    + " · Потрібна увага: " + queue.NeedsReview
                    + " · Успішно: " + queue.Done;
                // The recent list is taken as newest first here, so its first entry is reported as
                // the last receipt.
                FiscalReceiptRecord first = recent.FirstOrDefault();
                LastReceiptText.Text = first == null
                    ? "Останній чек: —"
                    : "Останній чек: " + first.DocumentTypeDisplay + " " + first.LocalNumberDisplay + " · " + first.StatusDisplay + (string.IsNullOrWhiteSpace(first.FiscalCode) ? string.Empty : " · " + first.FiscalCode);

                // Recovery is offered only when some document is pending, failed or needs review.
                // For example, 0 pending, 1 error and 0 review gives a sum of 1, so the button is
                // enabled.
                RecoveryButton.IsEnabled = queue.Pending + queue.Errors + queue.NeedsReview > 0;
                UpdateShiftButtons(settings, shift);
                UpdateSelectionButtons();
                UpdateOverallStatus(settings, shift, link, queue);
            }
            catch (Exception exception)
            {
                StatusText.Text = "Не вдалося оновити локальний стан ПРРО: " + exception.Message;
                SetOverall("Помилка локального стану", exception.Message, "ErrorBrush");
            }
        }

        /// <summary>
        /// Asks the provider for the register status and stores the result in the remote fields,
        /// then always finishes with a local reload so the overall status reflects it. A forced
        /// call still runs while `_busy` is set, which the shift handlers rely on to refresh right
        /// after their own operation. A concurrent call is dropped rather than queued.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshRemoteAsync(bool force)
        {
            if (_remoteRefreshRunning || (_busy && !force)) return;
            _remoteRefreshRunning = true;
            CheckBoxSettings settings = _settingsService.Load();
            // When the integration is disabled, the remote state is cleared so no stale status or
            // error survives. This path runs before the try block, so it clears the running flag
            // itself.
            if (!settings.Enabled)
            {
                _remoteStatus = null;
                _remoteError = null;
                _remoteCheckedAt = null;
                CashierText.Text = "ПРРО вимкнено";
                RemoteCheckText.Text = "Увімкніть інтеграцію в Налаштуваннях";
                ReloadLocal();
                _remoteRefreshRunning = false;
                return;
            }

            try
            {
                // Only forced checks show progress and lock the refresh button; timer checks run
                // without touching the UI until they finish.
                if (force)
                {
                    RefreshButton.IsEnabled = false;
                    StatusText.Text = "Перевіряю CheckBox…";
                }
                CheckBoxApiService api = new CheckBoxApiService(settings, _settingsService.LoadSecrets());
                CheckBoxConnectionStatus status = await api.GetStatusAsync();
                _remoteStatus = status;
                _remoteError = null;
                _remoteCheckedAt = DateTime.Now;
                CashierText.Text = string.IsNullOrWhiteSpace(status.CashierName) ? "Підключено" : status.CashierName;
                RemoteCheckText.Text = "Зв’язок є · " + EnvironmentDisplay(settings.Environment) + " · перевірено " + _remoteCheckedAt.Value.ToString("HH:mm:ss");
                // A returned shift id is written to the local shift records on every successful
                // check, so the link data follows the provider even when no shift action was taken
                // here.
                if (!string.IsNullOrWhiteSpace(status.ShiftId)) _fiscal.UpsertShift(status, null);
                StatusText.Text = "CheckBox відповідає.";
            }
            catch (Exception exception)
            {
                // A failed check clears the status but records the error and time.
                // UpdateOverallStatus then reports the connection problem ahead of any shift
                // mismatch.
                _remoteStatus = null;
                _remoteError = exception.Message;
                _remoteCheckedAt = DateTime.Now;
                CashierText.Text = "Немає підтвердженого зв’язку";
                RemoteCheckText.Text = "Остання перевірка " + _remoteCheckedAt.Value.ToString("HH:mm:ss") + " · " + exception.Message;
                StatusText.Text = "CheckBox недоступний: " + exception.Message;
            }
            finally
            {
                // Clearing the flag and reloading in finally runs on success and failure alike.
                // Success, failure and the disabled path all leave the refresh button enabled.
                _remoteRefreshRunning = false;
                RefreshButton.IsEnabled = true;
                ReloadLocal();
            }
        }

        /// <summary>
        /// In linked mode the buttons follow the local cash shift and need the cash.shift
        /// permission. Otherwise they follow the remote fiscal shift and need prro.manage. Opening
        /// is also allowed when the remote state is unknown, so the user is not blocked before the
        /// first successful check.
        /// </summary>
        private void UpdateShiftButtons(CheckBoxSettings settings, CashShift shift)
        {
            if (settings.Enabled && settings.LinkCashAndFiscalShifts)
            {
                OpenShiftButton.Content = "Відкрити спільну зміну";
                CloseShiftButton.Content = "Закрити спільну зміну";
                OpenShiftButton.IsEnabled = !_busy && shift == null && PermissionService.Has(_currentUser, "cash.shift");
                CloseShiftButton.IsEnabled = !_busy && shift != null && PermissionService.Has(_currentUser, "cash.shift");
                return;
            }

            OpenShiftButton.Content = "Відкрити ПРРО зміну";
            CloseShiftButton.Content = "Закрити ПРРО зміну";
            bool canManage = settings.Enabled && PermissionService.Has(_currentUser, "prro.manage");
            OpenShiftButton.IsEnabled = !_busy && canManage && (_remoteStatus == null || !_remoteStatus.HasOpenShift);
            CloseShiftButton.IsEnabled = !_busy && canManage && _remoteStatus != null && _remoteStatus.HasOpenShift;
        }

        /// <summary>
        /// Picks one overall message by a fixed priority: disabled, then connection error, then
        /// problem documents, then shift mismatches in linked mode, then pending documents, and
        /// otherwise ready. For example, 2 errors and 3 pending report the error message, because
        /// that check returns first.
        /// </summary>
        private void UpdateOverallStatus(CheckBoxSettings settings, CashShift shift, FiscalShiftLinkRecord link, FiscalQueueStats queue)
        {
            if (!settings.Enabled)
            {
                SetOverall("ПРРО вимкнено", "Фіскалізація CheckBox зараз не використовується.", "WarningBrush");
                return;
            }
            if (!string.IsNullOrWhiteSpace(_remoteError))
            {
                SetOverall("Немає зв’язку з CheckBox", _remoteError + QueueSuffix(queue), "ErrorBrush");
                return;
            }
            if (queue.Errors > 0 || queue.NeedsReview > 0)
            {
                SetOverall("Потрібна увага", "Є проблемні фіскальні документи. Відкрийте Recovery Center." + QueueSuffix(queue), "ErrorBrush");
                return;
            }
            if (settings.LinkCashAndFiscalShifts)
            {
                bool remoteOpen = _remoteStatus != null && _remoteStatus.HasOpenShift;
                // Both shifts are open but point to different provider shift ids, compared
                // ignoring case. Empty ids on either side skip this check, since they cannot be
                // compared.
                if (shift != null && link != null && remoteOpen && !string.IsNullOrWhiteSpace(link.ProviderShiftId) && !string.IsNullOrWhiteSpace(_remoteStatus.ShiftId) && !string.Equals(link.ProviderShiftId, _remoteStatus.ShiftId, StringComparison.OrdinalIgnoreCase))
                {
                    SetOverall("Розходження змін", "Локальна зміна прив’язана до іншої фіскальної зміни, ніж та, яку зараз повертає CheckBox. Не проводьте нові чеки до перевірки.", "ErrorBrush");
                    return;
                }
                // A connection error would already have returned above, so when `_remoteCheckedAt`
                // has a value here the last check succeeded and showed no open fiscal shift.
                // Before the first check this case is not reported.
                if (shift != null && !remoteOpen && _remoteCheckedAt.HasValue)
                {
                    SetOverall("Розходження змін", "Локальна зміна відкрита, але CheckBox не підтверджує відкриту фіскальну зміну.", "ErrorBrush");
                    return;
                }
                if (shift == null && remoteOpen)
                {
                    SetOverall("Розходження змін", "CheckBox має відкриту фіскальну зміну, а локальна зміна OutPOSt закрита.", "ErrorBrush");
                    return;
                }
                // Reached only when the shift states agree but no link record exists yet for the
                // open local shift, so it is a warning rather than an error.
                if (shift != null && link == null)
                {
                    SetOverall("Зміна не прив’язана", "Локальна касова зміна відкрита, але durable-зв’язок із CheckBox ще не знайдено.", "WarningBrush");
                    return;
                }
            }
            if (queue.Pending > 0)
            {
                SetOverall("Є документи в черзі", "OutPOSt продовжить автоматичну дозвірку. Закривати зв’язану зміну поки не можна." + QueueSuffix(queue), "WarningBrush");
                return;
            }
            // With no remote status yet the result stays a warning that asks for a refresh. Only a
            // confirmed status with no problem documents gives the success colour.
            SetOverall(_remoteStatus == null ? "Готово до перевірки" : "ПРРО готовий", _remoteStatus == null ? "Натисніть «Оновити», щоб підтвердити онлайн-стан CheckBox." : "CheckBox доступний, проблемних документів немає.", _remoteStatus == null ? "WarningBrush" : "SuccessBrush");
        }

        private void SetOverall(string title, string details, string brushKey)
        {
            OverallStatusTitle.Text = title;
            OverallStatusDetails.Text = details ?? string.Empty;
            // TryFindResource returns null for an unknown key instead of throwing, and the dot
            // then keeps its previous colour.
            Brush brush = TryFindResource(brushKey) as Brush;
            if (brush != null) OverallStatusDot.Background = brush;
        }

        /// <summary>
        /// Starts with a space so it can be appended directly after a full sentence; a null stats
        /// object gives an empty suffix.
        /// </summary>
        private static string QueueSuffix(FiscalQueueStats stats)
        {
            return stats == null ? string.Empty : " Черга: " + stats.Pending + ", помилки: " + stats.Errors + ", увага: " + stats.NeedsReview + ".";
        }

        /// <summary>
        /// F5 from anywhere in the view forces a remote check, except while a shift operation or
        /// retry is running.
        /// </summary>
        private async void FiscalControlCenterView_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.F5 || _busy) return;
            e.Handled = true;
            await RefreshRemoteAsync(true);
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RefreshRemoteAsync(true);
        }

        /// <summary>
        /// The recovery dialog is modal, so the local reload runs only after it closes and shows
        /// the queue counters it may have changed.
        /// </summary>
        private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            FiscalRecoveryWindow window = new FiscalRecoveryWindow(_currentUser);
            window.Owner = Window.GetWindow(this);
            window.ShowDialog();
            ReloadLocal();
        }

        /// <summary>
        /// Opens a shift the way the settings dictate: through the shift coordinator for a linked
        /// cash and fiscal shift, or directly through the API for a fiscal shift alone. Every exit
        /// after `_busy` is set, including a cancelled dialog or a declined confirmation, goes
        /// through finally, which clears `_busy` and reloads to restore the buttons.
        /// </summary>
        private async void OpenShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            CheckBoxSettings settings = _settingsService.Load();
            if (!settings.Enabled) return;
            _busy = true;
            SetBusyButtons();
            try
            {
                if (settings.LinkCashAndFiscalShifts)
                {
                    // The permission was already used to enable the button, but it is demanded
                    // again here because the settings may have changed since the last reload.
                    PermissionService.Demand(_currentUser, "cash.shift", "відкриття касової зміни");
                    CashAmountWindow window = new CashAmountWindow(
                        "Відкриття касової зміни",
                        "Початковий залишок готівки",
                        "Відкрити зміну",
                        "OutPOSt відкриє фіскальну зміну CheckBox і лише після підтвердження відкриє локальну зміну.",
                        _cash.GetSuggestedOpeningBalance(1),
                        false,
                        false,
                        null,
                        null,
                        null,
                        false);
                    window.Owner = Window.GetWindow(this);
                    if (!window.ShowDialog().GetValueOrDefault()) return;
                    // The coordinator receives the cash amount entered by the user and the user
                    // id; its message and optional warning are shown together.
                    ShiftCoordinationResult result = await _shiftCoordinator.OpenAsync(1, window.Amount, _currentUser.Id);
                    MessageBox.Show(result.Message + (string.IsNullOrWhiteSpace(result.Warning) ? string.Empty : "\n\n" + result.Warning), "ПРРО / зміна");
                }
                else
                {
                    PermissionService.Demand(_currentUser, "prro.manage", "відкриття фіскальної зміни");
                    // Only the normalized Production environment asks for confirmation; test
                    // environments open without a prompt.
                    if (CheckBoxSettingsService.NormalizeEnvironment(settings.Environment) == "Production" &&
                        MessageBox.Show("Відкрити БОЙОВУ фіскальну зміну CheckBox?", "ПРРО / CheckBox", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return;
                    CheckBoxApiService api = new CheckBoxApiService(settings, _settingsService.LoadSecrets());
                    CheckBoxConnectionStatus status = await api.OpenShiftAsync();
                    // The returned status is stored right away so the link records reflect the new
                    // shift even if the following remote check fails.
                    _fiscal.UpsertShift(status, null);
                    MessageBox.Show(status.Message ?? "Фіскальну зміну відкрито.", "ПРРО / CheckBox");
                }
                // Forced because `_busy` is still true here; an unforced check would be skipped.
                await RefreshRemoteAsync(true);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _busy = false;
                ReloadLocal();
            }
        }

        /// <summary>
        /// Mirrors OpenShiftButton_OnClick for closing. The linked path first reads the expected
        /// cash balance and offers it as the default counted amount, then passes the entered amount
        /// to the shift coordinator.
        /// </summary>
        private async void CloseShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            CheckBoxSettings settings = _settingsService.Load();
            if (!settings.Enabled) return;
            _busy = true;
            SetBusyButtons();
            try
            {
                if (settings.LinkCashAndFiscalShifts)
                {
                    PermissionService.Demand(_currentUser, "cash.shift", "закриття касової зміни");
                    // The expected balance is used twice: as the default in the amount field and
                    // in the explanation text, so the user sees the difference from what they
                    // count.
                    decimal expected = _cash.GetExpectedBalance(1);
                    CashAmountWindow window = new CashAmountWindow(
                        "Закриття касової зміни",
                        "Фактична готівка в касі",
                        "Закрити зміну",
                        "OutPOSt спочатку перевірить фіскальну чергу та закриє CheckBox, а потім локальну зміну. За програмою очікується " + expected.ToString("N2") + LocalizationService.T(" грн."),
                        expected,
                        false,
                        false,
                        null,
                        null,
                        null,
                        false);
                    window.Owner = Window.GetWindow(this);
                    if (!window.ShowDialog().GetValueOrDefault()) return;
                    ShiftCoordinationResult result = await _shiftCoordinator.CloseAsync(1, window.Amount, _currentUser.Id);
                    MessageBox.Show(result.Message + (string.IsNullOrWhiteSpace(result.Warning) ? string.Empty : "\n\n" + result.Warning), "ПРРО / зміна");
                }
                else
                {
                    PermissionService.Demand(_currentUser, "prro.manage", "закриття фіскальної зміни");
                    if (CheckBoxSettingsService.NormalizeEnvironment(settings.Environment) == "Production" &&
                        MessageBox.Show("Закрити БОЙОВУ фіскальну зміну CheckBox і сформувати Z-звіт?", "ПРРО / CheckBox", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return;
                    CheckBoxApiService api = new CheckBoxApiService(settings, _settingsService.LoadSecrets());
                    // Directly closing the fiscal shift. The confirmation above is asked only for
                    // the Production environment.
                    CheckBoxConnectionStatus status = await api.CloseShiftAsync();
                    _fiscal.UpsertShift(status, null);
                    MessageBox.Show(status.Message ?? "Запит на закриття фіскальної зміни виконано.", "ПРРО / CheckBox");
                }
                await RefreshRemoteAsync(true);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _busy = false;
                ReloadLocal();
            }
        }

        /// <summary>
        /// Disables every action button at the start of an operation. They are enabled again by the
        /// rules in ReloadLocal and UpdateSelectionButtons once `_busy` is cleared, and the refresh
        /// button also by the finally block of RefreshRemoteAsync.
        /// </summary>
        private void SetBusyButtons()
        {
            OpenShiftButton.IsEnabled = false;
            CloseShiftButton.IsEnabled = false;
            RetrySelectedButton.IsEnabled = false;
            RecoveryButton.IsEnabled = false;
            RefreshButton.IsEnabled = false;
        }

        private void RecentGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateSelectionButtons();
        }

        /// <summary>
        /// Copying needs only a selected row with a non-empty fiscal code and stays available while
        /// busy. Retrying also needs a status other than Done (ignoring case), no running operation
        /// and the prro.manage permission.
        /// </summary>
        private void UpdateSelectionButtons()
        {
            FiscalReceiptRecord selected = RecentGrid.SelectedItem as FiscalReceiptRecord;
            CopyFiscalCodeButton.IsEnabled = selected != null && !string.IsNullOrWhiteSpace(selected.FiscalCode);
            RetrySelectedButton.IsEnabled = !_busy && selected != null && !string.Equals(selected.Status, "Done", StringComparison.OrdinalIgnoreCase) && PermissionService.Has(_currentUser, "prro.manage");
        }

        private async void RetrySelectedButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RetrySelectedAsync();
        }

        /// <summary>
        /// Inside the grid, F5 forces a remote check and Enter retries the selected document, but
        /// only when the retry button is currently enabled.
        /// </summary>
        private async void RecentGrid_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F5)
            {
                e.Handled = true;
                await RefreshRemoteAsync(true);
            }
            else if (e.Key == System.Windows.Input.Key.Return && RetrySelectedButton.IsEnabled)
            {
                e.Handled = true;
                await RetrySelectedAsync();
            }
        }

        /// <summary>
        /// Resets the selected document locally and asks the processor to verify or resend it, then
        /// reports the result. The checks are repeated here because the method is also reached from
        /// the keyboard. A row that is already Done or no longer selected is ignored.
        /// </summary>
        private async System.Threading.Tasks.Task RetrySelectedAsync()
        {
            if (_busy) return;
            PermissionService.Demand(_currentUser, "prro.manage", "повторну перевірку фіскального документа");
            FiscalReceiptRecord selected = RecentGrid.SelectedItem as FiscalReceiptRecord;
            if (selected == null || string.Equals(selected.Status, "Done", StringComparison.OrdinalIgnoreCase)) return;
            _busy = true;
            SetBusyButtons();
            try
            {
                // A return is reset by its return id, and any other document by its sale id. A
                // record with neither id is passed to the processor without a reset.
                if (string.Equals(selected.DocumentType, "RETURN", StringComparison.OrdinalIgnoreCase) && selected.ReturnId.HasValue)
                    _fiscal.ResetReturnForRetry(selected.ReturnId.Value);
                else if (selected.SaleId.HasValue)
                    _fiscal.ResetForRetry(selected.SaleId.Value);
                FiscalizationResult result = await _processor.VerifyOrRetryAsync(selected);
                // The icon is a warning only when the document is not fiscalized and needs review;
                // a fiscalized result and any other result both show the information icon.
                MessageBox.Show(result.Message, "ПРРО", MessageBoxButton.OK, result.IsFiscalized ? MessageBoxImage.Information : result.NeedsReview ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show("Не вдалося перевірити документ.\n\n" + exception.Message, "ПРРО", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _busy = false;
                ReloadLocal();
            }
        }

        /// <summary>
        /// The code is trimmed both when copied and when echoed in the status line. A clipboard
        /// failure, for example when another process holds the clipboard, is reported in the status
        /// line instead of propagating.
        /// </summary>
        private void CopyFiscalCodeButton_OnClick(object sender, RoutedEventArgs e)
        {
            FiscalReceiptRecord selected = RecentGrid.SelectedItem as FiscalReceiptRecord;
            if (selected == null || string.IsNullOrWhiteSpace(selected.FiscalCode)) return;
            try
            {
                Clipboard.SetText(selected.FiscalCode.Trim());
                StatusText.Text = "Фіскальний код скопійовано: " + selected.FiscalCode.Trim();
            }
            catch (Exception exception)
            {
                StatusText.Text = "Не вдалося скопіювати код: " + exception.Message;
            }
        }

        /// <summary>
        /// Only a value that normalizes to Production is labelled as the live register; every other
        /// value, including empty, is labelled as testing.
        /// </summary>
        private static string EnvironmentDisplay(string environment)
        {
            return CheckBoxSettingsService.NormalizeEnvironment(environment) == "Production" ? "БОЙОВА каса" : "Тестування";
        }

        /// <summary>
        /// Keeps ids readable on the card: blank gives a dash, an id of up to 12 characters after
        /// trimming is shown whole, and a longer one keeps its first 8 characters plus an ellipsis.
        /// For example, a 14-character id becomes its first 8 characters followed by the ellipsis.
        /// </summary>
        private static string ShortId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "—";
            value = value.Trim();
            return value.Length <= 12 ? value : value.Substring(0, 8) + "…";
        }
    }
}
