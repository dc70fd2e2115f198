/*
 * Backs the teachers tab ("Lehrkräfte"). It keeps an unfiltered, sorted copy of the teachers held
 * by the data service and a second collection bound to the grid, filtered by a search text that
 * waits for typing to pause. New, edit and delete go through TeacherEditView/TeacherEditViewModel
 * and reload the list only after they succeed; editing can step on to the next teacher of the
 * visible list. Print only raises PrintRequested; the view builds the grid printout. The Excel
 * import reads a file through ImportMasterdataService and shows the preview dialog, which stores
 * the accepted rows.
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

public partial class TeacherViewModel : ViewModelBase
{
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger<TeacherViewModel> _logger;
    private readonly IConfigurationService _configurationService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Each change to SearchText stops and restarts this timer, so filtering runs once, 300 ms
    /// after the last keystroke, and always on the UI thread.
    /// </summary>
    private readonly DispatcherTimer _searchDebounceTimer;

    /// <summary>
    /// Unfiltered source for the search; each rebuild replaces it.
    /// </summary>
    private List<Teacher> _allTeachers = new();

    /// <summary>
    /// FilterTeachers clears and refills this same instance, so the grid's binding keeps one
    /// collection.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Teacher> _teachers = new();
    [ObservableProperty] private Teacher? _selectedTeacher;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// FilterTeachers sets this text; it reports visible versus total teachers.
    /// </summary>
    [ObservableProperty] private string _countLabel = string.Empty;

    public event EventHandler? PrintRequested;

    public TeacherViewModel(
        IDataServiceProxy unitOfWork,
        ILogger<TeacherViewModel> logger,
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
            // Stopping inside Tick makes the timer fire once per pause; without it FilterTeachers
            // would run again every 300 ms.
            _searchDebounceTimer.Stop();
            FilterTeachers();
        };

        // The weak subscription means the proxy does not keep this view model alive, so nothing
        // has to unsubscribe.
        WeakEventManager<IDataServiceProxy, EntityTypeChangedEventArgs>.AddHandler(_dataServiceProxy, nameof(IDataServiceProxy.EntityTypeChanged), OnEntityTypeChanged);
    }

    public Configuration Configuration => _configurationService.Configuration;

    /// <summary>
    /// This text is used when there is no configuration or its owner is null.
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
        // RebuildTeachers touches the bound collection, so it runs on the UI thread; the returned
        // Task completes after the rebuild.
        return Application.Current.Dispatcher.InvokeAsync(RebuildTeachers, DispatcherPriority.DataBind).Task;
    }

    [RelayCommand]
    private async Task RefreshTeachersAsync()
    {
        // An empty search text makes OnSearchTextChanged filter at once, so the reloaded list
        // shows every teacher.
        SearchText = string.Empty;
        await ExecuteWithLoadingAsync(LoadTeachersAsync, "Lehrkräfte werden aktualisiert...");
    }

    [RelayCommand]
    private async Task NewTeacherAsync()
    {
        var editViewModel = new TeacherEditViewModel(_dataServiceProxy, _serviceProvider.GetRequiredService<ILogger<TeacherEditViewModel>>());
        var dialog = new TeacherEditView
        {
            DataContext = editViewModel,
            Owner = WindowHelper.GetSafeOwner()
        };

        // Only a dialog that reports success triggers a reload; cancelling leaves the list
        // untouched.
        if (dialog.ShowDialog() == true)
        {
            await ExecuteWithLoadingAsync(LoadTeachersAsync, "Lehrkräfte werden aktualisiert...");
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private async Task EditTeacherAsync()
    {
        // EditTeacherAsync is also awaited from GridDoubleClickAsync, so the null check stays even
        // with CanExecute.
        if (SelectedTeacher == null) return;

        var editViewModel = new TeacherEditViewModel(_dataServiceProxy, _serviceProvider.GetRequiredService<ILogger<TeacherEditViewModel>>(), SelectedTeacher, true);
        var dialog = new TeacherEditView
        {
            DataContext = editViewModel,
            Owner = WindowHelper.GetSafeOwner()
        };

        // The handler must be attached before ShowDialog, which blocks until the dialog closes.
        editViewModel.ContinueWithNextRequested += (sender, teacher) =>
        {
            // The next teacher comes from the visible, possibly filtered, list; after the last one
            // the dialog closes as saved.
            var currentIndex = Teachers.IndexOf(Teachers.FirstOrDefault(t => t.Id == teacher.Id));
            if (currentIndex >= 0 && currentIndex < Teachers.Count - 1)
            {
                var nextTeacher = Teachers[currentIndex + 1];
                // Moving the selection keeps the grid row in step with the teacher now shown in
                // the dialog.
                SelectedTeacher = nextTeacher;
                editViewModel.UpdateTeacher(nextTeacher);
            }
            else
            {
                dialog.DialogResult = true;
                dialog.Close();
            }
        };

        if (dialog.ShowDialog() == true)
        {
            await ExecuteWithLoadingAsync(LoadTeachersAsync, "Lehrkräfte werden aktualisiert...");
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private void DeleteTeacher()
    {
        // The confirmation callback runs later, so the teacher is held in a local that a changed
        // selection cannot affect.
        var teacher = SelectedTeacher;
        if (teacher == null) return;

        // Offerings and classes keep their rows but lose the teacher, so the user is told how many.
        var offeringCount = _dataServiceProxy.OfferingsCollection.Count(o => o.TeacherId == teacher.Id);
        var classCount = _dataServiceProxy.SchoolClassesCollection.Count(c => c.TeacherId == teacher.Id);
        // With 2 offerings and 0 classes the warning names both counts; with 0 and 0 no warning is
        // passed.
        var warning = offeringCount + classCount > 0
            ? $"Die Lehrkraft ist {offeringCount} Angebot(en) und {classCount} Klasse(n) zugeordnet. Diese Zuordnungen werden entfernt."
            : null;

        DialogService.ShowDeleteConfirm(teacher.Name, async result =>
        {
            if (!result) return;

            await ExecuteWithLoadingAsync(async () =>
            {
                try
                {
                    // The reload follows the delete inside the same loading call, so the overlay
                    // stays until the list is rebuilt.
                    await _dataServiceProxy.DeleteTeacherAsync(teacher.Id);
                    await LoadTeachersAsync();
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    // The conflict dialog gets the reload as its action, so the user can bring the
                    // list back in line with the database.
                    _logger.LogWarning(ex, "Direct concurrency conflict while deleting teacher {TeacherId}", teacher.Id);
                    new DataConflictDialog(async () => await LoadTeachersAsync()) { Owner = WindowHelper.GetSafeOwner() }.ShowDialog();
                }
                catch (InvalidOperationException ex) when (ex.InnerException is DbUpdateConcurrencyException)
                {
                    // This catches the same conflict when it arrives wrapped as the inner
                    // exception.
                    _logger.LogWarning(ex, "Concurrency conflict while deleting teacher {TeacherId}", teacher.Id);
                    new DataConflictDialog(async () => await LoadTeachersAsync()) { Owner = WindowHelper.GetSafeOwner() }.ShowDialog();
                }
                catch (Exception ex)
                {
                    // For other errors the list is not reloaded and still shows the teacher.
                    _logger.LogError(ex, "Error deleting teacher");
                    DialogService.ShowError($"Fehler beim Löschen der Lehrkraft: {ex.Message}");
                }
            }, "Lehrkraft wird gelöscht...");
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
        // The pending timer is stopped so a queued filter with the old text cannot run after the
        // text is cleared.
        _searchDebounceTimer.Stop();
        SearchText = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private async Task GridDoubleClickAsync()
    {
        await EditTeacherAsync();
    }

    /// <summary>
    /// Reads teachers from an Excel file; the preview dialog stores the accepted rows.
    /// </summary>
    [RelayCommand]
    private async Task ImportTeachersFromExcelAsync()
    {
        // A null file means the user cancelled the file choice.
        var file = MasterdataImportPreviewDialog.AskForExcelFile("Lehrkräften");
        if (file == null) return;

        await ExecuteWithLoadingAsync(async () =>
        {
            // The import service is resolved inside the delegate; the list reloads only when the
            // preview dialog returns true.
            if (await MasterdataImportPreviewDialog.ReadAndShowAsync(
                    () => _serviceProvider.GetRequiredService<ImportMasterdataService>().ImportTeachersFromExcelAsync(file), "Lehrkräfte", _dataServiceProxy, _logger))
            {
                await LoadTeachersAsync();
            }
        }, "Excel-Datei wird eingelesen...");
    }

    [RelayCommand]
    private void CreateTeachersTemplate()
    {
        MasterdataImportPreviewDialog.SaveTemplate("Lehrkräfte", file => _serviceProvider.GetRequiredService<ImportMasterdataService>().CreateTeachersTemplate(file), _logger);
    }

    private bool CanEditOrDelete() => SelectedTeacher != null;

    /// <summary>
    /// Printing is blocked while loading; OnLoadingStateChanged re-evaluates this.
    /// </summary>
    private bool CanPrint() => !IsLoading;

    partial void OnSelectedTeacherChanged(Teacher? value)
    {
        EditTeacherCommand.NotifyCanExecuteChanged();
        DeleteTeacherCommand.NotifyCanExecuteChanged();
        GridDoubleClickCommand.NotifyCanExecuteChanged();
    }

    partial void OnSearchTextChanged(string value)
    {
        _searchDebounceTimer.Stop();
        // The timer is stopped first, so each keystroke restarts the full 300 ms; clearing the
        // text filters at once with no wait.
        if (string.IsNullOrWhiteSpace(value))
        {
            FilterTeachers();
        }
        else
        {
            _searchDebounceTimer.Start();
        }
    }

    protected override void OnLoadingStateChanged(bool isLoading)
    {
        base.OnLoadingStateChanged(isLoading);
        // CanPrint reads IsLoading, so the print command must be told whenever the loading state
        // flips.
        PrintCommand.NotifyCanExecuteChanged();
    }

    private async Task LoadTeachersAsync()
    {
        try
        {
            await _dataServiceProxy.LoadEntityTypeAsync<Teacher>();
            // The proxy's collection is read only after loading completes, on the UI thread.
            await Application.Current.Dispatcher.InvokeAsync(RebuildTeachers, DispatcherPriority.DataBind);
        }
        catch (Exception ex)
        {
            // On failure the grid keeps its previous content and the error is shown on the UI
            // thread.
            _logger.LogError(ex, "Error loading teachers");
            await Application.Current.Dispatcher.InvokeAsync(() =>
                DialogService.ShowError($"Die Lehrkräfte konnten nicht geladen werden:\n{ex.Message}", "Fehler beim Laden"));
        }
    }

    /// <summary>
    /// Copies the service's teachers sorted by name, filters them and keeps the selection only if
    /// a teacher with the same Id is still there.
    /// </summary>
    private void RebuildTeachers()
    {
        // The copy is sorted by Name, so both the full list and any filtered view keep name order.
        _allTeachers = _dataServiceProxy.TeachersCollection.OrderBy(t => t.Name).ToList();
        FilterTeachers();

        // This check runs against _allTeachers, not Teachers, so a teacher hidden only by the
        // filter stays selected; only a deleted one clears the selection.
        if (SelectedTeacher != null && _allTeachers.All(t => t.Id != SelectedTeacher.Id))
        {
            SelectedTeacher = null;
        }
    }

    /// <summary>
    /// Case-insensitive substring match on name, full name, personnel number, role, e-mail and
    /// additional information.
    /// </summary>
    private void FilterTeachers()
    {
        IEnumerable<Teacher> filtered = _allTeachers;
        // A blank or whitespace-only search shows every teacher.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Trimming means " Mü " matches as "Mü".
            var search = SearchText.Trim();
            filtered = filtered.Where(t =>
                Contains(t.Name, search) ||
                Contains(t.FullName, search) ||
                Contains(t.PersonnelNumber, search) ||
                Contains(t.RoleTitle, search) ||
                Contains(t.WorkEmail, search) ||
                Contains(t.AdditionalInformation, search));
        }

        // Clear raises one reset and each Add one notification.
        Teachers.Clear();
        foreach (var teacher in filtered)
        {
            Teachers.Add(teacher);
        }

        // With 12 of 40 shown this gives "12 von 40 Lehrkräften (gefiltert)". A search matching
        // every teacher gives the plain "40 Lehrkräfte".
        CountLabel = Teachers.Count == _allTeachers.Count
            ? $"{Teachers.Count} Lehrkräfte"
            : $"{Teachers.Count} von {_allTeachers.Count} Lehrkräften (gefiltert)";
    }

    private static bool Contains(string? value, string search) =>
        value?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Only "Load" of teachers rebuilds the list; other types and operations are ignored.
    /// </summary>
    private async void OnEntityTypeChanged(object? sender, EntityTypeChangedEventArgs e)
    {
        // Operation is compared as an exact, case-sensitive string.
        if (e.EntityType == typeof(Teacher) && e.Operation == "Load")
        {
            // The handler is async void, so any exception must be caught here; otherwise it would
            // surface on the dispatcher as unhandled.
            try
            {
                await Application.Current.Dispatcher.InvokeAsync(RebuildTeachers, DispatcherPriority.DataBind);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating teachers from entity change event");
            }
        }
    }
}
