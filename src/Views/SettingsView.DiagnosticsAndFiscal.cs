/*
 * Settings-screen handlers that run whole-system diagnostics, build a support package, wipe the
 * database, and configure and drive the fiscal register integration served by CheckBoxApiService.
 * The handlers share _currentUser, _checkBoxSettingsService and _fiscalRepository. Diagnostics and
 * reset are open only to a super-admin, while the fiscal actions are gated by the prro.view and
 * prro.manage permissions. Most fiscal actions follow the same chain: check the permission, build
 * and validate a configuration from the form, lock the UI with SetFiscalBusy(true), call the API,
 * record local shift state and an audit entry, update the status texts, and unlock in a finally
 * block. Some paths read the saved settings rather than the form, and this decides which values
 * apply.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using ZXing;
using ZXing.Common;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Runs the full diagnostic pass on a worker thread and reports the outcome both inline and
        /// in a dialog. The check repeats the super-admin rule on the handler itself, so a visible
        /// button alone is not enough to start the run.
        /// </summary>
        private async void RunSystemDiagnosticsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;

            try
            {
                RunSystemDiagnosticsButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                SystemDiagnosticsStatusText.Text = "Перевіряю SQLite, backup, бізнес-логіку, права, Cloud foundation і recovery…";

                // Task.Run keeps the integrity and foreign-key checks off the UI thread. Awaiting
                // it from the WPF dispatcher resumes here on the UI thread, which is why the
                // controls below can be touched directly.
                SystemDiagnosticsReport report = await Task.Run(() => _systemDiagnosticsService.Run(
                    includeIntegrityCheck: true,
                    includeForeignKeyCheck: true,
                    writeReportToDisk: true));

                SystemDiagnosticsStatusText.Text = report.ToDisplayText();

                // The dialog text starts from the same summary, then lists at most ten checks that
                // did not pass, each tagged with its severity text and area.
                string details = report.ToDisplayText();
                foreach (DiagnosticCheckResult item in report.Checks
                    .Where(x => x.Severity != DiagnosticSeverity.Pass)
                    .Take(10))
                {
                    details += "\n• [" + item.SeverityText + "] " + item.Area + ": " + item.Summary;
                }
                // The overflow note appears only when more than ten non-pass checks exist. With 13
                // non-pass checks, ten are listed and the note is added. With exactly 10, all are
                // listed and there is no note.
                if (report.Checks.Count(x => x.Severity != DiagnosticSeverity.Pass) > 10)
                    details += "\n…інші попередження є у текстовому звіті.";
                if (!string.IsNullOrWhiteSpace(report.ReportPath))
                    details += "\n\nЗвіт:\n" + report.ReportPath;
                details += "\n\nПеревірка read-only: OutPOSt нічого не ремонтував автоматично.";

                // The icon reflects the worst result: any failure gives Error, otherwise any
                // warning gives Warning, otherwise Information. For example, 0 failures and 2
                // warnings show Warning.
                MessageBox.Show(
                    Window.GetWindow(this),
                    details,
                    "Комплексна діагностика",
                    MessageBoxButton.OK,
                    report.FailureCount > 0 ? MessageBoxImage.Error :
                    report.WarningCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SystemDiagnosticsStatusText.Text = "Не вдалося завершити комплексну діагностику.";
                DiagnosticsService.WriteOperationalLog("system-diagnostics", ex);
                MessageBox.Show(
                    Window.GetWindow(this),
                    "Не вдалося виконати комплексну діагностику.\n\n" + ex.Message,
                    "Комплексна діагностика",
                    MessageBoxButton.OK,
                    MessageBoxImage.Stop);
            }
            finally
            {
                // This runs on success and on failure, so the wait cursor and the disabled button
                // never stay stuck after an exception.
                Mouse.OverrideCursor = null;
                RunSystemDiagnosticsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds a support package on a worker thread and shows the resulting path. Like the
        /// diagnostics handler, it exits silently for anyone who is not a super-admin.
        /// </summary>
        private async void CreateSupportDiagnosticsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin) return;

            try
            {
                CreateSupportDiagnosticsButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                SupportDiagnosticsStatusText.Text = "Формую пакет діагностики…";

                // A fresh DiagnosticsService instance is created for each click. The call returns
                // the path of the created package, which is then shown in both the status text and
                // the dialog.
                string path = await Task.Run(() => new DiagnosticsService().CreateSupportBundle());

                SupportDiagnosticsStatusText.Text = "Готово: " + path;
                MessageBox.Show(
                    Window.GetWindow(this),
                    "Пакет діагностики створено.\n\nБаза магазину та секрети до ZIP не включені.\n\n" + path,
                    "Діагностика OutPOSt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                SupportDiagnosticsStatusText.Text = "Не вдалося створити пакет.";
                DiagnosticsService.WriteOperationalLog("diagnostics-package", ex);
                MessageBox.Show(
                    Window.GetWindow(this),
                    "Не вдалося створити пакет діагностики.\n\n" + ex.Message,
                    "Діагностика OutPOSt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Stop);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                CreateSupportDiagnosticsButton.IsEnabled = true;
            }
        }
        /// <summary>
        /// Wipes the working database after two Yes/No confirmations, then shuts the application
        /// down. The reset runs synchronously on the UI thread, and the wait cursor covers that
        /// time.
        /// </summary>
        private void ResetDatabaseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Hard business/security rule: a cashier must never be able to erase
            // the database just because an executable control is reachable.
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
                return;

            Window owner = Window.GetWindow(this);
            // Both confirmations default to No, so pressing Enter or closing either box cancels
            // the wipe.
            MessageBoxResult first = MessageBox.Show(
                owner,
                "Повністю очистити базу OutPOSt?\n\n" +
                "Буде видалено ВСІ товари, залишки, продажі, закупівлі, клієнтів, борги, постачальників, касові зміни, документи, історію імпортів і користувачів.\n\n" +
                "Перед очисткою OutPOSt обов’язково створить перевірений PRE_RESET backup. Налаштування backup/Google Drive та службові файли поза SQLite не видаляються.\n\n" +
                "Після очистки буде створено чисту базу з обліковим записом Адмін / 0000, а програма закриється.",
                "Повна очистка бази",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (first != MessageBoxResult.Yes)
                return;

            MessageBoxResult second = MessageBox.Show(
                owner,
                "ОСТАТОЧНЕ ПІДТВЕРДЖЕННЯ\n\n" +
                "Ця дія очистить усі робочі дані поточної бази. Продовжити?",
                "Повна очистка бази",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (second != MessageBoxResult.Yes)
                return;

            try
            {
                ResetDatabaseButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                DatabaseResetService service = new DatabaseResetService();
                // The returned BackupInfo supplies the path of the copy taken before the wipe. The
                // success dialog shows that path so the previous data can be located.
                BackupInfo backup = service.ResetToCleanDatabase(_currentUser);
                // The cursor is cleared before the final dialog rather than in a finally block,
                // because the success path ends in Shutdown and the failure path clears it on its
                // own.
                Mouse.OverrideCursor = null;

                MessageBox.Show(
                    owner,
                    "Базу повністю очищено й перевірено.\n\nСтраховочна копія попередньої бази:\n" + backup.FilePath +
                    "\n\nЧистий вхід: Адмін / 0000.\n\nOutPOSt зараз закриється. Запустіть програму знову.",
                    "Очистку завершено",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The button is left disabled on success because the process is about to exit.
                // Only the failure branch re-enables it.
                Application.Current.Shutdown(0);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                ResetDatabaseButton.IsEnabled = true;
                MessageBox.Show(
                    owner,
                    "Не вдалося очистити базу.\n\n" + ex.Message,
                    "Помилка очистки",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Fills the fiscal section from the saved settings. Without prro.view it returns at once
        /// and leaves every control as it was.
        /// </summary>
        private void LoadFiscalSettings()
        {
            if (!PermissionService.Has(_currentUser, "prro.view"))
                return;

            CheckBoxSettings settings = _checkBoxSettingsService.Load();
            FiscalEnabledCheckBox.IsChecked = settings.Enabled;
            AutoFiscalizeSalesCheckBox.IsChecked = settings.AutoFiscalizeSales;
            RetryPendingSalesCheckBox.IsChecked = settings.RetryPendingSales;
            LinkCashAndFiscalShiftsCheckBox.IsChecked = settings.LinkCashAndFiscalShifts;
            SelectComboItemByTag(FiscalEnvironmentComboBox, settings.Environment);
            SelectComboItemByTag(FiscalAuthModeComboBox, settings.AuthMode);
            FiscalCashierLoginBox.Text = settings.CashierLogin ?? string.Empty;

            // Stored secrets are decrypted into the password boxes only for prro.manage. For
            // view-only users the boxes are explicitly blanked, so no secret from earlier state
            // stays on screen.
            if (PermissionService.Has(_currentUser, "prro.manage"))
            {
                CheckBoxSecrets secrets = _checkBoxSettingsService.LoadSecrets();
                FiscalLicenseKeyBox.Password = secrets.LicenseKey ?? string.Empty;
                FiscalAccessKeyBox.Password = secrets.AccessKey ?? string.Empty;
                FiscalPinCodeBox.Password = secrets.CashierPinCode ?? string.Empty;
                FiscalCashierPasswordBox.Password = secrets.CashierPassword ?? string.Empty;
            }
            else
            {
                FiscalLicenseKeyBox.Password = string.Empty;
                FiscalAccessKeyBox.Password = string.Empty;
                FiscalPinCodeBox.Password = string.Empty;
                FiscalCashierPasswordBox.Password = string.Empty;
            }
            // This must run after the auth-mode combo is set from the settings, so the PIN fields
            // and the login/password fields are enabled to match the stored mode.
            UpdateFiscalAuthModeUi();

            // Only an environment that normalizes to Production is labelled as the live register;
            // any other value is shown as the test register.
            string envText = CheckBoxSettingsService.NormalizeEnvironment(settings.Environment) == "Production" ? "бойова каса" : "тестова каса";
            // The linked-shifts part of the summary says linked only when the integration is
            // enabled and linking is on. A saved link flag with the integration disabled still
            // reads as independent. The text deliberately says the network has not been checked,
            // since nothing is contacted here.
            FiscalConnectionStatusText.Text = (settings.Enabled ? "Інтеграцію увімкнено" : "Інтеграцію вимкнено") + " · " + envText +
                (settings.AutoFiscalizeSales ? " · автофіскалізація увімкнена" : " · автофіскалізація вимкнена") +
                (settings.Enabled && settings.LinkCashAndFiscalShifts ? " · зміни зв’язані" : " · зміни незалежні") + ". Стан мережі ще не перевірено.";
            RefreshFiscalQueueStatus();
        }

        private void FiscalAuthModeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events can arrive before the named elements are connected. While
            // FiscalPinCodeBox is still null, the method updates nothing.
            if (FiscalPinCodeBox == null) return;
            UpdateFiscalAuthModeUi();
        }

        /// <summary>
        /// Switches the form between PIN sign-in and login/password sign-in.
        /// </summary>
        private void UpdateFiscalAuthModeUi()
        {
            // PIN mode applies when the selected tag equals PinCode, compared case-insensitively.
            // Labels follow the mode alone, but the input boxes also require prro.manage to be
            // editable.
            bool pinMode = string.Equals(SelectedTag(FiscalAuthModeComboBox, "PinCode"), "PinCode", StringComparison.OrdinalIgnoreCase);
            FiscalPinLabel.IsEnabled = pinMode;
            FiscalPinCodeBox.IsEnabled = pinMode && PermissionService.Has(_currentUser, "prro.manage");
            FiscalLoginLabel.IsEnabled = !pinMode;
            FiscalCashierLoginBox.IsEnabled = !pinMode && PermissionService.Has(_currentUser, "prro.manage");
            FiscalPasswordLabel.IsEnabled = !pinMode;
            FiscalCashierPasswordBox.IsEnabled = !pinMode && PermissionService.Has(_currentUser, "prro.manage");
        }

        /// <summary>
        /// Reads the form into settings and secrets, then validates them and throws
        /// InvalidOperationException with a user-facing message for the first missing value. Every
        /// caller wraps it in try/catch and shows that message.
        /// </summary>
        private void BuildFiscalConfigurationFromControls(out CheckBoxSettings settings, out CheckBoxSecrets secrets)
        {
            settings = new CheckBoxSettings
            {
                Enabled = FiscalEnabledCheckBox.IsChecked == true,
                Environment = CheckBoxSettingsService.NormalizeEnvironment(SelectedTag(FiscalEnvironmentComboBox, "Test")),
                AuthMode = CheckBoxSettingsService.NormalizeAuthMode(SelectedTag(FiscalAuthModeComboBox, "PinCode")),
                CashierLogin = (FiscalCashierLoginBox.Text ?? string.Empty).Trim(),
                TimeoutSeconds = 30,
                AutoFiscalizeSales = AutoFiscalizeSalesCheckBox.IsChecked == true,
                RetryPendingSales = RetryPendingSalesCheckBox.IsChecked == true,
                LinkCashAndFiscalShifts = LinkCashAndFiscalShiftsCheckBox.IsChecked == true
            };
            // The key, access key, PIN and login are trimmed, but the cashier password is kept
            // exactly as typed, so leading or trailing spaces in it are preserved.
            secrets = new CheckBoxSecrets
            {
                LicenseKey = (FiscalLicenseKeyBox.Password ?? string.Empty).Trim(),
                AccessKey = (FiscalAccessKeyBox.Password ?? string.Empty).Trim(),
                CashierPinCode = (FiscalPinCodeBox.Password ?? string.Empty).Trim(),
                CashierPassword = FiscalCashierPasswordBox.Password ?? string.Empty
            };
            // The license key is required in every auth mode.
            if (string.IsNullOrWhiteSpace(secrets.LicenseKey))
                throw new InvalidOperationException("Вкажіть ключ ліцензії каси Checkbox (X-License-Key).");
            // This compares against the normalized AuthMode with exact casing. PinCode requires a
            // PIN, and every other mode requires both a login and a password.
            if (settings.AuthMode == "PinCode")
            {
                if (string.IsNullOrWhiteSpace(secrets.CashierPinCode))
                    throw new InvalidOperationException("Вкажіть PIN-код касира Checkbox.");
            }
            else
            {
                if (string.IsNullOrWhiteSpace(settings.CashierLogin))
                    throw new InvalidOperationException("Вкажіть логін касира Checkbox.");
                if (string.IsNullOrWhiteSpace(secrets.CashierPassword))
                    throw new InvalidOperationException("Вкажіть пароль касира Checkbox.");
            }
        }

        /// <summary>
        /// Validates and saves the fiscal configuration. It refuses changes that would conflict
        /// with an open local cash shift or with the other fiscal channel, and asks for explicit
        /// consent before saving live-register settings.
        /// </summary>
        private void SaveFiscalSettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "prro.manage", "налаштування ПРРО / CheckBox");
                CheckBoxSettings settings;
                CheckBoxSecrets secrets;
                BuildFiscalConfigurationFromControls(out settings, out secrets);
                // Linked shifts imply automatic fiscalization. The flag is forced both in the
                // object being saved and on the checkbox, so the screen matches what gets stored.
                if (settings.Enabled && settings.LinkCashAndFiscalShifts)
                {
                    settings.AutoFiscalizeSales = true;
                    AutoFiscalizeSalesCheckBox.IsChecked = true;
                }
                // The open-shift checks compare the previously saved settings with the new ones.
                // GetOpenShift is called with the argument 1 as written.
                CheckBoxSettings oldSettings = _checkBoxSettingsService.Load();
                CashShift localShift = new CashRepository().GetOpenShift(1);
                // If the open shift was started in linked mode, no fiscal settings may change at
                // all until it is closed.
                if (localShift != null && oldSettings.LinkCashAndFiscalShifts)
                    throw new InvalidOperationException("Поточна касова зміна #" + localShift.Id + " працює у зв’язаному режимі. Закрийте її перед зміною налаштувань ПРРО.");
                // With an open shift that was not linked, other settings may change, but switching
                // linking on is rejected. Together with the previous check, the link mode can
                // change only while no local shift is open.
                if (localShift != null && oldSettings.LinkCashAndFiscalShifts != settings.LinkCashAndFiscalShifts)
                    throw new InvalidOperationException("Режим зв’язування касової та фіскальної зміни можна змінити лише коли локальна касова зміна закрита.");
                // A disabled integration never keeps the link flag. This is cleared after the
                // open-shift checks, so those checks see the value from the form.
                if (!settings.Enabled)
                    settings.LinkCashAndFiscalShifts = false;
                if (settings.Enabled)
                {
                    // Fiscal sales through this integration are active when either
                    // auto-fiscalization or linked shifts is on. In that case the settings loaded
                    // from _miniT400SettingsService must not also be enabled with FiscalizeSales,
                    // so that only one fiscal channel handles sales.
                    bool activeNativeFiscalSale =
                        settings.AutoFiscalizeSales ||
                        settings.LinkCashAndFiscalShifts;
                    if (activeNativeFiscalSale)
                    {
                        MiniT400Settings mini = _miniT400SettingsService.Load();
                        if (mini.Enabled && mini.FiscalizeSales)
                            throw new InvalidOperationException("Фіскалізацію не можна одночасно увімкнути для CheckBox і MINI-T400ME. Вимкніть один із фіскальних каналів.");
                    }
                }
                // For Production, the save happens only when the user answers Yes; the default is
                // No. Returning here leaves the stored settings and secrets untouched.
                if (settings.Environment == "Production" &&
                    MessageBox.Show(Window.GetWindow(this),
                        "Ви обрали БОЙОВУ касу Checkbox. Відкриття/закриття зміни та автоматична фіскалізація, якщо вона увімкнена, стосуватимуться реального ПРРО.\n\nЗберегти бойові налаштування?",
                        "ПРРО / CheckBox", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;

                // Settings are written before secrets. The audit entry records only non-secret
                // fields, never the keys, PIN or password.
                _checkBoxSettingsService.Save(settings);
                _checkBoxSettingsService.SaveSecrets(secrets);
                FiscalConnectionStatusText.Text = "Налаштування збережено. Секрети зашифровані Windows DPAPI; access token на диск не записується.";
                AuditFiscalSafe("PRRO_SETTINGS_SAVED", null, "environment=" + settings.Environment + "; auth=" + settings.AuthMode + "; enabled=" + settings.Enabled + "; autoSales=" + settings.AutoFiscalizeSales + "; retryQueue=" + settings.RetryPendingSales + "; linkedShifts=" + settings.LinkCashAndFiscalShifts);
                RefreshFiscalQueueStatus();
            }
            catch (Exception ex)
            {
                // This dialog is shown without an owner window, unlike the diagnostics dialogs.
                MessageBox.Show("Не вдалося зберегти налаштування ПРРО.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the connection using the values currently in the form, so a configuration can be
        /// tried before it is saved.
        /// </summary>
        private async void TestFiscalConnectionButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "prro.manage", "перевірка підключення ПРРО / CheckBox");
                CheckBoxSettings settings;
                CheckBoxSecrets secrets;
                BuildFiscalConfigurationFromControls(out settings, out secrets);
                SetFiscalBusy(true, "Перевіряю HTTPS-підключення до Checkbox…");
                CheckBoxApiService api = new CheckBoxApiService(settings, secrets);
                CheckBoxConnectionStatus status = await api.TestConnectionAsync();
                // A failure to record the status locally does not fail the test. The returned note
                // is appended to the success text instead.
                string persistNote = PersistFiscalStatusSafe(status);
                AuditFiscalSafe("PRRO_CONNECTION_TEST", status, "success");
                FiscalConnectionStatusText.Text = "Підключення успішне. " + FormatFiscalStatus(status) + persistNote;
                FiscalShiftStatusText.Text = FormatFiscalShift(status);
            }
            catch (Exception ex)
            {
                FiscalConnectionStatusText.Text = "Не підключено: " + ex.Message;
                MessageBox.Show("Не вдалося підключитися до Checkbox.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetFiscalBusy(false, null);
            }
        }

        /// <summary>
        /// Fetches the current fiscal shift state. Any error is shown only in the shift status
        /// text, without a dialog.
        /// </summary>
        private async void RefreshFiscalShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "prro.view", "перегляд стану ПРРО / CheckBox");
                CheckBoxSettings settings;
                CheckBoxSecrets secrets;
                // Managers query with the values currently on the form, while view-only users, who
                // cannot edit or see the secrets, use the stored settings and secrets.
                if (PermissionService.Has(_currentUser, "prro.manage"))
                    BuildFiscalConfigurationFromControls(out settings, out secrets);
                else
                {
                    settings = _checkBoxSettingsService.Load();
                    secrets = _checkBoxSettingsService.LoadSecrets();
                }
                SetFiscalBusy(true, "Оновлюю стан фіскальної зміни…");
                CheckBoxApiService api = new CheckBoxApiService(settings, secrets);
                CheckBoxConnectionStatus status = await api.GetStatusAsync();
                string persistNote = PersistFiscalStatusSafe(status);
                FiscalConnectionStatusText.Text = "Checkbox доступний. " + FormatFiscalStatus(status) + persistNote;
                FiscalShiftStatusText.Text = FormatFiscalShift(status);
            }
            catch (Exception ex)
            {
                FiscalShiftStatusText.Text = "Не вдалося отримати стан: " + ex.Message;
            }
            finally
            {
                SetFiscalBusy(false, null);
            }
        }

        /// <summary>
        /// Opens a fiscal shift manually. When shifts are linked, it only explains that opening
        /// happens from the finance section, together with the local shift.
        /// </summary>
        private async void OpenFiscalShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "prro.manage", "відкриття фіскальної зміни");
                CheckBoxSettings settings;
                CheckBoxSecrets secrets;
                BuildFiscalConfigurationFromControls(out settings, out secrets);
                if (settings.LinkCashAndFiscalShifts)
                {
                    MessageBox.Show("Увімкнено зв’язування змін. Відкрийте зміну у розділі «Фінанси» — OutPOSt відкриє локальну й фіскальну зміну разом.",
                        "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                string environmentName = settings.Environment == "Production" ? "БОЙОВА фіскальна зміна" : "Тестова фіскальна зміна";
                // The live register gets an extra warning line and a Warning icon, and the test
                // register gets a Question icon. Both default to No.
                if (MessageBox.Show(Window.GetWindow(this), (settings.Environment == "Production" ? "УВАГА: буде відправлено реальний запит у бойовий ПРРО Checkbox.\n\n" : string.Empty) + "Відкрити фіскальну зміну Checkbox?", environmentName, MessageBoxButton.YesNo, settings.Environment == "Production" ? MessageBoxImage.Warning : MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
                SetFiscalBusy(true, "Відкриваю фіскальну зміну…");
                CheckBoxApiService api = new CheckBoxApiService(settings, secrets);
                CheckBoxConnectionStatus status = await api.OpenShiftAsync();
                string persistNote = PersistFiscalStatusSafe(status);
                AuditFiscalSafe("PRRO_SHIFT_OPEN", status, "environment=" + settings.Environment);
                FiscalConnectionStatusText.Text = "Checkbox доступний. " + FormatFiscalStatus(status) + persistNote;
                FiscalShiftStatusText.Text = FormatFiscalShift(status);
                // On success the shift details appear in three places: the connection text, the
                // shift text and this dialog.
                MessageBox.Show(status.Message + ".\n\n" + FormatFiscalShift(status), "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося відкрити фіскальну зміну.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetFiscalBusy(false, null);
            }
        }

        /// <summary>
        /// Closes the fiscal shift manually, with the same linked-mode redirect as opening. The
        /// confirmation always uses a Warning icon, and only the live register adds the line about
        /// the final report.
        /// </summary>
        private async void CloseFiscalShiftButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "prro.manage", "закриття фіскальної зміни");
                CheckBoxSettings settings;
                CheckBoxSecrets secrets;
                BuildFiscalConfigurationFromControls(out settings, out secrets);
                if (settings.LinkCashAndFiscalShifts)
                {
                    MessageBox.Show("Увімкнено зв’язування змін. Закрийте зміну у розділі «Фінанси» — OutPOSt спочатку перевірить фіскальну чергу та закриє Checkbox, а потім локальну зміну.",
                        "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (MessageBox.Show(Window.GetWindow(this), (settings.Environment == "Production" ? "УВАГА: це бойова каса. Закриття фіскальної зміни формує фінальний процес/Z-звіт у ПРРО.\n\n" : string.Empty) + "Закрити фіскальну зміну Checkbox?", "Закриття фіскальної зміни", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
                SetFiscalBusy(true, "Закриваю фіскальну зміну…");
                CheckBoxApiService api = new CheckBoxApiService(settings, secrets);
                CheckBoxConnectionStatus status = await api.CloseShiftAsync();
                string persistNote = PersistFiscalStatusSafe(status);
                AuditFiscalSafe("PRRO_SHIFT_CLOSE", status, "environment=" + settings.Environment);
                FiscalConnectionStatusText.Text = "Checkbox доступний. " + FormatFiscalStatus(status) + persistNote;
                FiscalShiftStatusText.Text = FormatFiscalShift(status);
                MessageBox.Show(status.Message + ".\n\n" + FormatFiscalShift(status), "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося закрити фіскальну зміну.\n\n" + ex.Message, "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetFiscalBusy(false, null);
            }
        }

        /// <summary>
        /// Records the returned shift state in _fiscalRepository. It returns an empty string on
        /// success or a short note on failure, and never throws, so callers can append the result
        /// to their success text.
        /// </summary>
        private string PersistFiscalStatusSafe(CheckBoxConnectionStatus status)
        {
            try
            {
                // This reads the saved settings, not the form values. A local shift id is attached
                // only when the saved settings are enabled and linked and a local shift is open;
                // otherwise the shift is stored with a null link.
                CheckBoxSettings settings = _checkBoxSettingsService.Load();
                CashShift localShift = settings.Enabled && settings.LinkCashAndFiscalShifts
                    ? new CashRepository().GetOpenShift(1)
                    : null;
                _fiscalRepository.UpsertShift(status, localShift == null ? (long?)null : localShift.Id);
                return string.Empty;
            }
            catch (Exception ex)
            {
                return " Локальний стан не записано: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes an audit record with the current user's id, or null when there is no user. Every
        /// exception is discarded, so auditing cannot interrupt the fiscal action that called it.
        /// </summary>
        private void AuditFiscalSafe(string action, CheckBoxConnectionStatus status, string details)
        {
            try { _fiscalRepository.Audit(_currentUser == null ? (long?)null : _currentUser.Id, action, status, details); }
            catch { }
        }

        /// <summary>
        /// Locks or unlocks the fiscal controls and sets the wait cursor. When unlocking, each
        /// control returns to the state its permission allows rather than simply being enabled.
        /// </summary>
        private void SetFiscalBusy(bool busy, string message)
        {
            bool canManage = PermissionService.Has(_currentUser, "prro.manage");
            FiscalConfigCard.IsEnabled = !busy && canManage;
            SaveFiscalSettingsButton.IsEnabled = !busy && canManage;
            TestFiscalConnectionButton.IsEnabled = !busy && canManage;
            RefreshFiscalShiftButton.IsEnabled = !busy && PermissionService.Has(_currentUser, "prro.view");
            // Linked mode is read from the saved settings. If loading fails, it stays false, which
            // leaves the manual open and close buttons available to managers.
            bool linkedShifts = false;
            try
            {
                CheckBoxSettings currentSettings = _checkBoxSettingsService.Load();
                linkedShifts = currentSettings.Enabled && currentSettings.LinkCashAndFiscalShifts;
            }
            catch { }
            OpenFiscalShiftButton.IsEnabled = !busy && canManage && !linkedShifts;
            CloseFiscalShiftButton.IsEnabled = !busy && canManage && !linkedShifts;
            RetryFiscalQueueButton.IsEnabled = !busy && canManage;
            RefreshFiscalQueueButton.IsEnabled = !busy && PermissionService.Has(_currentUser, "prro.view");
            OpenFiscalRecoveryButton.IsEnabled = !busy && PermissionService.Has(_currentUser, "prro.view");
            // The message is shown only when locking. Callers pass null when unlocking, so the
            // last result text stays visible.
            if (busy && !string.IsNullOrWhiteSpace(message))
                FiscalShiftStatusText.Text = message;
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
        }

        private void RefreshFiscalQueueButton_OnClick(object sender, RoutedEventArgs e)
        {
            RefreshFiscalQueueStatus();
        }

        /// <summary>
        /// Opens the recovery window as a modal dialog owned by this view, then refreshes the queue
        /// counters once it closes so the result of any recovery work shows up.
        /// </summary>
        private void OpenFiscalRecoveryButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "prro.view", "перегляд ПРРО Recovery Center");
                new FiscalRecoveryWindow(_currentUser)
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
                RefreshFiscalQueueStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося відкрити ПРРО Recovery Center.\n\n" + ex.Message,
                    "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reprocesses queued fiscal receipts using the saved settings, not the form. A disabled
        /// integration stops here, and the finally block still runs SetFiscalBusy(false) to restore
        /// the controls.
        /// </summary>
        private async void RetryFiscalQueueButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PermissionService.Demand(_currentUser, "prro.manage", "повторна обробка черги ПРРО");
                CheckBoxSettings settings = _checkBoxSettingsService.Load();
                if (!settings.Enabled)
                {
                    MessageBox.Show("Інтеграцію ПРРО вимкнено.", "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                SetFiscalBusy(true, "Обробляю чергу фіскальних чеків…");
                // The processor is called with 20 and true as written. The count it returns
                // chooses the message: any positive number reports how many items were handled,
                // and zero reports that no receipts are ready for a retry.
                int processed = await _fiscalReceiptProcessor.ProcessPendingReceiptsAsync(20, true);
                RefreshFiscalQueueStatus();
                MessageBox.Show(processed > 0
                        ? "Оброблено елементів черги: " + processed + ".\n\nПеревірте актуальний стан у цьому розділі або в «Історії продажів»."
                        : "Зараз немає чеків, готових до автоматичної повторної спроби.",
                    "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не вдалося обробити чергу ПРРО.\n\n" + ex.Message,
                    "ПРРО / CheckBox", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetFiscalBusy(false, null);
            }
        }

        /// <summary>
        /// Shows the local queue counters as pending/retry, done, errors and needs-review. Without
        /// prro.view the text is left untouched, and a read failure is shown in the same text block
        /// instead of a dialog.
        /// </summary>
        private void RefreshFiscalQueueStatus()
        {
            if (!PermissionService.Has(_currentUser, "prro.view"))
                return;
            try
            {
                FiscalQueueStats stats = _fiscalRepository.GetQueueStats();
                FiscalQueueStatusText.Text = "Очікує / повтор: " + stats.Pending +
                    " · Фіскалізовано: " + stats.Done +
                    " · Помилки: " + stats.Errors +
                    " · Потрібна увага: " + stats.NeedsReview;
            }
            catch (Exception exception)
            {
                FiscalQueueStatusText.Text = "Не вдалося прочитати локальну чергу: " + exception.Message;
            }
        }

        /// <summary>
        /// Builds the one-line cashier and register summary. A null status gives the unknown-state
        /// text. A blank cashier name uses a generic phrase, and the fiscal number part is added
        /// only when present. For example, an empty name with fiscal number 123 gives the generic
        /// phrase, then "· фіскальний № 123", then a final period.
        /// </summary>
        private static string FormatFiscalStatus(CheckBoxConnectionStatus status)
        {
            if (status == null) return "Стан невідомий.";
            string cashier = string.IsNullOrWhiteSpace(status.CashierName) ? "касир визначений" : "касир: " + status.CashierName;
            string register = string.IsNullOrWhiteSpace(status.CashRegisterFiscalNumber) ? string.Empty : " · фіскальний № " + status.CashRegisterFiscalNumber;
            return cashier + register + ".";
        }

        /// <summary>
        /// Describes the fiscal shift. A null status or blank ShiftId counts as no active shift. A
        /// blank ShiftStatus is shown as UNKNOWN, so a status with ShiftId "a1", no ShiftStatus and
        /// no fiscal number reads as shift UNKNOWN with ID a1.
        /// </summary>
        private static string FormatFiscalShift(CheckBoxConnectionStatus status)
        {
            if (status == null || string.IsNullOrWhiteSpace(status.ShiftId))
                return "Активної фіскальної зміни немає.";
            string state = string.IsNullOrWhiteSpace(status.ShiftStatus) ? "UNKNOWN" : status.ShiftStatus;
            return "Фіскальна зміна: " + state + " · ID " + status.ShiftId + (string.IsNullOrWhiteSpace(status.CashRegisterFiscalNumber) ? string.Empty : " · каса " + status.CashRegisterFiscalNumber);
        }
    }
}
