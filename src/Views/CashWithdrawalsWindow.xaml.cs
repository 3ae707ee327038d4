/*
 * Lists the cash withdrawals for one day with their total and lets a user with the
 * cash.movement_edit permission correct a selected one. Reload fills the grid after the window
 * loads and again after each successful edit. Editing goes through CashAmountWindow and then the
 * repository. In the modern interface the summary card is restyled and moves between layouts as
 * the width changes.
 */
using System;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class CashWithdrawalsWindow : Window
    {
        private readonly CashRepository _repository = new CashRepository();
        private readonly SupplierRepository _supplierRepository = new SupplierRepository();
        private readonly DateTime _date;
        private readonly User _currentUser;
        private readonly bool _modernInterface;

        public CashWithdrawalsWindow(DateTime date, User currentUser = null)
        {
            // Only the date part is kept, so any time of day passed in selects the same day's
            // rows.
            _date = date.Date;
            _currentUser = currentUser;
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // Without a user the edit button is hidden; with a user it is shown but stays disabled
            // unless the permission is held.
            EditButton.Visibility = currentUser == null ? Visibility.Collapsed : Visibility.Visible;
            EditButton.IsEnabled = currentUser != null && PermissionService.Has(currentUser, "cash.movement_edit");
            Loaded += (s, e) => Reload();
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            var background = FindResource("BgBrush") as Brush;
            Background = background;
            CashWithdrawalsPage.Background = background;
            CashWithdrawalsPage.Margin = (Thickness)FindResource("ModernPageMargin");
            CashWithdrawalsTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            DateText.Style = FindResource("ModernCaptionTextStyle") as Style;
            // Local values on the card override style setters in WPF, so they are cleared before
            // the modern style is applied.
            CashWithdrawalsSummaryCard.ClearValue(Border.BackgroundProperty);
            CashWithdrawalsSummaryCard.ClearValue(Border.BorderThicknessProperty);
            CashWithdrawalsSummaryCard.ClearValue(Border.PaddingProperty);
            CashWithdrawalsSummaryCard.Style = FindResource("ModernSummaryCardStyle") as Style;
            TotalText.Foreground = FindResource("AccentBrush") as Brush;
            WithdrawalsGrid.Style = FindResource("ModernDataGridStyle") as Style;
            WithdrawalsGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            WithdrawalsGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            WithdrawalsGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            EditButton.Style = FindResource("ModernButtonStyle") as Style;
            CloseButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            // Layout is recomputed on every resize, again once the window has loaded, and right
            // away so the first frame already matches.
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || CashWithdrawalsPage == null) return;
            // Before loading, ActualWidth is 0, so the set Width is used instead; an unset Width
            // is NaN and leaves compact false.
            var width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            bool compact = width > 0 && width < 760;
            CashWithdrawalsPage.Margin = compact ? new Thickness(14) : (Thickness)FindResource("ModernPageMargin");
            // Below 760 wide the card moves from row 0, column 1 to row 1, spans both columns and
            // is left-aligned with a top margin.
            Grid.SetRow(CashWithdrawalsSummaryCard, compact ? 1 : 0);
            Grid.SetColumn(CashWithdrawalsSummaryCard, compact ? 0 : 1);
            Grid.SetColumnSpan(CashWithdrawalsSummaryCard, compact ? 2 : 1);
            CashWithdrawalsSummaryCard.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            CashWithdrawalsSummaryCard.Margin = compact ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        }

        private void Reload()
        {
            try
            {
                var rows = _repository.GetCashOutsForDate(_date, 1L, 1000);
                WithdrawalsGrid.ItemsSource = rows;
                DateText.Text = _date.ToString("dd.MM.yyyy");
                decimal total = 0m;
                // The sum is shown as a magnitude, so rows of -200 and -50 display 250.00 in the
                // current culture's N2 format.
                foreach (var row in rows) total += row.Amount;
                TotalText.Text = Math.Abs(total).ToString("N2") + LocalizationService.T(" грн");
                StatusText.Text = rows.Count == 0 ? "Сьогодні вилучень коштів не було." : string.Empty;
            }
            catch (Exception exception)
            {
                // On failure the grid keeps what it showed before, and only the status text
                // changes.
                StatusText.Text = "Не вдалося завантажити вилучення: " + exception.Message;
            }
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The permission is checked again at click time, not only through the button's enabled
            // state.
            if (!PermissionService.Has(_currentUser, "cash.movement_edit")) { MessageBox.Show("Недостатньо прав для редагування вилучення."); return; }
            var row = WithdrawalsGrid.SelectedItem as CashMovement;
            if (row == null || _currentUser == null) { MessageBox.Show("Виберіть вилучення."); return; }
            // The dialog prefills the amount as a positive number along with the existing comment
            // and supplier, and it requires a comment.
            var window = new CashAmountWindow("Редагування вилучення", "Сума вилучення", "Зберегти",
                "Виправлення змінить існуючу операцію.", Math.Abs(row.Amount), true, true, row.Comment, _supplierRepository.GetAll(true), row.SupplierId) { Owner = this };
            if (window.ShowDialog() != true) return;
            // Only a confirmed dialog gets here. The reload runs only if the update succeeds;
            // otherwise the error is shown and the grid is left as it was.
            try { _repository.UpdateManualMovement(row.Id, window.Amount, window.Comment, _currentUser.Id, window.SelectedSupplierId); Reload(); }
            catch (Exception exception) { MessageBox.Show(exception.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
    }
}
