/*
 * Shows a read-only details window for one purchase session. The constructor fills the title, a
 * localized info line, the cost and retail totals and the item grid from the session, and adds a
 * foreign-price column when the session currency differs from the base currency. The interface
 * mode is read once from the appearance settings before any data is shown. In modern mode,
 * resource styles are applied, and a layout pass driven by window width moves the summary card on
 * load and on every resize.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public partial class PurchaseSessionDetailsWindow : Window
    {
        /// <summary>
        /// Captured once at construction, so changing the appearance setting later does not restyle
        /// a window that is already open.
        /// </summary>
        private readonly bool _modernInterface;

        public PurchaseSessionDetailsWindow(PurchaseSession session)
        {
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            // Runs after InitializeComponent because it assigns styles to named XAML elements that
            // exist only after that call.
            ApplyInterfaceMode();

            Title = "Сесія " + session.Number;
            TitleText.Text = "Сесія " + session.Number + " · " + session.PurchaseNumber;
            // A blank supplier shows a dash. The rate suffix appears only for a foreign currency,
            // e.g. " · 1 EUR = 43.25 PLN", where "0.######" drops trailing zeros. A non-blank
            // comment goes on its own line.
            UiLocalizationBehavior.SetDataText(InfoText,
                LocalizationService.T("Дата: ") + session.SessionDate.ToString("dd.MM.yyyy") +
                LocalizationService.T("   •   Створено: ") + session.CreatedAtDisplay +
                LocalizationService.T("   •   Постачальник: ") + (string.IsNullOrWhiteSpace(session.SupplierName) ? "—" : session.SupplierName) +
                LocalizationService.T("   •   Склад: ") + session.WarehouseName +
                LocalizationService.T("   •   Валюта: ") + session.CurrencyCode +
                (session.CurrencyCode == session.BaseCurrencyCode ? string.Empty : " · 1 " + session.CurrencyCode + " = " + session.ExchangeRate.ToString("0.######") + " " + session.BaseCurrencyCode) +
                (string.IsNullOrWhiteSpace(session.Comment) ? string.Empty : LocalizationService.T("\nКоментар: ") + session.Comment));
            // Both totals use N2 with a fixed suffix, whatever the session currency is.
            TotalCostText.Text = session.TotalCost.ToString("N2") + LocalizationService.T(" грн");
            TotalRetailText.Text = session.TotalRetail.ToString("N2") + LocalizationService.T(" грн");
            PurchaseSessionItemsGrid.ItemsSource = session.Items;
            if (session.CurrencyCode != session.BaseCurrencyCode)
            {
                // Appended after the XAML-defined columns; each row binds its ForeignUnitCost with
                // up to six decimals.
                PurchaseSessionItemsGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = "Ціна, " + session.CurrencyCode,
                    Binding = new System.Windows.Data.Binding("ForeignUnitCost") { StringFormat = "0.######" },
                    Width = 130,
                    IsReadOnly = true
                });
            }
        }

        private void ApplyInterfaceMode()
        {
            // Classic mode keeps the XAML styling and attaches no resize handlers.
            if (!_modernInterface)
            {
                return;
            }

            // FindResource throws when a key is missing, while "as" yields null when the resource
            // has another type.
            var bgBrush = FindResource("BgBrush") as Brush;
            Background = bgBrush;
            PurchaseSessionDetailsPage.Background = bgBrush;

            PurchaseSessionDetailsPage.Margin = (System.Windows.Thickness)FindResource("ModernPageMargin");
            TitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            TitleText.FontSize = 26;
            InfoText.Style = FindResource("ModernCaptionTextStyle") as Style;

            PurchaseSessionSummaryCard.Style = FindResource("ModernSummaryCardStyle") as Style;
            PurchaseSessionSummaryCard.Padding = new System.Windows.Thickness(14);
            TotalCostText.Foreground = FindResource("AccentBrush") as Brush;

            PurchaseSessionItemsGrid.Style = FindResource("ModernDataGridStyle") as Style;
            PurchaseSessionItemsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            PurchaseSessionItemsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            PurchaseSessionItemsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;

            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            // The handlers are attached only in modern mode. The direct call below sets the first
            // layout before the window is loaded.
            SizeChanged += delegate { UpdateModernLayout(); };
            Loaded += delegate { UpdateModernLayout(); };
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            // Guards against being called before the named page element exists.
            if (!_modernInterface || PurchaseSessionDetailsPage == null)
            {
                return;
            }

            // Before loading, ActualWidth is 0, so the declared Width is used. An unset Width is
            // NaN, which fails width > 0 and keeps the wide layout.
            double width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            // At 800 wide the card moves to row 1, spans both columns, stretches and gets a 12 top
            // margin. At 1000 it sits right-aligned in row 0, column 1.
            bool vertical = width > 0 && width < 880;
            PurchaseSessionDetailsPage.Margin = vertical ? new System.Windows.Thickness(14) : (System.Windows.Thickness)FindResource("ModernPageMargin");
            Grid.SetRow(PurchaseSessionSummaryCard, vertical ? 1 : 0);
            Grid.SetColumn(PurchaseSessionSummaryCard, vertical ? 0 : 1);
            Grid.SetColumnSpan(PurchaseSessionSummaryCard, vertical ? 2 : 1);
            PurchaseSessionSummaryCard.HorizontalAlignment = vertical
                ? System.Windows.HorizontalAlignment.Stretch
                : System.Windows.HorizontalAlignment.Right;
            PurchaseSessionSummaryCard.Margin = vertical
                ? new System.Windows.Thickness(0, 12, 0, 0)
                : new System.Windows.Thickness(0);
        }

        /// <summary>
        /// Closes the window; it holds no state to save.
        /// </summary>
        private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
    }
}
