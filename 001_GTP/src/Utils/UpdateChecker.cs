/*
 * Asks the update server whether a newer program version exists: GET {SERVER_BASE_URL}/version.json
 * answers {"version": "2.1.3", "notes": "..."}. A newer version opens UpdateAvailableDialog (whose
 * download button fetches download-track.php); otherwise NoUpdateAvailableDialog when asked for.
 * The automatic check at start-up stays silent on errors and skips the day after "Später".
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Windows;
using GTP.Common;
using GTP.Config;
using GTP.Services;
using Serilog;

namespace GTP.Utils
{
    public static class UpdateChecker
    {
        /// <summary>
        /// One client is shared by every check and is created on first use of the class.
        /// CreateClient gives it a 15-second timeout and the user-agent header.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();

        /// <summary>
        /// TrimEnd keeps a base address that ends in a slash from producing a double slash before
        /// version.json.
        /// </summary>
        private static string VersionUrl => Consts.SERVER_BASE_URL.TrimEnd('/') + "/version.json";

        /// <summary>
        /// Target of the version.json answer. GetFromJsonAsync uses the web defaults of
        /// System.Text.Json, which match names without regard to case, so "version" and "notes"
        /// bind here.
        /// </summary>
        private sealed class VersionInfo
        {
            public string? Version { get; set; }
            public string? Notes { get; set; }
        }

        /// <summary>
        /// showNoUpdateMessage only decides whether "no update" is reported. manualCheck skips the
        /// reminder delay and turns failures into an error dialog instead of a silent log entry.
        /// </summary>
        public static async Task CheckForUpdateAsync(bool showNoUpdateMessage, bool manualCheck)
        {
            // Only the automatic check honours a postponed reminder. It returns here before any
            // network request is made.
            if (!manualCheck && RemindedWithinLastDay())
            {
                Log.Debug("Update-Prüfung übersprungen: Erinnerung wurde zurückgestellt");
                return;
            }

            var current = CurrentVersion();
            (Version Version, string Notes)? latest;
            try
            {
                // Null here means either the server's version is not newer or its answer names no
                // version that can be read.
                latest = await GetAvailableUpdateAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is System.Text.Json.JsonException)
            {
                // An HttpClient timeout arrives as TaskCanceledException, so timeouts land here
                // together with network errors and malformed JSON.
                Log.Warning(ex, "Update-Prüfung fehlgeschlagen ({Url})", VersionUrl);
                if (manualCheck)
                {
                    // Dialogs go through OnUiThread because the code after the await may not be
                    // running on the UI thread.
                    OnUiThread(() => DialogService.ShowError(
                        "Die Prüfung auf Updates ist fehlgeschlagen. Bitte prüfen Sie die Internetverbindung und versuchen Sie es später erneut.",
                        "Update-Prüfung"));
                }
                return;
            }

            if (latest != null)
            {
                Log.Information("Update verfügbar: {Latest} (installiert: {Current})", latest.Value.Version, current);
                var message = $"Eine neue Version des Ganztagsplaners ist verfügbar.\n\nInstallierte Version: {current}\nNeue Version: {latest.Value.Version}";
                // The server's notes follow after a blank line and are trimmed; blank notes add
                // nothing.
                if (!string.IsNullOrWhiteSpace(latest.Value.Notes))
                    message += "\n\n" + latest.Value.Notes.Trim();
                OnUiThread(() => DialogService.ShowUpdateAvailable(message));
            }
            else if (showNoUpdateMessage)
            {
                OnUiThread(() => DialogService.ShowNoUpdateAvailable(current.ToString()));
            }
        }

        /// <summary>
        /// The version the server offers if it is newer than this program, else null.
        /// </summary>
        public static async Task<(Version Version, string Notes)?> GetAvailableUpdateAsync()
        {
            var latest = await GetLatestVersionAsync();
            return latest != null && latest.Value.Version > CurrentVersion() ? latest : null;
        }

        /// <summary>
        /// The version the server offers, or null when its answer names none.
        /// </summary>
        public static async Task<(Version Version, string Notes)?> GetLatestVersionAsync()
        {
            var info = await Http.GetFromJsonAsync<VersionInfo>(VersionUrl);
            // Version.TryParse needs at least two parts and returns false for null, so "2", "v2.1"
            // or a missing field all give null.
            return info != null && Version.TryParse(info.Version?.Trim(), out var version)
                ? (Normalize(version), info.Notes ?? "")
                : null;
        }

        /// <summary>
        /// Falls back to 1.0 when the assembly carries no version.
        /// </summary>
        private static Version CurrentVersion()
            => Normalize(typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(1, 0));

        /// <summary>
        /// Missing parts count as 0, so "2.1" equals "2.1.0.0".
        /// </summary>
        private static Version Normalize(Version v)
            => new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));

        /// <summary>
        /// UpdateAvailableDialog stores the time of "Später" in LastUpdateReminderDate.
        /// </summary>
        private static bool RemindedWithinLastDay()
        {
            try
            {
                var stored = ServiceLocator.ConfigurationService.Configuration.LastUpdateReminderDate;
                // The stored text is parsed in the current culture; empty or unreadable text
                // counts as no reminder. A reminder stored 20 hours ago gives 20 h < 24 h, so the
                // check is skipped; one stored 25 hours ago does not skip it.
                return DateTime.TryParse(stored, out var remindedAt) && DateTime.Now - remindedAt < TimeSpan.FromDays(1);
            }
            catch (Exception)
            {
                // Any failure while reading the configuration counts as no reminder, so the check
                // goes ahead.
                return false;
            }
        }

        private static void OnUiThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Without an application dispatcher, or when already on the UI thread, the action runs
            // at once. Otherwise Invoke blocks the calling thread until the action returns.
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // ToString(2) keeps only major and minor, e.g. "2.1". The header therefore reads
            // "Ganztagsplaner-UpdateChecker/2.1".
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(2) ?? "2.1";
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"Ganztagsplaner-UpdateChecker/{version}");
            return client;
        }
    }
}
