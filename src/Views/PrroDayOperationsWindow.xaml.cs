/*
 * Shows a per-store day snapshot of fiscal profiles in a grid and lets the user queue preparation
 * jobs (open shift, X report, Z report, and bulk open or Z) or open related modal windows. The
 * constructor checks view permission, applies styling and wires the load and selection events.
 * ReloadSafe pulls a fresh snapshot from the service, rebinds the grid, restores the previous
 * selection by profile id and renders its details. Each preparation action first demands manage
 * permission, then calls the service, then reloads. Closing any child window also triggers a
 * reload, and function keys route to the same click handlers.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class PrroDayOperationsWindow : Window
    {
        /// <summary>
        /// Checked non-null in the constructor, then passed to every permission check and to every
        /// child window.
        /// </summary>
        private readonly User _user;
        /// <summary>
        /// Rejected unless positive, so each service call and child window gets a store id of at
        /// least 1.
        /// </summary>
        private readonly long _storeId;
        private readonly PrroDayOperationsService _service = new PrroDayOperationsService();
        /// <summary>
        /// Read once in the constructor, so changing the appearance setting later does not restyle
        /// an already open window.
        /// </summary>
        private readonly bool _modernInterface;
        /// <summary>
        /// Replaced on each successful reload. A failed reload leaves the previous snapshot and
        /// grid contents in place.
        /// </summary>
        private PrroDayOperationsSnapshot _snapshot;
        /// <summary>
        /// The view permission is demanded before InitializeComponent, so if Demand throws, the
        /// constructor fails and no window is built. The first data load waits for Loaded, not the
        /// constructor.
        /// </summary>
        public PrroDayOperationsWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            if (storeId <= 0) throw new ArgumentOutOfRangeException(nameof(storeId));
            _storeId = storeId;
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО робочого дня");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            Loaded += delegate(object s, RoutedEventArgs e) { ReloadSafe(); };
            ProfilesGrid.SelectionChanged += delegate(object s, System.Windows.Controls.SelectionChangedEventArgs e) { RenderSelected(); };
        }
        private void ApplyInterfaceMode()
        {
            // In classic mode, the styles declared in XAML stay as they are.
            if (!_modernInterface) return;
            // FindResource throws when a key is missing. The "as" casts give null, not an
            // exception, when a resource has the wrong type, but the Thickness cast below would
            // throw.
            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            DayOperationsPage.Background = background;
            DayOperationsPage.Margin = (Thickness)FindResource("ModernPageMargin");
            DayOperationsTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            DayOperationsSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            DayOperationsSummaryCard.Style = FindResource("ModernSurfaceStyle") as Style;
            DayOperationsDetailsCard.Style = FindResource("ModernSurfaceStyle") as Style;
            ProfilesGrid.Style = FindResource("ModernDataGridStyle") as Style;
            ProfilesGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            ProfilesGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            ProfilesGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            // Navigation and per-profile buttons get the secondary style. The refresh and Z
            // buttons below get the primary style.
            foreach (var button in new[] { RecoveryButton, ChainButton, ActivationGateButton, ExecutionPlanButton, PrepareNeededOpenButton, PrepareOpenButton, PrepareXButton, SagaButton, ExecutionButton })
            {
                button.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            }
            foreach (var button in new[] { RefreshButton, PrepareEligibleZButton, PrepareZButton })
            {
                button.Style = FindResource("ModernButtonStyle") as Style;
            }
        }

        /// <summary>
        /// Null when nothing is selected or the selected item is not a profile row.
        /// </summary>
        private PrroDayProfileRow Selected { get { return ProfilesGrid.SelectedItem as PrroDayProfileRow; } }
        private void ReloadSafe()
        {
            try
            {
                // The id is captured before rebinding, because assigning a new ItemsSource drops
                // the old selection.
                var selectedId = Selected == null ? (long?)null : Selected.FiscalProfileId;
                _snapshot = _service.GetSnapshot(_storeId);
                ProfilesGrid.ItemsSource = _snapshot.Profiles;
                SummaryText.Text = _snapshot.Summary;
                DayCloseText.Text = _snapshot.DayCloseSummary;
                // For example, if profile 42 was selected, the row with id 42 in the new list is
                // selected again. If that profile is gone, the selection stays null and the next
                // line picks the first row.
                if (selectedId.HasValue) ProfilesGrid.SelectedItem = _snapshot.Profiles.FirstOrDefault(x => x.FiscalProfileId == selectedId.Value);
                if (ProfilesGrid.SelectedItem == null && ProfilesGrid.Items.Count > 0) ProfilesGrid.SelectedIndex = 0;
                // Called explicitly because SelectionChanged does not fire when nothing changes,
                // for example with an empty list.
                RenderSelected();
                StatusText.Text = "Локальний day snapshot оновлено. Жодного зовнішнього виклику не виконано.";
            }
            catch (Exception ex) { StatusText.Text = "Не вдалося оновити робочий день: " + ex.Message; }
        }
        /// <summary>
        /// Times are shown in local time as day.month hours:minutes, with a dash when missing. The
        /// row's block reason is appended at the end.
        /// </summary>
        private void RenderSelected()
        {
            var row = Selected;
            if (row == null) { SelectedDetailsText.Text = "Оберіть ПРРО."; return; }
            var opened = row.OpenedAt.HasValue ? row.OpenedAt.Value.ToLocalTime().ToString("dd.MM HH:mm") : "—";
            var lastX = row.LastXReportAt.HasValue ? row.LastXReportAt.Value.ToLocalTime().ToString("dd.MM HH:mm") : "—";
            SelectedDetailsText.Text = row.FiscalProfileName + " · " + row.LegalEntityName + " · зміна: " + row.ShiftDisplay + " · відкрито: " + opened + " · останній X: " + lastX + ". " + row.BlockReason;
        }
        /// <summary>
        /// Turns a thrown permission failure into a warning box and a false result, so callers can
        /// simply return.
        /// </summary>
        private bool DemandManageSafe(string action)
        {
            try { PermissionService.Demand(_user, "prro.manage", action); return true; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
        }
        /// <summary>
        /// Returns true only for Yes. Closing the box or choosing No cancels.
        /// </summary>
        private bool Confirm(string text, string title)
        {
            return MessageBox.Show(this, text + "\n\nЦе лише локальна підготовка durable service job. ДПС не викликається.", title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
        private void PrepareOpenButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The selection is checked before permission, so no warning appears when no row is
            // chosen.
            var row = Selected; if (row == null || !DemandManageSafe("підготовки OpenShift Native ПРРО")) return;
            if (!Confirm("Підготувати OpenShift для «" + row.FiscalProfileName + "»?", "Native ПРРО · OpenShift")) return;
            Execute(delegate { return _service.PrepareOpenShift(_storeId, row.FiscalProfileId); }, "OpenShift service job підготовлено локально.");
        }
        private void PrepareXButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Unlike open and Z, the X report is prepared without a confirmation prompt.
            var row = Selected; if (row == null || !DemandManageSafe("підготовки X-звіту Native ПРРО")) return;
            Execute(delegate { return _service.PrepareXReport(_storeId, row.FiscalProfileId); }, "X service job підготовлено локально.");
        }
        private void PrepareZButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = Selected; if (row == null || !DemandManageSafe("підготовки Z-звіту Native ПРРО")) return;
            if (!Confirm("Підготувати Z service job для «" + row.FiscalProfileName + "»?", "Native ПРРО · Z")) return;
            Execute(delegate { return _service.PrepareZReport(_storeId, row.FiscalProfileId); }, "Z service job підготовлено локально.");
        }
        /// <summary>
        /// The bulk result's Summary is shown, with its Messages added on new lines only when there
        /// are any. The grid reloads only after the service call succeeds.
        /// </summary>
        private void PrepareNeededOpenButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("масової підготовки OpenShift Native ПРРО")) return;
            if (!Confirm("Підготувати OpenShift лише для закритих ПРРО, у яких уже є незавершена локальна робота?", "Native ПРРО · робочий день")) return;
            try
            {
                var result = _service.PrepareOpenForProfilesWithWork(_storeId);
                MessageBox.Show(this, result.Summary + (result.Messages.Count == 0 ? string.Empty : "\n\n" + string.Join("\n", result.Messages)), "Native ПРРО · OpenShift preparation", MessageBoxButton.OK, MessageBoxImage.Information);
                ReloadSafe();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Same flow as the bulk open above, but it calls the service that prepares Z for the
        /// profiles it finds eligible.
        /// </summary>
        private void PrepareEligibleZButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("масової підготовки Z Native ПРРО")) return;
            if (!Confirm("Підготувати Z лише для відкритих ПРРО з повністю чистим day-close preflight? Заблоковані профілі буде пропущено.", "Native ПРРО · day close")) return;
            try
            {
                var result = _service.PrepareZForEligibleOpenProfiles(_storeId);
                MessageBox.Show(this, result.Summary + (result.Messages.Count == 0 ? string.Empty : "\n\n" + string.Join("\n", result.Messages)), "Native ПРРО · Z preparation", MessageBoxButton.OK, MessageBoxImage.Information);
                ReloadSafe();
            }
            catch (Exception ex) { ShowError(ex); }
        }


        /// <summary>
        /// The child window is modal. The reload runs after it closes, so any state changed there
        /// shows up here.
        /// </summary>
        private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroRecoveryCenterWindow(_user, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }
        private void ChainButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroFiscalChainWindow(_user, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }
        private void ActivationGateButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroProtocolActivationWindow(_user, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }
        private void ExecutionPlanButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroExecutionPlanWindow(_user, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }
        private void SagaButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Unlike the other child windows, this one takes a third constructor argument, passed
            // here as null.
            new PrroPaymentFiscalSagaWindow(_user, _storeId, null) { Owner = this }.ShowDialog();
            ReloadSafe();
        }
        private void ExecutionButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroExecutionReadinessWindow(_user, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }
        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) { ReloadSafe(); }
        /// <summary>
        /// The action returns the new job id, which goes into the status line, for example "… Job
        /// #17.". A successful run then reloads the grid. Any exception goes to ShowError and skips
        /// the reload.
        /// </summary>
        private void Execute(Func<long> action, string success)
        {
            try { var jobId = action(); StatusText.Text = success + " Job #" + jobId + "."; ReloadSafe(); }
            catch (Exception ex) { ShowError(ex); }
        }
        /// <summary>
        /// Errors appear both in the status line and in a modal warning box.
        /// </summary>
        private void ShowError(Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Native ПРРО · робочий день", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        /// <summary>
        /// Escape closes the window and F5 reloads. F2, F6 and F7 prepare open, X and Z. F8 to F12
        /// open child windows. Each key calls the click handler directly, so the same selection,
        /// permission and confirmation checks apply. The bulk buttons and the execution readiness
        /// button have no key.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); return; }
            if (e.Key == Key.F5) { e.Handled = true; ReloadSafe(); return; }
            if (e.Key == Key.F2) { e.Handled = true; PrepareOpenButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == Key.F6) { e.Handled = true; PrepareXButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == Key.F7) { e.Handled = true; PrepareZButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == Key.F8) { e.Handled = true; SagaButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == Key.F9) { e.Handled = true; RecoveryButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == Key.F10) { e.Handled = true; ChainButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == Key.F11) { e.Handled = true; ActivationGateButton_OnClick(this, new RoutedEventArgs()); return; }
            if (e.Key == Key.F12) { e.Handled = true; ExecutionPlanButton_OnClick(this, new RoutedEventArgs()); }
        }
    }
}
