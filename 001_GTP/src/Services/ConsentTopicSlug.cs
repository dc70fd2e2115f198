/*
 * Turns a topic title into a lowercase ASCII key and, if needed, appends a numeric suffix so the
 * key differs from the keys the caller passes in. Generate handles the fallback and uniqueness,
 * and Slugify does the character mapping.
 */
using System.Text;

namespace GTP.Services;

/// <summary>
/// Erzeugt stabile consentKeys aus dem Titel: Umlaute werden transliteriert, Leerzeichen und Sonderzeichen → Bindestriche
/// (mehrere in Folge werden zu einem zusammengefasst). Kollidiert der Slug mit einem vorhandenen Key, wird ein Suffix angehängt.
/// </summary>
public static class ConsentTopicSlug
{
    /// <param name="title">Neuer Titel.</param>
    /// <param name="existingKeys">Bereits verwendete consentKeys (andere Themen, ohne den bearbeiteten).</param>
    public static string Generate(string title, ICollection<string>? existingKeys)
    {
        // A title with no letters or digits, such as "!!!", slugifies to an empty string and
        // becomes "thema", which still goes through the collision check.
        var baseSlug = Slugify(title);
        if (string.IsNullOrEmpty(baseSlug))
            baseSlug = "thema";

        if (existingKeys == null || !existingKeys.Contains(baseSlug))
            return baseSlug;

        // Suffixes start at 2 and take the first free number: with "ausflug" and "ausflug-2"
        // taken, the result is "ausflug-3".
        var n = 2;
        while (existingKeys.Contains($"{baseSlug}-{n}"))
            n++;
        return $"{baseSlug}-{n}";
    }

    private static string Slugify(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return string.Empty;

        var sb = new StringBuilder();
        // Starting as true suppresses a dash for leading separators.
        var lastWasDash = true;

        // Lowercasing first lets 'Ä', 'Ö' and 'Ü' match the umlaut cases below.
        foreach (var c in title.Trim().ToLowerInvariant())
        {
            string? rep = null;
            switch (c)
            {
                case 'ä': rep = "ae"; break;
                case 'ö': rep = "oe"; break;
                case 'ü': rep = "ue"; break;
                case 'ß': rep = "ss"; break;
            }
            if (rep != null)
            {
                sb.Append(rep);
                lastWasDash = false;
                continue;
            }

            // Only ASCII letters and digits are kept; any other character, including accented
            // letters such as 'é', acts as a separator.
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                sb.Append(c);
                lastWasDash = false;
                continue;
            }

            if (!lastWasDash)
            {
                sb.Append('-');
                lastWasDash = true;
            }
        }

        // Trims the dash left by trailing separators: "Fotos & Videos!" builds "fotos-videos-" and
        // returns "fotos-videos".
        return sb.ToString().TrimEnd('-');
    }
}
