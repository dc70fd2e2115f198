/*
 * Holds every user setting of the planner in one mutable object that System.Text.Json writes and
 * reads through its public properties. Members marked JsonIgnore are derived views over stored
 * members, such as Color objects parsed from hex strings and plain passwords converted through
 * PasswordEncryption. The constructor fills in a default for almost everything, so a stored file
 * only needs the values that differ. For the database, DatabasePath holds the working connection
 * string and three slots hold one bare path per connection kind. UpdateDatabaseLocation writes the
 * working path and its slot together. MigrateDatabaseConnectionSlots reconciles them in a fixed
 * order: it repairs the Local slot, seeds or backfills slots from DatabasePath, realigns
 * ActiveDatabaseConnection, and finally refills the original network path. Path kinds always come
 * from DatabasePathValidationService.ClassifyPath, and paths are always compared through
 * PathsEqual.
 */
using GTP.Services;
using GTP.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using GTP.Utils;


namespace GTP.Config
{
    public class Configuration
    {
        /// <summary>
        /// Fallback that the OnlineManualUrl getter returns whenever its backing field is null, and
        /// also the value the constructor assigns.
        /// </summary>
        private const string ONLINE_URL_MANUAL = "http://www.allday-planner.example/download/Handbuch_V11.pdf";
        /// <summary>
        /// File name of the local database inside DirectoryHelper.DataDirectory(); the constructor
        /// and GetDefaultLocalDatabasePath both combine it with that directory, so the two always
        /// point at the same file.
        /// </summary>
        private const string DEFAULT_DB_NAME = "db.gtp";
        /// <summary>
        /// Wraps a bare file path into the connection-string form kept in DatabasePath, and must
        /// stay in step with CONNECTION_STRING_PREFIX, which the normalized helpers strip again;
        /// for example "D:\gtp\db.gtp" becomes "Data Source=D:\gtp\db.gtp" and back.
        /// </summary>
        private const string CONNECTION_STRING_FORMAT = "Data Source={0}";
        private const string CONNECTION_STRING_PREFIX = "Data Source=";
        
        /// <summary>
        /// Null means no explicit manual location; the getter then returns the built-in constant,
        /// so assigning null restores the default.
        /// </summary>
        private string? _onlineManualUrl;
        string _selectedSqlModel;
        /// <summary>
        /// Backing field for SchoolInfo; the getter creates it on first read, so the property never
        /// hands out null.
        /// </summary>
        private SchoolInfo? _schoolInfo;

        /// <summary>
        /// Flag to show or hide the welcome screen on application start
        /// </summary>
        public bool ShowWelcome { get; set; } = true;

        // -----------------------------------------------------------------------------------
        // SMTP Settings
        // -----------------------------------------------------------------------------------

        /// <summary>
        /// SMTP server hostname for sending email notifications.
        /// </summary>
        public string? SmtpServer { get; set; }

        /// <summary>
        /// SMTP server port. Default: 587 (STARTTLS).
        /// </summary>
        public int SmtpPort { get; set; } = 587;

        /// <summary>
        /// SMTP authentication username.
        /// </summary>
        public string? SmtpUsername { get; set; }

        /// <summary>
        /// SMTP authentication password (encrypted).
        /// </summary>
        public string? SmtpPassword { get; set; }

        /// <summary>
        /// Whether to use SSL/TLS for SMTP connection. Default: true.
        /// </summary>
        public bool SmtpUseSsl { get; set; } = true;

        /// <summary>
        /// Sender email address for notifications.
        /// </summary>
        public string? SmtpFromEmail { get; set; }

        /// <summary>
        /// Sender display name for notifications.
        /// </summary>
        public string? SmtpFromName { get; set; }

        /// <summary>
        /// Optional BCC address for notifications to parents.
        /// </summary>
        public string? SmtpBccEmail { get; set; }

        /// <summary>
        /// Test mode: if true, schedule shows emails to be sent but doesn't actually send them.
        /// </summary>
        public bool SmtpTestMode { get; set; }

        /// <summary>
        /// Delay between SMTP emails in milliseconds. Used to prevent rate-limiting.
        /// Default: 500ms.
        /// </summary>
        public int SmtpDelayBetweenEmails { get; set; } = 500;

        /// <summary>
        /// Default subject template for parent letter attachment emails.
        /// Tokens like {Vorname}, {Nachname}, {Klasse} are replaced per student.
        /// </summary>
        public string EmailParentLetterSubject { get; set; } = "Ganztagsangebote für {Vorname} {Nachname}";

        /// <summary>
        /// Default HTML body template for parent letter attachment emails.
        /// Tokens: {Vorname}, {Nachname}, {Klasse}, {Angebotsliste} (HTML list of assigned offerings).
        /// </summary>
        public string EmailParentLetterBody { get; set; } = @"<p>Sehr geehrte Eltern von {Vorname} {Nachname},</p>
<p>im Folgenden sind die Ganztagsangebote aufgelistet, die Ihr Kind wöchentlich wahrnimmt.</p>
{Angebotsliste}
<p>Mit freundlichen Grüßen<br/>
Ihre Schulleitung</p>";

        /// <summary>
        /// Helper property to work with decrypted password
        /// Encrypts password when setting, decrypts when getting
        /// </summary>
        [JsonIgnore]
        public string? SmtpPasswordDecrypted
        {
            // Only the encrypted SmtpPassword is serialized; this view converts through
            // PasswordEncryption on every access, so each read decrypts again and each write
            // replaces the stored form.
            get => PasswordEncryption.DecryptPassword(SmtpPassword);
            set => SmtpPassword = PasswordEncryption.EncryptPassword(value);
        }

