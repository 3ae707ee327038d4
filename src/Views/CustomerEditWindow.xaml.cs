/*
 * Creates a new customer or edits an existing one in a modal dialog. The constructor rejects a
 * null user and calls the customers.edit permission demand before building the UI. It fills the
 * fields only when the customer has a nonzero Id. Save parses the discount and the optional credit
 * limit, then copies every field onto the same Customer object the caller passed, or onto a new
 * one. It then saves through the repository and sets DialogResult to true, which the details
 * window uses to reload. In modern mode the layout switches between narrow and wide arrangements
 * whenever the size changes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class CustomerEditWindow
    {
        /// <summary>
        /// Returns the object passed in, or the one created in the constructor, carrying whatever
        /// Save copied onto it.
        /// </summary>
        public Customer Customer
        {
            get { return _customer; }
        }

        private readonly OutPOSt.Data.CustomerRepository _repository = new OutPOSt.Data.CustomerRepository();
        private readonly User _currentUser;
        private readonly Customer _customer;
        private readonly bool _modernInterface;

        public CustomerEditWindow(User currentUser, Customer customer = null)
        {
            _currentUser = currentUser ?? throw new ArgumentNullException("currentUser");
            PermissionService.Demand(_currentUser, "customers.edit", "створення або редагування клієнта");
            // A null argument means a new record; an Id of 0 is treated as new in the title and
            // when filling fields.
            _customer = customer ?? new Customer();
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            Title = _customer.Id == 0 ? "Новий клієнт" : "Редагування клієнта";
            CustomerEditTitleText.Text = Title;
            if (_customer.Id != 0)
            {
                UiLocalizationBehavior.SetDataText(NameBox, _customer.Name);
                UiLocalizationBehavior.SetDataText(PhoneBox, _customer.Phone);
                UiLocalizationBehavior.SetDataText(EmailBox, _customer.Email);
                // Values are formatted with the current culture, e.g. 12.5 shows as "12.5" or
                // "12,5"; TryParseDecimal accepts either separator back.
                DiscountBox.Text = _customer.DiscountPercent.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                // A null limit shows as an empty box, which Save turns back into null.
                CreditLimitBox.Text = _customer.CreditLimit.HasValue ? _customer.CreditLimit.Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
                CreditAllowedBox.IsChecked = _customer.CreditAllowed;
                ActiveBox.IsChecked = _customer.IsActive;
                UiLocalizationBehavior.SetDataText(CommentBox, _customer.Comment);
            }

            Loaded += delegate
            {
                NameBox.Focus();
                NameBox.SelectAll();
            };
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;

            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            CustomerEditPage.Background = background;
            CustomerEditPage.Margin = (Thickness)FindResource("ModernPageMargin");
            CustomerEditTitleText.Visibility = Visibility.Visible;
            CustomerEditTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            CustomerEditTitleText.FontSize = 26;

            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SaveButton.Style = FindResource("ModernButtonStyle") as Style;
            foreach (var box in new[] { NameBox, PhoneBox, EmailBox, DiscountBox, CreditLimitBox, CommentBox })
            {
                box.Style = FindResource("ModernTextBoxStyle") as Style;
            }

            CancelButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Скасувати"));
            SaveButton.Content = ModernUi.IconContent("\uE74E", LocalizationService.T("Зберегти"));
            // Layout is recomputed on every resize and on load, and once now so the initial Width
            // applies before the window is shown.
            SizeChanged += delegate { UpdateModernLayout(); };
            Loaded += delegate { UpdateModernLayout(); };
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || CustomerEditPage == null) return;
            // ActualWidth is 0 before load, so the declared Width is used; a NaN Width fails
            // "width > 0" and gives the wide layout.
            var width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;

            // At width 480 this is narrow: the margin becomes 14 and both panels move to row 1,
            // column 0, spanning 3 columns; at 700 they sit in row 0, column 2.
            var narrow = width > 0 && width < 520;
            CustomerEditPage.Margin = narrow ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
            Grid.SetRow(CustomerEmailPanel, narrow ? 1 : 0);
            Grid.SetColumn(CustomerEmailPanel, narrow ? 0 : 2);
            Grid.SetColumnSpan(CustomerEmailPanel, narrow ? 3 : 1);
            Grid.SetRow(CustomerCreditLimitPanel, narrow ? 1 : 0);
            Grid.SetColumn(CustomerCreditLimitPanel, narrow ? 0 : 2);
            Grid.SetColumnSpan(CustomerCreditLimitPanel, narrow ? 3 : 1);
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            decimal discount;
            if (!TryParseDecimal(DiscountBox.Text, out discount))
            {
                ErrorText.Text = "Вкажіть коректну знижку.";
                DiscountBox.Focus();
                DiscountBox.SelectAll();
                return;
            }
            // A blank credit limit box is stored as null; only non-blank text is parsed.
            decimal? creditLimit = null;
            decimal creditValue;
            if (!string.IsNullOrWhiteSpace(CreditLimitBox.Text))
            {
                if (!TryParseDecimal(CreditLimitBox.Text, out creditValue))
                {
                    ErrorText.Text = "Вкажіть коректний ліміт боргу або залиште поле порожнім.";
                    CreditLimitBox.Focus();
                    CreditLimitBox.SelectAll();
                    return;
                }
                creditLimit = creditValue;
            }

            // Fields are copied onto the shared object before saving; if Save throws, the object
            // keeps the new values and the dialog stays open showing the message.
            _customer.Name = NameBox.Text;
            _customer.Phone = PhoneBox.Text;
            _customer.Email = EmailBox.Text;
            _customer.Comment = CommentBox.Text;
            _customer.DiscountPercent = discount;
            _customer.CreditAllowed = CreditAllowedBox.IsChecked == true;
            _customer.CreditLimit = creditLimit;
            _customer.IsActive = ActiveBox.IsChecked == true;
            try
            {
                _repository.Save(_customer, _currentUser.Id);
                // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
            }
        }

        private static bool TryParseDecimal(string text, out decimal value)
        {
            // Regular spaces are removed and commas become dots before an invariant parse, so "1
            // 234,50" becomes "1234.50", which parses as 1234.50; NumberStyles.Number also accepts
            // a leading minus sign.
            text = (text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace(',', '.');
            return decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // A false result closes the dialog, and the caller does not reload.
            DialogResult = false;
        }
    }
}
