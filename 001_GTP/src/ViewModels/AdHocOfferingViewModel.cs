/*
 * Backs the daily-offerings view. It keeps an unfiltered, sorted copy of the offerings held by the
 * data service and a second collection bound to the grid, which is filtered by weekday and by
 * search text that waits for typing to pause. Edit, copy and delete dialogs reload the list only
 * after they succeed. Each reload runs LoadAdHocOfferingsAsync, then ExecuteLoadOperationAsync,
 * then UpdateAdHocOfferingsCollectionAsync, which rebuilds the full list on the UI dispatcher and
 * applies the filters again. The data service's EntityTypeChanged event, subscribed weakly, starts
 * the same rebuild when offerings are loaded anywhere else. Commands that reach the server resolve
 * the online API client at call time and report results through DialogService. The selection
 * decides which commands are enabled, and the loading state blocks printing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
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
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace GTP.ViewModels;

public partial class AdHocOfferingViewModel : ViewModelBase
{
    /// <summary>
    /// Data service proxy that owns AdHocOfferingsCollection and SchoolClassesCollection. Every
    /// reload and every write in this class goes through it, and its EntityTypeChanged event drives
    /// automatic rebuilds.
    /// </summary>
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger<AdHocOfferingViewModel> _logger;
    private readonly IConfigurationService _configurationService;
    /// <summary>
    /// Used to resolve collaborators on demand: the help view model, an edit view model each time a
    /// dialog opens, and the online API client each time a server command runs.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Postpones filtering while the user types. Each keystroke stops and restarts it, so filtering
    /// runs once typing has paused for the interval.
    /// </summary>
    private DispatcherTimer _searchDebounceTimer;

    /// <summary>
    /// Every change runs OnSelectedAdHocOfferingChanged, which re-evaluates the edit, delete, copy
    /// and double-click commands.
    /// </summary>
    [ObservableProperty] private AdHocOffering _selectedAdHocOffering;
    /// <summary>
    /// Built only by UpdateCountLabel. It shows the filtered and total counts and adds a suffix
    /// when the filter hides entries.
    /// </summary>
    [ObservableProperty] private string _countLabel;
    /// <summary>
    /// Filtered view bound to the grid. FilterAdHocOfferings clears and refills this same instance,
    /// so a new instance is created only when it is null.
    /// </summary>
    [ObservableProperty] private ObservableCollection<AdHocOffering> _adHocOfferings;
    /// <summary>
    /// Setting this runs OnSearchTextChanged, which filters at once for empty text and otherwise
    /// starts the debounce timer.
    /// </summary>
    [ObservableProperty] private string _searchText;
    [ObservableProperty] private DayFilterOption _selectedDayFilter;

    /// <summary>
    /// Unfiltered source for filtering, counting, class assignment, retraction and the poster
    /// preview. Each rebuild replaces this collection with a new one instead of changing its
    /// contents.
    /// </summary>
    private ObservableCollection<AdHocOffering> _allAdHocOfferings;

    // Help ViewModel
    public HelpViewModel HelpViewModel { get; }

    // Day filter options
    public ObservableCollection<DayFilterOption> DayFilterOptions { get; }

    // Event for print requests
    public event EventHandler PrintRequested;

    /// <summary>
    /// Stores dependencies, creates empty collections, selects the first day option, sets up the
    /// debounce timer and subscribes to data changes. It loads no data itself; InitializeAsync,
    /// LoadDataAsync or a change event fill the lists.
    /// </summary>
    public AdHocOfferingViewModel(
        IDataServiceProxy unitOfWork,
        ILogger<AdHocOfferingViewModel> logger,
        IConfigurationService configurationService,
        IServiceProvider serviceProvider) : base(logger)
    {
        _dataServiceProxy = unitOfWork;
        _logger = logger;
        _configurationService = configurationService;
        _serviceProvider = serviceProvider;

        // Initialize Help ViewModel
        HelpViewModel = _serviceProvider.GetRequiredService<HelpViewModel>();

        AdHocOfferings = new ObservableCollection<AdHocOffering>();
        _allAdHocOfferings = new ObservableCollection<AdHocOffering>();

        // Initialize day filter options
        DayFilterOptions = new ObservableCollection<DayFilterOption>(DayFilterOption.CreateList());
        // Assigns the backing field, not the property, so OnSelectedDayFilterChanged does not run
        // and nothing is filtered during construction.
        _selectedDayFilter = DayFilterOptions[0];

        // Debounce für Suche
        _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // The tick stops the timer before filtering, so one pause produces one filter pass and not
        // a pass every 300 ms.
        _searchDebounceTimer.Tick += (s, e) =>
        {
            _searchDebounceTimer.Stop();
            FilterAdHocOfferings();
        };

        // WeakEventManager holds the handler weakly, so the data service's subscription list does
        // not keep this view model alive. The event is found by the string name, which must match
        // the event declared on IDataServiceProxy.
        WeakEventManager<IDataServiceProxy, EntityTypeChangedEventArgs>.AddHandler(_dataServiceProxy, "EntityTypeChanged", OnEntityTypeChanged);
    }

    [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "Verwendet Instanzmember _configurationService")]
    public Configuration Configuration => _configurationService.Configuration;

    /// <summary>
    /// Passed into the poster preview. A fixed placeholder text is used when the configuration or
    /// its LicenceOwner is null.
    /// </summary>
    public string LicenceOwner => Configuration?.LicenceOwner ?? "Nicht lizenziert";


    /// <summary>
    /// Shows what the data service already holds and does not fetch anything from the database.
    /// </summary>
    public async Task InitializeAsync()
    {
        await InitializeWithExistingDataAsync();
    }

    /// <summary>
    /// Copies the service's collection in its current order without sorting, unlike
    /// UpdateAdHocOfferingsCollectionAsync. It runs at DataBind priority on the UI dispatcher
    /// because it replaces and refills bound collections.
    /// </summary>
    protected override Task InitializeWithExistingDataAsync()
    {
        return Application.Current.Dispatcher.InvokeAsync(() =>
        {
            _allAdHocOfferings = new ObservableCollection<AdHocOffering>(_dataServiceProxy.AdHocOfferingsCollection);
            AdHocOfferings ??= new ObservableCollection<AdHocOffering>();
            FilterAdHocOfferings();
        }, DispatcherPriority.DataBind).Task;
    }

    [RelayCommand]
    private async Task RefreshAdHocOfferingsAsync()
    {
        // Clearing the search text first means the reloaded grid is limited only by the day
        // filter. An empty value filters at once, without the debounce.
        SearchText = "";
        await ExecuteWithLoadingAsync(LoadAdHocOfferingsAsync, "Tagesangebote werden aktualisiert...");
    }

    [RelayCommand]
    private async Task NewAdHocOfferingAsync()
    {
        AdHocOfferingEditViewModel adHocOfferingEditViewModel = _serviceProvider.GetRequiredService<AdHocOfferingEditViewModel>();
        // Null with false starts a new entry. CopyAdHocOfferingAsync passes true with a prepared
        // copy instead.
        adHocOfferingEditViewModel.Initialize(null, false);
        
        AdHocOfferingEditView newAdHocOfferingWindow = new AdHocOfferingEditView
        {
            DataContext = adHocOfferingEditViewModel,
            Owner = WindowHelper.GetSafeOwner()
        };
        
        // ShowDialog returns bool?, so the list reloads only on true. Cancel, close and null all
        // leave the grid unchanged.
        if (newAdHocOfferingWindow.ShowDialog() == true)
        {
            await ExecuteWithLoadingAsync(LoadAdHocOfferingsAsync, "Tagesangebote werden aktualisiert...");
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private async Task EditAdHocOfferingAsync()
    {
        // The guard repeats the CanExecute check because GridDoubleClickAsync calls this method
        // directly.
        if (SelectedAdHocOffering == null) return;

        AdHocOfferingEditViewModel adHocOfferingEditViewModel = _serviceProvider.GetRequiredService<AdHocOfferingEditViewModel>();
        // Passes the selected entity itself, with false for edit rather than copy mode.
        adHocOfferingEditViewModel.Initialize(SelectedAdHocOffering, false);
        
        AdHocOfferingEditView editAdHocOfferingWindow = new AdHocOfferingEditView
        {
            DataContext = adHocOfferingEditViewModel,
            Owner = WindowHelper.GetSafeOwner()
        };

        if (editAdHocOfferingWindow.ShowDialog() == true)
        {
            await ExecuteWithLoadingAsync(LoadAdHocOfferingsAsync, "Tagesangebote werden aktualisiert...");
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private async Task DeleteAdHocOfferingAsync()
    {
        // Delegates to the per-row delete, so both paths share the same confirmation and error
        // handling.
        if (SelectedAdHocOffering != null)
        {
            await DeleteSpecificAdHocOfferingAsync(SelectedAdHocOffering);
        }
    }

    /// <summary>
    /// Can also be bound per row with the offering as command parameter. A null parameter does
    /// nothing.
    /// </summary>
    [RelayCommand]
    private async Task DeleteSpecificAdHocOfferingAsync(AdHocOffering adHocOffering)
    {
        if (adHocOffering == null)
        {
            return;
        }

        // Bestätigung über den zentralen DialogService
        SelectedAdHocOffering = adHocOffering;

        // Published entries get an extra warning because a local delete does not remove them from
        // the server until they are published again.
        var whatIf = adHocOffering.IsOnlinePublished
            ? "Dieses Tagesangebot ist aktuell online veröffentlicht. Es wird erst nach erneuter Veröffentlichung auch online entfernt."
            : null;

        // The confirmation label reads "ACR – Name (Montag)", or "Name (Montag)" when the acronym
        // is blank or whitespace. The callback receives the user's answer, and false ends without
        // deleting.
        DialogService.ShowDeleteConfirm(
            string.IsNullOrWhiteSpace(adHocOffering.Acronym)
                ? $"{adHocOffering.Name} ({GetDayDisplay(adHocOffering.Day)})"
                : $"{adHocOffering.Acronym} – {adHocOffering.Name} ({GetDayDisplay(adHocOffering.Day)})",
            async result =>
            {
                if (!result) return;

                await ExecuteWithLoadingAsync(async () =>
                {
                    try
                    {
                        // Deletes by Id and then reloads so the row disappears. If the delete
                        // throws, the reload is skipped and the catch blocks below handle the
                        // failure.
                        await _dataServiceProxy.DeleteAdHocOfferingAsync(adHocOffering.Id);
                        await LoadAdHocOfferingsAsync();
                    }
                    catch (DbUpdateConcurrencyException ex)
                    {
                        // A concurrency conflict may arrive directly or wrapped inside an
                        // InvalidOperationException. Both cases open the conflict dialog with a
                        // reload callback. These specific catches must come before the general
                        // one, which would otherwise take them.
                        _logger.LogWarning(ex, "Direct concurrency conflict while deleting ad-hoc offering {AdHocOfferingId}", adHocOffering.Id);
                        new DataConflictDialog(async () => await LoadAdHocOfferingsAsync()) { Owner = WindowHelper.GetSafeOwner() }.ShowDialog();
                    }
                    catch (InvalidOperationException ex) when (ex.InnerException is DbUpdateConcurrencyException)
                    {
                        _logger.LogWarning(ex, "Concurrency conflict while deleting ad-hoc offering {AdHocOfferingId}", adHocOffering.Id);
                        new DataConflictDialog(async () => await LoadAdHocOfferingsAsync()) { Owner = WindowHelper.GetSafeOwner() }.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged and its message shown to the user; the list
                        // is not reloaded.
                        _logger.LogError(ex, "Error deleting ad-hoc offering");
                        DialogService.ShowError($"Fehler beim Löschen des Tagesangebots: {ex.Message}");
                    }
                }, "Tagesangebot wird gelöscht...");
            },
            warningMessage: whatIf);
    }

    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private async Task CopyAdHocOfferingAsync()
    {
        if (SelectedAdHocOffering == null)
        {
            return;
        }

        // Copies content fields and the teacher reference. Id and OnlinePublishedAt are not copied
        // and keep the entity's defaults. The day moves one weekday forward, for example Friday
        // becomes Monday.
        var copiedAdHocOffering = new AdHocOffering
        {
            Acronym = SelectedAdHocOffering.Acronym,
            Name = SelectedAdHocOffering.Name,
            OfferingType = SelectedAdHocOffering.OfferingType,
            Emoji = SelectedAdHocOffering.Emoji,
            StartTime = SelectedAdHocOffering.StartTime,
            EndTime = SelectedAdHocOffering.EndTime,
            TeacherId = SelectedAdHocOffering.TeacherId,
            Teacher = SelectedAdHocOffering.Teacher,
            Room = SelectedAdHocOffering.Room,
            MaxParticipants = SelectedAdHocOffering.MaxParticipants,
            IsPublic = SelectedAdHocOffering.IsPublic,
            AdditionalInformation = SelectedAdHocOffering.AdditionalInformation,
            Day = GetNextDay(SelectedAdHocOffering.Day)
        };

        // Klassen kopieren
        if (SelectedAdHocOffering.AdHocOfferingSchoolClasses != null)
        {
            // Creates new link rows that point to the copy and share only the class id and class
            // reference, so the original offering's links stay attached to it.
            foreach (var link in SelectedAdHocOffering.AdHocOfferingSchoolClasses)
            {
                copiedAdHocOffering.AdHocOfferingSchoolClasses.Add(new AdHocOfferingSchoolClass
                {
                    SchoolClassId = link.SchoolClassId,
                    SchoolClass = link.SchoolClass,
                    AdHocOffering = copiedAdHocOffering
                });
            }
        }

        var adHocOfferingEditViewModel = _serviceProvider.GetRequiredService<AdHocOfferingEditViewModel>();
        // True puts the edit view model in copy mode; the dialog decides whether anything is
        // saved.
        adHocOfferingEditViewModel.Initialize(copiedAdHocOffering, true);

        var copyEditAdHocOfferingWindow = new AdHocOfferingEditView
        {
            DataContext = adHocOfferingEditViewModel,
            Owner = WindowHelper.GetSafeOwner()
        };

        if (copyEditAdHocOfferingWindow.ShowDialog() == true)
        {
            await ExecuteWithLoadingAsync(LoadAdHocOfferingsAsync, "Tagesangebote werden aktualisiert...");
        }
    }

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void Print()
    {
        // Printing is left to whatever handles PrintRequested; with no subscriber nothing happens.
        PrintRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ClearSearch()
    {
        // Stopping the timer cancels any pending delayed filter. The empty text then filters at
        // once through OnSearchTextChanged.
        _searchDebounceTimer.Stop();
        SearchText = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanEditOrDelete))]
    private async Task GridDoubleClickAsync()
    {
        // Double-click simply runs the edit flow, including its reload after a successful save.
        await EditAdHocOfferingAsync();
    }

    [RelayCommand]
    private async Task AssignAllClassesToAdHocOfferingsAsync()
    {
        try
        {
            // Both lists are taken before the confirmation dialog. The numbers in the messages and
            // the set of offerings that gets updated therefore match what the user confirmed.
            var allSchoolClasses = _dataServiceProxy.SchoolClassesCollection.ToList();
            var publicOfferings = _allAdHocOfferings.Where(o => o.IsPublic).ToList();

            // Classes are checked first, so when neither classes nor public offerings exist only
            // the class message appears.
            if (!allSchoolClasses.Any())
            {
                DialogService.ShowInfo("Keine Klassen vorhanden. Bitte erstellen Sie zuerst Klassen.");
                return;
            }

            if (!publicOfferings.Any())
            {
                DialogService.ShowInfo("Keine öffentlichen Tagesangebote vorhanden.\n\nNur Tagesangebote mit aktiviertem 'Öffentlich (Tageswahl)' Haken werden berücksichtigt.");
                return;
            }

            var confirmMessage = $"Sollen allen {publicOfferings.Count} öffentlichen Tagesangeboten alle {allSchoolClasses.Count} Klassen zugewiesen werden?";

            DialogService.ShowConfirmAction(confirmMessage, async confirmed =>
            {
                if (!confirmed) return;

                await ExecuteWithLoadingAsync(async () =>
                {
                    // Each public offering gets exactly one link per class. For example, 4 public
                    // offerings and 12 classes produce 48 links, with each offering saved
                    // separately. Offerings that are not public keep their existing links.
                    foreach (var offering in publicOfferings)
                    {
                        // Löschen alle bisherigen Klassenzuweisungen (gemerkt für einen Fehler beim Speichern)
                        var previousClasses = offering.AdHocOfferingSchoolClasses.ToList();
                        offering.AdHocOfferingSchoolClasses.Clear();

                        // Alle Klassen zuweisen
                        foreach (var schoolClass in allSchoolClasses)
                        {
                            // Sets both the foreign keys and the navigation references on each new
                            // link.
                            offering.AdHocOfferingSchoolClasses.Add(new AdHocOfferingSchoolClass
                            {
                                AdHocOfferingId = offering.Id,
                                SchoolClassId = schoolClass.Id,
                                AdHocOffering = offering,
                                SchoolClass = schoolClass
                            });
                        }

                        // Aktualisieren der AdHocOffering in der Datenbank; schlägt es fehl, erhält
                        // das Angebot seine bisherigen Klassenzuweisungen zurück
                        try
                        {
                            await _dataServiceProxy.UpdateAdHocOfferingAsync(offering);
                        }
                        catch
                        {
                            offering.AdHocOfferingSchoolClasses.Clear();
                            offering.AdHocOfferingSchoolClasses.AddRange(previousClasses);
                            throw;
                        }
                    }

                    // UI aktualisieren
                    await LoadAdHocOfferingsAsync();

                    // The count comes from the snapshot taken before confirmation, not from the
                    // reloaded data.
                    DialogService.ShowSuccess($"Allen {publicOfferings.Count} öffentlichen Tagesangeboten wurden alle Klassen zugewiesen.");
                }, "Klassen werden zugewiesen...");
            }, "Alle Klassen zuweisen", ConfirmKind.Primary, "Zuweisen", "Abbrechen",
               icon: FontAwesome6.EFontAwesomeIcon.Solid_UsersLine);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Zuweisen aller Klassen zu Tagesangeboten");
            DialogService.ShowError($"Fehler: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task PublishAdHocOfferingsOnlineAsync()
    {
        try
        {
            _logger.LogInformation("Öffne Dialog zum Veröffentlichen von Tagesangeboten");
            // The dialog has no owner set and its result is ignored, so the reload below runs
            // however the dialog was closed.
            var publishDialog = new PublishAdHocOfferingsDialog();
            publishDialog.ShowDialog();

            // Nach dem Schließen des Dialogs: Aktualisierung um `IsOnlinePublished` Status anzuzeigen
            await ExecuteWithLoadingAsync(LoadAdHocOfferingsAsync, "Tagesangebote werden aktualisiert...");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Öffnen des PublishAdHocOfferings-Dialogs");
            DialogService.ShowError($"Fehler beim Öffnen des Dialogs:\n{ex.Message}", "Fehler");
        }
    }

    [RelayCommand]
    private void ViewDailySelections()
    {
        try
        {
            _logger.LogInformation("Öffne Dialog zur Ansicht der Tageswahl");
            // This dialog only displays selections, so no reload follows it.
            var viewDialog = new ViewDailySelectionsDialog();
            viewDialog.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Öffnen des ViewDailySelections-Dialogs");
            DialogService.ShowError($"Fehler beim Öffnen des Dialogs:\n{ex.Message}", "Fehler");
        }
    }

    [RelayCommand]
    private void ShowAdHocPosterPreview()
    {
        try
        {
            // The user picks a date based on the local offerings. False means the pick was
            // cancelled, and no file is written.
            if (!PosterPreviewDayDialog.TryPickDate(WindowHelper.GetSafeOwner(), _allAdHocOfferings, out var pickedDate))
            {
                return; // Vorschau abgebrochen
            }

            _logger.LogInformation("Erzeuge Tagesposter-Vorschau für {Date} aus lokalen Tagesangeboten", pickedDate);
            // Built from the unfiltered local list, so the current search and day filter do not
            // affect the poster.
            var html = AdHocPosterPreviewHtml.Build(_allAdHocOfferings, LicenceOwner, pickedDate);
            // Uses a fixed file name in the temp folder, so each preview overwrites the previous
            // one. UseShellExecute opens the file with the system's default handler for .html
            // files.
            var filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gtp-tagesposter-vorschau.html");
            System.IO.File.WriteAllText(filePath, html, System.Text.Encoding.UTF8);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Öffnen der Tagesposter-Vorschau");
            DialogService.ShowError($"Die Tagesposter-Vorschau konnte nicht geöffnet werden:\n{ex.Message}", "Fehler");
        }
    }

    [RelayCommand]
    private async Task ShowAdHocPosterAsync()
    {
        try
        {
            _logger.LogInformation("Ermittle Poster-URL für das Tagesposter");

            // Assigned inside the loading callback and checked only after ExecuteWithLoadingAsync
            // has finished.
            string posterUrl = null;
            await ExecuteWithLoadingAsync(async () =>
            {
                // Resolved at call time from the service provider rather than held as a field.
                var onlineApiClient = _serviceProvider.GetRequiredService<Services.OnlineParentApp.OnlineParentAppApiClient>();
                posterUrl = await onlineApiClient.GetAdHocPosterUrlAsync();
            }, "Tagesposter wird vorbereitet...");

            // A null or blank URL is treated as a missing server setting or an unreachable server,
            // and nothing is opened.
            if (string.IsNullOrWhiteSpace(posterUrl))
            {
                DialogService.ShowError("Das Tagesposter konnte nicht geöffnet werden.\n\nBitte prüfen Sie, ob die Server-URL in der Administration konfiguriert und der Server erreichbar ist.", "Fehler");
                return;
            }

            _logger.LogInformation("Öffne Tagesposter im Browser: {Url}", posterUrl);

            // With UseShellExecute the operating system opens the URL in its default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = posterUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Öffnen des Tagesposters");
            DialogService.ShowError($"Fehler beim Öffnen des Tagesposters:\n{ex.Message}\n\nBitte prüfen Sie, ob der Server erreichbar ist.", "Fehler");
        }
    }

    [RelayCommand]
    private async Task ResetDailySelectionsAsync()
    {
        try
        {
            _logger.LogInformation("Tageswahlen zurücksetzen");

            // The server call runs only after the user confirms. Local offerings are not reloaded,
            // because only the pupils' selections on the server change.
            DialogService.ShowConfirmAction(
                "Sollen wirklich ALLE heutigen Wahlen der Kinder auf dem Server gelöscht werden?\n\n" +
                "Die Tagesangebote bleiben online - die Kinder können danach sofort neu wählen.",
                async confirmed =>
                {
                    if (!confirmed) return;

                    await ExecuteWithLoadingAsync(async () =>
                    {
                        try
                        {
                            var onlineApiClient = _serviceProvider.GetRequiredService<Services.OnlineParentApp.OnlineParentAppApiClient>();
                            // The result carries Success and Message, and the server's message is
                            // shown unchanged in either outcome.
                            var result = await onlineApiClient.RetractDailySelectionsAsync();

                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                if (result.Success)
                                {
                                    DialogService.ShowSuccess(result.Message, "Tageswahlen zurückgesetzt");
                                }
                                else
                                {
                                    DialogService.ShowError($"Fehler beim Zurücksetzen:\n{result.Message}", "Fehler");
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            // Failures are caught inside the loading wrapper, so this callback
                            // itself logs them and shows the error through the dispatcher.
                            _logger.LogError(ex, "Fehler beim Zurücksetzen der Tageswahlen");
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                DialogService.ShowError($"Fehler beim Zurücksetzen:\n{ex.Message}", "Fehler");
                            });
                        }
                    }, "Tageswahlen werden zurückgesetzt...");
                },
                "Wahlen zurücksetzen", ConfirmKind.Warning, "Zurücksetzen", "Abbrechen",
                icon: FontAwesome6.EFontAwesomeIcon.Solid_ArrowRotateLeft);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Zurücksetzen der Tageswahlen");
            DialogService.ShowError($"Fehler:\n{ex.Message}", "Fehler");
        }
    }

    [RelayCommand]
    private async Task DeleteDailySelectionHistoryAsync()
    {
        try
        {
            // Sicherheitsabfrage: Die Zählungen sind danach weg und lassen sich nicht zurückholen.
            DialogService.ShowConfirmAction(
                "Soll der gesamte Tageswahl-Verlauf auf dem Server gelöscht werden?\n\n" +
                "Damit verschwinden die gesammelten Zahlen, welches Tagesangebot an welchem Tag wie oft gewählt wurde. " +
                "Diese Zahlen lassen sich nicht zurückholen, weil die einzelnen Wahlen der Kinder jede Nacht gelöscht werden.\n\n" +
                "Brauchen Sie die Zahlen noch? Dann öffnen Sie vorher den Reiter „Berichte“ und drucken Sie dort den Tageswahl-Verlauf aus.\n\n" +
                "Die Tagesangebote selbst und die heutigen Anmeldungen bleiben unverändert.",
                async confirmed =>
                {
                    if (!confirmed) return;

                    await ExecuteWithLoadingAsync(async () =>
                    {
                        try
                        {
                            var onlineApiClient = _serviceProvider.GetRequiredService<Services.OnlineParentApp.OnlineParentAppApiClient>();
                            // The returned number encodes the outcome: negative means failure,
                            // zero means no history was stored, and a positive value is the number
                            // of deleted entries. For example, 37 produces a success message that
                            // names 37 entries.
                            var deleted = await onlineApiClient.DeleteDailySelectionHistoryAsync();

                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                if (deleted < 0)
                                {
                                    DialogService.ShowError("Der Verlauf konnte nicht gelöscht werden. Bitte prüfen Sie die Verbindung zur Online-Anmeldung.", "Fehler");
                                }
                                else if (deleted == 0)
                                {
                                    DialogService.ShowSuccess("Es war kein gespeicherter Verlauf vorhanden – es wurde nichts gelöscht.", "Tageswahl-Verlauf");
                                }
                                else
                                {
                                    DialogService.ShowSuccess(
                                        $"Der Tageswahl-Verlauf wurde gelöscht ({deleted} Einträge). " +
                                        "Ab der kommenden Nacht wird wieder neu gesammelt.",
                                        "Tageswahl-Verlauf gelöscht");
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Fehler beim Löschen des Tageswahl-Verlaufs");
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                DialogService.ShowError($"Fehler beim Löschen:\n{ex.Message}", "Fehler");
                            });
                        }
                    }, "Tageswahl-Verlauf wird gelöscht...");
                },
                "Verlauf löschen", ConfirmKind.Warning, "Endgültig löschen", "Abbrechen",
                icon: FontAwesome6.EFontAwesomeIcon.Solid_TrashCan);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Löschen des Tageswahl-Verlaufs");
            DialogService.ShowError($"Fehler:\n{ex.Message}", "Fehler");
        }
    }

    [RelayCommand]
    private async Task RetractAllAdHocOfferingsAsync()
    {
        try
        {
            _logger.LogInformation("Alle Tagesangebote zurückziehen");

            // Withdraws everything on the server first and then clears the local publish markers,
            // all after a single confirmation.
            DialogService.ShowConfirmAction(
                "Sollen wirklich ALLE veröffentlichten Tagesangebote und die heutigen Anmeldungen der Kinder vom Server zurückgezogen werden?\n\n" +
                "Die Kinder können dann keine Tageswahl mehr durchführen, bis erneut veröffentlicht wird.",
                async confirmed =>
                {
                    if (!confirmed) return;

                    await ExecuteWithLoadingAsync(async () =>
                    {
                        try
                        {
                        // Alle ad-hoc Angebote vom Server löschen
                        var onlineApiClient = _serviceProvider.GetRequiredService<Services.OnlineParentApp.OnlineParentAppApiClient>();
                        // The server call comes first. If it fails, the method returns before any
                        // local change, so the local publish state stays as it was.
                        var retractResult = await onlineApiClient.RetractAdHocOfferingsAsync();

                        if (!retractResult.Success)
                        {
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                DialogService.ShowError($"Fehler beim Zurückziehen:\n{retractResult.Message}", "Fehler");
                            });
                            return;
                        }

                        // Lokale Entities auf nicht online-publiziert setzen
                        var allPublishedOfferings = _allAdHocOfferings.Where(o => o.OnlinePublishedAt.HasValue).ToList();
                        foreach (var offering in allPublishedOfferings)
                        {
                            offering.OnlinePublishedAt = null;
                            await _dataServiceProxy.UpdateAdHocOfferingAsync(offering);
                        }

                        // Daten neu laden
                        await LoadAdHocOfferingsAsync();

                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                DialogService.ShowSuccess(retractResult.Message, "Tagesangebote zurückgezogen");
                            });
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Fehler beim Zurückziehen der Tagesangebote");
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                DialogService.ShowError($"Fehler beim Zurückziehen:\n{ex.Message}", "Fehler");
                            });
                        }
                    }, "Tagesangebote werden zurückgezogen...");
                },
                "Alle zurückziehen", ConfirmKind.Warning, "Zurückziehen", "Abbrechen",
                icon: FontAwesome6.EFontAwesomeIcon.Solid_CircleXmark);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Zurückziehen der Tagesangebote");
            DialogService.ShowError($"Fehler:\n{ex.Message}", "Fehler");
        }
    }

    [RelayCommand]
    private void DownloadDashboard()
    {
        try
        {
            _logger.LogInformation("Öffne Dialog zum Herunterladen des GTP Dashboards");
            // Unlike the publish and selection dialogs, this one is given an owner window.
            var dashboardDialog = new DashboardDownloadDialog();
            dashboardDialog.Owner = WindowHelper.GetSafeOwner();
            dashboardDialog.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Öffnen des DashboardDownload-Dialogs");
            DialogService.ShowError($"Fehler beim Öffnen des Dialogs:\n{ex.Message}", "Fehler");
        }
    }

    /// <summary>
    /// The selection enables the edit, delete, copy and double-click commands.
    /// </summary>
    private bool CanEditOrDelete()
    {
        return SelectedAdHocOffering != null;
    }

    /// <summary>
    /// Printing is blocked while a loading operation runs; OnLoadingStateChanged re-evaluates this.
    /// </summary>
    private bool CanPrint()
    {
        return !IsLoading;
    }

    /// <summary>
    /// Hook generated by the MVVM toolkit. Without these notifications, the bound buttons would
    /// keep their old enabled state after the selection changes.
    /// </summary>
    partial void OnSelectedAdHocOfferingChanged(AdHocOffering value)
    {
        EditAdHocOfferingCommand.NotifyCanExecuteChanged();
        DeleteAdHocOfferingCommand.NotifyCanExecuteChanged();
        CopyAdHocOfferingCommand.NotifyCanExecuteChanged();
        GridDoubleClickCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Runs only when the collection instance is replaced, not when FilterAdHocOfferings refills
    /// it. That is why the filter updates the label itself.
    /// </summary>
    partial void OnAdHocOfferingsChanged(ObservableCollection<AdHocOffering> value)
    {
        UpdateCountLabel();
    }

    /// <summary>
    /// Empty or whitespace text filters at once. Any other text restarts the 300 ms wait, so typing
    /// "Mo" and then "Mon" within that time filters only once, for "Mon".
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        _searchDebounceTimer.Stop();

        if (string.IsNullOrWhiteSpace(value))
        {
            FilterAdHocOfferings();
        }
        else
        {
            _searchDebounceTimer.Start();
        }
    }

    /// <summary>
    /// Day changes filter at once, without the debounce.
    /// </summary>
    partial void OnSelectedDayFilterChanged(DayFilterOption value)
    {
        FilterAdHocOfferings();
    }

    protected override void OnLoadingStateChanged(bool isLoading)
    {
        base.OnLoadingStateChanged(isLoading);
        // Re-evaluates the print command whenever loading starts or ends, because CanPrint depends
        // on IsLoading.
        PrintCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Full load of everything in the data service, followed by a rebuild of the offerings list.
    /// </summary>
    protected override async Task LoadDataAsync()
    {
        await ExecuteLoadOperationAsync(async () =>
        {
            await _dataServiceProxy.LoadDataAsync();
        }, "Error loading ad-hoc offerings");
    }

    /// <summary>
    /// Reloads only offering entities in the data service, then rebuilds the local lists through
    /// the shared wrapper.
    /// </summary>
    private async Task LoadAdHocOfferingsAsync()
    {
        await ExecuteLoadOperationAsync(async () =>
        {
            // Laden der AdHocOffering-Entitäten
            await _dataServiceProxy.LoadEntityTypeAsync<AdHocOffering>();
        }, "Error loading ad-hoc offerings");
    }

    /// <summary>
    /// Shared wrapper that waits briefly, runs the load and then rebuilds the lists. Errors from
    /// either step are logged with the given message but shown to the user with one fixed text.
    /// </summary>
    private async Task ExecuteLoadOperationAsync(Func<Task> loadOperation, string errorMessage)
    {
        try
        {
            await Task.Delay(100);
            await loadOperation();
            await UpdateAdHocOfferingsCollectionAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, errorMessage);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                DialogService.ShowError($"Die Tagesangebote konnten nicht geladen werden:\n{ex.Message}", "Fehler beim Laden");
            }, DispatcherPriority.Normal);
        }
    }

    private async Task UpdateAdHocOfferingsCollectionAsync()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Sorted by day, then start time, then acronym. For example, two Monday offerings that
            // both start at 13:00 appear in acronym order.
            var orderedAdHocOfferings = _dataServiceProxy.AdHocOfferingsCollection
                .OrderBy(o => o.Day)
                .ThenBy(o => o.StartTime)
                .ThenBy(o => o.Acronym)
                .ToList();

            _allAdHocOfferings = new ObservableCollection<AdHocOffering>(orderedAdHocOfferings);

            AdHocOfferings ??= new ObservableCollection<AdHocOffering>();
            FilterAdHocOfferings();

            // Keeps the selection only if an offering with the same Id still exists, so a deleted
            // entry clears it. The kept reference is still the previously selected object.
            if (SelectedAdHocOffering == null ||
                orderedAdHocOfferings.All(o => o.Id != SelectedAdHocOffering.Id))
            {
                SelectedAdHocOffering = null;
            }

            UpdateCountLabel();
        }, DispatcherPriority.DataBind);
    }

    private void UpdateCountLabel()
    {
        // Null-safe, so the label reads zero of zero before any data exists.
        var totalCount = _allAdHocOfferings?.Count ?? 0;
        var filteredCount = AdHocOfferings?.Count ?? 0;

        // Equal counts mean the filter hides nothing. For example, 4 of 10 gets the "(gefiltert)"
        // suffix, while 10 of 10 does not.
        if (totalCount == filteredCount)
        {
            CountLabel = $"{filteredCount} von {totalCount} Tagesangebote";
        }
        else
        {
            CountLabel = $"{filteredCount} von {totalCount} Tagesangebote (gefiltert)";
        }
    }

    /// <summary>
    /// Applies the day filter and then the text filter to the full list, and refills the bound
    /// collection in place.
    /// </summary>
    private void FilterAdHocOfferings()
    {
        IEnumerable<AdHocOffering> filtered = _allAdHocOfferings ?? Enumerable.Empty<AdHocOffering>();

        // Tag-Filter
        if (SelectedDayFilter?.Day != null)
        {
            var day = SelectedDayFilter.Day.Value;
            filtered = filtered.Where(o => o.Day == day);
        }

        // Such-Filter
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Case-insensitive substring match on acronym, name, room, teacher name, additional
            // information and the German day name; null fields never match. For example, "mitt"
            // matches every Wednesday offering through "Mittwoch".
            var searchLower = SearchText.Trim().ToLower();
            filtered = filtered.Where(o =>
                (o.Acronym?.ToLower().Contains(searchLower) ?? false) ||
                (o.Name?.ToLower().Contains(searchLower) ?? false) ||
                (o.Room?.ToLower().Contains(searchLower) ?? false) ||
                (o.Teacher?.Name?.ToLower().Contains(searchLower) ?? false) ||
                (o.AdditionalInformation?.ToLower().Contains(searchLower) ?? false) ||
                (GetDayDisplay(o.Day).ToLower().Contains(searchLower)));
        }

        // Clears and refills the same bound collection instead of replacing it, so
        // OnAdHocOfferingsChanged does not fire and the label is updated below.
        AdHocOfferings ??= new ObservableCollection<AdHocOffering>();
        AdHocOfferings.Clear();
        foreach (var adHocOffering in filtered)
        {
            AdHocOfferings.Add(adHocOffering);
        }

        UpdateCountLabel();
    }

    /// <summary>
    /// Cycles Monday to Friday and wraps Friday back to Monday; any other value also maps to
    /// Monday.
    /// </summary>
    private Day GetNextDay(Day currentDay)
    {
        return currentDay switch
        {
            Day.MONDAY => Day.TUESDAY,
            Day.TUESDAY => Day.WEDNESDAY,
            Day.WEDNESDAY => Day.THURSDAY,
            Day.THURSDAY => Day.FRIDAY,
            Day.FRIDAY => Day.MONDAY,
            _ => Day.MONDAY
        };
    }

    /// <summary>
    /// Returns German names for Monday to Friday and falls back to the enum name for any other
    /// value. Used in delete labels and in the search.
    /// </summary>
    private string GetDayDisplay(Day day)
    {
        return day switch
        {
            Day.MONDAY => "Montag",
            Day.TUESDAY => "Dienstag",
            Day.WEDNESDAY => "Mittwoch",
            Day.THURSDAY => "Donnerstag",
            Day.FRIDAY => "Freitag",
            _ => day.ToString()
        };
    }

    /// <summary>
    /// Must be async void to fit the event signature, so nothing awaits it and its exceptions are
    /// caught here. Only "Load" operations on AdHocOffering cause a rebuild; other entity types and
    /// operations are ignored.
    /// </summary>
    private async void OnEntityTypeChanged(object sender, EntityTypeChangedEventArgs e)
    {
        if (e.EntityType == typeof(AdHocOffering) && e.Operation == "Load")
        {
            try
            {
                await UpdateAdHocOfferingsCollectionAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating ad-hoc offerings collection from entity change event");
            }
        }
    }
}
