/*
 * Drives the edit dialog for one teacher. It copies the entity's fields into bindable properties,
 * validates them and writes them back through the data service proxy on save. Commands raise
 * CloseRequested or ContinueWithNextRequested so the hosting window can react. Personnel PDFs are
 * listed without their content. For a teacher that is already stored, documents are written at
 * once. Otherwise they are held in memory as pending items and written by
 * PersistPendingDocumentsAsync right after the first successful add.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Entities;
using GTP.Services;
using GTP.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GTP.UI.Services.Proxy;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using FontAwesome6;

namespace GTP.ViewModels
{
    public partial class TeacherEditViewModel : ObservableValidator
    {
        /// <summary>
        /// Handles every read and write: saving the teacher, the document operations, and the
        /// shared teacher collection used for the duplicate-name check.
        /// </summary>
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<TeacherEditViewModel> _logger;
        /// <summary>
        /// The entity being edited, changed in place by ApplyToTeacher. For a new teacher it is a
        /// fresh Teacher, and the code treats an Id above zero as a stored record.
        /// </summary>
        private Teacher _originalTeacher;
        /// <summary>
        /// True until the first successful AddTeacherAsync or a call to UpdateTeacher. It decides
        /// between add and update, and whether new documents are stored at once or kept pending.
        /// </summary>
        private bool _isNewTeacher;

        // ---------------- Stammdaten ----------------
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [Required(ErrorMessage = "Name ist erforderlich", AllowEmptyStrings = false)]
        private string _name;

        [ObservableProperty]
        private string _additionalInformation;

        [ObservableProperty]
        private string _fullName;

        [ObservableProperty]
        private string _color;

        [ObservableProperty]
        private string _personnelNumber;

        [ObservableProperty]
        private string _roleTitle;

        [ObservableProperty]
        private string _employmentType;

        [ObservableProperty]
        private DateTime? _entryDate;

        [ObservableProperty]
        private DateTime? _exitDate;

        /// <summary>
        /// Kept as text so that bad input can be reported at save time rather than lost in a
        /// binding conversion. TryParseWeeklyHours turns it into the nullable decimal that is
        /// stored.
        /// </summary>
        [ObservableProperty]
        private string _weeklyHoursText;

        [ObservableProperty]
        private string _qualifications;

        [ObservableProperty]
        private string _workPhone;

        [ObservableProperty]
        private string _workEmail;

        /// <summary>
        /// Single message slot for errors that the validation attributes do not cover: duplicate
        /// name, weekly hours, save failures and document failures.
        /// </summary>
        [ObservableProperty]
        private string _customErrorMessage;

        [ObservableProperty]
        private string _windowTitle;

        /// <summary>
        /// Set only in the constructor, and forced to false for new teachers, so save-and-continue
        /// is offered only when editing an existing record.
        /// </summary>
        [ObservableProperty]
        private bool _canContinue;

        // ---------------- Unterlagen / Dokumente ----------------
        [ObservableProperty]
        private TeacherDocumentListItem _selectedDocument;

        /// <summary>
        /// Set to 1 after a document is added so the view switches to that tab.
        /// </summary>
        [ObservableProperty]
        private int _selectedTabIndex;

        /// <summary>
        /// Mirrors the Required rule on Name. A name that is empty or only whitespace disables both
        /// save commands.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(Name);

        /// <summary>
        /// Read by the host after CloseRequested or ContinueWithNextRequested. It is true only
        /// after a successful save.
        /// </summary>
        public bool DialogResult { get; private set; }

        public bool ContinueWithNext { get; private set; }

        public event EventHandler CloseRequested;

        /// <summary>
        /// Carries the same Teacher instance that was just saved, after DialogResult and
        /// ContinueWithNext have been set.
        /// </summary>
        public event EventHandler<Teacher> ContinueWithNextRequested;

        /// <summary>
        /// Personalunterlagen der gerade bearbeiteten Lehrkraft (Liste ohne Inhalt).
        /// </summary>
        public ObservableCollection<TeacherDocumentListItem> Documents { get; } =
            new ObservableCollection<TeacherDocumentListItem>();

        /// <summary>
        /// Optionen für die Vertragsart inkl. leerem Eintrag („nicht angegeben“).
        /// </summary>
        public string[] EmploymentTypeOptions { get; } =
            new[] { "" }.Concat(EmploymentTypes.All).ToArray();

        /// <summary>
        /// A null teacher means a new record is being created. canContinue is ignored in that case.
        /// </summary>
        public TeacherEditViewModel(
            IDataServiceProxy unitOfWork,
            ILogger<TeacherEditViewModel> logger,
            Teacher teacher = null,
            bool canContinue = false)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;
            _isNewTeacher = teacher == null;
            _originalTeacher = teacher ?? new Teacher();
            CanContinue = canContinue && !_isNewTeacher;
            // Assigning the properties here also runs OnNameChanged, so Name is validated from the
            // start.
            LoadFromTeacher(_originalTeacher);
            WindowTitle = _isNewTeacher ? "Neue Lehrkraft erfassen" : "Lehrkraft bearbeiten";
            // CanSave and CanSaveAndContinue are computed properties, so the view is told
            // explicitly once the initial values are in place.
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanSaveAndContinue));

            if (!_isNewTeacher && _originalTeacher.Id > 0)
            {
                // Fire-and-forget load. LoadDocumentsAsync catches and logs its own failures, so
                // the constructor never waits on it.
                _ = LoadDocumentsAsync();
            }
        }

        public ObservableCollection<Teacher> ExistingTeachers => _dataServiceProxy.TeachersCollection;

        /// <summary>
        /// Runs on every Name change. It clears the old custom message, revalidates, and refreshes
        /// both command states and the computed flags so the buttons follow the text.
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

        // ---------------- Speichern ----------------
        [RelayCommand(CanExecute = nameof(CanSave))]
        private async Task SaveAndCloseAsync()
        {
            bool saveResult = await SaveAsync();
            if (saveResult)
            {
                DialogResult = true;
                ContinueWithNext = false;
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        [RelayCommand(CanExecute = nameof(CanSaveAndContinue))]
        private async Task SaveAndContinueAsync()
        {
            bool saveResult = await SaveAsync();
            if (saveResult)
            {
                DialogResult = true;
                ContinueWithNext = true;
                // The listener gets _originalTeacher, which by now holds the saved values and, for
                // a new teacher, the stored identity.
                ContinueWithNextRequested?.Invoke(this, _originalTeacher);
            }
        }

        public bool CanSaveAndContinue => CanSave && CanContinue;

        /// <summary>
        /// Order matters. Attribute validation runs first, then the duplicate-name check, then
        /// HasErrors, then the hours parse. Only after that is the entity changed and written, and
        /// pending documents go last because they need a stored teacher Id. Any failure sets
        /// CustomErrorMessage and returns false, so the dialog stays open.
        /// </summary>
        private async Task<bool> SaveAsync()
        {
            ValidateAllProperties();

            // Since && binds tighter than ||, this reads (existing and renamed) or new. An
            // existing teacher saved under an unchanged name skips the duplicate check.
            if (!_isNewTeacher && this.Name != _originalTeacher.Name || _isNewTeacher)
            {
                // Exact, case-sensitive match that excludes the record being edited. "Mü" and "mü"
                // do not count as duplicates.
                bool nameExists = ExistingTeachers.Any(t => t.Name == Name && t.Id != _originalTeacher.Id);
                if (nameExists)
                {
                    CustomErrorMessage = "Es gibt bereits eine Lehrkraft mit diesem Namen";
                    return false;
                }
            }

            if (HasErrors) return false;

            // Blank text is accepted and yields null hours. Only malformed or out-of-range text
            // stops the save.
            if (!TryParseWeeklyHours(out decimal? weeklyHours, out string hoursError))
            {
                CustomErrorMessage = hoursError;
                return false;
            }

            try
            {
                // The entity is changed before the write, so if the save throws, it already holds
                // the edited values.
                ApplyToTeacher(_originalTeacher, weeklyHours);
                if (_isNewTeacher)
                {
                    await _dataServiceProxy.AddTeacherAsync(_originalTeacher);
                    // Flipped so that a later save on the same dialog updates instead of adding a
                    // second record.
                    _isNewTeacher = false;
                }
                else
                {
                    await _dataServiceProxy.UpdateTeacherAsync(_originalTeacher);
                }

                // Runs after the teacher exists so each document can take its Id. An exception
                // here is handled by the generic catch below, and the method returns false.
                await PersistPendingDocumentsAsync();
                return true;
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException cex)
            {
                _logger.LogWarning(cex, "Direct concurrency conflict while saving teacher {TeacherId}", _originalTeacher.Id);
                CustomErrorMessage = "Der Datensatz wurde zwischenzeitlich von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (InvalidOperationException opEx) when (opEx.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                // Covers a concurrency conflict that the service layer wraps inside an
                // InvalidOperationException rather than throwing directly.
                _logger.LogWarning(opEx, "Concurrency conflict while saving teacher {TeacherId}", _originalTeacher.Id);
                CustomErrorMessage = "Die Lehrkraft wurde von einem anderen Benutzer geändert. Bitte laden Sie die Daten neu und versuchen Sie es erneut.";
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving teacher");
                CustomErrorMessage = "Fehler beim Speichern: " + ex.Message;
                return false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Leaves the entity untouched in this method and signals the host to close with a
            // negative result.
            DialogResult = false;
            ContinueWithNext = false;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        // ---------------- Unterlagen-Aktionen ----------------
        [RelayCommand]
        private async Task AddDocumentAsync()
        {
            // Clears any earlier message so a failed add shows only its own error.
            CustomErrorMessage = null;

            var dialog = new OpenFileDialog
            {
                Filter = "PDF-Dokumente (*.pdf)|*.pdf",
                Title = "PDF für die Personalakte auswählen",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                // The whole file is read into memory, because the validator, the stored record and
                // pending items all need the bytes.
                byte[] content = await File.ReadAllBytesAsync(dialog.FileName);
                if (!TeacherDocumentFileValidator.TryValidate(dialog.FileName, content, out string validationError))
                {
                    CustomErrorMessage = validationError;
                    return;
                }

                // The title defaults to the name without extension, for example "Vertrag.pdf"
                // gives "Vertrag", while FileName keeps "Vertrag.pdf".
                string title = Path.GetFileNameWithoutExtension(dialog.FileName);
                string fileName = Path.GetFileName(dialog.FileName);

                // A stored teacher gets the document written at once, and the list item is built
                // from the returned record so it carries the stored Id.
                if (_originalTeacher.Id > 0 && !_isNewTeacher)
                {
                    var saved = await _dataServiceProxy.AddTeacherDocumentAsync(new TeacherDocument
                    {
                        TeacherId = _originalTeacher.Id,
                        Title = title,
                        FileName = fileName,
                        ContentType = "application/pdf",
                        FileSize = content.Length,
                        Content = content,
                        UploadedAt = DateTime.Now
                    });

                    // Inserted at index 0, so new documents appear at the top of the list.
                    Documents.Insert(0, new TeacherDocumentListItem
                    {
                        Id = saved.Id,
                        Title = saved.Title,
                        FileName = saved.FileName,
                        FileSize = saved.FileSize,
                        UploadedAt = saved.UploadedAt
                    });
                }
                else
                {
                    // Neue Lehrkraft: Datei wird beim ersten Speichern zugeordnet.
                    Documents.Insert(0, new TeacherDocumentListItem
                    {
                        Id = 0,
                        IsPending = true,
                        Title = title,
                        FileName = fileName,
                        FileSize = content.Length,
                        UploadedAt = DateTime.Now,
                        PendingContent = content
                    });
                }

                SelectedTabIndex = 1;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding teacher document");
                CustomErrorMessage = "Datei konnte nicht hinzugefügt werden: " + ex.Message;
            }
        }

        [RelayCommand]
        private async Task OpenDocumentAsync()
        {
            if (SelectedDocument == null) return;

            try
            {
                // Pending items are shown from the bytes held in memory. Stored items are fetched
                // by Id, because the list never carries content.
                byte[] content = SelectedDocument.PendingContent;
                if (!SelectedDocument.IsPending)
                {
                    content = await _dataServiceProxy.GetTeacherDocumentContentAsync(SelectedDocument.Id);
                }

                // Null or empty content gets an error box instead of an empty preview window.
                if (content == null || content.Length == 0)
                {
                    DialogService.ShowError("Der Datei-Inhalt konnte nicht geladen werden.", "PDF öffnen");
                    return;
                }

                // Uses the active window as owner so the preview stacks over this dialog, and
                // falls back to the main window.
                var owner = Application.Current?.Windows
                                .OfType<Window>()
                                .FirstOrDefault(w => w.IsActive)
                            ?? Application.Current?.MainWindow;

                var preview = new GTP.DialogWindows.TeacherDocumentPreviewWindow(
                    owner,
                    content,
                    SelectedDocument.Title);
                preview.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error opening teacher document {DocumentId}", SelectedDocument.Id);
                DialogService.ShowError("Die PDF-Datei konnte nicht geöffnet werden:\n" + ex.Message, "PDF öffnen");
            }
        }

        [RelayCommand]
        private async Task RenameDocumentAsync()
        {
            if (SelectedDocument == null) return;

            // PromptForTitle returns null when the user cancels or enters only whitespace, and
            // then nothing changes.
            string newTitle = PromptForTitle(SelectedDocument.Title);
            if (newTitle == null) return;

            try
            {
                // Only stored items are renamed in the database. A pending item's new title lives
                // in memory and is used when PersistPendingDocumentsAsync writes it.
                if (!SelectedDocument.IsPending && SelectedDocument.Id > 0)
                {
                    await _dataServiceProxy.UpdateTeacherDocumentTitleAsync(SelectedDocument.Id, newTitle);
                }
                SelectedDocument.Title = newTitle;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error renaming teacher document {DocumentId}", SelectedDocument.Id);
                CustomErrorMessage = "Titel konnte nicht geändert werden: " + ex.Message;
            }
        }

        [RelayCommand]
        private async Task DeleteDocumentAsync()
        {
            if (SelectedDocument == null) return;
            // Nothing is deleted unless the user confirms the danger prompt.
            if (!DialogService.ConfirmAction(
                    $"Soll die Unterlage „{SelectedDocument.Title}\" wirklich gelöscht werden?",
                    "Unterlage löschen",
                    ConfirmKind.Danger,
                    "Löschen",
                    "Abbrechen",
                    icon: EFontAwesomeIcon.Solid_Trash)) return;

            try
            {
                // Pending items were never stored, so removing them from the list is enough to
                // discard them.
                if (!SelectedDocument.IsPending && SelectedDocument.Id > 0)
                {
                    await _dataServiceProxy.DeleteTeacherDocumentAsync(SelectedDocument.Id);
                }
                Documents.Remove(SelectedDocument);
                // Cleared after removal so the document commands have no stale selection.
                SelectedDocument = null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting teacher document {DocumentId}", SelectedDocument.Id);
                CustomErrorMessage = "Unterlage konnte nicht gelöscht werden: " + ex.Message;
            }
        }

        // ---------------- Hilfsmethoden ----------------
        public Teacher GetTeacher() => _originalTeacher;

        /// <summary>
        /// Switches the dialog to another stored teacher. It resets fields, the custom message,
        /// validation errors and the document list, then reloads documents for the new Id.
        /// </summary>
        public void UpdateTeacher(Teacher teacher)
        {
            _originalTeacher = teacher;
            _isNewTeacher = false; // Wichtig: Nach Update ist es keine neue Lehrkraft mehr
            LoadFromTeacher(teacher);
            CustomErrorMessage = null;
            // Runs after LoadFromTeacher because setting Name revalidates it, and any errors from
            // that step are wiped here.
            ClearErrors();

            Documents.Clear();
            SelectedDocument = null;
            _ = LoadDocumentsAsync();
        }

        /// <summary>
        /// Null strings become empty so bindings and the Required check see a value. Setting Name
        /// here runs OnNameChanged as well.
        /// </summary>
        private void LoadFromTeacher(Teacher teacher)
        {
            Name = teacher.Name ?? string.Empty;
            FullName = teacher.FullName ?? string.Empty;
            AdditionalInformation = teacher.AdditionalInformation ?? string.Empty;
            Color = TeacherColorService.ResolveChipColor(teacher.Color);
            PersonnelNumber = teacher.PersonnelNumber ?? string.Empty;
            RoleTitle = teacher.RoleTitle ?? string.Empty;
            EmploymentType = teacher.EmploymentType ?? string.Empty;
            EntryDate = teacher.EntryDate;
            ExitDate = teacher.ExitDate;
            // "0.##" drops trailing zeros, so 25.50 shows as "25.5", with the current culture's
            // decimal separator. For German this is "25,5", which TryParseWeeklyHours reads back
            // by swapping the comma.
            WeeklyHoursText = teacher.WeeklyHours?.ToString("0.##") ?? string.Empty;
            Qualifications = teacher.Qualifications ?? string.Empty;
            WorkPhone = teacher.WorkPhone ?? string.Empty;
            WorkEmail = teacher.WorkEmail ?? string.Empty;
        }

        /// <summary>
        /// Name, FullName, AdditionalInformation and Color are written as they are. The optional
        /// text fields are trimmed and stored as null when blank. Dates lose their time part, and
        /// weeklyHours comes already parsed from SaveAsync.
        /// </summary>
        private void ApplyToTeacher(Teacher teacher, decimal? weeklyHours)
        {
            teacher.Name = Name;
            teacher.FullName = FullName;
            teacher.AdditionalInformation = AdditionalInformation;
            teacher.Color = Color;
            teacher.PersonnelNumber = NullIfEmpty(PersonnelNumber);
            teacher.RoleTitle = NullIfEmpty(RoleTitle);
            teacher.EmploymentType = NullIfEmpty(EmploymentType);
            teacher.EntryDate = EntryDate?.Date;
            teacher.ExitDate = ExitDate?.Date;
            teacher.WeeklyHours = weeklyHours;
            teacher.Qualifications = NullIfEmpty(Qualifications);
            teacher.WorkPhone = NullIfEmpty(WorkPhone);
            teacher.WorkEmail = NullIfEmpty(WorkEmail);
        }

        private async Task LoadDocumentsAsync()
        {
            // Without a stored Id there is nothing to query, so pending items and an empty list
            // are left as they are.
            if (_originalTeacher.Id <= 0) return;
            try
            {
                var docs = await _dataServiceProxy.GetTeacherDocumentsAsync(_originalTeacher.Id);
                // Cleared only after the query returns, so the list is not emptied before a failed
                // load. A failure leaves the list and only logs a warning.
                Documents.Clear();
                foreach (var d in docs)
                {
                    Documents.Add(new TeacherDocumentListItem
                    {
                        Id = d.Id,
                        Title = d.Title,
                        FileName = d.FileName,
                        FileSize = d.FileSize,
                        UploadedAt = d.UploadedAt
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Dokumente für Lehrkraft {TeacherId} konnten nicht geladen werden", _originalTeacher.Id);
            }
        }

        private async Task PersistPendingDocumentsAsync()
        {
            // A snapshot list is needed because the loop below removes and inserts items in
            // Documents.
            var pending = Documents.Where(d => d.IsPending).ToList();
            // Also guards against running before the teacher has a stored Id, which would link
            // documents to no teacher.
            if (pending.Count == 0 || _originalTeacher.Id <= 0) return;

            foreach (var item in pending)
            {
                var saved = await _dataServiceProxy.AddTeacherDocumentAsync(new TeacherDocument
                {
                    TeacherId = _originalTeacher.Id,
                    Title = item.Title,
                    FileName = item.FileName,
                    ContentType = "application/pdf",
                    FileSize = item.FileSize,
                    Content = item.PendingContent,
                    UploadedAt = item.UploadedAt
                });

                // Each pending entry is replaced at the same position by a non-pending item built
                // from the saved record. This keeps the order and drops the in-memory bytes.
                int index = Documents.IndexOf(item);
                Documents.RemoveAt(index);
                Documents.Insert(index, new TeacherDocumentListItem
                {
                    Id = saved.Id,
                    Title = saved.Title,
                    FileName = saved.FileName,
                    FileSize = saved.FileSize,
                    UploadedAt = saved.UploadedAt
                });
            }
        }

        /// <summary>
        /// Empty or whitespace input is valid and gives null. Otherwise the number must lie between
        /// 0 and 80, both ends included.
        /// </summary>
        private bool TryParseWeeklyHours(out decimal? weeklyHours, out string error)
        {
            weeklyHours = null;
            error = null;

            if (string.IsNullOrWhiteSpace(WeeklyHoursText)) return true;

            // Commas become dots and parsing uses the invariant culture, so "12,5" reads as 12.5.
            // NumberStyles.Number allows thousands separators, so "1,000" becomes "1.000" and
            // parses as 1.
            if (!decimal.TryParse(WeeklyHoursText.Trim().Replace(',', '.'),
                    NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) ||
                value < 0 || value > 80)
            {
                error = "Wochenstunden bitte als Zahl zwischen 0 und 80 eingeben.";
                return false;
            }

            weeklyHours = value;
            return true;
        }

        /// <summary>
        /// Blank input becomes null, and any other value is trimmed, so optional columns store
        /// either null or trimmed text.
        /// </summary>
        private static string NullIfEmpty(string value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Pre-fills the current title when one exists, and returns the first value trimmed, or
        /// null on cancel or blank input.
        /// </summary>
        private static string PromptForTitle(string current)
        {
            InputDialog dialog = new InputDialog(WindowHelper.GetSafeOwner(), "Neuer Titel der Unterlage:", null);
            if (!string.IsNullOrEmpty(current))
                dialog.InputTextBox.Text = current;

            string[] results = dialog.ShowDialogAndReturnValue();
            string value = results?[0]?.Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
