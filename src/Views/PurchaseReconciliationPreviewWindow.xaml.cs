/*
 * Confirmation dialog shown before a purchase session with stock corrections is posted. It lists
 * the correction rows, colouring each as warning or info. If any row is high-risk, it changes the
 * summary text, disables plain Enter (Ctrl+Enter or a click is needed) and, on approval, builds a
 * PurchaseReconciliationApproval holding only the high-risk rows. The caller reads DialogResult
 * and Approval, which stays null when the dialog is cancelled or no row is high-risk.
 */
using OutPOSt.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OutPOSt.Views
{
    public partial class PurchaseReconciliationPreviewWindow : Window
    {
        private readonly long _sessionId;
        private readonly long _userId;
        private readonly List<PurchaseReconciliationPreviewRow> _rows;
        private readonly bool _hasHighRisk;
        private readonly bool _modernInterface;

        public PurchaseReconciliationApproval Approval { get; private set; }

        public PurchaseReconciliationPreviewWindow(
            long sessionId,
            string sessionNumber,
            long userId,
            IEnumerable<PurchaseReconciliationPreviewRow> rows)
        {
            _sessionId = sessionId;
            _userId = userId;
            // A null row sequence becomes an empty list, which leaves _hasHighRisk false and the
            // grid empty.
            _rows = (rows ?? Enumerable.Empty<PurchaseReconciliationPreviewRow>()).ToList();
            _hasHighRisk = _rows.Any(x => x.IsHighRisk);
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            ItemsGrid.ItemsSource = _rows;
            TitleText.Text = "Перевірте складські корекції · " + (sessionNumber ?? string.Empty);
            if (_hasHighRisk)
            {
                // SetResourceReference looks the brush up by key as a dynamic resource, so the
                // colours follow later theme resource changes.
                SummaryBorder.SetResourceReference(Border.BackgroundProperty, "WarningBrush");
                SummaryText.SetResourceReference(TextBlock.ForegroundProperty, "WarningTextBrush");
                SummaryText.Text = "Виявлено дуже велику корекцію. Уважно звірте обліковий і фактичний залишки, поточний склад та результат після закупівлі.";
                KeyboardHintText.Text = "Звичайний Enter заблокований. Для підтвердження натисніть кнопку мишею або Ctrl+Enter; Esc скасовує проведення.";
                ApprovalButton.Content = "Підтвердити ризикові корекції";
                // With IsDefault off, Enter no longer clicks the button, and the key handler below
                // decides what Enter does.
                ApprovalButton.IsDefault = false;
            }
            else
            {
                SummaryText.Text = "У сесії є складські корекції. Перевірте їх перед проведенням.";
                KeyboardHintText.Text = "Enter — продовжити, Esc — скасувати.";
                ApprovalButton.IsDefault = true;
            }
            // Initial focus goes to Cancel, not to the approval button.
            Loaded += (s, e) => CancelButton.Focus();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }
            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = ReconciliationPreviewPage.Background = background;
            ReconciliationPreviewPage.Margin = (Thickness)FindResource("ModernPageMargin");
            TitleText.Style = FindResource("ModernSectionTitleTextStyle") as Style;
            SummaryBorder.CornerRadius = (CornerRadius)FindResource("ModernPanelCornerRadius");
            ItemsGrid.Style = FindResource("ModernDataGridStyle") as Style;
            ItemsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            ItemsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            ItemsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ApprovalButton.Style = FindResource("ModernButtonStyle") as Style;
        }

        private void ItemsGrid_OnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            var row = e.Row.Item as PurchaseReconciliationPreviewRow;
            if (row == null)
            {
                return;
            }
            // Rows are coloured one by one as they load. High-risk rows show their RiskReason as a
            // tooltip, and all others share one generic tooltip.
            e.Row.SetResourceReference(Control.BackgroundProperty, row.IsHighRisk ? "WarningBrush" : "InfoBrush");
            e.Row.SetResourceReference(Control.ForegroundProperty, row.IsHighRisk ? "WarningTextBrush" : "InfoTextBrush");
            e.Row.ToolTip = row.IsHighRisk ? row.RiskReason : "Ненульова складська корекція";
        }

        /// <summary>
        /// PreviewKeyDown runs before the grid or buttons see the key. Esc always cancels. Plain
        /// Enter is swallowed when any row is high-risk. Ctrl+Enter, or Enter with no high-risk
        /// rows, approves.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { e.Handled = true; Complete(false); return; }
            if (e.Key != Key.Return) return;
            if (_hasHighRisk && (Keyboard.Modifiers & ModifierKeys.Control) == 0) { e.Handled = true; return; }
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 || !_hasHighRisk)
            {
                e.Handled = true;
                Approve();
            }
        }

        private void ApprovalButton_OnClick(object sender, RoutedEventArgs e)
        {
            Approve();
        }

        private void Approve()
        {
            // Only high-risk rows are copied into the approval record, field by field. With no
            // high-risk rows Approval stays null, and the dialog still returns true.
            if (_hasHighRisk)
            {
                Approval = PurchaseReconciliationApproval.Create(_sessionId, _userId,
                    _rows.Where(x => x.IsHighRisk).Select(x => new PurchaseReconciliationApprovalRow
                    {
                        ProductKey = x.ProductKey,
                        BookStockQuantity = x.BookStockQuantity,
                        ActualStockQuantity = x.ActualStockQuantity,
                        Difference = x.Difference
                    }));
            }
            Complete(true);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            Complete(false);
        }

        private void Complete(bool result)
        {
            // Setting DialogResult throws InvalidOperationException when the window was not opened
            // with ShowDialog. In that case the window is just closed, without a result.
            try { DialogResult = result; }
            catch (InvalidOperationException) { Close(); }
        }
    }
}
