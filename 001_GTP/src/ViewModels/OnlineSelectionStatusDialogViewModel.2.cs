/*
 * Builds the dialog list that shows, for each local student with an online registration code,
 * whether the server holds a selection for that code. LoadDataAsync reads students from the data
 * service, fetches all selections through the API client, matches them by code, then sorts and
 * counts the items. It finishes by rebuilding FilteredStudents from AllStudents through
 * ApplyFilter. AllStudents is the single source for the statistics, the filter and the reprint
 * count, so UpdateStatistics and ApplyFilter must run after each reassignment of it. DialogService
 * shows messages with DialogWindow as owner, which the view is expected to set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.Entities;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Windows;
using FontAwesome6;

namespace GTP.ViewModels;

/// <summary>
/// ViewModel für den Online-Wahl-Status-Dialog
/// </summary>
public partial class OnlineSelectionStatusDialogViewModel : ObservableObject
{
    private readonly IDataService _dataService;
    private readonly OnlineParentAppApiClient _apiClient;
    private readonly IConfigurationService _configurationService;
    private readonly ILogger<OnlineSelectionStatusDialogViewModel> _logger;
    
    /// <summary>
    /// Read through the service on each access, so it always reflects the service's current
    /// configuration object.
    /// </summary>
    private Configuration Configuration => _configurationService.Configuration;

    // Reference to the dialog window for closing
    public Window? DialogWindow { get; set; }

    /// <summary>
    /// Replaced as a whole collection rather than edited in place, so the generated property
    /// notification tells bindings to pick up the new list.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<StudentSelectionStatusItem> allStudents = new();

    /// <summary>
    /// The list the view shows. ApplyFilter always builds it as a new collection from AllStudents.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<StudentSelectionStatusItem> filteredStudents = new();

    [ObservableProperty]
    private StudentSelectionStatusItem? selectedStudent;

    /// <summary>
    /// Only "Completed" and "Pending" narrow the list. Any other value, including "All", shows
    /// every item.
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
    /// Kept equal to SelectionPendingCount &gt; 0 by UpdateStatistics.
    /// </summary>
    [ObservableProperty]
    private bool hasPendingSelections;

    [ObservableProperty]
    private string serverUrl;

    /// <summary>
    /// The constructor only stores dependencies and the URL. Nothing is loaded until LoadDataAsync
    /// is called.
    /// </summary>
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
        
        // Set once here, so a later change to the configured URL is not reflected until a new
        // instance is created.
        ServerUrl = Configuration.OnlineParentAppUrl ?? "https://online-wahl.example/online";
    }

    /// <summary>
    /// Lädt alle Schüler und ihre Wahl-Status vom Server
    /// </summary>
    public async Task LoadDataAsync()
    {
        try
        {
            _logger.LogInformation("Lade Wahl-Status aller Kinder");

            // 1. Lade alle Schüler mit Online-Codes
            var allLocalStudents = await _dataService.GetAllStudentsAsync();
            // Students whose code is null, empty or whitespace are left out entirely and do not
            // appear in any count.
            var studentsWithCodes = allLocalStudents
                .Where(s => !string.IsNullOrWhiteSpace(s.OnlineRegistrationCode))
                .ToList();

            // The total is set before the empty check; with no codes the lists and other counts
            // are cleared as well, so they agree with the counter of 0.
            TotalStudentsCount = studentsWithCodes.Count;

            if (studentsWithCodes.Count == 0)
            {
                AllStudents = new ObservableCollection<StudentSelectionStatusItem>();
                UpdateStatistics();
                ApplyFilter();
                DialogService.ShowInfo(
                    "Keine Kinder mit Online-Codes gefunden.\n\n" +
                    "Bitte erstellen Sie zuerst Codes für die Kinder.",
                    DialogWindow,
                    "Keine Codes");
                return;
            }

            // 2. Lade alle Wahlen vom Server
            var allSelectionsOnServer = await _apiClient.GetParentSelectionsAsync();

            // 3. Erstelle Dictionary für schnellen Zugriff per Code
            var selectionsByCode = allSelectionsOnServer
                .ToDictionary(s => s.StudentCode, s => s);

            _logger.LogInformation(
                "Gefunden: {StudentsCount} Kinder mit Codes, {SelectionsCount} Wahlen online",
                studentsWithCodes.Count, allSelectionsOnServer.Count);

            // 4. Erstelle Status-Items für jede Schüler
            var items = new List<StudentSelectionStatusItem>();

            foreach (var student in studentsWithCodes)
            {
                // The local code is upper-cased before the lookup, while the dictionary keys are
                // the StudentCode values exactly as the server returned them.
                var hasSelection = selectionsByCode.TryGetValue(
                    student.OnlineRegistrationCode!.ToUpper(), 
                    out var selection);

                // When no match exists, Selection stays null. Students without a class show "-" as
                // class name.
                var item = new StudentSelectionStatusItem
                {
                    Student = student,
                    HasSelection = hasSelection,
                    Selection = selection,
                    ClassName = student.SchoolClass?.Name ?? "-"
                };

                items.Add(item);
            }

            // 5. Sortiere: Erst ohne Wahl, dann mit Wahl
            // Innerhalb jeder Gruppe nach Nachname + Vorname sortieren
            AllStudents = new ObservableCollection<StudentSelectionStatusItem>(
                items.OrderBy(s => s.HasSelection)
                     .ThenBy(s => s.Student.LastName)
                     .ThenBy(s => s.Student.FirstName));

            // 6. Statistiken berechnen
            UpdateStatistics();

            // 7. Initial filter anwenden
            ApplyFilter();

            _logger.LogInformation(
                "Wahl-Status geladen: {Completed} gewählt, {Pending} ausstehend",
                SelectionCompletedCount, SelectionPendingCount);
        }
        catch (Exception ex)
        {
            // Any failure leaves AllStudents, FilteredStudents and the completed and pending
            // counts as they were. This includes the API call, or ToDictionary throwing on two
            // server selections with the same StudentCode. TotalStudentsCount has already been
            // updated by then.
            _logger.LogError(ex, "Fehler beim Laden des Wahl-Status");
            DialogService.ShowError(
                $"Fehler beim Laden der Daten:\n{ex.Message}",
                DialogWindow,
                "Fehler");
        }
    }

    /// <summary>
    /// Aktualisiert Statistiken
    /// </summary>
    private void UpdateStatistics()
    {
        // Both counts come from AllStudents, not the filtered list, so they add up to
        // TotalStudentsCount after a successful load. For example, 10 students with 7 matches give
        // 7 completed and 3 pending.
        SelectionCompletedCount = AllStudents.Count(s => s.HasSelection);
        SelectionPendingCount = AllStudents.Count(s => !s.HasSelection);
        HasPendingSelections = SelectionPendingCount > 0;
    }

    /// <summary>
    /// Wendet den ausgewählten Filter an
    /// </summary>
    private void ApplyFilter()
    {
        // The Where results are lazy. They are enumerated once when copied into the new collection
        // below, so each call reflects the current AllStudents.
        var filtered = SelectedFilter switch
        {
            "Completed" => AllStudents.Where(s => s.HasSelection),
            "Pending" => AllStudents.Where(s => !s.HasSelection),
            _ => AllStudents
        };

        FilteredStudents = new ObservableCollection<StudentSelectionStatusItem>(filtered);
    }

    /// <summary>
    /// Filter changed → Apply filter
    /// </summary>
    partial void OnSelectedFilterChanged(string value)
    {
        // Generated by the toolkit's ObservableProperty. It runs only when the value actually
        // changes, so choosing the same filter again does not rebuild the list.
        ApplyFilter();
    }

    /// <summary>
    /// Aktualisiert die Daten neu
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Reloads both local students and server selections. SelectedFilter keeps its value and is
        // reapplied inside LoadDataAsync.
        await LoadDataAsync();
    }

    /// <summary>
    /// Exportiert den Wahl-Status als Excel
    /// </summary>
    [RelayCommand]
    private void Export()
    {
        try
        {
            _logger.LogInformation("Exportiere Wahl-Status als Excel");

            // Only shows a message. No data is written.
            DialogService.ShowInfo(
                "Excel-Export wird in einer zukünftigen Version implementiert.",
                DialogWindow,
                "Info");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Excel-Export");
            DialogService.ShowError(
                $"Fehler beim Export:\n{ex.Message}",
                DialogWindow,
                "Fehler");
        }
    }

    /// <summary>
    /// Druckt Codes erneut
    /// </summary>
    [RelayCommand]
    private void ReprintCodes()
    {
        try
        {
            // Uses AllStudents rather than FilteredStudents, so the count ignores the filter
            // currently chosen in the view.
            var pendingStudents = AllStudents
                .Where(s => !s.HasSelection)
                .ToList();

            if (pendingStudents.Count == 0)
            {
                DialogService.ShowInfo(
                    "Alle Kinder haben bereits eine Wahl abgegeben.",
                    DialogWindow,
                    "Keine ausstehenden Wahlen");
                return;
            }

            // Confirm returns a bool. Answering "Nein" ends the command without any further
            // message.
            var result = DialogService.Confirm(
                $"Möchten Sie die Codes für {pendingStudents.Count} Kinder " +
                $"erneut drucken?\n\n" +
                $"Dies erstellt eine Liste mit allen Kindern, die noch keine Wahl abgegeben haben.",
                DialogWindow,
                "Codes drucken",
                "Ja",
                "Nein");

            if (result)
            {
                DialogService.ShowInfo(
                    "Druckfunktion wird in einer zukünftigen Version implementiert.",
                    DialogWindow,
                    "Info");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Drucken der Codes");
            DialogService.ShowError(
                $"Fehler beim Drucken:\n{ex.Message}",
                DialogWindow,
                "Fehler");
        }
    }

    /// <summary>
    /// Schließt den Dialog
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        // Null-conditional, so closing does nothing if the view never assigned DialogWindow.
        DialogWindow?.Close();
    }
}
