using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Sichtbarkeit je nachdem, ob ein Wert leer ist (null, leerer Text oder leere Liste). Der
    /// Parameter nennt die Sichtbarkeit für den leeren Fall, z. B. ConverterParameter=Visible für
    /// einen Hinweis, der nur ohne Wert erscheint; ein vorhandener Wert bekommt das Gegenteil.
    /// Ohne Parameter wird ein leerer Wert ausgeblendet (Collapsed).
    /// </summary>
    public class EmptyValueToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var isEmpty = value switch
            {
                null => true,
                string text => string.IsNullOrWhiteSpace(text),
                ICollection collection => collection.Count == 0,
                _ => false
            };

            var whenEmpty = Enum.TryParse(parameter as string, true, out Visibility parsed) ? parsed : Visibility.Collapsed;
            var whenFilled = whenEmpty == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

            return isEmpty ? whenEmpty : whenFilled;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
