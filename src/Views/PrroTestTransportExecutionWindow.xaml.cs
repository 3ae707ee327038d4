/*
 * Runs single, one-shot DPS TEST transport attempts for prepared handoffs of a store and lists
 * earlier results. Each reload takes a snapshot from PrroTestTransportExecutionService and binds
 * handoffs and results to two grids. The Execute button is enabled only when no attempt is
 * running, the user holds "prro.manage" and the service's CanExecute accepts the selected handoff.
 * An attempt asks for confirmation, runs asynchronously under the _executing flag and reloads
 * afterwards. An optional handoff id passed to the constructor is selected after the first load.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class PrroTestTransportExecutionWindow : Window
    {
        private readonly User _user;
        private readonly long _storeId;
        /// <summary>
        /// Read once at construction; a permission change while the window is open is not picked
        /// up.
        /// </summary>
        private readonly bool _canManage;
        private readonly bool _modernInterface;
        private readonly PrroTestTransportExecutionService _service = new PrroTestTransportExecutionService();
        /// <summary>
        /// True while an attempt is awaited; it keeps Execute disabled and stops Escape from
        /// closing the window.
        /// </summary>
        private bool _executing;

        /// <summary>
        /// Only "prro.view" is demanded here; executing needs "prro.manage" as well. The
        /// preselected handoff is applied after Reload inside Loaded, so the grid already holds the
        /// rows.
        /// </summary>
        public PrroTestTransportExecutionWindow(User user, long storeId, long? selectedHandoffId = null)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _storeId = storeId;
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО DPS TEST executor");
            _canManage = PermissionService.Has(_user, "prro.manage");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            Loaded += delegate
            {
                Reload();
                if (selectedHandoffId.HasValue) SelectHandoff(selectedHandoffId.Value);
            };
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            System.Windows.Media.Brush background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            TestTransportPage.Background = background;
            TestTransportPage.Margin = (Thickness)FindResource("ModernPageMargin");
            TestTransportTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            TestTransportSafetyCard.Style = FindResource("ModernSurfaceStyle") as Style;
            TestTransportTabs.Style = FindResource("ModernTabControlStyle") as Style;
            // Both grids get the same four modern styles.
            foreach (DataGrid grid in new[] { HandoffsGrid, ResultsGrid })
            {
                grid.Style = FindResource("ModernDataGridStyle") as Style;
                grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
                grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
                grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            }
            RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
            ExecuteButton.Style = FindResource("ModernButtonStyle") as Style;
            HandoffButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ReconciliationButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        }

        /// <summary>
        /// On failure Execute is disabled and the summary shows the error; otherwise the first row
        /// is chosen when nothing is selected.
        /// </summary>
        private void Reload()
        {
            try
            {
                var snapshot = _service.GetSnapshot(_storeId);
                HandoffsGrid.ItemsSource = snapshot.Handoffs;
                ResultsGrid.ItemsSource = snapshot.Results;
                SummaryText.Text = snapshot.Executor.Summary + " · " + snapshot.Executor.ConfigurationMessage;
                if (HandoffsGrid.SelectedItem == null && HandoffsGrid.Items.Count > 0) HandoffsGrid.SelectedIndex = 0;
                RefreshButtons();
            }
            catch (Exception ex) { SummaryText.Text = "TEST executor error: " + ex.Message; ExecuteButton.IsEnabled = false; }
        }

        /// <summary>
        /// Linear scan by Id; if no row matches, the current selection (usually the first row from
        /// Reload) stays.
        /// </summary>
        private void SelectHandoff(long id)
        {
            foreach (object obj in HandoffsGrid.Items)
            {
                var row = obj as PrroTransportHandoffRow;
                if (row == null || row.Id != id) continue;
                HandoffsGrid.SelectedItem = row;
                HandoffsGrid.ScrollIntoView(row);
                break;
            }
            RefreshButtons();
        }

        /// <summary>
        /// Because of short-circuiting, CanExecute runs only when no attempt is running and the
        /// user can manage; otherwise reason stays empty. When a row is selected but cannot run, a
        /// fresh snapshot's executor summary is shown with the reason appended.
        /// </summary>
        private void RefreshButtons()
        {
            var row = HandoffsGrid.SelectedItem as PrroTransportHandoffRow;
            string reason = string.Empty;
            ExecuteButton.IsEnabled = !_executing && _canManage && _service.CanExecute(row, out reason);
            if (row != null && !_executing && !ExecuteButton.IsEnabled)
            {
                SummaryText.Text = _service.GetSnapshot(_storeId).Executor.Summary + " · selected: " + reason;
            }
        }

        private async void ExecuteButton_OnClick(object sender, RoutedEventArgs e)
        {
            var row = HandoffsGrid.SelectedItem as PrroTransportHandoffRow;
            if (row == null) return;
            string reason;
            // The check is repeated at click time because the handoff's state can change after the
            // button was enabled.
            if (!_service.CanExecute(row, out reason))
            {
                SummaryText.Text = reason;
                RefreshButtons();
                return;
            }
            string warning =
                "Виконати ОДНУ спробу передачі handoff #" + row.Id + " / job #" + row.FiscalJobId + " у DPS TEST?\n\n" +
                "Після переходу TransportStarted будь-який timeout/exception/ERROR_SAVE стане NeedsReview. Автоматичного повтору НЕ буде. TEST-чеки не є фіскальними.";
            if (MessageBox.Show(this, warning, "Native ПРРО · DPS TEST one-shot", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Set before the await and followed by RefreshButtons, so the button is disabled for
            // the whole attempt and a second click cannot start another one.
            _executing = true;
            RefreshButtons();
            try
            {
                // CancellationToken.None means the attempt cannot be cancelled from this window.
                var record = await _service.ExecutePreparedAsync(row.Id, _user, CancellationToken.None);
                SummaryText.Text = "DPS TEST result: " + record.Classification + " · status " + record.DpsStatusDisplay + " · " + record.Message;
            }
            catch (Exception ex) { SummaryText.Text = "TEST attempt не стартував або був заблокований до transport boundary: " + ex.Message; }
            finally { _executing = false; Reload(); }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) { Reload(); }
        private void HandoffsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e) { RefreshButtons(); }

        private void HandoffButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroTransportHandoffWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void ReconciliationButton_OnClick(object sender, RoutedEventArgs e)
        {
            new PrroTransportReconciliationWindow(_user, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape is ignored during an attempt; F5 reloads at any time.
            if (e.Key == Key.Escape && !_executing) { e.Handled = true; Close(); return; }
            if (e.Key == Key.F5) { e.Handled = true; Reload(); }
        }
    }
}
