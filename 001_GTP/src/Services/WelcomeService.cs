/*
 * Runs the first-start flow. If the configuration asks for it, a welcome dialog is shown, and once
 * it is accepted the flag is cleared and saved. If the user picked the demo school and then
 * confirms, the demo import follows. The import takes a backup, runs an embedded SQL script while
 * the data service is flagged as bulk importing, brings the schema up to date, applies demo
 * settings, and reloads the entity caches. It then raises load notifications for students and
 * classes and seeds the online daily-selection history if that API client is registered. Failures
 * are logged; the dialog-facing methods show error messages and return false instead of throwing.
 */
using GTP.Config;
using GTP.DialogWindows;
using GTP.DialogWindows.Welcome;
using GTP.Entities;
using GTP.Services;
using GTP.UI.Services.Proxy;
using GTP.Utils;
using GTPPersistence.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace GTP.Services;

/// <summary>
/// Service for managing the welcome dialog and related startup tasks
/// </summary>
public class WelcomeService : IWelcomeService
{
    /// <summary>
    /// Holds the ShowWelcome flag and the shared settings that the demo import overwrites.
    /// </summary>
    private readonly IConfigurationService _configurationService;
    private readonly IBackupService _backupService;
    /// <summary>
    /// Data access used to run the SQL script, reload entity caches and raise change notifications;
    /// its IsBulkImporting flag is set only for the duration of the import.
    /// </summary>
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger<WelcomeService> _logger;
    /// <summary>
    /// Used to resolve optional services (progress dialog logger, schema upgrader, parent app API
    /// client); a missing service is skipped, not treated as an error.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Manifest resource name of the embedded demo script, shared by the availability check and the
    /// script execution.
    /// </summary>
    private const string MUSTERSCHULE_RESOURCE_NAME = "GTP.sql.musterschule.sql";

