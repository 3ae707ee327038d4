/*
 * Lists one product's stock movements in a grid and shows their count beneath it. The movements
 * are loaded once in the constructor from StockRepository. The modern styling, read once at
 * construction, restyles the page, title, grid and close button.
 */
using System.Windows;
using OutPOSt.Data;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    public partial class StockMovementsWindow : Window
    {
        private readonly bool _modernInterface;

        public StockMovementsWindow(
            long? productId,
            string productName)
        {
            InitializeComponent();

            _modernInterface =
                AppearanceSettingsService.IsModernInterfaceActive;

            ApplyInterfaceMode();

            // The query runs synchronously while the window is being built, so the window can be
            // shown only after it returns. The list is not reloaded afterwards.
            var repo = new StockRepository();

            UiLocalizationBehavior.SetDataText(
                TitleText,
                LocalizationService.T("Рух товару — ") + productName);

            var movements =
                repo.GetMovements(productId, 1L, 1000);

            MovementsGrid.ItemsSource = movements;

            // Counts the rows returned; for example, 42 rows give "Операцій: 42".
            CountText.Text =
                "Операцій: " + movements.Count;
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
                return;

            var background =
                FindResource("BgBrush")
                as System.Windows.Media.Brush;

            // The same brush goes to both the window and the page element, so the area around the
            // page margin matches the page.
            Background = background;
            StockMovementsPage.Background = background;

            StockMovementsPage.Margin =
                (Thickness)FindResource("ModernPageMargin");

            TitleText.Style =
                FindResource("ModernPageTitleTextStyle") as Style;

            TitleText.FontSize = 26;

            MovementsGrid.Style =
                FindResource("ModernDataGridStyle") as Style;

            MovementsGrid.CellStyle =
                FindResource("ModernDataGridCellStyle") as Style;

            MovementsGrid.ColumnHeaderStyle =
                FindResource("ModernDataGridColumnHeaderStyle") as Style;

            MovementsGrid.RowStyle =
                FindResource("ModernDataGridRowStyle") as Style;

            CloseButton.Style =
                FindResource("ModernSecondaryButtonStyle") as Style;
        }

        private void CloseButton_OnClick(
            object sender,
            RoutedEventArgs e)
        {
            Close();
        }
    }
}
