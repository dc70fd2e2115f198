/*
 * Builds a staff overview of which students with an online registration code already have a parent
 * selection on the server. LoadDataAsync reads students and offerings from the data service and
 * fetches all selections from the API client. It matches them by upper-cased code and stores one
 * status item per student in AllStudents. The counters and FilteredStudents are both derived from
 * AllStudents, so they only mean something after a load. Dialogs are owned by DialogWindow, which
 * the caller sets. Refresh repeats the whole load, while export and reprint only show notices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.Entities;
using GTP.Helpers;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using Microsoft.Extensions.Logging;
using FontAwesome6;

namespace GTP.ViewModels;

/// <summary>
/// Status-Übersicht aller Kinder mit OnlineCodes und deren Wahl-Status
/// </summary>
public partial class OnlineSelectionStatusDialogViewModel : ObservableObject
{
    private readonly IDataService _dataService;
    private readonly OnlineParentAppApiClient _apiClient;
    private readonly IConfigurationService _configurationService;
    private readonly ILogger<OnlineSelectionStatusDialogViewModel> _logger;
    /// <summary>
    /// Read through the configuration service on every access rather than cached, so each use sees
    /// the service's current Configuration object.
    /// </summary>
    private Configuration Configuration => _configurationService.Configuration;

    // Window reference for dialog service
    public Window? DialogWindow { get; set; }

    // Properties
    [ObservableProperty]
    private ObservableCollection<StudentSelectionStatusItem> allStudents = new();

    /// <summary>
    /// Never edited in place: ApplyFilter replaces it with a new collection each time, so bindings
    /// see a property change rather than item changes.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<StudentSelectionStatusItem> filteredStudents = new();

    [ObservableProperty]
    private StudentSelectionStatusItem? selectedStudent;

    /// <summary>
    /// ApplyFilter recognises only "Completed" and "Pending"; any other value, including the
    /// default "All", shows every student.
    /// </summary>
    [ObservableProperty]
    private string selectedFilter = "All"; // All, Completed, Pending

    [ObservableProperty]
    private int totalStudentsCount;

    [ObservableProperty]
    private int selectionCompletedCount;

    [ObservableProperty]
    private int selectionPendingCount;

    /// <summary>
    /// Kept equal to SelectionPendingCount &gt; 0 and set only by UpdateStatistics.
    /// </summary>
    [ObservableProperty]
    private bool hasPendingSelections;

    /// <summary>
    /// Set once in the constructor; reloading the data does not re-read the configured URL.
    /// </summary>
    [ObservableProperty]
    private string serverUrl;

    [ObservableProperty]
    private bool showWishWeek;

    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// The week view is shown only when wish ranking is enabled and the student has a submitted
    /// selection with a non-empty week. A student who has not submitted yields false even with
    /// ranking on. The value is recomputed only when the selection changes.
    /// </summary>
    partial void OnSelectedStudentChanged(StudentSelectionStatusItem? value)
    {
        ShowWishWeek = Configuration.OnlineAllowAgWishRanking
            && value != null
            && value.HasSelection
            && value.Week != null
            && value.Week.Count > 0;
    }

    /// <summary>
    /// Every filter change rebuilds FilteredStudents at once from the current AllStudents.
    /// </summary>
    partial void OnSelectedFilterChanged(string value)
    {
        ApplyFilter();
    }

    public OnlineSelectionStatusDialogViewModel(
        IDataService dataService,
        OnlineParentAppApiClient apiClient,
        IConfigurationService configurationService,
        ILogger<OnlineSelectionStatusDialogViewModel> logger)
    {
        _dataService = dataService;
        _apiClient = apiClient;
        _configurationService = configurationService;
        _logger = logger;
        // Falls back to a fixed URL when the configuration has no parent-app URL.
        ServerUrl = Configuration.OnlineParentAppUrl ?? "https://parentapp.example/online";
    }

    /// <summary>
    /// Lädt alle Kinder mit Codes und deren Wahl-Status
    /// </summary>
    public async Task LoadDataAsync()
    {
        // Any failure from the data service or the API is logged and shown in a dialog, not
        // rethrown. Because AllStudents is assigned near the end, the previous list stays visible
        // after a failure.
        IsLoading = true;
        try
        {
            _logger.LogInformation("Lade Wahl-Status aller Kinder");

            // Lade alle Kinder und behalte nur die mit OnlineCode
            var allAppStudents = await _dataService.GetAllStudentsAsync();
            // Students whose code is null, empty or whitespace are left out of the overview and
            // out of all counts.
            var studentsWithCodes = allAppStudents.Where(s => !string.IsNullOrWhiteSpace(s.OnlineRegistrationCode)).ToList();

            TotalStudentsCount = studentsWithCodes.Count;

            // Before this early return the list, the filtered view and the completed/pending
            // counts are cleared, so they agree with TotalStudentsCount of zero.
            if (studentsWithCodes.Count == 0)
            {
                AllStudents = new ObservableCollection<StudentSelectionStatusItem>();
                UpdateStatistics();
                ApplyFilter();
                DialogService.ShowInfo(
                    "Keine Kinder mit Online-Codes gefunden.\n\n" +
                    "Bitte erstellen Sie zuerst Codes für die Kinder.",
                    DialogWindow,
                    "Keine Codes",
                    icon: EFontAwesomeIcon.Regular_CircleCheck);
                return;
            }

            var recommendidedOfferings = (await _dataService.GetAllOfferingsAsync()).ToList();
            // Maps offering Id to wish info for BuildWeek. Null entries are dropped, and for a
            // duplicated Id only the first offering is kept, which avoids a duplicate-key
            // exception in ToDictionary.
            var offeringById = recommendidedOfferings
                .Where(o => o != null)
                .GroupBy(o => o!.Id)
                .ToDictionary(g => g.Key, g => ToOfferingWishInfo(g.First()!));

            // Lade alle bisher eingereichten Wahlen vom Server
            var allSelectionsOnline = await _apiClient.GetParentSelectionsAsync();
            // Keys are upper-cased so the lookup ignores case. If the server returns several
            // selections for one code, only the first is used. Server codes are not trimmed here.
            var selectionsByCode = allSelectionsOnline
                .Where(s => !string.IsNullOrWhiteSpace(s.StudentCode))
                .GroupBy(s => s.StudentCode!.ToUpperInvariant())
                .ToDictionary(g => g.Key, g => g.First());

            // The selection count is the raw server total, including entries with blank codes or
            // duplicate codes.
            _logger.LogInformation("Gefunden: {StudentsCount} Kinder mit Codes, {SelectionsCount} Wahlen online",
                studentsWithCodes.Count, allSelectionsOnline.Count);

            // Erstelle StudentSelectionStatusItem für jedes Kind
            var items = new List<StudentSelectionStatusItem>();
            foreach (var student in studentsWithCodes)
            {
                // Trimmed and upper-cased to match the dictionary keys; for example " ab12 "
                // becomes "AB12".
                var code = student.OnlineRegistrationCode.Trim().ToUpperInvariant();
                var hasSelection = selectionsByCode.TryGetValue(code, out var selection);

                // Week stays an empty array unless a selection exists and wish ranking is enabled.
                // Otherwise it is built from the selected offering ids plus the second- and
                // third-wish id lists.
                items.Add(new StudentSelectionStatusItem
                {
                    Student = student,
                    HasSelection = hasSelection,
                    Selection = selection,
                    ClassName = student.SchoolClass?.Name ?? "-",
                    ShowOfferingWishCounts = Configuration.OnlineAllowAgWishRanking,
                    Week = hasSelection && Configuration.OnlineAllowAgWishRanking && selection != null
                        ? OfferingWishPlanner.BuildWeek(
                            selection.SelectedOfferingIds,
                            selection.AgSecondWishOfferingIds,
                            selection.AgThirdWishOfferingIds,
                            offeringById)
                        : Array.Empty<OfferingWishDayView>()
                });
            }

            // OrderBy on the bool puts false first, so students still pending appear at the top.
            // They are followed by completed ones, each group sorted by last name and then first
            // name.
            AllStudents = new ObservableCollection<StudentSelectionStatusItem>(
                items.OrderBy(s => s.HasSelection)
                     .ThenBy(s => s.Student.LastName)
                     .ThenBy(s => s.Student.FirstName)
            );

            // Both steps read AllStudents, so they must run after it has been assigned.
            UpdateStatistics();
            ApplyFilter();

            _logger.LogInformation("Wahl-Status geladen: {Completed} gewählt, {Pending} ausstehend",
                SelectionCompletedCount, SelectionPendingCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Laden des Wahl-Status");
            DialogService.ShowError($"Fehler beim Laden der Daten:\n{ex.Message}", DialogWindow, "Fehler");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Counts come from AllStudents, not the filtered view. After a successful load, completed plus
    /// pending equals TotalStudentsCount.
    /// </summary>
    private void UpdateStatistics()
    {
        SelectionCompletedCount = AllStudents.Count(s => s.HasSelection);
        SelectionPendingCount = AllStudents.Count(s => !s.HasSelection);
        HasPendingSelections = SelectionPendingCount > 0;
    }

    private void ApplyFilter()
    {
        // For example, with 10 students of whom 3 submitted, "Completed" yields 3 items, "Pending"
        // 7 and "All" 10.
        var filtered = SelectedFilter switch
        {
            "Completed" => AllStudents.Where(s => s.HasSelection),
            "Pending" => AllStudents.Where(s => !s.HasSelection),
            _ => AllStudents
        };

        FilteredStudents = new ObservableCollection<StudentSelectionStatusItem>(filtered);
    }

    /// <summary>
    /// A null acronym or name becomes an empty string; Id, day, type and maximum participants are
    /// passed through unchanged.
    /// </summary>
    internal static OfferingWishInfo ToOfferingWishInfo(Offering offering)
        => new(
            offering.Id,
            offering.Acronym ?? "",
            offering.Name ?? "",
            offering.Day,
            offering.OfferingType,
            offering.MaxParticipants);

    /// <summary>
    /// Aktualisiert die Daten
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Repeats the full load including the server request; LoadDataAsync handles and reports
        // its own errors.
        await LoadDataAsync();
    }

    /// <summary>
    /// Exportiert Wahl-Status als Excel
    /// </summary>
    [RelayCommand]
    private void Export()
    {
        // So far this only logs and shows an informational notice.
        try
        {
            _logger.LogInformation("Exportiere Wahl-Status als Excel");

            DialogService.ShowInfo(
                "Excel-Export wird in einer zukünftigen Version implementiert.",
                DialogWindow,
                "Info",
                icon: EFontAwesomeIcon.Regular_CircleCheck);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Excel-Export");
            DialogService.ShowError($"Fehler beim Export:\n{ex.Message}", DialogWindow, "Fehler");
        }
    }

    /// <summary>
    /// Codes neu drucken für Kinder ohne Wahl
    /// </summary>
    [RelayCommand]
    private void ReprintCodes()
    {
        try
        {
            // Pending students are taken from AllStudents, so the active filter does not affect
            // the count offered for reprinting.
            var studentsWithoutSelection = AllStudents.Where(s => !s.HasSelection).ToList();

            if (studentsWithoutSelection.Count == 0)
            {
                DialogService.ShowInfo(
                    "Alle Kinder haben bereits eine Wahl abgegeben.",
                    DialogWindow,
                    "Keine ausstehenden Wahlen",
                    icon: EFontAwesomeIcon.Regular_CircleCheck);
                return;
            }

            // Returns true only if the user chooses the print button; cancelling does nothing
            // further.
            var result = DialogService.ConfirmAction(
                $"Möchten Sie die Codes für {studentsWithoutSelection.Count} Kinder " +
                $"erneut drucken?\n\n" +
                $"Dies erstellt eine Liste mit allen Kindern, die noch keine Wahl abgegeben haben.",
                DialogWindow,
                "Codes drucken",
                ConfirmKind.Primary,
                "Drucken",
                "Abbrechen",
                icon: EFontAwesomeIcon.Solid_Print);

            if (result)
            {
                DialogService.ShowInfo(
                    "Druckfunktion wird in einer zukünftigen Version implementiert.",
                    DialogWindow,
                    "Info",
                    icon: EFontAwesomeIcon.Regular_CircleCheck);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Drucken der Codes");
            DialogService.ShowError($"Fehler beim Drucken:\n{ex.Message}", DialogWindow, "Fehler");
        }
    }

    /// <summary>
    /// Dialog schließen
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        // Does nothing when no window has been attached.
        DialogWindow?.Close();
    }
}
