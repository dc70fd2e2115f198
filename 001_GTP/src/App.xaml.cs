/*
 * Runs the client's start-up and shutdown. The constructor reads the saved theme through a
 * throwaway container and styles Telerik before App.xaml loads. The OnStartup override sets up
 * logging, advances the startup message and shows a progress window, then base.OnStartup raises
 * the Startup event, which the private OnStartup handles. That handler registers all services,
 * validates or replaces the database path, runs blocking database steps in a fixed order and shows
 * MainWindow. Failures are sorted into database locks, unopenable database files (which lead to
 * the connection picker and a restart) and everything else. OnExit flushes settings, disposes the
 * container and releases SQLite handles.
 */
using GTP.Common;
using GTP.Config;
using ThemeMode = GTP.Config.ThemeMode;
using GTP.DialogWindows;
using GTP.Gui;
using GTP.Notification.Services;
using GTP.Services;
using GTP.Services.AI;
using GTP.Services.OnlineParentApp;
using GTP.UI.Services.Proxy;
using GTP.Utils;
using GTP.ViewModels;
using GTP.Windows;
using GTPPersistence.Extensions;
using GTPPersistence.Repositories;
using GTPPersistence.Repositories.Context;
using GTPPersistence.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading; // Added for DispatcherPriority
using Telerik.Windows.Controls;
using Telerik.Windows.Input.Touch;

