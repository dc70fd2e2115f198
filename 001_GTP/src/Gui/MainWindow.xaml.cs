/*
 * Drives the planner's main window: the constructor only stores injected services, reads the
 * configuration and builds the XAML, and Window_ContentRendered runs the startup chain once the
 * first frame is drawn. That chain goes in a fixed order: WebDAV notice, licence and title,
 * welcome and evaluation dialogs, expiry check, two background checks, data load, automatic backup
 * and the wiring of each tab's view model. Until the wiring ends, _isInitialStartup keeps the tab
 * loading overlay off. Afterwards, tab changes show a brief overlay, reset search filters and
 * update chatbot context, and a view model can lock the other tabs until it releases them.
 */
using GTP.Common;
using GTP.Config;
using GTP.Extensions;
using GTP.Functions.DialogWindows;
using GTP.Licence;
using GTP.Notification.Services;
using GTP.Services;
using GTP.Utils;
using GTP.ViewModels;
using GTPPersistence.Repositories.Context;
using GTPPersistence.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace GTP.Gui
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Set from the constructor's unitOfWork parameter. The startup data load in
        /// Window_ContentRendered does not read this field; it resolves IDataService again from the
        /// service provider.
        /// </summary>
        public readonly IDataService _dataService;

        /// <summary>
        /// Used by every handler in this window. Most methods catch their own exceptions and only
        /// log them, so the log is the main trace of startup and tab problems.
        /// </summary>
        private readonly ILogger<MainWindow> _logger;
        /// <summary>
        /// Source of the Configuration object read in the constructor. It is also used directly by
        /// the WebDAV notice, which writes the suppression flag back through SaveConfiguration, and
        /// by RefreshLicenseStatus, which reads the stored licence key.
        /// </summary>
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Used to resolve view models, optional services (LicenseExpiryHandler, ChatBotViewModel)
        /// and loggers at the moment they are needed, not at construction time.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Called once per startup by CreateAutomaticBackup, after the data load and before the
        /// view models are wired.
        /// </summary>
        private readonly IBackupService _backupService;
        private readonly IWelcomeService _welcomeService;
        /// <summary>
        /// Started only when an evaluation licence is active at startup. It is stopped when
        /// RefreshLicenseStatus sees a switch to a regular licence, and unconditionally in
        /// OnClosed.
        /// </summary>
        private readonly IEvaluationNotificationService _evaluationNotificationService;
        /// <summary>
        /// Used by the background marketing check, and handed on to the marketing dialog when a
        /// notification is found.
        /// </summary>
        private readonly NotificationChecker _notificationChecker;
        /// <summary>
        /// Holds the view model that last blocked tab switching, or null when no block is active.
        /// Only an allow event from this same instance re-enables the tabs; allow events from any
        /// other view model are ignored.
        /// </summary>
        private ViewModelBase? _currentTabSwitchBlockingViewModel;
        /// <summary>
        /// Backing field for ShowChatBotTab. The constructor sets it before InitializeComponent, so
        /// the XAML visibility binding on the chatbot tab reads the configured value on its first
        /// evaluation.
        /// </summary>
        private bool _showChatBotTab = false;

        #region INotifyPropertyChanged

        /// <summary>
        /// Raised for ShowChatBotTab and the three database status properties. The chatbot tab's
        /// Visibility binding reaches this window through a RelativeSource Window lookup, so these
        /// notifications are what update it.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Called by the ShowChatBotTab setter and by RefreshDatabaseStatus. Passing a name that
        /// matches no property raises the event without updating any binding.
        /// </summary>
        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Assigned once in the constructor from the configuration service and then changed in
        /// place, for example LicenceOwner, so other holders of the same object see those changes.
        /// </summary>
        public Configuration Configuration { get; set; }

        /// <summary>
        /// Null until the licence test in Window_ContentRendered returns. RefreshLicenseStatus may
        /// later replace it with a newly read key, and UpdateWindowTitle builds the title from it.
        /// </summary>
        public LicenceInformation? LicenceInformation { get; set; }

        /// <summary>
        /// Gets the window title with version information from central constants
        /// </summary>
        public string WindowTitle => Consts.APP_TITLE;

        /// <summary>
        /// Gets whether the ChatBot tab should be visible
        /// </summary>
        public bool ShowChatBotTab
        {
            // Exposes the flag that also decides whether UpdateChatBotContext and
            // SetupChatBotEventHandlers do any work.
            get => _showChatBotTab;
            // Private, so only this window changes it; in the shown code only the constructor
            // assigns it.
            private set
            {
                // Raises PropertyChanged only on a real change, so assigning false to a field that
                // is already false sends no notification.
                if (_showChatBotTab != value)
                {
                    _showChatBotTab = value;
                    // Notifies the XAML binding, which turns the value into Visible or Collapsed
                    // through the BooleanToVisibilityConverter resource.
                    OnPropertyChanged(nameof(ShowChatBotTab));
                }
            }
        }

        /// <summary>
        /// Gets the current database connection status text for header display
        /// </summary>
        public string DatabaseStatusText
        {
            // Remote access is checked before the connection kind. For example, IsRemoteDataAccess
            // true with NetworkShare as the active connection still yields "Cloud Verbindung". A
            // null Configuration, or any kind other than NetworkShare and WebDav, falls through to
            // "Lokale Datenbank".
            get
            {
                // Remote (cloud) access takes priority
                if (Configuration?.IsRemoteDataAccess == true)
                {
                    // Recomputed on every read; RefreshDatabaseStatus only tells the bindings to
                    // read it again.
                    return "Cloud Verbindung";
                }

                // Map database connection kind to German display text
                return Configuration?.ActiveDatabaseConnection switch
                {
                    Config.DatabaseConnectionKind.NetworkShare => "Netzwerklaufwerk",
                    Config.DatabaseConnectionKind.WebDav => "WebDAV",
                    _ => "Lokale Datenbank"
                };
            }
        }

        /// <summary>
        /// Gets the database connection status color for header display using consistent theme colors
        /// </summary>
        public System.Windows.Media.Brush DatabaseStatusColor
        {
            // Follows the same precedence as DatabaseStatusText: remote first, then connection
            // kind. Each branch looks up a theme brush by key and falls back to a brush built from
            // a fixed hex colour when TryFindResource finds no brush or returns something that is
            // not a Brush.
            get
            {
                // The try also catches failures that the resource fallbacks cannot handle, for
                // example Application.Current being null, which would throw before TryFindResource
                // runs.
                try
                {
                    // Remote (cloud) access takes priority
                    if (Configuration?.IsRemoteDataAccess == true)
                    {
                        // Use Blue theme for cloud access
                        return System.Windows.Application.Current.TryFindResource("InfoBrush") as System.Windows.Media.Brush
                               ?? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2196F3"));
                    }
                    
                    // Cloud and WebDav share the InfoBrush key and the same fallback colour, so
                    // both show the same colour. NetworkShare uses SuccessBrush, and everything
                    // else, including a null Configuration, uses WarningBrush.
                    return Configuration?.ActiveDatabaseConnection switch
                    {
                        Config.DatabaseConnectionKind.NetworkShare =>
                            System.Windows.Application.Current.TryFindResource("SuccessBrush") as System.Windows.Media.Brush
                            ?? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4CAF50")),
                        Config.DatabaseConnectionKind.WebDav =>
                            System.Windows.Application.Current.TryFindResource("InfoBrush") as System.Windows.Media.Brush
                            ?? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2196F3")),
                        _ =>
                            System.Windows.Application.Current.TryFindResource("WarningBrush") as System.Windows.Media.Brush
                            ?? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF9800"))
                    };
                }
                catch
                {
                    // Fallback to hardcoded values if theme resources are not available
                    if (Configuration?.IsRemoteDataAccess == true)
                        return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2196F3"));
                    
                    // Repeats the branch choice above without any resource lookup, so the same
                    // configuration maps to the same fixed colour that would have been used had
                    // the resource been missing.
                    return Configuration?.ActiveDatabaseConnection switch
                    {
                        Config.DatabaseConnectionKind.NetworkShare =>
                            new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4CAF50")),
                        Config.DatabaseConnectionKind.WebDav =>
                            new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2196F3")),
                        _ =>
                            new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF9800"))
                    };
                }
            }
        }

        /// <summary>
        /// Gets the icon name for the current database connection for header display
        /// </summary>
        public string DatabaseStatusIcon
        {
            // Remote access again wins. Otherwise a null Configuration or a null
            // ActiveDatabaseConnection is replaced by Local before GetIconName is called, so
            // GetIconName always receives a value.
            get
            {
                // Remote (cloud) access takes priority
                if (Configuration?.IsRemoteDataAccess == true)
                {
                    // A fixed icon name, used because the cloud case is not one of the
                    // DatabaseConnectionKind values handled by GetIconName.
                    return "Solid_Cloud"; // Cloud icon for remote access
                }

                // Use icon names from DatabaseConnectionKindExtensions
                return (Configuration?.ActiveDatabaseConnection ?? Config.DatabaseConnectionKind.Local).GetIconName();
            }
        }

        /// <summary>
        /// Flag to track if this is the initial startup to prevent tab loading indicators during startup
        /// </summary>
        private bool _isInitialStartup = true;

        /// <summary>
        /// Resolved through dependency injection. All fields are assigned before anything else
        /// runs, because the logging and configuration steps below depend on them.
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
            // If anything in the constructor throws, the error is logged and shown, but it is not
            // rethrown, so the caller still receives a window object.
            try
            {
                _logger = logger;
                _dataService = unitOfWork;
                _configurationService = configurationService;
                _serviceProvider = serviceProvider;
                _backupService = backupService;
                _welcomeService = welcomeService;
                _evaluationNotificationService = evaluationNotificationService;
                _notificationChecker = notificationChecker;

                // Load configuration early to determine which tabs to show
                Configuration = _configurationService.Configuration!;
                // Uses null-conditional access, so a missing configuration logs null values here
                // instead of throwing; the ShowChatBotTab line below falls back to false in that
                // case.
                _logger.LogDebug("Configuration loaded - IsLocalDataAccess: {IsLocalDataAccess}, IsRemoteDataAccess: {IsRemoteDataAccess}, DataAccessEndpoint: {DataAccessEndpoint}", 
                    Configuration?.IsLocalDataAccess, Configuration?.IsRemoteDataAccess, Configuration?.DataAccessEndpoint);
                
                // Set ChatBot tab visibility based on configuration
                ShowChatBotTab = Configuration?.ShowChatBotTab ?? false;

                // Logged before InitializeComponent, so this entry appears even when building the
                // XAML fails.
                _logger.LogInformation("Starting application");
                _logger.LogDebug("ChatBot-Reiter Sichtbarkeit: {ShowChatBotTab}", ShowChatBotTab);

                // Runs after ShowChatBotTab is set, so the tab's visibility binding is created
                // against the final value. The named elements (tabs, views, overlay) exist only
                // after this call.
                InitializeComponent();
                
                // Apply consistent title bar styling
                this.ApplyThemeTitleBar();
                
                // Set the window title with version
                this.Title = Consts.APP_TITLE;
            }
            catch (Exception ex)
            {
                // Any exception before this point, including one from InitializeComponent, ends up
                // here; a failure there would leave the named tab and view fields unset for the
                // later handlers.
                _logger.LogError(ex, "Error initializing MainWindow");
                // Shows the stack trace rather than the message, in a modal error dialog.
                DialogService.ShowError($"Ein interner Fehler trat auf:\n{ex.StackTrace}", "Fehler");

            }
        }

        /// <summary>
        /// ContentRendered fires after the window's first render, so every dialog below has a
        /// visible owner window. As an async void handler, any exception that escapes an await must
        /// be caught inside, which the outer try does. The steps run strictly in order; only the
        /// update and marketing checks run alongside the rest.
        /// </summary>
        private async void Window_ContentRendered(object? sender, EventArgs e)
        {
            try
            {
                _logger.LogInformation("=== MainWindow Content Rendered - Starting Post-Startup Process ===");
                // Called before the first await and shows a modal dialog, so the whole startup
                // waits here until the WebDAV notice is closed.
                ShowWebDavInfoDialogIfNeeded();

                // Let the UI update first - non-blocking
                _logger.LogDebug("Allowing UI to update with 100ms delay");
                // Yields to the dispatcher so the first render settles before the licence check
                // can open its own dialogs.
                await Task.Delay(100);

                // Validate license first
                _logger.LogInformation("Starting license validation");
                // Passes this window as owner. A null result is only logged as a warning, and
                // startup continues without licence information.
                LicenceInformation = LicenceTester.TestLicence(this, _configurationService);
                
                // Logs only; the title and owner steps below do their own null checks.
                if (LicenceInformation != null)
                {
                    _logger.LogInformation("License validation successful. Owner: {LicenseOwner}", LicenceInformation.LicenceOwner);
                }
                else
                {
                    // Logged, not thrown, so a null licence still leads to the data load and view
                    // model setup.
                    _logger.LogWarning("License validation returned null");
                }
                
                // Set the license owner from the license information
                if (LicenceInformation != null && !string.IsNullOrEmpty(LicenceInformation.LicenceOwner))
                {
                    // Copies the owner into the shared Configuration object only when it is
                    // non-empty, so an empty owner never overwrites a stored one.
                    Configuration.LicenceOwner = LicenceInformation.LicenceOwner;
                    _logger.LogInformation("License owner set in configuration: {LicenseOwner}", LicenceInformation.LicenceOwner);
                }
                
                // Update window title with license information
                UpdateWindowTitle();

                // Check if welcome dialog should be shown
                _logger.LogInformation("Checking if welcome dialog should be shown");
                // Awaited, so the welcome flow is finished before the evaluation notifications
                // start.
                var welcomeDialogResult = await _welcomeService.ShowWelcomeDialogIfNeededAsync(this);
                // Logs the welcome result only; the result does not change the rest of the
                // startup.
                _logger.LogInformation("Welcome dialog process completed with result: {Result}", welcomeDialogResult);
                
                // CRITICAL: Check for evaluation mode and start notification service BEFORE data loading
                _logger.LogInformation("Checking for evaluation license and starting notification service if needed");
                // Decided through the service provider, independent of the "Evaluierung" text
                // check that UpdateWindowTitle uses on LicenceOwner.
                if (LicenceTester.IsEvaluationLicenseActive(_serviceProvider))
                {
                    // Marks the start of the evaluation branch; its failures are caught locally so
                    // they never stop the data load.
                    _logger.LogInformation("Evaluation license detected, starting notification service");
                    try
                    {
                        // Started before the data load, so evaluation notices are already running
                        // while data is loading.
                        _evaluationNotificationService.StartNotificationService();
                        // Small delay to let the first notification appear
                        await Task.Delay(2000);
                        // Show startup welcome dialog
                        if (_evaluationNotificationService is GTP.Services.EvaluationNotificationService impl)
                        {
                            // The startup welcome exists only on the concrete
                            // EvaluationNotificationService. If the registered implementation is
                            // another type, the cast fails and the welcome is skipped without an
                            // error.
                            impl.ShowStartupEvaluationWelcome();
                        }
                        // Reached only after the 2 second pause and the optional welcome, so the
                        // data load below starts at least that much later in evaluation mode.
                        _logger.LogInformation("Evaluation notification service started and welcome shown");
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged and the startup continues with the expiry check.
                        _logger.LogError(ex, "Error starting evaluation notification service");
                    }
                }
                else
                {
                    // In this case the service is never started here, although OnClosed still
                    // calls StopNotificationService.
                    _logger.LogDebug("No evaluation license detected, notification service not needed");
                }

                // Check license expiry status
                _logger.LogInformation("Checking license expiry status");
                // Expiry problems are logged, never thrown, so an expired or unreadable licence
                // does not stop the data load here.
                try
                {
                    // GetService returns null when the handler is not registered, and that case is
                    // only logged as a warning.
                    var licenseExpiryHandler = _serviceProvider.GetService<LicenseExpiryHandler>();
                    if (licenseExpiryHandler != null)
                    {
                        // Awaited with this window as owner, so any dialog it opens blocks the
                        // following steps.
                        await licenseExpiryHandler.CheckLicenseStatusAsync(this);
                        // Logged only after the awaited check returns without throwing.
                        _logger.LogInformation("License expiry check completed");
                    }
                    else
                    {
                        // Startup continues without an expiry check in this case.
                        _logger.LogWarning("LicenseExpiryHandler not available from service provider");
                    }
                }
                catch (Exception ex)
                {
                    // Caught here so that an expiry failure never reaches the outer catch and
                    // skips the data load.
                    _logger.LogError(ex, "Error during license expiry check");
                }

                // Check for app updates (once per day)
                _logger.LogInformation("Starting background update check");
                // Fire-and-forget on the thread pool, never awaited, so the data load below is not
                // delayed by it. Exceptions inside are logged, so they cannot go unobserved.
                _ = Task.Run(async () =>
                {
                    // Waits 10 seconds after startup, so the update check normally runs after the
                    // data load has begun.
                    await Task.Delay(10000); // Wait 10 seconds before checking for updates
                    // Catches failures inside the background task, which the outer handler of
                    // Window_ContentRendered cannot see.
                    try
                    {
                        // Runs on a thread pool thread; the logger is only written to here, with
                        // no UI access.
                        _logger.LogDebug("Performing update check");
                        // Passing showNoUpdateMessage false keeps the check silent when no update
                        // exists; manualCheck false marks it as the automatic check.
                        await UpdateChecker.CheckForUpdateAsync(showNoUpdateMessage: false, manualCheck: false);
                        // Reached only when the update check returned without an exception.
                        _logger.LogDebug("Update check completed");
                    }
                    catch (Exception ex)
                    {
                        // Logged as a warning only; no dialog is shown for a failed update check.
                        _logger.LogWarning(ex, "Update check failed");
                    }
                });

                // Check for marketing notifications (upcoming events)
                _logger.LogInformation("Starting background marketing notification check");
                // Also fire-and-forget on the thread pool. CheckForMarketingNotificationsAsync
                // itself sends any dialog back to the UI thread.
                _ = Task.Run(async () =>
                {
                    // Starts about one second after this point, so it runs alongside the data
                    // load.
                    await Task.Delay(1000); // Wait 1 second for UI to settle
                    // A second guard around the call; CheckForMarketingNotificationsAsync already
                    // catches its own exceptions.
                    try
                    {
                        // Runs on a thread pool thread, like the update check above.
                        _logger.LogDebug("Performing marketing notification check");
                        // Awaited inside the background task only; Window_ContentRendered itself
                        // never waits for it.
                        await CheckForMarketingNotificationsAsync();
                        // Logged when the whole check returns, whether or not a notification was
                        // found.
                        _logger.LogDebug("Marketing notification check completed");
                    }
                    catch (Exception ex)
                    {
                        // Logged as a warning only; no dialog is shown for a failed marketing
                        // check.
                        _logger.LogWarning(ex, "Marketing notification check failed");
                    }
                });

                // Load all application data via DataService - CRITICAL!
                // DataService decides whether to use local data or proxy for cloud data
                _logger.LogInformation("Loading application data via DataService");
                
                // Resolved again from the provider here, not read from _dataService.
                var dataService = _serviceProvider.GetService<IDataService>();
                // A null service goes to the else branch, which throws into the outer catch.
                if (dataService != null)
                {
                    try
                    {
                        // These four entries only log text; InitialLoadAsync reads the local
                        // file, and the cloud load follows it below.
                        _logger.LogInformation("=== NEW: Using DataService.InitialLoadAsync with pagination support ===");
                        _logger.LogInformation("DataService automatically detects local vs cloud mode and handles pagination");
                        _logger.LogInformation("Cloud mode: Uses proxy endpoints with 'value' and '@odata.nextLink' for automatic pagination");
                        _logger.LogInformation("Local mode: Uses direct database loading");
                        
                        // Must finish before the backup and view model setup below, since the view
                        // models initialise from the loaded data.
                        await dataService.InitialLoadAsync();
                        // In cloud mode the views bind the remote proxy's collections: load them
                        // from the server (a failure leads to the cloud dialog below).
                        if (Configuration?.IsRemoteDataAccess == true)
                        {
                            await _serviceProvider.GetRequiredService<GTP.UI.Services.Proxy.IDataServiceProxy>().LoadDataAsync();
                        }
                        
                        // Logged only when InitialLoadAsync completes without throwing.
                        _logger.LogInformation("Application data loaded successfully via DataService");
                        _logger.LogInformation("✅ DataService InitialLoadAsync completed with automatic pagination support");
                    }
                    catch (Exception ex) when (Configuration?.IsRemoteDataAccess == true)
                    {
                        // Logs the load exception before the fallback dialog opens.
                        _logger.LogWarning(ex, "Cloud service unavailable, showing fallback dialog");
                        
                        // Get appropriate logger for dialog
                        ILogger<CloudServiceUnavailableDialog> logger;
                        // Tries the typed logger from the container first and then a
                        // factory-created one, so the dialog always receives a logger.
                        try
                        {
                            // GetService returns null when the typed logger is not registered,
                            // which moves on to the ILoggerFactory route.
                            logger = _serviceProvider.GetService<ILogger<CloudServiceUnavailableDialog>>() 
                                     ?? _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<CloudServiceUnavailableDialog>();
                        }
                        catch
                        {
                            // NEVER fallback to NullLogger - log to file at minimum
                            logger = _serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<CloudServiceUnavailableDialog>();
                        }
                        
                        // Show cloud unavailable dialog at application startup
                        var dialogResult = new CloudServiceUnavailableDialog(_configurationService, logger)
                        {
                            Owner = this
                        }.ShowDialog();
                        
                        // Any result other than true, including null when the dialog is closed
                        // without a result, shuts the application down and stops this handler.
                        if (dialogResult != true)
                        {
                            // Logged before Shutdown, which ends the application instead of
                            // continuing the startup chain.
                            _logger.LogInformation("Cloud service dialog was cancelled, shutting down application");
                            // Application.Current is accessed null-safely, and the return below
                            // ends this handler, so no backup or view model setup runs after a
                            // shutdown request.
                            System.Windows.Application.Current?.Shutdown();
                            // Leaves the handler; the finally block still logs.
                            return;
                        }
                        else
                        {
                            // A true result continues to the backup and view model setup after a
                            // failed load, with whatever data the service holds.
                            _logger.LogWarning("Unexpected dialog result - continuing with initialization");
                        }
                    }
                }
                else
                {
                    // Logs at error level before throwing.
                    _logger.LogError("DataService not available - this should never happen!");
                    // Thrown into the outer catch, which shows the error dialog; the backup and
                    // view models are skipped.
                    throw new InvalidOperationException("DataService is not registered in DI container");
                }

                _logger.LogInformation("Creating automatic backup");
                // Runs after the data load and before the view models; CreateAutomaticBackup never
                // throws, so a failed backup does not block the tabs.
                await CreateAutomaticBackup();

                _logger.LogInformation("Initializing ViewModels");
                // Wires every tab's view model; until this work finishes, _isInitialStartup is
                // still true.
                await InitializeViewModelsAsync();
                _logger.LogInformation("ViewModels initialized successfully");
                
                // The last entry of a normal startup; it is not reached after a shutdown request
                // or an exception.
                _logger.LogInformation("=== MainWindow Post-Startup Process Completed Successfully ===");
            }
            catch (Exception ex)
            {
                // Catches anything not handled by the steps above, including a local-mode load
                // failure and a missing IDataService.
                _logger.LogError(ex, "Error during application startup in Window_ContentRendered");
                // Show error to user on UI thread
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Shows the message and the current log file path so the user can find
                    // details. Dispatcher.Invoke runs the dialog on the UI thread.
                    DialogService.ShowError($"Ein Fehler trat beim Starten der Anwendung auf:\n{ex.Message}\n\nLog-Datei: {LoggingService.GetCurrentLogFile()}", "Fehler");
                });
            }
            finally
            {
                // Runs on every exit path, including the early return after a shutdown request.
                _logger.LogDebug("Window_ContentRendered finally block executed");
            }
        }

        /// <summary>
        /// Runs all view model setup as one dispatcher operation at DataBind priority. For each tab
        /// it resolves the view model, sets it as the view's DataContext, subscribes to
        /// TabSwitchAllowedChanged and, for most tabs, awaits InitializeAsync. The 50 ms delays
        /// between tabs give the dispatcher room to process rendering and input between setups.
        /// </summary>
        private async Task InitializeViewModelsAsync()
        {
            #region Init ViewModels

            // The lambda runs on the UI thread, so DataContext assignments and control access
            // below need no further marshalling.
            await await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Initialize StudentView
                await Task.Delay(50);
                // Resolved from the container; the same instance is later found again through
                // StudentView.DataContext by the tab handlers and OnClosed.
                var StudentViewModel = _serviceProvider.GetRequiredService<StudentViewModel>();
                // Set before InitializeAsync, so the view is bound to the view model while its
                // data arrives.
                StudentView.DataContext = StudentViewModel;
                // Subscribed before InitializeAsync, so a tab lock raised during initialisation
                // already reaches OnTabSwitchAllowedChanged.
                StudentViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;
                // Each InitializeAsync is awaited, so the tabs initialise one after another, never
                // in parallel.
                await StudentViewModel.InitializeAsync();

                // Initialize TeacherView
                await Task.Delay(50);
                // Same pattern as the student tab: resolve, bind, subscribe, then initialise.
                var teacherViewModel = _serviceProvider.GetRequiredService<TeacherViewModel>();
                TeacherView.DataContext = teacherViewModel;
                teacherViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;
                await teacherViewModel.InitializeAsync();

                // Initialize SchoolClassView
                await Task.Delay(50);
                // Same pattern as the student tab, for the class tab.
                var schoolClassViewModel = _serviceProvider.GetRequiredService<SchoolClassViewModel>();
                SchoolClassView.DataContext = schoolClassViewModel;
                schoolClassViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;
                await schoolClassViewModel.InitializeAsync();

                // Initialize OfferingView
                await Task.Delay(50);
                // Same pattern; this instance is also passed to SetupChatBotEventHandlers below.
                var offeringViewModel = _serviceProvider.GetRequiredService<OfferingViewModel>();
                OfferingView.DataContext = offeringViewModel;
                offeringViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;
                await offeringViewModel.InitializeAsync();

                // Initialize AdHocOfferingView
                await Task.Delay(50);
                // Same pattern, for the day offerings tab.
                var adHocOfferingViewModel = _serviceProvider.GetRequiredService<AdHocOfferingViewModel>();
                AdHocOfferingView.DataContext = adHocOfferingViewModel;
                adHocOfferingViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;
                await adHocOfferingViewModel.InitializeAsync();

                // Initialize AttendanceView
                await Task.Delay(50);
                // Same pattern, for the attendance tab; this view model's IsLoading is read by
                // IsViewCurrentlyLoading.
                var attendanceViewModel = _serviceProvider.GetRequiredService<AttendanceViewModel>();
                AttendanceView.DataContext = attendanceViewModel;
                attendanceViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;
                await attendanceViewModel.InitializeAsync();

                // Initialize BackupView
                await Task.Delay(50);
                // Bound and subscribed, but no InitializeAsync call is made for this view model
                // here.
                var backupViewModel = _serviceProvider.GetRequiredService<BackupViewModel>();
                BackupView.DataContext = backupViewModel;
                backupViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;

                // Initialize ReportView
                await Task.Delay(50);
                // Bound, subscribed and initialised; this is the last tab with an InitializeAsync
                // call here.
                var reportViewModel = _serviceProvider.GetRequiredService<ReportViewModel>();
                ReportView.DataContext = reportViewModel;
                reportViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;
                await reportViewModel.InitializeAsync();

                // Initialize AdministrationView
                await Task.Delay(50);
                // Bound and subscribed only, like the backup tab.
                var administrationViewModel = _serviceProvider.GetRequiredService<AdministrationViewModel>();
                AdministrationView.DataContext = administrationViewModel;
                administrationViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;

                // Initialize TemplatesView
                await Task.Delay(50);
                // Bound and subscribed only.
                var templatesViewModel = _serviceProvider.GetRequiredService<TemplatesViewModel>();
                TemplatesView.DataContext = templatesViewModel;
                templatesViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;

                // Initialize HelpView
                await Task.Delay(50);
                // The help view model gets a DataContext but no TabSwitchAllowedChanged
                // subscription; NavigateToHelp later finds it through HelpView.DataContext.
                var helpViewModel = _serviceProvider.GetRequiredService<SimpleVideoHelpViewModel>();
                HelpView.DataContext = helpViewModel;

                // Initialize AboutView
                await Task.Delay(50);
                // Bound and subscribed; RefreshLicenseStatus later reaches it through
                // AboutView.DataContext to reload licence details.
                var aboutViewModel = _serviceProvider.GetRequiredService<AboutViewModel>();
                AboutView.DataContext = aboutViewModel;
                aboutViewModel.TabSwitchAllowedChanged += OnTabSwitchAllowedChanged;

                // The selection handlers are attached only when the chatbot tab is enabled, so
                // with it off, selection changes never touch the chatbot.
                if (ShowChatBotTab)
                {
                    _logger.LogInformation("ChatBot ist aktiviert - ChatBot view is ready for initialization");
                    
                    // Setup event handlers for context updates
                    SetupChatBotEventHandlers(StudentViewModel, teacherViewModel, schoolClassViewModel, offeringViewModel);
                }
                else
                {
                    // Logged when the chatbot is off; the chatbot view gets no context handlers.
                    _logger.LogInformation("ChatBot ist deaktiviert - Überspringe ChatBot-Initialisierung");
                }

                // Mark initial startup as complete - tab loading indicators will now be shown
                _isInitialStartup = false;
                // From here on, PreviewSelectionChanged shows the loading overlay. Tab switches
                // made during setup never showed it, because the flag was still true.
                _logger.LogDebug("Initial startup complete - tab loading indicators now enabled");
            }, System.Windows.Threading.DispatcherPriority.DataBind);

            #endregion

        }

        /// <summary>
        /// Shows the overlay before the new tab's content is built. Two empty Render-priority
        /// dispatcher operations and a 50 ms delay give WPF time to paint the overlay and start its
        /// animation. A background task then hides it about 300 ms later, so it stays up at least
        /// about 350 ms whatever the view does.
        /// </summary>
        private async void RadTabControl_PreviewSelectionChanged(object sender, RadSelectionChangedEventArgs e)
        {
            // As an async void handler, its exceptions are caught here and the overlay is hidden,
            // so a failure cannot leave the overlay on screen.
            try
            {
                // Skip loading indicator during initial startup
                if (_isInitialStartup)
                    return;
                    
                // Ignores selection changes that are not exactly one RadTabItem, such as
                // selections bubbling up from controls inside a tab.
                if (e.AddedItems.Count != 1 || e.AddedItems[0] is not RadTabItem)
                    return;

                // Safe to cast after the type check above.
                var selectedTab = e.AddedItems[0] as RadTabItem;
                // The display text comes from GetTabDisplayName, not from the tab's Header, so
                // both must be kept in step.
                var tabName = GetTabDisplayName(selectedTab);
                
                // Check if the view is already loading to avoid duplicate indicators
                if (!IsViewCurrentlyLoading(selectedTab))
                {
                    // Show loading indicator immediately since the view will take time to load
                    ShowTabLoadingIndicator(tabName);
                    
                    // Let the UI render the loading indicator first
                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    // Each awaited empty operation at Render priority returns only after the
                    // dispatcher has reached render work, so the overlay has been drawn at least
                    // once.
                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    
                    // Force another small delay to ensure spinner animation is visible
                    await Task.Delay(50);
                    
                    // Hide the loading indicator after a reasonable delay for view initialization
                    // This handles cases where views don't have async loading
                    _ = Task.Run(async () =>
                    {
                        // Runs on the thread pool; Dispatcher.InvokeAsync sends the hide back to
                        // the UI thread, because the overlay can only be changed there.
                        await Task.Delay(300); // Give the view time to load
                        await Dispatcher.InvokeAsync(() =>
                        {
                            // Hides the overlay unconditionally, even if a second tab switch has
                            // shown it again in the meantime.
                            HideTabLoadingIndicator();
                        });
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RadTabControl_PreviewSelectionChanged");
                // Ensures an exception after ShowTabLoadingIndicator does not leave the overlay
                // blocking the window.
                HideTabLoadingIndicator();
            }
        }

        /// <summary>
        /// Runs after the selection has changed. It resets the cursor and keyboard focus, then
        /// clears the entered tab's search filter and updates the chatbot context. The overlay
        /// itself is left to the preview handler's delayed hide.
        /// </summary>
        private async void RadTabControl_SelectionChanged(object sender, RadSelectionChangedEventArgs e)
        {
            // Errors are logged only; the finally below still resets the cursor.
            try
            {
                // Same guard as the preview handler: only a single RadTabItem counts as a tab
                // change.
                if (e.AddedItems.Count != 1 || e.AddedItems[0] is not RadTabItem)
                    return;

                var selectedTab = e.AddedItems[0] as RadTabItem;
                // Logs the tab's x:Name, which is the key used by all switch statements in this
                // window.
                _logger.LogDebug("Tab changed to: {TabName}", selectedTab.Name);
                
                // Clear any stuck cursor states
                Mouse.OverrideCursor = null;
                // Clearing keyboard focus moves focus away from any control in the tab being left.
                Keyboard.ClearFocus();
                
                // Clear search filters when switching tabs to prevent stale filtered data
                await Dispatcher.InvokeAsync(() =>
                {
                    // Queued on the dispatcher and awaited, so the filter reset runs after the
                    // selection change has been processed.
                    ClearSearchFiltersOnTabSwitch(selectedTab);
                });
                
                // The loading indicator will be hidden by the preview handler after a delay
                
            }
            catch (Exception ex)
            {
                // Logs any exception from the cursor, focus or filter steps.
                _logger.LogError(ex, "Error in RadTabControl_SelectionChanged");
            }
            finally
            {
                // Ensure cursor is reset
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Keys on the tab's x:Name from the XAML; renaming a tab there means updating this switch,
        /// GetTabDisplayName and ClearSearchFiltersOnTabSwitch. Tabs without an arm, or whose
        /// DataContext is not yet the expected view model, count as not loading, so the overlay is
        /// shown. Any exception also returns false.
        /// </summary>
        private bool IsViewCurrentlyLoading(RadTabItem selectedTab)
        {
            try
            {
                return selectedTab.Name switch
                {
                    "StudentsTabItem" => StudentView.DataContext is StudentViewModel studentVm && studentVm.IsLoading,
                    "TeachersTab" => TeacherView.DataContext is TeacherViewModel teacherVm && teacherVm.IsLoading,
                    "ClassesTabs" => SchoolClassView.DataContext is SchoolClassViewModel classVm && classVm.IsLoading,
                    "OfferingsTab" => OfferingView.DataContext is OfferingViewModel offeringVm && offeringVm.IsLoading,
                    "AdHocOfferingsTab" => AdHocOfferingView.DataContext is AdHocOfferingViewModel adHocVm && adHocVm.IsLoading,
                    "AttendanceTab" => AttendanceView.DataContext is AttendanceViewModel attendanceVm && attendanceVm.IsLoading,
                    "Reports" => ReportView.DataContext is ReportViewModel reportVm && reportVm.IsLoading,
                    _ => false
                };
            }
            catch
            {
                // Returning false here means the overlay is shown when the check fails.
                return false;
            }
        }

        /// <summary>
        /// Mirrors the XAML headers, keyed by x:Name. HelpTab has no arm, so switching to it falls
        /// to the default and the overlay reads "Lade Daten...".
        /// </summary>
        private string GetTabDisplayName(RadTabItem tabItem)
        {
            return tabItem.Name switch
            {
                "StudentsTabItem" => "Kinder",
                "TeachersTab" => "Lehrkräfte", 
                "ClassesTabs" => "Klassen",
                "OfferingsTab" => "Angebote",
                "AdHocOfferingsTab" => "Tagesangebote",
                "AttendanceTab" => "Anwesenheiten",
                "Reports" => "Berichte",
                "AdministrationTab" => "Administration",
                "VorlagenTab" => "Vorlagen",
                "BackupTab" => "Datenmanagement",
                "ChatBotTab" => "Plani",
                "AboutTab" => "Über",
                _ => "Daten"
            };
        }

        /// <summary>
        /// Example: tabName "Kinder" produces "Lade Kinder...". The overlay is a translucent Border
        /// above the tab control, so while visible it also covers the tabs.
        /// </summary>
        private void ShowTabLoadingIndicator(string tabName)
        {
            TabLoadingText.Text = $"Lade {tabName}...";
            TabLoadingOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Collapsed rather than hidden, so the overlay takes no space and does not block clicks on
        /// the tabs below.
        /// </summary>
        private void HideTabLoadingIndicator()
        {
            TabLoadingOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Resets the filter of the tab being entered, not the one being left, and, when the
        /// chatbot is enabled, tells the chatbot which view is now shown. AttendanceTab clears its
        /// filter without a context update; AdHocOfferingsTab and HelpTab have no case and do
        /// nothing.
        /// </summary>
        private void ClearSearchFiltersOnTabSwitch(RadTabItem selectedTab)
        {
            try
            {
                // Clear search text for each ViewModel when switching tabs
                switch (selectedTab.Name)
                {
                    // Each case uses the x:Name of a tab from the XAML.
                    case "TeachersTab":
                        // The type check skips tabs whose view model has not been set yet, for
                        // example during startup.
                        if (TeacherView.DataContext is TeacherViewModel teacherVm)
                        {
                            // Setting SearchText to empty is the reset used for teacher, class,
                            // offering and attendance views.
                            teacherVm.SearchText = string.Empty;
                        }
                        // UpdateChatBotContext checks the same flag itself, so this guard only
                        // skips the call.
                        if (ShowChatBotTab) UpdateChatBotContext(currentView: "Teachers");
                        break;
                        
                    case "ClassesTabs":
                        if (SchoolClassView.DataContext is SchoolClassViewModel classVm)
                        {
                            // Same reset as the teacher tab.
                            classVm.SearchText = string.Empty;
                        }
                        // The view names passed here are the values the chatbot receives as
                        // currentView.
                        if (ShowChatBotTab) UpdateChatBotContext(currentView: "Classes");
                        break;
                        
                    case "OfferingsTab":
                        if (OfferingView.DataContext is OfferingViewModel offeringVm)
                        {
                            // Same reset as the teacher tab.
                            offeringVm.SearchText = string.Empty;
                        }
                        if (ShowChatBotTab) UpdateChatBotContext(currentView: "Offerings");
                        break;
                        
                    case "StudentsTabItem":
                        if (StudentView.DataContext is StudentViewModel studentVm)
                        {
                            // Students view uses SearchText binding that's cleared by RemoveFilter command
                            studentVm.RemoveFilterCommand?.Execute(null);
                        }
                        if (ShowChatBotTab) UpdateChatBotContext(currentView: "Students");
                        break;
                        
                    case "AttendanceTab":
                        if (AttendanceView.DataContext is AttendanceViewModel attendanceVm)
                        {
                            // The attendance tab resets its filter but sends no chatbot context.
                            attendanceVm.SearchText = string.Empty;
                        }
                        break;

                    case "Reports":
                        // Tabs from here on have no filter to reset and only update the chatbot
                        // context.
                        if (ShowChatBotTab) UpdateChatBotContext(currentView: "Reports");
                        break;

                    case "AdministrationTab":
                        if (ShowChatBotTab) UpdateChatBotContext(currentView: "Administration");
                        break;

                    case "VorlagenTab":
                        if (ShowChatBotTab) UpdateChatBotContext(currentView: "Templates");
                        break;

                    case "BackupTab":
                        if (ShowChatBotTab) UpdateChatBotContext(currentView: "Backup");
                        break;

                    case "ChatBotTab":
                        if (ShowChatBotTab) UpdateChatBotContext(currentView: "ChatBot");
                        break;
                        
                    case "AboutTab":
                        if (ShowChatBotTab) UpdateChatBotContext(currentView: "About");
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged only; the tab switch itself has already taken place.
                _logger.LogError(ex, "Error clearing search filters on tab switch");
            }
        }

        /// <summary>
        /// Sets up event handlers to automatically update ChatBot context when selections change
        /// </summary>
        private void SetupChatBotEventHandlers(StudentViewModel studentViewModel, TeacherViewModel teacherViewModel, SchoolClassViewModel schoolClassViewModel, OfferingViewModel offeringViewModel)
        {
            // Each handler listens for one selection property and passes only that id;
            // UpdateChatBotContext fills the other ids from the current selections. The handlers
            // are lambdas, so they cannot be unsubscribed by name later.
            try
            {
                // The outer caller checks the same flag, so this is a second guard.
                if (ShowChatBotTab)
                {
                    // Monitor student selection changes
                    studentViewModel.PropertyChanged += (sender, e) =>
                    {
                        // Other property changes on the view model are ignored.
                        if (e.PropertyName == nameof(StudentViewModel.SelectedStudent))
                        {
                            // If the selection is cleared, the null id makes UpdateChatBotContext
                            // look the selection up again, which then also yields null.
                            UpdateChatBotContext(studentId: studentViewModel.SelectedStudent?.Id);
                        }
                    };

                    // Monitor teacher selection changes
                    teacherViewModel.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(TeacherViewModel.SelectedTeacher))
                        {
                            // Same pattern for the teacher selection.
                            UpdateChatBotContext(teacherId: teacherViewModel.SelectedTeacher?.Id);
                        }
                    };

                    // Monitor school class selection changes
                    schoolClassViewModel.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(SchoolClassViewModel.SelectedSchoolClass))
                        {
                            // Same pattern for the class selection.
                            UpdateChatBotContext(classId: schoolClassViewModel.SelectedSchoolClass?.Id);
                        }
                    };

                    // Monitor offering selection changes
                    offeringViewModel.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == nameof(OfferingViewModel.SelectedOffering))
                        {
                            // Same pattern for the offering selection.
                            UpdateChatBotContext(offeringId: offeringViewModel.SelectedOffering?.Id);
                        }
                    };
                }

                // Logged even when the flag was false and no handlers were attached.
                _logger.LogInformation("ChatBot event handlers setup completed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting up ChatBot event handlers");
            }
        }

        /// <summary>
        /// Updates ChatBot context with current application state
        /// </summary>
        private void UpdateChatBotContext(int? studentId = null, int? offeringId = null, 
            int? classId = null, int? teacherId = null, string? currentView = null)
        {
            // Every id that is not passed in is read from the current selection of its view model,
            // so each call sends a full snapshot. For example, a teacher selection change passes
            // teacherId 7, and the student, offering and class ids come from their views.
            // currentView stays null for selection-driven calls.
            try
            {
                // Returns early when the chatbot is disabled, so callers may call this method
                // without checking.
                if (!ShowChatBotTab)
                {
                    _logger.LogDebug("ChatBot ist deaktiviert - Überspringe Kontext-Update");
                    return;
                }

                // Try to get current IDs from ViewModels if not provided
                if (!studentId.HasValue)
                {
                    // The DataContext can be something other than this view model type before
                    // startup wiring; the null-conditional chain then yields null.
                    var studentVm = StudentView.DataContext as StudentViewModel;
                    studentId = studentVm?.SelectedStudent?.Id;
                }

                if (!offeringId.HasValue)
                {
                    var offeringVm = OfferingView.DataContext as OfferingViewModel;
                    offeringId = offeringVm?.SelectedOffering?.Id;
                }

                if (!classId.HasValue)
                {
                    var classVm = SchoolClassView.DataContext as SchoolClassViewModel;
                    classId = classVm?.SelectedSchoolClass?.Id;
                }

                if (!teacherId.HasValue)
                {
                    var teacherVm = TeacherView.DataContext as TeacherViewModel;
                    teacherId = teacherVm?.SelectedTeacher?.Id;
                }

                // Logs the full snapshot after all the lookups.
                _logger.LogDebug("Context update: Student={StudentId}, Offering={OfferingId}, Class={ClassId}, Teacher={TeacherId}, View={CurrentView}",
                    studentId, offeringId, classId, teacherId, currentView);

                // Update ChatBotViewModel context via service
                var chatBotViewModel = _serviceProvider.GetService<ChatBotViewModel>();
                if (chatBotViewModel != null)
                {
                    // Sends the full snapshot to the chatbot view model.
                    chatBotViewModel.UpdateContext(studentId, offeringId, classId, teacherId, currentView);
                }
                else
                {
                    _logger.LogDebug("ChatBotViewModel nicht registriert - Überspringe Kontext-Update");
                }
            }
            catch (Exception ex)
            {
                // Logged only, so a chatbot failure never interrupts a tab switch or a selection
                // change.
                _logger.LogError(ex, "Error updating ChatBot context");
            }
        }

        /// <summary>
        /// A block event disables every tab except the selected one and records the blocking view
        /// model. An allow event re-enables all tabs only when it comes from that same instance.
        /// Trace: A blocks, so the others are disabled and the blocker is A; B allows, which is
        /// ignored; A allows, so all tabs are enabled and the blocker is null. A block from B while
        /// A blocks replaces A as the blocker.
        /// </summary>
        private void OnTabSwitchAllowedChanged(object? sender, TabSwitchAllowedChangedEventArgs e)
        {
            try
            {
                // CanSwitchTabs false means a view model asks for other tabs to be locked.
                if (!e.CanSwitchTabs)
                {
                    // Tab switching is being blocked - disable all tabs except active ones
                    _currentTabSwitchBlockingViewModel = e.SourceViewModel;
                    // The reason text comes from the event arguments and is only logged.
                    _logger.LogDebug("Tab switching blocked by {ViewModel}: {Reason}", 
                        e.SourceViewModel?.GetType().Name, e.Reason);

                    // Disable all tabs except the currently selected one
                    var selectedItem = RadTabControl.SelectedItem as RadTabItem;
                    // Iterates RadTabControl.Items, which holds the RadTabItem elements declared
                    // in the XAML.
                    foreach (RadTabItem tab in RadTabControl.Items)
                    {
                        if (tab != selectedItem)
                        {
                            // Only tabs other than the selected one are disabled, so the current
                            // tab stays usable.
                            tab.IsEnabled = false;
                        }
                    }
                }
                else if (_currentTabSwitchBlockingViewModel == e.SourceViewModel)
                {
                    // Tab switching is being allowed again by the same view model that blocked it
                    _currentTabSwitchBlockingViewModel = null;
                    // Logged only when the allow event comes from the recorded blocker.
                    _logger.LogDebug("Tab switching allowed again by {ViewModel}", e.SourceViewModel?.GetType().Name);

                    // Re-enable all tabs
                    foreach (RadTabItem tab in RadTabControl.Items)
                    {
                        // Every tab is enabled again, including any that were disabled for other
                        // reasons.
                        tab.IsEnabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged only; the tabs keep whatever enabled state they had reached.
                _logger.LogError(ex, "Error handling tab switch allowed changed event");
            }
        }

        /// <summary>
        /// Shows the WebDAV notice at most once per startup, and never again once the user has
        /// ticked the do-not-show option. The check uses the normalised database path and the
        /// IsWebDavPath extension. A failure anywhere only logs a warning and lets the startup
        /// continue.
        /// </summary>
        private void ShowWebDavInfoDialogIfNeeded()
        {
            try
            {
                // Check if dialog is suppressed by user
                if (_configurationService.Configuration.SuppressWebDavInfoDialog)
                {
                    // The suppression flag is read first, so no path check runs once the notice is
                    // turned off.
                    return;
                }

                // The nullable path is passed to IsWebDavPath, which decides whether the notice
                // applies; a non-WebDAV path returns at once.
                string? databasePath = _configurationService.Configuration.DatabasePathNormalized;
                if (!databasePath.IsWebDavPath(_logger))
                {
                    return;
                }

                // Logs the path that triggered the notice.
                _logger.LogInformation("Datenbank liegt auf WebDAV-Laufwerk - zeige Hinweis-Dialog ({DatabasePath})", databasePath);

                var dialog = new GTP.DialogWindows.WebDavInfoDialog
                {
                    Owner = this
                };
                // Modal, so Window_ContentRendered does not continue until the dialog is closed.
                dialog.ShowDialog();

                // The choice is read after the dialog closes, whatever way it was closed.
                if (dialog.DoNotShowAgain)
                {
                    _configurationService.Configuration.SuppressWebDavInfoDialog = true;
                    // Saved right away, so the choice persists even if the startup fails later.
                    _configurationService.SaveConfiguration();
                    _logger.LogInformation("WebDAV-Hinweis-Dialog dauerhaft ausgeblendet (SuppressWebDavInfoDialog=true)");
                }
            }
            catch (Exception ex)
            {
                // Logged as a warning; the startup continues.
                _logger.LogWarning(ex, "WebDAV-Hinweis-Dialog konnte nicht angezeigt werden");
            }
        }

        /// <summary>
        /// Any backup failure is logged as a warning and swallowed, so the caller always continues
        /// to the view model setup.
        /// </summary>
        private async Task CreateAutomaticBackup()
        {
            try
            {
                // Create automatic backup without showing warning messages
                // This runs in the background without disrupting the user
                await _backupService.CreateAutomaticBackupAsync();
                
                // Logged only after CreateAutomaticBackupAsync completes without throwing.
                _logger.LogInformation("Automatic backup created successfully");
            }
            catch (Exception ex)
            {
                // No dialog is shown, so a failed backup is visible only in the log.
                _logger.LogWarning(ex, "Error creating automatic backup");
                // Silent failure - no message box shown to avoid interrupting user workflow
            }
        }
        
        /// <summary>
        /// Updates the window title to include license information
        /// </summary>
        private void UpdateWindowTitle()
        {
            // A licence counts as evaluation when its owner text contains "Evaluierung"; the
            // remaining days then come from LicenceTester. Example: 12 remaining days gives
            // "APP_TITLE - TESTVERSION (12 Tage verbleibend)"; owner "X" gives "APP_TITLE -
            // Lizenziert für X". No licence gives the plain title.
            try
            {
                if (LicenceInformation != null)
                {
                    // Check if this is an evaluation license
                    if (LicenceInformation.LicenceOwner?.Contains("Evaluierung") == true)
                    {
                        // Calculate remaining days and add (TESTVERSION) prefix
                        var daysRemaining = LicenceTester.GetEvaluationRemainingDays(_serviceProvider);
                        // The day count is inserted exactly as returned by
                        // GetEvaluationRemainingDays.
                        this.Title = $"{Consts.APP_TITLE} - TESTVERSION ({daysRemaining} Tage verbleibend)";
                    }
                    else
                    {
                        // Regular license
                        this.Title = $"{Consts.APP_TITLE} - Lizenziert für {LicenceInformation.LicenceOwner}";
                    }
                }
                else
                {
                    // Same title as set in the constructor.
                    this.Title = Consts.APP_TITLE;
                }
            }
            catch (Exception ex)
            {
                // Logged, then the plain title is set, so a failure never leaves a partial title.
                _logger.LogError(ex, "Error updating window title");
                // Fallback to default title
                this.Title = Consts.APP_TITLE;
            }
        }
        
        
        /// <summary>
        /// Refreshes database status for header display
        /// </summary>
        public void RefreshDatabaseStatus()
        {
            // Trigger property changes to update UI bindings
            OnPropertyChanged(nameof(DatabaseStatusText));
            // The three status properties are computed from Configuration on every read, so
            // raising PropertyChanged is enough for bindings to show a changed connection.
            OnPropertyChanged(nameof(DatabaseStatusColor));
            // Raised after text and colour, so all three update together.
            OnPropertyChanged(nameof(DatabaseStatusIcon));
        }
        
        /// <summary>
        /// Refreshes license status after manual license entry
        /// </summary>
        public void RefreshLicenseStatus()
        {
            // Rereads the stored licence key and adopts it only if it is still valid now. An empty
            // key, a failing read or an expired key keeps the previous LicenceInformation. It then
            // updates the owner, the title and the About view, and stops evaluation notifications
            // when the licence changed from evaluation to regular.
            try
            {
                // Logs the start of the refresh.
                _logger.LogInformation("Refreshing license status after manual license entry");
                
                // Store original license info to check for license changes
                var originalLicense = LicenceInformation;
                
                // Re-evaluate license from configuration
                if (!string.IsNullOrEmpty(_configurationService.Configuration.LicenceKey))
                {
                    // A key that cannot be read keeps the previous licence; the refresh still
                    // continues.
                    try
                    {
                        // Reads the key text from the configuration as the start-up check does, so
                        // the evaluation licence ("EVALUATION_LICENSE") is adopted too; null when
                        // the key is unreadable or ValidUntil lies at or before now.
                        var newLicenseInfo = LicenceTester.ReadLicence(_configurationService.Configuration.LicenceKey,
                            _serviceProvider.GetService<IEvaluationLicenseService>());
                        if (newLicenseInfo != null)
                        {
                            // Only this line replaces the licence information in this method.
                            LicenceInformation = newLicenseInfo;
                            _logger.LogInformation("New license loaded: {Owner}, valid until {ValidUntil}", 
                                newLicenseInfo.LicenceOwner, newLicenseInfo.ValidUntil);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged as a warning; the previous licence stays in place.
                        _logger.LogWarning(ex, "Failed to reload license after manual entry");
                    }
                }
                
                // Update configuration license owner if available from license information
                if (LicenceInformation != null && !string.IsNullOrEmpty(LicenceInformation.LicenceOwner))
                {
                    // Copies the owner only when it is non-empty, as at startup.
                    Configuration.LicenceOwner = LicenceInformation.LicenceOwner;
                }
                
                // Update window title
                UpdateWindowTitle();
                
                // Refresh AboutView to show updated license information
                var aboutViewModel = AboutView?.DataContext as AboutViewModel;
                // Does nothing when the About view model has not been set yet.
                aboutViewModel?.RefreshLicenseInfo();
                
                // CRITICAL: Stop evaluation notification service if transitioning from evaluation to regular license
                var wasEvaluation = originalLicense?.LicenceOwner?.Contains("Evaluierung") == true;
                // Uses the same "Evaluierung" text test as UpdateWindowTitle.
                var isNowEvaluation = LicenceInformation?.LicenceOwner?.Contains("Evaluierung") == true;
                
                // Only a change from evaluation to regular stops the service; nothing here starts
                // it for the opposite change.
                if (wasEvaluation && !isNowEvaluation)
                {
                    _logger.LogInformation("Switched from evaluation to regular license, stopping notification service");
                    // Called null-safely, and only on that change.
                    _evaluationNotificationService?.StopNotificationService();
                }
                
                // Logged when the refresh ends without an exception.
                _logger.LogInformation("License status refresh completed");
            }
            catch (Exception ex)
            {
                // Logged only; the window keeps its previous licence state.
                _logger.LogError(ex, "Error refreshing license status");
            }
        }
        
        /// <summary>
        /// Checks for marketing notifications to show at startup
        /// </summary>
        private async Task CheckForMarketingNotificationsAsync()
        {
            // Called from a thread pool task at startup. The check runs off the UI thread, and
            // only showing the dialog is sent to the dispatcher with BeginInvoke, which is not
            // awaited. A network failure is logged at information level, other failures as
            // warnings; nothing is thrown.
            try
            {
                // Logs the start of the check.
                _logger.LogInformation("Starting marketing notification check");

                // Check if notification services are available via NotificationChecker
                if (_notificationChecker == null)
                {
                    // Returns quietly when no checker is present.
                    _logger.LogWarning("NotificationChecker service not available - marketing notifications disabled");
                    return;
                }

                // Returns null when there is nothing to show, which leads to the else branch.
                var notification = await _notificationChecker.GetNotificationForStartupAsync();

                if (notification != null)
                {
                    // Logs the found notification's title.
                    _logger.LogInformation("Marketing notification found: {Title}", notification.Title);

                    // Show notification dialog on UI thread
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Runs on the UI thread with this window as owner and the checker
                            // passed along.
                            GTP.DialogWindows.MarketingNotificationDialog.ShowMarketingDialog(notification, _notificationChecker, this);
                            // Logged after the dialog call returns.
                            _logger.LogInformation("Marketing notification dialog shown successfully");
                        }
                        catch (Exception ex)
                        {
                            // Errors while showing the dialog are caught inside the dispatched
                            // action, because the outer try has already ended by then.
                            _logger.LogError(ex, "Error showing marketing notification dialog");
                        }
                    }));
                }
                else
                {
                    // Logs that no notification was found.
                    _logger.LogInformation("No marketing notifications available at startup");
                }

                // Logged whether or not a dialog was queued.
                _logger.LogInformation("Marketing notification check completed successfully");
            }
            catch (System.Net.Http.HttpRequestException httpEx)
            {
                // Likely no internet connection or server unreachable
                _logger.LogInformation("No internet connection or server unreachable for marketing notifications: {Message}", httpEx.Message);
            }
            catch (Exception ex)
            {
                // Logged as a warning; startup is not affected.
                _logger.LogWarning(ex, "Error during marketing notification check - continuing without notifications");
            }
        }
        
        /// <summary>
        /// Navigate to help view when welcome dialog requests it
        /// </summary>
        public void NavigateToHelp(bool openHandbook = false)
        {
            // Setting SelectedItem raises the tab control's selection events, so the overlay and
            // filter handlers run just as for a click.
            try
            {
                // Find the help tab and select it
                RadTabControl.SelectedItem = HelpTab;
                
                // If specifically requested to open handbook tab within help view
                if (openHandbook)
                {
                    // Before view model setup the DataContext is not a SimpleVideoHelpViewModel,
                    // so the handbook switch is skipped and only the tab changes.
                    if (HelpView?.DataContext is SimpleVideoHelpViewModel helpViewModel)
                    {
                        // Trigger the handbook view switch
                        helpViewModel.SwitchToHandbookCommand?.Execute(null);
                    }
                }
                
                // Logs whether the handbook was requested.
                _logger.LogInformation("Navigated to Help tab (Handbook: {OpenHandbook})", openHandbook);
            }
            catch (Exception ex)
            {
                // Logged only; the method never throws.
                _logger.LogError(ex, "Error navigating to Help tab");
            }
        }
        
        /// <summary>
        /// Navigate to templates view when requested
        /// </summary>
        public void NavigateToVorlagen()
        {
            // Selects the templates tab through the same selection path as NavigateToHelp.
            try
            {
                // Select the Vorlagen tab
                if (VorlagenTab != null)
                {
                    // Raises the same selection events as a click on the tab.
                    RadTabControl.SelectedItem = VorlagenTab;
                    // Logged only after the tab has been selected.
                    _logger.LogInformation("Navigated to Vorlagen tab");
                }
            }
            catch (Exception ex)
            {
                // Logged only; the method never throws.
                _logger.LogError(ex, "Error navigating to Vorlagen tab");
            }
        }
        
        protected override void OnSourceInitialized(EventArgs e)
        {
            // Only calls the base method; no extra setup runs here.
            base.OnSourceInitialized(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribes this window from each view model found in the views' DataContext,
            // enables all tabs and stops the evaluation notifications. base.OnClosed runs on both
            // the normal and the error path, so the Closed event is always raised.
            try
            {
                // Unsubscribe from events
                _logger.LogInformation("MainWindow closing, performing cleanup");
                
                if (StudentView.DataContext is StudentViewModel studentVm)
                {
                    // Each unsubscribe runs only when the view's DataContext has the expected
                    // type, so views never set up are skipped.
                    studentVm.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }
                
                if (TeacherView.DataContext is TeacherViewModel teacherVm)
                {
                    // Same pattern for the teacher view model.
                    teacherVm.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }
                
                if (SchoolClassView.DataContext is SchoolClassViewModel classVm)
                {
                    // Same pattern for the class view model.
                    classVm.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }
                
                if (OfferingView.DataContext is OfferingViewModel offeringVm)
                {
                    // Same pattern for the offering view model.
                    offeringVm.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }
                
                if (AdHocOfferingView.DataContext is AdHocOfferingViewModel adHocVm)
                {
                    // Same pattern for the day offering view model.
                    adHocVm.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }
                
                if (AttendanceView.DataContext is AttendanceViewModel attendanceVm)
                {
                    // Same pattern for the attendance view model.
                    attendanceVm.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }
                
                if (BackupView.DataContext is BackupViewModel backupVm)
                {
                    // Same pattern for the backup view model.
                    backupVm.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }
                
                if (ReportView.DataContext is ReportViewModel reportVm)
                {
                    // Same pattern for the report view model.
                    reportVm.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }
                
                if (AdministrationView.DataContext is AdministrationViewModel adminVm)
                {
                    // Same pattern for the administration view model.
                    adminVm.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }
                
                if (TemplatesView.DataContext is TemplatesViewModel templateVm)
                {
                    // Same pattern for the templates view model.
                    templateVm.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }
                
                if (AboutView.DataContext is AboutViewModel aboutVm)
                {
                    // Same pattern for the About view model.
                    aboutVm.TabSwitchAllowedChanged -= OnTabSwitchAllowedChanged;
                }

                // Ensure all tabs are re-enabled
                foreach (RadTabItem tab in RadTabControl.Items)
                {
                    // Clears any lock left by a view model that never sent its allow event.
                    tab.IsEnabled = true;
                }

                // Stop evaluation notification service to prevent memory leaks
                _evaluationNotificationService?.StopNotificationService();
                // StopNotificationService runs even when the service was never started in this
                // session.
                _logger.LogInformation("Evaluation notification service stopped and events unsubscribed");

                // Called last on the normal path, after all cleanup.
                base.OnClosed(e);
            }
            catch (Exception ex)
            {
                // Cleanup stops at the first failing step; base.OnClosed below still runs.
                _logger.LogError(ex, "Error during MainWindow cleanup");
                // Called on the error path too, so closing always completes.
                base.OnClosed(e);
            }
        }
    }
}
