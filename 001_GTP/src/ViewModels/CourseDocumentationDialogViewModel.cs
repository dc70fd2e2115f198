/*
 * Lets staff keep dated attendance, engagement and observation entries for each child in one
 * offering, and print summaries of them. Initialize fixes the offering and fills the participant
 * list. Each change of the selected child reloads that child's entries through raw SQL on the data
 * service. Picking an entry copies it into the editor form, and the save and delete commands write
 * back by the entry's id. The two print commands read the same table, reduce its rows per child or
 * per offering, and open a print preview.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontAwesome6;
using GTP.Config;
using GTP.Entities;
using GTP.Printer;
using GTP.Services;
using GTP.UI.Services.Proxy;
using GTP.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace GTP.ViewModels
{
    /// <summary>
    /// ViewModel für den Kursdokumentations-Dialog: Erfassung und Auswertung von Teilnahme-, Engagement- und
    /// Beobachtungseinträgen zu den Teilnehmern eines Angebots.
    /// </summary>
    public partial class CourseDocumentationDialogViewModel : ObservableObject
    {
        private readonly IDataServiceProxy _dataService;
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<CourseDocumentationDialogViewModel> _logger;

        /// <summary>
        /// May be null, so every use below goes through a null check.
        /// </summary>
        private Configuration Configuration => _configurationService.Configuration;

        /// <summary>
        /// Shown on both printouts as the licence line.
        /// </summary>
        public string LicenceOwner => Configuration?.LicenceOwner ?? "Nicht lizenziert";

        /// <summary>
        /// Stays null until Initialize runs, so the load and print paths check it before use.
        /// </summary>
        private Offering _offering;

        [ObservableProperty] private bool isBusy;
        [ObservableProperty] private string offeringDisplayName;
        [ObservableProperty] private ObservableCollection<Student> participants = new();
        /// <summary>
        /// Assigning a value runs OnSelectedParticipantChanged, which reloads the entry list and
        /// clears the editor.
        /// </summary>
        [ObservableProperty][NotifyPropertyChangedFor(nameof(HasSelectedParticipant))] private Student selectedParticipant;
        [ObservableProperty] private ObservableCollection<CourseRecordListItem> records = new();
        /// <summary>
        /// Assigning a non-null entry copies it into the editor fields through
        /// OnSelectedRecordChanged.
        /// </summary>
        [ObservableProperty] private CourseRecordListItem selectedRecord;

        // Erfassungsformular (rechts)
        [ObservableProperty] private DateTime editDate = DateTime.Today;
        /// <summary>
        /// Always holds an instance taken from ParticipationOptions, and the lookups below keep it
        /// that way, so the selection object is one of the list's own items.
        /// </summary>
        [ObservableProperty] private CourseRecordScaleOption selectedParticipationOption;
        [ObservableProperty] private CourseRecordScaleOption selectedEngagementOption;
        [ObservableProperty] private string editNote;
        [ObservableProperty] private string recordedByName;
        /// <summary>
        /// Switches the editor title between editing an existing entry and adding a new one.
        /// </summary>
        [ObservableProperty][NotifyPropertyChangedFor(nameof(EditorHeader))] private bool isEditingExisting;

        // Bescheinigungsauswahl
        [ObservableProperty] private DateTime certificateFrom = GetSchoolYearStart();
        /// <summary>
        /// The period runs from the start of the current school year, set by GetSchoolYearStart, to
        /// today.
        /// </summary>
        [ObservableProperty] private DateTime certificateTo = DateTime.Today;

        /// <summary>
        /// Zero means the form holds a new entry. Any other value is the database id that save
        /// updates and delete removes.
        /// </summary>
        private int _editingRecordId;

        /// <summary>
        /// Counts entry loads, so only the latest load may write Records and clear IsBusy.
        /// </summary>
        private int _loadVersion;

        /// <summary>
        /// Bewertungsskalen mit einer Option für "keine Angabe" – die pädagogische Einschätzung ist immer optional,
        /// damit auch reine Beobachtungen ohne Bewertung möglich sind.
        /// </summary>
        public List<CourseRecordScaleOption> ParticipationOptions { get; } = new List<CourseRecordScaleOption>
        {
            new CourseRecordScaleOption { Value = null, Label = "– keine Angabe –" },
            new CourseRecordScaleOption { Value = 1, Label = "1 – regelmäßig" },
            new CourseRecordScaleOption { Value = 2, Label = "2 – unregelmäßig" },
            new CourseRecordScaleOption { Value = 3, Label = "3 – selten" },
        };
        /// <summary>
        /// Works like ParticipationOptions, and its values are written to the Engagement column.
        /// </summary>
        public List<CourseRecordScaleOption> EngagementOptions { get; } = new List<CourseRecordScaleOption>
        {
            new CourseRecordScaleOption { Value = null, Label = "– keine Angabe –" },
            new CourseRecordScaleOption { Value = 1, Label = "1 – sehr engagiert" },
            new CourseRecordScaleOption { Value = 2, Label = "2 – engagiert" },
            new CourseRecordScaleOption { Value = 3, Label = "3 – zurückhaltend" },
        };

        /// <summary>
        /// Dialogfenster, in dem dieses ViewModel angezeigt wird.
        /// </summary>
        public Window DialogWindow { get; set; }

        public bool HasSelectedParticipant => SelectedParticipant != null;

        public string EditorHeader => IsEditingExisting ? "Ausgewählten Eintrag bearbeiten" : "Neuen Eintrag erfassen";

        public CourseDocumentationDialogViewModel(IDataServiceProxy dataService, IConfigurationService configurationService, ILogger<CourseDocumentationDialogViewModel> logger)
        {
            _dataService = dataService;
            _configurationService = configurationService;
            _logger = logger;

            // The form starts at "no entry" for both scales. The author name comes from the value
            // saved on this device, or from the user name if none is saved.
            SelectedParticipationOption = ParticipationOptions[0];
            SelectedEngagementOption = EngagementOptions[0];
            // Vorbelegung aus der Konfiguration (zuletzt verwendeter Name an diesem Gerät)
            RecordedByName = string.IsNullOrWhiteSpace(Configuration?.AttendanceRecordedBy)
                ? Environment.UserName
                : Configuration.AttendanceRecordedBy;
        }

        /// <summary>
        /// Übernimmt das Angebot und lädt dessen Teilnehmer und Einträge.
        /// </summary>
        public void Initialize(Offering offering)
        {
            // Must run before any command can work, because the load and print paths read
            // _offering.
            _offering = offering;
            OfferingDisplayName = FormatOfferingName(offering);

            // Keeps only students with a participation in this offering, sorted by last name and
            // then first name. Students whose Participations is null are left out.
            Participants = new ObservableCollection<Student>(
                _dataService.StudentsCollection
                    .Where(s => s.Participations != null && s.Participations.Any(p => p.OfferingId == offering.Id))
                    .OrderBy(s => s.LastName).ThenBy(s => s.FirstName));

            // This assignment starts the first load. An empty list gives null, and the records are
            // then cleared.
            SelectedParticipant = Participants.FirstOrDefault();
        }

        private static string FormatOfferingName(Offering offering)
        {
            // Falls back to the acronym when the name is blank, and appends the weekday
            // description, giving for example "Chess (Monday)".
            string name = string.IsNullOrWhiteSpace(offering.Name) ? offering.Acronym : offering.Name;
            return name + " (" + EnumHelper.GetDescription(offering.Day) + ")";
        }

        private static DateTime GetSchoolYearStart()
        {
            DateTime today = DateTime.Today;
            // The school year starts on August 1. In March of year Y this returns August 1 of Y−1,
            // and in September of Y it returns August 1 of Y.
            return today.Month >= 8
                   ? new DateTime(today.Year, 8, 1)
                   : new DateTime(today.Year - 1, 8, 1);
        }

        /// <summary>
        /// The task is not awaited. LoadRecordsAsync catches and reports its own errors.
        /// </summary>
        partial void OnSelectedParticipantChanged(Student value) => _ = LoadRecordsAsync();

        private async System.Threading.Tasks.Task LoadRecordsAsync()
        {
            // Resets the form before loading so that no entry id from the previous child stays
            // active for save or delete.
            int version = ++_loadVersion;
            ResetEditor();
            if (SelectedParticipant == null || _offering == null)
            {
                Records = new ObservableCollection<CourseRecordListItem>();
                IsBusy = false;
                return;
            }

            try
            {
                IsBusy = true;
                // Lists the newest entries first, and entries on the same day by descending id, so
                // the latest one is on top.
                var result = await _dataService.ExecuteQueryAsync(
                    "SELECT Id, Date, Participation, Engagement, Note, RecordedBy, RecordedAt FROM CourseRecords WHERE OfferingId = @p0 AND StudentId = @p1 ORDER BY Date DESC, Id DESC",
                    _offering.Id, SelectedParticipant.Id);
                if (version != _loadVersion) return;

                // The list is built first and then assigned as a new collection, so the view gets
                // a single change notification.
                var items = new List<CourseRecordListItem>();
                for (int i = 0; i < result.RowCount; i++)
                {
                    items.Add(new CourseRecordListItem
                    {
                        Id = result.GetValue<int>(i, "Id", 0),
                        Date = ParseDate(result.GetValue<string>(i, "Date", "")),
                        Participation = GetNullableInt(result.GetValue(i, "Participation")),
                        Engagement = GetNullableInt(result.GetValue(i, "Engagement")),
                        Note = result.GetValue<string>(i, "Note", ""),
                        RecordedBy = result.GetValue<string>(i, "RecordedBy", ""),
                        RecordedAtLabel = FormatRecordedAt(result.GetValue<string>(i, "RecordedAt", "")),
                    });
                }
                Records = new ObservableCollection<CourseRecordListItem>(items);
            }
            catch (Exception ex)
            {
                // On failure the previous Records collection stays as it was, and the finally
                // block clears IsBusy.
                _logger.LogError(ex, "Fehler beim Laden der Kursdokumentation für Angebot {OfferingId}", _offering.Id);
                DialogService.ShowError("Die Kursdokumentation konnte nicht geladen werden.\nFalls die Datenbank gerade aktualisiert wurde, starten Sie das Programm bitte einmal neu.\n\n" + ex.Message, DialogWindow);
            }
            finally
            {
                if (version == _loadVersion) IsBusy = false;
            }
        }

        /// <summary>
        /// Returns null for null. Otherwise Convert.ToInt32 accepts any convertible numeric type
        /// the query returns.
        /// </summary>
        private static int? GetNullableInt(object value) => value == null ? null : Convert.ToInt32(value);

        /// <summary>
        /// Dates are stored as text. The time part is dropped, and text that cannot be parsed
        /// becomes today.
        /// </summary>
        private static DateTime ParseDate(string value)
            => DateTime.TryParse(value, out var date) ? date.Date : DateTime.Today;

        /// <summary>
        /// Formats the saved timestamp as "dd.MM.yyyy HH:mm", and gives an empty label when the
        /// text cannot be parsed.
        /// </summary>
        private static string FormatRecordedAt(string value)
            => DateTime.TryParse(value, out var date) ? date.ToString("dd.MM.yyyy HH:mm") : "";

        #region Erfassungsformular

        partial void OnSelectedRecordChanged(CourseRecordListItem value)
        {
            // A null selection comes from NewRecord or from a reload. It is ignored here so the
            // form is not cleared twice or left half-filled.
            if (value == null) return;
            _editingRecordId = value.Id;
            IsEditingExisting = true;
            EditDate = value.Date;
            // A stored value that matches no option falls back to "no entry".
            SelectedParticipationOption = ParticipationOptions.FirstOrDefault(o => o.Value == value.Participation) ?? ParticipationOptions[0];
            SelectedEngagementOption = EngagementOptions.FirstOrDefault(o => o.Value == value.Engagement) ?? EngagementOptions[0];
            EditNote = value.Note;
        }

        [RelayCommand]
        private void NewRecord()
        {
            // Clearing the selection does nothing in OnSelectedRecordChanged, so the explicit
            // reset is what returns the form to new-entry mode.
            SelectedRecord = null;
            ResetEditor();
        }

        /// <summary>
        /// Leaves RecordedByName alone, so the author carries over between entries.
        /// </summary>
        private void ResetEditor()
        {
            _editingRecordId = 0;
            IsEditingExisting = false;
            EditDate = DateTime.Today;
            SelectedParticipationOption = ParticipationOptions[0];
            SelectedEngagementOption = EngagementOptions[0];
            EditNote = "";
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task SaveRecordAsync()
        {
            // Returns without a message when no child is selected.
            if (SelectedParticipant == null) return;

            if (string.IsNullOrWhiteSpace(RecordedByName))
            {
                DialogService.ShowError("Bitte geben Sie den Namen der erfassenden Person an (Feld \"Erfasst von\").", DialogWindow, "Name erforderlich");
                return;
            }
            // Compares whole days only, so any time today is accepted.
            if (EditDate.Date > DateTime.Today)
            {
                DialogService.ShowError("Das Datum darf nicht in der Zukunft liegen.", DialogWindow, "Ungültiges Datum");
                return;
            }
            // Refuses an entry that has no participation value, no engagement value and no note.
            if ((SelectedParticipationOption?.Value == null) && (SelectedEngagementOption?.Value == null)
                && string.IsNullOrWhiteSpace(EditNote))
            {
                DialogService.ShowError("Bitte erfassen Sie mindestens eine Einschätzung oder eine Beobachtung.", DialogWindow, "Eingabe erforderlich");
                return;
            }

            try
            {
                IsBusy = true;
                string recordedBy = RecordedByName.Trim();
                // Both values use the same sortable text format, and the entry date always ends in
                // 00:00:00. The certificate query relies on this for its text range comparison.
                string recordedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string date = EditDate.Date.ToString("yyyy-MM-dd HH:mm:ss");
                // A blank note is stored as NULL, not as an empty string.
                string note = string.IsNullOrWhiteSpace(EditNote) ? null : EditNote.Trim();

                // Id zero inserts a row with RowVersion 1. Any other id updates that row and
                // raises its RowVersion by one.
                if (_editingRecordId == 0)
                {
                    await _dataService.ExecuteCommandAsync(
                        "INSERT INTO CourseRecords (StudentId, OfferingId, Date, Participation, Engagement, Note, RecordedBy, RecordedAt, RowVersion) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, 1)",
                        SelectedParticipant.Id, _offering.Id, date, SelectedParticipationOption?.Value,
                        SelectedEngagementOption?.Value, note, recordedBy, recordedAt);
                }
                else
                {
                    // The update never changes StudentId or OfferingId, so an entry stays with its
                    // child and offering.
                    await _dataService.ExecuteCommandAsync(
                        "UPDATE CourseRecords SET Date = @p0, Participation = @p1, Engagement = @p2, Note = @p3, RecordedBy = @p4, RecordedAt = @p5, RowVersion = RowVersion + 1 WHERE Id = @p6",
                        date, SelectedParticipationOption?.Value, SelectedEngagementOption?.Value,
                        note, recordedBy, recordedAt, _editingRecordId);
                }

                // The author name is saved only after the write has succeeded.
                PersistRecordedByName(recordedBy);
                // IsBusy is cleared before the reload because LoadRecordsAsync sets and clears the
                // flag itself. The reload also resets the form.
                IsBusy = false;
                await LoadRecordsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Speichern eines Kursdokumentations-Eintrags");
                DialogService.ShowError("Der Eintrag konnte nicht gespeichert werden:\n" + ex.Message, DialogWindow);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task DeleteRecordAsync()
        {
            // Works only while an existing entry is loaded into the form.
            if (_editingRecordId == 0) return;

            // Cancelling the confirmation leaves the entry as it is.
            if (!DialogService.ConfirmAction(
                "Möchten Sie den ausgewählten Eintrag wirklich löschen?\n\nDieser Vorgang kann nicht rückgängig gemacht werden.",
                DialogWindow, title: "Eintrag löschen", kind: ConfirmKind.Danger,
                confirmText: "Löschen", cancelText: "Abbrechen",
                icon: EFontAwesomeIcon.Solid_TrashCan))
                return;

            try
            {
                IsBusy = true;
                await _dataService.ExecuteCommandAsync("DELETE FROM CourseRecords WHERE Id = @p0", _editingRecordId);
                IsBusy = false;
                await LoadRecordsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Löschen eines Kursdokumentations-Eintrags");
                DialogService.ShowError("Der Eintrag konnte nicht gelöscht werden:\n" + ex.Message, DialogWindow);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Saves the author as the default for this device. A failure is only logged and never
        /// stops the save that called it.
        /// </summary>
        private void PersistRecordedByName(string name)
        {
            try
            {
                if (Configuration == null || string.IsNullOrWhiteSpace(name)) return;
                // Uses an ordinal comparison, so only a changed name, including a change in letter
                // case, rewrites the configuration.
                if (string.Equals(Configuration.AttendanceRecordedBy, name, StringComparison.Ordinal)) return;
                Configuration.AttendanceRecordedBy = name;
                _configurationService.SaveConfiguration();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Name für die Kursdokumentation konnte nicht gespeichert werden");
            }
        }

        #endregion

        #region Drucken

        [RelayCommand]
        private async System.Threading.Tasks.Task PrintOverviewAsync()
        {
            if (_offering == null) return;
            try
            {
                IsBusy = true;

                // Je Teilnehmer wird nur die letzte Einschätzung (nach Datum) ausgegeben.
                var result = await _dataService.ExecuteQueryAsync(
                    "SELECT StudentId, Date, Participation, Engagement, Note FROM CourseRecords WHERE OfferingId = @p0 ORDER BY Date, Id",
                    _offering.Id);

                // Rows come in ascending date and id order, so each later row overwrites the tuple
                // and the entry keeps the latest values, including nulls, while Count goes up by
                // one. Example: a March row and a May row for one child give Count 2 with the May
                // values.
                var byStudent = new Dictionary<int, (int Count, DateTime Date, int? Participation, int? Engagement, string Note)>();
                for (int i = 0; i < result.RowCount; i++)
                {
                    int studentId = result.GetValue<int>(i, "StudentId", 0);
                    DateTime date = ParseDate(result.GetValue<string>(i, "Date", ""));
                    int? participation = GetNullableInt(result.GetValue(i, "Participation"));
                    int? engagement = GetNullableInt(result.GetValue(i, "Engagement"));
                    string note = result.GetValue<string>(i, "Note", "");

                    int count = byStudent.TryGetValue(studentId, out var existing) ? existing.Count + 1 : 1;
                    byStudent[studentId] = (count, date, participation, engagement, note);
                }

                // Builds one row per current participant, in list order. Entries for students who
                // are no longer participants are dropped, and a participant with no entries gets
                // zero and empty labels.
                var rows = Participants.Select(s =>
                {
                    bool has = byStudent.TryGetValue(s.Id, out var entry);
                    return new CourseRecordOverviewRow
                    {
                        LastName = s.LastName ?? "",
                        FirstName = s.FirstName ?? "",
                        SchoolClass = s.SchoolClass?.Name ?? "-",
                        EntryCount = has ? entry.Count : 0,
                        LastParticipationLabel = has ? CourseRecord.ParticipationLabel(entry.Participation) : "",
                        LastEngagementLabel = has ? CourseRecord.EngagementLabel(entry.Engagement) : "",
                        LastNote = (has && !string.IsNullOrWhiteSpace(entry.Note)) ? $"{entry.Date:dd.MM.yyyy}: {entry.Note}" : "",
                    };
                }).ToList();

                // The teacher's name is included only when the offering has a teacher.
                string subheadline = _offering.Teacher != null
                    ? $"Leitung: {_offering.Teacher.Name} | Stand: {DateTime.Today:dd.MM.yyyy}"
                    : $"Stand: {DateTime.Today:dd.MM.yyyy}";

                // Uses landscape because the overview has many columns for each child.
                var printer = new CourseRecordOverviewPrinter(Configuration, OfferingDisplayName, subheadline, rows, LicenceOwner);
                ShowPrintPreview(printer, GTPOrientation.LANDSCAPE);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Drucken der Kursleistungsübersicht");
                DialogService.ShowError("Fehler beim Drucken:\n" + ex.Message, DialogWindow, "Druckfehler");
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task PrintCertificateAsync()
        {
            // Shows an information message, not an error, when no child has been chosen.
            if (SelectedParticipant == null)
            {
                DialogService.ShowInfo("Bitte wählen Sie zuerst ein Kind aus der Teilnehmerliste aus.", DialogWindow, null, "OK", FontAwesome6.EFontAwesomeIcon.Solid_User);
                return;
            }
            // Compares whole days, so the same date for both ends is a valid one-day period.
            if (CertificateFrom.Date > CertificateTo.Date)
            {
                DialogService.ShowError("Der Beginn des Zeitraums liegt nach dem Ende. Bitte korrigieren Sie die Datumsauswahl.", DialogWindow);
                return;
            }

            try
            {
                IsBusy = true;
                // Both limits are midnight in the stored text format. Saved dates are also
                // midnight, so entries dated on the end day still pass the inclusive upper limit.
                string from = CertificateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss");
                string to = CertificateTo.Date.ToString("yyyy-MM-dd HH:mm:ss");

                var result = await _dataService.ExecuteQueryAsync(
                    "SELECT OfferingId, Date, Participation, Engagement FROM CourseRecords WHERE StudentId = @p0 AND Date >= @p1 AND Date <= @p2 ORDER BY Date, Id",
                    SelectedParticipant.Id, from, to);

                // Covers every offering the child has entries for in the period, not only the
                // current offering.
                var byOffering = new Dictionary<int, (int Count, int? Participation, int? Engagement)>();
                for (int i = 0; i < result.RowCount; i++)
                {
                    int offeringId = result.GetValue<int>(i, "OfferingId", 0);
                    int? participation = GetNullableInt(result.GetValue(i, "Participation"));
                    int? engagement = GetNullableInt(result.GetValue(i, "Engagement"));
                    // A missing key leaves the default tuple (0, null, null). The ?? then keeps
                    // the latest non-null value. Example: rows (1, –), (–, 2), (3, –) give Count
                    // 3, participation 3 and engagement 2.
                    byOffering.TryGetValue(offeringId, out var existing);
                    byOffering[offeringId] = (existing.Count + 1, participation ?? existing.Participation, engagement ?? existing.Engagement);
                }

                var courses = byOffering.Select(kv =>
                {
                    // An offering that is no longer in the collection is printed as "Angebot #id"
                    // with no teacher.
                    var offering = _dataService.OfferingsCollection.FirstOrDefault(o => o.Id == kv.Key);
                    return new CourseCertificateCourseLine
                    {
                        CourseName = offering != null ? FormatOfferingName(offering) : $"Angebot #{kv.Key}",
                        TeacherName = offering?.Teacher?.Name ?? "",
                        EntryCount = kv.Value.Count,
                        ParticipationLabel = CourseRecord.ParticipationLabel(kv.Value.Participation),
                        EngagementLabel = CourseRecord.EngagementLabel(kv.Value.Engagement),
                    };
                }).ToList();

                // Trim removes the stray space when one of the name parts is empty.
                string childName = (SelectedParticipant.FirstName + " " + SelectedParticipant.LastName).Trim();
                var printer = new CourseCertificatePrinter(Configuration, childName, SelectedParticipant.SchoolClass?.Name ?? "",
                                                             CertificateFrom.Date, CertificateTo.Date, courses, LicenceOwner);
                // Uses portrait for the single-child certificate.
                ShowPrintPreview(printer, GTPOrientation.PORTRAIT);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Drucken der Teilnahmebescheinigung");
                DialogService.ShowError("Fehler beim Drucken:\n" + ex.Message, DialogWindow, "Druckfehler");
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ShowPrintPreview(AbstractPrinter printer, GTPOrientation orientation)
        {
            // The service provider is null if the current application is not App, and it is handed
            // to the preview as it is.
            var serviceProvider = (System.Windows.Application.Current as App)?.ServiceProvider;
            // Falls back to WindowHelper for an owner when the dialog window is not set.
            var window = new GTP.DialogWindows.PrintPreviewWindow(printer, orientation, serviceProvider)
            {
                Owner = DialogWindow ?? WindowHelper.GetSafeOwner(),
            };
            // Opens the preview without blocking, so the busy flag clears straight away in the
            // caller's finally block.
            window.Show();
        }

        #endregion

        /// <summary>
        /// Does nothing when DialogWindow is not set.
        /// </summary>
        [RelayCommand]
        private void Close() => DialogWindow?.Close();
    }
}
