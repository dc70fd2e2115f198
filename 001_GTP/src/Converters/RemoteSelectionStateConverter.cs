using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using FontAwesome6;

namespace GTP.Converters
{
    /// <summary>
    /// Stand der Online-Wahl eines Kindes für ein Angebot. Als MultiBinding (Wahlstände des Kindes
    /// als Dictionary, Schlüssel des Angebots) liefert er den Stand zu diesem Schlüssel oder null.
    /// Als einfache Bindung wandelt er einen Stand je nach Parameter in "icon", "fg" (Schriftfarbe),
    /// "bg" (Hintergrund) oder "text" um.
    /// </summary>
    public class RemoteSelectionStateConverter : IValueConverter, IMultiValueConverter
    {
        public object? Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2 || values[0] is not IDictionary states || values[1] == null)
            {
                return null;
            }

            return states.Contains(values[1]) ? states[values[1]] : null;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var state = SelectionStateDisplay.Read(value);
            return (parameter as string)?.ToLowerInvariant() switch
            {
                "icon" => SelectionStateDisplay.Icon(state),
                "fg" => SelectionStateDisplay.Foreground(state),
                "bg" => SelectionStateDisplay.Background(state),
                _ => SelectionStateDisplay.Text(state)
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Gemeinsame Darstellung eines Wahlstands für die Selection-State-Konverter: true heißt
    /// gewählt, false nicht gewählt, null (kein Stand bekannt) offen.
    /// </summary>
    internal static class SelectionStateDisplay
    {
        public static bool? Read(object value) => value switch
        {
            bool b => b,
            string text when bool.TryParse(text, out var b) => b,
            _ => null
        };

        public static EFontAwesomeIcon Icon(bool? state) => state switch
        {
            true => EFontAwesomeIcon.Solid_CircleCheck,
            false => EFontAwesomeIcon.Solid_CircleXmark,
            null => EFontAwesomeIcon.Regular_Clock
        };

        public static Brush Foreground(bool? state) => state switch
        {
            true => new SolidColorBrush(Color.FromRgb(76, 175, 80)),
            false => new SolidColorBrush(Color.FromRgb(211, 47, 47)),
            null => new SolidColorBrush(Color.FromRgb(255, 152, 0))
        };

        public static Brush Background(bool? state) => state switch
        {
            true => new SolidColorBrush(Color.FromRgb(232, 245, 232)),
            false => new SolidColorBrush(Color.FromRgb(255, 235, 238)),
            null => Brushes.Transparent
        };

        public static string Text(bool? state) => state switch
        {
            true => "Gewählt",
            false => "Nicht gewählt",
            null => "Offen"
        };
    }
}
