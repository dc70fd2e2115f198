using System.Collections.Generic;
using System.Linq;
using GTP.Services;

namespace GTP.Config
{
    /// <summary>
    /// Represents a color palette with primary and accent colors for a theme
    /// </summary>
    public class ThemePalette
    {
        /// <summary>
        /// Display name of the theme.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Colours are strings in #RRGGBB hex form.
        /// </summary>
        public string PrimaryColor { get; set; }
        public string PrimaryLightColor { get; set; }
        public string PrimaryDarkColor { get; set; }
        public string AccentColor { get; set; }
        public string SecondaryColor { get; set; }
        /// <summary>
        /// Icon key for the theme preview; when none is given it is Solid_Palette.
        /// </summary>
        public string IconPreview { get; set; } // Solid_* icon for theme preview

        /// <summary>
        /// Colours are stored exactly as passed; nothing checks their format.
        /// </summary>
        public ThemePalette(string name, string description, string primary, string primaryLight, 
            string primaryDark, string accent, string secondary, string iconPreview = "Solid_Palette")
        {
            Name = name;
            Description = description;
            PrimaryColor = primary;
            PrimaryLightColor = primaryLight;
            PrimaryDarkColor = primaryDark;
            AccentColor = accent;
            SecondaryColor = secondary;
            IconPreview = iconPreview;
        }
    }

    /// <summary>
    /// Static theme definitions with predefined color palettes
    /// </summary>
    public static class ThemeDefinitions
    {
        /// <summary>
        /// One palette per AppTheme; a member missing here falls back to Ocean Blue in GetPalette.
        /// </summary>
        public static readonly Dictionary<AppTheme, ThemePalette> Themes = new()
        {
            [AppTheme.OceanBlue] = new ThemePalette(
                "Ocean Blue",
                "Professionelles Ozean-Blau - Das bewährte GTP Design",
                "#2E9DE6",    // Vibrant Blue - aus Logo
                "#42A5F5",    // Light Blue
                "#1976D2",    // Primary Light Blue - aus Logo
                "#2ACACD",    // Teal - aus Logo
                "#7370E3",    // Secondary Purple - aus Logo
                "Solid_Water"
            ),

            [AppTheme.VibrantPurple] = new ThemePalette(
                "Vibrant Purple",
                "Kreatives Lila - Für Inspiration und Kreativität",
                "#8E44AD",    // Rich Purple
                "#A569BD",    // Light Purple
                "#6C3483",    // Dark Purple
                "#1ABC9C",    // Turquoise Accent
                "#3498DB",    // Contrasting Blue
                "Solid_Crown"
            ),

            [AppTheme.FreshGreen] = new ThemePalette(
                "Fresh Green",
                "Natürliches Grün - Beruhigend und erfrischend",
                "#27AE60",    // Forest Green
                "#52C785",    // Light Green
                "#1E8B4D",    // Dark Green
                "#F39C12",    // Warm Orange
                "#3498DB",    // Ocean Blue
                "Solid_Leaf"
            ),

            [AppTheme.SunsetOrange] = new ThemePalette(
                "Sunset Orange",
                "Sonniges Orange - Energetisch und warm",
                "#E67E22",    // Vibrant Orange
                "#EB984E",    // Light Orange
                "#CA6F1E",    // Dark Orange
                "#1ABC9C",    // Cool Contrast
                "#8E44AD",    // Purple Contrast
                "Solid_Sun"
            ),

            [AppTheme.RosePink] = new ThemePalette(
                "Rose Pink",
                "Elegantes Rosa - Sanft und freundlich",
                "#E91E63",    // Deep Pink
                "#F06292",    // Light Pink
                "#C2185B",    // Dark Pink
                "#FF9800",    // Warm Accent
                "#9C27B0",    // Purple Harmony
                "Solid_Heart"
            ),
            [AppTheme.SoftRose] = new ThemePalette(
                "Soft Rose",
                "Sanftes Rosa - Elegant und zurückhaltend",
                "#FF8A9A",    // Soft Rose - deutlich sichtbares sanftes Rosa
                "#FFA5B2",    // Light Soft Rose
                "#E67A8A",    // Dark Soft Rose
                "#FFB74D",    // Warm Accent
                "#BA68C8",    // Soft Purple Harmony
                "Solid_Flower"
            ),

            [AppTheme.DeepOcean] = new ThemePalette(
                "Deep Ocean",
                "Tiefes Ozean-Blau - Mystisch und beruhigend",
                "#006064",    // Deep Teal
                "#00838F",    // Light Teal
                "#004D40",    // Dark Teal
                "#00BCD4",    // Bright Accent
                "#4DD0E1",    // Contrasting Light
                "Solid_Water"
            ),

            [AppTheme.RadiantYellow] = new ThemePalette(
                "Radiant Yellow",
                "Strahlendes Gelb - Fröhlich und lebhaft",
                "#F1C40F",    // Bright Yellow
                "#F7DC6F",    // Light Yellow
                "#B7950B",    // Dark Gold
                "#E67E22",    // Orange Harmony
                "#2E9DE6",    // Blue Contrast
                "Solid_Star"
            ),
            [AppTheme.MysticIndigo] = new ThemePalette(
                "Mystic Indigo",
                "Tiefes Indigo - Geheimnisvoll und elegant",
                "#4B0082",    // Deep Indigo
                "#7F00FF",    // Vibrant Violet
                "#2E0854",    // Dark Indigo
                "#00FFFF",    // Cyan Accent
                "#FFD700",    // Gold Contrast
                "Solid_Gem"
            )
        };

        /// <summary>
        /// Gets a theme palette by theme enum
        /// </summary>
        public static ThemePalette GetPalette(AppTheme theme)
        {
            // Unknown or unmapped theme values fall back to Ocean Blue, so this key must always
            // stay in the map.
            return Themes.TryGetValue(theme, out var palette) ? palette : Themes[AppTheme.OceanBlue];
        }

        /// <summary>
        /// Gets all available themes
        /// </summary>
        public static List<(AppTheme theme, ThemePalette palette)> GetAllThemes()
        {
            // Gives a snapshot list of theme and palette pairs; adding to it does not change the
            // map.
            return Themes.Select(kvp => (kvp.Key, kvp.Value)).ToList();
        }
    }
}