namespace GTP
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Final container built by the Startup handler. It is null until then, so the exception
        /// handler, OnExit and TryRecoverUnusableDatabase all null-check it.
        /// </summary>
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// Fallback splash image, set only when the progress window cannot be shown. It is opened
        /// with autoClose false, so the Startup handler closes it itself once MainWindow exists.
        /// </summary>
        internal static SplashScreen _splashScreen;
        /// <summary>
        /// Progress window shown from the OnStartup override. CloseProgressWindow sets it back to
        /// null, which turns later UpdateProgress calls and close attempts into no-ops.
        /// </summary>
        private StartupProgressWindow _progressWindow;
        /// <summary>
        /// Counts only the steps reported while the progress window was visible, so it stays below
        /// the number of UpdateProgress calls when the window is missing or hidden.
        /// </summary>
        private int _completedSteps = 0;
        // Total steps - updated to match actual number of progress updates (18)
        private const int TOTAL_STARTUP_STEPS = 18;

        /// <summary>
        /// Exposes the final container; reading it before the Startup handler has built it yields
        /// null.
        /// </summary>
        public IServiceProvider ServiceProvider => _serviceProvider;
              
        /// <summary>
        /// Runs before OnStartup. The Telerik palette is chosen before InitializeComponent loads
        /// App.xaml, and the full theme is applied right after it.
        /// </summary>
        public App()
        {
            // Register encoding provider for proper character display
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // Apply theme BEFORE Telerik themes are loaded by InitializeComponent()
            // This uses the saved brand-specific theme instead of the default Windows8Touch
            AppTheme themeToApply = AppTheme.Default;
            // These defaults stay in effect whenever reading the configuration throws.
            ThemeMode themeModeToApply = GTP.Config.ThemeMode.Light;
            try
            {
                // Read theme from configuration file before Telerik loads
                var services = new ServiceCollection();
                // A separate, short-lived container holding only the configuration service, since
                // the application's real container does not exist yet. Nothing resolved from it is
                // kept beyond the two theme values.
                services.AddSingleton<IConfigurationService, ConfigurationService>();
                var tempProvider = services.BuildServiceProvider();
                var configService = tempProvider.GetRequiredService<IConfigurationService>();
                themeToApply = configService.Configuration.SelectedTheme;
                themeModeToApply = configService.Configuration.SelectedThemeMode;
            }
            catch
            {
                // Use defaults if config fails
            }

            // Configure Telerik theme BEFORE loading theme dictionaries
            ThemeManager.ConfigureTelerikPalette(ThemeDefinitions.GetPalette(themeToApply), themeModeToApply);

            // Loads App.xaml
            this.InitializeComponent();

            // After Telerik components are loaded, apply the proper brand theme with optimized brush processing
            try
            {
                // A failure here falls back to the Default theme in Light mode.
                ThemeManager.ApplyTheme(themeToApply, themeModeToApply);
            }
            catch
            {
                // Fallback to default theme if custom theme fails
                ThemeManager.ApplyTheme(AppTheme.Default, GTP.Config.ThemeMode.Light);
            }
        }

        /// <summary>
        /// Runs before the Startup event. base.OnStartup at the end raises that event, so the
        /// private OnStartup handler only starts once the progress window (or splash) is already on
        /// screen.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Configure logging first (must be first) using startup default LogLevel
            LoggingService.ConfigureLogging(GTP.Services.LogLevel.Information);

            Log.Information("Application OnStartup called");

            // Load theme configuration FIRST, before showing progress window
            // This ensures the progress window uses the correct brand colors instead of defaults
            IConfigurationService? configService = null;

            // Fallback message if the configuration cannot be loaded
            string motivationalMessage = "Ihr Einsatz macht den Unterschied!";

            // Builds another throwaway container just to read the configuration, so the progress
            // window picks up the brand colours. Any failure leaves the default theme and the
            // fallback message.
            try
            {
                Log.Information("Loading configuration for theme before showing progress window");

                // Create minimal service provider just for configuration
                var tempServices = new ServiceCollection();
                tempServices.AddSingleton<IConfigurationService, ConfigurationService>();
                var tempProvider = tempServices.BuildServiceProvider();
                configService = tempProvider.GetRequiredService<IConfigurationService>();

                // Apply theme now so progress window uses correct brand colors
                Log.Information("Applying theme before progress window: {Theme}", configService.Configuration.SelectedTheme);
                ThemeManager.ApplyThemeFromConfiguration(configService.Configuration);

                // Advance startup message counter
                motivationalMessage = StartupMessages.GetNextMessage(configService.Configuration.StartupMessageIndex, out var newIndex);
                Log.Information("Startup message #{Index}: {Message}", configService.Configuration.StartupMessageIndex, motivationalMessage);
                // Stores the index that GetNextMessage returned and saves it at once, so the next
                // launch starts from that index rather than repeating this one.
                configService.Configuration.StartupMessageIndex = newIndex;
                configService.SaveConfiguration();

                // Brief delay to ensure theme resources are available
                Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                // Don't fail startup if config loading fails - just use defaults
                Log.Warning(ex, "Could not load theme early, using default");
            }

            // Show progress window with correct theme already loaded
            try
            {
                // Created after the theme is applied so its brushes resolve to the brand palette.
                _progressWindow = new StartupProgressWindow();
                _progressWindow.SetMotivationalMessage(motivationalMessage);
                // Show is followed by an empty Invoke at Loaded priority, which makes the
                // dispatcher run its pending higher-priority layout and render work first. The
                // window is therefore painted before the blocking start-up work begins on this
                // thread.
                _progressWindow.Show();
                // Force UI update to ensure window is visible
                Application.Current?.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                // Small delay to ensure window is fully rendered before starting work
                System.Threading.Thread.Sleep(200);
                Log.Information("Startup progress window displayed");
            }
            catch (Exception ex)
            {
                // Any failure building or showing the progress window leads to the static splash
                // image instead. UpdateProgress then skips its steps because _progressWindow is
                // null or not visible.
                Log.Error(ex, "Error showing startup progress window - falling back to splash screen");
                // Fallback to splash screen if progress window fails
                try
                {
                    // Loads the image from the application's resources by name; autoClose false
                    // keeps it open until the Startup handler closes it.
                    _splashScreen = new SplashScreen("GTP.png");
                    _splashScreen.Show(autoClose: false, topMost: false);
                }
                catch (Exception splashEx)
                {
                    Log.Error(splashEx, "Error showing fallback splash screen");
                }
            }
            
            // Must stay last, because it raises the Startup event and with it the handler below.
            base.OnStartup(e);
        }

        /// <summary>
        /// Wired to the Startup event in App.xaml. Builds a preliminary container to read the
        /// configuration and validate the database path, then adds the full registrations and
        /// builds the final container. The database steps run in a fixed order: SQLite tuning,
        /// schema upgrade, shared settings, optimistic locking and label cache. Any exception
        /// reaching the outer catch is fatal, unless it is an unopenable-database error that the
        /// user resolves through the picker.
        /// </summary>
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // Logging already configured in OnStartup(e) above

            Log.Information("=== Application Startup Process Beginning ===");

            // Set WebView2 User Data Folder environment variable
            var webView2DataFolder = GenerateTempFolder();
            // WebView2 reads this variable when it creates its environment, so setting it before
            // any window exists sends every WebView2 control in this process to the fresh per-run
            // folder. GenerateTempFolder runs outside the try block, so a failure there is not
            // handled by the start-up catch.
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", webView2DataFolder);

            try
            {
                
                // Each UpdateProgress call advances the counter by one and sleeps 100 ms, so the
                // eighteen calls in this method add roughly 1.8 seconds to start-up.
                UpdateProgress("Starte Anwendung...");
                
                // Set German culture for the application
                var germanCulture = new CultureInfo("de-DE");
                
                Log.Information("Setting culture to German (de-DE)");
                // Sets the culture of the current UI thread and the defaults for threads without a
                // culture of their own. The Task.Run work below therefore formats dates and
                // numbers as de-DE too.
                Thread.CurrentThread.CurrentCulture = germanCulture;
                Thread.CurrentThread.CurrentUICulture = germanCulture;
                CultureInfo.DefaultThreadCurrentCulture = germanCulture;
                CultureInfo.DefaultThreadCurrentUICulture = germanCulture;

                // Rest of the initialization code
                Log.Information("Telerik theme with user settings already configured");
                UpdateProgress("Spracheinstellungen werden geladen");

                // Configure dependency injection FIRST so we can load configuration
                Log.Information("Configuring dependency injection services");
                UpdateProgress("Lade Programmkomponenten");
                // Preliminary registrations, just enough to load the configuration and validate
                // the database path. The same collection is extended later and built a second
                // time. The final container then creates its own singleton instances, separate
                // from the configService used in this early part.
                var services = new ServiceCollection();
                services.AddSingleton<IConfigurationService, ConfigurationService>();
                // Exposes the loaded Configuration object directly, so consumers get the same
                // instance that the configuration service holds in that container.
                services.AddSingleton<Configuration>(sp => sp.GetRequiredService<IConfigurationService>().Configuration);
                services.AddLogging(builder =>
                {
                    builder.AddSerilog(dispose: true);
                    // Messages logged through ILogger must pass this Debug minimum and then
                    // Serilog's own level, set in LoggingService.ConfigureLogging.
                    builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Debug);
                });
                services.AddTransient<IDatabasePathValidationService, DatabasePathValidationService>();
                UpdateProgress("Protokollierung wird vorbereitet");

                // Build service provider to load configuration
                var serviceProvider = services.BuildServiceProvider();

                // Get configuration service
                var configService = serviceProvider.GetRequiredService<IConfigurationService>();
                Log.Information("Configuration loaded. Database path: {DatabasePath}", configService.Configuration.DatabasePathNormalized);
                Log.Information("ShowWelcome setting: {ShowWelcome}", configService.Configuration.ShowWelcome);
                UpdateProgress("Ihre Einstellungen werden geladen");
                
                // Theme is already applied early in OnStartup() before window appears, so this is just for confirmation
                Log.Information("Theme already applied early: {Theme}", configService.Configuration.SelectedTheme);
                UpdateProgress("Ihr Design wird angewendet");

                // Validate database path accessibility
                var effectivePath = configService.Configuration.DatabasePathNormalized;
                // Classified here only for the label shown in the progress window. It is
                // classified again after a possible change of path.
                var connectionKind = DatabasePathValidationService.ClassifyPath(effectivePath);
                UpdateProgress($"Prüfe Datenbankpfad ({connectionKind.GetDisplayName()})");

                // Constructed directly rather than resolved. The logger comes from GetService and
                // may be null.
                var validationService = new DatabasePathValidationService(
                    serviceProvider.GetService<ILogger<DatabasePathValidationService>>());

                // A null or empty path skips validation and the picker altogether. Registration
                // below then uses the path as it stands, and "db.gtp" replaces only a null path.
                if (!string.IsNullOrEmpty(effectivePath))
                {
                    Log.Information("Validating database path accessibility: {DatabasePath}", effectivePath);
                    Log.Information("Active database connection: {Kind}", configService.Configuration.ActiveDatabaseConnection);

                    var validationResult = validationService.ValidateDatabasePath(effectivePath);

                    if (!validationResult.IsAccessible)
                    {
                        Log.Warning("Active database path is not usable: {DatabasePath} ({Reason})",
                            effectivePath, validationResult.UserMessage);

                        // If the user cancels, TryPromptForDatabaseConnection has already closed
                        // the progress window and called Shutdown(0). Returning here ends start-up
                        // without the fatal dialog.
                        if (!TryPromptForDatabaseConnection(configService, validationService, serviceProvider,
                            validationResult.UserMessage))
                        {
                            return;
                        }

                        // The picker changes the configuration held by configService, so the path
                        // is read again instead of reusing the rejected one.
                        effectivePath = configService.Configuration.DatabasePathNormalized;
                        Log.Information("User selected database connection: {Kind} {Path}",
                            configService.Configuration.ActiveDatabaseConnection, effectivePath);
                    }
                    else
                    {
                        Log.Information("Database path is accessible: {DatabasePath}", effectivePath);
                    }
                }

                Log.Information("Configuring Entity Framework contexts");
                // Classified again because the picker may have switched the connection kind.
                connectionKind = DatabasePathValidationService.ClassifyPath(configService.Configuration.DatabasePathNormalized);
                UpdateProgress($"Stelle Datenbankverbindung her ({connectionKind.GetDisplayName()})");

                // The path is handed to the persistence registrations as a string at this point;
                // the "db.gtp" fallback applies only when the normalized path is null.
                services.AddGanztagsplanerPersistence(configService.Configuration.DatabasePathNormalized ?? "db.gtp");

                // Register other repositories and services
                Log.Information("Registering repositories and services");
                UpdateProgress("Datenverwaltung wird vorbereitet");
                // Transient, so each resolution builds a new instance; this method resolves
                // MainWindow only once, at the end.
                services.AddTransient<MainWindow>();
                services.AddTransient<TeacherViewModel>();
                services.AddTransient<TeacherEditViewModel>();
                services.AddTransient<SchoolClassViewModel>();
                services.AddTransient<SchoolClassEditViewModel>();
                services.AddTransient<OfferingViewModel>();
                services.AddTransient<OfferingEditViewModel>();
                services.AddTransient<AdHocOfferingViewModel>();
                services.AddTransient<AdHocOfferingEditViewModel>();
                services.AddTransient<AttendanceViewModel>();
                services.AddTransient<StudentViewModel>();
                services.AddTransient<StudentEditViewModel>();
                services.AddTransient<BackupViewModel>();
                services.AddTransient<ReportViewModel>();
                services.AddTransient<AdministrationViewModel>();
                services.AddTransient<TemplatesViewModel>();
                services.AddTransient<AboutViewModel>();

                // Conditionally register ChatBot (only if enabled)
                if (configService.Configuration.ShowChatBotTab)
                {
                    // Registered as a singleton and only when the tab is enabled, so
                    // GetRequiredService for it fails when ShowChatBotTab is false. The same flag
                    // gates the AI services further down.
                    services.AddSingleton<ChatBotViewModel>();
                }

                services.AddTransient<PlaniSetupViewModel>();
                services.AddTransient<IImportService, ImportService>();
                services.AddScoped<ImportMasterdataService>();
                services.AddTransient<FlexibleCsvParserService>();
                services.AddScoped<IBackupService, BackupService>();
                services.AddScoped<INotificationService, NotificationService>(); // Notification service for open offerings
                services.AddSingleton<IReportService, ReportService>();
                services.AddScoped<IPrintService, PrintService>();
                services.AddScoped<IManualService, ManualService>();
                services.AddScoped<IWelcomeService, WelcomeService>();
                services.AddSingleton<OfferingTypeLabelService>();

                // Online Parent App services
                services.AddHttpClient<OnlineParentAppApiClient>();
                services.AddTransient<StudentCodeManagementService>();
                services.AddTransient<PublishOfferingsDialogViewModel>();
                services.AddTransient<PublishAdHocOfferingsDialogViewModel>();
                services.AddTransient<ViewDailySelectionsDialogViewModel>();
                services.AddTransient<RetractOfferingsDialogViewModel>();
                services.AddTransient<RetractSelectionsDialogViewModel>();
                services.AddTransient<PushLocalSelectionsDialogViewModel>();
                services.AddTransient<OnlineImportDialogViewModel>();
                services.AddTransient<OnlineSelectionStatusDialogViewModel>();
                services.AddTransient<OfferingWishPlannerDialogViewModel>();
                // Explicit ILogger mapping for FlexibleCsvImportDialog. AddLogging already
                // supplies the generic ILogger<T>, and this later registration wins when a single
                // instance of that type is resolved.
                services.AddTransient<ILogger<FlexibleCsvImportDialog>, Logger<FlexibleCsvImportDialog>>();
                services.AddTransient<ViewOnlineOfferingsDialogViewModel>();
                services.AddTransient<RegisterStudentCodesDialogViewModel>();
                services.AddTransient<QRCodeService>();

                // Digital consent management
                services.AddHttpClient<ConsentApiService>();
                services.AddTransient<ConsentManagementDialogViewModel>();

                services.AddTransient<CourseDocumentationDialogViewModel>();
                services.AddHttpClient<AnnouncementApiService>();
                services.AddHttpClient<DocumentApiService>();
                services.AddTransient<DocumentManagementDialogViewModel>();

                // Student management services
                services.AddScoped<IStudentCopyPasteService, StudentCopyPasteService>();
                services.AddScoped<IStudentDataService, StudentDataService>();
                services.AddScoped<IStudentUndoService, StudentUndoService>();
                services.AddScoped<IStudentValidationService, StudentValidationService>();
                services.AddScoped<IStudentStatisticsService, StudentStatisticsService>();
                services.AddScoped<IStudentClassChangeService, StudentClassChangeService>();
                services.AddScoped<IStudentReplaceOfferingsService, StudentReplaceOfferingsService>();

                // License Expiry services
                services.AddSingleton<IEvaluationLicenseService, EvaluationLicenseService>();
                services.AddSingleton<IEvaluationNotificationService, EvaluationNotificationService>();
                services.AddScoped<ILicenseRenewalService, LicenseRenewalService>();
                services.AddScoped<IContactInformationService, ContactInformationService>();
                services.AddScoped<IEmailService, EmailService>();
                services.AddScoped<LicenseExpiryHandler>();

                // Register DataService with HttpClient for network access
                Log.Information("Registering DataService");
                services.AddDataService();
                // Named client used by the remote proxy below, with a two-minute timeout and a
                // JSON Accept header on every request.
                services.AddHttpClient("GtpDataService", client =>
                {
                    client.Timeout = TimeSpan.FromMinutes(2);
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                });

                // Register DataServiceProxy - Local or Remote based on connection string
                Log.Information("Registering DataServiceProxy");
                // The factory runs once per scope. Its serviceProvider parameter is the resolving
                // scope, not the preliminary local of the same name above. IsLocalDataAccess is
                // read at resolution time, so the choice between local and remote follows the
                // configuration held in the final container.
                services.AddScoped<IDataServiceProxy>(serviceProvider =>
                {
                    var config = serviceProvider.GetRequiredService<IConfigurationService>();

                    if (config.Configuration.IsLocalDataAccess)
                    {
                        Log.Information("Using local DataServiceProxy (DataAccessEndpoint: {Endpoint})", config.Configuration.DataAccessEndpoint);
                        var logger = serviceProvider.GetRequiredService<ILogger<LocalDataServiceProxy>>();
                        // Local access wraps IDataService directly, with no HTTP involved.
                        return new LocalDataServiceProxy(serviceProvider.GetRequiredService<IDataService>(), logger);
                    }
                    else
                    {
                        Log.Information("Using remote DataServiceProxy (DataAccessEndpoint: {Endpoint})", config.Configuration.DataAccessEndpoint);
                        var logger = serviceProvider.GetRequiredService<ILogger<RemoteDataServiceProxy>>();
                        var httpClientFactory = serviceProvider.GetRequiredService<IHttpClientFactory>();
                        // Remote access sends through the named client to DataAccessEndpoint and
                        // passes the decrypted password as the configuration returns it.
                        return new RemoteDataServiceProxy(
                            httpClientFactory.CreateClient("GtpDataService"),
                            logger,
                            config.Configuration.DataAccessEndpoint,
                            config.Configuration.DataAccessPasswordDecrypted);
                    }
                });

                // Register Notification services
                services.AddSingleton<NotificationChecker>();
                services.AddSingleton<NotificationCacheManager>();

                // Register Help services and ViewModels
                services.AddSingleton<IHelpContentService, HelpContentService>();
                services.AddTransient<HelpViewModel>();
                services.AddSingleton<ISimpleVideoService, SimpleVideoService>();
                services.AddSingleton<MarkdownService>();
                services.AddSingleton<HandbookSearchService>();
                services.AddTransient<SimpleVideoHelpViewModel>();

                // AI/ChatBot services - only registered when the ChatBot tab is enabled
                if (configService.Configuration.ShowChatBotTab)
                {
                    Log.Information("ChatBot ist aktiviert - Registriere AI/ChatBot services");
                    
                    // Register AI/ChatBot Tool classes
                    services.AddScoped<GTP.Services.AI.Tools.HandbookTools>();
                    services.AddScoped<GTP.Services.AI.Tools.DataQueryTools>();

                    // Register AI/ChatBot services
                    services.AddScoped<IOllamaInstallationService, OllamaInstallationService>();
                    services.AddSingleton<IModelManagementService, ModelManagementService>();
                    // The typed client gets a five-minute timeout and a fixed base address, so
                    // relative request URIs sent through it resolve against that address.
                    services.AddHttpClient<PlaniAgentService>(client =>
                    {
                        client.Timeout = TimeSpan.FromMinutes(5);
                        // Set base address once for Ollama API calls
                        client.BaseAddress = new Uri(Environment.GetEnvironmentVariable("GTP_OLLAMA_URL") ?? "http://localhost:11434");
                    });
                    // Forwards IChatBotService to the PlaniAgentService typed client, so consumers
                    // of the interface get the HttpClient configured above rather than a default
                    // one.
                    services.AddScoped<IChatBotService>(sp => sp.GetRequiredService<PlaniAgentService>());
                    services.AddHttpClient<OllamaInstallationService>(client =>
                    {
                        client.Timeout = TimeSpan.FromMinutes(10); // Longer timeout for downloads
                    });
                }
                else
                {
                    Log.Information("ChatBot ist deaktiviert - Überspringe AI/ChatBot Service-Registrierung");
                }

                // Build service provider
                Log.Information("Building service provider");
                UpdateProgress("Verbinde alle Komponenten");
                // Second build over the extended collection. From here on, every resolution uses
                // this container, whose singletons are new instances independent of the
                // preliminary provider.
                _serviceProvider = services.BuildServiceProvider();
                                    
                // Ensure SQLite optimizations for network performance
                Log.Information("Applying SQLite optimizations for network performance");
                UpdateProgress("Wende Datenbankoptimierungen an");
                // Each database step runs on the thread pool and blocks the UI thread with
                // GetAwaiter().GetResult(), so awaits inside do not try to resume on the blocked
                // dispatcher. GetResult rethrows the original exception rather than an
                // AggregateException, so the outer catch can classify it.
                Task.Run(async () =>
                {
                    try
                    {
                        // The scope gives this step its own DbContext, which is disposed when the
                        // lambda ends.
                        using var scope = _serviceProvider.CreateScope();
                        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                        await context.ApplySqliteOptimizationsAsync();
                        Log.Information("SQLite optimizations applied successfully");
                    }
                    catch (Exception ex) when (SqliteRetryHelper.IsUnableToOpenError(ex))
                    {
                        // Don't swallow file-open failures here - let the error surface so the
                        // main startup handler can route it to the connection picker dialog.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure only costs the tuning; start-up carries on with the
                        // defaults.
                        Log.Warning(ex, "Could not apply SQLite optimizations - continuing with defaults");
                    }
                }).GetAwaiter().GetResult();

                // Ensure the database schema is up-to-date
                Log.Information("Ensuring database schema upgrades (idempotent)");
                UpdateProgress("Aktualisiere Datenbankstruktur");
                // Must succeed. Errors are logged and rethrown, which ends start-up through the
                // fatal handler.
                Task.Run(async () =>
                {
                    try
                    {
                        using (var scope = _serviceProvider.CreateScope())
                        {
                            var schemaService = scope.ServiceProvider.GetRequiredService<SchemaUpgradeService>();
                            await schemaService.EnsureSchemaUpToDateAsync();
                        }
                        Log.Information("Database schema upgrades ensured successfully");
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error ensuring database schema upgrades");
                        throw;
                    }
                }).GetAwaiter().GetResult();

                // Load shared settings from database BEFORE any view model can read them.
                // A newly registered workstation must see the existing shared configuration
                // rather than default values (which would also prompt for SMTP credentials).
                Log.Information("Loading shared settings (templates/online/SMTP/keys) from database");
                UpdateProgress("Lade gemeinsame Einstellungen");
                // Runs after the schema step and uses the final container. A failure only leaves
                // the local configuration values in place.
                Task.Run(async () =>
                {
                    try
                    {
                        using var scope = _serviceProvider.CreateScope();
                        // Resolved from a scope but registered as a singleton, so this is the same
                        // configuration service that every later consumer receives from the final
                        // container.
                        var configService = scope.ServiceProvider.GetRequiredService<IConfigurationService>();
                        var configLogger = scope.ServiceProvider.GetService<ILogger<ConfigurationService>>();
                        // Receives the root container, not the scope that is disposed at the end
                        // of this lambda.
                        await configService.InitializeSharedSettingsAsync(_serviceProvider, configLogger);
                        Log.Information("Shared settings loaded from database successfully");
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Could not load shared settings from database - continuing with local values");
                    }
                }).GetAwaiter().GetResult();

                // Ensure optimistic locking migration (safe to run multiple times)
                Log.Information("Ensuring optimistic locking for all database contexts");
                UpdateProgress("Sichere Datenbankverwaltung wird eingerichtet");
                // Runs after shared settings. As with the schema step, any error is rethrown and
                // treated as fatal.
                Task.Run(async () =>
                {
                    try
                    {
                        await _serviceProvider.EnsureOptimisticLockingAsync();
                        Log.Information("Optimistic locking ensured successfully");
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error ensuring optimistic locking");
                        throw;
                    }
                }).GetAwaiter().GetResult();

                Log.Information("Backup database will be ensured automatically when BackupDbContext is first accessed");

                // Load OfferingTypeLabels into cache (needed for online settings merge)
                Log.Information("Loading OfferingTypeLabels into cache");
                UpdateProgress("Lade Angebotsbezeichnungen");
                // The label service is a singleton, so the cache that GetLabelsAsync fills
                // survives disposal of this scope; only the scoped unit of work is released.
                Task.Run(async () =>
                {
                    try
                    {
                        using (var scope = _serviceProvider.CreateScope())
                        {
                            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
                            var labelService = scope.ServiceProvider.GetRequiredService<OfferingTypeLabelService>();
                            // Call GetLabelsAsync to populate cache with database values
                            await labelService.GetLabelsAsync(unitOfWork);
                        }
                        Log.Information("OfferingTypeLabels loaded into cache successfully");
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error loading OfferingTypeLabels - using fallback values");
                        // Don't fail startup - fallback values will be used
                    }
                }).GetAwaiter().GetResult();

                // Initialize ServiceLocator (fallback for legacy code)
                Log.Information("Initializing ServiceLocator");
                UpdateProgress("System ist betriebsbereit");
                // Initialized only after every database step, with the final container.
                ServiceLocator.Initialize(_serviceProvider);
                
                // Add exception handling
                Log.Information("Setting up exception handlers");
                UpdateProgress("Fehlerverwaltung wird eingerichtet");
                // Handlers are attached only after start-up succeeds. Exceptions thrown before
                // this point go to this method's catch instead.
                Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
                Dispatcher.UnhandledException += OnDispatcherUnhandledException;

                // Disable Telerik Touch to avoid TouchManager.IsUpdatePending error
                // TouchManager was not initialized at application level - hence turn it off
                TouchManager.IsTouchEnabled = false;

                // Create and show the main window
                Log.Information("Creating and showing main window");
                UpdateProgress("Öffne Hauptfenster");
                // Resolving constructs MainWindow while the progress window is still open. A
                // constructed window already counts among the application's windows, so closing
                // the progress window next does not leave the application without a window under
                // the default shutdown mode.
                var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
                
                // Close progress window after main window is created
                CloseProgressWindow();
                // Non-null only when the progress window failed and the splash fallback was shown.
                if (_splashScreen != null)
                {
                    _splashScreen.Close(TimeSpan.Zero);
                    _splashScreen = null;
                    Log.Information("Splash screen closed");
                }

                mainWindow.Show();
                
                Log.Information("=== Application Startup Process Completed Successfully ===");
            }
            catch (Exception ex)
            {
                // Catches every failure in the handler, including exceptions rethrown from the
                // blocking database steps.
                Log.Fatal(ex, "Critical error during application startup");

                // An unopenable database file gets the picker and a restart. If that recovery
                // itself throws, the generic fatal dialog follows.
                if (SqliteRetryHelper.IsUnableToOpenError(ex))
                {
                    // The configured database path points at a file that cannot be opened
                    // (disconnected drive, read-only share, corrupt file) - offer a new connection.
                    Log.Warning(ex, "Datenbankdatei konnte beim Start nicht geöffnet werden - zeige Verbindungsauswahl");
                    // Also true when the user cancelled the picker, because shutdown with code 0
                    // has already been requested at that point.
                    if (TryRecoverUnusableDatabase())
                    {
                        return; // New connection chosen - application restart scheduled
                    }
                }

                try
                {
                    // Shows the exception message together with the path of the current log file.
                    MessageBox.Show(
                        $"Ein kritischer Fehler ist beim Starten der Anwendung aufgetreten:\n\n{ex.Message}\n\nDetails wurden in die Log-Datei geschrieben:\n{LoggingService.GetCurrentLogFile()}",
                        "Kritischer Startfehler",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch
                {
                    // Don't let UI exceptions hang the app - just show a generic message
                    MessageBox.Show(
                        $"Kritischer Startfehler: {ex.Message}",
                        "Fehler",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                
                // Exit code 1 marks the failed start; Environment.Exit covers the case where no
                // Application object is available.
                if (Application.Current != null)
                {
                    Current.Shutdown(1); // Exit with non-zero code to indicate error
                }
                else
                {
                    Environment.Exit(1);
                }
            }
        }
              
        /// <summary>
        /// Handles every unhandled dispatcher exception and keeps the application running by
        /// marking it handled. A transient lock gets a wait-and-retry dialog. An unopenable
        /// database file gets the connection picker and a restart. Anything else is logged,
        /// reported in the background and offered to the user to continue or close.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Both the application and dispatcher events deliver the same arguments; handle once.
            if (e.Handled)
            {
                return;
            }

            // Set first, so the exception never terminates the process, whichever branch returns.
            e.Handled = true;

            // Transient SQLite lock error (e.g. parallel OLD-version client): show the
            // friendly retry dialog WITHOUT restarting the app - the user just waits a
            // moment and tries again.
            if (SqliteRetryHelper.IsTransientLockError(e.Exception))
            {
                Log.Warning(e.Exception, "Transienter Datenbank-Sperrfehler abgefangen (database is locked)");
                ShowDatabaseLockedDialog();
                return;
            }

            // Database file cannot be opened at all (wrong path, network drive gone, read-only):
            // the current configuration is unusable, so show the connection picker and restart
            // instead of letting the process die with a confusing error dialog.
            if (SqliteRetryHelper.IsUnableToOpenError(e.Exception))
            {
                Log.Warning(e.Exception, "Datenbankdatei nicht öffenbar - zeige Verbindungsauswahl statt Fehlerdialog");
                // False here means the recovery attempt threw; the application then shuts down
                // with exit code 0 below.
                if (TryRecoverUnusableDatabase())
                {
                    return; // New connection chosen - application restart scheduled
                }

                // User declined to change the connection - exit cleanly instead of hanging.
                Application.Current?.Shutdown(0);
                return;
            }

            Log.Error(e.Exception, "Unhandled dispatcher exception occurred");

            // Send automatic diagnostic package to admin (non-blocking)
            _ = Task.Run(async () =>
            {
                // Runs on the thread pool without being awaited. Before the final container exists
                // the configuration is null and nothing is sent, and any failure in collecting or
                // sending is dropped.
                try
                {
                    var config = _serviceProvider?.GetService<IConfigurationService>()?.Configuration;
                    if (config != null)
                    {
                        var autoCollector = new AutomaticDiagnosticService(config);
                        await autoCollector.SendAutomaticDiagnosticPackageAsync(e.Exception, "DispatcherUnhandledException");
                    }
                }
                catch
                {
                    // Ignore any errors in automatic package collection
                }
            });

            
            // The inner exception's message, if any, goes on its own line; the null branch adds
            // nothing to the text.
            var response = MessageBox.Show(
                $"Ein Fehler in der Anwendung trat auf.\n Wenn dieser Fehler nochmals auftritt, beenden Sie die Anwendung und starten Sie diese erneut.\n\n{e.Exception.Message + (e.Exception.InnerException != null ? "\n" + e.Exception.InnerException.Message : null)}\n\nMöchten Sie mit der Anwendung fortfahren?\n(Wenn Sie 'Nein' wählen, wird die Anwendung geschlossen)\n\nLog-Datei: {LoggingService.GetCurrentLogFile()}",
                "Anwendungsfehler",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Error);

            Log.Information("User response to unhandled exception: {UserResponse}", response);

            // Only No shuts down. Yes and Cancel, including closing the box, both keep the
            // application running.
            if (response == MessageBoxResult.No)
            {
                Log.Information("User chose to shutdown application after unhandled exception");
                Application.Current?.Shutdown();
            }
        }

        // Show the "database locked" recovery dialog as a proper WPF window owned by the
        // main window. Falls back to a plain MessageBox if the window cannot
        // be created or shown - transient lock errors must never produce a fatal exit dialog.
        private void ShowDatabaseLockedDialog()
        {
            try
            {
                var dialog = new DialogWindows.DatabaseLockedDialog();

                // Owner is set only when the application's main window is loaded; otherwise the
                // dialog is shown without an owner.
                var activeWindow = Application.Current?.MainWindow;
                if (activeWindow != null && activeWindow.IsLoaded && activeWindow != dialog)
                {
                    dialog.Owner = activeWindow;
                }

                // Modal, so it blocks the exception handler until the user closes it; the failed
                // operation is not retried here.
                dialog.ShowDialog();
            }
            catch (Exception dialogEx)
            {
                Log.Warning(dialogEx, "Konnte DatabaseLockedDialog nicht anzeigen - verwende Fallback-MessageBox");
                MessageBox.Show(
                    "Die Datenbank ist derzeit durch einen anderen Arbeitsplatz gesperrt.\n\n" +
                    "Bitte warten Sie einen Moment und versuchen Sie es erneut.",
                    "Datenbank gerade in Verwendung",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Order matters. Pending shared settings are flushed while the container still exists,
        /// then the container is disposed. SQLite pools are cleared after the contexts are gone,
        /// and logging closes last so each step can still log.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Log.Information("Application exit requested with code: {ExitCode}", e.ApplicationExitCode);

            try
            {
                // Persist any throttled shared-settings save (e.g. StartupMessageIndex increment)
                // before the process ends, so it is not lost on exit.
                try
                {
                    // Null-conditional, since the container does not exist when start-up failed
                    // before building it.
                    _serviceProvider?.GetService<IConfigurationService>()?.FlushPendingSharedSave();
                }
                catch (Exception shutdownEx)
                {
                    Log.Warning(shutdownEx, "Could not flush pending shared settings on exit");
                }

                // Dispose service provider first
                if (_serviceProvider is IDisposable disposableProvider)
                {
                    disposableProvider.Dispose();
                    Log.Information("Service provider disposed");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error disposing service provider");
            }

            try
            {
                // Release all pooled SQLite connection handles now that the
                // service provider is disposed, so the database file handles are closed.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // Clearing after disposal also covers connections that the disposed contexts
                // returned to the pool.
                Log.Information("SQLite connection pools cleared - database file handles released (WebDAV upload trigger)");
            }
            catch (Exception poolEx)
            {
                Log.Error(poolEx, "Error clearing SQLite connection pools on exit");
            }

            // Flush and close logger safely
            LoggingService.CloseAndFlush();

            base.OnExit(e);
        }

        /// <summary>
        /// Called once per start, before the try block in the Startup handler, so its exceptions
        /// bypass the fatal-error dialog.
        /// </summary>
        private static string GenerateTempFolder()
        {
            // Creates a fresh WebView2 user data folder under the data directory's "tmp"
            // folder, removing stale "webview_*" folders from earlier runs first.
            var path = Path.Combine(DirectoryHelper.DataDirectory(), "tmp");
            
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                // Only folders matching webview_* are removed, so other content of the tmp folder
                // is left alone. A folder that cannot be deleted, for example one still in use, is
                // logged and kept.
                string[] directories = Directory.GetDirectories(path, "webview_*");
                foreach (var directory in directories)
                {
                    try
                    {
                        Directory.Delete(directory, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error deleting directory '{Directory}': {ErrorMessage}", directory, ex.Message);
                    }
                }
            }
            // The "N" format gives 32 hex digits without hyphens, making each run's folder name
            // unique.
            string directoryName = "webview_" + Guid.NewGuid().ToString("N"); 
            string fullPath = Path.Combine(path, directoryName); 
            Directory.CreateDirectory(fullPath);

            return fullPath;
        }

        /// <summary>
        /// Reports one named step to the progress window and lets it repaint. Does nothing while
        /// the window is missing or hidden, so the count only includes steps the user saw; errors
        /// are logged and never stop start-up. Example: with the window visible for every call, the
        /// fifth call passes 5 and logs 5/18.
        /// </summary>
        private void UpdateProgress(string stepName)
        {
            try
            {
                if (_progressWindow == null || !_progressWindow.IsVisible)
                {
                    // Window not available, but continue with app startup
                    return;
                }

                _completedSteps++;
                // The window receives only the running count; TOTAL_STARTUP_STEPS is used just in
                // the debug log.
                _progressWindow.UpdateProgress(stepName, _completedSteps);
                Log.Debug("Startup progress: {StepName} ({CompletedSteps}/{TotalSteps})", stepName, _completedSteps, TOTAL_STARTUP_STEPS);
                
                // Force immediate UI update
                Application.Current?.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                
                // Also give UI time to process the update
                System.Threading.Thread.Sleep(100);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating startup progress for step: {StepName}", stepName);
                // Don't fail app startup if progress window update fails
            }
        }

        // Shows the database connection picker dialog. Returns true if the user picked
        // a working connection, false if cancelled.
        private bool TryPromptForDatabaseConnection(
            IConfigurationService configService,
            IDatabasePathValidationService validationService,
            IServiceProvider loggerProvider,
            string failureReason)
        {
            // Prefers a registered typed logger and otherwise creates one from ILoggerFactory. Any
            // provider set up with AddLogging therefore works, including the bare fallback from
            // TryRecoverUnusableDatabase.
            var pickerLogger = loggerProvider.GetService<ILogger<DatabaseConnectionPickerDialog>>()
                ?? loggerProvider.GetRequiredService<ILoggerFactory>()
                    .CreateLogger<DatabaseConnectionPickerDialog>();

            Window ownerWindow = null;
            // The progress window owns the picker only while it is visible; otherwise the picker
            // is shown without an owner.
            if (_progressWindow != null && _progressWindow.IsVisible)
            {
                ownerWindow = _progressWindow;
            }

            // On success the chosen connection is in configService.Configuration, which the
            // Startup handler reads back right afterwards.
            var connectionChosen = DatabaseConnectionPickerDialog.ShowPicker(
                configService,
                validationService,
                pickerLogger,
                ownerWindow,
                failureReason);

            // Cancelling closes the progress window and requests shutdown with exit code 0 before
            // returning, so every caller must stop its own work on false.
            if (!connectionChosen)
            {
                Log.Information("User cancelled database connection picker - shutting down");
                CloseProgressWindow();
                Shutdown(0);
                return false;
            }

            return true;
        }

        // Last-resort recovery for the "cannot open database file" fatal error: shows the
        // database connection picker and, on success, restarts the application.
        // Returns true when the error is handled (the user exited or a restart was scheduled),
        // false when the recovery itself failed - the caller then falls back to the normal
        // error handling.
        private bool TryRecoverUnusableDatabase()
        {
            try
            {
                // Prefers the final container's configuration service and builds a fresh
                // ConfigurationService when the container is missing.
                var configService = _serviceProvider?.GetService<IConfigurationService>() ?? new ConfigurationService();
                var validationService = new DatabasePathValidationService(
                    _serviceProvider?.GetService<ILogger<DatabasePathValidationService>>());

                // The DI container may not be fully built when this path is hit (error during
                // repository initialization) - fall back to a bare logger provider so the
                // picker dialog can still resolve its logger.
                var loggerProvider = _serviceProvider ?? new ServiceCollection()
                    .AddLogging(builder => builder.AddSerilog(dispose: false))
                    .BuildServiceProvider();

                // When no container exists, a bare provider with only logging is used. Its
                // dispose: false means that provider will not dispose Serilog's static logger.
                var connectionChosen = TryPromptForDatabaseConnection(
                    configService,
                    validationService,
                    loggerProvider,
                    "Die Datenbankdatei konnte nicht geöffnet werden. " +
                    "Das kommt vor, wenn das Laufwerk nicht verbunden ist, der Ordner " +
                    "schreibgeschützt ist oder die Datei beschädigt ist.");

                // Cancellation counts as handled because shutdown has already been requested
                // inside TryPromptForDatabaseConnection.
                if (!connectionChosen)
                {
                    // User explicitly chose to exit - error is knowingly handled.
                    return true;
                }

                Log.Information("Neue Datenbankverbindung gewählt nach SQLite-Open-Fehler - starte neu");
                CloseProgressWindow();
                // The progress window is closed first, then the restart is requested with a 500 ms
                // delay, and the error is reported as handled.
                ApplicationRestarter.RestartApplicationSafe(delay: 500);
                return true;
            }
            catch (Exception recoveryEx)
            {
                // Any exception from the picker or the restart makes the caller fall back to its
                // normal error handling.
                Log.Error(recoveryEx, "Verbindungsauswahl nach SQLite-Open-Fehler ist fehlgeschlagen");
                return false;
            }
        }

        /// <summary>
        /// Tears down the progress window and clears the field, so repeated calls from the picker,
        /// recovery and start-up paths do nothing after the first. Topmost is cleared and the
        /// window hidden before closing, with a 100 ms pause in between.
        /// </summary>
        private void CloseProgressWindow()
        {
            try
            {
                if (_progressWindow != null)
                {
                    try
                    {
                        // Ensure window is not topmost before closing
                        _progressWindow.Topmost = false;
                        _progressWindow.Hide();
                        // Give UI time to process the hide before closing
                        System.Threading.Thread.Sleep(100);
                        _progressWindow.Close();
                        Log.Information("Progress window closed");
                    }
                    catch (Exception closeEx)
                    {
                        Log.Warning(closeEx, "Error closing progress window");
                    }
                    finally
                    {
                        // Cleared even when closing throws, so no later call tries to close the
                        // window again.
                        _progressWindow = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error in CloseProgressWindow - continuing anyway");
                _progressWindow = null;
            }
        }
    }
}
