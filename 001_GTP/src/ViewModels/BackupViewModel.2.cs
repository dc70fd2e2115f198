/*
 * Drives a WPF data-management page that lists backups, creates and restores them, moves the
 * database file between a local and a network location, edits cloud access settings and starts
 * data imports. The constructor copies the saved configuration into the Temp* edit fields and
 * starts LoadDataAsync on a background task. LoadDataAsync reads every backup from the repository,
 * splits the list by type and refills the two bound collections on the UI dispatcher. DatabasePath
 * feeds all installation-type display properties, and OnDatabasePathChanged re-announces them
 * whenever it is set. SaveCloudSettings writes the Temp* values back and raises
 * _cloudSettingsChanged, which OnNavigatingFrom reads to offer a restart. The [ObservableProperty]
 * fields and [RelayCommand] methods become public properties and commands through
 * CommunityToolkit.Mvvm source generation.
 */
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Functions.DialogWindows;
using GTP.Services;
using GTP.UI.Services.Proxy;
using GTPPersistence.Repositories;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using GTP.Config;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using GTP.Utils;

namespace GTP.ViewModels
{
    public partial class BackupViewModel : ViewModelBase
    {
        /// <summary>
        /// Handed to the clear-data dialog, the CSV dialog and the import services;
        /// SwitchToLocalPathAsync and PerformDatabaseMigrationAsync dispose it. It arrives through
        /// the constructor parameter named unitOfWork.
        /// </summary>
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<BackupViewModel> _logger;
        private readonly IConfigurationService _configurationService;
        private readonly IServiceProvider _serviceProvider;
       /// <summary>
       /// Source of the backup list read by LoadDataAsync.
       /// </summary>
       private readonly BackupRepository _backupRepository;
/// <summary>
/// Does the real work behind the create and restore callbacks that this view model hands to its
/// dialogs.
/// </summary>
private readonly IBackupService _backupService;

/// <summary>
/// The generated SelectedManualBackup property has an empty change hook, so selecting a row has no
/// side effect in this class.
/// </summary>
[ObservableProperty]
private BackupInfo? _selectedManualBackup;

[ObservableProperty]
private BackupInfo? _selectedAutomaticBackup;

/// <summary>
/// Both label texts are written only by UpdateCountLabels.
/// </summary>
[ObservableProperty]
private string _manualBackupsCountLabel = string.Empty;

[ObservableProperty]
private string _automaticBackupsCountLabel = string.Empty;

/// <summary>
/// LoadDataAsync clears and refills this instance in place and never replaces it.
/// OnManualBackupsChanged therefore fires only if the whole collection is swapped, not on Clear or
/// Add.
/// </summary>
[ObservableProperty]
private ObservableCollection<BackupInfo> _manualBackups = new();

[ObservableProperty]
private ObservableCollection<BackupInfo> _automaticBackups = new();

/// <summary>
/// Every Installation* and path display property is computed from this value, and the generated
/// setter calls OnDatabasePathChanged.
/// </summary>
[ObservableProperty]
private string _databasePath = string.Empty;

/// <summary>
/// The connection status line below is written only by TestCloudConnectivityAsync and hidden again
/// by SaveCloudSettings.
/// </summary>
[ObservableProperty]
private bool _showConnectionStatus = false;

[ObservableProperty]
private string _connectionStatusText = string.Empty;

/// <summary>
/// Icon names are plain strings in the same Solid_ form as the FontAwesome6 enum values used
/// elsewhere in this class; the question mark is the state before any test.
/// </summary>
[ObservableProperty]
private string _connectionStatusIcon = "Solid_Question";

[ObservableProperty]
private Brush _connectionStatusColor = Brushes.Gray;

     // Temporary editing properties for cloud settings
     [ObservableProperty]
     private string _tempDataAccessEndpoint = string.Empty;

     /// <summary>
     /// Holds the decrypted password as plain text while the user edits it. SaveCloudSettings
     /// compares it with Configuration.DataAccessPasswordDecrypted.
     /// </summary>
     [ObservableProperty]
     private string _tempDataAccessPassword = string.Empty;

     /// <summary>
     /// The reverse of Configuration.IsLocalDataAccess. It is edited here and written back only by
     /// SaveCloudSettings.
     /// </summary>
     [ObservableProperty]
     private bool _tempIsCloudAccess = false;

     /// <summary>
     /// Set to true by SaveCloudSettings after a save that changed something. OnNavigatingFrom
     /// clears it only when the user picks "later".
     /// </summary>
     private bool _cloudSettingsChanged = false;

     /// <summary>
     /// Stores the dependencies, fills DatabasePath and the Temp* fields from the configuration,
     /// then starts the backup load without waiting. Any failure in the setup is logged and
     /// rethrown, so the object is never handed out half-built.
     /// </summary>
     public BackupViewModel(IDataServiceProxy unitOfWork, ILogger<BackupViewModel> logger, IConfigurationService configurationService, IServiceProvider serviceProvider, BackupRepository backupRepository, IBackupService backupService)
         : base(logger)
     {
         try
         {
             _dataServiceProxy = unitOfWork;
             _logger = logger;
             _configurationService = configurationService;
             _serviceProvider = serviceProvider;
             _backupRepository = backupRepository;
             _backupService = backupService;

             _logger.LogDebug("Initializing BackupViewModel");

             // GetRequiredService throws if HelpViewModel is not registered. The outer catch then
             // logs the error and rethrows it.
             HelpViewModel = _serviceProvider.GetRequiredService<HelpViewModel>();
             
             try
             {
                 // A null configuration gives an empty path. IsNetworkLocation returns false for
                 // an empty path, so the page then shows the local installation.
                 DatabasePath = _configurationService.Configuration?.DatabasePathNormalized ?? string.Empty;
             }
             catch (Exception ex)
             {
                 _logger.LogError(ex, "Error getting database path");
                 // A failing configuration read is logged and treated like a missing path instead
                 // of aborting construction.
                 DatabasePath = string.Empty;
             }
            
             // Initialize temporary editing properties
             TempDataAccessEndpoint = Configuration?.DataAccessEndpoint ?? string.Empty;
             // The comparison with false turns an unknown configuration into "no cloud".
             // IsLocalDataAccess true gives false, IsLocalDataAccess false gives true, and a null
             // Configuration gives null == false, which is false.
             TempDataAccessPassword = Configuration?.DataAccessPasswordDecrypted ?? string.Empty;
             TempIsCloudAccess = Configuration?.IsLocalDataAccess == false;

             // Use Task.Run to avoid blocking constructor
             Task.Run(async () =>
             {
                 // The task is not awaited, so any exception escaping LoadDataAsync is logged here
                 // rather than lost. LoadDataAsync runs on a pool thread in this path and marshals
                 // its UI updates itself.
                 try
                 {
                     await LoadDataAsync();
                 }
                 catch (Exception ex)
                 {
                     _logger.LogError(ex, "Error loading initial backup data");
                 }
             });
         }
         catch (Exception ex)
         {
             _logger?.LogError(ex, "Critical error in BackupViewModel constructor");
             throw;
         }
     }

        /// <summary>
        /// Resolved once in the constructor and exposed for binding.
        /// </summary>
        public HelpViewModel HelpViewModel { get; }
        /// <summary>
        /// Read from the service on every access, so a save or a location update shows on the next
        /// read without any copying here.
        /// </summary>
        public GTP.Config.Configuration Configuration => _configurationService.Configuration;
        /// <summary>
        /// Falls back to a fixed German text when there is no configuration or no owner.
        /// </summary>
        public string LicenceOwner => Configuration?.LicenceOwner ?? "Nicht lizenziert";

