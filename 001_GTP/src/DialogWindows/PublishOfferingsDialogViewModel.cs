/*
 * Publishes every offering marked public, together with the students that hold an online
 * registration code, to the online parent app in a single API call, and drives the dialog that
 * shows the progress. LoadDataAsync has to run before publishing: it builds UploadItems, sets
 * TotalCount and blocks publishing when nothing can be sent. PublishAsync sends the items'
 * offerings along with a freshly loaded student list and sets every item's status from the one
 * overall result. On success it opens a summary dialog owned by DialogWindow. IsUploading,
 * CanPublish, HasError, ErrorMessage and ProgressText form the state the view binds to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GTP.Config;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace GTP.DialogWindows;

/// <summary>
/// ViewModel für den Publish-Angebote-Dialog
/// </summary>
public partial class PublishOfferingsDialogViewModel : ObservableObject
{
    private readonly IDataService _dataService;
    private readonly OnlineParentAppApiClient _apiClient;
    private readonly IConfigurationService _configurationService;
    private readonly ILogger<PublishOfferingsDialogViewModel> _logger;

    [ObservableProperty]
    private ObservableCollection<OfferingUploadItem> uploadItems = new();

    [ObservableProperty]
    private bool isUploading;

    [ObservableProperty]
    private bool canPublish = true;

    [ObservableProperty]
    private int completedCount;

    [ObservableProperty]
    private int totalCount;

    [ObservableProperty]
    private string progressText;

    [ObservableProperty]
    private int publicOfferingsCount;

    [ObservableProperty]
    private string serverUrl;

    private Configuration Configuration => _configurationService.Configuration;

    [ObservableProperty]
    private OfferingUploadItem currentItem;

    [ObservableProperty]
    private string errorMessage;

    [ObservableProperty]
    private bool hasError;

    /// <summary>
    /// Assigned from outside after construction. It owns the result dialogs and is closed by Close;
    /// while it is null, no result dialog is shown and Close does nothing.
    /// </summary>
    public Window? DialogWindow { get; set; }

    public PublishOfferingsDialogViewModel(
        IDataService dataService,
        OnlineParentAppApiClient apiClient,
        IConfigurationService configurationService,
        ILogger<PublishOfferingsDialogViewModel> logger)
    {
        // Configuration is read through the service, so ServerUrl holds the value from
        // construction time. The static OfferingUploadItem.Configuration is shared by all items,
        // and each new view model replaces it.
        _dataService = dataService;
        _apiClient = apiClient;
        _configurationService = configurationService;
        _logger = logger;

        // Load server URL from settings or use default
        ServerUrl = Configuration.OnlineParentAppUrl ?? "https://parents-portal.example/online";

        // Set configuration for OfferingUploadItem static property
        OfferingUploadItem.Configuration = Configuration;
    }

    /// <summary>
    /// Lädt die öffentlichen Angebote und Student-Codes aus der Datenbank
    /// </summary>
    public async Task LoadDataAsync()
    {
        try
        {
            _logger.LogInformation("Lade öffentliche Angebote und Student-Codes");

            // Load offerings
            var allOfferings = await _dataService.GetAllOfferingsAsync();
            // Only offerings with IsPublic are kept, sorted by Day and then OfferingType, and the
            // upload list follows that order.
            var publicOfferings = allOfferings
                .Where(o => o.IsPublic)
                .OrderBy(o => o.Day)
                .ThenBy(o => o.OfferingType)
                .ToList();

            // Load children with codes
            var allStudents = await _dataService.GetAllStudentsAsync();
            // Students with a null or empty code are left out; this list only feeds the log
            // output, because PublishAsync loads the students again.
            var studentsWithCodes = allStudents
                .Where(s => !string.IsNullOrEmpty(s.OnlineRegistrationCode))
                .ToList();

            // Counts and items change only after both queries have succeeded, so if either query
            // throws, the values from any earlier load stay in place.
            PublicOfferingsCount = publicOfferings.Count;
            // Progress counts offerings only; student codes are not part of TotalCount.
            TotalCount = publicOfferings.Count;

            // The collection is replaced rather than cleared, so the view receives a change
            // notification for UploadItems and shows new items built from the current offerings.
            UploadItems = new ObservableCollection<OfferingUploadItem>(
                publicOfferings.Select(o => new OfferingUploadItem(o))
            );

            _logger.LogInformation("Gefunden: {OfferingCount} öffentliche Angebote, {ChildCount} Kinder mit Codes",
                publicOfferings.Count, studentsWithCodes.Count);

            // Only show error if NO offerings found
            // No error if only enrollment codes are missing - that's optional
            if (publicOfferings.Count == 0)
            {
                ErrorMessage = "Es wurden keine öffentlichen Angebote gefunden.\n\n" +
                              "Bitte markieren Sie Angebote als 'Öffentlich', bevor Sie diese veröffentlichen.";
                // With no public offerings, publishing is disabled; missing student codes do not
                // block it.
                HasError = true;
                CanPublish = false;
            }

            // Gebe Info aus, wenn keine Codes gefunden wurden (aber das ist OK!)
            if (studentsWithCodes.Count == 0)
            {
                _logger.LogInformation("Keine Kinder mit Codes gefunden - nur Angebote werden veröffentlicht");
            }
            else
            {
                _logger.LogInformation("Gefunden: {Count} Kinder mit Codes", studentsWithCodes.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Laden der Daten");
            ErrorMessage = $"Fehler beim Laden der Daten:\n\n{ex.Message}";
            HasError = true;
            // A loading failure also disables publishing, and because no new items are built,
            // UploadItems keeps whatever it held before.
            CanPublish = false;
        }
    }

    /// <summary>
    /// Command zum Veröffentlichen der Angebote
    /// </summary>
    [RelayCommand]
    private async Task PublishAsync()
    {
        // An empty list returns before any state is touched, so CanPublish keeps the value that
        // LoadDataAsync set.
        if (UploadItems.Count == 0)
            return;

        IsUploading = true;
        // Disabling publish during the awaits below prevents a second run from starting while the
        // first is in flight.
        CanPublish = false;
        CompletedCount = 0;
        HasError = false;
        ErrorMessage = string.Empty;

        try
        {
            _logger.LogInformation("Beginne Veröffentlichung von {Count} Angeboten", UploadItems.Count);

            // Convert upload items to offerings and students for batch sync
            var offeringsToPublish = UploadItems.Select(i => i.Offering).ToList();

            // Mark all as uploading
            foreach (var item in UploadItems)
            {
                item.Status = UploadStatus.Uploading;
                item.StatusMessage = "Wird hochgeladen...";
            }

            ProgressText = "Veröffentliche Angebote und Codes...";

            // Get all students with codes for enrollment sync
            var allStudents = await _dataService.GetAllStudentsAsync();
            var studentsWithCodes = allStudents
                .Where(s => !string.IsNullOrEmpty(s.OnlineRegistrationCode))
                .ToList();

            // Perform unified offering + enrollment sync (differential)
            var publishResult = await _apiClient.PublishOfferingsAsync(
                offeringsToPublish,
                studentsWithCodes,
                _dataService);

            // The per-item statuses reflect only this one overall result, not the outcome for each
            // offering.
            if (publishResult.Success)
            {
                _logger.LogInformation("Angebote erfolgreich synchronisiert");

                // Update progress visually
                for (int i = 0; i < UploadItems.Count; i++)
                {
                    var item = UploadItems[i];
                    CurrentItem = item;
                    item.Status = UploadStatus.Success;
                    item.StatusMessage = "Erfolgreich veröffentlicht";
                    CompletedCount++;
                    if (i < UploadItems.Count - 1)
                    {
                        await Task.Delay(30);
                    }
                }

                CurrentItem = null;

                // Show detailed sync results if available
                if (DialogWindow != null && DialogWindow.IsLoaded)
                {
                    // With sync statistics the detailed dialog is shown; otherwise a plain success
                    // message with the offering and code counts appears.
                    if (publishResult.OfferingSyncStats != null)
                    {
                        var syncResultDialog = new PublishResultDialog(
                            added: publishResult.OfferingSyncStats.Added,
                            updated: publishResult.OfferingSyncStats.Updated,
                            deleted: publishResult.OfferingSyncStats.Deleted,
                            unchanged: publishResult.OfferingSyncStats.Unchanged,
                            codesCount: publishResult.StudentCodesCount)
                        {
                            Owner = DialogWindow
                        };
                        syncResultDialog.ShowDialog();
                    }
                    else
                    {
                        DialogService.ShowSuccess(
                            $"✓ Erfolgreich veröffentlicht!\n\n• {publishResult.Count} Angebote\n• {publishResult.StudentCodesCount} Codes",
                            DialogWindow,
                            "Erfolg");
                    }
                }
            }
            else
            {
                foreach (var item in UploadItems)
                {
                    // On a failed result every item is marked Error and CompletedCount stays 0.
                    item.Status = UploadStatus.Error;
                    item.StatusMessage = "Fehler beim Veröffentlichen";
                }
                _logger.LogError("Fehler beim Veröffentlichen: {Message}", publishResult.Message);
                ErrorMessage = $"Fehler beim Veröffentlichen:\n\n{publishResult.Message}";
                HasError = true;
            }        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Veröffentlichen der Angebote");

            // Mark items as failed
            foreach (var item in UploadItems)
            {
                item.Status = UploadStatus.Error;
                item.StatusMessage = $"Fehler: {ex.Message}";
            }

            ErrorMessage = $"Fehler beim Veröffentlichen:\n\n{ex.Message}";
            HasError = true;
        }
        finally
        {
            // Publishing is enabled again after success or failure, so a retry is possible; after
            // a failed run with five items the text reads "Abgeschlossen: 0 von 5".
            IsUploading = false;
            CanPublish = true;
            ProgressText = $"Abgeschlossen: {CompletedCount} von {TotalCount}";
        }
    }

    /// <summary>
    /// Command zum Schließen des Dialogs
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        DialogWindow?.Close();
    }
}
