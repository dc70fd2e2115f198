/*
 * Lets the user pick one source offering, optionally a target offering, and a set of school
 * classes or students, and returns these choices as a ReplaceOfferingsResult for replacing or
 * deleting that offering. The constructor stores its inputs, and InitializeDialog fills the
 * labels, the source list, the checkbox list and the target list. After that, every UI event leads
 * into UpdateTargetOfferings, UpdateUIForDeleteMode or UpdateReplaceButtonState, which recompute
 * their state from the controls each time. Two collections hold the same item objects: _allItems
 * has every class or student wrapper and drives the button state and the result, while
 * _filteredItems holds only what the list box currently shows. GetReplaceResult reads the
 * controls' state as it stands when the Replace button closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GTP.Entities;
using GTP.Extensions;
using GTP.Models;
using GTP.Types;
using GTP.Utils;

namespace GTP.DialogWindows
{
    public partial class ReplaceOfferingsDialog
    {
        private readonly List<Offering> _sourceOfferings;
        private readonly List<Offering> _allTargetOfferings;
        private readonly ReplaceMode _mode;
        private readonly List<SchoolClass>? _schoolClasses;
        private readonly List<Student>? _students;
        /// <summary>
        /// Sorted copy of _students whose order matches _allItems one to one, so GetReplaceResult
        /// can map checked items back to Student objects by index.
        /// </summary>
        private List<Student>? _orderedStudents;
        /// <summary>
        /// Every selectable wrapper (SelectableClass or StudentSelectionItem, depending on _mode),
        /// built once and never reordered or filtered afterwards.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<object>? _allItems;
        /// <summary>
        /// The subset of _allItems shown in the list box; the filter clears and refills this same
        /// instance, so the bound ListBox updates without being given a new ItemsSource.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<object>? _filteredItems;

        public ReplaceOfferingsDialog(List<Offering> sourceOfferings, List<Offering> allTargetOfferings, ReplaceMode mode, List<SchoolClass>? schoolClasses = null, List<Student>? students = null)
        {
            InitializeComponent();
            this.ApplyThemeTitleBar();
            
            _sourceOfferings = sourceOfferings;
            _allTargetOfferings = allTargetOfferings;
            _mode = mode;
            _schoolClasses = schoolClasses;
            _students = students;

            // Runs after all fields are assigned, because the setup reads _mode, the source list
            // and the class or student lists.
            InitializeDialog();
        }

        private void InitializeDialog()
        {
            // Set day badge text
            if (_sourceOfferings != null && _sourceOfferings.Any())
            {
                // The day badge uses the first source offering's Day only.
                var day = _sourceOfferings.First().Day;
                var dayText = EnumHelper.GetDescription(day);
                DayTextBlock.Text = dayText;
            }

            // Set header and labels based on mode
            if (_mode == ReplaceMode.ByClass)
            {
                HeaderTextBlock.Text = "Angebote ersetzen (nach Klasse)";
                SelectionLabel.Text = "Klassen auswählen:";
                FilterTextBox.WatermarkContent = "Klassennamen filtern...";
            }
            else
            {
                HeaderTextBlock.Text = "Angebote ersetzen (nach Name)";
                SelectionLabel.Text = "Kinder auswählen:";
                FilterTextBox.WatermarkContent = "Nachnamen filtern...";
            }

            // Populate source offerings
            SourceOfferingComboBox.ItemsSource = _sourceOfferings;
            // With exactly one source offering it is preselected, so the user does not have to
            // open a combo box with a single entry.
            if (_sourceOfferings.Count == 1)
            {
                SourceOfferingComboBox.SelectedItem = _sourceOfferings.First();
            }

            // Initialize selection items (classes or students)
            InitializeSelectionItems();

            // Update target offerings when source changes
            UpdateTargetOfferings();
        }

        private void InitializeSelectionItems()
        {
            if (_mode == ReplaceMode.ByClass)
            {
                // Initialize classes
                if (_schoolClasses == null || !_schoolClasses.Any())
                {
                    _allItems = new System.Collections.ObjectModel.ObservableCollection<object>();
                }
                else
                {
                    // Every class starts checked and is listed alphabetically by name;
                    // OriginalClass keeps the SchoolClass so GetReplaceResult can return it.
                    _allItems = new System.Collections.ObjectModel.ObservableCollection<object>(
                        _schoolClasses.OrderBy(c => c.Name)
                            .Select(c => new SelectableClass { Name = c.Name, OriginalClass = c, IsSelected = true })
                            .Cast<object>()
                    );
                }
            }
            else
            {
                // Initialize students
                if (_students == null || !_students.Any())
                {
                    _allItems = new System.Collections.ObjectModel.ObservableCollection<object>();
                }
                else
                {
                    // Students without a class get an empty class name, which sorts before any
                    // real name, so they appear first; within a class they are ordered by last
                    // name. The wrappers below are created in exactly this order.
                    _orderedStudents = _students.OrderBy(s => s.SchoolClass?.Name ?? "")
                        .ThenBy(s => s.LastName)
                        .ToList();
                    _allItems = new System.Collections.ObjectModel.ObservableCollection<object>(
                        _orderedStudents
                            .Select(s => new StudentSelectionItem
                            {
                                FirstName = s.FirstName,
                                LastName = s.LastName,
                                ClassName = s.SchoolClass?.Name ?? "",
                                IsSelected = true
                            })
                            .Cast<object>()
                    );
                }
            }
            
            // A separate collection that starts with the same item objects, so checking a box in
            // the filtered view also changes the item in _allItems.
            _filteredItems = new System.Collections.ObjectModel.ObservableCollection<object>(_allItems);
            
            // Subscribe to property changes on all items
            foreach (var item in _allItems)
            {
                // Each wrapper that raises PropertyChanged is watched, so toggling a checkbox
                // through its two-way binding re-evaluates whether Replace may be enabled.
                if (item is System.ComponentModel.INotifyPropertyChanged notifyItem)
                {
                    notifyItem.PropertyChanged += Item_PropertyChanged;
                }
            }
            
            // Create data template for rendering
            if (_mode == ReplaceMode.ByClass)
            {
                // Create data template for classes
                var dataTemplate = new System.Windows.DataTemplate();
                var checkBoxFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
                // For classes, the checkbox content is the class name and IsChecked is bound
                // two-way to IsSelected.
                checkBoxFactory.SetBinding(ContentProperty, new System.Windows.Data.Binding("Name"));
                checkBoxFactory.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsSelected") { Mode = System.Windows.Data.BindingMode.TwoWay });
                checkBoxFactory.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(8, 4, 8, 4));
                dataTemplate.VisualTree = checkBoxFactory;
                SelectionListBox.ItemTemplate = dataTemplate;
            }
            else
            {
                // Create data template for students
                var dataTemplate = new System.Windows.DataTemplate();
                var checkBoxFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
                checkBoxFactory.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsSelected") { Mode = System.Windows.Data.BindingMode.TwoWay });
                checkBoxFactory.SetValue(System.Windows.FrameworkElement.MarginProperty, new System.Windows.Thickness(8, 4, 8, 4));
                
                // Create content template for student display
                var contentFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
                // For students, the checkbox holds a TextBlock whose text combines three
                // properties; last name "Last", first name "First" and class "2b" display as
                // "Last, First (2b)".
                var multiBinding = new System.Windows.Data.MultiBinding();
                multiBinding.Bindings.Add(new System.Windows.Data.Binding("LastName"));
                multiBinding.Bindings.Add(new System.Windows.Data.Binding("FirstName"));
                multiBinding.Bindings.Add(new System.Windows.Data.Binding("ClassName"));
                multiBinding.StringFormat = "{0}, {1} ({2})";
                contentFactory.SetBinding(System.Windows.Controls.TextBlock.TextProperty, multiBinding);
                checkBoxFactory.AppendChild(contentFactory);
                
                dataTemplate.VisualTree = checkBoxFactory;
                SelectionListBox.ItemTemplate = dataTemplate;
            }

            // Set items source
            SelectionListBox.ItemsSource = _filteredItems;

            // Sets the initial button state once the items exist, since every item starts out
            // checked.
            UpdateReplaceButtonState();
        }

        private void Item_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsSelected affects the button state; other property changes are ignored.
            if (e.PropertyName == "IsSelected")
            {
                UpdateReplaceButtonState();
            }
        }

        private void SourceOfferingComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTargetOfferings();
            // UpdateTargetOfferings clears the target selection, so the button state must be
            // recomputed after it.
            UpdateReplaceButtonState();
        }

        private void UpdateTargetOfferings()
        {
            // With no source selected, the target list is emptied because the filter below needs
            // the source's Id and type.
            var selectedSource = SourceOfferingComboBox.SelectedItem as Offering;
            if (selectedSource == null)
            {
                TargetOfferingComboBox.ItemsSource = null;
                return;
            }

            // Filter offerings based on checkbox state and source offering
            var filteredOfferings = _allTargetOfferings
                .Where(o => 
                {
                    // Exclude the source offering itself
                    if (o.Id == selectedSource.Id)
                        return false;
                    
                    // If "Only replace with same offering type" is checked, only show matching type
                    if (SameTypeCheckBox.IsChecked == true)
                    {
                        return o.OfferingType == selectedSource.OfferingType;
                    }
                    
                    return true;
                })
                .ToList();

            // Sort by offering type first, then by acronym
            var sortedOfferings = filteredOfferings
                .OrderBy(o => o.OfferingType)
                .ThenBy(o => o.Acronym)
                .ToList();

            TargetOfferingComboBox.ItemsSource = sortedOfferings;
            // Any earlier target is dropped because it may no longer be in the rebuilt list; the
            // user must choose again.
            TargetOfferingComboBox.SelectedItem = null; // Reset selection
        }

        private void SameTypeCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Toggling the type restriction rebuilds the target list and so also clears the chosen
            // target.
            UpdateTargetOfferings();
        }

        private void DeleteOnlyCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            UpdateUIForDeleteMode();
            UpdateReplaceButtonState();
        }

        /// <summary>
        /// In delete-only mode no target is needed, so the target controls are disabled and dimmed
        /// to half opacity, and the header, message and button text switch between deleting and
        /// replacing.
        /// </summary>
        private void UpdateUIForDeleteMode()
        {
            bool deleteOnly = DeleteOnlyCheckBox.IsChecked == true;
            
            // Enable/disable target offering selection
            TargetOfferingComboBox.IsEnabled = !deleteOnly;
            TargetOfferingBorder.Opacity = deleteOnly ? 0.5 : 1.0;
            TargetOfferingLabel.Opacity = deleteOnly ? 0.5 : 1.0;
            SameTypeCheckBox.IsEnabled = !deleteOnly;
            
            // Update button text
            if (deleteOnly)
            {
                ReplaceButton.Content = "Löschen";
                HeaderTextBlock.Text = _mode == ReplaceMode.ByClass ? "Angebote löschen (nach Klasse)" : "Angebote löschen (nach Name)";
                MessageTextBlock.Text = "Wählen Sie das zu löschende Angebot aus.";
            }
            else
            {
                ReplaceButton.Content = "Ersetzen";
                HeaderTextBlock.Text = _mode == ReplaceMode.ByClass ? "Angebote ersetzen (nach Klasse)" : "Angebote ersetzen (nach Name)";
                MessageTextBlock.Text = "Wählen Sie das zu ersetzende Angebot und das neue Angebot aus.";
            }
            
            // Clear target selection if in delete mode
            if (deleteOnly)
            {
                // Clears any chosen target so a stale target is not visible while deleting;
                // GetReplaceResult also reports a null target whenever delete-only is set.
                TargetOfferingComboBox.SelectedItem = null;
            }
        }

        private void TargetOfferingComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateReplaceButtonState();
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Select all and deselect all affect only the items that pass the current filter;
            // hidden items keep their state.
            if (_filteredItems == null) return;
            
            foreach (var item in _filteredItems)
            {
                if (item is SelectableClass cls)
                {
                    cls.IsSelected = true;
                }
                else if (item is StudentSelectionItem student)
                {
                    student.IsSelected = true;
                }
            }
            // SelectableClass raises PropertyChanged only when the value changes, so a loop over
            // items that are already checked may fire no event; this explicit call keeps the
            // button state correct.
            UpdateReplaceButtonState();
        }

        private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (_filteredItems == null) return;
            
            foreach (var item in _filteredItems)
            {
                if (item is SelectableClass cls)
                {
                    cls.IsSelected = false;
                }
                else if (item is StudentSelectionItem student)
                {
                    student.IsSelected = false;
                }
            }
            // Needed for the same reason as in SelectAllButton_Click: items already unchecked fire
            // no change event.
            UpdateReplaceButtonState();
        }

        private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Returns until InitializeSelectionItems has created both collections, in case
            // TextChanged fires earlier.
            if (_allItems == null || _filteredItems == null) return;
            
            // Matching ignores case by lowercasing both the filter and the compared names.
            var filterText = FilterTextBox.Text.ToLower();

            _filteredItems.Clear();

            IEnumerable<object> filtered;
            // An empty or whitespace-only filter shows every item again.
            if (string.IsNullOrWhiteSpace(filterText))
            {
                filtered = _allItems;
            }
            else
            {
                if (_mode == ReplaceMode.ByClass)
                {
                    // Classes match when their name starts with the filter: "3" keeps "3a" and
                    // "3b" but not "13a".
                    filtered = _allItems.Cast<SelectableClass>()
                        .Where(c => c.Name.ToLower().StartsWith(filterText))
                        .OrderBy(c => c.Name)
                        .Cast<object>();
                }
                else
                {
                    // Students match when the filter appears anywhere in the last name, and are
                    // ordered by class and then last name, as in the full list.
                    filtered = _allItems.Cast<StudentSelectionItem>()
                        .Where(s => s.LastName.ToLower().Contains(filterText))
                        .OrderBy(s => s.ClassName)
                        .ThenBy(s => s.LastName)
                        .Cast<object>();
                }
            }

            // The filtered sequence is built from _allItems, not _filteredItems, so it is still
            // valid after the Clear above.
            foreach (var item in filtered)
            {
                _filteredItems.Add(item);
            }
        }

        private void SelectionListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection state is handled via IsSelected property, not ListBox selection
        }

        private void UpdateReplaceButtonState()
        {
            // Replace is enabled only when a source is chosen, a target is chosen or delete-only
            // is ticked, and at least one class or student is checked.
            bool hasSourceSelected = SourceOfferingComboBox.SelectedItem != null;
            bool hasTargetSelected = DeleteOnlyCheckBox.IsChecked == true || TargetOfferingComboBox.SelectedItem != null;
            bool hasItemsSelected = false;
            
            // Checks all items, including those hidden by the filter, so a checked item that is
            // filtered out still counts; with no items the button stays disabled.
            if (_allItems != null && _allItems.Any())
            {
                if (_mode == ReplaceMode.ByClass)
                {
                    hasItemsSelected = _allItems.Cast<SelectableClass>().Any(c => c.IsSelected);
                }
                else
                {
                    hasItemsSelected = _allItems.Cast<StudentSelectionItem>().Any(s => s.IsSelected);
                }
            }
            
            ReplaceButton.IsEnabled = hasSourceSelected && hasTargetSelected && hasItemsSelected;
        }

        private void ReplaceButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true lets the caller tell a confirmed dialog apart from one
            // closed any other way.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Builds the result from the current control and item state; the null-forgiving source
        /// relies on the Replace button needing a selected source before it is enabled.
        /// </summary>
        public ReplaceOfferingsResult GetReplaceResult()
        {
            var selectedSource = SourceOfferingComboBox.SelectedItem as Offering;
            var selectedTarget = TargetOfferingComboBox.SelectedItem as Offering;
            bool deleteOnly = DeleteOnlyCheckBox.IsChecked == true;

            var result = new ReplaceOfferingsResult
            {
                SourceOffering = selectedSource!,
                TargetOffering = deleteOnly ? null : selectedTarget!,
                Mode = _mode,
                DeleteOnly = deleteOnly
            };

            if (_allItems != null && _allItems.Any())
            {
                if (_mode == ReplaceMode.ByClass)
                {
                    // Returns the original SchoolClass objects of all checked classes, including
                    // those currently hidden by the filter.
                    result.SelectedClasses = _allItems.Cast<SelectableClass>()
                        .Where(c => c.IsSelected)
                        .Select(c => c.OriginalClass as SchoolClass)
                        .ToList()!;
                }
                else
                {
                    var selectedStudentItems = _allItems.Cast<StudentSelectionItem>()
                        .Where(s => s.IsSelected)
                        .ToList();
                    
                    if (_orderedStudents != null)
                    {
                        // Selected items are mapped back to students by position, since the item
                        // list was built from the ordered student list in the same order.
                        result.SelectedStudents = _orderedStudents
                            .Where((s, i) => ((StudentSelectionItem)_allItems[i]).IsSelected)
                            .ToList();
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Holds the dialog's choices for the caller; both lists default to empty, so the list for the
    /// mode not used is empty rather than null.
    /// </summary>
    public class ReplaceOfferingsResult
    {
        public Offering SourceOffering { get; set; } = null!;
        /// <summary>
        /// Null when DeleteOnly is true.
        /// </summary>
        public Offering? TargetOffering { get; set; }
        public ReplaceMode Mode { get; set; }
        public List<SchoolClass> SelectedClasses { get; set; } = new List<SchoolClass>();
        public List<Student> SelectedStudents { get; set; } = new List<Student>();
        public bool DeleteOnly { get; set; }
    }

    /// <summary>
    /// Checkbox wrapper for one school class; its change notification lets the dialog react when
    /// the user ticks or clears the box.
    /// </summary>
    public class SelectableClass : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected;
        
        public string Name { get; set; } = null!;
        /// <summary>
        /// Typed as object; GetReplaceResult casts it back to SchoolClass.
        /// </summary>
        public object OriginalClass { get; set; } = null!;
        public bool IsSelected 
        { 
            get => _isSelected;
            set
            {
                // Notifies only on a real change, so setting the same value again raises no event.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
