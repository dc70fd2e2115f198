/*
 * Loads parent selections from the online API, matches each one to a student by registration code
 * and builds one StudentImportItem row per selection. Offering ids that no longer exist are
 * dropped. ImportAsync then replaces each checked, matched student's participations with the
 * selected offerings, one student at a time, and writes a status to each row. ImportItems stays
 * empty until LoadSelectionsAsync fills it, so the import finds nothing to do before a load.
 * UpdateSelectedCount is the only place that derives SelectedForImportCount and CanImport, and it
 * runs after every change to a selection or to IsImporting.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Services;
using GTP.Entities;
using Microsoft.Extensions.Logging;
using GTP.Services.OnlineParentApp;
using System.Threading.Tasks;
using FontAwesome6;

namespace GTP.DialogWindows
{
    /// <summary>
    /// ViewModel für den Online-Import-Dialog
    /// Lädt Anmeldungen vom Server, matcht Codes zu Students und importiert die Wünsche entsprechend
    /// </summary>
    public partial class OnlineImportDialogViewModel(IDataService dataService, OnlineParentAppApiClient apiClient, ILogger<OnlineImportDialogViewModel> logger) : ObservableObject
    {
        #region Fields

        /// <summary>
        /// Injected through the primary constructor and never reassigned.
        /// </summary>
        private readonly IDataService _dataService = dataService;
        private readonly OnlineParentAppApiClient _apiClient = apiClient;
        private readonly ILogger<OnlineImportDialogViewModel> _logger = logger;

        #endregion Fields

        #region Observable Properties

        /// <summary>
        /// LoadSelectionsAsync replaces this collection as a whole instead of adding to it.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<StudentImportItem> importItems = new();

        [ObservableProperty]
        private bool isImporting;

        /// <summary>
        /// Set only by UpdateSelectedCount. It is true when at least one matched row is checked and
        /// no import is running.
        /// </summary>
        [ObservableProperty]
        private bool canImport;

        /// <summary>
        /// Points at the row being imported and is reset to null once the loop ends.
        /// </summary>
        [ObservableProperty]
        private StudentImportItem? currentItem;

        [ObservableProperty]
        private int completedCount;

        [ObservableProperty]
        private int totalCount;

        [ObservableProperty]
        private string progressText;

        [ObservableProperty]
        private int selectionsCount;

        /// <summary>
        /// Matched and unmatched counts come from the last successful load, and together they equal
        /// TotalCount.
        /// </summary>
        [ObservableProperty]
        private int matchedCount;

        [ObservableProperty]
        private int unmatchedCount;

        [ObservableProperty]
        private int selectedForImportCount;

        #endregion Observable Properties

        #region Public Properties

        /// <summary>
        /// Used as the owner of message boxes and to close the dialog after an import. Any dialog
        /// call tolerates null here.
        /// </summary>
        public System.Windows.Window? DialogWindow { get; set; }

        #endregion Public Properties

        #region Commands

        /// <summary>
        /// Lädt die Online-Anmeldungen und matcht sie zu Students
        /// </summary>
        public async Task LoadSelectionsAsync()
        {
            // Any exception from the API or data service lands in the catch below. If it happens
            // before the assignments further down, ImportItems and the counters keep their
            // previous values.
            try
            {
                _logger.LogInformation("Lade Online-Anmeldungen vom Server");

                // Lade Anmeldungen
                var selections = await _apiClient.GetParentSelectionsAsync();
                SelectionsCount = selections.Count;

                _logger.LogInformation("Gefunden: {Count} Anmeldungen", selections.Count);

                // An empty result returns early. Only SelectionsCount changes, and the item list
                // is left untouched.
                if (selections.Count == 0)
                {
                    DialogService.ShowInfo("Es wurden keine Online-Anmeldungen gefunden.", DialogWindow, "Keine Daten");
                    return;
                }

                // Lade alle Students
                var allStudents = await _dataService.GetAllStudentsAsync();

                _logger.LogInformation("Geladene Students: {Count}", allStudents.Count());

                // Lade alle Offerings für Lookup
                var allOfferings = await _dataService.GetAllOfferingsAsync();
                // A duplicate offering Id would make ToDictionary throw, which the outer catch
                // reports as a load error.
                var offeringsDict = allOfferings.ToDictionary(o => o.Id, o => o);

                // Matche Codes zu Students
                var items = new ObservableCollection<StudentImportItem>();
                int matchedCount = 0;
                int unmatchedCount = 0;

                // Each selection does a linear scan over all students, and the comparison ignores
                // case. A student with a null or empty code never matches. If two students share a
                // code, the first one found wins.
                foreach (var selection in selections)
                {
                    // Suche Student mit diesem Code
                    var student = allStudents.FirstOrDefault(s =>
                        !string.IsNullOrEmpty(s.OnlineRegistrationCode) &&
                        s.OnlineRegistrationCode.Equals(selection.StudentCode, StringComparison.OrdinalIgnoreCase));

                    // Only offering ids still present in offeringsDict are kept. For example, ids
                    // [3, 7, 9] with 7 deleted give two valid offerings and deletedCount 1. The
                    // message then reads "2 Angebot(e) bereit zum Import (1 gelöschte ignoriert)".
                    if (student != null)
                    {
                        // WICHTIG: Prüfe, ob alle Offerings noch existieren!
                        // Filtere nur gültige Offerings
                        var validOfferings = selection.SelectedOfferingIds
                            .Where(id => offeringsDict.ContainsKey(id))
                            .Select(id => offeringsDict[id])
                            .ToList();

                        // Counts dropped ids as the list length minus the kept length, so a zero
                        // means nothing was dropped.
                        var deletedCount = selection.SelectedOfferingIds.Count - validOfferings.Count;

                        var importItem = new StudentImportItem
                        {
                            Student = student,
                            StudentCode = selection.StudentCode,
                            SelectedOfferings = validOfferings,
                            IsSelected = true,
                            Status = UploadStatus.Pending,
                            StatusMessage = validOfferings.Count > 0
                                ? $"{validOfferings.Count} Angebot(e) bereit zum Import"
                                : "Keine Angebote ausgewählt"
                        };

                        // Falls Offerings gelöscht wurden, informiere User
                        if (deletedCount > 0)
                        {
                            // Appended after the base message, so both parts are shown in one
                            // status text.
                            importItem.StatusMessage += $" ({deletedCount} gelöschte ignoriert)";
                            _logger.LogWarning(
                                "Code {Code}: {Count} Offerings wurden gelöscht und werden übersprungen",
                                selection.StudentCode,
                                deletedCount
                            );
                        }

                        // Prüfe, ob Student bereits Teilnahmen hat
                        if (student.Participations != null && student.Participations.Any())
                        {
                            // This flag later triggers the overwrite confirmation in ImportAsync.
                            importItem.HasExistingParticipations = true;
                            importItem.StatusMessage += " (überschreibt bestehende)";
                        }

                        items.Add(importItem);
                        matchedCount++;
                    }
                    else
                    {
                        // Student nicht gefunden - trotzdem anzeigen aber deaktiviert
                        var unmatchedItem = new StudentImportItem
                        {
                            StudentCode = selection.StudentCode,
                            Student = null!,
                            SelectedOfferings = null!,
                            IsSelected = false,
                            Status = UploadStatus.Error,
                            StatusMessage = "Kind mit diesem Code nicht gefunden"
                        };

                        // Unmatched rows have a null Student and null SelectedOfferings and start
                        // unchecked. Every counting and import path filters on Student != null, so
                        // these rows are never imported even if checked.
                        items.Add(unmatchedItem);
                        unmatchedCount++;
                    }
                }

                // The finished collection is assigned in one step, so the view sees a single
                // replacement.
                ImportItems = items;
                MatchedCount = matchedCount;
                UnmatchedCount = unmatchedCount;
                TotalCount = items.Count;

                // Subscribe to PropertyChanged for all items
                foreach (var item in items)
                {
                    // Every checkbox toggle recomputes the selection count, which keeps CanImport
                    // in step with the UI.
                    item.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == nameof(StudentImportItem.IsSelected))
                        {
                            UpdateSelectedCount();
                        }
                    };
                }

                // Computes the initial count, since all matched rows start checked.
                UpdateSelectedCount();

                _logger.LogInformation(
                    "Matching abgeschlossen: {Matched} zugeordnet, {Unmatched} nicht gefunden",
                    matchedCount, unmatchedCount);

                if (unmatchedCount > 0)
                {
                    // The window is passed as owner only once it is loaded. Before that, null is
                    // passed so the message box has no owner.
                    DialogService.ShowInfo(
                        $"Achtung: {unmatchedCount} Anmeldung(en) konnten keinem Kind zugeordnet werden.\n\n" +
                        "Diese Kinder haben möglicherweise noch keinen Code oder sind nicht im System vorhanden.",
                        DialogWindow?.IsLoaded == true ? DialogWindow : null,
                        "Warnung");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Laden der Online-Anmeldungen");
                DialogService.ShowError($"Fehler beim Laden der Anmeldungen:\n{ex.Message}", DialogWindow?.IsLoaded == true ? DialogWindow : null);
            }
        }

        /// <summary>
        /// Imports the checked, matched rows in order. It asks for confirmation first if any of
        /// them would overwrite existing participations.
        /// </summary>
        [RelayCommand]
        private async Task ImportAsync()
        {
            // Get all selected items
            var selectedItems = ImportItems
                .Where(i => i.IsSelected && i.Student != null)
                .ToList();

            // Stops here when nothing is selected, before any state changes.
            if (selectedItems.Count == 0)
            {
                DialogService.ShowInfo(
                    "Bitte wählen Sie mindestens ein Kind zum Importieren aus.",
                    DialogWindow,
                    "Keine Auswahl");
                return;
            }

            // Confirm if there are existing participations
            var withExisting = selectedItems.Count(i => i.HasExistingParticipations);
            // Declining the confirmation returns before IsImporting is set, so nothing is changed.
            if (withExisting > 0)
            {
                var result = DialogService.Confirm(
                    $"Bei {withExisting} Kind(ern) werden bestehende Angebots-Zuordnungen überschrieben.\n\n" +
                    $"Möchten Sie fortfahren?",
                    DialogWindow,
                    "Bestätigung");

                if (!result)
                    return;
            }

            // Setting IsImporting before UpdateSelectedCount makes CanImport false, which disables
            // the import while it runs.
            IsImporting = true;
            CompletedCount = 0;
            UpdateSelectedCount();

            try
            {
                _logger.LogInformation("Beginne Import von {Count} Kindern", selectedItems.Count);

                // Bereite alle Items zum Import vor
                foreach (var item in selectedItems)
                {
                    // All rows are marked Uploading up front, so the whole batch shows as waiting
                    // before the first row starts.
                    item.Status = UploadStatus.Uploading;
                    item.StatusMessage = "Warte...";
                }

                // Importiere die Wünsche (bestehende Zuordnungen werden überschrieben)
                ProgressText = "Importiere Wünsche...";

                // The per-row try lets one failing student leave the others unaffected. Deletions
                // run before additions, so an exception midway leaves the deletions already made
                // in place, and the row is marked Error.
                for (int i = 0; i < selectedItems.Count; i++)
                {
                    var item = selectedItems[i];
                    CurrentItem = item;
                    item.StatusMessage = "Wird importiert...";

                    try
                    {
                        var student = item.Student!;

                        // Lösche zuerst alle bestehenden Teilnahmen
                        if (student.Participations != null && student.Participations.Any())
                        {
                            // A snapshot is taken before the delete calls, so the loop does not
                            // enumerate the live collection.
                            var existingParticipations = student.Participations.ToList();
                            foreach (var participation in existingParticipations)
                            {
                                await _dataService.DeleteParticipationAsync(participation.Id);
                            }
                        }

                        // Füge neue Teilnahmen hinzu
                        foreach (var offering in item.SelectedOfferings)
                        {
                            // Creates one Participation per kept offering. A row with no kept
                            // offerings ends with no participations but still reports Success with
                            // 0.
                            var participation = new Participation
                            {
                                StudentId = student.Id,
                                OfferingId = offering.Id
                            };

                            await _dataService.AddParticipationAsync(participation);
                        }

                        item.Status = UploadStatus.Success;
                        item.StatusMessage = $"✓ {item.SelectedOfferings.Count} Angebot(e) importiert";
                        // Only successful rows are counted. With three rows and one failure, the
                        // progress text ends at "Importiert: 2 von 3".
                        CompletedCount++;

                        _logger.LogInformation(
                            "Import erfolgreich für Student {StudentId}",
                            student.Id);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(
                            ex,
                            "Fehler beim Importieren von Student {StudentId}",
                            item.Student?.Id);

                        item.Status = UploadStatus.Error;
                        item.StatusMessage = $"✗ Fehler: {ex.Message}";
                    }

                    ProgressText = $"Importiert: {CompletedCount} von {selectedItems.Count}";

                    // Short delay between items so the UI can update before the next one starts.
                    if (i < selectedItems.Count - 1)
                    {
                        // No delay is added after the last row.
                        await Task.Delay(40);
                    }
                }

                // Clear current item so progress tracking finishes
                CurrentItem = null;

                _logger.LogInformation(
                    "Import abgeschlossen: {Completed} von {Total}",
                    CompletedCount, selectedItems.Count);



                // Dialog schließen
                if (DialogWindow != null)
                {
                    // Setting DialogResult on a window shown with ShowDialog closes it. This
                    // happens even when some rows ended in Error.
                    DialogWindow.DialogResult = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Import");
                DialogService.ShowError($"Fehler beim Import:\n{ex.Message}", DialogWindow?.IsLoaded == true ? DialogWindow : null);
            }
            finally
            {
                // Runs on every exit path. It re-enables import according to the current
                // selection.
                IsImporting = false;
                UpdateSelectedCount();
            }
        }

        [RelayCommand]
        private void Close()
        {
            DialogWindow?.Close();
        }

        [RelayCommand]
        private void SelectAll()
        {
            // Unmatched rows are skipped, so they stay unchecked.
            foreach (var item in ImportItems.Where(i => i.Student != null))
            {
                item.IsSelected = true;
            }
            UpdateSelectedCount();
        }

        [RelayCommand]
        private void SelectNone()
        {
            // Clears every row, matched or not.
            foreach (var item in ImportItems)
            {
                item.IsSelected = false;
            }
            UpdateSelectedCount();
        }

        private void UpdateSelectedCount()
        {
            // Rows without a Student are excluded, so a checked unmatched row never counts toward
            // the import.
            SelectedForImportCount = ImportItems.Count(i => i.IsSelected && i.Student != null);
            CanImport = SelectedForImportCount > 0 && !IsImporting;
        }

        #endregion Commands
    }
}
