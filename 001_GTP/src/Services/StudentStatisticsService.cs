using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GTP.Entities;
using GTP.UI.Services.Proxy;
using Microsoft.Extensions.Logging;

namespace GTP.Services;

/// <summary>
/// Service for generating statistics and summaries related to students.
/// </summary>
public class StudentStatisticsService : IStudentStatisticsService
{
    private readonly IDataServiceProxy _dataServiceProxy;
    private readonly ILogger<StudentStatisticsService> _logger;

    public StudentStatisticsService(IDataServiceProxy unitOfWork, ILogger<StudentStatisticsService> logger)
    {
        _dataServiceProxy = unitOfWork;
        _logger = logger;
    }

    /// <summary>
    /// Generates backup statistics showing available classes and counts.
    /// </summary>
    public string GenerateBackupStatistics()
    {
        try
        {
            var summary = new List<string>();

            // Classes from SchoolClasses table, sorted by number portion
            var classes = _dataServiceProxy.SchoolClassesCollection
                .OrderBy(sc => ExtractClassNumber(sc.Name))
                .ThenBy(sc => sc.Name)
                .Select(sc => sc.Name)
                .ToList();

            // An empty class table still yields a line, so the summary always has four lines.
            if (classes.Any())
            {
                summary.Add($"Klassen: {string.Join(", ", classes)}");
            }
            else
            {
                // Offering, student and teacher counts fall back to zero when a collection is
                // null; the class collection has no such fallback and a null there ends in the
                // catch below.
                summary.Add($"Klassen: Keine");
            }

            // Offerings
            var offeringsCount = _dataServiceProxy.OfferingsCollection?.Count ?? 0;
            summary.Add($"Anzahl Angebote: {offeringsCount}");

            // Students
            var studentsCount = _dataServiceProxy.StudentsCollection?.Count ?? 0;
            summary.Add($"Anzahl Kinder: {studentsCount}");

            // Teachers
            var teachersCount = _dataServiceProxy.TeachersCollection?.Count ?? 0;
            summary.Add($"Anzahl Lehrkräfte: {teachersCount}");

            // Example: "Klassen: 1a, 2b, 10c\nAnzahl Angebote: 12\nAnzahl Kinder: 80\nAnzahl
            // Lehrkräfte: 9".
            return string.Join($"\n", summary);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating backup statistics");
            return "Statistiken konnten nicht ermittelt werden.";
        }
    }

    /// <summary>
    /// Extracts the numeric part from class names like "1b", "2c", "4a".
    /// Returns int.MaxValue if no number found to ensure non-numbered classes sort last.
    /// </summary>
    private int ExtractClassNumber(string className)
    {
        if (string.IsNullOrEmpty(className))
            return int.MaxValue;

        // Only the first run of digits counts, so "2b10" sorts as 2; ThenBy on the name orders
        // classes with equal numbers.
        var match = Regex.Match(className, @"\d+");
        if (match.Success)
        {
            // A digit run beyond int range throws here, which the caller's catch turns into the
            // fallback text.
            return int.Parse(match.Value);
        }
        return int.MaxValue; // Non-numbered classes go last
    }
}
