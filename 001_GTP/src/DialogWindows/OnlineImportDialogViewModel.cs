/*
 * Fetches parents' online course selections, matches each one to a student by registration code,
 * and builds one import row per selection. It then replaces the participations of the rows the
 * user selected and reports per-row results. LoadSelectionsAsync must run first: it fills
 * ImportItems and hooks each row's IsSelected changes to UpdateSelectedCount. ImportAsync then
 * reads those rows, asks the user to confirm overwrites and capacity overruns, and deletes and
 * re-creates participations child by child. IsImporting is the shared gate: while it is true,
 * Close does nothing, CanImport stays false and CanClose reports false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Entities;
using FontAwesome6;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using Microsoft.Extensions.Logging;

namespace GTP.DialogWindows
{
    public partial class OnlineImportDialogViewModel : ObservableObject
    {
        private readonly IDataService _dataService;
        private readonly OnlineParentAppApiClient _apiClient;
        private readonly ILogger<OnlineImportDialogViewModel> _logger;

        /// <summary>
        /// Replaced as a whole by each successful load that finds selections; only rows placed here
        /// by that load get the IsSelected handler.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<StudentImportItem> importItems = new();

        /// <summary>
        /// True only during the import loop; its change hook below also raises CanClose, because
        /// CanClose is computed from it.
        /// </summary>
        [ObservableProperty]
        private bool isImporting;

        /// <summary>
        /// Set only in UpdateSelectedCount, as "at least one matched row selected and no import
        /// running".
        /// </summary>
        [ObservableProperty]
        private bool canImport;

        [ObservableProperty]
        private StudentImportItem? currentItem;

        /// <summary>
        /// Counts children with at least one participation added, so partially imported rows are
        /// included.
        /// </summary>
        [ObservableProperty]
        private int completedCount;

        /// <summary>
        /// Includes unmatched rows, so it equals the number of selections returned by the server.
        /// </summary>
        [ObservableProperty]
        private int totalCount;

        [ObservableProperty]
        private string progressText;

        [ObservableProperty]
        private int selectionsCount;

        [ObservableProperty]
        private int matchedCount;

        [ObservableProperty]
        private int unmatchedCount;

        [ObservableProperty]
        private int selectedForImportCount;

        /// <summary>
        /// Used as the owner of message boxes; several paths pass it only once the window is loaded
        /// and otherwise pass null.
        /// </summary>
        public Window? DialogWindow { get; set; }
        /// <summary>
        /// Set after an import loop finishes, and true when at least one child got at least one
        /// participation. The dialog then closes with DialogResult true.
        /// </summary>
        public bool ImportSucceeded { get; private set; }
        public bool CanClose => !IsImporting;

        public OnlineImportDialogViewModel(
            IDataService dataService,
            OnlineParentAppApiClient apiClient,
            ILogger<OnlineImportDialogViewModel> logger)
        {
            _dataService = dataService;
            _apiClient = apiClient;
            _logger = logger;
        }

        /// <summary>
        /// Loads selections, students and offerings, then builds the rows and the match counts, and
        /// warns when any code had no match.
        /// </summary>
        public async Task LoadSelectionsAsync()
        {
            try
            {
                _logger.LogInformation("Lade Online-Anmeldungen vom Server");

                var selections = await _apiClient.GetParentSelectionsAsync();
                SelectionsCount = selections.Count;
                _logger.LogInformation("Gefunden: {Count} Anmeldungen", selections.Count);

                // Returns before anything is assigned, so ImportItems and the match counts keep
                // their previous values.
                if (selections.Count == 0)
                {
                    DialogService.ShowInfo(
                        "Es wurden keine Online-Anmeldungen gefunden.",
                        DialogWindow,
                        "Keine Daten");
                    return;
                }

                var allStudents = await _dataService.GetAllStudentsAsync();
                _logger.LogInformation("Geladene Students: {Count}", allStudents.Count());
                var offerings = await _dataService.GetAllOfferingsAsync();
                // ToDictionary throws on duplicate Ids; that exception lands in the catch below
                // and shows the error dialog.
                var offeringsDict = offerings.ToDictionary(o => o.Id, o => o);

                var items = new ObservableCollection<StudentImportItem>();
                int matched = 0;
                int unmatched = 0;

                foreach (var selection in selections)
                {
                    // The code comparison ignores case, and students with a null or empty code
                    // never match. If two students share a code, only the first one found receives
                    // the selection.
                    var student = allStudents.FirstOrDefault(s =>
                        !string.IsNullOrEmpty(s.OnlineRegistrationCode) &&
                        s.OnlineRegistrationCode.Equals(selection.StudentCode, StringComparison.OrdinalIgnoreCase));

                    if (student != null)
                    {
                        // Ids with no existing offering are dropped. Duplicate ids stay in this
                        // list and are merged later in the capacity check and the import.
                        var selectedOfferings = selection.SelectedOfferingIds
                            .Where(id => offeringsDict.ContainsKey(id))
                            .Select(id => offeringsDict[id])
                            .ToList();

                        // Counts only the dropped unknown ids. For example, ids {3, 8, 99} with 99
                        // unknown give two offerings and skippedDeleted = 1.
                        int skippedDeleted = selection.SelectedOfferingIds.Count - selectedOfferings.Count;

                        // Matched rows start selected even when they have no offerings. Importing
                        // such a row deletes the student's participations and still reports
                        // success with 0 offerings.
                        var item = new StudentImportItem
                        {
                            Student = student,
                            StudentCode = selection.StudentCode,
                            SelectedOfferings = selectedOfferings,
                            IsSelected = true,
                            Status = UploadStatus.Pending,
                            StatusMessage = selectedOfferings.Count > 0
                                ? $"{selectedOfferings.Count} Angebot(e) bereit zum Import"
                                : "Keine Angebote ausgewählt"
                        };

                        if (skippedDeleted > 0)
                        {
                            item.StatusMessage += $" ({skippedDeleted} gelöschte ignoriert)";
                            _logger.LogWarning(
                                "Code {Code}: {Count} Offerings wurden gelöscht und werden übersprungen",
                                selection.StudentCode,
                                skippedDeleted);
                        }

                        // Uses the Participations loaded with the student. The flag drives the
                        // overwrite confirmation in ImportAsync.
                        if (student.Participations != null && student.Participations.Any())
                        {
                            item.HasExistingParticipations = true;
                            item.StatusMessage += " (überschreibt bestehende)";
                        }

                        items.Add(item);
                        matched++;
                    }
                    else
                    {
                        // With no Student, this row is excluded from the selection count,
                        // SelectAll and the import, even if IsSelected is set on it.
                        var item = new StudentImportItem
                        {
                            StudentCode = selection.StudentCode,
                            SelectedOfferings = null,
                            IsSelected = false,
                            Status = UploadStatus.Error,
                            StatusMessage = "Kind mit diesem Code nicht gefunden"
                        };

                        items.Add(item);
                        unmatched++;
                    }
                }

                ImportItems = items;
                MatchedCount = matched;
                UnmatchedCount = unmatched;
                TotalCount = items.Count;

                foreach (var item in items)
                {
                    // Keeps SelectedForImportCount and CanImport current whenever a checkbox in
                    // the list changes.
                    item.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == nameof(StudentImportItem.IsSelected))
                        {
                            UpdateSelectedCount();
                        }
                    };
                }

                // Sets the initial count, since the handlers fire only on later changes.
                UpdateSelectedCount();

                _logger.LogInformation(
                    "Matching abgeschlossen: {Matched} zugeordnet, {Unmatched} nicht gefunden",
                    matched,
                    unmatched);

                if (unmatched > 0)
                {
                    // The owner is used only once the window is loaded, because loading can run
                    // before the dialog is shown.
                    var warningOwner = (DialogWindow?.IsLoaded == true) ? DialogWindow : null;
                    DialogService.ShowInfo(
                        $"Achtung: {unmatched} Anmeldung(en) konnten keinem Kind zugeordnet werden.\n\n" +
                        $"Diese Kinder haben möglicherweise noch keinen Code oder sind nicht im System vorhanden.",
                        warningOwner,
                        "Warnung");
                }
            }
            catch (Exception ex)
            {
                // Covers failures from the API call, the data service and building the dictionary;
                // the rows already shown are left unchanged.
                _logger.LogError(ex, "Fehler beim Laden der Online-Anmeldungen");
                var errOwner = (DialogWindow?.IsLoaded == true) ? DialogWindow : null;
                DialogService.ShowError(
                    "Fehler beim Laden der Anmeldungen:\n" + ex.Message,
                    errOwner,
                    "Fehler");
            }
        }

        /// <summary>
        /// Ermittelt Kapazitäts-Überschreitungen, die ENTSTEHEN würden, wenn genau diese gewählten
        /// Import-Zeilen angewendet werden. Basis: alle vorhandenen Teilnahmen anderer Schüler
        /// UND andere ZEILEN DIESES IMPORTS (zeilenübergreifend saldiert).
        /// Doppelte Angebote (gleiche ID) innerhalb einer Zeile werden zusammengeführt.
        /// </summary>
        private List<OfferingCapacityService.CapacityViolation> ComputeImportCapacityViolations(
            List<StudentImportItem> selectedItems,
            List<Student> allStudents)
        {
            // Students in the import are left out of the baseline, because the import deletes all
            // of their current participations.
            var importStudentIds = new HashSet<int>(
                selectedItems.Where(i => i.Student != null).Select(i => i.Student!.Id));

            // Welche Angebote erhalten durch den Import zusätzliche Teilnehmer – Schüler je Angebot (je Schüler 1)
            var newStudentsPerOffering = new Dictionary<int, (Offering Offering, int NewCount)>();
            // Each row adds at most one participant per offering. Example: row A lists offering 7
            // twice and row B lists it once, giving NewCount = 2.
            foreach (var item in selectedItems)
            {
                if (item.SelectedOfferings == null) continue;
                foreach (var o in item.SelectedOfferings.Where(o => o != null).GroupBy(o => o.Id).Select(g => g.First()))
                {
                    if (newStudentsPerOffering.TryGetValue(o.Id, out var existing))
                        newStudentsPerOffering[o.Id] = (existing.Offering, existing.NewCount + 1);
                    else
                        newStudentsPerOffering[o.Id] = (o, 1);
                }
            }

            // Bereits vorhandene Teilnehmer je betroffenem Angebot (Kinder, die NICHT im Import sind) – Basisbestand
            var violations = new List<OfferingCapacityService.CapacityViolation>();
            foreach (var kvp in newStudentsPerOffering)
            {
                var offering = kvp.Value.Offering;
                int add = kvp.Value.NewCount;
                // A missing or non-positive MaxParticipants is treated as unlimited and is never
                // reported.
                int max = offering.MaxParticipants ?? 0;
                if (max <= 0) continue;

                // A participation counts when either its OfferingId or its loaded Offering's Id
                // matches, so rows with only one of them set are still counted.
                int existingCount = allStudents.Count(s =>
                    s != null && !importStudentIds.Contains(s.Id) &&
                    s.Participations != null &&
                    s.Participations.Any(p => p != null && (p.OfferingId == offering.Id || p.Offering?.Id == offering.Id)));

                // Example: max 10, 9 participants from other students and 2 new ones give
                // predicted 11, which exceeds 10 and is reported with Current = 11.
                int predicted = add + existingCount;
                if (predicted > max)
                {
                    violations.Add(new OfferingCapacityService.CapacityViolation
                    {
                        Offering = offering,
                        Current = predicted,
                        Max = max
                    });
                }
            }

            // Only offerings that gain participants from this import are checked; offerings that
            // only lose participants never appear.
            return violations;
        }

        /// <summary>
        /// Runs the whole import. Every confirmation happens before IsImporting is set, so
        /// cancelling never locks the dialog.
        /// </summary>
        [RelayCommand]
        private async Task ImportAsync()
        {
            // Unmatched rows are skipped here even if they are checked.
            var selectedItems = ImportItems.Where(i => i.IsSelected && i.Student != null).ToList();

            if (selectedItems.Count == 0)
            {
                DialogService.ShowInfo("Bitte wählen Sie mindestens ein Kind zum Importieren aus.", DialogWindow, "Keine Auswahl");
                return;
            }

            // Counts rows flagged at load time. A student whose participations changed since then
            // is not re-checked.
            var existingCount = selectedItems.Count(i => i.HasExistingParticipations);
            if (existingCount > 0)
            {
                if (!DialogService.ConfirmAction(
                    $"Bei {existingCount} Kind(ern) werden bestehende Angebots-Zuordnungen überschrieben.\n\n" +
                    $"Möchten Sie fortfahren?",
                    DialogWindow,
                    "Zuordnungen überschreiben",
                    ConfirmKind.Warning,
                    "Überschreiben",
                    "Abbrechen",
                    icon: FontAwesome6.EFontAwesomeIcon.Solid_TriangleExclamation))
                {
                    return;
                }
            }

            // VOR dem Import prüfen, ob die gewählten Zeilen (zeilenübergreifend) das Kapazitätslimit
            // überschreiten würden, und den Nutzer bestätigen lassen. Der Altbestand zählt nur Kinder,
            // die NICHT im Import sind.
            var allStudentsForCapacity = (await _dataService.GetAllStudentsAsync()).ToList();
            var capacityViolations = ComputeImportCapacityViolations(selectedItems, allStudentsForCapacity);
            if (capacityViolations.Count > 0)
            {
                // A false result returns before any data is changed.
                if (!OfferingCapacityService.ConfirmViolations(capacityViolations, DialogWindow))
                    return;
            }

            IsImporting = true;
            CompletedCount = 0;
            // Recomputes CanImport, which now turns false because IsImporting is set.
            UpdateSelectedCount();
            bool showSummary = false;

            try
            {
                _logger.LogInformation("Beginne Import von {Count} Kindern", selectedItems.Count);

                // Every selected row is marked as waiting first, and then processed in list order.
                foreach (var item in selectedItems)
                {
                    item.Status = UploadStatus.Uploading;
                    item.StatusMessage = "Warte...";
                }

                ProgressText = "Importiere Wünsche...";

                for (int i = 0; i < selectedItems.Count; i++)
                {
                    var item = selectedItems[i];
                    CurrentItem = item;
                    item.StatusMessage = "Wird importiert...";

                    try
                    {
                        // Ziel: Teilnahmen exakt gleich der Online-Anmeldung – alles vorhandene löschen, dann die gewünschten anlegen.
                        var student = item.Student!;
                        // Drops null entries and keeps one offering per Id, so a duplicate choice
                        // creates only one participation.
                        var offerings = (item.SelectedOfferings ?? new List<Offering>()).Where(o => o != null).GroupBy(o => o.Id).Select(g => g.First()).ToList();

                        // All current participations are deleted before adding. The deletion is
                        // not undone if a later add fails; the row then reports a partial import
                        // or none.
                        var existing = (await _dataService.GetParticipationsByStudentIdAsync(student.Id)).ToList();
                        if (existing.Count > 0)
                        {
                            await _dataService.DeleteParticipationsAsync(existing.Select(p => p.Id));
                        }

                        int added = 0;
                        var failedNames = new List<string>();
                        // Each add is tried on its own, so one failing offering does not stop the
                        // remaining ones for this child.
                        foreach (var offering in offerings)
                        {
                            try
                            {
                                var participation = new Participation
                                {
                                    StudentId = student.Id,
                                    OfferingId = offering.Id
                                };

                                await _dataService.AddParticipationAsync(participation);
                                added++;
                            }
                            catch (Exception exOffering)
                            {
                                _logger.LogError(exOffering,
                                    "Fehler beim Importieren von Student {StudentId} Angebot {OfferingId}",
                                    student.Id, offering.Id);
                                // Failures are listed by acronym, or by Id when the acronym is
                                // blank.
                                failedNames.Add(!string.IsNullOrWhiteSpace(offering.Acronym) ? offering.Acronym : offering.Id.ToString());
                            }
                        }

                        // There are three outcomes. With no failures the row succeeds, including
                        // with zero offerings. With some adds working, the row shows an error
                        // status but still counts as completed. With every add failing, the row is
                        // not counted.
                        if (failedNames.Count == 0)
                        {
                            item.Status = UploadStatus.Success;
                            item.StatusMessage = $"✓ {added} Angebot(e) importiert";
                            CompletedCount++;
                            _logger.LogInformation("Import erfolgreich für Student {StudentId}", student.Id);
                        }
                        else if (added > 0)
                        {
                            item.Status = UploadStatus.Error;
                            item.StatusMessage = $"⚠ {added} importiert, {failedNames.Count} fehlgeschlagen ({string.Join(", ", failedNames)})";
                            CompletedCount++;
                            _logger.LogWarning(
                                "Teilweiser Import für Student {StudentId}: {Added} ok, {Failed} fehlgeschlagen",
                                student.Id,
                                added,
                                failedNames.Count);
                        }
                        else
                        {
                            item.Status = UploadStatus.Error;
                            item.StatusMessage = "✗ Keine Angebote importiert";
                            _logger.LogWarning("Import ohne Zuweisung für Student {StudentId}", student.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Fehler beim Importieren von Student {StudentId}", item.Student!.Id);
                        item.Status = UploadStatus.Error;
                        item.StatusMessage = $"✗ Fehler: {ex.Message}";
                    }

                    ProgressText = $"Importiert: {CompletedCount} von {selectedItems.Count}";

                    // Yields briefly between children so the progress updates can be drawn; the
                    // pause is skipped after the last child.
                    if (i < selectedItems.Count - 1)
                    {
                        await Task.Delay(40);
                    }
                }

                CurrentItem = null;
                _logger.LogInformation(
                    "Import abgeschlossen: {Completed} von {Total}",
                    CompletedCount,
                    selectedItems.Count);

                ImportSucceeded = CompletedCount > 0;
                // Set only after the loop finishes. The summary is shown after the finally block,
                // once IsImporting is already false again.
                showSummary = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Import");
                var errOwner = (DialogWindow?.IsLoaded == true) ? DialogWindow : null;
                DialogService.ShowError(
                    "Fehler beim Import:\n" + ex.Message,
                    errOwner,
                    "Fehler");
            }
            finally
            {
                IsImporting = false;
                UpdateSelectedCount();
            }

            if (showSummary)
                ShowImportSummary(selectedItems.Count);
        }

        /// <summary>
        /// Picks the message from the difference between selected and completed rows. Example: 5
        /// selected and 3 completed (partial ones included) gives 2 not imported and the
        /// mixed-result message.
        /// </summary>
        private void ShowImportSummary(int selectedCount)
        {
            var owner = (DialogWindow?.IsLoaded == true) ? DialogWindow : null;
            var notImported = selectedCount - CompletedCount;

            // Zero means every selected child counted as completed, which can include rows that
            // were only partially imported.
            if (notImported == 0)
            {
                DialogService.ShowInfo(
                    $"{CompletedCount} Anmeldung(en) wurden erfolgreich importiert.\n\n" +
                    $"Prüfen Sie die Liste und schließen Sie den Dialog anschließend mit „Schließen“.",
                    owner,
                    "Import abgeschlossen");
                return;
            }

            if (CompletedCount > 0)
            {
                DialogService.ShowInfo(
                    $"{CompletedCount} von {selectedCount} Anmeldung(en) wurden importiert.\n\n" +
                    $"{notImported} Kind(er) konnten nicht vollständig übernommen werden. " +
                    $"Die Spalte „Info“ zeigt den Grund.",
                    owner,
                    "Import mit Hinweisen");
            }
            else
            {
                DialogService.ShowError(
                    "Es konnte keine Anmeldung importiert werden. Die Spalte „Info“ zeigt den Grund.",
                    owner,
                    "Import fehlgeschlagen");
            }
        }

        /// <summary>
        /// Ignores the request while an import runs, which matches CanClose.
        /// </summary>
        [RelayCommand]
        private void Close()
        {
            if (IsImporting)
            {
                return;
            }

            DialogWindow?.Close();
        }

        [RelayCommand]
        private void SelectAll()
        {
            foreach (var item in ImportItems.Where(i => i.Student != null))
            {
                item.IsSelected = true;
            }
            UpdateSelectedCount();
        }

        [RelayCommand]
        private void SelectNone()
        {
            foreach (var item in ImportItems)
            {
                item.IsSelected = false;
            }
            UpdateSelectedCount();
        }

        /// <summary>
        /// The count and CanImport consider only selected rows that have a Student, the same filter
        /// ImportAsync uses.
        /// </summary>
        private void UpdateSelectedCount()
        {
            SelectedForImportCount = ImportItems.Count(i => i.IsSelected && i.Student != null);
            CanImport = SelectedForImportCount > 0 && !IsImporting;
        }

        /// <summary>
        /// Generated hook for IsImporting changes; CanClose has no backing field, so its change
        /// must be raised here.
        /// </summary>
        partial void OnIsImportingChanged(bool value)
        {
            OnPropertyChanged(nameof(CanClose));
        }
    }
}
