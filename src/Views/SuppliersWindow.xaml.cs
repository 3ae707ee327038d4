/*
 * Lists suppliers and, for the selected one, its purchases and payments, and lets the user add or
 * edit suppliers and record payments to them. Each action opens a modal dialog. When the dialog
 * returns true, Reload fetches the supplier list again, reselects the affected supplier by id and,
 * through ReloadDetails, refills both detail grids. Selection changes in the supplier grid also go
 * through ReloadDetails, so the detail grids follow the current row. The acting user's id is
 * recorded with each payment.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class SuppliersWindow : Window
    {
        private readonly SupplierRepository _repo = new SupplierRepository();
        private readonly User _user;
        private readonly bool _modernInterface;

        public SuppliersWindow(User user)
        {
            _user = user;
            // The permission check runs before InitializeComponent, so it happens before any
            // control is built.
            PermissionService.Demand(_user, "suppliers.manage", "керування постачальниками та розрахунками");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // Data loads on Loaded rather than in the constructor.
            Loaded += (s, e) => Reload();
        }

        /// <summary>
        /// Null when no row is selected or the row isn't a Supplier; the click handlers check for
        /// this.
        /// </summary>
        private Supplier Selected => SuppliersGrid.SelectedItem as Supplier;

        private void ApplyInterfaceMode()
        {
            // Only the modern interface restyles controls; otherwise the XAML styles stay as they
            // are.
            if (!_modernInterface)
                return;

            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            SuppliersPage.Background = background;
            SuppliersPage.Margin = (Thickness)FindResource("ModernPageMargin");

            SuppliersTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            SuppliersTitleText.FontSize = 26;
            SuppliersSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;

            SupplierDetailsTabs.Style = FindResource("ModernTabControlStyle") as Style;
            SupplierPurchasesTab.Style = FindResource("ModernTabItemStyle") as Style;
            SupplierPaymentsTab.Style = FindResource("ModernTabItemStyle") as Style;

            ApplyModernGrid(SuppliersGrid);
            ApplyModernGrid(PurchasesGrid);
            ApplyModernGrid(PaymentsGrid);

            NewButton.Style = FindResource("ModernButtonStyle") as Style;
            EditButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            PayButton.Style = FindResource("ModernButtonStyle") as Style;
        }

        private void ApplyModernGrid(DataGrid grid)
        {
            grid.Style = FindResource("ModernDataGridStyle") as Style;
            grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
        }

        /// <summary>
        /// Restores the selection after refilling the list: the row whose Id equals id if found,
        /// otherwise the first row. With an empty list nothing is selected and ReloadDetails clears
        /// both detail grids. For example, Reload(7) after saving supplier 7 selects it again,
        /// while Reload() falls back to the first row.
        /// </summary>
        private void Reload(long? id = null)
        {
            var data = _repo.GetAll(false);
            SuppliersGrid.ItemsSource = data;
            if (id.HasValue)
                foreach (Supplier s in data)
                    if (s.Id == id.Value)
                    {
                        SuppliersGrid.SelectedItem = s;
                        break;
                    }

            if (SuppliersGrid.SelectedItem == null && data.Count > 0)
                SuppliersGrid.SelectedIndex = 0;

            // Called explicitly because the selection may end up unchanged, for example null on an
            // empty list, and then no SelectionChanged refresh can be relied on.
            ReloadDetails();
        }

        private void ReloadDetails()
        {
            var s = Selected;
            if (s == null)
            {
                PurchasesGrid.ItemsSource = null;
                PaymentsGrid.ItemsSource = null;
                return;
            }

            PurchasesGrid.ItemsSource = _repo.GetPurchases(s.Id);
            PaymentsGrid.ItemsSource = _repo.GetPayments(s.Id);
        }

        private void SuppliersGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ReloadDetails();
        }

        private void SuppliersGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditButton_OnClick(sender, e);
        }

        private void NewButton_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new SupplierEditWindow(_user) { Owner = this };
            if (dialog.ShowDialog() == true)
                Reload(dialog.Supplier.Id);
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (Selected == null)
                return;

            // The supplier is loaded again by id instead of passing the grid row object to the
            // dialog.
            var s = _repo.GetById(Selected.Id);
            var dialog = new SupplierEditWindow(_user, s) { Owner = this };
            if (dialog.ShowDialog() == true)
                Reload(dialog.Supplier.Id);
        }

        private void PayButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (Selected == null)
            {
                MessageBox.Show("Оберіть постачальника.");
                return;
            }

            var s = _repo.GetById(Selected.Id);
            // The dialog only collects the amount, method and comment. The payment is written
            // here, and only if the dialog returned true.
            var dialog = new SupplierPaymentWindow(s) { Owner = this };
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // On success the list is reloaded with this supplier kept selected, so the new
                // payment shows. Any exception from the write is shown as an error and the window
                // stays open.
                _repo.AddPayment(s.Id, dialog.Amount, dialog.PaymentMethod, dialog.Comment, _user.Id);
                Reload(s.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
