using System;
using System.Globalization;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Wandelt einen bool-Wert in eine Zahl, etwa für Opacity: true ergibt 1.0, false 0.4 (wirkt
    /// deaktiviert). Ein Parameter "wahr;falsch" (z. B. "1;0.3", Punkt als Dezimaltrenner) ersetzt
    /// die beiden Werte.
    /// </summary>
    public class BoolToDoubleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double trueValue = 1.0;
            double falseValue = 0.4;

            if (parameter is string text)
            {
                var parts = text.Split(';');
                if (parts.Length == 2
                    && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var t)
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                {
                    trueValue = t;
                    falseValue = f;
                }
            }

            return value is bool b && b ? trueValue : falseValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