        /// <summary>
        /// Computed property: Whether SMTP is configured and ready for use.
        /// Requires server, username and from email to be set.
        /// </summary>
        [JsonIgnore]
        public bool IsSmtpConfigured =>
            !string.IsNullOrWhiteSpace(SmtpServer) &&
            !string.IsNullOrWhiteSpace(SmtpUsername) &&
            !string.IsNullOrWhiteSpace(SmtpFromEmail);

        /// <summary>
        /// Endpoint for the data access API or local database name
        /// </summary>
        public string DataAccessEndpoint { get; set; } = "musterschule-gtp";

        /// <summary>
        /// Column visibility per grid, keyed by grid and column name
        /// </summary>
        public Dictionary<string, Dictionary<string, bool>> GridColumnVisibility { get; set; } = new();

        /// <summary>
        /// Whether to use local (embedded) data or remote API
        /// </summary>
        public bool IsLocalDataAccess { get; set; } = true;

        /// <summary>
        /// Password for remote GTP-Data-Access API
        /// </summary>
        public string DataAccessPassword { get; set; } = "";

        /// <summary>
        /// Helper property to work with decrypted password
        /// Encrypts password when setting, decrypts when getting
        /// </summary>
        [JsonIgnore]
        public string? DataAccessPasswordDecrypted
        {
            // Same arrangement as the SMTP password: DataAccessPassword holds the stored form, and
            // this JsonIgnore view converts through PasswordEncryption on each get and set.
            get => PasswordEncryption.DecryptPassword(DataAccessPassword);
            set => DataAccessPassword = PasswordEncryption.EncryptPassword(value);
        }

        /// <summary>
        /// Computed property: whether remote API is configured
        /// </summary>
        [JsonIgnore]
        public bool IsRemoteDataAccess => !IsLocalDataAccess;

        /// <summary>
        /// Computed property: the API URL (HTTPS endpoint)
        /// </summary>
        [JsonIgnore]
        public string? RemoteApiUrl => IsRemoteDataAccess
            ? DataAccessEndpoint
            : null;

        /// <summary>
        /// Base URL of the school's online portal page.
        /// </summary>
        public string OnlineParentAppUrl { get; set; } = "https://allday-planner.example/online";

        /// <summary>
        /// Titel der Online-Anmeldeseite
        /// </summary>
        public string OnlineTitle { get; set; } = "Ganztagsangebote";

        /// <summary>
        /// Beschreibung/Einleitung der Online-Anmeldeseite
        /// </summary>
        public string OnlineDescription { get; set; } = "Wählen Sie die gewünschten Angebote für Ihr Kind aus.  " +
            "Bitte beachten Sie, dass ggf. nicht alle Angebote auch für alle Jahrgangsstufen vorgesehen sind.";

        // Key Data for Schedule Calculation
        public int KeyTeacherFactor { get; set; } // Factor for entitled teacher (Deputat)
        public int KeyAG { get; set; }             // Processing time in minutes per enrollment for AG, etc.
        public int KeyLearnTime { get; set; }      // Learning time in minutes for students without AG (control group)
        public int KeyLunch { get; set; }          // Lunch and recreation time in minutes
        public int KeyGroup { get; set; }          // Processing time in minutes for a group offering
        public int FactorSpecialEducation { get; set; }  // Factor for special education which add an additional AG for KeyAG-Minutes

        // Licence and Settings
        public string? LicenceKey { get; set; }
        public string? LicenceOwner { get; set; }
        public string? LastUpdateReminderDate { get; set; }
        /// <summary>
        /// Date the last license-expiry warning was shown.
        /// </summary>
        public DateTime? LastLicenseExpiryWarning { get; set; }

        /// <summary>
        /// Name of the user who recorded attendance/completion
        /// </summary>
        public string? AttendanceRecordedBy { get; set; }

        /// <summary>
        /// Custom offering times per offering type
        /// </summary>
        public Dictionary<OfferingType, OfferingTimeConfiguration> OfferingTimes { get; set; }

        // Path of manual, shows local or online manual depending on property value
        public string OnlineManualUrl
        {
            // A JSON null or an explicit null assignment falls back to the constant, so callers
            // always receive a manual location.
            get => _onlineManualUrl ?? ONLINE_URL_MANUAL;
            set => _onlineManualUrl = value;
        }

        // how often has the manual been shown since app update
        public string? OnlineManualVisibility {  get; set; }

        // Database
        /// <summary>
        /// Configured database path (e.g. "Data Source=path/to/file.db"). This is the
        /// effective working database. The per-slot paths below remember one path per
        /// connection type so users can switch between them.
        /// </summary>
        public string? DatabasePath { get; set; }

        /// <summary>
        /// Stored local database path. Independent from Network and Web connections.
        /// Null until a local path has been stored.
        /// </summary>
        public string? LocalDatabasePath { get; set; }

        /// <summary>Stored LAN/UNC database path. Null until user picks one.</summary>
        public string? NetworkDatabasePath { get; set; }

        /// <summary>Stored WebDAV path. Null until user picks one.</summary>
        public string? WebDavDatabasePath { get; set; }

        /// <summary>
        /// Last chosen connection kind.
        /// </summary>
        public DatabaseConnectionKind ActiveDatabaseConnection { get; set; }

        /// <summary>
        /// Original configured network path.
        /// </summary>
        public string? OriginalNetworkDatabasePath { get; set; }

