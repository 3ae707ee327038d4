/*
 * Modal dialog that creates a purchase document, or a purchase session when a supplier id is
 * passed in. The constructor checks the permission, fills the supplier and warehouse lists and, in
 * session mode, locks the supplier box to that supplier. On Create, the chosen or typed supplier
 * is resolved: an existing active supplier is reused, a hidden one is refused, and an unknown name
 * becomes a new supplier if the user holds suppliers.manage. The result is left in
 * CreatedPurchase, and in CreatedSessionId for sessions, before DialogResult closes the window;
 * failures stay on screen in ErrorText.
 */
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OutPOSt.Views
{
    public partial class PurchaseEditWindow : Window
    {
        private readonly PurchaseRepository _repository = new PurchaseRepository();
        private readonly SupplierRepository _supplierRepository = new SupplierRepository();
        private readonly User _currentUser;
        private readonly bool _modernInterface;
        private readonly long? _sessionSupplierId;

        public Purchase CreatedPurchase { get; private set; }
        public long? CreatedSessionId { get; private set; }

        public PurchaseEditWindow(User currentUser, long? sessionSupplierId = null)
        {
            _currentUser = currentUser;
            _sessionSupplierId = sessionSupplierId;
            // The permission check runs before InitializeComponent, so no control is built for a
            // user who lacks purchases.edit.
            PermissionService.Demand(_currentUser, "purchases.edit", "створення закупівлі");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // Typing a new supplier name is only possible for users who may manage suppliers;
            // everyone else can only pick from the list.
            SupplierBox.IsEditable = PermissionService.Has(_currentUser, "suppliers.manage");
            DocumentDatePicker.SelectedDate = DateTime.Today;
            // The list uses GetAll(true), while the name lookup on create uses GetAll(false) and
            // checks IsActive itself.
            SupplierBox.ItemsSource = _supplierRepository.GetAll(true);
            if (sessionSupplierId.HasValue)
            {
                var supplier = _supplierRepository.GetById(sessionSupplierId.Value);
                // A missing or hidden session supplier throws from the constructor, so the caller
                // gets an exception instead of a window.
                if (supplier == null || !supplier.IsActive)
                {
                    throw new InvalidOperationException("Постачальника приховано або не знайдено.");
                }
                foreach (Supplier candidate in SupplierBox.Items)
                {
                    if (candidate.Id == supplier.Id)
                    {
                        SupplierBox.SelectedItem = candidate;
                        break;
                    }
                }
                SupplierBox.IsEditable = false;
                SupplierBox.IsEnabled = false;
                Title = PurchaseEditTitleText.Text = "Нова сесія закупівлі";
                PurchaseEditSubtitleText.Text = "Оберіть склад, дату та номер накладної для сесії цього постачальника.";
                CreateButton.Content = "Створити сесію";
            }
            // The first warehouse is preselected. With no warehouses nothing is selected, and
            // Create stops with the warehouse error.
            var warehouses = _repository.GetWarehouses();
            WarehouseBox.ItemsSource = warehouses;
            if (warehouses.Count > 0)
            {
                WarehouseBox.SelectedIndex = 0;
            }
            // Focus is set on Loaded because the box cannot take keyboard focus before the window
            // is shown.
            Loaded += (s, e) => SupplierBox.Focus();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            var backgroundBrush = FindResource("BgBrush") as Brush;
            Background = PurchaseEditPage.Background = backgroundBrush;
            PurchaseEditPage.Margin = (Thickness)FindResource("ModernPageMargin");
            PurchaseEditTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            PurchaseEditTitleText.FontSize = 26;
            PurchaseEditSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            PurchaseEditFormCard.Style = FindResource("ModernSurfaceStyle") as Style;
            PurchaseEditFormCard.Padding = new Thickness(14);
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CreateButton.Style = FindResource("ModernButtonStyle") as Style;

            // The layout is refreshed now, again on Loaded and on every resize. Before loading it
            // falls back to Width, because ActualWidth is still zero.
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || PurchaseEditPage == null)
            {
                return;
            }

            // Example: a width of 500 is narrow, giving margin 14, label column 110 and padding
            // 10. A width of 700 gives the resource margin, 140 and 14. An unset Width is NaN,
            // which fails the > 0 test and counts as wide.
            var actualWidth = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            var isNarrow = actualWidth > 0 && actualWidth < 560;
            PurchaseEditPage.Margin = isNarrow
                ? new Thickness(14)
                : (Thickness)FindResource("ModernPageMargin");
            PurchaseEditLabelColumn.Width = new GridLength(isNarrow ? 110 : 140);
            PurchaseEditFormCard.Padding = isNarrow
                ? new Thickness(10)
                : new Thickness(14);
        }

        private void CreateButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            var warehouse = WarehouseBox.SelectedItem as Warehouse;
            if (warehouse == null)
            {
                ErrorText.Text = "Оберіть склад.";
                WarehouseBox.Focus();
                return;
            }

            var supplier = SupplierBox.SelectedItem as Supplier;
            var typedSupplier = (SupplierBox.Text ?? string.Empty).Trim();
            // The lookup runs only when nothing is selected and text was typed. Empty text with no
            // selection leaves supplier null, so the purchase gets a null SupplierId and an empty
            // name.
            if (supplier == null && typedSupplier.Length > 0)
            {
                foreach (var existing in _supplierRepository.GetAll(false))
                {
                    // The first supplier whose name matches in the current culture, ignoring case,
                    // wins, hidden ones included.
                    if (string.Equals(existing.Name, typedSupplier, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (!existing.IsActive)
                        {
                            ErrorText.Text = "Цього постачальника приховано. Відновіть його у довіднику «Постачальники», перш ніж створювати нову закупівлю.";
                            SupplierBox.Focus();
                            return;
                        }
                        supplier = existing;
                        break;
                    }
                }
                if (supplier == null)
                {
                    if (!PermissionService.Has(_currentUser, "suppliers.manage"))
                    {
                        ErrorText.Text = "Оберіть існуючого постачальника. Створення нового постачальника не дозволено для цього користувача.";
                        SupplierBox.Focus();
                        return;
                    }

                    supplier = new Supplier { Name = typedSupplier };
                    // This save happens outside the try below, so the new supplier is kept even if
                    // creating the purchase then fails.
                    _supplierRepository.Save(supplier, _currentUser.Id);
                }
            }
            var purchase = new Purchase
            {
                SupplierId = supplier?.Id,
                SupplierName = supplier?.Name ?? typedSupplier,
                WarehouseId = warehouse.Id,
                WarehouseName = warehouse.Name,
                DocumentNumber = DocumentNumberBox.Text,
                DocumentDate = DocumentDatePicker.SelectedDate ?? DateTime.Today,
                Comment = CommentBox.Text
            };

            try
            {
                if (_sessionSupplierId.HasValue)
                {
                    // In session mode the constructor's supplier id overrides whatever the box
                    // resolved to.
                    purchase.SupplierId = _sessionSupplierId;
                    CreatedSessionId = _repository.CreateSessionForSupplier(purchase, _currentUser.Id);
                    // The purchase is reloaded through the session's PurchaseId, so
                    // CreatedPurchase is the stored record and not the local object.
                    purchase = _repository.GetById(_repository.GetSessionById(CreatedSessionId.Value).PurchaseId);
                }
                else
                {
                    _repository.CreatePurchase(purchase, _currentUser.Id);
                }
                CreatedPurchase = purchase;
                // Setting DialogResult closes the dialog. On an exception it is not set, and the
                // window stays open with the message.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ErrorText.Text = "Не вдалося створити документ: " + ex.Message;
            }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
