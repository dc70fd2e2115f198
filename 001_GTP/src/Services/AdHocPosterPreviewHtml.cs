/*
 * Turns a list of ad-hoc offerings into one self-contained HTML page that previews the daily
 * poster for a single date. Build maps the date to a school weekday with DayFromDate and keeps
 * only the public offerings of that weekday, sorted by start time and then acronym. It also counts
 * public offerings of other weekdays and non-public ones of this weekday for the hint list. It
 * then shows a weekend status card, an empty-day status card or a grid of tiles, and every
 * user-supplied text goes through Encode before it is inlined. NextPreviewDates and ShortName are
 * separate helpers for listing and labelling candidate dates.
 */
using System.Globalization;
using System.Net;
using System.Text;
using GTP.Entities;
using GTP.Types;

namespace GTP.Services;

/// <summary>
/// Baut eine druckbare Offline-Vorschau fuer das Tagesposter. Bewusst <b>unabhaengig</b> von
/// <see cref="AdHocPosterHtmlService"/>, damit Aenderungen am Veroeffentlichungs-Poster diese Vorschau nicht
/// mitaendern. Abgespeckt auf das Wesentliche.
/// </summary>
public static class AdHocPosterPreviewHtml
{
    /// <summary>
    /// Used only when an offering has no emoji of its own; EmojiFor picks an entry from the
    /// offering id, so the same offering gets the same symbol in every preview.
    /// </summary>
    private static readonly string[] FallbackEmojis =
        ["⚽", "🎨", "🎲", "📚", "🎵", "🤸", "🧩", "🌳", "🏀", "🎭", "🧪", "🍪", "🏓", "🎮", "🦋", "🛠\uFE0F"];

    /// <summary>
    /// Inlined into the style element of the page so it needs no external files; the print media
    /// rule hides the yellow preview bar, the footer and the spot badges, and switches header text
    /// to dark on white paper.
    /// </summary>
    private const string Css = """

            html,body{margin:0;height:100%;font-family:'Segoe UI',Tahoma,Geneva,Verdana,sans-serif;background:linear-gradient(135deg,#6a82b8 0%,#8ba3c7 100%);color:#333}
            .tagesposter-preview{display:flex;flex-direction:column;min-height:100vh}
            .preview-chrome{display:flex;flex-wrap:wrap;align-items:center;gap:8px 14px;padding:8px 16px;background:#fff8e1;border-bottom:2px solid #f9a825;color:#5d4037}
            .preview-badge{background:#f9a825;color:#3e2723;font-weight:800;letter-spacing:.04em;text-transform:uppercase;font-size:.75rem;border-radius:999px;padding:3px 10px}
            .preview-chrome-text{flex:1 1 220px;margin:0;font-weight:600}
            .preview-hints{flex:1 1 100%;margin:0;padding:0;list-style:none;font-size:.82rem;color:#6d4c41}
            .poster{flex:1;padding:16px 24px}
            .poster-header{text-align:center;color:#fff;margin-bottom:12px}
            .poster-sun{font-size:2.4rem}
            .poster-title{font-size:2.2rem;margin:0 0 10px;text-shadow:0 2px 8px rgba(0,0,0,.15)}
            .poster-date{display:inline-block;background:rgba(255,255,255,.25);border-radius:999px;padding:6px 22px;font-weight:600}
            .poster-school{margin-top:8px}
            .poster-claim,.poster-hint{text-align:center;color:#fff;font-weight:600;text-shadow:0 2px 6px rgba(0,0,0,.15)}
            .poster-grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(200px,1fr));gap:14px;margin:16px 0}
            .poster-tile{display:flex;flex-direction:column;align-items:center;gap:6px;background:#fff;border:3px solid #e0e6f8;border-radius:16px;padding:16px 14px;text-align:center;min-height:8rem;box-shadow:0 8px 20px rgba(0,0,0,.18)}
            .tile-emoji{font-size:2.2rem}
            .tile-name{font-size:1.15rem;font-weight:700}
            .tile-info{color:#667eea;font-weight:600}
            .tile-detail{color:#777}
            .tile-spots{margin-top:auto;background:#f0f6ee;border-radius:999px;padding:3px 10px;color:#2e7d32;font-weight:700}
            .poster-footer{text-align:center;color:rgba(255,255,255,.85);margin-top:16px}
            .poster-status{background:#fff;border-radius:24px;box-shadow:0 10px 30px rgba(0,0,0,.2);text-align:center;padding:40px 30px;margin:30px auto;max-width:700px}
            .status-emoji{font-size:5em}
            .status-title{font-size:2em;font-weight:700;margin:12px 0}
            .status-text{font-size:1.3em;color:#555}
            @media print{.preview-chrome,.poster-footer,.tile-spots{display:none}body{background:#fff}.poster-header,.poster-claim,.poster-hint{color:#333;text-shadow:none}.poster-title{color:#4a5fb8}.poster-date{background:none;border:2px solid #4a5fb8;color:#4a5fb8}}

            """;

