/*
 * Drives a dialog that links every public offering to every school class and saves each offering
 * in turn. The constructor works out the counts shown and builds one OfferingAssignmentItem per
 * public offering. AssignAsync then walks these items in order. For each item it replaces the
 * offering's class links, saves the offering through the data service proxy and records success or
 * error on the item. The observable flags and progress text keep the bound view in step, and a
 * failure on one offering is logged and rolled back in memory before the loop moves on. Close
 * shuts the window stored in DialogWindow, which the caller has to set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Entities;
using GTP.Services;
using GTP.UI.Services.Proxy;
using GTP.Types;
using Microsoft.Extensions.Logging;

namespace GTP.ViewModels
{
    /// <summary>
    /// ViewModel für den Dialog zur automatischen Zuweisung aller Klassen zu öffentlichen Angeboten.
    /// </summary>
    public partial class AssignAllClassesDialogViewModel : ObservableObject
    {
        /// <summary>
        /// The data service is used only in AssignAsync to persist each changed offering, and the
        /// logger records the start, the result for each offering and the final tally.
        /// </summary>
        private readonly IDataServiceProxy _dataService;
        private readonly ILogger<AssignAllClassesDialogViewModel> _logger;
        private readonly List<Offering> _publicOfferings;
        private readonly List<SchoolClass> _allSchoolClasses;

        [ObservableProperty]
        private bool isAssigning;

        [ObservableProperty]
        private string progressText;

        [ObservableProperty]
        private bool isProgressIndeterminate;

        [ObservableProperty]
        private int totalCount;

        [ObservableProperty]
        private int completedCount;

        /// <summary>
        /// Holds one entry per public offering, in the order of the list given to the constructor,
        /// and AssignAsync processes them in that order.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<OfferingAssignmentItem> offerings = new ObservableCollection<OfferingAssignmentItem>();

        [ObservableProperty]
        private int publicOfferingsCount;

        [ObservableProperty]
        private int privateOfferingsCount;

        [ObservableProperty]
        private int classesCount;

        /// <summary>
        /// Points at the item being processed and still holds the last item after the loop ends.
        /// </summary>
        [ObservableProperty]
        private OfferingAssignmentItem currentItem;

        /// <summary>
        /// Das Fenster für Dialog-Schließen
        /// </summary>
        public Window DialogWindow { get; set; }

        /// <summary>
        /// Both flags start true and AssignAsync sets both to false while running, but only
        /// CanClose is set back in its finally block, so CanAssign stays false after one run.
        /// </summary>
        [ObservableProperty]
        private bool canAssign = true;

        [ObservableProperty]
        private bool canClose = true;

        /// <summary>
        /// Initialisiert eine neue Instanz des <see cref="AssignAllClassesDialogViewModel"/> Klasse.
        /// </summary>
        public AssignAllClassesDialogViewModel(
            IDataServiceProxy dataService,
            ILogger<AssignAllClassesDialogViewModel> logger,
            List<Offering> publicOfferings,
            List<SchoolClass> allSchoolClasses,
            int totalOfferingsCount)
        {
            _dataService = dataService;
            _logger = logger;
            _publicOfferings = publicOfferings;
            _allSchoolClasses = allSchoolClasses;

            // Statistiken berechnen
            PublicOfferingsCount = publicOfferings.Count;
            // Counts offerings outside the public list from the given total: with 12 offerings of
            // which 5 are public, this gives 7, and a total smaller than the list yields a
            // negative value.
            PrivateOfferingsCount = totalOfferingsCount - publicOfferings.Count;
            ClassesCount = allSchoolClasses.Count;
            // Progress is measured against the public offerings only, since each of them is saved
            // once.
            TotalCount = publicOfferings.Count;

            // Offerings-Liste für die UI vorbereiten
            foreach (var offering in publicOfferings)
            {
                // CurrentClassCount is captured once here and never updated later, a null link
                // collection counts as zero, and Day becomes a short label via GetDayDisplay.
                Offerings.Add(new OfferingAssignmentItem
                {
                    Offering = offering,
                    Acronym = offering.Acronym,
                    Name = offering.Name,
                    Day = GetDayDisplay(offering.Day),
                    CurrentClassCount = offering.OfferingSchoolClasses?.Count ?? 0,
                    Status = AssignmentStatus.Pending,
                    StatusMessage = "Wartet..."
                });
            }
        }

        /// <summary>
        /// Startet die Zuweisung aller Klassen zu den öffentlichen Angeboten.
        /// </summary>
        [RelayCommand]
        private async Task AssignAsync()
        {
            try
            {
                IsAssigning = true;
                CanAssign = false;
                CanClose = false;
                CompletedCount = 0;

                _logger.LogInformation("Beginne Klassenzuweisung für {Count} öffentliche Angebote", PublicOfferingsCount);			

                ProgressText = "Weise Klassen zu...";

                // Alle Statusmeldungen auf "Warte..." setzen
                foreach (var item in Offerings)
                {
                    item.StatusMessage = "Warte...";
                }

                int successCount = 0;
                int errorCount = 0;

                for (int i = 0; i < Offerings.Count; i++)
                {
                    var item = Offerings[i];
                    CurrentItem = item;
                    item.StatusMessage = "Wird verarbeitet...";
                    // Stays null if copying the existing links throws, and in that case the catch
                    // block has nothing to restore.
                    List<OfferingSchoolClass> previousClasses = null;

                    try
                    {
                        var offering = item.Offering;

                        // Bisherige Zuordnungen merken, um sie bei Fehlern wiederherzustellen
                        previousClasses = new List<OfferingSchoolClass>(offering.OfferingSchoolClasses);

                        // Alle Klassen entfernen (falls vorhanden)
                        offering.OfferingSchoolClasses.Clear();

                        // Alle Klassen hinzufügen
                        foreach (var schoolClass in _allSchoolClasses)
                        {
                            // Each new link carries both the two ids and the navigation references
                            // to the offering and the class.
                            var offeringSchoolClass = new OfferingSchoolClass
                            {
                                OfferingId = offering.Id,
                                SchoolClassId = schoolClass.Id,
                                Offering = offering,
                                SchoolClass = schoolClass
                            };
                            offering.OfferingSchoolClasses.Add(offeringSchoolClass);
                        }

                        // If this save fails, the previous links are restored in the catch block,
                        // so the offering object keeps its stored class set.
                        await _dataService.UpdateOfferingAsync(offering);

                        // These are set only after the save has returned, and NewClassCount equals
                        // the number of classes passed in, whatever the offering had before.
                        item.Status = AssignmentStatus.Success;
                        item.StatusMessage = $"✓ {ClassesCount} Klassen zugewiesen";
                        item.NewClassCount = ClassesCount;
                        // CompletedCount counts successes only, so with 5 offerings and one
                        // failure the last progress text reads "Verarbeitet: 4 von 5" before the
                        // summary replaces it.
                        CompletedCount++;
                        successCount++;

                        _logger.LogDebug("Klassenzuweisung erfolgreich für Offering {OfferingId}", offering.Id);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Fehler bei Offering {OfferingId}", item.Offering.Id);
                        if (previousClasses != null)
                        {
                            item.Offering.OfferingSchoolClasses.Clear();
                            foreach (var previous in previousClasses)
                            {
                                item.Offering.OfferingSchoolClasses.Add(previous);
                            }
                        }
                        item.Status = AssignmentStatus.Error;
                        // On error NewClassCount keeps its default, and the exception text is
                        // shown in the item's row.
                        item.StatusMessage = $"✗ Fehler: {ex.Message}";
                        errorCount++;
                    }

                    // Progress aktualisieren
                    ProgressText = $"Verarbeitet: {CompletedCount} von {TotalCount}";

                    // UI aktualisieren
                    if (i < Offerings.Count - 1)
                    {
                        // Waits 30 ms between items but not after the last one.
                        await Task.Delay(30);
                    }
                }

                // The summary names the error count only when at least one offering failed, for
                // example "3 erfolgreich, 2 Fehler".
                ProgressText = errorCount > 0
                    ? $"Fertig! {successCount} erfolgreich, {errorCount} Fehler"
                    : $"Fertig! {successCount} Angebote erfolgreich aktualisiert";

        _logger.LogInformation("Klassenzuweisung abgeschlossen: Erfolg={Success}, Fehler={Error}",
            successCount, errorCount);
    }
    catch (Exception ex)
    {
        // Reached only by exceptions raised outside the handler for each item, because errors on
        // single offerings are caught inside the loop; the user then also gets an error dialog
        // through DialogService.
        _logger.LogError(ex, "Kritischer Fehler bei Klassenzuweisung");
        ProgressText = $"Fehler: {ex.Message}";
        DialogService.ShowError($"Kritischer Fehler:\n{ex.Message}");
    }
    finally
    {
        // Runs after both success and failure, so the dialog can always be closed again once the
        // run is over.
        IsAssigning = false;
        CanClose = true;
    }
}

        /// <summary>
        /// Schließt den Dialog.
        /// </summary>
        [RelayCommand]
        private void Close()
        {
            // Does nothing when no window was assigned.
            DialogWindow?.Close();
        }

        private string GetDayDisplay(Day day)
        {
            // Maps the five weekdays to two-letter German labels, and any other value falls back
            // to the enum member name.
            return day switch
            {
                Day.MONDAY => "Mo",
                Day.TUESDAY => "Di",
                Day.WEDNESDAY => "Mi",
                Day.THURSDAY => "Do",
                Day.FRIDAY => "Fr",
                _ => day.ToString()
            };
        }
    }

    /// <summary>
    /// Repräsentiert ein Angebot für die Zuweisungsliste.
    /// </summary>
    public partial class OfferingAssignmentItem : ObservableObject
    {
        /// <summary>
        /// Refers to the offering whose links AssignAsync edits. The plain properties here are set
        /// at construction and raise no change events, while the three generated properties below
        /// notify the view as the run progresses.
        /// </summary>
        public Offering Offering { get; set; }
        public string Acronym { get; set; }
        public string Name { get; set; }
        public string Day { get; set; }
        public int CurrentClassCount { get; set; }

        [ObservableProperty]
        private int newClassCount;

        [ObservableProperty]
        private AssignmentStatus status;

        [ObservableProperty]
        private string statusMessage;
    }

    /// <summary>
    /// Status der Klassenzuweisung.
    /// </summary>
    public enum AssignmentStatus
    {
        /// <summary>
        /// Pending is the initial state, and AssignAsync moves each item to either Success or
        /// Error.
        /// </summary>
        Pending,  // Wartend
        Success,  // Erfolgreich
        Error     // Fehler
    }
}
