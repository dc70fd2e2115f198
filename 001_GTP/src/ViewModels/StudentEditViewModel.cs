/*
 * Backs the dialog that creates or edits one child. The constructor copies the Student into
 * bindable fields, builds one tick list of offerings per weekday and a list of pickup persons. The
 * save commands validate the names, the class, the e-mail addresses and duplicates in the same
 * class, then write everything back onto that same Student (participations per ticked offering)
 * and add or update it through the data service. Results reach the window through DialogResult and
 * the CloseRequested / ContinueWithNextRequested events; the caller hands the next child in through
 * UpdateStudent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Dialogs;
using GTP.Entities;
using GTP.Helpers;
using GTP.Services;
using GTP.Types;
using GTP.UI.Services.Proxy;
using GTP.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GTP.ViewModels
{
    /// <summary>
    /// ViewModel für das Erfassen und Bearbeiten eines Kindes mit "Erfassen und weiter"
    /// </summary>
    public partial class StudentEditViewModel : ObservableValidator
    {
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<StudentEditViewModel> _logger;
        private readonly List<Offering> _offerings;
        /// <summary>
        /// The entity being edited. SaveAsync writes the fields onto it before the database call.
        /// </summary>
        private Student _originalStudent;
        private readonly bool _isNewStudent;

        [ObservableProperty]
        [Required(ErrorMessage = "Der Vorname ist erforderlich.")]
        [MaxLength(100, ErrorMessage = "Der Vorname darf maximal 100 Zeichen lang sein.")]
        [NotifyDataErrorInfo]
        private string _firstName = string.Empty;

        [ObservableProperty]
        [Required(ErrorMessage = "Der Nachname ist erforderlich.")]
        [MaxLength(100, ErrorMessage = "Der Nachname darf maximal 100 Zeichen lang sein.")]
        [NotifyDataErrorInfo]
        private string _lastName = string.Empty;

        [ObservableProperty] private SchoolClass? _selectedSchoolClass;
        [ObservableProperty] private string _email = string.Empty;
        [ObservableProperty] private bool _isBusChild;
        [ObservableProperty] private string _busInfo = string.Empty;
        [ObservableProperty] private bool _needsSpecialEducation;

        [ObservableProperty]
        [MaxLength(500, ErrorMessage = "Die Zusatzinformation darf maximal 500 Zeichen lang sein.")]
        private string _addInfo = string.Empty;

        [ObservableProperty] private PickupAuthorization? _selectedPickupAuthorization;
        [ObservableProperty] private string? _customErrorMessage;
        [ObservableProperty] private string _windowTitle = "Neues Kind erfassen";
        [ObservableProperty] private bool _canContinue;
        [ObservableProperty] private string _continueButtonText = "Erfassen und schließen";

        public ObservableCollection<SchoolClass> SchoolClasses { get; }

        /// <summary>
        /// One entry per weekday, each with the offerings of that day to tick.
        /// </summary>
        public ObservableCollection<StudentDayOfferings> DayOfferings { get; } = new();

        public ObservableCollection<PickupAuthorization> PickupAuthorizations { get; } = new();

        public bool CanSave => !string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName);
        public bool CanSaveAndContinue => CanSave && CanContinue;

        /// <summary>
        /// True after a successful save, false after Cancel; the window copies it into its own
        /// DialogResult.
        /// </summary>
        public bool DialogResult { get; private set; }

        public event EventHandler? CloseRequested;
        public event EventHandler<Student>? ContinueWithNextRequested;

        /// <summary>
        /// A null student starts a new record; "continue with next" is offered only when an
        /// existing child is edited.
        /// </summary>
        public StudentEditViewModel(
            IDataServiceProxy unitOfWork,
            ILogger<StudentEditViewModel> logger,
            Student? student = null,
            List<SchoolClass>? schoolClasses = null,
            List<Offering>? offerings = null,
            bool canContinue = false)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;
            _isNewStudent = student == null;
            _originalStudent = student ?? new Student();
            _offerings = offerings ?? _dataServiceProxy.OfferingsCollection.ToList();
            SchoolClasses = new ObservableCollection<SchoolClass>((schoolClasses ?? _dataServiceProxy.SchoolClassesCollection.ToList()).OrderBy(c => c.Name));

            CanContinue = canContinue && !_isNewStudent;
            ContinueButtonText = CanContinue ? "Erfassen und weiter" : "Erfassen und schließen";
            WindowTitle = _isNewStudent ? "Neues Kind erfassen" : "Kind bearbeiten";

            LoadFromStudent(_originalStudent);
        }

        [RelayCommand(CanExecute = nameof(CanSave))]
        private async Task SaveAndCloseAsync()
        {
            if (await SaveAsync())
            {
                DialogResult = true;
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Does not close; the caller loads the next child through UpdateStudent or closes the
        /// dialog when there is none.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSaveAndContinue))]
        private async Task SaveAndContinueAsync()
        {
            if (await SaveAsync())
            {
                DialogResult = true;
                ContinueWithNextRequested?.Invoke(this, _originalStudent);
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            DialogResult = false;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        private void AddPickupAuthorization()
        {
            var dialog = new PickupAuthorizationEditDialog(WindowHelper.GetSafeOwner());
            if (dialog.ShowDialog() == true && dialog.Result != null)
            {
                PickupAuthorizations.Add(dialog.Result);
                SelectedPickupAuthorization = dialog.Result;
            }
        }

        [RelayCommand]
        private void EditPickupAuthorization()
        {
            if (SelectedPickupAuthorization == null) return;

            var entry = SelectedPickupAuthorization;
            var dialog = new PickupAuthorizationEditDialog(WindowHelper.GetSafeOwner(), entry);
            if (dialog.ShowDialog() == true)
            {
                // The dialog changes the entry in place; replacing it refreshes the list row.
                var index = PickupAuthorizations.IndexOf(entry);
                PickupAuthorizations[index] = entry;
                SelectedPickupAuthorization = entry;
            }
        }

        [RelayCommand]
        private void RemovePickupAuthorization()
        {
            if (SelectedPickupAuthorization != null)
            {
                PickupAuthorizations.Remove(SelectedPickupAuthorization);
            }
        }

        /// <summary>
        /// Checks in order: attribute validation, class, e-mail addresses, a child of the same name
        /// in the same class. Only then are the fields written onto the entity and saved.
        /// </summary>
        private async Task<bool> SaveAsync()
        {
            CustomErrorMessage = null;
            ValidateAllProperties();
            if (HasErrors)
                return false;

            if (SelectedSchoolClass == null)
            {
                CustomErrorMessage = "Bitte wählen Sie eine Klasse aus.";
                return false;
            }

            if (!string.IsNullOrWhiteSpace(Email) && !ParentEmailHelper.HasAnyValid(Email))
            {
                CustomErrorMessage = "Bitte geben Sie eine gültige E-Mail-Adresse ein (mehrere Adressen mit Semikolon trennen).";
                return false;
            }

            if (_dataServiceProxy.StudentsCollection.Any(s =>
                    s.Id != _originalStudent.Id &&
                    s.SchoolClassId == SelectedSchoolClass.Id &&
                    string.Equals(s.FirstName?.Trim(), FirstName.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(s.LastName?.Trim(), LastName.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                CustomErrorMessage = "Es gibt bereits ein Kind mit diesem Namen in dieser Klasse.";
                return false;
            }

            try
            {
                _originalStudent.FirstName = FirstName.Trim();
                _originalStudent.LastName = LastName.Trim();
                _originalStudent.SchoolClass = SelectedSchoolClass;
                _originalStudent.SchoolClassId = SelectedSchoolClass.Id;
                _originalStudent.Email = string.IsNullOrWhiteSpace(Email) ? null : Email.Trim();
                _originalStudent.IsBusChild = IsBusChild;
                _originalStudent.BusInfo = BusInfo;
                _originalStudent.NeedsSpecialEducation = NeedsSpecialEducation;
                _originalStudent.AddInfo = AddInfo;

                _originalStudent.PickupAuthorizations.Clear();
                _originalStudent.PickupAuthorizations.AddRange(PickupAuthorizations);

                SaveParticipations();

                if (_isNewStudent)
                {
                    await _dataServiceProxy.AddStudentAsync(_originalStudent);
                }
                else
                {
                    await _dataServiceProxy.UpdateStudentAsync(_originalStudent);
                }

                return true;
            }
            catch (DbUpdateConcurrencyException ex)
            {
                _logger.LogWarning(ex, "Direct concurrency conflict while saving student {StudentId}", _originalStudent.Id);
                CustomErrorMessage = "Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (InvalidOperationException ex) when (ex.InnerException is DbUpdateConcurrencyException)
            {
                _logger.LogWarning(ex, "Concurrency conflict while saving student {StudentId}", _originalStudent.Id);
                CustomErrorMessage = "Das Kind wurde von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving student");
                CustomErrorMessage = "Fehler beim Speichern: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Keeps the participations of offerings that stay ticked, drops the unticked ones and adds
        /// one participation per newly ticked offering.
        /// </summary>
        private void SaveParticipations()
        {
            var selected = DayOfferings.SelectMany(d => d.Offerings).Where(o => o.IsSelected).Select(o => o.Offering).ToList();

            _originalStudent.Participations.RemoveAll(p => !selected.Any(o => o == p.Offering || o.Id == p.OfferingId));

            foreach (var offering in selected)
            {
                if (_originalStudent.Participations.Any(p => p.Offering == offering || p.OfferingId == offering.Id))
                    continue;

                _originalStudent.AddParticipation(new Participation
                {
                    Offering = offering,
                    OfferingId = offering.Id,
                    Student = _originalStudent,
                    StudentId = _originalStudent.Id
                });
            }
        }

        /// <summary>
        /// Loads another child into the same dialog ("Erfassen und weiter"); later saves update it.
        /// </summary>
        public void UpdateStudent(Student student)
        {
            _originalStudent = student;
            LoadFromStudent(student);
            CustomErrorMessage = null;
            ClearErrors();
        }

        private void LoadFromStudent(Student student)
        {
            FirstName = student.FirstName ?? string.Empty;
            LastName = student.LastName ?? string.Empty;
            SelectedSchoolClass = SchoolClasses.FirstOrDefault(c => c.Id == student.SchoolClassId);
            Email = student.Email ?? string.Empty;
            IsBusChild = student.IsBusChild;
            BusInfo = student.BusInfo ?? string.Empty;
            NeedsSpecialEducation = student.NeedsSpecialEducation;
            AddInfo = student.AddInfo ?? string.Empty;

            PickupAuthorizations.Clear();
            foreach (var entry in student.PickupAuthorizations)
            {
                PickupAuthorizations.Add(entry);
            }

            DayOfferings.Clear();
            foreach (var day in Enum.GetValues<Day>())
            {
                DayOfferings.Add(new StudentDayOfferings(
                    EnumHelper.GetDescription(day),
                    _offerings.Where(o => o.Day == day)
                        .OrderBy(o => o.Acronym)
                        .Select(o => new StudentOfferingChoice(o, student.Participations.Any(p => p.OfferingId == o.Id || p.Offering == o)))));
            }

            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanSaveAndContinue));
        }

        partial void OnFirstNameChanged(string value) => OnNameChanged();

        partial void OnLastNameChanged(string value) => OnNameChanged();

        private void OnNameChanged()
        {
            CustomErrorMessage = null;
            SaveAndCloseCommand.NotifyCanExecuteChanged();
            SaveAndContinueCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanSaveAndContinue));
        }
    }

    /// <summary>
    /// Die Angebote eines Wochentags zum Ankreuzen im Kind-Dialog.
    /// </summary>
    public class StudentDayOfferings
    {
        public string DayName { get; }
        public ObservableCollection<StudentOfferingChoice> Offerings { get; }

        public StudentDayOfferings(string dayName, IEnumerable<StudentOfferingChoice> offerings)
        {
            DayName = dayName;
            Offerings = new ObservableCollection<StudentOfferingChoice>(offerings);
        }
    }

    /// <summary>
    /// Ein ankreuzbares Angebot im Kind-Dialog.
    /// </summary>
    public partial class StudentOfferingChoice : ObservableObject
    {
        public Offering Offering { get; }

        [ObservableProperty]
        private bool _isSelected;

        public string Display => string.IsNullOrWhiteSpace(Offering.Acronym) ? Offering.Name : $"{Offering.Acronym} - {Offering.Name}";

        public StudentOfferingChoice(Offering offering, bool isSelected)
        {
            Offering = offering;
            IsSelected = isSelected;
        }
    }
}
