/*
 * Lists the children affected by an offering replacement or removal and then applies the change to
 * each child in turn. The constructor stores the request and data service and calls
 * InitializeData. InitializeData filters the affected children, wraps each one in a
 * ReplaceStudentViewModel and binds that collection to the grid; every later step reads this
 * shared collection. The replace button runs an optional capacity check, then PerformReplacement
 * edits and saves the children in list order, updating each row's bound status and the progress
 * bar and counting successes and errors. ShowSummary and CloseButton_Click read those counters
 * once the run ends.
 */
using System.Windows;
using System.Collections.ObjectModel;
using System.Linq;
using GTP.Entities;
using GTP.Utils;
using GTP.Types;
using GTP.Models;
using GTP.Services;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging;
using Telerik.Windows.Controls;
using GTP.Extensions;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Dialog for previewing and performing offering replacement
    /// </summary>
    public partial class ReplaceOfferingsPreviewDialog : Window
    {
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger _logger;
        private readonly ReplaceOfferingsResult _replaceResult;
        /// <summary>
        /// Assigned once by InitializeData during construction, so the later null-forgiving
        /// accesses rely on the constructor having finished.
        /// </summary>
        private ObservableCollection<ReplaceStudentViewModel>? _affectedStudents;
        /// <summary>
        /// Only PerformReplacement increments these counters and nothing resets them. They feed the
        /// final summary text and the dialog result.
        /// </summary>
        private int _successCount;
        private int _errorCount;

        public ReplaceOfferingsPreviewDialog(
            ReplaceOfferingsResult replaceResult,
            IDataServiceProxy unitOfWork,
            ILogger logger)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();

            _replaceResult = replaceResult;
            _dataServiceProxy = unitOfWork;
            _logger = logger;

            // Runs last because it writes to the grid, the replace button and the summary text,
            // which exist only after InitializeComponent.
            InitializeData();
        }

        private void InitializeData()
        {
            var affectedStudents = FindAffectedStudents();

            // All rows share one source offering, so the day and the old and new texts are the
            // same on every row. Delete-only mode shows "(entfernt)" as the new value. Every row
            // starts grey and in the waiting state.
            _affectedStudents = new ObservableCollection<ReplaceStudentViewModel>(
                affectedStudents.Select(student => new ReplaceStudentViewModel
                {
                    Student = student,
                    ClassName = student.SchoolClass?.Name ?? "",
                    FullName = $"{student.LastName}, {student.FirstName}",
                    DayName = _replaceResult.SourceOffering.Day.GetDescription(),
                    OldOffering = $"{_replaceResult.SourceOffering}",
                    NewOffering = _replaceResult.DeleteOnly ? "(entfernt)" : $"{_replaceResult.TargetOffering}",
                    StatusText = _replaceResult.DeleteOnly ? "Bereit zur Löschung" : "Bereit zur Ersetzung",
                    StatusColor = "#757575",
                    IsWaiting = true
                })
            );

            StudentsGrid.ItemsSource = _affectedStudents;
            // With no affected children the replace button stays disabled, so PerformReplacement
            // never runs on an empty list.
            ReplaceButton.IsEnabled = _affectedStudents.Count > 0;
            UpdateReplaceSummary();
        }

        /// <summary>
        /// Finds students that have the source offering and are in the selected scope (classes or names)
        /// </summary>
        private List<Student> FindAffectedStudents()
        {
            // The result is sorted, and both InitializeData and the capacity check use it as the
            // set of children to change.
            _logger.LogDebug("FindAffectedStudents: Looking for students with OfferingId: {OfferingId} ({Acronym})", 
                _replaceResult.SourceOffering.Id, _replaceResult.SourceOffering.Acronym);

            // Start with all students
            var allStudents = _dataServiceProxy.StudentsCollection.ToList();
            _logger.LogDebug("Total students in collection: {Count}", allStudents.Count);

            List<Student> affectedStudents = [];

            // ByClass scans the service's whole student collection for the selected class ids.
            // ByName takes the SelectedStudents list as given. Both then keep only children with
            // at least one participation whose OfferingId equals the source id.
            if (_replaceResult.Mode == ReplaceMode.ByClass)
            {
                // ByClass mode: Find students in selected classes
                var classIds = _replaceResult.SelectedClasses.Select(c => c.Id).ToList();
                var studentsInClasses = allStudents.Where(s => s.SchoolClassId is int classId && classIds.Contains(classId)).ToList();
                _logger.LogDebug("Students in selected classes: {Count}", studentsInClasses.Count);

                // Filter for students who are participating in the source offering
                affectedStudents = studentsInClasses.Where(s =>
                    s.Participations.Any(p => p.OfferingId == _replaceResult.SourceOffering.Id)
                ).ToList();
            }
            else
            {
                // ByName mode: Use selected students
                _logger.LogDebug("Selected students for ByName mode: {Count}", _replaceResult.SelectedStudents.Count);
                
                affectedStudents = _replaceResult.SelectedStudents.Where(s =>
                    s.Participations.Any(p => p.OfferingId == _replaceResult.SourceOffering.Id)
                ).ToList();
            }

            _logger.LogDebug("Affected students found: {Count}", affectedStudents.Count);
            // The per-child count can be above one, but PerformReplacement removes only the first
            // matching participation.
            foreach (var s in affectedStudents)
            {
                var participations = s.Participations.Count(p => p.OfferingId == _replaceResult.SourceOffering.Id);
                _logger.LogDebug("  - {FirstName} {LastName}: {Count} participation(s) with target OfferingId", 
                    s.FirstName, s.LastName, participations);
            }

            // Orders rows by class name, then last name, then first name. A child without a class
            // has a null key, which the default string comparer sorts before any name.
            return [.. affectedStudents
                .OrderBy(s => s.SchoolClass?.Name)
                .ThenBy(s => s.LastName)
                .ThenBy(s => s.FirstName)];
        }

        /// <summary>
        /// Builds a header line naming the action, the mode, the day and the offerings. It then
        /// adds either a nothing-to-do notice or the child count and, in ByClass mode, the selected
        /// class names.
        /// </summary>
        private void UpdateReplaceSummary()
        {
            string dayName = _replaceResult.SourceOffering.Day.GetDescription();
            string modeInfo = _replaceResult.Mode == ReplaceMode.ByClass ? "Klassen" : "Namen";
            string actionWord = _replaceResult.DeleteOnly ? "Löschung" : "Ersetzung";
            
            string summary;
            if (_replaceResult.DeleteOnly)
            {
                summary = $"{actionWord} nach {modeInfo} für {dayName}: " +
                          $"'{_replaceResult.SourceOffering}' wird entfernt\n\n";
            }
            else
            {
                summary = $"{actionWord} nach {modeInfo} für {dayName}: " +
                         $"'{_replaceResult.SourceOffering}' → '{_replaceResult.TargetOffering}'\n\n";
            }

            // The collection is always assigned before this runs, because only InitializeData
            // calls this method.
            if (_affectedStudents!.Count == 0)
            {
                summary += $"❌ Keine Kinder gefunden, die das Quell-Angebot haben.\n" +
                          $"Es gibt nichts zu {(_replaceResult.DeleteOnly ? "löschen" : "ersetzen")}.";
            }
            else
            {
                // German plural by count: 1 gives "1 Kind", while 0 or 3 give "Kinder".
                summary += $"Es werden {_affectedStudents.Count} Kind{(_affectedStudents.Count != 1 ? "er" : "")} aktualisiert.";

                if (_replaceResult.Mode == ReplaceMode.ByClass)
                {
                    var classNames = string.Join(", ", _replaceResult.SelectedClasses.Select(c => c.Name));
                    summary += $"\nBetroffene Klassen: {classNames}";
                }
            }

            ReplaceSummaryText.Text = summary;
        }

        private async void ReplaceButton_Click(object sender, RoutedEventArgs e)
        {
            // The capacity check runs only when a target offering is added; delete-only runs skip
            // it.
            if (!_replaceResult.DeleteOnly && _replaceResult.TargetOffering != null)
            {
                // Passes the full student collection, the children about to move and the target
                // offering to the capacity service.
                var violations = OfferingCapacityService.FindProjectedViolations(
                    _dataServiceProxy.StudentsCollection,
                    _affectedStudents!.Select(vm => vm.Student),
                    new[] { _replaceResult.TargetOffering });

                // Any violations go to ConfirmViolations with this window as owner. If the user
                // declines, the method returns before any control changes, so the preview stays as
                // it was and can be run again or cancelled.
                if (violations.Count > 0 && !OfferingCapacityService.ConfirmViolations(violations, this))
                {
                    return;
                }
            }

            // Disable buttons during operation
            ReplaceButton.IsEnabled = false;
            CloseButton.Content = "Schließen";
            CloseButton.IsEnabled = false;
            ReplaceProgressBar.Visibility = Visibility.Visible;

            await PerformReplacement();
            CloseButton.IsEnabled = true;

            // Show summary
            ShowSummary();
            // After the run, Enter triggers Close instead of the disabled replace button.
            ReplaceButton.IsDefault = false;
            CloseButton.IsDefault = true;
        }

        /// <summary>
        /// Processes rows strictly in order: each save is awaited before the next row starts. A
        /// failure on one row is caught, so it never stops the rows after it.
        /// </summary>
        private async Task PerformReplacement()
        {
            int totalItems = _affectedStudents!.Count;
            int currentItem = 0;

            for (int i = 0; i < _affectedStudents.Count; i++)
            {
                var studentVm = _affectedStudents[i];

                // Set to processing
                studentVm.IsWaiting = false;
                studentVm.IsProcessing = true;
                // Blue marks the row currently being saved.
                studentVm.StatusText = _replaceResult.DeleteOnly ? "Wird gelöscht..." : "Wird ersetzt...";
                studentVm.StatusColor = "#1976D2";

                // Ensure row is visible
                StudentsGrid.ScrollIntoView(studentVm);

                try
                {
                    var student = studentVm.Student;
                    
                    _logger.LogDebug("Processing student: {FirstName} {LastName} (ID: {StudentId})", 
                        student.FirstName, student.LastName, student.Id);
                    _logger.LogDebug("Source offering to remove: {OfferingAcronym} (ID: {OfferingId})", 
                        _replaceResult.SourceOffering.Acronym, _replaceResult.SourceOffering.Id);
                    if (!_replaceResult.DeleteOnly)
                    {
                        _logger.LogDebug("Target offering to add: {OfferingAcronym} (ID: {OfferingId})", 
                            _replaceResult.TargetOffering!.Acronym, _replaceResult.TargetOffering!.Id);
                    }
                    else
                    {
                        _logger.LogDebug("Delete-only mode: No target offering will be added");
                    }

                    // Log all current participations for debugging
                    _logger.LogDebug("Student has {ParticipationCount} participations:", student.Participations.Count);
                    foreach (var p in student.Participations)
                    {
                        _logger.LogDebug("  - Participation ID: {ParticipationId}, OfferingId: {OfferingId}, Offering: {OfferingName}", 
                            p.Id, p.OfferingId, p.Offering?.Acronym ?? "NULL");
                    }

                    // Find and update the participation directly
                    var participationToRemove = student.Participations
                        .FirstOrDefault(p => p.OfferingId == _replaceResult.SourceOffering.Id);

                    // If the child no longer holds the source offering, the throw below lands in
                    // the catch, so the row is marked as an error just like a failed save.
                    if (participationToRemove != null)
                    {
                        _logger.LogDebug("Found participation to remove: ID {ParticipationId}, OfferingId: {OfferingId}", 
                            participationToRemove.Id, participationToRemove.OfferingId);
                        
                        // Remove the old participation
                        student.Participations.Remove(participationToRemove);
                        _logger.LogDebug("After removal, student has {ParticipationCount} participations", student.Participations.Count);

                        // Add the new participation if we're not deleting
                        Participation? newParticipation = null;
                        if (!_replaceResult.DeleteOnly)
                        {
                            // The new participation carries the student id, the target offering id
                            // and the offering reference together.
                            newParticipation = new Participation
                            {
                                StudentId = student.Id,
                                OfferingId = _replaceResult.TargetOffering!.Id, // Set ID explicitly
                                Offering = _replaceResult.TargetOffering
                            };
                            
                            student.AddParticipation(newParticipation);
                            _logger.LogDebug("Added new participation with OfferingId: {OfferingId}", newParticipation.OfferingId);
                            _logger.LogDebug("After addition, student has {ParticipationCount} participations", student.Participations.Count);
                        }
                        else
                        {
                            _logger.LogDebug("Delete-only mode: No new participation added");
                        }

                        // Update only the student in the database; if the save throws, the
                        // removal and addition are undone in memory.
                        try
                        {
                            await _dataServiceProxy.UpdateStudentAsync(student);
                        }
                        catch
                        {
                            if (newParticipation != null)
                                student.Participations.Remove(newParticipation);
                            student.Participations.Add(participationToRemove);
                            throw;
                        }

                        studentVm.IsProcessing = false;
                        studentVm.IsSuccess = true;
                        studentVm.StatusText = _replaceResult.DeleteOnly ? "Erfolgreich gelöscht" : "Erfolgreich ersetzt";
                        studentVm.StatusColor = "#4CAF50";
                        _successCount++;
                    }
                    else
                    {
                        _logger.LogWarning("Participation to remove NOT FOUND for student {FirstName} {LastName}, OfferingId: {OfferingId}", 
                            student.FirstName, student.LastName, _replaceResult.SourceOffering.Id);
                        throw new Exception("Quell-Angebot nicht gefunden");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error replacing offering for student {studentVm.FullName}");
                    studentVm.IsProcessing = false;
                    studentVm.IsError = true;

                    // A concurrency conflict gets a fixed German message. Any other exception
                    // shows its own message, for example "Quell-Angebot nicht gefunden" from the
                    // throw above.
                    string errorMessage = ex switch
                    {
                        Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException =>
                            "Datenkonflikt - die Daten wurden zwischenzeitlich von einem anderen Benutzer geändert",
                        _ => ex.Message
                    };

                    studentVm.StatusText = $"Fehler: {errorMessage}";
                    studentVm.StatusColor = "#F44336";
                    _errorCount++;
                }

                // Update progress
                currentItem++;
                UpdateProgress(currentItem, totalItems);
                // The short await yields to the dispatcher so the grid and progress bar can redraw
                // between rows.
                await Task.Delay(50); // Small delay for UI updates
            }
        }

        /// <summary>
        /// Converts the row count to a percentage; for example, row 3 of 8 gives 3 / 8 × 100 =
        /// 37.5.
        /// </summary>
        private void UpdateProgress(int current, int total)
        {
            double percentage = (double)current / total * 100;

            // Update progress bar on UI thread
            Dispatcher.Invoke(() => ReplaceProgressBar.Value = percentage);
        }

        /// <summary>
        /// Replaces the progress bar with the summary panel. The panel keeps the green colours from
        /// the XAML when every row succeeded and switches to orange when any row failed.
        /// </summary>
        private void ShowSummary()
        {
            // Hide progress bar
            ReplaceProgressBar.Visibility = Visibility.Collapsed;

            // Show summary panel
            SummaryPanel.Visibility = Visibility.Visible;

            // The total counts every affected row, including failed ones; for example, 5 successes
            // out of 6 rows with 1 error reads "5 von 6" plus "Fehler: 1".
            string summary = $"Es wurden {_successCount} von {_affectedStudents!.Count} Kinder erfolgreich aktualisiert.";

            if (_errorCount > 0)
            {
                summary += $"\nFehler: {_errorCount}";

                // Adjust panel colors based on errors
                SummaryPanel.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF3E0"));
                SummaryPanel.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF9800"));
            }

            SummaryText.Text = summary;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog result is true only when at least one child was saved. Closing before a
            // run, or after a run in which every row failed, gives false.
            DialogResult = _successCount > 0;
            Close();
        }
    }

    /// <summary>
    /// ViewModel for a student row in the replacement process
    /// </summary>
    public class ReplaceStudentViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Row state backing fields. Every setter raises PropertyChanged, even when the value does
        /// not change, so the status cell updates while rows are processed.
        /// </summary>
        private bool _isWaiting;
        private bool _isProcessing;
        private bool _isSuccess;
        private bool _isError;
        private string _statusText = null!;
        /// <summary>
        /// Holds a hex colour string bound to the status TextBlock's Foreground; WPF converts the
        /// string to a brush.
        /// </summary>
        private string _statusColor = null!;

        /// <summary>
        /// These properties are set once when the row is built and raise no change notifications.
        /// </summary>
        public Student Student { get; set; } = null!;
        public string ClassName { get; set; } = null!;
        public string FullName { get; set; } = null!;
        public string DayName { get; set; } = null!;
        public string OldOffering { get; set; } = null!;
        public string NewOffering { get; set; } = null!;

        public bool IsWaiting
        {
            get => _isWaiting;
            set
            {
                _isWaiting = value;
                OnPropertyChanged(nameof(IsWaiting));
            }
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                _isProcessing = value;
                OnPropertyChanged(nameof(IsProcessing));
            }
        }

        public bool IsSuccess
        {
            get => _isSuccess;
            set
            {
                _isSuccess = value;
                OnPropertyChanged(nameof(IsSuccess));
            }
        }

        public bool IsError
        {
            get => _isError;
            set
            {
                _isError = value;
                OnPropertyChanged(nameof(IsError));
            }
        }

        public string StatusText
        {
            get => _statusText;
            set
            {
                _statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        public string StatusColor
        {
            get => _statusColor;
            set
            {
                _statusColor = value;
                OnPropertyChanged(nameof(StatusColor));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The name defaults to the caller, but the setters above pass it explicitly with nameof.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
