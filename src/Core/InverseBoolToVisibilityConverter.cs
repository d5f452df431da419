/*
 * WPF value converter that maps a bool to Visibility the opposite way from the stock converter, so
 * a bound element hides while the flag is true.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PrineTo.Core
{
    /// <summary>Inverse of BooleanToVisibilityConverter: true → Collapsed, false → Visible.</summary>
    public sealed class InverseBoolToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything that is not a boxed bool, null included, counts as false and so yields
            // Visible.
            bool b = value is bool x && x;
            return b ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Returns true for Collapsed or Hidden, and false for Visible or any value that is not a
        /// Visibility.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is Visibility && (Visibility)value != Visibility.Visible;
    }
}
