/*
 * Backs the dialog that creates, copies or edits one offering. Initialize, or later
 * UpdateOffering, copies an Offering into bindable fields and builds one assignment row per school
 * class. The save commands check the fields, reject duplicate acronyms on the same day, inverted
 * times and bad capacities, then write everything back onto that same Offering and add or update
 * it through the data service. Results reach the window through DialogResult, ContinueWithNext and
 * the two events. Initialize must run before any save, because _originalOffering starts as null.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Models;
using GTP.Services;
using GTP.Types;
using GTP.UI.Services.Proxy;
using GTP.Utils;
using GTPPersistence.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GTP.ViewModels
{
    /// <summary>
    /// ViewModel for editing offering details with save and continue functionality
    /// </summary>
    public partial class OfferingEditViewModel : ObservableValidator
    {
        /// <summary>
        /// Supplies the teachers, school classes and existing offerings, and performs the add and
        /// update calls.
        /// </summary>
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<OfferingEditViewModel> _logger;
        /// <summary>
        /// The entity being edited. SaveAsync writes the fields onto it before the database call
        /// and puts the previous values back when that call throws.
        /// </summary>
        private Offering _originalOffering = null!;
        /// <summary>
        /// True when no offering was given or a copy is made. It chooses AddOfferingAsync over
        /// UpdateOfferingAsync and decides how class rows start.
        /// </summary>
        private bool _isNewOffering;
        /// <summary>
        /// Makes a copy start with the source's class links instead of having every class ticked.
        /// </summary>
        private bool _isCopy;

        /// <summary>
        /// Gets whether the current offering is online published (has online content)
        /// </summary>
        public bool IsOnlinePublished => _originalOffering?.IsOnlinePublished ?? false;

        /// <summary>
        /// Gets whether the course documentation can be opened (only for persisted offerings)
        /// </summary>
        public bool CanOpenCourseDocumentation => !_isNewOffering && (_originalOffering?.Id ?? 0) > 0;

        /// <summary>
        /// Only checks for blank text, so "  " disables saving. Length limits and the other checks
        /// run later in SaveAsync.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(Acronym) && !string.IsNullOrWhiteSpace(Name);

        /// <summary>
        /// CanContinue is false for new offerings, so this is false for them as well.
        /// </summary>
        public bool CanSaveAndContinue => CanSave && CanContinue;

        /// <summary>
        /// True after a successful save and false after Cancel. The hosting window reads it
        /// together with ContinueWithNext.
        /// </summary>
        public bool DialogResult { get; private set; }

        public bool ContinueWithNext { get; private set; }

        /// <summary>
        /// Raised by save-and-close and by Cancel. ContinueWithNextRequested is raised instead by
        /// save-and-continue and carries the saved offering.
        /// </summary>
        public event EventHandler? CloseRequested;
        public event EventHandler<Offering>? ContinueWithNextRequested;

        #region Transferred properties

        [ObservableProperty]
        [Required(ErrorMessage = "Das Kürzel ist erforderlich")]
        [MinLength(1, ErrorMessage = "Das Kürzel muss mindestens 1 Zeichen lang sein")]
        [MaxLength(20, ErrorMessage = "Das Kürzel darf maximal 20 Zeichen lang sein")]
        [NotifyDataErrorInfo]
        private string _acronym = string.Empty;

        [ObservableProperty]
        [Required(ErrorMessage = "Der Name ist erforderlich")]
        [MaxLength(100, ErrorMessage = "Der Name darf maximal 100 Zeichen lang sein")]
        [NotifyDataErrorInfo]
        private string _name = string.Empty;

        [ObservableProperty]
        [Required(ErrorMessage = "Der Tag ist erforderlich")]
        private Day _selectedDay;

        [ObservableProperty]
        [Required(ErrorMessage = "Die Art ist erforderlich")]
        private OfferingType _selectedOfferingType;

        [ObservableProperty] private Teacher? _selectedTeacher;
        [ObservableProperty] private bool _fullDay;
        [ObservableProperty] private bool _isPublic = true;
        /// <summary>
        /// Held as text so that blank can mean unlimited. SaveAsync parses it.
        /// </summary>
        [ObservableProperty] private string _maxParticipants = string.Empty;

        /// <summary>
        /// This attribute has no NotifyDataErrorInfo, so it is only checked by
        /// ValidateAllProperties in SaveAsync. It only caps the length; SaveAsync tests the order
        /// of the times with TimeSpan.TryParse.
        /// </summary>
        [ObservableProperty]
        [MaxLength(5, ErrorMessage = "Die Uhrzeit hat das Format HH:mm")]
        private string _startTime = string.Empty;

        [ObservableProperty]
        [MaxLength(5, ErrorMessage = "Die Uhrzeit hat das Format HH:mm")]
        private string _endTime = string.Empty;

        [ObservableProperty]
        [MaxLength(50, ErrorMessage = "Der Raum darf maximal 50 Zeichen lang sein")]
        private string _room = string.Empty;
        
        [ObservableProperty]
        [MaxLength(500, ErrorMessage = "Die Zusatzinformation darf maximal 500 Zeichen lang sein")]
        private string _additionalInformation = string.Empty;

        [ObservableProperty] private ObservableCollection<Teacher> _teachers = [];
        [ObservableProperty] private ObservableCollection<Day> _days = [];
        [ObservableProperty] private ObservableCollection<OfferingType> _offeringTypes = [];

        #endregion

        [ObservableProperty] private string _windowTitle = "Neues Angebot erfassen";
        /// <summary>
        /// Holds one message for checks that attributes cannot express. Editing the acronym, name,
        /// day or type clears it.
        /// </summary>
        [ObservableProperty] private string? _customErrorMessage;
        [ObservableProperty] private bool _canContinue;
        /// <summary>
        /// Holds one row per school class with a tick. Initialize, UpdateOffering and SchoolClass
        /// load events rebuild it; SaveSchoolClassAssignments turns it into links.
        /// </summary>
        [ObservableProperty] private ObservableCollection<SchoolClassAssignmentModel> _schoolClassAssignments = [];

        /// <summary>
        /// Uses a weak subscription, so the proxy does not keep this view model alive.
        /// </summary>
        public OfferingEditViewModel(IDataServiceProxy unitOfWork, ILogger<OfferingEditViewModel> logger)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;

            // Initialize collections from entity types
            Days = [.. Enum.GetValues(typeof(Day)).Cast<Day>()];
            // Both lists hold every enum value, in declaration order.
            OfferingTypes = [.. Enum.GetValues(typeof(OfferingType)).Cast<OfferingType>()];

            // Subscribe to entity type change notifications
            System.Windows.WeakEventManager<IDataServiceProxy, EntityTypeChangedEventArgs>.AddHandler(_dataServiceProxy, nameof(IDataServiceProxy.EntityTypeChanged), OnEntityTypeChanged);

            // Subscribe to OfferingType label changes
            var labelService = (System.Windows.Application.Current as App)?.ServiceProvider?.GetService(typeof(OfferingTypeLabelService)) as OfferingTypeLabelService;
            // The label service is looked up from the application; without it, label changes are
            // simply not reflected.
            if (labelService != null)
            {
                System.Windows.WeakEventManager<OfferingTypeLabelService, EventArgs>.AddHandler(labelService, nameof(OfferingTypeLabelService.LabelsChanged), (s, e) =>
                {
                    // Runs the refresh on the UI thread, whichever thread raised LabelsChanged.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Refresh OfferingType collection to reflect new labels
                        var currentSelection = SelectedOfferingType;
                        // Replacing the collection makes the bound list show the new labels. The
                        // enum value is saved before the swap and set again afterwards so the
                        // user's choice survives.
                        OfferingTypes = [.. Enum.GetValues(typeof(OfferingType)).Cast<OfferingType>()];
                        SelectedOfferingType = currentSelection; // Restore selection
                    });
                });
            }
        }

        /// <summary>
        /// Runs after each change to Acronym. It validates the property and refreshes both
        /// commands' CanExecute plus the two computed properties, which would otherwise stay stale.
        /// The custom message is cleared only for non-blank text.
        /// </summary>
        partial void OnAcronymChanged(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                CustomErrorMessage = null;

            ValidateProperty(value, nameof(Acronym));
            SaveAndCloseCommand.NotifyCanExecuteChanged();
            SaveAndContinueCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanSaveAndContinue));
        }

        /// <summary>
        /// Mirrors OnAcronymChanged for Name.
        /// </summary>
        partial void OnNameChanged(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                CustomErrorMessage = null;

            ValidateProperty(value, nameof(Name));
            SaveAndCloseCommand.NotifyCanExecuteChanged();
            SaveAndContinueCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanSaveAndContinue));
        }

        /// <summary>
        /// Clears the message because the duplicate-acronym check depends on the day.
        /// </summary>
        partial void OnSelectedDayChanged(Day value)
        {
            CustomErrorMessage = null;
        }

        partial void OnSelectedOfferingTypeChanged(OfferingType value)
        {
            CustomErrorMessage = null;
        }

        /// <summary>
        /// Reacts only to SchoolClass "Load" notifications. It rebuilds the rows from the refreshed
        /// collection and keeps ticks by class Id. Example: class 7 ticked before stays ticked, a
        /// newly loaded class 12 appears unticked, and a class no longer loaded drops out.
        /// </summary>
        private void OnEntityTypeChanged(object? sender, EntityTypeChangedEventArgs e)
        {
            // Handle SchoolClass entity changes
            if (e.EntityType == typeof(SchoolClass) && e.Operation == "Load")
            {
                try
                {
                    // With no rows yet, for example before Initialize, there is nothing to
                    // preserve and the load is ignored.
                    if (SchoolClassAssignments == null || !SchoolClassAssignments.Any())
                        return;

                    // Preserve current assignment states
                    var currentAssignments = SchoolClassAssignments.ToDictionary(a => a.SchoolClass.Id, a => a.IsAssigned);

                    // Update the school class assignments on the UI thread
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Clearing and refilling happen inside one UI-thread call, so bindings
                        // never see a half-built list from another thread.
                        SchoolClassAssignments.Clear();

                        foreach (var schoolClass in _dataServiceProxy.SchoolClassesCollection.OrderBy(sc => sc.Name))
                        {
                            // New classes default to unticked here, even for a new offering,
                            // unlike InitializeSchoolClassAssignments.
                            var isAssigned = currentAssignments.ContainsKey(schoolClass.Id) ? currentAssignments[schoolClass.Id] : false;
                            var assignment = new SchoolClassAssignmentModel(schoolClass, isAssigned);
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
        /// A null offering becomes a fresh Offering. With isCopy the given offering is saved
        /// through AddOfferingAsync but keeps its values and class links. Example: Initialize(o,
        /// true, true) sets _isNewOffering to true and CanContinue to false.
        /// </summary>
        public void Initialize(Offering? offering = null, bool canContinue = false, bool isCopy = false)
        {
            _isNewOffering = offering == null || isCopy;
            _isCopy = isCopy;
            _originalOffering = offering ?? new();
            // Continuing to the next offering is only offered when editing an existing one.
            CanContinue = canContinue && !_isNewOffering; 

            // Initialize teachers collection
            Teachers = new ObservableCollection<Teacher>(_dataServiceProxy.TeachersCollection.OrderBy(t => t.Name));
            // Copy data from Offering
            Acronym = _originalOffering.Acronym ?? string.Empty;
            Name = _originalOffering.Name ?? string.Empty;
            SelectedDay = _originalOffering.Day;
            SelectedOfferingType = _originalOffering.OfferingType;
            FullDay = _originalOffering.FullDay;
            IsPublic = _originalOffering.IsPublic;
            // A null capacity shows as blank; 25 shows as "25".
            MaxParticipants = _originalOffering.MaxParticipants?.ToString() ?? string.Empty;
            Room = _originalOffering.Room ?? string.Empty;
            StartTime = _originalOffering.StartTime ?? string.Empty;
            EndTime = _originalOffering.EndTime ?? string.Empty;
            AdditionalInformation = _originalOffering.AdditionalInformation ?? string.Empty;

            // Set selected teacher
            if (_originalOffering.TeacherId.HasValue && Teachers != null)
            {
                // Yields null if the teacher is not in the list. When TeacherId is null,
                // SelectedTeacher is left as it was.
                SelectedTeacher = Teachers.FirstOrDefault(t => t.Id == _originalOffering.TeacherId.Value);
            }

            // Initialize school class assignments
            InitializeSchoolClassAssignments();

            // Copies also get the "new" title because _isNewOffering is true for them.
            WindowTitle = _isNewOffering ? "Neues Angebot erfassen" : "Angebot bearbeiten";

            // Notify UI of command state changes
            OnPropertyChanged(nameof(CanSave));
            // These are computed, not generated, so the bound UI must be told they changed.
            OnPropertyChanged(nameof(CanSaveAndContinue));
            OnPropertyChanged(nameof(IsOnlinePublished));
            OnPropertyChanged(nameof(CanOpenCourseDocumentation));
        }

        /// <summary>
        /// The same list used for the duplicate check. It may contain the offering being edited,
        /// which the check skips by Id.
        /// </summary>
        public ObservableCollection<Offering> ExistingOfferings => _dataServiceProxy.OfferingsCollection;

        /// <summary>
        /// The dialog closes only when SaveAsync returns true. Otherwise it stays open showing
        /// CustomErrorMessage.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSave))]
        private async Task SaveAndCloseAsync()
        {
            try
            {
                var saved = await SaveAsync();
                if (saved)
                {
                    DialogResult = true;
                    ContinueWithNext = false;
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // Catches what SaveAsync does not, such as exceptions from validation or the
                // duplicate check that run before its try block.
                _logger.LogError(ex, "Unexpected error in SaveAndCloseAsync: {ErrorMessage}", ex.Message);
                CustomErrorMessage = $"Unerwarteter Fehler: {ex.Message}";
            }
        }

        /// <summary>
        /// Does not raise CloseRequested; listeners receive the saved offering and can load the
        /// next one through UpdateOffering.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSaveAndContinue))]
        private async Task SaveAndContinueAsync()
        {
            try
            {
                var saved = await SaveAsync();
                if (saved)
                {
                    DialogResult = true;
                    ContinueWithNext = true;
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
        /// Runs the checks in a fixed order: attribute validation, duplicate acronym, time order
        /// and capacity. Only after all of them pass does it write to the entity. A false result
        /// always comes with a message, from validation errors or CustomErrorMessage.
        /// </summary>
        private async Task<bool> SaveAsync()
        {
            // Clear previous custom error message
            CustomErrorMessage = null;

            // Validate
            ValidateAllProperties();
            // ValidateAllProperties also covers properties without NotifyDataErrorInfo, such as
            // the times, room and notes.
            if (HasErrors)
                return false;

            // Check for duplicate acronym on same day
            if (ExistingOfferings.Any(o =>
                o.Acronym.Equals(Acronym, StringComparison.OrdinalIgnoreCase) &&
                o.Day == SelectedDay &&
                o.Id != _originalOffering.Id))
            {
                // Example: an offering "MAT" exists on Monday with Id 4, and the user edits Id 9
                // to "mat" on Monday; this is rejected because the comparison ignores case. Id 4
                // itself would not clash with itself.
                CustomErrorMessage = "Es gibt bereits ein Angebot mit diesem Kürzel an diesem Tag. Bitte wählen Sie ein anderes Kürzel oder einen anderen Tag.";
                return false;
            }

            // Validate time logic
            if (!string.IsNullOrWhiteSpace(StartTime) && !string.IsNullOrWhiteSpace(EndTime)
                && TryParseTime(StartTime.Trim(), out var startTs) && TryParseTime(EndTime.Trim(), out var endTs)
                && endTs <= startTs)
            {
                // Example: a start of "12:00" and an end of "11:30" is rejected, and so are equal
                // times. If either value does not parse, this check is skipped and the trimmed
                // text is stored.
                CustomErrorMessage = "Das Ende muss nach dem Beginn liegen.";
                return false;
            }

            // Parse max participants
            int? maxParticipants = null;
            if (!string.IsNullOrWhiteSpace(MaxParticipants))
            {
                // Examples: blank gives null (unlimited), " 12 " gives 12, while "0" or "x" shows
                // the message.
                if (!int.TryParse(MaxParticipants.Trim(), out int parsed) || parsed < 1)
                {
                    CustomErrorMessage = "Die maximale Teilnehmerzahl muss eine ganze Zahl größer als 0 sein oder leer bleiben (= unbegrenzt).";
                    return false;
                }
                maxParticipants = parsed;
            }

            var restoreOffering = CaptureOfferingState();

            try
            {
                // Update the existing offering
                _originalOffering.Acronym = Acronym;
                _originalOffering.Name = Name;
                _originalOffering.Day = SelectedDay;
                _originalOffering.OfferingType = SelectedOfferingType;
                _originalOffering.TeacherId = SelectedTeacher?.Id;
                _originalOffering.Teacher = SelectedTeacher;
                _originalOffering.FullDay = FullDay;
                _originalOffering.IsPublic = IsPublic;
                _originalOffering.MaxParticipants = maxParticipants;
                _originalOffering.Room = Room;
                // Blank times become null and other times are trimmed. Room and
                // AdditionalInformation are stored as typed.
                _originalOffering.StartTime = string.IsNullOrWhiteSpace(StartTime) ? null : StartTime.Trim();
                _originalOffering.EndTime = string.IsNullOrWhiteSpace(EndTime) ? null : EndTime.Trim();
                _originalOffering.AdditionalInformation = AdditionalInformation;

                // Update school class assignments - SchoolClasses must be saved first
                SaveSchoolClassAssignments();

                // Save to database
                if (_isNewOffering)
                {
                    // New offerings and copies are added; everything else is updated.
                    await _dataServiceProxy.AddOfferingAsync(_originalOffering);
                }
                else
                {
                    await _dataServiceProxy.UpdateOfferingAsync(_originalOffering);
                }

                CustomErrorMessage = null;
                return true;
            }
            catch (DbUpdateConcurrencyException concurrencyEx)
            {
                // A concurrency conflict can arrive directly or as the inner exception of an
                // InvalidOperationException. Both return false so the user can reload the data.
                _logger.LogWarning(concurrencyEx, "Direct concurrency conflict while saving offering {OfferingId}", _originalOffering.Id);
                restoreOffering();
                CustomErrorMessage = "Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (InvalidOperationException concurrencyEx) when (concurrencyEx.InnerException is DbUpdateConcurrencyException)
            {
                // Handle concurrency exceptions from the data service operation
                _logger.LogWarning(concurrencyEx, "Concurrency conflict while saving offering {OfferingId}", _originalOffering.Id);
                restoreOffering();
                CustomErrorMessage = "Das Angebot wurde von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure also keeps the dialog open and shows the exception text.
                _logger.LogError(ex, "Error saving offering: {ErrorMessage}", ex.Message);
                restoreOffering();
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
            var maxParticipants = o.MaxParticipants;
            var room = o.Room;
            var startTime = o.StartTime;
            var endTime = o.EndTime;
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
                o.MaxParticipants = maxParticipants;
                o.Room = room;
                o.StartTime = startTime;
                o.EndTime = endTime;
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
        /// Reads a bare number as whole hours; other text is parsed by TimeSpan.TryParse.
        /// </summary>
        private static bool TryParseTime(string text, out TimeSpan value)
        {
            if (int.TryParse(text, out var hours))
            {
                value = TimeSpan.FromHours(hours);
                return true;
            }
            return TimeSpan.TryParse(text, out value);
        }

        /// <summary>
        /// Leaves _originalOffering as it is; a failed save has already put its values back.
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            DialogResult = false;
            ContinueWithNext = false;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the current offering state.
        /// </summary>
        public Offering GetOffering() => _originalOffering;

        /// <summary>
        /// Updates the ViewModel with a different offering (used for copying).
        /// </summary>
        public void UpdateOffering(Offering offering)
        {
            // Unlike Initialize, this keeps _isNewOffering, _isCopy and CanContinue. The
            // add-or-update choice made at Initialize therefore still applies.
            _originalOffering = offering;

            // Update UI fields
            Acronym = _originalOffering.Acronym ?? string.Empty;
            Name = _originalOffering.Name ?? string.Empty;
            SelectedDay = _originalOffering.Day;
            SelectedOfferingType = _originalOffering.OfferingType;
            FullDay = _originalOffering.FullDay;
            IsPublic = _originalOffering.IsPublic;
            // Shows a null capacity as blank, the same as Initialize.
            MaxParticipants = _originalOffering.MaxParticipants.HasValue
                ? _originalOffering.MaxParticipants.Value.ToString()
                : string.Empty;
            Room = _originalOffering.Room ?? string.Empty;
            StartTime = _originalOffering.StartTime ?? string.Empty;
            EndTime = _originalOffering.EndTime ?? string.Empty;
            AdditionalInformation = _originalOffering.AdditionalInformation ?? string.Empty;

            // Update selected teacher
            if (offering.TeacherId.HasValue && Teachers != null)
                SelectedTeacher = Teachers.FirstOrDefault(t => t.Id == offering.TeacherId.Value);
            else
                SelectedTeacher = null;

            // Update school class assignments
            InitializeSchoolClassAssignments();

            // Clear any error messages and recompute computed properties
            CustomErrorMessage = null;
            // The setters above validated as they went, so errors from the previous offering's
            // values are cleared afterwards.
            ClearErrors();
            OnPropertyChanged(nameof(IsOnlinePublished));
            OnPropertyChanged(nameof(CanOpenCourseDocumentation));
        }

        [RelayCommand]
        private void OpenCourseDocumentation()
        {
            try
            {
                // Opens a modal dialog; ShowDialog blocks until the user closes it.
                var dlg = new CourseDocumentationDialog(_originalOffering)
                {
                    Owner = WindowHelper.GetSafeOwner()
                };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Öffnen der Kursdokumentation für Angebot {OfferingId}", _originalOffering?.Id);
                DialogService.ShowError("Die Kursdokumentation konnte nicht geöffnet werden:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Example: a new offering that is not a copy starts with every class ticked. An existing
        /// offering or a copy ticks only the classes it already links to, and none if
        /// OfferingSchoolClasses is null.
        /// </summary>
        private void InitializeSchoolClassAssignments()
        {
            SchoolClassAssignments.Clear();

            // Get all available school classes
            var allSchoolClasses = _dataServiceProxy.SchoolClassesCollection.OrderBy(sc => sc.Name);

            foreach (var schoolClass in allSchoolClasses)
            {
                // Check if this school class is assigned to the current offering
                var isAssigned = !_isNewOffering || _isCopy
                    ? _originalOffering.OfferingSchoolClasses?.Any(osc => osc.SchoolClassId == schoolClass.Id) ?? false
                    : true; // For new offerings, assign all by default

                // Classes are taken in name order.
                var assignment = new SchoolClassAssignmentModel(schoolClass, isAssigned);
                SchoolClassAssignments.Add(assignment);
            }
        }

        /// <summary>
        /// Changes only the rows; the links change when SaveAsync runs.
        /// </summary>
        [RelayCommand]
        private void AssignAllClasses()
        {
            foreach (var assignment in SchoolClassAssignments)
            {
                assignment.IsAssigned = true;
            }
        }

        [RelayCommand]
        private void RemoveAllClasses()
        {
            foreach (var assignment in SchoolClassAssignments)
            {
                assignment.IsAssigned = false;
            }
        }

        /// <summary>
        /// Replaces the link set wholesale: it clears the existing links, then adds one link per
        /// ticked row. Each link gets both Ids and both navigation properties.
        /// </summary>
        private void SaveSchoolClassAssignments()
        {
            // Clear existing assignments
            _originalOffering.OfferingSchoolClasses.Clear();

            // Add new assignments for assigned school classes
            var assignedClasses = SchoolClassAssignments.Where(a => a.IsAssigned);

            // Unticked rows produce no link, so removing every class saves the offering with no
            // classes.
            foreach (var assignment in assignedClasses)
            {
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
    }
}
