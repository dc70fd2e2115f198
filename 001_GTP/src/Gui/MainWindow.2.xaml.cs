/*
 * Runs the main window's post-startup sequence in a fixed order once its content has rendered. The
 * steps are: deferred database dialogs flagged on App, the licence check and window title, welcome
 * and evaluation notices, the licence expiry check, two fire-and-forget background checks, the
 * data load through the data service proxy, an automatic backup, and finally the staged binding of
 * every tab's ViewModel to its view. Tab changes pass through a preview handler that shows a short
 * loading overlay and a selection handler that clears search filters and, when enabled, pushes the
 * current selection into the ChatBot context. ViewModels can lock the other tabs through
 * TabSwitchAllowedChanged, tracked in one shared field. Database status text, color and icon are
 * derived on every read from the configuration and the kind of database path, and are re-announced
 * through RefreshDatabaseStatus.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Telerik.Windows.Controls;
using GTP.Config;
using GTP.Entities;
using GTP.Licence;
using GTP.Services;
using GTP.ViewModels;
using GTP.Views;
using GTP.DialogWindows;
using GTP.Utils;
using GTP.Extensions;
using GTP.Notification.Services;
using GTP.Functions;
using GTP.Functions.DialogWindows;
using GTP.Common;

namespace GTP.Gui
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Filled from the constructor parameter named unitOfWork and exposed publicly as a
        /// read-only field.
        /// </summary>
        public readonly IDataService _dataService;
        
        private readonly ILogger<MainWindow> _logger;
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Used as a service locator. ViewModels, dialog loggers, the data service proxy, the
        /// licence expiry handler and the ChatBot ViewModel are resolved from it on demand rather
        /// than injected.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly IBackupService _backupService;
        private readonly IWelcomeService _welcomeService;
        private readonly IEvaluationNotificationService _evaluationNotificationService;
        /// <summary>
        /// May be null; CheckForMarketingNotificationsAsync tests for that and then skips marketing
        /// popups instead of throwing.
        /// </summary>
        private readonly NotificationChecker _notificationChecker;

        // Track which ViewModel is currently blocking tab switching
        private ViewModelBase _currentTabSwitchBlockingViewModel;
        /// <summary>
        /// Backing field for ShowChatBotTab. Within this class it is assigned only in the
        /// constructor, and every ChatBot-related branch reads it to decide whether context updates
        /// happen.
        /// </summary>
        private bool _showChatBotTab;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// RefreshDatabaseStatus and the ShowChatBotTab setter call this so XAML bindings re-read
        /// the window's own properties.
        /// </summary>
        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Taken from the configuration service in the constructor. The database status properties
        /// read it with null-conditional access, so a null configuration is reported as a local
        /// database.
        /// </summary>
        public Configuration Configuration { get; set; }
        public LicenceInformation LicenceInformation { get; set; }
        /// <summary>
        /// Always the constant application title. The window's real Title is set separately and
        /// gains a licence suffix in UpdateWindowTitle, so the two can differ after startup.
        /// </summary>
        public string WindowTitle => Common.Consts.APP_TITLE;

        public bool ShowChatBotTab
        {
            get => _showChatBotTab;
            // Raises PropertyChanged only when the value really changes, so assigning the same
            // flag again notifies nothing.
            private set
            {
                if (_showChatBotTab != value)
                {
                    _showChatBotTab = value;
                    OnPropertyChanged(nameof(ShowChatBotTab));
                }
            }
        }

        /// <summary>
        /// Gibt den aktuellen Datenbankstatus-Text zurück
        /// </summary>
        public string DatabaseStatusText
        {
            // Checked in priority order. Remote access wins over the path test, so a cloud
            // configuration reports Cloud Verbindung even if its database path points to a share.
            // Otherwise a UNC path or a ready mapped network drive yields Mehrbenutzerbetrieb, and
            // anything else, including a null configuration or an empty path, yields Lokale
            // Datenbank.
            get
            {
                if (Configuration?.IsRemoteDataAccess == true)
                    return "Cloud Verbindung";
                
                // Für Lokal-Modus: prüfe ob Datenbank im Netzwerkpfad liegt
                if (IsNetworkPath(Configuration?.DatabasePathNormalized))
                    return "Mehrbenutzerbetrieb";
                    
                return "Lokale Datenbank";
            }
        }

        /// <summary>
        /// Gibt die Farbe für den Datenbankstatus zurück
        /// </summary>
        public Brush DatabaseStatusColor
        {
            // Makes the same three-way decision as DatabaseStatusText. It prefers the theme
            // brushes InfoBrush, SuccessBrush and WarningBrush, and falls back to a fixed color
            // when TryFindResource finds nothing or the result is not a Brush. The catch repeats
            // the decision with fixed colors only, which covers, for example, a null
            // Application.Current.
            get
            {
                try
                {
                    if (Configuration?.IsRemoteDataAccess == true)
                        return Application.Current.TryFindResource("InfoBrush") as Brush ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2196F3"));
                    
                    if (IsNetworkPath(Configuration?.DatabasePathNormalized))
                        return Application.Current.TryFindResource("SuccessBrush") as Brush ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                        
                    return Application.Current.TryFindResource("WarningBrush") as Brush ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9800"));
                }
                catch
                {
                    // Fallback zu Hardcoded-Farben falls Ressourcen nicht verfügbar
                    if (Configuration?.IsRemoteDataAccess == true)
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2196F3"));
                    if (IsNetworkPath(Configuration?.DatabasePathNormalized))
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                    return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9800"));
                }
            }
        }

        /// <summary>
        /// Gibt das Icon für den Datenbankstatus zurück
        /// </summary>
        public string DatabaseStatusIcon
        {
            get
            {
                if (Configuration?.IsRemoteDataAccess == true)
                    return "Solid_Cloud";
                
                // Each status getter calls IsNetworkPath again, so reading text, color and icon
                // for a drive-letter path queries DriveInfo up to three times.
                if (IsNetworkPath(Configuration?.DatabasePathNormalized))
                    return "Solid_NetworkWired";
                    
                return "Solid_Computer";
            }
        }

        /// <summary>
        /// Stays true until InitializeViewModelsAsync has bound every tab. While it is true the
        /// preview handler shows no loading overlay, so tab selections made during startup stay
        /// silent. If the initialization throws, the flag stays true and the overlay remains
        /// disabled.
        /// </summary>
        private bool _isInitialStartup = true;

        /// <summary>
        /// Only stores services, reads configuration and builds the XAML tree; data loading and
        /// licence work wait for Window_ContentRendered. An exception here is logged and shown with
        /// its stack trace but not rethrown, so the caller still receives the window object.
        /// </summary>
        public MainWindow(
            ILogger<MainWindow> logger,
            IConfigurationService configurationService,
            IServiceProvider serviceProvider,
            IBackupService backupService,
            IDataService unitOfWork,
            IWelcomeService welcomeService,
            IEvaluationNotificationService evaluationNotificationService,
            NotificationChecker notificationChecker)
        {
            try
            {
                // The logger is assigned first, so the catch below can log through it even when a
                // later step in this block fails.
                _logger = logger;
                _dataService = unitOfWork;
                _configurationService = configurationService;
                _serviceProvider = serviceProvider;
                _backupService = backupService;
                _welcomeService = welcomeService;
                _evaluationNotificationService = evaluationNotificationService;
                _notificationChecker = notificationChecker;

                // Assigned before InitializeComponent, so Configuration and ShowChatBotTab already
                // hold their values when XAML bindings first read the window's properties.
                Configuration = _configurationService.Configuration;
                _logger.LogDebug("Configuration loaded - IsLocalDataAccess: {IsLocalDataAccess}, IsRemoteDataAccess: {IsRemoteDataAccess}, DataAccessEndpoint: {DataAccessEndpoint}", 
                    Configuration?.IsLocalDataAccess, Configuration?.IsRemoteDataAccess, Configuration?.DataAccessEndpoint);
                
                // ChatBot-Tab-Sichtbarkeit aus der Konfiguration lesen
                ShowChatBotTab = Configuration?.ShowChatBotTab ?? false;
                
                _logger.LogInformation("Starting application");
                _logger.LogDebug("ChatBot-Reiter Sichtbarkeit: {ShowChatBotTab}", ShowChatBotTab);

                // Creates the named elements, such as StudentView, RadTabControl,
                // TabLoadingOverlay and TabLoadingText, that the later methods access directly.
                InitializeComponent();

                // Apply theme-based title bar colors
                this.ApplyThemeTitleBar();

                // Initialize window title
                Title = Common.Consts.APP_TITLE;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error initializing MainWindow");
                DialogService.ShowError("Ein interner Fehler trat auf:\n" + ex.StackTrace, "Fehler");
            }
        }

        /// <summary>
        /// An async void handler for the first render of the window's content. Exceptions that
        /// escape the inner handlers reach the outer catch, which reports them together with the
        /// log file path. Each early exit here (quit from the database dialog, switch to the
        /// network database, cancelled cloud dialog) calls Shutdown and returns, skipping every
        /// later startup step.
        /// </summary>
        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                _logger.LogInformation("=== MainWindow Content Rendered - Starting Post-Startup Process ===");

                // Dialog for database not accessible at startup (from local database fallback)
                if (App._showDatabaseNotAccessibleDialog)
                {
                    // The App flag is cleared before the dialog is shown, so the same flag value
                    // cannot bring this dialog up a second time.
                    _logger.LogInformation("Showing deferred database not accessible dialog");
                    App._showDatabaseNotAccessibleDialog = false; // Reset flag

                    // Resolves a typed logger for the dialog and, when no ILogger<T> is
                    // registered, creates one from ILoggerFactory. The other two dialogs below use
                    // the same pattern.
                    var logger = _serviceProvider.GetService<ILogger<DatabasePathNotAccessibleDialog>>()
                                 ?? _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<DatabasePathNotAccessibleDialog>();

                    // The dialog receives the path that could not be reached, captured on App
                    // before the fallback to the local database. Its result decides whether the
                    // fallback becomes permanent or the original path is written back before
                    // quitting.
                    var result = DialogService.ShowDatabasePathNotAccessible(
                        App._inaccessibleDatabasePath,
                        _configurationService,
                        logger,
                        this);

                    _logger.LogInformation("DatabasePathNotAccessibleDialog returned result: {Result}", result);

                    // Only OpenNewDatabase keeps the application running; every other result value
                    // takes the quit branch.
                    if (result == DatabasePathNotAccessibleDialog.DatabasePathDialogResult.OpenNewDatabase)
                    {
                        // User chose: Open new/existing database OR continue with local database
                        _logger.LogInformation("User chose to continue with local database - making this permanent");
                        
                        // If this was a network path, save it as OriginalNetworkDatabasePath for future auto-reconnection
                        if (App._inaccessiblePathWasNetworkPath && !string.IsNullOrEmpty(App._originalDatabasePathBeforeFallback))
                        {
                            _logger.LogInformation("Saving network path as OriginalNetworkDatabasePath for future auto-reconnection: {OriginalPath}", 
                                App._originalDatabasePathBeforeFallback);
                            // Stored only when the failed path was a network path and the
                            // pre-fallback path is known. The configuration is saved at once so
                            // the value outlives this session.
                            _configurationService.Configuration.OriginalNetworkDatabasePath = App._originalDatabasePathBeforeFallback;
                            _configurationService.SaveConfiguration();
                            _logger.LogInformation("OriginalNetworkDatabasePath saved successfully - will auto-check on next startup");
                        }
                        else
                        {
                            _logger.LogInformation("Not a network path - no OriginalNetworkDatabasePath to save");
                        }
                        
                        // Path is already set to local database, just update UI status
                        RefreshDatabaseStatus();
                    }
                    else // Cancel - quit application
                    {
                        _logger.LogInformation("User chose to quit - restoring original database path before shutdown");
                        // Restore the original database path from configuration file (before fallback was applied)
                        if (!string.IsNullOrEmpty(App._originalDatabasePathBeforeFallback))
                        {
                            _logger.LogInformation("Restoring original database path: {OriginalPath}", App._originalDatabasePathBeforeFallback);
                            // Writes the pre-fallback path back through UpdateDatabaseLocation and
                            // saves it, so the configuration on disk names the original database
                            // again and the local fallback ends with this process.
                            _configurationService.Configuration.UpdateDatabaseLocation(App._originalDatabasePathBeforeFallback);
                            _configurationService.SaveConfiguration();
                            _logger.LogInformation("Original database path restored successfully");
                        }
                        else
                        {
                            _logger.LogWarning("No original database path to restore");
                        }
                        
                        // Exit code 0. The return keeps the licence check, data load, backup and
                        // ViewModel setup from running.
                        Application.Current?.Shutdown(0);
                        return;
                    }
                }

                // Dialog for network database available check (after startup)
                if (App._showNetworkDatabaseAvailableDialog)
                {
                    _logger.LogInformation("Showing deferred network database available dialog");
                    App._showNetworkDatabaseAvailableDialog = false; // Reset flag

                    var logger = _serviceProvider.GetService<ILogger<NetworkDatabaseAvailableDialog>>()
                                 ?? _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<NetworkDatabaseAvailableDialog>();

                    var result = DialogService.ShowNetworkDatabaseAvailable(
                        App._availableNetworkDatabasePath,
                        _configurationService,
                        _backupService,
                        logger,
                        this);

                    _logger.LogInformation("NetworkDatabaseAvailableDialog returned result: {Result}", result);

                    // Only SwitchToNetwork ends the process here; any other result continues the
                    // normal startup on the local database.
                    if (result == NetworkDatabaseAvailableDialog.NetworkDatabaseDialogResult.SwitchToNetwork)
                    {
                        // Path is already set, just restart the application
                        _logger.LogInformation("User chose to switch back to network database, application will restart");
                        Application.Current?.Shutdown(0);
                        // Returning after Shutdown keeps the data load and the rest of the startup
                        // from running against the local database.
                        return;
                    }
                    else
                    {
                        _logger.LogInformation("User chose to stay with local database, continuing with startup");
                    }
                }

                // Allow UI to update with loading indicator
                _logger.LogDebug("Allowing UI to update with 100ms delay");
                // LicenceTester.TestLicence below is called synchronously on the UI thread and
                // receives this window, so this pause lets pending render work run first.
                await System.Threading.Tasks.Task.Delay(100);

                // License validation - BEFORE any data operations
                _logger.LogInformation("Starting license validation");
                // May return null. Every later use checks for null, and UpdateWindowTitle then
                // keeps the plain application title.
                LicenceInformation = LicenceTester.TestLicence(this, _configurationService);

                if (LicenceInformation != null)
                {
                    _logger.LogInformation("License validation successful. Owner: {LicenseOwner}", LicenceInformation.LicenceOwner);
                }
                else
                {
                    _logger.LogWarning("License validation returned null");
                }

                // Store license owner in configuration for information display
                if (LicenceInformation != null && !string.IsNullOrEmpty(LicenceInformation.LicenceOwner))
                {
                    // Set in memory only; no SaveConfiguration call follows in this method.
                    Configuration.LicenceOwner = LicenceInformation.LicenceOwner;
                    _logger.LogInformation("License owner set in configuration: {LicenseOwner}", LicenceInformation.LicenceOwner);
                }
                
                // Update window title based on license
                UpdateWindowTitle();

                // Check if welcome dialog should be shown
                _logger.LogInformation("Checking if welcome dialog should be shown");
                // Awaited, so the evaluation check below starts only after this call has
                // completed.
                bool welcomeDialogShown = await _welcomeService.ShowWelcomeDialogIfNeededAsync(this);
                _logger.LogInformation("Welcome dialog process completed with result: {Result}", welcomeDialogShown);

                // Check for evaluation license and start notification service
                _logger.LogInformation("Checking for evaluation license and starting notification service if needed");
                // Asked of LicenceTester with the service provider, not derived from the
                // LicenceInformation read above.
                if (LicenceTester.IsEvaluationLicenseActive(_serviceProvider))
                {
                    _logger.LogInformation("Evaluation license detected, starting notification service");
                    try
                    {
                        // Starts the service, waits 2000 ms, then shows the welcome notice. The
                        // notice appears only when the injected service is the concrete
                        // EvaluationNotificationService, because the as-cast yields null
                        // otherwise. Failures are logged and do not stop the startup.
                        _evaluationNotificationService.StartNotificationService();
                        // Wait a bit for the system to stabilize after license form closes
                        await System.Threading.Tasks.Task.Delay(2000);
                        // Show evaluation welcome notification as startup notification
                        (_evaluationNotificationService as GTP.Services.EvaluationNotificationService)?.ShowStartupEvaluationWelcome();
                        _logger.LogInformation("Evaluation notification service started and welcome shown");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error starting evaluation notification service");
                    }
                }
                else
                {
                    _logger.LogDebug("No evaluation license detected, notification service not needed");
                }

                // License expiry status check
                _logger.LogInformation("Checking license expiry status");
                try
                {
                    // Resolved with GetService, so a missing registration only logs a warning.
                    // Exceptions from the check are also logged, and the startup continues.
                    var licenseExpiryHandler = _serviceProvider.GetService<GTP.Services.LicenseExpiryHandler>();
                    if (licenseExpiryHandler != null)
                    {
                        await licenseExpiryHandler.CheckLicenseStatusAsync(this);
                        _logger.LogInformation("License expiry check completed");
                    }
                    else
                    {
                        _logger.LogWarning("LicenseExpiryHandler not available from service provider");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error during license expiry check");
                }

                // Starte Update-Check im Hintergrund (nach kurzer Verzögerung)
                _logger.LogInformation("Starting background update check");
                // Fire-and-forget on the thread pool. The discard means this handler does not wait
                // for it, and exceptions after the 10 s delay are caught inside the task, so
                // nothing reaches the UI. Both message flags are false, so no dialog reports a
                // missing update or a failed check.
                _ = Task.Run(async () =>
                {
                    // Warte 10 Sekunden nach App-Start, um UI-Blockierungen zu vermeiden
                    await Task.Delay(10000);

                    try
                    {
                        _logger.LogDebug("Performing update check");
                        await GTP.Utils.UpdateChecker.CheckForUpdateAsync(showNoUpdateMessage: false, showErrorMessage: false);
                        _logger.LogDebug("Update check completed");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Update check failed");
                    }
                });

                // Starte Marketing-Check im Hintergrund (nach kurzer Verzögerung)
                _logger.LogInformation("Starting background marketing notification check");
                // Also fire-and-forget on the thread pool, after a 1 s delay. Because it runs off
                // the UI thread, CheckForMarketingNotificationsAsync hands the dialog back to the
                // dispatcher with BeginInvoke.
                _ = Task.Run(async () =>
                {
                    // Warte 1 Sekunde, damit Marketing-Popup als zweites erscheint
                    await Task.Delay(1000);

                    try
                    {
                        _logger.LogDebug("Performing marketing notification check");
                        await CheckForMarketingNotificationsAsync();
                        _logger.LogDebug("Marketing notification check completed");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Marketing notification check failed");
                    }
                });

                // Load application data via DataServiceProxy (Control-Layer)
                _logger.LogInformation("Loading application data via DataServiceProxy");
                // The proxy is required. A missing registration throws below, and the outer catch
                // turns that into the startup error dialog.
                var dataServiceProxy = _serviceProvider.GetService<GTP.UI.Services.Proxy.IDataServiceProxy>();
                if (dataServiceProxy != null)
                {
                    try
                    {
                        // The exception filter handles only an HttpRequestException in remote
                        // mode. The same exception in local mode, or any other exception type,
                        // goes to the outer catch and skips the backup and the ViewModel
                        // initialization.
                        await dataServiceProxy.LoadDataAsync();
                        _logger.LogInformation("Application data loaded successfully via DataServiceProxy");
                    }
                    catch (HttpRequestException ex) when (Configuration?.IsRemoteDataAccess == true)
                    {
                        // Cloud service unavailable - show fallback dialog instead of just quitting
                        _logger.LogWarning(ex, "Cloud service unavailable, showing fallback dialog");
                        
                        var logger = _serviceProvider.GetService<ILogger<GTP.Functions.DialogWindows.CloudServiceUnavailableDialog>>()
                                     ?? _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<GTP.Functions.DialogWindows.CloudServiceUnavailableDialog>();

                        // A modal dialog owned by this window. ShowDialog returns bool?, and both
                        // false and null lead to shutdown. On true the startup continues without
                        // calling LoadDataAsync again.
                        var dialogResult = new GTP.Functions.DialogWindows.CloudServiceUnavailableDialog(_configurationService, logger)
                        {
                            Owner = this
                        }.ShowDialog();
                        
                        if (dialogResult != true)
                        {
                            // User chose to quit the application
                            _logger.LogInformation("Cloud service dialog was cancelled, shutting down application");
                            Application.Current?.Shutdown();
                            return;
                        }
                        else
                        {
                            // Unexpected: Dialog shouldn't return true if cloud service is still unavailable
                            _logger.LogWarning("Unexpected dialog result - continuing with initialization");
                        }
                    }
                }
                else
                {
                    _logger.LogError("DataServiceProxy not available - this should never happen!");
                    throw new InvalidOperationException("DataServiceProxy is not registered in DI container");
                }

                // Automatic backup after app start (optional)
                _logger.LogInformation("Creating automatic backup");
                // Runs after the data load and before the ViewModels are bound.
                // CreateAutomaticBackup swallows its own errors, so a failed backup never blocks
                // the initialization.
                await CreateAutomaticBackup();

                // Lazy-loading for ViewModels
                _logger.LogInformation("Initializing ViewModels");
                // Binding comes last, so every ViewModel's InitializeAsync runs after the proxy
                // has loaded the data.
                await InitializeViewModelsAsync();
                _logger.LogInformation("ViewModels initialized successfully");

                _logger.LogInformation("=== MainWindow Post-Startup Process Completed Successfully ===");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during application startup in Window_ContentRendered");
                // Marshalled through the application dispatcher. The message adds the current log
                // file path from LoggingService, so the user can find the details.
                Application.Current.Dispatcher.Invoke(() => 
                    DialogService.ShowError("Ein Fehler trat beim Starten der Anwendung auf:\n" + ex.Message + "\n\nLog-Datei: " + LoggingService.GetCurrentLogFile(), "Fehler"));
            }
            finally
            {
                _logger.LogDebug("Window_ContentRendered finally block executed");
            }
        }

        /// <summary>
        /// InvokeAsync with an async lambda returns a DispatcherOperation whose result is the
        /// lambda's Task. The first await yields that Task, and the second waits until the whole
        /// staged initialization has finished. Each 50 ms delay gives the UI thread back between
        /// tabs, so the window can render while the tabs are bound one after another.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeViewModelsAsync()
        {
            // Lazy-loading for ViewModels mit Delays für UI-Aktualisierung
            await await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Initialisiere ViewModels schrittweise mit Delays für UI-Updates
                // Kinder-Tab (Standard-Tab)
                await System.Threading.Tasks.Task.Delay(50);
                // Each tab follows the same order: resolve the ViewModel, set it as DataContext,
                // subscribe to TabSwitchAllowedChanged, then await InitializeAsync. Because of
                // this order, a block raised during initialization already reaches
                // OnTabSwitchAllowedChanged.
                var studentViewModel = _serviceProvider.GetRequiredService<StudentViewModel>();
                StudentView.DataContext = studentViewModel;
                studentViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;
                await studentViewModel.InitializeAsync();

                // Lehrkraft-Tab  
                await System.Threading.Tasks.Task.Delay(50);
                var teacherViewModel = _serviceProvider.GetRequiredService<TeacherViewModel>();
                TeacherView.DataContext = teacherViewModel;
                teacherViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;
                await teacherViewModel.InitializeAsync();

                // Klassen-Tab
                await System.Threading.Tasks.Task.Delay(50);
                var classViewModel = _serviceProvider.GetRequiredService<SchoolClassViewModel>();
                SchoolClassView.DataContext = classViewModel;
                classViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;
                await classViewModel.InitializeAsync();

                // Angebote-Tab
                await System.Threading.Tasks.Task.Delay(50);
                var offeringViewModel = _serviceProvider.GetRequiredService<OfferingViewModel>();
                OfferingView.DataContext = offeringViewModel;
                offeringViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;
                await offeringViewModel.InitializeAsync();

                // Datenmanagement-Tab
                await System.Threading.Tasks.Task.Delay(50);
                // No InitializeAsync is awaited for the backup, administration, templates, help
                // and about ViewModels. They only get their DataContext and, except for help, the
                // tab-switch subscription.
                var backupViewModel = _serviceProvider.GetRequiredService<BackupViewModel>();
                BackupView.DataContext = backupViewModel;
                backupViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;

                // Berichte-Tab
                await System.Threading.Tasks.Task.Delay(50);
                var reportViewModel = _serviceProvider.GetRequiredService<ReportViewModel>();
                ReportView.DataContext = reportViewModel;
                reportViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;
                await reportViewModel.InitializeAsync();

                // Administrations-Tab
                await System.Threading.Tasks.Task.Delay(50);
                var administrationViewModel = _serviceProvider.GetRequiredService<AdministrationViewModel>();
                AdministrationView.DataContext = administrationViewModel;
                administrationViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;

                // Vorlagen-Tab
                await System.Threading.Tasks.Task.Delay(50);
                var templatesViewModel = _serviceProvider.GetRequiredService<TemplatesViewModel>();
                TemplatesView.DataContext = templatesViewModel;
                templatesViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;

                // Hilfe-Tab
                await System.Threading.Tasks.Task.Delay(50);
                // The help ViewModel is the only bound one without a TabSwitchAllowedChanged
                // subscription, and OnClosed likewise does not unsubscribe it.
                var helpViewModel = _serviceProvider.GetRequiredService<SimpleVideoHelpViewModel>();
                HelpView.DataContext = helpViewModel;

                // About-Tab
                await System.Threading.Tasks.Task.Delay(50);
                var aboutViewModel = _serviceProvider.GetRequiredService<AboutViewModel>();
                AboutView.DataContext = aboutViewModel;
                aboutViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;

                // ChatBot-View
                if (ShowChatBotTab)
                {
                    // Only the four ViewModels passed on below feed selection changes into the
                    // ChatBot context.
                    _logger.LogInformation("ChatBot ist aktiviert - ChatBot view is ready for initialization");
                    
                    // Setup ChatBot event handlers for automatic context updates
                    SetupChatBotEventHandlers(studentViewModel, teacherViewModel, classViewModel, offeringViewModel);
                }
                else
                {
                    _logger.LogInformation("ChatBot ist deaktiviert - Überspringe ChatBot-Initialisierung");
                }
                
                // Mark that initial startup is complete - enable tab switch loading indicators
                _isInitialStartup = false;
                _logger.LogDebug("Initial startup complete - tab loading indicators now enabled");
            }, DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Runs before the new selection takes effect. The overlay appears only after startup, only
        /// for a single RadTabItem, and only when IsViewCurrentlyLoading reports false. For
        /// example, switching to TeachersTab while TeacherViewModel.IsLoading is true shows no
        /// quick overlay.
        /// </summary>
        private async void RadTabControl_PreviewSelectionChanged(object sender, RadSelectionChangedEventArgs e)
        {
            try
            {
                // Only show indicators for actual user-initiated tab changes, not initial startup
                if (_isInitialStartup) return;
                
                // Rejects multi-item and non-tab selections, for example an empty AddedItems list
                // when the selection is cleared.
                if (e.AddedItems.Count != 1 || !(e.AddedItems[0] is RadTabItem)) return;
                
                var selectedTab = e.AddedItems[0] as RadTabItem;
                // For example, a tab named TeachersTab gives the overlay text Lade Lehrkräfte...
                var tabDisplayName = GetTabDisplayName(selectedTab);
                
                // Show the quick indicator only if the target view is not loading on its own
                if (!IsViewCurrentlyLoading(selectedTab))
                {
                    // View is ready, show quick indicator for tab switch
                    ShowTabLoadingIndicator(tabDisplayName);
                    
                    // Allow UI to update with the indicator
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                    // Two empty dispatches at Render priority and a 50 ms wait let the dispatcher
                    // process render work for the overlay that was just made visible. The async
                    // void handler hands control back to the tab control at its first await, so
                    // the switch itself is not held up by these waits.
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                    await System.Threading.Tasks.Task.Delay(50);
                    
                    // Hide indicator after tab switch completes
                    _ = System.Threading.Tasks.Task.Run(async () =>
                    {
                        // Hidden 300 ms later from a thread-pool task. The task goes back through
                        // the window's Dispatcher because Visibility can only be changed on the UI
                        // thread.
                        await System.Threading.Tasks.Task.Delay(300);
                        await Dispatcher.InvokeAsync(() => HideTabLoadingIndicator());
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RadTabControl_PreviewSelectionChanged");
                // On any error the overlay is hidden, so it does not stay over the content.
                HideTabLoadingIndicator();
            }
        }
        
        /// <summary>
        /// Runs after the switch. The override cursor is cleared before the work and again in
        /// finally, which also covers the early return for non-tab selections.
        /// </summary>
        private async void RadTabControl_SelectionChanged(object sender, RadSelectionChangedEventArgs e)
        {
            try
            {
                // Prüfe ob der Tab gewechselt wurde
                if (e.AddedItems.Count != 1 || !(e.AddedItems[0] is RadTabItem)) return;

                var selectedTab = e.AddedItems[0] as RadTabItem;
                
                _logger.LogDebug("Tab changed to: {TabName}", selectedTab.Name);
                
                // Ensure cursor is reset and any stuck mouse capture is released
                Mouse.OverrideCursor = null;
                // Clears keyboard focus so no element on the previous tab keeps it after that tab
                // is hidden.
                Keyboard.ClearFocus();
                
                // Clear search filters on tab switch for better UX
                await Dispatcher.InvokeAsync(() => ClearSearchFiltersOnTabSwitch(selectedTab));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RadTabControl_SelectionChanged");
            }
            finally
            {
                // Always reset cursor
                Mouse.OverrideCursor = null;
            }
        }

        #region Tab Loading Indicator Methods

        /// <summary>
        /// Prüft ob die View für den angegebenen Tab gerade lädt
        /// Wichtig: Diese Methoden bestimmen ob ein Loading-Indikator beim Tab-Wechsel gezeigt wird
        /// </summary>
        private bool IsViewCurrentlyLoading(RadTabItem selectedTab)
        {
            // Maps the tab's Name to the ViewModel behind its view and reads IsLoading. Only the
            // students, teachers, classes, offerings and reports tabs can report loading. A
            // DataContext that is not yet the expected ViewModel, as before
            // InitializeViewModelsAsync, counts as not loading.
            try
            {
                switch (selectedTab.Name)
                {
                    // Matching is by the tab item's Name string. The same names appear in
                    // GetTabDisplayName and ClearSearchFiltersOnTabSwitch, so renaming a tab means
                    // updating all three switches.
                    case "StudentsTabItem":
                        var studentViewModel = StudentView.DataContext as GTP.ViewModels.StudentViewModel;
                        return studentViewModel?.IsLoading == true;
                        
                    case "TeachersTab":
                        var teacherViewModel = TeacherView.DataContext as GTP.ViewModels.TeacherViewModel;
                        return teacherViewModel?.IsLoading == true;
                        
                    case "ClassesTabs":
                        var classViewModel = SchoolClassView.DataContext as GTP.ViewModels.SchoolClassViewModel;
                        return classViewModel?.IsLoading == true;
                        
                    case "OfferingsTab":
                        var offeringViewModel = OfferingView.DataContext as GTP.ViewModels.OfferingViewModel;
                        return offeringViewModel?.IsLoading == true;
                        
                    case "Reports":
                        var reportViewModel = ReportView.DataContext as GTP.ViewModels.ReportViewModel;
                        return reportViewModel?.IsLoading == true;
                        
                    default: // All other tabs
                        return false;
                }
            }
            catch
            {
                // Any exception counts as not loading, so the quick overlay is shown.
                return false;
            }
        }
        
        private string GetTabDisplayName(RadTabItem tabItem)
        {
            // Turns the tab's Name into the German label for the overlay text. Any name not listed
            // falls back to Daten.
            switch (tabItem.Name)
            {
                case "StudentsTabItem": return "Kinder";
                case "TeachersTab": return "Lehrkräfte";
                case "ClassesTabs": return "Klassen";
                case "OfferingsTab": return "Angebote";
                case "Reports": return "Berichte";
                case "AdministrationTab": return "Administration";
                case "VorlagenTab": return "Vorlagen";
                case "OnlineTemplatesTab": return "Online-Anmeldung";
                case "BackupTab": return "Datenmanagement";
                case "ChatBotTab": return "Plani";
                case "AboutTab": return "Über";
                default: return "Daten";
            }
        }

        private void ShowTabLoadingIndicator(string tabName)
        {
            TabLoadingText.Text = $"Lade {tabName}...";
            // The overlay stays visible until HideTabLoadingIndicator collapses it; the preview
            // handler schedules that 300 ms after showing it.
            TabLoadingOverlay.Visibility = Visibility.Visible;
        }
        
        private void HideTabLoadingIndicator()
        {
            // Collapsed rather than Hidden, so the overlay takes no layout space while it is not
            // shown.
            TabLoadingOverlay.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Search Filter Management

        /// <summary>
        /// Clear search filters when switching tabs for better user experience
        /// </summary>
        private void ClearSearchFiltersOnTabSwitch(RadTabItem selectedTab)
        {
            // Called through the dispatcher after every tab selection. Teachers, classes and
            // offerings clear their SearchText, while students run RemoveFilterCommand instead,
            // which is skipped when null. Tabs without filters only update the ChatBot context,
            // and a name not listed, such as OnlineTemplatesTab, changes nothing.
            try
            {
                switch (selectedTab.Name)
                {
                    case "TeachersTab":
                        var teacherViewModel = TeacherView.DataContext as TeacherViewModel;
                        if (teacherViewModel != null)
                        {
                            teacherViewModel.SearchText = string.Empty;
                        }
                        // Context update für TeacherView - nur Teacher-Filter löschen
                        if (ShowChatBotTab)
                        {
                            // A null id here does not clear the context. UpdateChatBotContext
                            // replaces null with the view's current selection, so the selected
                            // teacher is still sent, now together with the Teachers view name.
                            UpdateChatBotContext(teacherId: null, currentView: "Teachers");
                        }
                        break;
                        
                    case "ClassesTabs":
                        var classViewModel = SchoolClassView.DataContext as SchoolClassViewModel;
                        if (classViewModel != null)
                        {
                            classViewModel.SearchText = string.Empty;
                        }
                        // Context update für ClassView
                        if (ShowChatBotTab)
                        {
                            UpdateChatBotContext(classId: null, currentView: "Classes");
                        }
                        break;
                        
                    case "OfferingsTab":
                        var offeringViewModel = OfferingView.DataContext as OfferingViewModel;
                        if (offeringViewModel != null)
                        {
                            offeringViewModel.SearchText = string.Empty;
                        }
                        // Context update für OfferingView
                        if (ShowChatBotTab)
                        {
                            UpdateChatBotContext(offeringId: null, currentView: "Offerings");
                        }
                        break;
                        
                    // Students are reset through a command rather than a SearchText property.
                    case "StudentsTabItem":
                        var studentViewModel = StudentView.DataContext as StudentViewModel;
                        if (studentViewModel != null)
                        {
                            studentViewModel.RemoveFilterCommand?.Execute(null);
                        }
                        // Context update für StudentView
                        if (ShowChatBotTab)
                        {
                            UpdateChatBotContext(studentId: null, currentView: "Students");
                        }
                        break;
                        
                    case "Reports":
                        // Reports haben keine spezifischen Filter, aber Context update
                        if (ShowChatBotTab)
                        {
                            UpdateChatBotContext(currentView: "Reports");
                        }
                        break;
                        
                    case "AdministrationTab":
                        // Administration hat keine spezifischen Filter, aber Context update
                        if (ShowChatBotTab)
                        {
                            UpdateChatBotContext(currentView: "Administration");
                        }
                        break;
                        
                    case "VorlagenTab":
                        // Templates haben keine spezifischen Filter, aber Context update
                        if (ShowChatBotTab)
                        {
                            UpdateChatBotContext(currentView: "Templates");
                        }
                        break;
                        
                    case "BackupTab":
                        // Backup hat keine spezifischen Filter, aber Context update
                        if (ShowChatBotTab)
                        {
                            UpdateChatBotContext(currentView: "Backup");
                        }
                        break;
                        
                    case "ChatBotTab":
                        // ChatBot hat keine spezifischen Filter, aber Context update
                        if (ShowChatBotTab)
                        {
                            UpdateChatBotContext(currentView: "ChatBot");
                        }
                        break;
                        
                    case "AboutTab":
                        // About hat keine spezifischen Filter, aber Context update
                        if (ShowChatBotTab)
                        {
                            UpdateChatBotContext(currentView: "About");
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing search filters on tab switch");
            }
        }

        /// <summary>
        /// Setup ChatBot event handlers for automatic context updates
        /// </summary>
        private void SetupChatBotEventHandlers(StudentViewModel studentViewModel, TeacherViewModel teacherViewModel, 
            SchoolClassViewModel schoolClassViewModel, OfferingViewModel offeringViewModel)
        {
            // Subscribes anonymous lambdas to PropertyChanged of the four ViewModels. Each reacts
            // only to its own selection property and passes the new id, or null when the selection
            // was cleared, with currentView null.
            try
            {
                // With the ChatBot tab off, nothing is subscribed and only the log line below
                // runs.
                if (ShowChatBotTab)
                {
                    // Student selection changes
                    studentViewModel.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(studentViewModel.SelectedStudent))
                        {
                            // SelectedStudent?.Id is null when the selection is cleared. The
                            // fallback in UpdateChatBotContext then reads the same cleared
                            // selection, so the student id stays null.
                            UpdateChatBotContext(studentId: studentViewModel.SelectedStudent?.Id, currentView: null);
                        }
                    };

                    // Teacher selection changes
                    teacherViewModel.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(teacherViewModel.SelectedTeacher))
                        {
                            UpdateChatBotContext(teacherId: teacherViewModel.SelectedTeacher?.Id, currentView: null);
                        }
                    };

                    // Class selection changes
                    schoolClassViewModel.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(schoolClassViewModel.SelectedSchoolClass))
                        {
                            UpdateChatBotContext(classId: schoolClassViewModel.SelectedSchoolClass?.Id, currentView: null);
                        }
                    };

                    // Offering selection changes
                    offeringViewModel.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(offeringViewModel.SelectedOffering))
                        {
                            UpdateChatBotContext(offeringId: offeringViewModel.SelectedOffering?.Id, currentView: null);
                        }
                    };
                }

                _logger.LogInformation("ChatBot event handlers setup completed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting up ChatBot event handlers");
            }
        }

        /// <summary>
        /// Updates ChatBot context with current selection
        /// </summary>
        private void UpdateChatBotContext(int? studentId = null, int? offeringId = null, 
            int? classId = null, int? teacherId = null, string currentView = null)
        {
            // Builds the full context from four ids and a view name. Each id left null is filled
            // from the matching ViewModel's current selection, so callers pass only what changed.
            // For example, a student selection change passes studentId 7, and the offering, class
            // and teacher ids come from whatever those tabs have selected. currentView has no
            // fallback and stays null when not given.
            try
            {
                // Only update context if ChatBot is enabled
                if (!ShowChatBotTab)
                {
                    _logger.LogDebug("ChatBot ist deaktiviert - Überspringe Kontext-Update");
                    return;
                }

                // Get current selections from ViewModels
                var studentViewModel = StudentView.DataContext as StudentViewModel;
                var offeringViewModel = OfferingView.DataContext as OfferingViewModel;
                var classViewModel = SchoolClassView.DataContext as SchoolClassViewModel;
                var teacherViewModel = TeacherView.DataContext as TeacherViewModel;

                // Use provided values or fallback to current selections
                studentId ??= studentViewModel?.SelectedStudent?.Id;
                offeringId ??= offeringViewModel?.SelectedOffering?.Id;
                classId ??= classViewModel?.SelectedSchoolClass?.Id;
                teacherId ??= teacherViewModel?.SelectedTeacher?.Id;

                _logger.LogDebug("Context update: Student={StudentId}, Offering={OfferingId}, Class={ClassId}, Teacher={TeacherId}, View={CurrentView}", 
                    studentId, offeringId, classId, teacherId, currentView);

                // Get ChatBot ViewModel and update context
                var chatBotViewModel = _serviceProvider.GetService<ChatBotViewModel>();
                if (chatBotViewModel != null)
                {
                    chatBotViewModel.UpdateContext(studentId: studentId, offeringId: offeringId, 
                        classId: classId, teacherId: teacherId, currentView: currentView);
                }
                else
                {
                    _logger.LogDebug("ChatBotViewModel nicht registriert - Überspringe Kontext-Update");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating ChatBot context");
            }
        }

        #endregion

        #region Tab Switch Control

        /// <summary>
        /// Event handler for ViewModels that indicates if they can block tab switching
        /// </summary>
        private void OnTabSwitchAllowedChanged(object sender, TabSwitchAllowedChangedEventArgs e)
        {
            // Works as a single-owner lock. A ViewModel raising CanSwitchTabs false becomes the
            // blocker, and every tab except the selected one is disabled. Only that same ViewModel
            // can release the lock; a release from any other source is ignored. Trace: A blocks,
            // then B blocks and is stored, then A allows, and nothing changes; the tabs stay
            // disabled until B allows.
            try
            {
                if (!e.CanSwitchTabs)
                {
                    // Some ViewModel is blocking tab switching
                    _currentTabSwitchBlockingViewModel = e.SourceViewModel;
                    
                    _logger.LogDebug("Tab switching blocked by {ViewModel}: {Reason}", 
                        e.SourceViewModel?.GetType().Name, e.Reason);

                    // Disable tab control
                    var tabControl = this.RadTabControl;
                    // The selected tab stays enabled so the blocking view remains usable.
                    var selectedTab = tabControl.SelectedItem as RadTabItem;
                    
                    foreach (RadTabItem tabItem in tabControl.Items)
                    {
                        if (tabItem != selectedTab)
                        {
                            tabItem.IsEnabled = false;
                        }
                    }
                }
                else
                {
                    // Check if the ViewModel that was blocking can now allow switching
                    if (_currentTabSwitchBlockingViewModel == e.SourceViewModel)
                    {
                        _currentTabSwitchBlockingViewModel = null;
                        
                        _logger.LogDebug("Tab switching allowed again by {ViewModel}", 
                            e.SourceViewModel?.GetType().Name);

                        // Enable all tabs
                        var tabControl = this.RadTabControl;
                        // Re-enables every tab, not only those disabled by the block.
                        foreach (RadTabItem tabItem in tabControl.Items)
                        {
                            tabItem.IsEnabled = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling tab switch allowed changed event");
            }
        }

        #endregion

        /// <summary>
        /// Awaited during startup. Any failure is logged as a warning and swallowed, so the next
        /// startup step runs regardless.
        /// </summary>
        private async Task CreateAutomaticBackup()
        {
            try
            {
                await _backupService.CreateAutomaticBackupAsync();
                _logger.LogInformation("Automatic backup created successfully");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error creating automatic backup");
                // Don't show error to user as this is non-critical
            }
        }

        /// <summary>
        /// Aktualisiert den Fenster-Titel basierend auf der installierten Lizenz
        /// </summary>
        private void UpdateWindowTitle()
        {
            // Chooses one of three titles: the plain title when there is no licence, a trial title
            // when the owner name contains Evaluierung, and otherwise the owner name. For example,
            // an evaluation licence with 12 days left gives the application title followed by -
            // TESTVERSION (12 Tage verbleibend). Any error falls back to the plain title.
            try
            {
                if (LicenceInformation != null)
                {
                    // Check if it's evaluation license
                    if (LicenceInformation.LicenceOwner?.Contains("Evaluierung") == true)
                    {
                        // Get remaining evaluation days
                        var remainingDays = LicenceTester.GetEvaluationRemainingDays(_serviceProvider);
                        Title = $"{Common.Consts.APP_TITLE} - TESTVERSION ({remainingDays} Tage verbleibend)";
                    }
                    else
                    {
                        // Regular license
                        Title = $"{Common.Consts.APP_TITLE} - Lizenziert für {LicenceInformation.LicenceOwner}";
                    }
                }
                else
                {
                    // No license found - fallback to basic title
                    Title = Common.Consts.APP_TITLE;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error updating window title");
                Title = Common.Consts.APP_TITLE; // Fallback
            }
        }

        /// <summary>
        /// Prüft ob ein Pfad ein Netzwerkpfad ist
        /// </summary>
        private bool IsNetworkPath(string path)
        {
            // Returns true for UNC paths and for drive-letter paths whose drive is ready and of
            // type Network. Everything else returns false, including relative paths, empty input
            // and any exception from DriveInfo. Examples: \\server\share\db is true without
            // touching a drive; D:\data\db is true only if D: is a ready mapped network drive.
            try
            {
                if (string.IsNullOrEmpty(path))
                    return false;
                    
                // UNC-Pfade (\\server\share)
                if (path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
                    return true;
                    
                // Prüfe ob das Laufwerk im gemappten Netzwerk liegt
                if (Path.IsPathRooted(path) && path.Length >= 2 && path[1] == ':')
                {
                    // The path[1] == ':' test guarantees a drive-letter form before the first
                    // character is used as the drive name.
                    var driveLetter = path[0];
                    var driveInfo = new DriveInfo(driveLetter.ToString());
                    // A mapped network drive that is currently disconnected reports IsReady false
                    // and is therefore treated as local.
                    return driveInfo.IsReady && driveInfo.DriveType == DriveType.Network;
                }
                
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Aktualisiert die Datenbankstatus-Anzeige
        /// </summary>
        public void RefreshDatabaseStatus()
        {
            // The three status properties have no backing fields and are recomputed on every read.
            // These notifications make bindings fetch fresh values after the configuration or path
            // changes, as after the database dialog at startup.
            OnPropertyChanged(nameof(DatabaseStatusText));
            OnPropertyChanged(nameof(DatabaseStatusColor));
            OnPropertyChanged(nameof(DatabaseStatusIcon));
        }

        /// <summary>
        /// Refresht die Lizenz-Informationen und aktualisiert die UI
        /// WICHTIG: Muss nach manueller Lizenzeingabe aufgerufen werden
        /// </summary>
        public void RefreshLicenseStatus()
        {
            // Must run after a licence key has been entered manually. The key stored in the
            // configuration is decoded again, and only a key whose ValidUntil lies in the future
            // replaces LicenceInformation. The window title, the About tab and the evaluation
            // notifications are then updated to match.
            try
            {
                _logger.LogInformation("Refreshing license status after manual license entry");

                // Speichere alte Lizenz-Info um zu erkennen ob Lizenz gewechselt hat
                var oldLicenseInfo = LicenceInformation;

                // Lade Lizenz neu aus der Konfiguration nach manueller Eingabe
                if (!string.IsNullOrEmpty(_configurationService.Configuration.LicenceKey))
                {
                    try
                    {
                        var newLicenseInfo = GTP.Utils.LicenceKeyReader.ReadKey(_configurationService.Configuration.LicenceKey);
                        // Example: a key that was valid until yesterday fails this test, and the
                        // previous licence information stays in place. An unreadable key ends in
                        // the catch below with the same effect.
                        if (newLicenseInfo.ValidUntil > DateTime.Now)
                        {
                            LicenceInformation = newLicenseInfo;
                            _logger.LogInformation("New license loaded: {Owner}, valid until {ValidUntil}",
                                newLicenseInfo.LicenceOwner, newLicenseInfo.ValidUntil);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to reload license after manual entry");
                    }
                }

                // Update License owner in configuration for information display
                if (LicenceInformation != null && !string.IsNullOrEmpty(LicenceInformation.LicenceOwner))
                {
                    Configuration.LicenceOwner = LicenceInformation.LicenceOwner;
                }

                // Update window title
                UpdateWindowTitle();

                // Refresh AboutViewModel falls vorhanden
                var aboutViewModel = this.AboutView?.DataContext as GTP.ViewModels.AboutViewModel;
                // The About ViewModel is null until InitializeViewModelsAsync has bound the About
                // tab, and then nothing is refreshed.
                aboutViewModel?.RefreshLicenseInfo();

                // Wenn von Evaluierung auf richtige Lizenz umgeschaltet wurde, stoppe Benachrichtigungsservice
                var wasEvaluationLicense = oldLicenseInfo?.LicenceOwner?.Contains("Evaluierung") == true;
                // Evaluation is detected by the substring Evaluierung in the owner name, the same
                // test UpdateWindowTitle uses. Only a change from evaluation to regular stops the
                // service; a change to an evaluation licence does not start it here.
                var isNowEvaluationLicense = LicenceInformation?.LicenceOwner?.Contains("Evaluierung") == true;

                if (wasEvaluationLicense && !isNowEvaluationLicense)
                {
                    _logger.LogInformation("Switched from evaluation to regular license, stopping notification service");
                    _evaluationNotificationService?.StopNotificationService();
                }

                _logger.LogInformation("License status refresh completed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error refreshing license status");
            }
        }


        /// <summary>
        /// Prüft nach Marketing-Popup-Benachrichtigungen
        /// </summary>
        private async System.Threading.Tasks.Task CheckForMarketingNotificationsAsync()
        {
            // Runs on a thread-pool thread from the startup task. It asks the notification checker
            // for a popup to show at startup and, if one is returned, queues the dialog on the UI
            // thread without waiting for it. Connection failures are logged only at information
            // level; other errors are logged as warnings.
            try
            {
                _logger.LogInformation("Starting marketing notification check");

                if (_notificationChecker == null)
                {
                    _logger.LogWarning("NotificationChecker service not available - marketing notifications disabled");
                    return;
                }

                // Prüfe auf auto-trigger Marketing-Popups
                var notification = await _notificationChecker.GetNotificationForStartupAsync();

                if (notification != null)
                {
                    _logger.LogInformation("Marketing notification found: {Title}", notification.Title);

                    // Zeige das Marketing-Popup im UI-Thread
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            // The dialog is owned by this window, so it is created on the UI
                            // thread through BeginInvoke. Its errors are caught here because the
                            // surrounding try has already finished by the time this runs.
                            GTP.DialogWindows.MarketingNotificationDialog.ShowMarketingDialog(notification, _notificationChecker, this);
                            _logger.LogInformation("Marketing notification dialog shown successfully");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error showing marketing notification dialog");
                        }
                    });
                }
                else
                {
                    _logger.LogInformation("No marketing notifications available at startup");
                }

                _logger.LogInformation("Marketing notification check completed successfully");
            }
            catch (System.Net.Http.HttpRequestException httpEx)
            {
                // No internet connection or server unreachable - this is expected, not an error
                _logger.LogInformation("No internet connection or server unreachable for marketing notifications: {Message}", httpEx.Message);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error during marketing notification check - continuing without notifications");
            }
        }

        /// <summary>
        /// Navigiert zum Hilfe-Tab (wird von App.xaml.cs aufgerufen)
        /// </summary>
        /// <param name="openHandbook">Wenn true, wird direkt zum Handbuch-Tab der Hilfe gewechselt</param>
        public void NavigateToHelp(bool openHandbook = false)
        {
            // Selecting HelpTab switches the visible tab. The handbook command only runs once the
            // help ViewModel is bound; before that HelpView.DataContext is not a
            // SimpleVideoHelpViewModel, and the null-conditional calls do nothing.
            try
            {
                // Wechsle zum Hilfe-Tab
                RadTabControl.SelectedItem = HelpTab;
                
                // Falls Handbuch gewünscht ist, wechsle direkt dorthin
                if (openHandbook)
                {
                    var helpViewModel = this.HelpView?.DataContext as GTP.ViewModels.SimpleVideoHelpViewModel;
                    helpViewModel?.SwitchToHandbookCommand?.Execute(null);
                }
                
                _logger.LogInformation("Navigated to Help tab (Handbook: {OpenHandbook})", openHandbook);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error navigating to Help tab");
            }
        }

        /// <summary>
        /// Only forwards to the base implementation.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
        }

        /// <summary>
        /// Reverses the startup subscriptions. It removes OnTabSwitchAllowedChanged from the nine
        /// ViewModels subscribed in InitializeViewModelsAsync, re-enables all tabs in case a block
        /// is still active, and stops the evaluation notification service. base.OnClosed runs in
        /// finally, so the Closed event is raised even if the cleanup throws.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                _logger.LogInformation("MainWindow closing, performing cleanup");

                // Unsubscribe from TabSwitchAllowedChanged events to prevent memory leaks
                var studentViewModel = StudentView.DataContext as StudentViewModel;
                // DataContext is not yet the ViewModel if the window closes before initialization
                // reached this view, which is why every removal is guarded.
                if (studentViewModel != null)
                {
                    studentViewModel.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }

                var teacherViewModel = TeacherView.DataContext as TeacherViewModel;
                if (teacherViewModel != null)
                {
                    teacherViewModel.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }

                var classViewModel = SchoolClassView.DataContext as SchoolClassViewModel;
                if (classViewModel != null)
                {
                    classViewModel.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }

                var offeringViewModel = OfferingView.DataContext as OfferingViewModel;
                if (offeringViewModel != null)
                {
                    offeringViewModel.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }

                var backupViewModel = BackupView.DataContext as BackupViewModel;
                if (backupViewModel != null)
                {
                    backupViewModel.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }

                var reportViewModel = ReportView.DataContext as ReportViewModel;
                if (reportViewModel != null)
                {
                    reportViewModel.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }

                var administrationViewModel = AdministrationView.DataContext as AdministrationViewModel;
                if (administrationViewModel != null)
                {
                    administrationViewModel.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }

                var templatesViewModel = TemplatesView.DataContext as TemplatesViewModel;
                if (templatesViewModel != null)
                {
                    templatesViewModel.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }

                var aboutViewModel = AboutView.DataContext as AboutViewModel;
                if (aboutViewModel != null)
                {
                    aboutViewModel.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }

                // Re-enable all tabs to ensure clean shutdown
                foreach (RadTabItem tabItem in RadTabControl.Items)
                {
                    tabItem.IsEnabled = true;
                }

                // Stop evaluation notification service
                _evaluationNotificationService?.StopNotificationService();
                _logger.LogInformation("Evaluation notification service stopped and events unsubscribed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during MainWindow cleanup");
            }
            finally
            {
                base.OnClosed(e);
            }
        }
    }
}
