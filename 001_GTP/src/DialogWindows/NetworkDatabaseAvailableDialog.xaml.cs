using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using GTP.Config;
using GTP.Extensions;
using GTP.Services;
using GTP.Utils;
using Microsoft.Extensions.Logging;

namespace GTP.DialogWindows;

/// <summary>
///     Dialog shown when network database is detected and local database exists.
///     Allows user to choose between staying with local database or switching to network database.
///     When switching, creates a backup of the local data before changing the database location.
/// </summary>
public partial class NetworkDatabaseAvailableDialog : Window, INotifyPropertyChanged
    {
    /// <summary>
    /// Path the configuration is switched to on confirm; it is also shown in the dialog through the
    /// binding on this window.
    /// </summary>
    private readonly string _networkDatabasePath;
    private readonly IConfigurationService _configurationService;
    private readonly IBackupService _backupService;
    private readonly Microsoft.Extensions.Logging.ILogger<NetworkDatabaseAvailableDialog> _logger;
    /// <summary>
    /// Backing fields for bindable state; each setter raises PropertyChanged so the XAML bindings
    /// refresh.
    /// </summary>
    private bool _isBackupInProgress;
    private string _backupProgressText = "Erstelle Backup der lokalen Daten...";
    /// <summary>
    /// Only logged by the stay-local handler; that handler writes true to the configuration
    /// regardless of this value.
    /// </summary>
    private bool _suppressFuturePrompts;

    /// <summary>
    ///     Gets the network database path
    /// </summary>
    public string NetworkDatabasePath => _networkDatabasePath;

    /// <summary>
    ///     Gets or sets whether a backup operation is in progress
    /// </summary>
    public bool IsBackupInProgress
        {
        get => _isBackupInProgress;
        set
            {
            _isBackupInProgress = value;
            OnPropertyChanged();
            }
        }

    /// <summary>
    ///     Gets or sets the backup progress text
    /// </summary>
    public string BackupProgressText
        {
        get => _backupProgressText;
        set
            {
            _backupProgressText = value;
            OnPropertyChanged();
            }
        }

    /// <summary>
    ///     Gets or sets whether to suppress future network database prompts
    /// </summary>
    public bool SuppressFuturePrompts
        {
        get => _suppressFuturePrompts;
        set
            {
            _suppressFuturePrompts = value;
            OnPropertyChanged();
            }
        }

    /// <summary>
    ///     Event raised when a property changes
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    ///     Initializes a new instance of the NetworkDatabaseAvailableDialog class
    /// </summary>
    /// <param name="networkDatabasePath">The path to the network database</param>
    /// <param name="configurationService">The configuration service</param>
    /// <param name="backupService">The backup service</param>
    /// <param name="logger">The logger instance</param>
    public NetworkDatabaseAvailableDialog(
        string networkDatabasePath,
        IConfigurationService configurationService,
        IBackupService backupService,
        Microsoft.Extensions.Logging.ILogger<NetworkDatabaseAvailableDialog> logger)
        {
        // Services are stored before InitializeComponent so that any handler fired during XAML
        // loading finds them set.
        _networkDatabasePath = networkDatabasePath;
        _configurationService = configurationService;
        _backupService = backupService;
        _logger = logger;

        InitializeComponent();

        // Apply the current theme title bar
        this.ApplyThemeTitleBar();

        // The window binds to itself, so XAML paths such as NetworkDatabasePath and
        // BackupProgressText resolve to this instance.
        DataContext = this;

        _logger?.LogInformation("NetworkDatabaseAvailableDialog opened for network path: {NetworkDatabasePath}",
            networkDatabasePath);
        }

    /// <summary>
    ///     Handles the stay local button click
    /// </summary>
    private void StayLocalButton_Click(object sender, RoutedEventArgs e)
        {
        // Log current suppress state
        _logger?.LogInformation("User chose to stay with local database, SuppressFuturePrompts: {SuppressFuturePrompts}",
            SuppressFuturePrompts);

        // Always save suppress setting and shutdown immediately
        _configurationService.Configuration.SuppressNetworkDatabasePrompt = true;
        // The configuration must be saved before the restart, because RestartApplication ends the
        // process and unsaved changes would be lost.
        _configurationService.SaveConfiguration();

        _logger?.LogInformation("Future network database prompts suppressed - user chose to stay local");

        // This is set for completeness only; RestartApplication exits the process, so ShowDialog
        // never returns this value to a caller.
        UserChoice = NetworkDatabaseDialogResult.StayLocal;

        _logger?.LogInformation("Restarting application as requested by user");
        // This call does not return, because every path in RestartApplication ends in
        // Environment.Exit.
        RestartApplication();
        }

    /// <summary>
    ///     Handles the switch to network button click
    /// </summary>
    private async void SwitchToNetworkButton_Click(object sender, RoutedEventArgs e)
        {
        try
            {
            _logger?.LogInformation("User chose to switch to network database");
            // The choice is recorded first, so it already reads SwitchToNetwork if a later step
            // throws and the user then closes the window.
            UserChoice = NetworkDatabaseDialogResult.SwitchToNetwork;

            // Disable buttons during operation
            SwitchToNetworkButton.IsEnabled = false;
            // Both buttons are disabled so that a second click cannot start a parallel backup or
            // call the stay-local restart mid-switch.
            StayLocalButton.IsEnabled = false;
            IsBackupInProgress = true;

            // Create backup of local data and switch to network database
            await CreateLocalBackupAsync();
            // The order matters: the backup reads the local path from configuration, which
            // SwitchToNetworkDatabaseAsync then overwrites with the network path.
            await SwitchToNetworkDatabaseAsync();

            // These lines are normally not reached, because the switch restarts the process; they
            // only run if that restart returns.
            DialogResult = true;
            Close();
            }
        catch (Exception ex)
            {
            _logger?.LogError(ex, "Error switching to network database");

            // Re-enable buttons on error
            SwitchToNetworkButton.IsEnabled = true;
            StayLocalButton.IsEnabled = true;
            // The UI is reset so the user can retry or choose to stay local after a failed backup
            // or a failed configuration save.
            IsBackupInProgress = false;

            MessageBox.Show(this, "Fehler beim Wechsel zur Netzwerkdatenbank:\n" + ex.Message,
                "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    /// <summary>
    ///     Creates a backup of the current local database before switching to network database
    /// </summary>
    private async Task CreateLocalBackupAsync()
        {
        try
            {
            BackupProgressText = "Erstelle Backup der lokalen Daten...";

            // The backup folder is derived from the current, still local, database path, so this
            // must run before the configuration is changed.
            var localDatabasePath = _configurationService.Configuration.DatabasePathNormalized;
            // A timestamp to the second keeps names unique per run, for example a suffix of
            // _20240131_154502.
            var backupName = $"Lokale_Daten_vor_Netzwerkwechsel_{DateTime.Now:yyyyMMdd_HHmmss}";
            var backupPath = Path.Combine(DirectoryHelper.BackupDirectory(localDatabasePath, false), backupName + ".gtp");

            await _backupService.CreateBackupAsync(backupName, backupPath,
                "Automatisches Backup vor Wechsel zur Netzwerkdatenbank");

            _logger?.LogInformation("Local backup created before switching to network database: {BackupPath}",
                backupPath);
            }
        catch (Exception ex)
            {
            _logger?.LogError(ex, "Error creating local backup");
            // The exception is rewrapped with a German message for the error dialog, and the
            // original is kept as the inner exception.
            throw new Exception("Fehler beim Erstellen des lokalen Backups: " + ex.Message, ex);
            }
        }

    /// <summary>
    ///     Switches to the network database by updating configuration and restarting the application
    /// </summary>
    private async Task SwitchToNetworkDatabaseAsync()
        {
        try
            {
            BackupProgressText = "Wechsle zur Netzwerkdatenbank...";

            // Update configuration to use network database
            _configurationService.Configuration.UpdateDatabaseLocation(_networkDatabasePath, false);
            // The configuration is persisted before the restart so that the new instance starts
            // against the network database.
            _configurationService.SaveConfiguration();

            BackupProgressText = "Starte Anwendung neu...";

            // Small delay to show the completion message
            await Task.Delay(1000);

            _logger?.LogInformation(
                "Successfully switched back to network database, restarting application: {NetworkDatabasePath}",
                _networkDatabasePath);

            // Restart the application to ensure proper initialization
            RestartApplication();
            }
        catch (Exception ex)
            {
            _logger?.LogError(ex, "Error switching to network database");
            throw new Exception("Fehler beim Wechsel zur Netzwerkdatenbank: " + ex.Message, ex);
            }
        }

    /// <summary>
    ///     Restarts the current application
    /// </summary>
    private void RestartApplication()
        {
        try
            {
            _logger?.LogInformation("Restarting application after network database switch");

            // Get the current executable path
            var executablePath = Process.GetCurrentProcess().MainModule?.FileName;
            // MainModule can be null or inaccessible; in that case no new instance is started, but
            // the process still exits.
            if (!string.IsNullOrEmpty(executablePath))
                {
                // Start a new instance of the application
                var startInfo = new ProcessStartInfo(executablePath)
                    {
                    UseShellExecute = true,
                    WorkingDirectory = Environment.CurrentDirectory
                    };

                // The new instance is started before this one exits, so both may run briefly side
                // by side.
                Process.Start(startInfo);
                _logger?.LogInformation("New application instance started");
                }
            else
                {
                _logger?.LogWarning("Could not determine executable path for restart");
                }

            // Exit the current instance
            Environment.Exit(0);
            }
        catch (Exception ex)
            {
            // This also catches a failure of Process.Start; the user is told to restart manually
            // and the process exits anyway.
            _logger?.LogError(ex, "Error restarting application");

            // If restart fails, show a message and exit
            try
                {
                MessageBox.Show(
                    "Die Anwendung konnte nicht automatisch neu gestartet werden.\n" +
                    "Bitte starten Sie die Anwendung manuell neu.\n\n" +
                    "Fehler: " + ex.Message,
                    "Neustart nicht möglich",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                }
            catch
                {
                // Showing the message box can itself fail, for example while shutting down;
                // exiting must still happen.
                _logger?.LogError("Could not show error message to user");
                }

            // The process exits whether or not the restart succeeded, so the caller never resumes
            // after a restart attempt.
            Environment.Exit(0);
            }
        }

    /// <summary>
    ///     Raises the PropertyChanged event
    /// </summary>
    /// <param name="propertyName">The name of the changed property</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    /// <summary>
    ///     Gets the user's choice for network database action
    /// </summary>
    public NetworkDatabaseDialogResult UserChoice { get; private set; }

    /// <summary>
    ///     Shows the dialog and returns the user's choice
    /// </summary>
    /// <param name="networkDatabasePath">The path to the network database</param>
    /// <param name="configurationService">The configuration service</param>
    /// <param name="backupService">The backup service</param>
    /// <param name="logger">The logger instance</param>
    /// <param name="owner">The owner window</param>
    /// <returns>The user's choice for the network database action</returns>
    public static NetworkDatabaseDialogResult ShowDialog(
        string networkDatabasePath,
        IConfigurationService configurationService,
        IBackupService backupService,
        Microsoft.Extensions.Logging.ILogger<NetworkDatabaseAvailableDialog> logger,
        Window owner = null)
        {
        try
            {
            // Console output is written alongside the logger, so failures are visible even when
            // the logger is null.
            Console.WriteLine("[DEBUG] NetworkDatabaseAvailableDialog.ShowDialog creating dialog...");
            var dialog = new NetworkDatabaseAvailableDialog(
                networkDatabasePath, configurationService, backupService, logger);

            Console.WriteLine("[DEBUG] Dialog created successfully");
            if (owner != null)
                {
                dialog.Owner = owner;
                Console.WriteLine("[DEBUG] Owner set");
                }
            else
                {
                // With no owner there is nothing to center on, so the dialog is centered on the
                // screen instead.
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Console.WriteLine("[DEBUG] WindowStartupLocation set to CenterScreen");
                }

            Console.WriteLine("[DEBUG] About to show dialog...");
            dialog.ShowDialog();

            Console.WriteLine($"[DEBUG] Dialog closed with UserChoice: {dialog.UserChoice}");
            // If the window is closed without a button, this returns the default, StayLocal.
            return dialog.UserChoice;
            }
        catch (Exception ex)
            {
            Console.WriteLine("[ERROR] Exception in NetworkDatabaseAvailableDialog.ShowDialog: " + ex.Message);
            Console.WriteLine("[ERROR] Stack trace: " + ex.StackTrace);
            // The exception is rethrown after logging, so the caller decides how to handle a
            // dialog that failed to open.
            throw;
            }
        }

    /// <summary>
    ///     User's choice when network database is available during startup
    /// </summary>
    public enum NetworkDatabaseDialogResult
        {
        /// <summary>
        ///     User chose to stay with local database
        /// </summary>
        StayLocal,

        /// <summary>
        ///     User chose to switch to network database
        /// </summary>
        SwitchToNetwork
        }
    }
