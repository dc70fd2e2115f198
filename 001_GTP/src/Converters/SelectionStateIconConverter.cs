using System;
using System.Globalization;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Symbol zum Stand einer Online-Wahl: Häkchen für gewählt, Kreuz für nicht gewählt, Uhr für
    /// offen.
    /// </summary>
    public class SelectionStateIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return SelectionStateDisplay.Icon(SelectionStateDisplay.Read(value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
