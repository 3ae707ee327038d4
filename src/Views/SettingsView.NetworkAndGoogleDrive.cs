/*
 * Runs the backup section of the settings screen: it restores a chosen backup, stores the
 * network-duplication settings, links Google Drive, and opens folders. It also handles the F5 and
 * Ctrl+B keys. Each button handler first checks a permission with RequirePermission. It then calls
 * _backupService, _settingsService or _googleDrive, shows progress in a status text, and reports
 * failures in a message box. Slow backup work is wrapped in Task.Run. Whenever a setting changes,
 * the whole settings object is loaded, one field is altered and it is saved back, so the other
 * stored fields keep their values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OutPOSt.Infrastructure;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Runs the restore in a fixed order: integrity check, user confirmation, the restore call,
        /// then application shutdown. Any step that fails or is declined returns before the
        /// database is touched. An exception from any step is caught below, which leaves the
        /// application running.
        /// </summary>
        private void Restore(string path)
        {
            try
            {
                StatusText.Text = "Перевірка перед відновленням...";
                // VerifyBackup returns a text verdict. Only "ok", in any letter case, lets the
                // restore go on. Any other string counts as a failure and is shown to the user as
                // the integrity report.
                var validation = _backupService.VerifyBackup(path);
                if (!string.Equals(validation, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    StatusText.Text = "Копія пошкоджена";
                    MessageBox.Show("Цю копію не можна відновити.\n\nПеревірка цілісності: " + validation,
                        "Відновлення", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The default button is No, so pressing Enter or closing the dialog cancels. Any
                // result other than Yes stops here, before anything is replaced.
                if (MessageBox.Show(
                    "Відновити базу з цієї резервної копії?\n\nПоточна база буде замінена. Перед цим OutPOSt автоматично створить страховочну копію поточного стану. Якщо поточна БД пошкоджена настільки, що SQLite не може її прочитати, сирі DB/WAL/SHM будуть складені в QUARANTINE-ZIP.\n\nПісля успішного відновлення програма закриється — її потрібно буде запустити знову.",
                    "Відновлення бази", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    StatusText.Text = "Відновлення скасовано";
                    return;
                }

                StatusText.Text = "Відновлення...";
                // The returned object describes the safety copy of the state before the restore.
                // Its FilePath is shown, so the user knows where to find the previous data.
                var preRestore = _backupService.Restore(path);
                MessageBox.Show(
                    "Базу успішно відновлено.\n\nСтраховочний файл попереднього стану:\n" + preRestore.FilePath + "\n\nOutPOSt зараз закриється. Запустіть програму знову.",
                    "Відновлення завершено", MessageBoxButton.OK, MessageBoxImage.Information);
                // Exit code 0 marks a normal exit. The message above has already told the user to
                // start the program again.
                Application.Current.Shutdown(0);
            }
            catch (Exception exception)
            {
                // The error text points to the local backups folder, because a PRE_RESTORE or
                // QUARANTINE copy may already exist there when the failure happens.
                StatusText.Text = "Помилка відновлення";
                MessageBox.Show("Не вдалося відновити базу.\n\n" + exception.Message +
                                "\n\nПеревірте Backups\\Local — перед заміною OutPOSt створює PRE_RESTORE або QUARANTINE-копію.",
                                "Помилка відновлення", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the new settings from the check box and the text box. It validates them, saves
        /// them, and then, if duplication is on, tries to sync at once. The saved settings stay in
        /// place even if that sync fails.
        /// </summary>
        private async void SaveNetworkButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "зміна мережевих налаштувань резервного копіювання")) return;

            try
            {
                var settings = _settingsService.Load();
                settings.NetworkEnabled = NetworkEnabledCheckBox.IsChecked == true;
                // A null text becomes an empty string, and surrounding spaces are removed before
                // the path is validated and stored.
                settings.NetworkPath = (NetworkPathTextBox.Text ?? string.Empty).Trim();

                // Example: the box is checked and the path is "   ". Trimming leaves "", so this
                // throws before Save, and the invalid pair is never stored. The catch then shows
                // the message.
                if (settings.NetworkEnabled && string.IsNullOrWhiteSpace(settings.NetworkPath))
                {
                    throw new InvalidOperationException("Увімкнено дублювання, але шлях не вказаний.");
                }

                _settingsService.Save(settings);
                NetworkStatusText.Text = "Налаштування збережено. Перевіряю синхронізацію...";

                // The sync runs on a pool thread only when duplication is enabled. Its returned
                // text is added to the status line. When duplication is off, a fixed notice takes
                // its place.
                var result = settings.NetworkEnabled
                    ? await System.Threading.Tasks.Task.Run(() => _backupService.SyncPendingNetworkCopies())
                    : "Мережеве дублювання вимкнено";
                NetworkStatusText.Text = "Налаштування збережено. " + result;
            }
            catch (Exception exception)
            {
                NetworkStatusText.Text = "Помилка: " + exception.Message;
                MessageBox.Show("Не вдалося зберегти налаштування дублювання.\n\n" + exception.Message,
                    "Мережевий backup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks the network path currently typed in the box, which may not be saved yet. The
        /// target that TestNetworkPath returns is shown on success. Any exception is reported only
        /// in the status line, with no message box.
        /// </summary>
        private async void TestNetworkButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "перевірка мережевого шляху резервного копіювання")) return;

            try
            {
                NetworkStatusText.Text = "Перевірка доступу...";
                var target = await System.Threading.Tasks.Task.Run(() => _backupService.TestNetworkPath(NetworkPathTextBox.Text));
                NetworkStatusText.Text = "Доступ є. OutPOSt може записувати копії в: " + target;
            }
            catch (Exception exception)
            {
                NetworkStatusText.Text = "Немає доступу: " + exception.Message;
            }
        }

        /// <summary>
        /// Asks for an OAuth client JSON file and passes it to _googleDrive.ImportCredentials. A
        /// successful import enables the Connect button and refreshes the Drive status.
        /// </summary>
        private async void ImportGoogleCredentialsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "імпорт OAuth credentials Google Drive")) return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "OAuth credentials Google Drive (Desktop app)",
                Filter = "Google OAuth credentials (*.json)|*.json|JSON (*.json)|*.json|Усі файли (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            // ShowDialog returns a nullable bool, so both false and null count as a cancel and
            // nothing is imported.
            if (dialog.ShowDialog() != true) return;

            try
            {
                _googleDrive.ImportCredentials(dialog.FileName);
                GoogleDriveStatusText.Text = "credentials.json імпортовано. Тепер натисніть «Підключити Google Drive».";
                ConnectGoogleButton.IsEnabled = true;
                await RefreshGoogleStatusAsync();
            }
            catch (Exception exception)
            {
                MessageBox.Show("Не вдалося імпортувати credentials.json.\n\n" + exception.Message,
                    "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Connecting needs imported credentials. The button is disabled while the sign-in runs, so
        /// a second click cannot start another one. GoogleDriveEnabled is saved only after
        /// ConnectAsync succeeds. A backup is then made and sent, so the remote side is not left
        /// empty.
        /// </summary>
        private async void ConnectGoogleButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "підключення Google Drive")) return;
            if (!_googleDrive.HasCredentials)
            {
                MessageBox.Show("Спочатку імпортуйте credentials.json типу Desktop app.", "Google Drive");
                return;
            }

            try
            {
                ConnectGoogleButton.IsEnabled = false;
                GoogleDriveStatusText.Text = "Очікую вхід Google у браузері...";
                var status = await _googleDrive.ConnectAsync();
                var settings = _settingsService.Load();
                settings.GoogleDriveEnabled = true;
                _settingsService.Save(settings);

                // Give the user an immediate remote copy after successful connection.
                await System.Threading.Tasks.Task.Run(() => _backupService.EnsureDailyBackup());
                // This runs after EnsureDailyBackup has finished, so the upload includes the
                // backup just made.
                await _backupService.SyncPendingGoogleDriveCopiesAsync();
                await RefreshGoogleStatusAsync();
                // The account line is added only when the status reports a non-blank email.
                MessageBox.Show("Google Drive підключено.\n\nOutPOSt автоматично дублюватиме туди перевірені важливі ZIP-копії. Пароль Google програма не отримувала і не зберігала." +
                    (string.IsNullOrWhiteSpace(status.AccountEmail) ? string.Empty : "\n\nАкаунт: " + status.AccountEmail),
                    "Google Drive", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                GoogleDriveStatusText.Text = "Не підключено: " + exception.Message;
                MessageBox.Show("Не вдалося підключити Google Drive.\n\n" + exception.Message,
                    "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and on failure. The button is enabled again only if credentials
                // are still present.
                ConnectGoogleButton.IsEnabled = _googleDrive.HasCredentials;
            }
        }

        private async void SyncGoogleButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "ручна синхронізація резервних копій з Google Drive")) return;

            try
            {
                GoogleDriveStatusText.Text = "Відправлення перевірених копій...";
                // The returned count of uploaded copies picks the message. Zero means Drive
                // already holds every pending copy.
                var uploaded = await _backupService.SyncPendingGoogleDriveCopiesAsync();
                await RefreshGoogleStatusAsync();
                MessageBox.Show(uploaded == 0 ? "Google Drive вже містить актуальні копії." :
                    "У Google Drive передано копій: " + uploaded,
                    "Google Drive");
            }
            catch (Exception exception)
            {
                GoogleDriveStatusText.Text = "Помилка синхронізації: " + exception.Message;
                MessageBox.Show("Не вдалося синхронізувати Google Drive.\n\nЛокальні backup-и залишилися неушкодженими.\n\n" + exception.Message,
                    "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only downloads the newest Drive backup into local storage. It does not restore it.
        /// Refresh reloads the local list, so the file appears in the table, where the user can
        /// select it and restore it.
        /// </summary>
        private async void DownloadGoogleButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "завантаження резервної копії з Google Drive")) return;

            try
            {
                GoogleDriveStatusText.Text = "Завантаження останньої копії...";
                var backup = await _backupService.DownloadLatestGoogleDriveBackupAsync();
                Refresh();
                await RefreshGoogleStatusAsync();
                MessageBox.Show("Останню копію Google Drive завантажено локально й перевірено.\n\n" +
                    backup.FilePath + "\n\nЩоб відкотитися на неї, виберіть файл у таблиці та натисніть «Відновити вибрану».",
                    "Google Drive", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                GoogleDriveStatusText.Text = "Помилка завантаження: " + exception.Message;
                MessageBox.Show("Не вдалося завантажити backup із Google Drive.\n\n" + exception.Message,
                    "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Needs only backups.view. The folder URL is opened through the shell, so it goes to the
        /// default handler for web links.
        /// </summary>
        private async void OpenGoogleDriveButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.view", "відкриття папки резервних копій Google Drive")) return;

            try
            {
                var url = await _googleDrive.GetFolderUrlAsync();
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception exception)
            {
                MessageBox.Show("Не вдалося відкрити папку Google Drive.\n\n" + exception.Message,
                    "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void DisconnectGoogleButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.manage", "відключення Google Drive")) return;
            // Without a token there is nothing to disconnect. The method returns before the
            // confirmation dialog appears.
            if (!_googleDrive.HasToken)
            {
                GoogleDriveStatusText.Text = "Google Drive вже від'єднано.";
                return;
            }

            if (MessageBox.Show(
                "Від'єднати Google Drive від OutPOSt?\n\nКопії, які вже знаходяться у Google Drive, не видаляються. Автоматичне відправлення зупиниться, доки акаунт не буде підключено знову.",
                "Google Drive", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // The stored flag is cleared only after DisconnectAsync succeeds. If that call
                // throws, GoogleDriveEnabled keeps its old value and the error is shown.
                await _googleDrive.DisconnectAsync();
                var settings = _settingsService.Load();
                settings.GoogleDriveEnabled = false;
                _settingsService.Save(settings);
                await RefreshGoogleStatusAsync();
            }
            catch (Exception exception)
            {
                MessageBox.Show("Не вдалося повністю від'єднати Google Drive.\n\n" + exception.Message,
                    "Google Drive", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opening the backup folder needs only the view permission. The data folder below needs
        /// more.
        /// </summary>
        private void OpenFolderButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("backups.view", "відкриття папки резервних копій")) return;
            OpenDirectory(AppPaths.BackupDirectory, "папку резервних копій");
        }

        private void OpenDataFolderButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Direct access to the working data needs backups.manage. It is also logged through
            // SecurityAudit before the folder opens.
            if (!RequirePermission("backups.manage", "прямий доступ до папки робочих даних")) return;
            SecurityAudit.SensitiveAction(_currentUser, "OpenDataDirectory", null);
            OpenDirectory(AppPaths.DataDirectory, "папку даних");
        }

        /// <summary>
        /// Shared by both folder buttons. The description fills the error message, for example "Не
        /// вдалося відкрити папку даних."
        /// </summary>
        private static void OpenDirectory(string path, string description)
        {
            try
            {
                // The folder is created first if it is missing, so the shell always has a
                // directory to open. Shell execute on a folder path opens it in the file manager.
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                MessageBox.Show("Не вдалося відкрити " + description + ".\n\n" + exception.Message,
                    "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void UserControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F5 is marked handled even when the user lacks the view permission, so the key does
            // nothing else in this control. The backup list and the Drive status are refreshed
            // only for users who hold backups.view.
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                if (PermissionService.Has(_currentUser, "backups.view"))
                {
                    Refresh();
                    await RefreshGoogleStatusAsync();
                }
                return;
            }

            // HasFlag checks only for Control, so Ctrl+Shift+B also starts a backup. It is marked
            // handled before the permission check, so users without backups.manage get no other
            // reaction to the key.
            if (e.Key == Key.B && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                e.Handled = true;
                if (!PermissionService.Has(_currentUser, "backups.manage")) return;
                await CreateBackupAsync();
            }
        }
    }
}
