/*
 * Lets the user review pupils who have no activities and pick which ones to delete. It then
 * deletes them one by one while the grid shows each row's status and a progress bar tracks the
 * batch. Two collections share the same item objects: the full list drives the counts and the
 * deletion, while the filtered list is what the grid shows and what the select buttons act on.
 * Each deletion is handed, with the pupil's id, to the function passed in. Afterwards a summary
 * appears, the delete button is hidden and the refresh callback runs.
 */
using FontAwesome6;
using GTP.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using GTP.Extensions;

namespace GTP.DialogWindows
{
    public partial class DeleteStudentsWithoutOfferingsDialog : Window
    {
        /// <summary>
        /// Called once per selected pupil with its id; an exception marks only that row as failed.
        /// </summary>
        private readonly Func<int, Task> _deleteStudentFunc;
        private readonly Action _refreshCallback;
        private ObservableCollection<StudentDeleteItem> _allStudents;
        private ObservableCollection<StudentDeleteItem> _filteredStudents;
        /// <summary>
        /// Kept true during the batch so that selection changes cannot re-enable the delete button.
        /// </summary>
        private bool _isDeleting = false;
        /// <summary>
        /// Successful deletions in the last batch; this count drives the summary and the dialog
        /// result.
        /// </summary>
        private int _deletedCount = 0;
        /// <summary>
        /// Set when the user cancels during a batch; the loop stops before the next pupil.
        /// </summary>
        private bool _cancelRequested = false;

        public DeleteStudentsWithoutOfferingsDialog(
            IEnumerable<Student> studentsWithoutOfferings, 
            Func<int, Task> deleteStudentFunc,
            Action refreshCallback)
        {
            this.InitializeComponent();
            this.ApplyThemeTitleBar();
            _deleteStudentFunc = deleteStudentFunc;
            _refreshCallback = refreshCallback;
            // Must run before UpdateCountLabels, which reads _allStudents.
            InitializeStudents(studentsWithoutOfferings);
            UpdateCountLabels();
        }

        private void InitializeStudents(IEnumerable<Student> students)
        {
            // Sorted by class, then last name, then first name. Pupils without a class sort first,
            // since null sorts before any string, and show "-" as their class. Every row starts
            // selected and waiting.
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
                        })
            );
            // A separate collection over the same items, so filtering changes what the grid shows
            // without dropping anyone from selection or deletion.
            _filteredStudents = new ObservableCollection<StudentDeleteItem>(_allStudents);
            StudentsGrid.ItemsSource = _filteredStudents;

            // Subscribe to IsSelected changes to update counts
            foreach (var item in _allStudents)
            {
                // Only the full list is subscribed, which covers every item exactly once, visible
                // or not.
                item.PropertyChanged += Student_PropertyChanged;
            }
        }

        private void Student_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(StudentDeleteItem.IsSelected))
            {
                UpdateCountLabels();
            }
        }

        private void UpdateCountLabels()
        {
            TotalCountText.Text = _allStudents.Count.ToString();
            // Counts include rows hidden by the filter.
            SelectedCountText.Text = _allStudents.Count(s => s.IsSelected).ToString();
            DeleteButton.IsEnabled = _allStudents.Any(s => s.IsSelected) && !_isDeleting;
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Only visible rows change; rows hidden by the filter keep their selection.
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
            // Case-insensitive substring match on last name, first name or class; an empty or
            // whitespace-only filter shows everyone. Example: "5b" keeps every pupil whose class
            // name contains "5b".
            var filterText = FilterTextBox.Text?.ToLower() ?? "";

            // Refilled in place rather than replaced, because the grid stays bound to this
            // instance.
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
            // Taken from the full list, so selected rows hidden by the filter are deleted too. The
            // snapshot fixes the batch size shown in the confirmation and used for the progress
            // bar.
            var studentsToDelete = _allStudents.Where(s => s.IsSelected).ToList();
            if (!studentsToDelete.Any()) return;

            // Confirm deletion
            var confirmDialog = new ConfirmDialog(
                "Löschen bestätigen",
                $"Möchten Sie wirklich {studentsToDelete.Count} Kind(er) unwiderruflich löschen?",
                "Löschen",
                "Abbrechen",
                EFontAwesomeIcon.Solid_TriangleExclamation)
            {
                Owner = this
            };

            if (confirmDialog.ShowDialog() != true)
                return;

            _isDeleting = true;
            _deletedCount = 0;
            _cancelRequested = false;
            DeleteButton.IsEnabled = false;
            CloseButton.Content = "Abbrechen";
            DeleteProgressBar.Maximum = studentsToDelete.Count;
            DeleteProgressBar.Value = 0;
            DeleteProgressBar.Visibility = Visibility.Visible;

            // Pupils are deleted strictly one after another. Each await returns to the UI thread,
            // so status and progress update between deletions.
            foreach (var item in studentsToDelete)
            {
                if (_cancelRequested) break;

                // Update status to processing
                item.IsWaiting = false;
                item.IsProcessing = true;
                item.StatusText = "Wird gelöscht...";

                // Scroll the item into view in the grid
                StudentsGrid.ScrollIntoView(item);

                try
                {
                    // Delete the student
                    await _deleteStudentFunc(item.StudentId);

                    item.IsProcessing = false;
                    item.IsSuccess = true;
                    item.StatusText = "Gelöscht";
                    _deletedCount++;
                }
                catch (Exception ex)
                {
                    // A failure is recorded on the row, and the loop continues with the next
                    // pupil.
                    item.IsProcessing = false;
                    item.IsError = true;
                    item.StatusText = $"Fehler: {ex.Message}";
                }

                // Advances for failures too, so the bar always ends at the batch size.
                DeleteProgressBar.Value++;
                await Task.Delay(50); // Brief delay to show animation
            }

            DeleteProgressBar.Visibility = Visibility.Collapsed;

            // Show summary
            SummaryPanel.Visibility = Visibility.Visible;
            // Example: 10 selected with 2 failures gives "8 von 10 Kindern wurden erfolgreich
            // gelöscht."
            SummaryText.Text = $"{_deletedCount} von {studentsToDelete.Count} Kindern wurden erfolgreich gelöscht.";

            // Change buttons
            CloseButton.Content = "Schließen";
            // Hidden so the dialog runs at most one batch.
            DeleteButton.Visibility = Visibility.Collapsed;

            _isDeleting = false;

            // Refresh the student list
            _refreshCallback?.Invoke();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isDeleting)
            {
                // Stops the batch after the current pupil; the summary then shows what was done.
                _cancelRequested = true;
                return;
            }

            // True when at least one pupil was deleted, even if others failed.
            DialogResult = _deletedCount > 0;
            Close();
        }
    }

    /// <summary>
    /// Row model for the grid: the checkbox binds IsSelected, and the status flags choose the
    /// colour of the status text.
    /// </summary>
    public class StudentDeleteItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private string _statusText;
        private bool _isWaiting;
        private bool _isProcessing;
        private bool _isSuccess;
        private bool _isError;

        public int StudentId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ClassName { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Notifies only on a real change, so setting the same value again does not recount
                // the labels.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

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

        /// <summary>
        /// When several flags are true, the later DataTrigger in the XAML wins, so the red for
        /// IsError outranks IsSuccess and IsProcessing.
        /// </summary>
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

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
