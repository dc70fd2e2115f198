using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Prüft, ob ein Enum-Wert einer der im Parameter genannten ist; mehrere Namen werden durch "/"
    /// getrennt, z. B. ConverterParameter='Completed/InProgress'. Ist das Ziel eine Visibility,
    /// wird Visible/Collapsed geliefert, sonst true/false. Rückwärts (z. B. RadioButton.IsChecked)
    /// ergibt true den ersten genannten Wert.
    /// </summary>
    public class EnumToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var names = (parameter as string ?? string.Empty)
                .Split(new[] { '/', '|', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim());
            var matches = value != null && names.Contains(value.ToString(), StringComparer.OrdinalIgnoreCase);

            if (targetType == typeof(Visibility))
            {
                return matches ? Visibility.Visible : Visibility.Collapsed;
            }

            return matches;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var first = (parameter as string ?? string.Empty)
                .Split(new[] { '/', '|', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()?.Trim();
            var enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;

            if (value is bool b && b && first != null && enumType.IsEnum)
            {
                return Enum.Parse(enumType, first, true);
            }

            return Binding.DoNothing;
        }
    }
}
