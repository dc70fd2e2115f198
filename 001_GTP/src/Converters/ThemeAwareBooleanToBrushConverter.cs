using System;
using System.Windows.Data;
using System.Windows.Media;

namespace GTP.Converters
{
  /// <summary>
  /// Theme-aware converter that returns brushes based on current theme
  /// </summary>
  public class ThemeAwareBooleanToBrushConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // A brush parameter takes precedence over the theme accent, so callers can override per
      // binding.
      if (value is bool boolValue && boolValue)
      {
        // Wenn Parameter als Brush übergeben wird, diesen verwenden
        if (parameter is Brush brushToUse)
        {
          return brushToUse;
        }

        // Akzentfarbe des aktuellen Themes für ausgewählte Elemente
        try
        {
          // The indexer throws when the key is missing, which the catch absorbs so the fixed blue
          // is used instead. Without an application instance this yields null and also falls
          // through.
          var accentBrush = System.Windows.Application.Current?.Resources["PrimaryBrush"] as Brush;
          if (accentBrush != null)
            return accentBrush;
        }
        catch
        {
          // Ignore theme resource lookup errors
        }

        // Fallback auf direkten Wert
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2E9DE6"));
      }

      // Use theme-aware text brush for normal text
      try
      {
        // Unselected text follows the theme's primary text brush, falling back to the system text
        // colour when no theme resource is available.
        var textBrush = System.Windows.Application.Current?.Resources["TextPrimaryBrush"] as Brush;
        if (textBrush != null)
          return textBrush;
      }
      catch
      {
        // Ignore theme resource lookup errors
      }

      // Fallback to system control text brush
      return System.Windows.SystemColors.ControlTextBrush;
    }

    /// <summary>
    /// One-way only; writing back through this converter throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
