using System;
using System.Globalization;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Schriftfarbe zum Stand einer Online-Wahl: grün für gewählt, rot für nicht gewählt, orange
    /// für offen.
    /// </summary>
    public class SelectionStateColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return SelectionStateDisplay.Foreground(SelectionStateDisplay.Read(value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
