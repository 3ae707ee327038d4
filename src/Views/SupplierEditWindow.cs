/*
 * Edits a new or existing supplier in a modal dialog. The constructor checks the suppliers.manage
 * permission, copies the supplier's fields into the controls and applies the optional modern
 * styling. Save copies the controls back into the same object, sends it to the repository with the
 * user's id and closes with DialogResult true. The public Supplier property lets the caller read
 * the object afterwards.
 */
using System;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using System.Windows;

namespace OutPOSt.Views
{
    public partial class SupplierEditWindow : Window
    {
        private readonly SupplierRepository _repo = new SupplierRepository();
        private readonly User _user;
        private readonly bool _modernInterface;
        public Supplier Supplier { get; private set; }

        public SupplierEditWindow(User user, Supplier supplier = null)
        {
            _user = user;
            // Demanded before any controls are built or data copied in.
            PermissionService.Demand(_user, "suppliers.manage", "керування постачальниками");
            // Without an argument a new Supplier is created. Otherwise the caller's instance is
            // edited in place: Save writes into it before the repository call, so a failed save
            // still leaves the edited values in it.
            Supplier = supplier ?? new Supplier();
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            UiLocalizationBehavior.SetDataText(NameBox, Supplier.Name);
            UiLocalizationBehavior.SetDataText(PhoneBox, Supplier.Phone);
            UiLocalizationBehavior.SetDataText(EmailBox, Supplier.Email);
            AddressBox.Text = Supplier.Address;
            UiLocalizationBehavior.SetDataText(TaxIdBox, Supplier.TaxId);
            UiLocalizationBehavior.SetDataText(CommentBox, Supplier.Comment);
            // Normalized on load and again on save, so the combo selection and the stored code use
            // the same form.
            CurrencyCombo.SelectedValue = PurchaseCurrency.Normalize(Supplier.CurrencyCode);
            ActiveCheckBox.IsChecked = Supplier.IsActive;
            Loaded += (s, e) => { NameBox.Focus(); NameBox.SelectAll(); };
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;

            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            SupplierEditPage.Background = background;
            SupplierEditPage.Margin = (Thickness)FindResource("ModernPageMargin");
            SupplierEditTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            SupplierEditTitleText.FontSize = 26;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SaveButton.Style = FindResource("ModernButtonStyle") as Style;
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || SupplierEditPage == null) return;

            // Before loading, ActualWidth is ignored and Width is used. Below 520 the margin
            // becomes 14 and the label column 115 instead of 135.
            var width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            var narrow = width > 0 && width < 520;
            SupplierEditPage.Margin = narrow
                ? new Thickness(14)
                : (Thickness)FindResource("ModernPageMargin");
            SupplierEditLabelColumn.Width = new GridLength(narrow ? 115 : 135);
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Supplier.Name = NameBox.Text;
                Supplier.Phone = PhoneBox.Text;
                Supplier.Email = EmailBox.Text;
                Supplier.Address = AddressBox.Text;
                Supplier.TaxId = TaxIdBox.Text;
                Supplier.Comment = CommentBox.Text;
                Supplier.CurrencyCode = PurchaseCurrency.Normalize(CurrencyCombo.SelectedValue as string);
                Supplier.IsActive = ActiveCheckBox.IsChecked == true;
                _repo.Save(Supplier, _user.Id);
                // Set only after Save returns, which closes the dialog. On an exception the
                // message goes to ErrorText and the window stays open for correction.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
            }
        }
    }
}
