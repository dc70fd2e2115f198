/*
 * Shows which students hold a chosen source offering, then removes that participation from each of
 * them one at a time, optionally adding a participation for a target offering, and saves each
 * student through the data service proxy. The constructor calls InitializeData, which gets the
 * students from FindAffectedStudents, wraps each in a ReplaceStudentViewModel bound to the grid,
 * and writes the header text. Clicking the replace button runs PerformReplacement, which moves
 * each row through waiting, processing and success or error states and counts the outcomes.
 * ShowSummary reads those counts, and CloseButton_Click reads them again to set DialogResult. The
 * view model raises change notifications for its status properties, so rows restyle while the loop
 * runs.
 */
using GTP.Entities;
using GTP.Extensions;
using GTP.Types;
using GTP.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Preview and execution dialog for replacing/deleting offerings
    /// </summary>
    public partial class ReplaceOfferingsPreviewDialog : Window
    {
        /// <summary>
        /// Source of the student list and of the per-student save. The constructor receives it
        /// under the parameter name unitOfWork.
        /// </summary>
        private readonly GTP.UI.Services.Proxy.IDataServiceProxy _dataServiceProxy;
        private readonly ILogger _logger;
        /// <summary>
        /// Carries the source and target offering, the selection mode, the selected classes or
        /// students, and the DeleteOnly flag. That flag switches both the wording and the behaviour
        /// between replacing and deleting throughout the dialog.
        /// </summary>
        private readonly ReplaceOfferingsResult _replaceResult;
        /// <summary>
        /// Filled once in InitializeData and bound to the grid as is. Status changes that
        /// PerformReplacement makes on these same instances therefore show up in their rows.
        /// </summary>
        private ObservableCollection<ReplaceStudentViewModel> _affectedStudents;
        /// <summary>
        /// Incremented only inside PerformReplacement; ShowSummary and CloseButton_Click read them
        /// afterwards.
        /// </summary>
        private int _successCount;
        private int _errorCount;

        /// <summary>
        /// Constructor for ReplaceOfferings preview
        /// </summary>
        public ReplaceOfferingsPreviewDialog(
            ReplaceOfferingsResult replaceResult,
            GTP.UI.Services.Proxy.IDataServiceProxy unitOfWork,
            ILogger logger)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();

            _replaceResult = replaceResult;
            _dataServiceProxy = unitOfWork;
            _logger = logger;

            // Must follow the field assignments, because it reads _replaceResult and
            // _dataServiceProxy. It must also follow InitializeComponent, because it writes to
            // StudentsGrid, ReplaceButton and ReplaceSummaryText.
            InitializeData();
        }

        #region Initialization

        /// <summary>
        /// Day, old offering and new offering text come from _replaceResult and are the same on
        /// every row; only class and name differ per student. A student without a class gets an
        /// empty class name. When DeleteOnly is set, TargetOffering is never read, and the
        /// new-offering column shows a removed marker instead.
        /// </summary>
        private void InitializeData()
        {
            // Find affected students
            List<Student> affectedStudentsList = FindAffectedStudents();

            // Convert to view models
            _affectedStudents = new ObservableCollection<ReplaceStudentViewModel>(
                affectedStudentsList.Select(s => new ReplaceStudentViewModel
                {
                    Student = s,
                    ClassName = s.SchoolClass?.Name ?? "",
                    FullName = $"{s.LastName}, {s.FirstName}",
                    DayName = EnumHelper.GetDescription(_replaceResult.SourceOffering.Day),
                    OldOffering = _replaceResult.SourceOffering.ToString(),
                    NewOffering = _replaceResult.DeleteOnly ? "(entfernt)" : _replaceResult.TargetOffering.ToString(),
                    StatusText = _replaceResult.DeleteOnly ? "Bereit zur Löschung" : "Bereit zur Ersetzung",
                    StatusColor = "#757575",
                    IsWaiting = true
                })
            );

            // Bind to grid
            StudentsGrid.ItemsSource = _affectedStudents;

            // Enable replace button only if there are affected students
            ReplaceButton.IsEnabled = _affectedStudents.Count > 0;

            // Update summary text
            UpdateReplaceSummary();
        }

        /// <summary>
        /// Applies one filter in both modes: keep a student only if any participation's OfferingId
        /// equals the source offering's Id. In ByClass mode the candidates are all students from
        /// the proxy whose SchoolClassId is among the selected class ids; in every other mode they
        /// are the preselected students. For example, a selected class of 25 pupils, 3 of whom hold
        /// the source offering, yields 3 rows.
        /// </summary>
        private List<Student> FindAffectedStudents()
        {
            _logger.LogDebug($"FindAffectedStudents: Looking for students with OfferingId: {_replaceResult.SourceOffering.Id} ({_replaceResult.SourceOffering.Acronym})");

            // Materialised once, so the logged total and the class filter both work on the same
            // snapshot.
            var allStudents = _dataServiceProxy.StudentsCollection.ToList();
            _logger.LogDebug($"Total students in collection: {allStudents.Count}");

            var affectedStudents = new List<Student>();

            if (_replaceResult.Mode == ReplaceMode.ByClass)
            {
                var classIds = _replaceResult.SelectedClasses.Select(c => c.Id).ToList();
                var studentsInClasses = allStudents.Where(s => classIds.Contains(s.SchoolClassId)).ToList();

                _logger.LogDebug($"Students in selected classes: {studentsInClasses.Count}");

                affectedStudents = studentsInClasses
                    .Where(s => s.Participations.Any(p => p.OfferingId == _replaceResult.SourceOffering.Id))
                    .ToList();
            }
            else // ByName
            {
                _logger.LogDebug($"Selected students for ByName mode: {_replaceResult.SelectedStudents.Count}");

                // This branch does not consult StudentsCollection; it checks only the
                // participations attached to the students already in the selection.
                affectedStudents = _replaceResult.SelectedStudents
                    .Where(s => s.Participations.Any(p => p.OfferingId == _replaceResult.SourceOffering.Id))
                    .ToList();
            }

            _logger.LogDebug($"Affected students found: {affectedStudents.Count}");

            // Log details for debugging
            foreach (var student in affectedStudents)
            {
                // Counts every match rather than just testing for one. A student holding the
                // source offering twice logs 2 here, yet PerformReplacement removes only the first
                // match.
                var participation = student.Participations.Count(p => p.OfferingId == _replaceResult.SourceOffering.Id);
                _logger.LogDebug($"  - {student.FirstName} {student.LastName}: {participation} participation(s) with target OfferingId");
            }

            // Sorts by class name, then last name, then first name. Students without a class have
            // a null key, which the default string comparer places before all named classes.
            return affectedStudents
                .OrderBy(s => s.SchoolClass?.Name)
                .ThenBy(s => s.LastName)
                .ThenBy(s => s.FirstName)
                .ToList();
        }

        /// <summary>
        /// Builds a first line that names the operation, mode, day and source offering, plus the
        /// target when replacing. It then adds either a nothing-to-do message when no rows exist,
        /// or the row count. In ByClass mode the count is followed by the selected class names.
        /// </summary>
        private void UpdateReplaceSummary()
        {
            string dayName = EnumHelper.GetDescription(_replaceResult.SourceOffering.Day);
            string modeText = _replaceResult.Mode == ReplaceMode.ByClass ? "Klassen" : "Namen";
            string operationText = _replaceResult.DeleteOnly ? "Löschung" : "Ersetzung";

            string summary;
            if (_replaceResult.DeleteOnly)
            {
                summary = $"{operationText} nach {modeText} für {dayName}: " +
                         $"'{_replaceResult.SourceOffering.ToString()}' wird entfernt\n\n";
            }
            else
            {
                summary = $"{operationText} nach {modeText} für {dayName}: " +
                         $"'{_replaceResult.SourceOffering.ToString()}' → '{_replaceResult.TargetOffering.ToString()}'\n\n";
            }

            if (_affectedStudents.Count == 0)
            {
                summary += "❌ Keine Kinder gefunden, die das Quell-Angebot haben.\n" +
                          $"Es gibt nichts zu {(_replaceResult.DeleteOnly ? "löschen" : "ersetzen")}.";
            }
            else
            {
                // The German plural is formed by suffix: a count of 1 gives "Kind", and any other
                // count appends "er" to give "Kinder".
                summary += $"Es werden {_affectedStudents.Count} Kind";
                if (_affectedStudents.Count != 1) summary += "er";
                summary += " aktualisiert.";

                if (_replaceResult.Mode == ReplaceMode.ByClass)
                {
                    // Lists every selected class, including classes in which no student held the
                    // source offering.
                    string classNames = string.Join(", ",
                        _replaceResult.SelectedClasses.Select(c => c.Name));
                    summary += $"\nBetroffene Klassen: {classNames}";
                }
            }

            ReplaceSummaryText.Text = summary;
        }
        #endregion

        #region Replace Logic

        /// <summary>
        /// Both buttons are disabled before the run starts, so the replacement cannot start twice
        /// and the dialog cannot close mid-loop. The close button is re-enabled only after
        /// PerformReplacement returns. The replace button stays disabled, which makes the run
        /// one-shot.
        /// </summary>
        private async void ReplaceButton_Click(object sender, RoutedEventArgs e)
        {
            ReplaceButton.IsEnabled = false;
            CloseButton.Content = "Schließen";
            CloseButton.IsEnabled = false;

            // Show progress bar
            ReplaceProgressBar.Visibility = Visibility.Visible;

            // Failures for a single student are caught inside the loop, so one bad row does not
            // stop the rows after it.
            await PerformReplacement();
            CloseButton.IsEnabled = true;

            // Show summary
            ShowSummary();

            // Change default button AFTER operation
            ReplaceButton.IsDefault = false;
            // With the default button swapped, pressing Enter after the run closes the dialog
            // instead of targeting the disabled replace button.
            CloseButton.IsDefault = true;
        }

        /// <summary>
        /// Processes rows in grid order and awaits each save before starting the next. The UI stays
        /// responsive between rows, but saves never overlap. Each row ends by incrementing exactly
        /// one of _successCount or _errorCount.
        /// </summary>
        private async Task PerformReplacement()
        {
            int totalItems = _affectedStudents.Count;
            int currentItem = 0;

            for (int i = 0; i < _affectedStudents.Count; i++)
            {
                var studentVm = _affectedStudents[i];

                // Update status to processing
                studentVm.IsWaiting = false;
                // IsWaiting is cleared before IsProcessing is set, and IsProcessing is cleared
                // again before IsSuccess or IsError is set. No setter enforces that only one flag
                // is true; the order of these assignments does.
                studentVm.IsProcessing = true;
                studentVm.StatusText = _replaceResult.DeleteOnly ? "Wird gelöscht..." : "Wird ersetzt...";
                studentVm.StatusColor = "#1976D2";

                // Scroll to current student
                StudentsGrid.ScrollIntoView(studentVm);

                try
                {
                    var student = studentVm.Student;

                    _logger.LogDebug($"Processing student: {student.FirstName} {student.LastName} (ID: {student.Id})");
                    _logger.LogDebug($"Source offering to remove: {_replaceResult.SourceOffering.Acronym} (ID: {_replaceResult.SourceOffering.Id})");
                    if (!_replaceResult.DeleteOnly)
                        _logger.LogDebug($"Target offering to add: {_replaceResult.TargetOffering.Acronym} (ID: {_replaceResult.TargetOffering.Id})");
                    else
                        _logger.LogDebug($"Delete-only mode: No target offering will be added");

                    _logger.LogDebug($"Student has {student.Participations.Count} participations:");
                    foreach (var p in student.Participations)
                    {
                        _logger.LogDebug($"  - Participation ID: {p.Id}, OfferingId: {p.OfferingId}, Offering: {p.Offering?.Acronym ?? "NULL"}");
                    }

                    // Find and remove the source offering
                    var participationToRemove = student.Participations
                        .FirstOrDefault(p => p.OfferingId == _replaceResult.SourceOffering.Id);

                    // Only the first participation that matches the source offering is taken. If
                    // no match exists when the loop reaches the student, the else branch turns
                    // this into a row error.
                    if (participationToRemove != null)
                    {
                        _logger.LogDebug($"Found participation to remove: ID {participationToRemove.Id}, OfferingId: {participationToRemove.OfferingId}");

                        // Remove old participation
                        student.Participations.Remove(participationToRemove);

                        _logger.LogDebug($"After removal, student has {student.Participations.Count} participations");

                        // Add new participation with target offering (only if NOT delete-only mode)
                        Participation newParticipation = null;
                        // In delete-only mode newParticipation stays null, and the rollback below
                        // uses that null to know there is nothing to take back out.
                        if (!_replaceResult.DeleteOnly)
                        {
                            // Sets both the foreign key and the Offering reference, so code that
                            // reads either one sees the target offering before the save.
                            newParticipation = new Participation
                            {
                                StudentId = student.Id,
                                OfferingId = _replaceResult.TargetOffering.Id,
                                Offering = _replaceResult.TargetOffering
                            };

                            student.AddParticipation(newParticipation);

                            _logger.LogDebug($"Added new participation with OfferingId: {newParticipation.OfferingId}");
                            _logger.LogDebug($"After addition, student has {student.Participations.Count} participations");
                        }
                        else
                        {
                            _logger.LogDebug($"Delete-only mode: No new participation added");
                        }

                        // The student entity is changed in memory before this call; if the save
                        // throws, the removal and addition are undone in memory before the row
                        // is marked as failed.
                        try
                        {
                            await _dataServiceProxy.UpdateStudentAsync(student);
                        }
                        catch
                        {
                            if (newParticipation != null)
                                student.Participations.Remove(newParticipation);
                            student.Participations.Add(participationToRemove);
                            // Rethrowing sends control to the outer catch, which marks the row
                            // failed and counts it as an error after the in-memory state has been
                            // restored.
                            throw;
                        }

                        // Update status to success
                        studentVm.IsProcessing = false;
                        studentVm.IsSuccess = true;
                        studentVm.StatusText = _replaceResult.DeleteOnly ? "Erfolgreich gelöscht" : "Erfolgreich ersetzt";
                        studentVm.StatusColor = "#4CAF50";
                        _successCount++;
                    }
                    else
                    {
                        _logger.LogWarning($"Participation to remove NOT FOUND for student {student.FirstName} {student.LastName}, OfferingId: {_replaceResult.SourceOffering.Id}");
                        // Raised as an ordinary exception so that the shared catch below marks the
                        // row as failed; its German text becomes the row's status message.
                        throw new Exception("Quell-Angebot nicht gefunden");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error replacing offering for student {studentVm.FullName}");

                    // Update status to error
                    studentVm.IsProcessing = false;
                    studentVm.IsError = true;

                    // Specific error message for concurrency issues
                    string errorMessage;
                    // Entity Framework Core concurrency failures get a fixed message saying
                    // another user changed the data; every other exception shows its own Message.
                    if (ex is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
                    {
                        errorMessage = "Datenkonflikt - die Daten wurden zwischenzeitlich von einem anderen Benutzer geändert";
                    }
                    else
                    {
                        errorMessage = ex.Message;
                    }

                    studentVm.StatusText = $"Fehler: {errorMessage}";
                    studentVm.StatusColor = "#F44336";
                    _errorCount++;
                }

                // Progress counts every handled row, whether it succeeded or failed. The short
                // delay after it yields so the grid and progress bar can repaint between saves.
                currentItem++;
                UpdateProgress(currentItem, totalItems);

                // Small delay for UI update
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// The cast to double avoids integer division; for example, 3 of 8 gives 37.5. The only
        /// caller is the loop, which runs only when at least one row exists, so total is never zero
        /// here. Dispatcher.Invoke runs the assignment on the dialog's UI thread, and runs it
        /// directly when the caller is already on that thread.
        /// </summary>
        private void UpdateProgress(int current, int total)
        {
            double percentage = (double)current / total * 100;

            Dispatcher.Invoke(() =>
            {
                ReplaceProgressBar.Value = percentage;
            });
        }

        /// <summary>
        /// Hides the progress bar and shows a panel reporting successes against all rows. When
        /// errors occurred, it also switches the panel's background and border brushes to a warning
        /// colour pair.
        /// </summary>
        private void ShowSummary()
        {
            // Hide progress bar and show summary
            ReplaceProgressBar.Visibility = Visibility.Collapsed;
            SummaryPanel.Visibility = Visibility.Visible;

            string summaryMessage = $"Es wurden {_successCount} von {_affectedStudents.Count} Kinder erfolgreich aktualisiert.";

            if (_errorCount > 0)
            {
                summaryMessage += $"\nFehler: {_errorCount}";

                // Change background color to yellow/orange if there were errors
                SummaryPanel.Background = new System.Windows.Media.SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#FFF3E0"));
                SummaryPanel.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#FF9800"));
            }

            SummaryText.Text = summaryMessage;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The caller gets true only if at least one student was saved. It gets false when the
            // run found no rows, when every save failed, or when the dialog is closed without
            // running.
            DialogResult = _successCount > 0;
            Close();
        }

        #endregion

    }

    #region ViewModel

    /// <summary>
    /// ViewModel for displaying replaced students in the grid
    /// </summary>
    public class ReplaceStudentViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The entity that PerformReplacement edits and saves; the grid shows it through the text
        /// properties below.
        /// </summary>
        public Student Student { get; set; }
        /// <summary>
        /// These text properties are set once when the row is built and raise no change
        /// notification, unlike the status properties further down.
        /// </summary>
        public string ClassName { get; set; }
        public string FullName { get; set; }
        public string DayName { get; set; }
        public string OldOffering { get; set; }
        public string NewOffering { get; set; }

        /// <summary>
        /// Waiting is the initial state assigned in InitializeData; the remaining flags are set
        /// only by PerformReplacement.
        /// </summary>
        private bool _isWaiting;
        public bool IsWaiting
        {
            get => _isWaiting;
            set { _isWaiting = value; OnPropertyChanged(); }
        }

        private bool _isProcessing;
        public bool IsProcessing
        {
            get => _isProcessing;
            set { _isProcessing = value; OnPropertyChanged(); }
        }

        private bool _isSuccess;
        public bool IsSuccess
        {
            get => _isSuccess;
            set { _isSuccess = value; OnPropertyChanged(); }
        }

        private bool _isError;
        public bool IsError
        {
            get => _isError;
            set { _isError = value; OnPropertyChanged(); }
        }

        private string _statusText;
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Holds a hex colour string that is set together with StatusText at each state change, so
        /// the row's text and colour always change in step.
        /// </summary>
        private string _statusColor;
        public string StatusColor
        {
            get => _statusColor;
            set { _statusColor = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling setter's property name, so each setter notifies
        /// under its own name. Setters raise the event even when the new value equals the old one.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    #endregion
}