        /// <summary>
        /// Recomputed on every read. For a drive-letter path each read builds a DriveInfo and
        /// queries the drive.
        /// </summary>
        public bool IsNetworkPath => IsNetworkLocation(DatabasePath);
        public bool IsLocalPath => !IsNetworkPath;

        /// <summary>
        /// This property and those down to InstallationTypeBorderColor switch between a network
        /// text, icon or colour and a local one, based on IsNetworkPath.
        /// </summary>
        public string InstallationTypeText => IsNetworkPath ? "Mehrbenutzerbetrieb" : "Lokale Datenbank";

        public string InstallationTypeDescription => IsNetworkPath
            ? "Netzwerkshare - Mehrere Arbeitsplätze können gleichzeitig auf die Datenbank zugreifen"
            : "Lokale Installation - Datenbank befindet sich im Systemverzeichnis";

        public string DatabaseLocationDisplay => IsNetworkPath
            ? DatabasePath
            : "Lokale Datenbank (ProgramData)";

        public string DatabasePathDetailed => DatabasePath;

        public string InstallationTypeIcon => IsNetworkPath
            ? "Solid_NetworkWired"
            : "Solid_Computer";

        /// <summary>
        /// Each brush comes from the application resources. When the key is missing or does not
        /// hold a Brush, a fixed colour is used instead, for example green when "SuccessBrush" is
        /// absent.
        /// </summary>
        public Brush InstallationTypeColor => IsNetworkPath
            ? (Application.Current.Resources["SuccessBrush"] as Brush ?? new SolidColorBrush(Colors.Green))
            : (Application.Current.Resources["WarningBrush"] as Brush ?? new SolidColorBrush(Colors.Orange));

        public Brush InstallationTypeBackground => IsNetworkPath
            ? (Application.Current.Resources["SuccessBackgroundBrush"] as Brush ?? new SolidColorBrush(Color.FromRgb(232, 245, 232)))
            : (Application.Current.Resources["WarningBackgroundBrush"] as Brush ?? new SolidColorBrush(Color.FromRgb(255, 243, 205)));

        public Brush InstallationTypeBorderColor => IsNetworkPath
            ? (Application.Current.Resources["SuccessBorderBrush"] as Brush ?? new SolidColorBrush(Color.FromRgb(195, 230, 203)))
            : (Application.Current.Resources["WarningBorderBrush"] as Brush ?? new SolidColorBrush(Color.FromRgb(255, 234, 167)));

        /// <summary>
        /// Reads the saved configuration, not TempIsCloudAccess, and dereferences Configuration
        /// without a null check.
        /// </summary>
        public bool IsCloudAccess => !Configuration.IsLocalDataAccess;

        /// <summary>
        /// Uses the unsaved toggle, so the text follows the checkbox before saving.
        /// OnTempIsCloudAccessChanged raises its change notification.
        /// </summary>
        public string CloudAccessTypeText => TempIsCloudAccess
            ? "Cloud Konnektivität aktiviert"
            : "Keine Cloud Konnektivität";

        public bool IsExperimentalFeaturesEnabled => Configuration.ShowChatBotTab;

        // Properties for direct data binding to configuration
        public string DataAccessEndpoint
        {
            // This and DataAccessPassword show the saved values. SaveCloudSettings raises their
            // change notifications after writing the Temp* fields back.
            get => Configuration.DataAccessEndpoint ?? string.Empty;
        }

        public string DataAccessPassword
        {
            get => Configuration.DataAccessPasswordDecrypted ?? string.Empty;
        }

        // Properties for button text and tooltip
        public string ChangePathButtonText => IsNetworkPath ? "Netzwerkpfad ändern..." : "Zu Netzwerk wechseln...";
        /// <summary>
        /// This text and ChangePathButtonText flip with IsNetworkPath, matching the two branches of
        /// ChangePathAsync's dialog choice.
        /// </summary>
        public string ChangePathButtonTooltip => IsNetworkPath
            ? "Klicken Sie hier, um einen anderen Netzwerkpfad für die gemeinsame Datenbank zu wählen"
            : "Klicken Sie hier, um zu einer Netzwerkdatenbank zu wechseln und Mehrbenutzerbetrieb zu aktivieren";

        // Additional properties for enhanced UI
        public bool IsNetworkPromptSuppressed => Configuration.SuppressNetworkDatabasePrompt;

        // Restore access control - prevent restore when Cloud-/DataAccess is active
        public bool IsRestoreAvailable => _configurationService?.Configuration?.IsRemoteDataAccess != true;

        // Backup access control - available in all modes
        public bool IsBackupAvailable => true;

        /// <summary>
        /// The two selection hooks do nothing.
        /// </summary>
        partial void OnSelectedManualBackupChanged(BackupInfo? value) { }

        partial void OnSelectedAutomaticBackupChanged(BackupInfo? value) { }

        /// <summary>
        /// Keeps the labels right when a whole collection is replaced; in-place refills call
        /// UpdateCountLabels directly.
        /// </summary>
        partial void OnManualBackupsChanged(ObservableCollection<BackupInfo> value) => UpdateCountLabels();

        partial void OnAutomaticBackupsChanged(ObservableCollection<BackupInfo> value) => UpdateCountLabels();

        /// <summary>
        /// The generated DatabasePath setter announces only DatabasePath itself, so every property
        /// computed from it is announced here. A new property derived from DatabasePath needs its
        /// own line in this list, or bound controls keep showing the old value.
        /// </summary>
        partial void OnDatabasePathChanged(string value)
        {
            // Notify UI when database path changes
            OnPropertyChanged(nameof(IsNetworkPath));
            OnPropertyChanged(nameof(IsLocalPath));
            OnPropertyChanged(nameof(InstallationTypeText));
            OnPropertyChanged(nameof(InstallationTypeDescription));
            OnPropertyChanged(nameof(DatabaseLocationDisplay));
            OnPropertyChanged(nameof(DatabasePathDetailed));
            OnPropertyChanged(nameof(InstallationTypeIcon));
            OnPropertyChanged(nameof(InstallationTypeColor));
            OnPropertyChanged(nameof(InstallationTypeBackground));
            OnPropertyChanged(nameof(InstallationTypeBorderColor));
            OnPropertyChanged(nameof(ChangePathButtonText));
            OnPropertyChanged(nameof(ChangePathButtonTooltip));
            OnPropertyChanged(nameof(IsNetworkPromptSuppressed));
        }


        /// <summary>
        /// CloudAccessTypeText depends on TempIsCloudAccess, so it is re-announced whenever the
        /// toggle changes.
        /// </summary>
        partial void OnTempIsCloudAccessChanged(bool value)
        {
            OnPropertyChanged(nameof(CloudAccessTypeText));
        }

        /// <summary>
        /// LoadDataAsync already shows its own error dialog for failures inside its try block; this
        /// catch handles whatever still escapes it.
        /// </summary>
        [RelayCommand]
        private async Task RefreshBackupsAsync()
        {
             try
             {
                 await LoadDataAsync();
             }
             catch (Exception ex)
             {
                 _logger.LogError(ex, "Error refreshing backups");
                 DialogService.ShowError("Fehler beim Aktualisieren: " + ex.Message);
             }
        }

