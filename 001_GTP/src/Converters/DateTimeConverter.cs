using System;
using System.Globalization;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Zeigt ein Datum mit Uhrzeit im deutschen Format ("dd.MM.yyyy HH:mm"); der Parameter kann
    /// ein anderes Format angeben. UTC-Zeitpunkte werden in Ortszeit angezeigt, null und
    /// DateTime.MinValue ergeben "–". Rückwärts wird der Text als deutsches Datum gelesen.
    /// </summary>
    public class DateTimeConverter : IValueConverter
    {
        private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var format = parameter as string ?? "dd.MM.yyyy HH:mm";

            DateTime? date = value switch
            {
                DateTime dt => dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt,
                DateTimeOffset dto => dto.LocalDateTime,
                string text when DateTime.TryParse(text, German, DateTimeStyles.None, out var parsed) => parsed,
                _ => null
            };

            if (date == null || date.Value == DateTime.MinValue)
            {
                return "–";
            }

            return date.Value.ToString(format, German);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is string text && DateTime.TryParse(text, German, DateTimeStyles.None, out var date)
                ? date
                : Binding.DoNothing;
        }
    }
}
