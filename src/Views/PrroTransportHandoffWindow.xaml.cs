/*
 * Shows the transport handoffs and recent handoff events for one store and lets a user with manage
 * rights roll a prepared handoff back before transport starts. The constructor checks view rights
 * and caches manage rights, then the first Reload runs once the window has loaded. Reload refills
 * both grids and the summary, then calls RefreshButtons, which enables rollback only for an
 * eligible selected row. The rollback handler asks for confirmation, calls the service and
 * reloads. Each child window opens modally, and the grids reload when it closes, because the child
 * may have changed handoff state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class PrroTransportHandoffWindow : Window
    {
        private readonly PrroTransportHandoffService _service = new PrroTransportHandoffService();
        private readonly User _user;
        private readonly long _storeId;
        private readonly bool _canManage;
        private readonly bool _modernInterface;

        public PrroTransportHandoffWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _storeId = storeId;
            // The view check runs before InitializeComponent, so if it throws, no UI is built.
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО TEST transport handoff");
            // Manage rights are read once here, so a change to them while the window is open is
            // not seen.
            _canManage = PermissionService.Has(_user, "prro.manage");
            InitializeComponent();
            // ApplyInterfaceMode must run after InitializeComponent because it restyles elements
            // that are created from the XAML.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // Loading waits for Loaded, and Reload catches its own exceptions, so a data failure
            // shows up in SummaryText instead of stopping construction.
            Loaded += (s, e) => Reload();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            // FindResource throws if a key is missing; the "as" casts give null when a resource
            // has another type, while the Thickness cast below throws instead.
            Brush bgBrush = FindResource("BgBrush") as Brush;
            Background = bgBrush;
            TransportHandoffPage.Background = bgBrush;
            TransportHandoffPage.Margin = (Thickness)FindResource("ModernPageMargin");
            TransportHandoffTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            TransportHandoffSafetyCard.Style = FindResource("ModernSurfaceStyle") as Style;
            TransportHandoffTabs.Style = FindResource("ModernTabControlStyle") as Style;
            foreach (DataGrid grid in new[] { HandoffsGrid, EventsGrid })
            {
                grid.Style = FindResource("ModernDataGridStyle") as Style;
                grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
                grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
                grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            }
            RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
            RollbackButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            foreach (Button button in new[] { SessionsButton, RecoveryButton, ExecutorButton })
            {
                button.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            }
        }

        private void Reload()
        {
            try
            {
                PrroTransportHandoffSnapshot snapshot = _service.GetSnapshot(_storeId);
                HandoffsGrid.ItemsSource = snapshot.Handoffs;
                // Events are capped at the 300 most recent for this store, while the handoff list
                // comes whole from the snapshot.
                EventsGrid.ItemsSource = _service.GetRecentEvents(_storeId, 300);
                SummaryText.Text = snapshot.Summary + " · v0.26 transport можливий лише через зареєстрований TEST-only executor.";

                // After the items source is replaced, the first row is selected if nothing is, so
                // the rollback button reflects a concrete handoff; selecting it also raises
                // SelectionChanged.
                if (HandoffsGrid.SelectedItem == null && HandoffsGrid.Items.Count > 0)
                {
                    HandoffsGrid.SelectedIndex = 0;
                }
                // This is called explicitly because SelectionChanged does not fire when the
                // selection stays as it was.
                RefreshButtons();
            }
            catch (Exception ex)
            {
                SummaryText.Text = "Transport handoff error: " + ex.Message;
                // On failure only rollback is disabled; the grids keep whatever they showed
                // before.
                RollbackButton.IsEnabled = false;
            }
        }

        private void RefreshButtons()
        {
            PrroTransportHandoffRow selected = HandoffsGrid.SelectedItem as PrroTransportHandoffRow;
            // All three conditions must hold: manage rights, a prepared row and transport not yet
            // started. A started or unprepared row leaves the button disabled.
            RollbackButton.IsEnabled = _canManage && selected != null && selected.IsPrepared && !selected.TransportStarted;
        }

        private void RollbackButton_OnClick(object sender, RoutedEventArgs e)
        {
            PrroTransportHandoffRow selected = HandoffsGrid.SelectedItem as PrroTransportHandoffRow;
            // This guard only skips missing or unprepared rows; whether the rollback actually
            // happens is decided by the service's boolean result.
            if (selected == null || selected.IsPrepared == false)
            {
                return;
            }
            if (!_canManage)
            {
                SummaryText.Text = "Потрібне право prro.manage.";
                return;
            }
            MessageBoxResult result = MessageBox.Show(
                this,
                "Безпечно повернути handoff #" + selected.Id + " у Pending?\n\nЦе дозволено тільки доки transport_started_at/send_started_at/external_request_id порожні. Armed session залишиться Consumed, тому перед новою спробою потрібен новий Arm.",
                "Native ПРРО · safe rollback",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // A false result means the service refused the rollback, for example because the
                // state changed after the grid was loaded; the message tells the two outcomes
                // apart.
                bool ok = _service.SafeRollback(selected.Id, _user.Id, "Safe rollback requested from v0.26 Transport Handoff UI.");
                SummaryText.Text = ok ? "Handoff скасовано до transport start; fiscal job повернено в Pending. Потрібен новий Arm." : "Rollback відхилено: transport boundary уже міг бути перетнутий або стан змінився.";
                // Reloading on both success and refusal shows the handoff's current state and
                // re-evaluates the button.
                Reload();
            }
            catch (Exception ex)
            {
                SummaryText.Text = "Rollback error: " + ex.Message;
                // The reload also runs after an exception, because part of the change may already
                // be stored.
                Reload();
            }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void HandoffsGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            RefreshButtons();
        }

        private void SessionsButton_OnClick(object sender, RoutedEventArgs e)
        {
            PrroExecutionSessionWindow window = new PrroExecutionSessionWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void RecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            PrroRecoveryCenterWindow window = new PrroRecoveryCenterWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void ExecutorButton_OnClick(object sender, RoutedEventArgs e)
        {
            PrroTransportHandoffRow selected = HandoffsGrid.SelectedItem as PrroTransportHandoffRow;
            // The selected handoff id is passed on when there is one, otherwise null.
            PrroTestTransportExecutionWindow window = new PrroTestTransportExecutionWindow(_user, _storeId, selected == null ? (long?)null : selected.Id) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        /// <summary>
        /// A window-level preview handler catches Escape and F5 before the focused control does;
        /// setting Handled stops them from going further.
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
