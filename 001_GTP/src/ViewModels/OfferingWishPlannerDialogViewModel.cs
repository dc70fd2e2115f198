/*
 * Plans afternoon activity groups for one weekday by loading children, offerings, parent wish
 * selections and stored participations, then caching per-offering counts and the set of (child,
 * offering) assignments. RebuildDayOfferings turns the cached offerings of the selected day into
 * cards. Assigning a card to SelectedOffering runs OnSelectedOfferingChanged, which rebuilds the
 * first-wish and second/third-wish child lists. A move goes through ApplyAsync: it asks for
 * confirmation, replaces the child's same-day participations with the target one in the data
 * service, reloads the counts and rebuilds the cards with the target selected. LoadAsync must run
 * first, because all rebuilds read the cached dictionaries it fills.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FontAwesome6;
using GTP.Config;
using GTP.Entities;
using GTP.Helpers;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.Types;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media;

namespace GTP.ViewModels
{
    /// <summary>
    /// Umplanen von AG-Wünschen je Wochentag:
    /// links die AGs, rechts die Erst- sowie die Zweit-/Dritt-Wünscher der gewählten AG.
    /// Fragt vor jeder Änderung nach.
    /// </summary>
    public partial class OfferingWishPlannerDialogViewModel : ObservableObject
    {
        private readonly IDataService _dataService;
        private readonly OnlineParentAppApiClient _apiClient;
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<OfferingWishPlannerDialogViewModel> _logger;

        /// <summary>Fenster — wird im Code-behind gesetzt.</summary>
        public Window? DialogWindow { get; set; }

        /// <summary>true, wenn die Planung Zuweisungen geändert hat.</summary>
        public bool AssignmentsChanged { get; private set; }

        /// <summary>
        /// true, sobald die Übersicht einmal geladen wurde (auch wenn der
        /// Schalter aus ist).
        /// Beim bloßen Umschalten des Wochentages NICHT neu setzen.
        /// </summary>
        public bool HasLoaded { get; private set; }

        /// <summary>
        /// Students from the last load; ApplyAsync looks children up here by id, and
        /// RebuildChildLists matches them by registration code.
        /// </summary>
        private List<Student> _students = new();
        /// <summary>
        /// Offerings keyed by id, one entry per id. Other offering types stay in here too, so every
        /// filter on it also checks the type.
        /// </summary>
        private Dictionary<int, OfferingWishInfo> _offeringsById = new();
        /// <summary>
        /// Parent selections from the online app; each one gives first-wish ids and separate
        /// second- and third-wish id lists.
        /// </summary>
        private List<ParentSelectionDto> _selections = new();
        private Dictionary<int, int> _localCounts = new();   // aktuelle Teilnehmerzahl je AG
        /// <summary>
        /// How often each offering id appears in any selection's first-wish ids, built by CountIds;
        /// offerings nobody chose are absent and read as 0.
        /// </summary>
        private Dictionary<int, int> _onlineFirstCounts = new();
        /// <summary>
        /// Stored (child, offering) pairs limited to known offerings of the activity type; rebuilt
        /// together with _localCounts so the two always match.
        /// </summary>
        private HashSet<(int StudentId, int OfferingId)> _localAssignments = new();

        /// <summary>Auswahl am Wochentag.</summary>
        [ObservableProperty] private Day selectedDay;

        /// <summary>Die gewählte AG.</summary>
        [ObservableProperty] private PlannerOfferingCard? selectedOffering;

        /// <summary>Die AGs des gewählten Wochentages mit ihrer aktuellen Belegung.</summary>
        [ObservableProperty] private ObservableCollection<PlannerOfferingCard> dayOfferings = new();

        /// <summary>Kinder mit der gewählten AG als Erstwunsch.</summary>
        [ObservableProperty] private ObservableCollection<PlannerFirstWishRow> firstWishChildren = new();

        /// <summary>Kinder mit der gewählten AG als Zweit-/Drittwunsch (rechts).</summary>
        [ObservableProperty] private ObservableCollection<PlannerAltWishRow> altWishChildren = new();

        /// <summary>Wochentag-Auswahl für den Editor.</summary>
        public IReadOnlyList<DayChoice> DayChoices { get; } = OfferingWishPlanner.WeekDays.Select(d => new DayChoice(d)).ToList();

        /// <summary>Lädt… blendet die Eingabe aus.</summary>
        [ObservableProperty] private bool isBusy = true;
        /// <summary>
        /// Bottom status line, set after loading and after each successful move.
        /// </summary>
        [ObservableProperty] private string statusText = "";
        [ObservableProperty] private string selectedOfferingTitle = "—";

        /// <summary>Ist die Ranking-Einstellung aus, bleiben die Kinderlisten leer.</summary>
        [ObservableProperty] private bool rankingEnabled;

        /// <summary>
        /// Number of rows in FirstWishChildren; the collections are replaced, not filled, so the
        /// counts are kept in separate properties.
        /// </summary>
        [ObservableProperty] private int firstWishCount;
        [ObservableProperty] private int altWishCount;

        /// <summary>Konstruktor</summary>
        public OfferingWishPlannerDialogViewModel(
            IDataService dataService,
            OnlineParentAppApiClient apiClient,
            IConfigurationService configurationService,
            ILogger<OfferingWishPlannerDialogViewModel> logger)
        {
            _dataService = dataService;
            _apiClient = apiClient;
            _configurationService = configurationService;
            _logger = logger;
        }

        /// <summary>Lädt Kinder, AGs, Wünsche und die lokale Belegung.</summary>
        public async Task LoadAsync()
        {
            IsBusy = true;
            StatusText = "Wünsche werden geladen…";
            // Awaiting the short delay returns control to the dispatcher, so the busy state and
            // text can show before the loads start.
            await Task.Delay(50);

            try
            {
                // Read again on each load, so Refresh picks up a changed setting; when it is off,
                // no data is loaded and the offering cache is emptied, so no cards remain.
                RankingEnabled = _configurationService.Configuration.OnlineAllowAgWishRanking;
                if (!RankingEnabled)
                {
                    _offeringsById = new Dictionary<int, OfferingWishInfo>();
                    RebuildDayOfferings();
                    StatusText = "Der Schalter „AG-Wünsche 2 und 3“ ist aus. Diese Ansicht ist dann leer.";
                    HasLoaded = true;
                    return;
                }

                var studentsTask = _dataService.GetAllStudentsAsync();
                var offeringsTask = _dataService.GetAllOfferingsAsync();
                var selectionsTask = _apiClient.GetParentSelectionsAsync();
                var partsTask = _dataService.GetAllParticipationsAsync();
                // The four reads run at once; if any of them throws, WhenAll rethrows and the
                // catch below reports it, leaving the caches unchanged.
                await Task.WhenAll(studentsTask, offeringsTask, selectionsTask, partsTask);

                // A null result becomes an empty list, so later lookups never have to check for
                // null.
                _students = studentsTask.Result?.ToList() ?? Enumerable.Empty<Student>().ToList();
                var offerings = (offeringsTask.Result ?? Enumerable.Empty<Offering>()).ToList();
                // Null entries are dropped, and with duplicate ids the first offering wins, e.g.
                // two entries with id 4 produce a single dictionary entry.
                _offeringsById = offerings
                    .Where(o => o != null)
                    .GroupBy(o => o.Id)
                    .ToDictionary(g => g.Key, g => OnlineSelectionStatusDialogViewModel.ToOfferingWishInfo(g.First()));
                _selections = selectionsTask.Result ?? new List<ParentSelectionDto>();
                // Ids of 0 or below are skipped in CountIds. Example: selections with first wishes
                // [3, 7] and [3] give {3: 2, 7: 1}.
                _onlineFirstCounts = CountIds(_selections.SelectMany(s => s.SelectedOfferingIds ?? new List<int>()));
                // Must come after _offeringsById is filled, because ApplyLocalCounts ignores
                // participations whose offering is not in it.
                ApplyLocalCounts(partsTask.Result);

                // Cards are built only after counts and assignments are ready, since every card
                // copies its numbers from them.
                RebuildDayOfferings();
                StatusText = $"{DayOfferings.Count} AG(s) am {OfferingWishPlanner.DayName(SelectedDay)}.";
                HasLoaded = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AG-Wünsche umplanen: Laden fehlgeschlagen");
                // HasLoaded stays false on failure, so only a successful or switched-off load
                // marks the view as loaded.
                DialogService.ShowError("Die Wünsche konnten nicht geladen werden:\n" + ex.Message, DialogWindow, "Fehler");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Reloads everything, including the ranking setting and the parent selections.
        /// </summary>
        [RelayCommand]
        private async Task RefreshAsync() => await LoadAsync();

        [RelayCommand]
        private void Close() => DialogWindow?.Close();

        [RelayCommand]
        private async Task MoveToAsync(WishMoveRequest? request)
        {
            // Rows with no applicable target pass offering id 0, so such requests end here.
            if (request == null || request.TargetOfferingId <= 0)
                return;

            await ApplyAsync(request.StudentId, request.TargetOfferingId, request.WishRank, request.FromLabel);
        }

        [RelayCommand]
        private async Task PullInAsync(PlannerAltWishRow? row)
        {
            if (row == null || SelectedOffering == null)
                return;

            // Pulls a second- or third-wish child into the currently selected group; the label of
            // the child's first-wish offering is shown as where the child comes from.
            await ApplyAsync(row.StudentId, SelectedOffering.Offering.Id, row.WishRank, row.CurrentFirstLabel);
        }

        private async Task ApplyAsync(int studentId, int targetOfferingId, int wishRank, string? fromLabel)
        {
            // The target comes from the cache of the last load; an id missing there means the
            // offering no longer exists.
            if (!_offeringsById.TryGetValue(targetOfferingId, out var target))
            {
                DialogService.ShowInfo("Dieses Angebot gibt es in der Kinderliste nicht mehr.", DialogWindow, "Hinweis");
                return;
            }

            var student = _students.FirstOrDefault(s => s.Id == studentId);
            if (student == null)
                return;

            // Planned count after the move. If the child already sits in the target, the count
            // stays the same, e.g. 5 stays 5; otherwise 5 becomes 6.
            var currentCount = _localCounts.GetValueOrDefault(targetOfferingId);
            var afterCount = currentCount > 0 && HasLocalOffering(studentId, targetOfferingId)
                ? currentCount
                : currentCount + 1;
            // True when the cached assignments show no activity for this child on the target's
            // weekday, so the move adds one instead of replacing one.
            var firstOnTargetDay = !HasAnyLocalOfferingOnDay(studentId, target.Day);

            var question = OfferingWishPlanner.BuildMoveMessage(
                (student.FirstName + " " + student.LastName).Trim(),
                OfferingWishPlanner.DayName(target.Day),
                target.Display,
                wishRank,
                string.IsNullOrWhiteSpace(fromLabel) || fromLabel == "—" ? null : fromLabel,
                afterCount,
                target.MaxParticipants,
                firstOnTargetDay);

            var choice = DialogService.ConfirmAction(
                question,
                DialogWindow,
                "Zuweisung ändern",
                OfferingWishPlanner.IsAtOrOverCapacity(afterCount, target.MaxParticipants) ? ConfirmKind.Warning : ConfirmKind.Question,
                "Zuweisen",
                "Abbrechen",
                (EFontAwesomeIcon)72);

            if (!choice)
                return;

            try
            {
                // Reads the child's participations again from the data service instead of the
                // cache, and keeps only activity-type ones on the target's weekday whose Offering
                // is loaded.
                var existing = (await _dataService.GetParticipationsByStudentIdAsync(studentId))
                    .ToList()
                    .Where(p => p.Offering != null
                        && p.Offering.Day == target.Day
                        && p.Offering.OfferingType == OfferingType.AG)
                    .ToList();

                // Already a member: nothing is written and AssignmentsChanged stays as it was.
                if (existing.Any(p => p.OfferingId == targetOfferingId))
                {
                    DialogService.ShowInfo("Das Kind ist in dieser AG schon zugewiesen.", DialogWindow, "Hinweis");
                    return;
                }

                // Removes every other same-day activity of the child first, so after the add the
                // child has exactly one on that day.
                if (existing.Count > 0)
                    await _dataService.DeleteParticipationsAsync(existing.Select(p => p.Id));

                await _dataService.AddParticipationAsync(new Participation
                {
                    StudentId = studentId,
                    OfferingId = targetOfferingId
                });

                // Read by the caller after the dialog closes; it only ever changes from false to
                // true.
                AssignmentsChanged = true;
                // Counts are reloaded from the store rather than adjusted by hand, so cards also
                // show changes made elsewhere since loading.
                await RefreshLocalCountsAsync();

                // In der Ansicht bleiben, dabei die Ziel-AG wählen.
                RebuildDayOfferings(keepSelectionId: targetOfferingId);
                StatusText = $"{student.FirstName} {student.LastName} ist jetzt in {target.Display}.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AG-Wunsch übernehmen fehlgeschlagen für Kind {StudentId}", studentId);
                DialogService.ShowError("Die Zuweisung konnte nicht gespeichert werden:\n" + ex.Message, DialogWindow, "Fehler");
            }
        }

        /// <summary>AGs des gewählten Wochentages für die linke Liste.</summary>
        private void RebuildDayOfferings(int? keepSelectionId = null)
        {
            // Keeps the explicitly requested card, otherwise the current one. With neither, 0 is
            // used and the first card is selected instead.
            var keepId = keepSelectionId ?? SelectedOffering?.Offering.Id ?? 0;

            // Only activity-type offerings of the selected day, sorted by acronym; the cards are
            // new objects each time and read the current counts.
            var cards = _offeringsById.Values
                .Where(o => o.Type == OfferingType.AG && o.Day == SelectedDay)
                .OrderBy(o => o.Acronym)
                .Select(o => new PlannerOfferingCard
                {
                    Offering = o,
                    LocalCount = _localCounts.GetValueOrDefault(o.Id),
                    OnlineFirstCount = _onlineFirstCounts.GetValueOrDefault(o.Id),
                    OccupancyText = BuildOccupancyText(o),
                    CapacityShort = CapacityShort(o, _localCounts.GetValueOrDefault(o.Id)),
                    OccupancyBrush = OccupancyBrush(o)
                })
                .ToList();

            DayOfferings = new ObservableCollection<PlannerOfferingCard>(cards);
            // Selecting a card runs OnSelectedOfferingChanged, which fills the child lists for it.
            SelectedOffering = cards.FirstOrDefault(c => c.Offering.Id == keepId) ?? cards.FirstOrDefault();

            // RebuildChildLists returns early when nothing is selected and leaves counts and title
            // alone, so they are reset here.
            if (SelectedOffering == null)
            {
                FirstWishChildren.Clear();
                AltWishChildren.Clear();
                FirstWishCount = 0;
                AltWishCount = 0;
                SelectedOfferingTitle = "—";
            }
        }

        /// <summary>Erst- sowie Zweit-/Dritt-Wünscher der gewählten AG.</summary>
        private void RebuildChildLists()
        {
            // Fresh empty collections first, so an early return below leaves empty lists rather
            // than those of the previous group.
            FirstWishChildren = new ObservableCollection<PlannerFirstWishRow>();
            AltWishChildren = new ObservableCollection<PlannerAltWishRow>();

            if (SelectedOffering == null || !RankingEnabled)
                return;

            var offeringId = SelectedOffering.Offering.Id;

            // Codes are trimmed and upper-cased on both sides, so " ab12 " and "AB12" match; with
            // duplicate codes the first student wins.
            var studentByCode = _students
                .Where(s => !string.IsNullOrWhiteSpace(s.OnlineRegistrationCode))
                .GroupBy(s => s.OnlineRegistrationCode.Trim().ToUpperInvariant())
                .ToDictionary(g => g.Key, g => g.First()); // doppelte Codes nicht blockieren

            foreach (var selection in _selections)
            {
                if (string.IsNullOrWhiteSpace(selection.StudentCode)
                    || !studentByCode.TryGetValue(selection.StudentCode.Trim().ToUpperInvariant(), out var student))
                    continue;

                // Classify decides from the three wish lists how this selection relates to the
                // selected offering and returns the other wished offerings.
                var classified = OfferingWishPlanner.Classify(
                    selection.SelectedOfferingIds, selection.AgSecondWishOfferingIds,
                    selection.AgThirdWishOfferingIds, _offeringsById, offeringId);

                if (classified.Relation == OfferingWishRelation.None)
                    continue;

                var name = student.LastName + ", " + student.FirstName;
                var group = student.SchoolClass?.Name ?? "—";
                // Whether the child already has an activity on the selected day, taken from the
                // cached assignments.
                var hasOwn = HasAnyLocalOfferingOnDay(student.Id, SelectedDay);

                if (classified.Relation == OfferingWishRelation.FirstWish)
                {
                    FirstWishChildren.Add(new PlannerFirstWishRow
                    {
                        StudentId = student.Id,
                        Name = name,
                        ClassName = group,
                        SelectedAt = selection.UpdatedAt,
                        HasLocalOffering = hasOwn,
                        Second = ToTarget(classified.SecondOffering, student.Id, 2),
                        Third = ToTarget(classified.ThirdOffering, student.Id, 3)
                    });

                    continue;
                }

                AltWishChildren.Add(new PlannerAltWishRow
                {
                    StudentId = student.Id,
                    Name = name,
                    ClassName = group,
                    WishRank = classified.Relation == OfferingWishRelation.SecondWish ? 2 : 3,
                    CurrentFirstLabel = classified.FirstOffering != null
                        ? classified.FirstOffering.Display + " · " + BuildOccupancyText(classified.FirstOffering)
                        : "—",
                    SelectedAt = selection.UpdatedAt,
                    HasLocalOffering = hasOwn
                });
            }

            // First-wish rows are ordered by selection time, earliest first, then by name;
            // alternative rows by wish rank, then by name.
            FirstWishChildren = new ObservableCollection<PlannerFirstWishRow>(
                FirstWishChildren.OrderBy(r => r.SelectedAt).ThenBy(r => r.Name));
            AltWishChildren = new ObservableCollection<PlannerAltWishRow>(
                AltWishChildren.OrderBy(r => r.WishRank).ThenBy(r => r.Name));
            FirstWishCount = FirstWishChildren.Count;
            AltWishCount = AltWishChildren.Count;
            SelectedOfferingTitle = SelectedOffering?.Title ?? "—";
        }

        private WishTarget ToTarget(OfferingWishInfo? offering, int studentId, int wishRank)
        {
            // CanApply is false and OfferingId stays at its default, so MoveTo ignores such a
            // request.
            if (offering == null)
                return new WishTarget { Label = "—", CanApply = false };

            return new WishTarget
            {
                OfferingId = offering.Id,
                StudentId = studentId,
                WishRank = wishRank,
                FromLabel = SelectedOffering?.Offering.Display,
                Label = offering.Display + " · " + BuildOccupancyText(offering),
                CanApply = true,
                IsFull = OfferingWishPlanner.IsAtOrOverCapacity(_localCounts.GetValueOrDefault(offering.Id), offering.MaxParticipants)
            };
        }

        private static string CapacityShort(OfferingWishInfo offering, int local)
        {
            // A missing or non-positive maximum means no limit, e.g. 4 members give "4"; with a
            // maximum of 12 they give "4/12".
            if ((offering.MaxParticipants ?? 0) <= 0)
                return $"{local}";
            return $"{local}/{offering.MaxParticipants}";
        }

        private Brush OccupancyBrush(OfferingWishInfo offering)
        {
            var count = _localCounts.GetValueOrDefault(offering.Id);
            var max = offering.MaxParticipants ?? 0;

            // Checks run from strictest to loosest. With a maximum of 10: 11 gives the first
            // brush, 10 the second, 3 the third and 0 the last one. Without a maximum, any count
            // above 0 gives the third.
            if (max > 0 && count > max)
                return new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));
            if (max > 0 && count >= max)
                return new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
            if (count > 0)
                return new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));

            return new SolidColorBrush(Color.FromRgb(0x9E, 0x9E, 0x9E));
        }

        private string BuildOccupancyText(OfferingWishInfo offering)
        {
            var local = _localCounts.GetValueOrDefault(offering.Id);
            // FormatOccupancy combines the local count with the maximum.
            var text = OfferingWishPlanner.FormatOccupancy(local, offering.MaxParticipants);

            var online = _onlineFirstCounts.GetValueOrDefault(offering.Id);
            // The first-wish count from the online app is added only when it differs, e.g. local 8
            // and online 11 append " · online 1. Wunsch: 11".
            if (online != local)
                text += $" · online 1. Wunsch: {online}";

            return text;
        }

        private async Task RefreshLocalCountsAsync()
        {
            ApplyLocalCounts(await _dataService.GetAllParticipationsAsync());
        }

        private void ApplyLocalCounts(IEnumerable<Participation>? parts)
        {
            // Both caches are replaced, not cleared, so a null input leaves every count at 0 and
            // no assignments.
            _localCounts = new Dictionary<int, int>();
            _localAssignments = new HashSet<(int, int)>();

            if (parts == null)
                return;

            foreach (var part in parts)
            {
                // Only known activity-type offerings count. Two stored rows for the same pair
                // count twice but add a single set entry.
                if (part != null && _offeringsById.TryGetValue(part.OfferingId, out var offering)
                    && offering.Type == OfferingType.AG)
                {
                    _localCounts[part.OfferingId] = _localCounts.GetValueOrDefault(part.OfferingId) + 1;
                    _localAssignments.Add((part.StudentId, part.OfferingId));
                }
            }
        }

        private bool HasLocalOffering(int studentId, int offeringId)
            => _localAssignments.Contains((studentId, offeringId));

        /// <summary>
        /// Goes through all cached offerings and checks the day, type and cached pair for each one.
        /// </summary>
        private bool HasAnyLocalOfferingOnDay(int studentId, Day day)
            => _offeringsById.Values.Any(o =>
                o.Type == OfferingType.AG && o.Day == day
                && _localAssignments.Contains((studentId, o.Id)));

        private static Dictionary<int, int> CountIds(IEnumerable<int> ids)
        {
            var counts = new Dictionary<int, int>();
            foreach (var id in ids)
                if (id > 0) counts[id] = counts.GetValueOrDefault(id) + 1;
            return counts;
        }

        /// <summary>AG-Liste beim Tagesumschalten neu aufbauen, sobald schon geladen wurde.</summary>
        [SuppressMessage("CommunityToolkit.Mvvm", "MVVMTK0034")]
        partial void OnSelectedDayChanged(Day value)
        {
            // Before the first successful load the dictionary is empty, so switching the day does
            // nothing; the same happens when the load found no offerings.
            if (_offeringsById.Count == 0)
                return;

            // Keeps the current selection id, but a card on another day never matches it, so the
            // new day's first card is selected.
            RebuildDayOfferings();
        }

        /// <summary>Kinderlisten aktualisieren, wenn ein anderes Angebot gewählt wird.</summary>
        [SuppressMessage("CommunityToolkit.Mvvm", "MVVMTK0034")]
        partial void OnSelectedOfferingChanged(PlannerOfferingCard? value)
        {
            // Runs on every change of the selected card, including the null set when a day has no
            // offerings.
            RebuildChildLists();
        }
    }
}
