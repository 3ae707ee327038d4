/*
 * Edits one store's fiscal data in a WPF window: tax groups, per-product fiscal settings,
 * payment-type mappings and the excise marks attached to sale or return source lines. It also
 * prepares and freezes the fiscal payload for a job. Each button handler reads the form, validates
 * it with ParseId or ParseNullable, and demands the manage permission before any write. It then
 * calls the repository or the preparation service and reports the outcome in StatusText. Any
 * exception is caught in the handler and passed to ShowError. The selection handlers copy the
 * chosen grid row into the form and keep it in _editingTaxGroup or _editingPayment, which the save
 * handlers then change in place and persist.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class PrroFiscalDataWindow : Window
    {
        /// <summary>
        /// Permission checks in the constructor and in DemandManage run against this user for the
        /// whole life of the window.
        /// </summary>
        private readonly User _user;
        /// <summary>
        /// Always positive, guarded in the constructor. It scopes tax groups, product settings and
        /// payment mappings, but not the marks or payload calls.
        /// </summary>
        private readonly long _storeId;
        private readonly bool _modernInterface;
        private readonly PrroFiscalDataRepository _repository = new PrroFiscalDataRepository();
        private readonly PrroFiscalPayloadPreparationService _preparation = new PrroFiscalPayloadPreparationService();
        /// <summary>
        /// Null means the next save creates a new group. A grid selection or a successful save sets
        /// it, so later saves update that same object.
        /// </summary>
        private PrroFiscalTaxGroup _editingTaxGroup;
        /// <summary>
        /// Only a grid selection sets this. No path here creates a mapping, so saving needs an
        /// existing row to be selected.
        /// </summary>
        private PrroFiscalPaymentMapping _editingPayment;

        public PrroFiscalDataWindow(User user, long storeId)
        {
            // The arguments and the view permission are checked before InitializeComponent, so a
            // bad call or a refused user fails before any UI is built.
            _user = user ?? throw new ArgumentNullException(nameof(user));
            if (storeId <= 0) throw new ArgumentOutOfRangeException(nameof(storeId));
            _storeId = storeId;
            PermissionService.Demand(_user, "prro.view", "перегляд фіскальних даних Native ПРРО");
            InitializeComponent();
            // Read only once. A change of appearance while the window is open does not restyle it.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // The mode lists are plain strings. Selecting a stored group works by string equality,
            // and saving writes the selection back through Convert.ToString, which gives an empty
            // string when nothing is selected.
            VatModeBox.ItemsSource = new[] { "None", "IncludedInPrice", "External" };
            ExciseModeBox.ItemsSource = new[] { "None", "IncludedInPrice", "External" };
            ProductMarkingBox.ItemsSource = new[] { "None", "Optional", "RequiredPerUnit" };
            VatModeBox.SelectedIndex = 0;
            ExciseModeBox.SelectedIndex = 0;
            ProductMarkingBox.SelectedIndex = 0;
            MarksOperationBox.ItemsSource = new[] { "Sale", "Return" };
            MarksOperationBox.SelectedIndex = 0;
            // Data is loaded on Loaded rather than here, so a load error appears in a message box
            // owned by the window that is already shown.
            Loaded += (s, e) => Reload();
        }

        private void ApplyInterfaceMode()
        {
            // Classic mode keeps the styles declared in XAML.
            if (!_modernInterface) return;

            // FindResource throws for a missing key. The as-casts turn a resource of the wrong
            // type into null.
            var pageBrush = FindResource("BgBrush") as Brush;
            Background = pageBrush;
            FiscalDataPage.Background = pageBrush;
            FiscalDataPage.Margin = (Thickness)FindResource("ModernPageMargin");
            FiscalDataTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            FiscalDataSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            FiscalDataTabs.Style = FindResource("ModernTabControlStyle") as Style;

            // Five grids get the same four styles through ApplyModernGrid.
            foreach (var grid in new[] { TaxGroupsGrid, PaymentMappingsGrid, PayloadItemsGrid, PayloadPaymentsGrid, PayloadIssuesGrid })
                ApplyModernGrid(grid);

            PayloadSafetyCard.Style = FindResource("ModernSurfaceStyle") as Style;
            PayloadSafetyCard.Padding = new Thickness(12);

            Style primaryButtonStyle = FindResource("ModernButtonStyle") as Style;
            foreach (var button in new[] { SaveTaxGroupButton, SaveProductFiscalButton, SavePaymentMappingButton, SaveMarksButton, PreparePayloadButton })
                button.Style = primaryButtonStyle;

            Style secondaryButtonStyle = FindResource("ModernSecondaryButtonStyle") as Style;
            foreach (var button in new[] { NewTaxGroupButton, LoadProductFiscalButton, LoadMarksButton, FreezePayloadButton, CatalogReadinessButton })
                button.Style = secondaryButtonStyle;
        }

        private void ApplyModernGrid(DataGrid grid)
        {
            grid.Style = FindResource("ModernDataGridStyle") as Style;
            grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
        }

        private void Reload()
        {
            try
            {
                // The full list feeds the grid, but only active groups are offered for product
                // assignment. A product pointing at an inactive group therefore loads with no
                // group selected.
                var groups = _repository.GetTaxGroups(_storeId, false).ToList();
                TaxGroupsGrid.ItemsSource = groups;
                ProductTaxGroupBox.ItemsSource = groups.Where(x => x.IsActive).ToList();
                PaymentMappingsGrid.ItemsSource = _repository.GetPaymentMappings(_storeId);
                StatusText.Text = "Локальні фіскальні дані оновлено. Sale/Return XML execution заблокований у v0.14.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Each writing handler calls this first, so a refused permission leaves everything
        /// unchanged. Whatever it raises is reported by the caller's catch block.
        /// </summary>
        private void DemandManage()
        {
            PermissionService.Demand(_user, "prro.manage", "редагування фіскальних даних Native ПРРО");
        }

        private void NewTaxGroupButton_OnClick(object sender, RoutedEventArgs e)
        {
            _editingTaxGroup = null;
            // Clearing the selection raises SelectionChanged, but that handler returns at once
            // because SelectedItem is then null.
            TaxGroupsGrid.SelectedItem = null;
            TaxCodeBox.Clear(); TaxNameBox.Clear(); VatRateBox.Clear(); ExciseRateBox.Clear(); ProtocolGroupBox.Clear();
            VatModeBox.SelectedItem = "None"; ExciseModeBox.SelectedItem = "None";
            TaxVerifiedBox.IsChecked = false; RequiresUktzedBox.IsChecked = false; RequiresBarcodeBox.IsChecked = false; RequiresMarkBox.IsChecked = false; TaxActiveBox.IsChecked = true;
        }

        private void TaxGroupsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A deselection leaves the form holding the last values.
            if (!(TaxGroupsGrid.SelectedItem is PrroFiscalTaxGroup group)) return;
            _editingTaxGroup = group;
            TaxCodeBox.Text = group.Code ?? string.Empty;
            UiLocalizationBehavior.SetDataText(TaxNameBox, group.Name ?? string.Empty);
            // Format trims trailing zeros, so 20.00 shows as "20" and 7.50 as "7.5".
            VatRateBox.Text = Format(group.VatRate);
            ExciseRateBox.Text = Format(group.ExciseRate);
            ProtocolGroupBox.Text = group.ProtocolGroupCode ?? string.Empty;
            VatModeBox.SelectedItem = group.VatMode;
            ExciseModeBox.SelectedItem = group.ExciseMode;
            TaxVerifiedBox.IsChecked = group.ProtocolMappingVerified;
            RequiresUktzedBox.IsChecked = group.RequiresUktzed;
            RequiresBarcodeBox.IsChecked = group.RequiresProductBarcode;
            RequiresMarkBox.IsChecked = group.RequiresExciseMark;
            TaxActiveBox.IsChecked = group.IsActive;
        }

        private void SaveTaxGroupButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage();
                var group = _editingTaxGroup ?? new PrroFiscalTaxGroup { StoreId = _storeId };
                // Also reassigned for an existing group, so a save always writes to the window's
                // store.
                group.StoreId = _storeId;
                group.Code = TaxCodeBox.Text;
                group.Name = TaxNameBox.Text;
                // An invalid rate throws here, before SaveTaxGroup, so nothing is written to the
                // repository.
                group.VatRate = ParseNullable(VatRateBox.Text);
                group.ExciseRate = ParseNullable(ExciseRateBox.Text);
                group.VatMode = Convert.ToString(VatModeBox.SelectedItem);
                group.ExciseMode = Convert.ToString(ExciseModeBox.SelectedItem);
                group.ProtocolGroupCode = ProtocolGroupBox.Text;
                group.ProtocolMappingVerified = TaxVerifiedBox.IsChecked == true;
                group.RequiresUktzed = RequiresUktzedBox.IsChecked == true;
                group.RequiresProductBarcode = RequiresBarcodeBox.IsChecked == true;
                group.RequiresExciseMark = RequiresMarkBox.IsChecked == true;
                group.IsActive = TaxActiveBox.IsChecked == true;
                _repository.SaveTaxGroup(group);
                _editingTaxGroup = group;
                // Reload sets its own status message, so the success text is written after it in
                // order to stay visible.
                Reload();
                StatusText.Text = "Податкову групу збережено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void LoadProductFiscalButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                long productId = ParseId(ProductIdBox.Text, "Product ID");
                var settings = _repository.GetProductSettings(_storeId, productId);
                // Inherit means no selection. Otherwise the group is found by Id among the active
                // groups; if none matches, or the list is not loaded yet, the selection is null.
                ProductTaxGroupBox.SelectedItem = settings.InheritTaxGroup
                    ? null
                    : ProductTaxGroupBox.ItemsSource?.Cast<PrroFiscalTaxGroup>().FirstOrDefault(x => settings.TaxGroupId.HasValue && x.Id == settings.TaxGroupId.Value);
                // An inherited code shows as empty, which the save handler also reads as inherit.
                ProductUktzedBox.Text = settings.InheritUktzed ? string.Empty : settings.Uktzed ?? string.Empty;
                // An inherited marking mode shows as "None" and cannot be told apart from an
                // explicit "None".
                ProductMarkingBox.SelectedItem = settings.InheritMarkingMode ? "None" : settings.MarkingMode ?? "None";
                StatusText.Text = "Фіскальні реквізити product #" + productId.ToString() + " завантажено. Inline-редактор товару показує inheritance точніше.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void SaveProductFiscalButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage();
                long productId = ParseId(ProductIdBox.Text, "Product ID");
                var group = ProductTaxGroupBox.SelectedItem as PrroFiscalTaxGroup;
                // No selected group, or a blank UKTZED, maps to inherit; the UKTZED text is still
                // sent either way. The marking mode is never saved as inherited, so loading and
                // then saving an inherited product stores an explicit mode.
                _repository.SaveProductSettings(new PrroProductFiscalSettings
                {
                    StoreId = _storeId,
                    ProductId = productId,
                    TaxGroupId = group?.Id,
                    InheritTaxGroup = group == null,
                    Uktzed = ProductUktzedBox.Text,
                    InheritUktzed = string.IsNullOrWhiteSpace(ProductUktzedBox.Text),
                    MarkingMode = Convert.ToString(ProductMarkingBox.SelectedItem),
                    InheritMarkingMode = false,
                    Exists = true
                });
                StatusText.Text = "Фіскальні реквізити product #" + productId.ToString() + " збережено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void PaymentMappingsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(PaymentMappingsGrid.SelectedItem is PrroFiscalPaymentMapping item)) return;
            _editingPayment = item;
            PaymentTypeBox.Text = item.PaymentType ?? string.Empty;
            PaymentProtocolCodeBox.Text = item.ProtocolCode ?? string.Empty;
            PaymentProtocolNameBox.Text = item.ProtocolName ?? string.Empty;
            PaymentEnabledBox.IsChecked = item.IsEnabled;
            PaymentVerifiedBox.IsChecked = item.ProtocolMappingVerified;
        }

        private void SavePaymentMappingButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage();
                // The payment type box is not copied back, so only the protocol code, name and
                // flags can change here.
                if (_editingPayment == null) throw new InvalidOperationException("Виберіть mapping оплати.");
                _editingPayment.ProtocolCode = PaymentProtocolCodeBox.Text;
                _editingPayment.ProtocolName = PaymentProtocolNameBox.Text;
                _editingPayment.IsEnabled = PaymentEnabledBox.IsChecked == true;
                _editingPayment.ProtocolMappingVerified = PaymentVerifiedBox.IsChecked == true;
                _repository.SavePaymentMapping(_editingPayment);
                // Reload rebinds the grid with fresh objects, while _editingPayment keeps pointing
                // at the object that was saved.
                Reload();
                StatusText.Text = "Mapping оплати збережено. Verified ставте лише після звірки з офіційним protocol/Codex.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void LoadMarksButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Either "Sale" or "Return", from the fixed list set in the constructor.
                var operation = Convert.ToString(MarksOperationBox.SelectedItem);
                long sourceLineId = ParseId(MarksSourceLineBox.Text, "Source line ID");
                // Marks are shown one per line, the same format the save handler splits.
                MarksTextBox.Text = string.Join(Environment.NewLine, _repository.GetSourceMarks(operation, sourceLineId));
                StatusText.Text = "Марки source line #" + sourceLineId.ToString() + " завантажено.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void SaveMarksButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage();
                var operation = Convert.ToString(MarksOperationBox.SelectedItem);
                long sourceLineId = ParseId(MarksSourceLineBox.Text, "Source line ID");
                // Handles CRLF, LF and CR line ends. Empty lines are dropped, so "A\r\n\r\nB"
                // gives ["A", "B"], but lines holding only spaces are kept as they are.
                string[] marks = (MarksTextBox.Text ?? string.Empty).Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
                // Replace, then re-read, so the text box shows what was actually stored.
                _repository.ReplaceSourceMarks(operation, sourceLineId, marks);
                MarksTextBox.Text = string.Join(Environment.NewLine, _repository.GetSourceMarks(operation, sourceLineId));
                StatusText.Text = "Акцизні марки збережено локально для " + operation + " line #" + sourceLineId.ToString() + ".";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void PreparePayloadButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Preparing does not demand the manage permission, so the view permission from
                // construction is enough.
                long jobId = ParseId(FiscalJobIdBox.Text, "Fiscal job ID");
                var result = _preparation.PrepareJob(jobId);
                Render(result);
                StatusText.Text = result.Message;
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void FreezePayloadButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The job is frozen first and then prepared again, so the grids show the snapshot
                // that was just frozen.
                DemandManage();
                long jobId = ParseId(FiscalJobIdBox.Text, "Fiscal job ID");
                _preparation.FreezePreparedJob(jobId);
                var result = _preparation.PrepareJob(jobId);
                Render(result);
                StatusText.Text = "Fiscal payload frozen. Зміна classification/mapping більше не перебудує цей job автоматично.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void Render(PrroFiscalPreparationResult result)
        {
            // The summary falls back to the message and then to a dash. A null result empties all
            // three grids.
            PayloadSummaryText.Text = result?.Snapshot?.Summary ?? result?.Message ?? "—";
            PayloadItemsGrid.ItemsSource = result?.Snapshot?.Items;
            PayloadPaymentsGrid.ItemsSource = result?.Snapshot?.Payments;
            PayloadIssuesGrid.ItemsSource = result?.Issues;
        }

        private void CatalogReadinessButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The dialog is modal. Reload runs after it closes to pick up any edits made there.
            var window = new PrroCatalogFiscalReadinessWindow(_storeId, _user) { Owner = this };
            window.ShowDialog();
            Reload();
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown tunnels, so Escape closes the window before the focused control sees
            // the key. Handled stops it from going further.
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close();
        }

        private void ShowError(Exception ex)
        {
            // The error goes both to the status line and to a modal warning owned by this window.
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Native ПРРО · фіскальні дані", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private static long ParseId(string text, string label)
        {
            // The text is trimmed and must parse as a positive long: " 42 " gives 42, while "",
            // "0", "-5" and "abc" throw with the field label.
            if (!long.TryParse((text ?? string.Empty).Trim(), out var value) || value <= 0)
                throw new InvalidOperationException("Вкажіть коректний " + label + ".");
            return value;
        }

        private static decimal? ParseNullable(string text)
        {
            // A blank rate gives null, which clears the rate. Commas become dots before an
            // invariant parse, so "7,5" gives 7.5. Because of that, "1,000" gives 1.000, that is
            // 1, and "1.000,5" fails to parse.
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (!decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                throw new InvalidOperationException("Некоректна ставка: " + text);
            return value;
        }

        private static string Format(decimal? value)
        {
            // Keeps up to six decimals and rounds anything beyond, so 0.1234567 shows as
            // "0.123457". A null value gives an empty box.
            return value.HasValue ? value.Value.ToString("0.######", CultureInfo.InvariantCulture) : string.Empty;
        }
    }
}
