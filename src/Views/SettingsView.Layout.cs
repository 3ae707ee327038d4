/*
 * Builds the settings screen in code. A fixed-width category list sits on the left, and one
 * scrolling column on the right stacks every settings panel. InitializeComponent creates the root
 * grid, then calls BuildNavigation and BuildContent. BuildContent calls one Build...Panel method
 * per section, and each of those assigns the internal fields it owns before returning its panel,
 * so those fields stay null until InitializeComponent has run. Small static factories fix sizes
 * and margins so all sections look alike. No data is loaded here: lists, grids, status texts and
 * hosts start empty, and buttons, combo boxes and radio buttons are only hooked to handlers of
 * this class.
 */
using System.Windows;
using System.Windows.Controls;

namespace OutPOSt.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Outer layout and navigation controls. InitializeComponent and BuildNavigation assign
        /// them, and each category button carries its section key in Tag.
        /// </summary>
        internal Grid SettingsLayoutGrid;
        internal ColumnDefinition SettingsNavigationColumn;
        internal ColumnDefinition SettingsNavigationGapColumn;
        internal Border SettingsNavigationCard;
        internal TextBlock SettingsNavigationTitle;
        internal StackPanel SettingsCategoryList;
        internal TextBlock InterfaceGroupLabel;
        internal Button ThemeCategoryButton;
        internal Button LanguageCategoryButton;
        internal TextBlock TradeGroupLabel;
        internal Button PurchasePostingCategoryButton;
        internal Button ReceiptPrintingCategoryButton;
        internal Button MainMenuCategoryButton;
        internal Button StockControlCategoryButton;
        internal Button PayrollCategoryButton;
        internal TextBlock SystemGroupLabel;
        internal Button ModulesCategoryButton;
        internal Button LicenseCategoryButton;
        internal Button UsersCategoryButton;
        internal Button TransferCategoryButton;
        internal Button BackupCategoryButton;
        internal TextBlock FiscalizationGroupLabel;
        internal Button FiscalCategoryButton;
        internal Button MiniT400CategoryButton;
        internal TextBlock IntegrationGroupLabel;
        internal Button NetworkCategoryButton;
        internal Button AccountingCategoryButton;
        internal TextBlock SupportGroupLabel;
        internal Button MaintenanceCategoryButton;
        internal Button AboutCategoryButton;
        /// <summary>
        /// Created as an empty status line and docked to the bottom of the navigation card; no text
        /// is assigned here.
        /// </summary>
        internal TextBlock SettingsVersionText;
        internal ScrollViewer SettingsScrollViewer;
        /// <summary>
        /// Empty hosts placed above every section panel; nothing is assigned to their Content here.
        /// </summary>
        internal ContentControl PayrollSettingsHost;
        internal ContentControl ReceiptPrintSettingsHost;

        /// <summary>
        /// Language section, assigned by BuildLanguagePanel; the list starts with no items.
        /// </summary>
        internal StackPanel LanguagePanel;
        internal ComboBox LanguageComboBox;
        internal TextBlock LanguageStatusText;

        /// <summary>
        /// Purchase posting section. The retail price rounding controls and the remote purchases
        /// host are nested inside PurchasePostingPanel.
        /// </summary>
        internal StackPanel PurchasePostingPanel;
        internal Border PurchasePostingOptionsCard;
        internal CheckBox AskPurchaseSettlementBox;
        internal CheckBox UseCurrentRetailPriceForExistingProductsBox;
        internal Button SavePurchasePostingButton;
        internal TextBlock PurchasePostingStatusText;
        internal StackPanel RetailPricePanel;
        internal ComboBox RetailPriceRoundingComboBox;
        internal TextBlock RetailPriceRoundingDescriptionText;
        internal TextBlock RetailPriceRoundingPreviewText;
        internal Button SaveRetailPriceRoundingButton;
        internal TextBlock RetailPriceRoundingStatusText;
        internal ContentControl RemotePurchasesSettingsHost;

        /// <summary>
        /// Main menu ordering section; the list has a fixed height so long menus scroll inside it.
        /// </summary>
        internal StackPanel MainMenuPanel;
        internal ListBox MainMenuList;
        internal TextBlock MainMenuStatusText;

        /// <summary>
        /// Stock control section; NegativeStockPolicyBox reports selection changes to its own
        /// handler.
        /// </summary>
        internal StackPanel StockControlPanel;
        internal ComboBox NegativeStockPolicyBox;
        internal TextBlock NegativeStockPolicyDescriptionText;
        internal CheckBox ShowStockForecastBox;
        internal Button SaveStockControlButton;
        internal Button ManageStockExceptionsButton;
        internal TextBlock StockControlStatusText;

        /// <summary>
        /// Modules section: only a status line and the warehouse setup button are kept in fields.
        /// </summary>
        internal StackPanel ModulesPanel;
        internal Button WarehouseSetupButton;
        internal TextBlock ModuleStatusText;

        /// <summary>
        /// Account sign-in, license status, trial and key controls. The two radio buttons choose
        /// which credential panel applies.
        /// </summary>
        internal StackPanel LicensePanel;
        internal TextBox AccountEmail;
        internal StackPanel AccountCredentialsPanel;
        internal RadioButton AccountEmailMethod;
        internal RadioButton AccountPasswordMethod;
        internal StackPanel AccountCodePanel;
        internal Button AccountRequestCodeButton;
        internal TextBox AccountEmailCode;
        internal StackPanel AccountPasswordPanel;
        internal PasswordBox AccountPassword;
        internal Button AccountSignInButton;
        internal Button AccountSignOutButton;
        internal Button AccountSeparateDatabaseButton;
        internal TextBlock AccountLoginStatus;
        internal TextBlock LicenseStatusText;
        internal TextBlock LicenseDetailsText;
        internal Border TrialAccessCard;
        internal Button ActivateTrialButton;
        internal Button CancelTrialActivationButton;
        internal TextBlock TrialActivationProgressText;
        internal TextBox LicenseComputerIdText;
        internal TextBox LicenseKeyTextBox;
        internal Button RemoveLicenseButton;

        /// <summary>
        /// Appearance section: interface mode, preset pickers, and 29 colour boxes that each get a
        /// picker button through CreateColorRow.
        /// </summary>
        internal StackPanel ThemePanel;
        internal Border InterfaceModeCard;
        internal ComboBox InterfaceModeComboBox;
        internal TextBlock InterfaceModeRestartText;
        internal Border AppearanceCard;
        internal ComboBox ThemeComboBox;
        internal ComboBox AccentComboBox;
        internal ComboBox FontSizeComboBox;
        internal ComboBox ButtonSizeComboBox;
        internal CheckBox BoldFontCheckBox;
        internal TextBox BgColorBox;
        internal TextBox PanelColorBox;
        internal TextBox SubtlePanelColorBox;
        internal TextBox FieldColorBox;
        internal TextBox ReadOnlyColorBox;
        internal TextBox SecondaryColorBox;
        internal TextBox TextColorBox;
        internal TextBox MutedColorBox;
        internal TextBox BorderColorBox;
        internal TextBox GridLineColorBox;
        internal TextBox GridAltColorBox;
        internal TextBox SidebarColorBox;
        internal TextBox SidebarPanelColorBox;
        internal TextBox SidebarHoverColorBox;
        internal TextBox SidebarTextColorBox;
        internal TextBox MenuTextColorBox;
        internal TextBox SidebarMutedColorBox;
        internal TextBox AccentColorBox;
        internal TextBox AccentTextColorBox;
        internal TextBox SelectionColorBox;
        internal TextBox SelectionTextColorBox;
        internal TextBox ErrorColorBox;
        internal TextBox ErrorTextColorBox;
        internal TextBox SuccessColorBox;
        internal TextBox SuccessTextColorBox;
        internal TextBox WarningColorBox;
        internal TextBox WarningTextColorBox;
        internal TextBox InfoColorBox;
        internal TextBox InfoTextColorBox;
        internal TextBlock AppearanceStatusText;

        /// <summary>
        /// Users section: one card holding one button.
        /// </summary>
        internal StackPanel UsersPanel;
        internal Border UsersCard;
        internal Button UsersButton;

        /// <summary>
        /// Data transfer section: Excel, transfer package and shop import cards, plus a reset
        /// button outside any card.
        /// </summary>
        internal StackPanel TransferPanel;
        internal Border ProductExcelCard;
        internal TextBlock ProductExcelStatusText;
        internal Button ExportProductsExcelButton;
        internal Button ImportProductsExcelButton;
        internal Border TransferPackageCard;
        internal TextBlock TransferPackageStatusText;
        internal Button CreateTransferPackageButton;
        internal Button ImportTransferPackageButton;
        internal Border ClientShopImportCard;
        internal Button ResetDatabaseButton;

        /// <summary>
        /// Backups section: folders, network copy, Google Drive and the backup list.
        /// </summary>
        internal StackPanel BackupPanel;
        internal TextBlock DataFolderText;
        internal TextBlock AutomaticBackupStatusText;
        internal CheckBox NetworkEnabledCheckBox;
        internal TextBox NetworkPathTextBox;
        internal TextBlock NetworkStatusText;
        internal TextBlock GoogleDriveStatusText;
        internal Button ConnectGoogleButton;
        internal DataGrid BackupsGrid;
        /// <summary>
        /// Status line under the backup grid, despite its general name.
        /// </summary>
        internal TextBlock StatusText;

        /// <summary>
        /// Fiscal service section. The PIN, login and password labels are kept next to their inputs
        /// so both can be reached.
        /// </summary>
        internal StackPanel FiscalPanel;
        internal Border FiscalConfigCard;
        internal CheckBox FiscalEnabledCheckBox;
        internal CheckBox AutoFiscalizeSalesCheckBox;
        internal CheckBox RetryPendingSalesCheckBox;
        internal CheckBox LinkCashAndFiscalShiftsCheckBox;
        internal ComboBox FiscalEnvironmentComboBox;
        internal ComboBox FiscalAuthModeComboBox;
        internal PasswordBox FiscalLicenseKeyBox;
        internal PasswordBox FiscalAccessKeyBox;
        internal TextBlock FiscalPinLabel;
        internal PasswordBox FiscalPinCodeBox;
        internal TextBlock FiscalLoginLabel;
        internal TextBox FiscalCashierLoginBox;
        internal TextBlock FiscalPasswordLabel;
        internal PasswordBox FiscalCashierPasswordBox;
        internal Button SaveFiscalSettingsButton;
        internal Button TestFiscalConnectionButton;
        internal TextBlock FiscalConnectionStatusText;
        internal TextBlock FiscalShiftStatusText;
        internal Button RefreshFiscalShiftButton;
        internal Button OpenFiscalShiftButton;
        internal Button CloseFiscalShiftButton;
        internal TextBlock FiscalQueueStatusText;
        internal Button RefreshFiscalQueueButton;
        internal Button RetryFiscalQueueButton;
        internal Button OpenFiscalRecoveryButton;

        /// <summary>
        /// MiniT400 section: eight switches and the serial, cashier and tax settings.
        /// </summary>
        internal StackPanel MiniT400Panel;
        internal Border MiniT400ConfigCard;
        internal CheckBox MiniT400EnabledCheckBox;
        internal CheckBox MiniT400FiscalizeSalesCheckBox;
        internal CheckBox MiniT400ShowSalesFiscalStatusCheckBox;
        internal CheckBox MiniT400AskXReportCheckBox;
        internal CheckBox MiniT400AskZReportCheckBox;
        internal CheckBox MiniT400DisableQuantityCheckBox;
        internal CheckBox MiniT400VerifyProductWritesCheckBox;
        internal CheckBox MiniT400AutoPurchaseProductsCheckBox;
        internal ComboBox MiniT400PortComboBox;
        internal Button RefreshMiniT400PortsButton;
        internal Button FindMiniT400Button;
        internal ComboBox MiniT400BaudComboBox;
        internal ComboBox MiniT400ParityComboBox;
        internal ComboBox MiniT400StopBitsComboBox;
        internal TextBox MiniT400CashierNumberBox;
        internal PasswordBox MiniT400CashierPasswordBox;
        internal ComboBox MiniT400TaxGroupComboBox;
        internal TextBox MiniT400DepartmentBox;
        internal PasswordBox MiniT400ReportPasswordBox;
        internal ComboBox MiniT400DebtPaymentTypeComboBox;
        internal Button SaveMiniT400SettingsButton;
        internal Button TestMiniT400Button;
        internal TextBlock MiniT400ConnectionStatusText;

        /// <summary>
        /// Network and cloud section: read-only identity fields, backfill date range and cloud sync
        /// controls.
        /// </summary>
        internal StackPanel NetworkPanel;
        internal ContentControl DirectorManagementSettingsHost;
        internal TextBlock NetworkFoundationStatusText;
        internal TextBox NetworkCompanyText;
        internal TextBox NetworkCompanyIdText;
        internal TextBox NetworkStoreText;
        internal TextBox NetworkStoreIdText;
        internal TextBox NetworkDeviceText;
        internal TextBox NetworkDeviceIdText;
        internal TextBox NetworkSchemaText;
        internal DatePicker CloudBackfillFromDatePicker;
        internal DatePicker CloudBackfillToDatePicker;
        internal CheckBox CloudBackfillForceCheckBox;
        internal Button PreviewCloudBackfillButton;
        internal Button RunCloudBackfillButton;
        internal Border CloudSyncCard;
        internal CheckBox CloudSyncEnabledCheckBox;
        internal TextBox CloudServiceUrlText;
        internal TextBox CloudEnrollmentCodeText;
        internal Button EnrollCloudDeviceButton;
        internal Button SyncCloudNowButton;
        internal TextBlock CloudSyncStatusText;

        /// <summary>
        /// Accounting section: connector status, LAN/VPN, internet relay pairing, history sending
        /// and payroll switches.
        /// </summary>
        internal StackPanel AccountingPanel;
        internal TextBlock AccountingConnectorStatusText;
        internal TextBox AccountingEnabledText;
        internal TextBox AccountingModeText;
        internal TextBox AccountingEndpointText;
        internal TextBox AccountingStoreNameText;
        internal TextBox AccountingSourceIdText;
        internal TextBox AccountingStoreIdText;
        internal TextBox AccountingProtocolText;
        internal TextBox AccountingOutboxText;
        internal TextBox AccountingLastRequestText;
        internal Button EnableAccountingConnectorButton;
        internal Button TestAccountingConnectorButton;
        internal Button RotateAccountingConnectorTokenButton;
        internal Button RebindAccountingConnectorButton;
        internal Button DisableAccountingConnectorButton;
        internal Button CreateAccountingConnectorDiagnosticsButton;
        internal DataGrid AccountingAuthenticatedClientsGrid;
        internal TextBox AccountingLanVpnEndpointText;
        internal TextBox AccountingLanVpnCertificateThumbprintText;
        internal TextBox AccountingLanVpnRemoteAddressesText;
        internal Button InspectAccountingLanVpnButton;
        internal Button ActivateAccountingLanVpnButton;
        internal Button ExportAccountingLanVpnLinkButton;
        internal TextBlock AccountingLanVpnStatusText;
        internal Border AccountingInternetRelayCard;
        internal TextBlock AccountingInternetRelayStatusText;
        internal TextBox AccountingInternetPairingCodeText;
        internal TextBox AccountingInternetPairingDetailsText;
        internal Border AccountingPairingQrPanel;
        internal Image AccountingPairingQrImage;
        internal Button CreateAccountingPairingCodeButton;
        internal Button ExportAccountingPairingLinkButton;
        internal Button RefreshAccountingInternetGrantsButton;
        internal Button RevokeAccountingInternetGrantButton;
        internal Button DisableAccountingInternetRelayButton;
        /// <summary>
        /// A ListView built directly, not a DataGrid from CreateDataGrid.
        /// </summary>
        internal ListView AccountingInternetGrantsGrid;
        internal DatePicker AccountingHistoryFromDatePicker;
        internal Button ExecuteAccountingHistoryButton;
        internal TextBlock AccountingHistoryStatusText;
        internal TextBlock AccountingPayrollStatusText;

        /// <summary>
        /// Maintenance section: a help card followed by eight status-and-button cards.
        /// </summary>
        internal StackPanel MaintenancePanel;
        internal Border HelpCard;
        internal Border DatabaseHealthCard;
        internal TextBlock DatabaseHealthStatusText;
        internal Button CheckDatabaseHealthButton;
        internal Border BusinessLogicAuditCard;
        internal TextBlock BusinessLogicAuditStatusText;
        internal Button CheckBusinessLogicButton;
        internal Border AutomatedSelfTestCard;
        internal TextBlock AutomatedSelfTestStatusText;
        internal Button RunAutomatedSelfTestButton;
        internal Border CostIntegrityRepairCard;
        internal TextBlock CostIntegrityRepairStatusText;
        internal Button RepairAnomalousCostsButton;
        internal Border DataRepairCard;
        internal TextBlock RepairStockStatusText;
        internal Button RepairExtremeStockButton;
        internal Border ReleaseCandidateCard;
        internal TextBlock ReleaseCandidateStatusText;
        internal Button RunReleaseCandidateGateButton;
        internal Border SystemDiagnosticsCard;
        internal TextBlock SystemDiagnosticsStatusText;
        internal Button RunSystemDiagnosticsButton;
        internal Border SupportDiagnosticsCard;
        internal TextBlock SupportDiagnosticsStatusText;
        internal Button CreateSupportDiagnosticsButton;

        /// <summary>
        /// About section; holds only its header.
        /// </summary>
        internal StackPanel AboutPanel;

        /// <summary>
        /// Creates every control, so it must run before any handler touches the fields; a second
        /// call would attach PreviewKeyDown again and replace all controls. The grid has three
        /// columns: 260 px for navigation, a 16 px gap, and a star column that takes the rest. With
        /// the 16 px grid margin, a 1200 px wide control leaves 1200 − 32 − 260 − 16 = 892 px for
        /// settings. The content ScrollViewer disables horizontal scrolling, so content width is
        /// held to the viewport and WrapPanel rows wrap instead of growing sideways.
        /// </summary>
        private void InitializeComponent()
        {
            PreviewKeyDown += UserControl_OnPreviewKeyDown;

            SettingsNavigationColumn = new ColumnDefinition { Width = new GridLength(260) };
            SettingsNavigationGapColumn = new ColumnDefinition { Width = new GridLength(16) };
            SettingsLayoutGrid = new Grid { Margin = new Thickness(16) };
            SettingsLayoutGrid.ColumnDefinitions.Add(SettingsNavigationColumn);
            SettingsLayoutGrid.ColumnDefinitions.Add(SettingsNavigationGapColumn);
            SettingsLayoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            SettingsNavigationCard = BuildNavigation();
            Grid.SetColumn(SettingsNavigationCard, 0);
            SettingsLayoutGrid.Children.Add(SettingsNavigationCard);

            SettingsScrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = BuildContent()
            };
            Grid.SetColumn(SettingsScrollViewer, 2);
            SettingsLayoutGrid.Children.Add(SettingsScrollViewer);

            Content = SettingsLayoutGrid;
        }

        /// <summary>
        /// Builds the left column, a title, grouped category buttons and an empty version line,
        /// inside a bordered card.
        /// </summary>
        private Border BuildNavigation()
        {
            // Uses the same header style as the section headers in the content column.
            SettingsNavigationTitle = CreateHeader("Settings");

            // Group labels are plain text between the buttons. A caption can differ from its key:
            // 'Appearance' carries 'Theme' and 'Data transfer' carries 'Transfer'.
            InterfaceGroupLabel = CreateGroupLabel("Interface");
            ThemeCategoryButton = CreateCategoryButton("Appearance", "Theme");
            LanguageCategoryButton = CreateCategoryButton("Language", "Language");

            TradeGroupLabel = CreateGroupLabel("Trade");
            PurchasePostingCategoryButton = CreateCategoryButton("Purchase posting", "PurchasePosting");
            ReceiptPrintingCategoryButton = CreateCategoryButton("Receipt printing", "ReceiptPrinting");
            MainMenuCategoryButton = CreateCategoryButton("Main menu", "MainMenu");
            StockControlCategoryButton = CreateCategoryButton("Stock control", "StockControl");
            PayrollCategoryButton = CreateCategoryButton("Payroll", "Payroll");

            SystemGroupLabel = CreateGroupLabel("System");
            ModulesCategoryButton = CreateCategoryButton("Modules", "Modules");
            LicenseCategoryButton = CreateCategoryButton("License", "License");
            UsersCategoryButton = CreateCategoryButton("Users", "Users");
            TransferCategoryButton = CreateCategoryButton("Data transfer", "Transfer");
            BackupCategoryButton = CreateCategoryButton("Backups", "Backups");

            FiscalizationGroupLabel = CreateGroupLabel("Fiscalization");
            FiscalCategoryButton = CreateCategoryButton("Fiscal service", "Fiscal");
            MiniT400CategoryButton = CreateCategoryButton("MiniT400", "MiniT400");

            IntegrationGroupLabel = CreateGroupLabel("Integration");
            NetworkCategoryButton = CreateCategoryButton("Network and cloud", "Network");
            AccountingCategoryButton = CreateCategoryButton("Accounting", "Accounting");

            SupportGroupLabel = CreateGroupLabel("Support");
            MaintenanceCategoryButton = CreateCategoryButton("Maintenance", "Maintenance");
            AboutCategoryButton = CreateCategoryButton("About", "About");

            // Argument order is on-screen order: six group labels and eighteen buttons. Each
            // element can be added only once, because a WPF element may have only one parent.
            SettingsCategoryList = CreatePanel(
                InterfaceGroupLabel,
                ThemeCategoryButton,
                LanguageCategoryButton,
                TradeGroupLabel,
                PurchasePostingCategoryButton,
                ReceiptPrintingCategoryButton,
                MainMenuCategoryButton,
                StockControlCategoryButton,
                PayrollCategoryButton,
                SystemGroupLabel,
                ModulesCategoryButton,
                LicenseCategoryButton,
                UsersCategoryButton,
                TransferCategoryButton,
                BackupCategoryButton,
                FiscalizationGroupLabel,
                FiscalCategoryButton,
                MiniT400CategoryButton,
                IntegrationGroupLabel,
                NetworkCategoryButton,
                AccountingCategoryButton,
                SupportGroupLabel,
                MaintenanceCategoryButton,
                AboutCategoryButton);

            // Left empty here; docking it to the bottom keeps it below the list whatever the
            // list's length.
            SettingsVersionText = CreateStatusText();

            // Title docks top and version text docks bottom, both before the list is added.
            var navigation = new DockPanel();
            DockPanel.SetDock(SettingsNavigationTitle, Dock.Top);
            navigation.Children.Add(SettingsNavigationTitle);
            DockPanel.SetDock(SettingsVersionText, Dock.Bottom);
            navigation.Children.Add(SettingsVersionText);
            // A DockPanel's last child fills the remaining space, so this scroll viewer must be
            // added last. Added earlier, it would dock left by default and the version text would
            // take the free space. Only the category list scrolls; the title and version text stay
            // fixed.
            navigation.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = SettingsCategoryList
            });

            // Same padding, border thickness and corner radius as CreateCard, but without its 12
            // px bottom margin. No brush is set here.
            return new Border
            {
                Padding = new Thickness(12),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = navigation
            };
        }

        /// <summary>
        /// Stacks the two hosts and all section panels in one StackPanel, in argument order. No
        /// Visibility is set here, so every panel is in the tree at once.
        /// </summary>
        private StackPanel BuildContent()
        {
            // Created empty; what they show depends on their Content being set later.
            PayrollSettingsHost = new ContentControl();
            ReceiptPrintSettingsHost = new ContentControl();

            // The builders run in argument order. No builder reads a field assigned by another, so
            // reordering these calls changes only the on-screen order.
            return CreatePanel(
                PayrollSettingsHost,
                ReceiptPrintSettingsHost,
                BuildLanguagePanel(),
                BuildPurchasePostingPanel(),
                BuildMainMenuPanel(),
                BuildStockControlPanel(),
                BuildModulesPanel(),
                BuildLicensePanel(),
                BuildThemePanel(),
                BuildUsersPanel(),
                BuildTransferPanel(),
                BuildBackupPanel(),
                BuildFiscalPanel(),
                BuildMiniT400Panel(),
                BuildNetworkPanel(),
                BuildAccountingPanel(),
                BuildMaintenancePanel(),
                BuildAboutPanel());
        }

        /// <summary>
        /// Builds one card with the language list, a Save button and a status line.
        /// </summary>
        private StackPanel BuildLanguagePanel()
        {
            LanguageComboBox = CreateComboBox();
            LanguageStatusText = CreateStatusText();

            // The Save button is kept in no field; it can be reached only through the visual tree
            // or as the sender of its Click event.
            LanguagePanel = CreatePanel(
                CreateHeader("Language"),
                CreateCard(
                    CreateField("Interface language", LanguageComboBox),
                    CreateRow(CreateButton("Save", SaveLanguageButton_OnClick)),
                    LanguageStatusText));
            return LanguagePanel;
        }

        /// <summary>
        /// Builds three parts nested into one panel: the posting options card, the retail price
        /// rounding panel and an empty host.
        /// </summary>
        private StackPanel BuildPurchasePostingPanel()
        {
            AskPurchaseSettlementBox = CreateCheckBox("Ask about supplier settlement when posting a purchase");
            UseCurrentRetailPriceForExistingProductsBox = CreateCheckBox("Keep the current retail price for existing products");
            SavePurchasePostingButton = CreateButton("Save", SavePurchasePostingButton_OnClick);
            PurchasePostingStatusText = CreateStatusText();

            // The 'Purchase currencies' button is created inline and kept in no field, unlike the
            // Save button above it.
            PurchasePostingOptionsCard = CreateCard(
                AskPurchaseSettlementBox,
                UseCurrentRetailPriceForExistingProductsBox,
                CreateRow(SavePurchasePostingButton),
                PurchasePostingStatusText,
                CreateRow(CreateButton("Purchase currencies", PurchaseCurrencySettings_OnClick)));

            // The handler is hooked while the list has no items, so it cannot fire during
            // construction. It first fires when code or the user sets a selection.
            RetailPriceRoundingComboBox = CreateComboBox();
            RetailPriceRoundingComboBox.SelectionChanged += RetailPriceRoundingComboBox_OnSelectionChanged;
            // Description and preview start as empty wrapping text; nothing here fills them.
            RetailPriceRoundingDescriptionText = CreateText(string.Empty);
            RetailPriceRoundingPreviewText = CreateText(string.Empty);
            SaveRetailPriceRoundingButton = CreateButton("Save", SaveRetailPriceRoundingButton_OnClick);
            RetailPriceRoundingStatusText = CreateStatusText();

            // Has its own header but is placed inside PurchasePostingPanel, so it is shown and
            // hidden together with that panel.
            RetailPricePanel = CreatePanel(
                CreateHeader("Retail price rounding"),
                CreateCard(
                    CreateField("Rounding", RetailPriceRoundingComboBox),
                    RetailPriceRoundingDescriptionText,
                    RetailPriceRoundingPreviewText,
                    CreateRow(SaveRetailPriceRoundingButton),
                    RetailPriceRoundingStatusText));

            // Empty host at the bottom of the purchase section; nothing is assigned to its Content
            // here.
            RemotePurchasesSettingsHost = new ContentControl();

            // Order on screen: header, options card, rounding panel, host.
            PurchasePostingPanel = CreatePanel(
                CreateHeader("Purchase posting"),
                PurchasePostingOptionsCard,
                RetailPricePanel,
                RemotePurchasesSettingsHost);
            return PurchasePostingPanel;
        }

        /// <summary>
        /// Builds the list of menu entries with reorder, save and show-all buttons.
        /// </summary>
        private StackPanel BuildMainMenuPanel()
        {
            // A fixed 360 px height is needed because a vertical StackPanel gives children
            // unlimited height. Without it the list would grow to full length and lengthen the
            // outer scroll viewer instead of scrolling itself.
            MainMenuList = new ListBox { Height = 360, Margin = new Thickness(0, 0, 0, 8) };
            MainMenuStatusText = CreateStatusText();

            // Reorder buttons sit above the list, and Save and Show all sit below it. None of
            // these buttons is kept in a field.
            MainMenuPanel = CreatePanel(
                CreateHeader("Main menu"),
                CreateCard(
                    CreateRow(
                        CreateButton("Move up", MoveMainMenuUp_OnClick),
                        CreateButton("Move down", MoveMainMenuDown_OnClick),
                        CreateButton("Reset order", ResetMainMenu_OnClick)),
                    MainMenuList,
                    CreateRow(
                        CreateButton("Save", SaveMainMenuButton_OnClick),
                        CreateButton("Show all", ShowAllMainMenuButton_OnClick)),
                    MainMenuStatusText));
            return MainMenuPanel;
        }

        /// <summary>
        /// Builds the negative stock policy picker, its description, the forecast switch and three
        /// action buttons.
        /// </summary>
        private StackPanel BuildStockControlPanel()
        {
            NegativeStockPolicyBox = CreateComboBox();
            // Hooked while the list is empty, like the rounding list; the description below starts
            // blank.
            NegativeStockPolicyBox.SelectionChanged += NegativeStockPolicyBox_OnSelectionChanged;
            NegativeStockPolicyDescriptionText = CreateText(string.Empty);
            ShowStockForecastBox = CreateCheckBox("Show stock forecast");
            SaveStockControlButton = CreateButton("Save", SaveStockControlButton_OnClick);
            // Kept in a field, unlike the incidents button created inline in the same row.
            ManageStockExceptionsButton = CreateButton("Exceptions", ManageStockExceptionsButton_OnClick);
            StockControlStatusText = CreateStatusText();

            // Save, Exceptions and Negative stock incidents share one row and wrap if the column
            // is narrow.
            StockControlPanel = CreatePanel(
                CreateHeader("Stock control"),
                CreateCard(
                    CreateField("Selling below zero stock", NegativeStockPolicyBox),
                    NegativeStockPolicyDescriptionText,
                    ShowStockForecastBox,
                    CreateRow(
                        SaveStockControlButton,
                        ManageStockExceptionsButton,
                        CreateButton("Negative stock incidents", OpenNegativeStockIncidentsButton_OnClick)),
                    StockControlStatusText));
            return StockControlPanel;
        }

        /// <summary>
        /// Builds only a row of three buttons and a status line; Save and Disable all are created
        /// inline.
        /// </summary>
        private StackPanel BuildModulesPanel()
        {
            WarehouseSetupButton = CreateButton("Warehouse setup", WarehouseSetupButton_OnClick);
            ModuleStatusText = CreateStatusText();

            ModulesPanel = CreatePanel(
                CreateHeader("Modules"),
                CreateCard(
                    CreateRow(
                        CreateButton("Save", SaveModulesButton_OnClick),
                        CreateButton("Disable all", DisableAllModulesButton_OnClick),
                        WarehouseSetupButton),
                    ModuleStatusText));
            return ModulesPanel;
        }

        /// <summary>
        /// Builds four cards: account sign-in, license status, trial access, and computer ID with
        /// license key.
        /// </summary>
        private StackPanel BuildLicensePanel()
        {
            // One e-mail box serves both sign-in methods.
            AccountEmail = CreateTextBox();

            // Both radio buttons share the GroupName 'AccountMethod', so checking one unchecks the
            // other. Neither starts checked.
            AccountEmailMethod = new RadioButton { Content = "Code by e-mail", GroupName = "AccountMethod", Margin = new Thickness(0, 0, 12, 6) };
            // Both report to AccountMethod_OnChecked and only Checked is hooked. The handler runs
            // when a method becomes selected, not when the other is cleared, and has to tell them
            // apart by sender or IsChecked.
            AccountEmailMethod.Checked += AccountMethod_OnChecked;
            AccountPasswordMethod = new RadioButton { Content = "Password", GroupName = "AccountMethod", Margin = new Thickness(0, 0, 12, 6) };
            AccountPasswordMethod.Checked += AccountMethod_OnChecked;

            // The code request button and the code box form their own panel, separate from the
            // password panel. Each method's inputs can then be handled as a unit; both are visible
            // as built.
            AccountRequestCodeButton = CreateButton("Request code", AccountRequestCode_OnClick);
            AccountEmailCode = CreateTextBox();
            AccountCodePanel = CreatePanel(
                CreateRow(AccountRequestCodeButton),
                CreateField("Code", AccountEmailCode));

            // A PasswordBox masks the typed password.
            AccountPassword = CreatePasswordBox();
            AccountPasswordPanel = CreatePanel(CreateField("Password", AccountPassword));

            // Radio row first, then the code inputs, then the password input.
            AccountCredentialsPanel = CreatePanel(
                CreateRow(AccountEmailMethod, AccountPasswordMethod),
                AccountCodePanel,
                AccountPasswordPanel);

            // All three buttons are kept in fields, unlike the inline buttons of other sections,
            // so their state can be changed from elsewhere in the class.
            AccountSignInButton = CreateButton("Sign in", AccountSignIn_OnClick);
            AccountSignOutButton = CreateButton("Sign out", AccountSignOut_OnClick);
            AccountSeparateDatabaseButton = CreateButton("Separate database", AccountSeparateDatabase_OnClick);
            AccountLoginStatus = CreateStatusText();

            // Both start empty and form a card of their own between sign-in and trial.
            LicenseStatusText = CreateText(string.Empty);
            LicenseDetailsText = CreateText(string.Empty);

            // The trial card is kept as a whole in TrialAccessCard; its caption text is created
            // inline.
            ActivateTrialButton = CreateButton("Activate trial", ActivateTrialButton_OnClick);
            CancelTrialActivationButton = CreateButton("Cancel", CancelTrialActivationButton_OnClick);
            TrialActivationProgressText = CreateStatusText();
            TrialAccessCard = CreateCard(
                CreateText("Trial access"),
                CreateRow(ActivateTrialButton, CancelTrialActivationButton),
                TrialActivationProgressText);

            // Read-only, so the ID can be selected and copied but not edited; the Copy button
            // beside it is inline.
            LicenseComputerIdText = CreateReadOnlyTextBox();
            // Editable box for entering a key by hand, next to the file import button.
            LicenseKeyTextBox = CreateTextBox();
            RemoveLicenseButton = CreateButton("Remove license", RemoveLicenseButton_OnClick);

            // Of the key buttons, only Remove license is held in a field; Activate and Import from
            // file are inline.
            LicensePanel = CreatePanel(
                CreateHeader("License"),
                CreateCard(
                    CreateField("E-mail", AccountEmail),
                    AccountCredentialsPanel,
                    CreateRow(AccountSignInButton, AccountSignOutButton, AccountSeparateDatabaseButton),
                    AccountLoginStatus),
                CreateCard(
                    LicenseStatusText,
                    LicenseDetailsText),
                TrialAccessCard,
                CreateCard(
                    CreateField("Computer ID", LicenseComputerIdText),
                    CreateRow(CreateButton("Copy", CopyComputerIdButton_OnClick)),
                    CreateField("License key", LicenseKeyTextBox),
                    CreateRow(
                        CreateButton("Activate", ActivateLicenseButton_OnClick),
                        CreateButton("Import from file", ImportLicenseButton_OnClick),
                        RemoveLicenseButton)));
            return LicensePanel;
        }

        /// <summary>
        /// Builds the interface mode card and the appearance card with pickers and colour rows.
        /// </summary>
        private StackPanel BuildThemePanel()
        {
            InterfaceModeComboBox = CreateComboBox();
            // Has its own handler. The restart text under it starts empty.
            InterfaceModeComboBox.SelectionChanged += InterfaceModeComboBox_OnSelectionChanged;
            InterfaceModeRestartText = CreateText(string.Empty);
            InterfaceModeCard = CreateCard(
                CreateField("Interface mode", InterfaceModeComboBox),
                InterfaceModeRestartText);

            ThemeComboBox = CreateComboBox();
            // Theme and accent share ThemePreset_OnSelectionChanged, so a change in either runs
            // it. Font size and button size get no handler here.
            ThemeComboBox.SelectionChanged += ThemePreset_OnSelectionChanged;
            AccentComboBox = CreateComboBox();
            AccentComboBox.SelectionChanged += ThemePreset_OnSelectionChanged;
            FontSizeComboBox = CreateComboBox();
            ButtonSizeComboBox = CreateComboBox();
            BoldFontCheckBox = CreateCheckBox("Bold font");

            // 29 editable colour boxes, one per palette entry. CreateColorRow later narrows each
            // box from 320 to 140 px and adds a picker button.
            BgColorBox = CreateTextBox();
            PanelColorBox = CreateTextBox();
            SubtlePanelColorBox = CreateTextBox();
            FieldColorBox = CreateTextBox();
            ReadOnlyColorBox = CreateTextBox();
            SecondaryColorBox = CreateTextBox();
            TextColorBox = CreateTextBox();
            MutedColorBox = CreateTextBox();
            BorderColorBox = CreateTextBox();
            GridLineColorBox = CreateTextBox();
            GridAltColorBox = CreateTextBox();
            SidebarColorBox = CreateTextBox();
            SidebarPanelColorBox = CreateTextBox();
            SidebarHoverColorBox = CreateTextBox();
            SidebarTextColorBox = CreateTextBox();
            MenuTextColorBox = CreateTextBox();
            SidebarMutedColorBox = CreateTextBox();
            AccentColorBox = CreateTextBox();
            AccentTextColorBox = CreateTextBox();
            SelectionColorBox = CreateTextBox();
            SelectionTextColorBox = CreateTextBox();
            ErrorColorBox = CreateTextBox();
            ErrorTextColorBox = CreateTextBox();
            SuccessColorBox = CreateTextBox();
            SuccessTextColorBox = CreateTextBox();
            WarningColorBox = CreateTextBox();
            WarningTextColorBox = CreateTextBox();
            InfoColorBox = CreateTextBox();
            InfoTextColorBox = CreateTextBox();

            // Status line placed between the colour rows and the Reset and Apply buttons.
            AppearanceStatusText = CreateStatusText();

            // Rows follow argument order: four pickers, bold font, preset loader, the 29 colour
            // rows, status, then Reset and Apply. Each CreateColorRow call both changes and places
            // the box it gets, so passing one box to two rows would throw, since an element can
            // have only one parent.
            AppearanceCard = CreateCard(
                CreateField("Theme", ThemeComboBox),
                CreateField("Accent", AccentComboBox),
                CreateField("Font size", FontSizeComboBox),
                CreateField("Button size", ButtonSizeComboBox),
                BoldFontCheckBox,
                CreateRow(CreateButton("Load preset palette", LoadPresetPaletteButton_OnClick)),
                CreateColorRow("Background", BgColorBox),
                CreateColorRow("Panel", PanelColorBox),
                CreateColorRow("Subtle panel", SubtlePanelColorBox),
                CreateColorRow("Field", FieldColorBox),
                CreateColorRow("Read-only field", ReadOnlyColorBox),
                CreateColorRow("Secondary", SecondaryColorBox),
                CreateColorRow("Text", TextColorBox),
                CreateColorRow("Muted text", MutedColorBox),
                CreateColorRow("Border", BorderColorBox),
                CreateColorRow("Grid lines", GridLineColorBox),
                CreateColorRow("Alternate grid row", GridAltColorBox),
                CreateColorRow("Sidebar", SidebarColorBox),
                CreateColorRow("Sidebar panel", SidebarPanelColorBox),
                CreateColorRow("Sidebar hover", SidebarHoverColorBox),
                CreateColorRow("Sidebar text", SidebarTextColorBox),
                CreateColorRow("Menu text", MenuTextColorBox),
                CreateColorRow("Sidebar muted text", SidebarMutedColorBox),
                CreateColorRow("Accent", AccentColorBox),
                CreateColorRow("Accent text", AccentTextColorBox),
                CreateColorRow("Selection", SelectionColorBox),
                CreateColorRow("Selection text", SelectionTextColorBox),
                CreateColorRow("Error", ErrorColorBox),
                CreateColorRow("Error text", ErrorTextColorBox),
                CreateColorRow("Success", SuccessColorBox),
                CreateColorRow("Success text", SuccessTextColorBox),
                CreateColorRow("Warning", WarningColorBox),
                CreateColorRow("Warning text", WarningTextColorBox),
                CreateColorRow("Info", InfoColorBox),
                CreateColorRow("Info text", InfoTextColorBox),
                AppearanceStatusText,
                CreateRow(
                    CreateButton("Reset", ResetAppearanceButton_OnClick),
                    CreateButton("Apply", ApplyAppearanceButton_OnClick)));

            // The interface mode card comes before the appearance card under one header.
            ThemePanel = CreatePanel(
                CreateHeader("Appearance"),
                InterfaceModeCard,
                AppearanceCard);
            return ThemePanel;
        }

        /// <summary>
        /// Builds a header and one card holding the user management button.
        /// </summary>
        private StackPanel BuildUsersPanel()
        {
            UsersButton = CreateButton("Manage users", UsersButton_OnClick);
            // The card is kept in UsersCard, separately from the button inside it.
            UsersCard = CreateCard(CreateRow(UsersButton));

            UsersPanel = CreatePanel(
                CreateHeader("Users"),
                UsersCard);
            return UsersPanel;
        }

        /// <summary>
        /// Builds the Excel, transfer package and shop import cards, then a bottom row with reset
        /// and exports folder buttons.
        /// </summary>
        private StackPanel BuildTransferPanel()
        {
            // Each of the first two cards puts its status line above its buttons.
            ProductExcelStatusText = CreateStatusText();
            ExportProductsExcelButton = CreateButton("Export products to Excel", ExportProductsExcelButton_OnClick);
            ImportProductsExcelButton = CreateButton("Import products from Excel", ImportProductsExcelButton_OnClick);
            ProductExcelCard = CreateCard(
                ProductExcelStatusText,
                CreateRow(ExportProductsExcelButton, ImportProductsExcelButton));

            TransferPackageStatusText = CreateStatusText();
            CreateTransferPackageButton = CreateButton("Create transfer package", CreateTransferPackageButton_OnClick);
            ImportTransferPackageButton = CreateButton("Import transfer package", ImportTransferPackageButton_OnClick);
            TransferPackageCard = CreateCard(
                TransferPackageStatusText,
                CreateRow(CreateTransferPackageButton, ImportTransferPackageButton));

            // Only the card is kept in a field; its caption and Import button are inline.
            ClientShopImportCard = CreateCard(
                CreateText("Import from another shop program"),
                CreateRow(CreateButton("Import", ClientShopImportButton_OnClick)));

            // Kept in a field. It sits outside any card, in a plain row at the bottom of the
            // section.
            ResetDatabaseButton = CreateButton("Reset database", ResetDatabaseButton_OnClick);

            TransferPanel = CreatePanel(
                CreateHeader("Data transfer"),
                ProductExcelCard,
                TransferPackageCard,
                ClientShopImportCard,
                CreateRow(
                    ResetDatabaseButton,
                    CreateButton("Open exports folder", OpenExportsFolderButton_OnClick)));
            return TransferPanel;
        }

        /// <summary>
        /// Builds five cards: data folder, backup folder, network copy, Google Drive and manual
        /// backups.
        /// </summary>
        private StackPanel BuildBackupPanel()
        {
            // Folder path and automatic backup texts start empty.
            DataFolderText = CreateText(string.Empty);
            AutomaticBackupStatusText = CreateText(string.Empty);
            NetworkEnabledCheckBox = CreateCheckBox("Copy backups to a network folder");
            NetworkPathTextBox = CreateTextBox();
            NetworkStatusText = CreateStatusText();
            GoogleDriveStatusText = CreateStatusText();
            ConnectGoogleButton = CreateButton("Connect", ConnectGoogleButton_OnClick);
            BackupsGrid = CreateDataGrid();
            StatusText = CreateStatusText();

            // Of the six Google Drive buttons, only ConnectGoogleButton is kept in a field. Of the
            // backup actions, none is.
            BackupPanel = CreatePanel(
                CreateHeader("Backups"),
                CreateCard(
                    DataFolderText,
                    CreateRow(CreateButton("Open data folder", OpenDataFolderButton_OnClick))),
                CreateCard(
                    AutomaticBackupStatusText,
                    CreateRow(CreateButton("Open backups folder", OpenFolderButton_OnClick))),
                CreateCard(
                    NetworkEnabledCheckBox,
                    CreateField("Network folder", NetworkPathTextBox),
                    CreateRow(
                        CreateButton("Test", TestNetworkButton_OnClick),
                        CreateButton("Save", SaveNetworkButton_OnClick)),
                    NetworkStatusText),
                CreateCard(
                    GoogleDriveStatusText,
                    CreateRow(
                        CreateButton("Import credentials", ImportGoogleCredentialsButton_OnClick),
                        ConnectGoogleButton,
                        CreateButton("Upload", SyncGoogleButton_OnClick),
                        CreateButton("Download", DownloadGoogleButton_OnClick),
                        CreateButton("Open Google Drive", OpenGoogleDriveButton_OnClick),
                        CreateButton("Disconnect", DisconnectGoogleButton_OnClick))),
                CreateCard(
                    CreateRow(
                        CreateButton("Create backup", CreateBackupButton_OnClick),
                        CreateButton("Save as", SaveAsButton_OnClick),
                        CreateButton("Verify", VerifyButton_OnClick),
                        CreateButton("Restore selected", RestoreSelectedButton_OnClick),
                        CreateButton("Restore from file", RestoreFromFileButton_OnClick)),
                    BackupsGrid,
                    StatusText));
            return BackupPanel;
        }

        /// <summary>
        /// Builds the configuration card, the shift card and the queue card.
        /// </summary>
        private StackPanel BuildFiscalPanel()
        {
            FiscalEnabledCheckBox = CreateCheckBox("Fiscalization enabled");
            AutoFiscalizeSalesCheckBox = CreateCheckBox("Fiscalize sales automatically");
            RetryPendingSalesCheckBox = CreateCheckBox("Retry pending sales");
            LinkCashAndFiscalShiftsCheckBox = CreateCheckBox("Link cash and fiscal shifts");
            FiscalEnvironmentComboBox = CreateComboBox();
            FiscalAuthModeComboBox = CreateComboBox();
            // Only the authorization list has a handler; the environment list has none here.
            FiscalAuthModeComboBox.SelectionChanged += FiscalAuthModeComboBox_OnSelectionChanged;
            FiscalLicenseKeyBox = CreatePasswordBox();
            FiscalAccessKeyBox = CreatePasswordBox();
            // These three labels are kept in fields. Each is paired with its box through
            // CreatePanel instead of CreateField, whose label would be unnamed, so label and box
            // can be reached together.
            FiscalPinLabel = CreateText("PIN code");
            FiscalPinCodeBox = CreatePasswordBox();
            FiscalLoginLabel = CreateText("Cashier login");
            FiscalCashierLoginBox = CreateTextBox();
            FiscalPasswordLabel = CreateText("Cashier password");
            FiscalCashierPasswordBox = CreatePasswordBox();
            // Save and Test sit in one row under the configuration inputs.
            SaveFiscalSettingsButton = CreateButton("Save", SaveFiscalSettingsButton_OnClick);
            TestFiscalConnectionButton = CreateButton("Test connection", TestFiscalConnectionButton_OnClick);
            FiscalConnectionStatusText = CreateStatusText();

            // Order: four switches, environment, authorization, the two keys, the three label/box
            // pairs, buttons, then status.
            FiscalConfigCard = CreateCard(
                FiscalEnabledCheckBox,
                AutoFiscalizeSalesCheckBox,
                RetryPendingSalesCheckBox,
                LinkCashAndFiscalShiftsCheckBox,
                CreateField("Environment", FiscalEnvironmentComboBox),
                CreateField("Authorization", FiscalAuthModeComboBox),
                CreateField("License key", FiscalLicenseKeyBox),
                CreateField("Access key", FiscalAccessKeyBox),
                CreatePanel(FiscalPinLabel, FiscalPinCodeBox),
                CreatePanel(FiscalLoginLabel, FiscalCashierLoginBox),
                CreatePanel(FiscalPasswordLabel, FiscalCashierPasswordBox),
                CreateRow(SaveFiscalSettingsButton, TestFiscalConnectionButton),
                FiscalConnectionStatusText);

            // Shift status sits above Refresh, Open shift and Close shift.
            FiscalShiftStatusText = CreateStatusText();
            RefreshFiscalShiftButton = CreateButton("Refresh", RefreshFiscalShiftButton_OnClick);
            OpenFiscalShiftButton = CreateButton("Open shift", OpenFiscalShiftButton_OnClick);
            CloseFiscalShiftButton = CreateButton("Close shift", CloseFiscalShiftButton_OnClick);

            // Queue status sits above Refresh, Retry and Recovery.
            FiscalQueueStatusText = CreateStatusText();
            RefreshFiscalQueueButton = CreateButton("Refresh", RefreshFiscalQueueButton_OnClick);
            RetryFiscalQueueButton = CreateButton("Retry", RetryFiscalQueueButton_OnClick);
            OpenFiscalRecoveryButton = CreateButton("Recovery", OpenFiscalRecoveryButton_OnClick);

            // Configuration, shift and queue cards in that order under one header.
            FiscalPanel = CreatePanel(
                CreateHeader("Fiscal service"),
                FiscalConfigCard,
                CreateCard(
                    FiscalShiftStatusText,
                    CreateRow(RefreshFiscalShiftButton, OpenFiscalShiftButton, CloseFiscalShiftButton)),
                CreateCard(
                    FiscalQueueStatusText,
                    CreateRow(RefreshFiscalQueueButton, RetryFiscalQueueButton, OpenFiscalRecoveryButton)));
            return FiscalPanel;
        }

        /// <summary>
        /// Builds one configuration card with switches, serial port settings, cashier and tax
        /// settings, and Save and Test.
        /// </summary>
        private StackPanel BuildMiniT400Panel()
        {
            // Eight switches, all created unchecked.
            MiniT400EnabledCheckBox = CreateCheckBox("MiniT400 enabled");
            MiniT400FiscalizeSalesCheckBox = CreateCheckBox("Fiscalize sales");
            MiniT400ShowSalesFiscalStatusCheckBox = CreateCheckBox("Show fiscal status of sales");
            MiniT400AskXReportCheckBox = CreateCheckBox("Ask for X report");
            MiniT400AskZReportCheckBox = CreateCheckBox("Ask for Z report");
            MiniT400DisableQuantityCheckBox = CreateCheckBox("Do not send quantity");
            MiniT400VerifyProductWritesCheckBox = CreateCheckBox("Verify product writes");
            MiniT400AutoPurchaseProductsCheckBox = CreateCheckBox("Write purchased products automatically");
            // The port list starts empty. Refresh ports and Find device are placed directly under
            // it.
            MiniT400PortComboBox = CreateComboBox();
            RefreshMiniT400PortsButton = CreateButton("Refresh ports", RefreshMiniT400PortsButton_OnClick);
            FindMiniT400Button = CreateButton("Find device", FindMiniT400Button_OnClick);
            // Baud, parity and stop bit lists also start empty.
            MiniT400BaudComboBox = CreateComboBox();
            MiniT400ParityComboBox = CreateComboBox();
            MiniT400StopBitsComboBox = CreateComboBox();
            // Cashier number and department are plain text boxes; the cashier and report passwords
            // are masked.
            MiniT400CashierNumberBox = CreateTextBox();
            MiniT400CashierPasswordBox = CreatePasswordBox();
            MiniT400TaxGroupComboBox = CreateComboBox();
            MiniT400DepartmentBox = CreateTextBox();
            MiniT400ReportPasswordBox = CreatePasswordBox();
            MiniT400DebtPaymentTypeComboBox = CreateComboBox();
            SaveMiniT400SettingsButton = CreateButton("Save", SaveMiniT400SettingsButton_OnClick);
            TestMiniT400Button = CreateButton("Test", TestMiniT400Button_OnClick);
            MiniT400ConnectionStatusText = CreateStatusText();

            // Argument order is on-screen order, ending with the buttons and the connection status
            // line.
            MiniT400ConfigCard = CreateCard(
                MiniT400EnabledCheckBox,
                MiniT400FiscalizeSalesCheckBox,
                MiniT400ShowSalesFiscalStatusCheckBox,
                MiniT400AskXReportCheckBox,
                MiniT400AskZReportCheckBox,
                MiniT400DisableQuantityCheckBox,
                MiniT400VerifyProductWritesCheckBox,
                MiniT400AutoPurchaseProductsCheckBox,
                CreateField("Port", MiniT400PortComboBox),
                CreateRow(RefreshMiniT400PortsButton, FindMiniT400Button),
                CreateField("Baud rate", MiniT400BaudComboBox),
                CreateField("Parity", MiniT400ParityComboBox),
                CreateField("Stop bits", MiniT400StopBitsComboBox),
                CreateField("Cashier number", MiniT400CashierNumberBox),
                CreateField("Cashier password", MiniT400CashierPasswordBox),
                CreateField("Tax group", MiniT400TaxGroupComboBox),
                CreateField("Department", MiniT400DepartmentBox),
                CreateField("Report password", MiniT400ReportPasswordBox),
                CreateField("Debt payment type", MiniT400DebtPaymentTypeComboBox),
                CreateRow(SaveMiniT400SettingsButton, TestMiniT400Button),
                MiniT400ConnectionStatusText);

            // A header and a single card.
            MiniT400Panel = CreatePanel(
                CreateHeader("MiniT400"),
                MiniT400ConfigCard);
            return MiniT400Panel;
        }

        /// <summary>
        /// Builds an empty host, a card of read-only identity fields with backfill controls, and
        /// the cloud sync card.
        /// </summary>
        private StackPanel BuildNetworkPanel()
        {
            // Empty host at the top of the section; nothing is assigned to its Content here.
            DirectorManagementSettingsHost = new ContentControl();
            NetworkFoundationStatusText = CreateStatusText();
            // Seven read-only boxes, so the identity values can be copied but not edited.
            NetworkCompanyText = CreateReadOnlyTextBox();
            NetworkCompanyIdText = CreateReadOnlyTextBox();
            NetworkStoreText = CreateReadOnlyTextBox();
            NetworkStoreIdText = CreateReadOnlyTextBox();
            NetworkDeviceText = CreateReadOnlyTextBox();
            NetworkDeviceIdText = CreateReadOnlyTextBox();
            NetworkSchemaText = CreateReadOnlyTextBox();

            // Both pickers start with no date. The Yesterday, 7 days and 30 days buttons are
            // created inline.
            CloudBackfillFromDatePicker = CreateDatePicker();
            CloudBackfillToDatePicker = CreateDatePicker();
            // Unchecked by default.
            CloudBackfillForceCheckBox = CreateCheckBox("Send again even if already sent");
            PreviewCloudBackfillButton = CreateButton("Preview", PreviewCloudBackfillButton_OnClick);
            RunCloudBackfillButton = CreateButton("Send", RunCloudBackfillButton_OnClick);

            // Cloud sync switch, service address and enrollment code, with Enroll and Sync now
            // kept in fields.
            CloudSyncEnabledCheckBox = CreateCheckBox("Cloud sync enabled");
            CloudServiceUrlText = CreateTextBox();
            CloudEnrollmentCodeText = CreateTextBox();
            EnrollCloudDeviceButton = CreateButton("Enroll device", EnrollCloudDeviceButton_OnClick);
            SyncCloudNowButton = CreateButton("Sync now", SyncCloudNowButton_OnClick);
            CloudSyncStatusText = CreateStatusText();

            // The card starts with an inline 'Open license account' button. Save and Director
            // cabinet are inline too.
            CloudSyncCard = CreateCard(
                CreateRow(CreateButton("Open license account", OpenLicenseAccount_OnClick)),
                CloudSyncEnabledCheckBox,
                CreateField("Service address", CloudServiceUrlText),
                CreateField("Enrollment code", CloudEnrollmentCodeText),
                CreateRow(
                    EnrollCloudDeviceButton,
                    CreateButton("Save", SaveCloudSyncButton_OnClick),
                    SyncCloudNowButton,
                    CreateButton("Director cabinet", OpenDirectorCabinetButton_OnClick)),
                CloudSyncStatusText);

            // Identity fields and backfill controls share one card; the cloud card follows it.
            NetworkPanel = CreatePanel(
                CreateHeader("Network and cloud"),
                DirectorManagementSettingsHost,
                CreateCard(
                    NetworkFoundationStatusText,
                    CreateField("Company", NetworkCompanyText),
                    CreateField("Company ID", NetworkCompanyIdText),
                    CreateField("Store", NetworkStoreText),
                    CreateField("Store ID", NetworkStoreIdText),
                    CreateField("Device", NetworkDeviceText),
                    CreateField("Device ID", NetworkDeviceIdText),
                    CreateField("Schema", NetworkSchemaText),
                    CreateField("From", CloudBackfillFromDatePicker),
                    CreateField("To", CloudBackfillToDatePicker),
                    CloudBackfillForceCheckBox,
                    CreateRow(
                        CreateButton("Yesterday", CloudBackfillYesterdayButton_OnClick),
                        CreateButton("7 days", CloudBackfillSevenDaysButton_OnClick),
                        CreateButton("30 days", CloudBackfillThirtyDaysButton_OnClick)),
                    CreateRow(
                        PreviewCloudBackfillButton,
                        RunCloudBackfillButton,
                        CreateButton("Refresh", RefreshNetworkFoundationButton_OnClick),
                        CreateButton("Readiness report", CreateNetworkReadinessReportButton_OnClick))),
                CloudSyncCard);
            return NetworkPanel;
        }

        /// <summary>
        /// Builds five cards: connector, LAN/VPN, internet relay, history and payroll.
        /// </summary>
        private StackPanel BuildAccountingPanel()
        {
            // Nine read-only boxes show connector state that can be copied but not edited.
            AccountingConnectorStatusText = CreateStatusText();
            AccountingEnabledText = CreateReadOnlyTextBox();
            AccountingModeText = CreateReadOnlyTextBox();
            AccountingEndpointText = CreateReadOnlyTextBox();
            AccountingStoreNameText = CreateReadOnlyTextBox();
            AccountingSourceIdText = CreateReadOnlyTextBox();
            AccountingStoreIdText = CreateReadOnlyTextBox();
            AccountingProtocolText = CreateReadOnlyTextBox();
            AccountingOutboxText = CreateReadOnlyTextBox();
            AccountingLastRequestText = CreateReadOnlyTextBox();
            // All six connector actions are kept in fields and placed in one row.
            EnableAccountingConnectorButton = CreateButton("Enable", EnableAccountingConnectorButton_OnClick);
            TestAccountingConnectorButton = CreateButton("Test", TestAccountingConnectorButton_OnClick);
            RotateAccountingConnectorTokenButton = CreateButton("Rotate token", RotateAccountingConnectorTokenButton_OnClick);
            RebindAccountingConnectorButton = CreateButton("Rebind", RebindAccountingConnectorButton_OnClick);
            DisableAccountingConnectorButton = CreateButton("Disable", DisableAccountingConnectorButton_OnClick);
            CreateAccountingConnectorDiagnosticsButton = CreateButton("Diagnostics", CreateAccountingConnectorDiagnosticsButton_OnClick);
            AccountingAuthenticatedClientsGrid = CreateDataGrid();

            // Endpoint and thumbprint are read-only, but the allowed remote addresses box is
            // editable.
            AccountingLanVpnEndpointText = CreateReadOnlyTextBox();
            AccountingLanVpnCertificateThumbprintText = CreateReadOnlyTextBox();
            AccountingLanVpnRemoteAddressesText = CreateTextBox();
            InspectAccountingLanVpnButton = CreateButton("Inspect", InspectAccountingLanVpnButton_OnClick);
            ActivateAccountingLanVpnButton = CreateButton("Activate", ActivateAccountingLanVpnButton_OnClick);
            ExportAccountingLanVpnLinkButton = CreateButton("Export link", ExportAccountingLanVpnLinkButton_OnClick);
            AccountingLanVpnStatusText = CreateStatusText();

            // Relay status, pairing code and details, all without text at start.
            AccountingInternetRelayStatusText = CreateStatusText();
            AccountingInternetPairingCodeText = CreateReadOnlyTextBox();
            AccountingInternetPairingDetailsText = CreateReadOnlyTextBox();
            // Wrapping breaks long details inside the fixed 320 px box instead of scrolling
            // sideways.
            AccountingInternetPairingDetailsText.TextWrapping = TextWrapping.Wrap;
            // A fixed 220 × 220 image. With 8 px padding its border takes 236 × 236 px and stays
            // left-aligned.
            AccountingPairingQrImage = new Image { Width = 220, Height = 220 };
            AccountingPairingQrPanel = new Border
            {
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = AccountingPairingQrImage
            };
            // Five relay buttons, all kept in fields.
            CreateAccountingPairingCodeButton = CreateButton("Create pairing code", CreateAccountingPairingCodeButton_OnClick);
            ExportAccountingPairingLinkButton = CreateButton("Export link", ExportAccountingPairingLinkButton_OnClick);
            RefreshAccountingInternetGrantsButton = CreateButton("Refresh", RefreshAccountingInternetGrantsButton_OnClick);
            RevokeAccountingInternetGrantButton = CreateButton("Revoke", RevokeAccountingInternetGrantButton_OnClick);
            DisableAccountingInternetRelayButton = CreateButton("Disable", DisableAccountingInternetRelayButton_OnClick);
            // A fixed 200 px height keeps the grants list from growing with its items. Being built
            // directly, it gets none of CreateDataGrid's settings.
            AccountingInternetGrantsGrid = new ListView { Height = 200, Margin = new Thickness(0, 0, 0, 8) };

            // Order: status, code, details, QR image, buttons, grants list.
            AccountingInternetRelayCard = CreateCard(
                AccountingInternetRelayStatusText,
                CreateField("Pairing code", AccountingInternetPairingCodeText),
                CreateField("Details", AccountingInternetPairingDetailsText),
                AccountingPairingQrPanel,
                CreateRow(
                    CreateAccountingPairingCodeButton,
                    ExportAccountingPairingLinkButton,
                    RefreshAccountingInternetGrantsButton,
                    RevokeAccountingInternetGrantButton,
                    DisableAccountingInternetRelayButton),
                AccountingInternetGrantsGrid);

            // Start date plus a Send button kept in a field; the Preview button beside it is
            // inline.
            AccountingHistoryFromDatePicker = CreateDatePicker();
            ExecuteAccountingHistoryButton = CreateButton("Send history", ExecuteAccountingHistoryButton_OnClick);
            AccountingHistoryStatusText = CreateStatusText();
            // Payroll status line; the two payroll buttons are inline.
            AccountingPayrollStatusText = CreateStatusText();

            // Connector, LAN/VPN, relay, history and payroll cards in that order.
            AccountingPanel = CreatePanel(
                CreateHeader("Accounting"),
                CreateCard(
                    AccountingConnectorStatusText,
                    CreateField("Enabled", AccountingEnabledText),
                    CreateField("Mode", AccountingModeText),
                    CreateField("Endpoint", AccountingEndpointText),
                    CreateField("Store name", AccountingStoreNameText),
                    CreateField("Source ID", AccountingSourceIdText),
                    CreateField("Store ID", AccountingStoreIdText),
                    CreateField("Protocol", AccountingProtocolText),
                    CreateField("Outbox", AccountingOutboxText),
                    CreateField("Last request", AccountingLastRequestText),
                    CreateRow(
                        EnableAccountingConnectorButton,
                        TestAccountingConnectorButton,
                        RotateAccountingConnectorTokenButton,
                        RebindAccountingConnectorButton,
                        DisableAccountingConnectorButton,
                        CreateAccountingConnectorDiagnosticsButton),
                    AccountingAuthenticatedClientsGrid),
                CreateCard(
                    CreateField("LAN/VPN endpoint", AccountingLanVpnEndpointText),
                    CreateField("Certificate thumbprint", AccountingLanVpnCertificateThumbprintText),
                    CreateField("Allowed remote addresses", AccountingLanVpnRemoteAddressesText),
                    CreateRow(
                        InspectAccountingLanVpnButton,
                        ActivateAccountingLanVpnButton,
                        ExportAccountingLanVpnLinkButton),
                    AccountingLanVpnStatusText),
                AccountingInternetRelayCard,
                CreateCard(
                    CreateField("History from", AccountingHistoryFromDatePicker),
                    CreateRow(
                        CreateButton("Preview", PreviewAccountingHistoryButton_OnClick),
                        ExecuteAccountingHistoryButton),
                    AccountingHistoryStatusText),
                CreateCard(
                    CreateRow(
                        CreateButton("Enable payroll", EnableAccountingPayroll_OnClick),
                        CreateButton("Disable payroll", DisableAccountingPayroll_OnClick)),
                    AccountingPayrollStatusText));
            return AccountingPanel;
        }

        /// <summary>
        /// Builds a help card and eight check and repair cards.
        /// </summary>
        private StackPanel BuildMaintenancePanel()
        {
            // The help card's caption and button are inline; only the card is kept.
            HelpCard = CreateCard(
                CreateText("Help"),
                CreateRow(CreateButton("Open help", OpenHelpButton_OnClick)));

            // The next eight cards follow one pattern: a status line above a single action button,
            // with card, text and button each kept in a field.
            DatabaseHealthStatusText = CreateStatusText();
            CheckDatabaseHealthButton = CreateButton("Check database", CheckDatabaseHealthButton_OnClick);
            DatabaseHealthCard = CreateCard(DatabaseHealthStatusText, CreateRow(CheckDatabaseHealthButton));

            BusinessLogicAuditStatusText = CreateStatusText();
            CheckBusinessLogicButton = CreateButton("Check business logic", CheckBusinessLogicButton_OnClick);
            BusinessLogicAuditCard = CreateCard(BusinessLogicAuditStatusText, CreateRow(CheckBusinessLogicButton));

            AutomatedSelfTestStatusText = CreateStatusText();
            RunAutomatedSelfTestButton = CreateButton("Run self-test", RunAutomatedSelfTestButton_OnClick);
            AutomatedSelfTestCard = CreateCard(AutomatedSelfTestStatusText, CreateRow(RunAutomatedSelfTestButton));

            CostIntegrityRepairStatusText = CreateStatusText();
            RepairAnomalousCostsButton = CreateButton("Repair anomalous costs", RepairAnomalousCostsButton_OnClick);
            CostIntegrityRepairCard = CreateCard(CostIntegrityRepairStatusText, CreateRow(RepairAnomalousCostsButton));

            RepairStockStatusText = CreateStatusText();
            RepairExtremeStockButton = CreateButton("Repair extreme stock", RepairExtremeStockButton_OnClick);
            DataRepairCard = CreateCard(RepairStockStatusText, CreateRow(RepairExtremeStockButton));

            ReleaseCandidateStatusText = CreateStatusText();
            RunReleaseCandidateGateButton = CreateButton("Run release check", RunReleaseCandidateGateButton_OnClick);
            ReleaseCandidateCard = CreateCard(ReleaseCandidateStatusText, CreateRow(RunReleaseCandidateGateButton));

            SystemDiagnosticsStatusText = CreateStatusText();
            RunSystemDiagnosticsButton = CreateButton("Run system diagnostics", RunSystemDiagnosticsButton_OnClick);
            SystemDiagnosticsCard = CreateCard(SystemDiagnosticsStatusText, CreateRow(RunSystemDiagnosticsButton));

            SupportDiagnosticsStatusText = CreateStatusText();
            CreateSupportDiagnosticsButton = CreateButton("Create support package", CreateSupportDiagnosticsButton_OnClick);
            SupportDiagnosticsCard = CreateCard(SupportDiagnosticsStatusText, CreateRow(CreateSupportDiagnosticsButton));

            // Help first, then the eight cards in the order built above.
            MaintenancePanel = CreatePanel(
                CreateHeader("Maintenance"),
                HelpCard,
                DatabaseHealthCard,
                BusinessLogicAuditCard,
                AutomatedSelfTestCard,
                CostIntegrityRepairCard,
                DataRepairCard,
                ReleaseCandidateCard,
                SystemDiagnosticsCard,
                SupportDiagnosticsCard);
            return MaintenancePanel;
        }

        /// <summary>
        /// Only a header; nothing else is added.
        /// </summary>
        private StackPanel BuildAboutPanel()
        {
            AboutPanel = CreatePanel(CreateHeader("About"));
            return AboutPanel;
        }

        private Button CreateCategoryButton(string text, string category)
        {
            // Every category button gets the same click handler, so Tag is the only value set here
            // that carries the section key. Left-aligned content keeps captions flush with the
            // group labels.
            var button = new Button
            {
                Content = text,
                Tag = category,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 4)
            };
            // Each button is hooked exactly once.
            button.Click += SettingsCategoryButton_OnClick;
            return button;
        }

        /// <summary>
        /// Builds one horizontal row: label, colour box, and a '...' button bound to that box.
        /// </summary>
        private StackPanel CreateColorRow(string label, TextBox box)
        {
            // Changes the box passed in, narrowing it from CreateTextBox's 320 px to 140 px.
            box.Width = 140;
            // Tag holds the box, so the one ColorButton_OnClick shared by all 29 rows can find the
            // box its button belongs to.
            var button = CreateButton("...", ColorButton_OnClick);
            button.Tag = box;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            // A fixed 200 px label width lines all boxes up in one column starting 200 px from the
            // row edge.
            row.Children.Add(new TextBlock { Text = label, Width = 200, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(box);
            row.Children.Add(button);
            return row;
        }

        /// <summary>
        /// Section header: 18 pt, semi-bold, with 10 px below.
        /// </summary>
        private static TextBlock CreateHeader(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10)
            };
        }

        /// <summary>
        /// A 10 px top margin separates a group from the button above it; the 4 px bottom margin
        /// matches the spacing between category buttons.
        /// </summary>
        private static TextBlock CreateGroupLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 4)
            };
        }

        /// <summary>
        /// Wrapping breaks long texts within the column width, which the content scroll viewer
        /// bounds by disabling horizontal scrolling.
        /// </summary>
        private static TextBlock CreateText(string text)
        {
            return new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
        }

        /// <summary>
        /// Returns a new empty CreateText block on each call.
        /// </summary>
        private static TextBlock CreateStatusText()
        {
            return CreateText(string.Empty);
        }

        /// <summary>
        /// Right and bottom margins of 8 px keep buttons apart in a row and keep wrapped lines from
        /// touching.
        /// </summary>
        private static Button CreateButton(string text, RoutedEventHandler click)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 8, 8)
            };
            // The same handler may be attached to many buttons; each button gets it once.
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Caption is the content; 6 px below each box.
        /// </summary>
        private static CheckBox CreateCheckBox(string text)
        {
            return new CheckBox { Content = text, Margin = new Thickness(0, 0, 0, 6) };
        }

        /// <summary>
        /// Fixed 320 px and left alignment keep the box from stretching across the full width its
        /// parent StackPanel offers.
        /// </summary>
        private static TextBox CreateTextBox()
        {
            return new TextBox { Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
        }

        /// <summary>
        /// IsReadOnly lets text be selected and copied but not typed over.
        /// </summary>
        private static TextBox CreateReadOnlyTextBox()
        {
            var box = CreateTextBox();
            box.IsReadOnly = true;
            return box;
        }

        /// <summary>
        /// Same width and alignment as CreateTextBox, so masked and plain inputs line up.
        /// </summary>
        private static PasswordBox CreatePasswordBox()
        {
            return new PasswordBox { Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
        }

        /// <summary>
        /// Returned without items; callers or handlers fill it.
        /// </summary>
        private static ComboBox CreateComboBox()
        {
            return new ComboBox { Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
        }

        /// <summary>
        /// Narrower than the other inputs: 200 px, left-aligned, no date.
        /// </summary>
        private static DatePicker CreateDatePicker()
        {
            return new DatePicker { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        }

        private static DataGrid CreateDataGrid()
        {
            return new DataGrid
            {
                IsReadOnly = true,
                AutoGenerateColumns = true,
                Height = 240,
                Margin = new Thickness(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// Label above input with 2 px between them; the result carries CreatePanel's 8 px bottom
        /// margin.
        /// </summary>
        private static StackPanel CreateField(string label, UIElement input)
        {
            return CreatePanel(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 2) }, input);
        }

        /// <summary>
        /// Adds children in argument order to a vertical panel. An element already in another panel
        /// cannot be added, since a WPF element has one parent. With no arguments, the result is an
        /// empty panel that still takes 8 px.
        /// </summary>
        private static StackPanel CreatePanel(params UIElement[] children)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (var child in children)
            {
                panel.Children.Add(child);
            }

            return panel;
        }

        /// <summary>
        /// A horizontal WrapPanel with no margin of its own. Spacing comes from the children, such
        /// as CreateButton's 8 px right and bottom margins.
        /// </summary>
        private static WrapPanel CreateRow(params UIElement[] children)
        {
            var row = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var child in children)
            {
                row.Children.Add(child);
            }

            return row;
        }

        /// <summary>
        /// Wraps the children in a CreatePanel inside a bordered box. Inside the bottom edge there
        /// are 8 px from the inner panel plus 12 px padding, 20 px in all, and 12 px separate one
        /// card from the next. No brush is set here.
        /// </summary>
        private static Border CreateCard(params UIElement[] children)
        {
            return new Border
            {
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 12),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = CreatePanel(children)
            };
        }
    }
}
