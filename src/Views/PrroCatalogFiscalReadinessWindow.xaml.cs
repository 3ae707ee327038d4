/*
 * Shows how ready a store's product catalog is for native ПРРО fiscalisation and lets permitted
 * users edit the store-level default tax group and marking mode. The constructor checks the view
 * permission before any UI is built, applies the modern styling if it is active, and defers data
 * loading to the Loaded event. Reload fills both default pickers from the repository, selects the
 * saved defaults, then asks the readiness service for a report and binds its summary, store issues
 * and product rows. Saving writes the selected defaults and reloads, so the report reflects them;
 * F5 reloads and Escape closes.
 */
using System;
using System.Linq;
using System.Windows;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class PrroCatalogFiscalReadinessWindow : Window
    {
        /// <summary>
        /// Store whose defaults and catalog are read and written; fixed for the window's lifetime.
        /// </summary>
        private readonly long _storeId;
        private readonly User _user;
        private readonly bool _modernInterface;
        /// <summary>
        /// Repository and report service are created per window and reused by every reload and
        /// save.
        /// </summary>
        private readonly PrroFiscalDataRepository _repository = new PrroFiscalDataRepository();
        private readonly PrroCatalogFiscalReadinessService _service = new PrroCatalogFiscalReadinessService();

        public PrroCatalogFiscalReadinessWindow(long storeId, User user)
        {
            _storeId = storeId;
            _user = user ?? throw new ArgumentNullException(nameof(user));
            // The permission check runs before InitializeComponent and before any data is read.
            PermissionService.Demand(_user, "prro.view", "перегляд готовності каталогу Native ПРРО");
            InitializeComponent();
            // Read once here, so a change to the appearance setting after the window is built does
            // not restyle it.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            Loaded += (s, e) => Reload();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
                return;

            // FindResource throws if a key is absent, so every modern resource named below must
            // exist in the application resources.
            System.Windows.Media.Brush pageBackground = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = pageBackground;
            CatalogReadinessPage.Background = pageBackground;
            CatalogReadinessPage.Margin = (System.Windows.Thickness)FindResource("ModernPageMargin");
            CatalogReadinessTitleText.Style = FindResource("ModernPageTitleTextStyle") as System.Windows.Style;
            CatalogReadinessSubtitleText.Style = FindResource("ModernCaptionTextStyle") as System.Windows.Style;
            CatalogDefaultsCard.Style = FindResource("ModernSurfaceStyle") as System.Windows.Style;
            CatalogDefaultsCard.Padding = new System.Windows.Thickness(12);
            ProductsGrid.Style = FindResource("ModernDataGridStyle") as System.Windows.Style;
            ProductsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as System.Windows.Style;
            ProductsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as System.Windows.Style;
            ProductsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as System.Windows.Style;
            SaveDefaultsButton.Style = FindResource("ModernButtonStyle") as System.Windows.Style;
            RefreshButton.Style = FindResource("ModernSecondaryButtonStyle") as System.Windows.Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as System.Windows.Style;

            // The layout is recomputed on every resize and once more on load, because the
            // immediate call below runs before ActualWidth is known.
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || CatalogReadinessPage == null)
                return;

            // Before loading, ActualWidth is 0, so the designed Width is used; an unset Width is
            // NaN, which fails the width > 0 test and gives the wide layout.
            var width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            // For example, a width of 1000 gives the compact layout and 1200 the wide one.
            var compact = width > 0 && width < 1080;
            CatalogReadinessPage.Margin = compact
                ? new System.Windows.Thickness(14)
                : (System.Windows.Thickness)FindResource("ModernPageMargin");

            DefaultLabelColumn.Width = new System.Windows.GridLength(compact ? 150 : 170);
            DefaultValueColumn.Width = compact
                ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
                : new System.Windows.GridLength(300);
            // In compact mode the marking and action columns collapse to zero, and the marking
            // controls and button move to rows 1 and 2 below; widths and positions must change
            // together or controls would sit in hidden columns.
            MarkingLabelColumn.Width = compact
                ? new System.Windows.GridLength(0)
                : new System.Windows.GridLength(170);
            MarkingValueColumn.Width = compact
                ? new System.Windows.GridLength(0)
                : new System.Windows.GridLength(300);
            DefaultActionColumn.Width = compact
                ? new System.Windows.GridLength(0)
                : new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);

            System.Windows.Controls.Grid.SetRow(DefaultMarkingLabel, compact ? 1 : 0);
            System.Windows.Controls.Grid.SetColumn(DefaultMarkingLabel, compact ? 0 : 2);
            System.Windows.Controls.Grid.SetRow(DefaultMarkingBox, compact ? 1 : 0);
            System.Windows.Controls.Grid.SetColumn(DefaultMarkingBox, compact ? 1 : 3);
            System.Windows.Controls.Grid.SetRow(SaveDefaultsButton, compact ? 2 : 0);
            System.Windows.Controls.Grid.SetColumn(SaveDefaultsButton, compact ? 0 : 4);
            System.Windows.Controls.Grid.SetColumnSpan(SaveDefaultsButton, compact ? 2 : 1);
            SaveDefaultsButton.HorizontalAlignment = compact
                ? System.Windows.HorizontalAlignment.Stretch
                : System.Windows.HorizontalAlignment.Right;
            SaveDefaultsButton.Margin = compact
                ? new System.Windows.Thickness(0, 10, 0, 0)
                : new System.Windows.Thickness(0);
        }

        private void Reload()
        {
            try
            {
                // The tax group choices include an entry with the given placeholder text.
                var taxGroups = PrroFiscalDataRepository.BuildTaxGroupChoices(_repository.GetTaxGroups(_storeId, false), "— не задано —");
                DefaultTaxGroupBox.ItemsSource = taxGroups;
                var markingChoices = PrroFiscalDataRepository.BuildMarkingChoices("—");
                // Choices flagged Inherit are dropped, so the store level offers only concrete
                // marking modes.
                DefaultMarkingBox.ItemsSource = markingChoices.Where(x => !x.Inherit).ToList();
                var defaults = _repository.GetStoreDefaults(_storeId);
                // Matching uses nullable equality, so a null saved id selects a choice whose
                // TaxGroupId is also null.
                var selectedTax = taxGroups.FirstOrDefault(x => x.TaxGroupId == defaults.TaxGroupId);
                // A saved id missing from the choices gets a synthetic entry, so it stays visible
                // and is written back unchanged if the user saves without touching it.
                if (selectedTax == null && defaults.TaxGroupId.HasValue)
                {
                    selectedTax = new PrroFiscalTaxGroupChoice
                    {
                        Inherit = false,
                        TaxGroupId = defaults.TaxGroupId,
                        Display = "Недоступна/неактивна податкова група #" + defaults.TaxGroupId.Value
                    };
                    taxGroups.Add(selectedTax);
                    DefaultTaxGroupBox.ItemsSource = taxGroups;
                }
                // With no match at all, the first choice is selected.
                DefaultTaxGroupBox.SelectedItem = selectedTax ?? taxGroups.FirstOrDefault();
                // If no mode matches, nothing is selected, and a later save stores "None".
                DefaultMarkingBox.SelectedItem = DefaultMarkingBox.ItemsSource?.Cast<PrroFiscalMarkingChoice>().FirstOrDefault(x => x.Mode == defaults.MarkingMode);
                // Only enables the button; the click handler checks the manage permission again.
                SaveDefaultsButton.IsEnabled = PermissionService.Has(_user, "prro.manage");

                var report = _service.Build(_storeId);
                SummaryText.Text = report.Summary;
                // An empty issue list gives a fixed message; otherwise the issues are joined with
                // " | ".
                StoreIssuesText.Text = report.StoreIssues.Count == 0
                    ? "Store-level зауважень немає."
                    : "Store-level: " + string.Join(" | ", report.StoreIssues);
                ProductsGrid.ItemsSource = report.Rows;
            }
            catch (Exception ex)
            {
                // On failure, only the summary changes; controls filled before the error keep
                // their new values, and the grid keeps its earlier rows.
                SummaryText.Text = "Не вдалося побудувати readiness report: " + ex.Message;
            }
        }

        private void SaveDefaultsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_user, "prro.manage", "зміна store-default фіскальних даних");
                var tax = DefaultTaxGroupBox.SelectedItem as PrroFiscalTaxGroupChoice;
                var marking = DefaultMarkingBox.SelectedItem as PrroFiscalMarkingChoice;
                _repository.SaveStoreDefaults(new PrroStoreFiscalDefaults
                {
                    StoreId = _storeId,
                    TaxGroupId = tax == null ? (long?)null : tax.TaxGroupId,
                    MarkingMode = marking?.Mode ?? "None"
                });
                // Reloading rebuilds the pickers and report, so the new defaults and their effect
                // on readiness show at once.
                Reload();
            }
            catch (Exception ex)
            {
                // Any failure, including the permission check, is shown as a warning and leaves
                // the form as it was.
                MessageBox.Show(this, ex.Message, "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) => Reload();
        private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// PreviewKeyDown tunnels, so F5 and Escape are seen before the focused child control, and
        /// setting Handled stops it from also acting on them.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F5)
            {
                e.Handled = true;
                Reload();
                return;
            }

            if (e.Key != System.Windows.Input.Key.Escape)
                return;

            e.Handled = true;
            Close();
        }
    }
}
