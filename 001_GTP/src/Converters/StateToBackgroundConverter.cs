using System;
using System.Globalization;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Hintergrund zum Stand einer Online-Wahl: hellgrün für gewählt, hellrot für nicht gewählt,
    /// durchsichtig für offen.
    /// </summary>
    public class StateToBackgroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return SelectionStateDisplay.Background(SelectionStateDisplay.Read(value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
