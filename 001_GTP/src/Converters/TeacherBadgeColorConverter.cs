/*
 * Produces a badge brush for a Teacher. The teacher's hex Color, or grey #6C757D when it is null,
 * goes through TeacherColorService.GetBadgeColors, and ColorType chooses the background or border
 * half of the returned pair. Any other bound value skips the service and gets a fixed light grey
 * background or dark grey border. Unknown ColorType values behave like "Background", and hex
 * strings that fail to parse give a gray brush.
 */
using GTP.Entities;
using GTP.Services;
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace GTP.Converters
{
    /// <summary>
    /// Converter für TeacherBadge-Farben basierend auf Teacher.Color
    /// </summary>
    public class TeacherBadgeColorConverter : IValueConverter
    {
        /// <summary>
        /// A single static service instance is shared by every instance of this converter.
        /// </summary>
        private static readonly TeacherColorService _colorService = new();

        // Werte: "Background" oder "Border"
        public string ColorType { get; set; } = "Background";

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var baseColor = "#6C757D"; // Default grau

            if (value is Teacher teacher)
            {
                baseColor = teacher.Color ?? "#6C757D";
            }
            else
            {
                // Fallback für Name-String
                var fallbackColors = ColorType switch
                {
                    "Background" => "#F0F0F0",
                    "Border" => "#666666",
                    _ => "#F0F0F0"
                };

                try
                {
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackColors));
                }
                catch
                {
                    return new SolidColorBrush(Colors.Gray);
                }
            }

            // The service returns two hex strings that are deconstructed here; each call uses only
            // one of them.
            var (backgroundHex, borderHex) = _colorService.GetBadgeColors(baseColor);

            var targetHex = ColorType switch
            {
                "Background" => backgroundHex,
                "Border" => borderHex,
                _ => backgroundHex
            };

            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(targetHex));
            }
            catch
            {
                return new SolidColorBrush(Colors.Gray);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
