using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GTP.Utils;
using GTP.Types;
using GTP.Services;

namespace GTP.Config
{
    /// <summary>
    /// Settings object persisted as JSON by ConfigurationService. Members marked JsonIgnore are
    /// views over stored strings and are never written to the file; everything else round-trips.
    /// </summary>
    public class Configuration
    {
        private const string ONLINE_URL_MANUAL = "http://www.manual-download.example/download/Handbuch_V11.pdf";
        private const string DEFAULT_DB_NAME = "db.gtp";
        private const string CONNECTION_STRING_FORMAT = "Data Source={0}";
        /// <summary>
        /// Must match the text CONNECTION_STRING_FORMAT puts in front of the path, because the
        /// normalized properties strip exactly this text to recover a plain file path.
        /// </summary>
        private const string CONNECTION_STRING_PREFIX = "Data Source=";
        private string _onlineManualUrl;

        public bool ShowWelcome { get; set; } = true;

        // Email Configuration
        public string SmtpServer { get; set; }
        public int SmtpPort { get; set; } = 587;
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; } // Encrypted
        public string SmtpFromEmail { get; set; }
        public string SmtpFromName { get; set; }
        public bool SmtpUseSsl { get; set; } = true;
        public int SmtpDelayBetweenEmails { get; set; } = 500; // ms
        public string SmtpBccEmail { get; set; }
        public bool SmtpTestMode { get; set; }

        // Email Templates
        public string EmailParentLetterSubject { get; set; } = "Ganztagsangebote für {Vorname} {Nachname}";
        public string EmailParentLetterBody { get; set; } = @"<p>Sehr geehrte Eltern von {Vorname} {Nachname},</p>
<p>im Folgenden sind die Ganztagsangebote aufgelistet, die Ihr Kind wöchentlich wahrnimmt.</p>
{Angebotsliste}
<p>Mit freundlichen Grüßen<br/>
Ihre Schulleitung</p>";

        // Online Meeting Configuration
        public string DataAccessEndpoint { get; set; } = "musterschule-gtp";
        public string DataAccessPassword { get; set; } = "";
        public string OnlineParentAppUrl { get; set; } = "https://parent-portal.example/online";
        public string OnlineTitle { get; set; } = "Ganztagsangebote";
        public string OnlineDescription { get; set; } = "Wählen Sie die gewünschten Angebote für Ihr Kind aus.  Bitte beachten Sie, dass ggf. nicht alle Angebote auch für alle Jahrgangsstufen vorgesehen sind.";
        public bool IsLocalDataAccess { get; set; } = true;
        
        /// <summary>
        /// Stores column visibility settings for all DataGrids in the application.
        /// Dictionary key: View name (e.g., "OfferingsView"), Value: Dictionary with column key and visibility
        /// </summary>
        public Dictionary<string, Dictionary<string, bool>> GridColumnVisibility { get; set; } = new Dictionary<string, Dictionary<string, bool>>();

