/*
 * Two WPF dialogs for the fiscal (ПРРО) workflow. The first edits the excise marks of one sale or
 * return line. It loads the buffered marks, takes one mark per line and can look each mark up
 * through the e-excise service; that lookup is informational only. It hands the list back through
 * a save callback only when the count is exact and no mark repeats. The second shows an execution
 * evidence snapshot for a store: jobs, history, contract flags, and the selected job's canonical
 * evidence with its hash. It reloads after each child dialog it opens closes. In the marks dialog,
 * a cancellation source shared with the async lookup is cancelled when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class PrroExciseMarksWindow : Window
    {
        /// <summary>
        /// A negative value means the quantity cannot be turned into a whole number of marks. The
        /// hint text changes for that case, and Save refuses to store anything.
        /// </summary>
        private readonly int _requiredCount;
        /// <summary>
        /// This callback writes the list back to PrroExciseMarkBuffer for the bound item. Save
        /// calls it only after every check has passed.
        /// </summary>
        private readonly Action<IEnumerable<string>> _save;
        private readonly bool _modernInterface;

        /// <summary>
        /// Cancelled from the Closed handler, so a lookup loop that is still awaiting stops instead
        /// of writing to a closed window.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        /// <summary>
        /// Guards against re-entry, because the async void click handler can be clicked again while
        /// it is awaiting a lookup.
        /// </summary>
        private bool _eExciseBusy;

        /// <summary>
        /// A null item gives a null product name and quantity 0. The lambda captures the item, so
        /// saving writes to the same buffer entry that Get read from.
        /// </summary>
        public PrroExciseMarksWindow(SaleItem item, int requiredCount)
            : this(item?.ProductName, item?.Quantity ?? 0m, requiredCount, PrroExciseMarkBuffer.Get(item), x => PrroExciseMarkBuffer.Replace(item, x)) { }
        public PrroExciseMarksWindow(SaleReturnItem item, int requiredCount)
            : this(item?.ProductName, item?.Quantity ?? 0m, requiredCount, PrroExciseMarkBuffer.Get(item), x => PrroExciseMarkBuffer.Replace(item, x)) { }

        /// <summary>
        /// A null save callback throws before any UI is built. Both public constructors always pass
        /// a lambda, so that check only matters for new callers.
        /// </summary>
        private PrroExciseMarksWindow(string productName, decimal quantity, int requiredCount, IEnumerable<string> current, Action<IEnumerable<string>> save)
        {
            _requiredCount = requiredCount;
            _save = save ?? throw new ArgumentNullException(nameof(save));
            InitializeComponent();
            // Must run after InitializeComponent, because it restyles named elements that only
            // exist once the XAML has loaded.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive; ApplyInterfaceMode();
            UiLocalizationBehavior.SetDataText(TitleText, LocalizationService.T("Марки · ") + (productName ?? LocalizationService.T("товар")));
            // The "0.###" format drops trailing zeros and keeps up to three decimals. For example,
            // 2.500 shows as "2.5" and 3 shows as "3".
            HintText.Text = requiredCount >= 0 ? "Кількість: " + quantity.ToString("0.###") + ". Потрібно рівно " + requiredCount + " унікальних марк." : "Для цієї кількості неможливо визначити безпечну поштучну кількість марок.";
            // Uses the same NormalizeMarks as CurrentMarks, so the text shown at open matches what
            // Save would count.
            MarksBox.Text = string.Join(Environment.NewLine, PrroCashierFiscalPreflightPolicy.NormalizeMarks(current));
            ConfigureEExciseValidation();
            Closed += delegate { _lifetime.Cancel(); };
            // Puts the caret after the last mark so the cashier can append the next scan straight
            // away.
            Loaded += delegate { MarksBox.Focus(); MarksBox.CaretIndex = MarksBox.Text.Length; };
        }


        /// <summary>
        /// Runs only in modern mode; classic mode keeps the styles declared in XAML.
        /// </summary>
        private void ApplyInterfaceMode() { if (!_modernInterface) return; Brush surface = FindResource("BgBrush") as Brush; Background = surface; ExciseMarksPage.Background = surface; ExciseMarksPage.Margin = (Thickness)FindResource("ModernPageMargin"); TitleText.Style = FindResource("ModernPageTitleTextStyle") as Style; TitleText.FontSize = 26; HintText.Style = FindResource("ModernCaptionTextStyle") as Style; ExciseMarksHintCard.Style = FindResource("ModernSurfaceStyle") as Style; ExciseMarksHintCard.Padding = new Thickness(10); EExciseValidationPanel.Style = FindResource("ModernSurfaceStyle") as Style; EExciseValidationPanel.Padding = new Thickness(10); ValidateEExciseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style; SaveButton.Style = FindResource("ModernButtonStyle") as Style; CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style; }
        private void ConfigureEExciseValidation()
        {
            // With the module off, the validation panel is left as declared. The token is checked
            // before the operator, so only the first missing prerequisite is reported.
            if (!ModuleRuntime.IsEnabled("e-excise")) return;
            EExciseValidationPanel.Visibility = Visibility.Visible;
            EExciseSettings settings = new EExciseRepository().GetSettings();
            bool token = new EExciseSettingsService().HasToken;
            if (!token)
                EExciseValidationText.Text = "Для перевірки адміністратор має зберегти свіжий Sandbox-токен у розділі «еАкциз / XTrace».";
            else if (string.IsNullOrWhiteSpace(settings.SelectedEconomicOperatorId))
                EExciseValidationText.Text = "Для перевірки адміністратор має вибрати економічного оператора в розділі «еАкциз / XTrace».";
            else
                EExciseValidationText.Text = "Готово до перевірки через вибраного економічного оператора. Результат не впливає на збереження марок.";
        }
        private async void ValidateEExciseButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_eExciseBusy)
                return;
            // Validates the marks currently in the text box, including unsaved edits, not the
            // buffered list.
            List<string> marks = CurrentMarks();
            if (marks.Count == 0)
            {
                MessageBox.Show(this, "Спочатку введіть хоча б одну марку.", "еАкциз", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Settings and the token are read again at click time, so changes an administrator
            // made after the window opened apply here.
            EExciseRepository repository = new EExciseRepository();
            EExciseSettings settings = repository.GetSettings();
            if (string.IsNullOrWhiteSpace(settings.SelectedEconomicOperatorId))
            {
                MessageBox.Show(this, "Адміністратор ще не вибрав економічного оператора XTrace.", "еАкциз", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!new EExciseSettingsService().HasToken)
            {
                MessageBox.Show(this, "Свіжий Sandbox-токен еАкциз ще не налаштовано.", "еАкциз", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Set before the first await, and reset in finally on every exit path, including
            // cancellation.
            _eExciseBusy = true;
            ValidateEExciseButton.IsEnabled = false;
            EExciseValidationText.Text = "Перевіряю " + marks.Count + " марк. у Sandbox…";
            try
            {
                EExciseService service = EExciseService.CreateDefault(null);
                StringBuilder result = new StringBuilder();
                int found = 0;
                // Looks marks up one at a time. A failure on one mark is recorded on its own line,
                // and the loop moves on to the next mark.
                foreach (string markCode in marks)
                {
                    try
                    {
                        EExciseMarkLookup lookup = await service.LookupMarkAsync(settings.SelectedEconomicOperatorId, markCode, _lifetime.Token);
                        found++;
                        result.AppendLine(DisplayMark(markCode) + ": знайдено · статус УІ " + EExciseStatusText.Display(lookup.StatusId) + " · статус ЕМ " + EExciseStatusText.Display(lookup.ElectronicStampStatusId) + " · поточний об'єкт " + ShortId(lookup.CurrentObjectId));
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so the outer catch reports it as cancelled
                        // rather than as a failure of this mark. Any results gathered so far are
                        // discarded.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        result.AppendLine(DisplayMark(markCode) + ": не підтверджено · " + SafeLookupMessage(ex));
                    }
                }
                // The header is prepended only after the loop, because the found count is known
                // only then. For example, three marks with two lookups succeeding gives
                // "Перевірено: 3; знайдено: 2".
                result.Insert(0, "Перевірено: " + marks.Count + "; знайдено: " + found + ". Це інформаційний результат і він не впливає на продаж." + Environment.NewLine);
                EExciseValidationText.Text = result.ToString().TrimEnd();
            }
            catch (OperationCanceledException)
            {
                EExciseValidationText.Text = "Перевірку скасовано.";
            }
            finally
            {
                _eExciseBusy = false;
                ValidateEExciseButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// "\r\n" comes first in the separator list so a Windows line break splits once rather than
        /// into "\r" and "\n". Empty entries are kept here and passed to NormalizeMarks.
        /// </summary>
        private List<string> CurrentMarks()
        {
            return PrroCashierFiscalPreflightPolicy.NormalizeMarks((MarksBox.Text ?? string.Empty)
                .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None));
        }
        /// <summary>
        /// Marks of up to 16 characters are shown whole. For example, a 20-character mark shows its
        /// first 8 characters, an ellipsis and its last 6.
        /// </summary>
        private static string DisplayMark(string value)
        {
            string clean = (value ?? string.Empty).Trim();
            return clean.Length <= 16
                ? clean
                : clean.Substring(0, 8) + "…" + clean.Substring(clean.Length - 6);
        }
        /// <summary>
        /// The ellipsis is appended even when the value is shorter than 8 characters, so "abc"
        /// becomes "abc…".
        /// </summary>
        private static string ShortId(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? "—"
                : value.Substring(0, Math.Min(8, value.Length)) + "…";
        }
        /// <summary>
        /// The message checks run in order: a case-insensitive "не знайдено", then "токен", then an
        /// exact "Sandbox XTrace" prefix, which is passed through unchanged. Any other message is
        /// replaced by a generic text.
        /// </summary>
        private static string SafeLookupMessage(Exception ex)
        {
            string message = ex?.Message ?? "невідома помилка";
            if (message.IndexOf("не знайдено", StringComparison.OrdinalIgnoreCase) >= 0)
                return "не знайдено";
            if (message.IndexOf("токен", StringComparison.OrdinalIgnoreCase) >= 0)
                return "помилка доступу Sandbox";
            return message.StartsWith("Sandbox XTrace", StringComparison.Ordinal)
                ? message
                : "помилка read-only перевірки";
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e) => Save();
        /// <summary>
        /// Setting DialogResult closes the modal dialog.
        /// </summary>
        private void CancelButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// The checks run in a fixed order: bad quantity, exact count, then duplicates. For
        /// example, with 2 marks required and "A","A" entered, the count passes but Distinct yields
        /// 1, so the duplicate warning shows.
        /// </summary>
        private void Save()
        {
            var marks = CurrentMarks();
            if (_requiredCount < 0) { MessageBox.Show(this, "Поштучне маркування не підтримує дробову/некоректну кількість. Спочатку виправте кількість товару.", "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (marks.Count != _requiredCount) { MessageBox.Show(this, "Потрібно ввести рівно " + _requiredCount + " марк.; зараз введено " + marks.Count + ".", "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Ordinal comparison, so marks that differ only by letter case count as different.
            if (marks.Distinct(StringComparer.Ordinal).Count() != marks.Count) { MessageBox.Show(this, "Список містить дубль марки. Кожна марка в документі має бути унікальною.", "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            _save(marks);
            // DialogResult true is set only after the callback returns, so the caller sees success
            // only once the marks are stored.
            DialogResult = true;
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Ctrl+Enter saves. A plain Enter is not handled here, so it reaches the text
            // box.
            if (e.Key == Key.Escape) { e.Handled = true; DialogResult = false; }
            else if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) { e.Handled = true; Save(); }
        }
    }

    public partial class PrroExecutionEvidenceWindow : Window
    {
        /// <summary>
        /// Each window creates its own service instance.
        /// </summary>
        private readonly PrroExecutionEvidenceService _service = new PrroExecutionEvidenceService();
        private readonly User _user;
        private readonly long _storeId;
        private readonly bool _modernInterface;

        public PrroExecutionEvidenceWindow(User user, long storeId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _storeId = storeId;
            // The permission check runs before InitializeComponent, so no UI is built for a user
            // who fails it.
            PermissionService.Demand(_user, "prro.view", "перегляд Native ПРРО TEST evidence");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive; ApplyInterfaceMode();
            // Loading is deferred until Loaded, so a failure is shown in SummaryText instead of
            // surfacing from the constructor.
            Loaded += delegate { Reload(); };
        }

        private void ApplyInterfaceMode() { if (!_modernInterface) return; Brush surface = FindResource("BgBrush") as Brush; Background = surface; ExecutionEvidencePage.Background = surface; ExecutionEvidencePage.Margin = (Thickness)FindResource("ModernPageMargin"); ExecutionEvidenceTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style; ExecutionEvidenceContractCard.Style = FindResource("ModernSurfaceStyle") as Style; ExecutionEvidenceTabs.Style = FindResource("ModernTabControlStyle") as Style; foreach (DataGrid grid in new[] { JobsGrid, HistoryGrid }) { grid.Style = FindResource("ModernDataGridStyle") as Style; grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style; grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style; grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style; } RefreshButton.Style = FindResource("ModernButtonStyle") as Style; CopyButton.Style = FindResource("ModernButtonStyle") as Style; foreach (Button button in new[] { SessionButton, PlanButton, ActivationButton }) button.Style = FindResource("ModernSecondaryButtonStyle") as Style; }
        private void Reload()
        {
            try
            {
                // A single Capture call feeds the jobs, summary and contract line. History comes
                // from a separate call with the argument 200.
                var snapshot = _service.Capture(_storeId);
                JobsGrid.ItemsSource = snapshot.Jobs;
                HistoryGrid.ItemsSource = _service.GetHistory(_storeId, 200);
                SummaryText.Text = snapshot.Summary;
                ContractText.Text = "protocol " + (snapshot.Contract.RequiredProtocolRevision ?? "—") +
                    " · contract " + Short(snapshot.Contract.ContractFingerprint) +
                    " · runtime " + (snapshot.Contract.RuntimeTypeId ?? "—") +
                    " · TEST-only " + (snapshot.Contract.TestOnlyBoundaryVerified ? "VERIFIED" : "BLOCKED") +
                    " · executor " + (snapshot.Contract.RemoteSaleReturnExecutionWired ? "WIRED" : "DISABLED") +
                    " · production " + (snapshot.Contract.ProductionExecutionEnabled ? "ENABLED" : "DISABLED");
                // Keeps an existing selection and otherwise selects the first row.
                if (JobsGrid.SelectedItem == null && JobsGrid.Items.Count > 0)
                    JobsGrid.SelectedIndex = 0;
                // Called explicitly because the evidence text must refresh even when the selection
                // does not change.
                RenderSelected();
            }
            catch (Exception ex)
            {
                // If Capture throws, the grids keep their old contents. If GetHistory throws,
                // JobsGrid already shows the new jobs.
                SummaryText.Text = "Evidence error: " + ex.Message;
            }
        }
        private void RenderSelected()
        {
            PrroExecutionEvidenceRow item = JobsGrid.SelectedItem as PrroExecutionEvidenceRow;
            // The hash line is appended straight after CanonicalEvidence, with no separator added.
            EvidenceTextBox.Text = item == null
                ? string.Empty
                : item.CanonicalEvidence + "evidence_sha256=" + item.EvidenceSha256 + Environment.NewLine;
        }
        private void RefreshButton_OnClick(object sender, RoutedEventArgs e) => Reload();
        private void JobsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e) => RenderSelected();
        private void CopyButton_OnClick(object sender, RoutedEventArgs e)
        {
            string text = EvidenceTextBox.Text;
            // Nothing is copied when the evidence box is blank, for example when no row is
            // selected.
            if (string.IsNullOrWhiteSpace(text))
                return;
            // A clipboard failure is reported in the summary line instead of propagating.
            try { Clipboard.SetText(text); SummaryText.Text = "Evidence скопійовано в буфер обміну. Жодного network/KEP виклику не виконано."; }
            catch (Exception ex) { SummaryText.Text = "Не вдалося скопіювати evidence: " + ex.Message; }
        }
        /// <summary>
        /// The child dialog is modal, and Reload runs after it closes so any changes it made
        /// appear.
        /// </summary>
        private void SessionButton_OnClick(object sender, RoutedEventArgs e)
        { PrroExecutionSessionWindow window = new PrroExecutionSessionWindow(_user, _storeId){ Owner = this }; window.ShowDialog(); Reload(); }
        private void PlanButton_OnClick(object sender, RoutedEventArgs e)
        { PrroExecutionPlanWindow window = new PrroExecutionPlanWindow(_user, _storeId){ Owner = this }; window.ShowDialog(); Reload(); }
        private void ActivationButton_OnClick(object sender, RoutedEventArgs e)
        { PrroProtocolActivationWindow window = new PrroProtocolActivationWindow(_user, _storeId){ Owner = this }; window.ShowDialog(); Reload(); }
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            // Ctrl+F12 is tested before plain F12; reversing the order would send both to the plan
            // dialog.
            if (e.Key == Key.F5) { e.Handled = true; Reload(); }
            else if (e.Key == Key.F11) { e.Handled = true; ActivationButton_OnClick(this, new RoutedEventArgs()); }
            else if (ctrl && e.Key == Key.F12) { e.Handled = true; SessionButton_OnClick(this, new RoutedEventArgs()); }
            else if (e.Key == Key.F12) { e.Handled = true; PlanButton_OnClick(this, new RoutedEventArgs()); }
            else if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        }
        /// <summary>
        /// Keeps the first 12 characters plus an ellipsis; a blank value shows as "—".
        /// </summary>
        private static string Short(string value)
        { return string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…"; }
    }
}
