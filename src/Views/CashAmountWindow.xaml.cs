/*
 * Modal dialog that asks for a money amount, with an optional comment, an optional supplier choice
 * and an optional payroll exit. The constructor fills the controls from its arguments after
 * InitializeComponent. On confirm the text is parsed and checked, and callers read Amount,
 * Comment, SelectedSupplierId and PayrollRequested after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using OutPOSt.Infrastructure;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public partial class CashAmountWindow : Window
    {
        private readonly bool _commentRequired;
        private readonly bool _modernInterface;

        public decimal Amount { get; private set; }
        public bool PayrollRequested { get; private set; }
        public string Comment => (CommentBox.Text ?? string.Empty).Trim();
        /// <summary>
        /// Null when no supplier is selected; otherwise the bound SelectedValue converted to a
        /// long.
        /// </summary>
        public long? SelectedSupplierId => SupplierBox.SelectedValue == null ? (long?)null : Convert.ToInt64(SupplierBox.SelectedValue);

        public CashAmountWindow(string title, string amountLabel, string confirmText, string info,
            decimal initialAmount = 0m, bool showComment = true, bool commentRequired = false, string initialComment = null,
            IEnumerable<Supplier> suppliers = null, long? selectedSupplierId = null, bool showPayrollOption = false)
        {
            _commentRequired = commentRequired;

            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();

            Title = title;
            AmountLabel.Text = amountLabel;
            ConfirmButton.Content = confirmText;
            InfoText.Text = info ?? string.Empty;
            PayrollButton.Visibility = showPayrollOption ? Visibility.Visible : Visibility.Collapsed;
            // The amount is written with the current culture but read back leniently in
            // ConfirmButton_OnClick, which accepts either a comma or a dot as the decimal mark.
            AmountBox.Text = initialAmount.ToString("0.00", CultureInfo.CurrentCulture);
            CommentPanel.Visibility = showComment ? Visibility.Visible : Visibility.Collapsed;
            CommentBox.Text = initialComment ?? string.Empty;
            if (commentRequired) CommentLabel.Text = "Коментар / причина *";
            // The supplier panel appears only when a list is passed, and the window then grows to
            // a height of at least 600 to fit it.
            if (suppliers != null) { SupplierPanel.Visibility = Visibility.Visible; Height = Math.Max(Height, 600); var items = suppliers.ToList(); SupplierBox.ItemsSource = items; if (selectedSupplierId.HasValue) SupplierBox.SelectedValue = selectedSupplierId.Value; }

            Loaded += (s, e) =>
            {
                AmountBox.Focus();
                AmountBox.SelectAll();
            };
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            var background = FindResource("BgBrush") as Brush;
            Background = background;
            CashAmountPage.Background = background;
            CashAmountPage.Margin = (Thickness)FindResource("ModernPageMargin");
            InfoText.Style = FindResource("ModernCaptionTextStyle") as Style;
            AmountBox.FontSize = 22;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ConfirmButton.Style = FindResource("ModernButtonStyle") as Style;
        }

        private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Normalises the text before an invariant parse by removing spaces and turning commas
            // into dots, so "1 234,567" becomes 1234.567.
            var raw = (AmountBox.Text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace(',', '.');

            // Zero passes; a negative amount or unparsable text keeps the dialog open with an
            // error.
            if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) || value < 0)
            {
                ErrorText.Text = "Введіть коректну суму.";
                AmountBox.Focus();
                AmountBox.SelectAll();
                return;
            }
            if (_commentRequired && string.IsNullOrWhiteSpace(CommentBox.Text)) { ErrorText.Text = "Вкажіть коментар або причину операції."; CommentBox.Focus(); return; }

            // decimal.Round uses banker's rounding, so 1234.567 becomes 1234.57 and 2.345 becomes
            // 2.34.
            Amount = decimal.Round(value, 2);
            DialogResult = true;
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
        /// <summary>
        /// Closes with DialogResult false, so callers must check PayrollRequested to tell this case
        /// from a cancel.
        /// </summary>
        private void PayrollButton_OnClick(object sender, RoutedEventArgs e) { PayrollRequested = true; DialogResult = false; }
    }
}
