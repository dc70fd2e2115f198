/*
 * Builds the report screen's data. It calculates the report through IReportService from the data
 * proxy's student, offering and class collections, derives occupancy rows and tile counts from
 * them, and assigns all of it on the UI thread. Data is refreshed on two paths: user actions
 * (InitializeAsync, RefreshReportsAsync) go through ExecuteWithLoadingAsync into LoadDataAsync,
 * while EntityTypeChanged events restart a 200 ms timer whose callback calls RefreshReportDataSafe
 * directly. Two semaphores keep these paths apart, and an event refresh is skipped while a user
 * refresh is running. Print commands only raise PrintRequested with a key for the view to act on,
 * and CanPrint gates all of them. Daily-choice history rows from OnlineParentAppApiClient are kept
 * in _historyRaw, and RebuildHistory derives the table, tiles and chart points from them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Extensions;
using GTP.Models;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.Types;
using GTP.Utils;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GTPPersistence.Repositories;
using Telerik.Windows.Controls;
using System.Timers;

namespace GTP.ViewModels;

/// <summary>
///     Hauptviewmodel für die Berichte-Ansicht
/// </summary>
public partial class ReportViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Supplies the live Students, Offerings, SchoolClasses and Teachers collections that every
    /// report calculation reads, and raises EntityTypeChanged, which drives the debounced refresh.
    /// </summary>
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger<ReportViewModel> _logger;
    private readonly IConfigurationService _configurationService;
    private readonly IReportService _reportService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Held by RefreshReportsAsync for the whole database reload plus report rebuild. The timer
    /// callback only probes it, so a running user refresh makes the event refresh skip.
    /// </summary>
    private readonly SemaphoreSlim _userRefreshLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Lets only one debounced event refresh run at a time. A timer tick that finds it taken is
    /// dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _eventRefreshLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Restarted on every relevant entity change, so a burst of changes leads to a single refresh
    /// 200 ms after the last one.
    /// </summary>
    private System.Timers.Timer _entityChangeDebounceTimer;
    /// <summary>
    /// Written by the change handler and read and cleared in the timer callback, which
    /// System.Timers.Timer runs on a thread-pool thread; volatile makes each side see the other's
    /// latest write.
    /// </summary>
    private volatile bool _hasPendingEntityChanges;
    private bool _disposed;

    public HelpViewModel HelpViewModel { get; }

    /// <summary>Anzeigename für den anpassbaren Angebotstyp "Klasse bis 13 Uhr".</summary>
    public string GroupUntil13LabelDisplay => OfferingType.GROUP_UNTIL_13.GetDescription();

    /// <summary>Anzeigename für den anpassbaren Angebotstyp "Mittagessen".</summary>

    public string LunchLabelDisplay => OfferingType.LUNCH.GetDescription();

    /// <summary>Anzeigename für den anpassbaren Angebotstyp "Lernzeit".</summary>
    public string LearnTimeLabelDisplay => OfferingType.LEARN_TIME.GetDescription();

    /// <summary>Anzeigename für den anpassbaren Angebotstyp "Angebot".</summary>
    public string AgLabelDisplay => OfferingType.AG.GetDescription();

    /// <summary>
    /// Looks the label service up through the running App's provider, not the injected one. If the
    /// application object is not App or the service is missing, nothing is subscribed and the four
    /// label properties keep the text read at first binding.
    /// </summary>
    private void SubscribeToLabelChanges()
    {
        if (Application.Current is App app &&
            app.ServiceProvider?.GetService(typeof(OfferingTypeLabelService)) is OfferingTypeLabelService svc)
        {
            // The label properties are computed on every read, so raising change notifications is
            // enough for bindings to fetch the new descriptions.
            svc.LabelsChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(GroupUntil13LabelDisplay));
                OnPropertyChanged(nameof(LunchLabelDisplay));
                OnPropertyChanged(nameof(LearnTimeLabelDisplay));
                OnPropertyChanged(nameof(AgLabelDisplay));
            };
        }
    }

    /// <summary>
    /// These pass-through lists return a fresh empty collection on every read while Report is null.
    /// They raise no change notice of their own, so LoadDataAsync and RefreshReportDataSafe
    /// announce them by name after Report is replaced.
    /// </summary>
    public ObservableCollection<ReportLine> LearntimeData => Report?.LearnTime ?? new ObservableCollection<ReportLine>();
    public ObservableCollection<ReportLine> AgGroupData => Report?.AgGroups ?? new ObservableCollection<ReportLine>();
    public ObservableCollection<ReportLine> LunchData => Report?.LunchTime ?? new ObservableCollection<ReportLine>();
    public ObservableCollection<ReportLine> GroupData => Report?.Groups ?? new ObservableCollection<ReportLine>();
    public ObservableCollection<FullTimeOverviewReportLine> FulltimeStudentCountData => Report?.FulltimeStudentCount ?? new ObservableCollection<FullTimeOverviewReportLine> ();
    public ObservableCollection<FullTimeClassOverviewReportLine> FulltimeClassOverviewData => Report?.FulltimeClassOverview ?? new ObservableCollection<FullTimeClassOverviewReportLine> ();
    public ObservableCollection<FullTimeClassOverviewReportLine> FulltimeClassOverviewDetailedData => Report?.FulltimeClassOverviewDetailed ?? new ObservableCollection<FullTimeClassOverviewReportLine>();
    public RadGridView StudentGridView { get; set; }

    /// <summary>
    ///     Ereignis, das ausgelöst wird, wenn der Druck angefordert wird
    /// </summary>
    public event EventHandler<string> PrintRequested;

    /// <summary>
    ///     Konfiguration aus dem ConfigurationService holen
    /// </summary>
    public Configuration Configuration => _configurationService.Configuration;

    /// <summary>Lizenznehmer oder "Nicht lizenziert".</summary>
    public string LicenceOwner => Configuration?.LicenceOwner ?? "Nicht lizenziert";

    /// <summary>Spaltenkopf mit dem Lehrkraftfaktor aus der Konfiguration, z. B. "LStd. (0%)".</summary>
    public string TeacherFactorHeader => $"LStd. ({Configuration?.KeyTeacherFactor ?? 0}%)";

    #region Auswahllisten

    /// <summary>
    ///     Alle Schüler
    /// </summary>
    public ObservableCollection<Student> Students => _dataServiceProxy.StudentsCollection;

    /// <summary>
    ///     Alle Angebote
    /// </summary>
    public ObservableCollection<Offering> Offerings => _dataServiceProxy.OfferingsCollection;

    /// <summary>
    ///     Alle Schulklassen
    /// </summary>
    public ObservableCollection<SchoolClass> SchoolClasses => _dataServiceProxy.SchoolClassesCollection;

    /// <summary>
    ///     Alle Lehrer
    /// </summary>
    public ObservableCollection<Teacher> Teachers => _dataServiceProxy.TeachersCollection;

    #endregion

    #region Statistik & Reiter-Zustand (Regression Berichte)

    /// <summary>Textsuche im ersten Tab (Schüler mit Angeboten).</summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string? _filterDescription;

    [ObservableProperty]
    private bool _hasStudentFilters;

    /// <summary>Hinweis auf abwesende Klassen nur zeigen, wenn es welche gibt.</summary>
    [ObservableProperty]
    private Visibility _absentHintVisibility = Visibility.Collapsed;

    /// <summary>Auswahl für die Filterdropdowns.</summary>
    [ObservableProperty]
    private Offering? _selectedOffering;

    /// <summary>
    /// Auswahl für die Filterdropdowns.
    /// </summary>
    [ObservableProperty]
    private SchoolClass? _selectedSchoolClass;
    #endregion
    [ObservableProperty]
    private ObservableCollection<Offering>? _offeringsForFilter;
    [ObservableProperty]
    private ObservableCollection<SchoolClass>? _schoolClassesForFilter;
    [ObservableProperty]
    private Report? _report;

    #region Angebotsübersicht: Statistik-Kacheln und gefilterte Liste

    /// <summary>Dieselben Zahlen bündeln die Kacheln über der Angebotsliste – einmal ausgerechnet,
    /// dann auf dem UI-Thread an die einzelnen Properties verteilt.</summary>
    [ObservableProperty]
    private int _statStudentCount;

    [ObservableProperty]
    private int _statClassCount;

    [ObservableProperty]
    private int _statTeacherCount;

    [ObservableProperty]
    private int _statOfferingCount;

    [ObservableProperty]
    private int _statBusCount;

    [ObservableProperty]
    private int _statSpecialEdCount;

    [ObservableProperty]
    private int _statFullOfferings;

    [ObservableProperty]
    private ObservableCollection<OccupancyReportItem> _occupancyItems = new();

    #endregion

    #region Verlauf: Kachelzahlen, Charts und Tabelle (Regression Berichte)

    [ObservableProperty]
    private ObservableCollection<DailySelectionHistoryReportItem> _historyItems = new();

    [ObservableProperty]
    private ObservableCollection<HistoryChartPoint> _historyRankPoints = new();

    /// <summary>
    /// Together with HistoryTo this makes the default range 28 days including today, i.e. four full
    /// school weeks.
    /// </summary>
    [ObservableProperty]
    private DateTime _historyFrom = DateTime.Today.AddDays(-27);

    [ObservableProperty]
    private DateTime _historyTo = DateTime.Today;

    /// <summary>
    /// Shown until the first history load replaces it; RebuildHistory and LoadHistoryCoreAsync
    /// always overwrite it.
    /// </summary>
    [ObservableProperty]
    private string _historyHint = "Die Historie wird geladen, sobald die Eltern-App erreichbar ist.";

    /// <summary>
    /// The dash is the placeholder that RebuildHistory writes back whenever there is no candidate
    /// offering, so the tile never shows an empty string.
    /// </summary>
    [ObservableProperty]
    private string _historyMostChosen = "–";

    [ObservableProperty]
    private string _historyLeastChosen = "–";

    [ObservableProperty]
    private string _historyFillLabel = "–";

    /// <summary>
    /// Day follows the numbering the history rows use (Monday 0 to Friday 4, the same scheme as
    /// HistoryDayLabel); a null Day means no weekday filter.
    /// </summary>
    public ObservableCollection<WeekdayFilterOption> HistoryWeekdays { get; } = new()
    {
        new WeekdayFilterOption { Label = "Alle Tage", Day = null },
        new WeekdayFilterOption { Label = "Montag", Day = 0 },
        new WeekdayFilterOption { Label = "Dienstag", Day = 1 },
        new WeekdayFilterOption { Label = "Mittwoch", Day = 2 },
        new WeekdayFilterOption { Label = "Donnerstag", Day = 3 },
        new WeekdayFilterOption { Label = "Freitag", Day = 4 }
    };

    [ObservableProperty]
    private WeekdayFilterOption _selectedHistoryWeekday;

    [ObservableProperty]
    private bool _historyHasData;

    [ObservableProperty]
    private int _historyRecordedDays;

    [ObservableProperty]
    private int _historyNotHeldCount;

    [ObservableProperty]
    private bool _historyHasNotHeld;

    [ObservableProperty]
    private bool _historyIsBusy;

    /// <summary>
    /// Index 1 selects deletion of the whole history; any other value deletes only the
    /// HistoryFrom–HistoryTo range.
    /// </summary>
    [ObservableProperty]
    private int _historyDeleteScopeIndex;

    /// <summary>
    /// Unfiltered rows from the last history fetch. Weekday filtering and all aggregation are done
    /// locally on this list, so changing the weekday needs no server call.
    /// </summary>
    private List<DailySelectionHistoryRowDto> _historyRaw = new();

    #endregion
    #region Konstruktor & Commands
    /// <summary>
    /// Report and the filter lists start empty so bindings have targets before InitializeAsync
    /// runs; the history timer and weak event hookup are set up here once.
    /// </summary>
    public ReportViewModel(
        IDataServiceProxy unitOfWork,
        ILogger<ReportViewModel> logger,
        IConfigurationService configurationService,
        IReportService reportService,
        IServiceProvider serviceProvider)
        : base(logger)
    {
        _dataServiceProxy = unitOfWork;
        _logger = logger;
        _configurationService = configurationService;
        _reportService = reportService;
        _serviceProvider = serviceProvider;
        // Assigned to the field, not the property, so the generated change hook, and with it
        // RebuildHistory, does not run during construction.
        _selectedHistoryWeekday = HistoryWeekdays[0];

        // Initialisiere Hilfe-ViewModel
        HelpViewModel = serviceProvider.GetRequiredService<HelpViewModel>();

        SubscribeToLabelChanges();

        Report = new Report();
        OfferingsForFilter = new ObservableCollection<Offering>();
        SchoolClassesForFilter = new ObservableCollection<SchoolClass>();

        // Debounce timer for entity change events (200ms delay) to prevent rapid-fire operations
        _entityChangeDebounceTimer = new System.Timers.Timer(200);
        // AutoReset false makes each Start produce exactly one Elapsed; OnEntityTypeChanged
        // restarts it by Stop then Start.
        _entityChangeDebounceTimer.Elapsed += OnEntityChangeDebounceTimerElapsed;
        _entityChangeDebounceTimer.AutoReset = false; // Only fire once per restart

        // Änderungen an der Daten-Proxy per WeakEventManager beobachten.
        WeakEventManager<IDataServiceProxy, EntityTypeChangedEventArgs>.AddHandler(
            _dataServiceProxy, nameof(IDataServiceProxy.EntityTypeChanged), OnEntityTypeChanged);
    }

    /// <summary>
    ///     Initialisierung des ViewModels
    /// </summary>
    public async Task InitializeAsync()
    {
        // Unlike RefreshReportsAsync this does not reload from the database; it builds the reports
        // from whatever the proxy collections already hold.
        await ExecuteWithLoadingAsync(async () =>
        {
            await LoadDataAsync();
        }, "Berichte werden geladen...");
    }

    /// <summary>
    /// Command zum Aktualisieren der Berichte
    /// </summary>
    [RelayCommand]
    public async Task RefreshReportsAsync()
    {
        await ExecuteWithLoadingAsync(async () =>
        {
            // Waits, unlike the timer path, so two user refreshes run one after another instead of
            // being dropped.
            await _userRefreshLock.WaitAsync();
            try
            {
                // Force reload from database, then refresh reports
                await _dataServiceProxy.LoadDataAsync();
                // Must come after the proxy reload so the report is calculated from the freshly
                // loaded collections.
                await LoadDataAsync();
            }
            finally
            {
                _userRefreshLock.Release();
            }
        }, "Berichte werden aktualisiert...");
    }

    /// <summary>
    /// Sucheingabe löschen (Lupe im ersten Tab).
    /// </summary>
    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    /// <summary>
    /// Command zum Drucken der Ganztagsübersicht – fordert nur den Druck beim Code-behind an.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void PrintFullTimeOverview()
    {
        // Checked again because a command can still be invoked programmatically while CanExecute
        // is false.
        if (!CanPrint()) return;

        try
        {
            // The key string is how the view picks the report to print; only exceptions thrown
            // synchronously by the handlers reach the catch below.
            PrintRequested?.Invoke(this, "FullTimeOverview");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during PrintFullTimeOverview");
            DialogService.ShowError($"Fehler beim Drucken: {ex.Message}", "Druckfehler");
        }
    }

    /// <summary>
    /// Command zum Drucken der Ganztagsübersicht nach Anzahl – fordert nur den Druck beim Code-behind an.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void PrintFulltimeStudentCountOverview()
    {
        if (!CanPrint()) return;

        try
        {
            PrintRequested?.Invoke(this, "FulltimeStudentCountOverview");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during PrintFulltimeStudentCountOverview");
            DialogService.ShowError($"Fehler beim Drucken: {ex.Message}", "Druckfehler");
        }
    }

    /// <summary>
    /// Command zum Drucken der Angebotsübersicht – fordert nur den Druck beim Code-behind an.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void PrintOverview()
    {
        if (!CanPrint()) return;

        try
        {
            PrintRequested?.Invoke(this, "Overview");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during PrintOverview");
            DialogService.ShowError($"Fehler beim Drucken: {ex.Message}", "Druckfehler");
        }
    }

    /// <summary>
    /// Command zum Drucken der Ganztagsübersicht nach Klassen – fordert nur den Druck beim Code-behind an.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void PrintFulltimeClassOverview()
    {
        if (!CanPrint()) return;

        try
        {
            PrintRequested?.Invoke(this, "FulltimeClassOverview");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during PrintFulltimeClassOverview");
            DialogService.ShowError($"Fehler beim Drucken: {ex.Message}", "Druckfehler");
        }
    }

    /// <summary>
    /// Command zum Drucken des Ganztagsstundenplans mit Klassenfarben – fordert nur den Druck
    /// beim Code-behind an.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void PrintGanztagsStundenplan()
    {
        if (!CanPrint()) return;

        try
        {
            PrintRequested?.Invoke(this, "GanztagsStundenplan");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during PrintGanztagsStundenplan");
            DialogService.ShowError($"Fehler beim Drucken: {ex.Message}", "Druckfehler");
        }
    }

    /// <summary>
    /// Command zum Drucken der detaillierten Ganztagsübersicht nach Klassen – fordert nur den
    /// Druck beim Code-behind an.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void PrintFulltimeClassOverviewDetailed()
    {
        if (!CanPrint()) return;

        try
        {
            PrintRequested?.Invoke(this, "FulltimeClassOverviewDetailed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during PrintFulltimeClassOverviewDetailed");
            DialogService.ShowError($"Fehler beim Drucken: {ex.Message}", "Druckfehler");
        }
    }

    /// <summary>
    /// Command zum Exportieren der Ganztagsverteilung der Klassen nach Excel
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task ExportFulltimeClassOverviewToExcelAsync()
    {
        if (!CanPrint()) return;

        await ExecuteWithLoadingAsync(async () =>
        {
            try
            {
                // The suggested file name carries the current date and time down to the second, so
                // repeated exports do not overwrite each other by default.
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Excel Dateien (*.xlsx)|*.xlsx",
                    FileName = $"Ganztagsverteilung_Klassen_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
                };

                // A cancelled dialog returns false or null, and then nothing is exported and no
                // message is shown.
                if (saveFileDialog.ShowDialog() == true)
                {
                    await _reportService.ExportFulltimeClassOverviewToExcelAsync(Report, saveFileDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during Excel export");
                DialogService.ShowError($"Fehler beim Excel-Export:\n{ex.Message}", "Export-Fehler");
            }
        }, "Excel-Export wird erstellt...");
    }
    #endregion

    #region Druck-Zustand

    /// <summary>
    /// Prüft ob gedruckt werden kann
    /// </summary>
    private bool CanPrint()
    {
        // All print and export commands share this rule; the command states are re-queried
        // whenever loading starts or ends and after each full load.
        return !IsLoading && Report != null && Configuration != null;
    }


    /// <summary>
    /// Reagiert auf Änderungen des Ladezustands
    /// </summary>
    protected override void OnLoadingStateChanged(bool isLoading)
    {
        // The base call comes first so IsLoading already holds the new value when the commands
        // call CanPrint again.
        base.OnLoadingStateChanged(isLoading);

        // Benachrichtige Commands über Zustandsänderung
        PrintFullTimeOverviewCommand.NotifyCanExecuteChanged();
        PrintFulltimeStudentCountOverviewCommand.NotifyCanExecuteChanged();
        PrintOverviewCommand.NotifyCanExecuteChanged();
        PrintFulltimeClassOverviewCommand.NotifyCanExecuteChanged();
        PrintFulltimeClassOverviewDetailedCommand.NotifyCanExecuteChanged();
        ExportFulltimeClassOverviewToExcelCommand.NotifyCanExecuteChanged();
        PrintGanztagsStundenplanCommand.NotifyCanExecuteChanged();
    }
    #endregion

    #region Daten laden
    /// <summary>Bericht bauen und die Auswahllisten der Filter befüllen.</summary>
    protected override async Task LoadDataAsync()
    {
        try
        {
            // The report is calculated first; the filter lists and the absence hint below are
            // derived afterwards from the same proxy collections.
            await RefreshReportDataSafe();

            // Sorting runs on the thread pool; only the finished lists are wrapped in new
            // ObservableCollections on the dispatcher, so bindings see one replacement each.
            var sortedOfferings = await Task.Run(() =>
                Offerings.OrderBy(o => o.ToString()).ToList());
            var sortedSchoolClasses = await Task.Run(() =>
                SchoolClasses.OrderBy(sc => sc.Name).ToList());
            // True if at least one class is flagged Absent; this alone decides whether the hint
            // becomes visible.
            var hasAbsentClasses = await Task.Run(() => SchoolClasses.Any(sc => sc.Absent));

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                OfferingsForFilter = new ObservableCollection<Offering>(sortedOfferings);
                SchoolClassesForFilter = new ObservableCollection<SchoolClass>(sortedSchoolClasses);
                AbsentHintVisibility = hasAbsentClasses ? Visibility.Visible : Visibility.Collapsed;

                OnPropertyChanged(nameof(LearntimeData));
                OnPropertyChanged(nameof(AgGroupData));
                OnPropertyChanged(nameof(LunchData));
                OnPropertyChanged(nameof(GroupData));
                OnPropertyChanged(nameof(FulltimeStudentCountData));
                OnPropertyChanged(nameof(FulltimeClassOverviewData));
                OnPropertyChanged(nameof(FulltimeClassOverviewDetailedData));
                PrintFullTimeOverviewCommand.NotifyCanExecuteChanged();
                PrintFulltimeStudentCountOverviewCommand.NotifyCanExecuteChanged();
                PrintOverviewCommand.NotifyCanExecuteChanged();
                PrintFulltimeClassOverviewCommand.NotifyCanExecuteChanged();
                PrintFulltimeClassOverviewDetailedCommand.NotifyCanExecuteChanged();
                ExportFulltimeClassOverviewToExcelCommand.NotifyCanExecuteChanged();
            });
        }
        catch (Exception ex)
        {
            // Errors are logged and shown on the UI thread, since this method may be resumed on a
            // thread-pool thread after the awaits above.
            _logger.LogError(ex, "Error loading report data");
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                DialogService.ShowError(
                    $"Die Berichtsdaten konnten nicht geladen werden:\n{ex.Message}",
                    "Fehler beim Laden"));
        }
    }
    #endregion

    #region Verlauf

    /// <summary>Der Reiter hat seine Karten neu gerechnet – die Ansicht baut die Diagramme danach neu.</summary>
    public event EventHandler HistoryChartsChanged;

    [RelayCommand]
    private async Task LoadHistoryAsync()
    {
        // The same flag is checked by DeleteHistoryAsync, so a load and a delete never overlap and
        // repeated clicks are ignored while one is running.
        if (HistoryIsBusy) return;
        HistoryIsBusy = true;
        try
        {
            await LoadHistoryCoreAsync();
        }
        finally
        {
            HistoryIsBusy = false;
        }
    }

    /// <summary>Öffnet die Einzelzählung eines Angebots – samt Markierung ausgefallener Tage.</summary>
    [RelayCommand]
    private void OpenHistoryDetail(DailySelectionHistoryReportItem item)
    {
        if (item is null)
        {
            return;
        }

        // The dialog receives SetHistoryDayStatusAsync as its callback, so marking a day inside it
        // goes to the server and returns the recalculated item.
        new DailySelectionHistoryDetailDialog(item, SetHistoryDayStatusAsync)
        {
            Owner = WindowHelper.GetSafeOwner()
        }.ShowDialog();
    }

    /// <summary>Markiert einen Tag (noch) nicht stattgefunden / wieder stattgefunden.</summary>
    public async Task<DailySelectionHistoryReportItem> SetHistoryDayStatusAsync(int offeringId, HistoryChartPoint day, string reason)
    {
        // Returns null on every failure path, whether there is no day, the server rejects the call
        // or an exception occurs, so the caller can treat null as "nothing changed".
        if (day is null)
        {
            return null;
        }

        try
        {
            var client = _serviceProvider.GetRequiredService<OnlineParentAppApiClient>();
            // Sends the inverse of the point's current NotHeld flag, so a day shown as held is
            // reported as not held and the other way round, together with the reason text.
            var done = await client.SetDailySelectionHistoryStatusAsync(day.Date, offeringId, !day.NotHeld, reason);
            if (!done)
            {
                DialogService.ShowError(
                    "Die Markierung konnte nicht gespeichert werden. Bitte prüfen Sie die Verbindung zur Online-Anmeldung.",
                    "Ausfall markieren");
                return null;
            }
            // Reloads the whole range rather than patching one point, then looks the offering up
            // again in the rebuilt items; this may return null if the offering no longer appears
            // under the current weekday filter.
            await LoadHistoryCoreAsync();
            return HistoryItems.FirstOrDefault(i => i.OfferingExternalId == offeringId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ausfall-Markierung fehlgeschlagen");
            DialogService.ShowError($"Die Markierung konnte nicht gespeichert werden:\n{ex.Message}", "Ausfall markieren");
            return null;
        }
    }

    private async Task LoadHistoryCoreAsync()
    {
        try
        {
            var client = _serviceProvider.GetRequiredService<OnlineParentAppApiClient>();
            var from = HistoryFrom.Date;
            var to = HistoryTo.Date;
            // Dates entered in reverse are swapped instead of rejected; for example a range from
            // the 20th back to the 6th is fetched as the 6th to the 20th.
            if (from > to)
            {
                (from, to) = (to, from);
            }

            var rows = await client.GetDailySelectionHistoryAsync(from, to);
            // A null response is treated like an empty history, so RebuildHistory always has a
            // list to work on.
            _historyRaw = rows ?? new List<DailySelectionHistoryRowDto>();
            RebuildHistory();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Tageswahl-Verlauf konnte nicht geladen werden");
            // On failure the old rows are cleared and rebuilt so stale figures disappear. The hint
            // is set after RebuildHistory because RebuildHistory overwrites it.
            _historyRaw = new List<DailySelectionHistoryRowDto>();
            RebuildHistory();
            HistoryHint = "Die Online-Anmeldung ist gerade nicht erreichbar. Der Tageswahl-Verlauf liegt dort und kann deshalb nicht angezeigt werden.";
        }
    }

    /// <summary>Löscht den eingestellten Zeitraum oder den kompletten Verlauf der Schule.</summary>
    [RelayCommand]
    private async Task DeleteHistoryAsync()
    {
        if (HistoryIsBusy) return;

        var from = HistoryFrom.Date;
        var to = HistoryTo.Date;
        // The same swap as in LoadHistoryCoreAsync, so the deleted range matches the range that is
        // displayed.
        if (from > to)
        {
            (from, to) = (to, from);
        }

        bool wholeHistory = HistoryDeleteScopeIndex == 1;
        var what = wholeHistory
            ? "Der komplette Tageswahl-Verlauf dieser Schule wird gelöscht."
            : $"Der Tageswahl-Verlauf vom {from:dd.MM.yyyy} bis {to:dd.MM.yyyy} wird gelöscht.";

        // The confirmation comes before HistoryIsBusy is set, so cancelling leaves the tab fully
        // usable.
        if (!DialogService.Confirm(
                $"{what}\n\n" +
                "Die Zahlen lassen sich nicht zurückholen: Die einzelnen Wahlen der Kinder werden jede Nacht gelöscht, " +
                "gespeichert bleiben nur diese Summen. Drucken oder exportieren Sie die Auswertung vorher, wenn Sie die Werte noch brauchen.\n\n" +
                "Die Tagesangebote selbst und die heutige Anmeldung der Kinder bleiben bestehen.",
                "Tageswahl-Verlauf löschen", "Ja, endgültig löschen", "Abbrechen"))
        {
            return;
        }

        HistoryIsBusy = true;
        try
        {
            var client = _serviceProvider.GetRequiredService<OnlineParentAppApiClient>();
            // Passing null for both dates asks for deletion of the entire history; otherwise the
            // inclusive date range is sent.
            var deleted = wholeHistory
                ? await client.DeleteDailySelectionHistoryAsync(null, null)
                : await client.DeleteDailySelectionHistoryAsync(from, to);

            // A negative count signals a failed call; 0 means the call succeeded but nothing was
            // stored, and it gets its own success text below.
            if (deleted < 0)
            {
                DialogService.ShowError(
                    "Der Verlauf konnte nicht gelöscht werden. Bitte prüfen Sie die Verbindung zur Online-Anmeldung.",
                    "Tageswahl-Verlauf löschen");
                return;
            }

            // Reloaded before the success message so the emptied table and tiles are already
            // visible behind the dialog.
            await LoadHistoryCoreAsync();
            DialogService.ShowSuccess(
                deleted == 0
                    ? "Es war kein gespeicherter Verlauf vorhanden – es wurde nichts gelöscht."
                    : wholeHistory
                        ? $"Der komplette Verlauf wurde gelöscht ({deleted} Einträge). Ab der kommenden Nacht wird wieder neu gesammelt."
                        : $"Der Verlauf vom {from:dd.MM.yyyy} bis {to:dd.MM.yyyy} wurde gelöscht ({deleted} Einträge).",
                "Tageswahl-Verlauf gelöscht");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Tageswahl-Verlauf konnte nicht gelöscht werden");
            DialogService.ShowError($"Der Verlauf konnte nicht gelöscht werden:\n{ex.Message}", "Tageswahl-Verlauf löschen");
        }
        finally
        {
            HistoryIsBusy = false;
        }
    }

    partial void OnSelectedHistoryWeekdayChanged(WeekdayFilterOption value)
    {
        // With no rows loaded there is nothing to filter, and the current hint (for example the
        // unreachable-server text) is kept.
        if (_historyRaw.Count > 0)
        {
            RebuildHistory();
        }
    }

    private void RebuildHistory()
    {
        // Filters by the row's own DayOfWeek, not by the date, so each row counts for the weekday
        // the server recorded.
        var weekday = SelectedHistoryWeekday?.Day;
        var selected = weekday.HasValue
            ? _historyRaw.Where(r => r.DayOfWeek == weekday.Value).ToList()
            : _historyRaw.ToList();

        var items = selected
            .GroupBy(r => r.OfferingExternalId)
            .Select(g =>
            {
                // All dates, including cancelled ones, stay in Points so the detail dialog can
                // show and unmark them; the statistics below use only the held days.
                var all = g.OrderBy(x => x.Date)
                    .Select(x => new HistoryChartPoint
                    {
                        Date = x.Date.Date,
                        Category = x.Date.ToString("dd.MM."),
                        Value = x.SelectionCount,
                        NotHeld = x.Cancelled,
                        NotHeldReason = x.CancelReason
                    })
                    .ToList();
                var points = all.Where(p => !p.NotHeld).ToList();
                // The newest row supplies acronym, name and weekday, so a renamed offering is
                // shown under its current name across the whole range.
                var latest = g.OrderByDescending(x => x.Date).First();
                // Fill per held day is choices divided by capacity; for example 12 choices with
                // MaxParticipants 15 gives 80. Days without a positive capacity are left out, and
                // if none remain the average is null instead of 0.
                var fill = g
                    .Where(x => !x.Cancelled && x.MaxParticipants.HasValue && x.MaxParticipants.Value > 0)
                    .Select(x => 100d * x.SelectionCount / x.MaxParticipants!.Value)
                    .ToList();

                // With held values 10, 14 and 12 and one cancelled day this gives DaysOffered 3,
                // NotHeldDays 1, AverageCount 12, MinCount 10 and MaxCount 14; an offering
                // cancelled on every day gets zeros.
                return new DailySelectionHistoryReportItem
                {
                    OfferingExternalId = g.Key,
                    Acronym = latest.Acronym ?? string.Empty,
                    Name = string.IsNullOrWhiteSpace(latest.Name) ? latest.Acronym ?? string.Empty : latest.Name!,
                    DayDisplay = HistoryDayLabel(latest.DayOfWeek),
                    DaySort = latest.DayOfWeek,
                    DaysOffered = points.Count,
                    NotHeldDays = all.Count - points.Count,
                    AverageCount = points.Count == 0 ? 0 : points.Average(p => p.Value),
                    MinCount = points.Count == 0 ? 0 : (int)points.Min(p => p.Value),
                    MaxCount = points.Count == 0 ? 0 : (int)points.Max(p => p.Value),
                    AverageFillPercent = fill.Count == 0 ? (double?)null : fill.Average(),
                    Points = all
                };
            })
            .OrderByDescending(i => i.AverageCount)
            .ThenBy(i => i.Acronym)
            .ToList();

        // Items are ordered by average choices, highest first, with ties broken by acronym;
        // HistoryMostChosen and the rank chart depend on this order.
        HistoryItems = new ObservableCollection<DailySelectionHistoryReportItem>(items);

        // Counts distinct calendar dates in the filtered rows, cancelled ones included, so a date
        // with only cancellations still counts as recorded.
        HistoryRecordedDays = selected.Select(r => r.Date.Date).Distinct().Count();
        HistoryNotHeldCount = selected.Count(r => r.Cancelled);
        HistoryHasNotHeld = HistoryNotHeldCount > 0;
        HistoryHasData = items.Count > 0;
        var comparable = items.Where(i => i.HasComparableDays).ToList();
        // Takes the first comparable item, which by the sort above has the highest average.
        HistoryMostChosen = comparable.Count == 0 ? "–" : comparable[0].Acronym;
        // Offerings with at least two held days are preferred for the least-chosen tile so a
        // single held day does not decide it; if none qualify, all comparable items are used.
        var weekly = comparable.Where(i => i.DaysOffered >= 2).ToList();
        var forLeast = weekly.Count > 0 ? weekly : comparable;
        HistoryLeastChosen = forLeast.OrderBy(i => i.AverageCount).ThenBy(i => i.Acronym).Select(i => i.Acronym).FirstOrDefault() ?? "–";
        var filled = items.Where(i => i.AverageFillPercent.HasValue).ToList();
        // Unweighted mean of the per-offering averages: offerings at 80 and 50 give 65.0,
        // formatted with the current culture's decimal separator.
        HistoryFillLabel = filled.Count == 0 ? "–" : $"{filled.Average(i => i.AverageFillPercent!.Value):0.0} %";

        // Only the 16 offerings with the highest averages go into the ranking chart, each rounded
        // to one decimal (7.26 becomes 7.3).
        HistoryRankPoints = new ObservableCollection<HistoryChartPoint>(items
            .Take(16)
            .Select(i => new HistoryChartPoint
            {
                Category = i.Acronym,
                Value = System.Math.Round(i.AverageCount, 1)
            }));

        HistoryHint = HistoryHasData
            ? "Mittelwert, Spanne und Auslastung beziehen sich nur auf Tage, an denen das Angebot wirklich stattgefunden hat."
            : "Für diesen Zeitraum liegen noch keine Zahlen vor. Die Wahlen werden jede Nacht gesichert; die heutigen Wahlen erscheinen sofort.";
        // Raised last, after every collection and tile value has been replaced, so the view
        // rebuilds its charts from complete data.
        HistoryChartsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Uses the same Monday-equals-0 numbering as HistoryWeekdays; any value outside 0 to 4 shows a
    /// dash.
    /// </summary>
    private static string HistoryDayLabel(int dayOfWeek) => dayOfWeek switch
    {
        0 => "Montag",
        1 => "Dienstag",
        2 => "Mittwoch",
        3 => "Donnerstag",
        4 => "Freitag",
        _ => "–"
    };

    #endregion

    #region Bericht aktualisieren (bei Datenänderung)
    private void OnEntityTypeChanged(object sender, EntityTypeChangedEventArgs e)
    {
        // Only these four entity types feed the reports; changes to other types are ignored.
        if (e.EntityType == typeof(Student) ||
            e.EntityType == typeof(Offering) ||
            e.EntityType == typeof(SchoolClass) ||
            e.EntityType == typeof(Teacher))
        {
            _logger.LogDebug("Entity type {EntityType} changed with operation {Operation}, scheduling debounced refresh",
                e.EntityType.Name, e.Operation);

            // Debounce: restart timer on any change – the actual refresh only runs once settled
            _hasPendingEntityChanges = true;
            // Stop then Start resets the 200 ms countdown. For example, changes at 0, 150 and 300
            // ms lead to a single refresh at about 500 ms.
            _entityChangeDebounceTimer.Stop();
            _entityChangeDebounceTimer.Start();
        }
    }

    /// <summary>
    /// Event handlers must return void; every failure is caught inside, so no exception escapes to
    /// the timer's thread.
    /// </summary>
    private async void OnEntityChangeDebounceTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        if (!_hasPendingEntityChanges)
            return;

        // Event-driven refresh uses its own lock so it doesn't block user-initiated refreshes
        if (_eventRefreshLock.Wait(0))
        {
            try
            {
                // Acquiring and at once releasing only tests whether a user refresh holds the
                // lock. If it does, this tick is skipped and the pending flag stays set.
                if (_userRefreshLock.Wait(0))
                {
                    _userRefreshLock.Release();
                    _logger.LogDebug("Processing debounced entity change refresh");
                    // Cleared before the refresh starts, so a change arriving during the refresh
                    // sets it again and restarts the timer.
                    _hasPendingEntityChanges = false;
                    await RefreshReportDataSafe();
                }
                else
                {
                    _logger.LogDebug("Skipping entity change refresh - user refresh is active");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during debounced entity change refresh");
            }
            finally
            {
                _eventRefreshLock.Release();
            }
        }
        else
        {
            _logger.LogDebug("Skipping entity change refresh - event refresh already in progress");
            _entityChangeDebounceTimer.Start();
        }
    }

    /// <summary>
    /// Shared by LoadDataAsync and the timer callback. It logs and shows errors but never rethrows,
    /// so a failed refresh leaves the previous report in place.
    /// </summary>
    private async Task RefreshReportDataSafe()
    {
        try
        {
            _logger.LogDebug("Refreshing report data using ReportService");

            // Bericht berechnen und die fertigen Ergebnislisten im UI-Thread zuweisen.
            var calculatedReport = await _reportService.CalculateReportAsync(
                _dataServiceProxy.StudentsCollection,
                _dataServiceProxy.OfferingsCollection,
                _dataServiceProxy.SchoolClassesCollection,
                Configuration);

            // Occupancy and tile counts are computed from the same collections before switching to
            // the dispatcher, so the report, occupancy list and tiles are assigned in one step.
            var occupancy = BuildOccupancyItems();
            var stats = BuildStatSnapshot(occupancy);

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Report = calculatedReport;
                OccupancyItems = new ObservableCollection<OccupancyReportItem>(occupancy);
                ApplyStats(stats);
                // The data properties are computed from Report and raise nothing themselves, so
                // each one is announced here; the header is included because the configured
                // teacher factor may have changed.
                OnPropertyChanged(nameof(Report));
                OnPropertyChanged(nameof(TeacherFactorHeader));
                OnPropertyChanged(nameof(LearntimeData));
                OnPropertyChanged(nameof(AgGroupData));
                OnPropertyChanged(nameof(LunchData));
                OnPropertyChanged(nameof(GroupData));
                OnPropertyChanged(nameof(FulltimeStudentCountData));
                OnPropertyChanged(nameof(FulltimeClassOverviewData));
                OnPropertyChanged(nameof(FulltimeClassOverviewDetailedData));
            });

            _logger.LogDebug("Report data refresh completed successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing report data");
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                DialogService.ShowError(
                    $"Die Berichte konnten nicht berechnet werden:\n{ex.Message}",
                    "Fehler beim Berechnen"));
        }
    }

    /// <summary>
    /// Works on ToList copies of the collections and returns one row per offering, sorted by day,
    /// then offering type, then acronym.
    /// </summary>
    private List<OccupancyReportItem> BuildOccupancyItems()
    {
        var students = Students?.ToList() ?? new List<Student>();
        var offerings = Offerings?.ToList() ?? new List<Offering>();
        var teachers = Teachers?.ToList() ?? new List<Teacher>();

        return offerings
            .OrderBy(o => o.Day)
            .ThenBy(o => o.OfferingType)
            .ThenBy(o => o.Acronym)
            .Select(o =>
            {
                var occupancy = OfferingCapacityService.CountOccupancy(students, o.Id);
                // Uses the offering's Teacher reference first and falls back to looking up
                // TeacherId in Teachers; if both fail the name is empty.
                var teacher = o.Teacher
                              ?? (o.TeacherId is { } tid
                                  ? teachers.FirstOrDefault(t => t.Id == tid)
                                  : null);
                // FullName is used only when Name is null; an empty Name is kept as it is.
                string teacherName = teacher?.Name ?? teacher?.FullName ?? string.Empty;

                return OccupancyReportItem.From(
                    o.Acronym,
                    o.Name,
                    EnumHelper.GetDescription(o.Day),
                    (int)o.Day,
                    o.OfferingType.GetDescription(),
                    teacherName,
                    occupancy,
                    o.MaxParticipants);
            })
            .ToList();
    }

    /// <summary>
    /// The offering count is taken from the occupancy rows, so the tile always matches the list
    /// shown below it.
    /// </summary>
    private (int studentCount, int classCount, int teacherCount, int offeringCount,
             int busCount, int specialEdCount, int fullOfferings) BuildStatSnapshot(
        List<OccupancyReportItem> occupancy)
    {
        var students = Students?.ToList() ?? new List<Student>();
        return
        (
            students.Count,
            SchoolClasses?.Count ?? 0,
            Teachers?.Count ?? 0,
            occupancy.Count,
            students.Count(s => s.IsBusChild),
            students.Count(s => s.NeedsSpecialEducation),
            occupancy.Count(o => o.Max is > 0 && o.Occupancy >= o.Max.Value)
        );
    }

    /// <summary>
    /// Assigns bindable properties, so it is called only inside the dispatcher block of
    /// RefreshReportDataSafe.
    /// </summary>
    private void ApplyStats((int studentCount, int classCount, int teacherCount, int offeringCount,
        int busCount, int specialEdCount, int fullOfferings) snapshot)
    {
        StatStudentCount = snapshot.studentCount;
        StatClassCount = snapshot.classCount;
        StatTeacherCount = snapshot.teacherCount;
        StatOfferingCount = snapshot.offeringCount;
        StatBusCount = snapshot.busCount;
        StatSpecialEdCount = snapshot.specialEdCount;
        StatFullOfferings = snapshot.fullOfferings;
    }

    protected virtual void Dispose(bool disposing)
    {
        // Repeated calls do nothing after the first one.
        if (!_disposed)
        {
            if (disposing)
            {
                // Releases the debounce timer and both semaphores only on the explicit Dispose
                // path. The proxy handler goes first, so a later change cannot start the disposed
                // timer.
                WeakEventManager<IDataServiceProxy, EntityTypeChangedEventArgs>.RemoveHandler(
                    _dataServiceProxy, nameof(IDataServiceProxy.EntityTypeChanged), OnEntityTypeChanged);
                _entityChangeDebounceTimer?.Dispose();
                _userRefreshLock?.Dispose();
                _eventRefreshLock?.Dispose();
            }
            _disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        // Keeps the finalizer, if any is defined, from running for an object already disposed.
        GC.SuppressFinalize(this);
    }
    #endregion
}
