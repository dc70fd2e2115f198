/*
 * Switches the WPF application between color themes and light or dark modes at run time. It writes
 * Color and SolidColorBrush entries under fixed string keys into the application-wide resource
 * dictionary, then updates the Telerik Windows 11 palette, FontAwesome icon styles and the title
 * bars of open windows. ApplyTheme runs these steps in order: it looks up a palette, writes the
 * palette and mode colors, builds brushes by reading those colors back out of the same dictionary,
 * and only then calls the three helpers. State is shared only through
 * Application.Current.Resources, Telerik's static palette and the open windows, so the most recent
 * call decides the look. GetCurrentTheme reads the PrimaryColor entry back to find which theme
 * matches it.
 */
using GTP.Utils;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Serilog;
using Telerik.Windows.Controls;
using Windows11Palette = Telerik.Windows.Controls.Windows11Palette;

using FontAwesome6.Fonts;

namespace GTP.Config
{
    /// <summary>
    /// Holds no fields of its own. Everything it changes lives in Application.Current.Resources,
    /// Telerik's static Windows11Palette or the open windows, so a call from any part of the app
    /// acts on the same shared theme.
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// Steps run in a fixed order: palette Color keys, mode-specific Color keys, brushes built
        /// from those keys, then the Telerik palette, icon styles and title bars. Anything thrown
        /// inside the try block is logged, and every later step is skipped. The result can then be
        /// partly applied, for example with new colors but the previous Telerik palette still in
        /// place.
        /// </summary>
        public static void ApplyTheme(AppTheme colorTheme, ThemeMode mode)
        {
            // This lookup sits outside the try block, so any exception from GetPalette reaches the
            // caller instead of being logged.
            var palette = ThemeDefinitions.GetPalette(colorTheme);
            // Values go straight into the application-level dictionary, so every DynamicResource
            // lookup anywhere in the app resolves to them.
            ResourceDictionary appResources = Application.Current.Resources;

            try
            {
                // Basis-Theme-Farben setzen
                appResources["PrimaryColor"] = ConvertToColor(palette.PrimaryColor);
                // Palette colors are hex strings parsed by ConvertToColor. A single string it
                // cannot parse throws, and the catch below then abandons all remaining keys and
                // steps.
                appResources["PrimaryLightColor"] = ConvertToColor(palette.PrimaryLightColor);
                appResources["PrimaryDarkColor"] = ConvertToColor(palette.PrimaryDarkColor);
                appResources["AccentColor"] = ConvertToColor(palette.AccentColor);
                appResources["SecondaryColor"] = ConvertToColor(palette.SecondaryColor);

                // Dark-Mode spezifische Farben setzen
                if (mode == ThemeMode.Dark)
                {
                    // Background Colors für Dark Mode
                    appResources["BackgroundColor"] = ConvertToColor("#121212");
                    appResources["BackgroundAlternativeColor"] = ConvertToColor("#1E1E1E");
                    appResources["BackgroundDisabledColor"] = ConvertToColor("#2A2A2A");
                    appResources["BackgroundOverlayColor"] = ConvertToColor("#252525");

                    // Text Colors für Dark Mode
                    appResources["TextPrimaryColor"] = ConvertToColor("#FFFFFF");
                    appResources["TextSecondaryColor"] = ConvertToColor("#B3B3B3");
                    appResources["TextTertiaryColor"] = ConvertToColor("#999999");
                    appResources["TextDisabledColor"] = ConvertToColor("#666666");
                    appResources["TextHintColor"] = ConvertToColor("#777777");

                    // Border Colors für Dark Mode
                    appResources["BorderColor"] = ConvertToColor("#2C2C2C");
                    appResources["BorderLightColor"] = ConvertToColor("#3A3A3A");
                    // The light branch uses a fixed color here. In dark mode the focus border
                    // takes the palette's primary color, so it changes with the selected theme.
                    appResources["BorderFocusColor"] = ConvertToColor(palette.PrimaryColor);

                    // Status Colors für Dark Mode (angepasst)
                    appResources["WarningBackgroundColor"] = ConvertToColor("#4A3F1A");
                    appResources["WarningBorderColor"] = ConvertToColor("#5A4F2A");

                    appResources["ErrorBackgroundColor"] = ConvertToColor("#3A1A1A");
                    appResources["ErrorBorderColor"] = ConvertToColor("#4A2A2A");
                    appResources["ErrorTextColor"] = ConvertToColor("#FF6B6B");

                    appResources["SuccessBackgroundColor"] = ConvertToColor("#1A3520");
                    appResources["SuccessBorderColor"] = ConvertToColor("#2A4530");

                    // Weitere spezielle Farben für Dark Mode
                    appResources["PrimaryLightBackgroundColor"] = ConvertToColor("#1A2632");
                    appResources["LightBlueBackgroundColor"] = ConvertToColor("#1A2328");
                    appResources["VeryLightBlueColor"] = ConvertToColor("#1E2A35");
                    appResources["SecondaryLightColor"] = ConvertToColor("#2A2535");
                }
                else // Light Mode
                {
                    // This branch writes the same 23 keys as the dark branch. Both branches must
                    // keep the same set, because the brush section below reads each key back. A
                    // key written in only one branch would still hold the value from the
                    // previously applied mode after a switch.
                    appResources["BackgroundColor"] = ConvertToColor("#FFFFFF");
                    appResources["BackgroundAlternativeColor"] = ConvertToColor("#FAFAFA");
                    appResources["BackgroundDisabledColor"] = ConvertToColor("#F5F5F5");
                    appResources["BackgroundOverlayColor"] = ConvertToColor("#F8F9FA");

                    appResources["TextPrimaryColor"] = ConvertToColor("#212121");
                    appResources["TextSecondaryColor"] = ConvertToColor("#424242");
                    appResources["TextTertiaryColor"] = ConvertToColor("#666666");
                    appResources["TextDisabledColor"] = ConvertToColor("#BDBDBD");
                    appResources["TextHintColor"] = ConvertToColor("#999999");

                    appResources["BorderColor"] = ConvertToColor("#E0E0E0");
                    appResources["BorderLightColor"] = ConvertToColor("#CCCCCC");
                    appResources["BorderFocusColor"] = ConvertToColor("#0078D4");

                    appResources["ErrorBackgroundColor"] = ConvertToColor("#FFEBEE");
                    appResources["ErrorBorderColor"] = ConvertToColor("#FFCDD2");
                    appResources["ErrorTextColor"] = ConvertToColor("#C62828");

                    appResources["WarningBackgroundColor"] = ConvertToColor("#FFF3CD");
                    appResources["WarningBorderColor"] = ConvertToColor("#FFEAA7");

                    appResources["SuccessBackgroundColor"] = ConvertToColor("#E8F5E8");
                    appResources["SuccessBorderColor"] = ConvertToColor("#C3E6CB");

                    // Weitere spezielle Farben für Light Mode
                    appResources["PrimaryLightBackgroundColor"] = ConvertToColor("#F8FCFF");
                    appResources["LightBlueBackgroundColor"] = ConvertToColor("#F0F8FF");
                    appResources["VeryLightBlueColor"] = ConvertToColor("#E3F2FD");
                    appResources["SecondaryLightColor"] = ConvertToColor("#EDE7F6");
                }

                // Neue Brushes erstellen und setzen
                appResources["PrimaryBrush"] = new SolidColorBrush(ConvertToColor(palette.PrimaryColor));
                // Each brush is a new object stored under a fixed key. Elements that use
                // DynamicResource pick up the replacement, while StaticResource lookups keep the
                // brush they resolved first.
                appResources["PrimaryLightBrush"] = new SolidColorBrush(ConvertToColor(palette.PrimaryLightColor));
                appResources["PrimaryDarkBrush"] = new SolidColorBrush(ConvertToColor(palette.PrimaryDarkColor));
                appResources["AccentBrush"] = new SolidColorBrush(ConvertToColor(palette.AccentColor));
                appResources["SecondaryBrush"] = new SolidColorBrush(ConvertToColor(palette.SecondaryColor));

                // SuccessColor, WarningColor, ErrorColor and InfoColor are only read here, never
                // written, so they must already exist as Color values in the application
                // resources. For a missing key the indexer returns null, the unboxing cast throws,
                // and the catch ends ApplyTheme before the Telerik, icon and title-bar steps.
                appResources["SuccessBrush"] = new SolidColorBrush((Color)appResources["SuccessColor"]);
                appResources["WarningBrush"] = new SolidColorBrush((Color)appResources["WarningColor"]);
                appResources["ErrorBrush"] = new SolidColorBrush((Color)appResources["ErrorColor"]);
                appResources["InfoBrush"] = new SolidColorBrush((Color)appResources["InfoColor"]);

                // Text Brushes mit canonical Namen
                appResources["TextPrimaryBrush"] = new SolidColorBrush((Color)appResources["TextPrimaryColor"]);
                // Each brush reads its color back from the dictionary, so the color keys above
                // must be written first. For example, TextSecondaryBrush gets #B3B3B3 in dark mode
                // and #424242 in light mode from the branches above.
                appResources["TextSecondaryBrush"] = new SolidColorBrush((Color)appResources["TextSecondaryColor"]);
                appResources["TextTertiaryBrush"] = new SolidColorBrush((Color)appResources["TextTertiaryColor"]);
                appResources["TextDisabledBrush"] = new SolidColorBrush((Color)appResources["TextDisabledColor"]);
                appResources["TextHintBrush"] = new SolidColorBrush((Color)appResources["TextHintColor"]);

                appResources["BackgroundBrush"] = new SolidColorBrush((Color)appResources["BackgroundColor"]);
                appResources["BackgroundAlternativeBrush"] = new SolidColorBrush((Color)appResources["BackgroundAlternativeColor"]);
                appResources["BackgroundDisabledBrush"] = new SolidColorBrush((Color)appResources["BackgroundDisabledColor"]);
                appResources["BackgroundOverlayBrush"] = new SolidColorBrush((Color)appResources["BackgroundOverlayColor"]);

                appResources["BorderBrush"] = new SolidColorBrush((Color)appResources["BorderColor"]);
                appResources["BorderLightBrush"] = new SolidColorBrush((Color)appResources["BorderLightColor"]);
                appResources["BorderFocusBrush"] = new SolidColorBrush((Color)appResources["BorderFocusColor"]);

                appResources["ErrorBackgroundBrush"] = new SolidColorBrush((Color)appResources["ErrorBackgroundColor"]);
                appResources["ErrorBorderBrush"] = new SolidColorBrush((Color)appResources["ErrorBorderColor"]);
                appResources["ErrorTextBrush"] = new SolidColorBrush((Color)appResources["ErrorTextColor"]);

                appResources["SuccessBackgroundBrush"] = new SolidColorBrush((Color)appResources["SuccessBackgroundColor"]);
                // SuccessLightColor and SuccessDarkColor are also only read, so they too must
                // already exist as Color entries for this line's cast to succeed.
                appResources["SuccessLightBrush"] = new SolidColorBrush((Color)appResources["SuccessLightColor"]);
                appResources["SuccessDarkBrush"] = new SolidColorBrush((Color)appResources["SuccessDarkColor"]);
                appResources["SuccessBorderBrush"] = new SolidColorBrush((Color)appResources["SuccessBorderColor"]);

                appResources["WarningBackgroundBrush"] = new SolidColorBrush((Color)appResources["WarningBackgroundColor"]);
                appResources["WarningBorderBrush"] = new SolidColorBrush((Color)appResources["WarningBorderColor"]);

                // Weitere spezielle Brushes
                appResources["LightBlueBackgroundBrush"] = new SolidColorBrush((Color)appResources["LightBlueBackgroundColor"]);
                appResources["VeryLightBlueBrush"] = new SolidColorBrush((Color)appResources["VeryLightBlueColor"]);
                appResources["PrimaryLightBackgroundBrush"] = new SolidColorBrush((Color)appResources["PrimaryLightBackgroundColor"]);
                // AccentLightBrush has no color key of its own. It reuses the mode's
                // LightBlueBackgroundColor: #1A2328 in dark mode, #F0F8FF in light mode.
                appResources["AccentLightBrush"] = new SolidColorBrush((Color)appResources["LightBlueBackgroundColor"]); // Fallback
                appResources["SecondaryLightBrush"] = new SolidColorBrush((Color)appResources["SecondaryLightColor"]);

                // *** WICHTIG: Telerik Palette konfigurieren ***
                ConfigureTelerikPalette(palette, mode);

                // FontAwesome Styles mit neuer Farbe erstellen
                CreateFontAwesomeStyles(palette.PrimaryColor);

                // *** WINDOWS TITLE BAR DARK MODE UNTERSTÜTZUNG ***
                UpdateWindowTitleBar(mode);

                Log.Information($"Theme '{palette.Name}' ({mode}) erfolgreich angewendet - ALLE Brushes aktualisiert!");
            }
            catch (Exception ex)
            {
                // Catches anything thrown after the palette lookup. The three helper calls above
                // catch and log their own errors first, so their failures normally do not reach
                // this handler.
                Log.Error(ex, $"Fehler beim Anwenden des Themes: {ex.Message}");
            }
        }