        // Whether the user has chosen "don't ask again" on the
        // network/WebDAV-file-exists prompt.
        public bool SuppressNetworkDatabasePrompt { get; set; }

        /// <summary>
        /// "Don't show this info again" checkbox on the WebDAV info dialog.
        /// </summary>
        public bool SuppressWebDavInfoDialog { get; set; }

        // Colors (stored as strings to be JSON serializable if needed, but logic uses Color objects)
        public string? HeadingForegroundColorString { get; set; }
        public string? HeadingBackgroundColorString { get; set; }

        public string? HeaderRowForegroundColorString { get; set; }
        public string? HeaderRowBackgroundColorString { get; set; }

        public string? EvenRowForegroundColorString { get; set; }
        public string? EvenRowBackgroundColorString { get; set; }

        public string? OddRowForegroundColorString { get; set; }
        public string? OddRowBackgroundColorString { get; set; }

        public string? AgBackgroundColorString { get; set; }
        public string? LunchBackgroundColorString { get; set; }
        public string? LearntimeBackgroundColorString { get; set; }
        public string? GroupBackgroundColorString { get; set; }

        // Behavior Settings
        public bool ShowGroupUntil13 { get; set; }
        public bool PrintCharts { get; set; }
        public bool ExpertMode { get; set; }
        public bool UseTeacherBackgroundColor { get; set; }

        // Letter Settings
        public string? LetterToParentsHeading { get; set; }
        public string? LetterToParentsText { get; set; }
        public string? LetterToParentsEnding { get; set; }

        // Font Settings - Schedule
        public string? HeadingFontFamily { get; set; }
        public int HeadingFontSize { get; set; }
        public string? HeaderCellsFontFamily { get; set; }
        public int HeaderCellsFontSize { get; set; }
        public string? CellsFontFamily { get; set; }
        public int CellsFontSize { get; set; }
        public string? FooterFontFamily { get; set; }
        public int FooterFontSize { get; set; }
        public string? FooterFontColorString { get; set; }
        public string? HintFontFamily { get; set; }
        public int HintFontSize { get; set; }
        public string? HintFontColorString { get; set; }

        // Color Helper Methods
        [JsonIgnore]
        public Color HeadingForegroundColor
        {
            // Parses the stored hex string on every read. Setting writes Color.ToString(), which
            // yields the #AARRGGBB form, so a set followed by a get round-trips. Unlike
            // FooterFontColor and HintFontColor these getters have no fallback, so the string must
            // be one that ColorConverter accepts.
            get => (Color)ColorConverter.ConvertFromString(HeadingForegroundColorString);
            set => HeadingForegroundColorString = value.ToString();
        }
        [JsonIgnore]
        public Color HeadingBackgroundColor
        {
            get => (Color)ColorConverter.ConvertFromString(HeadingBackgroundColorString);
            set => HeadingBackgroundColorString = value.ToString();
        }
        [JsonIgnore]
        public Color HeaderRowForegroundColor
        {
            get => (Color)ColorConverter.ConvertFromString(HeaderRowForegroundColorString);
            set => HeaderRowForegroundColorString = value.ToString();
        }
        [JsonIgnore]
        public Color HeaderRowBackgroundColor
        {
            get => (Color)ColorConverter.ConvertFromString(HeaderRowBackgroundColorString);
            set => HeaderRowBackgroundColorString = value.ToString();
        }
        [JsonIgnore]
        public Color EvenRowForegroundColor
        {
            get => (Color)ColorConverter.ConvertFromString(EvenRowForegroundColorString);
            set => EvenRowForegroundColorString = value.ToString();
        }
        [JsonIgnore]
        public Color EvenRowBackgroundColor
        {
            get => (Color)ColorConverter.ConvertFromString(EvenRowBackgroundColorString);
            set => EvenRowBackgroundColorString = value.ToString();
        }
        [JsonIgnore]
        public Color OddRowForegroundColor
        {
            get => (Color)ColorConverter.ConvertFromString(OddRowForegroundColorString);
            set => OddRowForegroundColorString = value.ToString();
        }
        [JsonIgnore]
        public Color OddRowBackgroundColor
        {
            get => (Color)ColorConverter.ConvertFromString(OddRowBackgroundColorString);
            set => OddRowBackgroundColorString = value.ToString();
        }
        [JsonIgnore]
        public Color AgBackgroundColor
        {
            get => (Color)ColorConverter.ConvertFromString(AgBackgroundColorString);
            set => AgBackgroundColorString = value.ToString();
        }
        [JsonIgnore]
        public Color LunchBackgroundColor
        {
            get => (Color)ColorConverter.ConvertFromString(LunchBackgroundColorString);
            set => LunchBackgroundColorString = value.ToString();
        }
        [JsonIgnore]
        public Color LearntimeBackgroundColor
        {
            get => (Color)ColorConverter.ConvertFromString(LearntimeBackgroundColorString);
            set => LearntimeBackgroundColorString = value.ToString();
        }
        [JsonIgnore]
        public Color GroupBackgroundColor
        {
            get => (Color)ColorConverter.ConvertFromString(GroupBackgroundColorString);
            set => GroupBackgroundColorString = value.ToString();
        }
        [JsonIgnore]
        public Color FooterFontColor
        {
            get
            {
                try
                {
                    // A null or empty string and any string ColorConverter rejects (the catch
                    // takes the exception) all yield Colors.Gray, so this getter does not throw
                    // for stored data.
                    return string.IsNullOrEmpty(FooterFontColorString) ? Colors.Gray : (Color)ColorConverter.ConvertFromString(FooterFontColorString);
                }
                catch
                {
                    return Colors.Gray;
                }
            }
            set => FooterFontColorString = value.ToString();
        }
        [JsonIgnore]
        public Color HintFontColor
        {
            get
            {
                try
                {
                    // Same fallback rule as FooterFontColor: an empty or unparsable
                    // HintFontColorString gives Colors.Gray.
                    return string.IsNullOrEmpty(HintFontColorString) ? Colors.Gray : (Color)ColorConverter.ConvertFromString(HintFontColorString);
                }
                catch
                {
                    return Colors.Gray;
                }
            }
            set => HintFontColorString = value.ToString();
        }

