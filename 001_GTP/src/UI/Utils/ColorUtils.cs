/*
 * Turns colour strings from the shared constants into WPF brushes for bar and pie charts. Every
 * property builds a new brush on each read, so two reads never return the same instance.
 */
using GTP.Common;
using System.Windows.Media;

namespace GTP.UI.Utils
{
    public static class ColorUtils
    {
        /// <summary>
        /// ColorConverter accepts forms such as "#RRGGBB", "#AARRGGBB" or named colours. It throws
        /// FormatException for text it cannot parse.
        /// </summary>
        public static SolidColorBrush ToBrush(string colorCode)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorCode));

        public static SolidColorBrush BarChartLightBlueBrush => ToBrush(Consts.BAR_CHART_LIGHT_BLUE);
        public static SolidColorBrush BarChartDarkBlueBrush => ToBrush(Consts.BAR_CHART_DARK_BLUE);
        public static SolidColorBrush BarChartOrangeBrush => ToBrush(Consts.BAR_CHART_ORANGE);

        public static SolidColorBrush PieChartBlueBrush => ToBrush(Consts.PIE_CHART_BLUE);
        public static SolidColorBrush PieChartOrangeBrush => ToBrush(Consts.PIE_CHART_ORANGE);
        public static SolidColorBrush PieChartDarkGreenBrush => ToBrush(Consts.PIE_CHART_DARK_GREEN);
        public static SolidColorBrush PieChartLightGreenBrush => ToBrush(Consts.PIE_CHART_LIGHT_GREEN);
    }
}
