/*
 * Shows a read-only status view of the protocol activation gate for one store and one user. The
 * user must hold the prro.view permission before the window is built. Reload asks
 * PrroProtocolActivationService for a snapshot, fills the profiles grid, and joins the contract
 * fields into several text lines, showing "—" for missing values. Buttons and function keys open
 * related windows modally for the same user and store. After each one closes, the view reloads so
 * the snapshot is read again.
 */
using System;
using System.Windows;
using System.Windows.Input;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class PrroProtocolActivationWindow : Window
    {
        private readonly User _user;
        private readonly long _storeId;
        private readonly bool _modernInterface;
        /// <summary>
        /// Each window has its own service instance, and Reload uses it.
        /// </summary>
        private readonly PrroProtocolActivationService _service = new PrroProtocolActivationService();

        public PrroProtocolActivationWindow(User user, long storeId)
        {
            // A null user throws at once. The permission check then runs before
            // InitializeComponent, so it happens before any UI exists or data is loaded.
            _user = user ?? throw new ArgumentNullException("user");
            _storeId = storeId;
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО Activation Gate");
            InitializeComponent();
            _modernInterface = OutPOSt.Infrastructure.AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // The first fetch waits until the window has loaded. Later fetches come from Refresh,
            // F5 and the closing of each child window.
            Loaded += delegate { Reload(); };
        }

        /// <summary>
        /// Same restyling as the other dialogs: nothing changes in classic mode, and any missing
        /// resource key makes FindResource throw.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
                return;

            var pageBrush = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = pageBrush;
            ProtocolActivationPage.Background = pageBrush;
            ProtocolActivationPage.Margin = (Thickness)FindResource("ModernPageMargin");
            ProtocolActivationTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            ProtocolActivationSummaryCard.Style = FindResource("ModernSurfaceStyle") as Style;
            ProfilesGrid.Style = FindResource("ModernDataGridStyle") as Style;
            ProfilesGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            ProfilesGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            ProfilesGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
            ExecutionButton.Style = FindResource("ModernButtonStyle") as Style;
            ChainButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RecoveryButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ExecutionPlanButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        }

        private void Reload()
        {
            try
            {
                // If GetSnapshot throws, the grid and detail lines keep their earlier content and
                // only SummaryText shows the error. A failure after the grid is set leaves a mix
                // of new and old values.
                var snapshot = _service.GetSnapshot(_storeId);
                var contract = snapshot.Contract;
                ProfilesGrid.ItemsSource = snapshot.Profiles;
                SummaryText.Text = snapshot.Summary + Environment.NewLine + contract.Summary;
                // The signer key ID is shortened by Short, and the whole key segment is left out
                // when the ID is blank.
                RuntimeText.Text = contract.RuntimeDisplay + " · " + contract.SignerDisplay +
                    (string.IsNullOrWhiteSpace(contract.SignerPublicKeyId) ? string.Empty : " · key " + Short(contract.SignerPublicKeyId));
                EndpointText.Text = contract.EndpointDisplayText + " · " + (contract.EndpointDisplay ?? "—") +
                    " · runtime " + (contract.RuntimeTypeId ?? "—") + (string.IsNullOrWhiteSpace(contract.RuntimeMessage) ? string.Empty : " · " + contract.RuntimeMessage);
                // Shows the revision the contract requires next to the emitter's own revision, so
                // a mismatch can be seen side by side.
                XmlText.Text = contract.XmlDisplay + " · required " + contract.RequiredProtocolRevision +
                    " · emitter " + (string.IsNullOrWhiteSpace(contract.XmlEmitterProtocolRevision) ? "—" : contract.XmlEmitterProtocolRevision) +
                    " · " + (contract.XmlEmitterId ?? "—");
                NumberingText.Text = contract.NumberingDisplay + " · rule " +
                    (string.IsNullOrWhiteSpace(contract.LocalNumberRuleId) ? "—" : contract.LocalNumberRuleId) + " · " + (contract.LocalNumberRuleMessage ?? string.Empty);
                // The production flag appears as ENABLED or DISABLED, followed by a fixed note
                // that the dry-run has no remote Sale/Return executor.
                TransportText.Text = contract.TransportDisplay + " · production=" + (contract.ProductionExecutionEnabled ? "ENABLED" : "DISABLED") +
                    ". v0.22 dry-run не має remote Sale/Return executor.";
                FingerprintText.Text = "contract fingerprint: " + (contract.ContractFingerprint ?? "—");
            }
            catch (Exception ex)
            {
                SummaryText.Text = "Activation Gate error: " + ex.Message;
            }
        }

        /// <summary>
        /// Keeps the first 12 characters and adds an ellipsis: "ABCDEFGHIJKLMNOP" gives
        /// "ABCDEFGHIJKL…". A 5-character value such as "ABCDE" still gets "ABCDE…". A blank value
        /// gives "—".
        /// </summary>
        private static string Short(string value)
        {
            return !string.IsNullOrWhiteSpace(value) ? value.Substring(0, Math.Min(12, value.Length)) + "…" : "—";
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void ExecutionButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The child opens modally with this window as owner. Reload runs after it closes, so
            // the snapshot reflects whatever state the child left behind.
            new PrroExecutionReadinessWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void ChainButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroFiscalChainWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroRecoveryCenterWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void ExecutionPlanButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroExecutionPlanWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        /// <summary>
        /// Key map: F5 reloads, F9 opens recovery, F10 the fiscal chain, F12 the execution plan,
        /// and Escape closes. The execution readiness window has a button but no key. The handlers
        /// ignore their arguments, so a fresh RoutedEventArgs is enough.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                Reload();
                return;
            }
            if (e.Key == Key.F9)
            {
                e.Handled = true;
                RecoveryButton_OnClick(this, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.F10)
            {
                e.Handled = true;
                ChainButton_OnClick(this, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.F12)
            {
                e.Handled = true;
                ExecutionPlanButton_OnClick(this, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Close works whether the window was shown modally or not, whereas setting
                // DialogResult on a window that is not modal throws.
                Close();
            }
        }
    }
}
