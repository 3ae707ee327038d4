/*
 * Shows a store's fiscal jobs that can receive a one-shot TEST execution session, next to recent
 * session events, and lets holders of prro.manage arm or cancel a session for the selected job.
 * The constructor demands prro.view, caches the manage flag, applies optional modern styling and
 * defers the first Reload to Loaded. Reload fills both grids and the contract line from the
 * service, then recomputes button states. Every arm, cancel, child-dialog close and F5 goes back
 * through Reload, so the grids always show what the service last returned.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class PrroExecutionSessionWindow : Window
    {
        private readonly User _user;
        private readonly long _storeId;
        /// <summary>
        /// Read once in the constructor and not refreshed while the window is open; it gates both
        /// button enabling and the handlers themselves.
        /// </summary>
        private readonly bool _canManage;
        private readonly bool _modernInterface;
        private readonly PrroExecutionSessionService _service = new PrroExecutionSessionService();

        public PrroExecutionSessionWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _storeId = storeId;
            // Both permission checks run before InitializeComponent, so no UI is built for a user
            // that Demand rejects.
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО TEST execution sessions");
            _canManage = PermissionService.Has(_user, "prro.manage");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // The first load waits for Loaded, so the service calls run once the window exists and
            // any failure is shown in SummaryText.
            Loaded += (_, __) =>
            {
                Reload();
            };
        }

        private void ApplyInterfaceMode()
        {
            // In classic mode the XAML styles stay as they are; in modern mode every key below
            // must resolve, since FindResource throws on a missing key.
            if (!_modernInterface) return;
            var background = FindResource("BgBrush") as Brush;
            Background = background;
            ExecutionSessionPage.Background = background;
            ExecutionSessionPage.Margin = (Thickness)FindResource("ModernPageMargin");
            ExecutionSessionTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            ExecutionSessionContractCard.Style = FindResource("ModernSurfaceStyle") as Style;
            ExecutionSessionTabs.Style = FindResource("ModernTabControlStyle") as Style;
            foreach (var grid in new[] { JobsGrid, EventsGrid })
            {
                grid.Style = FindResource("ModernDataGridStyle") as Style;
                grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
                grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
                grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            }
            RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
            ArmButton.Style = FindResource("ModernButtonStyle") as Style;
            CancelArmButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            foreach (var button in new[] { EvidenceButton, PlanButton, ActivationButton, HandoffButton })
                button.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        }

        private void Reload()
        {
            try
            {
                var snapshot = _service.GetSnapshot(_storeId);
                JobsGrid.ItemsSource = snapshot.Jobs;
                // Events are fetched by a separate call and capped at 200 rows.
                EventsGrid.ItemsSource = _service.GetRecentEvents(_storeId, 200);
                SummaryText.Text = snapshot.Summary;
                // Short trims the fingerprint, e.g. "abcdef0123456789" becomes "abcdef012345…".
                ContractText.Text = "contract " + Short(snapshot.Contract.ContractFingerprint)
                    + " · TEST-only " + (snapshot.Contract.TestOnlyBoundaryVerified ? "VERIFIED" : "BLOCKED")
                    + " · executor " + (snapshot.Contract.RemoteSaleReturnExecutionWired ? "WIRED" : "DISABLED")
                    + " · production " + (snapshot.Contract.ProductionExecutionEnabled ? "ENABLED" : "DISABLED")
                    + " · manage " + (_canManage ? "YES" : "NO");
                // Selects the first job only when nothing is selected, so the buttons have a row
                // to evaluate; an empty list leaves both buttons disabled.
                if (JobsGrid.SelectedItem == null && JobsGrid.Items.Count > 0) JobsGrid.SelectedIndex = 0;
                RefreshButtons();
            }
            catch (Exception ex)
            {
                // RefreshButtons is skipped on failure, so both action buttons are disabled here
                // directly; the grids keep their previous contents.
                SummaryText.Text = "TEST session error: " + ex.Message;
                ArmButton.IsEnabled = false;
                CancelArmButton.IsEnabled = false;
            }
        }

        private void RefreshButtons()
        {
            var selected = JobsGrid.SelectedItem as PrroExecutionSessionCandidateRow;
            // Arm needs no armed session and Cancel needs one, so for any row at most one of the
            // two buttons is enabled.
            ArmButton.IsEnabled = _canManage && selected != null && selected.IsArmable && !selected.HasArmedSession;
            CancelArmButton.IsEnabled = _canManage && selected != null && selected.HasArmedSession;
        }

        private void ArmButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = JobsGrid.SelectedItem as PrroExecutionSessionCandidateRow;
            if (row == null) return;
            // These checks repeat the button gating because Ctrl+Enter calls this handler
            // directly, even while ArmButton is disabled.
            if (!_canManage)
            {
                SummaryText.Text = "Потрібне право prro.manage.";
                return;
            }
            if (!row.IsArmable)
            {
                SummaryText.Text = "Arm заблоковано: " + row.BlockReason;
                return;
            }
            var answer = MessageBox.Show(this,
                "Створити one-shot TEST session для " + row.JobDisplay + "?\n\n" +
                "Arm сам не викликає ДПС. Коли перевірений TEST executor буде підключено, ця session дозволить рівно один transport handoff і автоматично протухне через 5 хвилин або при зміні evidence/plan/contract.",
                "Native ПРРО · TEST arm",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Only an explicit Yes continues; closing the box counts as No.
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                var armed = _service.Arm(_storeId, row.FiscalJobId, _user.Id);
                // Reload overwrites SummaryText with the snapshot summary, so it must run before
                // the result message is written, or the message would be lost.
                Reload();
                // ExpiresAt is converted to local time and shown as hours, minutes and seconds.
                SummaryText.Text = "TEST session Armed · " + armed.NonceDisplay + " · expires "
                    + armed.ExpiresAt.ToLocalTime().ToString("HH:mm:ss") + ". Network call не виконувався.";
            }
            catch (Exception ex)
            {
                Reload();
                SummaryText.Text = "Arm відхилено: " + ex.Message;
            }
        }

        private void CancelArmButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = JobsGrid.SelectedItem as PrroExecutionSessionCandidateRow;
            if (row == null || !row.HasArmedSession) return;
            if (!_canManage)
            {
                SummaryText.Text = "Потрібне право prro.manage.";
                return;
            }
            try
            {
                var cancelled = _service.Cancel(_storeId, row.FiscalJobId, _user.Id);
                Reload();
                // Cancel returns false when no armed session was left for the job, which gets its
                // own message rather than an error.
                SummaryText.Text = cancelled
                    ? "Armed session скасовано до transport handoff."
                    : "Активної Armed session уже немає.";
            }
            catch (Exception ex)
            {
                Reload();
                SummaryText.Text = "Не вдалося скасувати arm: " + ex.Message;
            }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) => Reload();
        private void JobsGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => RefreshButtons();

        private void EvidenceButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The dialog is modal; Reload runs after it closes so any change it made appears in
            // the grids.
            new PrroExecutionEvidenceWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void PlanButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroExecutionPlanWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void ActivationButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroProtocolActivationWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void HandoffButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroTransportHandoffWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            bool ctrl = Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control);
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                Reload();
                return;
            }
            if (e.Key == Key.F11)
            {
                e.Handled = true;
                ActivationButton_OnClick(this, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.F12)
            {
                e.Handled = true;
                PlanButton_OnClick(this, new RoutedEventArgs());
                return;
            }
            // Only Ctrl+Enter uses the modifier check; Escape, F5, F11 and F12 act regardless of
            // modifiers, and each sets Handled so the key does not reach the focused control.
            if (ctrl && e.Key == Key.Enter)
            {
                e.Handled = true;
                ArmButton_OnClick(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Null or whitespace gives "—"; otherwise at most the first 12 characters plus "…", which
        /// is appended even to shorter values, e.g. "abc" becomes "abc…".
        /// </summary>
        private static string Short(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
    }
}
