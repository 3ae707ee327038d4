/*
 * Converts a Visibility value to a bool for bindings: true only for Visible, while Hidden,
 * Collapsed, null or any other value give false.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace OutPOSt.Views
{
    public sealed class BatchColumnVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is Visibility visibility && visibility == Visibility.Visible;

        /// <summary>
        /// Works one way only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
