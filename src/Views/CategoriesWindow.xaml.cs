/*
 * Lets a user list, add, rename and delete product categories. When the "native-prro" module is
 * on, it also lets them edit each category's fiscal route and fiscal details for one resolved
 * store. The constructor checks the categories permission. On Loaded it either sets up both fiscal
 * panels or hides them, then fills the list. InitializePrroRouting must run before
 * InitializePrroFiscalData, because it sets the store id and edit flag that the fiscal setup and
 * both refresh methods read. Selecting a category refreshes both panels, and each save handler
 * calls its matching refresh so the panel shows the stored state again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;
using OutPOSt.Infrastructure;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class CategoriesWindow : Window
    {
        private readonly OutPOSt.Models.User _currentUser;
        private readonly ProductRepository _repository = new ProductRepository();
        private readonly PrroRoutingManagementService _prroRouting = new PrroRoutingManagementService();
        private readonly PrroFiscalDataRepository _prroFiscalData = new PrroFiscalDataRepository();
        /// <summary>
        /// Set only in InitializePrroRouting. It is null when no single store resolves, which
        /// disables both panels and makes their refresh and save handlers return early.
        /// </summary>
        private long? _routingStoreId;
        /// <summary>
        /// Controls editing in both the routing and the fiscal panel. It stays false when the
        /// module is off, because InitializePrroRouting never runs.
        /// </summary>
        private bool _canManagePrroRouting;
        private readonly bool _modernInterface;

        public CategoriesWindow(OutPOSt.Models.User currentUser)
        {
            // The null check and permission check run before InitializeComponent, so no controls
            // are built first.
            _currentUser = currentUser ?? throw new ArgumentNullException("currentUser");
            PermissionService.Demand(_currentUser, "categories.manage", "керування категоріями");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // Panel setup waits for Loaded, and Reload runs after it, so the route and fiscal
            // choices are in place before any category can be selected.
            Loaded += delegate
            {
                if (ModuleRuntime.IsEnabled("native-prro"))
                {
                    InitializePrroRouting();
                    InitializePrroFiscalData();
                }
                else
                {
                    PrroRoutePanel.Visibility = Visibility.Collapsed;
                    CategoryFiscalPanel.Visibility = Visibility.Collapsed;
                }
                Reload();
                NewCategoryBox.Focus();
            };
        }

        /// <summary>
        /// Restyles only in modern mode; otherwise the styles declared in XAML stay as they are.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            Brush pageBg = FindResource("BgBrush") as Brush;
            Background = pageBg;
            CategoriesPage.Background = pageBg;
            CategoriesPage.Margin = (Thickness)FindResource("ModernPageMargin");
            CategoriesTitleText.Visibility = Visibility.Visible;
            CategoriesTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            CategoriesTitleText.FontSize = 26.0;
            PrroRoutePanel.Style = FindResource("ModernSurfaceStyle") as Style;
            PrroRoutePanel.Padding = new Thickness(12);
            CategoryFiscalPanel.Style = FindResource("ModernSurfaceStyle") as Style;
            CategoryFiscalPanel.Padding = new Thickness(12);
            AddButton.Style = FindResource("ModernButtonStyle") as Style;
            SavePrroRouteButton.Style = FindResource("ModernButtonStyle") as Style;
            SaveCategoryFiscalButton.Style = FindResource("ModernButtonStyle") as Style;
            RenameButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            DeleteButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
        }

        /// <summary>
        /// Null when nothing is selected; handlers read it fresh on each use instead of caching it.
        /// </summary>
        private ProductCategory Selected
        {
            get { return CategoriesList.SelectedItem as ProductCategory; }
        }

        /// <summary>
        /// Fills the profile combo only when exactly one store resolves. The save button starts
        /// disabled and is enabled later by RefreshSelectedCategoryRoute once a category is
        /// selected.
        /// </summary>
        private void InitializePrroRouting()
        {
            _canManagePrroRouting = PermissionService.Has(_currentUser, "prro.manage");
            _routingStoreId = _prroRouting.TryResolveSingleStoreId();
            if (!_routingStoreId.HasValue)
            {
                PrroRouteBox.IsEnabled = false;
                SavePrroRouteButton.IsEnabled = false;
                PrroRouteHintText.Text = "Inline ПРРО недоступний: магазинів немає або їх більше одного.";
                return;
            }

            PrroRouteBox.ItemsSource = _prroRouting.GetInlineProfileChoices(_routingStoreId.Value, "Успадковувати default ПРРО");
            PrroRouteBox.IsEnabled = _canManagePrroRouting;
            SavePrroRouteButton.IsEnabled = false;
            if (!_canManagePrroRouting)
            {
                PrroRouteHintText.Text = "Маршрутизація доступна лише для читання: немає права prro.manage.";
            }
        }

        /// <summary>
        /// Does nothing when the module is off, since the panels were collapsed and never
        /// initialized.
        /// </summary>
        private void CategoriesList_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!ModuleRuntime.IsEnabled("native-prro"))
            {
                return;
            }
            RefreshSelectedCategoryRoute();
            RefreshSelectedCategoryFiscal();
        }

        /// <summary>
        /// Checks run in order: a rule owned by another provider locks the panel; an explicit
        /// profile missing from the choices locks it too; otherwise edit rights decide. For
        /// example, a stored profile 7 with choices holding only 3 and 5 gives a null current, so
        /// the panel locks and the hint names #7. A locked combo is re-enabled on the next
        /// selection that reaches the last branch.
        /// </summary>
        private void RefreshSelectedCategoryRoute()
        {
            if (!_routingStoreId.HasValue || Selected == null)
            {
                SavePrroRouteButton.IsEnabled = false;
                return;
            }

            var state = _prroRouting.GetCategoryRouteState(_routingStoreId.Value, Selected.Id);
            var choices = PrroRouteBox.ItemsSource as IEnumerable<PrroInlineProfileChoice>;
            if (state.ManagedByOtherProvider)
            {
                PrroRouteBox.IsEnabled = false;
                SavePrroRouteButton.IsEnabled = false;
                PrroRouteHintText.Text = state.Description + " Native ПРРО не перезаписує це правило.";
                return;
            }

            // When the state has no profile id, this matches a choice whose id is also null.
            var current = choices == null
                ? null
                : choices.FirstOrDefault(x => x.FiscalProfileId == state.FiscalProfileId);
            if (state.FiscalProfileId.HasValue && current == null)
            {
                PrroRouteBox.IsEnabled = false;
                SavePrroRouteButton.IsEnabled = false;
                PrroRouteHintText.Text = "Явний маршрут категорії посилається на неактивний/недоступний native ПРРО #" + state.FiscalProfileId.Value + ". Виправте його у Native ПРРО Control Center.";
                return;
            }

            PrroRouteBox.IsEnabled = _canManagePrroRouting;
            SavePrroRouteButton.IsEnabled = _canManagePrroRouting;
            // If nothing matches, the first choice is shown instead.
            PrroRouteBox.SelectedItem = current ?? (choices == null ? null : choices.FirstOrDefault());
            PrroRouteHintText.Text = state.FiscalProfileId.HasValue
                ? "Явний маршрут категорії: " + state.Description
                : "Явного правила категорії немає — товари підуть на default ПРРО, якщо не мають власного правила.";
        }

        private void SavePrroRouteButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // The guard repeats every precondition, so a click while the panel is inactive changes
            // nothing.
            if (!_routingStoreId.HasValue || Selected == null || !_canManagePrroRouting || !ModuleRuntime.IsEnabled("native-prro"))
            {
                return;
            }

            // With no selection, a null profile id is passed to SetCategoryAssignment.
            var choice = PrroRouteBox.SelectedItem as PrroInlineProfileChoice;
            try
            {
                _prroRouting.SetCategoryAssignment(
                    _routingStoreId.Value,
                    Selected.Id,
                    choice == null ? null : choice.FiscalProfileId);
                // Re-reading the state after the save updates the hint and lock state to what was
                // stored.
                RefreshSelectedCategoryRoute();
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Не вдалося змінити маршрут категорії.\n\n" + ex.Message,
                    "Native ПРРО",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Relies on _routingStoreId having been set by InitializePrroRouting; without a store,
        /// every fiscal control is disabled.
        /// </summary>
        private void InitializePrroFiscalData()
        {
            if (!_routingStoreId.HasValue)
            {
                CategoryFiscalTaxGroupBox.IsEnabled = false;
                CategoryFiscalUktzedBox.IsEnabled = false;
                CategoryFiscalUktzedInheritBox.IsEnabled = false;
                CategoryFiscalMarkingBox.IsEnabled = false;
                SaveCategoryFiscalButton.IsEnabled = false;
                CategoryFiscalHintText.Text = "Фіскальні реквізити недоступні без однозначного store context.";
                return;
            }

            CategoryFiscalTaxGroupBox.ItemsSource = PrroFiscalDataRepository.BuildTaxGroupChoices(
                _prroFiscalData.GetTaxGroups(_routingStoreId.Value, true),
                "Успадковувати store default");
            CategoryFiscalMarkingBox.ItemsSource = PrroFiscalDataRepository.BuildMarkingChoices("Успадковувати store default");
            SaveCategoryFiscalButton.IsEnabled = false;
        }

        /// <summary>
        /// Loads the stored settings for the selected category and picks matching combo entries. A
        /// missing tax group or marking entry falls back to the inherit entry, except where an
        /// explicit tax id is not offered.
        /// </summary>
        private void RefreshSelectedCategoryFiscal()
        {
            if (!_routingStoreId.HasValue || Selected == null)
            {
                SaveCategoryFiscalButton.IsEnabled = false;
                return;
            }

            var settings = _prroFiscalData.GetCategorySettings(_routingStoreId.Value, Selected.Id);
            // ToList copies the items into a new list, so an entry can be appended without
            // touching the bound source.
            var taxChoices = CategoryFiscalTaxGroupBox.ItemsSource?.Cast<PrroFiscalTaxGroupChoice>().ToList()
                ?? new List<PrroFiscalTaxGroupChoice>();
            var markingChoices = CategoryFiscalMarkingBox.ItemsSource?.Cast<PrroFiscalMarkingChoice>().ToList()
                ?? new List<PrroFiscalMarkingChoice>();

            PrroFiscalTaxGroupChoice selectedTax;
            // An explicit tax id that is not offered gets a placeholder entry. For example, a
            // stored id 12 with offered ids 3 and 4 appends a "#12" entry and selects it, so
            // saving keeps 12. The appended entry stays in the combo for later selections.
            if (settings.Exists && !settings.InheritTaxGroup)
            {
                selectedTax = taxChoices.FirstOrDefault(x => x.TaxGroupId == settings.TaxGroupId);
                if (selectedTax == null && settings.TaxGroupId.HasValue)
                {
                    selectedTax = new PrroFiscalTaxGroupChoice
                    {
                        Inherit = false,
                        TaxGroupId = settings.TaxGroupId,
                        Display = "Недоступна/неактивна податкова група #" + settings.TaxGroupId.Value,
                    };
                    taxChoices.Add(selectedTax);
                    // Reassigning ItemsSource is needed because a plain List raises no change
                    // notification, so the combo would not show the added item.
                    CategoryFiscalTaxGroupBox.ItemsSource = taxChoices;
                }
            }
            else
            {
                selectedTax = taxChoices.FirstOrDefault(x => x.Inherit);
            }
            CategoryFiscalTaxGroupBox.SelectedItem = selectedTax;

            CategoryFiscalUktzedBox.Text = settings.Uktzed ?? string.Empty;
            // With no stored settings, the UKTZED inherit box starts checked.
            CategoryFiscalUktzedInheritBox.IsChecked = !settings.Exists || settings.InheritUktzed;
            // The UKTZED text box is editable only with edit rights and with inherit unchecked;
            // the click handler below applies the same rule.
            CategoryFiscalUktzedBox.IsEnabled = _canManagePrroRouting && !(CategoryFiscalUktzedInheritBox.IsChecked ?? false);

            PrroFiscalMarkingChoice selectedMarking;
            if (!settings.Exists || settings.InheritMarkingMode)
            {
                selectedMarking = markingChoices.FirstOrDefault(x => x.Inherit);
            }
            else
            {
                // A stored mode with no matching choice shows the inherit entry.
                selectedMarking = markingChoices.FirstOrDefault(x => !x.Inherit && x.Mode == settings.MarkingMode)
                    ?? markingChoices.FirstOrDefault(x => x.Inherit);
            }
            CategoryFiscalMarkingBox.SelectedItem = selectedMarking;

            CategoryFiscalTaxGroupBox.IsEnabled = _canManagePrroRouting;
            CategoryFiscalUktzedInheritBox.IsEnabled = _canManagePrroRouting;
            CategoryFiscalMarkingBox.IsEnabled = _canManagePrroRouting;
            SaveCategoryFiscalButton.IsEnabled = _canManagePrroRouting;
            CategoryFiscalHintText.Text = settings.Exists
                ? "Категорія має локальні fiscal overrides/inheritance. Товари без власного override отримають ці значення."
                : "Явних fiscal overrides немає — категорія успадковує store default; УКТ ЗЕД не задається.";
        }

        /// <summary>
        /// Keeps the text box enablement in step with the checkbox, using the same rule as the
        /// refresh.
        /// </summary>
        private void CategoryFiscalUktzedInheritBox_OnClick(object sender, RoutedEventArgs e)
        {
            CategoryFiscalUktzedBox.IsEnabled = _canManagePrroRouting && !(CategoryFiscalUktzedInheritBox.IsChecked ?? false);
        }

        private void SaveCategoryFiscalButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!_routingStoreId.HasValue || Selected == null || !ModuleRuntime.IsEnabled("native-prro"))
            {
                return;
            }

            try
            {
                // The permission check sits inside the try, so any exception it raises appears in
                // the same error dialog as a failed save.
                PermissionService.Demand(_currentUser, "prro.manage", "редагування фіскальних реквізитів категорії");
                var taxChoice = CategoryFiscalTaxGroupBox.SelectedItem as PrroFiscalTaxGroupChoice;
                var markingChoice = CategoryFiscalMarkingBox.SelectedItem as PrroFiscalMarkingChoice;
                // A null or inherit tax choice saves as inherit with a null id. A null marking
                // choice saves as inherit with mode "None". The UKTZED text is saved even when
                // inherit is checked. Exists is always written as true.
                _prroFiscalData.SaveCategorySettings(new PrroCategoryFiscalSettings
                {
                    StoreId = _routingStoreId.Value,
                    CategoryId = Selected.Id,
                    TaxGroupId = taxChoice == null || taxChoice.Inherit ? (long?)null : taxChoice.TaxGroupId,
                    InheritTaxGroup = taxChoice == null || taxChoice.Inherit,
                    Uktzed = CategoryFiscalUktzedBox.Text,
                    InheritUktzed = CategoryFiscalUktzedInheritBox.IsChecked ?? false,
                    MarkingMode = markingChoice?.Mode ?? "None",
                    InheritMarkingMode = markingChoice == null || markingChoice.Inherit,
                    Exists = true,
                });
                // The refresh re-reads the stored settings into the form.
                RefreshSelectedCategoryFiscal();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Не вдалося зберегти fiscal-реквізити категорії.\n\n" + ex.Message,
                    "Native ПРРО",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        private void Reload()
        {
            // Replacing ItemsSource rebuilds the list from the repository after every change.
            CategoriesList.ItemsSource = _repository.GetCategories();
        }

        private void AddButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Names are trimmed, and an empty result is ignored without a message.
            string name = NewCategoryBox.Text.Trim();
            if (name.Length == 0) return;
            try
            {
                _repository.AddCategory(name, null);
                // The text box is cleared only after a successful insert, so a rejected name stays
                // for editing.
                NewCategoryBox.Clear();
                Reload();
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
            {
                MessageBox.Show("Категорія з такою назвою вже існує.", "OutPOSt",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void RenameButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (Selected == null) return;

            // The dialog opens prefilled with the current name and tax number. Setting Owner makes
            // it modal over this window.
            var dialog = new CategoryNameWindow("Налаштувати категорію", Selected.Name, Selected.MiniT400TaxNumber)
            {
                Owner = this
            };
            // Closing or cancelling the dialog leaves the category unchanged.
            if (dialog.ShowDialog() != true) return;
            try
            {
                _repository.UpdateCategory(Selected.Id, dialog.CategoryName, dialog.MiniT400TaxNumber);
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося перейменувати категорію.\n\n" + ex.Message, "OutPOSt",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (Selected == null) return;
            // Deletion runs only after an explicit Yes; any other answer returns.
            if (MessageBox.Show(
                    "Видалити категорію «" + Selected.Name + "»? Товари залишаться без категорії.",
                    "Підтвердження", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return;
            _repository.DeleteCategory(Selected.Id);
            Reload();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
