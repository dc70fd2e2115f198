/*
 * Creates, prunes and restores SQLite database backups stored as .gtp files, and records each
 * created backup as a BackupInfo row through BackupRepository. The copy and restore themselves are
 * delegated to IDataServiceProxy. This class chooses the target path, checks that the source
 * database file exists, confirms the result is a non-empty file, and builds the note text from
 * user input and the counts of the proxy's loaded collections. Automatic backups always go to
 * Documents/GTP/Backups and finish by pruning older automatic backups to the 30 newest. Errors are
 * logged and rethrown, except in cleanup and statistics, which log and continue.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GTP.Config;
using GTP.Entities;
using GTPPersistence.Repositories.Context;
using GTPPersistence.Repositories;
using Microsoft.Extensions.Logging;
using GTP.UI.Services.Proxy;

namespace GTP.Services
{
    public class BackupService : IBackupService
    {
        private readonly ILogger<BackupService> _logger;
        private readonly IConfigurationService _configurationService;
        /// <summary>
        /// Stores the BackupInfo records; cleanup reads all of them and filters by Type.
        /// </summary>
        private readonly BackupRepository _backupRepository;
        /// <summary>
        /// Performs the SQLite backup and restore and supplies the already loaded collections used
        /// for the statistics text.
        /// </summary>
        private readonly IDataServiceProxy _dataServiceProxy;

        public BackupService(
            ILogger<BackupService> logger,
            IConfigurationService configurationService,
            BackupRepository backupRepository,
            IDataServiceProxy dataService)
        {
            _logger = logger;
            _configurationService = configurationService;
            _backupRepository = backupRepository;
            _dataServiceProxy = dataService;
        }

        /// <summary>
        /// Writes a manual backup and saves its record, returning the saved BackupInfo. With no
        /// backupPath, the file goes to Documents/GTP/Backups under a generated name. With a path
        /// given, that path is used as is and only its folder is created.
        /// </summary>
        public async Task<BackupInfo> CreateBackupAsync(string backupName = null, string backupPath = null, string additionalInfo = null)
        {
            try
            {
                // Get database paths using SQLite approach
                var sourceDbPath = _configurationService.Configuration.DatabasePathNormalized;
                
                // Get paths
                if (string.IsNullOrEmpty(backupPath))
                {
                    // Auto-Backup-Verzeichnis, falls kein Pfad angegeben
                    var autoBackupFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "GTP",
                        "Backups");
                    Directory.CreateDirectory(autoBackupFolder);

                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                    // Example: backupName "Klasse 3/4" is sanitized to "Klasse_3-4", then gets
                    // "_", a yyyy-MM-dd_HH-mm-ss stamp and ".gtp". With no name, the prefix is
                    // manual_backup.
                    var backupFileName = string.IsNullOrEmpty(backupName)
                        ? $"manual_backup_{timestamp}.gtp"  // SQLite natives Format
                        : $"{SanitizeFileName(backupName)}_{timestamp}.gtp";

                    backupPath = Path.Combine(autoBackupFolder, backupFileName);
                }
                else
                {
                    var folder = Path.GetDirectoryName(backupPath);
                    // A bare file name has an empty folder part, so nothing is created and the
                    // path resolves against the current directory.
                    if (!string.IsNullOrEmpty(folder))
                        Directory.CreateDirectory(folder);
                }

                // Create backup using SQLite approach
                if (!File.Exists(sourceDbPath))
                {
                    throw new FileNotFoundException($"Source database file not found: {sourceDbPath}");
                }

                // The proxy receives only the target path. sourceDbPath serves just the existence
                // check above and the log message.
                await CreateSqliteBackupAsync(sourceDbPath, backupPath);
                _logger.LogInformation("✅ SQLite backup created successfully: {BackupPath}", backupPath);

                // Verify backup was created
                if (!File.Exists(backupPath))
                {
                    throw new InvalidOperationException("Backup file was not created successfully");
                }

                var fileInfo = new FileInfo(backupPath);
                // An existing but zero-length file counts as a failed backup and raises an
                // exception; the empty file is left where it is.
                if (fileInfo.Length == 0)
                {
                    throw new InvalidOperationException("Backup file is empty");
                }

                // Sammle Datenbank-Statistiken für den Hinweistext
                var statisticsInfo = await CollectDatabaseStatisticsAsync();
                
                // Kombiniere benutzerdefinierten Hinweis mit Statistiken
                var combinedInfo = additionalInfo;
                // Three cases: with both texts, the user note comes first, then a blank line, then
                // the statistics. With only statistics, the statistics become the note. With no
                // statistics, the user note, possibly null, is kept.
                if (!string.IsNullOrEmpty(statisticsInfo))
                {
                    if (!string.IsNullOrEmpty(additionalInfo))
                    {
                        combinedInfo += $"\n\n{statisticsInfo}";
                    }
                    else
                    {
                        combinedInfo = statisticsInfo;
                    }
                }

                // Create BackupInfo entity
                var backupInfo = new BackupInfo
                {
                    Name = string.IsNullOrEmpty(backupName) ? Path.GetFileNameWithoutExtension(backupPath) : backupName,
                    FullPath = backupPath,
                    CreateDate = DateTime.Now,
                    Checksum = GenerateChecksum(backupPath),
                    AdditionalInfo = combinedInfo,
                    Type = BackupType.Manual
                };

                // Save backup info to database with error handling for concurrency
                try
                {
                    // The record is saved only after the file passed both checks. When no name is
                    // given, Name falls back to the file name without extension, for example
                    // manual_backup_ plus the stamp.
                    await _backupRepository.AddAsync(backupInfo);
                }
                catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
                {
                    // A direct concurrency exception and one wrapped in InvalidOperationException
                    // both become the same user-facing message. The backup file stays on disk
                    // without a record.
                    _logger.LogWarning(ex, "Concurrency conflict while saving backup info");
                    throw new InvalidOperationException("Ein anderer Benutzer hat zeitgleich ein Backup erstellt. Das Backup wurde erfolgreich erstellt, konnte aber nicht in der Datenbank gespeichert werden.", ex);
                }
                catch (InvalidOperationException ex) when (ex.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
                {
                    _logger.LogWarning(ex, "Concurrency conflict while saving backup info");
                    throw new InvalidOperationException("Ein anderer Benutzer hat zeitgleich ein Backup erstellt. Das Backup wurde erfolgreich erstellt, konnte aber nicht in der Datenbank gespeichert werden.", ex);
                }

                _logger.LogInformation($"Backup created successfully: {backupPath} (Size: {fileInfo.Length} bytes)");
                return backupInfo;
            }
            catch (Exception ex)
            {
                // Every failure, including the converted concurrency errors, is logged again here
                // and rethrown to the caller.
                _logger.LogError(ex, "Error creating backup");
                throw;
            }
        }

        /// <summary>
        /// Erstellt ein automatisches Backup (z.B. beim Beenden der Anwendung)
        /// </summary>
        public async Task<BackupInfo> CreateAutomaticBackupAsync()
        {
            try
            {
                // Verwende SQLite-Datenbankpfad
                var sourceDbPath = _configurationService.Configuration.DatabasePathNormalized;

                // Backup-Pfad vorbereiten
                var autoBackupFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "GTP",
                    "Backups");
                Directory.CreateDirectory(autoBackupFolder);

                var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                // Always in Documents/GTP/Backups with the auto_backup prefix, and recorded with
                // Type Automatic so that cleanup can find it.
                var backupFileName = $"auto_backup_{timestamp}.gtp";  // SQLite natives Format
                var backupPath = Path.Combine(autoBackupFolder, backupFileName);

                // Erstelle SQLite Backup
                if (!File.Exists(sourceDbPath))
                {
                    throw new FileNotFoundException($"Source database file not found: {sourceDbPath}");
                }

                await CreateSqliteBackupAsync(sourceDbPath, backupPath);
                _logger.LogInformation("✅ SQLite automatic backup created successfully: {BackupPath}", backupPath);

                // Verify backup
                if (!File.Exists(backupPath))
                {
                    throw new InvalidOperationException("Automatic backup file was not created successfully");
                }

                var fileInfo = new FileInfo(backupPath);
                if (fileInfo.Length == 0)
                {
                    throw new InvalidOperationException("Automatic backup file is empty");
                }

                // Sammle Datenbank-Statistiken für den Hinweistext
                var statisticsInfo = await CollectDatabaseStatisticsAsync();
                
                // Erstelle AdditionalInfo für das automatische Backup
                var autoBackupInfo = $"Automatisches Backup erstellt am {DateTime.Now:dd.MM.yyyy HH:mm:ss}";
                // The note always starts with the creation time; statistics follow after a blank
                // line when they are available.
                if (!string.IsNullOrEmpty(statisticsInfo))
                {
                    autoBackupInfo += $"\n\n{statisticsInfo}";
                }

                // Erstelle BackupInfo-Entity mit separaten Feldern
                var backupInfo = new BackupInfo
                {
                    Name = $"auto_backup_{timestamp}",
                    FullPath = backupPath,
                    CreateDate = DateTime.Now,
                    Checksum = GenerateChecksum(backupPath),
                    AdditionalInfo = autoBackupInfo,
                    Type = BackupType.Automatic
                };

                // Save backup info to database with error handling for concurrency
                try
                {
                    // Same concurrency handling as for manual backups: the file exists but has no
                    // record.
                    await _backupRepository.AddAsync(backupInfo);
                }
                catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
                {
                    _logger.LogWarning(ex, "Concurrency conflict while saving backup info");
                    throw new InvalidOperationException("Ein anderer Benutzer hat zeitgleich ein Backup erstellt. Das Backup wurde erfolgreich erstellt, konnte aber nicht in der Datenbank gespeichert werden.", ex);
                }
                catch (InvalidOperationException ex) when (ex.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
                {
                    _logger.LogWarning(ex, "Concurrency conflict while saving backup info");
                    throw new InvalidOperationException("Ein anderer Benutzer hat zeitgleich ein Backup erstellt. Das Backup wurde erfolgreich erstellt, konnte aber nicht in der Datenbank gespeichert werden.", ex);
                }

                // Cleanup runs after the new record is saved, so the new backup counts toward the
                // 30 kept. Cleanup never throws, so a failed prune still returns the backup.
                _logger.LogInformation($"Automatic backup created: {backupPath} (Size: {fileInfo.Length} bytes)");

                // Lösche alte automatische Backups (behalte nur die letzten 30)
                await CleanupOldAutomaticBackupsAsync(maxBackups: 30);

                return backupInfo;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating automatic backup");
                throw;
            }
        }

        /// <summary>
        /// Löscht alte automatische Backups
        /// </summary>
        public async Task CleanupOldAutomaticBackupsAsync(int maxBackups = 30)
        {
            // Keeps the maxBackups newest Automatic records by CreateDate and deletes the rest;
            // manual backups are not touched. Example: 33 automatic backups with maxBackups 30
            // pass the count check, and Skip(30) leaves the 3 oldest to delete.
            try
            {
                // Hole alle automatischen Backups
                var allBackups = await _backupRepository.GetAllAsync();
                var autoBackups = allBackups
                    .Where(b => b.Type == BackupType.Automatic)
                    .OrderByDescending(b => b.CreateDate)
                    .ToList();

                if (autoBackups.Count <= maxBackups)
                {
                    _logger.LogDebug($"Only {autoBackups.Count} automatic backups found, no cleanup needed (max: {maxBackups})");
                    return;
                }

                // Lösche älteste Backups
                var backupsToDelete = autoBackups.Skip(maxBackups).ToList();
                
                _logger.LogInformation($"Cleaning up {backupsToDelete.Count} old automatic backups (keeping {maxBackups} most recent)");

                // Each backup is handled in its own try, so one failure is logged and the loop
                // moves on to the next.
                foreach (var oldBackup in backupsToDelete)
                {
                    try
                    {
                        // Lösche Datei
                        if (File.Exists(oldBackup.FullPath))
                        {
                            // The file is removed first. If deleting the record then fails, the
                            // record stays while its file is gone.
                            File.Delete(oldBackup.FullPath);
                        }

                        // Lösche DB-Eintrag
                        try
                        {
                            await _backupRepository.DeleteAsync(oldBackup.Id);
                            _logger.LogInformation($"Deleted old backup: {oldBackup.Name}");
                        }
                        catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
                        {
                            _logger.LogWarning(ex, "Concurrency conflict while deleting old backup {BackupId}", oldBackup.Id);
                            _logger.LogWarning("Skipped deleting backup record due to concurrency conflict, but file was deleted: {BackupName}", oldBackup.Name);
                        }
                        catch (InvalidOperationException ex) when (ex.InnerException is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
                        {
                            _logger.LogWarning(ex, "Concurrency conflict while deleting old backup {BackupId}", oldBackup.Id);
                            _logger.LogWarning("Skipped deleting backup record due to concurrency conflict, but file was deleted: {BackupName}", oldBackup.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, $"Failed to delete old backup: {oldBackup.Name}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed here, so CreateAutomaticBackupAsync still
                // returns its backup.
                _logger.LogError(ex, "Error cleaning up old backups");
                // Fehler beim Aufräumen sollen das Backup nicht verhindern
            }
        }

        /// <summary>
        /// Restores into the configured database path. A missing backup raises
        /// FileNotFoundException, and proxy failures arrive wrapped in InvalidOperationException;
        /// both are logged and rethrown.
        /// </summary>
        public async Task RestoreBackupAsync(string backupPath)
        {
            try
            {
                if (!File.Exists(backupPath))
                {
                    throw new FileNotFoundException($"Backup file not found: {backupPath}");
                }

                // SQLite-Datenbankpfad, der wiederhergestellt werden soll
                var targetDbPath = _configurationService.Configuration.DatabasePathNormalized;
                
                await RestoreSqliteBackupAsync(backupPath, targetDbPath);
                _logger.LogInformation("✅ SQLite backup restored successfully from {BackupPath}", backupPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Error restoring backup from {BackupPath}", backupPath);
                throw;
            }
        }

        /// <summary>
        /// The value comes from the file name, the current ticks and a random number from 1000 to
        /// 9998, not from the file's contents, so it varies between calls for the same file. If
        /// building it throws, the hash of the path is returned.
        /// </summary>
        private int GenerateChecksum(string filePath)
        {
            // Einfacher Hash aus Dateiname, Zeitstempel und Zufallszahl
            try
            {
                var timestamp = DateTime.Now.Ticks;
                var random = new Random().Next(1000, 9999);
                
                var combinedString = $"{Path.GetFileName(filePath)}_{timestamp}_{random}";
                return combinedString.GetHashCode();
            }
            catch (Exception)
            {
                return filePath.GetHashCode();
            }
        }

        /// <summary>
        /// SQLite native Backup - viel effizienter als Datei-Kopieren für Datenbanken
        /// </summary>
        private async Task CreateSqliteBackupAsync(string sourceDbPath, string targetPath)
        {
            // A NotSupportedException whose message contains "remote data access" is rethrown as
            // is. Every other failure is wrapped in InvalidOperationException, prefixed "SQLite
            // backup failed:", which the public methods log and rethrow.
            try
            {
                _logger.LogDebug("🔧 Starting SQLite backup: {SourceDbPath} -> {TargetPath}", sourceDbPath, targetPath);
                
                // Diese Methode wird die Backup-Datenbankversion erstellen
                await _dataServiceProxy.CreateSqliteBackupAsync(targetPath);
                
                _logger.LogDebug("✅ SQLite backup completed successfully");
            }
            catch (NotSupportedException ex) when (ex.Message.Contains("remote data access"))
            {
                _logger.LogWarning("Legacy NotSupportedException caught - this should not happen anymore: {Message}", ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ SQLite backup failed");
                throw new InvalidOperationException($"SQLite backup failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// SQLite native Restore für effiziente Wiederherstellung
        /// </summary>
        private async Task RestoreSqliteBackupAsync(string backupPath, string targetDbPath)
        {
            // Any proxy failure is wrapped in InvalidOperationException, prefixed "SQLite restore
            // failed:", keeping the original as inner exception.
            try
            {
                _logger.LogDebug("🔧 Starting SQLite backup restore: {BackupPath} -> {TargetDbPath}", backupPath, targetDbPath);
                
                await _dataServiceProxy.RestoreSqliteBackupAsync(backupPath, targetDbPath);
                
                _logger.LogDebug("✅ SQLite backup restore completed successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ SQLite backup restore failed");
                throw new InvalidOperationException($"SQLite restore failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Sammelt Statistiken über die aktuelle Datenbank für den Backup-Hinweistext
        /// </summary>
        private Task<string> CollectDatabaseStatisticsAsync()
        {
            // Reads Count from the collections the proxy already holds, counting a null collection
            // as 0, and returns a completed task. For example, 120, 10, 6 and 14 give "Datenstand:
            // 120 Kinder, 10 Lehrkräfte, 6 Klassen, 14 Angebote". On failure an empty string lets
            // the backup go on without statistics.
            try
            {
                // Verwende die bereits geladenen Collections aus dem DataService, keine DB-Queries
                var childrenCount = _dataServiceProxy.StudentsCollection?.Count ?? 0;
                var teachersCount = _dataServiceProxy.TeachersCollection?.Count ?? 0;
                var classesCount = _dataServiceProxy.SchoolClassesCollection?.Count ?? 0;
                var offeringsCount = _dataServiceProxy.OfferingsCollection?.Count ?? 0;

                var statisticsInfo = $"Datenstand: {childrenCount} Kinder, {teachersCount} Lehrkräfte, {classesCount} Klassen, {offeringsCount} Angebote";
                _logger.LogDebug("Database statistics collected: {Statistics}", statisticsInfo);
                return Task.FromResult(statisticsInfo);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to collect database statistics for backup - continuing without statistics");
                return Task.FromResult(string.Empty); // Leerer String statt Exception werfen
            }
        }

        /// <summary>
        /// Null or whitespace gives "backup". Otherwise spaces become underscores, the listed
        /// characters become hyphens and the result is cut to 50 characters; for example, "Klasse
        /// 3/4" becomes "Klasse_3-4".
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return "backup";

            // Ersetze ungültige Zeichen
            fileName = fileName.Replace(' ', '_')
                              .Replace('<', '-')
                              .Replace('>', '-')
                              .Replace(':', '-')
                              .Replace('"', '-')
                              .Replace('|', '-')
                              .Replace('?', '-')
                              .Replace('*', '-')
                              .Replace('/', '-')
                              .Replace('\\', '-');

            // Kürze wenn nötig
            if (fileName.Length > 50)
            {
                // Truncation keeps the first 50 characters with no marker, so a 60-character name
                // loses its last 10.
                fileName = fileName.Substring(0, 50);
            }

            return fileName;
        }
    }
}