        /// <summary>
        /// Suggests a file name stamped in yyyyMMdd_HHmmss form. DirectoryHelper.BackupDirectory
        /// receives the normalized database path, which may be null when there is no configuration.
        /// </summary>
        [RelayCommand]
        private async Task CreateBackupAsync()
        {
             try
             {
                 var databasePath = _configurationService.Configuration?.DatabasePathNormalized;
                 var dialog = new Microsoft.Win32.SaveFileDialog
                 {
                     Filter = "Backup-Dateien (*.gtp)|*.gtp|Alle Dateien (*.*)|*.*",
                     FileName = $"Backup_{DateTime.Now:yyyyMMdd_HHmmss}.gtp",
                     Title = "Sicherung speichern",
                     InitialDirectory = DirectoryHelper.BackupDirectory(databasePath)
                 };

                 if (dialog.ShowDialog() == true)
                 {
                     // The dialog gets the base file name, the full path, the database path and
                     // CreateBackupFileAsync as its callback. It returns true when the backup was
                     // made, and only then is the list reloaded to show the new entry.
                     if (DialogService.ShowCreateBackup(Path.GetFileNameWithoutExtension(dialog.FileName), dialog.FileName, databasePath, CreateBackupFileAsync))
                     {
                         _logger.LogInformation("Manual backup created at " + dialog.FileName);
                         await LoadDataAsync();
                     }
                 }
             }
             catch (Exception ex)
             {
                 _logger.LogError(ex, "Error creating backup");
                 DialogService.ShowError("Fehler beim Erstellen der Sicherung: " + ex.Message);
             }
        }

