/*
 * Asks for the amount and method of a payment to a supplier. The amount box starts at the
 * supplier's debt, or at zero when there is none. Confirming parses the amount; on success the
 * caller reads Amount, PaymentMethod and Comment once DialogResult is true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public partial class SupplierPaymentWindow : Window
    {
        private readonly Supplier _supplier;
        private readonly bool _modernInterface;

        public decimal Amount { get; private set; }
        public string PaymentMethod { get; private set; }
        public string Comment { get { return CommentBox.Text; } }

        public SupplierPaymentWindow(Supplier supplier)
        {
            _supplier = supplier;
            InitializeComponent();
            _modernInterface=AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            UiLocalizationBehavior.SetDataText(TitleText,LocalizationService.T("Оплата · ")+supplier.Name);
            // A debt of zero or below pre-fills 0.00.
            AmountBox.Text=(supplier.Debt>0 ? supplier.Debt : 0m).ToString("0.00", CultureInfo.CurrentCulture);
            Loaded += delegate { AmountBox.Focus(); AmountBox.SelectAll(); };
        }

        void ApplyInterfaceMode()
        {
            // In the classic interface the XAML styling is left untouched.
            if(!_modernInterface) return;
            Brush pageBackground=FindResource("BgBrush") as Brush;
            Background=pageBackground;
            SupplierPaymentPage.Background=pageBackground;
            SupplierPaymentPage.Margin=(Thickness)FindResource("ModernPageMargin");
            TitleText.Style=FindResource("ModernPageTitleTextStyle") as Style;
            TitleText.FontSize=26;
            CancelButton.Style=FindResource("ModernSecondaryButtonStyle") as Style;
            ConfirmButton.Style=FindResource("ModernButtonStyle") as Style;
        }

        private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
        {
            decimal amount;
            // A comma is turned into a dot and the text is parsed with the invariant culture, so
            // "12,5" and "12.5" both give 12.5. Unparsable, zero or negative amounts show an error
            // and keep the dialog open.
            if(!decimal.TryParse((AmountBox.Text??string.Empty).Replace(',','.'),NumberStyles.Number,CultureInfo.InvariantCulture,out amount) || amount<=0)
            {
                ErrorText.Text="Введіть коректну суму."; return;
            }
            // decimal.Round uses banker's rounding by default: 10.125 becomes 10.12, while 10.135
            // becomes 10.14.
            Amount=decimal.Round(amount,2);
            // The selected item's Tag gives the method; with no selection or a non-string Tag it
            // falls back to "Other".
            PaymentMethod=(MethodBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Other";
            DialogResult=true;
        }
    }
}
