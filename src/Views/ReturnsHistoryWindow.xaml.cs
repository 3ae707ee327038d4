/*
 * Shows a grid of past sale returns and lets the operator check or retry fiscalization of the
 * selected one. Rows come from ReturnRepository on a background task. ReloadAsync serializes
 * overlapping reloads with two flags, so only the newest result reaches the grid, and it restores
 * the previous selection by Id. RetrySelectedAsync reads the row's MiniT400Status and FiscalStatus
 * to decide whether it only reports or also resets the fiscal record and calls
 * FiscalReceiptProcessor, reloading afterwards. Modern styling and a width-driven layout switch
 * apply only when the modern interface is active at construction.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;

using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    /// <summary>
    /// Repository belongs to one UI window and is not intended for concurrent use; reloads are serialized below.
    /// </summary>
    public partial class ReturnsHistoryWindow : Window
    {
        private readonly User _currentUser;
        private readonly ReturnRepository _repository = new ReturnRepository();
        private readonly FiscalRepository _fiscalRepository = new FiscalRepository();
        private readonly FiscalReceiptProcessor _processor = new FiscalReceiptProcessor();
        /// <summary>
        /// Read once in the constructor, so an appearance change made later does not restyle a
        /// window that is already open.
        /// </summary>
        private readonly bool _modernInterface;
        /// <summary>
        /// True while a retry runs; it blocks a second retry from the button or the Enter key. The
        /// flags are only read and written on the UI thread, because awaits in these handlers
        /// resume on the dispatcher, so no lock is needed.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Marks a running reload loop; _reloadPending records that another reload was asked for
        /// meanwhile, so the running loop fetches again instead of a second loop starting.
        /// </summary>
        private bool _reloadRunning;
        private bool _reloadPending;
        public ReturnsHistoryWindow(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            MiniT400PaymentProgressPresenter.Attach(this, ReturnsHistoryHeaderGrid);
            // Must be assigned before ApplyInterfaceMode, which returns at once while this is
            // false.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();

            // Either of the two permissions enables the button, but the retry path itself checks
            // prro.manage before it touches any fiscal record.
            RetryFiscalButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage")
                || PermissionService.Has(_currentUser, "rro.minit400.manage");

            // The first load waits for Loaded, because ReloadAsync drops its result while IsLoaded
            // is false.
            Loaded += async (s, e) => await ReloadAsync();
        }

        /// <summary>
        /// Localizes the initial layout and styles the existing historical-returns controls in Modern mode.
        /// The event handlers and data queries remain unchanged.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            // Classic mode keeps the styles and content defined in XAML and never hooks the layout
            // handlers below.
            if (!_modernInterface)
            {
                return;
            }

            Brush bgBrush = FindResource("BgBrush") as Brush;
            Background = bgBrush;
            ReturnsHistoryPage.Background = bgBrush;
            ReturnsHistoryPage.Margin = (Thickness)FindResource("ModernPageMargin");

            ReturnsHistoryTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            ReturnsHistoryTitleText.FontSize = 26;
            ReturnsHistorySubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;

            Grid.Style = FindResource("ModernDataGridStyle") as Style;
            Grid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            Grid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            Grid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;

            RefreshButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            RetryFiscalButton.Style = FindResource("ModernButtonStyle") as Style;
            RecoveryCenterButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;

            RefreshButton.Content = ModernUi.IconContent("\uE72C", LocalizationService.T("Оновити"));
            RetryFiscalButton.Content = ModernUi.IconContent("\uE72C", LocalizationService.T("Перевірити фіскалізацію"));
            RecoveryCenterButton.Content = ModernUi.IconContent("\uE777", LocalizationService.T("Recovery Center"));
            CloseButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Закрити"));

            // Registered only in modern mode, so the compact reflow never runs for the classic
            // layout.
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
            // Runs once now so the layout already matches the requested Width before the window is
            // shown.
            UpdateModernLayout();
        }

        /// <summary>
        /// Keeps the Refresh command visible when the window becomes noticeably narrower. The list is the
        /// primary working area, so the command moderately reflows without changing the rest of the page.
        /// </summary>
        private void UpdateModernLayout()
        {
            if (!_modernInterface || ReturnsHistoryPage == null)
            {
                return;
            }

            // Before loading, ActualWidth is 0, so the requested Width is used. If Width is unset
            // (NaN), the test below is false and the wide layout is kept.
            double width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            // Example: at width 900 the layout is compact, so Refresh moves to row 1, column 0,
            // spanning two columns, left-aligned with a 10-unit top gap. At 1200 it returns to row
            // 0, column 1, right-aligned.
            bool compact = width > 0 && width < 1080;
            ReturnsHistoryPage.Margin = compact ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
            System.Windows.Controls.Grid.SetRow(RefreshButton, compact ? 1 : 0);
            System.Windows.Controls.Grid.SetColumn(RefreshButton, compact ? 0 : 1);
            System.Windows.Controls.Grid.SetColumnSpan(RefreshButton, compact ? 2 : 1);
            RefreshButton.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            RefreshButton.Margin = compact ? new Thickness(0, 10, 0, 0) : new Thickness(0);
            ReturnsHistoryActions.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        }

        private async Task ReloadAsync()
        {
            // A call made while a reload runs only raises the flag and returns. Its awaiter
            // completes before any data arrives, and the running loop serves the request.
            if (_reloadRunning)
            {
                _reloadPending = true;
                return;
            }

            _reloadRunning = true;
            try
            {
                do
                {
                    // Cleared before the fetch, so only requests that arrive during this fetch
                    // cause another pass.
                    _reloadPending = false;
                    try
                    {
                        // The selection is captured before the await and matched later by Id,
                        // because the grid receives a different list instance.
                        var selectedId = (Grid.SelectedItem as SaleReturn)?.Id;
                        // The query runs on the thread pool so the window stays responsive; the
                        // continuation resumes on the UI thread, where Grid is touched.
                        var list = await Task.Run(() => _repository.GetRecentReturns(300));
                        // The window closed during the fetch: the result is dropped and the
                        // finally block clears _reloadRunning.
                        if (!IsLoaded)
                        {
                            return;
                        }

                        // A newer request arrived during the fetch. Continue jumps to the while
                        // test, which is true, so this list is discarded and the data is fetched
                        // again. Example: two quick Refresh clicks give two fetches, and only the
                        // second list is shown.
                        if (_reloadPending)
                        {
                            continue;
                        }

                        Grid.ItemsSource = list;
                        if (selectedId.HasValue)
                        {
                            foreach (var item in list)
                            {
                                if (item.Id == selectedId.Value)
                                {
                                    Grid.SelectedItem = item;
                                    break;
                                }
                            }
                        }
                        // This covers two cases: nothing was selected before, or that Id is absent
                        // from the new list. The first row is then selected, so Enter or Retry has
                        // a target.
                        if (Grid.SelectedItem == null && list.Count > 0)
                        {
                            Grid.SelectedIndex = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors after the window closes are dropped silently; the loop still ends
                        // because its condition also checks IsLoaded.
                        if (IsLoaded)
                        {
                            MessageBox.Show(
                                "Не вдалося завантажити історію повернень.\n\n" + ex.Message,
                                "Історія повернень",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }
                    }
                }
                while (_reloadPending && IsLoaded);
            }
            finally
            {
                // Reset in finally, so an exception or early return cannot leave every later call
                // only setting _reloadPending and never fetching.
                _reloadRunning = false;
            }
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
        }

        private async void RetryFiscalButton_OnClick(object sender, RoutedEventArgs e)
        {
            await RetrySelectedAsync();
        }

        private async void Grid_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Enter starts a retry unless one is already running; other keys keep the grid's
            // default handling.
            if (e.Key != Key.Return || _busy)
            {
                return;
            }

            // Marked handled so the DataGrid does not also move to the next row on Enter.
            e.Handled = true;
            await RetrySelectedAsync();
        }

        private async Task RetrySelectedAsync()
        {
            // Checked here too because the button path calls in without testing _busy.
            if (_busy)
            {
                return;
            }

            var selected = Grid.SelectedItem as SaleReturn;
            if (selected == null)
            {
                MessageBox.Show("Виберіть повернення.");
                return;
            }

            // A non-empty MiniT400Status takes precedence over FiscalStatus. Each of its three
            // branches (Done, Pending, anything else) only shows a message and returns without
            // starting a retry.
            if (!string.IsNullOrWhiteSpace(selected.MiniT400Status))
            {
                if (string.Equals(selected.MiniT400Status, "Done", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        "Повернення вже фіскалізовано через MINI-T400ME" + (selected.MiniT400ReceiptNumber.HasValue ? ": чек №" + selected.MiniT400ReceiptNumber.Value + "." : "."),
                        "MINI-T400ME",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else if (string.Equals(selected.MiniT400Status, "Pending", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        "Апаратний чек MINI-T400ME ще не запускався. Відкрийте розділ «РРО MINI-T400» і скористайтеся кнопкою «Завершити очікуючі». Там операція буде запущена лише після окремого підтвердження.",
                        "MINI-T400ME",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    // Any other state is shown together with MiniT400LastError (empty if null) so
                    // the operator can reconcile it by hand.
                    MessageBox.Show(
                        "Повернення MINI-T400ME має стан «" + selected.MiniT400Status + "».\n\nOutPOSt не повторює апаратний фіскальний документ автоматично після невизначеного результату. Звірте фактичний чек/номер на РРО.\n\n" + (selected.MiniT400LastError ?? string.Empty),
                        "MINI-T400ME — потрібна увага",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                return;
            }

            // No fiscal status means the return was local, and nothing is created for it
            // afterwards.
            if (string.IsNullOrWhiteSpace(selected.FiscalStatus))
            {
                MessageBox.Show(
                    "Це повернення було проведене як локальне й не має запису ПРРО або MINI-T400ME. Recovery не створює новий фіскальний документ заднім числом.",
                    "Фіскалізація",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (string.Equals(selected.FiscalStatus, "Done", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Це повернення вже фіскалізовано" + (string.IsNullOrWhiteSpace(selected.FiscalCode) ? "." : ": " + selected.FiscalCode + "."),
                    "ПРРО / CheckBox",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // This is the only permission gate on this path; the informational branches above run
            // for anyone who can press the button or Enter.
            if (!PermissionService.Has(_currentUser, "prro.manage"))
            {
                MessageBox.Show(
                    "Недостатньо прав для повторної фіскалізації CheckBox.",
                    "ПРРО / CheckBox",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The wait state lasts through the await. The finally block recomputes the button's
            // enabled state from permissions rather than restoring its earlier value.
            _busy = true;
            RetryFiscalButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // An existing fiscal record for this return is reset via ResetReturnForRetry
                // before the processor call; with no record, the call goes straight to the
                // processor.
                if (_fiscalRepository.GetForReturn(selected.Id) != null)
                {
                    _fiscalRepository.ResetReturnForRetry(selected.Id);
                }

                FiscalizationResult result = await _processor.TryFiscalizeReturnAsync(
                    selected.Id,
                    true);
                // Reloading before the message means the grid already shows the new status behind
                // the dialog. Icon choice: Information when fiscalized, Warning when NeedsReview,
                // otherwise Information.
                await ReloadAsync();
                MessageBox.Show(result.Message,
                    "ПРРО / CheckBox",
                    MessageBoxButton.OK,
                    result.IsFiscalized
                        ? MessageBoxImage.Information
                        : (result.NeedsReview ? MessageBoxImage.Warning : MessageBoxImage.Information));
            }
            catch (Exception ex)
            {
                // Reloads on failure too, so the grid shows whatever status was saved before the
                // exception.
                await ReloadAsync();
                MessageBox.Show(
                    "Не вдалося повторити фіскалізацію повернення.\n\n" + ex.Message,
                    "ПРРО / CheckBox",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                RetryFiscalButton.IsEnabled = PermissionService.Has(_currentUser, "prro.manage")
                    || PermissionService.Has(_currentUser, "rro.minit400.manage");
                _busy = false;
            }
        }

        private async void RecoveryCenterButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Opening the recovery window needs prro.view, a permission separate from the two that
            // enable retry.
            if (!PermissionService.Has(_currentUser, "prro.view"))
            {
                MessageBox.Show("Недостатньо прав для перегляду ПРРО Recovery Center.");
                return;
            }

            new FiscalRecoveryWindow(_currentUser)
            {
                Owner = this
            }.ShowDialog();

            // ShowDialog blocks until that window closes, so this reload picks up any changes made
            // there.
            await ReloadAsync();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
