/*
 * Backs a dialog that creates or edits a teacher through the data service proxy. The constructor
 * copies the given teacher's fields into observable properties, or starts from a blank teacher
 * when none is passed. The save commands validate those properties and reject a name that another
 * teacher in the proxy's collection already has. They then write the values back onto that same
 * teacher object and add or update it. Results are reported through DialogResult, ContinueWithNext
 * and the two request events, and UpdateTeacher swaps in another teacher so the same dialog can
 * move on.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using GTP.Entities;
using GTP.Models;
using GTP.Services;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Telerik.Windows.Controls;
using System.Collections.ObjectModel;
using GTP.UI.Services.Proxy;

namespace GTP.ViewModels
{
    public partial class TeacherEditViewModel : ObservableValidator
    {
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<TeacherEditViewModel> _logger;
        /// <summary>
        /// The teacher being edited. It is changed in place on save and replaced by UpdateTeacher,
        /// so anyone holding the reference sees the saved values.
        /// </summary>
        private Teacher _originalTeacher;
        /// <summary>
        /// Set once at construction and never changed by UpdateTeacher, so a dialog opened for an
        /// existing teacher always saves through the update path.
        /// </summary>
        private readonly bool _isNewTeacher;

        /// <summary>
        /// Required fails on null, empty or whitespace-only text and feeds HasErrors, which
        /// SaveAsync checks.
        /// </summary>
        [ObservableProperty]
        [Required(ErrorMessage = "Name ist erforderlich")]
        [NotifyDataErrorInfo]
        private string _name;

        [ObservableProperty]
        private string _additionalInformation;

        [ObservableProperty]
        private string _fullName;

        [ObservableProperty]
        private string _color;

        /// <summary>
        /// Holds the duplicate-name and save-failure messages. It is cleared on every name change
        /// and by UpdateTeacher.
        /// </summary>
        [ObservableProperty]
        private string _customErrorMessage;

        [ObservableProperty]
        private string _windowTitle;

        [ObservableProperty]
        private bool _canContinue;

        /// <summary>
        /// Mirrors the Required rule, so a name such as "   " disables both save commands.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(Name);

        public bool DialogResult { get; private set; }
        public bool ContinueWithNext { get; private set; }

        // Events für Window-Steuerung
        public event EventHandler? CloseRequested;
        public event EventHandler<Teacher>? ContinueWithNextRequested;

        /// <summary>
        /// A null teacher means create mode. Continuing to a next record is offered only for an
        /// existing teacher, so CanContinue stays false in create mode even when canContinue is
        /// true.
        /// </summary>
        public TeacherEditViewModel(IDataServiceProxy unitOfWork, ILogger<TeacherEditViewModel> logger, Teacher? teacher = null, bool canContinue = false)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;
            _isNewTeacher = teacher == null;
            _originalTeacher = teacher ?? new Teacher();
            CanContinue = canContinue && !_isNewTeacher;

            Name = _originalTeacher.Name ?? string.Empty;
            FullName = _originalTeacher.FullName ?? string.Empty;
            AdditionalInformation = _originalTeacher.AdditionalInformation ?? string.Empty;
            // Falls back to a fixed default colour when the teacher has none; UpdateTeacher uses
            // the same default.
            Color = _originalTeacher.Color ?? "#6C757D";

            WindowTitle = _isNewTeacher ? "Neue Lehrkraft erfassen" : "Lehrkraft bearbeiten";

            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanSaveAndContinue));
        }

        /// <summary>
        /// This is the proxy's live collection, so the duplicate check in SaveAsync is only as
        /// current as that collection.
        /// </summary>
        public ObservableCollection<Teacher> ExistingTeachers => _dataServiceProxy.TeachersCollection;

        [RelayCommand(CanExecute = nameof(CanSave))]
        private async Task SaveAndCloseAsync()
        {
            // The dialog closes only on success. On failure it stays open, showing
            // CustomErrorMessage or the validation errors.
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
                // Raises no CloseRequested and passes the teacher object that was just saved.
                ContinueWithNextRequested?.Invoke(this, _originalTeacher);
            }
        }

        /// <summary>
        /// Generated hook that runs whenever Name actually changes, including assignments in the
        /// constructor and UpdateTeacher. Assigning the same value again skips it.
        /// </summary>
        partial void OnNameChanged(string? value)
        {
            // Clear error message when name changes
            CustomErrorMessage = null;

            // Einzelnes Re-Validieren der Name Eigenschaft
            ValidateProperty(value, nameof(Name));

            // Notify buttons to update their state
            SaveAndCloseCommand.NotifyCanExecuteChanged();
            SaveAndContinueCommand.NotifyCanExecuteChanged();
            
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanSaveAndContinue));
        }

        public bool CanSaveAndContinue => CanSave && CanContinue;

        private async Task<bool> SaveAsync()
        {
            // Validiere alle Eigenschaften
            ValidateAllProperties();

            // Check for duplicate name (only if name changed)
            if (((!_isNewTeacher && Name != _originalTeacher.Name)) || _isNewTeacher)
            {
                // The teacher's own Id is excluded so a record never counts as a duplicate of
                // itself. The comparison is exact, so "Smith" and "smith" can both exist.
                var existingTeacher = ExistingTeachers.Any(t => t.Name == Name && t.Id != _originalTeacher.Id);
                if (existingTeacher)
                {
                    CustomErrorMessage = "Es gibt bereits eine Lehrkraft mit diesem Namen";
                    return false;
                }
            }

            // Prüfe, ob es Validierungsfehler gibt
            if (HasErrors)
            {
                // Validation errors remain on the properties for the view to show, and no
                // CustomErrorMessage is set here.
                return false;
            }

            // Form values are copied onto the teacher before the data call. If that call throws,
            // the in-memory object already holds the unsaved values.
            try
            {
                // Update original teacher with form values
                _originalTeacher.Name = Name;
                _originalTeacher.FullName = FullName;
                _originalTeacher.AdditionalInformation = AdditionalInformation;
                _originalTeacher.Color = Color;

                if (_isNewTeacher)
                {
                    // Add new teacher via DataService
                    await _dataServiceProxy.AddTeacherAsync(_originalTeacher);
                }
                else
                {
                    // Update existing teacher via DataService
                    await _dataServiceProxy.UpdateTeacherAsync(_originalTeacher);
                }

                return true;
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // Concurrency conflicts, whether thrown directly or wrapped in an
                // InvalidOperationException, get a hint to reload instead of the generic message.
                _logger.LogWarning(ex, "Direct concurrency conflict while saving teacher {TeacherId}", _originalTeacher.Id);
                CustomErrorMessage = "Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (InvalidOperationException ex) when (ex.InnerException is DbUpdateConcurrencyException)
            {
                _logger.LogWarning(ex, "Concurrency conflict while saving teacher {TeacherId}", _originalTeacher.Id);
                CustomErrorMessage = "Die Lehrkraft wurde von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure is logged as an error and its exception message is shown to
                // the user.
                _logger.LogError(ex, "Error saving teacher");
                CustomErrorMessage = $"Fehler beim Speichern: {ex.Message}";
                return false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Cancel leaves the teacher untouched, since only a save copies the form values back.
            DialogResult = false;
            ContinueWithNext = false;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gibt die bearbeitete Teacher zurück
        /// </summary>
        public Teacher GetTeacher()
        {
            // Returns the same instance the dialog edited, not a copy.
            return _originalTeacher;
        }

        /// <summary>
        /// Aktualisiert die Teacher-Eigenschaften (für Weiter-Funktionalität)
        /// </summary>
        public void UpdateTeacher(Teacher teacher)
        {
            // Replaces the edited teacher but keeps _isNewTeacher and CanContinue as they were set
            // at construction.
            _originalTeacher = teacher;
            Name = _originalTeacher.Name ?? string.Empty;
            FullName = _originalTeacher.FullName ?? string.Empty;
            AdditionalInformation = _originalTeacher.AdditionalInformation ?? string.Empty;
            Color = _originalTeacher.Color ?? "#6C757D";
            // The message is cleared here, and the call below clears all validation errors,
            // including any just raised by assigning Name.
            CustomErrorMessage = null;

            // Clear validation errors
            ClearErrors();
        }
    }
}
