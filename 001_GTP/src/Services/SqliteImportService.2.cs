/*
 * Reads teachers, offerings, school classes, students and participations from a SQLite file the
 * user picks, then runs preview dialogs that put the records into the application's data through
 * IDataServiceProxy. Each public entry point takes the same path: pick a file, load and
 * deduplicate every table off the UI thread, mark records that already exist by their natural key,
 * show a modal preview owned by the parent window, and reload the affected entity types once the
 * dialog is accepted. The combined import previews teachers before offerings, so offerings can
 * link to teachers accepted moments earlier. Students go through their own flow, which afterwards
 * re-links participations by names, acronym, day and type rather than by the file's ids.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using GTP.Data;
using GTP.Entities;
using GTP.Import;
using GTP.Dialogs;
using GTP.Types;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Telerik.Windows.Controls;

namespace GTP.Services;

/// <summary>
/// Service for importing ALL master data from SQLite (.gtp) database files
/// </summary>
public class SqliteImportService
{
    /// <summary>
    /// Used for every read of existing entities, every reload and every write, and handed to each
    /// preview dialog.
    /// </summary>
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger<SqliteImportService> _logger;
    /// <summary>
    /// Set as Owner of every preview dialog, so each one opens modally over this window.
    /// </summary>
    private readonly System.Windows.Window _parentWindow;

    /// <summary>
    /// Stores the dependencies without checking them; the same window is reused as dialog owner by
    /// every import this instance runs.
    /// </summary>
    public SqliteImportService(IDataServiceProxy unitOfWork, ILogger<SqliteImportService> logger, System.Windows.Window parentWindow)
    {
        _dataServiceProxy = unitOfWork;
        _logger = logger;
        _parentWindow = parentWindow;
    }

    /// <summary>
    /// Start the complete SQLite master data import process
    /// </summary>
    public async Task<bool> ImportFromSqliteAsync()
    {
        // Returns true when at least one of the two preview dialogs is accepted. It returns false
        // when the file choice is cancelled, when the file has neither offerings nor teachers,
        // when both dialogs are cancelled, or on any exception, which is logged and shown to the
        // user rather than thrown.
        try
        {
            // Step 1: Select SQLite file
            string? filePath = SelectSqliteFile();
            // Null and empty both mean the file dialog was cancelled.
            if (string.IsNullOrEmpty(filePath))
                return false;

            // Step 2: Load data from SQLite file
            SqliteImportResult? importResult = await LoadDataFromSqliteAsync(filePath);
            // The file is rejected only if both lists are empty; a file with teachers alone still
            // reaches the teacher step and skips the offering step. LoadDataFromSqliteAsync
            // returns a result or throws, so null is covered here only because the variable is
            // declared nullable.
            if (importResult == null || (!importResult.Offerings.Any() && !importResult.Teachers.Any()))
            {
                DialogService.ShowError("Es wurden keine Angebote oder Lehrkräfte in der ausgewählten Datei gefunden.");
                return false;
            }

            // NOTE: Import order matters - Offerings require existing TeacherIds, so we import Teachers FIRST
            bool success = false;

            // Step 3: Import Teachers preview (must come before Offerings)
            if (importResult.Teachers.Any())
            {
                // EntityType carries the German label for this batch of records.
                MasterdataImportResult teachersImportResult = new MasterdataImportResult
                {
                    EntityType = "Lehrkräfte"
                };

                // Loaded once before the loop, so every duplicate check compares against the
                // stored data as it was before this preview.
                IEnumerable<Teacher> existingTeachers = await _dataServiceProxy.GetAllTeachersAsync();

                foreach (ImportedTeacher teacher in importResult.Teachers)
                {
                    ImportedMasterdataTeacher importedTeacher = new ImportedMasterdataTeacher
                    {
                        Name = teacher.Name,
                        AdditionalInformation = teacher.AdditionalInformation
                    };

                    // Matching uses the name alone and ignores case: a file teacher 'meier' is a
                    // duplicate of a stored 'Meier' even when AdditionalInformation differs.
                    bool isDuplicate = existingTeachers.Any(t => 
                        string.Equals(t.Name, teacher.Name, StringComparison.OrdinalIgnoreCase));

                    if (isDuplicate)
                    {
                        importedTeacher.IsDuplicate = true;
                        importedTeacher.StatusMessage = "Bereits vorhanden - wird nicht importiert";
                    }
                    else
                    {
                        importedTeacher.StatusMessage = "Bereit zum Import";
                    }

                    teachersImportResult.ImportedTeachers.Add(importedTeacher);
                }

                // Example: 5 file teachers, 2 of whose names already exist, give TotalCount 5,
                // ValidCount 3 and DuplicateCount 2. Teachers have no warning or error state here,
                // so Valid plus Duplicate equals Total.
                teachersImportResult.TotalCount = teachersImportResult.ImportedTeachers.Count;
                teachersImportResult.ValidCount = teachersImportResult.ImportedTeachers.Count(t => !t.IsDuplicate);
                teachersImportResult.DuplicateCount = teachersImportResult.ImportedTeachers.Count(t => t.IsDuplicate);

                // The dialog gets the proxy and the logger; this service writes no teachers
                // itself.
                MasterdataImportPreviewDialog teachersDialog = new MasterdataImportPreviewDialog(teachersImportResult, _dataServiceProxy, _logger)
                {
                    Owner = _parentWindow,
                    Title = "SQLite-Import - Lehrkräfte (zuerst importieren)"
                };

                // ShowDialog returns a nullable bool, and null counts as cancelled just like
                // false. Cancelling here does not stop the offering step that follows.
                bool teachersPreviewResult = teachersDialog.ShowDialog() ?? false;
                if (teachersPreviewResult)
                {
                    success = true;
                    // Import was performed by the dialog, reload teachers now that they are imported
                    await _dataServiceProxy.LoadEntityTypeAsync<Teacher>();
                }
            }

            // Step 4: Import Offerings preview (after Teachers are imported)
            if (importResult.Offerings.Any())
            {
                MasterdataImportResult offeringsImportResult = new MasterdataImportResult
                {
                    EntityType = "Angebote"
                };

                // Fetched again instead of reusing the earlier list, so teachers accepted in the
                // teacher dialog are found when offerings are linked by teacher name.
                IEnumerable<Teacher> existingTeachers = await _dataServiceProxy.GetAllTeachersAsync();
                IEnumerable<Offering> existingOfferings = await _dataServiceProxy.GetAllOfferingsAsync();

                foreach (ImportedOffering offering in importResult.Offerings)
                {
                    // TeacherId is not copied from the file; it is set below only when the teacher
                    // name matches a stored teacher.
                    ImportedMasterdataOffering importedOffering = new ImportedMasterdataOffering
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

                    // Try to find teacher by name
                    if (!string.IsNullOrEmpty(offering.TeacherName))
                    {
                        // The name comes from the LEFT JOIN in the file and is compared ignoring
                        // case; if several stored teachers share that name, the first one returned
                        // wins.
                        Teacher? teacher = existingTeachers.FirstOrDefault(t => 
                            string.Equals(t.Name, offering.TeacherName, StringComparison.OrdinalIgnoreCase));
                        
                        if (teacher != null)
                        {
                            importedOffering.TeacherId = teacher.Id;
                        }
                        else
                        {
                            // Teacher not found, but don't fail the import
                            importedOffering.HasWarning = true;
                            // The offering stays in the preview with TeacherId unset. An empty or
                            // null TeacherName skips the lookup entirely and raises no warning.
                            importedOffering.WarningMessage = $"Lehrkraft '{offering.TeacherName}' nicht gefunden - wird ohne Lehrkraft importiert";
                        }
                    }

                    // Check for duplicates
                    bool isDuplicate = existingOfferings.Any(o =>
                        string.Equals(o.Acronym, offering.Acronym, StringComparison.OrdinalIgnoreCase) &&
                        o.Day == offering.Day &&
                        o.OfferingType == offering.OfferingType);

                    // An offering is a duplicate when acronym (ignoring case), day and offering
                    // type all match a stored one; name, room and teacher are not compared. So
                    // 'AG1' on the same day and type as a stored 'ag1' is skipped even if its name
                    // differs.
                    if (isDuplicate)
                    {
                        // Duplicate status wins over the warning: a duplicate whose teacher was
                        // not found keeps HasWarning true but shows the duplicate message.
                        importedOffering.IsDuplicate = true;
                        importedOffering.StatusMessage = "Bereits vorhanden - wird nicht importiert";
                    }
                    else if (!importedOffering.HasWarning && !importedOffering.HasError)
                    {
                        importedOffering.StatusMessage = "Bereit zum Import";
                    }
                    else if (importedOffering.HasWarning)
                    {
                        importedOffering.StatusMessage = "Warnung - Lehrkraft nicht gefunden";
                    }
                    else
                    {
                        importedOffering.StatusMessage = "Fehler - wird nicht importiert";
                    }

                    offeringsImportResult.ImportedOfferings.Add(importedOffering);
                }

                offeringsImportResult.TotalCount = offeringsImportResult.ImportedOfferings.Count;
                // Warned rows are left out of ValidCount as well. Example: 4 offerings with 1
                // duplicate and 1 unknown teacher give TotalCount 4, ValidCount 2, DuplicateCount
                // 1 and ErrorCount 0, and the warned row counts as neither valid nor duplicate.
                offeringsImportResult.ValidCount = offeringsImportResult.ImportedOfferings.Count(o => !o.HasWarning && !o.HasError && !o.IsDuplicate);
                offeringsImportResult.DuplicateCount = offeringsImportResult.ImportedOfferings.Count(o => o.IsDuplicate);
                // This method sets no HasError flag, so ErrorCount only reflects what the preview
                // records carry by default.
                offeringsImportResult.ErrorCount = offeringsImportResult.ImportedOfferings.Count(o => o.HasError);

                MasterdataImportPreviewDialog offeringsDialog = new MasterdataImportPreviewDialog(offeringsImportResult, _dataServiceProxy, _logger)
                {
                    Owner = _parentWindow,
                    Title = "SQLite-Import - Angebote (nach Lehrkräfte-Import)"
                };

                // Accepting either dialog is enough for the whole import to report success.
                bool offeringsPreviewResult = offeringsDialog.ShowDialog() ?? false;
                if (offeringsPreviewResult)
                {
                    success = true;
                    // Import was performed by the dialog, continue with remaining steps
                }
            }

            // Step 5: Reload affected entity types in repository if import was successful
            if (success)
            {
                // Both types are reloaded even if only one dialog was accepted. Teacher is loaded
                // a second time when the teacher dialog was accepted.
                _logger.LogInformation("SQLite import successful, reloading affected entity types");
                
                // Reload affected entity types to ensure UI is updated
                await _dataServiceProxy.LoadEntityTypeAsync<Teacher>();
                await _dataServiceProxy.LoadEntityTypeAsync<Offering>();
                
                _logger.LogInformation("Entity types reloaded after SQLite import");
            }
            
            return success;
        }
        catch (Exception ex)
        {
            // Exceptions rethrown by LoadDataFromSqliteAsync end up here, as do failures in proxy
            // calls and dialogs. The user sees the exception message and the caller gets false.
            _logger.LogError(ex, "Error during SQLite import");
            DialogService.ShowError($"Fehler beim SQLite-Import: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Select SQLite file using file dialog
    /// </summary>
    private string? SelectSqliteFile()
    {
        // FilterIndex is one-based, so 1 preselects the .gtp filter while the .db and all-files
        // filters stay selectable.
        Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "SQLite-Datenbank-Dateien (*.gtp)|*.gtp|SQLite-Dateien (*.db)|*.db|Alle Dateien (*.*)|*.*",
            FilterIndex = 1,
            Title = "SQLite-Datenbank für Import auswählen"
        };

        // Only an explicit true yields a path; null and false both return null.
        return openFileDialog.ShowDialog() == true ? openFileDialog.FileName : null;
    }

    /// <summary>
    /// Load data from SQLite file
    /// </summary>
    private async Task<SqliteImportResult> LoadDataFromSqliteAsync(string filePath)
    {
        // Task.Run moves the blocking SQLite work off the calling UI thread. The connection is
        // opened, used and disposed inside the same lambda.
        return await Task.Run(() =>
        {
            try
            {
                SqliteImportResult result = new SqliteImportResult();
                
                using SQLiteConnection connection = new SQLiteConnection($"Data Source={filePath};Version=3;");
                // Opening the connection is the one step whose failure the table loaders do not
                // absorb; the catch below logs it and rethrows.
                connection.Open();

                // Load teachers first (distinct by name)
                List<ImportedTeacher> allTeachers = LoadTeachersFromSqlite(connection);
                // GroupBy keeps the first row for each name, ignoring case. Because the query
                // sorts by Name, that is the first in SQLite's order, so 'Meier' and 'meier'
                // collapse into whichever sorts first.
                result.Teachers = allTeachers.GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                                           .Select(g => g.First()) // Take first teacher for each unique name
                                           .ToList();
                // Logging both the raw and the deduplicated count shows how many repeated names
                // were dropped.
                _logger.LogInformation($"Loaded {allTeachers.Count} teachers from SQLite file, {result.Teachers.Count} unique teachers after deduplication");

                // Load offerings with additional data (distinct by acronym+day combination)
                List<ImportedOffering> allOfferings = LoadOfferingsFromSqlite(connection);
                // The key lowercases the acronym and adds Day and OfferingType, which matches the
                // case-insensitive duplicate check used later. 'AG1' and 'ag1' on the same day
                // with the same type become one record, while the same acronym on two days stays
                // two.
                result.Offerings = allOfferings.GroupBy(o => new { Acronym = o.Acronym?.ToLowerInvariant(), Day = o.Day, OfferingType = o.OfferingType })
                                              .Select(g => g.First()) // Take first offering for each unique combination
                                              .ToList();
                _logger.LogInformation($"Loaded {allOfferings.Count} offerings from SQLite file, {result.Offerings.Count} unique offerings after deduplication");

                // Load school classes (distinct by name)
                List<ImportedSchoolClass> allSchoolClasses = LoadSchoolClassesFromSqlite(connection);
                // Class names are merged ignoring case, the same way teacher names are.
                result.SchoolClasses = allSchoolClasses.GroupBy(sc => sc.Name, StringComparer.OrdinalIgnoreCase)
                                                       .Select(g => g.First())
                                                       .ToList();
                _logger.LogInformation($"Loaded {allSchoolClasses.Count} school classes from SQLite file, {result.SchoolClasses.Count} unique classes after deduplication");

                // Load students (distinct by name + school class)
                List<ImportedStudent> allStudents = LoadStudentsFromSqlite(connection);
                // Anonymous-type keys compare strings with default case-sensitive equality, so
                // 'anna' and 'Anna' in the same class stay two students, unlike the
                // case-insensitive merging above. The key uses the file's SchoolClassId, not the
                // class name.
                result.Students = allStudents.GroupBy(s => new { s.FirstName, s.LastName, s.SchoolClassId })
                                            .Select(g => g.First())
                                            .ToList();
                _logger.LogInformation($"Loaded {allStudents.Count} students from SQLite file, {result.Students.Count} unique students after deduplication");

                // Load participations (distinct combinations)
                List<ImportedParticipation> allParticipations = LoadParticipationsFromSqlite(connection);
                // Repeated links between the same file offering id and student id are reduced to
                // one. The ids are still the file's own; ImportParticipationsIfPossible resolves
                // them to stored entities.
                result.Participations = allParticipations.GroupBy(p => new { p.OfferingId, p.StudentId })
                                                         .Select(g => g.First())
                                                         .ToList();
                _logger.LogInformation($"Loaded {allParticipations.Count} participations from SQLite file, {result.Participations.Count} unique participations after deduplication");

                return result;
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original stack trace. The logged message includes the
                // path, and the exception reaches the caller's catch, which shows it to the user.
                _logger.LogError(ex, $"Error loading data from SQLite file: {filePath}");
                throw;
            }
        });
    }

    /// <summary>
    /// Load teachers from SQLite database
    /// </summary>
    private List<ImportedTeacher> LoadTeachersFromSqlite(SQLiteConnection connection)
    {
        List<ImportedTeacher> teachers = new List<ImportedTeacher>();
        
        // Each table loader swallows its own exceptions. A missing table or an unreadable row ends
        // that loader with only a warning and whatever rows were read so far, so the other tables
        // still load.
        try
        {
            // Use SELECT DISTINCT to avoid duplicates at query level
            string sql = @"
                    SELECT DISTINCT Id, Name, AdditionalInformation 
                    FROM Teachers 
                    WHERE Name IS NOT NULL AND Name != ''
                    ORDER BY Name";

            using SQLiteCommand command = new SQLiteCommand(sql, connection);
            using SQLiteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Name is read without a null check because the WHERE clause excludes NULL and
                // empty names; a NULL AdditionalInformation becomes null.
                ImportedTeacher teacher = new ImportedTeacher
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    AdditionalInformation = reader.IsDBNull(2) ? null : reader.GetString(2)
                };

                teachers.Add(teacher);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error loading teachers from SQLite - table might not exist");
        }

        return teachers;
    }

    /// <summary>
    /// Load offerings from SQLite database
    /// </summary>
    private List<ImportedOffering> LoadOfferingsFromSqlite(SQLiteConnection connection)
    {
        List<ImportedOffering> offerings = new List<ImportedOffering>();
        
        try
        {
            // Use SELECT DISTINCT to avoid duplicates at query level
            string sql = @"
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
                    ORDER BY o.Day, o.Acronym";

            using SQLiteCommand command = new SQLiteCommand(sql, connection);
            using SQLiteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Day and OfferingType are plain casts of the stored integers, so any integer is
                // accepted, even one that names no enum member. TeacherName comes from COALESCE
                // and is an empty string rather than NULL when there is no teacher row; the import
                // steps treat that the same as no teacher.
                ImportedOffering offering = new ImportedOffering
                {
                    Id = reader.GetInt32(0),
                    Acronym = reader.GetString(1),
                    Name = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Day = (Day)reader.GetInt32(3),
                    OfferingType = (OfferingType)reader.GetInt32(4),
                    TeacherId = reader.IsDBNull(5) ? (int?)null : reader.GetInt32(5),
                    FullDay = reader.GetBoolean(6),
                    Room = reader.IsDBNull(7) ? null : reader.GetString(7),
                    AdditionalInformation = reader.IsDBNull(8) ? null : reader.GetString(8),
                    TeacherName = reader.IsDBNull(9) ? null : reader.GetString(9)
                };

                offerings.Add(offering);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error loading offerings from SQLite - table might not exist");
        }

        return offerings;
    }

    /// <summary>
    /// Load school classes from SQLite database
    /// </summary>
    private List<ImportedSchoolClass> LoadSchoolClassesFromSqlite(SQLiteConnection connection)
    {
        List<ImportedSchoolClass> schoolClasses = new List<ImportedSchoolClass>();
        
        try
        {
            string sql = @"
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
                    ORDER BY sc.Name";

            using SQLiteCommand command = new SQLiteCommand(sql, connection);
            using SQLiteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // TeacherId stays the file's own id. TeacherName, taken from the joined Teachers
                // row, is empty when there is no such row.
                ImportedSchoolClass schoolClass = new ImportedSchoolClass
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    TeacherId = reader.IsDBNull(2) ? (int?)null : reader.GetInt32(2),
                    Absent = reader.GetBoolean(3),
                    AdditionalInformation = reader.IsDBNull(4) ? null : reader.GetString(4),
                    TeacherName = reader.IsDBNull(5) ? null : reader.GetString(5)
                };

                schoolClasses.Add(schoolClass);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error loading school classes from SQLite - table might not exist");
        }

        return schoolClasses;
    }

    /// <summary>
    /// Load students from SQLite database
    /// </summary>
    private List<ImportedStudent> LoadStudentsFromSqlite(SQLiteConnection connection)
    {
        List<ImportedStudent> students = new List<ImportedStudent>();
        
        try
        {
            // A student is kept when at least one of first or last name is non-empty, so a row
            // with only a last name is included and FirstName may be null.
            string sql = @"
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
                    ORDER BY sc.Name, s.LastName, s.FirstName";

            using SQLiteCommand command = new SQLiteCommand(sql, connection);
            using SQLiteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // SchoolClassId is read without a null check, so a NULL there throws; the catch
                // below turns that into a warning and a student list cut short at that row.
                // SchoolClassName is empty when the class row is missing.
                ImportedStudent student = new ImportedStudent
                {
                    Id = reader.GetInt32(0),
                    FirstName = reader.IsDBNull(1) ? null : reader.GetString(1),
                    LastName = reader.IsDBNull(2) ? null : reader.GetString(2),
                    SchoolClassId = reader.GetInt32(3),
                    NeedsSpecialEducation = reader.GetBoolean(4),
                    AddInfo = reader.IsDBNull(5) ? null : reader.GetString(5),
                    SchoolClassName = reader.IsDBNull(6) ? null : reader.GetString(6),
                    IsBusChild = false, // Not available in SQLite basic format
                    BusInfo = null // Not available in SQLite basic format
                };

                students.Add(student);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error loading students from SQLite - table might not exist");
        }

        return students;
    }

    /// <summary>
    /// Load participations from SQLite database
    /// </summary>
    private List<ImportedParticipation> LoadParticipationsFromSqlite(SQLiteConnection connection)
    {
        List<ImportedParticipation> participations = new List<ImportedParticipation>();
        
        try
        {
            // In SQLite, || with a NULL operand yields NULL, so COALESCE falls back to whichever
            // name part exists. A first name 'X' with a NULL last name gives 'X'; when both parts
            // exist the result is 'X Y'. The student column here is Student_Id.
            string sql = @"
                    SELECT DISTINCT 
                        p.Id, 
                        p.OfferingId, 
                        p.Student_Id,
                        COALESCE(o.Acronym, o.Name, '') as OfferingName,
                        COALESCE(s.FirstName || ' ' || s.LastName, s.FirstName, s.LastName, '') as StudentName
                    FROM Participations p
                    LEFT JOIN Offerings o ON p.OfferingId = o.Id
                    LEFT JOIN Students s ON p.Student_Id = s.Id
                    WHERE p.OfferingId IS NOT NULL AND p.Student_Id IS NOT NULL
                    ORDER BY p.OfferingId, p.Student_Id";

            using SQLiteCommand command = new SQLiteCommand(sql, connection);
            using SQLiteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // The WHERE clause rules out NULL OfferingId and Student_Id, so both are read
                // directly as integers.
                ImportedParticipation participation = new ImportedParticipation
                {
                    Id = reader.GetInt32(0),
                    OfferingId = reader.GetInt32(1),
                    StudentId = reader.GetInt32(2),
                    OfferingName = reader.IsDBNull(3) ? null : reader.GetString(3),
                    StudentName = reader.IsDBNull(4) ? null : reader.GetString(4)
                };

                participations.Add(participation);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error loading participations from SQLite - table might not exist");
        }

        return participations;
    }

    /// <summary>
    /// Import only teachers from SQLite file
    /// </summary>
    public async Task<bool> ImportTeachersOnlyFromSqliteAsync()
    {
        // Follows the teacher part of ImportFromSqliteAsync. All tables are still loaded, but only
        // the teacher list is checked, and the result is true only when the dialog is accepted.
        try
        {
            // Step 1: Select SQLite file
            string? filePath = SelectSqliteFile();
            if (string.IsNullOrEmpty(filePath))
                return false;

            // Step 2: Load teachers data from SQLite file
            SqliteImportResult? importResult = await LoadDataFromSqliteAsync(filePath);
            // Only an empty teacher list rejects the file; offerings and the other tables are
            // loaded and then ignored.
            if (importResult == null || !importResult.Teachers.Any())
            {
                DialogService.ShowError("Es wurden keine Lehrkräfte in der ausgewählten Datei gefunden.");
                return false;
            }

            bool success = false;

            // Step 3: Import Teachers preview
            MasterdataImportResult teachersImportResult = new MasterdataImportResult
            {
                EntityType = "Lehrkräfte"
            };

            // Compared against stored names ignoring case, as in the combined import, so Valid
            // plus Duplicate again equals Total.
            IEnumerable<Teacher> existingTeachers = await _dataServiceProxy.GetAllTeachersAsync();

            foreach (ImportedTeacher teacher in importResult.Teachers)
            {
                ImportedMasterdataTeacher importedTeacher = new ImportedMasterdataTeacher
                {
                    Name = teacher.Name,
                    AdditionalInformation = teacher.AdditionalInformation
                };

                bool isDuplicate = existingTeachers.Any(t => 
                    string.Equals(t.Name, teacher.Name, StringComparison.OrdinalIgnoreCase));

                if (isDuplicate)
                {
                    importedTeacher.IsDuplicate = true;
                    importedTeacher.StatusMessage = "Bereits vorhanden - wird nicht importiert";
                }
                else
                {
                    importedTeacher.StatusMessage = "Bereit zum Import";
                }

                teachersImportResult.ImportedTeachers.Add(importedTeacher);
            }

            teachersImportResult.TotalCount = teachersImportResult.ImportedTeachers.Count;
            teachersImportResult.ValidCount = teachersImportResult.ImportedTeachers.Count(t => !t.IsDuplicate);
            teachersImportResult.DuplicateCount = teachersImportResult.ImportedTeachers.Count(t => t.IsDuplicate);

            MasterdataImportPreviewDialog teachersDialog = new MasterdataImportPreviewDialog(teachersImportResult, _dataServiceProxy, _logger)
            {
                Owner = _parentWindow,
                Title = "SQLite-Import - Nur Lehrkräfte"
            };

            bool teachersPreviewResult = teachersDialog.ShowDialog() ?? false;
            if (teachersPreviewResult)
            {
                success = true;
                // Import was performed by the dialog, reload teachers
                await _dataServiceProxy.LoadEntityTypeAsync<Teacher>();
                _logger.LogInformation("SQLite teachers-only import successful");
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during SQLite teachers-only import");
            DialogService.ShowError($"Fehler beim SQLite-Lehrkräfte-Import: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Import only offerings from SQLite file (teacher refs only if teachers exist)
    /// </summary>
    public async Task<bool> ImportOfferingsOnlyFromSqliteAsync()
    {
        // Offerings are linked only by name to teachers already stored. Nothing from the file's
        // Teachers table is written here, so an unknown name produces a warning, not a new
        // teacher.
        try
        {
            // Step 1: Select SQLite file
            string? filePath = SelectSqliteFile();
            if (string.IsNullOrEmpty(filePath))
                return false;

            // Step 2: Load offerings data from SQLite file
            SqliteImportResult? importResult = await LoadDataFromSqliteAsync(filePath);
            if (importResult == null || !importResult.Offerings.Any())
            {
                DialogService.ShowError("Es wurden keine Angebote in der ausgewählten Datei gefunden.");
                return false;
            }

            bool success = false;

            // Step 3: Import Offerings preview (with existing Teachers only)
            MasterdataImportResult offeringsImportResult = new MasterdataImportResult
            {
                EntityType = "Angebote"
            };

            // Both lists are fetched once before the loop, so every teacher and duplicate check
            // uses the stored state from before this preview.
            IEnumerable<Teacher> existingTeachers = await _dataServiceProxy.GetAllTeachersAsync();
            IEnumerable<Offering> existingOfferings = await _dataServiceProxy.GetAllOfferingsAsync();

            foreach (ImportedOffering offering in importResult.Offerings)
            {
                ImportedMasterdataOffering importedOffering = new ImportedMasterdataOffering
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

                // Try to find teacher by name
                if (!string.IsNullOrEmpty(offering.TeacherName))
                {
                    Teacher? teacher = existingTeachers.FirstOrDefault(t => 
                        string.Equals(t.Name, offering.TeacherName, StringComparison.OrdinalIgnoreCase));
                    
                    if (teacher != null)
                    {
                        importedOffering.TeacherId = teacher.Id;
                    }
                    else
                    {
                        // Teacher not found, but don't fail the import
                        importedOffering.HasWarning = true;
                        importedOffering.WarningMessage = $"Lehrkraft '{offering.TeacherName}' nicht gefunden - wird ohne Lehrkraft importiert";
                    }
                }

                // Check for duplicates
                bool isDuplicate = existingOfferings.Any(o =>
                    string.Equals(o.Acronym, offering.Acronym, StringComparison.OrdinalIgnoreCase) &&
                    o.Day == offering.Day &&
                    o.OfferingType == offering.OfferingType);

                if (isDuplicate)
                {
                    importedOffering.IsDuplicate = true;
                    importedOffering.StatusMessage = "Bereits vorhanden - wird nicht importiert";
                }
                else if (!importedOffering.HasWarning && !importedOffering.HasError)
                {
                    importedOffering.StatusMessage = "Bereit zum Import";
                }
                else if (importedOffering.HasWarning)
                {
                    importedOffering.StatusMessage = "Warnung - Lehrkraft nicht gefunden";
                }
                else
                {
                    // This fallback status is the short "Fehler" text; the combined import uses a
                    // longer message for the same case.
                    importedOffering.StatusMessage = "Fehler";
                }

                offeringsImportResult.ImportedOfferings.Add(importedOffering);
            }

            offeringsImportResult.TotalCount = offeringsImportResult.ImportedOfferings.Count;
            // Counted as in the combined import: a row with an unknown teacher counts as neither
            // valid nor duplicate.
            offeringsImportResult.ValidCount = offeringsImportResult.ImportedOfferings.Count(o => !o.HasWarning && !o.HasError && !o.IsDuplicate);
            offeringsImportResult.DuplicateCount = offeringsImportResult.ImportedOfferings.Count(o => o.IsDuplicate);
            offeringsImportResult.ErrorCount = offeringsImportResult.ImportedOfferings.Count(o => o.HasError);

            MasterdataImportPreviewDialog offeringsDialog = new MasterdataImportPreviewDialog(offeringsImportResult, _dataServiceProxy, _logger)
            {
                Owner = _parentWindow,
                Title = "SQLite-Import - Nur Angebote"
            };

            // Only the Offering type is reloaded after acceptance.
            bool offeringsPreviewResult = offeringsDialog.ShowDialog() ?? false;
            if (offeringsPreviewResult)
            {
                success = true;
                // Import was performed by the dialog, reload offerings
                await _dataServiceProxy.LoadEntityTypeAsync<Offering>();
                _logger.LogInformation("SQLite offerings-only import successful");
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during SQLite offerings-only import");
            DialogService.ShowError($"Fehler beim SQLite-Angebote-Import: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Import students and participations from SQLite file (with auto-create SchoolClasses)
    /// </summary>
    public async Task<bool> ImportStudentsOnlyFromSqliteAsync()
    {
        // Returns true only when the student preview is accepted. Participations are added
        // afterwards as a follow-up step whose outcome does not change the return value.
        try
        {
            // Step 1: Select SQLite file
            string? filePath = SelectSqliteFile();
            if (string.IsNullOrEmpty(filePath))
                return false;

            // Step 2: Load students data from SQLite file
            SqliteImportResult? importResult = await LoadDataFromSqliteAsync(filePath);
            // Only the student list decides whether the file is usable; a file with classes but no
            // students is rejected.
            if (importResult == null || !importResult.Students.Any())
            {
                DialogService.ShowError("Es wurden keine Schüler in der ausgewählten Datei gefunden.");
                return false;
            }

            bool success = false;

            // Step 3: Import Students with SchoolClass auto-creation
            success = await ImportStudentsWithDialog(importResult.Students, importResult.SchoolClasses);

            // Step 4: Import Participations (if any found and students were imported)
            if (success && importResult.Participations.Any())
            {
                // Runs only after acceptance, so the students stored through the dialog can be
                // found by name when participations are re-linked. The matching offerings must
                // already be stored, since this flow imports none.
                await ImportParticipationsIfPossible(importResult.Participations, importResult);
            }

            // Step 5: Reload affected data if import was successful
            if (success)
            {
                // SchoolClass is reloaded too, because the student dialog receives the names of
                // classes that do not exist yet.
                await _dataServiceProxy.LoadEntityTypeAsync<SchoolClass>();
                await _dataServiceProxy.LoadEntityTypeAsync<Student>();
                _logger.LogInformation("SQLite students import successful");
            }
            
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during SQLite students import");
            DialogService.ShowError($"Fehler beim SQLite-Schüler-Import: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Import SchoolClasses if they don't already exist
    /// </summary>
    private async Task<int> ImportSchoolClassesIfNeeded(List<ImportedSchoolClass> schoolClasses)
    {
        // Stored classes are fetched once. The name check ignores case and does not see classes
        // added during the loop, so the input is expected to be unique by name already, as
        // LoadDataFromSqliteAsync makes it.
        IEnumerable<SchoolClass> existingClasses = await _dataServiceProxy.GetAllSchoolClassesAsync();
        List<ImportedSchoolClass> classesToImport = new List<ImportedSchoolClass>();

        foreach (ImportedSchoolClass importedClass in schoolClasses)
        {
            // Check if class already exists
            bool exists = existingClasses.Any(c => string.Equals(c.Name, importedClass.Name, StringComparison.OrdinalIgnoreCase));
            
            if (!exists)
            {
                classesToImport.Add(importedClass);
            }
        }

        if (classesToImport.Any())
        {
            _logger.LogInformation($"Importing {classesToImport.Count} new school classes");
            
            // Create entities and save them
            foreach (ImportedSchoolClass importedClass in classesToImport)
            {
                // Each new class copies name, TeacherId, the absence flag and info from the file
                // record, and is saved by its own awaited call, in input order.
                SchoolClass schoolClass = new SchoolClass
                {
                    Name = importedClass.Name,
                    TeacherId = importedClass.TeacherId,
                    Absent = importedClass.Absent,
                    AdditionalInformation = importedClass.AdditionalInformation
                };

                await _dataServiceProxy.AddSchoolClassAsync(schoolClass);
            }
            
            _logger.LogInformation($"Successfully imported {classesToImport.Count} school classes");
        }

        // The number of classes handed to the proxy, or 0 when every name already existed.
        return classesToImport.Count;
    }

    /// <summary>
    /// Import students with the existing ImportPreviewDialog for Students
    /// </summary>
    private async Task<bool> ImportStudentsWithDialog(List<ImportedStudent> students, List<ImportedSchoolClass>? schoolClasses = null)
    {
        // Convert SQLite students to the ImportResult.ImportedStudent format
        ImportResult importResult = new ImportResult
        {
            EntityType = "Schüler"
        };

        // Both lists are read once before the loop. The method returns true only when the preview
        // dialog returns true; a null result counts as cancelled.
        IEnumerable<Student> existingStudents = await _dataServiceProxy.GetAllStudentsAsync();
        IEnumerable<SchoolClass> existingSchoolClasses = await _dataServiceProxy.GetAllSchoolClassesAsync();

        // The class is looked up by the joined class name, not by the file's SchoolClassId.
        foreach (ImportedStudent student in students)
        {
            // Find SchoolClass by name for duplicate check
            SchoolClass? existingClass = existingSchoolClasses.FirstOrDefault(c => 
                string.Equals(c.Name, student.SchoolClassName, StringComparison.OrdinalIgnoreCase));

            // Check for duplicates
            bool isDuplicate = existingStudents.Any(s => 
                string.Equals(s.FirstName, student.FirstName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(s.LastName, student.LastName, StringComparison.OrdinalIgnoreCase) &&
                s.SchoolClassId == existingClass?.Id);

            // A student is a duplicate when first and last name match ignoring case and the class
            // id equals that of the class found by name. If no class has that name, the comparison
            // is against null, so a student of a class not created yet is flagged only if a
            // namesake has no class id. The file's Id and SchoolClassId are not copied into the
            // dialog record.
            GTP.Import.ImportedStudent importedForDialog = new GTP.Import.ImportedStudent
            {
                FirstName = student.FirstName,
                LastName = student.LastName,
                SchoolClassName = student.SchoolClassName,
                AddInfo = student.AddInfo,
                NeedsSpecialEducation = student.NeedsSpecialEducation,
                IsBusChild = student.IsBusChild,
                BusInfo = student.BusInfo,
                IsDuplicate = isDuplicate
            };

            importResult.ImportedStudents.Add(importedForDialog);
        }

        // Add SchoolClasses that need to be imported
        if (schoolClasses != null)
        {
            foreach (ImportedSchoolClass schoolClass in schoolClasses)
            {
                bool schoolClassExists = existingSchoolClasses.Any(c => 
                    string.Equals(c.Name, schoolClass.Name, StringComparison.OrdinalIgnoreCase));
                
                if (!schoolClassExists)
                {
                    // Class names missing from the stored data, compared ignoring case, are passed
                    // to the dialog; names that exist are left out. A null schoolClasses list
                    // proposes no classes at all.
                    importResult.ImportedSchoolClassNames.Add(new GTP.Import.ImportedSchoolClass { Name = schoolClass.Name });
                }
            }
        }

        // Example: 10 students, 3 of them already stored, give TotalCount 10, ValidCount 7 and
        // DuplicateCount 3. ErrorCount is fixed at 0 because this path flags duplicates only.
        importResult.TotalCount = importResult.ImportedStudents.Count;
        importResult.ValidCount = importResult.ImportedStudents.Count(s => !s.IsDuplicate);
        importResult.DuplicateCount = importResult.ImportedStudents.Count(s => s.IsDuplicate);
        importResult.ErrorCount = 0; // SQLite doesn't have validation errors, just duplicates

        // Show existing preview dialog with Import button
        ImportPreviewDialog dialog = new ImportPreviewDialog(importResult, _dataServiceProxy, _logger)
        {
            Owner = _parentWindow,
            Title = "SQLite-Import - Nur Schüler"
        };

        return dialog.ShowDialog() ?? false;
    }

    /// <summary>
    /// Import Participations if Students and Offerings exist
    /// </summary>
    private async Task ImportParticipationsIfPossible(List<ImportedParticipation> participations, SqliteImportResult originalData)
    {
        // Students and offerings are fetched only now, after the student dialog has stored its
        // records, so newly imported students can be matched.
        int importedCount = 0;
        IEnumerable<Student> existingStudents = await _dataServiceProxy.GetAllStudentsAsync();
        IEnumerable<Offering> existingOfferings = await _dataServiceProxy.GetAllOfferingsAsync();

        // Each student object is added once, so a student who gains several participations is
        // saved by a single UpdateStudentAsync call at the end.
        HashSet<Student> studentsToUpdate = new HashSet<Student>();

        foreach (ImportedParticipation participation in participations)
        {
            // Find original student data by ID
            ImportedStudent? originalStudent = originalData.Students.FirstOrDefault(s => s.Id == participation.StudentId);
            // Both file records are looked up by the file ids on the participation. A
            // participation whose student or offering was dropped during deduplication, or never
            // loaded, finds no record and is skipped silently.
            ImportedOffering? originalOffering = originalData.Offerings.FirstOrDefault(o => o.Id == participation.OfferingId);

            if (originalStudent != null && originalOffering != null)
            {
                // Find matching existing student in database by name AND school class
                Student? student = existingStudents.FirstOrDefault(s => 
                    string.Equals(s.FirstName, originalStudent.FirstName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(s.LastName, originalStudent.LastName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(s.SchoolClass?.Name, originalStudent.SchoolClassName, StringComparison.OrdinalIgnoreCase));

                // Find matching existing offering in database by acronym, day and type (not name, since name can be too long)
                Offering? offering = existingOfferings.FirstOrDefault(o => 
                    string.Equals(o.Acronym, originalOffering.Acronym, StringComparison.OrdinalIgnoreCase) &&
                    o.Day == originalOffering.Day &&
                    o.OfferingType == originalOffering.OfferingType);

                // The stored student must match first name, last name and class name ignoring
                // case. The offering must match acronym, day and type, the same key used for
                // offering duplicates. If either is missing, for example an offering that was
                // never imported, the participation is skipped.
                if (student != null && offering != null)
                {
                    // Check if participation already exists
                    bool participationExists = student.Participations.Any(p => p.OfferingId == offering.Id);

                    // A link to an offering the student already has is skipped, and importedCount
                    // counts only links added here.
                    if (!participationExists)
                    {
                        // Create participation through Student's navigation property (like StudentsViewModel does)
                        var newParticipation = new Participation
                        {
                            StudentId = student.Id,
                            OfferingId = offering.Id,
                            Offering = offering
                        };
                        // The participation is attached through the student and saved only when
                        // the student is updated below; both OfferingId and the Offering
                        // navigation are set.
                        student.AddParticipation(newParticipation);
                        studentsToUpdate.Add(student);
                        importedCount++;
                    }
                }
            }
        }

        // Update all students that have new participations
        foreach (Student student in studentsToUpdate)
        {
            // Updates run one after another. A failure propagates to the catch in
            // ImportStudentsOnlyFromSqliteAsync, and students updated before it stay saved.
            await _dataServiceProxy.UpdateStudentAsync(student);
        }

        // Reports the new links and the distinct students touched; skipped participations show
        // only as a smaller count.
        _logger.LogInformation($"Imported {importedCount} participations for {studentsToUpdate.Count} students");
    }
}
