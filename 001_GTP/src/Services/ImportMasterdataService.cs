/*
 * Reads offerings, teachers, school classes and student-to-offering assignments from the first
 * worksheet of an Excel workbook. Each row becomes a preview record marked as ready, duplicate,
 * warning or error, and matching template workbooks can be written. Every import follows the same
 * steps: open the workbook, check the header row with a Validate*Header helper, and load stored
 * records through the data service proxy. It then reads rows from row 2 on, skips blank rows,
 * matches names case-insensitively against the loaded lists, and totals the flags into a result
 * object. Any exception raised during an import is logged and rethrown as
 * InvalidOperationException. The parse helpers accept German and English spellings.
 */
using ClosedXML.Excel;
using GTP.Entities;
using GTP.Extensions;
using GTP.Import;
using GTP.Types;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging;

namespace GTP.Services
{
    /// <summary>
    /// Service für Import von Stammdaten aus Excel (Angebote, Lehrkräfte, Klassen)
    /// </summary>
    public class ImportMasterdataService
    {
        /// <summary>
        /// Single source of stored data. Each import fetches its lookup lists through it once,
        /// before reading rows, so every row is matched against in-memory lists rather than queried
        /// one by one.
        /// </summary>
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<ImportMasterdataService> _logger;

        public ImportMasterdataService(IDataServiceProxy unitOfWork, ILogger<ImportMasterdataService> logger)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;
        }

        /// <summary>
        /// Importiert Angebote aus Excel-Datei.
        /// Format: Kürzel, Name, Tag, Art, Lehrkraft, Ganztagsangebot, Raum, Zusatzinformationen
        /// </summary>
        public async Task<MasterdataImportResult> ImportOfferingsFromExcelAsync(string filePath)
        {
            // The EntityType label tells a caller which list of the shared result type is filled;
            // this method fills only ImportedOfferings.
            var result = new MasterdataImportResult { EntityType = "Angebote" };

            // The missing-sheet check and header validation sit inside this try as well, so their
            // messages reach the caller wrapped as "Fehler beim Lesen der Excel-Datei: …", with
            // the original exception kept as the inner exception.
            try
            {
                using var workbook = new XLWorkbook(filePath);
                // Only the first worksheet is read and further sheets are ignored. A workbook
                // without sheets ends the import with an exception instead of an empty result.
                var worksheet = workbook.Worksheets.FirstOrDefault()
                    ?? throw new InvalidOperationException("Die Excel-Datei enthält keine Arbeitsblätter.");

                // Validierung des Datei-Headers
                ValidateOfferingsHeader(worksheet);

                var offerings = new List<ImportedMasterdataOffering>();
                // Both lists are fetched before the loop and reused for every row, so all rows are
                // compared against the data stored when the import started.
                var existingOfferings = await _dataServiceProxy.GetAllOfferingsAsync();
                var existingTeachers = await _dataServiceProxy.GetAllTeachersAsync();

                // RangeUsed yields null for a sheet without used cells; the fallback of 0 keeps
                // the loop from running, giving a result whose counts are all zero.
                var rowCount = worksheet.RangeUsed()?.RowCount() ?? 0;

                // Überspringe Header-Zeile (Zeile 1)
                for (int row = 2; row <= rowCount; row++)
                {
                    // Columns are read by fixed position 1 to 8, as in the template. Header text
                    // past column 4 is not checked, so moved columns at the end of the sheet are
                    // read into the wrong fields.
                    var acronym = worksheet.Cell(row, 1).GetString()?.Trim();
                    var name = worksheet.Cell(row, 2).GetString()?.Trim();
                    var dayText = worksheet.Cell(row, 3).GetString()?.Trim();
                    var typeText = worksheet.Cell(row, 4).GetString()?.Trim();
                    var teacherName = worksheet.Cell(row, 5).GetString()?.Trim();
                    var fullDayText = worksheet.Cell(row, 6).GetString()?.Trim();
                    var room = worksheet.Cell(row, 7).GetString()?.Trim();
                    var additionalInfo = worksheet.Cell(row, 8).GetString()?.Trim();

                    // A row is skipped only when both acronym and name are empty. A row with, for
                    // example, only a room filled is still processed and gets an error for its
                    // empty day and type.
                    if (string.IsNullOrEmpty(acronym) && string.IsNullOrEmpty(name))
                        continue; // Leere Zeile überspringen

                    var importedOffering = new ImportedMasterdataOffering
                    {
                        Acronym = acronym,
                        Name = name,
                        Room = room,
                        AdditionalInformation = additionalInfo,
                        TeacherName = teacherName
                    };

                    // Tag parsen
                    if (TryParseDay(dayText, out var day))
                    {
                        importedOffering.Day = day;
                    }
                    else
                    {
                        importedOffering.HasError = true;
                        importedOffering.ErrorMessage = $"Ungültiger Tag: '{dayText}'. Erlaubt: Montag, Dienstag, Mittwoch, Donnerstag, Freitag";
                    }

                    // Art parsen
                    if (TryParseOfferingType(typeText, out var offeringType))
                    {
                        importedOffering.OfferingType = offeringType;
                    }
                    else
                    {
                        importedOffering.HasError = true;
                        // The allowed list is built from the same enum descriptions that
                        // TryParseOfferingType compares against, so the message shows spellings
                        // the parser accepts.
                        var allowedTypes = $"{OfferingType.AG.GetDescription()}, {OfferingType.GROUP_UNTIL_13.GetDescription()}, {OfferingType.LEARN_TIME.GetDescription()}, {OfferingType.LUNCH.GetDescription()}";
                        importedOffering.ErrorMessage = $"Ungültige Art: '{typeText}'. Erlaubt: {allowedTypes}";
                    }

                    // FullDay parsen (Ja/Nein/1/0/true/false)
                    importedOffering.FullDay = ParseBoolean(fullDayText);

                    // Lehrkraft finden
                    if (!string.IsNullOrEmpty(teacherName))
                    {
                        var teacher = existingTeachers.FirstOrDefault(t =>
                            string.Equals(t.Name, teacherName, StringComparison.OrdinalIgnoreCase));

                        if (teacher != null)
                        {
                            importedOffering.TeacherId = teacher.Id;
                        }
                        else
                        {
                            importedOffering.HasWarning = true;
                            importedOffering.WarningMessage = $"Lehrkraft '{teacherName}' nicht gefunden - wird ohne Lehrkraft importiert";
                        }
                    }

                    // Duplikat prüfen
                    if (existingOfferings.Any(o =>
                        string.Equals(o.Acronym, acronym, StringComparison.OrdinalIgnoreCase) &&
                        o.Day == importedOffering.Day &&
                        o.OfferingType == importedOffering.OfferingType))
                    {
                        importedOffering.IsDuplicate = true;
                        importedOffering.StatusMessage = "Bereits vorhanden - wird nicht importiert";
                    }
                    else if (!importedOffering.HasError)
                    {
                        importedOffering.StatusMessage = "Bereit zum Import";
                    }
                    else
                    {
                        importedOffering.StatusMessage = "Fehler - wird nicht importiert";
                    }

                    offerings.Add(importedOffering);
                }

                result.ImportedOfferings = offerings;
                result.TotalCount = offerings.Count;
                // Example: three rows, one ready, one with an invalid day and one duplicate
                // without errors, give Total 3, Valid 1, Duplicate 1, Error 1. A duplicate that
                // also has an error is counted in both DuplicateCount and ErrorCount, so these
                // counts need not add up to the total.
                result.ValidCount = offerings.Count(o => !o.HasError && !o.IsDuplicate);
                result.DuplicateCount = offerings.Count(o => o.IsDuplicate);
                result.ErrorCount = offerings.Count(o => o.HasError);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Importieren der Angebote aus Excel");
                throw new InvalidOperationException($"Fehler beim Lesen der Excel-Datei: {ex.Message}", ex);
            }

            return result;
        }

