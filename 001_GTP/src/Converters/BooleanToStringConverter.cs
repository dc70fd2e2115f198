using System;
using System.Globalization;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Wählt einen von zwei Texten nach einem bool-Wert. Der Parameter hat die Form
    /// "Text für true;Text für false", z. B. ConverterParameter=Ja;Nein. Ohne Parameter gilt
    /// "Ja;Nein". Alles, was kein bool ist, zählt als false.
    /// </summary>
    public class BooleanToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var parts = (parameter as string ?? "Ja;Nein").Split(';');
            var trueText = parts[0];
            var falseText = parts.Length > 1 ? parts[1] : string.Empty;

            return value is bool b && b ? trueText : falseText;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var trueText = (parameter as string ?? "Ja;Nein").Split(';')[0];
            return string.Equals(value as string, trueText, StringComparison.Ordinal);
        }
    }
}