        /// <summary>
        /// System.Text.Json calls this constructor before applying file values, so every default
        /// here stands for any key missing from an older or hand-edited settings file.
        /// </summary>
        public Configuration()
        {
            KeyAG = 15;
            KeyTeacherFactor = 75;
            KeyLearnTime = 12;
            KeyLunch = 25;
            KeyGroup = 20;
            FactorSpecialEducation = 2;
            LicenceKey = "";
            // One entry per offering type as a start time plus minutes; the defaults chain without
            // gaps, e.g. 12:15 + 45 = 13:00, 13:00 + 45 = 13:45, 13:45 + 45 = 14:30, then a
            // 60-minute group until 15:30.
            OfferingTimes = new Dictionary<OfferingType, OfferingTimeConfiguration>
            {
                [OfferingType.AG] = new OfferingTimeConfiguration("12:15", 45),
                [OfferingType.LearnTime] = new OfferingTimeConfiguration("13:00", 45),
                [OfferingType.Lunch] = new OfferingTimeConfiguration("13:45", 45),
                [OfferingType.Group] = new OfferingTimeConfiguration("14:30", 60)
            };
            // DatabasePath is still null at this point in a constructor, so this branch always
            // runs and every new instance starts on the local default; a deserialized file value
            // then overwrites it.
            if (DatabasePath == null)
            {
                // Store database in the same location as other DirectoryHelper files
                string dataPath = DirectoryHelper.DataDirectory();
                // Stored as a full connection string, not a bare path; use DatabasePathNormalized
                // wherever a file path is needed.
                DatabasePath = string.Format(CONNECTION_STRING_FORMAT, Path.Combine(dataPath, DEFAULT_DB_NAME));
            }
            // Colors are kept as ARGB hex strings so they serialize as text; the typed Color
            // properties below parse them on every read.
            HeadingForegroundColorString = "#FF2E9DE6";
            HeadingBackgroundColorString = "#FFFFFFFF";
            HeaderRowForegroundColorString = "#FFFFFFFF"; // White text on dark blue header
            HeaderRowBackgroundColorString = "#FF1976D2"; // Material Blue 700 for header
            EvenRowForegroundColorString = "#FF212121"; // Dark grey text on light blue
            EvenRowBackgroundColorString = "#FFE3F2FD"; // Material Blue 50
            OddRowForegroundColorString = "#FF212121"; // Dark grey text on white
            OddRowBackgroundColorString = "#FFFFFFFF"; // White
            AgBackgroundColorString = "#FF7370E3";
            LunchBackgroundColorString = "#FF2ACACD";
            LearntimeBackgroundColorString = "#FFEDE7F6";
            GroupBackgroundColorString = "#FFE0F7FA";
            ShowGroupUntil13 = false;
            PrintCharts = false;
            ExpertMode = false;
            UseTeacherBackgroundColor = false;
            LetterToParentsHeading = "Information Ganztagsangebot";
            LetterToParentsText = "Guten Tag,\n\nim Folgenden sind die Ganztagsangebote aufgelistet, die ihr Kind [Vorname] [Nachname] ([Klasse]) wöchentlich wahrnimmt.";
            LetterToParentsEnding = "Mit freundlichen Grüßen\nName der Schule";
            // Word-like print PDF font and size defaults
            HeadingFontFamily = "ARIAL"; // Consistent: noch Arial (kann in Config angepasst werden)
            HeadingFontSize = 20;
            HeaderCellsFontFamily = "ARIAL"; // Consistent: noch Arial (kann in Config angepasst werden)
            HeaderCellsFontSize = 12;
            CellsFontFamily = "ARIAL"; // Consistent: noch Arial (kann in Config angepasst werden)
            CellsFontSize = 8;
            FooterFontFamily = "ARIAL";
            FooterFontSize = 8;
            FooterFontColorString = "#FF808080"; // Gray
            HintFontFamily = "ARIAL";
            HintFontSize = 10;
            HintFontColorString = "#FF808080"; // Gray
            LetterToParentsFontFamily = "Arial";
            LetterToParentsHeadingFontSize = 16;
            LetterToParentsContentFontSize = 12;
            LetterToParentsClosingFontSize = 11;
            ShowOfferingTimes = false;
            ShowOfferingRooms = true; // Default: Räume anzeigen
            UseTableFormatInLetter = true; // Default: Tabellenformat verwenden
            RouteCardsPerPage = 4;
            // Assigning the constant here means a file value of null still falls back to it
            // through the getter.
            OnlineManualUrl = ONLINE_URL_MANUAL;
            
            // Online Registration Letter defaults
            OnlineRegistrationLetterHeading = "Online-Anmeldung Ganztagsangebot";
            OnlineRegistrationLetterIntroText = "Sehr geehrte Eltern,";
            OnlineRegistrationLetterMainText = "Sie haben die Möglichkeit, die Ganztagsangebote für Ihr Kind [Vorname] [Nachname] ([Klasse]) online anzumelden.\n\nVerwenden Sie dazu einen der folgenden Wege:";
            OnlineRegistrationLetterClosingText = "Mit freundlichen Grüßen\nIhre Schulleitung";
            OnlineRegistrationLetterFontFamily = "Arial";
            OnlineRegistrationLetterHeadingFontSize = 16;
            OnlineRegistrationLetterContentFontSize = 12;
            OnlineRegistrationLetterClosingFontSize = 11;
            
            // Online Parent Area settings defaults
            OnlineShowOfferingTimes = true;
            OnlineShowOfferingRooms = true;
            OnlineShowOfferingTeachers = false;
            OnlineAllowGapsInSelection = false;
            
            // Theme settings defaults
            SelectedTheme = AppTheme.SecondFloor;
            SelectedThemeMode = ThemeMode.Default;
            
            // Logging settings defaults
            MinimumLogLevel = Services.LogLevel.Information;
            // Any SQL model value set here is checked again after loading, and
            // ConfigurationService replaces it unless it is one of its accepted names.
            SelectedAIModel = "llama3.2:3b"; // Fast fallback model (installed)
            SelectedSqlModel = "sqlcoder:7b"; // Specialized SQL generation model (installed)
            ShowChatBotTab = false; // Hidden by default for expert/Ctrl+F7 only
        }
        public int KeyTeacherFactor { get; set; }
        public int KeyAG { get; set; }

