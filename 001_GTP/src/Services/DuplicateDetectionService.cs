/*
 * Loads all existing students and classes once, then resolves each imported student's class by
 * trimmed, case-insensitive name. A student is flagged as a duplicate when an existing student has
 * the same trimmed, case-insensitive first and last name and the same class id. It then recomputes
 * the total, duplicate and valid counts on the passed ImportResult in place and logs them.
 */
using GTP.Entities;
using GTP.Import;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging;

namespace GTP.Services;

/// <summary>
/// Duplicate detection service for imported students.
/// Checks for duplicates based on first name, last name and school class.
/// </summary>
public class DuplicateDetectionService
{
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger _logger;

    public DuplicateDetectionService(IDataServiceProxy dataService, ILogger logger)
    {
        this._dataServiceProxy = dataService;
        this._logger = logger;
    }

    /// <summary>
    /// Checks import result for duplicates against existing students.
    /// </summary>
    public async Task MarkDuplicatesAsync(ImportResult importResult)
    {
        // Null or empty input returns early and leaves the counts unchanged.
        if (importResult == null || !importResult.ImportedStudents.Any())
        {
            return;
        }

        // Both lists are fetched once before the loop, so matching runs in memory at a cost of
        // imported × existing comparisons.
        var existingStudents = (await this._dataServiceProxy.GetAllStudentsAsync()).ToList();
        var schoolClasses = (await this._dataServiceProxy.GetAllSchoolClassesAsync()).ToList();

        foreach (var student in importResult.ImportedStudents)
        {
            var schoolClass = schoolClasses.FirstOrDefault(c =>
                string.Equals(c.Name?.Trim(), student.SchoolClassName?.Trim(), StringComparison.OrdinalIgnoreCase));
            // If no class name matches, the id is null, so the comparison below can hold only for
            // existing students whose own class id is null.
            var schoolClassId = schoolClass?.Id;
            // Example: "Anna " and "anna" match, because both sides are trimmed and compared
            // case-insensitively.
            student.IsDuplicate = existingStudents.Any(s =>
                string.Equals(s.FirstName?.Trim(), student.FirstName?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(s.LastName?.Trim(), student.LastName?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                s.SchoolClassId == schoolClassId);
        }

        importResult.TotalCount = importResult.ImportedStudents.Count;
        importResult.DuplicateCount = importResult.ImportedStudents.Count(s => s.IsDuplicate);
        // Example: 10 imported students with 3 duplicates give 7 valid.
        importResult.ValidCount = importResult.TotalCount - importResult.DuplicateCount;

        // The null-conditional operator allows the service to be built without a logger.
        this._logger?.LogInformation(
            "Duplicate detection completed: {DuplicateCount} of {TotalCount} imported students are duplicates",
            importResult.DuplicateCount,
            importResult.TotalCount);
    }
}
