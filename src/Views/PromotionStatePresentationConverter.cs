/*
 * Picks colors for a promotion state without changing it. The background reuses the transfer-state
 * badge brush of a mapped transfer state. The foreground is a fresh solid brush whose palette
 * depends on whether the current panel brush looks dark.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    /// <summary>
    /// Converts promotion lifecycle states to WPF brushes without changing the domain state.
    /// </summary>
    public sealed class PromotionStatePresentationConverter : IValueConverter
    {
        /// <summary>
        /// The theme counts as dark when PanelBrush is a solid color whose red channel is below
        /// 100. This is re-read on every conversion.
        /// </summary>
        private static bool Dark =>
            ModernWorkspaceUi.Brush("PanelBrush") is SolidColorBrush b && b.Color.R < 100;

        /// <summary>
        /// Null or unknown states fall through to Draft. For example, "Expired" is drawn like a
        /// cancelled transfer.
        /// </summary>
        public static Brush Background(string? state) => TransferStateBadge.BackgroundFor(
            state == "Active" ? "Received" :
            state == "Scheduled" ? "InTransit" :
            state == "Expired" ? "Cancelled" : "Draft");

        public static Brush Foreground(string? state) => new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(Dark ?
                (state == "Active" ? "#91E0B0" : state == "Scheduled" ? "#A6C9FF" : state == "Expired" ? "#FFABBD" : "#D3DFEF") :
                (state == "Active" ? "#167339" : state == "Scheduled" ? "#2265CF" : state == "Expired" ? "#B4273E" : "#4E5A70"))!);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any parameter other than "Background", including null, yields the foreground. A
            // non-string value reaches both paths as null and gets the default colors.
            if (parameter as string == "Background") return Background(value as string);
            return Foreground(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
