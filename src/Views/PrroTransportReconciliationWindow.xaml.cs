/*
 * Shows reconciliation cases, probe runs and events for one store, and lets the user copy an
 * evidence packet or start a gated read-only DPS TEST query for the selected case. Reload gathers
 * three snapshots (cases and events, probe runs, and KEP arm state) and formats the probe status
 * line from the last two. RefreshButtons reads the probe registry and the arm state again and asks
 * PrroDpsTestQueryGate whether the query may run. It stores that assessment in _selectedQueryGate
 * for the probe handler to reuse. The probe handler refreshes the gate, asks for confirmation,
 * awaits the probe and always reloads afterwards.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.Prro;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class PrroTransportReconciliationWindow : Window
    {
        private readonly PrroTransportReconciliationService _service = new PrroTransportReconciliationService();
        private readonly PrroTestReconciliationProbeService _probeService = new PrroTestReconciliationProbeService();
        private readonly User _user;
        private readonly long _storeId;
        private readonly bool _canManage;
        private readonly bool _modernInterface;
        /// <summary>
        /// Set by Reload and read by BuildProbeStatus; null until the first Reload succeeds.
        /// </summary>
        private PrroTestReconciliationProbeSnapshot _probeSnapshot;
        /// <summary>
        /// Written by both Reload and RefreshButtons, so it holds the most recent arm state either
        /// of them read.
        /// </summary>
        private PrroIitEusignArmSnapshot _armSnapshot;
        /// <summary>
        /// The latest gate assessment for the selected case; ProbeButton_OnClick depends on
        /// RefreshButtons having filled it just before.
        /// </summary>
        private PrroDpsTestQueryGateAssessment _selectedQueryGate;

        public PrroTransportReconciliationWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _storeId = storeId;
            // The view check runs before any UI is built; manage rights are read once below and
            // later fed to the query gate.
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО NeedsReview reconciliation");
            _canManage = PermissionService.Has(_user, "prro.manage");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            Loaded += (s, e) => Reload();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            Brush bgBrush = FindResource("BgBrush") as Brush;
            Background = bgBrush;
            TransportReconciliationPage.Background = bgBrush;
            TransportReconciliationPage.Margin = (Thickness)FindResource("ModernPageMargin");
            TransportReconciliationTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            TransportReconciliationSafetyCard.Style = FindResource("ModernSurfaceStyle") as Style;
            TransportReconciliationTabs.Style = FindResource("ModernTabControlStyle") as Style;
            foreach (DataGrid grid in new[] { CasesGrid, ProbeRunsGrid, EventsGrid })
            {
                grid.Style = FindResource("ModernDataGridStyle") as Style;
                grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
                grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
                grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            }
            KepDiagnosticsButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
            CopyPacketButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ProbeButton.Style = FindResource("ModernButtonStyle") as Style;
            ExecutorButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        }

        private void Reload()
        {
            try
            {
                PrroReconciliationSnapshot snapshot = _service.GetSnapshot(_storeId);
                CasesGrid.ItemsSource = snapshot.Cases;
                EventsGrid.ItemsSource = snapshot.Events;
                // The probe snapshot must be assigned before BuildProbeStatus runs below. If a
                // later step throws, the fields keep their new values while the summary shows the
                // error.
                _probeSnapshot = _probeService.GetSnapshot(_storeId);
                ProbeRunsGrid.ItemsSource = _probeSnapshot.Runs;
                _armSnapshot = PrroIitEusignRuntime.GetSnapshot();
                SummaryText.Text = snapshot.Summary + " · v0.34 real DPS TEST read-only gate";
                ProbeStatusText.Text = BuildProbeStatus();

                if (CasesGrid.SelectedItem == null && CasesGrid.Items.Count > 0)
                {
                    CasesGrid.SelectedIndex = 0;
                }
                RefreshButtons();
            }
            catch (Exception ex)
            {
                SummaryText.Text = "Reconciliation error: " + ex.Message;
                CopyPacketButton.IsEnabled = false;
                // On failure both actions are disabled; the executor and diagnostics buttons
                // remain usable.
                ProbeButton.IsEnabled = false;
            }
        }

        private string BuildProbeStatus()
        {
            // A null snapshot gives "probe snapshot unavailable"; a null ConfigurationMessage
            // leaves an empty text after the separator.
            string result = _probeSnapshot == null
                ? "probe snapshot unavailable"
                : _probeSnapshot.Summary + " · " + (_probeSnapshot.ConfigurationMessage ?? string.Empty);
            // When not armed this gives "KEP session not armed". When armed with profile 7,
            // identity verified and the smoke test failed, it gives "KEP ARMED profile #7 ·
            // identity=PASS · local sign→verify=FAIL · expires " followed by the local HH:mm:ss
            // time, or a dash when no expiry is set.
            string kep = _armSnapshot == null || !_armSnapshot.IsArmed
                ? "KEP session not armed"
                : "KEP ARMED profile #" + _armSnapshot.FiscalProfileId
                  + " · identity=" + (_armSnapshot.IdentityVerified ? "PASS" : "FAIL")
                  + " · local sign→verify=" + (_armSnapshot.LocalSmokeTestPassed ? "PASS" : "FAIL")
                  + " · expires " + (_armSnapshot.ExpiresAtUtc.HasValue ? _armSnapshot.ExpiresAtUtc.Value.ToLocalTime().ToString("HH:mm:ss") : "—");
            return result + " · " + kep;
        }

        private void RefreshButtons()
        {
            PrroReconciliationCaseRow selected = CasesGrid.SelectedItem as PrroReconciliationCaseRow;
            CopyPacketButton.IsEnabled = selected != null;
            PrroTestReconciliationProbeRegistrySnapshot registry = PrroTestReconciliationProbeRegistry.GetSnapshot();
            // The arm state is read again on every refresh, so the gate sees an expiry or disarm
            // that happened after the last Reload.
            _armSnapshot = PrroIitEusignRuntime.GetSnapshot();
            // Manage rights go into the gate, so this window enforces them only through the
            // assessment's CanExecute.
            _selectedQueryGate = PrroDpsTestQueryGate.Assess(_canManage, selected, registry, _armSnapshot);
            ProbeButton.IsEnabled = _selectedQueryGate.CanExecute;
            // When the query is blocked, the tooltip shows the gate's reason.
            ProbeButton.ToolTip = _selectedQueryGate.CanExecute
                ? "READ-ONLY TEST: lastChk + statusRro; one attempt each; no sendChk."
                : "BLOCKED: " + _selectedQueryGate.Reason;
        }

        private void CopyPacketButton_OnClick(object sender, RoutedEventArgs e)
        {
            PrroReconciliationCaseRow selected = CasesGrid.SelectedItem as PrroReconciliationCaseRow;
            if (selected == null)
            {
                return;
            }
            // The packet is built from the selected row at click time, and only text reaches the
            // clipboard; no state is changed.
            Clipboard.SetText(_service.BuildEvidencePacket(selected));
            SummaryText.Text = "Evidence packet скопійовано. Він не є дозволом на retry/resolve.";
        }

        /// <summary>
        /// This is an async void event handler, so the try below is what keeps probe exceptions
        /// from escaping onto the UI thread.
        /// </summary>
        private async void ProbeButton_OnClick(object sender, RoutedEventArgs e)
        {
            PrroReconciliationCaseRow selected = CasesGrid.SelectedItem as PrroReconciliationCaseRow;
            if (selected == null)
            {
                return;
            }
            // The gate is assessed again at click time with a fresh registry and arm state,
            // because these may have changed since the selection was made.
            RefreshButtons();
            if (_selectedQueryGate == null || !_selectedQueryGate.CanExecute)
            {
                SummaryText.Text = "DPS TEST query BLOCKED: "
                    + (_selectedQueryGate == null ? "gate unavailable." : _selectedQueryGate.Reason);
                return;
            }

            // The confirmation text is built from the same assessment that just allowed the query.
            string confirmation = PrroDpsTestQueryGate.BuildOperatorConfirmation(selected, _selectedQueryGate);
            // The last argument makes No the default button, so pressing Enter does not confirm
            // the query.
            MessageBoxResult confirmationResult = MessageBox.Show(
                this,
                confirmation,
                "Native ПРРО · DPS TEST read-only query",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (confirmationResult != MessageBoxResult.Yes)
            {
                SummaryText.Text = "DPS TEST query скасовано оператором. Мережевий виклик не виконувався.";
                return;
            }

            try
            {
                // The button is disabled during the await so a second query cannot start; Reload
                // in finally assesses it again through RefreshButtons.
                ProbeButton.IsEnabled = false;
                SummaryText.Text = "Виконую TEST-only lastChk + statusRro. По 1 спробі, без retry…";
                // CancellationToken.None means the query cannot be cancelled from this window once
                // it has started.
                PrroTestReconciliationProbeRunRow run = await _probeService.RunPreviewAsync(selected, _user, CancellationToken.None);
                SummaryText.Text = "DPS TEST query завершено: " + run.PreviewDecision + ". Evidence записано. Fiscal/reconciliation state не змінено.";
            }
            catch (Exception ex)
            {
                SummaryText.Text = "DPS TEST query: " + ex.Message;
            }
            finally
            {
                // The reload runs whether the probe succeeded or failed, so the new probe run and
                // the current gate state appear.
                Reload();
            }
        }

        private void ExecutorButton_OnClick(object sender, RoutedEventArgs e)
        {
            PrroReconciliationCaseRow selected = CasesGrid.SelectedItem as PrroReconciliationCaseRow;
            // A case carries its handoff under HandoffId; that id is passed on, or null when no
            // case is selected.
            PrroTestTransportExecutionWindow window = new PrroTestTransportExecutionWindow(_user, _storeId, selected == null ? (long?)null : selected.HandoffId) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void KepDiagnosticsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The diagnostics window receives only the user, not the store; the reload afterwards
            // picks up any change to the arm state.
            PrroKepDiagnosticsWindow window = new PrroKepDiagnosticsWindow(_user) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void CasesGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            RefreshButtons();
        }

        /// <summary>
        /// Escape closes the window and F5 reloads. Both are handled in the preview phase, before
        /// the focused control sees them.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }
            if (e.Key == System.Windows.Input.Key.F5)
            {
                e.Handled = true;
                Reload();
            }
        }
    }
}
