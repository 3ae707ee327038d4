/*
 * Loads each settings panel from its service or repository into the controls, and writes the
 * controls back when the panel's Save or Apply button is pressed. Outcomes are reported in the
 * panel's status text or in a message box rather than thrown to the caller. Loaders fill their
 * combo boxes only while they are empty and then select stored values by tag, so a view that is
 * shown again reuses the same items. Many writes first pass RequirePermission, while the module,
 * cloud and accounting gateway actions simply return for anyone who is not a super admin. Work
 * against the fiscal device, the cloud service and the gateway is awaited, mostly with the
 * triggering button disabled until it ends. Several actions open modal windows built in code, and
 * their button callbacks close them by setting DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.Accounting;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    /// <summary>
    /// Loaders and handlers of the settings screen that the other parts wire to its controls:
    /// start-up loading, appearance, purchase posting, retail rounding, main menu, stock control,
    /// modules, MINI-T400ME, network and cloud, and the accounting gateway switches.
    /// </summary>
    public partial class SettingsView
    {
        /// <summary>
        /// The optional modules the settings list. The keys match ModuleSettings; auto
        /// replenishment builds supplier orders, so it relies on that module.
        /// </summary>
        private static readonly ModuleDefinition[] ModuleDefinitions =
        {
            new() { Key = ModuleKeys.PurchaseOrders, Name = "Замовлення постачальникам", Summary = "Чернетки замовлень, часткове приймання та відхилення." },
            new() { Key = ModuleKeys.AutoReplenishment, Name = "Автопоповнення", Summary = "Розрахунок потреби за продажами й залишками.", DependencyKey = ModuleKeys.PurchaseOrders, DependencyName = "Замовлення постачальникам" },
            new() { Key = ModuleKeys.MultiLocationTransfers, Name = "Переміщення між складами", Summary = "Кілька складів і передача товару між ними." },
            new() { Key = ModuleKeys.PromotionsLoyalty, Name = "Акції та лояльність", Summary = "Промокоди, знижки та бонуси клієнтів." },
            new() { Key = ModuleKeys.LabelsPrinting, Name = "Цінники та етикетки", Summary = "Шаблони й друк цінників." },
            new() { Key = ModuleKeys.BatchExpiry, Name = "Партії та терміни придатності", Summary = "Облік партій і контроль термінів." },
            new() { Key = ModuleKeys.AdvancedAnalytics, Name = "Розширена аналітика", Summary = "ABC, періоди, залежалі товари та експорт." },
            new() { Key = ModuleKeys.DirectorNetwork, Name = "Кабінет директора та мережа", Summary = "Хмарний кабінет директора й обмін між магазинами." },
            new() { Key = ModuleKeys.EExcise, Name = "еАкциз", Summary = "Документи еАкцизу в тестовому середовищі." },
            new() { Key = ModuleKeys.NativePrro, Name = "Native ПРРО", Summary = "Власний програмний РРО (потрібна ліцензія модуля)." }
        };

        /// <summary>
        /// async void, as WPF event handlers must be; the category load is awaited here so that it
        /// runs after the read loader is active and the view is marked loaded.
        /// </summary>
        private async void SettingsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unloaded deactivates the read loader; a view shown again needs it active, or no
            // category would ever load after the first visit.
            if (!_settingsReads.IsActive)
            {
                _settingsReads.Activate();
            }

            _loaded = true;
            await EnsureSelectedCategoryLoadedAsync();
        }

        /// <summary>
        /// Returns true when the user holds the permission; otherwise tells the user which action
        /// was refused and returns false.
        /// </summary>
        private bool RequirePermission(string permission, string action)
        {
            // The check runs against the user this view was created for, so a refusal names the
            // action in the user's language instead of failing silently.
            if (PermissionService.Has(_currentUser, permission))
            {
                return true;
            }

            // Both parts of the message go through LocalizationService.T, so the prefix and the
            // action text are translated separately and then joined with a closing full stop.
            MessageBox.Show(Window.GetWindow(this),
                LocalizationService.T("Недостатньо прав для дії: ") + LocalizationService.T(action) + ".",
                LocalizationService.T("Недостатньо прав"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // ---- Appearance ----

        private void LoadAppearanceSettings()
        {
            // While this flag is raised, the selection handlers of the interface mode, theme and
            // accent boxes return at once; without it, selecting the stored theme below would make
            // ThemePreset_OnSelectionChanged overwrite the saved colours with the preset palette.
            _loadingAppearance = true;
            try
            {
                // FillTagged leaves a box alone once it has items, so these calls add the options
                // only on the first load of the view.
                FillTagged(InterfaceModeComboBox, "Modern", "Сучасний", "Classic", "Класичний");
                FillTagged(ThemeComboBox, "Light", "Світла", "Dark", "Темна", "Contrast", "Контрастна");
                FillTagged(AccentComboBox, "Blue", "Синій", "Green", "Зелений", "Purple", "Фіолетовий", "Orange", "Помаранчевий");
                // Tags and captions are the same text here; the tag is compared with the stored
                // size written in invariant culture two lines below.
                FillTagged(FontSizeComboBox, "11", "11", "12", "12", "13", "13", "14", "14", "15", "15", "16", "16", "18", "18");
                FillTagged(ButtonSizeComboBox, "Compact", "Компактні", "Normal", "Звичайні", "Large", "Великі", "ExtraLarge", "Дуже великі");

                // If Load or any selection below throws, the catch shows the error in the status
                // line and the finally still lowers the flag.
                var settings = _appearanceService.Load();
                SelectComboItemByTag(InterfaceModeComboBox, AppearanceSettingsService.NormalizeInterfaceMode(settings.InterfaceMode));
                SelectComboItemByTag(ThemeComboBox, settings.Theme);
                SelectComboItemByTag(AccentComboBox, settings.Accent);
                // Invariant culture keeps the tag free of a culture decimal separator, so a stored
                // size of 14 becomes the tag "14".
                SelectComboItemByTag(FontSizeComboBox, settings.FontSize.ToString(CultureInfo.InvariantCulture));
                SelectComboItemByTag(ButtonSizeComboBox, settings.ButtonSize);
                BoldFontCheckBox.IsChecked = settings.BoldText;
                // The colour boxes get the stored palette, not a preset, because the flag keeps
                // the theme handler from running during this load.
                PopulateColorBoxes(settings);
                // Compares the stored mode with the mode the app is running in, so a mode saved
                // but not yet restarted is reported as pending.
                UpdateInterfaceModeRestartText(settings.InterfaceMode);
                AppearanceStatusText.Text = "Поточне оформлення: " + ThemeDisplay(settings.Theme) + ", кнопки " +
                                            ButtonSizeDisplay(settings.ButtonSize) + ".";
            }
            catch (Exception ex)
            {
                AppearanceStatusText.Text = "Не вдалося прочитати оформлення: " + ex.Message;
            }
            finally
            {
                // Lowered in finally so that a failed load cannot leave the selection handlers
                // muted for the rest of the session.
                _loadingAppearance = false;
            }
        }

        /// <summary>
        /// The interface mode is applied only at start, so the text says whether the chosen mode
        /// differs from the running one and therefore needs a restart.
        /// </summary>
        private void UpdateInterfaceModeRestartText(string mode)
        {
            // The guard covers calls that arrive before the text block exists, such as a selection
            // event fired while the view is still being built.
            if (InterfaceModeRestartText == null)
            {
                return;
            }

            // Normalizing first makes a stored value and the running mode comparable even when
            // they differ in form; the comparison also ignores case.
            string chosen = AppearanceSettingsService.NormalizeInterfaceMode(mode);
            InterfaceModeRestartText.Text = string.Equals(chosen, AppearanceSettingsService.ActiveInterfaceMode, StringComparison.OrdinalIgnoreCase)
                ? "Зараз працює " + InterfaceModeDisplay(chosen) + "."
                : "Обрано " + InterfaceModeDisplay(chosen) + ". Режим зміниться після збереження та перезапуску OutPOSt.";
        }

        private void InterfaceModeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selections made by LoadAppearanceSettings are not user choices and must not rewrite
            // the restart hint.
            if (_loadingAppearance)
            {
                return;
            }

            // "Modern" is the fallback tag when nothing is selected.
            UpdateInterfaceModeRestartText(SelectedTag(InterfaceModeComboBox, "Modern"));
        }

        /// <summary>
        /// A new theme or accent loads its preset palette into the editor; nothing is saved until
        /// Apply.
        /// </summary>
        private void ThemePreset_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler is shared by the theme and accent boxes and can fire while the view is
            // built, before the status text or the accent box exist.
            if (_loadingAppearance || AppearanceStatusText == null || AccentComboBox == null)
            {
                return;
            }

            // Both boxes are read whichever one changed, so the preset always matches the current
            // pair; Light and Blue are the fallbacks for a box with no selection.
            PopulateColorBoxes(AppearanceSettingsService.CreatePreset(SelectedTag(ThemeComboBox, "Light"), SelectedTag(AccentComboBox, "Blue")));
            AppearanceStatusText.Text = "Палітру теми завантажено в редактор. Натисніть «Застосувати», щоб зберегти її.";
        }

        /// <summary>
        /// The appearance panel has no permission check; any failure in reading, saving or applying
        /// lands in the catch.
        /// </summary>
        private void ApplyAppearanceButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Save runs before Apply, so a save failure leaves the running look untouched.
                var settings = ReadAppearanceFromControls();
                _appearanceService.Save(settings);
                _appearanceService.Apply(settings);
                // Refreshes the restart hint against the mode just saved, since the interface mode
                // itself only changes on restart.
                UpdateInterfaceModeRestartText(settings.InterfaceMode);
                // "0.#" drops a zero fraction, so a size of 14 reads "14" and 14.5 reads with the
                // current culture's decimal separator.
                AppearanceStatusText.Text = "Оформлення збережено: " + ThemeDisplay(settings.Theme) + ", шрифт " +
                                            settings.FontSize.ToString("0.#", CultureInfo.CurrentCulture) + ", кнопки " +
                                            ButtonSizeDisplay(settings.ButtonSize) + ".";
            }
            catch (Exception ex)
            {
                // The status line stays short while the reason goes into a warning box owned by
                // this window.
                AppearanceStatusText.Text = "Оформлення не збережено.";
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Оформлення", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Fills an empty combo box with items whose Tag is the stored value, given as pairs of
        /// tag and caption. A box that already has items is left as it is.
        /// </summary>
        private static void FillTagged(ComboBox box, params string[] tagsAndCaptions)
        {
            // Keeps the items from the first load; filling again on each visit would duplicate
            // them.
            if (box.Items.Count > 0)
            {
                return;
            }

            // Steps through the arguments two at a time as tag then caption; with an odd count the
            // trailing tag has no caption and is skipped, so four strings give two items.
            for (int i = 0; i + 1 < tagsAndCaptions.Length; i += 2)
            {
                // Only the caption is localized; the tag stays as given because it is what stored
                // settings are matched against.
                box.Items.Add(new ComboBoxItem { Tag = tagsAndCaptions[i], Content = LocalizationService.T(tagsAndCaptions[i + 1]) });
            }
        }

        // ---- Purchase posting and retail price rounding ----

        private void SavePurchasePostingButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Guarded by the purchase posting permission; a refusal shows its message and saves
            // nothing.
            if (!RequirePermission("purchases.post", "налаштування проведення закупівель")) return;
            try
            {
                // IsChecked == true treats an unchecked or indeterminate box as false; the current
                // user's id goes along with the values.
                new PurchasePostingSettingsRepository().Save(
                    AskPurchaseSettlementBox.IsChecked == true,
                    UseCurrentRetailPriceForExistingProductsBox.IsChecked == true,
                    _currentUser.Id);
                PurchasePostingStatusText.Text = "Налаштування проведення закупівель збережено.";
            }
            catch (Exception ex)
            {
                PurchasePostingStatusText.Text = "Не збережено: " + ex.Message;
            }
        }

        /// <summary>
        /// Rates of the purchase currencies against the accounting currency. An empty box removes
        /// the stored rate of that currency.
        /// </summary>
        private void PurchaseCurrencySettings_OnClick(object sender, RoutedEventArgs e)
        {
            // Uses the same permission as purchase posting.
            if (!RequirePermission("purchases.post", "налаштування курсів закупівлі")) return;
            try
            {
                var repository = new PurchaseCurrencySettingsRepository();
                // The accounting currency is excluded from the list below, since a rate of a
                // currency against itself is not asked for.
                string baseCode = AccountingCurrency.CurrentCode;
                // Stored rates are keyed by currency code; a code with no stored rate leaves rate
                // null and its box starts empty.
                var stored = repository.LoadRates(baseCode);
                var boxes = new Dictionary<string, TextBox>();
                var body = new StackPanel();
                body.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("Скільки одиниць облікової валюти коштує одиниця валюти закупівлі. Порожнє поле — курс не задано."), 13));
                foreach (string code in PurchaseCurrency.Codes.Where(x => x != baseCode))
                {
                    decimal? rate;
                    stored.TryGetValue(code, out rate);
                    // "0.######" shows up to six decimals without trailing zeros, so a stored 41.5
                    // shows as 41.5 with the current culture's separator.
                    var box = ReplenishmentUi.Input(rate.HasValue ? rate.Value.ToString("0.######", CultureInfo.CurrentCulture) : string.Empty);
                    boxes.Add(code, box);
                    ReplenishmentUi.Field(body, PurchaseCurrency.Label(code) + " → " + baseCode, box);
                }

                // The window is created before the buttons because their callbacks capture it to
                // set DialogResult.
                var window = new Window();
                var save = ReplenishmentUi.Button(LocalizationService.T("Зберегти"), () =>
                {
                    try
                    {
                        // Every listed currency gets an entry, so an emptied box is sent as null
                        // rather than being left out.
                        var rates = new Dictionary<string, decimal?>();
                        foreach (var pair in boxes)
                        {
                            // A blank box maps to null; other text goes to ReplenishmentUi.Number
                            // together with the currency code, and a parse failure is caught
                            // below.
                            rates.Add(pair.Key, string.IsNullOrWhiteSpace(pair.Value.Text)
                                ? (decimal?)null
                                : ReplenishmentUi.Number(pair.Value.Text, pair.Key));
                        }
                        // Setting DialogResult to true closes the modal window and makes
                        // ShowDialog return true.
                        repository.Save(baseCode, rates, _currentUser.Id);
                        window.DialogResult = true;
                    }
                    catch (Exception ex)
                    {
                        // DialogResult stays unset on an error, so the dialog remains open with
                        // the entered text for correction.
                        ReplenishmentUi.Error(window, ex);
                    }
                }, true);
                // IsDefault lets Enter press Save and IsCancel lets Escape press Cancel.
                save.IsDefault = true;
                var cancel = ReplenishmentUi.Button(LocalizationService.T("Скасувати"), () => window.DialogResult = false);
                cancel.IsCancel = true;
                window.Owner = Window.GetWindow(this);
                CatalogDialog.Setup(window, "Курси валют закупівлі", new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 520, 460, cancel, save);
                // Only a successful save reports in the posting panel; Cancel or closing the
                // window leaves the status as it was.
                if (window.ShowDialog() == true)
                {
                    PurchasePostingStatusText.Text = "Курси валют закупівлі збережено.";
                }
            }
            catch (Exception ex)
            {
                // Catches failures while building the dialog, such as reading the stored rates,
                // before any window is shown.
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Курси валют закупівлі", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void LoadRetailPriceSettings()
        {
            // The options list is assigned once; later loads only change the selection.
            if (RetailPriceRoundingComboBox.ItemsSource == null)
            {
                RetailPriceRoundingComboBox.ItemsSource = RetailPriceRoundingOptions;
            }

            var mode = _retailPriceSettingsService.Load();
            // A stored mode with no matching option leaves nothing selected, and Save then asks
            // the user to choose.
            RetailPriceRoundingComboBox.SelectedItem = RetailPriceRoundingOptions.FirstOrDefault(x => x.Mode == mode);
        }

        private void RetailPriceRoundingComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs while the panel is still being built, and with no selection.
            if (RetailPriceRoundingPreviewText == null || RetailPriceRoundingDescriptionText == null)
            {
                return;
            }

            var option = RetailPriceRoundingComboBox.SelectedItem as RetailPriceRoundingOption;
            RetailPriceRoundingDescriptionText.Text = option == null ? string.Empty : option.Description;
            // The preview runs two fixed sample prices through PricingRules.RoundRetailPrice with
            // the chosen mode and shows the results with two decimals, so the user sees the rule
            // before saving it.
            RetailPriceRoundingPreviewText.Text = option == null
                ? string.Empty
                : "Приклад: 5,69 → " + PricingRules.RoundRetailPrice(5.69m, option.Mode).ToString("N2", CultureInfo.CurrentCulture) +
                  " · 12,34 → " + PricingRules.RoundRetailPrice(12.34m, option.Mode).ToString("N2", CultureInfo.CurrentCulture);
        }

        private void SaveRetailPriceRoundingButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Rounding changes retail prices, so it needs the product editing permission.
            if (!RequirePermission("products.edit", "зміна округлення роздрібної ціни")) return;
            var option = RetailPriceRoundingComboBox.SelectedItem as RetailPriceRoundingOption;
            // Nothing selected means nothing to save; the user is asked to choose instead.
            if (option == null)
            {
                RetailPriceRoundingStatusText.Text = "Оберіть правило округлення.";
                return;
            }

            try
            {
                // Stores the mode only; the status text notes that it applies to new retail price
                // calculations.
                _retailPriceSettingsService.Save(option.Mode);
                RetailPriceRoundingStatusText.Text = "Збережено: " + option.Name + ". Правило діє для нових розрахунків роздрібної ціни.";
            }
            catch (Exception ex)
            {
                RetailPriceRoundingStatusText.Text = "Не збережено: " + ex.Message;
            }
        }

        // ---- Main menu ----

        private void LoadMainMenuSettings()
        {
            // Rebuilt from the stored order on each load, so the list matches what was saved and
            // never doubles on a repeat visit.
            var settings = _mainMenuSettingsService.Load();
            MainMenuOptions.Clear();
            foreach (string key in settings.OrderedKeys)
            {
                // IsAvailable records whether the section's module is on; IsVisible is the user's
                // stored choice for the section.
                MainMenuOptions.Add(new MainMenuOption
                {
                    Key = key,
                    Title = MainMenuTitle(key),
                    IsAvailable = MainMenuAvailable(key),
                    IsVisible = settings.IsVisible(key)
                });
            }

            // The item template is built once in code; a repeat load only refills MainMenuOptions,
            // which stays the bound source.
            if (MainMenuList.ItemsSource == null)
            {
                // One check box per section: its caption is the title, and Settings cannot be hidden.
                var check = new FrameworkElementFactory(typeof(CheckBox));
                // Each binding names a MainMenuOption property, so the check box shows the title,
                // writes ticks back to IsVisible and is enabled by CanChangeVisibility.
                check.SetBinding(ContentControl.ContentProperty, new Binding(nameof(MainMenuOption.Title)));
                // TwoWay makes a tick change IsVisible on the option, which
                // ShowAllMainMenuButton_OnClick and SaveMainMenuButton_OnClick read.
                check.SetBinding(ToggleButtonIsChecked, new Binding(nameof(MainMenuOption.IsVisible)) { Mode = BindingMode.TwoWay });
                check.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(MainMenuOption.CanChangeVisibility)));
                MainMenuList.ItemTemplate = new DataTemplate { VisualTree = check };
                MainMenuList.ItemsSource = MainMenuOptions;
            }

            // For example, twelve visible out of fifteen sections reads "Розділів у меню: 12 з
            // 15."
            MainMenuStatusText.Text = "Розділів у меню: " + MainMenuOptions.Count(x => x.IsVisible) + " з " + MainMenuOptions.Count + ".";
        }

        /// <summary>
        /// CheckBox inherits IsChecked from ToggleButton, so this property is the one the item
        /// template binds.
        /// </summary>
        private static readonly DependencyProperty ToggleButtonIsChecked = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty;

        /// <summary>
        /// Module keys carry MainMenuKeys.ModulePrefix; the rest of the key is looked up in
        /// ModuleDefinitions, so the prefix plus the BatchExpiry key gives that module's name from
        /// the table.
        /// </summary>
        private static string MainMenuTitle(string key)
        {
            if (key.StartsWith(MainMenuKeys.ModulePrefix, StringComparison.Ordinal))
            {
                string moduleKey = key.Substring(MainMenuKeys.ModulePrefix.Length);
                var definition = ModuleDefinitions.FirstOrDefault(x => x.Key == moduleKey);
                // A module key absent from the table shows its raw module key rather than failing.
                return definition == null ? moduleKey : definition.Name;
            }

            switch (key)
            {
                case MainMenuKeys.Dashboard: return LocalizationService.T("Головна");
                case MainMenuKeys.Sales: return LocalizationService.T("Продажі");
                case MainMenuKeys.Purchases: return LocalizationService.T("Закупівлі");
                case MainMenuKeys.InventoryWriteOff: return LocalizationService.T("Інвентаризація та списання");
                case MainMenuKeys.Products: return LocalizationService.T("Товари");
                case MainMenuKeys.Customers: return LocalizationService.T("Клієнти");
                case MainMenuKeys.Finance: return LocalizationService.T("Фінанси");
                case MainMenuKeys.Reports: return LocalizationService.T("Звіти");
                case MainMenuKeys.Modules: return LocalizationService.T("Модулі");
                case MainMenuKeys.ReserveCash: return LocalizationService.T("Резервна каса");
                case MainMenuKeys.NativePrro: return LocalizationService.T("Native ПРРО");
                case MainMenuKeys.EExcise: return LocalizationService.T("еАкциз");
                case MainMenuKeys.Fiscal: return LocalizationService.T("Checkbox ПРРО");
                case MainMenuKeys.MiniT400: return "MINI-T400ME";
                case MainMenuKeys.Settings: return LocalizationService.T("Налаштування");
                // An unknown key is shown as the key itself.
                default: return key;
            }
        }

        /// <summary>A module section is only reachable while its module is switched on.</summary>
        private static bool MainMenuAvailable(string key)
        {
            if (key.StartsWith(MainMenuKeys.ModulePrefix, StringComparison.Ordinal))
                return ModuleRuntime.IsEnabled(key.Substring(MainMenuKeys.ModulePrefix.Length));
            // These two sections have their own menu keys but still depend on their modules being
            // switched on.
            if (key == MainMenuKeys.NativePrro) return ModuleRuntime.IsEnabled(ModuleKeys.NativePrro);
            if (key == MainMenuKeys.EExcise) return ModuleRuntime.IsEnabled(ModuleKeys.EExcise);
            // Every other section is treated as available.
            return true;
        }

        /// <summary>
        /// Moves the selected section one place towards the top.
        /// </summary>
        private void MoveMainMenuUp_OnClick(object sender, RoutedEventArgs e)
        {
            MoveSelectedMainMenuOption(-1);
        }

        /// <summary>
        /// Moves the selected section one place towards the bottom.
        /// </summary>
        private void MoveMainMenuDown_OnClick(object sender, RoutedEventArgs e)
        {
            MoveSelectedMainMenuOption(1);
        }

        /// <summary>
        /// Shared by the up and down buttons; offset is -1 or +1.
        /// </summary>
        private void MoveSelectedMainMenuOption(int offset)
        {
            var option = MainMenuList.SelectedItem as MainMenuOption;
            if (option == null)
            {
                MainMenuStatusText.Text = "Оберіть розділ у списку.";
                return;
            }

            int index = MainMenuOptions.IndexOf(option);
            int target = index + offset;
            // Moving the first item up or the last item down gives a target outside the list, so
            // nothing moves and no message is shown.
            if (target < 0 || target >= MainMenuOptions.Count)
            {
                return;
            }

            // ObservableCollection.Move keeps the same item object, so the re-selection and scroll
            // below can use it.
            MainMenuOptions.Move(index, target);
            // Selection is set again so repeated clicks keep moving the same section.
            MainMenuList.SelectedItem = option;
            MainMenuList.ScrollIntoView(option);
            MainMenuStatusText.Text = "Порядок змінено. Натисніть «Зберегти».";
        }

        /// <summary>Restores the standard order; which sections are shown is kept.</summary>
        private void ResetMainMenu_OnClick(object sender, RoutedEventArgs e)
        {
            // Matches keys without regard to case and drops standard keys that have no option in
            // the list.
            var ordered = MainMenuKeys.All
                .Select(key => MainMenuOptions.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)))
                .Where(x => x != null)
                .ToList();
            // Each pass puts the next standard section at position i; sections whose keys are not
            // in MainMenuKeys.All end up after them in their previous relative order, so options
            // B, A, X with standard order A, B become A, B, X.
            for (int i = 0; i < ordered.Count; i++)
            {
                MainMenuOptions.Move(MainMenuOptions.IndexOf(ordered[i]), i);
            }

            // Only the order changes here; nothing is saved until Save.
            MainMenuStatusText.Text = "Стандартний порядок відновлено. Натисніть «Зберегти».";
        }

        /// <summary>
        /// Sets every option visible in memory; nothing is saved until Save.
        /// </summary>
        private void ShowAllMainMenuButton_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var option in MainMenuOptions)
            {
                option.IsVisible = true;
            }

            MainMenuStatusText.Text = "Усі розділи позначено видимими. Натисніть «Зберегти».";
        }

        /// <summary>
        /// Saves whatever the list shows now, including unsaved moves and ticks; no permission
        /// check runs here.
        /// </summary>
        private void SaveMainMenuButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var settings = new MainMenuSettings();
                // The order is taken from the list as arranged on screen.
                settings.SetOrder(MainMenuOptions.Select(x => x.Key));
                foreach (var option in MainMenuOptions)
                {
                    settings.SetVisible(option.Key, option.IsVisible);
                }

                _mainMenuSettingsService.Save(settings);
                // The status tells the user the menu changes after restarting OutPOSt.
                MainMenuStatusText.Text = "Головне меню збережено. Зміни з’являться після перезапуску OutPOSt.";
            }
            catch (Exception ex)
            {
                MainMenuStatusText.Text = "Не збережено: " + ex.Message;
            }
        }

        // ---- Stock control ----

        private void LoadNegativeStockSettings()
        {
            // Items are added once from the enum values in declaration order; each tag is the
            // value's name, so it can be parsed back into the enum.
            if (NegativeStockPolicyBox.Items.Count == 0)
            {
                foreach (NegativeStockPolicy policy in Enum.GetValues(typeof(NegativeStockPolicy)))
                {
                    NegativeStockPolicyBox.Items.Add(new ComboBoxItem { Tag = policy.ToString(), Content = NegativeStockControlRepository.PolicyTitle(policy) });
                }
            }

            try
            {
                // If reading fails, the catch shows the error and the policy box keeps its
                // previous selection.
                var settings = _negativeStockControlRepository.GetSettings();
                SelectComboItemByTag(NegativeStockPolicyBox, settings.Policy.ToString());
                ShowStockForecastBox.IsChecked = settings.ShowCartForecast;
                // The change time is converted to local time and formatted as day, month, year,
                // hours and minutes; the author's name is added only when present, and with no
                // change time the line is empty.
                StockControlStatusText.Text = settings.UpdatedAt.HasValue
                    ? "Змінено " + settings.UpdatedAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") +
                      (string.IsNullOrWhiteSpace(settings.UpdatedByName) ? string.Empty : " · " + settings.UpdatedByName)
                    : string.Empty;
            }
            catch (Exception ex)
            {
                StockControlStatusText.Text = "Не вдалося прочитати контроль залишків: " + ex.Message;
            }
        }

        /// <summary>
        /// Reads the selected tag back into the enum; no selection or a tag that does not parse
        /// both give Monitor.
        /// </summary>
        private static NegativeStockPolicy SelectedNegativeStockPolicy(ComboBox box)
        {
            NegativeStockPolicy policy;
            return Enum.TryParse(SelectedTag(box, "Monitor"), out policy) ? policy : NegativeStockPolicy.Monitor;
        }

        private void NegativeStockPolicyBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Can fire while the panel is being built, before the description text exists.
            if (NegativeStockPolicyDescriptionText == null)
            {
                return;
            }

            switch (SelectedNegativeStockPolicy(NegativeStockPolicyBox))
            {
                case NegativeStockPolicy.Warn:
                    NegativeStockPolicyDescriptionText.Text = "Продавець бачить попередження й підтверджує продаж понад залишок; випадок записується в журнал.";
                    break;
                case NegativeStockPolicy.Block:
                    NegativeStockPolicyDescriptionText.Text = "Продаж понад залишок заборонено, крім товарів і груп із винятків.";
                    break;
                case NegativeStockPolicy.AdminOverride:
                    NegativeStockPolicyDescriptionText.Text = "Продаж понад залишок проходить лише після PIN-коду адміністратора.";
                    break;
                // Monitor and any value not listed above share this description.
                default:
                    NegativeStockPolicyDescriptionText.Text = "Продаж проходить без зупинки, а кожен випадок записується в журнал.";
                    break;
            }
        }

        private void SaveStockControlButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Configuring the negative stock policy needs its own permission.
            if (!RequirePermission("sales.negative_stock_configure", "налаштування продажу понад залишок")) return;
            try
            {
                var policy = SelectedNegativeStockPolicy(NegativeStockPolicyBox);
                // The settings object is built fresh from the two controls; the user's id goes
                // along with it.
                _negativeStockControlRepository.SaveSettings(new NegativeStockSettings
                {
                    Policy = policy,
                    ShowCartForecast = ShowStockForecastBox.IsChecked == true
                }, _currentUser.Id);
                StockControlStatusText.Text = "Збережено: " + NegativeStockControlRepository.PolicyTitle(policy) + ".";
            }
            catch (Exception ex)
            {
                StockControlStatusText.Text = "Не збережено: " + ex.Message;
            }
        }

        /// <summary>
        /// Products and groups that may be sold below zero whatever the policy: a list with adding
        /// by product code or group name, and switching an exception on or off.
        /// </summary>
        private void ManageStockExceptionsButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Same permission as the policy itself; a refusal means the window is never built.
            if (!RequirePermission("sales.negative_stock_configure", "винятки продажу понад залишок")) return;
            // The window is created first because the callbacks below capture it, both as the
            // owner of the questions they ask and for error display.
            var window = new Window { Owner = Window.GetWindow(this) };
            // Column specs come in threes: header, bound property of the exception row and width,
            // where "*" shares the remaining width.
            var grid = ReplenishmentUi.Table("NegativeStockExceptions",
                "Тип", "ScopeDisplay", "90", "Товар або група", "TargetName", "*", "Причина", "Reason", "*",
                "Стан", "ActiveDisplay", "90", "Автор", "CreatedByName", "130");
            // Reassigns ItemsSource with a fresh list from the repository, so each change shows at
            // once.
            Action reload = () => grid.ItemsSource = _negativeStockControlRepository.GetExceptions();
            Action<string> add = scope =>
            {
                try
                {
                    // The scope string is passed straight to SaveException; "Product" looks up a
                    // product, anything else a group.
                    bool product = scope == "Product";
                    // AskText returns null on cancel or blank input, and the add then ends without
                    // a message.
                    string target = AskText(window, product ? "Виняток для товару" : "Виняток для групи",
                        product ? "Штрихкод або внутрішній код товару" : "Назва групи товарів");
                    if (target == null) return;
                    // A product is matched exactly by barcode or internal code; a group by name
                    // ignoring case in the current culture, taking the first match; a miss throws
                    // and is shown by the catch below.
                    long targetId = product
                        ? (new ProductRepository().GetByBarcodeOrCodeExact(target)?.Id
                           ?? throw new InvalidOperationException(LocalizationService.T("Товар не знайдено.")))
                        : (new ProductRepository().GetCategories().FirstOrDefault(x => string.Equals(x.Name, target, StringComparison.CurrentCultureIgnoreCase))?.Id
                           ?? throw new InvalidOperationException(LocalizationService.T("Групу не знайдено.")));
                    // A null reason means the user cancelled, so nothing is saved.
                    string reason = BatchDialogs.Reason(window, "Причина винятку", "Чому цей товар або групу можна продавати понад залишок?");
                    if (reason == null) return;
                    _negativeStockControlRepository.SaveException(scope, targetId, reason, _currentUser.Id);
                    reload();
                }
                catch (Exception ex)
                {
                    ReplenishmentUi.Error(window, ex);
                }
            };
            var addProduct = ReplenishmentUi.Button(LocalizationService.T("Додати товар"), () => add("Product"));
            var addCategory = ReplenishmentUi.Button(LocalizationService.T("Додати групу"), () => add("Category"));
            // Flips the active flag of the selected exception; with nothing selected the button
            // does nothing.
            var toggle = ReplenishmentUi.Button(LocalizationService.T("Увімкнути / вимкнути"), () =>
            {
                var selected = grid.SelectedItem as NegativeStockException;
                if (selected == null) return;
                try
                {
                    _negativeStockControlRepository.SetExceptionActive(selected.Id, !selected.IsActive, _currentUser.Id);
                    reload();
                }
                catch (Exception ex)
                {
                    ReplenishmentUi.Error(window, ex);
                }
            });
            var close = ReplenishmentUi.Button(LocalizationService.T("Закрити"), window.Close);
            // IsCancel lets Escape close the window.
            close.IsCancel = true;
            try
            {
                // Loads the list before the window is shown; if that fails the error is shown on
                // this view and the window is never opened.
                reload();
            }
            catch (Exception ex)
            {
                ReplenishmentUi.Error(this, ex);
                return;
            }

            CatalogDialog.Setup(window, "Винятки продажу понад залишок", grid, 900, 520, addProduct, addCategory, toggle, close);
            window.ShowDialog();
        }

        /// <summary>Asks for one line of text; null when the user cancels or leaves it empty.</summary>
        private static string AskText(Window owner, string title, string label)
        {
            // The owner is set only when the given window is already loaded, because WPF rejects
            // an owner that has not been shown.
            var window = new Window();
            if (owner != null && owner.IsLoaded) window.Owner = owner;
            var box = ReplenishmentUi.Input(string.Empty);
            var body = new StackPanel();
            ReplenishmentUi.Field(body, LocalizationService.T(label), box);
            // OK with blank text sets DialogResult to false, so it closes like Cancel and the
            // method returns null.
            var ok = ReplenishmentUi.Button(LocalizationService.T("Далі"), () => window.DialogResult = !string.IsNullOrWhiteSpace(box.Text), true);
            ok.IsDefault = true;
            var cancel = ReplenishmentUi.Button(LocalizationService.T("Скасувати"), () => window.DialogResult = false);
            cancel.IsCancel = true;
            CatalogDialog.Setup(window, title, body, 460, 220, cancel, ok);
            // Focus waits for Loaded because the text box is not yet part of a shown window when
            // this line runs.
            window.Loaded += (s, e) => box.Focus();
            // Trimmed text is returned, so surrounding spaces never reach the product or group
            // lookup.
            return window.ShowDialog() == true ? box.Text.Trim() : null;
        }

        /// <summary>
        /// Opens the incident log modally over this window, behind the same permission as the
        /// policy.
        /// </summary>
        private void OpenNegativeStockIncidentsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("sales.negative_stock_configure", "журнал продажів понад залишок")) return;
            new NegativeStockIncidentsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        // ---- Modules ----

        private void LoadModuleSettings()
        {
            try
            {
                // A failure reading module settings skips the whole list and shows the error in
                // the status line.
                var settings = _moduleSettingsService.Load();
                string licensedModules = null;
                try
                {
                    // License?.Modules leaves licensedModules null when the status has no licence.
                    licensedModules = _licenseService.GetStatus().License?.Modules;
                }
                catch (Exception)
                {
                    // Without a readable licence Native PRRO is simply not offered.
                }

                ModuleOptions.Clear();
                foreach (var definition in ModuleDefinitions)
                {
                    // Only Native PRRO needs a licence check; every other module counts as
                    // licensed.
                    bool licensed = definition.Key != ModuleKeys.NativePrro || NativePrroLicensePolicy.AllowsModules(licensedModules);
                    // In the Lite edition no module is available, whatever the licence says.
                    bool available = !LiteEdition.Enabled && licensed;
                    // Enabled requires availability, so a module stored as on but now unavailable
                    // shows as off and is not saved again as on.
                    ModuleOptions.Add(new ModuleOption
                    {
                        Definition = definition,
                        Enabled = available && settings.IsEnabled(definition.Key),
                        IsAvailable = available,
                        AvailabilityMessage = LiteEdition.Enabled
                            ? LocalizationService.T("Модулі доступні у повній версії OutPOSt.")
                            : licensed ? string.Empty : LocalizationService.T("Потрібна ліцензія модуля.")
                    });
                }

                // Counts come from the options just built, for example "3 з 10" with three modules
                // on.
                ModuleStatusText.Text = "Увімкнено модулів: " + ModuleOptions.Count(x => x.Enabled) + " з " + ModuleOptions.Count +
                                        ". Зміни набувають чинності після перезапуску OutPOSt.";
            }
            catch (Exception ex)
            {
                ModuleStatusText.Text = "Не вдалося прочитати модулі: " + ex.Message;
            }
        }

        private void SaveModulesButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Reserved for super admins; anyone else gets no message and nothing is saved.
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            try
            {
                // A new settings object is filled only with modules that are available and ticked.
                var settings = new ModuleSettings();
                foreach (var option in ModuleOptions.Where(x => x.IsAvailable && x.Enabled))
                {
                    var dependency = option.Definition.DependencyKey;
                    // A module is saved only if its dependency is also available and ticked; for
                    // example Auto replenishment without Supplier orders throws here, and since
                    // the throw comes before Save, nothing is stored.
                    if (dependency != null && !ModuleOptions.Any(x => x.Key == dependency && x.IsAvailable && x.Enabled))
                    {
                        throw new InvalidOperationException("Модуль «" + option.Name + "» потребує модуля «" + option.Definition.DependencyName + "».");
                    }

                    settings.SetEnabled(option.Key, true);
                }

                _moduleSettingsService.Save(settings);
                // The audit entry lists the keys that ended up enabled in the saved settings,
                // joined by commas.
                SecurityAudit.SensitiveAction(_currentUser, "ModulesSaved",
                    string.Join(",", ModuleOptions.Where(x => settings.IsEnabled(x.Key)).Select(x => x.Key)));
                ModuleStatusText.Text = "Модулі збережено. Перезапустіть OutPOSt, щоб застосувати зміни.";
            }
            catch (Exception ex)
            {
                ModuleStatusText.Text = "Не збережено: " + ex.Message;
            }
        }

        private void DisableAllModulesButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Same super admin rule as saving; the confirmation defaults to No.
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            if (MessageBox.Show(Window.GetWindow(this),
                    "Вимкнути всі модулі?\n\nСтворені документи не видаляються; розділи модулів зникнуть після перезапуску.",
                    "Модулі", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Saves a fresh settings object in which no module is switched on.
                _moduleSettingsService.Save(new ModuleSettings());
                SecurityAudit.SensitiveAction(_currentUser, "ModulesDisabled", null);
                // Reloads the list so the check boxes reflect the saved state; the status line is
                // written afterwards because the reload writes its own count there.
                LoadModuleSettings();
                ModuleStatusText.Text = "Усі модулі вимкнено. Перезапустіть OutPOSt, щоб застосувати зміни.";
            }
            catch (Exception ex)
            {
                ModuleStatusText.Text = "Не збережено: " + ex.Message;
            }
        }

        /// <summary>Adds a local warehouse of this shop, for transfers between warehouses.</summary>
        private void WarehouseSetupButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Adding a warehouse needs the inventory viewing permission.
            if (!RequirePermission("inventory.view", "налаштування складів")) return;
            try
            {
                var repository = new StockTransferRepository();
                // The current warehouse names are shown in the prompt so the user can see what
                // already exists.
                string existing = string.Join(", ", repository.GetWarehouses().Select(x => x.Name));
                string name = BatchDialogs.Reason(Window.GetWindow(this), "Новий склад",
                    "Склади: " + existing + ".\nУкажіть назву нового локального складу.");
                // A null answer means the user cancelled.
                if (name == null) return;
                // Failures, such as a name the repository refuses, are shown by the catch without
                // changing the status line.
                repository.CreateWarehouse(name, _currentUser.Id);
                ModuleStatusText.Text = "Склад «" + name + "» створено.";
            }
            catch (Exception ex)
            {
                ReplenishmentUi.Error(this, ex);
            }
        }

        // ---- MINI-T400ME ----

        private void LoadMiniT400Settings()
        {
            // All five fixed-option boxes are filled together under one guard, so the payment type
            // loop, which has no check of its own, never adds its items twice.
            if (MiniT400BaudComboBox.Items.Count == 0)
            {
                foreach (int rate in MiniT400SettingsService.GetSupportedBaudRates())
                    MiniT400BaudComboBox.Items.Add(new ComboBoxItem { Tag = rate.ToString(CultureInfo.InvariantCulture), Content = rate.ToString(CultureInfo.InvariantCulture) });
                FillTagged(MiniT400ParityComboBox, "None", "None", "Even", "Even", "Odd", "Odd", "Mark", "Mark", "Space", "Space");
                FillTagged(MiniT400StopBitsComboBox, "1", "1", "2", "2");
                // Only one tax group is offered; it is selected below and saving writes the
                // non-excisable group regardless.
                FillTagged(MiniT400TaxGroupComboBox, "0", "A · непідакцизна");
                // Captions count from 1: the minimum programmable type is "Програмований тип 1",
                // the next one 2, and so on up to the maximum.
                for (int type = MiniT400Settings.MinimumProgrammablePaymentType; type <= MiniT400Settings.MaximumProgrammablePaymentType; type++)
                    MiniT400DebtPaymentTypeComboBox.Items.Add(new ComboBoxItem
                    {
                        Tag = type.ToString(CultureInfo.InvariantCulture),
                        Content = LocalizationService.T("Програмований тип ") + (type - MiniT400Settings.MinimumProgrammablePaymentType + 1)
                    });
            }

            var settings = _miniT400SettingsService.Load();
            // Passing the saved port keeps it in the list even when the port is not present right
            // now.
            FillMiniT400Ports(settings.PortName);
            MiniT400EnabledCheckBox.IsChecked = settings.Enabled;
            MiniT400FiscalizeSalesCheckBox.IsChecked = settings.FiscalizeSales;
            MiniT400ShowSalesFiscalStatusCheckBox.IsChecked = settings.ShowSalesFiscalStatus;
            MiniT400AskXReportCheckBox.IsChecked = settings.AskXReportOnShiftOpen;
            MiniT400AskZReportCheckBox.IsChecked = settings.AskZReportOnShiftClose;
            MiniT400DisableQuantityCheckBox.IsChecked = settings.DisableRroQuantityAccounting;
            MiniT400VerifyProductWritesCheckBox.IsChecked = settings.VerifyProductWrites;
            MiniT400AutoPurchaseProductsCheckBox.IsChecked = settings.AutoSyncPurchaseProducts;
            // Baud rate and payment type are matched by invariant-culture tags, as the items were
            // created with them.
            SelectComboItemByTag(MiniT400BaudComboBox, settings.BaudRate.ToString(CultureInfo.InvariantCulture));
            SelectComboItemByTag(MiniT400ParityComboBox, MiniT400SettingsService.NormalizeParity(settings.Parity));
            // Any stop bits value other than 2 is shown as 1.
            SelectComboItemByTag(MiniT400StopBitsComboBox, settings.StopBits == 2 ? "2" : "1");
            SelectComboItemByTag(MiniT400TaxGroupComboBox, "0");
            SelectComboItemByTag(MiniT400DebtPaymentTypeComboBox, settings.DebtPaymentType.ToString(CultureInfo.InvariantCulture));
            MiniT400CashierNumberBox.Text = settings.CashierNumber.ToString(CultureInfo.InvariantCulture);
            MiniT400DepartmentBox.Text = settings.Department.ToString(CultureInfo.InvariantCulture);

            // Passwords are shown only to users who may change them.
            if (PermissionService.Has(_currentUser, "rro.minit400.manage"))
            {
                var secrets = _miniT400SettingsService.LoadSecrets();
                // Zero is shown as an empty box, matching ParsePassword, which reads an empty box
                // back as zero.
                MiniT400CashierPasswordBox.Password = secrets.CashierPassword == 0 ? string.Empty : secrets.CashierPassword.ToString(CultureInfo.InvariantCulture);
                MiniT400ReportPasswordBox.Password = secrets.ReportPassword == 0 ? string.Empty : secrets.ReportPassword.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // Without the permission the boxes are cleared, so no password from an earlier
                // user stays on screen.
                MiniT400CashierPasswordBox.Password = string.Empty;
                MiniT400ReportPasswordBox.Password = string.Empty;
            }

            // The status line summarises the stored state and says the link has not been checked
            // yet.
            MiniT400ConnectionStatusText.Text = (settings.Enabled ? "Інтеграцію увімкнено" : "Інтеграцію вимкнено") +
                (string.IsNullOrWhiteSpace(settings.PortName) ? " · порт не обрано" : " · " + settings.PortName + " @ " + settings.BaudRate) +
                ". Зв’язок ще не перевірено.";
        }

        /// <summary>The ports Windows reports, plus the saved one even while it is absent.</summary>
        private void FillMiniT400Ports(string selected)
        {
            // Saved port names are compared ignoring case.
            var ports = MiniT400ProtocolClient.GetPortNames().ToList();
            if (!string.IsNullOrWhiteSpace(selected) && !ports.Contains(selected, StringComparer.OrdinalIgnoreCase))
            {
                // The missing saved port goes first; for a saved COM5 while Windows reports COM1
                // and COM3, the list becomes COM5, COM1, COM3.
                ports.Insert(0, selected);
            }

            // The list is rebuilt on every call, so refreshing does not duplicate ports.
            MiniT400PortComboBox.Items.Clear();
            foreach (string port in ports)
            {
                MiniT400PortComboBox.Items.Add(new ComboBoxItem { Tag = port, Content = port });
            }

            // With no saved port nothing is selected.
            if (!string.IsNullOrWhiteSpace(selected))
            {
                SelectComboItemByTag(MiniT400PortComboBox, selected);
            }
        }

        private void RefreshMiniT400PortsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The current selection is passed as the port to keep, so it survives the refresh
                // even if the device is unplugged.
                FillMiniT400Ports(SelectedTag(MiniT400PortComboBox, string.Empty));
                MiniT400ConnectionStatusText.Text = "Знайдено COM-портів: " + MiniT400PortComboBox.Items.Count + ".";
            }
            catch (Exception ex)
            {
                MiniT400ConnectionStatusText.Text = "Не вдалося отримати список портів: " + ex.Message;
            }
        }

        /// <summary>
        /// Asks every port with the read-only identification commands and puts the first answering
        /// port and serial profile into the form; nothing is saved until Save.
        /// </summary>
        private async void FindMiniT400Button_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("rro.minit400.manage", "пошук MINI-T400ME")) return;
            // Disabled for the whole search so it cannot start twice.
            FindMiniT400Button.IsEnabled = false;
            MiniT400ConnectionStatusText.Text = "Шукаю MINI-T400ME на COM-портах…";
            try
            {
                // Probing runs on a worker thread so the window stays responsive while each port
                // is tried.
                var results = await Task.Run(() => _miniT400Service.ProbePorts());
                // The first successful result wins even if several ports answer.
                var found = results.FirstOrDefault(x => x.Success);
                if (found == null)
                {
                    // An empty result list means Windows reported no ports; otherwise the ports
                    // existed but none answered.
                    MiniT400ConnectionStatusText.Text = results.Count == 0
                        ? "✕ У Windows немає доступного COM-порту."
                        : "✕ MINI-T400ME не відповів на жодному порту.";
                    return;
                }

                // Rebuilds the port list with the found port kept and selected, then sets its
                // serial profile in the other boxes.
                FillMiniT400Ports(found.PortName);
                SelectComboItemByTag(MiniT400BaudComboBox, found.BaudRate.ToString(CultureInfo.InvariantCulture));
                SelectComboItemByTag(MiniT400ParityComboBox, MiniT400SettingsService.NormalizeParity(found.Parity));
                SelectComboItemByTag(MiniT400StopBitsComboBox, found.StopBits == 2 ? "2" : "1");
                MiniT400ConnectionStatusText.Text = "✓ " + found.Display + ". Натисніть «Зберегти».";
            }
            catch (Exception ex)
            {
                MiniT400ConnectionStatusText.Text = "✕ Помилка пошуку: " + ex.Message;
            }
            finally
            {
                // Re-enabled only for a user who still holds the permission.
                FindMiniT400Button.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            }
        }

        private void SaveMiniT400SettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("rro.minit400.manage", "зміна налаштувань MINI-T400ME")) return;
            try
            {
                // Starts from the stored settings so fields that have no control on this form keep
                // their saved values.
                var settings = _miniT400SettingsService.Load();
                settings.Enabled = MiniT400EnabledCheckBox.IsChecked == true;
                settings.FiscalizeSales = MiniT400FiscalizeSalesCheckBox.IsChecked == true;
                settings.ShowSalesFiscalStatus = MiniT400ShowSalesFiscalStatusCheckBox.IsChecked == true;
                settings.AskXReportOnShiftOpen = MiniT400AskXReportCheckBox.IsChecked == true;
                settings.AskZReportOnShiftClose = MiniT400AskZReportCheckBox.IsChecked == true;
                settings.DisableRroQuantityAccounting = MiniT400DisableQuantityCheckBox.IsChecked == true;
                settings.VerifyProductWrites = MiniT400VerifyProductWritesCheckBox.IsChecked == true;
                settings.AutoSyncPurchaseProducts = MiniT400AutoPurchaseProductsCheckBox.IsChecked == true;
                settings.PortName = SelectedTag(MiniT400PortComboBox, string.Empty);
                // 115200 is used when no baud rate is selected; ReplenishmentUi.Integer receives
                // the field name along with the text.
                settings.BaudRate = ReplenishmentUi.Integer(SelectedTag(MiniT400BaudComboBox, "115200"), "Швидкість");
                settings.Parity = SelectedTag(MiniT400ParityComboBox, "None");
                settings.StopBits = SelectedTag(MiniT400StopBitsComboBox, "1") == "2" ? 2 : 1;
                settings.CashierNumber = ReplenishmentUi.Integer(MiniT400CashierNumberBox.Text, "Номер касира");
                settings.Department = ReplenishmentUi.Integer(MiniT400DepartmentBox.Text, "Відділ");
                // With no payment type selected, the default debt payment type is used.
                settings.DebtPaymentType = ReplenishmentUi.Integer(SelectedTag(MiniT400DebtPaymentTypeComboBox, MiniT400Settings.DefaultDebtPaymentType.ToString(CultureInfo.InvariantCulture)), "Тип оплати боргу");
                settings.TaxGroup = MiniT400Settings.NonExcisableTaxGroup;
                // Passwords are parsed before anything is stored, so a non-numeric password aborts
                // the save.
                var secrets = new MiniT400Secrets
                {
                    CashierPassword = ParsePassword(MiniT400CashierPasswordBox.Password, "Пароль касира"),
                    ReportPassword = ParsePassword(MiniT400ReportPasswordBox.Password, "Пароль звітів")
                };
                // Validation runs before either write, so settings it rejects leave both the
                // secrets and the settings unchanged.
                MiniT400SettingsService.Validate(settings);
                // Secrets are written before the settings.
                _miniT400SettingsService.SaveSecrets(secrets);
                _miniT400SettingsService.Save(settings);
                // A saved but disabled integration is reported as switched off.
                MiniT400ConnectionStatusText.Text = "Налаштування MINI-T400ME збережено" + (settings.Enabled ? "." : " · інтеграцію вимкнено.");
            }
            catch (Exception ex)
            {
                MiniT400ConnectionStatusText.Text = "Не збережено: " + ex.Message;
            }
        }

        /// <summary>Device passwords are numbers; an empty box means no password (0).</summary>
        private static uint ParsePassword(string text, string name)
        {
            // Blank text means no password and becomes zero.
            if (string.IsNullOrWhiteSpace(text)) return 0;
            uint value;
            // NumberStyles.None accepts digits only after trimming, so "0042" gives 42, while a
            // sign, inner spaces or a value above 4294967295 fails and throws with the field name.
            if (!uint.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value))
                throw new InvalidOperationException(LocalizationService.T("Вкажіть числовий пароль у полі") + " «" + name + "».");
            return value;
        }

        private async void TestMiniT400Button_OnClick(object sender, RoutedEventArgs e)
        {
            // Testing the link needs the same permission as saving the device settings.
            if (!RequirePermission("rro.minit400.manage", "перевірка зв’язку з MINI-T400ME")) return;
            TestMiniT400Button.IsEnabled = false;
            MiniT400ConnectionStatusText.Text = "Перевіряю зв’язок (лише інформаційні команди)…";
            try
            {
                // TestConnection runs on a worker thread; its status feeds the summary below.
                var status = await Task.Run(() => _miniT400Service.TestConnection());
                // The device signature falls back to the model name when empty, and a service
                // message is added only when present.
                MiniT400ConnectionStatusText.Text = "✓ " + (string.IsNullOrWhiteSpace(status.Signature) ? "MINI-T400ME" : status.Signature) +
                    " · зміна " + (status.ShiftOpen ? "відкрита" : "закрита") +
                    " · останній чек " + status.LastClosedReceiptNumber +
                    " · " + status.ResponseTimeMs + " мс" +
                    (string.IsNullOrWhiteSpace(status.Message) ? string.Empty : " · " + status.Message);
            }
            catch (Exception ex)
            {
                MiniT400ConnectionStatusText.Text = "✕ Немає зв’язку: " + ex.Message;
            }
            finally
            {
                // Re-enabled only for a user who still holds the permission.
                TestMiniT400Button.IsEnabled = PermissionService.Has(_currentUser, "rro.minit400.manage");
            }
        }

        // ---- Network and cloud ----

        /// <summary>
        /// A range of completed days ending yesterday: history stops the day before today, which
        /// the regular sync sends.
        /// </summary>
        private void SetCloudBackfillRange(int days)
        {
            // Yesterday is the last day of the range because today is not yet a completed day.
            DateTime to = DateTime.Today.AddDays(-1);
            CloudBackfillToDatePicker.SelectedDate = to;
            // The range ends yesterday and spans days days: 1 gives from equal to to, 7 starts six
            // days before yesterday; Math.Max keeps zero or negative input at one day.
            CloudBackfillFromDatePicker.SelectedDate = to.AddDays(1 - Math.Max(1, days));
        }

        /// <summary>
        /// Fills the date pickers; nothing is sent until Run.
        /// </summary>
        private void CloudBackfillYesterdayButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetCloudBackfillRange(1);
        }

        /// <summary>
        /// Fills a seven-day range ending yesterday.
        /// </summary>
        private void CloudBackfillSevenDaysButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetCloudBackfillRange(7);
        }

        /// <summary>
        /// Fills a thirty-day range ending yesterday.
        /// </summary>
        private void CloudBackfillThirtyDaysButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetCloudBackfillRange(30);
        }

        /// <summary>
        /// DateTime.MinValue stands in for an empty picker, so either empty picker fails the read
        /// with a prompt in the status line.
        /// </summary>
        private bool TryReadCloudBackfillRange(out DateTime from, out DateTime to)
        {
            from = CloudBackfillFromDatePicker.SelectedDate ?? DateTime.MinValue;
            to = CloudBackfillToDatePicker.SelectedDate ?? DateTime.MinValue;
            if (from == DateTime.MinValue || to == DateTime.MinValue)
            {
                NetworkFoundationStatusText.Text = "Оберіть початкову й кінцеву дати.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reserved for super admins; others get no response.
        /// </summary>
        private async void PreviewCloudBackfillButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser?.IsSuperAdmin != true) return;
            DateTime from, to;
            if (!TryReadCloudBackfillRange(out from, out to)) return;
            PreviewCloudBackfillButton.IsEnabled = false;
            NetworkFoundationStatusText.Text = "Рахую дні для відновлення…";
            try
            {
                // The preview is computed on a worker thread so the window stays responsive.
                CloudBackfillPreview preview = await Task.Run(() => _cloudSyncService.PreviewBackfill(from, to));
                // Pending dates are listed only when there are any, and at most the first ten are
                // shown.
                NetworkFoundationStatusText.Text = "Днів: " + preview.DayCount + " · очікують передачі: " + preview.PendingDayCount +
                    " · чеків: " + preview.ReceiptCount + " · продажі: " + preview.SalesTotal.ToString("N2", CultureInfo.CurrentCulture) +
                    " · закупівлі: " + preview.PurchaseTotal.ToString("N2", CultureInfo.CurrentCulture) +
                    (preview.PendingDates.Count == 0 ? string.Empty : " · " + string.Join(", ", preview.PendingDates.Take(10)));
            }
            catch (Exception ex)
            {
                NetworkFoundationStatusText.Text = "✕ " + ex.Message;
            }
            finally
            {
                PreviewCloudBackfillButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reserved for super admins; the range must be complete before anything is asked.
        /// </summary>
        private async void RunCloudBackfillButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser?.IsSuperAdmin != true) return;
            DateTime from, to;
            if (!TryReadCloudBackfillRange(out from, out to)) return;
            // Force re-sends days already confirmed, and the confirmation text says so.
            bool force = CloudBackfillForceCheckBox.IsChecked == true;
            // The question defaults to No, so pressing Enter does not start a transfer.
            if (MessageBox.Show(Window.GetWindow(this),
                    "Передати в кабінет директора дні з " + from.ToString("dd.MM.yyyy") + " до " + to.ToString("dd.MM.yyyy") + "?" +
                    (force ? "\n\nУже підтверджені дні буде передано повторно." : string.Empty),
                    "Відновлення історії", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            RunCloudBackfillButton.IsEnabled = false;
            NetworkFoundationStatusText.Text = "Передаю історію…";
            try
            {
                // CancellationToken.None means the transfer cannot be stopped from this view once
                // started.
                SyncRunResult result = await _cloudSyncService.BackfillRangeAsync(from, to, force, CancellationToken.None);
                NetworkFoundationStatusText.Text = (result.Performed ? "✓ " : "✕ ") + result.Message;
                // The network panel is refreshed after the transfer so its counts reflect the days
                // just sent.
                await RefreshNetworkFoundationAsync();
            }
            catch (Exception ex)
            {
                NetworkFoundationStatusText.Text = "✕ " + ex.Message;
            }
            finally
            {
                RunCloudBackfillButton.IsEnabled = true;
            }
        }

        private async void EnrollCloudDeviceButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Reserved for super admins.
            if (_currentUser?.IsSuperAdmin != true) return;
            string code = CloudEnrollmentCodeText.Text;
            EnrollCloudDeviceButton.IsEnabled = false;
            CloudSyncStatusText.Text = "Підключаю ПК до кабінету директора…";
            try
            {
                // The audit entry is written before the enrollment call, so a failed attempt is
                // still recorded.
                SecurityAudit.SensitiveAction(_currentUser, "CloudDeviceEnroll", null);
                CloudEnrollmentResult result = await _cloudSyncService.EnrollAsync(code, CancellationToken.None);
                // The one-time code is cleared only after a successful enrollment; on failure it
                // stays for another try.
                CloudEnrollmentCodeText.Clear();
                CloudSyncStatusText.Text = result.Message;
                await RefreshNetworkFoundationAsync();
            }
            catch (Exception ex)
            {
                CloudSyncStatusText.Text = "✕ " + ex.Message;
            }
            finally
            {
                EnrollCloudDeviceButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reserved for super admins; runs one sync pass right away.
        /// </summary>
        private async void SyncCloudNowButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser?.IsSuperAdmin != true) return;
            SyncCloudNowButton.IsEnabled = false;
            CloudSyncStatusText.Text = "Оновлюю кабінет директора…";
            try
            {
                // Performed tells whether the run did its work and picks the check or cross mark.
                SyncRunResult result = await _cloudSyncService.RunOnceAsync(CancellationToken.None);
                await RefreshNetworkFoundationAsync();
                CloudSyncStatusText.Text = (result.Performed ? "✓ " : "✕ ") + result.Message;
            }
            catch (Exception ex)
            {
                CloudSyncStatusText.Text = "✕ " + ex.Message;
            }
            finally
            {
                SyncCloudNowButton.IsEnabled = true;
            }
        }

        /// <summary>Background sync can be switched on only for a PC that is already enrolled.</summary>
        private async void SaveCloudSyncButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Reserved for super admins.
            if (_currentUser?.IsSuperAdmin != true) return;
            try
            {
                bool enabled = CloudSyncEnabledCheckBox.IsChecked == true;
                // Switching off is always allowed; switching on throws before any write when the
                // PC is not enrolled.
                if (enabled && !_cloudSyncSettingsService.IsEnrolled())
                {
                    throw new InvalidOperationException("Спершу підключіть ПК одноразовим кодом із кабінету директора.");
                }

                // Loads the stored settings and changes only the Enabled flag, so the other cloud
                // settings are kept.
                var settings = _cloudSyncSettingsService.Load();
                settings.Enabled = enabled;
                _cloudSyncSettingsService.Save(settings);
                await RefreshNetworkFoundationAsync();
            }
            catch (Exception ex)
            {
                CloudSyncStatusText.Text = "✕ " + ex.Message;
            }
        }

        /// <summary>
        /// Any failure while opening the director cabinet is shown in a warning box.
        /// </summary>
        private void OpenDirectorCabinetButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                CloudSyncService.OpenDirectorCabinet(_currentUser);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Кабінет директора", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// async void handler that only awaits the shared refresh.
        /// </summary>
        private async void RefreshNetworkFoundationButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RefreshNetworkFoundationAsync();
        }

        /// <summary>
        /// Writes a text report of the identity, outbox and cloud link of this PC to the exports
        /// folder, with a verdict whether it is ready for the director network.
        /// </summary>
        private async void CreateNetworkReadinessReportButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Reserved for super admins.
            if (_currentUser?.IsSuperAdmin != true) return;
            try
            {
                NetworkFoundationStatusText.Text = "Створюю звіт готовності…";
                // Every read and the file write run on a worker thread; the returned path is shown
                // when done.
                string path = await Task.Run(() =>
                {
                    var status = _networkIdentityService.GetSnapshot();
                    bool enrolled = _cloudSyncSettingsService.IsEnrolled();
                    bool enabled = _cloudSyncSettingsService.Load().Enabled;
                    // The history summary is asked for with today's date as yyyy-MM-dd; Item1 is
                    // the number of waiting days and Item2 the oldest of them.
                    var history = new SyncRepository().GetHistoricalPendingSummary(DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    var problems = new List<string>();
                    // Each failed check adds one reason; the verdict is ready only when the list
                    // stays empty.
                    if (string.IsNullOrWhiteSpace(status.CompanyGlobalId) || string.IsNullOrWhiteSpace(status.StoreGlobalId) || string.IsNullOrWhiteSpace(status.DeviceId))
                        problems.Add("неповна ідентичність компанії, магазину або ПК");
                    if (!ModuleRuntime.IsEnabled(ModuleKeys.DirectorNetwork)) problems.Add("модуль кабінету директора вимкнений");
                    // Background sync is reported as off only for an enrolled PC; an unenrolled PC
                    // gets the enrollment problem alone.
                    if (!enrolled) problems.Add("ПК не підключено до кабінету");
                    else if (!enabled) problems.Add("фонова синхронізація вимкнена");
                    if (status.FailedOutboxCount > 0) problems.Add("є події з помилкою передачі: " + status.FailedOutboxCount);
                    var text = new StringBuilder();
                    text.AppendLine("OutPOSt · готовність до мережі");
                    // Times use invariant culture so the report reads the same on every PC.
                    text.AppendLine("Створено: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    text.AppendLine("Компанія: " + status.CompanyName + " · " + status.CompanyGlobalId);
                    text.AppendLine("Магазин: " + status.StoreName + " · " + status.StoreGlobalId);
                    text.AppendLine("ПК: " + status.DeviceName + " · " + status.DeviceId);
                    text.AppendLine("Схема: " + status.SchemaVersion + " · протокол v" + status.ProtocolVersion);
                    text.AppendLine("Outbox: " + status.OutboxTotalCount + " (очікують " + status.PendingOutboxCount + ", повтор " + status.RetryOutboxCount +
                                    ", передано " + status.SentOutboxCount + ", помилки " + status.FailedOutboxCount + ") · Inbox: " + status.InboxCount);
                    text.AppendLine("Хмара: " + (enrolled ? "підключено" : "не підключено") + " · синхронізація " + (enabled ? "увімкнена" : "вимкнена"));
                    text.AppendLine("Остання передача: " + (status.LastPushAtUtc.HasValue ? status.LastPushAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "—"));
                    text.AppendLine("Історія: днів очікує " + history.Item1 + (history.Item1 == 0 ? string.Empty : ", найстаріший " + history.Item2));
                    if (!string.IsNullOrWhiteSpace(status.LastError)) text.AppendLine("Остання помилка: " + status.LastError);
                    text.AppendLine(problems.Count == 0 ? "Висновок: ГОТОВО" : "Висновок: НЕ ГОТОВО · " + string.Join("; ", problems));
                    // CreateDirectory does nothing when the folder already exists.
                    Directory.CreateDirectory(AppPaths.ExportDirectory);
                    // The file name carries the creation time to the second, so reports made at
                    // different times do not overwrite one another.
                    string file = Path.Combine(AppPaths.ExportDirectory, "network-readiness-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
                    // UTF8Encoding(false) writes UTF-8 without a byte order mark.
                    File.WriteAllText(file, text.ToString(), new UTF8Encoding(false));
                    return file;
                });
                NetworkFoundationStatusText.Text = "Звіт готовності створено: " + path;
            }
            catch (Exception ex)
            {
                NetworkFoundationStatusText.Text = "✕ Звіт не створено: " + ex.Message;
            }
        }

        // ---- Accounting gateway ----

        /// <summary>Switches the gateway on for the accounting program on this PC (loopback).</summary>
        private async void EnableAccountingConnectorButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Reserved for super admins; others get no response.
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            SetAccountingConnectorButtonsBusy(true);
            AccountingConnectorStatusText.Text = "Вмикаю Gateway і перевіряю відповідь…";
            try
            {
                // Audited with the same-PC mode before the gateway is switched on, so the attempt
                // is recorded even if it fails.
                SecurityAudit.SensitiveAction(_currentUser, "AccountingConnectorEnable", "Mode=SamePc");
                // Switching on runs on a worker thread; the returned state is then shown in the
                // panel.
                AccountingConnectorState state = await Task.Run(() => _accountingConnectorLifecycle.EnableSamePc());
                DisplayAccountingConnectorState(state);
            }
            catch (Exception ex)
            {
                AccountingConnectorStatusText.Text = "✕ Не вдалося увімкнути: " + ex.Message;
            }
            finally
            {
                // The gateway buttons are released in finally, whether or not enabling succeeded.
                SetAccountingConnectorButtonsBusy(false);
            }
        }

        private async void TestAccountingConnectorButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Reserved for super admins; reads the gateway state without changing it.
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            SetAccountingConnectorButtonsBusy(true);
            AccountingConnectorStatusText.Text = "Перевіряю Gateway…";
            try
            {
                AccountingConnectorState state = await Task.Run(() => _accountingConnectorLifecycle.GetState());
                DisplayAccountingConnectorState(state);
                // A passed local health check gives an information box; otherwise a warning with
                // LastError, or Message when LastError is null.
                MessageBox.Show(Window.GetWindow(this),
                    state.LocalHealthPassed ? "Gateway відповідає поточним секретом і ідентичністю магазину." : "Gateway не пройшов перевірку.\n\n" + (state.LastError ?? state.Message),
                    "Accounting Connector", MessageBoxButton.OK,
                    state.LocalHealthPassed ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AccountingConnectorStatusText.Text = "✕ " + ex.Message;
            }
            finally
            {
                // Released in finally so a failed check does not leave the buttons disabled.
                SetAccountingConnectorButtonsBusy(false);
            }
        }
    }
}
