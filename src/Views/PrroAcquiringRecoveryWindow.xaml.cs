/*
 * Shows a store's durable acquiring jobs with a queue summary and lets a user holding prro.manage
 * act on the selected job. Retry, local cancel and reversal preparation go through the
 * orchestration service. Reconciling a NeedsReview job goes through the execution service, which
 * uses the provider registry. Each action re-checks permission and reports through StatusText or
 * ShowError. It then calls Reload, which rebuilds the grid and re-derives which buttons are
 * enabled from the selected job's status.
 */
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OutPOSt.Views
{
    /// <summary>
    /// Durable acquiring job recovery screen. Acquiring money actions and cashier fiscal actions are intentionally separate.
    /// </summary>
    public partial class PrroAcquiringRecoveryWindow : Window
    {
        private readonly User _currentUser;
        private readonly long _storeId;
        /// <summary>
        /// Handles local job-queue reads and state changes. No provider registry is involved here.
        /// </summary>
        private readonly PrroAcquiringOrchestrationService _orchestration = new PrroAcquiringOrchestrationService();
        /// <summary>
        /// The only member that receives the provider registry, and it is used only by
        /// ReconcileButton_OnClick.
        /// </summary>
        private readonly PrroAcquiringExecutionService _execution;
        private readonly bool _modernInterface;
        /// <summary>
        /// True only while a reconcile is awaited. UpdateButtons then disables every action button
        /// so a second action cannot start on top of it.
        /// </summary>
        private bool _busy;

        public PrroAcquiringRecoveryWindow(
            User currentUser,
            long storeId,
            IPrroAcquiringProviderRegistry? providers = null)
        {
            _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
            // Checked before InitializeComponent, so a failed demand leaves the constructor before
            // any UI is built.
            PermissionService.Demand(_currentUser, "prro.view", "перегляд Acquiring Recovery Center");
            _storeId = storeId;
            // With no registry supplied, an unconfigured registry is used.
            _execution = new PrroAcquiringExecutionService(providers ?? new UnconfiguredPrroAcquiringProviderRegistry());
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // Deferred to Loaded so a read failure shows in StatusText on a window that already
            // exists.
            Loaded += (_, _) => Reload();
        }

        private void ApplyInterfaceMode()
        {
            // The classic interface keeps the XAML-defined styles.
            if (!_modernInterface) return;
            var page = FindResource("BgBrush") as Brush;
            Background = page;
            AcquiringRecoveryPage.Background = page;
            AcquiringRecoveryPage.Margin = (Thickness)FindResource("ModernPageMargin");
            AcquiringRecoveryTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            AcquiringRecoverySubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            AcquiringRecoverySummaryCard.Style = FindResource("ModernSurfaceStyle") as Style;
            JobsGrid.Style = FindResource("ModernDataGridStyle") as Style;
            JobsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            JobsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            JobsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            SagaButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
            RetryButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ReconcileButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ReversalButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CancelJobButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        }

        private PrroAcquiringJobRecord? Selected => JobsGrid.SelectedItem as PrroAcquiringJobRecord;

        private void Reload()
        {
            try
            {
                var summary = _orchestration.GetQueueSummary(_storeId);
                // Builds one line, e.g. "<summary.Display> · Declined: 2 · Cancelled: 1".
                QueueSummaryText.Text = summary.Display + " · Declined: " + summary.Declined +
                    " · Cancelled: " + summary.Cancelled;
                JobsGrid.ItemsSource = _orchestration.GetJobs(_storeId, 300);
                // After a refresh with nothing selected, the first row is selected so the buttons
                // have a target. An empty list leaves the selection null.
                if (JobsGrid.SelectedItem == null && JobsGrid.Items.Count > 0) JobsGrid.SelectedIndex = 0;
                UpdateButtons();
            }
            catch (Exception ex)
            {
                // On failure the grid and summary keep their previous content, and button states
                // are not recomputed.
                StatusText.Text = "Не вдалося прочитати acquiring queue: " + ex.Message;
            }
        }

        private void JobsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

        /// <summary>
        /// Every action needs not-busy, prro.manage and a selection. Retry and local cancel defer
        /// to the execution policy; reconcile needs exactly "NeedsReview"; reversal needs a "Sale"
        /// in "Done". All comparisons are ordinal, so "done" would not match.
        /// </summary>
        private void UpdateButtons()
        {
            var selected = Selected;
            var manage = PermissionService.Has(_currentUser, "prro.manage");
            RetryButton.IsEnabled = !_busy && manage && selected != null &&
                PrroAcquiringExecutionPolicy.CanManualRetry(selected.Status);
            ReconcileButton.IsEnabled = !_busy && manage && selected != null &&
                string.Equals(selected.Status, "NeedsReview", StringComparison.Ordinal);
            CancelJobButton.IsEnabled = !_busy && manage && selected != null &&
                PrroAcquiringExecutionPolicy.CanCancelWithoutProviderCall(selected.Status);
            ReversalButton.IsEnabled = !_busy && manage && selected != null &&
                string.Equals(selected.OperationType, "Sale", StringComparison.Ordinal) &&
                string.Equals(selected.Status, "Done", StringComparison.Ordinal);
        }

        private void RetryButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Permission is checked again at click time, since button state can be stale relative
            // to the user's rights.
            if (!DemandManageSafe("ручного повтору acquiring job")) return;
            var job = Selected; if (job == null) return;
            try
            {
                _orchestration.RetrySafe(job.Id);
                // Retry only returns the job to Pending. The message tells the user nothing is
                // sent from here.
                StatusText.Text = "Job #" + job.Id + " повернуто в Pending. Автоматичної відправки цей екран не запускає.";
                Reload();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private async void ReconcileButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("звірки acquiring NeedsReview")) return;
            var job = Selected; if (job == null) return;
            // Set before the await so the buttons are disabled while the provider call is pending.
            // The finally block clears it and reloads, which re-enables them. Because this is
            // async void, every exception must be caught here.
            _busy = true;
            UpdateButtons();
            try
            {
                await _execution.ReconcileNeedsReviewAsync(job.Id);
                StatusText.Text = "Звірку job #" + job.Id + " виконано настільки, наскільки дозволяє налаштований provider.";
            }
            catch (Exception ex) { ShowError(ex); }
            finally { _busy = false; Reload(); }
        }

        private void ReversalButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("підготовки acquiring reversal")) return;
            var original = Selected; if (original == null) return;
            // Only an explicit Yes continues. Closing the box or answering No leaves the job
            // untouched.
            if (MessageBox.Show("Підготувати повний reversal для acquiring job #" + original.Id + " на " + original.Amount.ToString("N2") + " грн?\n\nЦе лише створить durable job. Виклику банку/термінала зараз не буде.",
                "Acquiring reversal", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // Creates a separate reversal job for the full amount. Its new id and status are
                // shown, not the original's.
                var reversal = _orchestration.PrepareFullReversal(original.Id);
                StatusText.Text = "Reversal job #" + reversal.Id + " підготовлено в стані " + reversal.Status + ".";
                Reload();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void CancelJobButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("локального скасування acquiring job")) return;
            var job = Selected; if (job == null) return;
            if (MessageBox.Show("Скасувати acquiring job #" + job.Id + " локально? Це дозволено тільки коли OutPOSt не має невизначеного фінансового результату.",
                "Acquiring", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                // The cancel dialog's wording presents this as allowed only without an uncertain
                // financial outcome. Any refusal from the service surfaces through ShowError.
                _orchestration.CancelSafe(job.Id);
                StatusText.Text = "Acquiring job #" + job.Id + " скасовано локально.";
                Reload();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Turns a thrown permission demand into a shown error and false, so the click handlers can
        /// simply return.
        /// </summary>
        private bool DemandManageSafe(string action)
        {
            try { PermissionService.Demand(_currentUser, "prro.manage", action); return true; }
            catch (Exception ex) { ShowError(ex); return false; }
        }

        private void ShowError(Exception ex)
        {
            // Falls back to a generic text when the exception is null.
            var message = ex?.Message ?? "Невідома помилка.";
            StatusText.Text = message;
            MessageBox.Show(message, "Acquiring Recovery", MessageBoxButton.OK, MessageBoxImage.Stop);
        }

        private void SagaButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Opened modally. The grid reloads after it closes so it reflects the current state.
            new PrroPaymentFiscalSagaWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            Reload();
        }
        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) => Reload();
        private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
        private void JobsGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F5) return;
            e.Handled = true;
            Reload();
        }
        /// <summary>
        /// Escape closes the window and F5 reloads. Both are marked handled.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); return; }
            if (e.Key != Key.F5) return;
            e.Handled = true;
            Reload();
        }
    }
}
