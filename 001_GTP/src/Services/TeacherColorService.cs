using System;
using System.Collections.Generic;
using System.Linq;

namespace GTP.Services;

/// <summary>
/// Service for managing teacher color assignment and retrieval.
/// Ensures unique color assignment among teachers.
/// </summary>
public class TeacherColorService
{
    /// <summary>
    /// Predefined set of distinct, accessible colors for teachers.
    /// These colors are chosen to be visually distinct and work well for color-blind users.
    /// </summary>
    private static readonly List<string> PredefinedColors = new()
    {
        // Primary colors
        "#FF0000", "#00FF00", "#0000FF", "#FFFF00", "#FF00FF", "#00FFFF",
        // Secondary colors
        "#FFA500", "#800080", "#FF1493", "#32CD32", "#4169E1", "#FFD700",
        // Additional accessible colors
        "#DC143C", "#228B22", "#4B0082", "#FF4500", "#8B0000", "#006400",
        "#000080", "#B8860B", "#8B008B", "#008B8B", "#FF8C00", "#9400D3",
        "#2E8B57", "#CD853F", "#5F9EA0", "#D2691E", "#BC8F8F", "#708090",
        "#20B2AA", "#DA70D6"
    };

    /// <summary>
    /// Gets a random color from the predefined set.
    /// </summary>
    public string GetRandomColor()
    {
        // A new Random per call; the index range is 0 to Count-1, matching the list.
        var random = new Random();
        return PredefinedColors[random.Next(PredefinedColors.Count)];
    }

    /// <summary>
    /// Gets an available color that's not currently used by other teachers.
    /// </summary>
    /// <param name="existingColors">Colors currently assigned to other teachers</param>
    public string GetAvailableColor(IEnumerable<string> existingColors)
    {
        // Entries are compared upper-case, so "#ff0000" and "#FF0000" count as the same colour;
        // null or empty entries are ignored.
        existingColors ??= Enumerable.Empty<string>();

        // First, try to find a color not currently in use
        var usedColors = existingColors.Where(c => !string.IsNullOrEmpty(c)).Select(c => c.ToUpperInvariant()).ToHashSet();

        // Returns the first unused colour in list order, so assignment is deterministic until the
        // list runs out.
        foreach (var color in PredefinedColors)
        {
            if (!usedColors.Contains(color.ToUpperInvariant()))
            {
                return color;
            }
        }

        // If all colors are used, return a random one (with some reuse)
        var random = new Random();
        // With all colours taken, a repeat is picked at random.
        return PredefinedColors[random.Next(PredefinedColors.Count)];
    }

    /// <summary>
    /// Determines the best text color (dark or light) for a given background color
    /// to ensure accessibility standards.
    /// </summary>
    public string GetContrastingColor(string backgroundColor)
    {
        if (string.IsNullOrEmpty(backgroundColor))
            return "#333333"; // Default dark gray

        // Unparseable input, such as a three-digit hex or a named colour, throws in ParseHexColor
        // and ends in the fallback.
        try
        {
            // Convert hex to RGB
            var (r, g, b) = ParseHexColor(backgroundColor);

            // Calculate luminance using ITU-R BT.709 formula
            var luminance = CalculateLuminance(r, g, b);

            // Return darker text for lighter backgrounds, lighter text for darker backgrounds
            return luminance > 0.5 ? DarkenColor((r, g, b), 0.4) : LightenColor((r, g, b), 0.6);
        }
        catch
        {
            // Fallback to dark gray if parsing fails
            return "#333333";
        }
    }

    /// <summary>
    /// Gets a lighter version of the color for badge backgrounds with sufficient contrast.
    /// </summary>
    public (string backgroundColor, string textColor) GetBadgeColors(string teacherColor)
    {
        if (string.IsNullOrEmpty(teacherColor))
            return ("#F0F0F0", "#666666"); // Light gray background, dark gray text

        try
        {
            // Example: "#FF0000" gives background "#FFE5E5" and text "#B20000".
            var (r, g, b) = ParseHexColor(teacherColor);

            // Create a pastel version (90% lighter) for background
            var pastelBackground = LightenColor((r, g, b), 0.9);

            // Create a deRk version for text ensuring good contrast
            var darkText = DarkenColor((r, g, b), 0.3);

            return (pastelBackground, darkText);
        }
        catch
        {
            return ("#F0F0F0", "#666666"); // Fallback colors
        }
    }

    /// <summary>
    /// Colour shown on the teacher's chip: the stored colour, or the default grey when none is set.
    /// </summary>
    public static string ResolveChipColor(string? color) =>
        string.IsNullOrEmpty(color) ? "#6C757D" : color;

    #region Private Helper Methods

    private (byte r, byte g, byte b) ParseHexColor(string hexColor)
    {
        // Only one leading-hash form is handled; after trimming exactly six hex digits are
        // required.
        hexColor = hexColor.TrimStart('#');

        if (hexColor.Length == 6)
        {
            return (
                Convert.ToByte(hexColor.Substring(0, 2), 16),
                Convert.ToByte(hexColor.Substring(2, 2), 16),
                Convert.ToByte(hexColor.Substring(4, 2), 16)
            );
        }

        throw new ArgumentException("Invalid hex color format");
    }

    private double CalculateLuminance(byte r, byte g, byte b)
    {
        // Convert to linear RGB
        var rLinear = LinearizeColorComponent(r / 255.0);
        var gLinear = LinearizeColorComponent(g / 255.0);
        var bLinear = LinearizeColorComponent(b / 255.0);

        // Calculate relative luminance using ITU-R BT.709 coefficients
        return 0.2126 * rLinear + 0.7152 * gLinear + 0.0722 * bLinear;
    }

    private double LinearizeColorComponent(double component)
    {
        // Values are first scaled from 0-255 to 0-1; at or below the threshold the curve is
        // linear, above it a power of 2.4.
        return component <= 0.03928
            ? component / 12.92
            : Math.Pow((component + 0.055) / 1.055, 2.4);
    }

    private string DarkenColor((byte r, byte g, byte b) color, double factor)
    {
        // Casting truncates, so results round down; factor stays between 0 and 1 for the callers
        // here, which keeps channels in 0-255.
        var darkenedR = Math.Max(0, (int)(color.r * (1.0 - factor)));
        var darkenedG = Math.Max(0, (int)(color.g * (1.0 - factor)));
        var darkenedB = Math.Max(0, (int)(color.b * (1.0 - factor)));

        return $"#{darkenedR:X2}{darkenedG:X2}{darkenedB:X2}";
    }

    private string LightenColor((byte r, byte g, byte b) color, double factor)
    {
        // Each channel moves the given fraction of the way toward 255; factor 1 would give white.
        var lightenedR = Math.Min(255, (int)(color.r + (255 - color.r) * factor));
        var lightenedG = Math.Min(255, (int)(color.g + (255 - color.g) * factor));
        var lightenedB = Math.Min(255, (int)(color.b + (255 - color.b) * factor));

        return $"#{lightenedR:X2}{lightenedG:X2}{lightenedB:X2}";
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets the count of available predefined colors.
    /// </summary>
    public int AvailableColorsCount => PredefinedColors.Count;

    /// <summary>
    /// Gets all available predefined colors.
    /// </summary>
    public IReadOnlyList<string> GetAllAvailableColors() => PredefinedColors.AsReadOnly();

    #endregion
}