        public int KeyLearnTime { get; set; }
        public int KeyLunch { get; set; }
        public int KeyGroup { get; set; }
        public int FactorSpecialEducation { get; set; }
        public string LicenceKey { get; set; }
        public string LicenceOwner { get; set; }
        public string LastUpdateReminderDate { get; set; } // Store last reminder date for software updates
        public DateTime? LastLicenseExpiryWarning { get; set; } // Store last license expiry warning date
        public string OnlineManualUrl { 
            // A null from the file or a setter yields the built-in manual address instead of null;
            // an empty string is kept as is.
            get => _onlineManualUrl ?? ONLINE_URL_MANUAL;
            set => _onlineManualUrl = value;
        }
        public string OnlineManualVisibility { get; set; }
        /// <summary>
        /// Database connection string in the form "Data Source=&lt;path&gt;".
        /// </summary>
        public string DatabasePath { get; set; }
        
        // Network Database Path Management
        /// <summary>
        /// Stores the original network database path when user consciously connects to network.
        /// This allows restore functionality even after network becomes unavailable.
        /// </summary>
        public string OriginalNetworkDatabasePath { get; set; }
        
        /// <summary>
        /// Network database path prompt setting. 
        /// false = prompt user always for network restore
        /// true = never prompt, always use local database
        /// </summary>
        public bool SuppressNetworkDatabasePrompt { get; set; }
        public string HeadingForegroundColorString { get; set; }
        public string HeadingBackgroundColorString { get; set; }
        public string HeaderRowForegroundColorString { get; set; }
        public string HeaderRowBackgroundColorString { get; set; }
        public string EvenRowForegroundColorString { get; set; }  // NEW: Even row text color
        public string EvenRowBackgroundColorString { get; set; }  // NEW: Even row background color
        public string OddRowForegroundColorString { get; set; }   // NEW: Odd row text color  
        public string OddRowBackgroundColorString { get; set; }   // NEW: Odd row background color
        public string AgBackgroundColorString { get; set; }
        public string LunchBackgroundColorString { get; set; }
        public string LearntimeBackgroundColorString { get; set; }
        public string GroupBackgroundColorString { get; set; }
        public bool ShowGroupUntil13 { get; set; }
        public bool PrintCharts { get; set; }
        public bool ExpertMode { get; set; }
        public bool UseTeacherBackgroundColor { get; set; }
        public string LetterToParentsHeading { get; set; }
        public string LetterToParentsText { get; set; }
        public string LetterToParentsEnding { get; set; }
        // Font settings for Word-like print PDF
        public string HeadingFontFamily { get; set; }
        public int HeadingFontSize { get; set; }
        public string HeaderCellsFontFamily { get; set; }
        public int HeaderCellsFontSize { get; set; }
        public string CellsFontFamily { get; set; }
        public int CellsFontSize { get; set; }
        public string FooterFontFamily { get; set; }
        public int FooterFontSize { get; set; }
        public string FooterFontColorString { get; set; }
        public string HintFontFamily { get; set; }
        public int HintFontSize { get; set; }
        public string HintFontColorString { get; set; }
        // Letter to parents font settings
        public string LetterToParentsFontFamily { get; set; }
        public int LetterToParentsHeadingFontSize { get; set; }
        public int LetterToParentsContentFontSize { get; set; }
        public int LetterToParentsClosingFontSize { get; set; }

