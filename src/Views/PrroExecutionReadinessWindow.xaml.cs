/*
 * Lists the native fiscal profiles of one store with their execution readiness, and lets a manager
 * edit settings, prepare shift and report jobs, run recovery, and run DPS TEST diagnostics and
 * open-shift calls for the selected profile. The constructor checks "prro.view". DemandManage
 * ("prro.manage") guards diagnostics, both DPS open-shift buttons, saving, the three prepare
 * buttons and recovery, but not refresh, the activation gate or the simulator. Reload fills the
 * grid and checkboxes from the readiness service, then RenderTestRuntime queries the DPS test
 * service. Most actions end with Reload, so the grid and test status show their outcome.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views;

public partial class PrroExecutionReadinessWindow : Window
{
    private readonly User _user;
    private readonly long _storeId;
    private readonly bool _modernInterface;
    private readonly PrroExecutionReadinessService _service = new();
    /// <summary>
    /// This second service handles only the DPS TEST runtime: availability, per-profile probe
    /// state, diagnostics and open-shift jobs.
    /// </summary>
    private readonly PrroDpsTestExecutionService _dpsTest = new();

    public PrroExecutionReadinessWindow(User user, long storeId)
    {
        _user = user ?? throw new ArgumentNullException(nameof(user));
        _storeId = storeId;
        PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО execution readiness");
        InitializeComponent();
        _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
        ApplyInterfaceMode();
        Loaded += (_, _) => Reload();
    }

    private void ApplyInterfaceMode()
    {
        if (!_modernInterface) return;
        var bg = FindResource("BgBrush") as Brush;
        Background = bg;
        ExecutionReadinessPage.Background = bg;
        ExecutionReadinessPage.Margin = (Thickness)FindResource("ModernPageMargin");
        ExecutionReadinessTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
        ExecutionSettingsCard.Style = FindResource("ModernSurfaceStyle") as Style;
        ExecutionTestCard.Style = FindResource("ModernSurfaceStyle") as Style;
        ProfilesGrid.Style = FindResource("ModernDataGridStyle") as Style;
        ProfilesGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
        ProfilesGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
        ProfilesGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
        foreach (var b in new[] { ActivationGateButton, SaveSettingsButton, DpsDiagnosticsButton, DpsPrepareOpenButton, XButton, ZButton, RecoveryButton })
            b.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        foreach (var b in new[] { RefreshButton, DpsExecuteOpenButton, OpenShiftButton, SimulatorButton })
            b.Style = FindResource("ModernButtonStyle") as Style;
    }

    /// <summary>
    /// This is null when nothing is selected. Every action that needs a profile then returns
    /// without any message.
    /// </summary>
    private PrroNativeProfileExecutionRow? Selected => ProfilesGrid.SelectedItem as PrroNativeProfileExecutionRow;

    private void Reload()
    {
        try
        {
            var snapshot = _service.GetSnapshot(_storeId);
            ProfilesGrid.ItemsSource = snapshot.Profiles;
            SummaryText.Text = snapshot.Summary;
            // The checkboxes are overwritten with the stored values on each reload, so unsaved
            // ticks are lost after refresh or after any action.
            BlockCashierBox.IsChecked = snapshot.Settings.BlocksCashier;
            SimulatorBox.IsChecked = snapshot.Settings.SimulatorEnabled;
            // This runs last and only when the snapshot succeeded, so the test-runtime line always
            // reflects the row currently selected.
            RenderTestRuntime();
        }
        catch (Exception ex) { SummaryText.Text = "Помилка: " + ex.Message; }
    }

    private void RenderTestRuntime()
    {
        try
        {
            var availability = _dpsTest.GetAvailability();
            var selected = Selected;
            // Profile state is fetched only when a row is selected; otherwise the text has a
            // single availability line.
            var state = selected is null ? null : _dpsTest.GetProfileState(_storeId, selected.FiscalProfileId);
            // For example, a configured and verified runtime with a blank endpoint gives "TEST
            // runtime: READY · TEST-only VERIFIED · — · " plus the message. A selected profile
            // adds a second line with its probe display and, if present, " · " and the last error.
            TestRuntimeText.Text = (availability.IsConfigured ? "TEST runtime: READY" : "TEST runtime: BLOCKED") + " · " +
                                   (availability.TestOnlyBoundaryVerified ? "TEST-only VERIFIED" : "TEST-only BLOCKED") + " · " +
                                   (string.IsNullOrWhiteSpace(availability.EndpointDisplay) ? "—" : availability.EndpointDisplay) + " · " + availability.Message +
                                   (state is null ? string.Empty : Environment.NewLine + state.ProbeDisplay +
                                   (string.IsNullOrWhiteSpace(state.LastError) ? string.Empty : " · " + state.LastError));
        }
        catch (Exception ex) { TestRuntimeText.Text = "TEST runtime status error: " + ex.Message; }
    }

    /// <summary>
    /// Changing the selection refreshes only the test-runtime text, not the whole snapshot.
    /// </summary>
    private void ProfilesGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e) => RenderTestRuntime();

    private async void DpsDiagnosticsButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The permission check runs before the try, so only failures of the diagnostics call reach
        // the warning box.
        DemandManage();
        var selected = Selected;
        if (selected is null) return;
        try
        {
            // The placeholder names the probe steps while the call is awaited. The Reload at the
            // end replaces it.
            TestRuntimeText.Text = "DPS TEST: statusRro → infoRro → lastChk → ping…";
            // CancellationToken.None means closing the window does not cancel the request.
            var result = await _dpsTest.RunDiagnosticsAsync(_storeId, selected.FiscalProfileId, CancellationToken.None);
            MessageBox.Show(result.Message + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Steps),
                "DPS TEST diagnostics", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "DPS TEST", MessageBoxButton.OK, MessageBoxImage.Warning); }
        // Reload runs whether the diagnostics succeeded or failed.
        Reload();
    }

    private void DpsPrepareOpenButton_OnClick(object sender, RoutedEventArgs e)
    {
        DemandManage();
        var selected = Selected;
        if (selected is null) return;
        try
        {
            // This only records a job and returns its id. The message states that no network call
            // was made yet; the execute button performs it.
            var jobId = _dpsTest.PrepareOpenShift(_storeId, selected.FiscalProfileId);
            MessageBox.Show("Створено durable DPS TEST OpenShift job #" + jobId + ". Мережевий виклик ще НЕ виконувався.", "DPS TEST", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "DPS TEST", MessageBoxButton.OK, MessageBoxImage.Warning); }
        Reload();
    }

    private async void DpsExecuteOpenButton_OnClick(object sender, RoutedEventArgs e)
    {
        DemandManage();
        var selected = Selected;
        if (selected is null) return;
        // The default button is No, and any answer other than Yes, including closing the dialog,
        // aborts before the network call.
        if (MessageBox.Show(this,
            "Ця дія може РЕАЛЬНО відкрити зміну на developer TEST API ДПС для вибраного ПРРО. TEST чеки не є фіскальними, але стан тестової зміни на сервері зміниться. Продовжити?",
            "DPS TEST OpenShift", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            var result = await _dpsTest.ExecuteNextOpenShiftAsync(_storeId, selected.FiscalProfileId, CancellationToken.None);
            // NeedsReview takes precedence, so the icon is a warning even when Success is true.
            // The information icon appears only for success without review.
            MessageBox.Show(result.Message, "DPS TEST OpenShift · " + result.FinalState, MessageBoxButton.OK,
                result.NeedsReview ? MessageBoxImage.Warning : result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "DPS TEST OpenShift", MessageBoxButton.OK, MessageBoxImage.Warning); }
        Reload();
    }

    private void RefreshButton_OnClick(object sender, RoutedEventArgs e) => Reload();
    private void ActivationGateButton_OnClick(object sender, RoutedEventArgs e)
    {
        new PrroProtocolActivationWindow(_user, _storeId){Owner=this}.ShowDialog();
        Reload();
    }
    private void SaveSettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        DemandManage();
        // IsChecked == true maps an unchecked or indeterminate box to false.
        _service.SaveSettings(_storeId, BlockCashierBox.IsChecked == true, SimulatorBox.IsChecked == true, 90);
        Reload();
    }
    /// <summary>
    /// Each of the three prepare methods returns a long that RunSelected discards; the grid is
    /// reloaded instead.
    /// </summary>
    private void OpenShiftButton_OnClick(object sender, RoutedEventArgs e) => RunSelected(row => _service.PrepareOpenShift(_storeId, row.FiscalProfileId));
    private void XButton_OnClick(object sender, RoutedEventArgs e) => RunSelected(row => _service.PrepareXReport(_storeId, row.FiscalProfileId));
    private void ZButton_OnClick(object sender, RoutedEventArgs e) => RunSelected(row => _service.PrepareZReport(_storeId, row.FiscalProfileId));
    private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
    {
        DemandManage();
        // Recover takes no store id. The message reports the three counts it returns.
        var r = _service.Recover();
        MessageBox.Show("Recovery: service Preparing→Pending " + r.ServicePreparingReturnedToPending +
                        ", Sending→NeedsReview " + r.ServiceSendingMovedToNeedsReview +
                        ", shift transitions→NeedsReview " + r.ShiftTransitionsMovedToNeedsReview + ".", "Native ПРРО");
        Reload();
    }
    private void SimulatorButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The simulator needs no manage permission and does not reload, because it reports only
        // its own summary and log.
        var r = _service.RunPureSimulator(8);
        MessageBox.Show(r.Summary + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, r.Log),
                        "Pure TEST simulation", MessageBoxButton.OK, r.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// The manage permission is checked before the selection, so a user without it is refused even
    /// with no row selected. Reload runs only on success; on error a warning is shown and the grid
    /// is left as it was.
    /// </summary>
    private void RunSelected(Func<PrroNativeProfileExecutionRow, long> action)
    {
        DemandManage();
        var row = Selected;
        if (row is null) return;
        try { action(row); Reload(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void DemandManage() => PermissionService.Demand(_user, "prro.manage", "керування Native ПРРО execution readiness");

    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only refresh, the activation gate and close have keys here; the DPS and job actions are
        // reachable only by their buttons.
        if (e.Key == Key.F5) { e.Handled = true; Reload(); return; }
        if (e.Key == Key.F11) { e.Handled = true; ActivationGateButton_OnClick(this, new RoutedEventArgs()); return; }
        if (e.Key == Key.Escape) { e.Handled = true; Close(); }
    }
}
