/*
 * Reads teachers, offerings, school classes, pupils and pupil-to-offering assignments from a
 * chosen SQLite file on a background thread, removes duplicate rows, and hands the records to
 * modal preview dialogs that store what the user accepts. Each public entry point repeats the same
 * sequence: pick a file, read every table, mark rows already present in the data service, show a
 * preview, then reload the affected entity caches. Order matters because links are resolved by
 * name rather than by file id. Teachers must exist before offerings can find them by teacher name,
 * and pupils and offerings must exist before assignments can be matched by pupil name plus class
 * and by acronym, day and type. Every public method returns false on cancel, on empty data or after an
 * exception, and in the last two cases it first shows an error dialog.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GTP.Entities;
using GTP.Import;
using GTP.Dialogs;
using GTP.Services;
using GTP.Types;
using GTP.UI.Services.Proxy;
using Microsoft.Win32;

namespace GTP.Services
{
    /// <summary>
    /// Keeps nothing read from a file between calls, so every public import method rereads the
    /// whole file, even when it only uses one of the five lists.
    /// </summary>
    public class SqliteImportService
    {
        /// <summary>
        /// Used for three jobs: reading existing records for duplicate checks and name matching,
        /// reloading entity caches after an import, and being handed to the preview dialogs, which
        /// do the actual storing.
        /// </summary>
        private readonly IDataServiceProxy _dataServiceProxy;
        private readonly ILogger<SqliteImportService> _logger;
        /// <summary>
        /// Set as Owner on every preview dialog so each one opens modal over this window.
        /// </summary>
        private readonly Window _parentWindow;

        /// <summary>
        /// Only stores its dependencies; no file is opened and no data is read until one of the
        /// import methods runs.
        /// </summary>
        public SqliteImportService(
            IDataServiceProxy unitOfWork,
            ILogger<SqliteImportService> logger,
            Window parentWindow)
        {
            _dataServiceProxy = unitOfWork;
            _logger = logger;
            _parentWindow = parentWindow;
        }

        /// <summary>
        /// Imports teachers and then offerings, each with its own preview dialog. Returns true when
        /// at least one of the two dialogs was confirmed. School classes, pupils and assignments
        /// are read from the file but not used here.
        /// </summary>
        public async Task<bool> ImportFromSqliteAsync()
        {
            try
            {

                // Returns null when the dialog is cancelled; the early return below then leaves
                // without any message.
                var filePath = SelectSqliteFile();
                if (string.IsNullOrEmpty(filePath))
                {
                    // User cancelled file dialog
                    return false;
                }

                // Throws when the file cannot be opened; the catch at the end turns that into an
                // error dialog. A missing table does not throw, because each table loader swallows
                // its own errors and returns an empty list.
                var importResult = await LoadDataFromSqliteAsync(filePath);
                // Only teachers and offerings count here, so a file that holds only pupils is
                // reported as empty by this path.
                if (importResult == null || (!importResult.Offerings.Any() && !importResult.Teachers.Any()))
                {
                    DialogService.ShowError("Es wurden keine Angebote oder Lehrkräfte in der ausgewählten Datei gefunden.");
                    return false;
                }

                // Becomes true if either dialog is confirmed. For example, cancelling the teacher
                // preview and confirming the offering preview still returns true and still
                // triggers the reload at the end.
                var importSuccess = false;

                // STEP 1: Import teachers first (if any exist)
                if (importResult.Teachers.Any())
                {
                    // Collects one preview row per file teacher, together with the counts the
                    // dialog displays.
                    var teachersImportResult = new MasterdataImportResult { EntityType = "Lehrkräfte" };
                    // Read once before the loop. The comparison below ignores case, so "Meier" in
                    // the file and "meier" in the database count as the same teacher.
                    var existingTeachers = await _dataServiceProxy.GetAllTeachersAsync();

                    foreach (var teacher in importResult.Teachers)
                    {
                        var importedMasterdataTeacher = new ImportedMasterdataTeacher
                        {
                            Name = teacher.Name,
                            AdditionalInformation = teacher.AdditionalInformation
                        };

                        // Duplicates stay in the preview list with their status text; only the
                        // flag keeps them from being stored.
                        if (existingTeachers.Any(t => string.Equals(t.Name, teacher.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            importedMasterdataTeacher.IsDuplicate = true;
                            importedMasterdataTeacher.StatusMessage = "Bereits vorhanden - wird nicht importiert";
                        }
                        else
                        {
                            importedMasterdataTeacher.StatusMessage = "Bereit zum Import";
                        }

                        teachersImportResult.ImportedTeachers.Add(importedMasterdataTeacher);
                    }

                    // Worked example: 10 file teachers, 3 of them already present, gives Total 10,
                    // Valid 7 and Duplicate 3.
                    teachersImportResult.TotalCount = teachersImportResult.ImportedTeachers.Count;
                    teachersImportResult.ValidCount = teachersImportResult.ImportedTeachers.Count(t => !t.IsDuplicate);
                    teachersImportResult.DuplicateCount = teachersImportResult.ImportedTeachers.Count(t => t.IsDuplicate);

                    // Storing happens inside the dialog when the user confirms. This method only
                    // reads whether the dialog was accepted.
                    var teachersDialog = new MasterdataImportPreviewDialog(teachersImportResult, _dataServiceProxy, _logger)
                    {
                        Owner = _parentWindow,
                        Title = "SQLite-Import - Lehrkräfte (zuerst importieren)"
                    };

                    // ShowDialog returns a nullable bool, so only an explicit true counts. Closing
                    // the window counts the same as cancelling.
                    if (teachersDialog.ShowDialog() == true)
                    {
                        importSuccess = true;
                        // IMPORTANT: Refresh teachers data in Data Service immediately
                        await _dataServiceProxy.LoadEntityTypeAsync<Teacher>();
                    }
                }

                // STEP 2: Import offerings (after teachers are available)
                if (importResult.Offerings.Any())
                {
                    var teachersImportResult = new MasterdataImportResult { EntityType = "Angebote" };
                    // Teachers are read again here instead of reusing the list from step 1. That
                    // way, after the reload above, an offering whose teacher was stored a moment
                    // ago gets a TeacherId instead of a "not found" warning.
                    var existingTeachers = await _dataServiceProxy.GetAllTeachersAsync();
                    var existingOfferings = await _dataServiceProxy.GetAllOfferingsAsync();

                    // Each file offering becomes a preview row. A teacher is linked by name only;
                    // the file's TeacherId is not copied over.
                    foreach (var offering in importResult.Offerings)
                    {
                        var importedMasterdataOffering = new ImportedMasterdataOffering
                        {
                            Acronym = offering.Acronym,
                            Name = offering.Name,
                            Day = offering.Day,
                            OfferingType = offering.OfferingType,
                            TeacherName = offering.TeacherName,
                            FullDay = offering.FullDay,
                            Room = offering.Room,
                            AdditionalInformation = offering.AdditionalInformation
                        };

                        // Try to find existing teacher
                        if (!string.IsNullOrEmpty(offering.TeacherName))
                        {
                            // The file query turns a missing teacher into an empty name, so
                            // offerings without a teacher skip this lookup. They get no warning
                            // and keep a null TeacherId. Name matching ignores case, and the first
                            // match wins.
                            var teacher = existingTeachers.FirstOrDefault(t => 
                                string.Equals(t.Name, offering.TeacherName, StringComparison.OrdinalIgnoreCase));
                            if (teacher != null)
                            {
                                importedMasterdataOffering.TeacherId = teacher.Id;
                            }
                            else
                            {
                                // An unknown teacher does not block the row. It stays in the
                                // preview with a warning that it will be imported without a
                                // teacher.
                                importedMasterdataOffering.HasWarning = true;
                                importedMasterdataOffering.WarningMessage = 
                                    $"Lehrkraft '{offering.TeacherName}' nicht gefunden - wird ohne Lehrkraft importiert";
                            }
                        }

                        // Check for duplicates
                        if (existingOfferings.Any(o => 
                            string.Equals(o.Acronym, offering.Acronym, StringComparison.OrdinalIgnoreCase) && 
                            o.Day == offering.Day &&
                            o.OfferingType == offering.OfferingType))
                        {
                            // The duplicate key is acronym (ignoring case), day and offering type,
                            // the same key the file-side deduplication uses. The duplicate check
                            // runs after the teacher lookup and takes precedence, so a row can be
                            // flagged as a duplicate and still carry a teacher warning message.
                            importedMasterdataOffering.IsDuplicate = true;
                            importedMasterdataOffering.StatusMessage = "Bereits vorhanden - wird nicht importiert";
                        }
                        else if (!importedMasterdataOffering.HasWarning && !importedMasterdataOffering.HasError)
                        {
                            importedMasterdataOffering.StatusMessage = "Bereit zum Import";
                        }
                        else if (importedMasterdataOffering.HasWarning)
                        {
                            // Reached only for rows that are not duplicates but whose teacher name
                            // was not found in the existing teachers.
                            importedMasterdataOffering.StatusMessage = "Warnung - Lehrkraft nicht gefunden";
                        }
                        else
                        {
                            importedMasterdataOffering.StatusMessage = "Fehler - wird nicht importiert";
                        }

                        teachersImportResult.ImportedOfferings.Add(importedMasterdataOffering);
                    }

                    teachersImportResult.TotalCount = teachersImportResult.ImportedOfferings.Count;
                    // Warned rows are left out of ValidCount. Example: 8 offerings, 2 duplicates
                    // and 1 unknown teacher give Total 8, Valid 5, Duplicate 2, and the warned row
                    // shows up only in Total.
                    teachersImportResult.ValidCount = teachersImportResult.ImportedOfferings.Count(o => !o.HasWarning && !o.HasError && !o.IsDuplicate);
                    teachersImportResult.DuplicateCount = teachersImportResult.ImportedOfferings.Count(o => o.IsDuplicate);
                    teachersImportResult.ErrorCount = teachersImportResult.ImportedOfferings.Count(o => o.HasError);

                    var offeringsDialog = new MasterdataImportPreviewDialog(teachersImportResult, _dataServiceProxy, _logger)
                    {
                        Owner = _parentWindow,
                        Title = "SQLite-Import - Angebote (nach Lehrkräfte-Import)"
                    };

                    if (offeringsDialog.ShowDialog() == true)
                    {
                        importSuccess = true;
                    }
                }

                // Both types are reloaded whenever either dialog was confirmed. If step 1 was
                // confirmed, teachers are therefore loaded a second time here.
                if (importSuccess)
                {
                    _logger.LogInformation("SQLite import successful, reloading affected entity types");
                    await _dataServiceProxy.LoadEntityTypeAsync<Teacher>();
                    await _dataServiceProxy.LoadEntityTypeAsync<Offering>();
                    _logger.LogInformation("Entity types reloaded after SQLite import");
                }

                return importSuccess;
            }
            catch (Exception ex)
            {
                // Catches everything, including the exception that LoadDataFromSqliteAsync
                // rethrows, and reports its message to the user instead of letting it escape.
                _logger.LogError(ex, "Error during SQLite import");
                DialogService.ShowError($"Fehler beim SQLite-Import: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns the chosen path, or null on cancel. FilterIndex is 1-based, so the first filter
        /// entry (*.gtp) is the one preselected.
        /// </summary>
        private string? SelectSqliteFile()
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "SQLite-Datenbank-Dateien (*.gtp)|*.gtp|SQLite-Dateien (*.db)|*.db|Alle Dateien (*.*)|*.*",
                FilterIndex = 1,
                Title = "SQLite-Datenbank für Import auswählen"
            };

            var result = openFileDialog.ShowDialog();
            return result == true ? openFileDialog.FileName : null;
        }

        /// <summary>
        /// Runs all database reads inside Task.Run so the UI thread stays responsive. The tables
        /// are read in a fixed order over one connection. Each loader returns its own list, and a
        /// loader that fails yields an empty or partial list instead of aborting. Only failures
        /// outside the loaders, such as opening the connection, are logged and rethrown to the
        /// caller.
        /// </summary>
        private async Task<SqliteImportResult> LoadDataFromSqliteAsync(string filePath)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var importData = new SqliteImportResult();

                    // The connection string builder takes care of quoting the path, so paths with
                    // spaces or semicolons still form a valid connection string.
                    var connectionString = new SQLiteConnectionStringBuilder
                    {
                        DataSource = filePath,
                        Version = 3
                    }.ToString();

                    using (var connection = new SQLiteConnection(connectionString))
                    {
                        // Opening fails for a file that is not a SQLite database, and that
                        // exception reaches the catch below.
                        connection.Open();

                        // Load teachers first (before offerings, as offerings may reference teachers)
                        var teachers = LoadTeachersFromSqlite(connection);
                        
                        // Deduplicate teachers by name to prevent UI conflicts
                        importData.Teachers = teachers
                            .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                            .Select(g => g.First())
                            .ToList();
                            
                        // The log line reports both counts. Deduplication keeps the first row per
                        // name, ignoring case, in the query's ORDER BY Name order; for example,
                        // "Meier" and "MEIER" collapse into one entry.
                        _logger.LogInformation($"Loaded {teachers.Count} teachers from SQLite file, {importData.Teachers.Count} unique teachers after deduplication");

                        // Load offerings
                        var offerings = LoadOfferingsFromSqlite(connection);
                        
                        // Deduplicate offerings by acronym, day and type to prevent UI conflicts
                        importData.Offerings = offerings
                            .GroupBy(o => new { Acronym = o.Acronym?.ToLowerInvariant(), o.Day, o.OfferingType })
                            .Select(g => g.First())
                            .ToList();
                            
                        // The key lowercases the acronym with the invariant culture and combines
                        // it with day and type. The anonymous type compares by value, so
                        // "AG1"/Monday/type and "ag1"/Monday/type form one group and the first row
                        // read is kept.
                        _logger.LogInformation($"Loaded {offerings.Count} offerings from SQLite file, {importData.Offerings.Count} unique offerings after deduplication");

                        // Load school classes
                        var schoolClasses = LoadSchoolClassesFromSqlite(connection);
                        
                        // Deduplicate school classes by name to prevent UI conflicts
                        importData.SchoolClasses = schoolClasses
                            .GroupBy(sc => sc.Name, StringComparer.OrdinalIgnoreCase)
                            .Select(g => g.First())
                            .ToList();
                            
                        // Class names are compared ignoring case, so "3a" and "3A" in the file
                        // become one class.
                        _logger.LogInformation($"Loaded {schoolClasses.Count} school classes from SQLite file, {importData.SchoolClasses.Count} unique classes after deduplication");

                        // Load students
                        var students = LoadStudentsFromSqlite(connection);
                        
                        // Deduplicate students by name and school class to prevent UI conflicts
                        importData.Students = students
                            .GroupBy(s => new { s.FirstName, s.LastName, s.SchoolClassId })
                            .Select(g => g.First())
                            .ToList();
                            
                        // The key compares first name and last name case-sensitively and includes
                        // the file's class id. As a result, "Anna" and "anna" in the same class
                        // remain two pupils, while the same name in two classes also remains two
                        // pupils.
                        _logger.LogInformation($"Loaded {students.Count} students from SQLite file, {importData.Students.Count} unique students after deduplication");

                        // Load participations (Student-Offering relationships)
                        var participations = LoadParticipationsFromSqlite(connection);
                        
                        // Deduplicate participations to prevent duplicates
                        importData.Participations = participations
                            .GroupBy(p => new { p.OfferingId, p.StudentId })
                            .Select(g => g.First())
                            .ToList();
                            
                        // The pair of offering id and pupil id is the key; the participation's own
                        // Id plays no part, so two rows linking the same pupil to the same
                        // offering collapse into one.
                        _logger.LogInformation($"Loaded {participations.Count} participations from SQLite file, {importData.Participations.Count} unique participations after deduplication");

                        // Returning from inside the using block closes the connection before the
                        // task completes.
                        return importData;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error loading data from SQLite file: {filePath}");
                    // A bare throw keeps the original stack trace for the caller's log entry.
                    throw;
                }
            });
        }

        /// <summary>
        /// Reads non-blank teacher names ordered by name. Rows are added one by one while reading,
        /// so an error halfway through, such as a null Id, logs a warning and returns the rows read
        /// so far. A missing table returns an empty list.
        /// </summary>
        private List<ImportedTeacher> LoadTeachersFromSqlite(SQLiteConnection connection)
        {
            var teachers = new List<ImportedTeacher>();

            try
            {
                using (var command = new SQLiteCommand(@"
                    SELECT DISTINCT Id, Name, AdditionalInformation 
                    FROM Teachers 
                    WHERE Name IS NOT NULL AND Name != ''
                    ORDER BY Name", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var teacher = new ImportedTeacher
                            {
                                Id = reader.GetInt32(0),
                                Name = reader.GetString(1),
                                AdditionalInformation = reader.IsDBNull(2) ? null : reader.GetString(2)
                            };

                            teachers.Add(teacher);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error loading teachers from SQLite - table might not exist");
            }

            return teachers;
        }

        /// <summary>
        /// Reads offerings with their teacher's name through a left join. COALESCE turns a missing
        /// or unmatched teacher into an empty string rather than null, so the TeacherName null
        /// check below does not fire, and the preview treats the empty name as "no teacher". Errors
        /// behave as in the teacher loader: warning log and partial list.
        /// </summary>
        private List<ImportedOffering> LoadOfferingsFromSqlite(SQLiteConnection connection)
        {
            var offerings = new List<ImportedOffering>();

            try
            {
                using (var command = new SQLiteCommand(@"
                    SELECT DISTINCT
                        o.Id, 
                        o.Acronym, 
                        o.Name, 
                        o.Day, 
                        o.OfferingType, 
                        o.TeacherId,
                        o.FullDay, 
                        o.Room, 
                        o.AdditionalInformation,
                        COALESCE(t.Name, '') as TeacherName
                    FROM Offerings o
                    LEFT JOIN Teachers t ON o.TeacherId = t.Id
                    WHERE o.Acronym IS NOT NULL AND o.Acronym != ''
                    ORDER BY o.Day, o.Acronym", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var offering = new ImportedOffering
                            {
                                Id = reader.GetInt32(0),
                                Acronym = reader.GetString(1),
                                Name = reader.IsDBNull(2) ? null : reader.GetString(2),
                                Day = (Day)reader.GetInt32(3),
                                OfferingType = (OfferingType)reader.GetInt32(4),
                                TeacherId = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                                FullDay = reader.GetBoolean(6),
                                Room = reader.IsDBNull(7) ? null : reader.GetString(7),
                                AdditionalInformation = reader.IsDBNull(8) ? null : reader.GetString(8),
                                TeacherName = reader.IsDBNull(9) ? null : reader.GetString(9)
                            };

                            // The query's ORDER BY Day, Acronym decides which row comes first, and
                            // that first row is the one the deduplication in
                            // LoadDataFromSqliteAsync keeps.
                            offerings.Add(offering);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error loading offerings from SQLite - table might not exist");
            }

            return offerings;
        }

        /// <summary>
        /// Reads non-blank class names with the class teacher's name through a left join. As with
        /// offerings, COALESCE gives an empty name instead of null when the teacher is missing.
        /// </summary>
        private List<ImportedSchoolClass> LoadSchoolClassesFromSqlite(SQLiteConnection connection)
        {
            var schoolClasses = new List<ImportedSchoolClass>();

            try
            {
                using (var command = new SQLiteCommand(@"
                    SELECT DISTINCT 
                        sc.Id, 
                        sc.Name, 
                        sc.TeacherId,
                        sc.Absent, 
                        sc.AdditionalInformation,
                        COALESCE(t.Name, '') as TeacherName
                    FROM SchoolClasses sc
                    LEFT JOIN Teachers t ON sc.TeacherId = t.Id
                    WHERE sc.Name IS NOT NULL AND sc.Name != ''
                    ORDER BY sc.Name", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var schoolClass = new ImportedSchoolClass
                            {
                                Id = reader.GetInt32(0),
                                Name = reader.GetString(1),
                                TeacherId = reader.IsDBNull(2) ? null : reader.GetInt32(2),
                                Absent = reader.GetBoolean(3),
                                AdditionalInformation = reader.IsDBNull(4) ? null : reader.GetString(4),
                                TeacherName = reader.IsDBNull(5) ? null : reader.GetString(5)
                            };

                            schoolClasses.Add(schoolClass);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error loading school classes from SQLite - table might not exist");
            }

            return schoolClasses;
        }

        /// <summary>
        /// Keeps pupils that have at least a first name or a last name, so a pupil with only one of
        /// them is still imported. The class name comes from a left join and is an empty string
        /// when the class id matches no class.
        /// </summary>
        private List<ImportedStudent> LoadStudentsFromSqlite(SQLiteConnection connection)
        {
            var students = new List<ImportedStudent>();

            try
            {
                using (var command = new SQLiteCommand(@"
                    SELECT DISTINCT 
                        s.Id, 
                        s.FirstName, 
                        s.LastName, 
                        s.SchoolClassId,
                        s.NeedsSpecialEducation, 
                        s.AddInfo,
                        COALESCE(sc.Name, '') as SchoolClassName
                    FROM Students s
                    LEFT JOIN SchoolClasses sc ON s.SchoolClassId = sc.Id
                    WHERE (s.FirstName IS NOT NULL AND s.FirstName != '') 
                       OR (s.LastName IS NOT NULL AND s.LastName != '')
                    ORDER BY sc.Name, s.LastName, s.FirstName", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var student = new ImportedStudent
                            {
                                Id = reader.GetInt32(0),
                                FirstName = reader.IsDBNull(1) ? null : reader.GetString(1),
                                LastName = reader.IsDBNull(2) ? null : reader.GetString(2),
                                SchoolClassId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                                NeedsSpecialEducation = reader.GetBoolean(4),
                                AddInfo = reader.IsDBNull(5) ? null : reader.GetString(5),
                                SchoolClassName = reader.IsDBNull(6) ? null : reader.GetString(6),
                                IsBusChild = false, // Default values
                                BusInfo = null
                            };

                            students.Add(student);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error loading students from SQLite - table might not exist");
            }

            return students;
        }

        /// <summary>
        /// Handles two spellings of the table name and of each id column, choosing them at run
        /// time. When the table or a required column is missing, it logs a warning and returns an
        /// empty list instead of throwing.
        /// </summary>
        private List<ImportedParticipation> LoadParticipationsFromSqlite(SQLiteConnection connection)
        {
            var participations = new List<ImportedParticipation>();

            try
            {
                // Tries the plural spelling first; when both tables exist, "Participations" is the
                // one used.
                var participationTable = FindSqliteTable(connection, "Participations", "Participation");
                if (participationTable == null)
                {
                    _logger.LogWarning("SQLite-Datei enthält keine Tabelle Participation(s) – keine Zuweisungen");
                    return participations;
                }

                var columns = GetSqliteColumnNames(connection, participationTable);
                // Student_Id is checked before StudentId, and OfferingId before Offering_Id. The
                // column set ignores case, so a column named "student_id" also matches.
                var studentColumn = columns.Contains("Student_Id") ? "Student_Id"
                    : columns.Contains("StudentId") ? "StudentId"
                    : null;
                var offeringColumn = columns.Contains("OfferingId") ? "OfferingId"
                    : columns.Contains("Offering_Id") ? "Offering_Id"
                    : null;

                if (studentColumn == null || offeringColumn == null)
                {
                    _logger.LogWarning(
                        "Participation-Tabelle ohne Student-/Angebotsspalte (Spalten: {Columns})",
                        string.Join(", ", columns));
                    return participations;
                }

                // When the table has no Id column, the literal 0 is selected so that the reader
                // ordinals 0 to 4 below stay the same in both cases.
                var idSelect = columns.Contains("Id") ? "p.Id" : "0";

                // The table and column names are placed in brackets and come only from the
                // candidate strings and literals above. In SQLite, FirstName || ' ' || LastName is
                // NULL when either part is NULL, so COALESCE falls back to the single part.
                // Example: FirstName 'Ben' with LastName NULL gives 'Ben'.
                using (var command = new SQLiteCommand($@"
                    SELECT DISTINCT
                        {idSelect},
                        p.[{offeringColumn}],
                        p.[{studentColumn}],
                        COALESCE(o.Acronym, o.Name, '') as OfferingName,
                        COALESCE(s.FirstName || ' ' || s.LastName, s.FirstName, s.LastName, '') as StudentName
                    FROM [{participationTable}] p
                    LEFT JOIN Offerings o ON p.[{offeringColumn}] = o.Id
                    LEFT JOIN Students s ON p.[{studentColumn}] = s.Id
                    WHERE p.[{offeringColumn}] IS NOT NULL AND p.[{studentColumn}] IS NOT NULL
                    ORDER BY p.[{offeringColumn}], p.[{studentColumn}]", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Both id columns are excluded from being null by the WHERE clause, so
                            // GetInt32 on ordinals 1 and 2 can always read a value.
                            participations.Add(new ImportedParticipation
                            {
                                Id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                                OfferingId = reader.GetInt32(1),
                                StudentId = reader.GetInt32(2),
                                OfferingName = reader.IsDBNull(3) ? null : reader.GetString(3),
                                StudentName = reader.IsDBNull(4) ? null : reader.GetString(4)
                            });
                        }

                        // Logged after the loop, so the count is the number of rows read before
                        // any deduplication.
                        _logger.LogInformation(
                            "Zuweisungen aus Tabelle {Table} geladen: {Count} (Schüler-Spalte {StudentCol})",
                            participationTable,
                            participations.Count,
                            studentColumn);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error loading participations from SQLite - table might not exist");
            }

            return participations;
        }

        private static string? FindSqliteTable(SQLiteConnection connection, params string[] candidates)
        {
            using var command = new SQLiteCommand(
                "SELECT name FROM sqlite_master WHERE type='table' AND name IN (" +
                string.Join(", ", candidates.Select((_, i) => $"@p{i}")) + ")",
                connection);
            for (var i = 0; i < candidates.Length; i++)
                command.Parameters.AddWithValue($"@p{i}", candidates[i]);

            using var reader = command.ExecuteReader();
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
                found.Add(reader.GetString(0));

            return candidates.FirstOrDefault(c => found.Contains(c));
        }

        private static HashSet<string> GetSqliteColumnNames(SQLiteConnection connection, string tableName)
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var command = new SQLiteCommand(
                $"PRAGMA table_info([{tableName}]);",
                connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                columns.Add(reader.GetString(1));
            return columns;
        }

        /// <summary>
        /// Runs the same teacher preview as the first step of ImportFromSqliteAsync, but reloads
        /// only the teacher cache and ignores all other lists from the file.
        /// </summary>
        public async Task<bool> ImportTeachersOnlyFromSqliteAsync()
        {
            try
            {
                var filePath = SelectSqliteFile();
                if (string.IsNullOrEmpty(filePath))
                {
                    return false;
                }

                var importResult = await LoadDataFromSqliteAsync(filePath);
                // The whole file is still read, including pupils and assignments. Only the teacher
                // list is checked and used.
                if (importResult == null || !importResult.Teachers.Any())
                {
                    DialogService.ShowError("Es wurden keine Lehrkräfte in der ausgewählten Datei gefunden.");
                    return false;
                }

                var importSuccess = false;

                // Import only teachers
                var teachersImportResult = new MasterdataImportResult { EntityType = "Lehrkräfte" };
                // Existing names are compared ignoring case, so a teacher already stored as
                // "meier" marks the file's "Meier" as a duplicate.
                var existingTeachers = await _dataServiceProxy.GetAllTeachersAsync();

                foreach (var teacher in importResult.Teachers)
                {
                    var importedMasterdataTeacher = new ImportedMasterdataTeacher
                    {
                        Name = teacher.Name,
                        AdditionalInformation = teacher.AdditionalInformation
                    };

                    if (existingTeachers.Any(t => string.Equals(t.Name, teacher.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        importedMasterdataTeacher.IsDuplicate = true;
                        importedMasterdataTeacher.StatusMessage = "Bereits vorhanden - wird nicht importiert";
                    }
                    else
                    {
                        importedMasterdataTeacher.StatusMessage = "Bereit zum Import";
                    }

                    teachersImportResult.ImportedTeachers.Add(importedMasterdataTeacher);
                }

                teachersImportResult.TotalCount = teachersImportResult.ImportedTeachers.Count;
                // Example: 12 file teachers with 4 already present give Total 12, Valid 8 and
                // Duplicate 4.
                teachersImportResult.ValidCount = teachersImportResult.ImportedTeachers.Count(t => !t.IsDuplicate);
                teachersImportResult.DuplicateCount = teachersImportResult.ImportedTeachers.Count(t => t.IsDuplicate);

                var teachersDialog = new MasterdataImportPreviewDialog(teachersImportResult, _dataServiceProxy, _logger)
                {
                    Owner = _parentWindow,
                    Title = "SQLite-Import - Nur Lehrkräfte"
                };

                // Only an explicit confirmation reloads teachers; cancelling returns false with no
                // change.
                if (teachersDialog.ShowDialog() == true)
                {
                    importSuccess = true;
                    await _dataServiceProxy.LoadEntityTypeAsync<Teacher>();
                    _logger.LogInformation("SQLite teachers-only import successful");
                }

                return importSuccess;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during SQLite teachers-only import");
                DialogService.ShowError($"Fehler beim SQLite-Lehrkräfte-Import: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Offering-only preview. Teachers are looked up among those already in the data service,
        /// so an offering whose teacher has not been imported yet gets the "not found" warning and
        /// a null TeacherId.
        /// </summary>
        public async Task<bool> ImportOfferingsOnlyFromSqliteAsync()
        {
            try
            {
                var filePath = SelectSqliteFile();
                if (string.IsNullOrEmpty(filePath))
                {
                    return false;
                }

                var importResult = await LoadDataFromSqliteAsync(filePath);
                if (importResult == null || !importResult.Offerings.Any())
                {
                    DialogService.ShowError("Es wurden keine Angebote in der ausgewählten Datei gefunden.");
                    return false;
                }

                var importSuccess = false;

                // Import only offerings
                var offeringsImportResult = new MasterdataImportResult { EntityType = "Angebote" };
                // Read once before the loop, so each offering is matched against the same snapshot
                // of teachers and offerings.
                var existingTeachers = await _dataServiceProxy.GetAllTeachersAsync();
                var existingOfferings = await _dataServiceProxy.GetAllOfferingsAsync();

                foreach (var offering in importResult.Offerings)
                {
                    var importedMasterdataOffering = new ImportedMasterdataOffering
                    {
                        Acronym = offering.Acronym,
                        Name = offering.Name,
                        Day = offering.Day,
                        OfferingType = offering.OfferingType,
                        TeacherName = offering.TeacherName,
                        FullDay = offering.FullDay,
                        Room = offering.Room,
                        AdditionalInformation = offering.AdditionalInformation
                    };

                    // Try to find existing teacher
                    if (!string.IsNullOrEmpty(offering.TeacherName))
                    {
                        // Case-insensitive name match, first hit wins. Offerings with an empty
                        // teacher name skip the lookup entirely.
                        var teacher = existingTeachers.FirstOrDefault(t => 
                            string.Equals(t.Name, offering.TeacherName, StringComparison.OrdinalIgnoreCase));
                        if (teacher != null)
                        {
                            importedMasterdataOffering.TeacherId = teacher.Id;
                        }
                        else
                        {
                            importedMasterdataOffering.HasWarning = true;
                            importedMasterdataOffering.WarningMessage = 
                                $"Lehrkraft '{offering.TeacherName}' nicht gefunden - wird ohne Lehrkraft importiert";
                        }
                    }

                    // Check for duplicates
                    if (existingOfferings.Any(o => 
                        string.Equals(o.Acronym, offering.Acronym, StringComparison.OrdinalIgnoreCase) && 
                        o.Day == offering.Day &&
                        o.OfferingType == offering.OfferingType))
                    {
                        // The duplicate key is acronym ignoring case plus day plus type; a
                        // duplicate keeps any teacher warning that was set above.
                        importedMasterdataOffering.IsDuplicate = true;
                        importedMasterdataOffering.StatusMessage = "Bereits vorhanden - wird nicht importiert";
                    }
                    else if (!importedMasterdataOffering.HasWarning && !importedMasterdataOffering.HasError)
                    {
                        importedMasterdataOffering.StatusMessage = "Bereit zum Import";
                    }
                    else if (importedMasterdataOffering.HasWarning)
                    {
                        importedMasterdataOffering.StatusMessage = "Warnung - Lehrkraft nicht gefunden";
                    }
                    else
                    {
                        importedMasterdataOffering.StatusMessage = "Fehler";
                    }

                    offeringsImportResult.ImportedOfferings.Add(importedMasterdataOffering);
                }

                offeringsImportResult.TotalCount = offeringsImportResult.ImportedOfferings.Count;
                // Example: 6 offerings with 1 duplicate and 2 warnings give Valid 3, Duplicate 1,
                // ErrorCount 0.
                offeringsImportResult.ValidCount = offeringsImportResult.ImportedOfferings.Count(o => !o.HasWarning && !o.HasError && !o.IsDuplicate);
                offeringsImportResult.DuplicateCount = offeringsImportResult.ImportedOfferings.Count(o => o.IsDuplicate);
                offeringsImportResult.ErrorCount = offeringsImportResult.ImportedOfferings.Count(o => o.HasError);

                var offeringsDialog = new MasterdataImportPreviewDialog(offeringsImportResult, _dataServiceProxy, _logger)
                {
                    Owner = _parentWindow,
                    Title = "SQLite-Import - Nur Angebote"
                };

                if (offeringsDialog.ShowDialog() == true)
                {
                    importSuccess = true;
                    // Only the offering cache is reloaded; teachers are not touched by this path.
                    await _dataServiceProxy.LoadEntityTypeAsync<Offering>();
                    _logger.LogInformation("SQLite offerings-only import successful");
                }

                return importSuccess;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during SQLite offerings-only import");
                DialogService.ShowError($"Fehler beim SQLite-Angebote-Import: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Shows the pupil preview and, after confirmation, matches the file's assignments to the
        /// stored pupils and offerings, then reloads the class and pupil caches. Cancelling the
        /// preview skips the assignments as well.
        /// </summary>
        public async Task<bool> ImportStudentsOnlyFromSqliteAsync()
        {
            try
            {
                var filePath = SelectSqliteFile();
                if (string.IsNullOrEmpty(filePath))
                {
                    return false;
                }

                var importResult = await LoadDataFromSqliteAsync(filePath);
                // Offerings and teachers in the file do not matter here; only an empty pupil list
                // stops the import.
                if (importResult == null || !importResult.Students.Any())
                {
                    DialogService.ShowError("Es wurden keine Schüler in der ausgewählten Datei gefunden.");
                    return false;
                }

                var importSuccess = false;

                importSuccess = await ImportStudentsWithDialog(importResult.Students, importResult.SchoolClasses);

                if (importSuccess)
                {
                    // Runs before the cache reloads and fetches the pupils itself, so it sees the
                    // pupils that the dialog has just stored. Its summary dialog opens before this
                    // method returns.
                    await ImportParticipationsIfPossible(importResult.Participations, importResult, showSummary: true);

                    await _dataServiceProxy.LoadEntityTypeAsync<SchoolClass>();
                    await _dataServiceProxy.LoadEntityTypeAsync<Student>();
                    _logger.LogInformation("SQLite students import successful");
                }

                return importSuccess;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during SQLite students import");
                DialogService.ShowError($"Fehler beim SQLite-Schüler-Import: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Adds assignments only to pupils and offerings already in the database. Both must be
        /// present and the user must confirm. Returns true after confirmation even when nothing
        /// could be matched; the summary dialog tells the user the actual counts.
        /// </summary>
        public async Task<bool> ImportParticipationsOnlyFromSqliteAsync()
        {
            try
            {
                var filePath = SelectSqliteFile();
                if (string.IsNullOrEmpty(filePath))
                {
                    return false;
                }

                var importResult = await LoadDataFromSqliteAsync(filePath);
                // The assignments list is empty both when the table is missing and when its id
                // columns could not be found, because the loader returns an empty list in either
                // case.
                if (importResult == null || !importResult.Participations.Any())
                {
                    DialogService.ShowError(
                        "In der ausgewählten Datei wurden keine Angebots-Zuweisungen gefunden.\n\n" +
                        "Prüfen Sie, ob Sie die richtige GTP-1.0-Datei gewählt haben.");
                    return false;
                }

                // Both lists are used only for the emptiness checks below; the matching step reads
                // its own lists.
                var existingStudents = (await _dataServiceProxy.GetAllStudentsAsync()).ToList();
                var offerings = (await _dataServiceProxy.GetAllOfferingsAsync()).ToList();

                if (!existingStudents.Any())
                {
                    DialogService.ShowError(
                        "Es sind noch keine Kinder in dieser Datenbank.\n\n" +
                        "Importieren Sie zuerst die Kinder (Aus GTP 1.0 → Kinder importieren), danach die Zuweisungen.");
                    return false;
                }

                if (!offerings.Any())
                {
                    DialogService.ShowError(
                        "Es sind noch keine Angebote in dieser Datenbank.\n\n" +
                        "Importieren Sie zuerst die Angebote (Aus GTP 1.0 → Angebote importieren), danach die Zuweisungen.");
                    return false;
                }

                // Confirm returns false for the second button, and the method then returns without
                // any change.
                if (!DialogService.Confirm(
                        $"In der Datei stehen {importResult.Participations.Count} Zuweisungen (Kind → Angebot).\n\n" +
                        "Diese werden den bereits vorhandenen Kindern zugeordnet:\n" +
                        "• Kind: Vorname, Nachname und Klasse\n" +
                        "• Angebot: Kürzel und Wochentag\n\n" +
                        "Bereits vorhandene Zuweisungen bleiben erhalten. Möchten Sie fortfahren?",
                        "Zuweisungen importieren",
                        "Ja", "Nein"))
                {
                    return false;
                }

                // Existing assignments stay in place; a pupil already linked to the matched
                // offering is counted as "already present" and not added again.
                await ImportParticipationsIfPossible(importResult.Participations, importResult, showSummary: true);

                // Only pupils are reloaded, because the new assignments were stored by updating
                // pupils.
                await _dataServiceProxy.LoadEntityTypeAsync<Student>();
                _logger.LogInformation(
                    "SQLite participations-only import finished ({Count} rows in file)",
                    importResult.Participations.Count);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during SQLite participations import");
                DialogService.ShowError($"Fehler beim Import der Zuweisungen: {ex.Message}");
                return false;
            }
        }

        private async Task<int> ImportSchoolClassesIfNeeded(List<ImportedSchoolClass> schoolClasses)
        {
            var existingClasses = await _dataServiceProxy.GetAllSchoolClassesAsync();
            var classesToImport = new List<ImportedSchoolClass>();

            foreach (var importedClass in schoolClasses)
            {
                if (!existingClasses.Any(c => string.Equals(c.Name, importedClass.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    classesToImport.Add(importedClass);
                }
            }

            if (classesToImport.Any())
            {
                _logger.LogInformation($"Importing {classesToImport.Count} new school classes");
                
                // Import school classes directly without showing UI preview
                // They will be used as references for students
                foreach (var schoolClass in classesToImport)
                {
                    var newSchoolClass = new SchoolClass
                    {
                        Name = schoolClass.Name,
                        TeacherId = schoolClass.TeacherId,
                        Absent = schoolClass.Absent,
                        AdditionalInformation = schoolClass.AdditionalInformation
                    };
                    
                    await _dataServiceProxy.AddSchoolClassAsync(newSchoolClass);
                }
                
                _logger.LogInformation($"Successfully imported {classesToImport.Count} school classes");
            }

            return classesToImport.Count;
        }

        /// <summary>
        /// Copies the file pupils into preview rows by field. The file Id and SchoolClassId are not
        /// copied, so the preview connects pupils to classes only through SchoolClassName. Returns
        /// true only when the dialog is explicitly confirmed.
        /// </summary>
        private async Task<bool> ImportStudentsWithDialog(List<ImportedStudent> students, List<ImportedSchoolClass>? schoolClasses = null)
        {
            var importResult = new ImportResult { EntityType = "Schüler" };
            // Read before the loop and used only to decide which class names from the file are
            // new.
            var existingClasses = await _dataServiceProxy.GetAllSchoolClassesAsync();

            foreach (var student in students)
            {
                var importedStudent = new GTP.Import.ImportedStudent
                {
                    FirstName = student.FirstName,
                    LastName = student.LastName,
                    SchoolClassName = student.SchoolClassName,
                    AddInfo = student.AddInfo,
                    NeedsSpecialEducation = student.NeedsSpecialEducation,
                    IsBusChild = student.IsBusChild,
                    BusInfo = student.BusInfo
                };

                importResult.ImportedStudents.Add(importedStudent);
            }

            // Mark duplicates
            var duplicateDetectionService = new DuplicateDetectionService(_dataServiceProxy, _logger);
            // Duplicate flags are set on the preview rows before the dialog opens, so the preview
            // can show them.
            await duplicateDetectionService.MarkDuplicatesAsync(importResult);

            // Add school class notifications using the actual imported school classes
            if (schoolClasses != null)
            {
                foreach (var schoolClass in schoolClasses)
                {
                    // Only names missing from the database are listed, compared ignoring case.
                    // Example: file classes "3a" and "4b" with "3A" already stored list only "4b".
                    if (!existingClasses.Any(c => string.Equals(c.Name, schoolClass.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        var importedSchoolClass = new GTP.Import.ImportedSchoolClass
                        {
                            Name = schoolClass.Name
                        };
                        importResult.ImportedSchoolClassNames.Add(importedSchoolClass);
                    }
                }
            }

            // Set to zero explicitly before the counts are shown in the preview.
            importResult.ErrorCount = 0;

            var dialog = new ImportPreviewDialog(importResult, _dataServiceProxy, _logger)
            {
                Owner = _parentWindow,
                Title = "SQLite-Import - Nur Schüler"
            };

            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Ordnet die aus der GTP-1.0-Datei gelesenen Zuweisungen (Kind → Angebot) den
        /// bereits in die Datenbank importierten Kindern und Angeboten zu.
        /// </summary>
        private async Task ImportParticipationsIfPossible(
            List<ImportedParticipation> participations,
            SqliteImportResult originalData,
            bool showSummary)
        {
            // With no assignments, only the info dialog is shown, and no data is read or changed.
            if (participations == null || !participations.Any())
            {
                if (showSummary)
                {
                    DialogService.ShowInfo(
                        "Die Kinder wurden importiert.\n\n" +
                        "In der GTP-Datei wurden keine Angebots-Zuweisungen gefunden. " +
                        "Die Wochentage der Kinder bleiben leer.",
                        "Import abgeschlossen",
                        "OK",
                        FontAwesome6.EFontAwesomeIcon.Solid_CircleCheck);
                }
                return;
            }

            // Both lists are read once. New assignments are added to these pupil objects in memory
            // and written back after the loop.
            var existingStudents = (await _dataServiceProxy.GetAllStudentsFreshAsync()).ToList();
            var offerings = (await _dataServiceProxy.GetAllOfferingsAsync()).ToList();

            var importedCount = 0;
            var missingStudent = 0;
            var missingOffering = 0;
            var alreadyPresent = 0;
            // Collects each changed pupil once, so a pupil who gains three offerings is updated
            // only once after the loop.
            var changedStudents = new HashSet<Student>();

            foreach (var participation in participations)
            {
                // File ids are resolved through the deduplicated file lists. Each lookup scans
                // those lists, so the work grows with the number of assignments times the number
                // of file pupils and offerings.
                var originalStudent = originalData.Students
                    .FirstOrDefault(s => s.Id == participation.StudentId);
                var originalOffering = originalData.Offerings
                    .FirstOrDefault(o => o.Id == participation.OfferingId);

                // These rows are counted in none of the four counters. For example, 100
                // assignments with 3 unknown file ids produce counters that add up to 97.
                if (originalStudent == null || originalOffering == null)
                {
                    continue; // inkonsistente Datei: Kind/Angebot im Datensatz nicht vorhanden
                }

                // A pupil matches on first name, last name and class name, all ignoring case, and
                // the first match wins. A class left empty in the file becomes "" through the
                // query's COALESCE, while a stored pupil without a class gives null, and
                // string.Equals("", null) is false, so such pupils never match each other.
                var student = existingStudents.FirstOrDefault(s =>
                    string.Equals(s.FirstName, originalStudent.FirstName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(s.LastName, originalStudent.LastName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(s.SchoolClass?.Name, originalStudent.SchoolClassName, StringComparison.OrdinalIgnoreCase));

                if (student == null)
                {
                    missingStudent++;
                    continue;
                }

                // An offering matches on acronym ignoring case plus day and offering type.
                var offering = offerings.FirstOrDefault(o =>
                    string.Equals(o.Acronym, originalOffering.Acronym, StringComparison.OrdinalIgnoreCase) &&
                    o.Day == originalOffering.Day &&
                    o.OfferingType == originalOffering.OfferingType);

                if (offering == null)
                {
                    missingOffering++;
                    continue;
                }

                // Ensures the collection exists before the Any check and the add below.
                student.Participations ??= new List<Participation>();
                // This check makes a repeated run add nothing. A second import of the same file
                // reports 0 new assignments and counts every matched row as already present.
                if (student.Participations.Any(p => p.OfferingId == offering.Id))
                {
                    alreadyPresent++;
                    continue;
                }

                // Sets both the ids and the Offering reference on the new assignment before it is
                // attached to the pupil.
                student.AddParticipation(new Participation
                {
                    StudentId = student.Id,
                    OfferingId = offering.Id,
                    Offering = offering
                });

                changedStudents.Add(student);
                importedCount++;
            }

            foreach (var student in changedStudents)
            {
                // Updates run one after another. An exception here propagates to the caller's
                // catch, and the summary below is then not shown.
                await _dataServiceProxy.UpdateStudentAsync(student);
            }

            // The log entry records all four counters, whether or not a summary dialog follows.
            _logger.LogInformation(
                "GTP-Import Zuweisungen: {Imported} neu, {Already} schon vorhanden, {NoStudent} ohne Kind, {NoOffering} ohne Angebot",
                importedCount, alreadyPresent, missingStudent, missingOffering);

            // All callers shown pass true, so the summary dialog is always displayed after the log
            // entry.
            if (!showSummary)
            {
                return;
            }

            // The first line is always present, even when no assignment was matched. Example: 40
            // matched, 5 already present and 2 without an offering give three paragraphs separated
            // by blank lines.
            var summary = new List<string>
            {
                $"{importedCount} Zuweisung(en) wurden den Kindern zugeordnet."
            };

            if (alreadyPresent > 0)
                summary.Add($"{alreadyPresent} waren bereits vorhanden.");

            if (missingOffering > 0)
            {
                summary.Add(
                    $"{missingOffering} konnten nicht zugeordnet werden, weil das Angebot in dieser Datenbank fehlt.\n" +
                    "Importieren Sie zuerst unter „Aus GTP 1.0 importieren“ die Angebote, danach erneut die Kinder – " +
                    "oder nur die Angebote, wenn die Kinder schon da sind.");
            }

            if (missingStudent > 0)
            {
                // Also covers pupils that were deselected in the preview, because they were never
                // stored and so cannot be found by name.
                summary.Add($"{missingStudent} konnten keinem Kind zugeordnet werden (Name/Klasse weicht ab oder Kind wurde in der Vorschau abgewählt).");
            }

            DialogService.ShowInfo(string.Join("\n\n", summary), "Zuweisungen",
                "OK", FontAwesome6.EFontAwesomeIcon.Solid_CircleCheck);
        }
    }
}
