/*
 * Shows today's attendance for every child whose class is not marked absent, lets staff set or
 * clear each child's status, and prints the visible list grouped by class. LoadAttendanceAsync
 * deletes entries from earlier days and reads today's entries into a dictionary keyed by student
 * id. It then builds one row per student from the data service's in-memory collection, stores the
 * rows in _allRows and projects them through FilterRows into the bound Rows. Status commands
 * either upsert through SaveStatusAsync or delete directly, then change the same row objects in
 * place, so both collections show the change without a reload. Two dispatcher timers debounce
 * search filtering and the saving of the recorder name, and student or class changes from the data
 * service trigger a reload unless a bulk import is running.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Printer;
using GTP.Services;
using GTPPersistence.Repositories;
using GTP.UI.Services.Proxy;
using GTP.Types;
using GTP.Utils;
using Microsoft.Extensions.Logging;
using FontAwesome6;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace GTP.ViewModels
{
    /// <summary>
    /// ViewModel for the daily attendance (presence/absence/pickup).
    /// Displays every child whose class is not marked absent, enriched with today's
    /// AttendanceEntries row (if any). Status actions persist to AttendanceEntries.
    /// </summary>
    public partial class AttendanceViewModel : ViewModelBase
    {
        public Configuration Configuration => _configurationService.Configuration;
        /// <summary>
        /// Falls back to a fixed German placeholder when there is no configuration; the printer
        /// receives this value.
        /// </summary>
        public string LicenceOwner => Configuration?.LicenceOwner ?? "Nicht lizenziert";

        /// <summary>
        /// Serves both raw SQL against AttendanceEntries and the in-memory StudentsCollection used
        /// to build rows.
        /// </summary>
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<AttendanceViewModel> _logger;
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Restarted on every change of SearchText, so filtering runs once, 300 ms after the last
        /// keystroke.
        /// </summary>
        private readonly DispatcherTimer _searchDebounceTimer;
        /// <summary>
        /// Restarted on every edit of RecordedByName, so the configuration is written once, 600 ms
        /// after typing stops.
        /// </summary>
        private readonly DispatcherTimer _recordedBySaveTimer;

        /// <summary>
        /// All four status commands read SelectedRow in CanEditSelected, so a selection change must
        /// re-evaluate their enabled state.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(MarkPresentCommand))]
        [NotifyCanExecuteChangedFor(nameof(MarkAbsentCommand))]
        [NotifyCanExecuteChangedFor(nameof(MarkPickedUpCommand))]
        [NotifyCanExecuteChangedFor(nameof(ResetStatusCommand))]
        private AttendanceRowItem? _selectedRow;

        /// <summary>
        /// The filtered list bound to the grid; FilterRows replaces it with a new collection
        /// instead of changing its contents.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<AttendanceRowItem> _rows;

        [ObservableProperty]
        private string? _searchText;

        /// <summary>
        /// Always counts _allRows, so the totals ignore the current search filter.
        /// </summary>
        [ObservableProperty]
        private string? _countLabel;

        [ObservableProperty]
        private string? _todayDisplay;

        /// <summary>
        /// Written into every saved entry as RecordedBy; status commands refuse to run while it is
        /// blank.
        /// </summary>
        [ObservableProperty]
        private string? _recordedByName;

        /// <summary>
        /// Full unfiltered list, replaced on every load. Rows holds the same row objects, so
        /// ApplyRowState on a row changes what both collections show.
        /// </summary>
        private ObservableCollection<AttendanceRowItem> _allRows;

        public AttendanceViewModel(IDataServiceProxy unitOfWork,
            ILogger<AttendanceViewModel> logger,
            IConfigurationService configurationService) : base(logger)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;
            _configurationService = configurationService;

            Rows = new ObservableCollection<AttendanceRowItem>();
            _allRows = new ObservableCollection<AttendanceRowItem>();

            // German culture gives the weekday name in German; the value is computed once, at
            // construction.
            TodayDisplay = DateTime.Now.ToString("dddd, dd.MM.yyyy", new System.Globalization.CultureInfo("de-DE"));
            // A configured name wins; otherwise the operating-system user name is used. The save
            // timer does not exist yet at this point, which is why OnRecordedByNameChanged uses
            // null-conditional calls.
            RecordedByName = string.IsNullOrWhiteSpace(Configuration?.AttendanceRecordedBy)
                ? Environment.UserName
                : Configuration.AttendanceRecordedBy;

            _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // Stopping first makes each pause in typing produce exactly one FilterRows call.
            _searchDebounceTimer.Tick += (s, e) =>
            {
                _searchDebounceTimer.Stop();
                FilterRows();
            };

            _recordedBySaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _recordedBySaveTimer.Tick += (s, e) =>
            {
                _recordedBySaveTimer.Stop();
                PersistRecordedByName();
            };

            // A weak subscription, so the data service's event list does not keep this view model
            // alive.
            WeakEventManager<IDataServiceProxy, EntityTypeChangedEventArgs>.AddHandler(
                _dataServiceProxy, nameof(IDataServiceProxy.EntityTypeChanged), OnEntityTypeChanged);
        }

        /// <summary>
        /// The constructor loads nothing; this must be awaited once before the list has any rows.
        /// </summary>
        public async Task InitializeAsync()
        {
            await ExecuteWithLoadingAsync(LoadAttendanceAsync, "Anwesenheiten werden geladen...");
        }

        /// <summary>
        /// Returns early when there is no configuration, when the trimmed name is blank or when it
        /// equals the stored value. The comparison is ordinal, so a change of case alone is still
        /// saved. Failures are only logged as warnings.
        /// </summary>
        private void PersistRecordedByName()
        {
            try
            {
                if (_configurationService?.Configuration == null)
                    return;

                var name = (RecordedByName ?? "").Trim();
                if (string.IsNullOrWhiteSpace(name))
                    return;

                if (string.Equals(_configurationService.Configuration.AttendanceRecordedBy, name, StringComparison.Ordinal))
                    return;

                _configurationService.Configuration.AttendanceRecordedBy = name;
                _configurationService.SaveConfiguration();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Name fuer Anwesenheitserfassung konnte nicht gespeichert werden");
            }
        }

        [RelayCommand]
        private async Task RefreshAttendanceAsync()
        {
            // Clearing the search starts the debounce timer, so after the load's own FilterRows
            // the list is filtered once more 300 ms later, with the same result.
            SearchText = "";
            await ExecuteWithLoadingAsync(LoadAttendanceAsync, "Anwesenheiten werden aktualisiert...");
        }

        /// <summary>
        /// IsLoading comes from the base class; OnLoadingStateChanged re-raises CanExecute when it
        /// flips, so editing is blocked during any load or save.
        /// </summary>
        private bool CanEditSelected() => SelectedRow != null && !IsLoading;

        [RelayCommand(CanExecute = nameof(CanEditSelected))]
        private async Task MarkPresentAsync()
        {
            // Captured before any await so that a selection change while saving cannot redirect
            // the write to another child.
            var row = SelectedRow;
            if (row == null || !ValidateRecordedBy())
                return;

            // Present always clears the reason and stamps the current time as HH:mm.
            await ExecuteWithLoadingAsync(
                () => SaveStatusAsync(new[] { row }, AttendanceStatus.Present, "", DateTime.Now.ToString("HH:mm")),
                "Status wird gespeichert...");
        }

        [RelayCommand(CanExecute = nameof(CanEditSelected))]
        private async Task MarkAbsentAsync()
        {
            var row = SelectedRow;
            if (row == null || !ValidateRecordedBy())
                return;

            // The dialog is prefilled with the row's current reason and time, or with the current
            // time when the row has none.
            var dialog = new AttendanceStatusDialog(Application.Current.MainWindow,
                "Abwesend melden",
                $"Grund für die Abwesenheit von {row.StudentName} (optional):",
                row.Reason,
                string.IsNullOrWhiteSpace(row.EventTime) ? DateTime.Now.ToString("HH:mm") : row.EventTime);

            // Cancelling or closing the dialog leaves the entry unchanged.
            if (dialog.ShowDialog() != true)
                return;

            await ExecuteWithLoadingAsync(
                () => SaveStatusAsync(new[] { row }, AttendanceStatus.Absent, dialog.Reason, dialog.EventTime),
                "Status wird gespeichert...");
        }

        [RelayCommand(CanExecute = nameof(CanEditSelected))]
        private async Task MarkPickedUpAsync()
        {
            var row = SelectedRow;
            if (row == null || !ValidateRecordedBy())
                return;

            var dialog = new AttendanceStatusDialog(Application.Current.MainWindow,
                "Abholung erfassen",
                $"Abholung von {row.StudentName}: Grund (optional) und Uhrzeit:",
                row.Reason,
                string.IsNullOrWhiteSpace(row.EventTime) ? DateTime.Now.ToString("HH:mm") : row.EventTime);

            if (dialog.ShowDialog() != true)
                return;

            // Pickup always gets a time: a blank dialog value becomes the current time. Absent
            // keeps a blank time, which SaveStatusAsync stores as NULL.
            var eventTime = string.IsNullOrWhiteSpace(dialog.EventTime) ? DateTime.Now.ToString("HH:mm") : dialog.EventTime;

            await ExecuteWithLoadingAsync(
                () => SaveStatusAsync(new[] { row }, AttendanceStatus.PickedUp, dialog.Reason, eventTime),
                "Status wird gespeichert...");
        }

        [RelayCommand(CanExecute = nameof(CanEditSelected))]
        private async Task ResetStatusAsync()
        {
            // No recorder check here, because a reset writes no RecordedBy value.
            var row = SelectedRow;
            if (row == null)
                return;

            await ExecuteWithLoadingAsync(async () =>
            {
                try
                {
                    await Task.Delay(100);

                    // Removes only this child's entry for today; entries of other children and
                    // dates stay.
                    await _dataServiceProxy.ExecuteCommandAsync(
                        "DELETE FROM AttendanceEntries WHERE StudentId = @p0 AND Date = @p1",
                        row.StudentId, TodayDateValue());

                    // A null status makes the row show "Nicht erfasst" again without reloading the
                    // list.
                    ApplyRowState(row, null, "", "", "", null);
                    UpdateCountLabel();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Fehler beim Zurücksetzen des Anwesenheitsstatus");
                    DialogService.ShowError("Der Status konnte nicht zurückgesetzt werden:\n" + ex.Message);
                }
            }, "Status wird zurückgesetzt...");
        }

        [RelayCommand]
        private void Print()
        {
            try
            {
                // Uses Rows, so the printout and its summary respect the current search filter,
                // unlike CountLabel.
                var visibleRows = Rows.ToList();

                // Rows keep their load order (last name, then first name) inside each group,
                // because GroupBy preserves element order. Children without a class fall into the
                // "-" group.
                var classGroups = visibleRows
                    .GroupBy(r => r.SchoolClass)
                    .OrderBy(g => g.Key)
                    .Select(g => new AttendanceClassPrintGroup
                    {
                        ClassName = g.Key,
                        Children = g.Select(r => new AttendanceChildPrintRow
                        {
                            FirstName = r.FirstName,
                            LastName = r.LastName,
                            StatusLabel = r.StatusLabel,
                            EventTime = r.EventTime,
                            Reason = r.Reason,
                            RecordedBy = r.RecordedBy,
                            RecordedAtLabel = r.RecordedAtLabel
                        }).ToList()
                    }).ToList();

                var summary = new AttendancePrintSummary
                {
                    Total = visibleRows.Count,
                    Present = visibleRows.Count(r => r.Status == AttendanceStatus.Present),
                    Absent = visibleRows.Count(r => r.Status == AttendanceStatus.Absent),
                    PickedUp = visibleRows.Count(r => r.Status == AttendanceStatus.PickedUp),
                    Unrecorded = visibleRows.Count(r => r.Status == null)
                };

                // The preview window is shown modelessly; printing itself happens from that
                // window.
                var printer = new AttendanceListPrinter(Configuration, classGroups, summary, LicenceOwner);
                var serviceProvider = (Application.Current as App)?.ServiceProvider;
                var previewWindow = new PrintPreviewWindow(printer, GTPOrientation.PORTRAIT, serviceProvider)
                {
                    Owner = WindowHelper.GetSafeOwner()
                };
                previewWindow.Show();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Drucken der Anwesenheitsliste");
                DialogService.ShowError("Fehler beim Drucken:\n" + ex.Message, "Druckfehler");
            }
        }

        [RelayCommand]
        private async Task ResetAllAttendanceAsync()
        {
            // Counted before the delete, from the rows that currently have a status; the
            // confirmation, log and success message all report this number.
            var recordedCount = _allRows.Count(r => r.Status != null);
            var confirmed = DialogService.Confirm(
                $"Möchten Sie die Anwesenheiten wirklich zurücksetzen?\n\n" +
                $"Diese Aktion wird:\n" +
                $"• Alle Anwesenheitseinträge entfernen (aktuell {recordedCount} erfasste Kinder)\n" +
                $"• Die Liste neu mit den aktuell vorhandenen Kindern und Klassen aufbauen\n" +
                $"• Alle Kinder wieder auf \"Nicht erfasst\" setzen\n" +
                $"• Auch die Anzeige im Kollegiums-Dashboard leeren\n\n" +
                $"Dieser Vorgang kann nicht rückgängig gemacht werden.",
                "Anwesenheiten zurücksetzen",
                "Ja, zurücksetzen", "Abbrechen");

            // Nothing is deleted unless the user confirms.
            if (!confirmed)
                return;

            await ExecuteWithLoadingAsync(async () =>
            {
                try
                {
                    await Task.Delay(100);

                    // Clear the entire AttendanceEntries table, so attendance
                    // is recorded from a fresh start.
                    await _dataServiceProxy.ExecuteCommandAsync(
                        "DELETE FROM AttendanceEntries");

                    // Rebuild the list now, so it immediately reflects the
                    // current set of children/classes in the database.
                    await LoadAttendanceAsync();

                    // LoadAttendanceAsync catches its own errors, so this message is also logged
                    // when the reload failed after the delete succeeded.
                    _logger.LogInformation("Anwesenheiten wurden zurückgesetzt (Tabelle geleert, {Count} Einträge entfernt)", recordedCount);

                    DialogService.ShowSuccess(
                        $"Die Anwesenheiten wurden zurückgesetzt ({recordedCount} Einträge entfernt).\n" +
                        $"Die Liste wurde neu mit den aktuell vorhandenen Kindern aufgebaut.",
                        "Anwesenheiten zurückgesetzt");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Fehler beim Zurücksetzen aller Anwesenheiten");
                    DialogService.ShowError("Die Anwesenheiten konnten nicht zurückgesetzt werden:\n" + ex.Message);
                }
            }, "Anwesenheiten werden zurückgesetzt...");
        }

        [RelayCommand]
        private async Task MarkAllVisiblePresentAsync()
        {
            if (!ValidateRecordedBy())
                return;

            // Only visible rows without a status are targeted; existing Absent or PickedUp entries
            // are never overwritten.
            var targets = Rows.Where(r => r.Status == null).ToList();
            if (targets.Count == 0)
            {
                DialogService.ShowInfo("Alle angezeigten Kinder haben bereits einen Status für heute.");
                return;
            }

            // Any number of targets is accepted, because SaveStatusAsync splits them into batches
            // of 50.
            await ExecuteWithLoadingAsync(
                () => SaveStatusAsync(targets, AttendanceStatus.Present, "", DateTime.Now.ToString("HH:mm")),
                $"{targets.Count} Kinder werden als anwesend markiert...");
        }

        #region Loading & Persistence

        /// <summary>
        /// Called by initialization, refresh, reset-all and the entity-change handler. It catches
        /// every failure itself and reports it in a dialog, so callers never see an exception.
        /// </summary>
        private async Task LoadAttendanceAsync()
        {
            try
            {
                // Computed once, so the cleanup delete and the select use the same date string
                // even if the load runs across midnight.
                var todayValue = TodayDateValue();

                await Task.Delay(100); // allow UI to update

                // AttendanceEntries ist eine reine Tageserfassung. Eintraege vorheriger
                // Tage werden nicht mehr benoetigt und werden deshalb beim Laden entfernt.
                try
                {
                    // A failed cleanup only logs a warning; today's entries are still loaded.
                    await _dataServiceProxy.ExecuteCommandAsync(
                        "DELETE FROM AttendanceEntries WHERE Date < @p0",
                        todayValue);
                }
                catch (Exception deleteEx)
                {
                    _logger.LogWarning(deleteEx, "Alte Anwesenheitseinträge konnten nicht entfernt werden");
                }

                // Matches by equality against the same formatted string that SaveStatusAsync
                // writes.
                var entriesResult = await _dataServiceProxy.ExecuteQueryAsync(
                    "SELECT StudentId, Status, EventTime, Reason, RecordedBy, RecordedAt FROM AttendanceEntries WHERE Date = @p0",
                    todayValue);

                // Indexer assignment means a duplicate student id keeps its last row instead of
                // throwing.
                var entriesByStudentId = new System.Collections.Generic.Dictionary<int, (AttendanceStatus status, string eventTime, string reason, string recordedBy, string recordedAt)>();
                for (var i = 0; i < entriesResult.RowCount; i++)
                {
                    var studentId = entriesResult.GetValue<int>(i, "StudentId");
                    // Status is stored as its integer value; a value with no named member shows as
                    // "Nicht erfasst" through StatusLabel.
                    var status = (AttendanceStatus)entriesResult.GetValue<int>(i, "Status");
                    entriesByStudentId[studentId] = (
                        status,
                        entriesResult.GetValue<string>(i, "EventTime"),
                        entriesResult.GetValue<string>(i, "Reason"),
                        entriesResult.GetValue<string>(i, "RecordedBy"),
                        entriesResult.GetValue<string>(i, "RecordedAt"));
                }

                // Rows are built on the UI thread because they become bound collections and
                // StudentsCollection is read there.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Children without any class are kept; only classes flagged Absent are
                    // excluded. A missing class name sorts first.
                    var rows = _dataServiceProxy.StudentsCollection
                        .Where(s => s.SchoolClass == null || !s.SchoolClass.Absent)
                        .OrderBy(s => s.SchoolClass?.Name)
                        .ThenBy(s => s.LastName)
                        .ThenBy(s => s.FirstName)
                        .Select(CreateRow)
                        .ToList();

                    foreach (var row in rows)
                    {
                        // Students with no entry today keep the state that CreateRow gave them.
                        if (entriesByStudentId.TryGetValue(row.StudentId, out var entry))
                        {
                            ApplyRowState(row, entry.status, entry.eventTime, entry.reason, entry.recordedBy, ParseRecordedAt(entry.recordedAt));
                        }
                    }

                    // Both collections are replaced, so the previous row objects and any selection
                    // of them are dropped.
                    _allRows = new ObservableCollection<AttendanceRowItem>(rows);
                    FilterRows();
                }, DispatcherPriority.DataBind);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Laden der Anwesenheiten");
                DialogService.ShowError("Die Anwesenheiten konnten nicht geladen werden.\n" +
                                       "Falls die Datenbank gerade aktualisiert wurde, starten Sie das Programm bitte einmal neu.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Trimming keeps a missing last or first name from leaving a stray space. A child without
        /// a class shows "-", which Print also uses as a group name.
        /// </summary>
        private static AttendanceRowItem CreateRow(Student student) => new AttendanceRowItem
        {
            StudentId = student.Id,
            StudentName = (student.FirstName + " " + student.LastName).Trim(),
            FirstName = student.FirstName ?? "",
            LastName = student.LastName ?? "",
            SchoolClass = student.SchoolClass?.Name ?? "-"
        };

        /// <summary>
        /// Callers run ValidateRecordedBy first, so RecordedByName is not blank here. Every row
        /// receives the same status, reason, time, recorder and timestamp.
        /// </summary>
        private async Task SaveStatusAsync(System.Collections.Generic.IReadOnlyList<AttendanceRowItem> rows, AttendanceStatus status, string reason, string eventTime)
        {
            try
            {
                var recordedBy = RecordedByName.Trim();
                var recordedAt = DateTime.Now;
                // Stored as text; ParseRecordedAt turns it back into a time on the next load.
                var recordedAtValue = recordedAt.ToString("yyyy-MM-dd HH:mm:ss");
                var todayValue = TodayDateValue();

                // Saves the recorder name right away instead of waiting for the debounce timer.
                PersistRecordedByName();

                await Task.Delay(100);

                // Upsert the attendance entries via the unique constraint on (StudentId, Date).
                foreach (var batch in rows.Chunk(50))
                {
                    // RowVersion starts at 1 on insert; the conflict clause below adds 1 on every
                    // later update of the same child and day.
                    var sb = new StringBuilder("INSERT INTO AttendanceEntries (StudentId, Date, Status, EventTime, Reason, RecordedBy, RecordedAt, RowVersion) VALUES ");
                    var parameters = new System.Collections.Generic.List<object>();

                    for (var i = 0; i < batch.Length; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        // Each row uses seven consecutive parameters, so pIdx is 7 × i; the third
                        // row (i = 2) uses @p14 to @p20. A full batch of 50 rows binds 350
                        // parameters.
                        var pIdx = parameters.Count;
                        sb.Append($"(@p{pIdx}, @p{pIdx + 1}, @p{pIdx + 2}, @p{pIdx + 3}, @p{pIdx + 4}, @p{pIdx + 5}, @p{pIdx + 6}, 1)");
                        parameters.Add(batch[i].StudentId);
                        parameters.Add(todayValue);
                        parameters.Add((int)status);
                        // Blank time and reason are stored as NULL and come back as empty strings
                        // through ApplyRowState.
                        parameters.Add(string.IsNullOrWhiteSpace(eventTime) ? null : eventTime);
                        parameters.Add(string.IsNullOrWhiteSpace(reason) ? null : reason);
                        parameters.Add(recordedBy);
                        parameters.Add(recordedAtValue);
                    }

                    // An existing entry for the same child and day is overwritten, which makes
                    // repeated marking an update rather than a duplicate.
                    sb.Append(" ON CONFLICT(StudentId, Date) DO UPDATE SET Status = excluded.Status, EventTime = excluded.EventTime, Reason = excluded.Reason, RecordedBy = excluded.RecordedBy, RecordedAt = excluded.RecordedAt, RowVersion = RowVersion + 1");

                    await _dataServiceProxy.ExecuteCommandAsync(sb.ToString(), parameters.ToArray());
                }

                // The rows change only after every batch has run, so a failure leaves them showing
                // their previous state.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    foreach (var row in rows)
                    {
                        // Shows the time exactly as passed, so an absence saved without a time
                        // shows an empty time column.
                        ApplyRowState(row, status, eventTime, reason, recordedBy, recordedAt);
                    }
                    UpdateCountLabel();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Speichern des Anwesenheitsstatus");
                DialogService.ShowError("Der Status konnte nicht gespeichert werden:\n" + ex.Message);
            }
        }

        /// <summary>
        /// The single place that sets a row's display state: a null status means "not recorded",
        /// and null strings become empty strings so bindings and search never see null.
        /// </summary>
        private static void ApplyRowState(AttendanceRowItem row, AttendanceStatus? status, string eventTime, string reason, string recordedBy, DateTime? recordedAt)
        {
            row.Status = status;
            row.StatusLabel = StatusLabel(status);
            row.EventTime = eventTime ?? "";
            row.Reason = reason ?? "";
            row.RecordedBy = recordedBy ?? "";
            // A stored time of 14:05 shows as "14:05 Uhr"; no timestamp gives an empty label.
            row.RecordedAtLabel = recordedAt.HasValue ? recordedAt.Value.ToString("HH:mm 'Uhr'") : "";
        }

        /// <summary>
        /// Any value other than the three known statuses, including null, shows as "Nicht erfasst".
        /// </summary>
        private static string StatusLabel(AttendanceStatus? status) => status switch
        {
            AttendanceStatus.Present => "Anwesend",
            AttendanceStatus.Absent => "Abwesend",
            AttendanceStatus.PickedUp => "Abgeholt",
            _ => "Nicht erfasst"
        };

        /// <summary>
        /// Null or unparseable text gives null, which ApplyRowState turns into an empty label.
        /// </summary>
        private static DateTime? ParseRecordedAt(string value) => DateTime.TryParse(value, out var parsed) ? parsed : null;

        private static string TodayDateValue() => DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss");

        #endregion

        #region Helpers

        /// <summary>
        /// Shows an error dialog and blocks the command while the name is blank or whitespace.
        /// </summary>
        private bool ValidateRecordedBy()
        {
            if (string.IsNullOrWhiteSpace(RecordedByName))
            {
                DialogService.ShowError("Bitte geben Sie zuerst den Namen der Lehrkraft ein (Feld \"Erfasst von\" in der Symbolleiste).", "Name erforderlich");
                return false;
            }

            return true;
        }

        private void FilterRows()
        {
            // A null or whitespace search shows every row.
            var query = (SearchText ?? "").Trim();

            System.Collections.Generic.List<AttendanceRowItem> filtered;
            if (string.IsNullOrWhiteSpace(query))
            {
                filtered = _allRows.ToList();
            }
            else
            {
                // Matches the name, class or status label, ignoring case; "abgeholt" finds every
                // picked-up child.
                filtered = _allRows.Where(r =>
                    (r.StudentName ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)
                    || (r.SchoolClass ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)
                    || (r.StatusLabel ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Replacing the collection raises Rows' change notification, so the grid rebinds to
            // the new list.
            Rows = new ObservableCollection<AttendanceRowItem>(filtered);
            UpdateCountLabel();
        }

        private void UpdateCountLabel()
        {
            // Counts come from _allRows, so they stay the same while a search filter is active.
            var present = _allRows.Count(r => r.Status == AttendanceStatus.Present);
            var absent = _allRows.Count(r => r.Status == AttendanceStatus.Absent);
            var pickedUp = _allRows.Count(r => r.Status == AttendanceStatus.PickedUp);
            var unset = _allRows.Count(r => r.Status == null);

            CountLabel = $"{_allRows.Count} Kinder | {present} anwesend | {absent} abwesend | {pickedUp} abgeholt | {unset} nicht erfasst";
        }

        /// <summary>
        /// Raised by the data service for any entity type; only student and class changes affect
        /// this list.
        /// </summary>
        private void OnEntityTypeChanged(object sender, EntityTypeChangedEventArgs e)
        {
            // Skips reloads during a bulk import, which would otherwise reload once for each
            // imported entity.
            if (_dataServiceProxy.IsBulkImporting)
                return;

            // Reload when a student or a class is added / updated / removed
            if (e.EntityType == typeof(Student) || e.EntityType == typeof(SchoolClass))
            {
                // Fire-and-forget on the dispatcher; LoadAttendanceAsync handles its own errors,
                // and no loading overlay is shown for this reload.
                Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await LoadAttendanceAsync();
                });
            }
        }

        /// <summary>
        /// Called by the base class when IsLoading changes; without it the status buttons would
        /// stay in their old enabled state.
        /// </summary>
        protected override void OnLoadingStateChanged(bool isLoading)
        {
            // CanExecute of the status commands depends on IsLoading as well
            MarkPresentCommand.NotifyCanExecuteChanged();
            MarkAbsentCommand.NotifyCanExecuteChanged();
            MarkPickedUpCommand.NotifyCanExecuteChanged();
            ResetStatusCommand.NotifyCanExecuteChanged();
        }

        partial void OnSearchTextChanged(string? value)
        {
            _searchDebounceTimer.Stop();
            // Stopping and restarting pushes the next filter run 300 ms past the latest change.
            _searchDebounceTimer.Start();
        }

        partial void OnRecordedByNameChanged(string? value)
        {
            // Null-conditional because the constructor assigns RecordedByName before this timer is
            // created.
            _recordedBySaveTimer?.Stop();
            _recordedBySaveTimer?.Start();
        }

        #endregion
    }
}
