/*
 * Lets a user pick many students and a set of offerings for each weekday (Monday to Friday), then
 * writes those offerings into each student's participations, either replacing or adding to what
 * the student already has on that day. Students are wrapped in selectable items whose selection
 * changes refresh the summary and preview state, and a text filter narrows the visible list
 * without dropping selections. Preview snapshots the choices into a result object and hands it out
 * through PreviewRequested. That result can then drive CalculateChanges for a per-student, per-day
 * change list, and either execute method applies it and saves each student through the data
 * service proxy.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Entities;
using GTP.Models;
using GTP.Types;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GTP.ViewModels
{
    /// <summary>
    /// ViewModel für die Batch-Buchungsfunktion mit generischer Liste
    /// </summary>
    public partial class BatchOfferingsAssignmentViewModel : ObservableObject
    {
        public readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<BatchOfferingsAssignmentViewModel> _logger;

        // Data Collections
        private readonly List<Student> _allStudents;
        /// <summary>
        /// Source for the per-day Available lists and for the acronym lookup in CopyDown; it
        /// becomes an empty list when the constructor receives null.
        /// </summary>
        private readonly List<Offering> _allOfferings;

        // Observable Collections for UI
        [ObservableProperty]
        private ObservableCollection<BatchStudentSelectionItem> _allStudentItems;

        /// <summary>
        /// Holds the same item instances as AllStudentItems, so ticking a student in the filtered
        /// view also selects it in the master list that SelectionSummary and CreateAssignmentResult
        /// read.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<BatchStudentSelectionItem> _filteredStudents;

        [ObservableProperty]
        private string _filterText = "";

        // Overall Settings
        [ObservableProperty]
        private bool _replaceMode = true;

        /// <summary>
        /// Inverse view of ReplaceMode, so a view can bind two exclusive options to one stored
        /// flag; OnReplaceModeChanged raises the change notice for this property.
        /// </summary>
        public bool AddMode
        {
            get => !ReplaceMode;
            set => ReplaceMode = !value;
        }

        // Selected Offerings per Day
        [ObservableProperty]
        private ObservableCollection<Offering> _offeringsMonday;

        [ObservableProperty]
        private ObservableCollection<Offering> _offeringsTuesday;

        [ObservableProperty]
        private ObservableCollection<Offering> _offeringsWednesday;

        [ObservableProperty]
        private ObservableCollection<Offering> _offeringsThursday;

        [ObservableProperty]
        private ObservableCollection<Offering> _offeringsFriday;

        // Available Offerings per Day
        public List<Offering> AvailableOfferingsMonday => _allOfferings.Where(o => o.Day == Day.MONDAY).ToList();
        /// <summary>
        /// Each of these getters filters _allOfferings again on every access and returns a new
        /// list.
        /// </summary>
        public List<Offering> AvailableOfferingsTuesday => _allOfferings.Where(o => o.Day == Day.TUESDAY).ToList();
        public List<Offering> AvailableOfferingsWednesday => _allOfferings.Where(o => o.Day == Day.WEDNESDAY).ToList();
        public List<Offering> AvailableOfferingsThursday => _allOfferings.Where(o => o.Day == Day.THURSDAY).ToList();
        public List<Offering> AvailableOfferingsFriday => _allOfferings.Where(o => o.Day == Day.FRIDAY).ToList();

        // Events
        public event EventHandler? CloseRequested;
        /// <summary>
        /// Carries the snapshot built by CreateAssignmentResult, so the listener receives plain
        /// lists rather than the live collections the user is still editing.
        /// </summary>
        public event EventHandler<BatchOfferingsAssignmentResult>? PreviewRequested;

        /// <summary>
        /// False after Cancel; after ExecuteAssignmentWithProgressAsync it is true only if at least
        /// one change succeeded.
        /// </summary>
        public bool DialogResult { get; private set; }

        public BatchOfferingsAssignmentViewModel(
            IDataServiceProxy unitOfWork,
            ILogger<BatchOfferingsAssignmentViewModel> logger,
            List<Student> students,
            List<Offering> offerings)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;
            _allStudents = students ?? new List<Student>();
            _allOfferings = offerings ?? new List<Offering>();

            // Initialize Collections
            InitializeCollections();
            // Student items are built once here; the selection handler is attached only to these
            // items, and AllStudentItems is not replaced anywhere after this.
            InitializeStudentItems();
        }

        private void InitializeCollections()
        {
            OfferingsMonday = new ObservableCollection<Offering>();
            OfferingsTuesday = new ObservableCollection<Offering>();
            OfferingsWednesday = new ObservableCollection<Offering>();
            OfferingsThursday = new ObservableCollection<Offering>();
            OfferingsFriday = new ObservableCollection<Offering>();
        }

        private void InitializeStudentItems()
        {
            // Sorts by class name, then last name, then first name; a student with no class sorts
            // under the empty name and shows an empty ClassName.
            var studentItems = _allStudents
                .OrderBy(s => s.SchoolClass?.Name ?? "")
                .ThenBy(s => s.LastName)
                .ThenBy(s => s.FirstName)
                .Select(s => new BatchStudentSelectionItem
                {
                    Student = s,
                    FirstName = s.FirstName,
                    LastName = s.LastName,
                    ClassName = s.SchoolClass?.Name ?? "",
                    IsSelected = false
                })
                .ToList();

            AllStudentItems = new ObservableCollection<BatchStudentSelectionItem>(studentItems);
            FilteredStudents = new ObservableCollection<BatchStudentSelectionItem>(studentItems);

            // Subscribe to selection changes
            foreach (var item in AllStudentItems)
            {
                // Needed because SelectionSummary and CanPreview are computed with no backing
                // field, so without these notices the view would not refresh when a box is ticked.
                item.PropertyChanged += OnStudentSelectionChanged;
            }
        }

        private void OnStudentSelectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BatchStudentSelectionItem.IsSelected))
            {
                OnPropertyChanged(nameof(SelectionSummary));
                OnPropertyChanged(nameof(CanPreview));
            }
        }

        /// <summary>
        /// Runs on every change of FilterText, so the filtered list is rebuilt with each keystroke.
        /// </summary>
        partial void OnFilterTextChanged(string value)
        {
            FilterStudents();
        }

        partial void OnReplaceModeChanged(bool value)
        {
            OnPropertyChanged(nameof(AddMode));
        }

        private void FilterStudents()
        {
            // Blank or whitespace-only text restores all items in the master order.
            if (string.IsNullOrWhiteSpace(FilterText))
            {
                FilteredStudents.Clear();
                foreach (var item in AllStudentItems)
                {
                    FilteredStudents.Add(item);
                }
                return;
            }

            // Matching is case-insensitive: both sides are lowered, and the search text is
            // trimmed.
            var searchText = FilterText.ToLower().Trim();
            var filtered = AllStudentItems
                .Where(s =>
                    // Exact classroom name match - Priority 1
                    s.ClassName.ToLower() == searchText ||
                    // Last name starts with search - Priority 2 (before first name matches)
                    s.LastName.ToLower().StartsWith(searchText) ||
                    // First name starts with search - Priority 3
                    s.FirstName.ToLower().StartsWith(searchText) ||
                    // General contains search for flexibility
                    $"{s.LastName} {s.FirstName} {s.ClassName}".ToLower().Contains(searchText)
                )
                .OrderBy(s =>
                {
                    // Smart sorting with priority
                    if (s.ClassName.ToLower() == searchText) return 0; // Exact classroom matches first
                    // Example: for the search "mü", a student with last name "Müller" ranks 1, a
                    // student with first name "Mümin" ranks 2, and one matched only inside the
                    // combined "last first class" string ranks 3; the class-name test needs the
                    // whole class name to equal the text.
                    if (s.LastName.ToLower().StartsWith(searchText)) return 1; // Last name starts with search
                    if (s.FirstName.ToLower().StartsWith(searchText)) return 2; // First name starts with search
                    return 3; // Everything else
                })
                .ThenBy(s => s.ClassName) // Then sort by classroom name
                .ThenBy(s => s.LastName) // Then sort by last name
                .ToList();

            // The collection is cleared and refilled rather than replaced, so the view stays bound
            // to the same instance.
            FilteredStudents.Clear();
            foreach (var item in filtered)
            {
                FilteredStudents.Add(item);
            }
        }

        public string SelectionSummary
        {
            get
            {
                // Counts across all items, including those hidden by the filter; for example three
                // ticked out of 25 gives "3 von 25 Kindern ausgewählt".
                var selected = AllStudentItems.Count(s => s.IsSelected);
                var total = AllStudentItems.Count;
                return $"{selected} von {total} Kindern ausgewählt";
            }
        }

        public bool CanPreview => AllStudentItems.Any(s => s.IsSelected);

        private bool HasAnyOfferings()
        {
            return OfferingsMonday.Any() ||
                   OfferingsTuesday.Any() ||
                   OfferingsWednesday.Any() ||
                   OfferingsThursday.Any() ||
                   OfferingsFriday.Any();
        }

        #region Commands

        /// <summary>
        /// Selects only the students currently visible through the filter.
        /// </summary>
        [RelayCommand]
        private void SelectAllStudents()
        {
            foreach (var item in FilteredStudents)
            {
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// Unlike selecting, this clears every student, including those hidden by the filter.
        /// </summary>
        [RelayCommand]
        private void DeselectAllStudents()
        {
            foreach (var item in AllStudentItems)
            {
                item.IsSelected = false;
            }
        }

        /// <summary>
        /// Copies Monday's choice onto Tuesday through Thursday; Friday is left unchanged.
        /// </summary>
        [RelayCommand]
        private void CopyDown()
        {
            // Clear Tuesday-Thursday
            OfferingsTuesday.Clear();
            OfferingsWednesday.Clear();
            OfferingsThursday.Clear();
            // Keep Friday as-is

            // Copy all from Monday to Tuesday through Thursday
            foreach (var mondayOffering in OfferingsMonday)
            {
                // Find matching offering for each day and add to corresponding collection
                var tuesdayOffering = AvailableOfferingsTuesday.FirstOrDefault(o => o.Acronym == mondayOffering.Acronym);
                // Offerings are tied to a day, so the Monday object cannot be reused; the same
                // acronym is looked up among that day's offerings. If Monday has two offerings and
                // Tuesday offers only one of those acronyms, Tuesday receives just that one, and a
                // missing acronym is skipped silently.
                if (tuesdayOffering != null) OfferingsTuesday.Add(tuesdayOffering);

                var wednesdayOffering = AvailableOfferingsWednesday.FirstOrDefault(o => o.Acronym == mondayOffering.Acronym);
                if (wednesdayOffering != null) OfferingsWednesday.Add(wednesdayOffering);

                var thursdayOffering = AvailableOfferingsThursday.FirstOrDefault(o => o.Acronym == mondayOffering.Acronym);
                if (thursdayOffering != null) OfferingsThursday.Add(thursdayOffering);
            }

            OnPropertyChanged(nameof(CanPreview));
        }

        [RelayCommand]
        private void Preview()
        {
            // The result is built from the current state at the moment Preview runs; later edits
            // in the dialog do not change it.
            var result = CreateAssignmentResult();
            PreviewRequested?.Invoke(this, result);
        }

        [RelayCommand]
        private void Cancel()
        {
            DialogResult = false;
            // Only raises the event; closing the view is left to whoever listens.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        private BatchOfferingsAssignmentResult CreateAssignmentResult()
        {
            // Each collection is copied into a new list, while the Student and Offering objects
            // themselves are shared with the dialog. Selected students are read from
            // AllStudentItems, so selections hidden by the filter are included.
            return new BatchOfferingsAssignmentResult
            {
               
                SelectedStudents = AllStudentItems.Where(s => s.IsSelected).Select(s => s.Student).ToList(),
                OfferingsMonday = OfferingsMonday.ToList(),
                OfferingsTuesday = OfferingsTuesday.ToList(),
                OfferingsWednesday = OfferingsWednesday.ToList(),
                OfferingsThursday = OfferingsThursday.ToList(),
                OfferingsFriday = OfferingsFriday.ToList(),
                ReplaceMode = ReplaceMode
            };
        }

        /// <summary>
        /// Applies and saves one student at a time in order; the first failure ends the loop,
        /// students saved before it stay saved, and the exception is logged and rethrown.
        /// </summary>
        public async Task ExecuteAssignmentAsync(BatchOfferingsAssignmentResult result)
        {
            try
            {
                foreach (var student in result.SelectedStudents)
                {
                    await ApplyOfferingsToStudent(student, result);
                }

                _logger.LogInformation($"Successfully applied batch offerings assignment to {result.SelectedStudents.Count} students");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error applying batch offerings assignment");
                throw;
            }
        }

        /// <summary>
        /// Builds the result from the current dialog state instead of taking a previewed one.
        /// </summary>
        public Task ExecuteAssignment()
        {
            var result = CreateAssignmentResult();
            // The task is returned, so errors rethrown by ExecuteAssignmentAsync reach the caller
            // that awaits it.
            return ExecuteAssignmentAsync(result);
        }

        /// <summary>
        /// Unlike ExecuteAssignmentAsync, a failure here is recorded on the change entry and the
        /// loop moves on. The entries come from its own call to CalculateChanges, so their status
        /// fields are set on that new list.
        /// </summary>
        public async Task ExecuteAssignmentWithProgressAsync(BatchOfferingsAssignmentResult result)
        {
            // Pre-calculate all changes
            var allChanges = CalculateChanges(result);
            var totalChanges = allChanges.Count;
            var currentChange = 0;
            var successCount = 0;
            var errorCount = 0;

            foreach (var change in allChanges)
            {
                // Update status to processing
                change.IsWaiting = false;
                change.IsProcessing = true;
                change.StatusText = "Wird zugewiesen...";
                change.StatusColor = "#1976D2";

                try
                {
                    // This call applies every day of the result to the student and saves it, so a
                    // student with entries on several days goes through it once per entry.
                    await ApplyOfferingsToStudent(change.Student, result);
                    
                    // Update to success
                    change.IsProcessing = false;
                    change.IsSuccess = true;
                    change.StatusText = "Erfolgreich zugewiesen";
                    change.StatusColor = "#4CAF50";
                    successCount++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error applying offerings to student {change.StudentDisplayName} on {change.DayDisplayName}");
                    
                    // Update to error
                    change.IsProcessing = false;
                    change.IsError = true;
                    change.StatusText = $"Fehler: {ex.Message}";
                    change.StatusColor = "#F44336";
                    errorCount++;
                }

                currentChange++;
                
                // Small delay to show UI updates
                await Task.Delay(50);
            }

            var message = $"Es wurden {successCount} von {totalChanges} Zuweisungen erfolgreich durchgeführt.";
            if (errorCount > 0)
            {
                message += $"\nFehler: {errorCount}";
            }
            
            // Set DialogResult so the dialog knows it was successful
            DialogResult = successCount > 0;
        }

        /// <summary>
        /// Changes the student's participation list in place and then saves the student through the
        /// proxy.
        /// </summary>
        private async Task ApplyOfferingsToStudent(Student student, BatchOfferingsAssignmentResult result)
        {
            var offeringsByDay = result.GetOfferingsByDay();

            foreach (var (day, newOfferings) in offeringsByDay)
            {
                // A day with no chosen offerings is skipped entirely, so even in replace mode the
                // student's existing participations on that day are kept.
                if (!newOfferings.Any()) continue;

                // In replace mode the day is cleared first: a student with A and B on Tuesday and
                // a new choice of B and C ends with B and C. In add mode the same student ends
                // with A, B and C.
                if (result.ReplaceMode)
                {
                    // Remove all participations for this day
                    student.Participations.RemoveAll(p => p.Offering.Day == day);
                }

                // Add new offerings (only if not already present)
                foreach (var offering in newOfferings)
                {
                    // Matching by OfferingId prevents a duplicate participation when an offering
                    // is already booked, including when this method runs again for the same
                    // student.
                    if (!student.Participations.Any(p => p.OfferingId == offering.Id))
                    {
                        var participation = new Participation
                        {
                            StudentId = student.Id,
                            OfferingId = offering.Id,
                            Offering = offering
                        };
                        student.AddParticipation(participation);
                    }
                }
            }

            // Save changes
            await _dataServiceProxy.UpdateStudentAsync(student);
        }

        /// <summary>
        /// Builds one entry per selected student and per day that has chosen offerings, comparing
        /// with the student's current participations; it changes no student data.
        /// </summary>
        public List<BatchOfferingsChange> CalculateChanges(BatchOfferingsAssignmentResult result)
        {
            var changes = new List<BatchOfferingsChange>();
            var offeringsByDay = result.GetOfferingsByDay();

            foreach (var student in result.SelectedStudents)
            {
                // Only days with at least one chosen offering are considered, which matches the
                // skip rule in ApplyOfferingsToStudent.
                foreach (var (day, newOfferings) in offeringsByDay.Where(kvp => kvp.Value.Any()))
                {
                    // Current offerings on this day are read through each participation's Offering
                    // reference.
                    var existingOfferings = student.Participations
                        .Where(p => p.Offering.Day == day)
                        .Select(p => p.Offering)
                        .ToList();

                    var change = new BatchOfferingsChange
                    {
                        Student = student,
                        Day = day,
                        OldOfferings = existingOfferings,
                        NewOfferings = newOfferings
                    };

                    // Since every day reaching this point has new offerings, replace mode always
                    // yields an entry: Replace if the student already had offerings that day,
                    // otherwise Add.
                    if (result.ReplaceMode)
                    {
                        // In replace mode, any day with new offerings gets a change entry
                        if (existingOfferings.Any() || newOfferings.Any())
                        {
                            change.Type = existingOfferings.Any() ? ChangeType.Replace : ChangeType.Add;
                            change.FinalResultDisplay = change.NewOfferingsDisplay;
                            changes.Add(change);
                        }
                    }
                    else
                    {
                        // In Append/Add mode, only calculate truly new offerings
                        var actuallyNewOfferings = newOfferings
                            .Where(no => !existingOfferings.Any(eo => eo.Id == no.Id))
                            .ToList();

                        if (actuallyNewOfferings.Any())
                        {
                            change.Type = ChangeType.Add;
                            // NewOfferings is narrowed to the truly new ones, while the final
                            // display shows old and new together.
                            change.NewOfferings = actuallyNewOfferings; // Only new ones for summary
                            var allOfferings = existingOfferings.Concat(actuallyNewOfferings)
                                .OrderBy(o => o.OfferingType)
                                .ThenBy(o => o.Acronym)
                                .ToList();
                            // Example: existing B plus new A of the same offering type gives "A,
                            // B", because the combined list is sorted by offering type first and
                            // acronym second.
                            change.FinalResultDisplay = string.Join(", ", allOfferings.Select(o => o.Acronym));
                            changes.Add(change);
                        }
                    }
                }
            }

            return changes;
        }
    }
}
