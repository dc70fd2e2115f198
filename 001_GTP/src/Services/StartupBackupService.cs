/*
 * Backs up the database by copying its file straight to a path the caller chooses, with the source
 * location read from configuration, and returns a BackupInfo describing the copy. Only
 * CreateBackupAsync does work; the other interface members throw NotSupportedException. Any
 * failure inside the backup, including a missing source file, reaches the caller as a plain
 * Exception whose message carries a prefix and whose inner exception is the original.
 */
using System.IO;
using System.Threading.Tasks;
using GTP.Config;
using GTP.Entities;

namespace GTP.Services
{
    /// <summary>
    /// Simplified backup service specifically for startup backups before any view models
    /// or database connections are established. This avoids circular dependencies.
    /// </summary>
    public class StartupBackupService : IBackupService
    {
        private readonly IConfigurationService _configurationService;

        public StartupBackupService(IConfigurationService configurationService)
        {
            _configurationService = configurationService;
        }

        /// <summary>
        /// Although backupPath defaults to null, the method needs it, because both the target
        /// directory and the file name come from it; with null, the directory step throws and the
        /// caller gets the wrapped exception.
        /// </summary>
        public async Task<BackupInfo> CreateBackupAsync(string? backupName = null, string? backupPath = null, string? additionalInfo = null)
        {
            try
            {
                // Use direct file copy for startup backup - no EF context needed
                var sourcePath = _configurationService.Configuration.DatabasePathNormalized!;
                if (!File.Exists(sourcePath))
                {
                    throw new FileNotFoundException("Source database file not found: " + sourcePath);
                }

                // Ensure backup directory exists
                var backupDirectory = Path.GetDirectoryName(backupPath)!;
                if (!Directory.Exists(backupDirectory))
                {
                    Directory.CreateDirectory(backupDirectory);
                }

                // Perform the backup file copy
                await Task.Run(() =>
                {
                    // Overwrite is true, so an existing file at backupPath is replaced; the copy
                    // runs on a thread-pool thread so the caller is not blocked while it runs.
                    File.Copy(sourcePath, backupPath!, true);
                });

                // The name falls back to the file name without extension, so a path ending in
                // start.db gives start; Type is always Manual, and Checksum comes from the path
                // text, not from the copied bytes.
                var backupInfo = new BackupInfo
                {
                    Name = backupName ?? Path.GetFileNameWithoutExtension(backupPath!),
                    FullPath = backupPath!,
                    CreateDate = DateTime.Now,
                    Type = BackupType.Manual,
                    AdditionalInfo = additionalInfo,
                    Checksum = backupPath!.GetHashCode() // Simple checksum for startup backup
                };

                return backupInfo;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error creating startup backup: {ex.Message}", ex);
            }
        }

        // Stub implementations for interface compliance
        public Task<BackupInfo> CreateAutomaticBackupAsync()
        {
            // These members are not async, so the exception is thrown at the call itself rather
            // than stored in a returned task.
            throw new NotSupportedException("Automatic backups not supported in startup backup service");
        }

        public Task CleanupOldAutomaticBackupsAsync(int maxBackups = 30)
        {
            throw new NotSupportedException("Cleanup not supported in startup backup service");
        }

        public Task RestoreBackupAsync(string backupPath)
        {
            throw new NotSupportedException("Restore not supported in startup backup service. Use the main BackupService for restore operations.");
        }
    }
}
