/*
 * Shows a dry-run execution plan for one store and links to the related ПРРО windows. The
 * constructor checks the "prro.view" permission before any UI is built, applies the modern styling
 * if it is active, and defers the first load until the window's Loaded event. Reload asks
 * PrroExecutionPlanService for a snapshot and fills the jobs grid, the summary and the contract
 * text. Each navigation button opens its window as a modal dialog owned by this one, then reloads
 * so that changes made there appear here. The function keys route to the same handlers.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views;

public partial class PrroExecutionPlanWindow : Window
{
    private readonly User _user;
    private readonly long _storeId;
    private readonly bool _modernInterface;
    private readonly PrroExecutionPlanService _service = new();

    public PrroExecutionPlanWindow(User user, long storeId)
    {
        _user = user ?? throw new ArgumentNullException(nameof(user));
        _storeId = storeId;
        PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО execution dry-run");
        InitializeComponent();
        // The flag is read only once, so a later change to the appearance setting does not restyle
        // a window that is already open.
        _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
        ApplyInterfaceMode();
        Loaded += (_, _) => Reload();
    }

    private void ApplyInterfaceMode()
    {
        // In classic mode the XAML styles stay as they are; the lookups below run only for the
        // modern interface.
        if (!_modernInterface) return;
        var bg = FindResource("BgBrush") as Brush;
        Background = bg;
        ExecutionPlanPage.Background = bg;
        ExecutionPlanPage.Margin = (Thickness)FindResource("ModernPageMargin");
        ExecutionPlanTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
        ExecutionPlanContractCard.Style = FindResource("ModernSurfaceStyle") as Style;
        JobsGrid.Style = FindResource("ModernDataGridStyle") as Style;
        JobsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
        JobsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
        JobsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
        RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
        ActivationButton.Style = FindResource("ModernButtonStyle") as Style;
        foreach (var b in new[] { ChainButton, RecoveryButton, EvidenceButton, SessionButton })
            b.Style = FindResource("ModernSecondaryButtonStyle") as Style;
    }

    private void Reload()
    {
        // If GetSnapshot throws, the grid and contract text keep their previous contents and only
        // the summary shows the error.
        try
        {
            var snapshot = _service.GetSnapshot(_storeId);
            JobsGrid.ItemsSource = snapshot.Jobs;
            SummaryText.Text = snapshot.Summary;
            // A null fingerprint is shown as a dash. The two flags are shown as WIRED/DISABLED and
            // ENABLED/DISABLED, each text on its own line.
            ContractText.Text = snapshot.Contract.Summary + Environment.NewLine +
                                "contract fingerprint: " + (snapshot.Contract.ContractFingerprint ?? "—") + Environment.NewLine +
                                "Remote executor: " + (snapshot.Contract.RemoteSaleReturnExecutionWired ? "WIRED" : "DISABLED") + " · production: " + (snapshot.Contract.ProductionExecutionEnabled ? "ENABLED" : "DISABLED") + ".";
        }
        catch (Exception ex) { SummaryText.Text = "Execution Plan error: " + ex.Message; }
    }

    private void RefreshButton_OnClick(object sender, RoutedEventArgs e) => Reload();
    private void ActivationButton_OnClick(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the child window closes, so the Reload after it sees whatever
        // that window changed.
        new PrroProtocolActivationWindow(_user, _storeId){Owner=this}.ShowDialog();
        Reload();
    }
    private void ChainButton_OnClick(object sender, RoutedEventArgs e)
    {
        new PrroFiscalChainWindow(_user, _storeId){Owner=this}.ShowDialog();
        Reload();
    }
    private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
    {
        new PrroRecoveryCenterWindow(_user, _storeId){Owner=this}.ShowDialog();
        Reload();
    }
    private void EvidenceButton_OnClick(object sender, RoutedEventArgs e)
    {
        new PrroExecutionEvidenceWindow(_user, _storeId){Owner=this}.ShowDialog();
        Reload();
    }
    private void SessionButton_OnClick(object sender, RoutedEventArgs e)
    {
        new PrroExecutionSessionWindow(_user, _storeId){Owner=this}.ShowDialog();
        Reload();
    }
    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels, so these keys are caught before the focused control sees them,
        // and Handled stops further processing. Only F12 requires Ctrl; the other keys fire
        // whatever modifiers are held. The handlers ignore their sender and args, so a fresh
        // RoutedEventArgs is enough.
        if (e.Key == Key.F5){e.Handled=true;Reload();return;}
        if (e.Key==Key.F9){e.Handled=true;RecoveryButton_OnClick(this,new RoutedEventArgs());return;}
        if (e.Key==Key.F10){e.Handled=true;ChainButton_OnClick(this,new RoutedEventArgs());return;}
        if (e.Key==Key.F11){e.Handled=true;ActivationButton_OnClick(this,new RoutedEventArgs());return;}
        if (e.Key==Key.F12 && (Keyboard.Modifiers & ModifierKeys.Control)==ModifierKeys.Control){e.Handled=true;SessionButton_OnClick(this,new RoutedEventArgs());return;}
        if (e.Key==Key.Escape){e.Handled=true;Close();}
    }
}
