using System.Windows;
using System.Windows.Media;
using GTP.Utils;

namespace GTP.Extensions
{
    /// <summary>
    /// Gives dialogs the title bar of the active light or dark theme.
    /// </summary>
    public static class WindowExtensions
    {
        /// <summary>
        /// Dark title bar when the theme applied by ThemeManager has a dark background
        /// (BackgroundColor resource), light otherwise.
        /// </summary>
        public static void ApplyThemeTitleBar(this Window window)
            => WindowHelper.SetDarkTitleBar(window, IsDarkTheme());

        /// <summary>
        /// ShowDialog with the themed title bar.
        /// </summary>
        public static bool? ShowDialogWithTheme(this Window window)
        {
            window.ApplyThemeTitleBar();
            return window.ShowDialog();
        }

        internal static bool IsDarkTheme()
        {
            if (Application.Current?.TryFindResource("BackgroundColor") is not Color background)
                return false;
            // Relative luminance below one half counts as dark (#121212 in dark mode, white in light).
            return (0.2126 * background.R + 0.7152 * background.G + 0.0722 * background.B) / 255 < 0.5;
        }
    }
}
