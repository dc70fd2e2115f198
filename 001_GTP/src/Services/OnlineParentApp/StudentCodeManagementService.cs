/*
 * Makes sure every student has an online code, then finds the students whose codes the server does
 * not yet know. EnsureAllStudentsHaveCodesAsync loads all students, fills in missing codes and
 * writes back only the changed students. GetStudentsNotOnlineAsync calls it first, so every
 * student has a code before the comparison, and then matches the local codes against the server's
 * list without regard to case.
 */
using GTP.Config;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GTP.Services.OnlineParentApp;

/// <summary>
/// Service für die Verwaltung von Student-Codes für die Online-Eltern-App.
/// Fehlende Online-Codes werden als sichere, eindeutige Zufallscodes erzeugt.
/// </summary>
public class StudentCodeManagementService
{
    private readonly ILogger<StudentCodeManagementService> _logger;
    private readonly IConfigurationService _configurationService;
    
    public StudentCodeManagementService(
        ILogger<StudentCodeManagementService> logger,
        IConfigurationService configurationService)
    {
        _logger = logger;
        _configurationService = configurationService;
    }
    
    /// <summary>
    /// Stellt sicher, dass alle Studenten einen Online-Anmeldecode haben.
    /// </summary>
    public async Task<(int generatedCodes, List<GTP.Entities.Student> allStudents)> EnsureAllStudentsHaveCodesAsync(
        IDataService dataService)
    {
        // The whole student set is loaded into one list, so it is both the input for assigning
        // codes and the list that is returned.
        var allStudents = (await dataService.GetAllStudentsAsync()).ToList();
        // The lambda receives a collision predicate from the assigner and returns a code from
        // GenerateUniqueCode, so the assigner decides which codes count as taken.
        var assigned = GTP.Services.OnlineParentApp.StudentOnlineCodeAssigner.AssignMissingCodes(
            allStudents,
            isTaken => GTP.Services.OnlineParentApp.StudentCodeGenerator.GenerateUniqueCode(isTaken));

        // When nothing was assigned, the database write and the log lines are skipped. The
        // students are still returned for the caller's next step.
        if (assigned.Count == 0)
        {
            return (0, allStudents);
        }
        
        _logger.LogInformation("Erzeuge sichere, eindeutige Codes für {Count} Kinder ohne Code", assigned.Count);
        
        // Only the students that received a new code are written back. Students that already had a
        // code are not updated here.
        await dataService.UpdateStudentOnlineRegistrationFieldsAsync(assigned);
        
        _logger.LogInformation("{Count} sichere Codes erzeugt", assigned.Count);
        
        return (assigned.Count, allStudents);
    }
    
    /// <summary>
    /// ⚡ Gibt nur Studenten zurück die NOCH NICHT online registriert sind
    /// </summary>
    public async Task<List<GTP.Entities.Student>> GetStudentsNotOnlineAsync(
        IDataService dataService,
        OnlineParentAppApiClient apiClient)
    {
        // 1. Schritt: Stelle sicher, dass alle Codes haben
        var (generated, allStudents) = await EnsureAllStudentsHaveCodesAsync(dataService);
        
        // 2. Schritt: Frage alle Codes ab die im Server vorhanden sind
        var registeredCodes = await apiClient.GetRegisteredCodesAsync();
        
        // 3. Schritt: Erstelle ein HashSet für schnellen Lookup (Case-Insensitive!)
        var registeredCodesSet = new HashSet<string>(
            registeredCodes.Select(c => c.ToUpper()),
            StringComparer.OrdinalIgnoreCase
        );
        
        // 4. Schritt: Filter Studenten mit Codes die NICHT im Server vorhanden sind
        var studentsNotOnline = allStudents
            .Where(s => !string.IsNullOrEmpty(s.OnlineRegistrationCode) &&
                       !registeredCodesSet.Contains(s.OnlineRegistrationCode.ToUpper()))
            .ToList();
        
        // The "bereits online" figure is the total number of codes on the server, which can
        // include codes no local student has. It is not the number of local students already
        // registered.
        _logger.LogInformation("Codes: {Generated} neu generiert, {Total} total, {Online} bereits online, {NotOnline} noch nicht online",
            generated, allStudents.Count, registeredCodes.Count, studentsNotOnline.Count);
        
        // Students whose code is still empty after the assignment step are never in this list,
        // because the filter requires a non-empty code.
        return studentsNotOnline;
    }
}