        // Letter PDF spezifische Einstellungen
        public bool ShowOfferingTimes { get; set; }            // Wenn true, werden die Angebotszeiten im Elternbrief angezeigt
        public bool ShowOfferingRooms { get; set; }            // Wenn true, werden die Räume für Angebote angezeigt
        public bool UseTableFormatInLetter { get; set; }       // Wenn true, werden die Angebote in einer Tabelle dargestellt
        /// <summary>
        /// The shown code does not enforce these values; any integer from the file is accepted.
        /// </summary>
        public int RouteCardsPerPage { get; set; }             // Anzahl der Laufkarten pro Seite (2, 4, 6 oder 8)
        
        // Theme Settings (replaces HTML theme storage)
        public AppTheme SelectedTheme { get; set; }            // Selected theme (FirstFloor or SecondFloor)
        public ThemeMode SelectedThemeMode { get; set; }       // Selected mode (Light or Dark)
        
        // Logging Settings
        public Services.LogLevel MinimumLogLevel { get; set; } // Minimum log level for output
        
        // Global Offering Time Configuration
        public Dictionary<OfferingType, OfferingTimeConfiguration> OfferingTimes { get; set; }
        
        // Chat Model Configuration
        public string SelectedAIModel { get; set; }            // Currently selected general AI model for chat bot
        public bool ShowChatBotTab { get; set; }               // Whether to show chat bot tab (Ctrl+F7 to toggle)

        // Online Parent Area Configuration
        public bool OnlineShowOfferingTimes { get; set; }      // Whether to show offering times in online parent area
        public bool OnlineShowOfferingRooms { get; set; }      // Whether to show offering rooms in online parent area
        public bool OnlineShowOfferingTeachers { get; set; }   // Whether to show offering teachers in online parent area (typically no)
        public bool OnlineShowOfferingAdditionalInfo { get; set; } // Whether to show additional information dialog in parent online area
        public bool OnlineAllowGapsInSelection { get; set; }   // Whether to allow selecting the same offering multiple times per day (gaps)
        public bool OnlineRequireAllOfferingTypes { get; set; } = false;  // Whether to require selection of all three offering types (AG, L, 7)
        public bool OnlineRequireClassSelection { get; set; } = false;    // Whether to require class selection in online parent area
        /// <summary>
        /// Null means parents can make selections without a time limit.
        /// </summary>
        public DateTime? OnlineSelectionDeadline { get; set; } // Deadline for parent selections (null = no deadline)
        
        // Online Registration Letter Configuration
        public string OnlineRegistrationLetterHeading { get; set; }         // Heading for online registration letter
        public string OnlineRegistrationLetterIntroText { get; set; }       // Introduction text for online registration letter
        public string OnlineRegistrationLetterMainText { get; set; }        // Main text with placeholders for online access method
        public string OnlineRegistrationLetterClosingText { get; set; }     // Closing text for online registration letter
        public string OnlineRegistrationLetterFontFamily { get; set; }      // Font family for online registration letter
        public int OnlineRegistrationLetterHeadingFontSize { get; set; }    // Heading font size for online registration letter
        public int OnlineRegistrationLetterContentFontSize { get; set; }    // Content font size for online registration letter
        public int OnlineRegistrationLetterClosingFontSize { get; set; }    // Closing font size for online registration letter

        /// <summary>
        /// Only the encrypted form in DataAccessPassword is saved; reading and writing this
        /// property encrypts or decrypts on every access, so assigning it replaces the stored value
        /// immediately.
        /// </summary>
        [JsonIgnore]
        public string DataAccessPasswordDecrypted 
        { 
            get => GTP.Utils.PasswordEncryption.DecryptPassword(DataAccessPassword);
            set => DataAccessPassword = GTP.Utils.PasswordEncryption.EncryptPassword(value);
        }

        [JsonIgnore]
        public bool IsRemoteDataAccess => !IsLocalDataAccess;

        [JsonIgnore]
        public string RemoteApiUrl => IsRemoteDataAccess ? DataAccessEndpoint : null;
        
