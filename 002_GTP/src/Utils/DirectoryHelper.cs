namespace GTP.Utils
{
    /// <summary>
    /// Builds the data and backup folder paths; the backup folders are created on demand.
    /// </summary>
    public class DirectoryHelper
    {
        public static string DataDirectory()
        {
            // Shared program data folder with a GTP subfolder, common to all users on this
            // machine.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GTP");
        }
        
        /// <summary>
        /// Gets the backup directory relative to the database location, organized by device and backup type.
        /// Structure: Backups/{DeviceName}/Manual | Backups/{DeviceName}
        /// </summary>
        /// <param name="databasePath">Full path to the database file (if null, uses default DataDirectory)</param>
        /// <param name="isAutomaticBackup">Whether this is an automatic backup or manual backup</param>
        /// <returns>Backup directory path organized by device and backup type</returns>
        public static string BackupDirectory(string? databasePath = null, bool isAutomaticBackup = false)
        {
            string backupDirectory;
            
            // With no database path, backups go to Backup in the data folder, without any device
            // subfolder.
            if (!string.IsNullOrEmpty(databasePath))
            {
                // Get the directory containing the database file
                var databaseDirectory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
                // A path with no directory part, such as a bare root, also falls back to the
                // default folder.
                if (!string.IsNullOrEmpty(databaseDirectory))
                {
                    backupDirectory = Path.Combine(databaseDirectory, "Backups");
                    
                    // Organize by device and backup type
                    if (isAutomaticBackup)
                    {
                        // For automatic backups: Backups/{DeviceName}
                        var automaticFolderName = SanitizeFolderName(Environment.MachineName);
                        // Automatic backups sit right in the device folder, for example
                        // Backups/PC01 beside the database.
                        backupDirectory = Path.Combine(backupDirectory, automaticFolderName);
                    }
                    else
                    {
                        // For manual backups: always DeviceName/Manual
                        var deviceFolderName = SanitizeFolderName(Environment.MachineName);
                        // Manual backups get their own subfolder, for example Backups/PC01/Manual,
                        // kept apart from automatic ones.
                        backupDirectory = Path.Combine(backupDirectory, deviceFolderName, "Manual");
                    }
                }
                else
                {
                    // Fallback to default location
                    backupDirectory = Path.Combine(DataDirectory(), "Backup");
                }
            }
            else
            {
                // Fallback to default location
                backupDirectory = Path.Combine(DataDirectory(), "Backup");
            }
            
            // The returned folder always exists, so callers can write into it at once.
            if (!Directory.Exists(backupDirectory))
            {
                Directory.CreateDirectory(backupDirectory);
            }
            
            return backupDirectory;
        }

        /// <summary>
        /// Legacy backup directory method for backward compatibility.
        /// Creates backups in the application data directory.
        /// </summary>
        /// <returns>Backup directory in application data folder</returns>
        [Obsolete("Use BackupDirectory(string databasePath, bool isAutomaticBackup) instead for database-relative backups")]
        public static string BackupDirectory()
        {
            // Without a database path this always gives the default Backup folder in the data
            // directory.
            return BackupDirectory(null, false);
        }

        /// <summary>
        /// Sanitizes a string to be used as a folder name by removing invalid characters.
        /// </summary>
        /// <param name="folderName">The original folder name</param>
        /// <returns>A safe folder name string</returns>
        private static string SanitizeFolderName(string folderName)
        {
            // An empty machine name becomes Unknown, so the path never has an empty folder
            // segment.
            if (string.IsNullOrEmpty(folderName))
                return "Unknown";
                
            // Remove invalid filename characters
            var invalidChars = Path.GetInvalidFileNameChars();
            foreach (char invalidChar in invalidChars)
            {
                // Each invalid character becomes an underscore; for example "PC<1>" gives "PC_1_".
                folderName = folderName.Replace(invalidChar, '_');
            }
            
            // Additional cleanup for folder names
            folderName = folderName.Replace(' ', '_')
                                  .Replace(':', '-')
                                  .Replace('/', '-')
                                  .Replace('\\', '-');
            
            // Limit length to avoid path too long issues
            if (folderName.Length > 30)
            {
                // Names are cut to 30 characters; two machines that share those first 30
                // characters share one backup folder.
                folderName = folderName.Substring(0, 30);
            }
            
            return folderName;
        }
    }
}
