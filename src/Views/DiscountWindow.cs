/*
 * Asks for a discount percent on one line item and previews the discounted unit price on every
 * keystroke. Validate is the one rule check, used both by the live preview and by the Apply
 * button. It relies on DiscountedPrice, so the preview and the rejection use the same rounded
 * price. DiscountPercent starts as the passed-in value and changes only when Apply passes
 * validation, which also closes the dialog with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    /// <summary>
    /// Manual percent discount for one cart line. The discounted unit price may not fall below
    /// the product's minimum price; the window shows the resulting price as the percent is typed.
    /// </summary>
    public sealed class DiscountWindow : Window
    {
        private readonly decimal _unitPrice;
        private readonly decimal _minimumPrice;
        private readonly TextBox _percent = new TextBox { MinHeight = 34, Name = "DiscountPercentBox" };
        private readonly TextBlock _result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        private readonly TextBlock _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        public decimal DiscountPercent { get; private set; }

        private static string T(string text) => LocalizationService.T(text);

        public DiscountWindow(string productName, decimal unitPrice, decimal minimumPrice, decimal discountPercent)
        {
            _unitPrice = unitPrice;
            // A negative minimum is raised to 0, which turns the minimum-price check off.
            _minimumPrice = Math.Max(0m, minimumPrice);
            DiscountPercent = discountPercent;
            Title = T("Знижка на позицію");
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "BgBrush");
            var body = new StackPanel { Margin = new Thickness(22) };
            Content = body;
            body.Children.Add(new TextBlock { Text = productName ?? string.Empty, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            body.Children.Add(new TextBlock
            {
                Text = T("Ціна") + ": " + unitPrice.ToString("N2") + " " + AccountingCurrency.Unit
                    + (_minimumPrice > 0m ? " · " + T("мінімальна") + ": " + _minimumPrice.ToString("N2") + " " + AccountingCurrency.Unit : string.Empty),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 14)
            });
            body.Children.Add(new TextBlock { Text = T("Знижка, %"), Margin = new Thickness(0, 0, 0, 5) });
            // The text is set before TextChanged is hooked, so the first preview comes from the
            // explicit call at the end of the constructor.
            _percent.Text = discountPercent.ToString("0.##");
            body.Children.Add(_percent);
            body.Children.Add(_result);
            _error.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
            body.Children.Add(_error);
            var buttons = new WrapPanel { Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            body.Children.Add(buttons);
            // IsCancel lets Escape close without changing DiscountPercent, and IsDefault makes
            // Enter run the Apply handler.
            var cancel = new Button { Content = T("Скасувати"), IsCancel = true, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0) };
            cancel.Style = TryFindResource("ModernSecondaryButtonStyle") as Style;
            var ok = new Button { Content = T("Застосувати"), IsDefault = true, Padding = new Thickness(12, 6, 12, 6) };
            ok.Style = TryFindResource("ModernButtonStyle") as Style;
            buttons.Children.Add(cancel);
            buttons.Children.Add(ok);
            ok.Click += (s, e) =>
            {
                decimal percent;
                string message = Validate(out percent);
                // On a failed check the dialog stays open and shows the message.
                if (message != null) { _error.Text = message; return; }
                DiscountPercent = percent;
                DialogResult = true;
            };
            _percent.TextChanged += (s, e) => UpdatePreview();
            Loaded += (s, e) => { _percent.Focus(); _percent.SelectAll(); };
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            decimal percent;
            string message = Validate(out percent);
            _error.Text = message ?? string.Empty;
            _result.Text = message == null
                ? T("Ціна зі знижкою") + ": " + DiscountedPrice(percent).ToString("N2") + " " + AccountingCurrency.Unit
                : string.Empty;
        }

        private decimal DiscountedPrice(decimal percent)
        {
            // Rounds to cents with halves away from zero: 10.05 at 50% is 5.025 and shows as 5.03.
            return decimal.Round(_unitPrice * (100m - percent) / 100m, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Returns an error text, or null when the percent is 0–100 with two decimals and keeps the minimum price.</summary>
        private string Validate(out decimal percent)
        {
            // Text the parser refuses is rejected, as is any value outside 0–100. The rounding
            // comparison rejects more than two decimals, such as 12.345.
            if (!DecimalInput.TryParse(_percent.Text, out percent) || percent < 0m || percent > 100m || decimal.Round(percent, 2) != percent)
                return T("Введіть відсоток від 0 до 100, до двох знаків після коми.");
            // A zero percent always passes, and adding 0.0001 lets a price equal to the minimum
            // pass. At 200.00 with a minimum of 150.00, 25% gives 150.00 and passes, while 30%
            // gives 140.00 and fails.
            if (_minimumPrice > 0m && percent > 0m && DiscountedPrice(percent) + 0.0001m < _minimumPrice)
                return T("Ціна зі знижкою нижча за мінімальну") + " (" + _minimumPrice.ToString("N2") + " " + AccountingCurrency.Unit + ").";
            return null;
        }
    }
}
