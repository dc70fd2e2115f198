// Stand-in for WPF's System.Windows.Media colour types (PresentationCore), for the test process.
using System.Globalization;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
        public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);

        /// <summary>The #AARRGGBB form WPF writes.</summary>
        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    public static class Colors
    {
        public static Color Gray => Color.FromRgb(0x80, 0x80, 0x80);
        public static Color White => Color.FromRgb(0xFF, 0xFF, 0xFF);
        public static Color Black => Color.FromRgb(0, 0, 0);
        public static Color Transparent => Color.FromArgb(0, 0xFF, 0xFF, 0xFF);
    }

    public class ColorConverter
    {
        /// <summary>Reads #RGB, #ARGB, #RRGGBB and #AARRGGBB; anything else throws FormatException.</summary>
        public static object ConvertFromString(string value)
        {
            var hex = value?.Trim() ?? throw new ArgumentNullException(nameof(value));
            // Only hex tokens are read in this stub: a named colour such as "Red", which WPF's
            // ColorConverter turns into a Color, or an "sc#" token, throws FormatException here.
            if (!hex.StartsWith('#') || !uint.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                throw new FormatException($"Token is not valid: {value}");
            return (hex.Length - 1) switch
            {
                3 => Color.FromRgb((byte)((v >> 8 & 0xF) * 17), (byte)((v >> 4 & 0xF) * 17), (byte)((v & 0xF) * 17)),
                4 => Color.FromArgb((byte)((v >> 12 & 0xF) * 17), (byte)((v >> 8 & 0xF) * 17), (byte)((v >> 4 & 0xF) * 17), (byte)((v & 0xF) * 17)),
                6 => Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v),
                8 => Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v),
                _ => throw new FormatException($"Token is not valid: {value}")
            };
        }
    }
}

namespace System.Windows
{
    public enum TextAlignment { Left, Right, Center, Justify }
}
