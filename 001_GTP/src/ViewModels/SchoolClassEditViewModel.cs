/*
 * Backs the dialog for creating or editing one school class. The constructor copies either the
 * given entity or a new one into bindable, validated properties, and fills the teacher list sorted
 * by name. The two save commands validate, refuse a name already used by another cached class,
 * write the fields back onto that same entity, and then add or update it through the data proxy.
 * Failures become text in CustomErrorMessage instead of exceptions. On success, events tell the
 * hosting view to close or to move on, and UpdateSchoolClass loads another entity into the same
 * instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Entities;
using GTP.Services;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace GTP.ViewModels
{
    public partial class SchoolClassEditViewModel : ObservableValidator
    {
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<SchoolClassEditViewModel> _logger;
        /// <summary>
        /// The entity being edited; the edited values are copied onto it only in SaveAsync.
        /// </summary>
        private SchoolClass _originalSchoolClass;
        /// <summary>
        /// Set once from whether the constructor got null; UpdateSchoolClass leaves it unchanged,
        /// so it also decides between add and update for entities loaded later.
        /// </summary>
        private readonly bool _isNewSchoolClass;

        [ObservableProperty]
        [Required(ErrorMessage = "Die Klassenbezeichnung ist erforderlich.")]
        [MinLength(1, ErrorMessage = "Die Klassenbezeichnung muss mindestens 1 Zeichen lang sein.")]
        [MaxLength(50, ErrorMessage = "Die Klassenbezeichnung darf maximal 50 Zeichen lang sein.")]
        [NotifyDataErrorInfo]
        private string _name;

        /// <summary>
        /// This field has no NotifyDataErrorInfo, so its length is checked only when SaveAsync
        /// calls ValidateAllProperties.
        /// </summary>
        [ObservableProperty]
        [MaxLength(500, ErrorMessage = "Die Zusatzinformation darf maximal 500 Zeichen lang sein.")]
        private string _additionalInformation;

        [ObservableProperty]
        private bool _absent;

        [ObservableProperty]
        private Teacher _selectedTeacher;

        [ObservableProperty]
        private ObservableCollection<Teacher> _teachers;

        [ObservableProperty]
        private string _customErrorMessage;

        [ObservableProperty]
        private bool _canContinue;

        [ObservableProperty]
        private string _continueButtonText;

        [ObservableProperty]
        private string _windowTitle;

        /// <summary>
        /// Only rejects blank names; a name longer than 50 characters still enables the commands
        /// and is stopped by HasErrors in SaveAsync.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(Name);
        public bool CanSaveAndContinue => CanSave && CanContinue;
        public bool DialogResult { get; private set; }
        public bool ContinueWithNext { get; private set; }

        public event EventHandler CloseRequested;
        public event EventHandler<SchoolClass> ContinueWithNextRequested;

        public SchoolClassEditViewModel(
            IDataServiceProxy unitOfWork,
            ILogger<SchoolClassEditViewModel> logger,
            SchoolClass schoolClass = null,
            bool canContinue = false)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;
            _isNewSchoolClass = schoolClass == null;
            _originalSchoolClass = schoolClass ?? new SchoolClass();
            // Continuing is offered only for existing classes: a new class with canContinue true
            // still gets false here.
            CanContinue = canContinue && !_isNewSchoolClass;

            // Called directly because OnCanContinueChanged runs only when the value actually
            // changes; with false kept as the default, the button text would otherwise stay null.
            UpdateButtonText();
            Teachers = new ObservableCollection<Teacher>(_dataServiceProxy.TeachersCollection.OrderBy(t => t.Name));

            // Setting Name runs OnNameChanged, so a new class starts with a Required error on the
            // empty name.
            Name = _originalSchoolClass.Name ?? string.Empty;
            AdditionalInformation = _originalSchoolClass.AdditionalInformation ?? string.Empty;
            Absent = _originalSchoolClass.Absent;

            // With no teacher id, or an id missing from the list, SelectedTeacher stays null.
            if (_originalSchoolClass.TeacherId.HasValue && Teachers != null)
            {
                SelectedTeacher = Teachers.FirstOrDefault(t => t.Id == _originalSchoolClass.TeacherId.Value);
            }

            WindowTitle = _isNewSchoolClass ? "Neue Klasse erfassen" : "Klasse bearbeiten";

            // These computed properties raise no change notification of their own.
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanSaveAndContinue));
        }

        public ObservableCollection<SchoolClass> ExistingSchoolClasses => _dataServiceProxy.SchoolClassesCollection;

        [RelayCommand(CanExecute = nameof(CanSave))]
        private async Task SaveAndCloseAsync()
        {
            if (await SaveAsync())
            {
                DialogResult = true;
                ContinueWithNext = false;
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        [RelayCommand(CanExecute = nameof(CanSaveAndContinue))]
        private async Task SaveAndContinueAsync()
        {
            if (await SaveAsync())
            {
                DialogResult = true;
                ContinueWithNext = true;
                // Passes the saved entity to listeners and raises no CloseRequested.
                ContinueWithNextRequested?.Invoke(this, _originalSchoolClass);
            }
        }

        private async Task<bool> SaveAsync()
        {
            ValidateAllProperties();

            // && binds tighter than ||, so the duplicate check is skipped only for an existing
            // class whose name is unchanged. The == comparison is case-sensitive, so "5a" does not
            // clash with "5A".
            if (!_isNewSchoolClass && Name != _originalSchoolClass.Name || _isNewSchoolClass)
            {
                // This runs before the HasErrors check, so the duplicate message wins even when
                // other validation errors exist.
                if (ExistingSchoolClasses.Any(sc => sc.Name == Name && sc.Id != _originalSchoolClass.Id))
                {
                    CustomErrorMessage = "Es gibt bereits eine Klasse mit diesem Namen";
                    return false;
                }
            }

            if (HasErrors)
                return false;

            try
            {
                // The entity is changed before persistence, so if the call below throws, it
                // already holds the edited values.
                _originalSchoolClass.Name = Name;
                _originalSchoolClass.AdditionalInformation = AdditionalInformation;
                _originalSchoolClass.Absent = Absent;
                _originalSchoolClass.TeacherId = SelectedTeacher?.Id;
                // Both the foreign key and the navigation property are set, so they stay
                // consistent; a null selection clears both.
                _originalSchoolClass.Teacher = SelectedTeacher;

                if (_isNewSchoolClass)
                {
                    await _dataServiceProxy.AddSchoolClassAsync(_originalSchoolClass);
                }
                else
                {
                    await _dataServiceProxy.UpdateSchoolClassAsync(_originalSchoolClass);
                }

                return true;
            }
            catch (DbUpdateConcurrencyException e)
            {
                _logger.LogWarning(e, "Direct concurrency conflict while saving school class {SchoolClassId}", _originalSchoolClass.Id);
                CustomErrorMessage = "Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (InvalidOperationException e) when (e.InnerException is DbUpdateConcurrencyException)
            {
                _logger.LogWarning(e, "Concurrency conflict while saving school class {SchoolClassId}", _originalSchoolClass.Id);
                CustomErrorMessage = "Die Klasse wurde von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error saving school class");
                CustomErrorMessage = "Fehler beim Speichern: " + e.Message;
                return false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Leaves the entity untouched and only signals the view to close.
            DialogResult = false;
            ContinueWithNext = false;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        public SchoolClass GetSchoolClass() => _originalSchoolClass;

        /// <summary>
        /// Loads another entity into this instance. Messages and validation errors are reset after
        /// the fields are set, because setting Name validates again.
        /// </summary>
        public void UpdateSchoolClass(SchoolClass schoolClass)
        {
            _originalSchoolClass = schoolClass;
            Name = _originalSchoolClass.Name ?? string.Empty;
            AdditionalInformation = _originalSchoolClass.AdditionalInformation ?? string.Empty;
            Absent = _originalSchoolClass.Absent;

            if (schoolClass.TeacherId.HasValue && Teachers != null)
            {
                SelectedTeacher = Teachers.FirstOrDefault(t => t.Id == schoolClass.TeacherId.Value);
            }
            else
            {
                // Cleared explicitly, because a teacher from the previous entity would otherwise
                // stay selected.
                SelectedTeacher = null;
            }

            CustomErrorMessage = null;
            ClearErrors();
        }

        private void UpdateButtonText()
        {
            ContinueButtonText = CanContinue ? "Erfassen und weiter" : "Erfassen und schließen";
        }

        /// <summary>
        /// Generated hook after each Name change. It clears an old duplicate message, validates
        /// again, and refreshes both commands and the computed properties that depend on Name.
        /// </summary>
        partial void OnNameChanged(string value)
        {
            CustomErrorMessage = null;
            ValidateProperty(value, nameof(Name));
            SaveAndCloseCommand.NotifyCanExecuteChanged();
            SaveAndContinueCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanSaveAndContinue));
        }

        partial void OnCanContinueChanged(bool value)
        {
            UpdateButtonText();
        }
    }
}
