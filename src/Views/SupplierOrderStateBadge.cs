/*
 * Shows a supplier order's status string as a localized, colored pill that ignores mouse input.
 * The constructor and each Status change call Refresh, which picks the label, borrows a background
 * from TransferStateBadge and chooses the text color by theme brightness.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    /// <summary>Pill-статус замовлення постачальника.</summary>
    public sealed class SupplierOrderStateBadge : Border
    {
        public static readonly DependencyProperty StatusProperty =
            DependencyProperty.Register(nameof(Status), typeof(string), typeof(SupplierOrderStateBadge),
                new PropertyMetadata(null, (d, _) => ((SupplierOrderStateBadge)d).Refresh()));

        public string Status { get => (string)GetValue(StatusProperty); set => SetValue(StatusProperty, value); }

        private readonly TextBlock _text = new() { FontSize = 11, FontWeight = FontWeights.SemiBold };

        public SupplierOrderStateBadge()
        {
            Child = _text;
            CornerRadius = new CornerRadius(5);
            Padding = new Thickness(9, 5, 9, 5);
            VerticalAlignment = VerticalAlignment.Center;
            IsHitTestVisible = false;
            // With Status still null, this shows the dash label and the default text colors.
            Refresh();
        }

        private void Refresh()
        {
            var s = Status;
            _text.Text = LocalizationService.T(s switch
            {
                "Draft" => "Чернетка",
                "Ordered" => "Замовлено",
                "PartiallyReceived" => "Частково отримано",
                "Closed" => "Закрито",
                "Cancelled" => "Скасовано",
                _ => "—"
            });
            // Ordered borrows the InTransit background and Closed borrows the Received one; other
            // values pass through unchanged.
            Background = TransferStateBadge.BackgroundFor(s == "Ordered" ? "InTransit" : s == "Closed" ? "Received" : s);
            // True only for a solid panel brush whose red channel is below 100; any other brush
            // yields null, which compares false, so the light-theme colors apply.
            var dark = (ModernWorkspaceUi.Brush("PanelBrush") as SolidColorBrush)?.Color.R < 100;
            _text.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark
                ? s switch { "PartiallyReceived" => "#FFD482", "Closed" => "#91E0B0", "Ordered" => "#A6C9FF", "Cancelled" => "#FFABBD", _ => "#D3DFEF" }
                : s switch { "PartiallyReceived" => "#925500", "Closed" => "#167339", "Ordered" => "#2265CF", "Cancelled" => "#B4273E", _ => "#4E5A70" }));
        }
    }
}
