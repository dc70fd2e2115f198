/*
 * Runs the first-start flow by reading the ShowWelcome flag from configuration and showing a modal
 * welcome dialog. When the user confirms, it clears and saves that flag, and it may also run the
 * Musterschule import after a second confirmation. The import shows a progress dialog on the UI
 * dispatcher, creates a backup, and reads an SQL script embedded in the assembly. It then executes
 * that script through the data service proxy on a background thread and reloads four entity types.
 * Public methods log failures and return false with an error dialog, while the private SQL step
 * rethrows so the import method can report the error.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using GTP.Config;
using GTP.DialogWindows.Welcome;
using GTP.DialogWindows;
using GTP.Services;
using GTP.Entities;
using GTP.Utils;
using GTP.UI.Services.Proxy;

namespace GTP.Services;
/// <summary>
/// Service that shows the welcome dialog and imports the Musterschule
/// </summary>
public class WelcomeService : IWelcomeService
{
    private readonly IConfigurationService _configurationService;
    private readonly IBackupService _backupService;
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger<WelcomeService> _logger;
    /// <summary>
    /// Only used to resolve the logger that is handed to the progress dialog.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    
    // Musterschule-Ressourcenname im embedded resources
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
        // The constructor parameter is called unitOfWork, but it is stored as the proxy that runs
        // the SQL script and reloads the entities.
        _dataServiceProxy = unitOfWork;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }
    /// <summary>
    /// Shows the welcome dialog if needed
    /// </summary>
    /// <param name="owner">The owner window</param>
    /// <returns>True if the welcome dialog was confirmed, otherwise false</returns>
    public async Task<bool> ShowWelcomeDialogIfNeededAsync(Window? owner = null)
    {
        try
        {
            // Prüfen, ob der Willkommen-Dialog angezeigt werden soll
            _logger.LogInformation("Checking if welcome dialog should be shown. ShowWelcome = {ShowWelcome}", 
                _configurationService.Configuration.ShowWelcome);
                
            // When the flag is false, no dialog is shown and true is still returned, so callers
            // cannot tell an earlier confirmation from a confirmation now.
            if (_configurationService.Configuration.ShowWelcome)
            {
                _logger.LogInformation("ShowWelcome is true, displaying welcome dialog");
                return await ShowWelcomeDialogAsync(owner);
            }
            else
            {
                _logger.LogInformation("ShowWelcome is false, skipping welcome dialog");
            }
            
            return true;
        }
        catch (Exception ex)
        {
            // ShowWelcomeDialogAsync catches its own exceptions, so this handler mostly covers
            // reading the configuration or logging.
            _logger.LogError(ex, "Fehler beim Anzeigen des Welcome-Dialogs");
            return false;
        }
    }
    /// <summary>
    /// Shows the welcome dialog
    /// </summary>
    /// <param name="owner">The owner window</param>
    /// <returns>True if the welcome dialog was confirmed, otherwise false</returns>
    public async Task<bool> ShowWelcomeDialogAsync(Window? owner = null)
    {
        try
        {
            _logger.LogInformation("Creating welcome dialog");
            
            // Verwenden Sie den Willkommen-Dialog
            var welcomeDialog = new WelcomeDialog
            {
                Owner = owner ?? GTP.Utils.WindowHelper.GetSafeOwner()
            };
            
            _logger.LogInformation("Showing welcome dialog");
            // ShowDialog blocks until the window closes and returns a nullable bool; comparing
            // with true turns both false and null into false.
            var result = welcomeDialog.ShowDialog() == true;
                
            _logger.LogInformation("Welcome dialog result: {Result}, ShouldImportMusterschule: {ShouldImport}", 
                result, welcomeDialog.ShouldImportMusterschule);
            
            if (result)
            {
                _logger.LogInformation("Setting ShowWelcome to false and saving configuration");
                // The flag is cleared and saved before the import question, so the welcome dialog
                // does not come back even when the import is declined or fails.
                _configurationService.Configuration.ShowWelcome = false;
                _configurationService.SaveConfiguration();
                
                // Prüfen, ob Musterschule importiert werden soll
                if (welcomeDialog.ShouldImportMusterschule)
                {
                    _logger.LogInformation("User selected Musterschule import, showing confirmation dialog");
                    // This second prompt only decides whether the import runs and does not change
                    // what this method returns.
                    bool confirmResult = DialogService.Confirm("Möchten Sie die Musterschule wirklich laden?\n\nDiese Aktion wird die Daten der Musterschule erzeugen.", null, "Ja", "Nein");
                    if (confirmResult)
                    {
                        _logger.LogInformation("User confirmed Musterschule import, starting import process");
                        // ImportMusterschuleAsync handles its own errors and returns a bool that
                        // is not checked here, so this method returns true whether or not the
                        // import succeeds.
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
            // owner may still be null here, because the fallback owner is only used for the
            // welcome dialog itself.
            DialogService.ShowError($"Ein Fehler ist beim Anzeigen des Willkommen-Dialogs aufgetreten:\n{ex.Message}", owner, "Fehler");
            return false;
        }
    }
    /// <summary>
    /// Imports the Musterschule automatically
    /// </summary>
    /// <returns>True if the import was successful, otherwise false</returns>
    public async Task<bool> ImportMusterschuleAsync()
    {
        try
        {
            _logger.LogInformation("=== Starting Musterschule Import Process (Modern UI) ===");
            var importResult = false;
            
            // The progress dialog is created through the dispatcher because WPF windows must be
            // created and used on the UI thread; the service passes itself to the dialog.
            await Application.Current!.Dispatcher.InvokeAsync(() =>
            {
                var progressLogger = _serviceProvider.GetService<ILogger<MusterschuleProgressDialog>>();
                MusterschuleProgressDialog.ShowImportDialog(
                    GTP.Utils.WindowHelper.GetSafeOwner(),
                    this,
                    progressLogger);
                
                // importResult becomes true once ShowImportDialog returns; if that call throws,
                // the awaited dispatcher call rethrows into the catch block below.
                importResult = true;
            });
            if (!importResult) return false;
            
            // Führe den eigentlichen Import durch
            await ExecuteRealImportAsync();
            
            // Reached only when the backup attempt, the SQL execution and all four entity reloads
            // completed without throwing.
            _logger.LogInformation("=== Musterschule Import Process Completed ===");
            // Zeige den modernen Erfolgsdialog
            await Application.Current!.Dispatcher.InvokeAsync(() =>
            {
                // Like the progress dialog, the success dialog is marshalled to the UI thread,
                // because the previous awaits used ConfigureAwait(false) and may resume elsewhere.
                MusterschuleSuccessDialog.ShowSuccessDialog(GTP.Utils.WindowHelper.GetSafeOwner());
            });
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Importieren der Musterschule");
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The message includes the current log file path from LoggingService, so the user
                // can find the full exception details.
                DialogService.ShowError($"Ein Fehler ist beim Importieren der Musterschule aufgetreten:\n{ex.Message}\n\nDetails in der Log-Datei: {LoggingService.GetCurrentLogFile()}", "Import-Fehler");
            });
            
            return false;
        }
    }
    /// <summary>
    /// Führt den eigentlichen Import aus
    /// </summary>
    public async Task ExecuteRealImportAsync()
    {
        // Erstelle ein Backup vor dem Import
        _logger.LogInformation("Creating backup before Musterschule import");
        // The format yyyy-MM-dd HH-mm-ss puts hyphens between hours, minutes and seconds, so the
        // name contains no colons.
        var backupName = $"Backup vor Musterschule-Import {DateTime.Now:yyyy-MM-dd HH-mm-ss}";
        // The two nulls are passed to CreateBackupAsync as they are; ConfigureAwait(false) lets
        // the rest of this method continue off the UI thread.
        var backup = await _backupService.CreateBackupAsync(backupName, null, null).ConfigureAwait(false);
        
        // A null backup is only logged as a warning, and the import then runs without a restore
        // point.
        if (backup != null)
        {
            _logger.LogInformation("Backup created successfully: {BackupName}", backupName);
        }
        else
        {
            _logger.LogWarning("Backup creation failed, but continuing with import");
        }
        
        // SQL-basierter Import: Führe das komplette Musterschule-SQL aus
        _logger.LogInformation("Starting SQL-based database recreation on background thread");
        // Task.Run moves loading, execution and reloading onto a thread-pool thread; any exception
        // from ExecuteMusterschuleSqlAsync passes through this await up to
        // ImportMusterschuleAsync.
        await Task.Run(async () => await ExecuteMusterschuleSqlAsync()).ConfigureAwait(false);
    }
    
    /// <summary>
    /// Prüft, ob das Musterschule-SQL-Script als Embedded Resource verfügbar ist
    /// </summary>
    public bool IsMusterschuleAvailable()
    {
        try
        {
            // Opening the stream is the whole check, since GetManifestResourceStream returns null
            // for a name that is not embedded, and the using disposes the stream straight away.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(MUSTERSCHULE_RESOURCE_NAME);
            var available = stream != null;
            _logger.LogDebug("Checking Musterschule SQL resource availability: {Available}", available);
            return available;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking Musterschule SQL resource availability");
            return false;
        }
    }
    
    /// <summary>
    /// Führt das eingebettete Musterschule-SQL-Script aus
    /// </summary>
    private async Task ExecuteMusterschuleSqlAsync()
    {
        try
        {
            _logger.LogInformation("Loading embedded SQL script");
            
            // Lade SQL-Script aus Embedded Resource
            var assembly = Assembly.GetExecutingAssembly();
            // Uses the same constant as IsMusterschuleAvailable, so both methods agree on whether
            // the script exists.
            using var stream = assembly.GetManifestResourceStream(MUSTERSCHULE_RESOURCE_NAME);
            
            if (stream == null)
            {
                throw new InvalidOperationException($"Musterschule SQL resource not found: {MUSTERSCHULE_RESOURCE_NAME}");
            }
            
            using var reader = new StreamReader(stream);
            // The whole script is read into one string; StreamReader uses a byte-order mark if one
            // is present and otherwise reads UTF-8.
            var sql = await reader.ReadToEndAsync().ConfigureAwait(false);
            
            _logger.LogInformation("SQL script loaded, length: {Length} characters", sql.Length);
            
            // Führe das SQL-Script aus
            _logger.LogInformation("Executing SQL script via DataService");
            // The full script goes to the proxy as one command, not split into statements.
            await _dataServiceProxy.ExecuteCommandAsync(sql).ConfigureAwait(false);
            
            _logger.LogInformation("SQL script executed successfully");
            
            // Lade die aktualisierten Daten in die ViewModels
            _logger.LogInformation("Reloading all entity types to refresh ViewModels");
            // The four types are reloaded one after another, and only after the script has run, so
            // the loaded data reflects what the script wrote.
            await _dataServiceProxy.LoadEntityTypeAsync<Teacher>().ConfigureAwait(false);
            await _dataServiceProxy.LoadEntityTypeAsync<SchoolClass>().ConfigureAwait(false);
            await _dataServiceProxy.LoadEntityTypeAsync<Student>().ConfigureAwait(false);
            await _dataServiceProxy.LoadEntityTypeAsync<Offering>().ConfigureAwait(false);
            
            // After the reloads, the method still waits one second before it returns to
            // ExecuteRealImportAsync.
            _logger.LogInformation("All entity types reloaded successfully");
            
            // Zusätzliche Verzögerung für Datenbankschreibung
            await Task.Delay(1000);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing Musterschule SQL script");
            // Rethrowing after logging lets ImportMusterschuleAsync catch the failure, show the
            // import error dialog and return false.
            throw;
        }
    }
    
}
