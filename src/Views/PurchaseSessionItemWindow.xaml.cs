/*
 * Drives a dialog that adds or edits one line of a purchase session. The line can be a new product
 * or an existing one, found by name, internal code or barcode. Text boxes for quantity, line
 * total, unit cost, markup and retail price recalculate each other through TextChanged handlers,
 * and the shared _syncing flag stops those handlers from feeding back into each other during
 * programmatic writes. When the purchase currency differs from the base currency, an extra
 * supplier-price box drives unit cost and total. The dialog also shows a stock-correction preview
 * and the price from the last posted purchase, which loads in the background. SaveButton_OnClick
 * validates every field, builds ResultItem and closes the dialog through CompleteDialog.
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
    public partial class PurchaseSessionItemWindow
    {
        /// <summary>
        /// Currency codes are normalized in the constructor, so the plain string comparisons
        /// between them elsewhere compare normalized codes.
        /// </summary>
        private readonly string _purchaseCurrency;
        private readonly string _purchaseBaseCurrency;
        private readonly decimal _purchaseExchangeRate;
        /// <summary>
        /// Supplier price in the purchase currency, or null when the box is empty, unparsable or
        /// negative; ApplyForeignPrice converts it into the base-currency unit cost.
        /// </summary>
        private decimal? _foreignInputCost;
        /// <summary>
        /// Stays null unless the purchase currency differs from the base currency, and every
        /// foreign-currency method returns early while it is null.
        /// </summary>
        private TextBox _currencyCostBox;
        /// <summary>
        /// Set only while SetForeignPriceText writes the supplier-price box, so that write does not
        /// reparse the text and trigger a recalculation.
        /// </summary>
        private bool _settingForeignPrice;
        private readonly User _currentUser;
        private readonly PurchaseItem _source;
        private readonly bool _useCurrentRetailPriceForExistingProducts;
        private long _productId;
        private decimal _currentRetailPrice;
        /// <summary>
        /// Set around programmatic writes to the editor boxes so their TextChanged handlers skip
        /// and do not start a second round of recalculation.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// True after the user types a retail price that has not yet been normalized on losing
        /// focus; while it is set, Save derives markup from the price instead of reading MarkupBox.
        /// </summary>
        private bool _newPriceEditedManually;
        /// <summary>
        /// Marks a retail price the user typed. Pricing normalization then applies even when the
        /// existing retail price is otherwise being kept.
        /// </summary>
        private bool _retailPriceExplicitlyEdited;
        /// <summary>
        /// When true, cost changes recompute markup from the fixed retail price; when false, they
        /// recompute retail price from markup.
        /// </summary>
        private bool _preserveExistingRetailPrice;
        /// <summary>
        /// Book stock figure used both by the reconciliation preview and as BookStockQuantity in
        /// the saved item.
        /// </summary>
        private decimal? _bookStockQuantity;
        /// <summary>
        /// Guards CompleteDialog against running twice and stops the deferred initial focus once
        /// the dialog is closing.
        /// </summary>
        private bool _dialogCompletionStarted;
        /// <summary>
        /// Incremented by each history load and on close; a load whose captured value no longer
        /// matches discards its result.
        /// </summary>
        private int _lastPurchaseGeneration;
        private readonly bool _modernInterface;

        /// <summary>
        /// Builds the supplier-price card only for a foreign purchase currency. It places the card
        /// in a new header row, makes unit cost and total read-only because they become derived
        /// values, and wires the supplier box so each edit re-derives cost, total and price.
        /// </summary>
        private void InitializeForeignCurrencyPrice()
        {
            if (_purchaseCurrency == _purchaseBaseCurrency)
                return;

            // Two auto rows are added so that row 1 exists for the cost card.
            ItemEditorHeaderGrid.RowDefinitions.Add(
                new RowDefinition { Height = GridLength.Auto });
            ItemEditorHeaderGrid.RowDefinitions.Add(
                new RowDefinition { Height = GridLength.Auto });

            Grid costPanel = new Grid();
            costPanel.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            costPanel.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(160) });
            costPanel.ColumnDefinitions.Add(
                new ColumnDefinition());

            TextBlock costLabel = ModernWorkspaceUi.Text(
                "Ціна постачальника, " + _purchaseCurrency,
                13,
                true,
                "TextBrush");
            costLabel.Margin = new Thickness(0, 0, 12, 0);
            costPanel.Children.Add(costLabel);

            _currencyCostBox = new TextBox
            {
                MinHeight = 34,
                Padding = new Thickness(8, 4, 8, 4),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_currencyCostBox, 1);
            costPanel.Children.Add(_currencyCostBox);

            TextBlock rateLabel = ModernWorkspaceUi.Text(
                "1 " + _purchaseCurrency + " = " +
                _purchaseExchangeRate.ToString("0.######", CultureInfo.CurrentCulture) +
                " " + _purchaseBaseCurrency +
                "\nСобівартість і роздрібні ціни — у базовій валюті",
                12,
                false,
                "MutedBrush",
                false);
            rateLabel.Margin = new Thickness(14, 0, 0, 0);
            Grid.SetColumn(rateLabel, 2);
            costPanel.Children.Add(rateLabel);

            System.Windows.Controls.Border costCard = ModernWorkspaceUi.Surface(costPanel, 10);
            costCard.Margin = new Thickness(0, 8, 0, 2);
            Grid.SetRow(costCard, 1);
            Grid.SetColumnSpan(costCard, 2);
            ItemEditorHeaderGrid.Children.Add(costCard);

            // In foreign mode the base-currency cost fields cannot be typed into directly; they
            // only reflect the converted supplier price.
            UnitCostBox.IsReadOnly = true;
            PurchaseTotalBox.IsReadOnly = true;
            UnitCostBox.ToolTip =
                "Перераховано з ціни постачальника за збереженим курсом сесії.";
            UnitCostBox.Background = ModernWorkspaceUi.Brush("ReadOnlyFieldBrush");
            PurchaseTotalBox.Background = ModernWorkspaceUi.Brush("ReadOnlyFieldBrush");

            ((TextBlock)UnitCostPanel.Children[0]).Text =
                "Закупівельна ціна / од., " + _purchaseBaseCurrency;
            ((TextBlock)PurchaseTotalPanel.Children[0]).Text =
                "Сума закупівлі, " + _purchaseBaseCurrency;

            // Restores the saved supplier price when editing an existing line; a new line starts
            // empty, which converts to a unit cost of 0.
            _foreignInputCost = _source?.ForeignUnitCost;
            SetForeignPriceText();
            // Unit cost becomes the fixed side, so quantity changes recalculate the total rather
            // than the unit cost.
            _totalDrivesUnitCost = false;
            _currencyCostBox.TextChanged += delegate
            {
                if (_settingForeignPrice || _syncing)
                    return;
                // Unparsable or negative input clears the foreign price instead of keeping a stale
                // value; ApplyForeignPrice then writes a unit cost of 0.
                _foreignInputCost = TryDecimal(_currencyCostBox.Text, out var value) && value >= 0
                    ? value
                    : (decimal?)null;
                ApplyForeignPrice();
            };
            // Applies the initial conversion at once, so the cost fields loaded from the source
            // match the supplier price and the session rate.
            ApplyForeignPrice();
        }

        /// <summary>
        /// Writes the supplier price back into its box, using up to six decimals, with the guard
        /// flag raised so the box's own TextChanged handler ignores the write.
        /// </summary>
        private void SetForeignPriceText()
        {
            if (_currencyCostBox == null)
                return;
            _settingForeignPrice = true;
            _currencyCostBox.Text = _foreignInputCost.HasValue
                ? _foreignInputCost.Value.ToString("0.######", CultureInfo.CurrentCulture)
                : "";
            _settingForeignPrice = false;
        }
        /// <summary>
        /// Converts the supplier price to base currency, writes it as unit cost, then recalculates
        /// the total and the retail side. If the conversion throws, the supplier price is cleared
        /// and the message is shown instead of propagating.
        /// </summary>
        private void ApplyForeignPrice()
        {
            if (_currencyCostBox == null)
                return;
            try
            {
                decimal baseCost = _foreignInputCost.HasValue
                    ? PurchaseCurrency.ToBase(
                        _foreignInputCost.Value,
                        _purchaseCurrency,
                        _purchaseExchangeRate,
                        _purchaseBaseCurrency)
                    : 0;
                // The unit-cost write is wrapped in _syncing, so UnitCostBox_OnTextChanged skips;
                // the total and price refresh follow explicitly below.
                _syncing = true;
                UnitCostBox.Text = baseCost.ToString("0.####", CultureInfo.CurrentCulture);
                _syncing = false;
                _totalDrivesUnitCost = false;
                RecalculateTotalFromUnitCost();
                RefreshPriceAfterCostChange();
            }
            catch (Exception error)
            {
                // Clears _syncing in case the exception came after it was raised, so later user
                // edits are not silently ignored.
                _syncing = false;
                _foreignInputCost = null;
                ErrorText.Text = error.Message;
            }
        }
        /// <summary>
        /// Called after a product is chosen. The saved supplier price is reused only if the chosen
        /// product is the one this line was opened with; otherwise the box is cleared and the unit
        /// cost drops to 0 until a new supplier price is typed.
        /// </summary>
        private void RefreshForeignCurrencyProduct()
        {
            if (_currencyCostBox == null || _settingForeignPrice)
                return;
            _foreignInputCost = _source != null && _source.ProductId == _productId
                ? _source.ForeignUnitCost
                : null;
            SetForeignPriceText();
            ApplyForeignPrice();
        }

        /// <summary>
        /// Puts the supplier-price box first in the arrow-key navigation list when it exists, and
        /// otherwise returns the list unchanged.
        /// </summary>
        private Control[] CurrencyFieldTargets(Control[] controls)
        {
            if (_currencyCostBox == null)
                return controls;

            return new Control[] { _currencyCostBox }.Concat(controls).ToArray();
        }

        /// <summary>
        /// Stays null until a successful save; callers read it after the dialog returns true.
        /// </summary>
        public PurchaseItem ResultItem { get; private set; }
        private readonly ProductRepository _productRepository = new ProductRepository();
        private readonly ObservableCollection<string> _barcodes = new ObservableCollection<string>();
        /// <summary>
        /// Records which of line total and unit cost the user last typed. When quantity changes,
        /// that value stays fixed and the other one is recalculated.
        /// </summary>
        private bool _totalDrivesUnitCost = true;
        /// <summary>
        /// Index of the barcode shown in the viewer; -1 means the list is empty.
        /// </summary>
        private int _barcodeIndex = -1;
        private bool _initialNameFocusScheduled;

        /// <summary>
        /// Completes when the last-purchase history load finishes; it is replaced each time a
        /// different product is loaded.
        /// </summary>
        public Task LastPurchaseLoad { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// Uses the current accounting currency as both purchase and base currency at a rate of 1,
        /// so the foreign-price section is never built.
        /// </summary>
        public PurchaseSessionItemWindow(User currentUser, PurchaseItem source = null)
            : this(currentUser, source, AccountingCurrency.CurrentCode, 1m)
        {
        }

        /// <summary>
        /// Defers the first focus to Input priority, after rendering. It runs once, and not if the
        /// dialog is already closing, hidden or inactive. It also does nothing if focus already
        /// sits on some other control, so a field the user has entered is not taken over.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            if (_initialNameFocusScheduled)
                return;
            _initialNameFocusScheduled = true;
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(() =>
                {
                    if (_dialogCompletionStarted || !IsVisible || !IsActive)
                        return;
                    if (Keyboard.FocusedElement is Control currentFocus &&
                        currentFocus != this &&
                        !NameBox.IsKeyboardFocusWithin)
                        return;
                    NameBox.Focus();
                    Keyboard.Focus(NameBox);
                    NameBox.SelectAll();
                }));
        }

        /// <summary>
        /// Defines the Up/Down navigation order; buttons and the code box are left out, so arrows
        /// move only between data fields.
        /// </summary>
        private Control[] EditorFieldTargets()
        {
            return CurrencyFieldTargets(new Control[]
            {
                NameBox, BarcodeBox, SkuBox, CategoryBox, QuantityBox, UnitBox,
                PurchaseTotalBox, UnitCostBox, MarkupBox, NewPriceBox, ActualStockBox,
                MiniT400TaxNumberBox, BarcodeDisplayBox
            });
        }

        /// <summary>
        /// Returns the next focusable field in the given direction and wraps at both ends. For
        /// example, with 14 fields, index 13 moving +1 lands on 0. It returns null for an unknown
        /// control or a direction other than ±1, and after a full cycle with nothing focusable.
        /// </summary>
        private Control NextEditorField(Control current, int direction)
        {
            Control[] fields = EditorFieldTargets();
            int index = Array.IndexOf(fields, current);
            if (index < 0 || (direction != -1 && direction != 1))
                return null;
            for (int step = 0; step < fields.Length; step++)
            {
                index = (index + direction + fields.Length) % fields.Length;
                if (CanFocusField(fields[index]))
                    return fields[index];
            }
            return null;
        }

        /// <summary>
        /// Assigns tab indexes in visual order and skips a null supplier box. Read-only text boxes
        /// are removed from the tab order, except BarcodeDisplayBox, which stays reachable so its
        /// arrow keys can page through barcodes. It is run again on each Tab press because
        /// read-only state changes at run time.
        /// </summary>
        private void ConfigureEditorTabOrder()
        {
            Control[] order =
            {
                _currencyCostBox, NameBox, BarcodeBox, AddBarcodeButton, CodeBox, SkuBox,
                ChooseExistingButton, CategoryBox, CategoriesButton, QuantityBox, UnitBox,
                PurchaseTotalBox, CurrentPriceBox, UnitCostBox, MarkupBox, NewPriceBox,
                ActualStockBox, MiniT400TaxNumberBox, PreviousBarcodeButton, BarcodeDisplayBox,
                NextBarcodeButton, RemoveBarcodeButton, CancelButton, SaveButton
            };
            int tabIndex = 0;
            foreach (Control control in order.Where(value => value != null))
            {
                KeyboardNavigation.SetTabIndex(control, tabIndex++);
                if (control is TextBox textBox)
                    textBox.IsTabStop = !textBox.IsReadOnly || textBox == BarcodeDisplayBox;
            }
        }

        public PurchaseSessionItemWindow(
            User currentUser,
            PurchaseItem source,
            string currencyCode,
            decimal exchangeRate,
            string baseCurrencyCode = null)
        {
            // Checks the user and the edit permission before building any UI, so an unauthorized
            // user never gets a half-initialized window.
            _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
            PermissionService.Demand(_currentUser, "purchases.edit", "редагування позиції закупівельної сесії");
            _source = source;
            _purchaseBaseCurrency = PurchaseCurrency.Normalize(
                baseCurrencyCode ?? AccountingCurrency.CurrentCode);
            _purchaseCurrency = PurchaseCurrency.Normalize(currencyCode);
            _purchaseExchangeRate = exchangeRate;
            // Validates the rate against the normalized currencies before any field uses it for
            // conversion.
            PurchaseCurrency.ValidateRate(
                _purchaseCurrency,
                _purchaseExchangeRate,
                _purchaseBaseCurrency);
            _useCurrentRetailPriceForExistingProducts =
                new PurchasePostingSettingsRepository().UseCurrentRetailPriceForExistingProducts;
            // The steps below depend on their order. Categories must exist before LoadSource
            // selects one. LoadSource fills the cost fields that InitializeForeignCurrencyPrice
            // may overwrite. The supplier box must exist before the tab order is built. _productId
            // must be set before the history load starts.
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            CategoriesButton.IsEnabled = PermissionService.Has(_currentUser, "categories.manage");
            UnitBox.ItemsSource = UnitRules.CommonUnits;
            _barcodes.CollectionChanged += (s, e) => RefreshBarcodeViewer();
            LoadCategories();
            LoadSource();
            InitializeForeignCurrencyPrice();
            ConfigureEditorTabOrder();
            LastPurchaseLoad = RefreshLastPurchaseAsync(_productId);
            // Invalidates any history load still running, so its continuation does not touch a
            // closed window.
            Closed += (s, e) => _lastPurchaseGeneration++;
            Loaded += delegate
            {
                if (_modernInterface)
                    FitToWorkArea();
                NameBox.Focus();
                NameBox.SelectAll();
            };
        }

        /// <summary>
        /// Applies sizing and brushes that both interface modes share, then returns early unless
        /// the modern interface is active, which gets extra styling, compact layout and icon
        /// buttons.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            TextBox[] inputs = new TextBox[]
            {
                NameBox, BarcodeBox, CodeBox, SkuBox, QuantityBox, PurchaseTotalBox,
                CurrentPriceBox, NewPriceBox, UnitCostBox, MarkupBox, BarcodeDisplayBox,
                ActualStockBox
            };
            foreach (TextBox input in inputs)
            {
                input.Height = 38;
                input.Padding = new Thickness(9, 4, 9, 4);
                input.VerticalContentAlignment = VerticalAlignment.Center;
                input.Foreground = FindResource("TextBrush") as Brush;
                input.CaretBrush = FindResource("TextBrush") as Brush;
            }
            System.Windows.Media.Color panel =
                ((SolidColorBrush)FindResource("PanelBrush")).Color;
            System.Windows.Media.Color success =
                ((SolidColorBrush)FindResource("SuccessBrush")).Color;
            // Tints the new-price box with 93% panel color and 7% success color per channel,
            // truncated to a byte; for example, panel R 255 with success R 0 gives 237.
            NewPriceBox.Background = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(
                    (byte)(panel.R * .93 + success.R * .07),
                    (byte)(panel.G * .93 + success.G * .07),
                    (byte)(panel.B * .93 + success.B * .07)));
            if (!_modernInterface)
                return;

            Background = FindResource("BgBrush") as Brush;
            MinHeight = 500;
            MinWidth = 760;
            ItemEditorPage.Margin = new Thickness(8, 4, 8, 6);
            ItemEditorPage.Background = FindResource("BgBrush") as Brush;
            ItemEditorTitleText.Style =
                FindResource("ModernPageTitleTextStyle") as Style;
            ItemEditorTitleText.FontSize = 18;
            ModernCompactUi.SingleLine(ItemEditorTitleText);
            StateText.Style = FindResource("ModernCaptionTextStyle") as Style;
            StateText.FontSize = 11;
            ModernCompactUi.SingleLine(StateText);
            KeyboardHintText.FontSize = 11;
            KeyboardHintText.Margin = new Thickness(8, 2, 0, 0);
            ItemEditorPage.RowDefinitions[1].Height = new GridLength(4);
            ItemEditorFooterGrid.Margin = new Thickness(0, 4, 0, 0);
            ItemEditorFormCard.Background = FindResource("PanelBrush") as Brush;
            ItemEditorFormCard.BorderBrush = FindResource("BorderBrush") as Brush;
            ItemEditorFormCard.BorderThickness = new Thickness(1);
            ItemEditorFormCard.CornerRadius = new CornerRadius(8);
            ItemEditorFormCard.Padding = new Thickness(8);
            AddBarcodeButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ChooseExistingButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CategoriesButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            PreviousBarcodeButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            NextBarcodeButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RemoveBarcodeButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SaveButton.Style = FindResource("ModernButtonStyle") as Style;
            foreach (TextBox input in inputs)
                input.Style = FindResource("ModernTextBoxStyle") as Style;
            AddBarcodeButton.Content = ModernUi.IconContent("\uE710", LocalizationService.T("Додати"));
            ChooseExistingButton.Content = ModernUi.IconContent("\uE721", LocalizationService.T("Знайти товар"));
            CategoriesButton.Content = ModernUi.IconContent("\uE8FD", LocalizationService.T("Категорії"));
            RemoveBarcodeButton.Content = ModernUi.IconContent("\uE74D", LocalizationService.T("Видалити"));
            CancelButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Скасувати"));
            SaveButton.Content = ModernUi.IconContent("\uE710", LocalizationService.T("Додати в сесію"));
            ModernCompactUi.Buttons(
                AddBarcodeButton, ChooseExistingButton, CategoriesButton,
                PreviousBarcodeButton, NextBarcodeButton, RemoveBarcodeButton,
                CancelButton, SaveButton);
            AddBarcodeButton.Margin = new Thickness(6, 0, 0, 0);
            RemoveBarcodeButton.Margin = new Thickness(6, 0, 0, 0);
            SaveButton.Margin = new Thickness(0);
            ActualStockHintText.ToolTip =
                "Заповнюйте лише коли фактичний залишок відрізняється.";
            TaxGroupHintText.ToolTip =
                "Для нового товару береться правило категорії або податкова група 2.";
        }

        /// <summary>
        /// Converts the monitor's working area from device pixels to WPF units with the composition
        /// target's transform, then clamps the window into it; it does nothing before the window
        /// has a presentation source.
        /// </summary>
        private void FitToWorkArea()
        {
            PresentationSource source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget == null)
                return;
            System.Drawing.Rectangle area = System.Windows.Forms.Screen
                .FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle)
                .WorkingArea;
            Matrix toDevice = source.CompositionTarget.TransformFromDevice;
            Point topLeft = toDevice.Transform(new Point(area.Left, area.Top));
            Point bottomRight = toDevice.Transform(new Point(area.Right, area.Bottom));
            FitToAvailableArea(new Rect(topLeft, bottomRight));
        }

        /// <summary>
        /// Shrinks size limits and size to the area minus a 12-unit margin, then clamps position so
        /// a 6-unit gap stays on each side. For example, in an area 0..1366 wide with Width 1354
        /// and Left 100, Left becomes max(6, min(100, 6)) = 6. Both limits are floored at 1.
        /// </summary>
        private void FitToAvailableArea(Rect area)
        {
            double maxWidth = Math.Max(1, area.Width - 12);
            double maxHeight = Math.Max(1, area.Height - 12);
            MinWidth = Math.Min(MinWidth, maxWidth);
            MinHeight = Math.Min(MinHeight, maxHeight);
            Width = Math.Min(Width, maxWidth);
            Height = Math.Min(Height, maxHeight);
            Left = Math.Max(area.Left + 6, Math.Min(Left, area.Right - Width - 6));
            Top = Math.Max(area.Top + 6, Math.Min(Top, area.Bottom - Height - 6));
        }

        /// <summary>
        /// Reloads categories with a placeholder of Id 0 at the head; a null selection selects the
        /// placeholder, meaning no category.
        /// </summary>
        private void LoadCategories(long? selectedId = null)
        {
            List<ProductCategory> categories = _productRepository.GetCategories();
            categories.Insert(0, new ProductCategory { Id = 0, Name = LocalizationService.T("— без групи —") });
            CategoryBox.ItemsSource = categories;
            CategoryBox.SelectedValue = selectedId ?? 0L;
        }

        /// <summary>
        /// Fills the form either with defaults for a blank new line or from the saved line. All
        /// writes happen under _syncing so no recalculation handler fires; the stock preview is
        /// refreshed once at the end.
        /// </summary>
        private void LoadSource()
        {
            _syncing = true;
            try
            {
                _barcodes.Clear();
                if (_source == null)
                {
                    _productId = 0;
                    _preserveExistingRetailPrice = false;
                    _retailPriceExplicitlyEdited = false;
                    _barcodeIndex = -1;
                    RefreshBarcodeViewer();
                    // Only peeks at the next internal code; the code is reserved at save time, so
                    // cancelling the dialog does not consume one.
                    CodeBox.Text = _productRepository.PeekNextInternalCode();
                    QuantityBox.Text = "1";
                    UnitBox.Text = "шт";
                    UnitCostBox.Text = "0";
                    PurchaseTotalBox.Text = "0,00";
                    CurrentPriceBox.Text = "0,00";
                    MarkupBox.Text = ((30)).ToString("0.##", CultureInfo.CurrentCulture);
                    NewPriceBox.Text = "0,00";
                    MiniT400TaxNumberBox.SelectedValue = 2.ToString(CultureInfo.InvariantCulture);
                    SetStockSnapshot(0, null);
                    StateText.Text = "Новий товар · код буде зарезервовано після додавання · націнка за замовчуванням 30%";
                    SetMasterFieldsEditable(true);
                    return;
                }
                _productId = _source.ProductId;
                _currentRetailPrice = _source.CurrentRetailPrice;
                // Existing products keep their current retail price only when the posting setting
                // asks for it; new products always price from markup.
                _preserveExistingRetailPrice = _useCurrentRetailPriceForExistingProducts &&
                                               _productId > 0;
                _retailPriceExplicitlyEdited = false;
                UiLocalizationBehavior.SetDataText(CodeBox, _source.InternalCode ?? string.Empty);
                foreach (string barcode in NormalizeBarcodes(_source.Barcodes, _source.Barcode))
                    _barcodes.Add(barcode);
                _barcodeIndex = _barcodes.Count > 0 ? 0 : -1;
                RefreshBarcodeViewer();
                UiLocalizationBehavior.SetDataText(NameBox, _source.ProductName ?? string.Empty);
                UiLocalizationBehavior.SetDataText(SkuBox, _source.Sku ?? string.Empty);
                LoadCategories(_source.CategoryId);
                UnitBox.Text = string.IsNullOrWhiteSpace(_source.UnitName) ? "шт" : _source.UnitName;
                QuantityBox.Text = _source.Quantity.ToString("0.###", CultureInfo.CurrentCulture);
                UnitCostBox.Text = _source.UnitCost.ToString("0.####", CultureInfo.CurrentCulture);
                PurchaseTotalBox.Text = _source.LineTotal.ToString("0.00", CultureInfo.CurrentCulture);
                CurrentPriceBox.Text = _source.CurrentRetailPrice.ToString("0.00", CultureInfo.CurrentCulture);
                MarkupBox.Text = _source.MarkupPercent.ToString("0.##", CultureInfo.CurrentCulture);
                NewPriceBox.Text = _source.RetailPrice.ToString("0.00", CultureInfo.CurrentCulture);
                SelectMiniT400TaxNumber(_source.MiniT400TaxNumber);
                // A stored correction with differing book and actual quantities is kept as it is.
                // Without one, an existing product shows its live stock from the database, falling
                // back to the stored book quantity and then to 0.
                if (_source.BookStockQuantity.HasValue &&
                    _source.ActualStockQuantity.HasValue &&
                    _source.BookStockQuantity.Value != _source.ActualStockQuantity.Value)
                {
                    SetStockSnapshot(_source.BookStockQuantity.Value, _source.ActualStockQuantity);
                }
                else if (_productId > 0)
                {
                    Product product = _productRepository.GetById(_productId);
                    decimal bookStock = product?.StockQuantity ?? _source.BookStockQuantity ?? 0;
                    SetStockSnapshot(bookStock, null);
                }
                else
                {
                    decimal bookStock = _source.BookStockQuantity ?? 0;
                    SetStockSnapshot(bookStock, null);
                }
                StateText.Text = _productId > 0
                    ? "Існуючий товар · дані знайдено в базі"
                    : "Новий товар · ще не доданий у загальну базу";
                // Changes the save button caption so an existing session line reads as an update
                // rather than an addition.
                SaveButton.Content = "Зберегти позицію";
                SetMasterFieldsEditable(_productId <= 0);
            }
            finally
            {
                _syncing = false;
                RefreshStockReconciliationPreview();
            }
        }

        /// <summary>
        /// Locks SKU, category, unit and category management for products already in the database;
        /// the name stays editable in both cases.
        /// </summary>
        private void SetMasterFieldsEditable(bool editable)
        {
            NameBox.IsReadOnly = false;
            SkuBox.IsReadOnly = !editable;
            CategoryBox.IsEnabled = editable;
            UnitBox.IsEnabled = editable;
            CategoriesButton.IsEnabled = editable;
        }

        /// <summary>
        /// Stores the book quantity and shows it; a null actual quantity leaves the correction box
        /// empty, meaning no correction.
        /// </summary>
        private void SetStockSnapshot(decimal bookQuantity, decimal? actualQuantity)
        {
            _bookStockQuantity = bookQuantity;
            BookStockText.Text = "За обліком: " + bookQuantity.ToString("0.###", CultureInfo.CurrentCulture);
            ActualStockBox.Text = actualQuantity.HasValue
                ? actualQuantity.Value.ToString("0.###", CultureInfo.CurrentCulture)
                : string.Empty;
        }

        private void ActualStockBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_syncing)
                return;
            RefreshStockReconciliationPreview();
        }

        /// <summary>
        /// Evaluates the typed actual stock against the book quantity and shows one of several
        /// states: no correction, invalid input, policy error, zero difference, or a normal or
        /// high-risk correction. The null checks let it run before the named elements are assigned.
        /// In the modern interface, the preview is collapsed while the box is empty.
        /// </summary>
        private void RefreshStockReconciliationPreview()
        {
            if (StockReconciliationPreviewText == null ||
                StockReconciliationPreviewBorder == null)
                return;
            if (_modernInterface)
                StockReconciliationPreviewBorder.Visibility =
                    string.IsNullOrWhiteSpace(ActualStockBox?.Text)
                        ? Visibility.Collapsed
                        : Visibility.Visible;

            // The unit falls back to a default when UnitBox does not exist yet, and the policy
            // uses it when judging the quantity.
            string unit = UnitRules.Normalize(UnitBox != null ? UnitBox.Text : "шт");
            if (ActualStockBox == null || string.IsNullOrWhiteSpace(ActualStockBox.Text))
            {
                StockReconciliationPreviewText.Text = "Корекція залишку не застосовується.";
                SetReconciliationPreviewStyle("MutedBrush", "SubtlePanelBrush", false);
                return;
            }
            if (!TryDecimal(ActualStockBox.Text, out decimal typedActual))
            {
                StockReconciliationPreviewText.Text = "Введіть коректний фактичний залишок.";
                SetReconciliationPreviewStyle("ErrorBrush", "SubtlePanelBrush", true);
                return;
            }

            // _bookStockQuantity is expected to be set here, because the snapshot is taken in
            // LoadSource before any preview; the message text below reads .Value from it.
            PurchaseReconciliationAssessment assessment =
                PurchaseReconciliationSafetyPolicy.Evaluate(
                    _bookStockQuantity,
                    typedActual,
                    unit);
            if (!assessment.IsValid)
            {
                StockReconciliationPreviewText.Text = assessment.ValidationError;
                SetReconciliationPreviewStyle("ErrorBrush", "SubtlePanelBrush", true);
                return;
            }
            if (!assessment.HasReconciliation)
            {
                StockReconciliationPreviewText.Text =
                    "Корекція: 0 " + unit + ". Обліковий і фактичний залишки однакові.";
                SetReconciliationPreviewStyle("MutedBrush", "SubtlePanelBrush", false);
                return;
            }

            StockReconciliationPreviewText.Text =
                (assessment.IsHighRisk ? "УВАГА: дуже велика складська корекція.\n" : "Складська корекція.\n") +
                "Облік " + _bookStockQuantity.Value.ToString("0.###", CultureInfo.CurrentCulture) +
                " → факт " + typedActual.ToString("0.###", CultureInfo.CurrentCulture) + "; " +
                "зміна " + PurchaseReconciliationSafetyPolicy.FormatSigned(assessment.Difference) + " " + unit + "." +
                (assessment.IsHighRisk ? "\n" + assessment.RiskReason : string.Empty);
            SetReconciliationPreviewStyle(
                assessment.IsHighRisk ? "WarningTextBrush" : "InfoTextBrush",
                assessment.IsHighRisk ? "WarningBrush" : "InfoBrush",
                assessment.IsHighRisk);
        }

        /// <summary>
        /// Uses resource references rather than fixed brushes, so the colors follow any later theme
        /// resource change.
        /// </summary>
        private void SetReconciliationPreviewStyle(
            string foregroundResource,
            string backgroundResource,
            bool bold)
        {
            StockReconciliationPreviewText.SetResourceReference(TextBlock.ForegroundProperty, foregroundResource);
            StockReconciliationPreviewBorder.SetResourceReference(Border.BackgroundProperty, backgroundResource);
            StockReconciliationPreviewText.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
        }
        /// <summary>
        /// Enter in the barcode box may auto-load an existing product; the Add button never does,
        /// which keeps the two paths distinct.
        /// </summary>
        private void BarcodeBox_OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Return)
                return;
            ResolveOrAddBarcode(allowAutoResolve: true);
            e.Handled = true;
        }

        private void AddBarcodeButton_OnClick(object sender, RoutedEventArgs e)
        {
            ResolveOrAddBarcode(allowAutoResolve: false);
        }

        /// <summary>
        /// Adds the typed barcode after several checks. A case-insensitive duplicate on this item
        /// is rejected. A match with another product's internal code is either auto-loaded or
        /// reported as an error. A match with other products' barcodes is either auto-loaded or
        /// needs confirmation. Auto-loading happens only when the caller allows it, the line is a
        /// new product and the name is still empty.
        /// </summary>
        private void ResolveOrAddBarcode(bool allowAutoResolve)
        {
            ErrorText.Text = string.Empty;
            string code = (BarcodeBox.Text ?? string.Empty).Trim();
            if (code.Length == 0)
                return;
            if (_barcodes.Any(x => string.Equals(x, code, StringComparison.OrdinalIgnoreCase)))
            {
                ErrorText.Text = "Такий штрихкод вже існує в цього товару.";
                BarcodeBox.SelectAll();
                BarcodeBox.Focus();
                return;
            }

            // Internal codes are checked first, so a scanned code equal to another product's
            // internal code is never stored as a barcode.
            Product exactInternal = _productRepository.GetByInternalCodeExact(code);
            if (exactInternal != null && exactInternal.Id != _productId)
            {
                if (allowAutoResolve && _productId <= 0 && string.IsNullOrWhiteSpace(NameBox.Text))
                {
                    LoadExistingProduct(exactInternal);
                    StateText.Text = "Існуючий товар підтягнуто за кодом " + code;
                    BarcodeBox.Clear();
                    QuantityBox.Focus();
                    QuantityBox.SelectAll();
                    return;
                }
                UiLocalizationBehavior.SetDataText(
                    ErrorText,
                    LocalizationService.T("Це 5-значний код іншого товару «") + exactInternal.Name + "».");
                BarcodeBox.SelectAll();
                BarcodeBox.Focus();
                return;
            }

            // Excludes the current product, so its own barcodes are not treated as conflicts.
            List<Product> matches = _productRepository.GetProductsByBarcodeExact(code)
                .Where(x => x.Id != _productId)
                .ToList();
            if (matches.Count > 0)
            {
                if (allowAutoResolve && _productId <= 0 && string.IsNullOrWhiteSpace(NameBox.Text))
                {
                    if (matches.Count == 1)
                    {
                        LoadExistingProduct(matches[0]);
                        StateText.Text = "Існуючий товар підтягнуто за штрихкодом " + code;
                    }
                    else
                    {
                        // Several products share the barcode, so the user picks one. If the picker
                        // is cancelled, the barcode box is still cleared and nothing is added.
                        var picker = new ProductPickerWindow(
                            null, code, true) { Owner = this };
                        if (picker.ShowDialog() == true && picker.SelectedProduct != null)
                            LoadExistingProduct(picker.SelectedProduct);
                    }
                    BarcodeBox.Clear();
                    QuantityBox.Focus();
                    QuantityBox.SelectAll();
                    return;
                }
                // The confirmation lists at most three conflicting product names.
                string names = string.Join(", ", matches.Take(3).Select(x => "«" + x.Name + "»"));
                var answer = MessageBox.Show(
                    "Такий штрихкод є у іншого товару, ви впевнені, що хочете його додати?\n\n" + names,
                    "Дубль штрихкоду",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (answer != MessageBoxResult.Yes)
                {
                    BarcodeBox.SelectAll();
                    BarcodeBox.Focus();
                    return;
                }
            }

            // The new barcode becomes the one shown in the viewer.
            _barcodes.Add(code);
            _barcodeIndex = _barcodes.Count - 1;
            RefreshBarcodeViewer();
            BarcodeBox.Clear();
            BarcodeBox.Focus();
        }

        private void PreviousBarcodeButton_OnClick(object sender, RoutedEventArgs e)
        {
            MoveBarcode(-1);
        }

        private void NextBarcodeButton_OnClick(object sender, RoutedEventArgs e)
        {
            MoveBarcode(1);
        }

        private void RemoveBarcodeButton_OnClick(object sender, RoutedEventArgs e)
        {
            RemoveSelectedBarcode();
        }

        /// <summary>
        /// Steps through barcodes cyclically; for example, with 3 barcodes, moving -1 from index 0
        /// goes to 2. It does nothing on an empty list.
        /// </summary>
        private void MoveBarcode(int direction)
        {
            if (_barcodes.Count == 0)
                return;
            _barcodeIndex += direction;
            if (_barcodeIndex < 0)
                _barcodeIndex = _barcodes.Count - 1;
            if (_barcodeIndex >= _barcodes.Count)
                _barcodeIndex = 0;
            RefreshBarcodeViewer();
        }

        /// <summary>
        /// Called on every collection change and after each index move. It brings an out-of-range
        /// index back to the last barcode, and it turns off the Previous and Next buttons unless
        /// there are at least two barcodes.
        /// </summary>
        private void RefreshBarcodeViewer()
        {
            if (BarcodeDisplayBox == null)
                return;
            if (_barcodes.Count == 0)
            {
                _barcodeIndex = -1;
                BarcodeDisplayBox.Text = LocalizationService.T("— немає —");
                BarcodeIndexText.Text = "0 / 0";
                PreviousBarcodeButton.IsEnabled = false;
                NextBarcodeButton.IsEnabled = false;
                RemoveBarcodeButton.IsEnabled = false;
                return;
            }
            if (_barcodeIndex < 0 || _barcodeIndex >= _barcodes.Count)
                _barcodeIndex = _barcodes.Count - 1;
            BarcodeDisplayBox.Text = _barcodes[_barcodeIndex];
            BarcodeIndexText.Text = (_barcodeIndex + 1) + " / " + _barcodes.Count;
            PreviousBarcodeButton.IsEnabled = _barcodes.Count > 1;
            NextBarcodeButton.IsEnabled = _barcodes.Count > 1;
            RemoveBarcodeButton.IsEnabled = true;
        }

        /// <summary>
        /// After a removal the index stays at the same position, or falls back to the new last
        /// item; RefreshBarcodeViewer handles the empty case.
        /// </summary>
        private void RemoveSelectedBarcode()
        {
            if (_barcodeIndex < 0 || _barcodeIndex >= _barcodes.Count)
                return;
            _barcodes.RemoveAt(_barcodeIndex);
            if (_barcodeIndex >= _barcodes.Count)
                _barcodeIndex = _barcodes.Count - 1;
            RefreshBarcodeViewer();
        }

        /// <summary>
        /// Handles keys before the focused control sees them. Left and Right page barcodes while
        /// the barcode viewer has focus. Tab re-applies the tab order but stays unhandled, so
        /// normal tabbing continues. Up and Down without modifiers move between data fields.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (BarcodeDisplayBox.IsKeyboardFocusWithin)
            {
                if (e.Key == System.Windows.Input.Key.Left)
                {
                    MoveBarcode(-1);
                    e.Handled = true;
                    return;
                }
                if (e.Key == System.Windows.Input.Key.Right)
                {
                    MoveBarcode(1);
                    e.Handled = true;
                    return;
                }
            }

            if (e.Key == System.Windows.Input.Key.Tab)
            {
                ConfigureEditorTabOrder();
                return;
            }

            if (e.Key != System.Windows.Input.Key.Up && e.Key != System.Windows.Input.Key.Down)
                return;
            if (Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None)
                return;

            Control[] fields = EditorFieldTargets();
            // Leaves arrow keys to an open combo drop-down, so they change its selection instead
            // of moving focus.
            if (fields.OfType<ComboBox>().Any(combo => combo.IsDropDownOpen))
                return;

            int currentIndex = -1;
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i] != null && fields[i].IsKeyboardFocusWithin)
                {
                    currentIndex = i;
                    break;
                }
            }
            if (currentIndex < 0)
                return;

            int direction = e.Key == System.Windows.Input.Key.Down ? 1 : -1;
            Control next = NextEditorField(fields[currentIndex], direction);
            if (next == null)
                return;

            FocusField(next);
            e.Handled = true;
        }

        /// <summary>
        /// A field is focusable for arrow navigation only if it is enabled, visible and focusable,
        /// and for a TextBox also not read-only; the barcode viewer is the exception to the
        /// read-only rule.
        /// </summary>
        private bool CanFocusField(Control control)
        {
            if (control == null || !control.IsEnabled || !control.IsVisible)
                return false;
            if (control is TextBox textBox && textBox.IsReadOnly && textBox != BarcodeDisplayBox)
                return false;
            return control.Focusable;
        }

        /// <summary>
        /// Scrolls the control into view before focusing it and selects the text only in editable
        /// boxes, so typing replaces the old value.
        /// </summary>
        private static void FocusField(Control control)
        {
            if (control == null || !control.IsEnabled)
                return;
            control.BringIntoView();
            control.Focus();
            if (control is TextBox textBox && !textBox.IsReadOnly)
                textBox.SelectAll();
        }

        /// <summary>
        /// Enter on a non-empty name jumps to quantity for a known product; for a new line it opens
        /// the product picker seeded with the trimmed name. If the picker is cancelled, focus
        /// returns to the name with the caret at the end.
        /// </summary>
        private void NameBox_OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Return || string.IsNullOrWhiteSpace(NameBox.Text))
                return;

            e.Handled = true;
            if (_productId > 0)
            {
                QuantityBox.Focus();
                QuantityBox.SelectAll();
                return;
            }

            var picker = new ProductPickerWindow(NameBox.Text.Trim()) { Owner = this };
            if (picker.ShowDialog() == true && picker.SelectedProduct != null)
            {
                LoadExistingProduct(picker.SelectedProduct);
                QuantityBox.Focus();
                QuantityBox.SelectAll();
                return;
            }

            NameBox.Focus();
            NameBox.CaretIndex = NameBox.Text?.Length ?? 0;
        }

        /// <summary>
        /// Replaces the line's product data with an existing product, rejecting services. Quantity
        /// is kept when it is a valid positive value and otherwise set to 1. Cost comes from the
        /// product's purchase price, and markup and price come from the pricing policy. The history
        /// reload then starts, and the foreign supplier price is reconciled in the finally block.
        /// </summary>
        private void LoadExistingProduct(Product product)
        {
            if (product == null)
                return;
            if (product.IsService)
            {
                ErrorText.Text = OutPOSt.Infrastructure.LocalizationService.T("Послугу не можна додавати до складського документа.");
                return;
            }
            _syncing = true;
            try
            {
                _productId = product.Id;
                _currentRetailPrice = product.RetailPrice;
                // Whether the current retail price is kept depends only on the setting here,
                // because a loaded product always exists in the database.
                _preserveExistingRetailPrice = _useCurrentRetailPriceForExistingProducts;
                _retailPriceExplicitlyEdited = false;
                UiLocalizationBehavior.SetDataText(CodeBox, product.InternalCode ?? string.Empty);
                UiLocalizationBehavior.SetDataText(NameBox, product.Name ?? string.Empty);
                UiLocalizationBehavior.SetDataText(SkuBox, product.Sku ?? string.Empty);
                LoadCategories(product.CategoryId);
                UnitBox.Text = string.IsNullOrWhiteSpace(product.UnitName) ? "шт" : product.UnitName;
                _barcodes.Clear();
                foreach (string barcode in product.Barcodes ?? new List<string>())
                    _barcodes.Add(barcode);
                _barcodeIndex = _barcodes.Count > 0 ? 0 : -1;
                RefreshBarcodeViewer();
                UnitCostBox.Text = product.PurchasePrice.ToString("0.####", CultureInfo.CurrentCulture);
                if (!TryDecimal(QuantityBox.Text, out decimal qty) || qty <= 0)
                    qty = 1;
                // For example, a quantity of 3 with a purchase price of 12.5 gives a total of
                // 37,50 in the current culture.
                PurchaseTotalBox.Text = (qty * product.PurchasePrice)
                    .ToString("0.00", CultureInfo.CurrentCulture);
                CurrentPriceBox.Text = product.RetailPrice.ToString("0.00", CultureInfo.CurrentCulture);
                MarkupBox.Text = PurchaseSessionPricePolicy
                    .InitialMarkupPercent(
                        _preserveExistingRetailPrice,
                        product.PurchasePrice,
                        product.RetailPrice)
                    .ToString("0.##", CultureInfo.CurrentCulture);
                NewPriceBox.Text = PurchaseSessionPricePolicy
                    .InitialRetailPrice(
                        _preserveExistingRetailPrice,
                        product.PurchasePrice,
                        product.RetailPrice)
                    .ToString("0.00", CultureInfo.CurrentCulture);
                SelectMiniT400TaxNumber(product.MiniT400TaxNumber);
                UiLocalizationBehavior.SetDataText(
                    StateText,
                    LocalizationService.T("Існуючий товар · код ") + product.InternalCode +
                    " · " +
                    LocalizationService.T(
                        _preserveExistingRetailPrice
                            ? "залишено актуальну роздрібну ціну"
                            : "нова ціна розрахована за націнкою 30%") +
                    LocalizationService.T(" · назву можна виправити до проведення сесії"));
                SetStockSnapshot(product.StockQuantity, null);
                SetMasterFieldsEditable(false);
                // Unit cost becomes the fixed side, so a later quantity change recalculates the
                // total from the product's purchase price.
                _totalDrivesUnitCost = false;
                LastPurchaseLoad = RefreshLastPurchaseAsync(_productId);
            }
            finally
            {
                _syncing = false;
                RefreshStockReconciliationPreview();
                // In foreign-currency mode this runs after the product's purchase price was
                // written, and it overwrites unit cost with the converted supplier price, or 0
                // when none applies.
                RefreshForeignCurrencyProduct();
            }
        }

        /// <summary>
        /// Loads the last posted purchase on a worker thread, then writes the result on the UI
        /// thread. The result is dropped if a newer load started, the window closed, or the product
        /// changed in the meantime. Product ids of 0 or less show a fixed message and query
        /// nothing.
        /// </summary>
        private async Task RefreshLastPurchaseAsync(long productId)
        {
            int generation = ++_lastPurchaseGeneration;
            LastPurchaseText.Text = productId > 0 ? "Завантаження…" : "Для нового товару ще немає закупівель";
            LastPurchaseText.ToolTip = null;
            if (productId <= 0)
                return;
            try
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // every UI write below goes through Dispatcher.InvokeAsync.
                ProductLastPurchase last = await Task.Run(() =>
                    new PurchaseProductHistoryRepository().LastPosted(productId))
                    .ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (generation != _lastPurchaseGeneration || productId != _productId)
                        return;
                    LastPurchaseText.Text = last == null
                        ? "Проведених закупівель ще немає"
                        : last.UnitCost.ToString("0.00##", CultureInfo.CurrentCulture) +
                          OutPOSt.Infrastructure.LocalizationService.T(" ₴ / ") +
                          (string.IsNullOrWhiteSpace(last.Unit)
                              ? "од."
                              : last.Unit) + " · " + last.AtLocal.ToString("dd.MM.yyyy");
                    LastPurchaseText.ToolTip = last == null
                        ? null
                        : "Ціна одиниці з останньої проведеної сесії. " +
                          last.AtLocal.ToString("dd.MM.yyyy HH:mm");
                });
            }
            catch (Exception error)
            {
                // Failures are shown as a status text with the message in the tooltip rather than
                // being thrown, subject to the same staleness check.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (generation != _lastPurchaseGeneration || productId != _productId)
                        return;
                    LastPurchaseText.Text = "Історія закупівель недоступна";
                    LastPurchaseText.ToolTip = error.Message;
                });
            }
        }

        private void ChooseExistingButton_OnClick(object sender, RoutedEventArgs e)
        {
            var picker = new ProductPickerWindow(NameBox.Text) { Owner = this };
            if (picker.ShowDialog() == true && picker.SelectedProduct != null)
                LoadExistingProduct(picker.SelectedProduct);
        }

        /// <summary>
        /// Checks the permission again when clicked. After the category editor closes, the list is
        /// reloaded and the previous real category is reselected; if none was chosen, the
        /// placeholder is selected.
        /// </summary>
        private void CategoriesButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "categories.manage", "керування категоріями з закупівельної сесії");
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(this, ex.Message, "Недостатньо прав", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var selected = CategoryBox.SelectedItem as ProductCategory;
            new CategoriesWindow(_currentUser) { Owner = this }.ShowDialog();
            LoadCategories(selected != null && selected.Id > 0 ? selected.Id : (long?)null);
        }

        /// <summary>
        /// For new products only, choosing a category also picks its tax group, with 2 as the
        /// default; existing products keep their own tax group.
        /// </summary>
        private void CategoryBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_syncing || _productId > 0)
                return;
            var category = CategoryBox.SelectedItem as ProductCategory;
            int groupNumber = category?.MiniT400TaxNumber ?? 2;
            SelectMiniT400TaxNumber(groupNumber);
        }

        /// <summary>
        /// Keeps whichever value the user last typed, either total or unit cost, fixed. For
        /// example, with unit cost 10, changing quantity from 2 to 4 gives a total of 40; with a
        /// fixed total of 100, it gives a unit cost of 25.
        /// </summary>
        private void QuantityBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_syncing || !IsLoaded)
                return;
            if (_totalDrivesUnitCost)
                RecalculateUnitCostFromTotal();
            else
                RecalculateTotalFromUnitCost();
        }

        /// <summary>
        /// Typing a total makes it the fixed side and derives unit cost from it.
        /// </summary>
        private void PurchaseTotalBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_syncing || !IsLoaded)
                return;
            _totalDrivesUnitCost = true;
            RecalculateUnitCostFromTotal();
        }

        private void UnitCostBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_syncing || !IsLoaded)
                return;
            _totalDrivesUnitCost = false;
            RecalculateTotalFromUnitCost();
            RefreshPriceAfterCostChange();
        }

        /// <summary>
        /// Rounds unit cost to four decimals away from zero; for example, a total of 100 over a
        /// quantity of 3 gives 33,3333. It skips when quantity is not positive or the total is
        /// negative or unparsable.
        /// </summary>
        private void RecalculateUnitCostFromTotal()
        {
            if (!TryDecimal(QuantityBox.Text, out decimal qty) || qty <= 0 ||
                !TryDecimal(PurchaseTotalBox.Text, out decimal total) || total < 0)
                return;
            decimal cost = decimal.Round(total / qty, 4, MidpointRounding.AwayFromZero);
            _syncing = true;
            try { UnitCostBox.Text = cost.ToString("0.####", CultureInfo.CurrentCulture); }
            finally { _syncing = false; }
            // Unit cost changed under _syncing, so its handler did not run, and the retail side is
            // refreshed here.
            RefreshPriceAfterCostChange();
        }

        /// <summary>
        /// Writes quantity times cost rounded to two decimals in display; it skips on a
        /// non-positive quantity or a negative cost.
        /// </summary>
        private void RecalculateTotalFromUnitCost()
        {
            if (!TryDecimal(QuantityBox.Text, out decimal qty) || qty <= 0 ||
                !TryDecimal(UnitCostBox.Text, out decimal cost) || cost < 0)
                return;
            _syncing = true;
            try
            {
                PurchaseTotalBox.Text = (qty * cost)
                    .ToString("0.00", CultureInfo.CurrentCulture);
            }
            finally { _syncing = false; }
        }

        private void MarkupBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_syncing || !IsLoaded)
                return;
            // Explicit markup editing is the user's chosen pricing mode.
            _preserveExistingRetailPrice = false;
            RecalculateRetailFromMarkup();
        }

        /// <summary>
        /// In preserve mode the retail price stays fixed and markup follows cost; otherwise the
        /// price follows markup.
        /// </summary>
        private void RefreshPriceAfterCostChange()
        {
            if (_preserveExistingRetailPrice)
            {
                RecalculateMarkupFromRetailPrice();
                return;
            }
            RecalculateRetailFromMarkup();
        }

        private void RecalculateMarkupFromRetailPrice()
        {
            if (!TryDecimal(UnitCostBox.Text, out decimal cost) ||
                !TryDecimal(NewPriceBox.Text, out decimal price) ||
                cost < 0 || price < 0)
                return;
            _syncing = true;
            try
            {
                MarkupBox.Text = PricingRules.MarkupFromPrice(cost, price)
                    .ToString("0.##", CultureInfo.CurrentCulture);
            }
            finally { _syncing = false; }
        }

        /// <summary>
        /// Writes the price computed from cost and markup. Because that price is derived, both
        /// manual-edit flags are cleared.
        /// </summary>
        private void RecalculateRetailFromMarkup()
        {
            if (!TryDecimal(UnitCostBox.Text, out decimal cost) || !TryDecimal(MarkupBox.Text, out decimal markup) || cost < 0 || markup < 0)
                return;
            _syncing = true;
            try
            {
                NewPriceBox.Text = PricingRules.FromMarkup(cost, markup).ToString("0.00", CultureInfo.CurrentCulture);
            }
            finally { _syncing = false; }
            _newPriceEditedManually = false;
            _retailPriceExplicitlyEdited = false;
        }

        /// <summary>
        /// Marks the price as user-typed. For existing products under the keep-retail-price
        /// setting, it switches back to preserve mode, so later cost changes adjust markup instead
        /// of overwriting this price.
        /// </summary>
        private void NewPriceBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_syncing || !IsLoaded)
                return;
            _newPriceEditedManually = true;
            _retailPriceExplicitlyEdited = true;
            if (_useCurrentRetailPriceForExistingProducts && _productId > 0)
                _preserveExistingRetailPrice = true;
        }

        /// <summary>
        /// On leaving the box, normalizes the typed price unless an untouched existing price is
        /// being kept. A pending manual edit then recomputes markup from the result. The manual
        /// flag is cleared afterwards, so later saves read MarkupBox.
        /// </summary>
        private void NewPriceBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (!TryDecimal(UnitCostBox.Text, out decimal cost) ||
                !TryDecimal(NewPriceBox.Text, out decimal price) || price < 0)
                return;
            if (!_preserveExistingRetailPrice || _retailPriceExplicitlyEdited)
                price = PricingRules.ToConfiguredRetailPrice(price);
            _syncing = true;
            try
            {
                NewPriceBox.Text = price.ToString("0.00", CultureInfo.CurrentCulture);
                if (_newPriceEditedManually)
                    MarkupBox.Text = PricingRules.MarkupFromPrice(cost, price)
                        .ToString("0.##", CultureInfo.CurrentCulture);
            }
            finally { _syncing = false; }
            _newPriceEditedManually = false;
        }

        /// <summary>
        /// Validation runs in order: pending barcode, name, quantity for the unit, foreign price,
        /// unit cost, retail price, markup, actual stock, then tax group. The first failure shows a
        /// message, focuses its field and returns. On success, the internal code is reserved only
        /// for a new product that has none yet, and the item is built.
        /// </summary>
        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            // A barcode still typed in the box is added first. The save stops if it was rejected,
            // which leaves its text in the box, or if it did not end up in the list.
            if (!string.IsNullOrWhiteSpace(BarcodeBox.Text))
            {
                string pending = BarcodeBox.Text.Trim();
                ResolveOrAddBarcode(allowAutoResolve: false);
                if (!string.IsNullOrWhiteSpace(BarcodeBox.Text) ||
                    !_barcodes.Any(x => string.Equals(x, pending, StringComparison.OrdinalIgnoreCase)))
                    return;
            }
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                ErrorText.Text = "Вкажіть назву товару або знайдіть існуючий товар.";
                NameBox.Focus();
                return;
            }
            string unit = UnitRules.Normalize(UnitBox.Text);
            if (!TryDecimal(QuantityBox.Text, out decimal quantity) || !UnitRules.IsValidQuantity(unit, quantity))
            {
                ErrorText.Text = "Кількість повинна бути більшою за нуль.";
                QuantityBox.Focus();
                return;
            }
            // Only a positive supplier price is accepted in foreign mode, and the supplier box
            // always exists in that mode.
            if (_purchaseCurrency != _purchaseBaseCurrency &&
                (!_foreignInputCost.HasValue || _foreignInputCost.Value <= 0))
            {
                ErrorText.Text = "Вкажіть ціну постачальника у " + _purchaseCurrency + ".";
                _currencyCostBox.Focus();
                return;
            }
            if (!TryDecimal(UnitCostBox.Text, out decimal cost) || cost <= 0)
            {
                ErrorText.Text = "Закупівельна ціна повинна бути більшою за нуль.";
                UnitCostBox.Focus();
                UnitCostBox.SelectAll();
                return;
            }
            if (!TryDecimal(NewPriceBox.Text, out decimal price) || price < 0)
            {
                ErrorText.Text = "Вкажіть коректну нову роздрібну ціну.";
                NewPriceBox.Focus();
                return;
            }
            // Applies the same normalization as the lost-focus handler, because Save can run
            // without the price box losing focus first.
            if (!_preserveExistingRetailPrice || _retailPriceExplicitlyEdited)
                price = PricingRules.ToConfiguredRetailPrice(price);
            decimal markup;
            // A price typed but not yet normalized makes MarkupBox stale, so markup is recomputed
            // from the final price.
            if (_newPriceEditedManually)
            {
                markup = PricingRules.MarkupFromPrice(cost, price);
            }
            else
            {
                if (!TryDecimal(MarkupBox.Text, out markup) || markup < 0)
                {
                    ErrorText.Text = "Вкажіть коректну націнку.";
                    MarkupBox.Focus();
                    return;
                }
            }

            decimal? actualStockQuantity = null;
            if (!string.IsNullOrWhiteSpace(ActualStockBox.Text))
            {
                if (!TryDecimal(ActualStockBox.Text, out decimal typedActualStock) || typedActualStock < 0)
                {
                    ErrorText.Text = "Фактична кількість на складі повинна бути нуль або більше.";
                    ActualStockBox.Focus();
                    ActualStockBox.SelectAll();
                    return;
                }
                actualStockQuantity = typedActualStock;
            }

            var selectedCategory = CategoryBox.SelectedItem as ProductCategory;
            int miniT400TaxNumber = GetSelectedMiniT400TaxNumber();
            if (!MiniT400TaxGroups.IsValidTaxNumber(miniT400TaxNumber))
            {
                ErrorText.Text = "Оберіть податкову групу MINI-T400 від 1 до 5.";
                MiniT400TaxNumberBox.Focus();
                return;
            }

            // Deduplicates barcodes case-insensitively after trimming; the first one becomes the
            // primary Barcode field.
            List<string> barcodes = _barcodes
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            string itemInternalCode = (CodeBox.Text ?? string.Empty).Trim();
            // Reserving here rather than on load means a cancelled dialog never consumes a code;
            // saved lines that already have a code keep it.
            if (_productId <= 0 && (_source == null || string.IsNullOrWhiteSpace(_source.InternalCode)))
                itemInternalCode = _productRepository.ReserveNextInternalCode();

            ResultItem = new PurchaseItem
            {
                Id = _source?.Id ?? 0,
                PurchaseId = _source?.PurchaseId ?? 0,
                SessionId = _source?.SessionId,
                ProductId = _productId,
                InternalCode = itemInternalCode,
                ProductName = NameBox.Text.Trim(),
                Sku = (SkuBox.Text ?? string.Empty).Trim(),
                Barcode = barcodes.FirstOrDefault() ?? string.Empty,
                Barcodes = barcodes,
                CategoryId = selectedCategory != null && selectedCategory.Id > 0 ? selectedCategory.Id : (long?)null,
                CategoryName = selectedCategory != null && selectedCategory.Id > 0 ? selectedCategory.Name : string.Empty,
                UnitName = unit,
                Quantity = quantity,
                UnitCost = cost,
                CurrentRetailPrice = _currentRetailPrice,
                RetailPrice = price,
                MarkupPercent = markup,
                ForeignUnitCost = _purchaseCurrency == _purchaseBaseCurrency
                    ? null
                    : _foreignInputCost,
                MiniT400TaxNumber = miniT400TaxNumber,
                BookStockQuantity = _bookStockQuantity,
                ActualStockQuantity = actualStockQuantity
            };
            CompleteDialog(true);
        }

        /// <summary>
        /// Merges the barcode list with a single fallback barcode, trims them, drops blanks and
        /// removes case-insensitive duplicates, keeping the first spelling. For example, A1, " a1 "
        /// and B give A1 and B.
        /// </summary>
        private static IEnumerable<string> NormalizeBarcodes(IEnumerable<string> values, string fallback)
        {
            List<string> result = new List<string>();
            if (values != null)
                result.AddRange(values);
            if (!string.IsNullOrWhiteSpace(fallback))
                result.Add(fallback);
            return result
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private static bool TryDecimal(string text, out decimal value)
        {
            return DecimalInput.TryParse(text, out value);
        }

        /// <summary>
        /// Any value outside the valid tax-group range falls back to group 2.
        /// </summary>
        private void SelectMiniT400TaxNumber(int value)
        {
            int safeValue = MiniT400TaxGroups.IsValidTaxNumber(value)
                ? value
                : 2;
            MiniT400TaxNumberBox.SelectedValue = safeValue.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the group number from the selected item's Tag, and returns 2 when nothing is
        /// selected or the Tag is not an integer.
        /// </summary>
        private int GetSelectedMiniT400TaxNumber()
        {
            var selected = MiniT400TaxNumberBox.SelectedItem as ComboBoxItem;
            int value;
            if (selected == null ||
                !int.TryParse(Convert.ToString(selected.Tag, CultureInfo.InvariantCulture), out value))
            {
                return 2;
            }
            return value;
        }

        /// <summary>
        /// Sets the dialog result once. WPF throws InvalidOperationException when DialogResult is
        /// set on a window not shown with ShowDialog, and in that case the window is just closed.
        /// </summary>
        private void CompleteDialog(bool result)
        {
            if (_dialogCompletionStarted)
                return;
            _dialogCompletionStarted = true;
            try
            {
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                // The window was not shown as a modal dialog.
                Close();
            }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            CompleteDialog(false);
        }
    }
}