        // Einfache ApplyTheme-Methode ohne Modus-Parameter für Kompatibilität
        public static void ApplyTheme(AppTheme colorTheme)
        {
            // Always uses light mode, whatever the user's configuration holds.
            ApplyTheme(colorTheme, ThemeMode.Light);
        }

        /// <summary>
        /// Apply theme from configuration (respects user settings).
        /// </summary>
        public static void ApplyThemeFromConfiguration(Configuration configuration)
        {
            // A null configuration leaves the current theme untouched instead of falling back to a
            // default theme.
            if (configuration == null)
                return;

            var colorTheme = configuration.SelectedTheme;
            var themeMode = configuration.SelectedThemeMode;

            ApplyTheme(colorTheme, themeMode);
        }

        /// <summary>
        /// Parses "#RRGGBB" or "#AARRGGBB" text, as well as named colors, through WPF's
        /// ColorConverter and unboxes the result to Color. Text the converter rejects throws back
        /// to the caller. For example, "#121212" becomes an opaque color with all three channels at
        /// 0x12.
        /// </summary>
        private static Color ConvertToColor(string hexColor)
        {
            return (Color)ColorConverter.ConvertFromString(hexColor);
        }

        /// <summary>
        /// Switches Telerik controls to the Windows 11 theme and fills its static palette. The
        /// accent states come from the theme palette; every other property gets a fixed per-mode
        /// value. The method is public and catches its own errors, so a failure here is logged and
        /// ApplyTheme still goes on to the icon styles and title bars.
        /// </summary>
        public static void ConfigureTelerikPalette(ThemePalette palette, ThemeMode mode)
        {
            try
            {
                // Setze Windows11Theme
                Telerik.Windows.Controls.StyleManager.ApplicationTheme = new Windows11Theme();

                // Konvertiere die Hex-Farben zu Colors
                var primaryColor = ConvertToColor(palette.PrimaryColor);
                var primaryLightColor = ConvertToColor(palette.PrimaryLightColor);
                var primaryDarkColor = ConvertToColor(palette.PrimaryDarkColor);
                var accentColor = ConvertToColor(palette.AccentColor);

                // *** VOLLSTÄNDIGE PALETTE-KONFIGURATION ***

                // Accent-Farben setzen
                Windows11Palette.Palette.AccentColor = primaryColor;
                // Hover uses the palette's light variant and pressed uses the dark variant. The
                // resting and selected accent both use the plain primary color.
                Windows11Palette.Palette.AccentMouseOverColor = primaryLightColor;
                Windows11Palette.Palette.AccentPressedColor = primaryDarkColor;
                Windows11Palette.Palette.AccentSelectedColor = primaryColor;

                // These are ARGB values with alpha first. Stop 1 is white at alpha 0x14 (20 of
                // 255, about 8% opacity), and stop 2 is black at alpha 0x66 (102 of 255, 40%).
                Windows11Palette.Palette.AccentControlBorderGradientStop1Color = Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF);
                Windows11Palette.Palette.AccentControlBorderGradientStop2Color = Color.FromArgb(0x66, 0x00, 0x00, 0x00);
                Windows11Palette.Palette.AccentControlForegroundColor = Color.FromRgb(0xFF, 0xFF, 0xFF);
                Windows11Palette.Palette.FocusColor = primaryColor;
                Windows11Palette.Palette.FocusInnerColor = Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF);
                Windows11Palette.Palette.ValidationColor = Color.FromRgb(0xF4, 0x43, 0x36);

