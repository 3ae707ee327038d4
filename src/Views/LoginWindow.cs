/*
 * Login screen that lists the active users, preselects the one who last signed in successfully and
 * accepts a digits-only PIN. Enter or the button leads to TryLogin, which checks a per-login
 * attempt guard and then authenticates. A failure is recorded against that login; a success resets
 * the guard, saves the login and replaces this window with the main window. The _loadingUsers flag
 * stops the selection handler from acting while LoadUsers fills the list. A timing object marks
 * each stage from authentication until the main window first renders.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class LoginWindow : System.Windows.Window
    {
        private readonly Data.AuthRepository _auth = new Data.AuthRepository();
        private readonly Data.UserRepository _users = new Data.UserRepository();
        private readonly OutPOSt.Infrastructure.LoginSettingsService _loginSettings = new OutPOSt.Infrastructure.LoginSettingsService();
        /// <summary>
        /// Read once in the constructor; when false, the XAML styling is left untouched.
        /// </summary>
        private readonly bool _modernInterface;
        /// <summary>
        /// True only inside LoadUsers; the finally block clears it even if loading throws.
        /// </summary>
        private bool _loadingUsers;

        public LoginWindow()
        {
            InitializeComponent();
            _modernInterface = OutPOSt.Infrastructure.AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            Loaded += LoginWindow_OnLoaded;
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            // FindResource throws if a key is missing; the "as" casts give null when a resource
            // has another type.
            var pageBrush = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = pageBrush;
            LoginPage.Background = pageBrush;
            LoginCard.Style = FindResource("ModernSurfaceStyle") as System.Windows.Style;
            LoginCard.Width = 396;
            LoginCard.Padding = new System.Windows.Thickness(32);
            LoginTitleText.Style = FindResource("ModernPageTitleTextStyle") as System.Windows.Style;
            LoginTitleText.FontSize = 30;
            LoginSubtitleText.Style = FindResource("ModernCaptionTextStyle") as System.Windows.Style;
            LoginSubtitleText.FontSize = 14;
            LoginButton.Style = FindResource("ModernButtonStyle") as System.Windows.Style;
            LoginHintCard.Style = FindResource("ModernSurfaceStyle") as System.Windows.Style;
            LoginHintCard.Padding = new System.Windows.Thickness(12);
        }

        private void LoginWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadUsers();
        }

        private void LoadUsers()
        {
            _loadingUsers = true;
            try
            {
                // Inactive users are filtered out, so they never appear in the list.
                var users = _users.GetAll().Where(x => x.IsActive).ToList();
                UserComboBox.ItemsSource = users;

                var lastLogin = _loginSettings.LoadLastLogin();
                // Case-insensitive match, e.g. a saved "anna" selects the user "Anna"; with no
                // match the first user is chosen, and with an empty list the result is null.
                var selected = users.FirstOrDefault(x => string.Equals(x.Login, lastLogin, StringComparison.OrdinalIgnoreCase))
                               ?? users.FirstOrDefault();

                UserComboBox.SelectedItem = selected;
                // With no active users both inputs are disabled, so the form cannot be submitted
                // with a user.
                if (selected == null)
                {
                    ErrorText.Text = "Немає активних користувачів для входу.";
                    UserComboBox.IsEnabled = false;
                    PasswordBox.IsEnabled = false;
                }
                else
                {
                    PasswordBox.Clear();
                    PasswordBox.Focus();
                }
            }
            finally
            {
                _loadingUsers = false;
            }
        }

        private void LoginButton_OnClick(object sender, RoutedEventArgs e)
        {
            TryLogin();
        }

        private void UserComboBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Marking Enter handled lets it move focus to the PIN box instead of reaching the
            // combo box.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                PasswordBox.Focus();
                PasswordBox.SelectAll();
            }
        }

        private void UserComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the programmatic selection made in LoadUsers, and any call made before the
            // PasswordBox field is set.
            if (_loadingUsers || PasswordBox == null)
            {
                return;
            }

            // A manual change of user drops the old error and any PIN typed for the previous user.
            ErrorText.Text = string.Empty;
            PasswordBox.Clear();
            PasswordBox.Focus();
        }

        private void PasswordBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                TryLogin();
                return;
            }

            // Alt+Up returns to the user list and opens its dropdown.
            if (e.Key == Key.Up && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                e.Handled = true;
                UserComboBox.Focus();
                UserComboBox.IsDropDownOpen = true;
            }
        }

        private void PasswordBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var input = e.Text ?? string.Empty;
            for (var i = 0; i < input.Length; i++)
            {
                // One non-digit rejects the whole input, e.g. "12a" inserts nothing.
                if (!char.IsDigit(input[i]))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        private void TryLogin()
        {
            ErrorText.Text = string.Empty;

            var selectedUser = UserComboBox.SelectedItem as Models.User;
            if (selectedUser == null)
            {
                ErrorText.Text = "Оберіть користувача.";
                UserComboBox.Focus();
                return;
            }

            // The guard is checked before authentication, so a blocked login never has its PIN
            // tested.
            if (!LoginAttemptGuard.CanAttempt(selectedUser.Login, out var waitFor))
            {
                // Rounds the wait up to whole seconds, with at least 1: 2.3 s shows 3, and 0.2 s
                // or zero shows 1.
                var seconds = Math.Max(1, (int)Math.Ceiling(waitFor.TotalSeconds));
                ErrorText.Text = "Забагато невдалих спроб входу. Спробуйте знову через " + seconds + " с.";
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }

            var loginTiming = new OutPOSt.Infrastructure.StartupTiming("login-to-main-window");
            var user = _auth.Authenticate(selectedUser.Login, PasswordBox.Password);
            loginTiming.Mark("authentication");

            if (user == null)
            {
                // The failure is counted against the selected login, and the returned state
                // decides which message is shown.
                var failureState = LoginAttemptGuard.RecordFailure(selectedUser.Login);
                OutPOSt.Infrastructure.UiLocalizationBehavior.SetDataText(ErrorText, failureState.IsLocked
                    ? OutPOSt.Infrastructure.LocalizationService.T("Невірний PIN-код. Через кілька невдалих спроб вхід тимчасово затримано на ") + Math.Max(1, (int)Math.Ceiling(failureState.Lockout.TotalSeconds)) + OutPOSt.Infrastructure.LocalizationService.T(" с.")
                    : OutPOSt.Infrastructure.LocalizationService.T("Невірний PIN-код для користувача «") + selectedUser.DisplayName + "».");
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }

            // A success clears that login's failure count.
            LoginAttemptGuard.Reset(selectedUser.Login);
            SecurityAudit.LoginSuccess(user);

            _loginSettings.SaveLastLogin(user.Login);
            loginTiming.Mark("local-login-settings");

            var main = new MainWindow(user);
            loginTiming.Mark("main-construction");
            // Completes the timing only when the main window first renders, after construction.
            main.ContentRendered += delegate(object s, EventArgs args)
            {
                loginTiming.Complete("main-rendered");
            };
            // The main window is shown before this one closes, so a window stays open throughout.
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
    }
}
