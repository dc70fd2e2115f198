/*
 * Hosts a CSV import as a WPF window in which each CSV column is mapped to a target field. The
 * constructor builds a view model around the parser and data proxy, loads the file and adds one
 * preview-grid column per column mapping; headers refresh whenever a mapping's target field
 * changes. On Import, the mapping is validated and the import runs on a worker thread behind a
 * modal progress window. Duplicates are then marked and a preview dialog decides whether this
 * window closes with a true result. A nested adapter routes the view model's log calls to the
 * dialog's logger.
 */
using GTP.Import;
using GTP.Models;
using GTP.Services;
using GTP.UI.Services.Proxy;
using GTP.ViewModels;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GTP.DialogWindows
{
    /// <summary>
    /// Dialog for flexible CSV import with drag and drop column mapping
    /// </summary>
    public partial class FlexibleCsvImportDialog : Window
    {
        /// <summary>
        /// Created once in the constructor and used as the DataContext, so bindings and the
        /// code-behind share the same mapping and import state.
        /// </summary>
        private readonly FlexibleCsvImportViewModel _viewModel;
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly Microsoft.Extensions.Logging.ILogger<FlexibleCsvImportDialog> _logger;
        /// <summary>
        /// Written by the progress window's Loaded handler after the worker task finishes, then
        /// read by ImportButton_Click once the progress dialog has returned.
        /// </summary>
        private ImportResult? _importResult;

        public FlexibleCsvImportDialog(string csvFilePath, FlexibleCsvParserService parserService, IDataServiceProxy dataServiceProxy, Microsoft.Extensions.Logging.ILogger<FlexibleCsvImportDialog> logger)
        {
            InitializeComponent();

            _dataServiceProxy = dataServiceProxy;
            _logger = logger;

            // Create the view model with required dependencies
            _viewModel = new FlexibleCsvImportViewModel(
                parserService,
                dataServiceProxy,
                logger != null
                    ? new ForwardingLogger(logger)
                    : Microsoft.Extensions.Logging.Abstractions.NullLogger<FlexibleCsvImportViewModel>.Instance);

            // Set up data context
            DataContext = _viewModel;

            // Load the CSV file
            try
            {
                // This runs inside the constructor. If loading fails, the error is shown and the
                // window closes itself as soon as it is loaded.
                _viewModel.LoadCsvFile(csvFilePath);

                // Setup the preview grid after loading the file
                SetupPreviewGrid();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading CSV file in dialog");
                DialogService.ShowError($"Fehler beim Laden der CSV-Datei:\n{ex.Message}", "Fehler");
                Loaded += (s, e) => Close();
            }
        }

        /// <summary>
        /// Keeps the grid's first column and appends column i+1 bound to Cells[i] for mapping i.
        /// For example, three mappings give four columns, and column 2 shows Cells[1] under mapping
        /// 1's field name.
        /// </summary>
        private void SetupPreviewGrid()
        {
            // First try to find the grid by name
            RadGridView? previewGrid = FindName("PreviewGrid") as RadGridView;

            if (previewGrid == null)
            {
                previewGrid = FindName("PreviewGrid") as RadGridView;
            }

            // If still not found, try to find it in the visual tree
            if (previewGrid == null)
            {
                // Depth-first search that returns the first RadGridView anywhere under the window,
                // which is not necessarily the one named PreviewGrid.
                previewGrid = FindVisualChild<RadGridView>(this);
            }

            // If we still can't find it, log a warning and return
            if (previewGrid == null)
            {
                _logger.LogWarning("Preview grid not found in visual tree");
                return;
            }

            // Clear any existing columns except the first one
            while (previewGrid.Columns.Count > 1)
            {
                // Removing at index 1 until only one column is left keeps column 0 and drops stale
                // dynamic columns, so a repeated setup does not duplicate them.
                previewGrid.Columns.RemoveAt(1);
            }

            // Create dynamic columns based on the file columns
            for (int i = 0; i < _viewModel.Mapping.ColumnMappings.Count; i++)
            {
                CsvColumnMapping mapping = _viewModel.Mapping.ColumnMappings[i];

                // The header and cell index both come from position i in ColumnMappings, so that
                // list's order must match the order of values in each preview row's Cells.
                var column = new Telerik.Windows.Controls.GridViewDataColumn
                {
                    Header = mapping.MappedField.GetDisplayName(),
                    DataMemberBinding = new System.Windows.Data.Binding($"Cells[{i}]"),
                    Width = new GridViewLength(150),
                    TextAlignment = TextAlignment.Left
                };

                previewGrid.Columns.Add(column);
            }

            // Update column headers when property changes
            _viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(FlexibleCsvImportViewModel.Mapping))
                {
                    UpdatePreviewGridHeaders();
                }
            };

            // Also need to update when individual mappings change
            foreach (CsvColumnMapping originalMapping in _viewModel.Mapping.ColumnMappings)
            {
                // Handlers are attached only to mappings present at this moment; mappings added to
                // the collection later get no header refresh or command call from here.
                originalMapping.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == nameof(CsvColumnMapping.MappedField))
                    {
                        UpdatePreviewGridHeaders();

                        // Notify the ViewModel about the column mapping change
                        _viewModel.ColumnMappingChangedCommand.Execute(originalMapping);
                    }
                };
            }
        }

        /// <summary>
        /// Updates headers in place instead of rebuilding columns, again offsetting by one for the
        /// fixed first column. The loop stops at whichever count runs out first: with five mappings
        /// and four grid columns, only headers 1 to 3 change.
        /// </summary>
        private void UpdatePreviewGridHeaders()
        {
            var previewGrid = FindVisualChild<RadGridView>(this);
            if (previewGrid == null || previewGrid.Columns.Count <= 1)
                return;

            // Update headers for mapped columns
            for (int i = 0; i < _viewModel.Mapping.ColumnMappings.Count && (i + 1) < previewGrid.Columns.Count; i++)
            {
                var mapping = _viewModel.Mapping.ColumnMappings[i];
                previewGrid.Columns[i + 1].Header = mapping.MappedField.GetDisplayName();
            }
        }

        // Helper method to find a child of the given type within the visual tree
        private T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Pre-order recursion: a parent's direct child is checked before its descendants, and
            // the first match ends the search. It returns null if nothing matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is T typedChild)
                {
                    return typedChild;
                }

                var foundChild = FindVisualChild<T>(child);
                if (foundChild != null)
                {
                    return foundChild;
                }
            }

            return null;
        }

        /// <summary>
        /// Nothing runs when the mapping is invalid. Otherwise the window stays open unless the
        /// preview dialog returns true, so the user can adjust the mapping and import again.
        /// </summary>
        private async void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _logger.LogInformation("User clicked Import button");

                if (!_viewModel.IsValid)
                {
                    DialogService.ShowError("Das Mapping ist ungültig. Bitte korrigieren Sie die Zuordnungen.", "Ungültiges Mapping");
                    return;
                }

                // Show progress window
                var progressWindow = new ProgressWindow(this, "CSV-Daten werden importiert...");
                // Links the progress window's Loaded handler to this method: the handler reports
                // success or failure through it, and awaiting its Task afterwards rethrows any
                // import exception into the outer catch.
                var tcs = new TaskCompletionSource<bool>();

                progressWindow.Loaded += async (s, args) =>
                {
                    try
                    {
                        // Create progress reporter
                        var progress = new Progress<double>(value =>
                        {
                            // Progress<T> posts to the context captured when it was created on the
                            // UI thread, and BeginInvoke queues the bar update on the progress
                            // window's dispatcher without blocking the reporting thread.
                            progressWindow.Dispatcher.BeginInvoke(() =>
                            {
                                progressWindow.StatusBar.Value = value;
                            });
                        });

                        // Execute import
                        var importResult = await Task.Run(() => _viewModel.ExecuteImportAsync(progress));

                        // Storing the result before SetResult ensures it is set by the time the
                        // awaiting code reads it.
                        _importResult = importResult;

                        // Signal completion
                        tcs.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error during import execution");
                        // SetException rather than a rethrow, because an exception escaping an
                        // async void event handler would not reach this method's catch block.
                        tcs.SetException(ex);
                    }
                    finally
                    {
                        // Closing in finally ends the modal loop of ShowDialog on both success and
                        // failure. Without it the progress window would stay open and the await
                        // below would never be reached.
                        progressWindow.Dispatcher.Invoke(() => progressWindow.Close());
                    }
                };

                // ShowDialog blocks here while Loaded fires and the import runs. It returns once
                // the finally block closes the window.
                progressWindow.ShowDialog();

                // Wait for import to complete
                await tcs.Task;

                // Now handle the results
                if (_importResult != null && _importResult.ImportedStudents.Any())
                {
                    _logger.LogInformation("Showing import preview dialog with {Count} students",
                        _importResult.ImportedStudents.Count);

                    // Runs only when at least one student was imported, so the preview dialog
                    // receives results already marked against existing data.
                    await new DuplicateDetectionService(_dataServiceProxy, _logger).MarkDuplicatesAsync(_importResult);

                    // Show import preview dialog
                    var previewDialog = new GTP.Dialogs.ImportPreviewDialog(
                        _importResult,
                        _dataServiceProxy,
                        _logger)
                    {
                        Owner = this
                    };

                    bool? previewResult = previewDialog.ShowDialog();

                    // A false or null result from the preview leaves this dialog open with no
                    // DialogResult set.
                    if (previewResult == true)
                    {
                        _logger.LogInformation("Import completed successfully");
                        DialogResult = true;
                        Close();
                    }
                }
                else
                {
                    DialogService.ShowError("Import hat keine Daten gefunden oder es sind Fehler aufgetreten.", "Import-Fehler");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during import process");
                DialogService.ShowError($"Fehler beim Import:\n{ex.Message}", "Import-Fehler");
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _logger.LogInformation("User cancelled flexible CSV import");
            // Setting DialogResult on a window shown with ShowDialog tells the caller the import
            // was cancelled; the explicit Close follows.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Lets the view model, which needs ILogger&lt;FlexibleCsvImportViewModel&gt;, write
        /// through the dialog's ILogger&lt;FlexibleCsvImportDialog&gt;. Every member passes its
        /// call straight to the inner logger, so level checks and scopes behave as they do on the
        /// dialog's logger.
        /// </summary>
        private sealed class ForwardingLogger : Microsoft.Extensions.Logging.ILogger<FlexibleCsvImportViewModel>
        {
            private readonly Microsoft.Extensions.Logging.ILogger _inner;

            public ForwardingLogger(Microsoft.Extensions.Logging.ILogger inner) => _inner = inner;

            IDisposable? Microsoft.Extensions.Logging.ILogger.BeginScope<TState>(TState state) => _inner.BeginScope(state);

            bool Microsoft.Extensions.Logging.ILogger.IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => _inner.IsEnabled(logLevel);

            void Microsoft.Extensions.Logging.ILogger.Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
                => _inner.Log(logLevel, eventId, state, exception, formatter);
        }
    }
}
