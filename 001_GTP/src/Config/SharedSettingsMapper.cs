/*
 * Copies the shareable settings field by field between Configuration and the AppSettings entity,
 * in both directions. ConfigurationService uses BuildAppSettingsFromConfiguration to seed or
 * overwrite the single DB row, and ApplyToConfiguration to pull that row into the live
 * configuration. Scalar fields are copied as they are. The two collections, OfferingTimes and
 * ConsentTopics, travel as JSON text columns; they are serialized compactly and read back with
 * fallbacks that never throw.
 */
using System.Text.Json;
using GTP.Config;
using GTP.Entities;
using GTP.Types;

namespace GTP.Config;

/// <summary>
/// Spiegelt die lokale <see cref="Configuration"/> und die zentrale
/// <see cref="AppSettings"/>-Entity gegenseitig. Wird vom
/// <see cref="ConfigurationService"/> während der Initialisierung und
/// immer dann gerufen, wenn die Configuration in die DB geschrieben
/// werden soll.
/// </summary>
internal static class SharedSettingsMapper
{
    /// <summary>
    /// Gives compact output for the JSON columns; the same options are passed when reading them
    /// back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    /// <summary>
    /// Every scalar is overwritten unconditionally, so a null or default value in the row replaces
    /// the local value. Only the two collections keep their local value when the stored JSON is
    /// missing or unreadable.
    /// </summary>
    public static void ApplyToConfiguration(AppSettings settings, Configuration config)
    {
        // Pflichttage / Mittagessen / Lernzeit
        config.KeyTeacherFactor = settings.KeyTeacherFactor;
        // Each field here has a twin in BuildAppSettingsFromConfiguration; a field added to only
        // one of the two methods travels in one direction only.
        config.KeyAG = settings.KeyAG;
        config.KeyLearnTime = settings.KeyLearnTime;
        config.KeyLunch = settings.KeyLunch;
        config.KeyGroup = settings.KeyGroup;
        config.FactorSpecialEducation = settings.FactorSpecialEducation;

        // SchuelerAnmeldung-Anschreiben
        config.LetterToParentsHeading = settings.LetterToParentsHeading;
        config.LetterToParentsText = settings.LetterToParentsText;
        config.LetterToParentsEnding = settings.LetterToParentsEnding;
        config.LetterToParentsFontFamily = settings.LetterToParentsFontFamily;
        config.LetterToParentsHeadingFontSize = settings.LetterToParentsHeadingFontSize;
        config.LetterToParentsContentFontSize = settings.LetterToParentsContentFontSize;
        config.LetterToParentsClosingFontSize = settings.LetterToParentsClosingFontSize;
        config.ShowOfferingTimes = settings.ShowOfferingTimes;
        config.ShowOfferingRooms = settings.ShowOfferingRooms;
        config.UseTableFormatInLetter = settings.UseTableFormatInLetter;

        // Online-Anmeldung-Anschreiben
        config.OnlineRegistrationLetterHeading = settings.OnlineRegistrationLetterHeading;
        config.OnlineRegistrationLetterIntroText = settings.OnlineRegistrationLetterIntroText;
        config.OnlineRegistrationLetterMainText = settings.OnlineRegistrationLetterMainText;
        config.OnlineRegistrationLetterClosingText = settings.OnlineRegistrationLetterClosingText;
        config.OnlineRegistrationLetterFontFamily = settings.OnlineRegistrationLetterFontFamily;
        config.OnlineRegistrationLetterHeadingFontSize = settings.OnlineRegistrationLetterHeadingFontSize;
        config.OnlineRegistrationLetterContentFontSize = settings.OnlineRegistrationLetterContentFontSize;
        config.OnlineRegistrationLetterClosingFontSize = settings.OnlineRegistrationLetterClosingFontSize;

        // Ausfall
        config.CancellationNoticeHeading = settings.CancellationNoticeHeading;
        config.CancellationNoticeText = settings.CancellationNoticeText;
        config.CancellationNoticeEnding = settings.CancellationNoticeEnding;

        // SMTP
        config.SmtpServer = settings.SmtpServer;
        config.SmtpPort = settings.SmtpPort;
        config.SmtpUsername = settings.SmtpUsername;
        config.SmtpPassword = settings.SmtpPassword;
        config.SmtpUseSsl = settings.SmtpUseSsl;
        config.SmtpFromEmail = settings.SmtpFromEmail;
        config.SmtpFromName = settings.SmtpFromName;
        config.SmtpBccEmail = settings.SmtpBccEmail;
        config.SmtpTestMode = settings.SmtpTestMode;
        config.SmtpDelayBetweenEmails = settings.SmtpDelayBetweenEmails;

        // E-Mail-Elternbrief
        config.EmailParentLetterSubject = settings.EmailParentLetterSubject;
        config.EmailParentLetterBody = settings.EmailParentLetterBody;

        // Online-Modul
        config.OnlineParentAppUrl = settings.OnlineParentAppUrl;
        config.OnlineShowOfferingTimes = settings.OnlineShowOfferingTimes;
        config.OnlineShowOfferingRooms = settings.OnlineShowOfferingRooms;
        config.OnlineShowOfferingTeachers = settings.OnlineShowOfferingTeachers;
        config.OnlineShowOfferingAdditionalInfo = settings.OnlineShowOfferingAdditionalInfo;
        config.OnlineAllowGapsInSelection = settings.OnlineAllowGapsInSelection;
        config.OnlineAllowAgWishRanking = settings.OnlineAllowAgWishRanking;
        config.OnlineRequireAllOfferingTypes = settings.OnlineRequireAllOfferingTypes;
        config.OnlineRequireClassSelection = settings.OnlineRequireClassSelection;
        config.OnlineDocumentStorageEnabled = settings.OnlineDocumentStorageEnabled;
        config.OnlineTitle = settings.OnlineTitle;
        config.OnlineDescription = settings.OnlineDescription;
        config.OnlineSelectionDeadline = settings.OnlineSelectionDeadline;

        // JSON-Mengen
        config.OfferingTimes = DeserializeOfferingTimes(settings.OfferingTimesJson) ?? config.OfferingTimes;
        // A blank or unreadable column keeps the collection already in the configuration. An empty
        // list is saved as a null column, so an empty ConsentTopics list round-trips as empty
        // list, null column, and on apply the current local list stays. A column holding a
        // one-item array replaces the list with that one item.
        config.ConsentTopics = DeserializeConsentTopics(settings.ConsentTopicsJson) ?? config.ConsentTopics;
    }

