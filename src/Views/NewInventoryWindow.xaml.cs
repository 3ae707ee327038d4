/*
 * Dialog for starting an inventory count: the user picks a warehouse and may enter a comment.
 * Create stores the warehouse id and closes with a true result, so the caller reads WarehouseId
 * and Comment afterwards. When the modern interface setting is active, resource styles are
 * applied, and the margins and padding are adjusted whenever the window is resized.
 */
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using System;
using System.Windows;
using System.Windows.Media;

namespace OutPOSt.Views;

public partial class NewInventoryWindow : Window
{
    /// <summary>
    /// Read once at construction, so a later change to the setting does not restyle an open dialog.
    /// </summary>
    private readonly bool _modernInterface;
    private readonly InventoryRepository _repository = new();
    public long WarehouseId { get; private set; }
    /// <summary>
    /// Trimmed text of the comment box; it is null only if Text is null.
    /// </summary>
    public string? Comment => CommentBox.Text?.Trim();

    public NewInventoryWindow()
    {
        InitializeComponent();
        _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
        ApplyInterfaceMode();

        // Warehouses are loaded when the window is shown, and the first one is preselected when
        // the list is not empty.
        Loaded += (_, _) =>
        {
            var warehouses = _repository.GetWarehouses();
            WarehouseBox.ItemsSource = warehouses;
            if (warehouses.Count > 0)
            {
                WarehouseBox.SelectedIndex = 0;
            }

            WarehouseBox.Focus();
        };
    }

    private void ApplyInterfaceMode()
    {
        // In classic mode the XAML styling is left unchanged and no resize handler is attached.
        if (!_modernInterface) return;

        Background = FindResource("BgBrush") as Brush;
        NewInventoryPage.Margin = (Thickness)FindResource("ModernPageMargin");
        NewInventoryPage.Background = FindResource("BgBrush") as Brush;
        NewInventoryTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
        NewInventoryTitleText.FontSize = 26;
        NewInventorySubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
        WarehouseCard.Style = FindResource("ModernSurfaceStyle") as Style;
        InventoryCommentCard.Style = FindResource("ModernSurfaceStyle") as Style;
        WarehouseCard.Padding = new Thickness(12);
        InventoryCommentCard.Padding = new Thickness(12);
        CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        CreateButton.Style = FindResource("ModernButtonStyle") as Style;
        CommentBox.Style = FindResource("ModernTextBoxStyle") as Style;
        CancelButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Скасувати"));
        CreateButton.Content = ModernUi.IconContent("\uE710", LocalizationService.T("Створити"));

        SizeChanged += (_, _) => UpdateModernLayout();
        Loaded += (_, _) => UpdateModernLayout();
        // Called immediately as well as on Loaded and on each resize, so the first layout does not
        // wait for an event.
        UpdateModernLayout();
    }

    private void UpdateModernLayout()
    {
        if (!_modernInterface || NewInventoryPage is null) return;

        // Before loading, ActualWidth is 0, so the declared Width is used. If Width is NaN, both
        // comparisons below fail and the layout is not compact.
        var width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
        // Below 480 the layout is compact. For example, a width of 420 gives margin 14 and padding
        // 10, while 600 gives the resource margin and padding 12.
        var compact = width > 0 && width < 480;
        NewInventoryPage.Margin = compact ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
        var cardPadding = compact ? new Thickness(10) : new Thickness(12);
        WarehouseCard.Padding = cardPadding;
        InventoryCommentCard.Padding = cardPadding;
    }

    private void CreateButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Without a selected warehouse, a message is shown and the dialog stays open.
        if (WarehouseBox.SelectedItem is not Warehouse warehouse)
        {
            MessageBox.Show(this, "Оберіть склад.", "OutPOSt",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        WarehouseId = warehouse.Id;
        DialogResult = true;
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
}
