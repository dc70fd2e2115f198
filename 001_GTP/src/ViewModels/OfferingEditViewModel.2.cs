using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GTP.Entities;
using GTP.Types;
using GTP.UI.Services.Proxy;
using GTPPersistence.Repositories;
using GTP.Services; // Added for OfferingTypeLabelService

namespace GTP.ViewModels
{
    /// <summary>
    /// ViewModel for the offering edit dialog.
    /// </summary>
    public partial class OfferingEditViewModel : ObservableValidator
    {
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<OfferingEditViewModel> _logger;
        private Offering _originalOffering;
        private bool _isNewOffering;

        /// <summary>
        /// Gets whether this offering is published online and protected from deletion.
        /// </summary>
        public bool IsOnlinePublished => _originalOffering?.IsOnlinePublished ?? false;

        [ObservableProperty]
        [Required(ErrorMessage = "Der Tag ist erforderlich")]
        private Day _selectedDay;

        [ObservableProperty]
        [Required(ErrorMessage = "Die Art ist erforderlich")]
        private OfferingType _selectedOfferingType;

        [ObservableProperty]
        private Teacher _selectedTeacher;

        [ObservableProperty]
        private bool _fullDay;

        [ObservableProperty]
        private string _customErrorMessage;

        [ObservableProperty]
        private bool _canContinue;

        /// <summary>
        /// Gets whether the save action is enabled.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(Acronym) && !string.IsNullOrWhiteSpace(Name);

        /// <summary>
        /// Gets whether the save and continue action is enabled.
        /// </summary>
        public bool CanSaveAndContinue => CanSave && CanContinue;

        /// <summary>
        /// Gets or sets whether the dialog was saved.
        /// </summary>
        public bool DialogResult { get; private set; }

        /// <summary>
        /// Gets whether the user chose to continue with the next offering.
        /// </summary>
        public bool ContinueWithNext { get; private set; }

        /// <summary>
        /// Event raised when the dialog should be closed.
        /// </summary>
        public event EventHandler? CloseRequested;

        /// <summary>
        /// Event raised when the user wants to continue with the next offering.
        /// </summary>
        public event EventHandler<Offering>? ContinueWithNextRequested;

        /// <summary>
        /// Gets or sets the acronym.
        /// </summary>
        [ObservableProperty]
        [Required(ErrorMessage = "Das Kürzel ist erforderlich")]
        [MinLength(1, ErrorMessage = "Das Kürzel muss mindestens 1 Zeichen lang sein")]
        [MaxLength(20, ErrorMessage = "Das Kürzel darf maximal 20 Zeichen lang sein")]
        [NotifyDataErrorInfo]
        private string _acronym = string.Empty;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [ObservableProperty]
        [Required(ErrorMessage = "Der Name ist erforderlich")]
        [MaxLength(100, ErrorMessage = "Der Name darf maximal 100 Zeichen lang sein")]
        [NotifyDataErrorInfo]
        private string _name = string.Empty;

        /// <summary>
        /// Gets or sets whether the offering is public.
        /// </summary>
        [ObservableProperty]
        private bool _isPublic = true;

        /// <summary>
        /// Gets or sets the room.
        /// </summary>
        [ObservableProperty]
        [MaxLength(50, ErrorMessage = "Der Raum darf maximal 50 Zeichen lang sein")]
        private string _room = string.Empty;

        /// <summary>
        /// Gets or sets additional information.
        /// </summary>
        [ObservableProperty]
        [MaxLength(500, ErrorMessage = "Die Zusatzinformation darf maximal 500 Zeichen lang sein")]
        private string _additionalInformation = string.Empty;

        /// <summary>
        /// Gets the available teachers.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Teacher> _teachers = new();

        /// <summary>
        /// Gets the available days.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Day> _days = new();

        /// <summary>
        /// Gets the available offering types.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<OfferingType> _offeringTypes = new();

        /// <summary>
        /// Gets the window title.
        /// </summary>
        [ObservableProperty]
        private string _windowTitle = "Neues Angebot erfassen";

        /// <summary>
        /// Gets the school class assignments.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Models.SchoolClassAssignmentModel> _schoolClassAssignments = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="OfferingEditViewModel"/> class.
        /// </summary>
        /// <param name="unitOfWork">The unit of work.</param>
        /// <param name="logger">The logger.</param>
        public OfferingEditViewModel(IDataServiceProxy unitOfWork, ILogger<OfferingEditViewModel> logger)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;

