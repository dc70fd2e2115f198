namespace GTP.Services;

/// <summary>
/// Statistics text stored with a backup.
/// </summary>
public interface IStudentStatisticsService
{
    string GenerateBackupStatistics();
}
