/*
 * Records either a write-off or a payment against one customer's debt, with the mode fixed by the
 * writeOff flag given to the constructor. The constructor checks the user's permission and fills
 * the labels. In payment mode it also loads the outstanding allocations into the grid and re-runs
 * the automatic allocation whenever the amount text changes. Confirm sets a posting flag that
 * blocks closing, cancelling, re-entry and reallocation. It then either writes the debt off, or
 * stores an allocated payment and fiscalizes each returned sale id on a background task.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class DebtAdjustmentWindow : Window
    {
        /// <summary>
        /// Used by confirm in both modes: WriteOffDebt for write-offs and
        /// RecordDebtPaymentAllocated for payments.
        /// </summary>
        private readonly CustomerRepository _repository = new CustomerRepository();
        private readonly Customer _customer;
        private readonly User _currentUser;
        private readonly bool _writeOff;
        private readonly bool _modernInterface;
        /// <summary>
        /// True while confirm is posting. The Closing handler, Cancel button and
        /// AutoAllocate_OnClick all check it, and it is cleared before DialogResult is set so the
        /// close is not cancelled.
        /// </summary>
        private bool _postingAdjustment;
        /// <summary>
        /// Stays null in write-off mode, which makes AutoAllocate_OnClick return at once. In
        /// payment mode the same list backs the grid and is passed to RecordDebtPaymentAllocated,
        /// so committed grid edits reach the stored allocation.
        /// </summary>
        private List<DebtPaymentAllocation> _allocations;

        public DebtAdjustmentWindow(Customer customer, User currentUser, bool writeOff)
        {
            _customer = customer ?? throw new ArgumentNullException(nameof(customer));
            _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
            _writeOff = writeOff;
            // The permission key depends on the mode ("debt.adjust" for write-off, "debt.payment"
            // for payment) and is checked before any control is built.
            PermissionService.Demand(_currentUser, writeOff ? "debt.adjust" : "debt.payment", writeOff ? "списання/коригування боргу" : "погашення боргу");
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            UiLocalizationBehavior.SetDataText(CustomerText, customer.Name);
            CurrentDebtText.Text = customer.CurrentDebt.ToString("N2") + LocalizationService.T(" грн");
            // The amount defaults to the full current debt. It is formatted in the current
            // culture, e.g. "1234,50" where the separator is a comma, and TryParseMoney reads that
            // back as 1234.50.
            AmountBox.Text = customer.CurrentDebt.ToString("0.00", CultureInfo.CurrentCulture);
            Title = writeOff ? "Списання боргу" : "Погашення боргу";
            ConfirmButton.Content = writeOff ? "Списати борг" : "Погасити борг";
            AmountLabel.Text = writeOff ? "Сума списання" : "Сума погашення";
            CommentLabel.Text = writeOff ? "Причина списання *" : "Коментар";
            PaymentTypePanel.Visibility = writeOff ? Visibility.Collapsed : Visibility.Visible;
            AllocationPanel.Visibility = writeOff ? Visibility.Collapsed : Visibility.Visible;
            if (!writeOff)
            {
                _allocations = new MiniT400DebtRepository().GetOutstanding(customer.Id);
                AllocationGrid.ItemsSource = _allocations;
                // Distributes the default amount once before the user types anything; sender and
                // arguments are unused, so nulls are passed.
                AutoAllocate_OnClick(null, null);
                // Every edit to the amount cancels any grid edit in progress and recomputes the
                // allocation for the new amount.
                AmountBox.TextChanged += (s, e) => AutoAllocate_OnClick(null, null);
            }
            Closing += (s, e) => { if (_postingAdjustment) e.Cancel = true; };
            Loaded += (s, e) =>
            {
                AmountBox.Focus();
                AmountBox.SelectAll();
            };
        }
        private void ApplyInterfaceMode()
        {
            // In classic mode the styles defined in XAML stay as they are.
            if (!_modernInterface) return;
            var pageBackground = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = pageBackground;
            DebtAdjustmentPage.Background = pageBackground;
            DebtAdjustmentPage.Margin = (Thickness)FindResource("ModernPageMargin");
            CustomerText.Style = FindResource("ModernSectionTitleTextStyle") as Style;
            CurrentDebtText.Foreground = FindResource("AccentBrush") as System.Windows.Media.Brush;
            DebtAdjustmentCard.Style = FindResource("ModernSurfaceStyle") as Style;
            DebtAdjustmentCard.Padding = new Thickness(16);
            AllocationGrid.Style = FindResource("ModernDataGridStyle") as Style;
            AllocationGrid.CellStyle = FindResource("ModernDataGridCellStyle") as Style;
            AllocationGrid.ColumnHeaderStyle = FindResource("ModernDataGridColumnHeaderStyle") as Style;
            AllocationGrid.RowStyle = FindResource("ModernDataGridRowStyle") as Style;
            AutoAllocateButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ConfirmButton.Style = FindResource(_writeOff ? "ModernDangerButtonStyle" : "ModernButtonStyle") as Style;
        }

        private async void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Parsing comes before the re-entry guard, so invalid text only shows an error and
            // changes no state.
            if (!TryParseMoney(AmountBox.Text, out decimal amount))
            {
                ErrorText.Text = "Введіть коректну суму.";
                AmountBox.Focus();
                AmountBox.SelectAll();
                return;
            }
            if (_postingAdjustment) return;
            _postingAdjustment = true;
            ConfirmButton.IsEnabled = false;
            // Marks the point after which the payment is already stored, so a later failure must
            // not invite the user to enter it again.
            bool allocationCommitted = false;
            try
            {
                if (_writeOff)
                {
                    _repository.WriteOffDebt(_customer.Id, amount, CommentBox.Text, _currentUser.Id);
                }
                else
                {
                    // The payment type comes from the selected item's Tag and falls back to "Cash"
                    // when nothing is selected or the Tag is null.
                    var paymentType = PaymentTypeBox.SelectedItem is ComboBoxItem selectedItem
                        ? selectedItem.Tag?.ToString() ?? "Cash"
                        : "Cash";
                    // Commits any pending cell and row edits so typed values reach _allocations.
                    // If a commit fails, the exception is thrown before anything is stored, and
                    // the catch re-enables the button.
                    if (!AllocationGrid.CommitEdit(DataGridEditingUnit.Cell, true)
                        || !AllocationGrid.CommitEdit(DataGridEditingUnit.Row, true))
                        throw new InvalidOperationException("Виправте суми у розподілі боргу.");
                    var saleIds = _repository.RecordDebtPaymentAllocated(_customer.Id, amount, paymentType,
                        CommentBox.Text, _currentUser.Id, _allocations);
                    allocationCommitted = true;
                    // The list starts with the repository's manual notes; any entry in it,
                    // including fiscalization failures, triggers the information box.
                    var messages = new MiniT400DebtRepository().GetManualNotes(_customer.Id);
                    foreach (long saleId in saleIds)
                    {
                        ErrorText.Text = "Погашення збережено. Формується чек MINI…";
                        // Fiscalization runs on the thread pool so the window stays responsive,
                        // and the await resumes on the UI thread before messages is updated.
                        var result = await Task.Run(() => new MiniT400Service().FiscalizeSale(saleId, true));
                        if (!result.Success) messages.Add(result.Message);
                        // When the result says to stop, the remaining sale ids are not fiscalized
                        // here.
                        if (MiniT400Service.ShouldStopPendingQueue(result))
                        {
                            messages.Add("Решта готових чеків збережена в черзі MINI до завершення звірки.");
                            break;
                        }
                    }
                    if (messages.Count > 0)
                        MessageBox.Show("Погашення боргу збережено. Повторно вводити платіж не потрібно.\n\n" + string.Join("\n", messages),
                            "Погашення боргу", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Cleared before DialogResult is set, because the Closing handler would otherwise
                // cancel the close.
                _postingAdjustment = false;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                _postingAdjustment = false;
                // Once the payment is stored, an error only produces a warning and the dialog
                // still closes with true.
                if (allocationCommitted)
                {
                    MessageBox.Show("Погашення збережено. Повторно вводити платіж не потрібно. Перевірте чергу MINI.\n\n" + ex.Message,
                        "Погашення боргу", MessageBoxButton.OK, MessageBoxImage.Warning);
                    DialogResult = true;
                    return;
                }
                // Nothing was stored, so the window stays open for a corrected retry.
                ConfirmButton.IsEnabled = true;
                ErrorText.Text = ex.Message;
            }
        }

        private void AutoAllocate_OnClick(object sender, RoutedEventArgs e)
        {
            if (_allocations == null || _postingAdjustment) return;
            // Unparsable or negative amounts leave the current allocation as it is.
            if (!TryParseMoney(AmountBox.Text, out decimal amount) || amount < 0) return;
            try
            {
                // ItemCollection.Refresh is not allowed during an open edit transaction, so any
                // grid edit is cancelled first.
                AllocationGrid.CancelEdit();
                MiniT400DebtRepository.AutoAllocate(_allocations, amount);
                AllocationGrid.Items.Refresh();
                ErrorText.Text = string.Empty;
            }
            catch (Exception ex) { ErrorText.Text = ex.Message; }
        }

        /// <summary>
        /// Trims the text, removes spaces and turns commas into dots before an invariant-culture
        /// parse. For example "1 250,75" gives 1250.75, but "1,250.75" becomes "1.250.75" and
        /// fails; null is treated as empty and fails.
        /// </summary>
        private static bool TryParseMoney(string text, out decimal value)
        {
            return decimal.TryParse((text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Ignored while posting, so the dialog cannot report false after a payment has
            // started.
            if (!_postingAdjustment) DialogResult = false;
        }
    }
}
