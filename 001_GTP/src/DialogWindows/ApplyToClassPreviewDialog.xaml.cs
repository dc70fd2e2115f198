/*
 * Previews copying one child's activity sign-ups to classmates, then applies them one child at a
 * time with live row status and a progress bar. InitializeData builds one row per target child
 * from the ApplyToClassResult, showing current and new offerings as day-grouped short codes. Apply
 * first runs a capacity check that the user can cancel. Each child is then overwritten, saved
 * through the data service and counted as a success or error. The two counters drive the final
 * summary and the DialogResult returned on close.
 */
using GTP.Entities;
using GTP.Extensions;
using GTP.Models;
using GTP.Services;
using GTP.Types;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace GTP.DialogWindows;

public partial class ApplyToClassPreviewDialog : Window
{
    private readonly IDataServiceProxy _dataService;
    private readonly ILogger _logger;
    private readonly ApplyToClassResult _applyResult;
    /// <summary>
    /// This field is filled in InitializeData, which the constructor calls, so it is never null
    /// once the constructor returns.
    /// </summary>
    private ObservableCollection<ApplyToClassStudentViewModel> _affectedStudents = null!;
    /// <summary>
    /// Counts children saved and children failed during the apply loop. They are read by
    /// ShowSummary and CloseButton_Click.
    /// </summary>
    private int _successCount = 0;
    private int _errorCount = 0;
    private bool _cancelRequested = false;

    public ApplyToClassPreviewDialog(
        ApplyToClassResult applyResult,
        IDataServiceProxy dataService,
        ILogger logger)
    {
        InitializeComponent();
        this.ApplyThemeTitleBar();
        _applyResult = applyResult;
        _dataService = dataService;
        _logger = logger;

        InitializeData();
    }

    /// <summary>
    /// Erstellt die Student-View-Models mit professioneller Formatierung:
    /// - Nur Kurzbezeichnungen
    /// - Gruppiert nach Tag
    /// </summary>
    private void InitializeData()
    {
        // Every row gets the same NewOfferings text, because it is built from the shared
        // ParticipationsToCopy list, not from each child.
        _affectedStudents = new ObservableCollection<ApplyToClassStudentViewModel>(
            _applyResult.TargetStudents.Select(s => new ApplyToClassStudentViewModel
            {
                Student = s,
                ClassName = s.SchoolClass?.Name ?? "",
                FullName = $"{s.LastName}, {s.FirstName}",
                CurrentOfferings = GetCurrentOfferingsString(s),
                NewOfferings = GetNewOfferingsString(_applyResult.ParticipationsToCopy),
                StatusText = "Bereit zur Anwendung",
                StatusColor = "#757575",
                IsWaiting = true
            }));

        StudentsGrid.ItemsSource = _affectedStudents;
        // With no target children Apply stays disabled. This also ensures UpdateProgress never
        // divides by zero.
        ApplyButton.IsEnabled = _affectedStudents.Count > 0;

        UpdateInfoText();
    }

