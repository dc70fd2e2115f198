using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Blendet die Spalte eines benutzerdefinierten Merkmals aus, wenn es keinen Typ hat oder sein
    /// Typ nicht als Text in einer Zelle darstellbar ist (Bild, Datei, Unterschrift); alle anderen
    /// Typen bleiben sichtbar.
    /// </summary>
    public class UnsupportedAttributeTypeConverter : IValueConverter
    {
        private static readonly string[] UnsupportedTypes = { "image", "file", "binary", "signature" };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var type = value?.ToString();
            if (string.IsNullOrWhiteSpace(type)
                || Array.Exists(UnsupportedTypes, t => string.Equals(t, type.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                return Visibility.Collapsed;
            }

            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
