/*
 * Shows the state of a MINI-T400ME device and lets the user act on it. It reads the connection
 * status and the local pending-document counts on load and on F5, probes COM ports, resets a
 * command error, prints X and Z reports, and compares and syncs the product catalogue between
 * OutPOSt and the device. Device calls go through one MiniT400Service instance, and the slow ones
 * run under Task.Run so the UI thread stays responsive. Buttons are enabled from permissions in
 * the constructor, and most handlers call PermissionService.Demand again before acting. The Rows
 * collection backs the grid and is rebuilt from BuildProductComparison after each mapping or push.
 */
using Microsoft.Win32;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OutPOSt.Views
{
    public partial class MiniT400ControlCenterView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Passed to every permission check; its Id is recorded as the author of mapping, push and
        /// reconcile writes.
        /// </summary>
        private readonly User _currentUser;
        /// <summary>
        /// One service instance per view, shared by every handler; concurrent use is limited by
        /// disabling the control or individual buttons while a call runs.
        /// </summary>
        private readonly MiniT400Service _service = new MiniT400Service();
        private readonly MiniT400SettingsService _settings = new MiniT400SettingsService();
        /// <summary>
        /// Read once in the constructor, so switching the appearance setting later does not restyle
        /// a view that is already open.
        /// </summary>
        private readonly bool _modernInterface;
        /// <summary>
        /// Stops a second X or Z report from starting while one is in progress; it is cleared in
        /// the finally block of PrintDailyReportAsync.
        /// </summary>
        private bool _reportBusy;

        /// <summary>
        /// The same instance stays bound to SyncGrid; handlers refill it with Clear and Add instead
        /// of replacing it, so the binding is never lost.
        /// </summary>
        public ObservableCollection<MiniT400SyncRow> Rows { get; } = new ObservableCollection<MiniT400SyncRow>();

        public MiniT400ControlCenterView(User currentUser)
        {
            _currentUser = currentUser;
            // Must run before ApplyInterfaceMode and the button setup below, because both use
            // named elements created from the XAML.
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            DataContext = this;
            SyncGrid.ItemsSource = Rows;
            // Three permission levels apply: view covers reads and diagnostics, manage covers
            // fiscal and recovery actions, and sync covers mapping and writing products.
            XReportButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            ProbePortsButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.view");
            ResetCommandErrorButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            ZReportButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            // Stays disabled until RefreshHardwareSummary finds pending documents and the user has
            // the manage permission.
            ProcessPendingButton.IsEnabled = false;
            HistoryButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.view");
            SaveMappingsButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.sync");
            ManualMapButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.sync");
            PushProductsButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.sync");
            ReconcilePricesButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.sync");
            ReadRroProductsButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.view");
            // Runs on every Loaded event, so the status is refreshed each time the view is shown
            // again. In modern mode, the layout handler added in ApplyInterfaceMode was registered
            // earlier and runs first.
            Loaded += async (s, e) => { RefreshSyncPolicyText(); await RefreshDeviceAsync(); };
            // Marks the key as handled before awaiting, so F5 does not reach other handlers while
            // the refresh is running.
            PreviewKeyDown += async (s, e) => { if (e.Key == Key.F5) { e.Handled = true; await RefreshDeviceAsync(); } };
        }

        private void ApplyInterfaceMode()
        {
            // The classic interface keeps the styles declared in XAML; none of the overrides below
            // apply to it.
            if (!_modernInterface) return;

            var background = FindResource("BgBrush") as Brush;
            Background = background;
            MiniT400Page.Background = background;
            // FindResource throws if a key is missing, and the Thickness cast throws if the
            // resource has another type. The `as Style` lookups below quietly yield null instead.
            MiniT400Page.Margin = (Thickness)FindResource("ModernPageMargin");
            MiniT400TitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            MiniT400TitleText.FontSize = 26;

            MiniT400StatusCard.Style = FindResource("ModernOperationalCardStyle") as Style;
            MiniT400StatusCard.Margin = new Thickness(0);
            MiniT400SyncCard.Style = FindResource("ModernSurfaceStyle") as Style;
            MiniT400SyncCard.Margin = new Thickness(0, 12, 0, 12);

            // Every action button first gets the secondary style. Z-report and push are then set
            // to the primary style, so this order must be kept.
            foreach (var button in MiniT400DeviceActions.Children.OfType<System.Windows.Controls.Button>())
                button.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            foreach (var button in MiniT400SyncActions.Children.OfType<System.Windows.Controls.Button>())
                button.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ZReportButton.Style = FindResource("ModernButtonStyle") as Style;
            PushProductsButton.Style = FindResource("ModernButtonStyle") as Style;

            // Assumes the first button in the device action panel is the unnamed refresh button;
            // reordering the XAML would relabel a different button.
            var refreshButton = MiniT400DeviceActions.Children.OfType<System.Windows.Controls.Button>().FirstOrDefault();
            if (refreshButton != null)
                refreshButton.Content = ModernUi.IconContent("\uE72C", LocalizationService.T("Оновити  F5"));
            ProbePortsButton.Content = ModernUi.IconContent("\uE950", LocalizationService.T("Діагностика COM"));
            ResetCommandErrorButton.Content = ModernUi.IconContent("\uE777", LocalizationService.T("Скинути помилку OA"));
            ProcessPendingButton.Content = ModernUi.IconContent("\uE895", LocalizationService.T("Завершити очікуючі"));
            HistoryButton.Content = ModernUi.IconContent("\uE81C", LocalizationService.T("Історія чеків"));
            XReportButton.Content = ModernUi.IconContent("\uE9D2", LocalizationService.T("X-звіт"));
            ZReportButton.Content = ModernUi.IconContent("\uE749", LocalizationService.T("Z-звіт"));
            ReadRroProductsButton.Content = ModernUi.IconContent("\uE896", LocalizationService.T("Зчитати РРО"));
            SaveMappingsButton.Content = ModernUi.IconContent("\uE74E", LocalizationService.T("Зберегти коди"));
            ManualMapButton.Content = ModernUi.IconContent("\uE71B", LocalizationService.T("Прив’язати вручну"));
            PushProductsButton.Content = ModernUi.IconContent("\uE898", LocalizationService.T("Вибрані → РРО"));
            ReconcilePricesButton.Content = ModernUi.IconContent("\uE8AB", LocalizationService.T("Звірити ціни"));
            ApplyModernGrid(SyncGrid);

            // Both handlers are added only in modern mode, so UpdateModernLayout also runs once
            // the control has a real size.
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

        private void UpdateModernLayout()
        {
            if (!_modernInterface || MiniT400Page == null) return;
            // ActualWidth is 0 before the first layout pass, which counts as wide. For example, at
            // 800 the margin becomes 14 and the actions align left; at 1200 the margin comes from
            // the resource and the actions align right.
            bool compact = ActualWidth > 0 && ActualWidth < 940;
            MiniT400Page.Margin = compact ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
            MiniT400DeviceActions.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            MiniT400SyncActions.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        }

        private void RefreshSyncPolicyText()
        {
            // Settings are loaded again on each call, so the department and the write-verification
            // flag reflect the current saved values.
            var settings = _settings.Load();
            SyncPolicyText.Text = "Пряме оновлення через USB/COM · податкова група 1–5 береться з картки товару OutPOSt (для нових товарів за замовчуванням група 2) · відділ " + settings.Department + " · головне джерело цін: OutPOSt · перед чеком: тільки читання карток, без команди 30 · перевірка ручного запису: " + (settings.VerifyProductWrites ? "увімкнена" : "вимкнена") + ".";
        }

        private void OpenProductSyncHelpButton_OnClick(object sender, RoutedEventArgs e)
        {
            new HelpWindow("оновлення цін товарів mini t400") { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e) { await RefreshDeviceAsync(); }

        private async Task RefreshDeviceAsync()
        {
            // Runs synchronously from local state before the device call, so the queue counts
            // update even when the device is unreachable.
            RefreshHardwareSummary();
            StatusText.Text = "Перевіряю MINI-T400ME…";
            try
            {
                // Any failure from TestConnection, including a timeout or a closed port, lands in
                // the catch block, which replaces all three status texts.
                var status = await Task.Run(() => _service.TestConnection());
                StatusText.Text = "✓ MINI-T400ME на зв’язку";
                // The goods usage is shown only when GoodsMax is positive. For example, GoodsMax 0
                // omits it, while 120 used of 5000 shows "120/5000". The open-receipt and
                // shift-over-23-hours warnings are added on separate lines.
                DeviceDetailsText.Text = (status.Signature ?? "MINI-T400ME") + "\n" +
                    "Зміна: " + (status.ShiftOpen ? "відкрита" : "закрита") + " · Касир: " + status.CashierNumber +
                    " · Останній чек: " + status.LastClosedReceiptNumber + (status.GoodsMax > 0 ? " · Товари: " + status.GoodsUsed + "/" + status.GoodsMax : string.Empty) +
                    " · Відповідь: " + status.ResponseTimeMs + " мс" +
                    (status.ReceiptOpen ? "\n⚠ На РРО зараз відкритий чек." : string.Empty) +
                    (status.ShiftOver23Hours ? "\n⚠ Зміна триває понад 23 години." : string.Empty);
                MonitorText.Text = status.Message ?? string.Empty;
            }
            catch (Exception ex)
            {
                StatusText.Text = "✕ Немає зв’язку з MINI-T400ME";
                DeviceDetailsText.Text = ex.Message;
                MonitorText.Text = "Перевірте USB/COM-порт, драйвер і параметри в Налаштування → РРО MINI-T400.";
            }
        }

        private void RefreshHardwareSummary()
        {
            try
            {
                var summary = _service.GetRecoverySummary();
                HardwareQueueText.Text = "Фіскальні документи MINI-T400ME: очікує " + summary.PendingTotal + " (продажі " + summary.PendingSales + ", повернення " + summary.PendingReturns + ") · потрібна увага " + summary.NeedsReviewTotal + " (продажі " + summary.NeedsReviewSales + ", повернення " + summary.NeedsReviewReturns + ")." + (summary.NeedsReviewTotal > 0 ? " NeedsReview не повторюється автоматично: спочатку звірте фактичний чек на РРО." : string.Empty);
                // Requires both the manage permission and at least one pending document. If the
                // summary cannot be read, the catch disables the button and resets the history
                // button from the view permission.
                ProcessPendingButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage") && summary.PendingTotal > 0;
            }
            catch (Exception ex) { HardwareQueueText.Text = "Не вдалося прочитати локальний стан MINI-T400ME: " + ex.Message; ProcessPendingButton.IsEnabled = false; HistoryButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.view"); }
        }

        private async void ProcessPendingButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Disables the whole control during the run. The finally block re-enables it and
            // refreshes the status even after an error.
            try { IsEnabled = false; await MiniT400PendingQueueAction.RunAsync(Window.GetWindow(this), _currentUser, _service, true); }
            catch (Exception ex) { MessageBox.Show("Не вдалося обробити очікуючі чеки MINI-T400ME.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { IsEnabled = true; await RefreshDeviceAsync(); }
        }

        private async void ProbePortsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.view", "діагностика COM-портів MINI-T400ME");
                ProbePortsButton.IsEnabled = false;
                StatusText.Text = "Сканую COM-порти…";
                // The first pass is the quick probe. The full probe is run only if the user agrees
                // below.
                var results = await Task.Run(() => _service.ProbePorts(false));
                if (results.Count == 0)
                {
                    MessageBox.Show("Windows не повідомляє жодного COM-порту. Перевірте USB-драйвер MINI-T400ME і кабель.", "Діагностика COM", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var supported = results.Where(x => x.Success).ToList();
                // A full scan is offered only when no port succeeded and at least one port failed
                // for a reason other than "Busy". If every port is merely busy, the offer is
                // skipped. The dialog's default answer is Yes.
                if (supported.Count == 0 && results.Any(x => x.FailureKind != "Busy") &&
                    MessageBox.Show("Швидкий пошук не знайшов MINI-T400ME. Виконати повний пошук усіх офіційно підтримуваних серійних профілів?\n\nЦе може тривати до кількох хвилин. Пошук надсилає лише безпечні інформаційні команди V0 і GS.", "Діагностика COM", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    StatusText.Text = "Виконую повну діагностику COM…";
                    results = await Task.Run(() => _service.ProbePorts(true));
                    supported = results.Where(x => x.Success).ToList();
                }
                // The final list comes from the full scan when one ran, otherwise from the quick
                // scan.
                string text = string.Join("\n", results.Select(x => (x.Success ? "✓ " : "✕ ") + x.Display));
                // The setup hints are appended only when no compatible port was found.
                string note = supported.Count == 0
                    ? "\n\nДля USB-B на MINI-T400ME 4101-9: команда 218 → USB → «ПК» без додаткових параметрів; команда 204 → «OFF-LINE». Переконайтеся, що офіційний драйвер MINI-TXX створив COM-порт у Windows. Закрийте UNI-PROGress/OLE-сервер, якщо цей порт зайнятий."
                    : string.Empty;
                MessageBox.Show((supported.Count > 0 ? "Знайдено сумісних портів: " + supported.Count + "." : "MINI-T400ME не знайдено.") + "\n\n" + text + note, "Діагностика COM", MessageBoxButton.OK, supported.Count > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося виконати діагностику COM.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restored from the permission rather than set to true, so a user without view
                // rights does not get the button back.
                ProbePortsButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.view");
                await RefreshDeviceAsync();
            }
        }

        private async void ResetCommandErrorButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.manage", "ручне скидання помилки виконання команди OA");
                // The default answer is No, so pressing Enter on the prompt cancels the recovery.
                if (MessageBox.Show("Виконати контрольоване відновлення OA?\n\nOutPOSt спочатку прочитає стан GS та OA, не виконуватиме дію при відкритому або невизначеному чеку, а після скидання заново відкриє COM і перевірить GS + GM. Апаратні помилки ця команда не приховує.", "MINI-T400ME — ручне OA", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                ResetCommandErrorButton.IsEnabled = false;
                var state = await Task.Run(() => _service.RecoverCommandErrorManually());
                // A MonitorErrorMask of 0 shows an information icon. Any other value shows a
                // warning, because a hardware error is still present after the reset.
                MessageBox.Show("OA завершено.\n\nПомилка команди: " + state.ErrorNumber + (string.IsNullOrWhiteSpace(state.Message) ? string.Empty : " · " + state.Message) + "\nСистемний монітор GM: " + state.MonitorErrorMask + (state.MonitorErrorMask == 0u ? " — апаратних помилок немає." : " — апаратна помилка лишилася, перевірте РРО."), "MINI-T400ME — OA", MessageBoxButton.OK, state.MonitorErrorMask == 0u ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("OA не виконано.\n\n" + ex.Message, "MINI-T400ME — OA", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ResetCommandErrorButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
                await RefreshDeviceAsync();
            }
        }

        private void HistoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.view", "перегляд історії MINI-T400ME");
                new OutPOSt.Views.MiniT400HistoryWindow(_currentUser) { Owner = Window.GetWindow(this) }.ShowDialog();
                // Re-reads the local summary after the modal history window closes, so the queue
                // counts are current when the user returns.
                RefreshHardwareSummary();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void ProductQueueButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                new MiniT400ProductQueueWindow(_currentUser) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private async void ReadRroProductsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.view", "читання бази MINI-T400ME");
                SyncStatusText.Text = "Зчитую всю внутрішню базу MINI-T400ME… Велика база може оброблятися кілька хвилин; не від'єднуйте USB/COM.";
                IsEnabled = false;
                // Reading the whole device base can take minutes, so the entire control stays
                // disabled until the finally block.
                var rows = await Task.Run(() => _service.BuildProductComparison());
                Rows.Clear();
                foreach (var row in rows) Rows.Add(row);
                // "OutPOSt" counts rows that have a ProductId. The discrepancy count covers every
                // status except Match, Mapped and OnlyRro. For example, statuses Match, Mapped,
                // OnlyRro, PriceDiff and Missing give a discrepancy count of 2.
                SyncStatusText.Text = "Зчитано. OutPOSt: " + rows.Count(x => x.ProductId.HasValue) + ", лише в РРО: " + rows.Count(x => x.Status == "OnlyRro") + ", розбіжності: " + rows.Count(x => x.Status != "Match" && x.Status != "Mapped" && x.Status != "OnlyRro") + ". Зіставлення за кодом; назва та штрихкод не порівнюються.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося зчитати базу MINI-T400ME.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsEnabled = true; }
        }

        private async void ManualMapButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.sync", "ручне зіставлення товару MINI-T400ME");
                var row = SyncGrid.SelectedItem as MiniT400SyncRow;
                // A mapping needs a device code, so rows that exist only in OutPOSt cannot be
                // mapped here.
                if (row == null || !row.RroCode.HasValue)
                {
                    MessageBox.Show("Спочатку виділіть рядок, у якому є код РРО.");
                    return;
                }
                var picker = new ProductPickerWindow(row.RroName) { Owner = Window.GetWindow(this) };
                // Cancelling the picker, or closing it without a product, ends the handler
                // silently.
                if (picker.ShowDialog() != true || picker.SelectedProduct == null) return;
                var product = picker.SelectedProduct;
                if (MessageBox.Show("Прив’язати код MINI-T400ME " + row.RroCode.Value + " («" + row.RroName + "») до товару OutPOSt:\n\n" + product.InternalCode + " · " + product.Name + "?\n\nВнутрішній код товару OutPOSt не зміниться. Буде збережено лише відповідність кодів.", "Ручне зіставлення", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                // Saved synchronously on the UI thread. Only the comparison rebuild that follows
                // runs in the background.
                _service.SaveManualMapping(product.Id, row.RroCode.Value, _currentUser.Id);
                var rows = await Task.Run(() => _service.BuildProductComparison());
                Rows.Clear();
                foreach (var match in rows) Rows.Add(match);
                MessageBox.Show("Зіставлення коду збережено.", "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Не вдалося зберегти ручне зіставлення.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void SaveMappingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.sync", "збереження відповідності кодів MINI-T400ME");
                // Commits a pending cell edit, so a checkbox that was just clicked is reflected in
                // IsSelected before filtering.
                SyncGrid.CommitEdit();
                // Only selected rows that have both a product and a device code can be saved as a
                // pair.
                var selected = Rows.Where(x => x.IsSelected && x.ProductId.HasValue && x.RroCode.HasValue).ToList();
                if (selected.Count == 0)
                {
                    MessageBox.Show("Не вибрано зіставлених товарів із кодом РРО.");
                    return;
                }
                if (MessageBox.Show("Зберегти " + selected.Count + " відповідностей «товар OutPOSt ↔ код MINI-T400ME»?\n\nВнутрішні коди OutPOSt та дані самого РРО не зміняться. Збережеться лише безпечне зіставлення для майбутніх продажів і синхронізації.", "Зіставлення кодів", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                // Shows the service's own count, which is not necessarily the same as the number
                // of selected rows.
                int saved = _service.SaveMappings(selected, _currentUser.Id);
                MessageBox.Show("Збережено зіставлень кодів: " + saved + ".", "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information);
                var rows = await Task.Run(() => _service.BuildProductComparison());
                Rows.Clear();
                foreach (var row in rows) Rows.Add(row);
            }
            catch (Exception ex) { MessageBox.Show("Не вдалося зберегти зіставлення кодів.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void PushProductsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.sync", "запис товарів у MINI-T400ME");
                SyncGrid.CommitEdit();
                var selected = Rows.Where(x => x.IsSelected && x.ProductId.HasValue).ToList();
                int count = selected.Count;
                if (count == 0) { MessageBox.Show("Не вибрано товарів для синхронізації."); return; }
                // A row without RroAdditionalFlags is treated as new to the device. For example, 5
                // selected rows with 2 lacking flags give adding 2 and updating 3.
                int adding = selected.Count(x => !x.RroAdditionalFlags.HasValue);
                int updating = count - adding;
                var settings = _settings.Load();
                if (MessageBox.Show("Синхронізувати " + count + " вибраних товарів OutPOSt → MINI-T400ME?\n\nІснуючих у РРО: " + updating + " — оновиться роздрібна ціна, ознака вагового товару та податкова група за карткою OutPOSt; відділ, решта прапорців, назва, штрихкод і внутрішня кількість РРО будуть збережені.\nНових у РРО: " + adding + " — буде створено картки з податковою групою товару OutPOSt і відділі " + settings.Department + ".\n\nПеревірте ці значення перед записом нових товарів. Якщо код РРО вже відрізняється від коду OutPOSt, збережений код РРО не буде переписано.", "Синхронізація → РРО", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                // Copied on the UI thread so the background push never enumerates the bound
                // collection. The copy contains all rows, not only the filtered selection.
                var snapshot = Rows.ToList();
                IsEnabled = false;
                // The control stays disabled while writing, and the grid is then rebuilt from a
                // fresh device read. If the push throws, the rebuild is skipped and the grid keeps
                // its previous contents.
                int written = await Task.Run(() => _service.PushProducts(snapshot, _currentUser.Id));
                MessageBox.Show("У MINI-T400ME записано товарів: " + written + ".", "Синхронізація", MessageBoxButton.OK, MessageBoxImage.Information);
                var rows = await Task.Run(() => _service.BuildProductComparison());
                Rows.Clear();
                foreach (var row in rows) Rows.Add(row);
            }
            catch (Exception ex) { MessageBox.Show("Синхронізацію перервано.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { IsEnabled = true; }
        }

        private async void ReconcilePricesButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.sync", "звірення цін OutPOSt з MINI-T400ME");
                IsEnabled = false;
                SyncStatusText.Text = "Звіряю ціни, вагові ознаки та податкові групи OutPOSt → MINI-T400ME…";
                // Reconciliation starts from OutPOSt and does not use the grid rows. The
                // MissingInRro count is only reported, and it turns the result icon into a
                // warning.
                var result = await Task.Run(() => _service.ReconcilePricesFromOutpost(_currentUser.Id));
                MessageBox.Show("Звірено карток: " + result.Checked + ".\nОновлено в MINI-T400ME: " + result.Updated + ".\nВідмінних цін: " + result.PriceDifferences + ".\nВідмінних ознак вагового товару: " + result.WeightDifferences + ".\nВідмінних податкових груп: " + result.TaxDifferences + ".\nНемає в РРО: " + result.MissingInRro + " (не створювалися автоматично).\n\nГоловним джерелом цін залишився OutPOSt.", "Звірення цін", MessageBoxButton.OK, result.MissingInRro > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                // The grid is cleared because its rows would be stale after the updates; a new
                // read is needed to see them again.
                Rows.Clear();
                SyncStatusText.Text = "Поштучне звірення завершено. Для повного перегляду таблиці натисніть «Зчитати РРО».";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося звірити ціни.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsEnabled = true; }
        }

        private async void XReportButton_OnClick(object sender, RoutedEventArgs e) { await PrintDailyReportAsync(false); }
        private async void ZReportButton_OnClick(object sender, RoutedEventArgs e) { await PrintDailyReportAsync(true); }

        private async Task PrintDailyReportAsync(bool closing)
        {
            // A return from inside the try, such as a declined Z confirmation, still runs the
            // finally block, so the flag and IsEnabled are always restored.
            if (_reportBusy) return;
            _reportBusy = true;
            try
            {
                PermissionService.Demand(_currentUser, "rro.minit400.manage", closing ? "Z-звіт MINI-T400ME" : "X-звіт MINI-T400ME");
                // Only the Z report asks for confirmation, with No as the default answer. The X
                // report prints at once.
                if (closing && MessageBox.Show("Надрукувати Z-звіт і закрити зміну MINI-T400ME?\n\nЦе фіскальна операція. Переконайтеся, що всі чеки завершені.", "Z-звіт MINI-T400ME", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                IsEnabled = false;
                StatusText.Text = closing ? "Очікую завершення Z-звіту MINI-T400ME…" : "Очікую завершення X-звіту MINI-T400ME…";
                // A failed report comes back as a result rather than an exception. Its message
                // replaces the status text and is shown with a warning icon.
                var result = await Task.Run(() => _service.PrintReport(closing));
                StatusText.Text = result.Message;
                MessageBox.Show(result.Message, "MINI-T400ME", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { IsEnabled = true; _reportBusy = false; }
        }
    }
}
