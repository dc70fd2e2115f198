/*
 * Stores the settings and column assignments for a CSV import and checks them before the import
 * runs. IsValid enforces the required and unique field rules, and GetMappingForField finds the
 * column for a field.
 */
using System.Collections.Generic;
using System.Linq;

namespace GTP.Models
{
    public class CsvImportMapping
    {
        public string Delimiter { get; set; }
        public bool HasQuotes { get; set; }
        public string EncodingName { get; set; }
        public string FileName { get; set; }
        public List<CsvColumnMapping> ColumnMappings { get; set; } = new List<CsvColumnMapping>();
        public List<List<string>> AllRows { get; set; } = new List<List<string>>();

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, so only one message is
        /// returned; on success errorMessage stays null.
        /// </summary>
        public bool IsValid(out string errorMessage)
        {
            errorMessage = null;

            // Prüfe Pflichtfelder
            if (!ColumnMappings.Any(m => m.MappedField == CsvFieldType.FirstName))
            {
                errorMessage = "Pflichtfeld 'Vorname' muss zugeordnet werden.";
                return false;
            }

            if (!ColumnMappings.Any(m => m.MappedField == CsvFieldType.LastName))
            {
                errorMessage = "Pflichtfeld 'Nachname' muss zugeordnet werden.";
                return false;
            }

            // Prüfe auf doppelte Felder
            var duplicates = ColumnMappings
                .Where(m => m.MappedField != CsvFieldType.DoNotImport)
                .GroupBy(m => m.MappedField)
                .Where(g => g.Count() > 1)
                .ToList();

            if (duplicates.Any())
            {
                var fieldName = duplicates.First().Key.GetDisplayName();
                errorMessage = $"Das Feld '{fieldName}' ist mehrfach zugeordnet.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null when no column is mapped to the field; the duplicate check in IsValid
        /// ensures at most one match.
        /// </summary>
        public CsvColumnMapping GetMappingForField(CsvFieldType fieldType)
        {
            return ColumnMappings.FirstOrDefault(m => m.MappedField == fieldType);
        }
    }
}