                // Light/Dark Mode spezifische Konfiguration
                if (mode == ThemeMode.Dark)
                {
                    // Mouse Over und Pressed Background-Farben
                    Windows11Palette.Palette.MouseOverBackgroundColor = Color.FromRgb(0x2D, 0x2D, 0x2D);
                    Windows11Palette.Palette.PressedBackgroundColor = Color.FromRgb(0x23, 0x23, 0x23);
                    Windows11Palette.Palette.SelectedColor = Color.FromRgb(0x28, 0x28, 0x28);
                    Windows11Palette.Palette.SelectedMouseOverColor = Color.FromRgb(0x32, 0x32, 0x32);
                    Windows11Palette.Palette.SelectedUnfocusedColor = Color.FromRgb(0x26, 0x26, 0x26);

                    // Primary Background-Farben
                    Windows11Palette.Palette.PrimaryBackgroundColor = Color.FromArgb(0xB3, 0x1E, 0x1E, 0x1E);
                    // The PrimaryBackgroundColor set just above has the same RGB at alpha 0xB3
                    // (179 of 255, about 70% opaque). This solid variant is fully opaque.
                    Windows11Palette.Palette.PrimarySolidBackgroundColor = Color.FromRgb(0x1E, 0x1E, 0x1E);
                    Windows11Palette.Palette.PrimaryBorderColor = Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF);
                    Windows11Palette.Palette.PrimarySolidBorderColor = Color.FromRgb(0x3A, 0x3A, 0x3A);
                    Windows11Palette.Palette.PrimaryForegroundColor = Color.FromRgb(0xFF, 0xFF, 0xFF);

