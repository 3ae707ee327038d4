/*
 * Shows the list of users to the main administrator and opens dialogs to add, edit, enable or
 * disable them. The constructor builds the view, applies the optional modern styling, and then
 * refuses any user who is not a super admin. Once the window has loaded, `Reload` fills the grid
 * from `UserRepository`. Every change through a dialog or the toggle button ends in another
 * `Reload`, which reselects the affected user. `RenderSelection` keeps the toggle button's state
 * and label in line with the selected row.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public partial class UsersWindow : Window
    {
        /// <summary>
        /// The user who opened the window; must be a super admin, and its Id is recorded as the
        /// actor when activation changes.
        /// </summary>
        private readonly User _currentUser;
        private readonly UserRepository _repository = new UserRepository();
        /// <summary>
        /// Read once in the constructor, so the appearance chosen when the window opens stays for
        /// its whole lifetime.
        /// </summary>
        private readonly bool _modernInterface;

        public UsersWindow(User currentUser)
        {
            _currentUser = currentUser;
            InitializeComponent();
            // Must be assigned before `ApplyInterfaceMode`, which returns early unless it is true.
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // The check runs after the UI is built, but the throw escapes the constructor, so the
            // window is never shown to other users.
            if (_currentUser == null || !_currentUser.IsSuperAdmin) throw new UnauthorizedAccessException("Користувачами може керувати лише головний Адмін.");
            // Loading waits until the window is shown, so the grid and status text exist when
            // `Reload` touches them.
            Loaded += (s, e) => Reload();
            PreviewKeyDown += (s, e) => {
                // Escape always closes the window; Enter opens the editor only while focus is
                // inside the grid, so Enter on other controls keeps its usual behaviour.
                if (e.Key == Key.Escape) { e.Handled = true; Close(); }
                else if (e.Key == Key.Enter && UsersGrid.IsKeyboardFocusWithin) { e.Handled = true; EditSelected(); }
            };
            UsersGrid.SelectionChanged += (s, e) => RenderSelection();
        }

        private void ApplyInterfaceMode()
        {
            // In classic mode the styles from XAML stay as they are.
            if (!_modernInterface) return;
            var background = FindResource("BgBrush") as Brush;
            Background = background;
            UsersPage.Background = background;
            UsersPage.Margin = (Thickness)FindResource("ModernPageMargin");
            UsersTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            UsersTitleText.FontSize = 26;
            UsersSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            UsersGrid.Style = FindResource("ModernDataGridStyle") as Style;
            UsersGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            UsersGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            UsersGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            NewButton.Style = FindResource("ModernButtonStyle") as Style;
            EditButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ToggleButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            // Compact layout is worked out again on every resize and after load; the direct call
            // below covers the state before load.
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || UsersPage == null) return;
            // Before load `ActualWidth` is 0, so the declared `Width` is used instead. Example: at
            // 700 the page gets a margin of 14 and left-aligned header actions, while at 900 it
            // gets the `ModernPageMargin` resource and right-aligned actions.
            var actualWidth = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            var compact = actualWidth > 0 && actualWidth < 760;
            UsersPage.Margin = compact ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
            UsersHeaderActions.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        }

        /// <summary>
        /// Null when no row is selected or the item is not a `User`.
        /// </summary>
        private User Selected { get { return UsersGrid.SelectedItem as User; } }

        /// <summary>
        /// `selectId` restores the selection after the grid is rebound; if that id is missing or
        /// not given, the first row is selected instead, and an empty list leaves no selection.
        /// </summary>
        private void Reload(long? selectId = null)
        {
            var rows = _repository.GetAll();
            UsersGrid.ItemsSource = rows;
            StatusText.Text = "Користувачів: " + rows.Count;
            if (selectId != null)
            {
                foreach (var row in rows)
                    if (row.Id == selectId.Value) { UsersGrid.SelectedItem = row; UsersGrid.ScrollIntoView(row); break; }
            }
            if (UsersGrid.SelectedItem == null && rows.Count > 0) UsersGrid.SelectedIndex = 0;
            // Called explicitly because rebinding may leave the selection object unchanged and so
            // raise no `SelectionChanged`.
            RenderSelection();
        }

        private void RenderSelection()
        {
            var u = Selected;
            // The super admin can never be disabled from here. With no selection, the button is
            // disabled and shows the enable label.
            ToggleButton.IsEnabled = u != null && !u.IsSuperAdmin;
            ToggleButton.Content = u != null && u.IsActive ? "Вимкнути" : "Увімкнути";
        }

        private void NewButton_OnClick(object sender, RoutedEventArgs e)
        {
            var win = new UserEditWindow(_currentUser, null) { Owner = this };
            // `SavedUserId` lets the new user be selected and scrolled into view after the reload.
            if (win.ShowDialog() == true) Reload(win.SavedUserId);
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e) { EditSelected(); }
        private void UsersGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) { EditSelected(); }

        private void EditSelected()
        {
            var u = Selected; if (u == null) return;
            var win = new UserEditWindow(_currentUser, u.Id) { Owner = this };
            if (win.ShowDialog() == true) Reload(u.Id);
        }

        private void ToggleButton_OnClick(object sender, RoutedEventArgs e)
        {
            var u = Selected;
            // Repeats the rule from `RenderSelection`, so the super admin is never toggled even if
            // the click arrives anyway.
            if (u == null || u.IsSuperAdmin) return;
            // Sends the inverted active flag and the acting user's Id; on failure the grid is not
            // reloaded and the error message is shown instead.
            try { _repository.SetActive(u.Id, !u.IsActive, _currentUser.Id); Reload(u.Id); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Користувачі", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e) { Close(); }
    }
}
