/*
 * Hosts the optional-modules area as a tab control. Tabs the user may not open are removed at
 * construction, and each remaining module's content is created the first time its tab is selected,
 * then remembered by key in a loaded set. When the modern interface is active, the view also
 * builds a searchable card launcher, a back button and a quick-switch picker over the surviving
 * tabs. It swaps the tab control's template so only the selected content is drawn, and reports
 * navigation through ModuleNavigationChanged. In modern mode the supplier-orders module is rebuilt
 * into a filter card, an order register and a document pane; these reuse the XAML grid, combos,
 * date picker and action buttons, and move filter fields into popups when the width is narrow.
 * Order, promotion and loyalty actions check permissions first and run inside a wrapper that turns
 * exceptions into message boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class ModulesHubView : UserControl
    {
        /// <summary>
        /// Supplier-order repository. Every order read and state change in this view (GetOrders,
        /// GetOrder, MarkOrdered, CancelOrder) goes through this single instance.
        /// </summary>
        private readonly ReplenishmentRepository _replenishment = new ReplenishmentRepository();
        /// <summary>
        /// Repository behind promotions, customer groups and loyalty balances in the promotions
        /// handlers.
        /// </summary>
        private readonly OptionalModulesRepository _optional = new OptionalModulesRepository();
        private readonly ProductRepository _products = new ProductRepository();
        /// <summary>
        /// Keys of modules whose content has already been created. LoadSelectedTab returns early
        /// for any key found here. InvalidateReplenishment and the replenishment view's
        /// DraftsCreated event remove keys, so the matching module is rebuilt the next time it is
        /// selected.
        /// </summary>
        private readonly HashSet<string> _loaded = new HashSet<string>();
        /// <summary>
        /// Holds one entry per tab that was still present when the launcher was built. Cards,
        /// search, the Enter shortcut and the quick-switch picker all read this list, so tabs
        /// removed later would keep stale entries here.
        /// </summary>
        private readonly List<ModuleEntry> _moduleEntries = new List<ModuleEntry>();
        /// <summary>
        /// The six state chips, in the same order as the status keys in
        /// UpdateSupplierOrderCounters. Chip i sets OrdersStateCombo.SelectedIndex to i, so the
        /// combo items must follow that order too.
        /// </summary>
        private readonly List<Button> _orderStateChips = new List<Button>();
        private readonly User _user;
        /// <summary>
        /// Read once in the constructor. A later change of the appearance setting does not rebuild
        /// this view; every modern-only branch tests this field.
        /// </summary>
        private readonly bool _modernInterface;
        /// <summary>
        /// Stays false until construction has pruned tabs and built the launcher. Selection changes
        /// raised during that setup are ignored by the selection handler and by LoadSelectedTab.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Re-entrancy guard for LoadSelectedTab. Creating a module's content can raise selection
        /// events that would otherwise start a second load of the same tab.
        /// </summary>
        private bool _loadingTab;
        /// <summary>
        /// Re-entrancy guard for UpdateModernLayout. The margin and visibility changes it makes can
        /// raise SizeChanged, which calls it again.
        /// </summary>
        private bool _updatingModernLayout;
        /// <summary>
        /// Full order list from the last LoadOrders. FilterOrders derives both the grid rows and
        /// the chip counts from it, and does nothing while this is null.
        /// </summary>
        private List<SupplierOrder> _orders;
        private Promotion _currentPromotion;
        /// <summary>
        /// Lazily filled from the first product search (empty query, up to 1000 rows). It is never
        /// cleared, so products added later do not show until the view is recreated.
        /// </summary>
        private List<Product> _cachedProducts;

        private Grid _moduleHome;
        private Grid _moduleHeader;
        private Grid _moduleToolbar;
        private StackPanel _moduleCards;
        private TextBox _moduleSearch;
        private ComboBox _modulePicker;
        private TextBlock _moduleCount;
        private TextBlock _moduleEmpty;
        private TextBlock _modulePlaceholder;
        private WrapPanel _moduleHomeActions;
        /// <summary>
        /// True while the launcher home is shown instead of a module. LoadSelectedTab and
        /// EnsureSelectedTab stay on the home while this is set.
        /// </summary>
        private bool _showingModuleHome;
        /// <summary>
        /// Set while SyncModulePicker changes the picker in code. The picker's SelectionChanged
        /// handler then skips OpenModule, which would otherwise loop back into navigation.
        /// </summary>
        private bool _syncingModulePicker;
        /// <summary>
        /// Current number of card columns. It starts at 0, so the first UpdateModuleLauncherLayout
        /// call always sees a change and re-renders; RenderModuleCards treats 0 as one column.
        /// </summary>
        private int _moduleColumns;

        private Grid _ordersWorkspace;
        private Grid _orderSplit;
        private Grid _orderFilterGrid;
        private DockPanel _orderHeading;
        private DockPanel _orderRegisterHeading;
        private Border _orderFilterCard;
        private Border _orderRegisterCard;
        private Border _orderDocumentCard;
        private FrameworkElement _orderSearchField;
        private FrameworkElement _orderSupplierField;
        private FrameworkElement _orderWarehouseField;
        private FrameworkElement _orderRangeField;
        private ComboBox _orderSupplierFilter;
        private ComboBox _orderWarehouseFilter;
        private DatePicker _orderFrom;
        private DatePicker _orderTo;
        private StackPanel _orderPopupFields;
        private Grid _orderDates;
        private TextBlock _orderRegisterTitle;
        private TextBlock _orderDocumentNumber;
        private TextBlock _orderSupplierValue;
        private TextBlock _orderWarehouseValue;
        private TextBlock _orderDateValue;
        private TextBlock _orderExpectedValue;
        private TextBlock _orderCountValue;
        private TextBlock _orderAmountValue;
        private TextBlock _orderProductCount;
        private TextBlock _orderError;
        private TextBlock[] _orderTotals;
        private TextBlock _orderSubtitle;
        private Button _orderShowDetails;
        private Button _orderBack;
        private Button _orderFilterButton;
        private Button _orderPeriodButton;
        private Button _orderRemote;
        private Button _orderPlanning;
        private Button _orderRefresh;
        private Button _orderMore;
        private Button _orderFullDetails;
        private MenuItem _orderRemoteMenu;
        private MenuItem _orderPlanningMenu;
        private MenuItem _orderRefreshMenu;
        private DataGrid _orderGoodsGrid;
        /// <summary>
        /// Copy of the selected order fetched by id for the document pane. It is null when nothing
        /// is selected or the fetch failed.
        /// </summary>
        private SupplierOrder _displayedOrder;
        private SupplierOrderStateBadge _orderDocumentState;
        private ScrollViewer _orderMetadataScroll;
        private StackPanel _orderDocumentHeader;
        private DockPanel _orderDocumentCaption;
        private Grid _orderFooter;
        private FrameworkElement _orderExpectedEditor;
        /// <summary>
        /// True while filter combos or dates are being set in code. Their change handlers and
        /// FilterOrders then skip filtering, so one batch of changes filters once instead of once
        /// per control.
        /// </summary>
        private bool _orderFiltersUpdating;
        /// <summary>
        /// Last compact state that was applied. UpdateSupplierOrderLayout moves filter fields
        /// between the filter grid and the popups only when this flips.
        /// </summary>
        private bool _orderCompact;
        /// <summary>
        /// In compact width only one card is visible; true shows the document card and false shows
        /// the register.
        /// </summary>
        private bool _orderShowingDetails;

        /// <summary>
        /// The order of these steps matters. Tabs are pruned by permission before the launcher is
        /// built, so cards exist only for allowed modules. _ready is set afterwards, so selection
        /// changes caused by pruning load nothing. The Loaded handler repeats selection, loading
        /// and layout because ActualWidth, which drives the card columns and compact layout, is
        /// still zero during construction.
        /// </summary>
        public ModulesHubView(User user)
        {
            _user = user ?? throw new ArgumentNullException("user");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            ApplyRuntimeVisibility();
            if (_modernInterface) BuildModuleLauncher();
            _ready = true;
            EnsureSelectedTab();
            LoadSelectedTab();
            UpdateModernLayout();
            Loaded += (sender, args) =>
            {
                EnsureSelectedTab();
                LoadSelectedTab();
                UpdateModernLayout();
            };
        }

        /// <summary>
        /// True only in modern mode while the card launcher is displayed instead of a module.
        /// </summary>
        public bool IsModulesHomeVisible
        {
            get { return _modernInterface && _showingModuleHome; }
        }
        /// <summary>
        /// Tag of the selected tab. It is null when no tab is selected or the tag is not a string.
        /// </summary>
        public string SelectedModuleKey
        {
            get { return (ModulesTabs.SelectedItem as TabItem)?.Tag as string; }
        }

        /// <summary>
        /// Raised with the module key when a module is opened, and with null when the user returns
        /// to the launcher home with focus.
        /// </summary>
        public event Action<string> ModuleNavigationChanged;

        /// <summary>
        /// Finds the tab whose Tag equals the key. It returns false and changes nothing when no tab
        /// matches, for example a module pruned by permissions. In modern mode it leaves the home
        /// first, because LoadSelectedTab does nothing while _showingModuleHome is true. It then
        /// selects the tab, syncs the picker, loads, re-lays out and raises
        /// ModuleNavigationChanged.
        /// </summary>
        public bool OpenModule(string key)
        {
            var tab = ModulesTabs.Items.Cast<TabItem>()
                .FirstOrDefault(item => Equals(item.Tag, key));
            if (tab == null) return false;
            if (_modernInterface)
            {
                _showingModuleHome = false;
                _moduleHome.Visibility = Visibility.Collapsed;
                _moduleToolbar.Visibility = Visibility.Visible;
                ModuleHelpButton.Visibility = Visibility.Visible;
                ModulesTabs.Visibility = Visibility.Visible;
            }
            // If this changes the selection, ModulesTabs_OnSelectionChanged already runs a load,
            // so the LoadSelectedTab call below usually finds the key in _loaded and only hides
            // the state card.
            ModulesTabs.SelectedItem = tab;
            SyncModulePicker();
            LoadSelectedTab();
            UpdateModernLayout();
            ModuleNavigationChanged?.Invoke(key);
            return true;
        }

        public void ShowModulesHome()
        {
            ShowModulesHome(true);
        }

        /// <summary>
        /// Does nothing in classic mode or before the launcher exists. With focus false, used
        /// during construction and from EnsureSelectedTab, the home is shown without taking
        /// keyboard focus and without raising ModuleNavigationChanged.
        /// </summary>
        private void ShowModulesHome(bool focus)
        {
            if (!_modernInterface || _moduleHome == null) return;
            _showingModuleHome = true;
            _moduleHome.Visibility = Visibility.Visible;
            _moduleToolbar.Visibility = Visibility.Collapsed;
            ModulesTabs.Visibility = Visibility.Collapsed;
            ModulesStateCard.Visibility = Visibility.Collapsed;
            ModuleHelpButton.Visibility = Visibility.Collapsed;
            UpdateModernLayout();
            if (focus) _moduleSearch.Focus();
            if (focus) ModuleNavigationChanged?.Invoke(null);
        }

        /// <summary>
        /// Builds an icon glyph as text in the Segoe MDL2 Assets symbol font, coloured with the
        /// theme accent brush.
        /// </summary>
        private static TextBlock ModuleIcon(string value, double size = 20)
        {
            return new TextBlock
            {
                Text = value,
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = size, Foreground = ModernWorkspaceUi.Brush("AccentBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// Mixes 93% of the panel colour with 7% of the accent colour per channel, and truncates
        /// each result to a byte. For example, a white panel with a MediumPurple accent
        /// (147,112,219) gives R = 255·0.93 + 147·0.07 = 247.44 → 247, G → 244 and B → 252. If
        /// either brush is not a solid colour, white or MediumPurple is used instead.
        /// </summary>
        private static System.Windows.Media.Brush ModuleTint()
        {
            var panel = ModernWorkspaceUi.Brush("PanelBrush") as System.Windows.Media.SolidColorBrush;
            var accent = ModernWorkspaceUi.Brush("AccentBrush") as System.Windows.Media.SolidColorBrush;
            var p = panel == null ? System.Windows.Media.Colors.White : panel.Color;
            var a = accent == null ? System.Windows.Media.Colors.MediumPurple : accent.Color;
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(
                (byte)(p.R * 0.93 + a.R * 0.07),
                (byte)(p.G * 0.93 + a.G * 0.07),
                (byte)(p.B * 0.93 + a.B * 0.07)));
        }

        /// <summary>
        /// Runs once, only in modern mode, after ApplyRuntimeVisibility. It reads the tab items as
        /// they are at that moment, and each surviving tab gets a ModuleEntry with a localized
        /// description, an icon and a prebuilt card button.
        /// </summary>
        private void BuildModuleLauncher()
        {
            _moduleCards = new StackPanel();
            _moduleSearch = new TextBox { Name = "ModuleSearch" };
            _modulePicker = new ComboBox { Name = "ModuleQuickSwitch", DisplayMemberPath = "Name" };
            foreach (TabItem tab in ModulesTabs.Items)
            {
                var key = tab.Tag as string;
                string description, icon;
                // The description and icon are chosen by tab key. Any key not listed here,
                // including director-network, falls to the default text and icon.
                switch (key)
                {
                    case "purchase-orders":
                        description = "Замовлення та приймання поставок від постачальників."; icon = "\uE8A5"; break;
                    case "auto-replenishment":
                        description = "Планування закупівель за залишками та продажами."; icon = "\uE7BF"; break;
                    case "multi-location-transfers":
                        description = "Рух товарів між складами й магазинами."; icon = "\uE8AB"; break;
                    case "promotions-loyalty":
                        description = "Знижки, акції та бонуси для ваших покупців."; icon = "\uE8EC"; break;
                    case "labels-printing":
                        description = "Друк цінників і товарних етикеток."; icon = "\uE749"; break;
                    case "batch-expiry":
                        description = "Партії та контроль строків придатності."; icon = "\uE787"; break;
                    case "advanced-analytics":
                        description = "Показники продажів і запасів у зручних звітах."; icon = "\uE9D2"; break;
                    default:
                        description = "Ключові показники та керування магазином."; icon = "\uE80F"; break;
                }
                var entry = new ModuleEntry
                {
                    Tab = tab, Description = LocalizationService.T(description), Icon = icon
                };
                entry.Card = BuildModuleCard(entry);
                _moduleEntries.Add(entry);
            }
            // The XAML header is hidden because the launcher home and the module toolbar replace
            // it.
            ModulesHeaderPanel.Visibility = Visibility.Collapsed;
            ModuleHelpButton.Content = LocalizationService.T("Довідка");
            ModuleHelpButton.Height = 36;
            ModuleHelpButton.MinHeight = 36;
            ModuleHelpButton.Margin = new Thickness(8, 0, 0, 10);
            Grid.SetRow(ModuleHelpButton, 0);

            // Replaces the TabControl template with a single ContentPresenter bound to
            // SelectedContent, so tab headers are never drawn and navigation goes only through
            // cards and the picker. The element is given the PART_SelectedContentHost name that
            // TabControl looks for in its template.
            var contentHost = new FrameworkElementFactory(typeof(ContentPresenter));
            contentHost.Name = "PART_SelectedContentHost";
            contentHost.SetValue(ContentPresenter.ContentSourceProperty, "SelectedContent");
            contentHost.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            contentHost.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            ModulesTabs.Template = new ControlTemplate(typeof(TabControl)) { VisualTree = contentHost };
            ModulesTabs.Padding = new Thickness(0);
            ModulesTabs.Margin = new Thickness(0);

            _moduleToolbar = new Grid { Name = "ModuleWorkspaceToolbar", Margin = new Thickness(0,0,0,10) };
            _moduleToolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _moduleToolbar.ColumnDefinitions.Add(new ColumnDefinition());
            // Uses the parameterless ShowModulesHome, so the search box gets focus and
            // ModuleNavigationChanged is raised with null.
            var back = ModernWorkspaceUi.Button("← Усі модулі", ShowModulesHome);
            back.Name = "AllModulesButton"; back.Height = 36; back.Margin = new Thickness(0,0,10,0);
            AutomationProperties.SetName(back, LocalizationService.T("Повернутися до всіх модулів"));
            _moduleToolbar.Children.Add(back);
            _modulePicker.ItemsSource = _moduleEntries;
            _modulePicker.MinWidth = 0;
            _modulePicker.Height = 36;
            _modulePicker.HorizontalAlignment = HorizontalAlignment.Stretch;
            _modulePicker.ToolTip = LocalizationService.T("Перейти до іншого модуля");
            AutomationProperties.SetName(_modulePicker, LocalizationService.T("Перемикання між модулями"));
            // Opens the chosen module unless the change came from SyncModulePicker, which sets
            // _syncingModulePicker around its own assignment.
            _modulePicker.SelectionChanged += (s, e) =>
            {
                if (_syncingModulePicker) return;
                if (_modulePicker.SelectedItem is ModuleEntry entry)
                    OpenModule(entry.Key);
            };
            Grid.SetColumn(_modulePicker, 1);
            _moduleToolbar.Children.Add(_modulePicker);
            ModulesPage.Children.Add(_moduleToolbar);

            // Home layout rows, in order: header, search box, cards (the star row takes the
            // remaining height) and a footer showing the count.
            _moduleHome = new Grid { Name = "ModulesHome" };
            _moduleHome.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _moduleHome.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _moduleHome.RowDefinitions.Add(new RowDefinition());
            _moduleHome.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _moduleHeader = new Grid { Margin = new Thickness(0, 0, 0, 24) };
            _moduleHeader.ColumnDefinitions.Add(new ColumnDefinition());
            _moduleHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _moduleHeader.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _moduleHeader.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var moduleIntro = new StackPanel();
            moduleIntro.Children.Add(ModernWorkspaceUi.Text("Модулі", 28, true));
            var moduleSubtitle = ModernWorkspaceUi.Text("Оберіть інструмент для роботи з магазином", 14, false, "MutedBrush");
            moduleSubtitle.Margin = new Thickness(0, 6, 12, 0);
            moduleIntro.Children.Add(moduleSubtitle);
            _moduleHeader.Children.Add(moduleIntro);
            _moduleHomeActions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            // Only super admins get the settings shortcut. OpenModulesSettings_OnClick checks
            // IsSuperAdmin again before opening anything.
            if (_user.IsSuperAdmin)
            {
                var settings = ModernWorkspaceUi.Button("Налаштування модулів", () => OpenModulesSettings_OnClick(null, null));
                settings.Name = "ModuleHomeSettings";
                settings.MinHeight = 38;
                _moduleHomeActions.Children.Add(settings);
            }
            var help = ModernWorkspaceUi.Button("Довідка", () =>
            {
                var window = new HelpWindow(null) { Owner = Window.GetWindow(this) };
                window.SelectTopic("module-overview");
                ReplenishmentUi.FitDialog(window);
                window.ShowDialog();
            });
            help.Name = "ModuleHomeHelp";
            help.MinHeight = 38;
            help.Margin = new Thickness(0);
            _moduleHomeActions.Children.Add(help);
            Grid.SetColumn(_moduleHomeActions, 1);
            _moduleHeader.Children.Add(_moduleHomeActions);
            _moduleHome.Children.Add(_moduleHeader);
            var searchGrid = new Grid { Margin = new Thickness(0, 0, 0, 20) };
            // The 38-pixel left and right padding keep typed text clear of the search glyph laid
            // over the left edge and the clear button on the right. The placeholder's 40-pixel
            // margin lines up with that text.
            _moduleSearch.Style = FindResource("ModernTextBoxStyle") as Style;
            _moduleSearch.MinHeight = 46;
            _moduleSearch.FontSize = 14;
            _moduleSearch.Padding = new Thickness(38, 10, 38, 10);
            _moduleSearch.VerticalContentAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(_moduleSearch, LocalizationService.T("Знайти модуль"));
            _moduleSearch.ToolTip = LocalizationService.T("Пошук за назвою або призначенням модуля");
            searchGrid.Children.Add(_moduleSearch);
            var searchIcon = ModuleIcon("\uE721", 18);
            searchIcon.IsHitTestVisible = false;
            searchIcon.HorizontalAlignment = HorizontalAlignment.Left;
            searchIcon.Margin = new Thickness(13, 0, 0, 0);
            searchIcon.Foreground = ModernWorkspaceUi.Brush("MutedBrush");
            searchGrid.Children.Add(searchIcon);
            _modulePlaceholder = ModernWorkspaceUi.Text("Знайти модуль", 14, false, "MutedBrush");
            _modulePlaceholder.Margin = new Thickness(40, 0, 40, 0);
            _modulePlaceholder.IsHitTestVisible = false;
            searchGrid.Children.Add(_modulePlaceholder);
            var clear = ModernWorkspaceUi.Button("×", () =>
            {
                _moduleSearch.Clear();
                _moduleSearch.Focus();
            });
            clear.Name = "ClearModuleSearch";
            clear.Width = 32; clear.Height = 32;
            clear.Padding = new Thickness(0);
            clear.Margin = new Thickness(0, 0, 6, 0);
            clear.HorizontalAlignment = HorizontalAlignment.Right;
            clear.Visibility = Visibility.Collapsed;
            AutomationProperties.SetName(clear, LocalizationService.T("Очистити пошук модулів"));
            searchGrid.Children.Add(clear);
            // Each text change toggles the placeholder and the clear button on whether the text is
            // empty, then rebuilds the card rows for the new filter.
            _moduleSearch.TextChanged += (s, e) =>
            {
                _modulePlaceholder.Visibility = string.IsNullOrEmpty(_moduleSearch.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
                clear.Visibility = string.IsNullOrEmpty(_moduleSearch.Text)
                    ? Visibility.Collapsed : Visibility.Visible;
                RenderModuleCards();
            };
            // Escape clears the search. Enter opens the first matching module in launcher order.
            // When nothing matches, Enter is left unhandled so it can reach other handlers.
            _moduleSearch.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { _moduleSearch.Clear(); e.Handled = true; return; }
                if (e.Key != Key.Return) return;
                var first = VisibleModuleEntries().FirstOrDefault();
                if (first != null) { OpenModule(first.Key); e.Handled = true; }
            };
            Grid.SetRow(searchGrid, 1);
            _moduleHome.Children.Add(searchGrid);
            var cardsHost = new Grid();
            var cardsScroll = ModernWorkspaceUi.Scroll(_moduleCards);
            cardsScroll.Name = "ModuleCardsScroll";
            cardsScroll.Padding = new Thickness(0, 0, 4, 4);
            cardsHost.Children.Add(cardsScroll);
            _moduleEmpty = ModernWorkspaceUi.Text("", 15, false, "MutedBrush");
            _moduleEmpty.HorizontalAlignment = HorizontalAlignment.Center;
            _moduleEmpty.VerticalAlignment = VerticalAlignment.Center;
            _moduleEmpty.MaxWidth = 560;
            _moduleEmpty.Margin = new Thickness(24);
            cardsHost.Children.Add(_moduleEmpty);
            Grid.SetRow(cardsHost, 2);
            _moduleHome.Children.Add(cardsHost);
            _moduleCount = ModernWorkspaceUi.Text("", 12, false, "MutedBrush");
            var moduleFooter = new Border
            {
                Child = _moduleCount, BorderBrush = ModernWorkspaceUi.Brush("BorderBrush"),
                BorderThickness = new Thickness(0,1,0,0),
                Padding = new Thickness(0,15,0,0), Margin = new Thickness(0, 14, 0, 0)
            };
            Grid.SetRow(moduleFooter, 3);
            _moduleHome.Children.Add(moduleFooter);
            // Spans two rows and two columns of the page grid so the home covers the area where
            // the toolbar and tab content would sit.
            Grid.SetColumnSpan(_moduleHome, 2);
            Grid.SetRowSpan(_moduleHome, 2);
            ModulesPage.Children.Add(_moduleHome);
            // The flag is set before the call so that ShowModulesHome(false) hides the tabs and
            // toolbar without taking focus or raising navigation. The first render uses one column
            // because _moduleColumns is still 0 until a layout pass runs.
            _showingModuleHome = true;
            ShowModulesHome(false);
            RenderModuleCards();
        }

        /// <summary>
        /// Each card is a Button with a custom template: a rounded Border whose background, border
        /// brush, thickness and padding are bound to the button's own values, so setting them on
        /// the card takes effect. Hover or keyboard focus turns the border to the accent colour.
        /// The element name comes from the key with hyphens replaced, so "purchase-orders" becomes
        /// "ModuleCard_purchase_orders"; this requires every tab Tag to be a non-null string.
        /// </summary>
        private Button BuildModuleCard(ModuleEntry entry)
        {
            var card = new Button
            {
                Name = "ModuleCard_" + entry.Key.Replace('-', '_'), Tag = entry.Key,
                MinHeight = 198, Margin = new Thickness(7), Padding = new Thickness(20),
                Background = ModernWorkspaceUi.Brush("PanelBrush"),
                BorderBrush = ModernWorkspaceUi.Brush("BorderBrush"),
                BorderThickness = new Thickness(1),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            // Screen readers hear the title, the description and an open hint as one accessible
            // name, because the card's visual content is made of several text blocks.
            AutomationProperties.SetName(card, entry.Name + ". " + entry.Description + " " + LocalizationService.T("Відкрити модуль"));
            card.ToolTip = entry.Description;
            card.Click += (s, e) => OpenModule(entry.Key);
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetBinding(Border.BackgroundProperty, new Binding("Background")
            { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush")
            { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness")
            { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.PaddingProperty, new Binding("Padding")
            { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            border.AppendChild(presenter);
            template.VisualTree = border;
            // The same setter is added for mouse-over and for keyboard focus, so keyboard users
            // see the same highlight as mouse users.
            foreach (var property in new[] { UIElement.IsMouseOverProperty, UIElement.IsKeyboardFocusedProperty })
            {
                var trigger = new Trigger { Property = property, Value = true };
                trigger.Setters.Add(new Setter(Control.BorderBrushProperty, ModernWorkspaceUi.Brush("AccentBrush")));
                template.Triggers.Add(trigger);
            }
            card.Template = template;
            var content = new Grid();
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition());
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.ColumnDefinitions.Add(new ColumnDefinition());
            var iconBox = new Border
            {
                Child = ModuleIcon(entry.Icon, 28), Width = 54, Height = 54,
                CornerRadius = new CornerRadius(10), Background = ModuleTint(),
                Margin = new Thickness(0, 0, 16, 0)
            };
            top.Children.Add(iconBox);
            var title = ModernWorkspaceUi.Text(entry.Name, 18, true);
            Grid.SetColumn(title, 1);
            top.Children.Add(title);
            content.Children.Add(top);
            var description = ModernWorkspaceUi.Text(entry.Description, 13, false, "MutedBrush");
            description.Margin = new Thickness(0, 18, 0, 16);
            description.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(description, 1);
            content.Children.Add(description);
            var open = ModernWorkspaceUi.Text("Відкрити →", 13, true, "AccentBrush");
            var openLabel = new Border
            {
                Child = open, HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(6),
                BorderBrush = ModernWorkspaceUi.Brush("BorderBrush"), BorderThickness = new Thickness(1)
            };
            Grid.SetRow(openLabel, 2);
            content.Children.Add(openLabel);
            card.Content = content;
            return card;
        }

        /// <summary>
        /// Returns the entries whose name and description, joined with a space, match the search
        /// text according to SearchTextMatcher.NormalizedContains. The result is lazy and is
        /// evaluated again on each enumeration.
        /// </summary>
        private IEnumerable<ModuleEntry> VisibleModuleEntries()
        {
            return _moduleEntries.Where(entry => SearchTextMatcher.NormalizedContains(
                entry.Name + " " + entry.Description, _moduleSearch.Text));
        }

        /// <summary>
        /// Rebuilds all card rows from scratch. Cards are reused between renders, and a WPF element
        /// may have only one parent, so each card is first removed from its previous row grid.
        /// Visible cards are split into rows of the current column count. For example, 7 matches
        /// with 3 columns give rows of 3, 3 and 1, and the last row has a single column definition,
        /// so that card stretches across the full width.
        /// </summary>
        private void RenderModuleCards()
        {
            if (_moduleHome == null) return;
            var visible = VisibleModuleEntries().ToList();
            _moduleCards.Children.Clear();
            // A negative margin cancels the 7-pixel outer margin of the first and last card in
            // each row, so card edges line up with the search box.
            _moduleCards.Margin = new Thickness(-7, 0, -7, 0);
            foreach (var entry in _moduleEntries)
            {
                if (entry.Card.Parent is Panel oldParent) oldParent.Children.Remove(entry.Card);
            }
            int columns = Math.Max(1, _moduleColumns);
            for (int start = 0; start < visible.Count; start += columns)
            {
                var row = new Grid();
                int count = Math.Min(columns, visible.Count - start);
                for (int column = 0; column < count; column++)
                {
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    var card = visible[start + column].Card;
                    Grid.SetColumn(card, column);
                    row.Children.Add(card);
                }
                _moduleCards.Children.Add(row);
            }
            // The empty message tells the two cases apart: no modules available at all, versus
            // modules that exist but none match the search.
            _moduleEmpty.Visibility = visible.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            _moduleEmpty.Text = LocalizationService.T(_moduleEntries.Count == 0
                ? "Немає доступних модулів. Увімкнені інструменти та права доступу налаштовує головний адміністратор."
                : "Модулів не знайдено. Спробуйте іншу назву.");
            // The footer label switches between "available" and "found" wording depending on
            // whether a search is typed, followed by the visible count.
            _moduleCount.Text = LocalizationService.T(string.IsNullOrWhiteSpace(_moduleSearch.Text)
                ? "Доступні модулі вашого магазину: " : "Знайдено модулів: ") + visible.Count;
        }

        /// <summary>
        /// Sets the picker to the entry of the selected tab, or to no item when none matches. The
        /// flag is reset in finally, so an exception cannot leave the picker permanently ignoring
        /// user changes.
        /// </summary>
        private void SyncModulePicker()
        {
            if (!_modernInterface || _moduleHome == null) return;
            _syncingModulePicker = true;
            try { _modulePicker.SelectedItem = _moduleEntries.FirstOrDefault(x => x.Tab == ModulesTabs.SelectedItem); }
            finally { _syncingModulePicker = false; }
        }

        /// <summary>
        /// Derives the home layout from ActualWidth. Below 780 pixels the header actions move under
        /// the title and align left. There are 3 card columns at 1000 pixels or more, 2 at 620 or
        /// more, and 1 otherwise; for example, a width of 900 gives a wide header and 2 columns.
        /// Cards are re-rendered only when the column count actually changes.
        /// </summary>
        private void UpdateModuleLauncherLayout()
        {
            if (_moduleHome == null) return;
            double width = Math.Max(0, ActualWidth);
            bool narrow = width < 780;
            ModulesPage.Margin = _showingModuleHome
                ? (narrow ? new Thickness(12) : new Thickness(20, 18, 20, 12))
                : new Thickness(4);
            var selectedKey = _showingModuleHome ? null : SelectedModuleKey;
            // For these module keys the page margin becomes zero and the toolbar and help button
            // are hidden. Any other key, such as director-network, keeps the back button and the
            // quick-switch picker.
            bool dedicated = !_showingModuleHome && (selectedKey == "multi-location-transfers"
                || selectedKey == "purchase-orders" || selectedKey == "auto-replenishment"
                || selectedKey == "batch-expiry" || selectedKey == "promotions-loyalty"
                || selectedKey == "labels-printing" || selectedKey == "advanced-analytics");
            if (dedicated) ModulesPage.Margin = new Thickness(0);
            _moduleToolbar.Visibility = _showingModuleHome || dedicated
                ? Visibility.Collapsed : Visibility.Visible;
            ModuleHelpButton.Visibility = _showingModuleHome || dedicated
                ? Visibility.Collapsed : Visibility.Visible;
            ModulesHeaderPanel.Visibility = Visibility.Collapsed;
            Grid.SetRow(_moduleHomeActions, narrow ? 1 : 0);
            Grid.SetColumn(_moduleHomeActions, narrow ? 0 : 1);
            Grid.SetColumnSpan(_moduleHomeActions, narrow ? 2 : 1);
            _moduleHomeActions.HorizontalAlignment = narrow
                ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            _moduleHomeActions.Margin = narrow
                ? new Thickness(0, 12, 0, 0) : new Thickness(12, 0, 0, 0);
            int columns = width >= 1000 ? 3 : width >= 620 ? 2 : 1;
            if (columns != _moduleColumns)
            {
                _moduleColumns = columns;
                RenderModuleCards();
            }
        }

        /// <summary>
        /// Shorthand for ModernWorkspaceUi.Text, used so order-workspace text follows the shared
        /// modern typography.
        /// </summary>
        private static TextBlock OrderText(string value, double size = 14, bool bold = false,
            string color = "TextBrush")
        {
            return ModernWorkspaceUi.Text(value, size, bold, color);
        }

        /// <summary>
        /// Delegates to the transfer workspace's button factory so order buttons look the same as
        /// transfer buttons.
        /// </summary>
        private static Button OrderButton(string title, Action action, bool primary = false,
            string icon = null)
        {
            return StockTransferWorkspaceView.ActionButton(title, action, primary, icon);
        }

        /// <summary>
        /// Sets the grid column and row before adding the child, so the attached values are in
        /// place when the element joins the grid.
        /// </summary>
        private static void OrderPut(Grid parent, UIElement child, int column, int row = 0)
        {
            Grid.SetColumn(child, column); Grid.SetRow(child, row); parent.Children.Add(child);
        }

        /// <summary>
        /// Detaches an element from a Panel, Decorator or ContentControl parent so it can be placed
        /// elsewhere. An element with any other kind of parent stays attached, and adding it to a
        /// new parent would then throw.
        /// </summary>
        private static void OrderDetach(FrameworkElement element)
        {
            if (element.Parent is Panel panel) panel.Children.Remove(element);
            else if (element.Parent is Decorator decorator) decorator.Child = null;
            else if (element.Parent is ContentControl content) content.Content = null;
        }

        /// <summary>
        /// Stacks an 8-pixel-spaced caption above a control. UpdateSupplierOrderLayout relies on
        /// child 0 of the returned panel being that caption.
        /// </summary>
        private static FrameworkElement OrderField(string label, UIElement control)
        {
            var panel = new StackPanel();
            var title = OrderText(label, 13);
            title.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Add(title);
            panel.Children.Add(control);
            return panel;
        }

        /// <summary>
        /// Adds a menu item that runs the action. When enabledBy is given, the item's IsEnabled is
        /// bound to that button's IsEnabled, so the menu mirrors the button's enabled state.
        /// </summary>
        private static MenuItem OrderMenu(ContextMenu menu, string label, Action action,
            Button enabledBy = null)
        {
            var item = new MenuItem { Header = label };
            if (enabledBy != null)
                item.SetBinding(IsEnabledProperty, new Binding("IsEnabled") { Source = enabledBy });
            item.Click += (s, e) => action();
            menu.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Raises Click on a XAML button, so a menu item runs exactly the handler wired to that
        /// button. RaiseEvent does not check IsEnabled, so disabling comes only from the bound menu
        /// item.
        /// </summary>
        private static void ClickOriginal(Button button)
        {
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        /// <summary>
        /// Returns the Id of the selected filter choice. 0 means "all", both for the first item and
        /// when nothing is selected.
        /// </summary>
        private static long OrderFilterId(ComboBox combo)
        {
            return (combo.SelectedItem as BatchChoice)?.Id ?? 0;
        }

        /// <summary>
        /// Builds the modern order workspace once, only in modern mode. It reuses the XAML
        /// OrdersGrid, search box, state combo, expected-date picker and the four action buttons,
        /// detaching them first so their existing handlers stay attached. Workspace rows, in order:
        /// heading, filter card, register and document split (star row) and error line. The tab's
        /// content is replaced at the end, and a SizeChanged handler keeps the compact layout up to
        /// date.
        /// </summary>
        private void EnsureSupplierOrderWorkspace()
        {
            if (!_modernInterface || _ordersWorkspace != null) return;

            _orderSupplierFilter = new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
            _orderWarehouseFilter = new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
            // The default period covers the last 30 days including today: from Today minus 29 days
            // through Today.
            _orderFrom = new DatePicker { SelectedDate = DateTime.Today.AddDays(-29) };
            _orderTo = new DatePicker { SelectedDate = DateTime.Today };

            // Старі контроли переносяться в нову структуру без зміни перевірок,
            // обчислень і транзакцій стандартного документного контролера.
            foreach (FrameworkElement legacy in new FrameworkElement[] {
                OrdersGrid, OrdersSearchText, OrdersStateCombo, OrderExpectedDate,
                OrderEditButton, OrderMarkButton, OrderReceiptButton, OrderCancelButton })
                OrderDetach(legacy);
            {
                // The two new filter combos and the reused state combo share one style and size so
                // the filter row looks the same across all three.
                var combos = new[] { _orderSupplierFilter, _orderWarehouseFilter, OrdersStateCombo };
                var style = (Style)FindResource("ModernTransferComboStyle");
                foreach (var item in combos)
                {
                    item.Style = style;
                    item.FontSize = 14;
                    item.MinHeight = 44;
                }
            }

            // Language comes from the current culture so date pickers and bound values inside the
            // workspace format with it.
            _ordersWorkspace = new Grid
            {
                Background = ModernWorkspaceUi.Brush("BgBrush"),
                Margin = new Thickness(20, 20, 20, 12),
                UseLayoutRounding = true, SnapsToDevicePixels = true,
                Language = System.Windows.Markup.XmlLanguage.GetLanguage(
                    System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)
            };
            foreach (var height in new[] { GridLength.Auto, GridLength.Auto,
                new GridLength(1, GridUnitType.Star), GridLength.Auto })
                _ordersWorkspace.RowDefinitions.Add(new RowDefinition { Height = height });

            _orderHeading = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);
            // Remote sessions is the primary action. Auto-replenishment is enabled only when the
            // navigation catalog allows this user to open that module.
            _orderRemote = OrderButton("Віддалені сесії", () => RemotePurchases_OnClick(null, null), true, "\uE770");
            _orderPlanning = OrderButton("Автопоповнення", () => OpenModule("auto-replenishment"), false, "\uE8AB");
            _orderPlanning.IsEnabled = ModuleNavigationCatalog.CanOpen("auto-replenishment", _user);
            _orderRefresh = OrderButton("Оновити", () => RefreshOrders_OnClick(null, null), false, "\uE72C");
            _orderMore = OrderButton("Ще ▾", () => { }, false, null);
            // The overflow menu repeats the toolbar actions for compact width. Remote and planning
            // items follow their buttons' enabled state, and UpdateSupplierOrderLayout decides
            // which items are visible.
            var toolbarMenu = new ContextMenu();
            _orderRemoteMenu = OrderMenu(toolbarMenu, "Віддалені сесії",
                () => RemotePurchases_OnClick(null, null), _orderRemote);
            _orderPlanningMenu = OrderMenu(toolbarMenu, "Автопоповнення",
                () => OpenModule("auto-replenishment"), _orderPlanning);
            _orderRefreshMenu = OrderMenu(toolbarMenu, "Оновити",
                () => RefreshOrders_OnClick(null, null));
            OrderMenu(toolbarMenu, "Довідка", () => ModuleHelp.Open(this, "module-orders"));
            _orderMore.Click += (s, e) =>
            {
                toolbarMenu.PlacementTarget = _orderMore;
                toolbarMenu.IsOpen = true;
            };
            foreach (var button in new[] { _orderRemote, _orderPlanning, _orderRefresh, _orderMore })
                actions.Children.Add(button);
            _orderHeading.Children.Add(actions);
            var titleBox = new StackPanel();
            titleBox.Children.Add(OrderText("Замовлення постачальникам", 28, true));
            _orderSubtitle = OrderText("Планування поставок і приймання товарів", 14, false, "MutedBrush");
            _orderSubtitle.Margin = new Thickness(0, 5, 0, 0);
            titleBox.Children.Add(_orderSubtitle);
            _orderHeading.Children.Add(titleBox);
            _ordersWorkspace.Children.Add(_orderHeading);

            var filterStack = new Grid();
            filterStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            filterStack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _orderFilterGrid = new Grid();
            // Filter grid columns, in order: search, supplier, warehouse, period, and two Auto
            // columns for the Filters and Period buttons that appear only in compact width.
            foreach (var width in new[] { new GridLength(2.6, GridUnitType.Star), new GridLength(2, GridUnitType.Star),
                new GridLength(1.8, GridUnitType.Star), new GridLength(3, GridUnitType.Star), GridLength.Auto,
                GridLength.Auto })
                _orderFilterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            OrdersSearchText.MinHeight = 44;
            OrdersSearchText.FontSize = 14;
            OrdersSearchText.Padding = new Thickness(12, 8, 12, 8);
            OrdersSearchText.Margin = new Thickness(0);
            var search = new Grid();
            search.Children.Add(OrdersSearchText);
            // This hint overlays the search box and ignores hit-testing, so clicks reach the box.
            // It hides as soon as text is entered.
            var hint = OrderText("⌕  Номер документа або постачальник…", 14, false, "MutedBrush");
            hint.Margin = new Thickness(12, 0, 8, 0);
            hint.TextWrapping = TextWrapping.NoWrap;
            hint.TextTrimming = TextTrimming.CharacterEllipsis;
            hint.IsHitTestVisible = false;
            search.Children.Add(hint);
            OrdersSearchText.TextChanged += (s, e) =>
                hint.Visibility = string.IsNullOrEmpty(OrdersSearchText.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
            _orderSearchField = OrderField("Пошук", search);
            _orderSearchField.Margin = new Thickness(0, 0, 14, 0);
            _orderFilterGrid.Children.Add(_orderSearchField);
            _orderSupplierField = OrderField("Постачальник", _orderSupplierFilter);
            _orderWarehouseField = OrderField("Склад", _orderWarehouseFilter);
            _orderSupplierField.Margin = _orderWarehouseField.Margin = new Thickness(0, 0, 14, 0);
            OrderPut(_orderFilterGrid, _orderSupplierField, 1);
            OrderPut(_orderFilterGrid, _orderWarehouseField, 2);
            // From and To pickers sit side by side in equal columns. The same grid is moved into
            // the period popup in compact width.
            _orderDates = new Grid();
            _orderDates.ColumnDefinitions.Add(new ColumnDefinition());
            _orderDates.ColumnDefinitions.Add(new ColumnDefinition());
            var fromField = OrderDateField("Від", _orderFrom);
            fromField.Margin = new Thickness(0, 0, 8, 0);
            _orderDates.Children.Add(fromField);
            OrderPut(_orderDates, OrderDateField("До", _orderTo), 1);
            _orderRangeField = OrderField("Період", _orderDates);
            OrderPut(_orderFilterGrid, _orderRangeField, 3);
            _orderFilterButton = OrderButton("Фільтри ▾", () => { });
            _orderPeriodButton = OrderButton("Період ▾", () => { });
            OrderPut(_orderFilterGrid, _orderFilterButton, 4);
            OrderPut(_orderFilterGrid, _orderPeriodButton, 5);

            // Popup content under the Filters button. It starts with the state combo, and
            // UpdateSupplierOrderLayout adds the supplier and warehouse fields here when compact.
            _orderPopupFields = new StackPanel { Width = 280 };
            _orderPopupFields.Children.Add(OrderField("Стан замовлення", OrdersStateCombo));
            var filtersPopup = new Popup
            {
                PlacementTarget = _orderFilterButton, Placement = PlacementMode.Bottom,
                StaysOpen = false, AllowsTransparency = true,
                Child = ModernWorkspaceUi.Surface(_orderPopupFields, padding: 14)
            };
            _orderFilterButton.Click += (s, e) => filtersPopup.IsOpen = !filtersPopup.IsOpen;
            var periodFields = new StackPanel { Width = 330 };
            // Clears both dates under the updating flag, so the two SelectedDateChanged events do
            // not each refilter, then filters once with no date limits.
            var allDates = ModernWorkspaceUi.Button("Увесь період", () =>
            {
                _orderFiltersUpdating = true;
                _orderFrom.SelectedDate = _orderTo.SelectedDate = null;
                _orderFiltersUpdating = false;
                FilterOrders();
            });
            allDates.Margin = new Thickness(0, 0, 0, 10);
            periodFields.Children.Add(allDates);
            var periodPopup = new Popup
            {
                PlacementTarget = _orderPeriodButton, Placement = PlacementMode.Bottom,
                StaysOpen = false, AllowsTransparency = true,
                Child = ModernWorkspaceUi.Surface(periodFields, padding: 14)
            };
            _orderPeriodButton.Click += (s, e) => periodPopup.IsOpen = !periodPopup.IsOpen;
            // The popup panel is stored in the dates grid's Tag so UpdateSupplierOrderLayout can
            // move the dates into it without another field.
            _orderDates.Tag = periodFields;
            filterStack.Children.Add(_orderFilterGrid);
            var stateChips = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
            stateChips.Tag = "OrderStateChips";
            // The loop index is copied to a local so each chip captures its own state index. The
            // chips' content is filled later by UpdateSupplierOrderCounters.
            for (int i = 0; i < 6; i++)
            {
                int index = i;
                var chip = ModernWorkspaceUi.Button("", () => OrdersStateCombo.SelectedIndex = index);
                _orderStateChips.Add(chip);
                stateChips.Children.Add(chip);
            }
            Grid.SetRow(stateChips, 1);
            filterStack.Children.Add(stateChips);
            _orderFilterCard = ModernWorkspaceUi.Surface(filterStack, padding: 16);
            _orderFilterCard.Margin = new Thickness(0, 0, 0, 14);
            Grid.SetRow(_orderFilterCard, 1);
            _ordersWorkspace.Children.Add(_orderFilterCard);
            // Supplier, warehouse and date changes refilter immediately unless the filters are
            // being set in code.
            _orderSupplierFilter.SelectionChanged += (s, e) => { if (!_orderFiltersUpdating) FilterOrders(); };
            _orderWarehouseFilter.SelectionChanged += (s, e) => { if (!_orderFiltersUpdating) FilterOrders(); };
            _orderFrom.SelectedDateChanged += (s, e) => { if (!_orderFiltersUpdating) FilterOrders(); };
            _orderTo.SelectedDateChanged += (s, e) => { if (!_orderFiltersUpdating) FilterOrders(); };

            // Register and document share the width 1.1 to 1, with a fixed 14-pixel gap column
            // between them.
            _orderSplit = new Grid();
            _orderSplit.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
            _orderSplit.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            _orderSplit.ColumnDefinitions.Add(new ColumnDefinition());
            var ordersPanel = new Grid();
            ordersPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ordersPanel.RowDefinitions.Add(new RowDefinition());
            _orderRegisterHeading = new DockPanel { Margin = new Thickness(16, 17, 16, 12) };
            // In compact width this switches from the register to the document card. It is enabled
            // only while an order is displayed.
            _orderShowDetails = OrderButton("Деталі →", () =>
            {
                _orderShowingDetails = true;
                UpdateSupplierOrderLayout();
            });
            DockPanel.SetDock(_orderShowDetails, Dock.Right);
            _orderRegisterHeading.Children.Add(_orderShowDetails);
            _orderRegisterTitle = OrderText("Замовлення", 22, true);
            _orderRegisterHeading.Children.Add(_orderRegisterTitle);
            ordersPanel.Children.Add(_orderRegisterHeading);
            // Must run before OrdersGrid is placed and before the products section below, because
            // it also creates _orderGoodsGrid, which that section adds to the panel.
            ConfigureSupplierOrderTables();
            Grid.SetRow(OrdersGrid, 1);
            ordersPanel.Children.Add(OrdersGrid);
            _orderRegisterCard = ModernWorkspaceUi.Surface(ordersPanel, padding: 0);
            _orderSplit.Children.Add(_orderRegisterCard);

            var documentPanel = new Grid();
            documentPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            documentPanel.RowDefinitions.Add(new RowDefinition());
            documentPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _orderDocumentHeader = new StackPanel { Margin = new Thickness(18, 18, 18, 14) };
            _orderDocumentCaption = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
            // Returns the compact view from the document card to the register.
            _orderBack = ModernWorkspaceUi.Button("← Реєстр", () =>
            {
                _orderShowingDetails = false;
                UpdateSupplierOrderLayout();
            });
            DockPanel.SetDock(_orderBack, Dock.Left);
            _orderDocumentCaption.Children.Add(_orderBack);
            // Edit, mark and cancel items click the XAML buttons and share their enabled state, so
            // permission and status rules set in OrdersGrid_OnSelectionChanged apply here too.
            var orderMenu = new ContextMenu();
            OrderMenu(orderMenu, "Редагувати чернетку", () => ClickOriginal(OrderEditButton), OrderEditButton);
            OrderMenu(orderMenu, "Позначити як замовлене", () => ClickOriginal(OrderMarkButton), OrderMarkButton);
            OrderMenu(orderMenu, "Скасувати замовлення", () => ClickOriginal(OrderCancelButton), OrderCancelButton);
            OrderMenu(orderMenu, "Усі поля та CSV", () => OrderDetails_OnClick(null, null));
            OrderMenu(orderMenu, "Довідка", () => ModuleHelp.Open(this, "module-orders"));
            var topMore = OrderButton("⋯", () => { });
            topMore.MinHeight = 36;
            topMore.Margin = new Thickness(8, 0, 0, 0);
            topMore.Padding = new Thickness(10, 3, 10, 3);
            DockPanel.SetDock(topMore, Dock.Right);
            topMore.Click += (s, e) =>
            {
                orderMenu.PlacementTarget = topMore;
                orderMenu.IsOpen = true;
            };
            _orderDocumentCaption.Children.Add(topMore);
            var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
            _orderDocumentNumber = OrderText("Оберіть замовлення", 24, true);
            _orderDocumentNumber.Margin = new Thickness(0, 0, 14, 0);
            titleLine.Children.Add(_orderDocumentNumber);
            _orderDocumentState = new SupplierOrderStateBadge();
            titleLine.Children.Add(_orderDocumentState);
            _orderDocumentCaption.Children.Add(titleLine);
            _orderDocumentHeader.Children.Add(_orderDocumentCaption);
            // Metadata grid of label and value pairs. OrderMeta puts the label in column col and
            // the value in col+1, so rows 0 to 3 hold supplier, warehouse, order date and expected
            // date on the left, and rows 0 and 1 also hold the item count and the amount on the
            // right.
            var meta = new Grid();
            foreach (var width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(1.6, GridUnitType.Star),
                new GridLength(0.9, GridUnitType.Star), new GridLength(1.1, GridUnitType.Star) })
                meta.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            for (int i = 0; i < 4; i++) meta.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _orderSupplierValue = OrderMeta(meta, 0, 0, "Постачальник");
            _orderWarehouseValue = OrderMeta(meta, 1, 0, "Склад");
            _orderDateValue = OrderMeta(meta, 2, 0, "Дата замовлення");
            _orderExpectedValue = OrderMeta(meta, 3, 0, "Очікується");
            _orderCountValue = OrderMeta(meta, 0, 2, "К-сть товарів");
            _orderAmountValue = OrderMeta(meta, 1, 2, "Сума");
            _orderAmountValue.FontWeight = FontWeights.SemiBold;
            var documentMeta = new StackPanel();
            documentMeta.Children.Add(meta);
            // The expected-date editor is the reused XAML picker. UpdateSupplierOrderDetail shows
            // it only for draft orders.
            OrderExpectedDate.Style = (Style)FindResource("ModernTransferDateStyle");
            OrderExpectedDate.Width = 150;
            OrderExpectedDate.MinHeight = 36;
            _orderExpectedEditor = OrderField("Очікувана дата для замовлення", OrderExpectedDate);
            _orderExpectedEditor.Margin = new Thickness(0, 8, 0, 0);
            documentMeta.Children.Add(_orderExpectedEditor);
            // The metadata sits in a vertical scroller so compact layout can cap its height at 70
            // pixels without clipping content out of reach.
            _orderMetadataScroll = new ScrollViewer
            {
                Content = documentMeta,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            _orderDocumentHeader.Children.Add(_orderMetadataScroll);
            documentPanel.Children.Add(_orderDocumentHeader);
            var products = new Grid();
            products.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            products.RowDefinitions.Add(new RowDefinition());
            products.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _orderProductCount = OrderText("Товари", 18, true);
            _orderProductCount.Margin = new Thickness(18, 12, 18, 10);
            products.Children.Add(_orderProductCount);
            Grid.SetRow(_orderGoodsGrid, 1);
            products.Children.Add(_orderGoodsGrid);
            // The totals row has a star label column plus four 80-pixel columns, lined up with the
            // four 80-pixel quantity columns of the goods table.
            var totals = new Grid
            {
                Background = ModernWorkspaceUi.Brush("SubtlePanelBrush"),
                MinHeight = 42
            };
            totals.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < 4; i++)
                totals.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            var totalLabel = OrderText("Разом:", 13, true);
            totalLabel.Margin = new Thickness(18, 0, 0, 0);
            totals.Children.Add(totalLabel);
            _orderTotals = new TextBlock[4];
            for (int i = 0; i < 4; i++)
            {
                var value = OrderText("—", 14, true);
                value.HorizontalAlignment = HorizontalAlignment.Center;
                _orderTotals[i] = value;
                OrderPut(totals, value, i + 1);
            }
            Grid.SetRow(totals, 2);
            products.Children.Add(totals);
            Grid.SetRow(products, 1);
            documentPanel.Children.Add(products);
            _orderFooter = new Grid { Margin = new Thickness(18, 14, 18, 16) };
            _orderFooter.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _orderFooter.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var actionsGrid = new Grid();
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The receipt button is restyled as the main footer action. Its enabled state is still
            // set by the selection handler.
            OrderReceiptButton.Style = (Style)FindResource("ModernButtonStyle");
            OrderReceiptButton.Content = "✓  Приймання / відхилення";
            OrderReceiptButton.FontSize = 14;
            OrderReceiptButton.MinHeight = 48;
            OrderReceiptButton.MinWidth = 260;
            OrderReceiptButton.Margin = new Thickness(0, 0, 12, 0);
            OrderReceiptButton.Padding = new Thickness(10, 8, 10, 8);
            actionsGrid.Children.Add(OrderReceiptButton);
            _orderFullDetails = OrderButton("Усі поля / CSV", () => OrderDetails_OnClick(null, null),
                false, "\uE8A5");
            _orderFullDetails.Margin = new Thickness(0, 0, 8, 0);
            OrderPut(actionsGrid, _orderFullDetails, 1);
            var bottomMore = OrderButton("⋯", () => { });
            bottomMore.Margin = new Thickness(0);
            bottomMore.Padding = new Thickness(9, 5, 9, 5);
            bottomMore.Click += (s, e) =>
            {
                orderMenu.PlacementTarget = bottomMore;
                orderMenu.IsOpen = true;
            };
            OrderPut(actionsGrid, bottomMore, 2);
            _orderFooter.Children.Add(actionsGrid);
            // The note is kept in the footer's Tag so compact layout can hide it without searching
            // the tree.
            var note = OrderText("ⓘ  Облік змінюється лише після підтвердженого приймання.",
                12, false, "MutedBrush");
            note.Margin = new Thickness(0, 14, 0, 0);
            Grid.SetRow(note, 1);
            _orderFooter.Children.Add(note);
            _orderFooter.Tag = note;
            Grid.SetRow(_orderFooter, 2);
            documentPanel.Children.Add(_orderFooter);
            _orderDocumentCard = ModernWorkspaceUi.Surface(documentPanel, padding: 0);
            OrderPut(_orderSplit, _orderDocumentCard, 2);
            Grid.SetRow(_orderSplit, 2);
            _ordersWorkspace.Children.Add(_orderSplit);
            _orderError = OrderText("", 12, false, "ErrorBrush");
            _orderError.Margin = new Thickness(0, 8, 0, 0);
            Grid.SetRow(_orderError, 3);
            _ordersWorkspace.Children.Add(_orderError);
            // The built workspace replaces the XAML content of the orders tab, so the classic
            // layout is no longer shown in modern mode.
            SupplierOrdersTab.Content = _ordersWorkspace;
            SizeChanged += (s, e) => UpdateSupplierOrderLayout();
            UpdateSupplierOrderLayout();
        }

        /// <summary>
        /// Adds a muted label and a value cell, and returns the value so callers can set its text.
        /// Long values are cut with an ellipsis, and the tooltip is bound to the value's own Text
        /// so the full text stays readable.
        /// </summary>
        private static TextBlock OrderMeta(Grid grid, int row, int col, string label)
        {
            var title = OrderText(label, 12, false, "MutedBrush");
            title.Margin = new Thickness(0, 5, 6, 5);
            OrderPut(grid, title, col, row);
            var value = OrderText("—", 13);
            value.TextWrapping = TextWrapping.NoWrap;
            value.TextTrimming = TextTrimming.CharacterEllipsis;
            value.Margin = new Thickness(0, 5, 6, 5);
            value.SetBinding(ToolTipProperty, new Binding("Text") { Source = value });
            OrderPut(grid, value, col + 1, row);
            return value;
        }

        /// <summary>
        /// Restyles a date picker and frames it with an inline caption in a bordered field. The
        /// picker's tooltip repeats the caption.
        /// </summary>
        private FrameworkElement OrderDateField(string label, DatePicker picker)
        {
            picker.Style = (Style)FindResource("ModernTransferDateStyle");
            picker.MinHeight = 42;
            picker.ToolTip = label;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var title = OrderText(label, 12, false, "MutedBrush");
            title.Margin = new Thickness(10, 0, 6, 0);
            grid.Children.Add(title);
            OrderPut(grid, picker, 1);
            return new Border
            {
                Child = grid, Background = ModernWorkspaceUi.Brush("FieldBrush"),
                BorderBrush = ModernWorkspaceUi.Brush("BorderBrush"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6)
            };
        }

        /// <summary>
        /// Column indexes refer to the positions defined in the XAML grid, which therefore needs at
        /// least ten columns. Column 0 becomes a two-line cell with number and order date, column 1
        /// shows supplier over warehouse, and column 3 becomes a status badge. Columns 2, 4, 6, 7
        /// and 8 are hidden, and columns 5 and 9 get fixed widths.
        /// </summary>
        private void ConfigureSupplierOrderTables()
        {
            OrdersGrid.Name = "OrdersRegisterModernV1";
            DataGridColumnLayoutBehavior.SetPreserveStarSizing(OrdersGrid, true);
            OrdersGrid.FontSize = 14;
            OrdersGrid.RowHeight = 68;
            OrdersGrid.RowStyle = StockTransferWorkspaceView.TransferRowStyle(68);
            OrdersGrid.CellStyle = StockTransferWorkspaceView.TransferCellStyle();
            OrdersGrid.ColumnHeaderStyle = StockTransferWorkspaceView.TransferHeaderStyle();
            OrdersGrid.BorderThickness = new Thickness(0);
            OrdersGrid.RowHeaderWidth = 0;
            OrdersGrid.Columns[0] = StockTransferWorkspaceView.TextColumn("№ документа", 122,
                ("Number", ""), ("OrderDate", "dd.MM.yyyy"));
            OrdersGrid.Columns[0].CellStyle = StockTransferWorkspaceView.TransferFirstCellStyle();
            OrdersGrid.Columns[1] = StockTransferWorkspaceView.TextColumn("Постачальник", 0,
                ("SupplierName", ""), ("WarehouseName", ""));
            OrdersGrid.Columns[1].MinWidth = 135;
            var badge = new FrameworkElementFactory(typeof(SupplierOrderStateBadge));
            badge.SetBinding(SupplierOrderStateBadge.StatusProperty, new Binding("Status"));
            badge.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            OrdersGrid.Columns[3] = new DataGridTemplateColumn
            {
                Header = "Статус", Width = (DataGridLength)142, MinWidth = 130,
                CellTemplate = new DataTemplate { VisualTree = badge }
            };
            foreach (int index in new[] { 2, 4, 6, 7, 8 })
                OrdersGrid.Columns[index].Visibility = Visibility.Collapsed;
            OrdersGrid.Columns[5].Width = (DataGridLength)100;
            OrdersGrid.Columns[9].Width = (DataGridLength)104;
            OrdersGrid.Columns[9].Header = LocalizationService.T("Сума, ₴");
            // The composite and template columns have no single bound property, so sorting and
            // copying are pointed at plain properties. Status sorts by its key but copies the
            // display text.
            OrdersGrid.Columns[0].SortMemberPath = "Number";
            OrdersGrid.Columns[0].ClipboardContentBinding = new Binding("Number");
            OrdersGrid.Columns[1].SortMemberPath = "SupplierName";
            OrdersGrid.Columns[1].ClipboardContentBinding = new Binding("SupplierName");
            OrdersGrid.Columns[3].SortMemberPath = "Status";
            OrdersGrid.Columns[3].ClipboardContentBinding = new Binding("StatusDisplay");
            // Builds the goods table: product name plus ordered, received, rejected and remaining
            // quantities, each formatted "0.###".
            _orderGoodsGrid = ModernWorkspaceUi.Table(
                "Товар", "ProductName", "*",
                "Замовлено", "OrderedQuantity|0.###", "80",
                "Отримано", "ReceivedQuantity|0.###", "80",
                "Відхилено", "RejectedQuantity|0.###", "80",
                "Залишилось", "RemainingQuantity|0.###", "80");
            _orderGoodsGrid.Name = "SupplierOrderDocumentItemsModernV1";
            _orderGoodsGrid.RowHeight = 62;
            _orderGoodsGrid.RowStyle = StockTransferWorkspaceView.TransferRowStyle(62);
            _orderGoodsGrid.CellStyle = StockTransferWorkspaceView.TransferCellStyle();
            _orderGoodsGrid.ColumnHeaderStyle = StockTransferWorkspaceView.TransferHeaderStyle();
            _orderGoodsGrid.RowHeaderWidth = 0;
            DataGridColumnLayoutBehavior.SetPreserveStarSizing(_orderGoodsGrid, true);
            // The new header style is based on the transfer header style and only adds taller
            // padding, so every other header setter is kept.
            var taller = new Style(typeof(DataGridColumnHeader), _orderGoodsGrid.ColumnHeaderStyle);
            taller.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 8, 6, 8)));
            _orderGoodsGrid.ColumnHeaderStyle = taller;
            var product = new FrameworkElementFactory(typeof(StackPanel));
            product.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            var productName = new FrameworkElementFactory(typeof(TextBlock));
            productName.SetBinding(TextBlock.TextProperty, new Binding("ProductName"));
            productName.SetValue(TextBlock.FontSizeProperty, 14.0);
            productName.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            productName.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            productName.SetValue(TextBlock.ForegroundProperty, ModernWorkspaceUi.Brush("TextBrush"));
            product.AppendChild(productName);
            var productMeta = new FrameworkElementFactory(typeof(TextBlock));
            // The second line of the product cell joins internal code, supplier code and unit name
            // with middle dots.
            var productMetaBinding = new MultiBinding { StringFormat = "{0} · {1} · {2}" };
            foreach (string propertyName in new[] { "InternalCode", "SupplierCode", "UnitName" })
                productMetaBinding.Bindings.Add(new Binding(propertyName));
            productMeta.SetBinding(TextBlock.TextProperty, productMetaBinding);
            productMeta.SetValue(TextBlock.FontSizeProperty, 12.0);
            productMeta.SetValue(TextBlock.ForegroundProperty, ModernWorkspaceUi.Brush("MutedBrush"));
            productMeta.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            productMeta.SetValue(MarginProperty, new Thickness(0, 6, 0, 0));
            product.AppendChild(productMeta);
            _orderGoodsGrid.Columns[0] = new DataGridTemplateColumn
            {
                Header = "Товар", Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 170,
                CellTemplate = new DataTemplate { VisualTree = product },
                ClipboardContentBinding = new Binding("InternalCode")
            };
            _orderGoodsGrid.Columns[0].CellStyle = StockTransferWorkspaceView.TransferFirstCellStyle();
            // Quantity columns after the product column are centred at 14 points by giving each
            // text column its own element style.
            foreach (var column in _orderGoodsGrid.Columns.Skip(1).OfType<DataGridTextColumn>())
            {
                var cell = new Style(typeof(TextBlock));
                cell.Setters.Add(new Setter(TextBlock.FontSizeProperty, 14.0));
                cell.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
                column.ElementStyle = cell;
            }
            // The Remaining column cell turns the partially-received background whenever the
            // converter reports the remaining quantity as positive, flagging lines still awaiting
            // delivery.
            var rowStyle = StockTransferWorkspaceView.TransferCellStyle();
            var highlight = new DataTrigger
            {
                Binding = new Binding("RemainingQuantity")
                {
                    Converter = new TransferPositiveQuantityConverter()
                }, Value = true
            };
            highlight.Setters.Add(new Setter(Control.BackgroundProperty,
                TransferStateBadge.BackgroundFor("PartiallyReceived")));
            rowStyle.Triggers.Add(highlight);
            _orderGoodsGrid.Columns[4].CellStyle = rowStyle;
        }

        /// <summary>
        /// Rebuilds the supplier and warehouse lists from the distinct ids in _orders, with an Id 0
        /// "all" item first. Each name is taken from the first order in its group. The earlier
        /// selections are restored by id, and an id no longer present leaves no selection, so index
        /// 0 is chosen instead. The updating flag keeps these assignments from filtering;
        /// LoadOrders calls FilterOrders afterwards.
        /// </summary>
        private void PopulateSupplierOrderFilters()
        {
            if (_ordersWorkspace == null) return;
            _orderFiltersUpdating = true;
            try
            {
                long selectedSupplier = OrderFilterId(_orderSupplierFilter);
                long selectedWarehouse = OrderFilterId(_orderWarehouseFilter);
                _orderSupplierFilter.ItemsSource = new[] { new BatchChoice { Id = 0, Name = "Усі постачальники" } }
                    .Concat(_orders.GroupBy(x => x.SupplierId).Select(x => new BatchChoice
                    { Id = x.Key, Name = x.First().SupplierName })).ToList();
                _orderWarehouseFilter.ItemsSource = new[] { new BatchChoice { Id = 0, Name = "Усі склади" } }
                    .Concat(_orders.GroupBy(x => x.WarehouseId).Select(x => new BatchChoice
                    { Id = x.Key, Name = x.First().WarehouseName })).ToList();
                foreach (var pair in new[] { Tuple.Create(_orderSupplierFilter, selectedSupplier),
                    Tuple.Create(_orderWarehouseFilter, selectedWarehouse) })
                {
                    pair.Item1.SelectedValue = pair.Item2;
                    if (pair.Item1.SelectedIndex < 0) pair.Item1.SelectedIndex = 0;
                }
            }
            finally { _orderFiltersUpdating = false; }
        }

        /// <summary>
        /// Applies the supplier, warehouse and date filters. The dates compare date parts only and
        /// both bounds are inclusive. Every order passes in classic mode, where the workspace and
        /// its filter controls do not exist.
        /// </summary>
        private bool SupplierOrderMatchesExtraFilters(SupplierOrder order)
        {
            return _ordersWorkspace == null || ((OrderFilterId(_orderSupplierFilter) == 0
                || order.SupplierId == OrderFilterId(_orderSupplierFilter))
                && (OrderFilterId(_orderWarehouseFilter) == 0
                || order.WarehouseId == OrderFilterId(_orderWarehouseFilter))
                && (!_orderFrom.SelectedDate.HasValue || order.OrderDate.Date >= _orderFrom.SelectedDate.Value.Date)
                && (!_orderTo.SelectedDate.HasValue || order.OrderDate.Date <= _orderTo.SelectedDate.Value.Date));
        }

        /// <summary>
        /// Reports a From date later than the To date as invalid and shows the message. Equal dates
        /// are allowed. A valid range clears the error line, including any earlier fetch error.
        /// </summary>
        private bool ValidateSupplierOrderRange()
        {
            if (_ordersWorkspace == null) return true;
            bool invalid = _orderFrom.SelectedDate.HasValue && _orderTo.SelectedDate.HasValue
                && _orderFrom.SelectedDate.Value > _orderTo.SelectedDate.Value;
            _orderError.Text = invalid ? "Початок періоду не може бути пізніше завершення." : "";
            _orderError.Visibility = invalid ? Visibility.Visible : Visibility.Collapsed;
            return !invalid;
        }

        /// <summary>
        /// Counts come from orders that passed every filter except the state, so each chip shows
        /// how many rows choosing it would give, and the "All" chip shows the total. Chip content
        /// is rebuilt on every call. A status badge is created once per chip and kept in the chip's
        /// Tag to supply its colours, and the selected chip gets accent text and a tinted
        /// background.
        /// </summary>
        private void UpdateSupplierOrderCounters(
            System.Collections.Generic.List<SupplierOrder> rows)
        {
            if (_ordersWorkspace == null) return;
            string[] keys = { "All", "Draft", "Ordered", "PartiallyReceived", "Closed", "Cancelled" };
            string[] labels = { "Усі", "Чернетки", "Замовлені", "Частково отримані",
                "Закриті", "Скасовані" };
            for (int i = 0; i < 6; i++)
            {
                // Index 0 is "All" and takes the full row count. The other indexes count exact
                // status matches against their key.
                int count = i == 0 ? rows.Count : rows.Count(x => x.Status == keys[i]);
                var chip = _orderStateChips[i];
                bool selected = SelectedTag(OrdersStateCombo) == keys[i];
                var badge = chip.Tag as SupplierOrderStateBadge;
                if (badge == null) { badge = new SupplierOrderStateBadge { Status = keys[i] }; chip.Tag = badge; }
                var stack = new StackPanel { Orientation = Orientation.Horizontal };
                var chipTitle = OrderText(labels[i], 12, selected, "TextBrush");
                // Unselected state chips borrow the text colour of their badge's inner TextBlock,
                // which assumes the badge's Child is a TextBlock.
                chipTitle.Foreground = selected ? ModernWorkspaceUi.Brush("AccentBrush")
                    : i == 0 ? ModernWorkspaceUi.Brush("TextBrush")
                    : ((TextBlock)badge.Child).Foreground;
                stack.Children.Add(chipTitle);
                var countBadge = ModernWorkspaceUi.Surface(OrderText(count.ToString(), 12, true), padding: 0);
                countBadge.Padding = new Thickness(7, 2, 7, 2);
                countBadge.BorderThickness = new Thickness(0);
                countBadge.Margin = new Thickness(8, 0, 0, 0);
                stack.Children.Add(countBadge);
                chip.Content = stack;
                chip.MinHeight = 36;
                chip.Padding = new Thickness(12, 6, 12, 6);
                chip.Margin = new Thickness(0, 0, 8, 0);
                chip.Background = selected ? StockTransferWorkspaceView.Tint("AccentBrush", 0.09)
                    : i == 0 ? ModernWorkspaceUi.Brush("SubtlePanelBrush")
                    : badge.Background;
                chip.BorderBrush = ModernWorkspaceUi.Brush("BorderBrush");
            }
        }

        /// <summary>
        /// Fetches the full selected order by id and fills the document pane from that copy. If the
        /// fetch throws, the error line shows the message and the pane falls back to its empty
        /// placeholders. When there is no order, all four XAML action buttons are disabled;
        /// otherwise their state is left as OrdersGrid_OnSelectionChanged set it.
        /// </summary>
        private void UpdateSupplierOrderDetail()
        {
            if (_ordersWorkspace == null) return;
            var selected = SelectedOrder();
            _displayedOrder = null;
            try { _displayedOrder = selected == null ? null : _replenishment.GetOrder(selected.Id); }
            catch (Exception ex)
            {
                _orderError.Text = "Не вдалося отримати замовлення: " + ex.Message;
                _orderError.Visibility = Visibility.Visible;
            }
            var order = _displayedOrder;
            // The register title counts the rows currently in the grid, so it reflects all active
            // filters.
            _orderRegisterTitle.Text = "Замовлення (" + OrdersGrid.Items.Count + ")";
            _orderDocumentNumber.Text = order?.Number ?? "Оберіть замовлення";
            _orderDocumentState.Status = order?.Status;
            _orderDocumentState.Visibility = order == null ? Visibility.Collapsed : Visibility.Visible;
            _orderSupplierValue.Text = order?.SupplierName ?? "—";
            _orderWarehouseValue.Text = order?.WarehouseName ?? "—";
            _orderDateValue.Text = order?.OrderDate.ToString("dd.MM.yyyy") ?? "—";
            _orderExpectedValue.Text = order?.ExpectedDate?.ToString("dd.MM.yyyy") ?? "—";
            _orderCountValue.Text = order?.Items.Count.ToString() ?? "—";
            _orderAmountValue.Text = order == null ? "—"
                : order.TotalCost.ToString("N2") + LocalizationService.T(" ₴");
            _orderProductCount.Text = "Товари (" + (order?.Items.Count ?? 0) + ")";
            _orderGoodsGrid.ItemsSource = order?.Items;
            _orderShowDetails.IsEnabled = _orderFullDetails.IsEnabled = order != null;
            // The expected date can be edited only while the order is a draft, matching the rule
            // that only drafts can be marked as ordered.
            _orderExpectedEditor.Visibility = order?.Status == "Draft"
                ? Visibility.Visible : Visibility.Collapsed;
            // Totals are summed only when every item shares one non-blank unit, compared
            // case-insensitively. For example, 5 kg and 3 KG show 8, while 5 kg and 3 pcs show "—"
            // with an explanatory tooltip. A blank unit on any item turns into an empty string
            // that differs from the first unit, which also blocks summing.
            bool homogeneous = order != null
                && order.Items.Count > 0
                && !string.IsNullOrWhiteSpace(order.Items[0].UnitName)
                && order.Items.Select(x => x.UnitName ?? "")
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1;
            var sums = order == null ? new[] { 0m, 0m, 0m, 0m } : new[] {
                order.Items.Sum(x => x.OrderedQuantity),
                order.Items.Sum(x => x.ReceivedQuantity),
                order.Items.Sum(x => x.RejectedQuantity),
                order.Items.Sum(x => x.RemainingQuantity) };
            for (int i = 0; i < 4; i++)
            {
                _orderTotals[i].Text = homogeneous ? sums[i].ToString("0.###") : "—";
                _orderTotals[i].ToolTip = homogeneous ? ("Одиниця: " + order.Items[0].UnitName)
                    : "Кількості з різними одиницями не підсумовуються.";
            }
            if (order == null)
                OrderEditButton.IsEnabled = OrderMarkButton.IsEnabled =
                    OrderReceiptButton.IsEnabled = OrderCancelButton.IsEnabled = false;
        }

        /// <summary>
        /// Compact layout applies when the width is known and below 1180 pixels; a width of 0
        /// before layout counts as wide. When compact turns on, the supplier and warehouse fields
        /// move into the Filters popup and the dates grid into the Period popup, and turning it off
        /// moves them back. Columns 1 to 3 collapse to zero width in compact. Every other size and
        /// visibility setting is reapplied on each call.
        /// </summary>
        private void UpdateSupplierOrderLayout()
        {
            if (_ordersWorkspace == null) return;
            bool compact = ActualWidth > 0 && ActualWidth < 1180;
            if (compact != _orderCompact)
            {
                _orderCompact = compact;
                // All three elements are detached before re-adding, because each can have only one
                // parent and adding it to a second would throw.
                OrderDetach(_orderSupplierField);
                OrderDetach(_orderWarehouseField);
                OrderDetach(_orderDates);
                if (compact)
                {
                    _orderPopupFields.Children.Add(_orderSupplierField);
                    _orderPopupFields.Children.Add(_orderWarehouseField);
                    ((Panel)_orderDates.Tag).Children.Add(_orderDates);
                }
                else
                {
                    OrderPut(_orderFilterGrid, _orderSupplierField, 1);
                    OrderPut(_orderFilterGrid, _orderWarehouseField, 2);
                    ((Panel)_orderRangeField).Children.Add(_orderDates);
                }
                _orderFilterGrid.ColumnDefinitions[0].Width = new GridLength(compact ? 1 : 2.6, GridUnitType.Star);
                _orderFilterGrid.ColumnDefinitions[1].Width = compact
                    ? new GridLength(0) : new GridLength(2, GridUnitType.Star);
                _orderFilterGrid.ColumnDefinitions[2].Width = compact
                    ? new GridLength(0) : new GridLength(1.8, GridUnitType.Star);
                _orderFilterGrid.ColumnDefinitions[3].Width = compact
                    ? new GridLength(0) : new GridLength(3, GridUnitType.Star);
            }
            _ordersWorkspace.Margin = compact
                ? new Thickness(4) : new Thickness(20, 20, 20, 12);
            // The heading is hidden only when compact and showing the document, which leaves the
            // narrow height to the order itself.
            _orderHeading.Visibility = compact && _orderShowingDetails
                ? Visibility.Collapsed : Visibility.Visible;
            _orderHeading.Margin = new Thickness(0, 0, 0, compact ? 6 : 18);
            _orderSubtitle.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            foreach (var button in new[] { _orderPlanning, _orderRefresh })
                button.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _orderMore.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            // The remote-sessions menu item stays hidden in both modes, because its button remains
            // visible in the heading.
            _orderRemoteMenu.Visibility = Visibility.Collapsed;
            _orderPlanningMenu.Visibility = _orderRefreshMenu.Visibility = compact
                ? Visibility.Visible : Visibility.Collapsed;
            double buttonHeight = compact ? 36 : 44;
            _orderRemote.MinHeight = _orderMore.MinHeight = buttonHeight;
            var buttonPadding = compact ? new Thickness(10, 5, 10, 5)
                : new Thickness(14, 9, 14, 9);
            _orderRemote.Padding = _orderMore.Padding = buttonPadding;
            _orderFilterCard.Padding = new Thickness(compact ? 8 : 16);
            _orderFilterCard.Margin = new Thickness(0, 0, 0, compact ? 10 : 14);
            _orderFilterCard.Visibility = compact && _orderShowingDetails
                ? Visibility.Collapsed : Visibility.Visible;
            ((Panel)_orderSearchField).Children[0].Visibility = compact
                ? Visibility.Collapsed : Visibility.Visible;
            // Search and filter controls shrink from 44 to 34 pixels in compact width so the
            // filter card fits into one short row.
            OrdersSearchText.MinHeight = compact ? 34 : 44;
            _orderRangeField.Visibility = compact
                ? Visibility.Collapsed : Visibility.Visible;
            _orderFilterButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            _orderPeriodButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            _orderFilterButton.MinHeight = _orderPeriodButton.MinHeight = compact ? 34 : 44;
            var chipPadding = compact ? new Thickness(9, 5, 9, 5)
                : new Thickness(9, 5, 9, 5);
            _orderFilterButton.Padding = _orderPeriodButton.Padding = chipPadding;
            ((WrapPanel)((Grid)_orderFilterCard.Child).Children.OfType<WrapPanel>().First()).Visibility = compact
                ? Visibility.Collapsed : Visibility.Visible;
            _orderShowDetails.Visibility = _orderBack.Visibility = compact
                ? Visibility.Visible : Visibility.Collapsed;
            _orderShowDetails.MinHeight = compact ? 34 : 44;
            _orderRegisterHeading.Margin = compact ? new Thickness(10, 6, 10, 8) : new Thickness(16, 17, 16, 12);
            // In compact width the metadata scrolls within 70 pixels, leaving room for the goods
            // table. Wide width removes the limit.
            _orderMetadataScroll.MaxHeight = compact ? 70 : double.PositiveInfinity;
            _orderDocumentHeader.Margin = compact ? new Thickness(10, 8, 10, 8) : new Thickness(18, 18, 18, 14);
            _orderDocumentCaption.Margin = new Thickness(0, 0, 0, compact ? 8 : 18);
            _orderFooter.Margin = compact ? new Thickness(10) : new Thickness(18, 14, 18, 16);
            ((FrameworkElement)_orderFooter.Tag).Visibility = compact
                ? Visibility.Collapsed : Visibility.Visible;
            _orderProductCount.Margin = compact
                ? new Thickness(10, 6, 10, 6) : new Thickness(18, 12, 18, 10);
            OrderReceiptButton.MinWidth = compact ? 230 : 260;
            OrderReceiptButton.MinHeight = compact ? 40 : 48;
            _orderFullDetails.MinHeight = compact ? 36 : 44;
            OrderReceiptButton.MaxWidth = compact ? double.PositiveInfinity : 320;
            OrderReceiptButton.HorizontalAlignment = compact
                ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            // Compact width shows only one of the two cards, chosen by _orderShowingDetails. The
            // document card then moves to column 0 and both cards span all three columns.
            _orderRegisterCard.Visibility = compact && _orderShowingDetails
                ? Visibility.Collapsed
                : Visibility.Visible;
            _orderDocumentCard.Visibility = compact && !_orderShowingDetails
                ? Visibility.Collapsed
                : Visibility.Visible;
            if (compact)
            {
                Grid.SetColumn(_orderDocumentCard, 0);
                Grid.SetColumnSpan(_orderRegisterCard, 3);
                Grid.SetColumnSpan(_orderDocumentCard, 3);
            }
            else
            {
                Grid.SetColumn(_orderDocumentCard, 2);
                Grid.SetColumnSpan(_orderRegisterCard, 1);
                Grid.SetColumnSpan(_orderDocumentCard, 1);
            }
        }

        /// <summary>
        /// Any exception while opening the purchases cabinet is replaced by a message telling the
        /// user to open the purchases page in a browser.
        /// </summary>
        private void RemotePurchases_OnClick(object sender, RoutedEventArgs e)
        {
            try { RemotePurchasesSettingsView.OpenCabinet(); }
            catch { MessageBox.Show("Відкрийте cabinet.retail-cloud.example/purchases/ у браузері."); }
        }

        /// <summary>
        /// Only in modern mode: applies modern resources to the page, header, tabs, the two grids
        /// and the two cards. FindResource throws when a key is missing. It also subscribes
        /// UpdateModernLayout to size and load changes.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            ModulesPage.Background = background;
            ModulesPage.Margin = (Thickness)FindResource("ModernPageMargin");
            ModulesTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            ModulesSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            ModuleHelpButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ModulesTabs.Style = FindResource("ModernDetailSelectorStyle") as Style;
            foreach (var tab in ModuleTabs()) tab.Style = FindResource("ModernTabItemStyle") as Style;
            foreach (var grid in ModuleGrids()) ApplyModernGrid(grid);
            ReplenishmentRuleCard.Style = FindResource("ModernSurfaceStyle") as Style;
            LoyaltyCard.Style = FindResource("ModernSurfaceStyle") as Style;
            SizeChanged += (s, e) => UpdateModernLayout();
            Loaded += (s, e) => UpdateModernLayout();
        }

        /// <summary>
        /// Fixed list of the tabs to restyle. Tabs already removed by permission are restyled too,
        /// which has no visible effect.
        /// </summary>
        private IEnumerable<TabItem> ModuleTabs()
        {
            return new[] { SupplierOrdersTab, ReplenishmentTab, TransfersTab, PromotionsTab,
                LabelsTab, BatchesTab, AnalyticsTab, DirectorTab };
        }

        /// <summary>
        /// Grids that take the shared modern grid styles. ConfigureSupplierOrderTables later
        /// overrides OrdersGrid's row, cell and header styles.
        /// </summary>
        private IEnumerable<DataGrid> ModuleGrids()
        {
            return new[] { OrdersGrid, PromotionsGrid };
        }

        private void ApplyModernGrid(DataGrid grid)
        {
            if (grid == null) return;
            grid.Style = FindResource("ModernDataGridStyle") as Style;
            grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
        }

        /// <summary>
        /// Skipped in classic mode, before ModulesPage exists, or while a layout pass is already
        /// running. The flag is reset in finally, so an exception cannot block later layout.
        /// </summary>
        private void UpdateModernLayout()
        {
            if (!_modernInterface || ModulesPage == null || _updatingModernLayout) return;
            _updatingModernLayout = true;
            try
            {
                UpdateModuleLauncherLayout();
            }
            finally
            {
                _updatingModernLayout = false;
            }
        }

        /// <summary>
        /// Removes every tab the user cannot open. The items are copied with ToList first, because
        /// removing from the Items collection while enumerating it would throw.
        /// </summary>
        private void ApplyRuntimeVisibility()
        {
            foreach (var tab in ModulesTabs.Items.Cast<TabItem>().ToList())
            {
                RemoveIfDisabled(tab, ModuleNavigationCatalog.CanOpen(tab.Tag as string, _user));
            }
        }

        /// <summary>
        /// Removes the tab only when it is disabled and still present, so calling this twice for
        /// one tab does nothing the second time.
        /// </summary>
        private void RemoveIfDisabled(TabItem tab, bool enabled)
        {
            if (!enabled && ModulesTabs.Items.Contains(tab))
                ModulesTabs.Items.Remove(tab);
        }

        private void ModuleHelp_OnClick(object sender, RoutedEventArgs e)
        {
            var key = (ModulesTabs.SelectedItem as TabItem)?.Tag as string;
            if (key != null) ModuleHelp.Open(this, key);
        }

        /// <summary>
        /// Launcher entry for one tab. Key and Name are read live from the tab; Name converts the
        /// header to a string, so a null header gives an empty name.
        /// </summary>
        private sealed class ModuleEntry
        {
            public TabItem Tab;
            public string Description;
            public string Icon;
            public Button Card;

            public string Key
            {
                get { return Tab.Tag as string; }
            }

            public string Name
            {
                get { return Convert.ToString(Tab.Header); }
            }
        }

        /// <summary>
        /// With the home visible in modern mode, it only re-applies the home. With no tabs left, it
        /// hides tabs and help and shows a no-modules message without a retry button. Otherwise it
        /// makes sure a tab that still exists is selected, defaulting to the first.
        /// </summary>
        private void EnsureSelectedTab()
        {
            if (_modernInterface && _showingModuleHome)
            {
                ShowModulesHome(false);
                return;
            }
            if (ModulesTabs.Items.Count == 0)
            {
                ModuleHelpButton.Visibility = Visibility.Collapsed;
                ModulesTabs.Visibility = Visibility.Collapsed;
                ShowModuleState("Немає доступних модулів",
                    "Увімкнених модулів для цього розділу немає або ваш користувач не має прав на їх перегляд. Native ПРРО та еАкциз відкриваються через окремі розділи. Набір модулів змінює Головний Адмін; після збереження потрібен перезапуск.", false);
                return;
            }

            ModulesTabs.Visibility = Visibility.Visible;
            if (ModulesTabs.SelectedItem == null || !ModulesTabs.Items.Contains(ModulesTabs.SelectedItem))
                ModulesTabs.SelectedIndex = 0;
        }

        /// <summary>
        /// SelectionChanged is a routed event, so selections inside module content (grids, combos)
        /// bubble up here. The e.Source check keeps only changes of ModulesTabs itself. While the
        /// home is showing, a tab selection is turned into OpenModule, which leaves the home and
        /// then loads.
        /// </summary>
        private void ModulesTabs_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready || e.Source != ModulesTabs) return;
            if (_modernInterface && _showingModuleHome && _moduleHome != null && _moduleHome.IsLoaded)
            {
                if (ModulesTabs.SelectedItem is TabItem selectedTab)
                {
                    OpenModule(selectedTab.Tag as string);
                    return;
                }
            }
            SyncModulePicker();
            LoadSelectedTab();
            UpdateModernLayout();
            ModuleNavigationChanged?.Invoke(SelectedModuleKey);
        }

        /// <summary>
        /// Shows the state card with a title and message. The retry button appears only when
        /// requested, and the settings button only for super admins.
        /// </summary>
        private void ShowModuleState(string title, string message, bool retry)
        {
            ModulesStateTitle.Text = title;
            ModulesStateText.Text = message;
            ModulesRetryButton.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
            ModulesSettingsButton.Visibility = _user.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            ModulesStateCard.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Reruns selection and loading. A key that failed before was never added to _loaded, so
        /// the load is attempted again.
        /// </summary>
        private void RetryModule_OnClick(object sender, RoutedEventArgs e)
        {
            EnsureSelectedTab();
            LoadSelectedTab();
        }

        /// <summary>
        /// Opens settings on the modules section in a modal window owned by this view's window.
        /// Users who are not super admins get nothing, even when called from code.
        /// </summary>
        private void OpenModulesSettings_OnClick(object sender, RoutedEventArgs e)
        {
            if (!_user.IsSuperAdmin) return;
            var settings = new SettingsView(_user);
            settings.OpenModulesSection();
            var dialog = new Window
            {
                Title = "Налаштування модулів", Width = 1080, Height = 720,
                Owner = Window.GetWindow(this), Content = settings,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            ReplenishmentUi.FitDialog(dialog);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Creates the selected module's content once per view. A key is added to _loaded only
        /// after success, so a failure is logged, shown with a retry button, and tried again on the
        /// next selection. A key matching no branch is still marked as loaded without creating
        /// anything.
        /// </summary>
        private void LoadSelectedTab()
        {
            if (!_ready || _loadingTab || (_modernInterface && _showingModuleHome)) return;
            var key = (ModulesTabs.SelectedItem as TabItem)?.Tag as string;
            if (string.IsNullOrEmpty(key)) return;
            if (_loaded.Contains(key))
            {
                ModulesStateCard.Visibility = Visibility.Collapsed;
                return;
            }

            _loadingTab = true;
            try
            {
                if (key == "purchase-orders") LoadOrders();
                else if (key == "auto-replenishment") LoadReplenishmentBase();
                else if (key == "multi-location-transfers")
                    TransferWorkspaceHost.Content = new StockTransferWorkspaceView(_user);
                else if (key == "promotions-loyalty") PromotionsWorkspaceHost.Content =
                    new PromotionsLoyaltyWorkspaceView(_user);
                else if (key == "labels-printing")
                    LabelWorkspaceHost.Content = new LabelWorkspaceView(_user);
                else if (key == "batch-expiry")
                    BatchExpiryWorkspaceHost.Content = new BatchExpiryWorkspaceView(_user);
                else if (key == "advanced-analytics")
                    AnalyticsWorkspaceHost.Content = new AnalyticsWorkspaceView(_user);
                else if (key == "director-network")
                    DirectorWorkspaceHost.Content = new DirectorWorkspaceView(_user);
                _loaded.Add(key);
                ModulesStateCard.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("module-open-" + key, ex);
                ShowModuleState("Не вдалося відкрити модуль",
                    ex.Message + "\nПовторіть відкривання або оберіть інший модуль.", true);
            }
            finally
            {
                _loadingTab = false;
            }
        }

        /// <summary>
        /// The permission check runs first and throws to the caller when it fails. The workspace is
        /// ensured before fetching so the filter controls exist, and the filters are repopulated
        /// before FilterOrders so stale supplier or warehouse ids fall back to "all".
        /// </summary>
        private void LoadOrders()
        {
            Demand("purchases.view", "переглядати замовлення");
            EnsureSupplierOrderWorkspace();
            _orders = _replenishment.GetOrders(-1);
            PopulateSupplierOrderFilters();
            FilterOrders();
        }

        /// <summary>
        /// XAML filter handler. The null checks cover events raised during InitializeComponent,
        /// before the grid or the order list exists.
        /// </summary>
        private void OrdersFilter_OnChanged(object sender, RoutedEventArgs e)
        {
            if (OrdersGrid != null && _orders != null) FilterOrders();
        }

        /// <summary>
        /// Filters, in order: date range, supplier and warehouse, then normalized text search over
        /// number, supplier and warehouse. Counters are updated from that list before the state
        /// filter applies. An invalid range makes every order fail, so the grid empties while the
        /// error shows. For example, 10 orders passing with 3 drafts and state "Draft" give chips
        /// All 10 and Drafts 3, and a grid of 3 rows.
        /// </summary>
        private void FilterOrders()
        {
            if (_orders == null || _orderFiltersUpdating) return;
            var selectedId = SelectedOrder()?.Id;
            var state = SelectedTag(OrdersStateCombo);
            bool valid = ValidateSupplierOrderRange();
            var evidence = _orders.Where(x => valid && SupplierOrderMatchesExtraFilters(x)
                && SearchTextMatcher.NormalizedContains(
                    x.Number + " " + x.SupplierName + " " + x.WarehouseName, OrdersSearchText.Text)).ToList();
            UpdateSupplierOrderCounters(evidence);
            var filtered = evidence.Where(x => state == null || state == "All" || x.Status == state).ToList();
            OrdersGrid.ItemsSource = filtered;
            // Keeps the previously selected order when it is still in the filtered rows, and
            // otherwise selects the first row, or none when the list is empty.
            OrdersGrid.SelectedItem = filtered.FirstOrDefault(x => x.Id == selectedId) ?? filtered.FirstOrDefault();
            UpdateSupplierOrderDetail();
        }

        /// <summary>
        /// Sets action availability for the selected order. Edit and mark need purchases.edit and a
        /// Draft order. Receipt needs purchases.post and an Ordered or PartiallyReceived order.
        /// Cancel needs purchases.edit and a Draft or Ordered order. The expected date is editable
        /// exactly when edit is. The early return covers events raised before all named controls
        /// are assigned.
        /// </summary>
        private void OrdersGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var order = SelectedOrder();
            if (OrderExpectedDate != null) OrderExpectedDate.SelectedDate = order?.ExpectedDate;
            if (OrderEditButton == null || OrderReceiptButton == null || OrderMarkButton == null
                || OrderCancelButton == null) return;
            bool canEdit = PermissionService.Has(_user, "purchases.edit");
            OrderEditButton.IsEnabled = canEdit && order?.Status == "Draft";
            OrderMarkButton.IsEnabled = OrderEditButton.IsEnabled;
            OrderReceiptButton.IsEnabled = PermissionService.Has(_user, "purchases.post")
                && (order?.Status == "Ordered" || order?.Status == "PartiallyReceived");
            OrderCancelButton.IsEnabled = canEdit
                && (order?.Status == "Draft" || order?.Status == "Ordered");
            OrderExpectedDate.IsEnabled = OrderEditButton.IsEnabled;
            UpdateSupplierOrderDetail();
        }

        /// <summary>
        /// Opens the edit dialog on a fresh copy of the order. Only a confirmed dialog reloads the
        /// orders and marks the replenishment plan as stale.
        /// </summary>
        private void EditOrder_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("purchases.edit", "редагувати чернетку замовлення");
                var selected = SelectedOrder() ?? throw new InvalidOperationException("Оберіть чернетку.");
                if (new SupplierOrderEditWindow(_replenishment.GetOrder(selected.Id), _user)
                    { Owner = Window.GetWindow(this) }.ShowDialog() == true)
                { LoadOrders(); InvalidateReplenishment(); }
            });
        }

        /// <summary>
        /// Opens the read-only details window. A missing selection and an order that no longer
        /// exists both become messages through Try.
        /// </summary>
        private void OrderDetails_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("purchases.view", "переглядати позиції замовлення");
                var selected = SelectedOrder() ?? throw new InvalidOperationException("Оберіть замовлення.");
                new SupplierOrderDetailsWindow(
                    _replenishment.GetOrder(selected.Id) ?? throw new InvalidOperationException("Замовлення не знайдено."), _user)
                    { Owner = Window.GetWindow(this) }.ShowDialog();
            });
        }

        /// <summary>
        /// Reloads orders through Try, so a failure appears as a message box instead of the module
        /// error state.
        /// </summary>
        private void RefreshOrders_OnClick(object sender, RoutedEventArgs e)
        {
            Try(LoadOrders);
        }

        private SupplierOrder SelectedOrder()
        {
            return OrdersGrid.SelectedItem as SupplierOrder;
        }

        /// <summary>
        /// Rejects an expected date before today. With no date chosen the comparison is false,
        /// because the lifted comparison with null is false, so the order is marked with a null
        /// expected date.
        /// </summary>
        private void MarkOrder_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("purchases.edit", "надсилати замовлення постачальнику");
                var selected = SelectedOrder() ?? throw new InvalidOperationException("Оберіть замовлення.");
                if (OrderExpectedDate.SelectedDate < DateTime.Today)
                    throw new InvalidOperationException("Очікувана доставка не може бути в минулому.");
                _replenishment.MarkOrdered(selected.Id, OrderExpectedDate.SelectedDate, _user.Id);
                LoadOrders();
                InvalidateReplenishment();
            });
        }

        /// <summary>
        /// Reloads only after a confirmed receipt dialog. The final message depends on the dialog
        /// result: a session id above 0 means stock was received into a new purchase session,
        /// otherwise only rejections were recorded.
        /// </summary>
        private void ReceiveOrder_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("purchases.post", "приймати замовлення постачальнику");
                var selected = SelectedOrder() ?? throw new InvalidOperationException("Оберіть замовлення.");
                var order = _replenishment.GetOrder(selected.Id);
                var dialog = new SupplierOrderReceiptWindow(order, _user)
                { Owner = Window.GetWindow(this) };
                if (dialog.ShowDialog() != true) return;
                LoadOrders();
                InvalidateReplenishment();
                MessageBox.Show(dialog.Result.SessionId > 0
                    ? "Приймання проведено. Створено закупівельну сесію #" + dialog.Result.SessionId +
                      ". Неприйнята кількість залишається в замовленні."
                    : "Відхилення збережено. Закупівля, склад та борг не змінені.",
                    "Готово", MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }

        /// <summary>
        /// If the replenishment view already exists, it is told to invalidate its plan in place.
        /// Otherwise its key is dropped from _loaded, so it is created fresh on next open.
        /// </summary>
        private void InvalidateReplenishment()
        {
            if (ReplenishmentWorkspaceHost.Content is ReplenishmentWorkspaceView workspace)
                workspace.InvalidatePlan();
            else
                _loaded.Remove("auto-replenishment");
        }

        /// <summary>
        /// Asks for confirmation with No as the default button; declining returns before anything
        /// changes. After cancelling, orders reload and replenishment is invalidated.
        /// </summary>
        private void CancelOrder_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("purchases.edit", "скасовувати замовлення постачальнику");
                var selected = SelectedOrder() ?? throw new InvalidOperationException("Оберіть замовлення.");
                if (!Confirm("Скасувати " + selected.Number + "? Історія залишиться в базі.")) return;
                _replenishment.CancelOrder(selected.Id, _user.Id);
                LoadOrders();
                InvalidateReplenishment();
            });
        }

        /// <summary>
        /// When the replenishment view reports new drafts, the purchase-orders key is dropped, so
        /// the order list reloads the next time its tab is selected.
        /// </summary>
        private void LoadReplenishmentBase()
        {
            var view = new ReplenishmentWorkspaceView(_user);
            view.DraftsCreated += () => _loaded.Remove("purchase-orders");
            ReplenishmentWorkspaceHost.Content = view;
        }

        /// <summary>
        /// Resets the promotion form defaults and loads up to 1000 customers for the loyalty
        /// picker, then the active groups and the promotions.
        /// </summary>
        private void LoadPromotionsBase()
        {
            PromotionScopeCombo.SelectedIndex = 0;
            PromotionDiscountTypeCombo.SelectedIndex = 0;
            PromotionStartDate.SelectedDate = DateTime.Today;
            PromotionActiveCheck.IsChecked = true;
            LoyaltyCustomerCombo.ItemsSource = new CustomerRepository().SearchForPicker(
                null, false, false, 1000);
            LoadCustomerGroups();
            LoadPromotions();
        }

        private void LoadPromotions()
        {
            PromotionsGrid.ItemsSource = _optional.GetPromotions();
        }

        private void LoadCustomerGroups()
        {
            // Only active groups are offered, so an inactive group cannot be assigned from this
            // combo.
            var groups = _optional.GetCustomerGroups().Where(x => x.IsActive).ToList();
            CustomerGroupCombo.ItemsSource = groups;
        }

        /// <summary>
        /// Fills the cache on first use only; later calls return the same list even if products
        /// change.
        /// </summary>
        private System.Collections.Generic.List<Product> CachedProducts()
        {
            return _cachedProducts ?? (_cachedProducts = _products.Search(string.Empty, 1000));
        }

        /// <summary>
        /// The null check covers calls during InitializeComponent. Scope "All" disables the target
        /// picker, "Category" lists categories, "Product" lists the cached products, and any other
        /// scope clears the list.
        /// </summary>
        private void PromotionScope_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PromotionScopeTargetCombo == null) return;
            var scope = SelectedTag(PromotionScopeCombo);
            PromotionScopeTargetCombo.IsEnabled = scope != "All";
            if (scope == "Category") PromotionScopeTargetCombo.ItemsSource = _products.GetCategories();
            else if (scope == "Product") PromotionScopeTargetCombo.ItemsSource = CachedProducts();
            else PromotionScopeTargetCombo.ItemsSource = null;
        }

        /// <summary>
        /// Clears the form and drops _currentPromotion, so the next save creates a new promotion
        /// instead of updating the one last selected.
        /// </summary>
        private void NewPromotion_OnClick(object sender, RoutedEventArgs e)
        {
            _currentPromotion = null;
            PromotionNameText.Clear();
            PromotionScopeCombo.SelectedIndex = 0;
            PromotionDiscountTypeCombo.SelectedIndex = 0;
            PromotionValueText.Clear();
            PromotionMinQtyText.Text = "1";
            PromotionStartDate.SelectedDate = DateTime.Today;
            PromotionEndDate.SelectedDate = null;
            PromotionActiveCheck.IsChecked = true;
            PromotionsGrid.SelectedItem = null;
        }

        /// <summary>
        /// Updates the selected promotion or creates a new one. ScopeId is null for "All", and
        /// otherwise is the target's selected value when that value is a long, else null. Num
        /// throws on an invalid number, which aborts before anything is saved. A missing start date
        /// defaults to today. After saving, the form resets and the list reloads.
        /// </summary>
        private void SavePromotion_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("products.edit", "керувати акціями");
                var item = _currentPromotion ?? new Promotion();
                item.Name = PromotionNameText.Text;
                item.ScopeType = SelectedTag(PromotionScopeCombo);
                item.ScopeId = item.ScopeType == "All" ? (long?)null
                    : PromotionScopeTargetCombo.SelectedValue as long?;
                item.DiscountType = SelectedTag(PromotionDiscountTypeCombo);
                item.DiscountValue = Num(PromotionValueText.Text, "Знижка");
                item.MinimumQuantity = Num(PromotionMinQtyText.Text, "Мінімальна кількість");
                item.StartsAt = PromotionStartDate.SelectedDate ?? DateTime.Today;
                item.EndsAt = PromotionEndDate.SelectedDate;
                item.IsActive = PromotionActiveCheck.IsChecked == true;
                _optional.SavePromotion(item, _user.Id);
                NewPromotion_OnClick(null, null);
                LoadPromotions();
            });
        }

        /// <summary>
        /// Fills the form from the selected promotion. A cleared selection, as after
        /// NewPromotion_OnClick, returns early and leaves the form as it is.
        /// </summary>
        private void PromotionsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = PromotionsGrid.SelectedItem as Promotion;
            if (item == null) return;
            _currentPromotion = item;
            UiLocalizationBehavior.SetDataText(PromotionNameText, item.Name);
            SelectTag(PromotionScopeCombo, item.ScopeType);
            PromotionScopeTargetCombo.SelectedValue = item.ScopeId;
            SelectTag(PromotionDiscountTypeCombo, item.DiscountType);
            PromotionValueText.Text = Fmt(item.DiscountValue);
            PromotionMinQtyText.Text = Fmt(item.MinimumQuantity);
            PromotionStartDate.SelectedDate = item.StartsAt;
            PromotionEndDate.SelectedDate = item.EndsAt;
            PromotionActiveCheck.IsChecked = item.IsActive;
        }

        /// <summary>
        /// Saves a group with the typed name, then clears the box and reloads the active groups.
        /// </summary>
        private void CreateCustomerGroup_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("customers.edit", "створювати групи клієнтів");
                _optional.SaveCustomerGroup(new CustomerGroup { Name = CustomerGroupNameText.Text }, _user.Id);
                CustomerGroupNameText.Clear();
                LoadCustomerGroups();
            });
        }

        /// <summary>
        /// Shows the customer's bonus balance and current group. It is also called with null
        /// arguments after an adjustment, to refresh the balance.
        /// </summary>
        private void LoyaltyCustomer_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            Try(() =>
            {
                var customer = LoyaltyCustomerCombo.SelectedItem as Customer;
                if (customer == null) return;
                LoyaltyBalanceText.Text = "Бонуси: " + _optional.GetLoyaltyBalance(customer.Id).ToString("N2");
                CustomerGroupCombo.SelectedValue = _optional.GetCustomerGroupId(customer.Id);
            });
        }

        /// <summary>
        /// Assigns the selected group. The selected value cast to long? gives null when no group is
        /// chosen.
        /// </summary>
        private void AssignCustomerGroup_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("customers.edit", "призначати групи клієнтів");
                var customer = LoyaltyCustomerCombo.SelectedItem as Customer
                    ?? throw new InvalidOperationException("Оберіть клієнта.");
                _optional.AssignCustomerGroup(customer.Id, CustomerGroupCombo.SelectedValue as long?, _user.Id);
            });
        }

        /// <summary>
        /// The adjustment amount is parsed before the repository call, so an invalid number changes
        /// nothing. The balance refreshes before the input is cleared.
        /// </summary>
        private void AdjustLoyalty_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand("customers.edit", "змінювати бонуси");
                var customer = LoyaltyCustomerCombo.SelectedItem as Customer
                    ?? throw new InvalidOperationException("Оберіть клієнта.");
                _optional.AdjustLoyalty(customer.Id, Num(LoyaltyAdjustText.Text, "Бонуси"), "Ручне коригування", _user.Id);
                LoyaltyCustomer_OnChanged(null, null);
                LoyaltyAdjustText.Clear();
            });
        }

        /// <summary>
        /// Passes this view's user, the permission key and a readable action text to
        /// PermissionService.Demand. Callers place it first so a missing permission stops the
        /// action through the surrounding Try.
        /// </summary>
        private void Demand(string permission, string action)
        {
            PermissionService.Demand(_user, permission, action);
        }

        /// <summary>
        /// Returns the Tag of the selected ComboBoxItem. It is null when nothing is selected or the
        /// selected item is not a ComboBoxItem.
        /// </summary>
        private static string SelectedTag(ComboBox combo)
        {
            return (combo.SelectedItem as ComboBoxItem)?.Tag as string;
        }

        /// <summary>
        /// Selects the first item whose Tag matches ignoring case. When nothing matches, the
        /// current selection is left unchanged.
        /// </summary>
        private static void SelectTag(ComboBox combo, string tag)
        {
            foreach (var item in combo.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Parses with DecimalInput and throws an error naming the field on failure, which Try
        /// turns into a message.
        /// </summary>
        private static decimal Num(string text, string field)
        {
            decimal value;
            if (!DecimalInput.TryParse(text, out value))
                throw new InvalidOperationException("Поле «" + field + "» містить некоректне число.");
            return value;
        }

        /// <summary>
        /// Formats with up to three decimals in the current culture. For example, 12.5000 gives
        /// "12.5" (or "12,5" where comma is the decimal separator), 3 gives "3" and 0.12345 gives
        /// "0.123".
        /// </summary>
        private static string Fmt(decimal value)
        {
            return value.ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Modal Yes/No question with No as the default, so pressing Enter does not confirm.
        /// </summary>
        private bool Confirm(string text)
        {
            return MessageBox.Show(Window.GetWindow(this), text, "Підтвердження",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Runs the action and shows any exception's message as a warning instead of letting it
        /// escape the event handler.
        /// </summary>
        private void Try(Action action)
        {
            try { action(); }
            catch (Exception ex) { ShowError(ex); }
        }

        private void ShowError(Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Помилка", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
