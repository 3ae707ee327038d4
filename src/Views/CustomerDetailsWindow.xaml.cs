/*
 * Shows one customer's card: a header, four summary amounts, the debt history grid and buttons for
 * editing, sales and debt operations. The constructor stores the user and customer id, restyles
 * the window when the modern interface is on, and enables three buttons by permission. The data
 * itself loads on Loaded. Reload fetches the customer and history through the repository, rewrites
 * every figure and stores the result in _customer, which each handler checks before acting. The
 * edit, payment and write-off dialogs trigger Reload only when they return true, while the
 * credit-sale window triggers it whenever it closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class CustomerDetailsWindow
    {
        private readonly OutPOSt.Data.CustomerRepository _repository = new OutPOSt.Data.CustomerRepository();
        private readonly User _currentUser;
        private readonly long _customerId;
        /// <summary>
        /// Null until Reload succeeds; if the repository throws, it keeps its previous value, so on
        /// a first load it stays null and every handler returns early.
        /// </summary>
        private OutPOSt.Models.Customer _customer;
        private readonly bool _modernInterface;

        public CustomerDetailsWindow(User currentUser, long customerId)
        {
            _currentUser = currentUser;
            _customerId = customerId;
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // These permissions are checked once, here; CreditSaleButton also depends on customer
            // data, so Reload sets it instead.
            EditCustomerButton.IsEnabled = PermissionService.Has(_currentUser, "customers.edit");
            PayDebtButton.IsEnabled = PermissionService.Has(_currentUser, "debt.payment");
            WriteOffDebtButton.IsEnabled = PermissionService.Has(_currentUser, "debt.adjust");
            // Loading waits for Loaded, so data is read after the window is shown; later dialogs
            // call Reload again.
            Loaded += delegate { Reload(); };
        }

        private void ApplyInterfaceMode()
        {
            // In classic mode the XAML look is kept unchanged.
            if (!_modernInterface) return;

            // FindResource throws when a key is missing; the "as" casts give null when a resource
            // has a different type, while the Thickness below is cast directly.
            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            CustomerDetailsPage.Background = background;
            CustomerDetailsPage.Margin = (Thickness)FindResource("ModernPageMargin");
            NameText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            CustomerHeaderCard.Padding = new Thickness(16);

            ApplyModernSummaryCard(CustomerDebtCard);
            ApplyModernSummaryCard(CustomerOverdueCard);
            ApplyModernSummaryCard(CustomerPurchasesCard);
            ApplyModernSummaryCard(CustomerLimitCard);
            DebtText.Foreground = FindResource("AccentBrush") as System.Windows.Media.Brush;
            OverdueText.Foreground = FindResource("ErrorBrush") as System.Windows.Media.Brush;

            DebtHistoryCard.Padding = new Thickness(0);
            DebtGrid.Style = FindResource("ModernDataGridStyle") as Style;
            DebtGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            DebtGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            DebtGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            DebtGrid.BorderThickness = new Thickness(0);

            EditCustomerButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            OpenSaleButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CreditSaleButton.Style = FindResource("ModernButtonStyle") as Style;
            PayDebtButton.Style = FindResource("ModernButtonStyle") as Style;
            WriteOffDebtButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;

            EditCustomerButton.Content = ModernUi.IconContent("\uE70F", LocalizationService.T("Редагувати клієнта"));
            OpenSaleButton.Content = ModernUi.IconContent("\uE8A7", LocalizationService.T("Відкрити продаж"));
            CreditSaleButton.Content = ModernUi.IconContent("\uE8C7", LocalizationService.T("Новий продаж у борг"));
            PayDebtButton.Content = ModernUi.IconContent("\uE8C7", LocalizationService.T("Прийняти оплату"));
            WriteOffDebtButton.Content = ModernUi.IconContent("\uE74D", LocalizationService.T("Списати борг"));
            CloseButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Закрити"));
        }

        /// <summary>
        /// A null card is skipped; MinWidth 0 lets the summary cards shrink in the modern layout.
        /// </summary>
        private void ApplyModernSummaryCard(Border card)
        {
            if (card == null) return;
            card.Style = FindResource("ModernSummaryCardStyle") as Style;
            card.MinWidth = 0;
            card.Padding = new Thickness(13, 10, 13, 10);
        }

        private void Reload()
        {
            try
            {
                _customer = _repository.GetById(_customerId);
                // With no such customer, the window shows a message and closes, and it returns
                // before any field is touched.
                if (_customer == null) { MessageBox.Show("Клієнта не знайдено."); Close(); return; }
                UiLocalizationBehavior.SetDataText(NameText, _customer.Name);
                // Blank phone or email values are dropped before joining: phone "123" with empty
                // email gives "123", and with both set it gives "123  •  a@b".
                UiLocalizationBehavior.SetDataText(ContactText, string.Join("  •  ", new[] { _customer.Phone, _customer.Email }.Where(x => !string.IsNullOrWhiteSpace(x))));
                UiLocalizationBehavior.SetDataText(CommentText, _customer.Comment ?? string.Empty);
                // N2 formats with the current culture and two decimals, e.g. 1234.5 becomes
                // "1,234.50" under an English culture, followed by the localized currency suffix.
                DebtText.Text = _customer.CurrentDebt.ToString("N2") + LocalizationService.T(" грн");
                OverdueText.Text = _customer.OverdueDebt.ToString("N2") + LocalizationService.T(" грн");
                PurchasesText.Text = _customer.TotalPurchases.ToString("N2") + LocalizationService.T(" грн");
                LimitText.Text = _customer.CreditLimitDisplay;
                DebtGrid.ItemsSource = _repository.GetDebtHistory(_customerId);
                // A credit sale needs an active customer, the card's credit flag and the
                // sales.debt permission, and it is re-evaluated on every reload.
                CreditSaleButton.IsEnabled = _customer.IsActive && _customer.CreditAllowed && PermissionService.Has(_currentUser, "sales.debt");
                StatusText.Text = _customer.CreditAllowed ? "Продаж у борг дозволено." : "Продаж у борг заборонено в картці клієнта.";
            }
            catch (Exception ex)
            {
                // Fields set before the failure keep their new values, so the display can be
                // partly refreshed.
                StatusText.Text = "Помилка: " + ex.Message;
            }
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_customer == null) return;
            var window = new CustomerEditWindow(_currentUser, _customer) { Owner = this };
            // Only a true dialog result, which the edit window sets after a successful save,
            // triggers a reload.
            if (window.ShowDialog() == true) Reload();
        }

        private void DebtGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelectedSale();
        }

        private void OpenSaleButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelectedSale();
        }

        private void OpenSelectedSale()
        {
            // Both the grid double-click and the button end here; no selection, or a row without
            // SaleId, shows the same message.
            var transaction = DebtGrid.SelectedItem as CustomerDebtTransaction;
            if (transaction == null || !transaction.SaleId.HasValue)
            {
                MessageBox.Show("Для вибраної операції немає пов'язаного продажу.");
                return;
            }

            var sale = new SaleRepository().GetById(transaction.SaleId.Value);
            // If the sale is not found, nothing is shown.
            if (sale == null) return;
            var window = new SaleDetailsWindow(sale, _currentUser) { Owner = this };
            window.ShowDialog();
        }

        private void CreditSaleButton_OnClick(object sender, RoutedEventArgs e)
        {
            // This repeats part of the enabling rule from Reload, because the button state is only
            // refreshed on reload.
            if (_customer == null || !_customer.CreditAllowed) return;
            var content = new SalesView(_currentUser, _customer, true);
            var host = new Window
            {
                Title = "Продаж у борг — " + _customer.Name,
                Width = 1180,
                Height = 760,
                MinWidth = 980,
                MinHeight = 620,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Content = content
            };
            // Posting a sale closes the host; Reload below runs after the modal host closes,
            // whether or not a sale was posted.
            content.SalePosted += delegate { host.Close(); };
            host.ShowDialog();
            Reload();
        }

        private void PayDebtButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Payment and write-off both require a positive current debt and differ only in the
            // last constructor argument, false here and true for write-off.
            if (_customer == null || _customer.CurrentDebt <= 0m) { MessageBox.Show("У клієнта немає боргу."); return; }
            var window = new DebtAdjustmentWindow(_customer, _currentUser, false) { Owner = this };
            if (window.ShowDialog() == true) Reload();
        }

        private void WriteOffButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_customer == null || _customer.CurrentDebt <= 0m) { MessageBox.Show("У клієнта немає боргу."); return; }
            var window = new DebtAdjustmentWindow(_customer, _currentUser, true) { Owner = this };
            if (window.ShowDialog() == true) Reload();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