            // Initialize collections
            Days = new ObservableCollection<Day>(Enum.GetValues(typeof(Day)).Cast<Day>());
            OfferingTypes = new ObservableCollection<OfferingType>(Enum.GetValues(typeof(OfferingType)).Cast<OfferingType>());

            // Subscribe to entity type changed events
            WeakEventManager<IDataServiceProxy, EntityTypeChangedEventArgs>.AddHandler(_dataServiceProxy, nameof(IDataServiceProxy.EntityTypeChanged), OnEntityTypeChanged);

            // Subscribe to label change notifications to refresh localized offering types
            var labelSvc = (Application.Current as App)?.ServiceProvider?.GetService(typeof(GTP.Services.OfferingTypeLabelService)) as GTP.Services.OfferingTypeLabelService;
            if (labelSvc != null)
            {
                // Weak like the data service subscription above, so the label service does not keep
                // the view model alive.
                WeakEventManager<GTP.Services.OfferingTypeLabelService, EventArgs>.AddHandler(labelSvc, nameof(GTP.Services.OfferingTypeLabelService.LabelsChanged), (s, e) =>
                {
                    // The label service may raise LabelsChanged off the UI thread, and a
                    // collection bound to the view has to be replaced on the dispatcher thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var previous = SelectedOfferingType;
                        // Swapping in a new collection makes bound views re-read the enum values
                        // and pick up changed labels; the previous selection is restored
                        // afterwards because a new items source can reset the bound selection.
                        OfferingTypes = new ObservableCollection<OfferingType>(Enum.GetValues(typeof(OfferingType)).Cast<OfferingType>());
                        SelectedOfferingType = previous;
                    });
                });
            }
        }

        /// <summary>
        /// Handles entity type changed events to refresh school class assignments.
        /// </summary>
        private void OnEntityTypeChanged(object? sender, EntityTypeChangedEventArgs e)
        {
            // Handle SchoolClass changes to refresh assignments
            if (e.EntityType == typeof(SchoolClass) &&
                (e.Operation == "Load"))
            {
                // Only an empty assignment list returns early, which leaves a dialog that was
                // never initialized untouched. Any exception is logged and swallowed, so a failed
                // refresh never reaches the caller raising the event.
                try
                {
                    // Store current assignments before refresh
                    if (SchoolClassAssignments == null || !SchoolClassAssignments.Any())
                        return;

                    // Assignment state is keyed by class Id, so a class that comes back with the
                    // same Id keeps its tick after the reload. The dictionary is built before the
                    // dispatcher call because Clear below empties the source.
                    var currentAssignments = SchoolClassAssignments.ToDictionary(a => a.SchoolClass.Id, a => a.IsAssigned);

                    // Refresh the assignments collection
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Clearing and refilling the same collection keeps the view's binding on
                        // the same instance.
                        SchoolClassAssignments.Clear();
                        // Classes not seen before the reload start unassigned here, while
                        // InitializeSchoolClassAssignments ticks every class for a new offering.
                        foreach (var schoolClass in _dataServiceProxy.SchoolClassesCollection.OrderBy(sc => sc.Name))
                        {
                            // Preserve the previous assignment state if available
                            bool wasAssigned = currentAssignments.ContainsKey(schoolClass.Id)
                                ? currentAssignments[schoolClass.Id]
                                : false;

                            var assignment = new Models.SchoolClassAssignmentModel(schoolClass, wasAssigned);
                            SchoolClassAssignments.Add(assignment);
                        }
                    });

                    _logger.LogDebug("School class assignments updated due to SchoolClass entity change");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating school class assignments from entity change event");
                }
            }
        }

        /// <summary>
        /// Initializes the view model with offering data.
        /// </summary>
        /// <param name="offering">The existing offering to edit, or null for new offering.</param>
        /// <param name="canContinue">Whether the continue button should be enabled.</param>
        public void Initialize(Offering? offering = null, bool canContinue = false)
        {
            _isNewOffering = offering == null;
            // A fresh Offering is used for new entries so the save path can always write into
            // _originalOffering.
            _originalOffering = offering ?? new Offering();
            // Continuing to the next offering applies only while editing; a new offering never
            // enables it, whatever the caller passes.
            CanContinue = canContinue && !_isNewOffering;

            // Load teachers with current data
            Teachers = new ObservableCollection<Teacher>(
                _dataServiceProxy.TeachersCollection.OrderBy(t => t.Name));

            // Initialize form fields
            Acronym = _originalOffering.Acronym ?? string.Empty;
            Name = _originalOffering.Name ?? string.Empty;
            SelectedDay = _originalOffering.Day;
            SelectedOfferingType = _originalOffering.OfferingType;
            FullDay = _originalOffering.FullDay;
            IsPublic = _originalOffering.IsPublic;
            Room = _originalOffering.Room ?? string.Empty;
            AdditionalInformation = _originalOffering.AdditionalInformation ?? string.Empty;

            // Set selected teacher
            if (_originalOffering.TeacherId.HasValue && Teachers != null)
            {
                // If the stored teacher is no longer in the loaded list, FirstOrDefault yields
                // null and the dropdown shows no teacher. When TeacherId is null, SelectedTeacher
                // is not reset here, unlike in UpdateOffering.
                SelectedTeacher = Teachers.FirstOrDefault(t => t.Id == _originalOffering.TeacherId.Value);
            }

            // Initialize school class assignments
            InitializeSchoolClassAssignments();

            // Set window title
            WindowTitle = _isNewOffering ? "Neues Angebot erfassen" : "Angebot bearbeiten";

            // Update command states
            OnPropertyChanged(nameof(CanSave));
            // CanSave and CanSaveAndContinue are computed properties with no backing field, so
            // they must be raised by hand after the fields are set.
            OnPropertyChanged(nameof(CanSaveAndContinue));

            // Notify UI about IsOnlinePublished property
            OnPropertyChanged(nameof(IsOnlinePublished));
        }

        /// <summary>
        /// Gets the existing offerings collection for duplicate checking.
        /// </summary>
        public ObservableCollection<Offering> ExistingOfferings => _dataServiceProxy.OfferingsCollection;

        /// <summary>
        /// Saves the offering and closes the dialog.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSave))]
        private async Task SaveAndCloseAsync()
        {
            try
            {
                // SaveAsync reports validation and save failures through CustomErrorMessage and
                // returns false, which leaves the dialog open. Only exceptions it does not catch
                // reach this catch block.
                if (await SaveAsync())
                {
                    DialogResult = true;
                    ContinueWithNext = false;
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error in SaveAndCloseAsync: {ErrorMessage}", ex.Message);
                CustomErrorMessage = $"Unerwarteter Fehler: {ex.Message}";
            }
        }

        /// <summary>
        /// Saves the offering and continues with the next one.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSaveAndContinue))]
        private async Task SaveAndContinueAsync()
        {
            try
            {
                if (await SaveAsync())
                {
                    DialogResult = true;
                    ContinueWithNext = true;
                    // The saved entity is passed along so the listener can find the next offering
                    // relative to it. The dialog is not closed here; the listener decides whether
                    // to reload it through UpdateOffering.
                    ContinueWithNextRequested?.Invoke(this, _originalOffering);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error in SaveAndContinueAsync: {ErrorMessage}", ex.Message);
                CustomErrorMessage = $"Unerwarteter Fehler: {ex.Message}";
            }
        }

        /// <summary>
        /// Saves the offering data.
        /// </summary>
        /// <returns>True if save was successful.</returns>
        private async Task<bool> SaveAsync()
        {
            // Clear any previous error
            CustomErrorMessage = null;

            // Validate all properties
            ValidateAllProperties();

            // HasErrors covers attribute validation only. The duplicate check below and save
            // failures use CustomErrorMessage instead.
            if (HasErrors)
            {
                return false;
            }

            // Check for duplicate acronym and day combination
            if (ExistingOfferings.Any(o => o.Acronym.Equals(Acronym, StringComparison.OrdinalIgnoreCase) &&
                                         o.Day == SelectedDay &&
                                         o.Id != _originalOffering.Id))
            {
                // Codes are matched case-insensitively per weekday, so "AG" and "ag" on the same
                // day clash. The offering's own Id is excluded so that saving without changes
                // passes. For a new offering the Id of the new Offering() is compared, so any
                // stored offering with that same Id would be skipped.
                CustomErrorMessage = "Es gibt bereits ein Angebot mit diesem Kürzel an diesem Tag. Bitte wählen Sie ein anderes Kürzel oder einen anderen Tag.";
                return false;
            }

            var restoreOffering = CaptureOfferingState();

            try
            {
                // Update offering properties
                _originalOffering.Acronym = Acronym;
                _originalOffering.Name = Name;
                _originalOffering.Day = SelectedDay;
                _originalOffering.OfferingType = SelectedOfferingType;
                _originalOffering.TeacherId = SelectedTeacher?.Id;
                // Both the foreign key and the navigation are set, so they cannot point to
                // different teachers when the entity is saved.
                _originalOffering.Teacher = SelectedTeacher;
                _originalOffering.FullDay = FullDay;
                _originalOffering.IsPublic = IsPublic;
                _originalOffering.Room = Room;
                _originalOffering.AdditionalInformation = AdditionalInformation;

                // Update school class assignments
                SaveSchoolClassAssignments();

                if (_isNewOffering)
                {
                    await _dataServiceProxy.AddOfferingAsync(_originalOffering);
                }
                else
                {
                    // Direct update - let the repository handle concurrency detection
                    await _dataServiceProxy.UpdateOfferingAsync(_originalOffering);
                }

                // Clear any previous error
                CustomErrorMessage = null;

                return true;
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
            {
                // A conflict reported directly by EF Core, that is another user changed the row
                // since it was loaded.
                _logger.LogWarning(ex, "Direct concurrency conflict while saving offering {OfferingId}", _originalOffering.Id);
                restoreOffering();
                CustomErrorMessage = "Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (InvalidOperationException ex) when (ex.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                // The same conflict when a layer in between wraps it; only this inner type is
                // matched, and any other InvalidOperationException falls through to the general
                // catch below.
                _logger.LogWarning(ex, "Concurrency conflict while saving offering {OfferingId}", _originalOffering.Id);
                restoreOffering();
                CustomErrorMessage = "Das Angebot wurde von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving offering: {ErrorMessage}", ex.Message);
                restoreOffering();
                // The raw exception message is shown to the user next to a short German prefix.
                CustomErrorMessage = $"Fehler beim Speichern: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Captures the current values of the offering and returns an action that puts them back.
        /// </summary>
        private Action CaptureOfferingState()
        {
            var o = _originalOffering;
            var acronym = o.Acronym;
            var name = o.Name;
            var day = o.Day;
            var offeringType = o.OfferingType;
            var teacherId = o.TeacherId;
            var teacher = o.Teacher;
            var fullDay = o.FullDay;
            var isPublic = o.IsPublic;
            var room = o.Room;
            var additionalInformation = o.AdditionalInformation;
            var links = o.OfferingSchoolClasses?.ToList();

            return () =>
            {
                o.Acronym = acronym;
                o.Name = name;
                o.Day = day;
                o.OfferingType = offeringType;
                o.TeacherId = teacherId;
                o.Teacher = teacher;
                o.FullDay = fullDay;
                o.IsPublic = isPublic;
                o.Room = room;
                o.AdditionalInformation = additionalInformation;
                if (links != null && o.OfferingSchoolClasses != null)
                {
                    o.OfferingSchoolClasses.Clear();
                    foreach (var link in links)
                    {
                        o.OfferingSchoolClasses.Add(link);
                    }
                }
            };
        }

        /// <summary>
        /// Cancels editing.
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            // The result flags are set before CloseRequested is raised, so a handler that reads
            // them when closing sees the final values.
            DialogResult = false;
            ContinueWithNext = false;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets the updated offering entity.
        /// </summary>
        /// <returns>Updated offering.</returns>
        public Offering GetOffering()
        {
            // After a successful save this is the same instance that was passed to Add/Update,
            // including any changes made by the data service.
            return _originalOffering;
        }

        /// <summary>
        /// Loads the form fields from the given offering.
        /// </summary>
        /// <param name="offering">The offering to update with.</param>
        public void UpdateOffering(Offering offering)
        {
            // Reusing the dialog for another offering keeps _isNewOffering and CanContinue from
            // Initialize; the Teachers list is not reloaded either.
            _originalOffering = offering;

            // Initialize form fields with the provided offering
            Acronym = _originalOffering.Acronym ?? string.Empty;
            Name = _originalOffering.Name ?? string.Empty;
            SelectedDay = _originalOffering.Day;
            SelectedOfferingType = _originalOffering.OfferingType;
            FullDay = _originalOffering.FullDay;
            IsPublic = _originalOffering.IsPublic;
            Room = _originalOffering.Room ?? string.Empty;
            AdditionalInformation = _originalOffering.AdditionalInformation ?? string.Empty;

            // Set selected teacher
            if (offering.TeacherId.HasValue && Teachers != null)
            {
                SelectedTeacher = Teachers.FirstOrDefault(t => t.Id == offering.TeacherId.Value);
            }
            else
            {
                SelectedTeacher = null;
            }

            // Initialize school class assignments
            InitializeSchoolClassAssignments();

            // Clear any existing errors
            CustomErrorMessage = null;
            // Passing null clears validation errors for every property, so the values just loaded
            // do not inherit errors from the previous offering.
            ClearErrors(null);

            // Notify UI about IsOnlinePublished property
            OnPropertyChanged(nameof(IsOnlinePublished));
        }

        /// <summary>
        /// Initializes the school class assignments.
        /// </summary>
        private void InitializeSchoolClassAssignments()
        {
            // The collection is cleared, not replaced, so existing bindings stay connected.
            SchoolClassAssignments.Clear();

            // Load all available school classes with current data
            foreach (var schoolClass in _dataServiceProxy.SchoolClassesCollection.OrderBy(sc => sc.Name))
            {
                // Default to assigned for new offerings, or check existing assignments
                bool isAssigned = _isNewOffering ? true : _originalOffering.OfferingSchoolClasses?.Any(osc => osc.SchoolClassId == schoolClass.Id) == true;

                // A new offering starts with every class assigned; an existing one is assigned
                // only where a link row matches, and a null link collection means none.
                var assignment = new Models.SchoolClassAssignmentModel(schoolClass, isAssigned);
                SchoolClassAssignments.Add(assignment);
            }
        }

        /// <summary>
        /// Handles assigning all classes to this offering.
        /// </summary>
        [RelayCommand]
        private void AssignAllClasses()
        {
            // Only the flag on each model changes, so the list and its order stay intact; nothing
            // is stored until save.
            foreach (var assignment in SchoolClassAssignments)
            {
                assignment.IsAssigned = true;
            }
        }

        /// <summary>
        /// Handles removing all class assignments from this offering.
        /// </summary>
        [RelayCommand]
        private void RemoveAllClasses()
        {
            // Unticking every class here is allowed; SaveAsync does not check that at least one
            // class stays assigned.
            foreach (var assignment in SchoolClassAssignments)
            {
                assignment.IsAssigned = false;
            }
        }

        /// <summary>
        /// Saves the school class assignments.
        /// </summary>
        private void SaveSchoolClassAssignments()
        {
            // Clear existing assignments
            _originalOffering.OfferingSchoolClasses.Clear();

            // Add assignments based on the UI model
            foreach (var assignment in SchoolClassAssignments.Where(a => a.IsAssigned))
            {
                // The link rows are rebuilt from the ticked items after clearing, so removing an
                // item in the UI removes its link. For a new offering, OfferingId holds the
                // unsaved Id, and the Offering navigation sets the relation. This assumes
                // OfferingSchoolClasses is not null, which InitializeSchoolClassAssignments does
                // not assume.
                var offeringSchoolClass = new OfferingSchoolClass
                {
                    OfferingId = _originalOffering.Id,
                    SchoolClassId = assignment.SchoolClass.Id,
                    Offering = _originalOffering,
                    SchoolClass = assignment.SchoolClass
                };

                _originalOffering.OfferingSchoolClasses.Add(offeringSchoolClass);
            }
        }

        /// <summary>
        /// Called when the acronym property changes.
        /// </summary>
        /// <param name="value">The new acronym value.</param>
        partial void OnAcronymChanged(string value)
        {
            // Clear error when user starts typing
            if (!string.IsNullOrWhiteSpace(value))
            {
                // The duplicate or save message is cleared only once the field has real text.
                // Clearing the field keeps the old message visible.
                CustomErrorMessage = null;
            }

            // Trigger validation
            ValidateProperty(value, nameof(Acronym));

            // Update command states
            SaveAndCloseCommand.NotifyCanExecuteChanged();
            // Both commands and their bound flags are refreshed, because the CanExecute methods
            // read properties that have no change notification of their own.
            SaveAndContinueCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanSaveAndContinue));
        }

        /// <summary>
        /// Called when the name property changes.
        /// </summary>
        /// <param name="value">The new name value.</param>
        partial void OnNameChanged(string value)
        {
            // Clear error when user starts typing
            if (!string.IsNullOrWhiteSpace(value))
            {
                CustomErrorMessage = null;
            }

            // Trigger validation
            ValidateProperty(value, nameof(Name));

            // Update command states
            SaveAndCloseCommand.NotifyCanExecuteChanged();
            // The same refresh as for the code field, since CanSave depends on both fields.
            SaveAndContinueCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanSaveAndContinue));
        }

        /// <summary>
        /// Called when the selected day property changes.
        /// </summary>
        /// <param name="value">The new day value.</param>
        partial void OnSelectedDayChanged(Day value)
        {
            // Clear error when user selects a day
            CustomErrorMessage = null;
        }

        /// <summary>
        /// Called when the selected offering type property changes.
        /// </summary>
        /// <param name="value">The new offering type value.</param>
        partial void OnSelectedOfferingTypeChanged(OfferingType value)
        {
            // Clear error when user selects an offering type
            CustomErrorMessage = null;
        }
    }
}