        // Path Helpers
        [JsonIgnore]
        public string? DatabasePathNormalized => DatabasePath?.Replace(CONNECTION_STRING_PREFIX, "") ?? "";

        /// <summary>
        /// Both normalized helpers remove CONNECTION_STRING_PREFIX and turn null into an empty
        /// string. For example "Data Source=D:\gtp\db.gtp" becomes "D:\gtp\db.gtp", which is the
        /// bare form the per-kind slots hold and PathsEqual compares. The empty string lets
        /// MigrateDatabaseConnectionSlots test the result with IsNullOrEmpty.
        /// </summary>
        [JsonIgnore]
        public string? OriginalNetworkDatabasePathNormalized => OriginalNetworkDatabasePath?.Replace(CONNECTION_STRING_PREFIX, "") ?? "";

        public string? AppVersion { get; set; }

        // Startup Messages
        public int StartupMessageIndex { get; set; }

        // Font Settings - Letter to Parents
        public string? LetterToParentsFontFamily { get; set; }
        public int LetterToParentsHeadingFontSize { get; set; }
        public int LetterToParentsContentFontSize { get; set; }
        public int LetterToParentsClosingFontSize { get; set; }

        // Offering Display
        public bool ShowOfferingTimes { get; set; }
        public bool ShowOfferingRooms { get; set; }

        // Letter Format - help avoid issues with layouting
        public bool UseTableFormatInLetter { get; set; }

        // Route Card
        public int RouteCardsPerPage { get; set; }
        public bool ShowTimesOnRouteCard { get; set; }

        // Theme Selection
        public AppTheme SelectedTheme { get; set; }
        public ThemeMode SelectedThemeMode { get; set; }

        // Logging Configuration
        public LogLevel MinimumLogLevel { get; set; }

        // AI/ChatBot Configuration
        // Model name for the local AI model
        public string SelectedAIModel { get; set; }
        public string SelectedSqlModel { 
            get {
                return _selectedSqlModel;
            }
            set {
                _selectedSqlModel = value;
            }
        } // Currently selected SQL-specific model for chat bot
        // Whether the ChatBot tab is visible
        public bool ShowChatBotTab { get; set; }

        // -----------------------------------------------------------------------------------
        // Online Parent Portal Settings
        // -----------------------------------------------------------------------------------

        /// <summary>
        /// Whether to show offering times (z.B. 14:15-15:30) in the online portal.
        /// </summary>
        public bool OnlineShowOfferingTimes { get; set; }

        /// <summary>
        /// Whether to show offering room information in the online portal.
        /// </summary>
        public bool OnlineShowOfferingRooms { get; set; }

        /// <summary>
        /// Whether to show assigned teachers in the online portal.
        /// </summary>
        public bool OnlineShowOfferingTeachers { get; set; }

        /// <summary>
        /// Whether to show additional offering information (descriptions, notes)
        /// in the online portal.
        /// </summary>
        public bool OnlineShowOfferingAdditionalInfo { get; set; }

        /// <summary>
        /// Whether to allow empty selection slots in the online portal (=> freie Blöcke).
        /// </summary>
        public bool OnlineAllowGapsInSelection { get; set; }

        /// <summary>
        /// Whether to allow AG wish ranking in the online portal.
        /// </summary>
        public bool OnlineAllowAgWishRanking { get; set; }

        /// <summary>
        /// Whether a selection must include an offering of every present offering type.
        /// </summary>
        public bool OnlineRequireAllOfferingTypes { get; set; }

        /// <summary>
        /// Whether a parent has to pick the child's class (Klasse) during registration.
        /// </summary>
        public bool OnlineRequireClassSelection { get; set; }

        /// <summary>
        /// Whether document storage is enabled for the online portal.
        /// </summary>
        public bool OnlineDocumentStorageEnabled { get; set; }

        /// <summary>
        /// Deadline for online selections (selection must be completed by this time).
        /// </summary>
        public DateTime? OnlineSelectionDeadline { get; set; }

        // Registration letter (Online-Anmeldung) settings
        /// <summary>
        /// Registration letter heading (default: "Online-Anmeldung Ganztagsangebot")
        /// </summary>
        public string? OnlineRegistrationLetterHeading { get; set; }

        /// <summary>
        /// Registration letter intro text (default: "Sehr geehrte Eltern,")
        /// </summary>
        public string? OnlineRegistrationLetterIntroText { get; set; }

        /// <summary>
        /// Registration letter main body text with placeholders (default: registration instructions)
        /// </summary>
        public string? OnlineRegistrationLetterMainText { get; set; }

        /// <summary>
        /// Registration letter closing text (default: "Mit freundlichen Grüßen\nIhre Schulleitung")
        /// </summary>
        public string? OnlineRegistrationLetterClosingText { get; set; }

        /// <summary>
        /// Registration letter font family (default: "Arial")
        /// </summary>
        public string? OnlineRegistrationLetterFontFamily { get; set; }

