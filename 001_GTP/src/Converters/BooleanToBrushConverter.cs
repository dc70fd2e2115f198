using System;
using System.Windows.Data;
using System.Windows.Media;

namespace GTP.Converters
{
  public class BooleanToBrushConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Only a boxed true counts as selected; false, null or any other type gets the normal text
      // brush.
      if (value is bool boolValue && boolValue)
      {
        // Wenn Parameter als Brush übergeben wird, diesen verwenden
        if (parameter is Brush brushToUse)
        {
          return brushToUse;
        }

        // Wenn Parameter als String übergeben wird, diesen verwenden
        if (parameter is string colorString)
        {
          // A string parameter is parsed on each call; text that is not a colour makes
          // BrushConverter throw.
          return (SolidColorBrush)new BrushConverter().ConvertFrom(colorString);
        }

        // Fallback auf Standard-Blau, wenn kein Parameter angegeben wurde
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2E9DE6"));
      }

      // System-Standardfarbe für normalen Text
      return System.Windows.SystemColors.ControlTextBrush;
    }

    /// <summary>
    /// One-way only, so bindings using this must not write back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
