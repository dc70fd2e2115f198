using System;
using System.Globalization;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Formatiert einen Wert mit dem Formattext aus dem Parameter, z. B.
    /// ConverterParameter='{}{0} MB' oder '{}{0:dd.MM.yyyy}'. Ohne Parameter wird der Wert als Text
    /// ausgegeben; null ergibt einen leeren Text.
    /// </summary>
    public class FormattingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            return parameter is string format && format.Length > 0
                ? string.Format(culture, format, value)
                : System.Convert.ToString(value, culture) ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