        /// <summary>
        /// Registration letter heading font size in pt (default: 16)
        /// </summary>
        public int OnlineRegistrationLetterHeadingFontSize { get; set; }

        /// <summary>
        /// Registration letter content font size in pt (default: 12)
        /// </summary>
        public int OnlineRegistrationLetterContentFontSize { get; set; }

        /// <summary>
        /// Registration letter closing font size in pt (default: 11)
        /// </summary>
        public int OnlineRegistrationLetterClosingFontSize { get; set; }

        /// <summary>
        /// Topics configured for parent online consent.
        /// </summary>
        public List<ConsentTopicConfig> ConsentTopics { get; set; } = new();

        // Online Offering Cancellation Notice (Ausfallschreiben) settings
        /// <summary>
        /// Online Offering Cancellation Notice heading (placeholders: [Angebot], [Datum] etc.)
        /// </summary>
        public string? CancellationNoticeHeading { get; set; }

        /// <summary>
        /// Online Offering Cancellation Notice main body text with placeholders:
        /// [Angebot], [Tag], [Datum], [Vorname], [Nachname], [Klasse], [Ausfallgrund]
        /// </summary>
        public string? CancellationNoticeText { get; set; }

        /// <summary>
        /// Online Offering Cancellation Notice closing text
        /// </summary>
        public string? CancellationNoticeEnding { get; set; }

        /// <summary>
        /// Consolidated school information (name, location, class data).
        /// Always initialized with defaults to ensure proper UI display.
        /// </summary>
        public SchoolInfo SchoolInfo
        {
            // The compound assignment creates a fresh SchoolInfo whenever the field is null,
            // including after a null came in through the setter or from JSON.
            get => _schoolInfo ??= new SchoolInfo();
            set => _schoolInfo = value;
        }

        /// <summary>
        /// When System.Text.Json deserializes into this type it calls this constructor first and
        /// then assigns the properties found in the JSON. Every value set here is therefore the
        /// default for a property the file lacks, while properties present in the file replace it,
        /// including whole collections such as OfferingTimes.
        /// </summary>
        public Configuration()
        {
            // Defaults for the schedule key figures; the comments on those properties give each
            // figure's meaning and unit.
            KeyAG = 15;
            KeyTeacherFactor = 75;
            KeyLearnTime = 12;
            KeyLunch = 25;
            KeyGroup = 20;
            FactorSpecialEducation = 2;
            LicenceKey = "";

               // One entry for each of the four offering types. Read as minutes, each default
               // duration ends exactly where the next type starts: 12:15 + 45 = 13:00, 13:00 + 45
               // = 13:45, 13:45 + 45 = 14:30, and the last block runs 60 past 14:30.
               OfferingTimes = new Dictionary<OfferingType, OfferingTimeConfiguration>()
               {
                   { OfferingType.GROUP_UNTIL_13, new OfferingTimeConfiguration(startTime: "12:15", duration: 45) },
                   { OfferingType.LUNCH, new OfferingTimeConfiguration(startTime: "13:00", duration: 45) },
                   { OfferingType.LEARN_TIME, new OfferingTimeConfiguration(startTime: "13:45", duration: 45) },
                   { OfferingType.AG, new OfferingTimeConfiguration(startTime: "14:30", duration: 60) },
               };

            // Default database path
            if (DatabasePath == null)
            {
                // The default stored here is the connection-string form, meaning the prefix plus
                // the data directory plus db.gtp. GetDefaultLocalDatabasePath returns the same
                // location without the prefix, and the normalized helpers bridge the two.
                var dataDir = DirectoryHelper.DataDirectory();
                DatabasePath = string.Format(CONNECTION_STRING_FORMAT, Path.Combine(dataDir, DEFAULT_DB_NAME));
            }

            // Defaults
            HeadingForegroundColorString = "#FF2E9DE6";
            // Colour defaults are #AARRGGBB strings, the same form the Color properties write
            // back, so they parse through ColorConverter unchanged.
            HeadingBackgroundColorString = "#FFFFFFFF";
            HeaderRowForegroundColorString = "#FFFFFFFF";
            HeaderRowBackgroundColorString = "#FF1976D2";
            EvenRowForegroundColorString = "#FF212121";
            EvenRowBackgroundColorString = "#FFE3F2FD";
            OddRowForegroundColorString = "#FF212121";
            OddRowBackgroundColorString = "#FFFFFFFF";
            AgBackgroundColorString = "#FF7370E3";
            LunchBackgroundColorString = "#FF2ACACD";
            LearntimeBackgroundColorString = "#FFEDE7F6";
            GroupBackgroundColorString = "#FFE0F7FA";

            ShowGroupUntil13 = false;
            PrintCharts = false;
            ExpertMode = false;
            UseTeacherBackgroundColor = false;

            // Parent-letter defaults use square-bracket placeholders such as [Vorname], unlike the
            // brace tokens in EmailParentLetterSubject and EmailParentLetterBody; \n separates
            // lines and paragraphs.
            LetterToParentsHeading = "Information Ganztagsangebot";
            LetterToParentsText = "Guten Tag,\n\nim Folgenden sind die Ganztagsangebote aufgelistet, die ihr Kind [Vorname] [Nachname] ([Klasse]) wöchentlich wahrnimmt.";
            LetterToParentsEnding = "Mit freundlichen Grüßen\nName der Schule";

            // Font Defaults - Schedule
            HeadingFontFamily = "ARIAL";
            HeadingFontSize = 20;
            HeaderCellsFontFamily = "ARIAL";
            HeaderCellsFontSize = 12;
            CellsFontFamily = "ARIAL";
            CellsFontSize = 8;
            FooterFontFamily = "ARIAL";
            FooterFontSize = 8;
            // Footer and hint colours are also stored as strings, but their Color views fall back
            // to gray, so clearing these strings still yields a usable colour.
            FooterFontColorString = "#FF808080";
            HintFontFamily = "ARIAL";
            HintFontSize = 10;
            HintFontColorString = "#FF808080";

            // Font Defaults - Letter to Parents
            LetterToParentsFontFamily = "Arial";
            LetterToParentsHeadingFontSize = 16;
            LetterToParentsContentFontSize = 12;
            LetterToParentsClosingFontSize = 11;

            // Offering Display
            ShowOfferingTimes = false;
            ShowOfferingRooms = true;

            // Letter Format
            UseTableFormatInLetter = true;

            // Route Card Defaults
            RouteCardsPerPage = 4;
            ShowTimesOnRouteCard = false;

            OnlineManualUrl = ONLINE_URL_MANUAL;

            // Theme Defaults
            SelectedTheme = AppTheme.Windows11;
            SelectedThemeMode = ThemeMode.System;

            // Logging Defaults
            MinimumLogLevel = LogLevel.Info;

            // AI/ChatBot Defaults
            SelectedAIModel = "qwen3:4b-instruct";
            ShowChatBotTab = false;

            // Online Portal Defaults
            OnlineShowOfferingTimes = true;
            OnlineShowOfferingRooms = true;
            OnlineShowOfferingTeachers = false;
            OnlineAllowGapsInSelection = false;
            OnlineAllowAgWishRanking = false;

            // Registration letter defaults
            OnlineRegistrationLetterHeading = "Online-Anmeldung Ganztagsangebot";
            OnlineRegistrationLetterIntroText = "Sehr geehrte Eltern,";
            OnlineRegistrationLetterMainText = "Sie haben die Möglichkeit, die Ganztagsangebote für Ihr Kind [Vorname] [Nachname] ([Klasse]) online anzumelden.\n\nVerwenden Sie dazu einen der folgenden Wege:";
            OnlineRegistrationLetterClosingText = "Mit freundlichen Grüßen\nIhre Schulleitung";
            OnlineRegistrationLetterFontFamily = "Arial";
            OnlineRegistrationLetterHeadingFontSize = 16;
            OnlineRegistrationLetterContentFontSize = 12;
            OnlineRegistrationLetterClosingFontSize = 11;

            // Online Offering Cancellation Notice defaults
            CancellationNoticeHeading = "Ausfall: [Angebot] am [Datum]";
            CancellationNoticeText = "Sehr geehrte Eltern,\n\nleider muss das Angebot **[Angebot]** am **[Tag], [Datum]** kurzfristig ausfallen.\n\nIhr Kind [Vorname] [Nachname] ([Klasse]) ist diesem Angebot zugewiesen und daher von dem Ausfall betroffen.";
            CancellationNoticeEnding = "Mit freundlichen Grüßen\nIhre Schule";

            // Replaces what the getter would create lazily with a SchoolInfo whose school year
            // comes from today's date; its other members keep that type's own defaults.
            SchoolInfo = new SchoolInfo { SchoolYear = GetDefaultSchoolYear() };
        }

