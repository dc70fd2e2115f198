/*
 * Drives the dialog that edits one ad-hoc offering. Initialize copies an existing entity, or a new
 * one, into bindable properties and builds a per-class assignment list from the data service.
 * SaveAndCloseCommand runs SaveAsync, which validates the attributes, rejects a duplicate acronym
 * on the same day and normalizes times and capacity. It then writes the values back into that same
 * entity instance and calls the proxy's add or update method. A successful save sets DialogResult
 * to true and raises CloseRequested; any failure only sets CustomErrorMessage and leaves the
 * dialog open. Initialize must run before the dialog is used, because the edited entity is null
 * until then.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Entities;
using GTP.Models;
using GTP.Services;
using GTP.Types;
using GTP.UI.Services.Proxy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace GTP.ViewModels
{
    /// <summary>
    /// ViewModel for editing an <see cref="AdHocOffering"/>.
    /// </summary>
    public partial class AdHocOfferingEditViewModel : ObservableValidator
    {
        /// <summary>
        /// Supplies the teacher, class and offering collections and performs persistence;
        /// Initialize, the duplicate check and SaveAsync all read from it.
        /// </summary>
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<AdHocOfferingEditViewModel> _logger;
        private readonly OfferingTypeLabelService _offeringTypeLabelService;
        /// <summary>
        /// The entity being edited. SaveAsync writes into this object in place and hands the same
        /// instance to add or update, so GetAdHocOffering returns the edited object; a failed save
        /// puts the previous values back.
        /// </summary>
        private AdHocOffering _originalAdHocOffering;
        /// <summary>
        /// True when Initialize got null or a copy; it selects add instead of update and picks the
        /// window title.
        /// </summary>
        private bool _isNewAdHocOffering;
        /// <summary>
        /// Separates a copy from a brand-new offering: a copy keeps the source's classes, while a
        /// brand-new offering starts with every class assigned.
        /// </summary>
        private bool _isCopy;

        /// <summary>
        /// Curated emoji catalog - recognizable, widely used in Grundschule (K-4) contexts.
        /// </summary>
        private static readonly IReadOnlyList<string> EmojiCatalog = new List<string>
        {
            // Sport & games
            "⚽", "🏀", "🏐", "🎾", "🏓", "🏸", "🤸", "🏊",
            "🏃", "🚴", "🛹", "⛸\uFE0F", "🥋", "🎳", "🥇", "🤹",
            "♟\uFE0F", "🎲", "🧩", "🎯", "🎮", "🃏", "🧸", "🪀",

            // Arts & crafts
            "🎨", "✂\uFE0F", "🖍\uFE0F", "📿", "🧶", "📷", "🎬", "🎭",

            // Music
            "🩰", "🎵", "🎸", "🎹", "🥁", "🎤", "🎺", "🎧",

            // Reading / library
            "📚", "📖", "🧚", "🏰",

            // Science
            "✏\uFE0F", "🔬", "🧪", "🔭", "💻", "🤖", "🧮", "🌍",

            // Nature / animals
            "🌳", "🌻", "🦋", "🐞", "🐴", "🍀",

            // Food / kitchen
            "🍪", "🧁", "🍕", "🥗",

            // Handwerk / construction / misc
            "🛠\uFE0F", "🧱", "🪁", "🎪", "🎉"
        };

        /// <summary>
        /// Falls back to a placeholder glyph when no emoji is set; NotifyPropertyChangedFor on
        /// Emoji refreshes it.
        /// </summary>
        public string EmojiDisplay => string.IsNullOrWhiteSpace(Emoji) ? "❔" : Emoji;
        public bool HasEmoji => !string.IsNullOrWhiteSpace(Emoji);
        public IReadOnlyList<string> EmojiOptions => EmojiCatalog;

        /// <summary>
        /// Not editable here and not backed by an observable field, so Initialize raises its change
        /// notification explicitly; before Initialize it reports false.
        /// </summary>
        public bool IsOnlinePublished => _originalAdHocOffering?.IsOnlinePublished ?? false;

        /// <summary>
        /// Only checks for blank values; length limits, the duplicate rule and formats are checked
        /// later in SaveAsync. OnAcronymChanged and OnNameChanged raise this property and refresh
        /// the command's CanExecute.
        /// </summary>
        public bool CanSave =>
            !string.IsNullOrWhiteSpace(Acronym) &&
            !string.IsNullOrWhiteSpace(Name);

        [ObservableProperty]
        private bool _isEmojiPopupOpen;

        /// <summary>
        /// NotifyDataErrorInfo makes errors appear while typing. Required also rejects
        /// whitespace-only input, because RequiredAttribute does not allow empty strings by
        /// default.
        /// </summary>
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [Required(ErrorMessage = "Das Kürzel ist erforderlich")]
        [MinLength(1, ErrorMessage = "Das Kürzel muss mindestens 1 Zeichen lang sein")]
        [MaxLength(20, ErrorMessage = "Das Kürzel darf maximal 20 Zeichen lang sein")]
        private string _acronym = string.Empty;

        [ObservableProperty]
        [NotifyDataErrorInfo]
        [Required(ErrorMessage = "Der Name ist erforderlich")]
        [MaxLength(100, ErrorMessage = "Der Name darf maximal 100 Zeichen lang sein")]
        private string _name = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EmojiDisplay))]
        [NotifyPropertyChangedFor(nameof(HasEmoji))]
        private string _emoji = string.Empty;

        /// <summary>
        /// Without NotifyDataErrorInfo, this attribute and those on Room and AdditionalInformation
        /// are only checked by ValidateAllProperties in SaveAsync.
        /// </summary>
        [ObservableProperty]
        [Required(ErrorMessage = "Der Tag ist erforderlich")]
        private Day _selectedDay;

        [ObservableProperty]
        private AdHocOfferingTypeOption _selectedOfferingTypeOption;

        /// <summary>
        /// Free text. SaveAsync normalizes it with TryNormalizeTime, and an empty value means no
        /// time is stored; EndTime follows the same rule.
        /// </summary>
        [ObservableProperty]
        private string _startTime = string.Empty;

        [ObservableProperty]
        private string _endTime = string.Empty;

        [ObservableProperty]
        private Teacher _selectedTeacher;

        [ObservableProperty]
        private bool _isPublic = true;

        /// <summary>
        /// Kept as text so that an empty field can mean unlimited; SaveAsync parses it to a
        /// positive int or null.
        /// </summary>
        [ObservableProperty]
        private string _maxParticipants = string.Empty;

        [ObservableProperty]
        [MaxLength(50, ErrorMessage = "Der Raum darf maximal 50 Zeichen lang sein")]
        private string _room = string.Empty;

        [ObservableProperty]
        [MaxLength(500, ErrorMessage = "Die Zusatzinformation darf maximal 500 Zeichen lang sein")]
        private string _additionalInformation = string.Empty;

        [ObservableProperty]
        private ObservableCollection<Teacher> _teachers = new ObservableCollection<Teacher>();

        [ObservableProperty]
        private ObservableCollection<Day> _days = new ObservableCollection<Day>();

        [ObservableProperty]
        private ObservableCollection<AdHocOfferingTypeOption> _offeringTypeOptions = new ObservableCollection<AdHocOfferingTypeOption>();

        /// <summary>
        /// Holds one message for failures the attributes do not cover: duplicates, time and
        /// capacity formats, concurrency and unexpected errors. SaveAsync clears it at the start,
        /// and it is also cleared when Acronym or Name becomes non-blank or the day changes.
        /// </summary>
        [ObservableProperty]
        private string _customErrorMessage;

        [ObservableProperty]
        private string _windowTitle = "Neues Tagesangebot erfassen";

        /// <summary>
        /// One row per school class, rebuilt by InitializeSchoolClassAssignments;
        /// SaveSchoolClassAssignments turns the rows flagged IsAssigned into join entities.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SchoolClassAssignmentModel> _schoolClassAssignments = new ObservableCollection<SchoolClassAssignmentModel>();

        /// <summary>
        /// Gets or sets the dialog result.
        /// </summary>
        public bool DialogResult { get; private set; }

        /// <summary>
        /// Occurs when the dialog should be closed.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Builds the day and type lists once, so Initialize can look up the matching options. Days
        /// holds every value of the Day enum.
        /// </summary>
        public AdHocOfferingEditViewModel(
            IDataServiceProxy unitOfWork,
            ILogger<AdHocOfferingEditViewModel> logger,
            OfferingTypeLabelService offeringTypeLabelService)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;
            _offeringTypeLabelService = offeringTypeLabelService;

            // Initialize collections (no Day.Any restriction - day-specific offerings allowed)
            Days = new ObservableCollection<Day>(Enum.GetValues(typeof(Day)).Cast<Day>());
            OfferingTypeOptions = new ObservableCollection<AdHocOfferingTypeOption>(BuildOfferingTypeOptions());
        }

        /// <summary>
        /// Existing ad-hoc offerings used for duplicate acronym/day validation.
        /// </summary>
        public ObservableCollection<AdHocOffering> ExistingAdHocOfferings => _dataServiceProxy.AdHocOfferingsCollection;

        /// <summary>
        /// Initializes the ViewModel with an existing ad-hoc offering for editing or for a new one.
        /// </summary>
        /// <param name="adHocOffering">The ad-hoc offering to edit or null for a new one.</param>
        /// <param name="isCopy">If true, this is a copy of an existing ad-hoc offering.</param>
        public void Initialize(AdHocOffering adHocOffering = null, bool isCopy = false)
        {
            // The given object is edited directly, including when isCopy is true; no clone is made
            // here. For example, Initialize(existing, true) gives new = true and copy = true, so
            // SaveAsync calls add with that same instance.
            _isNewAdHocOffering = adHocOffering == null || isCopy;
            _isCopy = isCopy;
            _originalAdHocOffering = adHocOffering ?? new AdHocOffering();

            // Load teachers
            Teachers = new ObservableCollection<Teacher>(
                _dataServiceProxy.TeachersCollection.OrderBy(t => t.Name));

            // Set basic properties
            Acronym = _originalAdHocOffering.Acronym ?? string.Empty;
            Name = _originalAdHocOffering.Name ?? string.Empty;

            // Any stored type other than the two built options falls back to TageAdHoc. First
            // cannot throw here, because BuildOfferingTypeOptions always includes TageAdHoc.
            var offeringTypeOption = OfferingTypeOptions.FirstOrDefault(o => o.Value == _originalAdHocOffering.OfferingType);
            if (offeringTypeOption == null)
            {
                // Robust fallback: default to "Tagesangebot"
                offeringTypeOption = OfferingTypeOptions.First(o => o.Value == OfferingType.TageAdHoc);
            }

            SelectedOfferingTypeOption = offeringTypeOption;

            Emoji = _originalAdHocOffering.Emoji ?? string.Empty;
            SelectedDay = _originalAdHocOffering.Day;
            StartTime = _originalAdHocOffering.StartTime ?? string.Empty;
            EndTime = _originalAdHocOffering.EndTime ?? string.Empty;
            IsPublic = _originalAdHocOffering.IsPublic;
            // A null capacity becomes empty text, meaning unlimited; a stored 12 becomes "12".
            MaxParticipants = _originalAdHocOffering.MaxParticipants.HasValue
                ? _originalAdHocOffering.MaxParticipants.Value.ToString()
                : string.Empty;
            Room = _originalAdHocOffering.Room ?? string.Empty;
            AdditionalInformation = _originalAdHocOffering.AdditionalInformation ?? string.Empty;

            // Set teacher
            if (_originalAdHocOffering.TeacherId.HasValue && Teachers != null)
            {
                // If no teacher has the stored Id, this yields null, and a later save would then
                // write a null TeacherId.
                SelectedTeacher = Teachers.FirstOrDefault(t => t.Id == _originalAdHocOffering.TeacherId.Value);
            }

            // Initialize school class assignments
            InitializeSchoolClassAssignments();

            // Update window title
            WindowTitle = _isNewAdHocOffering ? "Neues Tagesangebot erfassen" : "Tagesangebot bearbeiten";

            // Notify UI about changes
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(IsOnlinePublished));
        }

        /// <summary>
        /// Saves the ad-hoc offering and closes the dialog.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSave))]
        private async Task SaveAndCloseAsync()
        {
            try
            {
                // The dialog closes only when SaveAsync returns true; on false it stays open and
                // shows CustomErrorMessage.
                if (await SaveAsync())
                {
                    DialogResult = true;
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions that escape SaveAsync's own handlers, which covers code
                // running before its inner try block, such as validation and the duplicate check.
                _logger.LogError(ex, "Unexpected error in SaveAndCloseAsync: {ErrorMessage}", ex.Message);
                CustomErrorMessage = $"Unerwarteter Fehler: {ex.Message}";
            }
        }

        /// <summary>
        /// Saves the ad-hoc offering.
        /// </summary>
        /// <returns>True if the ad-hoc offering was saved successfully; otherwise, false.</returns>
        private async Task<bool> SaveAsync()
        {
            // Clear any previous error messages
            CustomErrorMessage = null;

            // Validate all properties first
            ValidateAllProperties();

            // Stops before any field of the entity is changed, so a rejected save leaves the
            // entity untouched; the checks below return early in the same way.
            if (HasErrors)
            {
                return false;
            }

            // Check if an ad-hoc offering with this acronym already exists on this day
            if (ExistingAdHocOfferings.Any(o => o.Acronym.Equals(Acronym, StringComparison.OrdinalIgnoreCase) && o.Day == SelectedDay && o.Id != _originalAdHocOffering.Id))
            {
                CustomErrorMessage = "Es gibt bereits ein Tagesangebot mit diesem Kürzel an diesem Tag. Bitte wählen Sie ein anderes Kürzel oder einen anderen Tag.";
                return false;
            }

            // Normalize and validate time values (allow empty/null)
            string normalizedStart;
            string normalizedEnd;

            // The start time is checked first, then the end time, then the capacity; only the
            // first failure is reported.
            if (!TryNormalizeTime(StartTime, out normalizedStart))
            {
                CustomErrorMessage = "Der Beginn muss im Format HH:mm angegeben werden (z.B. 13:00) oder leer bleiben.";
                return false;
            }

            if (!TryNormalizeTime(EndTime, out normalizedEnd))
            {
                CustomErrorMessage = "Das Ende muss im Format HH:mm angegeben werden (z.B. 14:30) oder leer bleiben.";
                return false;
            }

            // Max participants is optional: empty/null allowed
            int? maxParticipants = null;
            if (!string.IsNullOrWhiteSpace(MaxParticipants))
            {
                // The value is trimmed before parsing: " 15 " becomes 15, while "0", "-3" and
                // "abc" are rejected.
                if (!int.TryParse(MaxParticipants.Trim(), out var parsedMaxParticipants) || parsedMaxParticipants < 1)
                {
                    CustomErrorMessage = "Die maximale Teilnehmerzahl muss eine ganze Zahl größer als 0 sein oder leer bleiben (= unbegrenzt).";
                    return false;
                }

                maxParticipants = parsedMaxParticipants;
            }

            var restoreAdHocOffering = CaptureAdHocOfferingState();

            try
            {
                // Update the ad-hoc offering from UI properties
                _originalAdHocOffering.Acronym = Acronym;
                _originalAdHocOffering.Name = Name;

                _originalAdHocOffering.OfferingType = SelectedOfferingTypeOption?.Value
                    ?? OfferingType.TageAdHoc;

                // A whitespace-only emoji is stored as null instead of an empty string.
                _originalAdHocOffering.Emoji = string.IsNullOrWhiteSpace(Emoji) ? null : Emoji.Trim();

                _originalAdHocOffering.Day = SelectedDay;
                _originalAdHocOffering.StartTime = normalizedStart;
                _originalAdHocOffering.EndTime = normalizedEnd;
                _originalAdHocOffering.TeacherId = SelectedTeacher?.Id;
                // The foreign key and the navigation property are set together so that they agree;
                // no teacher clears both.
                _originalAdHocOffering.Teacher = SelectedTeacher;

                _originalAdHocOffering.IsPublic = IsPublic;
                _originalAdHocOffering.MaxParticipants = maxParticipants;

                _originalAdHocOffering.Room = Room;
                _originalAdHocOffering.AdditionalInformation = AdditionalInformation;

                // Save school class assignments
                SaveSchoolClassAssignments();

                if (_isNewAdHocOffering)
                {
                    await _dataServiceProxy.AddAdHocOfferingAsync(_originalAdHocOffering);
                }
                else
                {
                    await _dataServiceProxy.UpdateAdHocOfferingAsync(_originalAdHocOffering);
                }

                CustomErrorMessage = null;
                return true;
            }
            catch (DbUpdateConcurrencyException cEx)
            {
                _logger.LogWarning(cEx, "Direct concurrency conflict while saving ad-hoc offering {AdHocOfferingId}", _originalAdHocOffering.Id);
                restoreAdHocOffering();
                CustomErrorMessage = "Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (InvalidOperationException cEx) when (cEx.InnerException is DbUpdateConcurrencyException)
            {
                _logger.LogWarning(cEx, "Concurrency conflict while saving ad-hoc offering {AdHocOfferingId}", _originalAdHocOffering.Id);
                restoreAdHocOffering();
                CustomErrorMessage = "Das Tagesangebot wurde von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving ad-hoc offering: {ErrorMessage}", ex.Message);
                restoreAdHocOffering();
                CustomErrorMessage = $"Fehler beim Speichern: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Captures the current values of the ad-hoc offering and returns an action that puts them back.
        /// </summary>
        private Action CaptureAdHocOfferingState()
        {
            var o = _originalAdHocOffering;
            var acronym = o.Acronym;
            var name = o.Name;
            var offeringType = o.OfferingType;
            var emoji = o.Emoji;
            var day = o.Day;
            var startTime = o.StartTime;
            var endTime = o.EndTime;
            var teacherId = o.TeacherId;
            var teacher = o.Teacher;
            var isPublic = o.IsPublic;
            var maxParticipants = o.MaxParticipants;
            var room = o.Room;
            var additionalInformation = o.AdditionalInformation;
            var links = o.AdHocOfferingSchoolClasses?.ToList();

            return () =>
            {
                o.Acronym = acronym;
                o.Name = name;
                o.OfferingType = offeringType;
                o.Emoji = emoji;
                o.Day = day;
                o.StartTime = startTime;
                o.EndTime = endTime;
                o.TeacherId = teacherId;
                o.Teacher = teacher;
                o.IsPublic = isPublic;
                o.MaxParticipants = maxParticipants;
                o.Room = room;
                o.AdditionalInformation = additionalInformation;
                if (links != null && o.AdHocOfferingSchoolClasses != null)
                {
                    o.AdHocOfferingSchoolClasses.Clear();
                    foreach (var link in links)
                    {
                        o.AdHocOfferingSchoolClasses.Add(link);
                    }
                }
            };
        }

        /// <summary>
        /// Returns true with null for empty or whitespace input, which means no time. Otherwise it
        /// parses the trimmed text against the listed patterns with the invariant culture and
        /// reformats it as 24-hour "HH:mm": "7:30" gives "07:30", "13.05" gives "13:05" and "0730"
        /// gives "07:30". Input such as "730", "7" or "25:00" matches no pattern and returns false.
        /// </summary>
        private static bool TryNormalizeTime(string input, out string normalized)
        {
            normalized = null;

            if (string.IsNullOrWhiteSpace(input))
                return true;

            var trimmed = input.Trim();

            // Accept common variants like 7:30, 07:30, 0730
            var formats = new[] { "HH:mm", "H:mm", "HH.mm", "H.mm", "HHmm" };

            if (DateTime.TryParseExact(trimmed, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
            {
                normalized = dt.ToString("HH:mm");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Cancels the dialog.
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            // Set before the event is raised so that handlers can read the outcome.
            DialogResult = false;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        private void SelectEmoji(string emoji)
        {
            // A null parameter from the view becomes an empty string, and closing the popup
            // completes the pick in one click.
            Emoji = emoji ?? string.Empty;
            IsEmojiPopupOpen = false;
        }

        [RelayCommand]
        private void ClearEmoji()
        {
            Emoji = string.Empty;
            IsEmojiPopupOpen = false;
        }

        /// <summary>
        /// Gets the ad-hoc offering.
        /// </summary>
        /// <returns>The ad-hoc offering.</returns>
        public AdHocOffering GetAdHocOffering()
        {
            // Returns the same instance the dialog edited. After a successful save it holds the
            // new values; a failed save has put the previous ones back.
            return _originalAdHocOffering;
        }

        /// <summary>
        /// Only two types are offered, fixed schedule and ad-hoc; their display labels come from
        /// the label service.
        /// </summary>
        private List<AdHocOfferingTypeOption> BuildOfferingTypeOptions()
        {
            // Today page should only distinguish:
            // - OfferingType.TageAdHoc (Tagesangebote)
            // - OfferingType.TageFixedSchedule (fester Stundenplan)
            var tageFixedLabel = _offeringTypeLabelService.GetLabel(OfferingType.TageFixedSchedule);
            var tageAdHocLabel = _offeringTypeLabelService.GetLabel(OfferingType.TageAdHoc);

            return new List<AdHocOfferingTypeOption>
            {
                new AdHocOfferingTypeOption(OfferingType.TageFixedSchedule, tageFixedLabel),
                new AdHocOfferingTypeOption(OfferingType.TageAdHoc, tageAdHocLabel)
            };
        }

        /// <summary>
        /// Initializes the school class assignments based on existing assignments.
        /// </summary>
        private void InitializeSchoolClassAssignments()
        {
            // Existing rows are dropped and rebuilt from the data service's classes, sorted by
            // name, so a repeated Initialize does not duplicate rows.
            SchoolClassAssignments.Clear();

            foreach (var schoolClass in _dataServiceProxy.SchoolClassesCollection.OrderBy(sc => sc.Name))
            {
                // A brand-new ad-hoc offering is assigned to every class; otherwise check the existing assignments
                bool isAssigned = (_isNewAdHocOffering && !_isCopy) ||
                    _originalAdHocOffering.AdHocOfferingSchoolClasses?.Any(osc => osc.SchoolClassId == schoolClass.Id) == true;

                var assignment = new SchoolClassAssignmentModel(schoolClass, isAssigned);
                SchoolClassAssignments.Add(assignment);
            }
        }

        /// <summary>
        /// Assigns all school classes.
        /// </summary>
        [RelayCommand]
        private void AssignAllClasses()
        {
            foreach (var assignment in SchoolClassAssignments)
            {
                assignment.IsAssigned = true;
            }
        }

        /// <summary>
        /// Removes all school classes.
        /// </summary>
        [RelayCommand]
        private void RemoveAllClasses()
        {
            foreach (var assignment in SchoolClassAssignments)
            {
                assignment.IsAssigned = false;
            }
        }

        /// <summary>
        /// Saves the school class assignments back to the offering.
        /// </summary>
        private void SaveSchoolClassAssignments()
        {
            // Clear existing assignments
            _originalAdHocOffering.AdHocOfferingSchoolClasses.Clear();

            // Add new assignments
            foreach (var assignment in SchoolClassAssignments.Where(a => a.IsAssigned))
            {
                var offeringSchoolClass = new AdHocOfferingSchoolClass
                {
                    AdHocOfferingId = _originalAdHocOffering.Id,
                    SchoolClassId = assignment.SchoolClass.Id,
                    AdHocOffering = _originalAdHocOffering,
                    SchoolClass = assignment.SchoolClass
                };

                _originalAdHocOffering.AdHocOfferingSchoolClasses.Add(offeringSchoolClass);
            }
        }

        /// <summary>
        /// Clears the shared error only for non-blank input, then revalidates.
        /// NotifyCanExecuteChanged is needed so that the Save button re-enables or disables as soon
        /// as the text changes; OnNameChanged does the same for Name.
        /// </summary>
        partial void OnAcronymChanged(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                CustomErrorMessage = null;
            }

            ValidateProperty(value, nameof(Acronym));
            SaveAndCloseCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanSave));
        }

        partial void OnNameChanged(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                CustomErrorMessage = null;
            }

            ValidateProperty(value, nameof(Name));
            SaveAndCloseCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanSave));
        }

        /// <summary>
        /// Unlike the acronym and name handlers, this does not refresh the command state, because
        /// CanSave does not depend on the day.
        /// </summary>
        partial void OnSelectedDayChanged(Day value)
        {
            // Beim Ändern des Tags direkt die Fehlermeldung zurücksetzen
            // Die Duplikat-Prüfung erfolgt dann beim Speichern
            CustomErrorMessage = null;
        }

    }
}
