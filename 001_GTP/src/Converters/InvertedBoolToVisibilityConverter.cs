using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Gegenstück zu BooleanToVisibilityConverter: true blendet aus (Collapsed), false oder kein
    /// bool zeigt an (Visible).
    /// </summary>
    public class InvertedBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility visibility && visibility != Visibility.Visible;
        }
    }
}
