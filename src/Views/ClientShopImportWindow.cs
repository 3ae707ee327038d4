/*
 * Lets a user holding the migration.clientshop permission pick a Client-Shop backup or database
 * file, analyze it in the background into a preview, and then import selected sections into
 * OutPOSt. Browsing sets the source path and drops any earlier preview. Analyze runs the service's
 * Analyze on a worker thread, stores the result through ReplacePreview and enables Import. Import
 * checks which options depend on others, asks for confirmation, then runs the service's Import on
 * a worker thread, passing progress back through the Dispatcher. The _busy flag guards every
 * handler and window closing, and ReplacePreview hands each discarded preview to
 * CleanupPreparedSource.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class ClientShopImportWindow : Window
    {
        /// <summary>
        /// Checked for permission in the constructor; its Id is passed to the service for every
        /// import.
        /// </summary>
        private readonly User _currentUser;
        /// <summary>
        /// One service instance handles analysis, import, run history and cleanup of prepared
        /// sources for the whole life of the window.
        /// </summary>
        private readonly ClientShopImportService _service = new ClientShopImportService();
        /// <summary>
        /// Read once at construction; both ApplyInterfaceMode and UpdateModernLayout do nothing
        /// when it is false.
        /// </summary>
        private readonly bool _modernInterface;
        /// <summary>
        /// Result of the last successful analysis. Null means nothing has been analyzed, which
        /// keeps Import disabled. Assign it only through ReplacePreview so the replaced preview's
        /// prepared source is cleaned up.
        /// </summary>
        private ClientShopImportPreview _preview;
        /// <summary>
        /// True while a background analysis or import runs. Handlers return early while it is set,
        /// and closing is cancelled.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// The permission check runs after InitializeComponent and styling but before Loaded,
        /// Closing and key handlers are attached. If it throws, the caller gets
        /// UnauthorizedAccessException and the window is never shown.
        /// </summary>
        public ClientShopImportWindow(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();

            if (!PermissionService.Has(_currentUser, "migration.clientshop"))
            {
                throw new UnauthorizedAccessException("Немає права на імпорт Client-Shop.");
            }

            Loaded += ClientShopImportWindow_OnLoaded;
            Closing += ClientShopImportWindow_OnClosing;
            PreviewKeyDown += ClientShopImportWindow_OnPreviewKeyDown;
        }

        /// <summary>
        /// In modern mode, swaps XAML defaults for modern resource styles, brushes, margins and
        /// corner radii. FindResource throws if a key is missing, so every key used here must exist
        /// in the application resources.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            Brush pageBrush = FindResource("BgBrush") as Brush;
            Background = pageBrush;
            ClientShopImportPage.Background = pageBrush;
            ClientShopImportPage.Margin = (Thickness)FindResource("ModernPageMargin");
            ClientShopImportTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            ClientShopImportSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            ClientShopSourceCard.Style = FindResource("ModernSurfaceStyle") as Style;
            ClientShopSourceCard.Padding = new Thickness(14);
            ClientShopSourceCard.CornerRadius = (CornerRadius)FindResource("ModernPanelCornerRadius");
            PreviewCard.Style = FindResource("ModernSurfaceStyle") as Style;
            PreviewCard.Padding = new Thickness(14);
            PreviewCard.CornerRadius = (CornerRadius)FindResource("ModernPanelCornerRadius");
            ClientShopTabs.Style = FindResource("ModernTabControlStyle") as Style;
            RunsGrid.Style = FindResource("ModernDataGridStyle") as Style;
            RunsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            RunsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            RunsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            BrowseSourceButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            AnalyzeButton.Style = FindResource("ModernButtonStyle") as Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ImportButton.Style = FindResource("ModernButtonStyle") as Style;

            // The layout depends on width, so it is rerun on each resize and once after load, when
            // ActualWidth becomes real. The direct call covers construction time.
            SizeChanged += delegate { UpdateModernLayout(); };
            Loaded += delegate { UpdateModernLayout(); };
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || ClientShopImportPage == null)
            {
                return;
            }

            // Before load ActualWidth is 0, so the declared Width is used instead. An unset Width
            // is NaN, which fails width > 0 and keeps the wide layout. At 900 the badge moves to
            // row 1, column 0, spans both columns and aligns left with a 10 top margin. At 1200 it
            // stays in row 0, column 1, aligned right.
            double width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            bool narrow = width > 0 && width < 1000;
            ClientShopImportPage.Margin = narrow
                ? new Thickness(14)
                : (Thickness)FindResource("ModernPageMargin");
            Grid.SetRow(ClientShopVersionBadge, narrow ? 1 : 0);
            Grid.SetColumn(ClientShopVersionBadge, narrow ? 0 : 1);
            Grid.SetColumnSpan(ClientShopVersionBadge, narrow ? 2 : 1);
            ClientShopVersionBadge.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            ClientShopVersionBadge.Margin = narrow ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        }

        private void ClientShopImportWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // An empty box is shown when the service returns null.
            GbakPathTextBox.Text = _service.FindGbak(null) ?? string.Empty;
            // The default password is filled only when the box is empty, so a value already
            // present is kept.
            if (string.IsNullOrEmpty(FirebirdPasswordBox.Password))
            {
                FirebirdPasswordBox.Password = "masterkey";
            }

            ReloadRuns();
            SourcePathTextBox.Focus();
        }

        /// <summary>
        /// Passes 30 to GetRuns. Any failure clears the grid instead of breaking the window, which
        /// matters because this also runs in the import error path.
        /// </summary>
        private void ReloadRuns()
        {
            try
            {
                RunsGrid.ItemsSource = _service.GetRuns(30);
            }
            catch
            {
                RunsGrid.ItemsSource = null;
            }
        }

        private void BrowseSourceButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            // If the dialog is cancelled, the current path and preview stay untouched.
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Виберіть резервну копію Client-Shop",
                Filter = "Client-Shop / Firebird (*.gbk;*.fbk;*.zup;*.fdb)|*.gbk;*.fbk;*.zup;*.fdb|Усі файли (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // A new file makes the old preview stale. ReplacePreview cleans it up, and Import
            // stays disabled until a new analysis succeeds.
            ReplacePreview(null);
            SourcePathTextBox.Text = dialog.FileName;
            PreviewSummaryText.Text = "Файл вибрано. Натисніть «Проаналізувати».";
            // Shows the file size with group separators from the current culture, for example
            // 1234567 as "1,234,567" bytes.
            PreviewDetailsText.Text = new FileInfo(dialog.FileName).Length.ToString("N0") + " байт";
            ImportButton.IsEnabled = false;
        }

        private void BrowseGbakButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Вкажіть gbak.exe",
                Filter = "Firebird gbak (gbak.exe)|gbak.exe|EXE (*.exe)|*.exe"
            };
            if (dialog.ShowDialog(this) == true)
            {
                GbakPathTextBox.Text = dialog.FileName;
            }
        }

        private async void AnalyzeButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            // The path is trimmed. File.Exists returns false for an empty string, so an empty box
            // also triggers the message.
            string source = (SourcePathTextBox.Text ?? string.Empty).Trim();
            if (!File.Exists(source))
            {
                MessageBox.Show(this, "Спочатку виберіть файл Client-Shop.", "Перенесення", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Sets progress to 8 and disables both action buttons until the finally block.
            SetBusy(true, "Відновлюю та перевіряю базу Client-Shop...", 8);
            try
            {
                // Text boxes and the password box are read on the UI thread before Task.Run,
                // because WPF controls cannot be touched from the worker thread.
                string gbak = (GbakPathTextBox.Text ?? string.Empty).Trim();
                string user = (FirebirdUserTextBox.Text ?? string.Empty).Trim();
                string password = FirebirdPasswordBox.Password;
                ClientShopImportPreview preview = await System.Threading.Tasks.Task.Run(() =>
                    _service.Analyze(source, gbak, user, password));

                // The new preview replaces the old one, and the old one's prepared source is
                // cleaned up.
                ReplacePreview(preview);
                // The service may resolve a gbak path of its own; writing it back shows the user
                // the path that was actually used.
                if (!string.IsNullOrWhiteSpace(preview.GbakPath))
                {
                    GbakPathTextBox.Text = preview.GbakPath;
                }

                PreviewSummaryText.Text = preview.Summary;
                PreviewDetailsText.Text = "Штрихкодів: " + preview.BarcodeCount.ToString("N0")
                    + " · товарів із ненульовим залишком: " + preview.ProductWithStockCount.ToString("N0")
                    + " · позицій у чеках: " + preview.SaleItemCount.ToString("N0")
                    + " · позитивний борг клієнтів: " + preview.TotalPositiveCustomerDebt.ToString("N2") + LocalizationService.T(" грн")
                    + "\nОстанній прихід: " + (preview.LatestPurchaseAt.HasValue ? preview.LatestPurchaseAt.Value.ToString("dd.MM.yyyy HH:mm") : "—")
                    + " · останній продаж: " + (preview.LatestSaleAt.HasValue ? preview.LatestSaleAt.Value.ToString("dd.MM.yyyy HH:mm") : "—");
                StatusText.Text = "База Client-Shop перевірена. Можна починати синхронізацію.";
                ProgressBar.Value = 100;
                // Set here for clarity. SetBusy(false) in finally recomputes it from _preview and
                // gives the same result.
                ImportButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // On failure any earlier preview is dropped and cleaned up, so Import cannot run
                // against a stale analysis.
                ReplacePreview(null);
                StatusText.Text = "Не вдалося проаналізувати файл.";
                ProgressBar.Value = 0;
                MessageBox.Show(this, "Не вдалося відкрити базу Client-Shop.\n\n" + ex.Message, "Перенесення", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Requires an analyzed preview. Changing the options does not need a new analysis, because
        /// they are read fresh at click time.
        /// </summary>
        private async void ImportButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_busy || _preview == null)
            {
                return;
            }

            ClientShopImportOptions options = ReadOptions();
            // Stock, purchases, prices and sales all require catalogs, and debt requires
            // counterparties. For example, checking only Stock shows this warning and returns
            // before any confirmation or busy state.
            if (!options.ImportCatalogs && (options.ImportCurrentStock || options.ImportPurchaseHistory || options.ImportPriceHistory || options.ImportSalesHistory))
            {
                MessageBox.Show(this, "Для залишків, закупівель, цін або продажів потрібно також переносити товари.", "Перенесення", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!options.ImportCounterparties && options.ImportCurrentCustomerDebt)
            {
                MessageBox.Show(this, "Для перенесення боргів потрібно також переносити клієнтів.", "Перенесення", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string warning = "Почати синхронізацію з Client-Shop?\n\nПеред змінами OutPOSt автоматично створить PRE_IMPORT резервну копію. Уже імпортовані записи будуть оновлені за ID Client-Shop, а нові — додані.";
            if (options.ImportSalesHistory)
            {
                warning += "\n\nУвімкнена повна історія продажів. На великій базі це може тривати кілька хвилин.";
            }
            // No is the default button, and any answer other than Yes aborts before the window
            // goes busy.
            if (MessageBox.Show(this, warning, "Синхронізація Client-Shop", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            SetBusy(true, "Підготовка імпорту...", 1);
            try
            {
                string user = (FirebirdUserTextBox.Text ?? string.Empty).Trim();
                string password = FirebirdPasswordBox.Password;
                // The service calls this from the worker thread. BeginInvoke posts the update to
                // the UI thread without blocking the import, and the value is clamped to 0..100,
                // so 130 shows as 100 and -5 as 0.
                Action<string, int> progress = (text, value) =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        StatusText.Text = text;
                        ProgressBar.Value = Math.Max(0, Math.Min(100, value));
                    }));
                // The current _preview is used. It stays assigned after both success and failure,
                // so the user can import again without a new analysis.
                ClientShopImportResult result = await System.Threading.Tasks.Task.Run(() =>
                    _service.Import(_preview, options, _currentUser.Id, user, password, progress));
                StatusText.Text = "Синхронізацію завершено. Страховочна копія: " + result.BackupPath;
                ProgressBar.Value = 100;
                // History is reloaded on both success and failure so the grid reflects the attempt
                // just made.
                ReloadRuns();
                MessageBox.Show(this, result.ToDisplayText() + "\n\nСтраховочна копія:\n" + result.BackupPath, "Client-Shop → OutPOSt", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Синхронізацію перервано через помилку. PRE_IMPORT backup збережено.";
                MessageBox.Show(this, "Імпорт не завершено.\n\n" + ex.Message + "\n\nПеред імпортом OutPOSt створив резервну копію, тому зміни можна відкотити.", "Client-Shop → OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
                ReloadRuns();
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// A checkbox that is unchecked or indeterminate (IsChecked null) counts as false.
        /// </summary>
        private ClientShopImportOptions ReadOptions()
        {
            return new ClientShopImportOptions
            {
                ImportCatalogs = CatalogsCheckBox.IsChecked == true,
                ImportCounterparties = CounterpartiesCheckBox.IsChecked == true,
                ImportCurrentStock = StockCheckBox.IsChecked == true,
                ImportCurrentCustomerDebt = DebtCheckBox.IsChecked == true,
                ImportPurchaseHistory = PurchasesCheckBox.IsChecked == true,
                ImportPriceHistory = PricesCheckBox.IsChecked == true,
                ImportSalesHistory = SalesCheckBox.IsChecked == true
            };
        }

        /// <summary>
        /// This can fire while the XAML is still loading, before other named elements are assigned.
        /// The null checks skip that case.
        /// </summary>
        private void SalesCheckBox_OnChanged(object sender, RoutedEventArgs e)
        {
            if (SalesCheckBox == null || SourceHintText == null)
            {
                return;
            }

            SourceHintText.Text = SalesCheckBox.IsChecked == true
                ? "Повна історія продажів увімкнена. Вона переноситься без впливу на поточний склад/касу; актуальні залишки синхронізуються окремо. На великій базі операція може тривати кілька хвилин."
                : "Підтримуються .gbk / .fbk / .zup і вже відновлена .fdb. Якщо Firebird не встановлений, OutPOSt автоматично завантажить службовий portable Firebird 2.5.9.";
        }

        /// <summary>
        /// Import enablement is recomputed from _preview each time. A null status or progress
        /// leaves the current text or bar value as it is.
        /// </summary>
        private void SetBusy(bool busy, string status = null, int? progress = null)
        {
            _busy = busy;
            AnalyzeButton.IsEnabled = !busy;
            ImportButton.IsEnabled = !busy && _preview != null;
            if (status != null) StatusText.Text = status;
            if (progress.HasValue) ProgressBar.Value = progress.Value;
        }

        /// <summary>
        /// Cleanup runs only when a different object replaces an existing preview; passing the same
        /// instance keeps it. Cleanup errors are swallowed so the assignment always happens.
        /// </summary>
        private void ReplacePreview(ClientShopImportPreview next)
        {
            if (_preview != null && !ReferenceEquals(_preview, next))
            {
                try { _service.CleanupPreparedSource(_preview); } catch { }
            }
            _preview = next;
        }

        /// <summary>
        /// While busy, closing is cancelled so the background task is not left running against a
        /// closed window. Otherwise the preview is released and its prepared source cleaned up.
        /// </summary>
        private void ClientShopImportWindow_OnClosing(object sender, CancelEventArgs e)
        {
            if (_busy)
            {
                e.Cancel = true;
                MessageBox.Show(this, "Дочекайтеся завершення поточної операції імпорту.", "Перенесення", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            ReplacePreview(null);
        }

        /// <summary>
        /// Escape is always marked handled but closes the window only when idle. F5 repeats
        /// analysis only when a preview exists, re-reading the source path currently in the text
        /// box.
        /// </summary>
        private void ClientShopImportWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (!_busy) Close();
            }
            else if (e.Key == Key.F5 && !_busy && _preview != null)
            {
                e.Handled = true;
                AnalyzeButton_OnClick(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Clicks are ignored while busy; the Closing handler guards the other ways of closing the
        /// window.
        /// </summary>
        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!_busy) Close();
        }
    }
}
