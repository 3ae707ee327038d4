/*
 * Lists customers with a search box and an optional debt-date filter, shows debt totals in three
 * summary cards, and offers create, edit, open and delete actions that need the "customers.edit"
 * permission. All loading goes through ReloadAsync, which runs the repository search on a worker
 * thread and merges overlapping requests using the _reloadRunning and _reloadPending flags. Typing
 * is debounced by a 220 ms timer. When the modern interface is active at construction,
 * ApplyInterfaceMode restyles the controls, rebuilds the filter panel as a Grid, and moves the
 * customer grid into a split workspace with a details pane. UpdateModernLayout then re-flows the
 * filters, footer and cards on each size change. Dialogs and deletions end by reloading the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class CustomersView : UserControl
    {
        /// <summary>
        /// Assigned only in ApplyInterfaceMode, so it stays null in the classic interface.
        /// </summary>
        public CustomerWorkspacePane ModernDetailsPane { get; private set; }
        public ModernSplitWorkspace ModernWorkspace { get; private set; }

        /// <summary>
        /// Search runs on a thread-pool thread through Task.Run, while GetById and DeleteCustomers
        /// are called on the UI thread.
        /// </summary>
        private readonly CustomerRepository _repository = new CustomerRepository();
        /// <summary>
        /// Debounce timer: each text change restarts it, so a search runs only once 220 ms pass
        /// without further typing.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _searchTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(220)
        };
        private readonly User _currentUser;
        /// <summary>
        /// True while a ReloadAsync loop is in progress. Any reload requested meanwhile only sets
        /// _reloadPending, so the running loop makes another pass instead of a second loop starting
        /// in parallel.
        /// </summary>
        private bool _reloadRunning;
        private bool _reloadPending;
        /// <summary>
        /// Read once in the constructor, so a later change of the appearance setting does not
        /// affect an existing view.
        /// </summary>
        private readonly bool _modernInterface;
        /// <summary>
        /// Built from the original filter panel children in ApplyInterfaceMode; UpdateModernLayout
        /// moves those children between rows and columns.
        /// </summary>
        private Grid _modernFilterGrid;
        /// <summary>
        /// Null until the first layout pass, so the first comparison always differs and the grid is
        /// laid out once. After that, columns are rebuilt only when the width crosses the 700
        /// threshold.
        /// </summary>
        private bool? _filterStacked;




        public CustomersView(User currentUser)
        {
            _currentUser = currentUser;
            // InitializeComponent must run before ApplyInterfaceMode, because that method uses the
            // named XAML elements.
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();

            // Defaults to debtors from the last six months. Any reload these assignments trigger
            // through the change handlers is skipped because IsLoaded is still false, so the first
            // load comes from the Loaded handler.
            DebtOnlyBox.IsChecked = true;
            DebtFromPicker.SelectedDate = DateTime.Today.AddMonths(-6);
            DebtToPicker.SelectedDate = DateTime.Today;

            // Only sets the buttons' enabled state; each handler checks the permission again
            // before acting.
            var canEdit = PermissionService.Has(_currentUser, "customers.edit");
            NewCustomerButton.IsEnabled = canEdit;
            EditCustomerButton.IsEnabled = canEdit;
            DeleteCustomerButton.IsEnabled = canEdit;

            // The timer stops itself first, so one burst of typing produces a single reload.
            _searchTimer.Tick += async (s, e) =>
            {
                _searchTimer.Stop();
                await ReloadAsync();
            };

            // Stopping the timer on Unloaded keeps a pending debounced search from firing after
            // the view leaves the tree.
            Unloaded += (s, e) => { _searchTimer.Stop(); };
            // Runs on every Loaded, so the list refreshes each time the view is shown again.
            Loaded += async (s, e) => await ReloadAsync();
        }


        /// <summary>
        /// In the classic interface nothing changes and the XAML layout is used as is.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            Brush bg = FindResource("BgBrush") as Brush;
            Background = bg;
            CustomersPage.Background = bg;
            CustomersPage.Margin = new Thickness(8, 2, 8, 2);
            // The title is hidden and its gap row collapsed, so the page starts directly with the
            // filters.
            CustomersTitleText.Visibility = Visibility.Collapsed;
            CustomersTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            CustomersTitleGapRow.Height = new GridLength(0);

            SearchBox.Style = FindResource("ModernTextBoxStyle") as Style;
            NewCustomerButton.Style = FindResource("ModernButtonStyle") as Style;
            RefreshButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            OpenCustomerButton.Style = FindResource("ModernButtonStyle") as Style;
            EditCustomerButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            DeleteCustomerButton.Style = FindResource("ModernDangerButtonStyle") as Style;
            NewCustomerButton.Content = ModernUi.IconContent("\uE710", LocalizationService.T("Новий клієнт"));
            RefreshButton.Content = ModernUi.IconContent("\uE72C", LocalizationService.T("Оновити"));
            OpenCustomerButton.Content = ModernUi.IconContent("\uE8A7", LocalizationService.T("Відкрити картку"));
            EditCustomerButton.Content = ModernUi.IconContent("\uE70F", LocalizationService.T("Редагувати"));
            DeleteCustomerButton.Content = ModernUi.IconContent("\uE74D", LocalizationService.T("Видалити"));

            ApplyModernKpiCard(TotalDebtCard);
            ApplyModernKpiCard(DebtorCountCard);
            ApplyModernKpiCard(OverdueDebtCard);
            TotalDebtText.Foreground = FindResource("AccentBrush") as Brush;
            DebtorCountText.Foreground = FindResource("AccentBrush") as Brush;
            OverdueDebtText.Foreground = FindResource("ErrorBrush") as Brush;
            ModernCompactUi.Buttons(
                NewCustomerButton, RefreshButton, OpenCustomerButton, EditCustomerButton, DeleteCustomerButton
            );
            foreach (Button button in new[] { NewCustomerButton, RefreshButton, OpenCustomerButton, EditCustomerButton, DeleteCustomerButton })
            {
                button.MinHeight = 26;
            }
            ModernCompactUi.Input(SearchBox);
            SearchBox.MinHeight = 28;

            // The children are copied to an array before clearing, because an element can have
            // only one parent. Each one must leave the panel before it can be added to the new
            // grid. The first filter gets a star column so it takes the spare width; the rest size
            // to content with a 4-pixel left gap.
            FrameworkElement[] originalFilters = CustomersFilterPanel.Children.Cast<FrameworkElement>().ToArray();
            CustomersFilterPanel.Children.Clear();
            Grid adaptiveGrid = new Grid();
            _modernFilterGrid = adaptiveGrid;
            for (int filter = 0; filter < originalFilters.Length; filter++)
            {
                adaptiveGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = filter == 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
                });
                FrameworkElement child = originalFilters[filter];
                child.Margin = new Thickness(filter == 0 ? 0 : 4, 0, 0, 0);
                child.VerticalAlignment = VerticalAlignment.Center;
                if (child is Control compactControl)
                {
                    compactControl.FontSize = 12;
                }
                if (child is TextBlock compactText)
                {
                    compactText.FontSize = 12;
                }
                Grid.SetColumn(child, filter);
                adaptiveGrid.Children.Add(child);
            }
            // NaN makes the width automatic, so the search box fills its star column but never
            // shrinks below 90.
            SearchBox.Width = double.NaN;
            SearchBox.MinWidth = 90;
            DebtFromPicker.Width = DebtToPicker.Width = 112;
            DebtFromPicker.Height = DebtToPicker.Height = double.NaN;
            DebtFromPicker.MinHeight = DebtToPicker.MinHeight = 28;
            // The rebuilt grid replaces the card's content, and the card loses its padding and
            // border to save vertical space.
            CustomersFilterCard.Child = adaptiveGrid;
            CustomersFilterCard.Padding = new Thickness(0);
            CustomersFilterCard.BorderThickness = new Thickness(0);
            CustomersFilterCard.Margin = new Thickness(0, 0, 0, 2);
            CustomersKpiPanel.Margin = new Thickness(0, 0, 0, 1);

            CustomersGridCard.Padding = new Thickness(0);
            CustomersFooterCard.Padding = new Thickness(0);
            CustomersFooterCard.BorderThickness = new Thickness(0);
            CustomersFooterCard.Margin = new Thickness(0, 1, 0, 0);
            StatusText.FontSize = 11;
            ModernCompactUi.SingleLine(StatusText);
            CustomersGrid.Style = FindResource("ModernDataGridStyle") as Style;
            CustomersGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            CustomersGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            CustomersGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            CustomersGrid.BorderThickness = new Thickness(0);
            // Relies on the page having at least five rows. Row 4 becomes the star row that holds
            // the split workspace.
            CustomersPage.RowDefinitions[3].Height = GridLength.Auto;
            CustomersPage.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
            CustomersGrid.Columns[0].MinWidth = 160d;

            // An edit made in the details pane reloads the list so the grid and totals stay
            // current.
            ModernDetailsPane = new CustomerWorkspacePane(_currentUser);
            ModernDetailsPane.CustomerChanged += async () => await ReloadAsync();
            // The grid card must be detached from the page before the workspace can take it as a
            // child. It is then given row 0, because it no longer sits in the page's row layout.
            CustomersPage.Children.Remove(CustomersGridCard);
            ModernWorkspace = new ModernSplitWorkspace(CustomersGridCard, ModernDetailsPane, "customers", _currentUser?.Id ?? 0, 0.6);
            Grid.SetRow(CustomersGridCard, 0);
            Grid.SetRow(ModernWorkspace, 4);
            CustomersPage.Children.Add(ModernWorkspace);
            // The details pane follows the selection, receiving the deduplicated list from
            // SelectedCustomers.
            CustomersGrid.SelectionChanged += delegate { ModernDetailsPane.ShowSelection(SelectedCustomers); };
            // Column indexes follow the column order declared in XAML.
            CustomersGrid.Columns[1].Width = new DataGridLength(115);
            CustomersGrid.Columns[4].Visibility = Visibility.Collapsed;
            CustomersGrid.Columns[5].Visibility = Visibility.Collapsed;
            CustomersGrid.Columns[6].Width = new DataGridLength(85);


            // The layout is recalculated on every resize and on each load, when ActualWidth first
            // becomes known.
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
        }

        /// <summary>
        /// A missing card is skipped rather than failing the whole restyle.
        /// </summary>
        private void ApplyModernKpiCard(Border card)
        {
            if (card == null)
            {
                return;
            }

            card.Style = FindResource("ModernKpiCardStyle") as Style;
            ModernCompactUi.CustomerCard(card);
        }

        /// <summary>
        /// Does nothing in the classic interface or before the footer grid exists. The date pickers
        /// are re-compacted on each call.
        /// </summary>
        private void UpdateModernLayout()
        {
            if (!_modernInterface || CustomersFooterGrid == null)
            {
                return;
            }
            ModernCompactUi.Date(DebtFromPicker);
            ModernCompactUi.Date(DebtToPicker);

            // An unmeasured control (ActualWidth 0) counts as wide, so the single-row layout is
            // used until a real width arrives.
            bool stacked = ActualWidth > 0 && ActualWidth < 700;
            if (_filterStacked != stacked)
            {
                _filterStacked = stacked;
                _modernFilterGrid.ColumnDefinitions.Clear();
                _modernFilterGrid.RowDefinitions.Clear();
                _modernFilterGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                if (stacked)
                {
                    _modernFilterGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                // The column counts fit eight filter elements: eight columns in one row, or seven
                // when stacked.
                for (int column = 0; column < (stacked ? 7 : 8); column++)
                {
                    _modernFilterGrid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = column == 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
                    });
                }
                FrameworkElement[] children = _modernFilterGrid.Children.Cast<FrameworkElement>().ToArray();
                for (int child = 0; child < children.Length; child++)
                {
                    // Stacked mapping: child 0 stays in row 0, column 0, spanning 5 columns.
                    // Children 1 to 5 move to row 1, with child 1 at column 0 spanning 2 and
                    // children 2 to 5 at columns 2 to 5. Children 6 and 7 stay in row 0 at columns
                    // 5 and 6. Wide mapping: child i goes to column i.
                    int row = stacked && child > 0 && child < 6 ? 1 : 0;
                    int column = !stacked ? child :
                        child == 0 ? 0 :
                        child >= 6 ? child - 1 :
                        child == 1 ? 0 : child;
                    Grid.SetRow(children[child], row);
                    Grid.SetColumn(children[child], column);
                    Grid.SetColumnSpan(children[child], stacked && child == 0 ? 5 : stacked && child == 1 ? 2 : 1);
                    // Elements in the second row get a 3-pixel top gap to separate them from the
                    // first.
                    children[child].Margin = new Thickness(child == 0 ? 0 : 4, row == 1 ? 3 : 0, 0, 0);
                }
            }

            // Below 670 pixels the footer buttons move under the status text and align left;
            // otherwise they sit right of it in column 1.
            if (ActualWidth > 0 && ActualWidth < 670)
            {
                Grid.SetRow(CustomersFooterActions, 1);
                Grid.SetColumn(CustomersFooterActions, 0);
                Grid.SetColumnSpan(CustomersFooterActions, 2);
                CustomersFooterActions.HorizontalAlignment = HorizontalAlignment.Left;
                CustomersFooterActions.Margin = new Thickness(0, 2, 0, 0);
            }
            else
            {
                Grid.SetRow(CustomersFooterActions, 0);
                Grid.SetColumn(CustomersFooterActions, 1);
                Grid.SetColumnSpan(CustomersFooterActions, 1);
                CustomersFooterActions.HorizontalAlignment = HorizontalAlignment.Right;
                CustomersFooterActions.Margin = new Thickness(0);
            }

            // Example: ActualWidth 916 minus the 8+8 page margins gives 900, enough for 3 columns,
            // so each card is floor((900 - 12) / 3) = 296. At ActualWidth 400 the content width is
            // 384, which gives 1 column of 380.
            double contentWidth = Math.Max(1, ActualWidth - CustomersPage.Margin.Left - CustomersPage.Margin.Right);
            int columns = contentWidth >= 540 ? 3 : 1;
            double width = Math.Max(1, Math.Floor((contentWidth - (columns * 4)) / columns));
            foreach (Border card in new[] { TotalDebtCard, DebtorCountCard, OverdueDebtCard })
            {
                card.Width = width;
            }
        }

        /// <summary>
        /// A call made while a load is running only sets _reloadPending and returns at once. The
        /// running loop makes the extra pass, so a caller awaiting it is not waiting for fresh
        /// data.
        /// </summary>
        private async Task ReloadAsync()
        {
            if (_reloadRunning)
            {
                _reloadPending = true;
                return;
            }

            _reloadRunning = true;
            try
            {
                do
                {

                // Cleared at the start of each pass, so only requests that arrive during this pass
                // cause another.
                _reloadPending = false;
                bool debtOnly = DebtOnlyBox.IsChecked.GetValueOrDefault();
                // The dates apply only while "debt only" is checked; otherwise both are null and
                // the search is not limited by date.
                DateTime? debtFrom = debtOnly ? DebtFromPicker.SelectedDate : null;
                DateTime? debtTo = debtOnly ? DebtToPicker.SelectedDate : null;
                // An inverted range leaves the whole method here. The finally block clears
                // _reloadRunning, and no search runs until the next request.
                if (debtFrom.HasValue && debtTo.HasValue &&
                    debtFrom.Value.Date > debtTo.Value.Date)
                {
                    StatusText.Text = "Дата «від» не може бути пізнішою за дату «до».";
                    return;
                }
                // The inputs are captured before the await so the result can later be compared
                // with what the controls show then.
                string query = SearchBox.Text ?? string.Empty;

                List<Customer> rows;
                try
                {
                    rows = await Task.Run(() => _repository.Search(
                        query,
                        debtOnly,
                        1000,
                        debtFrom,
                        debtTo
                    ));
                    // If the view was unloaded during the search, the results are dropped and
                    // nothing is touched.
                    if (!IsLoaded) return;

                    // In a do-while loop, continue jumps to the loop condition, so stale results
                    // are dropped and, while the view is loaded, a new pass runs.
                    if (_reloadPending)
                        continue;
                    // Catches inputs that changed during the search without a reload request, such
                    // as text typed while the debounce timer has not yet fired. Marking it pending
                    // reruns the search at once rather than showing results for the old inputs.
                    if (!string.Equals(query, SearchBox.Text ?? string.Empty, StringComparison.Ordinal) ||
                        debtOnly != DebtOnlyBox.IsChecked.GetValueOrDefault() ||
                        debtFrom != (DebtOnlyBox.IsChecked == true ? DebtFromPicker.SelectedDate : null) ||
                        debtTo != (DebtOnlyBox.IsChecked == true ? DebtToPicker.SelectedDate : null))
                    {
                        _reloadPending = true;
                        continue;
                    }
                    // In the modern interface the selection is remembered by Id and reapplied to
                    // the new row objects, so the details pane keeps showing the same customers
                    // after a reload.
                    HashSet<long> selectedIds = _modernInterface
                        ? new HashSet<long>(SelectedCustomers.Select(c => c.Id))
                        : null;
                    CustomersGrid.ItemsSource = rows;
                    if (selectedIds != null)
                    {
                        foreach (Customer row in rows.Where(c => selectedIds.Contains(c.Id)))
                        {
                            CustomersGrid.SelectedItems.Add(row);
                        }
                    }
                    // The totals cover only the loaded rows. A debt of 0.004 or less is not
                    // counted as a debtor.
                    TotalDebtText.Text = rows.Sum(x => x.CurrentDebt).ToString("N2") + LocalizationService.T(" грн");
                    DebtorCountText.Text = rows.Count(x => x.CurrentDebt > 0.004m).ToString();
                    OverdueDebtText.Text = rows.Sum(x => x.OverdueDebt).ToString("N2") + LocalizationService.T(" грн");

                    string debtInfo = debtOnly
                        ? " · борги " + (debtFrom.HasValue ? "від " + debtFrom.Value.ToString("dd.MM.yyyy") : "від початку") +
                          " до " + (debtTo.HasValue ? debtTo.Value.ToString("dd.MM.yyyy") : "сьогодні")
                        : string.Empty;
                    // The status shows the row count plus the debt period, where a missing "from"
                    // or "to" date shows as an open end.
                    StatusText.Text = "Клієнтів у списку: " + rows.Count.ToString() + debtInfo;
                }
                catch (Exception ex)
                {
                    // An exception from the search appears only in the status text. The loop then
                    // checks _reloadPending as usual.
                    if (IsLoaded)
                        StatusText.Text = "Не вдалося завантажити клієнтів: " + ex.Message;
                }

                } while (_reloadPending && IsLoaded);
            }
            finally
            {
                // Runs on every exit path, including the early returns and exceptions, so later
                // reloads are never blocked.
                _reloadRunning = false;
            }
        }


        /// <summary>
        /// Ignored before load, so text set during initialization does not start a search.
        /// </summary>
        private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded) return;
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        /// <summary>
        /// The pickers are null-checked because this can fire while the XAML is still loading,
        /// before they exist. The reload is fire-and-forget; search errors are caught inside
        /// ReloadAsync.
        /// </summary>
        private void DebtOnlyBox_OnChanged(object sender, RoutedEventArgs e)
        {
            if (DebtFromPicker != null)
                DebtFromPicker.IsEnabled = DebtOnlyBox.IsChecked.GetValueOrDefault();
            if (DebtToPicker != null)
                DebtToPicker.IsEnabled = DebtOnlyBox.IsChecked.GetValueOrDefault();
            if (IsLoaded) ReloadAsync();
        }

        /// <summary>
        /// Date changes while the filter is off do nothing, since the dates are ignored then.
        /// </summary>
        private void DebtDatePicker_OnSelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Перевантажуємо тільки коли ввімкнено фільтр і форма вже повністю ініціалізована
            if (IsLoaded && DebtOnlyBox.IsChecked.GetValueOrDefault())
                ReloadAsync();
        }

        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
        }

        /// <summary>
        /// Passing null opens the dialog for a new customer. The list reloads only when the dialog
        /// returns true.
        /// </summary>
        private async void NewButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "customers.edit")) return;
            var win = new CustomerEditWindow(_currentUser, null)
            {
                Owner = Window.GetWindow(this)
            };
            bool saved = win.ShowDialog() == true;
            if (saved) await ReloadAsync();
        }

        /// <summary>
        /// With several rows selected this is the single SelectedItem, so edit and open act on one
        /// customer.
        /// </summary>
        private Customer Selected
        {
            get { return CustomersGrid.SelectedItem as Customer; }
        }

        private async void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.Has(_currentUser, "customers.edit")) return;
            var selected = Selected;
            if (selected == null) return;

            // The record is loaded again by Id rather than passing the grid row to the dialog.
            var full = _repository.GetById(selected.Id);
            var win = new CustomerEditWindow(_currentUser, full)
            {
                Owner = Window.GetWindow(this)
            };
            bool saved = win.ShowDialog() == true;
            if (saved) await ReloadAsync();
        }

        /// <summary>
        /// Deduplicates by Id, keeping the first object for each, and drops null entries.
        /// </summary>
        private List<Customer> SelectedCustomers
        {
            get
            {
                return CustomersGrid.SelectedItems.Cast<Customer>()
                    .Where(x => x != null)
                    .GroupBy(x => x.Id)
                    .Select(x => x.First())
                    .ToList();
            }
        }

        /// <summary>
        /// Marking the key handled keeps the grid from deleting the row itself; deletion goes
        /// through the confirmation flow.
        /// </summary>
        private void CustomersGrid_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete) return;
            e.Handled = true;
            DeleteSelected();
        }

        private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            DeleteSelected();
        }

        /// <summary>
        /// Customers with more than 0.004 of debt need the "debt.adjust" permission too, and their
        /// debt is written off during deletion. Both prompts default to No. Example: 3 selected,
        /// two owing 150.00 and 50.25, gives the text "2 of 3, total 200.25".
        /// </summary>
        private async void DeleteSelected()
        {
            if (!PermissionService.Has(_currentUser, "customers.edit")) return;
            var selected = SelectedCustomers;
            if (selected.Count == 0)
            {
                MessageBox.Show(
                    "Виберіть клієнта або кількох клієнтів у списку.",
                    "Видалення клієнтів",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            var debtors = selected.Where(x => x.CurrentDebt > 0.004m).ToList();
            bool hasDebt = debtors.Count > 0;
            decimal debt = debtors.Sum(x => x.CurrentDebt);

            if (hasDebt && !PermissionService.Has(_currentUser, "debt.adjust"))
            {
                MessageBox.Show(
                    "Серед вибраних клієнтів є боржники.\n\nДля видалення клієнта з боргом потрібне право «Списувати / коригувати борг».",
                    "Недостатньо прав",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            MessageBoxResult ask;
            if (hasDebt)
            {
                string title = debtors.Count == 1
                    ? "Списати борг?"
                    : "Списати борги?";
                string details = debtors.Count == 1
                    ? "Клієнт «" + debtors[0].Name + "» має борг " + debt.ToString("N2") + LocalizationService.T(" грн.")
                    : "Борг мають " + debtors.Count.ToString() + " із " + selected.Count.ToString() +
                      " вибраних клієнтів. Загальна сума: " + debt.ToString("N2") + LocalizationService.T(" грн.");
                ask = MessageBox.Show(
                    title + "\n\n" + details + "\n" +
                    "Після натискання «Так» борг буде списано, а " + (selected.Count == 1 ? "клієнт зникне" : "усі вибрані клієнти зникнуть") +
                    " з робочих списків. Історія продажів і запис про списання залишаться в базі.",
                    "Видалення клієнтів",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No
                );
            }
            else
            {
                string caption = selected.Count == 1
                    ? "Видалити клієнта «" + selected[0].Name + "»?"
                    : "Видалити вибраних клієнтів: " + selected.Count.ToString() + "?";
                ask = MessageBox.Show(
                    caption + "\n\nКлієнти зникнуть з робочих списків, але залишаться у старих чеках та історії для коректних звітів.",
                    "Видалення клієнтів",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No
                );
            }
            if (ask != MessageBoxResult.Yes) return;

            try
            {
                // hasDebt tells the repository to write off debt, with the current user's Id. The
                // return value is the amount actually written off, which is used in the status
                // text.
                decimal writtenOff = _repository.DeleteCustomers(
                    selected.Select(x => x.Id),
                    hasDebt,
                    _currentUser.Id
                );
                // The status text is set after the reload, because ReloadAsync writes its own
                // status that would replace this message.
                await ReloadAsync();
                StatusText.Text = "Видалено клієнтів: " + selected.Count.ToString() +
                    (writtenOff > 0.004m ? " · списано боргу: " + writtenOff.ToString("N2") + LocalizationService.T(" грн") : string.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Не вдалося видалити клієнтів.\n\n" + ex.Message,
                    "OutPOSt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                // Reloading after a failure shows whatever state the database is in now.
                await ReloadAsync();
            }
        }

        private void OpenButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenSelected();
        }

        private void CustomersGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelected();
        }

        /// <summary>
        /// The list reloads after the details window closes, whatever its result, since changes
        /// made there are not reported back.
        /// </summary>
        private async void OpenSelected()
        {
            var selected = Selected;
            if (selected == null) return;

            var win = new CustomerDetailsWindow(_currentUser, selected.Id)
            {
                Owner = Window.GetWindow(this)
            };
            win.ShowDialog();
            await ReloadAsync();
        }
    }
}