    /// <summary>
    /// Groups offerings by day in enum order and joins the codes. For example, A and B on Monday
    /// plus C on Wednesday give "A/B (Mo) | C (Mi)". Participations without a loaded Offering are
    /// skipped.
    /// </summary>
    private string GetCurrentOfferingsString(Student student)
    {
        if (student.Participations == null || !student.Participations.Any())
            return "(keine)";

        // Gruppiere alle Teilnahmen nach Tag
        var byDay = student.Participations
            .Where(p => p.Offering != null)
            .Select(p => p.Offering!)
            .GroupBy(o => o.Day)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // Nur Kurzbezeichnungen, mit "/" getrennt
                var acronyms = string.Join("/", g.Select(o => o.Acronym));
                // Tag wird immer angezeigt
                return $"{acronyms} ({GetDayAbbreviation(g.Key)})";
            })
            .ToList();

        return string.Join(" | ", byDay);
    }

    /// <summary>
    /// Uses the same formatting as GetCurrentOfferingsString, applied to the participations that
    /// will be copied.
    /// </summary>
    private string GetNewOfferingsString(System.Collections.Generic.List<Participation> participations)
    {
        if (participations == null || !participations.Any())
            return "(keine)";

        // Gruppiere alle neuen Teilnahmen nach Tag
        var byDay = participations
            .Where(p => p.Offering != null)
            .Select(p => p.Offering!)
            .GroupBy(o => o.Day)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // Nur Kurzbezeichnungen, mit "/" getrennt
                var acronyms = string.Join("/", g.Select(o => o.Acronym));
                // Tag wird immer angezeigt
                return $"{acronyms} ({GetDayAbbreviation(g.Key)})";
            })
            .ToList();

        return string.Join(" | ", byDay);
    }

    /// <summary>
    /// Weekday values outside Monday to Friday fall back to the enum name.
    /// </summary>
    private string GetDayAbbreviation(Day day)
    {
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

    private void UpdateInfoText()
    {
        var sourceStudent = _applyResult.SourceStudent;
        // With no class loaded the name is null, and the sentence shows an empty class name.
        var className = sourceStudent.SchoolClass?.Name;

        int studentCount = _affectedStudents.Count;
        InfoText.Text = $"Die Angebote von {sourceStudent.FirstName} {sourceStudent.LastName} " +
                       $"werden auf {studentCount} Kind(er) aus der Klasse {className} übertragen.";
    }

    /// <summary>
    /// If the capacity check finds violations and the user declines, the handler returns before any
    /// change, and Apply stays enabled.
    /// </summary>
    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // Vorab-Check: Würde das Übertragen ein Angebot über seine Kapazität jagen?
        var newOfferings = _applyResult.ParticipationsToCopy
            .Where(p => p.Offering != null)
            .Select(p => p.Offering!)
            .ToList();
        var violations = OfferingCapacityService.FindProjectedViolations(
            _dataService.StudentsCollection, _applyResult.TargetStudents, newOfferings);
        if (violations.Count > 0 && !OfferingCapacityService.ConfirmViolations(violations, this))
            return;

        // Disabling Apply before the await blocks a second concurrent run of the loop.
        ApplyButton.IsEnabled = false;
        CloseButton.Content = "Abbrechen";
        ApplyProgressBar.Visibility = Visibility.Visible;
        await PerformApplyOperation();
    }

    /// <summary>
    /// Führt die Übertragung aus mit Live-Updates
    /// </summary>
    private async Task PerformApplyOperation()
    {
        // Children are processed one after another. Each await returns control to the UI so row
        // states and progress repaint between children.
        int totalItems = _affectedStudents.Count;
        int currentItem = 0;

        foreach (var studentViewModel in _affectedStudents)
        {
            if (_cancelRequested)
                break;

            // UI aktualisieren
            studentViewModel.IsWaiting = false;
            studentViewModel.IsProcessing = true;
            studentViewModel.StatusText = "Wird übertragen...";
            studentViewModel.StatusColor = "#1976D2";
            // Keeps the row being processed visible in long classes.
            StudentsGrid.ScrollIntoView(studentViewModel);

            try
            {
                // Angebote kopieren
                await ApplyOfferingsToStudent(studentViewModel.Student);

                // Status auf erfolgreich
                studentViewModel.IsProcessing = false;
                studentViewModel.IsSuccess = true;
                studentViewModel.StatusText = "Erfolgreich übertragen";
                studentViewModel.StatusColor = "#4CAF50";
                _successCount++;
            }
            catch (Exception ex)
            {
                // Each child is handled in its own try block, so one failed save marks only that
                // row, and the loop goes on with the rest.
                _logger.LogError(ex, $"Error applying offerings to student {studentViewModel.Student.Id}");

                studentViewModel.IsProcessing = false;
                studentViewModel.IsError = true;
                studentViewModel.StatusText = $"Fehler: {ex.Message}";
                studentViewModel.StatusColor = "#F44336";
                _errorCount++;
            }

            currentItem++;
            // Progress is the share of children handled so far. For example, 3 of 12 gives 25
            // percent.
            UpdateProgress(currentItem, totalItems);

            // Kleine Verzögerung für bessere Visualisierung
            await Task.Delay(50);
        }

        // Zusammenfassung anzeigen
        ShowSummary();
    }

    /// <summary>
    /// Replaces the child's sign-ups with fresh participations that carry only the OfferingId, then
    /// saves. Afterwards it raises change notifications for the five weekday strings so bound views
    /// refresh.
    /// </summary>
    private async Task ApplyOfferingsToStudent(Student targetStudent)
    {
        var previousParticipations = targetStudent.Participations.ToList();

        // Bestehende Teilnahmen löschen
        targetStudent.Participations.Clear();

        // Neue Teilnahmen hinzufügen
        foreach (var sourceParticipation in _applyResult.ParticipationsToCopy)
        {
            var newParticipation = new Participation
            {
                OfferingId = sourceParticipation.OfferingId,
            };
            targetStudent.AddParticipation(newParticipation);
        }

        // Student speichern
        try
        {
            await _dataService.UpdateStudentAsync(targetStudent);
        }
        catch
        {
            targetStudent.Participations.Clear();
            foreach (var previousParticipation in previousParticipations)
                targetStudent.Participations.Add(previousParticipation);
            throw;
        }

        // Benachrichtigungen auslösen
        targetStudent.RaisePropertyChanged(nameof(Student.OfferingsMondayString));
        targetStudent.RaisePropertyChanged(nameof(Student.OfferingsTuesdayString));
        targetStudent.RaisePropertyChanged(nameof(Student.OfferingsWednesdayString));
        targetStudent.RaisePropertyChanged(nameof(Student.OfferingsThursdayString));
        targetStudent.RaisePropertyChanged(nameof(Student.OfferingsFridayString));
    }

    private void UpdateProgress(int current, int total)
    {
        // The total is always at least 1 here, because the loop only runs when Apply was enabled.
        double percentage = (double)current / total * 100;
        // The loop resumes on the UI thread after each await, so this Invoke runs the update
        // synchronously.
        Dispatcher.Invoke(() => ApplyProgressBar.Value = percentage);
    }

    private void ShowSummary()
    {
        ApplyProgressBar.Visibility = Visibility.Collapsed;
        SummaryPanel.Visibility = Visibility.Visible;

        // For example, 10 successes out of 12 with 2 errors gives this line plus "Fehler: 2" on an
        // orange panel.
        string summary = $"Es wurden {_successCount} von {_affectedStudents.Count} Kinder erfolgreich aktualisiert.";
        if (_errorCount > 0)
        {
            summary += $"\nFehler: {_errorCount}";
            SummaryPanel.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF3E0"));
            SummaryPanel.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9800"));
        }

        SummaryText.Text = summary;

        // ✅ Button wird zu "Schließen"
        CloseButton.Content = "Schließen";
        // Making Close the default button lets Enter dismiss the dialog once the summary is shown.
        CloseButton.IsDefault = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns true only if at least one child was saved. Closing before Apply, or after every
        // save failed, returns false.
        _cancelRequested = true;
        DialogResult = _successCount > 0;
        Close();
    }
}
