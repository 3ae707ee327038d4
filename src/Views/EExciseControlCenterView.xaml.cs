/*
 * WPF code-behind for a view that manages a sandbox token, shows cached operators and objects,
 * edits local bindings, and reads a remote document register along with mark and group-identifier
 * lookups. Every network read goes through RunBusy. RunBusy allows one operation at a time, links
 * a per-operation cancellation source to the view's lifetime source, checks view permission, and
 * refreshes local state afterwards. Token, selection and binding edits are synchronous handlers
 * that demand manage permission. A loaded register is tagged with the operator id and token
 * fingerprint it was read under (_documentsEoId, _documentsTokenFingerprint). Refreshes, filter
 * changes and every detail action compare against that tag and clear the grid on mismatch.
 * _refreshing mutes selection handlers while code repopulates the combo boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using OutPOSt.Data;

namespace OutPOSt.Views
{
    public partial class EExciseControlCenterView
    {
        private void ModuleHelp_OnClick(object sender, RoutedEventArgs e)
        {
            ModuleHelp.Open(this, "e-excise");
        }


        /// <summary>
        /// Inside RunBusy this is the operation token, which the Cancel button and unloading can
        /// both cancel. Outside RunBusy it is the lifetime token alone.
        /// </summary>
        private CancellationToken ReadToken => _operation?.Token ?? _lifetime.Token;
        private readonly User _user;
        private readonly EExciseRepository _repository = new EExciseRepository();
        private readonly EExciseSettingsService _settings = new EExciseSettingsService();
        private readonly EExciseService _service;
        /// <summary>
        /// Not readonly because the Loaded handler replaces it after an Unloaded cancellation.
        /// </summary>
        private CancellationTokenSource _lifetime = new CancellationTokenSource();
        /// <summary>
        /// Set only by RunBusy. A second click while an operation runs is dropped without any
        /// message.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True while RefreshLocalState, or the filter reload in OperatorBox_OnSelectionChanged,
        /// rebinds combo boxes. Handlers that check it skip clearing the register.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Operator id the current register was read for. Null means no register is loaded;
        /// ClearDocuments resets it.
        /// </summary>
        private string _documentsEoId;
        /// <summary>
        /// Token fingerprint captured before the register read. Detail actions refuse to run if the
        /// current fingerprint differs.
        /// </summary>
        private string _documentsTokenFingerprint;
        /// <summary>
        /// Non-null only between the start and the finally block of RunBusy.
        /// </summary>
        private CancellationTokenSource _operation;
        private readonly bool _modernInterface;

        public EExciseControlCenterView(User user)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            // The view permission is demanded before InitializeComponent, so no controls are built
            // for a user who fails the check.
            PermissionService.Demand(_user, "eexcise.view", "перегляд еАкциз");
            InitializeComponent();
            // The register filter defaults to the last 30 days, ending today.
            AedFromPicker.SelectedDate = DateTime.Today.AddDays(-30);
            AedToPicker.SelectedDate = DateTime.Today;
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // The service gets this view's settings instance, so reads use the same token store
            // that the save and delete handlers change.
            _service = EExciseService.CreateDefault(_settings);
            // The manage-only buttons start disabled for users without eexcise.manage. SetBusy
            // recomputes the same condition after each operation.
            bool manager = PermissionService.Has(_user, "eexcise.manage");
            SaveTokenButton.IsEnabled = manager;
            DeleteTokenButton.IsEnabled = manager;
            SaveSelectionButton.IsEnabled = manager;
            BindEconomicButton.IsEnabled = manager;
            BindObjectButton.IsEnabled = manager;
            // Cancelling the lifetime source also cancels any operation source linked to it in
            // RunBusy.
            Unloaded += (_, _) => _lifetime.Cancel();
            // A view shown again gets a fresh lifetime source, so later reads are not cancelled.
            Loaded += (_, _) =>
            {
                if (_lifetime.IsCancellationRequested) _lifetime = new CancellationTokenSource();
            };
            // IsLoaded is still false here, so OperatorBox_OnSelectionChanged ignores the
            // selections this initial fill makes.
            RefreshLocalState();
        }
        /// <summary>
        /// Does nothing in classic mode, which keeps the XAML styles. Modern mode swaps in resource
        /// styles, replaces button content with icon-plus-text content, and hooks SizeChanged and
        /// Loaded to rearrange the header.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            Brush surface = FindResource("BgBrush") as Brush;
            Background = surface;
            EExcisePage.Background = surface;
            EExcisePage.Margin = (Thickness)FindResource("ModernPageMargin");
            EExciseTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            EExciseTitleText.FontSize = 26;
            EExciseSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            EExciseSummaryCard.Style = FindResource("ModernSurfaceStyle") as Style;
            EExciseDiagnosticsCard.Style = FindResource("ModernSurfaceStyle") as Style;
            foreach (GroupBox group in new[] { SandboxAccessGroup, ReadOnlySyncGroup, BindingsGroup, MarkLookupGroup, UgiLookupGroup, AedRegisterGroup })
                group.Style = FindResource("ModernGroupBoxStyle") as Style;
            SaveTokenButton.Style = FindResource("ModernButtonStyle") as Style;
            DeleteTokenButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ProbeButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SyncButton.Style = FindResource("ModernButtonStyle") as Style;
            SaveSelectionButton.Style = FindResource("ModernButtonStyle") as Style;
            BindEconomicButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            BindObjectButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            LookupMarkButton.Style = FindResource("ModernButtonStyle") as Style;
            LookupUgiButton.Style = FindResource("ModernButtonStyle") as Style;
            LoadAedButton.Style = FindResource("ModernButtonStyle") as Style;
            InspectAedButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ReadAedValidationButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ReviewAedSigningButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CancelReadButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            AedNumberBox.Style = FindResource("ModernTextBoxStyle") as Style;
            MarkCodeBox.Style = FindResource("ModernTextBoxStyle") as Style;
            UgiCodeBox.Style = FindResource("ModernTextBoxStyle") as Style;
            SaveTokenButton.Content = ModernUi.IconContent("\uE74E", LocalizationService.T("Зберегти токен"));
            DeleteTokenButton.Content = ModernUi.IconContent("\uE74D", LocalizationService.T("Видалити токен"));
            ProbeButton.Content = ModernUi.IconContent("\uE9D9", LocalizationService.T("Перевірити версію API"));
            SyncButton.Content = ModernUi.IconContent("\uE895", LocalizationService.T("Синхронізувати дані"));
            SaveSelectionButton.Content = ModernUi.IconContent("\uE74E", LocalizationService.T("Зберегти вибір"));
            BindEconomicButton.Content = ModernUi.IconContent("\uE71B", LocalizationService.T("Прив'язати ЕО"));
            BindObjectButton.Content = ModernUi.IconContent("\uE71B", LocalizationService.T("Прив'язати об'єкт"));
            LookupMarkButton.Content = ModernUi.IconContent("\uE721", LocalizationService.T("Перевірити марку"));
            LookupUgiButton.Content = ModernUi.IconContent("\uE721", LocalizationService.T("Перевірити УГІ"));
            ApplyModernGrid(BindingsGrid); ApplyModernGrid(AedGrid);
            SizeChanged += (_, _) => UpdateModernLayout();
            Loaded += (_, _) => UpdateModernLayout();
        }
        private void ApplyModernGrid(DataGrid grid)
        {
            grid.Style = FindResource("ModernDataGridStyle") as Style;
            grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
        }
        /// <summary>
        /// With a measured width under 940 px, the badge and the last-read panel drop to row 1,
        /// spanning both columns, with tighter margins. For example, 800 px is narrow, while 1200
        /// px keeps them in row 0, column 1. A width of 0, before layout, is treated as wide.
        /// </summary>
        private void UpdateModernLayout()
        {
            if (!_modernInterface || EExcisePage == null) return;
            bool narrow = ActualWidth > 0 && ActualWidth < 940;
            EExcisePage.Margin = narrow ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
            Grid.SetRow(SandboxBadge, narrow ? 1 : 0);
            Grid.SetColumn(SandboxBadge, narrow ? 0 : 1);
            Grid.SetColumnSpan(SandboxBadge, narrow ? 2 : 1);
            SandboxBadge.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
            SandboxBadge.Margin = narrow ? new Thickness(0, 10, 0, 0) : new Thickness(14, 0, 0, 0);
            Grid.SetRow(LastReadPanel, narrow ? 1 : 0);
            Grid.SetColumn(LastReadPanel, narrow ? 0 : 1);
            Grid.SetColumnSpan(LastReadPanel, narrow ? 2 : 1);
            LastReadPanel.Margin = narrow ? new Thickness(0, 12, 0, 0) : new Thickness(20, 0, 0, 0);
        }

        /// <summary>
        /// Rebinds everything from the repository: settings, cached operators and objects, local
        /// binding options, bindings, document filters and diagnostics. Current combo selections
        /// are kept by id. Errors inside the try are shown, not rethrown. Any failure there skips
        /// the remaining updates.
        /// </summary>
        private void RefreshLocalState()
        {
            _refreshing = true;
            try
            {
                EExciseSettings settings = _repository.GetSettings();
                List<EExciseEconomicOperator> operators = _repository.GetCachedEconomicOperators();
                // The operator currently selected in the UI wins over the saved selection. Ids
                // match ignoring case, and no match leaves the box with nothing selected.
                string selectedOperatorId = (OperatorBox.SelectedItem as EExciseEconomicOperator)?.Id
                                            ?? settings.SelectedEconomicOperatorId;
                OperatorBox.ItemsSource = operators;
                OperatorBox.SelectedItem = operators.FirstOrDefault(x =>
                    string.Equals(x.Id, selectedOperatorId, StringComparison.OrdinalIgnoreCase));
                string eoId = (OperatorBox.SelectedItem as EExciseEconomicOperator)?.Id;
                // Objects are reloaded for the chosen operator. The current object id is kept if
                // present, otherwise the saved one is used.
                LoadObjects(eoId, (ObjectBox.SelectedItem as EExciseObject)?.Id ?? settings.SelectedObjectId);

                List<EExciseLocalBindingOption> localOptions = _repository.GetLocalBindingOptions();
                LocalEconomicOptionBox.ItemsSource = localOptions
                    .Where(x => x.RemoteEntityType == "EconomicOperator")
                    .ToList();
                LocalObjectOptionBox.ItemsSource = localOptions
                    .Where(x => x.RemoteEntityType == "Object")
                    .ToList();
                // The first local option is preselected only when the list is non-empty and
                // nothing is selected, so a user's choice survives a refresh.
                if (LocalEconomicOptionBox.Items.Count > 0 && LocalEconomicOptionBox.SelectedIndex < 0)
                    LocalEconomicOptionBox.SelectedIndex = 0;
                if (LocalObjectOptionBox.Items.Count > 0 && LocalObjectOptionBox.SelectedIndex < 0)
                    LocalObjectOptionBox.SelectedIndex = 0;
                BindingsGrid.ItemsSource = _repository.GetBindings();
                LoadDocumentFilters(eoId);
                // GetTokenFingerprint decrypts the token. If decryption throws, control jumps to
                // the catch and the text fields below keep their old values.
                EExciseDiagnosticsSnapshot diagnostics = _repository.GetDiagnostics(
                    _settings.HasToken,
                    _settings.GetTokenFingerprint());
                ContractText.Text =
                    "XTrace API 1.1.0 · SHA-256 " + ShortHash(diagnostics.ContractSha256);
                // Stored UTC is converted to local time and formatted as day.month.year with
                // seconds. "?" stands in for a missing API version.
                LastReadText.Text = diagnostics.LastSuccessfulReadUtc.HasValue
                    ? diagnostics.LastSuccessfulReadUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") +
                      " · API " + (diagnostics.LastApiVersion ?? "?")
                    : "Ще не виконувалась авторизована синхронізація";
                TokenStatusText.Text = diagnostics.TokenConfigured
                    ? "Токен збережено й зашифровано. Контрольний відбиток: " +
                      diagnostics.TokenFingerprint + "."
                    : "Токен не налаштовано. Версію API можна перевірити без токена; інші читання заблоковані.";
                DiagnosticsText.Text =
                    "Стан приймання: " + diagnostics.ReadSandboxStatus + Environment.NewLine +
                    "Середовище: " + diagnostics.Environment + " (фіксоване)" + Environment.NewLine +
                    "Кеш: ЕО " + diagnostics.CachedOperators +
                    " · об'єкти " + diagnostics.CachedObjects +
                    " · довідники " + diagnostics.CachedDirectories +
                    " · контрагенти " + diagnostics.CachedCounterparties + Environment.NewLine +
                    "Черга віддалених записів: " + diagnostics.PendingWrites +
                    " · NeedsReview: " + diagnostics.NeedsReviewWrites + Environment.NewLine +
                    "Віддалені записи: " +
                    (diagnostics.RemoteWritesEnabled ? "НЕБЕЗПЕЧНО УВІМКНЕНО" : "жорстко заблоковано") +
                    (string.IsNullOrWhiteSpace(diagnostics.LastErrorCode)
                        ? string.Empty
                        : Environment.NewLine + "Останній код помилки: " + diagnostics.LastErrorCode);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                // The flag is cleared before the register check below, whether or not the refresh
                // failed.
                _refreshing = false;
            }

            // Applies only when a register is loaded. It is cleared if the selected operator id
            // differs (ignoring case) or the fingerprint differs (exact match), which is the case
            // after a token save, delete or operator change.
            if (_documentsEoId != null &&
                (!string.Equals(_documentsEoId,
                     (OperatorBox.SelectedItem as EExciseEconomicOperator)?.Id,
                     StringComparison.OrdinalIgnoreCase) ||
                 !string.Equals(_documentsTokenFingerprint,
                     _settings.GetTokenFingerprint(),
                     StringComparison.Ordinal)))
            {
                ClearDocuments();
            }
        }

        /// <summary>
        /// For the type and status boxes, reloads the choices for the operator and keeps the
        /// previous code if it is still offered, otherwise the first choice. If the effective code
        /// changes, the register is cleared. For example, previous code 3 missing from the new list
        /// falls to choices[0] and clears the register. A first load with no previous selection
        /// also clears it unless the first code is null.
        /// </summary>
        private void LoadDocumentFilters(string economicOperatorId)
        {
            foreach ((ComboBox box, string dictionaryName) in new[]
                     {
                         (AedTypeBox, "AedType"),
                         (AedStatusBox, "AedStatus")
                     })
            {
                int? previous = (box.SelectedItem as EExciseDocumentFilterChoice)?.Code;
                List<EExciseDocumentFilterChoice> choices =
                    _repository.GetDocumentFilterChoices(dictionaryName, economicOperatorId);
                box.ItemsSource = choices;
                box.SelectedItem = choices.FirstOrDefault(x => x.Code == previous) ?? choices[0];
                if (previous != (box.SelectedItem as EExciseDocumentFilterChoice)?.Code)
                    ClearDocuments();
            }
        }
        /// <summary>
        /// With no selectedObjectId, only an object whose Id is null would match, so normally
        /// nothing is selected after an operator change.
        /// </summary>
        private void LoadObjects(string economicOperatorId, string selectedObjectId = null)
        {
            List<EExciseObject> objects = _repository.GetCachedObjects(economicOperatorId);
            ObjectBox.ItemsSource = objects;
            ObjectBox.SelectedItem = objects.FirstOrDefault(x =>
                string.Equals(x.Id, selectedObjectId, StringComparison.OrdinalIgnoreCase));
        }
        private async void ProbeButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RunBusy(async () =>
            {
                string version = await _service.ProbeVersionAsync(ReadToken);
                SyncStatusText.Text = "Офіційний Sandbox доступний. Версія API: " + version +
                                      ". Номер версії збігається; це не підтверджує незмінність опису API. " +
                                      "Закріплений контракт перевіряється окремо під час розробки.";
            });
        }
        /// <summary>
        /// A null operator id is passed through when nothing is selected. The status text lists
        /// counts and at most 8 permissions, with "…" when there are more. RefreshLocalState then
        /// reloads the caches the sync filled, and RunBusy refreshes once more in its finally
        /// block.
        /// </summary>
        private async void SyncButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RunBusy(async () =>
            {
                EExciseEconomicOperator selected = OperatorBox.SelectedItem as EExciseEconomicOperator;
                EExciseSyncSnapshot result = await _service.SyncFoundationAsync(selected?.Id, ReadToken);
                UiLocalizationBehavior.SetDataText(SyncStatusText,
                    LocalizationService.T("Read-only синхронізацію завершено: ЕО ") +
                    result.EconomicOperators.Count + LocalizationService.T(", об'єкти ") + result.Objects.Count +
                    LocalizationService.T(", дозволи ") + result.Permissions.Count +
                    LocalizationService.T(", довідники ") + result.DirectoryItems.Count +
                    LocalizationService.T(", контрагенти ") + result.Counterparties.Count + "." +
                    (result.OperatorDetails == null
                        ? string.Empty
                        : Environment.NewLine + LocalizationService.T("Вибраний ЕО: ") +
                          (result.OperatorDetails.Code ?? "—") + " · " +
                          (result.OperatorDetails.Name ?? result.OperatorDetails.Id ?? "—") +
                          LocalizationService.T(" · статус: ") +
                          (result.OperatorDetails.StateName ??
                           LocalizationService.T("ID не надано"))) +
                    (result.Permissions.Count == 0
                        ? Environment.NewLine + LocalizationService.T("Дозволи токена: список порожній.")
                        : Environment.NewLine + LocalizationService.T("Дозволи токена: ") +
                          string.Join(", ", result.Permissions.Take(8)) +
                          (result.Permissions.Count > 8 ? " …" : string.Empty)));
                RefreshLocalState();
            });
        }

        /// <summary>
        /// The order matters: the token is saved first, so a validation or encryption failure stops
        /// before read acceptance is reset. The register is then cleared because its fingerprint no
        /// longer matches, and the password box is emptied before the refresh shows the new
        /// fingerprint.
        /// </summary>
        private void SaveTokenButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage("збереження Sandbox-токена");
                _settings.SaveToken(TokenBox.Password);
                _repository.ResetReadAcceptance();
                ClearDocuments();
                TokenBox.Clear();
                RefreshLocalState();
                SyncStatusText.Text = "Новий Sandbox-токен збережено. Тепер виконайте read-only синхронізацію.";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void DeleteTokenButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage("видалення Sandbox-токена");
                // The dialog defaults to No, and any answer other than Yes leaves the token
                // untouched.
                if (MessageBox.Show(
                        Window.GetWindow(this),
                        "Видалити локальний зашифрований токен еАкциз? Дані кешу та відповідності залишаться.",
                        "еАкциз",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question,
                        MessageBoxResult.No) != MessageBoxResult.Yes) return;
                _settings.DeleteToken();
                _repository.ResetReadAcceptance();
                ClearDocuments();
                TokenBox.Clear();
                RefreshLocalState();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void SaveSelectionButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage("вибору ЕО та об'єкта XTrace");
                // Either id may be null, which saves an empty operator or object selection.
                _repository.SaveSelection(
                    (OperatorBox.SelectedItem as EExciseEconomicOperator)?.Id,
                    (ObjectBox.SelectedItem as EExciseObject)?.Id);
                SyncStatusText.Text = "Вибір ЕО та об'єкта збережено.";
                RefreshLocalState();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void BindEconomicButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage("налаштування відповідності ЕО");
                // A remote operator must be selected. The local option is passed as is, even when
                // nothing is selected, and the repository decides how to handle null.
                if (!(OperatorBox.SelectedItem is EExciseEconomicOperator operatorItem))
                    throw new InvalidOperationException("Виберіть економічного оператора XTrace.");
                _repository.SaveBinding(
                    LocalEconomicOptionBox.SelectedItem as EExciseLocalBindingOption,
                    operatorItem.Id,
                    _user.Id);
                RefreshLocalState();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private void BindObjectButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                DemandManage("налаштування відповідності об'єкта");
                // Same rule as the operator binding: a remote object is required, and the local
                // option may be null.
                if (!(ObjectBox.SelectedItem is EExciseObject objectItem))
                    throw new InvalidOperationException("Виберіть об'єкт ЕО XTrace.");
                _repository.SaveBinding(
                    LocalObjectOptionBox.SelectedItem as EExciseLocalBindingOption,
                    objectItem.Id,
                    _user.Id);
                RefreshLocalState();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private async void LookupMarkButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RunBusy(async () =>
            {
                // Mark lookups are scoped to the selected operator, so one must be chosen first.
                if (!(OperatorBox.SelectedItem is EExciseEconomicOperator eo))
                    throw new InvalidOperationException("Виберіть економічного оператора XTrace.");

                EExciseMarkLookup mark = await _service.LookupMarkAsync(
                    eo.Id,
                    MarkCodeBox.Text,
                    ReadToken);
                UiLocalizationBehavior.SetDataText(MarkResultText,
                    LocalizationService.T("Знайдено: ") + (mark.ProductName ?? mark.ReadableNumber ??
                                                          mark.UniqueIdentifier ?? mark.Id) +
                    Environment.NewLine +
                    LocalizationService.T("Статус УІ: ") + EExciseStatusText.Display(mark.StatusId) +
                    LocalizationService.T(" · статус ЕМ: ") + EExciseStatusText.Display(mark.ElectronicStampStatusId) +
                    LocalizationService.T(" · позначено товар: ") +
                    (mark.IsMarked
                        ? LocalizationService.T("так")
                        : LocalizationService.T("ні")) + Environment.NewLine +
                    LocalizationService.T("Етап: ") + EExciseMarkStageText.Display(mark.StageId) +
                    Environment.NewLine +
                    LocalizationService.T("Перший власник: ") + mark.OriginalEconomicOperatorId +
                    Environment.NewLine + LocalizationService.T("Поточний ЕО: ") +
                    (mark.CurrentEconomicOperatorId ?? LocalizationService.T("Недоступно")) + Environment.NewLine +
                    LocalizationService.T("Поточний об'єкт: ") +
                    (mark.CurrentObjectId ?? LocalizationService.T("Недоступно")) + Environment.NewLine +
                    LocalizationService.T("Зберігач: ") +
                    (mark.CustodianEconomicOperatorId ?? LocalizationService.T("Недоступно")) +
                    Environment.NewLine +
                    LocalizationService.T("Оновлено: ") +
                    (mark.UpdatedAtUtc?.ToLocalTime().ToString("g") ??
                     LocalizationService.T("Недоступно")));
            });
        }

        private async void LookupUgiButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RunBusy(async () =>
            {
                if (!(OperatorBox.SelectedItem is EExciseEconomicOperator eo))
                    throw new InvalidOperationException("Виберіть економічного оператора XTrace.");

                EExciseUgiLookup ugi = await _service.LookupUgiAsync(eo.Id, UgiCodeBox.Text, ReadToken);
                UgiResultText.Text =
                    "Знайдено: " + (ugi.Code ?? ugi.Id) + Environment.NewLine +
                    "Статус УГІ: " + EExciseUgiStatusText.Display(ugi.StatusId) + " · рівень: " + ugi.GroupLevelId +
                    " · тип: " + ugi.GroupTypeId + " · кількість: " + ugi.Quantity +
                    " · нанесено: " + (ugi.IsApplied ? "так" : "ні") + Environment.NewLine +
                    "Поточний ЕО: " + (ugi.CurrentEconomicOperatorId ?? "—") + Environment.NewLine +
                    "Поточний об'єкт: " + (ugi.CurrentObjectCode ?? ugi.CurrentObjectId ?? "—");
            });
        }

        private void OperatorBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored before the view loads and while code is repopulating the box, so only user
            // changes clear the register and reload objects.
            if (!IsLoaded || _refreshing) return;
            ClearDocuments();
            string eoId = (OperatorBox.SelectedItem as EExciseEconomicOperator)?.Id;
            // No object id is passed, so the object box is left unselected for the new operator.
            LoadObjects(eoId);
            // _refreshing is raised around the filter reload. AedFilter_OnChanged skips clearing
            // while it is set, and LoadDocumentFilters itself decides whether to clear.
            _refreshing = true;
            try { LoadDocumentFilters(eoId); }
            finally { _refreshing = false; }
        }

        private void ClearDocuments()
        {
            // Returns when the grid field is not yet assigned, which is the case while the
            // controls are still being constructed.
            if (AedGrid == null) return;
            AedGrid.ItemsSource = null;
            // Nulling the context marks that no register is loaded, which makes the detail actions
            // refuse until a new load.
            _documentsEoId = null;
            _documentsTokenFingerprint = null;
            InspectAedButton.IsEnabled = false;
            ReadAedValidationButton.IsEnabled = false;
            ReviewAedSigningButton.IsEnabled = false;
            AedContextText.Text = "Реєстр не завантажено для поточного ЕО та фільтрів.";
        }

        private void AedFilter_OnChanged(object sender, RoutedEventArgs e)
        {
            // Any user change to a filter invalidates the shown register, because it was read with
            // the old filters.
            if (!_refreshing) ClearDocuments();
        }

        /// <summary>
        /// Does nothing when idle, because _operation exists only during RunBusy.
        /// </summary>
        private void CancelReadButton_OnClick(object sender, RoutedEventArgs e) =>
            _operation?.Cancel();

        private void AedGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The detail buttons require an idle view and a selected row. Validation follows the
            // inspect button exactly.
            InspectAedButton.IsEnabled = !_busy && AedGrid.SelectedItem is EExciseDocumentSummary;
            ReadAedValidationButton.IsEnabled = InspectAedButton.IsEnabled;
            UpdateSigningReviewButton();
        }

        private void AedSigningPartyBox_OnChanged(object sender, SelectionChangedEventArgs e) =>
            UpdateSigningReviewButton();

        /// <summary>
        /// The null check covers calls from the party box's handler before the review button is
        /// assigned. Review also needs an explicit signing party and manage permission.
        /// </summary>
        private void UpdateSigningReviewButton()
        {
            if (ReviewAedSigningButton == null) return;
            ReviewAedSigningButton.IsEnabled = !_busy &&
                AedGrid.SelectedItem is EExciseDocumentSummary &&
                AedSigningPartyBox.SelectedIndex >= 0 &&
                PermissionService.Has(_user, "eexcise.manage");
        }

        private async void ReviewAedSigningButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RunBusy(async () =>
            {
                DemandManage("перевірки АЕД перед підписанням");
                var eo = OperatorBox.SelectedItem as EExciseEconomicOperator;
                var selected = AedGrid.SelectedItem as EExciseDocumentSummary;
                // Party indexes 0 to 2 are cast directly to EExciseAedSigningParty. Any other
                // index, including -1 for no choice, is refused below.
                int party = AedSigningPartyBox.SelectedIndex;
                // The fingerprint is captured before the read and compared again after it, so a
                // token saved or deleted during the await discards the result.
                string fingerprint = _settings.GetTokenFingerprint();
                if (eo == null || selected == null || eo.Id != _documentsEoId ||
                    _documentsTokenFingerprint != fingerprint || party < 0 || party > 2)
                    throw new InvalidOperationException(
                        "Оновіть реєстр, виберіть АЕД і явно оберіть сторону підписання.");
                EExciseAedSigningReview review = await _service.ReadSigningReviewAsync(
                    _user, eo.Id, selected.Id, selected.Number,
                    (EExciseAedSigningParty)party, ReadToken);
                if (fingerprint != _settings.GetTokenFingerprint())
                {
                    ClearDocuments();
                    // This code is turned into a readable message by ShowError.
                    throw new InvalidOperationException("XTRACE_AED_REVIEW_TOKEN_CHANGED");
                }
                var window = new EExciseAedSigningReviewWindow(review, _user, eo.ToString())
                { Owner = Window.GetWindow(this) };
                window.ShowDialog();
            });
        }

        private void AedNumberBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Handled stops the Enter key from being processed further. The load then runs as if
            // the button had been clicked.
            if (e.Key != Key.Return) return;
            e.Handled = true;
            LoadAedButton_OnClick(sender, new RoutedEventArgs());
        }

        private void AedGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click opens a document only when the inspect button would be enabled, so the
            // same busy and selection rules apply.
            if (InspectAedButton.IsEnabled)
                InspectAedButton_OnClick(sender, new RoutedEventArgs());
        }

        private static int? FilterCode(ComboBox box) =>
            (box.SelectedItem as EExciseDocumentFilterChoice)?.Code;

        private async void LoadAedButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RunBusy(async () =>
            {
                // Clearing first means a failed or cancelled load leaves no old register on
                // screen.
                ClearDocuments();
                var eo = OperatorBox.SelectedItem as EExciseEconomicOperator ??
                         throw new InvalidOperationException("Виберіть економічного оператора XTrace.");
                string fingerprint = _settings.GetTokenFingerprint();
                var filter = new EExciseDocumentFilter
                {
                    Number = AedNumberBox.Text,
                    TypeId = FilterCode(AedTypeBox),
                    StatusId = FilterCode(AedStatusBox),
                    CreatedFrom = AedFromPicker.SelectedDate == null
                        ? null
                        : new DateTimeOffset(AedFromPicker.SelectedDate.Value.Date),
                    CreatedTo = AedToPicker.SelectedDate == null
                        ? null
                        : new DateTimeOffset(AedToPicker.SelectedDate.Value.Date.AddDays(1).AddTicks(-1))
                };
                AedContextText.Text = "Завантажую всі сторінки реєстру…";
                try
                {
                    IReadOnlyList<EExciseDocumentSummary> documents =
                        await _service.ReadDocumentsAsync(eo.Id, filter, ReadToken);
                    // The register is rejected if the token changed during the paged read, so it
                    // never carries a fingerprint it was not read with.
                    if (!string.Equals(fingerprint, _settings.GetTokenFingerprint(),
                            StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            "Токен змінився під час читання. Повторіть завантаження реєстру.");
                    // The register context is recorded only after the read succeeds and the
                    // fingerprint check passes.
                    _documentsEoId = eo.Id;
                    _documentsTokenFingerprint = fingerprint;
                    AedGrid.ItemsSource = documents;
                    AedContextText.Text = eo + " · документів: " + documents.Count +
                        " · отримано " + DateTime.Now.ToString("g") +
                        ". Це результат читання, не поточна онлайн-синхронізація." +
                        (documents.Any(x => x.HasUnspecifiedTimeZone)
                            ? Environment.NewLine +
                              "XTrace не передав часовий пояс для частини дат. Вони показані без перерахунку; " +
                              "їх не можна вважати підтвердженим UTC або місцевим часом."
                            : "");
                }
                catch
                {
                    // Any failure clears the partly prepared state and rethrows, so RunBusy shows
                    // the error.
                    ClearDocuments();
                    throw;
                }
            });
        }

        private async void InspectAedButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RunBusy(async () =>
            {
                var eo = OperatorBox.SelectedItem as EExciseEconomicOperator;
                var selected = AedGrid.SelectedItem as EExciseDocumentSummary;
                // Refuses to inspect unless the register was read for the selected operator and
                // the current token. A mismatch also clears the grid.
                if (eo == null || selected == null || eo.Id != _documentsEoId ||
                    _documentsTokenFingerprint != _settings.GetTokenFingerprint())
                {
                    ClearDocuments();
                    throw new InvalidOperationException(
                        "Оновіть реєстр і виберіть АЕД для поточного ЕО та токена.");
                }
                EExciseDocumentInspection inspection =
                    await _service.InspectDocumentAsync(eo.Id, selected.Id, ReadToken);
                // Compares against the register's stored fingerprint, so a token change during the
                // await blocks the window.
                if (_documentsTokenFingerprint != _settings.GetTokenFingerprint())
                {
                    ClearDocuments();
                    throw new InvalidOperationException("Токен змінився. Повторіть завантаження.");
                }
                var window = new EExciseDocumentWindow(inspection, _user, eo.ToString())
                { Owner = Window.GetWindow(this) };
                window.ShowDialog();
            });
        }


private async void ReadAedValidationButton_OnClick(object sender, RoutedEventArgs e)
{
    await RunBusy(async () =>
    {
        var eo = OperatorBox.SelectedItem as EExciseEconomicOperator;
        var selected = AedGrid.SelectedItem as EExciseDocumentSummary;
        string fingerprint = _settings.GetTokenFingerprint();
        // Same precondition as inspection. The fingerprint is captured once and reused for the
        // check after the await.
        if (eo == null || selected == null || eo.Id != _documentsEoId ||
            _documentsTokenFingerprint != fingerprint)
        {
            ClearDocuments();
            throw new InvalidOperationException(
                "Оновіть реєстр і виберіть АЕД для поточного ЕО та токена.");
        }
        EExciseValidationInspection inspection =
            await _service.ReadDocumentValidationAsync(eo.Id, selected.Id, ReadToken);
        if (fingerprint != _settings.GetTokenFingerprint())
        {
            ClearDocuments();
            throw new InvalidOperationException("Токен змінився. Повторіть завантаження.");
        }
        var window = new EExciseValidationWindow(inspection, _user, eo.ToString())
        { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    });
}
        private void OpenSandboxButton_OnClick(object sender, RoutedEventArgs e)
        {
            try { System.Diagnostics.Process.Start("https://my-sb.xtrace.org.ua/"); }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// The guard returns immediately when an operation is running. The linked source lets both
        /// the Cancel button and unloading stop the action. The permission demand sits inside the
        /// try, so a denial is shown like any other error. The finally block disposes the source,
        /// re-enables the controls and refreshes local state after every outcome.
        /// </summary>
        private async Task RunBusy(Func<Task> action)
        {
            if (_busy) return;
            _busy = true;
            _operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            SetBusy(true);
            try
            {
                PermissionService.Demand(_user, "eexcise.view", "читання даних Sandbox");
                await action();
            }
            catch (OperationCanceledException)
            {
                // Cancellation shows a short status instead of an error dialog.
                SyncStatusText.Text = "Операцію скасовано.";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                _busy = false;
                _operation.Dispose();
                _operation = null;
                SetBusy(false);
                RefreshLocalState();
            }
        }

        private void SetBusy(bool busy)
        {
            BusyText.Text = busy ? "Зачекайте…" : string.Empty;
            ProbeButton.IsEnabled = !busy;
            SyncButton.IsEnabled = !busy;
            LookupMarkButton.IsEnabled = !busy;
            LookupUgiButton.IsEnabled = !busy;
            LoadAedButton.IsEnabled = !busy;
            // Detail buttons are recomputed from the grid selection, so ending an operation does
            // not enable them without a selected row.
            InspectAedButton.IsEnabled = !busy && AedGrid.SelectedItem is EExciseDocumentSummary;
            ReadAedValidationButton.IsEnabled = InspectAedButton.IsEnabled;
            AedNumberBox.IsEnabled = !busy;
            AedTypeBox.IsEnabled = !busy;
            AedStatusBox.IsEnabled = !busy;
            AedFromPicker.IsEnabled = !busy;
            AedToPicker.IsEnabled = !busy;
            AedSigningPartyBox.IsEnabled = !busy && PermissionService.Has(_user, "eexcise.manage");
            UpdateSigningReviewButton();
            CancelReadButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            OperatorBox.IsEnabled = !busy;
            ObjectBox.IsEnabled = !busy;
            TokenBox.IsEnabled = !busy;
            // Management controls come back only for users with eexcise.manage, matching the
            // constructor.
            bool manager = !busy && PermissionService.Has(_user, "eexcise.manage");
            SaveTokenButton.IsEnabled = manager;
            DeleteTokenButton.IsEnabled = manager;
            SaveSelectionButton.IsEnabled = manager;
            BindEconomicButton.IsEnabled = manager;
            BindObjectButton.IsEnabled = manager;
        }

        private void DemandManage(string action)
        {
            PermissionService.Demand(_user, "eexcise.manage", action);
        }

        private static string ShortHash(string hash)
        {
            // For example, a 64-character hex hash shows its first 16 characters followed by "…".
            // Shorter hashes are kept whole, plus "…".
            return string.IsNullOrWhiteSpace(hash) ? "—" : hash.Substring(0, Math.Min(16, hash.Length)) + "…";
        }

        private void ShowError(Exception ex)
        {
            // Known error codes from the service and from this view are replaced with user-facing
            // text. Any other message is shown unchanged.
            string message = ex.Message switch
            {
                "XTRACE_AED_REVIEW_TOKEN_CHANGED" =>
                    "Токен змінився або відсутній. Оновіть реєстр і повторіть перевірку перед підписанням.",
                "XTRACE_AED_FILTER_INVALID" => "Перевірте номер, коди типу/статусу та межі періоду АЕД.",
                "XTRACE_AED_ID_MISMATCH" => "XTrace повернув інший документ. Перегляд заблоковано; оновіть реєстр.",
                "XTRACE_AED_VALIDATION_NUMBER_MISMATCH" =>
                    "Номер збереженої перевірки не відповідає вибраному АЕД. Перегляд заблоковано.",
                "XTRACE_AED_VALIDATION_LIMIT" =>
                    "Збережений результат перевірки перевищує безпечний ліміт деталей. Частковий результат не показано.",
                "XTRACE_AED_LIMIT" =>
                    "Реєстр перевищує безпечний ліміт. Звузьте період або додайте фільтри.",
                "XTRACE_AED_RESPONSE_INVALID" =>
                    "Відповідь АЕД не відповідає перевіреному формату. Дані не показано як підтверджені.",
                "XTRACE_AED_PAGINATION_DUPLICATE" or "XTRACE_AED_PAGINATION_INVALID"
                    or "XTRACE_AED_PAGINATION_CHANGED" or "XTRACE_AED_PAGINATION_INCOMPLETE" =>
                    "Не вдалося отримати повний несуперечливий реєстр АЕД. Повторіть читання або звузьте період.",
                _ => ex.Message
            };
            MessageBox.Show(Window.GetWindow(this), message,
                "еАкциз", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