                    // Background-Farben
                    Windows11Palette.Palette.AlternativeColor = Color.FromRgb(0x25, 0x25, 0x25);
                    Windows11Palette.Palette.OverlayColor = Color.FromRgb(0x2A, 0x2A, 0x2A);

                    // Icon-Farben
                    Windows11Palette.Palette.IconColor = Color.FromRgb(0xFF, 0xFF, 0xFF);
                    Windows11Palette.Palette.IconSecondaryColor = Color.FromRgb(0xB0, 0xB0, 0xB0);

                    // Secondary Background-Farben
                    Windows11Palette.Palette.SecondaryBackgroundColor = Color.FromRgb(0x2D, 0x2D, 0x2D);
                    Windows11Palette.Palette.SecondaryBorderColor = Color.FromArgb(0x29, 0xFF, 0xFF, 0xFF);
                    Windows11Palette.Palette.SecondaryForegroundColor = Color.FromRgb(0xB0, 0xB0, 0xB0);

                    // Tertiary Background-Farben
                    Windows11Palette.Palette.TertiaryBackgroundColor = Color.FromRgb(0x28, 0x28, 0x28);
                    Windows11Palette.Palette.TertiaryBorderColor = Color.FromRgb(0x3A, 0x3A, 0x3A);
                    Windows11Palette.Palette.TertiaryForegroundColor = Color.FromRgb(0x80, 0x80, 0x80);
                    // Dark mode tints subtle surfaces and borders with white at low alpha, where
                    // light mode uses black. Here, 0x4D is 77 of 255, about 30% opacity.
                    Windows11Palette.Palette.TertiarySmokeBackgroundColor = Color.FromArgb(0x4D, 0xFF, 0xFF, 0xFF);

