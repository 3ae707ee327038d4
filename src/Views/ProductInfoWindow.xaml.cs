/*
 * Shows one product's details in a WPF window. The constructor stores the user and product id,
 * applies an optional modern styling layer, and enables editing only with a permission. Loading
 * waits for the Loaded event. Reload fetches the product, fills the formatted text fields and
 * binds four grids to barcodes, price history, purchase history and stock movements. Editing
 * refetches the product, opens a modal editor owned by this window, and reloads only after a save.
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
    public partial class ProductInfoWindow : Window
    {
        private readonly User _currentUser;
        private readonly long _productId;
        private readonly bool _modernInterface;
        private readonly ProductRepository _productRepository = new ProductRepository();
        private readonly StockRepository _stockRepository = new StockRepository();
        private Product _product;

        public ProductInfoWindow(User currentUser, long productId)
        {
            _currentUser = currentUser;
            _productId = productId;
            InitializeComponent();
            // The flag is read once, so changing the appearance later does not restyle an open
            // window; ApplyInterfaceMode needs the named elements that InitializeComponent
            // creates.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            EditButton.IsEnabled = PermissionService.Has(_currentUser, "products.edit");
            // Deferring to Loaded lets a missing product close a window that is already shown.
            Loaded += delegate { Reload(); };
        }

        private void ApplyInterfaceMode()
        {
            // In classic mode nothing is restyled and no layout handlers are attached.
            if (!_modernInterface) return;
            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            ProductInfoPage.Background = background;
            ProductInfoPage.Margin = (Thickness)FindResource("ModernPageMargin");
            TitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            TitleText.FontSize = 26;
            SubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            ProductInfoHintCard.Style = FindResource("ModernSurfaceStyle") as Style;
            ProductInfoHintCard.Padding = new Thickness(12);
            ProductInfoTabs.Style = FindResource("ModernTabControlStyle") as Style;
            foreach (var item in new[] { ProductOverviewTab, ProductBarcodesTab, ProductPricesTab, ProductPurchasesTab, ProductMovementsTab })
                item.Style = FindResource("ModernTabItemStyle") as Style;
            foreach (var grid in new[] { BarcodesGrid, PriceHistoryGrid, PurchaseHistoryGrid, MovementsGrid }) ApplyModernGrid(grid);
            EditButton.Style = FindResource("ModernButtonStyle") as Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            EditButton.Content = ModernUi.IconContent("\uE70F", LocalizationService.T("Редагувати товар"));
            CloseButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Закрити"));
            // ActualWidth stays zero until the window is laid out, so layout is recomputed on load
            // and on each resize; the direct call below can rely only on the declared Width.
            SizeChanged += delegate { UpdateModernLayout(); };
            Loaded += delegate { UpdateModernLayout(); };
            UpdateModernLayout();
        }

        private void ApplyModernGrid(DataGrid grid)
        {
            grid.Style = FindResource("ModernDataGridStyle") as Style;
            grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || ProductInfoPage == null) return;
            // If neither width is known (zero or NaN), narrow stays false and the wide layout
            // applies.
            var width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            // A width of 850 is narrow: the edit button moves to row 1, spans both columns and is
            // left-aligned with 10 units of top spacing. At 900 or more it sits right-aligned in
            // row 0, column 1.
            var narrow = width > 0 && width < 900;
            ProductInfoPage.Margin = narrow ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
            Grid.SetRow(EditButton, narrow ? 1 : 0);
            Grid.SetColumn(EditButton, narrow ? 0 : 1);
            Grid.SetColumnSpan(EditButton, narrow ? 2 : 1);
            EditButton.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            EditButton.Margin = narrow ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        }

        private void Reload()
        {
            try
            {
                _product = _productRepository.GetById(_productId);
                if (_product == null)
                {
                    MessageBox.Show("Товар не знайдено.", "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Information);
                    Close();
                    return;
                }

                UiLocalizationBehavior.SetDataText(TitleText, _product.Name);
                // The subtitle is the code label plus InternalCode; the SKU part is appended only
                // when Sku is not blank.
                UiLocalizationBehavior.SetDataText(SubtitleText, LocalizationService.T("Код ") + _product.InternalCode + (string.IsNullOrWhiteSpace(_product.Sku) ? string.Empty : LocalizationService.T(" · Артикул ") + _product.Sku));
                UiLocalizationBehavior.SetDataText(CodeText, _product.InternalCode ?? "—");
                UiLocalizationBehavior.SetDataText(SkuText, string.IsNullOrWhiteSpace(_product.Sku) ? "—" : _product.Sku);
                UiLocalizationBehavior.SetDataText(NameText, _product.Name);
                UiLocalizationBehavior.SetDataText(CategoryText, string.IsNullOrWhiteSpace(_product.CategoryName) ? "—" : _product.CategoryName);
                UnitText.Text = _product.UnitName;
                // Decimal places differ by field: up to three for quantities, up to four for
                // purchase price, exactly two for retail price and up to two for minimum price.
                // All use the current culture, so 12.5 may print as "12,5".
                StockText.Text = _product.StockQuantity.ToString("0.###", CultureInfo.CurrentCulture) + " " + _product.UnitName;
                ActiveText.Text = _product.IsActive ? "Так" : "Ні";
                PurchasePriceText.Text = _product.PurchasePrice.ToString("0.####", CultureInfo.CurrentCulture) + LocalizationService.T(" грн");
                RetailPriceText.Text = _product.RetailPrice.ToString("0.00", CultureInfo.CurrentCulture) + LocalizationService.T(" грн");
                MinimumPriceText.Text = _product.MinimumPrice.ToString("0.##", CultureInfo.CurrentCulture) + LocalizationService.T(" грн");
                MinimumStockText.Text = _product.MinimumStock.ToString("0.###", CultureInfo.CurrentCulture) + " " + _product.UnitName;
                BarcodesGrid.ItemsSource = _product.Barcodes;
                PriceHistoryGrid.ItemsSource = _productRepository.GetPriceHistory(_productId);
                PurchaseHistoryGrid.ItemsSource = _productRepository.GetPurchaseHistory(_productId);
                MovementsGrid.ItemsSource = _stockRepository.GetMovements(_productId, 1L, 2000);
            }
            catch (Exception ex)
            {
                // A failure partway through keeps the fields already filled and leaves the window
                // open.
                MessageBox.Show("Не вдалося завантажити інформацію про товар.\n\n" + ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The product is read again instead of reusing _product; if it no longer exists, the
            // click does nothing.
            var product = _productRepository.GetById(_productId);
            if (product == null) return;
            bool? saved = new ProductEditWindow(_currentUser, product) { Owner = this }.ShowDialog();
            // ShowDialog returns a nullable bool, and only an explicit true reloads, so cancelling
            // keeps the displayed data.
            if (saved == true) Reload();
        }
    }
}
