/*
 * Manages a store's fiscal routing: legal entities, native PRRO profiles, product and category
 * routing rules, merchant profiles and card payment routes. It also previews a sale's routing
 * locally and prepares acquiring jobs for sales and refunds. When the window loads, the store id
 * is resolved once, and ReloadAll then refills every grid, combo box and the health panel from the
 * routing, acquiring and orchestration services. Each change handler follows the same order: check
 * the manage permission, optionally show a dialog, call the service, run ReloadAll, and only then
 * write its own status text. Toolbar buttons and function keys open modal child windows for the
 * same store and reload after each one closes.
 */
using System;
using System.Collections.Generic;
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
    /// <summary>
    /// Керування маршрутизацією ПРРО OutPOSt: суб'єкти, профілі, товари/категорії та preflight продажу.
    /// </summary>
    public partial class NativePrroRoutingWindow : Window
    {
        /// <summary>
        /// Required user; it is passed to every child window and checked for permissions both at
        /// construction and before each change.
        /// </summary>
        private readonly OutPOSt.Models.User _currentUser;
        private readonly bool _modernInterface;
        /// <summary>
        /// Zero until InitializeAndReload resolves it. While it is zero or negative, ReloadAll,
        /// RefreshTargets and the child-window buttons return without doing anything.
        /// </summary>
        private long _storeId;
        /// <summary>
        /// One service instance of each kind lives for the lifetime of the window and is shared by
        /// all handlers.
        /// </summary>
        private readonly PrroRoutingManagementService _service = new PrroRoutingManagementService();
        private readonly FiscalRoutingRepository _routing = new FiscalRoutingRepository();
        private readonly PrroAcquiringRoutingService _acquiring = new PrroAcquiringRoutingService();
        private readonly PrroAcquiringOrchestrationService _acquiringOrchestration = new PrroAcquiringOrchestrationService();
        /// <summary>
        /// Throws before InitializeComponent when the user is null or lacks the view permission, so
        /// no UI is built in either case.
        /// </summary>
        public NativePrroRoutingWindow(OutPOSt.Models.User currentUser)
        {
            _currentUser = currentUser ?? throw new ArgumentNullException("currentUser");
            OutPOSt.Security.PermissionService.Demand(_currentUser, "prro.view", "перегляд native ПРРО маршрутизації");
            InitializeComponent();
            _modernInterface = OutPOSt.Infrastructure.AppearanceSettingsService.IsModernInterfaceActive;
            // Runs before the Loaded handler below is attached, so in modern mode the layout
            // handler registered inside it fires before the data load.
            ApplyInterfaceMode();
            Loaded += delegate { InitializeAndReload(); };
        }

        private void ModuleHelp_OnClick(object sender, RoutedEventArgs e) => ModuleHelp.Open(this, "native-prro");

        /// <summary>
        /// Leaves the XAML defaults untouched in classic mode. In modern mode it swaps styles,
        /// brushes and paddings by resource key. FindResource throws on a missing key, and the `as`
        /// casts give null when a resource is of a different type.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;

            var page = FindResource("BgBrush") as Brush;
            Background = page;
            NativePrroPage.Background = page;
            NativePrroPage.Margin = (Thickness)FindResource("ModernPageMargin");
            NativePrroTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            NativePrroSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            NativePrroHealthCard.Style = FindResource("ModernSurfaceStyle") as Style;
            NativePrroHealthCard.Padding = new Thickness(13);
            NativePrroHealthCard.CornerRadius = (CornerRadius)FindResource("ModernPanelCornerRadius");
            Tabs.Style = FindResource("ModernTabControlStyle") as Style;

            var secondary = FindResource("ModernSecondaryButtonStyle") as Style;
            // Every Button directly in the header action panel gets the secondary style.
            // RefreshButton is then restyled as primary, so that later assignment wins if
            // RefreshButton sits in that panel.
            foreach (var button in NativePrroHeaderActions.Children.OfType<Button>())
                button.Style = secondary;

            RefreshButton.Style = FindResource("ModernButtonStyle") as Style;
            // The action buttons of the individual tabs share the primary modern style.
            foreach (var button in new[]
            {
                AddProfileButton, AssignButton, AddMerchantButton, AssignCardRouteButton,
                PreviewSaleButton, PrepareSaleAcquiringButton
            })
                button.Style = FindResource("ModernButtonStyle") as Style;

            ApplyModernGrid(ProfilesGrid);
            ApplyModernGrid(IssuesGrid);
            ApplyModernGrid(AssignmentsGrid);
            ApplyModernGrid(MerchantsGrid);
            ApplyModernGrid(PaymentRoutesGrid);
            ApplyModernGrid(PreviewGrid);

            AcquiringQueueCard.Style = FindResource("ModernSurfaceStyle") as Style;
            AcquiringQueueCard.Padding = new Thickness(12);
            PreviewHintCard.Style = FindResource("ModernSurfaceStyle") as Style;
            PreviewHintCard.Padding = new Thickness(12);

            // Width can change after loading, so the compact/wide switch is recomputed on every
            // resize as well as once on load.
            SizeChanged += delegate { UpdateModernLayout(); };
            Loaded += delegate { UpdateModernLayout(); };
            UpdateModernLayout();
        }

        /// <summary>
        /// Applies the four modern resource styles to one grid so that all six grids look the same.
        /// </summary>
        private void ApplyModernGrid(DataGrid grid)
        {
            grid.Style = FindResource("ModernDataGridStyle") as Style;
            grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
        }

        /// <summary>
        /// Switches the header between a side-by-side and a stacked layout. This does nothing in
        /// classic mode, and also when called before the page element exists.
        /// </summary>
        private void UpdateModernLayout()
        {
            if (!_modernInterface || NativePrroPage == null) return;
            // Before loading, ActualWidth is not yet meaningful, so the declared Width is used
            // instead. If Width is unset it is NaN; both comparisons below are then false and the
            // wide layout is kept.
            var width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            // Example: 900 gives the compact layout, while 1040 or 1200 give the wide one.
            var compact = width > 0 && width < 1040;
            NativePrroPage.Margin = compact ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
            // In compact mode the action panel moves under the title (row 1) and spans both
            // columns. In wide mode it sits to the right of the title in row 0, column 1.
            Grid.SetRow(NativePrroHeaderActions, compact ? 1 : 0);
            Grid.SetColumn(NativePrroHeaderActions, compact ? 0 : 1);
            Grid.SetColumnSpan(NativePrroHeaderActions, compact ? 2 : 1);
            NativePrroHeaderActions.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            NativePrroHeaderActions.Margin = compact ? new Thickness(0, 10, 0, 0) : new Thickness(12, 0, 0, 0);
        }

        /// <summary>
        /// Runs once on Loaded. Failures are shown only in the status line and the health panel,
        /// with no message box, because the window is just opening.
        /// </summary>
        private void InitializeAndReload()
        {
            try
            {
                // The store is taken from the repository lookup for the cash register id passed
                // here. If this throws, _storeId stays zero and the window remains mostly inert.
                _storeId = _routing.GetStoreIdForCashRegister(1);
                ReloadAll();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не вдалося відкрити native ПРРО: " + ex.Message;
                SetHealth("Native ПРРО недоступний", ex.Message, "ErrorBrush");
            }
        }
        /// <summary>
        /// Rebuilds every data-bound view from the services in one pass. Callers depend on it
        /// overwriting StatusText, which is why they set their own message afterwards.
        /// </summary>
        private void ReloadAll()
        {
            // Without a resolved store, nothing is queried and the current views are left as they
            // are.
            if (_storeId <= 0) return;
            var profiles = _service.GetProfiles(_storeId);
            // The profiles grid lists every profile of this provider type, operational or not. The
            // match is ordinal, so the case must agree exactly.
            ProfilesGrid.ItemsSource = profiles.Where(x => string.Equals(x.ProviderType, "OutPOStPRRO", StringComparison.Ordinal)).ToList();
            // Only operational profiles of the same provider type can be picked as routing or
            // acquiring targets. The same list instance feeds both combo boxes.
            var operational = profiles.Where(x => x.IsOperational && string.Equals(x.ProviderType, "OutPOStPRRO", StringComparison.Ordinal)).ToList();
            RouteProfileComboBox.ItemsSource = operational;
            // Disabled routing rules and payment routes are filtered out here rather than shown as
            // inactive.
            AssignmentsGrid.ItemsSource = _service.GetAssignments(_storeId).Where(x => x.IsActive).ToList();
            var merchants = _acquiring.GetMerchantProfiles(_storeId);
            MerchantsGrid.ItemsSource = merchants;
            AcquiringProfileBox.ItemsSource = operational;
            PaymentRoutesGrid.ItemsSource = _acquiring.GetPaymentRoutes(_storeId).Where(x => x.IsActive).ToList();
            // Picks the first profile only when nothing is selected, so that merchant filtering
            // has a profile to work from.
            if (AcquiringProfileBox.Items.Count > 0 && AcquiringProfileBox.SelectedItem == null) AcquiringProfileBox.SelectedIndex = 0;
            // Must run after AcquiringProfileBox is filled, because the merchant list depends on
            // the selected profile's legal entity.
            RefreshAcquiringMerchantChoices();
            var queue = _acquiringOrchestration.GetQueueSummary(_storeId);
            // The queue summary's own display text is extended with the declined and cancelled
            // counts.
            AcquiringQueueText.Text = queue.Display + " · Declined: " + queue.Declined + " · Cancelled: " + queue.Cancelled;
            var report = _service.GetHealthReport(_storeId);
            IssuesGrid.ItemsSource = report.Issues;
            HealthTitleText.Text = report.Summary;
            HealthDetailsText.Text = "Активних суб'єктів: " + report.ActiveLegalEntities + " · native ПРРО: " + report.NativeProfiles + " · готових: " + report.OperationalNativeProfiles + " · незавершених native jobs: " + report.Queue.Blocking + " · acquiring attention: " + queue.Attention + ". Локальний preflight не підтверджує зв'язок із ДПС/банком.";
            // The colour is chosen by readiness. Not ready gives the error brush; ready with, for
            // example, WarningCount 2 gives the warning brush; ready with 0 warnings gives the
            // success brush.
            SetHealth(report.Summary, HealthDetailsText.Text, report.IsReady ? (report.WarningCount > 0 ? "WarningBrush" : "SuccessBrush") : "ErrorBrush");
            // Refreshes the product/category lookup for the current scope and search term, which
            // also resets its selection to the first match.
            RefreshTargets();
            StatusText.Text = "Оновлено локальний стан. Жодного мережевого запиту не виконано.";
        }
        /// <summary>
        /// Null text becomes empty. The dot keeps its previous colour when the brush key does not
        /// resolve, because TryFindResource returns null instead of throwing.
        /// </summary>
        private void SetHealth(string title, string details, string brushKey)
        {
            HealthTitleText.Text = title ?? string.Empty;
            HealthDetailsText.Text = details ?? string.Empty;
            var brush = TryFindResource(brushKey) as Brush;
            if (brush != null) HealthDot.Background = brush;
        }

        /// <summary>
        /// Each of these buttons opens a modal window for the same user and store, then reloads so
        /// this view shows whatever the child window changed.
        /// </summary>
        private void FiscalDataButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroFiscalDataWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }
        private void ExecutionReadinessButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroExecutionReadinessWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void DayOperationsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroDayOperationsWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void RecoveryCenterButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroRecoveryCenterWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void FiscalChainButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroFiscalChainWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ActivationGateButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroProtocolActivationWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ExecutionPlanButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroExecutionPlanWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ExecutionEvidenceButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroExecutionEvidenceWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        private void ExecutionSessionButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_storeId <= 0) return;
            new PrroExecutionSessionWindow(_currentUser, _storeId) { Owner = this }.ShowDialog();
            ReloadSafe();
        }

        /// <summary>
        /// ReloadSafe is the user-triggered reload: unlike the initial load, any failure is
        /// reported through a message box.
        /// </summary>
        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) { ReloadSafe(); }
        private void ReloadSafe()
        {
            try { ReloadAll(); }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// The permission is checked before the dialog opens, so an unauthorised user never sees
        /// it. Cancelling the dialog skips the save.
        /// </summary>
        private void AddEntityButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("створення ФОП/юридичної особи для native ПРРО")) return;
            var dialog = new PrroLegalEntityWindow { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                _service.CreateLegalEntity(_storeId, dialog.EntityName, dialog.EntityType, dialog.TaxId);
                ReloadAll();
                // This status is set after ReloadAll, because ReloadAll writes its own status
                // message.
                StatusText.Text = "Суб'єкт господарювання створено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// The dialog receives the store's current legal entities so that the new profile can be
        /// attached to one of them.
        /// </summary>
        private void AddProfileButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("створення native ПРРО профілю")) return;
            var dialog = new PrroProfileWindow(_service.GetLegalEntities(_storeId)) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                _service.CreateNativeProfile(_storeId, dialog.LegalEntityId, dialog.ProfileName, dialog.FiscalNumber, dialog.ProviderConfigKey, dialog.IsDefault);
                ReloadAll();
                StatusText.Text = "Native ПРРО профіль створено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Entities have no grid of their own, so the entity is reached through the selected
        /// profile's LegalEntityId.
        /// </summary>
        private void EditEntityButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("редагування ФОП/юридичної особи native ПРРО")) return;
            var profile = ProfilesGrid.SelectedItem as FiscalProfile;
            if (profile == null) { StatusText.Text = "Виберіть ПРРО профіль, що належить потрібному суб'єкту."; return; }
            // When no entity matches that id, a status message is shown and no dialog opens.
            var entity = _service.GetLegalEntities(_storeId).SingleOrDefault(x => x.Id == profile.LegalEntityId);
            if (entity == null) { StatusText.Text = "Суб'єкт господарювання не знайдено."; return; }
            var dialog = new PrroLegalEntityWindow(entity) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                _service.UpdateLegalEntity(_storeId, entity.Id, dialog.EntityName, dialog.EntityType, dialog.TaxId);
                ReloadAll();
                StatusText.Text = "Дані суб'єкта оновлено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// The profile's default flag is not passed on update; it is changed only through
        /// SetDefaultButton.
        /// </summary>
        private void EditProfileButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("редагування native ПРРО профілю")) return;
            var profile = ProfilesGrid.SelectedItem as FiscalProfile;
            if (profile == null) { StatusText.Text = "Виберіть ПРРО профіль."; return; }
            var dialog = new PrroProfileWindow(_service.GetLegalEntities(_storeId), profile) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                _service.UpdateNativeProfile(_storeId, profile.Id, dialog.LegalEntityId, dialog.ProfileName, dialog.FiscalNumber, dialog.ProviderConfigKey);
                ReloadAll();
                StatusText.Text = "Native ПРРО профіль оновлено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void SetDefaultButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("зміни ПРРО за замовчуванням")) return;
            var profile = ProfilesGrid.SelectedItem as FiscalProfile;
            if (profile == null) { StatusText.Text = "Виберіть ПРРО профіль."; return; }
            try
            {
                _service.SetDefaultProfile(_storeId, profile.Id);
                ReloadAll();
                StatusText.Text = "ПРРО за замовчуванням змінено.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Inverts the enabled flag read from the selected grid row and saves it through the
        /// service.
        /// </summary>
        private void ToggleProfileButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("увімкнення/вимкнення native ПРРО")) return;
            var profile = ProfilesGrid.SelectedItem as FiscalProfile;
            if (profile == null) { StatusText.Text = "Виберіть ПРРО профіль."; return; }
            try
            {
                _service.SetProfileEnabled(_storeId, profile.Id, !profile.IsEnabled);
                ReloadAll();
                // The message is chosen from the same row flag that was inverted for the call, so
                // a row that was enabled reports that it is now disabled.
                StatusText.Text = profile.IsEnabled ? "ПРРО вимкнено." : "ПРРО увімкнено.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Activation is toggled for the legal entity that owns the selected profile, using the
        /// entity-active flag carried on that profile row.
        /// </summary>
        private void ToggleEntityButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("активації/деактивації суб'єкта native ПРРО")) return;
            var profile = ProfilesGrid.SelectedItem as FiscalProfile;
            if (profile == null) { StatusText.Text = "Виберіть ПРРО профіль, що належить потрібному ФОП/юр. особі."; return; }
            try
            {
                _service.SetLegalEntityActive(_storeId, profile.LegalEntityId, !profile.LegalEntityIsActive);
                ReloadAll();
                StatusText.Text = profile.LegalEntityIsActive ? "Суб'єкт деактивовано." : "Суб'єкт активовано.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Selection events can fire while the XAML is still being built, so the lookup refreshes
        /// only once the window is loaded.
        /// </summary>
        private void ScopeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded) RefreshTargets();
        }
        private void FindButton_OnClick(object sender, RoutedEventArgs e) { RefreshTargets(); }
        /// <summary>
        /// Fills the target combo box with products or categories that match the search term.
        /// Search errors go only to the status line, without a message box.
        /// </summary>
        private void RefreshTargets()
        {
            // TargetComboBox is checked for null in case this is reached before the named element
            // is assigned.
            if (_storeId <= 0 || TargetComboBox == null) return;
            try
            {
                var term = LookupTextBox?.Text ?? string.Empty;
                // An empty search box passes an empty term. The cast gives both branches of the
                // conditional one common type.
                TargetComboBox.ItemsSource = IsProductScope()
                    ? _service.FindProducts(_storeId, term)
                    : (IEnumerable<PrroRoutingLookupItem>)_service.FindCategories(_storeId, term);
                // The first match is selected automatically, so AssignButton can be pressed
                // immediately after a search.
                if (TargetComboBox.Items.Count > 0) TargetComboBox.SelectedIndex = 0;
            }
            catch (Exception ex) { StatusText.Text = "Пошук: " + ex.Message; }
        }

        /// <summary>
        /// Needs both a lookup target and an operational profile. The scope selection at save time
        /// decides whether a product or a category rule is written.
        /// </summary>
        private void AssignButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("зміни маршрутизації native ПРРО")) return;
            var target = TargetComboBox.SelectedItem as PrroRoutingLookupItem;
            var profile = RouteProfileComboBox.SelectedItem as FiscalProfile;
            if (target == null || profile == null) { StatusText.Text = "Виберіть товар/категорію та native ПРРО."; return; }
            try
            {
                if (IsProductScope()) _service.AssignProduct(_storeId, target.Id, profile.Id);
                else _service.AssignCategory(_storeId, target.Id, profile.Id);
                ReloadAll();
                StatusText.Text = "Правило маршрутизації збережено.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Status text tells the user that the item now falls back to the next priority level of
        /// routing.
        /// </summary>
        private void DisableRuleButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("вимкнення правила маршрутизації native ПРРО")) return;
            var rule = AssignmentsGrid.SelectedItem as PrroRoutingAssignmentRow;
            if (rule == null) { StatusText.Text = "Виберіть правило."; return; }
            try { _service.DisableRule(_storeId, rule.RuleId); ReloadAll(); StatusText.Text = "Правило вимкнено. Товар/категорія використовуватиме наступний рівень пріоритету."; }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Changing the acquiring profile narrows the merchant choices to that profile's legal
        /// entity.
        /// </summary>
        private void AcquiringProfileBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded) RefreshAcquiringMerchantChoices();
        }

        /// <summary>
        /// Lists enabled merchant profiles. When an acquiring profile is selected, only merchants
        /// of the same legal entity are kept; with no profile selected, every enabled merchant is
        /// offered.
        /// </summary>
        private void RefreshAcquiringMerchantChoices()
        {
            if (_storeId <= 0 || AcquiringMerchantBox == null) return;
            var profile = AcquiringProfileBox?.SelectedItem as FiscalProfile;
            IEnumerable<PrroMerchantProfileRecord> merchants = _acquiring.GetMerchantProfiles(_storeId).Where(x => x.IsEnabled);
            if (profile != null) merchants = merchants.Where(x => x.LegalEntityId == profile.LegalEntityId);
            AcquiringMerchantBox.ItemsSource = merchants.ToList();
            // With no matching merchant, the combo box is left empty with no selection, and
            // AssignCardRoute will then ask for a choice.
            if (AcquiringMerchantBox.Items.Count > 0) AcquiringMerchantBox.SelectedIndex = 0;
        }

        /// <summary>
        /// The merchant dialog gets the legal entities so that the merchant can be tied to one;
        /// RefreshAcquiringMerchantChoices later relies on that link.
        /// </summary>
        private void AddMerchantButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("створення merchant-профілю")) return;
            var dialog = new PrroMerchantProfileWindow(_service.GetLegalEntities(_storeId)) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                _acquiring.CreateMerchantProfile(_storeId, dialog.LegalEntityId, dialog.ProfileName, dialog.ProviderKey, dialog.MerchantLabel, dialog.TerminalLabel);
                ReloadAll();
                StatusText.Text = "Merchant-профіль створено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void EditMerchantButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("редагування merchant-профілю")) return;
            var merchant = MerchantsGrid.SelectedItem as PrroMerchantProfileRecord;
            if (merchant == null) { StatusText.Text = "Виберіть merchant-профіль."; return; }
            var dialog = new PrroMerchantProfileWindow(_service.GetLegalEntities(_storeId), merchant) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            try
            {
                _acquiring.UpdateMerchantProfile(_storeId, merchant.Id, dialog.LegalEntityId, dialog.ProfileName, dialog.ProviderKey, dialog.MerchantLabel, dialog.TerminalLabel);
                ReloadAll();
                StatusText.Text = "Merchant-профіль оновлено локально.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Works like the profile toggle: the status text is chosen from the flag that was inverted
        /// for the call.
        /// </summary>
        private void ToggleMerchantButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("увімкнення/вимкнення merchant-профілю")) return;
            var merchant = MerchantsGrid.SelectedItem as PrroMerchantProfileRecord;
            if (merchant == null) { StatusText.Text = "Виберіть merchant-профіль."; return; }
            try
            {
                _acquiring.SetMerchantEnabled(_storeId, merchant.Id, !merchant.IsEnabled);
                ReloadAll();
                StatusText.Text = merchant.IsEnabled ? "Merchant-профіль вимкнено." : "Merchant-профіль увімкнено.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Links the selected PRRO profile to the selected merchant profile for card payments.
        /// </summary>
        private void AssignCardRouteButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("маршрутизації карткової оплати")) return;
            var profile = AcquiringProfileBox.SelectedItem as FiscalProfile;
            var merchant = AcquiringMerchantBox.SelectedItem as PrroMerchantProfileRecord;
            if (profile == null || merchant == null) { StatusText.Text = "Виберіть ПРРО та merchant-профіль."; return; }
            try
            {
                _acquiring.AssignCardRoute(_storeId, profile.Id, merchant.Id);
                ReloadAll();
                StatusText.Text = "Картковий merchant-route збережено.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void DisablePaymentRouteButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("вимкнення merchant-route")) return;
            var route = PaymentRoutesGrid.SelectedItem as PrroPaymentRouteRecord;
            if (route == null) { StatusText.Text = "Виберіть маршрут оплати."; return; }
            try
            {
                _acquiring.DisablePaymentRoute(_storeId, route.Id);
                ReloadAll();
                StatusText.Text = "Merchant-route вимкнено.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// A read-only preview; it needs no manage permission, unlike PrepareSaleAcquiring.
        /// </summary>
        private void PreviewSaleButton_OnClick(object sender, RoutedEventArgs e)
        {
            long saleId;
            // The text is trimmed and must parse as a positive long. For example, " 42 " gives 42,
            // while "0", "-5" or "abc" are rejected before any service call.
            if (!long.TryParse((SaleIdTextBox.Text ?? string.Empty).Trim(), out saleId) || saleId <= 0)
            {
                StatusText.Text = "Вкажіть коректний ID продажу.";
                return;
            }
            try
            {
                var preview = _service.PreviewSale(_storeId, saleId);
                PreviewGrid.ItemsSource = preview.Legs;
                PreviewSummaryText.Text = preview.Summary;
                // Errors come before warnings and are joined with single spaces. An empty list
                // shows the fixed message that nothing was saved.
                var messages = preview.Errors.Concat(preview.Warnings).ToList();
                PreviewMessageText.Text = messages.Count == 0
                    ? "Маршрут визначено локально. Preview нічого не зберіг і не створив PRRO jobs."
                    : string.Join(" ", messages);
                StatusText.Text = "Preview продажу #" + saleId + " завершено без API-викликів.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Unlike the preview, this writes acquiring jobs, so it requires the manage permission.
        /// </summary>
        private void PrepareSaleAcquiringButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("підготовки durable acquiring jobs")) return;
            long saleId;
            if (!long.TryParse((SaleIdTextBox.Text ?? string.Empty).Trim(), out saleId) || saleId <= 0)
            {
                StatusText.Text = "Вкажіть коректний ID продажу.";
                return;
            }
            try
            {
                var result = _acquiringOrchestration.PrepareSale(_storeId, saleId);
                // ReloadAll runs first so the queue counters include the new jobs.
                // PreviewMessageText is written afterwards; ReloadAll does not touch it.
                ReloadAll();
                // Warnings are appended after a " · " separator only when there are any.
                PreviewMessageText.Text = result.Summary + (result.Warnings.Count == 0 ? string.Empty : " · " + string.Join(" ", result.Warnings));
                StatusText.Text = "Acquiring jobs для продажу #" + saleId + " підготовлено локально. Банківських/ДПС викликів не було.";
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Parses the return id in the same way as the sale id and reports the outcome only through
        /// the status line, after the reload.
        /// </summary>
        private void PrepareRefundButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!DemandManageSafe("підготовки durable acquiring refund")) return;
            long returnId;
            if (!long.TryParse((ReturnIdTextBox.Text ?? string.Empty).Trim(), out returnId) || returnId <= 0)
            {
                StatusText.Text = "Вкажіть коректний Return ID.";
                return;
            }
            try
            {
                var result = _acquiringOrchestration.PrepareRefund(_storeId, returnId);
                ReloadAll();
                StatusText.Text = result.Summary + (result.Warnings.Count == 0 ? string.Empty : " · " + string.Join(" ", result.Warnings));
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// The recovery window receives a null third argument and triggers a reload once it closes.
        /// </summary>
        private void AcquiringRecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new PrroAcquiringRecoveryWindow(_currentUser, _storeId, null) { Owner = this };
            dialog.ShowDialog();
            ReloadSafe();
        }

        /// <summary>
        /// True only when the selected scope item's Tag is "Product", ignoring case. Any other tag,
        /// or no selection, means category scope.
        /// </summary>
        private bool IsProductScope()
        {
            return string.Equals((ScopeComboBox.SelectedItem as ComboBoxItem)?.Tag as string, "Product", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a permission failure into a message box and a false result, so each caller can
        /// simply return.
        /// </summary>
        private bool DemandManageSafe(string action)
        {
            try { PermissionService.Demand(_currentUser, "prro.manage", action); return true; }
            catch (Exception ex) { ShowError(ex); return false; }
        }

        /// <summary>
        /// A null exception gets a generic message. The text goes both to the status line and to a
        /// modal error box.
        /// </summary>
        private void ShowError(Exception ex)
        {
            var message = ex == null ? "Невідома помилка." : ex.Message;
            StatusText.Text = message;
            System.Windows.MessageBox.Show(message, "Native ПРРО", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        /// <summary>
        /// Shortcuts call the same handlers as the buttons. Ctrl+F12 is tested before plain F12,
        /// because the plain F12 branch would otherwise catch it.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Marking the key handled keeps it from reaching the focused control after the
                // window acts on it.
                e.Handled = true;
                Close();
            }
            else if (e.Key == System.Windows.Input.Key.F5)
            {
                e.Handled = true;
                ReloadSafe();
            }
            else if (e.Key == System.Windows.Input.Key.F8)
            {
                e.Handled = true;
                DayOperationsButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.F9)
            {
                e.Handled = true;
                RecoveryCenterButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.F10)
            {
                e.Handled = true;
                FiscalChainButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.F11)
            {
                e.Handled = true;
                ActivationGateButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.F12 && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                // Ctrl+F12 opens the execution session window, and plain F12 below opens the
                // execution plan.
                e.Handled = true;
                ExecutionSessionButton_OnClick(this, new RoutedEventArgs());
            }
            else if (e.Key == System.Windows.Input.Key.F12)
            {
                e.Handled = true;
                ExecutionPlanButton_OnClick(this, new RoutedEventArgs());
            }
        }
    }
}
