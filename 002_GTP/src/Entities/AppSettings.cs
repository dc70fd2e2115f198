/*
 * Carries the program-wide settings as a plain persisted record. It holds numeric keys, the texts
 * and fonts of the parent letter, the online-registration letter and the cancellation notice, SMTP
 * mail options, the parent-portal switches, and two JSON texts. Unlike the BaseEntity types it
 * raises no change notifications and has no setter logic, so every value is copied as is.
 */
namespace GTP.Entities
{
    /// <summary>
    /// The settings every workstation shares (table AppSettings, one row with Id 1);
    /// SharedSettingsMapper copies them to and from the Configuration.
    /// </summary>
    public class AppSettings
    {
        public int Id { get; set; }
        public int KeyTeacherFactor { get; set; }
        public int KeyAG { get; set; }
        public int KeyLearnTime { get; set; }
        public int KeyLunch { get; set; }
        public int KeyGroup { get; set; }
        public int FactorSpecialEducation { get; set; }
        /// <summary>
        /// The ? marks these letter texts as possibly null. EmailParentLetterSubject and the
        /// Online* texts further down are declared without it.
        /// </summary>
        public string? LetterToParentsHeading { get; set; }
        public string? LetterToParentsText { get; set; }
        public string? LetterToParentsEnding { get; set; }
        public string? LetterToParentsFontFamily { get; set; }
        /// <summary>
        /// The font sizes are plain ints with no range check here, and a new instance starts at 0
        /// for each of them.
        /// </summary>
        public int LetterToParentsHeadingFontSize { get; set; }
        public int LetterToParentsContentFontSize { get; set; }
        public int LetterToParentsClosingFontSize { get; set; }
        public bool ShowOfferingTimes { get; set; }
        public bool ShowOfferingRooms { get; set; }
        public bool UseTableFormatInLetter { get; set; }
        public string? OnlineRegistrationLetterHeading { get; set; }
        public string? OnlineRegistrationLetterIntroText { get; set; }
        public string? OnlineRegistrationLetterMainText { get; set; }
        public string? OnlineRegistrationLetterClosingText { get; set; }
        public string? OnlineRegistrationLetterFontFamily { get; set; }
        public int OnlineRegistrationLetterHeadingFontSize { get; set; }
        public int OnlineRegistrationLetterContentFontSize { get; set; }
        public int OnlineRegistrationLetterClosingFontSize { get; set; }
        public string? CancellationNoticeHeading { get; set; }
        public string? CancellationNoticeText { get; set; }
        public string? CancellationNoticeEnding { get; set; }
        public string? SmtpServer { get; set; }
        /// <summary>
        /// A new instance starts with port 0 and SmtpUseSsl false, and nothing in this class fills
        /// in a standard port.
        /// </summary>
        public int SmtpPort { get; set; }
        public string? SmtpUsername { get; set; }
        public string? SmtpPassword { get; set; }
        public bool SmtpUseSsl { get; set; }
        public string? SmtpFromEmail { get; set; }
        public string? SmtpFromName { get; set; }
        public string? SmtpBccEmail { get; set; }
        public bool SmtpTestMode { get; set; }
        public int SmtpDelayBetweenEmails { get; set; }
        public string EmailParentLetterSubject { get; set; }
        public string EmailParentLetterBody { get; set; }
        public string OnlineParentAppUrl { get; set; }
        public bool OnlineShowOfferingTimes { get; set; }
        public bool OnlineShowOfferingRooms { get; set; }
        public bool OnlineShowOfferingTeachers { get; set; }
        public bool OnlineShowOfferingAdditionalInfo { get; set; }
        public bool OnlineAllowGapsInSelection { get; set; }
        public bool OnlineAllowAgWishRanking { get; set; }
        public bool OnlineRequireAllOfferingTypes { get; set; }
        public bool OnlineRequireClassSelection { get; set; }
        public bool OnlineDocumentStorageEnabled { get; set; }
        public string OnlineTitle { get; set; }
        public string OnlineDescription { get; set; }
        /// <summary>
        /// Nullable, so the row can hold the online selection without any deadline date.
        /// </summary>
        public DateTime? OnlineSelectionDeadline { get; set; }
        /// <summary>
        /// Both JSON texts are kept as single text columns, and this class does not parse them, so
        /// any text is stored unchanged.
        /// </summary>
        public string? OfferingTimesJson { get; set; }
        public string? ConsentTopicsJson { get; set; }

        /// <summary>
        /// When the shareable settings were first copied into this row (null: not yet imported).
        /// </summary>
        public DateTime? ImportedAt { get; set; }
    }
}
