using System;
using System.Collections.Generic;
using System.Linq;
using GTP.Entities;
using Microsoft.Extensions.Logging;

namespace GTP.Services;

/// <summary>
/// Service for validating student operations, particularly dependency checking for deletion.
/// </summary>
public class StudentValidationService : IStudentValidationService
{
    private readonly ILogger<StudentValidationService> _logger;

    public StudentValidationService(ILogger<StudentValidationService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Checks for student dependencies (participations and class assignments) and returns warning message if any exist.
    /// </summary>
    public string? GetStudentDependenciesWarning(Student student)
    {
        try
        {
            var dependencies = new List<string>();

            // Check for school class assignment
            if (student.SchoolClass != null)
            {
                dependencies.Add($"Dieses Kind ist der Klasse '{student.SchoolClass.Name}' zugeordnet.");
            }

            // Check for offering participations
            var participationCount = student.Participations?.Count ?? 0;
            // A null participation list counts as zero and adds no warning line.
            if (participationCount > 0)
            {
                dependencies.Add($"Dieses Kind ist für {participationCount} Angebot(e) angemeldet.");
            }

            if (dependencies.Any())
            {
                // Warnings are separated by a blank line; with both present the text has two
                // paragraphs.
                return string.Join("\n\n", dependencies);
            }

            // Null means no warning; any non-null string, including the error text below, should
            // be shown to the user.
            return null; // No dependencies, safe to delete
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking student dependencies");
            // On failure a warning text is returned rather than null, so a checking error never
            // reads as having no dependencies.
            return "Fehler beim Prüfen der Abhängigkeiten.";
        }
    }
}
