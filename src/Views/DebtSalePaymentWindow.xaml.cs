/*
 * Splits a sale total into what the customer pays now in cash and by card, with the rest becoming
 * new debt. Typing updates a live preview of the debt and the customer's resulting balance.
 * Confirm re-parses both amounts and checks, in order, that they are non-negative, that the
 * remaining debt is positive, that payment does not exceed the total, that credit is allowed and
 * that the limit holds. It then fills Payments, DebtAmount and DueDate for the caller.
 * CompleteDialog sets the result at most once, and modern mode tightens margins on narrow windows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Controls = System.Windows.Controls;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public partial class DebtSalePaymentWindow : Window
    {
        private readonly decimal _total;
        private readonly Customer _customer;
        private readonly bool _modernInterface;
        /// <summary>
        /// Set by the first CompleteDialog call so that later confirm or cancel clicks do nothing.
        /// </summary>
        private bool _dialogCompletionStarted;

        /// <summary>
        /// DueDate, DebtAmount and Payments are the dialog's output, meant to be read after a true
        /// result; Payments is empty until confirm succeeds.
        /// </summary>
        public DateTime? DueDate { get; private set; }
        public decimal DebtAmount { get; private set; }
        public List<Payment> Payments { get; private set; } = new List<Payment>();

        public DebtSalePaymentWindow(decimal total, Customer customer)
        {
            _total = total;
            _customer = customer;
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();

            UiLocalizationBehavior.SetDataText(CustomerText, customer.Name);
            TotalText.Text = total.ToString("N2") + LocalizationService.T(" грн");
            CurrentDebtText.Text = customer.CurrentDebt.ToString("N2") + LocalizationService.T(" грн");
            LimitText.Text = "Ліміт: " + customer.CreditLimitDisplay;
            // The due date defaults to 30 days from today and may be cleared by the user.
            DueDatePicker.SelectedDate = DateTime.Today.AddDays(30);
            Loaded += (s, e) =>
            {
                // The text-changed handler ignores changes before loading, so the preview is
                // computed once here.
                UpdateStatus();
                CashBox.Focus();
                CashBox.SelectAll();
            };
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            var blue = FindResource("AccentBrush") as Brush;
            var pageBackground = FindResource("BgBrush") as Brush;
            Background = pageBackground;
            DebtSalePage.Background = pageBackground;
            DebtSalePage.Margin = (Thickness)FindResource("ModernPageMargin");
            CustomerText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            LimitText.Style = FindResource("ModernCaptionTextStyle") as Style;
            DebtPaymentCard.Style = FindResource("ModernSurfaceStyle") as Style;
            DebtPaymentCard.Padding = new Thickness(14);
            TotalText.Foreground = blue;
            DebtAmountText.Foreground = blue;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ConfirmButton.Style = FindResource("ModernButtonStyle") as Style;
            // These handlers are attached only in modern mode, and UpdateModernLayout also returns
            // early in classic mode.
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || DebtSalePage == null) return;
            // Before loading, ActualWidth is 0, so the declared Width is used; if Width is NaN,
            // both comparisons fail and the layout counts as wide.
            double width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            // Below 460 pixels the margin drops to 14 and the card padding to 10.
            bool narrow = width > 0 && width < 460;
            DebtSalePage.Margin = narrow
                ? new Thickness(14)
                : (Thickness)FindResource("ModernPageMargin");
            DebtPaymentCard.Padding = narrow ? new Thickness(10) : new Thickness(14);
        }

        private void PaymentBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded) UpdateStatus();
        }

        private void UpdateStatus()
        {
            // For the preview, unparsable boxes count as 0, whereas confirm rejects them.
            if (!TryParseMoney(CashBox.Text, out decimal cash)) cash = 0;
            if (!TryParseMoney(CardBox.Text, out decimal card)) card = 0;
            // Example: total 1000, cash 300 and card 200 give a debt of 500.00; overpaying makes
            // it negative.
            DebtAmount = decimal.Round(_total - cash - card, 2);
            DebtAmountText.Text = DebtAmount.ToString("N2") + LocalizationService.T(" грн");
            // A negative preview debt from overpaying adds nothing, because Math.Max clamps it to
            // 0.
            decimal debtAfter = _customer.CurrentDebt + Math.Max(0m, DebtAmount);
            AfterDebtText.Text = "Борг після продажу: " + debtAfter.ToString("N2") + LocalizationService.T(" грн") +
                (_customer.CreditLimit.HasValue ? " із ліміту " + _customer.CreditLimit.Value.ToString("N2") + LocalizationService.T(" грн") : string.Empty);
        }

        private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            if (!TryParseMoney(CashBox.Text, out decimal cash))
            {
                ErrorText.Text = "Введіть коректну суму готівки.";
                CashBox.Focus();
                CashBox.SelectAll();
                return;
            }
            if (!TryParseMoney(CardBox.Text, out decimal card))
            {
                ErrorText.Text = "Введіть коректну суму картки.";
                CardBox.Focus();
                CardBox.SelectAll();
                return;
            }
            if (cash < 0 || card < 0)
            {
                ErrorText.Text = "Суми не можуть бути від'ємними.";
                if (cash < 0) { CashBox.Focus(); CashBox.SelectAll(); } else { CardBox.Focus(); CardBox.SelectAll(); }
                return;
            }
            decimal debt = decimal.Round(_total - cash - card, 2);
            // A sale that is fully paid is rejected, because this dialog only handles sales with
            // an unpaid remainder.
            if (debt <= 0)
            {
                ErrorText.Text = LocalizationService.T("Для продажу в борг неоплачений залишок повинен бути більшим за 0 грн.");
                return;
            }
            if (cash + card > _total + 0.004m)
            {
                ErrorText.Text = "Оплата зараз не може перевищувати суму чека.";
                CardBox.Focus(); CardBox.SelectAll();
                return;
            }
            if (!_customer.CreditAllowed)
            {
                ErrorText.Text = "Для цього клієнта продаж у борг заборонено.";
                return;
            }
            // Checked only when a limit is set. With current debt 900 and limit 1000, a new debt
            // of 100.00 passes (1000 ≤ 1000.004) and 100.01 is rejected.
            if (_customer.CreditLimit.HasValue &&
                _customer.CurrentDebt + debt > _customer.CreditLimit.Value + 0.004m)
            {
                ErrorText.Text = "Ліміт боргу буде перевищено.";
                return;
            }
            // Cash and card entries are added only when positive, while the debt entry is always
            // added. For example, total 1000 with cash 300 and card 0 gives Cash 300 and Debt 700.
            Payments = new List<Payment>();
            if (cash > 0) Payments.Add(new Payment { PaymentType = "Cash", Amount = cash });
            if (card > 0) Payments.Add(new Payment { PaymentType = "Card", Amount = card });
            Payments.Add(new Payment { PaymentType = "Debt", Amount = debt });
            DebtAmount = debt;
            DueDate = DueDatePicker.SelectedDate;
            CompleteDialog(true);
        }

        private void CompleteDialog(bool result)
        {
            if (_dialogCompletionStarted) return;
            _dialogCompletionStarted = true;
            // Setting DialogResult throws InvalidOperationException when the window was not opened
            // with ShowDialog, so it is closed instead.
            try { DialogResult = result; }
            catch (InvalidOperationException) { Close(); }
        }

        private static bool TryParseMoney(string text, out decimal value)
        {
            return decimal.TryParse((text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            CompleteDialog(false);
        }
    }
}
