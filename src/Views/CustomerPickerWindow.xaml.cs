/*
 * A search-as-you-type picker that lets the user choose one customer, optionally limited to credit
 * customers, and hands the choice back through SelectedCustomer. Typing restarts a short timer
 * whose tick reloads the grid from the repository, so a burst of keystrokes causes a single query.
 * Enter, double-click, the Select button or creating a new customer all end in CompleteDialog. A
 * one-shot flag there makes sure the dialog result is set once, whichever path gets there first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public partial class CustomerPickerWindow : Window
    {
        private readonly CustomerRepository _repository = new CustomerRepository();
        /// <summary>
        /// Debounce timer: each text change restarts it, so the search runs 180 ms after the last
        /// keystroke.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        private readonly User _currentUser; private readonly bool _creditOnly;
        private readonly bool _modernInterface;
        /// <summary>
        /// Set on the first CompleteDialog call so later Enter or click events cannot set the
        /// result again.
        /// </summary>
        private bool _dialogCompletionStarted;
        public Customer SelectedCustomer { get; private set; }

        public CustomerPickerWindow(User currentUser, bool creditOnly = false)
        {
            _currentUser = currentUser; _creditOnly = creditOnly;
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            DebtOnlyBox.Visibility = _creditOnly ? Visibility.Visible : Visibility.Collapsed;
            DebtOnlyBox.IsChecked = false;
            // The tick stops the timer before reloading, so each pause in typing triggers one
            // query, not a repeating one.
            _timer.Tick += (s, e) => { _timer.Stop(); Reload(); };
            Loaded += (s, e) => { Reload(); SearchBox.Focus(); };
            Closed += (s, e) => _timer.Stop();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
                return;

            Brush bg = FindResource("BgBrush") as Brush;
            Background = bg;
            CustomerPickerPage.Background = bg;
            CustomerPickerPage.Margin = (Thickness)FindResource("ModernPageMargin");
            CustomersGrid.Style = FindResource("ModernDataGridStyle") as Style;
            CustomersGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            CustomersGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            CustomersGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            NewButton.Style = FindResource("ModernButtonStyle") as Style;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SelectButton.Style = FindResource("ModernButtonStyle") as Style;
        }

        private void Reload()
        {
            // The debt filter only applies in credit-only mode with the box checked, and the last
            // argument is then 1000 instead of 0.
            bool debt = _creditOnly && DebtOnlyBox.IsChecked == true;
            CustomersGrid.ItemsSource = _repository.SearchForPicker(SearchBox.Text, debt, _creditOnly, debt ? 1000 : 0);
        }

        private void DebtOnlyBox_OnClick(object sender, RoutedEventArgs e) { Reload(); SearchBox.Focus(); }

        private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Text changes that arrive before the window has loaded are ignored, because the
            // Loaded handler already runs the first reload.
            if (!IsLoaded) return;
            _timer.Stop(); _timer.Start();
        }

        private void SearchBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                // Down arrow moves focus into the grid and selects the first row only when no row
                // is selected yet.
                if (CustomersGrid.Items.Count > 0 && CustomersGrid.SelectedIndex < 0)
                    CustomersGrid.SelectedIndex = 0;
                CustomersGrid.Focus();
                if (CustomersGrid.SelectedItem != null) CustomersGrid.ScrollIntoView(CustomersGrid.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // From the search box, Enter picks a row automatically only when exactly one row
                // matches; otherwise Select uses the current selection or does nothing.
                if (CustomersGrid.SelectedItem == null && CustomersGrid.Items.Count == 1)
                    CustomersGrid.SelectedIndex = 0;
                Select();
                e.Handled = true;
            }
        }

        private void CustomersGrid_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            // In the grid, Enter with no selection falls back to the first row whenever any rows
            // exist.
            if (CustomersGrid.SelectedItem == null && CustomersGrid.Items.Count > 0)
                CustomersGrid.SelectedIndex = 0;

            Select();
            e.Handled = true;
        }

        private void NewButton_OnClick(object sender, RoutedEventArgs e)
        {
            CustomerEditWindow dialog = new CustomerEditWindow(_currentUser, null) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                Reload();
                // The new customer is read back by id. In credit-only mode the dialog closes only
                // if that customer allows credit; otherwise it stays open on the refreshed list.
                SelectedCustomer = _repository.GetById(dialog.Customer.Id);
                if (SelectedCustomer != null && (!_creditOnly || SelectedCustomer.CreditAllowed)) CompleteDialog(true);
            }
        }

        private void SelectButton_OnClick(object sender, RoutedEventArgs e) { Select(); }
        private void CustomersGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) { Select(); }

        private void Select()
        {
            Customer selected = CustomersGrid.SelectedItem as Customer; if (selected == null) return;
            // Prefers a fresh copy from the repository and falls back to the grid's row object
            // when the lookup returns null.
            SelectedCustomer = _repository.GetById(selected.Id) ?? selected;
            CompleteDialog(true);
        }

        private void CompleteDialog(bool result)
        {
            if (_dialogCompletionStarted)
                return;

            _dialogCompletionStarted = true;
            _timer.Stop();

            try
            {
                // WPF throws InvalidOperationException when DialogResult is set on a window not
                // shown with ShowDialog, so the catch closes it instead.
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e) { CompleteDialog(false); }
    }
}
