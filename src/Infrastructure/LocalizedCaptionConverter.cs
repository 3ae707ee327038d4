/*
 * Shows a bound caption string in the current language by passing it through
 * LocalizationService.T. The binding is one-way: edits are never written back.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using OutPOSt.Infrastructure;

namespace OutPOSt
{
    /// <summary>Shows a bound Ukrainian caption in the current language.</summary>
    public sealed class LocalizedCaptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            // Values that are not strings, including null, are returned unchanged, so a non-text
            // binding still displays.
            return text == null ? value : LocalizationService.T(text);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding.DoNothing leaves the source property untouched when the target changes.
            return Binding.DoNothing;
        }
    }
}
