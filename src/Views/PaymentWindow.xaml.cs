/*
 * Takes payment for a sale total in one of three modes (cash, card, or a cash-and-card split) and
 * turns the entry into a list of Payment records plus change and outstanding amounts that the
 * caller reads after the dialog closes. The caller may pass the "received" text from the sale
 * screen. That value caps how much is collected now, and whatever remains of the total becomes
 * outstanding. F2–F4 and the mode buttons go through SetMode. Text edits recompute change, or keep
 * the two split fields complementary. Confirm checks the active mode's inputs and then closes the
 * window only once, through CompleteDialog.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public partial class PaymentWindow : Window
    {
        /// <summary>
        /// Sale amount due, fixed at construction; every collected, change and outstanding figure
        /// is derived from it.
        /// </summary>
        private readonly decimal _total;
        /// <summary>
        /// Raw received text from the sale screen. Blank means the whole total is collected. A
        /// parseable value means Math.Min(received, total) is collected now. A non-blank value that
        /// does not parse blocks card and mixed confirmation.
        /// </summary>
        private readonly string _initialReceivedText;
        /// <summary>
        /// Makes the cash box prefill happen only on the first switch to Cash, so switching away
        /// and back keeps what the cashier typed.
        /// </summary>
        private bool _cashWasInitialized;
        /// <summary>
        /// Set as soon as the first Confirm or Cancel completes; any later completion attempt is
        /// ignored.
        /// </summary>
        private bool _dialogCompletionStarted;
        /// <summary>
        /// True while the text handler writes the counterpart split field, so the TextChanged that
        /// write raises does not recompute again.
        /// </summary>
        private bool _updatingMixedFields;
        private readonly bool _modernInterface;

        /// <summary>
        /// Amount handed back when cash received exceeds the total; zero for card and mixed
        /// payments.
        /// </summary>
        public decimal ChangeAmount { get; private set; }
        /// <summary>
        /// Part of the total left unpaid after confirmation, e.g. 100 total with 60 received leaves
        /// 40.
        /// </summary>
        public decimal OutstandingAmount { get; private set; }
        private string _mode = "Cash";
        /// <summary>
        /// Rebuilt from scratch on every Confirm; holds no zero-amount entries.
        /// </summary>
        public System.Collections.Generic.List<Payment> Payments { get; private set; } = new System.Collections.Generic.List<Payment>();

        public PaymentWindow(decimal total, string initialMode = "Cash", string initialReceivedText = null)
        {
            _total = total;
            _initialReceivedText = initialReceivedText;
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            TotalText.Text = total.ToString("N2") + LocalizationService.T(" грн");
            // Mode setup waits for Loaded, so focus calls and the first cash prefill run against a
            // displayed window.
            Loaded += (s, e) => SetMode(initialMode);
        }

        private void ApplyInterfaceMode()
        {
            // The classic interface keeps the styles declared in XAML; only the modern interface
            // replaces them from resources.
            if (!_modernInterface) return;
            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            PaymentPage.Background = background;
            PaymentPage.Margin = (Thickness)FindResource("ModernPageMargin");
            PaymentContentCard.Style = FindResource("ModernSurfaceStyle") as Style;
            TotalText.Foreground = FindResource("AccentBrush") as System.Windows.Media.Brush;
            CashReceivedBox.Style = FindResource("ModernTextBoxStyle") as Style;
            MixedCashBox.Style = FindResource("ModernTextBoxStyle") as Style;
            MixedCardBox.Style = FindResource("ModernTextBoxStyle") as Style;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            ConfirmButton.Style = FindResource("ModernButtonStyle") as Style;
            CancelButton.Content = ModernUi.IconContent("\uE711", LocalizationService.T("Скасувати"));
            ConfirmButton.Content = ModernUi.IconContent("\uE73E", LocalizationService.T("Провести продаж"));
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown reaches the window before the focused text box, so the function keys
            // switch modes even while typing, and Handled keeps the key out of the box.
            if (e.Key == Key.F2) { e.Handled = true; SetMode("Cash"); }
            else if (e.Key == Key.F3) { e.Handled = true; SetMode("Card"); }
            else if (e.Key == Key.F4) { e.Handled = true; SetMode("Mixed"); }
        }

        private void CashModeButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetMode("Cash");
        }

        private void CardModeButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetMode("Card");
        }

        private void MixedModeButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetMode("Mixed");
        }

        private void SetMode(string mode)
        {
            _mode = mode;
            CashPanel.Visibility = mode == "Cash" ? Visibility.Visible : Visibility.Collapsed;
            CardPanel.Visibility = mode == "Card" ? Visibility.Visible : Visibility.Collapsed;
            MixedPanel.Visibility = mode == "Mixed" ? Visibility.Visible : Visibility.Collapsed;

            CashModeButton.Style = PaymentModeStyle(mode == "Cash");
            CardModeButton.Style = PaymentModeStyle(mode == "Card");
            MixedModeButton.Style = PaymentModeStyle(mode == "Mixed");
            ErrorText.Text = string.Empty;
            // Confirm is re-enabled on every switch; in Mixed mode UpdateMixedStatus runs right
            // after and disables it again unless the split adds up.
            ConfirmButton.IsEnabled = true;

            if (mode == "Cash")
            {
                if (!_cashWasInitialized)
                {
                    // With total 125.5 and no received text, the box gets "125.50" in the current
                    // culture's format. Otherwise it gets the trimmed received text as typed.
                    CashReceivedBox.Text = string.IsNullOrWhiteSpace(_initialReceivedText)
                        ? _total.ToString("0.00", CultureInfo.CurrentCulture)
                        : _initialReceivedText.Trim();
                    _cashWasInitialized = true;
                }
                ConfirmButton.Focus();
            }
            else if (mode == "Card")
            {
                ConfirmButton.Focus();
            }
            else if (mode == "Mixed")
            {
                // Selecting the whole field lets the cashier overwrite the cash part straight
                // away.
                MixedCashBox.Focus();
                MixedCashBox.SelectAll();
                UpdateMixedStatus();
            }
        }

        /// <summary>
        /// Selected modes get the primary style. In the classic interface that is the implicit
        /// Button style, looked up by type.
        /// </summary>
        private Style PaymentModeStyle(bool selected)
        {
            if (_modernInterface)
            {
                return FindResource(selected ? "ModernButtonStyle" : "ModernSecondaryButtonStyle") as Style;
            }
            if (!selected) return FindResource("SecondaryButton") as Style;

            return FindResource(typeof(Button)) as Style;
        }

        /// <summary>
        /// Enter in the cash field fills the card field with what is left to collect. With total
        /// 100, received 60 and cash 45, the card field gets 15.00.
        /// </summary>
        private void MixedCashBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Return) return;
            decimal cash;
            if (!TryParseMoney(MixedCashBox.Text, out cash) || cash < 0)
            {
                ErrorText.Text = "Введіть коректну суму готівкою.";
                MixedCashBox.SelectAll();
                e.Handled = true;
                return;
            }

            decimal received;
            decimal collectible = TryGetExplicitReceived(out received)
                ? Math.Min(received, _total)
                : _total;
            // Clamped at zero, so cash above the collectible amount gives a card part of 0.00, and
            // UpdateMixedStatus then reports the excess.
            decimal remainder = decimal.Round(Math.Max(0m, collectible - cash), 2);
            MixedCardBox.Text = remainder.ToString("0.00", CultureInfo.CurrentCulture);
            ConfirmButton.Focus();
            e.Handled = true;
        }

        private void PaymentField_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Text set during InitializeComponent, before the window is loaded, is ignored.
            if (!IsLoaded) return;
            if (_mode == "Cash")
            {
                decimal received;
                if (TryParseMoney(CashReceivedBox.Text, out received) && received >= 0)
                {
                    // Received 120 against total 100 gives change 20.00; any amount up to the
                    // total gives 0.
                    ChangeAmount = received > _total ? decimal.Round(received - _total, 2) : 0m;
                    ChangeText.Text = ChangeAmount.ToString("N2") + LocalizationService.T(" грн");
                }
                else
                {
                    ChangeAmount = 0m;
                    ChangeText.Text = "—";
                }
            }
            else if (_mode == "Mixed")
            {
                if (_updatingMixedFields) return;

                var changed = sender as TextBox;
                decimal changedValue;
                decimal received;
                bool explicitReceived = TryGetExplicitReceived(out received);
                // The counterpart is filled only when the user edited one of the two split boxes
                // with a non-negative amount, and the received value is either valid and
                // non-negative or absent altogether.
                if (changed != null && (ReferenceEquals(changed, MixedCashBox) || ReferenceEquals(changed, MixedCardBox)) &&
                    TryParseMoney(changed.Text, out changedValue) && changedValue >= 0 &&
                    (explicitReceived ? received >= 0 : string.IsNullOrWhiteSpace(_initialReceivedText)))
                {
                    decimal collectible = explicitReceived ? Math.Min(received, _total) : _total;
                    var counterpart = ReferenceEquals(changed, MixedCashBox) ? MixedCardBox : MixedCashBox;
                    _updatingMixedFields = true;
                    try
                    {
                        // With total 100 and no received text, typing 30 in either box writes
                        // 70.00 into the other.
                        counterpart.Text = MixedPaymentComplement(collectible, changedValue)
                            .ToString("0.00", CultureInfo.CurrentCulture);
                    }
                    finally
                    {
                        _updatingMixedFields = false;
                    }
                }
                UpdateMixedStatus();
            }
        }

        // Cash + card must equal the amount that this sale profile requires to be
        // collected. The explicit received amount is the authority on both screens.
        internal static decimal MixedPaymentComplement(decimal target, decimal entered)
        {
            // Never negative: an entry above the target yields a zero complement before
            // accounting-money conversion.
            return PricingRules.ToAccountingMoney(Math.Max(0m, target - entered));
        }

        /// <summary>
        /// Confirm stays disabled unless both parts are valid and together equal the collectible
        /// amount.
        /// </summary>
        private void UpdateMixedStatus()
        {
            ConfirmButton.IsEnabled = false;
            decimal cash;
            bool hasCash = TryParseMoney(MixedCashBox.Text, out cash);
            decimal card;
            bool hasCard = TryParseMoney(MixedCardBox.Text, out card);
            if (!hasCash || !hasCard || cash < 0 || card < 0)
            {
                MixedStatusText.Text = "Введіть суми готівкою та карткою.";
                return;
            }

            decimal received;
            bool explicitReceived = TryGetExplicitReceived(out received);
            // Received text that exists but does not parse is reported, not silently replaced by
            // the full total.
            if (!explicitReceived && !string.IsNullOrWhiteSpace(_initialReceivedText))
            {
                MixedStatusText.Text = "Некоректна сума в полі «Отримано» на екрані продажу.";
                return;
            }
            decimal collectible = explicitReceived ? Math.Min(received, _total) : _total;
            // Either part alone exceeding the collectible amount is rejected even before summing.
            if (collectible < 0 || cash > collectible || card > collectible)
            {
                MixedStatusText.Text = "Сума перевищує суму до оплати або «Отримано» некоректне.";
                return;
            }

            decimal tendered = decimal.Round(cash + card, 2);
            decimal remaining = decimal.Round(collectible - tendered, 2);
            // A difference under half a cent counts as a match, which absorbs rounding of the two
            // parts.
            if (Math.Abs(remaining) < 0.005m)
            {
                ConfirmButton.IsEnabled = true;
                // Shows the unpaid part when received was below the total, e.g. 100 total, 60
                // received shows 60.00 paid now and 40.00 unpaid.
                decimal outstanding = decimal.Round(_total - collectible, 2);
                MixedStatusText.Text = outstanding > 0.004m
                    ? "Оплачено зараз: " + collectible.ToString("N2") + LocalizationService.T(" грн; неоплачено: ") + outstanding.ToString("N2") + LocalizationService.T(" грн.")
                    : "Сума збігається.";
            }
            else
            {
                MixedStatusText.Text = "Залишилось розподілити: " + remaining.ToString("N2") + LocalizationService.T(" грн");
            }
        }

        private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            // Outputs are reset first, so a confirmation that fails validation leaves no stale
            // payments or amounts.
            Payments = new System.Collections.Generic.List<Payment>();
            ChangeAmount = 0m;
            OutstandingAmount = 0m;

            if (_mode == "Cash")
            {
                decimal received;
                if (!TryParseMoney(CashReceivedBox.Text, out received) || received < 0)
                {
                    ErrorText.Text = "Введіть коректну суму готівки.";
                    CashReceivedBox.Focus();
                    CashReceivedBox.SelectAll();
                    return;
                }
                // Received 150 on total 100 records a 100 cash payment and change 50. Received 70
                // records 70 cash and 30 outstanding.
                decimal collectible = Math.Min(received, _total);
                // Near-zero collections add no payment line, so receiving 0 leaves Payments empty
                // and the whole total outstanding.
                if (collectible > 0.004m)
                    Payments.Add(new Payment { PaymentType = "Cash", Amount = decimal.Round(collectible, 2) });
                OutstandingAmount = decimal.Round(_total - collectible, 2);
                ChangeAmount = received > _total ? decimal.Round(received - _total, 2) : 0m;
            }
            else if (_mode == "Card")
            {
                decimal received;
                decimal collectible;
                // Card charges only the collectible amount: the received value capped at the
                // total, or the full total when no received text was given.
                if (TryGetExplicitReceived(out received))
                {
                    if (received < 0)
                    {
                        ErrorText.Text = "Сума «Отримано» не може бути від'ємною.";
                        return;
                    }
                    collectible = Math.Min(received, _total);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(_initialReceivedText))
                    {
                        ErrorText.Text = "Введіть коректну суму в полі «Отримано» на екрані продажу.";
                        return;
                    }
                    collectible = _total;
                }
                if (collectible > 0.004m)
                    Payments.Add(new Payment { PaymentType = "Card", Amount = decimal.Round(collectible, 2) });
                OutstandingAmount = decimal.Round(_total - collectible, 2);
            }
            else
            {
                decimal cash;
                decimal card;
                if (!TryParseMoney(MixedCashBox.Text, out cash) || !TryParseMoney(MixedCardBox.Text, out card))
                {
                    ErrorText.Text = "Введіть коректні суми готівки та картки.";
                    MixedCashBox.Focus();
                    MixedCashBox.SelectAll();
                    return;
                }
                if (cash < 0 || card < 0)
                {
                    ErrorText.Text = "Суми оплат не можуть бути від'ємними.";
                    return;
                }
                // Rounded sum compared exactly with the rounded required amount, with no tolerance
                // as in UpdateMixedStatus.
                decimal tendered = decimal.Round(cash + card, 2);
                decimal received;
                if (TryGetExplicitReceived(out received))
                {
                    if (received < 0)
                    {
                        ErrorText.Text = "Сума «Отримано» не може бути від'ємною.";
                        return;
                    }
                    // Received 80 on total 100 requires cash plus card to equal 80.00; the
                    // remaining 20 becomes outstanding.
                    decimal requiredCollection = decimal.Round(Math.Min(received, _total), 2);
                    if (tendered != requiredCollection)
                    {
                        ErrorText.Text = "Готівка + картка повинні дорівнювати сумі «Отримано»: " + requiredCollection.ToString("N2") + LocalizationService.T(" грн.");
                        return;
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(_initialReceivedText))
                    {
                        ErrorText.Text = "Введіть коректну суму в полі «Отримано» на екрані продажу.";
                        return;
                    }
                    if (tendered != decimal.Round(_total, 2))
                    {
                        ErrorText.Text = "Готівка + картка повинні дорівнювати сумі чека.";
                        return;
                    }
                }
                // Each non-zero part becomes its own payment line, cash first, so a split of 100
                // and 0 yields a single cash entry.
                if (cash > 0.004m)
                    Payments.Add(new Payment { PaymentType = "Cash", Amount = decimal.Round(cash, 2) });
                if (card > 0.004m)
                    Payments.Add(new Payment { PaymentType = "Card", Amount = decimal.Round(card, 2) });
                // The difference from the total becomes outstanding; exact matching above makes it
                // zero when no received text was given.
                OutstandingAmount = decimal.Round(_total - tendered, 2);
            }

            // Reached only after the active mode's validation passed and the outputs were filled.
            CompleteDialog(true);
        }

        private void CompleteDialog(bool result)
        {
            // Blocks a second completion, for example a fast double click on Confirm.
            if (_dialogCompletionStarted) return;
            _dialogCompletionStarted = true;
            try
            {
                // Assigning DialogResult on a modal window also closes it and returns the value
                // from ShowDialog.
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                // Shown non-modally: DialogResult cannot be set, so just close.
                Close();
            }
        }

        /// <summary>
        /// Returns false for blank text; otherwise returns the parse result, so an unparseable
        /// non-blank text also returns false with value 0.
        /// </summary>
        private bool TryGetExplicitReceived(out decimal value)
        {
            value = 0m;
            if (string.IsNullOrWhiteSpace(_initialReceivedText)) return false;
            return TryParseMoney(_initialReceivedText, out value);
        }

        private static bool TryParseMoney(string text, out decimal value)
        {
            // Spaces are removed and commas become dots before invariant parsing, so "1 234,50"
            // reads as 1234.50.
            string normalized = (text ?? string.Empty).Trim().Replace(" ", "").Replace(',', '.');
            return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancel closes with a false result through the same one-shot guard as Confirm.
            CompleteDialog(false);
        }
    }
}
