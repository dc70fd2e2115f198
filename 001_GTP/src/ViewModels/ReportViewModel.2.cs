/*
 * Drives the report screen: it asks the report service to calculate a Report from the data proxy's
 * student, offering and class collections plus the configuration, then publishes the result on the
 * UI dispatcher and raises change notifications for every grid-bound collection. Calculation runs
 * on an explicit refresh (InitializeAsync or RefreshReportsAsync) and also after entity changes,
 * which are coalesced by a 200 ms one-shot timer. Two single-slot semaphores keep the two paths
 * apart: a user refresh holds one lock, and the timer path skips its run while that lock is taken.
 * Print commands only raise PrintRequested with a report key for a handler to act on, and Excel
 * export hands the current Report to the report service.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Entities;
using GTP.Services;
using GTP.UI.Services.Proxy;
using GTP.Types;
using GTP.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GTP.Config;
using Telerik.Windows.Controls;
using GTP.Assets;
using Microsoft.Win32;
using GTPPersistence.Repositories;
using System.Windows.Threading;

namespace GTP.ViewModels
{
    /// <summary>
    /// ViewModel for the Report management view
    /// </summary>
    public partial class ReportViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Shared source of the entity collections; the same instances are read for calculation and
        /// exposed through Students, Offerings, SchoolClasses and Teachers.
        /// </summary>
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<ReportViewModel> _logger;
        private readonly IConfigurationService _configurationService;
        private readonly IReportService _reportService;

        // Thread-safe debouncing for entity type changes to prevent excessive refreshes
        private System.Timers.Timer? _entityChangeDebounceTimer;
        /// <summary>
        /// Written by the entity-change handler and read on the timer's thread-pool callback, hence
        /// volatile; true means a relevant change has arrived that no refresh has handled yet.
        /// </summary>
        private volatile bool _hasPendingEntityChanges = false;
        /// <summary>
        /// Makes Dispose idempotent: a second call finds it true and does nothing.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Replaced as a whole by each refresh; the generated setter notifies only when the new
        /// instance differs from the old one.
        /// </summary>
        [ObservableProperty] private Report _report;
        /// <summary>
        /// Filled in LoadDataAsync with offerings sorted by their ToString text.
        /// </summary>
        [ObservableProperty] private ObservableCollection<Offering> _offeringsForFilter;
        /// <summary>
        /// Filled in LoadDataAsync with classes sorted by Name.
        /// </summary>
        [ObservableProperty] private ObservableCollection<SchoolClass> _schoolClassesForFilter;
        [ObservableProperty] private Offering? _selectedOffering;
        [ObservableProperty] private SchoolClass? _selectedSchoolClass;
        [ObservableProperty] private string? _filterDescription;
        [ObservableProperty] private bool _hasStudentFilters;

        /// <summary>
        /// Help view model
        /// </summary>
        public HelpViewModel HelpViewModel { get; }

        // Exposed properties for OfferingType descriptions to avoid XAML binding issues
        public string GroupUntil13LabelDisplay => OfferingType.GroupUntil13.GetDescription();
        /// <summary>
        /// Each getter calls GetDescription on every read, so a PropertyChanged for the name is
        /// enough to make bindings show a renamed label.
        /// </summary>
        public string LunchLabelDisplay => OfferingType.Lunch.GetDescription();
        public string LearnTimeLabelDisplay => OfferingType.LearnTime.GetDescription();
        public string AgLabelDisplay => OfferingType.Ag.GetDescription();

        /// <summary>
        /// Wires label renames to change notifications for the four label display properties; if
        /// the App or its provider cannot supply the label service, nothing is subscribed and the
        /// labels only update when the bindings re-read them on their own.
        /// </summary>
        private void SubscribeToLabelChanges()
        {
            // Subscribe to label changes to update display properties  
            var app = Application.Current as App;
            // Resolved through the App's provider with GetService, which yields null rather than
            // throwing when the service is not registered.
            var labelService = app?.ServiceProvider?.GetService(typeof(OfferingTypeLabelService)) as OfferingTypeLabelService;
            if (labelService != null)
            {
                // The lambda captures this view model.
                labelService.LabelsChanged += (s, e) =>
                {
                    OnPropertyChanged(nameof(GroupUntil13LabelDisplay));
                    OnPropertyChanged(nameof(LunchLabelDisplay));
                    OnPropertyChanged(nameof(LearnTimeLabelDisplay));
                    OnPropertyChanged(nameof(AgLabelDisplay));
                };
            }
        }

        // Optimized computed properties for XAML binding 
        public ObservableCollection<ReportLine> LearntimeData => Report?.LearnTime ?? new ObservableCollection<ReportLine>();
        /// <summary>
        /// Like LearntimeData, these fall back to a new empty collection when Report is null, so
        /// bindings never receive null; each such read creates a separate empty instance.
        /// </summary>
        public ObservableCollection<ReportLine> AgGroupData => Report?.AgGroups ?? new ObservableCollection<ReportLine>();
        public ObservableCollection<ReportLine> LunchData => Report?.LunchTime ?? new ObservableCollection<ReportLine>();
        public ObservableCollection<ReportLine> GroupData => Report?.Groups ?? new ObservableCollection<ReportLine>();
        public ObservableCollection<FullTimeOverviewReportLine> FulltimeStudentCountData => Report?.FulltimeStudentCount ?? new ObservableCollection<FullTimeOverviewReportLine>();
        public ObservableCollection<FullTimeClassOverviewReportLine> FulltimeClassOverviewData => Report?.FulltimeClassOverview ?? new ObservableCollection<FullTimeClassOverviewReportLine>();
        public ObservableCollection<FullTimeClassOverviewReportLine> FulltimeClassOverviewDetailedData => Report?.FulltimeClassOverviewDetailed ?? new ObservableCollection<FullTimeClassOverviewReportLine>();

        /// <summary>
        /// Public settable reference to a grid control.
        /// </summary>
        public RadGridView? StudentGridView { get; set; }

        /// <summary>
        /// Event raised when a print is requested for a specific report type
        /// </summary>
        public event EventHandler<string>? PrintRequested;

        /// <summary>
        /// Gets the current configuration
        /// </summary>
        public Configuration? Configuration => _configurationService.Configuration;

        /// <summary>
        /// Falls back to a fixed German text when no configuration is loaded or it has no licence
        /// owner.
        /// </summary>
        public string LicenceOwner => Configuration?.LicenceOwner ?? "Nicht lizenziert";

        /// <summary>
        /// Gets the teacher factor column header with percentage
        /// </summary>
        public string TeacherFactorHeader => $"LStd. ({Configuration?.KeyTeacherFactor ?? 0}%)";

        // Direct access to existing collections from DataServiceProxy
        public ObservableCollection<Student> Students => _dataServiceProxy.StudentsCollection;
        /// <summary>
        /// Pass-throughs to the proxy's collections, not copies, so edits made through the proxy
        /// show here directly.
        /// </summary>
        public ObservableCollection<Offering> Offerings => _dataServiceProxy.OfferingsCollection;
        public ObservableCollection<SchoolClass> SchoolClasses => _dataServiceProxy.SchoolClassesCollection;
        public ObservableCollection<Teacher> Teachers => _dataServiceProxy.TeachersCollection;

        /// <summary>
        /// Held for the whole of a user refresh; the timer path only probes it without waiting, so
        /// a running user refresh makes the timer path skip.
        /// </summary>
        private readonly SemaphoreSlim _userRefreshLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Lets only one debounced refresh run at a time; a timer callback that finds it taken
        /// re-arms the timer instead of waiting.
        /// </summary>
        private readonly SemaphoreSlim _eventRefreshLock = new SemaphoreSlim(1, 1);

        // Search functionality
        [ObservableProperty] private string _searchText = string.Empty;
        /// <summary>
        /// Set in LoadDataAsync to Visible when at least one school class is marked Absent,
        /// otherwise Collapsed.
        /// </summary>
        [ObservableProperty] private Visibility _absentHintVisibility = Visibility.Collapsed;

        /// <summary>
        /// Requires HelpViewModel to be registered, because GetRequiredService throws otherwise;
        /// the first parameter becomes the data proxy.
        /// </summary>
        public ReportViewModel(IDataServiceProxy unitOfWork, ILogger<ReportViewModel> logger, IConfigurationService configurationService, IReportService reportService, IServiceProvider serviceProvider)
            : base(logger)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;
            _configurationService = configurationService;
            _reportService = reportService;


            // Initialize help view model
            HelpViewModel = serviceProvider.GetRequiredService<HelpViewModel>();

            // Subscribe to label changes
            SubscribeToLabelChanges();                        // Initialize report

            // An empty Report makes CanPrint's Report check pass from the start, before any
            // calculation has run.
            Report = new Report();
            OfferingsForFilter = new ObservableCollection<Offering>();
            SchoolClassesForFilter = new ObservableCollection<SchoolClass>();

            // Initialize debounce timer for entity type changes
            _entityChangeDebounceTimer = new System.Timers.Timer(200);
            // AutoReset false makes the timer one-shot: it fires once per Start, so each burst of
            // changes yields a single callback unless the callback re-arms it.
            _entityChangeDebounceTimer.Elapsed += OnEntityChangeDebounceTimerElapsed;
            // The Elapsed handler runs on a thread-pool thread, which is why UI updates further
            // down go through the dispatcher.
            _entityChangeDebounceTimer.AutoReset = false;

            // Subscribe (weakly) to entity type changes from UnitOfWork
            WeakEventManager<IDataServiceProxy, EntityTypeChangedEventArgs>.AddHandler(_dataServiceProxy, "EntityTypeChanged", OnEntityTypeChanged);
        }

        /// <summary>
        /// Entry point for the first load; ExecuteWithLoadingAsync sets the loading state, which in
        /// turn disables the print and export commands through OnLoadingStateChanged.
        /// </summary>
        public async Task InitializeAsync()
        {
            // The German string is the loading message passed along with the work.
            await ExecuteWithLoadingAsync(async () =>
            {
                await LoadDataAsync();
            }, "Berichte werden geladen...");
        }

        /// <summary>
        /// Exposed to the view as RefreshReportsCommand by the toolkit generator.
        /// </summary>
        [RelayCommand]
        public async Task RefreshReportsAsync()
        {
            await ExecuteWithLoadingAsync(async () =>
            {
                // Taken inside the loading wrapper and released in finally, so an exception from
                // either load step cannot leave the lock held and block debounced refreshes.
                await _userRefreshLock.WaitAsync();
                try
                {
                    // Refresh student and offering data from database
                    await _dataServiceProxy.LoadDataAsync();

                    // Recalculate the reports and reload the filter data
                    await LoadDataAsync();
                }
                finally
                {
                    // Releasing here lets the next debounced callback run its refresh again.
                    _userRefreshLock.Release();
                }
            }, "Berichte werden aktualisiert...");
        }

        /// <summary>
        /// Clears the search filter
        /// </summary>
        [RelayCommand]
        private void ClearSearch()
        {
            // Resetting to empty rather than null keeps the non-nullable SearchText contract.
            SearchText = string.Empty;
        }

        
        /// <summary>
        /// Each print command follows the same pattern: re-check CanPrint, because Execute can be
        /// called directly without the CanExecute gate, then raise PrintRequested with a fixed key
        /// string naming the report.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPrint))]
        private void PrintFullTimeOverview()
        {
            // Leaves quietly instead of raising the event with no report or configuration.
            if (!CanPrint())
                return;

            try
            {
                // Subscribers run synchronously inside this try, so an exception thrown by a print
                // handler is logged and shown as a dialog instead of escaping the command.
                PrintRequested?.Invoke(this, "FullTimeOverview");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during PrintFullTimeOverview");
                DialogService.ShowError($"Fehler beim Drucken: {ex.Message}", "Druckfehler");
            }
        }
        
        /// <summary>
        /// Key "FulltimeStudentCountOverview" selects the student count printout.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPrint))]
        private void PrintFulltimeStudentCountOverview()
        {
            if (!CanPrint())
                return;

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
        /// Key "Overview" is sent for the general overview printout.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPrint))]
        private void PrintOverview()
        {
            if (!CanPrint())
                return;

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
        /// Command to print the regular full day offerings per class report
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPrint))]
        private void PrintFulltimeClassOverview()
        {
            if (!CanPrint())
                return;

            try
            {
                // Key "FulltimeClassOverview" selects the per-class full-day report.
                PrintRequested?.Invoke(this, "FulltimeClassOverview");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during PrintFulltimeClassOverview");
                DialogService.ShowError($"Fehler beim Drucken: {ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Command to print the Ganztags timetable
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPrint))]
        private void PrintGanztagsStundenplan()
        {
            if (!CanPrint())
                return;

            try
            {
                // Key "GanztagsStundenplan" selects the timetable printout.
                PrintRequested?.Invoke(this, "GanztagsStundenplan");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during PrintGanztagsStundenplan");
                DialogService.ShowError($"Fehler beim Drucken: {ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Command to print the detailed class overview
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPrint))]
        private void PrintFulltimeClassOverviewDetailed()
        {
            if (!CanPrint())
                return;

            try
            {
                // Key "FulltimeClassOverviewDetailed" selects the detailed per-class report.
                PrintRequested?.Invoke(this, "FulltimeClassOverviewDetailed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during PrintFulltimeClassOverviewDetailed");
                DialogService.ShowError($"Fehler beim Drucken: {ex.Message}", "Druckfehler");
            }
        }

        /// <summary>
        /// Export Ganztagsverteilung by Class to Excel
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPrint))]
        private async Task ExportFulltimeClassOverviewToExcelAsync()
        {
            // Same gate as the print commands; the loading wrapper below then keeps all of them
            // disabled while the export runs.
            if (!CanPrint())
                return;

            await ExecuteWithLoadingAsync(async () =>
            {
                try
                {
                    // Suggested file name carries a local timestamp, e.g. 14:05:09 on a given day
                    // gives Ganztagsverteilung_Klassen_<yyyyMMdd>_140509.xlsx, so repeated exports
                    // get distinct names.
                    var saveFileDialog = new SaveFileDialog
                    {
                        Filter = "Excel Dateien (*.xlsx)|*.xlsx",
                        FileName = $"Ganztagsverteilung_Klassen_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
                    };

                    // ShowDialog returns a nullable bool; cancelling or closing the dialog gives
                    // false or null, and no export takes place.
                    if (saveFileDialog.ShowDialog() == true)
                    {
                        // Exports the Report as it stands now; a debounced refresh finishing
                        // during the export may replace the property, but this call keeps the
                        // instance it was given.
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

        /// <summary>
        /// Gate shared by all print and export commands: no running load, a report present, and a
        /// loaded configuration.
        /// </summary>
        private bool CanPrint() => !IsLoading && Report != null && Configuration != null;

        /// <summary>
        /// Called when loading state changes to update command states
        /// </summary>
        protected override void OnLoadingStateChanged(bool isLoading)
        {
            // Because CanPrint reads IsLoading, every command's CanExecute must be re-queried
            // whenever the loading state flips, or buttons stay disabled after a load ends.
            base.OnLoadingStateChanged(isLoading);
            
            // Update command states when loading state changes
            PrintFullTimeOverviewCommand.NotifyCanExecuteChanged();
            PrintFulltimeStudentCountOverviewCommand.NotifyCanExecuteChanged();
            PrintOverviewCommand.NotifyCanExecuteChanged();
            PrintFulltimeClassOverviewCommand.NotifyCanExecuteChanged();
            PrintFulltimeClassOverviewDetailedCommand.NotifyCanExecuteChanged();
            ExportFulltimeClassOverviewToExcelCommand.NotifyCanExecuteChanged();
            PrintGanztagsStundenplanCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Called by InitializeAsync and RefreshReportsAsync; it recalculates the report, then
        /// rebuilds the sorted filter lists and the absent hint.
        /// </summary>
        protected override async Task LoadDataAsync()
        {
            // Errors from the calculation are already handled inside RefreshReportDataSafe, so
            // this catch sees failures from the sorting and filter steps.
            try
            {
                // Refresh report data on initial load
                await RefreshReportDataSafe();

                // Sort filter data off the UI thread
                var sortedOfferings = await Task.Run(() =>
                    Offerings.OrderBy(o => o.ToString()).ToList());

                // Sorting and the Absent scan run on the thread pool and read the proxy
                // collections from there; the lists they return are copies taken at that moment.
                var sortedSchoolClasses = await Task.Run(() =>
                    SchoolClasses.OrderBy(sc => sc.Name).ToList());

                // Check if any classes are absent - compute off UI thread
                var hasAbsentClasses = await Task.Run(() => SchoolClasses.Any(sc => sc.Absent));

                // Collections bound to the UI are replaced on the dispatcher; new instances are
                // assigned, so the generated setters notify the bindings.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A new collection is assigned rather than the old one cleared and refilled.
                    OfferingsForFilter = new ObservableCollection<Offering>(sortedOfferings);
                    SchoolClassesForFilter = new ObservableCollection<SchoolClass>(sortedSchoolClasses);

                    // Example: three classes, one with Absent true, makes the hint Visible; an
                    // empty class list gives Collapsed.
                    AbsentHintVisibility = hasAbsentClasses ? Visibility.Visible : Visibility.Collapsed;

                    // Notify property changes for report data
                    OnPropertyChanged(nameof(LearntimeData));
                    OnPropertyChanged(nameof(AgGroupData));
                    OnPropertyChanged(nameof(LunchData));
                    OnPropertyChanged(nameof(GroupData));
                    OnPropertyChanged(nameof(FulltimeStudentCountData));
                    OnPropertyChanged(nameof(FulltimeClassOverviewData));
                    OnPropertyChanged(nameof(FulltimeClassOverviewDetailedData));

                    // Notify command execution changed for commands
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
                // Logged first, then shown on the UI thread, because this code may have resumed on
                // a thread-pool thread.
                _logger.LogError(ex, "Error loading report data");
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    DialogService.ShowError($"Die Berichtsdaten konnten nicht geladen werden:\n{ex.Message}", "Fehler beim Laden");
                });
            }
        }



        /// <summary>
        /// Handles entity type change notifications from the UnitOfWork with debouncing
        /// </summary>
        private void OnEntityTypeChanged(object? sender, GTPPersistence.Repositories.EntityTypeChangedEventArgs e)
        {
            // Only respond to entities that affect reports
            if (e.EntityType == typeof(Student) ||
                e.EntityType == typeof(Offering) ||
                e.EntityType == typeof(SchoolClass) ||
                e.EntityType == typeof(Teacher))
            {
                // Structured logging keeps the entity type name and operation as separate fields.
                _logger.LogDebug("Entity type {EntityType} changed with operation {Operation}, scheduling debounced refresh",
                    e.EntityType.Name, e.Operation);

                // Set before the timer restarts so the callback that fires afterwards finds work
                // pending.
                _hasPendingEntityChanges = true;

                // Stop existing timer and restart to reset debounce window
                _entityChangeDebounceTimer!.Stop();
                // Stop then Start restarts the 200 ms window: changes at 0, 100 and 150 ms lead to
                // one callback about 350 ms after the first.
                _entityChangeDebounceTimer.Start();
            }
        }

        /// <summary>
        /// Handles debounced entity change refresh events with thread safety
        /// </summary>
        private async void OnEntityChangeDebounceTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            // Nothing to do if a refresh already cleared the flag after this timer was started.
            if (!_hasPendingEntityChanges)
                return;

            // Acquire event refresh lock before processing
            if (!await _eventRefreshLock.WaitAsync(0))
            {
                // Another debounced refresh is still running; restarting the timer retries about
                // 200 ms later so the pending change is not lost.
                _logger.LogDebug("Skipping entity change refresh - event refresh already in progress");
                _entityChangeDebounceTimer?.Start();
                return;
            }

            // Everything after the lock is acquired sits in try/finally, so the event lock is
            // released on every exit path.
            try
            {
                // Double-check user refresh lock status before proceeding (non-blocking)
                if (await _userRefreshLock.WaitAsync(0))
                {
                    // WaitAsync(0) only tests whether the user lock is free; it is returned at
                    // once, so a user refresh can start right after this check.
                    _userRefreshLock.Release(); // Release immediately after check
                    _logger.LogDebug("Processing debounced entity change refresh");
                    // Cleared before the calculation, so a change arriving during it sets the flag
                    // again and schedules another pass.
                    _hasPendingEntityChanges = false;
                    await RefreshReportDataSafe();
                }
                else
                {
                    // The flag stays true and the timer is not re-armed here; the next relevant
                    // entity change restarts it, and the running user refresh recalculates the
                    // report on its own.
                    _logger.LogDebug("Skipping entity change refresh - user refresh is active");
                }
            }
            catch (Exception ex)
            {
                // Caught here because this is an async void handler; an exception escaping it
                // could not be observed by any caller.
                _logger.LogError(ex, "Error during debounced entity change refresh");
            }
            finally
            {
                _eventRefreshLock.Release();
            }
        }

        /// <summary>
        /// Thread-safe report data refresh using ReportService
        /// </summary>
        private async Task RefreshReportDataSafe()
        {
            // Failures are logged and shown as a dialog instead of thrown, so callers such as
            // LoadDataAsync carry on after a failed calculation.
            try
            {
                // The calculation receives the proxy's live collections and the current
                // configuration, which may be null.
                _logger.LogDebug("Refreshing report data using ReportService");

                // Ask the ReportService to calculate the entire report (pure business logic, no UI updates)
                var calculatedReport = await _reportService.CalculateReportAsync(
                    _dataServiceProxy.StudentsCollection,
                    _dataServiceProxy.OfferingsCollection,
                    _dataServiceProxy.SchoolClassesCollection,
                    Configuration);

                // Update UI-bound properties on the Dispatcher thread
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The explicit OnPropertyChanged for Report below fires even when the service
                    // returns the same instance, a case in which the generated setter raises
                    // nothing.
                    Report = calculatedReport;
                    OnPropertyChanged(nameof(Report));
                    // TeacherFactorHeader is re-raised because the configuration may have changed;
                    // e.g. KeyTeacherFactor 25 gives "LStd. (25%)", and no configuration gives
                    // "LStd. (0%)".
                    OnPropertyChanged(nameof(TeacherFactorHeader));
                    // The derived collections read Report on each get, so each needs its own
                    // notification for grids to rebind.
                    OnPropertyChanged(nameof(LearntimeData));
                    OnPropertyChanged(nameof(AgGroupData));
                    OnPropertyChanged(nameof(LunchData));
                    OnPropertyChanged(nameof(GroupData));
                    OnPropertyChanged(nameof(FulltimeStudentCountData));
                    OnPropertyChanged(nameof(FulltimeClassOverviewData));
                    OnPropertyChanged(nameof(FulltimeClassOverviewDetailedData));
                });

                // This also runs after a successful update on the dispatcher.
                _logger.LogDebug("Report data refresh completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error refreshing report data");
                // The dialog is marshalled to the UI thread, since this method also runs from the
                // timer's thread-pool callback.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    DialogService.ShowError($"Die Berichte konnten nicht berechnet werden:\n{ex.Message}", "Fehler beim Berechnen");
                });
            }
        }

        /// <summary>
        /// Standard dispose pattern: managed members are released only when called from Dispose,
        /// and the _disposed flag makes repeated calls harmless.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    WeakEventManager<IDataServiceProxy, EntityTypeChangedEventArgs>.RemoveHandler(_dataServiceProxy, "EntityTypeChanged", OnEntityTypeChanged);
                    // Handler removal comes before timer disposal, so no new entity change can
                    // restart a timer that is being disposed.
                    _entityChangeDebounceTimer?.Dispose();

                    // The null-conditional calls make no difference here, since both semaphores
                    // are created in their field initialisers.
                    _userRefreshLock?.Dispose();
                    _eventRefreshLock?.Dispose();
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Public entry for cleanup; SuppressFinalize tells the runtime that no finalizer needs to
        /// run for this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
