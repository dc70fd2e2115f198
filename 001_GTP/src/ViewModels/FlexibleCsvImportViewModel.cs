/*
 * Drives a CSV import screen: a file is parsed into a column mapping, its first rows are shown as
 * a preview, and the assignment of columns to student fields is validated again whenever the user
 * changes it. LoadCsvFile must run first, because it sets Mapping, which every other method reads.
 * ExecuteImportAsync then walks all rows and reads each field through the column the mapping
 * assigns to it. It converts yes/no and date text and gathers students and distinct class names
 * into an ImportResult. The first failing row stops the whole import with an exception that names
 * that row.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GTP.Import;
using GTP.Models;
using GTP.Services;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging;

namespace GTP.ViewModels
{
    public partial class FlexibleCsvImportViewModel : ViewModelBase
    {
        /// <summary>
        /// Turns a file into the CsvImportMapping that holds both the raw rows and the
        /// column-to-field assignments.
        /// </summary>
        private readonly FlexibleCsvParserService _parserService;
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<FlexibleCsvImportViewModel> _logger;

        /// <summary>
        /// The toolkit generates a notifying Mapping property from this field; every row and column
        /// read goes through it, so it stays null until LoadCsvFile succeeds.
        /// </summary>
        [ObservablePropertyAttribute]
        private CsvImportMapping _mapping;

        /// <summary>
        /// One option per field type, offered for assigning columns; it is built once in the
        /// constructor and never changed here.
        /// </summary>
        [ObservablePropertyAttribute]
        private ObservableCollection<CsvFieldTypeOption> _availableFieldTypes;

        /// <summary>
        /// Holds at most ten rows for display and is refilled by CreatePreviewRows on each load.
        /// </summary>
        [ObservablePropertyAttribute]
        private ObservableCollection<PreviewRow> _previewRows;

        /// <summary>
        /// Holds either the reason Mapping.IsValid gave for a rejection, or a fixed ready message
        /// when the mapping passes.
        /// </summary>
        [ObservablePropertyAttribute]
        private string _validationMessage;

        /// <summary>
        /// Gate for ExecuteImportAsync, which refuses to run while this is false.
        /// </summary>
        [ObservablePropertyAttribute]
        private bool _isValid;

        [ObservablePropertyAttribute]
        private int _totalRowCount;

        [ObservablePropertyAttribute]
        private string _statusMessage;

        public FlexibleCsvImportViewModel(FlexibleCsvParserService parserService, 
            IDataServiceProxy dataServiceProxy, 
            ILogger<FlexibleCsvImportViewModel> logger) 
            : base(logger)
        {
            _parserService = parserService;
            _dataServiceProxy = dataServiceProxy;
            _logger = logger;
            
            // Each field type becomes an option carrying its display name and required flag, so
            // the view can list the choices without calling the extension methods itself.
            AvailableFieldTypes = new ObservableCollection<CsvFieldTypeOption>(
                CsvFieldTypeExtensions.GetAllFieldTypes().Select(ft => new CsvFieldTypeOption
                {
                    FieldType = ft,
                    DisplayName = ft.GetDisplayName(),
                    IsRequired = ft.IsRequired()
                })
            );
            
            // Created here so that CreatePreviewRows can clear and refill this same instance the
            // view is bound to.
            PreviewRows = new ObservableCollection<PreviewRow>();
        }

        /// <summary>
        /// Loads and parses a CSV file
        /// </summary>
        public void LoadCsvFile(string filePath)
        {
            try
            {
                _logger.LogInformation("Loading CSV file: {FilePath}", filePath);
                
                // Assigning a new mapping discards any column choices made for an earlier file.
                Mapping = _parserService.ParseCsvFile(filePath);
                TotalRowCount = Mapping.AllRows.Count;
                
                // The order matters: the preview and status read Mapping and TotalRowCount, and
                // validation sets the IsValid flag that ExecuteImportAsync checks later.
                CreatePreviewRows();
                UpdateStatusMessage();
                ValidateMapping();
                
                _logger.LogInformation("CSV file loaded successfully. {RowCount} rows, {ColumnCount} columns", 
                    TotalRowCount, Mapping.ColumnMappings.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading CSV file: {FilePath}", filePath);
                // The user sees the error and the exception is then rethrown, so the caller also
                // learns that the load failed.
                DialogService.ShowError($"Fehler beim Laden der CSV-Datei:\n{ex.Message}", "CSV-Fehler");
                throw;
            }
        }

        private void CreatePreviewRows()
        {
            PreviewRows.Clear();
            
            // A file with 3 rows yields 3 preview rows; one with 250 rows yields only the first
            // 10.
            var rowsToShow = Math.Min(10, Mapping.AllRows.Count);
            
            for (int i = 0; i < rowsToShow; i++)
            {
                var row = Mapping.AllRows[i];
                var previewRow = new PreviewRow
                {
                    RowNumber = i + 1,
                    Cells = new ObservableCollection<string>()
                };
                
                // Cells go into a fresh collection per preview row, so the preview list is
                // separate from the list held in Mapping.AllRows.
                foreach (var cell in row)
                {
                    previewRow.Cells.Add(cell);
                }
                
                PreviewRows.Add(previewRow);
            }
        }

        /// <summary>
        /// The toolkit generates a command from this method, which the view invokes with the column
        /// mapping the user just changed.
        /// </summary>
        [RelayCommand]
        private void ColumnMappingChanged(CsvColumnMapping columnMapping)
        {
            // After the user picks a field, the column no longer counts as an automatic
            // suggestion, and the whole mapping is validated again.
            _logger.LogDebug("Column mapping changed: Column {Index} -> {FieldType}", 
                columnMapping.ColumnIndex, columnMapping.MappedField);
            
            // Mark as manual override
            columnMapping.IsAutoSuggestion = false;
            
            // Re-validate
            ValidateMapping();
        }

        private void ValidateMapping()
        {
            // The out message is kept only when validation fails; on success it is replaced below.
            IsValid = Mapping.IsValid(out var message);
            ValidationMessage = message;
            
            if (IsValid)
            {
                ValidationMessage = "Mapping ist gültig. Bereit zum Importieren.";
            }
        }

        private void UpdateStatusMessage()
        {
            // Columns set to Ignore are left out of the auto-assigned count, so a column falls
            // into at most one of the two numbers.
            var autoCount = Mapping.ColumnMappings.Count(m => m.IsAutoSuggestion && m.MappedField != CsvFieldType.Ignore);
            var ignoredCount = Mapping.ColumnMappings.Count(m => m.MappedField == CsvFieldType.Ignore);
            
            StatusMessage = $"Datei: {Mapping.FileName} | " +
                           $"Zeilen: {TotalRowCount} | " +
                           $"Spalten: {Mapping.ColumnMappings.Count} | " +
                           $"Automatisch zugeordnet: {autoCount} | " +
                           $"Ignoriert: {ignoredCount}";
        }

        /// <summary>
        /// Converts the CSV mapping to student import format
        /// </summary>
        public async Task<ImportResult> ExecuteImportAsync(IProgress<double> progress)
        {
            try
            {
                _logger.LogInformation("Executing flexible CSV import with user mapping");
                
                // Relies on the IsValid value from the most recent ValidateMapping, which runs on
                // load and after every column change.
                if (!IsValid)
                {
                    throw new Exception("Das Mapping ist ungültig. Bitte korrigieren Sie die Zuordnungen.");
                }

                var importResult = new ImportResult();
                
                // Convert our custom CSV mapping to ImportedStudent objects
                double processedRows = 0;
                // totalRows also counts rows that are later skipped as empty, so progress still
                // ends at 100 after the last row.
                int totalRows = Mapping.AllRows.Count;
                
                foreach (var row in Mapping.AllRows)
                {
                    try
                    {
                        // Yields null when no column is mapped to the field or when the row is too
                        // short to reach that column.
                        var firstName = GetMappedValue(row, CsvFieldType.FirstName);
                        var lastName = GetMappedValue(row, CsvFieldType.LastName);
                        
                        // Skip empty rows (but we still require first and last name for non-empty rows)
                        if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
                        {
                            // Skipped rows still advance the counter, so progress and the reported
                            // row numbers stay in step with the row position.
                            processedRows++;
                            progress.Report((processedRows / totalRows) * 100);
                            continue;
                        }
                        
                        // processedRows counts the rows before this one, so the first row is
                        // reported as 2, the fifth as 6.
                        if (string.IsNullOrWhiteSpace(firstName))
                            throw new Exception($"Zeile {processedRows + 2}: Vorname ist erforderlich.");
                        
                        if (string.IsNullOrWhiteSpace(lastName))
                            throw new Exception($"Zeile {processedRows + 2}: Nachname ist erforderlich.");

                        // Handle school class
                        var className = GetMappedValue(row, CsvFieldType.Class)?.Trim();
                   
                        // Add to class names list
                        if (!string.IsNullOrWhiteSpace(className) && 
                            !importResult.ImportedSchoolClassNames.Any(isc => isc.Name == className))
                        {
                            // Each class name is added only once; the comparison is exact after
                            // trimming, so "5a" and "5A" become two entries.
                            importResult.ImportedSchoolClassNames.Add(new GTP.Import.ImportedSchoolClass
                            {
                                Name = className
                            });
                        }
                        
                        // Parse boolean values
                        var spu = GetMappedValue(row, CsvFieldType.SPU);
                        var busChild = GetMappedValue(row, CsvFieldType.BusChild);
                        
                        // Blank or unmapped values end up as false; "Ja " is lowered and trimmed
                        // to "ja" and becomes true.
                        bool needsSpecialEducation = ParseBooleanValue(spu);
                        bool isBusChild = ParseBooleanValue(busChild);
                        
                        // Parse birth date
                        var birthDateStr = GetMappedValue(row, CsvFieldType.BirthDate);
                        // An unparseable or missing date becomes null rather than failing the row.
                        DateTime? birthDate = ParseDate(birthDateStr);
                        
                        // Create student
                        var student = new GTP.Import.ImportedStudent
                        {
                            FirstName = firstName.Trim(),
                            LastName = lastName.Trim(),
                            SchoolClassName = className?.Trim() ?? "",
                            NeedsSpecialEducation = needsSpecialEducation,
                            IsBusChild = isBusChild,
                            BusInfo = isBusChild ? "Flexibler CSV-Import" : null,
                            BirthDate = birthDate,
                            Street = GetMappedValue(row, CsvFieldType.Street)?.Trim(),
                            ZipCode = GetMappedValue(row, CsvFieldType.ZipCode)?.Trim(),
                            City = GetMappedValue(row, CsvFieldType.City)?.Trim(),
                            AdditionalInformation = GetMappedValue(row, CsvFieldType.AdditionalInfo)?.Trim(),
                            Email = GetMappedValue(row, CsvFieldType.Email)?.Trim()
                        };
                        
                        // Only rows that passed the name checks reach this point; skipped empty
                        // rows add nothing.
                        importResult.ImportedStudents.Add(student);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error parsing row {RowNumber}", processedRows + 2);
                        // The row error is logged and thrown again in wrapped form, ending the
                        // import at the first bad row; students collected so far are not returned.
                        throw new Exception($"Fehler in Zeile {processedRows + 2}: {ex.Message}");
                    }
                    
                    // Update progress
                    processedRows++;
                    // For example, 40 of 200 rows gives 20.
                    var progressPercent = (processedRows / totalRows) * 100;
                    progress.Report(progressPercent);
                }
                
                _logger.LogInformation("Flexible CSV import completed. {StudentCount} students imported", 
                    importResult.ImportedStudents.Count);
                
                return importResult;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during flexible CSV import");
                throw;
            }
        }

        /// <summary>
        /// Finds the column assigned to the field and reads that cell; it returns null for an
        /// unassigned field or an index outside the row.
        /// </summary>
        private string GetMappedValue(System.Collections.Generic.List<string> row, CsvFieldType fieldType)
        {
            var mapping = Mapping.GetMappingForField(fieldType);
            if (mapping == null) return null;
            
            var columnIndex = mapping.ColumnIndex;
            if (columnIndex < 0 || columnIndex >= row.Count) return null;
            
            return row[columnIndex];
        }

        private bool ParseBooleanValue(string value)
        {
            // Input is lowered and trimmed before matching, so " YES" and "X" both count as true.
            if (string.IsNullOrWhiteSpace(value)) return false;
            
            value = value.ToLower().Trim();
            
            // Text that matches no case, such as "maybe", becomes false, exactly like blank input.
            return value switch
            {
                "1" => true,
                "0" => false,
                "ja" => true,
                "nein" => false,
                "yes" => true,
                "no" => false,
                "true" => true,
                "false" => false,
                "x" => true,
                _ => false
            };
        }

        /// <summary>
        /// Tries the formats in order with the invariant culture, and the first match wins;
        /// "03/04/2020" becomes 3 April because dd/MM/yyyy comes before MM/dd/yyyy, while
        /// "12/31/2020" fails that format and matches MM/dd/yyyy.
        /// </summary>
        private DateTime? ParseDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            
            // Try different date formats
            var formats = new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "MM/dd/yyyy" };
            
            foreach (var format in formats)
            {
                if (DateTime.TryParseExact(value, format, 
                    System.Globalization.CultureInfo.InvariantCulture, 
                    System.Globalization.DateTimeStyles.None, out var date))
                {
                    return date;
                }
            }
            
            // Try general parsing as fallback
            if (DateTime.TryParse(value, out var fallbackDate))
            {
                // The fallback reads the text by the current culture's rules, so its result can
                // depend on the machine's settings.
                return fallbackDate;
            }
            
            return null;
        }
    }

    /// <summary>
    /// One line of the preview grid; RowNumber is 1-based within the preview.
    /// </summary>
    public class PreviewRow
    {
        public int RowNumber { get; set; }
        public ObservableCollection<string> Cells { get; set; } = new();
    }

    /// <summary>
    /// Pairs a field type with the display name and required flag that the column picker shows.
    /// </summary>
    public class CsvFieldTypeOption
    {
        public CsvFieldType FieldType { get; set; }
        public string DisplayName { get; set; }
        public bool IsRequired { get; set; }
    }
}
