/*
 * Shows a store's local recovery queue for the Native PRRO module and lets an authorised user act
 * on it without any external transport call. Each reload takes a fresh snapshot from
 * PrroRecoveryService, binds its items to the grid and restores the previous selection by kind and
 * id. The selected item drives the details text and which action buttons are enabled. Mutating
 * actions (the per-item safe action and the store-wide normalize) check "prro.manage", ask for
 * confirmation, call the service and then reload. The other buttons open related PRRO windows as
 * modal dialogs and reload when they close, and function keys F5 to F12 map onto these handlers.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class PrroRecoveryCenterWindow : Window
    {
        private readonly User _user;
        private readonly long _storeId;
        /// <summary>
        /// One service instance serves every snapshot read and local action for this window.
        /// </summary>
        private readonly PrroRecoveryService _service = new PrroRecoveryService();
        private readonly bool _modernInterface;
        /// <summary>
        /// Replaced on each successful reload; it stays null until the first load succeeds.
        /// </summary>
        private PrroRecoverySnapshot _snapshot;

        /// <summary>
        /// A null user or a storeId of zero or less throws before anything is built, and the
        /// "prro.view" demand also runs before InitializeComponent, so a user without that
        /// permission never gets a constructed window. The first data load waits for the Loaded
        /// event.
        /// </summary>
        public PrroRecoveryCenterWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            if (storeId <= 0) throw new ArgumentOutOfRangeException(nameof(storeId));
            _storeId = storeId;
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО Recovery Center");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            Loaded += delegate { ReloadSafe(); };
        }

        /// <summary>
        /// Classic mode keeps the XAML styles; modern mode swaps in shared resources. FindResource
        /// throws when a key is missing, while the "as Style" casts give null when a resource has
        /// another type.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            RecoveryCenterPage.Background = background;
            RecoveryCenterPage.Margin = (Thickness)FindResource("ModernPageMargin");
            RecoveryCenterTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            RecoveryCenterSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            RecoveryCenterSummaryCard.Style = FindResource("ModernSurfaceStyle") as Style;
            RecoveryCenterDetailsCard.Style = FindResource("ModernSurfaceStyle") as Style;
            RecoveryGrid.Style = FindResource("ModernDataGridStyle") as Style;
            RecoveryGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            RecoveryGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            RecoveryGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
            SafeActionButton.Style = FindResource("ModernButtonStyle") as Style;
            NormalizeButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SagaButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            DayButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ChainButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ActivationGateButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ExecutionPlanButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        }

        /// <summary>
        /// Null both when nothing is selected and when the selected row is not a PrroRecoveryItem.
        /// </summary>
        private PrroRecoveryItem Selected { get { return RecoveryGrid.SelectedItem as PrroRecoveryItem; } }

        /// <summary>
        /// Errors only change StatusText; the grid and details keep whatever the last successful
        /// load put there.
        /// </summary>
        private void ReloadSafe()
        {
            try
            {
                // Kind and id are captured before rebinding because the new snapshot's items are
                // matched by these values, not by reference. For example, a selected item of some
                // kind with id 42 is looked up by that kind and 42 in the new list.
                var selectedKind = Selected == null ? null : Selected.ItemKind;
                var selectedId = Selected == null ? (long?)null : Selected.ItemId;
                _snapshot = _service.GetSnapshot(_storeId);
                RecoveryGrid.ItemsSource = _snapshot.Items;
                SummaryText.Text = _snapshot.Summary;
                SafetyText.Text = _snapshot.SafetyMessage;
                // Both kind and id must match, since the same ItemId can appear under different
                // kinds.
                if (selectedId != null)
                    RecoveryGrid.SelectedItem = _snapshot.Items.FirstOrDefault(x => x.ItemKind == selectedKind && x.ItemId == selectedId.Value);
                // If the old item is gone or nothing was selected, the first row is chosen so the
                // details panel is not left empty while rows exist.
                if (RecoveryGrid.SelectedItem == null && RecoveryGrid.Items.Count > 0)
                    RecoveryGrid.SelectedIndex = 0;
                RenderSelected();
                // With Total 0 the queue is reported clean; otherwise the message reminds that
                // NeedsReview and Sending items stay read-only.
                StatusText.Text = _snapshot.Total == 0
                    ? "Recovery queue локально чиста. Зовнішніх викликів не виконано."
                    : "Recovery snapshot оновлено. NeedsReview/Sending залишаються read-only до звірки.";
            }
            catch (Exception ex) { StatusText.Text = "Не вдалося прочитати Recovery Center: " + ex.Message; }
        }

        private void RenderSelected()
        {
            var item = Selected;
            // Enabled only for a mutable item and a user holding "prro.manage"; the saga button
            // needs only a saga id.
            SafeActionButton.IsEnabled = item != null && item.CanMutate && PermissionService.Has(_user, "prro.manage");
            SagaButton.IsEnabled = item != null && item.SagaId.HasValue;
            if (item == null)
            {
                DetailsText.Text = "Оберіть проблему.";
                return;
            }
            DetailsText.Text = item.ItemDisplay + " · " + item.SourceDisplay + " · " + item.ProfileDisplay + " · " + item.SeverityDisplay + ". " +
                item.Message + (string.IsNullOrWhiteSpace(item.LastError) ? string.Empty : " Помилка: " + item.LastError);
            // The "F6" suffix matches the key handler; items that cannot mutate get a
            // manual-reconciliation label instead.
            SafeActionButton.Content = item.CanMutate ? item.ActionDisplay + "  F6" : "Лише ручна звірка";
        }

        /// <summary>
        /// Turns the exception from PermissionService.Demand into a warning box and a false result,
        /// so callers can simply return.
        /// </summary>
        private bool DemandManageSafe(string action)
        {
            try { PermissionService.Demand(_user, "prro.manage", action); return true; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Native ПРРО · Recovery Center", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
        }

        /// <summary>
        /// F6 reaches this handler without regard to the button's enabled state, so selection,
        /// CanMutate and permission are checked again here. Order: checks, uncertainty refusal,
        /// confirmation, service call, reload.
        /// </summary>
        private void SafeActionButton_OnClick(object sender, RoutedEventArgs e)
        {
            var item = Selected;
            if (item == null || !item.CanMutate || !DemandManageSafe("безпечної recovery-дії Native ПРРО")) return;
            // An uncertain transport state is refused even when CanMutate is true.
            if (item.IsUncertain)
            {
                MessageBox.Show(this, "Для невизначеного transport-стану автоматична дія заборонена.", "Recovery Center", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var warning = "Виконати локальну дію «" + item.ActionDisplay + "» для " + item.ItemDisplay + "?\n\n" + item.Message +
                "\n\nЖодного DPS/bank/MINI/CheckBox transport ця дія не запускає.";
            if (MessageBox.Show(this, warning, "Native ПРРО · Recovery Center", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                var result = _service.ExecuteSafeAction(_storeId, item, _user.Id);
                StatusText.Text = result.Message;
                // Reloading picks up the item's new state and re-selects it by kind and id if it
                // is still present.
                ReloadSafe();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Works on the whole store, so no selected item is needed; the warning lists the state
        /// transitions the service applies.
        /// </summary>
        private void NormalizeButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("локального normalize Native ПРРО")) return;
            const string warning = "Нормалізувати тільки перервані локальні стани?\n\nPreparing → Pending. Sending → NeedsReview. Shift Opening/Closing → NeedsReview. Жодного зовнішнього виклику.";
            if (MessageBox.Show(this, warning, "Native ПРРО · local recovery", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                var result = _service.NormalizeLocalStates(_storeId, _user.Id);
                StatusText.Text = result.Message;
                ReloadSafe();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Also reachable by F8 while the button is disabled; then the saga window opens with a
        /// null saga id.
        /// </summary>
        private void SagaButton_OnClick(object sender, RoutedEventArgs e)
        {
            var item = Selected;
            var window = new PrroPaymentFiscalSagaWindow(_user, _storeId, item == null ? null : item.SagaId) { Owner = this };
            window.ShowDialog();
            ReloadSafe();
        }

        /// <summary>
        /// Opens the dialog modally and reloads after it closes, so the grid reflects whatever
        /// state the dialog left. The chain, activation and execution-plan handlers below follow
        /// the same pattern.
        /// </summary>
        private void DayButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroDayOperationsWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            ReloadSafe();
        }

        private void ChainButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroFiscalChainWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            ReloadSafe();
        }

        private void ActivationGateButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroProtocolActivationWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            ReloadSafe();
        }

        private void ExecutionPlanButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new PrroExecutionPlanWindow(_user, _storeId) { Owner = this };
            window.ShowDialog();
            ReloadSafe();
        }

        private void RecoveryGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e) { RenderSelected(); }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) { ReloadSafe(); }

        /// <summary>
        /// A null exception or null message falls back to a generic text, which is also shown in
        /// the message box.
        /// </summary>
        private void ShowError(Exception ex)
        {
            StatusText.Text = (ex == null ? null : ex.Message) ?? "Невідома помилка.";
            MessageBox.Show(this, StatusText.Text, "Native ПРРО · Recovery Center", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Escape closes and stops further checks; the function keys call the click handlers
        /// directly, so each handler's own checks apply rather than the buttons' enabled state.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); return; }
            if (e.Key == Key.F5) { e.Handled = true; ReloadSafe(); }
            if (e.Key == Key.F6) { e.Handled = true; SafeActionButton_OnClick(this, new RoutedEventArgs()); }
            if (e.Key == Key.F7) { e.Handled = true; NormalizeButton_OnClick(this, new RoutedEventArgs()); }
            if (e.Key == Key.F8) { e.Handled = true; SagaButton_OnClick(this, new RoutedEventArgs()); }
            if (e.Key == Key.F9) { e.Handled = true; DayButton_OnClick(this, new RoutedEventArgs()); }
            if (e.Key == Key.F10) { e.Handled = true; ChainButton_OnClick(this, new RoutedEventArgs()); }
            if (e.Key == Key.F11) { e.Handled = true; ActivationGateButton_OnClick(this, new RoutedEventArgs()); }
            if (e.Key == Key.F12) { e.Handled = true; ExecutionPlanButton_OnClick(this, new RoutedEventArgs()); }
        }
    }
}