        /// <summary>
        /// Computes the default school year.
        /// August 1 starts the new school year, so before August the school year is still
        /// the one that began the previous August (e.g. 2026-03-04 -> "2025/2026",
        /// 2026-08-15 -> "2026/2027").
        /// </summary>
        private static string GetDefaultSchoolYear()
        {
            try
            {
                var today = DateTime.Today;
                // Month 8 is the cut-off and counts toward the new year. In July (month 7) the
                // start year is last year, in August it is the current year, and the end year is
                // always start plus one.
                int startYear = today.Month >= 8 ? today.Year : today.Year - 1;
                int endYear = startYear + 1;
                return $"{startYear}/{endYear}";
            }
            catch
            {
                // Fallback – never let initialization fail
                return "";
            }
        }

        /// <summary>
        /// Returns the stored path for this connection slot, or — for Local — the
        /// canonical default path. Pure read; no mutation.
        /// </summary>
        public string GetEffectivePathForKind(DatabaseConnectionKind kind)
        {
            // Only reads the slot and changes nothing; a non-empty Local value is still checked
            // below before it is used.
            var stored = GetStoredPathForKind(kind);
            if (!string.IsNullOrEmpty(stored))
            {
                // A Local slot is not used when it duplicates the WebDAV or network slot, or when
                // ClassifyPath says it is not local, and the default local file is returned
                // instead. Because PathsEqual ignores case and trailing separators, a Local value
                // of "\\srv\gtp\db.gtp\" next to a network slot of "\\SRV\gtp\db.gtp" counts as a
                // duplicate.
                if (kind == DatabaseConnectionKind.Local &&
                    (PathsEqual(stored, WebDavDatabasePath)
                     || PathsEqual(stored, NetworkDatabasePath)
                     || DatabasePathValidationService.ClassifyPath(stored) != DatabaseConnectionKind.Local))
                {
                    return GetDefaultLocalDatabasePath();
                }

                return stored;
            }

            // For an empty slot, Local falls back to the data-directory default, while network and
            // WebDAV return null because they have no default location.
            return kind == DatabaseConnectionKind.Local
                ? GetDefaultLocalDatabasePath()
                : null;
        }

