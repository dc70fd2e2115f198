/*
 * Runs a step-by-step setup dialog that installs a local AI runtime through the installation
 * service. StartInstallationAsync switches from the welcome step to the installation step and
 * hands a progress reporter to AutoInstallAsync. It then shows the success or error step depending
 * on the result or on a thrown exception. Progress reports are moved onto the UI dispatcher and
 * turned into bound texts, a percentage and megabyte counts. Cancel, Skip and Finish set a flag
 * and raise RequestClose with InstallationCompleted, and Retry repeats the same installation path.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Services.AI;
using Microsoft.Extensions.Logging;

namespace GTP.ViewModels;

/// <summary>
/// ViewModel für das Plani Setup Dialog
/// </summary>
public partial class PlaniSetupViewModel : ViewModelBase
{
    /// <summary>
    /// Assigned once in the constructor, which rejects null, so commands can use it without checks.
    /// </summary>
    private readonly IOllamaInstallationService _installationService;
    
    /// <summary>
    /// Gibt an, ob die Installation erfolgreich abgeschlossen wurde
    /// </summary>
    public bool InstallationCompleted { get; private set; }
    
    /// <summary>
    /// Gibt an, ob die Installation abgebrochen wurde
    /// </summary>
    public bool InstallationCancelled { get; private set; }
    
    /// <summary>
    /// The four Show*Step flags choose the visible dialog panel, and every path in
    /// StartInstallationAsync leaves exactly one of them true, starting with the welcome step.
    /// </summary>
    [ObservableProperty]
    private bool _showWelcomeStep = true;
    
    [ObservableProperty]
    private bool _showInstallationStep;
    
    [ObservableProperty]
    private bool _showSuccessStep;
    
    [ObservableProperty]
    private bool _showErrorStep;
    
    [ObservableProperty]
    private int _installationProgress;
    
    [ObservableProperty]
    private string _installationStatus = "";
    
    [ObservableProperty]
    private string _installationDetails = "";
    
    [ObservableProperty]
    private bool _isProgressIndeterminate;
    
    [ObservableProperty]
    private bool _showDownloadProgress;
    
    /// <summary>
    /// Megabyte counts are kept as preformatted strings with one decimal, so the view binds them
    /// without converters.
    /// </summary>
    [ObservableProperty]
    private string _downloadedMB = "0";
    
    [ObservableProperty]
    private string _totalMB = "0";
    
    [ObservableProperty]
    private string _errorMessage = "";

    public PlaniSetupViewModel(
        IOllamaInstallationService installationService,
        ILogger<PlaniSetupViewModel> logger) : base(logger)
    {
        _installationService = installationService ?? throw new ArgumentNullException(nameof(installationService));
    }

    [RelayCommand]
    private async Task StartInstallationAsync()
    {
        try
        {
            // All step flags and texts are reset here so that a retry from the error step starts
            // from a clean state.
            ShowWelcomeStep = false;
            ShowInstallationStep = true;
            ShowSuccessStep = false;
            ShowErrorStep = false;
            
            InstallationProgress = 0;
            InstallationStatus = "Starte Installation...";
            InstallationDetails = "Bereite Installation vor...";
            
            // Installation mit Progress-Reporting durchführen
            var progressReporter = new Progress<InstallationProgress>(OnInstallationProgress);
            // Exceptions thrown during the await fall through to the catch block below and show
            // the error step instead of escaping the command.
            var result = await _installationService.AutoInstallAsync(progressReporter);
            
            if (result.Success)
            {
                ShowInstallationStep = false;
                ShowSuccessStep = true;
                InstallationCompleted = true;
                
                _logger.LogInformation("Plani Setup erfolgreich abgeschlossen");
            }
            else
            {
                ShowInstallationStep = false;
                ShowErrorStep = true;
                // A null message from the service is replaced by a generic text so the error step
                // is never blank.
                ErrorMessage = result.Message ?? "Unbekannter Fehler bei der Installation";
                
                _logger.LogError("Plani Setup fehlgeschlagen: {Error}", ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Plani Setup");
            
            ShowInstallationStep = false;
            ShowErrorStep = true;
            ErrorMessage = $"Unerwarteter Fehler: {ex.Message}";
        }
    }


    [RelayCommand]
    private void Cancel()
    {
        // Cancel and Skip behave identically. The close event still carries InstallationCompleted,
        // which is false unless an earlier run succeeded.
        InstallationCancelled = true;
        CloseDialog();
    }

    [RelayCommand]
    private async Task RetryAsync()
    {
        // Reruns the whole flow, including the reset of step flags and progress texts.
        await StartInstallationAsync();
    }

    [RelayCommand]
    private void Skip()
    {
        InstallationCancelled = true;
        CloseDialog();
    }

    [RelayCommand]
    private void Finish()
    {
        // Forces the completed flag, so RequestClose reports true regardless of how the success
        // step was reached.
        InstallationCompleted = true;
        CloseDialog();
    }

    private void OnInstallationProgress(InstallationProgress progress)
    {
        // Invoke blocks the reporting thread until the UI update has run. If Application.Current
        // is null, the report is dropped.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            // Update Progress Bar
            InstallationProgress = progress.ProgressPercentage == -1 ? 0 : progress.ProgressPercentage;
            
            // Update Status Text
            InstallationStatus = GetStepDisplayName(progress.CurrentStep);
            InstallationDetails = progress.StatusMessage ?? "";
            
            // Spezielle Behandlung für unbekannte Fortschrittsanzeigen
            IsProgressIndeterminate = progress.ProgressPercentage == -1;
            
            // Update Download Progress
            if (progress.DownloadedBytes.HasValue && progress.TotalBytes.HasValue)
            {
                ShowDownloadProgress = true;
                // Bytes are divided by 1024² and formatted with one decimal in the current
                // culture; 52428800 bytes becomes "50.0".
                DownloadedMB = (progress.DownloadedBytes.Value / (1024.0 * 1024)).ToString("F1");
                TotalMB = (progress.TotalBytes.Value / (1024.0 * 1024)).ToString("F1");
            }
            else
            {
                // The download panel is shown only when both byte counts are present.
                ShowDownloadProgress = false;
            }
        });
    }
    
    private string GetStepDisplayName(InstallationStep step)
    {
        // Step values without a case here fall back to the generic processing text.
        return step switch
        {
            InstallationStep.CheckingSystem => "Prüfe System...",
            InstallationStep.DownloadingOllama => "Lade Ollama herunter...",
            InstallationStep.InstallingOllama => "Installiere Ollama...",
            InstallationStep.StartingOllama => "Starte Ollama...",
            InstallationStep.DownloadingModel => "Lade KI-Modell herunter...",
            InstallationStep.VerifyingInstallation => "Überprüfe Installation...",
            InstallationStep.Completed => "Installation abgeschlossen!",
            _ => "Verarbeite..."
        };
    }
    
    /// <summary>
    /// Event, das ausgelöst wird, wenn der Dialog geschlossen werden soll
    /// </summary>
    public event EventHandler<bool>? RequestClose;
    
    private void CloseDialog()
    {
        // The event argument tells the owner whether installation completed. Without a subscriber,
        // nothing happens and the dialog stays open.
        RequestClose?.Invoke(this, InstallationCompleted);
    }
}
