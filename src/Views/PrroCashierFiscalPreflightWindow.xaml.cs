/*
 * Shows a preflight result for either a sale or a sale return as a summary plus a grid of issues.
 * It lets the user fix them through other windows: excise marks, product editing, catalog
 * readiness and routing. The constructor used decides which of the sale or the return is set, and
 * OpenMarks follows that choice. The dialog's outcome is only DialogResult: true from Retry or F5,
 * false from Cancel or Escape. Acting on the result is left to the caller.
 */
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OutPOSt.Views
{
    /// <summary>
    /// Cashier-safe local Checkbox preflight. The window never calls Checkbox and never records SaleReturnRefund.Attempt.
    /// </summary>
    public partial class PrroCashierFiscalPreflightWindow : Window
    {
        private readonly PrroCashierFiscalPreflightResult _result;
        /// <summary>
        /// Exactly one of these two is non-null, fixed by the constructor used.
        /// </summary>
        private readonly Sale? _sale;
        private readonly SaleReturn? _saleReturn;
        private readonly User _user;
        /// <summary>
        /// Used only to load the product for ProductButton_OnClick.
        /// </summary>
        private readonly ProductRepository _products = new();
        private bool _modernInterface;

        public PrroCashierFiscalPreflightWindow(
            PrroCashierFiscalPreflightResult result,
            Sale sale,
            User user)
        {
            _result = result ?? throw new ArgumentNullException(nameof(result));
            _sale = sale ?? throw new ArgumentNullException(nameof(sale));
            _user = user ?? throw new ArgumentNullException(nameof(user));
            Initialize();
        }

        public PrroCashierFiscalPreflightWindow(
            PrroCashierFiscalPreflightResult result,
            SaleReturn saleReturn,
            User user)
        {
            _result = result ?? throw new ArgumentNullException(nameof(result));
            _saleReturn = saleReturn ?? throw new ArgumentNullException(nameof(saleReturn));
            _user = user ?? throw new ArgumentNullException(nameof(user));
            Initialize();
        }

        /// <summary>
        /// Shared by both constructors and runs after the fields are set, because
        /// ApplyInterfaceMode and the bindings below need the built controls and _result.
        /// </summary>
        private void Initialize()
        {
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            CatalogButton.IsEnabled = PermissionService.Has(_user, "prro.view");
            RoutingButton.IsEnabled = PermissionService.Has(_user, "prro.view");
            SummaryText.Text = _result.Summary;
            IssuesGrid.ItemsSource = _result.Issues;
            // Selecting the first issue raises SelectionChanged, which sets the Marks and Product
            // buttons. With no issues those buttons keep their XAML state.
            if (_result.Issues.Count > 0) IssuesGrid.SelectedIndex = 0;
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            var page = FindResource("BgBrush") as Brush;
            Background = page;
            CashierPreflightPage.Background = page;
            CashierPreflightPage.Margin = (Thickness)FindResource("ModernPageMargin");
            CashierPreflightTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            CashierPreflightSafetyCard.Style = FindResource("ModernSurfaceStyle") as Style;
            IssuesGrid.Style = FindResource("ModernDataGridStyle") as Style;
            IssuesGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            IssuesGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            IssuesGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            MarksButton.Style = FindResource("ModernButtonStyle") as Style;
            ProductButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CatalogButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RoutingButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RetryButton.Style = FindResource("ModernButtonStyle") as Style;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        }

        private PrroCashierFiscalPreflightIssue? Selected => IssuesGrid.SelectedItem as PrroCashierFiscalPreflightIssue;

        private void IssuesGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = Selected;
            // Marks capture depends only on the issue flag. Product editing also needs a product
            // id and products.edit.
            MarksButton.IsEnabled = selected != null && selected.CanCaptureMarks;
            ProductButton.IsEnabled = selected != null &&
                selected.CanEditProduct && selected.ProductId.HasValue &&
                PermissionService.Has(_user, "products.edit");
        }

        private void MarksButton_OnClick(object sender, RoutedEventArgs e) => OpenMarks();

        /// <summary>
        /// Conditions are rechecked because F6 also lands here.
        /// </summary>
        private void OpenMarks()
        {
            var selected = Selected;
            if (selected == null ||
                !selected.ProductId.HasValue || !selected.CanCaptureMarks)
                return;
            if (_sale != null)
            {
                // Takes the first sale line with the issue's product. The required mark count is
                // derived from that line's quantity by the preflight policy.
                var saleItem = _sale.Items.FirstOrDefault(x => x.ProductId == selected.ProductId.Value);
                if (saleItem == null) return;
                new PrroExciseMarksWindow(
                    saleItem,
                    PrroCashierFiscalPreflightPolicy.RequiredMarkCount(saleItem.Quantity)) { Owner = this }
                    .ShowDialog();
                return;
            }
            if (_saleReturn == null) return;
            // Return lines with zero or negative quantity are skipped, so marks are asked only for
            // items actually being returned.
            var returnItem = _saleReturn.Items.FirstOrDefault(
                x => x.ProductId == selected.ProductId.Value && x.Quantity > 0m);
            if (returnItem == null) return;
            new PrroExciseMarksWindow(
                returnItem,
                PrroCashierFiscalPreflightPolicy.RequiredMarkCount(returnItem.Quantity)) { Owner = this }
                .ShowDialog();
        }

        private void ProductButton_OnClick(object sender, RoutedEventArgs e)
        {
            var selected = Selected;
            // Rechecks selection and products.edit before loading the product.
            if (selected == null || !selected.ProductId.HasValue ||
                !PermissionService.Has(_user, "products.edit"))
                return;
            var product = _products.GetById(selected.ProductId.Value);
            // A product that no longer exists opens nothing.
            if (product == null) return;
            new ProductEditWindow(_user, product) { Owner = this }.ShowDialog();
        }

        private void CatalogButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Rechecked even though the button was disabled without prro.view at initialization.
            if (!PermissionService.Has(_user, "prro.view")) return;
            new PrroCatalogFiscalReadinessWindow(_result.StoreId, _user) { Owner = this }.ShowDialog();
        }

        private void RoutingButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_user, "prro.view")) return;
            new NativePrroRoutingWindow(_user) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Setting DialogResult closes the modal dialog and returns true to the caller.
        /// </summary>
        private void RetryButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = true;
        private void CancelButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape cancels and F5 retries. F6 opens marks only when the Marks button is enabled,
            // which applies the same issue rules as a click.
            if (e.Key == Key.Escape) { e.Handled = true; DialogResult = false; return; }
            if (e.Key == Key.F5) { e.Handled = true; DialogResult = true; return; }
            if (e.Key != Key.F6 || !MarksButton.IsEnabled) return;
            e.Handled = true;
            OpenMarks();
        }
    }
}
