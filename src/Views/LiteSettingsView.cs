/*
 * A scrollable settings page whose constructor appends headings, text blocks, selectors and action
 * buttons to one stack panel in display order, with the status line added last. Every button runs
 * through Action, which blocks re-entry with _busy and disables the panel while its task runs,
 * putting any exception message in the status line. Language and currency are saved together and
 * apply after a restart; backup, restore and Excel export/import call services on worker threads.
 * Restore also coordinates with the main window and application to quiesce the UI, shut down,
 * replace the database and close the window.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public sealed class LiteSettingsView : UserControl
    {
        private static string T(string value) { return LocalizationService.T(value); }

        private readonly User _user;
        private readonly StackPanel _body = new StackPanel { MaxWidth = 880, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) };
        /// <summary>
        /// True while an action's task runs; checked by Action so a second click cannot start
        /// another task.
        /// </summary>
        private bool _busy;

        public LiteSettingsView(User user)
        {
            _user = user ?? throw new ArgumentNullException("user");
            Content = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(22) };
            Heading("Повна версія програми");
            Text("OutPOSt — програма для обліку та керування магазином. Автор: Олег Коваль.");
            Text("Повна версія відкриває розширений складський облік, інвентаризації та списання, звіти й аналітику, роботу з персоналом, друк документів і цінників, підключення фіскального обладнання, кабінет директора, резервну касу та віддалені закупівлі.");
            // Synchronous actions return Task.CompletedTask to fit the Func<Task> signature;
            // UseShellExecute is required so the address opens in the default browser rather than
            // being run as a program.
            Action("Дізнатися більше на pos-vendor.example", () => { Process.Start(new ProcessStartInfo("https://pos-vendor.example/") { UseShellExecute = true }); return Task.CompletedTask; });
            Text("OutPOSt Lite  1.1.1", 26);
            Text("Безкоштовна безстрокова версія.");
            Text("Закупівлі та продаж. Один склад і один користувач. Друк та онлайн-модулі недоступні.");

            Heading("PIN-код");
            Text("PIN-код захищає вхід у локальну програму. Його можна змінити або вимкнути.");
            Action("Налаштувати PIN-код", () =>
            {
                // The PIN window is modal and owned by the host window; its result is ignored.
                new LitePinWindow(LitePinWindow.Purpose.Change) { Owner = Window.GetWindow(this) }.ShowDialog();
                return Task.CompletedTask;
            });

            Heading("Мова та валюта");
            var language = new ComboBox { Width = 300, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 8), DisplayMemberPath = "NativeName", SelectedValuePath = "Code" };
            // The saved language code preselects the matching item through SelectedValuePath; a
            // code outside these three choices leaves nothing selected.
            language.ItemsSource = new[] { new AppLanguageChoice { Code = "uk", NativeName = "Українська" }, new AppLanguageChoice { Code = "en", NativeName = "English" }, new AppLanguageChoice { Code = "ru", NativeName = "Русский" } }; language.SelectedValue = new LanguageSettingsService().Load().LanguageCode;
            _body.Children.Add(language);
            // Currency choices and the current code come from AccountingCurrency; the selection is
            // read only when saving.
            var currency = new ComboBox { Width = 300, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8), DisplayMemberPath = "Label", SelectedValuePath = "Code", ItemsSource = AccountingCurrency.Choices, SelectedValue = AccountingCurrency.CurrentCode };
            _body.Children.Add(currency);
            Text("Зміна валюти не перераховує збережені суми. Мову й валюту буде застосовано після перезапуску.");
            Action("Зберегти налаштування", () =>
            {
                // Language and currency are written in one action, so both are stored together
                // even when only one changed.
                new LanguageSettingsService().Save(new LanguageSettings { LanguageCode = Convert.ToString(language.SelectedValue) });
                // The selected currency code, an empty dictionary and the user's Id are passed to
                // the repository.
                new PurchaseCurrencySettingsRepository().Save(Convert.ToString(currency.SelectedValue), new System.Collections.Generic.Dictionary<string, decimal?>(), _user.Id);
                _status.Text = T("Налаштування збережено. Перезапустіть OutPOSt Lite.");
                return Task.CompletedTask;
            });

            Heading("Резервні копії");
            Text("Копії створюються локально. Відновлення замінює базу Lite та закриває програму.");
            Action("Створити резервну копію", async () =>
            {
                // The backup runs on a worker thread; the returned FilePath goes into the status
                // line on its own line.
                var info = await Task.Run(() => new BackupService().CreateManualBackup());
                _status.Text = T("Копію збережено:") + "\n" + info.FilePath;
            });
            // RestoreAsync already matches Func<Task>, so it is passed directly and gets Action's
            // busy guard and error display.
            Action("Відновити резервну копію", RestoreAsync);

            Heading("Каталог товарів");
            Action("Експортувати товари в Excel", async () =>
            {
                var picker = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "OutPOSt-Lite-products.xlsx" };
                // Cancelling the dialog returns with no status change.
                if (picker.ShowDialog(Window.GetWindow(this)) != true) return;
                await Task.Run(() => new ProductExcelService().Export(picker.FileName));
                _status.Text = T("Експорт завершено.");
            });
            Action("Імпортувати товари з Excel", async () =>
            {
                var picker = new Microsoft.Win32.OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", CheckFileExists = true };
                if (picker.ShowDialog(Window.GetWindow(this)) != true) return;
                // The preview reads the file before the user is asked, so a file that cannot be
                // read raises its error before any confirmation.
                var preview = await Task.Run(() => new ProductExcelService().PreviewImport(picker.FileName, true));
                // No is the default button, so pressing Enter does not start the import.
                if (MessageBox.Show(Window.GetWindow(this), T("Імпортувати товари? Перед змінами буде створено резервну копію."), "OutPOSt Lite", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                await Task.Run(() => new ProductExcelService().Import(picker.FileName, _user.Id, true));
                _status.Text = T("Імпорт завершено.");
            });

            Heading("Як працювати");
            Text("У закупівлях створіть постачальника та сесію, додайте товари й проведіть прихід. У продажу знайдіть товар або відскануйте штрихкод, виберіть оплату та завершіть продаж. Історія продажів містить проведені записи та повернення.");
            Text("Папка даних:");
            Text(AppPaths.DataDirectory);
            // Added after every section so the status line sits at the bottom of the page.
            _body.Children.Add(_status);
        }

        /// <summary>
        /// Appends a localized, wrapping text block; size defaults to 14 and is raised only for
        /// emphasis.
        /// </summary>
        private void Text(string value, double size = 14)
        {
            _body.Children.Add(new TextBlock { Text = T(value), FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 7) });
        }

        /// <summary>
        /// Appends a localized, larger semibold heading with extra space above it to separate
        /// sections.
        /// </summary>
        private void Heading(string value)
        {
            _body.Children.Add(new TextBlock { Text = T(value), FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 22, 0, 9) });
        }

        /// <summary>
        /// Appends a localized button whose click runs work under the _busy guard with the whole
        /// panel disabled; the finally block re-enables the panel even after an exception, whose
        /// raw message goes to the status line.
        /// </summary>
        private void Action(string label, Func<Task> work)
        {
            var button = new Button { Content = T(label), MinHeight = 38, Padding = new Thickness(14, 7, 14, 7), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 4) };
            // The style is applied only when the resource is found, otherwise the default button
            // look stays.
            var style = TryFindResource("SecondaryButton") as Style;
            if (style != null) button.Style = style;
            button.Click += async (s, e) =>
            {
                if (_busy) return;
                _busy = true;
                _body.IsEnabled = false;
                try { await work(); }
                catch (Exception ex) { _status.Text = ex.Message; }
                finally { _busy = false; _body.IsEnabled = true; }
            };
            _body.Children.Add(button);
        }

        /// <summary>
        /// Restore runs in order: owner check, file pick, verification, confirmation, UI quiesce,
        /// graceful shutdown, restore, then closing the window.
        /// </summary>
        private async Task RestoreAsync()
        {
            var owner = Window.GetWindow(this) as MainWindow;
            // Does nothing unless the host is a MainWindow that reports restore is allowed.
            if (owner == null || !owner.CanRestoreLiteDatabase()) return;
            var picker = new Microsoft.Win32.OpenFileDialog { Filter = "OutPOSt backup (*.zip;*.db)|*.zip;*.db", CheckFileExists = true };
            if (picker.ShowDialog(owner) != true) return;
            var service = new BackupService();
            var check = await Task.Run(() => service.VerifyBackup(picker.FileName));
            // Any verification result other than "ok" (case ignored) is thrown with that text;
            // Action's catch shows it, and nothing has been shut down yet.
            if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(check);
            if (MessageBox.Show(owner, T("Відновити копію? Поточну базу Lite буде замінено, а програму закрито. Страховочна копія збережеться."), "OutPOSt Lite", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // From here on the finally block always closes the window, whether the restore
            // succeeds or fails.
            owner.QuiesceLiteUi();
            try
            {
                // Graceful shutdown is prepared only when the running application is App.
                if (Application.Current is App app) await app.PrepareGracefulShutdownAsync();
                await Task.Run(() => service.Restore(picker.FileName));
                MessageBox.Show(owner, T("Копію відновлено. Запустіть OutPOSt Lite знову."), "OutPOSt Lite", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Failures are shown here instead of rethrown, because the window closes anyway
                // and Action's status line would not be seen.
                MessageBox.Show(owner, ex.Message, "OutPOSt Lite", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                owner.CloseAfterLiteRestore();
            }
        }
    }
}
