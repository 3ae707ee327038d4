/*
 * Handles the maintenance buttons of the settings view: Excel product import, creating and
 * restoring transfer ZIP packages, cost repair, and several checks (self-test, SQLite health,
 * business-logic audit, release-candidate gate). It also holds small helpers for combo-box tags
 * and for display names of theme, interface mode and button size. Most long-running handlers
 * follow one pattern: check the user's rights, disable their own button, show a wait cursor and a
 * status text, run the service call with Task.Run, then report in a message box once the await
 * resumes on the UI thread. The three handlers that change working data (Excel import, package
 * restore, cost repair) each ask a Yes/No question that defaults to No first.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Excel import makes two passes over the same file. PreviewImport validates and counts
        /// without writing, and Import writes only after the user confirms. Any validation error
        /// stops the flow before the confirmation is shown.
        /// </summary>
        private async void ImportProductsExcelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The handler ends here when RequirePermission returns false, before any dialog or
            // state change. The second argument is the description of the action.
            if (!RequirePermission("products.excel_import", "імпорт і масове оновлення товарів з Excel")) return;

            // Starts in AppPaths.ExportDirectory and allows one file. The "all files" filter lets
            // other extensions through to the preview, which then has to reject them.
            var dialog = new OpenFileDialog
            {
                Title = "Імпорт товарів OutPOSt з Excel",
                Filter = "Excel workbook (*.xlsx)|*.xlsx|Усі файли (*.*)|*.*",
                InitialDirectory = AppPaths.ExportDirectory,
                Multiselect = false
            };
            // ShowDialog returns bool?, so a cancel or a closed dialog (false or null) ends the
            // handler before the try. The button is still enabled at that point, so nothing needs
            // resetting.
            if (dialog.ShowDialog() != true) return;

            try
            {
                // Disabling the button first stops a second click from starting a parallel import
                // while the awaited work runs. The finally block restores it.
                ImportProductsExcelButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                ProductExcelStatusText.Text = "Перевірка Excel…";
                // The category right is read once and passed to both PreviewImport and Import.
                // This way the preview counts, including NewCategories, follow the same rule the
                // real import uses.
                bool canCreateCategories = PermissionService.Has(_currentUser, "categories.manage");
                // Task.Run moves workbook parsing off the UI thread. The await resumes on the UI
                // thread, which is why the status text and message boxes below can be touched
                // directly.
                ProductExcelImportPreview preview = await Task.Run(() =>
                    _productExcelService.PreviewImport(dialog.FileName, canCreateCategories));
                // The wait cursor is cleared before any message box so the dialog is not shown
                // with a busy cursor. It is set again only if the user confirms.
                Mouse.OverrideCursor = null;

                // A single error is enough to abort. The whole error list is joined one entry per
                // line into the warning, and no import is attempted.
                if (preview.ErrorCount > 0)
                {
                    ProductExcelStatusText.Text = "Excel містить помилки: " + preview.ErrorCount;
                    MessageBox.Show(Window.GetWindow(this),
                        "Імпорт не розпочато. У файлі знайдено помилки: " + preview.ErrorCount + "\n\n" +
                        string.Join("\n", preview.Errors),
                        "Перевірка Excel", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning inside the try still runs the finally block, which clears the
                    // cursor and re-enables the button.
                    return;
                }

                // The counts shown here come from the preview, not from the import. The real
                // counts come from the result after Import returns. The default button is No, so
                // pressing Enter does not start the import.
                var confirm = MessageBox.Show(Window.GetWindow(this),
                    "Перевірено рядків: " + preview.DataRowCount + "\n" +
                    "Створити: " + preview.Created + "\n" +
                    "Оновити: " + preview.Updated + "\n" +
                    "Без змін: " + preview.Unchanged + "\n" +
                    "Нових категорій: " + preview.NewCategories + "\n\n" +
                    "Існуючі товари визначаються за внутрішнім кодом (за його відсутності — лише за однозначним штрихкодом). Товари, яких немає в Excel, НЕ видаляються. Поточні складські залишки НЕ змінюються.\n\n" +
                    "Імпорт виконається однією SQLite-транзакцією: або весь файл, або жодного рядка. Перед змінами OutPOSt створить PRE_IMPORT backup.",
                    "Імпорт товарів з Excel", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                // Any answer other than Yes returns. The finally block still resets the cursor and
                // the button.
                if (confirm != MessageBoxResult.Yes) return;

                Mouse.OverrideCursor = Cursors.Wait;
                ProductExcelStatusText.Text = "Імпорт товарів…";
                // A missing user passes a null id to Import instead of dereferencing _currentUser.
                // The file path and category flag are the same ones the preview used.
                ProductExcelImportResult result = await Task.Run(() =>
                    _productExcelService.Import(dialog.FileName, _currentUser == null ? (long?)null : _currentUser.Id, canCreateCategories));

                // The status line keeps the final counts visible after the message box is closed.
                ProductExcelStatusText.Text = "Перевірено: " + result.ImportedRows +
                                              " · створено: " + result.Created +
                                              " · оновлено: " + result.Updated +
                                              " · без змін: " + result.Unchanged;
                MessageBox.Show(Window.GetWindow(this),
                    "Імпорт завершено атомарно.\n\n" +
                    "Рядків: " + result.ImportedRows + "\n" +
                    "Створено: " + result.Created + "\n" +
                    "Оновлено: " + result.Updated + "\n" +
                    "Без змін: " + result.Unchanged + "\n\n" +
                    "PRE_IMPORT backup:\n" + result.BackupFilePath + "\n\n" +
                    "Залишки складу не змінювалися.",
                    "Excel → Товари", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Exceptions from either the preview or the import end up here. Only ex.Message is
                // shown to the user, and nothing is logged.
                ProductExcelStatusText.Text = "Помилка імпорту.";
                MessageBox.Show(Window.GetWindow(this), "Не вдалося імпортувати товари.\n\n" + ex.Message,
                    "Excel → Товари", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // The button is re-enabled from the permission check rather than set to true. It
                // therefore stays disabled for a user without products.excel_import.
                ImportProductsExcelButton.IsEnabled = PermissionService.Has(_currentUser, "products.excel_import");
            }
        }

        /// <summary>
        /// Creating a package needs data.transfer_export. The result from the service (format
        /// version, integrity result, schema version and two SHA-256 values) is only formatted for
        /// display here, not checked.
        /// </summary>
        private async void CreateTransferPackageButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("data.transfer_export", "створення пакета перенесення OutPOSt")) return;

            // The default name embeds local time to the minute (yyyy-MM-dd_HH-mm), so two packages
            // made within the same minute get the same suggested name.
            var dialog = new SaveFileDialog
            {
                Title = "Створити пакет перенесення OutPOSt",
                Filter = "OutPOSt transfer ZIP (*.zip)|*.zip",
                DefaultExt = ".zip",
                AddExtension = true,
                InitialDirectory = AppPaths.ExportDirectory,
                FileName = "OutPOSt-Transfer-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".zip"
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                CreateTransferPackageButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                TransferPackageStatusText.Text = "Створення перевіреного пакета…";
                // Create runs on a pool thread. Its result is read only after the await has
                // returned to the UI thread.
                TransferPackageResult result = await Task.Run(() => _transferPackageService.Create(dialog.FileName));
                TransferPackageStatusText.Text = "Пакет v" + result.FormatVersion + " готовий · integrity_check: " + result.DatabaseIntegrity;
                MessageBox.Show(Window.GetWindow(this),
                    "Пакет перенесення створено й повторно перевірено.\n\n" +
                    result.FilePath + "\n\n" +
                    "База: integrity_check = " + result.DatabaseIntegrity + "\n" +
                    "Schema: " + result.SchemaVersion + "\n" +
                    "SQLite SHA-256: " + result.DatabaseSha256 + "\n" +
                    "Package SHA-256: " + result.PackageSha256 + "\n\n" +
                    "Паролі, DPAPI-секрети та OAuth-токени навмисно НЕ включені.",
                    "Перенесення OutPOSt", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The failure is reported in the status line and an error box. Unlike the restore
                // and the checks below, creation errors are not written to the operational log.
                TransferPackageStatusText.Text = "Помилка створення пакета.";
                MessageBox.Show(Window.GetWindow(this), "Не вдалося створити пакет перенесення.\n\n" + ex.Message,
                    "Перенесення OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // As in the Excel import, the final button state follows the current user's right
                // rather than being forced on.
                CreateTransferPackageButton.IsEnabled = PermissionService.Has(_currentUser, "data.transfer_export");
            }
        }

        /// <summary>
        /// Restore replaces the working database and, on success, shuts the application down. For
        /// that reason the confirmation comes before any work, and the success box is the last
        /// thing the user sees.
        /// </summary>
        private async void ImportTransferPackageButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("data.transfer_restore", "імпорт пакета перенесення та заміна робочої бази")) return;

            // No InitialDirectory is set here, so the system dialog picks the starting folder.
            var dialog = new OpenFileDialog
            {
                Title = "Імпортувати пакет перенесення OutPOSt",
                Filter = "OutPOSt transfer ZIP (*.zip)|*.zip|Усі ZIP (*.zip)|*.zip",
                Multiselect = false
            };
            if (dialog.ShowDialog() != true) return;

            // The warning is shown after the file is chosen but before the package is opened, with
            // No as the default.
            var confirm = MessageBox.Show(Window.GetWindow(this),
                "Імпорт пакета ЗАМІНИТЬ поточну робочу базу даними з іншого ПК.\n\n" +
                "Перед заміною OutPOSt автоматично створить PRE_RESTORE копію поточної бази. Після успішного перенесення програма закриється.\n\n" +
                "Продовжити?",
                "Імпорт пакета перенесення", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                ImportTransferPackageButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                TransferPackageStatusText.Text = "Перевірка та відновлення бази…";
                // Import runs off the UI thread. If it throws, the catch logs the error and the
                // application keeps running on the old database state reported by the service.
                TransferImportResult result = await Task.Run(() => _transferPackageService.Import(dialog.FileName));
                Mouse.OverrideCursor = null;

                TransferPackageStatusText.Text = "Перенесення завершено · формат v" + result.FormatVersion + " · integrity_check: " + result.DatabaseIntegrity;
                // A blank SourceAppVersion is shown as a fixed placeholder. The backup line is
                // left out entirely when SafetyBackup is null, so both fields may be absent from
                // the result.
                MessageBox.Show(Window.GetWindow(this),
                    "Дані перенесено й перевірено.\n\n" +
                    "integrity_check = " + result.DatabaseIntegrity + "\n" +
                    "Версія джерела: " + (string.IsNullOrWhiteSpace(result.SourceAppVersion) ? "legacy/невідомо" : result.SourceAppVersion) + "\n" +
                    "Schema джерела: " + result.SourceSchemaVersion + "\n" +
                    "Package SHA-256: " + result.PackageSha256 +
                    (result.SafetyBackup == null ? string.Empty : "\n\nСтраховочна копія попередньої бази:\n" + result.SafetyBackup.FilePath) + "\n\n" +
                    "Секрети CheckBox/Google Drive/MINI-T400 потрібно налаштувати на цьому ПК заново.\n\nOutPOSt зараз закриється.",
                    "Перенесення завершено", MessageBoxButton.OK, MessageBoxImage.Information);
                // Shutdown(0) is requested only after the user closes the success box. The finally
                // block still runs after this call returns.
                Application.Current.Shutdown(0);
            }
            catch (Exception ex)
            {
                TransferPackageStatusText.Text = "Помилка імпорту пакета.";
                // A failed restore is written to the operational log under
                // "transfer-package-import" before the error box is shown.
                DiagnosticsService.WriteOperationalLog("transfer-package-import", ex);
                MessageBox.Show(Window.GetWindow(this), "Не вдалося імпортувати пакет перенесення.\n\n" + ex.Message,
                    "Перенесення OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                ImportTransferPackageButton.IsEnabled = PermissionService.Has(_currentUser, "data.transfer_restore");
            }
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose Tag, converted to text, equals tag ignoring case;
        /// items that are not a ComboBoxItem are skipped. Example: tag "dark" selects an item
        /// tagged "Dark". With no match the first item is selected, and an empty combo box is left
        /// unchanged.
        /// </summary>
        private static void SelectComboItemByTag(ComboBox comboBox, string tag)
        {
            foreach (ComboBoxItem item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(Convert.ToString(item.Tag), tag, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
            // This fallback uses index 0 whatever kind of item sits there, unlike the tag match
            // above, which only looks at ComboBoxItem entries.
            if (comboBox.Items.Count > 0) comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the Tag text of the selected ComboBoxItem. It returns fallback when nothing is
        /// selected, when the selection is not a ComboBoxItem, or when the tag text is null, empty
        /// or whitespace. Example: an item tagged "  " yields fallback.
        /// </summary>
        private static string SelectedTag(ComboBox comboBox, string fallback)
        {
            var selected = comboBox.SelectedItem as ComboBoxItem;
            string tag = selected == null ? null : Convert.ToString(selected.Tag);
            return string.IsNullOrWhiteSpace(tag) ? fallback : tag;
        }

        /// <summary>
        /// Maps a stored theme key to its display text. "Dark" and "Contrast" match ignoring case;
        /// null or any other value falls back to the light-theme text.
        /// </summary>
        private static string ThemeDisplay(string theme)
        {
            if (string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase)) return "темна тема";
            if (string.Equals(theme, "Contrast", StringComparison.OrdinalIgnoreCase)) return "контрастна тема";
            return "світла тема";
        }

        /// <summary>
        /// Only "Modern", in any case, gives the modern text. Null or anything else is shown as
        /// classic.
        /// </summary>
        private static string InterfaceModeDisplay(string mode)
        {
            if (string.Equals(mode, "Modern", StringComparison.OrdinalIgnoreCase)) return "сучасний інтерфейс";
            return "класичний інтерфейс";
        }

        /// <summary>
        /// Three named sizes match ignoring case. Null, empty or unknown values show the
        /// normal-size text.
        /// </summary>
        private static string ButtonSizeDisplay(string size)
        {
            if (string.Equals(size, "Compact", StringComparison.OrdinalIgnoreCase)) return "компактні";
            if (string.Equals(size, "Large", StringComparison.OrdinalIgnoreCase)) return "великі";
            if (string.Equals(size, "ExtraLarge", StringComparison.OrdinalIgnoreCase)) return "дуже великі";
            return "звичайні";
        }

        /// <summary>
        /// Only a super admin opens the user window; for anyone else, including no user at all, the
        /// click does nothing. The window is modal and owned by the host window.
        /// </summary>
        private void UsersButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            var window = new UsersWindow(_currentUser) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
        }

        /// <summary>
        /// Without the migration.clientshop right the click is silently ignored. Otherwise the
        /// import window opens modally with the current user.
        /// </summary>
        private void ClientShopImportButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "migration.clientshop")) return;
            var window = new ClientShopImportWindow(_currentUser) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
        }

        private void RepairExtremeStockButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            // The status text is set before the modal window opens, so it stays visible behind it.
            // All audit work happens inside NegativeStockAuditWindow.
            RepairStockStatusText.Text = "Аудит читає історію; зміни можливі лише після фізичного підрахунку й проведення інвентаризації.";
            var window = new NegativeStockAuditWindow(_currentUser) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
        }


        /// <summary>
        /// Cost repair is a two-step flow: Analyze proposes values without writing, and Repair runs
        /// only after confirmation. The entry guard ensures _currentUser is non-null, which the
        /// later _currentUser.Id relies on.
        /// </summary>
        private async void RepairAnomalousCostsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;

            try
            {
                RepairAnomalousCostsButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                CostIntegrityRepairStatusText.Text = "Аналізую собівартість і шукаю підтверджені закупівлі…";

                CostRepairAnalysis analysis = await Task.Run(() => _costIntegrityRepairService.Analyze());
                Mouse.OverrideCursor = null;
                CostIntegrityRepairStatusText.Text = analysis.ToShortText();

                // When nothing is repairable, the message depends on UnresolvedValues. Zero gives
                // an information box; any other count gives a warning that those items need manual
                // review. Nothing is written either way.
                if (!analysis.HasRepairableValues)
                {
                    MessageBox.Show(Window.GetWindow(this),
                        analysis.UnresolvedValues == 0
                            ? "Перевірку завершено. Аномальної собівартості не знайдено."
                            : "Знайдено значення без надійної закупівлі-джерела: " + analysis.UnresolvedValues + ".\n\nOutPOSt нічого не змінював. Такі позиції потрібно перевірити вручну.",
                        "Перевірка собівартості",
                        MessageBoxButton.OK,
                        analysis.UnresolvedValues == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    return;
                }

                // At most eight preview rows are listed. Each is formatted with "N2" (two decimals
                // with the current culture's group separators) and a localized currency suffix.
                string sampleText = string.Join("\n", analysis.PreviewRows.Take(8).Select(x =>
                    "• " + x.InternalCode + " · " + x.ProductName + ": " +
                    x.CurrentCost.ToString("N2") + " → " + x.SuggestedCost.ToString("N2") + LocalizationService.T(" грн")));
                // The remainder comes from ProductsToRepair, not from PreviewRows, and the line
                // appears only when there are more than eight preview rows. Example: 12 preview
                // rows and ProductsToRepair 30 give "…ще 22".
                string moreText = analysis.PreviewRows.Count > 8 ? "\n• …ще " + (analysis.ProductsToRepair - 8) + " товарів" : string.Empty;
                // The before and after figures for inventory cost and 30-day gross profit come
                // from the analysis, so the forecast is shown before anything is written.
                string confirmText =
                    "Знайдено значення для безпечного виправлення:\n\n" +
                    analysis.ToShortText() + "\n\nПрогноз показників:\n" +
                    "• запаси за собівартістю: " + analysis.InventoryCostBefore.ToString("N2") + " → " + analysis.InventoryCostAfter.ToString("N2") + LocalizationService.T(" грн\n") +
                    "• валовий прибуток за 30 днів: " + analysis.GrossProfit30DaysBefore.ToString("N2") + " → " + analysis.GrossProfit30DaysAfter.ToString("N2") + LocalizationService.T(" грн\n\n") +
                    "Приклади:\n" + sampleText + moreText + "\n\n" +
                    "Кожна нова собівартість береться з проведеної закупівлі відповідного товару. Ціни продажу, кількості, суми чеків, оплати, борги, складські рухи й фіскальні документи не змінюються. Після операції OutPOSt повторно звірить контрольні суми історії продажів і foreign keys.\n\nПеред записом автоматично буде створено перевірений PRE_REPAIR backup. Продовжити?";

                var confirm = MessageBox.Show(Window.GetWindow(this), confirmText,
                    "Виправлення собівартості", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                // Returning here skips Repair, and the finally block re-enables the button.
                if (confirm != MessageBoxResult.Yes) return;

                Mouse.OverrideCursor = Cursors.Wait;
                CostIntegrityRepairStatusText.Text = "Створюю резервну копію та виконую атомарне виправлення…";
                // Repair receives the current user's id. The PASS status below is set only after
                // Repair returns without throwing.
                CostRepairResult result = await Task.Run(() => _costIntegrityRepairService.Repair(_currentUser.Id));
                Mouse.OverrideCursor = null;

                CostIntegrityRepairStatusText.Text = "Виправлення завершено · історію продажів звірено: PASS.";
                // The view is refreshed only when the user also holds backups.view.
                if (PermissionService.Has(_currentUser, "backups.view")) Refresh();
                // Backup and ReportPath are optional, and each line is added only when it is
                // present.
                MessageBox.Show(Window.GetWindow(this),
                    "Виправлення завершено.\n\n" +
                    result.Before.ToShortText() +
                    "\n\nКонтроль кількості, цін, сум чеків, оплат і повернень: PASS." +
                    (result.Backup == null ? string.Empty : "\n\nСтраховочна копія:\n" + result.Backup.FilePath) +
                    (string.IsNullOrWhiteSpace(result.ReportPath) ? string.Empty : "\n\nЗвіт:\n" + result.ReportPath) +
                    "\n\nОновіть показники у «Модулях», щоб побачити перераховані значення.",
                    "Собівартість виправлено", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                CostIntegrityRepairStatusText.Text = "Виправлення не виконано або повністю скасовано.";
                // This catch covers both Analyze and Repair, and the error is logged under
                // "cost-integrity-repair".
                DiagnosticsService.WriteOperationalLog("cost-integrity-repair", ex);
                MessageBox.Show(Window.GetWindow(this),
                    "Не вдалося виправити собівартість.\n\n" + ex.Message + "\n\nЯкщо запис уже почався, транзакцію було повністю скасовано. PRE_REPAIR backup не видаляється.",
                    "Виправлення собівартості", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // Set to true unconditionally because the entry guard already limited this handler
                // to a super admin.
                RepairAnomalousCostsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Unlike the silent guards elsewhere, a user who is not a super admin gets a warning box
        /// here.
        /// </summary>
        private async void RunAutomatedSelfTestButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                MessageBox.Show(Window.GetWindow(this), "Automated Self-Test доступний тільки Головному Адміну.", "Недостатньо прав", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                RunAutomatedSelfTestButton.IsEnabled = false;
                AutomatedSelfTestStatusText.Text = "Створюю ізольовану тимчасову БД і виконую regression suite…";
                Mouse.OverrideCursor = Cursors.Wait;
                // Run executes on a pool thread. report.Passed then picks the title, the icon and
                // the closing advice of the message box.
                SelfTestReport report = await Task.Run(() => _selfTestService.Run());
                Mouse.OverrideCursor = null;
                // The report path is appended to the status line only when it is non-blank, the
                // same rule the message box uses.
                AutomatedSelfTestStatusText.Text = report.ToDisplayText() + (string.IsNullOrWhiteSpace(report.ReportPath) ? string.Empty : " · Звіт: " + report.ReportPath);
                MessageBox.Show(Window.GetWindow(this),
                    report.ToDisplayText() + (report.Passed
                        ? "\n\nРобоча retailpos.db, CheckBox і MINI-T400ME не використовувалися."
                        : "\n\nЄ провалені перевірки. Не переходьте до Release Candidate, доки їх не буде розібрано.") +
                    (string.IsNullOrWhiteSpace(report.ReportPath) ? string.Empty : "\n\nЗвіт:\n" + report.ReportPath),
                    report.Passed ? "Self-test завершено" : "Self-test знайшов проблему",
                    MessageBoxButton.OK,
                    report.Passed ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                AutomatedSelfTestStatusText.Text = "Self-test не вдалося завершити.";
                MessageBox.Show(Window.GetWindow(this), "Помилка self-test.\n\n" + ex.Message, "Self-test", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                RunAutomatedSelfTestButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows the result of CheckWorkingDatabase(true). This handler makes no changes to the
        /// database and offers no repair.
        /// </summary>
        private async void CheckDatabaseHealthButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            try
            {
                CheckDatabaseHealthButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                DatabaseHealthStatusText.Text = "Виконується повна перевірка SQLite…";
                DatabaseHealthReport report = await Task.Run(() => _databaseHealthService.CheckWorkingDatabase(true));
                DatabaseHealthStatusText.Text = report.ToDisplayText();
                string message = report.ToDisplayText();
                // The foreign-key sample is appended only when the foreign-key check failed and
                // sample text exists.
                if (!report.ForeignKeysOk && !string.IsNullOrWhiteSpace(report.ForeignKeySample))
                    message += "\n\nПриклади порушень зв’язків: " + report.ForeignKeySample;
                // IsHealthy decides both the closing sentence and whether the icon is information
                // or warning.
                MessageBox.Show(Window.GetWindow(this),
                    message + (report.IsHealthy
                        ? "\n\nАвтоматичне виправлення не потрібне."
                        : "\n\nOutPOSt нічого не змінював. Перед будь-яким ремонтом створіть резервну копію та збережіть пакет діагностики."),
                    "Стан бази даних",
                    MessageBoxButton.OK,
                    report.IsHealthy ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception exception)
            {
                DatabaseHealthStatusText.Text = "Не вдалося завершити перевірку.";
                DiagnosticsService.WriteOperationalLog("database-health", exception);
                MessageBox.Show(Window.GetWindow(this), "Не вдалося перевірити базу даних.\n\n" + exception.Message,
                    "Стан бази даних", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                CheckDatabaseHealthButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs the business-logic audit off the UI thread and only reads the returned report.
        /// </summary>
        private async void CheckBusinessLogicButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;
            try
            {
                CheckBusinessLogicButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                BusinessLogicAuditStatusText.Text = "Звіряю продажі, повернення, склад, касу та борги…";
                BusinessLogicAuditReport report = await Task.Run(() => _businessLogicAuditService.CheckWorkingDatabase(true));
                BusinessLogicAuditStatusText.Text = report.ToDisplayText();
                string message = report.ToDisplayText();
                // A report that is not clean lists at most 20 issues as code, entity and details.
                // Example: 27 issues list 20 and add "…і ще 7".
                if (!report.IsClean)
                {
                    message += "\n\nПерші аномалії:";
                    foreach (BusinessLogicAuditIssue issue in report.Issues.Take(20))
                        message += "\n• " + issue.Code + ": " + issue.Entity + " — " + issue.Details;
                    if (report.Issues.Count > 20)
                        message += "\n…і ще " + (report.Issues.Count - 20) + ".";
                }
                // The text report path is added whenever the report has one, whether the result is
                // clean or not.
                if (!string.IsNullOrWhiteSpace(report.ReportPath))
                    message += "\n\nТекстовий звіт:\n" + report.ReportPath;
                message += report.IsClean
                    ? "\n\nOutPOSt нічого не змінював."
                    : "\n\nЦе read-only аудит. OutPOSt нічого не виправляв автоматично.";
                MessageBox.Show(Window.GetWindow(this), message, "Аудит бізнес-логіки", MessageBoxButton.OK,
                    report.IsClean ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception exception)
            {
                BusinessLogicAuditStatusText.Text = "Не вдалося завершити аудит.";
                DiagnosticsService.WriteOperationalLog("business-logic-audit", exception);
                MessageBox.Show(Window.GetWindow(this), "Не вдалося виконати аудит бізнес-логіки.\n\n" + exception.Message,
                    "Аудит бізнес-логіки", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                CheckBusinessLogicButton.IsEnabled = true;
            }
        }

        private async void RunReleaseCandidateGateButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                MessageBox.Show(Window.GetWindow(this), "Release Candidate gate доступний тільки Головному Адміну.", "Недостатньо прав", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button is disabled outside the try and no wait cursor is set, so the finally
            // block only has to re-enable the button.
            RunReleaseCandidateGateButton.IsEnabled = false;
            ReleaseCandidateStatusText.Text = "Запускаю RC gate: runtime/payload, Self-Test, повну діагностику та read-only перевірку фіскальних черг…";
            try
            {
                ReleaseCandidateReport report = await Task.Run(() => _releaseCandidateService.Run());
                ReleaseCandidateStatusText.Text = report.ToDisplayText();
                // When the report is not Ready the icon is Error, whatever the warnings. Ready
                // with WarningCount above zero gives Warning, and Ready with none gives
                // Information. The closing sentence below follows the same three cases.
                MessageBoxImage icon = report.Ready ? (report.WarningCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information) : MessageBoxImage.Error;
                MessageBox.Show(Window.GetWindow(this),
                    report.ToDisplayText() +
                    (string.IsNullOrWhiteSpace(report.ReportPath) ? string.Empty : "\n\nЗвіт: " + report.ReportPath) +
                    (!report.Ready ? "\n\nЄ блокуючі FAIL. Цю збірку не слід вважати готовим RC, доки їх не буде усунуто." :
                        report.WarningCount > 0 ? "\n\nRC gate не має блокуючих FAIL, але WARN потрібно переглянути вручну." : "\n\nАвтоматичний RC gate пройдено без зауважень."),
                    "OutPOSt Release Candidate", MessageBoxButton.OK, icon);
            }
            catch (Exception exception)
            {
                ReleaseCandidateStatusText.Text = "RC gate не вдалося завершити.";
                // The failure is logged under "release-candidate-gate", and the status line shows
                // that the gate did not finish.
                DiagnosticsService.WriteOperationalLog("release-candidate-gate", exception);
                MessageBox.Show(Window.GetWindow(this), "Помилка RC gate: " + exception.Message, "Release Candidate", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                RunReleaseCandidateGateButton.IsEnabled = true;
            }
        }
    }
}