    public WelcomeService(
        IConfigurationService configurationService,
        IBackupService backupService,
        IDataServiceProxy unitOfWork,
        IServiceProvider serviceProvider,
        ILogger<WelcomeService> logger)
    {
        _configurationService = configurationService;
        _backupService = backupService;
        _dataServiceProxy = unitOfWork;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// Checks if welcome dialog should be shown and displays it if needed
    /// </summary>
    /// <param name="owner">Optional owner window</param>
    /// <returns>True if welcome dialog completed successfully, false otherwise</returns>
    public async Task<bool> ShowWelcomeDialogIfNeededAsync(Window? owner = null)
    {
        try
        {
            _logger.LogInformation("Checking if welcome dialog should be shown. ShowWelcome = {ShowWelcome}",
                _configurationService.Configuration.ShowWelcome);

            if (_configurationService.Configuration.ShowWelcome)
            {
                _logger.LogInformation("ShowWelcome is true, displaying welcome dialog");
                // The result of the explicit dialog becomes the result here, so a cancelled
                // welcome dialog yields false.
                return await ShowWelcomeDialogAsync(owner);
            }
            else
            {
                _logger.LogInformation("ShowWelcome is false, skipping welcome dialog");
                // Returning true means startup can continue normally when the welcome step was
                // already done.
                return true; // No welcome needed
            }
        }
        catch (Exception ex)
        {
            // Mainly catches failures reading the configuration, because ShowWelcomeDialogAsync
            // handles its own exceptions.
            _logger.LogError(ex, "Fehler beim Anzeigen des Welcome-Dialogs");
            return false;
        }
    }

    /// <summary>
    /// Shows the welcome dialog explicitly
    /// </summary>
    /// <param name="owner">Optional owner window</param>
    /// <returns>True if dialog completed successfully, false otherwise</returns>
    public async Task<bool> ShowWelcomeDialogAsync(Window? owner = null)
    {
        try
        {
            _logger.LogInformation("Creating welcome dialog");
            // Create and show the welcome dialog
            var welcomeDialog = new WelcomeDialog
            {
                Owner = owner ?? WindowHelper.GetSafeOwner()
            };

            _logger.LogInformation("Showing welcome dialog");
            // ShowDialog is modal and returns null when closed without a DialogResult; that counts
            // as cancelled.
            var result = welcomeDialog.ShowDialog() ?? false;
            _logger.LogInformation("Welcome dialog result: {Result}, ShouldImportMusterschule: {ShouldImport}", result, welcomeDialog.ShouldImportMusterschule);

            if (result)
            {
                _logger.LogInformation("Setting ShowWelcome to false and saving configuration");
                // Welcome was shown - mark it as no longer needed
                _configurationService.Configuration.ShowWelcome = false;
                _configurationService.SaveConfiguration();

                // Check if user wants to import Musterschule
                if (welcomeDialog.ShouldImportMusterschule)
                {
                    _logger.LogInformation("User selected Musterschule import, showing confirmation dialog");
                    // Confirm before destructive import
                    var confirm = DialogService.Confirm("Möchten Sie die Musterschule wirklich laden?\n\nDiese Aktion wird die Daten der Musterschule erzeugen.", null, "Ja", "Nein");
                    if (confirm)
                    {
                        _logger.LogInformation("User confirmed Musterschule import, starting import process");
                        // The import's boolean result is ignored; this method still returns true
                        // for an accepted dialog, and import failures are reported to the user by
                        // ImportMusterschuleAsync itself.
                        await ImportMusterschuleAsync();
                    }
                    else
                    {
                        _logger.LogInformation("User cancelled Musterschule import");
                    }
                }
                else
                {
                    _logger.LogInformation("User did not select Musterschule import");
                }
            }
            else
            {
                _logger.LogInformation("Welcome dialog was cancelled by user");
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Anzeigen des Welcome-Dialogs");
            // Any failure here ends with false for the caller, after the user has been shown the
            // message.
            DialogService.ShowError($"Ein Fehler ist beim Anzeigen des Willkommen-Dialogs aufgetreten:\n{ex.Message}", owner, "Fehler");
            return false;
        }
    }

    /// <summary>
    /// Imports the Musterschule data
    /// This loads an example school with classes and students for demonstration
    /// </summary>
    /// <returns>True if import succeeded, false otherwise</returns>
    public async Task<bool> ImportMusterschuleAsync()
    {
        try
        {
            _logger.LogInformation("=== Starting Musterschule Import Process (Modern UI) ===");

            // Step 1: Show progress dialog
            bool importResult = false;
            // Dialog work is marshalled to the UI thread because this method may resume on a
            // thread-pool thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var logger = _serviceProvider.GetService<ILogger<MusterschuleProgressDialog>>();
                MusterschuleProgressDialog.ShowImportDialog(WindowHelper.GetSafeOwner(), this, logger);
                importResult = true;
            });

            if (!importResult)
            {
                return false;
            }

            // Step 2: Execute the real import
            await ExecuteRealImportAsync();

            _logger.LogInformation("=== Musterschule Import Process Completed ===");

            // Step 3: Show modern success dialog
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                MusterschuleSuccessDialog.ShowSuccessDialog(WindowHelper.GetSafeOwner());
            });

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Importieren der Musterschule");
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The message includes the current log file path so the user can find the logged
                // exception details.
                DialogService.ShowError($"Ein Fehler ist beim Importieren der Musterschule aufgetreten:\n{ex.Message}\n\nDetails in der Log-Datei: {LoggingService.GetCurrentLogFile()}", "Import-Fehler");
            });
            return false;
        }
    }

    /// <summary>
    /// Executes the actual Musterschule import using SQL-based database recreation
    /// </summary>
    public async Task ExecuteRealImportAsync()
    {
        // Step 1: Create backup BEFORE deleting existing data.
        // Backup runs on a thread-pool thread and must NOT block the WPF UI thread (await).
        _logger.LogInformation("Creating backup before Musterschule import");
        // The time part uses hyphens instead of colons, so the backup name contains no colons.
        var backupName = $"Backup vor Musterschule-Import {DateTime.Now:yyyy-MM-dd HH-mm-ss}";
        // ConfigureAwait(false) means the rest of this method may run on a thread-pool thread, not
        // the UI thread.
        var backupPath = await _backupService.CreateBackupAsync(backupName).ConfigureAwait(false);

        if (backupPath != null)
        {
            _logger.LogInformation("Backup created successfully: {BackupName}", backupName);
        }
        else
        {
            // A null path means no backup was made; the import goes ahead anyway, so existing data
            // is not protected by a backup in that case.
            _logger.LogWarning("Backup creation failed, but continuing with import");
        }

        // Step 2: Execute embedded Musterschule SQL script on a background thread
        // while bulk importing is flagged; afterwards notify about reloaded students and classes.
        _logger.LogInformation("Starting SQL-based database recreation on background thread");
        // Set before the script runs and always reset in the finally block, even when the import
        // throws.
        _dataServiceProxy.IsBulkImporting = true;
        var importSuccess = false;
        try
        {
            // importSuccess is set only if the script step did not throw; a failure leaves it
            // false and the exception leaves this method after the finally block.
            await Task.Run(async () => { await ExecuteMusterschuleSqlAsync(); }).ConfigureAwait(false);
            importSuccess = true;
        }
        finally
        {
            _dataServiceProxy.IsBulkImporting = false;
            if (importSuccess)
            {
                // Load notifications and history seeding happen only after a successful import,
                // and only after bulk mode has been switched off.
                _dataServiceProxy.RaiseEntityTypeChanged(typeof(Student), "Load");
                _dataServiceProxy.RaiseEntityTypeChanged(typeof(SchoolClass), "Load");
                await SeedOnlineHistoryAfterMusterschuleAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Best-effort step: a missing API client or any exception is only logged, so the demo import
    /// still counts as successful.
    /// </summary>
    private async Task SeedOnlineHistoryAfterMusterschuleAsync()
    {
        try
        {
            var api = _serviceProvider.GetService<GTP.Services.OnlineParentApp.OnlineParentAppApiClient>();
            if (api == null)
            {
                _logger.LogInformation("Keine Eltern-App konfiguriert – Tageswahl-Verlauf bleibt leer");
                return;
            }

            // The result may be null; the null-conditional reads let the log line still be written
            // in that case.
            var seed = await api.SeedDailySelectionHistoryDemoAsync().ConfigureAwait(false);
            _logger.LogInformation(
                "Musterschule-Tageswahl-Verlauf: seeded={Seeded}, rows={Rows}, {Message}",
                seed?.Seeded,
                seed?.Rows,
                seed?.Message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Tageswahl-Verlauf konnte nach dem Musterschule-Laden nicht befüllt werden");
        }
    }

    /// <summary>
    /// Copies the demo school's settings into the shared configuration, saves it, and flushes any
    /// pending shared save before telling listeners about the change. Errors are logged as warnings
    /// and never stop the import.
    /// </summary>
    private void ApplyMusterschuleDemoSettings()
    {
        try
        {
            MusterschuleSettingsApplier.ApplyToConfiguration(_configurationService.Configuration);
            _configurationService.SaveConfiguration();
            _configurationService.FlushPendingSharedSave();

            var dispatcher = Application.Current?.Dispatcher;
            // This runs inside the Task.Run from ExecuteRealImportAsync, so it is normally off the
            // UI thread; the notification is then invoked synchronously on the dispatcher. Without
            // a dispatcher, or when already on the UI thread, it is called directly.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => _configurationService.NotifySharedSettingsChanged());
            }
            else
            {
                _configurationService.NotifySharedSettingsChanged();
            }

            _logger.LogInformation("Musterschule-Vorlagen und Schuldaten übernommen");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Musterschule-Vorlagen konnten nicht übernommen werden");
        }
    }

    /// <summary>
    /// Checks if the Musterschule SQL resource is available
    /// </summary>
    /// <returns>True if available</returns>
    public bool IsMusterschuleAvailable()
    {
        try
        {
            // The stream is opened only to test for the resource and is disposed at the end of the
            // try block.
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(MUSTERSCHULE_RESOURCE_NAME);

            var isAvailable = stream != null;

            _logger.LogDebug("Checking Musterschule SQL resource availability: {Available}", isAvailable);
            return isAvailable;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking Musterschule SQL resource availability");
            return false;
        }
    }

    /// <summary>
    /// Executes the embedded Musterschule SQL script
    /// </summary>
    private async Task ExecuteMusterschuleSqlAsync()
    {
        try
        {
            _logger.LogInformation("Loading embedded SQL script");

            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(MUSTERSCHULE_RESOURCE_NAME);

            // A missing resource throws, so the repair path in the catch block below runs and the
            // import is reported as failed.
            if (stream == null)
            {
                throw new InvalidOperationException($"Musterschule SQL resource not found: {MUSTERSCHULE_RESOURCE_NAME}");
            }

            using var reader = new StreamReader(stream);
            var sqlScript = await reader.ReadToEndAsync().ConfigureAwait(false);

            _logger.LogInformation("SQL script loaded, length: {Length} characters", sqlScript.Length);

            // Execute the SQL script via DataService
            _logger.LogInformation("Executing SQL script via DataService");

            // The whole script is passed in one call; whatever it replaces in the database is
            // decided by the script contents.
            await _dataServiceProxy.ExecuteCommandAsync(sqlScript).ConfigureAwait(false);

            _logger.LogInformation("SQL script executed successfully");

            // The script may leave an older schema, so the upgrader brings it to the current one
            // before settings are applied and data is reloaded; without a registered upgrader this
            // step is skipped.
            var schemaUpgrader = _serviceProvider.GetService<SchemaUpgradeService>();
            if (schemaUpgrader != null)
            {
                await schemaUpgrader.EnsureSchemaUpToDateAsync().ConfigureAwait(false);
                _logger.LogInformation("Schema after Musterschule import is up to date");
            }

            ApplyMusterschuleDemoSettings();

            // Caches are reloaded from the recreated database in the order AdHocOffering, Teacher,
            // SchoolClass, Student, Offering.
            await _dataServiceProxy.LoadEntityTypeAsync<AdHocOffering>().ConfigureAwait(false);

            // Reload all entity types to refresh ViewModels
            _logger.LogInformation("Reloading all entity types to refresh ViewModels");

            // Reload all main entity types with caches
            await _dataServiceProxy.LoadEntityTypeAsync<Teacher>().ConfigureAwait(false);
            await _dataServiceProxy.LoadEntityTypeAsync<SchoolClass>().ConfigureAwait(false);
            await _dataServiceProxy.LoadEntityTypeAsync<Student>().ConfigureAwait(false);
            await _dataServiceProxy.LoadEntityTypeAsync<Offering>().ConfigureAwait(false);

            _logger.LogInformation("All entity types reloaded successfully");

            // Add a small delay to allow UI to update properly
            await Task.Delay(1000);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing Musterschule SQL script");
            try
            {
                // After a failed script, the same schema upgrade is tried so the application can
                // still start; a failure of that repair is logged and does not replace the
                // original exception.
                var schemaUpgrader = _serviceProvider.GetService<SchemaUpgradeService>();
                if (schemaUpgrader != null)
                {
                    await schemaUpgrader.EnsureSchemaUpToDateAsync().ConfigureAwait(false);
                    _logger.LogWarning("Schema after failed Musterschule import was repaired so the application can start");
                }
            }
            catch (Exception repairException)
            {
                _logger.LogError(repairException, "Schema repair after failed Musterschule import also failed");
            }
            // Rethrowing keeps the original exception, so the caller skips the load notifications
            // and shows the import error.
            throw;
        }
    }
}
