/*
 * Shows which students of a class will receive a source student's offerings, then copies them to
 * each student in turn. InitializeData builds one row per target student and binds the rows to
 * StudentsGrid. Each row shows the student's current offerings and the new offerings, formatted by
 * day. Clicking Apply runs PerformApplyOperation, which walks the rows in order and awaits
 * ApplyOfferingsToStudent for each. After each student it updates that row's status, the two
 * counters and the progress bar, and ShowSummary runs at the end. CloseButton_Click sets a flag
 * that stops the loop before the next student, and the dialog result reports whether any student
 * was updated.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using GTP.Entities;
using GTP.Extensions;
using GTP.Models;
using Telerik.Windows.Controls;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging;

namespace GTP.DialogWindows
{
    public partial class ApplyToClassPreviewDialog : Window
    {
        private readonly IDataServiceProxy _dataService;
        private readonly ILogger _logger;
        private readonly ApplyToClassResult _applyResult;
        /// <summary>
        /// Rows bound to StudentsGrid; filled once in InitializeData and iterated in order by
        /// PerformApplyOperation.
        /// </summary>
        private ObservableCollection<ApplyToClassStudentViewModel> _affectedStudents;
        /// <summary>
        /// Per-student outcome counts; ShowSummary reports both, and CloseButton_Click turns the
        /// success count into DialogResult.
        /// </summary>
        private int _successCount = 0;
        private int _errorCount = 0;
        /// <summary>
        /// Checked at the top of each loop pass, so a student whose save has already started still
        /// finishes before the loop stops.
        /// </summary>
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

            // Must run after InitializeComponent and the field assignments, because it reads
            // _applyResult and writes to the grid, button and info text.
            InitializeData();
        }

        private void InitializeData()
        {
            // Build view models for students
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

            // Update button state
            ApplyButton.IsEnabled = _affectedStudents.Count > 0;

            // Update info text
            UpdateInfoText();
        }

        /// <summary>
        /// Groups participations by offering day in Day enum order, joins acronyms with "/" and day
        /// groups with " | "; e.g. A and B on Monday plus C on Wednesday give "A/B (Mo) | C (Mi)".
        /// A null or empty list gives "(keine)", but a list whose offerings are all null gives an
        /// empty string.
        /// </summary>
        private string GetCurrentOfferingsString(Student student)
        {
            if (student.Participations == null || !student.Participations.Any())
                return "(keine)";

            var offerings = student.Participations.Where(p => p.Offering != null)
                .Select(p => p.Offering)
                .GroupBy(o => o.Day)
                .OrderBy(g => g.Key)
                .Select(g => $"{string.Join("/", g.Select(o => o.Acronym))} ({GetDayAbbreviation(g.Key)})")
                .ToList();

            return string.Join(" | ", offerings);
        }

        /// <summary>
        /// Same formatting rule as GetCurrentOfferingsString, applied to the list passed in instead
        /// of a student's own participations.
        /// </summary>
        private string GetNewOfferingsString(System.Collections.Generic.List<Participation> participations)
        {
            if (participations == null || !participations.Any())
                return "(keine)";

            var offerings = participations.Where(p => p.Offering != null)
                .Select(p => p.Offering)
                .GroupBy(o => o.Day)
                .OrderBy(g => g.Key)
                .Select(g => $"{string.Join("/", g.Select(o => o.Acronym))} ({GetDayAbbreviation(g.Key)})")
                .ToList();

            return string.Join(" | ", offerings);
        }

        /// <summary>
        /// Days other than Monday to Friday fall back to the enum member name.
        /// </summary>
        private string GetDayAbbreviation(Types.Day day)
        {
            return day switch
            {
                Types.Day.Monday => "Mo",
                Types.Day.Tuesday => "Di",
                Types.Day.Wednesday => "Mi",
                Types.Day.Thursday => "Do",
                Types.Day.Friday => "Fr",
                _ => day.ToString()
            };
        }

        private void UpdateInfoText()
        {
            var sourceStudent = _applyResult.SourceStudent;
            var studentCount = _affectedStudents.Count;

            // A student without SchoolClass leaves the class name blank, since a null interpolates
            // as empty.
            InfoText.Text = $"Die Angebote von {sourceStudent.FirstName} {sourceStudent.LastName} " +
                           $"werden auf {studentCount} Kind(er) aus der Klasse {sourceStudent.SchoolClass?.Name} übertragen.";
        }

        // ===================================================================
        // APPLY OPERATION
        // ===================================================================

        private async void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabling Apply stops a second run from starting while this one is in progress; the
            // close button reads "Abbrechen" until ShowSummary relabels it.
            ApplyButton.IsEnabled = false;
            CloseButton.Content = "Abbrechen";
            ApplyProgressBar.Visibility = Visibility.Visible;

            // Directly perform the operation
            await PerformApplyOperation();
        }

        private async Task PerformApplyOperation()
        {
            var totalItems = _affectedStudents.Count;
            var currentItem = 0;

            // Each student is awaited before the next starts, so at most one save is pending at a
            // time.
            foreach (var studentViewModel in _affectedStudents)
            {
                if (_cancelRequested)
                    break;

                // Mark as processing
                studentViewModel.IsWaiting = false;
                studentViewModel.IsProcessing = true;
                studentViewModel.StatusText = "Wird übertragen...";
                studentViewModel.StatusColor = "#1976D2";

                // Keeps the row being processed visible in the grid.
                StudentsGrid.ScrollIntoView(studentViewModel);

                try
                {
                    // Perform the actual assignment
                    await ApplyOfferingsToStudent(studentViewModel.Student);

                    // Mark as success
                    studentViewModel.IsProcessing = false;
                    studentViewModel.IsSuccess = true;
                    studentViewModel.StatusText = "Erfolgreich übertragen";
                    studentViewModel.StatusColor = "#4CAF50";
                    _successCount++;
                }
                catch (Exception ex)
                {
                    // A failure for one student is logged and shown on that row only; the loop
                    // goes on with the next student.
                    _logger.LogError(ex, "Error applying offerings to student {StudentId}", studentViewModel.Student.Id);

                    // Mark as error
                    studentViewModel.IsProcessing = false;
                    studentViewModel.IsError = true;
                    studentViewModel.StatusText = $"Fehler: {ex.Message}";
                    studentViewModel.StatusColor = "#F44336";
                    _errorCount++;
                }

                // Update progress
                currentItem++;
                // Counts every processed row, failures included; e.g. the third of four rows sets
                // the bar to 75.
                UpdateProgress(currentItem, totalItems);

                // Small delay for visual feedback
                await Task.Delay(50);
            }

            // Show summary
            ShowSummary();
        }

        /// <summary>
        /// The student's participations are replaced in memory before saving; if the update throws,
        /// the old list is put back.
        /// </summary>
        private async Task ApplyOfferingsToStudent(Student targetStudent)
        {
            // ToList takes a separate snapshot, needed because the live collection is cleared next
            // and must be restored if the save fails.
            var previousParticipations = targetStudent.Participations.ToList();

            // Clear existing participations
            targetStudent.Participations.Clear();

            // Add new participations (copy from source)
            foreach (var participation in _applyResult.ParticipationsToCopy)
            {
                // Each target gets new Participation objects carrying only OfferingId, so the
                // source student's instances are never added to another student.
                targetStudent.AddParticipation(new Participation
                {
                    OfferingId = participation.OfferingId
                });
            }

            // Save student
            try
            {
                // If the save throws, the old participations are put back and the exception is
                // rethrown for PerformApplyOperation to mark the row as an error; the day-string
                // notifications below are raised only after a successful save.
                await _dataService.UpdateStudentAsync(targetStudent);
            }
            catch
            {
                targetStudent.Participations.Clear();
                foreach (var previousParticipation in previousParticipations)
                    targetStudent.Participations.Add(previousParticipation);
                throw;
            }

            // Notify bindings of the updated offering strings
            targetStudent.RaisePropertyChanged(nameof(Student.OfferingsMondayString));
            targetStudent.RaisePropertyChanged(nameof(Student.OfferingsTuesdayString));
            targetStudent.RaisePropertyChanged(nameof(Student.OfferingsWednesdayString));
            targetStudent.RaisePropertyChanged(nameof(Student.OfferingsThursdayString));
            targetStudent.RaisePropertyChanged(nameof(Student.OfferingsFridayString));
        }

        private void UpdateProgress(int current, int total)
        {
            // total is at least 1 here, because Apply is enabled only when there are rows.
            var percentage = ((double)current / total) * 100;
            Dispatcher.Invoke(() => ApplyProgressBar.Value = percentage);
        }

        private void ShowSummary()
        {
            ApplyProgressBar.Visibility = Visibility.Collapsed;
            SummaryPanel.Visibility = Visibility.Visible;

            // The total counts all rows, so after a cancel the unprocessed students are neither
            // successes nor errors; e.g. 5 rows, stopped after 2 successes, gives "2 von 5" with
            // no error line.
            var summaryText = $"Es wurden {_successCount} von {_affectedStudents.Count} Kinder erfolgreich aktualisiert.";
            // Any error switches the panel to orange colours; otherwise the panel keeps the
            // brushes it already has.
            if (_errorCount > 0)
            {
                summaryText += $"\nFehler: {_errorCount}";
                SummaryPanel.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF3E0"));
                SummaryPanel.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF9800"));
            }

            SummaryText.Text = summaryText;

            CloseButton.Content = "Schließen";
            // Once the run is over, the button reads "Schließen" again and becomes the default
            // button, so Enter triggers it.
            CloseButton.IsDefault = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before Close so that a running loop stops before its next student;
            // DialogResult is true only if at least one student was saved.
            _cancelRequested = true;
            DialogResult = _successCount > 0;
            Close();
        }
    }

    /// <summary>
    /// View model for a student in the apply preview dialog
    /// </summary>
    public class ApplyToClassStudentViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the status properties; each setter raises PropertyChanged so the grid
        /// row updates while the apply loop runs.
        /// </summary>
        private bool _isWaiting;
        private bool _isProcessing;
        private bool _isSuccess;
        private bool _isError;
        private string _statusText;
        private string _statusColor;

        /// <summary>
        /// Plain properties without change notification; they are set only when InitializeData
        /// creates the row.
        /// </summary>
        public Student Student { get; set; }
        public string ClassName { get; set; }
        public string FullName { get; set; }
        public string CurrentOfferings { get; set; }
        public string NewOfferings { get; set; }

        public bool IsWaiting
        {
            get => _isWaiting;
            set { _isWaiting = value; OnPropertyChanged(); }
        }

        public bool IsProcessing
        {
            get => _isProcessing;
            set { _isProcessing = value; OnPropertyChanged(); }
        }

        public bool IsSuccess
        {
            get => _isSuccess;
            set { _isSuccess = value; OnPropertyChanged(); }
        }

        public bool IsError
        {
            get => _isError;
            set { _isError = value; OnPropertyChanged(); }
        }

        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(); }
        }

        public string StatusColor
        {
            get => _statusColor;
            set { _statusColor = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the property whose setter made the call.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
