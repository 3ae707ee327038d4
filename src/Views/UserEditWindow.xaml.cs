/*
 * Modal editor, open only to a super-admin actor, for creating or changing a user's login, display
 * name, PIN, role, active state and custom permission set. The constructor either loads the edited
 * user or builds a new active one with the Custom role, then loads the permission items and fills
 * the controls. An Id of 0 marks a new user throughout. Changing the role shows or hides the
 * custom permission panel, whose items the select and clear buttons flip in place. Save validates
 * the PIN, copies the fields back onto the same user object and passes the ticked permission keys
 * to the repository. The repository's returned id is exposed through SavedUserId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class UserEditWindow : Window
    {
        private readonly User _actor;
        private readonly User _editing;
        private readonly UserRepository _repository = new UserRepository();
        private readonly bool _modernInterface;
        private List<UserPermissionItem> _permissions;

        public long SavedUserId { get; private set; }

        public UserEditWindow(User actor, long? userId)
        {
            _actor = actor;
            // Both a null actor and a non-super-admin actor are refused before anything is loaded
            // or built.
            if (_actor == null || !_actor.IsSuperAdmin)
                throw new UnauthorizedAccessException("Користувачами може керувати лише головний Адмін.");

            _editing = userId.HasValue
                ? _repository.GetById(userId.Value)
                : new User { IsActive = true, RoleCode = "Custom", RoleName = "Кастом" };

            // Covers an id for which the repository returns no user; a newly built user never
            // reaches this.
            if (_editing == null)
                throw new InvalidOperationException("Користувача не знайдено.");

            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            _permissions = _repository.GetPermissionItems(userId);
            PermissionsGrid.ItemsSource = _permissions;

            UiLocalizationBehavior.SetDataText(LoginBox, _editing.Login ?? string.Empty);
            UiLocalizationBehavior.SetDataText(DisplayNameBox, _editing.DisplayName ?? string.Empty);
            ActiveBox.IsChecked = _editing.IsActive;
            SelectRole(_editing.RoleCode);

            if (_editing.Id == 0)
            {
                TitleText.Text = "Новий користувач";
                SubtitleText.Text = "Логін може бути кирилицею, наприклад «Оля». PIN — тільки 4 цифри.";
            }
            else
            {
                TitleText.Text = "Редагування користувача";
                SubtitleText.Text = _editing.IsSuperAdmin
                    ? "Головний Адмін: роль і активність захищені, але логін та PIN можна змінити."
                    : "Можна змінити логін, PIN, роль, права та активність.";
            }

            // A super-admin's role and active state can't be changed here: both controls are
            // disabled and the box is forced checked.
            if (_editing.IsSuperAdmin)
            {
                RoleBox.IsEnabled = false;
                ActiveBox.IsEnabled = false;
                ActiveBox.IsChecked = true;
            }

            Loaded += (s, e) => LoginBox.Focus();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
                return;

            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            UserEditPage.Background = background;
            UserEditPage.Margin = (Thickness)FindResource("ModernPageMargin");

            TitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            TitleText.FontSize = 26;
            SubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;

            CustomPermissionsPanel.Style = FindResource("ModernSurfaceStyle") as Style;
            CustomPermissionsPanel.Padding = new Thickness(14);

            PermissionsGrid.Style = FindResource("ModernDataGridStyle") as Style;
            PermissionsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            PermissionsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            PermissionsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;

            SelectAllButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ClearAllButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SaveButton.Style = FindResource("ModernButtonStyle") as Style;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;

            // Layout is recomputed on every resize and on Loaded, and once now so the initial
            // Width is used before the window is shown.
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || UserEditPage == null)
                return;

            // Before loading, ActualWidth isn't used, so the set Width is. An unset Width is NaN,
            // which fails both comparisons and gives the wide layout. Below 620 the permission
            // buttons move under the header: at width 500 they go to row 1, column 0, spanning two
            // columns, left-aligned with a top margin. At 800 they stay in row 0, column 1,
            // right-aligned.
            double width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            bool narrow = width > 0 && width < 620;

            UserEditPage.Margin = narrow
                ? new Thickness(14)
                : (Thickness)FindResource("ModernPageMargin");
            CustomPermissionsPanel.Padding = narrow
                ? new Thickness(10)
                : new Thickness(14);

            Grid.SetRow(PermissionsHeaderActions, narrow ? 1 : 0);
            Grid.SetColumn(PermissionsHeaderActions, narrow ? 0 : 1);
            Grid.SetColumnSpan(PermissionsHeaderActions, narrow ? 2 : 1);
            PermissionsHeaderActions.HorizontalAlignment = narrow
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Right;
            PermissionsHeaderActions.Margin = narrow
                ? new Thickness(0, 8, 0, 0)
                : new Thickness(12, 0, 0, 0);
        }

        /// <summary>
        /// Falls back to Custom when nothing is selected or the item has no string Tag.
        /// </summary>
        private string SelectedRoleCode => (RoleBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Custom";

        private void SelectRole(string code)
        {
            foreach (ComboBoxItem item in RoleBox.Items)
            {
                if (string.Equals(item.Tag as string, code, StringComparison.OrdinalIgnoreCase))
                {
                    RoleBox.SelectedItem = item;
                    return;
                }
            }
            // A code that matches no item's Tag (compared case-insensitively) selects the item at
            // index 2.
            RoleBox.SelectedIndex = 2;
        }

        private void RoleBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The panel can still be null if the selection changes while InitializeComponent is
            // building the controls.
            if (CustomPermissionsPanel == null)
                return;
            string code = SelectedRoleCode;
            // Only the Custom role shows the per-permission grid; the other roles only get their
            // help text.
            CustomPermissionsPanel.Visibility = code == "Custom" ? Visibility.Visible : Visibility.Collapsed;
            RoleHelpText.Text = code == "Admin"
                ? "Адмін має всі робочі можливості OutPOSt. Керувати користувачами все одно може лише Головний Адмін."
                : code == "Guest"
                    ? "Гість бачить функціонал і дані, але не може проводити або змінювати операції."
                    : "Позначте тільки ті дії, які дозволені цьому користувачу.";
        }

        private void PinBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text that isn't all digits is marked handled, so it never reaches the PIN box.
            e.Handled = !Regex.IsMatch(e.Text ?? string.Empty, "^[0-9]+$");
        }

        private void SelectAllButton_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var item in _permissions)
                item.IsAllowed = true;
        }

        private void ClearAllButton_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var item in _permissions)
                item.IsAllowed = false;
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string pin = PinBox.Password ?? string.Empty;
                // A new user must supply a valid PIN. An existing user may leave it empty, which
                // passes both checks and goes to Save as an empty string. Any non-empty entry must
                // be valid.
                if (_editing.Id == 0 && !UserRepository.IsValidPin(pin))
                    throw new InvalidOperationException("Для нового користувача введіть PIN із 4 цифр.");
                if (pin.Length > 0 && !UserRepository.IsValidPin(pin))
                    throw new InvalidOperationException("PIN має складатися рівно з 4 цифр.");

                _editing.Login = (LoginBox.Text ?? string.Empty).Trim();
                _editing.DisplayName = (DisplayNameBox.Text ?? string.Empty).Trim();
                // The super-admin is always saved as an active Admin, whatever the disabled
                // controls show.
                _editing.RoleCode = _editing.IsSuperAdmin ? "Admin" : SelectedRoleCode;
                _editing.IsActive = _editing.IsSuperAdmin || ActiveBox.IsChecked == true;

                // Only the currently ticked permission keys are sent, and they are sent for every
                // role, not only Custom.
                SavedUserId = _repository.Save(
                    _editing,
                    pin,
                    _permissions.Where(x => x.IsAllowed).Select(x => x.Key),
                    _actor.Id);

                // The dialog closes only after Save returns. Any exception, from validation or
                // from the repository, is shown as a warning and leaves the window open for
                // correction.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Користувач", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
