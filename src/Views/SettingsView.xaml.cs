/*
 * Code-behind for the settings page. The constructor loads the quick settings straight away:
 * language, retail price rounding, purchase posting flags, main menu, modules, appearance and
 * negative stock. It also shows, hides, enables or disables cards and category buttons based on
 * the super-admin flag, PermissionService permissions and ModuleRuntime modules. Heavier
 * categories (backups, fiscal, MiniT400, network, accounting, license) load only when selected,
 * through EnsureSelectedCategoryLoadedAsync. That method shares one in-flight task per category
 * and records which categories succeeded. The Unloaded handler stops both timers, deactivates the
 * shared read loader and drops pending loads, so results that arrive late are ignored. When the
 * modern interface is active, ApplyInterfaceMode restyles the layout and keeps the navigation
 * width matched to the view's width.
 */
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.Accounting;
using OutPOSt.Models;
using OutPOSt.Services;
using OutPOSt.Security;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace OutPOSt.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Shared reader for asynchronous loads. Its IsActive and Generation are checked after each
        /// await, so results that arrive after Unloaded has deactivated it are dropped.
        /// </summary>
        private readonly UiReadLoader _settingsReads = new();
        /// <summary>
        /// Holds categories whose initialization returned true. The comparison is Ordinal, so keys
        /// must match the switch labels in InitializeSettingsCategoryAsync exactly, for example
        /// "Backups".
        /// </summary>
        private readonly HashSet<string> _loadedSettingsCategories = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds one pending initialization task per category. A second request for the same
        /// category while it is still loading awaits this task instead of starting another. Entries
        /// are removed once awaited under the same reader generation, and the Unloaded handler
        /// clears them all.
        /// </summary>
        private readonly Dictionary<string, Task<bool>> _categoryLoads = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts as "Theme", matching ShowSettingsCategory("Theme") at the end of the constructor.
        /// "Theme" has no case in the initialization switch, so it goes to the default branch and
        /// succeeds at once.
        /// </summary>
        private string _selectedSettingsCategory = "Theme";
        /// <summary>
        /// Bound list of backups. The success callback in RefreshBackupsAsync rebuilds it in full.
        /// </summary>
        public ObservableCollection<BackupInfo> Backups { get; } = new();
        public ObservableCollection<ModuleOption> ModuleOptions { get; } = new();
        /// <summary>
        /// The native names are not passed through LocalizationService.T, so each language is
        /// listed in its own script whatever the current UI language.
        /// </summary>
        public ObservableCollection<AppLanguageChoice> LanguageChoices { get; } = new()
        {
            new() { Code = "uk", NativeName = "Українська" },
            new() { Code = "en", NativeName = "English" },
            new() { Code = "ru", NativeName = "Русский" }
        };
        public ObservableCollection<MainMenuOption> MainMenuOptions { get; } = new();
        /// <summary>
        /// Each option pairs a RetailPriceRoundingMode with a display name that is passed through
        /// LocalizationService.T. Description is used exactly as written.
        /// </summary>
        public ObservableCollection<RetailPriceRoundingOption> RetailPriceRoundingOptions { get; } = new()
        {
            new() { Mode = RetailPriceRoundingMode.LegacyDownTenth, Name = LocalizationService.T("Вниз до 0,10 грн (старе правило)"), Description = "Завжди відкидає копійки нижче десяти: 5,69 → 5,60." },
            new() { Mode = RetailPriceRoundingMode.NearestCent, Name = LocalizationService.T("До 0,01 грн (без додаткового округлення)"), Description = "Зберігає ціну з точністю до однієї копійки." },
            new() { Mode = RetailPriceRoundingMode.NearestFiveCents, Name = LocalizationService.T("До найближчих 0,05 грн"), Description = "Округлює до найближчих п’яти копійок." },
            new() { Mode = RetailPriceRoundingMode.NearestTenth, Name = LocalizationService.T("До найближчих 0,10 грн"), Description = "Математично округлює до найближчих десяти копійок." },
            new() { Mode = RetailPriceRoundingMode.NearestQuarter, Name = LocalizationService.T("До найближчих 0,25 грн"), Description = "Округлює до 00, 25, 50 або 75 копійок." },
            new() { Mode = RetailPriceRoundingMode.NearestHalf, Name = LocalizationService.T("До найближчих 0,50 грн"), Description = "Підходить для каси без дрібних монет: ціна закінчується на 00 або 50 копійок." },
            new() { Mode = RetailPriceRoundingMode.NearestWhole, Name = LocalizationService.T("До найближчої 1,00 грн"), Description = "Округлює роздрібну ціну до цілого у валюті програми." }
        };

        /// <summary>
        /// Each SettingsView creates its own service instances when it is constructed.
        /// </summary>
        private readonly BackupService _backupService = new();
        private readonly BackupSettingsService _settingsService = new();
        private readonly GoogleDriveBackupService _googleDrive = new();
        private readonly AppearanceSettingsService _appearanceService = new();
        private readonly LanguageSettingsService _languageSettingsService = new();
        private readonly RetailPriceSettingsService _retailPriceSettingsService = new();
        private readonly MainMenuSettingsService _mainMenuSettingsService = new();
        private readonly CheckBoxSettingsService _checkBoxSettingsService = new();
        private readonly FiscalRepository _fiscalRepository = new();
        private readonly Infrastructure.FiscalReceiptProcessor _fiscalReceiptProcessor = new();
        private readonly MiniT400SettingsService _miniT400SettingsService = new();
        private readonly MiniT400Service _miniT400Service = new();
        private readonly ProductExcelService _productExcelService = new();
        private readonly TransferPackageService _transferPackageService = new();
        private readonly DatabaseHealthService _databaseHealthService = new();
        private readonly BusinessLogicAuditService _businessLogicAuditService = new();
        private readonly SelfTestService _selfTestService = new();
        private readonly NetworkIdentityService _networkIdentityService = new();
        private readonly CloudSyncSettingsService _cloudSyncSettingsService = new();
        private readonly CloudSyncService _cloudSyncService = new();
        private readonly SystemDiagnosticsService _systemDiagnosticsService = new();
        private readonly ReleaseCandidateService _releaseCandidateService = new();
        private readonly ModuleSettingsService _moduleSettingsService = new();
        private readonly CostIntegrityRepairService _costIntegrityRepairService = new();
        private readonly NegativeStockControlRepository _negativeStockControlRepository = new();
        private readonly LicenseService _licenseService = new();
        /// <summary>
        /// Every 15 seconds this timer re-runs LoadLicenseStatus. UpdateTrialDisplayTimer starts it
        /// only while License or Maintenance is the selected category and the entitlement policy is
        /// enabled.
        /// </summary>
        private readonly DispatcherTimer _trialStatusTimer = new() { Interval = TimeSpan.FromSeconds(15) };
        private readonly AccountingConnectorLifecycleService _accountingConnectorLifecycle = new();
        private readonly AccountingHistoryPreparationService _accountingHistoryPreparation = new();
        private readonly AccountingInternetPairingClient _accountingInternetPairingClient = new();
        /// <summary>
        /// Ticks once a second while a pairing code is current. It is started on Loaded and stopped
        /// on Unloaded.
        /// </summary>
        private readonly DispatcherTimer _accountingPairingExpiryTimer = new() { Interval = TimeSpan.FromSeconds(1) };

        public SettingsView(User currentUser)
        {
            // Stored first because the permission and visibility checks later in the constructor
            // read _currentUser.
            _currentUser = currentUser;
            InitializeComponent();
            // The interface mode is read once here. ApplyInterfaceMode and UpdateModernLayout both
            // use this value.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            _accountingPairingExpiryTimer.Tick += AccountingPairingExpiryTimer_OnTick;
            // Runs on every Loaded. The timer is stopped on Unloaded, so a code can expire while
            // the view is unloaded. This check restarts the countdown if the code is still valid,
            // or expires a code that lapsed in the meantime.
            Loaded += (_, _) =>
            {
                if (HasCurrentAccountingPairingCode())
                {
                    _accountingPairingExpiryTimer.Start();
                }
                else if (_activeAccountingPairingCode is not null)
                {
                    ExpireActiveAccountingPairingCode();
                }
            };
            Unloaded += (_, _) => _accountingPairingExpiryTimer.Stop();
            // Lets XAML bindings reach Backups, LanguageChoices, RetailPriceRoundingOptions and
            // the other collections on this view.
            DataContext = this;
            AttachColorPreviewHandlers();
            // The color button previews are refreshed every time the appearance card loads.
            AppearanceCard.Loaded += (_, _) => UpdateAllColorButtonPreviews();
            LoadLanguageSettings();
            LoadRetailPriceSettings();
            // The purchase posting flags come straight from the repository. They only set the
            // initial state of the two checkboxes.
            var purchasePostingSettings = new OutPOSt.Data.PurchasePostingSettingsRepository();
            AskPurchaseSettlementBox.IsChecked = purchasePostingSettings.AskForSettlement;
            UseCurrentRetailPriceForExistingProductsBox.IsChecked = purchasePostingSettings.UseCurrentRetailPriceForExistingProducts;
            LoadMainMenuSettings();
            LoadModuleSettings();
            LoadAppearanceSettings();
            LoadNegativeStockSettings();
            InitializeAccountLogin();
            // Each tick of the trial timer refreshes the license status display.
            _trialStatusTimer.Tick += (_, _) => LoadLicenseStatus();
            Loaded += (_, _) => UpdateTrialDisplayTimer();
            // Stops the trial timer and cancels any pending trial activation. It then deactivates
            // the reader so pending read callbacks are discarded, and sets _loaded to false.
            // EnsureSelectedCategoryLoadedAsync returns early until _loaded is set again.
            Unloaded += (_, _) =>
            {
                _trialStatusTimer.Stop();
                _trialActivationCancellation?.Cancel();
                _settingsReads.Deactivate();
                // Clearing the tasks makes a later visit start fresh loads, instead of awaiting
                // tasks whose results the deactivated reader would drop.
                _categoryLoads.Clear();
                _loaded = false;
            };
            // A null user counts as not super-admin here and in all the gating below.
            UsersCard.Visibility = currentUser != null && currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            UsersCategoryButton.Visibility = UsersCard.Visibility;
            // Shown either with the ClientShop migration permission or to a super-admin.
            ClientShopImportCard.Visibility = PermissionService.Has(_currentUser, "migration.clientshop") || (_currentUser != null && _currentUser.IsSuperAdmin)
                ? Visibility.Visible : Visibility.Collapsed;
            // The card appears with either Excel permission, but each button needs its own
            // permission. A user with export only sees a disabled import button.
            ProductExcelCard.Visibility = PermissionService.HasAny(_currentUser, "products.excel_export", "products.excel_import")
                ? Visibility.Visible : Visibility.Collapsed;
            ExportProductsExcelButton.IsEnabled = PermissionService.Has(_currentUser, "products.excel_export");
            ImportProductsExcelButton.IsEnabled = PermissionService.Has(_currentUser, "products.excel_import");
            TransferPackageCard.Visibility = PermissionService.HasAny(_currentUser, "data.transfer_export", "data.transfer_restore")
                ? Visibility.Visible : Visibility.Collapsed;
            CreateTransferPackageButton.IsEnabled = PermissionService.Has(_currentUser, "data.transfer_export");
            ImportTransferPackageButton.IsEnabled = PermissionService.Has(_currentUser, "data.transfer_restore");
            // Depends on the visibility of the three cards set just above, so this line must stay
            // after those assignments.
            TransferCategoryButton.Visibility = ProductExcelCard.Visibility == Visibility.Visible || TransferPackageCard.Visibility == Visibility.Visible ||
                                                ClientShopImportCard.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            // Database reset, the repair and audit cards, and the diagnostics cards are shown only
            // to super-admins.
            ResetDatabaseButton.Visibility = currentUser != null && currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            var isSuperAdmin = currentUser != null && currentUser.IsSuperAdmin;
            DataRepairCard.Visibility = isSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            CostIntegrityRepairCard.Visibility = isSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            DatabaseHealthCard.Visibility = isSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            BusinessLogicAuditCard.Visibility = isSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            AutomatedSelfTestCard.Visibility = isSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            ReleaseCandidateCard.Visibility = isSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            SystemDiagnosticsCard.Visibility = isSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            SupportDiagnosticsCard.Visibility = isSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            // Maintenance is always listed, whatever the user's rights.
            MaintenanceCategoryButton.Visibility = Visibility.Visible;
            // Without backups.view the panel is disabled and the category hidden.
            // InitializeSettingsCategoryAsync also skips loading backups in that case.
            BackupPanel.IsEnabled = PermissionService.Has(_currentUser, "backups.view");
            BackupCategoryButton.Visibility = PermissionService.Has(_currentUser, "backups.view") ? Visibility.Visible : Visibility.Collapsed;
            // prro.view shows the category and allows refreshing the queue and opening recovery.
            // Configuration and shift and queue actions need prro.manage.
            FiscalCategoryButton.Visibility = PermissionService.Has(_currentUser, "prro.view") ? Visibility.Visible : Visibility.Collapsed;
            FiscalConfigCard.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            SaveFiscalSettingsButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            TestFiscalConnectionButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            OpenFiscalShiftButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            CloseFiscalShiftButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            RetryFiscalQueueButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage");
            RefreshFiscalQueueButton.IsEnabled = PermissionService.Has(_currentUser, "prro.view");
            OpenFiscalRecoveryButton.IsEnabled = PermissionService.Has(_currentUser, "prro.view");
            // Same split as fiscal: view permission shows the category, manage permission enables
            // configuration, testing and device search.
            MiniT400CategoryButton.Visibility = PermissionService.Has(_currentUser, "rro.minit400.view") ? Visibility.Visible : Visibility.Collapsed;
            MiniT400ConfigCard.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            SaveMiniT400SettingsButton.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            TestMiniT400Button.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            FindMiniT400Button.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            // Needs both super-admin rights and the director-network module.
            NetworkCategoryButton.Visibility = currentUser != null && currentUser.IsSuperAdmin && ModuleRuntime.IsEnabled("director-network")
                ? Visibility.Visible : Visibility.Collapsed;
            PayrollCategoryButton.Visibility = currentUser != null && currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            AccountingCategoryButton.Visibility = currentUser is { IsSuperAdmin: true } ? Visibility.Visible : Visibility.Collapsed;
            // Needs three conditions. The Accounting category initialization later checks this
            // visibility to decide whether to refresh internet grants.
            AccountingInternetRelayCard.Visibility = currentUser is { IsSuperAdmin: true }
                && ModuleRuntime.IsEnabled("director-network")
                && AccountingInternetRelayFeature.CompiledEnabled
                ? Visibility.Visible : Visibility.Collapsed;
            EnableAccountingConnectorButton.IsEnabled = currentUser != null && currentUser.IsSuperAdmin;
            TestAccountingConnectorButton.IsEnabled = currentUser != null && currentUser.IsSuperAdmin;
            RotateAccountingConnectorTokenButton.IsEnabled = currentUser != null && currentUser.IsSuperAdmin;
            DisableAccountingConnectorButton.IsEnabled = currentUser != null && currentUser.IsSuperAdmin;
            InspectAccountingLanVpnButton.IsEnabled = currentUser != null && currentUser.IsSuperAdmin;
            ActivateAccountingLanVpnButton.IsEnabled = currentUser != null && currentUser.IsSuperAdmin;
            // Disabled at construction for every user.
            ExportAccountingLanVpnLinkButton.IsEnabled = false;
            ModulesCategoryButton.Visibility = currentUser != null && currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            StockControlCategoryButton.Visibility = PermissionService.Has(_currentUser, "sales.negative_stock_configure") ? Visibility.Visible : Visibility.Collapsed;
            SaveRetailPriceRoundingButton.IsEnabled = PermissionService.Has(_currentUser, "products.edit");
            // Either permission shows the category. The options card, however, needs
            // purchases.post, so a user with products.edit alone can see the options but not
            // change them.
            PurchasePostingCategoryButton.Visibility = PermissionService.HasAny(
                _currentUser, "purchases.post", "products.edit") ? Visibility.Visible : Visibility.Collapsed;
            PurchasePostingOptionsCard.IsEnabled = PermissionService.Has(_currentUser, "purchases.post");
            SaveStockControlButton.IsEnabled = PermissionService.Has(_currentUser, "sales.negative_stock_configure");
            ManageStockExceptionsButton.IsEnabled = PermissionService.Has(_currentUser, "sales.negative_stock_configure");
            // Depends only on the module being enabled, not on user rights.
            WarehouseSetupButton.Visibility = ModuleRuntime.IsEnabled("multi-location-transfers") ? Visibility.Visible : Visibility.Collapsed;
            RemoveLicenseButton.Visibility = currentUser != null && currentUser.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
            // Runs after all the visibility gating. Theme needs no lazy loading.
            ShowSettingsCategory("Theme");
            // Added after the earlier Loaded handlers, so WPF runs it after them, in subscription
            // order.
            Loaded += SettingsView_OnLoaded;
        }

        /// <summary>
        /// In classic mode the XAML defaults stay as they are. FindResource throws if a key is
        /// missing, and an "as" cast gives null when a resource has another type.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            var backgroundBrush = FindResource("BgBrush") as Brush;
            Background = backgroundBrush;
            SettingsLayoutGrid.Background = backgroundBrush;
            // This unboxing cast throws unless the resource is a Thickness.
            SettingsLayoutGrid.Margin = (Thickness)FindResource("ModernPageMargin");
            SettingsNavigationColumn.Width = new GridLength(236);
            SettingsNavigationGapColumn.Width = new GridLength(20);
            SettingsNavigationCard.Style = FindResource("ModernSurfaceStyle") as Style;
            SettingsNavigationCard.Padding = new Thickness(10, 14, 10, 10);
            SettingsNavigationTitle.FontSize = 24;
            SettingsNavigationTitle.Margin = new Thickness(8, 0, 8, 12);
            SettingsVersionText.FontSize = 11;
            // The group labels are made visible only in modern mode.
            foreach (var label in SettingsGroupLabels())
            {
                label.Visibility = Visibility.Visible;
            }

            foreach (var button in SettingsCategoryButtons())
            {
                button.Style = FindResource("ModernNavigationButtonStyle") as Style;
                button.Foreground = FindResource("TextBrush") as Brush;
                button.MinHeight = 30;
                button.Padding = new Thickness(11, 5, 11, 5);
                button.Margin = new Thickness(0);
            }

            InterfaceModeCard.Style = FindResource("ModernOperationalCardStyle") as Style;
            InterfaceModeCard.Margin = new Thickness(0, 0, 0, 14);
            AppearanceCard.Style = FindResource("ModernSurfaceStyle") as Style;
            ApplyModernGrid(BackupsGrid);
            ApplyModernGrid(AccountingAuthenticatedClientsGrid);
            // These handlers are subscribed only in modern mode. UpdateModernLayout also checks
            // the flag itself.
            SizeChanged += (_, _) => UpdateModernLayout();
            Loaded += (_, _) => UpdateModernLayout();
        }

        /// <summary>
        /// Lists every navigation button that receives modern styling. A new category button must
        /// be added here to be styled.
        /// </summary>
        private IEnumerable<Button> SettingsCategoryButtons() =>
        [
            ThemeCategoryButton, LanguageCategoryButton, PurchasePostingCategoryButton, ReceiptPrintingCategoryButton,
            MainMenuCategoryButton, StockControlCategoryButton, PayrollCategoryButton, ModulesCategoryButton,
            LicenseCategoryButton, UsersCategoryButton, TransferCategoryButton, BackupCategoryButton,
            FiscalCategoryButton, MiniT400CategoryButton, NetworkCategoryButton, AccountingCategoryButton,
            MaintenanceCategoryButton, AboutCategoryButton
        ];

        private IEnumerable<TextBlock> SettingsGroupLabels() =>
        [
            InterfaceGroupLabel, TradeGroupLabel, SystemGroupLabel,
            FiscalizationGroupLabel, IntegrationGroupLabel, SupportGroupLabel
        ];

        /// <summary>
        /// Accepts null so that optional grids can be passed without checks at each call site.
        /// </summary>
        private void ApplyModernGrid(DataGrid? grid)
        {
            if (grid == null)
            {
                return;
            }

            grid.Style = FindResource("ModernDataGridStyle") as Style;
            grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
        }

        /// <summary>
        /// Widths below 1000 count as compact. ActualWidth is 0 before the first layout, which
        /// counts as wide. Example: at 900 the column is 198, the gap 12, the title 21 and the
        /// version 10. At 1200 they are 236, 20, 24 and 11.
        /// </summary>
        private void UpdateModernLayout()
        {
            if (!_modernInterface || SettingsNavigationColumn == null)
            {
                return;
            }

            var compact = ActualWidth > 0 && ActualWidth < 1000;
            SettingsNavigationColumn.Width = new GridLength(compact ? 198 : 236);
            SettingsNavigationGapColumn.Width = new GridLength(compact ? 12 : 20);
            SettingsNavigationTitle.FontSize = compact ? 21 : 24;
            SettingsVersionText.FontSize = compact ? 10 : 11;
        }

        /// <summary>
        /// The combo box gets the normalized code, while the status text looks up the native name
        /// from the stored code.
        /// </summary>
        private void LoadLanguageSettings()
        {
            var settings = _languageSettingsService.Load();
            LanguageComboBox.SelectedValue = AppLanguageCodes.Normalize(settings.LanguageCode);
            LanguageStatusText.Text = LocalizationService.T("Поточна мова") + ": " +
                LocalizationService.LanguageNativeName(settings.LanguageCode) + ".";
        }

        /// <summary>
        /// The selected value is normalized before saving. The new language takes effect only after
        /// a full restart, which both the status line and the dialog say.
        /// </summary>
        private void SaveLanguageButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var code = AppLanguageCodes.Normalize(Convert.ToString(LanguageComboBox.SelectedValue));
                _languageSettingsService.Save(new LanguageSettings { LanguageCode = code });
                LanguageStatusText.Text = LocalizationService.T("Налаштування мови збережено. Повністю закрийте та знову запустіть OutPOSt.");
                System.Windows.MessageBox.Show(
                    Window.GetWindow(this),
                    "Налаштування мови збережено. Повністю закрийте та знову запустіть OutPOSt.",
                    "Потрібен перезапуск", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this),
                    "Не вдалося зберегти мову.\n\n" + ex.Message,
                    "Налаштування мови", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the selected category at most once per successful attempt. It returns early while
        /// the view or reader is inactive, or when the category is already loaded. The category is
        /// captured before the await, so switching categories during the load still records the
        /// original one. After the await a generation check discards results from a reader that was
        /// deactivated in the meantime. Failed loads are removed without being recorded, so
        /// reselecting the category tries again.
        /// </summary>
        private async Task EnsureSelectedCategoryLoadedAsync()
        {
            if (!_loaded || !IsLoaded || !_settingsReads.IsActive)
            {
                return;
            }

            var category = _selectedSettingsCategory;
            if (_loadedSettingsCategories.Contains(category))
            {
                return;
            }

            if (!_categoryLoads.TryGetValue(category, out var categoryLoad))
            {
                categoryLoad = InitializeSettingsCategoryAsync(category);
                _categoryLoads[category] = categoryLoad;
            }

            var generation = _settingsReads.Generation;
            var loadedSuccessfully = await categoryLoad;
            if (!_settingsReads.IsActive || generation != _settingsReads.Generation)
            {
                return;
            }

            _categoryLoads.Remove(category);
            if (loadedSuccessfully)
            {
                _loadedSettingsCategories.Add(category);
            }
        }

        /// <summary>
        /// Returns true when there is nothing more to do, including when the user lacks the
        /// permission, so the category is not retried. Returns false when a read failed or threw,
        /// so the next selection retries. Exceptions are logged under "settings-load".
        /// </summary>
        private async Task<bool> InitializeSettingsCategoryAsync(string category)
        {
            try
            {
                switch (category)
                {
                    case "Backups":
                        // Returns true without the permission, so the category counts as loaded
                        // and the check is not repeated.
                        if (!PermissionService.Has(_currentUser, "backups.view"))
                        {
                            return true;
                        }

                        LoadLocalSettings();
                        // Google Drive status is queried only after the backup list loads. Its
                        // result does not affect success.
                        if (!await RefreshBackupsAsync())
                        {
                            return false;
                        }

                        await RefreshGoogleStatusAsync();
                        return true;
                    case "Fiscal":
                        if (PermissionService.Has(_currentUser, "prro.view"))
                        {
                            LoadFiscalSettings();
                        }

                        return true;
                    case "MiniT400":
                        if (PermissionService.Has(_currentUser, "rro.minit400.view"))
                        {
                            LoadMiniT400Settings();
                        }

                        return true;
                    case "Network":
                        if (_currentUser?.IsSuperAdmin != true)
                        {
                            return true;
                        }

                        // The child view is created once and then reused on later loads.
                        if (DirectorManagementSettingsHost.Content == null)
                        {
                            DirectorManagementSettingsHost.Content = new DirectorManagementSettingsView(_currentUser);
                        }

                        return await RefreshNetworkFoundationAsync();
                    case "Accounting":
                        if (_currentUser?.IsSuperAdmin != true)
                        {
                            return true;
                        }

                        if (!await RefreshAccountingConnectorAsync())
                        {
                            return false;
                        }

                        // Passes _lastAccountingConnectorState as it stands after the connector
                        // refresh. The grant refresh result does not fail the category.
                        if (AccountingInternetRelayCard.Visibility == Visibility.Visible)
                        {
                            await RefreshAccountingInternetGrantsAsync(_lastAccountingConnectorState);
                        }

                        return true;
                    case "PurchasePosting":
                        if (RemotePurchasesSettingsHost.Content == null)
                        {
                            RemotePurchasesSettingsHost.Content = new RemotePurchasesSettingsView(_currentUser);
                        }

                        return true;
                    // License and Maintenance are tracked separately, so visiting both runs
                    // LoadLicenseStatus once for each.
                    case "License":
                    case "Maintenance":
                        LoadLicenseStatus();
                        return true;
                    default:
                        return true;
                }
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("settings-load", ex);
                return false;
            }
        }

        /// <summary>
        /// Starts the timer only when the view is loaded, a license-status category is selected and
        /// the entitlement policy is on. In every other case it stops the timer.
        /// </summary>
        private void UpdateTrialDisplayTimer()
        {
            var showsLicenseStatus = _selectedSettingsCategory == "License" || _selectedSettingsCategory == "Maintenance";
            if (IsLoaded && showsLicenseStatus && DesktopEntitlement.IsPolicyEnabled)
            {
                _trialStatusTimer.Start();
                return;
            }

            _trialStatusTimer.Stop();
        }

        /// <summary>
        /// Each call takes a new version number. A success callback from an older call returns
        /// without touching the list, so only the latest read fills Backups. Returns the ReadAsync
        /// result.
        /// </summary>
        private async Task<bool> RefreshBackupsAsync()
        {
            var version = ++_backupReadVersion;
            StatusText.Text = "Завантаження списку резервних копій…";
            return await _settingsReads.ReadAsync<List<BackupInfo>>(
                "Backups",
                () => _backupService.GetBackups().ToList(),
                backups =>
                {
                    if (version != _backupReadVersion)
                    {
                        return;
                    }

                    Backups.Clear();
                    foreach (var backup in backups)
                    {
                        Backups.Add(backup);
                    }

                    // Picks the first automatic or end-of-day backup whose local date is today.
                    // Which one that is depends on the order returned by GetBackups.
                    var todayBackup = backups.FirstOrDefault(x =>
                        (x.Kind == "Автоматична" || x.Kind == "Кінець дня") && x.CreatedAt.Date == DateTime.Now.Date);
                    AutomaticBackupStatusText.Text = todayBackup == null
                        ? "Сьогоднішня автоматична копія ще не створена. OutPOSt створить її автоматично під час роботи."
                        : "Остання сьогоднішня копія: " + todayBackup.CreatedAt.ToString("dd.MM.yyyy HH:mm:ss") + " · " + todayBackup.SizeText + " · " + todayBackup.Kind;
                    // Reports the total number of backups read, of every kind.
                    StatusText.Text = "Локальних копій: " + backups.Count;
                },
                error =>
                {
                    StatusText.Text = "Не вдалося отримати список копій: " + error.Message;
                });
        }
    }
}
