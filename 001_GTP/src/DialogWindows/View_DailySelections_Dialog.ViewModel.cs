/*
 * Builds a weekly overview of short-notice offerings by loading the offerings with their stats and
 * the daily selections from the online parent app client, plus all local students, and joining
 * each selection to a student through a normalized registration code. The resulting items go into
 * five weekday collections, and the students who still owe a selection today drive the counts and
 * the status text. LoadDataAsync must run before printing, because the print command reads only
 * the private lists that a load fills. Any failed load clears those lists and the columns. Closing
 * a participant dialog that reports a change triggers a full reload.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Printer;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.Types;
using Microsoft.Extensions.Logging;
using Color = System.Windows.Media.Color;

namespace GTP.DialogWindows
{
    public partial class ViewDailySelectionsDialogViewModel : ObservableObject
    {
        private readonly IDataService _dataService;
        private readonly OnlineParentAppApiClient _apiClient;
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<ViewDailySelectionsDialogViewModel> _logger;
        /// <summary>
        /// Reads through to the configuration service on every access rather than keeping its own
        /// copy.
        /// </summary>
        private Configuration Configuration => _configurationService.Configuration;

        /// <summary>
        /// Set by whoever shows the dialog. It is the owner of the child dialogs and the print
        /// preview, and it is what Close closes; while it is null, those windows have no owner and
        /// Close does nothing.
        /// </summary>
        public Window? DialogWindow { get; set; }

        /// <summary>
        /// The five weekday collections are replaced as a whole on each load, never changed in
        /// place, so a binding sees one property change per column.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DailySelectionOfferingItem> monday = new();

        [ObservableProperty]
        private ObservableCollection<DailySelectionOfferingItem> tuesday = new();

        [ObservableProperty]
        private ObservableCollection<DailySelectionOfferingItem> wednesday = new();

        [ObservableProperty]
        private ObservableCollection<DailySelectionOfferingItem> thursday = new();

        [ObservableProperty]
        private ObservableCollection<DailySelectionOfferingItem> friday = new();

        [ObservableProperty]
        private int totalOfferingsCount;

        [ObservableProperty]
        private int totalSelectionsCount;

        /// <summary>
        /// The number of students expected to choose today; CompletedSelectionsCount is derived
        /// from it by subtracting the missing count.
        /// </summary>
        [ObservableProperty]
        private int requiredSelectionsCount;

        [ObservableProperty]
        private int completedSelectionsCount;

        [ObservableProperty]
        private int missingSelectionsCount;

        /// <summary>
        /// The brush and status text are computed properties without backing fields, so they only
        /// refresh in the view because this hook raises their change notifications whenever the
        /// missing count changes.
        /// </summary>
        partial void OnMissingSelectionsCountChanged(int value)
        {
            OnPropertyChanged(nameof(MissingSelectionsBrush));
            OnPropertyChanged(nameof(MissingSelectionsStatusText));
        }

        /// <summary>
        /// Creates a new brush on every read, with one colour for any missing selections and
        /// another for none.
        /// </summary>
        public Brush MissingSelectionsBrush => MissingSelectionsCount > 0
            ? new SolidColorBrush(Color.FromRgb(255, 152, 0))
            : new SolidColorBrush(Color.FromRgb(76, 175, 80));

        /// <summary>
        /// For example, a missing count of 3 yields "3 Kinder haben noch nicht gewählt".
        /// </summary>
        public string MissingSelectionsStatusText => MissingSelectionsCount > 0
            ? $"{MissingSelectionsCount} Kinder haben noch nicht gewählt"
            : "Alle wahlberechtigten Kinder haben gewählt";

        [ObservableProperty]
        private string todayDisplay;

        [ObservableProperty]
        private string serverUrl;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private string errorMessage;

        /// <summary>
        /// Raised both when a load fails and when no offerings are published.
        /// </summary>
        [ObservableProperty]
        private bool hasError;

        /// <summary>
        /// Each header reads the clock and appends " (heute)" only to the current weekday's name.
        /// </summary>
        public string MondayHeaderText => GetDayHeaderText(0, "Montag");
        public string TuesdayHeaderText => GetDayHeaderText(1, "Dienstag");
        public string WednesdayHeaderText => GetDayHeaderText(2, "Mittwoch");
        public string ThursdayHeaderText => GetDayHeaderText(3, "Donnerstag");
        public string FridayHeaderText => GetDayHeaderText(4, "Freitag");

        /// <summary>
        /// On Saturday and Sunday the day index is -1, so all five flags are false.
        /// </summary>
        public bool IsMondayToday => GetTodayDayIndex() == 0;
        public bool IsTuesdayToday => GetTodayDayIndex() == 1;
        public bool IsWednesdayToday => GetTodayDayIndex() == 2;
        public bool IsThursdayToday => GetTodayDayIndex() == 3;
        public bool IsFridayToday => GetTodayDayIndex() == 4;

        /// <summary>
        /// Flat list of every loaded item, kept for printing; the weekday collections only hold
        /// items whose day is 0 to 4.
        /// </summary>
        private List<DailySelectionOfferingItem> _allItems = new();
        /// <summary>
        /// Today's students without a selection, filled by LoadDataAsync and passed to the
        /// printout.
        /// </summary>
        private List<DailySelectionMissingParticipantItem> _missingParticipants = new();

        public ViewDailySelectionsDialogViewModel(
            IDataService dataService,
            OnlineParentAppApiClient apiClient,
            IConfigurationService configurationService,
            ILogger<ViewDailySelectionsDialogViewModel> logger)
        {
            _dataService = dataService;
            _apiClient = apiClient;
            _configurationService = configurationService;
            _logger = logger;

            // Falls back to a fixed default base when no URL is configured. The trailing slash
            // makes "tageswahl" a new path segment, so a base ending in "online" becomes
            // "online/tageswahl".
            var baseUrl = Configuration.OnlineParentAppUrl ?? "https://parentportal.example/online";
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            ServerUrl = baseUrl + "tageswahl";
            // Uses German culture so the output is the weekday name followed by a two-digit day, a
            // two-digit month and the year, separated by dots.
            TodayDisplay = DateTime.Now.ToString("dddd, dd.MM.yyyy", new System.Globalization.CultureInfo("de-DE"));
        }

        public async Task LoadDataAsync()
        {
            try
            {
                // Error state is reset first so an error from an earlier attempt does not stay
                // visible after a successful reload.
                IsLoading = true;
                HasError = false;
                ErrorMessage = string.Empty;

                _logger.LogInformation("Lade Tageswahl-Übersicht");

                // The three fetches run one after another; an exception in any of them skips all
                // remaining steps and goes to the catch blocks.
                var offerings = await _apiClient.GetAdHocOfferingsWithStatsAsync();
                var selections = await _apiClient.GetDailySelectionsAsync();
                var students = await _dataService.GetAllStudentsAsync();
                // Students without a code are skipped. Codes are normalized so that "ab 12" and
                // "AB12" share the key "AB12", and when two students normalize to the same code,
                // only the first is kept.
                var studentsByCode = students
                    .Where(s => !string.IsNullOrWhiteSpace(s.OnlineRegistrationCode))
                    .GroupBy(s => NormalizeCode(s.OnlineRegistrationCode))
                    .ToDictionary(g => g.Key, g => g.First());

                var selectionsByOffering = selections
                    .GroupBy(s => s.OfferingExternalId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // -1 on weekends, so no item is marked as today.
                var todayIndex = GetTodayDayIndex();
                var items = new List<DailySelectionOfferingItem>();

                // Sorting by day, start time and acronym here gives each weekday column
                // chronological order, because the later filtering per day keeps this order.
                foreach (var offering in offerings
                    .OrderBy(s => s.DayOfWeek)
                    .ThenBy(s => s.StartTime)
                    .ThenBy(s => s.Acronym))
                {
                    var item = new DailySelectionOfferingItem
                    {
                        Stat = offering,
                        IsToday = offering.DayOfWeek == todayIndex
                    };

                    // Offerings without any selection keep their participant list untouched.
                    if (selectionsByOffering.TryGetValue(offering.ExternalId, out var offeringSelections))
                    {
                        foreach (var selection in offeringSelections)
                        {
                            // When no student matches, student stays null and the placeholders
                            // below are used, so an unmatched selection is still listed, showing
                            // its raw code.
                            studentsByCode.TryGetValue(NormalizeCode(selection.StudentCode), out var student);
                            item.Participants.Add(new DailySelectionParticipantItem
                            {
                                FirstName = student?.FirstName ?? "Unbekannt",
                                LastName = student?.LastName ?? "(Code " + selection.StudentCode + ")",
                                ClassName = student?.SchoolClass?.Name ?? "-",
                                SelectedAt = selection.SelectedAt,
                                StudentCode = selection.StudentCode
                            });
                        }

                        // The sorted result is assigned back, so participants appear by class,
                        // then last name, then first name.
                        item.Participants = item.Participants
                            .OrderBy(p => p.ClassName)
                            .ThenBy(p => p.LastName)
                            .ThenBy(p => p.FirstName)
                            .ToList();
                    }

                    items.Add(item);
                }

                _allItems = items;
                // Built from every returned selection, whatever its offering, so a selection for
                // any offering counts as having chosen.
                var selectedCodes = selections
                    .Where(s => !string.IsNullOrWhiteSpace(s.StudentCode))
                    .Select(s => NormalizeCode(s.StudentCode))
                    .ToHashSet();
                var studentsWhoChooseToday = GetStudentsExpectedToChooseToday(students, todayIndex);
                // Missing students are the expected ones whose normalized code has no selection;
                // for example, 20 expected with 17 matched codes leaves 3 missing.
                _missingParticipants = studentsWhoChooseToday
                    .Where(student => !selectedCodes.Contains(NormalizeCode(student.OnlineRegistrationCode)))
                    .Select(student => new DailySelectionMissingParticipantItem
                    {
                        FirstName = student.FirstName,
                        LastName = student.LastName,
                        ClassName = student.SchoolClass?.Name ?? "-"
                    })
                    .OrderBy(p => p.ClassName)
                    .ThenBy(p => p.LastName)
                    .ThenBy(p => p.FirstName)
                    .ToList();

                // Items are assigned to columns by DayOfWeek; an item with any other value still
                // counts in the totals and the printout but appears in no column.
                Monday = new ObservableCollection<DailySelectionOfferingItem>(items.Where(i => i.Stat.DayOfWeek == 0));
                Tuesday = new ObservableCollection<DailySelectionOfferingItem>(items.Where(i => i.Stat.DayOfWeek == 1));
                Wednesday = new ObservableCollection<DailySelectionOfferingItem>(items.Where(i => i.Stat.DayOfWeek == 2));
                Thursday = new ObservableCollection<DailySelectionOfferingItem>(items.Where(i => i.Stat.DayOfWeek == 3));
                Friday = new ObservableCollection<DailySelectionOfferingItem>(items.Where(i => i.Stat.DayOfWeek == 4));

                TotalOfferingsCount = items.Count;
                // Counts raw selections, including those whose code matched no student.
                TotalSelectionsCount = selections.Count;
                RequiredSelectionsCount = studentsWhoChooseToday.Count;
                MissingSelectionsCount = _missingParticipants.Count;
                // Clamped at zero. Because missing students are a subset of the expected ones,
                // this is normally 20 - 3 = 17 for the example above.
                CompletedSelectionsCount = Math.Max(0, RequiredSelectionsCount - MissingSelectionsCount);

                // An empty offering list is shown through the error panel as a hint, but the load
                // still counts as completed and logs normally.
                if (items.Count == 0)
                {
                    ErrorMessage = "Es sind aktuell keine Tagesangebote online veröffentlicht.\n\n" +
                                   "Bitte veröffentlichen Sie zuerst Tagesangebote über den Reiter 'Tagesangebote'.";
                    HasError = true;
                }

                _logger.LogInformation("Tageswahl geladen: {Offerings} Angebote, {Selections} Anmeldungen",
                    items.Count, selections.Count);
            }
            catch (HttpRequestException httpEx)
            {
                _logger.LogError(httpEx, "Verbindungsfehler beim Laden der Tageswahl");

                // Shows the configured base URL, not ServerUrl with its appended segment, and
                // "unbekannt" when none is set.
                var serverUrlDisplay = Configuration.OnlineParentAppUrl ?? "unbekannt";
                HasError = true;
                ErrorMessage = "Server nicht erreichbar\n\n" +
                               "Der Online-Server ist nicht erreichbar:\n" +
                               $"{serverUrlDisplay}\n\n" +
                               "Bitte prüfen Sie:\n" +
                               "• Ist die Server-URL korrekt?\n" +
                               "• Läuft der Server?\n" +
                               "• Ist die Netzwerkverbindung aktiv?";
                // Clearing prevents data from an earlier successful load from being shown next to
                // the error.
                ClearAllCells();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Laden der Tageswahl");
                // Any other failure shows the exception message and also clears all data.
                ErrorMessage = "Fehler beim Laden der Daten:\n\n" + ex.Message;
                HasError = true;
                ClearAllCells();
            }
            finally
            {
                // Runs on success and on both failure paths, so the loading indicator always turns
                // off.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Resets the lists, columns and three of the counts; TotalOfferingsCount and
        /// TotalSelectionsCount keep their previous values. Setting the missing count to zero also
        /// switches the brush and text to the all-chosen state.
        /// </summary>
        private void ClearAllCells()
        {
            _allItems = new List<DailySelectionOfferingItem>();
            _missingParticipants = new List<DailySelectionMissingParticipantItem>();
            Monday = new ObservableCollection<DailySelectionOfferingItem>();
            Tuesday = new ObservableCollection<DailySelectionOfferingItem>();
            Wednesday = new ObservableCollection<DailySelectionOfferingItem>();
            Thursday = new ObservableCollection<DailySelectionOfferingItem>();
            Friday = new ObservableCollection<DailySelectionOfferingItem>();
            RequiredSelectionsCount = 0;
            CompletedSelectionsCount = 0;
            MissingSelectionsCount = 0;
        }

        /// <summary>
        /// Returns the students who have a registration code and at least one after-school
        /// participation whose offering is on today's Day, sorted like the participant lists. The
        /// cast maps the index onto Day by numeric value, and a weekend index returns an empty
        /// list, which makes the required count zero.
        /// </summary>
        private static List<Student> GetStudentsExpectedToChooseToday(IEnumerable<Student> students, int todayDayIndex)
        {
            if (todayDayIndex < 0) return new List<Student>();
            var today = (Day)todayDayIndex;
            return students
                .Where(student => !string.IsNullOrWhiteSpace(student.OnlineRegistrationCode))
                .Where(student => student.Participations.Any(participation =>
                    participation.Offering != null &&
                    participation.Offering.Day == today &&
                    participation.Offering.OfferingType == OfferingType.AG))
                .OrderBy(student => student.SchoolClass?.Name)
                .ThenBy(student => student.LastName)
                .ThenBy(student => student.FirstName)
                .ToList();
        }

        /// <summary>
        /// Null becomes empty, letters are uppercased invariantly and only plain spaces are
        /// removed, so " ab 12 " becomes "AB12".
        /// </summary>
        private static string NormalizeCode(string code)
        {
            return (code ?? string.Empty).ToUpperInvariant().Replace(" ", "");
        }

        /// <summary>
        /// Uses the local clock and the DayOfWeek enum, so the result does not depend on culture;
        /// Monday to Friday map to 0 to 4.
        /// </summary>
        private static int GetTodayDayIndex()
        {
            return DateTime.Now.DayOfWeek switch
            {
                DayOfWeek.Monday => 0,
                DayOfWeek.Tuesday => 1,
                DayOfWeek.Wednesday => 2,
                DayOfWeek.Thursday => 3,
                DayOfWeek.Friday => 4,
                _ => -1
            };
        }

        private static string GetDayHeaderText(int dayIndex, string dayName)
        {
            return GetTodayDayIndex() == dayIndex ? dayName + " (heute)" : dayName;
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            await LoadDataAsync();
        }

        [RelayCommand]
        private void PrintParticipantLists()
        {
            try
            {
                // Today's items are printed even when they have no participants.
                var todayItems = _allItems.Where(i => i.IsToday).ToList();
                // When nothing is offered today, for example on a weekend, every item that has
                // participants on any day is printed instead.
                if (todayItems.Count == 0)
                {
                    todayItems = _allItems
                        .Where(item => item.Participants.Count > 0)
                        .ToList();
                }

                if (todayItems.Count == 0)
                {
                    DialogService.ShowInfo(
                        "Es gibt keine Tagesangebote mit Anmeldungen zum Drucken.",
                        DialogWindow,
                        "Keine Daten");
                    return;
                }

                var printGroups = todayItems.Select(i => new AdHocOfferingPrintGroup
                {
                    Acronym = i.Stat.Acronym,
                    Name = i.Stat.Name,
                    TimeRange = i.TimeRange == "-" ? null : i.TimeRange,
                    Room = i.Stat.Room,
                    TeacherName = i.Stat.TeacherName,
                    Participants = i.Participants.Select(p => new AdHocOfferingPrintParticipant
                    {
                        FirstName = p.FirstName,
                        LastName = p.LastName,
                        ClassName = p.ClassName,
                        SelectedAt = p.SelectedAt
                    }).ToList()
                }).ToList();

                // Always today's missing list, even when the fallback printed other days.
                var missingParticipants = _missingParticipants.Select(p => new AdHocMissingSelectionPrintParticipant
                {
                    FirstName = p.FirstName,
                    LastName = p.LastName,
                    ClassName = p.ClassName
                }).ToList();

                var printer = new AdHocOfferingListPrinter(
                    Configuration,
                    printGroups,
                    Configuration?.LicenceOwner ?? "",
                    missingParticipants);
                // The modal preview blocks this dialog until it is closed.
                new PrintPreviewWindow(printer, GTPOrientation.PORTRAIT) { Owner = DialogWindow }.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Drucken der Tageswahl-Teilnehmerlisten");
                DialogService.ShowError("Fehler beim Drucken:\n" + ex.Message, DialogWindow, "Fehler");
            }
        }

        [RelayCommand]
        private async Task OpenParticipantsAsync(DailySelectionOfferingItem? item)
        {
            // The command parameter can be null when nothing is bound, in which case nothing
            // opens.
            if (item == null) return;
            var dialog = new ViewDailySelectionParticipantsDialog(item, _apiClient) { Owner = DialogWindow };
            dialog.ShowDialog();
            // A reload only happens when the participant dialog reports a change, and it replaces
            // every column.
            if (dialog.Changed)
            {
                await LoadDataAsync();
            }
        }

        [RelayCommand]
        private void Close()
        {
            DialogWindow?.Close();
        }
    }
}
