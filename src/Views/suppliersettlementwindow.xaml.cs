/*
 * Records settlement of a supplier debt for a session total, either in full or as a partial
 * payment. The total is rounded to cents once in the constructor and drives the pre-filled amount,
 * the remaining-debt line and the limits checked on confirm. The status combo switches between a
 * locked full amount and an editable one, and every amount edit recomputes the remaining debt. A
 * confirmed dialog exposes the result in Settlement.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    // Класичний діалог повного погашення/часткової оплати боргу постачальника.
    public partial class SupplierSettlementWindow : Window
    {
        private readonly decimal _total;
        private readonly long _supplierId;
        private readonly bool _modernInterface;
        public SupplierSettlement Settlement { get; private set; }

        public SupplierSettlementWindow(long supplierId, string supplierName, decimal total)
        {
            // Rounding here means the displayed total, the comparisons and a full settlement all
            // use the same two-decimal value.
            _supplierId=supplierId; _total=decimal.Round(total,2);
            InitializeComponent();
            _modernInterface=AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            UiLocalizationBehavior.SetDataText(InfoText,LocalizationService.T("Постачальник: ")+supplierName+LocalizationService.T(" · Сума сесії: ")+_total.ToString("N2")+LocalizationService.T(" грн"));
            AmountBox.Text=_total.ToString("0.00", CultureInfo.CurrentCulture);
            UpdateMode();
            Loaded += delegate { StatusBox.Focus(); };
        }

        void ApplyInterfaceMode()
        {
            if(!_modernInterface) return;
            Brush pageBackground=FindResource("BgBrush") as Brush;
            Background=pageBackground;
            SupplierSettlementPage.Background=pageBackground;
            SupplierSettlementPage.Margin=(Thickness)FindResource("ModernPageMargin");
            SupplierSettlementTitleText.Style=FindResource("ModernPageTitleTextStyle") as Style;
            SupplierSettlementTitleText.FontSize=26;
            InfoText.Style=FindResource("ModernCaptionTextStyle") as Style;
            DebtText.Foreground=FindResource("AccentBrush") as Brush;
            CancelButton.Style=FindResource("ModernSecondaryButtonStyle") as Style;
            ConfirmButton.Style=FindResource("ModernButtonStyle") as Style;
        }

        private void StatusBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The guard skips calls made before AmountBox exists; the constructor calls UpdateMode
            // itself after InitializeComponent.
            if(AmountBox==null) return;
            UpdateMode();
        }

        private void UpdateMode()
        {
            // Without a selected item or a string Tag, the mode is treated as Full.
            string mode=(StatusBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "Full";
            // Full mode resets the box to the total and locks it, so a typed partial amount is
            // discarded when switching back.
            if(mode=="Full") { AmountBox.Text=_total.ToString("0.00", CultureInfo.CurrentCulture); AmountBox.IsEnabled=false; ConfirmButton?.Focus(); }
            else { AmountBox.IsEnabled=true; AmountBox.Focus(); AmountBox.SelectAll(); }
            UpdateDebt();
        }

        /// <summary>
        /// Returns -1 as a marker for text that does not parse. Spaces are removed and a comma
        /// becomes a dot, so "1 250,5" gives 1250.50.
        /// </summary>
        private decimal ParseAmount()
        {
            decimal amount;
            if (!decimal.TryParse((AmountBox.Text??"").Trim().Replace(" ","").Replace(',','.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount)) return -1m;
            return decimal.Round(amount,2);
        }

        private void AmountBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { UpdateDebt(); }

        private void UpdateDebt()
        {
            if(AmountBox==null || DebtText==null) return;
            // Unparsable text counts as zero paid, so the whole total is shown as remaining debt.
            decimal amount=ParseAmount(); if(amount<0) amount=0;
            // For a total of 250.00 and an amount of 100.50 this shows 149.50; an overpayment
            // shows 0.00 rather than a negative debt.
            DebtText.Text="Залишиться борг: "+Math.Max(0,_total-amount).ToString("N2")+LocalizationService.T(" грн");
        }

        private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text=string.Empty;
            string mode=(StatusBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "Full";
            // Full mode ignores the box text and uses the rounded total directly.
            decimal amount=mode=="Full" ? _total : ParseAmount();
            // For a total of 100.00, a partial amount must lie between 0.01 and 99.99; entering
            // 100.00 is refused here.
            if(mode=="Partial") {
                // Часткова оплата — строго більше нуля і менше повного боргу.
                if(amount<=0 || amount>=_total-0.004m) { ErrorText.Text="Для часткової оплати введіть суму більшу за 0 і меншу за "+_total.ToString("N2")+LocalizationService.T(" грн."); AmountBox.Focus(); AmountBox.SelectAll(); return; }
            }
            // This check applies in every mode: the -1 parse marker and zero fail it, and amounts
            // above the total by more than 0.004 are refused.
            if(amount<=0 || amount>_total+0.004m) { ErrorText.Text="Вкажіть коректну суму оплати."; return; }
            // Settlement is set only after every check passes, just before DialogResult becomes
            // true.
            Settlement=new SupplierSettlement{ SupplierId=_supplierId, Amount=amount, PaymentMethod="Cash", Comment=CommentBox.Text, CashRegisterId=1 };
            DialogResult=true;
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handling the preview event lets Escape cancel from any focused control, because WPF
            // raises it before the control itself sees the key.
            if(e.Key==Key.Escape) { DialogResult=false; e.Handled=true; }
        }
    }
}
