using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GTP.Converters
{
    /// <summary>
    /// Vergleicht eine Zahl mit dem Parameter, der einen Vergleichsoperator und eine Zahl enthält,
    /// z. B. "&gt;0", "&gt;=5", "&lt;3", "==1" oder "!=0"; eine Zahl ohne Operator prüft auf
    /// Gleichheit. Ist das Ziel eine Visibility, wird Visible/Collapsed geliefert, sonst true/false.
    /// Werte oder Parameter, die keine Zahl sind, ergeben false.
    /// </summary>
    public class NumberComparisonConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = Compare(value, parameter as string);
            if (targetType == typeof(Visibility))
            {
                return result ? Visibility.Visible : Visibility.Collapsed;
            }

            return result;
        }

        private static bool Compare(object value, string? condition)
        {
            if (value == null || string.IsNullOrWhiteSpace(condition))
            {
                return false;
            }

            double number;
            try
            {
                number = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return false;
            }

            condition = condition.Trim();
            string op = "==";
            foreach (var candidate in new[] { ">=", "<=", "==", "!=", ">", "<", "=" })
            {
                if (condition.StartsWith(candidate, StringComparison.Ordinal))
                {
                    op = candidate;
                    condition = condition.Substring(candidate.Length).Trim();
                    break;
                }
            }

            if (!double.TryParse(condition, NumberStyles.Float, CultureInfo.InvariantCulture, out var limit))
            {
                return false;
            }

            return op switch
            {
                ">=" => number >= limit,
                "<=" => number <= limit,
                ">" => number > limit,
                "<" => number < limit,
                "!=" => number != limit,
                _ => number == limit
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
