/*
 * Runs one import chosen by the user: pick a file through an open-file dialog filtered for the
 * import type, parse it on a background thread while a modal progress window is shown, flag
 * children already stored, then hand the result to a preview dialog that writes to the database
 * itself. When that dialog returns true, only the Student and SchoolClass entity types are
 * reloaded through the data proxy. Any exception, including one thrown while parsing, is logged,
 * shown as a German error message and turned into a false result.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using GTP.Dialogs;
using GTP.Entities;
using GTP.Import;
using GTP.UI.Services.Proxy;
using Telerik.Windows.Controls;

namespace GTP.Services;

public class ImportService : IImportService
{
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger<ImportService> _logger;
    /// <summary>
    /// Owner of the progress and preview dialogs, so both stay modal to the same window.
    /// </summary>
    private readonly Window _parentWindow;

    public ImportService(IDataServiceProxy unitOfWork, ILogger<ImportService> logger, Window parentWindow)
    {
        _dataServiceProxy = unitOfWork;
        _logger = logger;
        _parentWindow = parentWindow;
    }

    public async Task<bool> ImportDataAsync(ImportType importType)
    {
        try
        {
            // Select file based on import type
            var selectedFile = SelectImportFile(importType);
            // A cancelled file dialog returns null and ends the import quietly with false, with no
            // error message.
            if (string.IsNullOrEmpty(selectedFile))
            {
                return false;
            }

            // Read and parse the file (with progress dialog)
            var importResult = await ReadImportFileAsync(importType, selectedFile);

            // A null result or one with no students falls through to the generic error message
            // below.
            if (importResult != null && importResult.ImportedStudents.Any())
            {
                // Children already stored (same name and class) start deselectable in the preview.
                await new DuplicateDetectionService(_dataServiceProxy, _logger).MarkDuplicatesAsync(importResult);

                // Show preview dialog
                var previewDialog = new ImportPreviewDialog(importResult, _dataServiceProxy, _logger)
                {
                    Owner = _parentWindow
                };

                // ShowDialog blocks until the preview closes and returns bool?, so a closed window
                // (null) counts as failure just like false.
                var dialogResult = previewDialog.ShowDialog();

                // The preview dialog already handles database operations
                // We just need to reload data if import was successful
                if (dialogResult == true)
                {
                    _logger.LogInformation("Import successful, reloading affected entity types");

                    // Reload specific entity types instead of all data
                    await _dataServiceProxy.LoadEntityTypeAsync<Student>();
                    await _dataServiceProxy.LoadEntityTypeAsync<SchoolClass>();

                    _logger.LogInformation("Entity types reloaded after import");
                }

                return dialogResult == true;
            }

            DialogService.ShowError("Import ist fehlgeschlagen oder es wurden keine Daten gefunden.");
            return false;
        }
        catch (Exception ex)
        {
            // Parsing failures reach this catch too, because the exception stored in the
            // completion source is rethrown when ReadImportFileAsync awaits it.
            _logger.LogError(ex, $"Error during {importType} import");
            DialogService.ShowError($"Fehler beim Import: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Work starts in the Loaded handler so the window is visible before parsing begins; ShowDialog
    /// blocks until the handler closes the window, then the awaited task reports success or
    /// rethrows. Returns whatever the importer returned, which can be null.
    /// </summary>
    private async Task<ImportResult> ReadImportFileAsync(ImportType importType, string filePath)
    {
        ImportResult result = null;

        // Show progress window immediately before any heavy operations
        var progressWindow = new ProgressWindow(_parentWindow, $"{importType}-Daten werden eingelesen...");
        // Bridges the event handler, which nothing can await, back to this method; it is set
        // exactly once, either with a result or with an exception.
        var tcs = new TaskCompletionSource<bool>();

        // Handle the Loaded event to start the import
        progressWindow.Loaded += async (sender, args) =>
        {
            try
            {
                // Reported values are marshalled to the UI thread through the dispatcher before
                // the progress bar is set.
                var progress = new Progress<double>(value =>
                    progressWindow.Dispatcher.Invoke(() => progressWindow.StatusBar.Value = value));

                // Create new instances of collections (fresh start)
                var students = new ObservableCollection<Student>();
                // New empty collections are created for each run and passed to the importer
                // together with the file path.
                var schoolClasses = new ObservableCollection<SchoolClass>();

                // Get importer and read file on background thread
                var importer = GetImporter(importType);
                // Task.Run keeps the UI thread free so the progress window can repaint; the
                // closure writes the importer's return value into result.
                await Task.Run(() =>
                    result = importer.Import(filePath, students, schoolClasses, progress));

                tcs.SetResult(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading import file");
                tcs.SetException(ex);
            }
            finally
            {
                // Closing in finally lets ShowDialog return on both success and failure; without
                // it the caller would wait on a window that never closes.
                progressWindow.Dispatcher.Invoke(() => progressWindow.Close());
            }
        };

        progressWindow.ShowDialog();
        await tcs.Task;

        return result;
    }

    private string SelectImportFile(ImportType importType)
    {
        // The default extension is not used here.
        var (fileFilter, _) = GetFileFilterForImportType(importType);

        // FilterIndex 1 preselects the first description and pattern pair, for Excel the combined
        // *.xlsx;*.csv entry.
        var openFileDialog = new OpenFileDialog
        {
            Filter = fileFilter,
            FilterIndex = 1,
            Title = $"{importType}-Daten importieren"
        };

        return openFileDialog.ShowDialog() == true ? openFileDialog.FileName : null;
    }

    private (string fileFilter, string defaultExtension) GetFileFilterForImportType(ImportType importType)
    {
        // Each filter string alternates description and pattern separated by '|'; unknown types
        // fall back to showing all files.
        return importType switch
        {
            ImportType.DaNiS => ("ZIP-Dateien (*.zip)|*.zip|Alle Dateien (*.*)|*.*", "zip"),
            ImportType.SibankPlus => ("DBF-Dateien (*.dbf)|*.dbf|Alle Dateien (*.*)|*.*", "dbf"),
            ImportType.Magellan => ("Textdateien (*.txt)|*.txt|Alle Dateien (*.*)|*.*", "txt"),
            ImportType.LuSD => ("Excel-Dateien (*.xlsx)|*.xlsx|Alle Dateien (*.*)|*.*", "xlsx"),
            ImportType.WinSchool => ("DBF-Dateien (*.dbf)|*.dbf|Alle Dateien (*.*)|*.*", "dbf"),
            ImportType.Excel => ("Excel/CSV-Dateien (*.xlsx;*.csv)|*.xlsx;*.csv|Excel-Dateien (*.xlsx)|*.xlsx|CSV-Dateien (*.csv)|*.csv|Alle Dateien (*.*)|*.*", "xlsx"),
            ImportType.AsvBw => ("ASV-BW Excel-Dateien (*.xlsx)|*.xlsx|Alle Dateien (*.*)|*.*", "xlsx"),
            ImportType.SchoolSh => ("School SH CSV-Dateien (*.csv)|*.csv|Alle Dateien (*.*)|*.*", "csv"),
            _ => ("Alle Dateien (*.*)|*.*", "*")
        };
    }

    private IImporter GetImporter(ImportType importType)
    {
        // An unknown type throws NotSupportedException; this happens only after a file was chosen,
        // inside the Loaded handler, and ends in the error dialog of ImportDataAsync.
        return importType switch
        {
            ImportType.DaNiS => new DanisImporter(),
            ImportType.SibankPlus => new SibankImporter(),
            ImportType.Magellan => new MagellanImporter(),
            ImportType.LuSD => new LuSDkImporter(),
            ImportType.WinSchool => new DBFImporter(),
            ImportType.Excel => new ExcelImporter(),
            ImportType.AsvBw => new AsvBwImporter(),
            ImportType.SchoolSh => new SchoolShImporter(),
            _ => throw new NotSupportedException($"Import type {importType} is not supported")
        };
    }
}
