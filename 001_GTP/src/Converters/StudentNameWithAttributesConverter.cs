using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using GTP.Entities;

namespace GTP.Converters
{
    /// <summary>
    /// Zeigt ein Kind als "Nachname, Vorname" und hängt seine Merkmale in Klammern an, z. B.
    /// "Muster, Max (Buskind, Förderbedarf)". Ohne Kind bleibt der Text leer.
    /// </summary>
    public class StudentNameWithAttributesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not Student student)
            {
                return string.Empty;
            }

            var name = $"{student.LastName}, {student.FirstName}";
            var attributes = new List<string>();
            if (student.IsBusChild)
            {
                attributes.Add("Buskind");
            }
            if (student.NeedsSpecialEducation)
            {
                attributes.Add("Förderbedarf");
            }

            return attributes.Count == 0 ? name : $"{name} ({string.Join(", ", attributes)})";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