    /// <summary>
    /// Always produces a new entity with Id 1, the single row that ConfigurationService reads and
    /// writes. Every field comes from the given configuration, so saving this entity replaces all
    /// shared values at once.
    /// </summary>
    public static AppSettings BuildAppSettingsFromConfiguration(Configuration config)
    {
        return new AppSettings
        {
            Id = 1,
            KeyTeacherFactor = config.KeyTeacherFactor,
            KeyAG = config.KeyAG,
            KeyLearnTime = config.KeyLearnTime,
            KeyLunch = config.KeyLunch,
            KeyGroup = config.KeyGroup,
            FactorSpecialEducation = config.FactorSpecialEducation,

            LetterToParentsHeading = config.LetterToParentsHeading,
            LetterToParentsText = config.LetterToParentsText,
            LetterToParentsEnding = config.LetterToParentsEnding,
            LetterToParentsFontFamily = config.LetterToParentsFontFamily,
            LetterToParentsHeadingFontSize = config.LetterToParentsHeadingFontSize,
            LetterToParentsContentFontSize = config.LetterToParentsContentFontSize,
            LetterToParentsClosingFontSize = config.LetterToParentsClosingFontSize,
            ShowOfferingTimes = config.ShowOfferingTimes,
            ShowOfferingRooms = config.ShowOfferingRooms,
            UseTableFormatInLetter = config.UseTableFormatInLetter,

            OnlineRegistrationLetterHeading = config.OnlineRegistrationLetterHeading,
            OnlineRegistrationLetterIntroText = config.OnlineRegistrationLetterIntroText,
            OnlineRegistrationLetterMainText = config.OnlineRegistrationLetterMainText,
            OnlineRegistrationLetterClosingText = config.OnlineRegistrationLetterClosingText,
            OnlineRegistrationLetterFontFamily = config.OnlineRegistrationLetterFontFamily,
            OnlineRegistrationLetterHeadingFontSize = config.OnlineRegistrationLetterHeadingFontSize,
            OnlineRegistrationLetterContentFontSize = config.OnlineRegistrationLetterContentFontSize,
            OnlineRegistrationLetterClosingFontSize = config.OnlineRegistrationLetterClosingFontSize,

            CancellationNoticeHeading = config.CancellationNoticeHeading,
            CancellationNoticeText = config.CancellationNoticeText,
            CancellationNoticeEnding = config.CancellationNoticeEnding,

            SmtpServer = config.SmtpServer,
            SmtpPort = config.SmtpPort,
            SmtpUsername = config.SmtpUsername,
            SmtpPassword = config.SmtpPassword,
            SmtpUseSsl = config.SmtpUseSsl,
            SmtpFromEmail = config.SmtpFromEmail,
            SmtpFromName = config.SmtpFromName,
            SmtpBccEmail = config.SmtpBccEmail,
            SmtpTestMode = config.SmtpTestMode,
            SmtpDelayBetweenEmails = config.SmtpDelayBetweenEmails,
            EmailParentLetterSubject = config.EmailParentLetterSubject,
            EmailParentLetterBody = config.EmailParentLetterBody,

            OnlineParentAppUrl = config.OnlineParentAppUrl,
            OnlineShowOfferingTimes = config.OnlineShowOfferingTimes,
            OnlineShowOfferingRooms = config.OnlineShowOfferingRooms,
            OnlineShowOfferingTeachers = config.OnlineShowOfferingTeachers,
            OnlineShowOfferingAdditionalInfo = config.OnlineShowOfferingAdditionalInfo,
            OnlineAllowGapsInSelection = config.OnlineAllowGapsInSelection,
            OnlineAllowAgWishRanking = config.OnlineAllowAgWishRanking,
            OnlineRequireAllOfferingTypes = config.OnlineRequireAllOfferingTypes,
            OnlineRequireClassSelection = config.OnlineRequireClassSelection,
            OnlineDocumentStorageEnabled = config.OnlineDocumentStorageEnabled,
            OnlineTitle = config.OnlineTitle,
            OnlineDescription = config.OnlineDescription,
            OnlineSelectionDeadline = config.OnlineSelectionDeadline,

            OfferingTimesJson = SerializeOfferingTimes(config.OfferingTimes),
            ConsentTopicsJson = SerializeConsentTopics(config.ConsentTopics)
        };
    }

