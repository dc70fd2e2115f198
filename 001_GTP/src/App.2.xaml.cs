using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using GTP.Config;
using GTP.DialogWindows;
using GTP.Extensions;
using GTP.Gui;
using GTP.Notification.Services;
using GTP.Services;
using GTP.Services.OnlineParentApp;
using GTP.Services.AI;
using GTP.UI.Services.Proxy;
using GTP.ViewModels;
using GTP.Utils;
using GTP.Windows;
using GTPPersistence.Extensions;
using GTPPersistence.Repositories;
using GTPPersistence.Repositories.Context;
using GTPPersistence.Services;
using Microsoft.Extensions.Logging;
using GTPPersistence.Services.BackupStorage;
using Microsoft.Win32;
using Serilog;
using Serilog.Extensions.Logging;
using Telerik.Windows.Controls;
using Telerik.Windows.Input.Touch;
using Application = System.Windows.Application;
using Microsoft.Extensions.DependencyInjection;

namespace GTP;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App
{
    private IServiceProvider? _serviceProvider;
    internal static SplashScreen? _splashScreen = null;
    
    // Für Ausfall-Dialog-Koordination
    internal static bool _showDatabaseNotAccessibleDialog = false;
    internal static string _inaccessibleDatabasePath = string.Empty;
    internal static string _originalDatabasePathBeforeFallback = string.Empty;
    internal static bool _inaccessiblePathWasNetworkPath = false;
    
    // Network availability check - store result for later processing after MainWindow init
    internal static bool _showNetworkDatabaseAvailableDialog = false;
    internal static string _availableNetworkDatabasePath = string.Empty;

    /// <summary>
    /// Null until the Startup handler builds the full provider.
    /// </summary>
    public IServiceProvider? ServiceProvider => _serviceProvider;
    
    // Progress tracking
    private StartupProgressWindow? _progressWindow;
    /// <summary>
    /// Counts only the steps run while the progress window is visible.
    /// </summary>
    private int _completedSteps = 0;
    
    public App()
    {
        // Registers the legacy code pages that .NET 8 does not ship by default.
        // Encoding.GetEncoding for them throws until this has run, so it comes first.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        // Apply configured theme early (before completing InitializeComponent) to ensure
        // DynamicResources bound in XAML resolve the selected theme.
        var theme = AppTheme.Default;
        var themeMode = ThemeMode.Light;

        // Any failure while reading configuration leaves the Default theme in Light mode.
        try
        {
            // Build a tiny service provider just to read configuration for theme early.
            var services = new ServiceCollection();
            services.AddSingleton<IConfigurationService, ConfigurationService>();
            var sp = services.BuildServiceProvider();
            var cfgSvc = sp.GetRequiredService<IConfigurationService>();
            theme = cfgSvc.Configuration.SelectedTheme;
            themeMode = cfgSvc.Configuration.SelectedThemeMode;
        }
        catch
        {
            // fallback to defaults
        }

        // Configure the Telerik palette according to the selected theme BEFORE InitializeComponent
        // This ensures ThemeResources load the per-theme color overrides during XAML parsing.
        ThemeManager.ConfigureTelerikPalette(ThemeDefinitions.GetPalette(theme), themeMode);

        InitializeComponent();
        try
        {
            ThemeManager.ApplyTheme(theme, themeMode);
        }
        catch
        {
            // Used when the stored theme cannot be applied; an exception from this call is not
            // caught.
            ThemeManager.ApplyTheme(AppTheme.Default, ThemeMode.Light);
        }
    }
    
    /// <summary>
    /// Runs before the Startup handler. Each step here is wrapped so that a failure falls back to
    /// the default theme, the default message or the splash screen instead of stopping the launch.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Configure logging BEFORE base.OnStartup() to prevent logging failures
        LoggingService.ConfigureLogging(GTP.Services.LogLevel.InfoLevel);

        Log.Information("Application OnStartup called");

        // Apply theme early (before splash screen)
        GTP.Config.IConfigurationService? cfgSvc = null;
        // Kept when the configuration cannot be read.
        var startupMessage = "Ihr Einsatz macht den Unterschied!"; // Default fallback message
        try
        {
            Log.Information("Loading configuration for theme before showing progress window");
            var services = new ServiceCollection();
            services.AddSingleton<GTP.Config.IConfigurationService, GTP.Config.ConfigurationService>();
            var sp = services.BuildServiceProvider();
            cfgSvc = sp.GetRequiredService<GTP.Config.IConfigurationService>();

            Log.Information("Applying theme before progress window: {Theme}", cfgSvc.Configuration.SelectedTheme);
            GTP.Config.ThemeManager.ApplyThemeFromConfiguration(cfgSvc.Configuration);

            // Get next startup motivational message with rotation
            startupMessage = GTP.Utils.StartupMessages.GetNextMessage(cfgSvc.Configuration.StartupMessageIndex, out int nextIndex);
            Log.Information("Startup message #{Index}: {Message}", cfgSvc.Configuration.StartupMessageIndex, startupMessage);

            // Save the next index for next startup
            cfgSvc.Configuration.StartupMessageIndex = nextIndex;
            // Saving here advances the rotation even if the launch fails later on.
            cfgSvc.SaveConfiguration();

            // A bit of delay for theme to settle
            System.Threading.Thread.Sleep(100);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not load theme early, using default");
        }

