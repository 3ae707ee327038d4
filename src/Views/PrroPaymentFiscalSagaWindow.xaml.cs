/*
 * Window that lists the payment/fiscal sagas of one store and lets a permitted user act on them.
 * From a posted sale or return document it can create a saga; for a selected saga it can prepare a
 * fiscal payload locally, advance it, or prepare compensation reversals. Each action calls
 * PrroPaymentFiscalSagaService or the post-commit preparation service and then Reload. Reload
 * refetches the rows, restores a selection, rebuilds the summary and calls UpdateButtons.
 * UpdateButtons alone decides which actions are enabled, from the selected row's Status and the
 * prro.manage permission. The handlers call PermissionService.Demand again before acting. Failures
 * appear in StatusText and in a message box.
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
    public partial class PrroPaymentFiscalSagaWindow : Window
    {
        /// <summary>
        /// Both services are created per window and serve all reads and writes made from it.
        /// </summary>
        private readonly PrroPaymentFiscalSagaService _service = new PrroPaymentFiscalSagaService();
        private readonly PrroFiscalPostCommitPreparationService _payloadPreparation = new PrroFiscalPostCommitPreparationService();
        private readonly User _currentUser;
        private readonly long _storeId;
        /// <summary>
        /// Saga to select after every reload, as long as it is still among the fetched rows.
        /// </summary>
        private readonly long? _focusSagaId;
        private readonly bool _modernInterface;

        public PrroPaymentFiscalSagaWindow(User currentUser,
                                           long storeId,
                                           long? focusSagaId = null)
        {
            _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
            // The view permission is checked before any field is set or any control is built.
            PermissionService.Demand(_currentUser, "prro.view", "перегляд Payment/Fiscal Saga");
            _storeId = storeId;
            _focusSagaId = focusSagaId;
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // The first fetch waits for Loaded. F5 and the Refresh button call the same Reload.
            Loaded += delegate { Reload(); };
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            Brush windowBackground = FindResource("BgBrush") as Brush;
            Background = windowBackground;
            PaymentSagaPage.Background = windowBackground;
            PaymentSagaPage.Margin = (Thickness)FindResource("ModernPageMargin");
            PaymentSagaTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            PaymentSagaSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            PaymentSagaSummaryCard.Style = FindResource("ModernSurfaceStyle") as Style;
            PaymentSagaPrepareCard.Style = FindResource("ModernSurfaceStyle") as Style;
            SagaGrid.Style = FindResource("ModernDataGridStyle") as Style;
            SagaGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            SagaGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            SagaGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
            PrepareSaleButton.Style = FindResource("ModernButtonStyle") as Style;
            PrepareReturnButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            InspectorButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            PayloadButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            AdvanceButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CompensateButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        }

        /// <summary>
        /// Null when nothing is selected or when the selected item is not a saga record.
        /// </summary>
        private PrroPaymentFiscalSagaRecord Selected
        {
            get { return SagaGrid.SelectedItem as PrroPaymentFiscalSagaRecord; }
        }

        private void Reload()
        {
            try
            {
                // At most 300 rows are requested, so the summary counts cover only the fetched
                // rows.
                var rows = _service.GetSagas(_storeId, 300);
                SagaGrid.ItemsSource = rows;
                // The requested saga takes priority over any current selection. If it is absent,
                // the first row is selected only when nothing else is selected.
                var focus = _focusSagaId.HasValue
                    ? rows.FirstOrDefault(x => x.Id == _focusSagaId.Value)
                    : null;
                if (focus != null)
                {
                    SagaGrid.SelectedItem = focus;
                    SagaGrid.ScrollIntoView(focus);
                }
                else if (SagaGrid.SelectedItem == null && rows.Count > 0)
                {
                    SagaGrid.SelectedIndex = 0;
                }

                // Active means any status other than Completed, Compensated or Cancelled. For
                // example, rows with statuses NeedsReview, NeedsReview and Completed give "Saga:
                // 3", active 2 and NeedsReview 2.
                SummaryText.Text = "Saga: " + rows.Count +
                    " · активні: " + rows.Count(x => x.Status != "Completed" && x.Status != "Compensated" && x.Status != "Cancelled") +
                    " · NeedsReview: " + rows.Count(x => x.Status == "NeedsReview");
                UpdateButtons();
            }
            catch (Exception ex)
            {
                // A failed read only reports in the status line; the grid, selection and buttons
                // keep their previous state.
                StatusText.Text = "Не вдалося прочитати saga: " + ex.Message;
            }
        }

        private void UpdateButtons()
        {
            var selected = Selected;
            // Inspection needs only a selection. Payload preparation needs manage plus a status
            // other than Completed, Compensated or Cancelled. Advance excludes only Completed and
            // Compensated, so it stays enabled for Cancelled sagas.
            bool manage = PermissionService.Has(_currentUser, "prro.manage");
            InspectorButton.IsEnabled = selected != null;
            PayloadButton.IsEnabled = manage && selected != null &&
                selected.Status != "Completed" && selected.Status != "Compensated" && selected.Status != "Cancelled";
            AdvanceButton.IsEnabled = manage && selected != null &&
                selected.Status != "Completed" && selected.Status != "Compensated";
            if (manage && selected != null)
            {
                try
                {
                    // Compensation availability comes from the policy applied to a fresh snapshot.
                    // Because this runs on every selection change, each change reads the service.
                    // Any failure while loading the snapshot disables the button instead of
                    // showing an error.
                    CompensateButton.IsEnabled = PrroPaymentFiscalSagaPolicy.CanPrepareSaleCompensation(
                        _service.GetSnapshot(selected.Id));
                }
                catch
                {
                    CompensateButton.IsEnabled = false;
                }
            }
            else
            {
                CompensateButton.IsEnabled = false;
            }
        }

        private void PrepareSaleButton_OnClick(object sender, RoutedEventArgs e)
        {
            PrepareSource(true);
        }

        private void PrepareReturnButton_OnClick(object sender, RoutedEventArgs e)
        {
            PrepareSource(false);
        }

        private void PrepareSource(bool sale)
        {
            // The manage permission is demanded before the input is parsed.
            PermissionService.Demand(_currentUser, "prro.manage", sale ? "підготовку sale saga" : "підготовку return saga");
            long sourceId;
            // Only a positive whole number passes. For example, " 42 " is accepted after Trim,
            // while "0", "-5" or "abc" show the hint and reselect the text for retyping.
            if (!long.TryParse((SourceIdBox.Text ?? string.Empty).Trim(), out sourceId) || sourceId <= 0)
            {
                StatusText.Text = "Вкажіть коректний ID вже проведеного документа.";
                SourceIdBox.Focus();
                SourceIdBox.SelectAll();
                return;
            }
            try
            {
                var snapshot = sale
                    ? _service.PrepareSale(_storeId, sourceId)
                    : _service.PrepareReturn(_storeId, sourceId);
                // The status line reports the new saga's source and status. The following Reload
                // lists it but keeps the constructor's focus id, so the new row is not selected
                // automatically.
                StatusText.Text = snapshot.Saga.SourceDisplay + " → " + snapshot.Saga.StatusDisplay +
                    ". Зовнішніх викликів не виконувалось.";
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void InspectorButton_OnClick(object sender, RoutedEventArgs e)
        {
            var saga = Selected;
            if (saga == null) return;
            try
            {
                // Opens modally, owned by this window. No reload follows, so changes made in the
                // inspector show only after F5 or Refresh.
                new PrroFiscalDocumentInspectorWindow(_currentUser, saga.Id) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void PayloadButton_OnClick(object sender, RoutedEventArgs e)
        {
            var saga = Selected;
            if (saga == null) return;
            PermissionService.Demand(_currentUser, "prro.manage", "локальну підготовку fiscal payload");
            try
            {
                // The result message is shown followed by a fixed note about the external calls
                // that were not made.
                var result = _payloadPreparation.PrepareSaga(saga.Id);
                StatusText.Text = result.Message + " XML/КЕП/DPS не викликались.";
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void AdvanceButton_OnClick(object sender, RoutedEventArgs e)
        {
            var saga = Selected;
            if (saga == null) return;
            PermissionService.Demand(_currentUser, "prro.manage", "перерахунок payment/fiscal saga");
            try
            {
                // The status line reports the saga's new status from the snapshot returned by
                // Advance.
                var snapshot = _service.Advance(saga.Id);
                StatusText.Text = "Saga #" + saga.Id + " → " + snapshot.Saga.StatusDisplay;
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void CompensateButton_OnClick(object sender, RoutedEventArgs e)
        {
            var saga = Selected;
            if (saga == null) return;
            PermissionService.Demand(_currentUser, "prro.manage", "підготовку компенсаційного reversal");
            // The warning is asked only after the permission check. Any answer other than Yes
            // returns without calling the service.
            var confirm = MessageBox.Show(
                "Підготувати reversal усіх підтверджених карткових оплат цієї saga?\n\n" +
                "Дія НЕ викликає банк зараз, але створить durable compensation jobs. " +
                "Виконуйте лише після підтвердження, що фіскального ефекту немає.",
                "Payment / Fiscal Saga", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            try
            {
                // Only prepares compensation jobs; the confirmation text states that the bank is
                // not called at this point.
                _service.PrepareSaleCompensation(saga.Id);
                StatusText.Text = "Компенсаційні reversal jobs підготовлено.";
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void SagaGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Keeps button enablement in step with the selected row, including the snapshot read
            // for compensation.
            UpdateButtons();
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            Reload();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                Reload();
                return;
            }
            // F6 opens the inspector only when a row is selected; otherwise the key is left
            // unhandled for the focused control.
            if (e.Key == Key.F6 && Selected != null)
            {
                e.Handled = true;
                InspectorButton_OnClick(InspectorButton, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        private void ShowError(Exception ex)
        {
            // A null exception or message falls back to a generic text. The text goes both to the
            // status line and to a modal error box.
            var text = (ex != null ? ex.Message : null) ?? "Невідома помилка.";
            StatusText.Text = text;
            MessageBox.Show(text, "Payment / Fiscal Saga", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