        /// <summary>
        /// Importiert Lehrkräfte aus Excel-Datei.
        /// Format: Name, Zusatzinformationen
        /// </summary>
        public async Task<MasterdataImportResult> ImportTeachersFromExcelAsync(string filePath)
        {
            // Teacher rows have no parse step, so every non-blank row ends as either duplicate or
            // ready.
            var result = new MasterdataImportResult { EntityType = "Lehrkräfte" };

            try
            {
                using var workbook = new XLWorkbook(filePath);
                var worksheet = workbook.Worksheets.FirstOrDefault()
                    ?? throw new InvalidOperationException("Die Excel-Datei enthält keine Arbeitsblätter.");

                // Validierung des Datei-Headers
                ValidateTeachersHeader(worksheet);

                var teachers = new List<ImportedMasterdataTeacher>();
                // Loaded once before the loop and used only for the duplicate check.
                var existingTeachers = await _dataServiceProxy.GetAllTeachersAsync();

                var rowCount = worksheet.RangeUsed()?.RowCount() ?? 0;

                // Überspringe Header-Zeile (Zeile 1)
                for (int row = 2; row <= rowCount; row++)
                {
                    var name = worksheet.Cell(row, 1).GetString()?.Trim();
                    var additionalInfo = worksheet.Cell(row, 2).GetString()?.Trim();

                    // A row with only additional information and no name is skipped entirely.
                    if (string.IsNullOrEmpty(name))
                        continue; // Leere Zeile überspringen

                    var teacher = new ImportedMasterdataTeacher
                    {
                        Name = name,
                        AdditionalInformation = additionalInfo
                    };

                    // Duplikat prüfen
                    if (existingTeachers.Any(t =>
                        string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        teacher.IsDuplicate = true;
                        teacher.StatusMessage = "Bereits vorhanden - wird nicht importiert";
                    }
                    else
                    {
                        teacher.StatusMessage = "Bereit zum Import";
                    }

                    teachers.Add(teacher);
                }

                result.ImportedTeachers = teachers;
                result.TotalCount = teachers.Count;
                // Since no error path exists for teachers, every row that is not a duplicate
                // counts as valid.
                result.ValidCount = teachers.Count(t => !t.IsDuplicate);
                result.DuplicateCount = teachers.Count(t => t.IsDuplicate);
                result.ErrorCount = 0; // Lehrkräfte haben keine Fehler
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Importieren der Lehrkräfte aus Excel");
                throw new InvalidOperationException($"Fehler beim Lesen der Excel-Datei: {ex.Message}", ex);
            }

            return result;
        }

        /// <summary>
        /// Importiert Klassen aus Excel-Datei.
        /// Format: Klasse, Lehrkraft, Abwesend, Zusatzinformationen
        /// </summary>
        public async Task<MasterdataImportResult> ImportSchoolClassesFromExcelAsync(string filePath)
        {
            // Same flow as the offering import, with two lookups: stored classes for duplicates
            // and stored teachers for the class teacher column.
            var result = new MasterdataImportResult { EntityType = "Klassen" };

            try
            {
                using var workbook = new XLWorkbook(filePath);
                var worksheet = workbook.Worksheets.FirstOrDefault()
                    ?? throw new InvalidOperationException("Die Excel-Datei enthält keine Arbeitsblätter.");

                // Validierung des Datei-Headers
                ValidateSchoolClassesHeader(worksheet);

                var schoolClasses = new List<ImportedMasterdataSchoolClass>();
                var existingClasses = await _dataServiceProxy.GetAllSchoolClassesAsync();
                var existingTeachers = await _dataServiceProxy.GetAllTeachersAsync();

                var rowCount = worksheet.RangeUsed()?.RowCount() ?? 0;

                // Überspringe Header-Zeile (Zeile 1)
                for (int row = 2; row <= rowCount; row++)
                {
                    var name = worksheet.Cell(row, 1).GetString()?.Trim();
                    var teacherName = worksheet.Cell(row, 2).GetString()?.Trim();
                    // Columns 1 to 4 are read by position, but ValidateSchoolClassesHeader checks
                    // only column 1, so teacher and absence values depend on the sheet keeping the
                    // template order.
                    var absentText = worksheet.Cell(row, 3).GetString()?.Trim();
                    var additionalInfo = worksheet.Cell(row, 4).GetString()?.Trim();

                    // Only the class name decides whether a row is blank.
                    if (string.IsNullOrEmpty(name))
                        continue; // Leere Zeile überspringen

                    // Absent goes through ParseBoolean, so a blank or unrecognised cell means the
                    // class is not absent.
                    var schoolClass = new ImportedMasterdataSchoolClass
                    {
                        Name = name,
                        AdditionalInformation = additionalInfo,
                        TeacherName = teacherName,
                        Absent = ParseBoolean(absentText)
                    };

                    // Lehrkraft finden
                    if (!string.IsNullOrEmpty(teacherName))
                    {
                        var teacher = existingTeachers.FirstOrDefault(t =>
                            string.Equals(t.Name, teacherName, StringComparison.OrdinalIgnoreCase));

                        if (teacher != null)
                        {
                            schoolClass.TeacherId = teacher.Id;
                        }
                        else
                        {
                            schoolClass.HasWarning = true;
                            schoolClass.WarningMessage = $"Lehrkraft '{teacherName}' nicht gefunden - wird ohne Lehrkraft importiert";
                        }
                    }

                    // Duplikat prüfen
                    if (existingClasses.Any(c =>
                        string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        schoolClass.IsDuplicate = true;
                        schoolClass.StatusMessage = "Bereits vorhanden - wird nicht importiert";
                    }
                    else
                    {
                        schoolClass.StatusMessage = "Bereit zum Import";
                    }

                    schoolClasses.Add(schoolClass);
                }

                result.ImportedSchoolClasses = schoolClasses;
                result.TotalCount = schoolClasses.Count;
                // ValidCount is every non-duplicate row; a teacher warning does not reduce it.
                result.ValidCount = schoolClasses.Count(c => !c.IsDuplicate);
                result.DuplicateCount = schoolClasses.Count(c => c.IsDuplicate);
                result.ErrorCount = 0; // Klassen haben keine Fehler
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Importieren der Klassen aus Excel");
                throw new InvalidOperationException($"Fehler beim Lesen der Excel-Datei: {ex.Message}", ex);
            }

            return result;
        }

        /// <summary>
        /// Importiert Schüler-Angebotszuordnungen aus Excel-Datei.
        /// Format: Klasse, Nachname, Vorname, Montag, Dienstag, Mittwoch, Donnerstag, Freitag (Angebote getrennt)
        /// </summary>
        public async Task<StudentParticipationImportResult> ImportStudentParticipationsFromExcelAsync(string filePath)
        {
            // A separate result type, because participations carry a warning count and per-day
            // offering lists instead of duplicate counts.
            var result = new StudentParticipationImportResult();

            try
            {
                using var workbook = new XLWorkbook(filePath);
                var worksheet = workbook.Worksheets.FirstOrDefault()
                    ?? throw new InvalidOperationException("Die Excel-Datei enthält keine Arbeitsblätter.");

                // Validierung des Datei-Headers
                ValidateStudentParticipationsHeader(worksheet);

                // All three lists are loaded once. Class, student and offering lookups in the loop
                // all run against these snapshots.
                var students = await _dataServiceProxy.GetAllStudentsAsync();
                var offerings = await _dataServiceProxy.GetAllOfferingsAsync();
                var schoolClasses = await _dataServiceProxy.GetAllSchoolClassesAsync();
                var participations = new List<ImportedStudentParticipation>();

                var rowCount = worksheet.RangeUsed()?.RowCount() ?? 0;

                // Überspringe Header-Zeile (Zeile 1)
                for (int row = 2; row <= rowCount; row++)
                {
                    var className = worksheet.Cell(row, 1).GetString()?.Trim();
                    var lastName = worksheet.Cell(row, 2).GetString()?.Trim();
                    var firstName = worksheet.Cell(row, 3).GetString()?.Trim();
                    var mondayOfferings = worksheet.Cell(row, 4).GetString()?.Trim();
                    var tuesdayOfferings = worksheet.Cell(row, 5).GetString()?.Trim();
                    var wednesdayOfferings = worksheet.Cell(row, 6).GetString()?.Trim();
                    var thursdayOfferings = worksheet.Cell(row, 7).GetString()?.Trim();
                    var fridayOfferings = worksheet.Cell(row, 8).GetString()?.Trim();

                    // A row is skipped only when class, last name and first name are all empty. A
                    // row holding nothing but offering cells is skipped silently.
                    if (string.IsNullOrEmpty(className) && string.IsNullOrEmpty(lastName) && string.IsNullOrEmpty(firstName))
                        continue; // Leere Zeile überspringen

                    // RowNumber is the sheet row itself. Skipped blank rows still advance the loop
                    // counter, so the number matches what the user sees in Excel.
                    var participation = new ImportedStudentParticipation
                    {
                        ClassName = className,
                        LastName = lastName,
                        FirstName = firstName,
                        RowNumber = row
                    };

                    // Klasse validieren
                    var schoolClass = schoolClasses.FirstOrDefault(sc =>
                        string.Equals(sc.Name, className, StringComparison.OrdinalIgnoreCase));

                    if (schoolClass == null)
                    {
                        participation.HasError = true;
                        participation.ErrorMessage = $"Klasse '{className}' nicht gefunden";
                        participations.Add(participation);
                        continue;
                    }

                    // Student validieren
                    var classStudents = students.Where(s => s.SchoolClassId == schoolClass.Id && 
                        string.Equals(s.LastName, lastName, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(s.FirstName, firstName, StringComparison.OrdinalIgnoreCase)).ToList();

                    if (!classStudents.Any())
                    {
                        participation.HasError = true;
                        participation.ErrorMessage = $"Schüler '{firstName} {lastName}' in Klasse '{className}' nicht gefunden";
                        participations.Add(participation);
                        continue;
                    }

                    // With several matches, the first in the order returned by the proxy is used.
                    // This is a warning, not an error, so the row stays importable.
                    if (classStudents.Count > 1)
                    {
                        participation.HasWarning = true;
                        participation.WarningMessage = $"Mehrere Schüler mit Namen '{firstName} {lastName}' in Klasse '{className}' gefunden - verwende ersten";
                    }

                    // Both the Id and the loaded entity are kept on the participation, for later
                    // use without another lookup.
                    var student = classStudents.First();
                    participation.StudentId = student.Id;
                    participation.Student = student;

                    // Angebote parsen für jeden Tag
                    ParseDayOfferings(participation, Day.MONDAY, mondayOfferings, offerings);
                    ParseDayOfferings(participation, Day.TUESDAY, tuesdayOfferings, offerings);
                    ParseDayOfferings(participation, Day.WEDNESDAY, wednesdayOfferings, offerings);
                    ParseDayOfferings(participation, Day.THURSDAY, thursdayOfferings, offerings);
                    ParseDayOfferings(participation, Day.FRIDAY, fridayOfferings, offerings);

                    // Status setzen
                    if (!participation.HasError)
                    {
                        participation.StatusMessage = "Bereit zum Import";
                    }
                    else
                    {
                        participation.StatusMessage = "Fehler - wird nicht importiert";
                    }

                    participations.Add(participation);
                }

                result.ImportedParticipations = participations;
                result.TotalCount = participations.Count;
                // Warnings overlap the other counts. A row with an unknown acronym counts as valid
                // and as a warning, so ValidCount + ErrorCount equals TotalCount, while
                // WarningCount is extra.
                result.ValidCount = participations.Count(p => !p.HasError);
                result.ErrorCount = participations.Count(p => p.HasError);
                result.WarningCount = participations.Count(p => p.HasWarning);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fehler beim Importieren der Schüler-Zuordnungen aus Excel");
                throw new InvalidOperationException($"Fehler beim Lesen der Excel-Datei: {ex.Message}", ex);
            }

            return result;
        }

        /// <summary>
        /// Erstellt Excel-Vorlage für Angebote
        /// </summary>
        public void CreateOfferingsTemplate(string filePath)
        {
            // Header texts here must match ValidateOfferingsHeader, which checks the first four
            // columns on import; renaming any of them makes imports of this template fail.
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Angebote");

            // Header
            worksheet.Cell(1, 1).Value = "Kürzel";
            worksheet.Cell(1, 2).Value = "Name";
            worksheet.Cell(1, 3).Value = "Tag";
            worksheet.Cell(1, 4).Value = "Art";
            worksheet.Cell(1, 5).Value = "Lehrkraft";
            worksheet.Cell(1, 6).Value = "Ganztagsangebot";
            worksheet.Cell(1, 7).Value = "Raum";
            worksheet.Cell(1, 8).Value = "Zusatzinformationen";

            // Beispieldaten
            worksheet.Cell(2, 1).Value = "FU";
            // The sample rows stay in the file. If the template is imported unchanged, they are
            // read as real offerings, and their teacher names give warnings unless such teachers
            // are stored.
            worksheet.Cell(2, 2).Value = "Fußball";
            worksheet.Cell(2, 3).Value = "Montag";
            // "AG" is one of the literal aliases that TryParseOfferingType accepts.
            worksheet.Cell(2, 4).Value = "AG";
            worksheet.Cell(2, 5).Value = "Herr Müller";
            worksheet.Cell(2, 6).Value = "Ja";
            worksheet.Cell(2, 7).Value = "Sporthalle";
            worksheet.Cell(2, 8).Value = "Sportschuhe mitbringen";

            // Beispieldaten 2
            worksheet.Cell(3, 1).Value = "BE";
            // The second sample uses the enum description for both name and type, so its type cell
            // is a value the parser accepts.
            worksheet.Cell(3, 2).Value = OfferingType.GROUP_UNTIL_13.GetDescription();
            worksheet.Cell(3, 3).Value = "Dienstag";
            worksheet.Cell(3, 4).Value = OfferingType.GROUP_UNTIL_13.GetDescription();
            worksheet.Cell(3, 5).Value = "Frau Schmidt";
            worksheet.Cell(3, 6).Value = "Nein";
            worksheet.Cell(3, 7).Value = "Raum 101";
            worksheet.Cell(3, 8).Value = "";

            // Formatierung
            var headerRange = worksheet.Range(1, 1, 1, 8);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;

            // Spaltenbreiten anpassen
            worksheet.Columns().AdjustToContents();

            // Hinweis zu Art-Bereich
            AddValidationComment(worksheet, 3, "Erlaubte Werte: Montag, Dienstag, Mittwoch, Donnerstag, Freitag");
            var allowedTypes = $"{OfferingType.AG.GetDescription()}, {OfferingType.GROUP_UNTIL_13.GetDescription()}, {OfferingType.LEARN_TIME.GetDescription()}, {OfferingType.LUNCH.GetDescription()}";
            AddValidationComment(worksheet, 4, $"Erlaubte Werte: {allowedTypes}");
            AddValidationComment(worksheet, 6, "Erlaubte Werte: Ja, Nein, 1, 0, true, false");

            workbook.SaveAs(filePath);
        }

        /// <summary>
        /// Erstellt Excel-Vorlage für Lehrkräfte
        /// </summary>
        public void CreateTeachersTemplate(string filePath)
        {
            // ValidateTeachersHeader checks both header texts, so renaming either one breaks
            // imports of files made from this template.
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Lehrkräfte");

            // Header
            worksheet.Cell(1, 1).Value = "Name";
            worksheet.Cell(1, 2).Value = "Zusatzinformationen";

            // Beispieldaten
            worksheet.Cell(2, 1).Value = "Herr Müller";
            worksheet.Cell(2, 2).Value = "Sportlehrer";

            worksheet.Cell(3, 1).Value = "Frau Schmidt";
            worksheet.Cell(3, 2).Value = "Klassenlehrerin 3a";

            // Formatierung
            var headerRange = worksheet.Range(1, 1, 1, 2);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;

            // Spaltenbreiten anpassen
            worksheet.Columns().AdjustToContents();

            workbook.SaveAs(filePath);
        }

        /// <summary>
        /// Erstellt Excel-Vorlage für Klassen
        /// </summary>
        public void CreateSchoolClassesTemplate(string filePath)
        {
            using var workbook = new XLWorkbook();
            // On import, only the "Klasse" header is checked; the other columns are read by
            // position.
            var worksheet = workbook.Worksheets.Add("Klassen");

            // Header
            worksheet.Cell(1, 1).Value = "Klasse";
            worksheet.Cell(1, 2).Value = "Lehrkraft";
            worksheet.Cell(1, 3).Value = "Abwesend";
            worksheet.Cell(1, 4).Value = "Zusatzinformationen";

            // Beispieldaten
            worksheet.Cell(2, 1).Value = "1a";
            worksheet.Cell(2, 2).Value = "Frau Schmidt";
            worksheet.Cell(2, 3).Value = "Nein";
            worksheet.Cell(2, 4).Value = "Klassenraum 101";

            worksheet.Cell(3, 1).Value = "2b";
            worksheet.Cell(3, 2).Value = "Herr Müller";
            worksheet.Cell(3, 3).Value = "Ja";
            // The Absent samples show one false and one true spelling that ParseBoolean accepts.
            worksheet.Cell(3, 4).Value = "Klassenfahrt bis 15.03.";

            // Formatierung
            var headerRange = worksheet.Range(1, 1, 1, 4);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;

            // Spaltenbreiten anpassen
            worksheet.Columns().AdjustToContents();

            // Hinweis zu Absent-Bereich
            AddValidationComment(worksheet, 3, "Erlaubte Werte: Ja, Nein, 1, 0, true, false");

            workbook.SaveAs(filePath);
        }

        /// <summary>
        /// Erstellt Excel-Vorlage für Schüler-Angebotszuordnungen
        /// </summary>
        public async Task CreateStudentParticipationsTemplateAsync(string filePath)
        {
            using var workbook = new XLWorkbook();
            // The sheet name is not checked on import, which reads the first sheet whatever its
            // name.
            var worksheet = workbook.Worksheets.Add("Schüler-Zuordnungen");

            // Header
            worksheet.Cell(1, 1).Value = "Klasse";
            worksheet.Cell(1, 2).Value = "Nachname";
            worksheet.Cell(1, 3).Value = "Vorname";
            worksheet.Cell(1, 4).Value = "Montag";
            worksheet.Cell(1, 5).Value = "Dienstag";
            worksheet.Cell(1, 6).Value = "Mittwoch";
            worksheet.Cell(1, 7).Value = "Donnerstag";
            worksheet.Cell(1, 8).Value = "Freitag";

            // Echte Daten aus der Datenbank laden
            var students = await _dataServiceProxy.GetAllStudentsAsync();
            var offerings = await _dataServiceProxy.GetAllOfferingsAsync();

            // Echte Beispieldaten basierend auf vorhandenen Daten
            int currentRow = 2;
            // At most three students are used, in the order returned by the proxy. An empty list
            // leads to the fixed fallback rows below.
            var sampleStudents = students.Take(3).ToList();
            
            foreach (var student in sampleStudents)
            {
                // When a student's class is not loaded, the cell falls back to a fixed class name,
                // which resolves on import only if such a class is stored.
                worksheet.Cell(currentRow, 1).Value = student.SchoolClass?.Name ?? "1a";
                worksheet.Cell(currentRow, 2).Value = student.LastName;
                worksheet.Cell(currentRow, 3).Value = student.FirstName;
                
                // Verschiedene Angebote für verschiedene Tage zuordnen
                var mondayOfferings = offerings.Where(o => o.Day == Day.MONDAY).Take(2);
                var tuesdayOfferings = offerings.Where(o => o.Day == Day.TUESDAY).Take(1);
                
                worksheet.Cell(currentRow, 4).Value = string.Join(", ", mondayOfferings.Select(o => o.Acronym));
                worksheet.Cell(currentRow, 5).Value = string.Join(", ", tuesdayOfferings.Select(o => o.Acronym));
                worksheet.Cell(currentRow, 6).Value = ""; // Keine Angebote am Mittwoch
                worksheet.Cell(currentRow, 7).Value = ""; // Keine Angebote am Donnerstag
                worksheet.Cell(currentRow, 8).Value = ""; // Keine Angebote am Freitag
                
                currentRow++;
            }
            
            // Falls keine Schüler in der Datenbank, Standardbeispiele verwenden
            if (!sampleStudents.Any())
            {
                worksheet.Cell(2, 1).Value = "1a";
                worksheet.Cell(2, 2).Value = "Mustermann";
                worksheet.Cell(2, 3).Value = "Max";
                worksheet.Cell(2, 4).Value = "FU, BE";
                worksheet.Cell(2, 5).Value = "LZ";
                worksheet.Cell(2, 6).Value = "";
                worksheet.Cell(2, 7).Value = "AG1";
                worksheet.Cell(2, 8).Value = "FU";

                worksheet.Cell(3, 1).Value = "1a";
                worksheet.Cell(3, 2).Value = "Schmidt";
                worksheet.Cell(3, 3).Value = "Anna";
                worksheet.Cell(3, 4).Value = "BE";
                worksheet.Cell(3, 5).Value = "LZ, AG2";
                worksheet.Cell(3, 6).Value = "FU";
                worksheet.Cell(3, 7).Value = "";
                worksheet.Cell(3, 8).Value = "BE";
            }

            // Formatierung
            var headerRange = worksheet.Range(1, 1, 1, 8);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightBlue;

            // Spaltenbreiten anpassen
            worksheet.Columns().AdjustToContents();

            // Hinweis zu Mehrfachangaben
            AddValidationComment(worksheet, 4, "Angebote mit Komma oder Semikolon trennen, z.B. 'FU, BE, LZ'");
            AddValidationComment(worksheet, 5, "Angebote mit Komma oder Semikolon trennen, z.B. 'FU, BE, LZ'");

            workbook.SaveAs(filePath);
        }

        #region Private Helper Methods

        /// <summary>
        /// Attaches a cell comment to the row 1 header of the given column. Only the template
        /// methods call it, so the note text has no effect on parsing.
        /// </summary>
        private void AddValidationComment(IXLWorksheet worksheet, int column, string comment)
        {
            // Comment am Header hinzufügen
            worksheet.Cell(1, column).CreateComment().AddText(comment);
        }

        /// <summary>
        /// Lower-cases the text with the invariant culture and trims it, then compares it with
        /// German names, English names and two-letter German abbreviations. Each arm assigns day
        /// and compares it with that same value, which is always true, so a match returns true with
        /// day set. Example: " MI " becomes "mi", giving WEDNESDAY and true; "Sa" or an empty cell
        /// returns false with day left at MONDAY.
        /// </summary>
        private bool TryParseDay(string? dayText, out Day day)
        {
            // The out parameter must be assigned on every path; this value is what a failed parse
            // leaves behind.
            day = Day.MONDAY;
            if (string.IsNullOrEmpty(dayText))
                return false;

            var lowerDayText = dayText.ToLowerInvariant().Trim();
            
            return lowerDayText switch
            {
                "montag" or "monday" or "mo" => (day = Day.MONDAY) == Day.MONDAY,
                "dienstag" or "tuesday" or "di" => (day = Day.TUESDAY) == Day.TUESDAY,
                "mittwoch" or "wednesday" or "mi" => (day = Day.WEDNESDAY) == Day.WEDNESDAY,
                "donnerstag" or "thursday" or "do" => (day = Day.THURSDAY) == Day.THURSDAY,
                "freitag" or "friday" or "fr" => (day = Day.FRIDAY) == Day.FRIDAY,
                _ => false
            };
        }

        /// <summary>
        /// Compares the lower-cased, trimmed text first with the enum description of each type and
        /// then with fixed aliases; the descriptions are recomputed on every call. Branches are
        /// tried in order AG, GROUP_UNTIL_13, LEARN_TIME, LUNCH, and the first hit wins. Example:
        /// "Lernzeit" becomes "lernzeit" and gives LEARN_TIME with true; an empty cell returns
        /// false with AG as placeholder.
        /// </summary>
        private bool TryParseOfferingType(string? typeText, out OfferingType offeringType)
        {
            offeringType = OfferingType.AG;
            if (string.IsNullOrEmpty(typeText))
                return false;

            var lowerTypeText = typeText.ToLowerInvariant().Trim();
            
            // Sowohl deutsche als auch englische Werte unterstützen
            var agDescription = OfferingType.AG.GetDescription().ToLowerInvariant();
            var groupDescription = OfferingType.GROUP_UNTIL_13.GetDescription().ToLowerInvariant();
            var learnDescription = OfferingType.LEARN_TIME.GetDescription().ToLowerInvariant();
            var lunchDescription = OfferingType.LUNCH.GetDescription().ToLowerInvariant();
            
            if (lowerTypeText == agDescription || lowerTypeText == "ag" || lowerTypeText == "ag-angebot")
            {
                offeringType = OfferingType.AG;
                return true;
            }
            else if (lowerTypeText == groupDescription || lowerTypeText == "betreuung" || lowerTypeText == "group_until_13")
            {
                offeringType = OfferingType.GROUP_UNTIL_13;
                return true;
            }
            else if (lowerTypeText == learnDescription || lowerTypeText == "lernzeit" || lowerTypeText == "learn_time" || lowerTypeText == "hausaufgaben")
            {
                offeringType = OfferingType.LEARN_TIME;
                return true;
            }
            else if (lowerTypeText == lunchDescription || lowerTypeText == "mittagessen" || lowerTypeText == "lunch")
            {
                offeringType = OfferingType.LUNCH;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Only the five true spellings give true. Everything else, including the listed false
        /// words, blank cells and unknown text such as "x", gives false, so callers cannot tell a
        /// typo from "no". Example: " JA " becomes "ja" and gives true.
        /// </summary>
        private bool ParseBoolean(string? boolText)
        {
            if (string.IsNullOrEmpty(boolText))
                return false;

            var lowerBoolText = boolText.ToLowerInvariant().Trim();
            
            return lowerBoolText switch
            {
                "ja" or "yes" or "true" or "wahr" or "1" => true,
                "nein" or "no" or "false" or "falsch" or "0" => false,
                _ => false
            };
        }

        /// <summary>
        /// Reads eight header cells but compares only the first four, trimmed and ignoring case; "
        /// kürzel" passes. The first mismatch throws with its 1-based column number. The import
        /// catches this and rethrows it wrapped.
        /// </summary>
        private void ValidateOfferingsHeader(IXLWorksheet worksheet)
        {
            var expectedHeaders = new[] { "Kürzel", "Name", "Tag", "Art", "Lehrkraft", "Ganztagsangebot", "Raum", "Zusatzinformationen" };
            var actualHeaders = new string[8];
            for (int col = 1; col <= 8; col++)
            {
                // The "" fallback keeps null out of the array, so the error message shows an empty
                // found value instead of failing.
                actualHeaders[col - 1] = worksheet.Cell(1, col).GetString()?.Trim() ?? "";
            }

            // Nur die ersten 4 Spalten prüfen (Pflichtfelder)
            var requiredExpected = expectedHeaders.Take(4).ToArray();
            var requiredActual = actualHeaders.Take(4).ToArray();

            for (int i = 0; i < requiredExpected.Length; i++)
            {
                if (!string.Equals(requiredExpected[i], requiredActual[i], StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Ungültiges Excel-Format für Angebote. " +
                        $"Erwartet wird '{requiredExpected[i]}' in Spalte {i + 1}, " +
                        $"gefunden wurde '{requiredActual[i]}'. " +
                        $"Bitte verwenden Sie die korrekte Vorlage für Angebote.");
                }
            }
        }

        /// <summary>
        /// Both teacher headers are compared, trimmed and ignoring case. The first mismatch throws
        /// with its column number.
        /// </summary>
        private void ValidateTeachersHeader(IXLWorksheet worksheet)
        {
            var expectedHeaders = new[] { "Name", "Zusatzinformationen" };
            var actualHeaders = new string[2];
            for (int col = 1; col <= 2; col++)
            {
                actualHeaders[col - 1] = worksheet.Cell(1, col).GetString()?.Trim() ?? "";
            }

            for (int i = 0; i < expectedHeaders.Length; i++)
            {
                if (!string.Equals(expectedHeaders[i], actualHeaders[i], StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Ungültiges Excel-Format für Lehrkräfte. " +
                        $"Erwartet wird '{expectedHeaders[i]}' in Spalte {i + 1}, " +
                        $"gefunden wurde '{actualHeaders[i]}'. " +
                        $"Bitte verwenden Sie die korrekte Vorlage für Lehrkräfte.");
                }
            }
        }

        /// <summary>
        /// All four header cells are read, but only column 1 is compared. The import still takes
        /// teacher, absence and information by position 2 to 4.
        /// </summary>
        private void ValidateSchoolClassesHeader(IXLWorksheet worksheet)
        {
            var expectedHeaders = new[] { "Klasse", "Lehrkraft", "Abwesend", "Zusatzinformationen" };
            var actualHeaders = new string[4];
            for (int col = 1; col <= 4; col++)
            {
                actualHeaders[col - 1] = worksheet.Cell(1, col).GetString()?.Trim() ?? "";
            }

            // Nur die erste Spalte prüfen (Pflichtfeld)
            if (!string.Equals(expectedHeaders[0], actualHeaders[0], StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Ungültiges Excel-Format für Klassen. " +
                    $"Erwartet wird '{expectedHeaders[0]}' in Spalte 1, " +
                    $"gefunden wurde '{actualHeaders[0]}'. " +
                    $"Bitte verwenden Sie die korrekte Vorlage für Klassen.");
            }
        }

        /// <summary>
        /// Only class, last name and first name headers are compared. The day columns are read by
        /// position 4 to 8 whatever their header says, so a sheet with the days in another order
        /// assigns offerings to the wrong days.
        /// </summary>
        private void ValidateStudentParticipationsHeader(IXLWorksheet worksheet)
        {
            var expectedHeaders = new[] { "Klasse", "Nachname", "Vorname", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag" };
            var actualHeaders = new string[8];
            for (int col = 1; col <= 8; col++)
            {
                actualHeaders[col - 1] = worksheet.Cell(1, col).GetString()?.Trim() ?? "";
            }

            // Nur die ersten 3 Spalten prüfen (Pflichtfelder)
            var requiredExpected = expectedHeaders.Take(3).ToArray();
            var requiredActual = actualHeaders.Take(3).ToArray();

            for (int i = 0; i < requiredExpected.Length; i++)
            {
                if (!string.Equals(requiredExpected[i], requiredActual[i], StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Ungültiges Excel-Format für Schüler-Zuordnungen. " +
                        $"Erwartet wird '{requiredExpected[i]}' in Spalte {i + 1}, " +
                        $"gefunden wurde '{requiredActual[i]}'. " +
                        $"Bitte verwenden Sie die korrekte Vorlage für Schüler-Zuordnungen.");
                }
            }
        }

        /// <summary>
        /// Splits the cell on comma, semicolon or pipe, trims each piece and drops empty ones, then
        /// resolves each acronym against offerings with the same acronym (ignoring case) on the
        /// same day, first match wins. Unresolved entries stay in the list with IsValid false, and
        /// their messages are appended to the participation's warning. Example: "A; b||" gives
        /// ["A", "b"].
        /// </summary>
        private void ParseDayOfferings(ImportedStudentParticipation participation, Day day, string? offeringsText, IEnumerable<Offering> existingOfferings)
        {
            // A blank cell returns here, so that day's list keeps the value it had when the
            // participation was created.
            if (string.IsNullOrWhiteSpace(offeringsText))
                return;

            // Split by comma, semicolon or pipe
            var offeringAcronyms = offeringsText
                .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Trim())
                .Where(a => !string.IsNullOrEmpty(a))
                .ToList();

            var assignments = new List<ImportedOfferingAssignment>();

            foreach (var acronym in offeringAcronyms)
            {
                var offering = existingOfferings.FirstOrDefault(o => 
                    string.Equals(o.Acronym, acronym, StringComparison.OrdinalIgnoreCase) && o.Day == day);

                // The acronym is kept as typed, after trimming, not in its stored spelling.
                var assignment = new ImportedOfferingAssignment
                {
                    Acronym = acronym,
                    Day = day
                };

                if (offering != null)
                {
                    assignment.OfferingId = offering.Id;
                    assignment.Offering = offering;
                    assignment.IsValid = true;
                }
                else
                {
                    assignment.IsValid = false;
                    assignment.ErrorMessage = $"Angebot '{acronym}' nicht gefunden oder nicht am {GetDayDisplayName(day)} verfügbar";
                    participation.HasWarning = true;
                    // The same participation passes through five day calls, so messages pile up
                    // across days and after the earlier multiple-students warning. Example: one
                    // unknown Monday acronym and one unknown Friday acronym give "Monday message;
                    // Friday message".
                    if (string.IsNullOrEmpty(participation.WarningMessage))
                    {
                        participation.WarningMessage = assignment.ErrorMessage;
                    }
                    else
                    {
                        participation.WarningMessage += "; " + assignment.ErrorMessage;
                    }
                }

                assignments.Add(assignment);
            }

            // Setze die Offering-Liste für den entsprechenden Tag
            switch (day)
            {
                case Day.MONDAY:
                    participation.MondayOfferings = assignments;
                    break;
                case Day.TUESDAY:
                    participation.TuesdayOfferings = assignments;
                    break;
                case Day.WEDNESDAY:
                    participation.WednesdayOfferings = assignments;
                    break;
                case Day.THURSDAY:
                    participation.ThursdayOfferings = assignments;
                    break;
                case Day.FRIDAY:
                    participation.FridayOfferings = assignments;
                    break;
            }
        }

        /// <summary>
        /// Gives the German weekday names used in warning texts. Any other enum value falls back to
        /// its enum name.
        /// </summary>
        private string GetDayDisplayName(Day day)
        {
            return day switch
            {
                Day.MONDAY => "Montag",
                Day.TUESDAY => "Dienstag",
                Day.WEDNESDAY => "Mittwoch",
                Day.THURSDAY => "Donnerstag",
                Day.FRIDAY => "Freitag",
                _ => day.ToString()
            };
        }

        #endregion
    }
}