        // Show the new progress window instead of traditional splash screen
        try
        {
            _progressWindow = new StartupProgressWindow();
            // Set the random startup motivational message
            _progressWindow.SetMotivationalMessage(startupMessage);
            // Show only queues rendering. The UI thread stays busy with synchronous startup until
            // the main window opens, so the empty Invoke at Loaded priority lets the queued layout
            // and render work run first.
            _progressWindow.Show();

            // Ensure the window is rendered before proceeding
            Application.Current?.Dispatcher.Invoke(() => { }, DispatcherPriority.Loaded);
            System.Threading.Thread.Sleep(200);

            Log.Information("Startup progress window displayed");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error showing startup progress window - falling back to splash screen");
            // Fallback to original splash screen if progress window fails
            try
            {
                // "GTP.png" is the resource name. Show(false, false) means no auto-close and not
                // topmost, so it stays up until it is closed before the main window opens.
                _splashScreen = new SplashScreen("GTP.png");
                _splashScreen.Show(false, false);
            }
            catch (Exception splashEx)
            {
                Log.Error(splashEx, "Error showing fallback splash screen");
            }
        }
        
        // Application.OnStartup raises the Startup event, so the handler wired in App.xaml (the
        // private OnStartup overload below) runs inside this call. Logging, the theme and the
        // progress window therefore have to be set up before it, not after.
        base.OnStartup(e);
    }
    
    private void OnStartup(object sender, StartupEventArgs e)
    {
        Log.Information("=== Application Startup Process Beginning ===");

        // This is set before any WebView2 is created, so every run uses a fresh folder. The
        // variable applies to the whole process.
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", GenerateTempFolder());
        
        try
        {
            // Initialize progress tracking
            UpdateProgress("Starte Anwendung...");
            
            // Set German culture for the application
            var germanCulture = new CultureInfo("de-DE");
            Log.Information("Setting culture to German (de-DE)");
            Thread.CurrentThread.CurrentCulture = germanCulture;
            Thread.CurrentThread.CurrentUICulture = germanCulture;
            // The default-thread settings carry de-DE to threads that have not set their own
            // culture. This includes the thread-pool threads used by the Task.Run steps below.
            CultureInfo.DefaultThreadCurrentCulture = germanCulture;
            CultureInfo.DefaultThreadCurrentUICulture = germanCulture;
            
            // Theme is now applied in App constructor before InitializeComponent
            // This method only needs to configure runtime settings
            Log.Information("Telerik theme with user settings already configured");
            
            UpdateProgress("Spracheinstellungen werden geladen");
            
            // Configure dependency injection
            Log.Information("Configuring dependency injection services");
            UpdateProgress("Lade Programmkomponenten");
            var services = new ServiceCollection();
            // Configuration is registered below through a factory. As a singleton it is resolved
            // once, so it is the object the service holds at first resolution.
            services.AddSingleton<IConfigurationService, ConfigurationService>();
            
            // Register Configuration directly from IConfigurationService
            services.AddSingleton(sp => sp.GetRequiredService<IConfigurationService>().Configuration);
            
            // Configure Serilog for Microsoft.Extensions.Logging
            services.AddLogging(builder =>
            {
                builder.AddSerilog(dispose: true);
                builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Debug);
            });

            // Register Database Path Validation Service
            services.AddTransient<IDatabasePathValidationService, DatabasePathValidationService>();
            
            UpdateProgress("Protokollierung wird vorbereitet");
            
            // This first provider is built only for configuration, logging and path validation.
            // More registrations go into the same collection afterwards, and a second provider is
            // built from it later. That second provider creates its own singletons, so nothing
            // resolved here is shared with _serviceProvider.
            var serviceProvider = services.BuildServiceProvider();
            
            // Get configuration to access database path
            var configService = serviceProvider.GetRequiredService<IConfigurationService>();
            
            Log.Information("Configuration loaded. Database path: {DatabasePath}", configService.Configuration.DatabasePathNormalized);
            Log.Information("ShowWelcome setting: {ShowWelcome}", configService.Configuration.ShowWelcome);
            
            UpdateProgress("Ihre Einstellungen werden geladen");
            
            // Theme was already applied early, no need to reapply
            Log.Information("Theme already applied early: {Theme}", configService.Configuration.SelectedTheme);
            
            UpdateProgress("Ihr Design wird angewendet");
            
            // ===== DATABASE PATH VALIDATION =====
            UpdateProgress("Prüfe Datenbankpfad");
            var databasePath = configService.Configuration.DatabasePathNormalized;
            
            if (!string.IsNullOrEmpty(databasePath))
            {
                Log.Information("Validating database path accessibility: {DatabasePath}", databasePath);
                
                // This instance is built by hand with a logger from the temporary provider. The
                // IDatabasePathValidationService registration is what
                // CheckOriginalNetworkDatabaseAvailability resolves.
                var pathValidationService = new DatabasePathValidationService(serviceProvider.GetService<ILogger<DatabasePathValidationService>>()!);
                
                if (!pathValidationService.IsDatabasePathAccessible(databasePath))
                {
                    Log.Warning("Database path is not accessible: {DatabasePath}", databasePath);
                    
                    // Switch temporarily to local fallback for this session (no persistent config change)
                    Log.Information("Switching to TEMPORARY local fallback path to enable startup");
                    // Merke dir den unzugänglichen Pfad, damit das MainWindow den Hinweise-Dialog anzeigen kann
                    _originalDatabasePathBeforeFallback = databasePath;
                    // These statics only record the situation; the flag set further down decides
                    // whether the notice is shown.
                    _inaccessibleDatabasePath = databasePath;
                    _inaccessiblePathWasNetworkPath = pathValidationService.IsNetworkPath(databasePath);
                    // DatabasePathNormalized is read again below, after this switch, both for
                    // logging and for the persistence registration.
                    configService.Configuration.UpdateDatabaseLocation(null, false); // Temporarily switch to fallback
                    configService.SaveConfiguration();
                    
                    if (_inaccessiblePathWasNetworkPath)
                    {
                        Log.Information("Temporarily switched from network path to local fallback");
                    }
                    else
                    {
                        Log.Information("Temporarily switched to local fallback database path");
                    }
                    
                    Log.Information("Temporary database path for startup: {NewPath}", configService.Configuration.DatabasePathNormalized);
                    Log.Information("Original path saved for potential restore or permanent switch: {OriginalPath}", _originalDatabasePathBeforeFallback);
                    _showDatabaseNotAccessibleDialog = true;
                }
                else
                {
                    Log.Information("Database path is accessible: {DatabasePath}", databasePath);
                    
                    // If current path is a network path and we don't have an original path saved, save it as the original
                    if (pathValidationService.IsNetworkPath(databasePath) && string.IsNullOrEmpty(configService.Configuration.OriginalNetworkDatabasePath))
                    {
                        Log.Information("Current database path is a network path, saving as original network path: {DatabasePath}", databasePath);
                        // Written only while the setting is empty, so the first reachable network
                        // path is kept and later network paths do not replace it.
                        configService.Configuration.OriginalNetworkDatabasePath = databasePath;
                        configService.SaveConfiguration();
                    }
                }
            }
            
            // ===== CHECK FOR ORIGINAL NETWORK DATABASE AVAILABILITY =====
            // If the original network database is available again, offer to switch back
            CheckOriginalNetworkDatabaseAvailability(configService, serviceProvider);
            
            // Configure Entity Framework Database Contexts
            Log.Information("Configuring Entity Framework contexts");
            UpdateProgress("Stelle Datenbankverbindung her");
            // Registered only after the validation and fallback above. The contexts therefore get
            // the path in effect now, which is the local fallback if the configured path was
            // unreachable. "db.gtp" is used when the normalized path is null.
            services.AddGanztagsplanerPersistence(configService.Configuration.DatabasePathNormalized ?? "db.gtp");

            // Register repositories and services
            Log.Information("Registering repositories and services");
            
            UpdateProgress("Datenverwaltung wird vorbereitet");
            
            services.AddTransient<MainWindow>();
            
            // Register ViewModels with simplified ShowDialog pattern
            services.AddTransient<TeacherViewModel>();
            services.AddTransient<TeacherEditViewModel>();
            services.AddTransient<SchoolClassViewModel>();
            services.AddTransient<SchoolClassEditViewModel>();
            services.AddTransient<OfferingViewModel>();
            services.AddTransient<OfferingEditViewModel>();
            services.AddTransient<StudentViewModel>();
            services.AddTransient<StudentEditViewModel>();
            services.AddTransient<BackupViewModel>();
            services.AddTransient<ReportViewModel>();
            services.AddTransient<AdministrationViewModel>();
            services.AddTransient<TemplatesViewModel>();
            services.AddTransient<OnlineTemplatesViewModel>();
            services.AddTransient<AboutViewModel>();
            
            // Register ChatBot ViewModel only if ChatBot is enabled
            if (configService.Configuration.ShowChatBotTab)
            {
                // Registered only when the chat tab is enabled; with it off,
                // GetRequiredService<ChatBotViewModel> throws. The AI services further down depend
                // on the same flag, so both checks must stay in step. As a singleton it keeps one
                // conversation for the whole session.
                services.AddSingleton<ChatBotViewModel>(); // Singleton to preserve chat state
            }
            
            // Register Planning Configuration services
            services.AddTransient<PlaniSetupViewModel>();
            
            // Register import and backup services
            services.AddTransient<IImportService, ImportService>();
            // Populated within the import-dialog to add or update masterdata
            services.AddScoped<ImportMasterdataService>();
            // Flexible CSV Import functionality
            services.AddTransient<FlexibleCsvParserService>();
            services.AddScoped<IBackupService, BackupService>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddSingleton<IReportService, ReportService>();
            services.AddScoped<IPrintService, PrintService>();
            services.AddScoped<IManualService, ManualService>();
            services.AddScoped<IWelcomeService, WelcomeService>();
            
            // Register OfferingTypeLabel services - Singleton for performance
            services.AddSingleton<OfferingTypeLabelService>();
            
            // Register Online Parent App services
            services.AddHttpClient<OnlineParentAppApiClient>();
            services.AddTransient<StudentCodeManagementService>();
            
            // Register Publishing Dialog ViewModels
            services.AddTransient<PublishOfferingsDialogViewModel>();
            services.AddTransient<RetractOfferingsDialogViewModel>();
            services.AddTransient<RetractSelectionsDialogViewModel>();
            services.AddTransient<OnlineImportDialogViewModel>();
            services.AddTransient<OnlineSelectionStatusDialogViewModel>();
            services.AddTransient<ILogger<FlexibleCsvImportDialog>, Logger<FlexibleCsvImportDialog>>(); // Logger for FlexibleCsvImportDialog
            services.AddTransient<ViewOnlineOfferingsDialogViewModel>();
            services.AddTransient<RegisterStudentCodesDialogViewModel>();
            services.AddTransient<QRCodeService>();
            
            // Register Copy/Paste Service - Scoped for DbContext-based operations with undo support
            services.AddScoped<IStudentCopyPasteService, StudentCopyPasteService>();
            
            // Register new SOLID services for student copy/paste operations
            services.AddScoped<IStudentDataService, StudentDataService>();
            services.AddScoped<IStudentUndoService, StudentUndoService>();
            services.AddScoped<IStudentValidationService, StudentValidationService>();
            services.AddScoped<IStudentStatisticsService, StudentStatisticsService>();
            services.AddScoped<IStudentClassChangeService, StudentClassChangeService>();
            services.AddScoped<IStudentReplaceOfferingsService, StudentReplaceOfferingsService>();
            
            // Register Evaluation License Services - Singleton for managing evaluation state
            services.AddSingleton<IEvaluationLicenseService, EvaluationLicenseService>();
            services.AddSingleton<IEvaluationNotificationService, EvaluationNotificationService>();

            // Register new License Renewal Services
            services.AddScoped<ILicenseRenewalService, LicenseRenewalService>();
            services.AddScoped<IContactInformationService, ContactInformationService>();
            services.AddScoped<IEmailService, EmailService>();

            // License expiry handler
            services.AddScoped<LicenseExpiryHandler>();

            // Register DataService with the same connection string as the DbContext
            Log.Information("Registering DataService");
            services.AddDataService();

            // Register named HTTP client for DataService proxy consumers
            services.AddHttpClient("GtpDataService", client =>
            {
                // The name "GtpDataService" must match the CreateClient call in the proxy factory
                // below. Requests through this client fail after two minutes.
                client.Timeout = TimeSpan.FromMinutes(2);
                client.DefaultRequestHeaders.Add("Accept", "application/json");
            });

            // Register DataServiceProxy that selects local or remote implementation based on configuration
            Log.Information("Registering DataServiceProxy");
            // The implementation is chosen each time a scope resolves the proxy, based on
            // IsLocalDataAccess at that moment. The local branch needs the IDataService registered
            // by AddDataService. The remote branch needs the named client registered above.
            services.AddScoped<IDataServiceProxy>(serviceProvider =>
            {
                var appConfig = serviceProvider.GetRequiredService<GTP.Config.IConfigurationService>();
                if (appConfig.Configuration.IsLocalDataAccess)
                {
                    Log.Information("Using local DataServiceProxy (DataAccessEndpoint: {Endpoint})", appConfig.Configuration.DataAccessEndpoint);
                    var localLogger = serviceProvider.GetRequiredService<ILogger<LocalDataServiceProxy>>();
                    return new GTP.UI.Services.Proxy.LocalDataServiceProxy(serviceProvider.GetRequiredService<IDataService>(), localLogger);
                }
                else
                {
                    Log.Information("Using remote DataServiceProxy (DataAccessEndpoint: {Endpoint})", appConfig.Configuration.DataAccessEndpoint);
                    var remoteLogger = serviceProvider.GetRequiredService<ILogger<RemoteDataServiceProxy>>();
                    return new GTP.UI.Services.Proxy.RemoteDataServiceProxy(
                        serviceProvider.GetRequiredService<IHttpClientFactory>().CreateClient("GtpDataService"),
                        remoteLogger,
                        appConfig.Configuration.DataAccessEndpoint,
                        appConfig.Configuration.DataAccessPasswordDecrypted);
                }
            });

            // Register notification services - Must be Singleton for consistent state
            services.AddSingleton<NotificationChecker>();
            services.AddSingleton<NotificationCacheManager>();

            // Register Help services - DI-managed singletons for proper lifecycle
            services.AddSingleton<IHelpContentService, HelpContentService>();
            services.AddTransient<HelpViewModel>();
            services.AddSingleton<ISimpleVideoService, SimpleVideoService>();
            services.AddSingleton<MarkdownService>();
            
            // Register new handbook search service
            services.AddSingleton<HandbookSearchService>();
            
            services.AddTransient<SimpleVideoHelpViewModel>();

            // Register AI ChatBot Services - Local Ollama implementation (only when enabled)
            if (configService.Configuration.ShowChatBotTab)
            {
                Log.Information("ChatBot ist aktiviert - Registriere AI/ChatBot services");
                services.AddScoped<IDataContextService, DataContextService>();
                services.AddScoped<IChatBotService, OllamaChatBotService>();
                services.AddScoped<GTP.Services.AI.IOllamaInstallationService, OllamaInstallationService>();
                services.AddScoped<IDynamicQueryService, DynamicQueryService>();
                services.AddScoped<ISqlGeneratorService, OllamaSqlGeneratorService>(); // AI-powered SQL generation
                
                // Neue spezialisierte AI-Services für dynamische Modellverwaltung
                services.AddSingleton<GTP.Services.AI.IModelManagementService, ModelManagementService>();
                services.AddScoped<ISqlModelService, SpecializedSqlModelService>();
                
                // Register HTTP client for AI ChatBot Service with extended timeout for AI processing
                services.AddHttpClient<OllamaChatBotService>(client =>
                {
                    client.Timeout = TimeSpan.FromMinutes(3); // Extended timeout for complex AI responses
                    client.BaseAddress = new Uri("http://localhost:11434");
                });
                
                // Register separate HTTP client for SQL Generator with even longer timeout
                services.AddHttpClient<OllamaSqlGeneratorService>(client =>
                {
                    client.Timeout = TimeSpan.FromMinutes(5); // Extra timeout for SQL generation
                    client.BaseAddress = new Uri("http://localhost:11434");
                });
                
                // Register HTTP client for Specialized SQL Model Service
                services.AddHttpClient<SpecializedSqlModelService>(client =>
                {
                    client.Timeout = TimeSpan.FromMinutes(3);
                    client.BaseAddress = new Uri("http://localhost:11434");
                });
                
                // Register separate HTTP client for Ollama Installation Service with extended timeout for downloads
                services.AddHttpClient<OllamaInstallationService>(client =>
                {
                    // Unlike the other Ollama clients, this one has no BaseAddress, so its
                    // requests need absolute URIs.
                    client.Timeout = TimeSpan.FromMinutes(10); // Extra timeout for installation downloads
                });
            }
            else
            {
                Log.Information("ChatBot ist deaktiviert - Überspringe AI/ChatBot Service-Registrierung");
            }

            // Build the service provider
            Log.Information("Building service provider");
            UpdateProgress("Verbinde alle Komponenten");
            _serviceProvider = services.BuildServiceProvider();

            // Apply SQLite optimizations for network performance
            Log.Information("Applying SQLite optimizations for network performance");
            UpdateProgress("Wende Datenbankoptimierungen an");
            // Each async step runs on a thread-pool thread while the UI thread blocks on
            // GetResult. Awaiting on the UI thread and then blocking could deadlock, because
            // continuations would try to resume on the blocked dispatcher. The steps run strictly
            // one after another.
            Task.Run(async () =>
            {
                try
                {
                    // The scoped DbContext is disposed together with the scope when this step
                    // ends.
                    using var scope = _serviceProvider.CreateScope();
                    var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    await dbContext.ApplySqliteOptimizationsAsync();
                    Log.Information("SQLite optimizations applied successfully");
                }
                catch (Exception sqliteOptEx)
                {
                    Log.Warning(sqliteOptEx, "Could not apply SQLite optimizations - continuing with defaults");
                }
            }).GetAwaiter().GetResult();

            // Ensure database schema upgrades (e.g., new columns) before any queries run
            Log.Information("Ensuring database schema upgrades (idempotent)");
            UpdateProgress("Aktualisiere Datenbankstruktur");
            // The schema upgrade has to finish before optimistic locking and the label cache touch
            // the database. Its rethrown exception comes out of GetResult into the outer catch, so
            // a failed upgrade ends startup with exit code 1. The optimization step above only
            // logs on failure.
            Task.Run(async () =>
            {
                try
                {
                    using var scope = _serviceProvider.CreateScope();
                    var schemaUpgradeService = scope.ServiceProvider.GetRequiredService<SchemaUpgradeService>();
                    await schemaUpgradeService.EnsureSchemaUpToDateAsync();
                    Log.Information("Database schema upgrades ensured successfully");
                }
                catch (Exception schemaEx)
                {
                    Log.Error(schemaEx, "Error ensuring database schema upgrades");
                    throw;
                }
            }).GetAwaiter().GetResult();

            // Ensure optimistic locking is enabled on all database contexts
            Log.Information("Ensuring optimistic locking for all database contexts");
            UpdateProgress("Sichere Datenbankverwaltung wird eingerichtet");
            // A failure here is fatal in the same way as the schema step.
            Task.Run(async () =>
            {
                try
                {
                    // Ensure optimistic locking for ApplicationDbContext
                    // Note: BackupDbContext will ensure optimistic locking when first accessed
                    await _serviceProvider.EnsureOptimisticLockingAsync();
                    Log.Information("Optimistic locking ensured successfully");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error ensuring optimistic locking");
                    throw;
                }
            }).GetAwaiter().GetResult();

            // Ensure backup database will have optimistic locking when first accessed
            Log.Information("Backup database will be ensured automatically when BackupDbContext is first accessed");

            // Load OfferingTypeLabels into cache for fast access throughout the session
            Log.Information("Loading OfferingTypeLabels into cache");
            UpdateProgress("Lade Angebotsbezeichnungen");
            Task.Run(async () =>
            {
                try
                {
                    using var scope = _serviceProvider.CreateScope();
                    var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
                    var offeringTypeLabelService = scope.ServiceProvider.GetRequiredService<OfferingTypeLabelService>();

                    // The scope and its unit of work are disposed right after loading. The cache
                    // lives on in OfferingTypeLabelService because it is registered as a
                    // singleton. A failure only logs, and startup continues without the warm
                    // cache.
                    await offeringTypeLabelService.GetLabelsAsync(unitOfWork);  // Warm cache

                    Log.Information("OfferingTypeLabels loaded into cache successfully");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error loading OfferingTypeLabels - using fallback values");
                }
            }).GetAwaiter().GetResult();

            // Initialize ServiceLocator
            Log.Information("Initializing ServiceLocator");
            UpdateProgress("System ist betriebsbereit");
            // Initialised once the provider is complete and the database is prepared, before
            // MainWindow is resolved.
            ServiceLocator.Initialize(_serviceProvider);

            // Setup exception handling
            Log.Information("Setting up exception handlers");
            UpdateProgress("Fehlerverwaltung wird eingerichtet");
            // Attached only at this point; exceptions thrown earlier in this method reach the
            // catch below instead.
            Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            Dispatcher.UnhandledException += OnDispatcherUnhandledException;

            // Disable touch events
            TouchManager.IsTouchEnabled = false;

            // Create and show main window
            Log.Information("Creating and showing main window");
            UpdateProgress("Öffne Hauptfenster");
            // MainWindow is resolved before the progress window closes. Under the default
            // OnLastWindowClose shutdown mode, a window still exists when the progress window
            // goes, so the application does not shut down. The main window is shown only once the
            // progress window is gone, so nothing covers it.
            var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();

            // Close the progress window before showing main window
            CloseProgressWindow();

            // Close splash screen if it was used as fallback
            if (_splashScreen != null)
            {
                // The splash screen never closes itself, so it is closed here explicitly and at
                // once.
                _splashScreen.Close(TimeSpan.Zero);
                _splashScreen = null;
                Log.Information("Splash screen closed");
            }

            mainWindow.Show();

            Log.Information("=== Application Startup Process Completed Successfully ===");
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Critical error during application startup");

            try
            {
                MessageBox.Show(
                    $"Ein kritischer Fehler ist beim Starten der Anwendung aufgetreten:\n\n{ex.Message}\n\n" +
                    $"Details wurden in die Log-Datei geschrieben:\n{LoggingService.GetCurrentLogFile()}",
                    "Kritischer Startfehler",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
                // If message box fails, show simple error
                MessageBox.Show($"Kritischer Startfehler: {ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            if (Application.Current != null)
            {
                // Exit code 1 marks a failed start. Environment.Exit is used only when no
                // Application object exists.
                Application.Current.Shutdown(1);
            }
            else
            {
                Environment.Exit(1);
            }
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // The same exception reaches this handler through both subscriptions; only the first
        // call reports it.
        if (e.Handled)
            return;

        Log.Error(e.Exception, "Unhandled dispatcher exception occurred");
        // Marking the exception handled keeps the dispatcher running and leaves the decision to
        // quit to the user.
        e.Handled = true;

        // Send automatic diagnostic package for error analysis
        _ = Task.Run(async () =>
        {
            try
            {
                // Runs fire-and-forget on a pool thread, so it proceeds while the modal dialog
                // below waits. Before _serviceProvider exists nothing is sent, and any failure is
                // swallowed.
                var configService = _serviceProvider?.GetService<IConfigurationService>();
                if (configService?.Configuration is { } configuration)
                {
                    var automaticDiagnosticService = new AutomaticDiagnosticService(configuration);
                    await automaticDiagnosticService.SendAutomaticDiagnosticPackageAsync(e.Exception, "DispatcherUnhandledException");
                }
            }
            catch
            {
                // Don't let diagnostic service failure prevent normal error handling
            }
        });

        var logFileHint = LoggingService.GetCurrentLogFile();

        // When there is an inner exception, its message is added on its own line; otherwise the
        // null branch renders as nothing.
        var result = MessageBox.Show(
            "Ein Fehler in der Anwendung trat auf.\n" +
            " Wenn dieser Fehler nochmals auftritt, beenden Sie die Anwendung und starten Sie diese erneut.\n\n" +
            $"{e.Exception.Message}{(e.Exception.InnerException != null ? "\n" + e.Exception.InnerException.Message : null!)}\n\n" +
            "Möchten Sie mit der Anwendung fortfahren?\n" +
            "(Wenn Sie 'Nein' wählen, wird die Anwendung geschlossen)\n\n" +
            $"Log-Datei: {logFileHint}",
            "Anwendungsfehler",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Error);

        Log.Information("User response to unhandled exception: {UserResponse}", result);

        // Only "No" shuts down; "Yes" and "Cancel" both continue.
        if (result == MessageBoxResult.No)
        {
            Log.Information("User chose to shutdown application after unhandled exception");
            if (Application.Current != null)
            {
                Application.Current.Shutdown();
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("Application exit requested with code: {ExitCode}", e.ApplicationExitCode);
        
        // Dispose service provider to properly shut down background services
        try
        {
            // Disposing the root provider disposes the disposable singletons it created, along
            // with any scoped services resolved directly from it.
            if (_serviceProvider is IDisposable disposable)
            {
                disposable.Dispose();
                Log.Information("Service provider disposed");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error disposing service provider");
        }
        
        LoggingService.CloseAndFlush();
        
        base.OnExit(e);
    }
    
    /// <summary>
    /// Only sets flags; any dialog comes once MainWindow has initialised. Every exception is
    /// caught, so a failing check never stops startup. It takes the temporary provider because
    /// _serviceProvider has not been built yet.
    /// </summary>
    private void CheckOriginalNetworkDatabaseAvailability(GTP.Config.IConfigurationService configService, IServiceProvider tempServiceProvider)
    {
        try
        {
            var originalNetworkPath = configService.Configuration.OriginalNetworkDatabasePath;
            
            Log.Information("=== NETWORK CHECK DEBUG ===");
            Log.Information("OriginalNetworkDatabasePath: '{OriginalNetworkPath}'", originalNetworkPath ?? "NULL");
            Log.Information("SuppressNetworkDatabasePrompt: {SuppressPrompt}", configService.Configuration.SuppressNetworkDatabasePrompt);
            
            // Nothing is offered without a recorded network path, nor when the user has suppressed
            // the prompt.
            if (string.IsNullOrEmpty(originalNetworkPath))
            {
                Log.Information("❌ No original network database path configured - exiting network check");
                return;
            }
            
            // Check if user has disabled network database notifications
            if (configService.Configuration.SuppressNetworkDatabasePrompt)
            {
                Log.Information("❌ Network database prompt suppressed by user preference - exiting network check");
                return;
            }
            
            // Get paths using centralized normalization
            var currentPath = configService.Configuration.DatabasePathNormalized;
            // The paths are compared normalized and case-insensitively, so two spellings of the
            // same path count as already in use.
            var normalizedOriginalPath = configService.Configuration.OriginalNetworkDatabasePathNormalized;
            
            // Only check if current path is different from original (i.e., we're using fallback)
            if (string.Equals(normalizedOriginalPath, currentPath, StringComparison.OrdinalIgnoreCase))
            {
                Log.Information("✅ Already using original network path - no dialog needed");
                Log.Information("  Current path (normalized): '{CurrentPath}'", currentPath);
                Log.Information("  Original path (normalized): '{OriginalPath}'", normalizedOriginalPath);
                return;
            }
            
            Log.Information("✅ Proceeding with network availability check");
            Log.Information("  Original path (normalized): '{OriginalPath}'", normalizedOriginalPath);
            Log.Information("  Current path (normalized): '{CurrentPath}'", currentPath);
            
            var pathValidationService = tempServiceProvider.GetService<IDatabasePathValidationService>();
            if (pathValidationService == null)
            {
                Log.Warning("❌ IDatabasePathValidationService not available for network path check");
                return;
            }
            
            // Check if the original network path is now accessible
            var isAccessible = pathValidationService.IsDatabasePathAccessible(originalNetworkPath);
            // The offer needs both accessibility and a network path, so a stored path that is not
            // a network path never triggers it. Both checks use the raw stored value, not the
            // normalized one.
            var isNetworkPath = pathValidationService.IsNetworkPath(originalNetworkPath);

            Log.Information("Path accessibility check results:");
            Log.Information("  - IsDatabasePathAccessible: {IsAccessible}", isAccessible);
            Log.Information("  - IsNetworkPath: {IsNetworkPath}", isNetworkPath);
            
            if (isAccessible && isNetworkPath)
            {
                Log.Information("Original network database path is now accessible again: {OriginalNetworkPath}", originalNetworkPath);
                
                // Store the network availability result for later processing after MainWindow is fully initialized
                Log.Information("Setting flag to show network database available dialog AFTER MainWindow initialization");
                _showNetworkDatabaseAvailableDialog = true;
                _availableNetworkDatabasePath = originalNetworkPath;
            }
            else
            {
                Log.Debug("Original network database path is still not accessible: {OriginalNetworkPath}", originalNetworkPath);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error checking original network database availability");
        }
    }
    
    /// <summary>
    /// Each run gets a new folder under tmp, named from a GUID in format "N" (32 hex digits, no
    /// hyphens). Leftovers from earlier runs are deleted first.
    /// </summary>
    private static string GenerateTempFolder()
    {
        var tmpFolder = Path.Combine(DirectoryHelper.DataDirectory(), "tmp");
        if (!Directory.Exists(tmpFolder))
        {
            Directory.CreateDirectory(tmpFolder);
        }

        // A folder still in use cannot be deleted. The failure is logged and the folder is left
        // for a later start.
        foreach (var directory in Directory.GetDirectories(tmpFolder, "webview_*"))
        {
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (Exception ex)
            {
                Log.Error("Error deleting directory '{Directory}': {ErrorMessage}", directory, ex.Message);
            }
        }

        var folderName = "webview_" + Guid.NewGuid().ToString("N");
        var tempFolderPath = Path.Combine(tmpFolder, folderName);

        // no need to check if the folder exists, as it's a new folder
        Directory.CreateDirectory(tempFolderPath);
        return tempFolderPath;
    }
    
    /// <summary>
    /// Updates the startup progress with the current step being executed.
    /// This method increments the completed step counter and updates the progress window.
    /// </summary>
    /// <param name="stepName">Description of the step being executed</param>
    private void UpdateProgress(string stepName)
    {
        // Each visible step pumps the dispatcher at Render priority and sleeps 100 ms, so the
        // seventeen steps add about 1.7 seconds to startup.
        try
        {
            // No counting and no delay while the splash fallback is in use, or once the window has
            // closed.
            if (_progressWindow == null || !_progressWindow.IsVisible)
                return;
                
            // Increment completed steps counter
            _completedSteps++;
            
            _progressWindow.UpdateProgress(stepName, _completedSteps);
            // 17 is the number of UpdateProgress calls in the Startup handler; adding or removing
            // a step means changing it here too.
            Log.Debug("Startup progress: {StepName} ({CompletedSteps}/17)", stepName, _completedSteps);

            // Ensure UI updates immediately
            Application.Current?.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

            // Small delay to make progress visible
            System.Threading.Thread.Sleep(100);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error updating startup progress for step: {StepName}", stepName);
        }
    }
    
    /// <summary>
    /// Closes the startup progress window and transitions smoothly to the main application interface.
    /// This method handles the cleanup and visibility transitions for a professional user experience.
    /// </summary>
    private void CloseProgressWindow()
    {
        try
        {
            // Further calls do nothing once the field has been cleared below.
            if (_progressWindow == null)
                return;

            // Topmost is dropped and the window hidden before Close, so it does not sit above the
            // main window as that appears.
            try
            {
                // First make sure it's not topmost
                _progressWindow.Topmost = false;

                // Hide first, then close to prevent visual flash
                _progressWindow.Hide();

                // Allow a moment for hide animation
                System.Threading.Thread.Sleep(100);

                // Then close it
                _progressWindow.Close();
                Log.Information("Progress window closed");
            }
            catch (Exception windowEx)
            {
                Log.Warning(windowEx, "Error closing progress window");
            }
            finally
            {
                // Cleared even if closing throws, which makes later UpdateProgress calls no-ops.
                _progressWindow = null;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error in CloseProgressWindow - continuing anyway");
            _progressWindow = null;
        }
    }
}
