/*
 * Edits one product or service in a modal window. The constructor checks the user's permission,
 * then fills the controls from the given Product: fields, barcodes, categories and, when the
 * native-prro module is on, the PRRO route and fiscal settings for the one store that can be
 * resolved. Loading and dirty flags keep changes made in code from counting as user edits, so only
 * PRRO sections the user touched are written back. Save checks the inputs in order, writes them
 * onto the same Product and saves it through ProductRepository. It then applies the PRRO changes
 * and may offer to push a changed retail price to MINI-T400ME before closing with DialogResult
 * true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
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
    public partial class ProductEditWindow : Window
    {
        private readonly ProductRepository _repository = new();
        private readonly ObservableCollection<string> _barcodes = new();
        private readonly User _currentUser;
        /// <summary>
        /// Edited in place: SaveButton_OnClick writes the form values onto this same object and
        /// hands it to the repository.
        /// </summary>
        private readonly Product _product;
        /// <summary>
        /// Retail price as it was when the window opened; after a save it is compared with the new
        /// price to decide whether to offer the MINI-T400ME price push.
        /// </summary>
        private readonly decimal _originalRetailPrice;
        /// <summary>
        /// Captured when the window opens, so the price-push prompt depends on whether the product
        /// existed at that point, whatever Save later does to Id.
        /// </summary>
        private readonly bool _wasExistingProduct;
        private readonly PrroRoutingManagementService _prroRouting = new();
        private readonly PrroFiscalDataRepository _prroFiscalData = new();
        /// <summary>
        /// Store used for every PRRO read and write; it stays null when the routing service cannot
        /// resolve a single store, and that disables both PRRO sections.
        /// </summary>
        private long? _routingStoreId;
        private bool _canManagePrroRouting;
        /// <summary>
        /// Set when the product's route belongs to another provider; it locks the route box, stops
        /// hint updates and stops ApplyPrroRouting.
        /// </summary>
        private bool _routeManagedByOtherProvider;
        /// <summary>
        /// Guards against SelectionChanged fired while LoadPrroRouting sets the initial selection,
        /// so that programmatic choice does not mark the route dirty.
        /// </summary>
        private bool _loadingPrroRouting;
        /// <summary>
        /// Set only by user selection changes after load; ApplyPrroRouting writes nothing while it
        /// is false.
        /// </summary>
        private bool _prroRouteDirty;
        private bool _loadingPrroFiscal;
        /// <summary>
        /// Same role for the tax group, UKTZED and marking controls; ApplyPrroFiscalData clears it
        /// after a successful save.
        /// </summary>
        private bool _prroFiscalDirty;
        private readonly bool _modernInterface;
        /// <summary>
        /// True while LoadData fills the controls; CategoryBox_OnSelectionChanged checks it so
        /// loading does not replace the stored MINI-T400 tax number with a category default.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// A null user throws ArgumentNullException. products.edit is demanded before any UI is
        /// built. A null product opens the form for a new Product whose Id is 0.
        /// </summary>
        public ProductEditWindow(User currentUser, Product product)
        {
            _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
            PermissionService.Demand(_currentUser, "products.edit", "створення або редагування товару");
            _product = product ?? new Product();
            _wasExistingProduct = _product.Id > 0;
            _originalRetailPrice = _product.RetailPrice;
            InitializeComponent();
            // Read after InitializeComponent because ApplyInterfaceMode restyles named controls
            // that exist only from then on.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            Loaded += (_, _) =>
            {
                NameBox.Focus();
                NameBox.SelectAll();
            };
            LiteUi.FocusOnOpen(this, () => NameBox);
            // Bound before LoadData so the barcodes it adds show up in the grid.
            BarcodesGrid.ItemsSource = _barcodes;
            LoadData();
            // Runs after LoadData so the service labels and the forced minimum stock of "0"
            // override what LoadData set.
            InitializeServiceEditor();
            // Subscribed after LoadData, so setting the initial category in LoadData does not run
            // the handler.
            CategoryBox.SelectionChanged += CategoryBox_OnSelectionChanged;
        }

        /// <summary>
        /// Switches the form to service mode when the product is a service. The cost box becomes an
        /// optional estimated cost, minimum stock is hidden and fixed at "0" so it still validates
        /// and saves as zero, and the service-only options are shown.
        /// </summary>
        private void InitializeServiceEditor()
        {
            if (!_product.IsService)
                return;

            Title = LocalizationService.T("Послуга");
            ProductEditTitleText.Text = LocalizationService.T("Картка послуги");
            CostLabel.Text = LocalizationService.T("Розрахункова собівартість");
            CostLabel.TextWrapping = TextWrapping.Wrap;
            MinimumStockLabel.Visibility = MinimumStockBox.Visibility = Visibility.Collapsed;
            MinimumStockBox.Text = "0";
            ServiceOptionsPanel.Visibility = Visibility.Visible;
            ServicePriceOnSaleBox.IsChecked = _product.ServicePriceOnSale;
            UiLocalizationBehavior.SetDataText(ServiceDescriptionBox, _product.ServiceDescription ?? string.Empty);
            ActiveBox.Content = "Активна послуга";
            PurchasePriceBox.ToolTip = LocalizationService.T("Необов’язкові витрати на одну одиницю послуги для аналітики. Склад не змінюється.");
        }

        /// <summary>
        /// Modern theme only. Applies styles from resources, gives the buttons icon content and
        /// hooks SizeChanged and Loaded so the responsive layout is recomputed when the window is
        /// shown or resized.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
                return;

            var background = FindResource("BgBrush") as Brush;
            Background = background;
            ProductEditPage.Background = background;
            ProductEditPage.Margin = (Thickness)FindResource("ModernPageMargin");
            ProductEditTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            ProductEditTitleText.FontSize = 26;
            NativePrroPanel.Style = FindResource("ModernSurfaceStyle") as Style;
            NativePrroPanel.Padding = new Thickness(12);
            ProductBarcodesCard.Style = FindResource("ModernSurfaceStyle") as Style;
            ProductBarcodesCard.Padding = new Thickness(12);
            BarcodesGrid.Style = FindResource("ModernDataGridStyle") as Style;
            BarcodesGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            BarcodesGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            BarcodesGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            AddBarcodeButton.Style = FindResource("ModernButtonStyle") as Style;
            RemoveBarcodeButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SaveButton.Style = FindResource("ModernButtonStyle") as Style;
            foreach (var textBox in new[] { NameBox, SkuBox, PurchasePriceBox, RetailPriceBox, MinimumPriceBox, MinimumStockBox, ProductFiscalUktzedBox, BarcodeInputBox })
                textBox.Style = FindResource("ModernTextBoxStyle") as Style;
            AddBarcodeButton.Content = ModernUi.IconContent("\uE710", LocalizationService.T("Додати"));
            RemoveBarcodeButton.Content = ModernUi.IconContent("\uE74D", LocalizationService.T("Видалити штрихкод"));
            CancelButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Скасувати"));
            SaveButton.Content = ModernUi.IconContent("\uE74E", LocalizationService.T("Зберегти"));
            SizeChanged += (_, _) => UpdateModernLayout();
            Loaded += (_, _) => UpdateModernLayout();
            UpdateModernLayout();
        }

        /// <summary>
        /// Chooses the margin and label column width from the window width. Before load ActualWidth
        /// is 0, so the declared Width is used. If Width is unset (NaN), the width &gt; 0 test
        /// fails and the wide layout is kept. Example: 700 gives margin 14 and a 135 column; 900
        /// gives the ModernPageMargin resource and 155.
        /// </summary>
        private void UpdateModernLayout()
        {
            if (!_modernInterface || ProductEditPage == null)
                return;
            var width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            var narrow = width > 0 && width < 740;
            ProductEditPage.Margin = narrow ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
            ProductEditLabelColumn.Width = new GridLength(narrow ? 135 : 155);
        }

        private void LoadData()
        {
            _loading = true;
            try
            {
                var categories = _repository.GetCategories();
                // Placeholder with Id 0 at the top, so a product with no category selects it
                // through the ?? 0 below; Save maps Id 0 back to a null CategoryId.
                categories.Insert(0, new ProductCategory { Id = 0, Name = LocalizationService.T("— без категорії —") });
                CategoryBox.ItemsSource = categories;
                CategoryBox.SelectedValue = _product.CategoryId ?? 0;
                UnitBox.ItemsSource = UnitRules.CommonUnits;

                UiLocalizationBehavior.SetDataText(NameBox, _product.Name ?? string.Empty);
                // A new product without a code shows the repository's next internal code only as a
                // preview; Save writes an empty InternalCode for products without an Id.
                UiLocalizationBehavior.SetDataText(InternalCodeBox,
                    _product.Id == 0 && string.IsNullOrWhiteSpace(_product.InternalCode) ? _repository.PeekNextInternalCode() : (_product.InternalCode ?? string.Empty));
                UiLocalizationBehavior.SetDataText(SkuBox, _product.Sku ?? string.Empty);
                UnitBox.Text = string.IsNullOrWhiteSpace(_product.UnitName) ? "шт" : _product.UnitName;
                PurchasePriceBox.Text = _product.PurchasePrice.ToString("0.####", CultureInfo.CurrentCulture);
                // Services show the estimated cost in the purchase price box, or leave it empty
                // when none is stored.
                if (_product.IsService)
                    PurchasePriceBox.Text = _product.ServiceEstimatedCost?.ToString("0.####", CultureInfo.CurrentCulture) ?? string.Empty;
                // Goods that already have stock keep the cost read-only, because the average cost
                // comes from posted receipts.
                if (!_product.IsService && _product.Id > 0 && _product.StockQuantity != 0)
                {
                    PurchasePriceBox.IsReadOnly = true;
                    PurchasePriceBox.ToolTip = "Середня собівартість розраховується автоматично з проведених приходів.";
                }
                // Display formats: retail price with exactly two decimals, minimum price with up
                // to two, minimum stock with up to three.
                RetailPriceBox.Text = _product.RetailPrice.ToString("0.00", CultureInfo.CurrentCulture);
                MinimumPriceBox.Text = _product.MinimumPrice.ToString("0.##", CultureInfo.CurrentCulture);
                MinimumStockBox.Text = _product.MinimumStock.ToString("0.###", CultureInfo.CurrentCulture);
                // Each stored barcode goes through the same AddBarcode checks as a typed one,
                // including the lookup against other products and the confirmation prompt;
                // clearInput false leaves the input box alone.
                foreach (var barcode in _product.Barcodes ?? new List<string>())
                    AddBarcode(barcode, false);
                ActiveBox.IsChecked = _product.IsActive;
                // A stored tax number that MiniT400TaxGroups rejects falls back to group 2. The
                // number is turned into an invariant-culture string to match the combo's values.
                MiniT400TaxNumberBox.SelectedValue = (MiniT400TaxGroups.IsValidTaxNumber(_product.MiniT400TaxNumber)
                    ? _product.MiniT400TaxNumber
                    : 2).ToString(CultureInfo.InvariantCulture);
                // Routing loads first because LoadPrroFiscalData relies on _routingStoreId and
                // _canManagePrroRouting, which LoadPrroRouting sets.
                if (ModuleRuntime.IsEnabled("native-prro"))
                {
                    LoadPrroRouting();
                    LoadPrroFiscalData();
                }
                else
                {
                    NativePrroPanel.Visibility = Visibility.Collapsed;
                }
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Fills the route combo and hint. It leaves the route read-only with an explanation when
        /// there is no single store, when another provider owns the rule, or when the explicit
        /// profile is missing from the active choices.
        /// </summary>
        private void LoadPrroRouting()
        {
            _canManagePrroRouting = PermissionService.Has(_currentUser, "prro.manage");
            // Null when there are no stores or more than one; the PRRO sections then stay
            // disabled.
            _routingStoreId = _prroRouting.TryResolveSingleStoreId();
            if (_routingStoreId == null)
            {
                PrroRouteBox.IsEnabled = false;
                PrroRouteHintText.Text = "Inline ПРРО недоступний: магазинів немає або їх більше одного. Використайте Native ПРРО Control Center з явним store context.";
                return;
            }

            PrroRouteBox.ItemsSource = _prroRouting.GetInlineProfileChoices(_routingStoreId.Value, "Успадковувати: категорія → default ПРРО");
            // New products have no stored route, so a default state is used.
            var state = _product.Id > 0
                ? _prroRouting.GetProductRouteState(_routingStoreId.Value, _product.Id)
                : new PrroInlineRouteState();
            _routeManagedByOtherProvider = state.ManagedByOtherProvider;
            if (_routeManagedByOtherProvider)
            {
                PrroRouteBox.IsEnabled = false;
                PrroRouteHintText.Text = state.Description + " Native ПРРО не буде перезаписувати це правило.";
                return;
            }

            var choices = (PrroRouteBox.ItemsSource as IEnumerable<PrroInlineProfileChoice>)?.ToList() ?? new List<PrroInlineProfileChoice>();
            var selected = choices.FirstOrDefault(x => x.FiscalProfileId == state.FiscalProfileId);
            // The stored explicit profile is not among the offered choices. Editing is locked
            // instead of silently showing the inherit choice, which a later save would write over
            // the rule.
            if (state.FiscalProfileId != null && selected == null)
            {
                PrroRouteBox.IsEnabled = false;
                PrroRouteHintText.Text = $"Явний маршрут товару посилається на неактивний/недоступний native ПРРО #{state.FiscalProfileId.Value}. Змініть його у Native ПРРО Control Center.";
                return;
            }

            PrroRouteBox.IsEnabled = _canManagePrroRouting;
            _loadingPrroRouting = true;
            // For a route with no explicit profile, this matches the choice whose FiscalProfileId
            // is null; otherwise it falls back to the first choice.
            PrroRouteBox.SelectedItem = selected ?? choices.FirstOrDefault();
            _loadingPrroRouting = false;
            _prroRouteDirty = false;
            if (!_canManagePrroRouting)
                PrroRouteHintText.Text = "Маршрут показано лише для читання: немає права prro.manage.";
            else
                UpdatePrroRouteHint();
        }

        /// <summary>
        /// Explains which rule will apply, checked in order: an explicit product profile, then the
        /// selected category's rule, then the store's operational default profile of provider
        /// "OutPOStPRRO". Example: with the inherit choice selected and a category whose rule
        /// points to profile 7, the hint names that profile, or "ПРРО #7" when it is not among the
        /// choices.
        /// </summary>
        private void UpdatePrroRouteHint()
        {
            if (_routingStoreId == null || _routeManagedByOtherProvider)
                return;
            var selected = PrroRouteBox.SelectedItem as PrroInlineProfileChoice;
            if (selected?.FiscalProfileId != null)
            {
                PrroRouteHintText.Text = "Явний маршрут товару: " + selected.Display;
                return;
            }

            if (CategoryBox.SelectedItem is ProductCategory category && category.Id > 0)
            {
                var state = _prroRouting.GetCategoryRouteState(_routingStoreId.Value, category.Id);
                // A category rule owned by another provider blocks inheritance, so the store
                // default is not reported.
                if (state.ManagedByOtherProvider)
                {
                    PrroRouteHintText.Text = "Успадкування заблоковане: правило категорії належить іншому provider.";
                    return;
                }
                if (state.FiscalProfileId != null)
                {
                    var display = _prroRouting.GetInlineProfileChoices(_routingStoreId.Value, "—")
                        .FirstOrDefault(x => x.FiscalProfileId == state.FiscalProfileId)?.Display;
                    PrroRouteHintText.Text = "Буде успадковано правило категорії: " + (display ?? "ПРРО #" + state.FiscalProfileId.Value);
                    return;
                }
            }

            var defaultProfile = _prroRouting.GetProfiles(_routingStoreId.Value)
                .FirstOrDefault(x => x.IsOperational && x.IsDefault && string.Equals(x.ProviderType, "OutPOStPRRO", StringComparison.Ordinal));
            UiLocalizationBehavior.SetDataText(PrroRouteHintText,
                defaultProfile == null ? LocalizationService.T("Явного/категорійного правила немає, але default ПРРО не налаштований.") : LocalizationService.T("Буде використано default ПРРО: ") + defaultProfile.Name + " · " + defaultProfile.LegalEntityName);
        }

        /// <summary>
        /// Ignores selections made in code and any made before the window is loaded; only later
        /// user changes mark the route dirty.
        /// </summary>
        private void PrroRouteBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingPrroRouting || !ModuleRuntime.IsEnabled("native-prro"))
                return;
            if (IsLoaded)
            {
                _prroRouteDirty = true;
                UpdatePrroRouteHint();
            }
        }

        /// <summary>
        /// Fills the tax group, UKTZED and marking controls from the product's stored fiscal
        /// settings. A new product starts with a settings object that inherits everything. All
        /// controls become editable only with prro.manage.
        /// </summary>
        private void LoadPrroFiscalData()
        {
            if (_routingStoreId == null)
            {
                ProductFiscalTaxGroupBox.IsEnabled = false;
                ProductFiscalUktzedBox.IsEnabled = false;
                ProductFiscalUktzedInheritBox.IsEnabled = false;
                ProductFiscalMarkingBox.IsEnabled = false;
                ProductFiscalHintText.Text = "Фіскальні реквізити недоступні без однозначного store context.";
                return;
            }

            _loadingPrroFiscal = true;
            try
            {
                var taxGroups = PrroFiscalDataRepository.BuildTaxGroupChoices(
                    _prroFiscalData.GetTaxGroups(_routingStoreId.Value, true),
                    "Успадковувати: категорія → store default");
                ProductFiscalTaxGroupBox.ItemsSource = taxGroups;
                var markingChoices = PrroFiscalDataRepository.BuildMarkingChoices("Успадковувати: категорія → store default");
                ProductFiscalMarkingBox.ItemsSource = markingChoices;

                var settings = _product.Id > 0
                    ? _prroFiscalData.GetProductSettings(_routingStoreId.Value, _product.Id)
                    : new PrroProductFiscalSettings { StoreId = _routingStoreId.Value, ProductId = 0, InheritTaxGroup = true, InheritUktzed = true, InheritMarkingMode = true, Exists = false };
                // An explicit tax group is looked up by id; otherwise the inherit choice is
                // selected.
                var selectedTaxGroup = settings.Exists && !settings.InheritTaxGroup
                    ? taxGroups.FirstOrDefault(x => x.TaxGroupId == settings.TaxGroupId)
                    : taxGroups.FirstOrDefault(x => x.Inherit);
                // The stored group is not among the active groups. A labelled placeholder with the
                // same id is added, so the current value stays visible and is saved again unless
                // the user changes it.
                if (selectedTaxGroup == null && settings.Exists && !settings.InheritTaxGroup && settings.TaxGroupId != null)
                {
                    selectedTaxGroup = new PrroFiscalTaxGroupChoice
                    {
                        Inherit = false,
                        TaxGroupId = settings.TaxGroupId,
                        Display = "Недоступна/неактивна податкова група #" + settings.TaxGroupId.Value
                    };
                    taxGroups.Add(selectedTaxGroup);
                    ProductFiscalTaxGroupBox.ItemsSource = taxGroups;
                }
                ProductFiscalTaxGroupBox.SelectedItem = selectedTaxGroup;
                ProductFiscalUktzedBox.Text = settings.Uktzed ?? string.Empty;
                // No stored settings row means UKTZED is inherited.
                ProductFiscalUktzedInheritBox.IsChecked = !settings.Exists || settings.InheritUktzed;
                ProductFiscalUktzedBox.IsEnabled = _canManagePrroRouting && ProductFiscalUktzedInheritBox.IsChecked != true;
                // An explicit marking mode with no matching choice falls back to the inherit
                // choice.
                ProductFiscalMarkingBox.SelectedItem = !settings.Exists || settings.InheritMarkingMode
                    ? markingChoices.FirstOrDefault(x => x.Inherit)
                    : markingChoices.FirstOrDefault(x => !x.Inherit && x.Mode == settings.MarkingMode) ?? markingChoices.FirstOrDefault(x => x.Inherit);
                ProductFiscalTaxGroupBox.IsEnabled = _canManagePrroRouting;
                ProductFiscalUktzedInheritBox.IsEnabled = _canManagePrroRouting;
                ProductFiscalMarkingBox.IsEnabled = _canManagePrroRouting;
                // Cleared after filling the controls, so the values just loaded do not count as
                // edits.
                _prroFiscalDirty = false;
                UpdateProductFiscalHint();
            }
            finally
            {
                _loadingPrroFiscal = false;
            }
        }

        /// <summary>
        /// Shared selection handler for the tax group and marking combos; it applies the same
        /// loading, module and loaded-window guards as the route box.
        /// </summary>
        private void ProductFiscal_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingPrroFiscal || !ModuleRuntime.IsEnabled("native-prro"))
                return;
            if (IsLoaded)
            {
                _prroFiscalDirty = true;
                UpdateProductFiscalHint();
            }
        }

        /// <summary>
        /// Typing a UKTZED code marks the fiscal settings dirty under the same guards.
        /// </summary>
        private void ProductFiscalUktzedBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loadingPrroFiscal || !ModuleRuntime.IsEnabled("native-prro"))
                return;
            if (IsLoaded)
            {
                _prroFiscalDirty = true;
                UpdateProductFiscalHint();
            }
        }

        /// <summary>
        /// The enabled state is updated before the guards, so the UKTZED box follows the checkbox
        /// even when the handler returns early.
        /// </summary>
        private void ProductFiscalUktzedInheritBox_OnClick(object sender, RoutedEventArgs e)
        {
            ProductFiscalUktzedBox.IsEnabled = _canManagePrroRouting && ProductFiscalUktzedInheritBox.IsChecked != true;
            if (_loadingPrroFiscal || !ModuleRuntime.IsEnabled("native-prro"))
                return;
            _prroFiscalDirty = true;
            UpdateProductFiscalHint();
        }

        /// <summary>
        /// Builds a one-line summary of the three fiscal choices; a missing selection counts as
        /// inherited. The final resolved values are checked elsewhere, in the catalog readiness
        /// view.
        /// </summary>
        private void UpdateProductFiscalHint()
        {
            if (_routingStoreId == null)
                return;
            var tax = ProductFiscalTaxGroupBox.SelectedItem as PrroFiscalTaxGroupChoice;
            var marking = ProductFiscalMarkingBox.SelectedItem as PrroFiscalMarkingChoice;
            var taxText = tax == null || tax.Inherit ? "податок успадковується" : "податок: " + tax.Display;
            var uktText = ProductFiscalUktzedInheritBox.IsChecked == true
                ? "УКТ ЗЕД успадковується з категорії"
                : "УКТ ЗЕД задано товаром";
            var markText = marking == null || marking.Inherit ? "маркування успадковується" : "маркування: " + marking.Display;
            ProductFiscalHintText.Text = taxText + " · " + uktText + " · " + markText + ". Остаточний результат перевіряється у «Готовність каталогу».";
        }

        /// <summary>
        /// Runs only after the product is saved. It writes the product's route only when the module
        /// is on, a store is resolved, the user may manage PRRO, no other provider owns the route,
        /// the user changed it, and the product has an Id. The inherit choice passes a null profile
        /// id.
        /// </summary>
        private void ApplyPrroRouting()
        {
            if (!ModuleRuntime.IsEnabled("native-prro") || _routingStoreId == null || !_canManagePrroRouting || _routeManagedByOtherProvider || !_prroRouteDirty || _product.Id <= 0)
                return;
            var selected = PrroRouteBox.SelectedItem as PrroInlineProfileChoice;
            _prroRouting.SetProductAssignment(_routingStoreId.Value, _product.Id, selected?.FiscalProfileId);
        }

        /// <summary>
        /// Same gating as ApplyPrroRouting, without the other-provider check. It saves every fiscal
        /// field as one settings row.
        /// </summary>
        private void ApplyPrroFiscalData()
        {
            if (!ModuleRuntime.IsEnabled("native-prro") || _routingStoreId == null || !_canManagePrroRouting || !_prroFiscalDirty || _product.Id <= 0)
                return;
            var tax = ProductFiscalTaxGroupBox.SelectedItem as PrroFiscalTaxGroupChoice;
            var marking = ProductFiscalMarkingBox.SelectedItem as PrroFiscalMarkingChoice;
            _prroFiscalData.SaveProductSettings(new PrroProductFiscalSettings
            {
                StoreId = _routingStoreId.Value,
                ProductId = _product.Id,
                TaxGroupId = tax == null || tax.Inherit ? null : tax.TaxGroupId,
                InheritTaxGroup = tax == null || tax.Inherit,
                Uktzed = ProductFiscalUktzedBox.Text,
                InheritUktzed = ProductFiscalUktzedInheritBox.IsChecked == true,
                MarkingMode = marking?.Mode ?? "None",
                InheritMarkingMode = marking == null || marking.Inherit,
                Exists = true
            });
            _prroFiscalDirty = false;
        }

        /// <summary>
        /// For new products only, picking a category presets the MINI-T400 tax number from that
        /// category, or 2 when no category is selected; existing products keep their stored number.
        /// </summary>
        private void CategoryBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loading && _product.Id == 0)
            {
                var category = CategoryBox.SelectedItem as ProductCategory;
                var taxNumber = category?.MiniT400TaxNumber ?? 2;
                MiniT400TaxNumberBox.SelectedValue = taxNumber.ToString(CultureInfo.InvariantCulture);
            }
            if (ModuleRuntime.IsEnabled("native-prro") && IsLoaded)
            {
                UpdatePrroRouteHint();
                UpdateProductFiscalHint();
            }
        }

        /// <summary>
        /// Enter adds the typed barcode; marking the key handled keeps it from going further.
        /// </summary>
        private void BarcodeInputBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            AddBarcode(BarcodeInputBox.Text, true);
            e.Handled = true;
        }

        private void AddBarcodeButton_OnClick(object sender, RoutedEventArgs e) => AddBarcode(BarcodeInputBox.Text, true);

        /// <summary>
        /// Adds a trimmed barcode and ignores empty input. A code already on this product in any
        /// letter case ("abc" vs "ABC") is refused with an error. A code used by other products
        /// asks for confirmation, listing up to three of them. On refusal the input keeps its text
        /// selected; on success it is cleared. SaveButton_OnClick relies on that difference.
        /// </summary>
        private void AddBarcode(string? value, bool clearInput)
        {
            var code = (value ?? string.Empty).Trim();
            if (code.Length == 0) return;

            if (_barcodes.Any(x => string.Equals(x, code, StringComparison.OrdinalIgnoreCase)))
            {
                ErrorText.Text = "Такий штрихкод вже існує в цього товару.";
                if (clearInput)
                {
                    BarcodeInputBox.SelectAll();
                    BarcodeInputBox.Focus();
                }
                return;
            }

            // Excludes this product's own Id, so barcodes already stored on it are not reported as
            // duplicates of another product.
            var duplicate = _repository.GetProductsByBarcodeExact(code).Where(x => x.Id != _product.Id).ToList();

            if (duplicate.Count > 0)
            {
                var list = string.Join(", ", duplicate.Take(3).Select(x => $"«{x.Name}»"));
                var result = MessageBox.Show(
                    $"Такий штрихкод є у іншого товару, ви впевнені, що хочете його додати?\n\n{list}",
                    "Дубль штрихкоду",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes)
                {
                    if (clearInput)
                    {
                        BarcodeInputBox.SelectAll();
                        BarcodeInputBox.Focus();
                    }
                    return;
                }
            }

            _barcodes.Add(code);
            ErrorText.Text = string.Empty;
            if (clearInput)
            {
                BarcodeInputBox.Clear();
                BarcodeInputBox.Focus();
            }
        }

        private void RemoveBarcodeButton_OnClick(object sender, RoutedEventArgs e) => RemoveSelectedBarcode();
        private void RemoveBarcodeMenuItem_OnClick(object sender, RoutedEventArgs e) => RemoveSelectedBarcode();

        private void BarcodesGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete)
                return;
            RemoveSelectedBarcode();
            e.Handled = true;
        }

        /// <summary>
        /// Removes the selected string by equality; since case-insensitive duplicates are refused
        /// on add, this matches only the selected entry.
        /// </summary>
        private void RemoveSelectedBarcode()
        {
            if (BarcodesGrid.SelectedItem is string selected && !string.IsNullOrWhiteSpace(selected))
                _barcodes.Remove(selected);
        }

        /// <summary>
        /// Validates and saves in this order: pending barcode, name, the four numbers, then the tax
        /// group. Each failure shows a message, focuses the field and keeps the window open.
        /// </summary>
        private async void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            // A barcode left in the input box is added first. If it stays in the box (refused or
            // declined) or is not in the list afterwards, saving stops so the code is not silently
            // lost.
            if (!string.IsNullOrWhiteSpace(BarcodeInputBox.Text))
            {
                var pending = BarcodeInputBox.Text!.Trim();
                AddBarcode(pending, true);
                if (!string.IsNullOrWhiteSpace(BarcodeInputBox.Text) ||
                    !_barcodes.Any(x => string.Equals(x, pending, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
            }
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                ErrorText.Text = "Вкажіть назву товару.";
                NameBox.Focus();
                return;
            }
            // For services an empty cost parses as 0 here and is later stored as a null estimated
            // cost.
            if (!TryMoney(_product.IsService && string.IsNullOrWhiteSpace(PurchasePriceBox.Text) ? "0" : PurchasePriceBox.Text, out var purchase) || purchase < 0)
            {
                ErrorText.Text = "Перевірте собівартість. Значення не може бути від’ємним.";
                PurchasePriceBox.Focus();
                PurchasePriceBox.SelectAll();
                return;
            }
            if (!TryMoney(RetailPriceBox.Text, out var retail) || retail < 0)
            {
                ErrorText.Text = "Перевірте роздрібну ціну. Значення не може бути від’ємним.";
                RetailPriceBox.Focus();
                RetailPriceBox.SelectAll();
                return;
            }
            if (!TryMoney(MinimumPriceBox.Text, out var minimumPrice) || minimumPrice < 0)
            {
                ErrorText.Text = "Перевірте мінімальну ціну. Значення не може бути від’ємним.";
                MinimumPriceBox.Focus();
                MinimumPriceBox.SelectAll();
                return;
            }
            // Minimum stock uses the same decimal parser as the money fields.
            if (!TryMoney(MinimumStockBox.Text, out var minimumStock) || minimumStock < 0)
            {
                ErrorText.Text = "Перевірте мінімальний залишок. Значення не може бути від’ємним.";
                MinimumStockBox.Focus();
                MinimumStockBox.SelectAll();
                return;
            }

            var selectedCategory = CategoryBox.SelectedItem as ProductCategory;
            _product.Name = NameBox.Text.Trim();
            // New products save an empty InternalCode, so the previewed code is not written from
            // this form.
            _product.InternalCode = _product.Id > 0 ? InternalCodeBox.Text.Trim() : string.Empty;
            _product.Sku = SkuBox.Text.Trim();
            _product.CategoryId = selectedCategory is { Id: > 0 } ? selectedCategory.Id : null;
            _product.UnitName = UnitRules.Normalize(UnitBox.Text);
            _product.PurchasePrice = purchase;
            if (_product.IsService)
            {
                _product.ServiceEstimatedCost = string.IsNullOrWhiteSpace(PurchasePriceBox.Text) ? null : purchase;
                _product.ServicePriceOnSale = ServicePriceOnSaleBox.IsChecked == true;
                _product.ServiceDescription = ServiceDescriptionBox.Text ?? string.Empty;
            }
            // Services are rounded to two decimals half away from zero (10.005 becomes 10.01);
            // goods go through PricingRules' configured retail rounding.
            _product.RetailPrice = _product.IsService
                ? decimal.Round(retail, 2, MidpointRounding.AwayFromZero)
                : PricingRules.ToConfiguredRetailPrice(retail);
            // Shows the adjusted price at once, so the user sees it even if a later step stops the
            // save.
            RetailPriceBox.Text = _product.RetailPrice.ToString("0.00", CultureInfo.CurrentCulture);
            _product.MinimumPrice = minimumPrice;
            _product.MinimumStock = minimumStock;
            _product.IsActive = ActiveBox.IsChecked == true;
            // Weighted status follows the unit: measured units make the product weighted.
            _product.IsWeighted = UnitRules.IsMeasuredUnit(_product.UnitName);
            _product.Barcodes = _barcodes.ToList();
            // The tax number comes from the selected item's Tag, which must parse as an int and be
            // a valid group. By this point the other fields are already written onto _product.
            var selectedT400TaxItem = MiniT400TaxNumberBox.SelectedItem as ComboBoxItem;
            if (selectedT400TaxItem == null ||
                !int.TryParse(Convert.ToString(selectedT400TaxItem.Tag, CultureInfo.InvariantCulture), out var selectedT400TaxNumber) ||
                !MiniT400TaxGroups.IsValidTaxNumber(selectedT400TaxNumber))
            {
                ErrorText.Text = "Оберіть податкову групу від 1 до 5.";
                MiniT400TaxNumberBox.Focus();
                return;
            }
            _product.MiniT400TaxNumber = selectedT400TaxNumber;

            try
            {
                // The product is saved before the PRRO settings because those writes need a
                // positive product Id.
                _repository.Save(_product, _currentUser.Id);
                // A PRRO failure is reported separately and keeps the window open; the product
                // itself is already saved.
                try
                {
                    ApplyPrroRouting();
                    ApplyPrroFiscalData();
                }
                catch (Exception routingEx)
                {
                    ErrorText.Text = "Товар збережено, але налаштування Native ПРРО/фіскальних даних не змінено: " + routingEx.Message;
                    return;
                }
                // Offers the device price push only for products that existed when the window
                // opened, when the price changed by at least 0.005 (12.50 to 12.99 qualifies),
                // when MINI-T400 is enabled and when the user has rro.minit400.sync.
                if (_wasExistingProduct &&
                    Math.Abs(_originalRetailPrice - _product.RetailPrice) >= 0.005m &&
                    new MiniT400SettingsService().Load().Enabled && PermissionService.Has(_currentUser, "rro.minit400.sync"))
                {
                    if (MessageBox.Show($"Роздрібну ціну змінено з {_originalRetailPrice:N2}{LocalizationService.T(" грн на ")}{_product.RetailPrice:N2}{LocalizationService.T(" грн.\n\nОновити ціну цього товару в MINI-T400ME зараз?")}",
                        "Оновлення ціни MINI-T400ME", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                    {
                        // The push runs on a background task with Save disabled; finally
                        // re-enables it. A failure keeps the window open with a message that the
                        // price was saved locally.
                        SaveButton.IsEnabled = false;
                        try { MessageBox.Show(await Task.Run(() => new MiniT400Service().PushSingleProduct(_product.Id, _currentUser.Id)), "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Information); }
                        catch (Exception ex) { ErrorText.Text = "Товар і нову ціну в OutPOSt збережено, але MINI-T400ME не оновлено: " + ex.Message; return; }
                        finally { SaveButton.IsEnabled = true; }
                    }
                }
                DialogResult = true;
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 19)
            {
                ErrorText.Text = "Не вдалося зберегти штрихкод: дубль у цьому самому товарі.";
            }
            catch (Exception ex)
            {
                ErrorText.Text = "Не вдалося зберегти товар: " + ex.Message;
            }
        }

        /// <summary>
        /// Shared parser for the purchase price, retail price, minimum price and minimum stock
        /// boxes.
        /// </summary>
        private static bool TryMoney(string? text, out decimal value) => DecimalInput.TryParse(text, out value);

        /// <summary>
        /// Closes with a false result; nothing from this form is saved.
        /// </summary>
        private void CancelButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
