/*
 * Backs the data-management page. It keeps two bound lists of backups, manual and automatic, and
 * hands creation and restore to dialogs that call back into the backup service. The active
 * database path in DatabasePath is sorted into a connection kind, and every location property is
 * computed from that kind, so a path change re-raises all of them. Cloud settings are edited as
 * Temp copies and only written to the shared configuration by SaveCloudSettings, which sets a
 * restart-pending flag that OnNavigatingFrom checks. Moving the database disposes the shared data
 * proxy first, then copies the file or points at another one, then saves the configuration.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using FontAwesome6;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using GTP.Config;
using GTP.DialogWindows;
using GTP.Entities;
using GTP.Gui;
using GTP.UI.Services.Proxy;
using GTP.Services;
using GTP.Utils;
using GTP.Helpers;

using GTPPersistence.Repositories;

using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using GTP.Functions.DialogWindows;

namespace GTP.ViewModels
{
    public partial class BackupViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared data proxy. It is passed to dialogs and import services, and it is disposed
        /// before the database path is switched or once the database file has been copied.
        /// </summary>
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<BackupViewModel> _logger;
        private readonly IConfigurationService _configurationService;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Source of the backup list read by LoadDataAsync; creating and restoring go through
        /// _backupService instead.
        /// </summary>
        private readonly BackupRepository _backupRepository;
        private readonly IBackupService _backupService;


        #region Properties

        /// <summary>
        /// Bound list of manual backups, newest first. LoadDataAsync clears and refills this same
        /// instance rather than assigning a new one, so OnManualBackupsChanged only runs when a
        /// whole new collection is assigned.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<BackupInfo> _manualBackups = new();

        /// <summary>
        /// Counterpart of ManualBackups for entries of BackupType.Automatic, also refilled in place
        /// by LoadDataAsync.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<BackupInfo> _automaticBackups = new();

        /// <summary>
        /// False when the data is accessed remotely; the restore commands are then disabled.
        /// </summary>
        public bool IsRestoreAvailable => _configurationService?.Configuration?.IsRemoteDataAccess != true;

        /// <summary>
        /// Constant true, so creating a backup has no remote-access condition, unlike
        /// IsRestoreAvailable.
        /// </summary>
        public bool IsBackupAvailable => true;

        /// <summary>
        /// Selection in the manual list. The restore and detail commands take the backup as a
        /// command parameter instead of reading this property.
        /// </summary>
        [ObservableProperty]
        private BackupInfo? _selectedManualBackup;

        [ObservableProperty]
        private BackupInfo? _selectedAutomaticBackup;

        /// <summary>
        /// Text such as "3 manuelle Sicherungen", rebuilt by UpdateCountLabels from the current
        /// list count.
        /// </summary>
        [ObservableProperty]
        private string _manualBackupsCountLabel = string.Empty;

        [ObservableProperty]
        private string _automaticBackupsCountLabel = string.Empty;

        /// <summary>
        /// Normalized path of the active database. ConnectionKind and all Installation* texts and
        /// brushes are computed from it and have no backing fields, so OnDatabasePathChanged must
        /// raise each of them. It stays empty when the configuration cannot be read.
        /// </summary>
        [ObservableProperty]
        private string _databasePath = string.Empty;

        /// <summary>
        /// Visibility of the connection-test result line. It is hidden again after saving cloud
        /// settings, and when an unreachable endpoint opens the feature dialog instead.
        /// </summary>
        [ObservableProperty]
        private bool _showConnectionStatus = false;

        [ObservableProperty]
        private string _connectionStatusText = string.Empty;

        /// <summary>
        /// Icon name for the test result. It starts in the question state and is replaced together
        /// with text and colour by TestCloudConnectivityAsync.
        /// </summary>
        [ObservableProperty]
        private string _connectionStatusIcon = "Solid_Question";

        [ObservableProperty]
        private Brush _connectionStatusColor = Brushes.Gray;

        /// <summary>
        /// Set after SaveCloudSettings has written at least one changed value, so that
        /// OnNavigatingFrom asks about a restart. It is cleared only when the user picks "later" in
        /// that prompt.
        /// </summary>
        private bool _cloudSettingsChanged = false;

        /// <summary>
        /// Editable copy of the endpoint, seeded from the configuration in the constructor and
        /// written back only by SaveCloudSettings. TestCloudConnectivityAsync tests this copy, so
        /// an unsaved value can be checked before saving.
        /// </summary>
        [ObservableProperty]
        private string _tempDataAccessEndpoint = string.Empty;

        [ObservableProperty]
        private string _tempDataAccessPassword = string.Empty;

        /// <summary>
        /// Cloud toggle, the inverse of Configuration.IsLocalDataAccess. With no configuration the
        /// constructor compares null with false, which gives false, so the toggle starts off.
        /// </summary>
        [ObservableProperty]
        private bool _tempIsCloudAccess;

        /// <summary>
        /// Help ViewModel for the backup help content
        /// </summary>
        public HelpViewModel HelpViewModel { get; }

        #endregion

        /// <summary>
        /// Assigns the dependencies and seeds DatabasePath and the Temp cloud fields from the
        /// configuration. It then starts the first backup load on a thread-pool task without
        /// awaiting it, so the page can show before the lists are filled. Any exception during this
        /// setup is logged and rethrown, so a half-assigned view model is never handed back.
        /// </summary>
        public BackupViewModel(
            IDataServiceProxy unitOfWork,
            ILogger<BackupViewModel> logger,
            IConfigurationService configurationService,
            IServiceProvider serviceProvider,
            BackupRepository backupRepository,
            IBackupService backupService)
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

                // Initialize HelpViewModel
                HelpViewModel = _serviceProvider.GetRequiredService<HelpViewModel>();

                // The path read is guarded on its own, so a configuration failure leaves
                // DatabasePath empty instead of aborting construction. ClassifyPath then
                // classifies the empty path for the location panel.
                try
                {
                    DatabasePath = _configurationService.Configuration?.DatabasePathNormalized ?? string.Empty;
                }
                catch (Exception configEx)
                {
                    _logger.LogError(configEx, "Error getting database path");
                    DatabasePath = string.Empty;
                }

                // These read the Configuration property, which goes straight to the service. The
                // null-conditional keeps each Temp value empty when no configuration is loaded.
                TempDataAccessEndpoint = Configuration?.DataAccessEndpoint ?? string.Empty;
                TempDataAccessPassword = Configuration?.DataAccessPasswordDecrypted ?? string.Empty;
                TempIsCloudAccess = Configuration?.IsLocalDataAccess == false;

                // 1.19.15: basic restore information — LoadDataAsync swallows its own
                // repository failures, so this never crashes the navigation.
                Task.Run(async () =>
                {
                    try
                    {
                        // This runs on a thread-pool thread, which is why LoadDataAsync changes
                        // the bound collections and shows its error dialog through the dispatcher.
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
                // Rethrown after logging so that whoever builds this view model sees the failure.
                throw;
            }
        }


        #region PropertyChanged


        partial void OnSelectedManualBackupChanged(BackupInfo? value)
        {
        }

        partial void OnSelectedAutomaticBackupChanged(BackupInfo? value)
        {
        }

        /// <summary>
        /// Runs only when a new collection instance is assigned. In-place refills call
        /// UpdateCountLabels themselves.
        /// </summary>
        partial void OnManualBackupsChanged(ObservableCollection<BackupInfo> value)
        {
            UpdateCountLabels();
        }

        partial void OnAutomaticBackupsChanged(ObservableCollection<BackupInfo> value)
        {
            UpdateCountLabels();
        }

        /// <summary>
        /// Every property raised here is derived from DatabasePath, either directly or through
        /// ConnectionKind, so a binding only refreshes if its name is in this list. Any new
        /// property computed from the path has to be added here as well.
        /// </summary>
        partial void OnDatabasePathChanged(string value)
        {
            OnPropertyChanged(nameof(ConnectionKind));
            OnPropertyChanged(nameof(IsNetworkPath));
            OnPropertyChanged(nameof(IsNetworkSharePath));
            OnPropertyChanged(nameof(IsWebDavPath));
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
        }

        /// <summary>
        /// CloudAccessTypeText reads TempIsCloudAccess, so flipping the toggle updates the label
        /// before anything is saved.
        /// </summary>
        partial void OnTempIsCloudAccessChanged(bool value)
        {
            OnPropertyChanged(nameof(CloudAccessTypeText));
        }

        #endregion

        #region Configuration Properties

        /// <summary>
        /// Configuration instance for binding in XAML
        /// </summary>
        public Configuration Configuration => _configurationService.Configuration;

        /// <summary>
        /// Lizenzinhaber-String - direkt aus Configuration gelesen
        /// </summary>
        public string LicenceOwner => Configuration?.LicenceOwner ?? "Nicht lizenziert";

        /// <summary>
        /// 1.19.18: explizite Verbindungsart (Local / Netzwerk / WebDAV), per
        /// DatabasePathValidationService aus dem aktuellen Pfad abgeleitet.
        /// </summary>
        public DatabaseConnectionKind ConnectionKind =>
            DatabasePathValidationService.ClassifyPath(DatabasePath);

        /// <summary>
        /// These four flags are all read from one ConnectionKind value. IsNetworkPath is true for
        /// both NetworkShare and WebDav, which makes it the exact opposite of IsLocalPath.
        /// </summary>
        public bool IsNetworkSharePath => ConnectionKind == DatabaseConnectionKind.NetworkShare;
        public bool IsWebDavPath => ConnectionKind == DatabaseConnectionKind.WebDav;
        public bool IsNetworkPath => ConnectionKind != DatabaseConnectionKind.Local;
        public bool IsLocalPath => ConnectionKind == DatabaseConnectionKind.Local;

        /// <summary>
        /// 1.19.15: Installation Type specific properties for Backup Information panel
        /// </summary>
        public string InstallationTypeText => ConnectionKind.GetDisplayName();
        public string InstallationTypeDescription => ConnectionKind.GetShortDescription();

        /// <summary>
        /// 1.19.15: For local installations, just show "Lokale Datenbank" - for WebDAV/network installations, show the full path
        /// </summary>
        public string DatabaseLocationDisplay
        {
            get
            {
                if (!IsLocalPath)
                {
                    // WebDAV/network installation: show the actual, readable database path
                    return DatabasePath;
                }
                else
                {
                    // Local installation: just the simple label
                    return "Lokale Datenbank (ProgramData)";
                }
            }
        }

        /// <summary>
        /// 1.19.15: Detailed database path for expandable technical details section
        /// </summary>
        public string DatabasePathDetailed => DatabasePath;

        /// <summary>
        /// 1.19.18: Symbol je Pfadkategorie.
        /// </summary>
        public string InstallationTypeIcon => ConnectionKind.GetIconName();

        /// <summary>
        /// 1.19.18: Farbe je Pfadkategorie — Grün (Netzwerk), Blau (WebDAV), Orange (Lokal).
        /// </summary>
        public Brush InstallationTypeColor
        {
            get
            {
                // WebDAV is checked first, then network share, and every other kind, including
                // Local, falls through to the warning brush. Each brush is looked up in the
                // application resources. If the key is missing or holds no Brush, the as-cast
                // yields null and a new fallback brush is built on each get.
                if (IsWebDavPath)
                    return Application.Current.Resources["InfoBrush"] as Brush ?? new SolidColorBrush(Color.FromRgb(33, 150, 243)); // Blue
                if (IsNetworkSharePath)
                    return Application.Current.Resources["SuccessBrush"] as Brush ?? new SolidColorBrush(Colors.Green);
                return Application.Current.Resources["WarningBrush"] as Brush ?? new SolidColorBrush(Colors.Orange);
            }
        }

        public Brush InstallationTypeBackground
        {
            get
            {
                // Same three-way choice and resource fallback as InstallationTypeColor, using the
                // background resource keys.
                if (IsWebDavPath)
                    return Application.Current.Resources["InfoBackgroundBrush"] as Brush ?? new SolidColorBrush(Color.FromRgb(227, 242, 253)); // Light Blue
                if (IsNetworkSharePath)
                    return Application.Current.Resources["SuccessBackgroundBrush"] as Brush ?? new SolidColorBrush(Color.FromRgb(232, 245, 232)); // Light Green
                return Application.Current.Resources["WarningBackgroundBrush"] as Brush ?? new SolidColorBrush(Color.FromRgb(255, 243, 205)); // Light Orange
            }
        }

        public Brush InstallationTypeBorderColor
        {
            get
            {
                // Same three-way choice and resource fallback as InstallationTypeColor, using the
                // border resource keys.
                if (IsWebDavPath)
                    return Application.Current.Resources["InfoBorderBrush"] as Brush ?? new SolidColorBrush(Color.FromRgb(144, 202, 249)); // Blue
                if (IsNetworkSharePath)
                    return Application.Current.Resources["SuccessBorderBrush"] as Brush ?? new SolidColorBrush(Color.FromRgb(195, 230, 203)); // Green
                return Application.Current.Resources["WarningBorderBrush"] as Brush ?? new SolidColorBrush(Color.FromRgb(255, 234, 167)); // Orange
            }
        }

        /// <summary>
        /// Indicates if the application is configured for cloud access
        /// </summary>
        public bool IsCloudAccess => !Configuration.IsLocalDataAccess;

        /// <summary>
        /// Text description for the current cloud access mode (based on temp toggle)
        /// </summary>
        public string CloudAccessTypeText => !TempIsCloudAccess ? "Keine Cloud Konnektivität" : "Cloud Konnektivität aktiviert";

        /// <summary>
        /// Indicates if experimental features are enabled (ShowChatBotTab = true)
        /// </summary>
        public bool IsExperimentalFeaturesEnabled => Configuration.ShowChatBotTab;

        /// <summary>
        /// Data access endpoint from configuration
        /// </summary>
        public string DataAccessEndpoint => Configuration.DataAccessEndpoint ?? string.Empty;

        /// <summary>
        /// Data access password from configuration (decrypted for UI display)
        /// </summary>
        public string DataAccessPassword => Configuration.DataAccessPasswordDecrypted ?? string.Empty;

        /// <summary>
        /// Button text for the change path button
        /// </summary>
        public string ChangePathButtonText
        {
            get
            {
                return "Verbindung wechseln...";
            }
        }

        /// <summary>
        /// Button tooltip for the change path button
        /// </summary>
        public string ChangePathButtonTooltip
        {
            get
            {
                return "Wechseln Sie zu lokaler Datenbank, Netzwerklaufwerk oder WebDAV";
            }
        }

        #endregion


        #region Commands

        [RelayCommand]
        private async Task RefreshBackupsAsync()
        {
            try
            {
                // LoadDataAsync catches and reports its own failures, so this handler is reached
                // only if that reporting itself throws.
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error refreshing backups");
                DialogService.ShowError($"Fehler beim Aktualisieren: {ex.Message}");

            }
        }

        [RelayCommand]
        private async Task CreateBackupAsync()
        {
            try
            {
                // dbPath is null when there is no configuration. It is passed unchanged both to
                // DirectoryHelper.BackupDirectory for the start folder and to the create dialog.
                var dbPath = _configurationService.Configuration?.DatabasePathNormalized;
                // The default name embeds local time as yyyyMMdd_HHmmss, so two backups get
                // distinct default names unless they are made within the same second.
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Backup-Dateien (*.gtp)|*.gtp|Alle Dateien (*.*)|*.*",
                    FileName = $"Backup_{DateTime.Now:yyyyMMdd_HHmmss}.gtp",
                    Title = "Sicherung speichern",
                    InitialDirectory = DirectoryHelper.BackupDirectory(dbPath)
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    // The file dialog only chooses a target. The create dialog writes the backup
                    // through the CreateBackupFileAsync callback and receives the name (the file
                    // name without extension), the full path and the database path. The lists are
                    // reloaded only when that dialog returns true.
                    var ok = DialogService.ShowCreateBackup(
                        System.IO.Path.GetFileNameWithoutExtension(saveFileDialog.FileName),
                        saveFileDialog.FileName,
                        dbPath,
                        CreateBackupFileAsync);

                    if (ok)
                    {
                        _logger.LogInformation("Manual backup created at {BackupPath}", saveFileDialog.FileName);
                        await LoadDataAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating backup");
                DialogService.ShowError($"Fehler beim Erstellen der Sicherung: {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task LoadMusterschuleAsync()
        {
            try
            {
                // Order of steps: availability check, then confirmation, then the import through
                // IWelcomeService. The backup and overwrite described in the confirmation text are
                // not performed in this method. A false import result is only logged; no dialog
                // comes from here.
                _logger.LogInformation("User requested Musterschule import from data management");

                // Resolved from the provider when the command runs, not injected through the
                // constructor.
                var welcomeService = _serviceProvider.GetRequiredService<IWelcomeService>();

                // Check if Musterschule data is available
                if (!welcomeService.IsMusterschuleAvailable())
                {
                    DialogService.ShowError("Die Musterschule-Daten sind nicht verfügbar.");
                    return;
                }

                // Show warning and confirmation dialog
                var result = DialogService.Confirm("Möchten Sie die Musterschule wirklich laden?\n\n" +
                              "Diese Aktion wird:\n" +
                              "• Ein automatisches Backup der aktuellen Datenbank erstellen\n" +
                              "• Die Musterschule-Daten in die Datenbank laden\n" +
                              "• Alle aktuellen Daten überschreiben\n" +
                              "• Briefvorlagen und Schulangaben durch fiktive Musterschule-Texte ersetzen\n\n" +
                              "Dieser Vorgang kann nicht rückgängig gemacht werden (außer durch Restore eines Backups).",
                    "Musterschule laden - Bestätigung",
                    "Ja",
                    "Nein");

                if (!result)
                {
                    _logger.LogInformation("User cancelled Musterschule import");
                    return;
                }

                _logger.LogInformation("Starting Musterschule import");
                var success = await welcomeService.ImportMusterschuleAsync();

                if (success)
                {
                    _logger.LogInformation("Musterschule import completed successfully");

                    // Reload data to show the new Musterschule data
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
                DialogService.ShowError($"Fehler beim Laden der Musterschule: {ex.Message}");

            }
        }

        [RelayCommand(CanExecute = nameof(IsRestoreAvailable))]
        private Task RestoreFromFileAsync()
        {
            // Returns synchronously despite the Task signature. The file is only picked here, and
            // the confirmation dialog carries out the restore through RestoreBackupFileAsync. The
            // command is disabled through IsRestoreAvailable when data access is remote. The
            // filter offers plain .db files as well as .gtp backups.
            try
            {
                var dbPath = _configurationService.Configuration?.DatabasePathNormalized;
                var openFileDialog = new OpenFileDialog
                {
                    Filter = "Backup-Dateien (*.gtp)|*.gtp|Datenbank-Dateien (*.db)|*.db|Alle Dateien (*.*)|*.*",
                    Title = "Sicherung auswählen",
                    InitialDirectory = DirectoryHelper.BackupDirectory(dbPath)
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    DialogService.ShowRestoreConfirm(openFileDialog.FileName, RestoreBackupFileAsync);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error restoring from file");
                DialogService.ShowError($"Fehler beim Wiederherstellen: {ex.Message}");
            }

            return Task.CompletedTask;
        }

        [RelayCommand(CanExecute = nameof(IsRestoreAvailable))]
        private Task RestoreBackupAsync(BackupInfo? backup)
        {
            // The command parameter is the list row, and a null parameter does nothing. The
            // confirm dialog receives the BackupInfo itself rather than a path.
            if (backup == null) return Task.CompletedTask;
            DialogService.ShowRestoreConfirm(backup, RestoreBackupFileAsync);
            return Task.CompletedTask;
        }

        [RelayCommand]
        private void ShowBackupDetails(BackupInfo? backup)
        {
            if (backup == null) return;

            // The details dialog also receives RestoreBackupFileAsync, so a restore can be started
            // from inside it.
            try
            {
                // Create and show the backup details dialog
                DialogService.ShowBackupDetails(backup, RestoreBackupFileAsync);
            }
            catch (Exception ex)
            {
                 _logger.LogError(ex, "Error showing backup details");
                DialogService.ShowError($"Fehler beim Anzeigen der Details: {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task ClearDataAsync()
        {
            try
            {
                // The dialog gets the shared data proxy and its own typed logger from the factory,
                // and it does the clearing itself. This method only reloads the backup lists when
                // the dialog returns true; false or null, meaning closed or cancelled, does
                // nothing.
                _logger.LogInformation("User requested data clearing dialog");

                // Create logger for the dialog
                var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
                var dialogLogger = loggerFactory.CreateLogger<ClearDataDialog>();

                var clearDataDialog = new ClearDataDialog(_dataServiceProxy, dialogLogger)
                {
                    Owner = WindowHelper.GetSafeOwner()
                };

                var result = clearDataDialog.ShowDialog();

                if (result == true)
                {
                    _logger.LogInformation("Data clearing completed successfully");

                    // Refresh the data to reflect the changes
                    await LoadDataAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during data clearing process");
                DialogService.ShowError($"Fehler beim Leeren des Datenbestands: {ex.Message}");

            }
        }

        [RelayCommand]
        private void SaveCloudSettings()
        {
            try
            {
                // Each Temp value is compared with the configuration, and only the values that
                // differ are written, each adding one bullet line to the restart summary. Example:
                // IsLocalDataAccess is true and the toggle is on, so !true is false, which differs
                // from true; IsLocalDataAccess becomes false and "• Cloud-Zugriff aktiviert" is
                // added. With no difference, nothing is saved and an info box is shown.
                _logger.LogInformation("Saving cloud settings explicitly");

                var hasChanges = false;
                var changesSummary = "";

                // Apply temporary toggle value to actual settings when save is clicked
                if (!Configuration.IsLocalDataAccess != TempIsCloudAccess)
                {
                    Configuration.IsLocalDataAccess = !TempIsCloudAccess;
                    hasChanges = true;
                    changesSummary += $"• Cloud-Zugriff {(TempIsCloudAccess ? "aktiviert" : "deaktiviert")}\n";
                    _logger.LogInformation("Cloud access changed to: {IsCloudAccess}", TempIsCloudAccess);
                }

                // The summary names the new endpoint; for the password only the fact that it
                // changed is listed.
                if (Configuration.DataAccessEndpoint != TempDataAccessEndpoint)
                {
                    Configuration.DataAccessEndpoint = TempDataAccessEndpoint;
                    hasChanges = true;
                    changesSummary += $"• Cloud-Kennung geändert: {TempDataAccessEndpoint}\n";
                    _logger.LogInformation("Data access endpoint changed to: {Endpoint}", TempDataAccessEndpoint);
                }

                // Compared and assigned in decrypted form, the same form the Temp field was seeded
                // with in the constructor.
                if (Configuration.DataAccessPasswordDecrypted != TempDataAccessPassword)
                {
                    Configuration.DataAccessPasswordDecrypted = TempDataAccessPassword;
                    hasChanges = true;
                    changesSummary += "• Passwort geändert\n";
                    _logger.LogInformation("Data access password changed (encrypted)");
                }

                // The configuration is saved once, after all three comparisons, so every changed
                // value is written together.
                if (hasChanges)
                {
                    // Save configuration to file
                    _configurationService.SaveConfiguration();

                    // Mark that cloud settings have been changed
                    _cloudSettingsChanged = true;

                    // Also update properties for direct binding
                    OnPropertyChanged(nameof(DataAccessEndpoint));
                    OnPropertyChanged(nameof(DataAccessPassword));
                    OnPropertyChanged(nameof(CloudAccessTypeText));

                    // Refresh database status display
                    if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
                    {
                        // The status refresh runs only when the application's main window is a
                        // MainWindow; otherwise the pattern match fails and this step is skipped.
                        mainWindow.RefreshDatabaseStatus();
                    }

                    // Hide connection status and show change confirmation dialog
                    ShowConnectionStatus = false;
                    // TrimEnd removes the newline after the last bullet. _cloudSettingsChanged
                    // stays set if the user picks "later" here, so leaving the page asks about the
                    // restart again.
                    ShowCloudSettingsRestartDialog(changesSummary.TrimEnd('\n'));
                }
                else
                {
                    DialogService.ShowInfo("Es wurden keine Änderungen vorgenommen.", "Keine Änderungen");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving cloud settings");
                DialogService.ShowError($"Fehler beim Speichern der Cloud-Einstellungen: {ex.Message}");

            }
        }

        private void ShowCloudSettingsRestartDialog(string changesSummary = "")
        {
            try
            {
                // The change list is inserted only when one is given. Answering yes restarts at
                // once; answering no only shows a reminder and leaves the restart to
                // OnNavigatingFrom or to the user.
                _logger.LogInformation("Cloud settings saved, showing restart confirmation dialog");

                var messageText = "Die Cloud-Einstellungen wurden erfolgreich gespeichert!\n\n";

                if (!string.IsNullOrEmpty(changesSummary))
                {
                    messageText += $"Folgende Änderungen wurden vorgenommen:\n{changesSummary}\n\n";
                }

                messageText += "Damit die Änderungen wirksam werden, muss die Anwendung neu gestartet werden.\n\nMöchten Sie die Anwendung jetzt neu starten?";

                var result = DialogService.Confirm(
                    messageText,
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
                    DialogService.ShowInfo(
                        "Die Einstellungen wurden gespeichert.\n\nBitte starten Sie die Anwendung neu, damit die Änderungen wirksam werden.",
                        "Neustart erforderlich");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error showing cloud settings restart dialog");
                DialogService.ShowError($"Fehler beim Anzeigen des Neustart-Dialogs: {ex.Message}");

            }
        }

        [RelayCommand]
        private async Task TestCloudConnectivityAsync()
        {
            try
            {
                // The inputs are checked in a fixed order (endpoint, password, toggle), and the
                // first gap stops the test with an orange warning, so only one message shows at a
                // time. After that, a short-lived RemoteDataServiceProxy is built from the unsaved
                // endpoint and password, and its health result is mapped to icon, colour and text.
                _logger.LogInformation("Testing cloud connectivity for endpoint: {Endpoint}", TempDataAccessEndpoint);

                // Check if endpoint and password are provided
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

                // Show loading state
                ShowConnectionStatus = true;
                ConnectionStatusIcon = "Solid_Spinner";
                ConnectionStatusColor = new SolidColorBrush(Colors.Blue);
                ConnectionStatusText = "Teste Verbindung...";

                // Create a temporary HTTP client to test the connection
                using var httpClient = new HttpClient();
                var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
                var proxyLogger = loggerFactory.CreateLogger<RemoteDataServiceProxy>();

                // Create temporary proxy instance for testing
                var testProxy = new RemoteDataServiceProxy(httpClient, proxyLogger, TempDataAccessEndpoint, TempDataAccessPassword);

                // Test the connection
                var healthResult = await testProxy.CheckHealthAsync();

                // Update connection status
                if (healthResult.IsHealthy)
                {
                    ShowConnectionStatus = true;
                    ConnectionStatusIcon = "Solid_CircleCheck";
                    ConnectionStatusColor = new SolidColorBrush(Colors.Green);
                    ConnectionStatusText = $"Verbindung erfolgreich";

                    // The response time is appended only when it is positive. For example, 120
                    // gives "Verbindung erfolgreich (120ms)", while 0 leaves the plain text.
                    if (healthResult.ResponseTimeMs > 0)
                    {
                        ConnectionStatusText += $" ({healthResult.ResponseTimeMs}ms)";
                    }

                    _logger.LogInformation("Cloud connectivity test successful for {Endpoint}. Server: {Server}, ResponseTime: {ResponseTime}ms",
                        TempDataAccessEndpoint, healthResult.Server, healthResult.ResponseTimeMs);
                }
                else
                {
                    // Check if this is the expected unreachable case (for non-activated features)
                    if (healthResult.Status.ToLower() == "unreachable")
                    {
                        // An unreachable endpoint is treated as a feature that is not activated:
                        // the CloudFeatureDialog is shown and the status line is hidden instead of
                        // showing an error. The warning log further down is still written for this
                        // case.
                        _logger.LogInformation("Cloud connectivity test failed (expected for non-activated features): {Details}", healthResult.Details);

                        // For unreachable endpoints (non-activated features), show the dialog and hide status
                        ShowCloudFeatureDialog();
                        ShowConnectionStatus = false;
                    }
                    else
                    {
                        // For actual service problems, show status
                        ShowConnectionStatus = true;

                        // Status is lowercased before matching, so any casing of "timeout" or
                        // "unhealthy" matches. Every other status, including unknown ones, falls
                        // to the red default with the details text.
                        switch (healthResult.Status.ToLower())
                        {
                            case "timeout":
                                ConnectionStatusIcon = "Solid_Clock";
                                ConnectionStatusColor = new SolidColorBrush(Colors.Orange);
                                ConnectionStatusText = "Verbindungs-Timeout - Service nicht erreichbar";
                                break;
                            case "unhealthy":
                                ConnectionStatusIcon = "Solid_ExclamationTriangle";
                                ConnectionStatusColor = new SolidColorBrush(Colors.Orange);
                                ConnectionStatusText = $"Service antwortet mit Fehler: {healthResult.Details}";
                                break;
                            default:
                                ConnectionStatusIcon = "Solid_CircleXmark";
                                ConnectionStatusColor = new SolidColorBrush(Colors.Red);
                                ConnectionStatusText = $"Verbindungsfehler: {healthResult.Details}";
                                break;
                        }
                    }

                    _logger.LogWarning("Cloud connectivity test failed. Status: {Status}, Details: {Details}",
                        healthResult.Status, healthResult.Details);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building the proxy, resolving the logger factory or the health
                // check itself end up here. The status line then shows a red error, and a dialog
                // gives the message.
                _logger.LogError(ex, "Error testing cloud connectivity");

                ShowConnectionStatus = true;
                ConnectionStatusIcon = "Solid_CircleXmark";
                ConnectionStatusColor = new SolidColorBrush(Colors.Red);
                ConnectionStatusText = "Fehler beim Testen der Verbindung";

                DialogService.ShowError($"Fehler beim Testen der Cloud-Konnektivität: {ex.Message}");
            }
        }

        private void ShowCloudFeatureDialog()
        {
            // Modal information dialog for the unreachable case; its result is not used.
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
                DialogService.ShowError($"Fehler beim Anzeigen des Cloud-Feature Dialogs: {ex.Message}");
            }
        }

        /// <summary>
        /// Lets the user pick the target connection kind (1.19.18). Keeping the current kind
        /// leads straight to the database file picker; another kind asks whether to migrate
        /// the existing database or only switch to a database that already exists there.
        /// </summary>
        [RelayCommand]
        private async Task ChangeDatabasePathAsync()
        {
            try
            {
                // The current kind comes from DatabasePath, and the target dialog returns null
                // when cancelled. There are four outcomes. Same kind: pick another file. Migrate
                // to Local: copy into the default local path. Migrate to a remote kind: copy into
                // a chosen folder. Change only: switch to the existing local database or pick an
                // existing remote file.
                var previousKind = ConnectionKind;
                var targetKind = DialogService.ShowConnectionTarget(previousKind);
                if (targetKind is null) return; // dialog cancelled

                if (targetKind == previousKind)
                {
                    // Same kind — just pick another database file
                    SelectAndApplyDatabasePath(previousKind);
                    return;
                }

                // Reached only when the two kinds differ, so the migration dialog always receives
                // two different kinds.
                var choice = DialogService.ShowNetworkMigration(previousKind, targetKind.Value);
                if (choice == NetworkMigrationDialog.NetworkMigrationOption.None)
                {
                    return;
                }

                if (choice == NetworkMigrationDialog.NetworkMigrationOption.MigrateExisting)
                {
                    if (targetKind == DatabaseConnectionKind.Local)
                    {
                        await MigrateToLocalAsync();
                    }
                    else
                    {
                        await MigrateToRemoteAsync(targetKind.Value);
                    }
                }
                else // ChangeOnly — point at a target-kind database that already exists
                {
                    if (targetKind == DatabaseConnectionKind.Local)
                    {
                        await SwitchToLocalPathAsync();
                    }
                    else
                    {
                        SelectAndApplyDatabasePath(targetKind.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error changing database path");
                DialogService.ShowError($"Fehler beim Ändern des Datenbankpfads: {ex.Message}");
            }
        }

        /// <summary>
        /// Thin wrapper kept for existing bindings: identical to <see cref="ChangeDatabasePathAsync"/>,
        /// which covers WebDAV/cloud folders in addition to network drives.
        /// </summary>
        [RelayCommand]
        private async Task ChangeNetworkPathAsync() => await ChangeDatabasePathAsync();

        /// <summary>
        /// 1.19.18: pick the database FILE (not its folder) of an already-reachable target
        /// of the given connection kind via one OpenFileDialog, then apply it as the new
        /// database location.
        /// </summary>
        private void SelectAndApplyDatabasePath(DatabaseConnectionKind expectedKind)
        {
            // CheckFileExists is off, so a file name that does not exist yet is accepted and saved
            // as the new location exactly as typed.
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Datenbank-Dateien (*.gtp)|*.gtp|Datenbank-Dateien (*.db)|*.db|Alle Dateien (*.*)|*.*",
                Title = FileDialogTitleFor(expectedKind),
                CheckFileExists = false // It is an existing or a soon-to-exist database
            };

            // Prefers the effective path stored for the expected kind, and falls back to the
            // current database's folder when there is none. A folder that does not exist is not
            // set, so the dialog opens in its own default location.
            try
            {
                // Start in the configured database directory of that kind, if there is one
                var knownPath = _configurationService.Configuration.GetEffectivePathForKind(expectedKind);
                var folder = Path.GetDirectoryName(!string.IsNullOrEmpty(knownPath)
                    ? knownPath
                    : _configurationService.Configuration.DatabasePathNormalized);
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    openFileDialog.InitialDirectory = folder;
                }
            }
            catch
            {
                // Initial directory is purely cosmetic — never fail the dialog over it
            }

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            var newPath = openFileDialog.FileName;
            // The picked file is classified again because the dialog can browse anywhere. Any kind
            // other than the requested one needs explicit confirmation; for example, a file whose
            // path classifies as Local while NetworkShare was requested triggers the prompt.
            var actualKind = DatabasePathValidationService.ClassifyPath(newPath);

            if (!ConfirmKindMismatch(expectedKind, actualKind, newPath))
            {
                return;
            }

            _logger.LogInformation("New database path selected: {DatabasePath} ({Kind})", newPath, actualKind);

            // Only the location changes; no data is copied. The
            // configuration is saved before DatabasePath is refreshed from the normalized value,
            // and that refresh re-raises all location properties.
            _configurationService.Configuration.UpdateDatabaseLocation(newPath);
            _configurationService.SaveConfiguration();

            DatabasePath = _configurationService.Configuration.DatabasePathNormalized;
            DialogService.ShowDatabasePathChanged(_configurationService.Configuration.DatabasePathNormalized);
        }

        /// <summary>
        /// Every kind other than Local and WebDav, which is NetworkShare, gets the network title.
        /// </summary>
        private static string FileDialogTitleFor(DatabaseConnectionKind kind) => kind switch
        {
            DatabaseConnectionKind.Local => "Lokale Datenbankdatei auswählen",
            DatabaseConnectionKind.WebDav => "WebDAV-Datenbank auswählen",
            _ => "Netzwerkdatenbank auswählen"
        };

        #endregion

        #region Import/Export Commands

        [RelayCommand]
        private Task ImportDaNiSAsync()
        {
            // All the single-format import commands route through PerformImportAsync and differ
            // only in the ImportType value they pass.
            return PerformImportAsync(ImportType.DaNiS);
        }

        [RelayCommand]
        private async Task ExportToExcelAsync()
        {
            // The content written is an XML 2003 spreadsheet, so only the .xls filter is offered.
            var saveDialog = new SaveFileDialog
            {
                Filter = "Excel 2003 (*.xls)|*.xls",
                FileName = $"Kinder_{DateTime.Now:yyyyMMdd_HHmmss}.xls",
                Title = "Kinder als Excel exportieren"
            };
            // Cancelling the save dialog returns before the busy indicator or any data load
            // starts.
            if (saveDialog.ShowDialog() != true) return;

            // ExecuteWithLoadingAsync runs the lambda with the busy text given as its second
            // argument. The inner try reports its own errors, so any failure appears as an export
            // error dialog.
            await ExecuteWithLoadingAsync(async () =>
            {
                try
                {
                    var students = await LoadStudentsForExportAsync();
                    var sb = new StringBuilder();
                    sb.AppendLine("<?xml version=\"1.0\"?>");
                    sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
                    sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\"");
                    sb.AppendLine(" xmlns:o=\"urn:schemas-microsoft-com:office:office\"");
                    sb.AppendLine(" xmlns:x=\"urn:schemas-microsoft-com:office:excel\"");
                    sb.AppendLine(" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
                    sb.AppendLine("<Styles>");
                    // A single style, "Header", with bold text and a solid grey fill, applied to
                    // the header cells only; data cells have no style.
                    sb.AppendLine("<Style ss:ID=\"Header\"><Font ss:Bold=\"1\"/><Interior ss:Color=\"#CCCCCC\" ss:Pattern=\"Solid\"/></Style>");
                    sb.AppendLine("</Styles>");
                    sb.AppendLine("<Worksheet ss:Name=\"Kinder\"><Table>");

                    // Column order must match StudentExportCells item for item, 14 columns in all.
                    // The CSV export repeats this same list, so a column change has to be made in
                    // all three places.
                    var headers = new[]
                    {
                        "Klasse", "Nachname", "Vorname", "Zusatz", "Förderbedarf", "Bus",
                        "Mo", "Di", "Mi", "Do", "Fr", "GT",
                        "Online-Code", "E-Mail"
                    };
                    sb.AppendLine("<Row>");
                    foreach (var h in headers)
                        sb.AppendLine($"<Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">{h}</Data></Cell>");
                    sb.AppendLine("</Row>");

                    foreach (var s in students)
                    {
                        sb.AppendLine("<Row>");
                        foreach (var v in StudentExportCells(s))
                            sb.AppendLine($"<Cell><Data ss:Type=\"String\">{System.Security.SecurityElement.Escape(v)}</Data></Cell>");
                        sb.AppendLine("</Row>");
                    }

                    sb.AppendLine("</Table></Worksheet></Workbook>");
                    // Passing Encoding.UTF8 makes the writer put its byte-order mark before the
                    // text.
                    await File.WriteAllTextAsync(saveDialog.FileName, sb.ToString(), Encoding.UTF8);
                    // The count is the number of loaded students, which equals the number of data
                    // rows written.
                    DialogService.ShowSuccess(
                        $"{students.Count} Kinder wurden nach\n{saveDialog.FileName}\nexportiert.",
                        "Export erfolgreich");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Fehler beim Excel-Export der Kinder");
                    DialogService.ShowError($"Fehler beim Export: {ex.Message}", "Export-Fehler");
                }
            }, "Excel-Export wird erstellt...");
        }

        [RelayCommand]
        private async Task ExportToCsvAsync()
        {
            var saveDialog = new SaveFileDialog
            {
                Filter = "CSV-Dateien (*.csv)|*.csv",
                FileName = $"Kinder_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                Title = "Kinder als CSV exportieren"
            };
            if (saveDialog.ShowDialog() != true) return;

            await ExecuteWithLoadingAsync(async () =>
            {
                try
                {
                    var students = await LoadStudentsForExportAsync();
                    var sb = new StringBuilder();
                    var headers = new[]
                    {
                        "Klasse", "Nachname", "Vorname", "Zusatz", "Förderbedarf", "Bus",
                        "Mo", "Di", "Mi", "Do", "Fr", "GT",
                        "Online-Code", "E-Mail"
                    };
                    // Semicolon is the separator. Header names are joined without escaping because
                    // none of them contains a separator or a quote.
                    sb.AppendLine(string.Join(";", headers));

                    foreach (var s in students)
                    {
                        sb.AppendLine(string.Join(";",
                            StudentExportCells(s).Select(EscapeCsv)));
                    }

                    // UTF-8 BOM, damit Excel Umlaute korrekt erkennt
                    var bom = Encoding.UTF8.GetPreamble();
                    // Encoding.UTF8.GetBytes never includes the preamble, so the mark is copied in
                    // front by hand. The array is preamble length plus content length, with the
                    // preamble at offset 0 and the content right after it.
                    var content = Encoding.UTF8.GetBytes(sb.ToString());
                    var fileData = new byte[bom.Length + content.Length];
                    Buffer.BlockCopy(bom, 0, fileData, 0, bom.Length);
                    Buffer.BlockCopy(content, 0, fileData, bom.Length, content.Length);

                    await File.WriteAllBytesAsync(saveDialog.FileName, fileData);
                    DialogService.ShowSuccess(
                        $"{students.Count} Kinder wurden nach\n{saveDialog.FileName}\nexportiert.",
                        "Export erfolgreich");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Fehler beim CSV-Export der Kinder");
                    DialogService.ShowError($"Fehler beim Export: {ex.Message}", "Export-Fehler");
                }
            }, "CSV-Export wird erstellt...");
        }

        /// <summary>
        /// Lädt die Kinder als "flache" Export-Liste, sortiert nach Nachname, Vorname.
        /// </summary>
        private async Task<IReadOnlyList<Student>> LoadStudentsForExportAsync()
        {
            // Students, classes and offerings are loaded into the proxy first; StudentExportCells
            // then reads the class name and the per-day offering strings of each student. A null
            // StudentsCollection yields an empty list, so the export still writes a file with only
            // the header.
            await _dataServiceProxy.LoadEntityTypeAsync<Student>();
            await _dataServiceProxy.LoadEntityTypeAsync<SchoolClass>();
            await _dataServiceProxy.LoadEntityTypeAsync<Offering>();

            // Sorting uses the current culture and ignores case, so umlauts follow local ordering.
            // A null name counts as empty and sorts first, and equal last names are ordered by
            // first name.
            return (_dataServiceProxy.StudentsCollection ?? new ObservableCollection<Student>())
                .OrderBy(s => s.LastName ?? "", StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(s => s.FirstName ?? "", StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Same order as the header array: class, last name, first name, extra info, support need,
        /// bus, Monday to Friday offerings, weekly sum, online code and e-mail. A bus child shows
        /// BusInfo, or "ja" when BusInfo is null, and other children get an empty cell. The weekly
        /// sum is formatted with ToString in the current culture.
        /// </summary>
        private static string[] StudentExportCells(Student s) => new[]
        {
            s.SchoolClass?.Name ?? "",
            s.LastName ?? "",
            s.FirstName ?? "",
            s.AddInfo ?? "",
            s.NeedsSpecialEducation ? "ja" : "",
            s.IsBusChild ? (s.BusInfo ?? "ja") : "",
            s.OfferingsMondayString ?? "",
            s.OfferingsTuesdayString ?? "",
            s.OfferingsWednesdayString ?? "",
            s.OfferingsThursdayString ?? "",
            s.OfferingsFridayString ?? "",
            s.SumFullTimeWeek.ToString(),
            s.OnlineRegistrationCode ?? "",
            s.Email ?? ""
        };

        private static string EscapeCsv(string? value)
        {
            // Null becomes empty. A value is quoted only when it contains a semicolon, a double
            // quote or a line break, and inner quotes are doubled: say "hi" becomes "say ""hi""",
            // and a;b becomes "a;b". Commas are left unquoted because the separator is a
            // semicolon.
            value ??= "";
            if (value.Contains(';') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            {
                return $"\"{value.Replace("\"", "\"\"")}\"";
            }
            return value;
        }

        [RelayCommand]
        private async Task ExportDaNiSAsync()
        {
            var saveDialog = new SaveFileDialog
            {
                Filter = "DaNiS CSV (*.csv)|*.csv",
                FileName = $"DaNiS_Export_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                Title = "Kinder als DaNiS-CSV exportieren"
            };
            if (saveDialog.ShowDialog() != true) return;

            await ExecuteWithLoadingAsync(async () =>
            {
                try
                {
                    // Teachers are loaded too, because each row takes its class-teacher data from
                    // the class's Teacher. BuildCsvBytes produces the complete file, and its bytes
                    // are written unchanged.
                    await _dataServiceProxy.LoadEntityTypeAsync<Student>();
                    await _dataServiceProxy.LoadEntityTypeAsync<SchoolClass>();
                    await _dataServiceProxy.LoadEntityTypeAsync<Teacher>();

                    // Delegated to the shared DaNiS exporter.
                    var dataBytes = DanisExporter.BuildCsvBytes(
                        (_dataServiceProxy.StudentsCollection ?? new System.Collections.ObjectModel.ObservableCollection<Student>())
                        .Select(s =>
                        {
                            // ForeignKey carries the student Id as text. A missing class gives an
                            // empty class name.
                            var row = new DanisExporter.Row
                            {
                                ForeignKey = s.Id.ToString(),
                                FirstName = s.FirstName ?? "",
                                LastName = s.LastName ?? "",
                                ClassName = s.SchoolClass?.Name ?? "",
                                Email = s.Email ?? ""
                                // Free-text student fields are not exported.
                            };
                            // Only a class that has a teacher fills the first class-teacher
                            // fields. The acronym is the teacher's Name, and SplitTeacherName
                            // derives first and last name from FullName, with Name passed in as
                            // well; otherwise those fields keep the Row defaults.
                            if (s.SchoolClass?.Teacher is { } t)
                            {
                                row.ClassTeacher1Acronym = t.Name ?? "";
                                DanisExporter.SplitTeacherName(t.FullName, t.Name, out var ttf, out var ttl);
                                row.ClassTeacher1FirstName = ttf;
                                row.ClassTeacher1LastName = ttl;
                            }
                            return row;
                        }));

                    await File.WriteAllBytesAsync(saveDialog.FileName, dataBytes);

                    // The count is read from the collection after the write, and a null collection
                    // counts as 0.
                    var count = _dataServiceProxy.StudentsCollection?.Count ?? 0;
                    DialogService.ShowSuccess(
                        $"{count} Kinder wurden als DaNiS-CSV exportiert nach\n{saveDialog.FileName}\n\n" +
                        "Die Datei enthält die vom DaNiS-/Schulmanager-Import erwarteten Spalten (leere Felder bleiben leer, die Struktur ist vollständig).",
                        "DaNiS-Export erfolgreich");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Fehler beim DaNiS-Export");
                    DialogService.ShowError($"Fehler beim Export: {ex.Message}", "Export-Fehler");
                }
            }, "DaNiS-Export wird erstellt...");
        }

        [RelayCommand]
        private Task ImportSibankPlusAsync()
        {
            return PerformImportAsync(ImportType.SibankPlus);
        }

        [RelayCommand]
        private Task ImportMagellanAsync()
        {
            return PerformImportAsync(ImportType.Magellan);
        }

        [RelayCommand]
        private Task ImportLuSDAsync()
        {
            return PerformImportAsync(ImportType.LuSD);
        }

        [RelayCommand]
        private Task ImportWinSchoolAsync()
        {
            return PerformImportAsync(ImportType.WinSchool);
        }

        [RelayCommand]
        private Task ImportExcelAsync()
        {
            return PerformImportAsync(ImportType.Excel);
        }

        [RelayCommand]
        private async Task ImportFlexibleCsvAsync()
        {
            try
            {
                // Picks a CSV file, then hands the path, the parser service and the shared proxy
                // to the mapping dialog, which performs the import. On success only students and
                // classes are reloaded in the proxy; the backup lists are not touched.
                _logger.LogInformation("Starting flexible CSV import");

                // Show file selection dialog
                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "CSV-Dateien (*.csv)|*.csv|Alle Dateien (*.*)|*.*",
                    FilterIndex = 1,
                    Title = "CSV-Datei für flexiblen Import auswählen"
                };

                var result = openFileDialog.ShowDialog();
                if (result != true)
                {
                    _logger.LogInformation("User cancelled file selection");
                    return;
                }

                var filePath = openFileDialog.FileName;
                _logger.LogInformation("User selected file: {FilePath}", filePath);

                // Get required services
                var csvParserService = _serviceProvider.GetRequiredService<FlexibleCsvParserService>();
                var dialogLogger = _serviceProvider.GetRequiredService<ILogger<FlexibleCsvImportDialog>>();

                // The shared data proxy is passed in and not disposed here.
                var flexibleDialog = new FlexibleCsvImportDialog(
                    filePath,
                    csvParserService,
                    _dataServiceProxy,
                    dialogLogger)
                {
                    Owner = WindowHelper.GetSafeOwner()
                };

                var dialogResult = flexibleDialog.ShowDialog();

                if (dialogResult == true)
                {
                    _logger.LogInformation("Flexible CSV import completed successfully");

                    // Refresh data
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

        #endregion

        #region External Import Commands

        [RelayCommand]
        private Task ImportAsvBwAsync()
        {
            return PerformImportAsync(ImportType.AsvBw);
        }

        [RelayCommand]
        private Task ImportSchoolShAsync()
        {
            return PerformImportAsync(ImportType.SchoolSh);
        }

        [RelayCommand]
        private async Task ImportSqliteAsync()
        {
            try
            {
                // This may be null when no main window is set; it is passed to the import service
                // as it is.
                var mainWindow = System.Windows.Application.Current.MainWindow as Window;

                // Create SqliteImportService instance
                var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
                var sqliteLogger = loggerFactory.CreateLogger<SqliteImportService>();
                // Each SQLite command builds a fresh SqliteImportService over the shared proxy,
                // with the main window, and calls one entry point. This one runs the full import;
                // the commands below import only teachers, offerings, students or participations.
                // A false result is not reported here.
                var sqliteImportService = new SqliteImportService(_dataServiceProxy, sqliteLogger, mainWindow);

                // Execute SQLite import
                var result = await sqliteImportService.ImportFromSqliteAsync();

                if (result)
                {
                    _logger.LogInformation("SQLite import completed successfully");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during SQLite import");
                DialogService.ShowError($"Fehler beim SQLite-Import: {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task ImportSqliteTeachersAsync()
        {
            try
            {
                var mainWindow = System.Windows.Application.Current.MainWindow as Window;

                // Create SqliteImportService instance
                var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
                var sqliteLogger = loggerFactory.CreateLogger<SqliteImportService>();
                // Same construction as ImportSqliteAsync, but only the teacher import is run.
                var sqliteImportService = new SqliteImportService(_dataServiceProxy, sqliteLogger, mainWindow);

                // Execute SQLite teachers import
                var result = await sqliteImportService.ImportTeachersOnlyFromSqliteAsync();

                if (result)
                {
                    _logger.LogInformation("SQLite teachers import completed successfully");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during SQLite teachers import");
                DialogService.ShowError($"Fehler beim SQLite-Lehrkräfte-Import: {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task ImportSqliteOfferingsAsync()
        {
            try
            {
                var mainWindow = System.Windows.Application.Current.MainWindow as Window;

                // Create SqliteImportService instance
                var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
                var sqliteLogger = loggerFactory.CreateLogger<SqliteImportService>();
                // Same construction as ImportSqliteAsync, but only the offering import is run.
                var sqliteImportService = new SqliteImportService(_dataServiceProxy, sqliteLogger, mainWindow);

                // Execute SQLite offerings import
                var result = await sqliteImportService.ImportOfferingsOnlyFromSqliteAsync();

                if (result)
                {
                    _logger.LogInformation("SQLite offerings import completed successfully");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during SQLite offerings import");
                DialogService.ShowError($"Fehler beim SQLite-Angebote-Import: {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task ImportSqliteStudentsAsync()
        {
            try
            {
                var mainWindow = System.Windows.Application.Current.MainWindow as Window;

                // Create SqliteImportService instance
                var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
                var sqliteLogger = loggerFactory.CreateLogger<SqliteImportService>();
                // Same construction as ImportSqliteAsync, but only the student import is run.
                var sqliteImportService = new SqliteImportService(_dataServiceProxy, sqliteLogger, mainWindow);

                // Execute SQLite students import
                var result = await sqliteImportService.ImportStudentsOnlyFromSqliteAsync();

                if (result)
                {
                    _logger.LogInformation("SQLite students import completed successfully");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during SQLite students import");
                DialogService.ShowError($"Fehler beim SQLite-Schüler-Import: {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task ImportSqliteParticipationsAsync()
        {
            try
            {
                var mainWindow = System.Windows.Application.Current.MainWindow as Window;

                // Create SqliteImportService instance
                var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
                var sqliteLogger = loggerFactory.CreateLogger<SqliteImportService>();
                // Same construction as ImportSqliteAsync, but only the participation import is
                // run.
                var sqliteImportService = new SqliteImportService(_dataServiceProxy, sqliteLogger, mainWindow);

                // Execute SQLite participations import
                var result = await sqliteImportService.ImportParticipationsOnlyFromSqliteAsync();

                if (result)
                {
                    _logger.LogInformation("SQLite participations import completed successfully");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during SQLite participations import");
                DialogService.ShowError($"Fehler beim Import der Zuweisungen: {ex.Message}");
            }
        }
        #endregion

        #region Public Methods


        /// <summary>
        /// Called when navigation away from this page is requested
        /// Returns true if navigation should proceed, false if user cancelled
        /// </summary>
        public bool OnNavigatingFrom()
        {
            // Only a pending cloud change can block navigation. Yes restarts and returns false; no
            // clears the flag and lets navigation go on, so this prompt appears once per save. Any
            // exception here still allows navigation.
            try
            {
                // If cloud settings were changed, ask user about restart
                if (_cloudSettingsChanged)
                {
                    _logger?.LogInformation("Cloud settings changed, showing restart confirmation dialog");

                    var result = DialogService.Confirm(
                        "Die Cloud-Einstellungen wurden geändert.\n\n" +
                        "Damit die Änderungen wirksam werden, muss die Anwendung neu gestartet werden.\n\n" +
                        "Möchten Sie die Anwendung jetzt neu starten?",
                        "Neustart erforderlich",
                        "Ja, neu starten",
                        "Nein, später");

                    if (result)
                    {
                        _logger?.LogInformation("User confirmed restart for cloud settings changes");
                        RestartApplication();
                        return false; // Prevent navigation since we're restarting
                    }
                    else
                    {
                        _logger?.LogInformation("User chose to restart later for cloud settings changes");
                        // Reset flag since user chose not to restart
                        _cloudSettingsChanged = false;
                        return true; // Allow navigation but settings will take effect on next start
                    }
                }

                return true; // Allow navigation
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error in OnNavigatingFrom");
                return true; // Allow navigation even if there's an error
            }
        }

        /// <summary>
        /// Restart the application
        /// </summary>
        private void RestartApplication()
        {
            // Starts a second instance from the current executable path before shutting this one
            // down. If MainModule yields no path, nothing is started and the user is asked to
            // restart manually.
            try
            {
                _logger?.LogInformation("Restarting application for cloud settings changes");

                // Get current executable path
                var processPath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(processPath))
                {
                    // Start new instance
                    System.Diagnostics.Process.Start(processPath);

                    // Close current instance
                    System.Windows.Application.Current.Shutdown();
                }
                else
                {
                    _logger?.LogError("Could not determine current executable path for restart");
                    DialogService.ShowError("Fehler beim Neustart. Bitte starten Sie die Anwendung manuell neu.");
                }
            }
            catch (Exception ex)
            {

                _logger?.LogError(ex, "Error restarting application");
                DialogService.ShowError($"Fehler beim Neustart: {ex.Message}\nBitte starten Sie die Anwendung manuell neu.");
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Migrate the database from local to network installation
        /// </summary>
        /// <param name="targetKind">Remote kind of the target — NetworkShare or WebDav.</param>
        private async Task MigrateToRemoteAsync(DatabaseConnectionKind targetKind)
        {
            try
            {
                // The stored path for the target kind is offered only when it exists and is not
                // the current database, as compared by PathsEqual. Cancel in that dialog stops the
                // whole move, and any choice other than using the known location falls through to
                // the folder browser.
                string? chosenFolder = null;
                var knownPath = KnownPathForKind(targetKind);

                if (!string.IsNullOrEmpty(knownPath)
                    && !PathsEqual(knownPath, _configurationService.Configuration.DatabasePathNormalized))
                {
                    var knownFolder = Path.GetDirectoryName(knownPath);
                    if (!string.IsNullOrEmpty(knownFolder))
                    {
                        var folderChoice = DialogService.ShowNetworkLocationConfirm(knownFolder);
                        if (folderChoice == NetworkLocationConfirmDialog.NetworkLocationChoice.None)
                        {
                            return;
                        }

                        if (folderChoice == NetworkLocationConfirmDialog.NetworkLocationChoice.UseKnownLocation)
                        {
                            chosenFolder = knownFolder;
                        }
                    }
                }

                if (chosenFolder is null)
                {
                    // The description text depends on the target kind, and any result other than
                    // OK aborts the move.
                    var folderDialog = new Microsoft.Win32.OpenFolderDialog
                    {
                        Title = targetKind == DatabaseConnectionKind.WebDav
                            ? "Wählen Sie den WebDAV- bzw. Cloud-Ordner für die Datenbank:"
                            : "Wählen Sie den Ordner auf dem Schulserver (Netzwerklaufwerk):"
                    };

                    if (folderDialog.ShowDialog() != true)
                    {
                        return;
                    }

                    chosenFolder = folderDialog.FolderName;
                }

                // A folder classified as Local is refused outright. A share chosen for WebDav, or
                // the reverse, only needs the mismatch confirmation.
                var actualKind = DatabasePathValidationService.ClassifyPath(chosenFolder);
                if (actualKind == DatabaseConnectionKind.Local)
                {
                    DialogService.ShowError(
                        $"Der ausgewählte Ordner '{chosenFolder}' liegt auf diesem Rechner.\n\n" +
                        "Bitte wählen Sie einen Ordner auf dem Netzwerklaufwerk oder im WebDAV-/Cloud-Ordner.",
                        "Kein Netzwerk- oder Cloud-Ordner");
                    return;
                }

                if (!ConfirmKindMismatch(targetKind, actualKind, chosenFolder))
                {
                    return;
                }

                // The current database's file name is kept: a current ...\data.gtp with the chosen
                // folder \\srv\gtp gives \\srv\gtp\data.gtp.
                var fileName = Path.GetFileName(_configurationService.Configuration.DatabasePathNormalized);
                var newDatabasePath = Path.Combine(chosenFolder, fileName);

                // PerformDatabaseMigrationAsync copies with overwrite enabled, so an existing
                // file needs explicit consent, as in MigrateToLocalAsync.
                if (File.Exists(newDatabasePath))
                {
                    var overwrite = DialogService.Confirm(
                        $"Am Zielort existiert bereits eine Datenbank.\n\n" +
                        $"Pfad: {newDatabasePath}\n\n" +
                        $"Möchten Sie diese überschreiben?\n\n" +
                        $"ACHTUNG: Die bestehende Datenbank wird unwiderruflich ersetzt!",
                        "Datenbank überschreiben?",
                        "Ja, überschreiben",
                        "Nein, abbrechen");

                    if (!overwrite)
                    {
                        return;
                    }
                }

                // Perform migration
                await PerformDatabaseMigrationAsync(newDatabasePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during database migration to {Kind}", targetKind);
                DialogService.ShowError($"Fehler beim Wechsel zu {targetKind.GetDisplayName()}: {ex.Message}");
            }
        }

        /// <summary>
        /// The stored path of the chosen kind, if any (1.19.18).
        /// </summary>
        private string? KnownPathForKind(DatabaseConnectionKind kind) =>
            _configurationService.Configuration.GetStoredPathForKind(kind);

        /// <summary>
        /// True if the actual kind matches what the user asked for, or the user
        /// explicitly confirms the mismatch.
        /// </summary>
        private bool ConfirmKindMismatch(DatabaseConnectionKind expectedKind, DatabaseConnectionKind actualKind, string path)
        {
            // The same kind passes without a dialog. Otherwise the confirm answer decides, and the
            // prompt offers to switch to the actual kind, not the requested one.
            if (expectedKind == actualKind) return true;
            return DialogService.Confirm(
                $"Der gewählte Ort ist {actualKind.GetDisplayName()}, nicht {expectedKind.GetDisplayName()}.\n\n" +
                $"Pfad: {path}\n\n" +
                $"Möchten Sie trotzdem zu {actualKind.GetDisplayName()} wechseln?",
                "Andere Verbindungsart",
                "Ja, trotzdem wechseln",
                "Nein, abbrechen");
        }

        private static bool PathsEqual(string left, string right)
        {
            // Blank input never matches. Trailing slashes and backslashes are trimmed and case is
            // ignored, so \\Srv\Share\ equals \\srv\share; no other normalization, such as
            // resolving "..", is done.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            return string.Equals(
                left.TrimEnd('\\', '/'),
                right.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Switch from network installation to local installation
        /// This switches to the existing local database
        /// </summary>
        private async Task SwitchToLocalPathAsync()
        {
            try
            {
                // If the default local file is missing, the user must agree to a new empty
                // database; no file is created here, and the configuration just points at that
                // path. The proxy is disposed and given 500 ms before the path changes.
                var localDatabasePath = _configurationService.Configuration.GetDefaultLocalDatabasePath();

                // Check if local database exists
                if (!File.Exists(localDatabasePath))
                {
                    // Database doesn't exist locally, ask if user wants to create a new one
                    var createNew = DialogService.Confirm(
                        $"Im lokalen Verzeichnis wurde keine Datenbank gefunden.\n\n" +
                        $"Pfad: {localDatabasePath}\n\n" +
                        $"Möchten Sie eine neue leere Datenbank erstellen?\n\n" +
                        $"Hinweis: Sie können alternativ abbrechen und die Datenbank zuerst in den lokalen Ordner kopieren.",
                        "Neue lokale Datenbank erstellen?",
                        "Ja, neue Datenbank erstellen",
                        "Nein, abbrechen");

                    if (!createNew)
                    {
                        return;
                    }
                }

                // Dispose current data access to close all connections and flush SQLite WAL
                _dataServiceProxy.Dispose();

                // Wait a moment to ensure all database handles are released
                await Task.Delay(500);

                _logger.LogInformation("Switching to local database path: {LocalPath}", localDatabasePath);

                // Update configuration to local path (without copying data)
                _configurationService.Configuration.UpdateDatabaseLocation(localDatabasePath);
                _configurationService.SaveConfiguration();

                // Update UI
                DatabasePath = _configurationService.Configuration.DatabasePathNormalized;

                _logger.LogInformation("Configuration updated to local path successfully");

                DialogService.ShowDatabasePathChanged(localDatabasePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during switch to local database");
                DialogService.ShowError($"Fehler beim Wechsel zur lokalen Installation: {ex.Message}");
            }
        }

        /// <summary>
        /// Migrate the database from network to local installation
        /// This copies the network database to local folder and switches to it
        /// </summary>
        private async Task MigrateToLocalAsync()
        {
            try
            {
                // An existing local file needs explicit consent because
                // PerformDatabaseMigrationAsync copies with overwrite enabled.
                var localDatabasePath = _configurationService.Configuration.GetDefaultLocalDatabasePath();

                // Check if local database already exists
                if (File.Exists(localDatabasePath))
                {
                    // Ask user if they want to overwrite existing local database
                    var overwrite = DialogService.Confirm(
                        $"Im lokalen Verzeichnis existiert bereits eine Datenbank.\n\n" +
                        $"Pfad: {localDatabasePath}\n\n" +
                        $"Möchten Sie diese überschreiben?\n\n" +
                        $"ACHTUNG: Die bestehende lokale Datenbank wird unwiderruflich ersetzt!",
                        "Lokale Datenbank überschreiben?",
                        "Ja, überschreiben",
                        "Nein, abbrechen");

                    if (!overwrite)
                    {
                        return;
                    }
                }

                // Perform migration
                await PerformDatabaseMigrationAsync(localDatabasePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during database migration to local");
                DialogService.ShowError($"Fehler bei der Migration zur lokalen Installation: {ex.Message}");
            }
        }

        /// <summary>
        /// Performs the actual database migration to a new path
        /// </summary>
        private async Task PerformDatabaseMigrationAsync(string targetDatabasePath)
        {
            // Order matters: close the pools, wait, copy, then dispose the proxy and save the
            // configuration. This way the proxy is only disposed and the configuration only
            // changed after the copy has succeeded. File.Copy runs on the thread pool with
            // overwrite true. Any failure is logged and rethrown to the calling Migrate method,
            // which shows the error dialog.
            string? currentDatabasePath = null;

            try
            {
                // Close the pooled SQLite connections: closing the last one writes the WAL into
                // the database file, which alone is copied below
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

                // Wait a moment to ensure all database handles are released
                await Task.Delay(500);

                // Store the current path for copying
                currentDatabasePath = _configurationService.Configuration.DatabasePathNormalized;

                // Copy current database to new location
                _logger.LogInformation("Starting database migration from {SourcePath} to {TargetPath}",
                    currentDatabasePath, targetDatabasePath);

                await Task.Run(() => File.Copy(currentDatabasePath, targetDatabasePath, true));

                _logger.LogInformation("Database file copied successfully");

                // Dispose current data access only now, so a failed copy leaves it in use
                _dataServiceProxy.Dispose();

                // Update configuration
                _configurationService.Configuration.UpdateDatabaseLocation(targetDatabasePath);
                _configurationService.SaveConfiguration();

                // Update UI first
                DatabasePath = targetDatabasePath;

                _logger.LogInformation("Configuration updated successfully");

                DialogService.ShowDatabasePathChanged(targetDatabasePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error performing database migration");
                throw;
            }
        }


        protected override async Task LoadDataAsync()
        {
            try
            {
                // Reads all backups once and splits them by Type into manual and automatic lists,
                // each ordered newest first. Backups of any other Type appear in neither list.
                // This method runs both from the constructor's thread-pool task and from commands.
                var backups = await _backupRepository.GetAllAsync();

                var filteredManualBackups = backups
                    .Where(b => b.Type == BackupType.Manual)
                    .OrderByDescending(b => b.CreateDate)
                    .ToList();

                var filteredAutomaticBackups = backups
                    .Where(b => b.Type == BackupType.Automatic)
                    .OrderByDescending(b => b.CreateDate)
                    .ToList();

                // The bound collections are cleared and refilled in place on the UI thread.
                // Because no property is reassigned, UpdateCountLabels has to be called explicitly
                // at the end.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ManualBackups.Clear();
                    foreach (var backup in filteredManualBackups)
                    {
                        ManualBackups.Add(backup);
                    }

                    AutomaticBackups.Clear();
                    foreach (var backup in filteredAutomaticBackups)
                    {
                        AutomaticBackups.Add(backup);
                    }

                    UpdateCountLabels();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading backups");
                // Surface the failure instead of showing what looks like an empty backup list
                Application.Current.Dispatcher.Invoke(() =>
                    DialogService.ShowError($"Die Sicherungen konnten nicht geladen werden:\n{ex.Message}", "Fehler beim Laden"));
            }
        }

        private async Task RestoreBackupFileAsync(string backupPath)
        {
            // Callback handed to the restore dialogs. Exceptions are logged and rethrown so that
            // the dialog running the callback sees the failure. The backup lists are not reloaded
            // here.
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

        private async Task CreateBackupFileAsync(string backupName, string backupPath, string? additionalInfo = null)
        {
            // Callback for the create dialog, with the same log-and-rethrow rule. additionalInfo
            // is passed through unchanged and may be null.
            try
            {
                await _backupService.CreateBackupAsync(backupName, backupPath, additionalInfo);
                _logger.LogInformation("Manual backup created at {BackupPath}", backupPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating backup");
                throw;
            }
        }

        private string FormatFileSize(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int order = 0;

            while (size >= 1024 && order < suffixes.Length - 1)
            {
                order++;
                size /= 1024;
            }

            return $"{size:0.##} {suffixes[order]}";
        }

        private void UpdateCountLabels()
        {
            // Counts are read from the bound collections, so this runs on the UI thread, as it
            // does inside LoadDataAsync's dispatcher call.
            ManualBackupsCountLabel = $"{ManualBackups.Count} manuelle Sicherungen";
            AutomaticBackupsCountLabel = $"{AutomaticBackups.Count} automatische Sicherungen";
        }

        /// <summary>
        /// Performs the import operation for the specified import type.
        /// </summary>
        /// <param name="importType">The type of import to perform</param>
        private async Task PerformImportAsync(ImportType importType)
        {
            try
            {
                // A new ImportService is created for each call, with the shared proxy and the main
                // window, and ImportType selects the source format. A false result is neither
                // logged nor shown here; exceptions become an error dialog.
                var mainWindow = System.Windows.Application.Current.MainWindow as Window;

                // Create ImportService instance
                var loggerFactory = _serviceProvider.GetRequiredService<ILoggerFactory>();
                var importLogger = loggerFactory.CreateLogger<ImportService>();
                var importService = new ImportService(_dataServiceProxy, importLogger, mainWindow);

                // Execute import
                var result = await importService.ImportDataAsync(importType);

                if (result)
                {
                    _logger.LogInformation("{ImportType} import completed successfully", importType);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during {ImportType} import", importType);
                DialogService.ShowError($"Fehler beim Import: {ex.Message}");
            }
        }

        #endregion
    }
}
