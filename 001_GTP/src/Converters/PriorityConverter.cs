using System;
using System.Globalization;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Zeigt die Rangfolge einer Wahl als Text: 1 ergibt "1. Wahl", 2 "2. Wahl" usw. Null, 0 und
    /// Werte, die keine Zahl sind, ergeben einen leeren Text.
    /// </summary>
    public class PriorityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !int.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), out var priority) || priority <= 0)
            {
                return string.Empty;
            }

            return $"{priority}. Wahl";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