        /// <summary>Returns the slot's stored path, or null when never configured.</summary>
        public string? GetStoredPathForKind(DatabaseConnectionKind kind) => kind switch
        {
            DatabaseConnectionKind.Local => LocalDatabasePath,
            DatabaseConnectionKind.NetworkShare => NetworkDatabasePath,
            DatabaseConnectionKind.WebDav => WebDavDatabasePath,
            _ => null
        };

        /// <summary>True if this kind's slot has a stored value (Local always counts as having one).</summary>
        public bool HasStoredPath(DatabaseConnectionKind kind)
        {
            // Local counts as configured even with an empty slot, because GetEffectivePathForKind
            // always has the default local file to offer.
            if (kind == DatabaseConnectionKind.Local)
            {
                return true;
            }
            return !string.IsNullOrEmpty(GetStoredPathForKind(kind));
        }

        public void UpdateDatabaseLocation(string newFile, bool saveOriginalNetworkPath = false)
        {
            // A null argument selects the default local file in the data directory.
            var filePath = newFile ?? GetDefaultLocalDatabasePath();

            // The classified kind becomes the active connection and is passed on to
            // SetPathForKind, so the slot written is the one for that kind. A blank path skips the
            // slot write inside SetPathForKind, but DatabasePath is still rewritten below.
            var kind = DatabasePathValidationService.ClassifyPath(filePath);
            ActiveDatabaseConnection = kind;
            SetPathForKind(kind, filePath);

            // DatabasePath is written last and holds the prefixed form, while the slot keeps the
            // bare path, which is what DatabasePathNormalized yields back for comparison.
            DatabasePath = string.Format(CONNECTION_STRING_FORMAT, filePath);
        }

