/*
 * Turns a bool binding into a FontAwesome icon value, with an optional parameter that swaps both
 * icons at once; ConvertBack is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using FontAwesome6;

namespace GTP.Converters
{
    /// <summary>
    /// Zeigt für einen erfüllten Prüfpunkt (true) ein Häkchen-Symbol, sonst ein Kreuz-Symbol. Ein
    /// Parameter "SymbolTrue;SymbolFalse" mit EFontAwesomeIcon-Namen ersetzt die beiden Symbole.
    /// </summary>
    public class BooleanToSvgIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var trueIcon = EFontAwesomeIcon.Solid_CircleCheck;
            var falseIcon = EFontAwesomeIcon.Solid_CircleXmark;

            if (parameter is string text)
            {
                var parts = text.Split(';');
                // The parameter applies only when it has exactly two parts and both names parse,
                // case-sensitively, as EFontAwesomeIcon. Otherwise both defaults stay, so
                // "Solid_Check" alone changes nothing.
                if (parts.Length == 2
                    && Enum.TryParse(parts[0], out EFontAwesomeIcon t)
                    && Enum.TryParse(parts[1], out EFontAwesomeIcon f))
                {
                    trueIcon = t;
                    falseIcon = f;
                }
            }

            // Null or any non-bool value gets the false icon.
            return value is bool b && b ? trueIcon : falseIcon;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