    /// <summary>
    /// A null or empty dictionary, or any serialization error, becomes a null column instead of an
    /// empty JSON object or an exception.
    /// </summary>
    private static string? SerializeOfferingTimes(Dictionary<OfferingType, OfferingTimeConfiguration>? times)
    {
        if (times is null || times.Count == 0)
            return null;
        try { return JsonSerializer.Serialize(times, JsonOpts); }
        catch { return null; }
    }

    /// <summary>
    /// Blank text, unparseable JSON and a literal null document all give null, which
    /// ApplyToConfiguration reads as keeping the current value.
    /// </summary>
    private static Dictionary<OfferingType, OfferingTimeConfiguration>? DeserializeOfferingTimes(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try { return JsonSerializer.Deserialize<Dictionary<OfferingType, OfferingTimeConfiguration>>(json, JsonOpts); }
        catch { return null; }
    }

    /// <summary>
    /// Follows the same rule as offering times: a null or empty list, or any serialization error,
    /// gives null.
    /// </summary>
    private static string? SerializeConsentTopics(List<ConsentTopicConfig>? topics)
    {
        if (topics is null || topics.Count == 0)
            return null;
        try { return JsonSerializer.Serialize(topics, JsonOpts); }
        catch { return null; }
    }

    /// <summary>
    /// Returns null for blank or unparseable text, so the caller falls back to the existing list.
    /// </summary>
    private static List<ConsentTopicConfig>? DeserializeConsentTopics(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try { return JsonSerializer.Deserialize<List<ConsentTopicConfig>>(json, JsonOpts); }
        catch { return null; }
    }
}
