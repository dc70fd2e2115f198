
/*
 * Application-wide constants: the window title, the server base URL, the database file name, a
 * German hint shown when classes are marked absent, chart colors and chat placeholder tokens. All
 * of them are plain literals except the server URL, which is taken from the environment.
 */
using GTP.Services;

namespace GTP.Common
{
    public static class Consts
    {
        #region URLs

        public const string CLOUD_URL_SUFFIX = "cloud-host.example";

        #endregion

        public static readonly string APP_TITLE = "Ganztagsplaner 2.1";
        /// <summary>
        /// This value is read once, when the class is first used. A later change to
        /// GTP_SERVER_BASE_URL has no effect, and an unset variable yields the built-in default.
        /// </summary>
        public static readonly string SERVER_BASE_URL = Environment.GetEnvironmentVariable("GTP_SERVER_BASE_URL") ?? "https://planner-server.example";
        public static readonly string DATABASE_FILENAME = "db.gtp";

        public static readonly string ABSENT_HINT_MESSAGE = "Es sind Klassen als abwesend markiert. Diese werden in der Auswertung nicht berücksichtigt.";

        #region Charts
        public const string DEFAULT_MODEL = "llama3.2:3b";

        /// <summary>
        /// The colors are #AARRGGBB strings, and the leading FF makes each one fully opaque.
        /// </summary>
        public static readonly string BAR_CHART_LIGHT_BLUE = "#FF25A0DA";
        public static readonly string BAR_CHART_DARK_BLUE = "#FF123456";
        public static readonly string BAR_CHART_ORANGE = "#FFFFA500";

        public static readonly string PIE_CHART_BLUE = "#FF25A0DA";
        public static readonly string PIE_CHART_ORANGE = "#FFFFA500";
        public static readonly string PIE_CHART_DARK_GREEN = "#FF8EC441";
        public static readonly string PIE_CHART_LIGHT_GREEN = "#FFD4DF32";

        #endregion

        #region Chat Placeholders
        public static readonly string PLACEHOLDER_FIRSTNAME = "[Vorname]";
        public static readonly string PLACEHOLDER_LASTNAME = "[Nachname]";
        public static readonly string PLACEHOLDER_SCHOOLCLASS = "[Klasse]";
        #endregion
    }

}
