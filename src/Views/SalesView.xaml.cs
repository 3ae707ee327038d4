/*
 * Runs a point-of-sale screen. Products are scanned or picked into one of several receipt tabs,
 * and each tab keeps its own cart, customer, cash-received text and benefit choices; the selected
 * tab is reached through _currentTab and CurrentCart. Recalculate is the shared last step of
 * nearly every cart change: it re-applies promotions and loyalty, rebuilds line totals and
 * refreshes the total and change. Payment starts in StartRegularPayment or StartDebtSale, both
 * pass EnsureCart, and both end in PostSale, which commits the sale locally, reports fiscal
 * results and offers a merchandise receipt. A timer and a button run a separate health check over
 * the enabled fiscal channels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class SalesView : UserControl
    {
        /// <summary>
        /// Holds the state of one receipt tab. SwitchToSelectedTab copies Customer, Cart and
        /// CashReceivedText back onto the screen, and the cash box and SetCustomer write changes
        /// into the current instance, so an unfinished receipt survives switching to another tab
        /// and back.
        /// </summary>
        private sealed class CustomerTabState
        {
            /// <summary>
            /// Display number shown in the tab header. It is taken from _nextTabNumber when the tab
            /// is created and is not changed afterwards.
            /// </summary>
            public int Number { get; set; }
            public Customer Customer { get; set; }
            /// <summary>
            /// Bonus amount the cashier asked to spend on this receipt. It is reset to zero when
            /// the customer changes, after a posted sale, and when the loyalty quote rejects the
            /// amount in Recalculate.
            /// </summary>
            public decimal LoyaltySpend { get; set; }
            /// <summary>
            /// The grid binds to this collection directly, so adding, removing or clearing lines
            /// here updates the visible receipt when this tab is current.
            /// </summary>
            public ObservableCollection<SaleItem> Cart { get; } = new ObservableCollection<SaleItem>();
            public string CashReceivedText { get; set; } = string.Empty;
            /// <summary>
            /// Code entered through the benefits window. Recalculate passes it to
            /// PromotionCalculator.Apply, and PostSale stores it on the sale; CompletePostedSaleUi
            /// clears it after posting.
            /// </summary>
            public string PromotionCode { get; set; } = string.Empty;
        }

        /// <summary>
        /// One result line of the fiscal health check: the caption used when only one channel is
        /// enabled, whether that channel passed, and the text shown in the tooltip and the result
        /// box.
        /// </summary>
        private sealed class FiscalChannelStatus
        {
            public string Name { get; set; }
            public bool Healthy { get; set; }
            public string Details { get; set; }
        }

        private readonly ProductRepository _productRepository = new ProductRepository();
        private readonly QuickProductsSettingsService _quickProductsSettingsService = new QuickProductsSettingsService();
        private readonly SalesCartColumnsSettingsService _cartColumnsSettingsService = new SalesCartColumnsSettingsService();
        private readonly SaleRepository _saleRepository = new SaleRepository();
        private readonly NegativeStockControlRepository _negativeStockControlRepository =
            new NegativeStockControlRepository();
        private readonly CustomerRepository _customerRepository = new CustomerRepository();
        private readonly CashRepository _cashRepository = new CashRepository();
        private readonly CheckBoxSettingsService _checkBoxSettingsService = new CheckBoxSettingsService();
        private readonly FiscalReceiptProcessor _fiscalReceiptProcessor = new FiscalReceiptProcessor();
        private readonly MiniT400SettingsService _miniT400SettingsService = new MiniT400SettingsService();
        private readonly MiniT400Service _miniT400Service = new MiniT400Service();
        /// <summary>
        /// Uses the shared queue instance instead of a per-view one, so MiniT400 work started for
        /// one sale can keep running and report status after the cashier moves on or another view
        /// is shown.
        /// </summary>
        private readonly MiniT400BackgroundQueue _miniT400BackgroundQueue = MiniT400BackgroundQueue.Shared;
        private readonly PrroCashierStatusService _nativePrroStatusService = new PrroCashierStatusService();
        private readonly PrroExecutionReadinessService _nativePrroReadinessService = new PrroExecutionReadinessService();
        private readonly PrroProtocolActivationService _nativePrroActivationService = new PrroProtocolActivationService();
        /// <summary>
        /// Static, so every SalesView instance reuses one dispatcher for the after-sale merchandise
        /// receipt.
        /// </summary>
        private static readonly AfterSaleReceiptDispatcher ReceiptDispatcher = new AfterSaleReceiptDispatcher();
        /// <summary>
        /// Read once in the constructor. Switching the module on or off later does not change an
        /// existing view; the benefits button and all promotion work keep following this value.
        /// </summary>
        private readonly bool _promotionsEnabled;
        /// <summary>
        /// Created only when promotions are enabled. Every use of it is behind _promotionsEnabled,
        /// either directly or through the benefits button, which returns early when promotions are
        /// off.
        /// </summary>
        private readonly OptionalModulesRepository _optionalModules;
        /// <summary>
        /// Cached promotion list. The constructor fills it, Recalculate reloads it at most every
        /// two seconds, and the benefits button forces a reload by moving _promotionLoadedUtc back
        /// to DateTime.MinValue.
        /// </summary>
        private readonly List<Promotion> _activePromotions = new List<Promotion>();
        private readonly LoyaltyProgramRepository _loyaltyProgram = new LoyaltyProgramRepository();
        /// <summary>
        /// Customer group used when matching promotions. SetCustomer sets it from the optional
        /// modules repository, and Recalculate overwrites it on each run from
        /// PromotionManagementRepository.
        /// </summary>
        private long? _selectedCustomerGroupId;
        /// <summary>
        /// Time of the last promotion load, compared against the current UTC time in Recalculate to
        /// decide whether the two-second cache has expired.
        /// </summary>
        private DateTime _promotionLoadedUtc;
        /// <summary>
        /// Last loyalty quote from Recalculate. Its LineDiscounts are spread over the cart lines,
        /// its settings revision goes onto the posted sale, and the benefits window receives it as
        /// the current state.
        /// </summary>
        private LoyaltyCartQuote _loyaltyQuote;
        /// <summary>
        /// Captions for the column-chooser menu. The menu indexes this dictionary directly, so
        /// every key in SalesCartColumnsSettingsService.AllColumnKeys must appear here or opening
        /// the menu throws. Keys are matched without regard to case.
        /// </summary>
        private static readonly Dictionary<string, string> CartColumnTitles =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Barcode"] = "Штрих-код",
                ["InternalCode"] = "Код",
                ["ProductName"] = "Найменування",
                ["Promotion"] = "Акція",
                ["Quantity"] = "К-сть",
                ["Unit"] = "Од.",
                ["UnitPrice"] = "Ціна",
                ["DiscountPercent"] = "%",
                ["FinalUnitPrice"] = "Зі зниж.",
                ["LineTotal"] = "Сума",
                ["AvailableStock"] = "Склад",
                ["ProjectedStock"] = "Залишок"
            };

        /// <summary>
        /// Tab states in creation order. Each TabItem carries its state in Tag, and that is how a
        /// selected tab is mapped back to its state.
        /// </summary>
        private readonly List<CustomerTabState> _customerTabStates = new List<CustomerTabState>();
        /// <summary>
        /// Goes up with every AddCustomerTab call. The constructor's tabs are numbered 1 and 2
        /// (only 1 in credit mode), and a tab added later takes the next number.
        /// </summary>
        private int _nextTabNumber = 1;
        private readonly User _currentUser;
        /// <summary>
        /// One nullable product id per quick slot, indexed by the slot number stored in each
        /// button's Tag; null means the slot is empty. LoadQuickProducts replaces the whole array
        /// from settings.
        /// </summary>
        private long?[] _quickProductIds = new long?[QuickProductsSettingsService.SlotCount];
        /// <summary>
        /// Column keys the user chose to see, shared through the settings service.
        /// ApplyCartColumnVisibility turns it into per-column visibility.
        /// </summary>
        private HashSet<string> _visibleCartColumns = SalesCartColumnsSettingsService.CreateDefaults();
        /// <summary>
        /// Store-level forecast switch from the negative stock settings. When false, ProjectedStock
        /// stays hidden even if the user ticked that column.
        /// </summary>
        private bool _showProjectedStockColumn = true;
        /// <summary>
        /// Debt-only mode for a preset customer. It hides the regular payment controls and disables
        /// the tab and payment shortcuts in SalesView_OnPreviewKeyDown.
        /// </summary>
        private readonly bool _creditMode;
        private readonly bool _modernInterface;
        private CustomerTabState _currentTab;
        private Customer _selectedCustomer;
        /// <summary>
        /// Kept as an int so Interlocked can test and set it in one step. It is 1 while PostSale
        /// runs and 0 otherwise.
        /// </summary>
        private int _postingSale;
        /// <summary>
        /// Status last shown in the Native PRRO banner. The F10 shortcut, the refresh button and
        /// the recovery window all work from this cached value.
        /// </summary>
        private PrroCashierStatusView _lastNativePrroStatus;
        private Button[] _quickProductButtons;
        /// <summary>
        /// Set while a health check runs, so a timer tick and a button click cannot start
        /// overlapping checks. It is only read and written on the UI thread, where the awaits
        /// resume.
        /// </summary>
        private bool _fiscalConnectionCheckRunning;
        /// <summary>
        /// Periodic fiscal health check every two minutes. The Loaded handler starts it only when
        /// the indicator is enabled, and Unloaded stops it.
        /// </summary>
        private readonly DispatcherTimer _fiscalConnectionTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(2)
        };
        /// <summary>
        /// Null until SwitchToSelectedTab has bound a tab. Methods that touch the cart either check
        /// for null or run only after the constructor has selected a tab.
        /// </summary>
        private ObservableCollection<SaleItem> CurrentCart => _currentTab?.Cart;

        /// <summary>
        /// Raised after a sale is committed, both on normal completion and when the post-commit
        /// steps fail.
        /// </summary>
        public event EventHandler SalePosted;
        /// <summary>
        /// Volatile read of the posting flag, so callers outside PostSale see its latest value.
        /// </summary>
        public bool IsPostingSale => Volatile.Read(ref _postingSale) != 0;
        /// <summary>
        /// Counts tabs whose cart still has lines. For example, three tabs holding 2, 0 and 1 lines
        /// give 2.
        /// </summary>
        public int PendingReceiptCount =>
            _customerTabStates.Count(x => x.Cart != null && x.Cart.Count > 0);
        public bool HasPendingReceipts => PendingReceiptCount > 0;

        /// <summary>
        /// Order matters here. InitializeComponent must run before any named element is touched.
        /// The quick product buttons array must exist before LoadQuickProducts renders into it. The
        /// tabs must exist before SwitchToSelectedTab and SetCustomer write into the current tab.
        /// Credit mode creates one tab and hides the add button, so that receipt stays tied to the
        /// preset customer.
        /// </summary>
        public SalesView(User currentUser, Customer presetCustomer = null, bool creditMode = false)
        {
            _currentUser = currentUser;
            _creditMode = creditMode;
            // The promotion module is checked here, before InitializeComponent, so the cached
            // promotion list is ready before the first Recalculate.
            _promotionsEnabled = ModuleRuntime.IsEnabled("promotions-loyalty");
            if (_promotionsEnabled)
            {
                _optionalModules = new OptionalModulesRepository();
                _activePromotions.AddRange(_optionalModules.GetPromotions());
                _promotionLoadedUtc = DateTime.UtcNow;
            }
            InitializeComponent();
            BenefitsButton.Visibility = _promotionsEnabled
                ? Visibility.Visible
                : Visibility.Collapsed;
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            Loaded += SalesView_OnLoaded;
            Unloaded += SalesView_OnUnloaded;
            // Construction fails if the XAML grid allows cell or multiple selection, because
            // removal, discount, quantity changes and the context menu all read
            // CartGrid.SelectedItem as one SaleItem.
            EnsureCartGridSelectionContract(CartGrid.SelectionUnit, CartGrid.SelectionMode);
            _quickProductButtons = new[]
            {
                QuickProductButton1,
                QuickProductButton2,
                QuickProductButton3,
                QuickProductButton4
            };

            ApplyInterfaceMode();
            LoadQuickProducts();
            // Buttons are enabled from the current user's permissions at construction. The payment
            // paths check the same permissions again with PermissionService.Demand before doing
            // anything.
            CashButton.IsEnabled = PermissionService.Has(_currentUser, "sales.create");
            CardButton.IsEnabled = PermissionService.Has(_currentUser, "sales.create");
            MixedButton.IsEnabled = PermissionService.Has(_currentUser, "sales.create");
            DebtButton.IsEnabled = PermissionService.Has(_currentUser, "sales.debt");
            DiscountButton.IsEnabled = PermissionService.Has(_currentUser, "sales.discount");
            try
            {
                // The forecast flag must be read before LoadCartColumnSettings below, because
                // ApplyCartColumnVisibility combines it with the user's column choice.
                _showProjectedStockColumn =
                    _negativeStockControlRepository.GetSettings().ShowCartForecast;
            }
            catch
            {
                // Старі робочі бази можуть не мати додаткових колонок; продаж залишається доступним.
                _showProjectedStockColumn = true;
            }
            // Applies the saved column set before the first tab is shown, so the grid never opens
            // with the XAML default columns.
            LoadCartColumnSettings();
            // Tabs are added without selecting them so that the explicit SelectedIndex and
            // SwitchToSelectedTab calls below decide the starting tab.
            AddCustomerTab(select: false);
            if (creditMode)
            {
                AddCustomerTabButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                AddCustomerTab(select: false);
            }
            // Selecting index 0 and then switching explicitly makes sure _currentTab and the grid
            // binding are set even if no SelectionChanged reaches the handler during construction.
            CustomerTabs.SelectedIndex = 0;
            SwitchToSelectedTab();
            // Applied only after the first tab is current, so the preset customer is written into
            // that tab's state and not just onto the screen.
            if (presetCustomer != null)
            {
                SetCustomer(presetCustomer);
            }
            if (creditMode)
            {
                CashButton.Visibility = Visibility.Collapsed;
                CardButton.Visibility = Visibility.Collapsed;
                MixedButton.Visibility = Visibility.Collapsed;
                CashTenderPanel.Visibility = Visibility.Collapsed;
                CashChangePanel.Visibility = Visibility.Collapsed;
                HotkeysText.Text = "F5 провести в борг · F7 пошук · F9 знижка · Delete видалити позицію";
                StatusText.Text = "Режим продажу в борг для клієнта " + (presetCustomer?.Name ?? string.Empty) + ".";
            }
            // Timer ticks run the check silently. Only FiscalConnectionButton_OnClick passes true
            // and gets a message box.
            _fiscalConnectionTimer.Tick += async (s, e) => await RefreshFiscalConnectionAsync(false);
            // A second Loaded handler. It focuses the barcode box and re-reads the indicator
            // setting on every load, so a settings change takes effect the next time the view is
            // shown. When the indicator is visible, it also checks the channels once right away.
            Loaded += async (s, e) =>
            {
                BarcodeBox.Focus();
                if (ApplyFiscalConnectionIndicatorVisibility())
                {
                    _fiscalConnectionTimer.Start();
                    await RefreshFiscalConnectionAsync(false);
                }
                else
                {
                    _fiscalConnectionTimer.Stop();
                }
            };
            Unloaded += (s, e) => _fiscalConnectionTimer.Stop();
        }

        /// <summary>
        /// Changes appearance only when the modern interface is active; otherwise the XAML defaults
        /// stay. FindResource throws when a key is missing, so every style and brush name used here
        /// must exist in the application resources.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            Background = FindResource("BgBrush") as Brush;
            SalesPage.Margin = new Thickness(14, 10, 14, 12);
            SalesPage.Background = FindResource("BgBrush") as Brush;

            ApplyModernSurface(TransactionHeaderCard, new Thickness(12));
            ApplyModernSurface(CartCard, new Thickness(0));
            ApplyModernSurface(CheckoutCard, new Thickness(12));
            TransactionHeaderCard.Margin = new Thickness(0, 0, 0, 10);
            CartCard.Margin = new Thickness(0);
            CheckoutCard.Margin = new Thickness(0, 10, 0, 0);

            CustomerTabs.Style = FindResource("ModernTabControlStyle") as Style;
            CustomerTabs.ItemContainerStyle = FindResource("ModernTabItemStyle") as Style;
            CustomerTabs.Height = 39;
            AddCustomerTabButton.Style = FindResource("ModernButtonStyle") as Style;
            AddCustomerTabButton.Width = 38;
            AddCustomerTabButton.Height = 36;

            CartGrid.Style = FindResource("ModernDataGridStyle") as Style;
            CartGrid.RowStyle = FindResource("ModernSalesCartRowStyle") as Style;
            CartGrid.RowHeight = 32;
            CartGrid.ColumnHeaderHeight = 32;
            CartGrid.BorderThickness = new Thickness(0);
            CartTitleText.FontSize = 17;
            CartTitleText.Margin = new Thickness(11, 9, 0, 8);
            ItemsCountText.Margin = new Thickness(0, 0, 10, 0);

            BarcodeBox.Style = FindResource("ModernTextBoxStyle") as Style;
            CashReceivedBox.Style = FindResource("ModernTextBoxStyle") as Style;
            TotalText.Foreground = FindResource("AccentBrush") as Brush;
            TotalText.FontSize = 31;

            ApplyModernSecondaryAction(FiscalConnectionButton, "&#xE8C7;", "Фіскалізація");
            ApplyModernSecondaryAction(SearchProductButton, "&#xE721;", "Пошук  F7");
            ApplyModernSecondaryAction(HistoryButton, "&#xE81C;", "Історія");
            ApplyModernSecondaryAction(SelectCustomerButton, "&#xE716;", "Клієнт  F8");
            ApplyModernSecondaryAction(CartColumnsButton, "&#xE8A9;", "Колонки");
            ApplyModernSecondaryAction(DiscountButton, "&#xE8EC;", "Знижка  F9");
            ApplyModernSecondaryAction(RemoveButton, "&#xE74D;", "Видалити");
            ApplyModernSecondaryAction(ClearButton, "&#xE894;", "Очистити");

            ApplyModernPaymentAction(CashButton, "&#xEAFD;", "Готівка  F2", "SuccessBrush", "SuccessTextBrush");
            ApplyModernPaymentAction(CardButton, "&#xE8C7;", "Картка  F3", "AccentBrush", "AccentTextBrush");
            ApplyModernPaymentAction(MixedButton, "&#xE8AB;", "Комб.  F4", "InfoTextBrush", "InfoBrush");
            ApplyModernPaymentAction(DebtButton, "&#xE8C8;", "В борг  F5", "SecondaryBrush", "TextBrush");

            // The header layout depends on the current width, so it is recomputed on every resize
            // and once on load, when the first real width is known.
            SizeChanged += (sender, args) => UpdateModernTransactionHeaderLayout();
            Loaded += (sender, args) => UpdateModernTransactionHeaderLayout();
        }

        /// <summary>
        /// Replaces the button's content with an icon plus localized caption and sets the secondary
        /// style. A null button is skipped, so a missing element in the XAML does not stop the rest
        /// of the setup.
        /// </summary>
        private void ApplyModernSecondaryAction(Button button, string glyph, string caption)
        {
            if (button == null)
            {
                return;
            }

            button.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            button.Content = CreateModernButtonContent(glyph, LocalizationService.T(caption));
            button.Padding = new Thickness(9, 6, 9, 6);
            button.MinHeight = 34;
        }

        /// <summary>
        /// Payment buttons take their fill and text brushes from the named resources. The border
        /// reuses the background brush, so the outline blends into the fill.
        /// </summary>
        private void ApplyModernPaymentAction(
            Button button,
            string glyph,
            string caption,
            string backgroundResource,
            string foregroundResource)
        {
            if (button == null)
            {
                return;
            }

            button.Style = FindResource("ModernButtonStyle") as Style;
            button.Background = FindResource(backgroundResource) as Brush;
            button.BorderBrush = button.Background;
            button.Foreground = FindResource(foregroundResource) as Brush;
            button.Content = CreateModernButtonContent(glyph, LocalizationService.T(caption));
            button.Padding = new Thickness(12, 7, 12, 7);
            button.MinHeight = 36;
        }

        /// <summary>
        /// The glyph arrives as an HTML character reference and HtmlDecode turns it into the real
        /// character, which is drawn in the icon font. Both text blocks bind Foreground to the
        /// nearest ancestor Button, so the icon and caption follow whatever foreground the button's
        /// style or code sets later.
        /// </summary>
        private static object CreateModernButtonContent(string glyph, string caption)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            var iconText = new TextBlock
            {
                Text = System.Net.WebUtility.HtmlDecode(glyph),
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0)
            };
            var captionText = new TextBlock
            {
                Text = caption,
                VerticalAlignment = VerticalAlignment.Center
            };

            iconText.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(
                    System.Windows.Data.RelativeSourceMode.FindAncestor,
                    typeof(Button),
                    1)
            });
            captionText.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(
                    System.Windows.Data.RelativeSourceMode.FindAncestor,
                    typeof(Button),
                    1)
            });
            panel.Children.Add(iconText);
            panel.Children.Add(captionText);
            return panel;
        }

        /// <summary>
        /// Only corner radius and padding change. The card's background and border come from the
        /// XAML or the surrounding theme.
        /// </summary>
        private static void ApplyModernSurface(Border border, Thickness padding)
        {
            if (border == null)
            {
                return;
            }

            border.CornerRadius = new CornerRadius(8);
            border.Padding = padding;
        }

        /// <summary>
        /// Below 880 pixels, the actions panel moves to a second row spanning all four columns and
        /// the barcode box spans two star-sized columns. Otherwise everything sits in one row with
        /// a fixed 230-pixel barcode column. An ActualWidth of 0, before the first layout, counts
        /// as wide. Both branches set every position, so moving between sizes leaves no stale
        /// placement.
        /// </summary>
        private void UpdateModernTransactionHeaderLayout()
        {
            if (!_modernInterface || TransactionHeaderGrid == null)
            {
                return;
            }

            if (ActualWidth > 0 && ActualWidth < 880)
            {
                TransactionCustomerColumn.Width = new GridLength(150);
                TransactionBarcodeLabelColumn.Width = GridLength.Auto;
                TransactionBarcodeColumn.Width = new GridLength(1, GridUnitType.Star);
                TransactionActionsColumn.Width = new GridLength(1, GridUnitType.Star);

                Grid.SetRow(CustomerSummaryPanel, 0);
                Grid.SetColumn(CustomerSummaryPanel, 0);
                Grid.SetColumnSpan(CustomerSummaryPanel, 1);
                Grid.SetRow(BarcodeLabel, 0);
                Grid.SetColumn(BarcodeLabel, 1);
                Grid.SetColumnSpan(BarcodeLabel, 1);
                Grid.SetRow(BarcodeBox, 0);
                Grid.SetColumn(BarcodeBox, 2);
                Grid.SetColumnSpan(BarcodeBox, 2);
                Grid.SetRow(TransactionActionsPanel, 1);
                Grid.SetColumn(TransactionActionsPanel, 0);
                Grid.SetColumnSpan(TransactionActionsPanel, 4);
                TransactionActionsPanel.Margin = new Thickness(0, 6, 0, 0);
                return;
            }

            TransactionCustomerColumn.Width = new GridLength(160);
            TransactionBarcodeLabelColumn.Width = GridLength.Auto;
            TransactionBarcodeColumn.Width = new GridLength(230);
            TransactionActionsColumn.Width = new GridLength(1, GridUnitType.Star);

            Grid.SetRow(CustomerSummaryPanel, 0);
            Grid.SetColumn(CustomerSummaryPanel, 0);
            Grid.SetColumnSpan(CustomerSummaryPanel, 1);
            Grid.SetRow(BarcodeLabel, 0);
            Grid.SetColumn(BarcodeLabel, 1);
            Grid.SetColumnSpan(BarcodeLabel, 1);
            Grid.SetRow(BarcodeBox, 0);
            Grid.SetColumn(BarcodeBox, 2);
            Grid.SetColumnSpan(BarcodeBox, 1);
            Grid.SetRow(TransactionActionsPanel, 0);
            Grid.SetColumn(TransactionActionsPanel, 3);
            Grid.SetColumnSpan(TransactionActionsPanel, 1);
            TransactionActionsPanel.Margin = new Thickness(5, 0, 0, 0);
        }

        private async void FiscalConnectionButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RefreshFiscalConnectionAsync(true);
        }

        /// <summary>
        /// Loads the MiniT400 settings on every call. The indicator's visibility follows the
        /// ShowSalesFiscalStatus flag, and the return value tells callers whether any check should
        /// run.
        /// </summary>
        private bool ApplyFiscalConnectionIndicatorVisibility()
        {
            var miniT400 = _miniT400SettingsService.Load();
            var visible = miniT400.ShowSalesFiscalStatus;
            FiscalConnectionButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            return visible;
        }

        /// <summary>
        /// Checks each enabled channel in turn (MiniT400 if enabled, CheckBox if enabled, Native
        /// PRRO if its module is on) and then shows the combined result. Each channel check turns
        /// its own failure into an unhealthy status, so this catch only sees errors outside them,
        /// such as a failing settings load. showResult controls the message box; the indicator is
        /// updated either way.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshFiscalConnectionAsync(bool showResult)
        {
            if (!ApplyFiscalConnectionIndicatorVisibility() || _fiscalConnectionCheckRunning)
            {
                return;
            }
            // Set only after the visibility and re-entry test, so a skipped call does not block a
            // later one.
            _fiscalConnectionCheckRunning = true;
            try
            {
                // Shows an in-progress state first, so a slow channel leaves a visible "checking"
                // indicator instead of the previous result.
                SetFiscalConnectionIndicator(
                    "● Фіскалізація: перевірка…",
                    "#B7791F",
                    "Перевіряються всі ввімкнені фіскальні канали.");

                var channels = new List<FiscalChannelStatus>();
                if (_miniT400SettingsService.Load().Enabled)
                {
                    channels.Add(await CheckMiniT400ConnectionAsync());
                }
                var checkBoxSettings = _checkBoxSettingsService.Load();
                if (checkBoxSettings.Enabled)
                {
                    channels.Add(await CheckCheckBoxConnectionAsync(checkBoxSettings));
                }
                if (ModuleRuntime.IsEnabled("native-prro"))
                {
                    channels.Add(await CheckNativePrroReadinessAsync());
                }

                ApplyFiscalChannelStatuses(channels, showResult);
            }
            catch (Exception ex)
            {
                var message = "Не вдалося завершити загальну перевірку фіскальних каналів: " + ex.Message;
                SetFiscalConnectionIndicator("● Фіскалізація", "#C62828", message);
                if (showResult)
                {
                    MessageBox.Show(
                        message,
                        "Стан фіскалізації",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            finally
            {
                // Cleared in finally, so an exception cannot leave the check permanently marked as
                // running.
                _fiscalConnectionCheckRunning = false;
            }
        }

        /// <summary>
        /// Runs the blocking TestConnection on a pool thread so the UI stays responsive. Any
        /// exception becomes an unhealthy status whose details carry the exception message.
        /// </summary>
        private async System.Threading.Tasks.Task<FiscalChannelStatus> CheckMiniT400ConnectionAsync()
        {
            try
            {
                var miniStatus = await Task.Run(() => _miniT400Service.TestConnection());
                return new FiscalChannelStatus
                {
                    Name = "MINI‑T400",
                    Healthy = true,
                    Details = "MINI‑T400ME: зв’язок установлено, відповідь " +
                              miniStatus.ResponseTimeMs.ToString() + " мс."
                };
            }
            catch (Exception ex)
            {
                return new FiscalChannelStatus
                {
                    Name = "MINI‑T400",
                    Healthy = false,
                    Details = "MINI‑T400ME: немає зв’язку — " + ex.Message
                };
            }
        }

        /// <summary>
        /// Builds a new API client from the settings and the separately loaded secrets on every
        /// check. The details include the cashier name only when one is returned, followed by
        /// whether a shift is open.
        /// </summary>
        private async System.Threading.Tasks.Task<FiscalChannelStatus> CheckCheckBoxConnectionAsync(
            CheckBoxSettings settings)
        {
            try
            {
                var checkBoxStatus = await new CheckBoxApiService(settings, _checkBoxSettingsService.LoadSecrets())
                    .GetStatusAsync();
                return new FiscalChannelStatus
                {
                    Name = "CheckBox",
                    Healthy = true,
                    Details = "CheckBox: зв’язок підтверджено" +
                              (string.IsNullOrWhiteSpace(checkBoxStatus.CashierName)
                                  ? string.Empty
                                  : ", касир " + checkBoxStatus.CashierName) +
                              (checkBoxStatus.HasOpenShift ? ", зміна відкрита." : ", зміна закрита.")
                };
            }
            catch (Exception ex)
            {
                return new FiscalChannelStatus
                {
                    Name = "CheckBox",
                    Healthy = false,
                    Details = "CheckBox: немає підтвердженого зв’язку — " + ex.Message
                };
            }
        }

        /// <summary>
        /// Counts as healthy only when at least one profile exists, every profile is
        /// activation-ready or execution-ready, and no profile is under review or needs attention.
        /// For example, two profiles, one of each readiness kind, with zero review and zero
        /// attention, pass; the same profiles with one attention profile fail. Both snapshots are
        /// read on a pool thread.
        /// </summary>
        private async System.Threading.Tasks.Task<FiscalChannelStatus> CheckNativePrroReadinessAsync()
        {
            try
            {
                return await Task.Run(() =>
                {
                    var snapshot = _nativePrroReadinessService.GetSnapshot(1);
                    var activation = _nativePrroActivationService.GetSnapshot(1);
                    var hasProfiles = activation.Profiles.Count > 0;
                    var activationLocallyReady = hasProfiles &&
                        activation.Profiles.All(x => x.IsActivationReady || x.IsExecutionReady) &&
                        activation.ReviewProfiles == 0 &&
                        snapshot.AttentionProfiles == 0;
                    // The attention figure is the larger of the two counts. For example, 1 review
                    // profile and 2 attention profiles show 2; the ready figure adds
                    // activation-ready and execution-ready profiles.
                    var details = !hasProfiles
                        ? "Native ПРРО: активних профілів немає."
                        : "Native ПРРО: профілів " + activation.Profiles.Count.ToString() +
                          ", локально готових " + (activation.ActivationReadyProfiles + activation.ExecutionReadyProfiles).ToString() +
                          ", відкритих змін " + snapshot.OpenProfiles.ToString() +
                          ", потребують уваги " + Math.Max(activation.ReviewProfiles, snapshot.AttentionProfiles).ToString() + ".";
                    if (activationLocallyReady)
                    {
                        details += " Локальна TEST-готовність підтверджена; це не є підтвердженням бойового надсилання чека до ДПС.";
                    }
                    else
                    {
                        details += " Відкрийте Native ПРРО → Activation Gate / Recovery і виправте блокування.";
                    }
                    return new FiscalChannelStatus
                    {
                        Name = "Native ПРРО",
                        Healthy = activationLocallyReady,
                        Details = details
                    };
                });
            }
            catch (Exception ex)
            {
                return new FiscalChannelStatus
                {
                    Name = "Native ПРРО",
                    Healthy = false,
                    Details = "Native ПРРО: не вдалося перевірити локальну готовність — " + ex.Message
                };
            }
        }

        /// <summary>
        /// An empty or null list means no channel is enabled and gets its own neutral state.
        /// Otherwise the caption is the channel's name when there is exactly one channel, and a
        /// generic word when there are several.
        /// </summary>
        private void ApplyFiscalChannelStatuses(IReadOnlyCollection<FiscalChannelStatus> channels, bool showResult)
        {
            if (channels == null || channels.Count == 0)
            {
                SetFiscalConnectionIndicator(
                    "● Фіскалізація вимкнена",
                    "#6B7280",
                    "Фіскальні канали не ввімкнені. Увімкніть MINI‑T400ME, CheckBox або Native ПРРО в налаштуваннях.");
                if (showResult)
                {
                    MessageBox.Show(
                        "Фіскальні канали не ввімкнені. Увімкніть MINI‑T400ME, CheckBox або Native ПРРО в налаштуваннях.",
                        "Стан фіскалізації",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                return;
            }

            // For example, with MiniT400 healthy and CheckBox failing: allHealthy is false, the
            // caption is generic, the indicator takes the alert color, and the tooltip holds one ✓
            // line and one ✕ line.
            var allHealthy = channels.All(x => x.Healthy);
            var singleName = channels.Count == 1 ? channels.First().Name : "Фіскалізація";
            var details = string.Join(
                Environment.NewLine,
                channels.Select(x => (x.Healthy ? "✓ " : "✕ ") + x.Details));
            SetFiscalConnectionIndicator(
                "● " + singleName,
                allHealthy ? "#168A57" : "#C62828",
                details);

            if (showResult)
            {
                MessageBox.Show(
                    details,
                    "Стан фіскалізації",
                    MessageBoxButton.OK,
                    allHealthy ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Colors arrive as strings and are parsed with BrushConverter on each call; callers pass
        /// fixed hex values. A fixed hint to click again is always appended to the tooltip.
        /// </summary>
        private void SetFiscalConnectionIndicator(string text, string color, string tooltip)
        {
            FiscalConnectionButton.Content = text;
            FiscalConnectionButton.Foreground = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color);
            FiscalConnectionButton.ToolTip = tooltip + Environment.NewLine + "Натисніть, щоб перевірити повторно.";
        }

        /// <summary>
        /// Built fresh on each call because it pairs the string keys with the XAML column fields.
        /// The keys must match those stored by SalesCartColumnsSettingsService and those in
        /// CartColumnTitles.
        /// </summary>
        private Dictionary<string, DataGridColumn> CartColumnsByKey()
        {
            return new Dictionary<string, DataGridColumn>(StringComparer.OrdinalIgnoreCase)
            {
                ["Barcode"] = BarcodeCartColumn,
                ["InternalCode"] = InternalCodeCartColumn,
                ["ProductName"] = ProductNameCartColumn,
                ["Promotion"] = PromotionCartColumn,
                ["Quantity"] = QuantityCartColumn,
                ["Unit"] = UnitCartColumn,
                ["UnitPrice"] = UnitPriceCartColumn,
                ["DiscountPercent"] = DiscountPercentCartColumn,
                ["FinalUnitPrice"] = FinalUnitPriceCartColumn,
                ["LineTotal"] = LineTotalCartColumn,
                ["AvailableStock"] = AvailableStockCartColumn,
                ["ProjectedStock"] = ProjectedStockColumn
            };
        }

        /// <summary>
        /// Reloads the shared column set from settings and then applies it, so the grid reflects
        /// what other users last saved.
        /// </summary>
        private void LoadCartColumnSettings()
        {
            _visibleCartColumns = _cartColumnsSettingsService.Load();
            ApplyCartColumnVisibility();
        }

        /// <summary>
        /// A column is visible when its key is in the chosen set. ProjectedStock additionally needs
        /// _showProjectedStockColumn; for example, a ticked ProjectedStock stays hidden when the
        /// store forecast setting is off.
        /// </summary>
        private void ApplyCartColumnVisibility()
        {
            foreach (var pair in CartColumnsByKey())
            {
                var visible = _visibleCartColumns.Contains(pair.Key);
                if (pair.Key.Equals("ProjectedStock", StringComparison.OrdinalIgnoreCase))
                {
                    visible = visible && _showProjectedStockColumn;
                }
                pair.Value.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds the menu each time from the current visible set. StaysOpenOnClick lets several
        /// columns be toggled in one visit, and each toggle is saved at once by
        /// CartColumnMenuItem_OnClick.
        /// </summary>
        private void CartColumnsButton_OnClick(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = CartColumnsButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var key in SalesCartColumnsSettingsService.AllColumnKeys)
            {
                var item = new MenuItem
                {
                    Header = LocalizationService.T(CartColumnTitles[key]),
                    Tag = key,
                    IsCheckable = true,
                    IsChecked = _visibleCartColumns.Contains(key),
                    StaysOpenOnClick = true
                };
                item.Click += CartColumnMenuItem_OnClick;
                menu.Items.Add(item);
            }

            menu.Items.Add(new Separator());
            var restore = new MenuItem { Header = LocalizationService.T("Відновити стандартні") };
            restore.Click += RestoreCartColumnsMenuItem_OnClick;
            menu.Items.Add(restore);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Works on a copy of the visible set, so nothing changes unless saving succeeds. Unticking
        /// the last visible column is refused by ticking the item again. If saving fails, the tick
        /// is restored from the unchanged set so the menu matches the grid.
        /// </summary>
        private void CartColumnMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var item = sender as MenuItem;
            var key = item?.Tag as string;
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            var updated = new HashSet<string>(_visibleCartColumns, StringComparer.OrdinalIgnoreCase);
            if (item.IsChecked)
            {
                updated.Add(key);
            }
            else
            {
                updated.Remove(key);
            }

            if (updated.Count == 0)
            {
                item.IsChecked = true;
                StatusText.Text = "У поточному чеку має залишатися хоча б одна видима колонка.";
                return;
            }

            try
            {
                _cartColumnsSettingsService.Save(updated);
                _visibleCartColumns = updated;
                ApplyCartColumnVisibility();
                StatusText.Text = "Колонки поточного чека збережено для всіх користувачів.";
            }
            catch (Exception ex)
            {
                item.IsChecked = _visibleCartColumns.Contains(key);
                StatusText.Text = "Не вдалося зберегти колонки поточного чека: " + ex.Message;
            }
        }

        /// <summary>
        /// Saves the default set first and adopts it only after the save succeeds; on failure the
        /// current columns stay as they were.
        /// </summary>
        private void RestoreCartColumnsMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var defaults = SalesCartColumnsSettingsService.CreateDefaults();
                _cartColumnsSettingsService.Save(defaults);
                _visibleCartColumns = defaults;
                ApplyCartColumnVisibility();
                StatusText.Text = "Стандартний набір колонок відновлено для всіх користувачів.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося відновити колонки поточного чека: " + ex.Message;
            }
        }

        /// <summary>
        /// Creates the state and its tab together, linked through the TabItem's Tag. With select
        /// set to false the tab is only appended; the constructor uses this so it can choose the
        /// starting tab itself.
        /// </summary>
        private void AddCustomerTab(bool select = true)
        {
            var state = new CustomerTabState
            {
                Number = _nextTabNumber++
            };
            _customerTabStates.Add(state);

            var tab = new TabItem
            {
                Header = LocalizationService.T("Продаж") + " " + state.Number,
                Tag = state
            };
            CustomerTabs.Items.Add(tab);

            if (select)
            {
                CustomerTabs.SelectedItem = tab;
            }
        }

        private void AddCustomerTabButton_OnClick(object sender, RoutedEventArgs e)
        {
            AddCustomerTab(select: true);
            BarcodeBox.Focus();
        }

        /// <summary>
        /// SelectionChanged also bubbles up from inner selectors such as the cart DataGrid, so only
        /// events raised by CustomerTabs itself switch tabs. Pending grid edits are committed
        /// first, so they land in the cart being left.
        /// </summary>
        private void CustomerTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source != CustomerTabs)
            {
                return;
            }

            CommitCartEdit();
            SwitchToSelectedTab();
        }

        /// <summary>
        /// Rebinds the grid to the selected tab's cart and restores its customer and cash text;
        /// RenderCustomer and Recalculate then redraw totals for that cart. A selection with no
        /// state in Tag is ignored. Focus is queued at Background priority so it runs after the
        /// tab's visual switch.
        /// </summary>
        private void SwitchToSelectedTab()
        {
            var selectedTab = CustomerTabs.SelectedItem as TabItem;
            var state = selectedTab?.Tag as CustomerTabState;
            if (state == null)
            {
                return;
            }

            _currentTab = state;
            CartGrid.ItemsSource = state.Cart;
            _selectedCustomer = state.Customer;
            // Setting the text raises CashReceivedBox_OnTextChanged, which writes the same text
            // back into the tab that is now current.
            CashReceivedBox.Text = state.CashReceivedText ?? string.Empty;
            RenderCustomer();
            Recalculate();
            StatusText.Text = state.Cart.Count == 0
                ? LocalizationService.T("Продаж") + " " + state.Number + ": чек порожній."
                : LocalizationService.T("Продаж") + " " + state.Number + ": продовження відкладеного чека.";

            Dispatcher.BeginInvoke(new Action(() => BarcodeBox.Focus()), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void CommitCartEdit()
        {
            try
            {
                // The cell is committed before the row, which pushes a pending edit into the
                // SaleItem before the row edit closes.
                CartGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                CartGrid.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch
            {
                // Редагування могло вже завершитися клавішею Enter або кліком по іншій вкладці.
            }
        }

        /// <summary>
        /// Lookup order: a five-digit all-digit code is tried as an internal code, then every input
        /// is tried as an exact barcode among active products, then input containing letters opens
        /// a name search. Input that matches nothing and has no letters only reports "not found"
        /// and selects the text for retyping.
        /// </summary>
        private void BarcodeBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            e.Handled = true;
            var code = (BarcodeBox.Text ?? string.Empty).Trim();
            if (code.Length == 0)
            {
                return;
            }

            Product product = null;
            // Внутрішній код залишився лише 5-значний; 13-значний EAN обробляється як штрихкод.
            if (code.Length == 5 && code.All(char.IsDigit))
            {
                product = _productRepository.GetByInternalCodeExact(code);
            }
            if (product == null)
            {
                // Only active products count. Several active products sharing one barcode open a
                // picker preloaded with that code, and cancelling it leaves product null.
                var matches = _productRepository.GetProductsByBarcodeExact(code)
                    .Where(x => x.IsActive).ToList();
                if (matches.Count > 1)
                {
                    var picker = new ProductPickerWindow(
                        null,
                        code,
                        true,
                        _currentUser,
                        true)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    if (picker.ShowDialog() == true)
                    {
                        product = picker.SelectedProduct;
                    }
                }
                else if (matches.Count == 1)
                {
                    product = matches[0];
                }
            }

            // Input with letters that matched nothing becomes a name search. The picked product is
            // added directly, and the method ends here whether or not the picker returned one.
            if (product == null && code.Any(char.IsLetter))
            {
                var picker = new ProductPickerWindow(code, null, false, _currentUser, true)
                {
                    Owner = Window.GetWindow(this)
                };
                if (picker.ShowDialog() == true && picker.SelectedProduct != null)
                {
                    AddProduct(picker.SelectedProduct);
                    BarcodeBox.Clear();
                }
                else
                {
                    BarcodeBox.SelectAll();
                }
                BarcodeBox.Focus();
                return;
            }

            // The inactive test still matters, because the internal-code lookup above does not
            // filter by IsActive.
            if (product == null || !product.IsActive)
            {
                StatusText.Text = "Товар зі штрихкодом/кодом «" + code + "» не знайдено.";
                BarcodeBox.SelectAll();
                return;
            }

            // The box is cleared only after a successful add, so a failed lookup keeps the code on
            // screen.
            AddProduct(product);
            BarcodeBox.Clear();
            BarcodeBox.Focus();
        }

        private void SearchProductButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenProductSearch();
        }

        /// <summary>
        /// Handled in the preview phase, so shortcuts work while focus is inside the barcode box,
        /// the cash box or the grid. In credit mode the cash, card, mixed, cash-focus, customer and
        /// tab shortcuts are ignored, leaving the debt sale, search, discount and quantity keys.
        /// </summary>
        private void SalesView_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var modifiers = Keyboard.Modifiers;
            var control = (modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            var shift = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            if (!_creditMode && !control && e.Key == Key.F2)
            {
                e.Handled = true;
                StartRegularPayment("Cash", directCashFromMain: false);
                return;
            }

            if (!_creditMode && !control && e.Key == Key.F3)
            {
                e.Handled = true;
                StartRegularPayment("Card", directCashFromMain: false);
                return;
            }

            if (!_creditMode && !control && e.Key == Key.F4)
            {
                e.Handled = true;
                StartRegularPayment("Mixed", directCashFromMain: false);
                return;
            }

            if (!control && e.Key == Key.F5)
            {
                e.Handled = true;
                StartDebtSale();
                return;
            }

            if (!_creditMode && !control && e.Key == Key.F6)
            {
                e.Handled = true;
                // F6 moves to the cash box only while the cash panel is shown; in credit mode that
                // panel is collapsed.
                if (CashTenderPanel.Visibility == Visibility.Visible)
                {
                    CashReceivedBox.Focus();
                    CashReceivedBox.SelectAll();
                }
                return;
            }

            if (!control && e.Key == Key.F7)
            {
                e.Handled = true;
                OpenProductSearch();
                return;
            }

            if (!_creditMode && !control && e.Key == Key.F8)
            {
                e.Handled = true;
                SelectCustomer();
                return;
            }

            if (!control && e.Key == Key.F9)
            {
                e.Handled = true;
                OpenDiscountForSelectedItem();
                return;
            }

            // F10 is consumed whenever the module is on, even if recovery cannot be opened, so it
            // does not fall through to other handlers.
            if (!control && e.Key == Key.F10 && ModuleRuntime.IsEnabled("native-prro"))
            {
                e.Handled = true;
                if (_lastNativePrroStatus != null && _lastNativePrroStatus.CanOpenRecovery)
                {
                    OpenNativePrroRecovery();
                }
                return;
            }

            if (control && e.Key == Key.N && !_creditMode)
            {
                e.Handled = true;
                AddCustomerTab(select: true);
                BarcodeBox.Focus();
                return;
            }

            if (control && e.Key == Key.Tab && !_creditMode)
            {
                e.Handled = true;
                SwitchCustomerTab(shift ? -1 : 1);
                return;
            }

            // Ctrl+1 to Ctrl+9 map to tab indexes 0 to 8 by subtracting the D1 key value. For
            // example, Ctrl+3 gives index 2; a number past the last open tab is left unhandled.
            if (control && e.Key >= Key.D1 && e.Key <= Key.D9 && !_creditMode)
            {
                var index = (int)e.Key - (int)Key.D1;
                if (index < CustomerTabs.Items.Count)
                {
                    e.Handled = true;
                    CustomerTabs.SelectedIndex = index;
                }
                return;
            }

            if (control && e.Key == Key.Up)
            {
                e.Handled = true;
                ChangeSelectedQuantity(1);
                return;
            }

            if (control && e.Key == Key.Down)
            {
                e.Handled = true;
                ChangeSelectedQuantity(-1);
                return;
            }

            if (control && e.Key == Key.Delete)
            {
                e.Handled = true;
                ClearCurrentCartWithConfirmation();
                return;
            }

            // Escape clears a half-typed code and returns focus to the barcode box; with an empty
            // box it only refocuses.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (!string.IsNullOrWhiteSpace(BarcodeBox.Text))
                {
                    BarcodeBox.Clear();
                    StatusText.Text = "Введення скасовано.";
                }
                BarcodeBox.Focus();
                return;
            }

            // Plain Delete removes the selected cart line only when focus is outside text boxes or
            // in an empty barcode box. In any other text box it edits text as usual.
            if (e.Key == Key.Delete)
            {
                var focused = Keyboard.FocusedElement as TextBox;
                if (focused != null && !(focused == BarcodeBox && string.IsNullOrEmpty(BarcodeBox.Text)))
                {
                    return;
                }

                var item = CartGrid.SelectedItem as SaleItem;
                if (item == null)
                {
                    return;
                }

                e.Handled = true;
                RemoveSelectedItem();
            }
        }

        /// <summary>
        /// Deferred to Background priority so the focus change happens after whatever layout or
        /// navigation the caller is in the middle of.
        /// </summary>
        public void FocusPrimaryInput()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BarcodeBox.Focus();
                BarcodeBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Wraps around in both directions. For example, with 3 tabs and tab 0 selected,
        /// Ctrl+Shift+Tab gives (0 - 1 + 3) % 3 = 2, the last tab. Fewer than two tabs leaves the
        /// selection alone.
        /// </summary>
        private void SwitchCustomerTab(int delta)
        {
            var count = CustomerTabs.Items.Count;
            if (count < 2)
            {
                return;
            }

            var index = CustomerTabs.SelectedIndex < 0 ? 0 : CustomerTabs.SelectedIndex;
            CustomerTabs.SelectedIndex = (index + delta + count) % count;
        }

        /// <summary>
        /// The picker runs modally, and only a confirmed choice with a product is added; focus then
        /// returns to the barcode box either way.
        /// </summary>
        private void OpenProductSearch()
        {
            var picker = new ProductPickerWindow(null, null, false, _currentUser, true)
            {
                Owner = Window.GetWindow(this)
            };

            if (picker.ShowDialog() == true && picker.SelectedProduct != null)
            {
                AddProduct(picker.SelectedProduct);
            }

            BarcodeBox.Focus();
        }

        /// <summary>
        /// Quick buttons may be configured only by a signed-in user who is a super admin or holds
        /// the product edit permission.
        /// </summary>
        private bool CanConfigureQuickProducts =>
            _currentUser != null &&
            (_currentUser.IsSuperAdmin ||
             PermissionService.Has(_currentUser, "products.edit"));

        /// <summary>
        /// Reloads the slot array from the settings service and redraws the buttons.
        /// </summary>
        private void LoadQuickProducts()
        {
            _quickProductIds = _quickProductsSettingsService.Load();
            RenderQuickProducts();
        }

        /// <summary>
        /// Looks up each slot's product again on every render, so renamed or deleted products show
        /// current data. Empty slots can be clicked only by users who may configure them. The
        /// context menu is expected to hold the set item first and the clear item second, and clear
        /// is enabled only when the slot has a product.
        /// </summary>
        private void RenderQuickProducts()
        {
            if (_quickProductButtons == null)
            {
                return;
            }

            for (var i = 0; i < _quickProductButtons.Length; i++)
            {
                var button = _quickProductButtons[i];
                // Guards against a stored array shorter than the four buttons; missing entries
                // show as empty slots.
                var productId = i < _quickProductIds.Length ? _quickProductIds[i] : null;
                var product = productId.HasValue ? _productRepository.GetById(productId.Value) : null;

                if (product == null)
                {
                    button.Content = CreateQuickProductCaption(LocalizationService.T("+ Обрати товар"));
                    button.ToolTip = LocalizationService.T(CanConfigureQuickProducts
                        ? "Натисніть, щоб вибрати швидкий товар."
                        : "Швидкий товар ще не налаштовано адміністратором.");
                    button.IsEnabled = CanConfigureQuickProducts;
                }
                else
                {
                    button.Content = CreateQuickProductCaption(product.Name);
                    button.ToolTip = product.Name + " · "
                        + product.RetailPrice.ToString("N2") + " " + LocalizationService.T("грн")
                        + Environment.NewLine + LocalizationService.T("ЛКМ — додати до чека. ПКМ — змінити швидкий товар.");
                    button.IsEnabled = true;
                }

                if (button.ContextMenu != null)
                {
                    var menuItems = button.ContextMenu.Items.OfType<MenuItem>().ToArray();
                    if (menuItems.Length > 0)
                    {
                        menuItems[0].IsEnabled = CanConfigureQuickProducts;
                    }
                    if (menuItems.Length > 1)
                    {
                        menuItems[1].IsEnabled = CanConfigureQuickProducts && productId.HasValue;
                    }
                }
            }
        }

        /// <summary>
        /// MaxHeight keeps a long wrapped product name from stretching the button.
        /// </summary>
        private static TextBlock CreateQuickProductCaption(string text)
        {
            return new TextBlock
            {
                Text = text ?? string.Empty,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 36,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// An empty slot opens configuration instead of adding anything. A configured product that
        /// is missing or inactive is not added, and the status line asks for the button to be
        /// reassigned.
        /// </summary>
        private void QuickProductButton_OnClick(object sender, RoutedEventArgs e)
        {
            int slot;
            if (!TryGetQuickProductSlot(sender as Button, out slot))
            {
                return;
            }

            var productId = _quickProductIds[slot];
            if (!productId.HasValue)
            {
                ConfigureQuickProduct(slot);
                return;
            }

            var product = _productRepository.GetById(productId.Value);
            if (product == null || !product.IsActive)
            {
                StatusText.Text = LocalizationService.T("Швидкий товар недоступний або неактивний. Змініть налаштування кнопки.");
                BarcodeBox.Focus();
                return;
            }

            AddProduct(product);
            BarcodeBox.Focus();
        }

        /// <summary>
        /// The clicked menu item is traced back to the button that owns the context menu, which
        /// gives the slot number.
        /// </summary>
        private void ConfigureQuickProductMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            int slot;
            if (TryGetQuickProductSlot(GetQuickProductContextButton(sender as MenuItem), out slot))
            {
                ConfigureQuickProduct(slot);
            }
        }

        /// <summary>
        /// The permission is checked here as well as in the menu's enabled state, so the action
        /// cannot clear a slot for an unauthorized user.
        /// </summary>
        private void ClearQuickProductMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            int slot;
            if (!TryGetQuickProductSlot(GetQuickProductContextButton(sender as MenuItem), out slot)
                || !CanConfigureQuickProducts)
            {
                return;
            }

            _quickProductIds[slot] = null;
            SaveQuickProducts(LocalizationService.T("Швидку кнопку очищено."));
        }

        /// <summary>
        /// A product can occupy only one slot. For example, picking product 42 for slot 2 while
        /// slot 0 already holds 42 empties slot 0 and fills slot 2. A cancelled picker changes
        /// nothing.
        /// </summary>
        private void ConfigureQuickProduct(int slot)
        {
            if (!CanConfigureQuickProducts)
            {
                StatusText.Text = LocalizationService.T("Налаштовувати швидкі товари може адміністратор або користувач із правом редагування товарів.");
                BarcodeBox.Focus();
                return;
            }

            var picker = new ProductPickerWindow(null, null, false, _currentUser, true)
            {
                Owner = Window.GetWindow(this)
            };

            if (picker.ShowDialog() == true && picker.SelectedProduct != null)
            {
                for (var i = 0; i < _quickProductIds.Length; i++)
                {
                    if (i != slot && _quickProductIds[i] == picker.SelectedProduct.Id)
                    {
                        _quickProductIds[i] = null;
                    }
                }

                _quickProductIds[slot] = picker.SelectedProduct.Id;
                SaveQuickProducts(LocalizationService.T("Швидкий товар збережено: ") + picker.SelectedProduct.Name);
            }

            BarcodeBox.Focus();
        }

        /// <summary>
        /// Reloads from the settings store after saving, so the buttons show what was actually
        /// stored. Failures are logged and shown in a message box; the success message is set only
        /// when the save went through.
        /// </summary>
        private void SaveQuickProducts(string successMessage)
        {
            try
            {
                _quickProductsSettingsService.Save(_quickProductIds);
                LoadQuickProducts();
                StatusText.Text = successMessage;
            }
            catch (Exception exception)
            {
                DiagnosticsService.WriteOperationalLog("quick-products-settings-save", exception);
                MessageBox.Show(
                    LocalizationService.T("Не вдалося зберегти швидкі товари.") + Environment.NewLine + exception.Message,
                    "OutPOSt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The menu item's container is the ContextMenu, and its PlacementTarget is the button it
        /// was opened on; any gap in that chain gives null.
        /// </summary>
        private static Button GetQuickProductContextButton(MenuItem item)
        {
            var menu = item == null ? null : ItemsControl.ItemsControlFromItemContainer(item) as ContextMenu;
            return menu == null ? null : menu.PlacementTarget as Button;
        }

        /// <summary>
        /// The slot comes from the button's Tag parsed with the invariant culture. A null button, a
        /// non-numeric Tag, or a value below 0 or at or above SlotCount makes the method return
        /// false.
        /// </summary>
        private static bool TryGetQuickProductSlot(Button button, out int slot)
        {
            slot = -1;
            return button != null &&
                int.TryParse(
                    Convert.ToString(button.Tag, CultureInfo.InvariantCulture),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out slot) &&
                slot >= 0 && slot < QuickProductsSettingsService.SlotCount;
        }

        /// <summary>
        /// Adds one unit of the product to the current cart, merging into an existing line when it
        /// matches. It then selects the line, reports stock and recalculates, and for weighed or
        /// measured goods opens the quantity cell for editing. Nothing happens if no tab is bound.
        /// </summary>
        private void AddProduct(Product product)
        {
            if (CurrentCart == null)
            {
                return;
            }

            decimal? servicePrice = null;
            // Services priced at sale time ask for a price first. A cancelled dialog adds nothing,
            // and a price of zero or less, or below the product minimum, is rejected; for example,
            // a minimum of 50 rejects both 40 and 0.
            if (product.IsService && product.ServicePriceOnSale)
            {
                var priceInput = new CashAmountWindow(
                    LocalizationService.T("Ціна послуги"),
                    LocalizationService.T("Ціна за одиницю"),
                    LocalizationService.T("Додати"),
                    product.Name,
                    product.RetailPrice,
                    false,
                    false)
                {
                    Owner = Window.GetWindow(this)
                };

                if (priceInput.ShowDialog() != true)
                {
                    return;
                }

                servicePrice = priceInput.Amount;
                if (servicePrice <= 0m || servicePrice < product.MinimumPrice)
                {
                    MessageBox.Show("Ціна послуги повинна бути додатною та не нижчою за мінімальну.");
                    return;
                }
            }

            // A product already in the cart gets one more unit instead of a new line. For a
            // service priced at sale time the match also needs the same unit price, so the same
            // service at 200 and 300 becomes two lines.
            var existingLine = CurrentCart.FirstOrDefault((x) => x.ProductId == product.Id &&
                      (!servicePrice.HasValue || x.UnitPrice == servicePrice.Value));
            SaleItem lineToFocus;
            if (existingLine != null)
            {
                existingLine.Quantity += 1m;
                RecalculateLine(existingLine);
                lineToFocus = existingLine;
            }
            else
            {
                // A new line copies the product data at add time with quantity 1, so LineTotal
                // starts equal to the unit price until Recalculate applies discounts.
                // ServiceCostKnown is true for goods, and for services only when an estimated cost
                // is set.
                var item = new SaleItem
                {
                    ProductId = product.Id,
                    ItemKind = product.ItemKind,
                    ServiceCostKnown = !product.IsService || product.ServiceEstimatedCost.HasValue,
                    InternalCode = product.InternalCode,
                    Barcode = product.PrimaryBarcode,
                    ProductName = product.Name,
                    Sku = product.Sku,
                    UnitName = UnitRules.Normalize(product.UnitName),
                    CategoryId = product.CategoryId,
                    Quantity = 1m,
                    UnitPrice = servicePrice ?? product.RetailPrice,
                    MinimumPrice = product.MinimumPrice,
                    LineTotal = servicePrice ?? product.RetailPrice,
                    AvailableStock = product.StockQuantity
                };
                lineToFocus = item;
                CurrentCart.Add(item);
            }

            // Selecting the line makes it the target of later discount, quantity and remove
            // actions.
            CartGrid.SelectedItem = lineToFocus;
            CartGrid.ScrollIntoView(lineToFocus);
            SetStockStatus(lineToFocus, "Додано: " + product.Name);
            Recalculate();
            // Called last, after the line exists and totals are current, because it queues the
            // quantity edit on that line.
            FocusQuantityForWeightedProduct(product, lineToFocus);
        }

        /// <summary>
        /// Weighed products and measured units (as UnitRules defines them) need a typed quantity
        /// instead of the default single unit.
        /// </summary>
        internal static bool RequiresManualQuantity(Product product)
        {
            return product != null &&
                   (product.IsWeighted || UnitRules.IsMeasuredUnit(product.UnitName));
        }

        /// <summary>
        /// Only full-row, single-item selection passes. This is the condition the constructor
        /// enforces on CartGrid.
        /// </summary>
        internal static bool IsCartGridSelectionContractCompatible(
            DataGridSelectionUnit selectionUnit,
            DataGridSelectionMode selectionMode)
        {
            return selectionUnit == DataGridSelectionUnit.FullRow &&
                   selectionMode == DataGridSelectionMode.Single;
        }

        private static void EnsureCartGridSelectionContract(
            DataGridSelectionUnit selectionUnit,
            DataGridSelectionMode selectionMode)
        {
            if (!IsCartGridSelectionContractCompatible(selectionUnit, selectionMode))
            {
                throw new InvalidOperationException(
                    "CartGrid must use FullRow + Single because SalesView selects receipt positions through SelectedItem.");
            }
        }

        /// <summary>
        /// The edit is queued at Background priority so the grid has created the new row before the
        /// cell is entered. A nested Input-priority step selects the editor's text only if keyboard
        /// focus is still inside the grid.
        /// </summary>
        private void FocusQuantityForWeightedProduct(Product product, SaleItem item)
        {
            if (!RequiresManualQuantity(product) || item == null)
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // By the time this runs the line may have been removed, the tab switched or the
                // view unloaded. Each of those ends the attempt without a message.
                if (!IsLoaded || CurrentCart == null || !CurrentCart.Contains(item))
                {
                    return;
                }
                // The cell cannot be edited when the quantity column is hidden, so the cashier is
                // told to show it.
                if (QuantityCartColumn.Visibility != Visibility.Visible)
                {
                    StatusText.Text = "Ваговий товар додано. Увімкніть колонку «К-сть», щоб увести вагу.";
                    BarcodeBox.Focus();
                    return;
                }

                CartGrid.SelectedItem = item;
                CartGrid.ScrollIntoView(item, QuantityCartColumn);
                CartGrid.CurrentCell = new DataGridCellInfo(item, QuantityCartColumn);
                CartGrid.Focus();
                CartGrid.BeginEdit();
                UiLocalizationBehavior.SetDataText(
                    StatusText,
                    LocalizationService.T("Ваговий товар «") + item.ProductName +
                    LocalizationService.T("»: введіть вагу та натисніть Enter."));

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Користувач вручну керує фокусом; не отримуємо фоновий SelectAll після його переходу назад.
                    var focusedTextBox = Keyboard.FocusedElement as TextBox;
                    if (focusedTextBox != null && CartGrid.IsKeyboardFocusWithin)
                    {
                        focusedTextBox.SelectAll();
                    }
                }), System.Windows.Threading.DispatcherPriority.Input);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Enter in the quantity column commits the typed weight and sends focus back to the
        /// barcode box instead of letting the DataGrid move to the next row.
        /// </summary>
        private void CartGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key != Key.Return && e.Key != Key.Return) ||
                CartGrid.CurrentCell.Column != QuantityCartColumn ||
                !CartGrid.IsKeyboardFocusWithin)
            {
                return;
            }

            // Явно зберігаємо введення до того, як DataGrid перейде на наступну позицію.
            e.Handled = true;
            // CommitEdit returns false when the cell value fails validation. The editor then stays
            // open and focus does not move.
            if (!CartGrid.CommitEdit(DataGridEditingUnit.Cell, true))
            {
                return;
            }
            CartGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // ContextIdle is lower than the Background priority used in CartGrid_OnCellEditEnding,
            // so the line's validation and recalculation run before this clears and focuses the
            // barcode box.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Місце для наступного штрихкоду; з ваговим Enter після введення продаж не проводиться.
                BarcodeBox.Clear();
                BarcodeBox.Focus();
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Deferred because, when CellEditEnding fires, the edited value has not yet been pushed
        /// into the SaleItem. The queued check then corrects invalid values in place and
        /// recalculates the line and the totals.
        /// </summary>
        private void CartGrid_OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var item = e.Row.Item as SaleItem;
                if (item != null)
                {
                    // An invalid quantity falls back to the unit's default step rather than to the
                    // previous value.
                    if (!UnitRules.IsValidQuantity(item.UnitName, item.Quantity))
                    {
                        MessageBox.Show("Кількість повинна бути більшою за нуль.", "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Warning);
                        item.Quantity = UnitRules.DefaultStep(item.UnitName);
                    }

                    if (item.UnitPrice < 0)
                    {
                        MessageBox.Show("Ціна не може бути від'ємною.", "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Warning);
                        item.UnitPrice = 0m;
                    }

                    // The 0.0001 tolerance absorbs rounding in the typed value. For example, a
                    // minimum of 95.00 accepts 94.99995 but resets 94.99 to 95.00.
                    if (item.MinimumPrice > 0m && item.UnitPrice + 0.0001m < item.MinimumPrice)
                    {
                        MessageBox.Show(
                            "Ціна товару «" + item.ProductName + "» не може бути нижчою за мінімальну: " +
                            item.MinimumPrice.ToString("N2") + LocalizationService.T(" грн."),
                            "OutPOSt",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        item.UnitPrice = item.MinimumPrice;
                    }
                    // A discount that would drop the price under the minimum is removed entirely.
                    // For example, price 100, minimum 95 and 10% give 90 + 0.0001 < 95, so the
                    // discount becomes 0.
                    if (item.MinimumPrice > 0m &&
                        item.DiscountPercent > 0m &&
                        item.UnitPrice * (1m - item.DiscountPercent / 100m) + 0.0001m < item.MinimumPrice)
                    {
                        item.DiscountPercent = 0m;
                    }

                    RecalculateLine(item);
                    SetStockStatus(item, "Позицію чека змінено.");
                }

                Recalculate();
                BarcodeBox.Focus();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void IncreaseButton_OnClick(object sender, RoutedEventArgs e)
        {
            ChangeSelectedQuantity(1);
        }

        private void DecreaseButton_OnClick(object sender, RoutedEventArgs e)
        {
            ChangeSelectedQuantity(-1);
        }

        /// <summary>
        /// Steps by the unit's default step. Decreasing a quantity at or below one step removes the
        /// line: with a step of 1, quantity 3 goes to 2, and quantity 1 is removed. Pending edits
        /// are committed first so the step applies to the current value.
        /// </summary>
        private void ChangeSelectedQuantity(int direction)
        {
            CommitCartEdit();
            var item = CartGrid.SelectedItem as SaleItem;
            if (item == null)
            {
                StatusText.Text = "Оберіть позицію в чеку.";
                BarcodeBox.Focus();
                return;
            }

            var step = UnitRules.DefaultStep(item.UnitName);
            if (direction > 0)
            {
                item.Quantity += step;
                RecalculateLine(item);
                SetStockStatus(item, "Кількість збільшено.");
            }
            else if (item.Quantity <= step)
            {
                CurrentCart.Remove(item);
                StatusText.Text = "Позицію прибрано з чека.";
            }
            else
            {
                item.Quantity -= step;
                RecalculateLine(item);
                SetStockStatus(item, "Кількість зменшено.");
            }

            Recalculate();
            BarcodeBox.Focus();
        }

        private void DiscountButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenDiscountForSelectedItem();
        }

        /// <summary>
        /// Checks the discount permission before anything else and reports a refusal in the status
        /// line. The dialog receives price, minimum and current percent, and only a confirmed
        /// result changes the line.
        /// </summary>
        private void OpenDiscountForSelectedItem()
        {
            try
            {
                PermissionService.Demand(_currentUser, "sales.discount", "застосування ручної знижки");
            }
            catch (UnauthorizedAccessException accessException)
            {
                StatusText.Text = accessException.Message;
                BarcodeBox.Focus();
                return;
            }

            CommitCartEdit();
            var item = CartGrid.SelectedItem as SaleItem;
            if (item == null)
            {
                StatusText.Text = "Оберіть позицію в чеку для знижки.";
                BarcodeBox.Focus();
                return;
            }

            var window = new DiscountWindow(item.ProductName, item.UnitPrice, item.MinimumPrice, item.DiscountPercent)
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() == true)
            {
                item.DiscountPercent = window.DiscountPercent;
                RecalculateLine(item);
                Recalculate();
            }

            BarcodeBox.Focus();
        }

        /// <summary>
        /// Right-clicking a row selects it first, so the context menu's info and remove actions
        /// work on the clicked line.
        /// </summary>
        private void CartGrid_OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var row = ItemsControl.ContainerFromElement(CartGrid, e.OriginalSource as DependencyObject) as DataGridRow;
            if (row != null)
            {
                CartGrid.SelectedItem = row.Item;
            }
        }

        /// <summary>
        /// After the info window closes, the line is reloaded from the database so edits made there
        /// show on the receipt. Any price typed into the line is replaced by the current retail
        /// price; quantity and discount percent are kept.
        /// </summary>
        private void ProductInfoMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var item = CartGrid.SelectedItem as SaleItem;
            if (item == null || item.ProductId <= 0)
            {
                return;
            }

            var window = new ProductInfoWindow(_currentUser, item.ProductId)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();

            var product = _productRepository.GetById(item.ProductId);
            if (product != null)
            {
                item.ProductName = product.Name;
                item.UnitName = product.UnitName;
                item.UnitPrice = product.RetailPrice;
                item.MinimumPrice = product.MinimumPrice;
                item.AvailableStock = product.StockQuantity;
                item.Barcode = product.PrimaryBarcode;
                RecalculateLine(item);
                Recalculate();
            }

            BarcodeBox.Focus();
        }

        private void RemoveProductMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            RemoveSelectedItem();
        }

        private void RemoveButton_OnClick(object sender, RoutedEventArgs e)
        {
            RemoveSelectedItem();
        }

        /// <summary>
        /// Removes only the selected line; with nothing selected or no tab bound it does nothing.
        /// </summary>
        private void RemoveSelectedItem()
        {
            var item = CartGrid.SelectedItem as SaleItem;
            if (item == null || CurrentCart == null)
            {
                return;
            }

            CurrentCart.Remove(item);
            UiLocalizationBehavior.SetDataText(
                StatusText,
                LocalizationService.T("Позицію «") + item.ProductName +
                LocalizationService.T("» прибрано з чека."));
            Recalculate();
            BarcodeBox.Focus();
        }

        private void ClearButton_OnClick(object sender, RoutedEventArgs e)
        {
            ClearCurrentCartWithConfirmation();
        }

        /// <summary>
        /// An empty cart just returns focus. Otherwise a Yes/No prompt guards the clear, and only
        /// Yes empties the cart.
        /// </summary>
        private void ClearCurrentCartWithConfirmation()
        {
            if (CurrentCart == null || CurrentCart.Count == 0)
            {
                BarcodeBox.Focus();
                return;
            }

            var result = MessageBox.Show(
                "Очистити поточний чек?",
                "OutPOSt",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                BarcodeBox.Focus();
                return;
            }

            CurrentCart.Clear();
            Recalculate();
            StatusText.Text = "Поточний чек очищено.";
            BarcodeBox.Focus();
        }

        private void SelectCustomerButton_OnClick(object sender, RoutedEventArgs e)
        {
            SelectCustomer();
        }

        /// <summary>
        /// A cancelled picker leaves the current customer unchanged.
        /// </summary>
        private void SelectCustomer()
        {
            var picker = new CustomerPickerWindow(_currentUser)
            {
                Owner = Window.GetWindow(this)
            };
            if (picker.ShowDialog() == true)
            {
                SetCustomer(picker.SelectedCustomer);
            }

            BarcodeBox.Focus();
        }

        private void ClearCustomerButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetCustomer(null);
            BarcodeBox.Focus();
        }

        /// <summary>
        /// Changing the customer resets the tab's bonus spend. The ids are compared null-safely:
        /// going from customer 5 to 7, or from 5 to none, resets it, while choosing 5 again keeps
        /// it. The group lookup runs only with promotions enabled, and Recalculate then reprices
        /// the cart for the new customer.
        /// </summary>
        private void SetCustomer(Customer customer)
        {
            if (_currentTab != null &&
                _selectedCustomer?.Id != customer?.Id)
            {
                _currentTab.LoyaltySpend = 0m;
            }
            _selectedCustomer = customer;
            if (_currentTab != null)
            {
                _currentTab.Customer = customer;
            }
            _selectedCustomerGroupId = _promotionsEnabled && customer != null
                ? _optionalModules.GetCustomerGroupId(customer.Id)
                : null;
            RenderCustomer();
            Recalculate();
        }

        /// <summary>
        /// Shows the name and current debt from the cached Customer object; Recalculate may later
        /// extend the debt line with the bonus balance.
        /// </summary>
        private void RenderCustomer()
        {
            var customer = _selectedCustomer;
            if (customer == null)
            {
                CustomerText.Text = "не вибрано";
                CustomerDebtText.Text = string.Empty;
                ClearCustomerButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                UiLocalizationBehavior.SetDataText(CustomerText, customer.Name);
                CustomerDebtText.Text = "Борг: " + customer.CurrentDebt.ToString("N2") +
                    LocalizationService.T(" грн");
                ClearCustomerButton.Visibility = Visibility.Visible;
            }
        }

        private void CashButton_OnClick(object sender, RoutedEventArgs e)
        {
            StartRegularPayment("Cash", directCashFromMain: false);
        }

        private void CardButton_OnClick(object sender, RoutedEventArgs e)
        {
            StartRegularPayment("Card", directCashFromMain: false);
        }

        private void MixedButton_OnClick(object sender, RoutedEventArgs e)
        {
            StartRegularPayment("Mixed", directCashFromMain: false);
        }

        /// <summary>
        /// The raw text is saved into the tab before the length check, so it survives tab switches.
        /// Text that is too long replaces the change with a dash and a blocking message, and the
        /// payment paths refuse it later through EnsureCashReceivedInputSafe.
        /// </summary>
        private void CashReceivedBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_currentTab != null)
            {
                _currentTab.CashReceivedText = CashReceivedBox.Text ?? string.Empty;
            }
            if (!IsCashReceivedInputLengthAllowed(CashReceivedBox.Text))
            {
                if (CashChangeText != null)
                {
                    CashChangeText.Text = "—";
                }
                if (StatusText != null)
                {
                    StatusText.Text = "Сума в полі «Отримано» надто велика. Продаж заблоковано.";
                }
                return;
            }
            UpdateCashChange();
        }

        /// <summary>
        /// For example, "1250.50" has seven characters and passes, while a scanned 13-digit barcode
        /// fails. Surrounding spaces are trimmed before counting, and empty text is allowed.
        /// </summary>
        internal const int MaxCashReceivedInputLength = 7;

        internal static bool IsCashReceivedInputLengthAllowed(string value)
        {
            return string.IsNullOrWhiteSpace(value) || value.Trim().Length <= MaxCashReceivedInputLength;
        }

        /// <summary>
        /// Used by both EnsureCart and PostSale, so text that got too long is caught right before
        /// the sale is committed.
        /// </summary>
        private bool EnsureCashReceivedInputSafe()
        {
            if (IsCashReceivedInputLengthAllowed(CashReceivedBox.Text))
            {
                return true;
            }

            StatusText.Text = "Сума в полі «Отримано» надто велика. Продаж заблоковано.";
            MessageBox.Show(
                "У полі «Отримано» введено понад " + MaxCashReceivedInputLength.ToString() +
                " символів. Схоже, штрихкод потрапив у поле суми.\n\nПродаж неможливий. Очистіть поле «Отримано» та введіть правильну суму.",
                "Аномально велика сума",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            CashReceivedBox.Focus();
            CashReceivedBox.SelectAll();
            return false;
        }

        /// <summary>
        /// Enter in the cash box posts a cash sale directly, using the typed amount, without the
        /// payment window.
        /// </summary>
        private void CashReceivedBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            e.Handled = true;
            StartRegularPayment("Cash", directCashFromMain: true);
        }

        /// <summary>
        /// Checks the permission and the cart, recalculates, and takes the total from the line
        /// totals. Enter in the cash box goes through the direct cash path; every other mode opens
        /// PaymentWindow. Any unpaid remainder must become customer debt through
        /// TryCompleteUnderpayment before PostSale is called.
        /// </summary>
        private void StartRegularPayment(string mode, bool directCashFromMain)
        {
            try
            {
                PermissionService.Demand(_currentUser, "sales.create", "проведення продажу");
            }
            catch (Exception access)
            {
                MessageBox.Show(access.Message);
                return;
            }
            if (!EnsureCart())
            {
                return;
            }

            Recalculate();
            var total = CurrentCart.Sum(x => x.LineTotal);

            if (string.Equals(mode, "Cash", StringComparison.OrdinalIgnoreCase) && directCashFromMain)
            {
                decimal received;
                if (!TryGetCashReceived(total, out received))
                {
                    StatusText.Text = "Введіть коректну суму, яку дав клієнт.";
                    CashReceivedBox.Focus();
                    CashReceivedBox.SelectAll();
                    return;
                }

                // Amounts within 0.004 of the total count as paid in full. For example, a total of
                // 100.00 with 99.997 received gives 100.001, which is not below 100, so the change
                // is round(-0.003, 2) = 0.00.
                if (received + 0.004m < total)
                {
                    var cashTendered = decimal.Round(Math.Max(0m, received), 2);
                    var payments = new List<Payment>();
                    if (cashTendered > 0.004m)
                    {
                        payments.Add(new Payment
                        {
                            PaymentType = "Cash",
                            Amount = cashTendered
                        });
                    }

                    // For example, a total of 100.00 with 80 received records a cash payment of
                    // 80.00 and asks to put the outstanding 20.00 on a customer's debt. With
                    // nothing received, there is no cash line at all.
                    var outstanding = decimal.Round(total - cashTendered, 2);
                    if (!TryCompleteUnderpayment(payments, outstanding))
                    {
                        BarcodeBox.Focus();
                        return;
                    }

                    PostSale(payments, null);
                }
                else
                {
                    // The cash payment records the sale total, not the amount handed over; the
                    // difference goes to PostSale only as change for the receipt and the message.
                    var change = decimal.Round(received - total, 2);
                    PostSale(new List<Payment>
                    {
                        new Payment
                        {
                            PaymentType = "Cash",
                            Amount = total
                        }
                    }, null, change);
                }
            }
            else
            {
                // The payment window is prefilled with the cash box text and returns the payment
                // list, any outstanding amount and the change.
                var payment = new PaymentWindow(total, mode, CashReceivedBox.Text)
                {
                    Owner = Window.GetWindow(this)
                };
                if (payment.ShowDialog() == true)
                {
                    var payments = payment.Payments.ToList();
                    if (payment.OutstandingAmount > 0.004m &&
                        !TryCompleteUnderpayment(payments, payment.OutstandingAmount))
                    {
                        BarcodeBox.Focus();
                        return;
                    }

                    PostSale(payments, null, payment.ChangeAmount);
                }
            }
        }

        /// <summary>
        /// Turns an unpaid remainder into a Debt payment. It needs the debt permission, the
        /// cashier's agreement, a credit customer, credit allowed on a fresh copy of that customer,
        /// and room under the credit limit. Every refusal returns false and leaves payments
        /// unchanged, so the caller abandons the sale.
        /// </summary>
        private bool TryCompleteUnderpayment(List<Payment> payments, decimal outstandingAmount)
        {
            outstandingAmount = decimal.Round(outstandingAmount, 2);
            if (outstandingAmount <= 0.004m)
            {
                return true;
            }

            try
            {
                PermissionService.Demand(_currentUser, "sales.debt",
                    "запис неоплаченої частини продажу в борг");
            }
            catch (Exception access)
            {
                MessageBox.Show(access.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            var decision = new UnderpaymentDebtPromptWindow(outstandingAmount)
            {
                Owner = Window.GetWindow(this)
            };
            if (decision.ShowDialog() != true)
            {
                return false;
            }

            var picker = new CustomerPickerWindow(_currentUser, creditOnly: true)
            {
                Owner = Window.GetWindow(this)
            };
            if (picker.ShowDialog() != true || picker.SelectedCustomer == null)
            {
                return false;
            }

            // The customer is read again so the debt and limit checks use current database values;
            // the picker's copy is used only if the lookup finds nothing.
            var customer = _customerRepository.GetById(picker.SelectedCustomer.Id) ?? picker.SelectedCustomer;
            if (!customer.IsActive || !customer.CreditAllowed)
            {
                MessageBox.Show("Для цього клієнта продаж у борг заборонено.", "OutPOSt",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // A tolerance of 0.004 applies. For example, a debt of 900 plus 150 against a limit of
            // 1000 gives 1050, which is above 1000.004, so the sale is refused.
            if (customer.CreditLimit.HasValue &&
                customer.CurrentDebt + outstandingAmount > customer.CreditLimit.Value + 0.004m)
            {
                MessageBox.Show(
                    "Ліміт боргу клієнта буде перевищено.\nПоточний борг: " +
                    customer.CurrentDebt.ToString("N2") + LocalizationService.T(" грн.\nНовий борг: ") +
                    outstandingAmount.ToString("N2") + LocalizationService.T(" грн.\nЛіміт: ") +
                    customer.CreditLimit.Value.ToString("N2") + LocalizationService.T(" грн."),
                    "OutPOSt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // The confirmation defaults to No, so an accidental Enter does not record a debt.
            var confirmed = MessageBox.Show(
                "Записати борг на " + customer.Name + "?\n\nСума боргу: " +
                outstandingAmount.ToString("N2") + LocalizationService.T(" грн."),
                "Підтвердження боргу",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (confirmed != MessageBoxResult.Yes)
            {
                return false;
            }

            payments.Add(new Payment
            {
                PaymentType = "Debt",
                Amount = outstandingAmount
            });
            // The debt customer becomes the receipt's customer, so the posted sale carries the id
            // the debt belongs to.
            SetCustomer(customer);
            return true;
        }

        /// <summary>
        /// Empty text means exact payment. Otherwise spaces are removed and a comma becomes a
        /// decimal point before invariant parsing; for example, "1 250,50" gives 1250.50. Negative
        /// or unparsable text returns false.
        /// </summary>
        private bool TryGetCashReceived(decimal total, out decimal received)
        {
            var text = (CashReceivedBox.Text ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                received = total;
                return true;
            }

            text = text.Replace(" ", string.Empty).Replace(',', '.');
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out received) &&
                received >= 0m;
        }

        /// <summary>
        /// Change is shown as received minus total. For example, 200 received for 187.40 shows
        /// 12.60, and 150 received shows a shortage of 37.40 with a minus sign. Unparsable input
        /// shows a dash.
        /// </summary>
        private void UpdateCashChange()
        {
            if (CashChangeText == null || TotalText == null)
            {
                return;
            }

            var total = CurrentCart == null ? 0m : CurrentCart.Sum(x => x.LineTotal);
            decimal received;
            if (!TryGetCashReceived(total, out received))
            {
                CashChangeText.Text = "—";
                return;
            }

            var change = received - total;
            CashChangeText.Text = change >= 0m
                ? change.ToString("N2") + LocalizationService.T(" грн")
                : "−" + Math.Abs(change).ToString("N2") + LocalizationService.T(" грн");
        }

        private void DebtButton_OnClick(object sender, RoutedEventArgs e)
        {
            StartDebtSale();
        }

        /// <summary>
        /// Needs the debt permission and a valid cart. With no customer on the tab, a credit-only
        /// picker is shown, and cancelling it ends the sale. The customer is then refreshed from
        /// the database and must have credit allowed. The debt payment window supplies the payments
        /// and the due date passed to PostSale.
        /// </summary>
        private void StartDebtSale()
        {
            try
            {
                PermissionService.Demand(_currentUser, "sales.debt", "продаж у борг");
            }
            catch (Exception access)
            {
                MessageBox.Show(access.Message);
                return;
            }
            if (!EnsureCart())
            {
                return;
            }

            if (_selectedCustomer == null)
            {
                var picker = new CustomerPickerWindow(_currentUser, creditOnly: true)
                {
                    Owner = Window.GetWindow(this)
                };
                if (picker.ShowDialog() != true)
                {
                    return;
                }

                SetCustomer(picker.SelectedCustomer);
            }

            // Reloading updates the tab's copy with current debt and credit settings before the
            // CreditAllowed check and the payment window see it.
            _selectedCustomer = _customerRepository.GetById(_selectedCustomer.Id) ?? _selectedCustomer;
            SetCustomer(_selectedCustomer);
            if (!_selectedCustomer.CreditAllowed)
            {
                MessageBox.Show("Для цього клієнта продаж у борг заборонено.", "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Recalculate();
            var paymentWindow = new DebtSalePaymentWindow(CurrentCart.Sum(x => x.LineTotal), _selectedCustomer)
            {
                Owner = Window.GetWindow(this)
            };

            if (paymentWindow.ShowDialog() != true)
            {
                return;
            }

            PostSale(paymentWindow.Payments, paymentWindow.DueDate);
        }

        /// <summary>
        /// Checks in this order: the cart has lines, the cash text is within the length limit,
        /// pending grid edits are committed, and then every quantity is valid for its unit.
        /// Committing before the quantity check makes a just-typed value part of the check.
        /// </summary>
        private bool EnsureCart()
        {
            if (CurrentCart == null || CurrentCart.Count == 0)
            {
                StatusText.Text = "Спочатку додайте товар у чек.";
                return false;
            }

            if (!EnsureCashReceivedInputSafe())
            {
                return false;
            }

            CommitCartEdit();
            var invalidQuantity = CurrentCart.FirstOrDefault(x => !UnitRules.IsValidQuantity(x.UnitName, x.Quantity));
            if (invalidQuantity != null)
            {
                MessageBox.Show(
                    "Перевірте кількість товару «" + invalidQuantity.ProductName + "». Вона повинна бути більшою за нуль.",
                    "OutPOSt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Commits the sale and then reports on it. A flag set atomically blocks a second post.
        /// Permission, fiscal channel choice, cash shift, stock and Native PRRO preflight are all
        /// checked before the local commit; any refusal returns with the cart untouched. After the
        /// commit, errors are reported without undoing the sale. The finally block prints the
        /// receipt, re-enables the view and releases the flag on every path.
        /// </summary>
        private async void PostSale(List<Payment> payments, DateTime? dueDate, decimal changeAmount = 0m)
        {
            if (!EnsureCashReceivedInputSafe())
            {
                return;
            }
            // Only the call that changes the flag from 0 to 1 continues; a concurrent call just
            // reports that a sale is already being posted.
            if (Interlocked.CompareExchange(ref _postingSale, 1, 0) != 0)
            {
                StatusText.Text = "Продаж уже проводиться. Дочекайтеся завершення поточної операції.";
                return;
            }
            // Marks the point after which the sale exists in the database. The outer catch uses it
            // to choose between "saved, check it" and "not saved, retry".
            var localSaleCommitted = false;
            MerchandiseReceipt committedReceipt = null;
            // Disabling the whole view blocks input while awaits run on the UI thread. The finally
            // block turns it back on.
            IsEnabled = false;
            try
            {
                // A debt payment must exceed 0.004 to count; such a sale then requires the debt
                // permission instead of the plain create permission.
                var debtPayment = payments.Any(x =>
                    string.Equals(x.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase) &&
                    x.Amount > 0.004m);
                var requiredPermission = debtPayment ? "sales.debt" : "sales.create";
                try
                {
                    PermissionService.Demand(_currentUser, requiredPermission, "проведення продажу");
                }
                catch (Exception access)
                {
                    MessageBox.Show(access.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    BarcodeBox.Focus();
                    return;
                }

                // Фіскалізація ставиться в чергу атомарно разом із локальним продажем.
                CheckBoxSettings fiscalSettings = null;
                // CheckBox fiscalization is queued with the sale when CheckBox is enabled and
                // either automatic fiscalization or linked cash and fiscal shifts is on. If the
                // settings cannot be read, both stay off for this sale.
                var enqueueFiscal = false;
                try
                {
                    fiscalSettings = _checkBoxSettingsService.Load();
                    enqueueFiscal = fiscalSettings.Enabled &&
                        (fiscalSettings.AutoFiscalizeSales || fiscalSettings.LinkCashAndFiscalShifts);
                }
                catch
                {
                    // Неможливість прочитати налаштування не блокує продаж; сервіс виконає перевірку при обробці черги.
                }
                MiniT400Settings miniT400Settings = null;
                var fiscalizeWithMiniT400 = false;
                try
                {
                    miniT400Settings = _miniT400SettingsService.Load();
                    fiscalizeWithMiniT400 = MiniT400FiscalizationPolicy.IsRequired(miniT400Settings);
                }
                catch
                {
                    // Неможливість прочитати налаштування MINI-T400ME не блокує продаж.
                }
                // Debt sales skip MiniT400 fiscalization now. If MiniT400 is required and CheckBox
                // is not queued, the receipt is deferred; for example, MiniT400 required with a
                // debt payment and CheckBox off gives defer = true and fiscalize = false.
                var deferMiniT400Receipt = fiscalizeWithMiniT400 && debtPayment && !enqueueFiscal;
                fiscalizeWithMiniT400 = fiscalizeWithMiniT400 && !debtPayment;
                // Both channels active for a non-debt sale would issue two fiscal receipts, so the
                // sale stops before anything is saved.
                if (enqueueFiscal && fiscalizeWithMiniT400)
                {
                    MessageBox.Show(
                        "Одночасно увімкнена фіскалізація CheckBox і MINI-T400ME. Продаж зупинено, щоб не створити два фіскальні чеки.\n\nВимкніть один із каналів у Налаштуваннях.",
                        "Фіскалізація",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    BarcodeBox.Focus();
                    return;
                }

                // With MiniT400 fiscalization required, a payment type it cannot map stops the
                // sale before the local commit, so no sale is saved without its fiscal document.
                if (fiscalizeWithMiniT400 &&
                    MiniT400FiscalizationPolicy.HasUnsupportedPayment(payments))
                {
                    MessageBox.Show(
                        "Продаж не проведено: увімкнена обов’язкова фіскалізація через MINI-T400ME, а вибраний тип оплати не має перевіреного автоматичного зіставлення в апаратному РРО.\n\nПідтримуються готівка та картка. Перевірте тип оплати або налаштування РРО. OutPOSt не збереже локальний продаж без фіскального документа.",
                        "MINI-T400ME / фіскалізація",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    BarcodeBox.Focus();
                    return;
                }

                // The local shift is ensured before reading the open shift, so the cash check
                // below sees it when one was created.
                LiteEdition.EnsureLocalCashShift(_currentUser.Id);
                var openShift = _cashRepository.GetOpenShift(1);
                // Any positive cash amount, including the cash part of a mixed payment, requires
                // an open shift.
                var requiresCash = payments.Sum(x =>
                    string.Equals(x.PaymentType, "Cash", StringComparison.OrdinalIgnoreCase)
                    ? x.Amount
                    : 0m) > 0m;
                if (requiresCash && openShift == null)
                {
                    MessageBox.Show(
                        "Для готівкової оплати спочатку відкрийте касову зміну у розділі «Фінанси».",
                        "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    BarcodeBox.Focus();
                    return;
                }

                // Linked shifts require an open shift for every fiscalized sale, including card
                // payments; debt sales are exempt.
                if (enqueueFiscal && fiscalSettings.LinkCashAndFiscalShifts && openShift == null && !debtPayment)
                {
                    MessageBox.Show(
                        "Увімкнено зв'язування касової та фіскальної зміни. Перед будь-яким фіскальним продажем — навіть оплатою карткою — відкрийте зміну у розділі «Фінанси».\n\nOutPOSt відкриє локальну й фіскальну зміни разом.",
                        "ПРРО / зміна",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    BarcodeBox.Focus();
                    return;
                }

                // The sale takes new SaleItem copies of the cart lines, so clearing the cart
                // afterwards does not touch the posted lines. Customer, promotion code, bonus
                // spend and loyalty settings revision come from the current tab and the last
                // quote.
                var sale = new Sale
                {
                    WarehouseId = 1,
                    CashRegisterId = 1,
                    CustomerId = _selectedCustomer?.Id,
                    CustomerName = _selectedCustomer?.Name,
                    CreatedByName = _currentUser.DisplayName,
                    PromotionCode = _currentTab?.PromotionCode,
                    PromotionQuoteRequired = _promotionsEnabled,
                    LoyaltySpendRequested = _currentTab?.LoyaltySpend ?? 0m,
                    LoyaltySettingsRevision = _loyaltyQuote?.Settings.Revision,
                    DebtDueDate = dueDate,
                    Items = CurrentCart.Select(x => new SaleItem
                    {
                        ProductId = x.ProductId,
                        ItemKind = x.ItemKind,
                        ServiceCostKnown = x.ServiceCostKnown,
                        InternalCode = x.InternalCode,
                        Barcode = x.Barcode,
                        ProductName = x.ProductName,
                        Sku = x.Sku,
                        UnitName = x.UnitName,
                        CategoryId = x.CategoryId,
                        PromotionId = x.PromotionId,
                        PromotionName = x.PromotionName,
                        PromotionDiscountAmount = x.PromotionDiscountAmount,
                        LoyaltyDiscountAmount = x.LoyaltyDiscountAmount,
                        Quantity = x.Quantity,
                        UnitPrice = x.UnitPrice,
                        DiscountAmount = x.DiscountAmount,
                        DiscountPercent = x.DiscountPercent,
                        MinimumPrice = x.MinimumPrice,
                        LineTotal = x.LineTotal,
                        AvailableStock = x.AvailableStock
                    }).ToList(),
                    Payments = payments
                };

                NegativeStockAuthorization stockAuthorization;
                // The negative stock check can refuse the sale or attach a confirmation or an
                // approving user, which the repository receives with the sale.
                if (!TryAuthorizeNegativeStock(sale, out stockAuthorization))
                {
                    BarcodeBox.Focus();
                    return;
                }

                // Marks debt sales that go through no fiscal channel while the Native PRRO module
                // is on; the final message then explains that the fiscal side must be checked
                // separately.
                var nativePrroDebtFallback = debtPayment && !enqueueFiscal && !fiscalizeWithMiniT400 && !deferMiniT400Receipt &&
                    ModuleRuntime.IsEnabled("native-prro");

                // Native ПРРО має жорсткий cashier preflight: заблокований/конфліктний
                // фіскальний план не дає почати локальний commit і створити неконтрольований продаж.
                while (!debtPayment)
                {
                    // Each pass evaluates the sale afresh. When the preflight window is accepted
                    // the loop runs again, so the sale goes on only after the review reports not
                    // applicable or allowed. A preflight exception or a cancelled window ends the
                    // method before the commit. Debt sales skip this loop entirely.
                    PrroCashierFiscalPreflightResult nativePrroSaleReview;
                    try
                    {
                        nativePrroSaleReview = new PrroCashierFiscalPreflightService()
                            .EvaluateSale(sale, enqueueFiscal, fiscalizeWithMiniT400);
                    }
                    catch (Exception prroException)
                    {
                        DiagnosticsService.WriteOperationalLog("native-prro-sale-preflight", prroException);
                        MessageBox.Show(
                            "Продаж НЕ збережено: не вдалося виконати локальний Native ПРРО preflight.\n\n" +
                            prroException.Message,
                            "Native ПРРО",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        BarcodeBox.Focus();
                        return;
                    }

                    if (!nativePrroSaleReview.Applicable ||
                        nativePrroSaleReview.Allowed)
                    {
                        break;
                    }

                    var prroPreflightWindow = new PrroCashierFiscalPreflightWindow(
                        nativePrroSaleReview,
                        sale,
                        _currentUser)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    if (prroPreflightWindow.ShowDialog() != true)
                    {
                        StatusText.Text = "Продаж скасовано до локального commit: Native ПРРО fiscal data потребує виправлення.";
                        BarcodeBox.Focus();
                        return;
                    }
                }

                try
                {
                    // The single commit point: the sale, the fiscal queue flags, the stock
                    // authorization and the deferred MiniT400 receipt choice are handed to the
                    // repository together.
                    _saleRepository.PostSale(
                        sale,
                        _currentUser.Id,
                        enqueueFiscalReceipt: enqueueFiscal,
                        enqueueMiniT400Receipt: fiscalizeWithMiniT400,
                        negativeStockAuthorization: stockAuthorization,
                        deferMiniT400Receipt: deferMiniT400Receipt);
                    // Set right after the commit returns, before the receipt snapshot, so any
                    // later failure is treated as happening after the sale was saved.
                    localSaleCommitted = true;
                    // Знімок чека береться лише з уже проведеного документа.
                    try
                    {
                        // A snapshot failure is only logged. Without a snapshot, the finally block
                        // skips receipt printing and the sale itself is unaffected.
                        committedReceipt = MerchandiseReceipt.Capture(sale, changeAmount);
                    }
                    catch (Exception receiptException)
                    {
                        DiagnosticsService.WriteOperationalLog("receipt-snapshot-after-commit", receiptException);
                    }
                }
                catch (Exception saleException)
                {
                    // The commit threw, so the cart stays on screen for correction or another try.
                    MessageBox.Show(
                        "Не вдалося провести продаж. Жодних змін не повинно бути збережено.\n\n" + saleException.Message,
                        "OutPOSt",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    BarcodeBox.Focus();
                    return;
                }

                // MINI-T400ME не чекає на фінальний друк. Локальний продаж уже зафіксовано;
                // SDK працює у фоновій обробці, а продавець може одразу стартувати наступний чек.
                if (fiscalizeWithMiniT400)
                {
                    // The MiniT400 path clears the tab and signals the background queue without
                    // waiting for the device. Returning here still runs the finally block, which
                    // offers the merchandise receipt.
                    CompletePostedSaleUi(
                        sale,
                        "Продаж " + sale.Number + " проведено. " +
                        "MINI-T400ME друкує у фоні — можна обслуговувати наступного клієнта.");
                    _miniT400BackgroundQueue.SignalSale(sale.Id, sale.Number);
                    return;
                }

                FiscalizationResult fiscalResult = null;
                MiniT400FiscalizationResult miniT400Result = null;
                if (enqueueFiscal)
                {
                    StatusText.Text = "Продаж " + sale.Number + " збережено. Фіскалізую чек…";
                    try
                    {
                        // CheckBox fiscalization is awaited here. An exception becomes a pending
                        // Retry result, because the sale and its queue entry are already saved.
                        fiscalResult = await _fiscalReceiptProcessor.TryFiscalizeSaleAsync(sale.Id);
                    }
                    catch (Exception fiscalException)
                    {
                        fiscalResult = new FiscalizationResult
                        {
                            SaleId = sale.Id,
                            RequestId = sale.FiscalRequestId,
                            Status = "Retry",
                            IsPending = true,
                            Message = "Локальний продаж збережено; ПРРО буде повторено з черги. " + fiscalException.Message
                        };
                    }
                }

                if (fiscalizeWithMiniT400)
                {
                    StatusText.Text = "Продаж " + sale.Number + " збережено. Фіскалізую через MINI-T400ME…";
                    try
                    {
                        miniT400Result = await Task.Run(() => _miniT400Service.FiscalizeSale(sale.Id));
                    }
                    catch (Exception miniT400Exception)
                    {
                        miniT400Result = new MiniT400FiscalizationResult
                        {
                            SaleId = sale.Id,
                            NeedsReview = true,
                            Message = "Локальний продаж і черга фіскалізації збережені. " +
                                "Результат MINI-T400ME потребує ручної перевірки: " + miniT400Exception.Message
                        };
                    }
                }

                // Totals only payments typed exactly "Debt" for the message.
                var debt = payments
                    .Where(x => x.PaymentType == "Debt")
                    .Sum(x => x.Amount);
                // The message starts with the number and total assigned by the commit and then
                // adds notes for debt, deferred MiniT400 receipt, Native PRRO debt handling,
                // change and negative stock.
                var message = "Продаж " + sale.Number + " проведено.\n" +
                    "Сума: " + sale.TotalAmount.ToString("N2") + LocalizationService.T(" грн.");
                if (debt > 0)
                {
                    message += "\nУ борг: " + debt.ToString("N2") + LocalizationService.T(" грн.");
                }
                if (deferMiniT400Receipt)
                {
                    message += "\n\nMINI-T400ME: чек буде сформовано після повного погашення боргу за цим продажем готівкою або карткою. Апаратний чек зараз не створюється.";
                }
                if (nativePrroDebtFallback)
                {
                    message += "\n\nПРРО: борг гарантовано записано локально. Відсутність перевіреного зіставлення форми «КРЕДИТ» не скасувала продаж; фіскальну частину потрібно перевірити окремо в центрі ПРРО.";
                }
                if (changeAmount > 0.004m)
                {
                    message += "\nЗдача: " + changeAmount.ToString("N2") + LocalizationService.T(" грн.");
                }

                if (sale.NegativeStockWarnings != null && sale.NegativeStockWarnings.Count > 0)
                {
                    message += "\n\nУвага: обліковий залишок пішов у мінус:\n• " +
                        string.Join("\n• ", sale.NegativeStockWarnings);
                }

                // The CheckBox outcome is one of three: fiscalized, pending with automatic retry,
                // or a plain warning.
                if (enqueueFiscal && fiscalResult != null)
                {
                    if (fiscalResult.IsFiscalized)
                    {
                        message += "\n\nПРРО: ✓ " + fiscalResult.Message;
                    }
                    else if (fiscalResult.IsPending)
                    {
                        message += "\n\nПРРО: ⏳ " + fiscalResult.Message +
                            "\nПродаж збережений локально; OutPOSt повторить спробу автоматично.";
                    }
                    else
                    {
                        message += "\n\nПРРО: ⚠ " + fiscalResult.Message;
                    }
                }
                else if (fiscalSettings != null && fiscalSettings.Enabled &&
                    !fiscalSettings.AutoFiscalizeSales && !fiscalSettings.LinkCashAndFiscalShifts)
                {
                    // Shown when CheckBox is enabled but neither automatic fiscalization nor
                    // linked shifts is on, so nothing was queued for this sale.
                    message += "\n\nПРРО підключено, але автоматичну фіскалізацію продажів вимкнено.";
                }
                if (fiscalizeWithMiniT400 && miniT400Result != null)
                {
                    message += miniT400Result.Success
                        ? "\n\nMINI-T400ME: ✓ " + miniT400Result.Message
                        : miniT400Result.NeedsReview
                            ? "\n\nMINI-T400ME: ⚠ " + miniT400Result.Message
                            : "\n\nMINI-T400ME: ⏳ " + miniT400Result.Message;
                }
                else if (miniT400Settings != null && miniT400Settings.Enabled && !miniT400Settings.FiscalizeSales)
                {
                    // Reached when the MiniT400 branch above does not apply; it notes that
                    // MiniT400 is enabled but its sale fiscalization is off.
                    message += "\n\nMINI-T400ME підключено, але автоматичну фіскалізацію продажів вимкнено.";
                }
                // A failure to read the Native PRRO status is only logged; the sale stays
                // completed and the banner keeps its previous state.
                PrroCashierStatusView nativePrroStatus = null;
                if (ModuleRuntime.IsEnabled("native-prro"))
                {
                    try
                    {
                        nativePrroStatus = _nativePrroStatusService.GetSale(sale.Id);
                        ApplyNativePrroStatus(nativePrroStatus);
                    }
                    catch (Exception nativePrroException)
                    {
                        DiagnosticsService.WriteOperationalLog("native-prro-sale-status-read", nativePrroException);
                    }
                }
                else
                {
                    // With the module off, the banner is cleared so it does not show an older
                    // sale's status.
                    ApplyNativePrroStatus(null);
                }
                if (nativePrroStatus != null && nativePrroStatus.Visible)
                {
                    message += "\n\nNative ПРРО: " + nativePrroStatus.Title + "\n" + nativePrroStatus.Details;
                }
                if (miniT400Result != null && !miniT400Result.Success &&
                    PermissionService.Has(_currentUser, "rro.minit400.manage"))
                {
                    // Локальний продаж уже збережений; повторна спроба лише обробляє чергу фіскалізації.
                    if (MessageBox.ShowMiniT400Retry(
                        Window.GetWindow(this),
                        message +
                        "\n\n«Спробувати ще раз» — те саме, що «Завершити очікуючі»: обробити до 20 документів черги. Невизначені результати не повторюються. «Ок» лише закриває вікно."))
                    {
                        try
                        {
                            await MiniT400PendingQueueAction.RunAsync(
                                Window.GetWindow(this), _currentUser, _miniT400Service, false,
                                "SALE", sale.Id);
                            var currentStatus = new MiniT400Repository().GetForSale(sale.Id);
                            miniT400Result.Success = currentStatus != null && currentStatus.Status == "Done";
                            miniT400Result.NeedsReview = currentStatus != null && currentStatus.Status == "NeedsReview";
                        }
                        catch (Exception miniT400RetryException)
                        {
                            MessageBox.Show(
                                "Локальний продаж збережено. Обробку черги не завершено.\n\n" +
                                miniT400RetryException.Message,
                                "MINI-T400ME",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        }
                    }
                }
                else
                {
                    // The summary uses a warning icon when any channel reports that it needs
                    // review or attention, and an information icon otherwise.
                    MessageBox.Show(
                        message,
                        "OutPOSt",
                        MessageBoxButton.OK,
                        (fiscalResult != null && fiscalResult.NeedsReview) ||
                        (miniT400Result != null && miniT400Result.NeedsReview) ||
                        (nativePrroStatus != null && nativePrroStatus.RequiresAttention)
                            ? MessageBoxImage.Warning
                            : MessageBoxImage.Information);
                }

                // A short status suffix for the status line, one part per channel that produced a
                // result.
                var fiscalStatusText = fiscalResult == null ? string.Empty :
                    fiscalResult.IsFiscalized ? " · ПРРО: фіскалізовано" :
                    fiscalResult.IsPending ? " · ПРРО: у черзі" :
                    " · ПРРО: потрібна увага";
                var miniT400StatusText = miniT400Result != null
                    ? (miniT400Result.Success
                        ? " · MINI-T400: фіскалізовано"
                        : miniT400Result.NeedsReview
                            ? " · MINI-T400: потрібна увага"
                            : " · MINI-T400: очікує")
                    : string.Empty;
                var nativePrroStatusText = nativePrroStatus == null || !nativePrroStatus.Visible
                    ? string.Empty
                    : nativePrroStatus.RequiresAttention
                        ? " · Native ПРРО: потрібна увага"
                        : " · Native ПРРО: " + (nativePrroStatus.Title ?? "стан оновлено");
                // Clears the tab for the next customer and raises SalePosted with the combined
                // status text.
                CompletePostedSaleUi(
                    sale,
                    "Продаж " + sale.Number + " успішно проведено" + fiscalStatusText +
                    miniT400StatusText + nativePrroStatusText + ". Вкладка готова до наступного клієнта.");
            }
            catch (Exception ex)
            {
                // Reached by errors outside the inner handlers, either before or after the commit.
                DiagnosticsService.WriteOperationalLog("sale-post-unexpected", ex);
                // After a commit, the cart is cleared and SalePosted raised anyway, so the same
                // receipt cannot be posted a second time from the screen. Errors during this
                // cleanup are swallowed so the warning below is still shown.
                if (localSaleCommitted)
                {
                    try
                    {
                        CurrentCart?.Clear();
                        if (_currentTab != null)
                        {
                            _currentTab.CashReceivedText = string.Empty;
                        }
                        CashReceivedBox.Clear();
                        CashChangeText.Text = LocalizationService.T("0,00 грн");
                        BarcodeBox.Clear();
                        Recalculate();
                        SalePosted?.Invoke(this, EventArgs.Empty);
                    }
                    catch
                    {
                        // Сторонній підписник чи інтерфейсна помилка не повинні приховати факт commit.
                    }
                    MessageBox.Show(
                        "Локальний продаж уже збережено, але під час завершення операції сталася непередбачена помилка.\n\nНЕ проводьте цей самий чек повторно. Перевірте «Історію продажів» і стан фіскалізації.\n\n" +
                        ex.Message,
                        "Продаж збережено — потрібна перевірка",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // No commit happened, so the cart is left as it was for another try.
                MessageBox.Show(
                    "Не вдалося завершити проведення продажу. Чек залишено на екрані для перевірки/повторної спроби.\n\n" + ex.Message,
                    "Помилка продажу",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The merchandise receipt goes out only for a committed sale; a printer error
                // never touches that sale.
                if (committedReceipt != null)
                {
                    // The dispatcher receives the snapshot, the print settings, a Yes/No prompt as
                    // its confirmation callback and the print routine. A printing error is logged
                    // and shown without touching the saved sale.
                    try
                    {
                        ReceiptDispatcher.Dispatch(
                            committedReceipt,
                            new ReceiptPrintSettingsService(null).Load(),
                            receipt => MessageBox.Show(
                                LocalizationService.T("Друкувати товарний чек?"),
                                "OutPOSt",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question) == MessageBoxResult.Yes,
                            ReceiptDocumentBuilder.Print);
                    }
                    catch (Exception receiptException)
                    {
                        DiagnosticsService.WriteOperationalLog("receipt-print-after-sale", receiptException);
                        MessageBox.Show(
                            LocalizationService.T("Не вдалося передати товарний чек принтеру. Продаж не змінено. Перевірте чергу Windows перед повторним друком.") + "\n\n" + receiptException.Message,
                            LocalizationService.T("Друк чека"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                // The view is re-enabled before the flag is released, and focus is queued last so
                // it lands after any dialogs above have closed.
                IsEnabled = true;
                Interlocked.Exchange(ref _postingSale, 0);
                Dispatcher.BeginInvoke(new Action(() => BarcodeBox.Focus()), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Unsubscribing before subscribing keeps exactly one handler when Loaded fires more than
        /// once, for example when the view is shown again.
        /// </summary>
        private void SalesView_OnLoaded(object sender, RoutedEventArgs e)
        {
            _miniT400BackgroundQueue.StatusChanged -= MiniT400BackgroundQueue_OnStatusChanged;
            _miniT400BackgroundQueue.StatusChanged += MiniT400BackgroundQueue_OnStatusChanged;
        }

        /// <summary>
        /// Detaches from the shared queue so it stops calling into a view that is not shown.
        /// </summary>
        private void SalesView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            _miniT400BackgroundQueue.StatusChanged -= MiniT400BackgroundQueue_OnStatusChanged;
        }

        /// <summary>
        /// Empty messages are ignored. A status that requires attention gets a marker and a pointer
        /// to reconciliation; any other status replaces the status text as is.
        /// </summary>
        private void MiniT400BackgroundQueue_OnStatusChanged(object sender, MiniT400BackgroundStatusEventArgs e)
        {
            if (e == null || string.IsNullOrWhiteSpace(e.Message))
            {
                return;
            }
            // Фонова задача MINI-T400 може завершити друк, коли оператор уже працює з наступним
            // чеком. Статус завжди потрапляє в UI-потік окремо від закриття чужих вкладок касира.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StatusText.Text = e.RequiresAttention
                    ? "⚠ " + e.Message + " Відкрийте MINI-T400 → Історія → Звірити."
                    : e.Message;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Resets the tab's cash text, promotion code and bonus spend along with the cart. In
        /// credit mode the customer is re-read so the new debt shows; otherwise the customer is
        /// cleared. SalePosted is raised last.
        /// </summary>
        private void CompletePostedSaleUi(Sale sale, string status)
        {
            CurrentCart?.Clear();
            if (_currentTab != null)
            {
                _currentTab.CashReceivedText = string.Empty;
                _currentTab.PromotionCode = string.Empty;
                _currentTab.LoyaltySpend = 0m;
            }
            CashReceivedBox.Clear();
            CashChangeText.Text = LocalizationService.T("0,00 грн");
            BarcodeBox.Clear();
            if (_creditMode && _selectedCustomer != null)
            {
                SetCustomer(_customerRepository.GetById(_selectedCustomer.Id) ?? _selectedCustomer);
            }
            else
            {
                SetCustomer(null);
            }

            Recalculate();
            StatusText.Text = status;
            SalePosted?.Invoke(this, EventArgs.Empty);
        }

        private void NativePrroRefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Якщо модуль вимкнули після завантаження, «Оновити» не повинно знову читати журнали Native ПРРО.
            if (!ModuleRuntime.IsEnabled("native-prro"))
            {
                return;
            }
            RefreshNativePrroStatus();
            BarcodeBox.Focus();
        }

        private void NativePrroRecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Кеш останнього рішення може бути старим, якщо модуль вимкнули після завантаження.
            if (!ModuleRuntime.IsEnabled("native-prro"))
            {
                return;
            }
            OpenNativePrroRecovery();
            BarcodeBox.Focus();
        }

        /// <summary>
        /// Re-queries the status of the document behind the banner, as a return or a sale depending
        /// on OperationType. With no cached status or no positive document id it does nothing;
        /// errors are logged and shown in the status line.
        /// </summary>
        private void RefreshNativePrroStatus()
        {
            if (!ModuleRuntime.IsEnabled("native-prro"))
            {
                ApplyNativePrroStatus(null);
                return;
            }

            var current = _lastNativePrroStatus;
            if (current == null || current.SourceDocumentId <= 0)
            {
                return;
            }

            try
            {
                var refreshed = string.Equals(current.OperationType, "Return", StringComparison.Ordinal)
                    ? _nativePrroStatusService.GetReturn(current.SourceDocumentId)
                    : _nativePrroStatusService.GetSale(current.SourceDocumentId);
                ApplyNativePrroStatus(refreshed);
            }
            catch (Exception exception)
            {
                DiagnosticsService.WriteOperationalLog("native-prro-cashier-status-refresh", exception);
                StatusText.Text = "Не вдалося оновити Native ПРРО статус: " + exception.Message;
            }
        }

        /// <summary>
        /// Opens recovery only when the cached status allows it, names a store and the user holds
        /// the view permission. The status is refreshed after the window closes so the banner
        /// reflects what recovery changed.
        /// </summary>
        private void OpenNativePrroRecovery()
        {
            if (!ModuleRuntime.IsEnabled("native-prro"))
            {
                return;
            }

            var current = _lastNativePrroStatus;
            if (current == null || !current.CanOpenRecovery || !current.StoreId.HasValue)
            {
                return;
            }
            if (!PermissionService.Has(_currentUser, "prro.view"))
            {
                return;
            }

            var recovery = new PrroPaymentFiscalSagaWindow(
                _currentUser,
                current.StoreId.Value,
                current.SagaId)
            {
                Owner = Window.GetWindow(this)
            };
            recovery.ShowDialog();
            RefreshNativePrroStatus();
        }

        /// <summary>
        /// Caches the status and shows or hides the banner. A null or invisible status hides it.
        /// </summary>
        private void ApplyNativePrroStatus(PrroCashierStatusView status)
        {
            if (!ModuleRuntime.IsEnabled("native-prro"))
            {
                // Навіть якщо викликач передасть застарілий статус, при вимкненому модулі Native ПРРО
                // банер продажу залишається прихованим.
                status = null;
            }
            _lastNativePrroStatus = status;
            if (status == null || !status.Visible)
            {
                NativePrroBanner.Visibility = Visibility.Collapsed;
                return;
            }

            NativePrroBanner.Visibility = Visibility.Visible;
            NativePrroTitleText.Text = status.Title ?? "Native ПРРО";
            NativePrroDetailsText.Text = status.Details ?? string.Empty;
            // Severity is matched exactly and case-sensitively; any value other than Success,
            // Error or Warning uses the muted brush.
            var resourceKey = string.Equals(status.Severity, "Success", StringComparison.Ordinal)
                ? "SuccessBrush"
                : string.Equals(status.Severity, "Error", StringComparison.Ordinal)
                    ? "ErrorBrush"
                    : string.Equals(status.Severity, "Warning", StringComparison.Ordinal)
                        ? "WarningBrush"
                        : "MutedBrush";
            // TryFindResource returns null for a missing key, and the dot then keeps its previous
            // brush.
            var brush = TryFindResource(resourceKey) as Brush;
            if (brush != null)
            {
                NativePrroStatusDot.Background = brush;
            }
            // The recovery button needs both the status flag and the view permission.
            NativePrroRecoveryButton.IsEnabled = status.CanOpenRecovery &&
                PermissionService.Has(_currentUser, "prro.view");
        }

        private void HistoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            var window = new SalesHistoryWindow(_currentUser)
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
            BarcodeBox.Focus();
        }

        /// <summary>
        /// Services skip the stock forecast. For goods, projected stock is available minus
        /// quantity: for example, 2 in stock with 3 on the line gives -1, and the status warns
        /// instead of showing normalText.
        /// </summary>
        private void SetStockStatus(SaleItem item, string normalText)
        {
            if (item == null)
            {
                return;
            }

            if (item.IsService)
            {
                UiLocalizationBehavior.SetDataText(StatusText, normalText);
                return;
            }

            var projected = item.AvailableStock - item.Quantity;
            UiLocalizationBehavior.SetDataText(StatusText, projected < 0m
                ? LocalizationService.T("Увага: ") + item.ProductName + LocalizationService.T(" — прогноз після чека: ") + projected.ToString("0.###") + " " + item.UnitName + LocalizationService.T(". Рішення залежить від режиму контролю.")
                : normalText);
        }

        /// <summary>
        /// Evaluates the sale against current stock and the store policy. Warn needs the cashier's
        /// confirmation, Block refuses, and AdminOverride needs an approving user from the approval
        /// window. The returned authorization is null when no restriction applies, and an
        /// evaluation error refuses the sale.
        /// </summary>
        private bool TryAuthorizeNegativeStock(Sale sale, out NegativeStockAuthorization authorization)
        {
            authorization = null;
            NegativeStockEvaluation evaluation;
            try
            {
                evaluation = _negativeStockControlRepository.Evaluate(sale.Items, sale.WarehouseId);
                foreach (var row in evaluation.Rows)
                {
                    // Refreshes the visible stock figure on the first cart line with the same
                    // product id, so the grid shows what the check used.
                    var visibleItem = CurrentCart.FirstOrDefault(x => x.ProductId == row.ProductId);
                    if (visibleItem != null)
                    {
                        visibleItem.AvailableStock = row.CurrentStock;
                    }
                }
                // Sets forecast column visibility straight from the evaluated settings, without
                // the user's column choice that ApplyCartColumnVisibility applies.
                ProjectedStockColumn.Visibility = evaluation.Settings.ShowCartForecast
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    "Не вдалося перевірити актуальні залишки. Продаж не проведено.\n\n" + exception.Message,
                    "Контроль залишків",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }

            // Without restricted rows the sale passes with no authorization.
            if (evaluation.RestrictedRows.Count == 0)
            {
                return true;
            }

            // Each restricted row reads as current minus sale quantity equals projected, for
            // example "• Name: 2 − 3 = -1" followed by the unit.
            var details = string.Join(Environment.NewLine, evaluation.RestrictedRows.Select(x =>
                "• " + x.ProductName + ": " + x.CurrentStock.ToString("0.###") +
                " − " + x.SaleQuantity.ToString("0.###") +
                " = " + x.ProjectedStock.ToString("0.###") + " " + x.UnitName));

            switch (evaluation.Settings.Policy)
            {
                case NegativeStockPolicy.Warn:
                    // The prompt defaults to No; only Yes records the seller's confirmation.
                    var continueWarning = MessageBox.Show(
                        Window.GetWindow(this),
                        "Після цього чека обліковий залишок стане від’ємним:\n\n" + details +
                        "\n\nПродовжити й записати рішення до журналу?",
                        "Продаж понад залишок",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        MessageBoxResult.No);
                    if (continueWarning != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                    authorization = new NegativeStockAuthorization { SellerConfirmedWarning = true };
                    return true;

                case NegativeStockPolicy.Block:
                    MessageBox.Show(
                        Window.GetWindow(this),
                        "Продаж заблоковано:\n\n" + details +
                        "\n\nЗменште кількість, оприбуткуйте товар або зверніться до адміністратора для оформлення контрольованого винятку.",
                        "Недостатній залишок",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;

                case NegativeStockPolicy.AdminOverride:
                    var approval = new NegativeStockApprovalWindow(evaluation)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    // Closing the approval window without an approving user refuses the sale.
                    if (approval.ShowDialog() != true || approval.ApprovedUser == null)
                    {
                        return false;
                    }
                    authorization = new NegativeStockAuthorization
                    {
                        ApprovedByUserId = approval.ApprovedUser.Id
                    };
                    return true;

                default:
                    // Any other policy value lets the sale go through without an authorization.
                    return true;
            }
        }

        /// <summary>
        /// Worked example: quantity 3 at 12.345 gives a base of 37.035, rounded to 37.04. A 10%
        /// manual discount gives 3.704, rounded to 3.70. A promotion discount of 5.00 is capped at
        /// the base and wins, so DiscountAmount is 5.00, and LineTotal is
        /// PricingRules.ToSaleLineTotal(32.04).
        /// </summary>
        private static void RecalculateLine(SaleItem item)
        {
            // Ручна знижка — відсоток від округленої суми рядка; застосовується більша з ручної та акційної знижок.
            var baseAmount = decimal.Round(item.Quantity * item.UnitPrice, 2, MidpointRounding.AwayFromZero);
            var fiscalDiscount = decimal.Round(baseAmount * item.DiscountPercent / 100m, 2, MidpointRounding.AwayFromZero);
            item.DiscountAmount = Math.Max(
                fiscalDiscount,
                Math.Min(baseAmount, item.PromotionDiscountAmount));
            item.LineTotal = PricingRules.ToSaleLineTotal(baseAmount - item.DiscountAmount);
        }

        /// <summary>
        /// With promotions off, all promotion and loyalty fields are cleared so old values cannot
        /// leak into totals or the posted sale. Otherwise PromotionCalculator.Apply works from the
        /// cached promotions, the customer group, the tab's code and today's date.
        /// </summary>
        private void ApplyPromotion(SaleItem item)
        {
            if (!_promotionsEnabled)
            {
                item.PromotionId = null;
                item.PromotionName = "";
                item.PromotionDiscountAmount = 0m;
                item.LoyaltyDiscountAmount = 0m;
                return;
            }
            PromotionCalculator.Apply(
                item,
                _activePromotions,
                _selectedCustomerGroupId,
                _currentTab?.PromotionCode,
                DateTime.Today);
        }

        /// <summary>
        /// Opens the benefits window against freshly recalculated totals. Only a confirmed window
        /// stores the new code and spend, and the cart is then recalculated again with a forced
        /// promotion reload. Any exception is shown in a warning box.
        /// </summary>
        private void BenefitsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!_promotionsEnabled || _currentTab == null) return;
            try
            {
                // Скидання кешу акцій, щоб чек перерахувався за поточними правилами.
                _promotionLoadedUtc = DateTime.MinValue;
                Recalculate();
                var window = new SaleBenefitsWindow(
                    _currentTab.PromotionCode,
                    _currentTab.LoyaltySpend,
                    _loyaltyQuote,
                    _selectedCustomer != null,
                    PreviewBenefits)
                {
                    Owner = Window.GetWindow(this)
                };
                if (!window.ShowDialog().GetValueOrDefault()) return;
                _currentTab.PromotionCode = window.PromotionCode;
                _currentTab.LoyaltySpend = window.Spend;
                _promotionLoadedUtc = DateTime.MinValue;
                Recalculate();
                // The code counts as applied only if some cart line ended up with a promotion
                // whose trimmed code matches, ignoring case. A better competing discount can leave
                // it unapplied even when the code is valid.
                var applied = CurrentCart.Any(item => _activePromotions.Any(x =>
                    item.PromotionId == x.Id &&
                    !string.IsNullOrWhiteSpace(x.PromoCode) &&
                    string.Equals(x.PromoCode.Trim(), window.PromotionCode, StringComparison.OrdinalIgnoreCase)));
                if (!string.IsNullOrWhiteSpace(window.PromotionCode) && !applied)
                {
                    StatusText.Text = "Промокод не застосовано: перевірте період, товари, кількість і групу клієнта. Можлива вигідніша знижка.";
                }
                BarcodeBox.Focus();
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Акції та бонуси", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Preview for the benefits window. It reloads promotions, looks up the customer group and
        /// prices stripped copies of the cart lines with the proposed code, then quotes the
        /// proposed spend. The copies keep the real cart and cached promotions untouched while the
        /// cashier experiments.
        /// </summary>
        private LoyaltyCartQuote PreviewBenefits(string code, decimal spend)
        {
            var promotions = _optionalModules.GetPromotions();
            long? group;
            using (var connection = Database.OpenConnection())
            {
                group = PromotionManagementRepository.CustomerGroup(connection, null, _selectedCustomer?.Id);
            }
            var cart = CurrentCart.Select(x => new SaleItem
            {
                ProductId = x.ProductId,
                CategoryId = x.CategoryId,
                Quantity = x.Quantity,
                UnitPrice = x.UnitPrice,
                DiscountPercent = x.DiscountPercent,
                MinimumPrice = x.MinimumPrice
            }).ToList();
            foreach (var item in cart)
                PromotionCalculator.Apply(item, promotions, group, code, DateTime.Today);
            return _loyaltyProgram.Quote(cart, _selectedCustomer?.Id, spend);
        }

        /// <summary>
        /// Central repricing step. With no tab, the display shows zero. With promotions on, the
        /// cache is refreshed when stale, the customer group is looked up, promotions are applied
        /// per line and loyalty discounts are spread over the lines. With promotions off, each line
        /// is recalculated directly. Totals, item count and change are refreshed at the end.
        /// </summary>
        private void Recalculate()
        {
            if (CurrentCart == null)
            {
                TotalText.Text = LocalizationService.T("0,00 грн");
                ItemsCountText.Text = "0 поз.";
                UpdateCashChange();
                return;
            }

            if (_promotionsEnabled)
            {
                // Чек може перераховуватися часто; новий знімок знижок перечитується кожні 2 с.
                if ((DateTime.UtcNow - _promotionLoadedUtc).TotalSeconds >= 2)
                {
                    // Cleared and refilled in place, because the list field itself is readonly.
                    _activePromotions.Clear();
                    _activePromotions.AddRange(_optionalModules.GetPromotions());
                    _promotionLoadedUtc = DateTime.UtcNow;
                }
                // The group is read on every recalculation, so a group change made elsewhere shows
                // on the next cart change.
                using (var connection = Database.OpenConnection())
                {
                    _selectedCustomerGroupId = PromotionManagementRepository.CustomerGroup(
                        connection, null, _selectedCustomer?.Id);
                }
            }
            // With promotions on, this loop does not call RecalculateLine; line amounts then come
            // from what PromotionCalculator.Apply sets.
            foreach (var item in CurrentCart)
            {
                ApplyPromotion(item);
                if (!_promotionsEnabled)
                {
                    RecalculateLine(item);
                }
            }
            if (_promotionsEnabled)
            {
                try
                {
                    // Quotes the tab's requested bonus spend for the current cart and customer.
                    _loyaltyQuote = _loyaltyProgram.Quote(
                        CurrentCart, _selectedCustomer?.Id, _currentTab.LoyaltySpend);
                }
                catch (InvalidOperationException exception)
                {
                    // A rejected spend is dropped to zero and the cart is quoted again without
                    // bonuses, so totals stay consistent and the cashier sees why.
                    _currentTab.LoyaltySpend = 0m;
                    _loyaltyQuote = _loyaltyProgram.Quote(CurrentCart, _selectedCustomer?.Id, 0m);
                    StatusText.Text = exception.Message + " Бонуси не використано; перевірте суму через «Акції».";
                }
                // Relies on LineDiscounts having one entry per cart line in the same order. For
                // example, a line at 50.00 with a 5.00 loyalty share ends with
                // LoyaltyDiscountAmount 5.00 and LineTotal 45.00, and DiscountAmount grows by
                // 5.00.
                for (int index = 0; index < CurrentCart.Count; index++)
                {
                    CurrentCart[index].LoyaltyDiscountAmount = _loyaltyQuote.LineDiscounts[index];
                    CurrentCart[index].DiscountAmount += _loyaltyQuote.LineDiscounts[index];
                    CurrentCart[index].LineTotal -= _loyaltyQuote.LineDiscounts[index];
                }
                // With a customer selected, the debt line also shows the bonus balance from the
                // quote, and the tooltip repeats it in case the text is cut off.
                if (_selectedCustomer != null)
                {
                    CustomerDebtText.Text = "Борг: " + _selectedCustomer.CurrentDebt.ToString("N2") +
                        " · Бонуси: " + _loyaltyQuote.Balance.ToString("N2");
                    CustomerDebtText.ToolTip = CustomerDebtText.Text;
                }
            }
            // The total is the plain sum of line totals after all discounts; the direct cash path
            // and UpdateCashChange compute it the same way.
            var total = CurrentCart.Sum(x => x.LineTotal);
            TotalText.Text = total.ToString("N2") + LocalizationService.T(" грн");
            ItemsCountText.Text = CurrentCart.Count.ToString() + " поз.";
            UpdateCashChange();
        }
    }
}
