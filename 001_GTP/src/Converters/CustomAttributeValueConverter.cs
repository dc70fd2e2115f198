using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Liefert den Wert des benutzerdefinierten Merkmals Nummer n (ConverterParameter=n, ab 1) einer
    /// Zeile als Text. Gelesen wird die Eigenschaft CustomAttribute{n}Value, sonst Eintrag n der
    /// Liste CustomAttributeValues. Ja/Nein-Werte erscheinen als "Ja"/"Nein", Datumswerte als
    /// "dd.MM.yyyy"; fehlende Werte ergeben einen leeren Text.
    /// </summary>
    public class CustomAttributeValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !int.TryParse(parameter?.ToString(), out var number) || number < 1)
            {
                return string.Empty;
            }

            var type = value.GetType();
            object? attributeValue = type.GetProperty($"CustomAttribute{number}Value")?.GetValue(value);
            if (attributeValue == null && type.GetProperty("CustomAttributeValues")?.GetValue(value) is IList list && list.Count >= number)
            {
                attributeValue = list[number - 1];
            }

            return attributeValue switch
            {
                null => string.Empty,
                bool b => b ? "Ja" : "Nein",
                DateTime date => date.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE")),
                _ => System.Convert.ToString(attributeValue, CultureInfo.GetCultureInfo("de-DE")) ?? string.Empty
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
