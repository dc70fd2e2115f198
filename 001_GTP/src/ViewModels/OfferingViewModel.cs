/*
 * Backs the weekly offerings tab ("Angebote"). It keeps an unfiltered, sorted copy of the offerings
 * held by the data service and a second collection bound to the grid, filtered by weekday and by a
 * search text that waits for typing to pause. New, edit, copy and delete go through OfferingEditView
 * and OfferingEditViewModel and reload the list only after they succeed. Print only raises
 * PrintRequested; the view builds the grid printout. The remaining commands open the dialogs that
 * serve the offerings: assigning all classes, the Excel import with its template, the online
 * publication (publish, view, retract), the AG wish planner and the cancellation notice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using GTP.Dialogs;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Models;
using GTP.Services;
using GTP.Types;
using GTP.UI.Services.Proxy;
using GTP.Utils;
using GTP.Views;
using GTPPersistence.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GTP.ViewModels;

public partial class OfferingViewModel : ViewModelBase
{
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger<OfferingViewModel> _logger;
    private readonly IConfigurationService _configurationService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Each change to SearchText restarts this 300 ms timer, so the grid is filtered once typing
    /// has paused; it is a DispatcherTimer, so its Tick and the filtering it triggers run on the UI
    /// thread.
    /// </summary>
    private readonly DispatcherTimer _searchDebounceTimer;

    /// <summary>
    /// Unfiltered source for filtering, class assignment and the cancellation notice.
    /// </summary>
    private List<Offering> _allOfferings = new();

    /// <summary>
    /// The grid stays bound to this one instance; FilterOfferings clears it and refills it instead
    /// of assigning a new collection.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Offering> _offerings = new();
    /// <summary>
    /// Every command guarded by CanEditOrDelete depends on this value, and
    /// OnSelectedOfferingChanged tells those commands to re-query it.
    /// </summary>
    [ObservableProperty] private Offering? _selectedOffering;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Set by FilterOfferings, for example "12 Angebote" when nothing is filtered, or "5 von 12
    /// Angeboten (gefiltert)" when the filters leave 5 of 12.
    /// </summary>
    [ObservableProperty] private string _countLabel = string.Empty;
    /// <summary>
    /// An option whose Day is null lets every day through, as FilterOfferings checks Day for null
    /// before narrowing.
    /// </summary>
    [ObservableProperty] private DayFilterOption _selectedDayFilter;

    public ObservableCollection<DayFilterOption> DayFilterOptions { get; }

    /// <summary>
    /// Print only raises this event; the view listens and does the printing.
    /// </summary>
    public event EventHandler? PrintRequested;

    public OfferingViewModel(
        IDataServiceProxy unitOfWork,
        ILogger<OfferingViewModel> logger,
        IConfigurationService configurationService,
        IServiceProvider serviceProvider) : base(logger)
    {
        _dataServiceProxy = unitOfWork;
        _logger = logger;
        _configurationService = configurationService;
        _serviceProvider = serviceProvider;

        // The list must not be empty, because its first entry becomes the initial day filter on
        // the next line.
        DayFilterOptions = new ObservableCollection<DayFilterOption>(DayFilterOption.CreateList());
        // The field, not the property, so nothing is filtered during construction.
        _selectedDayFilter = DayFilterOptions[0];

        _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // The timer is stopped before filtering, so one pause in typing filters once and does not
        // filter again every 300 ms.
        _searchDebounceTimer.Tick += (s, e) =>
        {
            _searchDebounceTimer.Stop();
            FilterOfferings();
        };

        // The subscription goes through WeakEventManager, so the proxy's event keeps no strong
        // reference to this view model. Every entity change reaches OnEntityTypeChanged, which
        // picks out only offering loads.
        WeakEventManager<IDataServiceProxy, EntityTypeChangedEventArgs>.AddHandler(_dataServiceProxy, nameof(IDataServiceProxy.EntityTypeChanged), OnEntityTypeChanged);
    }

    public Configuration Configuration => _configurationService.Configuration;

    /// <summary>
    /// When Configuration is null, the fixed "Nicht lizenziert" text is shown.
    /// </summary>
    public string LicenceOwner => Configuration?.LicenceOwner ?? "Nicht lizenziert";

    /// <summary>
    /// Shows what the data service already holds; nothing is fetched from the database.
    /// </summary>
    public async Task InitializeAsync()
    {
        await InitializeWithExistingDataAsync();
    }

    protected override Task InitializeWithExistingDataAsync()
    {
        // RebuildOfferings changes the bound collection, so it runs on the UI dispatcher at
        // DataBind priority. The returned Task completes after the rebuild has run.
        return Application.Current.Dispatcher.InvokeAsync(RebuildOfferings, DispatcherPriority.DataBind).Task;
    }

    [RelayCommand]
    private async Task RefreshOfferingsAsync()
    {
        // Clearing the text filters at once through OnSearchTextChanged, before the reload starts,
        // because an empty search does not wait for the timer.
        SearchText = string.Empty;
        await ExecuteWithLoadingAsync(LoadOfferingsAsync, "Angebote werden aktualisiert...");
    }

    [RelayCommand]
    private async Task NewOfferingAsync()
    {
        var editViewModel = _serviceProvider.GetRequiredService<OfferingEditViewModel>();
        // No offering is passed, and the second argument is false, unlike the true that
        // EditOfferingAsync passes for an existing one.
        editViewModel.Initialize(null, false);

        // Only a true result reloads; a null or false result leaves the list as it is.
        if (ShowEditDialog(editViewModel) == true)
        {
            await ExecuteWithLoadingAsync(LoadOfferingsAsync, "Angebote werden aktualisiert...");
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private async Task EditOfferingAsync()
    {
        // The check is repeated here because GridDoubleClickAsync calls this method directly,
        // outside the command's CanExecute.
        if (SelectedOffering == null) return;

        var editViewModel = _serviceProvider.GetRequiredService<OfferingEditViewModel>();
        editViewModel.Initialize(SelectedOffering, true);

        // The dialog is built here and not through ShowEditDialog, because the
        // ContinueWithNextRequested handler below must be able to close it.
        var dialog = new OfferingEditView
        {
            DataContext = editViewModel,
            Owner = WindowHelper.GetSafeOwner()
        };

        // The step follows the visible grid order. With three visible offerings, saving the one at
        // index 1 moves to index 2, and saving at index 2 closes the dialog. If the offering is no
        // longer visible, FirstOrDefault gives null, IndexOf gives -1, and the dialog closes too.
        editViewModel.ContinueWithNextRequested += (sender, offering) =>
        {
            // The next offering comes from the visible, possibly filtered, list; after the last one
            // the dialog closes as saved.
            var currentIndex = Offerings.IndexOf(Offerings.FirstOrDefault(o => o.Id == offering.Id));
            if (currentIndex >= 0 && currentIndex < Offerings.Count - 1)
            {
                var nextOffering = Offerings[currentIndex + 1];
                // Moving the grid selection keeps it on the offering the dialog now shows.
                SelectedOffering = nextOffering;
                editViewModel.UpdateOffering(nextOffering);
            }
            else
            {
                // A true DialogResult makes ShowDialog below return true, so the list is reloaded
                // after stepping through.
                dialog.DialogResult = true;
                dialog.Close();
            }
        };

        if (dialog.ShowDialog() == true)
        {
            await ExecuteWithLoadingAsync(LoadOfferingsAsync, "Angebote werden aktualisiert...");
        }
    }

    /// <summary>
    /// Copies the content fields, the teacher and the class links into a new offering on the next
    /// weekday (Friday wraps to Monday); the edit dialog decides whether it is saved.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private async Task CopyOfferingAsync()
    {
        var source = SelectedOffering;
        if (source == null) return;

        // The next day comes from the enum's value order with wrap-around: the last value has
        // index Length − 1, and (Length − 1 + 1) % Length is 0, the first value.
        var days = Enum.GetValues<Day>();
        // Id is not set, so the edit dialog gets an offering that is not yet stored.
        // Participations and IsOnlinePublished are not carried over.
        var copy = new Offering
        {
            Acronym = source.Acronym,
            Name = source.Name,
            OfferingType = source.OfferingType,
            TeacherId = source.TeacherId,
            Teacher = source.Teacher,
            FullDay = source.FullDay,
            IsPublic = source.IsPublic,
            MaxParticipants = source.MaxParticipants,
            Room = source.Room,
            StartTime = source.StartTime,
            EndTime = source.EndTime,
            AdditionalInformation = source.AdditionalInformation,
            Day = days[(Array.IndexOf(days, source.Day) + 1) % days.Length]
        };

        // The copy gets new link objects that point to it and share only the class, so the links
        // of the source offering stay as they are.
        foreach (var link in source.OfferingSchoolClasses)
        {
            copy.OfferingSchoolClasses.Add(new OfferingSchoolClass
            {
                SchoolClassId = link.SchoolClassId,
                SchoolClass = link.SchoolClass,
                Offering = copy
            });
        }

        var editViewModel = _serviceProvider.GetRequiredService<OfferingEditViewModel>();
        // The third argument, true, is passed only on this copy path.
        editViewModel.Initialize(copy, false, true);

        if (ShowEditDialog(editViewModel) == true)
        {
            await ExecuteWithLoadingAsync(LoadOfferingsAsync, "Angebote werden aktualisiert...");
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private void DeleteOffering()
    {
        var offering = SelectedOffering;
        if (offering == null) return;

        // Participants are counted from the proxy's in-memory students: a student counts if any
        // participation refers to this offering's Id.
        var participantCount = _dataServiceProxy.StudentsCollection.Count(s => s.Participations.Any(p => p.OfferingId == offering.Id));
        var warning = participantCount > 0
            ? $"Dem Angebot sind {participantCount} Kind(er) zugeordnet. Diese Zuordnungen werden entfernt."
            : null;
        // The warning can have one part, both parts joined by a newline, or none. With neither
        // part it stays null.
        if (offering.IsOnlinePublished)
        {
            warning = (warning == null ? "" : warning + "\n") +
                      "Dieses Angebot ist aktuell online veröffentlicht. Es wird erst nach erneuter Veröffentlichung auch online entfernt.";
        }

        // The confirmation names the offering as acronym, name and day description. The async
        // callback runs after the user answers.
        DialogService.ShowDeleteConfirm($"{offering.Acronym} – {offering.Name} ({EnumHelper.GetDescription(offering.Day)})", async result =>
        {
            if (!result) return;

            await ExecuteWithLoadingAsync(async () =>
            {
                try
                {
                    // If the delete throws, the reload is skipped and one of the catches below
                    // handles the error.
                    await _dataServiceProxy.DeleteOfferingAsync(offering.Id);
                    await LoadOfferingsAsync();
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    // In both concurrency cases the user sees DataConflictDialog, whose callback
                    // reloads the offerings.
                    _logger.LogWarning(ex, "Direct concurrency conflict while deleting offering {OfferingId}", offering.Id);
                    new DataConflictDialog(async () => await LoadOfferingsAsync()) { Owner = WindowHelper.GetSafeOwner() }.ShowDialog();
                }
                catch (InvalidOperationException ex) when (ex.InnerException is DbUpdateConcurrencyException)
                {
                    // The when filter only takes InvalidOperationExceptions that wrap a
                    // concurrency error; any other kind falls through to the general catch below.
                    _logger.LogWarning(ex, "Concurrency conflict while deleting offering {OfferingId}", offering.Id);
                    new DataConflictDialog(async () => await LoadOfferingsAsync()) { Owner = WindowHelper.GetSafeOwner() }.ShowDialog();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error deleting offering");
                    DialogService.ShowError($"Fehler beim Löschen des Angebots: {ex.Message}");
                }
            }, "Angebot wird gelöscht...");
        }, warning);
    }

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void Print()
    {
        PrintRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ClearSearch()
    {
        // The timer is stopped first, so a tick still pending cannot filter with the old text
        // after the field has been cleared.
        _searchDebounceTimer.Stop();
        SearchText = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private async Task GridDoubleClickAsync()
    {
        // The double click shares the edit path, including the step to the next offering.
        await EditOfferingAsync();
    }

    /// <summary>
    /// Gives every public offering all classes (AssignAllClassesDialog does the saving).
    /// </summary>
    [RelayCommand]
    private async Task AssignAllClassesAsync()
    {
        // Both lists are taken once before the checks, so the dialog works on this snapshot.
        var allSchoolClasses = _dataServiceProxy.SchoolClassesCollection.ToList();
        var publicOfferings = _allOfferings.Where(o => o.IsPublic).ToList();

        // Classes are checked before public offerings, so with neither present only the message
        // about classes appears.
        if (!allSchoolClasses.Any())
        {
            DialogService.ShowInfo("Keine Klassen vorhanden. Bitte erstellen Sie zuerst Klassen.");
            return;
        }

        if (!publicOfferings.Any())
        {
            DialogService.ShowInfo("Keine öffentlichen Angebote vorhanden.\n\nNur Angebote mit aktiviertem Haken 'Öffentlich' werden berücksichtigt.");
            return;
        }

        // The last argument counts all offerings, including those that are not public.
        var viewModel = new AssignAllClassesDialogViewModel(
            _dataServiceProxy,
            _serviceProvider.GetRequiredService<ILogger<AssignAllClassesDialogViewModel>>(),
            publicOfferings,
            allSchoolClasses,
            _allOfferings.Count);

        new AssignAllClassesDialog
        {
            DataContext = viewModel,
            Owner = WindowHelper.GetSafeOwner()
        }.ShowDialog();

        // The list is reloaded however the dialog was closed.
        await ExecuteWithLoadingAsync(LoadOfferingsAsync, "Angebote werden aktualisiert...");
    }

    [RelayCommand]
    private async Task PublishOfferingsOnlineAsync()
    {
        // The dialog is created through a factory, so an exception thrown while creating it is
        // caught in ShowOnlineDialogAsync.
        await ShowOnlineDialogAsync(() => new PublishOfferingsDialog(), "PublishOfferings");
    }

    [RelayCommand]
    private void ViewOnlineOfferings()
    {
        try
        {
            // Only viewing happens here, so no reload follows.
            new ViewOnlineOfferingsDialog { Owner = WindowHelper.GetSafeOwner() }.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Öffnen des ViewOnlineOfferings-Dialogs");
            DialogService.ShowError($"Fehler beim Öffnen des Dialogs:\n{ex.Message}", "Fehler");
        }
    }

    [RelayCommand]
    private async Task RetractOfferingsOnlineAsync()
    {
        await ShowOnlineDialogAsync(() => new RetractOfferingsDialog(), "RetractOfferings");
    }

    /// <summary>
    /// The planner reports whether it changed assignments; only then are the offerings reloaded.
    /// </summary>
    [RelayCommand]
    private async Task OpenOfferingWishPlannerAsync()
    {
        try
        {
            if (OfferingWishPlannerDialog.ShowPlanner(WindowHelper.GetSafeOwner()))
            {
                // Here the proxy reloads all of its data, not only the offerings as
                // LoadOfferingsAsync does.
                await ExecuteWithLoadingAsync(async () => await _dataServiceProxy.LoadDataAsync(), "Daten werden aktualisiert...");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Öffnen des Angebotswunsch-Planers");
            DialogService.ShowError($"Fehler beim Öffnen des Dialogs:\n{ex.Message}", "Fehler");
        }
    }

    /// <summary>
    /// Opens the cancellation notice ("Ausfallmeldung") with the selected offering preselected.
    /// </summary>
    [RelayCommand]
    private void ReportCancellation()
    {
        try
        {
            // SelectedOffering may be null, and the dialog gets the unfiltered list, not the
            // filtered grid content.
            var viewModel = new CancellationNoticeViewModel(
                _allOfferings,
                SelectedOffering,
                _dataServiceProxy,
                _serviceProvider.GetRequiredService<IEmailService>(),
                Configuration,
                _serviceProvider.GetRequiredService<ILogger<CancellationNoticeViewModel>>());

            new CancellationNoticeDialog(viewModel) { Owner = WindowHelper.GetSafeOwner() }.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Öffnen der Ausfallmeldung");
            DialogService.ShowError($"Fehler beim Öffnen des Dialogs:\n{ex.Message}", "Fehler");
        }
    }

    /// <summary>
    /// Reads offerings from an Excel file; the preview dialog stores the accepted rows.
    /// </summary>
    [RelayCommand]
    private async Task ImportOfferingsFromExcelAsync()
    {
        var file = MasterdataImportPreviewDialog.AskForExcelFile("Angeboten");
        // A null result ends the command without a loading overlay.
        if (file == null) return;

        await ExecuteWithLoadingAsync(async () =>
        {
            // The import is handed over as a factory, so the reading runs inside ReadAndShowAsync.
            // Only a true result reloads the offerings.
            if (await MasterdataImportPreviewDialog.ReadAndShowAsync(
                    () => _serviceProvider.GetRequiredService<ImportMasterdataService>().ImportOfferingsFromExcelAsync(file), "Angebote", _dataServiceProxy, _logger))
            {
                await LoadOfferingsAsync();
            }
        }, "Excel-Datei wird eingelesen...");
    }

    [RelayCommand]
    private void CreateOfferingsTemplate()
    {
        // The template is written through the callback for the file that SaveTemplate supplies.
        MasterdataImportPreviewDialog.SaveTemplate("Angebote", file => _serviceProvider.GetRequiredService<ImportMasterdataService>().CreateOfferingsTemplate(file), _logger);
    }

    /// <summary>
    /// Shows one of the online dialogs and reloads afterwards, so the published state is current.
    /// </summary>
    private async Task ShowOnlineDialogAsync(Func<Window> createDialog, string name)
    {
        try
        {
            // Errors while creating, showing or reloading all end in the same error message.
            var dialog = createDialog();
            dialog.Owner = WindowHelper.GetSafeOwner();
            dialog.ShowDialog();

            // The list is reloaded whatever the dialog's result, so the published state shown is
            // current.
            await ExecuteWithLoadingAsync(LoadOfferingsAsync, "Angebote werden aktualisiert...");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Öffnen des {Dialog}-Dialogs", name);
            DialogService.ShowError($"Fehler beim Öffnen des Dialogs:\n{ex.Message}", "Fehler");
        }
    }

    /// <summary>
    /// ShowDialog's nullable result is passed on; the callers compare it with true, so null and
    /// false both skip the reload.
    /// </summary>
    private bool? ShowEditDialog(OfferingEditViewModel editViewModel)
    {
        return new OfferingEditView
        {
            DataContext = editViewModel,
            Owner = WindowHelper.GetSafeOwner()
        }.ShowDialog();
    }

    private bool CanEditOrDelete() => SelectedOffering != null;

    private bool CanPrint() => !IsLoading;

    /// <summary>
    /// CommunityToolkit commands re-query CanExecute only when notified, so each command that uses
    /// CanEditOrDelete has to be listed here. Print is left out because it depends on IsLoading.
    /// </summary>
    partial void OnSelectedOfferingChanged(Offering? value)
    {
        EditOfferingCommand.NotifyCanExecuteChanged();
        CopyOfferingCommand.NotifyCanExecuteChanged();
        DeleteOfferingCommand.NotifyCanExecuteChanged();
        GridDoubleClickCommand.NotifyCanExecuteChanged();
    }

    partial void OnSearchTextChanged(string value)
    {
        // Stopping and then starting restarts the 300 ms wait. Typing "S", "Sp", "Spo" with short
        // gaps filters only once, after "Spo". Empty or whitespace text filters at once.
        _searchDebounceTimer.Stop();
        if (string.IsNullOrWhiteSpace(value))
        {
            FilterOfferings();
        }
        else
        {
            _searchDebounceTimer.Start();
        }
    }

    partial void OnSelectedDayFilterChanged(DayFilterOption value)
    {
        // A change of day filter is applied at once, without the search timer.
        FilterOfferings();
    }

    protected override void OnLoadingStateChanged(bool isLoading)
    {
        base.OnLoadingStateChanged(isLoading);
        // Print is re-queried whenever loading starts or ends, since CanPrint returns false while
        // IsLoading is true.
        PrintCommand.NotifyCanExecuteChanged();
    }

    private async Task LoadOfferingsAsync()
    {
        try
        {
            // The proxy reloads only the offerings. Errors are logged and shown but not rethrown,
            // so the caller's loading wrapper finishes normally.
            await _dataServiceProxy.LoadEntityTypeAsync<Offering>();
            await Application.Current.Dispatcher.InvokeAsync(RebuildOfferings, DispatcherPriority.DataBind);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading offerings");
            // The message goes through the dispatcher, so it is shown on the UI thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
                DialogService.ShowError($"Die Angebote konnten nicht geladen werden:\n{ex.Message}", "Fehler beim Laden"));
        }
    }

    /// <summary>
    /// Sorted by day, offering type and acronym; the selection survives only if an offering with
    /// the same Id is still there.
    /// </summary>
    private void RebuildOfferings()
    {
        // The list is rebuilt each time from the proxy's collection, in order of Day, then
        // OfferingType, then Acronym.
        _allOfferings = _dataServiceProxy.OfferingsCollection
            .OrderBy(o => o.Day)
            .ThenBy(o => o.OfferingType)
            .ThenBy(o => o.Acronym)
            .ToList();
        FilterOfferings();

        // Matching is by Id. If an offering with that Id is still there, SelectedOffering keeps
        // the object it held before the reload.
        if (SelectedOffering != null && _allOfferings.All(o => o.Id != SelectedOffering.Id))
        {
            SelectedOffering = null;
        }
    }

    /// <summary>
    /// Applies the day filter, then a case-insensitive substring match on acronym, name, room,
    /// teacher, additional information and the German day name.
    /// </summary>
    private void FilterOfferings()
    {
        IEnumerable<Offering> filtered = _allOfferings;

        // A null filter option or a null Day leaves every day in.
        if (SelectedDayFilter?.Day != null)
        {
            var day = SelectedDayFilter.Day.Value;
            filtered = filtered.Where(o => o.Day == day);
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Leading and trailing spaces are trimmed, so " Sport " matches the same as "Sport".
            var search = SearchText.Trim();
            filtered = filtered.Where(o =>
                Contains(o.Acronym, search) ||
                Contains(o.Name, search) ||
                Contains(o.Room, search) ||
                Contains(o.Teacher?.Name, search) ||
                Contains(o.AdditionalInformation, search) ||
                Contains(EnumHelper.GetDescription(o.Day), search));
        }

        // Clear followed by Add keeps the same collection instance, which the grid is bound to.
        Offerings.Clear();
        foreach (var offering in filtered)
        {
            Offerings.Add(offering);
        }

        // The label compares the visible count with the full count; they differ only when a filter
        // removed offerings.
        CountLabel = Offerings.Count == _allOfferings.Count
            ? $"{Offerings.Count} Angebote"
            : $"{Offerings.Count} von {_allOfferings.Count} Angeboten (gefiltert)";
    }

    /// <summary>
    /// A null field never matches. The comparison ignores case, so "sport" finds "Sport".
    /// </summary>
    private static bool Contains(string? value, string search) =>
        value?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Only "Load" of offerings rebuilds the list; other types and operations are ignored.
    /// </summary>
    private async void OnEntityTypeChanged(object? sender, EntityTypeChangedEventArgs e)
    {
        // The operation is compared as the exact string "Load". Saves, deletes and other entity
        // types do not trigger a rebuild.
        if (e.EntityType == typeof(Offering) && e.Operation == "Load")
        {
            try
            {
                // The handler is async void, so any error is caught and logged here rather than
                // escaping to the dispatcher.
                await Application.Current.Dispatcher.InvokeAsync(RebuildOfferings, DispatcherPriority.DataBind);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating offerings from entity change event");
            }
        }
    }
}
