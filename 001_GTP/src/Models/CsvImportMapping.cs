/*
 * Collects everything chosen during a CSV import: delimiter, quoting and encoding settings, one
 * mapping per column, and the cached rows. IsValid is the check to pass before importing, and
 * GetMappingForField then finds the column that feeds a given field. The settings and rows are
 * plain data carried between steps and are not checked here.
 */
using System.Collections.Generic;
using System.Linq;
using GTP.Types;

namespace GTP.Models
{
    /// <summary>
    /// Complete mapping configuration for CSV import
    /// </summary>
    public class CsvImportMapping
    {
        /// <summary>
        /// Delimiter character (semicolon, comma, tab, pipe, space)
        /// </summary>
        public string Delimiter { get; set; }

        /// <summary>
        /// Whether CSV fields are quoted
        /// </summary>
        public bool HasQuotes { get; set; }

        /// <summary>
        /// Detected or selected encoding name
        /// </summary>
        public string EncodingName { get; set; }

        /// <summary>
        /// Collection of column mappings (CSV column → Database field)
        /// </summary>
        public List<CsvColumnMapping> ColumnMappings { get; set; } = new List<CsvColumnMapping>();

        /// <summary>
        /// All imported rows (cached for preview and import)
        /// </summary>
        public List<List<string>> AllRows { get; set; } = new List<List<string>>();

        /// <summary>
        /// Original file name (for logging)
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Validates that all required fields are mapped, no field is mapped multiple times (except Ignore)
        /// </summary>
        public bool IsValid(out string errorMessage)
        {
            // The checks run in a fixed order and stop at the first failure, so only one message
            // is returned. On success errorMessage stays null. An empty ColumnMappings list fails
            // at the first-name check.
            errorMessage = null;

            // Check required fields
            var hasFirstName = ColumnMappings.Any(m => m.MappedField == CsvFieldType.FirstName);
            var hasLastName = ColumnMappings.Any(m => m.MappedField == CsvFieldType.LastName);

            if (!hasFirstName)
            {
                errorMessage = "Pflichtfeld 'Vorname' muss zugeordnet werden.";
                return false;
            }

            if (!hasLastName)
            {
                errorMessage = "Pflichtfeld 'Nachname' muss zugeordnet werden.";
                return false;
            }

            // Check for duplicates (except Ignore)
            var duplicates = ColumnMappings
                .Where(m => m.MappedField != CsvFieldType.Ignore)
                .GroupBy(m => m.MappedField)
                .Where(g => g.Count() > 1)
                .ToList();

            // Ignore is left out, so any number of columns may be skipped. If two columns both map
            // to LastName, the message reads "Das Feld 'Nachname' ist mehrfach zugeordnet.", and
            // only the first duplicate group is reported.
            if (duplicates.Any())
            {
                var firstDuplicate = duplicates.First().Key;
                var fieldName = firstDuplicate.GetDisplayName();
                errorMessage = $"Das Feld '{fieldName}' ist mehrfach zugeordnet.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the mapping for a specific field type
        /// </summary>
        public CsvColumnMapping GetMappingForField(CsvFieldType fieldType)
        {
            // Returns the first column mapped to the field, or null when none is. After IsValid
            // succeeds, each non-Ignore field has at most one column. For Ignore this returns only
            // the first ignored column.
            return ColumnMappings.FirstOrDefault(m => m.MappedField == fieldType);
        }
    }
}
