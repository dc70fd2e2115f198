/*
 * Shows school classes as checkable rows, all checked at first, and returns the checked ones. Each
 * SchoolClass is wrapped in a SelectableClass held in _allClasses, while the list displays
 * _filteredClasses, a prefix-filtered, name-sorted subset of the same wrappers. Every IsSelected
 * change raises PropertyChanged, which re-evaluates the OK button against all classes, visible or
 * not. Once the dialog returns true, GetSelectedClasses gives the checked originals.
 */
using GTP.Entities;
using GTP.Extensions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Interaktionslogik für SelectClassesDialog.xaml
    /// </summary>
    public partial class SelectClassesDialog : Window
    {
        /// <summary>
        /// Master list whose contents are not changed after construction, so selections on rows
        /// hidden by the filter survive filtering.
        /// </summary>
        private ObservableCollection<SelectableClass> _allClasses;
        /// <summary>
        /// Bound once as ItemsSource; filtering clears and refills this same instance, so the list
        /// updates without rebinding.
        /// </summary>
        private ObservableCollection<SelectableClass> _filteredClasses;

        public SelectClassesDialog(IEnumerable<SchoolClass> allClasses)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();

            _allClasses = new ObservableCollection<SelectableClass>(
                allClasses.Select(c => new SelectableClass
                {
                    Name = c.Name,
                    OriginalClass = c,
                    IsSelected = true  // Alle Klassen sind ursprünglich ausgewählt
                })
            );

            // Starts with all classes in their input order; sorting by name only happens once the
            // filter text changes.
            _filteredClasses = new ObservableCollection<SelectableClass>(_allClasses);
            
            // Setze Event-Handler für Änderungen der IsSelected-Eigenschaft
            foreach (var schoolClass in _allClasses)
            {
                schoolClass.PropertyChanged += SelectableClass_PropertyChanged;
            }
            
            ClassList.ItemsSource = _filteredClasses;
            
            // Update OK button state based on initial selection
            UpdateOkButtonState();
        }

        /// <summary>
        /// Reads the master list, so classes hidden by the current filter but still checked are
        /// included.
        /// </summary>
        public List<SchoolClass> GetSelectedClasses()
        {
            return _allClasses
                .Where(c => c.IsSelected)
                .Select(c => c.OriginalClass as SchoolClass)
                .ToList();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Only visible rows change; with filter "5", rows "5a" and "5b" get checked while a
            // hidden "10c" keeps its state.
            foreach (var schoolClass in _filteredClasses)
            {
                schoolClass.IsSelected = true;
            }
            
            UpdateOkButtonState();
        }

        private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var schoolClass in _filteredClasses)
            {
                schoolClass.IsSelected = false;
            }
            
            UpdateOkButtonState();
        }

        private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Lower-casing both the filter and the names makes the prefix match case-insensitive,
            // so "5A" matches the filter "5a". A blank filter restores every class, sorted by
            // name.
            var filterText = FilterTextBox.Text.ToLower();

            _filteredClasses.Clear();

            // Ensure the filter matches the start of the class name
            var filtered = string.IsNullOrWhiteSpace(filterText)
                ? _allClasses
                : _allClasses.Where(c =>
                    c.Name.ToLower().StartsWith(filterText));

            foreach (var schoolClass in filtered.OrderBy(c => c.Name))
            {
                _filteredClasses.Add(schoolClass);
            }
        }
        
        private void SelectableClass_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SelectableClass.IsSelected))
            {
                UpdateOkButtonState();
            }
        }
        
        /// <summary>
        /// Checks every class, not only visible ones, so OK stays enabled while the only checked
        /// class is filtered out.
        /// </summary>
        private void UpdateOkButtonState()
        {
            // Enable OK button if at least one class is selected
            OkButton.IsEnabled = _allClasses.Any(c => c.IsSelected);
        }

        public class SelectableClass : INotifyPropertyChanged
        {
            private bool _isSelected;

            public string Name { get; set; }
            /// <summary>
            /// Typed as object; GetSelectedClasses casts it back with as, which yields null for
            /// anything that is not a SchoolClass.
            /// </summary>
            public object OriginalClass { get; set; }
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // Raising the event only on an actual change keeps repeated assignments from
                    // re-running the OK check.
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    }
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
