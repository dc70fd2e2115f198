using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace GTP.Services
{
    /// <summary>
    /// Service for validating database path accessibility and providing error handling UI
    /// </summary>
    public class DatabasePathValidationService : IDatabasePathValidationService
    {
        private readonly ILogger<DatabasePathValidationService> _logger;

        /// <summary>
        /// The logger is optional; with none, the checks still run and only their reasons go
        /// unrecorded.
        /// </summary>
        public DatabasePathValidationService(ILogger<DatabasePathValidationService> logger = null)
        {
            _logger = logger;
        }

        /// <summary>
        /// Checks if the database path is accessible (directory exists and we have permissions)
        /// </summary>
        /// <param name="databasePath">The full path to the database file</param>
        /// <returns>True if the path is accessible, false otherwise</returns>
        public bool IsDatabasePathAccessible(string databasePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(databasePath))
                {
                    _logger?.LogWarning("Database path is null or empty");
                    return false;
                }

                // GetDirectoryName returns null or empty for a root such as C:\ or a bare file
                // name, and both cases are rejected.
                var directory = Path.GetDirectoryName(databasePath);
                if (string.IsNullOrEmpty(directory))
                {
                    _logger?.LogWarning("Could not extract directory from database path: {DatabasePath}", databasePath);
                    return false;
                }

                // Check if directory exists
                if (!Directory.Exists(directory))
                {
                    // A missing folder is reported as not accessible; it is never created here.
                    _logger?.LogWarning("Database directory does not exist: {Directory}", directory);
                    return false;
                }

                // Test write access by trying to create a temporary file
                return IsDirectoryAccessibleAndWritable(databasePath);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Each exception kind is caught only to log it at its own level; every failure
                // ends in false and none reaches the caller.
                _logger?.LogWarning(ex, "Access denied to database path: {DatabasePath}", databasePath);
                return false;
            }
            catch (DirectoryNotFoundException ex)
            {
                _logger?.LogWarning(ex, "Database directory not found: {DatabasePath}", databasePath);
                return false;
            }
            catch (IOException ex)
            {
                _logger?.LogWarning(ex, "IO error accessing database path: {DatabasePath}", databasePath);
                return false;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Unexpected error checking database path accessibility: {DatabasePath}", databasePath);
                return false;
            }
        }

        /// <summary>
        /// Checks if a path is a network path
        /// </summary>
        /// <param name="path">The path to check</param>
        /// <returns>True if it's a network path, false otherwise</returns>
        public bool IsNetworkPath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                    return false;

                // Check for UNC paths (\\server\share)
                if (path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
                {
                    _logger?.LogDebug("Path detected as UNC network path: {Path}", path);
                    return true;
                }
                
                // Check if it's a drive that could be network-mapped (Z:, Y:, etc.)
                if (Path.IsPathRooted(path) && path.Length >= 2 && path[1] == ':')
                {
                    var driveLetter = path[0];
                    var driveInfo = new DriveInfo(driveLetter.ToString());
                    
                    // A mapped drive that is not ready is treated as local, because IsReady is
                    // checked before DriveType.
                    if (driveInfo.IsReady && driveInfo.DriveType == DriveType.Network)
                    {
                        _logger?.LogDebug("Path detected as mapped network drive: {Path}", path);
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                // A DriveInfo failure, for example on an invalid drive letter, yields false, so
                // callers treat an unknown path as local.
                _logger?.LogWarning(ex, "Error determining if path is network path: {Path}", path);
                return false;
            }
        }

        /// <summary>
        /// Checks if a directory is accessible and writable by attempting to create and delete a temporary file
        /// </summary>
        /// <param name="databasePath">The database path to test</param>
        /// <returns>True if the directory is accessible and writable, false otherwise</returns>
        public bool IsDirectoryAccessibleAndWritable(string databasePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(databasePath))
                    return false;

                var directory = Path.GetDirectoryName(databasePath);
                if (string.IsNullOrEmpty(directory))
                    return false;

                // Test write access by creating and deleting a temporary file
                var tempFile = Path.Combine(directory, $"gtp_test_{Guid.NewGuid()}.tmp");
                
                try
                {
                    // Writing and then deleting proves both create and delete rights; if the
                    // delete fails, the file stays behind and the result is still false.
                    File.WriteAllText(tempFile, "test");
                    File.Delete(tempFile);
                    
                    _logger?.LogDebug("Database directory is accessible and writable: {Directory}", directory);
                    return true;
                }
                catch (Exception ex)
                {
                    // The inner catch keeps write failures, logged as warnings, apart from
                    // path-handling errors in the outer catch, logged as errors.
                    _logger?.LogWarning(ex, "Database directory is not writable: {Directory}", directory);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error testing directory write access for: {DatabasePath}", databasePath);
                return false;
            }
        }
    }
}
