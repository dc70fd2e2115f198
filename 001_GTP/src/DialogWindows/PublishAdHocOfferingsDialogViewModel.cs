/*
 * Loads the public ad-hoc offerings into one row each and publishes all of them, together with the
 * children's online registration codes, in a single call to the online parent app. LoadDataAsync
 * has to run before publishing, because it fills UploadItems and TotalCount and can switch
 * publishing off. PublishAsync marks every row as uploading and makes the one call. On success it
 * steps through the rows so the grid shows them turning green, then reports the result over
 * DialogWindow. On failure or an exception every row is marked as failed, since the call succeeds
 * or fails as a whole.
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
using GTP.Entities;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.Utils;

namespace GTP.DialogWindows;

/// <summary>
/// ViewModel für den Dialog zum Veröffentlichen der Tagesangebote. Wie der Publish-Angebote-Dialog:
/// die öffentlichen Tagesangebote werden mit den Codes der Kinder in einem Lauf an die
/// Online-Anmeldung gesendet.
/// </summary>
public partial class PublishAdHocOfferingsDialogViewModel : ObservableObject
{
    private readonly IDataService _dataService;
    private readonly OnlineParentAppApiClient _apiClient;
    private readonly IConfigurationService _configurationService;
    private readonly ILogger<PublishAdHocOfferingsDialogViewModel> _logger;

    [ObservableProperty]
    private ObservableCollection<AdHocOfferingUploadItem> uploadItems = new();

    [ObservableProperty]
    private bool isUploading;

    [ObservableProperty]
    private bool canPublish = true;

    [ObservableProperty]
    private int completedCount;

    [ObservableProperty]
    private int totalCount;

    [ObservableProperty]
    private string progressText = string.Empty;

    [ObservableProperty]
    private int publicOfferingsCount;

    /// <summary>
    /// Read once from the configuration in the constructor and not refreshed afterwards.
    /// </summary>
    [ObservableProperty]
    private string serverUrl;

    /// <summary>
    /// The row being marked; the dialog scrolls it into view.
    /// </summary>
    [ObservableProperty]
    private AdHocOfferingUploadItem? currentItem;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private bool hasError;

    /// <summary>
    /// Set by the window that shows this view model; it is the owner of the result dialogs and the
    /// window that Close shuts.
    /// </summary>
    public Window? DialogWindow { get; set; }

    private Configuration Configuration => _configurationService.Configuration;

    public PublishAdHocOfferingsDialogViewModel(
        IDataService dataService,
        OnlineParentAppApiClient apiClient,
        IConfigurationService configurationService,
        ILogger<PublishAdHocOfferingsDialogViewModel> logger)
    {
        _dataService = dataService;
        _apiClient = apiClient;
        _configurationService = configurationService;
        _logger = logger;

        ServerUrl = Configuration.OnlineParentAppUrl;
    }

    /// <summary>
    /// Lädt die öffentlichen Tagesangebote aus der Datenbank
    /// </summary>
    public async Task LoadDataAsync()
    {
        try
        {
            _logger.LogInformation("Lade öffentliche Tagesangebote");

            var allOfferings = await _dataService.GetAllAdHocOfferingsAsync();
            // Only offerings marked public are kept, sorted by day, then start time, then acronym,
            // which is the order the rows appear in.
            var publicOfferings = allOfferings
                .Where(o => o.IsPublic)
                .OrderBy(o => o.Day)
                .ThenBy(o => o.StartTime)
                .ThenBy(o => o.Acronym)
                .ToList();

            PublicOfferingsCount = publicOfferings.Count;
            // TotalCount is the denominator of the final progress text.
            TotalCount = publicOfferings.Count;
            UploadItems = new ObservableCollection<AdHocOfferingUploadItem>(
                publicOfferings.Select(o => new AdHocOfferingUploadItem(o)));

            // With nothing to publish, the command is switched off and a hint is shown instead of
            // an empty list.
            if (publicOfferings.Count == 0)
            {
                ErrorMessage = "Es wurden keine öffentlichen Tagesangebote gefunden.\n\n" +
                               "Bitte markieren Sie Tagesangebote als 'Öffentlich (Tageswahl)', bevor Sie diese veröffentlichen.";
                HasError = true;
                CanPublish = false;
            }
        }
        catch (Exception ex)
        {
            // A load failure also switches publishing off, so an incomplete list cannot be sent.
            _logger.LogError(ex, "Fehler beim Laden der Tagesangebote");
            ErrorMessage = $"Fehler beim Laden der Daten:\n\n{ex.Message}";
            HasError = true;
            CanPublish = false;
        }
    }

    /// <summary>
    /// Command zum Veröffentlichen der Tagesangebote (ein Lauf, alles oder nichts)
    /// </summary>
    [RelayCommand]
    private async Task PublishAsync()
    {
        // Nothing is sent when no rows were loaded, so an empty run cannot reach the server.
        if (UploadItems.Count == 0)
            return;

        IsUploading = true;
        // CanPublish stays false while the call runs, so the command cannot start a second run;
        // the finally block turns it back on.
        CanPublish = false;
        CompletedCount = 0;
        HasError = false;
        ErrorMessage = string.Empty;

        try
        {
            _logger.LogInformation("Beginne Veröffentlichung von {Count} Tagesangeboten", UploadItems.Count);

            // One request carries every offering, so all rows share one state until the result is
            // known.
            foreach (var item in UploadItems)
            {
                item.Status = UploadStatus.Uploading;
                item.StatusMessage = "Wird hochgeladen...";
            }

            ProgressText = "Veröffentliche Tagesangebote und Codes...";

            var allStudents = await _dataService.GetAllStudentsAsync();
            // Only children with a non-empty registration code are sent; children without a code
            // are left out of the publication.
            var studentsWithCodes = allStudents
                .Where(s => !string.IsNullOrEmpty(s.OnlineRegistrationCode))
                .ToList();

            var publishResult = await _apiClient.PublishAdHocOfferingsAsync(
                UploadItems.Select(i => i.AdHocOffering).ToList(),
                studentsWithCodes,
                _dataService);

            if (publishResult.Success)
            {
                // The rows are marked one at a time, with 30 ms between rows and none after the
                // last. For 10 rows that is 9 pauses, about 270 ms. CurrentItem moves along so the
                // dialog scrolls to each row.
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

                // Clearing CurrentItem removes the marker once every row has been marked.
                CurrentItem = null;

                // The result is only shown while the window is still open, because it is needed as
                // owner.
                if (DialogWindow != null && DialogWindow.IsLoaded)
                {
                    // When the server returns sync figures, they are shown in detail; otherwise
                    // only the counts of offerings and codes are shown.
                    if (publishResult.OfferingSyncStats != null)
                    {
                        new PublishResultDialog(
                            publishResult.OfferingSyncStats.Added,
                            publishResult.OfferingSyncStats.Updated,
                            publishResult.OfferingSyncStats.Deleted,
                            publishResult.OfferingSyncStats.Unchanged,
                            publishResult.StudentCodesCount)
                        {
                            Owner = DialogWindow
                        }.ShowDialog();
                    }
                    else
                    {
                        DialogService.ShowSuccess(
                            $"✓ Erfolgreich veröffentlicht!\n\n• {publishResult.Count} Tagesangebote\n• {publishResult.StudentCodesCount} Codes",
                            DialogWindow,
                            "Erfolg");
                    }
                }
            }
            else
            {
                // A failed result marks every row, because nothing was published.
                foreach (var item in UploadItems)
                {
                    item.Status = UploadStatus.Error;
                    item.StatusMessage = "Fehler beim Veröffentlichen";
                }
                _logger.LogError("Fehler beim Veröffentlichen der Tagesangebote: {Message}", publishResult.Message);
                ErrorMessage = $"Fehler beim Veröffentlichen:\n\n{publishResult.Message}";
                HasError = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Veröffentlichen der Tagesangebote");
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
            // The summary counts only the rows confirmed in the success loop. For 12 rows it reads
            // "Abgeschlossen: 12 von 12" after success and "0 von 12" after a failure.
            IsUploading = false;
            CanPublish = true;
            ProgressText = $"Abgeschlossen: {CompletedCount} von {TotalCount}";
        }
    }

    [RelayCommand]
    private void Close()
    {
        DialogWindow?.Close();
    }
}

/// <summary>
/// Zeigt den Upload-Status eines einzelnen Tagesangebots an
/// </summary>
public partial class AdHocOfferingUploadItem : ObservableObject
{
    public AdHocOffering AdHocOffering { get; }

    public string DayName => EnumHelper.GetDescription(AdHocOffering.Day);

    /// <summary>
    /// "-" when the offering has no start time; otherwise "start - end" as stored.
    /// </summary>
    public string TimeRange => string.IsNullOrWhiteSpace(AdHocOffering.StartTime)
        ? "-"
        : $"{AdHocOffering.StartTime} - {AdHocOffering.EndTime}";

    [ObservableProperty]
    private UploadStatus status = UploadStatus.Pending;

    /// <summary>
    /// Derived from Status and not stored, so it depends on OnStatusChanged to refresh.
    /// </summary>
    public string StatusIcon => Status switch
    {
        UploadStatus.Pending => "⏸",
        UploadStatus.Uploading => "⏳",
        UploadStatus.Success => "✓",
        UploadStatus.Error => "✗",
        _ => "?"
    };

    [ObservableProperty]
    private string statusMessage = "Bereit";

    public AdHocOfferingUploadItem(AdHocOffering adHocOffering)
    {
        AdHocOffering = adHocOffering;
    }

    /// <summary>
    /// StatusIcon has no change notification of its own; without this, the icon in the grid would
    /// keep its old symbol.
    /// </summary>
    partial void OnStatusChanged(UploadStatus value)
    {
        OnPropertyChanged(nameof(StatusIcon));
    }
}
