/*
 * Backs the classes tab ("Klassen"). It keeps an unfiltered, sorted copy of the school classes held
 * by the data service and a second collection bound to the grid, filtered by a search text that
 * waits for typing to pause. New, edit and delete go through SchoolClassEditView and
 * SchoolClassEditViewModel and reload the list only after they succeed; editing can step on to the
 * next class of the visible list. Print only raises PrintRequested; the view builds the grid
 * printout. The Excel import reads a file through ImportMasterdataService and shows the preview
 * dialog, which stores the accepted rows.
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
using GTP.Services;
using GTP.UI.Services.Proxy;
using GTP.Utils;
using GTP.Views;
using GTPPersistence.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GTP.ViewModels;

public partial class SchoolClassViewModel : ViewModelBase
{
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger<SchoolClassViewModel> _logger;
    private readonly IConfigurationService _configurationService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Each keystroke stops and restarts this timer, so the filter runs once, 300 ms after typing
    /// pauses. For example, typing "5a" quickly filters once, not twice.
    /// </summary>
    private readonly DispatcherTimer _searchDebounceTimer;

    /// <summary>
    /// Unfiltered source for the search; each rebuild replaces it.
    /// </summary>
    private List<SchoolClass> _allSchoolClasses = new();

    /// <summary>
    /// FilterSchoolClasses clears and refills this same instance rather than assigning a new
    /// collection, so the grid's binding keeps pointing at it.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SchoolClass> _schoolClasses = new();
    [ObservableProperty] private SchoolClass? _selectedSchoolClass;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _countLabel = string.Empty;

    public event EventHandler? PrintRequested;

    public SchoolClassViewModel(
        IDataServiceProxy unitOfWork,
        ILogger<SchoolClassViewModel> logger,
        IConfigurationService configurationService,
        IServiceProvider serviceProvider) : base(logger)
    {
        _dataServiceProxy = unitOfWork;
        _logger = logger;
        _configurationService = configurationService;
        _serviceProvider = serviceProvider;

        _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _searchDebounceTimer.Tick += (s, e) =>
        {
            // Stopping first makes each pause fire the filter once instead of every 300 ms while
            // the timer runs.
            _searchDebounceTimer.Stop();
            FilterSchoolClasses();
        };

        // The weak subscription means the proxy's event does not keep this view model alive.
        WeakEventManager<IDataServiceProxy, EntityTypeChangedEventArgs>.AddHandler(_dataServiceProxy, nameof(IDataServiceProxy.EntityTypeChanged), OnEntityTypeChanged);
    }

    public Configuration Configuration => _configurationService.Configuration;

    /// <summary>
    /// Falls back to the unlicensed text when either the configuration or its owner is null.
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
        // The rebuild touches the bound collection, so it runs on the UI thread at DataBind
        // priority. The returned task completes after the rebuild has run.
        return Application.Current.Dispatcher.InvokeAsync(RebuildSchoolClasses, DispatcherPriority.DataBind).Task;
    }

    [RelayCommand]
    private async Task RefreshSchoolClassesAsync()
    {
        // Clearing the text filters immediately through OnSearchTextChanged, before the reload
        // rebuilds the list again with the fresh data.
        SearchText = string.Empty;
        await ExecuteWithLoadingAsync(LoadSchoolClassesAsync, "Klassen werden aktualisiert...");
    }

    [RelayCommand]
    private async Task NewSchoolClassAsync()
    {
        // A new edit view model and dialog are built for every call, so no state carries over
        // between dialogs.
        var editViewModel = new SchoolClassEditViewModel(_dataServiceProxy, _serviceProvider.GetRequiredService<ILogger<SchoolClassEditViewModel>>());
        var dialog = new SchoolClassEditView
        {
            DataContext = editViewModel,
            Owner = WindowHelper.GetSafeOwner()
        };

        // Only a true result reloads; cancelling leaves the list and selection untouched.
        if (dialog.ShowDialog() == true)
        {
            await ExecuteWithLoadingAsync(LoadSchoolClassesAsync, "Klassen werden aktualisiert...");
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private async Task EditSchoolClassAsync()
    {
        // The guard matters because GridDoubleClickAsync calls this method directly, not only
        // through the command's CanExecute.
        if (SelectedSchoolClass == null) return;

        var editViewModel = new SchoolClassEditViewModel(_dataServiceProxy, _serviceProvider.GetRequiredService<ILogger<SchoolClassEditViewModel>>(), SelectedSchoolClass, true);
        var dialog = new SchoolClassEditView
        {
            DataContext = editViewModel,
            Owner = WindowHelper.GetSafeOwner()
        };

        // Example: with three visible classes, saving the one at index 1 loads index 2 into the
        // same dialog. Saving index 2, or a class no longer in the list (index -1), closes the
        // dialog.
        editViewModel.ContinueWithNextRequested += (sender, schoolClass) =>
        {
            // The next class comes from the visible, possibly filtered, list; after the last one
            // the dialog closes as saved.
            var currentIndex = SchoolClasses.IndexOf(SchoolClasses.FirstOrDefault(t => t.Id == schoolClass.Id));
            if (currentIndex >= 0 && currentIndex < SchoolClasses.Count - 1)
            {
                var nextSchoolClass = SchoolClasses[currentIndex + 1];
                // Moving the selection keeps the grid in step with the class shown in the dialog.
                SelectedSchoolClass = nextSchoolClass;
                editViewModel.UpdateSchoolClass(nextSchoolClass);
            }
            else
            {
                dialog.DialogResult = true;
                dialog.Close();
            }
        };

        // However many classes were saved in a row, the list is reloaded once, after the dialog
        // closes.
        if (dialog.ShowDialog() == true)
        {
            await ExecuteWithLoadingAsync(LoadSchoolClassesAsync, "Klassen werden aktualisiert...");
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private void DeleteSchoolClass()
    {
        // The local copy lets the confirm callback delete the class selected at click time, even
        // if the selection changes meanwhile.
        var schoolClass = SelectedSchoolClass;
        if (schoolClass == null) return;

        // Children of the class lose their class, so the user is told how many there are.
        var studentCount = _dataServiceProxy.StudentsCollection.Count(s => s.SchoolClassId == schoolClass.Id);
        var warning = studentCount > 0
            ? $"Der Klasse sind {studentCount} Kind(er) zugeordnet."
            : null;

        DialogService.ShowDeleteConfirm($"Klasse {schoolClass.Name}", async result =>
        {
            if (!result) return;

            await ExecuteWithLoadingAsync(async () =>
            {
                try
                {
                    // The reload runs only when the delete succeeded; every failure path below
                    // leaves the list as it was.
                    await _dataServiceProxy.DeleteSchoolClassAsync(schoolClass.Id);
                    await LoadSchoolClassesAsync();
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    _logger.LogWarning(ex, "Direct concurrency conflict while deleting school class {SchoolClassId}", schoolClass.Id);
                    // The conflict dialog receives the reload as a callback instead of this method
                    // reloading by itself.
                    new DataConflictDialog(async () => await LoadSchoolClassesAsync()) { Owner = WindowHelper.GetSafeOwner() }.ShowDialog();
                }
                catch (InvalidOperationException ex) when (ex.InnerException is DbUpdateConcurrencyException)
                {
                    // The filter catches a concurrency conflict wrapped in an
                    // InvalidOperationException. Other InvalidOperationExceptions fall through to
                    // the general handler.
                    _logger.LogWarning(ex, "Concurrency conflict while deleting school class {SchoolClassId}", schoolClass.Id);
                    new DataConflictDialog(async () => await LoadSchoolClassesAsync()) { Owner = WindowHelper.GetSafeOwner() }.ShowDialog();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error deleting school class");
                    // Any other failure shows its message; the list is not reloaded.
                    DialogService.ShowError($"Fehler beim Löschen der Klasse: {ex.Message}");
                }
            }, "Klasse wird gelöscht...");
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
        // Stopping the timer drops a pending tick. The empty text then filters immediately through
        // OnSearchTextChanged.
        _searchDebounceTimer.Stop();
        SearchText = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private async Task GridDoubleClickAsync()
    {
        await EditSchoolClassAsync();
    }

    /// <summary>
    /// Reads school classes from an Excel file; the preview dialog stores the accepted rows.
    /// </summary>
    [RelayCommand]
    private async Task ImportSchoolClassesFromExcelAsync()
    {
        var file = MasterdataImportPreviewDialog.AskForExcelFile("Klassen");
        // A null file means the user cancelled the file choice, so nothing is read.
        if (file == null) return;

        await ExecuteWithLoadingAsync(async () =>
        {
            // The reload runs only when the dialog reports true.
            if (await MasterdataImportPreviewDialog.ReadAndShowAsync(
                    () => _serviceProvider.GetRequiredService<ImportMasterdataService>().ImportSchoolClassesFromExcelAsync(file), "Klassen", _dataServiceProxy, _logger))
            {
                await LoadSchoolClassesAsync();
            }
        }, "Excel-Datei wird eingelesen...");
    }

    [RelayCommand]
    private void CreateSchoolClassesTemplate()
    {
        MasterdataImportPreviewDialog.SaveTemplate("Klassen", file => _serviceProvider.GetRequiredService<ImportMasterdataService>().CreateSchoolClassesTemplate(file), _logger);
    }

    private bool CanEditOrDelete() => SelectedSchoolClass != null;

    /// <summary>
    /// Printing is blocked while loading; OnLoadingStateChanged re-evaluates this check whenever
    /// IsLoading flips.
    /// </summary>
    private bool CanPrint() => !IsLoading;

    partial void OnSelectedSchoolClassChanged(SchoolClass? value)
    {
        // All three commands share CanEditOrDelete, so each must be told when the selection
        // changes.
        EditSchoolClassCommand.NotifyCanExecuteChanged();
        DeleteSchoolClassCommand.NotifyCanExecuteChanged();
        GridDoubleClickCommand.NotifyCanExecuteChanged();
    }

    partial void OnSearchTextChanged(string value)
    {
        _searchDebounceTimer.Stop();
        // Empty or whitespace text shows the full list without delay; any other text waits for the
        // debounce.
        if (string.IsNullOrWhiteSpace(value))
        {
            FilterSchoolClasses();
        }
        else
        {
            _searchDebounceTimer.Start();
        }
    }

    protected override void OnLoadingStateChanged(bool isLoading)
    {
        base.OnLoadingStateChanged(isLoading);
        PrintCommand.NotifyCanExecuteChanged();
    }

    private async Task LoadSchoolClassesAsync()
    {
        try
        {
            // The data service is loaded first, and the rebuild then copies its collection on the
            // UI thread.
            await _dataServiceProxy.LoadEntityTypeAsync<SchoolClass>();
            await Application.Current.Dispatcher.InvokeAsync(RebuildSchoolClasses, DispatcherPriority.DataBind);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading school classes");
            // The error dialog is marshalled to the UI thread because the failure may surface
            // after an await off it.
            await Application.Current.Dispatcher.InvokeAsync(() =>
                DialogService.ShowError($"Die Klassen konnten nicht geladen werden:\n{ex.Message}", "Fehler beim Laden"));
        }
    }

    /// <summary>
    /// Copies the service's classes sorted by name, filters them and keeps the selection only if a
    /// class with the same Id is still there.
    /// </summary>
    private void RebuildSchoolClasses()
    {
        // ToList takes a snapshot, so later changes to the service collection stay invisible to
        // the search until the next rebuild.
        _allSchoolClasses = _dataServiceProxy.SchoolClassesCollection.OrderBy(c => c.Name).ToList();
        FilterSchoolClasses();

        // The selection is matched by Id, not by reference, and is cleared only when no class with
        // that Id remains.
        if (SelectedSchoolClass != null && _allSchoolClasses.All(c => c.Id != SelectedSchoolClass.Id))
        {
            SelectedSchoolClass = null;
        }
    }

    /// <summary>
    /// Case-insensitive substring match on name, class teacher and additional information.
    /// </summary>
    private void FilterSchoolClasses()
    {
        IEnumerable<SchoolClass> filtered = _allSchoolClasses;
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Example: "  mül " is trimmed to "mül" and matches a class whose teacher is named
            // "Müller", in any letter case.
            var search = SearchText.Trim();
            filtered = filtered.Where(c =>
                Contains(c.Name, search) ||
                Contains(c.Teacher?.Name, search) ||
                Contains(c.AdditionalInformation, search));
        }

        // Clearing and refilling raises collection-changed notifications on the bound instance
        // instead of replacing it.
        SchoolClasses.Clear();
        foreach (var schoolClass in filtered)
        {
            SchoolClasses.Add(schoolClass);
        }

        // Example: 12 matches out of 30 reads "12 von 30 Klassen (gefiltert)". When the search
        // matches all 30, it reads "30 Klassen", as with no search.
        CountLabel = SchoolClasses.Count == _allSchoolClasses.Count
            ? $"{SchoolClasses.Count} Klassen"
            : $"{SchoolClasses.Count} von {_allSchoolClasses.Count} Klassen (gefiltert)";
    }

    /// <summary>
    /// A null field never matches, so classes without a teacher are found only by name or
    /// additional information.
    /// </summary>
    private static bool Contains(string? value, string search) =>
        value?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Only "Load" of school classes rebuilds the list; other types and operations are ignored.
    /// </summary>
    private async void OnEntityTypeChanged(object? sender, EntityTypeChangedEventArgs e)
    {
        // The operation is compared as an exact, case-sensitive string.
        if (e.EntityType == typeof(SchoolClass) && e.Operation == "Load")
        {
            // The try keeps a failing rebuild from escaping this async void handler, where nothing
            // could await it; the error is only logged.
            try
            {
                await Application.Current.Dispatcher.InvokeAsync(RebuildSchoolClasses, DispatcherPriority.DataBind);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating school classes from entity change event");
            }
        }
    }
}
