using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using GTP.Entities;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace GTP.Import
{
    /// <summary>
    /// Daten-Importer für einfache Excel-Dateien (MS) wie sie z.B. von LUK oder dem Sekretariat geführt werden.
    /// </summary>
    public class ExcelImporter : IImporter
    {
        /// <summary>
        /// Dispatches on the file extension, compared in lower case, so ".XLSX" and ".Csv" are
        /// accepted too. The students and schoolClasses collections are passed along but never read
        /// or changed here; the result only describes what was found in the file.
        /// </summary>
        public ImportResult Import(string path, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
        {
            // Prüfen der Dateiendung und entsprechende Verarbeitung
            string extension = Path.GetExtension(path).ToLower();

            if (extension == ".xlsx")
            {
                return ImportFromExcel(path, students, schoolClasses, progress);
            }
            else if (extension == ".csv")
            {
                return ImportFromCsv(path, students, schoolClasses, progress);
            }
            else
            {
                // Any other extension, including a path with no extension at all, is rejected
                // before the file is opened.
                throw new Exception("Es liegt ein falsches Datenformat vor. Nur .xlsx- und .csv-Dateien werden unterstützt.");
            }
        }

        /// <summary>
        /// Importiert Daten aus einer Excel-Datei (.xlsx)
        /// </summary>
        private ImportResult ImportFromExcel(string path, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
        {
            // Collects students and distinct class names from the first worksheet. Any bad row
            // aborts the whole import with an exception, so a caller never receives a partial
            // result.
            ImportResult result = new ImportResult();

            using (XLWorkbook wb = new XLWorkbook(path))
            {
                // The first worksheet is the only one read, so a workbook with the list on a later
                // sheet fails the header check.
                if (wb.Worksheets.Count == 0)
                {
                    throw new Exception("Die Excel-Datei enthält keine Arbeitsblätter.");
                }

                var worksheet = wb.Worksheets.First();
                // RangeUsed is null for an empty sheet, which yields 0 here. RowCount counts the
                // rows of the used range, not absolute row numbers, so the loop below assumes the
                // range starts at row 1.
                int totalRows = worksheet.RangeUsed()?.RowCount() ?? 0;

                // One used row is only the header, so at least two rows are required.
                if (totalRows <= 1)
                {
                    throw new Exception("Die Excel-Datei enthält keine Daten oder nur eine Header-Zeile.");
                }

                // Spaltenindizes ermitteln
                var columnIndices = FindExcelColumnIndices(worksheet);

                // Datenzeilen verarbeiten (ab Zeile 2, da Zeile 1 der Header ist)
                double numRows = 0;
                // Progress is divided by this count, which is at least 1 here, so the division can
                // never be by zero.
                int totalDataRows = totalRows - 1; // Ohne Header-Zeile

                // Row 1 is the header. For example, totalRows = 11 gives data rows 2 to 11, which
                // is 10 rows.
                for (int r = 2; r <= totalRows; r++)
                {
                    try
                    {
                        // Daten aus Excel-Zellen extrahieren
                        string schoolClassName = GetExcelCellValue(worksheet, r, columnIndices.ClassColumn);

                        // A column that was not found has index 0, and GetExcelCellValue returns
                        // null for it. That is why the optional fields below are checked with
                        // IsNullOrWhiteSpace.
                        string lastName = GetExcelCellValue(worksheet, r, columnIndices.LastNameColumn);
                        string firstName = GetExcelCellValue(worksheet, r, columnIndices.FirstNameColumn);
                        string spuString = GetExcelCellValue(worksheet, r, columnIndices.SpuColumn);
                        string busString = GetExcelCellValue(worksheet, r, columnIndices.BusColumn);
                        string email = GetExcelCellValue(worksheet, r, columnIndices.EmailColumn);

                        // Leere Zeilen überspringen
                        if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
                        {
                            // A row with neither name is skipped before progress is reported, so
                            // the reported value can end below 100.
                            continue;
                        }

                        // A row with only a first name, or only a last name, is an error rather
                        // than a skip.
                        if (string.IsNullOrWhiteSpace(lastName))
                        {
                            throw new Exception($"Zeile {r}: Nachname ist erforderlich.");
                        }

                        // Validierung: Wenn Nachname vorhanden ist, muss auch Vorname vorhanden sein
                        if (string.IsNullOrWhiteSpace(firstName))
                        {
                            throw new Exception($"Zeile {r}: Vorname ist erforderlich.");
                        }

                        // Schulklasse zur Liste hinzufügen
                        if (!string.IsNullOrWhiteSpace(schoolClassName) &&
                            !result.ImportedSchoolClassNames.Any(isc => isc.Name == schoolClassName))
                        {
                            // Class names are kept once each, compared exactly and
                            // case-sensitively. "5a" and "5A" both appear.
                            result.ImportedSchoolClassNames.Add(new ImportedSchoolClass
                            {
                                Name = schoolClassName
                            });
                        }

                        // Spezialbehandlung für SPU und Bus mit der neuen Validierung
                        bool needsSpecialEducation = ParseBooleanValue(spuString, "SPU", r);
                        // Empty or missing SPU and bus cells count as false. Any unknown text
                        // throws and aborts the import.
                        bool isBusChild = ParseBooleanValue(busString, "Buskind", r);

                        // Schüler-Objekt erstellen
                        var importedStudent = new ImportedStudent
                        {
                            FirstName = firstName.Trim(),
                            LastName = lastName.Trim(),
                            SchoolClassName = schoolClassName?.Trim() ?? "",// Students without a schoolClass are possible!
                            NeedsSpecialEducation = needsSpecialEducation,
                            IsBusChild = isBusChild,
                            BusInfo = isBusChild ? "Excel-Import" : null,
                            Email = !string.IsNullOrWhiteSpace(email) ? email.Trim() : null
                        };

                        // Duplicate students are not detected here. IsDuplicate stays false.
                        result.ImportedStudents.Add(importedStudent);
                    }
                    catch (Exception ex)
                    {
                        // This wraps the inner message, which already names the row, so the final
                        // text repeats the row number. It also drops the original exception type
                        // and stack.
                        throw new Exception($"Fehler in Zeile {r}: {ex.Message}");
                    }

                    // Progress reporting
                    var tmpVal = ++numRows / totalDataRows * 100;
                    // For example, with 4 data rows, reports go 25, 50, 75, 100. numRows is a
                    // double so the division is not an integer division. progress must not be
                    // null.
                    progress.Report(tmpVal);
                }

                return result;
            }
        }

        /// <summary>
        /// Hilfsklasse zur Speicherung der Excel-Spaltenindizes
        /// </summary>
        private class ExcelColumnIndices
        {
            /// <summary>
            /// All indices are 1-based worksheet columns. The default 0 means "column not found".
            /// </summary>
            public int ClassColumn { get; set; }
            public int LastNameColumn { get; set; }
            public int FirstNameColumn { get; set; }
            public int SpuColumn { get; set; }
            public int BusColumn { get; set; }
            public int EmailColumn { get; set; }
        }

        /// <summary>
        /// Findet die Spaltenindizes für die relevanten Spalten anhand der Header-Zeile in der Excel-Datei
        /// </summary>
        private ExcelColumnIndices FindExcelColumnIndices(IXLWorksheet worksheet)
        {
            // Maps header texts in row 1 to column numbers. If two headers match the same field,
            // the later column wins.
            var indices = new ExcelColumnIndices();
            // The column count is the number of the last used column, so every column from A up
            // to it is checked.
            int colCount = worksheet.LastColumnUsed()?.ColumnNumber() ?? 0;
            int rowCount = worksheet.RangeUsed()?.RowCount() ?? 0;

            // Header-Zeile (Zeile 1) auf Spaltennamen prüfen
            for (int i = 1; i <= colCount; i++)
            {
                // The header is matched in lower case with its parenthesised suffix removed, so
                // "Klasse (SuS)" becomes "klasse".
                string colName = GetExcelCellValue(worksheet, 1, i)?.ToLower().Trim();

                if (string.IsNullOrEmpty(colName)) continue;

                // Remove parentheses and their contents (e.g., "(SuS)" from "Klasse (SuS)")
                string colNameWithoutParentheses = Regex.Replace(colName, @"\s*\([^)]*\)", "").Trim();

                // Prüfen auf die für Studenten relevanten Spalten (mit Varianten für Deutsch und Englisch)
                switch (colNameWithoutParentheses)
                {
                    case "klasse":
                    case "class":
                        indices.ClassColumn = i;
                        break;

                    case "nachname":
                    case "lastname":
                    case "name":
                        indices.LastNameColumn = i;
                        break;

                    // "vornamen" is accepted here. The CSV header check in HasExpectedCsvColumns
                    // does not accept it.
                    case "vornamen":
                    case "vorname":
                    case "rufname":
                    case "firstname":
                        indices.FirstNameColumn = i;
                        break;

                    case "förderung":
                    case "spu":
                    case "foerderung":
                        indices.SpuColumn = i;
                        break;

                    case "buskind":
                    case "bus":
                        indices.BusColumn = i;
                        break;
                }

                // Check for email column - either by exact column name or by content pattern
                if (indices.EmailColumn == 0)
                {
                    // First check by column name
                    string columnNameWithoutDashAndSpace = colName.Replace(" ", "").Replace("-", "").ToLower();
                    // A header counts as an e-mail column only if some data cell contains "@".
                    // "mail" already covers "email", so the first check is redundant but harmless.
                    if (columnNameWithoutDashAndSpace.Contains("email") || columnNameWithoutDashAndSpace.Contains("mail"))
                    {
                        // Additional validation: check if column contains email-like data
                        bool hasEmailData = false;
                        // At most rows 2 to 100 are checked, which is 99 data rows. An address
                        // only further down leaves the column unused.
                        for (int testRow = 2; testRow <= Math.Min(rowCount, 100); testRow++) // Check first 100 data rows
                        {
                            string cellValue = GetExcelCellValue(worksheet, testRow, i);
                            if (!string.IsNullOrWhiteSpace(cellValue) && cellValue.Contains("@"))
                            {
                                hasEmailData = true;
                                break;
                            }
                        }
                        
                        if (hasEmailData)
                        {
                            // Only the first matching column is taken, because of the EmailColumn
                            // == 0 guard above.
                            indices.EmailColumn = i;
                            System.Diagnostics.Debug.WriteLine($"Email column found: column {i}, name '{colName}'");
                        }
                    }
                }
            }

            // Überprüfen, ob alle benötigten Spalten gefunden wurden
            if (indices.LastNameColumn == 0)
            {
                // Only the name columns are mandatory. Class, SPU, bus and e-mail may be missing.
                throw new Exception("Erforderliche Spalte 'Nachname' oder 'Name' nicht gefunden.");
            }

            if (indices.FirstNameColumn == 0)
            {
                throw new Exception("Erforderliche Spalte 'Vorname', 'Rufname' oder 'Vornamen' nicht gefunden.");
            }

            return indices;
        }

        /// <summary>
        /// Extrahiert einen Wert aus einer Excel-Zelle
        /// </summary>
        private string GetExcelCellValue(IXLWorksheet worksheet, int row, int column)
        {
            // Column index 0 means the column was not found, so null is returned instead of
            // reading an invalid cell.
            if (column == 0) return null; // Spalte nicht gefunden

            // GetString returns the cell's formatted text, so numbers come back as text, for
            // example "1".
            return worksheet.Cell(row, column)?.GetString()?.Trim();
        }

        /// <summary>
        /// Importiert Daten aus einer CSV-Datei (.csv)
        /// </summary>
        private ImportResult ImportFromCsv(string path, ObservableCollection<Student> students, ObservableCollection<SchoolClass> schoolClasses, IProgress<double> progress)
        {
            // The CSV path reads the whole file into lines, detects the delimiter, then follows
            // the same rules as the Excel path.
            ImportResult result = new ImportResult();

            // CSV-Datei einlesen und Encoding herausfinden
            string[] lines;
            try
            {
                // Versuche, die Datei mit verschiedenen Encodings zu lesen
                lines = ReadCsvFileWithEncodingDetection(path);
            }
            catch (Exception ex)
            {
                // Only the message of the read error is kept; its type is lost.
                throw new Exception("Fehler beim Lesen der CSV-Datei: " + ex.Message);
            }

            if (lines.Length == 0)
            {
                // The reader below never returns an empty array; it returns at least [""]. In
                // practice an unreadable file ends up as a single line and fails at the next check
                // as header-only.
                throw new Exception("Die CSV-Datei ist leer.");
            }
            if (lines.Length == 1)
            {
                // A file with only a header line has no data rows, so it is rejected here.
                throw new Exception("Die CSV-Datei enthält nur eine Header-Zeile, aber keine Daten.");
            }

            // CSV-Format erkennen
            var csvFormat = DetectCsvFormat(lines.Take(Math.Min(5, lines.Length)).ToArray());

            // Header-Zeile analysieren
            var headerColumns = ParseCsvLine(lines[0], csvFormat);

            // Spaltenindizes ermitteln
            var columnIndices = FindCsvColumnIndices(headerColumns, lines, csvFormat);

            // Datenzeilen verarbeiten (ab Zeile 2, da Zeile 1 der Header ist)
            double numRows = 0;
            // Blank lines are counted here but skipped below without reporting progress, so the
            // progress can end below 100.
            int totalDataRows = lines.Length - 1; // Ohne Header-Zeile

            // Index 0 is the header. The number shown in messages is i + 1, which is the line
            // number in the file.
            for (int i = 1; i < lines.Length; i++)
            {
                try
                {
                    // The whole line is not trimmed, so leading and trailing tabs keep their empty
                    // fields. Each field is trimmed when the line is parsed.
                    string line = lines[i];
                    // A blank or whitespace-only line is skipped without being counted as an
                    // error.
                    if (string.IsNullOrWhiteSpace(line)) continue; // Leere Zeilen werden übersprungen

                    var columns = ParseCsvLine(line, csvFormat);

                    // Daten aus den Spalten extrahieren anhand der ermittelten Indizes
                    string lastName = GetCsvColumnValue(columns, columnIndices.LastNameColumn);
                    string firstName = GetCsvColumnValue(columns, columnIndices.FirstNameColumn);

                    // Validierung: Wenn Nachname vorhanden ist, muss auch Vorname vorhanden sein
                    if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
                    {
                        // Skipped lines add no progress, so the final value can stay below 100.
                        continue; // Leere Zeilen überspringen
                    }

                    if (string.IsNullOrWhiteSpace(lastName))
                    {
                        // A last name is required on every line that is not skipped.
                        throw new Exception($"Zeile {i + 1}: Nachname ist erforderlich.");
                    }

                    if (string.IsNullOrWhiteSpace(firstName))
                    {
                        // A first name is required on every line that is not skipped.
                        throw new Exception($"Zeile {i + 1}: Vorname ist erforderlich.");
                    }

                    // A missing column or a short line gives "", not null. The class is then
                    // optional.
                    string schoolClassName = GetCsvColumnValue(columns, columnIndices.ClassColumn);

                    // Eventuelle weitere Felder
                    string spuString = GetCsvColumnValue(columns, columnIndices.SpuColumn);
                    string busString = GetCsvColumnValue(columns, columnIndices.BusColumn);
                    string email = GetCsvColumnValue(columns, columnIndices.EmailColumn);

                    // Schulklasse zur Liste hinzufügen
                    if (!string.IsNullOrWhiteSpace(schoolClassName) &&
                        !result.ImportedSchoolClassNames.Any(isc => isc.Name == schoolClassName))
                    {
                        // Class names are deduplicated by exact, case-sensitive comparison, the
                        // same as on the Excel path.
                        result.ImportedSchoolClassNames.Add(new ImportedSchoolClass
                        {
                            Name = schoolClassName
                        });
                    }

                    // Spezialbehandlung für SPU und Bus mit der neuen Validierung
                    bool needsSpecialEducation = ParseBooleanValue(spuString, "SPU", i + 1);
                    // Row numbers passed here are 1-based file lines, to match the error messages.
                    bool isBusChild = ParseBooleanValue(busString, "Buskind", i + 1);

                    // Schüler-Objekt erstellen
                    var importedStudent = new ImportedStudent
                    {
                        FirstName = firstName.Trim(),
                        LastName = lastName.Trim(),
                        SchoolClassName = schoolClassName?.Trim() ?? "",
                        NeedsSpecialEducation = needsSpecialEducation,
                        IsBusChild = isBusChild,
                        BusInfo = isBusChild ? "CSV-Import" : null,
                        Email = !string.IsNullOrWhiteSpace(email) ? email.Trim() : null
                    };

                    // Students are added without a duplicate check, so the same pupil can appear
                    // more than once.
                    result.ImportedStudents.Add(importedStudent);
                }
                catch (Exception ex)
                {
                    // The inner message already contains the line, so the number appears twice in
                    // the text.
                    throw new Exception($"Fehler in Zeile {i + 1}: {ex.Message}");
                }

                // Fortschritt melden
                var tmpVal = ++numRows / totalDataRows * 100;
                // With no blank lines, this reaches 100 on the last line.
                progress.Report(tmpVal);
            }

            return result;
        }

        /// <summary>
        /// Erkennt das CSV-Format basierend auf Beispielzeilen
        /// </summary>
        private CsvFormat DetectCsvFormat(string[] sampleLines)
        {
            // Six candidates are tried in this order: semicolon, comma and tab, each without and
            // then with quotes. Only a strictly higher score replaces the current choice, so on a
            // tie the earlier candidate, ';' without quotes, wins.
            var delimiters = new[] { ';', ',', '\t' };
            var format = new CsvFormat { Delimiter = ';', HasQuotes = false }; // Standardwerte
            // A score of -1 means the evaluation failed, so even a zero score beats the default.
            int bestScore = -1;

            foreach (var delimiter in delimiters)
            {
                foreach (bool useQuotes in new[] { false, true })
                {
                    var testFormat = new CsvFormat { Delimiter = delimiter, HasQuotes = useQuotes };
                    int score = EvaluateCsvFormat(sampleLines, testFormat);

                    if (score > bestScore)
                    {
                        bestScore = score;
                        format = testFormat;
                    }
                }
            }

            return format;
        }

        /// <summary>
        /// Holds the detected delimiter and whether quoted fields are parsed.
        /// </summary>
        private class CsvFormat
        {
            public char Delimiter { get; set; }
            public bool HasQuotes { get; set; }
        }

        /// <summary>
        /// Bewertet die Qualität eines CSV-Formats basierend auf Beispielzeilen
        /// </summary>
        private int EvaluateCsvFormat(string[] sampleLines, CsvFormat format)
        {
            // Scores a candidate format on the first lines, at most 5 of them. Finding the name
            // headers gives 20 points, equal column counts give 10, at least two columns give 5,
            // plus up to 10 for the column count. For example, 6 consistent columns with
            // recognised headers score 20+10+5+6 = 41.
            try
            {
                List<int> columnCounts = new List<int>();
                bool hasExpectedColumns = false;
                bool hasConsecutiveValues = false;

                // Erste Zeile (Header) analysieren
                foreach (var line in sampleLines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    var columns = ParseCsvLine(line, format);
                    columnCounts.Add(columns.Count);

                    // Prüfe die Header-Zeile auf erwartete Spalten
                    if (line == sampleLines[0])
                    {
                        // The header is recognised by comparing text, so a later line identical to
                        // line 0 is evaluated as a header too.
                        hasExpectedColumns = HasExpectedCsvColumns(columns);
                    }
                }

                // Prüfen, ob alle Zeilen die gleiche Anzahl von Spalten haben
                if (columnCounts.Count == 0) return -1;

                // Blank lines were skipped, so they do not break the consistency check.
                bool consistentColumnCount = columnCounts.All(c => c == columnCounts[0]);
                hasConsecutiveValues = columnCounts[0] >= 2; // Mindestens zwei Spalten (Vor- und Nachname)

                // Score basierend auf den Kriterien
                int score = 0;
                if (consistentColumnCount) score += 10;
                if (hasConsecutiveValues) score += 5;
                if (hasExpectedColumns) score += 20;
                // Capping the column bonus at 10 stops a delimiter that splits many times from
                // outscoring consistency or recognised headers.
                score += Math.Min(columnCounts[0], 10); // Mehr Spalten ist besser, aber max 10 Punkte

                return score;
            }
            catch
            {
                // Any parse error makes this candidate lose against every working one.
                return -1;
            }
        }

        /// <summary>
        /// Prüft, ob die Header-Zeile die erwarteten Spalten enthält
        /// </summary>
        private bool HasExpectedCsvColumns(List<string> columns)
        {
            // Uses the same normalisation as the column search: lower case, trimmed, and with text
            // in parentheses removed.
            var columnsLower = columns
                .Select(c => !string.IsNullOrEmpty(c) ? Regex.Replace(c.ToLower().Trim(), @"\s*\([^)]*\)", "").Trim() : "")
                .ToList();

            // Prüfe auf wichtige Spalten für Students
            bool hasLastName = columnsLower.Any(c => c == "nachname" || c == "name" || c == "lastname");
            // "vornamen" is missing from this list, so such a header earns no detection bonus,
            // although FindCsvColumnIndices accepts it.
            bool hasFirstName = columnsLower.Any(c => c == "vorname" || c == "firstname" || c == "rufname");

            return hasLastName && hasFirstName;
        }

        /// <summary>
        /// Teilt eine CSV-Zeile basierend auf dem erkannten Format
        /// </summary>
        private List<string> ParseCsvLine(string line, CsvFormat format)
        {
            // Without quote handling, quotation marks stay part of the values, and a delimiter
            // inside quotes still splits the field.
            if (!format.HasQuotes)
            {
                return line.Split(format.Delimiter).Select(c => c.Trim()).ToList();
            }
            else
            {
                // Quoted parsing handles fields containing the delimiter.
                return ParseQuotedCsvLine(line, format.Delimiter);
            }
        }

        /// <summary>
        /// Teilt eine CSV-Zeile unter Berücksichtigung von Anführungszeichen
        /// </summary>
        private List<string> ParseQuotedCsvLine(string line, char delimiter)
        {
            // Parses one line that has no embedded line breaks. A doubled quote "" inside quotes
            // gives one quote character. Every other quote only toggles the quoted state and is
            // dropped.
            List<string> result = new List<string>();
            StringBuilder currentValue = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char currentChar = line[i];

                if (currentChar == '\"')
                {
                    // Prüfen auf doppelte Anführungszeichen ("") innerhalb eines gequoteten Feldes
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '\"')
                    {
                        currentValue.Append('\"');
                        i++; // Zum zweiten Anführungszeichen springen
                    }
                    else
                    {
                        // An unmatched quote leaves the rest of the line as a single field. The
                        // line still parses and does not throw.
                        inQuotes = !inQuotes;
                    }
                }
                else if (currentChar == delimiter && !inQuotes)
                {
                    // Fields are trimmed, so spaces inside quotes at the edges are lost too.
                    result.Add(currentValue.ToString().Trim());
                    currentValue.Clear();
                }
                else
                {
                    // Every character that is not a quote and is not a delimiter outside quotes
                    // becomes part of the current field.
                    currentValue.Append(currentChar);
                }
            }

            // Letztes Feld hinzufügen
            result.Add(currentValue.ToString().Trim());

            // There is always one more field than delimiters outside quotes, so an empty line
            // gives one empty field.
            return result;
        }

        /// <summary>
        /// Hilfsklasse zur Speicherung der CSV-Spaltenindizes
        /// </summary>
        private class CsvColumnIndices
        {
            /// <summary>
            /// All indices are 0-based positions in the split line. The default -1 means "column
            /// not found".
            /// </summary>
            public int ClassColumn { get; set; } = -1;
            public int LastNameColumn { get; set; } = -1;
            public int FirstNameColumn { get; set; } = -1;
            public int SpuColumn { get; set; } = -1;
            public int BusColumn { get; set; } = -1;
            public int EmailColumn { get; set; } = -1;
        }

        /// <summary>
        /// Findet die Spaltenindizes für die relevanten Spalten in der CSV-Header-Zeile
        /// </summary>
        private CsvColumnIndices FindCsvColumnIndices(List<string> headerColumns, string[] lines, CsvFormat csvFormat)
        {
            // For a header that matches several rules, the first branch wins. If the same field
            // occurs twice, the later column wins.
            var indices = new CsvColumnIndices();

            for (int i = 0; i < headerColumns.Count; i++)
            {
                string colNameOriginal = headerColumns[i]?.ToLower().Trim();
                if (string.IsNullOrEmpty(colNameOriginal)) continue;

                // Remove parentheses and their contents (e.g., "(SuS)" from "Klasse (SuS)")
                string colName = Regex.Replace(colNameOriginal, @"\s*\([^)]*\)", "").Trim();

                // Unlike the Excel search, "schoolclass" is also accepted below as a class header.
                if (colName == "nachname" || colName == "name" || colName == "lastname")
                    indices.LastNameColumn = i;
                else if (colName == "vorname" || colName == "firstname" || colName == "rufname" || colName == "vornamen")
                    indices.FirstNameColumn = i;
                else if (colName == "klasse" || colName == "class" || colName == "schoolclass")
                    indices.ClassColumn = i;
                else if (colName == "spu" || colName == "förderung" || colName == "foerderung")
                    indices.SpuColumn = i;
                else if (colName == "buskind" || colName == "bus")
                    indices.BusColumn = i;

                // The e-mail check runs separately from the name rules, so a column can be used
                // both as a field and as the e-mail column.
                if (indices.EmailColumn == -1)
                {
                    // Matching uses the header with its parentheses still in it, so "E-Mail
                    // (Eltern)" matches.
                    string colNameWithoutDashAndSpace = colNameOriginal.Replace(" ", "").Replace("-", "").ToLower();
                    if (colNameWithoutDashAndSpace.Contains("email") || colNameWithoutDashAndSpace.Contains("mail"))
                    {
                        // Check content in data rows, not header.
                        bool hasEmailData = false;
                        // Start from 1 to check data rows (lines[0] is header)
                        for (int dataLineIndex = 1; dataLineIndex < Math.Min(lines.Length, 101); dataLineIndex++)
                        {
                            // Only data lines 1 to 100 are checked. Every line is parsed again for
                            // each candidate column.
                            if (string.IsNullOrWhiteSpace(lines[dataLineIndex])) continue;
                            var currentCols = ParseCsvLine(lines[dataLineIndex], csvFormat);
                            // Short lines are skipped rather than treated as an error.
                            if (i < currentCols.Count) // Check if column index i is valid for this data row
                            {
                                string cellValue = currentCols[i]?.Trim();
                                if (!string.IsNullOrWhiteSpace(cellValue) && cellValue.Contains("@"))
                                {
                                    hasEmailData = true;
                                    break;
                                }
                            }
                        }

                        if (hasEmailData)
                        {
                            // Only the first column with both a mail-like header and an "@" in its
                            // data is used.
                            indices.EmailColumn = i;
                            System.Diagnostics.Debug.WriteLine($"CSV Email column found: index {i}, name '{headerColumns[i]}'");
                        }
                    }
                }
            }

            // Überprüft, ob alle benötigten Spalten gefunden wurden
            if (indices.LastNameColumn == -1)
            {
                // Only last name and first name columns are required.
                throw new Exception("Erforderliche Spalte 'Nachname', 'Name' oder 'LastName' nicht gefunden.");
            }

            if (indices.FirstNameColumn == -1)
            {
                throw new Exception("Erforderliche Spalte 'Vorname', 'FirstName' oder 'Rufname' nicht gefunden.");
            }
        
            // The returned indices are 0-based.
            return indices;
        }

        /// <summary>
        /// Extrahiert einen Wert aus einer CSV-Spalte anhand des Index
        /// </summary>
        private string GetCsvColumnValue(List<string> columns, int index)
        {
            // A missing column (-1) or a line shorter than the header both give "" instead of an
            // error.
            if (index < 0 || index >= columns.Count)
                return string.Empty;
            // Values come back trimmed, and null becomes "".
            return columns[index]?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Versucht, eine CSV-Datei mit verschiedenen Encodings zu lesen und wählt das Beste basierend auf deutschen Zeichen
        /// </summary>
        private string[] ReadCsvFileWithEncodingDetection(string path)
        {
            // Prüfen, ob die Datei existiert
            if (!File.Exists(path))
            {
                // The file must exist and must not be empty; both are checked before any decoding.
                throw new FileNotFoundException("Die CSV-Datei wurde nicht gefunden: " + path);
            }

            // Prüfen, ob die Datei leer ist
            var fileInfo = new FileInfo(path);
            if (fileInfo.Length == 0)
            {
                throw new Exception("Die CSV-Datei ist leer.");
            }

            // Liste der zu prüfenden Encodings (Reihenfolge nach Wahrscheinlichkeit für deutsche Daten)
            var encodingsToTry = new List<Encoding>();

            // 1. Zuerst versuchen wir, das Encoding anhand der BOM (Byte Order Mark) zu erkennen
            try
            {
                // The whole file is read here and then once again for each encoding below. A read
                // error here only skips the BOM check.
                byte[] fileBytes = File.ReadAllBytes(path);

                // UTF-8 BOM prüfen (EF BB BF) - das sicherste Zeichen für UTF-8
                if (fileBytes.Length >= 3 && fileBytes[0] == 0xEF && fileBytes[1] == 0xBB && fileBytes[2] == 0xBF)
                {
                    // An encoding is only added ahead of the others when the file starts with the
                    // UTF-8 BOM bytes EF BB BF.
                    encodingsToTry.Add(new UTF8Encoding(true)); // UTF-8 mit BOM
                }
            }
            catch { /* Fehler beim Lesen ignorieren und Standard-Encodings versuchen */ }

            // 2. UTF-8 ohne BOM (ist das häufigste Encoding für moderne Dateien)
            encodingsToTry.Add(new UTF8Encoding(false));
            // Encoding.UTF8 also reports a BOM preamble. Because of that it scores 10 more than
            // the UTF8Encoding(false) before it, even for files without a BOM.
            encodingsToTry.Add(Encoding.UTF8);

            // 3. Windows-1252 ist das häufigste Encoding für ältere deutsche Excel-Dateien
            try
            {
                // On .NET 8, code pages like Windows-1252 and ISO-8859-15 need
                // CodePagesEncodingProvider to be registered. Without it GetEncoding throws and
                // they are silently left out. ISO-8859-1 is built in.
                encodingsToTry.Add(Encoding.GetEncoding("Windows-1252"));
            }
            catch { /* Diese Kodierung ist möglicherweise nicht verfügbar */ }

            // 4. ISO-8859-1 (Latin1) ist der Vorgänger von Windows-1252 und wird ebenfalls häufig verwendet
            try
            {
                encodingsToTry.Add(Encoding.GetEncoding("ISO-8859-1"));
            }
            catch { /* Diese Kodierung ist möglicherweise nicht verfügbar */ }

            // 5. ISO-8859-15 unterstützt das Euro-Zeichen und ist eine moderne Alternative zu ISO-8859-1
            try
            {
                encodingsToTry.Add(Encoding.GetEncoding("ISO-8859-15"));
            }
            catch { /* Diese Kodierung ist möglicherweise nicht verfügbar */ }

            // 6. UTF-16 (Unicode) wird von einigen Programmen verwendet, besonders Windows-Anwendungen
            try
            {
                // These UTF-16 encodings report no BOM preamble, so they do not get the +10
                // bonus. A BOM in the file is still detected by ReadAllLines.
                encodingsToTry.Add(new UnicodeEncoding(false, false));
                encodingsToTry.Add(new UnicodeEncoding(true, false));
            }
            catch { /* Fehler ignorieren */ }

            // Als Fallback versuchen wir das System-Default-Encoding
            encodingsToTry.Add(Encoding.Default);

            // Versuche, die Datei mit verschiedenen Encodings zu lesen und bewerte das Ergebnis
            string[] bestResult = null;
            // Candidates are scored with EvaluateEncodingResult. Only a strictly higher score
            // replaces the best one, so on a tie the earlier encoding wins.
            int bestScore = -1;

            foreach (var encoding in encodingsToTry)
            {
                try
                {
                    // ReadAllLines detects a BOM and uses it, whatever encoding is passed. Invalid
                    // bytes become U+FFFD instead of throwing, so the score decides and not an
                    // exception.
                    string[] lines = File.ReadAllLines(path, encoding);

                    // Wenn das Lesen erfolgreich war, bewerten wir das Ergebnis
                    if (lines != null)
                    {
                        // A decoding that scores well is kept even if it contains some replacement
                        // characters. Only the best score matters.
                        int score = EvaluateEncodingResult(lines, encoding);
                        // With a strict > comparison, an earlier encoding with an equal score is
                        // kept.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestResult = lines;
                        }
                    }
                }
                catch
                {
                    // Dieses Encoding hat nicht funktioniert, nächstes versuchen
                    continue;
                }
            }

            // Wenn alle Encoding-Versuche fehlschlagen, versuchen wir es mit einem Zeicheninterpretationsfehler
            if (bestResult == null)
            {
                // Reached only if every candidate threw, for example on I/O errors. The same read
                // will usually fail again here.
                try
                {
                    // Mit einem ReadException-Handler lesen
                    var fallbackEncoding = Encoding.GetEncoding("UTF-8", new EncoderReplacementFallback("?"), new DecoderReplacementFallback("?"));
                    bestResult = File.ReadAllLines(path, fallbackEncoding);
                }
                catch
                {
                    // UTF-8 Fehler ignorieren, andere Optionen versuchen
                }

                // Wenn UTF-8 nicht funktioniert, versuchen wir es mit dem System-Standard
                if (bestResult == null)
                {
                    try
                    {
                        // This is a second fallback that uses the default code page with '?'
                        // replacements.
                        var fallbackEncoding = Encoding.GetEncoding(Encoding.Default.CodePage, new EncoderReplacementFallback("?"), new DecoderReplacementFallback("?"));
                        bestResult = File.ReadAllLines(path, fallbackEncoding);
                    }
                    catch
                    {
                        // Wenn auch das nicht funktioniert, versuchen wir einen letzten Fallback
                        try
                        {
                            // Binärlesen und manuell dekodieren (ultimativer Fallback)
                            byte[] bytes = File.ReadAllBytes(path);
                            // This last fallback splits on CR and LF itself and drops empty lines,
                            // so CRLF does not produce blank lines. Other control bytes become
                            // '?', but tab is kept.
                            List<string> lines = new List<string>();
                            List<byte> currentLine = new List<byte>();

                            // Einfaches Dekodieren mit ISO-8859-1, das fast alle Bytes darstellen kann
                            Encoding iso8859 = null;
                            try
                            {
                                iso8859 = Encoding.GetEncoding("ISO-8859-1");
                            }
                            catch
                            {
                                iso8859 = Encoding.ASCII; // Fallback auf ASCII
                            }

                            foreach (byte b in bytes)
                            {
                                // A line ends at CR or LF. Consecutive line endings produce no
                                // empty lines.
                                if (b == 0x0A || b == 0x0D)
                                {
                                    if (currentLine.Count > 0)
                                    {
                                        byte[] lineBytes = currentLine.ToArray();
                                        string lineText = iso8859.GetString(lineBytes);
                                        lines.Add(lineText);
                                        currentLine.Clear();
                                    }
                                }
                                else if ((b >= 0x20 && b <= 0x7E) || // Standard ASCII
                                        (b >= 0xA0 && b <= 0xFF))   // Erweiterter Bereich für westeuropäische Zeichen
                                {
                                    // Bytes 0x80 to 0x9F are not in these ranges and become '?'.
                                    currentLine.Add(b);
                                }
                                else if (b == 0x09) // Tab
                                {
                                    // Tab bytes are kept so tab-delimited files still split
                                    // correctly.
                                    currentLine.Add(b);
                                }
                                else
                                {
                                    // Unbekanntes Zeichen, als Fragezeichen einfügen
                                    currentLine.Add(0x3F);
                                }
                            }

                            // The last line is added even without a trailing line break.
                            if (currentLine.Count > 0)
                            {
                                byte[] lineBytes = currentLine.ToArray();
                                string lineText = iso8859.GetString(lineBytes);
                                lines.Add(lineText);
                            }

                            // The manual decoding result is used as the file's lines.
                            bestResult = lines.ToArray();
                        }
                        catch
                        {
                            // Leere Zeile als letzter Fallback
                            bestResult = new[] { "" };
                        }
                    }
                }
            }

            // Sicherstellen, dass wir immer ein Array zurückgeben
            if (bestResult == null)
            {
                // Callers never get null. The empty file case was already rejected, so [""] marks
                // an unreadable file.
                bestResult = new[] { "" };
            }

            // Prüfen, ob die Datei tatsächlich Inhalt hat
            if (bestResult.Length == 0)
            {
                // An array with no lines is turned into one empty line, so callers never see an
                // empty array.
                bestResult = new[] { "" }; // Wenigstens eine leere Zeile
            }

            return bestResult;
        }

        /// <summary>
        /// Bewertet das Ergebnis eines Encoding-Versuchs basierend auf Indikatoren für ein korrektes Encoding
        /// </summary>
        private int EvaluateEncodingResult(string[] lines, Encoding encoding)
        {
            // Scores how plausible one decoding is, using only the first 10 lines. Each U+FFFD is
            // −50 and each control character other than tab, CR or LF is −10. A line with ';' or
            // ',' is +2, a line with a German umlaut or ß is +5, and an encoding with a BOM
            // preamble is +10. For example, 10 clean lines with delimiters, 3 of them with
            // umlauts, score 10·2 + 3·5 = 35, plus 10 with a preamble.
            int score = 0;

            // Wenn die Datei einen BOM hat, ist das ein starker Hinweis auf korrektes Encoding
            if (encoding.GetPreamble().Length > 0)
            {
                // The bonus comes from the encoding object, not from the file, so any encoding
                // with a preamble gets it.
                score += 10;
            }

            // Analysiere die ersten 10 Zeilen (oder weniger, falls die Datei kürzer ist)
            string[] sampleLines = lines.Take(Math.Min(10, lines.Length)).ToArray();

            foreach (var line in sampleLines)
            {
                if (string.IsNullOrEmpty(line)) continue;

                // Indikatoren für falsches Encoding: Ersatzzeichen
                int replacementCount = line.Count(c => c == '\uFFFD' || c == '\uFFFD');
                // One wrong byte sequence outweighs every positive indicator on the line.
                score -= replacementCount * 50; // Starker Malus für Ersatzzeichen

                // Unlesbare Zeichen (niedrige ASCII-Werte, die keine Kontrollzeichen sind)
                int unusualCharCount = line.Count(c => c < 32 && c != '\t' && c != '\r' && c != '\n');
                score -= unusualCharCount * 10;

                // Guter Indikator: Typische Zeichen in deutschen Texten
                if (line.Contains(';') || line.Contains(','))
                {
                    score += 2;
                }

                // Deutsche Umlaute und ß sind sehr gute Indikatoren für korrekte Deutsche CSV-Dateien
                if (line.Contains('ä') || line.Contains('ö') || line.Contains('ü') ||
                    line.Contains('Ä') || line.Contains('Ö') || line.Contains('Ü') ||
                    line.Contains('ß'))
                {
                    // This bonus counts once per line, however many umlauts the line has.
                    score += 5;
                }
            }

            return score;
        }

        /// <summary>
        /// Analysiert einen Wert unterschiedlichen Formates und wandelt ihn in einen booleschen Wert um.
        /// Unterstützt sowohl numerische Werte (1/0) als auch textuelle Werte (ja/nein).
        /// </summary>
        /// <param name="value">Zu analysierender Wert</param>
        /// <param name="fieldName">Feldname für Fehlermeldungen</param>
        /// <param name="row">Zeilennummer für Fehlermeldungen</param>
        /// <returns>Der interpretierte bool-Wert</returns>
        /// <exception cref="Exception">Wird ausgelöst, wenn der Wert nicht interpretiert werden kann</exception>
        private bool ParseBooleanValue(string value, string fieldName, int row)
        {
            // Empty and whitespace-only values mean "no", so an empty SPU or bus cell is not an
            // error.
            if (string.IsNullOrWhiteSpace(value))
                return false; // Leere Werte werden als falsch interpretiert

            // Matching ignores case, so "JA", "Yes" and "X" are accepted.
            value = value.ToLower().Trim();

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
                "x" => true, // Vereinfachte Schreibweise: x = true
                "" => false, // Leerer Wert = false
                _ => throw new Exception($"Ungültiger Wert '{value}' für {fieldName} in Zeile {row}. Erlaubte Werte: 1/0, ja/nein, true/false, x")
            };
        }
    }
}
