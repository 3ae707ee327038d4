/*
 * Shows a preview grid of pending bulk product edits, counts how many rows change catalog data,
 * stock or nothing, and lets the user confirm. The constructor calls InitializeComponent before
 * ApplyInterfaceMode because the restyling uses named XAML controls. Confirmation is returned
 * through DialogResult, which WPF only allows on a window opened with ShowDialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using OutPOSt.Models;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views;

public partial class ProductBulkPreviewWindow : Window
{
    private readonly bool _modernInterface;

    public ProductBulkPreviewWindow(IReadOnlyList<ProductBulkPreviewRow> rows)
    {
        InitializeComponent();
        _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
        ApplyInterfaceMode();
        // A null rows argument gives an empty grid, all counts zero and a disabled Apply button.
        var list = (rows ?? new List<ProductBulkPreviewRow>()).ToList();
        PreviewGrid.ItemsSource = list;
        var catalogChanges = list.Count(x => x.CatalogChanged);
        var stockChanges = list.Count(x => x.StockChanged);
        // A row with both flags counts once here. For example, 5 rows with 2 catalog and 2 stock
        // changes, 1 overlapping, gives 3 changed and 2 unchanged.
        var unchangedCount = list.Count - list.Count(x => x.CatalogChanged || x.StockChanged);
        SummaryText.Text = "Вибрано: " + list.Count + " · картки товарів: " + catalogChanges + " · складські залишки: " + stockChanges + (unchangedCount > 0 ? " · без фактичних змін: " + unchangedCount : string.Empty);
        // Enabled when at least one row has any change.
        ApplyButton.IsEnabled = catalogChanges + stockChanges > 0;
    }

    private void ApplyInterfaceMode()
    {
        // Classic mode keeps the styles set in XAML; modern mode needs every resource key below,
        // since FindResource throws on a missing key.
        if (!_modernInterface) return;
        var bg = FindResource("BgBrush") as System.Windows.Media.Brush;
        Background = bg;
        ProductBulkPreviewPage.Background = bg;
        ProductBulkPreviewPage.Margin = (Thickness)FindResource("ModernPageMargin");
        ProductBulkPreviewTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
        ProductBulkPreviewTitleText.FontSize = 26;
        SummaryText.Style = FindResource("ModernCaptionTextStyle") as Style;
        PreviewGrid.Style = FindResource("ModernDataGridStyle") as Style;
        PreviewGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
        PreviewGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
        PreviewGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
        BackButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        ApplyButton.Style = FindResource("ModernButtonStyle") as Style;
    }

    private void ApplyButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window and returns true to the ShowDialog caller.
        DialogResult = true;
    }
}
