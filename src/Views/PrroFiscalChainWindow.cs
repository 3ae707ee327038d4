/*
 * Shows a store's fiscal hash-chain state: a grid of chain anchors per fiscal profile and a grid
 * of check envelopes, with a details line for whichever row is selected. The constructor rejects a
 * non-positive store id and demands prro.view before building any UI; the first load runs on
 * Loaded. ReloadSafe remembers the selected profile and job ids, rebuilds both grids from a fresh
 * snapshot and reselects rows by id. The selection handlers keep at most one grid selected, and
 * the buttons and function keys open modal tool windows that trigger a reload when they close.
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
    public partial class PrroFiscalChainWindow : Window
    {
        private readonly User _user;
        private readonly long _storeId;
        private readonly PrroFiscalChainService _service = new PrroFiscalChainService();
        private readonly bool _modernInterface;
        /// <summary>
        /// Holds the snapshot from the most recent successful load; a failed load leaves the
        /// previous one in place.
        /// </summary>
        private PrroFiscalChainSnapshot _snapshot;

        public PrroFiscalChainWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            // Zero or negative ids throw before the permission check is reached.
            if (storeId <= 0) throw new ArgumentOutOfRangeException(nameof(storeId));
            _storeId = storeId;
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО hash-chain");
            InitializeComponent();
            _modernInterface = OutPOSt.Infrastructure.AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            Loaded += (_, __) => ReloadSafe();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            var background = FindResource("BgBrush") as Brush;
            Background = background;
            FiscalChainPage.Background = background;
            FiscalChainPage.Margin = (Thickness)FindResource("ModernPageMargin");
            FiscalChainTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            FiscalChainSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            FiscalChainSummaryCard.Style = FindResource("ModernSurfaceStyle") as Style;
            foreach (var grid in new[] { ProfilesGrid, EnvelopesGrid })
            {
                grid.Style = FindResource("ModernDataGridStyle") as Style;
                grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
                grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
                grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            }
            RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
            RecoveryButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            DayButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ActivationGateButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        }

        private void ReloadSafe()
        {
            try
            {
                // Ids are captured before ItemsSource is replaced, because the new snapshot brings
                // new row objects; matching by id carries selection over, e.g. profile 7 stays
                // selected if the new list still contains id 7.
                var profileId = (ProfilesGrid.SelectedItem as PrroChainAnchorRecord)?.FiscalProfileId;
                var jobId = (EnvelopesGrid.SelectedItem as PrroCheckEnvelopeRecord)?.FiscalJobId;
                _snapshot = _service.GetSnapshot(_storeId);
                ProfilesGrid.ItemsSource = _snapshot.Profiles;
                EnvelopesGrid.ItemsSource = _snapshot.Envelopes;
                SummaryText.Text = _snapshot.Summary;
                // Setting a profile here fires ProfilesGrid_OnSelectionChanged, which clears the
                // envelope selection; the envelope restore that follows clears the profile in the
                // same way.
                if (profileId.HasValue)
                    ProfilesGrid.SelectedItem = _snapshot.Profiles.FirstOrDefault(x => x.FiscalProfileId == profileId.Value);
                if (jobId.HasValue)
                    EnvelopesGrid.SelectedItem = _snapshot.Envelopes.FirstOrDefault(x => x.FiscalJobId == jobId.Value);
                // When no profile is selected and profiles exist, the first one is selected, which
                // through ProfilesGrid_OnSelectionChanged also clears any envelope selection.
                if (ProfilesGrid.SelectedItem == null && ProfilesGrid.Items.Count > 0) ProfilesGrid.SelectedIndex = 0;
                RenderDetails();
            }
            catch (Exception ex)
            {
                // Only the details line reports the failure; the grids and summary keep their
                // earlier contents.
                DetailsText.Text = "Не вдалося побудувати chain snapshot: " + ex.Message;
            }
        }

        private void RenderDetails()
        {
            // An envelope selection takes priority, so the profile branch is reached only when no
            // envelope is selected.
            var selectedJob = EnvelopesGrid.SelectedItem as PrroCheckEnvelopeRecord;
            if (selectedJob != null)
            {
                DetailsText.Text = "Fiscal job #" + selectedJob.FiscalJobId + " · " + selectedJob.SourceDisplay +
                                   " · " + selectedJob.StateDisplay + ". " + selectedJob.BlockReason;
                return;
            }
            var selectedProfile = ProfilesGrid.SelectedItem as PrroChainAnchorRecord;
            if (selectedProfile == null)
            {
                DetailsText.Text = "Оберіть ПРРО або envelope.";
                return;
            }
            // LastError is appended only when it is not blank.
            DetailsText.Text = selectedProfile.FiscalProfileName + " · " + selectedProfile.TrustDisplay +
                               " · source: " + selectedProfile.SourceDisplay +
                               " · last local: " + selectedProfile.LocalNumberDisplay +
                               " · previous XML SHA: " + selectedProfile.HashDisplay +
                               (string.IsNullOrWhiteSpace(selectedProfile.LastError) ? string.Empty : " · " + selectedProfile.LastError);
        }

        private void ProfilesGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The other grid is cleared only for a non-null selection; clearing it raises its own
            // handler with a null selection, which stops there instead of clearing this grid back.
            if (ProfilesGrid.SelectedItem != null) EnvelopesGrid.SelectedItem = null;
            RenderDetails();
        }

        private void EnvelopesGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (EnvelopesGrid.SelectedItem != null) ProfilesGrid.SelectedItem = null;
            RenderDetails();
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) => ReloadSafe();

        private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Modal; the reload after closing picks up any chain changes made in the recovery
            // window.
            new PrroRecoveryCenterWindow(_user, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }
        private void DayButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroDayOperationsWindow(_user, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ActivationGateButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroProtocolActivationWindow(_user, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        /// <summary>
        /// PreviewKeyDown sees keys before the focused grid, and each handled key sets Handled so
        /// the grid never receives it.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                ReloadSafe();
                return;
            }
            if (e.Key == Key.F8)
            {
                e.Handled = true;
                DayButton_OnClick(this, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.F9)
            {
                e.Handled = true;
                RecoveryButton_OnClick(this, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.F11)
            {
                e.Handled = true;
                ActivationGateButton_OnClick(this, new RoutedEventArgs());
            }
        }
    }
}
