/*
 * Drives the account sign-in part of the settings page. RefreshAccountLogin reads the stored
 * desktop account connection and sets the status text, field visibility and button states from it.
 * It runs once at setup, on each Loaded event, on every Changed event from the shared coordinator
 * (queued to the dispatcher) and after each action ends. Sign-in, code request and
 * separate-database actions go through RunAccountAction, which allows one at a time.
 * _accountLoginCancellation marks that busy state and lets unloading the page or signing out
 * cancel the action.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace OutPOSt.Views
{
    public partial class SettingsView
    {
        /// <summary>
        /// Non-null only while RunAccountAction awaits an action; it both blocks new actions and
        /// disables their buttons on refresh.
        /// </summary>
        private System.Threading.CancellationTokenSource _accountLoginCancellation;
        /// <summary>
        /// Id of the connection whose dependent settings views were last built; sign-out sets it to
        /// null so the next connection rebuilds them.
        /// </summary>
        private string _renderedAccountConnectionId;
        private int _backupReadVersion;
        private System.Threading.CancellationTokenSource _trialActivationCancellation;
        private OutPOSt.Infrastructure.Accounting.AccountingInternetPairingCode _activeAccountingPairingCode;
        private OutPOSt.Infrastructure.Accounting.AccountingHistoryPreview _accountingHistoryPreview;
        private bool _loaded;
        private bool _loadingAppearance;
        private readonly OutPOSt.Models.User _currentUser;
        private readonly bool _modernInterface;
        private OutPOSt.Infrastructure.Accounting.AccountingConnectorState _lastAccountingConnectorState;
        private int _accountingReadVersion;
        private int _networkReadVersion;

        /// <summary>
        /// The first refresh runs at once, before the page is loaded; the Changed subscription is
        /// held only between Loaded and Unloaded.
        /// </summary>
        private void InitializeAccountLogin()
        {
            RefreshAccountLogin();
            Loaded += delegate
            {
                OutPOSt.Infrastructure.DesktopAccountCoordinator.Shared.Changed += AccountLoginChanged;
                RefreshAccountLogin();
            };
            Unloaded += delegate
            {
                OutPOSt.Infrastructure.DesktopAccountCoordinator.Shared.Changed -= AccountLoginChanged;
                // Cancelling ends the awaited action, and RunAccountAction's finally block then
                // clears the field and refreshes.
                _accountLoginCancellation?.Cancel();
            };
        }

        private void AccountLoginChanged()
        {
            // The refresh is queued with BeginInvoke, so it runs on the page's dispatcher thread
            // whatever thread raised Changed; nothing is queued once shutdown has started.
            if (!Dispatcher.HasShutdownStarted)
            {
                Dispatcher.BeginInvoke(new Action(RefreshAccountLogin));
            }
        }

        private void RefreshAccountLogin()
        {
            // Returns early when the status control does not exist yet, so an early call changes
            // nothing.
            if (AccountLoginStatus is null)
            {
                return;
            }
            try
            {
                var connection = OutPOSt.Infrastructure.DesktopAccountStore.Load();
                // Fills in the email only when the box is empty, so a refresh never overwrites
                // what the user typed.
                if (connection != null && string.IsNullOrWhiteSpace(AccountEmail.Text))
                {
                    OutPOSt.Infrastructure.UiLocalizationBehavior.SetDataText(AccountEmail, connection.Email);
                }
                // Connected means completed and not signed out. A signed-out connection gets its
                // own message, and any other state shows the coordinator's message.
                bool connected = connection?.Completed == true && !connection.SignedOut;
                OutPOSt.Infrastructure.UiLocalizationBehavior.SetDataText(AccountLoginStatus, connected
                    ? OutPOSt.Infrastructure.LocalizationService.T("Підключено: ") + connection!.Email + OutPOSt.Infrastructure.LocalizationService.T(". Онлайн-сервіси працюють у фоні, поки відкрита програма.")
                    : connection?.SignedOut == true
                        ? OutPOSt.Infrastructure.LocalizationService.T("Ви вийшли з акаунта. Онлайн-обмін призупинено; локальна ліцензія й база збережені.")
                        : OutPOSt.Infrastructure.DesktopAccountCoordinator.Shared.Message);
                AccountCredentialsPanel.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
                // Sign-out stays visible for any stored connection not yet signed out, even an
                // incomplete one.
                AccountSignOutButton.Visibility = connection != null && !connection.SignedOut ? Visibility.Visible : Visibility.Collapsed;
                AccountEmail.IsReadOnly = connected;
                // Actions may start only for a super admin and only while no other action is
                // running.
                bool canChange = _currentUser?.IsSuperAdmin == true && _accountLoginCancellation is null;
                AccountSignInButton.IsEnabled = canChange;
                AccountRequestCodeButton.IsEnabled = canChange;
                // Shown only for a stored, not signed-out connection that is not completed, and
                // only when the coordinator allows it.
                AccountSeparateDatabaseButton.Visibility = !connected && connection != null && !connection.SignedOut &&
                    OutPOSt.Infrastructure.DesktopAccountCoordinator.Shared.CanConnectSeparateDatabase
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                AccountSeparateDatabaseButton.IsEnabled = canChange;
                AccountSignOutButton.IsEnabled = _currentUser?.IsSuperAdmin == true;
                // For anyone but a super admin this fixed text replaces the status set above.
                if (_currentUser?.IsSuperAdmin != true)
                {
                    AccountLoginStatus.Text = "Підключення акаунта виконує головний адміністратор магазину.";
                }
                if (connection?.LicenseActivated == true)
                {
                    LoadLicenseStatus();
                }
                // Dependent views are rebuilt once per connection Id, so repeated refreshes for
                // the same connection keep them. For example, connecting A builds them, and a
                // later refresh with A skips this. After sign-out and reconnecting to A they are
                // built again.
                if (connected && _renderedAccountConnectionId != connection.Id)
                {
                    LoadModuleSettings();
                    RefreshNetworkFoundation();
                    NetworkCategoryButton.Visibility = _currentUser?.IsSuperAdmin == true &&
                        OutPOSt.Infrastructure.ModuleRuntime.IsEnabled("director-network")
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    RemotePurchasesSettingsHost.Content = new RemotePurchasesSettingsView(_currentUser);
                    DirectorManagementSettingsHost.Content = new DirectorManagementSettingsView(_currentUser);
                    _renderedAccountConnectionId = connection.Id;
                }
            }
            catch
            {
                // Any failure here only sets a fallback status and is not rethrown, so the event
                // handlers that call this method do not fail.
                AccountLoginStatus.Text = "Не вдалося прочитати збережений вхід. Локальна ліцензія та база залишаються доступні.";
            }
        }

        private async void AccountSignIn_OnClick(object sender, RoutedEventArgs e)
        {
            // Input is read and the boxes are cleared before the await, so the password or code is
            // gone from the UI whatever the outcome.
            bool byPassword = AccountPasswordMethod.IsChecked == true;
            string email = AccountEmail.Text;
            // The email code is trimmed; the password is passed exactly as typed.
            string credential = byPassword ? AccountPassword.Password : AccountEmailCode.Text.Trim();
            AccountPassword.Clear();
            AccountEmailCode.Clear();
            await RunAccountAction(ct => byPassword
                ? OutPOSt.Infrastructure.DesktopAccountCoordinator.Shared.SignInWithPassword(_currentUser, email, credential, ct)
                : OutPOSt.Infrastructure.DesktopAccountCoordinator.Shared.SignInWithEmailCode(_currentUser, email, credential, ct));
        }

        private async void AccountRequestCode_OnClick(object sender, RoutedEventArgs e)
        {
            string email = AccountEmail.Text;
            await RunAccountAction(ct => OutPOSt.Infrastructure.DesktopAccountCoordinator.Shared.RequestEmailCode(_currentUser, email, ct));
        }

        private async void AccountSeparateDatabase_OnClick(object sender, RoutedEventArgs e)
        {
            // Checks the busy state and role in code as well, not only through the button's
            // enabled state.
            if (_accountLoginCancellation != null || _currentUser?.IsSuperAdmin != true)
            {
                return;
            }
            // The dialog's default answer is No; only an explicit Yes goes on.
            if (MessageBox.Show(OutPOSt.Infrastructure.LocalizationService.T("Відкрита база відрізняється від раніше підключеної. Якщо потрібні попередні товари й документи, спочатку відновіть локальну резервну копію.\n\nПідключити поточну базу як окремий магазин? Попередні магазини та їхня онлайн-історія залишаться доступними окремо. Дані не об’єднуються, телефони не перепідключаються автоматично."),
                    OutPOSt.Infrastructure.LocalizationService.T("Підключення іншої бази"), MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
            await RunAccountAction(ct => OutPOSt.Infrastructure.DesktopAccountCoordinator.Shared.ConnectSeparateDatabase(_currentUser, ct));
        }

        /// <summary>
        /// A second call while an action is running returns at once without running its action.
        /// </summary>
        private async Task RunAccountAction(Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> action)
        {
            if (_accountLoginCancellation != null)
            {
                return;
            }
            var cancellation = new System.Threading.CancellationTokenSource();
            _accountLoginCancellation = cancellation;
            // The buttons are disabled here because RefreshAccountLogin runs only in the finally
            // block.
            AccountSignInButton.IsEnabled = false;
            AccountRequestCodeButton.IsEnabled = false;
            AccountSeparateDatabaseButton.IsEnabled = false;
            AccountLoginStatus.Text = "Виконуємо вхід…";
            string? errorMessage = null;
            try
            {
                await action(cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // The coordinator is deliberately shared. Simply leaving this
                // page or launching another action must not erase account state.
            }
            catch (Exception ex)
            {
                // Messages from these four exception types are shown as they are; any other
                // exception gets a generic retry message.
                errorMessage = ex is InvalidOperationException or ArgumentException or System.UnauthorizedAccessException or System.IO.InvalidDataException
                    ? ex.Message
                    : "Не вдалося виконати вхід. Перевірте інтернет і повторіть спробу.";
            }
            finally
            {
                // The field is cleared only while it still holds this call's source.
                if (ReferenceEquals(_accountLoginCancellation, cancellation))
                {
                    _accountLoginCancellation = null;
                }
                cancellation.Dispose();
                // The refresh runs first, so an error message then replaces the status text it
                // wrote.
                RefreshAccountLogin();
                if (errorMessage != null)
                {
                    AccountLoginStatus.Text = errorMessage;
                }
            }
        }

        private async void AccountSignOut_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancels any running action first. The sign-out itself gets CancellationToken.None,
            // so unloading the page does not cancel it.
            _accountLoginCancellation?.Cancel();
            AccountSignOutButton.IsEnabled = false;
            try
            {
                await OutPOSt.Infrastructure.DesktopAccountCoordinator.Shared.SignOut(
                    _currentUser, System.Threading.CancellationToken.None);
                AccountPassword.Clear();
                AccountEmailCode.Clear();
                // Clearing the Id makes the next connected refresh rebuild the dependent views,
                // even for the same connection.
                _renderedAccountConnectionId = null;
                RefreshAccountLogin();
            }
            catch
            {
                AccountLoginStatus.Text = "Не вдалося зберегти вихід з акаунта. Повторіть спробу.";
            }
            finally
            {
                // Runs on success and failure alike; the button comes back only for a super admin.
                AccountSignOutButton.IsEnabled = _currentUser?.IsSuperAdmin == true;
            }
        }

        private void AccountMethod_OnChecked(object sender, RoutedEventArgs e)
        {
            // If either panel does not exist yet, the handler does nothing.
            if (AccountPasswordPanel is null || AccountCodePanel is null)
            {
                return;
            }
            bool password = AccountPasswordMethod.IsChecked == true;
            AccountPasswordPanel.Visibility = password ? Visibility.Visible : Visibility.Collapsed;
            AccountCodePanel.Visibility = password ? Visibility.Collapsed : Visibility.Visible;
            // Switching method discards whatever was typed for either method.
            AccountPassword.Clear();
            AccountEmailCode.Clear();
        }

        private void OpenLicenseAccount_OnClick(object sender, RoutedEventArgs e)
        {
            ShowSettingsCategory("License");
        }
    }
}
