/*
 * Overwrites a fixed set of letter, mail, online-module and school-information fields on a given
 * Configuration with demo texts, some of them taken from MusterschuleDemoSettings. Only the object
 * in memory changes; fields not named here keep their values, and saving is left to the caller.
 */
using GTP;
using GTPCommon;

namespace GTP.Config;

/// <summary>
/// Spielt die anonymisierten Musterschule-Demo-Texte auf eine bestehende Konfiguration.
/// </summary>
internal static class MusterschuleSettingsApplier
{
    public static void ApplyToConfiguration(Configuration config)
    {
        // A null configuration is rejected before any field is touched, so no partial write can
        // happen.
        if (config is null) throw new ArgumentNullException(nameof(config));

        // Anschreiben Ganztagsangebot
        config.LetterToParentsHeading = "Information Ganztagsangebot";
        // Placeholders are stored verbatim. The letters and the cancellation notice use square
        // brackets, while the online heading and the mail subject use curly braces, and both forms
        // are kept exactly as written.
        config.LetterToParentsText =
            "Guten Tag,\n\nim Folgenden sind die Ganztagsangebote aufgelistet, " +
            "die ihr Kind [Vorname] [Nachname] ([Klasse]) wöchentlich wahrnimmt.";
        // The same ending is reused for the parent letter, the online registration letter and the
        // cancellation notice.
        config.LetterToParentsEnding = MusterschuleDemoSettings.LetterEnding;
        config.LetterToParentsFontFamily = "Arial";
        // Point sizes run heading 16, content 12, closing 11, and the online registration letter
        // gets the same three.
        config.LetterToParentsHeadingFontSize = 16;
        config.LetterToParentsContentFontSize = 12;
        config.LetterToParentsClosingFontSize = 11;
        config.ShowOfferingTimes = false;
        config.ShowOfferingRooms = true;
        config.UseTableFormatInLetter = true;

        // Anschreiben Externe Anmeldung (Online-Modul)
        config.OnlineRegistrationLetterHeading = "Online-Anmeldung Ganztagsangebot – {Schule}";
        config.OnlineRegistrationLetterIntroText = "Sehr geehrte Eltern,";
        config.OnlineRegistrationLetterMainText =
            "Sie haben die Möglichkeit, die Ganztagsangebote für Ihr Kind [Vorname] [Nachname] ([Klasse]) online anzumelden.\n\n" +
            "Verwenden Sie dazu einen der folgenden Wege:";
        config.OnlineRegistrationLetterClosingText = MusterschuleDemoSettings.LetterEnding;
        config.OnlineRegistrationLetterFontFamily = "Arial";
        config.OnlineRegistrationLetterHeadingFontSize = 16;
        config.OnlineRegistrationLetterContentFontSize = 12;
        config.OnlineRegistrationLetterClosingFontSize = 11;

        // Ausfallmitteilung
        config.CancellationNoticeHeading = "Ausfall: [Angebot] am [Datum]";
        config.CancellationNoticeText =
            "Sehr geehrte Eltern,\n\n" +
            "leider muss das Angebot **[Angebot]** am **[Tag], [Datum]** kurzfristig ausfallen.\n\n" +
            "Ihr Kind [Vorname] [Nachname] ([Klasse]) ist diesem Angebot zugewiesen und daher von dem Ausfall betroffen.";
        config.CancellationNoticeEnding = MusterschuleDemoSettings.LetterEnding;

        // E-Mail-Texte
        config.EmailParentLetterSubject = "Ganztagsangebote für {Vorname} {Nachname}";
        config.EmailParentLetterBody = MusterschuleDemoSettings.EmailParentLetterBody;

        // Online-Modul
        config.OnlineTitle = "Ganztagsangebote der Musterschule";
        config.OnlineDescription =
            "Wählen Sie die gewünschten Angebote für Ihr Kind aus. " +
            "Bitte beachten Sie, dass nicht alle Angebote für alle Jahrgangsstufen vorgesehen sind.";

        // Schulinformationen (anonymisiert)
        var s = config.SchoolInfo;
        // These values go into the object that config.SchoolInfo already holds. SchoolInfo is not
        // among the shareable keys, so after a save these values stay in the local file, while the
        // letter and online fields above also go to the DB once shared settings are loaded.
        s.Address = "Musterstraße 1, 12345 Musterstadt";
        s.Phone = "01234 567890";
        s.Email = "ganztag@musterschule.example";
        s.HeadOfSchool = "Franziska Meyer";
        s.SchoolBoard = "Stadt Musterstadt – Schulamt";
        s.FederalState = "Niedersachsen";
        s.SchoolLawBasis = "§ 23 NSchG";
        // The school year is computed when this runs rather than being a fixed text.
        s.SchoolYear = MusterschuleDemoSettings.CurrentSchoolYear();
        s.DataProtectionOfficer = "Günter Wagner (Datenschutzbeauftragter)";
        s.DataProtectionOfficerContact = "datenschutz@musterschule.example";
        s.SupervisoryAuthority = "Die Landesbeauftragte für den Datenschutz Niedersachsen";
        s.SupervisoryAuthorityAddress = "Prinzenstraße 5, 30159 Hannover";
        s.SupervisoryAuthorityWebsite = "https://lfd.niedersachsen.de";
    }
}
