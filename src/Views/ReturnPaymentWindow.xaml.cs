/*
 * Splits a refund total across cash, card and debt reduction, and hands the confirmed split back
 * in Payments. The constructor pre-fills the whole total as cash, enables the debt field only when
 * a customer is attached, and shows a running status. Every edit re-parses the three boxes through
 * TryAmount to refresh the sum and the remaining difference. On confirm, the amounts are validated
 * in order, and only when the rounded sum equals the total are the non-zero parts added and
 * DialogResult set to true.
 */
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace OutPOSt.Views
{
    public partial class ReturnPaymentWindow : Window
    {
        public List<ReturnPayment> Payments { get; } = new List<ReturnPayment>();
        private readonly decimal _total;   // 🔥 сума чека
        private readonly bool _hasCustomer;
        /// <summary>
        /// Upper bound for the debt part, taken from the currentDebt argument.
        /// </summary>
        private readonly decimal _debtLimit;
        private readonly bool _modernInterface;

        public ReturnPaymentWindow(decimal total, bool hasCustomer, decimal currentDebt)
        {
            _total = total;
            _hasCustomer = hasCustomer;
            _debtLimit = currentDebt;

            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            TotalText.Text = "До повернення: "
                 + total.ToString("N2")
                 + LocalizationService.T(" грн");

            // The default split is the full amount in cash, so confirming at once gives a single
            // cash payment.
            CashBox.Text = total.ToString("0.00");
            CardBox.Text = "0";
            DebtBox.Text = "0";
            DebtBox.IsEnabled = hasCustomer;
            DebtHintText.Text = hasCustomer
                ? "Максимально доступне зменшення боргу за цим чеком: " + currentDebt.ToString("N2") + LocalizationService.T(" грн.")
                : "Продаж не прив'язаний до клієнта — зменшення боргу недоступне.";
            // Runs after every box has its initial text. The null checks in UpdateStatus let it
            // survive TextChanged firing before all named elements exist.
            UpdateStatus();

            Loaded += (s, e) =>
            {
                CashBox.Focus();
                CashBox.SelectAll();
            };
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            var modernBackground = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = modernBackground;
            ReturnPaymentPage.Background = modernBackground;
            ReturnPaymentPage.Margin = (Thickness)FindResource("ModernPageMargin");
            ReturnPaymentTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            ReturnPaymentTitleText.FontSize = 26;
            TotalText.Foreground = FindResource("AccentBrush") as System.Windows.Media.Brush;
            ReturnPaymentStatusCard.Style = FindResource("ModernSurfaceStyle") as Style;
            ReturnPaymentStatusCard.Padding = new Thickness(12);
            ConfirmButton.Style = FindResource("ModernButtonStyle") as Style;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            // The resize handlers are only attached in modern mode, so the classic layout never
            // adapts.
            SizeChanged += (sender, args) => UpdateModernLayout();
            Loaded += (sender, args) => UpdateModernLayout();
            UpdateModernLayout();
        }

        private void UpdateModernLayout()
        {
            if (!_modernInterface || ReturnPaymentPage == null) return;
            // Before loading, the declared Width is used. An automatic Width is NaN, which fails
            // both comparisons and gives the wide layout.
            double width = IsLoaded && ActualWidth > 0 ? ActualWidth : Width;
            // Below 460 pixels the layout tightens. At 420, for example, the margin becomes 14 and
            // the label columns 125 instead of 160.
            bool narrow = width > 0 && width < 460;
            ReturnPaymentPage.Margin = narrow
                ? new Thickness(14)
                : (Thickness)FindResource("ModernPageMargin");
            var labelWidth = new GridLength(narrow ? 125 : 160);
            CashLabelColumn.Width = labelWidth;
            CardLabelColumn.Width = labelWidth;
            DebtLabelColumn.Width = labelWidth;
            ReturnPaymentStatusCard.Padding = narrow ? new Thickness(10) : new Thickness(12);
        }

        // ==============================
        // 🔥 РЕАКЦІЯ НА КОЖНЕ НАБРАННЯ
        // ==============================
        private void AmountBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateStatus();
        }

        // ==============================
        // 🔥 СТАТУС: ЧИ ЗБІГАЄТЬСЯ СУМА
        // ==============================
        private void UpdateStatus()
        {
            // If any box fails to parse, the status shows a generic prompt instead of a sum.
            if (!TryAmount(CashBox?.Text, out var cash) ||
                !TryAmount(CardBox?.Text, out var card) ||
                !TryAmount(DebtBox?.Text, out var debt))
            {
                if (StatusText != null)
                    StatusText.Text = "Перевірте введені суми.";
                return;
            }

            decimal sum = cash + card + debt;

            if (StatusText != null)
                StatusText.Text = "Вказано: " + sum.ToString("N2") + LocalizationService.T(" грн · різниця: ") + (_total - sum).ToString("N2") + LocalizationService.T(" грн");
        }

        // ==============================
        // ✅ ПІДТВЕРДЖЕННЯ
        // ==============================
        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The fields are checked in cash, card, debt order, and the first bad one gets focus
            // with its text selected. Negative values parse, so they are rejected here.
            if (!TryAmount(CashBox.Text, out var cash) || cash < 0)
            {
                MessageBox.Show("Перевірте суму готівки.");
                CashBox.Focus();
                CashBox.SelectAll();
                return;
            }

            if (!TryAmount(CardBox.Text, out var card) || card < 0)
            {
                MessageBox.Show("Перевірте суму картки.");
                CardBox.Focus();
                CardBox.SelectAll();
                return;
            }

            if (!TryAmount(DebtBox.Text, out var debt) || debt < 0)
            {
                MessageBox.Show("Перевірте суму зменшення боргу.");
                DebtBox.Focus();
                DebtBox.SelectAll();
                return;
            }

            // The debt box is disabled without a customer, but its text is still parsed, so a
            // non-zero value is refused here.
            if (!_hasCustomer && debt > 0)
            {
                MessageBox.Show("Зменшення боргу недоступне без клієнта.");
                return;
            }
            // The 0.004 margin tolerates sub-cent excess. With a limit of 100.00, a debt of
            // 100.004 passes and 100.005 is refused.
            if (debt > _debtLimit + 0.004m)
            {
                MessageBox.Show("Для цього чека можна зменшити борг максимум на " + _debtLimit.ToString("N2") + LocalizationService.T(" грн."));
                return;
            }

            // 🔥 ПЕРЕВІРКА: 
            // Сума введених полів повинна дорівнювати _total
            if (decimal.Round(cash + card + debt, 2) != decimal.Round(_total, 2))
            {
                // Reached when the sums differ after rounding both sides to two decimals. A total
                // of 150.00 with cash 100 and card 40 gives 140.00 and lands here.
                MessageBox.Show(
                    "Сума способів повернення повинна дорівнювати " +
                    _total.ToString("N2") + LocalizationService.T(" грн.")
                );
                return;
            }

            // Додаємо тільки ненульові суми
            if (cash > 0)
                Payments.Add(new ReturnPayment { PaymentType = "Cash", Amount = cash });

            // Zero parts are skipped, so Payments holds between one and three entries for a
            // non-zero total and none for a zero total.
            if (card > 0)
                Payments.Add(new ReturnPayment { PaymentType = "Card", Amount = card });

            if (debt > 0)
                Payments.Add(new ReturnPayment { PaymentType = "Debt", Amount = debt });

            // Payments is only filled on this path; the caller should read it only after a true
            // result.
            DialogResult = true;
        }
        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private static bool TryAmount(string text, out decimal value)
        {
            // Spaces are removed and a comma becomes a point, so "1 234,50" parses as 1234.50
            // under the invariant culture. An empty or null text fails to parse.
            text = (text ?? "").Trim().Replace(" ", "").Replace(',', '.');
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }
    }
}
