using System;
using System.Globalization;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Text zum Stand einer Online-Wahl: true "Gewählt", false "Nicht gewählt", kein Stand "Offen".
    /// </summary>
    public class SelectionStateTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return SelectionStateDisplay.Text(SelectionStateDisplay.Read(value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
