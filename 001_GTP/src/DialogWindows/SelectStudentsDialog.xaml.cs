/*
 * Lets the user pick students from a list that can be narrowed by a first- or last-name prefix,
 * with optional header and message text. Two collections are kept: `_allStudents` holds every item
 * and is the source for `SelectedStudents` and the OK button state, while `_filteredStudents` is
 * the displayed subset, rebuilt on each filter change. The dialog subscribes to each item's
 * `PropertyChanged`, so ticking a row directly re-evaluates whether OK is enabled. Selection made
 * before filtering survives it, because items are shared between both collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GTP.Extensions;

namespace GTP.DialogWindows
{
    public partial class SelectStudentsDialog : Window
    {
        /// <summary>
        /// Evaluated lazily over all students, so it includes ticked students hidden by the current
        /// filter.
        /// </summary>
        public IEnumerable<StudentSelectionItem> SelectedStudents => _allStudents.Where(s => s.IsSelected);
        public string HeaderText
        {
            get => HeaderTextBlock.Text;
            set => HeaderTextBlock.Text = value;
        }
        public string MessageText
        {
            get => MessageTextBlock.Text;
            set => MessageTextBlock.Text = value;
        }

        private ObservableCollection<StudentSelectionItem> _allStudents;
        private ObservableCollection<StudentSelectionItem> _filteredStudents;

        public SelectStudentsDialog(IEnumerable<StudentSelectionItem> students)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            InitializeDialog(students);
        }

        public SelectStudentsDialog(IEnumerable<StudentSelectionItem> students, string headerText, string messageText)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            // The header and message are written before `InitializeDialog`; they go straight into
            // the text blocks, which `InitializeComponent` has already created.
            HeaderText = headerText;
            MessageText = messageText;
            InitializeDialog(students);
        }

        private void InitializeDialog(IEnumerable<StudentSelectionItem> students)
        {
            _allStudents = new ObservableCollection<StudentSelectionItem>(students);
            // The displayed list starts in input order; it is sorted only once the filter text
            // first changes.
            _filteredStudents = new ObservableCollection<StudentSelectionItem>(students);
            StudentList.ItemsSource = _filteredStudents;

            // Subscribe to PropertyChanged for each student
            foreach (var student in _allStudents)
            {
                student.PropertyChanged += Student_PropertyChanged;
            }

            // Sets the initial enabled state, so OK starts disabled unless some item arrived
            // already selected.
            UpdateOkButtonState();
        }

        private void Student_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(StudentSelectionItem.IsSelected))
            {
                UpdateOkButtonState();
            }
        }

        private void UpdateOkButtonState()
        {
            // Checks all students, not just visible ones, so OK stays enabled while the only
            // selected student is filtered out.
            OkButton.IsEnabled = _allStudents.Any(s => s.IsSelected);
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Only visible students are changed; each change also fires `Student_PropertyChanged`.
            foreach (var student in _filteredStudents)
            {
                student.IsSelected = true;
            }
            UpdateOkButtonState();
        }

        private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var student in _filteredStudents)
            {
                student.IsSelected = false;
            }
            UpdateOkButtonState();
        }

        private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filterText = FilterTextBox.Text.ToLower();
            _filteredStudents.Clear();

            // The text is not trimmed, so " ma" is not treated as empty and, because it keeps its
            // leading space, matches no name prefix.
            var filteredList = string.IsNullOrWhiteSpace(filterText)
                ? _allStudents
                : _allStudents.Where(s => s.LastName.ToLower().StartsWith(filterText) || s.FirstName.ToLower().StartsWith(filterText));

            // The output is ordered by last name, then first name; "Berg, Anna" comes before
            // "Berg, Eva" and "Cole, Amy".
            foreach (var student in filteredList.OrderBy(s => s.LastName).ThenBy(s => s.FirstName))
            {
                _filteredStudents.Add(student);
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }

    public class StudentSelectionItem : INotifyPropertyChanged
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ClassName { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Notifies only on a real change, so repeated Select All clicks raise no extra
                // events.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
