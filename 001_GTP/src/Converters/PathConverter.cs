using System;
using System.Globalization;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Zeigt einen Ordner- oder Dateipfad lesbar an: Umgebungsvariablen wie %ProgramData% werden
    /// aufgelöst, ein leerer Pfad erscheint als "Nicht festgelegt".
    /// </summary>
    public class PathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var path = value as string;
            if (string.IsNullOrWhiteSpace(path))
            {
                return "Nicht festgelegt";
            }

            return Environment.ExpandEnvironmentVariables(path.Trim());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