        /// <summary>
        /// Runs an availability check, a yes/no confirmation, the import through IWelcomeService
        /// and a list reload, in that order. The service is resolved per call, not stored.
        /// </summary>
        [RelayCommand]
        private async Task LoadMusterschuleAsync()
        {
            try
            {
                _logger.LogInformation("User requested Musterschule import from data management");
                
                // Get the WelcomeService from DI
                var welcomeService = _serviceProvider.GetRequiredService<IWelcomeService>();
                
                // Check if Musterschule is available
                if (!welcomeService.IsMusterschuleAvailable())
                {
                    DialogService.ShowError("Die Musterschule-Daten sind nicht verfügbar.");
                    return;
                }
                
                // Ask for confirmation
                var confirmMessage = "Möchten Sie die Musterschule wirklich laden?\n\n" +
                                   "Diese Aktion wird:\n" +
                                   "• Ein automatisches Backup der aktuellen Datenbank erstellen\n" +
                                   "• Die Musterschule-Daten in die Datenbank laden\n" +
                                   "• Alle aktuellen Daten überschreiben\n\n" +
                                   "Dieser Vorgang kann nicht rückgängig gemacht werden (außer durch Restore eines Backups).";
                
                // Declining returns before anything is changed. The confirmation text tells the
                // user that an automatic backup comes first, which the import service is expected
                // to create.
                if (!DialogService.Confirm(confirmMessage, "Musterschule laden - Bestätigung", "Ja", "Nein"))
                {
                    _logger.LogInformation("User cancelled Musterschule import");
                    return;
                }
                
                _logger.LogInformation("Starting Musterschule import");
                
                // Perform the Musterschule import
                var success = await welcomeService.ImportMusterschuleAsync();
                
                // A reload follows success, because the backup made during the import should
                // appear in the automatic list.
                if (success)
                {
                    _logger.LogInformation("Musterschule import completed successfully");
                    
                    // Reload backup data to show the new backup
                    await LoadDataAsync();
                }
                else
                {
                    _logger.LogWarning("Musterschule import failed or was cancelled");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading Musterschule");
                DialogService.ShowError("Fehler beim Laden der Musterschule: " + ex.Message);
            }
        }

        /// <summary>
        /// Disabled through IsRestoreAvailable while the configuration reports remote data access.
        /// The work is synchronous: the confirmation dialog performs the restore through
        /// RestoreBackupFileAsync, and a completed task is returned.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsRestoreAvailable))]
        private Task RestoreFromFileAsync()
        {
             try
             {
                 var databasePath = _configurationService.Configuration?.DatabasePathNormalized;
                 var dialog = new Microsoft.Win32.OpenFileDialog
                 {
                     Filter = "Backup-Dateien (*.gtp)|*.gtp|Datenbank-Dateien (*.db)|*.db|Alle Dateien (*.*)|*.*",
                     Title = "Sicherung auswählen",
                     InitialDirectory = DirectoryHelper.BackupDirectory(databasePath)
                 };

                 if (dialog.ShowDialog() == true)
                 {
                     // Overload taking a file path, for files picked outside the backup list.
                     DialogService.ShowRestoreConfirm(dialog.FileName, RestoreBackupFileAsync);
                 }
             }
             catch (Exception ex)
             {
                 _logger.LogError(ex, "Error restoring from file");
                 DialogService.ShowError("Fehler beim Wiederherstellen: " + ex.Message);
             }
             return Task.CompletedTask;
        }

        /// <summary>
        /// Backs the per-row restore button. A null parameter, as when the command runs without a
        /// bound item, does nothing.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsRestoreAvailable))]
        private Task RestoreBackupAsync(BackupInfo backup)
        {
            if (backup is null) return Task.CompletedTask;
            DialogService.ShowRestoreConfirm(backup, RestoreBackupFileAsync);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The details dialog also receives the restore callback, so restoring from there takes the
        /// same path as the restore commands.
        /// </summary>
        [RelayCommand]
        private void ShowBackupDetails(BackupInfo backup)
        {
            if (backup is null) return;
            try
            {
                DialogService.ShowBackupDetails(backup, RestoreBackupFileAsync);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error showing backup details");
                DialogService.ShowError("Fehler beim Anzeigen der Details: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the suppression flag and saves it at once, then re-announces
        /// IsNetworkPromptSuppressed so the bound control updates.
        /// </summary>
        [RelayCommand]
        private void EnableNetworkPrompts()
        {
            try
            {
                _configurationService.Configuration.SuppressNetworkDatabasePrompt = false;
                _configurationService.SaveConfiguration();

                _logger.LogInformation("Network database prompts re-enabled by user");
                OnPropertyChanged(nameof(IsNetworkPromptSuppressed));

                DialogService.ShowSuccess("Erinnerungen für Netzwerkdatenbank wurden wieder aktiviert.", "Einstellung geändert");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error enabling network prompts");
                DialogService.ShowError("Fehler beim Aktivieren der Erinnerungen: " + ex.Message);
            }
        }

        /// <summary>
        /// The dialog is built with the shared data proxy and its own logger. A true result means
        /// data was cleared, and the backup list is reloaded.
        /// </summary>
        [RelayCommand]
        private async Task ClearDataAsync()
        {
            try
            {
                _logger.LogInformation("User requested data clearing dialog");
                
                var clearDataDialog = new ClearDataDialog(_dataServiceProxy, _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<ClearDataDialog>())
                {
                    Owner = WindowHelper.GetSafeOwner()
                };
                
                // ShowDialog is modal, so the reload below waits until the dialog closes.
                var result = clearDataDialog.ShowDialog();
                
                if (result == true)
                {
                    _logger.LogInformation("Data clearing completed successfully");
                    
                    // Refresh backup data to reflect any changes
                    await LoadDataAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during data clearing process");
                DialogService.ShowError("Fehler beim Leeren des Datenbestands: " + ex.Message);
            }
        }

        [RelayCommand]
        private void SaveCloudSettings()
        {
            try
            {
                _logger.LogInformation("Saving cloud settings explicitly");

                // hasChanges gates the save, so an unchanged form writes nothing. The first test
                // compares IsLocalDataAccess with TempIsCloudAccess for equality because the two
                // are opposites: IsLocalDataAccess true and TempIsCloudAccess true means the user
                // switched cloud on, and IsLocalDataAccess becomes false.
                bool hasChanges = false;
                // Collects one bullet line per changed setting for the restart dialog. If only the
                // password changed, it ends as "• Passwort geändert\n".
                var changes = "";

                // Persist changes from temporary fields into configuration explicitly
                if (Configuration.IsLocalDataAccess == TempIsCloudAccess)
                {
                    // Note: IsLocalDataAccess is the inverse of IsCloudAccess
                    Configuration.IsLocalDataAccess = !TempIsCloudAccess;
                    hasChanges = true;
                    changes += $"• Cloud-Zugriff {(TempIsCloudAccess ? "aktiviert" : "deaktiviert")}\n";
                    _logger.LogInformation("Cloud access changed to: {IsCloudAccess}", TempIsCloudAccess);
                }

                if (Configuration.DataAccessEndpoint != TempDataAccessEndpoint)
                {
                    Configuration.DataAccessEndpoint = TempDataAccessEndpoint;
                    hasChanges = true;
                    // The endpoint is placed in the summary and the log as typed; the password
                    // only gets a fixed line.
                    changes += $"• Cloud-Kennung geändert: {TempDataAccessEndpoint}\n";
                    _logger.LogInformation("Data access endpoint changed to: {Endpoint}", TempDataAccessEndpoint);
                }

                if (Configuration.DataAccessPasswordDecrypted != TempDataAccessPassword)
                {
                    // Written through the decrypted-value property, the same one the comparison
                    // reads.
                    Configuration.DataAccessPasswordDecrypted = TempDataAccessPassword;
                    hasChanges = true;
                    changes += "• Passwort geändert\n";
                    _logger.LogInformation("Data access password changed (encrypted)");
                }

                if (hasChanges)
                {
                    // All changed settings are written in one save.
                    _configurationService.SaveConfiguration();

                    // Lets OnNavigatingFrom ask about a restart again if the user declines below.
                    _cloudSettingsChanged = true;

                    // Notify property change to update UI
                    OnPropertyChanged(nameof(DataAccessEndpoint));
                    OnPropertyChanged(nameof(DataAccessPassword));
                    OnPropertyChanged(nameof(CloudAccessTypeText));
                    
                    // Refresh database status in the main window to show cloud connectivity indicator
                    if (System.Windows.Application.Current.MainWindow is GTP.Gui.MainWindow mainWindow)
                    {
                        // Runs only when the main window is GTP.Gui.MainWindow; with any other
                        // main window, this refresh is skipped.
                        mainWindow.RefreshDatabaseStatus();
                    }

                    // Hides an earlier test result that may describe the values before this save.
                    ShowConnectionStatus = false;

                    // Trimming the final newline keeps the summary from leaving a blank line
                    // before the "\n\n" that ShowCloudSettingsRestartDialog appends.
                    ShowCloudSettingsRestartDialog(changes.TrimEnd('\n'));
                }
                else
                {
                    // Reached when all three values already match the configuration; nothing is
                    // saved and the flag stays as it was.
                    DialogService.ShowInfo("Es wurden keine Änderungen vorgenommen.", "Keine Änderungen", "OK", FontAwesome6.EFontAwesomeIcon.Solid_CircleInfo);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving cloud settings");
                DialogService.ShowError("Fehler beim Speichern der Cloud-Einstellungen: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the message from a fixed intro, an optional change list and the restart question.
        /// "Yes" calls RestartApplication. "Later" only shows a reminder and leaves
        /// _cloudSettingsChanged set, so leaving the page asks again.
        /// </summary>
        private void ShowCloudSettingsRestartDialog(string changesSummary = "")
        {
            try
            {
                _logger.LogInformation("Cloud settings saved, showing restart confirmation dialog");

                var message = "Die Cloud-Einstellungen wurden erfolgreich gespeichert!\n\n";

                if (!string.IsNullOrEmpty(changesSummary))
                {
                    message += "Folgende Änderungen wurden vorgenommen:\n" + changesSummary + "\n\n";
                }

                message += "Damit die Änderungen wirksam werden, muss die Anwendung neu gestartet werden.\n\n" +
                          "Möchten Sie die Anwendung jetzt neu starten?";

                var result = DialogService.Confirm(
                    message,
                    "Cloud-Einstellungen gespeichert - Neustart erforderlich",
                    "Ja, neu starten",
                    "Nein, später");

                if (result)
                {
                    _logger.LogInformation("User confirmed immediate restart for cloud settings changes");
                    RestartApplication();
                }
                else
                {
                    _logger.LogInformation("User chose to restart later for cloud settings changes");
                    DialogService.ShowInfo("Die Einstellungen wurden gespeichert.\n\n" +
                                          "Bitte starten Sie die Anwendung neu, damit die Änderungen wirksam werden.",
                                          "Neustart erforderlich", "OK", FontAwesome6.EFontAwesomeIcon.Solid_CircleInfo);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error showing cloud settings restart dialog");
                DialogService.ShowError("Fehler beim Anzeigen des Neustart-Dialogs: " + ex.Message);
            }
        }

        /// <summary>
        /// Tests the unsaved Temp* values, so the user can check a connection before saving. The
        /// endpoint, the password and the cloud toggle are checked in that order; the first failing
        /// check shows an orange warning and returns before any network call.
        /// </summary>
        [RelayCommand]
        private async Task TestCloudConnectivityAsync()
        {
            try
            {
                _logger.LogInformation("Testing cloud connectivity for endpoint: {Endpoint}", TempDataAccessEndpoint);

                // Validate input
                if (string.IsNullOrWhiteSpace(TempDataAccessEndpoint))
                {
                    ShowConnectionStatus = true;
                    ConnectionStatusIcon = "Solid_ExclamationTriangle";
                    ConnectionStatusColor = new SolidColorBrush(Colors.Orange);
                    ConnectionStatusText = "Bitte geben Sie eine Cloud-Kennung ein";
                    return;
                }

                if (string.IsNullOrWhiteSpace(TempDataAccessPassword))
                {
                    ShowConnectionStatus = true;
                    ConnectionStatusIcon = "Solid_ExclamationTriangle";
                    ConnectionStatusColor = new SolidColorBrush(Colors.Orange);
                    ConnectionStatusText = "Bitte geben Sie ein Passwort ein";
                    return;
                }

                if (!TempIsCloudAccess)
                {
                    ShowConnectionStatus = true;
                    ConnectionStatusIcon = "Solid_ExclamationTriangle";
                    ConnectionStatusColor = new SolidColorBrush(Colors.Orange);
                    ConnectionStatusText = "Cloud-Zugriff ist nicht aktiviert";
                    return;
                }

                // Show testing in progress with animated spinner
                ShowConnectionStatus = true;
                ConnectionStatusIcon = "Solid_Spinner";
                ConnectionStatusColor = new SolidColorBrush(Colors.Blue);
                ConnectionStatusText = "Teste Verbindung...";

                // Test actual connectivity
                using var httpClient = new HttpClient();
                var proxyLogger = _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<RemoteDataServiceProxy>();
                var remoteProxy = new RemoteDataServiceProxy(
                    httpClient,
                    proxyLogger,
                    TempDataAccessEndpoint,
                    TempDataAccessPassword);

                var healthStatus = await remoteProxy.CheckHealthAsync();

                if (healthStatus.IsHealthy)
                {
                    ShowConnectionStatus = true;
                    ConnectionStatusIcon = "Solid_CircleCheck";
                    ConnectionStatusColor = new SolidColorBrush(Colors.Green);

                    // Include additional information in status text
                    ConnectionStatusText = "Verbindung erfolgreich";
                    // A response time of 0 is left out, so 120 gives "Verbindung erfolgreich
                    // (120ms)" and 0 gives just "Verbindung erfolgreich".
                    if (healthStatus.ResponseTimeMs > 0)
                    {
                        ConnectionStatusText += $" ({healthStatus.ResponseTimeMs}ms)";
                    }
                    _logger.LogInformation("Cloud connectivity test successful for {Endpoint}. Server: {Server}, ResponseTime: {ResponseTime}ms",
                        TempDataAccessEndpoint, healthStatus.Server, healthStatus.ResponseTimeMs);
                }
                else
                {
                    // Check if this is a service unreachable error
                    switch (healthStatus.Status.ToLower())
                    {
                        // Status is lowercased first, so "Timeout" and "timeout" reach the same
                        // case, and any value not listed falls to the red default. "unreachable"
                        // opens the feature dialog and hides the status line instead of showing an
                        // error.
                        case "unreachable":
                            _logger.LogInformation("Cloud connectivity test failed (expected for non-activated features): {Details}", healthStatus.Details);
                            ShowCloudFeatureDialog();
                            // Reset the UI to normal state instead of showing error
                            ShowConnectionStatus = false;
                            break;

                        case "timeout":
                            ShowConnectionStatus = true;
                            ConnectionStatusIcon = "Solid_Clock";
                            ConnectionStatusColor = new SolidColorBrush(Colors.Orange);
                            ConnectionStatusText = "Verbindungs-Timeout - Service nicht erreichbar";
                            break;

                        case "unhealthy":
                            ShowConnectionStatus = true;
                            ConnectionStatusIcon = "Solid_ExclamationTriangle";
                            ConnectionStatusColor = new SolidColorBrush(Colors.Orange);
                            ConnectionStatusText = $"Service antwortet mit Fehler: {healthStatus.Details}";
                            break;

                        default:
                            ShowConnectionStatus = true;
                            ConnectionStatusIcon = "Solid_CircleXmark";
                            ConnectionStatusColor = new SolidColorBrush(Colors.Red);
                            ConnectionStatusText = $"Verbindungsfehler: {healthStatus.Details}";
                            break;
                    }

                    // Every unhealthy result, the "unreachable" case included, is also logged as a
                    // warning.
                    _logger.LogWarning("Cloud connectivity test failed. Status: {Status}, Details: {Details}", healthStatus.Status, healthStatus.Details);
                }
            }
            catch (Exception ex)
            {
                // Exceptions both set the red status line and open an error dialog.
                _logger.LogError(ex, "Error testing cloud connectivity");
                ShowConnectionStatus = true;
                ConnectionStatusIcon = "Solid_CircleXmark";
                ConnectionStatusColor = new SolidColorBrush(Colors.Red);
                ConnectionStatusText = $"Fehler beim Testen der Verbindung";
                
                DialogService.ShowError("Fehler beim Testen der Cloud-Konnektivität: " + ex.Message);
            }
        }

        /// <summary>
        /// Opened modally, owned by the window WindowHelper.GetSafeOwner returns. An error while
        /// showing it is reported rather than passed to the caller.
        /// </summary>
        private void ShowCloudFeatureDialog()
        {
            try
            {
                var dialog = new CloudFeatureDialog
                {
                    Owner = WindowHelper.GetSafeOwner()
                };
                
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error showing cloud feature dialog");
                DialogService.ShowError("Fehler beim Anzeigen des Cloud-Feature Dialogs: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the dialog direction from IsLocalPath. From local: Cancel returns, MigrateExisting
        /// copies the file to the network, and any other option goes on to the file picker below.
        /// From network: Cancel returns, MigrateExisting copies the file to local, and any other
        /// option switches to the local path without copying. The file picker is therefore reached
        /// only from the local branch.
        /// </summary>
        [RelayCommand]
        private async Task ChangeDatabasePathAsync()
        {
             try
             {
                 // First determine which direction we're migrating
                 if (IsLocalPath)
                 {
                     // Currently local, user wants network - show migration dialog
                     var migrationResult = DialogService.ShowNetworkMigration(NetworkMigrationDialog.MigrationDirection.LocalToNetwork);
                     
                     if (migrationResult == NetworkMigrationDialog.NetworkMigrationOption.Cancel)
                     {
                         return; // User cancelled
                     }
                     else if (migrationResult == NetworkMigrationDialog.NetworkMigrationOption.MigrateExisting)
                     {
                         await MigrateToNetworkAsync();
                         return;
                     }
                     // If CreateNew, continue with the standard file dialog below
                 }
                 else
                 {
                     // Currently network, user wants local - show reverse migration dialog
                     var migrationResult = DialogService.ShowNetworkMigration(NetworkMigrationDialog.MigrationDirection.NetworkToLocal);
                     
                     if (migrationResult == NetworkMigrationDialog.NetworkMigrationOption.Cancel)
                     {
                         return; // User cancelled
                     }
                     else if (migrationResult == NetworkMigrationDialog.NetworkMigrationOption.MigrateExisting)
                     {
                         await MigrateToLocalAsync();
                         return;
                     }

                     await SwitchToLocalPathAsync();
                     return;
                 }

                 // CheckFileExists false lets the user name a file that does not exist yet.
                 var dialog = new Microsoft.Win32.OpenFileDialog
                 {
                     Filter = "Datenbank-Dateien (*.gtp)|*.gtp|Datenbank-Dateien (*.db)|*.db|Alle Dateien (*.*)|*.*",
                     Title = "Netzwerkdatenbank auswählen",
                     CheckFileExists = false
                 };

                 if (dialog.ShowDialog() == true)
                 {
                     // The choice is checked with Configuration.IsNetworkPath, not
                     // IsNetworkLocation. A local file picked here is still saved as the database
                     // path, just without being recorded as the original network path.
                     var newDatabasePath = dialog.FileName;

                     // If the new path is a network path, save it as the original network path
                     if (_configurationService.Configuration.IsNetworkPath(newDatabasePath))
                     {
                         _logger.LogInformation("New database path is a network path, saving as original network path: {DatabasePath}", newDatabasePath);
                         _configurationService.Configuration.OriginalNetworkDatabasePath = newDatabasePath;
                     }

                     // Unlike the switch and migrate paths, this one leaves _dataServiceProxy
                     // undisposed.
                     _configurationService.Configuration.DatabasePath = newDatabasePath;
                     _configurationService.SaveConfiguration();
                     // Setting DatabasePath from the normalized configuration value raises
                     // OnDatabasePathChanged, which refreshes the installation display.
                     DatabasePath = _configurationService.Configuration.DatabasePathNormalized;

                     DialogService.ShowDatabasePathChanged(_configurationService.Configuration.DatabasePathNormalized);
                 }
             }
             catch (Exception ex)
             {
                 _logger.LogError(ex, "Error changing database path");
                 DialogService.ShowError("Fehler beim Ändern des Datenbankpfads: " + ex.Message);
             }
        }

        /// <summary>
        /// Each fixed-format import command forwards its ImportType to PerformImportAsync.
        /// </summary>
        [RelayCommand]
        private Task ImportDaNiSAsync() => PerformImportAsync(ImportType.DaNiS);

        [RelayCommand]
        private Task ImportSibankPlusAsync() => PerformImportAsync(ImportType.SibankPlus);

        [RelayCommand]
        private Task ImportMagellanAsync() => PerformImportAsync(ImportType.Magellan);

        [RelayCommand]
        private Task ImportLuSDAsync() => PerformImportAsync(ImportType.LuSD);

        [RelayCommand]
        private Task ImportWinSchoolAsync() => PerformImportAsync(ImportType.WinSchool);

        [RelayCommand]
        private Task ImportExcelAsync() => PerformImportAsync(ImportType.Excel);

        /// <summary>
        /// Lets the user pick a CSV file, then opens the mapping dialog with the parser service and
        /// the shared data proxy. On success it reloads the Student and SchoolClass entity sets in
        /// the proxy so other views see the imported rows; the backup list is not reloaded.
        /// </summary>
        [RelayCommand]
        private async Task ImportFlexibleCsvAsync()
        {
            try
            {
                _logger.LogInformation("Starting flexible CSV import");

                // CSV-Datei auswählen
                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "CSV-Datei für flexiblen Import auswählen",
                    Filter = "CSV-Dateien (*.csv)|*.csv|Alle Dateien (*.*)|*.*",
                    FilterIndex = 1
                };

                // A cancelled file picker returns before any service is resolved.
                if (openFileDialog.ShowDialog() != true)
                {
                    _logger.LogInformation("User cancelled file selection");
                    return;
                }

                var csvFilePath = openFileDialog.FileName;
                _logger.LogInformation("User selected file: {FilePath}", csvFilePath);

                // Import-Service resolven
                var csvParserService = _serviceProvider.GetRequiredService<FlexibleCsvParserService>();
                var dialogLogger = _serviceProvider.GetRequiredService<ILogger<DialogWindows.FlexibleCsvImportDialog>>();

                // Import-Dialog öffnen
                var importDialog = new DialogWindows.FlexibleCsvImportDialog(csvFilePath, csvParserService, _dataServiceProxy, dialogLogger)
                {
                    Owner = WindowHelper.GetSafeOwner()
                };

                var dialogResult = importDialog.ShowDialog();

                if (dialogResult == true)
                {
                    _logger.LogInformation("Flexible CSV import completed successfully");

                    // Daten neu laden, um die importierten Schüler/Lehrkräfte/Klassen anzuzeigen
                    await _dataServiceProxy.LoadEntityTypeAsync<Student>();
                    await _dataServiceProxy.LoadEntityTypeAsync<SchoolClass>();
                }
                else
                {
                    _logger.LogInformation("Flexible CSV import was cancelled");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during flexible CSV import");
                DialogService.ShowError($"Fehler beim flexiblen CSV-Import:\n{ex.Message}", "Import-Fehler");
            }
        }

        [RelayCommand]
        private Task ImportAsvBwAsync() => PerformImportAsync(ImportType.AsvBw);

        [RelayCommand]
        private Task ImportSchoolShAsync() => PerformImportAsync(ImportType.SchoolSh);

        /// <summary>
        /// Builds a fresh SqliteImportService owned by the main window for each run. Success is
        /// only logged, since the service shows its own result dialogs; only exceptions reach the
        /// error dialog here.
        /// </summary>
        [RelayCommand]
        private async Task ImportSqliteAsync()
        {
            try
            {
                var parentWindow = System.Windows.Application.Current.MainWindow;
                var logger = _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<SqliteImportService>();
                var sqliteImportService = new SqliteImportService(_dataServiceProxy, logger, parentWindow);
                var success = await sqliteImportService.ImportFromSqliteAsync();
                
                if (success)
                {
                    _logger.LogInformation("SQLite import completed successfully");
                    // The import service already shows success dialog
                }
                // If not successful, the import service already shows error dialog
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during SQLite import");
                DialogService.ShowError($"Fehler beim SQLite-Import: {ex.Message}");
            }
        }

        /// <summary>
        /// Same pattern as ImportSqliteAsync, but for the teachers-only import method.
        /// </summary>
        [RelayCommand]
        private async Task ImportSqliteTeachersAsync()
        {
            try
            {
                var parentWindow = System.Windows.Application.Current.MainWindow;
                var logger = _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<SqliteImportService>();
                var sqliteImportService = new SqliteImportService(_dataServiceProxy, logger, parentWindow);
                var success = await sqliteImportService.ImportTeachersOnlyFromSqliteAsync();
                
                if (success)
                {
                    _logger.LogInformation("SQLite teachers import completed successfully");
                    // The import service already shows success dialog
                }
                // If not successful, the import service already shows error dialog
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during SQLite teachers import");
                DialogService.ShowError($"Fehler beim SQLite-Lehrkräfte-Import: {ex.Message}");
            }
        }

        /// <summary>
        /// Same pattern as ImportSqliteAsync, but for the offerings-only import method.
        /// </summary>
        [RelayCommand]
        private async Task ImportSqliteOfferingsAsync()
        {
            try
            {
                var parentWindow = System.Windows.Application.Current.MainWindow;
                var logger = _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<SqliteImportService>();
                var sqliteImportService = new SqliteImportService(_dataServiceProxy, logger, parentWindow);
                var success = await sqliteImportService.ImportOfferingsOnlyFromSqliteAsync();
                
                if (success)
                {
                    _logger.LogInformation("SQLite offerings import completed successfully");
                    // The import service already shows success dialog
                }
                // If not successful, the import service already shows error dialog
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during SQLite offerings import");
                DialogService.ShowError($"Fehler beim SQLite-Angebote-Import: {ex.Message}");
            }
        }

        /// <summary>
        /// Same pattern as ImportSqliteAsync, but for the students-only import method.
        /// </summary>
        [RelayCommand]
        private async Task ImportSqliteStudentsAsync()
        {
            try
            {
                var parentWindow = System.Windows.Application.Current.MainWindow;
                var logger = _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<SqliteImportService>();
                var sqliteImportService = new SqliteImportService(_dataServiceProxy, logger, parentWindow);
                var success = await sqliteImportService.ImportStudentsOnlyFromSqliteAsync();
                
                if (success)
                {
                    _logger.LogInformation("SQLite students import completed successfully");
                    // The import service already shows success dialog
                }
                // If not successful, the import service already shows error dialog
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during SQLite students import");
                DialogService.ShowError($"Fehler beim SQLite-Schüler-Import: {ex.Message}");
            }
        }

        /// <summary>
        /// Shared body of the fixed-format import commands: it creates an ImportService owned by
        /// the main window and runs the given ImportType. The service shows success and failure
        /// dialogs itself; this method logs and reports only exceptions.
        /// </summary>
        private async Task PerformImportAsync(ImportType importType)
        {
            try
            {
                var parentWindow = System.Windows.Application.Current.MainWindow;
                var logger = _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<ImportService>();
                var importService = new ImportService(_dataServiceProxy, logger, parentWindow);
                var success = await importService.ImportDataAsync(importType);
                
                if (success)
                {
                    _logger.LogInformation($"{importType} import completed successfully");
                    // The import service already shows success dialog
                }
                // If not successful, the import service already shows error dialog
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error during {importType} import");
                DialogService.ShowError($"Fehler beim Import: {ex.Message}");
            }
        }

         /// <summary>
         /// Called when navigating away from the BackupView.
         /// </summary>
         public bool OnNavigatingFrom()
         {
             // Returns whether leaving the page may go ahead. With no pending cloud change it
             // returns true at once. If the user confirms a restart it returns false, and if they
             // decline, the flag is cleared so the question is not repeated. An exception still
             // allows leaving.
             try
             {
                 if (_cloudSettingsChanged)
                 {
                     _logger.LogInformation("Cloud settings changed, showing restart confirmation dialog");

                     var result = DialogService.Confirm(
                         "Die Cloud-Einstellungen wurden geändert.\n\n" +
                         "Damit die Änderungen wirksam werden, muss die Anwendung neu gestartet werden.\n\n" +
                         "Möchten Sie die Anwendung jetzt neu starten?",
                         "Neustart erforderlich",
                         "Ja, neu starten",
                         "Nein, später");

                     if (result)
                     {
                         _logger.LogInformation("User confirmed restart for cloud settings changes");
                         RestartApplication();
                         return false; // Cancel navigation since we're restarting
                     }
                     else
                     {
                         _logger.LogInformation("User chose to restart later for cloud settings changes");
                         _cloudSettingsChanged = false; // Reset flag so we don't ask again
                         return true; // Allow navigation
                     }
                 }

                 return true; // Allow navigation
             }
             catch (Exception ex)
             {
                 _logger.LogError(ex, "Error in OnNavigatingFrom");
                 return true; // Allow navigation even if there's an error
             }
         }

         /// <summary>
         /// Starts a new instance from the current process's main module path, then shuts the
         /// application down. If Process.Start throws, Shutdown is never reached and the catch
         /// tells the user to restart by hand; an empty path gives the same message without trying.
         /// </summary>
         private void RestartApplication()
         {
             try
             {
                 _logger.LogInformation("Restarting application for cloud settings changes");

                 var currentExecutablePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                 if (!string.IsNullOrEmpty(currentExecutablePath))
                 {
                     System.Diagnostics.Process.Start(currentExecutablePath);
                     System.Windows.Application.Current.Shutdown();
                 }
                 else
                 {
                     _logger.LogError("Could not determine current executable path for restart");
                     DialogService.ShowError("Fehler beim Neustart. Bitte starten Sie die Anwendung manuell neu.");
                 }
             }
             catch (Exception ex)
             {
                 _logger.LogError(ex, "Error restarting application");
                 DialogService.ShowError($"Fehler beim Neustart: {ex.Message}\nBitte starten Sie die Anwendung manuell neu.");
             }
         }

         /// <summary>
         /// Migrates the current local database to a network location.
         /// </summary>
         private async Task MigrateToNetworkAsync()
         {
             // Offers the directory of the remembered network database first. Cancel stops,
             // UseKnownLocation takes it, and any other choice falls back to the folder browser.
             // The remembered directory is checked by IsNetworkLocation like a browsed one. The
             // target keeps the current file name, so a database named data.gtp moved to
             // \\server\share becomes \\server\share\data.gtp.
             try
             {
                 string? selectedNetworkPath = null;
                 
                 // First, check if we have a previous network location
                 var originalNetworkPath = _configurationService.Configuration.OriginalNetworkDatabasePath;
                 if (!string.IsNullOrEmpty(originalNetworkPath))
                 {
                     // OriginalNetworkDatabasePath holds a file path, so only its directory is
                     // offered.
                     var originalNetworkDirectory = Path.GetDirectoryName(originalNetworkPath);
                     if (!string.IsNullOrEmpty(originalNetworkDirectory))
                     {
                         var locationChoice = DialogService.ShowNetworkLocationConfirm(originalNetworkDirectory);
                         if (locationChoice == NetworkLocationConfirmDialog.NetworkLocationChoice.Cancel)
                         {
                             return;
                         }
                         else if (locationChoice == NetworkLocationConfirmDialog.NetworkLocationChoice.UseKnownLocation)
                         {
                             selectedNetworkPath = originalNetworkDirectory;
                         }
                     }
                 }

                 // If no known network path, ask user to select one
                 if (selectedNetworkPath == null)
                 {
                     var folderDialog = new System.Windows.Forms.FolderBrowserDialog
                     {
                         Description = "Wählen Sie einen Netzwerkordner für die gemeinsame Datenbank:",
                         ShowNewFolderButton = true
                     };

                     if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                     {
                         return;
                     }
                     selectedNetworkPath = folderDialog.SelectedPath;
                 }

                 // Validate that the selected/saved path is actually a network location
                 if (!IsNetworkLocation(selectedNetworkPath))
                 {
                     // Covers both a browsed folder and a remembered one that no longer counts as
                     // a network location.
                     DialogService.ShowError($"Der ausgewählte Pfad '{selectedNetworkPath}' ist kein Netzwerkpfad.\n\nBitte wählen Sie einen Pfad im Netzwerk (z.B. \\\\Server\\Share\\Ordner) oder einen gemappten Netzwerklaufwerk aus.", "Kein Netzwerkpfad");
                     return;
                 }

                 var databaseFileName = Path.GetFileName(_configurationService.Configuration.DatabasePathNormalized);
                 var networkDatabasePath = Path.Combine(selectedNetworkPath, databaseFileName);

                 // Check if a network database already exists at the target
                 if (File.Exists(networkDatabasePath))
                 {
                     // Declining returns with nothing copied and the configuration unchanged.
                     var overwrite = DialogService.Confirm(
                         $"Im Netzwerkordner existiert bereits eine Datenbank.\n\nPfad: {networkDatabasePath}\n\nMöchten Sie diese überschreiben?\n\nACHTUNG: Die bestehende gemeinsame Datenbank wird unwiderruflich ersetzt!",
                         "Netzwerkdatenbank überschreiben?",
                         "Ja, überschreiben",
                         "Nein, abbrechen");

                     if (!overwrite)
                     {
                         return;
                     }
                 }

                 // Perform the migration
                 await PerformDatabaseMigrationAsync(networkDatabasePath);
             }
             catch (Exception ex)
             {
                 // PerformDatabaseMigrationAsync logs and rethrows its errors, so they are shown
                 // to the user here.
                 _logger.LogError(ex, "Error during database migration to network");
                 DialogService.ShowError("Fehler bei der Migration ins Netzwerk: " + ex.Message);
             }
         }

         /// <summary>
         /// Switches to the local database path without migrating data.
         /// </summary>
         private async Task SwitchToLocalPathAsync()
         {
             // Points the configuration at the default local database path without copying data. A
             // missing file only triggers a confirmation; this method itself creates no file, it
             // just updates the configured location.
             try
             {
                 var localDatabasePath = _configurationService.Configuration.GetDefaultLocalDatabasePath();

                 // Check if local database exists
                 if (!File.Exists(localDatabasePath))
                 {
                     var createNew = DialogService.Confirm(
                         $"Im lokalen Verzeichnis wurde keine Datenbank gefunden.\n\nPfad: {localDatabasePath}\n\nMöchten Sie eine neue leere Datenbank erstellen?\n\nHinweis: Sie können alternativ abbrechen und die Option 'Netzwerkdatenbank lokal kopieren' wählen.",
                         "Neue lokale Datenbank erstellen?",
                         "Ja, neue Datenbank erstellen",
                         "Nein, abbrechen");

                     if (!createNew)
                     {
                         return;
                     }
                 }

                 // Dispose the current database connection
                 _dataServiceProxy.Dispose();
                 // The data service is disposed first, and the pause lets its connections close
                 // before the configuration changes.
                 await Task.Delay(500); // Wait for connections to close

                 _logger.LogInformation("Switching to local database path: {LocalPath}", localDatabasePath);

                 // Update configuration
                 _configurationService.Configuration.UpdateDatabaseLocation(localDatabasePath, false);
                 _configurationService.SaveConfiguration();
                 // Setting DatabasePath from the normalized configuration value refreshes the
                 // installation display.
                 DatabasePath = _configurationService.Configuration.DatabasePathNormalized;

                 _logger.LogInformation("Configuration updated to local path successfully");

                 DialogService.ShowDatabasePathChanged(localDatabasePath);
             }
             catch (Exception ex)
             {
                 _logger.LogError(ex, "Error during switch to local database");
                 DialogService.ShowError("Fehler beim Wechsel zur lokalen Installation: " + ex.Message);
             }
         }

         /// <summary>
         /// Migrates the current network database to the local path.
         /// </summary>
         private async Task MigrateToLocalAsync()
         {
             try
             {
                 // Copies the current network database to the default local path after confirming
                 // any overwrite. Passing isNetworkToLocal true keeps OriginalNetworkDatabasePath
                 // as it was, so a later move back to the network can offer the old location.
                 var localDatabasePath = _configurationService.Configuration.GetDefaultLocalDatabasePath();

                 // Check if local database already exists
                 if (File.Exists(localDatabasePath))
                 {
                     var overwrite = DialogService.Confirm(
                         $"Im lokalen Verzeichnis existiert bereits eine Datenbank.\n\nPfad: {localDatabasePath}\n\nMöchten Sie diese überschreiben?\n\nACHTUNG: Die bestehende lokale Datenbank wird unwiderruflich ersetzt!",
                         "Lokale Datenbank überschreiben?",
                         "Ja, überschreiben",
                         "Nein, abbrechen");

                     if (!overwrite)
                     {
                         return;
                     }
                 }

                 // Perform the migration
                 await PerformDatabaseMigrationAsync(localDatabasePath, isNetworkToLocal: true);
             }
             catch (Exception ex)
             {
                 _logger.LogError(ex, "Error during database migration to local");
                 DialogService.ShowError("Fehler bei der Migration zur lokalen Installation: " + ex.Message);
             }
         }

         /// <summary>
         /// Performs the actual database migration by copying the file and updating configuration.
         /// </summary>
         private async Task PerformDatabaseMigrationAsync(string targetDatabasePath, bool isNetworkToLocal = false)
         {
             try
             {
                 // Wait a moment for any remaining connections to close
                 await Task.Delay(500);

                 // The copy starts only after the pause has passed; the data service is disposed
                 // only once the copy has succeeded, so a failed copy leaves it in use.
                 var currentDatabasePath = _configurationService.Configuration.DatabasePathNormalized;
                 // Logs the source and target before the copy so a failed copy can be traced to
                 // both paths.
                 _logger.LogInformation("Starting database migration from {SourcePath} to {TargetPath}", currentDatabasePath, targetDatabasePath);

                 // Copy the database file to the target location
                 await Task.Run(() =>
                 {
                     // overwrite: true replaces a file already at the target. MigrateToLocalAsync
                     // and MigrateToNetworkAsync confirm that case with the user before calling.
                     File.Copy(currentDatabasePath, targetDatabasePath, overwrite: true);
                 });

                 // After this point the copy exists. A failure below still leaves the
                 // configuration pointing at the old path unless the save already happened.
                 _logger.LogInformation("Database file copied successfully");

                 // Dispose the current database connection
                 _dataServiceProxy.Dispose();

                 // Update configuration
                 _configurationService.Configuration.DatabasePath = targetDatabasePath;

                 // Store network path as original network path if this is a migration to network
                 if (!isNetworkToLocal && IsNetworkLocation(targetDatabasePath))
                 {
                     // Recorded only for moves to the network whose target passes
                     // IsNetworkLocation, so MigrateToNetworkAsync can offer this directory later.
                     _configurationService.Configuration.OriginalNetworkDatabasePath = targetDatabasePath;
                 }

                 _configurationService.SaveConfiguration();
                 // Set to the raw target path, not the normalized configuration value used
                 // elsewhere, which still raises OnDatabasePathChanged.
                 DatabasePath = targetDatabasePath;

                 _logger.LogInformation("Configuration updated successfully");

                 DialogService.ShowDatabasePathChanged(targetDatabasePath);
             }
             catch (Exception ex)
             {
                 _logger.LogError(ex, "Error performing database migration");
                 // Rethrown so MigrateToNetworkAsync or MigrateToLocalAsync shows the message.
                 throw;
             }
         }

         /// <summary>
         /// Determines if a path is a network location (UNC path or mapped network drive).
         /// </summary>
         private bool IsNetworkLocation(string path)
         {
             // Empty input gives false, a path starting with two backslashes gives true, and a
             // drive-letter path gives true only when that drive is ready and of type Network. For
             // example "\\server\share\db.gtp" is true, "C:\data\db.gtp" is false unless C: is a
             // mapped network drive, a relative "db.gtp" is false, and any exception from
             // DriveInfo gives false.
             try
             {
                 if (string.IsNullOrEmpty(path))
                     return false;

                 // Check for UNC paths (\\server\share\...)
                 if (path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
                 {
                     return true;
                 }

                 // Check for mapped network drives using DriveInfo
                 if (Path.IsPathRooted(path) && path.Length >= 2 && path[1] == ':')
                 {
                     var driveLetter = path[0];
                     var driveInfo = new DriveInfo(driveLetter.ToString());
                     
                     // Check if it's a network drive
                     if (driveInfo.IsReady && driveInfo.DriveType == DriveType.Network)
                     {
                         return true;
                     }
                 }

                 return false;
             }
             catch (Exception)
             {
                 // If we can't determine, assume it's not a network location for safety
                 return false;
             }
         }

        /// <summary>
        /// Reads all backups once, keeps Manual and Automatic entries newest first by CreateDate,
        /// and ignores any other type. The refill runs through Dispatcher.Invoke because this
        /// method may run on a pool thread when started from the constructor.
        /// </summary>
        protected override async Task LoadDataAsync()
        {
            try
            {
                var allBackups = await _backupRepository.GetAllAsync();
                
                // Manual backups
                var manualBackups = allBackups.Where(b => b.Type == BackupType.Manual)
                                                      .OrderByDescending(b => b.CreateDate)
                                                      .ToList();
                
                // Automatic backups
                var automaticBackups = allBackups.Where(b => b.Type == BackupType.Automatic)
                                                         .OrderByDescending(b => b.CreateDate)
                                                         .ToList();
                
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Clearing and refilling keeps the same collection instances bound to the
                    // view. Because Add does not trigger the generated change hooks,
                    // UpdateCountLabels is called at the end of the same dispatcher call.
                    ManualBackups.Clear();
                    foreach (var backup in manualBackups)
                    {
                        ManualBackups.Add(backup);
                    }
                    
                    AutomaticBackups.Clear();
                    foreach (var backup in automaticBackups)
                    {
                        AutomaticBackups.Add(backup);
                    }
                    
                    UpdateCountLabels();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading backups");
                // The error dialog also goes through the dispatcher, since this catch can run off
                // the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DialogService.ShowError($"Die Sicherungen konnten nicht geladen werden:\n{ex.Message}", "Fehler beim Laden");
                });
            }
        }

        /// <summary>
        /// Passed as the restore callback to the confirm and details dialogs. It rethrows after
        /// logging so the calling dialog learns that the restore failed.
        /// </summary>
        private async Task RestoreBackupFileAsync(string backupPath)
        {
            try
            {
                await _backupService.RestoreBackupAsync(backupPath);
                _logger.LogInformation("Backup restored successfully from {BackupPath}", backupPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error restoring backup");
                throw;
            }
        }

        /// <summary>
        /// Passed to ShowCreateBackup, so its signature must match what that dialog calls. It
        /// rethrows after logging so the dialog can report the failure instead of returning
        /// success.
        /// </summary>
        private async Task CreateBackupFileAsync(string backupName, string backupPath, string? additionalInfo = null)
        {
            try
            {
                await _backupService.CreateBackupAsync(backupName, backupPath, additionalInfo);
                _logger.LogInformation("Manual backup created at " + backupPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating backup");
                throw;
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the largest suffix is reached, then
        /// prints up to two decimals using the current culture. 1536 gives "1.5 KB" (or "1,5 KB"
        /// under a German culture), 0 gives "0 B", and 1048575 gives "1024 KB" because 1023.999
        /// rounds up after the loop has stopped.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            var suffixes = new[] { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;

            while (len >= 1024 && order < suffixes.Length - 1)
            {
                order++;
                len /= 1024;
            }

            return $"{len:0.##} {suffixes[order]}";
        }

        /// <summary>
        /// Derives both labels from the live collection counts. 3 items give "3 manuelle
        /// Sicherungen", and a single item gives "1 manuelle Sicherungen" because the word does not
        /// change for the count.
        /// </summary>
        private void UpdateCountLabels()
        {
            ManualBackupsCountLabel = $"{ManualBackups.Count} manuelle Sicherungen";
            AutomaticBackupsCountLabel = $"{AutomaticBackups.Count} automatische Sicherungen";
        }
    }
}
