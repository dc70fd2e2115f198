using PdfSharp.Fonts;

namespace GTP.Tests;

/// <summary>
/// PDFsharp 6 (MigraDoc's renderer) finds no fonts on Linux by itself; the program runs on Windows
/// and sets no resolver. Every family the documents name (Arial, Calibri, ...) is drawn with DejaVu
/// Sans here. Set once per process: call PdfFonts.Use() before rendering.
/// </summary>
internal sealed class PdfFonts : IFontResolver
{
    private const string Folder = "/usr/share/fonts/truetype/dejavu";
    private static readonly Lazy<bool> Installed = new(() =>
    {
        GlobalFontSettings.FontResolver = new PdfFonts();
        return true;
    });

    public static void Use() => _ = Installed.Value;

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
        new((bold, italic) switch
        {
            (true, true) => "DejaVuSans-BoldOblique",
            (true, false) => "DejaVuSans-Bold",
            (false, true) => "DejaVuSans-Oblique",
            _ => "DejaVuSans",
        });

    public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(Folder, faceName + ".ttf"));
}
