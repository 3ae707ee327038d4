/*
 * Two WPF helpers for stock transfers. The converter turns a bound value into true only when it is
 * a positive decimal. The badge is a Border that shows a localized caption and colors for a
 * transfer status string, with a dark or light palette picked from the current PanelBrush
 * resource.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows;
using System.Windows.Media;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    public sealed class TransferPositiveQuantityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed decimal can pass: 0.5m gives true, 0m gives false, and null or a boxed
            // int 5 give false.
            return value is decimal number && number > 0;
        }
        /// <summary>
        /// One-way only; a two-way binding through this converter would throw.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
    }

    public sealed class TransferStateBadge : Border
    {
        /// <summary>
        /// The change callback reruns Refresh, so caption and colors follow every Status change.
        /// </summary>
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(nameof(Status), typeof(string), typeof(TransferStateBadge), new PropertyMetadata(null, (d,e)=> ((TransferStateBadge)d).Refresh()));
        public string Status { get => (string)GetValue(StatusProperty); set => SetValue(StatusProperty, value); }
        private readonly TextBlock _caption = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Not hit-testable, so the badge takes no mouse input. Refresh here gives a new badge the
        /// "—" caption before Status is set.
        /// </summary>
        public TransferStateBadge() { Child = _caption; CornerRadius = new CornerRadius(5); Padding = new Thickness(9,5,9,5); VerticalAlignment = VerticalAlignment.Center; IsHitTestVisible=false; Refresh(); }
        /// <summary>
        /// Dark when the panel brush is a solid color with a red channel under 100; any other brush
        /// counts as light. It is recomputed on every use.
        /// </summary>
        private static bool Dark => ModernWorkspaceUi.Brush("PanelBrush") is System.Windows.Media.SolidColorBrush b && b.Color.R < 100;
        /// <summary>
        /// Draft, null and any unknown status all fall through to the last, neutral color.
        /// </summary>
        public static Brush BackgroundFor(string state) => new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Dark
            ? state == "PartiallyReceived" ? "#493B22" : state == "Received" ? "#203D31" : state == "InTransit" ? "#243A58" : state == "Cancelled" ? "#482A32" : "#303D4E"
            : state == "PartiallyReceived" ? "#FFF0CF" : state == "Received" ? "#DFF5E6" : state == "InTransit" ? "#E3EFFF" : state == "Cancelled" ? "#FFE1E5" : "#E8EDF3"));
        /// <summary>
        /// Unknown or null statuses show "—". Colors are recomputed only here, so a badge picks up
        /// a theme change only when its Status changes or it is created.
        /// </summary>
        private void Refresh() { var s = Status; _caption.Text = LocalizationService.T(s == "Draft" ? "Чернетка" : s == "InTransit" ? "У дорозі" : s == "PartiallyReceived" ? "Частково прийнято" : s == "Received" ? "Прийнято" : s == "Cancelled" ? "Скасовано" : "—"); Background = BackgroundFor(s); _caption.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Dark ? s == "PartiallyReceived" ? "#FFD482" : s == "Received" ? "#91E0B0" : s == "InTransit" ? "#A6C9FF" : s == "Cancelled" ? "#FFABBD" : "#D3DFEF" : s == "PartiallyReceived" ? "#925500" : s == "Received" ? "#167339" : s == "InTransit" ? "#2265CF" : s == "Cancelled" ? "#B4273E" : "#4E5A70")); }
    }
}
