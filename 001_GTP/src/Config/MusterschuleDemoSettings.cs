namespace GTPCommon;

/// <summary>
/// Demo texts and values of the sample school ("Musterschule") that MusterschuleSettingsApplier
/// puts into the configuration.
/// </summary>
public static class MusterschuleDemoSettings
{
    /// <summary>
    /// Closing of the parent letter, the online registration letter and the cancellation notice.
    /// </summary>
    public const string LetterEnding = "Mit freundlichen Grüßen\nFranziska Meyer\nSchulleitung der Musterschule";

    /// <summary>
    /// HTML body of the parent-letter e-mail; tokens {Vorname}, {Nachname}, {Klasse}, {Angebotsliste}.
    /// </summary>
    public const string EmailParentLetterBody =
        "<p>Sehr geehrte Eltern von {Vorname} {Nachname} ({Klasse}),</p>\n" +
        "<p>im Folgenden finden Sie die Ganztagsangebote, die Ihr Kind wöchentlich wahrnimmt.</p>\n" +
        "{Angebotsliste}\n" +
        "<p>Bei Fragen erreichen Sie uns im Sekretariat der Musterschule.</p>\n" +
        "<p>Mit freundlichen Grüßen<br/>\nFranziska Meyer<br/>\nSchulleitung der Musterschule</p>";

    /// <summary>
    /// The school year of today's date; it starts on 1 August ("2025/2026" until 31 July 2026).
    /// </summary>
    public static string CurrentSchoolYear()
    {
        var today = DateTime.Today;
        int startYear = today.Month >= 8 ? today.Year : today.Year - 1;
        return $"{startYear}/{startYear + 1}";
    }
}
