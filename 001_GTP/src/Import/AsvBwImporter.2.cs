using ClosedXML.Excel;
using GTP.Entities;
using System.Collections.ObjectModel;

namespace GTP.Import
{
    // Simple data containers without EF Core dependencies
    public class ImportedStudent
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string SchoolClassName { get; set; }
        public bool NeedsSpecialEducation { get; set; }
        public bool IsBusChild { get; set; }
        public BusInfo? BusInfo { get; set; }
    }

    public class ImportedSchoolClass
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Importer für ASV-BW Excel-Dateien.
    /// Verarbeitet Schülerdaten mit Spalten für Klasse, Nachname, Vorname und SPU-Status.
    /// </summary>
    public class AsvBwImporter : IImporter
    {
        private class ColumnIndices
        {
            public int ClassColumn { get; set; }
            public int LastNameColumn { get; set; }
            public int FirstNameColumn { get; set; }
            public int SpuColumn { get; set; }
        }

        public ImportResult Import(string path, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
        {
            if (!path.ToLower().EndsWith(".xlsx"))
            {
                throw new Exception("Es liegt ein falsches Datenformat vor. Nur .xlsx-Dateien werden unterstützt.");
            }

            var result = new ImportResult();

            using (var workbook = new XLWorkbook(path))
            {
                if (workbook.Worksheets.Count == 0)
                {
                    throw new Exception("Die Excel-Datei enthält keine Arbeitsblätter.");
                }

                var worksheet = workbook.Worksheets.First();
                var rows = worksheet.RangeUsed()?.RowCount() ?? 0;

                if (rows <= 1) // Nur Header oder leer
                {
                    throw new Exception("Die Excel-Datei enthält keine Daten oder nur eine Header-Zeile.");
                }

                // Spalten-Indizes für erforderliche Felder finden
                var columnIndices = FindColumnIndices(worksheet);
                
                double importedRows = 0;
                double totalRows = rows - 1; // Ohne Header-Zeile

                for (int row = 2; row <= rows; row++) // Start bei Zeile 2 (nach Header)
                {
                    try
                    {
                        // Daten aus AsvBw-spezifischen Spalten extrahieren
                        string schoolClassName = GetCellValue(worksheet, row, columnIndices.ClassColumn);
                        string lastName = GetCellValue(worksheet, row, columnIndices.LastNameColumn);
                        string firstName = GetCellValue(worksheet, row, columnIndices.FirstNameColumn);
                        string spu = GetCellValue(worksheet, row, columnIndices.SpuColumn);

                        // Validierung der erforderlichen Felder
                        if (string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(firstName))
                        {
                            continue; // Leere Zeile überspringen
                        }

                        if (string.IsNullOrWhiteSpace(lastName))
                        {
                            throw new Exception($"Zeile {row}: Nachname ist erforderlich.");
                        }

                        if (string.IsNullOrWhiteSpace(firstName))
                        {
                            throw new Exception($"Zeile {row}: Vorname ist erforderlich.");
                        }

                        // Schulklasse hinzufügen, falls noch nicht vorhanden
                        if (!string.IsNullOrWhiteSpace(schoolClassName) && 
                            !result.ImportedSchoolClassNames.Any(isc => isc.Name == schoolClassName))
                        {
                            result.ImportedSchoolClassNames.Add(new ImportedSchoolClass { Name = schoolClassName });
                        }

                        // SPU-Status parsen
                        bool needsSpecialEducation = ParseSpuValue(spu, row);

                        // Schüler mit allen Daten erstellen
                        var student = new ImportedStudent
                        {
                            FirstName = firstName.Trim(),
                            LastName = lastName.Trim(),
                            SchoolClassName = schoolClassName?.Trim() ?? "",
                            NeedsSpecialEducation = needsSpecialEducation,
                            IsBusChild = false, // Default-Werte, da diese Felder nicht in der Excel-Datei vorhanden sind
                            BusInfo = null
                        };

                        result.ImportedStudents.Add(student);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Fehler in Zeile {row}: {ex.Message}");
                    }

                    importedRows++;
                    var progressPercentage = (importedRows / totalRows) * 100.0;
                    progress.Report(progressPercentage);
                }
            }


            return result;
        }

        /// <summary>
        /// Findet die Spalten-Indizes basierend auf den Header-Namen.
        /// </summary>
        private ColumnIndices FindColumnIndices(IXLWorksheet worksheet)
        {
            var indices = new ColumnIndices();
            var maxColumns = worksheet.LastColumnUsed()?.ColumnNumber() ?? 0;

            // Header-Zeile durchsuchen
            for (int col = 1; col <= maxColumns; col++)
            {
                var headerValue = GetCellValue(worksheet, 1, col)?.ToLower().Trim();
                if (string.IsNullOrEmpty(headerValue))
                    continue;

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

            // Validierung der erforderlichen Spalten
            if (indices.LastNameColumn == 0)
            {
                throw new Exception("Erforderliche Spalte 'Nachname' oder 'Name' nicht gefunden.");
            }

            if (indices.FirstNameColumn == 0)
            {
                throw new Exception("Erforderliche Spalte 'Vorname', 'Rufname' oder 'Vornamen' nicht gefunden.");
            }

            return indices;
        }

        /// <summary>
        /// Prüft ob es sich bei der Spalte um die SPU-Spalte handelt.
        /// Berücksichtigt verschiedene Bezeichnungen für Sonderpädagogischen Bildungsanspruch.
        /// </summary>
        private bool IsSpuColumn(string headerValue)
        {
            if (string.IsNullOrEmpty(headerValue))
                return false;

            string normalizedHeader = headerValue.ToLower().Trim();

            // Direkte SPU-Bezeichnungen
            if (normalizedHeader == "spu" || normalizedHeader == "inklusion") 
                return true;

            // Vollständige Bezeichnung "Sonderpädagogischen Bildungsanspruch"
            if (normalizedHeader.Contains("sonderpädagogisch") && normalizedHeader.Contains("bildungsanspruch"))
                return true;

            // Bezeichnung "Anspruch gültig bis zum Sonderpädagogische" (unvollständig)
            if (normalizedHeader.Contains("anspruch") && normalizedHeader.Contains("gültig") && normalizedHeader.Contains("sonderpädagogisch"))
                return true;

            // Förderbedarf
            if (normalizedHeader == "förderbedarf" || normalizedHeader == "förderbereich")
                return true;

            // Anspruch aufgehoben
            if (normalizedHeader.Contains("anspruch") && normalizedHeader.Contains("aufgehoben"))
                return true;

            return false;
        }

        /// <summary>
        /// Gibt den getrimmten Text einer Zelle zurück.
        /// </summary>
        private string GetCellValue(IXLWorksheet worksheet, int row, int column)
        {
            if (column == 0) // Spalte nicht gefunden
                return null;

            return worksheet.Cell(row, column)?.GetString()?.Trim();
        }

        /// <summary>
        /// Parsed den SPU-Wert aus verschiedenen möglichen Formaten.
        /// ASV-BW verwendet "Ja" für True, sowie auch Datumswerte, die überprüft werden sollten.
        /// </summary>
        private bool ParseSpuValue(string value, int row)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            value = value.ToLower().Trim();

            switch (value)
            {
                // Explizit als "True" interpretierte ASV-BW Werte
                case "ja":
                case "yes":
                case "true":
                case "1":
                case "x":
                    return true;

                // Explizit als "False" interpretierte Werte
                case "no":
                case "nein":
                case "false":
                case "0":
                    return false;

                default:
                    // Versuche Datum zu parsen, wobei SPU ggfs. in der Zukunft liegt
                    if (DateTime.TryParse(value, out DateTime dateValue))
                    {
                        return dateValue <= DateTime.Today;
                    }

                    // Unbekanntes Format -> true
                    return true;
            }
        }
    }
}
