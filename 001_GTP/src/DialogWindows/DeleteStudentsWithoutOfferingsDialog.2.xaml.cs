/*
 * Lists students for bulk deletion and lets the user narrow and tick them. It then deletes the
 * ticked ones one at a time through a caller-supplied async function, and each row shows its own
 * status. The full list and the filtered grid list share one set of StudentDeleteItem objects, so
 * ticking in the grid changes the counts and the delete set, even for rows the filter hides. Item
 * property-change events drive the count labels and the delete button. When a run ends the
 * caller's refresh callback runs, and closing reports whether anything was deleted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using FontAwesome6;
using GTP.Entities;
using GTP.Extensions;
using Telerik.Windows.Controls;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Dialog for deleting students without offerings with progress tracking.
    /// </summary>
    public partial class DeleteStudentsWithoutOfferingsDialog : Window
    {
        /// <summary>
        /// Awaited once per student id; an exception it throws marks only that row as failed.
        /// </summary>
        private readonly Func<int, Task> _deleteStudentFunc;
        private readonly Action _refreshCallback;
        /// <summary>
        /// Full sorted list; counts and the delete set are always taken from here, never from the
        /// filtered view.
        /// </summary>
        private ObservableCollection<StudentDeleteItem> _allStudents;
        /// <summary>
        /// Grid source holding the same item instances as _allStudents; it is refilled on each
        /// filter change.
        /// </summary>
        private ObservableCollection<StudentDeleteItem> _filteredStudents;
        /// <summary>
        /// True while a run is in progress; keeps the delete button disabled and turns the close
        /// button into a cancel request.
        /// </summary>
        private bool _isDeleting;
        /// <summary>
        /// Successful deletions of the last run; decides the dialog result on close.
        /// </summary>
        private int _deletedCount;
        private bool _cancelRequested;

        public DeleteStudentsWithoutOfferingsDialog(
            IEnumerable<Student> studentsWithoutOfferings,
            Func<int, Task> deleteStudentFunc,
            Action refreshCallback)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();

            _deleteStudentFunc = deleteStudentFunc;
            _refreshCallback = refreshCallback;

            // Items must exist before UpdateCountLabels, which reads _allStudents.
            InitializeStudents(studentsWithoutOfferings);
            UpdateCountLabels();
        }

        private void InitializeStudents(IEnumerable<Student> students)
        {
            // Sorted by class name, then last and first name; a student with no class sorts on a
            // null key, ahead of named classes, and is shown as "-". Every row starts ticked and
            // waiting.
            _allStudents = new ObservableCollection<StudentDeleteItem>(
                students.OrderBy(s => s.SchoolClass?.Name)
                       .ThenBy(s => s.LastName)
                       .ThenBy(s => s.FirstName)
                       .Select(s => new StudentDeleteItem
                       {
                           StudentId = s.Id,
                           FirstName = s.FirstName,
                           LastName = s.LastName,
                           ClassName = s.SchoolClass?.Name ?? "-",
                           IsSelected = true,
                           StatusText = "Ausstehend",
                           IsWaiting = true
                       }));

            // Filled with the same objects, so the handlers subscribed below also cover every row
            // shown in the grid.
            _filteredStudents = new ObservableCollection<StudentDeleteItem>(_allStudents);
            StudentsGrid.ItemsSource = _filteredStudents;

            // Subscribe to property changed events to update counter
            foreach (var student in _allStudents)
            {
                student.PropertyChanged += Student_PropertyChanged;
            }
        }

        private void Student_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Status changes during a run also raise PropertyChanged; only selection changes
            // affect the labels.
            if (e.PropertyName == nameof(StudentDeleteItem.IsSelected))
            {
                UpdateCountLabels();
            }
        }

        private void UpdateCountLabels()
        {
            TotalCountText.Text = _allStudents.Count.ToString();
            SelectedCountText.Text = _allStudents.Count(s => s.IsSelected).ToString();
            // Counts include rows hidden by the filter, which will also be deleted if ticked.
            DeleteButton.IsEnabled = _allStudents.Any(s => s.IsSelected) && !_isDeleting;
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Only rows passing the current filter change; each real change raises an event, so
            // the labels are recomputed once per changed row.
            foreach (var student in _filteredStudents)
            {
                student.IsSelected = true;
            }
        }

        private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var student in _filteredStudents)
            {
                student.IsSelected = false;
            }
        }

        private void FilterTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Case is ignored by lowercasing both sides; whitespace-only text shows all rows.
            // Example: "mül" keeps a row whose last name is Müller.
            var filterText = FilterTextBox.Text?.ToLower() ?? "";
            // The bound collection is cleared and refilled rather than replaced, so ItemsSource
            // keeps pointing at the same object.
            _filteredStudents.Clear();

            var filtered = string.IsNullOrWhiteSpace(filterText)
                ? _allStudents
                : _allStudents.Where(s =>
                    s.LastName.ToLower().Contains(filterText) ||
                    s.FirstName.ToLower().Contains(filterText) ||
                    s.ClassName.ToLower().Contains(filterText));

            foreach (var student in filtered)
            {
                _filteredStudents.Add(student);
            }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Snapshot of ticked rows across the whole list, filtered or not; ticking changes
            // after this point do not alter the run.
            var studentsToDelete = _allStudents.Where(s => s.IsSelected).ToList();
            if (!studentsToDelete.Any()) return;

            var confirmDialog = new ConfirmDialog(
                "Löschen bestätigen",
                $"Möchten Sie wirklich {studentsToDelete.Count} Kind(er) unwiderruflich löschen?",
                "Löschen",
                "Abbrechen",
                EFontAwesomeIcon.Solid_Trash)
            {
                Owner = this
            };

            // ShowDialog returns a nullable bool; only an explicit true continues.
            if (confirmDialog.ShowDialog() != true)
                return;

            _isDeleting = true;
            _deletedCount = 0;
            _cancelRequested = false;
            DeleteButton.IsEnabled = false;
            // The close button is relabelled; during the run its handler stops the loop after the
            // current student.
            CloseButton.Content = "Abbrechen";

            DeleteProgressBar.Maximum = studentsToDelete.Count;
            DeleteProgressBar.Value = 0;
            DeleteProgressBar.Visibility = Visibility.Visible;

            foreach (var student in studentsToDelete)
            {
                // Cancellation is checked before each student, so the one in progress always
                // finishes.
                if (_cancelRequested) break;

                student.IsWaiting = false;
                student.IsProcessing = true;
                student.StatusText = "Wird gelöscht...";

                // Scroll to item
                StudentsGrid.ScrollIntoView(student);

                try
                {
                    // Students are deleted strictly one after another; each call waits for the
                    // previous one.
                    await _deleteStudentFunc(student.StudentId);
                    student.IsProcessing = false;
                    student.IsSuccess = true;
                    student.StatusText = "Gelöscht";
                    _deletedCount++;
                }
                catch (Exception ex)
                {
                    // The exception message is shown on the row and the loop moves on to the next
                    // student.
                    student.IsProcessing = false;
                    student.IsError = true;
                    student.StatusText = $"Fehler: {ex.Message}";
                }

                // Counts failed rows too, so the bar tracks processed students, not successes.
                // Example: 10 ticked, cancel during the 4th with one failure, bar at 4 of 10,
                // summary 3 of 10.
                DeleteProgressBar.Value++;
                // The await also lets the window repaint the row status and bar between deletions.
                await Task.Delay(50); // Small delay for visual feedback
            }

            DeleteProgressBar.Visibility = Visibility.Collapsed;
            SummaryPanel.Visibility = Visibility.Visible;
            // The total is the ticked count, not the processed count, so rows skipped by
            // cancellation are included in it.
            SummaryText.Text = $"{_deletedCount} von {studentsToDelete.Count} Kindern wurden erfolgreich gelöscht.";
            CloseButton.Content = "Schließen";
            // Hiding the button rules out a second run in this dialog; rows skipped by
            // cancellation stay in the waiting state.
            DeleteButton.Visibility = Visibility.Collapsed;

            // Cleared so the close button closes again; the refresh callback then runs even when
            // nothing was deleted.
            _isDeleting = false;

            // Refresh main view
            _refreshCallback?.Invoke();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isDeleting)
            {
                // Stops the batch after the current student; the summary then shows what was done.
                _cancelRequested = true;
                return;
            }

            // Returns true when at least one student was deleted.
            DialogResult = _deletedCount > 0;
            Close();
        }
    }

    /// <summary>
    /// Student item for the delete students without offerings dialog.
    /// </summary>
    public class StudentDeleteItem : INotifyPropertyChanged
    {
        public int StudentId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ClassName { get; set; }

        /// <summary>
        /// Each setter raises PropertyChanged only when the value actually changes, so assigning
        /// the same value triggers no label update.
        /// </summary>
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        private string _statusText;
        public string StatusText
        {
            get => _statusText;
            set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }

        /// <summary>
        /// The dialog moves a row from waiting to processing to success or error; no flag is ever
        /// reset, so a row keeps its final state.
        /// </summary>
        private bool _isWaiting;
        public bool IsWaiting
        {
            get => _isWaiting;
            set
            {
                if (_isWaiting != value)
                {
                    _isWaiting = value;
                    OnPropertyChanged(nameof(IsWaiting));
                }
            }
        }

        private bool _isProcessing;
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                if (_isProcessing != value)
                {
                    _isProcessing = value;
                    OnPropertyChanged(nameof(IsProcessing));
                }
            }
        }

        private bool _isSuccess;
        public bool IsSuccess
        {
            get => _isSuccess;
            set
            {
                if (_isSuccess != value)
                {
                    _isSuccess = value;
                    OnPropertyChanged(nameof(IsSuccess));
                }
            }
        }

        private bool _isError;
        public bool IsError
        {
            get => _isError;
            set
            {
                if (_isError != value)
                {
                    _isError = value;
                    OnPropertyChanged(nameof(IsError));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