    /// <summary>
    /// Baut die komplette Vorschau-HTML fuer ein beliebiges Datum — strikt nach dem dortigen Wochentag.
    /// </summary>
    public static string Build(IEnumerable<AdHocOffering> offerings, string? schoolName, DateTime previewDate)
    {
        // A null sequence is treated like an empty one, which on a weekday leads to the "no
        // offers" status card.
        var all = offerings?.ToList() ?? [];
        // Drops the time of day so the comparison with DateTime.Today matches whole days; a
        // preview built in the afternoon for the current date still counts as today.
        previewDate = previewDate.Date;
        var today = DateTime.Today;
        var selectedDay = DayFromDate(previewDate);
        var isToday = previewDate == today;

        // Fixed German culture, independent of the machine settings, so weekday names and dateText
        // come out in German, e.g. "Montag, dd.MM.yyyy".
        var germanCulture = CultureInfo.GetCultureInfo("de-DE");
        var dayWord = previewDate.ToString("dddd", germanCulture);
        // dayWhen feeds sentences such as "erscheint am Montag nicht", and dayPhrase feeds
        // "Angebote für Montag"; both collapse to "heute" when the preview date is today.
        var dayWhen = isToday ? "heute" : $"am {dayWord}";
        var dayPhrase = isToday ? "heute" : $"für {dayWord}";
        var dateText = previewDate.ToString("dddd, dd.MM.yyyy", germanCulture);
        var encodedSchool = Encode(schoolName);

        // Nur oeffentliche, am ausgewaehlten Wochentag eingetragene Angebote.
        var visible = selectedDay.HasValue
            ? all.Where(o => o.IsPublic && o.Day == selectedDay.Value)
                 .OrderBy(o => o.StartTime)
                 .ThenBy(o => o.Acronym, StringComparer.OrdinalIgnoreCase)
                 .ToList()
            : new List<AdHocOffering>();

        // On a weekend selectedDay is null, so every public offering counts as hidden away and no
        // private ones are counted. Example: 3 public Monday offerings, 2 public Tuesday offerings
        // and 1 non-public Monday offering, previewed for a Monday, give 3 visible tiles,
        // hiddenAway 2 and hiddenPrivate 1.
        var hiddenAway = selectedDay.HasValue
            ? all.Count(o => o.IsPublic && o.Day != selectedDay.Value)
            : all.Count(o => o.IsPublic);
        var hiddenPrivate = selectedDay.HasValue
            ? all.Count(o => !o.IsPublic && o.Day == selectedDay.Value)
            : 0;

        // Each hint is one li whose wording switches between singular and plural on a count of
        // exactly 1; the ul is only emitted when at least one hint was appended.
        var hints = new StringBuilder();
        if (hiddenAway > 0)
        {
            hints.Append("<li>").Append(hiddenAway)
                .Append(hiddenAway == 1
                    ? $" weiteres öffentliches Angebot gilt an anderen Wochentagen und erscheint {dayWhen} nicht."
                    : $" weitere öffentliche Angebote gelten an anderen Wochentagen und erscheinen {dayWhen} nicht.")
                .Append("</li>");
        }
        if (hiddenPrivate > 0)
        {
            hints.Append("<li>").Append(hiddenPrivate)
                .Append(hiddenPrivate == 1
                    ? $" Angebot {dayPhrase} ist nicht öffentlich (kein Haken „Öffentlich“) und fehlt deshalb."
                    : $" Angebote {dayPhrase} sind nicht öffentlich (kein Haken „Öffentlich“) und fehlen deshalb.")
                .Append("</li>");
        }

        string body;
        // The weekend check comes first so that a Saturday or Sunday never shows the advice to
        // create offers, which only makes sense for a school day.
        if (selectedDay is null)
        {
            // Samstag/Sonntag: kein Schultag, kein Tagesposter.
            body = Status("😴", isToday ? "Heute ist kein Schultag!" : $"Am {dayWord} ist kein Schultag!", $"Am Wochenende gibt es keine Tagesangebote.");
        }
        else if (visible.Count == 0)
        {
            body = Status("📭", isToday ? "Heute gibt es keine Tagesangebote" : $"Am {dayWord} gibt es keine Tagesangebote", $"Legen Sie öffentliche Tagesangebote für {dayWord} an und setzen Sie den Haken „Öffentlich (Tageswahl)“.");
        }
        else
        {
            var builder = new StringBuilder();
            foreach (var o in visible)
            {
                // Falls back to the acronym when the name is blank; the time, room and teacher
                // lines below are only added when non-blank, so tiles can differ in height.
                var name = string.IsNullOrWhiteSpace(o.Name) ? o.Acronym : o.Name;
                // FullName is preferred and Name is the fallback; a null Teacher leaves teacher
                // null and the teacher line is skipped.
                var teacher = o.Teacher?.FullName ?? o.Teacher?.Name;

                builder.Append("<div class=\"poster-tile\">");
                builder.Append("<span class=\"tile-emoji\">").Append(Encode(EmojiFor(o))).Append("</span>");
                builder.Append("<span class=\"tile-name\">").Append(Encode(name)).Append("</span>");
                if (!string.IsNullOrWhiteSpace(o.TimeRange))
                    builder.Append("<span class=\"tile-info\">🕐 ").Append(Encode(o.TimeRange)).Append(" Uhr</span>");
                if (!string.IsNullOrWhiteSpace(o.Room))
                    builder.Append("<span class=\"tile-detail\">🚪 Raum ").Append(Encode(o.Room)).Append("</span>");
                if (!string.IsNullOrWhiteSpace(teacher))
                    builder.Append("<span class=\"tile-detail\">🧑\u200D🏫 ").Append(Encode(teacher)).Append("</span>");
                // The pattern matches only a non-null value above zero, so null or 0 shows no
                // badge; the badge prints MaxParticipants as it stands.
                if (o.MaxParticipants is > 0)
                    builder.Append("<span class=\"tile-spots\">Noch ").Append(o.MaxParticipants.Value).Append(" Plätze frei</span>");
                builder.Append("</div>");
            }

            // dayWhen is built only from fixed text and the culture's weekday name, so it is
            // inlined without Encode; the tile markup in builder was already encoded piece by
            // piece.
            body = "<p class=\"poster-claim\">Was möchtest du " + dayWhen + " machen? Such dir etwas aus! 🎒</p>"
                 + "<div class=\"poster-grid\">" + builder + "</div>"
                 + "<p class=\"poster-hint\">📱 Scanne deinen QR-Code und wähle dein Angebot!</p>";
        }

        // The $$ raw string keeps the single braces of the markup literal, and only double-brace
        // holes are filled; the school paragraph is omitted when the encoded school name is blank.
        return $$"""
            <!DOCTYPE html><html lang="de"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1"><title>Tagesposter-Vorschau</title><style>{{Css}}</style></head><body><div class="tagesposter-preview"><div class="preview-chrome"><span class="preview-badge">Vorschau</span><p class="preview-chrome-text">So würde das Tagesposter {{dayWhen}} aussehen, wenn Sie jetzt veröffentlichen.</p>{{(hints.Length > 0 ? "<ul class=\"preview-hints\">" + hints + "</ul>" : "")}}</div><div class="poster"><header class="poster-header"><div class="poster-sun">🌞</div><h1 class="poster-title">Unsere Tagesangebote</h1><div class="poster-date">{{Encode(dateText)}}</div>{{(string.IsNullOrWhiteSpace(encodedSchool) ? "" : "<p class=\"poster-school\">" + encodedSchool + "</p>")}}</header>{{body}}<footer class="poster-footer">Das ist eine Vorschau aus Ihren gespeicherten Tagesangeboten – noch nicht das live geschaltete Poster.</footer></div></div></body></html>
            """;
    }

