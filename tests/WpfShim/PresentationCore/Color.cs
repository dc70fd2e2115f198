using System.Globalization;

namespace System.Windows.Media
{
    /// <summary>An sRGB colour as the configuration stores it (#AARRGGBB).</summary>
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };

        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    /// <summary>Parses #RRGGBB and #AARRGGBB, the forms the configuration writes.</summary>
    public class ColorConverter
    {
        public static object ConvertFromString(string value)
        {
            var hex = (value ?? throw new ArgumentNullException(nameof(value))).Trim().TrimStart('#');
            if (hex.Length == 6) hex = "FF" + hex;
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
                throw new FormatException($"Token is not valid: {value}");
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }
}