        /// <summary>
        /// Copies DatabasePath into the per-kind slot matching its classified kind
        /// and aligns the active connection with the slot holding it. Also moves the
        /// original network path into its slot when that slot is empty.
        /// Returns true when anything changed.
        /// </summary>
        public bool MigrateDatabaseConnectionSlots()
        {
            // Runs first so that a Local slot holding a duplicate or non-local path is cleared
            // before the slot checks below look at it; its result is the starting value of the
            // changed flag.
            bool changed = RepairMisclassifiedLocalSlot();
            // Bare path of the working database, or an empty string when DatabasePath is null; an
            // empty value skips both branches below.
            var current = DatabasePathNormalized;

            // All slots empty: classify the current path and seed the matching slot.
            if (string.IsNullOrEmpty(LocalDatabasePath)
                && string.IsNullOrEmpty(NetworkDatabasePath)
                && string.IsNullOrEmpty(WebDavDatabasePath)
                && !string.IsNullOrEmpty(current))
            {
                // First-time case: with no slot filled, the working database decides both the
                // active kind and the slot to seed. For example, a DatabasePath of "Data
                // Source=D:\gtp\db.gtp" stores "D:\gtp\db.gtp" in the slot of whatever kind
                // ClassifyPath reports.
                var seedKind = DatabasePathValidationService.ClassifyPath(current);
                ActiveDatabaseConnection = seedKind;
                SetPathForKind(seedKind, current);
                changed = true;
            }
            else if (!string.IsNullOrEmpty(current))
            {
                // Backfill the slot the path classifies into when no slot holds it yet.
                var kind = DatabasePathValidationService.ClassifyPath(current);
                // Local is left out because an unset Local slot already resolves to the default
                // file. Network and WebDAV paths are stored only when no slot holds them yet, so
                // an existing match, even in another slot, is not duplicated.
                if (kind != DatabaseConnectionKind.Local && FindSlotContaining(current) is null)
                {
                    SetPathForKind(kind, current);
                    changed = true;
                }

                // Realign the active connection with the slot that actually holds current.
                if (AlignActiveConnectionToStoredSlots(current))
                {
                    // Counts as a change only when AlignActiveConnectionToStoredSlots reports that
                    // the active kind moved.
                    changed = true;
                }
            }

            // This step runs apart from the branches above. A remembered original network path
            // refills its kind's slot only when that slot is empty, so a path chosen later is
            // never overwritten, and a path that classifies as Local is ignored.
            var originalNetwork = OriginalNetworkDatabasePathNormalized;
            if (!string.IsNullOrEmpty(originalNetwork))
            {
                var kind = DatabasePathValidationService.ClassifyPath(originalNetwork);
                if (kind != DatabaseConnectionKind.Local
                    && string.IsNullOrEmpty(GetStoredPathForKind(kind)))
                {
                    SetPathForKind(kind, originalNetwork);
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Repairs a local slot that actually contains a Web/Network path: it gets moved
        /// to the matching slot, and LocalDatabasePath is reset to null so GetEffectivePathForKind
        /// falls through to the default local file.
        /// </summary>
        private bool RepairMisclassifiedLocalSlot()
        {
            // There is nothing to repair in an empty slot; returning false leaves the caller's
            // changed flag as it is.
            if (string.IsNullOrEmpty(LocalDatabasePath))
            {
                return false;
            }

            // A local slot equal to the WebDAV or Network slot is cleared outright.
            if (PathsEqual(LocalDatabasePath, WebDavDatabasePath) || PathsEqual(LocalDatabasePath, NetworkDatabasePath))
            {
                // A duplicate of another slot is dropped without moving anything, because the
                // other slot already holds the value; the Local view then falls back to the
                // default file.
                LocalDatabasePath = null;
                return true;
            }

            // A value that duplicates no other slot and classifies as Local is valid and kept.
            var kind = DatabasePathValidationService.ClassifyPath(LocalDatabasePath);
            if (kind == DatabaseConnectionKind.Local)
            {
                return false;
            }

            // Only migrate into the matching slot if no other slot holds this path yet.
            if (FindSlotContaining(LocalDatabasePath) is null or DatabaseConnectionKind.Local)
            {
                SetPathForKind(kind, LocalDatabasePath);
            }

            // The Local slot is cleared on this branch too, so GetEffectivePathForKind(Local)
            // resolves to the default file, and true is returned so the caller counts a change.
            LocalDatabasePath = null;
            return true;
        }

        // Resolves which slot currently holds a given path (or null if none).
        private DatabaseConnectionKind? FindSlotContaining(string path)
        {
            // Checks WebDAV, then network, then Local, so the first match wins when a path sits in
            // several slots; empty slots never match because PathsEqual rejects blank input.
            if (PathsEqual(path, WebDavDatabasePath)) return DatabaseConnectionKind.WebDav;
            if (PathsEqual(path, NetworkDatabasePath)) return DatabaseConnectionKind.NetworkShare;
            if (PathsEqual(path, LocalDatabasePath)) return DatabaseConnectionKind.Local;
            return null;
        }

        // Corrects ActiveDatabaseConnection when the path currently held by
        // DatabasePath actually lives in a different slot than the one Active
        // claims. Returns true when the value was changed (and is therefore
        // worth persisting).
        private bool AlignActiveConnectionToStoredSlots(string currentPath)
        {
            // Order matters: WebDAV and network are tested before Local, so a path that also sits
            // in the Local slot still aligns to the remote kind.
            if (PathsEqual(currentPath, WebDavDatabasePath))
            {
                return SetActiveIfDifferent(DatabaseConnectionKind.WebDav);
            }
            if (PathsEqual(currentPath, NetworkDatabasePath))
            {
                return SetActiveIfDifferent(DatabaseConnectionKind.NetworkShare);
            }
            // The default local file counts as Local even when LocalDatabasePath is empty. A
            // working database at the data-directory db.gtp with no Local slot set therefore still
            // makes Local active.
            if (PathsEqual(currentPath, LocalDatabasePath)
                || PathsEqual(currentPath, GetDefaultLocalDatabasePath()))
            {
                return SetActiveIfDifferent(DatabaseConnectionKind.Local);
            }

            // DatabasePath matches no stored slot. Use Classify to pick the right slot kind and Active.
            var kind = DatabasePathValidationService.ClassifyPath(currentPath);
            // Only non-local paths get a slot here; an unmatched local path leaves both the slots
            // and the active kind untouched and reports no change.
            if (kind != DatabaseConnectionKind.Local)
            {
                // Writes the path into the slot of its classified kind, replacing any earlier
                // value there, before the active kind is switched to it.
                SetPathForKind(kind, currentPath);
                return SetActiveIfDifferent(kind);
            }
            return false;
        }

        // Set the Active kind; return true when the value actually changed.
        private bool SetActiveIfDifferent(DatabaseConnectionKind kind)
        {
            // Returning false for an unchanged value lets callers fold the results into one
            // changed flag without counting assignments that change nothing.
            if (ActiveDatabaseConnection == kind)
            {
                return false;
            }
            ActiveDatabaseConnection = kind;
            return true;
        }

        // Case-insensitive, trailing-separator-trimmed equality so WebDAV
        // and UNC paths compare consistently.
        private static bool PathsEqual(string left, string right)
        {
            // Blank or null on either side is never equal, not even two empty values, so unset
            // slots cannot match each other.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            // Only trailing separators are trimmed, and the comparison is ordinal and ignores
            // case, so "\\srv\share\" equals "\\SRV\share". Differing separators inside the path,
            // such as "a/b" versus "a\b", still compare unequal.
            return string.Equals(
                left.TrimEnd('\\', '/'),
                right.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes a connection path into the slot that corresponds to the given kind.
        /// When Local is passed but the path classifies as another kind, the classified
        /// kind wins. Silently no-ops on null / blank.
        /// </summary>
        public void SetPathForKind(DatabaseConnectionKind kind, string path)
        {
            // Blank input is ignored, so passing an empty value never clears a slot.
            if (string.IsNullOrWhiteSpace(path)) return;
            var realKind = DatabasePathValidationService.ClassifyPath(path);
            // Asking for Local with a path that classifies as network or WebDAV sends the write to
            // that kind's slot. The reverse is not applied, so an explicit network or WebDAV
            // request keeps its slot even if the path classifies as Local.
            if (kind == DatabaseConnectionKind.Local && realKind != DatabaseConnectionKind.Local)
            {
                kind = realKind;
            }
            // Any kind outside these three cases writes nothing.
            switch (kind)
            {
                case DatabaseConnectionKind.Local:
                    LocalDatabasePath = path;
                    break;
                case DatabaseConnectionKind.NetworkShare:
                    NetworkDatabasePath = path;
                    break;
                case DatabaseConnectionKind.WebDav:
                    WebDavDatabasePath = path;
                    break;
            }
        }

        public string GetDefaultLocalDatabasePath()
        {
            // Returns the bare file path without the connection-string prefix, the same location
            // the constructor wraps into DatabasePath, recomputed on each call from
            // DirectoryHelper.DataDirectory().
            return Path.Combine(DirectoryHelper.DataDirectory(), DEFAULT_DB_NAME);
        }

        /// <summary>
        /// Determines whether a path is a network share (UNC path or mapped network drive)
        /// </summary>
        public bool IsNetworkPath(string? path)
        {
            // Delegates entirely to DatabasePathValidationService; none of this instance's
            // settings affect the answer.
            return DatabasePathValidationService.IsUncOrMappedNetworkPath(path);
        }
    }
}
