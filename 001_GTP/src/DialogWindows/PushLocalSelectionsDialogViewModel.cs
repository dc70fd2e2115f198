/*
 * Drives a dialog that lists students who have an online registration code, lets staff filter and
 * select them, and sends each selected student's public offering IDs to the parent portal as that
 * student's selection. LoadDataAsync must run first. It reads all students locally, fetches
 * existing parent selections from the API to mark which codes already have wishes, and builds the
 * items. Changes to an item's IsSelected recompute the counters, and the partial change hooks turn
 * those counters into CanPush, the hints and the warning text. PushAsync sends the selection, logs
 * the outcome, and either shows the result and closes the window or re-enables closing after a
 * failure.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Entities;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Windows;

namespace GTP.DialogWindows
{
    public partial class PushLocalSelectionsDialogViewModel : ObservableObject
    {
        private readonly IDataService _dataService;
        private readonly OnlineParentAppApiClient _apiClient;
        private readonly ILogger<PushLocalSelectionsDialogViewModel> _logger;

        /// <summary>
        /// ApplyFilter replaces this collection rather than editing it. Selection state lives on
        /// the shared item objects, so a tick survives a change of search text.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<PushStudentItem> filteredItems = new();

        [ObservableProperty]
        private bool isPushing;

        [ObservableProperty]
        private ObservableCollection<string> logMessages = new();

        /// <summary>
        /// Stays null until a push starts.
        /// </summary>
        [ObservableProperty]
        private string progressText;

        /// <summary>
        /// Cleared while a push runs and set back only on failure, because on success the window
        /// closes instead.
        /// </summary>
        [ObservableProperty]
        private bool canClose = true;

        [ObservableProperty]
        private string searchText = string.Empty;

        [ObservableProperty]
        private int studentsWithCodeCount;

        [ObservableProperty]
        private int selectedForPushCount;

        [ObservableProperty]
        private int selectedWithAssignmentsCount;

        [ObservableProperty]
        private int selectedWithExistingWishesCount;

        /// <summary>
        /// The explicit confirmation: without it CanPush stays false and PushAsync returns without
        /// doing anything.
        /// </summary>
        [ObservableProperty]
        private bool understoodOverwrite;

        public System.Windows.Window? DialogWindow { get; set; }

        /// <summary>
        /// Every student with a code, whatever the search text; counters and the push work from
        /// this list, not from FilteredItems, so selected children hidden by a filter are still
        /// sent.
        /// </summary>
        private readonly List<PushStudentItem> _allItems = new();
        /// <summary>
        /// Trimmed codes that already have a parent selection on the server, compared ignoring
        /// case; it must be filled before CreateItem runs, since each item's existing-wish flag and
        /// status text come from it.
        /// </summary>
        private HashSet<string> _existingParentCodes = new(StringComparer.OrdinalIgnoreCase);

        public bool CanChangeOptions => !IsPushing;

        /// <summary>
        /// Computed with no setter, so the hooks for IsPushing, StudentsWithCodeCount,
        /// SelectedForPushCount and UnderstoodOverwrite raise its change notice.
        /// </summary>
        public bool CanPush =>
            !IsPushing &&
            SelectedForPushCount > 0 &&
            UnderstoodOverwrite;

        public bool ShowNoCodesHint => StudentsWithCodeCount == 0;

        public bool ShowNoSelectionHint =>
            StudentsWithCodeCount > 0 && SelectedForPushCount == 0;

        /// <summary>
        /// Picks one of three texts: nothing selected, selected without existing wishes, or some
        /// replacing wishes; for example, 5 selected with 2 existing gives the third text naming 5
        /// and 2.
        /// </summary>
        public string WarningDetailText
        {
            get
            {
                if (SelectedForPushCount == 0)
                {
                    return "Bitte wählen Sie die Kinder aus, deren Wochenplan Sie übertragen möchten. " +
                           "Standardmäßig ist niemand ausgewählt.";
                }

                if (SelectedWithExistingWishesCount == 0)
                {
                    return $"Für {SelectedForPushCount} ausgewählte(s) Kind(er) wird der Wochenplan aus Ihrer " +
                           "Kinderliste auf den Server geschrieben.";
                }

                return $"Für {SelectedForPushCount} ausgewählte(s) Kind(er) wird der Wochenplan übertragen. " +
                       $"Bei {SelectedWithExistingWishesCount} davon werden vorhandene Elternwünsche " +
                       "unwiderruflich ersetzt.";
            }
        }

        public PushLocalSelectionsDialogViewModel(
            IDataService dataService,
            OnlineParentAppApiClient apiClient,
            ILogger<PushLocalSelectionsDialogViewModel> logger)
        {
            _dataService = dataService;
            _apiClient = apiClient;
            _logger = logger;
        }

        public async Task LoadDataAsync()
        {
            try
            {
                _logger.LogInformation("Lade Vorschau für das Übertragen lokaler Zuweisungen");

                // Students whose code is null, empty or whitespace are left out; the list is
                // sorted by class name, then last and first name.
                var allStudents = (await _dataService.GetAllStudentsAsync()).ToList();
                var studentsWithCode = allStudents
                    .Where(s => !string.IsNullOrWhiteSpace(s.OnlineRegistrationCode))
                    .OrderBy(s => s.SchoolClass?.Name)
                    .ThenBy(s => s.LastName)
                    .ThenBy(s => s.FirstName)
                    .ToList();

                // A null result counts as no existing selections, and entries with a blank code
                // are dropped.
                var existingSelections = await _apiClient.GetParentSelectionsAsync();
                _existingParentCodes = new HashSet<string>(
                    (existingSelections ?? new List<ParentSelectionDto>())
                        .Where(s => !string.IsNullOrWhiteSpace(s.StudentCode))
                        .Select(s => s.StudentCode.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                _allItems.Clear();
                foreach (var student in studentsWithCode)
                {
                    var item = CreateItem(student);
                    // This subscription is what makes a checkbox tick recompute the counters.
                    item.PropertyChanged += OnItemPropertyChanged;
                    _allItems.Add(item);
                }

                // Zero here turns on ShowNoCodesHint through the change hook.
                StudentsWithCodeCount = _allItems.Count;

                // Every item starts unselected, so right after loading the selection counters are
                // all zero.
                ApplyFilter();
                UpdateSelectedCount();
            }
            catch (Exception ex)
            {
                // A failure in either the local or the server read is logged and shown rather than
                // thrown, so the dialog stays open.
                _logger.LogError(ex, "Fehler beim Laden der Vorschau für lokale Zuweisungen");
                DialogService.ShowError(
                    $"Die Übersicht konnte nicht geladen werden:\n{ex.Message}",
                    DialogWindow,
                    "Fehler");
            }
        }

        [RelayCommand]
        private void SelectAll()
        {
            // Only the visible items change; items hidden by the search keep their selection.
            foreach (var item in FilteredItems)
            {
                item.IsSelected = true;
            }

            UpdateSelectedCount();
        }

        [RelayCommand]
        private void SelectNone()
        {
            foreach (var item in FilteredItems)
            {
                item.IsSelected = false;
            }

            UpdateSelectedCount();
        }

        [RelayCommand]
        private void ClearSearch()
        {
            SearchText = string.Empty;
        }

        [RelayCommand]
        private async Task PushAsync()
        {
            // Read from _allItems, so selected children outside the current filter are included.
            var selectedItems = _allItems.Where(i => i.IsSelected).ToList();

            if (selectedItems.Count == 0)
            {
                DialogService.ShowInfo(
                    "Bitte wählen Sie mindestens ein Kind zum Übertragen aus.",
                    DialogWindow,
                    "Keine Auswahl");
                return;
            }

            // Gate for the overwrite confirmation, even if the command is invoked while CanPush is
            // false.
            if (!UnderstoodOverwrite)
                return;

            // Set before the await so CanPush and CanChangeOptions become false and the Close
            // command is ignored while the request runs.
            IsPushing = true;
            CanClose = false;
            LogMessages.Clear();

            try
            {
                // The summary lines below use counters that UpdateSelectedCount derived from this
                // same selection.
                var selections = selectedItems.Select(ToSelectionDto).ToList();

                _logger.LogInformation(
                    "Übertrage lokale Zuweisungen für {Count} ausgewählte Kinder",
                    selections.Count);

                AddLogMessage("Lokale Zuweisungen werden auf den Server geschrieben…");
                AddLogMessage($"Ausgewählte Kinder: {SelectedForPushCount}");
                AddLogMessage($"Davon mit öffentlichen Zuweisungen: {SelectedWithAssignmentsCount}");
                AddLogMessage($"Davon mit vorhandenen Elternwünschen: {SelectedWithExistingWishesCount}");
                AddLogMessage(string.Empty);
                ProgressText = "Übertrage Zuweisungen…";

                // The result reports Saved, split into Created and Updated, plus Skipped for codes
                // the server did not accept.
                var pushResult = await _apiClient.PushLocalSelectionsAsync(selections);

                if (pushResult.Success)
                {
                    AddLogMessage("Übertragung abgeschlossen.");
                    AddLogMessage($"Gespeichert: {pushResult.Saved}  (neu: {pushResult.Created}, ersetzt: {pushResult.Updated})");

                    if (pushResult.Skipped > 0)
                    {
                        AddLogMessage($"Übersprungen (ungültiger Code): {pushResult.Skipped}");
                    }

                    ProgressText = "Abgeschlossen";

                    // On success IsPushing and CanClose are not reset because the window closes.
                    // The modal result dialog appears only while the owner window is still loaded.
                    if (DialogWindow != null && DialogWindow.IsLoaded)
                    {
                        var resultDialog = new PushSelectionsResultDialog(
                            pushResult.Saved,
                            pushResult.Created,
                            pushResult.Updated,
                            pushResult.Skipped,
                            selectedItems.Count)
                        {
                            Owner = DialogWindow
                        };
                        resultDialog.ShowDialog();
                    }

                    DialogWindow?.Close();
                }
                else
                {
                    AddLogMessage("Die Übertragung ist fehlgeschlagen.");
                    AddLogMessage(pushResult.Message);
                    DialogService.ShowError(pushResult.Message, DialogWindow, "Fehler");
                    // Reset so the user can retry or close after a failed push.
                    IsPushing = false;
                    CanClose = true;
                }
            }
            catch (Exception ex)
            {
                // Also catches exceptions thrown while building the DTOs, not only errors from the
                // request.
                _logger.LogError(ex, "Unerwarteter Fehler beim Übertragen lokaler Zuweisungen");
                AddLogMessage(ex.Message);
                DialogService.ShowError(
                    $"Fehler beim Übertragen:\n{ex.Message}",
                    DialogWindow,
                    "Fehler");
                IsPushing = false;
                CanClose = true;
            }
        }

        [RelayCommand]
        private void Close()
        {
            // Ignored during a push so the window cannot close mid-request.
            if (IsPushing)
                return;

            DialogWindow?.Close();
        }

        private PushStudentItem CreateItem(Student student)
        {
            var offeringIds = GetPublicOfferingIds(student);
            // The null-forgiving operator relies on LoadDataAsync passing only students with a
            // non-blank code; trimming matches the trimmed server codes in _existingParentCodes.
            var code = student.OnlineRegistrationCode!.Trim();
            var hasExistingParent = _existingParentCodes.Contains(code);
            string statusMessage;

            // Four status cases. For example, a student with no public offerings whose code is
            // already on the server gets the clearing message, because an empty list is still sent
            // and replaces the parent's choice.
            if (offeringIds.Count == 0 && hasExistingParent)
            {
                statusMessage = "Keine öffentlichen Angebote – vorhandene Elternwahl wird geleert";
            }
            else if (offeringIds.Count == 0)
            {
                statusMessage = "Keine öffentlichen Angebote – Online-Wahl wird leer";
            }
            else if (hasExistingParent)
            {
                statusMessage = $"{offeringIds.Count} Angebot(e) – überschreibt vorhandene Elternwünsche";
            }
            else
            {
                statusMessage = $"{offeringIds.Count} Angebot(e) bereit zum Übertragen";
            }

            // Items start unselected, so nothing is pushed unless staff tick it, as the warning
            // text says.
            return new PushStudentItem
            {
                Student = student,
                StudentCode = code,
                PublicOfferingIds = offeringIds,
                HasExistingParentSelection = hasExistingParent,
                IsSelected = false,
                StatusMessage = statusMessage
            };
        }

        /// <summary>
        /// Only participations whose Offering is present and public count, and duplicate IDs
        /// collapse; two participations in offering 7 give [7].
        /// </summary>
        private static List<int> GetPublicOfferingIds(Student student)
        {
            var participations = student.Participations ?? new List<Participation>();
            return participations
                .Where(p => p.Offering != null && p.Offering.IsPublic)
                .Select(p => p.OfferingId)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// The code is trimmed and upper-cased invariantly before sending; a null offering list
        /// becomes empty, which sends an empty selection for that code.
        /// </summary>
        private static ParentSelectionDto ToSelectionDto(PushStudentItem item)
        {
            return new ParentSelectionDto
            {
                StudentCode = item.StudentCode.Trim().ToUpperInvariant(),
                SelectedOfferingIds = item.PublicOfferingIds ?? new List<int>()
            };
        }

        /// <summary>
        /// A blank search shows all items; otherwise the trimmed text is matched.
        /// </summary>
        private void ApplyFilter()
        {
            IEnumerable<PushStudentItem> source = _allItems;

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var needle = SearchText.Trim();
                source = source.Where(i => MatchesSearch(i, needle));
            }

            FilteredItems = new ObservableCollection<PushStudentItem>(source);
        }

        /// <summary>
        /// Case-insensitive substring match on first name, last name, both name orders joined by a
        /// space, class name, code and status text. For example, "Müller Anna" matches through the
        /// last-then-first form, and "überschreibt" narrows the list to children with existing
        /// wishes.
        /// </summary>
        private static bool MatchesSearch(PushStudentItem item, string needle)
        {
            var student = item.Student;
            if (student.FirstName?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (student.LastName?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if ($"{student.FirstName} {student.LastName}".IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if ($"{student.LastName} {student.FirstName}".IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (student.SchoolClass?.Name?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (item.StudentCode?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return item.StatusMessage?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only selection changes affect the counters.
            if (e.PropertyName == nameof(PushStudentItem.IsSelected))
            {
                UpdateSelectedCount();
            }
        }

        private void UpdateSelectedCount()
        {
            // Counts over all items, not just the visible ones, so the totals and warning reflect
            // what PushAsync will actually send.
            var selected = _allItems.Where(i => i.IsSelected).ToList();
            SelectedForPushCount = selected.Count;
            SelectedWithAssignmentsCount = selected.Count(i => i.OfferingsCount > 0);
            SelectedWithExistingWishesCount = selected.Count(i => i.HasExistingParentSelection);
        }

        private void AddLogMessage(string message)
        {
            // Marshals the add onto the UI thread synchronously, since the view binds to
            // LogMessages.
            Application.Current.Dispatcher.Invoke(() => LogMessages.Add(message));
        }

        /// <summary>
        /// The generated change hooks raise notices for the computed properties that depend on each
        /// field, because those have no backing field of their own.
        /// </summary>
        partial void OnIsPushingChanged(bool value)
        {
            OnPropertyChanged(nameof(CanChangeOptions));
            OnPropertyChanged(nameof(CanPush));
        }

        partial void OnSearchTextChanged(string value)
        {
            ApplyFilter();
        }

        /// <summary>
        /// The count of students with a code feeds both hints and CanPush.
        /// </summary>
        partial void OnStudentsWithCodeCountChanged(int value)
        {
            OnPropertyChanged(nameof(CanPush));
            OnPropertyChanged(nameof(ShowNoCodesHint));
            OnPropertyChanged(nameof(ShowNoSelectionHint));
        }

        partial void OnSelectedForPushCountChanged(int value)
        {
            OnPropertyChanged(nameof(CanPush));
            OnPropertyChanged(nameof(ShowNoSelectionHint));
            OnPropertyChanged(nameof(WarningDetailText));
        }

        /// <summary>
        /// The existing-wishes count only alters which warning text is shown.
        /// </summary>
        partial void OnSelectedWithExistingWishesCountChanged(int value)
        {
            OnPropertyChanged(nameof(WarningDetailText));
        }

        partial void OnUnderstoodOverwriteChanged(bool value)
        {
            OnPropertyChanged(nameof(CanPush));
        }
    }
}
