/*
 * Turns color strings into WPF SolidColorBrush objects, either directly or through fixed chart
 * brushes built from Consts values.
 */
using GTP.Common;
using System.Windows.Media;

namespace GTP.UI.Utils;

public static class ColorUtils
{
    // Create brush from HEX value
    public static SolidColorBrush ToBrush(string colorCode)
    {
        // ColorConverter parses the string into a Color, which is boxed as object and then unboxed
        // by the cast.
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorCode));
    }

    // Pre-defined brushes for common use cases
    public static SolidColorBrush BarChartLightBlueBrush => ToBrush(Consts.BAR_CHART_LIGHT_BLUE);
    /// <summary>
    /// Each getter calls ToBrush on every read, so each access returns a new brush instance.
    /// </summary>
    public static SolidColorBrush BarChartDarkBlueBrush => ToBrush(Consts.BAR_CHART_DARK_BLUE);
    public static SolidColorBrush BarChartOrangeBrush => ToBrush(Consts.BAR_CHART_ORANGE);
    public static SolidColorBrush PieChartBlueBrush => ToBrush(Consts.PIE_CHART_BLUE);
    public static SolidColorBrush PieChartOrangeBrush => ToBrush(Consts.PIE_CHART_ORANGE);
    public static SolidColorBrush PieChartDarkGreenBrush => ToBrush(Consts.PIE_CHART_DARK_GREEN);
    public static SolidColorBrush PieChartLightGreenBrush => ToBrush(Consts.PIE_CHART_LIGHT_GREEN);
}
