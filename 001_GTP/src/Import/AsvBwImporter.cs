/*
 * Reads student rows from the first worksheet of an .xlsx workbook into an ImportResult holding
 * ImportedStudent entries and a deduplicated list of class names. Import checks the file, calls
 * FindColumnIndices once to map the header texts in row 1 to column numbers, and then walks rows 2
 * onward. Each cell is read through GetCellValue, and the special-education column is turned into
 * a bool by ParseSpuValue. The surname and first-name columns must exist, while missing class or
 * SPU columns yield an empty class name or false. An error in any row aborts the whole import with
 * an exception that names the row.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ClosedXML.Excel;
using GTP.Helpers;
using Serilog;

namespace GTP.Import;

public class AsvBwImporter : IImporter
{
    public ImportResult Import(
            string path,
            ObservableCollection<Entities.Student> students,
            ObservableCollection<Entities.SchoolClass> schoolClasses,
            IProgress<double> progress)
        {
            // The extension check lowercases the path first, so ".XLSX" passes, while ".xls" or
            // ".csv" are rejected before the workbook is opened.
            if (!path.ToLower().EndsWith(".xlsx"))
            {
                throw new Exception("Es liegt ein falsches Datenformat vor. Nur .xlsx-Dateien werden unterstützt.");
            }

            var result = new ImportResult();

            // The workbook is disposed when Import returns, so every cell read has to happen
            // inside this method.
            using var workbook = new XLWorkbook(path);
            if (workbook.Worksheets.Count == 0)
            {
                throw new Exception("Die Excel-Datei enthält keine Arbeitsblätter.");
            }

            var worksheet = workbook.Worksheets.First();
            // RangeUsed returns null for a sheet with no used cells, which gives 0 and falls into
            // the "no data" exception below.
            var rowCount = worksheet.RangeUsed()?.RowCount() ?? 0;
            
            if (rowCount <= 1)
            {
                throw new Exception("Die Excel-Datei enthält keine Daten oder nur eine Header-Zeile.");
            }

            // Spalten finden
            var columnIndices = FindColumnIndices(worksheet);
            
            var count = 0.0;
            // The header row is excluded from the progress total: with rowCount 11, max is 10, so
            // each finished row adds 10 percent.
            var max = rowCount - 1; // Ohne Header-Zeile

            // Datenzeilen verarbeiten (ab Zeile 2, da Zeile 1 Header ist)
            for (var row = 2; row <= rowCount; row++)
            {
                // The catch below wraps any failure in a new exception with the row number
                // prefixed, which stops the loop and discards everything imported so far.
                try
                {
                    var schoolClassName = GetCellValue(worksheet, row, columnIndices.ClassColumn);
                    var lastName = GetCellValue(worksheet, row, columnIndices.LastNameColumn);
                    var firstName = GetCellValue(worksheet, row, columnIndices.FirstNameColumn);
                    var spuValue = GetCellValue(worksheet, row, columnIndices.SpuColumn);

                    // Pflichtfelder prüfen - Vorname und Nachname sind erforderlich
                    if (string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(firstName)) continue;
                    // A row whose surname and first name are both blank was skipped silently just
                    // above; a row with only one of them filled is an error for the whole import.
                    if (string.IsNullOrWhiteSpace(lastName))
                        throw new Exception($"Zeile {row}: Nachname ist erforderlich.");
                    if (string.IsNullOrWhiteSpace(firstName))
                        throw new Exception($"Zeile {row}: Vorname ist erforderlich.");

                    // Prüfung, ob Klassenname bereits vorhanden ist
                    if (!string.IsNullOrWhiteSpace(schoolClassName) && !result.ImportedSchoolClassNames.Any(isc => isc.Name == schoolClassName))
                    {
                        // Class names are compared exactly and case-sensitively, so "5a" and "5A"
                        // become two entries; a blank class is not recorded, but the student is
                        // still added below.
                        result.ImportedSchoolClassNames.Add(new ImportedSchoolClass { Name = schoolClassName });
                    }

                    // SPU-Wert interpretieren
                    var needsSpecialEducation = ParseSpuValue(spuValue, row);

                    // ImportedStudent erstellen
                    var importedStudent = new ImportedStudent
                    {
                        FirstName = firstName.Trim(),
                        LastName = lastName.Trim(),
                        SchoolClassName = schoolClassName?.Trim() ?? "",
                        NeedsSpecialEducation = needsSpecialEducation,
                        // Felder für Bus-Information nicht vorhanden
                        IsBusChild = false,
                        BusInfo = null
                    };

                    result.ImportedStudents.Add(importedStudent);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Fehler in Zeile {row}: {ex.Message}");
                }

                count++;
                // Progress is a percentage: the third data row of 10 reports 3 / 10 * 100 = 30.
                var p = count / max * 100;
                progress.Report(p);
            }

            return result;
        }

        /// <summary>
        /// Scans the header row from column 1 to the last used column and records the 1-based
        /// column number of each recognised header; 0 in ColumnIndices means "not found". When two
        /// columns carry headers of the same kind, the later column overwrites the earlier one.
        /// </summary>
        private ColumnIndices FindColumnIndices(IXLWorksheet worksheet)
        {
            var indices = new ColumnIndices();
            var lastColumn = worksheet.LastColumnUsed()?.ColumnNumber() ?? 0;

            for (var col = 1; col <= lastColumn; col++)
            {
                // GetCellValue has already trimmed the text; lowercasing here makes every header
                // comparison below case-insensitive.
                var headerValue = GetCellValue(worksheet, 1, col)?.ToLower().Trim();
                if (string.IsNullOrEmpty(headerValue)) continue;

                // Spalten anhand der Spaltenüberschrift identifizieren
                if (headerValue == "klasse")
                {
                    indices.ClassColumn = col;
                }
                else if (headerValue == "nachname" || headerValue == "name")
                {
                    indices.LastNameColumn = col;
                }
                else if (headerValue == "vorname" || headerValue == "rufname" || headerValue == "vornamen")
                {
                    indices.FirstNameColumn = col;
                }
                else if (IsSpuColumn(headerValue))
                {
                    indices.SpuColumn = col;
                }
            }

            // Pflichtspalten prüfen - Klasse ist nicht mehr erforderlich
            if (indices.LastNameColumn == 0)
                throw new Exception("Erforderliche Spalte 'Nachname' oder 'Name' nicht gefunden.");
            if (indices.FirstNameColumn == 0)
                throw new Exception("Erforderliche Spalte 'Vorname', 'Rufname' oder 'Vornamen' nicht gefunden.");

            return indices;
        }

        private bool IsSpuColumn(string headerValue)
        {
            // Exact matches ("spu", "inklusion", "förderbedarf", "förderbereich") and keyword
            // combinations both count, so a long header such as "Sonderpädagogischer
            // Bildungsanspruch" is recognised as an SPU column.
            if (string.IsNullOrEmpty(headerValue)) return false;
            
            var normalizedHeader = headerValue.ToLower().Trim();
            
            // Verschiedene Schreibweisen für SPU-Spalten
            if (normalizedHeader == "spu" || normalizedHeader == "inklusion")
                return true;
            
            // Längere Texte prüfen
            if (normalizedHeader.Contains("sonderpädagogisch") && normalizedHeader.Contains("bildungsanspruch"))
                return true;
            
            if (normalizedHeader.Contains("anspruch") && normalizedHeader.Contains("gültig") && normalizedHeader.Contains("sonderpädagogisch"))
                return true;
            
            // Förderbedarf-Spalten
            if (normalizedHeader == "förderbedarf" || normalizedHeader == "förderbereich")
                return true;
            
            // Any header that contains both "anspruch" and "aufgehoben" is also taken as the SPU
            // column.
            if (normalizedHeader.Contains("anspruch") && normalizedHeader.Contains("aufgehoben"))
                return true;
            
            return false;
        }

        /// <summary>
        /// Column 0 is the "not found" marker from ColumnIndices, so optional columns return null
        /// here instead of reading a cell.
        /// </summary>
        private string GetCellValue(IXLWorksheet worksheet, int row, int column)
        {
            if (column == 0) return null; // Spalte nicht gefunden
            
            var cell = worksheet.Cell(row, column);
            return cell?.GetString()?.Trim();
        }

        /// <summary>
        /// An empty cell means false. Yes-style tokens, including "x", mean true, and no-style
        /// tokens mean false. Any other text is tried as a date, and everything that is neither a
        /// token nor a date counts as true.
        /// </summary>
        private bool ParseSpuValue(string value, int row)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            
            value = value.ToLower().Trim();
            
            // Boolean-Werte
            switch (value)
            {
                case "ja":
                case "yes":
                case "true":
                case "1":
                case "x":
                    return true;
                case "nein":
                case "no":
                case "false":
                case "0":
                    return false;
                default:
                    // Datum-Wert prüfen - liegt es in der Zukunft, gilt das Kind noch nicht als förderbedürftig
                    if (DateTime.TryParse(value, out var date))
                    {
                        // A parsed date counts as true only if it is today or earlier: a date in
                        // the coming month gives false, and a date last year gives true.
                        return date <= DateTime.Today;
                    }
                    
                    // Sonstiger Eintrag: Kind gilt als förderbedürftig
                    return true;
            }
        }

        /// <summary>
        /// Holds the 1-based column numbers found in the header row; an unset property stays 0,
        /// which GetCellValue treats as a missing column.
        /// </summary>
        private class ColumnIndices
        {
            public int ClassColumn { get; set; }
            public int LastNameColumn { get; set; }
            public int FirstNameColumn { get; set; }
            public int SpuColumn { get; set; }
        }
}
