using GTP.Entities;

namespace GTP.Services;

/// <summary>
/// Creates, restores and prunes database backups (BackupService; StartupBackupService before the data layer exists).
/// </summary>
public interface IBackupService
{
    Task<BackupInfo> CreateBackupAsync(string? backupName = null, string? backupPath = null, string? additionalInfo = null);
    Task<BackupInfo> CreateAutomaticBackupAsync();
    Task CleanupOldAutomaticBackupsAsync(int maxBackups = 30);
    Task RestoreBackupAsync(string backupPath);
}