    /// <summary>Wandelt ein Kalenderdatum in den <see cref="Day"/>-Wochentag; <c>null</c> am Wochenende.</summary>
    public static Day? DayFromDate(DateTime date) => date.DayOfWeek switch
    {
        DayOfWeek.Monday => Day.MONDAY,
        DayOfWeek.Tuesday => Day.TUESDAY,
        DayOfWeek.Wednesday => Day.WEDNESDAY,
        DayOfWeek.Thursday => Day.THURSDAY,
        DayOfWeek.Friday => Day.FRIDAY,
        _ => null,
    };

    /// <summary>Die naechsten N Schultage beginnend mit <paramref name="from"/> (inklusiv, falls Schultag).</summary>
    public static IReadOnlyList<DateTime> NextPreviewDates(DateTime from, int count = 5)
    {
        // Starts at midnight of from, which is itself the first result if it is a weekday.
        // Example: from a Friday with count 5 yields that Friday and then Monday to Thursday of
        // the next week. With count 0 the loop never runs and the list is empty.
        from = from.Date;
        var result = new List<DateTime>(count);
        var d = from;
        while (result.Count < count)
        {
            if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday)
                result.Add(d);
            d = d.AddDays(1);
        }
        return result;
    }

    /// <summary>Deutsches Wochentagskuerzel (z.&#8239;B. "Mo").</summary>
    public static string ShortName(DateTime date) => date.DayOfWeek switch
    {
        DayOfWeek.Monday => "Mo",
        DayOfWeek.Tuesday => "Di",
        DayOfWeek.Wednesday => "Mi",
        DayOfWeek.Thursday => "Do",
        DayOfWeek.Friday => "Fr",
        DayOfWeek.Saturday => "Sa",
        DayOfWeek.Sunday => "So",
        _ => "?",
    };

    /// <summary>
    /// Only title and text are encoded; the emoji is inserted as given, and the callers in Build
    /// pass fixed emoji strings.
    /// </summary>
    private static string Status(string emoji, string title, string text) =>
        "<div class=\"poster-status\">"
        + $"<div class=\"status-emoji\">{emoji}</div>"
        + $"<div class=\"status-title\">{Encode(title)}</div>"
        + $"<p class=\"status-text\">{Encode(text)}</p>"
        + "</div>";

    /// <summary>
    /// The offering's own emoji wins after its surrounding whitespace is trimmed. Otherwise
    /// Math.Abs lets negative ids map as well; with 16 fallback entries, id 17 gives index 1 and id
    /// -3 gives index 3.
    /// </summary>
    private static string EmojiFor(AdHocOffering offering)
    {
        if (!string.IsNullOrWhiteSpace(offering.Emoji))
            return offering.Emoji.Trim();
        var index = Math.Abs(offering.Id) % FallbackEmojis.Length;
        return FallbackEmojis[index];
    }

    /// <summary>
    /// Null becomes an empty string, so optional fields render as nothing instead of failing;
    /// HtmlEncode escapes angle brackets, ampersands and quotes.
    /// </summary>
    private static string Encode(string? value) => WebUtility.HtmlEncode(value ?? "");
}
