/*
 * Backs a dialog that deletes all published offerings, parent selections and, optionally,
 * registration codes from the online parent-app server. LoadDataAsync is public and fills the
 * online counts from the API client. It must run before a retract for the prompt to show real
 * numbers, since the counts start at zero. RetractAsync shows those counts in a confirmation
 * prompt, then sends the retract request with the locally published offerings and uploaded
 * students read from the data service. Progress goes to LogMessages through the WPF dispatcher,
 * while IsRetracting, CanRetract and CanClose lock the dialog during the run; on success the
 * hosting DialogWindow closes after a pause.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.Entities;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using Microsoft.Extensions.Logging;

namespace GTP.DialogWindows
{
    public partial class RetractOfferingsDialogViewModel : ObservableObject
    {
        #region Private Properties

        /// <summary>
        /// Provides access to the application's configuration settings.
        /// </summary>
        private Configuration Configuration => _configurationService.Configuration;

        /// <summary>
        /// Injected services: _dataService supplies the local students and offerings, _apiClient
        /// talks to the server, and _configurationService backs the Configuration property.
        /// </summary>
        private readonly IDataService _dataService;
        private readonly OnlineParentAppApiClient _apiClient;
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<RetractOfferingsDialogViewModel> _logger;

        #endregion

        #region Public Properties

        /// <summary>
        /// The window that hosts this dialog.
        /// </summary>
        public Window DialogWindow { get; set; } = null!;

        #endregion

        #region Observable Properties

        /// <summary>
        /// Lines shown in the progress log. They are added only through AddLogMessage; the one
        /// direct change is the synchronous Clear at the start of a retract.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> logMessages = new();

        /// <summary>
        /// Set when a confirmed retract starts and reset only on failure. After success it stays
        /// true until the window closes, so Close keeps asking for confirmation during the final
        /// delay.
        /// </summary>
        [ObservableProperty]
        private bool isRetracting = false;

        [ObservableProperty]
        private bool canRetract = true;

        /// <summary>
        /// False from the start of a retract until a reported failure or an exception restores it.
        /// </summary>
        [ObservableProperty]
        private bool canClose = true;

        [ObservableProperty]
        private string progressText;

        [ObservableProperty]
        private bool isProgressIndeterminate = true;

        #endregion

        #region Online Statistics

        /// <summary>
        /// Filled by LoadDataAsync and 0 until it runs. These are the numbers the confirmation
        /// prompt and the progress statistics show, not the deleted counts the server reports back.
        /// </summary>
        [ObservableProperty]
        private int onlineOfferingsCount;

        [ObservableProperty]
        private int onlineSelectionsCount;

        [ObservableProperty]
        private int onlineCodesCount;

        #endregion

        #region Options

        /// <summary>
        /// When true, the retract request also asks the server to delete registration codes, and
        /// the code count appears in both the prompt and the result log.
        /// </summary>
        [ObservableProperty]
        private bool includeStudentCodes;

        #endregion

        #region Error Handling

        [ObservableProperty]
        private string errorMessage;

        [ObservableProperty]
        private bool hasError;

        #endregion

        #region Constructor

        public RetractOfferingsDialogViewModel(
            IDataService dataService,
            OnlineParentAppApiClient apiClient,
            IConfigurationService configurationService,
            ILogger<RetractOfferingsDialogViewModel> logger)
        {
            _dataService = dataService;
            _apiClient = apiClient;
            _configurationService = configurationService;
            _logger = logger;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Loads online statistics from server
        /// </summary>
        public async Task LoadDataAsync()
        {
            try
            {
                _logger.LogInformation("Lade aktuelle Online-Statistiken");

                // Get server stats
                var stats = await _apiClient.GetStatsAsync();

                // A null stats object is treated as a load failure, and registered codes are
                // fetched only when stats arrive. A null codes list counts as 0.
                if (stats != null)
                {
                    OnlineOfferingsCount = (int)stats.PublishedOfferings;
                    OnlineSelectionsCount = (int)stats.ParentSelections;

                    // Get registered codes count
                    var registeredCodes = await _apiClient.GetRegisteredCodesAsync();
                    OnlineCodesCount = registeredCodes?.Count ?? 0;

                    _logger.LogInformation(
                        "Statistiken geladen: Angebote={Offerings}, Anmeldungen={Selections}, Codes={Codes}",
                        OnlineOfferingsCount,
                        OnlineSelectionsCount,
                        OnlineCodesCount);
                }
                else
                {
                    _logger.LogWarning("Konnte Statistiken nicht vom Server laden");
                    HasError = true;
                    // HasError is cleared only when a retract starts, so a later successful load
                    // still shows the earlier error.
                    ErrorMessage = "Konnte die aktuellen Daten nicht vom Server laden.\n\n" +
                                  "Möglicherweise sind noch keine Daten veröffentlicht oder der Server ist nicht erreichbar.";

                    // Set to 0 to avoid showing incorrect data
                    OnlineOfferingsCount = 0;
                    OnlineSelectionsCount = 0;
                    OnlineCodesCount = 0;
                }
            }
            catch (Exception ex)
            {
                // Any exception from either API call ends here. The counts are zeroed even if some
                // were already set before the throw.
                _logger.LogError(ex, "Fehler beim Laden der Statistiken");
                HasError = true;
                ErrorMessage = $"Fehler beim Laden der Daten:\n{ex.Message}";

                // Set to 0 to avoid showing incorrect data
                OnlineOfferingsCount = 0;
                OnlineSelectionsCount = 0;
                OnlineCodesCount = 0;
            }
        }

        /// <summary>
        /// Retracts all online offerings
        /// </summary>
        [RelayCommand]
        private async Task RetractAsync()
        {
            // Confirmation dialog
            var confirmMessage = "⚠ WARNUNG: Diese Aktion kann nicht rückgängig gemacht werden!\n\n" +
                                 $"Es werden gelöscht:\n" +
                                 $"• {OnlineOfferingsCount} Angebote\n" +
                                 $"• {OnlineSelectionsCount} Eltern-Anmeldungen\n";

            // The code line is added only when codes will be deleted, so the prompt lists exactly
            // what the request will remove.
            if (IncludeStudentCodes)
            {
                confirmMessage += $"• {OnlineCodesCount} Anmelde-Codes\n";
            }

            confirmMessage += "\nMöchten Sie wirklich ALLE Online-Daten zurückziehen?";

            // The callback writes confirmed, which is read right after ShowConfirm returns. If the
            // callback has not run by then, confirmed is still false and the retract is treated as
            // declined.
            bool confirmed = false;
            DialogService.ShowConfirm(
                confirmMessage,
                result => confirmed = result,
                "Bestätigung erforderlich",
                "Ja",
                "Nein"
            );

            if (!confirmed)
            {
                _logger.LogInformation("Zurückziehen abgebrochen durch Benutzer");
                return;
            }

            // The dialog is locked before the try block so that both a reported failure and a
            // thrown error can restore CanRetract and CanClose. Clearing HasError here also
            // removes any earlier load error.
            IsRetracting = true;
            HasError = false;
            ErrorMessage = string.Empty;
            CanRetract = false;
            CanClose = false;
            // Clear runs at once, while AddLogMessage only queues its adds on the dispatcher, so
            // the new lines appear after the clear.
            LogMessages.Clear();

            try
            {
                _logger.LogInformation("Beginne Zurückziehen (IncludeCodes={IncludeCodes})", IncludeStudentCodes);

                AddLogMessage("╔════════════════════════════════════════╗");
                AddLogMessage("║  Online-Angebote zurückziehen          ║");
                AddLogMessage("╚════════════════════════════════════════╝");
                AddLogMessage("");

                ProgressText = "Bereite Rückzug vor...";
                // The await yields to the dispatcher so the queued log lines and ProgressText
                // render before the next step.
                await Task.Delay(500); // Small delay for UI update

                AddLogMessage($"📊 Statistiken:");
                AddLogMessage($"   • Angebote online: {OnlineOfferingsCount}");
                AddLogMessage($"   • Anmeldungen: {OnlineSelectionsCount}");
                AddLogMessage($"   • Anmelde-Codes: {OnlineCodesCount}");
                AddLogMessage("");

                AddLogMessage($"⚙️  Einstellungen:");
                AddLogMessage($"   • Anmelde-Codes zurückziehen: {(IncludeStudentCodes ? "JA" : "NEIN")}");
                AddLogMessage("");

                ProgressText = "Lösche Daten vom Server...";
                AddLogMessage("🌐 Sende Lösch-Anfrage an Server...");

                // Get data for API call
                var allStudents = await _dataService.GetAllStudentsAsync();
                // Only offerings with OnlinePublishedAt set and students with
                // OnlineRegistrationUploadedAt set are sent. For example, 10 offerings of which 4
                // are published give a list of 4.
                var allOfferings = await _dataService.GetAllOfferingsAsync();

                var offerings = allOfferings
                    .Where(o => o.OnlinePublishedAt.HasValue)
                    .ToList();

                var students = allStudents
                    .Where(s => s.OnlineRegistrationUploadedAt.HasValue)
                    .ToList();

                // Call API
                var result = await _apiClient.RetractAllOfferingsAsync(
                    IncludeStudentCodes,
                    _dataService,
                    students,
                    offerings);

                // On success the log shows the deleted counts reported by the server. The local
                // reset lines only report the sizes of the two filtered lists; this view model
                // does not change those entities itself, it passes them and _dataService to
                // RetractAllOfferingsAsync.
                if (result.Success)
                {
                    AddLogMessage($"✅ Server-Daten erfolgreich gelöscht!");
                    AddLogMessage("");
                    AddLogMessage($"📊 Gelöschte Daten:");
                    AddLogMessage($"   • Angebote: {result.DeletedOfferings}");
                    AddLogMessage($"   • Anmeldungen: {result.DeletedSelections}");
                    if (IncludeStudentCodes)
                    {
                        AddLogMessage($"   • Anmelde-Codes: {result.DeletedStudentCodes}");
                    }
                    AddLogMessage("");

                    ProgressText = "Setze lokale Daten zurück...";
                    AddLogMessage("⏱️  Setze lokale Daten zurück...");
                    await Task.Delay(300); // Give UI time to update

                    AddLogMessage($"   • {offerings.Count} Angebote: Online-Status zurückgesetzt");
                    AddLogMessage($"   • {students.Count} Kinder: Upload-Status zurückgesetzt");
                    AddLogMessage("");

                    ProgressText = "Abgeschlossen!";
                    AddLogMessage("╔════════════════════════════════════════╗");
                    AddLogMessage("║  ✅ ERFOLGREICH ZURÜCKGEZOGEN          ║");
                    AddLogMessage("╚════════════════════════════════════════╝");
                    AddLogMessage("");
                    AddLogMessage("Alle Online-Daten wurden erfolgreich entfernt.");

                    _logger.LogInformation("Zurückziehen erfolgreich abgeschlossen");

                    // Close dialog after short delay
                    await Task.Delay(1500);
                    // The lock flags are not restored on this path because the window is being
                    // closed. The null check only guards an unset DialogWindow.
                    DialogWindow?.Close();
                }
                else
                {
                    AddLogMessage("❌ FEHLER beim Zurückziehen!");
                    AddLogMessage($"   {result.Message}");

                    _logger.LogError("Fehler beim Zurückziehen: {Message}", result.Message);

                    // A reported failure keeps the log visible and unlocks the dialog so the user
                    // can retry or close.
                    HasError = true;
                    ErrorMessage = result.Message;
                    IsRetracting = false;
                    CanRetract = true;
                    CanClose = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the data service, the API call or any other step in the try
                // block end here, with the same unlock as a reported failure and the message added
                // to the log.
                _logger.LogError(ex, "Unerwarteter Fehler beim Zurückziehen");
                AddLogMessage("");
                AddLogMessage($"❌ KRITISCHER FEHLER!");
                AddLogMessage($"   {ex.Message}");

                HasError = true;
                ErrorMessage = $"Fehler beim Zurückziehen:\n{ex.Message}";
                IsRetracting = false;
                CanRetract = true;
                CanClose = true;
            }
        }

        /// <summary>
        /// Closes the dialog
        /// </summary>
        [RelayCommand]
        private void Close()
        {
            // Warn if still retracting
            if (IsRetracting)
            {
                // Asked only while IsRetracting is true, which includes the 1.5 second pause after
                // a success. Answering no leaves the dialog open.
                bool confirmed = false;
                DialogService.ShowConfirm(
                    "Der Vorgang läuft noch. Wirklich abbrechen?",
                    result => confirmed = result,
                    "Bestätigung",
                    "Ja",
                    "Nein"
                );

                if (!confirmed)
                    return;
            }

            DialogWindow?.Close();
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Adds a log message on UI thread
        /// </summary>
        private void AddLogMessage(string message)
        {
            // BeginInvoke queues the add without waiting, so the method can be called from any
            // thread while the collection is changed only on the UI thread. Queued adds run in the
            // order they were queued.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LogMessages.Add(message);
            }));
        }

        #endregion
    }
}