        /// <summary>
        /// Overwritten with the running assembly version on every load and save, so a value typed
        /// into the file does not last.
        /// </summary>
        public string AppVersion { get; set; }                 // Track version for migration
        public int StartupMessageIndex { get; set; }           // Track splash screen startup message index

        /// <summary>
        /// Same scheme as DataAccessPasswordDecrypted; the plain password never reaches the JSON
        /// file.
        /// </summary>
        [JsonIgnore]
        public string SmtpPasswordDecrypted
        {
            get => GTP.Utils.PasswordEncryption.DecryptPassword(SmtpPassword);
            set => SmtpPassword = GTP.Utils.PasswordEncryption.EncryptPassword(value);
        }

        [JsonIgnore]
        public bool IsSmtpConfigured => !string.IsNullOrWhiteSpace(SmtpServer) 
                                       && !string.IsNullOrWhiteSpace(SmtpUsername) 
                                       && !string.IsNullOrWhiteSpace(SmtpFromEmail);

        #region Color Properties

        /// <summary>
        /// These getters throw if the stored string is null or not a color ColorConverter can
        /// parse; only the footer and hint colors below fall back to gray.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Media.Color HeadingForegroundColor
        {
            get => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(HeadingForegroundColorString);
            // Color.ToString() produces "#AARRGGBB", the same form as the defaults, so a
            // set-then-get returns the same color.
            set => HeadingForegroundColorString = value.ToString();
        }

        [JsonIgnore]
        public System.Windows.Media.Color HeadingBackgroundColor
        {
            get => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(HeadingBackgroundColorString);
            set => HeadingBackgroundColorString = value.ToString();
        }

        [JsonIgnore]
        public System.Windows.Media.Color HeaderRowForegroundColor  
        {
            get => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(HeaderRowForegroundColorString);
            set => HeaderRowForegroundColorString = value.ToString();
        }

        [JsonIgnore]
        public System.Windows.Media.Color HeaderRowBackgroundColor
        {
            get => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(HeaderRowBackgroundColorString);
            set => HeaderRowBackgroundColorString = value.ToString();
        }

        [JsonIgnore]
        public System.Windows.Media.Color EvenRowForegroundColor     // NEW: Even row text color
        {
            get => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(EvenRowForegroundColorString);
            set => EvenRowForegroundColorString = value.ToString();
        }

        [JsonIgnore]
        public System.Windows.Media.Color EvenRowBackgroundColor     // NEW: Even row background color
        {
            get => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(EvenRowBackgroundColorString);
            set => EvenRowBackgroundColorString = value.ToString();
        }

        [JsonIgnore]
        public System.Windows.Media.Color OddRowForegroundColor      // NEW: Odd row text color
        {
            get => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(OddRowForegroundColorString);
            set => OddRowForegroundColorString = value.ToString();
        }

        [JsonIgnore]
        public System.Windows.Media.Color OddRowBackgroundColor      // NEW: Odd row background color
        {
            get => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(OddRowBackgroundColorString);
            set => OddRowBackgroundColorString = value.ToString();
        }

        [JsonIgnore]
        public System.Windows.Media.Color AgBackgroundColor
        {
            get => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(AgBackgroundColorString);
            set => AgBackgroundColorString = value.ToString();
        }

        [JsonIgnore]
        public System.Windows.Media.Color LunchBackgroundColor
        {
            get => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(LunchBackgroundColorString);
            set => LunchBackgroundColorString = value.ToString();
        }

        [JsonIgnore]
        public System.Windows.Media.Color LearntimeBackgroundColor
        {
            get => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(LearntimeBackgroundColorString);
            set => LearntimeBackgroundColorString = value.ToString();
        }

        [JsonIgnore]
        public System.Windows.Media.Color GroupBackgroundColor
        {
            get => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(GroupBackgroundColorString);
            set => GroupBackgroundColorString = value.ToString();
        }

        [JsonIgnore]
        public System.Windows.Media.Color FooterFontColor
        {
            get 
            { 
                // Empty, null or unparsable strings all become gray, so a broken file value cannot
                // stop footer rendering.
                try
                {
                    return string.IsNullOrEmpty(FooterFontColorString) ? System.Windows.Media.Colors.Gray : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(FooterFontColorString);
                }
                catch
                {
                    return System.Windows.Media.Colors.Gray;
                }
            }
            set => FooterFontColorString = value.ToString();
        }