                    // Button-Styling
                    Windows11Palette.Palette.ButtonBorderGradientStop1Color = Color.FromArgb(0x1E, 0xFF, 0xFF, 0xFF);
                    Windows11Palette.Palette.ButtonBorderGradientStop2Color = Color.FromArgb(0x3C, 0xFF, 0xFF, 0xFF);

                    // Input-Control-Styling
                    Windows11Palette.Palette.InputBorderGradientStop1Color = Color.FromArgb(0x1E, 0xFF, 0xFF, 0xFF);
                    Windows11Palette.Palette.InputBorderGradientStop2Color = Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF);

                    // Mouse Over-Styling
                    Windows11Palette.Palette.MouseOverBorderGradientStop1Color = Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF);
                    Windows11Palette.Palette.MouseOverBorderGradientStop2Color = Color.FromArgb(0x5A, 0xFF, 0xFF, 0xFF);

                    // Disabled States
                    Windows11Palette.Palette.DisabledBackgroundColor = Color.FromArgb(0x4D, 0x2D, 0x2D, 0x2D);
                    Windows11Palette.Palette.DisabledBorderColor = Color.FromArgb(0x1E, 0xFF, 0xFF, 0xFF);
                    Windows11Palette.Palette.DisabledForegroundColor = Color.FromRgb(0x60, 0x60, 0x60);

                    // ReadOnly Styling
                    Windows11Palette.Palette.ReadOnlyBackgroundColor = Color.FromArgb(0xE6, 0x28, 0x28, 0x28);
                    Windows11Palette.Palette.ReadOnlyBorderColor = Color.FromRgb(0x3A, 0x3A, 0x3A);

                    // Stroke & Subtle Colors
                    Windows11Palette.Palette.StrokeColor = Color.FromRgb(0x50, 0x50, 0x50);
                    Windows11Palette.Palette.SubtleColor = Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF);
                    Windows11Palette.Palette.SubtleSecondaryColor = Color.FromArgb(0x06, 0xFF, 0xFF, 0xFF);
                }
                else // Light Mode
                {
                    // Mouse Over und Pressed Background-Farben
                    Windows11Palette.Palette.MouseOverBackgroundColor = Color.FromRgb(0xF5, 0xF5, 0xF5);
                    // This branch mirrors the dark branch: every palette property set there is set
                    // here too, so each mode switch overwrites all of them. A property set in only
                    // one branch would keep its value from the previously applied mode.
                    Windows11Palette.Palette.PressedBackgroundColor = Color.FromRgb(0xEE, 0xEE, 0xEE);
                    Windows11Palette.Palette.SelectedColor = Color.FromRgb(0xF0, 0xF0, 0xF0);
                    Windows11Palette.Palette.SelectedMouseOverColor = Color.FromRgb(0xE6, 0xE6, 0xE6);
                    Windows11Palette.Palette.SelectedUnfocusedColor = Color.FromRgb(0xF8, 0xF8, 0xF8);

                    // Primary Background-Farben
                    Windows11Palette.Palette.PrimaryBackgroundColor = Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF);
                    Windows11Palette.Palette.PrimarySolidBackgroundColor = Color.FromRgb(0xFF, 0xFF, 0xFF);
                    Windows11Palette.Palette.PrimaryBorderColor = Color.FromArgb(0x0F, 0x00, 0x00, 0x00);
                    Windows11Palette.Palette.PrimarySolidBorderColor = Color.FromRgb(0xEC, 0xEC, 0xEC);
                    Windows11Palette.Palette.PrimaryForegroundColor = Color.FromRgb(0x21, 0x21, 0x21);

                    // Background-Farben
                    Windows11Palette.Palette.AlternativeColor = Color.FromRgb(0xFA, 0xFA, 0xFA);
                    Windows11Palette.Palette.OverlayColor = Color.FromRgb(0xFB, 0xFB, 0xFB);

                    // Icon-Farben
                    Windows11Palette.Palette.IconColor = Color.FromRgb(0x21, 0x21, 0x21);
                    Windows11Palette.Palette.IconSecondaryColor = Color.FromRgb(0x42, 0x42, 0x42);

                    // Secondary Background-Farben
                    Windows11Palette.Palette.SecondaryBackgroundColor = Color.FromRgb(0xEE, 0xEE, 0xEE);
                    Windows11Palette.Palette.SecondaryBorderColor = Color.FromArgb(0x29, 0x00, 0x00, 0x00);
                    Windows11Palette.Palette.SecondaryForegroundColor = Color.FromRgb(0x42, 0x42, 0x42);

                    // Tertiary Background-Farben
                    Windows11Palette.Palette.TertiaryBackgroundColor = Color.FromRgb(0xF9, 0xF9, 0xF9);
                    Windows11Palette.Palette.TertiaryBorderColor = Color.FromRgb(0xEB, 0xEB, 0xEB);
                    Windows11Palette.Palette.TertiaryForegroundColor = Color.FromRgb(0x66, 0x66, 0x66);
                    Windows11Palette.Palette.TertiarySmokeBackgroundColor = Color.FromArgb(0x4D, 0x00, 0x00, 0x00);

                    // Button-Styling
                    Windows11Palette.Palette.ButtonBorderGradientStop1Color = Color.FromArgb(0x0E, 0x00, 0x00, 0x00);
                    Windows11Palette.Palette.ButtonBorderGradientStop2Color = Color.FromArgb(0x29, 0x00, 0x00, 0x00);

                    // Input-Control-Styling
                    Windows11Palette.Palette.InputBorderGradientStop1Color = Color.FromArgb(0x0F, 0x00, 0x00, 0x00);
                    Windows11Palette.Palette.InputBorderGradientStop2Color = Color.FromArgb(0x72, 0x00, 0x00, 0x00);

                    // Mouse Over-Styling
                    Windows11Palette.Palette.MouseOverBorderGradientStop1Color = Color.FromArgb(0x0F, 0x00, 0x00, 0x00);
                    Windows11Palette.Palette.MouseOverBorderGradientStop2Color = Color.FromArgb(0x71, 0x00, 0x00, 0x00);

                    // Disabled States
                    Windows11Palette.Palette.DisabledBackgroundColor = Color.FromArgb(0x4D, 0xF9, 0xF9, 0xF9);
                    Windows11Palette.Palette.DisabledBorderColor = Color.FromArgb(0x0F, 0x00, 0x00, 0x00);
                    Windows11Palette.Palette.DisabledForegroundColor = Color.FromRgb(0xBD, 0xBD, 0xBD);

                    // ReadOnly Styling
                    Windows11Palette.Palette.ReadOnlyBackgroundColor = Color.FromArgb(0xE6, 0xF6, 0xF6, 0xF6);
                    Windows11Palette.Palette.ReadOnlyBorderColor = Color.FromRgb(0xEB, 0xEB, 0xEB);

                    // Stroke & Subtle Colors
                    Windows11Palette.Palette.StrokeColor = Color.FromRgb(0xC4, 0xC4, 0xC4);
                    Windows11Palette.Palette.SubtleColor = Color.FromArgb(0x0A, 0x00, 0x00, 0x00);
                    Windows11Palette.Palette.SubtleSecondaryColor = Color.FromArgb(0x06, 0x00, 0x00, 0x00);
                }

                // Turned off after the accent colors are assigned, so the palette values set above
                // are used rather than an accent taken from the operating system.
                Windows11Palette.Palette.UseSystemAccentColor = false;

                Log.Information($"Telerik Palette konfiguriert: '{palette.Name}' ({mode})");
            }
            catch (Exception ex)
            {
                // Errors here are only logged, and ApplyTheme continues with the icon styles and
                // title bars.
                Log.Error(ex, "Fehler beim Konfigurieren der Telerik Palette");
            }
        }

        /// <summary>
        /// Aktualisiert die Windows Title Bar für alle offenen Fenster basierend auf dem aktuellen Theme-Modus.
        /// </summary>
        private static void UpdateWindowTitleBar(ThemeMode mode)
        {
            try
            {
                bool isDark = mode == ThemeMode.Dark;

                // Aktualisiere alle offenen Fenster
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // This loop runs inside Dispatcher.Invoke, which executes the delegate
                    // synchronously on the UI thread, because Window objects and
                    // Application.Current.Windows may only be used from that thread.
                    foreach (Window window in Application.Current.Windows)
                    {
                        // Windows that have not finished loading are skipped. A window that loads
                        // after this call is therefore not updated by this loop.
                        if (window != null && window.IsLoaded)
                        {
                            // Each window gets its own try block, so one failing window does not
                            // stop the rest. Such failures are logged only at Debug level.
                            try
                            {
                                WindowHelper.SetDarkTitleBar(window, isDark);
                                Log.Debug("Title bar updated for window: {WindowType}", window.GetType().Name);
                            }
                            catch (Exception ex)
                            {
                                Log.Debug(ex, "Failed to update title bar for window: {WindowType}", window.GetType().Name);
                            }
                        }
                    }
                });

                Log.Information("Windows Title Bars updated to {Mode} for all open windows", isDark ? "Dark" : "Light");
            }
            catch (Exception ex)
            {
                // Reached only by errors outside the per-window handler, for example from the
                // dispatcher call or from enumerating the window collection.
                Log.Warning(ex, "Failed to update Windows Title Bars (not supported on this OS version)");
            }
        }

        /// <summary>
        /// A stricter parser than ConvertToColor. It accepts exactly 6 or 8 hex digits, with one
        /// optional leading '#' and optional surrounding whitespace, and rejects anything else with
        /// an exception that names the first bad character.
        /// </summary>
        private static Brush CreateBrushFromHex(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                throw new ArgumentException("Der Hex-String darf nicht leer sein.", nameof(hex));

            // Whitespace is trimmed before the '#' check, so " #FF0000 " is accepted. Only one '#'
            // is removed, so "##FF0000" leaves 7 characters and fails the length check.
            string cleanHex = hex.Trim();
            if (cleanHex.StartsWith("#"))
                cleanHex = cleanHex.Substring(1);

            if (cleanHex.Length != 6 && cleanHex.Length != 8)
                throw new FormatException($"Ungültige Länge: '{hex}'. Erwarte 6 (RRGGBB) oder 8 (AARRGGBB) Hex-Zeichen (ohne '#').");

            // Every character is checked before parsing, so byte.Parse only sees valid digit
            // pairs. Two hex digits always fit in a byte, because FF is 255. Positions in the
            // error message are 1-based.
            for (int i = 0; i < cleanHex.Length; i++)
            {
                char c = cleanHex[i];
                bool isHex =
                    (c >= '0' && c <= '9') ||
                    (c >= 'A' && c <= 'F') ||
                    (c >= 'a' && c <= 'f');

                if (!isHex)
                    throw new FormatException($"Ungültiges Zeichen '{c}' an Position {i + 1} im Hex-String.");
            }

            byte a, r, g, b;

            // Six digits mean RRGGBB at full opacity; eight digits mean AARRGGBB with alpha first.
            // For example, "80FF0000" gives a=128, r=255, g=0, b=0, a half-transparent red, while
            // "FF0000" gives a=255 with the same RGB.
            if (cleanHex.Length == 6)
            {
                a = 0xFF;
                r = byte.Parse(cleanHex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                g = byte.Parse(cleanHex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                b = byte.Parse(cleanHex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            }
            else
            {
                a = byte.Parse(cleanHex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                r = byte.Parse(cleanHex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                g = byte.Parse(cleanHex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                b = byte.Parse(cleanHex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
            }

            return new SolidColorBrush(Color.FromArgb(a, r, g, b));
        }

        // NEUE METHODE: FontAwesome Styles mit PrimaryBrush erstellen
        public static void CreateFontAwesomeStyles(string primaryColorHex)
        {
            // The color is not fixed when the styles are built. Both styles bind PrimaryColor to
            // the PrimaryBrush key through a DynamicResource, so icons follow every later
            // replacement of that brush. The hex argument appears only in the log messages.
            try
            {
                // FontAwesome ImageAwesome Style mit DynamicResource PrimaryBrush erstellen
                var imageAwesomeStyle = new Style(typeof(ImageAwesome));
                imageAwesomeStyle.Setters.Add(new Setter(ImageAwesome.PrimaryColorProperty, new DynamicResourceExtension("PrimaryBrush")));
                imageAwesomeStyle.Setters.Add(new Setter(ImageAwesome.WidthProperty, 16.0));
                imageAwesomeStyle.Setters.Add(new Setter(ImageAwesome.HeightProperty, 16.0));
                imageAwesomeStyle.Setters.Add(new Setter(ImageAwesome.VerticalAlignmentProperty, VerticalAlignment.Center));
                imageAwesomeStyle.Setters.Add(new Setter(ImageAwesome.HorizontalAlignmentProperty, HorizontalAlignment.Center));

                // Ribbon Icon Style für größere Icons mit DynamicResource PrimaryBrush erstellen
                var ribbonIconStyle = new Style(typeof(ImageAwesome));
                // This style differs from the one above only in its 24-unit size instead of 16.
                // Like that style, it takes its color from the PrimaryBrush key.
                ribbonIconStyle.Setters.Add(new Setter(ImageAwesome.PrimaryColorProperty, new DynamicResourceExtension("PrimaryBrush")));
                ribbonIconStyle.Setters.Add(new Setter(ImageAwesome.WidthProperty, 24.0));
                ribbonIconStyle.Setters.Add(new Setter(ImageAwesome.HeightProperty, 24.0));
                ribbonIconStyle.Setters.Add(new Setter(ImageAwesome.VerticalAlignmentProperty, VerticalAlignment.Center));
                ribbonIconStyle.Setters.Add(new Setter(ImageAwesome.HorizontalAlignmentProperty, HorizontalAlignment.Center));

                // Styles im Application Resources überschreiben
                Application.Current.Resources[typeof(ImageAwesome)] = imageAwesomeStyle;
                // The first style is stored with the type itself as its key, which makes it the
                // implicit style for ImageAwesome elements that set no Style of their own. This
                // second style applies only where an element refers to the RibbonIconStyle key.
                Application.Current.Resources["RibbonIconStyle"] = ribbonIconStyle;

                Log.Information($"FontAwesome styles mit DynamicResource PrimaryBrush ersetzt für Theme: {primaryColorHex}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Fehler beim Aktualisieren der FontAwesome-Styles mit PrimaryColor: {primaryColorHex}");
            }
        }

        /// <summary>
        /// Infers the active theme from the PrimaryColor resource alone. Any exception, a missing
        /// or non-Color entry, or a color that matches no palette all lead to AppTheme.Default.
        /// </summary>
        public static AppTheme GetCurrentTheme()
        {
            try
            {
                // Versuche das aktuelle Theme aus der PrimaryColor zu bestimmen
                if (Application.Current.Resources["PrimaryColor"] is Color primaryColor)
                {
                    // Color.ToString yields "#AARRGGBB" text such as "#FF336699". A palette
                    // therefore matches only when its PrimaryColor string uses that 8-digit form,
                    // compared without regard to letter case.
                    string primaryHex = primaryColor.ToString();

                    // Returns the first palette whose primary color matches, so two themes that
                    // share one primary color cannot be told apart and the one enumerated first
                    // wins.
                    foreach (var theme in ThemeDefinitions.Themes)
                    {
                        if (string.Equals(theme.Value.PrimaryColor, primaryHex, StringComparison.OrdinalIgnoreCase))
                        {
                            return theme.Key;
                        }
                    }
                }
            }
            catch
            {
            }

            return AppTheme.Default; // Fallback
        }
    }
}
