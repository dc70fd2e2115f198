/*
 * Drives a dialog that deletes all parent selections, and optionally the registration codes, from
 * the online parent app server while leaving the offers online. LoadDataAsync reads counts from
 * the server, and the confirmation text and the log show those counts. The RetractCommand asks for
 * confirmation and locks the dialog through IsRetracting, CanRetract and CanClose. It then hands
 * the locally uploaded students to the API client and writes each step to LogMessages.
 * DialogWindow must be assigned by the caller so that error dialogs have an owner and the window
 * can close itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using Microsoft.Extensions.Logging;
using Telerik.Windows.Controls;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GTP.DialogWindows
{
    /// <summary>
    /// ViewModel für das Zurückziehen ALLER Online-Selections (SuS-Anmeldungen)
    /// Hinweis: Angebote bleiben erhalten!
    /// </summary>
    public partial class RetractSelectionsDialogViewModel : ObservableObject
    {
        private readonly IDataService _dataService;
        private readonly OnlineParentAppApiClient _apiClient;
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<RetractSelectionsDialogViewModel> _logger;

        private Configuration Configuration => _configurationService.Configuration;

        /// <summary>
        /// Progress lines shown in the dialog; each retract run clears it, and it only grows
        /// through AddLogMessage.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> logMessages = new();

        /// <summary>
        /// True from a confirmed retract until it fails; on success it stays true while the window
        /// closes.
        /// </summary>
        [ObservableProperty]
        private bool isRetracting = false;

        [ObservableProperty]
        private bool canRetract = true;

        [ObservableProperty]
        private bool canClose = true;

        /// <summary>
        /// Stays null until the first retract run sets it.
        /// </summary>
        [ObservableProperty]
        private string progressText;

        [ObservableProperty]
        private bool isProgressIndeterminate = true;

        /// <summary>
        /// Filled only by LoadDataAsync and never refreshed after a retract; if LoadDataAsync has
        /// not run, the confirmation shows 0.
        /// </summary>
        [ObservableProperty]
        private int onlineSelectionsCount = 0;

        [ObservableProperty]
        private int onlineCodesCount = 0;

        /// <summary>
        /// Passed to the server call and also decides whether the code count appears in the
        /// confirmation and the log.
        /// </summary>
        [ObservableProperty]
        private bool includeStudentCodes = true;

        /// <summary>
        /// Owner for error dialogs, closed by Close and after a successful retract; a null value
        /// turns both closings into no-ops.
        /// </summary>
        public System.Windows.Window DialogWindow { get; set; }

        public RetractSelectionsDialogViewModel(
            IDataService dataService,
            OnlineParentAppApiClient apiClient,
            IConfigurationService configurationService,
            ILogger<RetractSelectionsDialogViewModel> logger)
        {
            _dataService = dataService;
            _apiClient = apiClient;
            _configurationService = configurationService;
            _logger = logger;
        }

        /// <summary>
        /// Lädt die aktuellen Statistiken vom Server
        /// </summary>
        public async Task LoadDataAsync()
        {
            try
            {
                _logger.LogInformation("Lade aktuelle Online-Statistiken für Anmeldungen");

                // The codes list is fetched only when stats arrive, so both counts come from the
                // same successful contact.
                var stats = await _apiClient.GetStatsAsync();
                if (stats != null)
                {
                    OnlineSelectionsCount = (int)stats.ParentSelections;

                    var codes = await _apiClient.GetRegisteredCodesAsync();
                    // A null codes list counts as 0, not as an error.
                    OnlineCodesCount = codes?.Count ?? 0;

                    _logger.LogInformation(
                        "Statistiken geladen: Anmeldungen={Selections}, Codes={Codes}",
                        OnlineSelectionsCount,
                        OnlineCodesCount);
                }
                else
                {
                    _logger.LogWarning("Konnte Statistiken nicht vom Server laden");
                    DialogService.ShowError(
                        "Konnte die aktuellen Daten nicht vom Server laden.\n\n" +
                        "Möglicherweise sind noch keine Daten veröffentlicht oder der Server ist nicht erreichbar.",
                        DialogWindow,
                        "Warnung");
                    // Counts drop to 0 when no stats arrive, so the confirmation does not show
                    // stale numbers.
                    OnlineSelectionsCount = 0;
                    OnlineCodesCount = 0;
                }
            }
            catch (Exception ex)
            {
                // Unlike the null-stats branch, an exception leaves the previous counts untouched.
                _logger.LogError(ex, "Fehler beim Laden der Statistiken");
                DialogService.ShowError(
                    $"Fehler beim Laden der Daten:\n{ex.Message}",
                    DialogWindow,
                    "Fehler");
            }
        }

        /// <summary>
        /// Führt das Zurückziehen ALLER Anmeldungen durch
        /// </summary>
        [RelayCommand]
        private async Task RetractAsync()
        {
            // Built from the cached counts; with 12 selections, 30 codes and codes included, it
            // lists both lines before the offers note.
            string confirmMessage = $"⚠ WARNUNG: Diese Aktion kann nicht rückgängig gemacht werden!\n\n" +
                                   $"Es werden gelöscht:\n" +
                                   $"• {OnlineSelectionsCount} Eltern-Anmeldungen\n";

            if (IncludeStudentCodes)
            {
                confirmMessage += $"• {OnlineCodesCount} Anmelde-Codes\n";
            }

            confirmMessage += "\n⚠ Hinweis: Angebote bleiben erhalten!\n";
            confirmMessage += "\nMöchten Sie wirklich ALLE Anmeldungen zurückziehen?";

            // The answer is read right after ShowConfirm, so it is only seen if the callback runs
            // before the call returns; otherwise confirmed stays false and the retract is
            // cancelled.
            bool confirmed = false;
            DialogService.ShowConfirm(
                confirmMessage,
                (result) => confirmed = result,
                "Bestätigung erforderlich",
                "Ja",
                "Nein");

            if (!confirmed)
            {
                _logger.LogInformation("Zurückziehen abgebrochen durch Benutzer");
                return;
            }

            // The controls are locked before the first await, so a second click cannot start a
            // parallel run.
            IsRetracting = true;
            CanRetract = false;
            CanClose = false;
            LogMessages.Clear();

            try
            {
                _logger.LogInformation("Beginne Zurückziehen von Anmeldungen (IncludeCodes={IncludeCodes})", IncludeStudentCodes);

                AddLogMessage("╔════════════════════════════════════════╗");
                AddLogMessage("║  Online-Anmeldungen zurückziehen       ║");
                AddLogMessage("╚════════════════════════════════════════╝");
                AddLogMessage("");

                ProgressText = "Bereite Rückzug vor...";
                // A pause before the server work; nothing depends on its length.
                await Task.Delay(500);

                AddLogMessage("📊 Statistiken:");
                AddLogMessage($"   • Anmeldungen online: {OnlineSelectionsCount}");
                AddLogMessage($"   • Anmelde-Codes: {OnlineCodesCount}");
                AddLogMessage("");

                AddLogMessage("⚙️  Einstellungen:");
                AddLogMessage($"   • Anmelde-Codes zurückziehen: {(IncludeStudentCodes ? "JA" : "NEIN")}");
                AddLogMessage("");

                ProgressText = "Lösche Anmeldungen vom Server...";
                AddLogMessage("🌐 Sende Lösch-Anfrage an Server...");
                AddLogMessage("   ⚠ Hinweis: Angebote bleiben erhalten!");
                AddLogMessage("");

                var students = await _dataService.GetAllStudentsAsync();
                // Only students with an upload timestamp are passed on. For example, 40 students
                // with 25 uploaded gives a list of 25, which the log later reports as reset. This
                // method itself changes no student.
                var studentsWithRegistration = students.Where(s => s.OnlineRegistrationUploadedAt.HasValue).ToList();

                // Receives the data service together with the list, and reports Success, Message
                // and the deleted counts.
                var result = await _apiClient.RetractAllSelectionsAsync(IncludeStudentCodes, _dataService, studentsWithRegistration);

                if (result.Success)
                {
                    AddLogMessage("✅ Server-Anmeldungen erfolgreich gelöscht!");
                    AddLogMessage("");
                    AddLogMessage("📊 Gelöschte Daten:");
                    AddLogMessage($"   • Anmeldungen: {result.DeletedSelections}");
                    if (IncludeStudentCodes)
                    {
                        // The code count is logged only when codes were part of the request,
                        // matching the confirmation text.
                        AddLogMessage($"   • Anmelde-Codes: {result.DeletedStudentCodes}");
                    }
                    AddLogMessage("");

                    ProgressText = "Setze lokale Daten zurück...";
                    AddLogMessage("⏱️  Setze lokale Daten zurück...");
                    await Task.Delay(300);
                    AddLogMessage($"   • {studentsWithRegistration.Count} Kinder: Upload-Status zurückgesetzt");
                    AddLogMessage("");

                    ProgressText = "Abgeschlossen!";
                    AddLogMessage("╔════════════════════════════════════════╗");
                    AddLogMessage("║  ✅ ERFOLGREICH ZURÜCKGEZOGEN          ║");
                    AddLogMessage("╚════════════════════════════════════════╝");
                    AddLogMessage("");
                    AddLogMessage("Alle Online-Anmeldungen wurden erfolgreich entfernt.");
                    AddLogMessage("✅ Angebote bleiben erhalten und sind weiter online!");

                    _logger.LogInformation("Zurückziehen von Anmeldungen erfolgreich abgeschlossen");
                    // The lock flags are not reset on success because the window closes after this
                    // pause.
                    await Task.Delay(1500);
                    DialogWindow?.Close();
                }
                else
                {
                    AddLogMessage("❌ FEHLER beim Zurückziehen!");
                    AddLogMessage($"   {result.Message}");
                    _logger.LogError("Fehler beim Zurückziehen: {Message}", result.Message);
                    DialogService.ShowError(result.Message, DialogWindow, "Fehler");
                    // After a server-side failure, all three flags are restored so the user can
                    // retry or close.
                    IsRetracting = false;
                    CanRetract = true;
                    CanClose = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unerwarteter Fehler beim Zurückziehen");
                AddLogMessage("");
                AddLogMessage("❌ KRITISCHER FEHLER!");
                AddLogMessage($"   {ex.Message}");

                DialogService.ShowError(
                    $"Fehler beim Zurückziehen:\n{ex.Message}",
                    DialogWindow,
                    "Fehler");

                // This is the same reset as for a reported failure, so an exception never leaves
                // the dialog locked.
                IsRetracting = false;
                CanRetract = true;
                CanClose = true;
            }
        }

        /// <summary>
        /// Schließt den Dialog
        /// </summary>
        [RelayCommand]
        private void Close()
        {
            // During a run, closing needs a second confirmation. Closing only closes the window;
            // nothing here cancels the running RetractAsync.
            if (IsRetracting)
            {
                bool confirmed = false;
                DialogService.ShowConfirm(
                    "Der Vorgang läuft noch. Wirklich abbrechen?",
                    (result) => confirmed = result,
                    "Bestätigung",
                    "Ja",
                    "Nein");

                if (!confirmed)
                    return;
            }

            DialogWindow?.Close();
        }

        private void AddLogMessage(string message)
        {
            // Invoke runs the add on the UI thread and blocks until it is done. This keeps the
            // bound collection changed only from that thread and keeps the lines in call order.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                LogMessages.Add(message);
            });
        }
    }
}