        [JsonIgnore]
        public System.Windows.Media.Color HintFontColor
        {
            get 
            { 
                try
                {
                    return string.IsNullOrEmpty(HintFontColorString) ? System.Windows.Media.Colors.Gray : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(HintFontColorString);
                }
                catch
                {
                    return System.Windows.Media.Colors.Gray;
                }
            }
            set => HintFontColorString = value.ToString();
        }

        #endregion

        #region Database Path Helpers

        /// <summary>
        /// Legacy compatibility property - returns normalized database path.
        /// Remove "Data Source=" prefix from DatabasePath.
        /// </summary>
        [JsonIgnore]
        public string DatabasePathNormalized => DatabasePath?.Replace(CONNECTION_STRING_PREFIX, "") ?? "";
        
        /// <summary>
        /// Normalized original network database path without "Data Source=" prefix.
        /// </summary>
        [JsonIgnore]
        public string OriginalNetworkDatabasePathNormalized => OriginalNetworkDatabasePath?.Replace(CONNECTION_STRING_PREFIX, "") ?? "";
        
        /// <summary>
        /// Updates DatabasePath (with connection string format).
        /// Handles network path detection and original path preservation.
        /// </summary>
        public void UpdateDatabaseLocation(string newFile, bool saveOriginalNetworkPath = false)
        {
            // Save original network path if requested and path is network
            if (saveOriginalNetworkPath && IsNetworkPath(DatabasePathNormalized))
            {
                var originalPath = DatabasePathNormalized;
                OriginalNetworkDatabasePath = originalPath;
                
                // Debug: Log what we just saved
                Console.WriteLine($"[DEBUG] Saved original network path: '{originalPath}' (was: '{OriginalNetworkDatabasePath}')");
            }
            else if (saveOriginalNetworkPath)
            {
                Console.WriteLine($"[DEBUG] Not saving original path - IsNetworkPath: {IsNetworkPath(DatabasePathNormalized)}, Current path: '{DatabasePathNormalized}'");
            }
            
            // Update DatabasePath with proper connection string format
            string normalizedPath;
            
            // Null restores the default local database; an empty string instead counts as a
            // provided path and is stored as "Data Source=".
            if (newFile == null)
            {
                // Reset to default local path
                string defaultLocal = Path.Combine(DirectoryHelper.DataDirectory(), DEFAULT_DB_NAME);
                normalizedPath = string.Format(CONNECTION_STRING_FORMAT, defaultLocal);
            }
            else
            {
                // Use provided path
                normalizedPath = string.Format(CONNECTION_STRING_FORMAT, newFile);
                
                // If this is a network path and we don't have an original path saved, save it
                if (IsNetworkPath(newFile) && string.IsNullOrEmpty(OriginalNetworkDatabasePath))
                {
                    OriginalNetworkDatabasePath = newFile;
                }
            }
            
            DatabasePath = normalizedPath;
        }
        
        /// <summary>
        /// Gets the default local database path in the application data directory.
        /// </summary>
        public string GetDefaultLocalDatabasePath()
        {
            return Path.Combine(DirectoryHelper.DataDirectory(), DEFAULT_DB_NAME);
        }
        
        /// <summary>
        /// Determines if a path is a network path (UNC or mapped network drive).
        /// </summary>
        public bool IsNetworkPath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return false;
                // Check for UNC paths (\\server\share)
                if (path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
                    return true;

                // Check for mapped network drives
                if (Path.IsPathRooted(path) && path.Length >= 2 && path[1] == ':')
                {
                    char driveLetter = path[0];
                    var driveInfo = new DriveInfo(driveLetter.ToString());
                    
                    // Check if it's a network drive
                    if (driveInfo.IsReady && driveInfo.DriveType == System.IO.DriveType.Network)
                        return true;
                }

                return false;
            }
            catch (Exception)
            {
                // If we can't determine, assume local for safety
                return false;
            }
        }

        #endregion
    }
}
