/*
 * Lets a user choose quantities from a past sale, post a return, and then fiscalize that return
 * through the channel that recorded the original sale. The constructor checks the "sales.return"
 * permission, fills the grid with returnable lines and shows the refund total; grid edits and the
 * return-all button recompute it through Recalc. PostButton_OnClick runs a chain of guards
 * (selected items, conflicting channels, receipt status, settings, open shift), collects payouts
 * in ReturnPaymentWindow and loops on a preflight check. It then posts the return locally through
 * ReturnRepository, and only after that attempts fiscalization and reports the result.
 * _postingReturn and _dialogCompletionStarted together block double posting and double closing,
 * and CompleteDialog is the shared exit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public partial class SaleReturnWindow : Window
    {
        /// <summary>
        /// The sale being returned; its Id keys every repository and fiscal lookup in this window.
        /// </summary>
        private readonly Sale _sale;
        private readonly User _user;
        private readonly ReturnRepository _repo = new ReturnRepository();
        private readonly FiscalRepository _fiscalRepo = new FiscalRepository();
        private readonly FiscalReceiptProcessor _fiscalProcessor = new FiscalReceiptProcessor();
        private readonly CheckBoxSettingsService _checkBoxSettings = new CheckBoxSettingsService();
        private readonly MiniT400SettingsService _miniT400Settings = new MiniT400SettingsService();
        private readonly MiniT400Repository _miniT400Repository = new MiniT400Repository();
        private readonly MiniT400Service _miniT400Service = new MiniT400Service();
        private readonly CashRepository _cashRepository = new CashRepository();
        private readonly PrroCashierStatusService _nativePrroStatusService = new PrroCashierStatusService();
        /// <summary>
        /// Read once in the constructor; when false, styling and responsive layout code returns
        /// early.
        /// </summary>
        private readonly bool _modernInterface;
        /// <summary>
        /// True from just before the local post until a failure or the finally block resets it; it
        /// blocks re-entry into posting and Cancel while fiscalization is awaited.
        /// </summary>
        private bool _postingReturn;
        /// <summary>
        /// Set only by CompleteDialog and never cleared. It makes further CompleteDialog calls
        /// no-ops and stops the finally block from re-enabling buttons on a closing window.
        /// </summary>
        private bool _dialogCompletionStarted;

        public SaleReturnWindow(Sale sale, User user)
        {
            _sale = sale;
            _user = user;
            // The permission check runs before any UI is built or any data is loaded.
            Security.PermissionService.Demand(_user, "sales.return", "оформлення повернення продажу");
            InitializeComponent();
            // Must be assigned before ApplyInterfaceMode, which reads it.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            TitleText.Text = "Повернення з чека " + sale.Number;
            // The customer name is appended after a separator only when it is not blank; otherwise
            // only the date and time are shown.
            UiLocalizationBehavior.SetDataText(MetaText, sale.CreatedAt.ToString("dd.MM.yyyy HH:mm") + (string.IsNullOrWhiteSpace(sale.CustomerName) ? "" : " · " + sale.CustomerName));
            ItemsGrid.ItemsSource = _repo.GetReturnableItems(sale.Id);
            // Shows the initial total for whatever Quantity values the repository returned.
            Recalc();
        }

        /// <summary>
        /// In classic mode the XAML styles stay untouched.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            Background = FindResource("BgBrush") as System.Windows.Media.Brush;
            SaleReturnPage.Background = FindResource("BgBrush") as System.Windows.Media.Brush;
            SaleReturnPage.Margin = (Thickness)FindResource("ModernPageMargin");

            TitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            TitleText.FontSize = 26;
            MetaText.Style = FindResource("ModernCaptionTextStyle") as Style;
            FiscalReturnHintCard.Style = FindResource("ModernSurfaceStyle") as Style;
            FiscalReturnHintCard.Padding = new Thickness(12);

            ItemsGrid.Style = FindResource("ModernDataGridStyle") as Style;
            ItemsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            ItemsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            ItemsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;

            ReturnAllButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            TotalText.Foreground = FindResource("AccentBrush") as System.Windows.Media.Brush;
            PostButton.Style = FindResource("ModernButtonStyle") as Style;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ReturnAllButton.Content = ModernUi.IconContent("\uE8BB", LocalizationService.T("Повернути все"));
            PostButton.Content = ModernUi.IconContent("\uE73E", LocalizationService.T("Провести повернення"));
            CancelButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Скасувати"));

            // Re-applies the narrow or wide layout on resize and on first load, with an immediate
            // call for the initial state.
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || SaleReturnPage == null)
            {
                return;
            }

            // Before the window is loaded ActualWidth is still 0, so the declared Width is used
            // instead.
            double width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            // A width of 0 counts as wide. For example, at 700 the total panel moves to row 1,
            // left-aligned with a 10 top margin; at 900 it stays in row 0, right-aligned.
            bool narrow = width > 0 && width < 760;
            SaleReturnPage.Margin = narrow ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
            Grid.SetRow(SaleReturnTotalPanel, narrow ? 1 : 0);
            SaleReturnTotalPanel.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            foreach (TextBlock textBlock in SaleReturnTotalPanel.Children.OfType<TextBlock>())
            {
                textBlock.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            }
            SaleReturnTotalPanel.Margin = narrow ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        }

        /// <summary>
        /// The deferred callback clamps the edited quantity to the range 0..AvailableToReturn. For
        /// example, typing 5 with 3 available becomes 3, and -1 becomes 0. Recalc then refreshes
        /// the total.
        /// </summary>
        private void ItemsGrid_OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Даємо колонці записати нове значення перед перерахунком.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.Row.Item is SaleReturnItem it)
                {
                    if (it.Quantity < 0) it.Quantity = 0;
                    if (it.Quantity > it.AvailableToReturn) it.Quantity = it.AvailableToReturn;
                }
                Recalc();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Sets every line to its full returnable quantity, with negative availability floored to
        /// 0.
        /// </summary>
        private void AllButton_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (SaleReturnItem it in ItemsGrid.ItemsSource.Cast<SaleReturnItem>())
                it.Quantity = Math.Max(0, it.AvailableToReturn);
            Recalc();
        }

        /// <summary>
        /// Sums per-line refund amounts, each rounded to 2 decimals, updates the total label and
        /// returns the sum used as the payout amount.
        /// </summary>
        private decimal Recalc()
        {
            decimal total = 0;
            foreach (SaleReturnItem it in ItemsGrid.ItemsSource.Cast<SaleReturnItem>())
            {
                // Quantity still open on the original line; the middle branch compares the
                // requested quantity to it with a 0.0001 tolerance.
                decimal unreturnedQuantity = it.SoldQuantity - it.AlreadyReturnedQuantity;
                decimal line;
                // A sold quantity of zero or less falls back to unit price times quantity, which
                // avoids dividing by SoldQuantity below.
                if (it.SoldQuantity <= 0)
                {
                    line = decimal.Round(it.Quantity * it.UnitPrice, 2);
                }
                else if (Math.Abs(it.Quantity - unreturnedQuantity) < 0.0001m)
                {
                    // Завершальне повернення остачі переносить наш 0.01 округлення лінії на касу.
                    line = decimal.Round(Math.Max(0, it.OriginalLineTotal - it.AlreadyReturnedAmount), 2);
                }
                else
                {
                    // Proportional share of the original line total. For example, a total of 10.00
                    // for 3 units gives 3.33 for each single-unit return; the last unit then takes
                    // 10.00 - 6.66 = 3.34 in the branch above, so the three returns sum to exactly
                    // 10.00.
                    line = decimal.Round(it.OriginalLineTotal / it.SoldQuantity * it.Quantity, 2);
                }
                total += line;
            }

            // The label shows the sum with N2 formatting; the returned value is the same sum
            // rounded.
            TotalText.Text = total.ToString("N2") + LocalizationService.T(" грн");
            return decimal.Round(total, 2);
        }

        /// <summary>
        /// Both flags are checked first so that a second click during an awaited fiscalization, or
        /// after completion, does nothing.
        /// </summary>
        private async void PostButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_postingReturn || _dialogCompletionStarted)
            {
                return;
            }

            // Only lines with a positive quantity become part of the return.
            var items = ItemsGrid.ItemsSource.Cast<SaleReturnItem>().Where(x => x.Quantity > 0).ToList();
            if (items.Count == 0)
            {
                MessageBox.Show("Вкажіть кількість хоча б одного товару.");
                return;
            }
            // Recomputed here so that the amount offered for payout matches the grid's current
            // values.
            decimal totalAmount = Recalc();

            // Which repository holds a receipt for the sale decides the channel. With neither, the
            // return is treated as non-fiscal and may only show a native status afterwards.
            FiscalReceiptRecord sourceFiscalReceipt = _fiscalRepo.GetForSale(_sale.Id);
            bool isFiscalSale = sourceFiscalReceipt != null;
            MiniT400ReceiptRecord sourceMiniT400Receipt = _miniT400Repository.GetForSale(_sale.Id);
            bool isMiniT400Sale = sourceMiniT400Receipt != null;
            // A receipt in both channels stops the return rather than risk a duplicate fiscal
            // document.
            if (isFiscalSale && isMiniT400Sale)
            {
                MessageBox.Show(this,
                    "Для цього продажу знайдені одночасно записи CheckBox і MINI-T400ME. OutPOSt не буде вгадувати, через який канал " +
                    "робити повернення, щоб не створити подвійний фіскальний документ.\n\nСпочатку перевірте історію фіскалізації вручну.",
                    "Фіскалізація / повернення", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The MiniT400 source receipt must be "Done", compared case-insensitively; any other
            // status blocks, and a null status is shown as "?".
            if (isMiniT400Sale && !string.Equals(sourceMiniT400Receipt.Status, "Done", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this,
                    "Початковий чек MINI-T400ME має стан «" + (sourceMiniT400Receipt.Status ?? "?") + "».\n\n" +
                    "Повернення через РРО дозволене лише після підтвердженого Done. Якщо попередня спроба має NeedsReview — звірте паперовий/фіскальний чек на самому РРО.",
                    "MINI-T400ME / повернення", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (isMiniT400Sale)
            {
                MiniT400Settings miniSettings;
                // A failure to read settings is reported and aborts before anything is saved.
                try
                {
                    miniSettings = _miniT400Settings.Load();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Не вдалося прочитати налаштування MINI-T400ME.\n\n" + ex.Message,
                        "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // A MiniT400 sale cannot be returned while that integration is disabled.
                if (!miniSettings.Enabled)
                {
                    MessageBox.Show(this,
                        "Початковий продаж фіскалізований через MINI-T400ME. Увімкніть інтеграцію РРО, щоб повернення було проведене і локально, і у фіскальній пам’яті апарата.",
                        "MINI-T400ME / повернення", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // The same "Done" requirement applies to the FiscalRepository receipt.
            if (isFiscalSale && !string.Equals(sourceFiscalReceipt.Status, "Done", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this,
                    "Початковий чек має незавершений стан ПРРО: «" + (sourceFiscalReceipt.Status ?? "?") + "».\n\n" +
                    "Спочатку відкрийте Recovery Center і дозвірте початковий продаж. Після цього повторіть повернення.",
                    "ПРРО / повернення", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Loaded for every sale but consulted only when the sale is fiscal.
            CheckBoxSettings fiscalSettings = _checkBoxSettings.Load();
            if (isFiscalSale && !fiscalSettings.Enabled)
            {
                MessageBox.Show(this,
                    "Початковий продаж уже фіскалізований. Щоб склад, каса та ПРРО не розійшлися, для його повернення потрібно увімкнути інтеграцію CheckBox.",
                    "ПРРО / повернення", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // With linked shifts, an open cash shift on the sale's register is required before a
            // fiscal return.
            if (isFiscalSale && fiscalSettings.LinkCashAndFiscalShifts && _cashRepository.GetOpenShift(_sale.CashRegisterId) == null)
            {
                MessageBox.Show(this,
                    "Увімкнено зв'язування касової та фіскальної зміни. Перед фіскальним поверненням відкрийте зміну у розділі «Фінанси».\n\n" +
                    "OutPOSt відкриє локальну й фіскальну зміни разом.",
                    "ПРРО / зміна", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The payment dialog gets the total, whether the sale has a customer, and the debt
            // return limit; closing it without confirmation aborts with nothing saved.
            decimal debtReturnLimit = _repo.GetDebtReturnLimit(_sale.Id);
            var payWin = new ReturnPaymentWindow(totalAmount, _sale.CustomerId != null, debtReturnLimit) { Owner = this };
            if (payWin.ShowDialog() != true)
            {
                return;
            }

            // The MiniT400 payment policy is checked against the chosen payouts before anything is
            // saved.
            if (isMiniT400Sale && MiniT400FiscalizationPolicy.HasUnsupportedPayment(payWin.Payments))
            {
                MessageBox.Show(this,
                    "Для фіскального повернення MINI-T400ME підтримується виплата готівкою, карткою або їх комбінацією. " +
                    "Не можна підміняти виплату покупцю зменшенням боргу чи іншим неперевіреним типом оплати.",
                    "MINI-T400ME / повернення", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SaleReturn ret = new SaleReturn { SaleId = _sale.Id, Items = items, Payments = payWin.Payments };
            // The preflight is evaluated repeatedly. The loop exits when the preflight is not
            // applicable or allows the return; when it blocks, the preflight window is shown, and
            // only a true result re-evaluates. Any other result or an exception aborts without
            // saving.
            while (true)
            {
                PrroCashierFiscalPreflightResult preflight;
                try
                {
                    preflight = new PrroCashierFiscalPreflightService().EvaluateReturn(ret, isFiscalSale, isMiniT400Sale);
                }
                catch (Exception ex)
                {
                    DiagnosticsService.WriteOperationalLog("native-prro-return-fiscal-preflight", ex);
                    MessageBox.Show(this, "Повернення НЕ збережено: не вдалося виконати локальний Native ПРРО preflight.\n\n" + ex.Message,
                        "Native ПРРО / повернення", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!preflight.Applicable || preflight.Allowed)
                {
                    break;
                }

                var preflightWindow = new PrroCashierFiscalPreflightWindow(preflight, ret, _user) { Owner = this };
                bool? choice = preflightWindow.ShowDialog();
                if (choice != true)
                {
                    return;
                }
            }

            // From here on, Cancel and re-posting are disabled until a failure or the finally
            // block restores them.
            _postingReturn = true;
            PostButton.IsEnabled = false;
            CancelButton.IsEnabled = false;

            try
            {
                // The local post happens before any fiscal call. If it fails, the buttons and flag
                // are restored so the user can retry from the same window.
                _repo.PostReturn(ret, _user.Id, isFiscalSale, isMiniT400Sale);
            }
            catch (Exception ex)
            {
                _postingReturn = false;
                PostButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                MessageBox.Show("Не вдалося провести повернення. Жодних змін не повинно бути збережено.\n\n" + ex.Message,
                    "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            PrroCashierStatusView nativeStatus = null;
            // The native status is read only for non-fiscal sales when the module is enabled. A
            // read failure is logged and leaves nativeStatus null, so the message simply omits the
            // native section.
            if (!isFiscalSale && !isMiniT400Sale && ModuleRuntime.IsEnabled("native-prro"))
            {
                try { nativeStatus = _nativePrroStatusService.GetReturn(ret.Id); }
                catch (Exception statusEx) { DiagnosticsService.WriteOperationalLog("native-prro-return-status-read", statusEx); }
            }

            try
            {
                if (isMiniT400Sale)
                {
                    MiniT400FiscalizationResult result;
                    try
                    {
                        // Runs on the thread pool so the UI stays responsive; it uses ret.Id as
                        // read after PostReturn.
                        result = await Task.Run(() => _miniT400Service.FiscalizeReturn(ret.Id));
                    }
                    catch (Exception ex)
                    {
                        // Локальне повернення зберігається; сервісний виняток не стає
                        // другим джерелом правди і не має дати користувачеві додатковий retry.
                        MiniT400ReturnReceiptRecord failed = _miniT400Repository.GetForReturn(ret.Id);
                        // After an exception, the stored return receipt status decides
                        // NeedsReview, and either way the window closes without offering a retry.
                        bool review = failed != null && string.Equals(failed.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase);
                        result = new MiniT400FiscalizationResult
                        {
                            ReturnId = ret.Id,
                            SaleId = ret.SaleId,
                            NeedsReview = review,
                            Message = "Локальне повернення вже збережено. Не вдалося завершити зв’язок із MINI-T400ME: " + ex.Message +
                                      (review ? "\n\nСтан: NeedsReview — автоматичний повтор заборонено." : "\n\nАпаратний документ залишився у безпечному стані для перевірки в розділі «РРО MINI-T400».")
                        };
                    }

                    string miniReturnMessage = "Повернення " + ret.Number + " проведено локально на " + ret.TotalAmount.ToString("N2") + LocalizationService.T(" грн.\n\n");
                    // A Warning icon is shown only for NeedsReview without success; all other
                    // outcomes show Information.
                    MessageBox.Show(this, miniReturnMessage + result.Message,
                        "MINI-T400ME / повернення", MessageBoxButton.OK,
                        result.Success ? MessageBoxImage.Information : (result.NeedsReview ? MessageBoxImage.Warning : MessageBoxImage.Information));
                    CompleteDialog(true);
                    return;
                }

                if (!isFiscalSale)
                {
                    string nativeReturnMessage = "Повернення " + ret.Number + " проведено на " + ret.TotalAmount.ToString("N2") + LocalizationService.T(" грн.");
                    if (nativeStatus != null && nativeStatus.Visible)
                    {
                        nativeReturnMessage += "\n\nNative ПРРО: " + nativeStatus.Title + "\n" + nativeStatus.Details;
                    }
                    // Recovery is offered, with Yes/No buttons, only when the status requires
                    // attention, allows recovery and the user holds "prro.view".
                    bool openNativeRecovery = nativeStatus != null
                        && nativeStatus.RequiresAttention
                        && nativeStatus.CanOpenRecovery
                        && Security.PermissionService.Has(_user, "prro.view");
                    if (openNativeRecovery)
                    {
                        nativeReturnMessage += "\n\nВідкрити Recovery зараз?";
                    }
                    MessageBoxResult openNativePrompt = MessageBox.Show(this, nativeReturnMessage,
                        nativeStatus != null && nativeStatus.Visible ? "Native ПРРО / повернення" : "OutPOSt", openNativeRecovery ? MessageBoxButton.YesNo : MessageBoxButton.OK,
                        nativeStatus != null && nativeStatus.RequiresAttention ? MessageBoxImage.Warning : MessageBoxImage.Information);
                    if (openNativeRecovery && openNativePrompt == MessageBoxResult.Yes)
                    {
                        OpenNativePrroRecovery(nativeStatus);
                    }
                    CompleteDialog(true);
                    return;
                }

                try
                {
                    // The return stays posted locally whether this succeeds or throws; an
                    // exception is shown as a warning pointing to the Recovery Center.
                    FiscalizationResult result = await _fiscalProcessor.TryFiscalizeReturnAsync(ret.Id, true);
                    string fiscalReturnMessage = "Повернення " + ret.Number + " проведено локально на " + ret.TotalAmount.ToString("N2") + LocalizationService.T(" грн.\n\n");
                    MessageBox.Show(this, fiscalReturnMessage + result.Message,
                        "ПРРО / повернення", MessageBoxButton.OK,
                        result.IsFiscalized ? MessageBoxImage.Information : (result.NeedsReview ? MessageBoxImage.Warning : MessageBoxImage.Information));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Повернення " + ret.Number + " вже проведено локально на " + ret.TotalAmount.ToString("N2") + LocalizationService.T(" грн.\n\n") + "Не вдалося завершити зв’язок із CheckBox: " + ex.Message + "\n\nПеревірте документ у ПРРО Recovery Center.",
                        "ПРРО / повернення", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Reached after either the result message or the exception message, so the dialog
                // closes in both cases.
                CompleteDialog(true);
            }
            finally
            {
                // Restores the buttons only if an exception escaped the reporting code above
                // before completion and the window is still loaded.
                if (!_dialogCompletionStarted && IsLoaded)
                {
                    _postingReturn = false;
                    PostButton.IsEnabled = true;
                    CancelButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Opens the recovery window only when the module is enabled and the status allows recovery
        /// and carries a StoreId.
        /// </summary>
        private void OpenNativePrroRecovery(PrroCashierStatusView status)
        {
            if (!ModuleRuntime.IsEnabled("native-prro"))
            {
                return;
            }
            if (status == null || !status.CanOpenRecovery || !status.StoreId.HasValue)
            {
                return;
            }

            var recovery = new PrroPaymentFiscalSagaWindow(_user, status.StoreId.Value, status.SagaId) { Owner = this };
            recovery.ShowDialog();
        }

        /// <summary>
        /// Idempotent single exit for both the posting and Cancel paths.
        /// </summary>
        private void CompleteDialog(bool result)
        {
            if (_dialogCompletionStarted)
            {
                return;
            }
            _dialogCompletionStarted = true;
            try
            {
                // Setting DialogResult throws InvalidOperationException when the window was not
                // opened with ShowDialog, so Close is the fallback.
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancel is ignored while a return is being posted.
            if (_postingReturn)
            {
                return;
            }
            CompleteDialog(false);
        }
    }
}
